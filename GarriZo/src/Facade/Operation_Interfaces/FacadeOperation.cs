/*
 * Base class for facade operations that turn a facade zone into block definitions, block instances
 * and links, plus the rebuild, issue and diagnostics plumbing around them. Apply runs a fixed
 * sequence around the subclass Execute: clear rebuild flags, Reset, optional input snapshot,
 * Execute, clearing of pending definition state, optional output snapshot, then trace and
 * reuse-scoreboard logging. Rebuild state flows through DependencyRebuilds callbacks registered by
 * SetDependency, and up to ParentOperation whenever a flag is set to true. Definitions are added
 * to the active Rhino document, optionally reused through a static per-document signature cache,
 * while identity tokens and tolerance profiles are chosen by the operation's Name. Diagnostics are
 * switched on by environment variables and swallow their own failures.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using GarriZo.Core.Validation;
using GarriZo.Facade.Telemetry;
using GarriZo.Parameter_Interfaces;
using Newtonsoft.Json.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace GarriZo.Facade.Operation_Interfaces
{
    /// <summary>
    /// Subclasses implement Execute to fill the FacadeBlock* output lists, ResetData to clear their
    /// own state, and GetParameters, whose list also feeds FromSaveData and the identity contract
    /// token.
    /// </summary>
    public abstract class FacadeOperation : GarriZoBase
    {
        /// <summary>
        /// Starts true so a freshly created operation counts as needing a rebuild; Apply sets it to
        /// false and SetRebuild(true) sets it back.
        /// </summary>
        public bool isPendingRebuild { get; set; } = true;
        /// <summary>
        /// Callbacks that EmitPendingRebuild invokes with true. Dependents add their SetRebuild
        /// here through SetDependency or SetOptionalDependency, Apply adds this operation's own
        /// SetRebuild, and AddToDependencyRebuilds skips duplicates.
        /// </summary>
        public List<Action<bool>> DependencyRebuilds { get; set; } = new List<Action<bool>>();

        /// <summary>
        /// Required dependencies keyed by runtime type, so at most one operation per concrete type
        /// is held; GetDependency searches this map before the optional one.
        /// </summary>
        private Dictionary<Type, FacadeOperation> _dependencies { get; } = [];
        private Dictionary<Type, FacadeOperation> _optionalDependencies { get; } = [];
        /// <summary>
        /// Set by the first TearDown call so later calls return at once; nothing resets it.
        /// </summary>
        private bool _isTornDown;
        /// <summary>
        /// The pending-add list and the four lookup maps below are always cleared together by
        /// ClearPendingDefinitionBatchState, from Reset and from FlushPendingDefinitionAdds at the
        /// end of every Apply.
        /// </summary>
        private readonly List<PendingDefinitionAdd> _pendingDefinitionAdds = [];
        private readonly Dictionary<int, PendingDefinitionAdd> _pendingDefinitionByTempId = new();
        /// <summary>
        /// The string-keyed maps compare ordinally, so keys differing only in case stay distinct.
        /// </summary>
        private readonly Dictionary<string, int> _pendingTempIdByUnifiedKey = new(StringComparer.Ordinal);
        private readonly Dictionary<string, int> _pendingTempIdByIdentityKey = new(StringComparer.Ordinal);
        private readonly Dictionary<string, int> _pendingTempIdByDefinitionKey = new(StringComparer.Ordinal);
        private const string FacadeDefinitionNamePrefix = "GarriZo_Facade";
        /// <summary>
        /// Static lock and cache shared by every operation instance, mapping document runtime
        /// serial number, then trimmed signature key, to a definition index. Lookups, inserts and
        /// definition creation in AddOrReuseInstanceDefinitionBySignature all run under this lock,
        /// and both Clear methods take it too.
        /// </summary>
        private static readonly object SignatureReuseLock = new();
        private static readonly Dictionary<uint, Dictionary<string, int>> SignatureReuseByDoc = new();

        /// <summary>
        /// Per-operation list of tuples; Reset and TearDown clear it along with the FacadeBlock*
        /// lists.
        /// </summary>
        public List<Tuple<
                int,
                List<Mesh>,
                List<List<Curve>>,
                List<Transform>,
                List<string>,
                List<Brep>,
                string
            >> BlockTransforms { get; set; }
                = new List<Tuple<
                    int,
                    List<Mesh>,
                    List<List<Curve>>,
                    List<Transform>,
                    List<string>,
                    List<Brep>,
                    string
                >>();

        /// <summary>
        /// Output of Execute. FacadeBlockInstances entries refer to definitions through
        /// DefinitionIndex, and FacadeInstanceLinks is paired with FacadeBlockInstances by list
        /// position in the duplicate-placement diagnostics.
        /// </summary>
        public List<FacadeBlockDefinition> FacadeBlockDefinitions { get; } = new();
        public List<FacadeBlockInstance> FacadeBlockInstances { get; } = new();
        public List<FacadeInstanceLink> FacadeInstanceLinks { get; } = new();

        /// <summary>
        /// Exposed through BlockNames; cleared in Reset and TearDown.
        /// </summary>
        protected List<string> _blockNames { get; set; } = [];
        /// <summary>
        /// Filled by ReportRecoverableIssue without touching HasIssue or LastIssue; Reset empties
        /// it.
        /// </summary>
        protected List<RebuildResult> RecoverableIssues { get; } = [];

        /// <summary>
        /// Raised by OnParametersChanged with this operation as both sender and argument; TearDown
        /// drops all handlers by nulling the event.
        /// </summary>
        public event EventHandler<FacadeOperation> ParametersChanged;
        public void OnParametersChanged() => ParametersChanged?.Invoke(this, this);

        public abstract string Description { get; }

        protected abstract void Execute(FacadeZone context);

        protected abstract void ResetData();

        public abstract List<IUIParameter> GetParameters();

        public LayerUtils LayerUtils { get; set; }
        public FacadeCompositeOperation ParentOperation { get; set; }

        /// <summary>
        /// Set from outside through SetBlockFlowInCounts and SetBlockFlowOutCounts, each clamped at
        /// zero. Example: 4 definitions in and 6 out give BlockDefinitionsDelta = +2.
        /// </summary>
        public int BlockDefinitionsInCount { get; private set; }
        public int BlockInstancesInCount { get; private set; }
        public int BlockDefinitionsOutCount { get; private set; }
        public int BlockInstancesOutCount { get; private set; }

        public int BlockDefinitionsDelta => BlockDefinitionsOutCount - BlockDefinitionsInCount;
        public int BlockInstancesDelta => BlockInstancesOutCount - BlockInstancesInCount;

        /// <summary>
        /// With a definitions delta of 2 and an instance delta of -3 this reads "Δ defs +2 | Δ inst
        /// -3"; FormatSigned adds the plus sign, zero included.
        /// </summary>
        public string BlockDeltaLine =>
            $"Δ defs {FormatSigned(BlockDefinitionsDelta)} | Δ inst {FormatSigned(BlockInstancesDelta)}";

        public List<string> BlockNames => _blockNames;
        /// <summary>
        /// Holds the latest failure or warning from ReportIssue or ReportWarning; each report
        /// overwrites the previous one and Reset sets it to null.
        /// </summary>
        public RebuildResult LastIssue { get; private set; }

        /// <summary>
        /// Evaluated on every read: true unless GARRIZO_FACADE_SKIP_BLOCK_PREVIEW is exactly "1",
        /// so any other value or an unset variable leaves it true.
        /// </summary>
        protected static bool BuildLegacyBlockPreviewCache =>
            !string.Equals(
                Environment.GetEnvironmentVariable("GARRIZO_FACADE_SKIP_BLOCK_PREVIEW"),
                "1",
                StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Produces names of the form "GarriZo_Facade_&lt;op&gt;_&lt;index&gt;", for example
        /// "GarriZo_Facade_Roof_3"; a blank operation name becomes "Op".
        /// </summary>
        public static string BuildFacadeDefinitionName(string operationName, int index)
        {
            // Trimming makes " Roof " and "Roof" produce the same name.
            var safeOp = string.IsNullOrWhiteSpace(operationName) ? "Op" : operationName.Trim();
            return $"{FacadeDefinitionNamePrefix}_{safeOp}_{index}";
        }

        /// <summary>
        /// Same scheme as BuildFacadeDefinitionName without the index, e.g. "GarriZo_Facade_Roof_",
        /// so callers can match every index of one operation by prefix.
        /// </summary>
        public static string BuildFacadeDefinitionPrefix(string operationName)
        {
            var safeOp = string.IsNullOrWhiteSpace(operationName) ? "Op" : operationName.Trim();
            return $"{FacadeDefinitionNamePrefix}_{safeOp}_";
        }

        /// <summary>
        /// Drops cached signature mappings for every document, so later signature calls fall
        /// through to the name lookup in AddOrReuseInstanceDefinitionBySignature.
        /// </summary>
        public static void ClearDefinitionReuseCache()
        {
            lock (SignatureReuseLock)
            {
                SignatureReuseByDoc.Clear();
            }
        }

        /// <summary>
        /// Removes only the map for the document with this runtime serial number; other documents
        /// keep their entries.
        /// </summary>
        public static void ClearDefinitionReuseCacheForDoc(uint docSerialNumber)
        {
            lock (SignatureReuseLock)
            {
                SignatureReuseByDoc.Remove(docSerialNumber);
            }
        }

        /// <summary>
        /// Apply calls this before Execute and EndDefinitionBatch in its finally block; neither has
        /// a body.
        /// </summary>
        protected internal void BeginDefinitionBatch()
        {
            // Pending add buffer is intentionally operation-local and only flushes on Execute/Apply boundary.
        }

        protected internal void EndDefinitionBatch()
        {
            // Batch boundary is handled in Apply after Execute has produced final FacadeBlock* state.
        }

        /// <summary>
        /// Discards all pending-add bookkeeping without writing anything to the document; Apply
        /// calls it in a finally block, so the buffers are empty after every Apply even when
        /// Execute throws.
        /// </summary>
        protected internal void FlushPendingDefinitionAdds()
        {
            ClearPendingDefinitionBatchState();
        }

        /// <summary>
        /// Returns the new definition index, or -1 when there is no active document or the brep
        /// list is null or empty.
        /// </summary>
        protected internal int AddOrReuseInstanceDefinition(
            string name,
            List<Brep> breps,
            List<ObjectAttributes> attributes)
        {
            // Block reuse has been canceled to avoid cross-zone/scale/offset identity bleed.
            // Always create a fresh definition through the public add path.
            return AddOrReuseInstanceDefinitionBySignature(name, breps, attributes, signatureKey: null);
        }

        /// <summary>
        /// Returns a definition index or -1. With a non-blank signature the order is: the cached
        /// index if that definition is still valid and not deleted, then a live definition with the
        /// same trimmed name, then a new definition at the world origin with an empty description;
        /// a name match and a successful add are both cached under the signature. Without a
        /// signature it goes straight to the add.
        /// </summary>
        protected internal int AddOrReuseInstanceDefinitionBySignature(
            string name,
            List<Brep> breps,
            List<ObjectAttributes> attributes,
            string signatureKey)
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc is null || breps is null || breps.Count == 0)
                return -1;

            // A blank name falls back to "GarriZo_Facade_Op_0".
            var safeName = string.IsNullOrWhiteSpace(name) ? BuildFacadeDefinitionName("Op", 0) : name.Trim();
            // The runtime serial number keeps cache entries of different open documents apart.
            var docSerial = doc.RuntimeSerialNumber;
            // Trimmed so " k " and "k" share one cache entry; a blank key becomes null and skips
            // the cache.
            var normalizedSignature = string.IsNullOrWhiteSpace(signatureKey) ? null : signatureKey.Trim();

            // Guard path: when caller provides a deterministic signature key, attempt safe reuse.
            if (!string.IsNullOrWhiteSpace(normalizedSignature))
            {
                lock (SignatureReuseLock)
                {
                    if (!SignatureReuseByDoc.TryGetValue(docSerial, out var signatureMap))
                    {
                        signatureMap = new Dictionary<string, int>(StringComparer.Ordinal);
                        SignatureReuseByDoc[docSerial] = signatureMap;
                    }

                    // Example: a second call with the same signature in the same document returns
                    // the index stored by the first call, as long as that definition still exists
                    // and is not deleted.
                    if (signatureMap.TryGetValue(normalizedSignature, out var cachedDefinitionIndex))
                    {
                        var cachedDefinition = doc.InstanceDefinitions[cachedDefinitionIndex];
                        if (cachedDefinition is not null && cachedDefinition.IsValid && !cachedDefinition.IsDeleted)
                            return cachedDefinitionIndex;

                        // Self-heal stale cache entries after doc/layer cleanup.
                        signatureMap.Remove(normalizedSignature);
                    }

                    // A live definition already carrying this name is adopted instead of adding
                    // another, so two different signatures that share a name map to the same
                    // index.
                    var existingBySafeName = doc.InstanceDefinitions.Find(safeName);
                    if (existingBySafeName is not null && existingBySafeName.IsValid && !existingBySafeName.IsDeleted)
                    {
                        signatureMap[normalizedSignature] = existingBySafeName.Index;
                        return existingBySafeName.Index;
                    }

                    var createdIndex = doc.InstanceDefinitions.Add(
                        safeName,
                        string.Empty,
                        Point3d.Origin,
                        breps,
                        attributes);

                    // A failed add (negative index) is returned but not cached, so the next call
                    // with this signature tries again.
                    if (createdIndex >= 0)
                    {
                        signatureMap[normalizedSignature] = createdIndex;
                    }

                    return createdIndex;
                }
            }

            // Without a signature no name lookup is made before adding.
            var definitionIndex = doc.InstanceDefinitions.Add(
                safeName,
                string.Empty,
                Point3d.Origin,
                breps,
                attributes);

            return definitionIndex;
        }

        protected internal static string ResolveDefinitionName(
            int definitionIndex,
            string fallbackName)
        {
            // A negative index skips the document lookup; the fallback name is used instead, or
            // "GarriZo_Facade_Op_0" when it is blank.
            if (definitionIndex >= 0)
            {
                // The null-conditional chain means no active document gives a null definition,
                // which falls through to the fallback just like a definition with a blank name.
                var definition = RhinoDoc.ActiveDoc?.InstanceDefinitions?[definitionIndex];
                if (!string.IsNullOrWhiteSpace(definition?.Name))
                    return definition.Name;
            }

            return !string.IsNullOrWhiteSpace(fallbackName)
                ? fallbackName
                : BuildFacadeDefinitionName("Op", 0);
        }

        /// <summary>
        /// Empties the pending list and all four lookup maps together so their temp ids never point
        /// at entries from an earlier batch.
        /// </summary>
        private void ClearPendingDefinitionBatchState()
        {
            _pendingDefinitionAdds.Clear();
            _pendingDefinitionByTempId.Clear();
            _pendingTempIdByUnifiedKey.Clear();
            _pendingTempIdByIdentityKey.Clear();
            _pendingTempIdByDefinitionKey.Clear();
        }

        /// <summary>
        /// Returns the document's absolute tolerance clamped into [minMillimeters, maxMillimeters]
        /// after converting both bounds to document units, never below RhinoMath.SqrtEpsilon.
        /// Traced in millimeters with the defaults: a document tolerance of 0.001 rises to 0.05,
        /// 0.3 stays 0.3, and 2.0 drops to 1.0.
        /// </summary>
        protected static double GetFacadeGeometryTolerance(
            double minMillimeters = 0.05,
            double maxMillimeters = 1.0)
        {
            // Used only when there is no active document.
            var fallback = DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits(0.001);
            var docTol = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? fallback;
            var minTol = DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits(minMillimeters);
            var maxTol = DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits(maxMillimeters);
            return Math.Max(
                Math.Max(minTol, Math.Min(maxTol, docTol)),
                RhinoMath.SqrtEpsilon);
        }

        /// <summary>
        /// Fixed at one degree, about 0.01745 radians, regardless of document settings.
        /// </summary>
        protected static double GetFacadeAngleToleranceRadians() =>
            RhinoMath.ToRadians(1.0);

        /// <summary>
        /// Invariant culture keeps the output independent of the user's locale; 5 gives "+5", 0
        /// gives "+0", -5 gives "-5".
        /// </summary>
        protected static string FormatSigned(int value) =>
            value < 0
                ? value.ToString(CultureInfo.InvariantCulture)
                : "+" + value.ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// Returns the trimmed name if no definition has it, otherwise appends _1, _2 and so on
        /// until a free name is found: "Panel" with "Panel" and "Panel_1" taken returns "Panel_2".
        /// A null document or definition table returns the name unchanged; a blank name starts from
        /// GarriZo_Facade_Op_0.
        /// </summary>
        private static string EnsureUniqueDefinitionName(RhinoDoc doc, string requestedName)
        {
            var safeName = string.IsNullOrWhiteSpace(requestedName)
                ? BuildFacadeDefinitionName("Op", 0)
                : requestedName.Trim();

            if (doc?.InstanceDefinitions?.Find(safeName) is null)
                return safeName;

            var suffix = 1;
            string candidate;
            do
            {
                candidate = safeName + "_" + suffix.ToString(CultureInfo.InvariantCulture);
                suffix++;
            }
            while (doc.InstanceDefinitions.Find(candidate) is not null);

            return candidate;
        }

        /// <summary>
        /// Runs only when GARRIZO_FACADE_DUP_ANALYZER is on. Groups the operation's instances by
        /// rounded transform, counts overlapping pairs in each group, and appends one log line when
        /// any of the exact, same-source or cross-definition counts is non-zero.
        /// </summary>
        protected internal static void RecordDuplicatePlacementDiagnostics(FacadeZone context, FacadeOperation operation)
        {
            if (!IsDuplicatePlacementDiagnosticsEnabled() || context is null || operation is null)
                return;

            try
            {
                var instances = operation.FacadeBlockInstances;
                if (instances is null || instances.Count == 0)
                    return;

                var links = operation.FacadeInstanceLinks;
                var groupedByTransform =
                    new Dictionary<string, List<(int DefinitionIndex, string SourceId)>>(StringComparer.Ordinal);

                var exactDuplicateCount = 0;
                var crossDefinitionSameTransformCount = 0;
                var sameSourceDifferentDefinitionCount = 0;
                var transformMultiHitCount = 0;

                for (var i = 0; i < instances.Count; i++)
                {
                    var instance = instances[i];
                    if (instance is null)
                        continue;

                    var transformKey = BuildTransformKey(instance.Transform);
                    // Links are paired with instances by list position; a link that is absent or
                    // has a null source id counts as an empty string, so all unlinked instances
                    // share one source id.
                    var sourceId = links is not null && i < links.Count
                        ? links[i]?.SemanticSourceId ?? string.Empty
                        : string.Empty;

                    var record = (instance.DefinitionIndex, sourceId);
                    if (!groupedByTransform.TryGetValue(transformKey, out var bucket))
                    {
                        bucket = new List<(int DefinitionIndex, string SourceId)>();
                        groupedByTransform[transformKey] = bucket;
                    }

                    // Each new record is compared with every earlier record in its bucket, so
                    // counts are per pair: three instances of definition 5 at one transform give
                    // exact_dup = 1 + 2 = 3.
                    for (var j = 0; j < bucket.Count; j++)
                    {
                        var other = bucket[j];
                        if (other.DefinitionIndex == record.DefinitionIndex)
                            exactDuplicateCount++;

                        // Counts pairs at the same transform that share a source but use different
                        // definitions; two unlinked instances count here too, since both have an
                        // empty source id.
                        if (string.Equals(other.SourceId, record.sourceId, StringComparison.Ordinal) &&
                            other.DefinitionIndex != record.DefinitionIndex)
                        {
                            sameSourceDifferentDefinitionCount++;
                        }
                    }

                    bucket.Add(record);
                }

                // transform_multi_hit counts transforms shared by two or more instances;
                // cross_def_same_transform counts those shared transforms whose instances use more
                // than one definition.
                foreach (var bucket in groupedByTransform.Values)
                {
                    if (bucket is null || bucket.Count < 2)
                        continue;

                    transformMultiHitCount++;
                    var distinctDefinitionCount = bucket
                        .Select(x => x.DefinitionIndex)
                        .Distinct()
                        .Count();
                    if (distinctDefinitionCount > 1)
                        crossDefinitionSameTransformCount++;
                }

                // Shared transforms alone do not trigger a log line; at least one of these three
                // counts has to be non-zero.
                if (exactDuplicateCount == 0 &&
                    sameSourceDifferentDefinitionCount == 0 &&
                    crossDefinitionSameTransformCount == 0)
                {
                    return;
                }

                var line = new StringBuilder();
                // Each line starts with a round-trip local timestamp.
                line.Append(DateTime.Now.ToString("O", CultureInfo.InvariantCulture));
                line.Append(" [GarriZo][Facade][DuplicatePlacement]");
                line.Append(" building=").Append(context.Building?.Name ?? "unknown");
                line.Append(" zone=").Append(context.Id.ToString(CultureInfo.InvariantCulture));
                line.Append(" op=").Append(operation.Name ?? "unknown");
                line.Append(" instances=").Append(instances.Count.ToString(CultureInfo.InvariantCulture));
                line.Append(" transform_multi_hit=").Append(transformMultiHitCount.ToString(CultureInfo.InvariantCulture));
                line.Append(" exact_dup=").Append(exactDuplicateCount.ToString(CultureInfo.InvariantCulture));
                line.Append(" same_source_same_transform_diff_def=").Append(
                    sameSourceDifferentDefinitionCount.ToString(CultureInfo.InvariantCulture));
                line.Append(" cross_def_same_transform=").Append(
                    crossDefinitionSameTransformCount.ToString(CultureInfo.InvariantCulture));

                AppendDuplicatePlacementLog(line.ToString());
            }
            catch
            {
                // Diagnostics must never impact Facade placement behavior.
            }
        }

        /// <summary>
        /// Accepts 1, true or yes in any case after trimming; any other value, or none, leaves the
        /// analyzer off.
        /// </summary>
        private static bool IsDuplicatePlacementDiagnosticsEnabled()
        {
            var raw = Environment.GetEnvironmentVariable("GARRIZO_FACADE_DUP_ANALYZER");
            if (string.IsNullOrWhiteSpace(raw))
                return false;

            raw = raw.Trim();
            return string.Equals(raw, "1", StringComparison.OrdinalIgnoreCase)
                || string.Equals(raw, "true", StringComparison.OrdinalIgnoreCase)
                || string.Equals(raw, "yes", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Formats each of the sixteen matrix entries with four decimals and invariant culture, so
        /// transforms that differ only beyond that precision share a key: translations of 1.00001
        /// and 1.00002 both print 1.0000.
        /// </summary>
        private static string BuildTransformKey(Transform transform)
        {
            // Quantized matrix key for deterministic local comparison inside one operation output.
            return string.Format(
                CultureInfo.InvariantCulture,
                "{0:F4}|{1:F4}|{2:F4}|{3:F4}|{4:F4}|{5:F4}|{6:F4}|{7:F4}|{8:F4}|{9:F4}|{10:F4}|{11:F4}|{12:F4}|{13:F4}|{14:F4}|{15:F4}",
                transform.M00, transform.M01, transform.M02, transform.M03,
                transform.M10, transform.M11, transform.M12, transform.M13,
                transform.M20, transform.M21, transform.M22, transform.M23,
                transform.M30, transform.M31, transform.M32, transform.M33);
        }

        /// <summary>
        /// Creates the target directory when needed and swallows every I/O failure; nothing is
        /// written when no path resolves.
        /// </summary>
        private static void AppendDuplicatePlacementLog(string line)
        {
            if (string.IsNullOrWhiteSpace(line))
                return;

            try
            {
                var logPath = ResolveDuplicatePlacementLogPath();
                if (string.IsNullOrWhiteSpace(logPath))
                    return;

                var logDir = Path.GetDirectoryName(logPath);
                if (!string.IsNullOrWhiteSpace(logDir))
                    Directory.CreateDirectory(logDir);

                ReleaseLog.AppendAllText(logPath, line + Environment.NewLine, Encoding.UTF8);
            }
            catch
            {
                // ignore logging failures
            }
        }

        /// <summary>
        /// Uses GARRIZO_FACADE_DUP_LOG_PATH if set, treated as a folder when it is an existing
        /// directory or has no extension, otherwise as the file itself; else the folder of
        /// GARRIZO_E2E_REPORT_PATH; else null. Example: a value "logs" with no extension becomes
        /// logs combined with facade-duplicate-placement.log.
        /// </summary>
        private static string ResolveDuplicatePlacementLogPath()
        {
            var custom = Environment.GetEnvironmentVariable("GARRIZO_FACADE_DUP_LOG_PATH");
            if (!string.IsNullOrWhiteSpace(custom))
            {
                var normalized = custom.Trim();
                if (Directory.Exists(normalized) || string.IsNullOrWhiteSpace(Path.GetExtension(normalized)))
                    return Path.Combine(normalized, "facade-duplicate-placement.log");

                return normalized;
            }

            var reportPath = Environment.GetEnvironmentVariable("GARRIZO_E2E_REPORT_PATH");
            if (!string.IsNullOrWhiteSpace(reportPath))
            {
                var reportDir = Path.GetDirectoryName(reportPath);
                if (!string.IsNullOrWhiteSpace(reportDir))
                    return Path.Combine(reportDir, "facade-duplicate-placement.log");
            }

            return null;
        }

        /// <summary>
        /// Returns the trimmed Name, or "Op" when it is blank; virtual so subclasses can scope
        /// identities differently.
        /// </summary>
        protected virtual string ResolveBlockIdentityOperationScope()
        {
            if (!string.IsNullOrWhiteSpace(Name))
                return Name.Trim();

            return "Op";
        }

        /// <summary>
        /// Override point for per-operation identity tokens; the base ignores its arguments and
        /// delegates to BuildDefaultBlockIdentityContractToken.
        /// </summary>
        protected virtual string BuildBlockIdentityContractToken(
            RhinoDoc doc,
            List<Brep> breps,
            List<ObjectAttributes> attributes)
        {
            return BuildDefaultBlockIdentityContractToken();
        }

        /// <summary>
        /// Override point for tolerance profiles; the base ignores its arguments and uses the
        /// profile chosen by Name.
        /// </summary>
        protected virtual IReadOnlyDictionary<string, double> ResolveBlockIdentityToleranceOverrides(
            RhinoDoc doc,
            List<Brep> breps,
            List<ObjectAttributes> attributes)
        {
            return ResolveDefaultBlockIdentityToleranceOverrides();
        }

        /// <summary>
        /// Produces "contract=v1|op=CreateRoofBlockOperation|profile=roof_block/v1" followed by one
        /// sorted entry per parameter, so two operations of one type with equal saved parameters
        /// give equal tokens. Unlike ResolveBlockIdentityOperationScope, a whitespace-only Name
        /// yields an empty op field here.
        /// </summary>
        protected virtual string BuildDefaultBlockIdentityContractToken()
        {
            var profileToken = ResolveOperationFingerprintProfileToken();
            var sb = new StringBuilder();
            sb.Append("contract=v1");
            sb.Append("|op=").Append((Name ?? "Op").Trim());
            sb.Append("|profile=").Append(profileToken);

            AppendParameterSnapshot(sb, GetParameters());
            return sb.ToString();
        }

        /// <summary>
        /// Chooses multipliers and millimeter bounds by exact, case-sensitive match on the trimmed
        /// Name; any other name, including a different casing, gets the default profile.
        /// </summary>
        protected virtual IReadOnlyDictionary<string, double> ResolveDefaultBlockIdentityToleranceOverrides()
        {
            // Lightweight per-class profile (V1):
            // keep strict (len/aa/vv when available) and tune edge tolerance by operation family.
            switch (Name?.Trim() ?? string.Empty)
            {
                // Roof and floor plates get the widest length and edge band, 0.010 to 0.050 mm,
                // and the largest volume factor.
                case "CreateFloorPlatesBlockOperation":
                case "CreateRoofBlockOperation":
                    return BuildToleranceProfileFromDocumentTolerance(
                        lenToleranceMultiplier: 20.0,
                        lenMinMm: 0.010,
                        lenMaxMm: 0.050,
                        areaFactor: 10.0,
                        volumeFactor: 125000.0,
                        edgeToleranceMultiplier: 20.0,
                        edgeMinMm: 0.010,
                        edgeMaxMm: 0.050);

                case "GenerateSolidExtrusionFromGridPlanOperation":
                    return BuildToleranceProfileFromDocumentTolerance(
                        lenToleranceMultiplier: 20.0,
                        lenMinMm: 0.010,
                        lenMaxMm: 0.050,
                        areaFactor: 10.0,
                        volumeFactor: 100.0,
                        edgeToleranceMultiplier: 20.0,
                        edgeMinMm: 0.010,
                        edgeMaxMm: 0.050);

                // Mullions, fins and railings get the narrowest band, 0.004 to 0.020 mm.
                case "SimpleMullionsBlockOperation":
                case "SimpleFinOperation":
                case "SimpleRailingBlockOperation":
                case "PicketRailingOperation":
                case "PicketRailingTopRailOperation":
                    return BuildToleranceProfileFromDocumentTolerance(
                        lenToleranceMultiplier: 8.0,
                        lenMinMm: 0.004,
                        lenMaxMm: 0.020,
                        areaFactor: 8.0,
                        volumeFactor: 64.0,
                        edgeToleranceMultiplier: 8.0,
                        edgeMinMm: 0.004,
                        edgeMaxMm: 0.020);

                case "DivideWidthAlternatingOperation":
                case "DivideWidthDynamicOperation":
                case "GenerateWindowFramesFromGridPlanOperation":
                case "DivideWidthBlockOperation":
                case "OffsetSimplePanelOperation":
                    return BuildToleranceProfileFromDocumentTolerance(
                        lenToleranceMultiplier: 12.0,
                        lenMinMm: 0.006,
                        lenMaxMm: 0.030,
                        areaFactor: 10.0,
                        volumeFactor: 80.0,
                        edgeToleranceMultiplier: 12.0,
                        edgeMinMm: 0.006,
                        edgeMaxMm: 0.030);

                case "OffsetHorizontalElements":
                case "OffsetDynamicGridOperation":
                case "OffsetGridOperation":
                case "OffsetGridCumulativeShiftOperation":
                case "OffsetVerticalColumns":
                    return BuildToleranceProfileFromDocumentTolerance(
                        lenToleranceMultiplier: 15.0,
                        lenMinMm: 0.008,
                        lenMaxMm: 0.040,
                        areaFactor: 10.0,
                        volumeFactor: 100.0,
                        edgeToleranceMultiplier: 15.0,
                        edgeMinMm: 0.008,
                        edgeMaxMm: 0.040);

                case "MultiBalconyOperation":
                case "PlateOffsetBalconyBlockOperation":
                    return BuildToleranceProfileFromDocumentTolerance(
                        lenToleranceMultiplier: 14.0,
                        lenMinMm: 0.008,
                        lenMaxMm: 0.035,
                        areaFactor: 10.0,
                        volumeFactor: 90.0,
                        edgeToleranceMultiplier: 14.0,
                        edgeMinMm: 0.008,
                        edgeMaxMm: 0.035);

                case "PlanDynamicGlazingGridOperation":
                    return BuildToleranceProfileFromDocumentTolerance(
                        lenToleranceMultiplier: 12.0,
                        lenMinMm: 0.006,
                        lenMaxMm: 0.025,
                        areaFactor: 8.0,
                        volumeFactor: 64.0,
                        edgeToleranceMultiplier: 12.0,
                        edgeMinMm: 0.006,
                        edgeMaxMm: 0.025);

                // The default matches the DivideWidth group except for a volume factor of 100
                // instead of 80.
                default:
                    return BuildToleranceProfileFromDocumentTolerance(
                        lenToleranceMultiplier: 12.0,
                        lenMinMm: 0.006,
                        lenMaxMm: 0.030,
                        areaFactor: 10.0,
                        volumeFactor: 100.0,
                        edgeToleranceMultiplier: 12.0,
                        edgeMinMm: 0.006,
                        edgeMaxMm: 0.030);
            }
        }

        /// <summary>
        /// Short profile label placed in the contract token; the Name match is the same exact,
        /// trimmed comparison as the tolerance switch, and unmatched names get
        /// "generic_facade_op/v1".
        /// </summary>
        private string ResolveOperationFingerprintProfileToken()
        {
            switch (Name?.Trim() ?? string.Empty)
            {
                case "CreateFloorPlatesBlockOperation":
                    return "floor_plate/v1";
                case "CreateRoofBlockOperation":
                    return "roof_block/v1";
                case "PlateOffsetBalconyBlockOperation":
                    return "offset_balcony/v1";
                case "MultiBalconyOperation":
                    return "multi_balcony/v1";
                case "SimpleRailingBlockOperation":
                    return "simple_railing/v1";
                case "PicketRailingOperation":
                    return "picket_railing/v1";
                case "PicketRailingTopRailOperation":
                    return "picket_top_rail/v1";
                case "DivideWidthBlockOperation":
                    return "divide_width_fixed/v1";
                case "DivideWidthDynamicOperation":
                    return "divide_width_dynamic/v1";
                case "DivideWidthAlternatingOperation":
                    return "divide_width_alternating/v1";
                case "GenerateWindowFramesFromGridPlanOperation":
                    return "window_frames/v1";
                case "GenerateSolidExtrusionFromGridPlanOperation":
                    return "solid_extrusion_grid/v1";
                case "SimpleMullionsBlockOperation":
                    return "mullions/v1";
                case "SimpleFinOperation":
                    return "fins/v1";
                case "PlanDynamicGlazingGridOperation":
                    return "plan_dynamic_glazing_grid/v1";
                case "OffsetGridOperation":
                    return "offset_grid/v1";
                case "OffsetDynamicGridOperation":
                    return "offset_dynamic_grid/v1";
                case "OffsetGridCumulativeShiftOperation":
                    return "offset_grid_cumulative/v1";
                case "OffsetHorizontalElements":
                    return "offset_horizontal_elements/v1";
                case "OffsetVerticalColumns":
                    return "offset_vertical_columns/v1";
                case "OffsetSimplePanelOperation":
                    return "offset_simple_panel/v1";
                default:
                    return "generic_facade_op/v1";
            }
        }

        // Converts the document's real absolute tolerance into concrete settings.
        // 1 document unit is not metric. This helper anchors the profile to millimeters first.
        private static IReadOnlyDictionary<string, double> BuildToleranceProfileFromDocumentTolerance(
            double lenToleranceMultiplier,
            double lenMinMm,
            double lenMaxMm,
            double areaFactor,
            double volumeFactor,
            double edgeToleranceMultiplier,
            double edgeMinMm,
            double edgeMaxMm)
        {
            // Document tolerance in millimeters, floored at SqrtEpsilon before conversion; without
            // an active document the 0.001 mm fallback is used.
            var docTolMm = DocumentUnitUtils.ConvertActiveDocumentUnitsToMillimeters(
                Math.Max(
                    RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance
                    ?? DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits(0.001),
                    RhinoMath.SqrtEpsilon));

            // Example: a tolerance of 0.01 mm with the default profile gives 0.01 × 12 = 0.12 mm,
            // clamped to 0.030 mm; for roofs 0.01 × 20 = 0.2 mm clamps to 0.050 mm; a 0.0001 mm
            // tolerance gives 0.0012 mm, raised to the 0.006 mm floor.
            var clampedLenTolMm = ClampMm(docTolMm * lenToleranceMultiplier, lenMinMm, lenMaxMm);
            var clampedEdgeTolMm = ClampMm(docTolMm * edgeToleranceMultiplier, edgeMinMm, edgeMaxMm);

            var lenTol = Math.Max(DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits(clampedLenTolMm), RhinoMath.SqrtEpsilon);
            var edgeTol = Math.Max(DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits(clampedEdgeTolMm), RhinoMath.SqrtEpsilon);

            // Area and volume tolerances derive from the length tolerance rather than separate
            // bounds: 0.03 units with areaFactor 10 and volumeFactor 100 gives 0.03² × 10 = 0.009
            // and 0.03³ × 100 = 0.0027.
            var areaTol = Math.Max(lenTol * lenTol * areaFactor, RhinoMath.SqrtEpsilon);
            var volumeTol = Math.Max(lenTol * lenTol * lenTol * volumeFactor, RhinoMath.SqrtEpsilon);

            // Keys: len holds the length tolerance, aa the area, vv the volume and et the edge
            // tolerance, all in document units.
            return new Dictionary<string, double>(StringComparer.Ordinal)
            {
                ["len"] = lenTol,
                ["aa"] = areaTol,
                ["vv"] = volumeTol,
                ["et"] = edgeTol
            };
        }

        /// <summary>
        /// Both bounds are raised to at least SqrtEpsilon and the maximum never falls below the
        /// minimum, so swapped bounds collapse to the minimum. Example: 0.12 with [0.006, 0.030]
        /// returns 0.030.
        /// </summary>
        private static double ClampMm(double valueMm, double minMm, double maxMm)
        {
            var safeMin = Math.Max(minMm, RhinoMath.SqrtEpsilon);
            var safeMax = Math.Max(maxMm, safeMin);
            return valueMm < safeMin ? safeMin : (valueMm > safeMax ? safeMax : valueMm);
        }

        /// <summary>
        /// Null parameters are skipped and blank names become p plus their original position.
        /// Entries are sorted ordinally before numbering, so the |pN prefixes follow sorted order
        /// and the token does not depend on the order GetParameters returns: Width=n:3 and
        /// Height=n:2 append |p0:Height=n:2|p1:Width=n:3.
        /// </summary>
        private static void AppendParameterSnapshot(StringBuilder sb, List<IUIParameter> parameters)
        {
            if (sb is null || parameters is null || parameters.Count == 0)
                return;

            var entries = new List<string>(parameters.Count);
            for (var i = 0; i < parameters.Count; i++)
            {
                var p = parameters[i];
                if (p is null)
                    continue;

                var key = string.IsNullOrWhiteSpace(p.Name) ? "p" + i.ToString(CultureInfo.InvariantCulture) : p.Name.Trim();
                string val;
                try
                {
                    val = SerializeContractValue(p.SaveData());
                }
                catch
                {
                    // Guard: fallback to runtime value when a parameter snapshot persistence hook fails.
                    val = SerializeContractValue(p.GetValue());
                }

                entries.Add(key + "=" + val);
            }

            entries.Sort(StringComparer.Ordinal);
            for (var i = 0; i < entries.Count; i++)
                sb.Append("|p").Append(i.ToString(CultureInfo.InvariantCulture)).Append(":").Append(entries[i]);
        }

        /// <summary>
        /// Prefixes each value with its kind so the string "1" (s:1), true (b:1) and the number 1
        /// (n:1) stay distinct. Numbers go through double with G17, enums through their integer
        /// value, dictionaries are sorted by encoded entry and other sequences keep their order.
        /// Example: a dictionary {b: true, a: 2} becomes d{a:n:2,b:b:1}.
        /// </summary>
        private static string SerializeContractValue(object value)
        {
            if (value is null)
                return "null";

            if (value is string s)
                return "s:" + s.Trim();

            if (value is bool b)
                return b ? "b:1" : "b:0";

            if (value is Enum e)
                return "e:" + Convert.ToInt64(e, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);

            if (IsNumeric(value))
                return "n:" + Convert.ToDouble(value, CultureInfo.InvariantCulture).ToString("G17", CultureInfo.InvariantCulture);

            // Dictionaries are tested before the IEnumerable branch because they are enumerable
            // too; strings are handled earlier for the same reason.
            if (value is System.Collections.IDictionary dict)
            {
                var entries = new List<string>();
                foreach (System.Collections.DictionaryEntry kvp in dict)
                {
                    var key = kvp.Key == null ? "null" : kvp.Key.ToString().Trim();
                    entries.Add(key + ":" + SerializeContractValue(kvp.Value));
                }

                entries.Sort(StringComparer.Ordinal);
                return "d{" + string.Join(",", entries) + "}";
            }

            // A byte array skips this branch and ends as x: followed by its type name from
            // ToString.
            if (value is System.Collections.IEnumerable enumerable && value is not byte[])
            {
                var items = new List<string>();
                foreach (var item in enumerable)
                    items.Add(SerializeContractValue(item));

                return "a[" + string.Join(",", items) + "]";
            }

            return "x:" + value.ToString().Trim();
        }

        /// <summary>
        /// Covers the eleven built-in integral and floating type codes; char, bool, DateTime and
        /// all other codes return false.
        /// </summary>
        private static bool IsNumeric(object value)
        {
            if (value is null)
                return false;

            switch (Type.GetTypeCode(value.GetType()))
            {
                case TypeCode.Byte:
                case TypeCode.SByte:
                case TypeCode.UInt16:
                case TypeCode.UInt32:
                case TypeCode.UInt64:
                case TypeCode.Int16:
                case TypeCode.Int32:
                case TypeCode.Int64:
                case TypeCode.Single:
                case TypeCode.Double:
                case TypeCode.Decimal:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// The parent is asked to recompute its issue state only when SetHasIssueInternal returns
        /// true.
        /// </summary>
        public override bool HasIssue
        {
            get => base.HasIssue;
            protected set
            {
                if (SetHasIssueInternal(value))
                    ParentOperation?.ComputeHasIssue();
            }
        }

        public void SetHasIssue(bool hasIssue) => HasIssue = hasIssue;

        /// <summary>
        /// ReportIssue and ReportWarning both replace LastIssue and set HasIssue, so a warning
        /// flags the operation just as an error does.
        /// </summary>
        protected void ReportIssue(RebuildErrorCode error, string message, string details = "")
        {
            LastIssue = RebuildResult.Fail(error, message, details: details, operation: this);
            SetHasIssue(true);
        }

        protected void ReportWarning(RebuildWarningCode warning, string message, string details = "")
        {
            LastIssue = RebuildResult.Warn(warning, message, details, this);
            SetHasIssue(true);
        }

        /// <summary>
        /// Records the problem without setting HasIssue or LastIssue, so Execute can carry on;
        /// BuildRecoverableIssuePreview summarizes these entries.
        /// </summary>
        protected void ReportRecoverableIssue(RebuildErrorCode error, string message, string details = "")
        {
            RecoverableIssues.Add(RebuildResult.Fail(error, message, details: details, operation: this));
        }

        /// <summary>
        /// Takes the first max(1, maxItems) issues and then drops blank messages, so fewer items
        /// can appear and an all-blank set yields an empty string rather than "none". A maxItems of
        /// 0 still shows one issue.
        /// </summary>
        protected string BuildRecoverableIssuePreview(int maxItems = 6)
        {
            if (RecoverableIssues is null || RecoverableIssues.Count == 0)
                return "none";

            return string.Join(" | ",
                RecoverableIssues
                    .Take(Math.Max(1, maxItems))
                    .Select(i => i?.Message)
                    .Where(m => !string.IsNullOrWhiteSpace(m)));
        }

        /// <summary>
        /// Only the first call does work. It detaches this operation's SetRebuild from each
        /// dependency, clears its own lists and event handlers and its issue subscriptions, then
        /// drops the parent and LayerUtils references.
        /// </summary>
        public virtual void TearDown()
        {
            if (_isTornDown)
                return;

            _isTornDown = true;

            // Removal relies on delegate equality: SetRebuild bound to this same instance matches
            // the delegate added in SetDependency.
            foreach (var dependency in _dependencies.Values)
                dependency?.DependencyRebuilds?.Remove(SetRebuild);

            // Optional dependencies subscribe the same rebuild delegate — must detach too.
            foreach (var extra in _optionalDependencies.Values)
                extra?.DependencyRebuilds?.Remove(SetRebuild);

            // Clear owned state so the instance does not keep references to geometry
            // after the component/object is disposed.
            _dependencies.Clear();
            _optionalDependencies.Clear();
            DependencyRebuilds.Clear();
            BlockTransforms.Clear();
            FacadeBlockDefinitions.Clear();
            FacadeBlockInstances.Clear();
            FacadeInstanceLinks.Clear();
            _blockNames.Clear();
            ParametersChanged = null;

            // Release issue-status subscriptions before dropping the parent link.
            ClearIssueStatusSubscriptions();
            ParentOperation = null;
            LayerUtils = null;
        }

        /// <summary>
        /// Flush and batch end run in finally, so they happen even when Execute throws; the
        /// exception then propagates and the output snapshot, trace and scoreboard are skipped.
        /// Each phase is timed separately for the trace entry.
        /// </summary>
        public void Apply(FacadeZone context)
        {
            var opName = Name ?? "unknown";
            var zoneName = context?.Name ?? "unknown";
            var wallTotalSw = Stopwatch.StartNew();

            // The parent's pending flag is cleared first; SetRebuild(false) below leaves the
            // parent alone because only true propagates upward.
            if (ParentOperation.IsPendingRebuild)
                ParentOperation.SetRebuild(false);

            SetRebuild(false);
            // Registration is idempotent, because AddToDependencyRebuilds skips a delegate that is
            // already in the list, so repeated Apply calls do not stack callbacks.
            AddToDependencyRebuilds(SetRebuild);

            // Reset clears outputs, issues and pending state so Execute starts from empty output
            // lists.
            var resetSw = Stopwatch.StartNew();
            Reset();
            resetSw.Stop();

            // The input snapshot reads ParentOperation.InputBreps and does nothing unless
            // GARRIZO_FACADE_TOPOLOGY_DEBUG is on.
            var inputTopologySw = Stopwatch.StartNew();
            RecordOperationInputTopologySnapshot(context);
            inputTopologySw.Stop();

            var beginBatchSw = Stopwatch.StartNew();
            BeginDefinitionBatch();
            beginBatchSw.Stop();

            long executeMs = 0;
            long flushPendingMs = 0;
            long endBatchMs = 0;

            try
            {
                var executeSw = Stopwatch.StartNew();
                Execute(context);
                executeSw.Stop();
                executeMs = executeSw.ElapsedMilliseconds;
            }
            finally
            {
                var flushSw = Stopwatch.StartNew();
                FlushPendingDefinitionAdds();
                flushSw.Stop();
                flushPendingMs = flushSw.ElapsedMilliseconds;

                var endBatchSw = Stopwatch.StartNew();
                EndDefinitionBatch();
                endBatchSw.Stop();
                endBatchMs = endBatchSw.ElapsedMilliseconds;
            }

            // Records the definitions, instances and links Execute produced, again only with
            // topology debugging on.
            var outputTopologySw = Stopwatch.StartNew();
            RecordOperationTopologySnapshot(context);
            outputTopologySw.Stop();

            wallTotalSw.Stop();
            var wallMs = wallTotalSw.ElapsedMilliseconds;

            FacadePipelineTrace.Log(
                "operation_apply_wrapper_done",
                ("zone", zoneName),
                ("op", opName),
                ("totalMs", wallMs),
                ("resetMs", resetSw.ElapsedMilliseconds),
                ("inputSnapshotMs", inputTopologySw.ElapsedMilliseconds),
                ("beginBatchMs", beginBatchSw.ElapsedMilliseconds),
                ("executeMs", executeMs),
                ("flushPendingMs", flushPendingMs),
                ("endBatchMs", endBatchMs),
                ("outputSnapshotMs", outputTopologySw.ElapsedMilliseconds),
                ("defs", FacadeBlockDefinitions?.Count ?? 0),
                ("inst", FacadeBlockInstances?.Count ?? 0));

            // Logged after every Execute that returns, using the counts left in
            // FacadeBlockDefinitions and FacadeBlockInstances.
            EmitOperationReuseScoreboard(zoneName, opName);
        }

        /// <summary>
        /// Calls the subclass ResetData first, then clears the shared output lists, pending state,
        /// block names and issues; SetHasIssue(false) at the end may make the parent recompute its
        /// issue state.
        /// </summary>
        public void Reset()
        {
            ResetData();
            BlockTransforms.Clear();
            FacadeBlockDefinitions.Clear();
            FacadeBlockInstances.Clear();
            FacadeInstanceLinks.Clear();
            ClearPendingDefinitionBatchState();
            _blockNames.Clear();
            LastIssue = null;
            RecoverableIssues.Clear();
            SetHasIssue(false);
        }

        public void SetBlockFlowInCounts(int definitionsIn, int instancesIn)
        {
            BlockDefinitionsInCount = Math.Max(0, definitionsIn);
            BlockInstancesInCount = Math.Max(0, instancesIn);
        }

        public void SetBlockFlowOutCounts(int definitionsOut, int instancesOut)
        {
            BlockDefinitionsOutCount = Math.Max(0, definitionsOut);
            BlockInstancesOutCount = Math.Max(0, instancesOut);
        }

        /// <summary>
        /// Only true is passed up to ParentOperation, so marking one operation dirty marks its
        /// composite dirty, while clearing a flag leaves the parent unchanged.
        /// </summary>
        public void SetRebuild(bool rebuild)
        {
            isPendingRebuild = rebuild;
            if (rebuild)
                ParentOperation.SetRebuild(rebuild);
        }

        /// <summary>
        /// Membership uses delegate equality, so adding SetRebuild of the same instance twice keeps
        /// one entry.
        /// </summary>
        public void AddToDependencyRebuilds(Action<bool> rebuildAction)
        {
            if (!DependencyRebuilds.Contains(rebuildAction))
                DependencyRebuilds.Add(rebuildAction);
        }

        /// <summary>
        /// Marks every registered callback dirty first, then this operation itself, which also
        /// marks the parent. Because Apply registers this operation's own SetRebuild in the list,
        /// that callback also runs once inside the loop.
        /// </summary>
        public void EmitPendingRebuild()
        {
            for (var i = 0; i < DependencyRebuilds.Count; i++)
                DependencyRebuilds[i](true);

            SetRebuild(true);
        }

        /// <summary>
        /// Only parameters whose Name appears as a key are loaded; values may arrive as
        /// dictionaries or as Newtonsoft JObjects, which are converted to Dictionary&lt;string,
        /// object&gt;. Any other value shape, and any parameter without a key, is left unchanged.
        /// </summary>
        public void FromSaveData(Dictionary<string, object> parameters)
        {
            var currentParameters = GetParameters();
            foreach (var param in currentParameters)
            {
                if (parameters.TryGetValue(param.Name, out var value))
                {
                    // Unwrap JObject if necessary
                    if (value is JObject jObj)
                        value = jObj.ToObject<Dictionary<string, object>>();

                    if (value is Dictionary<string, object> dict)
                        param.LoadData(dict);
                }
            }
        }

        /// <summary>
        /// Stores the dependency under its runtime type, replacing an earlier one of that type, and
        /// subscribes this operation's SetRebuild so a rebuild of the dependency marks this
        /// operation dirty.
        /// </summary>
        public void SetDependency<T>(T match) where T : FacadeOperation
        {
            _dependencies[match.GetType()] = match;
            match.AddToDependencyRebuilds(SetRebuild);
        }

        /// <summary>
        /// Registers a dependency in the optional dependency map, kept apart from the one used by SetDependency.
        /// </summary>
        public void SetOptionalDependency<T>(T match) where T : FacadeOperation
        {
            // Same subscription as SetDependency; only the map differs, and GetDependency searches
            // it second.
            _optionalDependencies[match.GetType()] = match;
            match.AddToDependencyRebuilds(SetRebuild);
        }

        /// <summary>
        /// Matches with an is-check, so a derived operation satisfies a request for its base type;
        /// required dependencies are searched before optional ones, and null is returned when
        /// nothing matches.
        /// </summary>
        public T GetDependency<T>() where T : FacadeOperation
        {
            foreach (var kvp in _dependencies.Values)
                if (kvp is T match)
                    return match;

            foreach (var kvp in _optionalDependencies.Values)
                if (kvp is T match)
                    return match;

            return null;
        }

        /// <summary>
        /// Treats every instance beyond the definition count as reuse: 10 instances over 4
        /// definitions give 6 reused, 60 percent. More definitions than instances give 0 reused,
        /// and no instances give 0 percent.
        /// </summary>
        private void EmitOperationReuseScoreboard(string zoneName, string opName)
        {
            var definitions = FacadeBlockDefinitions?.Count ?? 0;
            var instances = FacadeBlockInstances?.Count ?? 0;
            var reusedInstances = Math.Max(0, instances - definitions);
            var reusePct = instances > 0
                ? 100.0 * reusedInstances / instances
                : 0.0;

            // Counts instances per DefinitionIndex, skipping null entries and negative indices.
            var counts = new Dictionary<int, int>();
            if (FacadeBlockInstances != null)
            {
                for (var i = 0; i < FacadeBlockInstances.Count; i++)
                {
                    var defIndex = FacadeBlockInstances[i]?.DefinitionIndex ?? -1;
                    if (defIndex < 0)
                        continue;
                    counts.TryGetValue(defIndex, out var c);
                    counts[defIndex] = c + 1;
                }
            }

            // Top three definitions by instance count, each rendered as index:count:key with the
            // key cut to 80 characters and entries joined by semicolons.
            var topFamilies = counts
                .OrderByDescending(kvp => kvp.Value)
                .Take(3)
                .Select(kvp =>
                {
                    var idx = kvp.Key;
                    var cnt = kvp.Value;
                    // The definition index is used as a position in FacadeBlockDefinitions; when
                    // it falls outside that list or the key is blank, def:N is used instead, e.g.
                    // def:7.
                    var key =
                        idx >= 0 && idx < (FacadeBlockDefinitions?.Count ?? 0)
                            ? FacadeBlockDefinitions[idx]?.DefinitionKey
                            : null;
                    key = string.IsNullOrWhiteSpace(key) ? "def:" + idx.ToString(CultureInfo.InvariantCulture) : key.Trim();
                    return idx.ToString(CultureInfo.InvariantCulture) + ":" +
                           cnt.ToString(CultureInfo.InvariantCulture) + ":" +
                           Truncate(key, 80);
                });

            FacadePipelineTrace.Log(
                "operation_reuse_scoreboard",
                ("zone", zoneName),
                ("op", opName),
                ("definitions", definitions),
                ("instances", instances),
                ("reusedInstances", reusedInstances),
                ("reusePct", reusePct),
                ("topFamilies", string.Join(";", topFamilies)));
        }

        /// <summary>
        /// Keeps the first max characters; null, empty or a non-positive max returns an empty
        /// string.
        /// </summary>
        private static string Truncate(string value, int max)
        {
            if (string.IsNullOrEmpty(value) || max <= 0)
                return string.Empty;
            if (value.Length <= max)
                return value;
            return value.Substring(0, max);
        }

        /// <summary>
        /// SHA-256 of the UTF-8 bytes as lowercase hex, shortened to hexChars characters (12 by
        /// default); a non-positive hexChars keeps all 64. Blank input or any failure returns an
        /// empty string.
        /// </summary>
        protected static string ComputeDiagnosticHash(string value, int hexChars = 12)
        {
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;

            try
            {
                var bytes = Encoding.UTF8.GetBytes(value);
                using (var sha = System.Security.Cryptography.SHA256.Create())
                {
                    var hash = sha.ComputeHash(bytes);
                    var hex = BitConverter.ToString(hash).Replace("-", string.Empty).ToLowerInvariant();
                    if (hexChars > 0 && hex.Length > hexChars)
                        return hex.Substring(0, hexChars);
                    return hex;
                }
            }
            catch
            {
                return string.Empty;
            }
        }

        private const string RootCauseTraceLogPathEnv = "GARRIZO_FACADE_ROOT_PROOF_LOG_PATH";
        private const string RootCauseTraceEnableEnv = "GARRIZO_FACADE_ROOT_PROOF_LOG";

        /// <summary>
        /// Writes one line per call only when tracing is enabled and a path resolves, and swallows
        /// every exception. Details with a blank key are skipped, and each value is sanitized so
        /// the line stays a single space-separated record.
        /// </summary>
        protected static void TraceRootCauseFingerprint(
            RhinoDoc doc,
            FacadeZone context,
            string operationName,
            string stage,
            params (string Key, string Value)[] details)
        {
            try
            {
                if (!IsRootCauseTraceEnabled())
                    return;

                var path = ResolveRootCauseTracePath();
                if (string.IsNullOrWhiteSpace(path))
                    return;

                var dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrWhiteSpace(dir))
                    Directory.CreateDirectory(dir);

                var builder = new StringBuilder();
                builder.Append(DateTime.Now.ToString("O", CultureInfo.InvariantCulture));
                builder.Append(" [GarriZo][Facade][RootCauseProof]");
                // A null document shows docSerial=0 and a null context shows zone=-1.
                builder.Append(" docSerial=").Append((doc?.RuntimeSerialNumber ?? 0U).ToString(CultureInfo.InvariantCulture));
                builder.Append(" building=").Append(SanitizeRootCauseValue(context?.Building?.Name ?? "unknown"));
                builder.Append(" zone=").Append((context?.Id ?? -1).ToString(CultureInfo.InvariantCulture));
                builder.Append(" op=").Append(SanitizeRootCauseValue(operationName ?? "unknown"));
                builder.Append(" stage=").Append(SanitizeRootCauseValue(stage ?? "unknown"));

                if (details is not null)
                {
                    for (var i = 0; i < details.Length; i++)
                    {
                        var detail = details[i];
                        if (string.IsNullOrWhiteSpace(detail.Key))
                            continue;

                        builder.Append(' ');
                        builder.Append(detail.Key.Trim());
                        builder.Append('=');
                        builder.Append(SanitizeRootCauseValue(detail.Value ?? string.Empty));
                    }
                }

                ReleaseLog.AppendAllText(path, builder + Environment.NewLine);
            }
            catch
            {
                // Diagnostics must never impact Facade execution.
            }
        }

        /// <summary>
        /// On when the enable variable is 1, true, on or yes in any case, or when the path variable
        /// is set even without the enable variable.
        /// </summary>
        private static bool IsRootCauseTraceEnabled()
        {
            var raw = Environment.GetEnvironmentVariable(RootCauseTraceEnableEnv);
            if (!string.IsNullOrWhiteSpace(raw))
            {
                raw = raw.Trim();
                if (string.Equals(raw, "1", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(raw, "true", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(raw, "on", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(raw, "yes", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            if (!string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable(RootCauseTraceLogPathEnv)))
                return true;

            return false;
        }

        /// <summary>
        /// Same folder-or-file rule as the duplicate-placement log: an existing directory or an
        /// extension-less value gets facade-root-cause-proof.log appended. There is no fallback
        /// folder, so only the path variable gives a destination.
        /// </summary>
        private static string ResolveRootCauseTracePath()
        {
            var customPath = Environment.GetEnvironmentVariable(RootCauseTraceLogPathEnv);
            if (!string.IsNullOrWhiteSpace(customPath))
            {
                var normalized = customPath.Trim();
                if (Directory.Exists(normalized) || string.IsNullOrWhiteSpace(Path.GetExtension(normalized)))
                    return Path.Combine(normalized, "facade-root-cause-proof.log");

                return normalized;
            }

            return null;
        }

        /// <summary>
        /// Blank values print as two double quotes; line breaks become spaces and double quotes
        /// become single quotes, then any value containing a space is wrapped in double quotes.
        /// Example: a, space, "b" in double quotes gives a 'b' wrapped in double quotes.
        /// </summary>
        private static string SanitizeRootCauseValue(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return "\"\"";

            var normalized = value.Replace("\r", " ").Replace("\n", " ").Replace("\"", "'");
            if (normalized.IndexOf(' ') >= 0)
                return "\"" + normalized + "\"";

            return normalized;
        }

        /// <summary>
        /// Accepts 1, true or yes after trimming; unlike the root-cause switch, on is not accepted.
        /// </summary>
        private static bool IsTopologySnapshotDebugEnabled()
        {
            var raw = Environment.GetEnvironmentVariable("GARRIZO_FACADE_TOPOLOGY_DEBUG");
            if (string.IsNullOrWhiteSpace(raw))
                return false;

            raw = raw.Trim();
            return string.Equals(raw, "1", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(raw, "true", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(raw, "yes", StringComparison.OrdinalIgnoreCase);
        }

        private void RecordOperationInputTopologySnapshot(FacadeZone context)
        {
            if (!IsTopologySnapshotDebugEnabled())
                return;

            try
            {
                // Without a parent the input list is empty and the snapshot still records count=0.
                var inputs = ParentOperation?.InputBreps ?? new List<Brep>();
                var stableTokens = inputs
                    .Where(b => b is not null)
                    .Select(BuildInputBrepTokenStable)
                    .Where(t => !string.IsNullOrWhiteSpace(t))
                    // Stable key: robust against cross-run/layout micro modeling drift.
                    .OrderBy(t => t, StringComparer.Ordinal)
                    .ToList();
                var strictTokens = inputs
                    .Where(b => b is not null)
                    .Select(BuildInputBrepTokenStrict)
                    .Where(t => !string.IsNullOrWhiteSpace(t))
                    // Strict key: preserves fine-grained differences for local A/B comparisons.
                    .OrderBy(t => t, StringComparer.Ordinal)
                    .ToList();

                // Tokens are sorted before joining, so the signatures ignore input order; each is
                // the first 16 hex digits of SHA-256, or empty when no token survives.
                var stableSignature = ComputeHashHex(string.Join("|", stableTokens), 16);
                var strictSignature = ComputeHashHex(string.Join("|", strictTokens), 16);
                var preview = string.Join(";", stableTokens.Take(6));
                var strictPreview = string.Join(";", strictTokens.Take(6));
                // valid counts breps that produced a stable token, which is every non-null, valid
                // brep.
                var summary =
                    "count=" + inputs.Count.ToString(CultureInfo.InvariantCulture) +
                    "|valid=" + stableTokens.Count.ToString(CultureInfo.InvariantCulture) +
                    "|stablesig=" + stableSignature +
                    "|strictsig=" + strictSignature;
                // input_sig and input_sig_stable carry the same value.
                FacadeTopologyAnalyzer.RecordSnapshot(
                    Name,
                    context?.Building?.Name,
                    context?.Id ?? -1,
                    "input-stream",
                    summary,
                    ("input_count", inputs.Count.ToString(CultureInfo.InvariantCulture)),
                    ("valid_count", stableTokens.Count.ToString(CultureInfo.InvariantCulture)),
                    ("input_sig", stableSignature),
                    ("input_sig_stable", stableSignature),
                    ("input_sig_strict", strictSignature),
                    ("input_token_preview", preview),
                    ("input_token_preview_strict", strictPreview));
            }
            catch
            {
                // Diagnostics must never impact Facade execution.
            }
        }

        private void RecordOperationTopologySnapshot(FacadeZone context)
        {
            if (!IsTopologySnapshotDebugEnabled())
                return;

            try
            {
                var defCount = FacadeBlockDefinitions?.Count ?? 0;
                var instCount = FacadeBlockInstances?.Count ?? 0;
                var linkCount = FacadeInstanceLinks?.Count ?? 0;

                // Stable order key to build deterministic signatures.
                var defTokens = new List<string>(defCount);
                if (FacadeBlockDefinitions is not null)
                {
                    // Definitions are ordered by trimmed key, then by canonical brep count, and
                    // each becomes count:key; the sort keeps the signature independent of list
                    // order.
                    foreach (var def in FacadeBlockDefinitions
                                 .Where(d => d is not null)
                                 .OrderBy(d => string.IsNullOrWhiteSpace(d.DefinitionKey) ? string.Empty : d.DefinitionKey.Trim(), StringComparer.Ordinal)
                                 .ThenBy(d => d.LocalCanonicalBreps?.Count ?? 0))
                    {
                        var canonicalCount = def.LocalCanonicalBreps?.Count ?? 0;
                        var key = string.IsNullOrWhiteSpace(def.DefinitionKey) ? string.Empty : def.DefinitionKey.Trim();
                        defTokens.Add(canonicalCount.ToString(CultureInfo.InvariantCulture) + ":" + key);
                    }
                }

                var instTokens = new List<string>();
                if (FacadeBlockInstances is not null)
                {
                    // Instances and links are reduced to definitionIndex:count pairs in index
                    // order, so these signatures change with per-definition counts but not with
                    // transforms.
                    foreach (var grp in FacadeBlockInstances
                                 .Where(i => i is not null)
                                 .GroupBy(i => i.DefinitionIndex)
                                 .OrderBy(g => g.Key))
                    {
                        instTokens.Add(grp.Key.ToString(CultureInfo.InvariantCulture) + ":" +
                                       grp.Count().ToString(CultureInfo.InvariantCulture));
                    }
                }

                var linkTokens = new List<string>();
                if (FacadeInstanceLinks is not null)
                {
                    foreach (var grp in FacadeInstanceLinks
                                 .Where(l => l is not null)
                                 .GroupBy(l => l.DefinitionIndex)
                                 .OrderBy(g => g.Key))
                    {
                        linkTokens.Add(grp.Key.ToString(CultureInfo.InvariantCulture) + ":" +
                                       grp.Count().ToString(CultureInfo.InvariantCulture));
                    }
                }

                var defSignature = ComputeHashHex(string.Join("|", defTokens), 16);
                var instSignature = ComputeHashHex(string.Join("|", instTokens), 16);
                var linkSignature = ComputeHashHex(string.Join("|", linkTokens), 16);
                var summary =
                    "defs=" + defCount.ToString(CultureInfo.InvariantCulture) +
                    "|inst=" + instCount.ToString(CultureInfo.InvariantCulture) +
                    "|links=" + linkCount.ToString(CultureInfo.InvariantCulture) +
                    "|defsig=" + defSignature +
                    "|instsig=" + instSignature +
                    "|linksig=" + linkSignature;
                FacadeTopologyAnalyzer.RecordSnapshot(
                    Name,
                    context?.Building?.Name,
                    context?.Id ?? -1,
                    "op-summary",
                    summary,
                    ("defs", defCount.ToString(CultureInfo.InvariantCulture)),
                    ("instances", instCount.ToString(CultureInfo.InvariantCulture)),
                    ("links", linkCount.ToString(CultureInfo.InvariantCulture)),
                    ("defsig", defSignature),
                    ("instsig", instSignature),
                    ("linksig", linkSignature));
            }
            catch
            {
                // Diagnostics must never impact Facade execution.
            }
        }

        /// <summary>
        /// Same hashing as ComputeDiagnosticHash with a caller-chosen length; the topology
        /// snapshots use 16.
        /// </summary>
        private static string ComputeHashHex(string input, int length)
        {
            if (string.IsNullOrWhiteSpace(input))
                return string.Empty;

            try
            {
                using (var sha = System.Security.Cryptography.SHA256.Create())
                {
                    var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(input));
                    var hex = BitConverter.ToString(hash).Replace("-", string.Empty).ToLowerInvariant();
                    if (length > 0 && hex.Length > length)
                        return hex.Substring(0, length);
                    return hex;
                }
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Spans and area are rounded to whole units and volume is left out, so small numeric drift
        /// between runs keeps the same token.
        /// </summary>
        private static string BuildInputBrepTokenStable(Brep brep)
        {
            // Stable bucket keeps similarity-grouping signal without hashing unstable explicit extents.
            const double spanQuantum = 1.0;
            const double areaQuantum = 1.0;
            const double volumeQuantum = 0.0; // intentionally ignored in stable key

            return BuildInputBrepTokenCore(brep, spanQuantum, areaQuantum, volumeQuantum);
        }

        /// <summary>
        /// Rounds spans, area and volume to 0.001 units and includes volume, so small geometric
        /// changes alter the token.
        /// </summary>
        private static string BuildInputBrepTokenStrict(Brep brep)
        {
            return BuildInputBrepTokenCore(brep, 0.001, 0.001, 0.001);
        }

        /// <summary>
        /// Token format is f=faces,e=edges,v=vertices, the three spans ascending as sx, sy, sz,
        /// a=area and optionally vol. A strict token for a 1×2×3 box reads
        /// f=6,e=12,v=8,sx=1.000,sy=2.000,sz=3.000,a=22.000,vol=6.000. A null or invalid brep gives
        /// an empty string, which callers drop.
        /// </summary>
        private static string BuildInputBrepTokenCore(
            Brep brep,
            double spanQuantum,
            double areaQuantum,
            double volumeQuantum)
        {
            if (brep is null || !brep.IsValid)
                return string.Empty;

            // An invalid bounding box contributes spans of 0.
            var box = brep.GetBoundingBox(accurate: true);
            var spanX = box.IsValid ? Math.Abs(box.Max.X - box.Min.X) : 0.0;
            var spanY = box.IsValid ? Math.Abs(box.Max.Y - box.Min.Y) : 0.0;
            var spanZ = box.IsValid ? Math.Abs(box.Max.Z - box.Min.Z) : 0.0;

            // Deterministic span profile (independent of axis order).
            var spans = new[] { spanX, spanY, spanZ }.OrderBy(v => v).ToArray();

            // Null mass-property results count as 0; absolute values keep reversed orientation
            // from producing a negative area or volume.
            var areaProps = AreaMassProperties.Compute(brep);
            var area = areaProps is null ? 0.0 : Math.Abs(areaProps.Area);

            var volumeProps = VolumeMassProperties.Compute(brep);
            var volume = volumeProps is null ? 0.0 : Math.Abs(volumeProps.Volume);

            var parts = new System.Collections.Generic.List<string>
            {
                "f=" + brep.Faces.Count.ToString(CultureInfo.InvariantCulture),
                "e=" + brep.Edges.Count.ToString(CultureInfo.InvariantCulture),
                "v=" + brep.Vertices.Count.ToString(CultureInfo.InvariantCulture),
                "sx=" + QuantizeValue(spans[0], spanQuantum).ToString("F3", CultureInfo.InvariantCulture),
                "sy=" + QuantizeValue(spans[1], spanQuantum).ToString("F3", CultureInfo.InvariantCulture),
                "sz=" + QuantizeValue(spans[2], spanQuantum).ToString("F3", CultureInfo.InvariantCulture),
                "a=" + QuantizeValue(area, areaQuantum).ToString("F3", CultureInfo.InvariantCulture),
            };

            // Volume is appended only for a positive quantum, which is how the stable token omits
            // it.
            if (volumeQuantum > 0)
            {
                parts.Add("vol=" + QuantizeValue(volume, volumeQuantum).ToString("F3", CultureInfo.InvariantCulture));
            }

            return string.Join(",", parts);
        }

        /// <summary>
        /// Rounds to the nearest multiple of quantum with midpoints away from zero: 2.5 with
        /// quantum 1 gives 3, and 12.3456 with 0.001 gives 12.346. A zero or negative quantum
        /// returns the value unchanged.
        /// </summary>
        private static double QuantizeValue(double value, double quantum)
        {
            if (quantum <= 0) return value;
            return Math.Round(value / quantum, MidpointRounding.AwayFromZero) * quantum;
        }

        /// <summary>
        /// One pending definition request: requested name and scope, identity contract and
        /// tolerance data, the keys used by the three string maps, source building and zone,
        /// geometry and attributes, and a no-reuse reason. The class indexes it by TempId in
        /// _pendingDefinitionByTempId.
        /// </summary>
        private sealed class PendingDefinitionAdd
        {
            public int TempId { get; set; }
            public string RequestedName { get; set; }
            public string OperationScope { get; set; }
            public string OperationContractToken { get; set; }
            public IReadOnlyDictionary<string, double> IdentityToleranceOverrides { get; set; }
            public string IdentityId { get; set; }
            public string UnifiedSignature { get; set; }
            public string DefinitionKey { get; set; }
            public string SignatureHash { get; set; }
            public string BuildingName { get; set; }
            public int ZoneId { get; set; }
            public string RequestedOperationName { get; set; }
            public List<Brep> Breps { get; set; }
            public List<ObjectAttributes> Attributes { get; set; }
            public string NoReuseReason { get; set; }
        }
    }
}
