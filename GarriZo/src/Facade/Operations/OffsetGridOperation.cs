/*
 * Builds a panel grid around each floor of a facade. For every input brep it finds the floor's
 * flat bottom outline, either from the floor-plate dependency or from the brep's lowest face. It
 * offsets that outline by Offset and cuts each segment of the offset curve into bays close to
 * Width. Each bay is extruded upward by the brep's height and emitted as a block definition, keyed
 * by a quantized shape signature so matching panels share one definition. Execute runs
 * TryGetFloorBoundary, TryGetDivisionData and ExplodeToAtomicSegments in that order for each
 * input, and the chooser helpers decide which of the two offset results to keep. A per-run string
 * cache lets floors with the same plan outline reuse one division result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GarriZo.Parameter_Interfaces;
using Rhino.Geometry;
using GarriZo.Core.Validation;
using GarriZo.Facade.Telemetry;
using GarriZo.Facade.Operation_Interfaces;

namespace GarriZo.Facade.Operations
{
    /// <summary>
    /// Execute fills the inherited collections Floors, DivisionCurves, DivisionParameters,
    /// FloorHeights and _panelBreps, and ResetData empties them. Shift is applied only to floors
    /// whose running floor index is odd, which staggers panel joints between alternate levels.
    /// </summary>
    public class OffsetGridOperation : OffsetDivisionBaseOperation
    {
        /// <summary>
        /// Division result stored in the WorldXY-local frame of a floor's projection plane, so it
        /// can be mapped back onto any floor whose outline produced the same cache key. The stored
        /// curves are copies, and readers duplicate them before transforming so the entry itself
        /// never moves.
        /// </summary>
        sealed class CachedDivisionData
        {
            public Curve BottomEdgeLocal { get; set; }
            /// <summary>
            /// Sorted parameters on BottomEdgeLocal at every bay boundary, collapsed when within
            /// 1e-9. The mapping into the local frame is rigid, so these parameters keep pointing
            /// at the same places on the edge.
            /// </summary>
            public List<double> DivisionParams { get; set; } = new List<double>();
            public List<Curve> PanelSegmentsLocal { get; set; } = new List<Curve>();
        }

        private DoubleParameter _offset { get; set; }
        private DoubleParameter _width { get; set; }
        private DoubleParameter _shift { get; set; }
        public override string Name => "OffsetGridOperation";
        public override string Description => "Create offset panel grids using fixed width and per-floor shift controls.";

        /// <summary>
        /// Execute reads AllBottomEdges from this dependency by input index. The preferred boundary
        /// path in TryGetFloorBoundary depends on it.
        /// </summary>
        public static Type[] RequiredDependencies() => new[] { typeof(CreateFloorPlateBlockOperation) };

        /// <summary>
        /// There are no uniqueness keys, and CheckUniqueness reports -1 for every candidate. Panel
        /// reuse is decided instead by the signature key each panel gets in Execute.
        /// </summary>
        public override IEnumerable<object> UniquenessKeys => System.Array.Empty<object>();

        public OffsetGridOperation() { }

        /// <summary>
        /// Only this constructor creates the three parameters; the parameterless constructor leaves
        /// _offset, _width and _shift unset.
        /// </summary>
        public OffsetGridOperation(FacadeCompositeOperation parentOperation, LayerUtils layerUtils)
        {
            LayerUtils = layerUtils;
            _offset = new DoubleParameter("Offset", "Offset", "The offset distance from the edge of the input brep to the inside of the offset geometry.", this, 1000, 0, 5000);
            _width = new DoubleParameter("Width", "Width", "The desired panel width.", this, 1000, 0, 5000);
            // Shift may be negative. TryGetDivisionData treats it as an arc length when it moves
            // the seam of a closed offset curve.
            _shift = new DoubleParameter("Shift", "Shift", "The shift distance of odd number floor panels along the edge curve.", this, 0, -5000, 5000);
            ParentOperation = parentOperation;
        }

        public override List<IUIParameter> GetParameters() => new List<IUIParameter> { _offset, _width, _shift };

        /// <summary>
        /// Clears every collection Execute appends to; without it, a rebuild would append a second
        /// set of floors and curves after the first.
        /// </summary>
        protected override void ResetData()
        {
            _panelBreps.Clear();
            Floors.Clear();
            DivisionCurves.Clear();
            DivisionParameters.Clear();
            FloorHeights.Clear();
        }

        protected override int CheckUniqueness(object candidateKey, double tolerance) => -1;

        /// <summary>
        /// Wraps an angle into [0, 2π) and snaps values within toleranceRadians of 0 or of a full
        /// turn to 0, so tangents that differ only by floating noise give the same signature. NaN
        /// or infinity returns 0. Example: -0.01 with tolerance 0.03 first becomes 2π − 0.01, which
        /// lies within tolerance of 2π, so the result is 0.
        /// </summary>
        static double NormalizeWrappedAngleRadians(double angle, double toleranceRadians)
        {
            if (double.IsNaN(angle) || double.IsInfinity(angle))
                return 0.0;

            double turn = 2.0 * Math.PI;
            // In C# the % operator keeps the sign of the dividend, so a negative remainder is
            // lifted into range by adding one turn.
            double normalized = angle % turn;
            if (normalized < 0.0)
                normalized += turn;

            if (Math.Abs(normalized) <= toleranceRadians)
                return 0.0;
            if (Math.Abs(normalized - turn) <= toleranceRadians)
                return 0.0;

            return normalized;
        }

        /// <summary>
        /// Rounds value to the nearest multiple of the step, where the step is never below
        /// SqrtEpsilon, so a zero tolerance cannot divide by zero. Example: 920.004 with step 10
        /// gives round(92.0004) × 10 = 920.
        /// </summary>
        static double QuantizeStable(double value, double tolerance)
        {
            double step = Math.Max(tolerance, Rhino.RhinoMath.SqrtEpsilon);
            return Math.Round(value / step) * step;
        }

        /// <summary>
        /// Summarizes the floor outline in the projection plane's local frame. The summary covers
        /// the parameters, tolerance, length, area, XY bounding box, segment count, orientation and
        /// start tangent angle, each rounded. Because the curve is mapped to WorldXY first, two
        /// floors with the same plan outline at different elevations give the same key and share
        /// cached data. Returns null when there is no curve or it cannot be duplicated, which
        /// disables caching for that call.
        /// </summary>
        static string BuildDivisionCacheKey(
            Curve projectedCurve,
            Plane projectionPlane,
            double offset,
            double width,
            double shift,
            double tolerance)
        {
            if (projectedCurve == null)
                return null;

            // Works on a copy so the caller's boundary is not moved into the local frame.
            Curve local = projectedCurve.DuplicateCurve();
            if (local == null)
                return null;

            _ = local.Transform(Transform.PlaneToPlane(projectionPlane, Plane.WorldXY));

            BoundingBox bb = local.GetBoundingBox(true);
            AreaMassProperties amp = AreaMassProperties.Compute(local);
            // A null result from AreaMassProperties.Compute records the area as 0 in the key.
            double area = amp == null ? 0.0 : Math.Abs(amp.Area);

            int segCount = local.DuplicateSegments()?.Length ?? 0;
            double length = local.GetLength();
            // Orientation enters the key as the enum's integer value, so the same outline
            // traversed the other way gets a different key. Open curves record 0.
            int orientation = local.IsClosed ? (int)local.ClosedCurveOrientation(Plane.WorldXY) : 0;

            // The tangent is flattened to XY so the angle describes only the plan direction at the
            // seam; a zero or invalid tangent records 0.
            Vector3d tangent = local.TangentAtStart;
            tangent.Z = 0.0;
            double tangentAngle = tangent.IsValid && !tangent.IsZero
                ? Math.Atan2(tangent.Y, tangent.X)
                : 0.0;

            // Offsets, sizes and bounds are rounded to 2–3 decimals, so outlines whose length or
            // bounds differ by less than about 0.005 still share a key.
            return string.Join("|",
                Math.Round(offset, 3).ToString("F3"),
                Math.Round(width, 3).ToString("F3"),
                Math.Round(shift, 3).ToString("F3"),
                Math.Round(tolerance, 6).ToString("F6"),
                Math.Round(length, 2).ToString("F2"),
                Math.Round(area, 2).ToString("F2"),
                Math.Round(bb.Min.X, 2).ToString("F2"),
                Math.Round(bb.Min.Y, 2).ToString("F2"),
                Math.Round(bb.Max.X, 2).ToString("F2"),
                Math.Round(bb.Max.Y, 2).ToString("F2"),
                segCount.ToString(),
                orientation.ToString(System.Globalization.CultureInfo.InvariantCulture),
                Math.Round(tangentAngle, 3).ToString("F3", System.Globalization.CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Splits each curve at its interior C1 discontinuities (kinks) so every returned piece is
        /// smooth; breaks within tolerance of either end are ignored. Null, invalid and short
        /// curves or pieces are dropped. Example: a three-line polyline gives the break list [T0,
        /// k1, k2, T1] and three line pieces.
        /// </summary>
        static List<Curve> ExplodeToAtomicSegments(IEnumerable<Curve> segments, double tolerance)
        {
            var output = new List<Curve>();
            if (segments == null)
                return output;

            foreach (Curve source in segments)
            {
                if (source == null || !source.IsValid)
                    continue;

                Interval srcDomain = source.Domain;

                var breakParams = new List<double> { srcDomain.T0 };
                double nd = srcDomain.T0;
                // nd advances to each hit, so the search never returns the same discontinuity
                // twice. The loop stops once what remains of the domain is within tolerance of the
                // end.
                while (source.GetNextDiscontinuity(Continuity.C1_locus_continuous, nd, srcDomain.T1, out double dParam))
                {
                    if (dParam > srcDomain.T0 + tolerance && dParam < srcDomain.T1 - tolerance)
                        breakParams.Add(dParam);
                    nd = dParam;
                    if (srcDomain.T1 - nd <= tolerance)
                        break;
                }
                breakParams.Add(srcDomain.T1);

                // Only the two end parameters means no kink was found, so the curve is kept whole
                // instead of trimmed.
                if (breakParams.Count <= 2)
                {
                    if (!source.IsShort(tolerance))
                        output.Add(source);
                    continue;
                }

                for (int i = 0; i < breakParams.Count - 1; i++)
                {
                    double a = breakParams[i];
                    double b = breakParams[i + 1];
                    if (b - a <= tolerance)
                        continue;

                    Curve piece = source.Trim(new Interval(a, b));
                    if (piece == null || !piece.IsValid || piece.IsShort(tolerance))
                        continue;

                    output.Add(piece);
                }
            }

            return output;
        }

        /// <summary>
        /// Computes the offset bottom edge for one floor and cuts each of its segments into bays
        /// near the requested width. The edge and bay curves are returned in the floor's projection
        /// plane, taken either from divisionCache or freshly computed and then stored. Returns
        /// false only when a cached edge is null or no base curve could be built; both cases are
        /// reported as recoverable issues.
        /// </summary>
        private bool TryGetDivisionData(
            int inputIndex,
            int floorIndex,
            Curve joined,
            Plane projectionPlane,
            double offset,
            double width,
            double shift,
            double floorWindingSign,
            double tolerance,
            Dictionary<string, CachedDivisionData> divisionCache,
            out Curve bottomEdge,
            out List<Curve> panelSegments)
        {
            // Inline local function: adds parameter at arc-length s on curve c to accumulator acc.
            static void AddParamAtArcLen(Curve c, double s, List<double> acc)
            {
                // LengthParameter maps an arc length measured from the curve start to a parameter;
                // when it fails nothing is added, so the list can hold fewer entries than there
                // are stations.
                if (c.LengthParameter(s, out double t))
                    acc.Add(t);
            }

            bottomEdge = null;
            panelSegments = new List<Curve>();

            // A clockwise boundary (-1) keeps the offset positive, a counter-clockwise one (+1)
            // negates it, and an undefined winding (0) is treated as +1. Example: offset 1000 on a
            // counter-clockwise floor gives preferredSignedOffset = -1000.
            double normalizedWinding = Math.Abs(floorWindingSign) > 1e-9 ? Math.Sign(floorWindingSign) : 1.0;
            double preferredSignedOffset = offset * -normalizedWinding;
            double signedOffset = preferredSignedOffset;

            // The key uses the preferred sign, computed before any direction check. A cache hit
            // therefore returns whatever direction the earlier computation for the same outline
            // finally picked.
            string divisionCacheKey = BuildDivisionCacheKey(
                joined,
                projectionPlane,
                signedOffset,
                width,
                shift,
                tolerance);
            if (!string.IsNullOrWhiteSpace(divisionCacheKey) &&
                divisionCache.TryGetValue(divisionCacheKey, out CachedDivisionData cachedDivision))
            {
                // Cached curves live in the local frame and are duplicated before being moved
                // back, so the entry stays intact for later hits.
                bottomEdge = cachedDivision.BottomEdgeLocal?.DuplicateCurve();
                if (bottomEdge == null)
                {
                    ReportRecoverableIssue(
                        RebuildErrorCode.OperationFailed,
                        "Offset grid: cached bottom edge was null.",
                        string.Empty);
                    return false;
                }

                _ = bottomEdge.Transform(Transform.PlaneToPlane(Plane.WorldXY, projectionPlane));

                panelSegments = new List<Curve>(cachedDivision.PanelSegmentsLocal.Count);
                for (int i = 0; i < cachedDivision.PanelSegmentsLocal.Count; i++)
                {
                    Curve localSeg = cachedDivision.PanelSegmentsLocal[i]?.DuplicateCurve();
                    if (localSeg == null)
                        continue;
                    _ = localSeg.Transform(Transform.PlaneToPlane(Plane.WorldXY, projectionPlane));
                    panelSegments.Add(localSeg);
                }

                FacadePipelineTrace.Log(
                    "offset_grid_division_cache_hit",
                    ("input", inputIndex),
                    ("floor", floorIndex),
                    ("segments", panelSegments.Count),
                    ("cacheKey", divisionCacheKey));
                return true;
            }

            Curve baseCurve = null;
            Curve positiveOffsetCandidate = null;
            Curve negativeOffsetCandidate = null;
            // An offset within tolerance keeps a copy of the boundary itself. Otherwise both
            // offset directions are built and ChooseOutwardOffsetSign picks one, setting baseCurve
            // to that candidate or to null when neither exists.
            if (Math.Abs(offset) <= tolerance)
            {
                baseCurve = joined.DuplicateCurve();
            }
            else
            {
                double absoluteOffset = Math.Abs(offset);
                if (absoluteOffset <= tolerance)
                {
                    baseCurve = joined.DuplicateCurve();
                    signedOffset = 0.0;
                }
                else
                {
                    negativeOffsetCandidate = JoinFirstValidOffset(joined, projectionPlane, -absoluteOffset, tolerance);
                    positiveOffsetCandidate = JoinFirstValidOffset(joined, projectionPlane, absoluteOffset, tolerance);
                    signedOffset = ChooseOutwardOffsetSign(
                        joined,
                        projectionPlane,
                        negativeOffsetCandidate,
                        positiveOffsetCandidate,
                        preferredSignedOffset,
                        tolerance,
                        out baseCurve);
                }
            }

            // A null baseCurve (no usable candidate or a failed copy) ends this floor as a
            // recoverable failure.
            if (baseCurve == null)
            {
                ReportRecoverableIssue(RebuildErrorCode.OperationFailed, "Offset grid: failed to offset/join bottom edge.", string.Empty);
                return false;
            }

            // Second check, for closed outlines only: the chosen offset is sampled against the
            // original boundary. If most samples fall inside, the other candidate is tried, and
            // the code switches to it when at least as many of its samples are outside as inside.
            // Open outlines skip this because containment needs a closed boundary.
            if (Math.Abs(offset) > tolerance && joined.IsClosed)
            {
                OffsetContainmentStats offsetStats = GetOffsetContainmentStats(baseCurve, joined, projectionPlane, tolerance);
                bool chosenInside = offsetStats.InsideCount > offsetStats.OutsideCount;
                FacadePipelineTrace.Log(
                    "offset_grid_offset_direction_probe",
                    ("input", inputIndex),
                    ("floor", floorIndex),
                    ("selectedSign", Math.Sign(signedOffset)),
                    ("preferredSign", Math.Sign(preferredSignedOffset)),
                    ("inside", offsetStats.InsideCount),
                    ("outside", offsetStats.OutsideCount),
                    ("coincident", offsetStats.CoincidentCount),
                    ("unknown", offsetStats.UnknownCount));

                if (chosenInside)
                {
                    Curve alternate = null;
                    // The alternate is the candidate of the opposite sign; a zero sign matches the
                    // first branch and takes the positive candidate.
                    if (Math.Sign(signedOffset) <= 0 &&
                        positiveOffsetCandidate != null &&
                        positiveOffsetCandidate.IsValid)
                    {
                        alternate = positiveOffsetCandidate;
                    }
                    else if (Math.Sign(signedOffset) >= 0 &&
                             negativeOffsetCandidate != null &&
                             negativeOffsetCandidate.IsValid)
                    {
                        alternate = negativeOffsetCandidate;
                    }

                    if (alternate != null)
                    {
                        OffsetContainmentStats alternateStats = GetOffsetContainmentStats(alternate, joined, projectionPlane, tolerance);
                        // Uses >=, so a tie between outside and inside samples still counts as
                        // outward.
                        bool alternateOutward = alternateStats.OutsideCount >= alternateStats.InsideCount;
                        FacadePipelineTrace.Log(
                            "offset_grid_offset_direction_alternate_probe",
                            ("input", inputIndex),
                            ("floor", floorIndex),
                            ("altInside", alternateStats.InsideCount),
                            ("altOutside", alternateStats.OutsideCount),
                            ("altCoincident", alternateStats.CoincidentCount),
                            ("altUnknown", alternateStats.UnknownCount),
                            ("altLooksOutward", alternateOutward ? 1 : 0));

                        if (alternateOutward)
                        {
                            baseCurve = alternate;
                            // Only the sign flips; the magnitude stays the absolute offset.
                            signedOffset = -signedOffset;
                            FacadePipelineTrace.Log(
                                "offset_grid_offset_direction_corrected",
                                ("input", inputIndex),
                                ("floor", floorIndex),
                                ("newSign", Math.Sign(signedOffset)),
                                ("reason", "selected_candidate_looked_inward"));
                        }
                    }
                }
            }

            // On a closed curve the seam moves to the point at arc length shift from the current
            // start, which changes where the segment list and therefore the bay layout begins. If
            // LengthParameter fails the seam is left alone, and open curves ignore shift.
            if (baseCurve.IsClosed && Math.Abs(shift) > tolerance)
            {
                if (baseCurve.LengthParameter(shift, out double seamParameter))
                {
                    baseCurve.ChangeClosedCurveSeam(seamParameter);
                }
            }

            CurveSimplifyOptions simplifyOptions = CurveSimplifyOptions.All;
            // Simplify merges and cleans segments within the geometry and facade angle tolerances;
            // a null result falls back to the unsimplified curve.
            bottomEdge = baseCurve.Simplify(
                simplifyOptions,
                tolerance,
                FacadeOperation.GetFacadeAngleToleranceRadians());
            if (bottomEdge == null)
                bottomEdge = baseCurve;

            // Each segment is divided on its own, so bay boundaries always fall on segment ends as
            // well as at equal steps inside each segment.
            Curve[] bottomEdgeSegments = bottomEdge.DuplicateSegments();
            // snapTol decides which segments count as slivers and which cut stations are too close
            // together to keep.
            double snapTol = FacadeOperation.GetFacadeGeometryTolerance(0.05);
            panelSegments = new List<Curve>();
            var divisionParams = new List<double>(256);
            // segStart accumulates arc length along bottomEdge so that stations on one segment can
            // be turned into parameters on the whole edge.
            double segStart = 0.0;
            int segIndex = -1;
            foreach (Curve seg in bottomEdgeSegments)
            {
                segIndex++;
                if (seg == null) continue;
                double segLen = seg.GetLength();

                // Short segments are almost certainly split artifacts, not real edges.
                // Treat their length as panel-boundary advance only; never emit them.
                if (segLen <= snapTol)
                {
                    segStart += segLen;
                    continue;
                }

                // Bay count is segment length over width, rounded to the nearest whole number and
                // at least 1, and the bays are stretched or squeezed to fit exactly. Example:
                // segLen 4600 and width 1000 give ratio 4.6, so 5 bays of 920; segLen 400 gives 1
                // bay of 400. A zero width falls back to snapTol as the divisor.
                double nominal = Math.Max(width, snapTol);
                double ratio = segLen / nominal;
                int bays = (int)Math.Round(ratio);
                if (bays < 1)
                    bays = 1;

                double step = segLen / bays;

                // Curve type and arc radius feed only the trace entry below.
                bool isLinear = seg.IsLinear(snapTol);
                string curveType = isLinear ? "line" : seg.GetType().Name;
                double arcRadius = 0.0;
                if (!isLinear && seg.TryGetArc(out Arc arc, snapTol))
                    arcRadius = arc.Radius;
                FacadePipelineTrace.Log(
                    "offset_grid_division_segment_decision",
                    ("input", inputIndex),
                    ("floor", floorIndex),
                    ("segmentIndex", segIndex),
                    ("curveType", curveType),
                    ("isLinear", isLinear),
                    ("arcRadius", arcRadius),
                    ("segLen", segLen),
                    ("nominal", nominal),
                    ("ratio", ratio),
                    ("bays", bays),
                    ("step", step),
                    ("offset", signedOffset),
                    ("width", width),
                    ("shift", shift),
                    ("tol", snapTol));

                double start = 0.0;
                if (step > snapTol)
                {
                    if (start >= segLen - snapTol) start = 0.0;
                    if (start < 0.0) start = 0.0;
                }
                else
                {
                    start = 0.0;
                }

                // segParams holds the cut parameters on this segment: t0 and t1 bracket it, and
                // interior stations are added at multiples of step.
                var segParams = new List<double>(bays + 2);
                double t0 = seg.Domain.T0;
                double t1 = seg.Domain.T1;
                segParams.Add(t0);

                double segStartGlobal = segStart;
                double segEnd = segStart + segLen;
                AddParamAtArcLen(bottomEdge, segStartGlobal, divisionParams);
                // Stations run from 0 while more than snapTol of the segment remains, so no
                // station lands on the end already covered by t1. Example with 5 bays of 920:
                // stations 0, 920, 1840, 2760, 3680. The station at 0 repeats t0, and the
                // resulting zero-length pair is skipped when trimming.
                double ds = start;
                while (ds < segLen - snapTol)
                {
                    if (seg.LengthParameter(ds, out double dt))
                    {
                        segParams.Add(dt);
                    }

                    // The same stations are also recorded as global parameters on bottomEdge
                    // through the accumulated arc length.
                    AddParamAtArcLen(bottomEdge, segStartGlobal + ds, divisionParams);
                    ds += step;
                }
                segParams.Add(t1);

                // Sorting turns each consecutive pair into a forward interval for Trim.
                segParams.Sort();

                AddParamAtArcLen(bottomEdge, segEnd, divisionParams);

                // Each consecutive pair becomes one bay curve. Pairs closer than snapTol in
                // parameter space and pieces no longer than snapTol are dropped.
                for (int i = 0; i + 1 < segParams.Count; i++)
                {
                    double a = segParams[i];
                    double b = segParams[i + 1];
                    if (b - a <= snapTol)
                        continue;

                    Curve piece = seg.Trim(new Interval(a, b));
                    if (piece == null || !piece.IsValid || piece.GetLength() <= snapTol)
                        continue;

                    panelSegments.Add(piece);
                }

                segStart += segLen;
            }

            FacadePipelineTrace.Log(
                "offset_grid_division_result",
                ("input", inputIndex),
                ("floor", floorIndex),
                ("segmentCount", panelSegments.Count),
                ("bottomEdgeLen", bottomEdge?.GetLength() ?? 0.0),
                ("closed", bottomEdge?.IsClosed ?? false),
                ("offset", signedOffset),
                ("width", width),
                ("shift", shift));

            // Global parameters are sorted and collapsed when within 1e-9, since one segment's end
            // and the next segment's start give the same station.
            divisionParams.Sort();
            var divParamsSerialize = new List<double>(divisionParams.Count);
            for (int i = 0; i < divisionParams.Count; i++)
            {
                if (divParamsSerialize.Count == 0 || Math.Abs(divisionParams[i] - divParamsSerialize[divParamsSerialize.Count - 1]) > 1e-9)
                    divParamsSerialize.Add(divisionParams[i]);
            }

            // The cache stores copies mapped into the projection plane's local frame, the inverse
            // of the mapping applied on a hit. Nothing is cached when the key is null or the
            // bottom edge copy fails.
            if (!string.IsNullOrWhiteSpace(divisionCacheKey))
            {
                var cacheData = new CachedDivisionData
                {
                    BottomEdgeLocal = bottomEdge.DuplicateCurve(),
                    DivisionParams = new List<double>(divParamsSerialize),
                    PanelSegmentsLocal = panelSegments
                        .Where(s => s != null)
                        .Select(s => s.DuplicateCurve())
                        .Where(s => s != null)
                        .ToList()
                };

                if (cacheData.BottomEdgeLocal != null)
                {
                    _ = cacheData.BottomEdgeLocal.Transform(Transform.PlaneToPlane(projectionPlane, Plane.WorldXY));
                    for (int i = 0; i < cacheData.PanelSegmentsLocal.Count; i++)
                    {
                        _ = cacheData.PanelSegmentsLocal[i].Transform(
                            Transform.PlaneToPlane(projectionPlane, Plane.WorldXY));
                    }

                    divisionCache[divisionCacheKey] = cacheData;
                }
            }
            return true;
        }


        /// <summary>
        /// Runs the grid over all input breps in order. For each input it finds the floor boundary,
        /// updates the running floor index, derives winding and shift, divides the edge, explodes
        /// the bays into smooth pieces, records division data, then extrudes and emits each piece.
        /// Inputs that fail at the boundary or division step are counted in failedInputIndex and
        /// skipped; the cache lives only for this call.
        /// </summary>
        protected override void Execute(FacadeZone context)
        {
            var divisionCache = new Dictionary<string, CachedDivisionData>(StringComparer.Ordinal);
            var emission = new FacadeBlockEmissionService(this, context);
            CreateFloorPlateBlockOperation floorplateOp = GetDependency<CreateFloorPlateBlockOperation>();

            // Counts floor levels, not inputs: several breps at one elevation share one index.
            int totalFloorIndex = 0;
            int failedInputIndex = 0;
            
            // Holds the height of the input that started the current level and serves as the
            // vertical gap threshold for detecting the next level.
            double lastFloorArea = 0.0;
            double geometryTolerance = FacadeOperation.GetFacadeGeometryTolerance(0.05);

            double lastFloorZHeight = 0.0;
            double tallestFloorZ = 0.0;
            // TopFloor starts at the last input index and is replaced by the floor index of the
            // highest base Z seen above 0.
            TopFloor = ParentOperation.InputBreps.Count - 1;

            for (int i = 0; i < ParentOperation.InputBreps.Count; i++)
            {
                Brep inputBrep = ParentOperation.InputBreps[i];

                if (!TryGetFloorBoundary(
                        i,
                        inputBrep,
                        floorplateOp,
                        geometryTolerance,
                        out var baseBoundaryCurve,
                        out double lowestZ,
                        out Plane projectionPlane,
                        out double floorHeight))
                {
                    failedInputIndex++;
                    continue;
                }

                FloorHeights.Add(floorHeight);

                if (lastFloorArea == 0.0)
                    lastFloorArea = floorHeight;

                // A new level starts when this input's base Z differs from the previous input's by
                // more than that height minus 1 mm. Example: height 3000 mm, previous base 0, this
                // base 3000 gives 3000 > 2999, so the index advances; a second brep at 3000 gives
                // a gap of 0 and stays on the level. The first input never advances the index, and
                // because only the previous input is compared, the indices depend on input order.
                if (i != 0 && Math.Abs(lowestZ - lastFloorZHeight) > lastFloorArea - DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits(1.0))
                {
                    totalFloorIndex++;
                    lastFloorArea = floorHeight;
                }

                lastFloorZHeight = lowestZ;
                if (lowestZ > tallestFloorZ)
                {
                    tallestFloorZ = lowestZ;
                    TopFloor = totalFloorIndex;
                }

                // The extrusion vector: straight up by the brep's full height.
                Vector3d zAxis = Vector3d.ZAxis;
                zAxis.Unitize();
                zAxis *= floorHeight;

                // Winding is measured in the projection plane; open boundaries get 0, which
                // TryGetDivisionData treats like counter-clockwise.
                CurveOrientation floorBoundaryOrientation = baseBoundaryCurve.IsClosed
                    ? baseBoundaryCurve.ClosedCurveOrientation(projectionPlane)
                    : CurveOrientation.Undefined;
                double floorWindingSign = floorBoundaryOrientation == CurveOrientation.Clockwise
                    ? -1.0
                    : (floorBoundaryOrientation == CurveOrientation.CounterClockwise ? 1.0 : 0.0);
                double floorShift = totalFloorIndex % 2 == 1 ? _shift.Value : 0.0;

                if (!TryGetDivisionData(
                        i,
                        totalFloorIndex,
                        baseBoundaryCurve,
                        projectionPlane,
                        _offset.Value,
                        _width.Value,
                        floorShift,
                        floorWindingSign,
                        geometryTolerance,
                        divisionCache,
                        out Curve bottomEdge,
                        out List<Curve> divisionSegments))
                {
                    failedInputIndex++;
                    continue;
                }

                // Bay curves can still carry kinks when a bottom edge segment is itself kinked;
                // exploding makes every panel a single smooth piece before extrusion.
                List<Curve> atomicSegments = ExplodeToAtomicSegments(divisionSegments, geometryTolerance);
                // An empty result skips the floor without recording division data and without
                // counting a failure.
                if (atomicSegments.Count == 0)
                {
                    // Some floors can emit zero panel segments for a valid floor boundary.
                    // Treat this as an empty floor, not a hard operation failure.
                    continue;
                }

        // Division parameters are rebuilt from the exploded pieces by projecting each piece's
        // start onto bottomEdge, then sorting and collapsing within 1e-9. DivisionParameters and
        // DivisionCurves are appended together, so they stay index-aligned per emitted floor.
        List<double> divisionParams = new List<double>(atomicSegments.Count);
        foreach (Curve seg in atomicSegments)
        {
            if (seg == null) continue;
            if (bottomEdge.ClosestPoint(seg.PointAtStart, out double startParam))
                divisionParams.Add(startParam);
        }
        divisionParams.Sort();
        List<double> divParamsDedup = new List<double>(divisionParams.Count);
        for (int dp = 0; dp < divisionParams.Count; dp++)
        {
            if (divParamsDedup.Count == 0 || Math.Abs(divisionParams[dp] - divParamsDedup[divParamsDedup.Count - 1]) > 1e-9)
                divParamsDedup.Add(divisionParams[dp]);
        }

                DivisionParameters.Add(divParamsDedup);
                DivisionCurves.Add(bottomEdge);

                for (int j = 0; j < atomicSegments.Count; j++)
                {
                    Curve divisionSegment = atomicSegments[j];
                    if (divisionSegment == null)
                    {
                        continue;
                    }

                    // baseHeight is the panel's length along the edge in plan, not its vertical
                    // height.
                    double baseHeight = divisionSegment.GetLength();
                    Brep localPanelBrep = null;

                    Point3d midpoint = divisionSegment.PointAtStart;
                    Vector3d dirStart = divisionSegment.TangentAtStart;
                    Vector3d dirEnd = divisionSegment.TangentAtEnd;
                    // theta is the turn between the start and end tangents, theta2 the turn from
                    // the start to the midpoint tangent. Straight pieces give 0 for both; arcs
                    // give non-zero values.
                    double theta = Vector3d.VectorAngle(
                        dirStart,
                        dirEnd,
                        new Plane(midpoint, dirStart, Vector3d.CrossProduct(dirStart, Vector3d.ZAxis)));

                    Vector3d zVec = new Vector3d(0.0, 0.0, 1.0);
                    // basePlane has its origin at the piece start, X along the start tangent and Y
                    // along world Z. Panels are built here and mapped to WorldXY, so equal panels
                    // anywhere on the facade share one canonical shape.
                    Plane basePlane = new Plane(divisionSegment.PointAtStart, dirStart, zVec);

                    divisionSegment.LengthParameter(divisionSegment.GetLength() * 0.5, out double mp);
                    Vector3d tdir = divisionSegment.TangentAt(mp);
                    double theta2 = Vector3d.VectorAngle(dirStart, tdir);

                    // Length and floor height are quantized to max(10 mm, ten times the geometry
                    // tolerance) and angles to angleTol, so panels that differ only within those
                    // steps get equal keys. Example: 920.3 and 923.9 with a 10 mm step both become
                    // 920.
                    double lenTol = Math.Max(DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits(10.0), geometryTolerance * 10.0);
                    double heightTol = Math.Max(DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits(10.0), geometryTolerance * 10.0);
                    double angleTol = 0.03490658503988659;
                    double qLen = QuantizeStable(baseHeight, lenTol);
                    double qTheta = QuantizeStable(NormalizeWrappedAngleRadians(theta, angleTol), angleTol);
                    double qTheta2 = QuantizeStable(NormalizeWrappedAngleRadians(theta2, angleTol), angleTol);
                    double qHeight = QuantizeStable(floorHeight, heightTol);
                    // True when either quantized angle exceeds half of angleTol, which after
                    // quantization means at least one whole step.
                    bool curved = Math.Abs(qTheta) > angleTol * 0.5 || Math.Abs(qTheta2) > angleTol * 0.5;
                    string shapeSignature = BuildPanelSegmentShapeSignature(
                        divisionSegment,
                        basePlane,
                        geometryTolerance);
                    // The key combines the operation name, quantized sizes and angles, the curved
                    // flag and a shape signature; equal keys reuse one block definition.
                    string key = FacadeSignatureService.BuildKey(
                        Name,
                        new[]
                        {
                            new FacadeSignatureParam("len", qLen),
                            new FacadeSignatureParam("ang", qTheta),
                            new FacadeSignatureParam("mid", qTheta2),
                            new FacadeSignatureParam("h", qHeight),
                            new FacadeSignatureParam("curved", curved ? 1.0 : 0.0),
                            new FacadeSignatureParam("shape", shapeSignature)
                        });

                    // The factory lambda sets localPanelBrep only when it runs and succeeds.
                    // Otherwise localPanelBrep stays null and no panel brep is registered for this
                    // piece.
                    var emissionResult = FacadeEmissionPipeline.EmitRawDefinitionInstance(
                        emission,
                        key,
                        basePlane,
                        () =>
                        {
                            // Extrudes the piece straight up by the brep height, then moves it
                            // from basePlane into WorldXY.
                            Surface srf = Surface.CreateExtrusion(divisionSegment, zAxis);
                            if (srf == null) return null;
                            _ = srf.Transform(Transform.PlaneToPlane(basePlane, Plane.WorldXY));
                            Brep sb = srf.ToBrep();
                            if (sb == null) return null;
                            localPanelBrep = sb;
                            return new FacadeDefinitionPayload
                            {
                                LocalCanonicalBreps = new List<Brep> { sb },
                                DisplayTags = new List<string> { "metal" }
                            };
                        },
                        $"offset_grid_floor_{totalFloorIndex}",
                        emitInstance: false);
                    // When nothing was emitted, neither the panel brep nor the floor membership is
                    // recorded.
                    if (emissionResult.Emitted)
                    {
                        if (localPanelBrep != null)
                        {
                            FacadeDependencyStreamContract.RegisterUniqueByIndex(
                                _panelBreps,
                                emissionResult.UniqueIndex,
                                localPanelBrep,
                                panel => panel?.DuplicateBrep());
                        }

                        // Floors lists, for each unique definition, the floor indices that use it.
                        // A reused definition appends the current floor index, so a floor appears
                        // more than once when it has several equal panels.
                        if (emissionResult.IsNew)
                            Floors.Add(new List<int> { totalFloorIndex });
                        else
                            Floors[emissionResult.UniqueIndex].Add(totalFloorIndex);
                    }
                }
            }

            // With inputs but no block definitions the run fails, reporting the failure count and
            // a preview of recoverable issues built with limit 6; otherwise the issue flag is
            // cleared.
            if (ParentOperation?.InputBreps?.Count > 0 && FacadeBlockDefinitions.Count == 0)
            {
                ReportIssue(
                    RebuildErrorCode.OperationFailed,
                    "Offset grid: no geometry generated.",
                    $"inputs={ParentOperation.InputBreps.Count}, failures={failedInputIndex}, recoverableCount={RecoverableIssues.Count}, recoverable={BuildRecoverableIssuePreview(6)}");
                return;
            }

            SetHasIssue(false);
        }

        /// <summary>
        /// Finds the flat bottom outline of one input. The preferred source is the floor-plate
        /// dependency's bottom edge at the same index, projected onto a horizontal plane at its
        /// lowest Z and reversed when needed to match the winding of the outline from the brep's
        /// lowest face. The fallback is the outer loop of the face whose bounding-box center is
        /// lowest, joined and projected. On success, height is the full Z extent of the brep.
        /// </summary>
        private bool TryGetFloorBoundary(
            int inputIndex,
            Brep brep,
            CreateFloorPlateBlockOperation floorplateOp,
            double tolerance,
            out Curve joined,
            out double lowestZ,
            out Plane projectionPlane,
            out double height)
        {
            joined = null;
            lowestZ = 0.0;
            projectionPlane = Plane.WorldXY;
            height = 0.0;

            if (floorplateOp?.AllBottomEdges != null &&
                inputIndex >= 0 &&
                inputIndex < floorplateOp.AllBottomEdges.Count)
            {
                // Duplicated so that a later Reverse does not change the dependency's stored
                // curve.
                Curve boundary = floorplateOp.AllBottomEdges[inputIndex]?.DuplicateCurve();
                if (boundary != null && boundary.IsValid)
                {
                    BoundingBox bb = boundary.GetBoundingBox(true);
                    lowestZ = bb.Min.Z;
                    projectionPlane = new Plane(new Point3d(0.0, 0.0, lowestZ), Vector3d.ZAxis);
                    joined = Curve.ProjectToPlane(boundary, projectionPlane) ?? boundary;
                    if (joined != null && joined.IsValid)
                    {
                        Curve legacyBoundary = TryBuildLegacyBoundaryCurve(brep, tolerance, projectionPlane);
                        // The face-derived outline serves only as a winding reference; when either
                        // orientation is undefined the dependency curve keeps its direction.
                        if (legacyBoundary != null && legacyBoundary.IsClosed && joined.IsClosed)
                        {
                            CurveOrientation legacyOrientation = legacyBoundary.ClosedCurveOrientation(projectionPlane);
                            CurveOrientation dependencyOrientation = joined.ClosedCurveOrientation(projectionPlane);
                            if (legacyOrientation != CurveOrientation.Undefined &&
                                dependencyOrientation != CurveOrientation.Undefined &&
                                legacyOrientation != dependencyOrientation)
                            {
                                _ = joined.Reverse();
                            }
                        }

                        BoundingBox totalBb = brep.GetBoundingBox(true);
                        height = totalBb.Max.Z - totalBb.Min.Z;
                        return true;
                    }
                }
            }

            BrepFace bottomFace = null;
            double bottomMinZ = double.MaxValue;
            // The lowest face is chosen by bounding-box center Z, so a horizontal bottom face wins
            // over side faces, whose centers sit higher.
            foreach (BrepFace face in brep.Faces)
            {
                BoundingBox faceBb = face.DuplicateFace(true).GetBoundingBox(true);
                if (faceBb.Center.Z < bottomMinZ)
                {
                    bottomMinZ = faceBb.Center.Z;
                    bottomFace = face;
                }
            }

            if (bottomFace == null)
            {
                ReportRecoverableIssue(RebuildErrorCode.OperationFailed, "Offset grid: no valid face found for extrusion.", string.Empty);
                return false;
            }

            List<Curve> outerCurves = bottomFace.Loops
                .Where(l => l.LoopType == BrepLoopType.Outer)
                .SelectMany(l => l.To3dCurve().DuplicateSegments())
                .ToList();
            if (outerCurves.Count == 0)
            {
                ReportRecoverableIssue(RebuildErrorCode.OperationFailed, "Offset grid: failed to extract outer loop curves.", string.Empty);
                return false;
            }

            // Only the first joined curve is used; if the loop segments join into several pieces,
            // the rest are ignored.
            joined = Curve.JoinCurves(outerCurves, tolerance).FirstOrDefault();
            if (joined == null)
            {
                ReportRecoverableIssue(RebuildErrorCode.OperationFailed, "Offset grid: failed to join curves.", string.Empty);
                return false;
            }

            lowestZ = bottomMinZ;
            projectionPlane = new Plane(new Point3d(0.0, 0.0, lowestZ), Vector3d.ZAxis);
            joined = Curve.ProjectToPlane(joined, projectionPlane);

            BoundingBox totalBounds = brep.GetBoundingBox(true);
            height = totalBounds.Max.Z - totalBounds.Min.Z;
            return true;
        }

        /// <summary>
        /// Same lowest-face outer-loop extraction as the fallback path, but it reports nothing: it
        /// returns null on failure and keeps the unprojected curve when projection returns null.
        /// </summary>
        private static Curve TryBuildLegacyBoundaryCurve(Brep brep, double tolerance, Plane projectionPlane)
        {
            if (brep == null || brep.Faces == null || brep.Faces.Count == 0)
                return null;

            BrepFace bottomFace = null;
            double bottomMinZ = double.MaxValue;
            foreach (BrepFace face in brep.Faces)
            {
                BoundingBox faceBb = face.DuplicateFace(true).GetBoundingBox(true);
                if (faceBb.Center.Z < bottomMinZ)
                {
                    bottomMinZ = faceBb.Center.Z;
                    bottomFace = face;
                }
            }

            if (bottomFace == null)
                return null;

            List<Curve> outerCurves = bottomFace.Loops
                .Where(l => l.LoopType == BrepLoopType.Outer)
                .SelectMany(l => l.To3dCurve().DuplicateSegments())
                .ToList();
            if (outerCurves.Count == 0)
                return null;

            Curve baseCurve = Curve.JoinCurves(outerCurves, tolerance).FirstOrDefault();
            if (baseCurve == null || !baseCurve.IsValid)
                return null;

            return Curve.ProjectToPlane(baseCurve, projectionPlane) ?? baseCurve;
        }

        /// <summary>
        /// Offsets with sharp corners, joins the pieces and keeps the piece with the largest
        /// enclosed area. Open pieces keep area MinValue, so any closed piece beats them, and ties
        /// within 1e-9 go to the longer piece. Returns null when the offset or the join yields
        /// nothing.
        /// </summary>
        private static Curve JoinFirstValidOffset(Curve source, Plane plane, double distance, double tolerance)
        {
            Curve[] offsets = source?.Offset(plane, distance, tolerance, CurveOffsetCornerStyle.Sharp);
            if (offsets == null || offsets.Length == 0)
                return null;

            Curve[] joined = Curve.JoinCurves(offsets, tolerance);
            if (joined == null || joined.Length == 0)
                return null;

            Curve best = null;
            double bestArea = double.MinValue;
            double bestLength = double.MinValue;
            for (int i = 0; i < joined.Length; i++)
            {
                Curve current = joined[i];
                if (current == null || !current.IsValid)
                    continue;

                double area = double.MinValue;
                if (current.IsClosed)
                {
                    try
                    {
                        AreaMassProperties amp = AreaMassProperties.Compute(current);
                        if (amp != null)
                        {
                            area = Math.Abs(amp.Area);
                        }
                    }
                    catch
                    {
                        // Ignore area evaluation failures.
                    }
                }

                double length;
                try
                {
                    length = Math.Abs(current.GetLength());
                }
                catch
                {
                    length = double.MinValue;
                }

                if (area > bestArea ||
                    (Math.Abs(area - bestArea) <= 1e-9 && length > bestLength))
                {
                    best = current;
                    bestArea = area;
                    bestLength = length;
                }
            }

            if (best == null)
                best = joined.FirstOrDefault(c => c != null && c.IsValid);

            return best;
        }

        /// <summary>
        /// Decides which offset candidate to keep and returns |preferredSignedOffset| with the
        /// matching sign. The tests run in order, each only when the previous one cannot decide:
        /// which candidates exist, area growth over the source, containment of the candidate's
        /// reference point, distance of that point from the source's, bounding-box area growth,
        /// length growth, and finally the preferred sign. With neither candidate, selected stays
        /// null.
        /// </summary>
        private static double ChooseOutwardOffsetSign(
            Curve sourceBoundary,
            Plane projectionPlane,
            Curve negativeCandidate,
            Curve positiveCandidate,
            double preferredSignedOffset,
            double tolerance,
            out Curve selected)
        {
            selected = null;
            bool hasNegative = negativeCandidate != null && negativeCandidate.IsValid;
            bool hasPositive = positiveCandidate != null && positiveCandidate.IsValid;
            if (!hasNegative && !hasPositive)
                return preferredSignedOffset;

            if (hasNegative && !hasPositive)
            {
                selected = negativeCandidate;
                return -Math.Abs(preferredSignedOffset);
            }
            if (!hasNegative && hasPositive)
            {
                selected = positiveCandidate;
                return Math.Abs(preferredSignedOffset);
            }

            if (TryChooseByAreaGrowth(sourceBoundary, negativeCandidate, positiveCandidate, out bool choosePositiveByArea))
            {
                selected = choosePositiveByArea ? positiveCandidate : negativeCandidate;
                return choosePositiveByArea ? Math.Abs(preferredSignedOffset) : -Math.Abs(preferredSignedOffset);
            }

            // Scores are 2 when the candidate's reference point is outside the source, 1 on it, 0
            // inside and -1 unknown; the higher score wins.
            int negativeScore = OffsetContainmentScore(negativeCandidate, sourceBoundary, projectionPlane, tolerance);
            int positiveScore = OffsetContainmentScore(positiveCandidate, sourceBoundary, projectionPlane, tolerance);
            if (negativeScore != positiveScore)
            {
                bool choosePositive = positiveScore > negativeScore;
                selected = choosePositive ? positiveCandidate : negativeCandidate;
                return choosePositive ? Math.Abs(preferredSignedOffset) : -Math.Abs(preferredSignedOffset);
            }

            // When containment is ambiguous, keep the candidate farther from source centroid/bbox center.
            Point3d center = GetCurveReferencePoint(sourceBoundary, projectionPlane);
            double negativeDist = GetCurveReferencePoint(negativeCandidate, projectionPlane).DistanceToSquared(center);
            double positiveDist = GetCurveReferencePoint(positiveCandidate, projectionPlane).DistanceToSquared(center);
            if (Math.Abs(positiveDist - negativeDist) > 1e-9)
            {
                bool choosePositive = positiveDist > negativeDist;
                selected = choosePositive ? positiveCandidate : negativeCandidate;
                return choosePositive ? Math.Abs(preferredSignedOffset) : -Math.Abs(preferredSignedOffset);
            }

            if (TryChooseByBoundingBoxGrowth(sourceBoundary, negativeCandidate, positiveCandidate, out bool choosePositiveByBbox))
            {
                selected = choosePositiveByBbox ? positiveCandidate : negativeCandidate;
                return choosePositiveByBbox ? Math.Abs(preferredSignedOffset) : -Math.Abs(preferredSignedOffset);
            }

            if (TryChooseByLengthGrowth(sourceBoundary, negativeCandidate, positiveCandidate, out bool choosePositiveByLength))
            {
                selected = choosePositiveByLength ? positiveCandidate : negativeCandidate;
                return choosePositiveByLength ? Math.Abs(preferredSignedOffset) : -Math.Abs(preferredSignedOffset);
            }

            bool fallbackPositive = preferredSignedOffset >= 0.0;
            selected = fallbackPositive ? positiveCandidate : negativeCandidate;
            return fallbackPositive ? Math.Abs(preferredSignedOffset) : -Math.Abs(preferredSignedOffset);
        }

        /// <summary>
        /// Needs all three curves closed and measurable, and picks the side whose area grows more.
        /// Example: source 100, negative 64, positive 144 give deltas -36 and 44, so positive is
        /// chosen. Deltas equal within 1e-9 leave the decision to the next test.
        /// </summary>
        private static bool TryChooseByAreaGrowth(
            Curve sourceBoundary,
            Curve negativeCandidate,
            Curve positiveCandidate,
            out bool choosePositive)
        {
            choosePositive = false;
            if (sourceBoundary == null || !sourceBoundary.IsValid || !sourceBoundary.IsClosed)
                return false;
            if (negativeCandidate == null || !negativeCandidate.IsValid || !negativeCandidate.IsClosed)
                return false;
            if (positiveCandidate == null || !positiveCandidate.IsValid || !positiveCandidate.IsClosed)
                return false;

            if (!TryGetAbsArea(sourceBoundary, out double sourceArea) ||
                !TryGetAbsArea(negativeCandidate, out double negativeArea) ||
                !TryGetAbsArea(positiveCandidate, out double positiveArea))
            {
                return false;
            }

            double negativeDelta = negativeArea - sourceArea;
            double positiveDelta = positiveArea - sourceArea;
            if (Math.Abs(positiveDelta - negativeDelta) <= 1e-9)
                return false;

            choosePositive = positiveDelta > negativeDelta;
            return true;
        }

        /// <summary>
        /// Any exception from the area computation is caught and reported as false.
        /// </summary>
        private static bool TryGetAbsArea(Curve curve, out double area)
        {
            area = 0.0;
            try
            {
                AreaMassProperties amp = AreaMassProperties.Compute(curve);
                if (amp == null)
                    return false;
                area = Math.Abs(amp.Area);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Works on XY bounding-box area, so it also decides for open curves that the area test
        /// rejected.
        /// </summary>
        private static bool TryChooseByBoundingBoxGrowth(
            Curve sourceBoundary,
            Curve negativeCandidate,
            Curve positiveCandidate,
            out bool choosePositive)
        {
            choosePositive = false;
            if (!TryGetBoundingBoxArea(sourceBoundary, out double sourceArea) ||
                !TryGetBoundingBoxArea(negativeCandidate, out double negativeArea) ||
                !TryGetBoundingBoxArea(positiveCandidate, out double positiveArea))
            {
                return false;
            }

            double negativeDelta = negativeArea - sourceArea;
            double positiveDelta = positiveArea - sourceArea;
            if (Math.Abs(positiveDelta - negativeDelta) <= 1e-9)
                return false;

            choosePositive = positiveDelta > negativeDelta;
            return true;
        }

        /// <summary>
        /// Last measured test: compares each candidate's length change from the source; deltas
        /// equal within 1e-9 stay undecided.
        /// </summary>
        private static bool TryChooseByLengthGrowth(
            Curve sourceBoundary,
            Curve negativeCandidate,
            Curve positiveCandidate,
            out bool choosePositive)
        {
            choosePositive = false;
            if (!TryGetCurveLength(sourceBoundary, out double sourceLength) ||
                !TryGetCurveLength(negativeCandidate, out double negativeLength) ||
                !TryGetCurveLength(positiveCandidate, out double positiveLength))
            {
                return false;
            }

            double negativeDelta = negativeLength - sourceLength;
            double positiveDelta = positiveLength - sourceLength;
            if (Math.Abs(positiveDelta - negativeDelta) <= 1e-9)
                return false;

            choosePositive = positiveDelta > negativeDelta;
            return true;
        }

        private static bool TryGetBoundingBoxArea(Curve curve, out double area)
        {
            area = 0.0;
            if (curve == null || !curve.IsValid)
                return false;

            BoundingBox bb = curve.GetBoundingBox(true);
            if (!bb.IsValid)
                return false;

            // Uses only the X and Y extents, giving the plan area of the box.
            area = Math.Abs((bb.Max.X - bb.Min.X) * (bb.Max.Y - bb.Min.Y));
            return true;
        }

        private static bool TryGetCurveLength(Curve curve, out double length)
        {
            length = 0.0;
            if (curve == null || !curve.IsValid)
                return false;

            try
            {
                length = Math.Abs(curve.GetLength());
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Only one reference point is tested. An open or invalid boundary gives -1 to both
        /// candidates, so their scores tie and the next test decides.
        /// </summary>
        private static int OffsetContainmentScore(Curve candidate, Curve boundary, Plane plane, double tolerance)
        {
            if (candidate == null || boundary == null || !candidate.IsValid || !boundary.IsValid || !boundary.IsClosed)
                return -1;

            Point3d reference = GetCurveReferencePoint(candidate, plane);
            var inclusion = boundary.Contains(reference, plane, tolerance);
            if (inclusion == PointContainment.Outside) return 2;
            if (inclusion == PointContainment.Coincident) return 1;
            if (inclusion == PointContainment.Inside) return 0;
            return -1;
        }

        /// <summary>
        /// Numbers of sampled points by containment result.
        /// </summary>
        private sealed class OffsetContainmentStats
        {
            public int InsideCount;
            public int OutsideCount;
            public int CoincidentCount;
            public int UnknownCount;
        }

        /// <summary>
        /// Samples the candidate at both domain ends and at quarter, half and three-quarter length,
        /// and classifies each point against the boundary. For a closed candidate the two ends are
        /// the same point, so it counts twice. Invalid input returns a single Unknown.
        /// </summary>
        private static OffsetContainmentStats GetOffsetContainmentStats(Curve candidate, Curve boundary, Plane plane, double tolerance)
        {
            var stats = new OffsetContainmentStats();
            if (candidate == null || boundary == null || !candidate.IsValid || !boundary.IsValid || !boundary.IsClosed)
            {
                stats.UnknownCount = 1;
                return stats;
            }

            var parameters = new List<double>
            {
                candidate.Domain.T0,
                candidate.Domain.T1
            };

            if (candidate.LengthParameter(candidate.GetLength() * 0.25, out double q1))
                parameters.Add(q1);
            if (candidate.LengthParameter(candidate.GetLength() * 0.5, out double q2))
                parameters.Add(q2);
            if (candidate.LengthParameter(candidate.GetLength() * 0.75, out double q3))
                parameters.Add(q3);

            for (int i = 0; i < parameters.Count; i++)
            {
                var point = candidate.PointAt(parameters[i]);
                var inclusion = boundary.Contains(point, plane, tolerance);
                if (inclusion == PointContainment.Inside)
                    stats.InsideCount++;
                else if (inclusion == PointContainment.Outside)
                    stats.OutsideCount++;
                else if (inclusion == PointContainment.Coincident)
                    stats.CoincidentCount++;
                else
                    stats.UnknownCount++;
            }

            return stats;
        }

        /// <summary>
        /// The reference point is the area centroid for closed curves, else the bounding-box
        /// center, else the half-length point, else the start. Null or invalid curves give the
        /// origin.
        /// </summary>
        private static Point3d GetCurveReferencePoint(Curve curve, Plane plane)
        {
            if (curve == null || !curve.IsValid)
                return Point3d.Origin;

            try
            {
                if (curve.IsClosed)
                {
                    AreaMassProperties amp = AreaMassProperties.Compute(curve);
                    if (amp != null)
                        return amp.Centroid;
                }
            }
            catch
            {
                // Ignore area-based center failures.
            }

            BoundingBox bb = curve.GetBoundingBox(true);
            if (bb.IsValid)
                return bb.Center;

            if (curve.LengthParameter(curve.GetLength() * 0.5, out double mid))
                return curve.PointAt(mid);
            return curve.PointAtStart;
        }
    }
}
