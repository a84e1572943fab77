/*
 * Runs an ordered list of facade operations for one zone section as a pipeline, and derives
 * display geometry and combined block placements from it. Apply refills InputBreps from the zone
 * and purges the zone's blocks from the active Rhino document. It then either resets every
 * operation when the zone has an issue, or applies each pending operation in list order, passing
 * each operation's output definition and instance counts on as the next one's input counts.
 * Telemetry is logged at every stage, and extra file traces are switched on by environment
 * variables. Child operations report issue changes through IssueStatusChanged, which makes
 * ComputeHasIssue re-evaluate and, when SetHasIssueInternal returns true, ask ParentZone to
 * recompute. FromSaveData rebuilds the operation list from JSON or in-memory save data through the
 * operation factory.
 */
using GarriZo.Facade.StateManagement;
using GarriZo.UI;
using Newtonsoft.Json.Linq;
using Rhino;

using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace GarriZo.Facade.Operation_Interfaces
{
	/// <summary>
	/// Owns its operations: AddOperation sets each one's parent and subscribes to its issue event,
	/// while RemoveOperation, Clear and TearDown detach that handler and tear the operation down.
	/// </summary>
	public class FacadeCompositeOperation : GarriZoBase
    {
        /// <summary>
        /// Set by the first TearDown so that later calls return at once and do no teardown twice.
        /// </summary>
        private bool _isTornDown = false;
        // Tag for categorization
        public SectionType Tag { get; set; }
        /// <summary>
        /// Read by DisplayBreps and DisplayMeshes for the zone issue flag and by ComputeHasIssue
        /// for propagation; Apply uses its context argument instead, and TearDown sets this to
        /// null.
        /// </summary>
        public FacadeZone ParentZone { get; set; } // Reference to parent Zone
        public List<FacadeOperation> Operations { get; set; } = new List<FacadeOperation>();

        /// <summary>
        /// Rebuilt on every Apply from the context zone: duplicated breps when operations exist,
        /// the zone's own brep references when there are none.
        /// </summary>
        public List<Brep> InputBreps { get; set; } = new List<Brep>();
        /// <summary>
        /// Starts true and can be changed only through SetRebuild; Apply reads the child
        /// operations' isPendingRebuild flags, not this one.
        /// </summary>
        private bool isPendingRebuild { get; set; } = true;
        public bool IsPendingRebuild => isPendingRebuild;
        public void SetRebuild(bool value) => isPendingRebuild = value;
        /// <summary>
        /// Linear scan comparing names with ==, so the match is exact and case-sensitive; returns
        /// true on the first hit.
        /// </summary>
        public bool ContainsOperation(string name)
        {
            for (int i = 0; i < Operations.Count; i++)
            {
                if (Operations[i].Name == name) return true;
            }
            return false;
        }
        /// <summary>
        /// Returns the first operation whose name matches exactly, or null when none does; with
        /// duplicate names the later operations are never returned.
        /// </summary>
        public FacadeOperation GetOperation(string name)
        {
            for (int i = 0; i < Operations.Count; i++)
            {
                if (Operations[i].Name == name) return Operations[i];
            }
            return null;
        }
        /// <summary>
        /// Returns true when the zone has an issue, when there are no operations, or when at least
        /// one operation was pending and re-applied; it returns false only when no operation was
        /// pending. The context must not be null, because its InputBreps and HasOperationIssue are
        /// dereferenced directly, even though the logging fields guard against null.
        /// </summary>
        public bool Apply(FacadeZone context)
        {
            bool changed = false;
            // Counts null entries too, so a list holding only nulls takes the operation loop,
            // skips every entry and returns false.
            bool hasOperations = Operations.Count > 0;
            string zoneName = context?.Name ?? "unknown";
            string buildingName = context?.Building?.Name ?? "unknown";
            // Opt-in runtime profiling to help diagnose slow operations (e.g., Glazing).
            // Enabled when GARRIZO_E2E_REPORT_PATH is set in the environment.
            string reportPath = Environment.GetEnvironmentVariable("GARRIZO_E2E_REPORT_PATH");
            // Any non-blank report path turns profiling on, but profile lines go to a separate log
            // in the same directory rather than to the report itself.
            bool profile = !string.IsNullOrWhiteSpace(reportPath);
            string profileLogPath = null;

            // Local function that captures profile and profileLogPath; it writes nothing until
            // profileLogPath is resolved below, and it swallows any write failure.
            void TraceProfile(string message)
            {
                if (!profile || string.IsNullOrWhiteSpace(profileLogPath))
                {
                    return;
                }

                try
                {
                    ReleaseLog.AppendAllText(profileLogPath, $"{DateTime.Now:O} {message}{Environment.NewLine}");
                }
                catch
                {
                    // ignore profiling write failures
                }
            }

            // Offset tracing is on only when the variable is exactly "1"; any other value,
            // including "true", leaves it off.
            bool offsetTrace = string.Equals(Environment.GetEnvironmentVariable("GARRIZO_OFFSET_TRACE"), "1", StringComparison.OrdinalIgnoreCase);
            string offsetTraceFile = null;
            // For example, a report path of C:\out\report.json gives C:\out\facade-op-profile.log,
            // while a bare "report.json" has an empty directory, so profileLogPath stays null and
            // TraceProfile stays silent.
            if (profile)
            {
                try
                {
                    var reportDir = Path.GetDirectoryName(reportPath);
                    if (!string.IsNullOrWhiteSpace(reportDir))
                    {
                        profileLogPath = Path.Combine(reportDir, "facade-op-profile.log");
                    }
                }
                catch
                {
                    profileLogPath = null;
                }
            }

            Telemetry.FacadePipelineTrace.Log(
                "composite_apply_start",
                ("building", buildingName),
                ("zone", zoneName),
                ("compositeTag", Convert.ToString(Tag)),
                ("hasOperations", hasOperations),
                ("operationCount", Operations.Count),
                ("zoneHasIssue", context?.HasOperationIssue ?? false));

            if (offsetTrace)
            {
                try
                {
                    // The offset trace always goes to one shared file in the temp directory and is
                    // appended to on every call, so lines from all zones and runs interleave
                    // there.
                    offsetTraceFile = Path.Combine(Path.GetTempPath(), "GarriZo-offset-trace.log");
                    ReleaseLog.AppendAllText(offsetTraceFile, $"{DateTime.Now:O} [GarriZo][Facade][OffsetTraceProbe] begin zone={(context?.Name ?? "unknown")} tag={Tag} opCount={Operations.Count}{Environment.NewLine}");
                }
                catch { /* ignore */ }
            }

            // Match legacy behavior: always start from the original context input.
            var inputSyncStopwatch = Stopwatch.StartNew();
            // Cleared first, so geometry from an earlier Apply never remains in the list.
            InputBreps.Clear();
            // With operations, each brep is duplicated so that changes made through this list
            // don't reach the zone's breps; without operations, the list only shares the zone's
            // references for display.
            if (hasOperations)
            {
                // No null check on context.InputBreps in this branch, so the zone must supply a
                // non-null list whenever operations exist.
                for (int i = 0; i < context.InputBreps.Count; i++)
                {
                    InputBreps.Add(context.InputBreps[i].DuplicateBrep());
                }
            }
            else if (context.InputBreps != null)
            {
                InputBreps.AddRange(context.InputBreps);
            }
            inputSyncStopwatch.Stop();
            Telemetry.FacadePipelineTrace.Log(
                "composite_apply_input_sync_done",
                ("building", buildingName),
                ("zone", zoneName),
                ("ms", inputSyncStopwatch.ElapsedMilliseconds),
                ("inputBreps", InputBreps?.Count ?? 0));

            var doc = RhinoDoc.ActiveDoc;
            // The purge runs only with an active document, no zone issue and at least one
            // operation; an issue zone leaves its existing blocks in the document.
            if (doc != null && !context.HasOperationIssue && hasOperations)
            {
                var zonePurgeStopwatch = Stopwatch.StartNew();
                string sanitizedBuildingName = context.Building?.Name?.Trim();
                // For example, building name " Tower A " and zone Id 3 give the key "Tower
                // A_Zone3" and the prefix "Tower A_Zone3_"; a blank building name gives an empty
                // key, so the purge is skipped but its timing is still logged.
                string zoneBlockName = !string.IsNullOrWhiteSpace(sanitizedBuildingName)
                    ? $"{sanitizedBuildingName}_Zone{context.Id}"
                    : string.Empty;

                string namePrefix = string.IsNullOrWhiteSpace(zoneBlockName) ? string.Empty : $"{zoneBlockName}_";
                if (!string.IsNullOrWhiteSpace(namePrefix))
                {
                    var prefixes = new List<string> { namePrefix };
                    // Definitions reported by LayerUtils as protected are excluded from the purge,
                    // and only instances owned by this zone are deleted.
                    var extraProtectedIds = LayerUtils.GetProtectedBrokenFacadeDefinitionIds(doc);

                    // Removes blocks matching the zone prefix, along with their children, limited
                    // to the explicit zone key "Tower A_Zone3" in the example above.
                    LayerUtils.PurgeBlocksContainingAny(
                        doc,
                        prefixes,
                        alsoRemoveChildrenOfMatches: true,
                        protectedDefinitionIds: extraProtectedIds,
                        explicitTargetZoneKeys: new[] { zoneBlockName });
                }

                zonePurgeStopwatch.Stop();
                Telemetry.FacadePipelineTrace.Log(
                    "composite_apply_zone_purge_done",
                    ("building", buildingName),
                    ("zone", zoneName),
                    ("ms", zonePurgeStopwatch.ElapsedMilliseconds),
                    ("zoneKey", zoneBlockName ?? string.Empty));
            }

            // The issue check comes before the operation loop: an issue zone never calls op.Apply,
            // and the fast path only resets the operations.
            if (context.HasOperationIssue)
            {
                RunIssueFastPath(context, buildingName, zoneName);
                changed = true;
            }
            else if (!hasOperations)
            {
                // Nothing to run, but a change is still reported because InputBreps was just
                // refilled.
                changed = true;
            }
            else
            {
                var opsLoopStopwatch = Stopwatch.StartNew();
                int pipelineDefinitions = 0;
                int pipelineInstances = 0;

                // List order matters, because each operation's flow-in counts are the flow-out
                // counts of the previous non-null operation.
                foreach (var op in Operations)
                {
                    if (op == null)
                    {
                        continue;
                    }

                    // For plate sections, counts are captured before the apply so that
                    // AppendFloorplateCompositeDiagnostics can compare before and after.
                    bool isFloorplateComposite = (Tag == SectionType.Plate);
                    int defsBeforeApply = isFloorplateComposite ? (op.FacadeBlockDefinitions?.Count ?? 0) : 0;
                    int instBeforeApply = isFloorplateComposite ? (op.FacadeBlockInstances?.Count ?? 0) : 0;
                    int transformsBeforeApply = isFloorplateComposite ? CountOperationTransforms(op) : 0;

                    if (offsetTrace)
                    {
                        try
                        {
                            // Definitions and instances are read here without null checks; any
                            // exception is swallowed by the catch, so the probe line is then just
                            // dropped.
                            ReleaseLog.AppendAllText(offsetTraceFile, $"{DateTime.Now:O} [GarriZo][Facade][OffsetTraceProbe] op={op.Name} pending={(op.isPendingRebuild ? 1 : 0)} defs={op.FacadeBlockDefinitions.Count} inst={op.FacadeBlockInstances.Count}{Environment.NewLine}");
                        }
                        catch { /* ignore */ }
                    }

                    var setFlowInStopwatch = Stopwatch.StartNew();
                    // The first operation receives 0 definitions and 0 instances.
                    op.SetBlockFlowInCounts(pipelineDefinitions, pipelineInstances);
                    setFlowInStopwatch.Stop();

                    long applyElapsedMs = 0;
                    // Only pending operations are re-applied. Operations that are not pending
                    // still get their flow-out counts, diagnostics and telemetry from their
                    // current definitions and instances, so downstream counts stay correct.
                    if (op.isPendingRebuild)
                    {
                        changed = true;

                        // The document-wide facade definition count brackets op.Apply; for
                        // example, 12 before and 15 after gives a delta of 3, which is traced only
                        // when GARRIZO_FACADE_OP_DEF_DELTA_TRACE_PATH is set.
                        int defsBeforeGlobal = CountFacadeDefinitions(doc);

                        // Null when profiling is off, and that null also skips the block and
                        // transform counting below.
                        Stopwatch? sw1 = profile ? Stopwatch.StartNew() : null;
                        var applyStopwatch = Stopwatch.StartNew();
                        op.Apply(context);
                        applyStopwatch.Stop();
                        applyElapsedMs = applyStopwatch.ElapsedMilliseconds;

                        int defsAfterGlobal = CountFacadeDefinitions(doc);
                        int defDelta = defsAfterGlobal - defsBeforeGlobal;
                        if (defDelta != 0)
                        {
                            AppendOperationDefinitionDeltaTrace(context, op, Tag.ToString(), defsBeforeGlobal, defsAfterGlobal, defDelta);
                        }

                        if (sw1 != null)
                        {
                            sw1.Stop();
                            // blocks is the number of BlockTransforms tuples and transforms is the
                            // sum of their Item4 lists; two tuples holding 4 and 6 transforms give
                            // blocks=2 and transforms=10.
                            int blockCount = op.BlockTransforms?.Count ?? 0;
                            int transformCount = 0;
                            if (op.BlockTransforms != null)
                            {
                                for (int bi = 0; bi < op.BlockTransforms.Count; bi++)
                                {
                                    var bt = op.BlockTransforms[bi];
                                    if (bt?.Item4 != null)
                                    {
                                        transformCount += bt.Item4.Count;
                                    }
                                }
                            }

                            TraceProfile($"[GarriZo][Facade][Profile] zone={(context?.Name ?? "unknown")} op={op.Name} ms={sw1.ElapsedMilliseconds} blocks={blockCount} transforms={transformCount} hasIssue={op.HasIssue}");

                            if (op is IFacadeProfileDetailProvider detailProvider)
                            {
                                // The detail text is written to the profile log only when it is
                                // not blank.
                                string detail = detailProvider.ConsumeProfileDetail();
                                if (!string.IsNullOrWhiteSpace(detail))
                                {
                                    TraceProfile(detail);
                                }
                            }
                        }
                    }

                    var setFlowOutStopwatch = Stopwatch.StartNew();
                    // Null lists count as 0; the values read back through BlockDefinitionsOutCount
                    // and BlockInstancesOutCount become the next operation's flow-in counts.
                    op.SetBlockFlowOutCounts(op.FacadeBlockDefinitions?.Count ?? 0, op.FacadeBlockInstances?.Count ?? 0);
                    FacadeOperation.RecordDuplicatePlacementDiagnostics(context, op);
                    setFlowOutStopwatch.Stop();

                    Telemetry.FacadePipelineTrace.Log(
                        "composite_apply_op_done",
                        ("building", buildingName),
                        ("zone", zoneName),
                        ("op", op?.Name ?? "unknown"),
                        ("pending", op?.isPendingRebuild ?? false),
                        ("setFlowInMs", setFlowInStopwatch.ElapsedMilliseconds),
                        ("applyMs", applyElapsedMs),
                        ("setFlowOutMs", setFlowOutStopwatch.ElapsedMilliseconds),
                        ("defsOut", op?.BlockDefinitionsOutCount ?? 0),
                        ("instOut", op?.BlockInstancesOutCount ?? 0),
                        ("hasIssue", op?.HasIssue ?? false));

                    if (isFloorplateComposite)
                    {
                        // The transform count after the apply is recomputed here, so it reflects
                        // whatever op.Apply left in BlockTransforms.
                        AppendFloorplateCompositeDiagnostics(
                            context,
                            op,
                            defsBeforeApply,
                            instBeforeApply,
                            transformsBeforeApply,
                            CountOperationTransforms(op));
                    }

                    if (offsetTrace)
                    {
                        try
                        {
                            ReleaseLog.AppendAllText(offsetTraceFile, $"{DateTime.Now:O} [GarriZo][Facade][OffsetTraceProbe] op_done={op.Name} defsOut={op.BlockDefinitionsOutCount} instOut={op.BlockInstancesOutCount} hasIssue={(op.HasIssue ? 1 : 0)}{Environment.NewLine}");
                        }
                        catch { /* ignore */ }
                    }

                    // Important: carry only completed upstream outputs downstream.
                    pipelineDefinitions = op.BlockDefinitionsOutCount;
                    pipelineInstances = op.BlockInstancesOutCount;
                }

                opsLoopStopwatch.Stop();
                // The upstream counts logged here are the last non-null operation's outputs, or 0
                // when every entry was null.
                Telemetry.FacadePipelineTrace.Log(
                    "composite_apply_ops_loop_done",
                    ("building", buildingName),
                    ("zone", zoneName),
                    ("ms", opsLoopStopwatch.ElapsedMilliseconds),
                    ("changed", changed),
                    ("upstreamDefinitions", pipelineDefinitions),
                    ("upstreamInstances", pipelineInstances));
            }

            Telemetry.FacadePipelineTrace.Log(
                "composite_apply_end",
                ("building", buildingName),
                ("zone", zoneName),
                ("changed", changed));

            return changed;
        }

        /// <summary>
        /// Used only to bracket op.Apply, so that changes in facade block definitions can be
        /// attributed to a single operation.
        /// </summary>
        private static int CountFacadeDefinitions(RhinoDoc doc)
        {
            // Only valid, non-deleted definitions whose name starts with "GarriZo_Facade_" are
            // counted, ignoring case. With no document the count is 0, so the delta is 0 and no
            // trace is written.
            if (doc?.InstanceDefinitions == null)
            {
                return 0;
            }

            int count = 0;
            for (int i = 0; i < doc.InstanceDefinitions.Count; i++)
            {
                var def = doc.InstanceDefinitions[i];
                if (def == null || def.IsDeleted || !def.IsValid)
                {
                    continue;
                }

                string name = def.Name ?? string.Empty;
                if (name.StartsWith("GarriZo_Facade_", StringComparison.OrdinalIgnoreCase))
                {
                    count++;
                }
            }

            return count;
        }

        /// <summary>
        /// Opt-in trace for localizing definition minting/deletion to a first offending composite/operation.
        /// Controlled by GARRIZO_FACADE_OP_DEF_DELTA_TRACE_PATH.
        /// </summary>
        private static string ResolveOperationDefinitionDeltaTracePath()
        {
            string configured = Environment.GetEnvironmentVariable("GARRIZO_FACADE_OP_DEF_DELTA_TRACE_PATH");
            if (!string.IsNullOrWhiteSpace(configured))
            {
                var cfg = configured.Trim();
                // Allow passing a directory; write a stable log file inside it.
                if (Directory.Exists(cfg) || string.IsNullOrWhiteSpace(Path.GetExtension(cfg)))
                {
                    return Path.Combine(cfg, "facade-op-definition-delta.log");
                }

                return cfg;
            }

            // Disabled by default.
            return null;
        }

        /// <summary>
        /// Writes one line per operation whose apply changed the facade definition count. It
        /// creates the target directory when needed, re-reads the environment variable on every
        /// call and swallows any failure.
        /// </summary>
        private static void AppendOperationDefinitionDeltaTrace(
            FacadeZone context,
            FacadeOperation op,
            string compositeTag,
            int beforeCount,
            int afterCount,
            int delta)
        {
            try
            {
                string path = ResolveOperationDefinitionDeltaTracePath();
                if (string.IsNullOrWhiteSpace(path))
                {
                    return;
                }

                string dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrWhiteSpace(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                string building = context?.Building?.Name ?? "unknown";
                int zoneId = context?.Id ?? -1;
                string zoneName = context?.Name ?? "unknown";
                string opName = op?.Name ?? "unknown";

                string line =
                    $"{DateTime.Now:O} [GarriZo][Facade][OpDefDelta] building={building} zone={zoneId} zoneName={zoneName} " +
                    $"compositeTag={compositeTag} op={opName} facadeDefsBefore={beforeCount} facadeDefsAfter={afterCount} delta={delta}";

                ReleaseLog.AppendAllText(path, line + Environment.NewLine);
            }
            catch
            {
                // best-effort diagnostics only
            }
        }

        /// <summary>
        /// Same sum as the inline profiling count in Apply: a null operation or null
        /// BlockTransforms gives 0, and null tuples or null Item4 lists are skipped.
        /// </summary>
        private static int CountOperationTransforms(FacadeOperation? op)
        {
            if (op?.BlockTransforms == null)
            {
                return 0;
            }

            int count = 0;
            for (int i = 0; i < op.BlockTransforms.Count; i++)
            {
                var bt = op.BlockTransforms[i];
                if (bt?.Item4 != null)
                {
                    count += bt.Item4.Count;
                }
            }

            return count;
        }

        private static string? ResolveFloorplateCompositeDiagnosticsPath()
        {
            return null;
        }

        /// <summary>
        /// Writes one summary line of before and after counts for the operation, followed by one
        /// line per non-null block instance with its indices and transform, all to the same file.
        /// </summary>
        private static void AppendFloorplateCompositeDiagnostics(
            FacadeZone? context,
            FacadeOperation? op,
            int defsBeforeApply,
            int instBeforeApply,
            int transformsBeforeApply,
            int transformsAfterApply)
        {
            try
            {
                string? path = ResolveFloorplateCompositeDiagnosticsPath();
                // With no path resolved, nothing is written.
                if (string.IsNullOrWhiteSpace(path))
                {
                    return;
                }

                string dir = Path.GetDirectoryName(path)!;
                if (!string.IsNullOrWhiteSpace(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                string building = context != null ? context.Building?.Name ?? "unknown" : "unknown";
                string zone = context != null ? context.Name ?? "unknown" : "unknown";
                int zoneId = context?.Id ?? -1;
                int defsAfterApply = op?.FacadeBlockDefinitions?.Count ?? 0;
                int instAfterApply = op?.FacadeBlockInstances?.Count ?? 0;

                string summary =
                    $"{DateTime.Now:O} [GarriZo][Facade][FloorplateCompositeDiag] " +
                    $"building={building} zone={zone} zoneId={zoneId.ToString()} " +
                    $"op={op?.Name ?? "unknown"} pending={((op?.isPendingRebuild ?? false) ? 1 : 0)} hasIssue={((op?.HasIssue ?? false) ? 1 : 0)} " +
                    $"defsBefore={defsBeforeApply.ToString()} defsAfter={defsAfterApply.ToString()} " +
                    $"instBefore={instBeforeApply.ToString()} instAfter={instAfterApply.ToString()} " +
                    $"xformsBefore={transformsBeforeApply.ToString()} xformsAfter={transformsAfterApply.ToString()}";
                ReleaseLog.AppendAllText(path, summary + Environment.NewLine);

                if (op?.FacadeBlockInstances != null)
                {
                    for (int i = 0; i < op.FacadeBlockInstances.Count; i++)
                    {
                        var inst = op.FacadeBlockInstances[i];
                        if (inst == null)
                        {
                            continue;
                        }

                        // Only the top three matrix rows are written: rotation and scale entries
                        // to six decimals, and the translation column (M03, M13, M23) to three.
                        var xf = inst.Transform;
                        string instLine =
                            $"{DateTime.Now:O} [GarriZo][Facade][FloorplateCompositeDiag] " +
                            $"instance idx={inst.InstanceIndex.ToString()} def={inst.DefinitionIndex.ToString()} " +
                            $"xform=" +
                            $"{xf.M00.ToString("F6")},{xf.M01.ToString("F6")},{xf.M02.ToString("F6")},{xf.M03.ToString("F3")};" +
                            $"{xf.M10.ToString("F6")},{xf.M11.ToString("F6")},{xf.M12.ToString("F6")},{xf.M13.ToString("F3")};" +
                            $"{xf.M20.ToString("F6")},{xf.M21.ToString("F6")},{xf.M22.ToString("F6")},{xf.M23.ToString("F3")}";
                        ReleaseLog.AppendAllText(path, instLine + Environment.NewLine);
                    }
                }
            }
            catch
            {
                // best-effort diagnostics only
            }
        }

        /// <summary>
        /// Never calls op.Apply. Instead it clears each operation's BlockTransforms, marks it
        /// pending so that the next Apply without an issue rebuilds it, and sets its flow-out
        /// counts to 0, which are then read back and passed to the next operation.
        /// </summary>
        private void RunIssueFastPath(FacadeZone context, string buildingName, string zoneName)
        {
            var fastPathStopwatch = Stopwatch.StartNew();
            int pipelineDefinitions = 0;
            int pipelineInstances = 0;

            foreach (var op in Operations)
            {
                if (op == null) continue;

                op.SetBlockFlowInCounts(pipelineDefinitions, pipelineInstances);
                // BlockTransforms is cleared without a null check, so every non-null operation
                // must hold a list here.
                op.BlockTransforms.Clear();
                op.isPendingRebuild = true;
                op.SetBlockFlowOutCounts(0, 0);

                pipelineDefinitions = op.BlockDefinitionsOutCount;
                pipelineInstances = op.BlockInstancesOutCount;
            }

            fastPathStopwatch.Stop();
            Telemetry.FacadePipelineTrace.Log(
                "composite_apply_zone_issue_fastpath_done",
                ("building", buildingName),
                ("zone", zoneName),
                ("ms", fastPathStopwatch.ElapsedMilliseconds),
                ("operationCount", Operations.Count));
        }

        /// <summary>
        /// Builds a new list on every get; it is non-empty only for a Glazing section with no
        /// operations, or when ParentZone reports an issue, and then pairs each input brep with the
        /// label "none".
        /// </summary>
        public List<Tuple<Brep, string>> DisplayBreps
        {
            get
            {
                var displayBreps = new List<Tuple<Brep, string>>();
                if (Tag == SectionType.Glazing)
                {
                    if (Operations.Count == 0 || (ParentZone?.HasOperationIssue ?? false))
                    {
                        if (InputBreps != null)
                        {
                            foreach (var brep in InputBreps)
                            {
                                displayBreps.Add(Tuple.Create(brep, "none"));
                            }
                        }
                    }
                }

                return displayBreps;
            }
        }

        /// <summary>
        /// Meshes are regenerated from InputBreps on every get, under the same Glazing,
        /// no-operations or zone-issue condition as DisplayBreps; if any brep fails to mesh,
        /// CreateDisplayMeshes returns null and no meshes are shown.
        /// </summary>
        public List<Tuple<Mesh, string>> DisplayMeshes
        {
            get
            {
                var displayMeshes = new List<Tuple<Mesh, string>>();
                if (Tag == SectionType.Glazing)
                {
                    if (Operations.Count == 0 || (ParentZone?.HasOperationIssue ?? false))
                    {
                        var meshes = CreateDisplayMeshes(InputBreps);

                        if (meshes != null)
                        {
                            foreach (var mesh in meshes)
                            {
                                displayMeshes.Add(Tuple.Create(mesh, "none"));
                            }
                        }
                    }
                }

                return displayMeshes;
            }
        }

        /// <summary>
        /// Concatenates every operation's placement tuples in list order into a new list on each
        /// get; the tuples themselves are the operations' own objects, not copies.
        /// </summary>
        public List<Tuple<int, List<Mesh>, List<List<Curve>>, List<Transform>, List<string>, List<Brep>, string>> BlockTransforms
        {
            get
            {
                var allBlockTransforms = new List<Tuple<int, List<Mesh>, List<List<Curve>>, List<Transform>, List<string>, List<Brep>, string>>();

                for (int j = 0; j < Operations.Count; j++)
                {
                    allBlockTransforms.AddRange(Operations[j].BlockTransforms);
                }

                return allBlockTransforms;
            }


        }

        /// <summary>
        /// Meshes each brep with sizes given in millimetres and converted to document units: edges
        /// of 100 to 5000 mm and a 10 mm tolerance. If any brep yields no mesh, it returns null and
        /// discards the meshes already built.
        /// </summary>
        private List<Mesh> CreateDisplayMeshes(List<Brep> displayBreps)
        {
            var meshes = new List<Mesh>();

            var meshParameters = new MeshingParameters
            {
                JaggedSeams = false,
                SimplePlanes = false,
                RefineGrid = true,
                ComputeCurvature = true,

                MinimumEdgeLength = DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits(100.0),
                MaximumEdgeLength = DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits(5000.0),
                GridMinCount = 16,
                Tolerance = DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits(10.0),
                RelativeTolerance = 0.01
            };

            foreach (var brep in displayBreps)
            {
                var mesh_segments = Mesh.CreateFromBrep(brep, meshParameters);

                if (mesh_segments == null || mesh_segments.Length == 0)
                {
                    return null;
                }

                // merge mesh segments
                var mesh = new Mesh();
                foreach (var segment in mesh_segments)
                {
                    mesh.Append(segment);
                }

                mesh.Normals.ComputeNormals();
                mesh.Compact();

                meshes.Add(mesh);
            }

            return meshes;
        }

        // Create object from deserialized json file
        public void FromSaveData(SectionType tag, Dictionary<string, object> parameters, LayerUtils layerUtils)
        {
            // Tag is set before any validation, so it is kept even when loading fails.
            Tag = tag;

            // A missing "SubOperations" entry, or one that is neither a JArray nor a List<object>,
            // sets the issue flag and loads nothing. Existing operations are not cleared first, so
            // loaded ones are appended.
            if (!parameters.TryGetValue("SubOperations", out var subOperationsObj))
            {
                SetHasIssueInternal(true);
                return;
            }

            // Convert to List<object>
            List<object>? subOperations = null;

            if (subOperationsObj is JArray jArray)
            {
                // Newtonsoft turns nested JSON objects in a List<object> into JObject elements,
                // which are handled by the JObject branch below.
                subOperations = jArray.ToObject<List<object>>();
            }
            else if (subOperationsObj is List<object> list)
            {
                subOperations = list;
            }

            if (subOperations == null)
            {
                SetHasIssueInternal(true);
                return;
            }

            foreach (var subOperationObj in subOperations)
            {
                // Elements may be save-data objects, dictionaries or JObjects; any other form, and
                // any null returned by the factory, is skipped silently without setting the issue
                // flag.
                if (subOperationObj is FacadeOperationSaveData operationSaveData)
                {
                    // In-memory path (no JSON conversion)
                    var op = StateManagement.FacadeOperationFactory.OperationFromSaveData(operationSaveData.Type, operationSaveData.Parameters, this, layerUtils);
                    if (op != null) AddOperation(op);
                    continue;
                }
                // Handle Dictionary (from list in-memory path)
                if (subOperationObj is Dictionary<string, object> subOperationDict)
                {
                    TryAddOperationFromDict(subOperationDict, layerUtils);
                    continue;
                }

                // Handle JObject safely
                if (subOperationObj is JObject subOperationJObj)
                {
                    var dict = subOperationJObj.ToObject<Dictionary<string, object>>();
                    if (dict != null)
                    {
                        TryAddOperationFromDict(dict, layerUtils);
                    }
                }
            }
        }

        /// <summary>
        /// Requires a string "Type" and a "Parameters" entry that is a JObject or a dictionary;
        /// otherwise it returns without adding anything and without flagging an issue.
        /// </summary>
        private void TryAddOperationFromDict(Dictionary<string, object> dict, LayerUtils layerUtils)
        {
            if (dict == null) return;

            if (!dict.TryGetValue("Type", out var typeObj) || typeObj is not string type) return;
            if (!dict.TryGetValue("Parameters", out var parametersObj)) return;

            Dictionary<string, object>? parameters = null;

            if (parametersObj is JObject paramJObj)
            {
                parameters = paramJObj.ToObject<Dictionary<string, object>>();
            }
            else if (parametersObj is Dictionary<string, object> paramDict)
            {
                parameters = paramDict;
            }

            if (parameters == null) return;

            var op = StateManagement.FacadeOperationFactory.OperationFromSaveData(type, parameters, this, layerUtils);
            if (op != null) AddOperation(op);
        }



        /// <summary>
        /// Does not check for duplicates. The parent link and event subscription are set before
        /// ComputeHasIssue, so the new operation's issue flag is counted at once.
        /// </summary>
        public void AddOperation(FacadeOperation op)
        {
            Operations.Add(op);
            op.ParentOperation = this;
            op.IssueStatusChanged += OnChildIssueChanged;
            ComputeHasIssue();
        }

        public void RemoveOperation(FacadeOperation op)
        {
            // The handler is detached before TearDown, so any issue event raised during teardown
            // doesn't reach this composite. The operation is torn down even when it wasn't in the
            // list.
            if (op == null) return;
            op.IssueStatusChanged -= OnChildIssueChanged;
            Operations.Remove(op);
            op.TearDown();
            ComputeHasIssue();
        }

        /// <summary>
        /// Detaches and tears down every non-null operation, then empties the list and recomputes
        /// the issue flag, which becomes false for the empty list.
        /// </summary>
        public void Clear()
        {
            foreach (var op in Operations)
            {
                if (op == null) continue;
                op.IssueStatusChanged -= OnChildIssueChanged;
                op.TearDown();
            }

            Operations.Clear();
            ComputeHasIssue();
        }

        /// <summary>
        /// Order: operations first, then the zone link and input breps, and finally this object's
        /// own issue subscribers.
        /// </summary>
        public void TearDown()
        {
            if (_isTornDown) return;
            _isTornDown = true;

            Clear();
            ParentZone = null;
            InputBreps?.Clear();
            ClearIssueStatusSubscriptions();
        }

        /// <summary>
        /// Ignores the reported value and re-scans all operations, so one child clearing its issue
        /// doesn't hide another child's issue.
        /// </summary>
        private void OnChildIssueChanged(object? sender, bool hasIssue)
        {
            ComputeHasIssue();
        }

        /// <summary>
        /// True when any operation has an issue, false for an empty list; the parent zone is asked
        /// to recompute only when SetHasIssueInternal returns true.
        /// </summary>
        public void ComputeHasIssue()
        {
            bool hasAnyIssue = false;
            for (int i = 0; i < Operations.Count; i++)
            {
                if (Operations[i].HasIssue) { hasAnyIssue = true; break; }
            }
            if (SetHasIssueInternal(hasAnyIssue))
            {
                ParentZone?.ComputeHasIssue();
            }
        }
    }

}
