/*
 * Builds horizontal band geometry for each offset panel instance from OffsetDivisionBaseOperation.
 * Bands go on floors picked by a frequency and shift pattern, and an optional cap goes on the top
 * floor. For each instance the panel brep is moved into world space and its lowest edge is found.
 * An up-aligned placement plane is built on that edge, and the edge, the floor centroid and the
 * floor outline are all moved into that plane's local frame. A signature key made from the trimmed
 * length, panel height, parameters, curvature and side is passed to the emission pipeline together
 * with a payload builder. The builder extrudes the edge upward and thickens it on the side facing
 * away from the floor. An issue is reported only when there were inputs and none of them emitted
 * geometry.
 */
using GarriZo.Core.Validation;
using GarriZo.Facade.Operation_Interfaces;
using GarriZo.Facade.Telemetry;
using GarriZo.Parameter_Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

namespace GarriZo.Facade.Operations
{
    /// <summary>
    /// Creates patterned horizontal elements on offset panels and optionally adds caps on the top floor.
    /// </summary>
    public class OffsetHorizontalElements : BaseOperation
    {
        // Parameters for vertical elements
        private DoubleParameter _verticalWidth;
        /// <summary>
        /// Used twice in the geometry: it is subtracted from both ends of the horizontal band
        /// length, and it sets the offset thickness of the top-floor cap.
        /// </summary>
        private DoubleParameter _verticalDepth;

        // Parameters for horizontal elements
        private DoubleParameter _horizontalHeight;
        /// <summary>
        /// Offset thickness applied to the main horizontal band after it is extruded upward by
        /// _horizontalHeight.
        /// </summary>
        private DoubleParameter _horizontalDepth;
        /// <summary>
        /// Absolute target length of horizontal elements in model units.
        /// A value less than or equal to the tolerance uses the full edge length.
        /// </summary>
        private DoubleParameter _horizontalLength;

        // Frequency parameters for horizontal placement
        private IntegerParameter _floorFrequency;
        /// <summary>
        /// Subtracted from the floor number before the modulo test against _floorFrequency, so it
        /// moves which floors match the pattern.
        /// </summary>
        private IntegerParameter _floorShift;

        // Cap parameter for the top floor
        private BooleanParameter _capTop;

        // Operation metadata
        public override string Name => "OffsetHorizontalElements";
        public override string Description => "Create patterned horizontal elements on offset panels.";

        /// <summary>
        /// Execute cannot run without the offset division output; it reports an InvalidInput issue
        /// and returns when that dependency is null.
        /// </summary>
        public static Type[] RequiredDependencies() => new Type[] { typeof(OffsetDivisionBaseOperation) };
        /// <summary>
        /// Requested in Execute, but none of the geometry below reads its result.
        /// </summary>
        public static Type[] OptionalDependencies() => new Type[] { typeof(OffsetVerticalColumns) };

        /// <summary>
        /// No keys are exposed here; the signature built in Execute carries everything that tells
        /// one emitted definition from another.
        /// </summary>
        public override IEnumerable<object> UniquenessKeys => Array.Empty<object>();

        protected override void Execute(FacadeZone context)
        {
            // A single tolerance used for linearity, arc fitting, trimming, offsetting and
            // containment tests, so all of them agree.
            double tolerance = FacadeOperation.GetFacadeGeometryTolerance();
            var baseOp = GetDependency<OffsetDivisionBaseOperation>();
            GetDependency<OffsetVerticalColumns>();
            // May be null; both floor dictionary builders then return empty maps, and the code
            // falls back to panel-based references.
            var floorPlateOp = GetDependency<CreateFloorPlateBlockOperation>();
            var emissionService = new FacadeBlockEmissionService(this, context);

            if (baseOp == null)
            {
                ReportIssue(RebuildErrorCode.InvalidInput,
                    "Offset horizontal elements: missing required inputs.");
                return;
            }

            // Both maps are keyed by the index into AllBottomEdges, and that index is matched
            // against the floor number parsed from each instance.
            var floorCentroidsByFloor = BuildFloorCentroidsByFloor(floorPlateOp);
            var floorOutlinesByFloor = BuildFloorOutlinesByFloor(floorPlateOp);

            bool generated = false;
            int failureCount = 0;
            // A null length parameter counts as 0, which means full-span bands.
            double targetLength = _horizontalLength?.Value ?? 0.0;
            int sourceBlockCount = baseOp.FacadeBlockInstances.Count;
            for (int i = 0; i < baseOp.FacadeBlockInstances.Count; i++)
            {
                var inst = baseOp.FacadeBlockInstances[i];
                int sourceIdx = inst.DefinitionIndex;
                // Instances pointing at a missing definition are skipped without adding to
                // failureCount.
                if (sourceIdx < 0 || sourceIdx >= baseOp.PanelBreps.Count)
                    continue;

                // The definition brep is duplicated so that applying the instance transform does
                // not change the shared panel geometry.
                var panelWorld = baseOp.PanelBreps[sourceIdx]?.DuplicateBrep();
                if (panelWorld == null)
                {
                    ReportRecoverableIssue(RebuildErrorCode.OperationFailed,
                        "Offset horizontal elements: input panel brep was null.");
                    failureCount++;
                    continue;
                }

                panelWorld.Transform(inst.Transform);

                var instLink = FacadeSourceStreamContract.ResolveInstanceLink(baseOp, inst, i);
                // The floor number is the trailing integer of the instance's semantic source id,
                // with 0 used when none can be parsed.
                int floor = FacadeSourceStreamContract.ParseTrailingInteger(instLink?.SemanticSourceId, 0);

                var edges = panelWorld.Edges
                    .Where(e => e.EdgeCurve.IsValid)
                    .Select(e => e.EdgeCurve)
                    .ToList();
                // Each edge is reparameterized to 0..1 so that PointAt(0.5) below is the
                // parametric midpoint of every edge.
                for (int idx = 0; idx < edges.Count; idx++)
                    edges[idx].Domain = new Interval(0.0, 1.0);

                // The edge whose midpoint has the smallest world Z is treated as the panel's
                // bottom edge and drives all placement.
                var lowestEdge = edges.OrderBy(e => e.PointAt(0.5).Z).FirstOrDefault();
                if (lowestEdge == null)
                    continue;

                var bbox = panelWorld.GetBoundingBox(true);
                var height = bbox.Max.Z - bbox.Min.Z;
                if (height == 0)
                {
                    ReportRecoverableIssue(RebuildErrorCode.OperationFailed,
                        $"Offset horizontal elements: zero height at floor {floor}.");
                    failureCount++;
                    continue;
                }

                // Example: with frequency 3 and shift 0, floors 0, 3, 6 match; with shift 1,
                // floors 1, 4, 7 match. Floor 0 with shift 1 gives -1 % 3 = -1 in C#, so it does
                // not match. A frequency of 0 turns the pattern off.
                bool makeHorizontal = _floorFrequency.Value != 0 && ((floor - _floorShift.Value) % _floorFrequency.Value) == 0;
                bool topFloor = baseOp.TopFloor == floor;

                // A floor that is neither patterned nor the top floor produces nothing and is not
                // counted as a failure.
                if (!makeHorizontal && !topFloor)
                    continue;

                var sourceStart = lowestEdge.TangentAtStart;
                var sourceEnd = lowestEdge.TangentAtEnd;
                var sourceOrigin = lowestEdge.PointAtStart;
                NormalizeWrappedAngleRadians(
                    Vector3d.VectorAngle(
                        sourceStart,
                        sourceEnd,
                        new Plane(sourceOrigin, sourceStart, Vector3d.CrossProduct(sourceStart, Vector3d.ZAxis))),
                    FacadeOperation.GetFacadeAngleToleranceRadians());
                // The plane sits at the edge start with its X axis along the horizontal part of
                // the edge tangent and its normal pointing straight up. If this plane is invalid,
                // a deterministic plane derived from the edge replaces it.
                var placementPlane = BuildUpAlignedPlacementPlane(sourceOrigin, sourceStart);
                if (!placementPlane.IsValid)
                    placementPlane = FacadeBlockEmissionService.BuildDeterministicPlacementPlane(lowestEdge);

                var localLowestEdge = lowestEdge.DuplicateCurve();
                if (localLowestEdge == null)
                {
                    ReportRecoverableIssue(RebuildErrorCode.OperationFailed,
                        "Offset horizontal elements: failed to duplicate source edge.");
                    failureCount++;
                    continue;
                }
                // After this transform the edge starts at the local origin and runs along +X, so
                // identical edges on different floors produce identical local geometry.
                localLowestEdge.Transform(Transform.PlaneToPlane(placementPlane, Plane.WorldXY));

                // The centre of the panel's bounding box in local coordinates, used only when no
                // floor centroid exists for this floor.
                Point3d localPanelReference = GetLocalPanelReferencePoint(panelWorld, placementPlane);
                Point3d localFloorReference = ResolveLocalFloorReference(
                    floor,
                    floorCentroidsByFloor,
                    placementPlane,
                    localPanelReference);
                Curve localFloorOutline = ResolveLocalFloorOutline(
                    floor,
                    floorOutlinesByFloor,
                    placementPlane);

                // Curvature and arc radius go into the signature, so straight edges and arcs of
                // different radii are not given the same definition.
                bool isCurvedSource = !localLowestEdge.IsLinear(tolerance);
                double sourceArcRadius = 0.0;
                if (isCurvedSource && localLowestEdge.TryGetArc(out Arc sourceArc, tolerance))
                    sourceArcRadius = sourceArc.Radius;

                // Example: a 3000 edge with target 0 and vertical depth 200 gives base 3000 and
                // effective 2600. A target of 2000 gives base 2000 and effective 1600. The result
                // never goes below 0.
                double lowestLengthForTrim = localLowestEdge.GetLength();
                var baseEffectiveLen = (targetLength > tolerance)
                    ? Math.Min(targetLength, lowestLengthForTrim)
                    : lowestLengthForTrim;
                var effectiveLen = Math.Max(0.0, baseEffectiveLen - 2.0 * _verticalDepth.Value);
                // The "side" entry records which side of the local X axis the floor reference lies
                // on, because that decides which offset direction counts as outward.
                var signature = FacadeSignatureService.BuildKey(Name, new[]
                {
                    new FacadeSignatureParam("len", effectiveLen),
                    new FacadeSignatureParam("h", height),
                    new FacadeSignatureParam("hh", _horizontalHeight.Value),
                    new FacadeSignatureParam("hd", _horizontalDepth.Value),
                    new FacadeSignatureParam("vd", _verticalDepth.Value),
                    new FacadeSignatureParam("top", topFloor ? 1 : 0),
                    new FacadeSignatureParam("mk", makeHorizontal ? 1 : 0),
                    new FacadeSignatureParam("curved", isCurvedSource ? 1 : 0),
                    new FacadeSignatureParam("radius", sourceArcRadius),
                    new FacadeSignatureParam("side", localFloorReference.Y < 0.0 ? -1 : 1)
                });
                // The payload is handed over as a delegate rather than built here. The label
                // carries the floor number.
                var emission = FacadeEmissionPipeline.EmitRawDefinitionInstance(
                    emissionService,
                    signature,
                    placementPlane,
                    () => BuildHorizontalPayload(localLowestEdge, effectiveLen, makeHorizontal, topFloor, height, localFloorReference, localFloorOutline, tolerance),
                    $"offset_floor_{floor}");

                FacadePipelineTrace.Log("offset_horizontal_emit_decision",
                    ("sourceFloor", floor),
                    ("sourceInstance", i),
                    ("sourceDef", sourceIdx),
                    ("edgeLen", lowestLengthForTrim),
                    ("targetLen", targetLength),
                    ("baseEffectiveLen", baseEffectiveLen),
                    ("effectiveLen", effectiveLen),
                    ("makeHorizontal", makeHorizontal ? 1 : 0),
                    ("topFloor", topFloor ? 1 : 0),
                    ("signature", signature),
                    ("emitted", emission.Emitted ? 1 : 0),
                    ("isNew", emission.IsNew ? 1 : 0),
                    ("uniqueIndex", emission.UniqueIndex));

                // A source that reaches emission but emits nothing is counted as a failure here.
                if (emission.Emitted)
                    generated = true;
                else
                    failureCount++;
            }

            // Partial failure still clears the issue flag. The error is raised only when there
            // were source blocks and none of them emitted, and its details include the failure
            // count and the recoverable issues.
            if (sourceBlockCount > 0 && !generated)
            {
                ReportIssue(RebuildErrorCode.OperationFailed,
                    "Offset horizontal elements: no geometry generated.",
                    $"inputs={sourceBlockCount}, failures={failureCount}, recoverableCount={RecoverableIssues.Count}, recoverable={BuildRecoverableIssuePreview()}");
            }
            else
            {
                SetHasIssue(false);
            }
        }

        /// <summary>
        /// Returns the panel's bounding-box centre in the placement plane's local frame. Any
        /// invalid step returns the local origin instead.
        /// </summary>
        private static Point3d GetLocalPanelReferencePoint(Brep panelWorld, Plane placementPlane)
        {
            if (panelWorld == null || !panelWorld.IsValid)
                return Point3d.Origin;

            var local = panelWorld.DuplicateBrep();
            if (local == null || !local.IsValid)
                return Point3d.Origin;

            local.Transform(Transform.PlaneToPlane(placementPlane, Plane.WorldXY));
            var bbox = local.GetBoundingBox(true);
            return bbox.IsValid ? bbox.Center : Point3d.Origin;
        }

        /// <summary>
        /// Maps the floor's world centroid into the local frame. If that floor has no centroid, the
        /// panel-based fallback point is used, so the result is never undefined.
        /// </summary>
        private static Point3d ResolveLocalFloorReference(
            int sourceFloor,
            Dictionary<int, Point3d> floorCentroidsByFloor,
            Plane placementPlane,
            Point3d fallbackLocalReference)
        {
            if (floorCentroidsByFloor != null
                && floorCentroidsByFloor.TryGetValue(sourceFloor, out var floorCentroid))
            {
                var local = floorCentroid;
                local.Transform(Transform.PlaneToPlane(placementPlane, Plane.WorldXY));
                return local;
            }

            return fallbackLocalReference;
        }

        /// <summary>
        /// Computes one area centroid per bottom-edge loop, keyed by list index. Loops that are
        /// null, or whose mass computation returns null or throws, get no entry, and lookups for
        /// them fall back later.
        /// </summary>
        private static Dictionary<int, Point3d> BuildFloorCentroidsByFloor(CreateFloorPlateBlockOperation floorPlateOp)
        {
            var centroids = new Dictionary<int, Point3d>();
            if (floorPlateOp?.AllBottomEdges == null)
                return centroids;

            for (int i = 0; i < floorPlateOp.AllBottomEdges.Count; i++)
            {
                var loop = floorPlateOp.AllBottomEdges[i];
                if (loop == null)
                    continue;

                try
                {
                    var mass = AreaMassProperties.Compute(loop);
                    if (mass != null)
                        centroids[i] = mass.Centroid;
                }
                catch
                {
                    // Ignore loops that cannot produce mass properties.
                }
            }

            return centroids;
        }

        /// <summary>
        /// Stores a valid copy of each bottom-edge loop keyed by list index. The copy means the
        /// later local transforms never change the floor plate operation's curves.
        /// </summary>
        private static Dictionary<int, Curve> BuildFloorOutlinesByFloor(CreateFloorPlateBlockOperation floorPlateOp)
        {
            var outlines = new Dictionary<int, Curve>();
            if (floorPlateOp?.AllBottomEdges == null)
                return outlines;

            for (int i = 0; i < floorPlateOp.AllBottomEdges.Count; i++)
            {
                var loop = floorPlateOp.AllBottomEdges[i];
                if (loop == null)
                    continue;

                var dupe = loop.DuplicateCurve();
                if (dupe != null && dupe.IsValid)
                    outlines[i] = dupe;
            }

            return outlines;
        }

        /// <summary>
        /// Returns a local-frame copy of the floor outline, or null when no valid outline exists
        /// for that floor. Callers treat null as "no containment test".
        /// </summary>
        private static Curve ResolveLocalFloorOutline(
            int sourceFloor,
            Dictionary<int, Curve> floorOutlinesByFloor,
            Plane placementPlane)
        {
            if (floorOutlinesByFloor == null)
                return null;
            if (!floorOutlinesByFloor.TryGetValue(sourceFloor, out Curve sourceOutline) || sourceOutline == null)
                return null;

            var localOutline = sourceOutline.DuplicateCurve();
            if (localOutline == null || !localOutline.IsValid)
                return null;

            localOutline.Transform(Transform.PlaneToPlane(placementPlane, Plane.WorldXY));
            return localOutline;
        }

        /// <summary>
        /// Offsets the brep in both directions and keeps the one pointing away from the floor. If
        /// only one offset succeeds, that one is returned. Otherwise the higher containment score
        /// wins, and on a tie the result whose centre is farther from the reference point wins. A
        /// null outline scores -1 on both sides and always ties. An exact distance tie returns the
        /// negative offset.
        /// </summary>
        private static Brep SelectOutwardOffsetBrep(
            Brep source,
            double depth,
            double tolerance,
            Point3d referencePoint,
            Curve floorOutlineLocal)
        {
            if (source == null || !source.IsValid)
                return null;

            var negative = TryOffsetBrep(source, -depth, tolerance);
            var positive = TryOffsetBrep(source, depth, tolerance);

            if (negative == null)
                return positive;
            if (positive == null)
                return negative;

            int negativeContainment = ContainmentScore(negative, floorOutlineLocal, tolerance);
            int positiveContainment = ContainmentScore(positive, floorOutlineLocal, tolerance);
            if (negativeContainment != positiveContainment)
            {
                return positiveContainment > negativeContainment ? positive : negative;
            }

            double negativeScore = DistanceScore(negative, referencePoint);
            double positiveScore = DistanceScore(positive, referencePoint);
            return positiveScore > negativeScore ? positive : negative;
        }

        /// <summary>
        /// Offsets as a closed solid with extended faces and takes the first result. It returns
        /// null when the offset yields nothing.
        /// </summary>
        private static Brep TryOffsetBrep(Brep source, double distance, double tolerance)
        {
            var candidates = Brep.CreateOffsetBrep(
                source,
                distance,
                solid: true,
                extend: true,
                tolerance,
                out _,
                out _);

            return candidates?.FirstOrDefault();
        }

        /// <summary>
        /// Squared distance is enough because only the comparison matters. Invalid input returns
        /// MinValue so it always loses the "farther" test.
        /// </summary>
        private static double DistanceScore(Brep brep, Point3d referencePoint)
        {
            if (brep == null || !brep.IsValid)
                return double.MinValue;
            BoundingBox bbox = brep.GetBoundingBox(true);
            if (!bbox.IsValid)
                return double.MinValue;
            return bbox.Center.DistanceToSquared(referencePoint);
        }

        /// <summary>
        /// Scores where the offset brep's bounding-box centre falls relative to the floor outline
        /// in the local XY plane. Outside scores 2, on the outline 1, inside 0, and invalid input
        /// or any other result -1. A higher score means farther outward.
        /// </summary>
        private static int ContainmentScore(Brep brep, Curve floorOutlineLocal, double tolerance)
        {
            if (brep == null || !brep.IsValid || floorOutlineLocal == null || !floorOutlineLocal.IsValid)
                return -1;

            BoundingBox bbox = brep.GetBoundingBox(true);
            if (!bbox.IsValid)
                return -1;

            Point3d probe = bbox.Center;
            var containment = floorOutlineLocal.Contains(probe, Plane.WorldXY, tolerance);
            return containment == PointContainment.Outside
                ? 2
                : containment == PointContainment.Coincident
                    ? 1
                    : containment == PointContainment.Inside
                        ? 0
                        : -1;
        }

        /// <summary>
        /// Example: a tangent of (1, 0, 0.5) flattens to X = (1, 0, 0), and Z × X gives Y = (0, 1,
        /// 0). The plane normal is therefore always world up. A vertical tangent flattens to zero
        /// length and falls back to world X.
        /// </summary>
        private static Plane BuildUpAlignedPlacementPlane(Point3d origin, Vector3d tangent)
        {
            Vector3d xAxis = tangent;
            xAxis.Z = 0.0;
            if (!xAxis.IsValid || xAxis.IsTiny())
                xAxis = Vector3d.XAxis;
            xAxis.Unitize();

            Vector3d yAxis = Vector3d.CrossProduct(Vector3d.ZAxis, xAxis);
            if (!yAxis.IsValid || yAxis.IsTiny())
                yAxis = Vector3d.YAxis;
            yAxis.Unitize();

            return new Plane(origin, xAxis, yAxis);
        }

        /// <summary>
        /// Here targetLength is the already shortened effective length. Each piece is extruded
        /// upward from the local edge at Z = 0 and then thickened outward. The method returns null
        /// when no piece survives, and the emission then reports that nothing was emitted.
        /// </summary>
        private FacadeDefinitionPayload BuildHorizontalPayload(
            Curve localLowestEdge,
            double targetLength,
            bool makeHorizontal,
            bool topFloor,
            double height,
            Point3d localFloorReference,
            Curve localFloorOutline,
            double tolerance)
        {
            var localBreps = new List<Brep>();
            var displayTags = new List<string>();
            Curve sourceCurve = localLowestEdge;
            double sourceLen = sourceCurve?.GetLength() ?? 0.0;

            // When the effective length is at or below tolerance, no main band is built even on a
            // patterned floor.
            if (makeHorizontal && targetLength > tolerance)
            {
                Curve mainCurve = TrimCurveCenteredByLength(sourceCurve, targetLength, tolerance);
                // A failed trim returns null at once, so on the top floor the cap below is not
                // built either.
                if (mainCurve == null || !mainCurve.IsValid || mainCurve.GetLength() <= tolerance)
                    return null;

                // The untrimmed extrusion is a surface of zero thickness; the offset step gives it
                // the horizontal depth.
                var hBottom = Surface.CreateExtrusion(mainCurve, Vector3d.ZAxis * _horizontalHeight.Value).ToBrep();
                hBottom = SelectOutwardOffsetBrep(hBottom, _horizontalDepth.Value, tolerance, localFloorReference, localFloorOutline);
                if (hBottom != null && hBottom.IsValid)
                {
                    localBreps.Add(hBottom);
                    displayTags.Add("metal");

                    FacadePipelineTrace.Log("offset_horizontal_trim_metrics",
                        ("mode", "main"),
                        ("sourceLen", sourceLen),
                        ("targetLen", targetLength),
                        ("trimmedLen", mainCurve.GetLength()),
                        ("height", _horizontalHeight.Value),
                        ("depth", _horizontalDepth.Value));
                }
            }

            // The cap follows the full untrimmed edge, raised by the panel's world height so it
            // sits at the panel top.
            if (topFloor && _capTop.Value)
            {
                var capCurve = sourceCurve.DuplicateCurve();
                capCurve.Translate(Vector3d.ZAxis * height);
                var hCap = Surface.CreateExtrusion(capCurve, Vector3d.ZAxis * _horizontalHeight.Value).ToBrep();
                // The cap's thickness comes from the vertical depth parameter, not the horizontal
                // depth.
                hCap = SelectOutwardOffsetBrep(hCap, _verticalDepth.Value, tolerance, localFloorReference, localFloorOutline);
                if (hCap != null && hCap.IsValid)
                {
                    localBreps.Add(hCap);
                    displayTags.Add("metal");

                    FacadePipelineTrace.Log("offset_horizontal_trim_metrics",
                        ("mode", "top_cap"),
                        ("sourceLen", sourceLen),
                        ("targetLen", targetLength),
                        ("trimmedLen", capCurve.GetLength()),
                        ("height", _horizontalHeight.Value),
                        ("depth", _verticalDepth.Value));
                }
            }

            if (localBreps.Count == 0)
                return null;

            return new FacadeDefinitionPayload
            {
                LocalCanonicalBreps = localBreps,
                DisplayTags = displayTags
            };
        }

        /// <summary>
        /// Returns a centred sub-curve of the requested length. A request at or below tolerance, or
        /// within tolerance of the full length, returns a full copy instead. Example: source 3000
        /// and target 1600 give half 800, start at 700 and end at 2300 along the curve.
        /// </summary>
        private static Curve TrimCurveCenteredByLength(Curve source, double targetLength, double tolerance)
        {
            if (source == null || !source.IsValid)
                return null;

            double sourceLength = source.GetLength();
            double desired = Math.Max(0.0, targetLength);
            if (desired <= tolerance)
                return source.DuplicateCurve();
            if (desired >= (sourceLength - tolerance))
                return source.DuplicateCurve();

            double half = 0.5 * desired;
            double startLen = Math.Max(0.0, (0.5 * sourceLength) - half);
            double endLen = Math.Min(sourceLength, (0.5 * sourceLength) + half);
            if (endLen - startLen <= tolerance)
                return null;

            // LengthParameter turns arc length into a curve parameter, so trimming stays centred
            // by length even when the parameterization is not uniform.
            if (!source.LengthParameter(startLen, out double tStart))
                return null;
            if (!source.LengthParameter(endLen, out double tEnd))
                return null;

            double t0 = Math.Min(tStart, tEnd);
            double t1 = Math.Max(tStart, tEnd);
            // A near-zero parameter span would give a degenerate trim, so null is returned
            // instead.
            if (Math.Abs(t1 - t0) <= 1e-12)
                return null;

            return source.Trim(new Interval(t0, t1));
        }

        /// <summary>
        /// Maps an angle into [0, 2π) and snaps values within tolerance of 0 or 2π to 0. NaN or
        /// infinity returns 0.
        /// </summary>
        private static double NormalizeWrappedAngleRadians(double angle, double toleranceRadians)
        {
            if (double.IsNaN(angle) || double.IsInfinity(angle))
                return 0.0;

            const double wedge = 2.0 * Math.PI;
            // C# % keeps the sign of the dividend, so a negative result is shifted up by one turn.
            // Example: -0.1 becomes 2π - 0.1.
            double normalized = angle % wedge;
            if (normalized < 0.0)
                normalized += wedge;

            if (Math.Abs(normalized) <= toleranceRadians)
                return 0.0;
            if (Math.Abs(normalized - wedge) <= toleranceRadians)
                return 0.0;
            return normalized;
        }

        /// <summary>
        /// Leaves every parameter field unset; only the constructor below creates them.
        /// </summary>
        public OffsetHorizontalElements() { }

        /// <summary>
        /// Creates all eight parameters with this operation as their parent, then attaches the
        /// parent composite operation.
        /// </summary>
        public OffsetHorizontalElements(FacadeCompositeOperation parentOperation, LayerUtils layerUtils)
        {
            LayerUtils = layerUtils;

            // Instantiate parameters for vertical elements
            _verticalWidth = new DoubleParameter(
                name: "Vertical Width",
                label: "Vertical Width",
                description: "The width of the vertical elements.",
                parent: this,
                defaultValue: 500.0,
                min: 0.0,
                max: 5000.0);

            // Default 200: with the default auto length, each band end is pulled in by this
            // amount, so the band is 400 shorter than the edge.
            _verticalDepth = new DoubleParameter(
                name: "Vertical Depth",
                label: "Vertical Depth",
                description: "The depth of the vertical elements.",
                parent: this,
                defaultValue: 200.0,
                min: 0.0,
                max: 1000.0);

            // Instantiate parameters for horizontal elements
            _horizontalHeight = new DoubleParameter(
                name: "Horizontal Height",
                label: "Horizontal Height",
                description: "The height of the horizontal elements.",
                parent: this,
                defaultValue: 200.0,
                min: 0.0,
                max: 1000.0);

            _horizontalDepth = new DoubleParameter(
                name: "Horizontal Depth",
                label: "Horizontal Depth",
                description: "The depth of the horizontal elements.",
                parent: this,
                defaultValue: 100.0,
                min: 0.0,
                max: 1000.0);
            // The default of 0 falls at or below tolerance in Execute, which selects the full edge
            // length.
            _horizontalLength = new DoubleParameter(
                name: "Horizontal Length",
                label: "Horizontal Length",
                description: "Absolute target length of horizontal elements along the panel edge. Set to 0 for auto full-span.",
                parent: this,
                defaultValue: 0.0,
                min: 0.0,
                max: 50000.0);

            // Instantiate frequency parameters for horizontal placement
            _floorFrequency = new IntegerParameter(
                name: "Floor Frequency",
                label: "Floor Frequency",
                description: "The frequency of floors with a horizontal element.",
                parent: this,
                defaultValue: 3,
                min: 0,
                max: 10);

            // Only shifts of 0 to 10 are allowed, so the pattern can only be moved upward.
            _floorShift = new IntegerParameter(
                name: "Floor Shift",
                label: "Floor Shift",
                description: "Moves the first element in the horizontal pattern up by X floors.",
                parent: this,
                defaultValue: 0,
                min: 0,
                max: 10);

            // Instantiate cap parameter for the top floor
            _capTop = new BooleanParameter(
                name: "Cap Top",
                label: "Cap Top",
                description: "If true, cap the top floor with a horizontal element.",
                parent: this,
                defaultValue: true);

            // Set the parent operation if applicable
            ParentOperation = parentOperation;
        }

        /// <summary>
        /// Returns the same eight parameter instances the constructor created; after the
        /// parameterless constructor these are null.
        /// </summary>
        public override List<IUIParameter> GetParameters()
        {
            return new List<IUIParameter>
            {
                // Vertical element parameters
                _verticalWidth,
                _verticalDepth,

                // Horizontal element parameters
                _horizontalHeight,
                _horizontalDepth,
                _horizontalLength,

                // Frequency parameters
                _floorFrequency,
                _floorShift,

                // Cap top parameter
                _capTop
            };
        }

        /// <summary>
        /// Nothing needs resetting: all per-run data is local to Execute.
        /// </summary>
        protected override void ResetData()
        {
        }

        protected override int CheckUniqueness(object candidateKey, double tolerance)
        {
            if (candidateKey is (double length, double height, bool isTopFloor))
            {
                return -1;
            }
            return -1;
        }
    }
}
