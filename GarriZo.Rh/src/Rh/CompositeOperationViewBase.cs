/*
 * Lays out a list of operation views as wrapping horizontal rows inside a vertical stack, with an
 * optional clear button above them and optional companion controls under each card. Rebuilds come
 * from size changes, a width hint or direct calls. Timed requests go through a one-shot UI timer,
 * and a rebuild is skipped when a signature of available width, view identities and wrap rows
 * matches the last one applied under the same theme version. A rebuild requested while another is
 * running is replayed through the timer afterwards, and every rebuild's timing feeds a perf trace.
 * A static helper moves a view up or down by swapping the same index in parallel view and model
 * lists.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text;
using Eto.Drawing;
using Eto.Forms;
using GarriZo.Rh.MassingUI;


namespace GarriZo.Rh
{
    /// <summary>
    /// Keeps a view list and a model list in lock-step by swapping the same positions in both, so
    /// index i of one always belongs to index i of the other.
    /// </summary>
    internal static class CompositeOperationStackHelpers
    {
        /// <summary>
        /// Fails when the target is missing, already last among views, or has no model after it;
        /// for example with three views and the target at index 2 nothing moves. On success the out
        /// index is the target's old position, and models are swapped before views.
        /// </summary>
        public static bool TryMoveDown<TView, TModel>(IList<TView> views, IList<TModel> models, TView target, out int index)
        {
            index = IndexOf(views, target);
            if (index < 0)
                return false;
            if (index >= views.Count - 1)
                return false;
            if (index >= models.Count - 1)
                return false;

            Swap(models, index, index + 1);
            Swap(views, index, index + 1);
            return true;
        }

        public static bool TryMoveUp<TView, TModel>(IList<TView> views, IList<TModel> models, TView target, out int index)
        {
            index = IndexOf(views, target);
            // Covers both "not found" (-1) and "already first" (0).
            if (index <= 0)
                return false;
            // Guards the model swap: index must be valid in models, which also makes index - 1
            // valid.
            if (index >= models.Count)
                return false;

            Swap(models, index, index - 1);
            Swap(views, index, index - 1);
            return true;
        }

        /// <summary>
        /// A null delegate is tolerated and turns the loop into a no-op; views are visited in list
        /// order.
        /// </summary>
        public static void UpdateButtons<TView>(IReadOnlyList<TView> views, Action<TView> update)
        {
            for (int i = 0; i < views.Count; i++)
                update?.Invoke(views[i]);
        }

        public static void TearDownViews<TView>(IReadOnlyList<TView> views, Action<TView> tearDown)
        {
            for (int i = 0; i < views.Count; i++)
                tearDown?.Invoke(views[i]);
        }

        /// <summary>
        /// Linear search that returns the first match under the default equality comparer, or -1
        /// when absent.
        /// </summary>
        private static int IndexOf<T>(IList<T> list, T value)
        {
            for (int i = 0; i < list.Count; i++)
            {
                if (EqualityComparer<T>.Default.Equals(list[i], value))
                    return i;
            }

            return -1;
        }

        private static void Swap<T>(IList<T> list, int indexA, int indexB)
        {
            var temp = list[indexA];
            list[indexA] = list[indexB];
            list[indexB] = temp;
        }
    }

    /// <summary>
    /// Base for panels that show operation cards; derived classes supply the clear button and may
    /// filter, reorder or extend the rendered views through the virtual hooks below.
    /// </summary>
    public abstract class CompositeOperationViewBase<TView> : StackLayout where TView : Control
    {
        /// <summary>
        /// Used both as the spacing between cards and rows and in the wrap-width arithmetic, so the
        /// measured row width matches what the stack draws.
        /// </summary>
        private const int GridSpacing = 3;
        /// <summary>
        /// Negative slack shrinks the usable width by 6 px when deciding whether the next card
        /// still fits on the current row.
        /// </summary>
        private const int WrapFitSlack = -6;
        /// <summary>
        /// Converted to seconds for the timer: 60 / 1000.0 = 0.06.
        /// </summary>
        private const int ResizeDebounceMs = 60;
        /// <summary>
        /// After the first reflow, width changes smaller than this are ignored by size-change
        /// handling.
        /// </summary>
        private const int LayoutWidthDeltaThresholdPx = 10;

        /// <summary>
        /// Reentrancy guard; a rebuild started while it is set is recorded instead of run.
        /// </summary>
        private bool _isRebuilding;
        private bool _rebuildRequestedDuringRebuild;
        /// <summary>
        /// Preferred over the control's own Width when positive; set only through
        /// SetLayoutWidthHint.
        /// </summary>
        private int _layoutWidthHint;
        private readonly UITimer _resizeDebounceTimer;
        /// <summary>
        /// Means a timed rebuild is still wanted; the timer handler does nothing when it is false.
        /// </summary>
        private bool _resizeRebuildPending;
        /// <summary>
        /// Tracks whether the timer is running so repeated requests do not restart it.
        /// </summary>
        private bool _resizeTimerArmed;
        private string _lastLayoutSignature;
        private long _reflowCount;
        private long _reflowTotalMs;
        private long _reflowSlowCount;
        private const int SlowReflowMs = 50;

        /// <summary>
        /// The returned control is shown only while OperationViews is non-empty.
        /// </summary>
        protected abstract Control GetClearButtonOrNull();

        /// <summary>
        /// Cleared and refilled on every rebuild that is not skipped; holds the clear-button row
        /// and the rows container.
        /// </summary>
        protected readonly StackLayout StackView = new StackLayout
        {
            Spacing = 2,
            BackgroundColor = UiTheme.SectionBackground
        };

        public List<TView> OperationViews { get; } = new List<TView>();
        /// <summary>
        /// Starts at -1 so the first rebuild applies the theme, unless the theme version itself is
        /// -1.
        /// </summary>
        private int _lastAppliedStackThemeVersion = -1;
        /// <summary>
        /// -1 means no baseline width has been recorded yet.
        /// </summary>
        private int _lastReflowWidth = -1;
        protected CompositeOperationViewBase()
        {
            _resizeDebounceTimer = new UITimer { Interval = ResizeDebounceMs / 1000.0 };
            // Stopping first makes each arming fire once. If the rebuild leaves another request
            // pending, the timer is re-armed, unless the rebuild's own finally block has already
            // done so.
            _resizeDebounceTimer.Elapsed += (s, e) =>
            {
                _resizeDebounceTimer.Stop();
                _resizeTimerArmed = false;
                if (!_resizeRebuildPending)
                    return;

                _resizeRebuildPending = false;
                MassingUiPerfTrace.Write("opview_resize_debounce_fire", "type=" + GetType().Name);
                RebuildDynamicUI();
                if (_resizeRebuildPending && !_resizeTimerArmed)
                {
                    _resizeTimerArmed = true;
                    _resizeDebounceTimer.Start();
                }
            };
            SizeChanged += OnSizeChanged;
        }

        /// <summary>
        /// Views rejected here are left out of both the signature and the layout.
        /// </summary>
        protected virtual bool ShouldRenderView(TView view)
        {
            return view != null;
        }

        /// <summary>
        /// A null result falls back to OperationViews during a rebuild.
        /// </summary>
        protected virtual IReadOnlyList<TView> GetViewsForRender()
        {
            return OperationViews;
        }

        /// <summary>
        /// A non-null result is placed under the card and stretched to the available width.
        /// </summary>
        protected virtual Control GetCompanionControl(TView view)
        {
            return null;
        }

        public void SetLayoutWidthHint(int width)
        {
            // A non-positive width is ignored, so a hint once set cannot be cleared here.
            if (width <= 0)
                return;

            if (_layoutWidthHint == width)
                return; // No redundant rebuild

            _layoutWidthHint = width;
            ScheduleRebuild(debounce: true);
        }

        /// <summary>
        /// Builds the visible layout: filters the views, compares the layout signature, then
        /// refills StackView. A call made while a rebuild is running only records the request; the
        /// finally block replays it through the timer rather than recursing.
        /// </summary>
        public void RebuildDynamicUI()
        {
            if (_isRebuilding)
            {
                _rebuildRequestedDuringRebuild = true;
                return;
            }

            _isRebuilding = true;
            var totalSw = Stopwatch.StartNew();
            try
            {
                var clearButton = GetClearButtonOrNull();
                // Counts OperationViews rather than the filtered list, so the button still shows
                // when every view is filtered out.
                var hasClearButton = clearButton != null && OperationViews.Count > 0;
                // Pre-sized from the source count, the maximum number of views that can pass the
                // filter.
                var viewsForRender = GetViewsForRender() ?? OperationViews;
                var renderableViews = new List<TView>(viewsForRender.Count);
                for (var i = 0; i < viewsForRender.Count; i++)
                {
                    var view = viewsForRender[i];
                    if (ShouldRenderView(view))
                        renderableViews.Add(view);
                }

                var layoutSignature = ComputeLayoutSignature(renderableViews);
                // The signature is never empty ("empty" stands for no views), so the skip depends
                // on matching theme version and signature. A skipped rebuild still runs the
                // finally block and counts as a reflow.
                if (_lastAppliedStackThemeVersion == UiTheme.ThemeVersion &&
                    !string.IsNullOrWhiteSpace(layoutSignature) &&
                    string.Equals(_lastLayoutSignature, layoutSignature, StringComparison.Ordinal))
                {
                    return; // No visual changes since last rebuild
                }

                StackView.Items.Clear();

                if (hasClearButton)
                {
                    var clearRow = new StackLayout
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 0,
                        BackgroundColor = UiTheme.SectionBackground,
                        Items = { clearButton }
                    };
                    StackView.Items.Add(new StackLayoutItem(clearRow, HorizontalAlignment.Left));
                }

                if (renderableViews.Count > 0)
                {
                    var rowsContainer = BuildOperationRows(renderableViews);
                    // The rows container is allowed to expand inside StackView.
                    StackView.Items.Add(new StackLayoutItem(rowsContainer, HorizontalAlignment.Stretch, true));
                }

                // Apply theme only when the theme version actually changed.
                if (_lastAppliedStackThemeVersion != UiTheme.ThemeVersion)
                {
                    UiTheme.ApplyThemeRecursive(StackView);
                    _lastAppliedStackThemeVersion = UiTheme.ThemeVersion;
                }

                // Stored only after the build completes, so a build that throws leaves the old
                // signature and the next attempt is not skipped.
                _lastLayoutSignature = layoutSignature;
                Invalidate();
            }
            finally
            {
                totalSw.Stop();
                _reflowCount++;
                _reflowTotalMs += totalSw.ElapsedMilliseconds;
                if (totalSw.ElapsedMilliseconds >= SlowReflowMs)
                    _reflowSlowCount++;

                // Traces every 50th reflow, or any single reflow of at least 100 ms. The average
                // uses integer division: 50 reflows totalling 1234 ms report 24.
                if (_reflowCount % 50 == 0 || totalSw.ElapsedMilliseconds >= SlowReflowMs * 2)
                {
                    var avg = _reflowCount > 0 ? (_reflowTotalMs / _reflowCount) : 0;
                    MassingUiPerfTrace.Write(
                        "opview_reflow_profile",
                        string.Format(
                            "type={0} count={1} lastMs={2} avgMs={3} slowCount={4} views={5}",
                            GetType().Name,
                            _reflowCount,
                            totalSw.ElapsedMilliseconds,
                            avg,
                            _reflowSlowCount,
                            OperationViews.Count));
                }

                // The guard is cleared before the replay is scheduled so the timed rebuild can
                // actually run.
                _isRebuilding = false;
                if (_rebuildRequestedDuringRebuild)
                {
                    _rebuildRequestedDuringRebuild = false;
                    _resizeRebuildPending = true;
                    if (!_resizeTimerArmed)
                    {
                        _resizeTimerArmed = true;
                        _resizeDebounceTimer.Start();
                    }
                }
            }
        }

        /// <summary>
        /// Only requests a repaint; it does not rebuild or re-measure.
        /// </summary>
        public void InvalidateDynamicLayout()
        {
            StackView?.Invalidate();
            Invalidate();
        }

        /// <summary>
        /// Decides whether a size change should trigger a rebuild. An unknown width (≤ 0) always
        /// reflows without storing a baseline, and the first known width becomes the baseline.
        /// Example: with baseline 300, a width of 305 returns false and keeps 300; a later 312
        /// differs by 12, returns true and moves the baseline to 312.
        /// </summary>
        private bool ShouldReflowForWidthChange()
        {
            var availableWidth = GetAvailableWidth();
            if (availableWidth <= 0)
                return true;
            if (_lastReflowWidth <= 0)
            {
                _lastReflowWidth = availableWidth;
                return true;
            }
            if (Math.Abs(availableWidth - _lastReflowWidth) < LayoutWidthDeltaThresholdPx)
                return false;
            _lastReflowWidth = availableWidth;
            return true;
        }

        /// <summary>
        /// Measures every view, groups them into rows with BuildWrapRows, then builds one
        /// horizontal stack per row. In rows with several cards each card gets the row's tallest
        /// height as its minimum; a card alone on its row keeps its natural height.
        /// </summary>
        private Control BuildOperationRows(IReadOnlyList<TView> views)
        {
            var rows = new StackLayout
            {
                Orientation = Orientation.Vertical,
                Spacing = GridSpacing,
                BackgroundColor = UiTheme.SectionBackground
            };

            if (views == null || views.Count == 0)
                return rows;

            var available = GetAvailableWidth();
            var preferredWidths = new int[views.Count];
            var preferredHeights = new int[views.Count];

            // Minimum heights from the previous build are cleared first, otherwise an earlier row
            // equalization would inflate the preferred heights measured next.
            for (var i = 0; i < views.Count; i++)
            {
                var view = views[i];
                if (view is OperationViewBase wrapper)
                    wrapper.ClearCardMinimumHeight();
                else if (view != null)
                    ClearMinimumHeight(view);
            }

            for (var i = 0; i < views.Count; i++)
            {
                preferredWidths[i] = Math.Max(1, GetPreferredCardWidth(views[i]));
                preferredHeights[i] = Math.Max(1, GetPreferredHeight(views[i]));
            }

            var wrapRows = BuildWrapRows(preferredWidths, preferredHeights, available);

            for (var rowIndex = 0; rowIndex < wrapRows.Count; rowIndex++)
            {
                var row = wrapRows[rowIndex];
                // True when the row holds more than one card, not when there are several rows.
                var isMultiRow = row.Indices.Count > 1;
                var rowLayout = new StackLayout
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = GridSpacing,
                    BackgroundColor = UiTheme.SectionBackground
                };

                for (var i = 0; i < row.Indices.Count; i++)
                {
                    var viewIndex = row.Indices[i];
                    var width = preferredWidths[viewIndex];
                    var rowMinHeight = Math.Max(1, row.Height);
                    var view = views[viewIndex];
                    if (view is OperationViewBase wrapper)
                    {
                        wrapper.SetCardWidth(width);
                        wrapper.ClearCardMinimumHeight();
                        if (isMultiRow)
                            wrapper.SetCardMinimumHeight(rowMinHeight);
                    }
                    else if (view != null)
                    {
                        view.Width = width;
                        ClearMinimumHeight(view);
                        if (isMultiRow)
                            ApplyMinimumHeight(view, width, rowMinHeight);
                    }

                    // Cards are left-aligned and not expanded, so each keeps the width set above.
                    rowLayout.Items.Add(
                        new StackLayoutItem(
                            view,
                            HorizontalAlignment.Left,
                            false));
                }

                rows.Items.Add(new StackLayoutItem(rowLayout, HorizontalAlignment.Stretch));

                // Render optional companion controls directly under each main operation card.
                for (var i = 0; i < row.Indices.Count; i++)
                {
                    var companion = GetCompanionControl(views[row.Indices[i]]);
                    if (companion == null)
                        continue;

                    // With no known width the companion keeps its own width.
                    if (available > 0)
                        companion.Width = available;

                    rows.Items.Add(new StackLayoutItem(companion, HorizontalAlignment.Stretch));
                }
            }

            return rows;

        }

        /// <summary>
        /// Greedy wrap: cards are taken in order and a new row starts when the next card would
        /// exceed available + WrapFitSlack. Example: available 300 and widths 140, 140, 140 give
        /// row one 140, then 140 + 3 + 140 = 283 ≤ 294 fits; 283 + 3 + 140 = 426 &gt; 294 starts a
        /// row, giving [0,1] and [2]. With available ≤ 0 every card lands in one row, and a first
        /// card wider than the limit is still placed.
        /// </summary>
        private List<WrapRow> BuildWrapRows(IReadOnlyList<int> preferredWidths, IReadOnlyList<int> preferredHeights, int available)
        {
            var rows = new List<WrapRow>();
            if (preferredWidths == null || preferredHeights == null || preferredWidths.Count == 0)
                return rows;

            var current = new WrapRow();
            for (var i = 0; i < preferredWidths.Count; i++)
            {
                var width = Math.Max(1, preferredWidths[i]);
                var height = Math.Max(1, preferredHeights[i]);
                var startsNewRow = false;
                if (current.Indices.Count > 0)
                {
                    // Spacing is counted only between cards, matching how RequiredWidth is
                    // accumulated below.
                    var nextRequired = current.RequiredWidth + GridSpacing + width;
                    startsNewRow = available > 0 && nextRequired > available + WrapFitSlack;
                }

                if (startsNewRow)
                {
                    rows.Add(current);
                    current = new WrapRow();
                }

                if (current.Indices.Count == 0)
                    current.RequiredWidth = width;
                else
                    current.RequiredWidth += GridSpacing + width;

                current.Indices.Add(i);
                current.Height = Math.Max(current.Height, height);
                if (current.MinHeight <= 0)
                    current.MinHeight = height;
                else
                    current.MinHeight = Math.Min(current.MinHeight, height);
            }

            if (current.Indices.Count > 0)
                rows.Add(current);

            return rows;
        }

        /// <summary>
        /// Encodes available width, view count, row count, each view's identity hash in order and
        /// each row as count:width:height. Two views on one row at width 300 give a form like
        /// "a=300;v=2;r=1;h0,h1,;2:283:80|". Identity hashes ignore Equals overrides, and their
        /// order makes reordering change the signature.
        /// </summary>
        private string ComputeLayoutSignature(IReadOnlyList<TView> views)
        {
            if (views == null || views.Count == 0)
                return "empty";

            var available = GetAvailableWidth();
            var widths = new int[views.Count];
            var heights = new int[views.Count];
            for (var i = 0; i < views.Count; i++)
            {
                widths[i] = Math.Max(1, GetPreferredCardWidth(views[i]));
                heights[i] = Math.Max(1, GetPreferredHeight(views[i]));
            }

            var wrapRows = BuildWrapRows(widths, heights, available);
            var sb = new StringBuilder(128);
            sb.Append("a=").Append(available).Append(";v=").Append(views.Count).Append(";r=").Append(wrapRows.Count).Append(";");
            for (var i = 0; i < views.Count; i++)
                sb.Append(RuntimeHelpers.GetHashCode(views[i])).Append(',');
            sb.Append(';');
            for (var i = 0; i < wrapRows.Count; i++)
            {
                var row = wrapRows[i];
                sb.Append(row.Indices.Count).Append(':').Append(row.RequiredWidth).Append(':').Append(row.Height).Append('|');
            }

            return sb.ToString();
        }

        /// <summary>
        /// Tries, in order, the card wrapper's own width, the unconstrained preferred width, the
        /// preferred width under a 2000-wide constraint, the current Width, and finally 140. Any
        /// measured value of 1 or less falls through to the next step.
        /// </summary>
        private int GetPreferredCardWidth(TView view)
        {
            if (view is OperationViewBase wrapper)
                return wrapper.GetCardPreferredWidth();
            if (view != null)
            {
                var pref = view.GetPreferredSize(SizeF.Empty);
                var w = (int)Math.Ceiling(pref.Width);
                if (w > 1)
                    return w;

                w = (int)Math.Ceiling(view.GetPreferredSize(new Size(2000, 0)).Width);
                if (w > 1)
                    return w;

                if (view.Width > 1)
                    return view.Width;

                return 140;
            }

            return 140;
        }

        private int GetPreferredHeight(Control view)
        {
            // Callers clamp this 0 to 1.
            if (view == null)
                return 0;
            if (view is OperationViewBase wrapper)
                return wrapper.GetCardPreferredHeight();

            var pref = view.GetPreferredSize(SizeF.Empty);
            return Math.Max(1, (int)Math.Ceiling(pref.Height));
        }

        /// <summary>
        /// Sets width and height as a minimum size, but only on Panel, StackLayout or GroupBox;
        /// other control types are left unchanged, so they do not get equalized row heights.
        /// </summary>
        private void ApplyMinimumHeight(Control view, int width, int minHeight)
        {
            if (view == null)
                return;

            if (view is Panel panel)
            {
                panel.MinimumSize = new Size(Math.Max(1, width), minHeight);
                return;
            }
            if (view is StackLayout stackLayout)
            {
                stackLayout.MinimumSize = new Size(Math.Max(1, width), minHeight);
                return;
            }
            if (view is GroupBox groupBox)
            {
                groupBox.MinimumSize = new Size(Math.Max(1, width), minHeight);
                return;
            }

        }

        /// <summary>
        /// Resets the whole minimum size, including width, for the same three control types.
        /// </summary>
        private void ClearMinimumHeight(Control view)
        {
            if (view == null)
                return;

            if (view is Panel panel)
            {
                panel.MinimumSize = Size.Empty;
                return;
            }
            if (view is StackLayout stackLayout)
            {
                stackLayout.MinimumSize = Size.Empty;
                return;
            }
            if (view is GroupBox groupBox)
            {
                groupBox.MinimumSize = Size.Empty;
                return;
            }

        }

        /// <summary>
        /// Uses the hint, else the own Width, else the parent's Width, then subtracts ancestor
        /// padding. Example: hint 0, Width 0, parent 320 and chrome 12 give 308. The result can
        /// stay ≤ 0, which puts all cards on one row and leaves companion widths alone.
        /// </summary>
        private int GetAvailableWidth()
        {
            var available = _layoutWidthHint;

            // Fallback: if the view hasn't been laid out with a real width yet
            // (e.g. rebuild fires during ColumnLayout setup), try the view's
            // own Width, then the parent's Width, minus known chrome.
            if (available <= 0)
                available = Width;
            if (available <= 0 && Parent != null)
                available = Parent.Width;

            available -= GetAncestorHorizontalChrome();

            return available;
        }

        private void OnSizeChanged(object sender, EventArgs e)
        {
            // Size changes raised while a rebuild is running only mark a rebuild as pending; the
            // timer handler picks it up when that rebuild ran from the timer.
            if (_isRebuilding)
            {
                _resizeRebuildPending = true;
                return;
            }
            var shouldReflow = ShouldReflowForWidthChange();
            MassingUiPerfTrace.Write("opview_size_changed", string.Format(
                "type={0} width={1} parentWidth={2} shouldReflow={3}",
                GetType().Name,
                Width,
                Parent?.Width ?? -1,
                shouldReflow));
            if (!shouldReflow) return;

            // Debounced rebuild to avoid flicker during continuous resize.
            ScheduleRebuild(debounce: true);
        }

        /// <summary>
        /// Without debounce the rebuild runs at once. Otherwise later calls while the timer is
        /// armed only keep the pending flag, so the rebuild fires 60 ms after the first request,
        /// not the last.
        /// </summary>
        private void ScheduleRebuild(bool debounce)
        {
            if (!debounce)
            {
                RebuildDynamicUI();
                return;
            }

            _resizeRebuildPending = true;
            if (_resizeTimerArmed)
                return;

            _resizeTimerArmed = true;
            MassingUiPerfTrace.Write("opview_schedule_rebuild", string.Format("type={0} debounce={1}", GetType().Name, debounce));
            _resizeDebounceTimer.Start();
        }

        /// <summary>
        /// Walks up the parent chain and accumulates StackLayout.Padding.Horizontal
        /// so we subtract the correct margin from raw widths.
        /// </summary>
        private int GetAncestorHorizontalChrome()
        {
            int chrome = 0;
            // Starts at the parent, so this control's own padding is not counted.
            Control current = Parent;
            int guard = 0;
            while (current != null && guard++ < 20)
            {
                // Stops below a Scrollable: the Scrollable's direct content and everything above
                // it are excluded; the guard caps the walk at 20 ancestors.
                if (current.Parent is Scrollable)
                    break;
                if (current is StackLayout sl)
                    chrome += sl.Padding.Horizontal;
                else if (current is GroupBox gb)
                    chrome += gb.Padding.Horizontal + 2;
                current = current.Parent;
            }
            return chrome;
        }

        /// <summary>
        /// Walks OperationViews directly, so filtered-out and null entries are passed to the
        /// delegate too; a null delegate does nothing.
        /// </summary>
        protected void UpdateButtonsAll(Action<TView> updateButtons)
        {
            for (var i = 0; i < OperationViews.Count; i++)
                updateButtons?.Invoke(OperationViews[i]);
        }

        protected void TearDownViewsAll(Action<TView> tearDown)
        {
            for (var i = 0; i < OperationViews.Count; i++)
                tearDown?.Invoke(OperationViews[i]);
        }

        /// <summary>
        /// One wrapped row: indices into the measured arrays, total width including spacing between
        /// cards, and the tallest card height.
        /// </summary>
        private sealed class WrapRow
        {
            public List<int> Indices { get; } = new List<int>();
            public int RequiredWidth { get; set; }
            public int Height { get; set; }
            public int MinHeight { get; set; }
        }
    }
}
