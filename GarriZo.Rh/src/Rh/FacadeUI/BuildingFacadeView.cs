/*
 * Shows one building's facade as a collapsible section that holds a list of facade zone views, and
 * keeps FacadeZoneViews and Model.FacadeZones in the same order. User actions (visibility, title,
 * add zone, remove building) go through the facade action queue. Each action's key is built from
 * the action name and the model name, so duplicate handling applies per building and per action.
 * Section contents are built on demand by BuildContents, which first creates views for any model
 * zones that lack one. The remove button follows the queue's Changed event until TearDown unhooks
 * it, and a static gate counts overlapping runtime transitions so callers can wait for them to
 * end.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GarriZo.Execution;
using GarriZo.Facade;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using GarriZo.Rh.MassingUI;
using GarriZo.UI;
using GarriZo.Visualization;

namespace GarriZo.Rh.FacadeUI
{
    public class BuildingFacadeView : EntitySectionViewBase<BuildingFacade>
    {
        private static readonly object _expandProfileLogLock = new object();
        /// <summary>
        /// Pixels taken off the width given to UpdateSavedDesignLayoutWidth; for example, 300
        /// becomes 288 for this section and its zone views.
        /// </summary>
        private const int OuterSectionRightInset = 12;

        private Button _addZoneButton;
        private UITooltip _tipMgr = new UITooltip(0.1);  // single instance for add zone button

        /// <summary>
        /// The exact delegate is kept so TearDown can detach it from the button.
        /// </summary>
        private EventHandler<EventArgs> _onAddZoneClick;
        /// <summary>
        /// Non-null from the first HookQueueFeedback call until UnhookQueueFeedback, and used by
        /// HookQueueFeedback to avoid subscribing twice.
        /// </summary>
        private EventHandler _queueFeedbackChangedHandler;

        /// <summary>
        /// Idle text shows while no delete action for this building is queued or running; busy text
        /// replaces it while one is.
        /// </summary>
        private const string RemoveBuildingIdleText = "⊘";
        private const string RemoveBuildingBusyText = "…";

        public SectionType SectionType => SectionType.Facade;
        /// <summary>
        /// Entry i is the view for Model.FacadeZones[i]; MaterializeZoneViewsFromModel depends on
        /// this index match.
        /// </summary>
        public List<FacadeZoneView> FacadeZoneViews { get; private set; } = new List<FacadeZoneView>();

        public BuildingFacadeView(BuildingFacade model)
            : base(model, "FacadeViewBase", () => GarriZoPlugin.Instance.FacadeDesigner?.Conduit)
        {
            Section = CreateSection(
                buildContents: BuildContents,
                removeAction: RemoveAction,
                toggleExpanded: ToggleExpanded,
                toggleVisibility: ToggleVisibility,
                setTitle: SetTitle,
                sectionType: SectionType);
            // Runs after Section is assigned, because the initial refresh reads
            // Section.RemoveButton.
            HookQueueFeedback();
            RefreshIssueIndicatorColor();
        }

        public void TearDown()
        {
            // Returns early when BeginTearDown reports false, so the cleanup below runs only on a
            // call it accepts.
            if (!BeginTearDown())
                return;

            // The queue subscription is dropped first, so no further remove-button refreshes are
            // posted for this view.
            UnhookQueueFeedback();
            if (_addZoneButton != null && _onAddZoneClick != null)
                _addZoneButton.Click -= _onAddZoneClick;
            _onAddZoneClick = null;

            // Child zone views are torn down before the list is cleared, and the building model is
            // torn down last through TearDownSectionAndModel.
            if (FacadeZoneViews != null)
            {
                for (int i = 0; i < FacadeZoneViews.Count; i++)
                    FacadeZoneViews[i]?.TearDown();
                FacadeZoneViews.Clear();
            }

            _tipMgr?.Dispose();
            _tipMgr = null;
            _addZoneButton = null;
            TearDownSectionAndModel(() => Model?.TearDown());
        }

        public void ToggleExpanded() => ToggleSectionExpanded();

        public void SetVisibility(bool visibility)
        {
            ForgetHelper.Forget(
                FacadeActionRunHelpers.EnqueueFacadeUiMutationAsync(
                    "BuildingFacadeView.SetVisibility",
                    FacadeActionRunHelpers.BuildFacadeBuildingActionKey("SetVisible", Model?.Name),
                    DocumentActionDuplicatePolicy.CoalesceLatest,
                    () =>
                    {
                        // The preview update is passed as a callback to run as part of the
                        // visibility change.
                        SetVisibilityAndRebuild(visibility, () => GarriZoPlugin.Instance.FacadeDesigner.UpdatePreview(true), false);
                        return Task.CompletedTask;
                    }),
                "BuildingFacadeView.SetVisibility");
        }

        private void ToggleVisibility()
        {
            // Uses Allow rather than CoalesceLatest because each queued toggle flips the current
            // state, so every toggle has to run.
            ForgetHelper.Forget(
                FacadeActionRunHelpers.EnqueueFacadeUiMutationAsync(
                    "BuildingFacadeView.ToggleVisibility",
                    FacadeActionRunHelpers.BuildFacadeBuildingActionKey("ToggleVisible", Model?.Name),
                    DocumentActionDuplicatePolicy.Allow,
                    () =>
                    {
                        ToggleVisibilityAndRebuild(() => GarriZoPlugin.Instance.FacadeDesigner.UpdatePreview(true));
                        return Task.CompletedTask;
                    }),
                "BuildingFacadeView.ToggleVisibility");
        }

        public void SetTitle(string title)
        {
            ForgetHelper.Forget(
                FacadeActionRunHelpers.EnqueueFacadeUiMutationAsync(
                    "BuildingFacadeView.SetTitle",
                    FacadeActionRunHelpers.BuildFacadeBuildingActionKey("SetTitle", Model?.Name),
                    DocumentActionDuplicatePolicy.CoalesceLatest,
                    () =>
                    {
                        // The title is applied first and then the plugin state is saved to the
                        // document.
                        ApplySectionTitle(title);
                        GarriZoPlugin.Instance.SaveStateToDocument();
                        return Task.CompletedTask;
                    }),
                "BuildingFacadeView.SetTitle");
        }

        private void BuildContents(StackLayout content)
        {
            if (IsViewTornDown) return;

            var buildContentsSw = Stopwatch.StartNew();
            int modelZones = Model?.FacadeZones?.Count ?? 0;
            int existingViews = FacadeZoneViews?.Count ?? 0;
            LogExpandProfile($"build_contents_start building={Model?.Name ?? "<null>"} modelZones={modelZones} existingViews={existingViews}");

            var materializeSw = Stopwatch.StartNew();
            // Views are created first, so zones that were added to the model without a view (for
            // example through AddFacadeZoneModelOnly) are shown.
            int createdViews = MaterializeZoneViewsFromModel();
            materializeSw.Stop();
            LogExpandProfile($"build_contents_materialize_done building={Model?.Name ?? "<null>"} addedViews={createdViews} totalViews={FacadeZoneViews.Count} ms={materializeSw.ElapsedMilliseconds}");

            for (int i = 0; i < FacadeZoneViews.Count; i++)
            {
                var zv = FacadeZoneViews[i];
                // Zone views with no section or section view are skipped instead of adding an
                // empty item.
                if (zv?.Section?.View != null)
                    content.Items.Add(new StackLayoutItem(zv.Section.View, HorizontalAlignment.Stretch));
            }
            // The button is created once and then reused, so rebuilding the contents does not
            // attach the click handler again.
            EnsureAddZoneButton();
            content.Items.Add(new StackLayoutItem(new Panel
            {
                Padding = new Padding(0, 4, 0, 4),
                Content = ButtonStyleHelpers.CreateLeftAlignedButtonRow(_addZoneButton)
            }, HorizontalAlignment.Stretch));

            buildContentsSw.Stop();
            LogExpandProfile($"build_contents_end building={Model?.Name ?? "<null>"} viewsRendered={FacadeZoneViews.Count} totalMs={buildContentsSw.ElapsedMilliseconds}");
        }

        private void EnsureAddZoneButton()
        {
            if (_addZoneButton != null)
                return;

            _addZoneButton = new Button { Text = ButtonStyleHelpers.GetAddLabel("Facade Zone") }
                .Describe("Creates a new facade zone from a set of selected breps.");

            ButtonStyleHelpers.ApplyEntityAddButtonStyle(_addZoneButton);
            ButtonStyleHelpers.ApplyAddStyle(_addZoneButton);

            TooltipAttachHelpers.AttachDescribedTrees(_tipMgr, _addZoneButton, true);

            _onAddZoneClick = OnAddZoneClick;
            _addZoneButton.Click += _onAddZoneClick;
        }

        private void OnAddZoneClick(object sender, EventArgs e)
        {
            if (IsViewTornDown) return;
            // If the facade UI action cannot begin, the click is ignored.
            if (!FacadeActionRunHelpers.TryBeginFacadeUiAction("BuildingFacadeView.AddFacadeZone", SectionType.Facade))
                return;
            ForgetHelper.Forget(QueueAddFacadeZone(), "BuildingFacadeView.AddFacadeZone");
        }

        /// <summary>
        /// Queued with RejectIfQueuedOrRunning under the building's "AddZone" key, so a second
        /// click does not open a second selection prompt while one is pending. The work runs on the
        /// UI thread: it adds the zone without solving and then awaits SolveFacadeAsync with the
        /// queue token. The result stays null if the token was cancelled before the work began or
        /// if nothing was selected.
        /// </summary>
        public async Task<FacadeZoneView> QueueAddFacadeZone()
        {
            FacadeZoneView zoneView = null;
            await FacadeActionRunHelpers.EnqueueFacadeComputeMutationAsync(
                "BuildingFacadeView.AddFacadeZone",
                FacadeActionRunHelpers.BuildFacadeBuildingActionKey("AddZone", Model?.Name),
                DocumentActionDuplicatePolicy.RejectIfQueuedOrRunning,
                token => FormUiHelpers.InvokeOnUiThreadAsync(async () =>
                {
                    if (token.IsCancellationRequested)
                        return;

                    zoneView = AddFacadeZoneCore(rebuildUi: true, solve: false);
                    if (zoneView != null)
                    {
                        await zoneView.SolveFacadeAsync(true, token).ConfigureAwait(true);
                    }
                }, "BuildingFacadeView.AddFacadeZone.Ui")).ConfigureAwait(false);

            return zoneView;
        }

        /// <summary>
        /// Synchronous variant: prompts for breps and starts SolveFacade right away.
        /// </summary>
        public FacadeZoneView AddFacadeZone(bool rebuildUi = true)
        {
            return AddFacadeZoneCore(rebuildUi, true);
        }

        /// <summary>
        /// Prompts for at least one brep, allowing preselection, then builds a zone and its view
        /// from that selection.
        /// </summary>
        private FacadeZoneView AddFacadeZoneCore(bool rebuildUi, bool solve)
        {
            LogZoneCreationTrace($"add_zone_start building={Model?.Name ?? "<null>"} rebuildUi={rebuildUi} threadId={Thread.CurrentThread.ManagedThreadId}");

            var selectedRefs = GarriZoPlugin.Instance.FacadeActions.CurrentSelectionService.GetObjects(
                "Select one or more closed polysurfaces representing entire floors of your building.",
                ObjectType.Brep,
                minCount: 1,
                maxCount: int.MaxValue,
                allowPreselection: true);

            // Each brep is duplicated, so the zone holds copies rather than the geometry of the
            // document objects; guids stays parallel to breps.
            var breps = selectedRefs
                .Select(o => o.Brep().DuplicateBrep())
                .ToList();

            var guids = selectedRefs
                .Select(o => o.ObjectId)
                .ToList();

            LogZoneCreationTrace($"add_zone_selection_done building={Model?.Name ?? "<null>"} breps={breps.Count} guids={guids.Count}");

            // An empty selection adds nothing and returns null after a console warning.
            if (breps.Count == 0)
            {
                ReleaseConsole.WriteLine("⚠ No valid Breps selected.");
                LogZoneCreationTrace($"add_zone_no_valid_breps building={Model?.Name ?? "<null>"}");
                return null;
            }

            var zone = new FacadeZone(breps, guids, Model);
            var view = new FacadeZoneView(zone, this);
            // The view and the zone are appended together so both lists keep the same index order.
            FacadeZoneViews.Add(view);
            Model.FacadeZones.Add(zone);

            if (rebuildUi && Section != null)
            {
                // The section is marked dirty before Rebuild so that its contents are built again
                // with the new view.
                Section.MarkContentDirty();
                Section.Rebuild();
            }

            // Layout widths are refreshed even when rebuildUi is false, so the new view takes the
            // current width.
            GarriZoPlugin.Instance?.FacadeForm?.RefreshSavedDesignLayoutWidths();

            if (rebuildUi)
            {
                var refresh = GarriZoPlugin.Instance.FacadeForm?.RebuildCallback;
                refresh?.Invoke();
            }

            LogZoneCreationTrace($"add_zone_pre_solve building={Model?.Name ?? "<null>"} zone={zone?.Name ?? "<null>"} zoneId={zone?.Id.ToString() ?? "<null>"}");
            // When solve is false the caller solves the zone itself, as QueueAddFacadeZone does.
            if (solve)
            {
                view.SolveFacade(true);

                LogZoneCreationTrace($"add_zone_dispatched_solve building={Model?.Name ?? "<null>"} zone={zone?.Name ?? "<null>"}");
            }

            return view;
        }

        public FacadeZoneView AddFacadeZone(
            List<Brep> breps,
            List<Guid> guids,
            bool rebuildUi = true,
            int insertIndex = -1)
        {
            var zone = new FacadeZone(breps, guids, Model);
            var view = new FacadeZoneView(zone, this);

            // An index from 0 to Count inserts at that position in both lists. Any other value,
            // such as -1 or 5 when Count is 3, appends instead. No solve is started here.
            if (insertIndex >= 0 && insertIndex <= FacadeZoneViews.Count)
            {
                FacadeZoneViews.Insert(insertIndex, view);
                Model.FacadeZones.Insert(insertIndex, zone);
            }
            else
            {
                FacadeZoneViews.Add(view);
                Model.FacadeZones.Add(zone);
            }

            if (rebuildUi && Section != null)
            {
                Section.MarkContentDirty();
                Section.Rebuild();
            }

            GarriZoPlugin.Instance?.FacadeForm?.RefreshSavedDesignLayoutWidths();

            if (rebuildUi)
            {
                var refresh = GarriZoPlugin.Instance.FacadeForm?.RebuildCallback;
                refresh?.Invoke();
            }

            return view;
        }

        /// <summary>
        /// Same as <see cref="AddFacadeZone(List{Brep}, List{Guid}, bool, int)"/> but does not create view models.
        /// </summary>
        public FacadeZone AddFacadeZoneModelOnly(List<Brep> breps, List<Guid> guids, int insertIndex = -1)
        {
            // No view is created here; the next content build creates one in
            // MaterializeZoneViewsFromModel, which adds views by index to the end of the view
            // list.
            var zone = new FacadeZone(breps, guids, Model);
            if (insertIndex >= 0 && insertIndex <= Model.FacadeZones.Count)
                Model.FacadeZones.Insert(insertIndex, zone);
            else
                Model.FacadeZones.Add(zone);
            return zone;
        }

        private static void LogZoneCreationTrace(string message)
        {
        }

        public FacadeZoneView GetZoneByName(string name)
        {
            // Returns the first view whose model name equals the given name, using ordinal string
            // comparison, or null if none does.
            foreach (var z in FacadeZoneViews)
                if (z?.Model?.Name == name) return z;
            return null;
        }

        private Task RemoveAction()
        {
            // Uses the same "Delete" key that the remove-button feedback watches.
            // RejectIfQueuedOrRunning stops a second removal of the same building from being
            // queued, and the context records the building name.
            return FacadeActionRunHelpers.EnqueueFacadeUiMutationAsync(
                "BuildingFacadeView.RemoveAction",
                GetRemoveActionKey(),
                DocumentActionDuplicatePolicy.RejectIfQueuedOrRunning,
                RemoveActionCore,
                BuildRemoveActionContext());
        }

        private IReadOnlyDictionary<string, object> BuildRemoveActionContext()
        {
            return new Dictionary<string, object>
            {
                ["BuildingName"] = Model?.Name ?? string.Empty
            };
        }

        private Task RemoveActionCore()
        {
            // Hover, delete and highlight overlays are cleared first so the conduit stops drawing
            // anything tied to this building.
            var conduit = GarriZoPlugin.Instance?.FacadeDesigner?.Conduit;
            conduit?.ClearHoverOverlay();
            conduit?.ClearDelete();
            conduit?.ClearHighlight();
            conduit?.ClearResetInputs();
            conduit?.ClearHighlightHidden();

            // The non-null zones are copied before TearDown runs, because the purge and preview
            // steps below still need them.
            var zones = Model?.FacadeZones?.Where(z => z != null).ToList() ?? new List<FacadeZone>();

            GarriZoPlugin.Instance.FacadeDesigner.RemoveBuildingLinkState(Model);
            if (zones.Count > 0)
            {
                EnqueuePurgeForBuilding(zones);
                GarriZoPlugin.Instance.FacadeDesigner.ApplyPreviewDelta(null, zones, false);
            }
            GarriZoPlugin.Instance.FacadeDesigner.BuildingFacadeViews.Remove(this);
            // Building ids are updated after this view has been removed from the designer's list.
            GarriZoPlugin.Instance.FacadeDesigner.UpdateBuildingIds();
            if (Model != null)
                Model.IsVisible = false;
            GarriZoPlugin.Instance.FacadeForm.RemoveBuildingViewFromList(this);
            GarriZoPlugin.Instance.SaveStateToDocument();
            // TearDown runs after the view has been removed from the designer and form lists and
            // the state has been saved.
            TearDown();
            // The flush is started without awaiting its result, so the removal action finishes
            // while the purge prompt proceeds.
            LayerUtils.FlushPendingFacadePurgesWithPromptAsync(
                GarriZoPlugin.Instance?.CurrentDocument,
                "Purging building blocks",
                null,
                true);
            GarriZoPlugin.Instance?.FacadeDesigner?.UpdateText();
            BuildingMassingView.RefreshAllManagedFacadeUpdateButtons();
            return Task.CompletedTask;
        }

        private static void EnqueuePurgeForBuilding(List<FacadeZone> zones)
        {
            var doc = GarriZoPlugin.Instance?.CurrentDocument;
            // With no current document nothing is queued; null zones are skipped.
            if (doc == null || zones == null) return;
            foreach (var z in zones)
            {
                if (z == null) continue;
                LayerUtils.EnqueueFacadePurgeForZone(doc, z);
            }
        }

        /// <summary>
        /// Creates <see cref="FacadeZoneView"/> entries for any <see cref="FacadeZone"/> in the model that
        /// does not yet have a matching view.
        /// </summary>
        /// <returns>Number of newly created zone views.</returns>
        public int MaterializeZoneViewsFromModel()
        {
            if (Model?.FacadeZones == null)
                return 0;

            int created = 0;
            // Creates views for the model zones after the last existing view. For example, with 5
            // zones and 3 views it adds views for indices 3 and 4 and returns 2. If there are more
            // views than zones, nothing is removed and 0 is returned.
            while (FacadeZoneViews.Count < Model.FacadeZones.Count)
            {
                var sw = Stopwatch.StartNew();
                var z = Model.FacadeZones[FacadeZoneViews.Count];
                FacadeZoneViews.Add(new FacadeZoneView(z, this));
                sw.Stop();
                created++;
                LogExpandProfile(
                    $"materialize_zone_view building={Model?.Name ?? "<null>"} zone={z?.Name ?? "<null>"} createdIndex={FacadeZoneViews.Count - 1} ms={sw.ElapsedMilliseconds}");
            }

            return created;
        }

        private static void LogExpandProfile(string message)
        {
        }

        private void HookQueueFeedback()
        {
            if (_queueFeedbackChangedHandler != null)
                return;

            _queueFeedbackChangedHandler = OnQueueFeedbackChanged;
            var queue = GarriZoPlugin.Instance?.DocumentActionQueue;
            if (queue != null)
                queue.Changed += _queueFeedbackChangedHandler;
            // Refreshes once right away so the button matches the queue state before any Changed
            // event arrives.
            RefreshRemoveButtonQueueFeedback();
        }

        private void UnhookQueueFeedback()
        {
            var queue = GarriZoPlugin.Instance?.DocumentActionQueue;
            if (queue != null && _queueFeedbackChangedHandler != null)
                queue.Changed -= _queueFeedbackChangedHandler;
            _queueFeedbackChangedHandler = null;
        }

        private void OnQueueFeedbackChanged(object sender, EventArgs e)
        {
            // The refresh is posted to the Eto UI thread because it changes button text and
            // enabled state.
            Application.Instance?.AsyncInvoke(RefreshRemoveButtonQueueFeedback);
        }

        private void RefreshRemoveButtonQueueFeedback()
        {
            if (IsViewTornDown || Section?.RemoveButton == null)
                return;

            DocumentActionUiState state;
            // While a delete action for this building is active, the button shows the busy text
            // and is disabled.
            if (DocumentActionQueueFeedbackHelpers.TryGetActiveState(GetRemoveActionKey(), out state))
            {
                Section.RemoveButton.Text = RemoveBuildingBusyText;
                Section.RemoveButton.Enabled = false;
                return;
            }

            Section.RemoveButton.Text = RemoveBuildingIdleText;
            Section.RemoveButton.Enabled = true;
        }

        private string GetRemoveActionKey()
        {
            return FacadeActionRunHelpers.BuildFacadeBuildingActionKey("Delete", Model?.Name);
        }

        public void UpdateSavedDesignLayoutWidth(int width)
        {
            // Width is clamped to at least 1; for example, a width of 10 gives 1 rather than -2.
            int usableWidth = Math.Max(1, width - OuterSectionRightInset);

            if (Section?.View != null && usableWidth > 0)
                Section.View.Width = usableWidth;

            if (FacadeZoneViews == null)
                return;

            for (int i = 0; i < FacadeZoneViews.Count; i++)
                FacadeZoneViews[i]?.UpdateSavedDesignLayoutWidth(usableWidth);
        }

        public void RefreshIssueIndicatorColor()
        {
            if (Section?.StatusLabel == null || Model == null)
                return;

            // A link warning on the model turns the status label to the warning colour; Invalidate
            // then repaints it.
            Section.StatusLabel.TextColor = Model.HasLinkWarning
                ? UiTheme.ZoneLinkWarningText
                : UiTheme.PrimaryText;
            Section.StatusLabel.Invalidate();
        }
    }

    /// <summary>
    /// Gate for long-running facade runtime transitions that must not overlap.
    /// </summary>
    internal static class FacadeRuntimeTransitionGate
    {
        /// <summary>
        /// Number of open scopes: Enter increments it and each Scope decrements it once on Dispose.
        /// </summary>
        private static int _activeTransitions;

        public static IDisposable Enter(string reason)
        {
            Interlocked.Increment(ref _activeTransitions);
            return new Scope(reason);
        }

        /// <summary>
        /// Polls every 25 ms and blocks the calling thread. A timeoutMs of zero or less waits with
        /// no limit; otherwise the method returns false once the time has elapsed. Unchecked int
        /// subtraction keeps the elapsed time correct when TickCount wraps.
        /// </summary>
        public static bool WaitUntilIdle(int timeoutMs, string scope)
        {
            int start = Environment.TickCount;
            while (Volatile.Read(ref _activeTransitions) > 0)
            {
                if (timeoutMs > 0 && Environment.TickCount - start >= timeoutMs)
                    return false;

                Thread.Sleep(25);
            }
            return true;
        }

        private sealed class Scope : IDisposable
        {
            private int _disposed;
            private readonly string _reason;
            public Scope(string reason)
            {
                _reason = reason;
            }

            public void Dispose()
            {
                // Exchange makes repeated Dispose calls decrement the counter only once.
                if (Interlocked.Exchange(ref _disposed, 1) != 0)
                    return;
                Interlocked.Decrement(ref _activeTransitions);
            }
        }
    }
}
