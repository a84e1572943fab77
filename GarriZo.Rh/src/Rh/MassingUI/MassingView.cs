/*
 * Builds and runs the editor section for one podium or tower massing inside a building. The
 * section holds floor controls, a composite operation stack, a saved-design list and header
 * buttons for bake and managed-facade update. Bake, facade update, saved-design apply, title,
 * visibility, set-input and remove are enqueued through MassingActionRunHelpers with keys built
 * from the building and massing names. The queue can then reject or coalesce repeats, and the
 * header buttons show the queue state. Applying a saved design copies its settings on the UI
 * thread, computes the rebuild on the thread pool, then applies the result back on the UI thread.
 * Saving exports the same settings, with heights converted back to millimetres.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GarriZo.Core;
using GarriZo.Core.Validation;
using GarriZo.DetailedMassing;
using GarriZo.DetailedMassing.Operation_Interfaces;
using GarriZo.DetailedMassing.StateManagement;
using GarriZo.Execution;
using GarriZo.Rh;
using GarriZo.Shared_Elements;
using GarriZo.UI;
using GarriZo.Visualization;
using Eto.Forms;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace GarriZo.Rh.MassingUI
{
    /// <summary>
    /// Model, Section, the teardown flag and helpers such as CreateSection, UnHighlightExpand and
    /// TearDownSectionAndModel are inherited rather than declared here.
    /// </summary>
    public class MassingView : EntitySectionViewBase<Massing>
    {
        /// <summary>
        /// A fixed width handed to the composite operation view and the operation stack. The live
        /// width hint from the massing panel is applied on top of it only when that hint is
        /// positive.
        /// </summary>
        private  const int width = 300;

        // Core layout
        private StackLayout _contentLayout;

        // Floor / operations UI
        private FloorAssignmentsView _floorAssignmentsView;
        private Expander _floorAssignmentsExpander;

        private Button _bakeButton;
        private Button _updateFacadeButton;
        /// <summary>
        /// Handlers are kept in fields so TearDown can unsubscribe the very same delegate
        /// instances. A new lambda written at teardown would not match, and the subscription would
        /// stay attached.
        /// </summary>
        private EventHandler<EventArgs> _onBakeClick;
        private EventHandler<EventArgs> _onUpdateFacadeClick;
        private EventHandler<MouseEventArgs> _onBakeEnter, _onBakeLeave;
        private EventHandler<MouseEventArgs> _onUpdateFacadeEnter, _onUpdateFacadeLeave;
        private EventHandler<EventArgs> _onManualControlsExpandedChanged;

        // Queue feedback
        private EventHandler _queueFeedbackChangedHandler;
        /// <summary>
        /// PodiumMassing unless the model is a TowerMassing. The same value goes to both the
        /// saved-design section and CreateSection.
        /// </summary>
        private SectionType _tag;
        private const string RemoveMassingIdleText = "\u2298";
        private const string RemoveMassingBusyText = "\u2026";
        private const string SetInputIdleText = "\u270E";
        private const string SetInputBusyText = "\u2026";

        #region UI Build
        /// <summary>
        /// Runs while the pointer is over the bake button. It highlights all sub-massing breps of
        /// this model through the massing conduit, in a colour that differs from the facade-button
        /// highlight. MouseLeave clears the highlight through UnHighlightExpand.
        /// </summary>
        private void HighlightBakeTarget()
        {
            FormUiHelpers.RunMassingConduitAction(
                "MassingView.HighlightBakeTarget",
                conduit => conduit.SetHighlightBreps(Model.GetAllSubMassingBreps(), System.Drawing.Color.FromArgb(133, 73, 193)));
        }

        /// <summary>
        /// Bake runs as a UI mutation under the "Bake" key with RejectIfQueuedOrRunning, so
        /// repeated clicks while a bake is pending or running are refused rather than stacked. The
        /// task goes to ForgetHelper.Forget, so the click handler returns without waiting.
        /// </summary>
        private void OnBakeClick(object sender, EventArgs e)
        {
            ForgetHelper.Forget(
                MassingActionRunHelpers.EnqueueMassingUiMutationAsync(
                    "MassingActions.BakeMassingToRhino",
                    BuildMassingActionKey("Bake"),
                    DocumentActionDuplicatePolicy.RejectIfQueuedOrRunning,
                    () =>
                    {
                        // The bake itself is synchronous, so a completed task is returned to
                        // satisfy the queue's Task-returning delegate.
                        GarriZoPlugin.Instance.MassingActions.BakeMassingToRhino(Model, true);
                        return Task.CompletedTask;
                    }),
                "MassingActions.BakeMassingToRhino");
        }

        private void OnUpdateFacadeClick(object sender, EventArgs e)
        {
            // Without an owning building view there is no facade to regenerate, so the click does
            // nothing.
            if (BuildingMassingView == null)
                return;

            // Enqueued as a compute mutation with a context dictionary naming the scope and the
            // massing. The massing name falls back to an empty string, so the dictionary never
            // holds a null value.
            ForgetHelper.Forget(
                MassingActionRunHelpers.EnqueueMassingComputeMutationAsync(
                    "MassingView.UpdateManagedFacade",
                    BuildMassingActionKey("UpdateManagedFacade"),
                    DocumentActionDuplicatePolicy.RejectIfQueuedOrRunning,
                    token => BuildingMassingView.UpdateManagedFacadeForMassingAsync(Model),
                    true,
                    new Dictionary<string, object>
                    {
                        ["ReproScope"] = "MassingManagedFacadeUpdate",
                        ["MassingName"] = Model?.Name ?? string.Empty
                    }),
                "MassingView.UpdateManagedFacade");
        }

        /// <summary>
        /// Same hover pattern as the bake button, with a different colour, so the user sees which
        /// sub-massing breps the facade regeneration is tied to.
        /// </summary>
        private void HighlightUpdateFacadeTarget()
        {
            FormUiHelpers.RunMassingConduitAction(
                "MassingView.HighlightUpdateFacadeTarget",
                conduit => conduit.SetHighlightBreps(Model.GetAllSubMassingBreps(), System.Drawing.Color.FromArgb(70, 140, 230)));
        }

        /// <summary>
        /// Passed to SavedDesignSection as the apply callback. It is queued under the
        /// "ApplySavedStyle" key with CoalesceLatest, instead of the reject policy used by bake and
        /// set-input. The returned task is the tracing wrapper, which finishes when the queued
        /// action does and rethrows any exception it raised.
        /// </summary>
        public Task ApplySavedMassing(string json)
        {
            TraceApplySavedMassing(
                "enqueue_call",
                $"massing={Model?.Name ?? "<null>"} jsonChars={json?.Length ?? 0}");

            var applyTask = MassingActionRunHelpers.EnqueueMassingComputeMutationAsync(
                "MassingView.ApplySavedMassing",
                BuildMassingActionKey("ApplySavedStyle"),
                DocumentActionDuplicatePolicy.CoalesceLatest,
                token => ApplySavedMassingCoreAsync(json, token));

            return TraceApplySavedMassingTaskAsync(applyTask);
        }

        /// <summary>
        /// Runs as the queued work in four stages: deserialize and validate, copy settings and
        /// replace operations on the UI thread, compute the rebuild on the thread pool, then apply
        /// the result on the UI thread. Every return before the first UI invoke leaves the model
        /// untouched. Each stage writes a trace marker with elapsed milliseconds.
        /// </summary>
        private async Task ApplySavedMassingCoreAsync(string json, CancellationToken token)
        {
            var coreSw = Stopwatch.StartNew();

            TraceApplySavedMassing(
                "core_start",
                "massing=" + (Model?.Name ?? "<null>"));

            var imported = default(OperationSaveData);
            // A false return stops the apply with only a trace marker written here; the two
            // message texts are handed to the helper.
            if (!JsonImportHelpers.TryDeserialize(
                    json,
                    out imported,
                    "\u26A0 Invalid or empty JSON string.",
                    "\u26A0 Failed to parse composite: "))
            {
                TraceApplySavedMassing(
                    "deserialize_failed",
                    $"massing={Model?.Name ?? "<null>"} ms={coreSw.ElapsedMilliseconds}");
                return;
            }

            // OperationFactory needs the type to rebuild the operation, so data without one is
            // rejected before any model change.
            if (imported == null || imported.Type == null)
            {
                ReleaseConsole.WriteLine("\u26A0 Invalid operation format.");

                TraceApplySavedMassing(
                    "invalid_imported_data",
                    $"massing={Model?.Name ?? "<null>"} ms={coreSw.ElapsedMilliseconds}");
                return;
            }

            TraceApplySavedMassing(
                "deserialize_ok",
                $"massing={Model?.Name ?? "<null>"} type={imported.Type} ms={coreSw.ElapsedMilliseconds}");

            // The `as` cast yields null when the factory returns some other operation type, and
            // that case takes the same rejection path as a failed conversion.
            var op = OperationFactory.OperationFromSaveData(
                imported.Type,
                imported.Parameters) as MassingCompositeOperation;

            if (op == null)
            {
                ReleaseConsole.WriteLine("\u26A0 Could not convert operation to composite.");

                TraceApplySavedMassing(
                    "operation_from_save_failed",
                    $"massing={Model?.Name ?? "<null>"} ms={coreSw.ElapsedMilliseconds}");
                return;
            }

            TraceApplySavedMassing(
                "operation_from_save_ok",
                $"massing={Model?.Name ?? "<null>"} ops={op.Operations?.Count ?? 0} ms={coreSw.ElapsedMilliseconds}");

            TraceApplySavedMassing(
                "before_ui_invoke",
                $"massing={Model?.Name ?? "<null>"} ms={coreSw.ElapsedMilliseconds}");

            // Set inside the UI delegate and read after it completes. It stays false if the
            // delegate stopped on cancellation, on teardown or on a failed replace, and that skips
            // the rebuild stages.
            bool replaced = false;

            await FormUiHelpers.InvokeOnUiThreadAsync(
                () =>
                {
                    // Checked again on the UI thread, because the action may have been cancelled
                    // or the view torn down while the delegate waited to be marshalled.
                    if (token.IsCancellationRequested)
                        return;

                    if (IsViewTornDown)
                        return;

                    var uiSw = Stopwatch.StartNew();

                    vd(
                        "ui_apply_start",
                        "massing=" + (Model?.Name ?? "<null>"));

                    // An empty imported list still replaces the current assignments with a new
                    // empty list, so floor settings from the previous design never carry over.
                    var importedAssignments = Massing.FloorAssignmentsFromSaveData(imported.FloorAssignments);

                    if (importedAssignments.Count > 0)
                    {
                        Model.FloorAssignments = importedAssignments;
                    }
                    else
                    {
                        Model.FloorAssignments = new List<MassingFloorAssignment>();
                    }

                    // A podium never gets a double-height lobby, whatever the saved data says.
                    Model.DoubleHeightLobby = !(Model is PodiumMassing)
                        && imported.DoubleHeightLobby;

                    Model.DoubleHeightMechanical =
                        imported.DoubleHeightMechanical;

                    // Height settings are imported only when the massing has no input curves. When
                    // input curves exist, the current height settings are kept.
                    if (!(Model.InputCurveGuids != null &&
                          Model.InputCurveGuids.Count > 0))
                    {
                        Model.UseStoreyHeightOverride =
                            imported.UseStoreyHeightOverride;

                        // A negative saved count is clamped to zero, which also keeps the storey
                        // derivation below from firing.
                        Model.OverrideStoreyCount =
                            Math.Max(
                                0,
                                imported.OverrideStoreyCount);

                        // Saved heights are in millimetres and are converted to active document
                        // units; for example, 3500 in a metre document becomes 3.5. A zero or
                        // negative saved height keeps the current value. If that current value is
                        // also unset, the floor height is used instead.
                        if (imported.StandardStoreyHeight > 0.0)
                        {
                            Model.StandardStoreyHeight =
                                DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits(
                                    imported.StandardStoreyHeight);
                        }
                        else if (Model.StandardStoreyHeight <= 0.0 &&
                                 Model.FloorHeight > 0.0)
                        {
                            Model.StandardStoreyHeight =
                                Model.FloorHeight;
                        }

                        Model.UseInputGeometryHeightOverride =
                            imported.UseInputGeometryHeightOverride;

                        if (imported.InputGeometryHeightOverride > 0.0)
                        {
                            Model.InputGeometryHeightOverride =
                                DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits(
                                    imported.InputGeometryHeightOverride);
                        }
                    }

                    // The storey override wins whenever it is active. With 12 storeys at 3.5, the
                    // input-geometry override is switched on and set to 42, replacing any imported
                    // value. SaveMassingToJson applies the same derivation before export.
                    if (Model.UseStoreyHeightOverride &&
                        Model.OverrideStoreyCount > 0 &&
                        Model.StandardStoreyHeight > 0.0)
                    {
                        Model.UseInputGeometryHeightOverride = true;

                        Model.InputGeometryHeightOverride =
                            Model.OverrideStoreyCount *
                            Model.StandardStoreyHeight;
                    }

                    vd(
                        "before_replace_operations",
                        $"massing={Model?.Name ?? "<null>"} uiMs={uiSw.ElapsedMilliseconds}");

                    // On failure the model already holds the imported floor and height settings,
                    // but the composite view keeps its previous operations.
                    if (!MassingCompositeApplyHelpers.ReplaceOperations(
                            CompositeOperationView,
                            op))
                    {
                        ReleaseConsole.WriteLine(
                            "\u26A0 Could not apply massing operations.");

                        vd(
                            "replace_operations_failed",
                            "massing=" + (Model?.Name ?? "<null>"));

                        return;
                    }

                    replaced = true;

                    vd(
                        "after_replace_operations",
                        $"massing={Model?.Name ?? "<null>"} uiMs={uiSw.ElapsedMilliseconds}");

                    // Passing false refreshes the floor view and invalidates the section without
                    // scheduling SolveMassing. The recomputation comes from the inline rebuild
                    // below.
                    ApplyFloorAssignmentsChanges(false);

                    vd(
                        "after_floor_assignments",
                        $"massing={Model?.Name ?? "<null>"} uiMs={uiSw.ElapsedMilliseconds}");

                    uiSw.Stop();

                    TraceApplySavedMassing(
                        "ui_apply_end_before_rebuild",
                        $"massing={Model?.Name ?? "<null>"} uiMs={uiSw.ElapsedMilliseconds} totalMs={coreSw.ElapsedMilliseconds}");
                },
                "MassingView.InvokeOnUiThreadAsync")
                .ConfigureAwait(false);

            // Because of ConfigureAwait(false), execution may continue on a pool thread. This
            // check stops the pipeline when nothing was replaced or the view went away.
            if (!replaced || token.IsCancellationRequested || IsViewTornDown)
            {
                return;
            }

            TraceApplySavedMassing(
                "before_inline_rebuild_compute",
                $"massing={Model?.Name ?? "<null>"} totalMs={coreSw.ElapsedMilliseconds}");

            var rebuildSw = Stopwatch.StartNew();

            // ComputeRebuild runs on the thread pool so the UI thread stays free. The token passed
            // to Task.Run only prevents the start if cancellation has already happened; it does
            // not stop a compute that is running.
            var result = await Task.Run(
                    () => CompositeOperationView.ComputeRebuild(null),
                    token)
                .ConfigureAwait(false);

            rebuildSw.Stop();

            TraceApplySavedMassing(
                "after_inline_rebuild_compute",
                $"massing={Model?.Name ?? "<null>"} computeMs={rebuildSw.ElapsedMilliseconds} totalMs={coreSw.ElapsedMilliseconds} ok={result?.Ok}");

            // A result computed while cancellation or teardown happened is thrown away and never
            // applied.
            if (token.IsCancellationRequested || IsViewTornDown)
            {
                return;
            }

            TraceApplySavedMassing(
                "before_inline_rebuild_apply_ui",
                $"massing={Model?.Name ?? "<null>"} totalMs={coreSw.ElapsedMilliseconds}");

            await FormUiHelpers.InvokeOnUiThreadAsync(
                    () =>
                    {
                        // Checked once more because the UI hop is another wait during which the
                        // view can be torn down.
                        if (token.IsCancellationRequested || IsViewTornDown)
                        {
                            return;
                        }

                        CompositeOperationView.ApplyRebuildResult(
                            result,
                            true);
                    },
                    "MassingView.ApplySavedMassing.ApplyInlineRebuild")
                .ConfigureAwait(false);

            TraceApplySavedMassing(
                "after_inline_rebuild_apply_ui",
                $"massing={Model?.Name ?? "<null>"} totalMs={coreSw.ElapsedMilliseconds}");
        }

        /// <summary>
        /// Awaits the queue's task and logs the wait time plus the result flags for ok, rejected,
        /// coalesced and cancelled; a null result logs empty fields. Exceptions are logged and
        /// rethrown with `throw;`, so callers of ApplySavedMassing still see them with the original
        /// stack.
        /// </summary>
        private async Task TraceApplySavedMassingTaskAsync(Task<DocumentActionResult> task)
        {
            var sw = Stopwatch.StartNew();

            try
            {
                var result = await task.ConfigureAwait(false);
                sw.Stop();

                TraceApplySavedMassing(
                    "queue_task_complete",
                    $"massing={Model?.Name ?? "<null>"} waitMs={sw.ElapsedMilliseconds} ok={result?.Ok} rejected={result?.Rejected} coalesced={result?.Coalesced} canceled={result?.Cancelled} elapsedMs={result?.ElapsedMs} reason={result?.Reason ?? string.Empty}");
            }
            catch (Exception ex)
            {
                sw.Stop();

                TraceApplySavedMassing(
                    "queue_task_exception",
                    $"massing={Model?.Name ?? "<null>"} waitMs={sw.ElapsedMilliseconds} ex={ex.GetType().Name}:{ex.Message}");

                throw;
            }
        }

        /// <summary>
        /// Appends one timestamped line tagged with the managed thread id to a log file on the
        /// desktop, via ReleaseLog. Any failure, such as a missing desktop folder or a locked file,
        /// is swallowed, so a failed trace write never throws into the caller.
        /// </summary>
        private static void TraceApplySavedMassing(
            string marker,
            string detail = null)
        {
            try
            {
                string path = Path.Combine(
                    Environment.GetFolderPath(
                        Environment.SpecialFolder.DesktopDirectory),
                    "garrizo-action-queue-trace.log");

                string line =
                    $"{DateTime.Now:O} [MassingView.ApplySavedMassing] marker={marker} thread={Thread.CurrentThread.ManagedThreadId}";

                if (!string.IsNullOrWhiteSpace(detail))
                    line += " " + detail;

                ReleaseLog.AppendAllText(
                    path,
                    line + Environment.NewLine);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Builds save data from the composite operation, then copies the model's height, lobby,
        /// mechanical and floor settings onto it. Heights are written in millimetres, the inverse
        /// of the apply path. The storey-override derivation updates the model itself, not only the
        /// exported copy.
        /// </summary>
        public void SaveMassingToJson()
        {
            var op = OperationFactory.OperationToSaveData(
                Model.MassingCompositeOperation);

            if (Model.UseStoreyHeightOverride &&
                Model.OverrideStoreyCount > 0 &&
                Model.StandardStoreyHeight > 0.0)
            {
                Model.UseInputGeometryHeightOverride = true;

                Model.InputGeometryHeightOverride =
                    Model.OverrideStoreyCount *
                    Model.StandardStoreyHeight;
            }

            op.UseInputGeometryHeightOverride =
                Model.UseInputGeometryHeightOverride;

            op.InputGeometryHeightOverride =
                DocumentUnitUtils.ConvertActiveDocumentUnitsToMillimeters(
                    Model.InputGeometryHeightOverride);

            op.UseStoreyHeightOverride =
                Model.UseStoreyHeightOverride;

            op.OverrideStoreyCount =
                Model.OverrideStoreyCount;

            op.StandardStoreyHeight =
                DocumentUnitUtils.ConvertActiveDocumentUnitsToMillimeters(
                    Model.StandardStoreyHeight);

            op.DoubleHeightLobby =
                Model.DoubleHeightLobby;

            op.DoubleHeightMechanical =
                Model.DoubleHeightMechanical;

            op.FloorAssignments =
                Massing.FloorAssignmentsToSaveData(
                    Model.FloorAssignments);

            // Captures the current viewport as a base64 icon stored with the design.
            op.Icon = JsonExportHelpers.CaptureViewportIconBase64();

            // Towers and podiums are saved to separate folders under the plugin path. Any massing
            // that is not a PodiumMassing goes to the tower folder.
            string typeFolder =
                "\\Data\\Tower";

            if (Model is PodiumMassing)
                typeFolder = "\\Data\\Podium";

            string path =
                GarriZoPlugin.Instance.Path + typeFolder;

            JsonExportHelpers.SaveJsonToFile(
                op,
                "Export Composite Operation",
                path,
                "composite.json");

            // Rebuilds the saved-design section after the file is written.
            SavedDesignSection.Rebuild();
        }

        /// <summary>
        /// Callback given to CreateSection. It places the prebuilt content layout into the
        /// section's stack, stretched horizontally and not expanded vertically.
        /// </summary>
        private void BuildContents(StackLayout content)
        {
            content.HorizontalContentAlignment =
                HorizontalAlignment.Stretch;

            content.Items.Add(
                new StackLayoutItem(
                    _contentLayout,
                    HorizontalAlignment.Stretch,
                    false));
        }

        private SavedDesignSection SavedDesignSection { get; set; }
        public BuildingMassingView BuildingMassingView { get; set; }
        public CompositeOperationView CompositeOperationView { get; set; }
        public StackLayout OperationStack { get; set; }
        public Expander SavedDesignExpander { get; set; }
        public Expander ManualControlsExpander { get; set; }
        /// <summary>
        /// A public read-only view of the inherited teardown flag.
        /// </summary>
        public bool IsTornDown
        {
            get { return IsViewTornDown; }
        }

        /// <summary>
        /// Builds the child views, then the header buttons, the two expanders and finally the
        /// section. Queue feedback is hooked last because its refresh methods read Section's remove
        /// and set-input buttons, which exist only after CreateSection. The base receives a lambda,
        /// so the conduit is read each time it is invoked and is null when there is no designer.
        /// </summary>
        public MassingView(Massing model, BuildingMassingView buildingMassingView) : base(
            model,
            "MassingViewBase",
            () => GarriZoPlugin.Instance.MassingDesigner?.Conduit)
        {
            BuildingMassingView =
                buildingMassingView;

            CompositeOperationView =
                new CompositeOperationView(
                    this,
                    width);

            _floorAssignmentsView =
                    new FloorAssignmentsView(this);

            _floorAssignmentsExpander =
                new Expander
                {
                    Header =
                        "Floor Controls",

                    Expanded =
                        false,

                    Content =
                        _floorAssignmentsView.View
                };

            _tag =
                SectionType.PodiumMassing;

            if (Model is TowerMassing)
                _tag =
                    SectionType.TowerMassing;
            // Each header button gets a tooltip, an icon style and an enter/leave handler pair.
            // Hover highlights the breps the action affects, and leaving clears the highlight.
            _bakeButton = TooltipDescriptions.Describe(new Button
            {
                Text = "\u2193"
            }, "Bake this massing section to the GarriZo::Massing layers.");

            ButtonStyleHelpers.ApplyIconButtonStyle(_bakeButton, 38, 25, 11);
            ButtonStyleHelpers.ApplyExportStyle(_bakeButton);

            _onBakeClick =
                (_, __) => OnBakeClick(_, __);

            _onBakeEnter =
                (_, __) => HighlightBakeTarget();

            _onBakeLeave =
                (_, __) => UnHighlightExpand();

            _bakeButton.Click +=
                _onBakeClick;

            _bakeButton.MouseEnter +=
                _onBakeEnter;

            _bakeButton.MouseLeave +=
                _onBakeLeave;

            _updateFacadeButton = TooltipDescriptions.Describe(new Button
            {
                Text = "\u21BB"
            }, "Regenerate the linked facade zone created from this massing section.");
            ButtonStyleHelpers.ApplyIconButtonStyle(_updateFacadeButton, 38, 25, 11);
            ButtonStyleHelpers.ApplyNeutralStyle(_updateFacadeButton);

            _onUpdateFacadeClick =
                (_, __) => OnUpdateFacadeClick(_, __);

            _onUpdateFacadeEnter =
                (_, __) => HighlightUpdateFacadeTarget();

            _onUpdateFacadeLeave =
                (_, __) => UnHighlightExpand();

            _updateFacadeButton.Click +=
                _onUpdateFacadeClick;

            _updateFacadeButton.MouseEnter +=
                _onUpdateFacadeEnter;

            _updateFacadeButton.MouseLeave +=
                _onUpdateFacadeLeave;

            // ApplySavedMassing is passed as the callback that takes a design's JSON string.
            SavedDesignSection =
                new SavedDesignSection(
                    _tag,
                    ApplySavedMassing);

            // The width hint is 0 when the plugin or panel is missing. Only a positive hint is
            // applied, and then to both the saved-design section and the operation view.
            int massingLayoutWidth =
                GarriZoPlugin.Instance?.MassingPanel?.GetCurrentSavedDesignLayoutWidthHint() ?? 0;

            if (massingLayoutWidth > 0)
                SavedDesignSection.SetLayoutWidthHint(massingLayoutWidth);

            SavedDesignExpander =
                SectionContentLayoutHelpers.CreateSavedDesignExpander(
                    SavedDesignSection,
                    false);

            OperationStack =
                SectionContentLayoutHelpers.CreateOperationStack(
                    width,
                    CompositeOperationView);

            if (massingLayoutWidth > 0)
                CompositeOperationView.SetLayoutWidthHint(massingLayoutWidth);

            StackLayout editStack =
                new StackLayout
                {

                    Orientation =
                        Orientation.Vertical,

                    Spacing = 3,

                    HorizontalContentAlignment =
                        HorizontalAlignment.Stretch,

                    BackgroundColor =
                        UiTheme.SectionBackground
                };

            if (_floorAssignmentsExpander != null)
            {
                editStack.Items.Add(
                    new StackLayoutItem(
                        _floorAssignmentsExpander,
                        HorizontalAlignment.Stretch,
                        false));
            }

            // The orientation view is added only when the floor view provides one. It sits between
            // the floor controls and the operation stack.
            if (_floorAssignmentsView?.OrientationView != null)
            {
                editStack.Items.Add(
                    new StackLayoutItem(
                        _floorAssignmentsView.OrientationView,
                        HorizontalAlignment.Stretch,
                        false));
            }

            editStack.Items.Add(OperationStack);

            ManualControlsExpander =
                SectionContentLayoutHelpers.CreateOperationStackExpander(
                    editStack,
                    false);

            // Toggling manual controls refreshes the dimension preview, just as ToggleExpanded
            // does for the whole section.
            _onManualControlsExpandedChanged =
                (_, __) => CompositeOperationView?.RefreshDimensionPreviewForStackScope();

            ManualControlsExpander.ExpandedChanged +=
                _onManualControlsExpandedChanged;

            _contentLayout =
                SectionContentLayoutHelpers.CreateStandardContentLayout(
                    SavedDesignExpander,
                    ManualControlsExpander);

            // Hands the base every section callback along with the two header buttons.
            Section =
                CreateSection(
                    BuildContents,
                    RemoveAction,
                    ToggleExpanded,
                    ToggleVisibility,
                    SetTitle,
                    _tag,
                    SetNewInput,
                    HighlightSetInputs,
                    UnHighlightSetInputs,
                    new[]
                    {
                        _bakeButton,
                        _updateFacadeButton
                    },
                    false);

            HookQueueFeedback();

            // Hides the facade button unless the building already has a managed facade export for
            // this massing.
            RefreshManagedFacadeUpdateButton();
        }

        /// <summary>
        /// When BeginTearDown returns false, the method returns without touching anything.
        /// Otherwise queue feedback is unhooked first so queue events stop updating the header
        /// buttons, child views are torn down before their containers, and the section and model go
        /// last through TearDownSectionAndModel.
        /// </summary>
        public void TearDown()
        {
            if (!BeginTearDown())
            {
                return;
            }

            UnhookQueueFeedback();

            if (CompositeOperationView != null)
            {
                CompositeOperationView.TearDown();

                CompositeOperationView = null;
            }

            if (_floorAssignmentsView != null)
            {
                _floorAssignmentsView.TearDown();
                _floorAssignmentsView = null;
            }


            _floorAssignmentsExpander = null;

            if (SavedDesignSection != null)
            {
                SavedDesignSection.TearDown();

                SavedDesignSection = null;
            }

            // Failures while tearing down the layout are swallowed, so the button handler cleanup
            // below still runs.
            try
            {
                if (ManualControlsExpander != null &&
                    _onManualControlsExpandedChanged != null)
                {
                    ManualControlsExpander.ExpandedChanged -= _onManualControlsExpandedChanged;
                }

                SectionContentLayoutHelpers.TearDownSectionContent(
                    _contentLayout,
                    SavedDesignExpander,
                    ManualControlsExpander,
                    new[]
                    {
                        OperationStack
                    });
            }
            catch
            {
            }

            _onManualControlsExpandedChanged = null;
            SavedDesignExpander = null;
            SavedDesignSection = null;
            OperationStack = null;
            _contentLayout = null;
            // Each subscription is removed with its stored delegate before the field is cleared,
            // because the field is the only reference to that instance.
            if (_bakeButton != null && _onBakeClick != null)
            {
                _bakeButton.Click -=
                    _onBakeClick;
            }

            if (_bakeButton != null && _onBakeEnter != null)
            {
                _bakeButton.MouseEnter -=
                    _onBakeEnter;
            }

            if (_bakeButton != null && _onBakeLeave != null)
            {
                _bakeButton.MouseLeave -=
                    _onBakeLeave;
            }

            _onBakeClick = null;

            _onBakeEnter = null;

            _onBakeLeave = null;

            _bakeButton = null;

            if (_updateFacadeButton != null && _onUpdateFacadeClick != null)
            {
                _updateFacadeButton.Click -=
                    _onUpdateFacadeClick;
            }

            if (_updateFacadeButton != null && _onUpdateFacadeEnter != null)
            {
                _updateFacadeButton.MouseEnter -=
                    _onUpdateFacadeEnter;
            }

            if (_updateFacadeButton != null && _onUpdateFacadeLeave != null)
            {
                _updateFacadeButton.MouseLeave -=
                    _onUpdateFacadeLeave;
            }

            _onUpdateFacadeClick = null;

            _onUpdateFacadeEnter = null;

            _onUpdateFacadeLeave = null;

            _updateFacadeButton = null;

            // Cleared before the model teardown. This is why RemoveActionCore reads everything it
            // needs from BuildingMassingView before calling TearDown.
            BuildingMassingView = null;

            TearDownSectionAndModel(() => Model?.TearDown());
        }

        /// <summary>
        /// Refreshes the dimension preview after toggling, because the visible scope of the stack
        /// has changed.
        /// </summary>
        public void ToggleExpanded()
        {
            ToggleSectionExpanded();
            CompositeOperationView?.RefreshDimensionPreviewForStackScope();
        }

        public void ToggleSavedDesignsExpanded()
        {
            SectionContentLayoutHelpers.ToggleExpanderAndRebuild(SavedDesignExpander, Section);
        }

        public void ToggleManualControlsExpanded()
        {
            SectionContentLayoutHelpers.ToggleExpanderAndRebuild(ManualControlsExpander, Section);
        }
        /// <summary>
        /// The parameter hides the class's width constant inside this method. The hint goes to the
        /// same two children as in the constructor.
        /// </summary>
        public void UpdateSavedDesignLayoutWidth(int width)
        {
            SavedDesignSection?.SetLayoutWidthHint(width);
            CompositeOperationView?.SetLayoutWidthHint(width);
        }

        public void RefreshManagedFacadeUpdateButton()
        {
            // `== true` treats a missing building view, which gives null, as having no export, so
            // the button is hidden.
            FormUiHelpers.SetHeaderButtonVisibleCompact(
                _updateFacadeButton,
                BuildingMassingView?.HasManagedFacadeExportForMassing(Model) == true);
        }

        /// <summary>
        /// Refreshes the floor controls and invalidates the section so the change is drawn. With
        /// solve true, it also re-solves the massing through the designer. Invalidate errors are
        /// ignored so a failed repaint cannot block the solve.
        /// </summary>
        internal void ApplyFloorAssignmentsChanges(bool solve = true)
        {
            if (IsViewTornDown)
                return;

            _floorAssignmentsView?.Refresh();


            try
            {
                Section?.ExpandedContainer?.Invalidate();
                Section?.View?.Invalidate();
            }
            catch
            {
            }

            if (!solve)
                return;

            var designer =
                GarriZoPlugin.Instance?.MassingDesigner;

            if (designer == null)
                return;

            // With an Eto application running, SolveMassing is posted to the UI loop and this call
            // returns first. Without an application it runs inline.
            var app = Eto.Forms.Application.Instance;

            if (app != null)
            {
                app.AsyncInvoke(() => designer.SolveMassing());
            }
            else
            {
                designer.SolveMassing();
            }
        }
        /// <summary>
        /// Queued under the "SetTitle" key with CoalesceLatest. Once the title is applied, the
        /// owning building section is rebuilt, the designer's text is updated and plugin state is
        /// saved to the document.
        /// </summary>
        public void SetTitle(string title)
        {
            ForgetHelper.Forget(
                MassingActionRunHelpers.EnqueueMassingUiMutationAsync(
                    "MassingView.SetTitle",
                    BuildMassingActionKey("SetTitle"),
                    DocumentActionDuplicatePolicy.CoalesceLatest,
                    () =>
                    {
                        ApplySectionTitleAndNotify(
                            title,
                            () =>
                            {
                                BuildingMassingView.Section.Rebuild();

                                GarriZoPlugin.Instance
                                    .MassingDesigner
                                    .UpdateText();
                                GarriZoPlugin.Instance.SaveStateToDocument();
                            });
                        return Task.CompletedTask;
                    }),
                "MassingView.SetTitle");
        }

        /// <summary>
        /// Each toggle flips the state relative to the previous one, so two toggles cancel out.
        /// This path uses Allow, unlike SetVisibility, which passes an explicit value and
        /// coalesces.
        /// </summary>
        public void ToggleVisibility()
        {
            ForgetHelper.Forget(
                MassingActionRunHelpers.EnqueueMassingUiMutationAsync(
                    "MassingView.ToggleVisibility",
                    BuildMassingActionKey("ToggleVisible"),
                    DocumentActionDuplicatePolicy.Allow,
                    () =>
                    {
                        ToggleVisibilityAndRebuild(
                            () => GarriZoPlugin.Instance.MassingDesigner.UpdatePreview(true));
                        return Task.CompletedTask;
                    }),
                "MassingView.ToggleVisibility");
        }

        /// <summary>
        /// Carries the target value itself, so only the newest request matters; hence
        /// CoalesceLatest under the "SetVisible" key.
        /// </summary>
        public void SetVisibility(bool visible)
        {
            ForgetHelper.Forget(
                MassingActionRunHelpers.EnqueueMassingUiMutationAsync(
                    "MassingView.SetVisibility",
                    BuildMassingActionKey("SetVisible"),
                    DocumentActionDuplicatePolicy.CoalesceLatest,
                    () =>
                    {
                        SetVisibilityAndRebuild(
                            visible,
                            () => GarriZoPlugin.Instance.MassingDesigner.UpdatePreview(true));
                        return Task.CompletedTask;
                    }),
                "MassingView.SetVisibility");
        }

        /// <summary>
        /// Uses the "SetInput" key, the same key GetSetInputActionKey looks up. While this action
        /// is queued or running, the set-input button shows its busy text and is disabled. The work
        /// is marshalled to the UI thread because it prompts for a selection.
        /// </summary>
        public Task SetNewInput()
        {
            return MassingActionRunHelpers.EnqueueMassingComputeMutationAsync(
                "MassingView.SetNewInput",
                BuildMassingActionKey("SetInput"),
                DocumentActionDuplicatePolicy.RejectIfQueuedOrRunning,
                token => FormUiHelpers.InvokeOnUiThreadAsync(
                    () => SetNewInputCoreAsync(token),
                    "MassingView.SetNewInput.Ui"),
                true,
                BuildMassingActionContext());
        }

        /// <summary>
        /// Prompts for exactly one Brep, with minimum and maximum both 1, and applies it as direct
        /// input to the model. It then rebuilds the dynamic UI and the massing.
        /// ConfigureAwait(true) keeps the continuation on the captured context.
        /// </summary>
        private async Task SetNewInputCoreAsync(CancellationToken token)
        {
            string prompt =
                Model is TowerMassing
                    ? "Select a single polysurface representing the tower."
                    : "Select a single polysurface representing the podium.";

            var objs =
                GarriZoPlugin.Instance.MassingActions.CurrentSelectionService.GetObjects(
                    prompt,
                    ObjectType.Brep,
                    1,
                    1,
                    true,
                    false);

            Brep brep;
            Guid brepId;

            // Anything other than one usable Brep stops here with a console warning and leaves the
            // model unchanged.
            if (!SelectionInputHelpers.TryGetSingleBrep(objs, out brep, out brepId))
            {
                ReleaseConsole.WriteLine(
                    "\u26A0 No valid Brep selected.");

                return;
            }

            // Checked after the selection prompt, which can take any length of time, and before
            // the model is changed.
            if (token.IsCancellationRequested)
                return;

            MassingInputSetupHelper.ApplyDirectBrepInput(Model, brep, brepId);

            // The dynamic UI is rebuilt for the new input before the inline massing rebuild, which
            // receives the same token.
            CompositeOperationView.RebuildDynamicUI();

            await CompositeOperationView
                .RebuildMassingFromInlineAsync(
                    null,
                    token)
                .ConfigureAwait(true);
        }
        /// <summary>
        /// Awaits the queued removal. RejectIfQueuedOrRunning under the "Delete" key refuses a
        /// second removal of the same massing while one is pending, and the remove button tracks
        /// that same key.
        /// </summary>
        public async Task RemoveAction()
        {
            await MassingActionRunHelpers.EnqueueMassingUiMutationAsync(
                "MassingView.RemoveAction",
                GetRemoveActionKey(),
                DocumentActionDuplicatePolicy.RejectIfQueuedOrRunning,
                RemoveActionCore,
                BuildMassingActionContext()).ConfigureAwait(false);
        }

        /// <summary>
        /// Building and massing names attached to queued actions as context, each empty when
        /// unavailable.
        /// </summary>
        private IReadOnlyDictionary<string, object> BuildMassingActionContext()
        {
            return new Dictionary<string, object>
            {
                ["BuildingName"] = BuildingMassingView?.Model?.Name ?? string.Empty,
                ["MassingName"] = Model?.Name ?? string.Empty
            };
        }

        /// <summary>
        /// Detaches this massing from the building: the podium slot and podium view are cleared, or
        /// the tower is removed from both the model and the view list. It then rebuilds the
        /// building section, tears this view down, updates the preview and saves state.
        /// </summary>
        private Task RemoveActionCore()
        {
            // Read before TearDown, which nulls BuildingMassingView. The value is -1 when there is
            // no building model, and then the preview update is skipped.
            int oldId =
                BuildingMassingView?.Model?.Id ?? -1;

            if (Model is PodiumMassing)
            {
                BuildingMassingView.Model.PodiumMassing = null;

                BuildingMassingView.PodiumMassingView = null;
            }
            else
            {
                BuildingMassingView.Model
                    .RemoveTower(Model as TowerMassing);

                BuildingMassingView.TowerMassingViews
                    .Remove(this);
            }

            // The section is marked dirty and rebuilt while BuildingMassingView is still set,
            // because TearDown clears it.
            BuildingMassingView.Section.MarkContentDirty();
            BuildingMassingView.Section.Rebuild();

            TearDown();

            if (oldId >= 0)
            {
                GarriZoPlugin.Instance.MassingDesigner
                    .ApplyPreviewDelta(
                        new[] { oldId },
                        null);
            }

            GarriZoPlugin.Instance.SaveStateToDocument();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Keys combine the action with the building and massing names. The same action on massings
        /// in two different buildings gets two keys, and renaming either changes the key.
        /// </summary>
        private string BuildMassingActionKey(string action)
        {
            return MassingActionRunHelpers.BuildMassingViewActionKey(
                action,
                BuildingMassingView?.Model?.Name,
                Model?.Name);
        }

        /// <summary>
        /// A second call returns early because the handler field is already set. The immediate
        /// refresh sets the initial button state without waiting for a queue change.
        /// </summary>
        private void HookQueueFeedback()
        {
            if (_queueFeedbackChangedHandler != null)
                return;

            _queueFeedbackChangedHandler =
                (_, __) => OnQueueFeedbackChanged();

            var queue = GarriZoPlugin.Instance?.DocumentActionQueue;
            if (queue != null)
                queue.Changed += _queueFeedbackChangedHandler;

            RefreshQueueFeedback();
        }

        /// <summary>
        /// Clearing the field lets a later HookQueueFeedback subscribe again.
        /// </summary>
        private void UnhookQueueFeedback()
        {
            var queue = GarriZoPlugin.Instance?.DocumentActionQueue;
            if (queue != null && _queueFeedbackChangedHandler != null)
                queue.Changed -= _queueFeedbackChangedHandler;

            _queueFeedbackChangedHandler = null;
        }

        /// <summary>
        /// The refresh is posted to the Eto UI loop rather than run on the thread that raised the
        /// event. With no application instance, the change is dropped.
        /// </summary>
        private void OnQueueFeedbackChanged()
        {
            var app = Eto.Forms.Application.Instance;
            app?.AsyncInvoke(() => RefreshQueueFeedback());
        }

        private void RefreshQueueFeedback()
        {
            RefreshRemoveButtonQueueFeedback();
            RefreshSetInputButtonQueueFeedback();
        }

        /// <summary>
        /// While an action with the delete key is active, the button shows the busy text and is
        /// disabled, blocking a second removal from the header. Otherwise the idle text and the
        /// enabled state are restored.
        /// </summary>
        private void RefreshRemoveButtonQueueFeedback()
        {
            if (IsViewTornDown || Section?.RemoveButton == null)
                return;

            DocumentActionUiState state;
            bool active = DocumentActionQueueFeedbackHelpers.TryGetActiveState(
                GetRemoveActionKey(),
                out state);

            if (active)
            {
                Section.RemoveButton.Text = "\u2026";
                Section.RemoveButton.Enabled = false;
            }
            else
            {
                Section.RemoveButton.Text = "\u2298";
                Section.RemoveButton.Enabled = true;
            }
        }

        /// <summary>
        /// Same pattern as the remove button, keyed on the set-input action that SetNewInput
        /// enqueues.
        /// </summary>
        private void RefreshSetInputButtonQueueFeedback()
        {
            if (IsViewTornDown || Section?.SetInputBrepsButton == null)
                return;

            DocumentActionUiState state;
            bool active = DocumentActionQueueFeedbackHelpers.TryGetActiveState(
                GetSetInputActionKey(),
                out state);

            if (active)
            {
                Section.SetInputBrepsButton.Text = "\u2026";
                Section.SetInputBrepsButton.Enabled = false;
            }
            else
            {
                Section.SetInputBrepsButton.Text = "\u270E";
                Section.SetInputBrepsButton.Enabled = true;
            }
        }

        private string GetRemoveActionKey()
        {
            return BuildMassingActionKey("Delete");
        }

        private string GetSetInputActionKey()
        {
            return BuildMassingActionKey("SetInput");
        }

        /// <summary>
        /// Trace helper called inside the apply delegate. It joins marker and detail into one
        /// string and forwards it to TraceApplySavedMassing, so the marker appears both as the
        /// marker field and at the start of the detail. Both try blocks swallow failures.
        /// </summary>
        internal static void vd(
            string marker,
            string detail = null)
        {
            try
            {
                string line =
                    string.IsNullOrWhiteSpace(detail)
                        ? marker
                        : marker + " detail=" + detail;

                try
                {
                    TraceApplySavedMassing(marker, line);
                }
                catch
                {
                }
            }
            catch
            {
            }
        }
    }
    #endregion
}
