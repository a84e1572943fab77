/*
 * Builds the Eto card that shows one operation's parameters, works out the card's size, and routes
 * parameter edits through the plugin's document queue. A derived view first turns the operation's
 * parameters into ParameterViews. It then calls InitializeOperationChrome to wrap its body in a
 * titled GroupBox, and calls BuildParameterContent to fill the shared _parameterStack with one
 * GroupBox per view. When the parameter list changes, the values are snapshotted, the views
 * replaced, the values restored and the content rebuilt. ParameterViewRebuildHelpers decides
 * whether an edit may start, queues it as a document mutation and schedules rebuilds on the Eto UI
 * thread.
 */
using GarriZo.MassingUI;
using GarriZo.Parameter_Interfaces;
using GarriZo.ParameterUI;
using GarriZo.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Geometry;
namespace GarriZo.Rh
{
    /// <summary>
    /// Shared base that provides common UI state (header, parameter stack, tooltips, card sizing)
    /// for operation parameter card views. Subclasses supply the body content.
    /// </summary>

    public abstract class OperationViewBase : StackLayout
    {
        /// <summary>
        /// Keys are matched ordinally against the exact operation name. A hit skips the camel-case
        /// split in GetDisplayOperationName, so "DivideWidthBlockOperation" shows as "Window Grid"
        /// rather than "Divide Width Block".
        /// </summary>
        private static readonly Dictionary<string, string> _displayNameOverrides =
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["CreateFloorPlatesBlockOperation"] = "Floor Plates",
                ["CreateRoofBlockOperation"] = "Roof Plates",
                ["PlateOffsetBalconyBlockOperation"] = "Plate Balconies",
                ["SimpleRailingBlockOperation"] = "Railings",
                ["PicketRailingOperation"] = "Picket Railings",
                ["PicketRailingTopRailOperation"] = "Picket Top Rail",
                ["MultiBalconyOperation"] = "Balcony Pattern",
                ["DivideWidthBlockOperation"] = "Window Grid",
                ["DivideWidthAlternatingOperation"] = "Alt Window Grid",
                ["DivideWidthDynamicOperation"] = "Dynamic Window Grid",
                ["PlanDynamicGlazingGridOperation"] = "Grid Planner",
                ["GenerateWindowFramesFromGridPlanOperation"] = "Window Frames",
                ["GenerateSolidExtrusionFromGridPlanOperation"] = "Solid Extrusions",
                ["SimpleMullionsBlockOperation"] = "Mullions",
                ["SimpleFinOperation"] = "Fins",
                ["OffsetGridOperation"] = "Grid Offset",
                ["OffsetGridCumulativeShiftOperation"] = "Grid Offset Shift",
                ["OffsetDynamicGridOperation"] = "Dynamic Grid Offset",
                ["OffsetSimplePanelOperation"] = "Panel Offset",
                ["OffsetVerticalColumns"] = "Vertical Offset",
                ["OffsetHorizontalElements"] = "Horizontal Offset",
                ["VerticalSplitOperation"] = "Vertical Split",
                ["VerticalScaleToFloorRangeOperation"] = "Vertical Floor Span",
                ["RecessOperation"] = "Recess",
                ["FilletVerticalEdgesOperation"] = "Vertical Fillet",
                ["IterativeRecessOperation"] = "Iterative Recess",
                ["IterativeRotateOperation"] = "Iterative Rotate",
                ["FloorHeightsOperation"] = "Floor Heights (Legacy)"
            };

        /// <summary>
        /// Assigned only in InitializeOperationChrome and starts hidden and disabled. Teardown
        /// clears its Command but keeps the button.
        /// </summary>
        protected Button _toggleButton { get; private set; }
        /// <summary>
        /// Shared by the helpers below: BuildParameterContent appends to it, ReplaceParameterViews
        /// and teardown clear it, and GetCardPreferredWidth measures its items.
        /// </summary>
        protected StackLayout _parameterStack { get; } = new StackLayout
        {
            Visible = true,
            Orientation = Orientation.Vertical,
            Spacing = 1,
            BackgroundColor = UiTheme.SectionBackground
        };
        /// <summary>
        /// Teardown disposes this manager and sets it to null, and RecreateTooltipManager swaps in
        /// a new one. BuildParameterContent passes it on without a null check, so it must be
        /// non-null when that runs.
        /// </summary>
        protected UITooltip _tipMgr = new UITooltip(0.1);
        public List<ParameterView> ParameterViews { get; } = new List<ParameterView>();
        public bool IsExpanded { get; protected set; } = true;
        public bool IsTornDown => _isTornDown;

        /// <summary>
        /// Fixed horizontal allowance for the GroupBox frame. It is added to measured content
        /// widths and subtracted from the card width before heights are measured, so both
        /// directions use the same value.
        /// </summary>
        private const int CardHorizontalChrome = 14;
        private GroupBox _containerGroup;
        private Control _headerRowControl;
        /// <summary>
        /// The title after display-name mapping, kept so that the card width can account for the
        /// title text.
        /// </summary>
        private string _operationTitleText;
        protected bool _isTornDown;

        /// <summary>Creates parameter UI from operation parameters. Call from derived initialization paths after
        /// the operation's parameter list is ready.</summary>
        protected void InitializeParameterViews(IReadOnlyList<IUIParameter> parameters)
        {
            // A parameter for which the factory returns null gets no view, so ParameterViews can
            // be shorter than the parameter list and the two need not line up by index.
            for (int i = 0; i < parameters.Count; i++)
            {
                var view = ParameterViewFactory.CreateParameterView(parameters[i]);
                if (view != null)
                {
                    ParameterViews.Add(view);
                }
               
            }
        }

        /// <summary>
        /// Each call builds a new frame, adds another GroupBox to Items and overwrites the stored
        /// header, title and group references. The header row holds the given prefix controls, and
        /// the GroupBox is titled with the display name.
        /// </summary>
        protected void InitializeOperationChrome(
            string operationName,
            Command toggleCommand,
            IEnumerable<Control> headerPrefixControls,
            Control bodyContent,
            string operationDescription)
        {
            _toggleButton = TooltipDescriptions.Describe(new Button
            {
                Text = "▼",
                Command = toggleCommand,
                Visible = false,
                Enabled = false
            }, "Operation cards remain expanded.");
            // Sets the toggle button to a 22 by 22 icon button with a 9pt glyph before its tooltip
            // tree is attached.
            ButtonStyleHelpers.ApplyIconButtonStyle(_toggleButton, 22, 22, 9f);
            TooltipAttachHelpers.AttachDescribedTrees(_tipMgr, _toggleButton, fallbackToCommonText: true);

            var headerRow = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 1,
                BackgroundColor = UiTheme.SectionBackground
            };
            _headerRowControl = headerRow;

            // A null sequence and any null entries are skipped, so the row may end up empty.
            if (headerPrefixControls != null)
            {
                foreach (var control in headerPrefixControls)
                {
                    if (control != null)
                    {
                        headerRow.Items.Add(control);
                    }
                }
            }

            // With no prefix controls the header row is left out of the layout, and the body
            // becomes the GroupBox content directly. The empty row is still stored in
            // _headerRowControl, where it measures as 0 width.
            bool containedHeaderPrefixControls = headerRow.Items.Count > 0;

            var containerGroup = new GroupBox
            {
                Text = GetDisplayOperationName(operationName),
                Padding = new Padding(1),
                BackgroundColor = UiTheme.SectionBackground
            };
            // Read back from the GroupBox so that the stored title matches exactly what
            // GetDisplayOperationName produced.
            _operationTitleText = containerGroup.Text;

            if (containedHeaderPrefixControls)
            {
                var shell = new StackLayout
                {
                    Orientation = Orientation.Vertical,
                    Spacing = 1,
                    BackgroundColor = UiTheme.SectionBackground,
                    Items =
                    {
                        headerRow,
                        bodyContent
                    }
                };
                containerGroup.Content = shell;
            }
            else
            {
                containerGroup.Content = bodyContent;
            }

            // A null, empty or whitespace-only description registers no tooltip at all.
            if (!string.IsNullOrWhiteSpace(operationDescription))
            {
                TooltipDescriptions.Describe(containerGroup, operationDescription);
            }

            if (!string.IsNullOrWhiteSpace(operationDescription))
            {
                // The lambda captures the description passed to this call, so the tooltip text
                // does not change afterwards.
                _tipMgr.Register(containerGroup, () => operationDescription);
            }

            _containerGroup = containerGroup;
            // Stretch alignment and expand make the GroupBox fill the card's width. SetCardWidth
            // then sizes the card and the group together.
            Items.Add(new StackLayoutItem(
                containerGroup,
                HorizontalAlignment.Stretch,
                expand: true));
        }

        /// <summary>
        /// Blank names give "Operation" and mapped names give their override. Otherwise a trailing
        /// "Operation" is stripped and the camel case is split, so "SplitFacadeOperation" becomes
        /// "SplitFacade" and then "Split Facade". A name that is exactly "Operation" yields an
        /// empty string.
        /// </summary>
        protected static string GetDisplayOperationName(string operationName)
        {


            if (string.IsNullOrWhiteSpace(operationName))
            {
                return "Operation";
            }

            if (_displayNameOverrides.TryGetValue(operationName, out var keyedName))
            {
                return keyedName;
            }

            string name = operationName;
            if (name.EndsWith("Operation", StringComparison.Ordinal))
            {
                name = name.Substring(0, name.Length - "Operation".Length);
            }

            var builder = new StringBuilder(name.Length + 8);
            for (int i = 0; i < name.Length; i++)
            {
                char ch = name[i];
                // A space goes before an uppercase letter only when it follows a lowercase letter
                // or a digit. Capital runs stay whole, so "ABCRoof" stays "ABCRoof", while
                // "Level2Roof" becomes "Level2 Roof".
                if (i > 0
                    && char.IsUpper(ch)
                    && (char.IsLower(name[i - 1]) || char.IsDigit(name[i - 1])))
                {
                    builder.Append(' ');
                }

                // Underscores become spaces, so "my_op" reads "my op".
                builder.Append(ch == '_' ? ' ' : ch);
            }

            // Trim removes the spaces left by leading or trailing underscores.
            return builder.ToString().Trim();
        }

        /// <summary>
        /// Takes the widest of the parameter groups, the header row and the title, then adds the
        /// frame allowance. For example, with widths of 180, 60 and 120 it returns 180 + 14 = 194.
        /// Before the frame exists it returns the current Width, or 140. If every estimate is 1 or
        /// less, it measures the whole group, with 140 as the final fallback.
        /// </summary>
        public int GetCardPreferredWidth()
        {
            if (_containerGroup == null)
            {
                return Width > 1 ? Width : 140;
            }

            int parameterWidth = MeasureParameterGroupPreferredWidth(_parameterStack);
            int headerWidth = MeasureHeaderPreferredWidth(_headerRowControl);
            int titleWidth = MeasureTitlePreferredWidth(_operationTitleText);
            int desiredWidth = Math.Max(Math.Max(parameterWidth, headerWidth), titleWidth);
            if (desiredWidth > 1)
            {
                return desiredWidth + CardHorizontalChrome;
            }

            int measuredWidth = MeasurePreferredWidth(_containerGroup);
            return measuredWidth > 1 ? measuredWidth : 140;
        }

        /// <summary>
        /// Returns 0 for null. It asks for the unconstrained preferred width first. If that gives 1
        /// or less, it retries with a 2000-pixel width constraint. An Expander gets the same two
        /// tries first and, if both fail, falls through to the generic tries. The result can still
        /// be 1 or less, which callers treat as unmeasured.
        /// </summary>
        private static int MeasurePreferredWidth(Control control)
        {
            if (control == null)
            {
                return 0;
            }

            if (control is Expander expander)
            {
                var expanderSize = expander.GetPreferredSize(SizeF.Empty);
                var expanderWidth = (int)Math.Ceiling(expanderSize.Width);
                if (expanderWidth > 1)
                {
                    return expanderWidth;
                }

                // Second try with a wide constraint, for controls that report no width when
                // unconstrained.
                expanderWidth = (int)Math.Ceiling(expander.GetPreferredSize(new SizeF(2000, 0)).Width);
                if (expanderWidth > 1)
                {
                    return expanderWidth;
                }
            }

            var size = control.GetPreferredSize(SizeF.Empty);
            var measuredWidth = (int)Math.Ceiling(size.Width);
            if (measuredWidth > 1)
            {
                return measuredWidth;
            }

            // Last try. Whatever this returns is passed back, even 0.
            var constrainedSize = control.GetPreferredSize(new SizeF(2000, 0));
            measuredWidth = (int)Math.Ceiling(constrainedSize.Width);
            return measuredWidth;
        }

        /// <summary>
        /// Returns the widest single item in the stack. If every item measures 1 or less, as with
        /// an empty stack, it measures the stack itself instead.
        /// </summary>
        private static int MeasureParameterGroupPreferredWidth(StackLayout parameterStack)
        {
            if (parameterStack == null)
            {
                return 0;
            }

            int maxWidth = 0;

            for (int i = 0; i < parameterStack.Items.Count; i++)
            {
                // A null item or null control counts as width 0.
                var control = parameterStack.Items[i]?.Control;
                maxWidth = Math.Max(maxWidth, MeasureParameterGroupControlWidth(control));
            }

            return maxWidth > 1
                ? maxWidth
                : MeasurePreferredWidth(parameterStack);
        }

        /// <summary>
        /// Only a GroupBox gets special handling. The result is the larger of its measured outer
        /// width and its content width plus padding plus the frame allowance. For example, with an
        /// outer width of 120, content of 150 and Padding(1) (2 across), it returns max(120, 150 +
        /// 2 + 14) = 166.
        /// </summary>
        private static int MeasureParameterGroupControlWidth(Control control)
        {
            if (control == null)
            {
                return 0;
            }

            if (control is GroupBox group)
            {
                int outerWidth = MeasurePreferredWidth(group);
                int contentWidth = MeasurePreferredWidth(group.Content);
                int paddingWidth = group.Padding.Horizontal;
                int estimatedGroupWidth = contentWidth + paddingWidth + CardHorizontalChrome;

                int preferredWidth = Math.Max(outerWidth, estimatedGroupWidth);
                if (preferredWidth > 1)
                {
                    return preferredWidth;
                }
            }

            return MeasurePreferredWidth(control);
        }

        /// <summary>
        /// A control that is not a StackLayout, including null, is measured directly. For a
        /// StackLayout, it sums the visible items and adds the spacing between them. For example,
        /// three visible items of 22, 40 and 30 with spacing 1 give 92 + 2 = 94.
        /// </summary>
        private static int MeasureHeaderPreferredWidth(Control header)
        {
            if (!(header is StackLayout headerStack))
            {
                return MeasurePreferredWidth(header);
            }

            int totalWidth = 0;
            int visibleControlCount = 0;
            for (int i = 0; i < headerStack.Items.Count; i++)
            {
                var control = headerStack.Items[i]?.Control;
                if (control == null || !control.Visible)
                {
                    continue;
                }

                totalWidth += MeasurePreferredWidth(control);
                visibleControlCount++;
            }

            if (visibleControlCount > 1)
            {
                totalWidth += (visibleControlCount - 1) * headerStack.Spacing;
            }

            return totalWidth;
        }

        /// <summary>
        /// Measures the title in two ways and keeps the larger: a plain Label plus 28 pixels, and a
        /// throwaway GroupBox with a 1×1 panel as content. A label of 90 gives an estimate of at
        /// least 118. A blank title gives 0.
        /// </summary>
        private static int MeasureTitlePreferredWidth(string title)
        {
            if (string.IsNullOrWhiteSpace(title))
            {
                return 0;
            }

            var label = new Label { Text = title };
            int labelWidth = MeasurePreferredWidth(label);
            int groupboxWidth = MeasurePreferredWidth(new GroupBox { Text = title, Padding = new Padding(1), Content = new Panel { Size = new Size(1, 1) } });
            int estimatedChrome = labelWidth > 1 ? labelWidth + 28 : 0;
            return Math.Max(groupboxWidth, estimatedChrome);
        }

        /// <summary>
        /// A non-positive width is ignored. Otherwise the card and its GroupBox get the same width,
        /// and a relayout is requested.
        /// </summary>
        public void SetCardWidth(int width)
        {
            if (width <= 0)
            {
                return;
            }

            Width = width;
            if (_containerGroup != null)
            {
                _containerGroup.Width = width;
            }

            Invalidate();
        }

        /// <summary>
        /// A non-positive height is ignored. The card's minimum keeps its current Width, at least
        /// 1, so only the height is forced. The group's minimum width is 0 so that it can still
        /// narrow.
        /// </summary>
        public void SetCardMinimumHeight(int height)
        {
            if (height <= 0)
            {
                return;
            }

            MinimumSize = new Size(Math.Max(1, Width), height);
            if (_containerGroup != null)
            {
                _containerGroup.MinimumSize = new Size(0, height);
            }

            Invalidate();
        }

        /// <summary>
        /// Removes both minimums and invalidates the card and the group, so a height set earlier
        /// stops applying.
        /// </summary>
        public void ClearCardMinimumHeight()
        {
            MinimumSize = Size.Empty;
            if (_containerGroup != null)
            {
                _containerGroup.MinimumSize = Size.Empty;
            }

            Invalidate();
            _containerGroup?.Invalidate();
        }

        /// <summary>
        /// Natural height for column layout (header + all parameters), using current card width when set.
        /// </summary>
        public int GetCardPreferredHeight()
        {
            // Before the frame exists, returns the card's own preferred height, never less than 1.
            if (_containerGroup == null)
            {
                var size = GetPreferredSize(SizeF.Empty);
                return Math.Max(1, (int)Math.Ceiling(size.Height));
            }

            var content = _containerGroup.Content;
            if (content != null)
            {
                // Measures the content at the width it will actually get inside the frame. For
                // example, a card of width 200 constrains the content to 186. An unset width
                // measures unconstrained.
                int constrainWidth = Width > 1
                    ? Math.Max(1, Width - CardHorizontalChrome)
                    : 0;

                var contentSize = constrainWidth > 0
                    ? content.GetPreferredSize(new SizeF(constrainWidth, 0))
                    : content.GetPreferredSize(SizeF.Empty);

                var contentHeight = (int)Math.Ceiling(contentSize.Height);
                if (contentHeight > 1)
                {
                    int groupboxChrome = 0;
                    // The frame height is taken as the group's outer height minus the content
                    // height, and it is accepted only between 6 and 48. Otherwise it falls back to
                    // the vertical padding plus 18. For example, content of 300 with an outer
                    // height of 322 gives 22, so the result is 322. An outer height of 400 gives
                    // 100, which is rejected, so the result is 300 + 2 + 18 = 320.
                    var outerSize = _containerGroup.GetPreferredSize(SizeF.Empty);
                    int outerHeight = (int)Math.Ceiling(outerSize.Height);
                    if (outerHeight > contentHeight)
                    {
                        int measuredChrome = outerHeight - contentHeight;
                        if (measuredChrome >= 6 && measuredChrome <= 48)
                        {
                            groupboxChrome = measuredChrome;
                        }
                    }

                    if (groupboxChrome <= 0)
                    {
                        groupboxChrome = _containerGroup.Padding.Vertical + 18;
                    }

                    return Math.Max(1, contentHeight + groupboxChrome);
                }
            }

            // Used when there is no content or the content reports a height of 1 or less.
            var fallbackSize = _containerGroup.GetPreferredSize(SizeF.Empty);
            return Math.Max(1, (int)Math.Ceiling(fallbackSize.Height));
        }

        /// <summary>
        /// Disposes the old manager and creates one with the same 0.1 setting as the field
        /// initializer. Registrations on the old manager are not carried over, so content must be
        /// rebuilt to register tooltips again.
        /// </summary>
        protected void RecreateTooltipManager()
        {
            _tipMgr?.Dispose();
            _tipMgr = new UITooltip(0.1);
        }

        /// <summary>
        /// The snapshot has one entry per ParameterView, so take it before ReplaceParameterViews
        /// tears those views down.
        /// </summary>
        protected List<object> SnapshotParameterValues()
        {
            return OperationViewUiHelpers.SnapshotValues(ParameterViews);
        }

        protected void ReplaceParameterViews(IReadOnlyList<IUIParameter> parameters)
        {
            // Only recreates the views. The stack is left empty until BuildParameterContent runs.
            OperationViewUiHelpers.ReplaceParameterViews(ParameterViews, _parameterStack, parameters);
        }

        protected void RestoreParameterValues(IReadOnlyList<IUIParameter> parameters, IReadOnlyList<object> oldValues)
        {
            // Old values are applied to the new parameters by index, pairing snapshot entries with
            // parameters in the same positions.
            OperationViewUiHelpers.RestoreValues(parameters, oldValues);
        }

        /// <summary>
        /// Rebuilds the visible parameter card controls from <see cref="ParameterViews"/>.
        /// Each <see cref="ParameterView"/> builds into its own vertical stack and calls
        /// <paramref name="onRebuildRequested"/> when a rebuild is needed.
        /// </summary>
        protected void BuildParameterContent(Action onRebuildRequested)
        {
            // Only appends to _parameterStack. ReplaceParameterViews or teardown is what clears
            // it, so calling this twice without either doubles the rows.
            OperationViewUiHelpers.BuildParameterContent(ParameterViews, _parameterStack, _tipMgr, onRebuildRequested);
        }

        public virtual void ToggleExpanded()
        {
            // Always expanded: parameter cards live inside scroll panel for scrolling
            IsExpanded = true;
            _parameterStack.Visible = true;
            Invalidate();
        }

        protected void UpdateMoveButtons(int index, int totalCount)
        {
        }

        /// <summary>Tears down parameter views, the tooltip manager and header state.</summary>
        protected void TearDownOperationViewBaseUi()
        {
            // Views are torn down before the stack is cleared. The tooltip manager is disposed and
            // set to null, and the frame references are dropped, so the size methods fall back to
            // their pre-frame results afterwards. _isTornDown is not changed here.
            for (int i = 0; i < ParameterViews.Count; i++)
                ParameterViews[i]?.TearDown();
            ParameterViews.Clear();
            _parameterStack.Items.Clear();
            _tipMgr?.Dispose();
            _tipMgr = null;
            if (_toggleButton != null)
            {
                _toggleButton.Command = null;
            }

            _operationTitleText = null;
            _headerRowControl = null;
            _containerGroup = null;
        }
    }

    /// <summary>
    /// Stateless helpers shared by operation views. Each helper works only on the lists, stacks and
    /// managers passed to it.
    /// </summary>
    internal static class OperationViewUiHelpers
    {
        /// <summary>
        /// Adds one entry per view in order, with null where the view or its parameter is null, so
        /// positions match the views list.
        /// </summary>
        public static List<object> SnapshotValues(IReadOnlyList<ParameterView> views)
        {
            var snapshot = new List<object>(views.Count);
            for (int i = 0; i < views.Count; i++)
            {
                snapshot.Add(views[i]?.Parameter?.GetValue());
            }

            return snapshot;
        }

        /// <summary>
        /// Pairs values by index up to the shorter list. Null old values and grid-cell selector
        /// parameters are skipped, so those keep the values the new parameters came with. A
        /// SetValue that throws is ignored, so one rejected value does not stop the rest from being
        /// restored.
        /// </summary>
        public static void RestoreValues(IReadOnlyList<IUIParameter> parameters, IReadOnlyList<object> oldValues)
        {
            int count = Math.Min(parameters.Count, oldValues.Count);
            for (int i = 0; i < count; i++)
            {
                var param = parameters[i];
                var oldValue = oldValues[i];
                if (param == null
                    || oldValue == null
                    || param is GridTopologyCellSelectorParameter)
                {
                    continue;
                }

                try
                {
                    param.SetValue(oldValue);
                }
                catch
                {
                    // Ignore restore failures while rebuilding transient UI state.
                }
            }
        }

        /// <summary>
        /// Tears down and clears the current views and stack, then creates fresh views from the
        /// given parameters. Null views from the factory are dropped, and no UI is built here.
        /// </summary>
        public static void ReplaceParameterViews(List<ParameterView> currentViews, StackLayout parameterStack, IReadOnlyList<IUIParameter> parameters)
        {
            for (int i = 0; i < currentViews.Count; i++)
            {
                currentViews[i]?.TearDown();
            }

            currentViews.Clear();
            parameterStack.Items.Clear();

            for (int i = 0; i < parameters.Count; i++)
            {
                var view = ParameterViewFactory.CreateParameterView(parameters[i]);
                if (view != null)
                {
                    currentViews.Add(view);
                }
            }
        }

        /// <summary>
        /// Skips null views, grid-cell selector views, and parameters labelled exactly "Width
        /// Anchor" or "Height Anchor" (case-sensitive). Every other view builds into its own stack,
        /// which is wrapped in a GroupBox titled with the parameter label and appended to the
        /// parameter stack. The argument passed to the view's rebuild callback is discarded.
        /// </summary>
        public static void BuildParameterContent(IReadOnlyList<ParameterView> parameterViews, StackLayout parameterStack, UITooltip tipMgr, Action onRebuildRequested)
        {
            for (int i = 0; i < parameterViews.Count; i++)
            {
                var view = parameterViews[i];
                if (view == null || view is GridTopologyCellSelectorParameterView)
                {
                    continue;
                }

                string paramLabel = view.Parameter?.Label;
                if (string.Equals(paramLabel, "Width Anchor", StringComparison.Ordinal)
                    || string.Equals(paramLabel, "Height Anchor", StringComparison.Ordinal))
                {
                    continue;
                }

                var itemStack = new StackLayout
                {
                    Orientation = Orientation.Vertical,
                    Spacing = 1,
                    Padding = new Padding(0),
                    BackgroundColor = UiTheme.SectionBackground
                };

                try
                {
                    // An exception that matches IsNoGcRegionException skips this row with a log
                    // line. Any other exception propagates and stops the loop.
                    view.BuildContent(itemStack, _ => onRebuildRequested?.Invoke());
                }
                catch (Exception ex) when (IsNoGcRegionException(ex))
                {
                    ReleaseConsole.WriteLine("[GarriZo] Skipping parameter UI row due to transient NoGCRegion exception.");
                    continue;
                }

                var groupBox = new GroupBox
                {
                    Text = view.Parameter?.Label ?? string.Empty,
                    Padding = new Padding(1),
                    Content = itemStack,
                    BackgroundColor = UiTheme.SectionBackground
                };

                parameterStack.Items.Add(new StackLayoutItem
                {
                    Control = groupBox,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    Expand = false
                });

                // The description is read when the tooltip is shown, not now, so later changes to
                // it are picked up.
                tipMgr.RegisterTree(groupBox, () => view.Parameter?.Description ?? "");
 
            }
        }

        /// <summary>
        /// Any exception whose message contains "NoGCRegion", ignoring case, matches, whatever its
        /// type. A null exception or a null message does not match.
        /// </summary>
        private static bool IsNoGcRegionException(Exception ex)
        {
            if (ex == null)
            {
                return false;
            }

            if (ex is InvalidOperationException
                && ex.Message?.IndexOf("NoGCRegion", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            return ex.Message?.IndexOf("NoGCRegion", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Hides Up on the first item and Down on the last. For example, index 0 of 3 hides Up and
        /// shows Down. With a total of 1, both are hidden. Null buttons are skipped.
        /// </summary>
        public static void UpdateMoveButtonsVisibility(int index, int totalCount, Button moveUpButton, Button moveDownButton)
        {
            if (moveDownButton != null)
            {
                moveDownButton.Visible = index < totalCount - 1;
            }

            if (moveUpButton != null)
            {
                moveUpButton.Visible = index > 0;
            }
        }

        /// <summary>
        /// Logs and returns false for a null list, an index outside 0 to Count−1, or a null entry.
        /// The out parameter is null whenever it returns false.
        /// </summary>
        public static bool TryGetParameter(IReadOnlyList<IUIParameter> parameters, int parameterIndex, out IUIParameter parameter)
        {
            parameter = null;
            if (parameters == null || parameterIndex < 0 || parameterIndex >= parameters.Count)
            {
                ReleaseConsole.WriteLine("Parameter index out of range.");
                return false;
            }

            parameter = parameters[parameterIndex];
            if (parameter == null)
            {
                ReleaseConsole.WriteLine("Parameter at index was null: " + parameterIndex);
                return false;
            }

            return true;
        }
    }

    /// <summary>
    /// Gates parameter edits while a facade solve runs, queues edits as document mutations, and
    /// schedules UI rebuilds.
    /// </summary>
    internal static class ParameterViewRebuildHelpers
    {
        /// <summary>
        /// UTC ticks of the last "edit ignored" notice, shared by all callers and read and written
        /// with Interlocked.
        /// </summary>
        private static long _lastFacadeBusyParameterEditNoticeUtcTicks;

        /// <summary>
        /// Only facade operations are gated; any other parent, or a missing designer, returns true.
        /// While the designer is busy, every edit is refused, but the notice is logged at most once
        /// per 2 seconds. For example, refused edits at 0 s, 1 s and 2.5 s log at 0 s and 2.5 s.
        /// The compare-exchange lets only one of several racing callers write the new time and log.
        /// </summary>
        public static bool TryBeginParameterEdit(string actionName, object parent)
        {
            if (!(parent is GarriZo.Facade.Operation_Interfaces.FacadeOperation))
            {
                return true;
            }

            var plugin = GarriZoPlugin.Instance;
            var designer = plugin?.FacadeDesigner;
            if (designer == null || !designer.IsFacadeBusy)
            {
                return true;
            }

            long now = DateTime.UtcNow.Ticks;
            long last = Interlocked.Read(ref _lastFacadeBusyParameterEditNoticeUtcTicks);
            if (now - last > TimeSpan.FromSeconds(2).Ticks
                && Interlocked.CompareExchange(
                    ref _lastFacadeBusyParameterEditNoticeUtcTicks,
                    now,
                    last) == last)
            {
                ReleaseConsole.WriteLine("[GarriZo] Ignored parameter edit '" + actionName + "' while facade solve is running. Try again when solve completes.");
            }

            return false;
        }

        /// <summary>
        /// Defer parameter value changes to the queue worker so we do not compete with UI list rebuild/validation.
        /// </summary>
        public static bool ShouldQueueParameterMutation(object parent)
        {
            return parent is GarriZo.Facade.Operation_Interfaces.FacadeOperation
                || parent is GarriZo.DetailedMassing.Operation_Interfaces.MassingOperation;
        }

        /// <summary>
        /// A null action reports success without queuing. With no queue, the action runs inline on
        /// the calling thread and reports success with 0. Otherwise the result comes from the
        /// queue.
        /// </summary>
        public static async System.Threading.Tasks.Task<GarriZo.Execution.DocumentActionResult> EnqueueParameterUiMutationAsync(
            string actionName,
            object parent,
            System.Action action)
        {
            if (action == null)
            {
                return GarriZo.Execution.DocumentActionResult.Success(actionName, 0L);
            }

            var queue = GarriZoPlugin.Instance?.DocumentActionQueue;
            if (queue == null)
            {
                action();
                return GarriZo.Execution.DocumentActionResult.Success(actionName, 0L);
            }

            // The key holds the operation type, its name and its identity hash. Edits of different
            // parameters of one operation share it, so every queued edit is kept rather than
            // collapsed into the latest one.
            var options = new GarriZo.Execution.DocumentActionOptions
            {
                Key = BuildParameterActionKey(parent),
                Kind = GarriZo.Execution.DocumentActionKind.Mutation,
                DuplicatePolicy = GarriZo.Execution.DocumentActionDuplicatePolicy.Allow,
                ShowInBackgroundDialog = false,
                DisplayName = "Update parameter",
                GroupLabel = parent is GarriZo.Facade.Operation_Interfaces.FacadeOperation ? "Facade" : "Massing"
            };

            // The queue runs the action on the UI thread because it mutates Eto-bound parameter
            // state. The token is checked inside the UI callback, so an action cancelled before it
            // reaches the UI thread never runs.
            return await queue.EnqueueAsync(actionName, options, token =>
                FormUiHelpers.InvokeOnUiThreadAsync(() =>
                {
                    if (token.IsCancellationRequested)
                    {
                        return;
                    }

                    action();
                }, actionName + ".Ui"))
                .ConfigureAwait(false);
        }

        /// <summary>
        /// A null callback does nothing. With the flag set and a facade parent, the pending rebuild
        /// is emitted before the callback is scheduled. The callback receives the parent and runs
        /// through the action runner with the Eto UI preset.
        /// </summary>
        public static void RequestRebuild(string taskName, object parent, Action<object> rebuildCallback, bool markFacadePendingRebuild = false)
        {
            if (rebuildCallback == null)
            {
                return;
            }

            if (markFacadePendingRebuild && parent is GarriZo.Facade.Operation_Interfaces.FacadeOperation facadeOperation)
            {
                facadeOperation.EmitPendingRebuild();
            }

            GarriZoPlugin.Instance.ActionRunner.Run(
                            taskName, () => rebuildCallback(parent), ActionRunOptionPresets.EtoUi()
                        );
        }

        /// <summary>
        /// Produces keys such as "Parameter.Edit:Facade:Recess:12345678". The last part is the
        /// runtime identity hash, which ignores any GetHashCode override. A parent that is neither
        /// kind gets "Unknown" as its scope.
        /// </summary>
        private static string BuildParameterActionKey(object parent)
        {
            var scopeKind = parent is GarriZo.Facade.Operation_Interfaces.FacadeOperation ? "Facade" : parent is GarriZo.DetailedMassing.Operation_Interfaces.MassingOperation ? "Massing" : "Unknown";
            var operationName = TryGetOperationName(parent);
            var instanceKey = parent != null ? RuntimeHelpers.GetHashCode(parent).ToString() : "unknown";
            return "Parameter.Edit:" + scopeKind + ":" + operationName + ":" + instanceKey;
        }

        /// <summary>
        /// Reads a public "Name" property by reflection and uses it when it is a non-blank string.
        /// Otherwise, or if reflection throws, it uses the runtime type name, and "unknown" for a
        /// null parent.
        /// </summary>
        private static string TryGetOperationName(object parent)
        {
            try
            {
                var nameProperty = parent?.GetType().GetProperty("Name");
                if (nameProperty?.GetValue(parent, null) is string name && !string.IsNullOrWhiteSpace(name))
                {
                    return name;
                }
            }
            catch
            {
                // Ignore reflection-based name lookup failures for non-operation instances.
            }

            return parent?.GetType().Name ?? "unknown";
        }
    }
}
