/*
 * Turns each floor solid into a ring of vertical facade panels whose joints advance around the
 * floor outline by a fixed arc length per floor. Execute gives every input brep a floor index by
 * grouping on bottom Z. For each brep, ProcessInputBrep takes the lowest face's outer loop,
 * flattens it onto a horizontal plane and offsets it (BuildBottomEdge). It then aligns the seam to
 * one plan anchor shared by all floors and advances it by Shift times the floor index. The curve
 * is cut into Width-long pieces (GetOrBuildSegments), split at kinks, and each piece is extruded
 * to the floor height and emitted as a block instance keyed by a quantized shape signature. Two
 * per-run caches keyed on geometry moved to WorldXY let floors with matching outlines reuse offset
 * curves and division pieces, and one FloorProgress object carries the seam anchor across all
 * floors in input order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using GarriZo.Core.Validation;
using GarriZo.Facade.Operation_Interfaces;
using GarriZo.Facade.Telemetry;
using GarriZo.Parameter_Interfaces;
using Rhino.Geometry;
using Rhino.Runtime;

namespace GarriZo.Facade.Operations
{
    /// <summary>
    /// Also exposes a per-run profile summary through IFacadeProfileDetailProvider, which Execute
    /// fills and ConsumeProfileDetail hands out once.
    /// </summary>
    public class OffsetGridCumulativeShiftOperation : OffsetDivisionBaseOperation, IFacadeProfileDetailProvider
    {
        /// <summary>
        /// Holds one division result in WorldXY coordinates, so a floor with the same outline key
        /// at any height can move the pieces onto its own plane.
        /// </summary>
        private sealed class CachedSegmentData
        {
            public List<double> DivisionParams { get; set; } = new List<double>();
            public List<Curve> PanelSegmentsLocal { get; set; } = new List<Curve>();

            public CachedSegmentData()
            {
            }
        }

        /// <summary>
        /// Counters and millisecond totals for a single Execute call; they are written only into
        /// the debug log line and the profile detail string.
        /// </summary>
        private sealed class ExecutionMetrics
        {
            public long FaceScanMs;
            public long JoinProjectOffsetMs;
            public long SeamShiftMs;
            public long CacheHitMs;
            public long CacheMissMs;
            public long UniqueCheckMs;
            public long AddUniqueMs;
            public long AddExistingMs;
            public int OffsetCurveCacheHits;
            public int OffsetCurveCacheMisses;
            public int CacheHits;
            public int CacheMisses;
            public int TotalSegments;
            public int UniqueBlocksCreated;
            public int FailureCount;
        }
        /// <summary>
        /// Shared by every input brep in one run. HighestZ starts at 0, and GlobalSeamAnchorXY
        /// stays Unset until the first closed bottom edge is processed.
        /// </summary>
        private sealed class FloorProgress
        {
            public double HighestZ;
            public Point3d LastSeam = Point3d.Unset;
            public Point3d GlobalSeamAnchorXY = Point3d.Unset;
        }

        /// <summary>
        /// Only the absolute value is used as the offset distance; BuildBottomEdge picks the side.
        /// Default 1000, range 0 to 5000.
        /// </summary>
        private DoubleParameter _offset { get; set; }
        private string _lastProfileDetail;

        /// <summary>
        /// Arc length of each panel piece along the offset edge; TrimClosedCurveByLength returns
        /// nothing when it is zero.
        /// </summary>
        private DoubleParameter _width { get; set; }
        /// <summary>
        /// Arc length the seam, and with it every panel joint, advances per floor index. Negative
        /// values move it backwards around the loop.
        /// </summary>
        private DoubleParameter _shift { get; set; }

        public override string Name => "OffsetGridCumulativeShiftOperation";
        public override string Description => "Create offset panel grids with a cumulative floor-to-floor shift.";

        /// <summary>
        /// Execute reads the floor plate operation's block definitions by input index to build
        /// source tokens, and falls back to an index token when the dependency or entry is absent.
        /// </summary>
        public static Type[] RequiredDependencies()
        {
            return new Type[] { typeof(CreateFloorPlateBlockOperation) };
        }

        public override IEnumerable<object> UniquenessKeys => Array.Empty<object>();

        public OffsetGridCumulativeShiftOperation()
            : base()
        {
        }

        /// <summary>
        /// Only this constructor creates the three parameters and sets ParentOperation, both of
        /// which Execute and GetParameters read.
        /// </summary>
        public OffsetGridCumulativeShiftOperation(FacadeCompositeOperation parentOperation, LayerUtils layerUtils) : base()
        {
            LayerUtils = layerUtils;
            _offset = new DoubleParameter(
                name: "Offset",
                label: "Offset",
                description: "The offset distance from the edge of the input brep to the inside of the offset geometry.",
                parent: this,
                defaultValue: 1000,
                min: 0,
                max: 5000
            );
            _width = new DoubleParameter("Width", "Width", "The desired panel width.", this, 1000, 0, 5000);
            _shift = new DoubleParameter("Shift", "Shift", "The distance to shift the grid by each floor.", this, 0, -5000, 5000);

            ParentOperation = parentOperation;
        }

        public override List<IUIParameter> GetParameters()
        {
            return new List<IUIParameter> { _offset, _width, _shift };
        }

        /// <summary>
        /// Empties the collections that ProcessInputBrep and EmitPanelsFromSegments append to, so a
        /// rerun does not stack results on earlier ones.
        /// </summary>
        protected override void ResetData()
        {
            _panelBreps.Clear();
            Floors.Clear();
            DivisionParameters.Clear();
            DivisionCurves.Clear();
            FloorHeights.Clear();
        }

        protected override int CheckUniqueness(object candidateKey, double tolerance)
        {
            if (candidateKey is not (double height, double y1, double y2, double x, double z))
                return -1;
            return -1;
        }

        /// <summary>
        /// Hands out the summary from the last Execute and clears it, so a second call returns null
        /// until Execute runs again.
        /// </summary>
        public string ConsumeProfileDetail()
        {
            var result = _lastProfileDetail;
            _lastProfileDetail = null;
            return result;
        }

        /// <summary>
        /// Builds a string key for a division result. A copy of the edge is moved to WorldXY so
        /// identical outlines on different floors match. The key uses width, tolerance, length,
        /// start point, start tangent, bounding box and segment count, rounded to 2 or 3 decimals.
        /// Because the start point is part of the key, a seam moved by the floor shift gives a
        /// different key. Returns null for a null or unduplicable curve, and the caller then skips
        /// caching.
        /// </summary>
        private static string BuildSegmentCacheKey(Curve bottomEdge, Plane projectionPlane, double width, double tolerance)
        {
            if (bottomEdge == null)
                return null;
            var projected = bottomEdge.DuplicateCurve();
            if (projected == null)
                return null;
            // The projection plane is WorldXY raised to the floor height, so this transform only
            // moves the copy down in Z.
            projected.Transform(Transform.PlaneToPlane(projectionPlane, Plane.WorldXY));
            var bbox = projected.GetBoundingBox(true);
            var len = projected.GetLength();
            var segmentCount = projected.DuplicateSegments()?.Length ?? 0;
            var startPt = projected.PointAtStart;
            var startTan = projected.TangentAtStart;
            startTan.Unitize();
            return string.Join("|",
                Math.Round(width, 3).ToString("F3"),
                Math.Round(tolerance, 6).ToString("F6"),
                Math.Round(len, 2).ToString("F2"),
                Math.Round(startPt.X, 2).ToString("F2"),
                Math.Round(startPt.Y, 2).ToString("F2"),
                Math.Round(startTan.X, 3).ToString("F3"),
                Math.Round(startTan.Y, 3).ToString("F3"),
                Math.Round(bbox.Min.X, 2).ToString("F2"),
                Math.Round(bbox.Min.Y, 2).ToString("F2"),
                Math.Round(bbox.Max.X, 2).ToString("F2"),
                Math.Round(bbox.Max.Y, 2).ToString("F2"),
                segmentCount.ToString());
        }

        /// <summary>
        /// Builds the key for an offset result from the unoffset outline. A closed outline is first
        /// re-seamed to the stable seam, so where the loop happens to start does not change the
        /// key. Area, orientation and start direction separate outlines that share length and
        /// bounding box. Returns null for a null or unduplicable curve.
        /// </summary>
        private static string BuildOffsetCurveCacheKey(Curve sourceCurve, Plane projectionPlane, double offset, double tolerance)
        {
            if (sourceCurve == null)
                return null;
            var projected = sourceCurve.DuplicateCurve();
            if (projected == null)
                return null;
            projected.Transform(Transform.PlaneToPlane(projectionPlane, Plane.WorldXY));

            if (projected.IsClosed
                && FacadeBlockEmissionService.TryGetStableClosedCurveSeamParameter(projected, out var seamT))
            {
                projected.ChangeClosedCurveSeam(seamT);
            }

            var areaProps = AreaMassProperties.Compute(projected);
            // A failed area computation counts as area 0 rather than stopping key building.
            var area = areaProps == null ? 0.0 : Math.Abs(areaProps.Area);
            var length = projected.GetLength();
            var segmentCount = projected.DuplicateSegments()?.Length ?? 0;
            var bbox = projected.GetBoundingBox(true);
            // Orientation stays 0 for open curves, so they never share a key with a closed curve
            // that has a real orientation.
            var orientation = projected.IsClosed ? (int)projected.ClosedCurveOrientation(Plane.WorldXY) : 0;

            var startTangent = projected.TangentAtStart;
            // Z is dropped so the angle is the plan direction from Atan2, in the range -π to π. A
            // zero or invalid tangent gives 0.
            startTangent.Z = 0.0;
            var startAngle = startTangent.IsValid && !startTangent.IsZero
                ? Math.Atan2(startTangent.Y, startTangent.X)
                : 0.0;

            return string.Join("|",
                Math.Round(offset, 3).ToString("F3"),
                Math.Round(tolerance, 6).ToString("F6"),
                Math.Round(length, 2).ToString("F2"),
                Math.Round(area, 2).ToString("F2"),
                Math.Round(bbox.Min.X, 2).ToString("F2"),
                Math.Round(bbox.Min.Y, 2).ToString("F2"),
                Math.Round(bbox.Max.X, 2).ToString("F2"),
                Math.Round(bbox.Max.Y, 2).ToString("F2"),
                segmentCount.ToString(),
                orientation.ToString(CultureInfo.InvariantCulture),
                Math.Round(startAngle, 3).ToString("F3", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Cuts a closed curve into pieces of segmentLength measured from its start point, so the
        /// seam decides where every joint falls. Example: length 10500 and width 1000 give points
        /// at 0 through 10000, eleven points, then ten 1000 pieces and a closing 500 piece. An open
        /// or invalid curve, or a width of 0 or less, returns an empty list. So does a curve no
        /// longer than one width, because it yields only one point.
        /// </summary>
        public static List<Curve> TrimClosedCurveByLength(Curve curve, double segmentLength)
        {
            var result = new List<Curve>();
            if (curve == null || !curve.IsValid || !curve.IsClosed || segmentLength <= 0)
                return result;

            var divisionPoints = new List<Point3d>();
            var totalLength = curve.GetLength();
            for (var distance = 0.0; distance < totalLength; distance += segmentLength)
            {
                // A distance the curve cannot map to a parameter is skipped, which merges its two
                // neighbouring pieces into one.
                if (!curve.LengthParameter(distance, out var t))
                    continue;
                divisionPoints.Add(curve.PointAt(t));
            }

            // Repeating the first point makes the last piece run from the final division point
            // back to the start, closing the ring.
            if (divisionPoints.Count > 1)
                divisionPoints.Add(divisionPoints[0]);

            for (var i = 0; i < divisionPoints.Count - 1; i++)
            {
                // Parameters are recovered by ClosestPoint rather than kept from LengthParameter.
                // The closing piece ends at the start point, whose parameter is the domain start,
                // so t2 < t1 there.
                if (!curve.ClosestPoint(divisionPoints[i], out var t1) || !curve.ClosestPoint(divisionPoints[i + 1], out var t2))
                    continue;

                // A piece crossing the seam is made from the tail up to T1 plus the head from T0,
                // and the two parts are joined. An empty head part is dropped, leaving only the
                // tail.
                if (t2 < t1)
                {
                    var dom = curve.Domain;
                    var part1 = curve.Trim(new Interval(t1, dom.T1));
                    var part2 = curve.Trim(new Interval(dom.T0, t2));
                    var pieces = new List<Curve>();
                    if (part1 != null && part1.IsValid) pieces.Add(part1);
                    if (part2 != null && part2.IsValid) pieces.Add(part2);
                    var wrapped = Curve.JoinCurves(pieces, FacadeOperation.GetFacadeGeometryTolerance(0.05))
                        ?.FirstOrDefault();
                    if (wrapped != null && wrapped.IsValid)
                        result.Add(wrapped);
                }
                else
                {
                    var trimmed = curve.Trim(new Interval(t1, t2));
                    if (trimmed != null && trimmed.IsValid)
                        result.Add(trimmed);
                }
            }

            return result;
        }

        /// <summary>
        /// Splits each piece at interior C1 kinks, such as polyline corners, so every output piece
        /// is tangent-continuous. Example: a 1000 piece turning a corner at 400 becomes pieces of
        /// 400 and 600. Null, invalid and short pieces are dropped.
        /// </summary>
        private static List<Curve> ExplodeToAtomicSegments(
            IEnumerable<Curve> segments,
            double tolerance)
        {
            var atomic = new List<Curve>();
            if (segments == null)
                return atomic;

            foreach (var segment in segments)
            {
                if (segment == null || !segment.IsValid)
                    continue;

                var domain = segment.Domain;
                List<double> breakParams = new List<double> { domain.T0 };
                var currentParam = domain.T0;

                while (true)
                {
                    // Walks the kinks one at a time from the last one found, and stops when the
                    // curve reports no further discontinuity.
                    if (!segment.GetNextDiscontinuity(Continuity.C1_locus_continuous, currentParam, domain.T1, out var nextParam))
                        break;

                    // Kinks within tolerance of either end are ignored so no near-zero slivers are
                    // produced. The comparison is made in curve parameter units.
                    if (nextParam > domain.T0 + tolerance && nextParam < domain.T1 - tolerance)
                        breakParams.Add(nextParam);

                    currentParam = nextParam;
                    // Stops once the search position is within tolerance of the domain end, so the
                    // loop cannot keep finding the end point.
                    if (domain.T1 - currentParam <= tolerance)
                        break;
                }
                breakParams.Add(domain.T1);

                // Only the two end parameters exist, so the piece has no interior kink and is kept
                // whole unless it is short.
                if (breakParams.Count <= 2)
                {
                    if (!segment.IsShort(tolerance))
                        atomic.Add(segment);
                    continue;
                }

                for (var i = 0; i < breakParams.Count - 1; i++)
                {
                    var t0 = breakParams[i];
                    var t1 = breakParams[i + 1];
                    if (t1 - t0 <= tolerance)
                        continue;
                    var part = segment.Trim(new Interval(t0, t1));
                    if (part != null && part.IsValid && !part.IsShort(tolerance))
                        atomic.Add(part);
                }
            }

            return atomic;
        }

        private static string ResolveRuntimeLogPath()
        {
            try
            {
                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Maps each input index to a floor number, ordered by the bottom of its bounding box. A
        /// new floor starts when an entry's Z differs from the first Z of the current floor by more
        /// than levelTolerance. Example with tolerance 1: Z values 0, 0.5, 3000 and 6000 give
        /// floors 0, 0, 1 and 2. Because entries are compared with the floor's first Z, 0, 0.8 and
        /// 1.6 give 0, 0 and 1. A null brep is placed at Z 0.
        /// </summary>
        private static Dictionary<int, int> BuildFloorIndexMap(
            IReadOnlyList<Brep> breps,
            double levelTolerance)
        {
            var result = new Dictionary<int, int>();
            if (breps == null || breps.Count == 0)
                return result;

            var entries = new List<(int Index, double Z)>(breps.Count);
            for (var i = 0; i < breps.Count; i++)
            {
                var brep = breps[i];
                var z = brep == null ? 0.0 : brep.GetBoundingBox(true).Min.Z;
                entries.Add((i, z));
            }

            entries.Sort((a, b) => a.Z.CompareTo(b.Z));

            var floor = -1;
            var currentZ = double.NaN;
            for (var i = 0; i < entries.Count; i++)
            {
                var entry = entries[i];
                if (i == 0 || Math.Abs(entry.Z - currentZ) > levelTolerance)
                {
                    floor++;
                    currentZ = entry.Z;
                }

                result[entry.Index] = floor;
            }

            return result;
        }

        /// <summary>
        /// Runs the whole pipeline for one zone. Both caches, the metrics and the seam progress are
        /// created here, so nothing carries over between runs.
        /// </summary>
        protected override void Execute(FacadeZone context)
        {
            var floorPlateDependency = GetDependency<CreateFloorPlateBlockOperation>();
            var segmentCache = new Dictionary<string, CachedSegmentData>(StringComparer.Ordinal);
            var offsetCurveCache = new Dictionary<string, Curve>(StringComparer.Ordinal);
            var emitter = new FacadeBlockEmissionService(this, context);
            var metrics = new ExecutionMetrics();
            var globalProgress = new FloorProgress();
            // Cleared at the start so a run that fails part way does not leave the previous run's
            // summary for ConsumeProfileDetail.
            _lastProfileDetail = null;
            var runtimeLogPath = ResolveRuntimeLogPath();
            // A non-empty report path environment variable switches on a debug log file in the
            // same folder. Any path error leaves logging off.
            var isE2E = !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("GARRIZO_E2E_REPORT_PATH"));
            string detailDebugPath = null;
            if (isE2E)
            {
                try
                {
                    var e2ePath = Environment.GetEnvironmentVariable("GARRIZO_E2E_REPORT_PATH");
                    var dir = System.IO.Path.GetDirectoryName(e2ePath);
                    if (!string.IsNullOrWhiteSpace(dir))
                        detailDebugPath = System.IO.Path.Combine(dir, "offset-grid-cumulative-shift-debug.log");
                }
                catch
                {
                }
            }

            var tolerance = FacadeOperation.GetFacadeGeometryTolerance(0.05);
            // Floor grouping tolerance is 1 mm in the active document's units.
            var floorLevelTolerance = DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits(1.0);
            var floorIndexByInput = BuildFloorIndexMap(ParentOperation.InputBreps, floorLevelTolerance);
            // TopFloor starts as the highest grouped floor index; ProcessInputBrep may overwrite
            // it.
            TopFloor = floorIndexByInput.Count == 0 ? 0 : floorIndexByInput.Values.Max();
            // Breps are processed in input order, not floor order. The first brep with a closed
            // bottom edge sets the seam anchor for every floor after it.
            for (var i = 0; i < ParentOperation.InputBreps.Count; i++)
            {
                // An index missing from the map is treated as floor 0, which receives no shift.
                var floorIndex = floorIndexByInput.TryGetValue(i, out var mappedFloor) ? mappedFloor : 0;
                var sourceIdentity = $"srcidx:{i}";
                if (floorPlateDependency != null && i >= 0 && i < floorPlateDependency.FacadeBlockDefinitions.Count)
                {
                    sourceIdentity = FacadeParentIdentity.BuildSourceToken(
                        floorPlateDependency.FacadeBlockDefinitions[i]?.DefinitionKey,
                        "srcdef:",
                        "srcidx:",
                        i);
                }
                ProcessInputBrep(
                    i,
                    floorIndex,
                    sourceIdentity,
                    ParentOperation.InputBreps[i],
                    segmentCache,
                    offsetCurveCache,
                    emitter,
                    tolerance,
                    metrics,
                    globalProgress,
                    runtimeLogPath);
            }

            // The debug line is always built but is written only in E2E mode with a resolvable
            // folder. Write errors are swallowed.
            var debug = string.Format(
                "[GarriZo][Facade][OffsetGridCumulativeShift][Profile] faces={0} uniqueBlocks={1} uniqueBlocksCreated={2} totalSegments={3} offsetCurveCacheHits={4} offsetCurveCacheMisses={5} cacheHits={6} cacheMisses={7} faceScanMs={8} joinProjectOffsetMs={9} seamShiftMs={10} cacheHitMs={11} cacheMissMs={12} uniqueCheckMs={13} addUniqueMs={14} addExistingMs={15}",
                ParentOperation.InputBreps.Count,
                0,
                metrics.UniqueBlocksCreated,
                metrics.TotalSegments,
                metrics.OffsetCurveCacheHits,
                metrics.OffsetCurveCacheMisses,
                metrics.CacheHits,
                metrics.CacheMisses,
                metrics.FaceScanMs,
                metrics.JoinProjectOffsetMs,
                metrics.SeamShiftMs,
                metrics.CacheHitMs,
                metrics.CacheMissMs,
                metrics.UniqueCheckMs,
                metrics.AddUniqueMs,
                metrics.AddExistingMs);

            if (isE2E && !string.IsNullOrWhiteSpace(detailDebugPath))
            {
                try
                {
                    ReleaseLog.AppendAllText(detailDebugPath, string.Format(CultureInfo.InvariantCulture, "{0:O} {1}{2}", DateTime.Now, debug, Environment.NewLine));
                }
                catch
                {
                }
            }

            // Summary for ConsumeProfileDetail. Counts come from the base collections filled
            // during this run, and the normalization counters are always 0 here.
            _lastProfileDetail = $"[GarriZo][Facade][ProfileDetail] zone={context?.Name ?? "unknown"} op={Name} "
                + $"source_count={ParentOperation.InputBreps.Count} instance_count={FacadeBlockInstances.Count} unique_definition_count={FacadeBlockDefinitions.Count} "
                + $"cache_hits={metrics.CacheHits} cache_misses={metrics.CacheMisses} normalization_hits=0 normalization_misses=0 dependency_stream_count={DivisionCurves.Count} "
                + $"faces={ParentOperation.InputBreps.Count} uniqueBlocks={0} uniqueBlocksCreated={metrics.UniqueBlocksCreated} totalSegments={metrics.TotalSegments} offsetCurveCacheHits={metrics.OffsetCurveCacheHits} offsetCurveCacheMisses={metrics.OffsetCurveCacheMisses} cacheHits={metrics.CacheHits} cacheMisses={metrics.CacheMisses} "
                + $"faceScanMs={metrics.FaceScanMs} joinProjectOffsetMs={metrics.JoinProjectOffsetMs} seamShiftMs={metrics.SeamShiftMs} cacheHitMs={metrics.CacheHitMs} cacheMissMs={metrics.CacheMissMs} uniqueCheckMs={metrics.UniqueCheckMs} addUniqueMs={metrics.AddUniqueMs} addExistingMs={metrics.AddExistingMs}";

            // When inputs exist but no block definition was produced, a failure is reported with
            // the failure count and a preview of up to 6 recoverable issues. The method then
            // returns without clearing the issue flag.
            if (ParentOperation?.InputBreps?.Count > 0 && FacadeBlockDefinitions.Count == 0)
            {
                ReportIssue(
                    RebuildErrorCode.OperationFailed,
                    "Offset grid cumulative: no geometry generated.",
                    $"inputs={ParentOperation.InputBreps.Count}, failures={metrics.FailureCount}, " +
                    $"recoverableCount={RecoverableIssues.Count}, recoverable={BuildRecoverableIssuePreview(6)}");
                return;
            }
            SetHasIssue(false);
        }

        /// <summary>
        /// Returns the flattened outline offset by the Offset magnitude, using the offset cache
        /// when the key matches. On a cache hit, the stored WorldXY curve is copied and raised to
        /// this floor's plane. Its seam is the stable seam from caching time, and ProcessInputBrep
        /// re-seams it afterwards.
        /// </summary>
        private Curve BuildBottomEdge(int inputIndex, int floorIndex, Curve joined, Plane projectionPlane, Dictionary<string, Curve> offsetCurveCache, double tolerance, ExecutionMetrics metrics)
        {
            Curve bottomEdge = null;
            var offsetCacheKey = BuildOffsetCurveCacheKey(joined, projectionPlane, _offset.Value, tolerance);
            if (!string.IsNullOrWhiteSpace(offsetCacheKey) && offsetCurveCache.TryGetValue(offsetCacheKey, out var cachedOffset))
            {
                bottomEdge = cachedOffset?.DuplicateCurve();
                if (bottomEdge != null)
                {
                    bottomEdge.Transform(Transform.PlaneToPlane(Plane.WorldXY, projectionPlane));
                    metrics.OffsetCurveCacheHits++;
                }
            }
            else
            {
                // Both offset sides are computed so the other one is ready if the first is missing
                // or points the wrong way.
                var signedOffsetMagnitude = Math.Abs(_offset.Value);
                var negative = OffsetDirectionSelectionHelpers.JoinFirstValidOffset(
                    joined,
                    projectionPlane,
                    -signedOffsetMagnitude,
                    tolerance,
                    CurveOffsetCornerStyle.Sharp);

                var positive = OffsetDirectionSelectionHelpers.JoinFirstValidOffset(
                    joined,
                    projectionPlane,
                    signedOffsetMagnitude,
                    tolerance,
                    CurveOffsetCornerStyle.Sharp);

                // The positive side is tried first. If it fails, the negative side is used and the
                // recorded sign flips to match.
                var preferPositive = true;
                var selected = preferPositive ? positive : negative;
                var selectedSignedOffset = preferPositive ? signedOffsetMagnitude : -signedOffsetMagnitude;

                if (selected == null)
                {
                    selected = preferPositive ? negative : positive;
                    selectedSignedOffset = -selectedSignedOffset;
                }

                // The direction check runs only for a closed outline and a non-zero offset, where
                // inside and outside are defined.
                if (selected != null && joined != null && joined.IsClosed && signedOffsetMagnitude > tolerance)
                {
                    var selectedStats = OffsetDirectionSelectionHelpers.GetContainmentStats(selected, joined, projectionPlane, tolerance);
                    FacadePipelineTrace.Log("offset_grid_cumulative_direction_probe",
                        ("input", inputIndex),
                        ("floor", floorIndex),
                        ("selectedSign", Math.Sign(selectedSignedOffset)),
                        ("inside", selectedStats.InsideCount),
                        ("outside", selectedStats.OutsideCount),
                        ("coincident", selectedStats.CoincidentCount),
                        ("unknown", selectedStats.UnknownCount));

                    // When the chosen offset looks inward, the other side replaces it only if its
                    // outside count is at least its inside count. Example: 2 outside and 2 inside
                    // counts as outward, so ties switch.
                    if (OffsetDirectionSelectionHelpers.LooksInward(selectedStats))
                    {
                        var selectedIsPositive = Math.Sign(selectedSignedOffset) >= 0;
                        var alternate = selectedIsPositive ? negative : positive;
                        if (alternate != null && alternate.IsValid)
                        {
                            var altStats = OffsetDirectionSelectionHelpers.GetContainmentStats(alternate, joined, projectionPlane, tolerance);
                            var altLooksOutward = altStats.OutsideCount >= altStats.InsideCount;
                            FacadePipelineTrace.Log("offset_grid_cumulative_direction_alternate_probe",
                                ("input", inputIndex),
                                ("floor", floorIndex),
                                ("altInside", altStats.InsideCount),
                                ("altOutside", altStats.OutsideCount),
                                ("altCoincident", altStats.CoincidentCount),
                                ("altUnknown", altStats.UnknownCount),
                                ("altLooksOutward", altLooksOutward ? 1 : 0));

                            if (altLooksOutward)
                            {
                                selected = alternate;
                                selectedSignedOffset = -selectedSignedOffset;
                                FacadePipelineTrace.Log("offset_grid_cumulative_direction_corrected",
                                    ("input", inputIndex),
                                    ("floor", floorIndex),
                                    ("newSign", Math.Sign(selectedSignedOffset)),
                                    ("reason", "selected_candidate_looked_inward"));
                            }
                        }
                    }
                }
                // Simplification merges and cleans segments within the geometry and angle
                // tolerances. If it returns null, the unsimplified offset is kept.
                bottomEdge = selected
                    ?.Simplify(CurveSimplifyOptions.All, tolerance, FacadeOperation.GetFacadeAngleToleranceRadians());
                if (bottomEdge == null)
                    bottomEdge = selected;

                // The cache stores a WorldXY copy re-seamed to the stable seam, matching how
                // BuildOffsetCurveCacheKey normalises its input.
                if (bottomEdge != null && !string.IsNullOrWhiteSpace(offsetCacheKey))
                {
                    var cachedOffsetCopy = bottomEdge.DuplicateCurve();
                    if (cachedOffsetCopy != null)
                    {
                        cachedOffsetCopy.Transform(Transform.PlaneToPlane(projectionPlane, Plane.WorldXY));
                        if (cachedOffsetCopy.IsClosed
                            && FacadeBlockEmissionService.TryGetStableClosedCurveSeamParameter(cachedOffsetCopy, out var seamT))
                        {
                            cachedOffsetCopy.ChangeClosedCurveSeam(seamT);
                        }
                        offsetCurveCache[offsetCacheKey] = cachedOffsetCopy;
                    }
                }

                // The miss is counted even when neither offset side worked; nothing is cached in
                // that case.
                metrics.OffsetCurveCacheMisses++;
            }

            return bottomEdge;
        }

        /// <summary>
        /// Returns the Width-length pieces of the bottom edge for this floor's plane. On a cache
        /// hit, copies of the stored WorldXY pieces are moved onto projectionPlane, along with the
        /// stored parameters. On a miss, the pieces are built, their start parameters are sorted
        /// and de-duplicated, and WorldXY copies are cached. The freshly trimmed curves themselves
        /// are returned.
        /// </summary>
        private List<Curve> GetOrBuildSegments(Curve bottomEdge, Plane projectionPlane, Dictionary<string, CachedSegmentData> segmentCache, double tolerance, ExecutionMetrics metrics, out List<double> dedupParams)
        {
            dedupParams = new List<double>();
            var cacheKey = BuildSegmentCacheKey(bottomEdge, projectionPlane, _width.Value, tolerance);
            if (!string.IsNullOrWhiteSpace(cacheKey) && segmentCache.TryGetValue(cacheKey, out var cached))
            {
                var cacheSw = System.Diagnostics.Stopwatch.StartNew();
                dedupParams = new List<double>(cached.DivisionParams);
                var localSegments = new List<Curve>(cached.PanelSegmentsLocal.Count);
                for (var i = 0; i < cached.PanelSegmentsLocal.Count; i++)
                {
                    var localSegment = cached.PanelSegmentsLocal[i]?.DuplicateCurve();
                    if (localSegment == null)
                        continue;
                    localSegment.Transform(Transform.PlaneToPlane(Plane.WorldXY, projectionPlane));
                    localSegments.Add(localSegment);
                }
                cacheSw.Stop();
                metrics.CacheHitMs += cacheSw.ElapsedMilliseconds;
                metrics.CacheHits++;
                return localSegments;
            }

            var cacheMissSw = System.Diagnostics.Stopwatch.StartNew();
            var trimmedSegments = TrimClosedCurveByLength(bottomEdge, _width.Value);
            var parameters = new List<double>();
            foreach (var segment in trimmedSegments)
            {
                bottomEdge.ClosestPoint(segment.PointAtStart, out var paramAtStart);
                parameters.Add(paramAtStart);
            }

            parameters.Sort();
            for (var i = 0; i < parameters.Count; i++)
            {
                // Parameters within 1e-9 of the previous kept value count as duplicates; the input
                // is sorted, so only neighbours need comparing.
                if (dedupParams.Count == 0 || Math.Abs(parameters[i] - dedupParams[dedupParams.Count - 1]) > 1e-9)
                    dedupParams.Add(parameters[i]);
            }

            if (!string.IsNullOrWhiteSpace(cacheKey))
            {
                var cachedSegmentData = new CachedSegmentData
                {
                    DivisionParams = new List<double>(dedupParams),
                    PanelSegmentsLocal = trimmedSegments
                        .Where(s => s != null)
                        .Select(s =>
                        {
                            var local = s.DuplicateCurve();
                            if (local == null)
                                return null;
                            local.Transform(Transform.PlaneToPlane(projectionPlane, Plane.WorldXY));
                            return local;
                        })
                        .Where(s => s != null)
                        .ToList()
                };
                segmentCache[cacheKey] = cachedSegmentData;
            }
            cacheMissSw.Stop();
            metrics.CacheMissMs += cacheMissSw.ElapsedMilliseconds;
            metrics.CacheMisses++;

            return trimmedSegments;
        }

        /// <summary>
        /// Processes one floor solid. It finds the bottom outline, offsets it, aligns and shifts
        /// the seam, divides it and emits panels. Each failure before the offset edge exists
        /// reports a recoverable issue, counts a failure and returns with nothing added for this
        /// brep.
        /// </summary>
        private void ProcessInputBrep(
            int i,
            int floorIndex,
            string sourceIdentitySeed,
            Brep brep,
            Dictionary<string, CachedSegmentData> segmentCache,
            Dictionary<string, Curve> offsetCurveCache,
            FacadeBlockEmissionService emitter,
            double tolerance,
            ExecutionMetrics metrics,
            FloorProgress progress,
            string runtimeLogPath)
        {
            // Find face with lowest average Z
            BrepFace bottomFace = null;
            var lowestZ = double.MaxValue;

            var faceScanTimer = System.Diagnostics.Stopwatch.StartNew();
            // Each face is duplicated trimmed, so its bounding box follows the trimmed shape.
            // Faces whose centre Z ties the current lowest keep the earlier face.
            foreach (var face in brep.Faces)
            {
                var bbox = face.DuplicateFace(true).GetBoundingBox(true);
                var center = bbox.Center;
                if (center.Z < lowestZ)
                {
                    center = bbox.Center;
                    lowestZ = center.Z;
                    bottomFace = face;
                }
            }
            faceScanTimer.Stop();
            metrics.FaceScanMs += faceScanTimer.ElapsedMilliseconds;

            if (bottomFace == null)
            {
                ReportRecoverableIssue(
                    RebuildErrorCode.OperationFailed,
                    "Offset grid cumulative: no valid face found for extrusion.",
                    "");
                metrics.FailureCount++;
                return;
            }

            // Only outer loops are used, so holes in the bottom face do not affect the panel ring.
            // Their curves are exploded to single segments before joining.
            var edgeList = bottomFace.Loops
                .Where(l => l.LoopType == BrepLoopType.Outer)
                .SelectMany(l => l.To3dCurve().DuplicateSegments()).ToList();
            if (edgeList.Count == 0)
            {
                ReportRecoverableIssue(
                    RebuildErrorCode.OperationFailed,
                    "Offset grid cumulative: failed to extract outer loop curves.",
                    "");
                metrics.FailureCount++;
                return;
            }

            // If the edges join into more than one curve, only the first is kept.
            var joined = Curve.JoinCurves(edgeList, tolerance).FirstOrDefault();
            if (joined == null)
            {
                ReportRecoverableIssue(
                    RebuildErrorCode.OperationFailed,
                    "Offset grid cumulative: failed to join curves.",
                    "");
                metrics.FailureCount++;
                return;
            }

            // Flattening onto a horizontal plane at the bottom face's centre height keeps later
            // offsets and the seam work two-dimensional, even for a sloped bottom face.
            var projectionPlane = new Plane(new Point3d(0, 0, lowestZ), Vector3d.ZAxis);
            joined = Curve.ProjectToPlane(joined, projectionPlane);

            var offsetSw = System.Diagnostics.Stopwatch.StartNew();
            var bottomEdge = BuildBottomEdge(i, floorIndex, joined, projectionPlane, offsetCurveCache, tolerance, metrics);

            offsetSw.Stop();
            metrics.JoinProjectOffsetMs += offsetSw.ElapsedMilliseconds;
            if (bottomEdge == null)
            {
                ReportRecoverableIssue(
                    RebuildErrorCode.OperationFailed,
                    "Offset grid cumulative: failed to build offset bottom edge.",
                    "");
                metrics.FailureCount++;
                return;
            }

            var sourceBrepBBox = brep.GetBoundingBox(true);
            // The full Z extent of the brep becomes the extrusion height of every panel on this
            // floor. Example: a brep from Z 0 to 3000 gives 3000-tall panels.
            var floorHeight = sourceBrepBBox.Max.Z - sourceBrepBBox.Min.Z;
            FloorHeights.Add(floorHeight);

            // HighestZ starts at 0, so a brep with its bottom at or below 0 never updates TopFloor
            // here.
            if (lowestZ > progress.HighestZ)
            {
                progress.HighestZ = lowestZ;
                TopFloor = floorIndex;
            }

            if (bottomEdge.IsClosed)
            {
                var seamTimer = System.Diagnostics.Stopwatch.StartNew();
                // First geometry sets the global seam (StartPoint)
                if (progress.GlobalSeamAnchorXY == Point3d.Unset)
                {
                    if (FacadeBlockEmissionService.TryGetStableClosedCurveSeamParameter(bottomEdge, out var seamTStable))
                    {
                        bottomEdge.ChangeClosedCurveSeam(seamTStable);
                    }
                    var p = bottomEdge.PointAtStart;
                    progress.GlobalSeamAnchorXY = new Point3d(p.X, p.Y, 0.0);
                }
                else
                {
                    // Re-seam subsequent floors to exactly match the global start point's X and Y,
                    // shifted onto the current floor's plane (Z = lowestZ)
                    var targetOnFloor = new Point3d(progress.GlobalSeamAnchorXY.X, progress.GlobalSeamAnchorXY.Y, lowestZ);
                    // Moving the seam to the closest point to the anchor lines up identical
                    // outlines at the same plan position. If that fails, the stable seam is used
                    // instead.
                    if (bottomEdge.ClosestPoint(targetOnFloor, out var t))
                    {
                        bottomEdge.ChangeClosedCurveSeam(t);
                    }
                    else if (FacadeBlockEmissionService.TryGetStableClosedCurveSeamParameter(bottomEdge, out var seamTFallback))
                    {
                        bottomEdge.ChangeClosedCurveSeam(seamTFallback);
                    }
                }
                seamTimer.Stop();
                metrics.SeamShiftMs += seamTimer.ElapsedMilliseconds;
            }

            // Apply accumulated cumulative shift on the closed seam directly
            var seamShiftSw = System.Diagnostics.Stopwatch.StartNew();
            var seamBefore = bottomEdge.PointAtStart;
            double cumulativeShiftAppliedDetail = 0.0;
            double wrappedShiftDetail = 0.0;
            double seamParamAfterDetail = double.NaN;
            var fullLength = bottomEdge.GetLength();
            if (bottomEdge.IsClosed)
            {
                // The shift grows with the floor number, and negative indices are clamped to 0.
                // Example: Shift 250 on floor 3 gives 750.
                var cumulativeShiftApplied = _shift.Value * Math.Max(0, floorIndex);
                if (fullLength > tolerance)
                {
                    // The modulo keeps the shift within one lap of the loop, and negative results
                    // wrap forward. Example: length 10500 and shift -750 give -750, then 9750.
                    var wrappedShift = cumulativeShiftApplied % fullLength;
                    if (wrappedShift < 0.0)
                        wrappedShift += fullLength;
                    cumulativeShiftAppliedDetail = cumulativeShiftApplied;
                    wrappedShiftDetail = wrappedShift;

                    // The new seam lies that arc length past the aligned seam. Because division
                    // starts at the seam, every panel joint moves by the same amount.
                    if (bottomEdge.LengthParameter(wrappedShift, out var t))
                    {
                        seamParamAfterDetail = t;
                        bottomEdge.ChangeClosedCurveSeam(t);
                    }
                }
            }
            seamShiftSw.Stop();
            metrics.SeamShiftMs += seamShiftSw.ElapsedMilliseconds;
            progress.LastSeam = bottomEdge.PointAtStart;
            var seamAfter = bottomEdge.PointAtStart;
            // One curve is added per brep that got this far, even if no panels are made from it
            // later.
            DivisionCurves.Add(bottomEdge);
            if (!string.IsNullOrWhiteSpace(runtimeLogPath))
            {
                try
                {
                    ReleaseLog.AppendAllText(runtimeLogPath,
                        $"{DateTime.Now:O} [GarriZo][OffsetGridCumulativeShift][Floor] " +
                        $"input={i} floor={floorIndex} lowestZ={lowestZ:F6} height={floorHeight:F6} closed={bottomEdge.IsClosed} edgeLen={fullLength:F6} " +
                        $"shiftStep={_shift.Value:F6} cumulative={cumulativeShiftAppliedDetail:F6} wrapped={wrappedShiftDetail:F6} seamT={seamParamAfterDetail:F9} " +
                        $"seamBefore=({seamBefore.X:F6},{seamBefore.Y:F6},{seamBefore.Z:F6}) seamAfter=({seamAfter.X:F6},{seamAfter.Y:F6},{seamAfter.Z:F6}){Environment.NewLine}");
                }
                catch
                {
                }
            }

            // Proportional Division on the shifted boundary curve
            var segments = ExplodeToAtomicSegments(
                GetOrBuildSegments(bottomEdge, projectionPlane, segmentCache, tolerance, metrics, out var dedupParams),
                tolerance);
            // With no pieces the brep still has its entry in DivisionCurves and FloorHeights but
            // none in DivisionParameters.
            if (segments.Count == 0)
                return;

            // Rebuild metadata against the exploded segments so division params match telemetry/profile counts.
            var explodedParams = new List<double>(segments.Count);
            foreach (var segment in segments)
            {
                if (segment == null)
                    continue;
                if (!bottomEdge.ClosestPoint(segment.PointAtStart, out var paramAtStart))
                    continue;
                explodedParams.Add(paramAtStart);
            }
            explodedParams.Sort();
            var explodedDedupParams = new List<double>(explodedParams.Count);
            for (var k = 0; k < explodedParams.Count; k++)
            {
                if (explodedDedupParams.Count == 0 || Math.Abs(explodedParams[k] - explodedDedupParams[explodedDedupParams.Count - 1]) > 1e-9)
                    explodedDedupParams.Add(explodedParams[k]);
            }

            DivisionParameters.Add(explodedDedupParams);

            metrics.TotalSegments += segments.Count;

            // Extrude local segments and register them directly in the parent operation
            var direction = Vector3d.ZAxis;
            direction.Unitize();
            direction *= floorHeight;
            EmitPanelsFromSegments(segments, floorIndex, emitter, tolerance, floorHeight, direction, metrics);
        }

        /// <summary>
        /// Emits one block instance per piece. The signature is built from quantized length,
        /// start-to-end and start-to-mid tangent angles, height and a shape signature. The builder
        /// lofts the piece against a raised copy and moves the result into the piece's local frame.
        /// localPanelBrep is set only when the builder runs. Floors[k] lists the floor indices that
        /// use definition k, which depends on new definitions receiving consecutive unique indices
        /// in emission order.
        /// </summary>
        private void EmitPanelsFromSegments(List<Curve> atomicSegments, int floorIndex, FacadeBlockEmissionService emitter, double tolerance, double height, Vector3d direction, ExecutionMetrics metrics)
        {
            for (var j = 0; j < atomicSegments.Count; j++)
            {
                var segment = atomicSegments[j];
                var segmentLength = segment.GetLength();
                Brep localPanelBrep = null;
                
                var startPt = segment.PointAtStart;
                var startTan = segment.TangentAtStart;
                var endTan = segment.TangentAtEnd;
                
                // Base angle (angle between start and end)
                double baseAngle = Vector3d.VectorAngle(startTan, endTan, new Plane(startPt, startTan, Vector3d.CrossProduct(startTan, Vector3d.ZAxis)));
                
                // Base plane at start
                var basePlane = new Plane(segment.PointAtStart, startTan, Vector3d.ZAxis);
                
                // Mid-tangent angle relative to the start tangent.
                segment.LengthParameter(segment.GetLength() * 0.5, out var midParam);
                var midTan = segment.TangentAt(midParam);
                double midAngle = Vector3d.VectorAngle(startTan, midTan);

                // Length and height snap to at least 10 mm in document units, or 10 times the
                // tolerance if that is larger. Example in millimetres with tolerance 0.05: the
                // step is 10, so 1004.9 gives 1000 and 1005 gives 1010.
                var segLenStep = Math.Max(DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits(10.0), tolerance * 10.0);
                var heightStep = Math.Max(DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits(10.0), tolerance * 10.0);
                // Angles snap to 2 degree steps.
                const double angleStep = Math.PI / 180.0 * 2.0;

                var quantizedLen = QuantizeStable(segmentLength, segLenStep);
                var quantizedStartAngle = QuantizeStable(NormalizeAngleForSignature(baseAngle), angleStep);
                var quantizedMidAngle = QuantizeStable(NormalizeAngleForSignature(midAngle), angleStep);
                var quantizedHeight = QuantizeStable(height, heightStep);

                var segmentShapeSignature = BuildPanelSegmentShapeSignature(segment, basePlane, tolerance);
                var signature = FacadeSignatureService.BuildKey(
                    Name,
                    new[]
                    {
                        new FacadeSignatureParam("len", quantizedLen),
                        new FacadeSignatureParam("ang", quantizedStartAngle),
                        new FacadeSignatureParam("mid", quantizedMidAngle),
                        new FacadeSignatureParam("h", quantizedHeight),
                        new FacadeSignatureParam("shape", segmentShapeSignature)
                    });

                var registryTimer = System.Diagnostics.Stopwatch.StartNew();
                registryTimer.Stop();
                metrics.UniqueCheckMs += registryTimer.ElapsedMilliseconds;

                var addTimer = System.Diagnostics.Stopwatch.StartNew();
                var emitResult = FacadeEmissionPipeline.EmitRawDefinitionInstance(
                    emitter,
                    signature,
                    basePlane,
                    () =>
                    {
                        var topCurve = segment.DuplicateCurve();
                        topCurve.Translate(direction);
                        var loft = Brep.CreateFromLoft(new List<Curve>() { segment, topCurve }, Point3d.Unset, Point3d.Unset, LoftType.Straight, false);
                        var panelBrep = loft?.FirstOrDefault();
                        if (panelBrep == null)
                            return null;

                        // The brep is stored in the base plane's local coordinates, and the
                        // instance is placed back at basePlane.
                        panelBrep.Transform(Transform.PlaneToPlane(basePlane, Plane.WorldXY));
                        localPanelBrep = panelBrep;
                        return new FacadeDefinitionPayload
                        {
                            LocalCanonicalBreps = new List<Brep> { panelBrep },
                            DisplayTags = new List<string> { "metal" }
                        };
                    },
                    $"offset_cumulative_floor_{floorIndex}",
                    false);
                addTimer.Stop();

                // A piece that is not emitted gets no panel brep and no floor record.
                if (!emitResult.Emitted)
                {
                    continue;
                }

                if (localPanelBrep != null)
                {
                    FacadeDependencyStreamContract.RegisterUniqueByIndex(
                        _panelBreps,
                        emitResult.UniqueIndex,
                        localPanelBrep,
                        panel => panel?.DuplicateBrep());
                }

                // A new definition starts its own floor list. An existing one adds this floor to
                // the list at its unique index, so a definition used twice on one floor lists that
                // floor twice.
                if (emitResult.IsNew)
                {
                    metrics.AddUniqueMs += addTimer.ElapsedMilliseconds;
                    Floors.Add(new List<int> { floorIndex });
                    metrics.UniqueBlocksCreated++;
                }
                else
                {
                    metrics.AddExistingMs += addTimer.ElapsedMilliseconds;
                    Floors[emitResult.UniqueIndex].Add(floorIndex);
                }
            }
        }

        /// <summary>
        /// Maps an angle into the range 0 to 2π for signatures, and returns 0 for NaN or infinity.
        /// Values within the facade angle tolerance of 0 or 2π snap to 0. Example: -0.0001 wraps to
        /// 2π - 0.0001 and then becomes 0, as long as the tolerance is at least 0.0001.
        /// </summary>
        private static double NormalizeAngleForSignature(double angle)
        {
            if (double.IsNaN(angle) || double.IsInfinity(angle))
                return 0.0;

            var fullTurn = Math.PI * 2.0;
            var normalized = angle % fullTurn;
            if (normalized < 0.0)
                normalized += fullTurn;

            var angleTolerance = Math.Max(FacadeOperation.GetFacadeAngleToleranceRadians(), 1e-9);
            if (Math.Abs(normalized) <= angleTolerance || Math.Abs(normalized - fullTurn) <= angleTolerance)
                return 0.0;

            return normalized;
        }

        /// <summary>
        /// Rounds to the nearest multiple of quantum, with exact halves going away from zero. The
        /// small relative epsilon pushes values that sit just under a half because of
        /// floating-point error onto the same side. Example: 25 with quantum 10 gives 30, and -25
        /// gives -30. The step is kept at 1e-12 or more to avoid dividing by zero.
        /// </summary>
        private static double QuantizeStable(double value, double quantum)
        {
            var step = Math.Max(quantum, 1e-12);
            var scaled = value / step;
            var epsilon = 1e-9 * Math.Max(1.0, Math.Abs(scaled));
            return Math.Round(scaled + (scaled >= 0.0 ? epsilon : -epsilon), 0, MidpointRounding.AwayFromZero) * step;
        }
    }
}
