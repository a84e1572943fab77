/*
 * Shows the massing designer's buildings in a Rhino dock panel built with Eto, under a header of
 * action buttons and a collapsible visibility section. Clicks do no work directly: each enqueues a
 * keyed action on the plugin's document action queue or action runner, and change events from both
 * refresh the header buttons into queued, running or idle states. The on-screen building list is
 * reconciled by reference against the designer's BuildingViews through a parallel list.
 * InitializeButtons must run before UpdateForm builds the layout, and TearDown undoes the wiring.
 * Bulk facade export prepares plans in chunks, commits each chunk on the UI thread, then
 * post-processes.
 */
using GarriZo.Rh;
using GarriZo.Rh.FacadeUI;
using GarriZo.Rh.Forms;
using GarriZo.Rh.MassingUI;
using GarriZo.Execution;
using GarriZo.UI;
using GarriZo.Visualization;
using Eto.Drawing;
using Eto.Forms;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using Rhino;
using Rhino.Geometry;
using Rhino.UI;

namespace GarriZo.DetailedMassing
{
    /// <summary>
    /// A fixed GUID on the class gives this panel type a stable identity, which the Rhino panel
    /// system uses to register and find it.
    /// </summary>
    [Guid("0A59CC3A-1F2A-4A6C-AE95-6A5B5BF42C55")]
    public class MassingForm : Panel, IPanel
    {
        /// <summary>
        /// Brings _buildingListStack in line with the designer's BuildingViews while reusing
        /// existing controls. If the layout has not been built, or was torn down, it builds
        /// everything through UpdateForm instead; that call creates the stacks before calling back
        /// here, so it does not loop. When the on-screen item count and _renderedBuildingViews
        /// disagree, the list is rebuilt from scratch; otherwise it is edited in place. Both paths
        /// end by refreshing header buttons, layout widths and theme.
        /// </summary>
        public void RebuildBuildingListOnly()
        {
            var stopwatch = Stopwatch.StartNew();
            if (_contentStack == null || _headerButtonStack == null || _buildingListStack == null)
            {
                UpdateForm();
                stopwatch.Stop();
                return;
            }

            // A missing list is treated as empty, so every rendered entry is then removed.
            var buildingViews = GarriZoPlugin.Instance.MassingDesigner.BuildingViews ?? new List<BuildingMassingView>();
            // _renderedBuildingViews mirrors _buildingListStack.Items one to one; a count mismatch
            // means that pairing can no longer be trusted, so both are cleared and refilled in
            // designer order.
            if (_buildingListStack.Items.Count != _renderedBuildingViews.Count)
            {
                _buildingListStack.Items.Clear();
                _renderedBuildingViews.Clear();

                for (var i = 0; i < buildingViews.Count; i++)
                {
                    // A view without a section control is skipped, so it gets neither a stack item
                    // nor a rendered entry.
                    var view = buildingViews[i];
                    var control = view?.Section?.View;
                    if (control == null)
                        continue;

                    _buildingListStack.Items.Add(new StackLayoutItem(control, HorizontalAlignment.Stretch));
                    _renderedBuildingViews.Add(view);
                }

                stopwatch.Stop();
                RefreshHeaderButtons();
                UpdateSavedDesignLayoutsForCurrentWidth();
                ApplyTheme();
                return;
            }

            // Views with no section control are left out here, as in the full rebuild above, so
            // index means the same position in both lists.
            buildingViews = buildingViews.Where(v => v?.Section?.View != null).ToList();
            // Reconciles slot by slot. Trace: rendered [A,B,C], new [A,C]. At 0, A matches and
            // index moves on. At 1, C is found further on at 2 and moved to 1, giving [A,C,B]. At
            // 2 no new view remains, so B is removed at the tail. Every move, insert or removal
            // touches both lists at the same index, keeping them paired.
            var index = 0;
            while (index < buildingViews.Count || index < _renderedBuildingViews.Count)
            {
                // Same object in the same slot: its control is already in place, so nothing
                // changes.
                if (index < buildingViews.Count && index < _renderedBuildingViews.Count && ReferenceEquals(_renderedBuildingViews[index], buildingViews[index]))
                {
                    index++;
                    continue;
                }

                if (index < buildingViews.Count)
                {
                    var target = buildingViews[index];
                    // Only slots past index are searched, since slots before index are already
                    // settled.
                    var reusedIndex = -1;
                    for (var scan = index + 1; scan < _renderedBuildingViews.Count; scan++)
                    {
                        if (ReferenceEquals(_renderedBuildingViews[scan], target))
                        {
                            reusedIndex = scan;
                            break;
                        }
                    }

                    // Moving the existing entry to index keeps the building's control instead of
                    // creating a new one; the old StackLayoutItem is removed and a fresh item
                    // wrapping the same control is inserted at the target slot.
                    if (reusedIndex >= 0)
                    {
                        var reused = _renderedBuildingViews[reusedIndex];
                        var control = reused?.Section?.View;
                        // Without a control the entry is dropped and index is not advanced, so the
                        // same slot is examined again on the next pass.
                        if (control == null)
                        {
                            _renderedBuildingViews.RemoveAt(reusedIndex);
                            if (reusedIndex < _buildingListStack.Items.Count)
                            {
                                _buildingListStack.Items.RemoveAt(reusedIndex);
                            }
                        }
                        else
                        {
                            _renderedBuildingViews.RemoveAt(reusedIndex);
                            _renderedBuildingViews.Insert(index, reused);
                            _buildingListStack.Items.RemoveAt(reusedIndex);
                            _buildingListStack.Items.Insert(index, new StackLayoutItem(control, HorizontalAlignment.Stretch));
                            index++;
                        }
                    }
                    else
                    {
                        // The view has never been rendered, so its control is inserted here.
                        var control = target?.Section?.View;
                        // The new view is inserted in front of whatever sits at index; stale
                        // entries pushed to the right are removed at the tail later. Example:
                        // rendered [A,B], new [C] gives [C,A,B], then A and B are removed.
                        if (control != null)
                        {
                            _renderedBuildingViews.Insert(index, target);
                            _buildingListStack.Items.Insert(index, new StackLayoutItem(control, HorizontalAlignment.Stretch));
                        }

                        index++;
                    }

                    continue;
                }

                // Reached only once index has passed the end of the new list, so everything left
                // from here on is stale; index stays put because each removal shifts the next
                // entry into this slot.
                _renderedBuildingViews.RemoveAt(index);
                _buildingListStack.Items.RemoveAt(index);
            }

            stopwatch.Stop();
            RefreshHeaderButtons();
            UpdateSavedDesignLayoutsForCurrentWidth();
            ApplyTheme();
        }

        /// <summary>
        /// Removes one building's control without a full reconcile. The view is found by reference
        /// in _renderedBuildingViews, whose indexes match the stack items. A view that was never
        /// rendered triggers the full RebuildBuildingListOnly instead, so the list still ends up
        /// consistent. Unlike the full rebuild, only the header buttons are refreshed afterwards,
        /// not layout widths or theme.
        /// </summary>
        public void RemoveBuildingViewFromList(BuildingMassingView buildingView)
        {
            var stopwatch = Stopwatch.StartNew();
            if (buildingView == null)
            {
                return;
            }

            if (_contentStack == null || _headerButtonStack == null || _buildingListStack == null)
            {
                this.UpdateForm();
                stopwatch.Stop();
                return;
            }

            var index = -1;
            for (var scan = 0; scan < _renderedBuildingViews.Count; scan++)
            {
                if (ReferenceEquals(_renderedBuildingViews[scan], buildingView))
                {
                    index = scan;
                    break;
                }
            }

            if (index < 0)
            {
                RebuildBuildingListOnly();
                stopwatch.Stop();
                return;
            }

            _renderedBuildingViews.RemoveAt(index);
            // The bounds check keeps a shorter stack from throwing if the two lists have drifted
            // apart.
            if (index < _buildingListStack.Items.Count)
            {
                _buildingListStack.Items.RemoveAt(index);
            }

            stopwatch.Stop();
            RefreshHeaderButtons();
        }

        /// <summary>
        /// Queues a preview update, state save and list rebuild; set by InitializeButtons and
        /// cleared by TearDown, so it is null outside that window.
        /// </summary>
        public Action RebuildCallback { get; set; }
        /// <summary>
        /// Public so other code can set the preview toggle's text; created once in the constructor,
        /// it outlives the layout rebuilds done by UpdateForm.
        /// </summary>
        public Button ToggleConduitButton { get; set; }

        /// <summary>
        /// Set by the constructor and cleared by PanelClosing or TearDown, so static callers must
        /// expect null.
        /// </summary>
        public static MassingForm Current { get; private set; }

        Button _addNewBuildingButton { get; set; }
        StackLayout _contentStack { get; set; }
        StackLayout _sectionStack;
        StackLayout _headerButtonStack;
        /// <summary>
        /// Holds one StackLayoutItem per entry of _renderedBuildingViews, in the same order;
        /// UpdateForm replaces it and TearDown nulls it.
        /// </summary>
        StackLayout _buildingListStack;
        Panel _buildingSectionGroup;
        Expander _visibilitySettingsExpander;
        /// <summary>
        /// Rebuilt by BuildVisibilitySettingsSection on every UpdateForm, so these always point at
        /// the checkboxes currently shown.
        /// </summary>
        CheckBox _enableDiffPreviewCheckBox;
        CheckBox _enableDimensionPreviewCheckBox;
        Label _sectionTitleLabel;
        /// <summary>
        /// Header buttons are recreated by CreateButtons on each UpdateForm; TearDown detaches
        /// their handlers and nulls them.
        /// </summary>
        private Button _bakeToRhinoButton;
        private Button _createFromPlanButton;
        private Button _exportAllToFacadeButton;
        private Button _updateAllLinkedFacadeButton;
        /// <summary>
        /// What is actually on screen, in display order; compared by reference against the
        /// designer's BuildingViews when reconciling.
        /// </summary>
        private readonly List<BuildingMassingView> _renderedBuildingViews = new List<BuildingMassingView>();

        /// <summary>
        /// True between InitializeButtons and TearDown; debounced callbacks and posted header
        /// refreshes check it so that nothing runs against a torn-down panel.
        /// </summary>
        bool _initializedButtons { get; set; }

        /// <summary>
        /// Handler delegates are kept in fields so the exact instances that were attached can be
        /// detached in TearDown; a new lambda created there would not match and would detach
        /// nothing.
        /// </summary>
        EventHandler<EventArgs> _onAddNewBuildingClick;
        EventHandler<EventArgs> _onToggleConduitClick;
        EventHandler<EventArgs> _onBakeToRhinoClick;
        EventHandler<EventArgs> _onCreateFromPlanClick;
        EventHandler<EventArgs> _onExportAllToFacadeClick;
        EventHandler<EventArgs> _onUpdateAllLinkedFacadeClick;
        EventHandler<EventArgs> _onSizeChanged;
        EventHandler _onQueueFeedbackChanged;
        EventHandler<MouseEventArgs> _onToggleConduitEnter;
        EventHandler<MouseEventArgs> _onToggleConduitLeave;
        EventHandler<MouseEventArgs> _onBakeToRhinoEnter;
        EventHandler<MouseEventArgs> _onBakeToRhinoLeave;
        private EventHandler<MouseEventArgs> _onExportAllToFacadeEnter;
        private EventHandler<MouseEventArgs> _onExportAllToFacadeLeave;
        private EventHandler<MouseEventArgs> _onUpdateAllLinkedFacadeEnter;
        private EventHandler<MouseEventArgs> _onUpdateAllLinkedFacadeLeave;
        private EventHandler _onThemeChanged;

        private UITooltip _tipMgr;
        /// <summary>
        /// Debounce token sources: each pending request owns the current source, and its callback
        /// acts only while the field still points to that same source.
        /// </summary>
        private CancellationTokenSource _updateFormDebounceCts;
        private CancellationTokenSource _layoutWidthDebounceCts;
        /// <summary>
        /// Passed by reference to FormUiHelpers.ApplyPanelTheme, which can read and update it
        /// across calls.
        /// </summary>
        private int _appliedThemeVersion;
        /// <summary>
        /// Width last pushed to the building views; 0 means none yet, so the first width is always
        /// applied.
        /// </summary>
        private int _lastAppliedLayoutWidthHint;
        /// <summary>
        /// Buildings per bulk export chunk: with 10 buildings the chunks are [0,4), [4,8) and
        /// [8,10).
        /// </summary>
        private const int BulkExportChunkSize = 4;
        /// <summary>
        /// Delay in milliseconds handed to the debounce helper for width refreshes after a size
        /// change.
        /// </summary>
        private const int LayoutWidthUpdateDebounceMs = 120;
        /// <summary>
        /// Width changes under 8 px are ignored: last applied 400, new 405 is skipped; new 408 is
        /// applied.
        /// </summary>
        private const int LayoutWidthDeltaThresholdPx = 8;
        /// <summary>
        /// Idle labels restored when the matching action is no longer active; the icon buttons show
        /// "…" while busy.
        /// </summary>
        private const string CreateFromPlanIdleText = "Create from Plan";
        private const string BakeToRhinoIdleText = "↓";
        private const string ExportAllToFacadeIdleText = "⇢";
        private const string UpdateAllLinkedFacadeIdleText = "↻";

        public MassingForm()
        {
            // The most recently constructed panel becomes Current. PanelClosing and TearDown clear
            // it. The add and preview buttons live as long as the panel; InitializeButtons wires
            // their clicks and UpdateForm places them.
            Current = this;
            _addNewBuildingButton = new Button { Text = ButtonStyleHelpers.GetAddLabel("Building") }
                .Describe("Adds a new building to the massing design.");
            ToggleConduitButton = new Button()
                .Describe("Toggles the massing preview.");
            // The theme service is started before the first ApplyTheme; UpdateForm applies the
            // theme again once the layout exists.
            UiTheme.EnsureStarted();
            ApplyTheme(true);
            // Theme and size handlers are attached for the panel's lifetime and detached in
            // TearDown.
            _onThemeChanged = OnThemeChanged;
            UiTheme.ThemeChanged += _onThemeChanged;
            _onSizeChanged = OnFormSizeChanged;
            SizeChanged += _onSizeChanged;
        }

        private void ApplyTheme(bool forceFullRetheme = false)
        {
            FormUiHelpers.ApplyPanelTheme(this, _sectionTitleLabel, ref _appliedThemeVersion, forceFullRetheme);
        }

        /// <summary>
        /// Wires the add and preview buttons, creates the delegates that CreateButtons attaches to
        /// the header buttons, sets RebuildCallback and subscribes to queue feedback. It must run
        /// before UpdateForm: CreateButtons adds these delegate fields to Click, and adding a field
        /// that is still null attaches nothing.
        /// </summary>
        public void InitializeButtons()
        {
            _initializedButtons = true;
            ButtonStyleHelpers.ApplyEntityAddButtonStyle(this._addNewBuildingButton);
            ButtonStyleHelpers.ApplyAddStyle(this._addNewBuildingButton);


            this.RebuildCallback = () =>
            {
                // Queued with CoalesceLatest under the RebuildForm key. The preview is updated and
                // state saved before the list is rebuilt, so the list is rebuilt from the designer
                // state those steps leave.
                ForgetHelper.Forget(MassingActionRunHelpers.EnqueueMassingUiMutationAsync(
                   "MassingForm.RebuildCallback",
                   MassingActionRunHelpers.BuildMassingDesignerActionKey("RebuildForm"),
                   DocumentActionDuplicatePolicy.CoalesceLatest,
                   () =>
                   {
                       var designer = GarriZoPlugin.Instance.MassingDesigner;
                       designer.UpdatePreview(false);
                       GarriZoPlugin.Instance.SaveStateToDocument();
                       RebuildBuildingListOnly();
                       return Task.CompletedTask;
                   }), "MassingForm.RebuildCallback");
            };


            _onAddNewBuildingClick = OnAddNewBuildingClick;
            _onToggleConduitClick = OnToggleConduitClick;
            _onBakeToRhinoClick = OnBakeToRhinoClick;
            _onCreateFromPlanClick = OnCreateFromPlanClick;
            _onExportAllToFacadeClick = OnExportAllToFacadeClick;
            _onUpdateAllLinkedFacadeClick = OnUpdateAllLinkedFacadeClick;

            // Hover handlers highlight the geometry each button would act on; every leave handler
            // goes through ClearAllBuildingHover.
            _onToggleConduitEnter = (s, e) => HighlightAllBuildingVisibility();
            _onToggleConduitLeave = (s, e) => ClearAllBuildingHover();
            _onBakeToRhinoEnter = (s, e) => HighlightAllBuildingGeometry();
            _onBakeToRhinoLeave = (s, e) => ClearAllBuildingHover();
            _onExportAllToFacadeEnter = (s, e) => HighlightAllBuildingExportToFacade();
            _onExportAllToFacadeLeave = (s, e) => ClearAllBuildingHover();
            _onUpdateAllLinkedFacadeEnter = (s, e) => HighlightAllManagedFacadeUpdateTargets();
            _onUpdateAllLinkedFacadeLeave = (s, e) => ClearAllBuildingHover();

            // Only the two long-lived buttons are wired here; header buttons built per layout get
            // their handlers in CreateButtons.
            this._addNewBuildingButton.Click += _onAddNewBuildingClick;
            this.ToggleConduitButton.Click += _onToggleConduitClick;
            this.ToggleConduitButton.MouseEnter += _onToggleConduitEnter;
            this.ToggleConduitButton.MouseLeave += _onToggleConduitLeave;
            // Repeated calls subscribe only once, since HookQueueFeedback returns early when
            // already hooked.
            HookQueueFeedback();
        }

        /// <summary>
        /// Uses the Allow policy, so each click queues another add even while one is pending; the
        /// value AddNewBuilding returns is discarded.
        /// </summary>
        private void OnAddNewBuildingClick(object sender, EventArgs e)
        {
            ForgetHelper.Forget(MassingActionRunHelpers.EnqueueMassingUiMutationAsync(
                "MassingActions.AddNewBuilding",
                MassingActionRunHelpers.BuildMassingDesignerActionKey("AddNewBuilding"),
                DocumentActionDuplicatePolicy.Allow,
                () =>
                {
                    _ = GarriZoPlugin.Instance.MassingActions.AddNewBuilding();
                    return Task.CompletedTask;
                }), "MassingActions.AddNewBuilding");
        }

        /// <summary>
        /// Queued with CoalesceLatest under its own ToggleVisibility key, the same policy
        /// RebuildCallback uses.
        /// </summary>
        private void OnToggleConduitClick(object sender, EventArgs e)
        {
            ForgetHelper.Forget(MassingActionRunHelpers.EnqueueMassingUiMutationAsync(
                "MassingActions.ToggleVisibility",
                MassingActionRunHelpers.BuildMassingDesignerActionKey("ToggleVisibility"),
                DocumentActionDuplicatePolicy.CoalesceLatest,
                () =>
                {
                    GarriZoPlugin.Instance.MassingActions.ToggleVisibility();
                    return Task.CompletedTask;
                }), "MassingActions.ToggleVisibility");
        }

        /// <summary>
        /// With RejectIfQueuedOrRunning a bake click is refused while a bake is pending; meanwhile
        /// RefreshHeaderButtons shows "…" and disables the button for this key.
        /// </summary>
        private void OnBakeToRhinoClick(object sender, EventArgs e)
        {
            ForgetHelper.Forget(MassingActionRunHelpers.EnqueueMassingUiMutationAsync(
                "MassingActions.BakeToRhino",
                MassingActionRunHelpers.BuildMassingDesignerActionKey("BakeToRhino"),
                DocumentActionDuplicatePolicy.RejectIfQueuedOrRunning,
                () =>
                {
                    GarriZoPlugin.Instance.MassingActions.BakeToRhino(false);
                    return Task.CompletedTask;
                }), "MassingActions.BakeToRhino");
        }

        /// <summary>
        /// Same reject policy as bake; RefreshHeaderButtons shows "Queued" or "Running" on the text
        /// button while this key is active.
        /// </summary>
        private void OnCreateFromPlanClick(object sender, EventArgs e)
        {
            ForgetHelper.Forget(MassingActionRunHelpers.EnqueueMassingUiMutationAsync(
                "MassingActions.CreateFromPlan",
                MassingActionRunHelpers.BuildMassingDesignerActionKey("CreateFromPlan"),
                DocumentActionDuplicatePolicy.RejectIfQueuedOrRunning,
                () =>
                {
                    GarriZoPlugin.Instance.MassingActions.CreateFromPlan();
                    return Task.CompletedTask;
                }), "MassingActions.CreateFromPlan");
        }

        /// <summary>
        /// Entry point after construction: sets a 320 by 200 minimum size, wires buttons once,
        /// builds the layout, and only after that asks the designer to solve the massing.
        /// </summary>
        public void InitializeMassingForm()
        {
            this.MinimumSize = new Size(320, 200);
            if (!_initializedButtons)
            {
                InitializeButtons();
            }

            UpdateForm();

            var designer = GarriZoPlugin.Instance.MassingDesigner;
            designer.SolveMassing();
        }

        /// <summary>
        /// Rebuilds the panel content from scratch: a fresh scrollable stack, the visibility
        /// expander, then the building section with title, header buttons, building list and add
        /// button. Every header button and layout stack is a new object, so references to the
        /// earlier ones are stale after this call. InitializeButtons must have run for the header
        /// buttons to get their click handlers.
        /// </summary>
        public void UpdateForm()
        {
            // The helper replaces Content and returns the new top stack; _tipMgr is passed by
            // reference so the helper can reset it along with the content.
            _contentStack = FormUiHelpers.ResetScrollableContent(this, ref _tipMgr);
            _contentStack.HorizontalContentAlignment = HorizontalAlignment.Stretch;

            // Stretching the scroll content to the panel width lets the stretched rows follow the
            // panel's width instead of their own natural width.
            if (this.Content is Scrollable scrollable)
                scrollable.ExpandContentWidth = true;

            BuildVisibilitySettingsSection();
            if (_visibilitySettingsExpander != null)
            {
                _contentStack.Items.Add(_visibilitySettingsExpander);
            }

            _headerButtonStack = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6
            };
            _buildingListStack = new StackLayout
            {
                Orientation = Orientation.Vertical,
                Spacing = 5,
                Padding = new Padding(0, 0, 6, 0),
                HorizontalContentAlignment = HorizontalAlignment.Stretch
            };

            _sectionTitleLabel = new Label
            {
                Text = "Massing Buildings",
                VerticalAlignment = VerticalAlignment.Center,
                Font = new Font("Arial", 12, FontStyle.Bold)
            };

            // CreateButtons fills the header stack and attaches its tooltips; the add button's
            // tooltip is attached separately because that button sits below the list, not in the
            // header.
            CreateButtons(_headerButtonStack, _tipMgr);
            TooltipAttachHelpers.AttachDescribedTrees(_tipMgr, _addNewBuildingButton);
            _sectionStack = new StackLayout
            {
                Spacing = 8,
                Padding = new Padding(6),
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Items =
                {
                    new StackLayout
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 6,
                        HorizontalContentAlignment = HorizontalAlignment.Stretch,
                        Items =
                        {
                            new StackLayoutItem(_sectionTitleLabel, HorizontalAlignment.Stretch, expand: true),
                            new StackLayoutItem(_headerButtonStack, HorizontalAlignment.Right) // right side buttons
                        }
                    },
                    _buildingListStack,
                    ButtonStyleHelpers.CreateLeftAlignedButtonRow(_addNewBuildingButton)
                }
            };


            _buildingSectionGroup = new Panel
            {
                Padding = new Padding(0),
                Tag = "building-section-surface",
                Content = _sectionStack
            };

            _contentStack.Items.Add(this._buildingSectionGroup);
            // The new _buildingListStack is empty, so the parallel list is cleared to match; the
            // reconcile below then inserts every view.
            _renderedBuildingViews.Clear();
            this.RebuildBuildingListOnly();
            RefreshHeaderButtons();
            UpdateSavedDesignLayoutsForCurrentWidth();
            ApplyTheme();
        }

        private void OnExportAllToFacadeClick(object sender, EventArgs e)
        {
            // The same context dictionary travels with the runner task and with the queued compute
            // mutation.
            var context = new Dictionary<string, object>
            {
                ["ReproScope"] = "MassingExportAllToFacadeClick"
            };
            // runInBackground lets the click handler return while the export runs.
            // RejectIfQueuedOrRunning blocks a second bulk export until this one finishes.
            ForgetHelper.Forget(MassingActionRunHelpers.RunAsync(
                "MassingActions.ExportAllBuildingsToFacade",
                async (ct) =>
                {
                    await MassingActionRunHelpers.EnqueueMassingComputeMutationAsync(
                        "MassingActions.ExportAllBuildingsToFacade.Queued",
                        MassingActionRunHelpers.BuildMassingDesignerActionKey("ExportAllBuildingsToFacade"),
                        DocumentActionDuplicatePolicy.RejectIfQueuedOrRunning,
                        ExportAllBuildingsToFacadeQueuedAsync,
                        context: context).ConfigureAwait(false);
                },
                runInBackground: true,
                context: context), "MassingActions.ExportAllBuildingsToFacade");
        }

        /// <summary>
        /// Runs as the queued compute step of the bulk export. Targets are copied once with nulls
        /// dropped, so buildings added later are not part of this run. Each chunk prepares plans
        /// building by building, commits the whole chunk in one UI-thread call, then pauses 80 ms
        /// when more chunks follow. Cancellation is checked per chunk and per building; a
        /// preparation failure is rethrown, ending the run with earlier chunks committed and no
        /// post-process. With zero targets no chunk runs, but the post-process still does.
        /// </summary>
        private static async Task ExportAllBuildingsToFacadeQueuedAsync(CancellationToken token)
        {
            var plugin = GarriZoPlugin.Instance;
            var targets = plugin?.MassingDesigner?.BuildingViews;
            // No designer or building list ends the run without logging or post-processing.
            if (targets == null) return;

            var exportTargets = targets.Where(x => x != null).ToList();
            AppendBulkExportLog($"[GarriZo][Massing->Facade][Bulk] start targetCount={exportTargets.Count}");

            var doc = plugin?.CurrentDocument;
            if (doc == null) return;

            for (var chunkStart = 0; chunkStart < exportTargets.Count; chunkStart += BulkExportChunkSize)
            {
                token.ThrowIfCancellationRequested();

                var chunkEndExclusive = Math.Min(chunkStart + BulkExportChunkSize, exportTargets.Count);
                AppendBulkExportLog($"[GarriZo][Massing->Facade][Bulk] chunk_begin start={chunkStart} endExclusive={chunkEndExclusive}");

                // Capacity is the chunk's size: 4, or 2 for the last chunk of 10.
                var chunkPlans = new List<FacadeExportBuildingPlan>(chunkEndExclusive - chunkStart);
                for (var i = chunkStart; i < chunkEndExclusive; i++)
                {
                    token.ThrowIfCancellationRequested();

                    var buildingView = exportTargets[i];
                    var swBuilding = Stopwatch.StartNew();
                    try
                    {
                        AppendBulkExportLog($"[GarriZo][Massing->Facade][Bulk] building_start index={i} buildingId={buildingView?.Model?.Id ?? -1} buildingName={buildingView?.Model?.Name ?? "<null>"}");
                        var plan = buildingView?.PrepareFacadeExportPlan(doc);
                        // A null plan means nothing to commit for that building, so it is left out
                        // of the chunk.
                        if (plan != null)
                        {
                            chunkPlans.Add(plan);
                        }

                        swBuilding.Stop();
                        AppendBulkExportLog($"[GarriZo][Massing->Facade][Bulk] building_compute_done index={i} elapsedMs={swBuilding.ElapsedMilliseconds}");
                    }
                    catch (Exception ex)
                    {
                        swBuilding.Stop();
                        AppendBulkExportLog($"[GarriZo][Massing->Facade][Bulk] building_compute_fail index={i} elapsedMs={swBuilding.ElapsedMilliseconds} ex={ex.GetType().Name} msg={ex.Message}");
                        throw;
                    }
                }

                var swCommit = Stopwatch.StartNew();
                AppendBulkExportLog($"[GarriZo][Massing->Facade][Bulk] chunk_commit_begin start={chunkStart} endExclusive={chunkEndExclusive} planCount={chunkPlans.Count}");
                // All plans of a chunk commit inside one UI invoke, so each UI-thread hold covers
                // at most four commits. If cancellation arrives after preparation the commit is
                // skipped; with chunks left, the following Task.Delay or loop check then throws.
                await InvokeUiWithRetriesAsync(() =>
                {
                    if (token.IsCancellationRequested)
                    {
                        return 0;
                    }

                    for (var idx = 0; idx < chunkPlans.Count; idx++)
                    {
                        var plan = chunkPlans[idx];
                        plan?.SourceView?.CommitFacadeExportPlanOnUiThread(plan, doc);
                    }

                    return 0;
                }, "bulk_chunk_commit").ConfigureAwait(false);
                swCommit.Stop();

                for (var idx = 0; idx < chunkPlans.Count; idx++)
                {
                    var plan = chunkPlans[idx];
                    AppendBulkExportLog($"[GarriZo][Massing->Facade][Bulk] building_done index={chunkStart + idx} buildingId={plan?.BuildingId ?? -1} elapsedMs={swCommit.ElapsedMilliseconds}");
                }

                AppendBulkExportLog($"[GarriZo][Massing->Facade][Bulk] chunk_commit_done start={chunkStart} endExclusive={chunkEndExclusive} elapsedMs={swCommit.ElapsedMilliseconds}");

                AppendBulkExportLog($"[GarriZo][Massing->Facade][Bulk] chunk_done start={chunkStart} endExclusive={chunkEndExclusive}");

                // The pause happens only between chunks, never after the last; it takes the token,
                // so a cancel during the pause ends the run.
                if (chunkEndExclusive < exportTargets.Count)
                {
                    AppendBulkExportLog($"[GarriZo][Massing->Facade][Bulk] chunk_yield_begin nextStart={chunkEndExclusive}");
                    await Task.Delay(80, token).ConfigureAwait(false);
                    AppendBulkExportLog($"[GarriZo][Massing->Facade][Bulk] chunk_yield_done nextStart={chunkEndExclusive}");
                }
            }

            AppendBulkExportLog("[GarriZo][Massing->Facade][Bulk] postprocess_begin");
            var swPost = Stopwatch.StartNew();
            // Runs once, after every chunk has committed, inside the same queued step.
            await RunBulkFacadePostProcessAsync().ConfigureAwait(false);
            swPost.Stop();
            AppendBulkExportLog($"[GarriZo][Massing->Facade][Bulk] postprocess_done elapsedMs={swPost.ElapsedMilliseconds}");

            AppendBulkExportLog("[GarriZo][Massing->Facade][Bulk] done");
        }

        /// <summary>
        /// Brings the facade side up to date after the bulk commits, in fixed order with each step
        /// awaited before the next: rebuild the facade building list, materialize zone views from
        /// the model, rebind zone inputs from the document, run facade PerformOperations through
        /// the runner and the facade queue, then finalize UI state. Every UI step goes through
        /// InvokeUiWithRetriesAsync, so a step that still fails after its retries stops all later
        /// steps.
        /// </summary>
        private static async Task RunBulkFacadePostProcessAsync()
        {
            var plugin = GarriZoPlugin.Instance;
            var doc = plugin?.CurrentDocument;
            if (plugin == null || doc == null) return;

            AppendBulkExportLog("[GarriZo][Massing->Facade][Bulk] postprocess_rebuild_list_begin");
            await InvokeUiWithRetriesAsync(() =>
            {
                plugin.FacadeForm?.RebuildBuildingListOnly();
                return 0;
            }, "bulk_rebuild_list").ConfigureAwait(false);
            AppendBulkExportLog("[GarriZo][Massing->Facade][Bulk] postprocess_rebuild_list_done");

            AppendBulkExportLog("[GarriZo][Massing->Facade][Bulk] postprocess_materialize_zone_views_begin");
            await InvokeUiWithRetriesAsync(() =>
            {
                var buildingViews = plugin.FacadeDesigner?.BuildingFacadeViews;
                if (buildingViews != null)
                {
                    for (var i = 0; i < buildingViews.Count; i++)
                    {
                        // Zone views are materialized for every facade building view, not only the
                        // ones this export just created.
                        buildingViews[i]?.MaterializeZoneViewsFromModel();
                    }
                }

                return 0;
            }, "bulk_materialize_zone_views").ConfigureAwait(false);
            AppendBulkExportLog("[GarriZo][Massing->Facade][Bulk] postprocess_materialize_zone_views_done");

            AppendBulkExportLog("[GarriZo][Massing->Facade][Bulk] postprocess_rebind_zone_inputs_begin");
            await InvokeUiWithRetriesAsync(() =>
            {
                // forceRefresh makes every rebound zone recompute even if its inputs look
                // unchanged.
                var reboundCount = plugin.FacadeDesigner?.RebindZoneInputsFromDocument(doc, forceRefresh: true) ?? 0;
                AppendBulkExportLog($"[GarriZo][Massing->Facade][Bulk] postprocess_rebind_zone_inputs_done rebound={reboundCount}");
                return 0;
            }, "bulk_rebind_zone_inputs").ConfigureAwait(false);

            // Background runner preset with the background dialog turned off; the context keys
            // travel with the queued facade step, and a document without a name or path records
            // empty strings.
            var performOpsOptions = ActionRunOptionPresets.EtoUiBackground();
            performOpsOptions.ShowInBackgroundDialog = false;
            performOpsOptions.Context["LastUiAction"] = "FacadeDesigner.PerformOperations.ExportFromMassing.Bulk";
            performOpsOptions.Context["CurrentDocumentName"] = doc.Name ?? string.Empty;
            performOpsOptions.Context["CurrentDocumentPath"] = doc.Path ?? string.Empty;
            performOpsOptions.Context["ReproScope"] = "MassingExportToFacadeBulk";

            AppendBulkExportLog("[GarriZo][Massing->Facade][Bulk] postprocess_perform_ops_begin");
            AppendBulkExportLog("[GarriZo][Massing->Facade][Bulk] postprocess_perform_ops_queue_begin");
            var swPerformOpsRunAsync = Stopwatch.StartNew();
            // The outer await covers the runner task, which itself awaits the queued
            // PerformOperationsAsync, so the finalize step does not start until that chain
            // returns.
            await plugin.ActionRunner.RunAsync(
                "FacadeDesigner.PerformOperations.ExportFromMassing.Bulk",
                async token =>
                {
                    AppendBulkExportLog("[GarriZo][Massing->Facade][Bulk] postprocess_perform_ops_delegate_enter");
                    var swDelegate = Stopwatch.StartNew();
                    // Queued under the facade designer's key with RejectIfQueuedOrRunning, so a
                    // second bulk PerformOperations is refused while one is pending. The queue
                    // adds no undo record for this step.
                    await FacadeActionRunHelpers.EnqueueFacadeComputeMutationAsync(
                        "FacadeDesigner.PerformOperations.ExportFromMassing.Bulk.Queued",
                        FacadeActionRunHelpers.BuildFacadeDesignerActionKey("PerformOperations.ExportFromMassing.Bulk"),
                        DocumentActionDuplicatePolicy.RejectIfQueuedOrRunning,
                        queueToken => plugin.FacadeDesigner.PerformOperationsAsync(updatePreview: true, token: queueToken),
                        context: performOpsOptions.Context).ConfigureAwait(false);
                    swDelegate.Stop();
                    AppendBulkExportLog($"[GarriZo][Massing->Facade][Bulk] postprocess_perform_ops_delegate_exit elapsedMs={swDelegate.ElapsedMilliseconds}");
                },
                options: performOpsOptions).ConfigureAwait(false);
            swPerformOpsRunAsync.Stop();
            AppendBulkExportLog($"[GarriZo][Massing->Facade][Bulk] postprocess_perform_ops_await_done elapsedMs={swPerformOpsRunAsync.ElapsedMilliseconds}");
            AppendBulkExportLog("[GarriZo][Massing->Facade][Bulk] postprocess_perform_ops_done");

            AppendBulkExportLog("[GarriZo][Massing->Facade][Bulk] postprocess_finalize_ui_begin");
            // Hides each of the three massing layers that exists and is visible, hides the massing
            // conduit if enabled, switches the unified panel to tab 1 and stores it as
            // LastTabIndex, reindexes and shows the facade preview, then refreshes buttons on both
            // panels. restoredLayerVisibility becomes true only when a layer was hidden, and only
            // then is the document redrawn; hiding the conduit alone does not trigger a redraw
            // here.
            await InvokeUiWithRetriesAsync(() =>
            {
                var layerUtils = plugin.LayerUtils;
                var restoredLayerVisibility = false;
                if (layerUtils?.MassingPodiumLayer is Rhino.DocObjects.Layer podiumLayer && podiumLayer.IsVisible)
                {
                    podiumLayer.IsVisible = false;
                    restoredLayerVisibility = true;
                }
                if (layerUtils?.MassingTowerLayer is Rhino.DocObjects.Layer towerLayer && towerLayer.IsVisible)
                {
                    towerLayer.IsVisible = false;
                    restoredLayerVisibility = true;
                }
                if (layerUtils?.MassingLayer is Rhino.DocObjects.Layer massingLayer && massingLayer.IsVisible)
                {
                    massingLayer.IsVisible = false;
                    restoredLayerVisibility = true;
                }
                if (plugin.MassingDesigner?.Conduit?.Enabled == true)
                {
                    plugin.MassingDesigner.Conduit.Hide();
                }

                var unifiedPanel = plugin.UnifiedMassingPanel;
                if (unifiedPanel?.Tabs is TabControl tabs && tabs.SelectedIndex != 1)
                {
                    plugin.Settings.SetInteger("LastTabIndex", 1);
                    tabs.SelectedIndex = 1;
                }

                if (plugin.FacadeDesigner != null)
                {
                    var reindexed = plugin.FacadeDesigner.ReindexManagedPreviewObjectsFromDocument(doc);
                    AppendBulkExportLog($"[GarriZo][Massing->Facade][Bulk] postprocess_preview_reindex_done count={reindexed}");
                }

                if (plugin.FacadeDesigner != null && !plugin.FacadeDesigner.IsPreviewVisible)
                {
                    plugin.FacadeDesigner.SetPreviewVisible(visible: true);
                }

                if (plugin.FacadeForm?.ToggleConduitButton != null && plugin.FacadeDesigner != null)
                {
                    // Keeps the facade toggle's icon in step with the preview state just set
                    // above.
                    plugin.FacadeForm.ToggleConduitButton.Text = plugin.FacadeDesigner.IsPreviewVisible ? "👁" : "○";
                }

                BuildingMassingView.RefreshAllManagedFacadeUpdateButtons();

                plugin.MassingPanel?.RefreshHeaderButtons();
                if (restoredLayerVisibility)
                {
                    doc.Views.Redraw();
                }

                return 0;
            }, "bulk_finalize_ui").ConfigureAwait(false);
            AppendBulkExportLog("[GarriZo][Massing->Facade][Bulk] postprocess_finalize_ui_done");
        }

        /// <summary>
        /// Runs action on the UI thread and retries only an InvalidOperationException whose message
        /// mentions suspended dispatcher processing or a NoGCRegion already in progress, matched
        /// case-insensitively; any other exception propagates at once. Waits grow by 25 ms per
        /// attempt: with the default 5 attempts the pauses are 25, 50, 75 and 100 ms, and the fifth
        /// failure rethrows the last caught exception. With maxAttempts of 0 or less the loop never
        /// runs and a new InvalidOperationException naming the phase is thrown.
        /// </summary>
        private static async Task<T> InvokeUiWithRetriesAsync<T>(Func<T> action, string phase, int maxAttempts = 5)
        {
            if (action == null)
            {
                throw new ArgumentNullException(nameof(action));
            }

            Exception last = null;
            for (var attempt = 1; attempt <= maxAttempts; attempt++)
            {
                try
                {
                    return await FormUiHelpers.InvokeOnUiThreadAsync(action).ConfigureAwait(false);
                }
                catch (InvalidOperationException ex) when (
                    ex.Message.IndexOf("dispatcher processing is suspended", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    ex.Message.IndexOf("NoGCRegion mode was already in progress", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    last = ex;
                    AppendBulkExportLog($"[GarriZo][Massing->Facade][Bulk][Retry] phase={phase} attempt={attempt}/{maxAttempts} ex={ex.GetType().Name} msg={ex.Message}");
                    // No wait after the final attempt; the loop exits and the last exception is
                    // thrown below.
                    if (attempt == maxAttempts)
                    {
                        break;
                    }

                    await Task.Delay(25 * attempt).ConfigureAwait(false);
                }
            }

            throw last ?? new InvalidOperationException($"UI invoke failed in bulk phase={phase}");
        }

        private static void AppendBulkExportLog(string message)
        {
            // Logging disabled.
        }

        /// <summary>
        /// Runs on the action runner in the background, not through the document queue, under the
        /// task name RefreshHeaderButtons checks to show "…" on the update button. Buildings are
        /// processed one after another. A building-level managed export takes precedence: the whole
        /// building is updated and its podium and towers are skipped; otherwise the podium and each
        /// tower with its own managed export are updated. Affected facade buildings collect in a
        /// set and are finalized together in one batch after the loop.
        /// </summary>
        private void OnUpdateAllLinkedFacadeClick(object sender, EventArgs e)
        {
            var context = new Dictionary<string, object>
            {
                ["ReproScope"] = "MassingManagedFacadeUpdateAll"
            };
            ForgetHelper.Forget(MassingActionRunHelpers.RunAsync(
                "MassingActions.UpdateAllLinkedFacade",
                async (ct) =>
                {
                    var plugin = GarriZoPlugin.Instance;
                    var targets = plugin?.MassingDesigner?.BuildingViews?.Where(x => x != null).ToList();
                    if (targets == null) return;

                    var doc = plugin?.CurrentDocument;
                    if (doc == null) return;

                    // A set, so a facade building reached through several massings appears only
                    // once in the final batch.
                    var affectedBuildings = new HashSet<BuildingFacadeView>();

                    for (var i = 0; i < targets.Count; i++)
                    {
                        var buildingView = targets[i];
                        if (buildingView == null) continue;

                        if (buildingView.HasManagedFacadeBuildingExport())
                        {
                            await buildingView.UpdateManagedFacadeAsyncDeferred(affectedBuildings).ConfigureAwait(false);
                            continue;
                        }

                        var podiumMassing = buildingView.PodiumMassingView?.Model;
                        if (podiumMassing != null && buildingView.HasManagedFacadeExportForMassing(podiumMassing))
                        {
                            await buildingView.UpdateManagedFacadeForMassingAsyncDeferred(podiumMassing, affectedBuildings).ConfigureAwait(false);
                        }

                        var towerViews = buildingView.TowerMassingViews;
                        if (towerViews == null) continue;
                        for (var towerIndex = 0; towerIndex < towerViews.Count; towerIndex++)
                        {
                            var towerMassing = towerViews[towerIndex]?.Model;
                            if (towerMassing != null && buildingView.HasManagedFacadeExportForMassing(towerMassing))
                            {
                                await buildingView.UpdateManagedFacadeForMassingAsyncDeferred(towerMassing, affectedBuildings).ConfigureAwait(false);
                            }
                        }
                    }

                    // If nothing was updated, the batch finalize is not called.
                    if (affectedBuildings.Count > 0)
                    {
                        await BuildingMassingView.FinalizeManagedFacadeUpdatesBatchAsync(affectedBuildings.ToList(), doc).ConfigureAwait(false);
                    }
                },
                runInBackground: true,
                context: context), "MassingActions.UpdateAllLinkedFacade");
        }

        /// <summary>
        /// Hover highlight for the bake button; Color.FromArgb with three components gives a fully
        /// opaque color.
        /// </summary>
        private void HighlightAllBuildingGeometry()
        {
            FormUiHelpers.RunMassingConduitAction(
                "MassingForm.HighlightAllBuildingGeometry",
                conduit => conduit.SetHighlightBreps(GetAllBuildingBreps(), System.Drawing.Color.FromArgb(133, 73, 193)));
        }

        /// <summary>
        /// Export-all and update-all use the same color, but update-all highlights only buildings
        /// that have a managed export.
        /// </summary>
        private void HighlightAllBuildingExportToFacade()
        {
            FormUiHelpers.RunMassingConduitAction(
                "MassingForm.HighlightAllBuildingExportToFacade",
                conduit => conduit.SetHighlightBreps(GetAllBuildingBreps(), System.Drawing.Color.FromArgb(70, 140, 230)));
        }

        private void HighlightAllManagedFacadeUpdateTargets()
        {
            FormUiHelpers.RunMassingConduitAction(
                "MassingForm.HighlightAllManagedFacadeUpdateTargets",
                conduit => conduit.SetHighlightBreps(GetManagedFacadeUpdateBreps(), System.Drawing.Color.FromArgb(70, 140, 230)));
        }

        /// <summary>
        /// The toggle's hover goes through SetHighlightedHiddenBreps rather than SetHighlightBreps;
        /// ClearAllBuildingHover clears both kinds.
        /// </summary>
        private void HighlightAllBuildingVisibility()
        {
            FormUiHelpers.RunMassingConduitAction(
                "MassingForm.HighlightAllBuildingVisibility",
                conduit => conduit.SetHighlightedHiddenBreps(GetAllBuildingBreps(), System.Drawing.Color.Yellow));
        }

        /// <summary>
        /// Shared by every leave handler, so it clears both the normal and the hidden highlight
        /// whichever one the hover set.
        /// </summary>
        private void ClearAllBuildingHover()
        {
            FormUiHelpers.RunMassingConduitAction(
                "MassingForm.ClearAllBuildingHover",
                conduit =>
                {
                    conduit.ClearHighlight();
                    conduit.ClearHighlightHidden();
                });
        }

        /// <summary>
        /// Never returns null: an empty list when there is no designer, and massings without breps
        /// add nothing.
        /// </summary>
        private List<Rhino.Geometry.GeometryBase> GetAllBuildingBreps()
        {
            var result = new List<Rhino.Geometry.GeometryBase>();
            var buildingViews = GarriZoPlugin.Instance?.MassingDesigner?.BuildingViews;
            if (buildingViews == null)
            {
                return result;
            }

            for (int i = 0; i < buildingViews.Count; i++)
            {
                var massing = buildingViews[i]?.Model;
                if (massing == null)
                {
                    continue;
                }

                // GetAllSubMassingBreps gives the breps of the whole building, podium and towers.
                var breps = massing.GetAllSubMassingBreps();
                if (breps != null && breps.Count > 0)
                {
                    result.AddRange(breps);
                }
            }

            return result;
        }

        /// <summary>
        /// Includes every sub-massing of any building with at least one managed export, even parts
        /// that have no export of their own.
        /// </summary>
        private List<Rhino.Geometry.GeometryBase> GetManagedFacadeUpdateBreps()
        {
            var result = new List<Rhino.Geometry.GeometryBase>();
            var buildingViews = GarriZoPlugin.Instance?.MassingDesigner?.BuildingViews;
            if (buildingViews == null)
            {
                return result;
            }

            for (int i = 0; i < buildingViews.Count; i++)
            {
                var buildingView = buildingViews[i];
                if (buildingView == null || !HasManagedFacadeExports(buildingView))
                {
                    continue;
                }

                var breps = buildingView.Model?.GetAllSubMassingBreps();
                if (breps != null && breps.Count > 0)
                {
                    result.AddRange(breps);
                }
            }

            return result;
        }

        /// <summary>
        /// Decides whether the update-all button is shown; returns true as soon as one building
        /// qualifies.
        /// </summary>
        private bool HasAnyManagedFacadeExports()
        {
            var buildingViews = GarriZoPlugin.Instance?.MassingDesigner?.BuildingViews;
            if (buildingViews == null)
            {
                return false;
            }

            for (int i = 0; i < buildingViews.Count; i++)
            {
                if (HasManagedFacadeExports(buildingViews[i]))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Same precedence as the update-all loop: building-level export first, then the podium,
        /// then each tower; returns true on the first match.
        /// </summary>
        private static bool HasManagedFacadeExports(BuildingMassingView buildingView)
        {
            if (buildingView == null)
            {
                return false;
            }

            if (buildingView.HasManagedFacadeBuildingExport())
            {
                return true;
            }

            var podiumMassing = buildingView.PodiumMassingView?.Model;
            if (podiumMassing != null && buildingView.HasManagedFacadeExportForMassing(podiumMassing))
            {
                return true;
            }

            var towerViews = buildingView.TowerMassingViews;
            if (towerViews == null)
            {
                return false;
            }

            for (int i = 0; i < towerViews.Count; i++)
            {
                var towerMassing = towerViews[i]?.Model;
                if (towerMassing != null && buildingView.HasManagedFacadeExportForMassing(towerMassing))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Sets each header button's text and enabled state from the document action queue, using
        /// the same keys the click handlers enqueue under. The update-all button uses the
        /// UpdateManagedFacade key and is shown only when some building has a managed export; since
        /// its click runs on the action runner rather than the queue, the runner task name is
        /// checked as well. The Apply helpers skip null buttons.
        /// </summary>
        private void RefreshHeaderButtons()
        {
            ApplyTextButtonQueueFeedback(
                _createFromPlanButton,
                CreateFromPlanIdleText,
                MassingActionRunHelpers.BuildMassingDesignerActionKey("CreateFromPlan"));
            ApplyIconButtonQueueFeedback(
                _bakeToRhinoButton,
                BakeToRhinoIdleText,
                MassingActionRunHelpers.BuildMassingDesignerActionKey("BakeToRhino"),
                visible: true);
            ApplyIconButtonQueueFeedback(
                _exportAllToFacadeButton,
                ExportAllToFacadeIdleText,
                MassingActionRunHelpers.BuildMassingDesignerActionKey("ExportAllBuildingsToFacade"),
                visible: true);
            var hasManagedFacadeExports = HasAnyManagedFacadeExports();
            ApplyIconButtonQueueFeedback(
                _updateAllLinkedFacadeButton,
                UpdateAllLinkedFacadeIdleText,
                MassingActionRunHelpers.BuildMassingDesignerActionKey("UpdateManagedFacade"),
                visible: hasManagedFacadeExports);
            if (hasManagedFacadeExports && IsRunnerTaskActive("MassingActions.UpdateAllLinkedFacade"))
            {
                _updateAllLinkedFacadeButton.Text = "…";
                _updateAllLinkedFacadeButton.Enabled = false;
            }
        }

        /// <summary>
        /// A hidden button is also disabled and sized 0 by 0 so it takes no room in the header row;
        /// a size of -1 by -1 restores Eto's automatic sizing.
        /// </summary>
        private static void SetHeaderButtonVisible(Button button, bool visible)
        {
            if (button == null)
            {
                return;
            }

            button.Visible = visible;
            button.Enabled = visible;
            button.Size = visible ? new Size(-1, -1) : new Size(0, 0);
        }

        /// <summary>
        /// Creates the four header buttons in their left-to-right order, then appends the
        /// long-lived preview toggle. Each call sets the massing conduit's Enabled to true and the
        /// toggle text to the eye icon, so every UpdateForm resets both. Ends with
        /// RefreshHeaderButtons so the new buttons start in the current queue state rather than
        /// idle.
        /// </summary>
        private void CreateButtons(StackLayout stack, UITooltip tooltip)
        {
            _createFromPlanButton = new Button { Text = CreateFromPlanIdleText }
                .Describe("Create massing buildings from selected closed curves and 3D text labels.");
            ButtonStyleHelpers.ApplyPrimaryStyle(_createFromPlanButton);
            TooltipAttachHelpers.AttachDescribedTrees(tooltip, _createFromPlanButton);
            _createFromPlanButton.Click += _onCreateFromPlanClick;
            stack.Items.Add(_createFromPlanButton);

            _bakeToRhinoButton = new Button { Text = "↓" }
                .Describe("Bake the entire massing design to the GarriZo::Massing layers and hide the preview.");
            ButtonStyleHelpers.ApplyIconButtonStyle(_bakeToRhinoButton, width: 38, height: 25, fontSize: 11f);
            ButtonStyleHelpers.ApplyExportStyle(_bakeToRhinoButton);
            TooltipAttachHelpers.AttachDescribedTrees(tooltip, _bakeToRhinoButton);
            _bakeToRhinoButton.Click += _onBakeToRhinoClick;
            _bakeToRhinoButton.MouseEnter += _onBakeToRhinoEnter;
            _bakeToRhinoButton.MouseLeave += _onBakeToRhinoLeave;
            stack.Items.Add(_bakeToRhinoButton);

            _exportAllToFacadeButton = new Button { Text = "⇢" }
                .Describe("Create facade buildings and zones for all current massing buildings.");
            ButtonStyleHelpers.ApplyIconButtonStyle(_exportAllToFacadeButton, width: 38, height: 25, fontSize: 11f);
            ButtonStyleHelpers.ApplyPrimaryStyle(_exportAllToFacadeButton);
            TooltipAttachHelpers.AttachDescribedTrees(tooltip, _exportAllToFacadeButton);
            _exportAllToFacadeButton.Click += _onExportAllToFacadeClick;
            _exportAllToFacadeButton.MouseEnter += _onExportAllToFacadeEnter;
            _exportAllToFacadeButton.MouseLeave += _onExportAllToFacadeLeave;
            stack.Items.Add(_exportAllToFacadeButton);

            _updateAllLinkedFacadeButton = new Button { Text = "↻" }
                .Describe("Regenerate all linked facade buildings and zones from the current massing inputs.");
            ButtonStyleHelpers.ApplyIconButtonStyle(_updateAllLinkedFacadeButton, width: 38, height: 25, fontSize: 11f);
            ButtonStyleHelpers.ApplyPrimaryStyle(_updateAllLinkedFacadeButton);
            TooltipAttachHelpers.AttachDescribedTrees(tooltip, _updateAllLinkedFacadeButton);
            _updateAllLinkedFacadeButton.Click += _onUpdateAllLinkedFacadeClick;
            _updateAllLinkedFacadeButton.MouseEnter += _onUpdateAllLinkedFacadeEnter;
            _updateAllLinkedFacadeButton.MouseLeave += _onUpdateAllLinkedFacadeLeave;
            stack.Items.Add(_updateAllLinkedFacadeButton);

            GarriZoPlugin.Instance.MassingDesigner.Conduit.Enabled = true;
            ToggleConduitButton.Text = "👁";
            ButtonStyleHelpers.ApplyIconButtonStyle(ToggleConduitButton, width: 38, height: 25, fontSize: 11f);
            ButtonStyleHelpers.ApplyPreviewStyle(ToggleConduitButton);
            TooltipAttachHelpers.AttachDescribedTrees(tooltip, ToggleConduitButton);
            stack.Items.Add(ToggleConduitButton);

            RefreshHeaderButtons();
        }

        /// <summary>
        /// Showing the panel calls Show on the massing conduit and resets the toggle icon; hiding
        /// or closing the panel calls Hide.
        /// </summary>
        public void PanelShown(uint documentSerialNumber, ShowPanelReason reason)
        {
            if (GarriZoPlugin.Instance.MassingDesigner != null)
            {
                GarriZoPlugin.Instance.MassingDesigner.Conduit.Show();
                ToggleConduitButton.Text = "👁";
            }
        }

        public void PanelHidden(uint documentSerialNumber, ShowPanelReason reason)
        {
            if (GarriZoPlugin.Instance.MassingDesigner != null)
            {
                GarriZoPlugin.Instance.MassingDesigner.Conduit.Hide();
            }
        }

        /// <summary>
        /// Clears Current unconditionally, unlike TearDown, which clears it only while it still
        /// points to this panel.
        /// </summary>
        public void PanelClosing(uint documentSerialNumber, bool onCloseDocument)
        {
            Current = null;
            if (GarriZoPlugin.Instance.MassingDesigner != null)
            {
                GarriZoPlugin.Instance.MassingDesigner.Conduit.Hide();
            }
        }

        /// <summary>
        /// Undoes what the constructor, InitializeButtons and UpdateForm set up: detaches every
        /// stored handler, clears the init flag so posted callbacks return early, cancels pending
        /// debounces and drops all layout references. Afterwards RebuildBuildingListOnly or
        /// RemoveBuildingViewFromList find the stacks null and rebuild the whole layout through
        /// UpdateForm.
        /// </summary>
        public void TearDown()
        {
            FormUiHelpers.DetachHandler(ref _onSizeChanged, h => this.SizeChanged -= h);
            FormUiHelpers.DetachHandler(ref _onThemeChanged, h => UiTheme.ThemeChanged -= h);
            UnhookQueueFeedback();
            FormUiHelpers.DetachButtonClick(_addNewBuildingButton, ref _onAddNewBuildingClick);
            FormUiHelpers.DetachButtonClick(_createFromPlanButton, ref _onCreateFromPlanClick);
            FormUiHelpers.DetachButtonHandlers(ToggleConduitButton, ref _onToggleConduitClick, ref _onToggleConduitEnter, ref _onToggleConduitLeave);
            FormUiHelpers.DetachButtonHandlers(_bakeToRhinoButton, ref _onBakeToRhinoClick, ref _onBakeToRhinoEnter, ref _onBakeToRhinoLeave);
            FormUiHelpers.DetachButtonHandlers(_exportAllToFacadeButton, ref _onExportAllToFacadeClick, ref _onExportAllToFacadeEnter, ref _onExportAllToFacadeLeave);
            FormUiHelpers.DetachButtonHandlers(_updateAllLinkedFacadeButton, ref _onUpdateAllLinkedFacadeClick, ref _onUpdateAllLinkedFacadeEnter, ref _onUpdateAllLinkedFacadeLeave);
            // Cleared before the debounce sources are cancelled, so a callback that still fires
            // sees the panel as torn down.
            _initializedButtons = false;
            RebuildCallback = null;

            FormUiHelpers.CancelAndDispose(ref _updateFormDebounceCts);
            FormUiHelpers.CancelAndDispose(ref _layoutWidthDebounceCts);

            if (ReferenceEquals(Current, this))
            {
                Current = null;
            }

            // Content is torn down through the helper with _tipMgr by reference, the counterpart
            // of how UpdateForm set it up.
            FormUiHelpers.TearDownPanelContent(this, ref _tipMgr);
            _contentStack = null;
            _sectionStack = null;
            _headerButtonStack = null;
            _buildingListStack = null;
            _buildingSectionGroup = null;
            _sectionTitleLabel = null;
            _createFromPlanButton = null;
            _bakeToRhinoButton = null;
            _exportAllToFacadeButton = null;
            _updateAllLinkedFacadeButton = null;
            _renderedBuildingViews.Clear();
        }

        /// <summary>
        /// A size change only requests a debounced width refresh; the width work runs later on the
        /// UI thread.
        /// </summary>
        private void OnFormSizeChanged(object sender, EventArgs e)
        {
            MassingUiPerfTrace.Write("form_size_changed", $"width={this.Width} clientWidth={this.ClientSize.Width}");
            RequestSavedDesignLayoutWidthRefresh();
        }

        /// <summary>
        /// Width available to building views. The section group's client width is preferred, then
        /// the panel's, but a Scrollable content with a positive width overrides both. Padding is
        /// the larger of the scrollable stack's and _contentStack's, plus the section stack's 12 (6
        /// each side) and the list's 6 right padding. Example: scrollable width 400 and content
        /// padding 0 give 400 − 18 = 382; any result under 220 is raised to 220.
        /// </summary>
        private int GetAvailableLayoutWidth()
        {
            var width = 0;
            if (_buildingSectionGroup != null)
            {
                width = _buildingSectionGroup.ClientSize.Width > 0
                    ? _buildingSectionGroup.ClientSize.Width
                    : _buildingSectionGroup.Width;
            }

            if (width <= 0)
            {
                width = ClientSize.Width > 0 ? ClientSize.Width : Width;
            }

            var paddingWidth = 0;
            if (Content is Scrollable scrollable)
            {
                var scrollableWidth = scrollable.ClientSize.Width > 0
                    ? scrollable.ClientSize.Width
                    : scrollable.Width;
                if (scrollableWidth > 0)
                {
                    width = scrollableWidth;
                }

                if (scrollable.Content is StackLayout scrollableStack)
                {
                    paddingWidth += scrollableStack.Padding.Horizontal;
                }
            }

            if (_contentStack != null)
            {
                // Max rather than sum: only the wider of these two paddings is subtracted.
                paddingWidth = Math.Max(paddingWidth, _contentStack.Padding.Horizontal);
            }

            if (_sectionStack != null)
            {
                paddingWidth += _sectionStack.Padding.Horizontal;
            }

            if (_buildingListStack != null)
            {
                paddingWidth += _buildingListStack.Padding.Horizontal;
            }

            return Math.Max(220, width - paddingWidth);
        }

        /// <summary>
        /// Public wrapper that computes the width afresh on each call; nothing is cached.
        /// </summary>
        public int GetCurrentSavedDesignLayoutWidthHint()
        {
            return GetAvailableLayoutWidth();
        }

        /// <summary>
        /// Pushes the available width to every building view unless it is within 8 px of the last
        /// applied width. The stored width is updated before the loop, so a throw from one view
        /// still leaves the new width recorded.
        /// </summary>
        private void UpdateSavedDesignLayoutsForCurrentWidth()
        {
            var buildingViews = GarriZoPlugin.Instance?.MassingDesigner?.BuildingViews;
            if (buildingViews == null)
            {
                return;
            }

            var availableWidth = GetAvailableLayoutWidth();
            if (_lastAppliedLayoutWidthHint > 0 &&
                Math.Abs(availableWidth - _lastAppliedLayoutWidthHint) < LayoutWidthDeltaThresholdPx)
            {
                MassingUiPerfTrace.Write("layout_width_skip_small_delta", $"availableWidth={availableWidth} last={_lastAppliedLayoutWidthHint} threshold={LayoutWidthDeltaThresholdPx}");
                return;
            }

            _lastAppliedLayoutWidthHint = availableWidth;

            MassingUiPerfTrace.Write("layout_width_apply", $"availableWidth={availableWidth} buildingViews={buildingViews.Count}");

            for (int i = 0; i < buildingViews.Count; i++)
            {
                buildingViews[i]?.UpdateSavedDesignLayoutWidth(availableWidth);
            }
        }

        /// <summary>
        /// Public entry that passes through the same 8 px threshold, so it does not force an
        /// update.
        /// </summary>
        public void RefreshSavedDesignLayoutWidths()
        {
            UpdateSavedDesignLayoutsForCurrentWidth();
        }

        /// <summary>
        /// next is the token source created for this request. A later request replaces
        /// _layoutWidthDebounceCts, so an older callback sees a mismatch and returns, and
        /// TearDown's cleared flag stops callbacks after teardown. The field is cleared before the
        /// update so the next size change starts a new cycle.
        /// </summary>
        private void RequestSavedDesignLayoutWidthRefresh()
        {
            FormUiHelpers.RequestDebouncedOnUi(
                ref _layoutWidthDebounceCts,
                LayoutWidthUpdateDebounceMs,
                next =>
                {
                    if (!_initializedButtons || !ReferenceEquals(_layoutWidthDebounceCts, next)) return;
                    _layoutWidthDebounceCts = null;

                    MassingUiPerfTrace.Write("layout_width_debounce_fire", $"debounceMs={LayoutWidthUpdateDebounceMs}");
                    UpdateSavedDesignLayoutsForCurrentWidth();
                },
                "MassingForm.RequestSavedDesignLayoutWidthRefresh.UiDispatch",
                "MassingForm.RequestSavedDesignLayoutWidthRefresh.Debounce");
        }

        /// <summary>
        /// One delegate listens to both the document queue's Changed and the runner's
        /// RunningTasksChanged, since header state depends on both. A non-null field means already
        /// hooked. A source missing at hook time is not subscribed later.
        /// </summary>
        private void HookQueueFeedback()
        {
            if (_onQueueFeedbackChanged != null)
            {
                return;
            }

            _onQueueFeedbackChanged = OnQueueFeedbackChanged;
            var plugin = GarriZoPlugin.Instance;
            if (plugin?.DocumentActionQueue != null)
            {
                plugin.DocumentActionQueue.Changed += _onQueueFeedbackChanged;
            }

            if (plugin?.ActionRunner != null)
            {
                plugin.ActionRunner.RunningTasksChanged += _onQueueFeedbackChanged;
            }
        }

        /// <summary>
        /// Unsubscribes the stored delegate from both sources and clears it, so HookQueueFeedback
        /// can hook again.
        /// </summary>
        private void UnhookQueueFeedback()
        {
            var plugin = GarriZoPlugin.Instance;

            if (_onQueueFeedbackChanged != null)
            {
                if (plugin?.DocumentActionQueue != null)
                {
                    plugin.DocumentActionQueue.Changed -= _onQueueFeedbackChanged;
                }
            }
            if (_onQueueFeedbackChanged != null)
            {
                if (plugin?.ActionRunner != null)
                {
                    plugin.ActionRunner.RunningTasksChanged -= _onQueueFeedbackChanged;
                }
            }

            _onQueueFeedbackChanged = null;
        }

        /// <summary>
        /// The refresh is posted to the UI thread with AsyncInvoke rather than run inline; the flag
        /// check handles a panel torn down in between.
        /// </summary>
        private void OnQueueFeedbackChanged(object sender, EventArgs e)
        {
            Application.Instance?.AsyncInvoke(() =>
            {
                if (!_initializedButtons)
                {
                    return;
                }

                RefreshHeaderButtons();
            });
        }

        /// <summary>
        /// Case-insensitive name match against the runner's running tasks; null task names compare
        /// as empty, and a blank taskName always gives false.
        /// </summary>
        private bool IsRunnerTaskActive(string taskName)
        {
            if (string.IsNullOrWhiteSpace(taskName)) return false;
            var tasks = GarriZoPlugin.Instance?.ActionRunner?.GetRunningTasks();
            return tasks != null && tasks.Any(x => string.Equals(x?.Name ?? string.Empty, taskName, StringComparison.OrdinalIgnoreCase));
        }

        private static bool IsRunning(DocumentActionUiState state)
        {
            return state == DocumentActionUiState.Running;
        }

        /// <summary>
        /// Any active queue state disables the button: "Running" while the action runs, "Queued"
        /// for every other active state; otherwise the idle text returns and the button is enabled.
        /// </summary>
        private void ApplyTextButtonQueueFeedback(Button button, string idleText, string key)
        {
            if (button == null)
            {
                return;
            }

            if (DocumentActionQueueFeedbackHelpers.TryGetActiveState(key, out var state))
            {
                button.Text = IsRunning(state) ? "Running" : "Queued";
                button.Enabled = false;
                return;
            }

            button.Text = idleText;
            button.Enabled = true;
        }

        /// <summary>
        /// Icon buttons show "…" for any active state. When not visible, the idle text is restored
        /// so the button reads correctly once shown again, and the queue state is not consulted.
        /// </summary>
        private void ApplyIconButtonQueueFeedback(Button button, string idleText, string key, bool visible = true)
        {
            if (button == null)
            {
                return;
            }

            if (!visible)
            {
                SetHeaderButtonVisible(button, false);
                button.Text = idleText;
                return;
            }

            SetHeaderButtonVisible(button, true);

            if (DocumentActionQueueFeedbackHelpers.TryGetActiveState(key, out var state))
            {
                button.Text = "…";
                button.Enabled = false;
                return;
            }

            button.Text = idleText;
            button.Enabled = true;
        }

        /// <summary>
        /// Debounced full UpdateForm, 75 ms by default, ignored before InitializeButtons. The apply
        /// step runs through the action runner with the user error dialog preset when a runner
        /// exists, otherwise directly. Both paths compare _updateFormDebounceCts with next, so a
        /// request superseded by a newer one does nothing.
        /// </summary>
        private void RequestUpdateForm(int debounceMs = 75)
        {
            if (!_initializedButtons)
            {
                return;
            }

            FormUiHelpers.RequestDebouncedOnUi(
                ref _updateFormDebounceCts,
                debounceMs,
                next =>
                {
                    var actionRunner = GarriZoPlugin.Instance?.ActionRunner;
                    if (actionRunner == null)
                    {
                        if (!_initializedButtons || !ReferenceEquals(_updateFormDebounceCts, next)) return;
                        _updateFormDebounceCts = null;
                        UpdateForm();
                        return;
                    }

                    actionRunner.Run("MassingForm.RequestUpdateForm.Apply", () =>
                    {
                        if (!_initializedButtons || !ReferenceEquals(_updateFormDebounceCts, next)) return;
                        _updateFormDebounceCts = null;
                        UpdateForm();
                    }, ActionRunOptionPresets.EtoUiWithUserErrorDialog());

                    if (ReferenceEquals(_updateFormDebounceCts, next))
                    {
                        _updateFormDebounceCts = null;
                    }
                },
                "MassingForm.RequestUpdateForm.UiDispatch",
                "MassingForm.RequestUpdateForm.Debounce");
        }

        /// <summary>
        /// Builds new checkboxes and a collapsed expander on every UpdateForm, seeded from the
        /// designer; without a designer, diff starts off and dimensions on. Each toggle writes the
        /// designer flag, refreshes every podium and tower preview, then saves plugin state to the
        /// document.
        /// </summary>
        private void BuildVisibilitySettingsSection()
        {
            var designer = GarriZoPlugin.Instance?.MassingDesigner;

            var showDiff = designer?.EnableDiffPreview ?? false;
            var showDimensions = designer?.EnableDimensionPreview ?? true;

            _enableDiffPreviewCheckBox = new CheckBox
            {
                Text = "Enable Diff Preview",
                Checked = showDiff
            };

            _enableDimensionPreviewCheckBox = new CheckBox
            {
                Text = "Enable Dimensions",
                Checked = showDimensions
            };

            _enableDiffPreviewCheckBox.CheckedChanged += (s, e) =>
            {
                var massingDesigner = GarriZoPlugin.Instance?.MassingDesigner;
                if (massingDesigner == null)
                {
                    return;
                }

                // Checked is a nullable bool: an indeterminate value reads as off here but as on
                // for dimensions below, matching each setting's default.
                massingDesigner.EnableDiffPreview = _enableDiffPreviewCheckBox.Checked == true;

                RefreshAllMassingPreviewSettings();

                GarriZoPlugin.Instance?.SaveStateToDocument();
            };

            _enableDimensionPreviewCheckBox.CheckedChanged += (s, e) =>
            {
                var massingDesigner = GarriZoPlugin.Instance?.MassingDesigner;
                if (massingDesigner == null)
                {
                    return;
                }

                massingDesigner.EnableDimensionPreview = _enableDimensionPreviewCheckBox.Checked != false;

                RefreshAllMassingPreviewSettings();

                GarriZoPlugin.Instance?.SaveStateToDocument();
            };

            var visibilityStack = new StackLayout
            {
                Orientation = Orientation.Vertical,
                Spacing = 4,
                Padding = new Padding(0),
                HorizontalContentAlignment = HorizontalAlignment.Stretch
            };
            // Dimensions are listed above diff in the expander.
            visibilityStack.Items.Add(_enableDimensionPreviewCheckBox);
            visibilityStack.Items.Add(_enableDiffPreviewCheckBox);

            _visibilitySettingsExpander = new Expander
            {
                Header = "Massing Visibility",
                Expanded = false,
                Content = visibilityStack
            };
        }

        /// <summary>
        /// Only podium and tower composite operation views are refreshed; a building with no tower
        /// list still gets its podium refreshed.
        /// </summary>
        private void RefreshAllMassingPreviewSettings()
        {
            var buildingViews = GarriZoPlugin.Instance?.MassingDesigner?.BuildingViews;
            if (buildingViews == null)
            {
                return;
            }

            for (int i = 0; i < buildingViews.Count; i++)
            {
                var buildingView = buildingViews[i];

                buildingView?.PodiumMassingView?.CompositeOperationView?.RefreshPreviewSettings();

                var towerViews = buildingView?.TowerMassingViews;
                if (towerViews == null)
                {
                    continue;
                }

                for (int j = 0; j < towerViews.Count; j++)
                {
                    towerViews[j]?.CompositeOperationView?.RefreshPreviewSettings();
                }
            }
        }

        /// <summary>
        /// A theme change forces a full retheme and invalidates the panel so it repaints with the
        /// new colors.
        /// </summary>
        private void OnThemeChanged(object sender, EventArgs e)
        {
            ApplyTheme(true);
            Invalidate();
        }
    }
}
