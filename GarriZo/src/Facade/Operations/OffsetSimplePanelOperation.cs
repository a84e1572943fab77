/*
 * Turns each panel from the offset-division dependency into an inset frame solid and emits it as
 * block instances at that panel's source placements. ExecuteCore splits the dependency's breps
 * into single-face work items and passes each one through ProcessPanelWorkItem. That path tries a
 * plain solid for narrow panels, then a planar ring fast path, then a cascade of curve-offset and
 * split attempts, and finally offsets the chosen split piece into a solid. Every success goes
 * through EmitPanelViaContract, which builds a definition key from parent descriptor tokens,
 * width, depth and a local geometry signature. Counters passed by ref feed
 * FinalizeExecutionProfileAndIssues, which raises an issue once failures pass a 1% threshold;
 * optional trace files appear only when GARRIZO_E2E_REPORT_PATH names a directory.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime;
using GarriZo.Core.Validation;
using GarriZo.Facade.Operation_Interfaces;
using GarriZo.Facade.Telemetry;
using Newtonsoft.Json;
using Rhino;
using Rhino.Geometry;

namespace GarriZo.Facade.Operations
{
    /// <summary>
    /// Besides generating geometry, the class exposes the last run's profile line through
    /// ConsumeProfileDetail for IFacadeProfileDetailProvider. Its per-run maps are rebuilt at the
    /// start of ExecuteCore, while _insetPanelCache and _panelClassByDefinitionKey persist beyond a
    /// single run.
    /// </summary>
    public class OffsetSimplePanelOperation : NonBaseOperation, IFacadeProfileDetailProvider
    {
        /// <summary>
        /// Static, so one cache is shared by every instance and every run. It is keyed by
        /// BuildInsetPanelCacheKey and stores duplicated breps, so later changes to an emitted
        /// solid do not reach the entry. Writers check ContainsKey first, so only the first brep
        /// stored under a key is kept.
        /// </summary>
        private static readonly Dictionary<string, Brep> _insetPanelCache = new Dictionary<string, Brep>(StringComparer.Ordinal);

        /// <summary>
        /// Inset distance. It offsets the outer loop to form the inner opening, and twice this
        /// value is the threshold in the narrow-panel test. It stays null after the parameterless
        /// constructor, a case ExecuteCore reports as missing input.
        /// </summary>
        private Parameter_Interfaces.DoubleParameter _width;

        /// <summary>
        /// Caps both the failure sample list and the deferred message list at 12 entries; the
        /// per-reason counts are not capped. The same constant is also passed to
        /// ComputeDiagnosticHash when the definition trace hash is built.
        /// </summary>
        private const int MaxFailureSamples = 12;
        /// <summary>
        /// These reason codes key failedPanelReasonCounts and fill the Reason field of failure
        /// samples. They therefore appear verbatim in the issue text and in the JSON diagnostics,
        /// and renaming one changes what those outputs contain.
        /// </summary>
        private const string FailureReasonNullInputBrep = "null_input_brep";
        private const string FailureReasonMissingOuterLoop = "missing_outer_loop";
        private const string FailureReasonNullOffsetCurves = "null_offset_curves";
        private const string FailureReasonSplitProducedNoBreps = "split_no_breps";
        private const string FailureReasonSplitProducedNoInsetRing = "split_no_inset_ring";
        private const string FailureReasonNoOuterBrep = "no_outer_brep";
        private const string FailureReasonNullOffsetBrep = "null_offset_brep";
        private const string FailureReasonInvalidPlainSolid = "invalid_plain_solid";
        /// <summary>
        /// Thickness of the final solid, passed to CreateFromOffsetFace and CreateOffsetBrep. Its
        /// sign is flipped when the face orientation is reversed.
        /// </summary>
        private Parameter_Interfaces.DoubleParameter _depth;

        /// <summary>
        /// Rebuilt at the start of each ExecuteCore from the dependency's block definitions and
        /// indexed in the same order as that list. Blank normalized keys are skipped, so a lookup
        /// for such an index misses rather than returning an empty string.
        /// </summary>
        private Dictionary<int, string> _sourceDefinitionKeyByIndex = new Dictionary<int, string>();
        /// <summary>
        /// Maps a parent panel index to a source definition index. Both EmitPanelViaContract and
        /// ValidateParentDeterminismInvariant fall back to the parent index itself when this map
        /// has no non-negative entry for it.
        /// </summary>
        private Dictionary<int, int> _sourceDefinitionIndexByParentPanelIndex = new Dictionary<int, int>();
        /// <summary>
        /// Holds the first stable key seen for each parent identity in the current run. It is
        /// cleared under the lock at the start of ExecuteCore, so determinism is checked only
        /// within one run.
        /// </summary>
        private readonly Dictionary<string, string> _childFingerprintByParentIdentity = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Records the first panel class seen for each definition key. ExecuteCore does not clear
        /// it, so a class mismatch can be flagged against a panel emitted in an earlier run of the
        /// same instance.
        /// </summary>
        private readonly Dictionary<string, string> _panelClassByDefinitionKey = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Guards both _childFingerprintByParentIdentity and _panelClassByDefinitionKey.
        /// </summary>
        private readonly object _parentInvariantLock = new object();
        /// <summary>
        /// Set to null once the input check passes and filled at the end of
        /// FinalizeExecutionProfileAndIssues. ConsumeProfileDetail returns it once and then clears
        /// it.
        /// </summary>
        private string _lastProfileDetail;

        /// <summary>
        /// Parameterless constructor required for JSON deserialization.
        /// </summary>
        public OffsetSimplePanelOperation() : base()
        {
        }

        /// <summary>
        /// Both parameters are created with this instance as owner and the same numeric arguments
        /// 200, 0 and 1000. ParentOperation is kept for TrackAndTraceReplay, which reads the
        /// building name and zone id from it for the replay trace.
        /// </summary>
        public OffsetSimplePanelOperation(FacadeCompositeOperation parentOperation, LayerUtils layerUtils) : base()
        {
            LayerUtils = layerUtils;

            _width = new Parameter_Interfaces.DoubleParameter(
                "Width",
                "Width",
                "The width of the offset mullions.",
                this,
                200,
                0,
                1000
            );
            _depth = new Parameter_Interfaces.DoubleParameter(
                "Depth",
                "Depth",
                "The depth of the offset mullions.",
                this,
                200,
                0,
                1000
            );
            ParentOperation = parentOperation;
        }

        /// <summary>
        /// The name is the first argument to FacadeSignatureService.BuildKey, so changing it
        /// changes every definition key this operation emits. It is also written into the
        /// diagnostics entry and the profile detail line.
        /// </summary>
        public override string Name => "OffsetSimplePanelOperation";
        public override string Description => "Create simple inset panel frames on offset panels.";

        /// <summary>
        /// Returns the same two parameter instances that the geometry steps read, width first and
        /// then depth.
        /// </summary>
        public override List<Parameter_Interfaces.IUIParameter> GetParameters()
        {
            return new List<Parameter_Interfaces.IUIParameter>
            {
                _width,
                _depth,
            };
        }

        /// <summary>
        /// ExecuteCore reads PanelBreps and FacadeBlockDefinitions from this dependency through
        /// GetDependency and stops early if it is absent.
        /// </summary>
        public static Type[] RequiredDependencies() => new Type[] { typeof(OffsetDivisionBaseOperation) };

        /// <summary>
        /// Leaves the static inset cache and the panel-class map untouched. The per-run maps are
        /// rebuilt or cleared inside ExecuteCore instead.
        /// </summary>
        protected override void ResetData()
        {
            // No cache to reset
        }

        protected override void Execute(FacadeZone context)
        {
            ExecuteCore(context);
        }

        /// <summary>
        /// The run proceeds in a fixed order: validate inputs, rebuild the definition-key map,
        /// clear the determinism map, collect placements, expand panels into work items, process
        /// them one by one, then finalize. The determinism map must be cleared before any work item
        /// is processed, because ValidateParentDeterminismInvariant records the first stable key it
        /// sees.
        /// </summary>
        private void ExecuteCore(FacadeZone context)
        {
            var offsetDivisionOp = GetDependency<OffsetDivisionBaseOperation>();
            var doc = RhinoDoc.ActiveDoc;
            // All four inputs are required. If any is missing, the operation reports InvalidInput
            // and returns before any per-run state is reset, so the previous run's maps and
            // profile detail are left as they were.
            if (offsetDivisionOp == null || doc == null || _width == null || _depth == null)
            {
                ReportIssue(
                    RebuildErrorCode.InvalidInput,
                    "Offset simple panel: missing required inputs.",
                    "");
                return;
            }

            var panelBreps = offsetDivisionOp.PanelBreps;
            // Only panels that also have a block definition are processed. For example, 5
            // definitions and 8 breps give 5. When there are no definitions, the minimum is 0 and
            // every brep is used instead, so 0 definitions and 8 breps give 8.
            var sourceCount = Math.Min(offsetDivisionOp.FacadeBlockDefinitions.Count, panelBreps.Count);
            if (sourceCount <= 0)
            {
                sourceCount = panelBreps.Count;
            }

            // Replaced with a new dictionary rather than cleared. Index i is the position in
            // FacadeBlockDefinitions, and null definitions or blank keys leave no entry.
            _sourceDefinitionKeyByIndex = new Dictionary<int, string>();
            for (int i = 0; i < offsetDivisionOp.FacadeBlockDefinitions.Count; i++)
            {
                var key = FacadeParentIdentity.NormalizeDefinitionKey(offsetDivisionOp.FacadeBlockDefinitions[i]?.DefinitionKey);
                if (!string.IsNullOrWhiteSpace(key))
                {
                    _sourceDefinitionKeyByIndex[i] = key;
                }
            }
            // Lock-protected because the same lock guards the reads and writes made in
            // ValidateParentDeterminismInvariant.
            lock (_parentInvariantLock)
            {
                _childFingerprintByParentIdentity.Clear();
            }

            // Placements are keyed by source definition index. EmitPanelViaContract later emits
            // one block instance for each placement under a panel's definition index.
            Dictionary<int, List<FacadeSourcePlacement>> sourcePlacementsByDefinition =
                FacadeSourceStreamContract.BuildPlacementsByDefinition(offsetDivisionOp);
            // Writes one line per definition index only when the report path yields a directory;
            // otherwise it returns without doing anything.
            WriteParentMappingTrace(context, sourcePlacementsByDefinition);

            // One parent panel can become several work items, one per face, so count can be larger
            // than sourceCount, and the failure threshold is based on work items.
            var panelWorkItems = BuildPanelWorkItems(panelBreps, sourceCount);
            var count = panelWorkItems.Count;

            bool createdAny = false;
            var failureCount = 0;
            // One tolerance drives every geometric call and every cache key in this run. Because
            // each key embeds the rounded tolerance, runs with different tolerances never share a
            // cache entry.
            var tolerance = FacadeOperation.GetFacadeGeometryTolerance(0.05, 1.0);
            // Collects the inset cache keys of panels that were emitted or recovered. It is only
            // ever added to during the run.
            var localSourceKeysSeen = new HashSet<string>(StringComparer.Ordinal);
            var emitter = new FacadeBlockEmissionService(this, context);
            // This flag only controls the two log files below and the profile file writes in
            // Finalize. The parent map, key, replay and invariant traces each check the
            // environment variable on their own.
            var enableProfiling = !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("GARRIZO_E2E_REPORT_PATH"));
            string debugLogPath = null;
            string failureDiagnosticsLogPath = null;
            // Path.GetDirectoryName can throw on a malformed path. The catch keeps diagnostics
            // from interrupting geometry, and in that case both paths stay null.
            if (enableProfiling)
            {
                try
                {
                    var reportPath = Environment.GetEnvironmentVariable("GARRIZO_E2E_REPORT_PATH");
                    var reportDir = Path.GetDirectoryName(reportPath);
                    if (!string.IsNullOrWhiteSpace(reportDir))
                    {
                        debugLogPath = Path.Combine(reportDir, "offset-simple-panel-debug.log");
                        failureDiagnosticsLogPath = Path.Combine(reportDir, "offset-simple-panel-failures.jsonl");
                    }
                }
                catch
                {
                    // best-effort diagnostics only
                }
            }
            // Writes a fixed marker line, so the debug log shows which build of the step produced
            // the entries that follow.
            if (enableProfiling && !string.IsNullOrWhiteSpace(debugLogPath))
            {
                try
                {
                    ReleaseLog.AppendAllText(
                        debugLogPath,
                        string.Format("{0:O} [GarriZo][Facade][OffsetSimplePanelDebug] build_marker=offset_simple_panel_len_ang_mid_h_v2{1}",
                            DateTime.Now,
                            Environment.NewLine));
                }
                catch
                {
                    // best-effort diagnostics only
                }
            }

            // The reason counts and samples are filled by RecordPanelFailure, and the short
            // messages by RecordDeferredFailureMessage. All three are read once, in
            // FinalizeExecutionProfileAndIssues.
            var failedPanelReasonCounts = new Dictionary<string, int>(StringComparer.Ordinal);
            var failedPanelSamples = new List<OffsetSimplePanelFailureSample>();
            var deferredFailureMessages = new List<string>();
            // These counters and millisecond totals are locals passed by ref through every step,
            // so each step adds directly to the run totals that Finalize reports.
            long cacheLookupMs = 0;
            long edgeJoinMs = 0;
            long offsetOnSurfaceMs = 0;
            long splitMs = 0;
            long offsetSolidMs = 0;
            long addBlockMs = 0;
            long addBlockAttrMs = 0;
            long addBlockDefMs = 0;
            long addBlockMeshMs = 0;
            long addBlockCurvesMs = 0;
            long addBlockTupleMs = 0;
            int cacheHits = 0;
            int cacheMisses = 0;
            int localReuseHits = 0;
            int planarFastPathHits = 0;
            int planarFastPathMisses = 0;
            int offsetFaceSuccessHits = 0;
            int offsetBrepFallbackHits = 0;
            int offsetFaceFirstSignHits = 0;
            int offsetFaceSecondSignHits = 0;
            int offsetCurveSimplifyHits = 0;
            int offsetCurveSimplifyMisses = 0;
            int offsetCurveShortSegCleanHits = 0;
            int offsetCurveShortSegCleanMisses = 0;
            int offsetCurveCacheHits = 0;
            int offsetCurveCacheMisses = 0;
            int uvOffsetHits = 0;
            int uvOffsetMisses = 0;
            int uvOppositeSignHits = 0;
            int uvToSurfaceFallbackHits = 0;
            int splitToleranceRetryHits = 0;
            int narrowSolidFallbackHits = 0;
            int splitFailureSolidFallbackHits = 0;
            int failureRecoverySolidHits = 0;
            int invalidPlainSolidPanelHits = 0;
            long uvOffsetMs = 0;
            long offsetFaceFirstTryMs = 0;
            long offsetFaceSecondTryMs = 0;
            long offsetBrepFallbackMs = 0;
            long splitToleranceRetryMs = 0;
            // Cleared only after the input check passes. An early return therefore leaves the
            // previous run's detail available to ConsumeProfileDetail.
            _lastProfileDetail = null;
            // Per-run cache of inset curves, keyed by BuildOffsetOnSurfaceCurveKey. Panels whose
            // outer loops match in shape after normalization reuse one offset result. Entries are
            // stored and handed out as duplicates.
            var offsetCurveCache = new Dictionary<string, Curve[]>(StringComparer.Ordinal);

            // Work items are processed in order. That order decides which stable key
            // ValidateParentDeterminismInvariant records first and which panel class
            // TrackAndTraceReplay records first for each definition key.
            for (int workItemIndex = 0; workItemIndex < count; workItemIndex++)
            {
                var panelItem = panelWorkItems[workItemIndex];
                ProcessPanelWorkItem(
                    workItemIndex,
                    panelItem,
                    tolerance,
                    sourcePlacementsByDefinition,
                    emitter,
                    localSourceKeysSeen,
                    failedPanelReasonCounts,
                    failedPanelSamples,
                    deferredFailureMessages,
                    offsetCurveCache,
                    ref createdAny,
                    ref failureCount,
                    ref cacheLookupMs,
                    ref edgeJoinMs,
                    ref offsetOnSurfaceMs,
                    ref splitMs,
                    ref offsetSolidMs,
                    ref addBlockMs,
                    ref cacheHits,
                    ref cacheMisses,
                    ref localReuseHits,
                    ref planarFastPathHits,
                    ref planarFastPathMisses,
                    ref offsetFaceSuccessHits,
                    ref offsetBrepFallbackHits,
                    ref offsetFaceFirstSignHits,
                    ref offsetFaceSecondSignHits,
                    ref offsetCurveSimplifyHits,
                    ref offsetCurveSimplifyMisses,
                    ref offsetCurveShortSegCleanHits,
                    ref offsetCurveShortSegCleanMisses,
                    ref offsetCurveCacheHits,
                    ref offsetCurveCacheMisses,
                    ref uvOffsetHits,
                    ref uvOffsetMisses,
                    ref uvOppositeSignHits,
                    ref uvToSurfaceFallbackHits,
                    ref splitToleranceRetryHits,
                    ref narrowSolidFallbackHits,
                    ref splitFailureSolidFallbackHits,
                    ref failureRecoverySolidHits,
                    ref invalidPlainSolidPanelHits,
                    ref uvOffsetMs,
                    ref offsetFaceFirstTryMs,
                    ref offsetFaceSecondTryMs,
                    ref offsetBrepFallbackMs,
                    ref splitToleranceRetryMs);
            }

            // Runs even when count is 0. In that case hasIssue depends only on invalid plain-solid
            // hits, and the profile is still written.
            FinalizeExecutionProfileAndIssues(
                context,
                count,
                createdAny,
                failureCount,
                invalidPlainSolidPanelHits,
                failedPanelReasonCounts,
                failedPanelSamples,
                deferredFailureMessages,
                enableProfiling,
                debugLogPath,
                failureDiagnosticsLogPath,
                tolerance,
                cacheHits,
                cacheMisses,
                localReuseHits,
                planarFastPathHits,
                planarFastPathMisses,
                offsetFaceSuccessHits,
                offsetBrepFallbackHits,
                offsetFaceFirstSignHits,
                offsetFaceSecondSignHits,
                offsetCurveSimplifyHits,
                offsetCurveSimplifyMisses,
                offsetCurveShortSegCleanHits,
                offsetCurveShortSegCleanMisses,
                offsetCurveCacheHits,
                offsetCurveCacheMisses,
                uvOffsetHits,
                uvOffsetMisses,
                uvOppositeSignHits,
                uvToSurfaceFallbackHits,
                splitToleranceRetryHits,
                narrowSolidFallbackHits,
                splitFailureSolidFallbackHits,
                failureRecoverySolidHits,
                cacheLookupMs,
                edgeJoinMs,
                offsetOnSurfaceMs,
                splitMs,
                offsetSolidMs,
                addBlockMs,
                addBlockAttrMs,
                addBlockDefMs,
                addBlockMeshMs,
                addBlockCurvesMs,
                addBlockTupleMs,
                uvOffsetMs,
                offsetFaceFirstTryMs,
                offsetFaceSecondTryMs,
                offsetBrepFallbackMs,
                splitToleranceRetryMs);
        }

        /// <summary>
        /// Writes one line per source definition index, listing its normalized parent key and how
        /// many placements it has. This makes it possible to trace which definitions reach
        /// emission. Any exception is swallowed, so tracing never affects geometry.
        /// </summary>
        private void WriteParentMappingTrace(
            FacadeZone context,
            Dictionary<int, List<FacadeSourcePlacement>> sourcePlacementsByDefinition)
        {
            try
            {
                var reportPath = Environment.GetEnvironmentVariable("GARRIZO_E2E_REPORT_PATH");
                var reportDir = string.IsNullOrWhiteSpace(reportPath) ? null : Path.GetDirectoryName(reportPath);
                if (string.IsNullOrWhiteSpace(reportDir))
                {
                    return;
                }

                int zoneId = context?.Id ?? -1;
                string building = context?.Building?.Name ?? string.Empty;
                var tracePath = Path.Combine(reportDir, "offset-simple-panel-parent-map.log");
                var parentIndices = new HashSet<int>();
                // Indices come from both maps, so a definition that has placements but no key, or
                // a key but no placements, still gets a line. Its missing value is shown as empty
                // or 0.
                foreach (var pair in _sourceDefinitionKeyByIndex)
                {
                    parentIndices.Add(pair.Key);
                }
                if (sourcePlacementsByDefinition != null)
                {
                    foreach (var pair in sourcePlacementsByDefinition)
                    {
                        parentIndices.Add(pair.Key);
                    }
                }

                // Ascending order keeps the log lines in the same sequence across runs, even
                // though the HashSet's order is not guaranteed.
                foreach (var parentDefIndex in parentIndices.OrderBy(x => x))
                {
                    string parentDefinitionKey;
                    _sourceDefinitionKeyByIndex.TryGetValue(parentDefIndex, out parentDefinitionKey);

                    int placementCount = 0;
                    List<FacadeSourcePlacement> sourcePlacements;
                    if (sourcePlacementsByDefinition != null &&
                        sourcePlacementsByDefinition.TryGetValue(parentDefIndex, out sourcePlacements) &&
                        sourcePlacements != null)
                    {
                        placementCount = sourcePlacements.Count;
                    }

                    ReleaseLog.AppendAllText(
                        tracePath,
                        string.Format(
                            "{0:O} [GarriZo][Facade][OffsetSimplePanelParentMap] building={1} zone={2} parent={3} parentDef={4} placements={5}{6}",
                            DateTimeOffset.Now,
                            building,
                            zoneId.ToString(CultureInfo.InvariantCulture),
                            parentDefIndex.ToString(CultureInfo.InvariantCulture),
                            parentDefinitionKey ?? string.Empty,
                            placementCount.ToString(CultureInfo.InvariantCulture),
                            Environment.NewLine));
                }
            }
            catch
            {
                // best-effort telemetry only
            }
        }

        /// <summary>
        /// Stops adding once 12 messages exist. Each message has the form reason=offset brep was
        /// null|parent=3|work=7, and Finalize later joins at most the first 6 into the issue text.
        /// </summary>
        private static void RecordDeferredFailureMessage(List<string> deferredFailureMessages, string reason, int parentPanelIndex, int workItemIndex)
        {
            if (deferredFailureMessages == null || deferredFailureMessages.Count >= MaxFailureSamples)
            {
                return;
            }

            deferredFailureMessages.Add($"reason={reason}|parent={parentPanelIndex}|work={workItemIndex}");
        }

        /// <summary>
        /// Reason counts are incremented on every call, but a detailed sample is kept only while
        /// fewer than 12 exist. Callers record the failure before trying recovery, so reason totals
        /// can include panels that were later recovered as solids and not counted in failureCount.
        /// </summary>
        private static void RecordPanelFailure(
            Dictionary<string, int> failureReasonCounts,
            List<OffsetSimplePanelFailureSample> failureSamples,
            string reason,
            int parentPanelIndex,
            int workItemIndex,
            Brep brep,
            string details = null)
        {
            if (failureReasonCounts != null)
            {
                if (!failureReasonCounts.ContainsKey(reason))
                {
                    failureReasonCounts[reason] = 0;
                }
                // The key is initialized to 0 first, so the first occurrence of a reason becomes
                // 1.
                failureReasonCounts[reason]++;
            }

            if (failureSamples == null || failureSamples.Count >= MaxFailureSamples)
            {
                return;
            }

            var sample = new OffsetSimplePanelFailureSample
            {
                Reason = reason,
                ParentPanelIndex = parentPanelIndex,
                WorkItemIndex = workItemIndex,
                Detail = details
            };

            if (brep != null)
            {
                // Spans come from the world-aligned box. MinSpan and MaxSpan use only X and Y,
                // while SpanZ is reported separately, so a tilted panel shows its projected
                // extents rather than its in-plane size.
                BoundingBox bbox = brep.GetBoundingBox(true);
                sample.FaceCount = brep.Faces?.Count ?? 0;
                sample.MinSpan = Math.Min(bbox.Diagonal.X, bbox.Diagonal.Y);
                sample.MaxSpan = Math.Max(bbox.Diagonal.X, bbox.Diagonal.Y);
                sample.SpanZ = bbox.Diagonal.Z;
            }

            failureSamples.Add(sample);
        }

        /// <summary>
        /// Retries the split at doubled and then quadrupled tolerance, trying every non-empty
        /// candidate curve set at each level. It returns as soon as a result contains a face with
        /// an inner loop. Otherwise it returns the first non-empty result it saw, or null. With a
        /// base of 0.05, the tries run at 0.1 for every set and then 0.2 for every set.
        /// </summary>
        private static Brep[] TrySplitWithToleranceEscalation(
            Brep splitTarget,
            IEnumerable<Curve[]> candidateCurveSets,
            double baseTolerance,
            ref long splitToleranceRetryMs)
        {
            if (splitTarget == null || candidateCurveSets == null)
            {
                return null;
            }

            // Null and empty curve sets are removed here, so callers can include curves from
            // offsets that failed without checking them first.
            var candidates = candidateCurveSets
                .Where(set => set != null && set.Length > 0)
                .ToList();
            if (candidates.Count == 0)
            {
                return null;
            }

            Brep[] best = null;
            var escalations = new[] { 2.0, 4.0 };

            for (int e = 0; e < escalations.Length; e++)
            {
                var tolerance = baseTolerance * escalations[e];
                for (int c = 0; c < candidates.Count; c++)
                {
                    var splitTimer = Stopwatch.StartNew();
                    Brep[] result = null;

                    try
                    {
                        // An exception from Split is treated the same as an empty result, so one
                        // bad curve set does not stop the remaining attempts.
                        result = splitTarget.Split(candidates[c], tolerance);
                    }
                    catch
                    {
                        result = null;
                    }

                    splitTimer.Stop();
                    // Time is accumulated for every attempt, including the failed ones.
                    splitToleranceRetryMs += splitTimer.ElapsedMilliseconds;

                    if (HasInsetRingCandidate(result))
                    {
                        return result;
                    }

                    // Only the earliest non-empty result is kept. That means a low-tolerance
                    // result without a ring wins over later ones that also lack a ring.
                    if (best == null && result != null && result.Length > 0)
                    {
                        best = result;
                    }
                }
            }

            return best;
        }

        /// <summary>
        /// Decides the issue state, builds the profile line, optionally appends the debug and JSON
        /// diagnostics files, and stores the detail string for ConsumeProfileDetail. The file
        /// writes happen only when isE2E is true and the path is non-blank.
        /// </summary>
        private void FinalizeExecutionProfileAndIssues(
            FacadeZone context,
            int count,
            bool createdAny,
            int failureCount,
            int invalidPlainSolidPanelHits,
            Dictionary<string, int> failureReasonCounts,
            List<OffsetSimplePanelFailureSample> failureSamples,
            List<string> deferredFailureMessages,
            bool isE2E,
            string debugLogPath,
            string failureDiagnosticsLogPath,
            double tolerance,
            int cacheHits,
            int cacheMisses,
            int localReuseHits,
            int planarFastPathHits,
            int planarFastPathMisses,
            int offsetFaceSuccessHits,
            int offsetBrepFallbackHits,
            int offsetFaceFirstSignHits,
            int offsetFaceSecondSignHits,
            int offsetCurveSimplifyHits,
            int offsetCurveSimplifyMisses,
            int offsetCurveShortSegCleanHits,
            int offsetCurveShortSegCleanMisses,
            int offsetCurveCacheHits,
            int offsetCurveCacheMisses,
            int uvOffsetHits,
            int uvOffsetMisses,
            int uvOppositeSignHits,
            int uvToSurfaceFallbackHits,
            int splitToleranceRetryHits,
            int narrowSolidFallbackHits,
            int splitFailureSolidFallbackHits,
            int failureRecoverySolidHits,
            long cacheLookupMs,
            long edgeJoinMs,
            long offsetOnSurfaceMs,
            long splitMs,
            long offsetSolidMs,
            long addBlockMs,
            long addBlockAttrMs,
            long addBlockDefMs,
            long addBlockMeshMs,
            long addBlockCurvesMs,
            long addBlockTupleMs,
            long uvOffsetMs,
            long offsetFaceFirstTryMs,
            long offsetFaceSecondTryMs,
            long offsetBrepFallbackMs,
            long splitToleranceRetryMs)
        {
            // Allows 1% of work items to fail, and never fewer than one. For 250 items, floor(2.5)
            // = 2, so a third failure raises the issue; 50 items give floor(0.5) = 0, which is
            // raised to 1.
            var failureThreshold = Math.Max(1, (int)Math.Floor(count * 0.01));
            // An issue is raised in three cases: nothing was created from a non-empty input,
            // failures exceed the threshold, or any panel produced an offset solid too simple to
            // contain the inset opening.
            bool hasIssue = (count > 0 && !createdAny) || failureCount > failureThreshold || invalidPlainSolidPanelHits > 0;
            var failureReasonSummary = BuildFailureReasonSummary(failureReasonCounts);

            if (hasIssue)
            {
                // Only the first 6 of the up to 12 stored messages go into the issue text, which
                // keeps it short.
                var failureDetails = deferredFailureMessages.Count == 0
                    ? "none"
                    : string.Join("; ", deferredFailureMessages.Take(6));
                ReportIssue(
                    RebuildErrorCode.OperationFailed,
                    "Offset simple panel: no reliable geometry generated.",
                    $"panels={count}, failedPanels={failureCount}, toleratedFailures={failureThreshold}, invalidPlainSolidPanels={invalidPlainSolidPanelHits}, reasons={failureReasonSummary}, failures={failureDetails}");
            }
            else
            {
                // Explicitly clears the flag, so an issue from a previous run does not persist
                // after a run that passes.
                SetHasIssue(false);
            }

            string profileDetail =
                $"[GarriZo][Facade][OffsetSimplePanel][Profile] panels={count} uniqueBlocks={BlockTransforms.Count} localReuseHits={localReuseHits} cacheHits={cacheHits} cacheMisses={cacheMisses} narrowSolidFallbackHits={narrowSolidFallbackHits} splitFailureSolidFallbackHits={splitFailureSolidFallbackHits} failureRecoverySolidHits={failureRecoverySolidHits} invalidPlainSolidPanelHits={invalidPlainSolidPanelHits} failedPanels={failureCount} toleratedFailures={failureThreshold} hasIssue={hasIssue} failureReasons={failureReasonSummary} planarFastPathHits={planarFastPathHits} planarFastPathMisses={planarFastPathMisses} offsetFaceSuccessHits={offsetFaceSuccessHits} offsetFaceFirstSignHits={offsetFaceFirstSignHits} offsetFaceSecondSignHits={offsetFaceSecondSignHits} offsetBrepFallbackHits={offsetBrepFallbackHits} offsetCurveSimplifyHits={offsetCurveSimplifyHits} offsetCurveSimplifyMisses={offsetCurveSimplifyMisses} offsetCurveShortSegCleanHits={offsetCurveShortSegCleanHits} offsetCurveShortSegCleanMisses={offsetCurveShortSegCleanMisses} offsetCurveCacheHits={offsetCurveCacheHits} offsetCurveCacheMisses={offsetCurveCacheMisses} uvOffsetHits={uvOffsetHits} uvOffsetMisses={uvOffsetMisses} uvOppositeSignHits={uvOppositeSignHits} uvToSurfaceFallbackHits={uvToSurfaceFallbackHits} splitToleranceRetryHits={splitToleranceRetryHits} cacheLookupMs={cacheLookupMs} joinMs={edgeJoinMs} uvOffsetMs={uvOffsetMs} offsetMs={offsetOnSurfaceMs} splitMs={splitMs} splitToleranceRetryMs={splitToleranceRetryMs} solidMs={offsetSolidMs} offsetFaceFirstTryMs={offsetFaceFirstTryMs} offsetFaceSecondTryMs={offsetFaceSecondTryMs} offsetBrepFallbackMs={offsetBrepFallbackMs} addBlockMs={addBlockMs} addBlockAttrMs={addBlockAttrMs} addBlockDefMs={addBlockDefMs} addBlockMeshMs={addBlockMeshMs} addBlockCurvesMs={addBlockCurvesMs} addBlockTupleMs={addBlockTupleMs}";

            // The profile line is built either way, because it is also used for _lastProfileDetail
            // below.
            if (isE2E)
            {
                if (!string.IsNullOrWhiteSpace(debugLogPath))
                {
                    try
                    {
                        ReleaseLog.AppendAllText(
                            debugLogPath,
                            string.Format("{0:O} {1}{2}",
                                DateTime.Now,
                                profileDetail,
                                Environment.NewLine));
                    }
                    catch
                    {
                        // best-effort telemetry only
                    }
                }

                if (!string.IsNullOrWhiteSpace(failureDiagnosticsLogPath))
                {
                    try
                    {
                        // Reasons are written in descending count order. The samples are copied
                        // into a new list, so the entry holds its own list instead of the one used
                        // during the run.
                        var diagnostics = new OffsetSimplePanelFailureDiagnosticsEntry
                        {
                            Timestamp = DateTime.Now,
                            ZoneName = context?.Name ?? "unknown",
                            Operation = Name,
                            Panels = count,
                            FailedPanels = failureCount,
                            ToleratedFailures = failureThreshold,
                            HasIssue = hasIssue,
                            Width = _width.Value,
                            Depth = _depth.Value,
                            Tolerance = tolerance,
                            InvalidPlainSolidPanels = invalidPlainSolidPanelHits,
                            FailureReasons = failureReasonCounts
                                .OrderByDescending(kv => kv.Value)
                                .ToDictionary(kv => kv.Key, kv => kv.Value),
                            FailureSamples = new List<OffsetSimplePanelFailureSample>(failureSamples)
                        };
                        string diagJson = JsonConvert.SerializeObject(diagnostics, Formatting.None);
                        ReleaseLog.AppendAllText(failureDiagnosticsLogPath, diagJson + Environment.NewLine);
                    }
                    catch
                    {
                        // best-effort telemetry only
                    }
                }
            }

            // cache_hits adds cacheHits and localReuseHits. The normalization counters are fixed
            // at 0 in this line.
            _lastProfileDetail = $"[GarriZo][Facade][ProfileDetail] zone={context?.Name ?? "unknown"} op={Name} " +
                                 $"source_count={count} instance_count={FacadeBlockInstances.Count} " +
                                 $"unique_definition_count={FacadeBlockDefinitions.Count} cache_hits={cacheHits + localReuseHits} " +
                                 $"cache_misses={cacheMisses} normalization_hits=0 normalization_misses=0 " +
                                 $"dependency_stream_count={FacadeInstanceLinks.Count} " +
                                 $"panels={count} uniqueBlocks={BlockTransforms.Count} localReuseHits={localReuseHits} cacheHits={cacheHits} cacheMisses={cacheMisses} narrowSolidFallbackHits={narrowSolidFallbackHits} splitFailureSolidFallbackHits={splitFailureSolidFallbackHits} failureRecoverySolidHits={failureRecoverySolidHits} invalidPlainSolidPanelHits={invalidPlainSolidPanelHits} failedPanels={failureCount} toleratedFailures={failureThreshold} hasIssue={hasIssue} failureReasons={failureReasonSummary} " +
                                 $"planarFastPathHits={planarFastPathHits} planarFastPathMisses={planarFastPathMisses} offsetFaceSuccessHits={offsetFaceSuccessHits} offsetFaceFirstSignHits={offsetFaceFirstSignHits} offsetFaceSecondSignHits={offsetFaceSecondSignHits} offsetBrepFallbackHits={offsetBrepFallbackHits} offsetCurveSimplifyHits={offsetCurveSimplifyHits} offsetCurveSimplifyMisses={offsetCurveSimplifyMisses} offsetCurveShortSegCleanHits={offsetCurveShortSegCleanHits} offsetCurveShortSegCleanMisses={offsetCurveShortSegCleanMisses} offsetCurveCacheHits={offsetCurveCacheHits} offsetCurveCacheMisses={offsetCurveCacheMisses} uvOffsetHits={uvOffsetHits} uvOffsetMisses={uvOffsetMisses} uvOppositeSignHits={uvOppositeSignHits} uvToSurfaceFallbackHits={uvToSurfaceFallbackHits} splitToleranceRetryHits={splitToleranceRetryHits} " +
                                 $"cacheLookupMs={cacheLookupMs} joinMs={edgeJoinMs} uvOffsetMs={uvOffsetMs} offsetOnSurfaceMs={offsetOnSurfaceMs} splitMs={splitMs} splitToleranceRetryMs={splitToleranceRetryMs} solidMs={offsetSolidMs} offsetFaceFirstTryMs={offsetFaceFirstTryMs} offsetFaceSecondTryMs={offsetFaceSecondTryMs} offsetBrepFallbackMs={offsetBrepFallbackMs} addBlockMs={addBlockMs} addBlockAttrMs={addBlockAttrMs} addBlockDefMs={addBlockDefMs} addBlockMeshMs={addBlockMeshMs} addBlockCurvesMs={addBlockCurvesMs} addBlockTupleMs={addBlockTupleMs}";
        }

        /// <summary>
        /// Orders reasons by count, then by ordinal key. For example, split_no_inset_ring 3,
        /// null_offset_brep 3 and missing_outer_loop 1 give
        /// null_offset_brep:3,split_no_inset_ring:3,missing_outer_loop:1.
        /// </summary>
        private static string BuildFailureReasonSummary(Dictionary<string, int> failureReasonCounts)
        {
            if (failureReasonCounts == null || failureReasonCounts.Count == 0)
            {
                return "none";
            }

            return string.Join(",",
                failureReasonCounts
                    .OrderByDescending(kv => kv.Value)
                    .ThenBy(kv => kv.Key, StringComparer.Ordinal)
                    .Select(kv => $"{kv.Key}:{kv.Value}"));
        }

        /// <summary>
        /// Builds a key that describes the panel's outline regardless of where it sits. The outer
        /// loop is moved into world XY, centered at the origin, and given a stable seam. Quantized
        /// width, depth, tolerance, loop length, area and in-plane spans are then joined with the
        /// segment count. It returns null whenever the face, loop, curve or plane cannot be
        /// obtained.
        /// </summary>
        private static string BuildInsetPanelCacheKey(
            Brep panelBrep,
            double width,
            double depth,
            double tolerance)
        {
            if (panelBrep == null)
            {
                return null;
            }

            // Only the first face is read. Work items are single-face breps unless a multi-face
            // panel yielded no valid face duplicates.
            var face = panelBrep.Faces.Count > 0 ? panelBrep.Faces[0] : null;
            if (face == null)
            {
                return null;
            }

            var outerLoop = face.Loops.FirstOrDefault(l => l.LoopType == BrepLoopType.Outer);

            // Rounds to the nearest multiple of the quantum. With quantum 1, 2999.6 becomes 3000,
            // so slightly different panels share a key.
            static double Q(double value, double quantum)
            {
                return Math.Round(value / quantum) * quantum;
            }

            if (outerLoop == null)
            {
                return null;
            }

            var originalCurve = outerLoop.To3dCurve();
            if (originalCurve == null)
            {
                return null;
            }

            Plane robustPlane;
            if (!TryGetRobustCurvePlane(originalCurve, tolerance, out robustPlane))
            {
                return null;
            }

            var curveAligned = originalCurve.DuplicateCurve();
            if (curveAligned == null)
            {
                return null;
            }

            // Mapping the loop's own plane onto world XY removes the panel's orientation, so
            // identical panels on different façade planes give the same spans.
            curveAligned.Transform(Transform.PlaneToPlane(robustPlane, Plane.WorldXY));

            // Add translation so the curve is centered at origin within its own bounding box
            var bbox = curveAligned.GetBoundingBox(true);
            var origCenter = bbox.Center;
            // Centering removes translation, which leaves the bounding-box spans as the only
            // positional inputs.
            curveAligned.Translate(-origCenter.X, -origCenter.Y, -origCenter.Z);

            // A seam placed in the middle of a segment can change the result of DuplicateSegments.
            // Fixing the seam keeps the segment count the same for equal shapes.
            if (curveAligned.IsClosed)
            {
                if (FacadeBlockEmissionService.TryGetStableClosedCurveSeamParameter(curveAligned, out var normalizedSeamT))
                {
                    curveAligned.ChangeClosedCurveSeam(normalizedSeamT);
                }
            }

            var areaProps = Rhino.Geometry.AreaMassProperties.Compute(curveAligned);
            var transformedEdgeArea = areaProps?.Area ?? 0;
            var transformedEdgeLength = curveAligned.GetLength();
            int edgeSegmentCount = curveAligned.DuplicateSegments()?.Length ?? 0;
            var transformedBoundingBox = curveAligned.GetBoundingBox(true);
            var edgeSpanX = Math.Abs(transformedBoundingBox.Diagonal.X);
            var edgeSpanY = Math.Abs(transformedBoundingBox.Diagonal.Y);
            var minEdgeSpan = Math.Min(edgeSpanX, edgeSpanY);
            var maxEdgeSpan = Math.Max(edgeSpanX, edgeSpanY);

            // In a millimetre document with tolerance 0.05, the length quantum is max(1.0, 1) = 1
            // and the area quantum is max(10, 1) = 10.
            var lengthQuantum = ResolveOffsetPanelLengthQuantum(tolerance);
            var unitResolutionMm = DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits(1.0);
            var areaQuantum = Math.Max(lengthQuantum * lengthQuantum * 10.0, unitResolutionMm * unitResolutionMm);

            // For a 3000 by 3000 square with width 200, depth 200 and tolerance 0.05, the key is
            // 200.000|200.000|0.050000|12000.000|9000000.000|3000.000|3000.000|4.
            var key = string.Join("|",
                Q(width, lengthQuantum).ToString("F3", CultureInfo.InvariantCulture),
                Q(depth, lengthQuantum).ToString("F3", CultureInfo.InvariantCulture),
                Math.Round(tolerance, 6).ToString("F6", CultureInfo.InvariantCulture),
                Q(transformedEdgeLength, lengthQuantum).ToString("F3", CultureInfo.InvariantCulture),
                Q(transformedEdgeArea, areaQuantum).ToString("F3", CultureInfo.InvariantCulture),
                Q(minEdgeSpan, lengthQuantum).ToString("F3", CultureInfo.InvariantCulture),
                Q(maxEdgeSpan, lengthQuantum).ToString("F3", CultureInfo.InvariantCulture),
                edgeSegmentCount.ToString(CultureInfo.InvariantCulture));
            return key;
        }

        /// <summary>
        /// A coarser key built from the world bounding box, with extents sorted so that axis order
        /// does not matter, plus face and edge counts and a fallback prefix. Width and depth are
        /// rounded to three decimals instead of quantized. Any exception yields null.
        /// </summary>
        private static string BuildInsetPanelFallbackKey(
            Brep panelBrep,
            double width,
            double depth,
            double tolerance)
        {
            if (panelBrep == null || !panelBrep.IsValid)
            {
                return null;
            }

            try
            {
                var bbox = panelBrep.GetBoundingBox(true);
                if (!bbox.IsValid)
                {
                    return null;
                }

                var dx = Math.Abs(bbox.Max.X - bbox.Min.X);
                var dy = Math.Abs(bbox.Max.Y - bbox.Min.Y);
                var dz = Math.Abs(bbox.Max.Z - bbox.Min.Z);
                var sorted = new[] { dx, dy, dz }.OrderBy(v => v).ToArray();
                var edgeCount = panelBrep.Edges?.Count ?? 0;
                var faceCount = panelBrep.Faces?.Count ?? 0;

                static double Q(double value, double quantum)
                {
                    return Math.Round(value / quantum) * quantum;
                }

                var lengthQuantum = ResolveOffsetPanelLengthQuantum(tolerance);
                return string.Join("|",
                    "fallback",
                    Math.Round(width, 3).ToString("F3", CultureInfo.InvariantCulture),
                    Math.Round(depth, 3).ToString("F3", CultureInfo.InvariantCulture),
                    Math.Round(tolerance, 6).ToString("F6", CultureInfo.InvariantCulture),
                    Q(sorted[0], lengthQuantum).ToString("F3", CultureInfo.InvariantCulture),
                    Q(sorted[1], lengthQuantum).ToString("F3", CultureInfo.InvariantCulture),
                    Q(sorted[2], lengthQuantum).ToString("F3", CultureInfo.InvariantCulture),
                    faceCount.ToString(CultureInfo.InvariantCulture),
                    edgeCount.ToString(CultureInfo.InvariantCulture));
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Describes the local panel brep for the definition key. It combines sorted bounding-box
        /// spans, surface area, volume, face and edge counts and the list of quantized edge
        /// lengths. Failure cases return fixed markers (geom=null, geom=invalid_bbox, geom=error),
        /// so the definition key is still built.
        /// </summary>
        private static string BuildLocalPanelGeometrySignature(Brep panelBrep, double tolerance)
        {
            static double Q(double value, double quantum)
            {
                return Math.Round(value / quantum) * quantum;
            }

            static string F(double value)
            {
                return value.ToString("F6", CultureInfo.InvariantCulture);
            }

            if (panelBrep == null || !panelBrep.IsValid)
            {
                return "geom=null";
            }

            try
            {
                var bbox = panelBrep.GetBoundingBox(true);
                if (!bbox.IsValid)
                {
                    return "geom=invalid_bbox";
                }

                var lengthQuantum = ResolveOffsetPanelLengthQuantum(tolerance);
                // The area and volume quanta scale with the length quantum, with SqrtEpsilon as a
                // floor. With a length quantum of 1, they are 10 and 10.
                var areaQuantum = Math.Max(lengthQuantum * lengthQuantum * 10.0, RhinoMath.SqrtEpsilon);
                var volumeQuantum = Math.Max(lengthQuantum * lengthQuantum * lengthQuantum * 10.0, RhinoMath.SqrtEpsilon);

                var spanValues = new[]
                {
                    Math.Abs(bbox.Max.X - bbox.Min.X),
                    Math.Abs(bbox.Max.Y - bbox.Min.Y),
                    Math.Abs(bbox.Max.Z - bbox.Min.Z)
                }.OrderBy(v => v).ToArray();

                double area = 0.0;
                // An exception from either mass-properties call leaves that value at 0, so an open
                // or odd brep still gets a signature.
                try
                {
                    var areaProps = Rhino.Geometry.AreaMassProperties.Compute(panelBrep);
                    if (areaProps != null)
                    {
                        area = Math.Abs(areaProps.Area);
                    }
                }
                catch
                {
                }

                double volume = 0.0;
                try
                {
                    var volumeProps = Rhino.Geometry.VolumeMassProperties.Compute(panelBrep);
                    if (volumeProps != null)
                    {
                        volume = Math.Abs(volumeProps.Volume);
                    }
                }
                catch
                {
                }

                var edgeLengths = new List<string>();
                if (panelBrep.Edges != null)
                {
                    for (int e = 0; e < panelBrep.Edges.Count; e++)
                    {
                        var edge = panelBrep.Edges[e];
                        if (edge == null || !edge.IsValid)
                        {
                            continue;
                        }
                        edgeLengths.Add(F(Q(edge.GetLength(), lengthQuantum)));
                    }
                }

                // Ordinal string sorting makes the list independent of edge index order. For
                // example, 1200.000000 sorts before 300.000000.
                edgeLengths.Sort(StringComparer.Ordinal);

                return string.Join("|",
                    "geom=v2",
                    "sx=" + F(Q(spanValues[0], lengthQuantum)),
                    "sy=" + F(Q(spanValues[1], lengthQuantum)),
                    "sz=" + F(Q(spanValues[2], lengthQuantum)),
                    "area=" + F(Q(area, areaQuantum)),
                    "vol=" + F(Q(volume, volumeQuantum)),
                    "faces=" + (panelBrep.Faces?.Count ?? 0).ToString(CultureInfo.InvariantCulture),
                    "edges=" + (panelBrep.Edges?.Count ?? 0).ToString(CultureInfo.InvariantCulture),
                    "el=" + string.Join(",", edgeLengths));
            }
            catch
            {
                return "geom=error";
            }
        }

        /// <summary>
        /// Builds the inset frame without splitting. It flattens the outer loop, offsets it both
        /// ways and picks the largest closed curve that lies inside and is strictly smaller. From
        /// the outer loop and that curve it makes a planar face with a hole, moves it back and
        /// thickens it by depth. It returns false at the first step that fails.
        /// </summary>
        private static bool TryCreatePlanarInsetSolid(
            Brep panelBrep,
            double insetWidth,
            double insetDepth,
            double tolerance,
            out Brep solid)
        {
            solid = null;
            if (panelBrep == null || panelBrep.Faces.Count == 0)
            {
                return false;
            }

            var outerLoop = panelBrep.Faces[0].Loops.FirstOrDefault(l => l.LoopType == BrepLoopType.Outer);
            if (outerLoop == null)
            {
                return false;
            }

            var outerCurve = outerLoop.To3dCurve();
            if (outerCurve == null || !outerCurve.IsValid || !outerCurve.IsClosed)
            {
                return false;
            }

            if (!TryGetRobustCurvePlane(outerCurve, tolerance, out var curvePlane))
            {
                return false;
            }

            var curveAligned = outerCurve.DuplicateCurve();
            if (curveAligned == null)
            {
                return false;
            }

            curveAligned.Transform(Transform.PlaneToPlane(curvePlane, Plane.WorldXY));
            // ProjectToPlane removes the small out-of-plane deviation that a fitted plane allows.
            // It keeps the aligned curve if the projection returns null.
            curveAligned = Curve.ProjectToPlane(curveAligned, Plane.WorldXY) ?? curveAligned;
            if (curveAligned.IsClosed)
            {
                if (FacadeBlockEmissionService.TryGetStableClosedCurveSeamParameter(curveAligned, out var normalizedSeamT))
                {
                    curveAligned.ChangeClosedCurveSeam(normalizedSeamT);
                }
            }
            var originalArea = Math.Abs(Rhino.Geometry.AreaMassProperties.Compute(curveAligned)?.Area ?? 0.0);
            // Loops whose area is at or below tolerance squared are treated as degenerate.
            if (originalArea <= tolerance * tolerance)
            {
                return false;
            }

            Curve innerCurve = null;
            double innerArea = 0.0;
            // The inward direction depends on the curve's orientation, so both signs are offset
            // and their candidates compete together.
            foreach (var offsetSign in new[] { -1.0, 1.0 })
            {
                var offsetCurves = curveAligned.Offset(
                    Plane.WorldXY,
                    offsetSign * insetWidth,
                    tolerance,
                    CurveOffsetCornerStyle.Sharp);

                if (offsetCurves == null || offsetCurves.Length == 0)
                {
                    continue;
                }

                var joined = Curve.JoinCurves(offsetCurves, tolerance);
                if (joined == null || joined.Length == 0)
                {
                    continue;
                }

                for (int i = 0; i < joined.Length; i++)
                {
                    var candidate = joined[i];
                    if (candidate == null || !candidate.IsValid || !candidate.IsClosed)
                    {
                        continue;
                    }

                    var candidateArea = Math.Abs(Rhino.Geometry.AreaMassProperties.Compute(candidate)?.Area ?? 0.0);
                    // This keeps only curves that shrank. For a 3000 by 3000 loop offset by 200,
                    // the inward 2600 by 2600 curve (area 6,760,000) passes, while the outward
                    // 3400 by 3400 curve (11,560,000) is rejected.
                    if (candidateArea <= tolerance * tolerance || candidateArea >= originalArea - tolerance * tolerance)
                    {
                        continue;
                    }

                    // Only the candidate's domain midpoint is tested, and both inside and
                    // coincident results are accepted.
                    var containment = curveAligned.Contains(candidate.PointAt(candidate.Domain.Mid), Plane.WorldXY, tolerance);
                    if (containment == PointContainment.Outside)
                    {
                        continue;
                    }

                    // Among valid candidates the largest area wins, which favors the single full
                    // inset loop over small fragments.
                    if (innerCurve == null || candidateArea > innerArea)
                    {
                        innerCurve = candidate;
                        innerArea = candidateArea;
                    }
                }
            }

            if (innerCurve == null)
            {
                return false;
            }

            // Passing the outer and inner loops together yields a planar face with a hole, which
            // is the frame ring. Only the first brep returned is used.
            var planarFaces = Brep.CreatePlanarBreps(new[] { curveAligned, innerCurve }, tolerance);
            var planar = planarFaces?.FirstOrDefault();
            if (planar == null || planar.Faces.Count == 0)
            {
                return false;
            }

            // The ring is built in world XY and moved back to the loop's plane, so the solid lands
            // on the original panel.
            planar.Transform(Transform.PlaneToPlane(Plane.WorldXY, curvePlane));
            var outerFace = planar.Faces[0];
            // Tries depth and then negative depth. Unlike TryCreateSolidPanelFromFace, the sign
            // does not depend on face orientation.
            solid = Brep.CreateFromOffsetFace(outerFace, insetDepth, tolerance, false, true)
                   ?? Brep.CreateFromOffsetFace(outerFace, -insetDepth, tolerance, false, true);
            return solid != null;
        }

        /// <summary>
        /// Retries the planar inset at 1, 2, 4 and 8 times the tolerance, never below SqrtEpsilon.
        /// With 0.05 it tries 0.05, 0.1, 0.2 and 0.4, and stops at the first success.
        /// </summary>
        private static bool TryCreatePlanarInsetSolidWithToleranceRetry(
            Brep panelBrep,
            double insetWidth,
            double insetDepth,
            double tolerance,
            out Brep solid)
        {
            solid = null;
            var multipliers = new[] { 1.0, 2.0, 4.0, 8.0 };
            for (int i = 0; i < multipliers.Length; i++)
            {
                var candidateTolerance = Math.Max(tolerance * multipliers[i], RhinoMath.SqrtEpsilon);
                if (TryCreatePlanarInsetSolid(panelBrep, insetWidth, insetDepth, candidateTolerance, out solid))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Thickens the whole panel face into a plain slab, with no opening. Narrow panels and
        /// recovery paths use it. Its attempts run in order: offset face by oriented depth, by the
        /// opposite depth, then offset the whole brep.
        /// </summary>
        private static bool TryCreateSolidPanelFromFace(
            Brep panelBrep,
            double depth,
            double tolerance,
            out Brep solid)
        {
            solid = null;
            if (panelBrep == null || panelBrep.Faces.Count == 0)
            {
                return false;
            }

            var face = panelBrep.Faces[0];
            // A face whose orientation is reversed has its normal opposite to the surface's, so
            // the depth is negated to offset along the same side as a normally oriented face.
            var faceDepth = face.OrientationIsReversed ? -depth : depth;
            var oppositeDepth = -faceDepth;

            solid = Brep.CreateFromOffsetFace(face, faceDepth, tolerance, false, true)
                   ?? Brep.CreateFromOffsetFace(face, oppositeDepth, tolerance, false, true);
            if (solid != null)
            {
                return true;
            }

            Brep[] offsetBreps;
            Brep[] allBreps;
            // As a last resort, the whole brep is offset by the unsigned depth and the first
            // returned brep is kept.
            solid = Brep.CreateOffsetBrep(
                        panelBrep,
                        depth,
                        true,
                        true,
                        tolerance,
                        out offsetBreps,
                        out allBreps)
                    ?.FirstOrDefault();
            return solid != null;
        }

        /// <summary>
        /// The same 1, 2, 4, 8 tolerance ladder as the planar retry, applied to the plain slab.
        /// </summary>
        private static bool TryCreateSolidPanelFromFaceWithToleranceRetry(
            Brep panelBrep,
            double depth,
            double tolerance,
            out Brep solid)
        {
            solid = null;
            var multipliers = new[] { 1.0, 2.0, 4.0, 8.0 };
            for (int i = 0; i < multipliers.Length; i++)
            {
                var candidateTolerance = Math.Max(tolerance * multipliers[i], RhinoMath.SqrtEpsilon);
                if (TryCreateSolidPanelFromFace(panelBrep, depth, candidateTolerance, out solid))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// A panel counts as narrow when its smaller in-plane span cannot hold two frame widths
        /// plus an allowance. In a millimetre document with width 200 and tolerance 0.05, the
        /// allowance is 1, so the required span is 401 and a panel 350 wide is narrow. If no spans
        /// can be measured, the result is false.
        /// </summary>
        private static bool IsNarrowForInset(Brep panelBrep, double insetWidth, double tolerance)
        {
            if (!TryGetInsetPanelLocalSpans(panelBrep, tolerance, out var minSpan, out var maxSpan))
            {
                return false;
            }

            var requiredMinSpan = (2.0 * insetWidth) + ResolveInsetWidthAllowance(tolerance);
            return minSpan <= requiredMinSpan;
        }

        /// <summary>
        /// Recovery as a plain slab is allowed for narrow panels and also for panels whose spans
        /// cannot be measured at all. A measurable panel that is wide enough is left as a failure.
        /// </summary>
        private static bool ShouldRecoverInsetFailureAsSolid(Brep panelBrep, double insetWidth, double tolerance)
        {
            if (IsNarrowForInset(panelBrep, insetWidth, tolerance))
            {
                return true;
            }

            // If spans are unavailable (degenerate geometry / extraction failure), still attempt narrow-panel recovery.
            if (!TryGetInsetPanelLocalSpans(panelBrep, tolerance, out _, out _))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// requiredInsetSpan is written without the allowance, which is listed separately. The
        /// threshold used by IsNarrowForInset is their sum.
        /// </summary>
        private static string BuildInsetPanelFailureDetail(Brep panelBrep, double insetWidth, double tolerance)
        {
            if (!TryGetInsetPanelLocalSpans(panelBrep, tolerance, out var minSpan, out var maxSpan))
            {
                return "spans=unavailable";
            }

            var requiredMinSpan = (2.0 * insetWidth);
            var allowance = ResolveInsetWidthAllowance(tolerance);
            return string.Join("|",
                "minSpan=" + minSpan.ToString("F6", CultureInfo.InvariantCulture),
                "maxSpan=" + maxSpan.ToString("F6", CultureInfo.InvariantCulture),
                "requiredInsetSpan=" + requiredMinSpan.ToString("F6", CultureInfo.InvariantCulture),
                "allowance=" + allowance.ToString("F6", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// The allowance is twice the tolerance, but at least 1 mm in document units. With
        /// tolerance 0.05 in millimetres it is max(0.1, 1) = 1.
        /// </summary>
        private static double ResolveInsetWidthAllowance(double tolerance)
        {
            return Math.Max(2.0 * tolerance, DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits(1.0));
        }

        /// <summary>
        /// Spans are measured in the outer loop's own plane, so a tilted panel reports its true
        /// width and height. Whenever the loop or plane cannot be used, it falls back to the world
        /// bounding box.
        /// </summary>
        private static bool TryGetInsetPanelLocalSpans(Brep panelBrep, double tolerance, out double minSpan, out double maxSpan)
        {
            minSpan = 0;
            maxSpan = 0;

            if (panelBrep == null || panelBrep.Faces.Count == 0)
            {
                return false;
            }

            var outerLoop = panelBrep.Faces[0].Loops.FirstOrDefault(l => l.LoopType == BrepLoopType.Outer);
            if (outerLoop == null)
            {
                return false;
            }

            var outerCurve = outerLoop.To3dCurve();
            if (outerCurve == null || !outerCurve.IsValid)
            {
                return TryGetInsetPanelBoundingBoxSpans(panelBrep, out minSpan, out maxSpan);
            }

            if (!TryGetRobustCurvePlane(outerCurve, tolerance, out var curvePlane))
            {
                return TryGetInsetPanelBoundingBoxSpans(panelBrep, out minSpan, out maxSpan);
            }

            var curveAligned = outerCurve.DuplicateCurve();
            if (curveAligned == null)
            {
                return TryGetInsetPanelBoundingBoxSpans(panelBrep, out minSpan, out maxSpan);
            }

            curveAligned.Transform(Transform.PlaneToPlane(curvePlane, Plane.WorldXY));
            curveAligned = Curve.ProjectToPlane(curveAligned, Plane.WorldXY) ?? curveAligned;
            var bbox = curveAligned.GetBoundingBox(true);
            if (!bbox.IsValid)
            {
                return TryGetInsetPanelBoundingBoxSpans(panelBrep, out minSpan, out maxSpan);
            }

            var spanX = Math.Abs(bbox.Max.X - bbox.Min.X);
            var spanY = Math.Abs(bbox.Max.Y - bbox.Min.Y);
            minSpan = Math.Min(spanX, spanY);
            maxSpan = Math.Max(spanX, spanY);
            return true;
        }

        /// <summary>
        /// The world box of a planar panel usually has one near-zero extent, which the filter
        /// drops. Of the remaining extents, minSpan takes the second largest. For extents 0, 1200
        /// and 3000 this gives 1200 and 3000; for a tilted 5, 1200, 3000 it also gives 1200. With a
        /// single non-zero extent, both spans equal it.
        /// </summary>
        private static bool TryGetInsetPanelBoundingBoxSpans(Brep panelBrep, out double minSpan, out double maxSpan)
        {
            minSpan = 0;
            maxSpan = 0;
            if (panelBrep == null)
            {
                return false;
            }

            var bbox = panelBrep.GetBoundingBox(true);
            if (!bbox.IsValid)
            {
                return false;
            }

            var spans = new[]
            {
                Math.Abs(bbox.Max.X - bbox.Min.X),
                Math.Abs(bbox.Max.Y - bbox.Min.Y),
                Math.Abs(bbox.Max.Z - bbox.Min.Z)
            }.Where(s => s > RhinoMath.ZeroTolerance).OrderBy(s => s).ToArray();
            if (spans.Length == 0)
            {
                return false;
            }

            minSpan = spans.Length >= 2 ? spans[spans.Length - 2] : spans[0];
            maxSpan = spans[spans.Length - 1];
            return true;
        }

        /// <summary>
        /// Tries an exact plane first. Otherwise it fits a plane to sampled points and accepts it
        /// only if every sample lies within the allowed deviation, so slightly warped loops still
        /// get a plane.
        /// </summary>
        private static bool TryGetRobustCurvePlane(
            Curve curve,
            double tolerance,
            out Plane plane)
        {
            plane = Plane.Unset;
            if (curve == null || !curve.IsValid)
            {
                return false;
            }

            if (curve.TryGetPlane(out plane, tolerance))
            {
                return true;
            }

            double[] ts;
            Point3d[] points;
            try
            {
                // 24 divisions including the ends give 25 parameters. On a closed curve the first
                // and last points coincide.
                ts = curve.DivideByCount(24, includeEnds: true);
                points = ts?.Select(curve.PointAt).ToArray();
            }
            catch
            {
                return false;
            }

            if (points == null || points.Length < 3)
            {
                return false;
            }

            Plane fittedPlane;
            var fitResult = Plane.FitPlaneToPoints(points, out fittedPlane);
            if (fitResult != PlaneFitResult.Success)
            {
                return false;
            }

            var maxProjectedDistance = 0.0;
            for (int i = 0; i < points.Length; i++)
            {
                var d = Math.Abs(fittedPlane.DistanceTo(points[i]));
                if (d > maxProjectedDistance)
                {
                    maxProjectedDistance = d;
                }
            }

            // The allowance is five tolerances, with 0.05 mm in document units as a minimum. With
            // tolerance 0.05 in millimetres it is max(0.25, 0.05) = 0.25.
            var allowedPlanarDeviation = Math.Max(tolerance * 5.0, DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits(0.05));
            if (maxProjectedDistance > allowedPlanarDeviation)
            {
                return false;
            }

            plane = fittedPlane;
            return true;
        }

        /// <summary>
        /// Expands each parent panel into single-face work items, all tagged with the parent index
        /// so they emit to the same placements. Null parents are kept, so they are counted as
        /// failures. A parent whose faces all fail to duplicate is passed through whole.
        /// </summary>
        private static List<(Brep PanelBrep, int ParentPanelIndex)> BuildPanelWorkItems(
            IReadOnlyList<Brep> panelBreps,
            int sourceCount)
        {
            var workItems = new List<(Brep PanelBrep, int ParentPanelIndex)>();
            if (panelBreps == null || sourceCount <= 0)
            {
                return workItems;
            }

            for (int parentPanelIndex = 0; parentPanelIndex < sourceCount; parentPanelIndex++)
            {
                // Indices run below sourceCount, which ExecuteCore never sets above
                // panelBreps.Count.
                var sourceBrep = panelBreps[parentPanelIndex];
                if (sourceBrep == null)
                {
                    workItems.Add((null, parentPanelIndex));
                    continue;
                }

                if (sourceBrep.Faces.Count <= 1)
                {
                    workItems.Add((sourceBrep, parentPanelIndex));
                    continue;
                }

                var addedFaceCandidates = 0;
                foreach (var face in sourceBrep.Faces)
                {
                    if (face == null)
                    {
                        continue;
                    }

                    // Each valid face becomes its own brep, so the later steps that read only
                    // Faces[0] see every face of a multi-face panel.
                    var faceCandidate = face.DuplicateFace(true);
                    if (faceCandidate == null || !faceCandidate.IsValid || faceCandidate.Faces.Count == 0)
                    {
                        continue;
                    }

                    workItems.Add((faceCandidate, parentPanelIndex));
                    addedFaceCandidates++;
                }

                if (addedFaceCandidates == 0)
                {
                    workItems.Add((sourceBrep, parentPanelIndex));
                }
            }

            return workItems;
        }

        /// <summary>
        /// Same normalization as the inset cache key (plane to world XY, centered, stable seam),
        /// but depth is left out because the curve offset does not use it. Matching loops from
        /// different panels therefore share one cached offset.
        /// </summary>
        private static string BuildOffsetOnSurfaceCurveKey(
            Curve curve,
            double width,
            double tolerance)
        {
            static double Q(double value, double quantum)
            {
                return Math.Round(value / quantum) * quantum;
            }

            if (curve == null || !curve.IsValid)
            {
                return null;
            }

            // Normalize position by centering the curve's bounding box at the origin.
            var normalizedCurve = curve.DuplicateCurve();
            if (normalizedCurve == null || !normalizedCurve.IsValid)
            {
                return null;
            }

            if (!TryGetRobustCurvePlane(normalizedCurve, tolerance, out var normalizationPlane))
            {
                return null;
            }

            normalizedCurve.Transform(Transform.PlaneToPlane(normalizationPlane, Plane.WorldXY));
            var bbox = normalizedCurve.GetBoundingBox(true);
            var center = bbox.Center;
            normalizedCurve.Translate(-center.X, -center.Y, -center.Z);

            if (normalizedCurve.IsClosed)
            {
                if (FacadeBlockEmissionService.TryGetStableClosedCurveSeamParameter(normalizedCurve, out var normalizedSeamT))
                {
                    normalizedCurve.ChangeClosedCurveSeam(normalizedSeamT);
                }
            }

            bbox = normalizedCurve.GetBoundingBox(true);
            var areaProps = Rhino.Geometry.AreaMassProperties.Compute(normalizedCurve);
            var area = areaProps != null ? Math.Abs(areaProps.Area) : 0.0;
            var length = normalizedCurve.GetLength();
            var segmentCount = normalizedCurve.DuplicateSegments()?.Length ?? 0;
            var spanX = Math.Abs(bbox.Diagonal.X);
            var spanY = Math.Abs(bbox.Diagonal.Y);
            var minSpan = Math.Min(spanX, spanY);
            var maxSpan = Math.Max(spanX, spanY);

            var lengthQuantum = ResolveOffsetPanelLengthQuantum(tolerance);
            var unitResolutionMm = DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits(1.0);
            var areaQuantum = Math.Max(lengthQuantum * lengthQuantum * 10.0, unitResolutionMm * unitResolutionMm);

            return string.Join("|",
                Q(width, lengthQuantum).ToString("F3", CultureInfo.InvariantCulture),
                Math.Round(tolerance, 6).ToString("F6", CultureInfo.InvariantCulture),
                Q(length, lengthQuantum).ToString("F3", CultureInfo.InvariantCulture),
                Q(area, areaQuantum).ToString("F3", CultureInfo.InvariantCulture),
                Q(minSpan, lengthQuantum).ToString("F3", CultureInfo.InvariantCulture),
                Q(maxSpan, lengthQuantum).ToString("F3", CultureInfo.InvariantCulture),
                segmentCount.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// The length quantum is twenty tolerances, with SqrtEpsilon and 1 mm as floors. With
        /// tolerance 0.05 in millimetres this is max(1.0, 1) = 1; with 0.1 it is 2.
        /// </summary>
        private static double ResolveOffsetPanelLengthQuantum(double tolerance)
        {
            var toleranceDerived = Math.Max(tolerance * 20.0, RhinoMath.SqrtEpsilon);
            var unitResolutionMm = DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits(1.0);
            return Math.Max(toleranceDerived, unitResolutionMm);
        }

        /// <summary>
        /// Offsets the loop inside the face's parameter space: pull the curve back to UV, offset it
        /// there, and push each piece back up to 3D. Pieces that fail to map are skipped, and the
        /// result is true if at least one mapped.
        /// </summary>
        private static bool TryOffsetOnSurfaceViaUV(
            BrepFace face,
            Curve curve3d,
            double width,
            double tolerance,
            out Curve[] offset3d)
        {
            offset3d = null;
            if (face == null || curve3d == null || !curve3d.IsValid)
            {
                return false;
            }

            Curve curveUV;
            try
            {
                curveUV = face.Pullback(curve3d, tolerance);
            }
            catch
            {
                return false;
            }

            if (curveUV == null || !curveUV.IsValid)
            {
                return false;
            }

            // The width is applied in UV parameter units, not model units. The negative sign is
            // tried only when the positive offset returns nothing.
            var offsetUV = curveUV.Offset(Plane.WorldXY, width, tolerance, CurveOffsetCornerStyle.Sharp);
            if (offsetUV == null || offsetUV.Length == 0)
            {
                offsetUV = curveUV.Offset(Plane.WorldXY, -width, tolerance, CurveOffsetCornerStyle.Sharp);
            }

            if (offsetUV == null || offsetUV.Length == 0)
            {
                return false;
            }

            var offset3dList = new List<Curve>();
            for (int i = 0; i < offsetUV.Length; i++)
            {
                var uv = offsetUV[i];
                if (uv == null || !uv.IsValid)
                {
                    continue;
                }

                Curve mapped;
                try
                {
                    mapped = face.Pushup(uv, tolerance);
                }
                catch
                {
                    continue;
                }

                if (mapped == null || !mapped.IsValid)
                {
                    continue;
                }

                offset3dList.Add(mapped);
            }

            if (offset3dList.Count == 0)
            {
                return false;
            }

            offset3d = offset3dList.ToArray();
            return true;
        }

        /// <summary>
        /// Handles one work item from start to finish. First come the prechecks and fast paths,
        /// then the split cascade, then selection of the piece to thicken, and finally the solid
        /// and its emission. Each stage either ends the item, having updated the counters, or hands
        /// its result to the next.
        /// </summary>
        private void ProcessPanelWorkItem(
            int workItemIndex,
            (Brep PanelBrep, int ParentPanelIndex) panelItem,
            double tolerance,
            Dictionary<int, List<FacadeSourcePlacement>> sourcePlacementsByDefinition,
            FacadeBlockEmissionService emitter,
            HashSet<string> localSourceKeysSeen,
            Dictionary<string, int> failedPanelReasonCounts,
            List<OffsetSimplePanelFailureSample> failedPanelSamples,
            List<string> deferredFailureMessages,
            Dictionary<string, Curve[]> offsetCurveCache,
            ref bool createdAny,
            ref int failureCount,
            ref long cacheLookupMs,
            ref long edgeJoinMs,
            ref long offsetOnSurfaceMs,
            ref long splitMs,
            ref long offsetSolidMs,
            ref long addBlockMs,
            ref int cacheHits,
            ref int cacheMisses,
            ref int localReuseHits,
            ref int planarFastPathHits,
            ref int planarFastPathMisses,
            ref int offsetFaceSuccessHits,
            ref int offsetBrepFallbackHits,
            ref int offsetFaceFirstSignHits,
            ref int offsetFaceSecondSignHits,
            ref int offsetCurveSimplifyHits,
            ref int offsetCurveSimplifyMisses,
            ref int offsetCurveShortSegCleanHits,
            ref int offsetCurveShortSegCleanMisses,
            ref int offsetCurveCacheHits,
            ref int offsetCurveCacheMisses,
            ref int uvOffsetHits,
            ref int uvOffsetMisses,
            ref int uvOppositeSignHits,
            ref int uvToSurfaceFallbackHits,
            ref int splitToleranceRetryHits,
            ref int narrowSolidFallbackHits,
            ref int splitFailureSolidFallbackHits,
            ref int failureRecoverySolidHits,
            ref int invalidPlainSolidPanelHits,
            ref long uvOffsetMs,
            ref long offsetFaceFirstTryMs,
            ref long offsetFaceSecondTryMs,
            ref long offsetBrepFallbackMs,
            ref long splitToleranceRetryMs)
        {
            var brep = panelItem.PanelBrep;
            var parentPanelIndex = panelItem.ParentPanelIndex;

            // True means the item is finished, whether by emission, failure or recovery. cacheKey
            // is computed here and reused by the later stages.
            if (TryHandlePanelPrechecksAndFastPaths(
                    workItemIndex,
                    brep,
                    parentPanelIndex,
                    tolerance,
                    sourcePlacementsByDefinition,
                    emitter,
                    localSourceKeysSeen,
                    failedPanelReasonCounts,
                    failedPanelSamples,
                    deferredFailureMessages,
                    ref createdAny,
                    ref failureCount,
                    ref cacheLookupMs,
                    ref addBlockMs,
                    ref cacheHits,
                    ref cacheMisses,
                    ref localReuseHits,
                    ref planarFastPathHits,
                    ref planarFastPathMisses,
                    ref narrowSolidFallbackHits,
                    out var cacheKey))
            {
                return;
            }

            // False means the split stage already recorded the failure or emitted a recovery
            // solid.
            if (!TryBuildSplitBreps(
                    workItemIndex,
                    brep,
                    parentPanelIndex,
                    cacheKey,
                    tolerance,
                    sourcePlacementsByDefinition,
                    emitter,
                    localSourceKeysSeen,
                    failedPanelReasonCounts,
                    failedPanelSamples,
                    deferredFailureMessages,
                    offsetCurveCache,
                    ref createdAny,
                    ref failureCount,
                    ref splitFailureSolidFallbackHits,
                    ref failureRecoverySolidHits,
                    ref offsetCurveSimplifyHits,
                    ref offsetCurveSimplifyMisses,
                    ref offsetCurveShortSegCleanHits,
                    ref offsetCurveShortSegCleanMisses,
                    ref offsetCurveCacheHits,
                    ref offsetCurveCacheMisses,
                    ref uvOffsetHits,
                    ref uvOffsetMisses,
                    ref uvOppositeSignHits,
                    ref uvToSurfaceFallbackHits,
                    ref splitToleranceRetryHits,
                    ref addBlockMs,
                    ref edgeJoinMs,
                    ref offsetOnSurfaceMs,
                    ref splitMs,
                    ref uvOffsetMs,
                    ref splitToleranceRetryMs,
                    out var splitBreps))
            {
                return;
            }

            // Two picks run together: the piece with the largest bounding-box diagonal, and the
            // largest piece whose face has an inner loop. For example, a 3000 by 3000 ring and a
            // 2600 by 2600 center are both compared, and the ring wins as the piece with an
            // opening.
            Brep outerBrep = null;
            double largestBrepDiagonal = 0;
            Brep fallbackOuterBrep = null;
            double fallbackLargestDiagonal = 0;
            for (int s = 0; s < splitBreps.Length; s++)
            {
                var brepCandidate = splitBreps[s];
                var bbox = brepCandidate.GetBoundingBox(true);
                var diag = bbox.Diagonal.Length;
                if (diag > largestBrepDiagonal)
                {
                    largestBrepDiagonal = diag;
                    outerBrep = brepCandidate;
                }

                bool hasInnerLoop = false;
                for (int f = 0; f < brepCandidate.Faces.Count; f++)
                {
                    var candidateFace = brepCandidate.Faces[f];
                    if (candidateFace == null)
                    {
                        continue;
                    }

                    foreach (var loop in candidateFace.Loops)
                    {
                        if (loop.LoopType == BrepLoopType.Inner)
                        {
                            hasInnerLoop = true;
                            break;
                        }
                    }
                    if (hasInnerLoop)
                    {
                        break;
                    }
                }

                if (hasInnerLoop && diag > fallbackLargestDiagonal)
                {
                    fallbackLargestDiagonal = diag;
                    fallbackOuterBrep = brepCandidate;
                }
            }

            // A piece with a hole is preferred even when a piece without one is larger, because
            // only a holed piece thickens into a frame.
            if (fallbackOuterBrep != null)
            {
                outerBrep = fallbackOuterBrep;
            }

            // This is reached only if every piece has a zero diagonal, since any positive diagonal
            // sets outerBrep.
            if (outerBrep == null)
            {
                RecordDeferredFailureMessage(deferredFailureMessages, "failed to find outer brep", parentPanelIndex, workItemIndex);
                RecordPanelFailure(
                    failedPanelReasonCounts,
                    failedPanelSamples,
                    FailureReasonNoOuterBrep,
                    parentPanelIndex,
                    workItemIndex,
                    brep);
                // Keep face-local panel geometry to preserve canonical child tokens.
                if (TryRecoverWithSolidPanel(
                        parentPanelIndex,
                        brep,
                        cacheKey,
                        tolerance,
                        sourcePlacementsByDefinition,
                        emitter,
                        localSourceKeysSeen,
                        ref addBlockMs))
                {
                    createdAny = true;
                    failureRecoverySolidHits++;
                    return;
                }
                failureCount++;
                return;
            }

            TryFinalizePanelSolidAndEmit(
                workItemIndex,
                brep,
                parentPanelIndex,
                outerBrep,
                cacheKey,
                tolerance,
                sourcePlacementsByDefinition,
                emitter,
                localSourceKeysSeen,
                failedPanelReasonCounts,
                failedPanelSamples,
                deferredFailureMessages,
                ref createdAny,
                ref failureCount,
                ref failureRecoverySolidHits,
                ref invalidPlainSolidPanelHits,
                ref offsetFaceSuccessHits,
                ref offsetBrepFallbackHits,
                ref offsetFaceFirstSignHits,
                ref offsetFaceSecondSignHits,
                ref addBlockMs,
                ref offsetSolidMs,
                ref offsetFaceFirstTryMs,
                ref offsetFaceSecondTryMs,
                ref offsetBrepFallbackMs);
        }

        /// <summary>
        /// Precheck stage. A null brep counts as a failure. A narrow panel becomes a plain slab.
        /// Otherwise a planar ring solid is tried. It returns false only when neither shortcut
        /// applies, and passes the inset cache key on.
        /// </summary>
        private bool TryHandlePanelPrechecksAndFastPaths(
            int workItemIndex,
            Brep brep,
            int parentPanelIndex,
            double tolerance,
            Dictionary<int, List<FacadeSourcePlacement>> sourcePlacementsByDefinition,
            FacadeBlockEmissionService emitter,
            HashSet<string> localSourceKeysSeen,
            Dictionary<string, int> failedPanelReasonCounts,
            List<OffsetSimplePanelFailureSample> failedPanelSamples,
            List<string> deferredFailureMessages,
            ref bool createdAny,
            ref int failureCount,
            ref long cacheLookupMs,
            ref long addBlockMs,
            ref int cacheHits,
            ref int cacheMisses,
            ref int localReuseHits,
            ref int planarFastPathHits,
            ref int planarFastPathMisses,
            ref int narrowSolidFallbackHits,
            out string cacheKey)
        {
            cacheKey = null;

            if (brep == null)
            {
                RecordDeferredFailureMessage(deferredFailureMessages, "input panel brep was null", parentPanelIndex, workItemIndex);
                RecordPanelFailure(
                    failedPanelReasonCounts,
                    failedPanelSamples,
                    FailureReasonNullInputBrep,
                    parentPanelIndex,
                    workItemIndex,
                    brep);
                failureCount++;
                return true;
            }

            var cacheLookupTimer = Stopwatch.StartNew();
            cacheKey = BuildInsetPanelCacheKey(brep, _width.Value, _depth.Value, tolerance);
            cacheLookupTimer.Stop();
            cacheLookupMs += cacheLookupTimer.ElapsedMilliseconds;
            // cacheMisses counts every non-null work item that reaches key building.
            cacheMisses++;

            // The narrow test runs before the planar fast path, so a panel with no room for two
            // frame widths becomes a slab instead of a collapsed ring.
            if (IsNarrowForInset(brep, _width.Value, tolerance)
                && TryCreateSolidPanelFromFaceWithToleranceRetry(brep, _depth.Value, tolerance, out var narrowSolid))
            {
                // The factory returns the solid that was already built. If emission fails here,
                // the item counts as a failure with no further recovery.
                if (!EmitPanelViaContract(parentPanelIndex, () => narrowSolid, cacheKey, workItemIndex, tolerance, sourcePlacementsByDefinition, emitter, ref addBlockMs))
                {
                    RecordDeferredFailureMessage(deferredFailureMessages, "failed to emit narrow solid fallback contract", parentPanelIndex, workItemIndex);
                    failureCount++;
                    return true;
                }

                createdAny = true;
                narrowSolidFallbackHits++;
                return true;
            }

            // The planar path avoids the split cascade entirely. Its failure only increments
            // planarFastPathMisses.
            if (TryCreatePlanarInsetSolidWithToleranceRetry(brep, _width.Value, _depth.Value, tolerance, out var planarSolid))
            {
                if (!EmitPanelViaContract(parentPanelIndex, () => planarSolid, cacheKey, workItemIndex, tolerance, sourcePlacementsByDefinition, emitter, ref addBlockMs))
                {
                    RecordDeferredFailureMessage(deferredFailureMessages, "failed to emit planar fast-path contract", parentPanelIndex, workItemIndex);
                    failureCount++;
                    return true;
                }

                createdAny = true;
                planarFastPathHits++;
                return true;
            }

            planarFastPathMisses++;
            return false;
        }

        /// <summary>
        /// Thickens the chosen split piece by depth and rejects solids too simple to contain the
        /// opening. It emits the result and stores a copy in the static cache. It returns true on
        /// every path; the outcome is reported through the counters.
        /// </summary>
        private bool TryFinalizePanelSolidAndEmit(
            int workItemIndex,
            Brep brep,
            int parentPanelIndex,
            Brep outerBrep,
            string cacheKey,
            double tolerance,
            Dictionary<int, List<FacadeSourcePlacement>> sourcePlacementsByDefinition,
            FacadeBlockEmissionService emitter,
            HashSet<string> localSourceKeysSeen,
            Dictionary<string, int> failedPanelReasonCounts,
            List<OffsetSimplePanelFailureSample> failedPanelSamples,
            List<string> deferredFailureMessages,
            ref bool createdAny,
            ref int failureCount,
            ref int failureRecoverySolidHits,
            ref int invalidPlainSolidPanelHits,
            ref int offsetFaceSuccessHits,
            ref int offsetBrepFallbackHits,
            ref int offsetFaceFirstSignHits,
            ref int offsetFaceSecondSignHits,
            ref long addBlockMs,
            ref long offsetSolidMs,
            ref long offsetFaceFirstTryMs,
            ref long offsetFaceSecondTryMs,
            ref long offsetBrepFallbackMs)
        {
            var solidTimer = Stopwatch.StartNew();
            Brep offsetBrep = null;
            var outerFace = outerBrep.Faces.Count > 0 ? outerBrep.Faces[0] : null;
            bool usedSecondOffsetSign = false;
            if (outerFace != null)
            {
                // The oriented sign is tried first, and the opposite sign only if that fails. Each
                // attempt is timed separately.
                var firstAttemptDepth = outerFace.OrientationIsReversed ? -_depth.Value : _depth.Value;
                var secondAttemptDepth = -firstAttemptDepth;

                var firstOffsetTimer = Stopwatch.StartNew();
                offsetBrep = Brep.CreateFromOffsetFace(outerFace, firstAttemptDepth, tolerance, false, true);
                firstOffsetTimer.Stop();
                offsetFaceFirstTryMs += firstOffsetTimer.ElapsedMilliseconds;

                if (offsetBrep == null)
                {
                    var secondOffsetTimer = Stopwatch.StartNew();
                    offsetBrep = Brep.CreateFromOffsetFace(outerFace, secondAttemptDepth, tolerance, false, true);
                    secondOffsetTimer.Stop();
                    offsetFaceSecondTryMs += secondOffsetTimer.ElapsedMilliseconds;
                    usedSecondOffsetSign = true;
                }
            }
            // The whole-brep offset runs only when both face offsets returned null or the piece
            // has no face.
            if (offsetBrep == null)
            {
                var fallbackOffsetTimer = Stopwatch.StartNew();
                offsetBrep = Brep
                            .CreateOffsetBrep(
                                outerBrep,
                                _depth.Value,
                                true,
                                true,
                                tolerance,
                                out var outOffsetBreps,
                                out var outAllBreps)?
                            .FirstOrDefault();
                fallbackOffsetTimer.Stop();
                offsetBrepFallbackMs += fallbackOffsetTimer.ElapsedMilliseconds;

                if (offsetBrep != null)
                {
                    offsetBrepFallbackHits++;
                }
            }
            else
            {
                offsetFaceSuccessHits++;
                if (usedSecondOffsetSign)
                {
                    offsetFaceSecondSignHits++;
                }
                else
                {
                    offsetFaceFirstSignHits++;
                }
            }

            solidTimer.Stop();
            offsetSolidMs += solidTimer.ElapsedMilliseconds;

            // With no solid at all, the original panel may still be recovered as a slab if
            // ShouldRecoverInsetFailureAsSolid allows it.
            if (offsetBrep == null)
            {
                RecordDeferredFailureMessage(deferredFailureMessages, "offset brep was null", parentPanelIndex, workItemIndex);
                RecordPanelFailure(
                    failedPanelReasonCounts,
                    failedPanelSamples,
                    FailureReasonNullOffsetBrep,
                    parentPanelIndex,
                    workItemIndex,
                    brep);
                if (TryRecoverWithSolidPanel(
                    parentPanelIndex,
                        brep,
                        cacheKey,
                        tolerance,
                        sourcePlacementsByDefinition,
                        emitter,
                        localSourceKeysSeen,
                        ref addBlockMs))
                {
                    createdAny = true;
                    failureRecoverySolidHits++;
                    return true;
                }
                failureCount++;
                return true;
            }

            // A non-narrow panel should become a frame with an opening. A rectangular ring
            // thickens to 10 faces (4 outer, 4 inner, top, bottom), while a plain slab has 6. So 6
            // or fewer faces is rejected and counted as an invalid plain solid, which always
            // raises the run issue.
            var shouldBeInsetSolid = IsNarrowForInset(brep, _width.Value, tolerance);
            if (!shouldBeInsetSolid && offsetBrep.Faces.Count <= 6)
            {
                invalidPlainSolidPanelHits++;
                RecordPanelFailure(
                    failedPanelReasonCounts,
                    failedPanelSamples,
                    FailureReasonInvalidPlainSolid,
                    parentPanelIndex,
                    workItemIndex,
                    brep,
                    $"offsetFaceCount={offsetBrep.Faces.Count}");
                failureCount++;
                return true;
            }

            if (!EmitPanelViaContract(parentPanelIndex, () => offsetBrep, cacheKey, workItemIndex, tolerance, sourcePlacementsByDefinition, emitter, ref addBlockMs))
            {
                RecordDeferredFailureMessage(deferredFailureMessages, "failed to emit offset panel contract", parentPanelIndex, workItemIndex);
                failureCount++;
                return true;
            }

            createdAny = true;
            // The cache is written only after a successful emission, so failed solids never enter
            // it.
            if (!string.IsNullOrWhiteSpace(cacheKey) && !_insetPanelCache.ContainsKey(cacheKey))
            {
                _insetPanelCache[cacheKey] = offsetBrep.DuplicateBrep();
            }
            if (!string.IsNullOrWhiteSpace(cacheKey))
            {
                localSourceKeysSeen.Add(cacheKey);
            }
            return true;
        }

        /// <summary>
        /// Finds the split that carves the inset ring out of the panel face. The outer loop is
        /// simplified and cleaned, offset inward (cached, UV first), and the face is split. Then
        /// the opposite UV sign, surface offsets of both signs and tolerance escalation are tried
        /// in turn. Returns true only with a ring piece; every false path has already recovered or
        /// recorded a failure.
        /// </summary>
        private bool TryBuildSplitBreps(
            int workItemIndex,
            Brep brep,
            int parentPanelIndex,
            string cacheKey,
            double tolerance,
            Dictionary<int, List<FacadeSourcePlacement>> sourcePlacementsByDefinition,
            FacadeBlockEmissionService emitter,
            HashSet<string> localSourceKeysSeen,
            Dictionary<string, int> failedPanelReasonCounts,
            List<OffsetSimplePanelFailureSample> failedPanelSamples,
            List<string> deferredFailureMessages,
            Dictionary<string, Curve[]> offsetCurveCache,
            ref bool createdAny,
            ref int failureCount,
            ref int splitFailureSolidFallbackHits,
            ref int failureRecoverySolidHits,
            ref int offsetCurveSimplifyHits,
            ref int offsetCurveSimplifyMisses,
            ref int offsetCurveShortSegCleanHits,
            ref int offsetCurveShortSegCleanMisses,
            ref int offsetCurveCacheHits,
            ref int offsetCurveCacheMisses,
            ref int uvOffsetHits,
            ref int uvOffsetMisses,
            ref int uvOppositeSignHits,
            ref int uvToSurfaceFallbackHits,
            ref int splitToleranceRetryHits,
            ref long addBlockMs,
            ref long edgeJoinMs,
            ref long offsetOnSurfaceMs,
            ref long splitMs,
            ref long uvOffsetMs,
            ref long splitToleranceRetryMs,
            out Brep[] splitBreps)
        {
            splitBreps = null;

            var joinTimer = Stopwatch.StartNew();
            var panelFace = brep.Faces.Count > 0 ? brep.Faces[0] : null;
            // The first outer loop that yields a valid 3D curve. This step is timed as the join.
            var outerLoop = panelFace?.Loops
                .Where(l => l.LoopType == BrepLoopType.Outer)
                .Select(l => l.To3dCurve())
                .Where(c => c != null && c.IsValid)
                .FirstOrDefault();
            joinTimer.Stop();
            edgeJoinMs += joinTimer.ElapsedMilliseconds;

            if (outerLoop == null)
            {
                RecordDeferredFailureMessage(deferredFailureMessages, "failed to get outer loop on panel face", parentPanelIndex, workItemIndex);
                RecordPanelFailure(
                    failedPanelReasonCounts,
                    failedPanelSamples,
                    FailureReasonMissingOuterLoop,
                    parentPanelIndex,
                    workItemIndex,
                    brep);
                if (TryRecoverWithSolidPanel(
                    parentPanelIndex,
                    brep,
                    cacheKey,
                    tolerance,
                    sourcePlacementsByDefinition,
                    emitter,
                    localSourceKeysSeen,
                    ref addBlockMs))
                {
                    createdAny = true;
                    failureRecoverySolidHits++;
                    return false;
                }
                failureCount++;
                return false;
            }

            var curveForOffset = outerLoop;
            var simplifiedOuterLoop = outerLoop.Simplify(
                CurveSimplifyOptions.All,
                tolerance,
                tolerance);
            // The simplified loop is accepted only if it stays closed and valid and its length
            // changes by at most ten tolerances (0.5 for tolerance 0.05). This keeps
            // simplification from changing the outline.
            var effectiveOuterLoop = simplifiedOuterLoop != null
                && simplifiedOuterLoop.IsValid
                && simplifiedOuterLoop.IsClosed
                && Math.Abs(simplifiedOuterLoop.GetLength() - outerLoop.GetLength()) <= tolerance * 10.0
                    ? simplifiedOuterLoop
                    : outerLoop;
            // A reference comparison tells whether the simplified curve was chosen or the original
            // kept.
            if (ReferenceEquals(effectiveOuterLoop, simplifiedOuterLoop))
            {
                curveForOffset = effectiveOuterLoop;
                offsetCurveSimplifyHits++;
            }
            else
            {
                offsetCurveSimplifyMisses++;
            }

            var cleanedOuterLoop = curveForOffset.DuplicateCurve();
            if (cleanedOuterLoop != null && cleanedOuterLoop.IsValid)
            {
                // RemoveShortSegments reports whether it changed the curve. The cleaned copy is
                // used only if it changed and is still valid and closed.
                var changedByShortSegmentCleanup = cleanedOuterLoop.RemoveShortSegments(tolerance);
                if (changedByShortSegmentCleanup && cleanedOuterLoop.IsValid && cleanedOuterLoop.IsClosed)
                {
                    curveForOffset = cleanedOuterLoop;
                    offsetCurveShortSegCleanHits++;
                }
                else
                {
                    offsetCurveShortSegCleanMisses++;
                }
            }
            else
            {
                offsetCurveShortSegCleanMisses++;
            }

            Curve[] insetCurves = null;
            bool usedUvOffsetPath = false;

            // A key derived from the final curve to be offset. A blank key skips both the lookup
            // and the store.
            var offsetCacheKey = BuildOffsetOnSurfaceCurveKey(curveForOffset, _width.Value, tolerance);
            if (!string.IsNullOrWhiteSpace(offsetCacheKey)
                && offsetCurveCache.TryGetValue(offsetCacheKey, out var cachedInsetCurves)
                && cachedInsetCurves != null)
            {
                // Cached curves are duplicated on the way out, so a later split cannot alter the
                // stored entry.
                insetCurves = cachedInsetCurves
                    .Select(c => c?.DuplicateCurve())
                    .Where(c => c != null && c.IsValid)
                    .ToArray();
                offsetCurveCacheHits++;
            }
            else
            {
                var uvOffsetTimer = Stopwatch.StartNew();
                Curve[] uvInsetCurves;
                // The UV path runs first. OffsetOnSurface is used only when the UV path yields no
                // mapped curve.
                if (TryOffsetOnSurfaceViaUV(panelFace, curveForOffset, _width.Value, tolerance, out uvInsetCurves))
                {
                    insetCurves = uvInsetCurves;
                    usedUvOffsetPath = true;
                    uvOffsetHits++;
                }
                else
                {
                    uvOffsetMisses++;
                    var offsetSurfaceTimer = Stopwatch.StartNew();
                    insetCurves = curveForOffset.OffsetOnSurface(panelFace, _width.Value, tolerance);
                    offsetSurfaceTimer.Stop();
                    offsetOnSurfaceMs += offsetSurfaceTimer.ElapsedMilliseconds;
                }

                uvOffsetTimer.Stop();
                uvOffsetMs += uvOffsetTimer.ElapsedMilliseconds;

                // Only non-empty results are stored, so a later panel with the same key still
                // recomputes after a failed offset.
                if (!string.IsNullOrWhiteSpace(offsetCacheKey) && insetCurves != null && insetCurves.Length > 0)
                {
                    offsetCurveCache[offsetCacheKey] = insetCurves
                        .Select(c => c?.DuplicateCurve())
                        .Where(c => c != null && c.IsValid)
                        .ToArray();
                }
                offsetCurveCacheMisses++;
            }
            // Only a null result fails here. An empty array goes on to Split, and the checks for
            // ring pieces that follow catch the failure.
            if (insetCurves == null)
            {
                RecordDeferredFailureMessage(deferredFailureMessages, "offset curves were null", parentPanelIndex, workItemIndex);
                RecordPanelFailure(
                    failedPanelReasonCounts,
                    failedPanelSamples,
                    FailureReasonNullOffsetCurves,
                    parentPanelIndex,
                    workItemIndex,
                    brep);
                if (TryRecoverWithSolidPanel(
                    parentPanelIndex,
                    brep,
                    cacheKey,
                    tolerance,
                    sourcePlacementsByDefinition,
                    emitter,
                    localSourceKeysSeen,
                    ref addBlockMs))
                {
                    createdAny = true;
                    failureRecoverySolidHits++;
                    return false;
                }
                failureCount++;
                return false;
            }

            var splitTimer = Stopwatch.StartNew();
            // Split the original panel brep with the inset curve
            // Keep the topology aligned with the same face used for inset preflight.
            var splitTarget = panelFace?.DuplicateFace(true) ?? brep;
            splitBreps = splitTarget.Split(insetCurves, tolerance);
            splitTimer.Stop();
            splitMs += splitTimer.ElapsedMilliseconds;

            // Sign repair for UV path: if first sign yields no valid split candidate, retry with opposite sign.
            Curve[] uvOppositeSignCurves = null;
            // The UV offset sign that points inward is not known in advance. If the first sign
            // produced no ring piece, the opposite sign is tried. This replaces splitBreps even
            // when the new result also lacks a ring.
            if (!HasInsetRingCandidate(splitBreps) && usedUvOffsetPath)
            {
                var uvOppositeSignTimer = Stopwatch.StartNew();
                if (TryOffsetOnSurfaceViaUV(
                        panelFace,
                        curveForOffset,
                        -_width.Value,
                        tolerance,
                        out uvOppositeSignCurves))
                {
                    var splitOppositeSignTimer = Stopwatch.StartNew();
                    splitBreps = splitTarget.Split(uvOppositeSignCurves, tolerance);
                    splitOppositeSignTimer.Stop();
                    splitMs += splitOppositeSignTimer.ElapsedMilliseconds;
                    if (splitBreps != null && splitBreps.Length > 0)
                    {
                        uvOppositeSignHits++;
                    }
                }
                uvOppositeSignTimer.Stop();
                uvOffsetMs += uvOppositeSignTimer.ElapsedMilliseconds;
            }

            // Surface offset with positive width, adopted only if it produces a ring piece.
            if (!HasInsetRingCandidate(splitBreps))
            {
                Curve[] fallbackInsetCurves = null;
                var fallbackSurfaceTimer = Stopwatch.StartNew();
                fallbackInsetCurves = curveForOffset.OffsetOnSurface(panelFace, _width.Value, tolerance);
                fallbackSurfaceTimer.Stop();
                offsetOnSurfaceMs += fallbackSurfaceTimer.ElapsedMilliseconds;

                if (fallbackInsetCurves != null && fallbackInsetCurves.Length > 0)
                {
                    var fallbackSplitTimer = Stopwatch.StartNew();
                    var fallbackSplits = splitTarget.Split(fallbackInsetCurves, tolerance);
                    fallbackSplitTimer.Stop();
                    splitMs += fallbackSplitTimer.ElapsedMilliseconds;
                    if (HasInsetRingCandidate(fallbackSplits))
                    {
                        splitBreps = fallbackSplits;
                        uvToSurfaceFallbackHits++;
                    }
                }
            }

            // Surface offset with negative width, with the same rule.
            if (!HasInsetRingCandidate(splitBreps))
            {
                Curve[] oppositeSignSurfaceCurves = null;
                var oppositeSurfaceTimer = Stopwatch.StartNew();
                oppositeSignSurfaceCurves = curveForOffset.OffsetOnSurface(panelFace, -_width.Value, tolerance);
                oppositeSurfaceTimer.Stop();
                offsetOnSurfaceMs += oppositeSurfaceTimer.ElapsedMilliseconds;

                if (oppositeSignSurfaceCurves != null && oppositeSignSurfaceCurves.Length > 0)
                {
                    var oppositeSplitTimer = Stopwatch.StartNew();
                    var oppositeSplits = splitTarget.Split(oppositeSignSurfaceCurves, tolerance);
                    oppositeSplitTimer.Stop();
                    splitMs += oppositeSplitTimer.ElapsedMilliseconds;
                    if (HasInsetRingCandidate(oppositeSplits))
                    {
                        splitBreps = oppositeSplits;
                        uvToSurfaceFallbackHits++;
                    }
                }
            }

            // The last split attempt pools the first offset, the opposite-sign UV offset and a
            // fresh surface offset, then retries them at two and four times the tolerance. Null or
            // empty sets are filtered out inside the escalation method.
            if (!HasInsetRingCandidate(splitBreps))
            {
                var candidateCurveSets = new List<Curve[]>
                {
                    insetCurves,
                    uvOppositeSignCurves
                };
                Curve[] recoveredInsetCurves = null;
                recoveredInsetCurves = curveForOffset.OffsetOnSurface(panelFace, _width.Value, tolerance);
                candidateCurveSets.Add(recoveredInsetCurves);
                var toleranceEscalatedSplits = TrySplitWithToleranceEscalation(
                    splitTarget,
                    candidateCurveSets,
                    tolerance,
                    ref splitToleranceRetryMs);
                if (HasInsetRingCandidate(toleranceEscalatedSplits))
                {
                    splitBreps = toleranceEscalatedSplits;
                    splitToleranceRetryHits++;
                }
            }
            // Panel too narrow for inset ring topology:
            // offset along panel normal to create solid frame geometry.
            if (!HasInsetRingCandidate(splitBreps))
            {
                // Distinguishes a split that produced nothing from one whose pieces lack a hole.
                // That distinction decides both the reason code and whether a slab is attempted
                // immediately.
                var emptySplit = splitBreps == null || splitBreps.Length == 0;
                var failureReason = emptySplit ? "panel split produced no breps" : "panel split produced no inset ring";
                var sampleReason = emptySplit ? FailureReasonSplitProducedNoBreps : FailureReasonSplitProducedNoInsetRing;

                // When the split produced nothing, a slab is tried without the narrowness check
                // used by TryRecoverWithSolidPanel.
                if (emptySplit
                    && TryRecoverSplitFailureWithSolidPanel(
                        parentPanelIndex,
                        brep,
                        cacheKey,
                        tolerance,
                        sourcePlacementsByDefinition,
                        emitter,
                        localSourceKeysSeen,
                        ref addBlockMs))
                {
                    createdAny = true;
                    splitFailureSolidFallbackHits++;
                    return false;
                }

                // The ring is tried once more through the planar builder before giving up on a
                // frame.
                if (TryCreatePlanarInsetSolidWithToleranceRetry(brep, _width.Value, _depth.Value, tolerance, out var recoveredPlanarInset)
                    && EmitPanelViaContract(
                        parentPanelIndex,
                        () => recoveredPlanarInset,
                        cacheKey,
                        workItemIndex,
                        tolerance,
                        sourcePlacementsByDefinition,
                        emitter,
                        ref addBlockMs))
                {
                    createdAny = true;
                    failureRecoverySolidHits++;
                    if (!string.IsNullOrWhiteSpace(cacheKey))
                    {
                        localSourceKeysSeen.Add(cacheKey);
                    }
                    return false;
                }

                // Last recovery: a slab, but only for narrow panels or panels whose spans cannot
                // be measured.
                if (TryRecoverWithSolidPanel(
                        parentPanelIndex,
                        brep,
                        cacheKey,
                        tolerance,
                        sourcePlacementsByDefinition,
                        emitter,
                        localSourceKeysSeen,
                        ref addBlockMs))
                {
                    createdAny = true;
                    failureRecoverySolidHits++;
                    return false;
                }

                // The failure detail lists the measured spans next to the inset requirement, so
                // the log shows whether the panel was too narrow.
                var failureDetail = BuildInsetPanelFailureDetail(brep, _width.Value, tolerance);
                RecordDeferredFailureMessage(
                    deferredFailureMessages,
                    failureReason + "|" + failureDetail,
                    parentPanelIndex,
                    workItemIndex);
                RecordPanelFailure(
                    failedPanelReasonCounts,
                    failedPanelSamples,
                    sampleReason,
                    parentPanelIndex,
                    workItemIndex,
                    brep,
                    failureDetail);
                failureCount++;
                return false;
            }

            // Reached only with a ring piece. The metrics are logged only when the face is not
            // planar.
            LogNonPlanarSplitPieceMetrics(
                workItemIndex,
                parentPanelIndex,
                panelFace,
                splitBreps,
                tolerance);

            return true;
        }

        /// <summary>
        /// True when any face of any piece has an inner loop, which is the sign that the inset
        /// curve cut a ring out of the panel. Null or empty input gives false.
        /// </summary>
        private static bool HasInsetRingCandidate(Brep[] splitBreps)
        {
            if (splitBreps == null || splitBreps.Length == 0)
            {
                return false;
            }

            for (int bi = 0; bi < splitBreps.Length; bi++)
            {
                var candidate = splitBreps[bi];
                if (candidate == null || candidate.Faces.Count == 0)
                {
                    continue;
                }

                for (int fi = 0; fi < candidate.Faces.Count; fi++)
                {
                    var candidateFace = candidate.Faces[fi];
                    if (candidateFace == null)
                    {
                        continue;
                    }

                    foreach (var loop in candidateFace.Loops)
                    {
                        if (loop.LoopType == BrepLoopType.Inner)
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// For curved faces only, logs statistics about the split pieces and then each piece judged
        /// tiny, so slivers from non-planar splits can be found in the pipeline trace. It has no
        /// effect on geometry.
        /// </summary>
        private void LogNonPlanarSplitPieceMetrics(
            int workItemIndex,
            int parentPanelIndex,
            BrepFace sourceFace,
            Brep[] splitBreps,
            double tolerance)
        {
            if (sourceFace == null || splitBreps == null || splitBreps.Length == 0)
            {
                return;
            }

            if (sourceFace.IsPlanar(tolerance))
            {
                return;
            }

            var pieceMetrics = new List<(
                int Index,
                double AreaAbs,
                double MinSpan,
                double MaxSpan,
                double MinEdge,
                int EdgeCount)>();

            for (int pi = 0; pi < splitBreps.Length; pi++)
            {
                var piece = splitBreps[pi];
                if (piece == null || !piece.IsValid)
                {
                    continue;
                }

                var pieceBbox = piece.GetBoundingBox(true);
                var spans = new[]
                {
                    Math.Abs(pieceBbox.Diagonal.X),
                    Math.Abs(pieceBbox.Diagonal.Y),
                    Math.Abs(pieceBbox.Diagonal.Z)
                }.OrderBy(v => v).ToArray();

                var minEdge = double.MaxValue;
                var edgeCount = piece.Edges?.Count ?? 0;
                for (int ei = 0; ei < edgeCount; ei++)
                {
                    var edge = piece.Edges[ei];
                    if (edge == null)
                    {
                        continue;
                    }

                    var edgeLength = edge.GetLength();
                    if (edgeLength > RhinoMath.ZeroTolerance && edgeLength < minEdge)
                    {
                        minEdge = edgeLength;
                    }
                }

                // A piece with no edge longer than ZeroTolerance reports 0 as its shortest edge,
                // which always marks it as tiny below.
                if (double.IsInfinity(minEdge) || minEdge == double.MaxValue)
                {
                    minEdge = 0.0;
                }

                var areaProps = Rhino.Geometry.AreaMassProperties.Compute(piece);
                var areaAbs = Math.Abs(areaProps?.Area ?? 0.0);
                pieceMetrics.Add((pi, areaAbs, spans[0], spans[2], minEdge, edgeCount));
            }

            if (pieceMetrics.Count == 0)
            {
                return;
            }

            var areaValues = pieceMetrics.Select(m => m.AreaAbs).OrderBy(v => v).ToArray();
            // Index Length / 2 gives the upper middle value. For areas 10, 20, 30 and 40 the
            // median is 30.
            var medianArea = areaValues[areaValues.Length / 2];
            var minArea = areaValues[0];
            var maxArea = areaValues[areaValues.Length - 1];
            var unitResolution = DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits(1.0);
            // In a millimetre document with tolerance 0.05: tiny area is max(0.0625, 0.25) = 0.25,
            // tiny span is max(0.4, 0.6) = 0.6, and with a median area of 1000 the relative
            // threshold is max(0.25, 450) = 450.
            var tinyAreaAbsEps = Math.Max(tolerance * tolerance * 25.0, unitResolution * unitResolution * 0.25);
            var tinyMinSpanEps = Math.Max(tolerance * 8.0, unitResolution * 0.6);
            var relativeAreaThreshold = Math.Max(tinyAreaAbsEps, medianArea * 0.45);

            FacadePipelineTrace.Log(
                "offset_simple_panel_nonplanar_split_metrics",
                ("parentPanel", parentPanelIndex),
                ("workItem", workItemIndex),
                ("pieces", pieceMetrics.Count),
                ("medianArea", medianArea),
                ("minArea", minArea),
                ("maxArea", maxArea),
                ("relAreaThreshold", relativeAreaThreshold),
                ("tinyAreaAbs", tinyAreaAbsEps),
                ("tinyMinSpanAbs", tinyMinSpanEps));

            for (int mi = 0; mi < pieceMetrics.Count; mi++)
            {
                var metric = pieceMetrics[mi];
                // A piece counts as tiny if any one of three tests holds: a small area relative to
                // the median, a small shortest bounding-box span, or a short edge.
                var isTinyPiece =
                    metric.AreaAbs <= relativeAreaThreshold
                    || metric.MinSpan <= tinyMinSpanEps
                    || metric.MinEdge <= tinyMinSpanEps;

                if (!isTinyPiece)
                {
                    continue;
                }

                FacadePipelineTrace.Log(
                    "offset_simple_panel_nonplanar_split_small_piece",
                    ("parentPanel", parentPanelIndex),
                    ("workItem", workItemIndex),
                    ("piece", metric.Index),
                    ("area", metric.AreaAbs),
                    ("minSpan", metric.MinSpan),
                    ("maxSpan", metric.MaxSpan),
                    ("minEdge", metric.MinEdge),
                    ("edges", metric.EdgeCount),
                    ("medianArea", medianArea),
                    ("relAreaThreshold", relativeAreaThreshold),
                    ("tinyMinSpanAbs", tinyMinSpanEps));
            }
        }
        /// <summary>
        /// Returns the detail from the last completed run and clears it, so a second call returns
        /// null until the next run.
        /// </summary>
        public string ConsumeProfileDetail()
        {
            var detail = _lastProfileDetail;
            _lastProfileDetail = null;
            return detail;
        }

        /// <summary>
        /// One failed work item as written into the JSON diagnostics. The span and face fields stay
        /// 0 when the failing brep was null.
        /// </summary>
        private sealed class OffsetSimplePanelFailureSample
        {
            public string Reason { get; set; }
            public int ParentPanelIndex { get; set; }
            public int WorkItemIndex { get; set; }
            public int FaceCount { get; set; }
            public double MinSpan { get; set; }
            public double MaxSpan { get; set; }
            public double SpanZ { get; set; }
            public string Detail { get; set; }
        }

        /// <summary>
        /// One JSON line per run, summarizing the failure threshold, settings and the capped
        /// failure samples.
        /// </summary>
        private sealed class OffsetSimplePanelFailureDiagnosticsEntry
        {
            public DateTime Timestamp { get; set; }
            public string ZoneName { get; set; }
            public string Operation { get; set; }
            public int Panels { get; set; }
            public int FailedPanels { get; set; }
            public int ToleratedFailures { get; set; }
            public bool HasIssue { get; set; }
            public double Width { get; set; }
            public double Depth { get; set; }
            public double Tolerance { get; set; }
            public int InvalidPlainSolidPanels { get; set; }
            public Dictionary<string, int> FailureReasons { get; set; }
            public List<OffsetSimplePanelFailureSample> FailureSamples { get; set; }
        }

        /// <summary>
        /// Emits a plain slab in place of a failed frame, if the panel qualifies. The factory
        /// builds the solid at most once, even though EmitPanelViaContract resolves it more than
        /// once. If the slab cannot be built, the factory returns null and emission still proceeds
        /// with an empty canonical brep list; nothing is then cached, but the key is still marked
        /// as seen.
        /// </summary>
        private bool TryRecoverWithSolidPanel(
            int panelIndex,
            Brep panelBrep,
            string key,
            double tolerance,
            Dictionary<int, List<FacadeSourcePlacement>> sourcePlacementsByDefinition,
            FacadeBlockEmissionService emitter,
            HashSet<string> localSourceKeysSeen,
            ref long addBlockMs)
        {
            if (!ShouldRecoverInsetFailureAsSolid(panelBrep, _width.Value, tolerance))
            {
                return false;
            }

            Brep recoveredSolid = null;
            var solidBuilt = false;
            // The panel index is also passed as the work item index, so traces from this path show
            // the parent index in both fields.
            if (!EmitPanelViaContract(panelIndex, () =>
                {
                    if (solidBuilt)
                    {
                        return recoveredSolid;
                    }

                    solidBuilt = true;
                    if (!TryCreateSolidPanelFromFaceWithToleranceRetry(panelBrep, _depth.Value, tolerance, out recoveredSolid))
                    {
                        recoveredSolid = null;
                    }

                    return recoveredSolid;
                }, key, panelIndex, tolerance, sourcePlacementsByDefinition, emitter, ref addBlockMs))
            {
                return false;
            }

            if (recoveredSolid != null && !string.IsNullOrWhiteSpace(key) && !_insetPanelCache.ContainsKey(key))
            {
                _insetPanelCache[key] = recoveredSolid.DuplicateBrep();
            }
            if (!string.IsNullOrWhiteSpace(key))
            {
                localSourceKeysSeen.Add(key);
            }
            return true;
        }

        /// <summary>
        /// Same as TryRecoverWithSolidPanel, but without the narrow-or-unmeasurable gate. It is
        /// used when the split produced no pieces at all.
        /// </summary>
        private bool TryRecoverSplitFailureWithSolidPanel(
            int panelIndex,
            Brep panelBrep,
            string key,
            double tolerance,
            Dictionary<int, List<FacadeSourcePlacement>> sourcePlacementsByDefinition,
            FacadeBlockEmissionService emitter,
            HashSet<string> localSourceKeysSeen,
            ref long addBlockMs)
        {
            Brep recoveredSolid = null;
            var solidBuilt = false;
            if (!EmitPanelViaContract(panelIndex, () =>
            {
                if (solidBuilt)
                {
                    return recoveredSolid;
                }

                solidBuilt = true;
                if (!TryCreateSolidPanelFromFaceWithToleranceRetry(panelBrep, _depth.Value, tolerance, out recoveredSolid))
                {
                    recoveredSolid = null;
                }

                return recoveredSolid;
            }, key, panelIndex, tolerance, sourcePlacementsByDefinition, emitter, ref addBlockMs))
            {
                return false;
            }

            if (recoveredSolid != null && !string.IsNullOrWhiteSpace(key) && !_insetPanelCache.ContainsKey(key))
            {
                _insetPanelCache[key] = recoveredSolid.DuplicateBrep();
            }
            if (!string.IsNullOrWhiteSpace(key))
            {
                localSourceKeysSeen.Add(key);
            }
            return true;
        }

        /// <summary>
        /// Emits one block instance per source placement of the panel's parent definition. The
        /// definition key comes from the inherited parent descriptor tokens, quantized width and
        /// depth, and the local geometry signature. It returns false when there are no placements,
        /// no usable descriptor, or an emission fails. The local brep is built lazily, once.
        /// </summary>
        private bool EmitPanelViaContract(
            int parentPanelIndex,
            Func<Brep> localPanelBrepFactory,
            string cacheKey,
            int workItemIndex,
            double tolerance,
            Dictionary<int, List<FacadeSourcePlacement>> sourcePlacementsByDefinition,
            FacadeBlockEmissionService emitter,
            ref long addBlockMs)
        {
            if (parentPanelIndex < 0)
            {
                return false;
            }

            // The parent index doubles as the definition index unless the map gives a non-negative
            // override.
            var sourceDefinitionIndex = parentPanelIndex;
            if (_sourceDefinitionIndexByParentPanelIndex != null &&
                _sourceDefinitionIndexByParentPanelIndex.TryGetValue(parentPanelIndex, out int mappedSourceDefinitionIndex) &&
                mappedSourceDefinitionIndex >= 0)
            {
                sourceDefinitionIndex = mappedSourceDefinitionIndex;
            }

            // Without placements nothing can be emitted, and every caller treats false as a
            // failure or a failed recovery.
            if (!sourcePlacementsByDefinition.TryGetValue(sourceDefinitionIndex, out var panelPlacements) ||
                panelPlacements == null ||
                panelPlacements.Count == 0)
            {
                return false;
            }

            var keyMode = "parent_descriptor_only";
            // A descriptor carried on the placements takes precedence. The normalized definition
            // key recorded in ExecuteCore is used only when every placement's descriptor is blank.
            var parentDefinitionKey = ResolveParentDescriptorFromPlacements(panelPlacements);
            if (string.IsNullOrWhiteSpace(parentDefinitionKey))
            {
                _sourceDefinitionKeyByIndex?.TryGetValue(sourceDefinitionIndex, out parentDefinitionKey);
            }
            var hasParentDefinitionKey = !string.IsNullOrWhiteSpace(parentDefinitionKey);
            var parentGeometryDescriptor = BuildInheritedParentGeometryDescriptor(
                parentDefinitionKey,
                sourceDefinitionIndex);
            // With no identity tokens in the descriptor, the panel is not emitted at all.
            if (string.IsNullOrWhiteSpace(parentGeometryDescriptor))
            {
                return false;
            }

            var normalizedWidth = Math.Round(_width.Value, 6).ToString("F6", CultureInfo.InvariantCulture);
            var normalizedDepth = Math.Round(_depth.Value, 6).ToString("F6", CultureInfo.InvariantCulture);
            // For a parent descriptor fromparent:len=1230.000000 with width and depth 200, this is
            // model=parent_descriptor_only|parentGeom=fromparent:len=1230.000000|w=200.000000|d=200.000000.
            var expectedStableKey = string.Join("|",
                "model=parent_descriptor_only",
                "parentGeom=" + parentGeometryDescriptor,
                "w=" + normalizedWidth,
                "d=" + normalizedDepth);

            Brep localPanelBrep = null;
            bool localPanelResolved = false;
            // The first call runs the factory and later calls return the same brep. The class, the
            // signature, the invariant check and every placement payload therefore all see one
            // object.
            Brep ResolveLocalPanelBrep()
            {
                if (localPanelResolved)
                {
                    return localPanelBrep;
                }

                localPanelResolved = true;
                localPanelBrep = localPanelBrepFactory?.Invoke();
                return localPanelBrep;
            }

            var panelClass = BuildPanelClassDiscriminator(ResolveLocalPanelBrep());
            var geometrySignature = BuildLocalPanelGeometrySignature(ResolveLocalPanelBrep(), tolerance);
            ValidateParentDeterminismInvariant(
                parentPanelIndex,
                workItemIndex,
                tolerance,
                ResolveLocalPanelBrep(),
                expectedStableKey,
                keyMode);

            // Ten millimetres in document units, or ten tolerances if larger. In a millimetre
            // document with tolerance 0.05 this is max(10, 0.5) = 10. The angle quantum is 2
            // degrees, about 0.0349 radians.
            var geometryLengthQuantum = Math.Max(
                DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits(10.0),
                tolerance * 10.0);
            var geometryWidthQuantum = Math.Max(
                DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits(10.0),
                tolerance * 10.0);
            var geometryAngleQuantum = 2.0 * Math.PI / 180.0;

            // Width 205 with quantum 10 gives quotient 20.5, nudged up by the epsilon and rounded
            // to 21, so the key uses 210.
            var normalizedWidthValue = QuantizeStable(_width.Value, geometryWidthQuantum);
            var normalizedDepthValue = QuantizeStable(_depth.Value, geometryWidthQuantum);
            var parsedParentTokens = ParseParentGeometryDescriptorTokens(parentGeometryDescriptor);
            var normalizedLength = QuantizeStable(parsedParentTokens.Length, geometryLengthQuantum);
            var normalizedAngle = QuantizeStable(CanonicalizePeriodicAngle(parsedParentTokens.Angle), geometryAngleQuantum);
            var normalizedMidAngle = QuantizeStable(CanonicalizePeriodicAngle(parsedParentTokens.MidAngle), geometryAngleQuantum);
            var normalizedHeight = QuantizeStable(parsedParentTokens.Height, geometryLengthQuantum);

            // Including the geometry signature means work items from the same parent with
            // different local geometry get separate definitions. For the same reason, changing the
            // signature changes the keys.
            var definitionKey = FacadeSignatureService.BuildKey(
                Name,
                new[]
                {
                    new FacadeSignatureParam("len", normalizedLength),
                    new FacadeSignatureParam("ang", normalizedAngle),
                    new FacadeSignatureParam("mid", normalizedMidAngle),
                    new FacadeSignatureParam("h", normalizedHeight),
                    new FacadeSignatureParam("curved", parsedParentTokens.Curved ? 1.0 : 0.0),
                    new FacadeSignatureParam("w", normalizedWidthValue),
                    new FacadeSignatureParam("d", normalizedDepthValue),
                    new FacadeSignatureParam("geom", geometrySignature)
                });

            // Used only in the key trace below.
            var definitionSignatureHash =
                FacadeOperation.ComputeDiagnosticHash(definitionKey, MaxFailureSamples);

            WriteOffsetPanelKeyTrace(
                parentPanelIndex,
                workItemIndex,
                keyMode,
                cacheKey,
                hasParentDefinitionKey,
                parentDefinitionKey,
                expectedStableKey,
                definitionKey,
                definitionSignatureHash,
                panelPlacements?.Count ?? 0);

            // Each placement becomes one instance. The first failed emission returns false, and
            // instances already emitted for earlier placements are left in place.
            for (int i = 0; i < panelPlacements.Count; i++)
            {
                var placementPlane = panelPlacements[i].PlacementPlane;
                // A placement without a semantic id falls back to offset_parent_ followed by the
                // parent index, for example offset_parent_3.
                var sourceIdentity = FacadeSourceStreamContract.ResolveSemanticSourceId(
                    panelPlacements[i].SemanticSourceId,
                    $"offset_parent_{parentPanelIndex}");

                var addBlockStopwatch = Stopwatch.StartNew();
                var emission = FacadeEmissionPipeline.EmitRawDefinitionInstance(
                    emitter,
                    definitionKey,
                    placementPlane,
                    () =>
                    {
                        // The payload holds a duplicate of the local brep, so the definition does
                        // not share the object with the cache or other placements. If the factory
                        // produced null, the list is empty.
                        var panelForDefinition = ResolveLocalPanelBrep();
                        return new FacadeDefinitionPayload
                        {
                            LocalCanonicalBreps = panelForDefinition != null
                                ? new List<Brep> { panelForDefinition.DuplicateBrep() }
                                : new List<Brep>(),
                            DisplayTags = new List<string> { "metal" }
                        };
                    },
                    sourceIdentity,
                    true);
                addBlockStopwatch.Stop();
                addBlockMs += addBlockStopwatch.ElapsedMilliseconds;

                if (!emission.Emitted)
                {
                    return false;
                }

                TrackAndTraceReplay(
                    parentPanelIndex,
                    workItemIndex,
                    sourceIdentity,
                    placementPlane,
                    keyMode,
                    hasParentDefinitionKey,
                    parentDefinitionKey,
                    definitionKey,
                    definitionKey,
                    expectedStableKey,
                    panelClass,
                    emission);
            }

            return true;
        }

        /// <summary>
        /// Appends one line per EmitPanelViaContract call that gets past the descriptor check,
        /// showing the cache key, stable key, definition key and hash side by side. Output is
        /// written only when the report path yields a directory, and every exception is swallowed.
        /// </summary>
        private static void WriteOffsetPanelKeyTrace(
            int parentPanelIndex,
            int workItemIndex,
            string keyMode,
            string cacheKey,
            bool hasParentDefinitionKey,
            string parentDefinitionKey,
            string stableKey,
            string definitionKey,
            string signatureHash,
            int placementCount)
        {
            try
            {
                var reportPath = Environment.GetEnvironmentVariable("GARRIZO_E2E_REPORT_PATH");
                var reportDir = string.IsNullOrWhiteSpace(reportPath) ? null : Path.GetDirectoryName(reportPath);
                if (string.IsNullOrWhiteSpace(reportDir))
                {
                    return;
                }

                var tracePath = Path.Combine(reportDir, "facade-offset-panel-key-trace.log");
                ReleaseLog.AppendAllText(
                    tracePath,
                    string.Format(
                        "{0:O} [GarriZo][Facade][OffsetPanelKey] parent={1} work={2} mode={3} parentKeyPresent={4} parentDef={5} placements={6} cache={7} stable={8} def={9} sigHash={10}{11}",
                        DateTimeOffset.Now,
                        parentPanelIndex.ToString(CultureInfo.InvariantCulture),
                        workItemIndex.ToString(CultureInfo.InvariantCulture),
                        keyMode ?? string.Empty,
                        hasParentDefinitionKey.ToString(),
                        parentDefinitionKey ?? string.Empty,
                        placementCount.ToString(CultureInfo.InvariantCulture),
                        cacheKey ?? string.Empty,
                        stableKey ?? string.Empty,
                        definitionKey ?? string.Empty,
                        signatureHash ?? string.Empty,
                        Environment.NewLine));
            }
            catch
            {
                // best-effort telemetry only
            }
        }

        /// <summary>
        /// Parses an invariant-culture number. Blank input and any value containing a colon, such
        /// as 1:2, are rejected, so nested or ratio-like tokens never become numbers.
        /// </summary>
        private static bool TryParseDescriptorScalar(string raw, out double value)
        {
            value = 0.0;
            if (string.IsNullOrWhiteSpace(raw))
            {
                return false;
            }

            var trimmed = raw.Trim();
            if (trimmed.IndexOf(':') >= 0)
            {
                return false;
            }

            return double.TryParse(trimmed, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Rounds to six decimals, then to the nearest 10 mm in document units, with ties rounded
        /// away from zero. In millimetres, 1234.5 gives 123.45, which rounds to 123 and becomes
        /// 1230; 1235 gives 123.5, which becomes 1240. NaN and infinity give 0.
        /// </summary>
        private static double QuantizeLengthForParentDescriptor(double value)
        {
            var quantum = DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits(10.0);
            if (double.IsNaN(value) || double.IsInfinity(value))
            {
                return 0.0;
            }

            var normalized = Math.Round(value, 6, MidpointRounding.AwayFromZero);
            return Math.Round(normalized / quantum, MidpointRounding.AwayFromZero) * quantum;
        }

        /// <summary>
        /// Rounds to the nearest multiple of the quantum, after nudging the quotient away from zero
        /// by a relative 1e-9. A quotient such as 1.4999999999 from floating error therefore rounds
        /// like 1.5. For example, 15 with quantum 10 gives 20 and -15 gives -20. The quantum has a
        /// floor of 1e-12 to avoid division by zero.
        /// </summary>
        private static double QuantizeStable(double value, double quantum)
        {
            var safeQuantum = Math.Max(quantum, 1e-12);
            var quotient = value / safeQuantum;
            var epsilon = 1e-9 * Math.Max(1.0, Math.Abs(quotient));
            var adjusted = quotient + (quotient >= 0.0 ? epsilon : -epsilon);
            return Math.Round(adjusted, 0, MidpointRounding.AwayFromZero) * safeQuantum;
        }

        /// <summary>
        /// Wraps an angle into the range 0 to 2π and snaps values within the angle tolerance of
        /// either end to 0. For example, -π/2 becomes about 4.712389, and 2π minus 1e-10 becomes 0.
        /// NaN and infinity give 0.
        /// </summary>
        private static double CanonicalizePeriodicAngle(double value)
        {
            if (double.IsNaN(value) || double.IsInfinity(value))
            {
                return 0.0;
            }

            const double tau = 2.0 * Math.PI;
            var wrapped = value % tau;
            if (wrapped < 0)
            {
                wrapped += tau;
            }

            var zeroEpsilon = Math.Max(FacadeOperation.GetFacadeAngleToleranceRadians(), RhinoMath.SqrtEpsilon);
            if (wrapped <= zeroEpsilon || Math.Abs(wrapped - tau) <= zeroEpsilon)
            {
                return 0.0;
            }

            return wrapped;
        }

        /// <summary>
        /// Numeric tokens that are absent or fail to parse stay at 0, and curved stays false.
        /// </summary>
        private sealed class ParentGeometryDescriptorTokens
        {
            public double Length { get; set; }
            public double Angle { get; set; }
            public double MidAngle { get; set; }
            public double Height { get; set; }
            public bool Curved { get; set; }
        }

        /// <summary>
        /// Reads len, ang, mid, h and curved from a descriptor with an optional fromparent: prefix.
        /// Later tokens overwrite earlier ones of the same kind, though
        /// BuildInheritedParentGeometryDescriptor already keeps only the first of each. Tokens that
        /// fail to parse are skipped.
        /// </summary>
        private static ParentGeometryDescriptorTokens ParseParentGeometryDescriptorTokens(string descriptor)
        {
            var parsed = new ParentGeometryDescriptorTokens();
            if (string.IsNullOrWhiteSpace(descriptor))
            {
                return parsed;
            }

            var payload = descriptor.Trim();
            const string canonicalPrefix = "fromparent:";
            if (payload.StartsWith(canonicalPrefix, StringComparison.OrdinalIgnoreCase))
            {
                payload = payload.Substring(canonicalPrefix.Length);
            }

            var tokens = payload.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < tokens.Length; i++)
            {
                var token = tokens[i]?.Trim();
                if (string.IsNullOrWhiteSpace(token))
                {
                    continue;
                }

                if (token.StartsWith("len=", StringComparison.Ordinal)
                    && TryParseDescriptorScalar(token.Substring(4), out var lengthValue))
                {
                    parsed.Length = lengthValue;
                    continue;
                }

                if (token.StartsWith("ang=", StringComparison.Ordinal)
                    && TryParseDescriptorScalar(token.Substring(4), out var angleValue))
                {
                    parsed.Angle = angleValue;
                    continue;
                }

                if (token.StartsWith("mid=", StringComparison.Ordinal)
                    && TryParseDescriptorScalar(token.Substring(4), out var midAngleValue))
                {
                    parsed.MidAngle = midAngleValue;
                    continue;
                }

                if (token.StartsWith("h=", StringComparison.Ordinal)
                    && TryParseDescriptorScalar(token.Substring(2), out var heightValue))
                {
                    parsed.Height = heightValue;
                    continue;
                }

                if (token.StartsWith("curved=", StringComparison.Ordinal))
                {
                    // Only true (in any case) or 1 counts as curved. Any other value sets false.
                    var curvedRaw = token.Substring(7).Trim();
                    parsed.Curved =
                        string.Equals(curvedRaw, "true", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(curvedRaw, "1", StringComparison.OrdinalIgnoreCase);
                }
            }

            return parsed;
        }

        /// <summary>
        /// Returns the first non-blank descriptor in placement order, or an empty string.
        /// </summary>
        private static string ResolveParentDescriptorFromPlacements(
            List<FacadeSourcePlacement> placements)
        {
            if (placements == null || placements.Count == 0)
            {
                return string.Empty;
            }

            for (int i = 0; i < placements.Count; i++)
            {
                var descriptor = placements[i]?.ParentDescriptor;
                if (!string.IsNullOrWhiteSpace(descriptor))
                {
                    return descriptor;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Builds a coarse class label, used only for tracing. Any edge whose curve is neither a
        /// LineCurve nor a PolylineCurve counts as curved. For example, a single-face panel with
        /// four straight edges gives straight_f1_e4.
        /// </summary>
        private static string BuildPanelClassDiscriminator(Brep panelBrep)
        {
            if (panelBrep == null || !panelBrep.IsValid)
            {
                return "unknown";
            }

            try
            {
                int edgeCount = panelBrep.Edges?.Count ?? 0;
                int faceCount = panelBrep.Faces?.Count ?? 0;
                bool hasCurvedEdge = false;
                if (panelBrep.Edges != null)
                {
                    for (int i = 0; i < panelBrep.Edges.Count; i++)
                    {
                        var edgeCurve = panelBrep.Edges[i]?.EdgeCurve;
                        if (edgeCurve == null || !edgeCurve.IsValid)
                        {
                            continue;
                        }

                        // Only the curve's runtime type is checked. An edge that is straight in
                        // shape but stored as another curve type still counts as curved.
                        if (!(edgeCurve is LineCurve) && !(edgeCurve is PolylineCurve))
                        {
                            hasCurvedEdge = true;
                            break;
                        }
                    }
                }

                return string.Join("_",
                    hasCurvedEdge ? "curved" : "straight",
                    "f" + faceCount.ToString(CultureInfo.InvariantCulture),
                    "e" + edgeCount.ToString(CultureInfo.InvariantCulture));
            }
            catch
            {
                return "unknown";
            }
        }

        /// <summary>
        /// Records the first panel class for each definition key and flags a mismatch when a later
        /// instance of the same key has a different non-blank class. The results are written to the
        /// replay trace. The lock guards the shared class map.
        /// </summary>
        private void TrackAndTraceReplay(
            int parentPanelIndex,
            int workItemIndex,
            string semanticSourceId,
            Plane placementPlane,
            string keyMode,
            bool hasParentDefinitionKey,
            string parentDefinitionKey,
            string definitionKey,
            string sourceIdentity,
            string stableKey,
            string panelClass,
            FacadeEmissionPipelineResult emission)
        {
            var emissionStatus = emission?.Emitted == true ? "emitted" : "failed";
            var classMismatch = false;
            var priorPanelClass = string.Empty;
            if (!string.IsNullOrWhiteSpace(definitionKey))
            {
                lock (_parentInvariantLock)
                {
                    if (_panelClassByDefinitionKey.TryGetValue(definitionKey, out var previousClass))
                    {
                        priorPanelClass = previousClass ?? string.Empty;
                        classMismatch = !string.IsNullOrWhiteSpace(panelClass)
                            && !string.IsNullOrWhiteSpace(previousClass)
                            && !string.Equals(previousClass, panelClass, StringComparison.Ordinal);
                    }
                    else
                    {
                        // Only a key's first class is stored, so a mismatch is always measured
                        // against the first panel that used that key.
                        _panelClassByDefinitionKey[definitionKey] = panelClass ?? string.Empty;
                    }
                }
            }

            WriteReplayTrace(
                ParentOperation?.ParentZone?.Building?.Name ?? string.Empty,
                ParentOperation?.ParentZone?.Id ?? -1,
                parentPanelIndex,
                workItemIndex,
                semanticSourceId,
                placementPlane,
                keyMode,
                hasParentDefinitionKey,
                parentDefinitionKey,
                definitionKey,
                sourceIdentity,
                stableKey,
                panelClass,
                priorPanelClass,
                classMismatch,
                emissionStatus);
        }

        /// <summary>
        /// Appends one JSON line per emitted instance, including the placement plane's origin and
        /// axes. This allows instance placement to be compared across runs. It writes only when the
        /// report path yields a directory and swallows every exception.
        /// </summary>
        private static void WriteReplayTrace(
            string building,
            int zone,
            int parentPanelIndex,
            int workItemIndex,
            string semanticSourceId,
            Plane placementPlane,
            string keyMode,
            bool hasParentDefinitionKey,
            string parentDefinitionKey,
            string definitionKey,
            string sourceIdentity,
            string stableKey,
            string panelClass,
            string priorPanelClass,
            bool classMismatch,
            string emissionStatus)
        {
            try
            {
                var reportPath = Environment.GetEnvironmentVariable("GARRIZO_E2E_REPORT_PATH");
                var reportDir = string.IsNullOrWhiteSpace(reportPath) ? null : Path.GetDirectoryName(reportPath);
                if (string.IsNullOrWhiteSpace(reportDir))
                {
                    return;
                }

                var tracePath = Path.Combine(reportDir, "offset-simple-panel-emission-trace.jsonl");
                var entry = new
                {
                    ts = DateTimeOffset.Now,
                    building = building ?? string.Empty,
                    zone = zone,
                    parentPanel = parentPanelIndex,
                    workItem = workItemIndex,
                    semanticSourceId = semanticSourceId ?? string.Empty,
                    keyMode = keyMode ?? string.Empty,
                    hasParentDefinitionKey = hasParentDefinitionKey,
                    parentDefinitionKey = parentDefinitionKey ?? string.Empty,
                    definitionKey = definitionKey ?? string.Empty,
                    sourceIdentity = sourceIdentity ?? string.Empty,
                    stableKey = stableKey ?? string.Empty,
                    panelClass = panelClass ?? string.Empty,
                    priorPanelClass = priorPanelClass ?? string.Empty,
                    classMismatch = classMismatch,
                    emissionStatus = emissionStatus ?? string.Empty,
                    origin = new[] { placementPlane.OriginX, placementPlane.OriginY, placementPlane.OriginZ },
                    xAxis = new[] { placementPlane.XAxis.X, placementPlane.XAxis.Y, placementPlane.XAxis.Z },
                    yAxis = new[] { placementPlane.YAxis.X, placementPlane.YAxis.Y, placementPlane.YAxis.Z }
                };

                var line = JsonConvert.SerializeObject(entry) + Environment.NewLine;
                ReleaseLog.AppendAllText(tracePath, line);
            }
            catch
            {
                // best-effort telemetry only
            }
        }

        /// <summary>
        /// Checks that every panel of one parent identity in this run gets the same stable key. The
        /// first key seen is recorded, and any later different key is logged as a violation. It
        /// returns without checking when the parent has no recorded definition key.
        /// </summary>
        private void ValidateParentDeterminismInvariant(
            int parentPanelIndex,
            int workItemIndex,
            double tolerance,
            Brep localPanelBrep,
            string stableKey,
            string keyMode)
        {
            var sourceDefinitionIndex = parentPanelIndex;
            if (_sourceDefinitionIndexByParentPanelIndex != null &&
                _sourceDefinitionIndexByParentPanelIndex.TryGetValue(parentPanelIndex, out int mappedSourceDefinitionIndex) &&
                mappedSourceDefinitionIndex >= 0)
            {
                sourceDefinitionIndex = mappedSourceDefinitionIndex;
            }
            if (_sourceDefinitionKeyByIndex == null ||
                !_sourceDefinitionKeyByIndex.TryGetValue(sourceDefinitionIndex, out var rawParentDefinitionKey))
            {
                return;
            }

            var parentDefinitionKey = FacadeParentIdentity.NormalizeDefinitionKey(rawParentDefinitionKey);
            if (string.IsNullOrWhiteSpace(parentDefinitionKey))
            {
                return;
            }

            var currentStableKey = stableKey ?? string.Empty;
            var normalizedWidth = Math.Round(_width.Value, 6).ToString("F6", CultureInfo.InvariantCulture);
            var normalizedDepth = Math.Round(_depth.Value, 6).ToString("F6", CultureInfo.InvariantCulture);

            // Parent identity is the semantic parent key, independent of group index.
            var parentIdentity = string.Join("|",
                parentDefinitionKey,
                normalizedWidth,
                normalizedDepth);

            string existingFingerprint;
            lock (_parentInvariantLock)
            {
                if (!_childFingerprintByParentIdentity.TryGetValue(parentIdentity, out existingFingerprint))
                {
                    _childFingerprintByParentIdentity[parentIdentity] = currentStableKey;
                    return;
                }
            }

            // The comparison runs outside the lock on the value read inside it. Recording and
            // reading the first key are what the lock protects.
            if (string.Equals(existingFingerprint, currentStableKey, StringComparison.Ordinal))
            {
                return;
            }

            WriteParentDeterminismViolation(
                parentPanelIndex,
                workItemIndex,
                parentDefinitionKey,
                existingFingerprint,
                currentStableKey,
                stableKey,
                keyMode);
        }

        /// <summary>
        /// Appends a violation line showing the first and the current key. It writes only when the
        /// report path yields a directory and never throws.
        /// </summary>
        private static void WriteParentDeterminismViolation(
            int parentPanelIndex,
            int workItemIndex,
            string parentDefinitionKey,
            string firstFingerprint,
            string currentFingerprint,
            string stableKey,
            string keyMode)
        {
            try
            {
                var reportPath = Environment.GetEnvironmentVariable("GARRIZO_E2E_REPORT_PATH");
                var reportDir = string.IsNullOrWhiteSpace(reportPath) ? null : Path.GetDirectoryName(reportPath);
                if (string.IsNullOrWhiteSpace(reportDir))
                {
                    return;
                }

                var tracePath = Path.Combine(reportDir, "offset-simple-panel-parent-invariant-violations.log");
                ReleaseLog.AppendAllText(
                    tracePath,
                    string.Format(
                        "{0:O} [GarriZo][Facade][OffsetSimplePanelInvariant] parent={1} work={2} mode={3} parentDef={4} first={5} current={6} stable={7}{8}",
                        DateTimeOffset.Now,
                        parentPanelIndex.ToString(CultureInfo.InvariantCulture),
                        workItemIndex.ToString(CultureInfo.InvariantCulture),
                        keyMode ?? string.Empty,
                        parentDefinitionKey ?? string.Empty,
                        firstFingerprint ?? string.Empty,
                        currentFingerprint ?? string.Empty,
                        stableKey ?? string.Empty,
                        Environment.NewLine));
            }
            catch
            {
                // best-effort telemetry only
            }
        }

        private static string NormalizeParentSourceDefinitionKey(string parentSourceDefinitionKey)
        {
            return FacadeParentIdentity.NormalizeDefinitionKey(parentSourceDefinitionKey);
        }

        /// <summary>
        /// Builds the parent geometry descriptor from a parent definition key. If the key contains
        /// |geom=, only the text after it is used. From that text it keeps only the len, ang, mid,
        /// h and curved tokens, canonicalizes them, and keeps the first of each family. The result
        /// is prefixed with fromparent:, or empty when no token survives.
        /// </summary>
        private static string BuildInheritedParentGeometryDescriptor(
            string parentSourceDefinitionKey,
            int sourceDefinitionIndex)
        {
            // Parent-descriptor-only mode:
            // parent key must carry geometry-relevant parent metadata.
            var normalizedParentSourceDefinitionKey = NormalizeParentSourceDefinitionKey(parentSourceDefinitionKey);
            if (string.IsNullOrWhiteSpace(normalizedParentSourceDefinitionKey))
            {
                return string.Empty;
            }
            // If the normalized key is x|geom=len=1234.5|ang=-1.5708|len=99 in a millimetre
            // document, the payload becomes everything after |geom=. The result is
            // fromparent:len=1230.000000|ang=4.712385307, and the second len is dropped.
            const string geometryTokenPrefix = "|geom=";
            var parentPayload = normalizedParentSourceDefinitionKey;
            var geometryTokenIndex = normalizedParentSourceDefinitionKey.IndexOf(
                geometryTokenPrefix,
                StringComparison.Ordinal);
            if (geometryTokenIndex >= 0)
            {
                var extracted = normalizedParentSourceDefinitionKey.Substring(geometryTokenIndex + geometryTokenPrefix.Length);
                if (!string.IsNullOrWhiteSpace(extracted))
                {
                    parentPayload = extracted;
                }
            }

            var tokens = new List<string>();
            var seenFamilies = new HashSet<string>(StringComparer.Ordinal);
            var parentTokens = parentPayload.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);

            foreach (var token in parentTokens)
            {
                var normalizedToken = token?.Trim();
                if (string.IsNullOrWhiteSpace(normalizedToken))
                {
                    continue;
                }

                if (!IsParentGeometryTokenForIdentity(normalizedToken))
                {
                    continue;
                }

                var canonicalToken = NormalizeInheritedDescriptorToken(normalizedToken);
                if (string.IsNullOrWhiteSpace(canonicalToken))
                {
                    continue;
                }

                // The family is the text before =, such as len. A token without = is its own
                // family.
                var family = canonicalToken.IndexOf('=') > 0
                    ? canonicalToken.Substring(0, canonicalToken.IndexOf('='))
                    : canonicalToken;
                if (!seenFamilies.Add(family))
                {
                    continue;
                }

                tokens.Add(canonicalToken);
            }

            if (tokens.Count == 0)
            {
                return string.Empty;
            }

            return "fromparent:" + string.Join("|", tokens);
        }

        /// <summary>
        /// Only these five token kinds take part in parent identity. Any other token in the key has
        /// no effect on the descriptor.
        /// </summary>
        private static bool IsParentGeometryTokenForIdentity(string token)
        {
            if (string.IsNullOrWhiteSpace(token))
            {
                return false;
            }

            return token.StartsWith("len=", StringComparison.Ordinal)
                   || token.StartsWith("ang=", StringComparison.Ordinal)
                   || token.StartsWith("mid=", StringComparison.Ordinal)
                   || token.StartsWith("h=", StringComparison.Ordinal)
                   || token.StartsWith("curved=", StringComparison.Ordinal);
        }

        /// <summary>
        /// Puts tokens into a canonical form, so equal parent geometry always yields the same text.
        /// Lengths are quantized to 10 mm, angles are wrapped and written to nine decimals, and
        /// heights are rounded to six decimals. An unparseable numeric token becomes empty and is
        /// dropped by the caller.
        /// </summary>
        private static string NormalizeInheritedDescriptorToken(string token)
        {
            if (string.IsNullOrWhiteSpace(token))
            {
                return string.Empty;
            }

            if (token.StartsWith("len=", StringComparison.Ordinal))
            {
                var raw = token.Substring(4);
                if (raw.IndexOf(':') >= 0)
                {
                    return string.Empty;
                }
                if (TryParseDescriptorScalar(raw, out var len))
                {
                    len = QuantizeLengthForParentDescriptor(len);
                    return "len=" + len.ToString("F6", CultureInfo.InvariantCulture);
                }

                return string.Empty;
            }

            if (token.StartsWith("ang=", StringComparison.Ordinal)
                || token.StartsWith("mid=", StringComparison.Ordinal))
            {
                // Both ang= and mid= are four characters long, so one branch handles both and
                // keeps the original prefix.
                var key = token.Substring(0, 4);
                var raw = token.Substring(4);
                if (raw.IndexOf(':') >= 0)
                {
                    return string.Empty;
                }
                if (TryParseDescriptorScalar(raw, out var angle))
                {
                    angle = CanonicalizePeriodicAngle(angle);
                    return key + angle.ToString("F9", CultureInfo.InvariantCulture);
                }

                return string.Empty;
            }

            if (token.StartsWith("h=", StringComparison.Ordinal))
            {
                var raw = token.Substring(2);
                if (raw.IndexOf(':') >= 0)
                {
                    return string.Empty;
                }
                if (TryParseDescriptorScalar(raw, out var height))
                {
                    // Height is only rounded, not snapped to the 10 mm grid. The definition key
                    // quantizes it later, in EmitPanelViaContract.
                    return "h=" + Math.Round(height, 6, MidpointRounding.AwayFromZero)
                        .ToString("F6", CultureInfo.InvariantCulture);
                }

                return string.Empty;
            }

            // curved= tokens pass through unchanged, so curved=TRUE and curved=1 remain distinct
            // here even though both parse as curved.
            return token;
        }
    }
}
