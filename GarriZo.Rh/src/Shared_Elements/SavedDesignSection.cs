/*
 * Shows the saved designs for one section type as a grid of cards, each with a name, a scaled icon
 * preview and Apply or Delete buttons. Rebuild clears the panel, reads the JSON files in the
 * section's data folder on a background runner, and hands the parsed list to the UI thread, where
 * BuildRowsFromItems builds the cards and lays them out in columns. Size changes and width hints
 * go through TryReflowGrid, which rebuilds from the kept list only when the column count or
 * preview size would differ. Apply and Delete clicks are queued on the plugin's action runner,
 * with per-path sets that drop repeat clicks while a job is pending. TearDown unhooks handlers and
 * disposes the preview bitmaps.
 */
using Eto.Drawing;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using Eto.Forms;
using Newtonsoft.Json;
using Rhino;
using GarriZo.Rh;
using GarriZo.UI;
using GarriZo.Execution;

namespace GarriZo.Shared_Elements
{
    public class SavedDesignSection : StackLayout
    {
        // ✅ TUNABLE UI DESIGN CONFIGURATION
        private const int GridSpacing = 8;
        /// <summary>
        /// Upper bound on columns however wide the panel is; GetCurrentLayout clamps its computed
        /// count to this.
        /// </summary>
        private const int MaxColumns = 4;
        /// <summary>
        /// Width each card is laid out at; with GridSpacing it sets how many columns fit, since
        /// each column needs TargetCardWidth + GridSpacing pixels.
        /// </summary>
        private const int TargetCardWidth = 168;
        private const int MinCardWidth = 150; // Setting at 150 ensures they don't get stupid thin 
        /// <summary>
        /// Preview side length is clamped between MinPreviewSize and MaxPreviewSize after
        /// subtracting CardInnerPadding from the card width.
        /// </summary>
        private const int MinPreviewSize = 90;
        private const int MaxPreviewSize = 150;
        private const int CardInnerPadding = 12;

        // -------------------------
        // API compatibility
        // -------------------------
        private SectionType _tag;
        /// <summary>
        /// Receives a design's raw JSON text on Apply; set to null by TearDown so queued clicks do
        /// nothing afterwards.
        /// </summary>
        private Func<string, Task> _applySavedDesignStyle;
        /// <summary>
        /// Folder scanned for *.json designs; nulling it in TearDown makes any later load return an
        /// empty list.
        /// </summary>
        private string _directoryPath;

        // -------------------------
        // Responsive Grid State
        // -------------------------
        private int _layoutWidthHint;
        /// <summary>
        /// Kept in a field so TearDown can unsubscribe the same delegate instance that the
        /// constructor attached.
        /// </summary>
        private EventHandler<EventArgs> _onSizeChanged;
        /// <summary>
        /// True while BuildRowsFromItems is replacing the items, so size events raised by that work
        /// only set _pendingReflow instead of starting a nested rebuild.
        /// </summary>
        private bool _isRebuildingUi;
        private bool _pendingReflow;

        // -------------------------
        // Teardown state
        // -------------------------
        private bool _isTornDown;
        /// <summary>
        /// Bumped by each Rebuild; a background load whose captured number no longer matches is
        /// stale and its results are dropped.
        /// </summary>
        private int _rebuildVersion;

        // -------------------------
        // Shared UI Components
        // -------------------------
        private UITooltip _tipMgr = new UITooltip(0.1);
        /// <summary>
        /// Column count and preview size of the last build; TryReflowGrid compares against them,
        /// and -1 or Empty mean nothing has been built yet.
        /// </summary>
        private int _lastRenderedColumns = -1;
        private Size _lastPreviewSize = Size.Empty;
        /// <summary>
        /// ThemeVersion last applied to this control tree, so the recursive theme pass runs only
        /// when the theme has changed.
        /// </summary>
        private int _lastAppliedThemeVersion = -1;

        /// <summary>
        /// Last list built into cards, reused by reflows so that resizing never touches the disk.
        /// </summary>
        private List<SavedDesignItem> _loadedItems = new List<SavedDesignItem>();
        /// <summary>
        /// Scaled preview bitmaps keyed by file path, compared case-insensitively; the cache owns
        /// and disposes these bitmaps.
        /// </summary>
        private readonly Dictionary<string, CachedPreview> _previewCache = new Dictionary<string, CachedPreview>(StringComparer.OrdinalIgnoreCase);
        private readonly object _deleteLock = new object();
        /// <summary>
        /// Paths with a delete job in flight; guarded by _deleteLock because the job's finally
        /// block runs off the UI thread.
        /// </summary>
        private readonly HashSet<string> _pendingDeletePaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly object _applyLock = new object();
        /// <summary>
        /// Paths with an apply job in flight, guarded by _applyLock for the same reason; a second
        /// click on the same design is ignored until its job ends.
        /// </summary>
        private readonly HashSet<string> _pendingApplyPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// One entry per built card, holding what must be unhooked or released when the cards are
        /// replaced or torn down.
        /// </summary>
        private readonly List<Row> _rows = new List<Row>();

        /// <summary>
        /// References a card needs at teardown: the buttons and their exact handler delegates for
        /// unsubscribing, plus the preview bitmap and whether the row must dispose it.
        /// </summary>
        private sealed class Row
        {
            public Button ApplyButton;
            public EventHandler<EventArgs> ApplyHandler;

            public Button DeleteButton;
            public EventHandler<EventArgs> DeleteHandler;

            public Bitmap ScaledBmp;
            /// <summary>
            /// GetScaledPreviewBitmap leaves this false, so in practice the preview cache, not the
            /// row, disposes the bitmap.
            /// </summary>
            public bool OwnsScaledBmp;

            public string Json;
            public string FilePath;
        }

        /// <summary>
        /// A scaled preview is reused only while both the icon text and the requested size match
        /// what it was built from.
        /// </summary>
        private sealed class CachedPreview
        {
            public string IconBase64;
            public Size PreviewSize;
            public Bitmap ScaledBitmap;
        }

        /// <summary>
        /// One parsed design file: the full JSON text is kept for Apply, the name comes from the
        /// file name without extension, and the icon and default flag come from its top-level keys.
        /// </summary>
        private sealed class SavedDesignItem
        {
            public string FilePath;
            public string Json;
            public string Name;
            public string Base64Icon;
            public bool IsDefault;
        }

        /// <summary>
        /// Builds the section for one tag and starts the first asynchronous load at once, so the
        /// panel is empty until that load returns.
        /// </summary>
        public SavedDesignSection(SectionType tag, Func<string, Task> applySavedDesignStyle)
        {
            Orientation = Orientation.Vertical;
            Spacing = 5;
            BackgroundColor = UiTheme.SectionBackground;

            _tag = tag;
            _applySavedDesignStyle = applySavedDesignStyle;

            // Plain concatenation: the plugin Path followed by \Data\ and the enum value's name,
            // with no separator handling on the plugin path.
            var savedDesignsString = @"\Data\" + _tag.ToString();
            string path = GarriZoPlugin.Instance.Path;
            _directoryPath = path + savedDesignsString;

            _onSizeChanged = OnSizeChanged;
            SizeChanged += _onSizeChanged;

            Rebuild();
        }

        /// <summary>
        /// Queues the action without waiting, using Eto's AsyncInvoke when an Eto Application
        /// exists and Rhino's UI-thread invoke otherwise; a null action is tolerated by the ?.
        /// call.
        /// </summary>
        private static void InvokeOnEtoUiThread(Action action)
        {
            var app = Application.Instance;
            if (app != null)
            {
                app.AsyncInvoke(() => { action?.Invoke(); });
                return;
            }

            RhinoApp.InvokeOnUiThread(new Action(() => { action?.Invoke(); }), Array.Empty<object>());
        }

        // Responsive multi-column grid using TableLayout.
        // This prevents cards from becoming absurdly wide in a large panel and lets the
        // number of columns expand/contract as the panel resizes.
        private void AddCardsToGrid(IReadOnlyList<Control> cards, int columns)
        {
            if (cards == null || cards.Count == 0) return;

            // Guards against a zero or negative column count, which would divide by zero below.
            columns = Math.Max(1, columns);
            int rows = (int)Math.Ceiling((double)cards.Count / columns);

            var grid = new TableLayout(columns, rows)
            {
                Padding = new Padding(0),
                Spacing = new Size(GridSpacing, GridSpacing),
                BackgroundColor = UiTheme.SectionBackground
            };

            for (int i = 0; i < cards.Count; i++)
            {
                int r = i / columns;
                int c = i % columns;
                grid.Add(cards[i], c, r);
            }

            Items.Add(grid);
        }

        // ✅ BACKGROUND-ONLY: Reading disk I/O
        private List<SavedDesignItem> LoadSavedDesignItems(CancellationToken token)
        {
            var loaded = new List<SavedDesignItem>();

            if (string.IsNullOrWhiteSpace(_directoryPath)) return loaded;

            string[] files;
            try { files = Directory.GetFiles(_directoryPath, "*.json"); }
            catch { return loaded; }

            for (int i = 0; i < files.Length; i++)
            {
                // On cancellation the partial list is returned, but Rebuild discards it because it
                // checks the token again before posting to the UI thread.
                if (token.IsCancellationRequested) return loaded;

                string file = files[i];
                try
                {
                    string fileContents = File.ReadAllText(file);
                    // Parsed as a loose dictionary only to pick out the Icon and Default keys; the
                    // original text is what Apply later receives.
                    var data = JsonConvert.DeserializeObject<Dictionary<string, object>>(fileContents);
                    if (data == null) continue;

                    // A non-string Icon value becomes null through the as cast, which later yields
                    // a card with no preview image.
                    string b64 = data.ContainsKey("Icon") ? data["Icon"] as string : null;
                    // Only a JSON boolean true marks a default; a string such as "true" or a
                    // missing key leaves it deletable.
                    bool isDefault = data.ContainsKey("Default") && data["Default"] is bool && (bool)data["Default"];

                    loaded.Add(new SavedDesignItem
                    {
                        FilePath = file,
                        Json = fileContents,
                        Name = Path.GetFileNameWithoutExtension(file),
                        Base64Icon = b64,
                        IsDefault = isDefault
                    });
                }
                catch
                {
                    // ignore broken file
                }
            }

            return loaded;
        }

        /// <summary>
        /// Replaces all cards from items on the UI thread: old rows are unhooked and cleared, stale
        /// cache entries are pruned, one card per item is built at the current layout, and the
        /// cards are placed in the grid. A failure while building one card drops only that card. A
        /// reflow requested during the build runs once at the end.
        /// </summary>
        private void BuildRowsFromItems(List<SavedDesignItem> items)
        {
            if (_isTornDown) return;
            if (items == null) items = new List<SavedDesignItem>();

            _isRebuildingUi = true;

            try
            {
                // dispose + clear first (in case Rebuild called twice)
                ClearRowsAndDispose();
                Items.Clear();

                // A copy is stored so that later reflows, which pass _loadedItems back in, do not
                // share a list with the caller.
                _loadedItems = new List<SavedDesignItem>(items);
                // Runs after the old cards are cleared, so disposing a dropped preview does not
                // affect a card still on screen.
                PrunePreviewCache(items);

                // Item1 is the column count, Item2 the card width and Item3 the square preview
                // size.
                var afterSetup = GetCurrentLayout();
                var optionsApply = ActionRunOptionPresets.EtoUi();
                var optionsEtoUi = ActionRunOptionPresets.EtoUi();

                var cards = new List<Control>(items.Count);

                for (int i = 0; i < items.Count; i++)
                {
                    var design = items[i];

                    try
                    {
                        string b64 = design.Base64Icon;
                        Size previewSize = afterSetup.Item3;
                        bool ownsScaledBmp = false;
                        // Base64 text that does not decode to an image throws here, and the catch
                        // around this card skips it while the other cards still build.
                        Bitmap imageToDisplay = GetScaledPreviewBitmap(design.FilePath, b64, previewSize, out ownsScaledBmp);

                        var nameLbl = new Label
                        {
                            Text = design.Name,
                            Font = new Font("Arial", 10, FontStyle.Bold),
                            TextColor = UiTheme.PrimaryText
                        };

                        var img = new ImageView
                        {
                            Image = imageToDisplay,
                            Size = previewSize
                        };

                        var applyBtn = TooltipDescriptions.Describe(new Button { Text = "Apply", Width = 72 },
                            "Applies the full zone design to this zone, overwriting the current component designs.");
                        TooltipAttachHelpers.AttachDescribedTrees(_tipMgr, applyBtn, true);

                        var deleteBtn = TooltipDescriptions.Describe(new Button { Text = "Delete", Width = 72 },
                            "Deletes this design from the library.");
                        TooltipAttachHelpers.AttachDescribedTrees(_tipMgr, deleteBtn, true);

                        var row = new Row
                        {
                            ApplyButton = applyBtn,
                            DeleteButton = deleteBtn,
                            ScaledBmp = imageToDisplay,
                            OwnsScaledBmp = ownsScaledBmp,
                            Json = design.Json,
                            FilePath = design.FilePath
                        };

                        // The lambda captures this row, so each button applies its own design's
                        // JSON and path.
                        row.ApplyHandler = (s, e) =>
                        {
                            if (_isTornDown) return;
                            if (_applySavedDesignStyle == null) return;
                            QueueApplyJson(row, optionsApply);
                        };
                        applyBtn.Click += row.ApplyHandler;

                        row.DeleteHandler = (s, e) =>
                        {
                            if (_isTornDown) return;
                            var dialogResult = MessageBox.Show(
                                "Are you sure you want to delete this saved option permanently?",
                                MessageBoxButtons.YesNo,
                                MessageBoxType.Question);

                            if (dialogResult == DialogResult.Yes)
                            {
                                QueueDeleteJson(row, optionsEtoUi);
                            }
                        };
                        deleteBtn.Click += row.DeleteHandler;

                        _rows.Add(row);

                        // Buttons row
                        var buttonsRow = new StackLayout
                        {
                            Orientation = Orientation.Horizontal,
                            Spacing = 5,
                            BackgroundColor = UiTheme.SectionBackground,
                            Items = { applyBtn }
                        };

                        // Default designs get no Delete button; the handler is unhooked and the
                        // reference cleared so ClearRowsAndDispose has nothing to unsubscribe for
                        // them.
                        if (!design.IsDefault)
                        {
                            buttonsRow.Items.Add(deleteBtn);
                        }
                        else
                        {
                            deleteBtn.Click -= row.DeleteHandler;
                            row.DeleteHandler = null;
                            row.DeleteButton = null;
                        }

                        // Card
                        var layout = new StackLayout
                        {
                            Orientation = Orientation.Vertical,
                            Spacing = 5,
                            Width = afterSetup.Item2,
                            BackgroundColor = UiTheme.SectionBackground,
                            Items = { nameLbl, img, buttonsRow }
                        };

                        var group = new GroupBox
                        {
                            Content = layout,
                            Padding = new Padding(0),
                            Width = afterSetup.Item2,
                            BackgroundColor = UiTheme.SectionBackground
                        };

                        cards.Add(group);
                    }
                    catch
                    {
                        // ignore broken item card
                    }
                }

                // Item1 is at least 1, and an empty card list adds no grid at all, leaving the
                // section blank.
                AddCardsToGrid(cards, afterSetup.Item1);

                // Theme only once (cheap guard)
                if (_lastAppliedThemeVersion != UiTheme.ThemeVersion)
                {
                    UiTheme.ApplyThemeRecursive(this);
                    _lastAppliedThemeVersion = UiTheme.ThemeVersion;
                }

                // Recorded so TryReflowGrid can tell whether a later size actually changes the
                // layout.
                _lastRenderedColumns = afterSetup.Item1;
                _lastPreviewSize = afterSetup.Item3;

                Invalidate();
            }
            finally
            {
                // Cleared in finally so a failed build does not leave reflows deferred forever.
                _isRebuildingUi = false;

                // Size events raised while the items were swapped are collapsed into this single
                // reflow, which rebuilds again only if the layout differs from what was just
                // built.
                if (_pendingReflow)
                {
                    _pendingReflow = false;
                    TryReflowGrid();
                }
            }
        }

        /// <summary>
        /// Runs on the UI thread from the Apply click. The button goes Apply, Queued, Running, then
        /// back to Apply, and the path stays in _pendingApplyPaths from the click until the job's
        /// finally block, so double clicks while queued or running are dropped.
        /// </summary>
        private void QueueApplyJson(Row row, ActionRunOptions options)
        {
            if (row == null || string.IsNullOrWhiteSpace(row.FilePath))
                return;

            var path = row.FilePath;
            TraceApply("click_enter", path);

            lock (_applyLock)
            {
                // HashSet.Add returns false when the path is already present, which is how a
                // duplicate click is detected.
                if (!_pendingApplyPaths.Add(path))
                {
                    TraceApply("click_duplicate_ignored", path);
                    return;
                }
            }

            if (row.ApplyButton != null)
            {
                row.ApplyButton.Text = "Queued";
                row.ApplyButton.Enabled = false;
            }

            TraceApply("outer_runner_enqueue", path);

            ForgetHelper.Forget(
                GarriZoPlugin.Instance.ActionRunner.RunAsync(
                    "SavedDesignSection.Apply",
                    async token =>
                    {
                        var sw = Stopwatch.StartNew();
                        TraceApply("outer_runner_start", path);

                        try
                        {
                            if (token.IsCancellationRequested)
                                return;

                            // The delegate field is read again here because TearDown may have
                            // nulled it after the click was queued.
                            if (_applySavedDesignStyle != null)
                            {
                                // ConfigureAwait(false) means the code after each await may run on
                                // a pool thread, so button changes are posted back to the UI
                                // thread.
                                await FormUiHelpers.InvokeOnUiThreadAsync(
                                    () =>
                                    {
                                        if (!_isTornDown && row.ApplyButton != null)
                                            row.ApplyButton.Text = "Running";
                                    },
                                    "SavedDesignSection.Apply.RunningButton").ConfigureAwait(false);

                                TraceApply("invoke_apply_delegate_start", path);
                                await _applySavedDesignStyle(row.Json).ConfigureAwait(false);
                                TraceApply("invoke_apply_delegate_end", path, $"ms={sw.ElapsedMilliseconds}");
                            }
                        }
                        finally
                        {
                            sw.Stop();
                            TraceApply("outer_runner_finally", path, $"ms={sw.ElapsedMilliseconds}");

                            lock (_applyLock)
                            {
                                _pendingApplyPaths.Remove(path);
                            }

                            await FormUiHelpers.InvokeOnUiThreadAsync(() =>
                            {
                                if (!_isTornDown && row.ApplyButton != null)
                                {
                                    row.ApplyButton.Text = "Apply";
                                    row.ApplyButton.Enabled = true;
                                }
                            }, "SavedDesignSection.Apply.EnableButton").ConfigureAwait(false);
                        }
                    },
                    options),
                "SavedDesignSection.Apply");
        }

        /// <summary>
        /// Appends one timestamped line per marker to a log file on the desktop, with the thread id
        /// and the file name only; any error while writing is swallowed so tracing never interrupts
        /// an apply.
        /// </summary>
        private static void TraceApply(string marker, string path, string detail = null)
        {
            try
            {
                var tracePath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                    "garrizo-action-queue-trace.log");

                var fileName = string.IsNullOrWhiteSpace(path) ? "<null>" : Path.GetFileName(path);
                var line = $"{DateTime.Now:O} [SavedDesignSection.Apply] marker={marker} thread={Thread.CurrentThread.ManagedThreadId} file={fileName}";
                if (!string.IsNullOrWhiteSpace(detail))
                    line += " " + detail;

                ReleaseLog.AppendAllText(tracePath, line + Environment.NewLine);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Runs after the user confirms. The file is deleted off the UI thread, then the whole
        /// section is rebuilt from disk on the UI thread; the disabled button is not re-enabled
        /// because the rebuild replaces the card.
        /// </summary>
        private void QueueDeleteJson(Row row, ActionRunOptions options)
        {
            if (row == null || string.IsNullOrWhiteSpace(row.FilePath))
                return;

            var path = row.FilePath;

            lock (_deleteLock)
            {
                if (!_pendingDeletePaths.Add(path))
                    return;
            }

            if (row.DeleteButton != null)
                row.DeleteButton.Enabled = false;

            ForgetHelper.Forget(
                GarriZoPlugin.Instance.ActionRunner.RunAsync(
                    "SavedDesignSection.DeleteJson",
                    async token =>
                    {
                        try
                        {
                            if (token.IsCancellationRequested)
                                return;

                            // DeleteJson receives the full path found by the scan, and it catches
                            // its own errors, so the rebuild still runs when the delete fails.
                            await Task.Run(() => DeleteJson(path), token).ConfigureAwait(false);

                            // When the job is cancelled after the delete, no rebuild happens and
                            // the card stays with its button disabled.
                            if (token.IsCancellationRequested)
                                return;

                            await FormUiHelpers.InvokeOnUiThreadAsync(
                                Rebuild,
                                "SavedDesignSection.RebuildAfterDelete").ConfigureAwait(false);
                        }
                        finally
                        {
                            lock (_deleteLock)
                            {
                                _pendingDeletePaths.Remove(path);
                            }
                        }
                    },
                    options),
                "SavedDesignSection.DeleteJson");
        }

        // -------------------------
        // API compatibility
        // -------------------------
        public void TearDown()
        {
            if (_isTornDown) return;
            _isTornDown = true;

            if (_onSizeChanged != null)
            {
                try { SizeChanged -= _onSizeChanged; } catch { }
                _onSizeChanged = null;
            }

            ClearRowsAndDispose();
            ClearPreviewCache();

            if (_tipMgr != null)
            {
                UiTeardownHelpers.TryDispose(_tipMgr);
                _tipMgr = null;
            }

            UiTeardownHelpers.TryClearItems(this);

            _applySavedDesignStyle = null;
            _directoryPath = null;
            _loadedItems.Clear();
        }

        /// <summary>
        /// Ignores non-positive or unchanged widths; a new width reflows, which rebuilds only if
        /// columns or preview size change.
        /// </summary>
        public void SetLayoutWidthHint(int width)
        {
            if (_isTornDown) return;
            if (width <= 0) return;
            if (_layoutWidthHint == width) return;
            _layoutWidthHint = width;
            TryReflowGrid();
        }

        /// <summary>
        /// Clears the cards at once, then loads from disk on the background runner and posts the
        /// result to the UI thread. Overlapping calls are resolved by the version number, so only
        /// the most recent load builds cards.
        /// </summary>
        public void Rebuild()
        {
            if (_isTornDown) return;

            ClearRowsAndDispose();
            Items.Clear();

            // Each call gets a fresh number; the UI callback of an older load sees a newer
            // _rebuildVersion and returns without building.
            int version = Interlocked.Increment(ref _rebuildVersion);
            var options = ActionRunOptionPresets.EtoUiBackground(true);

            ForgetHelper.Forget(
                GarriZoPlugin.Instance.ActionRunner.RunAsync(
                    "SavedDesignSection.LoadDesigns",
                    token =>
                    {
                        var items = LoadSavedDesignItems(token);
                        if (token.IsCancellationRequested)
                            return Task.CompletedTask;

                        InvokeOnEtoUiThread(() =>
                        {
                            try
                            {
                                if (_isTornDown) return;
                                if (version != _rebuildVersion) return; // ignore stale results
                                BuildRowsFromItems(items);
                            }
                            catch (Exception ex)
                            {
                                // Errors while building are written to a crash report rather than
                                // thrown from the posted UI callback.
                                CrashReporter.TryWriteReport(
                                    "SavedDesignSection.LoadDesigns.ApplyRows",
                                    ex,
                                    ActionRunOptionPresets.OtherNoUserError());
                            }
                        });

                        return Task.CompletedTask;
                    },
                    options),
                "SavedDesignSection.LoadDesigns");
        }

        private void OnSizeChanged(object sender, EventArgs e)
        {
            if (_isTornDown) return;
            TryReflowGrid();
        }

        /// <summary>
        /// Rebuilds from the kept list when the layout changes; before anything is loaded there is
        /// nothing to reflow.
        /// </summary>
        private void TryReflowGrid()
        {
            if (_loadedItems == null || _loadedItems.Count == 0) return;

            if (_isRebuildingUi)
            {
                _pendingReflow = true;
                return;
            }

            var after = GetCurrentLayout();
            // Skips the rebuild when neither the column count nor the preview size would change,
            // so ordinary resizes that keep the layout are cheap.
            if (_lastRenderedColumns == after.Item1 && _lastPreviewSize == after.Item3)
                return;

            BuildRowsFromItems(_loadedItems);
        }

        // -------------------------
        // Responsive layout
        // -------------------------
        private (int Columns, int CardWidth, Size PreviewSize) GetCurrentLayout()
        {
            int availableWidth = GetAvailableWidth();

            int targetCard = TargetCardWidth;

            // Adding GridSpacing to the width allows n cards with only n - 1 gaps between them, so
            // 4 × 168 + 3 × 8 = 696 already fits four columns.
            int columns = Math.Max(1, Math.Min(MaxColumns, (availableWidth + GridSpacing) / (targetCard + GridSpacing)));
            int cardWidth = availableWidth < TargetCardWidth ? Math.Max(MinCardWidth, availableWidth) : TargetCardWidth;
            int previewSize = Math.Max(MinPreviewSize, Math.Min(MaxPreviewSize, cardWidth - CardInnerPadding));

            return (columns, cardWidth, new Size(previewSize, previewSize));
        }

        /// <summary>
        /// Prefers the hint, then this control's Width, then the parent's Width, subtracts the
        /// estimated ancestor chrome, and never returns less than 220; with no hint, no own width,
        /// a parent 500 wide and 6 of chrome it gives 494.
        /// </summary>
        private int GetAvailableWidth()
        {
            int width = _layoutWidthHint;
            if (width <= 0) width = this.Width;
            if (width <= 0 && Parent is Control parent) width = parent.Width;

            width -= GetAncestorHorizontalChrome();
            return Math.Max(220, width);
        }

        /// <summary>
        /// Estimates horizontal padding and chrome that already exists around this section.
        /// Heuristic: it walks up the ancestors until the enclosing scrollable (at most 20 levels).
        /// </summary>
        private int GetAncestorHorizontalChrome()
        {
            int chrome = 0;
            var parent = this.Parent;
            int depth = 0;

            // The post-increment stops the walk after at most 20 ancestors even if no Scrollable
            // is found.
            while (parent != null && depth++ < 20)
            {
                // Stops at the ancestor sitting directly inside a Scrollable, so that ancestor's
                // own padding is not counted.
                if (parent.Parent is Scrollable)
                    break;

                // A StackLayout padded 10 on each side adds 20; the 6 pixels of slack are added
                // once at the end.
                if (parent is StackLayout stack)
                {
                    chrome += stack.Padding.Horizontal;
                }
                else if (parent is GroupBox group)
                {
                    // GroupBoxes include border chrome
                    chrome += group.Padding.Horizontal + 2;
                }

                parent = parent.Parent;
            }

            // Add a tiny amount of safety slack for borders and native padding variance
            return chrome + 6;
        }

        /// <summary>
        /// Unsubscribes the exact stored delegates, disposes only bitmaps a row owns, and nulls
        /// every reference so the rows release their controls and JSON.
        /// </summary>
        private void ClearRowsAndDispose()
        {
            for (int i = 0; i < _rows.Count; i++)
            {
                var r = _rows[i];
                if (r == null)
                    continue;

                // Unhook event handlers
                if (r.ApplyButton != null && r.ApplyHandler != null)
                {
                    try { r.ApplyButton.Click -= r.ApplyHandler; } catch { }
                }

                if (r.DeleteButton != null && r.DeleteHandler != null)
                {
                    try { r.DeleteButton.Click -= r.DeleteHandler; } catch { }
                }

                // Cached previews are owned by _previewCache, so a row whose OwnsScaledBmp is
                // false leaves its bitmap alone.
                if (r.OwnsScaledBmp && r.ScaledBmp != null)
                {
                    try { r.ScaledBmp.Dispose(); } catch { }
                }

                r.ApplyHandler = null;
                r.DeleteHandler = null;
                r.ApplyButton = null;
                r.DeleteButton = null;
                r.ScaledBmp = null;
                r.OwnsScaledBmp = false;
                r.Json = null;
                r.FilePath = null;
            }
            _rows.Clear();
        }

        /// <summary>
        /// Deletes by name relative to the plugin's data directory; when fileName is already a
        /// rooted path, Path.Combine returns it unchanged. Missing files and errors are only
        /// reported to the console, never thrown.
        /// </summary>
        public void DeleteJson(string fileName)
        {
            string dir = GarriZoPlugin.Instance.GetDataDirectory();
            string filePath = Path.Combine(dir, fileName);
            try
            {
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                    ReleaseConsole.WriteLine("✅ Deleted file: " + fileName);
                }
                else ReleaseConsole.WriteLine("⚠️ File not found: " + fileName);
            }
            catch (Exception ex) { ReleaseConsole.WriteLine("❌ Error deleting file: " + ex.Message); }
        }

        /// <summary>
        /// Stretches the source to exactly newSize without keeping its aspect ratio, so a 300 × 150
        /// icon drawn at 150 × 150 is squeezed horizontally; the caller owns and disposes the
        /// returned bitmap.
        /// </summary>
        private Bitmap ScaleBitmapManually(Bitmap source, Size newSize)
        {
            Bitmap resultBmp = new Bitmap(newSize.Width, newSize.Height, PixelFormat.Format32bppRgba);

            using (Graphics g = new Graphics(resultBmp))
            {
                g.AntiAlias = true;
                g.ImageInterpolation = ImageInterpolation.High;
                g.DrawImage(source, 0, 0, newSize.Width, newSize.Height);
            }
            return resultBmp;
        }
        // -------------------------
        // Preview cache helpers
        // -------------------------
        private Bitmap GetScaledPreviewBitmap(string filePath, string base64, Size maxPreviewSize, out bool ownsScaledBmp)
        {
            ownsScaledBmp = false;
            if (string.IsNullOrWhiteSpace(base64))
                return null;

            // Reuse cached preview if icon and target size are unchanged.
            if (_previewCache.TryGetValue(filePath, out var cached) &&
                cached != null &&
                string.Equals(cached.IconBase64, base64, StringComparison.Ordinal) &&
                cached.PreviewSize == maxPreviewSize &&
                cached.ScaledBitmap != null)
            {
                // The cache OWNS this bitmap; row teardown must not dispose it.
                return cached.ScaledBitmap;
            }

            Bitmap scaled;
            // The decoded full-size bitmap and its stream are disposed right after scaling; only
            // the scaled copy is kept.
            using (var stream = new MemoryStream(Convert.FromBase64String(base64)))
            using (var decoded = new Bitmap(stream))
            {
                scaled = ScaleBitmapManually(decoded, maxPreviewSize);
            }

            // Replace old cached scaled bitmap if it existed.
            if (!_previewCache.TryGetValue(filePath, out cached) || cached == null)
            {
                cached = new CachedPreview();
                _previewCache[filePath] = cached;
            }
            else if (cached.ScaledBitmap != null)
            {
                try { cached.ScaledBitmap.Dispose(); } catch { }
                cached.ScaledBitmap = null;
            }

            cached.IconBase64 = base64;
            cached.PreviewSize = maxPreviewSize;
            cached.ScaledBitmap = scaled;

            return scaled;
        }

        /// <summary>
        /// Drops and disposes cached previews for paths no longer in items, such as a file deleted
        /// since the last scan.
        /// </summary>
        private void PrunePreviewCache(IReadOnlyList<SavedDesignItem> items)
        {
            if (_previewCache.Count == 0)
                return;

            var keepPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < items.Count; i++)
            {
                string path = items[i]?.FilePath;
                if (!string.IsNullOrWhiteSpace(path))
                    keepPaths.Add(path);
            }

            // Keys are collected first because a Dictionary cannot be modified while it is being
            // enumerated.
            var stale = new List<string>();
            foreach (var kvp in _previewCache)
            {
                if (!keepPaths.Contains(kvp.Key))
                    stale.Add(kvp.Key);
            }

            for (int i = 0; i < stale.Count; i++)
            {
                string key = stale[i];
                if (_previewCache.TryGetValue(key, out var cached))
                {
                    if (cached?.ScaledBitmap != null)
                    {
                        try { cached.ScaledBitmap.Dispose(); } catch { }
                    }
                }
                _previewCache.Remove(key);
            }
        }

        /// <summary>
        /// Used only at teardown; disposes every cached bitmap, including those last shown by
        /// cards.
        /// </summary>
        private void ClearPreviewCache()
        {
            foreach (var kvp in _previewCache)
            {
                var cached = kvp.Value;
                var bmp = cached?.ScaledBitmap;
                if (bmp != null)
                {
                    try { bmp.Dispose(); } catch { }
                }
            }

            _previewCache.Clear();
        }
    }
}
