/*
 * Builds balcony slabs for a facade zone by offsetting each bottom edge of a floor plate outward,
 * optionally merging roof outlines found at the same level, extruding the result by the plate
 * thickness and emitting it as a block instance. ExecuteCore creates one PlateOffsetExecutionState
 * per run and checks inputs in TryInitializeExecution. For each edge index in order, ProcessEdge
 * then calls TryPrepareEdge, TryReplayFromCaches, TryBuildJoinedCurve, ApplyRoofUnion,
 * EmitJoinedCurve and EmitNewGeometry. FinalizeExecution then reports issues and builds a profile
 * string that ConsumeProfileDetail hands out once. The state object carries tolerances, caches
 * keyed by a rotation-invariant edge signature, failure counters, timings and the trace log.
 * Earlier edges can affect later ones through the offset cache and the last source placement
 * plane.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Runtime;
using GarriZo.Facade.Operation_Interfaces;
using GarriZo.Parameter_Interfaces;
using GarriZo.Core.Validation;

namespace GarriZo.Facade.Operations
{
    /// <summary>
    /// Balcony operation that draws its edges, planes, plate thickness and placements from a floor
    /// plate operation, and its outlines from an optional roof operation. It also serves a one-shot
    /// profile string through IFacadeProfileDetailProvider.
    /// </summary>
    public class PlateOffsetBlockBalcony : BalconyBaseOperation, IFacadeProfileDetailProvider
    {
        #region Parameters

        /// <summary>
        /// IgnoreRoof is the default. RoofEdge and OffsetRoof make BuildRoofCurves gather roof
        /// outlines, and OffsetRoof also offsets those outlines by the same distance.
        /// </summary>
        private RadioEnumParameter<RoofSettings> _roofSetting;
        /// <summary>
        /// Used for the plate edge offset, for the roof outline offset, and inside both the cache
        /// key and the signature, so changing it changes which geometry is treated as identical.
        /// </summary>
        private DoubleParameter _offsetDistance;
        /// <summary>
        /// Set at the end of FinalizeExecution, cleared at the start of ExecuteCore and by
        /// ResetData, and returned once by ConsumeProfileDetail.
        /// </summary>
        private string _lastProfileDetail;

        #endregion

        #region Inherited properties

        public override string Name => "PlateOffsetBalconyBlockOperation";

        public override string Description => "Create balconies by offsetting floor plate edges.";

        #endregion

        #region Operation's properties

        /// <summary>
        /// Reads the parameter directly, so it needs the parameters created by the two-argument
        /// constructor.
        /// </summary>
        public double OffsetDistance => _offsetDistance.Value;

        /// <summary>
        /// No keys are offered, and CheckUniqueness returns -1, so this operation never competes
        /// with others for uniqueness.
        /// </summary>
        public override IEnumerable<object> UniquenessKeys =>
            Array.Empty<object>();

        /// <summary>
        /// The floor plate operation supplies AllBottomEdges, BottomPlanes, PlateThickness and
        /// FacadeBlockInstances, all read per edge index.
        /// </summary>
        public static Type[] RequiredDependencies()
        {
            return new Type[] { typeof(CreateFloorPlateBlockOperation) };
        }

        /// <summary>
        /// BuildRoofCurves checks RoofOp for null, so balconies are still produced when no roof
        /// operation is present.
        /// </summary>
        public static Type[] OptionalDependencies()
        {
            return new Type[] { typeof(CreateRoofBlockOperation) };
        }

        #endregion

        #region Backing fields

        // One representative local edge per unique balcony geometry. Kept separate from
        // _balconyEdges (base, 1:1 with FacadeBlockInstances) because multiple instances share
        // a single unique edge entry.
        private readonly List<Curve> _uniqueBalconyEdgeLocals = new List<Curve>();

        #endregion

        #region Constructors

        /// <summary>
        /// Leaves both parameters null. TryInitializeExecution then reports missing inputs instead
        /// of running.
        /// </summary>
        public PlateOffsetBlockBalcony() { }

        /// <summary>
        /// Creates the two UI parameters with this operation as owner. The offset default is 1500,
        /// bounded to 0..10000.
        /// </summary>
        public PlateOffsetBlockBalcony(FacadeCompositeOperation parentOperation, LayerUtils layerUtils)
        {
            LayerUtils = layerUtils;

            _roofSetting = new RadioEnumParameter<RoofSettings>("Roof Setting", "Roof Setting", "How to handle balconies that intersect with roof geometry.",
                this, RoofSettings.IgnoreRoof);
            _offsetDistance = new DoubleParameter("Offset Distance", "Offset Distance", "The offset distance for the balcony from the plate edge.",
                this, 1500, 0, 10000);

            ParentOperation = parentOperation;
        }

        #endregion

        #region Operation's methods

        protected override int CheckUniqueness(object candidateKey, double tolerance)
        {
            // Reusable operations do not contend for uniqueness
            return -1;
        }

        /// <summary>
        /// The order given here is the order in which the parameters are listed.
        /// </summary>
        public override List<IUIParameter> GetParameters()
        {
            return new List<IUIParameter> { _roofSetting, _offsetDistance };
        }

        /// <summary>
        /// _noRoofGeometryCache is static, so clearing it here also empties it for every other
        /// instance of this operation.
        /// </summary>
        protected override void ResetData()
        {
            _uniqueBalconyEdgeLocals.Clear();
            _balconyEdges.Clear();
            _lastProfileDetail = null;
            _noRoofGeometryCache.Clear();
        }

        protected override void Execute(FacadeZone context)
        {
            ExecuteCore(context);
        }

        /// <summary>
        /// Gives the joined outline a placement plane and a signature before emission. Without roof
        /// curves, the raw plane keeps its own X line but is flipped to point the same way as the
        /// source plane. With roof curves, the raw plane's X is replaced by the source plane's
        /// flattened X. The signature combines area, perimeter, offset, plate thickness, roof mode
        /// and the roof flag, so two edges share it only when all six agree.
        /// </summary>
        private void EmitJoinedCurve(PlateOffsetExecutionState state, int i, Curve joined, Plane sourcePlacementPlane, bool hasRoofCurves, string noRoofKey, string roofAwareKey)
        {
            Plane rawPlacementPlane = FacadeBlockEmissionService.BuildDeterministicPlacementPlane(joined);
            Plane placementPlane = rawPlacementPlane;
            placementPlane = hasRoofCurves
                ? ComposePlacementPlaneFromReferenceOrientation(rawPlacementPlane, sourcePlacementPlane)
                : AlignPlacementPlaneToReference(rawPlacementPlane, sourcePlacementPlane);
            state.Trace($"[GarriZo][Facade][BalconyOp] edge[{i}] emit_plane src={FormatPlaneAxes(sourcePlacementPlane)} raw={FormatPlaneAxes(rawPlacementPlane)} aligned={FormatPlaneAxes(placementPlane)}");

            // Compute geometry metrics for signature and pairing.
            // Must come from the FINAL joined curve before local conversion.
            AreaMassProperties joinedAmp = AreaMassProperties.Compute(joined);
            // When mass properties cannot be computed, the area enters the signature as 0 and only
            // the other values separate shapes.
            double effectiveArea = joinedAmp != null ? Math.Abs(joinedAmp.Area) : 0.0;
            double effectivePerim = joined.GetLength();

            string sigName = Name;
            FacadeSignatureParam[] sigParams = new[]
            {
                new FacadeSignatureParam("area", effectiveArea),
                new FacadeSignatureParam("perim", effectivePerim),
                new FacadeSignatureParam("offset", _offsetDistance?.Value ?? 0.0),
                new FacadeSignatureParam("thk", state?.FloorplateOp?.PlateThickness ?? 0.0),
                new FacadeSignatureParam("roof_mode", (int)_roofSetting.Value),
                new FacadeSignatureParam("roof", hasRoofCurves ? "1" : "0")
            };
            // The same string is used as the planned instance's SignatureKey. The edge index goes
            // only into semanticSourceId; for example, edge 3 gives "balcony_source_3".
            string contractSignature = FacadeSignatureService.BuildKey(sigName, sigParams);
            string canonicalKey = contractSignature;
            string semanticSourceId = $"balcony_source_{i}";

            // A local copy is kept only for roof edges that have a roof-aware key. It is mapped
            // from the placement plane to WorldXY so it matches the local geometry stored in
            // RoofAwareOffsetCurveCache.
            Curve joinedLocalForRoofReplay = null;
            if (hasRoofCurves && roofAwareKey != null)
            {
                joinedLocalForRoofReplay = joined.DuplicateCurve();
                joinedLocalForRoofReplay?.Transform(Transform.PlaneToPlane(placementPlane, Plane.WorldXY));
            }

            EmitNewGeometry(state, i, joined, placementPlane, hasRoofCurves, noRoofKey, roofAwareKey, joinedLocalForRoofReplay, contractSignature, canonicalKey, semanticSourceId);
        }

        /// <summary>
        /// Turns the world-space outline into a local slab. The curve is moved into the placement
        /// plane's local frame, extruded up by PlateThickness and capped into a closed brep. The
        /// planned instance pairs that brep with a top edge as its dependency curve. Each failed
        /// geometry step adds to ExtrusionFailCount and a failure sample, then returns without
        /// emitting.
        /// </summary>
        private void EmitNewGeometry(PlateOffsetExecutionState state, int i, Curve joined, Plane placementPlane, bool hasRoofCurves, string noRoofKey, string roofAwareKey, Curve joinedLocalForRoofReplay, string contractSignature, string canonicalKey, string semanticSourceId)
        {
            // Mutates the caller's curve in place. From here on, joined is in local coordinates.
            // Its length is unchanged because plane-to-plane is a rigid move.
            joined.Transform(Transform.PlaneToPlane(placementPlane, Plane.WorldXY));
            // For example, a plate thickness of 200 gives an extrusion vector of (0,0,200).
            Vector3d vector = Vector3d.ZAxis * state.FloorplateOp.PlateThickness;
            // Every early return below stops this timer and adds its time, so ExtrusionMsTotal
            // includes failed attempts.
            var extrusionTimer = Stopwatch.StartNew();
            Surface extrusionSurface = Surface.CreateExtrusion(joined, vector);
            // This copy becomes the slab's top edge. The dependency stream receives it instead of
            // the bottom outline.
            Curve shiftedEdge = joined.DuplicateCurve();
            if (shiftedEdge == null)
            {
                extrusionTimer.Stop();
                state.ExtrusionMsTotal += extrusionTimer.ElapsedMilliseconds;
                state.ExtrusionFailCount++;
                // All failure kinds share one list capped at 20 entries, which keeps the final
                // trace and exception message bounded.
                if (state.FailureSamples.Count < 20)
                {
                    state.FailureSamples.Add($"edge[{i}] shifted curve duplicate failed");
                }
                return;
            }
            // Lifts the copy to z = thickness in the local frame, which is the top face of the
            // extruded slab.
            shiftedEdge.Translate(vector);
            if (extrusionSurface == null)
            {
                extrusionTimer.Stop();
                state.ExtrusionMsTotal += extrusionTimer.ElapsedMilliseconds;
                state.ExtrusionFailCount++;
                if (state.FailureSamples.Count < 20) state.FailureSamples.Add($"edge[{i}] surface extrusion failed");
                return;
            }
            Brep extrusionBrep = extrusionSurface.ToBrep();
            if (extrusionBrep == null)
            {
                extrusionTimer.Stop();
                state.ExtrusionMsTotal += extrusionTimer.ElapsedMilliseconds;
                state.ExtrusionFailCount++;
                if (state.FailureSamples.Count < 20) state.FailureSamples.Add($"edge[{i}] brep conversion failed");
                return;
            }
            // Closes both planar ends of the extrusion to make a solid.
            Brep cappedBrep = extrusionBrep.CapPlanarHoles(RhinoMath.SqrtEpsilon);
            // The timer stops before the null check, so both outcomes add their time exactly once.
            extrusionTimer.Stop();
            state.ExtrusionMsTotal += extrusionTimer.ElapsedMilliseconds;
            if (cappedBrep == null)
            {
                state.ExtrusionFailCount++;
                if (state.FailureSamples.Count < 20) state.FailureSamples.Add($"edge[{i}] cap planar holes failed");
                return;
            }

            // A separate copy is captured by the dependency factory below, independent of the
            // shiftedEdge duplicated into the static cache.
            Curve localShiftedEdge = shiftedEdge.DuplicateCurve();
            List<Brep> offsetBreps = new List<Brep> { cappedBrep };
            var addUniqueTimer = Stopwatch.StartNew();
            // Counts the attempt before the contract call. The summary prints successes over
            // attempts as new=success/attempt.
            state.NewEmitAttemptCount++;

            var plannedInstance = new FacadePlannedInstance
            {
                PlacementPlane = placementPlane,
                SemanticSourceId = semanticSourceId,
                SignatureKey = canonicalKey,
                PayloadFactory = () => new FacadeDefinitionPayload
                {
                    LocalCanonicalBreps = offsetBreps,
                    DisplayTags = new List<string> { "concrete" }
                }
            };

            // Passes the unique local edge list and the per-instance _balconyEdges list to the
            // contract, together with a factory that yields the local top edge and a duplicator
            // that copies curves. The result reports Emitted, UniqueIndex and Detail.
            var execResult = FacadePlanExecutionContract.ExecutePlannedInstance(
                state.Emitter,
                plannedInstance,
                _uniqueBalconyEdgeLocals,
                _balconyEdges,
                uniqueDependencyFactory: () => localShiftedEdge,
                dependencyDuplicator: c => c?.DuplicateCurve());

            // AddBlockMsTotal covers the whole contract call, including any definition work it
            // does.
            addUniqueTimer.Stop();
            state.AddBlockMsTotal += addUniqueTimer.ElapsedMilliseconds;

            // A refused emission is only traced. It adds to no failure counter and does not set
            // CreatedAnyBalcony.
            if (!execResult.Emitted)
            {
                if (state.Verbose || state.ForceBalconyTrace)
                {
                    state.Trace($"[GarriZo][Facade][BalconyOp] edge[{i}] new emit failed detail={execResult.Detail} sigLen={contractSignature?.Length ?? 0}");
                }
                return;
            }

            state.NewEmitSuccessCount++;
            // Records the rounded placement plane and how often each unique index has been used;
            // both feed only the emission summary.
            TrackInstanceTelemetry(execResult.UniqueIndex, placementPlane, state.PlacementKeys, state.UniqueUseCounts);

            if (!hasRoofCurves)
            {
                if (noRoofKey != null)
                {
                    // The first edge to reach each key wins. Later edges with the same key leave
                    // the index and geometry already stored.
                    if (!state.NoRoofCurveCache.ContainsKey(noRoofKey))
                    {
                        state.NoRoofCurveCache[noRoofKey] = execResult.UniqueIndex;
                    }
                    if (!_noRoofGeometryCache.ContainsKey(noRoofKey))
                    {
                        // Stores copies, so later changes to the emitted brep or edge cannot reach
                        // the static cache.
                        _noRoofGeometryCache[noRoofKey] = (cappedBrep.DuplicateBrep(), shiftedEdge.DuplicateCurve());
                    }
                }
            }
            else if (roofAwareKey != null)
            {
                if (!state.RoofCurveCache.ContainsKey(roofAwareKey))
                {
                    state.RoofCurveCache[roofAwareKey] = execResult.UniqueIndex;
                    // The roof-aware offset curve is stored only when this key's unique index is
                    // first recorded.
                    if (joinedLocalForRoofReplay != null && !state.RoofAwareOffsetCurveCache.ContainsKey(roofAwareKey))
                    {
                        state.RoofAwareOffsetCurveCache[roofAwareKey] = joinedLocalForRoofReplay.DuplicateCurve();
                    }
                }
            }

            // FinalizeExecution reports "no geometry generated" only when this flag is still false
            // after all edges.
            state.CreatedAnyBalcony = true;
            if (state.Verbose) state.Trace($"[GarriZo][Facade][BalconyOp] edge[{i}] created unique balcony (len={joined.GetLength():F2})");
        }

        /// <summary>
        /// Produces the world-space offset outline for one edge. If an earlier edge with the same
        /// no-roof key already computed an offset, that local copy is mapped onto this edge's
        /// source placement plane. Otherwise the curve is simplified, offset outward (retried once
        /// at base tolerance if a loosened tolerance fails), joined, simplified again and cached in
        /// local form. A false return means a counter and a failure sample were recorded and the
        /// edge is skipped.
        /// </summary>
        private bool TryBuildJoinedCurve(
            PlateOffsetExecutionState state,
            int i,
            Curve curve,
            Plane plane,
            Plane sourcePlacementPlane,
            string noRoofKey,
            out Curve joined)
        {
            joined = null;
            // The cached curve is stored relative to the source plane of the edge that computed
            // it. Mapping WorldXY to this edge's plane places the same shape at this edge. The hit
            // is counted even if the duplicate fails.
            if (noRoofKey != null && state.BaseOffsetCurveCache.TryGetValue(noRoofKey, out Curve cachedOffsetBase))
            {
                joined = cachedOffsetBase.DuplicateCurve();
                joined?.Transform(Transform.PlaneToPlane(Plane.WorldXY, sourcePlacementPlane));
                state.BaseOffsetCacheHits++;
                return joined != null;
            }

            // Works on a copy, so simplifying and removing short segments never change the floor
            // plate's stored edge.
            Curve offsetSource = curve.DuplicateCurve();
            if (offsetSource == null)
            {
                state.MissingInputCount++;
                if (state.FailureSamples.Count < 20) state.FailureSamples.Add($"edge[{i}] offset source duplicate failed");
                return false;
            }

            // A null result leaves the unsimplified copy in use and counts as a miss rather than a
            // failure.
            Curve preOffsetSimplified = offsetSource.Simplify(CurveSimplifyOptions.All, state.Tolerance, state.Tolerance);
            if (preOffsetSimplified != null)
            {
                offsetSource = preOffsetSimplified;
                state.PreOffsetSimplifyHits++;
            }
            else
            {
                state.PreOffsetSimplifyMisses++;
            }
            offsetSource.RemoveShortSegments(state.Tolerance);

            // Taken before offsetting; it is only used by the distance fallback in
            // SelectOutwardOffset.
            Point3d referencePoint = GetCurveReferencePoint(offsetSource);
            double offsetTolerance = state.Tolerance;
            // Clamps ten times the base tolerance into the range 0.01 mm to 0.25 mm in document
            // units. In a millimetre document with tolerance 0.05, 10×0.05 = 0.5 is capped to
            // 0.25. With tolerance 0.001, 0.01 is raised to the 0.01 floor.
            double adaptiveTolerance = Math.Min(
                Math.Max(offsetTolerance * 10.0, DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits(0.01)),
                DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits(0.25));
            // Loosening applies only to curves longer than 50000 mm or with more than 8 spans.
            bool useAdaptiveTolerance = offsetSource.GetLength() > DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits(50000.0)
                                      || offsetSource.SpanCount > 8;
            if (useAdaptiveTolerance)
            {
                // Max keeps the offset tolerance from ever dropping below the base tolerance.
                offsetTolerance = Math.Max(offsetTolerance, adaptiveTolerance);
            }
            // Counts an edge only when its tolerance was actually raised. The min and max are
            // reported in the profile string.
            if (offsetTolerance > state.Tolerance) state.AdaptiveToleranceCount++;
            if (offsetTolerance < state.MinOffsetToleranceUsed) state.MinOffsetToleranceUsed = offsetTolerance;
            if (offsetTolerance > state.MaxOffsetToleranceUsed) state.MaxOffsetToleranceUsed = offsetTolerance;

            var offsetTimer = Stopwatch.StartNew();
            Curve[] offsetResult = SelectOutwardOffset(
                offsetSource,
                plane,
                _offsetDistance.Value,
                offsetTolerance,
                referencePoint,
                out int chosenOffsetSign,
                out double negativeAreaScore,
                out double positiveAreaScore,
                out double negativeDistanceScore,
                out double positiveDistanceScore);
            offsetTimer.Stop();
            state.OffsetMsTotal += offsetTimer.ElapsedMilliseconds;
            UpdateOffsetTimingStats(state, i, offsetSource, offsetTimer.ElapsedMilliseconds);
            state.Trace($"[GarriZo][Facade][BalconyOp] edge[{i}] offsetMs={offsetTimer.ElapsedMilliseconds} offsetTol={offsetTolerance.ToString("F6", CultureInfo.InvariantCulture)} chosenOffsetSign={chosenOffsetSign} negArea={negativeAreaScore.ToString("F6", CultureInfo.InvariantCulture)} posArea={positiveAreaScore.ToString("F6", CultureInfo.InvariantCulture)} negDist={negativeDistanceScore.ToString("F6", CultureInfo.InvariantCulture)} posDist={positiveDistanceScore.ToString("F6", CultureInfo.InvariantCulture)} source={DescribeCurve(offsetSource)}");

            // Retries at base tolerance only when the loosened tolerance produced nothing. A
            // failure at base tolerance gets no second attempt.
            if ((offsetResult == null || offsetResult.Length == 0) && offsetTolerance > state.Tolerance)
            {
                state.AdaptiveToleranceFallbackCount++;
                var retryTimer = Stopwatch.StartNew();
                offsetResult = SelectOutwardOffset(
                    offsetSource,
                    plane,
                    _offsetDistance.Value,
                    state.Tolerance,
                    referencePoint,
                    out chosenOffsetSign,
                    out negativeAreaScore,
                    out positiveAreaScore,
                    out negativeDistanceScore,
                    out positiveDistanceScore);
                retryTimer.Stop();
                state.OffsetMsTotal += retryTimer.ElapsedMilliseconds;
            }
            if (offsetResult == null || offsetResult.Length == 0)
            {
                state.OffsetFailCount++;
                if (state.FailureSamples.Count < 20) state.FailureSamples.Add($"edge[{i}] offset failed (curveLen={curve.GetLength():F2}, offset={_offsetDistance.Value:F2})");
                return false;
            }

            var joinTimer = Stopwatch.StartNew();
            // Only the first joined curve is kept. Any other joined pieces are dropped.
            joined = Curve.JoinCurves(offsetResult, state.Tolerance).FirstOrDefault();
            joinTimer.Stop();
            state.JoinMsTotal += joinTimer.ElapsedMilliseconds;
            if (joined == null)
            {
                state.JoinFailCount++;
                if (state.FailureSamples.Count < 20)
                    state.FailureSamples.Add($"edge[{i}] join failed (offsetParts={offsetResult.Length})");
                return false;
            }

            var simplifyTimer = Stopwatch.StartNew();
            // Use Simplify instead of Fair; Fair is comparatively slow on fragmented curves.
            var simplified = joined.Simplify(CurveSimplifyOptions.All, state.Tolerance, state.Tolerance);
            simplifyTimer.Stop();
            state.SimplifyMsTotal += simplifyTimer.ElapsedMilliseconds;
            // When Simplify returns null, the joined curve is used as it is.
            if (simplified != null)
            {
                joined = simplified;
            }
            else
            {
                if (state.Verbose) state.Trace($"[GarriZo][Facade][BalconyOp] edge[{i}] simplify returned null, using unsimplified curve");
            }

            // Stores the pre-roof offset mapped from this edge's source plane to WorldXY. This is
            // the inverse of the mapping applied on a cache hit.
            if (noRoofKey != null)
            {
                Curve cachedBaseOffset = joined.DuplicateCurve();
                cachedBaseOffset?.Transform(Transform.PlaneToPlane(sourcePlacementPlane, Plane.WorldXY));
                state.BaseOffsetCurveCache[noRoofKey] = cachedBaseOffset;
            }

            // Misses are counted only when an offset was computed successfully, so failed edges
            // appear in neither hit nor miss counts.
            state.BaseOffsetCacheMisses++;
            return true;
        }

        /// <summary>
        /// Adds the source's segment count to the total and files the time into exactly one slow
        /// bucket. For example, 700 ms counts only under Gt500 and 80 ms in none. The slowest
        /// edge's index, segment count, span count and length are kept for the profile string.
        /// </summary>
        private static void UpdateOffsetTimingStats(PlateOffsetExecutionState state, int i, Curve offsetSource, long elapsedMs)
        {
            int offsetSegCount = offsetSource.DuplicateSegments()?.Length ?? 0;
            state.TotalOffsetSegCount += offsetSegCount;
            if (elapsedMs > 1000) state.OffsetSlowGt1000Ms++;
            else if (elapsedMs > 500) state.OffsetSlowGt500Ms++;
            else if (elapsedMs > 100) state.OffsetSlowGt100Ms++;

            if (elapsedMs > state.MaxOffsetMs)
            {
                state.MaxOffsetMs = elapsedMs;
                state.MaxOffsetEdge = i;
                state.MaxOffsetSegCount = offsetSegCount;
                state.MaxOffsetSpanCount = offsetSource.SpanCount;
                state.MaxOffsetLength = offsetSource.GetLength();
            }
        }

        /// <summary>
        /// Handles one edge end to end. Any step that returns false or reports a replay ends the
        /// edge there without emitting.
        /// </summary>
        private void ProcessEdge(PlateOffsetExecutionState state, int i)
        {
            if (!TryPrepareEdge(
                    state,
                    i,
                    out Curve curve,
                    out Plane plane,
                    out Plane sourcePlacementPlane,
                    out Curve[] roofCurves,
                    out bool hasRoofCurves,
                    out string noRoofKey))
            {
                return;
            }

            if (TryReplayFromCaches(state, i, curve, sourcePlacementPlane, roofCurves, hasRoofCurves, noRoofKey, out string roofAwareKey))
            {
                return;
            }
            if (!TryBuildJoinedCurve(state, i, curve, plane, sourcePlacementPlane, noRoofKey, out Curve joined))
            {
                return;
            }

            // Roof edges have their source plane flipped to point the same way as the previous
            // edge's plane. The stored last plane is updated for every edge that reaches this
            // point, with or without roof curves.
            if (hasRoofCurves && state.HasLastSourcePlacementPlane)
            {
                sourcePlacementPlane = AlignPlacementPlaneToReference(sourcePlacementPlane, state.LastSourcePlacementPlane);
            }

            state.LastSourcePlacementPlane = sourcePlacementPlane;
            state.HasLastSourcePlacementPlane = true;

            // The union runs after TryBuildJoinedCurve has cached the offset, so the base offset
            // cache always holds roof-free outlines.
            ApplyRoofUnion(state, i, roofCurves, ref joined);
            EmitJoinedCurve(state, i, joined, sourcePlacementPlane, hasRoofCurves, noRoofKey, roofAwareKey);
        }

        /// <summary>
        /// Gathers per-edge inputs: a copy of the bottom edge, an upward-facing offset plane, the
        /// source placement plane, roof curves at this level and the no-roof cache key. A null edge
        /// or a failed copy counts as missing input and skips the edge.
        /// </summary>
        private bool TryPrepareEdge(
            PlateOffsetExecutionState state,
            int i,
            out Curve curve,
            out Plane plane,
            out Plane sourcePlacementPlane,
            out Curve[] roofCurves,
            out bool hasRoofCurves,
            out string noRoofKey)
        {
            curve = null;
            plane = Plane.WorldXY;
            sourcePlacementPlane = Plane.WorldXY;
            roofCurves = null;
            hasRoofCurves = false;
            noRoofKey = null;

            Curve sourceCurve = state.FloorplateOp.AllBottomEdges[i];
            if (sourceCurve == null)
            {
                state.MissingInputCount++;
                if (state.FailureSamples.Count < 20) state.FailureSamples.Add($"edge[{i}] source edge was null");
                return false;
            }

            curve = sourceCurve.DuplicateCurve();
            if (curve == null)
            {
                state.MissingInputCount++;
                if (state.FailureSamples.Count < 20) state.FailureSamples.Add($"edge[{i}] duplicate curve was null");
                return false;
            }

            // Edges beyond the BottomPlanes count fall back to a plane derived from the curve,
            // matching the mismatch warning raised at initialisation.
            plane = i < state.PlaneCount ? state.FloorplateOp.BottomPlanes[i] : FacadeBlockEmissionService.BuildDeterministicPlacementPlane(curve);
            // A plane whose normal tilts away from +Z by more than the angle tolerance is flipped.
            // The offset and roof steps then work on an upward-facing plane, which matters because
            // offset direction follows the plane normal.
            if (Vector3d.VectorAngle(Vector3d.ZAxis, plane.ZAxis) > state.AngleTolerance)
            {
                plane.Flip();
            }
            // Prefers the floor plate's own block instance at this index, so cached local offsets
            // line up with how the plate was placed.
            sourcePlacementPlane = ResolveSourcePlacementPlane(state.FloorplateOp, i, curve);

            roofCurves = BuildRoofCurves(state, i, plane);
            hasRoofCurves = roofCurves != null && roofCurves.Length > 0;
            // The key depends on shape, offset and tolerance, not on position or the plane. Plates
            // of the same shape at other positions or rotations therefore share cache entries.
            noRoofKey = BuildNoRoofCacheKey(curve, sourcePlacementPlane, _offsetDistance.Value, state.Tolerance);

            return true;
        }

        /// <summary>
        /// Returns null unless a roof operation with outlines exists and the setting is RoofEdge or
        /// OffsetRoof. Otherwise it keeps valid outlines whose start point lies within tolerance of
        /// this plane's height.
        /// </summary>
        private Curve[] BuildRoofCurves(PlateOffsetExecutionState state, int i, Plane plane)
        {
            if (!(state.RoofOp != null
                && state.RoofOp.Outlines.Count > 0
                && (_roofSetting.Value == RoofSettings.RoofEdge ||
                    _roofSetting.Value == RoofSettings.OffsetRoof)))
            {
                return null;
            }

            Curve[] roofCurves = state.RoofOp.Outlines
                .Where(c => c != null && c.IsValid)
                .Where(c => Math.Abs(c.PointAtStart.Z - plane.Origin.Z) < state.Tolerance)
                .ToArray();

            if (roofCurves == null || _roofSetting.Value != RoofSettings.OffsetRoof)
            {
                return roofCurves;
            }

            // For OffsetRoof, each outline is offset by the balcony distance with round corners,
            // keeping the first piece. Outlines whose offset fails are dropped, so the result may
            // be shorter than the filtered list.
            var offsetTimer = Stopwatch.StartNew();
            var offsetRoofCurves = new List<Curve>();
            foreach (var rc in roofCurves)
            {
                var offsetResult = rc.Offset(
                    plane,
                    _offsetDistance.Value,
                    state.Tolerance,
                    CurveOffsetCornerStyle.Round);
                var offsetEdge = offsetResult?.FirstOrDefault();
                if (offsetEdge != null)
                {
                    offsetRoofCurves.Add(offsetEdge);
                }
            }

            roofCurves = offsetRoofCurves.ToArray();
            offsetTimer.Stop();
            state.RoofPrepMsTotal += offsetTimer.ElapsedMilliseconds;
            if (state.Verbose)
            {
                state.Trace($"[GarriZo][Facade][BalconyOp] edge[{i}] roof offset curves: {roofCurves.Length}");
            }

            return roofCurves;
        }

        /// <summary>
        /// Merges roof outlines into the balcony outline one at a time. Each successful union
        /// replaces joined, so later outlines are unioned with the growing result. A failed union
        /// is counted and the outline is skipped.
        /// </summary>
        private void ApplyRoofUnion(PlateOffsetExecutionState state, int i, Curve[] roofCurves, ref Curve joined)
        {
            if (roofCurves == null)
            {
                return;
            }

            var unionTimer = Stopwatch.StartNew();
            foreach (var rc in roofCurves)
            {
                if (rc == null) continue;
                // Only the first curve of the union result is kept.
                var unionResult = Curve.CreateBooleanUnion(new List<Curve> { joined, rc }, state.Tolerance);
                var unionCurve = unionResult?.FirstOrDefault();
                if (unionCurve == null)
                {
                    state.UnionFailCount++;
                    if (state.FailureSamples.Count < 20)
                    {
                        state.FailureSamples.Add($"edge[{i}] roof union failed (roofCurveLen={rc.GetLength():F2})");
                    }
                    continue;
                }

                joined = unionCurve;
            }

            unionTimer.Stop();
            state.UnionMsTotal += unionTimer.ElapsedMilliseconds;
        }

        #region Geometry cache

        // Static cache shared by all instances, filled only for edges without roof curves.
        // Key: no-roof cache key of the balcony edge.
        // Value: capped balcony brep and its shifted top edge, both in local coordinates.
        private static readonly Dictionary<string, (Brep, Curve)> _noRoofGeometryCache =
            new Dictionary<string, (Brep, Curve)>(StringComparer.Ordinal);

        #endregion

        /// <summary>
        /// Sets roofAwareKey to null and returns false, so ProcessEdge always goes on to
        /// TryBuildJoinedCurve.
        /// </summary>
        private bool TryReplayFromCaches(
            PlateOffsetExecutionState state,
            int i,
            Curve curve,
            Plane sourcePlacementPlane,
            Curve[] roofCurves,
            bool hasRoofCurves,
            string noRoofKey,
            out string roofAwareKey)
        {
            roofAwareKey = null;
            return false;
        }

        /// <summary>
        /// A fresh state per run means the base offset and index caches last only for one run,
        /// unlike the static geometry cache.
        /// </summary>
        private void ExecuteCore(FacadeZone context)
        {
            _lastProfileDetail = null;
            var state = new PlateOffsetExecutionState(
                context,
                GetDependency<CreateFloorPlateBlockOperation>(),
                GetDependency<CreateRoofBlockOperation>());

            if (!TryInitializeExecution(state))
            {
                return;
            }

            // Edges run in index order. Later edges can reuse offsets cached by earlier ones and
            // align to the previous edge's source plane.
            for (int i = 0; i < state.EdgeCount; i++)
            {
                ProcessEdge(state, i);
            }

            FinalizeExecution(state);
        }

        /// <summary>
        /// Fails with an issue report when there is no active document, floor plate operation or
        /// parameters, or when the plate has no edges. A count mismatch between edges and planes is
        /// only recoverable. The emitter is created last, only after these checks pass.
        /// </summary>
        private bool TryInitializeExecution(PlateOffsetExecutionState state)
        {
            state.Doc = RhinoDoc.ActiveDoc;
            if (state.Doc == null || state.FloorplateOp == null || _offsetDistance == null || _roofSetting == null)
            {
                ReportIssue(RebuildErrorCode.InvalidInput, "Plate balcony: missing required inputs.");
                return false;
            }

            state.Tolerance = FacadeOperation.GetFacadeGeometryTolerance(0.05);
            // Radians, matching the Vector3d.VectorAngle comparison in TryPrepareEdge.
            state.AngleTolerance = FacadeOperation.GetFacadeAngleToleranceRadians();
            state.EdgeCount = state.FloorplateOp.AllBottomEdges?.Count ?? 0;
            state.PlaneCount = state.FloorplateOp.BottomPlanes?.Count ?? 0;

            if (state.EdgeCount <= 0)
            {
                ReportIssue(RebuildErrorCode.InvalidInput, "Plate balcony: missing floor plate outlines.");
                return false;
            }

            // With more planes than edges the extra planes are ignored. With fewer, later edges
            // use derived planes.
            if (state.EdgeCount != state.PlaneCount)
            {
                ReportRecoverableIssue(
                    RebuildErrorCode.OperationFailed,
                    "Plate balcony: source edge/plane count mismatch; using deterministic plane fallback where needed.",
                    $"edges={state.EdgeCount}, planes={state.PlaneCount}");
            }

            state.Emitter = new FacadeBlockEmissionService(this, state.Context);
            return true;
        }

        /// <summary>
        /// Reports the run's outcome, writes trace summaries and builds the profile string, then
        /// checks that instance and dependency counts agree.
        /// </summary>
        private void FinalizeExecution(PlateOffsetExecutionState state)
        {
            // An issue is raised only when edges existed and none produced a balcony. Partial
            // success clears the issue flag.
            bool hasIssue = state.EdgeCount > 0 && !state.CreatedAnyBalcony;
            if (hasIssue)
            {
                ReportIssue(
                    RebuildErrorCode.OperationFailed,
                    "Plate balcony: no geometry generated.",
                    $"count={state.EdgeCount}, missingInput={state.MissingInputCount}, offsetFail={state.OffsetFailCount}, joinFail={state.JoinFailCount}, unionFail={state.UnionFailCount}, extrusionFail={state.ExtrusionFailCount}");
            }
            else
            {
                SetHasIssue(false);
            }

            if (hasIssue)
            {
                state.Trace($"[GarriZo][Facade][BalconyOp] No balconies generated. count={state.EdgeCount}, missingInput={state.MissingInputCount}, offsetFail={state.OffsetFailCount}, joinFail={state.JoinFailCount}, unionFail={state.UnionFailCount}, extrusionFail={state.ExtrusionFailCount}");
                if (state.FailureSamples.Count > 0)
                {
                    state.Trace($"[GarriZo][Facade][BalconyOp] Sample failures: {string.Join(" | ", state.FailureSamples)}");
                }
            }

            if (state.Verbose)
            {
                state.Trace($"[GarriZo][Facade][BalconyOp] Timing summary: edges={state.EdgeCount}, offsetMs={state.OffsetMsTotal}, roofPrepMs={state.RoofPrepMsTotal}, roofUnionMs={state.UnionMsTotal}, simplifyMs={state.SimplifyMsTotal}, baseOffsetCacheHits={state.BaseOffsetCacheHits}, baseOffsetCacheMisses={state.BaseOffsetCacheMisses}, preOffsetSimplifyHits={state.PreOffsetSimplifyHits}, preOffsetSimplifyMisses={state.PreOffsetSimplifyMisses}, maxOffsetMs={state.MaxOffsetMs}, maxOffsetEdge={state.MaxOffsetEdge}, cacheSizeNoRoof={state.NoRoofCurveCache.Count}, cacheSizeRoof={state.RoofCurveCache.Count}, baseOffsetCacheSize={state.BaseOffsetCurveCache.Count}");
            }

            if (state.Verbose || state.ForceBalconyTrace)
            {
                state.Trace($"[GarriZo][Facade][BalconyOp] Emission summary: new={state.NewEmitSuccessCount}/{state.NewEmitAttemptCount}, facadeInstances={FacadeBlockInstances.Count}, dependencyCount={_balconyEdges.Count}, uniqueDefs={FacadeBlockDefinitions.Count}, uniqueLocalEdges={_uniqueBalconyEdgeLocals.Count}, uniquePlacementCount={state.PlacementKeys.Count}, uniqueIndicesUsed={state.UniqueUseCounts.Count}");
            }

            // In end-to-end runs the exception is thrown before _lastProfileDetail is built, so a
            // failed run leaves no profile string.
            if (hasIssue && state.IsE2E)
            {
                throw new InvalidOperationException(
                    "PlateOffsetBalconyBlockOperation failed to generate valid balcony geometry. " +
                    $"count={state.EdgeCount}, missingInput={state.MissingInputCount}, offsetFail={state.OffsetFailCount}, joinFail={state.JoinFailCount}, unionFail={state.UnionFailCount}, extrusionFail={state.ExtrusionFailCount}, samples={(state.FailureSamples.Count == 0 ? "none" : string.Join(" || ", state.FailureSamples))}");
            }

            // MaxValue is the untouched start value. It is reported as 0 when no offset tolerance
            // was ever recorded.
            double minOffsetToleranceSummary = state.MinOffsetToleranceUsed == double.MaxValue ? 0.0 : state.MinOffsetToleranceUsed;
            _lastProfileDetail =
                "[GarriZo][Facade][ProfileDetail] zone=" + (state.Context?.Name ?? "unknown") +
                " op=" + Name + " " +
                $"source_count={state.EdgeCount} instance_count={FacadeBlockInstances.Count} unique_definition_count={FacadeBlockDefinitions.Count} " +
                $"normalization_hits=0 normalization_misses=0 dependency_stream_count={_balconyEdges.Count} " +
                $"count={state.EdgeCount} createdAny={state.CreatedAnyBalcony} hasIssue={hasIssue} missingInput={state.MissingInputCount} " +
                $"offsetFail={state.OffsetFailCount} joinFail={state.JoinFailCount} unionFail={state.UnionFailCount} extrusionFail={state.ExtrusionFailCount} " +
                $"noRoofCacheSize={state.NoRoofCurveCache.Count} roofCacheSize={state.RoofCurveCache.Count} " +
                $"baseOffsetCacheHits={state.BaseOffsetCacheHits} baseOffsetCacheMisses={state.BaseOffsetCacheMisses} baseOffsetCacheSize={state.BaseOffsetCurveCache.Count} " +
                $"preOffsetSimplifyHits={state.PreOffsetSimplifyHits} preOffsetSimplifyMisses={state.PreOffsetSimplifyMisses} " +
                $"offsetMs={state.OffsetMsTotal} roofPrepMs={state.RoofPrepMsTotal} roofUnionMs={state.UnionMsTotal} simplifyMs={state.SimplifyMsTotal} " +
                $"joinMs={state.JoinMsTotal} extrusionMs={state.ExtrusionMsTotal} addBlockMs={state.AddBlockMsTotal} " +
                $"maxOffsetMs={state.MaxOffsetMs} maxOffsetEdge={state.MaxOffsetEdge} maxOffsetSegs={state.MaxOffsetSegCount} maxOffsetSpans={state.MaxOffsetSpanCount} maxOffsetLen={state.MaxOffsetLength.ToString("F2", CultureInfo.InvariantCulture)} " +
                $"adaptiveTolCount={state.AdaptiveToleranceCount} adaptiveTolFallbacks={state.AdaptiveToleranceFallbackCount} minOffsetTol={minOffsetToleranceSummary.ToString("F6", CultureInfo.InvariantCulture)} maxOffsetTol={state.MaxOffsetToleranceUsed.ToString("F6", CultureInfo.InvariantCulture)} " +
                $"offsetSlowGt100Ms={state.OffsetSlowGt100Ms} offsetSlowGt500Ms={state.OffsetSlowGt500Ms} offsetSlowGt1000Ms={state.OffsetSlowGt1000Ms} totalOffsetSegs={state.TotalOffsetSegCount} " +
                $"recoverable={RecoverableIssues.Count} " +
                $"emitCalls={state.Emitter?.EmitCallCount ?? 0} emitMs={state.Emitter?.EmitTotalMs ?? 0} addUniqueMs={state.Emitter?.AddUniqueMs ?? 0} addExistingMs={state.Emitter?.AddExistingMs ?? 0} appendMs={state.Emitter?.InstanceAppendMs ?? 0}";

            // Compares the instance count against the dependency curves collected in _balconyEdges
            // and reports a mismatch as an issue.
            if (!FacadeDependencyStreamContract.HasInstanceDependencyParity(this, _balconyEdges.Count, out string parityDetail))
            {
                ReportIssue(RebuildErrorCode.OperationFailed, "Plate balcony: instance/dependency stream mismatch.", parityDetail);
            }
        }

        /// <summary>
        /// Computes sharp-corner offsets at both signs and returns the one judged outward. If only
        /// one side gives a valid curve, that side wins. If both do and either has a closed piece,
        /// the larger enclosed area wins. Otherwise the offset whose longest piece's midpoint lies
        /// farther from the reference point wins. Every tie goes to the negative side. Scores left
        /// at MinValue mean that stage was not reached.
        /// </summary>
        private static Curve[] SelectOutwardOffset(
            Curve source,
            Plane plane,
            double offsetDistance,
            double tolerance,
            Point3d sourceReferencePoint,
            out int chosenOffsetSign,
            out double negativeAreaScore,
            out double positiveAreaScore,
            out double negativeDistanceScore,
            out double positiveDistanceScore)
        {
            chosenOffsetSign = 0;
            negativeAreaScore = double.MinValue;
            positiveAreaScore = double.MinValue;
            negativeDistanceScore = double.MinValue;
            positiveDistanceScore = double.MinValue;
            if (source == null || !source.IsValid)
            {
                return null;
            }

            Curve[] negativeOffset = source.Offset(plane, -offsetDistance, tolerance, CurveOffsetCornerStyle.Sharp);
            Curve[] positiveOffset = source.Offset(plane, offsetDistance, tolerance, CurveOffsetCornerStyle.Sharp);
            bool hasNegative = HasOffsetResult(negativeOffset);
            bool hasPositive = HasOffsetResult(positiveOffset);
            if (!hasNegative && !hasPositive)
            {
                return null;
            }
            if (hasNegative && !hasPositive)
            {
                chosenOffsetSign = -1;
                return negativeOffset;
            }
            if (!hasNegative && hasPositive)
            {
                chosenOffsetSign = 1;
                return positiveOffset;
            }

            // For a closed plate outline, the outward offset encloses more area, so area decides.
            // For example, a 10×10 square offset by 1 gives 144 outward against 64 inward.
            negativeAreaScore = GetOffsetAreaScore(negativeOffset);
            positiveAreaScore = GetOffsetAreaScore(positiveOffset);
            if (negativeAreaScore > 0.0 || positiveAreaScore > 0.0)
            {
                if (positiveAreaScore > negativeAreaScore)
                {
                    chosenOffsetSign = 1;
                    return positiveOffset;
                }
                chosenOffsetSign = -1;
                return negativeOffset;
            }

            // Reached when neither result has a closed piece. Squared distances are compared,
            // which gives the same order as plain distances.
            negativeDistanceScore = GetOffsetDistanceScore(negativeOffset, sourceReferencePoint);
            positiveDistanceScore = GetOffsetDistanceScore(positiveOffset, sourceReferencePoint);
            if (positiveDistanceScore > negativeDistanceScore)
            {
                chosenOffsetSign = 1;
                return positiveOffset;
            }
            chosenOffsetSign = -1;
            return negativeOffset;
        }

        /// <summary>
        /// True when at least one entry is non-null and valid.
        /// </summary>
        private static bool HasOffsetResult(Curve[] result)
        {
            if (result == null || result.Length == 0)
            {
                return false;
            }

            foreach (Curve candidate in result)
            {
                if (candidate != null && candidate.IsValid)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Scores an offset by the squared distance from the reference point to the midpoint by arc
        /// length of its longest valid piece. MinValue marks an unusable result.
        /// </summary>
        private static double GetOffsetDistanceScore(Curve[] result, Point3d referencePoint)
        {
            if (!HasOffsetResult(result))
            {
                return double.MinValue;
            }

            Curve longest = null;
            double longestLength = double.MinValue;
            foreach (Curve candidate in result)
            {
                if (candidate == null || !candidate.IsValid) continue;
                double length = candidate.GetLength();
                if (length > longestLength)
                {
                    longestLength = length;
                    longest = candidate;
                }
            }

            if (longest == null || !longest.IsValid)
            {
                return double.MinValue;
            }

            // Falls back to the middle of the parameter domain when the arc-length lookup fails.
            if (!longest.LengthParameter(longest.GetLength() * 0.5, out double midParameter))
            {
                midParameter = longest.Domain.Mid;
            }
            Point3d midPoint = longest.PointAt(midParameter);
            return midPoint.DistanceToSquared(referencePoint);
        }

        /// <summary>
        /// Returns the largest absolute area among closed valid pieces. The result is MinValue when
        /// no piece is closed, so open offsets never pass the area test.
        /// </summary>
        private static double GetOffsetAreaScore(Curve[] result)
        {
            if (!HasOffsetResult(result))
            {
                return double.MinValue;
            }

            double bestArea = double.MinValue;
            foreach (Curve candidate in result)
            {
                if (candidate == null || !candidate.IsValid || !candidate.IsClosed) continue;
                AreaMassProperties amp = AreaMassProperties.Compute(candidate);
                if (amp == null) continue;
                double area = Math.Abs(amp.Area);
                if (area > bestArea)
                {
                    bestArea = area;
                }
            }
            return bestArea;
        }

        /// <summary>
        /// Returns the area centroid when mass properties can be computed, then the bounding box
        /// centre, then the start point. Exceptions from the mass calculation are swallowed so that
        /// a fallback is used instead.
        /// </summary>
        private static Point3d GetCurveReferencePoint(Curve curve)
        {
            if (curve == null || !curve.IsValid)
            {
                return Point3d.Origin;
            }

            try
            {
                AreaMassProperties amp = AreaMassProperties.Compute(curve);
                if (amp != null)
                {
                    return amp.Centroid;
                }
            }
            catch
            {
            }

            BoundingBox bbox = curve.GetBoundingBox(true);
            if (bbox.IsValid)
            {
                return bbox.Center;
            }
            return curve.PointAtStart;
        }

        /// <summary>
        /// Uses the floor plate's block instance transform at the same index. Without such an
        /// instance it derives a plane from the curve.
        /// </summary>
        private static Plane ResolveSourcePlacementPlane(CreateFloorPlateBlockOperation floorplateOp, int index, Curve fallbackCurve)
        {
            if (floorplateOp?.FacadeBlockInstances != null && index >= 0 && index < floorplateOp.FacadeBlockInstances.Count)
            {
                FacadeBlockInstance instance = floorplateOp.FacadeBlockInstances[index];
                if (instance != null)
                {
                    return BuildPlaneFromTransform(instance.Transform);
                }
            }
            return FacadeBlockEmissionService.BuildDeterministicPlacementPlane(fallbackCurve);
        }

        /// <summary>
        /// Maps the origin and the unit X and Y points through the transform, flattens both axis
        /// vectors to the XY plane and normalises them. For example, a 90° turn about Z gives X
        /// along (0,1,0) and Y along (-1,0,0). Vectors that are degenerate after flattening fall
        /// back to Z×X and then to world Y.
        /// </summary>
        private static Plane BuildPlaneFromTransform(Transform transform)
        {
            Point3d origin = Point3d.Origin;
            Point3d xPoint = new Point3d(1.0, 0.0, 0.0);
            Point3d yPoint = new Point3d(0.0, 1.0, 0.0);
            origin.Transform(transform);
            xPoint.Transform(transform);
            yPoint.Transform(transform);

            Vector3d xAxis = xPoint - origin;
            xAxis.Z = 0.0;
            if (!xAxis.IsValid || !xAxis.Unitize())
            {
                xAxis = Vector3d.XAxis;
            }

            Vector3d yAxis = yPoint - origin;
            yAxis.Z = 0.0;
            if (!yAxis.IsValid || !yAxis.Unitize())
            {
                yAxis = Vector3d.CrossProduct(Vector3d.ZAxis, xAxis);
            }
            if (!yAxis.IsValid || !yAxis.Unitize())
            {
                yAxis = Vector3d.YAxis;
            }
            return new Plane(origin, xAxis, yAxis);
        }

        /// <summary>
        /// Joins the rounded offset, the rotation-invariant signature and the rounded tolerance
        /// with "|". For example, offset 1500 gives the first part "1500.000". An empty signature
        /// gives a null key, and a null key disables caching for that edge.
        /// </summary>
        private static string BuildNoRoofCacheKey(Curve curve, Plane plane, double offsetDistance, double tolerance)
        {
            if (curve == null)
            {
                return null;
            }

            string signature = BuildRotationInvariantBalconySignature(curve, tolerance, false);
            if (string.IsNullOrEmpty(signature))
            {
                return null;
            }

            return string.Join("|", new[]
            {
                Math.Round(offsetDistance, 3).ToString("F3", CultureInfo.InvariantCulture),
                signature,
                Math.Round(tolerance, 6).ToString("F6")
            });
        }

        /// <summary>
        /// Extends the no-roof key with the roof setting, the count of roof signatures and the
        /// signatures themselves. It returns null when the base key is null or no roof curve yields
        /// a signature.
        /// </summary>
        private static string BuildRoofAwareCacheKey(Curve sourceCurve, Plane plane, double offsetDistance, double tolerance, RoofSettings roofSetting, Curve[] roofCurves)
        {
            string baseKey = BuildNoRoofCacheKey(sourceCurve, plane, offsetDistance, tolerance);
            if (baseKey == null || roofCurves == null || roofCurves.Length == 0)
            {
                return null;
            }

            var roofSignatures = new List<string>(roofCurves.Length);
            foreach (Curve roofCurve in roofCurves)
            {
                string roofSignature = FacadeBlockEmissionService.BuildDeterministicCurveSignature(roofCurve, plane, tolerance, false);
                if (roofSignature != null)
                {
                    roofSignatures.Add(roofSignature);
                }
            }

            if (roofSignatures.Count == 0)
            {
                return null;
            }

            // Sorting makes the key independent of the order in which roof outlines were listed.
            roofSignatures.Sort(StringComparer.Ordinal);
            return string.Join("|", new[]
            {
                baseKey,
                roofSetting.ToString(),
                roofSignatures.Count.ToString(CultureInfo.InvariantCulture),
                string.Join(";", roofSignatures)
            });
        }

        /// <summary>
        /// Summarises type, degree, spans, segments, length and XY bounding box for trace lines,
        /// using invariant formatting.
        /// </summary>
        private static string DescribeCurve(Curve curve)
        {
            if (curve == null)
            {
                return "null";
            }

            BoundingBox bbox = curve.GetBoundingBox(true);
            int segCount = curve.DuplicateSegments()?.Length ?? 0;
            int spanCount = curve.SpanCount;
            return string.Join(",", new[]
            {
                "type=" + curve.GetType().Name,
                $"deg={curve.Degree}",
                $"spans={spanCount}",
                $"segs={segCount}",
                "len=" + curve.GetLength().ToString("F2", CultureInfo.InvariantCulture),
                "bbox=(" + bbox.Min.X.ToString("F2", CultureInfo.InvariantCulture) + " " + bbox.Min.Y.ToString("F2", CultureInfo.InvariantCulture) +
                ")->(" + bbox.Max.X.ToString("F2", CultureInfo.InvariantCulture) + " " + bbox.Max.Y.ToString("F2", CultureInfo.InvariantCulture) + ")"
            });
        }

        /// <summary>
        /// Keeps the candidate's X line and origin but picks whichever sign of X points more along
        /// the reference's flattened X, then sets Y = Z × X. For example, candidate X (1,0,0)
        /// against reference X (-0.9,0.1,0) gives dot products -0.9 and 0.9, so X becomes (-1,0,0)
        /// and Y becomes (0,-1,0). On a tie the candidate's direction is kept.
        /// </summary>
        private static Plane AlignPlacementPlaneToReference(Plane candidate, Plane reference)
        {
            Point3d origin = candidate.Origin;
            Vector3d referenceX = reference.XAxis;
            referenceX.Z = 0.0;
            if (!referenceX.IsValid || !referenceX.Unitize())
            {
                referenceX = Vector3d.XAxis;
            }

            Vector3d candidateX = candidate.XAxis;
            candidateX.Z = 0.0;
            if (!candidateX.IsValid || !candidateX.Unitize())
            {
                candidateX = Vector3d.XAxis;
            }

            Vector3d flippedX = -candidateX;
            Vector3d xAxis = flippedX * referenceX > candidateX * referenceX ? flippedX : candidateX;
            Vector3d yAxis = Vector3d.CrossProduct(Vector3d.ZAxis, xAxis);
            if (!yAxis.IsValid || !yAxis.Unitize())
            {
                yAxis = Vector3d.YAxis;
            }
            return new Plane(origin, xAxis, yAxis);
        }

        /// <summary>
        /// Takes the origin from the candidate but the whole orientation from the reference's
        /// flattened X, so the result turns with the reference rather than the candidate.
        /// </summary>
        private static Plane ComposePlacementPlaneFromReferenceOrientation(Plane candidate, Plane reference)
        {
            Point3d origin = candidate.Origin;
            Vector3d xAxis = reference.XAxis;
            xAxis.Z = 0.0;
            if (!xAxis.IsValid || !xAxis.Unitize())
            {
                xAxis = Vector3d.XAxis;
            }

            Vector3d yAxis = Vector3d.CrossProduct(Vector3d.ZAxis, xAxis);
            if (!yAxis.IsValid || !yAxis.Unitize())
            {
                yAxis = Vector3d.YAxis;
            }
            return new Plane(origin, xAxis, yAxis);
        }

        /// <summary>
        /// Formats the origin and the compass angles of the flattened axes for traces. For example,
        /// an X axis along +Y prints xDeg=90.00.
        /// </summary>
        private static string FormatPlaneAxes(Plane plane)
        {
            Vector3d xAxis = plane.XAxis;
            xAxis.Z = 0.0;
            if (!xAxis.IsValid || !xAxis.Unitize())
            {
                xAxis = Vector3d.XAxis;
            }

            Vector3d yAxis = plane.YAxis;
            yAxis.Z = 0.0;
            if (!yAxis.IsValid || !yAxis.Unitize())
            {
                yAxis = Vector3d.YAxis;
            }

            double xDeg = Math.Atan2(xAxis.Y, xAxis.X) * 180.0 / Math.PI;
            double yDeg = Math.Atan2(yAxis.Y, yAxis.X) * 180.0 / Math.PI;
            return "ox=" + plane.Origin.X.ToString("F2", CultureInfo.InvariantCulture) +
                   ",oy=" + plane.Origin.Y.ToString("F2", CultureInfo.InvariantCulture) +
                   ",xDeg=" + xDeg.ToString("F2", CultureInfo.InvariantCulture) +
                   ",yDeg=" + yDeg.ToString("F2", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Builds a shape signature that is unchanged by moving or rotating the curve in plan. The
        /// curve is projected to WorldXY and its short segments are removed, then area, length and
        /// compactness 4πA/L² are quantized. A square of side 10 gives compactness 4π·100/1600 ≈
        /// 0.785398, and a circle gives 1. Any failure returns an empty string.
        /// </summary>
        private static string BuildRotationInvariantBalconySignature(Curve curve, double tolerance, bool areaDominantUniqueness)
        {
            if (curve == null || !curve.IsValid)
            {
                return string.Empty;
            }

            Curve projected = Curve.ProjectToPlane(curve, Plane.WorldXY) ?? curve.DuplicateCurve();
            if (projected == null || !projected.IsValid)
            {
                return string.Empty;
            }

            projected.RemoveShortSegments(Math.Max(tolerance, RhinoMath.SqrtEpsilon));
            AreaMassProperties amp = AreaMassProperties.Compute(projected);
            if (amp == null)
            {
                return string.Empty;
            }

            double area = Math.Abs(amp.Area);
            double length = projected.GetLength();
            if (double.IsNaN(area) || double.IsInfinity(area) || double.IsNaN(length) || double.IsInfinity(length))
            {
                return string.Empty;
            }

            if (areaDominantUniqueness)
            {
                // With tolerance 0.05 the area-only quantum is max(100, 12.5) = 100.
                double areaDominantQuantum = Math.Max(100.0, tolerance * tolerance * 5000.0);
                return "area=" + QuantizeValue(area, areaDominantQuantum).ToString("F6", CultureInfo.InvariantCulture);
            }

            // With tolerance 0.05, the area quantum is max(1, 2.5) = 2.5 and the length quantum is
            // max(0.1, 0.5) = 0.5. Shapes that differ by less than half a step can therefore share
            // a signature.
            double areaQuantum = Math.Max(1.0, tolerance * tolerance * 1000.0);
            double lengthQuantum = Math.Max(0.1, tolerance * 10.0);
            double compactness = length > RhinoMath.SqrtEpsilon ? 4.0 * Math.PI * area / (length * length) : 0.0;
            double compactnessQuantum = 1e-05;
            return string.Join("|", new[]
            {
                "area=" + QuantizeValue(area, areaQuantum).ToString("F6", CultureInfo.InvariantCulture),
                "len=" + QuantizeValue(length, lengthQuantum).ToString("F6", CultureInfo.InvariantCulture),
                "cmp=" + QuantizeValue(compactness, compactnessQuantum).ToString("F6", CultureInfo.InvariantCulture)
            });
        }

        /// <summary>
        /// Rounds to the nearest multiple of the quantum, with midpoints rounded away from zero.
        /// For example, 7.25 with quantum 0.5 becomes 14.5, then 15, giving 7.5. A quantum of zero
        /// or less is replaced by SqrtEpsilon.
        /// </summary>
        private static double QuantizeValue(double value, double quantum)
        {
            double step = quantum > 0.0 ? quantum : RhinoMath.SqrtEpsilon;
            return Math.Round(value / step, MidpointRounding.AwayFromZero) * step;
        }

        /// <summary>
        /// Adds the rounded plane to the set of distinct placements and increments the use count
        /// for the unique index. It does nothing for collections that are null.
        /// </summary>
        private static void TrackInstanceTelemetry(int uniqueIndex, Plane placementPlane, HashSet<string> placementKeys, Dictionary<int, int> uniqueUseCounts)
        {
            placementKeys?.Add(BuildPlaneKey(placementPlane));
            if (uniqueUseCounts == null)
            {
                return;
            }

            if (!uniqueUseCounts.TryGetValue(uniqueIndex, out int useCount))
            {
                useCount = 0;
            }
            uniqueUseCounts[uniqueIndex] = useCount + 1;
        }

        /// <summary>
        /// Rounds the origin to 4 decimals and the axis components to 6, so planes that differ by
        /// less than that share a key.
        /// </summary>
        private static string BuildPlaneKey(Plane plane)
        {
            return string.Join("|", new[]
            {
                Math.Round(plane.OriginX, 4).ToString("F4", CultureInfo.InvariantCulture),
                Math.Round(plane.OriginY, 4).ToString("F4", CultureInfo.InvariantCulture),
                Math.Round(plane.OriginZ, 4).ToString("F4", CultureInfo.InvariantCulture),
                Math.Round(plane.XAxis.X, 6).ToString("F6", CultureInfo.InvariantCulture),
                Math.Round(plane.XAxis.Y, 6).ToString("F6", CultureInfo.InvariantCulture),
                Math.Round(plane.XAxis.Z, 6).ToString("F6", CultureInfo.InvariantCulture),
                Math.Round(plane.YAxis.X, 6).ToString("F6", CultureInfo.InvariantCulture),
                Math.Round(plane.YAxis.Y, 6).ToString("F6", CultureInfo.InvariantCulture),
                Math.Round(plane.YAxis.Z, 6).ToString("F6", CultureInfo.InvariantCulture)
            });
        }

        #endregion

        /// <summary>
        /// Returns the last run's profile string and clears it, so a second call returns null until
        /// the next run finishes.
        /// </summary>
        public string ConsumeProfileDetail()
        {
            string result = _lastProfileDetail;
            _lastProfileDetail = null;
            return result;
        }

        /// <summary>
        /// Per-run bag shared by every step: inputs, tolerances, failure counters, caches, timings,
        /// telemetry and the trace log. Debug flags are read from environment variables once, at
        /// construction.
        /// </summary>
        private sealed class PlateOffsetExecutionState
        {
            public PlateOffsetExecutionState(
                FacadeZone context,
                CreateFloorPlateBlockOperation floorplateOp,
                CreateRoofBlockOperation roofOp)
            {
                Context = context;
                FloorplateOp = floorplateOp;
                RoofOp = roofOp;
                // A non-blank report path turns on end-to-end mode. Verbose output and the forced
                // balcony trace each need their variable to equal "1".
                ReportPath = Environment.GetEnvironmentVariable("GARRIZO_E2E_REPORT_PATH");
                IsE2E = !string.IsNullOrWhiteSpace(ReportPath);
                Verbose = string.Equals(Environment.GetEnvironmentVariable("GARRIZO_E2E_VERBOSE"), "1", StringComparison.OrdinalIgnoreCase);
                ForceBalconyTrace = string.Equals(Environment.GetEnvironmentVariable("GARRIZO_BALCONY_TRACE"), "1", StringComparison.OrdinalIgnoreCase);
                DebugLogPath = ResolveDebugLogPath(ReportPath, IsE2E, ForceBalconyTrace);
            }

            public FacadeZone Context { get; }
            public CreateFloorPlateBlockOperation FloorplateOp { get; }
            public CreateRoofBlockOperation RoofOp { get; }
            public string ReportPath { get; }
            public bool IsE2E { get; }
            public bool Verbose { get; }
            public bool ForceBalconyTrace { get; }
            public string DebugLogPath { get; }
            public RhinoDoc Doc { get; set; }
            public double Tolerance { get; set; }
            public double AngleTolerance { get; set; }
            public int EdgeCount { get; set; }
            public int PlaneCount { get; set; }
            /// <summary>
            /// The five failure counters below are the ones quoted in the "no geometry generated"
            /// report and in the end-to-end exception.
            /// </summary>
            public bool CreatedAnyBalcony;
            public int MissingInputCount;
            public int OffsetFailCount;
            public int JoinFailCount;
            public int UnionFailCount;
            public int ExtrusionFailCount;
            /// <summary>
            /// Capped at 20 entries by every writer, so later failures are counted but not sampled.
            /// </summary>
            public readonly List<string> FailureSamples = new List<string>();
            /// <summary>
            /// These two map cache keys to the unique definition index of the first edge emitted
            /// with that key.
            /// </summary>
            public readonly Dictionary<string, int> NoRoofCurveCache = new Dictionary<string, int>(StringComparer.Ordinal);
            public readonly Dictionary<string, int> RoofCurveCache = new Dictionary<string, int>(StringComparer.Ordinal);
            /// <summary>
            /// Holds pre-roof offsets in the local frame of the edge that computed them.
            /// TryBuildJoinedCurve maps each one back out through the source placement plane of the
            /// edge that reuses it.
            /// </summary>
            public readonly Dictionary<string, Curve> BaseOffsetCurveCache = new Dictionary<string, Curve>(StringComparer.Ordinal);
            public readonly Dictionary<string, Curve> RoofAwareOffsetCurveCache = new Dictionary<string, Curve>(StringComparer.Ordinal);
            public long OffsetMsTotal;
            public long RoofPrepMsTotal;
            public long UnionMsTotal;
            public long SimplifyMsTotal;
            public long JoinMsTotal;
            public long ExtrusionMsTotal;
            public long AddBlockMsTotal;
            public int BaseOffsetCacheHits;
            public int BaseOffsetCacheMisses;
            public int PreOffsetSimplifyHits;
            public int PreOffsetSimplifyMisses;
            public long MaxOffsetMs;
            public int MaxOffsetEdge = -1;
            public int MaxOffsetSegCount;
            public int MaxOffsetSpanCount;
            public double MaxOffsetLength;
            public int OffsetSlowGt100Ms;
            public int OffsetSlowGt500Ms;
            public int OffsetSlowGt1000Ms;
            public int TotalOffsetSegCount;
            public int AdaptiveToleranceCount;
            public int AdaptiveToleranceFallbackCount;
            /// <summary>
            /// Starts at MaxValue so the first recorded tolerance always replaces it.
            /// </summary>
            public double MinOffsetToleranceUsed = double.MaxValue;
            public double MaxOffsetToleranceUsed;
            public int NewEmitAttemptCount;
            public int NewEmitSuccessCount;
            public readonly HashSet<string> PlacementKeys = new HashSet<string>(StringComparer.Ordinal);
            public readonly Dictionary<int, int> UniqueUseCounts = new Dictionary<int, int>();
            public FacadeBlockEmissionService Emitter { get; set; }
            /// <summary>
            /// Holds the source placement plane of the most recent edge that reached the roof step.
            /// Roof edges align to it.
            /// </summary>
            public bool HasLastSourcePlacementPlane;
            public Plane LastSourcePlacementPlane = Plane.WorldXY;

            /// <summary>
            /// Appends a timestamped line only when a log path was resolved. Write errors are
            /// swallowed, so tracing never stops the operation.
            /// </summary>
            public void Trace(string message)
            {
                if (string.IsNullOrWhiteSpace(DebugLogPath)) return;
                try
                {
                    ReleaseLog.AppendAllText(DebugLogPath, $"{DateTime.Now:O} {message}{Environment.NewLine}");
                }
                catch
                {
                }
            }

            /// <summary>
            /// In end-to-end mode the log goes next to the report file. Otherwise it goes to the
            /// temp folder only when the trace flag is set. An end-to-end report path without a
            /// directory gives null even if the trace flag is set, because the branches are
            /// exclusive.
            /// </summary>
            private static string ResolveDebugLogPath(string reportPath, bool isE2E, bool forceBalconyTrace)
            {
                if (isE2E)
                {
                    try
                    {
                        string directory = Path.GetDirectoryName(reportPath);
                        if (!string.IsNullOrWhiteSpace(directory))
                        {
                            return Path.Combine(directory, "balcony-op-debug.log");
                        }
                    }
                    catch
                    {
                    }
                }
                else if (forceBalconyTrace)
                {
                    try
                    {
                        return Path.Combine(Path.GetTempPath(), "GarriZo-balcony-trace.log");
                    }
                    catch
                    {
                    }
                }

                return null;
            }
        }
    }
}
