/*
 * Turns each input floor solid into a ring of vertical panel blocks. Execute walks the inputs in
 * order, and ProcessInputBrep takes the lowest face's outer loop, projects it flat at that face's
 * height, offsets it through BuildBottomEdge and cuts it into alternating widths with
 * TrimAlternatingSegments. Widths and seam shift vary with the input index through
 * MapToRangeByProximity. A FloorProgress instance carried across the loop assigns floor indices
 * and lines up seams with the first closed bottom edge. Two string-keyed caches, living for one
 * Execute call, hold offset curves and divisions in a WorldXY-local frame so repeated outlines are
 * reused. EmitPanelsFromSegments extrudes each kink-free piece and emits it under a quantized
 * definition key, while ExecutionMetrics feeds the profile string read through
 * ConsumeProfileDetail.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using GarriZo.Facade.Operation_Interfaces;
using GarriZo.Facade.Telemetry;
using GarriZo.Parameter_Interfaces;
using Rhino.Geometry;

namespace GarriZo.Facade.Operations
{
    /// <summary>
    /// Execute fills the inherited output lists (_panelBreps, Floors, DivisionCurves,
    /// DivisionParameters, FloorHeights) and the emitted block definitions as side effects;
    /// ResetData empties those lists again.
    /// </summary>
    public class OffsetDynamicGridOperation : OffsetDivisionBaseOperation, IFacadeProfileDetailProvider
    {
        /// <summary>
        /// Result of one division, stored with its curves moved from the floor's projection plane
        /// into WorldXY, so a hit must move copies back with PlaneToPlane(WorldXY,
        /// projectionPlane). DivisionParams is only ever given an empty list; start parameters are
        /// recomputed after every hit or miss.
        /// </summary>
        private sealed class CachedDivisionData
        {
            public Curve BottomEdgeLocal { get; set; }
            public List<double> DivisionParams { get; set; } = new List<double>();
            public List<Curve> PanelSegmentsLocal { get; set; } = new List<Curve>();
        }

        /// <summary>
        /// Counters and millisecond totals summed over every input of one Execute call and read
        /// only when the summary strings are built.
        /// </summary>
        private sealed class ExecutionMetrics
        {
            public long FaceScanMs;
            public long JoinProjectOffsetMs;
            public long PatternEvalMs;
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
        /// State handed from one ProcessInputBrep call to the next, so floor indices, TopFloor and
        /// seam placement depend on the inputs being processed in list order.
        /// </summary>
        private sealed class FloorProgress
        {
            /// <summary>
            /// Zero-based floor index shared by consecutive inputs whose base Z stays within one
            /// floor height of the previous input.
            /// </summary>
            public int CurrentFloorIndex;
            /// <summary>
            /// Height of the input that opened the current floor; the value 0 marks that no input
            /// has been seen yet.
            /// </summary>
            public double LastHeight;
            public double LastZ;
            /// <summary>
            /// Starts at 0, so TopFloor is only reassigned by inputs whose base lies above Z = 0.
            /// </summary>
            public double HighestZ;
            /// <summary>
            /// XY of the seam on the first closed bottom edge built on a division-cache miss; later
            /// misses move their seam to the nearest point on their own edge at their own height.
            /// </summary>
            public Point3d GlobalSeamAnchorXY = Point3d.Unset;
        }

        /// <summary>
        /// Filled at the end of an Execute that had inputs and handed out once by
        /// ConsumeProfileDetail.
        /// </summary>
        private string _lastProfileDetail;

        /// <summary>
        /// All nine parameters are created only by the two-argument constructor; the parameterless
        /// constructor leaves them null.
        /// </summary>
        private DoubleParameter _offset { get; set; }
        private DoubleParameter _width1A { get; set; }
        private DoubleParameter _width2A { get; set; }
        private DoubleParameter _width1B { get; set; }
        private DoubleParameter _width2B { get; set; }
        private DoubleParameter _shiftA { get; set; }
        private DoubleParameter _shiftB { get; set; }
        private DoubleParameter _alternatingShift { get; set; }
        private IntegerParameter _patternFrequency { get; set; }
        
        /// <summary>
        /// Also the first part of every panel definition key built in EmitPanelsFromSegments, so
        /// changing it changes every key.
        /// </summary>
        public override string Name => "OffsetDynamicGridOperation";
        public override string Description => "Create offset panel grids using a dynamic multi-width pattern.";

        /// <summary>
        /// The floor-plate operation listed here is fetched in Execute, and its definition keys,
        /// matched by input index, seed the source identity tokens.
        /// </summary>
        public static Type[] RequiredDependencies()
        {
            return new[]
            {
                typeof(CreateFloorPlateBlockOperation)
            };
        }

        /// <summary>
        /// No uniqueness keys are exposed; panel reuse goes through the definition keys built per
        /// segment.
        /// </summary>
        public override IEnumerable<object> UniquenessKeys => Array.Empty<object>();

        public OffsetDynamicGridOperation() { }

        /// <summary>
        /// Registers the parameters with their defaults and ranges: offset 1000 in 0..5000, widths
        /// 1A and 1B 1000 and widths 2A and 2B 500 in 0..5000, all shifts 0 in -5000..5000,
        /// frequency 5 in 1..20.
        /// </summary>
        public OffsetDynamicGridOperation(FacadeCompositeOperation parentOperation, LayerUtils layerUtils)
        {
            LayerUtils = layerUtils;
            _offset = new DoubleParameter(
                    "Offset", "Offset",
                    "The offset distance from the edge of the input brep to the inside of the offset geometry.",
                    this, 1000, 0, 5000);
            _width1A = new DoubleParameter(
                 "Width 1A", "Width 1A",
                 "The desired panel width.",
                 this, 1000, 0, 5000
                 );
            _width1B = new DoubleParameter(
                 "Width 1B", "Width 1B",
                 "The desired panel width.",
                 this, 1000, 0, 5000
                 );
            _width2A = new DoubleParameter(
                "Width 2A", "Width 2A",
                "The desired panel width.",
                this, 500, 0, 5000
                );
            _width2B = new DoubleParameter(
                "Width 2B", "Width 2B",
                "The desired panel width.",
                this, 500, 0, 5000
                );
            _shiftA = new DoubleParameter(
                "Shift A", "Shift A",
                "The first shift distance.",
                this, 0, -5000, 5000
                );
            _shiftB = new DoubleParameter(
                "Shift B", "Shift B",
                "The second shift distance.",
                this, 0, -5000, 5000
                );
            _alternatingShift = new DoubleParameter(
                "Alt Shift", "Alt Shift",
                "The alternating floor shift distance.",
                this, 0, -5000, 5000
                );
            // Execute uses Value + 1 as the period of the width and shift pattern, so the default
            // 5 repeats every 6 inputs.
            _patternFrequency = new IntegerParameter(
                "PatternFrequency", "Pattern Frequency",
                "The floor frequency of the dynamic pattern.",
                this, 5, 1, 20, false
                );
            ParentOperation = parentOperation;
        }

        public override List<GarriZo.Parameter_Interfaces.IUIParameter> GetParameters()
        {
            return
            [
                _offset,
                _width1A,
                _width1B,
                _width2A,
                _width2B,
                _shiftA,
                _shiftB,
                _alternatingShift,
                _patternFrequency,
            ];
        }

        /// <summary>
        /// Clears only the output lists; both caches, the metrics and the floor progress are locals
        /// of Execute and start fresh on every run.
        /// </summary>
        protected override void ResetData()
        {
            _panelBreps.Clear();
            Floors.Clear();
            DivisionCurves.Clear();
            DivisionParameters.Clear();
            FloorHeights.Clear();
        }

        /// <summary>
        /// Returns -1 for every candidate, whether or not it matches the five-value tuple.
        /// </summary>
        protected override int CheckUniqueness(object candidateKey, double tolerance)
        {
            if (candidateKey is not (double width, double height, double value, double offset, double offsetValue))
                return -1;
            return -1;
        }

        /// <summary>
        /// Read-once: a second call after the same Execute returns null.
        /// </summary>
        public string ConsumeProfileDetail()
        {
            var detail = _lastProfileDetail;
            _lastProfileDetail = null;
            return detail;
        }

        /// <summary>
        /// Returns the outline offset by the Offset magnitude on the projection plane, or null. On
        /// a cache hit the stored WorldXY copy is moved back onto projectionPlane. On a miss both
        /// offset directions are computed, one is picked and corrected with containment statistics,
        /// the result is simplified, and a WorldXY copy with a stable seam is cached. A curve
        /// returned on a miss keeps the seam the offset produced, while a hit returns the stable
        /// seam; ProcessInputBrep re-seats the seam on a division miss either way.
        /// </summary>
        private Curve BuildBottomEdge(
            int inputIndex,
            int floorIndex,
            Curve joined,
            Plane projectionPlane,
            Dictionary<string, Curve> offsetCurveCache,
            double tolerance,
            ExecutionMetrics metrics)
        {
            Curve oriented = null;
            // The key describes the outline in WorldXY, so the same outline on another floor
            // height reuses the entry; it is null only when the curve or its copy is null, which
            // skips the cache.
            string cacheKey = BuildOffsetCurveCacheKey(
                joined,
                projectionPlane,
                _offset.Value,
                tolerance);
            if (!string.IsNullOrWhiteSpace(cacheKey) &&
                offsetCurveCache.TryGetValue(cacheKey, out Curve cachedOffsetCurve))
            {
                // A stored null leaves oriented null and counts neither a hit nor a miss; the
                // caller then reports a failed bottom edge.
                oriented = cachedOffsetCurve?.DuplicateCurve();
                if (oriented != null)
                {
                    oriented.Transform(Transform.PlaneToPlane(Plane.WorldXY, projectionPlane));
                    metrics.OffsetCurveCacheHits++;
                }
            }
            else
            {
                // The sign of the Offset parameter is ignored; the direction is decided below.
                double selectedOffsetMagnitude = Math.Abs(_offset.Value);
                // Despite the names, offsetPos holds the offset at the negative distance and
                // offsetNeg the one at the positive distance.
                Curve offsetPos = OffsetDirectionSelectionHelpers.JoinFirstValidOffset(
                    joined,
                    projectionPlane,
                    -selectedOffsetMagnitude,
                    tolerance,
                    CurveOffsetCornerStyle.Smooth);
                Curve offsetNeg = OffsetDirectionSelectionHelpers.JoinFirstValidOffset(
                    joined,
                    projectionPlane,
                    selectedOffsetMagnitude,
                    tolerance,
                    CurveOffsetCornerStyle.Smooth);
                // preferPositive is fixed at true, so the first pick is the positive-distance
                // curve with signed offset +magnitude; if that offset failed, the
                // negative-distance curve is taken and the sign flips.
                bool preferPositive = true;
                Curve chosen = preferPositive ? offsetNeg : offsetPos;
                double chosenSignedOffset = preferPositive ? selectedOffsetMagnitude : -selectedOffsetMagnitude;
                if (chosen == null)
                {
                    chosen = preferPositive ? offsetPos : offsetNeg;
                    chosenSignedOffset = -chosenSignedOffset;
                }
                // The containment check runs only for a closed outline and an offset larger than
                // tolerance; open outlines and near-zero offsets keep the first pick.
                if (chosen != null &&
                    joined != null &&
                    joined.IsClosed &&
                    selectedOffsetMagnitude > tolerance)
                {
                    var chosenStats = OffsetDirectionSelectionHelpers.GetContainmentStats(
                        chosen,
                        joined,
                        projectionPlane,
                        tolerance);
                    // Trace output only; it does not affect which curve is chosen.
                    FacadePipelineTrace.Log(
                        "offset_dynamic_grid_direction_probe",
                        ("input", inputIndex),
                        ("floor", floorIndex),
                        ("selectedSign", Math.Sign(chosenSignedOffset)),
                        ("inside", chosenStats.InsideCount),
                        ("outside", chosenStats.OutsideCount),
                        ("coincident", chosenStats.CoincidentCount),
                        ("unknown", chosenStats.UnknownCount));
                    if (OffsetDirectionSelectionHelpers.LooksInward(chosenStats))
                    {
                        // The alternate is the other distance's curve. After a fallback to the
                        // negative-distance curve the alternate is the one that already failed, so
                        // it is null and the pick stays.
                        Curve alternate = Math.Sign(chosenSignedOffset) >= 0 ? offsetPos : offsetNeg;
                        if (alternate != null && alternate.IsValid)
                        {
                            var alternateStats = OffsetDirectionSelectionHelpers.GetContainmentStats(
                                alternate,
                                joined,
                                projectionPlane,
                                tolerance);
                            // Ties count as outward, so equal inside and outside counts still
                            // switch to the alternate.
                            var alternateLooksOutward = alternateStats.OutsideCount >= alternateStats.InsideCount;
                            FacadePipelineTrace.Log(
                                "offset_dynamic_grid_direction_alternate_probe",
                                ("input", inputIndex),
                                ("floor", floorIndex),
                                ("altInside", alternateStats.InsideCount),
                                ("altOutside", alternateStats.OutsideCount),
                                ("altCoincident", alternateStats.CoincidentCount),
                                ("altUnknown", alternateStats.UnknownCount),
                                ("altLooksOutward", alternateLooksOutward ? 1 : 0));
                            if (alternateLooksOutward)
                            {
                                chosen = alternate;
                                chosenSignedOffset = -chosenSignedOffset;
                                FacadePipelineTrace.Log(
                                    "offset_dynamic_grid_direction_corrected",
                                    ("input", inputIndex),
                                    ("floor", floorIndex),
                                    ("newSign", Math.Sign(chosenSignedOffset)),
                                    ("reason", "selected_candidate_looked_inward"));
                            }
                        }
                    }
                }
                // Simplify can return null, in which case the unsimplified pick is kept just
                // below.
                oriented = chosen?.Simplify(
                    CurveSimplifyOptions.All,
                    tolerance,
                    FacadeOperation.GetFacadeAngleToleranceRadians());
                if (oriented == null)
                {
                    oriented = chosen;
                }
                if (oriented != null && !string.IsNullOrWhiteSpace(cacheKey))
                {
                    // The cached copy is moved to WorldXY and re-seamed at the stable seam, so
                    // every later hit returns a curve with that seam no matter where the first
                    // offset started.
                    var localCached = oriented.DuplicateCurve();
                    if (localCached != null)
                    {
                        localCached.Transform(Transform.PlaneToPlane(projectionPlane, Plane.WorldXY));
                        if (localCached.IsClosed &&
                            FacadeBlockEmissionService.TryGetStableClosedCurveSeamParameter(localCached, out double canonicalSeam))
                        {
                            localCached.ChangeClosedCurveSeam(canonicalSeam);
                        }
                        offsetCurveCache[cacheKey] = localCached;
                    }
                }
                // Counted on every miss, including ones that produced no curve.
                metrics.OffsetCurveCacheMisses++;
            }
            return oriented;
        }

        /// <summary>
        /// Walks a closed curve by arc length from its start, cutting pieces of lengthA, lengthB,
        /// lengthA and so on, and returns them in order. Null, invalid or open curves and
        /// non-positive lengths give an empty list. Example: a 9800-long loop with 1000 and 500
        /// gives twelve pieces covering 9000, then a thirteenth from 9000 toward 10000 that stops
        /// at the curve end, 800 long, when LengthParameter rejects the distance past the end. A
        /// null trim or an empty join stops the walk and returns what was collected so far.
        /// </summary>
        public static List<Curve> TrimAlternatingSegments(Curve curve, double lengthA, double lengthB)
        {
            List<Curve> trimmedSegments = new();
            if (curve == null || !curve.IsValid || !curve.IsClosed || lengthA <= 0 || lengthB <= 0)
            {
                return trimmedSegments;
            }

            double totalLength = curve.GetLength();
            double currentDistance = 0;
            int index = 0;

            while (currentDistance < totalLength)
            {
                // Convert current distance to parameter t
                if (!curve.LengthParameter(currentDistance, out double t0))
                {
                    // A failed length lookup ends the walk; pieces already cut are kept.
                    break;
                }

                // Determine the segment length & advance distance
                double segmentLength = (index % 2 == 0) ? lengthA : lengthB;
                double nextDistance = currentDistance + segmentLength;

                // Convert the next distance to parameter t1
                if (!curve.LengthParameter(nextDistance, out double t1))
                {
                    // If we can't get parameter for exact nextDistance (rare at the end),
                    // we just use the curve end
                    t1 = curve.Domain.T1;
                }

                // Check if this segment crosses the seam
                // i.e. whether t1 < t0 when normalized
                // Then we do two trims: [t0..curve.Domain.T1] + [curve.Domain.T0..t1].
                if (t1 < t0)
                {
                    // Trim from t0 to end + from start to t1
                    Interval full = curve.Domain; // typically from T0..T1
                    // The piece wraps past the seam, so it is built from the tail and the head of
                    // the domain and then joined into one curve.
                    Curve part1 = curve.Trim(new Interval(t0, full.T1));
                    Curve part2 = curve.Trim(new Interval(full.T0, t1));

                    var joinedList = new List<Curve>();
                    if (part1 is { IsValid: true })
                        joinedList.Add(part1);
                    if (part2 is { IsValid: true })
                        joinedList.Add(part2);

                    // Join both pieces into a single segment across the seam
                    var piece = Curve.JoinCurves(
                        joinedList,
                        FacadeOperation.GetFacadeGeometryTolerance(0.05));
                    // JoinCurves can return several curves; only the first is kept, and an empty
                    // result stops the walk.
                    var c = piece.FirstOrDefault();
                    if (c == null)
                    {
                        return trimmedSegments;
                    }
                    if (c.IsValid)
                    {
                        trimmedSegments.Add(c);
                    }
                }
                else
                {
                    // Normal method: t0..t1
                    Curve subCurve = curve.Trim(new Interval(t0, t1));
                    if (subCurve == null)
                    {
                        return trimmedSegments;
                    }
                    if (subCurve.IsValid)
                    {
                        trimmedSegments.Add(subCurve);
                    }
                }
                // Prepare next iteration
                currentDistance = nextDistance;
                // Index parity alone picks the next length, so pieces keep alternating A, B even
                // when one of them was trimmed or dropped as invalid.
                index++;
            }
            return trimmedSegments;
        }

        /// <summary>
        /// Builds a string fingerprint of the outline in WorldXY plus the pattern values; outlines
        /// that agree in every rounded value share one cached division. It is given the unoffset
        /// outline, so the offset distance is a field of the key. Fields: offset, both widths and
        /// shift to 3 decimals, tolerance to 6, length, area and XY bounding box to 2, segment
        /// count, orientation and start-tangent angle to 3. Returns null only when the curve or its
        /// copy is null, which disables caching for that input.
        /// </summary>
        private static string BuildDivisionCacheKey(
            Curve projectedCurve,
            Plane projectionPlane,
            double offset,
            double width1,
            double width2,
            double shift,
            double tolerance)
        {
            if (projectedCurve == null) return null;
            var localCurve = projectedCurve.DuplicateCurve();
            if (localCurve == null) return null;
            localCurve.Transform(Transform.PlaneToPlane(projectionPlane, Plane.WorldXY));
            // Re-seaming first makes the start tangent, and so the key, independent of where the
            // input loop happened to begin.
            if (localCurve.IsClosed &&
                FacadeBlockEmissionService.TryGetStableClosedCurveSeamParameter(localCurve, out double canonicalSeam))
            {
                localCurve.ChangeClosedCurveSeam(canonicalSeam);
            }
            var bbox = localCurve.GetBoundingBox(true);
            // Open curves yield no area properties and contribute an area of 0.
            var amp = AreaMassProperties.Compute(localCurve);
            double area = amp == null ? 0d : Math.Abs(amp.Area);
            int segmentCount = localCurve.DuplicateSegments()?.Length ?? 0;
            double length = localCurve.GetLength();
            // Orientation is the enum value as an integer, or 0 for an open curve, so outlines
            // with equal stats but opposite winding get different keys.
            int orientation = localCurve.IsClosed
                ? (int)localCurve.ClosedCurveOrientation(Plane.WorldXY)
                : 0;
            var tangent = localCurve.TangentAtStart;
            // Z is dropped so only the heading in the XY plane counts.
            tangent.Z = 0;
            double tangentAngle = tangent.IsValid && !tangent.IsZero
                ? Math.Atan2(tangent.Y, tangent.X)
                : 0d;
            return string.Join("|",
                Math.Round(offset, 3).ToString("F3"),
                Math.Round(width1, 3).ToString("F3"),
                Math.Round(width2, 3).ToString("F3"),
                Math.Round(shift, 3).ToString("F3"),
                Math.Round(tolerance, 6).ToString("F6"),
                Math.Round(length, 2).ToString("F2"),
                Math.Round(area, 2).ToString("F2"),
                Math.Round(bbox.Min.X, 2).ToString("F2"),
                Math.Round(bbox.Min.Y, 2).ToString("F2"),
                Math.Round(bbox.Max.X, 2).ToString("F2"),
                Math.Round(bbox.Max.Y, 2).ToString("F2"),
                segmentCount.ToString(),
                orientation.ToString(CultureInfo.InvariantCulture),
                Math.Round(tangentAngle, 3).ToString("F3", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Same fingerprint as BuildDivisionCacheKey without the width and shift fields, so offsets
        /// are shared across inputs whose pattern values differ.
        /// </summary>
        private static string BuildOffsetCurveCacheKey(
            Curve sourceCurve,
            Plane projectionPlane,
            double offset,
            double tolerance)
        {
            if (sourceCurve == null)
            {
                return null;
            }
            var localCurve = sourceCurve.DuplicateCurve();
            if (localCurve == null)
            {
                return null;
            }
            localCurve.Transform(Transform.PlaneToPlane(projectionPlane, Plane.WorldXY));
            if (localCurve.IsClosed &&
                FacadeBlockEmissionService.TryGetStableClosedCurveSeamParameter(localCurve, out double canonicalSeam))
            {
                localCurve.ChangeClosedCurveSeam(canonicalSeam);
            }
            var bbox = localCurve.GetBoundingBox(true);
            var amp = AreaMassProperties.Compute(localCurve);
            double area = amp == null ? 0d : Math.Abs(amp.Area);
            int segmentCount = localCurve.DuplicateSegments()?.Length ?? 0;
            double length = localCurve.GetLength();
            int orientation = localCurve.IsClosed
                ? (int)localCurve.ClosedCurveOrientation(Plane.WorldXY)
                : 0;
            var tangent = localCurve.TangentAtStart;
            tangent.Z = 0;
            double tangentAngle = tangent.IsValid && !tangent.IsZero
                ? Math.Atan2(tangent.Y, tangent.X)
                : 0d;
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
                Math.Round(tangentAngle, 3).ToString("F3", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Maps n to a value that is maxValue when n is a multiple of m and falls linearly to
        /// minValue halfway between multiples. Example with m = 6: n = 0 gives maxValue; n = 1 or 5
        /// gives distance 1, normalized 1 - 1/3 ≈ 0.667; n = 3 gives distance 3, normalized 0, so
        /// minValue. With odd m the midpoint is never reached exactly: m = 5, n = 2 gives 1 - 2/2.5
        /// = 0.2. A negative n gives a negative remainder and a normalized value above 1, which is
        /// clamped to maxValue.
        /// </summary>
        public static double MapToRangeByProximity(int n, int m, double minValue, double maxValue)
        {
            // A zero m would make the modulo below divide by zero.
            if (m == 0) throw new ArgumentException("m cannot be zero.");

            // Step 1: Calculate n % m
            var remainder = n % m;

            // Step 2: Calculate the distance to the nearest multiple of m
            var distance = Math.Min(remainder, m - remainder);

            // Step 3: Normalize the distance to a range of 0 to 1
            double normalized = 1.0 - (distance / (m / 2.0)); // `m / 2` is the maximum possible distance

            // Step 4: Clamp the normalized value to the range [0, 1]
            normalized = Clamp(normalized, 0, 1);

            // Step 5: Map normalized value to the target range [minValue, maxValue]
            return minValue + (normalized * (maxValue - minValue));
        }

        /// <summary>
        /// NaN fails both comparisons and is returned unchanged.
        /// </summary>
        public static double Clamp(double value, double min, double max)
        {
            if (value < min) return min;
            if (value > max) return max;
            return value;
        }

        /// <summary>
        /// Splits each segment at its interior C1 breaks so every returned piece has a continuous
        /// tangent. The search walks GetNextDiscontinuity from the domain start; breaks within
        /// tolerance of either end are ignored, and the tolerance is compared in parameter units,
        /// not length. Segments with no interior break are kept whole unless IsShort; null or
        /// invalid inputs are dropped.
        /// </summary>
        private static List<Curve> ExplodeToAtomicSegments(IEnumerable<Curve> segments, double tolerance)
        {
            List<Curve> atomic = new List<Curve>();
            if (segments == null)
            {
                return atomic;
            }
            foreach (Curve segment in segments)
            {
                if (segment == null || !segment.IsValid)
                {
                    continue;
                }
                Interval d = segment.Domain;
                List<double> breakParams = new List<double>();
                double cut = d.T0;
                breakParams.Add(cut);
                while (true)
                {
                    double conT;
                    if (!segment.GetNextDiscontinuity(Continuity.C1_locus_continuous, cut, d.T1, out conT))
                    {
                        break;
                    }
                    if (conT > d.T0 + tolerance &&
                        conT < d.T1 - tolerance)
                    {
                        breakParams.Add(conT);
                    }
                    cut = conT;
                    // Stops once the remaining parameter span is within tolerance, so a break
                    // found at the very end cannot be searched from again.
                    if (d.T1 - cut <= tolerance)
                    {
                        break;
                    }
                }
                breakParams.Add(d.T1);

                // Only the two end parameters means no interior break was recorded.
                if (breakParams.Count <= 2)
                {
                    if (!segment.IsShort(tolerance))
                    {
                        atomic.Add(segment);
                    }
                    continue;
                }

                for (int i = 0; i < breakParams.Count - 1; i++)
                {
                    double t0 = breakParams[i];
                    double t1 = breakParams[i + 1];
                    if (t1 - t0 <= tolerance)
                    {
                        continue;
                    }
                    // Pieces that fail to trim or come out short are dropped without replacement,
                    // so the pieces can leave small gaps along the edge.
                    Curve piece = segment.Trim(new Interval(t0, t1));
                    if (piece != null && piece.IsValid && !piece.IsShort(tolerance))
                    {
                        atomic.Add(piece);
                    }
                }
            }
            return atomic;
        }

        /// <summary>
        /// Projects each piece's start onto the bottom edge with ClosestPoint, sorts the parameters
        /// and drops any within 1e-9 of the previous kept value. Pieces whose projection fails are
        /// skipped, so the list can be shorter than the piece count. The result goes into
        /// DivisionParameters at the same position as the bottom edge in DivisionCurves.
        /// </summary>
        private static List<double> BuildOrderedUniqueStartParams(
            Curve bottomEdge,
            List<Curve> atomicSegments)
        {
            List<double> starts = new List<double>(atomicSegments?.Count ?? 0);
            if (bottomEdge == null || atomicSegments == null)
            {
                return starts;
            }
            foreach (Curve segment in atomicSegments)
            {
                if (segment == null)
                {
                    continue;
                }
                double t;
                if (bottomEdge.ClosestPoint(segment.PointAtStart, out t))
                {
                    starts.Add(t);
                }
            }
            starts.Sort();
            List<double> unique = new List<double>(starts.Count);
            for (int s = 0; s < starts.Count; s++)
            {
                if (unique.Count == 0 || Math.Abs(starts[s] - unique[unique.Count - 1]) > 1e-9)
                {
                    unique.Add(starts[s]);
                }
            }
            return unique;
        }
        /// <summary>
        /// Runs one pass over all input breps with fresh caches, metrics and floor progress, then
        /// records a profile summary and the operation's issue state. The optional debug log path
        /// is derived from the folder of the GARRIZO_E2E_REPORT_PATH environment variable; errors
        /// while resolving or writing it are swallowed. An empty input list returns before the
        /// profile detail is set, leaving it null.
        /// </summary>
        protected override void Execute(FacadeZone context)
        {
            var floorPlateBlockOp = GetDependency<CreateFloorPlateBlockOperation>();
            var divisionCache = new Dictionary<string, CachedDivisionData>(StringComparer.Ordinal);
            var offsetCurveCache = new Dictionary<string, Curve>(StringComparer.Ordinal);
            var emitter = new FacadeBlockEmissionService(this, context);
            var metrics = new ExecutionMetrics();
            var progress = new FloorProgress();
            _lastProfileDetail = null;
            bool writeOffsetDynamicDebugFiles = !string.IsNullOrWhiteSpace(
                System.Environment.GetEnvironmentVariable("GARRIZO_E2E_REPORT_PATH"));
            string offsetDynamicDebugLogPath = null;
            if (writeOffsetDynamicDebugFiles)
            {
                try
                {
                    var reportPath = System.Environment.GetEnvironmentVariable("GARRIZO_E2E_REPORT_PATH");
                    var artifactFolder = System.IO.Path.GetDirectoryName(reportPath);
                    if (!string.IsNullOrWhiteSpace(artifactFolder))
                    {
                        offsetDynamicDebugLogPath = System.IO.Path.Combine(artifactFolder, "offset-dynamic-grid-debug.log");
                    }
                }
                catch
                {
                }
            }
            // Writes a fixed marker line to the debug log; it does nothing when the environment
            // variable yields no folder.
            AppendOffsetDynamicGridDebug("build_marker=offset_dynamic_grid_flat_signature_v2");
            double tolerance = FacadeOperation.GetFacadeGeometryTolerance(0.1);
            // Set before the empty check and raised later by ProcessInputBrep as higher bases are
            // found; with no inputs it is left at -1.
            TopFloor = ParentOperation.InputBreps.Count - 1;
            if (ParentOperation.InputBreps.Count == 0)
            {
                return;
            }
            for (int i = 0; i < ParentOperation.InputBreps.Count; i++)
            {
                // The default identity is the input index; when the floor-plate operation has a
                // definition at the same index, its key builds the token instead.
                var sourceIdentitySeed = $"srcidx:{i}";
                if (floorPlateBlockOp != null &&
                    i >= 0 &&
                    i < floorPlateBlockOp.FacadeBlockDefinitions.Count)
                {
                    sourceIdentitySeed = FacadeParentIdentity.BuildSourceToken(
                        floorPlateBlockOp.FacadeBlockDefinitions[i]?.DefinitionKey,
                        "srcdef:",
                        "srcidx:",
                        i);
                }
                ProcessInputBrep(
                    i,
                    sourceIdentitySeed,
                    ParentOperation.InputBreps[i],
                    divisionCache,
                    offsetCurveCache,
                    emitter,
                    tolerance,
                    metrics,
                    progress);
            }
            var profileSummary =
                $"[GarriZo][Facade][OffsetDynamicGrid][Profile] faces={ParentOperation.InputBreps.Count} uniqueBlocks={0} uniqueBlocksCreated={metrics.UniqueBlocksCreated} totalSegments={metrics.TotalSegments} offsetCurveCacheHits={metrics.OffsetCurveCacheHits} offsetCurveCacheMisses={metrics.OffsetCurveCacheMisses} cacheHits={metrics.CacheHits} cacheMisses={metrics.CacheMisses} faceScanMs={metrics.FaceScanMs} joinProjectOffsetMs={metrics.JoinProjectOffsetMs} patternEvalMs={metrics.PatternEvalMs} seamShiftMs={metrics.SeamShiftMs} cacheHitMs={metrics.CacheHitMs} cacheMissMs={metrics.CacheMissMs} uniqueCheckMs={metrics.UniqueCheckMs} addUniqueMs={metrics.AddUniqueMs} addExistingMs={metrics.AddExistingMs}";
            // The summary is appended to the debug log only when a log path was resolved; write
            // errors are ignored.
            if (writeOffsetDynamicDebugFiles && !string.IsNullOrWhiteSpace(offsetDynamicDebugLogPath))
            {
                try
                {
                    ReleaseLog.AppendAllText(
                        offsetDynamicDebugLogPath,
                        $"{DateTime.Now:O} {profileSummary}{Environment.NewLine}");
                }
                catch
                {
                }
            }
            // Built even when some inputs failed, so the counts cover partial runs.
            _lastProfileDetail =
                $"[GarriZo][Facade][ProfileDetail] zone={context?.Name ?? "unknown"} op={Name} " +
                $"source_count={ParentOperation.InputBreps.Count} instance_count={FacadeBlockInstances.Count} unique_definition_count={FacadeBlockDefinitions.Count} " +
                $"cache_hits={metrics.CacheHits} cache_misses={metrics.CacheMisses} normalization_hits=0 normalization_misses=0 dependency_stream_count={DivisionCurves.Count} " +
                $"faces={ParentOperation.InputBreps.Count} uniqueBlocks={0} uniqueBlocksCreated={metrics.UniqueBlocksCreated} totalSegments={metrics.TotalSegments} offsetCurveCacheHits={metrics.OffsetCurveCacheHits} offsetCurveCacheMisses={metrics.OffsetCurveCacheMisses} cacheHits={metrics.CacheHits} cacheMisses={metrics.CacheMisses} " +
                $"faceScanMs={metrics.FaceScanMs} joinProjectOffsetMs={metrics.JoinProjectOffsetMs} patternEvalMs={metrics.PatternEvalMs} seamShiftMs={metrics.SeamShiftMs} cacheHitMs={metrics.CacheHitMs} cacheMissMs={metrics.CacheMissMs} uniqueCheckMs={metrics.UniqueCheckMs} addUniqueMs={metrics.AddUniqueMs} addExistingMs={metrics.AddExistingMs}";
            // An error is reported only when inputs existed but no block definition was produced
            // at all; otherwise per-input failures stay recoverable issues and the operation is
            // marked as having no issue.
            if (ParentOperation?.InputBreps?.Count > 0 && (FacadeBlockDefinitions?.Count ?? 0) == 0)
            {
                ReportIssue(
                    GarriZo.Core.Validation.RebuildErrorCode.OperationFailed,
                    "Offset dynamic grid: no geometry generated.",
                    $"inputs={ParentOperation.InputBreps.Count}, failures={metrics.FailureCount}, recoverableCount={RecoverableIssues.Count}, recoverable={BuildRecoverableIssuePreview(6)}");
            }
            else
            {
                SetHasIssue(false);
            }
        }

        /// <summary>
        /// Appends one line per emitted segment to a trace file beside the report path. It does
        /// nothing without that environment variable and swallows any write error, so tracing
        /// cannot stop panel emission.
        /// </summary>
        private static void WriteDefinitionKeyTrace(
            string sourceIdentitySeed,
            int floorIndex,
            int segmentOrdinal,
            string definitionKey)
        {
            try
            {
                var reportPath = Environment.GetEnvironmentVariable("GARRIZO_E2E_REPORT_PATH");
                var artifactFolder = string.IsNullOrWhiteSpace(reportPath)
                    ? null
                    : System.IO.Path.GetDirectoryName(reportPath);
                if (string.IsNullOrWhiteSpace(artifactFolder))
                {
                    return;
                }
                var logPath = System.IO.Path.Combine(artifactFolder, "offset-dynamic-grid-definition-key-trace.log");
                ReleaseLog.AppendAllText(
                    logPath,
                    $"{DateTimeOffset.Now:O} [GarriZo][Facade][OffsetDynamicGridDefKey] src={sourceIdentitySeed ?? string.Empty} floor={floorIndex.ToString(CultureInfo.InvariantCulture)} seg={segmentOrdinal.ToString(CultureInfo.InvariantCulture)} defKey={definitionKey ?? string.Empty}{Environment.NewLine}");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Appends a timestamped line to the debug log beside the report path, with the same silent
        /// behaviour when the variable is missing or the write throws.
        /// </summary>
        private static void AppendOffsetDynamicGridDebug(string message)
        {
            try
            {
                var reportPath = Environment.GetEnvironmentVariable("GARRIZO_E2E_REPORT_PATH");
                var artifactFolder = string.IsNullOrWhiteSpace(reportPath)
                    ? null
                    : System.IO.Path.GetDirectoryName(reportPath);
                if (string.IsNullOrWhiteSpace(artifactFolder))
                {
                    return;
                }
                var logPath = System.IO.Path.Combine(
                    artifactFolder,
                    "offset-dynamic-grid-debug.log");
                ReleaseLog.AppendAllText(
                    logPath,
                    $"{DateTimeOffset.Now:O} [GarriZo][Facade][OffsetDynamicGridDebug] {message}{Environment.NewLine}");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Handles one input: picks the face with the lowest bounding-box centre, joins its outer
        /// loop, offsets it into a bottom edge, updates floor progress, derives this input's widths
        /// and shift, divides the edge from cache or afresh, and emits panels. Each early failure
        /// reports a recoverable issue, increments FailureCount and skips only this input.
        /// </summary>
        private void ProcessInputBrep(
            int i,
            string sourceIdentitySeed,
            Brep brep,
            Dictionary<string, CachedDivisionData> divisionCache,
            Dictionary<string, Curve> offsetCurveCache,
            FacadeBlockEmissionService emitter,
            double tolerance,
            ExecutionMetrics metrics,
            FloorProgress progress)
        {
            BrepFace baseFace = null;
            double minimumZ = double.MaxValue;
            var faceScanStart = Stopwatch.StartNew();
            // The lowest bounding-box centre, not the lowest vertex, marks the base face; on equal
            // centres the first face found is kept.
            foreach (var face in brep.Faces)
            {
                var faceBbox = face.DuplicateFace(true).GetBoundingBox(true);
                if (faceBbox.Center.Z < minimumZ)
                {
                    minimumZ = faceBbox.Center.Z;
                    baseFace = face;
                }
            }
            faceScanStart.Stop();
            metrics.FaceScanMs += faceScanStart.ElapsedMilliseconds;
            if (baseFace == null)
            {
                ReportRecoverableIssue(
                    GarriZo.Core.Validation.RebuildErrorCode.OperationFailed,
                    "Offset dynamic grid: no valid face found for extrusion.",
                    "");
                metrics.FailureCount++;
                return;
            }
            // Only outer loops are used, so openings in the base face are ignored; the loop is
            // exploded into segments and rejoined below.
            var curves = baseFace.Loops
                .Where(l => l.LoopType == BrepLoopType.Outer)
                .SelectMany(l => l.To3dCurve().DuplicateSegments())
                .ToList();
            if (curves.Count == 0)
            {
                ReportRecoverableIssue(
                    GarriZo.Core.Validation.RebuildErrorCode.OperationFailed,
                    "Offset dynamic grid: failed to extract outer loop curves.",
                    "");
                metrics.FailureCount++;
                return;
            }
            // If the segments join into more than one curve, only the first is kept.
            var joinedCurve = Curve.JoinCurves(curves, tolerance).FirstOrDefault();
            if (joinedCurve == null)
            {
                ReportRecoverableIssue(
                    GarriZo.Core.Validation.RebuildErrorCode.OperationFailed,
                    "Offset dynamic grid: failed to join curves.",
                    "");
                metrics.FailureCount++;
                return;
            }
            // Horizontal plane at the base face's centre height; the offset, the division and the
            // seam anchor all work on this plane.
            var projectionPlane = new Plane(new Point3d(0, 0, minimumZ), Vector3d.ZAxis);
            joinedCurve = Curve.ProjectToPlane(joinedCurve, projectionPlane);
            var joinProjectOffsetStart = Stopwatch.StartNew();
            var baseCurve = BuildBottomEdge(
                i,
                progress.CurrentFloorIndex,
                joinedCurve,
                projectionPlane,
                offsetCurveCache,
                tolerance,
                metrics);
            joinProjectOffsetStart.Stop();
            metrics.JoinProjectOffsetMs += joinProjectOffsetStart.ElapsedMilliseconds;
            if (baseCurve == null)
            {
                ReportRecoverableIssue(
                    GarriZo.Core.Validation.RebuildErrorCode.OperationFailed,
                    "Offset dynamic grid: failed to build dynamic offset bottom edge.",
                    "");
                metrics.FailureCount++;
                return;
            }
            // Panel height is the full Z extent of the input brep.
            var bbox = brep.GetBoundingBox(true);
            double height = bbox.Max.Z - bbox.Min.Z;
            FloorHeights.Add(height);
            // The first input sets the reference height.
            if (progress.LastHeight == 0) progress.LastHeight = height;
            // A new floor starts when the base Z moves by more than the current floor height less
            // 1 mm. Example in a millimetre document: inputs 3000 tall based at 0, 0 and 3000 get
            // indices 0, 0 and 1, since 3000 > 2999. Inputs on the same level keep the index and
            // the reference height.
            if (i != 0 && Math.Abs(minimumZ - progress.LastZ) >
                progress.LastHeight - DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits(1d))
            {
                progress.CurrentFloorIndex++;
                progress.LastHeight = height;
            }
            progress.LastZ = minimumZ;
            // TopFloor follows the highest base seen so far, not the last input.
            if (minimumZ > progress.HighestZ)
            {
                progress.HighestZ = minimumZ;
                TopFloor = progress.CurrentFloorIndex;
            }
            // Extrusion vector straight up with the length of the input's height.
            Vector3d direction = Vector3d.ZAxis;
            direction.Unitize();
            direction *= height;
            // The pattern is driven by the input index i, not the floor index, so several inputs
            // on one floor get different widths and shifts.
            int freq = _patternFrequency.Value + 1;
            var patternEvalStart = Stopwatch.StartNew();
            // Each pair A/B gives the B value at multiples of freq and the A value halfway; with
            // the default parameters A and B are equal, so widths stay 1000 and 500.
            double width_1 = MapToRangeByProximity(i, freq, _width1A.Value, _width1B.Value);
            double width_2 = MapToRangeByProximity(i, freq, _width2A.Value, _width2B.Value);
            double shift_A = MapToRangeByProximity(i, freq, _shiftA.Value, _shiftB.Value);
            // Even input indices get the alternating shift added on top of the pattern shift.
            if (i % 2 == 0)
            {
                shift_A += _alternatingShift.Value;
            }
            patternEvalStart.Stop();
            metrics.PatternEvalMs += patternEvalStart.ElapsedMilliseconds;
            // The key uses the projected outline before offsetting plus the offset value, so an
            // outline repeated at another height can hit with the same pattern values.
            var divisionCacheKey = BuildDivisionCacheKey(
                joinedCurve,
                projectionPlane,
                _offset.Value,
                width_1,
                width_2,
                shift_A,
                tolerance);
            List<Curve> segmentsA;
            if (!string.IsNullOrWhiteSpace(divisionCacheKey) &&
                divisionCache.TryGetValue(divisionCacheKey, out var cachedDivision))
            {
                var cacheHitStart = Stopwatch.StartNew();
                // On a hit the freshly offset bottom edge is replaced by the cached one, whose
                // seam was already anchored and shifted when it was stored; the seam anchor is not
                // touched.
                baseCurve = cachedDivision.BottomEdgeLocal?.DuplicateCurve();
                if (baseCurve == null)
                {
                    ReportRecoverableIssue(
                        GarriZo.Core.Validation.RebuildErrorCode.OperationFailed,
                        "Offset dynamic grid: cached bottom edge was null.",
                        "");
                    metrics.FailureCount++;
                    return;
                }
                baseCurve.Transform(Transform.PlaneToPlane(Plane.WorldXY, projectionPlane));
                // Cached segments are copied before transforming so the cached entry stays in
                // WorldXY for later hits.
                segmentsA = new List<Curve>(cachedDivision.PanelSegmentsLocal.Count);
                for (int s = 0; s < cachedDivision.PanelSegmentsLocal.Count; s++)
                {
                    var localSegment = cachedDivision.PanelSegmentsLocal[s]?.DuplicateCurve();
                    if (localSegment == null)
                    {
                        continue;
                    }
                    localSegment.Transform(Transform.PlaneToPlane(Plane.WorldXY, projectionPlane));
                    segmentsA.Add(localSegment);
                }
                cacheHitStart.Stop();
                metrics.CacheHitMs += cacheHitStart.ElapsedMilliseconds;
                metrics.CacheHits++;
            }
            else
            {
                var cacheMissStart = Stopwatch.StartNew();
                // Seam handling applies only to closed edges; an open edge is divided from its own
                // start.
                if (baseCurve.IsClosed)
                {
                    // The first closed edge on a miss fixes the anchor at its stable seam, keeping
                    // only its XY with Z = 0.
                    if (progress.GlobalSeamAnchorXY == Point3d.Unset)
                    {
                        if (FacadeBlockEmissionService.TryGetStableClosedCurveSeamParameter(baseCurve, out double canonicalSeam))
                        {
                            baseCurve.ChangeClosedCurveSeam(canonicalSeam);
                        }
                        var seamPoint = baseCurve.PointAtStart;
                        progress.GlobalSeamAnchorXY = new Point3d(seamPoint.X, seamPoint.Y, 0d);
                    }
                    else
                    {
                        // Later edges put their seam at the point nearest the anchor at this
                        // floor's height, so division starts roughly above one another; if
                        // ClosestPoint fails the stable seam is used.
                        var desiredSeamPoint = new Point3d(
                            progress.GlobalSeamAnchorXY.X,
                            progress.GlobalSeamAnchorXY.Y,
                            minimumZ);
                        if (baseCurve.ClosestPoint(desiredSeamPoint, out double seamParameter))
                        {
                            baseCurve.ChangeClosedCurveSeam(seamParameter);
                        }
                        else if (FacadeBlockEmissionService.TryGetStableClosedCurveSeamParameter(
                                     baseCurve,
                                     out double canonicalSeam))
                        {
                            baseCurve.ChangeClosedCurveSeam(canonicalSeam);
                        }
                    }
                    // The seam is then moved along the edge by shift_A, wrapped into [0, length).
                    // Example: length 20000 and shift -1500 give -1500 % 20000 = -1500, plus
                    // 20000, so the seam moves to 18500. The anchor keeps the unshifted seam.
                    if (Math.Abs(shift_A) > tolerance)
                    {
                        var seamMapVectorStart = Stopwatch.StartNew();
                        var length = baseCurve.GetLength();
                        if (length > tolerance)
                        {
                            var distAlongPosition = shift_A % length;
                            if (distAlongPosition < 0)
                            {
                                distAlongPosition += length;
                            }
                            if (baseCurve.LengthParameter(distAlongPosition, out double vectorTrimParam))
                            {
                                baseCurve.ChangeClosedCurveSeam(vectorTrimParam);
                            }
                        }
                        seamMapVectorStart.Stop();
                        metrics.SeamShiftMs += seamMapVectorStart.ElapsedMilliseconds;
                    }
                }
                // A zero width yields no segments, and the input then emits nothing.
                segmentsA = TrimAlternatingSegments(baseCurve, width_1, width_2);
                if (!string.IsNullOrWhiteSpace(divisionCacheKey))
                {
                    // The entry stores the seamed bottom edge and segments moved into WorldXY; it
                    // is saved only if the edge copy exists.
                    var cachedEntry = new CachedDivisionData
                    {
                        BottomEdgeLocal = baseCurve.DuplicateCurve(),
                        DivisionParams = new List<double>(),
                        PanelSegmentsLocal = segmentsA
                            .Where(s => s != null)
                            .Select(s =>
                            {
                                // The copy that is returned has already been moved to WorldXY.
                                var d = s.DuplicateCurve();
                                d?.Transform(Transform.PlaneToPlane(projectionPlane, Plane.WorldXY));
                                return d;
                            })
                            .Where(s => s != null)
                            .ToList()
                    };
                    if (cachedEntry.BottomEdgeLocal != null)
                    {
                        cachedEntry.BottomEdgeLocal.Transform(Transform.PlaneToPlane(projectionPlane, Plane.WorldXY));
                        divisionCache[divisionCacheKey] = cachedEntry;
                    }
                }
                cacheMissStart.Stop();
                metrics.CacheMissMs += cacheMissStart.ElapsedMilliseconds;
                metrics.CacheMisses++;
            }
            // Width pieces that turn a corner are split at the kink, so one piece can become
            // several panels.
            var atomicSegments = ExplodeToAtomicSegments(segmentsA, tolerance);
            // An input with no pieces ends silently: no failure is counted, and FloorHeights
            // already holds an entry with no matching DivisionCurves entry.
            if (atomicSegments.Count == 0) return;
            DivisionCurves.Add(baseCurve);
            DivisionParameters.Add(BuildOrderedUniqueStartParams(baseCurve, atomicSegments));
            metrics.TotalSegments += atomicSegments.Count;
            EmitPanelsFromSegments(
                atomicSegments,
                sourceIdentitySeed,
                emitter,
                tolerance,
                height,
                direction,
                metrics,
                progress);
        }

        /// <summary>
        /// For each smooth piece, builds a placement plane at its start with X along the start
        /// tangent and Y up, derives a definition key from quantized length, turn angles, height
        /// and a shape signature, and emits an instance through FacadeEmissionPipeline. Panel
        /// geometry is built in the factory callback, only when the pipeline invokes it. Floors and
        /// _panelBreps are then updated by the returned unique index.
        /// </summary>
        private void EmitPanelsFromSegments(
            List<Curve> atomicSegments,
            string sourceIdentitySeed,
            FacadeBlockEmissionService emitter,
            double tolerance,
            double height,
            Vector3d direction,
            ExecutionMetrics metrics,
            FloorProgress progress)
        {
            for (int j = 0; j < atomicSegments.Count; j++)
            {
                var segment = atomicSegments[j];
                double length = segment.GetLength();
                Brep localPanelBrep = null;
                var frameStart = segment.PointAtStart;
                var frameTangentStart = segment.TangentAtStart;
                var frameTangentEnd = segment.TangentAtEnd;
                // Turn from the start tangent to the end tangent, measured in the plane spanned by
                // the start tangent and its horizontal perpendicular; a straight piece gives 0.
                double planarHingeAngle = Vector3d.VectorAngle(
                    frameTangentStart,
                    frameTangentEnd,
                    new Plane(
                        frameStart,
                        frameTangentStart,
                        Vector3d.CrossProduct(frameTangentStart, Vector3d.ZAxis)));
                var basePlane = new Plane(
                    segment.PointAtStart,
                    frameTangentStart,
                    Vector3d.ZAxis);
                // Angle between the start and mid tangents catches curvature that a piece with
                // matching start and end tangents would otherwise hide.
                segment.LengthParameter(segment.GetLength() * 0.5, out double midT);
                var midTangent = segment.TangentAt(midT);
                double midHingeAngle = Vector3d.VectorAngle(frameTangentStart, midTangent);
                // Length and height are grouped into steps of 10 mm, or ten times the tolerance if
                // that is larger, so near-equal panels share a key.
                var lengthQuantum = Math.Max(DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits(10d), tolerance * 10d);
                var heightTolerance = Math.Max(DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits(10d), tolerance * 10d);
                // Angles are grouped into 2-degree steps.
                const double flatOffsetAngleQuantum = Math.PI / 90.0;
                var quantizedLength = QuantizeStable(length, lengthQuantum);
                var quantizedPlanarHingeAngle = QuantizeStable(NormalizeAngleForSignature(planarHingeAngle), flatOffsetAngleQuantum);
                var quantizedMidHingeAngle = QuantizeStable(NormalizeAngleForSignature(midHingeAngle), flatOffsetAngleQuantum);
                var quantizedHeight = QuantizeStable(height, heightTolerance);
                // Curved whenever either quantized angle is anything other than 0.
                bool hasCurvedWallCoverage =
                    Math.Abs(quantizedPlanarHingeAngle) > flatOffsetAngleQuantum * 0.5 ||
                    Math.Abs(quantizedMidHingeAngle) > flatOffsetAngleQuantum * 0.5;
                // The shape signature is computed relative to the placement plane, so it does not
                // depend on where the piece sits in the world.
                string planarShapeSignature = BaseOperation.BuildPanelSegmentShapeSignature(
                    segment,
                    basePlane,
                    tolerance);
                var definitionKey = FacadeSignatureService.BuildKey(
                    Name,
                    new[]
                    {
                        new FacadeSignatureParam("len", quantizedLength),
                        new FacadeSignatureParam("ang", quantizedPlanarHingeAngle),
                        new FacadeSignatureParam("mid", quantizedMidHingeAngle),
                        new FacadeSignatureParam("h", quantizedHeight),
                        new FacadeSignatureParam("curved", hasCurvedWallCoverage ? 1d : 0d),
                        new FacadeSignatureParam("shape", planarShapeSignature)
                    });
                // Trace lines are written for every segment before emission, whether or not the
                // definition is new.
                WriteDefinitionKeyTrace(
                    sourceIdentitySeed,
                    progress.CurrentFloorIndex,
                    j,
                    definitionKey);
                var uniqueCheckStart = Stopwatch.StartNew();
                uniqueCheckStart.Stop();
                metrics.UniqueCheckMs += uniqueCheckStart.ElapsedMilliseconds;
                var addUniqueStart = Stopwatch.StartNew();
                // The factory extrudes the segment upward and moves the result from basePlane into
                // WorldXY, so the definition holds local geometry and basePlane places the
                // instance.
                var panelResult = FacadeEmissionPipeline.EmitRawDefinitionInstance(
                    emitter,
                    definitionKey,
                    basePlane,
                    () =>
                    {
                        var panelSurface = Surface.CreateExtrusion(segment, direction);
                        if (panelSurface == null)
                        {
                            return null;
                        }
                        panelSurface.Transform(Transform.PlaneToPlane(basePlane, Plane.WorldXY));
                        var panelBrep = panelSurface.ToBrep();
                        if (panelBrep == null)
                        {
                            return null;
                        }
                        // Captured so the brep built here can be registered by unique index after
                        // emission; it stays null if the factory is not invoked or fails.
                        localPanelBrep = panelBrep;
                        return new FacadeDefinitionPayload
                        {
                            LocalCanonicalBreps = new List<Brep> { panelBrep },
                            DisplayTags = new List<string> { "metal" }
                        };
                    },
                    $"offset_dynamic_floor_{progress.CurrentFloorIndex}",
                    false);
                addUniqueStart.Stop();
                if (panelResult.Emitted)
                {
                    if (localPanelBrep != null)
                    {
                        FacadeDependencyStreamContract.RegisterUniqueByIndex(
                            _panelBreps,
                            panelResult.UniqueIndex,
                            localPanelBrep,
                            panel => panel?.DuplicateBrep());
                    }
                    // Indexing Floors by UniqueIndex assumes each new definition gets the next
                    // index, so Floors stays in step with new-definition order; each entry
                    // collects the floor of every placement of that definition.
                    if (panelResult.IsNew)
                    {
                        // This timing includes building the geometry inside the factory.
                        metrics.AddUniqueMs += addUniqueStart.ElapsedMilliseconds;
                        Floors.Add(new List<int> { progress.CurrentFloorIndex });
                        metrics.UniqueBlocksCreated++;
                    }
                    else
                    {
                        metrics.AddExistingMs += addUniqueStart.ElapsedMilliseconds;
                        Floors[panelResult.UniqueIndex].Add(progress.CurrentFloorIndex);
                    }
                }
            }
        }

        /// <summary>
        /// Maps any finite angle into [0, 2π) so directions differing by whole turns give the same
        /// value; NaN and infinities become 0. Example: -0.1 becomes 2π - 0.1 ≈ 6.183.
        /// </summary>
        private static double NormalizeAngleForSignature(double angle)
        {
            if (double.IsNaN(angle) || double.IsInfinity(angle))
            {
                return 0;
            }

            const double twoPi = 2 * Math.PI;
            double normalized = angle % twoPi;
            if (normalized < 0)
            {
                normalized += twoPi;
            }

            return normalized;
        }

        /// <summary>
        /// Snaps value to the nearest multiple of quantum, halves away from zero, after nudging it
        /// outward by a relative 1e-9 so a value a rounding error short of a midpoint rounds like
        /// the midpoint. Example with quantum 10: 1234.5 scales to 123.45 and gives 1230; 1235
        /// scales to 123.5 and gives 1240. The quantum is floored at 1e-12 so the division never
        /// divides by zero.
        /// </summary>
        private static double QuantizeStable(double value, double quantum)
        {
            double safeQuantum = Math.Max(quantum, 1e-12);
            double scaled = value / safeQuantum;
            double epsilon = 1e-9 * Math.Max(1.0, Math.Abs(scaled));
            double biased = scaled + (scaled >= 0 ? epsilon : -epsilon);
            return Math.Round(biased, 0, MidpointRounding.AwayFromZero) * safeQuantum;
        }
    }
}
