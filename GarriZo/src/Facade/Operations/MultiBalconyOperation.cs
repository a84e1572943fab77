/*
 * Builds balcony slabs along the outline of each floor plate. The depth of each balcony comes from
 * the offset parameter, and its extent along the outline comes from the bezier parameter sampled
 * at the floor's relative height. ExecuteCore orders floors bottom to top. ProcessFloor then
 * normalizes each outline's seam and winding, carries the seam position up from the floor below,
 * and cuts the outline into stretches at paired sample fractions. ProcessTrimmedCandidate gives
 * each stretch a quantized shape signature and hands it to TryEmitUniqueBalcony, which passes
 * lazy, caching geometry factories to the shared emission contract. One stats object gathers
 * counters and timings across all these calls and is rendered into a profile string that
 * ConsumeProfileDetail returns once.
 */
using GarriZo.Facade.Operation_Interfaces;
using GarriZo.Core.Validation;
using GarriZo.Parameter_Interfaces;
using Rhino;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

#nullable disable

namespace GarriZo.Facade.Operations
{
    public class MultiBalconyOperation : BalconyBaseOperation, IFacadeProfileDetailProvider
    {
        /// <summary>
        /// Per-run counters and millisecond totals, created fresh in ExecuteCore and passed by
        /// reference through every floor and candidate call. It is only read by BuildProfileDetail,
        /// so none of these values affect geometry.
        /// </summary>
        private sealed class MultiBalconyExecutionStats
        {
            public bool CreatedAny;
            public int FailureCount;
            public int UniqueCreatedCount;
            public int TrimmedCandidateCount;
            public int SeamNormalizeHitCount;
            public int SeamNormalizeMissCount;
            public int WindingFlipCount;
            public long SimplifyMsTotal;
            public long OffsetMsTotal;
            public long JoinMsTotal;
            public long SelfIntersectMsTotal;
            public long RetryOffsetMsTotal;
            public long ExtrusionMsTotal;
            public long AddUniqueMsTotal;
            public long SampleMsTotal;
            public long TrimMsTotal;
            public int FloorsProcessed;
            public long MaxFloorMs;
            /// <summary>
            /// Stays -1 when no floor has been timed; the same sentinel is used by the other index
            /// fields below.
            /// </summary>
            public int MaxFloorIndex = -1;
            public long MaxCandidateTotalMs;
            public int MaxCandidateFloorIndex = -1;
            public int MaxCandidateIndex = -1;
            /// <summary>
            /// Names the step that was running when the slowest candidate finished:
            /// "candidate_validation" for early rejects, "emit_unique" otherwise.
            /// </summary>
            public string MaxCandidateStage = "none";
            /// <summary>
            /// Counts candidates whose whole handling took 1000 ms or more, measured in
            /// ProcessTrimmedCandidate.
            /// </summary>
            public int SlowCandidatesOver1000Ms;
            public long MaxAddUniqueMs;
            public int MaxAddUniqueFloorIndex = -1;
            public int MaxAddUniqueCandidateIndex = -1;
            public int PayloadFactoryCallCount;
            public int DependencyFactoryCallCount;
            public int GeometryBuildCallCount;
            public int ExtrusionBuildCallCount;
        }

        /// <summary>
        /// Bezier set sampled at the floor's normalized height; its values are read as fractions of
        /// the outline length, in pairs.
        /// </summary>
        private VerticalBeziersParameter _beziers;
        /// <summary>
        /// Balcony depth, applied on both sides of each stretch; TryResolveOffsetResult then keeps
        /// one side.
        /// </summary>
        private DoubleParameter _offsetDistance;
        /// <summary>
        /// Profile summary from the last run, cleared at the start of each run and again when
        /// ConsumeProfileDetail reads it.
        /// </summary>
        private string _lastProfileDetail;

        public override string Name => "MultiBalconyOperation";
        public override string Description => "Create balconies from floor plates using bezier-driven depth variation.";
        public double OffsetDistance => _offsetDistance.Value;
        /// <summary>
        /// Hands out copies and drops any that failed to duplicate, so callers never hold the
        /// curves stored in _balconyEdges.
        /// </summary>
        public List<Curve> BalconyEdges => _balconyEdges
            .Select(c => c.DuplicateCurve())
            .Where(c => c != null)
            .ToList();
        /// <summary>
        /// Empty because this operation deduplicates through the signature key built per candidate,
        /// not through base-class keys.
        /// </summary>
        public override IEnumerable<object> UniquenessKeys => Array.Empty<object>();
        /// <summary>
        /// The floor plate operation supplies AllBottomEdges, which drive the floor loop, and
        /// PlateThickness, which sets the slab height.
        /// </summary>
        public static Type[] RequiredDependencies()
        {
            return new Type[] { typeof(CreateFloorPlateBlockOperation) };
        }

        public static Type[] OptionalDependencies()
        {
            return new Type[] { typeof(CreateRoofBlockOperation) };
        }

        public MultiBalconyOperation() { }

        /// <summary>
        /// Parameters are only created here; the parameterless constructor leaves them null, and
        /// ExecuteCore reports that as missing input.
        /// </summary>
        public MultiBalconyOperation(FacadeCompositeOperation parentOperation, LayerUtils layerUtils)
        {
            LayerUtils = layerUtils;

            _beziers = new VerticalBeziersParameter("Balcony Beziers", "Balcony Beziers", "The bezier curves defining the balcony extents.", this, 4);
            _offsetDistance = new DoubleParameter("Offset Distance", "Offset Distance", "The offset distance of the balcony from the plate edge.", this, 1500, 0, 10000);

            ParentOperation = parentOperation;
        }

        public override List<IUIParameter> GetParameters()
        {
            return new List<IUIParameter> { _beziers, _offsetDistance };
        }

        /// <summary>
        /// Clears both edge lists together so the dependency stream and the local edge map start
        /// empty and stay in step for the next run.
        /// </summary>
        protected override void ResetData()
        {
            _balconyEdges.Clear();
            _uniqueBalconyEdgeLocals.Clear();
            _lastProfileDetail = null;
        }

        // Local edges whose groups passed uniqueness; map parallel to group definitions.
        private readonly List<Curve> _uniqueBalconyEdgeLocals = new List<Curve>();

        /// <summary>
        /// Returns -1 for every key, whatever the tolerance; deduplication here happens through the
        /// canonical key given to the emitter.
        /// </summary>
        protected override int CheckUniqueness(object candidateKey, double tolerance) { return -1; }

        // ---- UNIQUE BALCONY EMISSION ---------------------------------------

        private bool TryEmitUniqueBalcony(Curve trimmed, Point3d centroid, Plane plane,
            string semanticSourceId,
            string signature, string canonicalKey, CreateFloorPlateBlockOperation floorplateOp,
            FacadeBlockEmissionService emitter, double tolerance, double angleTol,
            int floorIndex, int candidateIndex, string debugLogPath, MultiBalconyExecutionStats stats)
        {
            Curve cachedLocalBalconyEdge = null;
            FacadeDefinitionPayload cachedPayload = null;
            bool geometryAttempted = false;

            // Builds the extruded slab for one candidate. The local profile is extruded by the
            // plate-thickness vector, converted to a brep, and capped into a closed solid. The
            // result is then moved from the candidate plane into WorldXY, so the definition is
            // stored in local coordinates and placed later by PlacementPlane. It sets
            // geometryAttempted before any work, so a failure after this point is counted as a
            // failure by the caller.
            bool PayloadFactory(out FacadeDefinitionPayload payload)
            {
                payload = null;
                geometryAttempted = true;
                stats.PayloadFactoryCallCount++;

                Curve localProfile;
                Vector3d localDir;
                // Also fills cachedLocalBalconyEdge, so a later DependencyFactory call reuses this
                // edge instead of rebuilding the geometry.
                if (!TryBuildBalconyLocalGeometry(trimmed, centroid, plane, floorplateOp,
                    tolerance, angleTol, floorIndex, candidateIndex, debugLogPath, stats,
                    out localProfile, out cachedLocalBalconyEdge, out localDir))
                {
                    return false;
                }

                var swExtrude = System.Diagnostics.Stopwatch.StartNew();
                stats.ExtrusionBuildCallCount++;

                Surface surface = Surface.CreateExtrusion(localProfile, localDir);
                if (surface == null)
                {
                    ReportRecoverableIssue(
                        GarriZo.Core.Validation.RebuildErrorCode.OperationFailed,
                        "Multi balcony: surface was null.");
                    return false;
                }

                Brep brep = surface.ToBrep();
                if (brep == null)
                {
                    ReportRecoverableIssue(
                        GarriZo.Core.Validation.RebuildErrorCode.OperationFailed,
                        "Multi balcony: brep conversion was null.");
                    return false;
                }

                // Capping closes the open ends of the extruded profile; a null result means the
                // profile was not planar enough to cap and the candidate is abandoned.
                Brep capped = brep.CapPlanarHoles(RhinoMath.SqrtEpsilon);
                if (capped == null)
                {
                    ReportRecoverableIssue(
                        GarriZo.Core.Validation.RebuildErrorCode.OperationFailed,
                        "Multi balcony: capped brep was null.");
                    return false;
                }
                // Moves the slab from the candidate's placement plane into world XY so the same
                // definition can be shared by every instance with an equal key.
                capped.Transform(Transform.PlaneToPlane(plane, Plane.WorldXY));

                swExtrude.Stop();
                stats.ExtrusionMsTotal += swExtrude.ElapsedMilliseconds;
                TraceToFile(debugLogPath,
                    () => $"floor[{floorIndex}] candidate[{candidateIndex}] extrusionMs={swExtrude.ElapsedMilliseconds}");

                payload = new FacadeDefinitionPayload
                {
                    LocalCanonicalBreps = new List<Brep> { capped },
                    DisplayTags = new List<string> { "concrete" },
                };
                return true;
            }

            // Supplies the candidate's outer edge for the dependency stream. It returns a copy of
            // the cached edge when PayloadFactory has already built it; otherwise it builds the
            // geometry itself, which also fills the cache. It returns null when the geometry
            // fails.
            Curve DependencyFactory()
            {
                stats.DependencyFactoryCallCount++;

                if (cachedLocalBalconyEdge != null)
                    return cachedLocalBalconyEdge.DuplicateCurve();

                Curve localProfile;
                Vector3d localDir;
                if (!TryBuildBalconyLocalGeometry(trimmed, centroid, plane, floorplateOp,
                    tolerance, angleTol, floorIndex, candidateIndex, debugLogPath, stats,
                    out localProfile, out cachedLocalBalconyEdge, out localDir))
                {
                    return null;
                }

                return cachedLocalBalconyEdge?.DuplicateCurve();
            }

            // Memoizes the payload, so the emission contract can call this more than once without
            // extruding again. A failed build is not cached, so a later call retries.
            FacadeDefinitionPayload PayloadFactoryWrapper()
            {
                if (cachedPayload != null)
                    return cachedPayload;

                if (!PayloadFactory(out FacadeDefinitionPayload payload))
                    return null;

                cachedPayload = payload;
                return cachedPayload;
            }

            // The signature key decides which definition this instance uses; the payload factory
            // is only needed when no definition with that key exists yet.
            var plannedInstance = new FacadePlannedInstance
            {
                PlacementPlane = plane,
                SemanticSourceId = semanticSourceId,
                SignatureKey = canonicalKey,
                PayloadFactory = PayloadFactoryWrapper
            };

            var swAddUnique = System.Diagnostics.Stopwatch.StartNew();
            // The two edge lists go in together so the contract can keep local edges and emitted
            // dependency edges aligned. The last delegate copies curves before they are stored.
            var uniqueEmission = FacadePlanExecutionContract.ExecutePlannedInstance(
                emitter,
                plannedInstance,
                _uniqueBalconyEdgeLocals,
                _balconyEdges,
                DependencyFactory,
                c => c?.DuplicateCurve());
            swAddUnique.Stop();
            stats.AddUniqueMsTotal += swAddUnique.ElapsedMilliseconds;

            TraceToFile(debugLogPath,
                () => $"floor[{floorIndex}] candidate[{candidateIndex}] addUniqueMs={swAddUnique.ElapsedMilliseconds} emitted={(uniqueEmission.Emitted ? 1 : 0)}");

            if (!uniqueEmission.Emitted)
            {
                stats.FailureCount += 1;
                return false;
            }

            // Catches the case where the contract reported success but the deferred geometry build
            // failed, for example a null extrusion. That is counted as a failure rather than a
            // created balcony.
            if (geometryAttempted && cachedPayload == null)
            {
                stats.FailureCount += 1;
                return false;
            }

            stats.UniqueCreatedCount++;
            stats.CreatedAny = true;
            return true;
        }

        protected override void Execute(FacadeZone context) { ExecuteCore(context); }

        /// <summary>
        /// Runs in a fixed order: collect floor heights, sort floors, process floors with shared
        /// seam state, build the profile string, then run the checks. The checks come after the
        /// profile string so it is available even when the run reports an issue.
        /// </summary>
        private void ExecuteCore(FacadeZone context)
        {
            _lastProfileDetail = null;

            CreateFloorPlateBlockOperation floorplateOp = GetDependency<CreateFloorPlateBlockOperation>();
            CreateRoofBlockOperation roofOp = GetDependency<CreateRoofBlockOperation>();

            // Both parameters are null when the parameterless constructor was used; the run stops
            // here before touching any floor.
            if (floorplateOp == null || _beziers == null || _offsetDistance == null)
            {
                ReportIssue(
                    GarriZo.Core.Validation.RebuildErrorCode.InvalidInput,
                    "Multi balcony: missing required inputs.");
                return;
            }

            var stats = new MultiBalconyExecutionStats();
            int totalFloors = floorplateOp.AllBottomEdges.Count;
            double tolerance = GetFacadeGeometryTolerance();
            double angleTol = GetFacadeAngleToleranceRadians();
            var emitter = new FacadeBlockEmissionService(this, context);
            bool traceEnabled = true;
            string debugLogPath = traceEnabled ? ResolveBalconyTracePath() : null;

            // Z range over all floors, used in ProcessFloor to map each floor's height to a 0..1
            // position on the beziers.
            double minZ = double.MaxValue, maxZ = double.MinValue;
            CurveOrientation referenceOrientation = CurveOrientation.Undefined;

            // Each entry is (floor index, origin Z, origin X, origin Y) of the floor's placement
            // plane.
            var floorOrder = new List<Tuple<int, double, double, double>>(totalFloors);
            for (int floorIndex = 0; floorIndex < totalFloors; floorIndex++)
            {
                Curve bottomCurve = floorplateOp.AllBottomEdges[floorIndex];
                Plane sourcePlacementPlane = ResolveSourcePlacementPlane(
                    floorplateOp,
                    floorIndex,
                    bottomCurve);

                double sortZ = sourcePlacementPlane.Origin.Z;
                floorOrder.Add(Tuple.Create(floorIndex, sortZ, sourcePlacementPlane.Origin.X, sourcePlacementPlane.Origin.Y));

                if (sortZ < minZ)
                    minZ = sortZ;
                if (sortZ > maxZ)
                    maxZ = sortZ;
            }

            // Sorts by Z, then X, then Y, then original index, so the order is total and
            // repeatable even for floors at equal height. Seam continuity depends on this, since
            // each floor takes its seam from the one processed before it.
            floorOrder.Sort((a, b) =>
            {
                int byZ = a.Item2.CompareTo(b.Item2);
                if (byZ != 0) return byZ;

                int byX = a.Item3.CompareTo(b.Item3);
                if (byX != 0) return byX;

                int byY = a.Item4.CompareTo(b.Item4);
                if (byY != 0) return byY;

                return a.Item1.CompareTo(b.Item1);
            });

            // Seam state carried from floor to floor: the start point of the last closed outline,
            // which the next floor's seam is moved toward.
            bool hasPreviousSeamPoint = false;
            Point3d previousSeamPoint = Point3d.Unset;

            for (int orderIndex = 0; orderIndex < floorOrder.Count; orderIndex++)
            {
                int floorIndex = floorOrder[orderIndex].Item1;
                // Runs in height order rather than list order; referenceOrientation and the seam
                // state are updated by reference as floors go by.
                ProcessFloor(floorIndex, floorplateOp, emitter, tolerance, angleTol, debugLogPath,
                    minZ, maxZ, ref referenceOrientation,
                    ref hasPreviousSeamPoint, ref previousSeamPoint, stats);
            }

            _lastProfileDetail = BuildProfileDetail(context, totalFloors, stats, emitter);

            // Checks that the number of dependency edges collected matches what the emission
            // contract recorded for this operation. On a mismatch the run ends with an error and
            // SetHasIssue(false) is never reached.
            if (!FacadeDependencyStreamContract.HasInstanceDependencyParity(this, _balconyEdges.Count, out string parityDetail))
            {
                ReportIssue(
                    GarriZo.Core.Validation.RebuildErrorCode.OperationFailed,
                    "Multi balcony: instance/dependency stream mismatch.",
                    parityDetail);
                return;
            }

            // A run with zero floors ends without error; only floors that produced nothing at all
            // count as failure. Partial success still clears the issue flag, even with recoverable
            // issues recorded.
            if (totalFloors > 0 && !stats.CreatedAny)
            {
                ReportIssue(
                    GarriZo.Core.Validation.RebuildErrorCode.OperationFailed,
                    "Multi balcony: no geometry generated.",
                    $"floors={totalFloors}, failures={stats.FailureCount}, recoverableCount={RecoverableIssues.Count}, recoverable={BuildRecoverableIssuePreview(6)}");
                return;
            }

            SetHasIssue(false);
        }

        /// <summary>
        /// Turns one floor outline into trimmed stretches. The source curve is duplicated so the
        /// floor plate operation's own curves are never changed. The copy's seam is normalized, its
        /// winding is forced counterclockwise relative to the seam plane, and its seam is moved
        /// next to the previous floor's seam. The domain is set to 0..1, the floor height is mapped
        /// to t for bezier sampling, and each pair of sorted samples is trimmed into one candidate.
        /// </summary>
        private void ProcessFloor(int floorIndex, CreateFloorPlateBlockOperation floorplateOp,
            FacadeBlockEmissionService emitter, double tolerance, double angleTol,
            string debugLogPath, double minZ, double maxZ, ref CurveOrientation referenceOrientation,
            ref bool hasPreviousSeamPoint, ref Point3d previousSeamPoint, MultiBalconyExecutionStats stats)
        {
            var floorSw = System.Diagnostics.Stopwatch.StartNew();

            Curve fromCurve = floorplateOp.AllBottomEdges[floorIndex];
            Plane sourcePlacementPlane = ResolveSourcePlacementPlane(
                floorplateOp,
                floorIndex,
                fromCurve);
            Curve thisCurve = fromCurve.DuplicateCurve();

            if (thisCurve == null)
            {
                ReportRecoverableIssue(
                    GarriZo.Core.Validation.RebuildErrorCode.OperationFailed,
                    "Multi balcony: failed to duplicate source curve.");
                stats.FailureCount += 1;
                return;
            }

            // The seam plane is derived from the curve alone, so winding and seam are judged in
            // the same frame for every floor with the same outline.
            Plane seamPlane = FacadeBlockEmissionService.BuildDeterministicPlacementPlane(thisCurve);
            Curve normalizedSeamCurve = FacadeGeometryContract.NormalizeClosedCurveSeam(thisCurve, seamPlane, tolerance, out bool seamNormalized);
            if (normalizedSeamCurve != null)
                thisCurve = normalizedSeamCurve;
            if (seamNormalized)
                stats.SeamNormalizeHitCount += 1;
            else
                stats.SeamNormalizeMissCount += 1;

            // Undefined for open curves or when Rhino throws, in which case no flip happens below.
            CurveOrientation thisOrientation = GetClosedOrientation(thisCurve, seamPlane);

            if (thisOrientation == CurveOrientation.Clockwise)
            {
                // Reversing moves the curve's start, so the seam is normalized a second time to
                // keep the start repeatable after the flip.
                thisCurve.Reverse();
                stats.WindingFlipCount += 1;
                Curve canonicalAfterFlip = FacadeGeometryContract.NormalizeClosedCurveSeam(thisCurve, seamPlane, tolerance, out bool seamNormalizedAfterFlip);
                if (canonicalAfterFlip != null)
                    thisCurve = canonicalAfterFlip;
                if (seamNormalizedAfterFlip)
                    stats.SeamNormalizeHitCount += 1;
                else
                    stats.SeamNormalizeMissCount += 1;
                thisOrientation = GetClosedOrientation(thisCurve, seamPlane);
                if (!string.IsNullOrWhiteSpace(debugLogPath))
                {
                    TraceToFile(debugLogPath,
                        string.Format(CultureInfo.InvariantCulture,
                            "floor[{0}] winding_flip canonical={1} postOrientation={2}",
                            floorIndex,
                            CurveOrientation.CounterClockwise,
                            thisOrientation));
                }
            }

            // Records the first definite orientation seen in the run and never changes it after
            // that.
            if (referenceOrientation == CurveOrientation.Undefined &&
                (thisOrientation == CurveOrientation.Clockwise || thisOrientation == CurveOrientation.CounterClockwise))
                referenceOrientation = thisOrientation;

            // Moves the seam to the point on this outline nearest the previous floor's seam point.
            // Sample fractions then start from the same corner on every floor, so stacked
            // balconies line up. The first floor, or any floor after only open outlines, keeps its
            // normalized seam.
            if (thisCurve.IsClosed && hasPreviousSeamPoint && thisCurve.ClosestPoint(previousSeamPoint, out double seamParameter))
            {
                thisCurve.ChangeClosedCurveSeam(seamParameter);
                if (!string.IsNullOrWhiteSpace(debugLogPath))
                {
                    TraceToFile(debugLogPath,
                        string.Format(CultureInfo.InvariantCulture,
                            "floor[{0}] seam_continuity applied seamParam={1:F6} previousSeamDistance={2:F3}",
                            floorIndex,
                            seamParameter,
                            thisCurve.PointAtStart.DistanceTo(previousSeamPoint)));
                }
            }

            // Set after the seam change, because changing the seam re-parameterizes the curve.
            thisCurve.Domain = new Interval(0, 1);
            if (thisCurve.IsClosed)
            {
                // Only closed outlines pass their start point on; an open outline leaves the
                // previous seam point in place for the next floor.
                previousSeamPoint = thisCurve.PointAtStart;
                hasPreviousSeamPoint = true;
            }

            Point3d centroid = AreaMassProperties.Compute(thisCurve).Centroid;
            double thisZ = sourcePlacementPlane.Origin.Z;
            double thisRange = maxZ - minZ;
            // Normalized height of this floor. For example, with minZ 0, maxZ 30000 and this floor
            // at 9000, t is 0.3. When all floors share one height the range is under SqrtEpsilon,
            // so t falls back to 0 instead of dividing by zero.
            double thisT = thisRange <= RhinoMath.SqrtEpsilon ? 0.0 : (thisZ - minZ) / thisRange;
            thisT = Math.Max(0.0, Math.Min(1.0, thisT));

            var swSample = System.Diagnostics.Stopwatch.StartNew();
            // A null sample array becomes empty, which produces no candidates for this floor.
            double[] rawSamples = _beziers.SampleAt(thisT, false) ?? Array.Empty<double>();
            // Sorting guarantees start fraction ≤ end fraction within each pair. For example,
            // samples [0.6, 0.1, 0.8, 0.3] become [0.1, 0.3, 0.6, 0.8], giving stretches 10%–30%
            // and 60%–80% of the perimeter.
            double[] samples = rawSamples.OrderBy(x => x).ToArray();
            swSample.Stop();
            stats.SampleMsTotal += swSample.ElapsedMilliseconds;

            TraceToFile(debugLogPath,
                () => string.Format(CultureInfo.InvariantCulture,
                    "floor[{0}] z={1:F3} minZ={2:F3} maxZ={3:F3} t={4:F6} seamNorm={5} orient={6} sourcePlaneOrigin=({7:F2},{8:F2},{9:F2}) rawSamples=[{10}] sortedSamples=[{11}] curve={12}",
                    floorIndex, thisZ, minZ, maxZ, thisT, seamNormalized ? 1 : 0, thisOrientation,
                    sourcePlacementPlane.OriginX, sourcePlacementPlane.OriginY, sourcePlacementPlane.OriginZ,
                    FormatArray(rawSamples), FormatArray(samples), DescribeCurveSummary(thisCurve)));

            var swTrim = System.Diagnostics.Stopwatch.StartNew();
            var trimmedCurves = new List<Curve>();
            // Walks samples two at a time; an odd last sample has no partner and is ignored, so
            // five samples give two stretches. A null trim result is still added, so candidate
            // indices match pair indices and the null is rejected in ProcessTrimmedCandidate.
            for (int i = 0; i < samples.Length - 1; i += 2)
            {
                double totalLength = thisCurve.GetLength();
                // Fractions are clamped to 0..1 and turned into arc length before converting to
                // curve parameters. For example, 0.25 on a 40000-long outline becomes the
                // parameter at length 10000.
                double startFraction = Math.Max(0.0, Math.Min(1.0, samples[i]));
                double endFraction = Math.Max(0.0, Math.Min(1.0, samples[i + 1]));
                bool startOk = thisCurve.LengthParameter(startFraction * totalLength, out double startParam);
                bool endOk = thisCurve.LengthParameter(endFraction * totalLength, out double endParam);
                Curve trimmed = thisCurve.Trim(new Interval(startParam, endParam));
                trimmedCurves.Add(trimmed);

                // Used only for the trace line: segments shorter than max(20×tolerance, 100) are
                // counted as tiny.
                double tinyThreshold = Math.Max(tolerance * 20.0, 100.0);
                string segInfo = "none";
                int tinySegCount = 0;
                if (trimmed != null)
                {
                    Curve[] segs = trimmed.DuplicateSegments();
                    if (segs != null && segs.Length > 0)
                    {
                        double[] segLens = segs.Select(s => s == null ? 0.0 : s.GetLength()).ToArray();
                        tinySegCount = segLens.Count(l => l > 0.0 && l < tinyThreshold);
                        segInfo = string.Join(";", segLens.Select(l => l.ToString("F3", CultureInfo.InvariantCulture)));
                    }
                }

                TraceToFile(debugLogPath,
                    () => string.Format(CultureInfo.InvariantCulture,
                        "floor[{0}] pair[{1}] startFrac={2:F6} endFrac={3:F6} startOk={4} endOk={5} startParam={6:F6} endParam={7:F6} trimNull={8} trimLen={9:F3} tinySegCount={10} tinyThreshold={11:F3} segLens=[{12}]",
                        floorIndex, i / 2, startFraction, endFraction, startOk ? 1 : 0, endOk ? 1 : 0,
                        startParam, endParam, trimmed == null ? 1 : 0, trimmed == null ? 0.0 : trimmed.GetLength(),
                        tinySegCount, tinyThreshold, segInfo));
            }
            swTrim.Stop();
            stats.TrimMsTotal += swTrim.ElapsedMilliseconds;

            // Remembers the running candidate total so the floor trace can report how many
            // candidates this floor added.
            int floorCandidateStart = stats.TrimmedCandidateCount;
            for (int c = 0; c < trimmedCurves.Count; c++)
            {
                ProcessTrimmedCandidate(floorIndex, c, trimmedCurves[c], centroid, sourcePlacementPlane, floorplateOp, emitter,
                    tolerance, angleTol, debugLogPath, stats);
            }

            floorSw.Stop();
            stats.FloorsProcessed++;
            if (floorSw.ElapsedMilliseconds > stats.MaxFloorMs)
            {
                stats.MaxFloorMs = floorSw.ElapsedMilliseconds;
                stats.MaxFloorIndex = floorIndex;
            }
            TraceToFile(debugLogPath,
                () => string.Format(CultureInfo.InvariantCulture,
                    "floor[{0}] complete ms={1} candidatesThisFloor={2} totalCandidates={3} uniqueCreated={4} failures={5}",
                    floorIndex, floorSw.ElapsedMilliseconds, (stats.TrimmedCandidateCount - floorCandidateStart),
                    stats.TrimmedCandidateCount, stats.UniqueCreatedCount, stats.FailureCount));
        }

        /// <summary>
        /// Builds a closed balcony profile for one stretch in world space, plus its outer edge in
        /// local coordinates. The stretch is simplified and offset by the depth on both sides, and
        /// the side farther from the floor centroid is kept. The ends of stretch and offset are
        /// joined by two straight lines, and the four curves are joined into one loop. If that loop
        /// crosses itself, short end segments are dropped and the offset is rebuilt once. It
        /// returns false when any step yields nothing usable.
        /// </summary>
        private bool TryBuildBalconyLocalGeometry(
            Curve trimmed,
            Point3d centroid,
            Plane plane,
            CreateFloorPlateBlockOperation floorplateOp,
            double tolerance,
            double angleTol,
            int floorIndex,
            int candidateIndex,
            string debugLogPath,
            MultiBalconyExecutionStats stats,
            out Curve finalJoin,
            out Curve localBalconyEdge,
            out Vector3d directionWorld)
        {
            finalJoin = null;
            localBalconyEdge = null;
            // Set first, so callers get the extrusion vector (up by the plate thickness) even when
            // the build fails.
            directionWorld = Vector3d.ZAxis * floorplateOp.PlateThickness;

            stats.GeometryBuildCallCount++;

            var swSimplify = System.Diagnostics.Stopwatch.StartNew();
            // Falls back to the unsimplified stretch when Simplify returns null, which happens
            // when there is nothing to simplify.
            Curve simplifiedCurve = trimmed.Simplify(
                CurveSimplifyOptions.All,
                tolerance,
                angleTol) ?? trimmed;
            swSimplify.Stop();
            stats.SimplifyMsTotal += swSimplify.ElapsedMilliseconds;
            TraceToFile(debugLogPath, () => $"floor[{floorIndex}] candidate[{candidateIndex}] simplifyMs={swSimplify.ElapsedMilliseconds}");

            var swOffset = System.Diagnostics.Stopwatch.StartNew();
            // Offsets both ways because the outward side of an open stretch cannot be told from
            // its direction alone; TryResolveOffsetResult picks by distance to the centroid.
            Curve[] offsetCurvesA = simplifiedCurve.Offset(plane, _offsetDistance.Value, tolerance, CurveOffsetCornerStyle.Sharp);
            Curve[] offsetCurvesB = simplifiedCurve.Offset(plane, -_offsetDistance.Value, tolerance, CurveOffsetCornerStyle.Sharp);
            swOffset.Stop();
            stats.OffsetMsTotal += swOffset.ElapsedMilliseconds;
            TraceToFile(debugLogPath, () => $"floor[{floorIndex}] candidate[{candidateIndex}] offsetMs={swOffset.ElapsedMilliseconds}");

            if (!TryResolveOffsetResult(offsetCurvesA, offsetCurvesB, centroid, out Curve offsetCurve))
            {
                ReportRecoverableIssue(
                    GarriZo.Core.Validation.RebuildErrorCode.OperationFailed,
                    "Multi balcony: both offset attempts were null.");
                return false;
            }

            // Connector lines close the gap between the ends of the stretch and the ends of the
            // offset, so the four curves form one loop when joined.
            NurbsCurve lineB = new Line(offsetCurve.PointAtStart, simplifiedCurve.PointAtStart).ToNurbsCurve();
            NurbsCurve lineE = new Line(offsetCurve.PointAtEnd, simplifiedCurve.PointAtEnd).ToNurbsCurve();
            Curve[] joinedProfile = new Curve[] { simplifiedCurve, offsetCurve, lineB, lineE };
            var swJoin = System.Diagnostics.Stopwatch.StartNew();
            finalJoin = Curve.JoinCurves(joinedProfile, tolerance).FirstOrDefault();
            swJoin.Stop();
            stats.JoinMsTotal += swJoin.ElapsedMilliseconds;
            TraceToFile(debugLogPath, () => $"floor[{floorIndex}] candidate[{candidateIndex}] joinMs={swJoin.ElapsedMilliseconds}");

            var swSelf = System.Diagnostics.Stopwatch.StartNew();
            CurveIntersections selfIntersections = finalJoin == null ? null : Intersection.CurveSelf(finalJoin, tolerance);
            swSelf.Stop();
            stats.SelfIntersectMsTotal += swSelf.ElapsedMilliseconds;
            TraceToFile(debugLogPath,
                () => $"floor[{floorIndex}] candidate[{candidateIndex}] selfIntersectMs={swSelf.ElapsedMilliseconds} intersectionCount={selfIntersections?.Count ?? 0}");

            // A self-crossing loop usually means a short end segment folded under the offset at a
            // corner. Only the first and last segments are dropped, and only when they are no
            // longer than the depth. For example, with depth 1500, an end segment of 800 is
            // removed and one of 2000 is kept. A single-segment stretch leaves the list empty, the
            // join yields nothing, and the candidate fails.
            if (selfIntersections != null && selfIntersections.Count > 0)
            {
                Curve[] splitA = simplifiedCurve.DuplicateSegments();
                var tempCurves = new List<Curve>();
                if (splitA.Length > 1)
                {
                    if (splitA[0].GetLength() > _offsetDistance.Value)
                    {
                        tempCurves.Add(splitA[0]);
                    }
                    for (int k = 1; k < splitA.Length - 1; k++)
                    {
                        tempCurves.Add(splitA[k]);
                    }
                    if (splitA[splitA.Length - 1].GetLength() > _offsetDistance.Value)
                    {
                        tempCurves.Add(splitA[splitA.Length - 1]);
                    }
                }

                simplifiedCurve = Curve.JoinCurves(tempCurves).FirstOrDefault();
                if (simplifiedCurve == null)
                {
                    ReportRecoverableIssue(
                        GarriZo.Core.Validation.RebuildErrorCode.OperationFailed,
                        "Multi balcony: failed to build joined balcony profile.");
                    return false;
                }

                // The retry runs once; if the rebuilt loop still crosses itself, it is only
                // checked for validity below.
                var swRetry = System.Diagnostics.Stopwatch.StartNew();
                offsetCurvesA = simplifiedCurve.Offset(plane, _offsetDistance.Value, tolerance, CurveOffsetCornerStyle.Sharp);
                offsetCurvesB = simplifiedCurve.Offset(plane, -_offsetDistance.Value, tolerance, CurveOffsetCornerStyle.Sharp);
                swRetry.Stop();
                stats.RetryOffsetMsTotal += swRetry.ElapsedMilliseconds;
                TraceToFile(debugLogPath, () => $"floor[{floorIndex}] candidate[{candidateIndex}] retryOffsetMs={swRetry.ElapsedMilliseconds}");

                if (!TryResolveOffsetResult(offsetCurvesA, offsetCurvesB, centroid, out offsetCurve))
                {
                    ReportRecoverableIssue(
                        GarriZo.Core.Validation.RebuildErrorCode.OperationFailed,
                        "Multi balcony: both offset attempts were null.");
                    return false;
                }

                lineB = new Line(offsetCurve.PointAtStart, simplifiedCurve.PointAtStart).ToNurbsCurve();
                lineE = new Line(offsetCurve.PointAtEnd, simplifiedCurve.PointAtEnd).ToNurbsCurve();
                joinedProfile = new Curve[] { simplifiedCurve, offsetCurve, lineB, lineE };
                var swJoinRetry = System.Diagnostics.Stopwatch.StartNew();
                finalJoin = Curve.JoinCurves(joinedProfile, tolerance).FirstOrDefault();
                swJoinRetry.Stop();
                stats.JoinMsTotal += swJoinRetry.ElapsedMilliseconds;
                TraceToFile(debugLogPath, () => $"floor[{floorIndex}] candidate[{candidateIndex}] joinRetryMs={swJoinRetry.ElapsedMilliseconds}");
            }

            if (finalJoin == null || !finalJoin.IsValid)
            {
                ReportRecoverableIssue(
                    GarriZo.Core.Validation.RebuildErrorCode.OperationFailed,
                    "Multi balcony: failed to build joined balcony profile.");
                return false;
            }

            // The outer edge is the offset plus both connectors, without the stretch on the slab
            // line. It is the part handed to dependent operations.
            Curve balconyEdge = Curve.JoinCurves(new Curve[] { offsetCurve, lineB, lineE }, tolerance).FirstOrDefault();
            if (balconyEdge == null || !balconyEdge.IsValid)
            {
                ReportRecoverableIssue(
                    GarriZo.Core.Validation.RebuildErrorCode.OperationFailed,
                    "Multi balcony: failed to build balcony edge.");
                return false;
            }

            // Raised by the plate thickness to sit on top of the slab, then moved into the same
            // local frame as the payload brep.
            balconyEdge.Translate(directionWorld);
            balconyEdge.Transform(Transform.PlaneToPlane(plane, Plane.WorldXY));
            localBalconyEdge = balconyEdge.DuplicateCurve();

            return localBalconyEdge != null && localBalconyEdge.IsValid;
        }

        /// <summary>
        /// Picks the offset whose length midpoint lies farther from the floor centroid, i.e. the
        /// outward side. For example, midpoints 3000 and 1500 from the centroid pick the first.
        /// Equal distances keep the first offset. When only one side produced a result, that one is
        /// taken. Each chosen curve's domain is set to 0..1, which changes the passed-in curve.
        /// </summary>
        private static bool TryResolveOffsetResult(Curve[] offset1, Curve[] offset2, Point3d centroid, out Curve result)
        {
            result = null;
            if (offset1 != null && offset2 != null)
            {
                result = offset1.FirstOrDefault();
                Curve other = offset2.FirstOrDefault();
                result.Domain = new Interval(0, 1);
                other.Domain = new Interval(0, 1);
                result.LengthParameter(result.GetLength() * 0.5, out double t1);
                other.LengthParameter(other.GetLength() * 0.5, out double t2);

                Point3d ptA = result.PointAt(t1);
                Point3d ptB = other.PointAt(t2);
                double distA = ptA.DistanceToSquared(centroid);
                double distB = ptB.DistanceToSquared(centroid);

                if (distB > distA)
                    result = other;
                return true;
            }

            if (offset1 != null)
            {
                result = offset1.FirstOrDefault();
                result.Domain = new Interval(0, 1);
                return true;
            }

            if (offset2 != null)
            {
                result = offset2.FirstOrDefault();
                result.Domain = new Interval(0, 1);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Read-once accessor: the second call after a run returns null until the next run builds a
        /// new string.
        /// </summary>
        public string ConsumeProfileDetail()
        {
            string current = _lastProfileDetail;
            _lastProfileDetail = null;
            return current;
        }

        /// <summary>
        /// Builds the plane from the outline itself and flips it when its normal points down.
        /// Floors are ordered and mapped to t by this plane's origin, so its Z is always taken from
        /// an upward-facing plane.
        /// </summary>
        private static Plane ResolveSourcePlacementPlane(CreateFloorPlateBlockOperation floorplateOp, int index, Curve fallbackCurve)
        {
            Plane fallbackPlane = FacadeBlockEmissionService.BuildDeterministicPlacementPlane(fallbackCurve);

            if (fallbackPlane.ZAxis.Z < 0.0)
                fallbackPlane.Flip();

            return fallbackPlane;
        }

        /// <summary>
        /// Wraps the orientation query so open curves and Rhino exceptions both come back as
        /// Undefined.
        /// </summary>
        private static CurveOrientation GetClosedOrientation(Curve curve, Plane plane)
        {
            if (curve == null || !curve.IsClosed)
                return CurveOrientation.Undefined;

            try
            {
                return curve.ClosedCurveOrientation(plane);
            }
            catch
            {
                return CurveOrientation.Undefined;
            }
        }

        /// <summary>
        /// Appends one timestamped line through ReleaseLog. A null or blank path turns tracing off,
        /// and any write error is swallowed so tracing never stops a rebuild.
        /// </summary>
        private static void TraceToFile(string debugLogPath, string message)
        {
            if (string.IsNullOrWhiteSpace(debugLogPath))
                return;

            try
            {
                ReleaseLog.AppendAllText(
                    debugLogPath,
                    $"{DateTime.Now:O} [GarriZo][Facade][MultiBalconyOp] {message}{Environment.NewLine}");
            }
            catch
            {
                // best-effort diagnostic
            }
        }

        /// <summary>
        /// Delays building the message until a path is known, so the string formatting in the hot
        /// loops is skipped when tracing is off.
        /// </summary>
        private static void TraceToFile(string debugLogPath, Func<string> messageFactory)
        {
            if (string.IsNullOrWhiteSpace(debugLogPath) || messageFactory == null)
                return;

            TraceToFile(debugLogPath, messageFactory());
        }

        /// <summary>
        /// Prefers a directory from the GARRIZO_FACADE_DEF_TRACE_PATH environment variable and
        /// otherwise uses the temp folder. Returning null turns every TraceToFile call into a
        /// no-op.
        /// </summary>
        private static string ResolveBalconyTracePath()
        {
            try
            {
                string traceDirectory = Environment.GetEnvironmentVariable("GARRIZO_FACADE_DEF_TRACE_PATH");
                if (!string.IsNullOrWhiteSpace(traceDirectory))
                    return Path.Combine(traceDirectory, "facade-multibalcony-trace.log");
            }
            catch
            {
                // best-effort env lookup
            }

            try
            {
                return Path.Combine(Path.GetTempPath(), "GarriZo-balcony-trace.log");
            }
            catch
            {
                return null;
            }
        }

        private static string FormatArray(IEnumerable<double> values)
        {
            if (values == null)
                return "null";

            return string.Join(",", values.Select(v => v.ToString("F6", CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// One-line summary for traces: curve type, closed flag, length, segment count and accurate
        /// bounding box, formatted with invariant culture.
        /// </summary>
        private static string DescribeCurveSummary(Curve curve)
        {
            if (curve == null)
                return "null";

            BoundingBox bbox = curve.GetBoundingBox(accurate: true);
            int segmentCount = curve.DuplicateSegments()?.Length ?? 0;
            return string.Format(CultureInfo.InvariantCulture,
                "type={0},closed={1},len={2:F3},segs={3},bbox=({4:F2},{5:F2},{6:F2})->({7:F2},{8:F2},{9:F2})",
                curve.GetType().Name,
                curve.IsClosed ? 1 : 0,
                curve.GetLength(),
                segmentCount,
                bbox.Min.X, bbox.Min.Y, bbox.Min.Z,
                bbox.Max.X, bbox.Max.Y, bbox.Max.Z);
        }

        /// <summary>
        /// Flat key=value string built from the stats, the emitter's counters and the current
        /// instance and definition counts. It is read once through ConsumeProfileDetail.
        /// </summary>
        private string BuildProfileDetail(
            FacadeZone context,
            int floorCount,
            MultiBalconyExecutionStats stats,
            FacadeBlockEmissionService emitter)
        {
            return "[GarriZo][Facade][ProfileDetail] zone=" + (context?.Name ?? "unknown") +
                " op=" + Name + " " +
                $"source_count={floorCount} instance_count={FacadeBlockInstances.Count} unique_definition_count={FacadeBlockDefinitions.Count} " +
                $"cache_hits=0 cache_misses={stats.UniqueCreatedCount} normalization_hits=0 normalization_misses=0 dependency_stream_count={_balconyEdges.Count} " +
                $"floors={floorCount} trimmedCandidates={stats.TrimmedCandidateCount} uniqueCreated={stats.UniqueCreatedCount} " +
                $"createdAny={stats.CreatedAny} failures={stats.FailureCount} recoverable={RecoverableIssues.Count} " +
                $"seamNormalizeHits={stats.SeamNormalizeHitCount} seamNormalizeMisses={stats.SeamNormalizeMissCount} windingFlips={stats.WindingFlipCount} " +
                $"sampleMs={stats.SampleMsTotal} trimMs={stats.TrimMsTotal} simplifyMs={stats.SimplifyMsTotal} " +
                $"offsetMs={stats.OffsetMsTotal} retryOffsetMs={stats.RetryOffsetMsTotal} joinMs={stats.JoinMsTotal} selfIntersectMs={stats.SelfIntersectMsTotal} " +
                $"extrusionMs={stats.ExtrusionMsTotal} addUniqueMs={stats.AddUniqueMsTotal} " +
                $"payloadFactoryCalls={stats.PayloadFactoryCallCount} dependencyFactoryCalls={stats.DependencyFactoryCallCount} geometryBuildCalls={stats.GeometryBuildCallCount} extrusionBuildCalls={stats.ExtrusionBuildCallCount} " +
                $"floorsProcessed={stats.FloorsProcessed} maxFloorMs={stats.MaxFloorMs} maxFloorIndex={stats.MaxFloorIndex} " +
                $"maxCandidateMs={stats.MaxCandidateTotalMs} maxCandidateFloor={stats.MaxCandidateFloorIndex} maxCandidateIndex={stats.MaxCandidateIndex} maxCandidateStage={stats.MaxCandidateStage} " +
                $"slowCandidatesOver1000Ms={stats.SlowCandidatesOver1000Ms} maxAddUniqueMs={stats.MaxAddUniqueMs} maxAddUniqueFloor={stats.MaxAddUniqueFloorIndex} maxAddUniqueCandidate={stats.MaxAddUniqueCandidateIndex} " +
                $"emitCalls={emitter?.EmitCallCount ?? 0} emitMs={emitter?.EmitTotalMs ?? 0} addUniqueEmitMs={emitter?.AddUniqueMs ?? 0} addExistingEmitMs={emitter?.AddExistingMs ?? 0} appendMs={emitter?.InstanceAppendMs ?? 0}";
        }

        /// <summary>
        /// Builds a text signature that stays the same for stretches that differ only in position,
        /// rotation, seam or direction. The curve is moved into WorldXY through its own plane and
        /// its seam is made stable. Length, area, bounding box, end tangents and sampled points are
        /// then quantized, and the start point or direction that gives the smallest text is used.
        /// Null or invalid input gives "null".
        /// </summary>
        private static string BuildSegmentBoundaryInvariantSignature(Curve curve, Plane sourcePlane, double tolerance)
        {
            if (curve == null || !curve.IsValid)
                return "null";

            Curve work = curve.DuplicateCurve();
            if (work == null || !work.IsValid)
                return "null";

            work.Transform(Transform.PlaneToPlane(sourcePlane, Plane.WorldXY));
            if (work.IsClosed && FacadeBlockEmissionService.TryGetStableClosedCurveSeamParameter(work, out double canonicalSeamParam))
                work.ChangeClosedCurveSeam(canonicalSeamParam);

            double length = work.GetLength();
            double area = work.IsClosed
                ? Math.Abs(AreaMassProperties.Compute(work)?.Area ?? 0.0)
                : 0.0;

            // Grid step for lengths: the largest of 10×tolerance, SqrtEpsilon and 1 mm in document
            // units. With a tolerance of 0.01 in millimetre units this is 1, so 1234.56 quantizes
            // to "1235.000000".
            double lengthQuantum = Math.Max(
                Math.Max(tolerance * 10.0, RhinoMath.SqrtEpsilon),
                DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits(1.0));
            // Point grid step, built the same way from 20×tolerance and 0.25 mm. It is coarser
            // than tolerance so that tiny numeric noise falls into one cell.
            double pointQuantum = Math.Max(
                Math.Max(tolerance * 20.0, RhinoMath.SqrtEpsilon),
                DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits(0.25));

            int sampleCount = work.IsClosed ? 16 : 20;
            if (sampleCount < 2)
                sampleCount = 2;

            BoundingBox bbox = work.GetBoundingBox(accurate: true);
            double bboxX = bbox.Max.X - bbox.Min.X;
            double bboxY = bbox.Max.Y - bbox.Min.Y;
            double bboxXQ = Math.Abs(Math.Round(bboxX / pointQuantum, MidpointRounding.AwayFromZero) * pointQuantum);
            double bboxYQ = Math.Abs(Math.Round(bboxY / pointQuantum, MidpointRounding.AwayFromZero) * pointQuantum);
            // Marks open stretches whose quantized width in X or Y is within two point steps, i.e.
            // near-straight runs along an axis. Their end tangents use the undirected angle token.
            bool nearPlanarOpen = !work.IsClosed && (bboxXQ <= pointQuantum * 2.0 || bboxYQ <= pointQuantum * 2.0);

            string sampleTokenForward = BuildSampleToken(work, sampleCount, pointQuantum);
            string sampleToken;
            string tanStart;
            string tanEnd;
            if (work.IsClosed)
            {
                // A closed curve has no fixed start, so its samples are put into the cyclic
                // canonical form; the tangents are read at the stable seam.
                sampleToken = BuildClosedCyclicCanonicalSampleToken(sampleTokenForward);
                tanStart = BuildTangentAngleToken(work, work.Domain.Min);
                tanEnd = BuildTangentAngleToken(work, work.Domain.Max);
            }
            else
            {
                // Builds the reverse traversal so a stretch and its reversed copy reach the same
                // text. If reversing fails, the forward samples are reversed as text and the
                // tangents are swapped instead.
                Curve reversed = work.DuplicateCurve();
                reversed?.Reverse();
                string sampleTokenReverse = (reversed != null && reversed.IsValid)
                    ? BuildSampleToken(reversed, sampleCount, pointQuantum)
                    : BuildReverseSampleToken(sampleTokenForward);

                // For near-planar open curves, canonicalize traversal orientation so
                // mirrored tangent pairs ({0,180}/{180,0}) do not create duplicate signatures.
                string forwardTanStart = nearPlanarOpen
                    ? BuildUnsignedAxisTangentAngleToken(work, work.Domain.Min)
                    : BuildTangentAngleToken(work, work.Domain.Min);
                string forwardTanEnd = nearPlanarOpen
                    ? BuildUnsignedAxisTangentAngleToken(work, work.Domain.Max)
                    : BuildTangentAngleToken(work, work.Domain.Max);
                string reverseTanStart = (reversed != null && reversed.IsValid)
                    ? (nearPlanarOpen ? BuildUnsignedAxisTangentAngleToken(reversed, reversed.Domain.Min) : BuildTangentAngleToken(reversed, reversed.Domain.Min))
                    : forwardTanEnd;
                string reverseTanEnd = (reversed != null && reversed.IsValid)
                    ? (nearPlanarOpen ? BuildUnsignedAxisTangentAngleToken(reversed, reversed.Domain.Max) : BuildTangentAngleToken(reversed, reversed.Domain.Max))
                    : forwardTanStart;

                string forwardCanonical = sampleTokenForward + "|t0=" + forwardTanStart + "|t1=" + forwardTanEnd;
                string reverseCanonical = sampleTokenReverse + "|t0=" + reverseTanStart + "|t1=" + reverseTanEnd;
                // Keeps the direction with the smaller ordinal text, so both traversals of one
                // stretch resolve to one direction.
                if (string.CompareOrdinal(forwardCanonical, reverseCanonical) <= 0)
                {
                    sampleToken = sampleTokenForward;
                    tanStart = forwardTanStart;
                    tanEnd = forwardTanEnd;
                }
                else
                {
                    sampleToken = sampleTokenReverse;
                    tanStart = reverseTanStart;
                    tanEnd = reverseTanEnd;
                }
            }

            // Area is quantized on the square of the length step; open curves always report area
            // 0.
            return string.Join(",",
                "closed=" + (work.IsClosed ? "1" : "0"),
                "len=" + Quantize(length, lengthQuantum),
                "area=" + Quantize(area, lengthQuantum * lengthQuantum),
                "bbx=" + Quantize(bboxX, pointQuantum),
                "bby=" + Quantize(bboxY, pointQuantum),
                "tan0=" + tanStart,
                "tan1=" + tanEnd,
                "pts=" + sampleToken);
        }

        /// <summary>
        /// Takes sampleCount points evenly spaced by arc length and joins quantized X:Y pairs with
        /// ';'. Z is left out because the curve is already in its plane's XY. Curves shorter than
        /// SqrtEpsilon give "degenerate". If LengthParameter fails, the parameter is taken at the
        /// same fraction of the domain instead.
        /// </summary>
        private static string BuildSampleToken(Curve curve, int sampleCount, double pointQuantum)
        {
            double totalLength = curve.GetLength();
            if (totalLength <= RhinoMath.SqrtEpsilon)
                return "degenerate";

            var points = new List<string>(sampleCount);
            for (int i = 0; i < sampleCount; i++)
            {
                double t = sampleCount == 1 ? 0.0 : (double)i / (sampleCount - 1);
                double length = t * totalLength;
                if (!curve.LengthParameter(length, out double p))
                    p = curve.Domain.ParameterAt(t);
                Point3d point = curve.PointAt(p);
                points.Add(
                    Quantize(point.X, pointQuantum) + ":" +
                    Quantize(point.Y, pointQuantum));
            }

            return string.Join(";", points);
        }

        /// <summary>
        /// Reverses the order of the ';'-separated point entries; blank input is returned as is,
        /// and null becomes empty.
        /// </summary>
        private static string BuildReverseSampleToken(string forwardToken)
        {
            if (string.IsNullOrWhiteSpace(forwardToken))
                return forwardToken ?? string.Empty;

            string[] forwardParts = forwardToken.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            Array.Reverse(forwardParts);
            return string.Join(";", forwardParts);
        }

        /// <summary>
        /// Trace-only description of how a candidate was normalized: seam use, orientation, grid
        /// steps, end points and hashes of the forward, reversed and canonical sample tokens. It
        /// does not feed the key.
        /// </summary>
        private static string BuildCandidateNormalizationDebugToken(
            Curve curve,
            Plane sourcePlane,
            double tolerance)
        {
            if (curve == null || !curve.IsValid)
                return "curve=invalid";

            Curve work = curve.DuplicateCurve();
            if (work == null || !work.IsValid)
                return "curve=dup_invalid";

            work.Transform(Transform.PlaneToPlane(sourcePlane, Plane.WorldXY));

            double seamParameter = double.NaN;
            int seamApplied = 0;
            if (work.IsClosed && FacadeBlockEmissionService.TryGetStableClosedCurveSeamParameter(work, out seamParameter))
            {
                work.ChangeClosedCurveSeam(seamParameter);
                seamApplied = 1;
            }

            CurveOrientation orientation = CurveOrientation.Undefined;
            try
            {
                if (work.IsClosed)
                    orientation = work.ClosedCurveOrientation(Plane.WorldXY);
            }
            catch
            {
                // best effort diagnostic only
            }

            double lengthQuantum = Math.Max(
                Math.Max(tolerance * 10.0, RhinoMath.SqrtEpsilon),
                DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits(1.0));
            double pointQuantum = Math.Max(
                Math.Max(tolerance * 20.0, RhinoMath.SqrtEpsilon),
                DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits(0.25));

            int sampleCount = work.IsClosed ? 16 : 20;
            if (sampleCount < 2)
                sampleCount = 2;

            string forwardToken = BuildSampleToken(work, sampleCount, pointQuantum);
            string reverseToken = BuildReverseSampleToken(forwardToken);
            string canonicalHashToken = work.IsClosed
                ? BuildClosedCyclicCanonicalSampleToken(forwardToken)
                : forwardToken;

            Point3d start = work.PointAtStart;
            Point3d end = work.PointAtEnd;

            return string.Format(CultureInfo.InvariantCulture,
                "closed={0} seamApplied={1} seamParam={2:F6} orient={3} lenQ={4:F6} ptQ={5:F6} start=({6:F3},{7:F3},{8:F3}) end=({9:F3},{10:F3},{11:F3}) fwdHash={12} revHash={13} canHash={14}",
                work.IsClosed ? 1 : 0,
                seamApplied,
                double.IsNaN(seamParameter) ? 0.0 : seamParameter,
                orientation,
                lengthQuantum,
                pointQuantum,
                start.X, start.Y, start.Z,
                end.X, end.Y, end.Z,
                ComputeTokenHashHex(forwardToken) ?? "none",
                ComputeTokenHashHex(reverseToken) ?? "none",
                ComputeTokenHashHex(canonicalHashToken) ?? "none");
        }


        /// <summary>
        /// SHA-1 of the UTF-8 bytes written as lowercase hex, two characters per byte. It returns
        /// null for null or empty input, or when hashing throws, and callers then fall back to the
        /// raw text or "none".
        /// </summary>
        private static string ComputeTokenHashHex(string value)
        {
            if (string.IsNullOrEmpty(value))
                return null;

            try
            {
                using (var sha1 = System.Security.Cryptography.SHA1.Create())
                {
                    byte[] bytes = System.Text.Encoding.UTF8.GetBytes(value);
                    byte[] hash = sha1.ComputeHash(bytes);
                    var sb = new System.Text.StringBuilder(hash.Length * 2);
                    for (int i = 0; i < hash.Length; i++)
                        sb.Append(hash[i].ToString("x2", CultureInfo.InvariantCulture));
                    return sb.ToString();
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Canonical form for closed sample rings: the smallest rotation of the forward order is
        /// compared with the smallest rotation of the reversed order, and the lower wins. For
        /// example, [B,A,C] gives A;C;B, its reverse [C,A,B] gives A;B;C, and A;B;C is returned.
        /// </summary>
        private static string BuildClosedCyclicCanonicalSampleToken(string forwardToken)
        {
            if (string.IsNullOrWhiteSpace(forwardToken))
                return forwardToken ?? string.Empty;

            string[] forwardParts = forwardToken.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            // A single entry has no rotations or reversal to compare, so it is returned unchanged.
            if (forwardParts.Length <= 1)
                return forwardToken;

            string reverseToken = BuildReverseSampleToken(forwardToken);
            string[] reverseParts = reverseToken.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

            string forwardCanonical = BuildMinimalCyclicToken(forwardParts);
            string reverseCanonical = BuildMinimalCyclicToken(reverseParts);

            return string.CompareOrdinal(forwardCanonical, reverseCanonical) <= 0
                ? forwardCanonical
                : reverseCanonical;
        }

        /// <summary>
        /// Tries every starting offset and keeps the ordinally smallest joined string. The cost
        /// grows with the square of the entry count, which is small with 16 samples.
        /// </summary>
        private static string BuildMinimalCyclicToken(string[] parts)
        {
            if (parts == null || parts.Length == 0)
                return string.Empty;

            if (parts.Length == 1)
                return parts[0] ?? string.Empty;

            string best = BuildCyclicToken(parts, 0);
            for (int offset = 1; offset < parts.Length; offset++)
            {
                string candidate = BuildCyclicToken(parts, offset);
                if (string.CompareOrdinal(candidate, best) < 0)
                    best = candidate;
            }

            return best;
        }

        /// <summary>
        /// Rotates left by offset with wraparound: offset 1 on [A,B,C] gives B;A... no, gives
        /// B;C;A.
        /// </summary>
        private static string BuildCyclicToken(string[] parts, int offset)
        {
            if (parts == null || parts.Length == 0)
                return string.Empty;

            string[] cyclic = new string[parts.Length];
            for (int i = 0; i < parts.Length; i++)
                cyclic[i] = parts[(i + offset) % parts.Length];

            return string.Join(";", cyclic);
        }

        /// <summary>
        /// Rounds to the nearest multiple of quantum, with halves away from zero, and prints six
        /// decimals. A zero or negative quantum falls back to SqrtEpsilon to avoid dividing by
        /// zero.
        /// </summary>
        private static string Quantize(double value, double quantum)
        {
            double safeQuantum = quantum > 0.0
                ? quantum
                : RhinoMath.SqrtEpsilon;
            double qv = Math.Round(value / safeQuantum, MidpointRounding.AwayFromZero) * safeQuantum;
            return qv.ToString("F6", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Directed tangent angle in the XY plane, rounded to half a degree. For example, 37.3
        /// rounds to 37.5. Rounding to -180 is mapped to 180 so both ends of the atan2 range print
        /// the same. Invalid curves or zero tangents give "0.0".
        /// </summary>
        private static string BuildTangentAngleToken(Curve curve, double parameter)
        {
            if (curve == null || !curve.IsValid)
                return "0.0";

            Vector3d tangent = curve.TangentAt(parameter);
            tangent.Z = 0.0;
            if (!tangent.IsValid || tangent.IsZero)
                return "0.0";

            tangent.Unitize();
            double angleDeg = Math.Atan2(tangent.Y, tangent.X) * (180.0 / Math.PI);
            double stable = Math.Round(angleDeg * 2.0, MidpointRounding.AwayFromZero) / 2.0;
            if (Math.Abs(stable + 180.0) <= 0.25)
                stable = 180.0;
            return stable.ToString("F1", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Undirected version: the angle is folded into [0,180), so opposite directions match. For
        /// example, -90 becomes 90 and 180 becomes 0. A value such as 179.8 rounds up to 180 and is
        /// wrapped back to 0.
        /// </summary>
        private static string BuildUnsignedAxisTangentAngleToken(Curve curve, double parameter)
        {
            if (curve == null || !curve.IsValid)
                return "0.0";

            Vector3d tangent = curve.TangentAt(parameter);
            tangent.Z = 0.0;
            if (!tangent.IsValid || tangent.IsZero)
                return "0.0";

            tangent.Unitize();
            double angleDeg = Math.Atan2(tangent.Y, tangent.X) * (180.0 / Math.PI);

            // Canonicalize to an undirected line family in [0,180).
            while (angleDeg < 0.0)
                angleDeg += 180.0;
            while (angleDeg >= 180.0)
                angleDeg -= 180.0;

            double stable = Math.Round(angleDeg * 2.0, MidpointRounding.AwayFromZero) / 2.0;

            // Safety: if due to rounding we hit the seam, wrap back.
            if (Math.Abs(stable - 180.0) <= 0.25)
                stable = 0.0;

            return stable.ToString("F1", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Rejects null or short stretches. For a valid stretch it builds an upward-facing
        /// placement plane, computes the shape signature, and combines it with length, depth and
        /// thickness into the emitter key. It then runs the unique emission and tracks the slowest
        /// candidates in the stats.
        /// </summary>
        private void ProcessTrimmedCandidate(int floorIndex, int candidateIndex, Curve trimmed, Point3d centroid,
            Plane sourcePlacementPlane, CreateFloorPlateBlockOperation floorplateOp,
            FacadeBlockEmissionService emitter, double tolerance, double angleTol,
            string debugLogPath, MultiBalconyExecutionStats stats)
        {
            var candidateSw = System.Diagnostics.Stopwatch.StartNew();
            stats.TrimmedCandidateCount += 1;

            // Closed trims shorter than ten tolerances are rejected too; such a result means a
            // pair collapsed to almost nothing around the seam.
            if (trimmed == null || trimmed.IsShort(tolerance) ||
                (trimmed.IsClosed && trimmed.GetLength() < tolerance * 10.0))
            {
                ReportRecoverableIssue(
                    GarriZo.Core.Validation.RebuildErrorCode.OperationFailed,
                    "Multi balcony: skipped null or too-short curve.");
                stats.FailureCount += 1;
                candidateSw.Stop();
                if (candidateSw.ElapsedMilliseconds > stats.MaxCandidateTotalMs)
                {
                    stats.MaxCandidateTotalMs = candidateSw.ElapsedMilliseconds;
                    stats.MaxCandidateFloorIndex = floorIndex;
                    stats.MaxCandidateIndex = candidateIndex;
                    stats.MaxCandidateStage = "candidate_validation";
                }
                return;
            }

            Curve simpleTrimmed = trimmed;
            Plane plane = FacadeBlockEmissionService.BuildDeterministicPlacementPlane(simpleTrimmed);
            // The placement plane must face up within the angle tolerance, so that offsets and
            // extrusion point the same way for every candidate.
            if (Vector3d.VectorAngle(Vector3d.ZAxis, plane.ZAxis) > angleTol)
                plane.Flip();

            // Raw signature text; it is hashed into the key below and written in full to the
            // trace.
            string key = BuildSegmentBoundaryInvariantSignature(simpleTrimmed, plane, tolerance);
            // The emitter key uses stretch length, offset depth, plate thickness and the shape
            // signature. Stretches that match in these values share one definition.
            string canonicalKey = FacadeSignatureService.BuildKey(
                Name,
                new[]
                {
                    new FacadeSignatureParam("len", simpleTrimmed.GetLength()),
                    new FacadeSignatureParam("offset", _offsetDistance?.Value ?? 0.0),
                    new FacadeSignatureParam("thk", floorplateOp?.PlateThickness ?? 0.0)
                }) + "|shape=" + (ComputeTokenHashHex(key) ?? key);
            string signature = canonicalKey;
            // All stretches of one floor share this source id; the candidate index is not part of
            // it.
            string semanticSourceId = string.Format("multibalcony_floor_{0}", floorIndex);

            string normalizedSignature = string.Empty;
            // Built for the trace line only.
            string normalizationToken = BuildCandidateNormalizationDebugToken(simpleTrimmed, plane, tolerance);

            TraceToFile(debugLogPath,
                () => string.Format(CultureInfo.InvariantCulture,
                    "floor[{0}] candidate[{1}] signature key={2} sig={3} norm={4}",
                    floorIndex, candidateIndex, key, normalizedSignature, normalizationToken));

            var swEmitUnique = System.Diagnostics.Stopwatch.StartNew();
            // The bool result is not needed here; success and failure are already counted in stats
            // inside the call.
            TryEmitUniqueBalcony(
                simpleTrimmed,
                centroid,
                plane,
                semanticSourceId,
                signature,
                canonicalKey,
                floorplateOp,
                emitter,
                tolerance,
                angleTol,
                floorIndex,
                candidateIndex,
                debugLogPath,
                stats);
            swEmitUnique.Stop();
            if (swEmitUnique.ElapsedMilliseconds > stats.MaxAddUniqueMs)
            {
                stats.MaxAddUniqueMs = swEmitUnique.ElapsedMilliseconds;
                stats.MaxAddUniqueFloorIndex = floorIndex;
                stats.MaxAddUniqueCandidateIndex = candidateIndex;
            }

            TraceToFile(debugLogPath,
                () => string.Format(CultureInfo.InvariantCulture,
                    "floor[{0}] candidate[{1}] emitUniqueMs={2}",
                    floorIndex, candidateIndex, swEmitUnique.ElapsedMilliseconds));
            candidateSw.Stop();
            // Total candidate time overwrites the add-unique maximum above when larger, and
            // records "emit_unique" as the stage.
            if (candidateSw.ElapsedMilliseconds > stats.MaxCandidateTotalMs)
            {
                stats.MaxCandidateTotalMs = candidateSw.ElapsedMilliseconds;
                stats.MaxCandidateFloorIndex = floorIndex;
                stats.MaxCandidateIndex = candidateIndex;
                stats.MaxCandidateStage = "emit_unique";
            }
            if (candidateSw.ElapsedMilliseconds >= 1000)
                stats.SlowCandidatesOver1000Ms++;
        }
    }
}
