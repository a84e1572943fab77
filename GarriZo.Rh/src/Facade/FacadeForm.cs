/*
 * Builds and runs the facade designer's docked panel, with a header of display controls above one
 * row per building view from the plugin's FacadeDesigner and an add-building button. The header
 * holds the color profile and diff zone pickers, Solve, the preview toggle, unlink and relink.
 * Color profile and diff zone choices are held in staged fields and only reach
 * FacadeColorProfileRuntime when Solve queues a full rebuild. Button actions are queued through
 * FacadeActionRunHelpers, and the document action queue's Changed event drives each button's busy,
 * idle and enabled state. InitializeFacadeForm must run first: it wires handlers once, installs
 * RebuildCallback and builds the UI through UpdateForm, and TearDown undoes that wiring. Building
 * rows are kept in sync by a reference-based merge that reuses existing row controls instead of
 * recreating them.
 */
using Eto.Forms;
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using GarriZo.Execution;
using Rhino.UI;
using Eto.Drawing;
using System.Collections.Generic;
using GarriZo.UI;
using GarriZo.Rh;
using GarriZo.Rh.FacadeUI;
using GarriZo.Visualization;

namespace GarriZo.Facade
{
    /// <summary>
    /// Keep this Guid unchanged: Rhino identifies a registered panel class by its Guid, so a
    /// different value makes it a different panel type.
    /// </summary>
    [Guid("22A33016-BCE0-47D5-83FD-E9FB97C6B602")]
    public class FacadeForm : Panel, IPanel
    {
        private StackLayout _sectionStack;
        private StackLayout _headerButtonStack;
        private StackLayout _buildingListStack;
        private Panel _buildingSectionGroup;
        private Label _sectionTitleLabel;
        private Button _addBuildingButton;
        private bool _initializedButtons;
        /// <summary>
        /// Raised while the form writes ColorProfileDropDown.SelectedIndex itself, so
        /// OnColorProfileChanged ignores that programmatic change and Solve is not flagged as
        /// pending.
        /// </summary>
        private bool _suppressColorProfileChanged;
        /// <summary>
        /// Raised while RefreshDiffZoneSelectors swaps data stores and selections, so the two diff
        /// handlers do not treat the rebinding as a user edit.
        /// </summary>
        private bool _suppressDiffZoneSelectionChanged;
        /// <summary>
        /// True when the staged display settings differ from what the last Solve applied;
        /// UpdateSolveButtonVisuals shows this as "Solve*" in the primary style.
        /// </summary>
        private bool _displaySolvePending;
        /// <summary>
        /// Staged values are seeded from FacadeColorProfileRuntime only once per form instance, so
        /// later UI rebuilds keep the user's unsolved choices instead of reverting them.
        /// </summary>
        private bool _stagedDisplayInitialized;
        private FacadeColorProfile _stagedColorProfile;
        /// <summary>
        /// Handlers are stored in fields so that TearDown can unsubscribe the exact delegate
        /// instances; a newly written lambda would not match and would stay attached.
        /// </summary>
        private EventHandler<EventArgs> _onToggleConduitClick;
        private EventHandler<EventArgs> _onUnlinkSelectedClick;
        private EventHandler<EventArgs> _onRelinkQueuedClick;
        private EventHandler<EventArgs> _onSolveFacadeClick;
        private EventHandler<EventArgs> _onColorProfileChanged;
        private EventHandler<EventArgs> _onDiffBaseZoneChanged;
        private EventHandler<EventArgs> _onDiffCompareZoneChanged;
        private EventHandler<EventArgs> _onSizeChanged;
        private EventHandler _onDocumentActionQueueChanged;
        private EventHandler<MouseEventArgs> _onToggleConduitEnter;
        private EventHandler<MouseEventArgs> _onToggleConduitLeave;
        private EventHandler<MouseEventArgs> _onUnlinkSelectedEnter;
        private EventHandler<MouseEventArgs> _onUnlinkSelectedLeave;
        private EventHandler<MouseEventArgs> _onRelinkQueuedEnter;
        private EventHandler<MouseEventArgs> _onRelinkQueuedLeave;
        private EventHandler _onThemeChanged;
        private UITooltip _tipMgr;
        /// <summary>
        /// Glyphs shown when no unlink or relink job is active; while one is queued or running the
        /// button shows an ellipsis instead.
        /// </summary>
        private const string UnlinkSelectedIdleText = "⊘";
        private const string RelinkQueuedIdleText = "↻";
        /// <summary>
        /// Token source of the latest debounced list refresh; the debounced callback compares
        /// against it to drop requests that a newer one has replaced.
        /// </summary>
        private CancellationTokenSource _updateFormDebounceCts;
        /// <summary>
        /// UTC tick deadline written by MarkFacadeAddBuildingPerfScope through Interlocked so it
        /// can be updated from any thread.
        /// </summary>
        private long _perfScopeFacadeAddBuildingUntilTicks;

        /// <summary>
        /// Entry order matters: dropdown indices are looked up here by ToColorProfileText, and
        /// ParseColorProfile must accept each entry.
        /// </summary>
        private static readonly string[] ColorProfileOptions = { "normal", "unique", "diff" };

        /// <summary>
        /// Root stack of the scrollable content; it is null before UpdateForm and after TearDown,
        /// and the list methods read that null as "UI not built yet".
        /// </summary>
        private StackLayout _contentStack { get; set; }

        /// <summary>
        /// Installed by InitializeFacadeForm and cleared in TearDown.
        /// </summary>
        public Action RebuildCallback { get; set; }

        /// <summary>
        /// Set by the constructor and cleared by PanelClosing and by TearDown, where it is cleared
        /// only if it still points at this instance.
        /// </summary>
        public static FacadeForm Current { get; private set; }

        /// <summary>
        /// Mirrors _buildingListStack.Items index for index: entry i is the view whose control sits
        /// in row i. The merge in RebuildBuildingListOnly relies on this and rebuilds every row
        /// when the two counts disagree.
        /// </summary>
        private readonly List<BuildingFacadeView> _renderedBuildingViews = new List<BuildingFacadeView>();

        /// <summary>
        /// The header buttons and dropdowns are created once per form and re-added on every
        /// UpdateForm, so handlers attached once in InitializeFacadeForm stay on the same
        /// instances.
        /// </summary>
        public Button ToggleConduitButton { get; set; } = new Button()
            .Describe("Toggles the facade preview.");

        public Button UnlinkSelectedButton { get; set; } = new Button()
            .Describe("Detaches selected linked facade blocks and queues their zones for relink.");

        public Button RelinkQueuedButton { get; set; } = new Button()
            .Describe("Rebuilds only zones queued for relinking after manual detach edits.");

        public Button SolveFacadeButton { get; set; } = new Button()
            .Describe("Applies staged display settings and recomputes the full facade system.");

        public DropDown ColorProfileDropDown { get; set; } = new DropDown()
            .Describe("Controls facade debug color profile: normal, unique, or diff.");

        public DropDown DiffBaseZoneDropDown { get; set; } = new DropDown()
            .Describe("Sets the base zone for facade diff mode.");

        public DropDown DiffCompareZoneDropDown { get; set; } = new DropDown()
            .Describe("Sets the comparison zone for facade diff mode.");

        /// <summary>
        /// An empty key means no zone is staged, so SelectDropDownByZoneKey falls back to its
        /// default index.
        /// </summary>
        private string _stagedDiffBaseZoneKey = string.Empty;
        private string _stagedDiffCompareZoneKey = string.Empty;
        /// <summary>
        /// Passed by ref to ApplyPanelTheme, which records the theme version it applied; -1 means
        /// none has been recorded yet.
        /// </summary>
        private int _appliedThemeVersion = -1;

        /// <summary>
        /// The constructor only registers the instance, starts theming and subscribes to theme and
        /// size events; the controls themselves are built later by InitializeFacadeForm.
        /// </summary>
        public FacadeForm()
        {
            Current = this;
            UiTheme.EnsureStarted();
            ApplyTheme(true);
            // A theme change forces a full retheme, and Invalidate repaints the controls whose
            // colors were just changed.
            _onThemeChanged = (s, e) =>
            {
                ApplyTheme(true);
                Invalidate();
            };
            UiTheme.ThemeChanged += _onThemeChanged;
            _onSizeChanged = OnFormSizeChanged;
            SizeChanged += _onSizeChanged;
        }

        /// <summary>
        /// Recreates all panel content from scratch. ResetScrollableContent replaces the content
        /// and the tooltip manager, then the header, the building list and the add row are rebuilt
        /// around the reused header controls.
        /// </summary>
        public void UpdateForm()
        {
            _contentStack = FormUiHelpers.ResetScrollableContent(this, ref _tipMgr);
            _contentStack.HorizontalContentAlignment = HorizontalAlignment.Stretch;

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
                Text = "Facade Buildings",
                VerticalAlignment = VerticalAlignment.Center,
                Font = new Font("Arial", 12, FontStyle.Bold)
            };
            // Must come after ResetScrollableContent, which assigns the _tipMgr that the header
            // controls attach their tooltips to.
            CreateButtons(_headerButtonStack, _tipMgr);

            _addBuildingButton = new Button { Text = ButtonStyleHelpers.GetAddLabel("Building") }
                .Describe("Adds a new building to the facade design.");
            ButtonStyleHelpers.ApplyEntityAddButtonStyle(_addBuildingButton);
            ButtonStyleHelpers.ApplyAddStyle(_addBuildingButton);
            TooltipAttachHelpers.AttachDescribedTrees(_tipMgr, _addBuildingButton, true);
            // TryBeginFacadeUiAction gates the click, and the add is queued under the AddBuilding
            // action key with the RejectIfQueuedOrRunning policy; Forget discards the returned
            // task instead of awaiting it in the handler.
            _addBuildingButton.Click += (s, e) =>
            {
                if (!FacadeActionRunHelpers.TryBeginFacadeUiAction("FacadeActions.AddNewBuilding"))
                    return;
                ForgetHelper.Forget(FacadeActionRunHelpers.EnqueueFacadeUiMutationAsync(
                    "FacadeActions.AddNewBuilding",
                    FacadeActionRunHelpers.BuildFacadeDesignerActionKey("AddBuilding"),
                    DocumentActionDuplicatePolicy.RejectIfQueuedOrRunning,
                    () =>
                    {
                        GarriZoPlugin.Instance.FacadeActions.AddNewBuilding(true);
                        return Task.CompletedTask;
                    }), "FacadeActions.AddNewBuilding");
            };

            _sectionStack = new StackLayout
            {
                Spacing = 8,
                Padding = new Padding(6),
                HorizontalContentAlignment = HorizontalAlignment.Stretch
            };

            var sectionHeaderRow = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Items =
                {
                    new StackLayoutItem(_sectionTitleLabel, HorizontalAlignment.Stretch, true),
                    new StackLayoutItem(_headerButtonStack, HorizontalAlignment.Right, false)
                }
            };
            _sectionStack.Items.Add(sectionHeaderRow);
            _sectionStack.Items.Add(_buildingListStack);
            _sectionStack.Items.Add(ButtonStyleHelpers.CreateLeftAlignedButtonRow(_addBuildingButton));

            _buildingSectionGroup = new Panel
            {
                Padding = new Padding(0),
                Tag = "building-section-surface",
                Content = _sectionStack
            };

            _contentStack.Items.Add(_buildingSectionGroup);

            // The new list stack is empty, so clearing the tracking list makes both counts zero;
            // RebuildBuildingListOnly then takes the merge path and inserts every row.
            _renderedBuildingViews.Clear();
            RebuildBuildingListOnly();
            RefreshDiffZoneSelectors();
            // Run after the rows exist so that each building view gets the width of the layout it
            // now sits in.
            UpdateSavedDesignLayoutsForCurrentWidth();

            ApplyTheme(false);
        }

        /// <summary>
        /// Lightweight list refresh for facade-designer actions (add/remove building).
        /// Reuses building view controls and only moves, inserts or removes the rows that changed.
        /// </summary>
        public void RebuildBuildingListOnly()
        {
            // Falls back to a full build when the layout is missing. UpdateForm calls back into
            // this method only after it has assigned all three fields, so the fallback does not
            // repeat.
            if (_contentStack == null || _headerButtonStack == null || _buildingListStack == null)
            {
                UpdateForm();
                return;
            }

            // Buildings without a section view never get a row, so they are left out of the merge
            // and the desired and rendered lists share the same indices.
            var buildingViews = new List<BuildingFacadeView>();
            foreach (BuildingFacadeView candidate in GarriZoPlugin.Instance.FacadeDesigner.BuildingFacadeViews ?? new List<BuildingFacadeView>())
            {
                if (candidate?.Section?.View != null)
                    buildingViews.Add(candidate);
            }
            // If the tracking list and the stack's items disagree in count, index matching cannot
            // be trusted, so every row is rebuilt from the desired list.
            if (_buildingListStack.Items.Count != _renderedBuildingViews.Count)
            {
                _buildingListStack.Items.Clear();
                _renderedBuildingViews.Clear();
                for (int j = 0; j < buildingViews.Count; j++)
                {
                    BuildingFacadeView fv = buildingViews[j];
                    Control view = fv?.Section?.View;
                    if (view == null) continue;
                    _buildingListStack.Items.Add(new StackLayoutItem(view, HorizontalAlignment.Stretch, false));
                    _renderedBuildingViews.Add(fv);
                }
                UpdateSavedDesignLayoutsForCurrentWidth();
                ApplyTheme(false);
                return;
            }

            int i = 0;
            // Walks both lists with one index until they match. Example: rendered [A,B,C] and
            // desired [A,C,D]. At i=0 A matches. At i=1 C is found at 2 and moved up, giving
            // [A,C,B]. At i=2 D is not rendered and is inserted, giving [A,C,D,B]. At i=3 the
            // index is past the desired list, so B is removed.
            while (i < buildingViews.Count || i < _renderedBuildingViews.Count)
            {
                if (i < buildingViews.Count && i < _renderedBuildingViews.Count
                    && ReferenceEquals(_renderedBuildingViews[i], buildingViews[i]))
                {
                    i++;
                    continue;
                }

                // Rows before i already match, so only later rendered entries are searched for the
                // desired view.
                if (i < buildingViews.Count)
                {
                    BuildingFacadeView desired = buildingViews[i];
                    int renderedIndex = -1;

                    for (int j = i + 1; j < _renderedBuildingViews.Count; j++)
                    {
                        if (ReferenceEquals(_renderedBuildingViews[j], desired))
                        {
                            renderedIndex = j;
                            break;
                        }
                    }

                    if (renderedIndex >= 0)
                    {
                        BuildingFacadeView moving = _renderedBuildingViews[renderedIndex];
                        Control movingView = moving?.Section?.View;
                        // A rendered entry whose view has lost its control is dropped without
                        // advancing i, so the same position is compared again.
                        if (movingView == null)
                        {
                            _renderedBuildingViews.RemoveAt(renderedIndex);
                            if (renderedIndex < _buildingListStack.Items.Count)
                                _buildingListStack.Items.RemoveAt(renderedIndex);
                            continue;
                        }

                        // The tracking list and the stack are changed in the same way so that they
                        // stay index-aligned.
                        _renderedBuildingViews.RemoveAt(renderedIndex);
                        _renderedBuildingViews.Insert(i, moving);
                        _buildingListStack.Items.RemoveAt(renderedIndex);
                        _buildingListStack.Items.Insert(i, new StackLayoutItem(movingView, HorizontalAlignment.Stretch));
                        i++;
                        continue;
                    }

                    // The desired view is not rendered anywhere after i, so its row is inserted at
                    // i.
                    Control desiredView = desired?.Section?.View;
                    if (desiredView != null)
                    {
                        _renderedBuildingViews.Insert(i, desired);
                        _buildingListStack.Items.Insert(i, new StackLayoutItem(desiredView, HorizontalAlignment.Stretch));
                    }

                    i++;
                    continue;
                }

                // With i past the end of the desired list, every remaining rendered row is stale;
                // each is removed at i, so i stays where it is.
                _renderedBuildingViews.RemoveAt(i);
                _buildingListStack.Items.RemoveAt(i);
            }

            UpdateSavedDesignLayoutsForCurrentWidth();
            // Building membership may have changed, so the diff zone choices are rebuilt from the
            // current models.
            RefreshDiffZoneSelectors();
            ApplyTheme(false);
        }

        /// <summary>
        /// Ultra-lightweight UI removal path for facade BUILDING REMOVAL only.
        /// Removes a single building row from the list instead of rebuilding all rows.
        /// </summary>
        public void RemoveBuildingViewFromList(BuildingFacadeView buildingView)
        {
            var globalSw = System.Diagnostics.Stopwatch.StartNew();
            if (buildingView == null)
                return;

            // If UI is not built yet, fall back to full update once.
            if (_contentStack == null || _headerButtonStack == null || _buildingListStack == null)
            {
                UpdateForm();
                return;
            }

            var swIndexOfRow = System.Diagnostics.Stopwatch.StartNew();
            int renderedIndex = -1;
            for (int i = 0; i < _renderedBuildingViews.Count; i++)
            {
                if (ReferenceEquals(_renderedBuildingViews[i], buildingView))
                {
                    renderedIndex = i;
                    break;
                }
            }
            swIndexOfRow.Stop();

            if (renderedIndex < 0)
            {
                // View wasn't rendered in list; do a normal targeted refresh.
                var swFallbackRebuild = System.Diagnostics.Stopwatch.StartNew();
                RebuildBuildingListOnly();
                swFallbackRebuild.Stop();
                globalSw.Stop();
                return;
            }

            var swRemoveRenderedTracking = System.Diagnostics.Stopwatch.StartNew();
            _renderedBuildingViews.RemoveAt(renderedIndex);
            swRemoveRenderedTracking.Stop();

            // The stack's items are removed only when the index is still in range, in case the
            // stack holds fewer items than the tracking list.
            if (renderedIndex < _buildingListStack.Items.Count)
            {
                var swRemoveUiItem = System.Diagnostics.Stopwatch.StartNew();
                _buildingListStack.Items.RemoveAt(renderedIndex);
                swRemoveUiItem.Stop();
            }

            globalSw.Stop();
        }

        /// <summary>
        /// Only stages the new profile and flags Solve as pending; nothing is applied until Solve
        /// runs.
        /// </summary>
        private void OnColorProfileChanged(object sender, EventArgs e)
        {
            if (_suppressColorProfileChanged)
                return;

            FacadeColorProfile profile = ParseColorProfile(ColorProfileDropDown?.SelectedValue as string);
            // Picking the already staged profile leaves the pending state unchanged.
            if (profile == _stagedColorProfile)
                return;

            _stagedColorProfile = profile;
            // The diff zone pickers appear only once Diff is staged.
            UpdateDiffZoneSelectorsEnabled();
            MarkDisplaySolvePending(true);
        }

        private void OnDiffBaseZoneChanged(object sender, EventArgs e)
        {
            if (_suppressDiffZoneSelectionChanged)
                return;

            if (EnsureStagedDiffSelectionFromUi())
                MarkDisplaySolvePending(true);
        }

        private void OnDiffCompareZoneChanged(object sender, EventArgs e)
        {
            if (_suppressDiffZoneSelectionChanged)
                return;

            if (EnsureStagedDiffSelectionFromUi())
                MarkDisplaySolvePending(true);
        }

        /// <summary>
        /// Copies the keys currently selected in both diff dropdowns into the staged fields, always
        /// overwriting them, and returns whether either key changed ignoring case. For example,
        /// staged "A" with "a" selected returns false but stores "a".
        /// </summary>
        private bool EnsureStagedDiffSelectionFromUi()
        {
            var baseOption = DiffBaseZoneDropDown?.SelectedValue as DiffZoneOption;
            var compareOption = DiffCompareZoneDropDown?.SelectedValue as DiffZoneOption;
            string baseZoneKey = baseOption?.ZoneKey ?? string.Empty;
            string compareZoneKey = compareOption?.ZoneKey ?? string.Empty;

            bool changed = !string.Equals(baseZoneKey, _stagedDiffBaseZoneKey, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(compareZoneKey, _stagedDiffCompareZoneKey, StringComparison.OrdinalIgnoreCase);

            _stagedDiffBaseZoneKey = baseZoneKey;
            _stagedDiffCompareZoneKey = compareZoneKey;
            return changed;
        }

        /// <summary>
        /// Copies the staged values into locals before queuing, so edits made while the job waits
        /// do not change what this Solve applies. Pending is cleared at once, and queue feedback
        /// then shows Queued or Running.
        /// </summary>
        private void OnSolveFacadeClick(object sender, EventArgs e)
        {
            if (!FacadeActionRunHelpers.TryBeginFacadeUiAction("FacadeForm.DisplaySolve"))
                return;

            FacadeColorProfile profile = _stagedColorProfile;
            string baseZoneKey = _stagedDiffBaseZoneKey;
            string compareZoneKey = _stagedDiffCompareZoneKey;
            TriggerFullFacadeRebuild(profile, baseZoneKey, compareZoneKey);
            MarkDisplaySolvePending(false);
        }

        /// <summary>
        /// Seeds the staged values from the runtime's current profile and diff keys the first time
        /// the form needs them.
        /// </summary>
        private void InitializeStagedDisplayIfNeeded()
        {
            if (_stagedDisplayInitialized)
                return;

            _stagedColorProfile = FacadeColorProfileRuntime.CurrentProfile;
            _stagedDiffBaseZoneKey = FacadeColorProfileRuntime.DiffBaseZoneKey;
            _stagedDiffCompareZoneKey = FacadeColorProfileRuntime.DiffCompareZoneKey;
            _stagedDisplayInitialized = true;
        }

        /// <summary>
        /// Every change to the pending flag goes through here so that the Solve button's text and
        /// style stay in step with it.
        /// </summary>
        private void MarkDisplaySolvePending(bool pending)
        {
            _displaySolvePending = pending;
            UpdateSolveButtonVisuals();
        }

        /// <summary>
        /// An active DisplaySolve job takes priority: the button is disabled and shows Running or
        /// Queued. Otherwise it is enabled and reflects the pending flag.
        /// </summary>
        private void UpdateSolveButtonVisuals()
        {
            if (SolveFacadeButton == null)
                return;

            if (DocumentActionQueueFeedbackHelpers.TryGetActiveState(
                    FacadeActionRunHelpers.BuildFacadeDesignerActionKey("DisplaySolve"), out DocumentActionUiState state))
            {
                SolveFacadeButton.Text = IsRunning(state) ? "Running" : "Queued";
                SolveFacadeButton.Enabled = false;
                ButtonStyleHelpers.ApplyPrimaryStyle(SolveFacadeButton);
                return;
            }

            SolveFacadeButton.Enabled = true;
            SolveFacadeButton.Text = _displaySolvePending ? "Solve*" : "Solve";
            if (_displaySolvePending)
            {
                ButtonStyleHelpers.ApplyPrimaryStyle(SolveFacadeButton);
                return;
            }

            ButtonStyleHelpers.ApplyNeutralStyle(SolveFacadeButton);
        }

        /// <summary>
        /// Queues the full recompute under the DisplaySolve key with CoalesceLatest. Inside the job
        /// the order is fixed: set the runtime profile and diff selection, force a full rebuild on
        /// the UI thread, then run the designer's operations with the job's token.
        /// </summary>
        private void TriggerFullFacadeRebuild(FacadeColorProfile profile, string baseZoneKey, string compareZoneKey)
        {
            FacadeDesigner designer = GarriZoPlugin.Instance?.FacadeDesigner;
            if (designer == null)
                return;

            ForgetHelper.Forget(FacadeActionRunHelpers.EnqueueFacadeComputeMutationAsync(
                "FacadeForm.DisplaySolve",
                FacadeActionRunHelpers.BuildFacadeDesignerActionKey("DisplaySolve"),
                DocumentActionDuplicatePolicy.CoalesceLatest,
                async token =>
                {
                    FacadeColorProfileRuntime.SetProfile(profile);
                    FacadeColorProfileRuntime.SetDiffSelection(baseZoneKey, compareZoneKey);
                    // After ConfigureAwait(false) the job can be running off the UI thread, so
                    // ForceFullRebuild is marshalled back to it; the int result only satisfies the
                    // generic helper.
                    await FormUiHelpers.InvokeOnUiThreadAsync<int>(() =>
                    {
                        designer.ForceFullRebuild();
                        return 0;
                    }, "FacadeForm.DisplaySolve.ForceFullRebuild").ConfigureAwait(false);
                    await designer.PerformOperationsAsync(true, token).ConfigureAwait(false);
                },
                true), "FacadeForm.DisplaySolve");
        }

        /// <summary>
        /// Driven by the staged profile rather than the applied one, so the pickers appear as soon
        /// as Diff is picked, before Solve.
        /// </summary>
        private void UpdateDiffZoneSelectorsEnabled()
        {
            bool isDiff = _stagedColorProfile == FacadeColorProfile.Diff;
            if (DiffBaseZoneDropDown != null)
            {
                DiffBaseZoneDropDown.Enabled = isDiff;
                DiffBaseZoneDropDown.Visible = isDiff;
            }
            if (DiffCompareZoneDropDown != null)
            {
                DiffCompareZoneDropDown.Enabled = isDiff;
                DiffCompareZoneDropDown.Visible = isDiff;
            }
        }

        /// <summary>
        /// Builds one option per non-null zone across all building models, including buildings that
        /// have no row. Example: model "B1" with an unnamed zone of Id 3 gives the label "B1/Zone
        /// 3" and the key from GetZoneKey("B1", 3).
        /// </summary>
        private List<DiffZoneOption> BuildDiffZoneOptions()
        {
            var options = new List<DiffZoneOption>();
            List<BuildingFacadeView> buildingViews = GarriZoPlugin.Instance?.FacadeDesigner?.BuildingFacadeViews;
            if (buildingViews == null)
                return options;

            for (int i = 0; i < buildingViews.Count; i++)
            {
                BuildingFacade model = buildingViews[i]?.Model;
                List<FacadeZone> zones = model?.FacadeZones;
                if (model == null || zones == null)
                    continue;

                for (int j = 0; j < zones.Count; j++)
                {
                    FacadeZone zone = zones[j];
                    if (zone == null)
                        continue;

                    string zoneKey = FacadeDesignerManagedPreviewHelpers.GetZoneKey(model.Name, zone.Id);
                    string zoneLabel = string.IsNullOrWhiteSpace(zone.Name) ? string.Format("Zone {0}", zone.Id) : zone.Name;
                    options.Add(new DiffZoneOption { ZoneKey = zoneKey, Label = model.Name + "/" + zoneLabel });
                }
            }
            return options;
        }

        /// <summary>
        /// Adds the header controls in display order: color profile, base zone, compare zone,
        /// Solve, preview toggle, unlink, relink.
        /// </summary>
        private void CreateButtons(StackLayout stack, UITooltip tooltip)
        {
            ConfigureColorProfileDropDown(tooltip);
            stack.Items.Add(ColorProfileDropDown);
            ConfigureDiffZoneDropDowns(tooltip);
            stack.Items.Add(DiffBaseZoneDropDown);
            stack.Items.Add(DiffCompareZoneDropDown);
            ConfigureSolveButton(tooltip);
            stack.Items.Add(SolveFacadeButton);

            // The eye glyph shows that the preview is visible and the circle that it is hidden;
            // PanelShown writes the same rule.
            ToggleConduitButton.Text = GarriZoPlugin.Instance.FacadeDesigner.IsPreviewVisible ? "👁" : "○";
            ButtonStyleHelpers.ApplyIconButtonStyle(ToggleConduitButton, 38, 25, 11f);
            ButtonStyleHelpers.ApplyPreviewStyle(ToggleConduitButton);
            TooltipAttachHelpers.AttachDescribedTrees(tooltip, ToggleConduitButton, true);
            stack.Items.Add(ToggleConduitButton);

            UnlinkSelectedButton.Text = UnlinkSelectedIdleText;
            ButtonStyleHelpers.ApplyIconButtonStyle(UnlinkSelectedButton, 38, 25, 11f);
            ButtonStyleHelpers.ApplyWarningStyle(UnlinkSelectedButton);
            TooltipAttachHelpers.AttachDescribedTrees(tooltip, UnlinkSelectedButton, true);
            stack.Items.Add(UnlinkSelectedButton);

            RefreshRelinkButtonText();
            ButtonStyleHelpers.ApplyRelinkStyle(RelinkQueuedButton);
            TooltipAttachHelpers.AttachDescribedTrees(tooltip, RelinkQueuedButton, true);
            stack.Items.Add(RelinkQueuedButton);
        }

        private void ConfigureSolveButton(UITooltip tooltip)
        {
            SolveFacadeButton.Width = 72;
            UpdateSolveButtonVisuals();
            TooltipAttachHelpers.AttachDescribedTrees(tooltip, SolveFacadeButton, true);
        }

        private void ConfigureColorProfileDropDown(UITooltip tooltip)
        {
            // The list is a copy of ColorProfileOptions, so dropdown indices match the entries of
            // that array.
            ColorProfileDropDown.DataStore = new List<string>(ColorProfileOptions);
            ColorProfileDropDown.Width = 88;
            ColorProfileDropDown.BackgroundColor = UiTheme.PanelBackground;
            ColorProfileDropDown.TextColor = UiTheme.PrimaryText;

            // Must run before _stagedColorProfile is read, or the first build would show the
            // enum's default instead of the runtime's profile.
            InitializeStagedDisplayIfNeeded();
            string profileText = ToColorProfileText(_stagedColorProfile);
            int selectedIndex = Array.IndexOf(ColorProfileOptions, profileText);
            // A profile without a matching entry falls back to index 0, "normal".
            if (selectedIndex < 0)
                selectedIndex = 0;

            // The handler is already attached on later rebuilds, so it is suppressed while the
            // selection is restored, otherwise the rebuild would flag Solve as pending.
            _suppressColorProfileChanged = true;
            ColorProfileDropDown.SelectedIndex = selectedIndex;
            _suppressColorProfileChanged = false;
            TooltipAttachHelpers.AttachDescribedTrees(tooltip, ColorProfileDropDown, true);
        }

        private void ConfigureDiffZoneDropDowns(UITooltip tooltip)
        {
            DiffBaseZoneDropDown.Width = 180;
            DiffBaseZoneDropDown.BackgroundColor = UiTheme.PanelBackground;
            DiffBaseZoneDropDown.TextColor = UiTheme.PrimaryText;
            DiffCompareZoneDropDown.Width = 180;
            DiffCompareZoneDropDown.BackgroundColor = UiTheme.PanelBackground;
            DiffCompareZoneDropDown.TextColor = UiTheme.PrimaryText;
            RefreshDiffZoneSelectors();
            TooltipAttachHelpers.AttachDescribedTrees(tooltip, DiffBaseZoneDropDown, true);
            TooltipAttachHelpers.AttachDescribedTrees(tooltip, DiffCompareZoneDropDown, true);
        }

        /// <summary>
        /// Both dropdowns share the same option list. Base falls back to index 0 and compare to
        /// index 1 when there are at least two options. The follow-up
        /// EnsureStagedDiffSelectionFromUi writes the selection actually shown back into the staged
        /// keys, for example when a staged zone no longer exists, without flagging Solve.
        /// </summary>
        private void RefreshDiffZoneSelectors()
        {
            List<DiffZoneOption> options = BuildDiffZoneOptions();
            InitializeStagedDisplayIfNeeded();
            string baseZoneKey = _stagedDiffBaseZoneKey;
            string compareZoneKey = _stagedDiffCompareZoneKey;

            _suppressDiffZoneSelectionChanged = true;
            DiffBaseZoneDropDown.DataStore = options;
            DiffCompareZoneDropDown.DataStore = options;
            SelectDropDownByZoneKey(DiffBaseZoneDropDown, options, baseZoneKey, 0);
            SelectDropDownByZoneKey(DiffCompareZoneDropDown, options, compareZoneKey, options.Count > 1 ? 1 : 0);
            _suppressDiffZoneSelectionChanged = false;

            EnsureStagedDiffSelectionFromUi();
            UpdateDiffZoneSelectorsEnabled();
        }

        /// <summary>
        /// While a ProcessRelinkQueue job is active the button shows an ellipsis and is disabled.
        /// Otherwise it shows the idle glyph and is enabled only when at least one zone is queued.
        /// </summary>
        public void RefreshRelinkButtonText()
        {
            int pendingCount = GarriZoPlugin.Instance?.FacadeDesigner?.PendingRelinkZoneCount ?? 0;
            if (DocumentActionQueueFeedbackHelpers.TryGetActiveState(
                    FacadeActionRunHelpers.BuildFacadeDesignerActionKey("ProcessRelinkQueue"), out _))
            {
                RelinkQueuedButton.Text = "…";
                ButtonStyleHelpers.ApplyIconButtonStyle(RelinkQueuedButton, 38, 25, 11f);
                RelinkQueuedButton.Enabled = false;
                return;
            }

            RelinkQueuedButton.Text = RelinkQueuedIdleText;
            ButtonStyleHelpers.ApplyIconButtonStyle(RelinkQueuedButton, 38, 25, 11f);
            RelinkQueuedButton.Enabled = pendingCount > 0;
        }

        /// <summary>
        /// Selects the first option whose key matches ignoring case, or else the fallback index. An
        /// empty option list clears the selection to -1, and an out-of-range fallback becomes 0.
        /// </summary>
        private static void SelectDropDownByZoneKey(DropDown dropDown, List<DiffZoneOption> options, string zoneKey, int fallbackIndex)
        {
            if (dropDown == null)
                return;

            if (options == null || options.Count == 0)
            {
                dropDown.SelectedIndex = -1;
                return;
            }

            if (fallbackIndex < 0 || fallbackIndex >= options.Count)
                fallbackIndex = 0;

            int selectedIndex = fallbackIndex;
            if (!string.IsNullOrWhiteSpace(zoneKey))
            {
                for (int i = 0; i < options.Count; i++)
                {
                    if (string.Equals(options[i]?.ZoneKey, zoneKey, StringComparison.OrdinalIgnoreCase))
                    {
                        selectedIndex = i;
                        break;
                    }
                }
            }

            dropDown.SelectedIndex = selectedIndex;
        }

        /// <summary>
        /// Null or any unrecognised text maps to Normal, so a cleared dropdown stages the normal
        /// profile.
        /// </summary>
        private static FacadeColorProfile ParseColorProfile(string profileText)
        {
            if (string.Equals(profileText, "unique", StringComparison.OrdinalIgnoreCase))
                return FacadeColorProfile.Unique;
            if (string.Equals(profileText, "diff", StringComparison.OrdinalIgnoreCase))
                return FacadeColorProfile.Diff;
            return FacadeColorProfile.Normal;
        }

        private static string ToColorProfileText(FacadeColorProfile profile)
        {
            switch (profile)
            {
                case FacadeColorProfile.Unique:
                    return "unique";
                case FacadeColorProfile.Diff:
                    return "diff";
                default:
                    return "normal";
            }
        }

        private void ApplyTheme(bool forceFullRetheme = false)
        {
            FormUiHelpers.ApplyPanelTheme(this, _sectionTitleLabel, ref _appliedThemeVersion, forceFullRetheme);
        }

        /// <summary>
        /// Extends the deadline to now plus activeMs, never less than 250 ms; for example activeMs
        /// 100 still gives 250 ms. Interlocked.Exchange keeps the 64-bit write atomic across
        /// threads.
        /// </summary>
        public void MarkFacadeAddBuildingPerfScope(int activeMs = 3000)
        {
            long untilTicks = DateTime.UtcNow.AddMilliseconds(Math.Max(250, activeMs)).Ticks;
            Interlocked.Exchange(ref _perfScopeFacadeAddBuildingUntilTicks, untilTicks);
        }

        /// <summary>
        /// Must be called before the panel is used: it sets the minimum size, refreshes the
        /// preview, saves state, installs RebuildCallback, wires handlers once and then builds the
        /// UI.
        /// </summary>
        public void InitializeFacadeForm()
        {
            MinimumSize = new Size(320, 200);
            GarriZoPlugin.Instance.FacadeDesigner.UpdatePreview(false);
            GarriZoPlugin.Instance.SaveStateToDocument();

            // While the running action's name contains AddNewBuilding (ignoring case), only state
            // is saved and the list merged. Any other action also refreshes the preview and
            // schedules a debounced list refresh 75 ms out.
            RebuildCallback = () =>
            {
                string actionName = ActionRunner.CurrentActionName;
                if (!string.IsNullOrWhiteSpace(actionName)
                    && actionName.IndexOf("FacadeActions.AddNewBuilding", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    GarriZoPlugin.Instance.SaveStateToDocument();
                    RebuildBuildingListOnly();
                    return;
                }

                GarriZoPlugin.Instance.FacadeDesigner.UpdatePreview(false);
                GarriZoPlugin.Instance.SaveStateToDocument();
                RequestUpdateForm(75);
            };

            // The buttons outlive UpdateForm, so this guard keeps repeated initialisation from
            // subscribing each handler a second time.
            if (!_initializedButtons)
            {
                _onToggleConduitClick = OnToggleConduitClick;
                ToggleConduitButton.Click += _onToggleConduitClick;
                _onUnlinkSelectedClick = OnUnlinkSelectedClick;
                UnlinkSelectedButton.Click += _onUnlinkSelectedClick;
                _onRelinkQueuedClick = OnRelinkQueuedClick;
                RelinkQueuedButton.Click += _onRelinkQueuedClick;
                _onDiffBaseZoneChanged = OnDiffBaseZoneChanged;
                DiffBaseZoneDropDown.SelectedIndexChanged += _onDiffBaseZoneChanged;
                _onDiffCompareZoneChanged = OnDiffCompareZoneChanged;
                DiffCompareZoneDropDown.SelectedIndexChanged += _onDiffCompareZoneChanged;
                _onColorProfileChanged = OnColorProfileChanged;
                ColorProfileDropDown.SelectedIndexChanged += _onColorProfileChanged;
                _onSolveFacadeClick = OnSolveFacadeClick;
                SolveFacadeButton.Click += _onSolveFacadeClick;

                _onToggleConduitEnter = (s, e) => HighlightAllFacadeBuildings(System.Drawing.Color.FromArgb(230, 255, 220, 0));
                _onToggleConduitLeave = (s, e) => ClearAllFacadeBuildingHover();
                _onUnlinkSelectedEnter = (s, e) => HighlightAllFacadeBuildings(HoverColorPalette.Detach);
                _onUnlinkSelectedLeave = (s, e) => ClearAllFacadeBuildingHover();
                _onRelinkQueuedEnter = (s, e) => HighlightAllFacadeBuildings(HoverColorPalette.Relink);
                _onRelinkQueuedLeave = (s, e) => ClearAllFacadeBuildingHover();

                ToggleConduitButton.MouseEnter += _onToggleConduitEnter;
                ToggleConduitButton.MouseLeave += _onToggleConduitLeave;
                UnlinkSelectedButton.MouseEnter += _onUnlinkSelectedEnter;
                UnlinkSelectedButton.MouseLeave += _onUnlinkSelectedLeave;
                RelinkQueuedButton.MouseEnter += _onRelinkQueuedEnter;
                RelinkQueuedButton.MouseLeave += _onRelinkQueuedLeave;

                _initializedButtons = true;
                // Subscribes to queue changes and sets the unlink button's first state, since no
                // queue event may arrive before the user sees it.
                HookDocumentActionQueueFeedback();
                RefreshUnlinkSelectedButtonVisuals();
            }

            UpdateForm();
        }

        /// <summary>
        /// Coalesces bursts of refresh requests into one RebuildBuildingListOnly after the delay,
        /// run through the action runner with Eto UI options when one exists. Requests made before
        /// initialisation or after TearDown do nothing.
        /// </summary>
        private void RequestUpdateForm(int debounceMs = 75)
        {
            if (!_initializedButtons)
                return;

            FormUiHelpers.RequestDebouncedOnUi(ref _updateFormDebounceCts, debounceMs, next =>
            {
                IActionRunner runner = GarriZoPlugin.Instance?.ActionRunner;
                if (runner == null)
                {
                    // The callback is compared with the current token source so that a callback
                    // replaced by a newer request returns without rebuilding.
                    if (!_initializedButtons || _updateFormDebounceCts != next)
                        return;
                    _updateFormDebounceCts = null;
                    RebuildBuildingListOnly();
                    return;
                }

                runner.Run("FacadeForm.RequestUpdateForm.Apply", () =>
                {
                    if (!_initializedButtons || _updateFormDebounceCts != next)
                        return;
                    _updateFormDebounceCts = null;
                    RebuildBuildingListOnly();
                }, ActionRunOptionPresets.EtoUi());

                // Clears the field only if no newer request has installed its own token source
                // meanwhile.
                if (_updateFormDebounceCts == next)
                    _updateFormDebounceCts = null;
            }, "FacadeForm.RequestUpdateForm.UiDispatch", "FacadeForm.RequestUpdateForm.Debounce");
        }

        /// <summary>
        /// Queued with the Allow policy, so each click queues its own toggle.
        /// </summary>
        private void OnToggleConduitClick(object sender, EventArgs e)
        {
            if (!FacadeActionRunHelpers.TryBeginFacadeUiAction("FacadeActions.ToggleVisibility"))
                return;

            ForgetHelper.Forget(FacadeActionRunHelpers.EnqueueFacadeUiMutationAsync(
                "FacadeActions.ToggleVisibility",
                FacadeActionRunHelpers.BuildFacadeDesignerActionKey("ToggleVisibility"),
                DocumentActionDuplicatePolicy.Allow,
                () =>
                {
                    GarriZoPlugin.Instance.FacadeActions.ToggleVisibility();
                    return Task.CompletedTask;
                }), "FacadeActions.ToggleVisibility");
        }

        /// <summary>
        /// Queues the unlink as a compute job that other unlinks cannot join. Afterwards the relink
        /// button is refreshed on the UI thread, since detaching may queue zones, and state is
        /// saved only when at least one block was detached.
        /// </summary>
        private void OnUnlinkSelectedClick(object sender, EventArgs e)
        {
            if (!FacadeActionRunHelpers.TryBeginFacadeUiAction("FacadeActions.UnlinkSelected"))
                return;

            ForgetHelper.Forget(FacadeActionRunHelpers.EnqueueFacadeComputeMutationAsync(
                "FacadeActions.UnlinkSelected",
                FacadeActionRunHelpers.BuildFacadeDesignerActionKey("UnlinkSelected"),
                DocumentActionDuplicatePolicy.RejectIfQueuedOrRunning,
                async token =>
                {
                    if (token.IsCancellationRequested)
                        return;

                    int detachedCount = await GarriZoPlugin.Instance.FacadeActions.UnlinkSelectedAsync().ConfigureAwait(false);
                    await FormUiHelpers.InvokeOnUiThreadAsync(RefreshRelinkButtonText, "FormUiHelpers.InvokeOnUiThreadAsync").ConfigureAwait(false);
                    if (detachedCount > 0)
                        GarriZoPlugin.Instance.SaveStateToDocument();
                },
                true), "FacadeActions.UnlinkSelected");
        }

        /// <summary>
        /// Does nothing beyond refreshing the button when no zones are queued. Otherwise the user
        /// must confirm with Yes before the relink job is queued.
        /// </summary>
        private void OnRelinkQueuedClick(object sender, EventArgs e)
        {
            if (!FacadeActionRunHelpers.TryBeginFacadeUiAction("FacadeActions.ProcessRelinkQueue"))
                return;

            int pendingCount = GarriZoPlugin.Instance?.FacadeDesigner?.PendingRelinkZoneCount ?? 0;
            if (pendingCount <= 0)
            {
                RefreshRelinkButtonText();
                return;
            }

            var result = MessageBox.Show(
                this,
                string.Format("Relinking {0} queued zone(s) will recreate managed blocks.\n\n", pendingCount)
                    + "This may overlap detached edits.\nUse the Facade Podium/Tower layer branches to control detached geometry independently.\n\nYes: Relink\nCancel: Keep current state",
                "Relink Queued",
                MessageBoxButtons.YesNo,
                MessageBoxType.Warning,
                MessageBoxDefaultButton.Default);
            if (result != DialogResult.Yes)
                return;

            ForgetHelper.Forget(FacadeActionRunHelpers.EnqueueFacadeComputeMutationAsync(
                "FacadeActions.ProcessRelinkQueue",
                FacadeActionRunHelpers.BuildFacadeDesignerActionKey("ProcessRelinkQueue"),
                DocumentActionDuplicatePolicy.RejectIfQueuedOrRunning,
                async token =>
                {
                    if (token.IsCancellationRequested)
                        return;

                    int relinkedCount = await GarriZoPlugin.Instance.FacadeActions.ProcessRelinkQueueAsync().ConfigureAwait(false);
                    await FormUiHelpers.InvokeOnUiThreadAsync(RefreshRelinkButtonText, "FormUiHelpers.InvokeOnUiThreadAsync").ConfigureAwait(false);
                    if (relinkedCount > 0)
                        GarriZoPlugin.Instance.SaveStateToDocument();
                },
                true), "FacadeActions.ProcessRelinkQueue");
        }

        /// <summary>
        /// Showing the panel turns the preview on and syncs the toggle glyph with the designer's
        /// actual visibility.
        /// </summary>
        public void PanelShown(uint documentSerialNumber, ShowPanelReason reason)
        {
            if (GarriZoPlugin.Instance.FacadeDesigner != null)
            {
                GarriZoPlugin.Instance.FacadeDesigner.SetPreviewVisible(true, true);
                ToggleConduitButton.Text = GarriZoPlugin.Instance.FacadeDesigner.IsPreviewVisible ? "👁" : "○";
            }
        }

        public void PanelHidden(uint documentSerialNumber, ShowPanelReason reason)
        {
            if (GarriZoPlugin.Instance.FacadeDesigner != null)
                GarriZoPlugin.Instance.FacadeDesigner.SetPreviewVisible(false, true);
        }

        /// <summary>
        /// Clears the static reference so Current does not point at a closing panel, and hides the
        /// preview.
        /// </summary>
        public void PanelClosing(uint documentSerialNumber, bool onCloseDocument)
        {
            Current = null;
            if (GarriZoPlugin.Instance.FacadeDesigner != null)
                GarriZoPlugin.Instance.FacadeDesigner.SetPreviewVisible(false, true);
        }

        /// <summary>
        /// Undoes InitializeFacadeForm and the constructor: every stored handler is detached, the
        /// pending debounce is cancelled and the layout is cleared. The nulled layout fields make
        /// the list methods treat the panel as unbuilt, and the cleared _initializedButtons makes
        /// queued UI callbacks return.
        /// </summary>
        public void TearDown()
        {
            FormUiHelpers.DetachHandler<EventArgs>(ref _onSizeChanged, h => SizeChanged -= h);
            FormUiHelpers.DetachHandler(ref _onThemeChanged, h => UiTheme.ThemeChanged -= h);
            UnhookDocumentActionQueueFeedback();

            FormUiHelpers.DetachButtonHandlers(ToggleConduitButton, ref _onToggleConduitClick, ref _onToggleConduitEnter, ref _onToggleConduitLeave);
            FormUiHelpers.DetachButtonHandlers(UnlinkSelectedButton, ref _onUnlinkSelectedClick, ref _onUnlinkSelectedEnter, ref _onUnlinkSelectedLeave);
            FormUiHelpers.DetachButtonHandlers(RelinkQueuedButton, ref _onRelinkQueuedClick, ref _onRelinkQueuedEnter, ref _onRelinkQueuedLeave);

            FormUiHelpers.DetachHandler<EventArgs>(ref _onDiffBaseZoneChanged, h =>
            {
                if (DiffBaseZoneDropDown != null)
                    DiffBaseZoneDropDown.SelectedIndexChanged -= h;
            });
            FormUiHelpers.DetachHandler<EventArgs>(ref _onDiffCompareZoneChanged, h =>
            {
                if (DiffCompareZoneDropDown != null)
                    DiffCompareZoneDropDown.SelectedIndexChanged -= h;
            });
            FormUiHelpers.DetachHandler<EventArgs>(ref _onColorProfileChanged, h =>
            {
                if (ColorProfileDropDown != null)
                    ColorProfileDropDown.SelectedIndexChanged -= h;
            });
            FormUiHelpers.DetachHandler<EventArgs>(ref _onSolveFacadeClick, h =>
            {
                if (SolveFacadeButton != null)
                    SolveFacadeButton.Click -= h;
            });

            _initializedButtons = false;
            RebuildCallback = null;
            FormUiHelpers.CancelAndDispose(ref _updateFormDebounceCts);
            if (Current == this)
                Current = null;

            FormUiHelpers.TearDownPanelContent(this, ref _tipMgr);
            _contentStack = null;
            _sectionStack = null;
            _headerButtonStack = null;
            _buildingListStack = null;
            _buildingSectionGroup = null;
            _sectionTitleLabel = null;
            _addBuildingButton = null;
            _renderedBuildingViews.Clear();
        }

        /// <summary>
        /// Draws the inflated managed bounding box of every building with the given edge color. If
        /// none are found, any hover overlay is cleared instead.
        /// </summary>
        private void HighlightAllFacadeBuildings(System.Drawing.Color edgeColor)
        {
            FormUiHelpers.RunFacadeConduitAction("FacadeForm.HighlightAllFacadeBuildings", (BrepPreviewConduit conduit) =>
            {
                List<Rhino.Geometry.BoundingBox> boxes = GetAllFacadeBuildingBoundingBoxes();
                if (boxes.Count == 0)
                {
                    conduit.ClearHoverOverlay();
                    return;
                }
                conduit.SetHoverBoundingBoxes(boxes, edgeColor);
            });
        }

        /// <summary>
        /// Clears every conduit overlay that hovering can leave behind, not only the hover boxes.
        /// </summary>
        private void ClearAllFacadeBuildingHover()
        {
            FormUiHelpers.RunFacadeConduitAction("FacadeForm.ClearAllFacadeBuildingHover", (BrepPreviewConduit conduit) =>
            {
                conduit.ClearHoverOverlay();
                conduit.ClearHighlight();
                conduit.ClearHighlightHidden();
                conduit.ClearDelete();
                conduit.ClearResetInputs();
            });
        }

        /// <summary>
        /// Includes only buildings with a model for which the designer reports a valid managed
        /// bounding box; each box is inflated for hover display.
        /// </summary>
        private List<Rhino.Geometry.BoundingBox> GetAllFacadeBuildingBoundingBoxes()
        {
            var boxes = new List<Rhino.Geometry.BoundingBox>();
            FacadeDesigner designer = GarriZoPlugin.Instance?.FacadeDesigner;
            List<BuildingFacadeView> buildingViews = designer?.BuildingFacadeViews;
            if (designer == null || buildingViews == null)
                return boxes;

            for (int i = 0; i < buildingViews.Count; i++)
            {
                BuildingFacade model = buildingViews[i]?.Model;
                if (model != null
                    && designer.TryGetManagedBuildingBoundingBox(model, out Rhino.Geometry.BoundingBox bbox)
                    && bbox.IsValid)
                {
                    boxes.Add(HighlightableViewBase.InflateFacadeHoverBoundingBox(bbox));
                }
            }
            return boxes;
        }

        private void OnFormSizeChanged(object sender, EventArgs e)
        {
            UpdateSavedDesignLayoutsForCurrentWidth();
        }

        /// <summary>
        /// Prefers the section group's width, then the panel's, and overrides both with the
        /// scrollable's width when it is known; client sizes win over control widths. Example:
        /// scroll width 400, content padding 12, section 12 and list 6 give 370. The Max keeps the
        /// content stack's padding from being counted twice when it is also the scrollable's
        /// content. The result never drops below 220.
        /// </summary>
        private int GetAvailableLayoutWidth()
        {
            int width = 0;
            if (_buildingSectionGroup != null)
                width = _buildingSectionGroup.ClientSize.Width > 0 ? _buildingSectionGroup.ClientSize.Width : _buildingSectionGroup.Width;

            if (width <= 0)
                width = ClientSize.Width > 0 ? ClientSize.Width : Width;

            int horizontalPadding = 0;
            if (Content is Scrollable scrollable)
            {
                int scrollWidth = scrollable.ClientSize.Width > 0 ? scrollable.ClientSize.Width : scrollable.Width;
                if (scrollWidth > 0)
                    width = scrollWidth;

                if (scrollable.Content is StackLayout scrollStack)
                    horizontalPadding += scrollStack.Padding.Horizontal;
            }

            if (_contentStack != null)
                horizontalPadding = Math.Max(horizontalPadding, _contentStack.Padding.Horizontal);
            if (_sectionStack != null)
                horizontalPadding += _sectionStack.Padding.Horizontal;
            if (_buildingListStack != null)
                horizontalPadding += _buildingListStack.Padding.Horizontal;

            return Math.Max(220, width - horizontalPadding);
        }

        public int GetCurrentSavedDesignLayoutWidthHint()
        {
            return GetAvailableLayoutWidth();
        }

        /// <summary>
        /// Pushes the current width to every building view in the designer, including those without
        /// a rendered row.
        /// </summary>
        private void UpdateSavedDesignLayoutsForCurrentWidth()
        {
            List<BuildingFacadeView> buildingViews = GarriZoPlugin.Instance?.FacadeDesigner?.BuildingFacadeViews;
            if (buildingViews == null)
                return;

            int width = GetAvailableLayoutWidth();
            for (int i = 0; i < buildingViews.Count; i++)
                buildingViews[i]?.UpdateSavedDesignLayoutWidth(width);
        }

        public void RefreshSavedDesignLayoutWidths()
        {
            UpdateSavedDesignLayoutsForCurrentWidth();
        }

        /// <summary>
        /// Subscribes at most once: the stored delegate marks that hooking has already happened.
        /// </summary>
        private void HookDocumentActionQueueFeedback()
        {
            if (_onDocumentActionQueueChanged != null)
                return;

            _onDocumentActionQueueChanged = OnDocumentActionQueueChanged;
            IDocumentActionQueue queue = GarriZoPlugin.Instance?.DocumentActionQueue;
            if (queue != null)
                queue.Changed += _onDocumentActionQueueChanged;
        }

        private void UnhookDocumentActionQueueFeedback()
        {
            IDocumentActionQueue queue = GarriZoPlugin.Instance?.DocumentActionQueue;
            if (queue != null && _onDocumentActionQueueChanged != null)
                queue.Changed -= _onDocumentActionQueueChanged;
            _onDocumentActionQueueChanged = null;
        }

        /// <summary>
        /// Queue changes can be raised off the UI thread, so the refresh is posted to Eto's UI
        /// thread and skipped if the form has been torn down by then.
        /// </summary>
        private void OnDocumentActionQueueChanged(object sender, EventArgs e)
        {
            Application.Instance?.AsyncInvoke(() =>
            {
                if (!_initializedButtons)
                    return;
                RefreshUnlinkSelectedButtonVisuals();
                RefreshRelinkButtonText();
                UpdateSolveButtonVisuals();
            });
        }

        private static bool IsRunning(DocumentActionUiState state)
        {
            return state == DocumentActionUiState.Running;
        }

        /// <summary>
        /// While an UnlinkSelected job is queued or running the button shows an ellipsis and is
        /// disabled; otherwise it shows the idle glyph and is enabled.
        /// </summary>
        private void RefreshUnlinkSelectedButtonVisuals()
        {
            if (UnlinkSelectedButton == null)
                return;

            if (DocumentActionQueueFeedbackHelpers.TryGetActiveState(
                    FacadeActionRunHelpers.BuildFacadeDesignerActionKey("UnlinkSelected"), out _))
            {
                UnlinkSelectedButton.Text = "…";
                UnlinkSelectedButton.Enabled = false;
                return;
            }

            UnlinkSelectedButton.Text = UnlinkSelectedIdleText;
            UnlinkSelectedButton.Enabled = true;
        }

        /// <summary>
        /// Item bound to both diff dropdowns: ZoneKey is what gets staged, and ToString provides
        /// the text shown, falling back from Label to ZoneKey to an empty string.
        /// </summary>
        private sealed class DiffZoneOption
        {
            public string ZoneKey { get; set; }

            public string Label { get; set; }

            public override string ToString()
            {
                return Label ?? ZoneKey ?? string.Empty;
            }
        }
    }
}
