/*
 * Drives the panel for one facade zone: a link banner, a saved-design section, and plate, glazing
 * and offset subviews under expanders. Each user action is enqueued on the plugin's document
 * action queue under a per-zone key and a duplicate policy. Queue changes switch the remove and
 * set-inputs buttons to a busy state. A solve builds a snapshot on a background thread, then
 * applies it on the UI thread only if the solve version still matches and any detached-transform
 * drift is confirmed. Setting new inputs first clears the zone preview and deletes its managed
 * objects by tag, name and prior definition index.
 */
using GarriZo.Core.Validation;
using GarriZo.Execution;
using GarriZo.Facade;
using GarriZo.Facade.Operation_Interfaces;
using GarriZo.Facade.StateManagement;
using GarriZo.Facade.Telemetry;
using GarriZo.FacadeUI;
using GarriZo.DetailedMassing.StaticClasses;
using GarriZo.Rh.MassingUI;
using GarriZo.Shared_Elements;
using GarriZo.UI;
using GarriZo.Visualization;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace GarriZo.Rh.FacadeUI
{
    public class FacadeZoneView : EntitySectionViewBase<FacadeZone>
    {
        /// <summary>
        /// The constructor replaces this initial layout with the standard content layout and then
        /// inserts the link banner at its top.
        /// </summary>
        private readonly StackLayout _contentLayout = new StackLayout { Spacing = 10, Padding = 0 };
        /// <summary>
        /// Owns the tooltips for the described link toggle button. TearDown disposes it and sets it
        /// to null.
        /// </summary>
        private UITooltip _tipMgr = new UITooltip(0.1);
        private static readonly object _ctorProfileLogLock = new object();
        /// <summary>
        /// Static, so every zone view shares it. With a count of one, at most one composite style
        /// apply runs at a time across all zones.
        /// </summary>
        private static readonly SemaphoreSlim CompositeApplyLock = new SemaphoreSlim(1, 1);
        private Button _zoneLinkToggleButton;
        /// <summary>
        /// The click, enter and leave handlers are kept in fields so that TearDown can unsubscribe
        /// the exact delegate instances that were attached.
        /// </summary>
        private EventHandler<EventArgs> _zoneLinkToggleHandler;
        private EventHandler<MouseEventArgs> _zoneLinkToggleEnterHandler;
        private EventHandler<MouseEventArgs> _zoneLinkToggleLeaveHandler;
        /// <summary>
        /// HookQueueFeedback subscribes this handler to the document action queue's Changed event.
        /// A non-null value means it is subscribed, which stops a second hook from adding a
        /// duplicate handler.
        /// </summary>
        private EventHandler _queueFeedbackChangedHandler;
        private ErrorBanner _zoneLinkBanner;
        /// <summary>
        /// Each SolveFacadeAsync increments this, and so does TearDown. A solve captures its value
        /// and drops its UI-side apply if the field has moved on, so only the latest solve of a
        /// live view reaches the UI.
        /// </summary>
        private int _solveVersion;
        /// <summary>
        /// Idle and busy texts for the section's remove and set-inputs buttons. The two
        /// queue-feedback refresh methods switch between them.
        /// </summary>
        private const string RemoveZoneIdleText = "⊘";
        private const string RemoveZoneBusyText = "…";
        private const string SetInputsIdleText = "✎";
        private const string SetInputsBusyText = "…";
        /// <summary>
        /// Only definitions whose names start with this prefix, compared case-insensitively, are
        /// tracked in the per-solve catalog diagnostics.
        /// </summary>
        private const string FacadeDefinitionPrefix = "GarriZo_Facade_";
        /// <summary>
        /// Ids of the Brep and block instance objects present just before a set-inputs solve.
        /// CaptureSetInputsSolveBaseline sets it together with the zone key and id below.
        /// TryLogSetInputsPostSolveObjectDiff consumes and resets it once. A zone id of -1 means
        /// there is no baseline.
        /// </summary>
        private HashSet<Guid> _setInputsBaselineObjectIds;
        private string _setInputsBaselineZoneKey;
        private int _setInputsBaselineZoneId = -1;
        public BuildingFacadeView BuildingView { get; set; }
        /// <summary>
        /// Yields the non-null subviews in a fixed order: plate, glazing, offset. Once TearDown has
        /// set them to null it yields nothing, so callers that iterate it skip a torn-down view.
        /// </summary>
        public IEnumerable<FacadeZoneSubview> FacadeZoneSubviews
        {
            get
            {
                if (PlateSubview != null) yield return PlateSubview;
                if (GlazingSubview != null) yield return GlazingSubview;
                if (OffsetSubview != null) yield return OffsetSubview;
            }
        }
        public FacadeZoneSubview PlateSubview { get; set; }
        public FacadeZoneSubview GlazingSubview { get; set; }
        public FacadeZoneSubview OffsetSubview { get; set; }
        public Expander SavedDesignExpander { get; set; }
        public Expander ManualControlsExpander { get; set; }
        private SavedDesignSection SavedDesignSection { get; set; }

        /// <summary>
        /// Builds the parts in dependency order. The subviews come before the stack that holds
        /// their views, the stack and saved-design expander before the content layout, and the link
        /// button before CreateSection so it can be passed as an extra header control. The conduit
        /// is passed to the base as a lambda, so it is resolved on each use and is null while no
        /// designer exists. Each phase is timed for LogCtorProfile.
        /// </summary>
        public FacadeZoneView(FacadeZone model, BuildingFacadeView buildingView)
            : base(model, "FacadeViewBase", () => GarriZoPlugin.Instance.FacadeDesigner?.Conduit)
        {
            var ctorTotal = Stopwatch.StartNew();
            BuildingView = buildingView;
            LogCtorProfile(
                $"zone_ctor_start building={BuildingView?.Model?.Name ?? "<null>"} zone={Model?.Name ?? "<null>"}");

            var phaseStopwatch = Stopwatch.StartNew();
            SavedDesignSection = new SavedDesignSection(SectionType.Mass, ApplyCompositeFacade);
            phaseStopwatch.Stop();
            LogCtorProfile($"zone_ctor_saved_design_section ms={phaseStopwatch.ElapsedMilliseconds} zone={Model?.Name ?? "<null>"}");

            // The width hint comes from the open facade form. A missing form, or a hint of zero or
            // less, leaves the section at its default width.
            var savedDesignLayoutWidthHint = GarriZoPlugin.Instance?.FacadeForm?.GetCurrentSavedDesignLayoutWidthHint();
            if ((savedDesignLayoutWidthHint ?? 0) > 0)
                SavedDesignSection.SetLayoutWidthHint(savedDesignLayoutWidthHint.GetValueOrDefault());

            phaseStopwatch.Restart();
            SavedDesignExpander = SectionContentLayoutHelpers.CreateSavedDesignExpander(
                SavedDesignSection,
                expanded: false);
            phaseStopwatch.Stop();
            LogCtorProfile($"zone_ctor_saved_design_expander ms={phaseStopwatch.ElapsedMilliseconds} zone={Model?.Name ?? "<null>"}");

            phaseStopwatch.Restart();
            PlateSubview = new FacadeZoneSubview(Model, this, SectionType.Plate);
            phaseStopwatch.Stop();
            LogCtorProfile($"zone_ctor_subview_plate ms={phaseStopwatch.ElapsedMilliseconds} zone={Model?.Name ?? "<null>"}");

            phaseStopwatch.Restart();
            GlazingSubview = new FacadeZoneSubview(Model, this, SectionType.Glazing);
            phaseStopwatch.Stop();
            LogCtorProfile($"zone_ctor_subview_glazing ms={phaseStopwatch.ElapsedMilliseconds} zone={Model?.Name ?? "<null>"}");

            phaseStopwatch.Restart();
            OffsetSubview = new FacadeZoneSubview(Model, this, SectionType.Offset);
            phaseStopwatch.Stop();
            LogCtorProfile($"zone_ctor_subview_offset ms={phaseStopwatch.ElapsedMilliseconds} zone={Model?.Name ?? "<null>"}");

            phaseStopwatch.Restart();
            _zoneLinkToggleButton = new Button().Describe("Unlinks managed block instances in this zone, or relinks queued changes for this zone.");
            _zoneLinkToggleButton.ApplyIconButtonStyle(38, 25, 11f);
            _zoneLinkToggleHandler = OnZoneLinkToggleClick;
            _zoneLinkToggleEnterHandler = OnZoneLinkToggleMouseEnter;
            _zoneLinkToggleLeaveHandler = OnZoneLinkToggleMouseLeave;
            _zoneLinkToggleButton.Click += _zoneLinkToggleHandler;
            _zoneLinkToggleButton.MouseEnter += _zoneLinkToggleEnterHandler;
            _zoneLinkToggleButton.MouseLeave += _zoneLinkToggleLeaveHandler;
            TooltipAttachHelpers.AttachDescribedTrees(_tipMgr, _zoneLinkToggleButton);
            _zoneLinkBanner = new ErrorBanner(null, UiTheme.ZoneLinkWarningText, false, true);
            // This runs before CreateSection, so Section is still null here. UpdateZoneLinkBanner
            // skips the status label in that case but still sets the model's link warning and the
            // banner.
            RefreshLinkToggleButton();
            phaseStopwatch.Stop();
            LogCtorProfile($"zone_ctor_link_ui ms={phaseStopwatch.ElapsedMilliseconds} zone={Model?.Name ?? "<null>"}");

            phaseStopwatch.Restart();
            var operationStack = new StackLayout
            {
                Orientation = Orientation.Vertical,
                Spacing = 10,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Items =
                {
                    PlateSubview.Section.View,
                    GlazingSubview.Section.View,
                    OffsetSubview.Section.View,
                }
            };
            ManualControlsExpander = SectionContentLayoutHelpers.CreateOperationStackExpander(
                operationStack,
                expanded: false);

            _contentLayout = SectionContentLayoutHelpers.CreateStandardContentLayout(
                SavedDesignExpander,
                ManualControlsExpander);
            // Inserted at index 0 so the link warning banner appears above both expanders.
            _contentLayout.Items.Insert(0, _zoneLinkBanner);
            phaseStopwatch.Stop();
            LogCtorProfile($"zone_ctor_layout ms={phaseStopwatch.ElapsedMilliseconds} zone={Model?.Name ?? "<null>"}");

            phaseStopwatch.Restart();
            // CreateSection wires the header callbacks: content, remove, expand, visibility, title
            // and set-inputs, plus highlight and unhighlight for the set-inputs hover. The link
            // toggle is passed in as an extra header control.
            Section = CreateSection(
                BuildContent,
                RemoveAction,
                ToggleExpanded,
                ToggleVisibility,
                SetTitle,
                SectionType.Mass,
                SetNewInputs,
                HighlightSetInputs,
                UnHighlightSetInputs,
                extraHeaderControls: new[] { _zoneLinkToggleButton });
            phaseStopwatch.Stop();
            LogCtorProfile($"zone_ctor_create_section ms={phaseStopwatch.ElapsedMilliseconds} zone={Model?.Name ?? "<null>"}");
            // Hooked last because RefreshQueueFeedback reads Section's remove and set-inputs
            // buttons, which exist only after CreateSection.
            HookQueueFeedback();
            ctorTotal.Stop();
            LogCtorProfile(
                $"zone_ctor_end building={BuildingView?.Model?.Name ?? "<null>"} zone={Model?.Name ?? "<null>"} totalMs={ctorTotal.ElapsedMilliseconds}");
        }

        private static void LogCtorProfile(string message)
        {
            // Debug file logging disabled.
        }

        /// <summary>
        /// Stops at once when BeginTearDown returns false. Incrementing the solve version makes any
        /// in-flight solve discard its UI-side apply. Queue feedback is unhooked before the buttons
        /// and subviews are released. The model is torn down last, through TearDownSectionAndModel.
        /// </summary>
        public void TearDown()
        {
            if (!BeginTearDown()) return;
            Interlocked.Increment(ref _solveVersion);
            UnhookQueueFeedback();
            if (_zoneLinkToggleButton != null && _zoneLinkToggleHandler != null)
                _zoneLinkToggleButton.Click -= _zoneLinkToggleHandler;
            if (_zoneLinkToggleButton != null && _zoneLinkToggleEnterHandler != null)
                _zoneLinkToggleButton.MouseEnter -= _zoneLinkToggleEnterHandler;
            if (_zoneLinkToggleButton != null && _zoneLinkToggleLeaveHandler != null)
                _zoneLinkToggleButton.MouseLeave -= _zoneLinkToggleLeaveHandler;
            _zoneLinkBanner?.TearDown();
            _zoneLinkBanner = null;
            _zoneLinkToggleButton = null;
            _zoneLinkToggleHandler = null;
            _zoneLinkToggleEnterHandler = null;
            _zoneLinkToggleLeaveHandler = null;
            // Subviews and the saved-design section are torn down before their references are set
            // to null.
            PlateSubview?.TearDown();
            GlazingSubview?.TearDown();
            OffsetSubview?.TearDown();
            SavedDesignSection?.TearDown();
            PlateSubview = null;
            GlazingSubview = null;
            OffsetSubview = null;
            SavedDesignSection = null;
            Section = null;
            _tipMgr?.Dispose();
            _tipMgr = null;
            // The content is released while the expander properties are still set, because the
            // helper receives them. They are set to null afterwards.
            SectionContentLayoutHelpers.TearDownSectionContent(
                _contentLayout,
                SavedDesignExpander,
                ManualControlsExpander);
            SavedDesignExpander = null;
            ManualControlsExpander = null;
            BuildingView = null;
            TearDownSectionAndModel(() => Model?.TearDown());
        }

        /// <summary>
        /// Fills the section body by adding the one prebuilt content layout, stretched to the
        /// section's width.
        /// </summary>
        private void BuildContent(StackLayout content)
        {
            content.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            content.Items.Add(_contentLayout);
        }

        public void ToggleExpanded()
        {
            ToggleSectionExpanded();
        }

        public void SetExpanded(bool expanded)
        {
            SetSectionExpanded(expanded);
        }

        public void ToggleSavedDesignsExpanded()
        {
            SectionContentLayoutHelpers.ToggleExpanderAndRebuild(SavedDesignExpander, Section);
        }

        /// <summary>
        /// Passes a new saved-design width hint to this zone's own saved-design section and to each
        /// subview. Any part that is already torn down is skipped.
        /// </summary>
        public void UpdateSavedDesignLayoutWidth(int width)
        {
            SavedDesignSection?.SetLayoutWidthHint(width);
            PlateSubview?.UpdateSavedDesignLayoutWidth(width);
            GlazingSubview?.UpdateSavedDesignLayoutWidth(width);
            OffsetSubview?.UpdateSavedDesignLayoutWidth(width);
        }

        public void ToggleManualControlsExpanded()
        {
            SectionContentLayoutHelpers.ToggleExpanderAndRebuild(ManualControlsExpander, Section);
        }

        /// <summary>
        /// Clears the operations directly on the calling thread, without the action queue. Each
        /// subview clears with solve set to false, so that when a solve is asked for the zone
        /// solves once after all three instead of three times.
        /// </summary>
        public void ClearAllOps(bool solve)
        {
            PlateSubview?.CompositeOperationView?.ClearOps(false);
            GlazingSubview?.CompositeOperationView?.ClearOps(false);
            OffsetSubview?.CompositeOperationView?.ClearOps(false);
            if (solve) SolveFacade(true);
        }

        /// <summary>
        /// Queued form of ClearAllOps. The key combines "ClearAllOps" with the zone key, and
        /// RejectIfQueuedOrRunning refuses a second request for the same zone while one is pending.
        /// The solve is awaited inside the action, so the returned task covers it.
        /// </summary>
        public Task QueueClearAllOps(bool solve)
        {
            var zoneKey = FacadeDesignerManagedPreviewHelpers.GetZoneKey(Model);
            return FacadeActionRunHelpers.EnqueueFacadeUiMutationAsync(
                "FacadeZoneView.ClearAllOps",
                FacadeActionRunHelpers.BuildFacadeZoneActionKey("ClearAllOps", zoneKey),
                DocumentActionDuplicatePolicy.RejectIfQueuedOrRunning,
                async () =>
                {
                    PlateSubview?.CompositeOperationView?.ClearOps(false);
                    GlazingSubview?.CompositeOperationView?.ClearOps(false);
                    OffsetSubview?.CompositeOperationView?.ClearOps(false);
                    if (solve)
                        await SolveFacadeAsync(true).ConfigureAwait(true);
                });
        }

        /// <summary>
        /// Every toggle is queued (policy Allow) because each one flips the state; collapsing two
        /// queued toggles into one would change the final visibility. After the flip, the designer
        /// preview is refreshed.
        /// </summary>
        public void ToggleVisibility()
        {
            ForgetHelper.Forget(
                FacadeActionRunHelpers.EnqueueFacadeUiMutationAsync(
                    "FacadeZoneView.ToggleVisibility",
                    FacadeActionRunHelpers.BuildFacadeZoneActionKey("ToggleVisible", FacadeDesignerManagedPreviewHelpers.GetZoneKey(Model)),
                    DocumentActionDuplicatePolicy.Allow,
                    () =>
                    {
                        ToggleVisibilityAndRebuild(() =>
                        {
                            GarriZoPlugin.Instance.FacadeDesigner.UpdatePreview(true);
                        });
                        return Task.CompletedTask;
                    }),
                "FacadeZoneView.ToggleVisibility");
        }

        /// <summary>
        /// Unlike a toggle, the target value here is absolute, so CoalesceLatest keeps only the
        /// newest pending request for the zone.
        /// </summary>
        public void SetVisibility(bool visibility)
        {
            ForgetHelper.Forget(
                FacadeActionRunHelpers.EnqueueFacadeUiMutationAsync(
                    "FacadeZoneView.SetVisibility",
                    FacadeActionRunHelpers.BuildFacadeZoneActionKey("SetVisible", FacadeDesignerManagedPreviewHelpers.GetZoneKey(Model)),
                    DocumentActionDuplicatePolicy.CoalesceLatest,
                    () =>
                    {
                        SetVisibilityAndRebuild(visibility, () =>
                        {
                            GarriZoPlugin.Instance.FacadeDesigner.UpdatePreview(true);
                        });
                        return Task.CompletedTask;
                    }),
                "FacadeZoneView.SetVisibility");
        }

        /// <summary>
        /// The glyph shows the action a click will perform: ↻ to relink when the zone is fully
        /// unlinked, ⊘ to unlink otherwise. A missing designer counts as linked with zero detached
        /// instances.
        /// </summary>
        public void RefreshLinkToggleButton()
        {
            if (_zoneLinkToggleButton == null) return;

            var fullyUnlinked = GarriZoPlugin.Instance?.FacadeDesigner?.IsZoneFullyUnlinked(Model) ?? false;
            var detachedCount = GarriZoPlugin.Instance?.FacadeDesigner?.GetZoneDetachedInstanceCount(Model) ?? 0;
            _zoneLinkToggleButton.Text = fullyUnlinked ? "↻" : "⊘";
            UpdateZoneLinkBanner(fullyUnlinked, detachedCount);
        }

        /// <summary>
        /// The warning shows when the zone is fully unlinked or has any detached instance. For
        /// example, a zone that is not fully unlinked with 3 detached shows "partially unlinked (3
        /// detached)". Full unlinking takes precedence over the count. The model flag, the status
        /// label colour and the building's issue indicator are updated first, even when the banner
        /// is already gone after TearDown.
        /// </summary>
        private void UpdateZoneLinkBanner(bool fullyUnlinked, int detachedCount)
        {
            var showWarning = fullyUnlinked || detachedCount > 0;
            Model.SetLinkWarning(showWarning);
            if (Section?.StatusLabel != null)
                Section.StatusLabel.TextColor = Model.HasLinkWarning ? UiTheme.ZoneLinkWarningText : UiTheme.PrimaryText;
            BuildingView?.RefreshIssueIndicatorColor();

            if (_zoneLinkBanner == null) return;
            if (!showWarning)
            {
                _zoneLinkBanner.HideErrorBanner();
                return;
            }

            if (fullyUnlinked)
            {
                _zoneLinkBanner.ShowMessage(
                    "Zone is fully unlinked from managed preview.",
                    "Managed preview for this zone is held until you click 'Relink Zone'.");
                return;
            }

            _zoneLinkBanner.ShowMessage(
                $"Zone is partially unlinked ({detachedCount} detached).",
                "Detached edits are preserved on 'Facade Detached'. Click 'Unlink Zone' to release the rest, or use 'Relink Queued' to rebuild detached instances.");
        }

        /// <summary>
        /// Returns without enqueuing when the view is torn down or TryBeginFacadeUiAction refuses
        /// the action. The queued action rejects a second toggle for this zone while one is
        /// pending. Inside the action, relink or unlink is chosen again from the designer's current
        /// state, not from the button glyph.
        /// </summary>
        private void OnZoneLinkToggleClick(object sender, EventArgs e)
        {
            if (IsViewTornDown) return;
            if (!FacadeActionRunHelpers.TryBeginFacadeUiAction("FacadeZoneView.ToggleZoneLink", SectionType.Mass))
                return;
            var zoneKey = FacadeDesignerManagedPreviewHelpers.GetZoneKey(Model);
            ForgetHelper.Forget(
                FacadeActionRunHelpers.EnqueueFacadeComputeMutationAsync(
                    "FacadeZoneView.ToggleZoneLink",
                    FacadeActionRunHelpers.BuildFacadeZoneActionKey("ToggleLink", zoneKey),
                    DocumentActionDuplicatePolicy.RejectIfQueuedOrRunning,
                    async token =>
                    {
                        if (token.IsCancellationRequested) return;
                        var designer = GarriZoPlugin.Instance?.FacadeDesigner;
                        if (designer == null) return;

                        var changed = false;
                        // Relinking runs synchronously. Unlinking runs in batches of 200 with a
                        // progress line in the command prompt, which is reset to "Command"
                        // afterwards. Either one counts as a change only when at least one
                        // instance was affected.
                        if (designer.IsZoneFullyUnlinked(Model))
                        {
                            changed = designer.RelinkZone(Model) > 0;
                        }
                        else
                        {
                            var unlinked = await designer
                                .UnlinkZoneAsync(
                                    Model,
                                    batchSize: 200,
                                    progress: (done, total) => RhinoApp.SetCommandPrompt(
                                        $"Unlinking zone blocks... {done}/{total}"))
                                .ConfigureAwait(false);
                            changed = unlinked > 0;
                            RhinoApp.SetCommandPrompt("Command");
                        }

                        // The button and banner are refreshed on the UI thread. State is saved to
                        // the document only when something changed.
                        await FormUiHelpers.InvokeOnUiThreadAsync(RefreshLinkToggleButton, "FacadeZoneView.InvokeOnUiThreadAsync").ConfigureAwait(false);
                        if (changed) GarriZoPlugin.Instance.SaveStateToDocument();
                    }),
                "FacadeZoneView.ToggleZoneLink");
        }

        /// <summary>
        /// Previews the click's effect by drawing the zone's managed bounding box, inflated, in the
        /// relink or detach colour. When the designer has no box, or the box is invalid, the
        /// overlay is cleared instead.
        /// </summary>
        private void OnZoneLinkToggleMouseEnter(object sender, MouseEventArgs e)
        {
            var designer = GarriZoPlugin.Instance?.FacadeDesigner;
            if (designer == null || Model == null)
                return;

            var edgeColor = designer.IsZoneFullyUnlinked(Model)
                ? HoverColorPalette.Relink
                : HoverColorPalette.Detach;
            FormUiHelpers.RunFacadeConduitAction("FacadeZoneView.HighlightZoneLinkToggle", conduit =>
            {
                if (conduit == null) return;
                if (!designer.TryGetManagedZoneBoundingBox(Model, out var bounds) || !bounds.IsValid)
                {
                    conduit.ClearHoverOverlay();
                    return;
                }

                conduit.SetHoverBoundingBoxes(
                    new[] { HighlightableViewBase.InflateFacadeHoverBoundingBox(bounds) },
                    edgeColor);
            });
        }

        /// <summary>
        /// Clears the hover overlay that was drawn on mouse enter.
        /// </summary>
        private void OnZoneLinkToggleMouseLeave(object sender, MouseEventArgs e)
        {
            FormUiHelpers.RunFacadeConduitAction("FacadeZoneView.ClearZoneLinkToggleHighlight", conduit =>
            {
                if (conduit == null) return;
                conduit.ClearHoverOverlay();
            });
        }

        /// <summary>
        /// Does nothing while already hooked. The handler field is set even when the queue is
        /// missing, so a later hook also does nothing until UnhookQueueFeedback clears it. The
        /// buttons are refreshed immediately so they match the queue at construction.
        /// </summary>
        private void HookQueueFeedback()
        {
            if (_queueFeedbackChangedHandler != null)
                return;

            _queueFeedbackChangedHandler = OnQueueFeedbackChanged;
            var queue = GarriZoPlugin.Instance?.DocumentActionQueue;
            if (queue != null)
                queue.Changed += _queueFeedbackChangedHandler;
            RefreshQueueFeedback();
        }

        private void UnhookQueueFeedback()
        {
            var queue = GarriZoPlugin.Instance?.DocumentActionQueue;
            if (queue != null && _queueFeedbackChangedHandler != null)
                queue.Changed -= _queueFeedbackChangedHandler;
            _queueFeedbackChangedHandler = null;
        }

        /// <summary>
        /// Posts the refresh asynchronously to the Eto UI thread instead of running it on the
        /// raising thread. The refresh methods recheck teardown when they run.
        /// </summary>
        private void OnQueueFeedbackChanged(object sender, EventArgs e)
        {
            Application.Instance?.AsyncInvoke(RefreshQueueFeedback);
        }

        private void RefreshQueueFeedback()
        {
            RefreshRemoveButtonQueueFeedback();
            RefreshSetInputsButtonQueueFeedback();
        }

        /// <summary>
        /// The remove button shows the busy text and is disabled while an action with the key that
        /// RemoveAction enqueues is queued or running. The state returned by the query is not used.
        /// </summary>
        private void RefreshRemoveButtonQueueFeedback()
        {
            if (IsViewTornDown)
                return;
            if (Section?.RemoveButton == null)
                return;

            if (DocumentActionQueueFeedbackHelpers.TryGetActiveState(
                GetRemoveActionKey(),
                out _))
            {
                Section.RemoveButton.Text = RemoveZoneBusyText;
                Section.RemoveButton.Enabled = false;
            }
            else
            {
                Section.RemoveButton.Text = RemoveZoneIdleText;
                Section.RemoveButton.Enabled = true;
            }
        }

        /// <summary>
        /// Mirrors the remove button, keyed by the same "SetInputs" key that SetNewInputs enqueues
        /// under.
        /// </summary>
        private void RefreshSetInputsButtonQueueFeedback()
        {
            if (IsViewTornDown)
                return;
            if (Section?.SetInputBrepsButton == null)
                return;

            if (DocumentActionQueueFeedbackHelpers.TryGetActiveState(
                GetSetInputsActionKey(),
                out _))
            {
                Section.SetInputBrepsButton.Text = SetInputsBusyText;
                Section.SetInputBrepsButton.Enabled = false;
            }
            else
            {
                Section.SetInputBrepsButton.Text = SetInputsIdleText;
                Section.SetInputBrepsButton.Enabled = true;
            }
        }

        /// <summary>
        /// Must match the key that RemoveAction passes to the queue, or the busy feedback would
        /// never see the pending remove.
        /// </summary>
        private string GetRemoveActionKey()
        {
            return FacadeActionRunHelpers.BuildFacadeZoneActionKey(
                "Delete",
                FacadeDesignerManagedPreviewHelpers.GetZoneKey(Model));
        }

        private string GetSetInputsActionKey()
        {
            return FacadeActionRunHelpers.BuildFacadeZoneActionKey(
                "SetInputs",
                FacadeDesignerManagedPreviewHelpers.GetZoneKey(Model));
        }

        /// <summary>
        /// Fire-and-forget solve. Because of the per-zone "Solve" key and CoalesceLatest, requests
        /// made while one is pending collapse into the newest.
        /// </summary>
        public void SolveFacade(bool updateVis)
        {
            LogZoneSolveTrace(string.Format(
                "solve_start zone={0} zoneId={1} updateVis={2} threadId={3}",
                Model?.Name ?? "<null>",
                Model?.Id.ToString() ?? "<null>",
                updateVis,
                Thread.CurrentThread.ManagedThreadId));
            ForgetHelper.Forget(
                FacadeActionRunHelpers.EnqueueFacadeComputeMutationAsync(
                    "FacadeZone.RebuildFacade",
                    FacadeActionRunHelpers.BuildFacadeZoneActionKey("Solve", FacadeDesignerManagedPreviewHelpers.GetZoneKey(Model)),
                    DocumentActionDuplicatePolicy.CoalesceLatest,
                    token => SolveFacadeAsync(updateVis, token)),
                "RebuildFacade");
        }

        private static void LogZoneSolveTrace(string message)
        {
            // Debug file logging disabled.
        }
        /// <summary>
        /// Runs the compute on a thread-pool thread, then marshals back to the UI thread to apply
        /// the result. It waits up to 30000 ms for the runtime transition gate and returns quietly
        /// on timeout. A busy scope and a purge scope bracket the work, and the purge scope is
        /// always ended in finally. The transform baseline is captured before the compute, so drift
        /// is checked against the pre-solve state.
        /// </summary>
        public async Task SolveFacadeAsync(bool updateVis, CancellationToken token = default)
        {
            if (!FacadeRuntimeTransitionGate.WaitUntilIdle(30000, "FacadeZoneView.SolveFacadeAsync"))
                return;
            // For example, solve A takes version 5, then solve B starts and takes 6. When A's UI
            // callback runs, 5 differs from 6 and A's snapshot is dropped. TearDown's increment
            // has the same effect.
            var solveVersion = Interlocked.Increment(ref _solveVersion);
            if (IsViewTornDown || token.IsCancellationRequested)
                return;
            var designer = GarriZoPlugin.Instance?.FacadeDesigner;
            var transformBaseline = designer?.CaptureDetachedZoneTransformKeys(new[] { Model });
            // A null designer gives a null resource, which a using statement accepts and does not
            // dispose.
            using (GarriZoPlugin.Instance?.FacadeDesigner?.BeginFacadeBusyScope())
            {
            var solvePurgeScopeId = LayerUtils.BeginFacadeSolvePurgeScope("FacadeZoneView.SolveFacadeAsync");
                try
                {
                    FacadeZoneSolveSnapshot snapshot = null;

                    // ConfigureAwait(false) leaves the continuation on a pool thread, which is why
                    // the apply below goes through RhinoApp.InvokeOnUiThread.
                    await Task.Run(() =>
                    {
                        if (!token.IsCancellationRequested)
                            snapshot = SolveFacadeCompute(token);
                    }, token).ConfigureAwait(false);

                    if (snapshot == null || token.IsCancellationRequested)
                        return;

                    // The completion source carries the UI callback's outcome back to this method.
                    // It resolves false when the result is stale or declined, and true after
                    // applying. If applying throws, a crash report is written and the source
                    // faults.
                    var tcs = new TaskCompletionSource<bool>();
                    var shouldApply = true;
                    RhinoApp.InvokeOnUiThread(() =>
                    {
                        try
                        {
                            // Resolving false here leaves shouldApply true, so a stale or canceled
                            // result does not trigger the restore below.
                            if (IsViewTornDown || token.IsCancellationRequested || solveVersion != _solveVersion)
                            {
                                tcs.TrySetResult(false);
                                return;
                            }

                            // When ConfirmTransformDriftRelink returns false, the snapshot is not
                            // applied. The saved document snapshot is then restored below, unless
                            // the solve was canceled.
                            if (designer != null &&
                                !designer.ConfirmTransformDriftRelink(
                                    new[] { Model },
                                    transformBaseline,
                                    "Facade change requires relink"))
                            {
                                shouldApply = false;
                                tcs.TrySetResult(false);
                                return;
                            }

                            ApplySolveResults(snapshot, updateVis);
                            tcs.TrySetResult(true);
                        }
                        catch (Exception ex)
                        {
                            GarriZo.Execution.CrashReporter.TryWriteReport(
                                "FacadeZoneView.SolveFacadeAsync.ApplySolveResults",
                                ex,
                                ActionRunOptionPresets.EtoUi());
                            tcs.TrySetException(ex);
                        }
                    });

                    // Awaiting the source rethrows any apply exception to this method's caller.
                    await tcs.Task.ConfigureAwait(false);
                    if (!shouldApply && !token.IsCancellationRequested)
                    {
                        await GarriZoPlugin.Instance
                            .RestoreSavedDocumentSnapshotAsync(
                                "Canceled facade change due to detached transform drift",
                                token)
                            .ConfigureAwait(false);
                    }
                }
                finally
                {
                    LayerUtils.EndFacadeSolvePurgeScope(
                        solvePurgeScopeId,
                        "FacadeZoneView.SolveFacadeAsync");
                }
            }
        }

        /// <summary>
        /// Must run on the UI thread. Every operation view's banner and issue flag are cleared
        /// first. Then only those snapshot issues whose operation has a view are shown again;
        /// issues for operations without a view are not shown. Each indexed view then refreshes its
        /// delta line, whether or not it has an issue.
        /// </summary>
        public void ApplySolveResults(FacadeZoneSolveSnapshot snapshot, bool updateViz)
        {
            ThreadSeparationGuard.ExpectUi("FacadeZoneView.ApplySolveResults");
            if (IsViewTornDown)
                return;

            var issueTargetsByOp = IndexAndClearOperationIssues();

            for (int i = 0; i < snapshot.Issues.Count; i++)
            {
                var issue = snapshot.Issues[i];
                var op = issue?.Operation;
                FacadeOperationView opView;
                if (op != null && issueTargetsByOp.TryGetValue(op, out opView) && opView != null)
                {
                    opView.ShowOperationError(issue);
                    opView.FacadeOperation.SetHasIssue(true);
                }
            }

            foreach (var pair in issueTargetsByOp)
                pair.Value?.RefreshDeltaLine();

            // A geometry change clears the conduit's cached bounding box. The preview is requested
            // for this zone only, with 50 passed to the designer. The set-inputs object diff runs
            // last.
            if (snapshot.GeometryChanged)
                GarriZoPlugin.Instance.FacadeDesigner.Conduit.CachedBoundingBox = null;

            RefreshLinkToggleButton();

            if (updateViz)
                GarriZoPlugin.Instance.FacadeDesigner.RequestUpdatePreviewForZone(Model, 50);
            TryLogSetInputsPostSolveObjectDiff();
        }

        /// <summary>
        /// Compares the Brep and block instance ids now in the document with the baseline taken
        /// before a set-inputs solve. It collects up to 80 new ids and describes each by layer,
        /// definition, name and zone tags. It returns at once when there is no baseline, as for an
        /// ordinary solve. The finally block clears the baseline, so each capture is compared only
        /// once. Errors go to LogZoneSolveTrace.
        /// </summary>
        private void TryLogSetInputsPostSolveObjectDiff()
        {
            try
            {
                if (_setInputsBaselineObjectIds == null || _setInputsBaselineObjectIds.Count == 0)
                    return;

                var doc = GarriZoPlugin.Instance?.CurrentDocument;
                if (doc == null)
                    return;

                var currentIds = new HashSet<Guid>();
                foreach (var obj in doc.Objects.GetObjectList(ObjectType.Brep | ObjectType.InstanceReference))
                {
                    if (obj?.Id != Guid.Empty)
                        currentIds.Add(obj.Id);
                }

                var createdIds = currentIds
                    .Where(id => !_setInputsBaselineObjectIds.Contains(id))
                    .Take(80)
                    .ToList();
                _ = _setInputsBaselineObjectIds.Count(id => !currentIds.Contains(id));

                var createdSample = new List<string>();
                foreach (var id in createdIds)
                {
                    var rhinoObject = doc.Objects.FindId(id);
                    if (rhinoObject == null)
                        continue;

                    var zoneTag = LayerUtils.GetAttributeTag(
                        rhinoObject.Attributes,
                        "GarriZo_FacadeZoneKey") ?? string.Empty;
                    var ownerZoneTag = LayerUtils.GetAttributeTag(
                        rhinoObject.Attributes,
                        "garrizo.facade.owner.zone_key") ?? string.Empty;
                    var ownerZoneIdTag = LayerUtils.GetAttributeTag(
                        rhinoObject.Attributes,
                        "garrizo.facade.owner.zone_id") ?? string.Empty;
                    var layerFullPath = "<invalid>";
                    var layerIndex = rhinoObject.Attributes?.LayerIndex ?? -1;
                    // The layer index is bounds-checked, so an object whose layer index is out of
                    // range reads "<invalid>".
                    if (layerIndex >= 0 && layerIndex < doc.Layers.Count)
                        layerFullPath = doc.Layers[layerIndex]?.FullPath ?? "<null>";
                    var defName = (rhinoObject as InstanceObject)?.InstanceDefinition?.Name ?? string.Empty;
                    createdSample.Add(
                        $"id={id} type={rhinoObject.ObjectType} layer='{layerFullPath}' def='{defName}' name='{rhinoObject.Name ?? string.Empty}' pz='{zoneTag}' oz='{ownerZoneTag}' oid='{ownerZoneIdTag}'");
                }
            }
            catch (Exception ex)
            {
                LogZoneSolveTrace(
                    $"set_inputs_post_solve_diff_error zone={Model?.Name ?? "<null>"} ex={ex.GetType().Name}:{ex.Message}");
            }
            finally
            {
                _setInputsBaselineObjectIds = null;
                _setInputsBaselineZoneKey = null;
                _setInputsBaselineZoneId = -1;
            }
        }

        /// <summary>
        /// Builds the operation-to-view map that routes solve issues, and resets each view's issue
        /// state on the way. Views with no operation are skipped. If two views share an operation,
        /// the later one in subview order wins. A torn-down view gives an empty map.
        /// </summary>
        private Dictionary<FacadeOperation, FacadeOperationView> IndexAndClearOperationIssues()
        {
            var issueTargetsByOp = new Dictionary<FacadeOperation, FacadeOperationView>();
            if (IsViewTornDown)
                return issueTargetsByOp;
            foreach (var subview in FacadeZoneSubviews)
            {
                if (subview?.CompositeOperationView?.OperationViews == null)
                {
                    continue;
                }

                foreach (var opView in subview.CompositeOperationView.OperationViews)
                {
                    if (opView?.FacadeOperation == null)
                    {
                        continue;
                    }

                    opView.ErrorBanner.HideErrorBanner();
                    opView.FacadeOperation.SetHasIssue(false);
                    issueTargetsByOp[opView.FacadeOperation] = opView;
                }
            }

            return issueTargetsByOp;
        }

        
        /// <summary>
        /// View-bound compute that stops early once the view is torn down.
        /// SolveFacadeComputeModelOnly runs the same pipeline for a zone with no view, and its
        /// check never reports torn down.
        /// </summary>
        public FacadeZoneSolveSnapshot SolveFacadeCompute(CancellationToken token)
        {
            return SolveFacadeComputeCore(Model, token, () => IsViewTornDown);
        }

        public static FacadeZoneSolveSnapshot SolveFacadeComputeModelOnly(FacadeZone zone, CancellationToken token)
        {
            return SolveFacadeComputeCore(zone, token, () => false);
        }

        /// <summary>
        /// Must run off the UI thread. It gathers all operations, wires optional and then required
        /// dependencies, applies each composite operation in order, and then collects issues,
        /// recording per-step timings and diagnostics in the snapshot. A trace scope is pushed only
        /// when no trace is active, and it is disposed in finally. Early exits for teardown,
        /// cancellation, no input or no operations return a partial snapshot.
        /// </summary>
        private static FacadeZoneSolveSnapshot SolveFacadeComputeCore(
            FacadeZone zone,
            CancellationToken token,
            Func<bool> isTornDown)
        {
            ThreadSeparationGuard.ExpectBackground("FacadeZoneView.SolveFacadeComputeCore");
            var solveStopwatch = Stopwatch.StartNew();
            var snapshot = new FacadeZoneSolveSnapshot();
            var zoneKey = BuildZoneKeyForDiagnostics(zone);
            var profile = FacadeColorProfileRuntime.CurrentProfile.ToString().ToLowerInvariant();
            IDisposable ownedTraceScope = null;
            if (string.IsNullOrWhiteSpace(FacadePipelineTrace.CurrentTraceId))
                ownedTraceScope = FacadePipelineTrace.PushTrace(FacadePipelineTrace.CreateTraceId("zone"));
            FacadePipelineTrace.Log("zone_solve_start", ("zone", zoneKey), ("profile", profile));
            snapshot.SolveDiagnostics.Add(
                $"[GarriZo][FacadeSolveDiag][ZoneStart] zone={zoneKey} profile={profile}");
            try
            {
            if (isTornDown?.Invoke() == true)
                return snapshot;
            if (token.IsCancellationRequested)
                return snapshot;

            // With no input Breps, it returns with zero counts and applies no operations.
            if (zone?.InputBreps == null || zone.InputBreps.Count == 0)
            {
                snapshot.InputBrepCount = 0;
                snapshot.TotalSolveMs = solveStopwatch.ElapsedMilliseconds;
                FacadePipelineTrace.Log("zone_solve_empty_input_fast_exit", ("zone", zoneKey));
                return snapshot;
            }

            snapshot.InputBrepCount = zone.InputBreps.Count;
            var getAllOpsStopwatch = Stopwatch.StartNew();
            var operations = zone.GetAllOperations();
            getAllOpsStopwatch.Stop();
            snapshot.GetAllOpsMs = getAllOpsStopwatch.ElapsedMilliseconds;
            snapshot.OperationCount = operations.Count;
            FacadePipelineTrace.Log(
                "zone_solve_get_all_ops_done",
                ("zone", zoneKey),
                ("ms", snapshot.GetAllOpsMs),
                ("opCount", snapshot.OperationCount));

            // With no operations, no composite is applied. Each composite's input list is only set
            // to the zone's input Brep references, and GeometryChanged stays false.
            if (operations.Count == 0)
            {
                snapshot.FastPathNoOperations = true;
                var syncFastPathStopwatch = Stopwatch.StartNew();
                for (int i = 0; i < zone.CompositeOperations.Count; i++)
                {
                    var compositeOp = zone.CompositeOperations[i];
                    if (compositeOp == null)
                    {
                        continue;
                    }

                    compositeOp.InputBreps.Clear();
                    if (zone.InputBreps != null)
                        compositeOp.InputBreps.AddRange(zone.InputBreps);
                }

                syncFastPathStopwatch.Stop();
                snapshot.FastPathSyncMs = syncFastPathStopwatch.ElapsedMilliseconds;
                solveStopwatch.Stop();
                snapshot.TotalSolveMs = solveStopwatch.ElapsedMilliseconds;
                FacadePipelineTrace.Log(
                    "zone_solve_no_ops_fast_path_done",
                    ("zone", zoneKey),
                    ("syncMs", snapshot.FastPathSyncMs),
                    ("totalMs", snapshot.TotalSolveMs));
                return snapshot;
            }

            var wireOptionalStopwatch = Stopwatch.StartNew();
            var optionalWireIssues = zone.WireOptionalDependencies(operations);
            wireOptionalStopwatch.Stop();
            snapshot.WireOptionalMs = wireOptionalStopwatch.ElapsedMilliseconds;
            FacadePipelineTrace.Log(
                "zone_solve_wire_optional_done",
                ("zone", zoneKey),
                ("ms", snapshot.WireOptionalMs),
                ("issues", optionalWireIssues?.Count ?? 0));

            var requiredWireStopwatch = Stopwatch.StartNew();
            var requiredWireIssues = zone.WireDependencies(operations);
            requiredWireStopwatch.Stop();
            snapshot.WireRequiredMs = requiredWireStopwatch.ElapsedMilliseconds;
            FacadePipelineTrace.Log(
                "zone_solve_wire_required_done",
                ("zone", zoneKey),
                ("ms", snapshot.WireRequiredMs),
                ("issues", requiredWireIssues?.Count ?? 0));

            var applyStopwatch = Stopwatch.StartNew();
            // Falls back to Rhino's active document when the plugin has none. The catalogs taken
            // before and after the loop give the zone-level definition diff in the end
            // diagnostics.
            var doc = GarriZoPlugin.Instance?.CurrentDocument ?? RhinoDoc.ActiveDoc;
            var catalogBefore = CaptureFacadeDefinitionCatalog(doc);
            // Break-link events are suppressed for the whole loop, including an early return on
            // cancellation.
            using (GarriZoPlugin.Instance.FacadeDesigner.SuppressBreakLinkEvents())
            {
                for (int i = 0; i < zone.CompositeOperations.Count; i++)
                {
                    var compOp = zone.CompositeOperations[i];
                    // Cancellation is checked between composites. A canceled solve can therefore
                    // leave earlier composites applied, and it returns without issues.
                    if (token.IsCancellationRequested)
                        return snapshot;

                    var compBefore = CaptureFacadeDefinitionCatalog(doc);
                    var perOpStopwatch = Stopwatch.StartNew();
                    var changed = false;
                    // In scripted mode, Apply is marshalled to the UI thread and this background
                    // thread blocks on the event until it finishes. Any exception from Apply is
                    // captured there and thrown again here. Otherwise, Apply runs directly on this
                    // background thread.
                    if (GarriZoPlugin.Instance?.IsInScriptedMode == true)
                    {
                        Exception applyError = null;
                        var done = new ManualResetEventSlim(false);
                        RhinoApp.InvokeOnUiThread(() =>
                        {
                            try
                            {
                                changed = compOp.Apply(zone);
                            }
                            catch (Exception ex)
                            {
                                applyError = ex;
                            }
                            finally
                            {
                                done.Set();
                            }
                        });
                        done.Wait();
                        if (applyError != null)
                            throw applyError;
                    }
                    else
                    {
                        changed = compOp.Apply(zone);
                    }

                    // Any composite that reports a change marks the whole snapshot as
                    // geometry-changed.
                    if (changed)
                    {
                        snapshot.GeometryChanged = true;
                    }

                    perOpStopwatch.Stop();
                    var compAfter = CaptureFacadeDefinitionCatalog(doc);
                    // The same diff function, called in both orders, gives additions and removals.
                    // For example, before {A, B} and after {B, C} give added [C] and removed [A].
                    var compAdded = ComputeAddedFacadeDefinitions(compBefore, compAfter);
                    var compRemoved = ComputeAddedFacadeDefinitions(compAfter, compBefore);
                    var compTag = Convert.ToString(compOp?.Tag, CultureInfo.InvariantCulture);
                    if (string.IsNullOrWhiteSpace(compTag))
                        compTag = "<none>";
                    snapshot.SolveDiagnostics.Add(
                        $"[GarriZo][FacadeSolveDiag][ZoneStep] zone={zoneKey} profile={profile} compIndex={i.ToString(CultureInfo.InvariantCulture)} compTag={compTag} compName={(compOp as GarriZoBase)?.Name ?? "<null>"} facadeBefore={compBefore.FacadeDefinitionsById.Count.ToString(CultureInfo.InvariantCulture)} facadeAfter={compAfter.FacadeDefinitionsById.Count.ToString(CultureInfo.InvariantCulture)} added={compAdded.Count.ToString(CultureInfo.InvariantCulture)} removed={compRemoved.Count.ToString(CultureInfo.InvariantCulture)} addedSample={FormatDefinitionSample(compAdded)} removedSample={FormatDefinitionSample(compRemoved)}");
                    FacadePipelineTrace.Log(
                        "zone_solve_composite_done",
                        ("zone", zoneKey),
                        ("compIndex", i),
                        ("compName", (compOp as GarriZoBase)?.Name ?? "<null>"),
                        ("compTag", compTag),
                        ("ms", perOpStopwatch.ElapsedMilliseconds),
                        ("addedDefs", compAdded.Count),
                        ("removedDefs", compRemoved.Count));
                }
            }
            var catalogAfter = CaptureFacadeDefinitionCatalog(doc);
            applyStopwatch.Stop();
            snapshot.ApplyMs = applyStopwatch.ElapsedMilliseconds;
            FacadePipelineTrace.Log(
                "zone_solve_apply_done",
                ("zone", zoneKey),
                ("ms", snapshot.ApplyMs),
                ("geometryChanged", snapshot.GeometryChanged));

            // Required-wiring issues take precedence: optional-wiring issues are reported only
            // when there are no required ones. Issues from the operations themselves are added in
            // either case.
            if (requiredWireIssues.Count > 0)
                snapshot.Issues.AddRange(requiredWireIssues);
            else if (optionalWireIssues.Count > 0)
                snapshot.Issues.AddRange(optionalWireIssues);

            var issueScanStopwatch = Stopwatch.StartNew();
            // Each operation flagged HasIssue contributes its LastIssue. One without a stored
            // issue gets a generic UnexpectedException failure that names the operation, so every
            // flagged operation appears.
            for (int i = 0; i < operations.Count; i++)
            {
                var op = operations[i];
                if (op == null || !op.HasIssue)
                    continue;

                if (op.LastIssue != null)
                    snapshot.Issues.Add(op.LastIssue);
                else
                    snapshot.Issues.Add(RebuildResult.Fail(
                        RebuildErrorCode.UnexpectedException,
                        op.Name + " reported an issue.",
                        "",
                        failedStepIndex: null,
                        operation: op));
            }
            issueScanStopwatch.Stop();
            snapshot.IssueScanMs = issueScanStopwatch.ElapsedMilliseconds;
            FacadePipelineTrace.Log(
                "zone_solve_issue_scan_done",
                ("zone", zoneKey),
                ("ms", snapshot.IssueScanMs),
                ("issueCount", snapshot.Issues.Count));

            solveStopwatch.Stop();
            snapshot.TotalSolveMs = solveStopwatch.ElapsedMilliseconds;
            var catalogAdded = ComputeAddedFacadeDefinitions(catalogBefore, catalogAfter);
            var catalogRemoved = ComputeAddedFacadeDefinitions(catalogAfter, catalogBefore);
            snapshot.SolveDiagnostics.Add(
                $"[GarriZo][FacadeSolveDiag][ZoneEnd] zone={zoneKey} profile={profile} inputBreps={snapshot.InputBrepCount.ToString(CultureInfo.InvariantCulture)} ops={snapshot.OperationCount.ToString(CultureInfo.InvariantCulture)} docDefsBefore={catalogBefore.TotalDefinitions.ToString(CultureInfo.InvariantCulture)} docDefsAfter={catalogAfter.TotalDefinitions.ToString(CultureInfo.InvariantCulture)} facadeDefsBefore={catalogBefore.FacadeDefinitionsById.Count.ToString(CultureInfo.InvariantCulture)} facadeDefsAfter={catalogAfter.FacadeDefinitionsById.Count.ToString(CultureInfo.InvariantCulture)} facadeAdded={catalogAdded.Count.ToString(CultureInfo.InvariantCulture)} facadeRemoved={catalogRemoved.Count.ToString(CultureInfo.InvariantCulture)} facadeAddedSample={FormatDefinitionSample(catalogAdded)} facadeRemovedSample={FormatDefinitionSample(catalogRemoved)} totalMs={snapshot.TotalSolveMs.ToString(CultureInfo.InvariantCulture)}");
            FacadePipelineTrace.Log(
                "zone_solve_end",
                ("zone", zoneKey),
                ("totalMs", snapshot.TotalSolveMs),
                ("ops", snapshot.OperationCount),
                ("issues", snapshot.Issues.Count),
                ("facadeAdded", catalogAdded.Count),
                ("facadeRemoved", catalogRemoved.Count));
            WriteSolveDiagnostics(snapshot.SolveDiagnostics);

            return snapshot;
            }
            finally
            {
                ownedTraceScope?.Dispose();
            }
        }

        /// <summary>
        /// For example, building "Tower" with zone id 3 gives "Tower_Zone3". A missing or blank
        /// building name falls back to the zone name, then to "&lt;unknown-zone&gt;".
        /// </summary>
        private static string BuildZoneKeyForDiagnostics(FacadeZone zone)
        {
            var buildingName = zone?.Building?.Name?.Trim();
            if (string.IsNullOrWhiteSpace(buildingName) || zone == null)
                return zone?.Name ?? "<unknown-zone>";
            return $"{buildingName}_Zone{zone.Id.ToString(CultureInfo.InvariantCulture)}";
        }

        /// <summary>
        /// Holds a document-wide definition count plus the facade-prefixed definitions keyed by id,
        /// so definitions are compared by id rather than by name.
        /// </summary>
        private sealed class FacadeDefinitionCatalogSnapshot
        {
            public int TotalDefinitions { get; set; }
            public Dictionary<Guid, string> FacadeDefinitionsById { get; set; } = new Dictionary<Guid, string>();
        }

        /// <summary>
        /// TotalDefinitions counts every valid, undeleted definition, but only names with the
        /// facade prefix are recorded. A missing document or definition table gives an empty
        /// snapshot.
        /// </summary>
        private static FacadeDefinitionCatalogSnapshot CaptureFacadeDefinitionCatalog(RhinoDoc doc)
        {
            var snapshot = new FacadeDefinitionCatalogSnapshot();
            if (doc?.InstanceDefinitions == null)
                return snapshot;

            var definitions = doc.InstanceDefinitions;
            for (int i = 0; i < definitions.Count; i++)
            {
                var definition = definitions[i];
                if (definition == null || !definition.IsValid || definition.IsDeleted)
                    continue;
                snapshot.TotalDefinitions += 1;
                var defName = definition.Name ?? string.Empty;
                if (!defName.StartsWith(FacadeDefinitionPrefix, StringComparison.OrdinalIgnoreCase))
                    continue;
                snapshot.FacadeDefinitionsById[definition.Id] = defName;
            }

            return snapshot;
        }

        /// <summary>
        /// Returns the names of facade definitions in after whose ids are not in before, sorted
        /// case-insensitively. A null before counts as empty. Swapping the arguments yields
        /// removals.
        /// </summary>
        private static List<string> ComputeAddedFacadeDefinitions(
            FacadeDefinitionCatalogSnapshot before,
            FacadeDefinitionCatalogSnapshot after)
        {
            var added = new List<string>();
            if (after?.FacadeDefinitionsById == null || after.FacadeDefinitionsById.Count == 0)
                return added;

            var beforeMap = before?.FacadeDefinitionsById ?? new Dictionary<Guid, string>();
            foreach (var pair in after.FacadeDefinitionsById)
            {
                if (beforeMap.ContainsKey(pair.Key))
                    continue;
                added.Add(pair.Value);
            }

            added.Sort(StringComparer.OrdinalIgnoreCase);
            return added;
        }

        private static string FormatDefinitionSample(List<string> names, int maxItems = 6)
        {
            if (names == null || names.Count == 0)
                return "<none>";
            var take = Math.Min(maxItems, names.Count);
            var sample = names.GetRange(0, take);
            if (names.Count <= maxItems)
                return string.Join(",", sample);
            return string.Join(",", sample) + ",...(+" + (names.Count - maxItems).ToString(CultureInfo.InvariantCulture) + ")";
        }

        private static void WriteSolveDiagnostics(IEnumerable<string> diagnostics)
        {
            // Debug file logging disabled.
        }

        private static string ResolvePerformOpsProfileLogPath()
        {
            // Debug file logging disabled.
            return null;
        }
        /// <summary>
        /// Serializes the zone's style, with a viewport icon captured as base64, into the plugin's
        /// Data\Zone folder as facade.json. It then calls BitmapHelper.RestoreVisibility after the
        /// capture and rebuilds the saved-design section.
        /// </summary>
        public void ExportFacadeZoneStyleToJson()
        {
            var export = GarriZo.Facade.StateManagement.FacadeOperationFactory.FacadeZoneToStyleData(Model);
            export.Icon = JsonExportHelpers.CaptureViewportIconBase64();
            var relativeTargetFolder = @"\Data\Zone";
            var targetFolder = GarriZoPlugin.Instance.Path + relativeTargetFolder;
            JsonExportHelpers.SaveJsonToFile(export, "Export Style", targetFolder, "facade.json");
            BitmapHelper.RestoreVisibility();
            SavedDesignSection.Rebuild();
        }

        /// <summary>
        /// This is the callback given to SavedDesignSection. From a background execution context
        /// the work is marshalled to the UI thread; otherwise it runs in place and resumes on the
        /// captured context.
        /// </summary>
        public async Task ApplyCompositeFacade(string json)
        {
            if (GarriZo.Execution.ActionRunner.IsBackgroundExecutionContext)
            {
                await FormUiHelpers.InvokeOnUiThreadAsync(() => ApplyCompositeFacadeOnUi(json), "FacadeZoneView.ApplyCompositeFacade.UiMarshal").ConfigureAwait(false);
                return;
            }
            await ApplyCompositeFacadeOnUi(json).ConfigureAwait(true);
        }

        /// <summary>
        /// Returns without applying when the JSON is empty or fails to parse; the helper receives
        /// the message for each case. A successful parse applies with both solve and save turned
        /// on.
        /// </summary>
        private async Task ApplyCompositeFacadeOnUi(string json)
        {
            ThreadSeparationGuard.ExpectUi("FacadeZoneView.ApplyCompositeFacade");
            if (!JsonImportHelpers.TryDeserialize(json, out FacadeZoneStyleData imported, emptyMessage: "⚠ Invalid or empty JSON string.", parseErrorPrefix: "⚠ Failed to parse composite: ")) return;
            await ApplyCompositeFacadeData(imported, true, true).ConfigureAwait(true);
        }

        /// <summary>
        /// Queued under the zone's "ApplyStyle" key with CoalesceLatest, so a newer style request
        /// for the zone replaces a pending one. The static lock is awaited before the try, so a
        /// cancellation during the wait throws without releasing a lock that was never taken. Once
        /// the lock is held, finally always releases it.
        /// </summary>
        public async Task ApplyCompositeFacadeData(FacadeZoneStyleData imported, bool solve, bool saveState)
        {
            var zoneKey = FacadeDesignerManagedPreviewHelpers.GetZoneKey(Model);
            await FacadeActionRunHelpers.EnqueueFacadeComputeMutationAsync(
                "FacadeZoneView.ApplyCompositeFacadeData",
                FacadeActionRunHelpers.BuildFacadeZoneActionKey("ApplyStyle", zoneKey),
                DocumentActionDuplicatePolicy.CoalesceLatest,
                async token =>
                {
                    await CompositeApplyLock.WaitAsync(token).ConfigureAwait(false);
                    try
                    {
                        if (token.IsCancellationRequested)
                            return;

                        // The token is checked again after marshalling, because cancellation can
                        // arrive while the call waits for the UI thread.
                        await FormUiHelpers.InvokeOnUiThreadAsync(async () =>
                        {
                            if (token.IsCancellationRequested)
                                return;
                            await ApplyCompositeFacadeDataCore(
                                imported,
                                solve,
                                saveState).ConfigureAwait(true);
                        }, "FacadeZoneView.ApplyCompositeFacadeData.UiMarshal").ConfigureAwait(false);
                    }
                    finally
                    {
                        CompositeApplyLock.Release();
                    }
                }).ConfigureAwait(false);
        }

        /// <summary>
        /// The order of checks matters. A torn-down view or null data returns quietly, while a gate
        /// timeout, an uninitialized view or a missing document throws, so the queued action fails.
        /// The payload records the building and zone indices, the style title, the operation count
        /// and the operations as JSON.
        /// </summary>
        private async Task ApplyCompositeFacadeDataCore(
            FacadeZoneStyleData imported,
            bool solve,
            bool saveState)
        {
            ThreadSeparationGuard.ExpectUi("FacadeZoneView.ApplyCompositeFacadeData");
            if (IsViewTornDown)
                return;
            if (!FacadeRuntimeTransitionGate.WaitUntilIdle(30000, "FacadeZoneView.ApplyCompositeFacadeData"))
                throw new InvalidOperationException("Facade transition gate did not become idle before apply.");
            if (imported is null)
                return;

            if (Model == null || BuildingView == null)
                throw new InvalidOperationException("Facade zone view was not initialized for composite apply.");

            // Either the plugin's current document or Rhino's active document is enough to
            // proceed.
            var hasDocument = GarriZoPlugin.Instance?.CurrentDocument != null || RhinoDoc.ActiveDoc != null;
            if (!hasDocument)
                throw new InvalidOperationException("No active Rhino document available for facade apply.");

            var facadeApplyPayload = new Dictionary<string, object>
            {
                ["ReproScope"] = "ZoneCompositeApply",
                ["CompositeStyleTitle"] = imported?.Title ?? string.Empty,
                ["CompositeOperationCount"] = imported?.Operations?.Count ?? 0,
                ["ApplyCompositeToAllZones"] = true,
            };
            // Each index is -1 when the view is not found in its list or the list is unavailable.
            var buildingIndexValue = GarriZoPlugin.Instance?.FacadeDesigner?.BuildingFacadeViews?.IndexOf(BuildingView);
            var buildingIndex = buildingIndexValue ?? -1;
            var zoneIndexValue = BuildingView?.FacadeZoneViews?.IndexOf(this);
            var zoneIndex = zoneIndexValue ?? -1;
            facadeApplyPayload["BuildingIndex"] = buildingIndex;
            facadeApplyPayload["ZoneIndex"] = zoneIndex;
            facadeApplyPayload["ZoneTitle"] = Model?.Name ?? string.Empty;
            facadeApplyPayload["CompositeOperationsJson"] = SerializeOperationList(imported?.Operations);

            // Each saved operation is routed by its tag to the matching subview; unsupported tags
            // are written to the console and skipped. The subviews apply in sequence, the zone
            // solves once after all of them when solve is set, and state is saved afterwards when
            // saveState is set.
            foreach (var compositeOperation in imported.Operations)
            {
                if (!FacadeCompositeApplyHelpers.TryGetSubview(this, compositeOperation.Tag, out var sectionViewBase))
                {
                    ReleaseConsole.WriteLine("⚠ Unsupported facade section type: " + compositeOperation.Tag.ToString());
                    continue;
                }

                var compositeFacadeOperation = FacadeOperationFactory.OperationFromSaveData(
                    compositeOperation.Tag,
                    compositeOperation.Parameters,
                    GarriZoPlugin.Instance.LayerUtils);

                await sectionViewBase.ApplyComposite(compositeFacadeOperation, solve);
            }

            if (solve)
                await SolveFacadeAsync(true).ConfigureAwait(true);
            if (saveState)
                GarriZoPlugin.Instance.SaveStateToDocument();
        }

        /// <summary>
        /// Projects each operation to its type, tag text and parameters and serializes the list
        /// compactly. Null or empty gives "[]". A serialization error returns a "[serialize-error]"
        /// string instead of throwing, so the payload can still be built.
        /// </summary>
        private static string SerializeOperationList(List<FacadeOperationSaveData> operations)
        {
            try
            {
                if (operations == null || operations.Count == 0) return "[]";
                var lite = operations.Select(op => new
                {
                    Type = op.Type,
                    Tag = op.Tag.ToString(),
                    Parameters = op.Parameters
                });
                return Newtonsoft.Json.JsonConvert.SerializeObject(lite, Newtonsoft.Json.Formatting.None);
            }
            catch (Exception ex)
            {
                return "[serialize-error] " + ex.Message;
            }
        }

        /// <summary>
        /// Queued under the key from GetRemoveActionKey, which also drives the remove button's busy
        /// state, so a second remove for the zone is rejected while one is pending. The context
        /// carries the zone and building names.
        /// </summary>
        public Task RemoveAction()
        {
            return FacadeActionRunHelpers.EnqueueFacadeUiMutationAsync(
                "FacadeZoneView.RemoveAction",
                GetRemoveActionKey(),
                DocumentActionDuplicatePolicy.RejectIfQueuedOrRunning,
                RemoveActionCore,
                context: BuildZoneActionContext());
        }

        private IReadOnlyDictionary<string, object> BuildZoneActionContext()
        {
            return new Dictionary<string, object>
            {
                ["ZoneTitle"] = Model?.Name ?? string.Empty,
                ["BuildingName"] = BuildingView?.Model?.Name ?? string.Empty,
            };
        }

        /// <summary>
        /// Clears every conduit overlay and the zone's link state first. If the building view is no
        /// longer in the designer's list, it stops there and leaves the zone in the building.
        /// Otherwise the zone leaves the model and view lists, and the building recomputes its
        /// issue state and rebuilds. The zone's blocks are queued for purge, its preview is
        /// removed, and state is saved before this view is torn down. The purge flush is started
        /// but not awaited.
        /// </summary>
        private Task RemoveActionCore()
        {
            var conduit = GarriZoPlugin.Instance?.FacadeDesigner?.Conduit;
            conduit?.ClearHoverOverlay();
            conduit?.ClearDelete();
            conduit?.ClearHighlight();
            conduit?.ClearResetInputs();
            conduit?.ClearHighlightHidden();
            var removedZone = Model;
            GarriZoPlugin.Instance.FacadeDesigner.RemoveZoneLinkState(Model);
            if (GarriZoPlugin.Instance.FacadeDesigner.BuildingFacadeViews.IndexOf(BuildingView) == -1)
                return Task.CompletedTask;
            BuildingView.Model.FacadeZones.Remove(Model);
            BuildingView.FacadeZoneViews.Remove(this);
            BuildingView.Model.ComputeHasIssue();
            BuildingView.Section?.UpdateStatusFromModel();
            BuildingView.RefreshIssueIndicatorColor();
            BuildingView.Section.MarkContentDirty();
            BuildingView.Section.Rebuild();
            if (removedZone != null)
            {
                LayerUtils.EnqueueFacadePurgeForZone(GarriZoPlugin.Instance?.CurrentDocument, removedZone);
                GarriZoPlugin.Instance.FacadeDesigner.ApplyPreviewDelta(
                    null,
                    new[] { removedZone },
                    false);
            }
            GarriZoPlugin.Instance.SaveStateToDocument();
            TearDown();
            LayerUtils.FlushPendingFacadePurgesWithPromptAsync(
                        GarriZoPlugin.Instance?.CurrentDocument,
                        "Purging zone blocks");
            GarriZoPlugin.Instance?.FacadeDesigner?.UpdateText();
            BuildingMassingView.RefreshAllManagedFacadeUpdateButtons();
            return Task.CompletedTask;
        }
        
        /// <summary>
        /// Queued as a compute mutation under the "SetInputs" key, which also drives the set-inputs
        /// button's busy state. The whole core is marshalled to the UI thread, where it asks for a
        /// selection.
        /// </summary>
        public Task SetNewInputs()
        {
            var zoneKey = FacadeDesignerManagedPreviewHelpers.GetZoneKey(Model);
            return FacadeActionRunHelpers.EnqueueFacadeComputeMutationAsync(
                "FacadeZoneView.SetNewInputs",
                FacadeActionRunHelpers.BuildFacadeZoneActionKey("SetInputs", zoneKey),
                DocumentActionDuplicatePolicy.RejectIfQueuedOrRunning,
                token => FormUiHelpers.InvokeOnUiThreadAsync(() => SetNewInputsCoreAsync(token), "FacadeZoneView.SetNewInputs.Ui"),
                context: BuildZoneActionContext());
        }

        /// <summary>
        /// Asks for one or more Breps, with no upper limit. Nothing changes if the selection yields
        /// no valid Breps or if the token is canceled first. Otherwise the inputs are replaced, the
        /// old preview and managed objects are cleared, and every composite and operation is marked
        /// for rebuild. The zone then re-solves and saves.
        /// </summary>
        private async Task SetNewInputsCoreAsync(CancellationToken token)
        {
            if (IsViewTornDown || token.IsCancellationRequested)
            {
                return;
            }

            var selectionGatewayContext = GarriZoPlugin.Instance.FacadeActions.CurrentSelectionService.GetObjects(
                "Select one or more closed polysurfaces representing entire floors of your building.",
                ObjectType.Brep,
                1,
                int.MaxValue,
                true,
                false);

            if (!SelectionInputHelpers.TryGetBrepsAndGuids(
                    selectionGatewayContext,
                    out var breps,
                    out var guids))
            {
                ReleaseConsole.WriteLine("⚠ No valid Breps selected.");
                return;
            }

            if (token.IsCancellationRequested)
                return;

            // Clear managed zone preview first so stale geometry from prior input
            // is not left visible if the rebuild fails or cancels.
            var priorDefinitionIndices = CapturePriorZoneDefinitionIndices();
            // Null entries are dropped and the rest duplicated, so the model holds its own copies
            // rather than the selected document objects.
            Model.InputBreps = breps.Where(b => b != null).Select(b => b.DuplicateBrep()).ToList();
            Model.InputBrepGuids = guids;
            Model.RefreshImportedCanonicalBottomContours();
            LogZoneResetDeep(
                $"set_new_inputs_refreshed_imported_contours count={Model.ImportedCanonicalBottomContours?.Count ?? 0} inputBreps={Model.InputBreps?.Count ?? 0}");
            ForceClearZonePreviewStateForInputReset(priorDefinitionIndices);
            // Every composite and each of its operations is flagged as pending rebuild for the
            // next solve.
            for (int i = 0; i < Model.CompositeOperations.Count; i++)
            {
                Model.CompositeOperations[i].SetRebuild(true);
                for (int j = 0; j < Model.CompositeOperations[i].Operations.Count; j++)
                    Model.CompositeOperations[i].Operations[j].isPendingRebuild = true;
            }

            // The baseline is taken after the old objects were deleted, so the post-solve diff
            // lists the objects that the new solve adds.
            CaptureSetInputsSolveBaseline();
            Section.Rebuild();
            await SolveFacadeAsync(true, token).ConfigureAwait(true);
            GarriZoPlugin.Instance.SaveStateToDocument();
        }

        /// <summary>
        /// Records the ids of all Brep and block instance objects, along with the zone key and id.
        /// A missing document clears any earlier baseline. An exception leaves the fields as they
        /// were and is only logged.
        /// </summary>
        private void CaptureSetInputsSolveBaseline()
        {
            try
            {
                var doc = GarriZoPlugin.Instance?.CurrentDocument;
                if (doc == null)
                {
                    _setInputsBaselineObjectIds = null;
                    _setInputsBaselineZoneKey = null;
                    _setInputsBaselineZoneId = -1;
                    return;
                }

                var ids = new HashSet<Guid>();
                foreach (var obj in doc.Objects.GetObjectList(ObjectType.Brep | ObjectType.InstanceReference))
                {
                    if (obj?.Id != Guid.Empty)
                        ids.Add(obj.Id);
                }

                _setInputsBaselineObjectIds = ids;
                _setInputsBaselineZoneKey = FacadeDesignerManagedPreviewHelpers.GetZoneKey(Model);
                _setInputsBaselineZoneId = Model?.Id ?? -1;
                LogZoneResetDeep(
                    $"set_inputs_baseline_captured total={ids.Count} zoneKey={_setInputsBaselineZoneKey ?? "<null>"} zoneId={_setInputsBaselineZoneId}");
            }
            catch (Exception ex)
            {
                LogZoneResetDeep(
                    "set_inputs_baseline_error ex=" + ex.GetType().Name + ":" + ex.Message);
            }
        }

        /// <summary>
        /// Runs in a fixed order: it drops the link state and removes the preview without
        /// persisting. Then, only when there is a document and a non-blank zone key, it purges
        /// blocks whose names contain the zone key plus "_" and deletes objects matched by alias,
        /// tag or prior definition index. Each step logs and rethrows its exception, so a failure
        /// stops the input reset. For example, key "Tower_Zone3" purges blocks containing
        /// "Tower_Zone3_".
        /// </summary>
        private void ForceClearZonePreviewStateForInputReset(
            HashSet<int> priorDefinitionIndices)
        {
            var designer = GarriZoPlugin.Instance?.FacadeDesigner;
            if (designer == null)
                return;

            var doc = GarriZoPlugin.Instance?.CurrentDocument;
            var zoneKey = FacadeDesignerManagedPreviewHelpers.GetZoneKey(Model);
            var zoneId = Model?.Id ?? -1;
            var zoneKeyAliases = BuildZoneKeyAliases(zoneKey);
            var logSignature = $"zoneKey={zoneKey ?? "<null>"} zoneId={zoneId} aliases=[{string.Join("|", zoneKeyAliases)}] priorDefCount={priorDefinitionIndices?.Count ?? 0}";
            LogZoneResetDeep("enter " + logSignature);
            try
            {
                designer.RemoveZoneLinkState(Model);
                LogZoneResetDeep("after_remove_zone_link_state " + logSignature);
            }
            catch (Exception ex)
            {
                LogZoneResetDeep("error_remove_zone_link_state " + logSignature + " ex=" + ex.GetType().Name + ":" + ex.Message);
                throw;
            }
            try
            {
                designer.RemovePreviewForZones(new[] { Model }, persistState: false);
                LogZoneResetDeep("after_remove_preview_for_zones " + logSignature);
            }
            catch (Exception ex)
            {
                LogZoneResetDeep("error_remove_preview_for_zones " + logSignature + " ex=" + ex.GetType().Name + ":" + ex.Message);
                throw;
            }

            if (doc == null || string.IsNullOrWhiteSpace(zoneKey))
            {
                LogZoneResetDeep($"early_return_missing_doc_or_zone {logSignature} docNull={(doc == null ? 1 : 0)}");
                return;
            }

            LogZoneResetCleanup(doc, zoneKey, zoneKeyAliases, zoneId, priorDefinitionIndices, "before_cleanup");
            LogZoneResetDeep("after_before_cleanup_log " + logSignature);
            try
            {
                LayerUtils.PurgeBlocksContaining(doc, zoneKey + "_", true, new HashSet<Guid>(), null, false);
                LogZoneResetDeep("after_purge_blocks " + logSignature);
            }
            catch (Exception ex)
            {
                LogZoneResetDeep("error_purge_blocks " + logSignature + " ex=" + ex.GetType().Name + ":" + ex.Message);
                throw;
            }

            (int total, int tagMatches, int nameMatches, int priorDefMatches, int deletedOk, int deletedFail) cleanupStats;
            try
            {
                // The building name lets an owner-id tag count as a match only for this zone's
                // building.
                cleanupStats = ForceDeleteAllManagedZoneObjects(doc, zoneKeyAliases, zoneId, Model?.Building?.Name, priorDefinitionIndices);
                LogZoneResetDeep(
                    $"after_force_delete {logSignature} toDelete={cleanupStats.total} ok={cleanupStats.deletedOk} fail={cleanupStats.deletedFail}");
            }
            catch (Exception ex)
            {
                LogZoneResetDeep("error_force_delete " + logSignature + " ex=" + ex.GetType().Name + ":" + ex.Message);
                throw;
            }

            try
            {
                LogZoneResetCleanup(doc, zoneKey, zoneKeyAliases, zoneId, priorDefinitionIndices, "after_cleanup", cleanupStats);
                LogZoneResetDeep("after_after_cleanup_log " + logSignature);
            }
            catch (Exception ex)
            {
                LogZoneResetDeep("error_after_cleanup_log " + logSignature + " ex=" + ex.GetType().Name + ":" + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// The aliases let the deletion match objects tagged or named under other zone-key forms.
        /// For example, key "Tower_Zone3", zone "North", building "Tower" and id 3 give
        /// {"Tower_Zone3", "North_Zone3"}, because the set ignores case and repeats. A negative id
        /// adds nothing beyond the primary key, and a blank key is left out.
        /// </summary>
        private HashSet<string> BuildZoneKeyAliases(string primaryZoneKey)
        {
            var aliases = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (!string.IsNullOrWhiteSpace(primaryZoneKey))
                aliases.Add(primaryZoneKey);

            var zoneId = Model?.Id ?? -1;
            if (zoneId >= 0)
            {
                if (!string.IsNullOrWhiteSpace(Model?.Name))
                    aliases.Add($"{Model.Name}_Zone{zoneId}");
                if (!string.IsNullOrWhiteSpace(Model?.Building?.Name))
                    aliases.Add($"{Model.Building.Name}_Zone{zoneId}");
            }

            return aliases;
        }

        /// <summary>
        /// Collects the block definition indices of the zone's current block transforms, skipping
        /// null entries and negative indices. It is called before the preview is cleared, so it
        /// reflects the preview as it was.
        /// </summary>
        private HashSet<int> CapturePriorZoneDefinitionIndices()
        {
            var captured = new HashSet<int>();
            var previews = Model?.BlockTransforms;
            if (previews == null)
                return captured;

            for (int i = 0; i < previews.Count; i++)
            {
                var preview = previews[i];
                if (preview == null)
                    continue;
                var defIdx = preview.Item1;
                if (defIdx >= 0)
                    captured.Add(defIdx);
            }

            return captured;
        }

        /// <summary>
        /// Scans every Brep and block instance once and collects matching ids into a set. It then
        /// deletes them in a second pass, so an object matched in several ways is deleted once. It
        /// returns the total, the tag, name and prior-index counts, and the successes and failures.
        /// A prior-index hit also counts as a name hit. A missing document or empty alias set
        /// returns all zeros.
        /// </summary>
        private static (int total, int tagMatches, int nameMatches, int priorDefMatches, int deletedOk, int deletedFail)
            ForceDeleteAllManagedZoneObjects(RhinoDoc doc, HashSet<string> zoneKeyAliases, int zoneId, string buildingName, HashSet<int> priorDefinitionIndices)
        {
            if (doc == null || zoneKeyAliases == null || zoneKeyAliases.Count == 0)
                return (0, 0, 0, 0, 0, 0);

            var toDeleteIds = new HashSet<Guid>();
            var deletedByPriorDefIdx = new HashSet<Guid>();
            var deletedByTag = new HashSet<Guid>();
            var deletedByName = new HashSet<Guid>();

            foreach (var obj in doc.Objects.GetObjectList(ObjectType.Brep | ObjectType.InstanceReference))
            {
                if (obj == null)
                    continue;
                var zoneTag = LayerUtils.GetAttributeTag(obj.Attributes, "GarriZo_FacadeZoneKey");
                var ownerZoneTag = LayerUtils.GetAttributeTag(obj.Attributes, "garrizo.facade.owner.zone_key");
                var ownerZoneIdTag = LayerUtils.GetAttributeTag(obj.Attributes, "garrizo.facade.owner.zone_id");
                // A tag match is any of three things: a zone-key tag that equals an alias, an
                // owner-key tag that equals an alias, or an owner-id tag that parses to this
                // zone's id together with an owner-building tag that equals this zone's building
                // name (zone ids count within a building, so the id alone is not this zone's).
                var tagMatched = zoneKeyAliases.Contains(zoneTag ?? string.Empty)
                                 || zoneKeyAliases.Contains(ownerZoneTag ?? string.Empty)
                                 || (!string.IsNullOrWhiteSpace(ownerZoneIdTag) && int.TryParse(ownerZoneIdTag, out var parsedZoneId) && parsedZoneId == zoneId
                                     && !string.IsNullOrWhiteSpace(buildingName) && string.Equals(LayerUtils.GetAttributeTag(obj.Attributes, "garrizo.facade.owner.building"), buildingName, StringComparison.OrdinalIgnoreCase));
                if (tagMatched)
                    deletedByTag.Add(obj.Id);

                // Fallback for facade preview objects if tags are missing or stale:
                // remove objects from this zone by definition/object naming.
                var nameMatched = false;
                var priorDefIdxMatched = false;
                if (obj is InstanceObject instance)
                {
                    // For example, alias "Tower_Zone3" matches definition
                    // "GarriZo_Facade_Tower_Zone3_Plate" through "Tower_Zone3_". A name that
                    // simply ends in "Tower_Zone3" matches through EndsWith.
                    var defName = instance.InstanceDefinition?.Name ?? string.Empty;
                    foreach (var alias in zoneKeyAliases)
                    {
                        // The alias must be followed by "_" or end the name, so "Tower_Zone1"
                        // does not match objects of "Tower_Zone10".
                        if (defName.IndexOf(alias + "_", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            defName.EndsWith(alias, StringComparison.OrdinalIgnoreCase))
                        {
                            nameMatched = true;
                            break;
                        }
                    }

                    // The prior-definition-index match is checked only when the name did not
                    // match. Its count therefore includes only objects found by index alone.
                    // Definitions are shared by content across zones, so it takes only instances
                    // that carry no zone tag or this zone's.
                    if (!nameMatched &&
                        (string.IsNullOrWhiteSpace(zoneTag) || zoneKeyAliases.Contains(zoneTag)) &&
                        (string.IsNullOrWhiteSpace(ownerZoneTag) || zoneKeyAliases.Contains(ownerZoneTag)) &&
                        priorDefinitionIndices != null &&
                        priorDefinitionIndices.Count > 0)
                    {
                        var defIdx = instance.InstanceDefinition?.Index ?? -1;
                        if (defIdx >= 0 && priorDefinitionIndices.Contains(defIdx))
                        {
                            nameMatched = true;
                            priorDefIdxMatched = true;
                        }
                    }
                }
                else
                {
                    // Objects that are not block instances, such as loose Breps, are matched by
                    // object name only, with the same boundary rule. Prior definition indices do
                    // not apply to them.
                    var objName = obj.Name ?? string.Empty;
                    foreach (var alias in zoneKeyAliases)
                    {
                        if (objName.IndexOf(alias + "_", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            objName.EndsWith(alias, StringComparison.OrdinalIgnoreCase))
                        {
                            nameMatched = true;
                            break;
                        }
                    }
                }

                if (!tagMatched && !nameMatched)
                    continue;
                toDeleteIds.Add(obj.Id);
                if (nameMatched)
                    deletedByName.Add(obj.Id);
                if (priorDefIdxMatched)
                    deletedByPriorDefIdx.Add(obj.Id);
            }

            // Each deletion is quiet, and a failure is counted but not retried.
            int ok = 0;
            int fail = 0;
            foreach (var id in toDeleteIds)
            {
                if (doc.Objects.Delete(id, quiet: true))
                    ok++;
                else
                    fail++;
            }

            return (toDeleteIds.Count, deletedByTag.Count, deletedByName.Count, deletedByPriorDefIdx.Count, ok, fail);
        }

        /// <summary>
        /// Counts, for reporting only, the objects matched by zone tag, owner tag or id, alias
        /// substring and plate-like name, plus surviving prior-definition instances. It keeps up to
        /// 12 survivor samples and 20 untagged facade samples. Its alias test is a plain substring
        /// match and its owner-id test ignores the building, so its counts can differ from what
        /// ForceDeleteAllManagedZoneObjects deletes.
        /// </summary>
        private static void LogZoneResetCleanup(RhinoDoc doc, string zoneKey, HashSet<string> zoneKeyAliases, int zoneId, HashSet<int> priorDefinitionIndices, string phase, (int total, int tagMatches, int nameMatches, int priorDefMatches, int deletedOk, int deletedFail)? deleteStats = null)
        {
            try
            {
                var allObjects = doc.Objects.GetObjectList(ObjectType.Brep | ObjectType.InstanceReference);
                var total = 0;
                var zoneTagMatches = 0;
                var ownerTagMatches = 0;
                var zoneNameMatches = 0;
                var plateLikeDefNameCount = 0;
                var priorDefSurvivorCount = 0;
                var survivorSamples = new List<string>();
                var plateLikeDefSamples = new List<string>();

                foreach (var obj in allObjects)
                {
                    if (obj == null)
                        continue;
                    total++;

                    var zoneTag = LayerUtils.GetAttributeTag(obj.Attributes, "GarriZo_FacadeZoneKey");
                    var ownerZoneTag = LayerUtils.GetAttributeTag(obj.Attributes, "garrizo.facade.owner.zone_key");
                    var ownerZoneIdTag = LayerUtils.GetAttributeTag(obj.Attributes, "garrizo.facade.owner.zone_id");

                    var zoneTagMatch = zoneKeyAliases.Contains(zoneTag ?? string.Empty);
                    var ownerMatch = zoneKeyAliases.Contains(ownerZoneTag ?? string.Empty)
                                     || (!string.IsNullOrWhiteSpace(ownerZoneIdTag) && int.TryParse(ownerZoneIdTag, out var zoneIdParsed) && zoneIdParsed == zoneId);
                    if (zoneTagMatch)
                        zoneTagMatches++;
                    if (ownerMatch)
                        ownerTagMatches++;

                    var defName = (obj as InstanceObject)?.InstanceDefinition?.Name ?? string.Empty;
                    var objName = obj.Name ?? string.Empty;
                    var aliasMatch = false;
                    foreach (var alias in zoneKeyAliases)
                    {
                        if (defName.IndexOf(alias, StringComparison.OrdinalIgnoreCase) >= 0 ||
                            objName.IndexOf(alias, StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            aliasMatch = true;
                            break;
                        }
                    }
                    if (aliasMatch)
                        zoneNameMatches++;

                    // An object is plate-like when its definition or object name contains
                    // floorplate, plate, balcony or railing, ignoring case.
                    var plateLike = defName.IndexOf("floorplate", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                    defName.IndexOf("plate", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                    defName.IndexOf("balcony", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                    defName.IndexOf("railing", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                    objName.IndexOf("floorplate", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                    objName.IndexOf("plate", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                    objName.IndexOf("balcony", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                    objName.IndexOf("railing", StringComparison.OrdinalIgnoreCase) >= 0;
                    if (plateLike)
                        plateLikeDefNameCount++;

                    var defIdx = (obj as InstanceObject)?.InstanceDefinition?.Index ?? -1;
                    if (defIdx >= 0 &&
                        priorDefinitionIndices != null &&
                        priorDefinitionIndices.Contains(defIdx))
                    {
                        priorDefSurvivorCount++;
                        if (survivorSamples.Count < 12)
                        {
                            survivorSamples.Add(
                                $"id={obj.Id} type={obj.ObjectType} defIndex={defIdx} defName='{defName}' objName='{objName}' pz='{zoneTag ?? string.Empty}' oz='{ownerZoneTag ?? string.Empty}'");
                        }
                    }

                    // Untagged facade samples come only from block instances whose definition
                    // looks facade-like and that carry none of the three zone tags.
                    if (!(obj is InstanceObject))
                        continue;

                    var isFacadeish = defName.IndexOf("GarriZo_Facade", StringComparison.OrdinalIgnoreCase) >= 0
                                      || defName.IndexOf("floorplate", StringComparison.OrdinalIgnoreCase) >= 0
                                      || defName.IndexOf("balcony", StringComparison.OrdinalIgnoreCase) >= 0
                                      || defName.IndexOf("railing", StringComparison.OrdinalIgnoreCase) >= 0;
                    var untaggedByFacade = string.IsNullOrWhiteSpace(zoneTag)
                        && string.IsNullOrWhiteSpace(ownerZoneTag)
                        && string.IsNullOrWhiteSpace(ownerZoneIdTag);
                    if (!isFacadeish || !untaggedByFacade || plateLikeDefSamples.Count >= 20)
                        continue;

                    var layerFullPath = "<invalid>";
                    var layerIndex = obj.Attributes?.LayerIndex ?? -1;
                    if (layerIndex >= 0 && layerIndex < doc.Layers.Count)
                        layerFullPath = doc.Layers[layerIndex]?.FullPath ?? "<null>";
                    plateLikeDefSamples.Add(
                        $"id={obj.Id} layer='{layerFullPath}' defIndex={defIdx} defName='{defName}' objName='{objName}'");
                }

                var sb = new System.Text.StringBuilder();
                sb.Append($"{DateTime.Now:O} [GarriZo][Facade][ZoneInputResetCleanup] phase={phase} zone={zoneKey} ");
                sb.Append($"aliases=[{string.Join("|", zoneKeyAliases)}] zoneId={zoneId} ");
                sb.Append($"total={total} zoneTag={zoneTagMatches} ownerTag={ownerTagMatches} zoneName={zoneNameMatches} ");
                sb.Append($"plateLikeName={plateLikeDefNameCount} priorDefSurvivors={priorDefSurvivorCount} ");
                sb.Append($"priorDefCount={priorDefinitionIndices?.Count ?? 0}");
                if (deleteStats.HasValue)
                {
                    var stats = deleteStats.Value;
                    sb.Append($" delete.toDelete={stats.total} delete.tagMatch={stats.tagMatches} delete.nameMatch={stats.nameMatches} ");
                    sb.Append($"delete.priorDefMatch={stats.priorDefMatches} delete.ok={stats.deletedOk} delete.fail={stats.deletedFail}");
                    // A broad snapshot of up to 120 objects is added only after cleanup, and only
                    // when nothing was found to delete.
                    if (phase == "after_cleanup" && stats.total == 0)
                    {
                        var broadSample = BuildBroadObjectSnapshot(doc, zoneKeyAliases, zoneId, 120);
                        if (!string.IsNullOrWhiteSpace(broadSample))
                        {
                            sb.Append(" broadObjectSnapshot=[");
                            sb.Append(broadSample);
                            sb.Append("]");
                        }
                    }
                }
                if (survivorSamples.Count > 0)
                {
                    sb.Append(" survivors=[");
                    sb.Append(string.Join(" || ", survivorSamples));
                    sb.Append("]");
                }
                if (plateLikeDefSamples.Count > 0)
                {
                    sb.Append(" unownedFacade=[");
                    sb.Append(string.Join(" || ", plateLikeDefSamples));
                    sb.Append("]");
                }
                // Debug logging intentionally disabled (no CSV/stream writes).
            }
            catch
            {
                // diagnostic-only, never affects behavior
            }
        }

        /// <summary>
        /// Lists up to maxRows Brep and block instance objects in document order; a limit of zero
        /// or less becomes 50. Each row flags an alias hit, which is an alias on either zone tag or
        /// inside the definition name, and a zone id hit on the owner id tag.
        /// </summary>
        private static string BuildBroadObjectSnapshot(RhinoDoc doc, HashSet<string> zoneKeyAliases, int zoneId, int maxRows)
        {
            if (doc == null)
                return string.Empty;
            if (maxRows <= 0)
                maxRows = 50;

            var rows = new List<string>();
            foreach (var obj in doc.Objects.GetObjectList(ObjectType.Brep | ObjectType.InstanceReference))
            {
                var attrs = obj.Attributes;
                var pz = LayerUtils.GetAttributeTag(attrs, "GarriZo_FacadeZoneKey") ?? string.Empty;
                var oz = LayerUtils.GetAttributeTag(attrs, "garrizo.facade.owner.zone_key") ?? string.Empty;
                var oid = LayerUtils.GetAttributeTag(attrs, "garrizo.facade.owner.zone_id") ?? string.Empty;
                var defName = (obj as Rhino.DocObjects.InstanceObject)?.InstanceDefinition?.Name ?? string.Empty;
                var defIndex = (obj as Rhino.DocObjects.InstanceObject)?.InstanceDefinition?.Index ?? -1;
                var layerFullPath = "<invalid>";
                var layerIndex = attrs?.LayerIndex ?? -1;
                if (layerIndex >= 0 && layerIndex < doc.Layers.Count)
                    layerFullPath = doc.Layers[layerIndex]?.FullPath ?? "<null>";
                var objName = obj.Name ?? string.Empty;

                var aliasMatch = zoneKeyAliases != null &&
                                 (zoneKeyAliases.Contains(pz)
                                  || zoneKeyAliases.Contains(oz)
                                  || zoneKeyAliases.Any(a => !string.IsNullOrWhiteSpace(a)
                                                             && defName.IndexOf(a, StringComparison.OrdinalIgnoreCase) >= 0));
                var zoneIdMatch = !string.IsNullOrWhiteSpace(oid)
                                  && int.TryParse(oid, out var parsedZoneId)
                                  && parsedZoneId == zoneId;

                rows.Add($"id={obj.Id} type={obj.ObjectType} layer='{layerFullPath}' defIndex={defIndex} defName='{defName}' name='{objName}' pz='{pz}' oz='{oz}' oid='{oid}' aliasHit={(aliasMatch ? 1 : 0)} zoneIdHit={(zoneIdMatch ? 1 : 0)}");

                if (rows.Count >= maxRows)
                    break;
            }

            return string.Join(" || ", rows);
        }

        private static void LogZoneResetDeep(string message)
        {
            // Debug file logging disabled.
        }

        /// <summary>
        /// Queued with CoalesceLatest under the zone's "SetTitle" key, so rapid edits keep only the
        /// newest title. After the title is applied, the building section is rebuilt, the
        /// designer's text refreshed and state saved.
        /// </summary>
        public void SetTitle(string title)
        {
            var zoneKey = FacadeDesignerManagedPreviewHelpers.GetZoneKey(Model);
            ForgetHelper.Forget(
                FacadeActionRunHelpers.EnqueueFacadeUiMutationAsync(
                    "FacadeZoneView.SetTitle",
                    FacadeActionRunHelpers.BuildFacadeZoneActionKey("SetTitle", zoneKey),
                    DocumentActionDuplicatePolicy.CoalesceLatest,
                    () =>
                    {
                        ApplySectionTitleAndNotify(title, () =>
                        {
                            BuildingView.Section.Rebuild();
                            GarriZoPlugin.Instance.FacadeDesigner.UpdateText();
                            GarriZoPlugin.Instance.SaveStateToDocument();
                        });
                        return Task.CompletedTask;
                    }),
                "FacadeZoneView.SetTitle");
        }
    }
}
