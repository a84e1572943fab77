/*
 * Displays a massing's operation stack as rows, adds a visual floor-split marker row at the phase
 * boundary, and drives rebuilds of the massing geometry. A rebuild starts in
 * RequestRebuildMassingFrom, which debounces on the UI thread and then calls RebuildMassingFrom.
 * That call enqueues RebuildMassingFromAsync, which runs ComputeRebuild on a pool thread.
 * ApplyRebuildResult then runs on the UI thread, but only if the captured version still equals
 * _rebuildApplyVersion. Each instance keeps its selection-preview and visibility state in static
 * collections under its own _previewScopeKey, guarded by _selectionPreviewSync, and
 * PublishAggregatedSelectionToConduit merges every visible entry into the display conduit.
 * TearDown bumps the version, removes this view's static entries, republishes, and releases the
 * controls.
 */
using GarriZo;
using GarriZo.Core.Validation;
using GarriZo.DetailedMassing;
using GarriZo.DetailedMassing.Operation_Interfaces;
using GarriZo.DetailedMassing.Operations;
using GarriZo.Execution;
using GarriZo.MassingUI;
using GarriZo.Shared_Elements;
using GarriZo.UI;
using GarriZo.Visualization;
using Eto.Drawing;
using Eto.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Rhino.Display;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Button = Eto.Forms.Button;
using Control = Eto.Forms.Control;
using DropDown = Eto.Forms.DropDown;
using Label = Eto.Forms.Label;
using MessageBox = Eto.Forms.MessageBox;
using TextBox = Eto.Forms.TextBox;
using Transform = Rhino.Geometry.Transform;

namespace GarriZo.Rh.MassingUI
{

    public class CompositeOperationView : CompositeOperationViewBase<OperationView>
    {

        /// <summary>
        /// Set once by TearDown; rebuild callbacks, UI applies and preview refreshes check it so
        /// that none of them act on a torn-down view.
        /// </summary>
        bool _isTornDown;
        public bool IsTornDown => _isTornDown;

        /// <summary>
        /// Shows or hides rebuild failures; it is null only after TearDown, and ApplyRebuildResult
        /// returns early in that case.
        /// </summary>
        ErrorBanner _errorBanner;
        /// <summary>
        /// Token source of the pending debounce; the debounced callback compares its argument with
        /// this field to drop firings replaced by a later request, and clears it when it fires.
        /// </summary>
        CancellationTokenSource _rebuildDebounceCts;
        /// <summary>
        /// Last non-null operation passed to RequestRebuildMassingFrom; a null argument keeps the
        /// earlier value, and the field is read and cleared only when the debounced rebuild
        /// actually runs.
        /// </summary>
        object _pendingRebuildFromOperation;
        /// <summary>
        /// Incremented by every rebuild start and by TearDown; a rebuild applies its result only if
        /// its captured version still equals this field. Example: rebuild A takes 5, rebuild B
        /// takes 6, so A's result is dropped when it arrives because 5 != 6.
        /// </summary>
        int _rebuildApplyVersion;

        /// <summary>
        /// Disposed and set to null in TearDown.
        /// </summary>
        private UITooltip _tipMgr = new UITooltip(0.1);
        public MassingView MassingView { get; set; }
        public MassingCompositeOperation CompositeOperation { get; }
        /// <summary>
        /// Runner options carrying the building and massing names in Context; set to null in
        /// TearDown, after which the debounced path falls back to ActionRunOptionPresets.EtoUi().
        /// </summary>
        ActionRunOptions _options { get; set; }

        /// <summary>
        /// Selection deltas for this view only, refilled by RebuildSelectionDeltaCache and copied
        /// into the static registry under _previewScopeKey.
        /// </summary>
        readonly List<OperationSelectionDelta> _cachedSelectionDeltas = new();
        /// <summary>
        /// Keyed by operation instance; filled lazily by GetDimensionColor, overwritten by
        /// SetDimensionColor, and emptied by ClearOps and TearDown.
        /// </summary>
        readonly Dictionary<MassingOperation, System.Drawing.Color> _dimensionColorByOperation = new();
        /// <summary>
        /// Created once by EnsureFloorSplitPlaceholder and never added to OperationViews, so only
        /// GetViewsForRender puts it into the rendered list.
        /// </summary>
        OperationView _floorSplitPlaceholderView;
        /// <summary>
        /// Passed to the dimension preview service as the boundary color; changed through
        /// SetFloorSplitBoundaryColor.
        /// </summary>
        System.Drawing.Color _floorSplitBoundaryColor = System.Drawing.Color.FromArgb(44, 160, 44);

        // Live base+diff: one key per composite stack view instance.
        readonly int _previewScopeKey = RuntimeHelpers.GetHashCode(new object());
        /// <summary>
        /// Reused buffer returned by GetViewsForRender; it is cleared and refilled on every call,
        /// so a caller must not hold it across renders.
        /// </summary>
        readonly List<OperationView> _renderViews = new();

        /// <summary>
        /// Six operation types in a fixed order; unlike _operationTypeToName it has no FloorHeights
        /// entry.
        /// </summary>
        static readonly MassingOperationType[] _selectorOrder = new[]
        {
            MassingOperationType.VerticalSplit,
            MassingOperationType.VerticalScaleToFloorRange,
            MassingOperationType.Recess,
            MassingOperationType.FilletVerticalEdges,
            MassingOperationType.IterativeRecess,
            MassingOperationType.IterativeRotate,
        };

        /// <summary>
        /// Maps each of seven operation types to a type-name string.
        /// </summary>
        static readonly Dictionary<MassingOperationType, string> _operationTypeToName = new()
        {
            { MassingOperationType.VerticalSplit, "VerticalSplitOperation" },
            { MassingOperationType.VerticalScaleToFloorRange, "VerticalScaleToFloorRangeOperation" },
            { MassingOperationType.Recess, "RecessOperation" },
            { MassingOperationType.FilletVerticalEdges, "FilletVerticalEdgesOperation" },
            { MassingOperationType.IterativeRecess, "IterativeRecessOperation" },
            { MassingOperationType.IterativeRotate, "IterativeRotateOperation" },
            { MassingOperationType.FloorHeights, "FloorHeightsOperation" },
        };
        /// <summary>
        /// Seven colors handed out in this order by PickNextAvailableDimensionColor, taking the
        /// first one not already assigned.
        /// </summary>
        static readonly System.Drawing.Color[] _dimensionPalette =
        {
            System.Drawing.Color.FromArgb(31, 119, 180),
            System.Drawing.Color.FromArgb(214, 39, 40),
            System.Drawing.Color.FromArgb(255, 127, 14),
            System.Drawing.Color.FromArgb(148, 103, 189),
            System.Drawing.Color.FromArgb(140, 86, 75),
            System.Drawing.Color.FromArgb(227, 119, 194),
            System.Drawing.Color.FromArgb(23, 190, 207),
        };
        /// <summary>
        /// One lock shared by all instances; it guards the four static collections below, because
        /// views on different massings read and write them.
        /// </summary>
        static readonly object _selectionPreviewSync = new();
        // One selection highlight payload per composite view (keyed by _previewScopeKey).
        static readonly Dictionary<int, List<OperationSelectionDelta>> _selectionDeltasByMassingKey = new();
        /// <summary>
        /// Preview keys whose selection deltas should be drawn; PublishAggregatedSelectionToConduit
        /// includes only the deltas of keys in this set.
        /// </summary>
        static readonly HashSet<int> _selectionVisibleMassingKeys = new();
        /// <summary>
        /// Preview keys of views whose three expanders were all open at their last refresh; written
        /// by SetPreviewScopeVisibleForThisView.
        /// </summary>
        static readonly HashSet<int> _previewScopeVisibleKeys = new();
        // Massing document identity: RuntimeHelpers.GetHashCode(Massing model).
        static readonly HashSet<int> _previewScopeVisibleMassingModelKeys = new();

        /// <summary>
        /// Builds one OperationView per operation in list order, with the error banner added above
        /// the stack. GetViewsForRender also creates the floor-split placeholder on demand, so the
        /// marker does not depend on the final call here.
        /// </summary>
        public CompositeOperationView(MassingView massingView, int width)
        {
            this.Spacing = 3;
            this.MassingView = massingView;
            this.CompositeOperation = massingView.Model.MassingCompositeOperation;
            for (int i = 0; i < CompositeOperation.Operations.Count; i++)
            {
                var op = CompositeOperation.Operations[i];

                OperationViews.Add(new(this, op));
            }
            _options = new ActionRunOptions
            {
                Source = ActionCallSource.EtoUI
            };
            // BuildingMassingView is dereferenced without a null check here, so the massing view
            // must already belong to a building view.
            _options.Context["BuildingName"] = this.MassingView.BuildingMassingView.Model.Name;
            _options.Context["MassingName"] = this.MassingView.Model.Name;

            _errorBanner = new ErrorBanner(DismissError);
            // The banner goes in first so it sits above the operation rows; it stretches
            // horizontally and is not expanded vertically.
            this.Items.Add(new StackLayoutItem(_errorBanner, HorizontalAlignment.Stretch, false));
            this.Items.Add(StackView);
            RebuildDynamicUI();
            RebuildSelectionDeltaCache();
            EnsureFloorSplitPlaceholder();
        }

        /// <summary>
        /// Idempotent: returns at once if the placeholder already exists, so calling it before
        /// every render is cheap.
        /// </summary>
        void EnsureFloorSplitPlaceholder()
        {
            if (_floorSplitPlaceholderView != null)
            {
                return;
            }

            // Visual-only row for render boundary UX; it does not participate in op execution.
            _floorSplitPlaceholderView = new OperationView(this, "Floorplate Split", "Phase boundary marker for the always-included floor split stage.", MoveFloorSplitBoundaryUp, MoveFloorSplitBoundaryDown);
        }

        /// <summary>
        /// The boundary is the index of the first operation in AdditiveAfterFloorSplit, or Count if
        /// there is none; null entries never match. Example: phases [Pre, Pre, Additive, Pre] give
        /// 2, [Pre, Pre] give 2 (Count), and an empty list gives 0.
        /// </summary>
        int GetFloorSplitBoundaryIndex()
        {
            var ops = CompositeOperation?.Operations ?? new List<MassingOperation>();
            var firstAdditive = ops.FindIndex(op => op != null && op.Phase == MassingOperationPhase.AdditiveAfterFloorSplit);
            return firstAdditive >= 0 ? firstAdditive : ops.Count;
        }

        /// <summary>
        /// Marks the operation just above the boundary as additive, so the boundary index drops to
        /// that operation. Example: boundary 2 sets ops[1] additive, and the new boundary is 1. It
        /// does nothing at index 0, then rebuilds the rows and the massing.
        /// </summary>
        void MoveFloorSplitBoundaryUp()
        {
            var ops = CompositeOperation?.Operations;
            if (ops == null || ops.Count == 0)
            {
                return;
            }

            int boundaryIndex = GetFloorSplitBoundaryIndex();
            if (boundaryIndex <= 0)
            {
                return;
            }

            var prevOp = ops[boundaryIndex - 1];
            if (prevOp == null)
            {
                return;
            }

            prevOp.Phase = MassingOperationPhase.AdditiveAfterFloorSplit;
            RebuildDynamicUI();
            RebuildMassingFrom();
        }

        /// <summary>
        /// Marks the first additive operation as pre-split, so the boundary moves to the next
        /// additive operation, or to Count if there is none. Example: phases [Pre, Add, Add] give
        /// boundary 1; ops[1] becomes Pre and the boundary is 2. It does nothing when the boundary
        /// is already Count.
        /// </summary>
        void MoveFloorSplitBoundaryDown()
        {
            var ops = CompositeOperation?.Operations;
            if (ops == null || ops.Count == 0)
            {
                return;
            }

            int boundaryIndex = GetFloorSplitBoundaryIndex();
            if (boundaryIndex >= ops.Count)
            {
                return;
            }

            var nextOp = ops[boundaryIndex];
            if (nextOp == null)
            {
                return;
            }

            nextOp.Phase = MassingOperationPhase.FloorSplitPreHeightSplit;
            RebuildDynamicUI();
            RebuildMassingFrom();
        }

        /// <summary>
        /// Inserts the marker before the view at the boundary index, or appends it when the
        /// boundary is at or past the view count. Example with three views: boundary 1 gives [v0,
        /// marker, v1, v2] and boundary 3 gives [v0, v1, v2, marker]. The boundary counts
        /// operations while the loop counts views, so the two must stay one to one.
        /// </summary>
        protected override IReadOnlyList<OperationView> GetViewsForRender()
        {
            EnsureFloorSplitPlaceholder();
            _renderViews.Clear();
            int boundary = GetFloorSplitBoundaryIndex();
            int count = OperationViews.Count;
            for (int i = 0; i < count; i++)
            {
                if (i == boundary && _floorSplitPlaceholderView != null)
                {
                    _renderViews.Add(_floorSplitPlaceholderView);
                }

                _renderViews.Add(OperationViews[i]);
            }

            if (boundary >= count && _floorSplitPlaceholderView != null)
            {
                _renderViews.Add(_floorSplitPlaceholderView);
            }

            return _renderViews;
        }
        internal bool SupportsDimensionPreview(MassingOperation operation)
        {
            return OperationDimensionPreviewService.SupportsOperation(operation);
        }

        /// <summary>
        /// Null gives false; otherwise the operation qualifies if either dimension preview or
        /// selection-delta preview supports it.
        /// </summary>
        internal bool SupportsConduitColor(MassingOperation operation)
        {
            if (operation == null)
            {
                return false;
            }

            return SupportsDimensionPreview(operation) || SupportsSelectionDeltaPreview(operation);
        }

        /// <summary>
        /// Marks each palette index whose ARGB equals an assigned color and returns the first
        /// unmarked entry. When all seven are taken, it cycles by assignment count, so the eighth
        /// operation gets index 7 % 7 = 0. Custom colors outside the palette occupy no index.
        /// </summary>
        System.Drawing.Color PickNextAvailableDimensionColor()
        {
            if (_dimensionPalette.Length == 0)
            {
                return System.Drawing.Color.DodgerBlue;
            }

            var usedPaletteIndices = new HashSet<int>();
            foreach (var used in _dimensionColorByOperation.Values)
            {
                for (int i = 0; i < _dimensionPalette.Length; i++)
                {
                    if (_dimensionPalette[i].ToArgb() == used.ToArgb())
                    {
                        usedPaletteIndices.Add(i);
                    }
                }
            }

            for (int i = 0; i < _dimensionPalette.Length; i++)
            {
                if (!usedPaletteIndices.Contains(i))
                {
                    return _dimensionPalette[i];
                }
            }

            return _dimensionPalette[_dimensionColorByOperation.Count % _dimensionPalette.Length];
        }

        /// <summary>
        /// Idempotent. Bumping the version makes any in-flight rebuild skip its UI apply. This
        /// view's static preview entries are removed before republishing, so the conduit then shows
        /// only the other views' selections.
        /// </summary>
        public void TearDown()
        {
            if (_isTornDown) return;
            _isTornDown = true;

            Interlocked.Increment(ref _rebuildApplyVersion);

            // Symmetric teardown: only this stack's dimensions and selection preview. No global conduit clear.
            OperationDimensionPreviewService.ClearMassing(MassingView?.Model, _previewScopeKey);
            RemoveSelectionPreviewStateForThisView();
            RemovePreviewScopeStateForThisView();
            PublishAggregatedSelectionToConduit();
            PublishAggregatedPreviewFlagsToConduit();

            // Cancels any pending debounced rebuild, and the pending operation is dropped along
            // with it.
            FormUiHelpers.CancelAndDispose(ref _rebuildDebounceCts);
            _pendingRebuildFromOperation = null;
            _dimensionColorByOperation.Clear();

            StackView.Items.Clear();
            // The placeholder is not in OperationViews, so it is torn down separately below.
            TearDownViewsAll(v => v?.TearDown());
            OperationViews.Clear();

            if (_floorSplitPlaceholderView != null)
            {
                _floorSplitPlaceholderView.TearDown();
                _floorSplitPlaceholderView = null;
            }
            _renderViews.Clear();
            if (_tipMgr != null) { UiTeardownHelpers.TryDispose(_tipMgr); _tipMgr = null; }
            if (_errorBanner != null)
            {
                _errorBanner.TearDown();
                _errorBanner = null;
            }

            // Failures while clearing the final items are ignored so that the rest of teardown
            // still completes.
            try
            {
                UiTeardownHelpers.TryClearItems(StackView);
                UiTeardownHelpers.TryClearItems(this);
            }
            catch
            {
            }

            MassingView = null;
            _options = null;
        }
        /// <summary>
        /// Merges requests made within debounceMs (75 ms by default) into one rebuild. The
        /// operation used is whatever _pendingRebuildFromOperation holds when the timer fires, not
        /// the argument of the last call. The rebuild goes through the plugin's action runner when
        /// one exists, and runs directly otherwise.
        /// </summary>
        public void RequestRebuildMassingFrom(object fromOperation = null, int debounceMs = 75)
        {
            if (_isTornDown) return;

            if (fromOperation != null)
            {
                _pendingRebuildFromOperation = fromOperation;
            }

            MassingUiPerfTrace.Write("request_rebuild_massing_from", $"debounceMs={debounceMs} from={fromOperation?.GetType().Name ?? "null"}");
            FormUiHelpers.RequestDebouncedOnUi(
                ref _rebuildDebounceCts,
                debounceMs,
                next =>
                {
                    // Drops the firing if the view is torn down or a later request has replaced
                    // the token source this callback belongs to.
                    if (_isTornDown || !ReferenceEquals(_rebuildDebounceCts, next))
                    {
                        return;
                    }

                    // Cleared before the rebuild runs so that a request made during it starts a
                    // new debounce instead of matching this one.
                    _rebuildDebounceCts = null;
                    var tok = next.Token;
                    MassingUiPerfTrace.Write("request_rebuild_massing_from_fire", $"pending={_pendingRebuildFromOperation?.GetType().Name ?? "null"} canceled={tok.IsCancellationRequested}");
                    var runner = GarriZoPlugin.Instance?.ActionRunner;
                    if (runner == null)
                    {
                        if (tok.IsCancellationRequested)
                        {
                            return;
                        }

                        var op = _pendingRebuildFromOperation;
                        _pendingRebuildFromOperation = null;
                        RebuildMassingFrom(op);
                        return;
                    }

                    // The runner may execute the body later, so teardown and cancellation are
                    // checked again inside it.
                    runner.Run("Massing.CompositeOperationView.RequestRebuildMassingFrom", () =>
                    {
                        if (_isTornDown || tok.IsCancellationRequested)
                        {
                            return;
                        }
                        var op = _pendingRebuildFromOperation;
                        _pendingRebuildFromOperation = null;
                        RebuildMassingFrom(op);
                    }, _options ?? ActionRunOptionPresets.EtoUi());
                },
                "Massing.CompositeOperationView.RequestRebuildMassingFrom.UiDispatch",
                "Massing.CompositeOperationView.RequestRebuildMassingFrom.Debounce");
        }

        protected override Eto.Forms.Control GetClearButtonOrNull()
        {
            return null;
        }

        protected override bool ShouldRenderView(OperationView view)
        {
            return view != null && !view.IsTornDown;
        }

        /// <summary>
        /// Fire-and-forget wrapper; faults from the returned task are handed to ForgetHelper under
        /// the tag "rebuildMassingFrom".
        /// </summary>
        public void RebuildMassingFrom(object fromOperation = null)
        {
            ForgetHelper.Forget(RebuildMassingFromAsync(fromOperation), "rebuildMassingFrom");
        }

        public Task RebuildMassingFromAsync(object fromOperation = null)
        {
            return RebuildMassingFromAsync(fromOperation, CancellationToken.None);
        }

        /// <summary>
        /// The version is taken when this method is called, not when the queue runs the body, so a
        /// later call or TearDown supersedes this rebuild even mid-flight. The body is enqueued
        /// under a key built from the building and massing names with CoalesceLatest. It computes
        /// on a pool thread, then applies on the UI thread only if the view is not torn down,
        /// neither token is cancelled, and the version is still current.
        /// </summary>
        public Task RebuildMassingFromAsync(object fromOperation, CancellationToken token)
        {
            var rebuildVersion = Interlocked.Increment(ref _rebuildApplyVersion);
            var outerSw = Stopwatch.StartNew();
            TraceRebuild(
                "enqueue_call",
                $"massing={MassingView?.Model?.Name ?? "<null>"} version={rebuildVersion}");
            // Diagnostic context passed to the queue with the job; empty strings stand in for
            // missing names and zero for a missing operation list.
            var metadata = new Dictionary<string, object>
            {
                ["ReproScope"] = "MassingCompositeRebuild",
                ["BuildingName"] = MassingView?.BuildingMassingView?.Model?.Name ?? string.Empty,
                ["MassingName"] = MassingView?.Model?.Name ?? string.Empty,
                ["OperationCount"] = CompositeOperation?.Operations?.Count ?? 0,
                ["RebuildFromOperation"] = (fromOperation as MassingOperation)?.Name ?? string.Empty,
            };
            var actionKey = MassingActionRunHelpers.BuildMassingViewActionKey(
                "Rebuild",
                MassingView?.BuildingMassingView?.Model?.Name,
                MassingView?.Model?.Name);
            return MassingActionRunHelpers.EnqueueMassingComputeMutationAsync(
                "CompositeOperationView.RebuildMassingFrom",
                actionKey,
                DocumentActionDuplicatePolicy.CoalesceLatest,
                async queueToken =>
                {
                    var bodySw = Stopwatch.StartNew();
                    TraceRebuild("body_start", $"massing={MassingView?.Model?.Name ?? "<null>"} version={rebuildVersion} outerMs={outerSw.ElapsedMilliseconds}");
                    if (token.IsCancellationRequested || queueToken.IsCancellationRequested) return;

                    TraceRebuild(
                        "before_compute_task",
                        $"massing={MassingView?.Model?.Name ?? "<null>"} version={rebuildVersion}");
                    // ConfigureAwait(false) resumes off the UI thread, so the apply step below is
                    // marshalled explicitly through InvokeOnUiThreadAsync.
                    var result = await Task.Run(() => ComputeRebuild(fromOperation), queueToken).ConfigureAwait(false);
                    TraceRebuild(
                        "after_compute_task",
                        $"massing={MassingView?.Model?.Name ?? "<null>"} version={rebuildVersion} ms={bodySw.ElapsedMilliseconds} ok={result?.Ok}");
                    if (token.IsCancellationRequested || queueToken.IsCancellationRequested) return;

                    TraceRebuild(
                        "before_apply_ui_invoke",
                        $"massing={MassingView?.Model?.Name ?? "<null>"} version={rebuildVersion} ms={bodySw.ElapsedMilliseconds}");
                    await FormUiHelpers.InvokeOnUiThreadAsync(() =>
                    {
                        TraceRebuild(
                            "apply_ui_start",
                            $"massing={MassingView?.Model?.Name ?? "<null>"} version={rebuildVersion} ms={bodySw.ElapsedMilliseconds}");
                        if (_isTornDown) return;
                        if (token.IsCancellationRequested || queueToken.IsCancellationRequested) return;
                        // A newer rebuild or TearDown has bumped the version, so this result is
                        // stale and is discarded.
                        if (rebuildVersion != _rebuildApplyVersion) return;

                        ApplyRebuildResult(result);
                        TraceRebuild(
                            "apply_ui_end",
                            $"massing={MassingView?.Model?.Name ?? "<null>"} version={rebuildVersion} ms={bodySw.ElapsedMilliseconds}");
                    }, "Massing.CompositeOperationView.InvokeOnUiThreadAsync").ConfigureAwait(false);

                    bodySw.Stop();
                    TraceRebuild("body_end", $"massing={MassingView?.Model?.Name ?? "<null>"} version={rebuildVersion} ms={bodySw.ElapsedMilliseconds}");
                },
                true,
                metadata);
        }

        /// <summary>
        /// Same compute-then-apply steps without going through the queue, for callers already
        /// running inside a queued mutation such as QueueClearOps. It takes its own version, so it
        /// supersedes any earlier enqueued rebuild.
        /// </summary>
        internal async Task RebuildMassingFromInlineAsync(object fromOperation = null, CancellationToken token = default)
        {
            var rebuildVersion = Interlocked.Increment(ref _rebuildApplyVersion);
            var sw = Stopwatch.StartNew();
            TraceRebuild(
                "inline_body_start",
                $"massing={MassingView?.Model?.Name ?? "<null>"} version={rebuildVersion}");
            if (token.IsCancellationRequested) return;

            var result = await Task.Run(() => ComputeRebuild(fromOperation), token).ConfigureAwait(false);
            TraceRebuild(
                "inline_after_compute",
                $"massing={MassingView?.Model?.Name ?? "<null>"} version={rebuildVersion} ms={sw.ElapsedMilliseconds} ok={result?.Ok}");
            if (token.IsCancellationRequested) return;

            await FormUiHelpers.InvokeOnUiThreadAsync(() =>
            {
                TraceRebuild(
                    "inline_apply_ui_start",
                    $"massing={MassingView?.Model?.Name ?? "<null>"} version={rebuildVersion} ms={sw.ElapsedMilliseconds}");
                if (_isTornDown) return;
                if (token.IsCancellationRequested) return;
                if (rebuildVersion != _rebuildApplyVersion) return;

                ApplyRebuildResult(result);
                TraceRebuild(
                    "inline_apply_ui_end",
                    $"massing={MassingView?.Model?.Name ?? "<null>"} version={rebuildVersion} ms={sw.ElapsedMilliseconds}");
            }, "Massing.CompositeOperationView.InlineRebuild.InvokeOnUiThreadAsync").ConfigureAwait(false);

            sw.Stop();
            TraceRebuild(
                "inline_body_end",
                $"massing={MassingView?.Model?.Name ?? "<null>"} version={rebuildVersion} ms={sw.ElapsedMilliseconds}");
        }

        /// <summary>
        /// Must run on a background thread. It delegates to the model, which needs MassingView to
        /// be non-null. Exceptions propagate to the caller, and the timing trace is still written
        /// in finally.
        /// </summary>
        public MassingRebuildResult ComputeRebuild(object fromOperation = null)
        {
            ThreadSeparationGuard.ExpectBackground("CompositeOperationView.ComputeRebuild");
            var sw = Stopwatch.StartNew();
            TraceRebuild(
                "compute_start",
                $"massing={MassingView?.Model?.Name ?? "<null>"} from={(fromOperation as MassingOperation)?.Name ?? "<null>"} ops={CompositeOperation?.Operations?.Count ?? 0}");
            try
            {
                return MassingView.Model.RebuildMassingFrom(fromOperation);
            }
            finally
            {
                sw.Stop();
                TraceRebuild(
                    "compute_end",
                    $"massing={MassingView?.Model?.Name ?? "<null>"} ms={sw.ElapsedMilliseconds}");
            }
        }

        /// <summary>
        /// Must run on the UI thread, and result must be non-null because result.Ok is dereferenced
        /// directly. The selection cache is rebuilt before the dimension refresh because that
        /// refresh reads _cachedSelectionDeltas.Count to decide selection visibility.
        /// </summary>
        public void ApplyRebuildResult(MassingRebuildResult result, bool updatePreview = true)
        {
            ThreadSeparationGuard.ExpectUi("CompositeOperationView.ApplyRebuildResult");
            var sw = Stopwatch.StartNew();
            TraceRebuild(
                "apply_result_start",
                $"massing={MassingView?.Model?.Name ?? "<null>"} updatePreview={updatePreview} ok={result?.Ok}");
            if (_isTornDown) return;
            if (_errorBanner == null) return;

            if (!result.Ok) _errorBanner.ShowError(result);
            else _errorBanner.HideErrorBanner();

            if (updatePreview)
            {
                GarriZoPlugin.Instance.MassingDesigner.UpdatePreview(persistState: true);
            }

            FormUiHelpers.RefreshMassingOperationParameterDisplays(OperationViews);
            RebuildSelectionDeltaCache();
            RefreshDimensionPreviewForStackScope();
            sw.Stop();
            TraceRebuild(
                "apply_result_end",
                $"massing={MassingView?.Model?.Name ?? "<null>"} ms={sw.ElapsedMilliseconds}");
        }

        /// <summary>
        /// Clears the model's issue flag, hides the banner, and commits the preview breps before
        /// the preview update is dispatched through Application.Instance.Invoke.
        /// </summary>
        void DismissError()
        {
            MassingView.Model.SetHasIssue(false);
            _errorBanner.Visible = false;
            MassingView.Model.CommitPreviewBreps();

            Application.Instance.Invoke(() =>
            {
                GarriZoPlugin.Instance.MassingDesigner.UpdatePreview(persistState: true);
            });
        }

        /// <summary>
        /// Appends a timestamped line with the managed thread id to a log file in the desktop
        /// folder. Any failure is swallowed so tracing cannot affect a rebuild, and it is called
        /// from both pool and UI threads.
        /// </summary>
        static void TraceRebuild(string marker, string detail = null)
        {
            try
            {
                var path = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                    "garrizo-action-queue-trace.log");
                var line = $"{DateTime.Now:O} [CompositeOperationView.RebuildMassingFrom] marker={marker} thread={Thread.CurrentThread.ManagedThreadId}";
                if (!string.IsNullOrWhiteSpace(detail))
                {
                    line += $" {detail}";
                }
                ReleaseLog.AppendAllText(path, line + Environment.NewLine);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Only IMassingSelectionDeltaProvider operations qualify, and FilletVerticalEdgesOperation
        /// is excluded even though it passes that check.
        /// </summary>
        static bool SupportsSelectionDeltaPreview(MassingOperation operation)
        {
            if (operation is not IMassingSelectionDeltaProvider)
            {
                return false;
            }

            return operation is not FilletVerticalEdgesOperation;
        }
        /// <summary>
        /// Returns the stored color, or assigns and stores the next palette color on first use, so
        /// an operation keeps its color until the map is cleared. Null gives DodgerBlue, which is
        /// not stored.
        /// </summary>
        internal System.Drawing.Color GetDimensionColor(MassingOperation operation)
        {
            if (operation == null)
            {
                return System.Drawing.Color.DodgerBlue;
            }

            if (_dimensionColorByOperation.TryGetValue(operation, out var color))
            {
                return color;
            }

            var assigned = PickNextAvailableDimensionColor();
            _dimensionColorByOperation[operation] = assigned;
            return assigned;
        }

        internal System.Drawing.Color GetFloorSplitBoundaryColor()
        {
            return _floorSplitBoundaryColor;
        }

        /// <summary>
        /// Stores the color and then refreshes the dimension preview, which passes it to the
        /// preview service as the boundary color.
        /// </summary>
        internal void SetFloorSplitBoundaryColor(System.Drawing.Color color)
        {
            _floorSplitBoundaryColor = color;
            RefreshDimensionPreviewForStackScope();
        }
        /// <summary>
        /// Deltas carry their color, so the selection cache is rebuilt before the dimension preview
        /// is refreshed.
        /// </summary>
        internal void SetDimensionColor(MassingOperation operation, System.Drawing.Color color)
        {
            if (operation == null)
            {
                return;
            }

            _dimensionColorByOperation[operation] = color;
            RebuildSelectionDeltaCache();
            RefreshDimensionPreviewForStackScope();
        }

        /// <summary>
        /// Always starts empty and always updates the registry and republishes, even on the early
        /// exits, so stale deltas for this view disappear when there is no conduit, no current
        /// breps, no operations, or diff preview is off. Each supported operation then contributes
        /// one delta per selected index.
        /// </summary>
        void RebuildSelectionDeltaCache()
        {
            _cachedSelectionDeltas.Clear();

            var conduit = GarriZoPlugin.Instance?.MassingDesigner?.Conduit;
            var massingDesigner = GarriZoPlugin.Instance?.MassingDesigner;
            var model = MassingView?.Model;
            var ops = CompositeOperation?.Operations;
            if (conduit == null || model?.CurrentBreps == null || model.CurrentBreps.Count == 0 || ops == null || ops.Count == 0)
            {
                UpdateSelectionDeltaRegistryForThisView();
                PublishAggregatedSelectionToConduit();
                return;
            }

            if (massingDesigner?.EnableDiffPreview != true)
            {
                UpdateSelectionDeltaRegistryForThisView();
                PublishAggregatedSelectionToConduit();
                return;
            }

            for (int i = 0; i < ops.Count; i++)
            {
                var op = ops[i];
                if (!SupportsSelectionDeltaPreview(op))
                {
                    continue;
                }

                if (op is not IMassingSelectionDeltaProvider selectedProvider || op == null)
                {
                    continue;
                }

                var dimensionColor = GetDimensionColor(op);
                // An operation's own InputBreps take precedence, and the model's CurrentBreps are
                // used only when that list is null or empty.
                var sourceBreps = op.InputBreps != null && op.InputBreps.Count > 0 ? op.InputBreps : model.CurrentBreps;
                var selected = selectedProvider.GetSelectedIndicesForPreview(model, sourceBreps);
                if (selected == null || selected.Count == 0)
                {
                    continue;
                }

                var postByIndex = selectedProvider.BuildPreviewPostBreps(model, sourceBreps, selected);
                AppendSelectionDeltas(model, sourceBreps, selected, postByIndex, dimensionColor, _cachedSelectionDeltas, preferFastDiff: true);
            }

            UpdateSelectionDeltaRegistryForThisView();
            PublishAggregatedSelectionToConduit();
        }

        /// <summary>
        /// Works on a duplicate so that the mirror display transform, when the model reports one,
        /// never alters the source brep; it returns null for a null source or a failed duplicate.
        /// </summary>
        private static Brep DuplicateBrepForPreview(Brep source, Massing model)
        {
            if (source == null)
            {
                return null;
            }

            var brep = source.DuplicateBrep();
            if (brep == null)
            {
                return null;
            }

            Transform xf = default;
            if (model != null && model.TryGetMirrorDisplayTransform(out xf))
            {
                brep.Transform(xf);
            }
            return brep;
        }

        /// <summary>
        /// Adds one delta per selected index that is in range and has a non-null pre brep; the post
        /// brep is null when postByIndex has no entry. Example: selected [0, 5] with three source
        /// breps yields only the delta for index 0.
        /// </summary>
        static void AppendSelectionDeltas(
            Massing model,
            IReadOnlyList<Brep> sourceBreps,
            IEnumerable<int> selectedIndices,
            IReadOnlyDictionary<int, Brep> postByIndex,
            System.Drawing.Color color,
            ICollection<OperationSelectionDelta> output,
            bool preferFastDiff)
        {
            if (model == null || sourceBreps == null || selectedIndices == null || output == null)
            {
                return;
            }

            foreach (var i in selectedIndices)
            {
                if (i < 0 || i >= sourceBreps.Count)
                {
                    continue;
                }

                var pre = sourceBreps[i];
                if (pre == null)
                {
                    continue;
                }

                Brep post = null;
                postByIndex?.TryGetValue(i, out post);
                var preMirrored = DuplicateBrepForPreview(pre, model);
                var postMirrored = DuplicateBrepForPreview(post, model);
                output.Add(new OperationSelectionDelta
                {
                    PreBrep = preMirrored,
                    PostBrep = postMirrored,
                    Color = color,
                    PreferFastDiff = preferFastDiff,
                });
            }
        }

        /// <summary>
        /// Records this view's visibility in the static sets, publishes the flags, and refreshes
        /// building dimming first. If the stack is hidden, it clears dimensions and hides this
        /// view's selection. Otherwise it shows dimensions when that option is on, and shows the
        /// selection only with diff preview on and a non-empty cache.
        /// </summary>
        internal void RefreshDimensionPreviewForStackScope()
        {
            if (_isTornDown) return;

            var massingDesigner = GarriZoPlugin.Instance?.MassingDesigner;
            var stackExpandersExpanded = IsPreviewScopeVisible();
            SetPreviewScopeVisibleForThisView(stackExpandersExpanded);
            PublishAggregatedPreviewFlagsToConduit();
            RefreshPreviewDimmingForThisMassing();

            if (!stackExpandersExpanded)
            {
                OperationDimensionPreviewService.ClearMassing(MassingView?.Model, _previewScopeKey);
                SetSelectionVisibilityForThisView(false);
                PublishAggregatedSelectionToConduit();
                return;
            }

            // A null operation list is treated as empty, so the preview service then receives no
            // entries.
            var operations = CompositeOperation?.Operations ?? new List<MassingOperation>();

            var operationEntries = new List<(MassingOperation Operation, System.Drawing.Color Color)>();
            if (massingDesigner?.EnableDimensionPreview == true)
            {
                for (int i = 0; i < operations.Count; i++)
                {
                    var op = operations[i];
                    if (!SupportsDimensionPreview(op))
                    {
                        continue;
                    }

                    var color = GetDimensionColor(op);
                    operationEntries.Add((op, color));
                }

                OperationDimensionPreviewService.ShowForMassingOperations(
                    operationEntries,
                    MassingView?.Model,
                    _previewScopeKey,
                    _floorSplitBoundaryColor);
            }
            else
            {
                OperationDimensionPreviewService.ClearMassing(MassingView?.Model, _previewScopeKey);
            }

            var diffPreviewActive = massingDesigner?.EnableDiffPreview == true;
            SetSelectionVisibilityForThisView(diffPreviewActive && _cachedSelectionDeltas.Count > 0);
            PublishAggregatedSelectionToConduit();
        }

        /// <summary>
        /// Rebuilds the cache first because the refresh reads its count to decide selection
        /// visibility.
        /// </summary>
        internal void RefreshPreviewSettings()
        {
            if (_isTornDown) return;
            RebuildSelectionDeltaCache();
            RefreshDimensionPreviewForStackScope();
        }

        /// <summary>
        /// All three expanders must report expanded; a missing expander or section counts as
        /// collapsed.
        /// </summary>
        bool IsPreviewScopeVisible()
        {
            if (MassingView == null)
            {
                return false;
            }

            var manualExpanded = MassingView.ManualControlsExpander?.Expanded == true;

            var massingSectionExpanded = MassingView.Section?.IsExpanded == true;
            var buildingSectionExpanded = MassingView.BuildingMassingView?.Section?.IsExpanded == true;

            return manualExpanded
                && massingSectionExpanded
                && buildingSectionExpanded;
        }

        /// <summary>
        /// Callers skip their work when this returns 0.
        /// </summary>
        int GetSelectionPreviewKey()
        {
            return _previewScopeKey;
        }

        /// <summary>
        /// Returns true if any set changed. A null model hashes to 0 under
        /// RuntimeHelpers.GetHashCode, so the model-level set is then left untouched. The `||
        /// changed` form keeps an earlier true once set.
        /// </summary>
        bool SetPreviewScopeVisibleForThisView(bool visible)
        {
            var massingKey = RuntimeHelpers.GetHashCode(MassingView?.Model);
            var changed = false;

            lock (_selectionPreviewSync)
            {
                if (visible)
                {
                    changed = _previewScopeVisibleKeys.Add(_previewScopeKey) || changed;
                }
                else
                {
                    changed = _previewScopeVisibleKeys.Remove(_previewScopeKey) || changed;
                }

                if (massingKey != 0)
                {
                    if (visible)
                    {
                        changed = _previewScopeVisibleMassingModelKeys.Add(massingKey) || changed;
                    }
                    else
                    {
                        changed = _previewScopeVisibleMassingModelKeys.Remove(massingKey) || changed;
                    }
                }
            }

            return changed;
        }

        /// <summary>
        /// Removes this view's entries from both scope sets under the shared lock; used only by
        /// TearDown.
        /// </summary>
        void RemovePreviewScopeStateForThisView()
        {
            var massingKey = RuntimeHelpers.GetHashCode(MassingView?.Model);

            lock (_selectionPreviewSync)
            {
                _previewScopeVisibleKeys.Remove(_previewScopeKey);
                if (massingKey != 0)
                {
                    _previewScopeVisibleMassingModelKeys.Remove(massingKey);
                }
            }
        }

        /// <summary>
        /// Tests whether this massing instance's identity hash is in the visible-model set; null
        /// gives false.
        /// </summary>
        internal static bool IsMassingPreviewScopeVisible(Massing massing)
        {
            if (massing == null)
            {
                return false;
            }

            var key = RuntimeHelpers.GetHashCode(massing);
            lock (_selectionPreviewSync)
            {
                return _previewScopeVisibleMassingModelKeys.Contains(key);
            }
        }

        /// <summary>
        /// Stores a copy, so a later Clear of _cachedSelectionDeltas does not alter the registry
        /// entry that other views publish.
        /// </summary>
        void UpdateSelectionDeltaRegistryForThisView()
        {
            var key = GetSelectionPreviewKey();
            if (key == 0)
            {
                return;
            }

            lock (_selectionPreviewSync)
            {
                _selectionDeltasByMassingKey[key] = new List<OperationSelectionDelta>(_cachedSelectionDeltas);
            }
        }

        void SetSelectionVisibilityForThisView(bool visible)
        {
            var key = GetSelectionPreviewKey();
            if (key == 0)
            {
                return;
            }

            lock (_selectionPreviewSync)
            {
                if (visible)
                {
                    _selectionVisibleMassingKeys.Add(key);
                }
                else
                {
                    _selectionVisibleMassingKeys.Remove(key);
                }
            }
        }

        /// <summary>
        /// Drops both the visibility flag and the stored deltas for this view, so later publishes
        /// from any view exclude it.
        /// </summary>
        void RemoveSelectionPreviewStateForThisView()
        {
            var key = GetSelectionPreviewKey();
            if (key == 0)
            {
                return;
            }

            lock (_selectionPreviewSync)
            {
                _selectionVisibleMassingKeys.Remove(key);
                _selectionDeltasByMassingKey.Remove(key);
            }
        }

        /// <summary>
        /// Collects the deltas of every visible key across all views under the lock, then pushes
        /// them to the conduit outside it. Any view's publish therefore replaces the conduit's
        /// contents with the union of all visible views, and visibility is true only when that
        /// union is non-empty.
        /// </summary>
        void PublishAggregatedSelectionToConduit()
        {
            var conduit = GarriZoPlugin.Instance?.MassingDesigner?.Conduit;
            if (conduit == null)
            {
                return;
            }

            var combined = new List<OperationSelectionDelta>();
            lock (_selectionPreviewSync)
            {
                foreach (var key in _selectionVisibleMassingKeys)
                {
                    if (_selectionDeltasByMassingKey.TryGetValue(key, out var deltas) && deltas != null && deltas.Count > 0)
                    {
                        combined.AddRange(deltas);
                    }
                }
            }

            conduit.SetOperationSelectionDeltas(combined);
            conduit.SetOperationSelectionVisible(combined.Count > 0);
        }

        /// <summary>
        /// Sets base transparency to 0 on every call, whatever the current preview state.
        /// </summary>
        void PublishAggregatedPreviewFlagsToConduit()
        {
            var conduit = GarriZoPlugin.Instance?.MassingDesigner?.Conduit;
            if (conduit == null)
            {
                return;
            }

            conduit.SetBasePreviewTransparency(0.0);
        }

        /// <summary>
        /// Refreshes the preview for this view's building only, without persisting state; it is
        /// skipped when the building model or its Id is missing.
        /// </summary>
        void RefreshPreviewDimmingForThisMassing()
        {
            var buildingId = MassingView?.BuildingMassingView?.Model?.Id;
            if (!buildingId.HasValue)
            {
                return;
            }

            GarriZoPlugin.Instance?.MassingDesigner?.UpdatePreviewForBuildings(new[] { buildingId.Value }, persistState: false);
        }

        /// <summary>
        /// Calls OnRemoved on each non-null operation before the list is cleared, then resets
        /// colors and rebuilds the rows and the preview. With recompute, it starts a
        /// fire-and-forget rebuild.
        /// </summary>
        public void ClearOps(bool recompute)
        {
            StackView.Items.Clear();

            TearDownViewsAll(v => v?.TearDown());

            OperationViews.Clear();

            for (int i = 0; i < CompositeOperation.Operations.Count; i++)
            {
                var op = CompositeOperation.Operations[i];
                if (op != null) op.OnRemoved();
            }

            CompositeOperation.Operations.Clear();
            _dimensionColorByOperation.Clear();

            RebuildDynamicUI();
            RefreshDimensionPreviewForStackScope();

            if (recompute)
            {
                RebuildMassingFrom();
            }
        }

        /// <summary>
        /// Runs as a queued UI mutation under the RejectIfQueuedOrRunning policy. It clears without
        /// recomputing, then awaits the inline rebuild so the recompute finishes inside this queued
        /// body.
        /// </summary>
        public Task QueueClearOps(bool recompute)
        {
            return QueueStackMutation(
                "Massing.CompositeOperationView.ClearOps",
                action: "ClearOps",
                duplicatePolicy: DocumentActionDuplicatePolicy.RejectIfQueuedOrRunning,
                uiBody: async () =>
                {
                    ClearOps(recompute: false);
                    if (recompute)
                    {
                        await RebuildMassingFromInlineAsync().ConfigureAwait(false);
                    }
                });
        }

        /// <summary>
        /// The action key combines the action name with the building and massing names, so
        /// duplicate policies apply per massing.
        /// </summary>
        Task QueueStackMutation(
            string taskName,
            string action,
            DocumentActionDuplicatePolicy duplicatePolicy,
            Func<Task> uiBody)
        {
            var actionKey = MassingActionRunHelpers.BuildMassingViewActionKey(
                action,
                MassingView?.BuildingMassingView?.Model?.Name,
                MassingView?.Model?.Name);
            return MassingActionRunHelpers.EnqueueMassingUiMutationAsync(
                taskName,
                actionKey,
                duplicatePolicy,
                uiBody);
        }
        /// <summary>
        /// Formats action:name:index, where index is the view's position in OperationViews. A null
        /// or unlisted view gives -1, and a null view or operation gives the name "unknown", for
        /// example "Delete:unknown:-1".
        /// </summary>
        string BuildOperationActionKey(string action, OperationView opView)
        {
            int opIndex = opView == null ? -1 : OperationViews.IndexOf(opView);
            string opName = opView?.MassingOperation?.Name ?? "unknown";
            return $"{action}:{opName}:{opIndex}";
        }
        /// <summary>
        /// Saves the massing to JSON only when at least one operation view exists.
        /// </summary>
        public void ExportOps()
        {
            if (OperationViews.Count > 0) { MassingView.SaveMassingToJson(); }
        }
    }
}
