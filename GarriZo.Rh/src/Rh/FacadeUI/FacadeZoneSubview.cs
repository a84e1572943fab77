/*
 * Shows one facade zone's operation stack for a single section type (plate, glazing or offset),
 * with an issue marker, a saved-design picker and a manual-controls editor that is built only when
 * first needed. A composite operation arrives either directly or as JSON from the saved-design
 * picker. With solving, it is queued as a compute mutation, marshalled to the UI thread and
 * written into the composite view, after which the zone is solved and plugin state is saved. The
 * subview listens to the operation's issue events and to the expander's expand events, and
 * TearDown detaches both and drops its references. A separate data class holds per-solve counts,
 * timings and issues.
 */
using GarriZo.Facade;
using GarriZo.Facade.Operation_Interfaces;
using GarriZo.Facade.StateManagement;
using GarriZo.Rh;
using GarriZo.Rh.FacadeUI;
using GarriZo.Shared_Elements;
using GarriZo.UI;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Geometry;
using Rhino.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace GarriZo.Rh.FacadeUI
{
    /// <summary>
    /// Binds a FacadeZone model to the base section view; the conduit provider given to the base
    /// returns null while the facade designer form does not exist.
    /// </summary>
    public class FacadeZoneSubview : EntitySectionViewBase<FacadeZone>
    {
        /// <summary>
        /// Fixed width handed to the operation stack container when it is created.
        /// </summary>
        private const int width = 300;

        /// <summary>
        /// With solve true, the work is queued under a key built from the section type and zone key
        /// with the CoalesceLatest duplicate policy, and the callback hops to the UI thread. With
        /// solve false, nothing is queued and no cancellation token applies; the work runs inline,
        /// or is marshalled first when called from a background context.
        /// </summary>
        public async Task ApplyComposite(
            FacadeCompositeOperation op,
            bool solve = true)
        {
            if (solve)
            {
                // ZoneView or its model may be null, in which case whatever key the helper returns
                // for null is used.
                var zoneKey = GarriZo.Facade.FacadeDesignerManagedPreviewHelpers.GetZoneKey(ZoneView?.Model);
                await FacadeActionRunHelpers.EnqueueFacadeComputeMutationAsync(
                    "FacadeZoneSubview.ApplyComposite",
                    FacadeActionRunHelpers.BuildFacadeZoneActionKey("ApplyComposite." + SectionType.ToString(), zoneKey),
                    GarriZo.Execution.DocumentActionDuplicatePolicy.CoalesceLatest,
                    token => FormUiHelpers.InvokeOnUiThreadAsync(
                        async () =>
                        {
                            // Cancellation is checked here before any UI work and again inside
                            // ApplyCompositeAfterAction, because the queued item may wait before
                            // it runs.
                            if (token.IsCancellationRequested)
                            {
                                return;
                            }

                            await ApplyCompositeAfterAction(op, solve, token).ConfigureAwait(true);
                        },
                        "FacadeZoneSubview.ApplyComposite.UiMarshal")).ConfigureAwait(false);
                return;
            }

            if (GarriZo.Execution.ActionRunner.IsBackgroundExecutionContext)
            {
                await FormUiHelpers.InvokeOnUiThreadAsync(
                    () => ApplyCompositeAfterAction(op, solve, CancellationToken.None),
                    "FacadeZoneSubview.ApplyComposite.UiMarshal").ConfigureAwait(false);
                return;
            }

            await ApplyCompositeAfterAction(op, solve, CancellationToken.None).ConfigureAwait(true);
        }

        /// <summary>
        /// Must run on the UI thread, which the guard asserts. The steps run in this order:
        /// validate the section type, make sure the composite view exists, replace its operations,
        /// optionally solve, then save state. When solve is false it returns before saving, so the
        /// document state is not written.
        /// </summary>
        private async Task ApplyCompositeAfterAction(
            FacadeCompositeOperation op,
            bool solve,
            CancellationToken token)
        {
            GarriZo.Execution.ThreadSeparationGuard.ExpectUi("FacadeZoneSubview.ApplyComposite");

            if (token.IsCancellationRequested)
            {
                return;
            }

            // Only these three types have an operation stack on the zone (see
            // GetSectionCompositeOperation), so any other type is rejected with a console warning.
            if (SectionType != SectionType.Plate
                && SectionType != SectionType.Glazing
                && SectionType != SectionType.Offset)
            {
                ReleaseConsole.WriteLine("⚠ Invalid operation type.");
                return;
            }

            // ReplaceOperations writes into CompositeOperationView, so the lazy view must exist
            // even if the manual controls were never expanded.
            EnsureCompositeOperationViewInitialized();
            if (!FacadeCompositeApplyHelpers.ReplaceOperations(CompositeOperationView, op, GarriZoPlugin.Instance.LayerUtils))
            {
                ReleaseConsole.WriteLine("⚠ Could not apply facade operations.");
                return;
            }

            if (!solve)
            {
                return;
            }

            // The solve is skipped if the zone view is gone or the token was cancelled, but the
            // document state is still saved below.
            if (ZoneView != null && !token.IsCancellationRequested)
            {
                await ZoneView.SolveFacadeAsync(true, token).ConfigureAwait(true);
            }

            GarriZoPlugin.Instance.SaveStateToDocument();
        }

        /// <summary>
        /// Passed to SavedDesignSection as its apply callback, so a chosen saved design arrives
        /// here as a JSON string.
        /// </summary>
        public async Task ApplyCompositeFacade(string json)
        {
            if (GarriZo.Execution.ActionRunner.IsBackgroundExecutionContext)
            {
                await FormUiHelpers.InvokeOnUiThreadAsync(
                    () => ApplyCompositeFacadeAfterUi(json),
                    "FacadeZoneSubview.ApplyCompositeFacade.UiMarshal").ConfigureAwait(false);
                return;
            }

            await ApplyCompositeFacadeAfterUi(json).ConfigureAwait(true);
        }

        /// <summary>
        /// Deserializes the saved data, rebuilds an operation for this subview's section type, then
        /// applies it through ApplyComposite with the default solve of true, so it always goes
        /// through the queued compute path.
        /// </summary>
        private async Task ApplyCompositeFacadeAfterUi(string json)
        {
            GarriZo.Execution.ThreadSeparationGuard.ExpectUi("FacadeZoneSubview.ApplyCompositeFacade");

            // 1️⃣ Parse + Deserialize
            if (!JsonImportHelpers.TryDeserialize(
                json,
                out FacadeOperationSaveData saveData,
                "⚠ Invalid or empty JSON string.",
                "⚠ Failed to parse composite: "))
            {
                // The two warning texts are passed to the helper for its own reporting, so this
                // method only stops.
                return;
            }

            var op = FacadeOperationFactory.OperationFromSaveData(
                SectionType,
                saveData.Parameters,
                GarriZoPlugin.Instance.LayerUtils);

            await ApplyComposite(op).ConfigureAwait(true);
        }

        public FacadeZoneView ZoneView { get; set; }
        public SectionType SectionType { get; }
        public FacadeCompositeOperationView CompositeOperationView { get; set; }
        public Expander SavedDesignExpander { get; set; }
        public Expander ManualControlsExpander { get; set; }
        public SavedDesignSection SavedDesignSection { get; set; }
        /// <summary>
        /// Last issue state shown on the label. SetStatus compares against it to skip redundant
        /// repaints. It starts false, so an initial SetStatus(false) leaves the empty label
        /// untouched.
        /// </summary>
        private bool _hasIssueCached { get; set; }

        /// <summary>
        /// Kept so TearDown can detach the same delegate instance from the expander.
        /// </summary>
        private EventHandler<EventArgs> _onManualControlsExpandedChanged;
        /// <summary>
        /// Width to apply to children that do not exist yet, chiefly the lazily built composite
        /// view; 0 means no hint.
        /// </summary>
        private int _pendingLayoutWidthHint;
        /// <summary>
        /// Stops EnsureCompositeOperationViewInitialized from re-entering while a view is being
        /// built.
        /// </summary>
        private bool _compositeInitInProgress;

        /// <summary>
        /// Updates the status label from the cached issue state, without recompute.
        /// </summary>
        public void UpdateStatusFromModel()
        {
            // A missing operation (no model or an unsupported section type) counts as no issue.
            var op = GetSectionCompositeOperation();
            var hasIssue = op?.HasIssue ?? false;
            SetStatus(hasIssue);
        }

        public Eto.Forms.Label StatusLabel { get; private set; }
        public StackLayout OperationStack { get; set; }
        private StackLayout _contentLayout = new StackLayout
        {
            Spacing = 10,
            Padding = new Eto.Drawing.Padding(0),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            BackgroundColor = UiTheme.SectionBackground
        };
        private StackLayout _header = new StackLayout
        {
            Spacing = 0,
            Padding = new Eto.Drawing.Padding(0),
            Orientation = Orientation.Horizontal,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            BackgroundColor = UiTheme.SectionBackground
        };
        private UITooltip _tipMgr = new UITooltip(0.1);

        /// <summary>
        /// Stored delegate so the same instance can be removed from the operation's
        /// IssueStatusChanged in TearDown.
        /// </summary>
        private EventHandler<bool> _onIssueStatusChanged;

        /// <summary>
        /// The status label is created before the first SetStatus call, because SetStatus does
        /// nothing while the label is null. The saved-design and manual-control expanders start
        /// collapsed. The header is added before CreateSection builds the outer section.
        /// </summary>
        public FacadeZoneSubview(
            FacadeZone model,
            FacadeZoneView zoneView,
            SectionType type)
            : base(model, "FacadeViewBase", () =>
            {
                var form = GarriZoPlugin.Instance.FacadeDesigner;
                return form is null ? null : form.Conduit;
            })
        {
            var totalSw = System.Diagnostics.Stopwatch.StartNew();
            var sw = System.Diagnostics.Stopwatch.StartNew();
            ZoneView = zoneView;
            SectionType = type;
            // Falls back to 0 (no hint) when the plugin or facade form is not available.
            _pendingLayoutWidthHint = GarriZoPlugin.Instance?.FacadeForm?.GetCurrentSavedDesignLayoutWidthHint() ?? 0;

            sw.Restart();
            StatusLabel = CreateStatusLabel();
            GarriZo.UI.TooltipAttachHelpers.AttachDescribedTrees(_tipMgr, StatusLabel, fallbackToCommonText: true);
            _onIssueStatusChanged += OnIssueStatusChanged;
            // The subscription is made only if the zone currently has an operation for this
            // section type; otherwise the marker is not refreshed by events.
            var zoneOp = GetSectionCompositeOperation();
            if (zoneOp != null)
            {
                zoneOp.IssueStatusChanged += _onIssueStatusChanged;
            }
            SetStatus(zoneOp?.HasIssue ?? false);

            // ApplyCompositeFacade is the callback, so picking a saved design triggers the JSON
            // apply path.
            SavedDesignSection = new SavedDesignSection(SectionType, ApplyCompositeFacade);
            if (_pendingLayoutWidthHint > 0)
            {
                SavedDesignSection.SetLayoutWidthHint(_pendingLayoutWidthHint);
            }
            SavedDesignExpander = SectionContentLayoutHelpers.CreateSavedDesignExpander(SavedDesignSection, expanded: false);

            // The placeholder stays until the manual controls are first expanded, when
            // EnsureCompositeOperationViewInitialized swaps it out.
            OperationStack = SectionContentLayoutHelpers.CreateOperationStack(width, CreateOperationStackPlaceholder());
            ManualControlsExpander = SectionContentLayoutHelpers.CreateOperationStackExpander(OperationStack, expanded: false);
            // Defers building the composite operation view until the user opens the manual
            // controls, so creating the subview does not pay for it.
            _onManualControlsExpandedChanged = (_, __) =>
            {
                if (ManualControlsExpander?.Expanded == true)
                {
                    EnsureCompositeOperationViewInitialized();
                }
            };
            ManualControlsExpander.ExpandedChanged += _onManualControlsExpandedChanged;

            _contentLayout = SectionContentLayoutHelpers.CreateStandardContentLayout(
                SavedDesignExpander,
                ManualControlsExpander);

            _header.Items.Add(StatusLabel);
            _header.Items.Add(new Label { Text = $"{SectionType} Operations", Font = new Font("Arial", 12f, FontStyle.Bold) });
            // Inserted at index 0 so the header sits above both expanders.
            _contentLayout.Items.Insert(0, _header);
            sw.Stop();
            LogSubviewProfile($"zone_subview_ctor_layout section={SectionType} zone={ZoneView?.Model?.Name ?? "<null>"} ms={sw.ElapsedMilliseconds}");

            sw.Restart();
            // Only content building and expand toggling are wired; remove, visibility and title
            // handlers do nothing for this section.
            Section = CreateSection(
                buildContents: BuildContents,
                removeAction: () => Task.CompletedTask,
                toggleExpanded: ToggleExpanded,
                toggleVisibility: () => { },
                setTitle: _ => { },
                sectionType: type
            );
            sw.Stop();
            totalSw.Stop();
            LogSubviewProfile($"zone_subview_ctor_end section={SectionType} zone={ZoneView?.Model?.Name ?? "<null>"} totalMs={totalSw.ElapsedMilliseconds} createSectionMs={sw.ElapsedMilliseconds}");
        }

        private Eto.Forms.Label CreateStatusLabel()
        {
            var tip = new Label
            {
                Text = "",
                Width = 16,
                Height = 25,
                TextAlignment = TextAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Font = new Font("Arial", 12f, FontStyle.Bold)
            };
            // TooltipDescriptions.Describe supplies the label that is returned; the constructor
            // then attaches the described tree to the tooltip manager.
            return TooltipDescriptions.Describe(tip, "Shows a warning if this section contains a rule violation or error.");
        }

        /// <summary>
        /// Guards run in order: torn down, no Eto application, no label, unchanged value. For
        /// example, going from false to true sets the text to "!" with an explanatory tooltip, and
        /// going back clears both. The header is then invalidated so it redraws.
        /// </summary>
        private void SetStatus(bool hasIssue)
        {
            if (IsViewTornDown)
            {
                return;
            }
            if (Application.Instance == null)
            {
                return;
            }

            if (StatusLabel == null)
            {
                return;
            }
            if (hasIssue == _hasIssueCached)
            {
                return;
            }

            _hasIssueCached = hasIssue;
            StatusLabel.Text = hasIssue ? "!" : "";
            StatusLabel.ToolTip = hasIssue ? "This section has an issue in its composite operation stack." : null;
            StatusLabel.Invalidate();
            _header?.Invalidate();
        }

        public void ToggleExpanded()
        {
            ToggleSectionExpanded();
        }

        public void SetExpanded(bool expanded)
        {
            SetSectionExpanded(expanded);
        }

        /// <summary>
        /// Stores the width for a composite view not yet built and forwards it to the children that
        /// already exist.
        /// </summary>
        public void UpdateSavedDesignLayoutWidth(int width)
        {
            _pendingLayoutWidthHint = width;
            SavedDesignSection?.SetLayoutWidthHint(width);
            CompositeOperationView?.SetLayoutWidthHint(width);
        }

        /// <summary>
        /// Content builder passed to CreateSection; it places the prebuilt layout into the
        /// section's content stack.
        /// </summary>
        public void BuildContents(StackLayout content)
        {
            content.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            content.Items.Add(_contentLayout);
        }

        private static readonly object _subviewProfileLogLock = new object();

        private static void LogSubviewProfile(string message)
        {
        }

        /// <summary>
        /// The event may be raised off the UI thread, so the update is posted with AsyncInvoke.
        /// Teardown is checked again inside each deferred step, because the view may be torn down
        /// before it runs. With an action runner the update goes through it using the Eto UI
        /// preset; otherwise it is applied directly. Exceptions are sent to the crash reporter
        /// rather than escaping the posted callback.
        /// </summary>
        private void OnIssueStatusChanged(object sender, bool hasIssue)
        {
            if (IsViewTornDown)
            {
                return;
            }
            Application.Instance.AsyncInvoke(() =>
            {
                try
                {
                    if (IsViewTornDown)
                    {
                        return;
                    }

                    var runner = GarriZoPlugin.Instance?.ActionRunner;
                    if (runner == null)
                    {
                        SetStatus(hasIssue);
                        return;
                    }

                    runner.Run("FacadeZoneSubview.OnIssueStatusChanged", () =>
                    {
                        if (IsViewTornDown)
                        {
                            return;
                        }

                        SetStatus(hasIssue);
                    }, ActionRunOptionPresets.EtoUi());
                }
                catch (System.Exception ex)
                {
                    GarriZo.Execution.CrashReporter.TryWriteReport(
                        "FacadeZoneSubview.OnIssueStatusChanged.UiDispatch",
                        ex,
                        ActionRunOptionPresets.EtoUi());
                }
            });
        }

        public void TearDown()
        {
            // BeginTearDown returning false means teardown already started, so repeated calls do
            // nothing.
            if (!BeginTearDown())
            {
                return;
            }

            try
            {
                // The operation is looked up again from the model, which may be stale during a
                // rebuild; failures here are swallowed.
                var zoneOp = GetSectionCompositeOperation();
                if (zoneOp != null && _onIssueStatusChanged != null)
                {
                    zoneOp.IssueStatusChanged -= _onIssueStatusChanged;
                }
            }
            catch
            {
                // Ignore stale operation listener cleanup during document/UI rebuild.
            }
            _onIssueStatusChanged = null;

            if (ManualControlsExpander != null && _onManualControlsExpandedChanged != null)
            {
                ManualControlsExpander.ExpandedChanged -= _onManualControlsExpandedChanged;
            }
            _onManualControlsExpandedChanged = null;

            // Child views are torn down only after the listeners are detached, so no event reaches
            // a half-dismantled subview.
            CompositeOperationView?.TearDown();
            SavedDesignSection?.TearDown();
            _tipMgr?.Dispose();
            _tipMgr = null;
            try
            {
                SectionContentLayoutHelpers.TearDownSectionContent(
                    _contentLayout,
                    SavedDesignExpander,
                    ManualControlsExpander,
                    OperationStack);
                _header?.Items.Clear();
            }
            catch
            {
            }
            StatusLabel = null;
            SavedDesignSection = null;
            SavedDesignExpander = null;
            ManualControlsExpander = null;
            ZoneView = null;
            CompositeOperationView = null;
            // Runs last, after every read of Model and the child views above.
            TearDownSectionAndModel(() => { });
        }

        /// <summary>
        /// Maps the section type to the zone's matching operation stack; returns null when there is
        /// no model or the type is not plate, glazing or offset.
        /// </summary>
        private FacadeCompositeOperation GetSectionCompositeOperation()
        {
            var zone = Model;
            if (zone == null) return null;
            switch (SectionType)
            {
                case SectionType.Plate:
                    return zone.PlateOperations;
                case SectionType.Glazing:
                    return zone.GlazingOperations;
                case SectionType.Offset:
                    return zone.OffsetOperations;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Builds the composite operation view at most once. The flag is reset in finally, so if
        /// the view constructor throws, CompositeOperationView stays null and the next call tries
        /// again.
        /// </summary>
        private void EnsureCompositeOperationViewInitialized()
        {
            if (CompositeOperationView != null || _compositeInitInProgress)
            {
                return;
            }

            _compositeInitInProgress = true;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                CompositeOperationView = new FacadeCompositeOperationView(this, SectionType);
                if (_pendingLayoutWidthHint > 0)
                {
                    CompositeOperationView.SetLayoutWidthHint(_pendingLayoutWidthHint);
                }
                if (OperationStack != null)
                {
                    // Clears the placeholder label before adding the real view, stretched to fill
                    // the stack.
                    OperationStack.Items.Clear();
                    OperationStack.Items.Add(new StackLayoutItem(CompositeOperationView, HorizontalAlignment.Stretch, expand: true));
                    OperationStack.Invalidate();
                }
                // Refreshes the marker now that the view exists, in case the issue state changed
                // while the stack was unloaded.
                SetStatus(GetSectionCompositeOperation()?.HasIssue ?? false);
            }
            finally
            {
                sw.Stop();
                _compositeInitInProgress = false;
                LogSubviewProfile($"zone_subview_lazy_init section={SectionType} zone={ZoneView?.Model?.Name ?? "<null>"} ms={sw.ElapsedMilliseconds}");
            }
        }

        /// <summary>
        /// Muted hint shown inside the collapsed manual-controls stack until the real view is
        /// loaded.
        /// </summary>
        private static Eto.Forms.Control CreateOperationStackPlaceholder()
        {
            return new Eto.Forms.Panel
            {
                Padding = new Padding(0),
                Content = new Eto.Forms.Label
                {
                    Text = "Expand to load operations...",
                    TextColor = UiTheme.MutedText
                }
            };
        }
    }

    /// <summary>
    /// Data holder for one zone solve: flags for geometry change and the no-operations fast path,
    /// input and operation counts, per-phase durations in milliseconds, and lists of issues and
    /// diagnostic lines, both initialised empty rather than null.
    /// </summary>
    public sealed class FacadeZoneSolveSnapshot
    {
        public bool GeometryChanged { get; set; }
        public bool FastPathNoOperations { get; set; }
        public int InputBrepCount { get; set; }
        public int OperationCount { get; set; }
        public long TotalSolveMs { get; set; }
        public long GetAllOpsMs { get; set; }
        public long FastPathSyncMs { get; set; }
        public long WireOptionalMs { get; set; }
        public long WireRequiredMs { get; set; }
        public long ApplyMs { get; set; }
        public long IssueScanMs { get; set; }
        public List<GarriZo.Core.Validation.RebuildResult> Issues { get; set; } = new List<GarriZo.Core.Validation.RebuildResult>();
        public List<string> SolveDiagnostics { get; set; } = new List<string>();
    }
}
