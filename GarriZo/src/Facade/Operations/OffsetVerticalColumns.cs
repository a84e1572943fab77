/*
 * Builds vertical column solids at each division point along facade edge curves. For every
 * division, a span of the edge centered on that point is cut out, offset sideways by the depth to
 * the side lying outside the floor plate, closed into a profile and extruded upward by the floor
 * height. Geometry is built in a local frame whose origin is the span's start and whose X axis
 * follows its plan direction, so equal columns yield the same local shape and can share one
 * definition through a signature of height, side offset, depth, width and sampled edge radii.
 * Floor outlines and centroids from the floor plate operation decide the outward side, with the
 * edge's own centroid as fallback. Failures per division are counted as recoverable issues, and
 * optional file tracing is switched by an environment variable.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using GarriZo.Facade.Operation_Interfaces;
using GarriZo.Facade.Telemetry;
using GarriZo.Parameter_Interfaces;
using Rhino.Geometry;

//Offset sets a columns depth and width
namespace GarriZo.Facade.Operations
{
    /// <summary>
    /// Facade operation whose Execute needs the division operation's results and the two parameters
    /// created by the two-argument constructor; with the parameterless constructor both stay null
    /// and Execute reports missing inputs.
    /// </summary>
    public class OffsetVerticalColumns : BaseOperation
    {
        /// <summary>
        /// Current width value, the length of edge each column covers around its division point.
        /// </summary>
        public double Width => _width.Value;

        public override string Name => "OffsetVerticalColumns";

        public override string Description => "Create vertical offset columns.";

        /// <summary>
        /// Lists the operation whose DivisionCurves, DivisionParameters and FloorHeights Execute
        /// reads; the floor plate operation also fetched in Execute is not listed and is handled
        /// there as possibly null.
        /// </summary>
        public static Type[] RequiredDependencies()
        {
            //required dependencies for the Offset operation
            return new Type[]
            {
                typeof(OffsetDivisionBaseOperation)
            };
        }

        /// <summary>
        /// Length of edge each column spans, centered on the division point; set only by the
        /// two-argument constructor.
        /// </summary>
        private DoubleParameter _width;
        /// <summary>
        /// Plan offset distance that gives the column its depth; which side it goes to is chosen in
        /// SelectOutwardOffsetCurve.
        /// </summary>
        private DoubleParameter _depth;
        /// <summary>
        /// No keys are contributed and CheckUniqueness reports no match, so reuse of column shapes
        /// happens only through the emission signature built in Execute.
        /// </summary>
        public override IEnumerable<object> UniquenessKeys => Array.Empty<object>();

        /// <summary>
        /// Returns a piece of curve of length span, or null on any failure. On an open curve
        /// startParam is ignored and the piece starts at the curve start. On a closed curve the
        /// piece is centered on the point at startParam: the seam is moved there, then moved back
        /// by half the span, and the first span of length is kept. Example: closed length 10000,
        /// span 200: the second seam sits 9900 forward from the division, that is 100 before it, so
        /// the result covers 100 on each side.
        /// </summary>
        private static Curve TrimClosedCurveSegmentByStartAndLength(Curve curve, double startParam, double segmentLength, double tolerance)
        {
            if (curve == null || !curve.IsValid) return null;

            // Use the constrained edge span here (not depth/divI width).
            double span = Math.Max(segmentLength, tolerance);
            // Half the span; moving the seam back by this much puts the division in the middle of
            // the trimmed piece.
            double separatorOffsetMm = 0.5 * span;

            if (!curve.IsClosed)
            {
                // Open edges retain the original start-anchored span.
                if (!curve.LengthParameter(span, out var tAbsolute)) return null;
                // Trims from the domain start to the parameter reached after span length, with no
                // regard to the division parameter.
                var straightTrimmed = curve.Trim(new Interval(curve.Domain.Min, tAbsolute));
                return (straightTrimmed != null && straightTrimmed.IsValid && straightTrimmed.GetLength() > tolerance) ? straightTrimmed : null;
            }

            // For closed edges, refit the seam between two span separators centered by divI at the current division.
            var splitPoint = curve.PointAt(startParam);
            // The seam goes to the closest-point parameter of the division point; a failed
            // projection aborts with null.
            if (!curve.ClosestPoint(splitPoint, out var splitParam)) return null;
            // Works on a duplicate because ChangeClosedCurveSeam alters the curve it is called on;
            // the caller's curve keeps its seam.
            var refittedClosed = curve.DuplicateCurve();
            if (refittedClosed == null || !refittedClosed.IsValid) return null;
            if (!refittedClosed.ChangeClosedCurveSeam(splitParam))
            {
                return null;
            }

            // Length from the new seam forward around the loop to the point half a span before it;
            // clamped at zero for loops shorter than half a span.
            double previousPartLength = Math.Max(refittedClosed.GetLength() - separatorOffsetMm, 0.0);
            if (!refittedClosed.LengthParameter(previousPartLength, out var nextSeamParam))
            {
                return null;
            }
            // This second seam change makes that point the start, so the curve now begins half a
            // span before the division.
            if (!refittedClosed.ChangeClosedCurveSeam(nextSeamParam))
            {
                return null;
            }

            // Parameter at span length from the new start; with the domain start it bounds the
            // centered piece.
            if (!refittedClosed.LengthParameter(span, out var refittedAbsParam))
            {
                return null;
            }

            var refitted = refittedClosed.Trim(new Interval(refittedClosed.Domain.Min, refittedAbsParam));
            // Pieces no longer than tolerance are rejected so the later offset and joins get a
            // real segment.
            return (refitted != null && refitted.IsValid && refitted.GetLength() > tolerance) ? refitted : null;
        }

        /// <summary>
        /// Samples the turning radius of the full source edge just before and just after the column
        /// center; the two values feed the signature, so columns on edges of differing radius get
        /// different keys. The center is the midpoint of the column segment projected onto the
        /// source curve, and samples lie a quarter of the width away along length in each
        /// direction. Both outputs stay 0 on invalid input, on a failed projection or seam change,
        /// and wherever curvature is near zero. Example: width 200 samples 50 before and 50 after
        /// the center.
        /// </summary>
        private static void ComputeDirectionalRadiusSamples(
            Curve sourceCurve,
            Curve centeredSegment,
            double width,
            double tolerance,
            out double radiusNeg,
            out double radiusPos)
        {
            radiusNeg = 0.0;
            radiusPos = 0.0;
            if (sourceCurve == null || !sourceCurve.IsValid || centeredSegment == null || !centeredSegment.IsValid)
            {
                return;
            }

            var centerPoint = centeredSegment.PointAtNormalizedLength(0.5);
            if (!sourceCurve.ClosestPoint(centerPoint, out var centerT))
            {
                return;
            }

            // Sample from curve topology (not per-segment bbox) so corner columns
            // remain bound to the full rounded split curve they belong to.
            double sampleDistance = Math.Max(width * 0.25, tolerance);

            // An open curve is sampled by length offset from the center, clamped to its ends, so
            // near an end a sample can land on the end point itself.
            if (!sourceCurve.IsClosed)
            {
                radiusNeg = SampleCurveRadiusAtLengthFromStart(sourceCurve, centerT, -sampleDistance);
                radiusPos = SampleCurveRadiusAtLengthFromStart(sourceCurve, centerT, sampleDistance);
                return;
            }

            // For a closed curve the seam moves to the center on a copy, so forward is
            // sampleDistance from the start and backward is the same distance before the end,
            // wrapping past the old seam.
            var seamCanonical = sourceCurve.DuplicateCurve();
            if (seamCanonical == null || !seamCanonical.IsValid || !seamCanonical.ChangeClosedCurveSeam(centerT))
            {
                return;
            }

            radiusPos = SampleCurveRadiusByLengthFromCurveStart(seamCanonical, sampleDistance);
            double backwardFromSeam = Math.Max(seamCanonical.GetLength() - sampleDistance, 0.0);
            radiusNeg = SampleCurveRadiusByLengthFromCurveStart(seamCanonical, backwardFromSeam);
        }

        /// <summary>
        /// Converts centerT to a length from the curve start, adds the signed offset and clamps to
        /// the range from 0 to the total length before sampling. Example: center at length 300,
        /// offset -50 samples at 250; offset -400 clamps to 0.
        /// </summary>
        private static double SampleCurveRadiusAtLengthFromStart(Curve curve, double centerT, double signedOffset)
        {
            if (curve == null || !curve.IsValid)
            {
                return 0.0;
            }

            double lengthToCenter = curve.GetLength(new Interval(curve.Domain.Min, centerT));
            double totalLength = curve.GetLength();
            double sampleLength = Math.Max(0.0, Math.Min(totalLength, lengthToCenter + signedOffset));
            return SampleCurveRadiusByLengthFromCurveStart(curve, sampleLength);
        }

        /// <summary>
        /// Returns the radius of curvature, 1 divided by the curvature vector length, at the given
        /// length from the start; 0 stands for a failed lookup, an invalid vector or curvature at
        /// or below 1e-9, which covers straight parts.
        /// </summary>
        private static double SampleCurveRadiusByLengthFromCurveStart(Curve curve, double lengthFromStart)
        {
            if (curve == null || !curve.IsValid)
            {
                return 0.0;
            }

            if (!curve.LengthParameter(lengthFromStart, out var sampleT))
            {
                return 0.0;
            }

            var k = curve.CurvatureAt(sampleT);
            if (!k.IsValid || k.Length <= 1e-9)
            {
                return 0.0;
            }

            return 1.0 / k.Length;
        }

        /// <summary>
        /// Reverses candidate in place when pairing its start with the reference end and its end
        /// with the reference start gives the smaller summed distance, so connector lines later
        /// join matching ends without crossing.
        /// </summary>
        private static void AlignCurveDirectionForEndpointPairing(Curve reference, Curve candidate)
        {
            if (reference == null || candidate == null || !reference.IsValid || !candidate.IsValid)
            {
                return;
            }

            double directScore = reference.PointAtStart.DistanceTo(candidate.PointAtStart) + reference.PointAtEnd.DistanceTo(candidate.PointAtEnd);
            double reverseScore = reference.PointAtStart.DistanceTo(candidate.PointAtEnd) + reference.PointAtEnd.DistanceTo(candidate.PointAtStart);
            if (reverseScore < directScore)
            {
                candidate.Reverse();
            }
        }

        /// <summary>
        /// Builds a closed prism from two curves when Extrusion.Create fails: straight lofted walls
        /// for inner, outer and the two end connectors, plus planar caps from the joined bottom and
        /// top loops. Missing walls or caps are dropped, but fewer than four faces gives null.
        /// After joining, the valid piece with the largest volume is returned, or null.
        /// </summary>
        private static Brep BuildFallbackPrismaticBrep(Curve inner, Curve outer, double height, double tolerance)
        {
            if (inner == null || outer == null || !inner.IsValid || !outer.IsValid || height <= tolerance)
            {
                return null;
            }

            var innerTop = inner.DuplicateCurve();
            var outerTop = outer.DuplicateCurve();
            if (innerTop == null || outerTop == null)
            {
                return null;
            }
            // The tops are copies raised by height; the bottom curves stay where they are.
            innerTop.Translate(Vector3d.ZAxis * height);
            outerTop.Translate(Vector3d.ZAxis * height);

            var innerWall = Brep.CreateFromLoft(new[] { inner, innerTop }, Point3d.Unset, Point3d.Unset, LoftType.Straight, false)?.FirstOrDefault();
            var outerWall = Brep.CreateFromLoft(new[] { outer, outerTop }, Point3d.Unset, Point3d.Unset, LoftType.Straight, false)?.FirstOrDefault();

            var startConnector = new Line(inner.PointAtStart, outer.PointAtStart).ToNurbsCurve();
            var endConnector = new Line(inner.PointAtEnd, outer.PointAtEnd).ToNurbsCurve();
            var startConnectorTop = startConnector.DuplicateCurve();
            var endConnectorTop = endConnector.DuplicateCurve();
            startConnectorTop?.Translate(Vector3d.ZAxis * height);
            endConnectorTop?.Translate(Vector3d.ZAxis * height);

            var startWall = Brep.CreateFromLoft(new[] { startConnector, startConnectorTop }, Point3d.Unset, Point3d.Unset, LoftType.Straight, false)?.FirstOrDefault();
            var endWall = Brep.CreateFromLoft(new[] { endConnector, endConnectorTop }, Point3d.Unset, Point3d.Unset, LoftType.Straight, false)?.FirstOrDefault();

            // The join walks inner, end connector, outer, start connector, so the loop closes only
            // when inner and outer run the same way, which AlignCurveDirectionForEndpointPairing
            // sets up before Execute calls this.
            var bottomProfile = Curve.JoinCurves(new[] { inner, endConnector, outer, startConnector }, tolerance)?.FirstOrDefault();
            var topProfile = Curve.JoinCurves(new[] { innerTop, endConnectorTop, outerTop, startConnectorTop }, tolerance)?.FirstOrDefault();
            var bottomCap = bottomProfile != null && bottomProfile.IsClosed ? Brep.CreatePlanarBreps(bottomProfile, tolerance)?.FirstOrDefault() : null;
            var topCap = topProfile != null && topProfile.IsClosed ? Brep.CreatePlanarBreps(topProfile, tolerance)?.FirstOrDefault() : null;

            var faces = new List<Brep>();
            if (innerWall != null) faces.Add(innerWall);
            if (outerWall != null) faces.Add(outerWall);
            if (startWall != null) faces.Add(startWall);
            if (endWall != null) faces.Add(endWall);
            if (bottomCap != null) faces.Add(bottomCap);
            if (topCap != null) faces.Add(topCap);
            if (faces.Count < 4)
            {
                return null;
            }

            // Joining can yield several pieces when faces do not meet within tolerance; ordering
            // by volume picks the largest.
            var joined = Brep.JoinBreps(faces, tolerance);
            return joined?.OrderByDescending(b => b?.GetVolume() ?? 0.0).FirstOrDefault(b => b != null && b.IsValid);
        }

        /// <summary>
        /// Writes one trace line for an emitted column: whether the bounding box center of the
        /// local extrusion lies in the local floor outline, and whether that center, after moving
        /// the extrusion back to world space, lies in the world floor outline. Anything that cannot
        /// be computed stays Unset.
        /// </summary>
        private static void WriteEmitTrace(
            string tracePath,
            int i,
            int j,
            int sourceFloor,
            int chosenSign,
            Curve localFloorOutline,
            Curve worldFloorOutline,
            Brep extrusion,
            Plane placementPlane,
            double tolerance)
        {
            var localBox = extrusion.GetBoundingBox(true);
            var localCenter = localBox.IsValid ? localBox.Center : Point3d.Unset;
            var localContainment = PointContainment.Unset;
            if (localFloorOutline != null && localFloorOutline.IsValid && localCenter.IsValid)
            {
                localContainment = localFloorOutline.Contains(localCenter, Plane.WorldXY, tolerance);
            }

            var worldContainment = PointContainment.Unset;
            var worldCenter = Point3d.Unset;
            if (worldFloorOutline != null && worldFloorOutline.IsValid)
            {
                var worldExtrusion = extrusion.DuplicateBrep();
                // WorldXY to placement plane is the inverse of the transform Execute used to make
                // local geometry, so this restores the world position.
                worldExtrusion?.Transform(Transform.PlaneToPlane(Plane.WorldXY, placementPlane));
                var worldBox = worldExtrusion?.GetBoundingBox(true) ?? BoundingBox.Empty;
                worldCenter = worldBox.IsValid ? worldBox.Center : Point3d.Unset;
                if (worldCenter.IsValid)
                {
                    worldContainment = worldFloorOutline.Contains(worldCenter, Plane.WorldXY, tolerance);
                }
            }

            WriteOffsetTrace(
                tracePath,
                $"[GarriZo][Facade][OffsetVertical] emitted_center i={i} j={j} floor={sourceFloor} chosenSign={chosenSign} localContain={localContainment} worldContain={worldContainment} localCenter=({localCenter.X.ToString("F2", CultureInfo.InvariantCulture)},{localCenter.Y.ToString("F2", CultureInfo.InvariantCulture)},{localCenter.Z.ToString("F2", CultureInfo.InvariantCulture)}) worldCenter=({worldCenter.X.ToString("F2", CultureInfo.InvariantCulture)},{worldCenter.Y.ToString("F2", CultureInfo.InvariantCulture)},{worldCenter.Z.ToString("F2", CultureInfo.InvariantCulture)})");
        }

        /// <summary>
        /// Runs once per division curve i and division parameter j. Each pass trims a centered
        /// span, builds a local frame, moves the span and the whole edge into it, picks the floor
        /// by height, chooses the outward offset, builds a signature and hands a geometry builder
        /// to the emission pipeline. Any failure in a pass is logged, reported as recoverable,
        /// counted and skipped so later divisions still run. DivisionParameters and FloorHeights
        /// are indexed by i, so they need an entry for every division curve.
        /// </summary>
        protected override void Execute(FacadeZone context)
        {
            var dependency = GetDependency<OffsetDivisionBaseOperation>();
            var floorPlateOp = GetDependency<CreateFloorPlateBlockOperation>();
            var emissionService = new FacadeBlockEmissionService(this, context);
            // Used inside the builder to check whether the profile's plane normal points up.
            double angleTolerance = FacadeOperation.GetFacadeAngleToleranceRadians();
            if (dependency == null || _width == null || _depth == null)
            {
                ReportIssue(GarriZo.Core.Validation.RebuildErrorCode.InvalidInput, "Offset vertical columns: missing required inputs.");
                return;
            }

            // Both maps are keyed by floor index and are empty when the floor plate operation or
            // its edges are missing; lookups then fall back.
            var floorCentroidsByFloor = BuildFloorCentroidsByFloor(floorPlateOp);
            var floorOutlinesByFloor = BuildFloorOutlinesByFloor(floorPlateOp);
            bool traceOffset = IsOffsetTraceEnabled();
            // The trace file sits in the temp folder; when tracing is off the path is null and
            // WriteOffsetTrace writes nothing.
            string tracePath = traceOffset
                ? Path.Combine(Path.GetTempPath(), "GarriZo-offset-trace.log")
                : null;
            if (traceOffset)
            {
                WriteOffsetTrace(tracePath, $"[GarriZo][Facade][OffsetVertical] begin zone={context?.Name ?? "unknown"} divisions={dependency.DivisionCurves.Count}");
            }
            bool createdAny = false;
            int failures = 0;
            double tolerance = FacadeOperation.GetFacadeGeometryTolerance();

            for (int i = 0; i < dependency.DivisionCurves.Count; i++)
            {
                for (int j = 0; j < dependency.DivisionParameters[i].Count; j++)
                {
                    // A fresh copy per division; it is trimmed here and later copied into the
                    // local frame as the full source for radius sampling.
                    var curve = dependency.DivisionCurves[i].DuplicateCurve();
                    double division = dependency.DivisionParameters[i][j];
                    // Constrained mode drives edge span from divI at each division; _depth remains radial extent.
                    var originalCurve = TrimClosedCurveSegmentByStartAndLength(curve, division, _width.Value, tolerance);
                    // A failed trim skips only this division.
                    if (originalCurve == null)
                    {
                        FacadePipelineTrace.Log("offset_vertical_trim_failure",
                            ("divisionI", i),
                            ("divisionJ", j),
                            ("reason", "trim_null"),
                            ("width", _width.Value),
                            ("parameter", division));
                        ReportRecoverableIssue(GarriZo.Core.Validation.RebuildErrorCode.OperationFailed, "Offset vertical columns: trimmed edge was null.");
                        failures++;
                        continue;
                    }

                    // Frame origin is the span's start and its X axis the plan tangent there; when
                    // that plane is invalid the emission service's deterministic plane is used.
                    var localPlacementPlane = BuildUpAlignedPlacementPlane(originalCurve.PointAtStart, originalCurve.TangentAtStart);
                    if (!localPlacementPlane.IsValid)
                    {
                        localPlacementPlane = FacadeBlockEmissionService.BuildDeterministicPlacementPlane(originalCurve);
                    }

                    var localTrimmed = originalCurve.DuplicateCurve();
                    if (localTrimmed == null)
                    {
                        ReportRecoverableIssue(GarriZo.Core.Validation.RebuildErrorCode.OperationFailed, "Offset vertical columns: failed to duplicate local trimmed curve.");
                        failures++;
                        continue;
                    }
                    // Maps the placement plane onto WorldXY, so the span starts at the origin
                    // heading along +X in plan; this local shape is what the signature describes.
                    localTrimmed.Transform(Transform.PlaneToPlane(localPlacementPlane, Plane.WorldXY));

                    var localSource = curve.DuplicateCurve();
                    if (localSource == null)
                    {
                        ReportRecoverableIssue(GarriZo.Core.Validation.RebuildErrorCode.OperationFailed, "Offset vertical columns: failed to duplicate source curve.");
                        failures++;
                        continue;
                    }
                    // The whole edge gets the same transform so radius sampling and the fallback
                    // reference point share the span's frame.
                    localSource.Transform(Transform.PlaneToPlane(localPlacementPlane, Plane.WorldXY));

                    // Floor is chosen by the Z of the span's midpoint against each floor centroid;
                    // -1 when no centroids exist.
                    int sourceFloor = ResolveClosestFloorIndex(originalCurve, floorCentroidsByFloor);
                    Curve worldFloorOutline = null;
                    if (sourceFloor >= 0
                        && floorOutlinesByFloor != null
                        && floorOutlinesByFloor.TryGetValue(sourceFloor, out var resolvedFloorOutline)
                        && resolvedFloorOutline != null)
                    {
                        worldFloorOutline = resolvedFloorOutline;
                    }
                    // Reference point is the floor centroid in local coordinates, or the local
                    // edge's own centroid when no floor is known.
                    var localReferencePoint = ResolveLocalReferencePoint(sourceFloor, floorCentroidsByFloor, localPlacementPlane, localSource);
                    var localFloorOutline = ResolveLocalFloorOutline(sourceFloor, floorOutlinesByFloor, localPlacementPlane);

                    // Height comes from the entry for division curve i, so every division on that
                    // curve gets the same height.
                    double height = dependency.FloorHeights[i];
                    // Both offset sides are tried; the chosen side comes back as chosenSign (-1, 0
                    // or 1) together with the scores used, for tracing.
                    var selectedCurve = SelectOutwardOffsetCurve(localTrimmed, _depth.Value, tolerance, localReferencePoint, localFloorOutline,
                        out var chosenSign,
                        out var containNeg,
                        out var containPos,
                        out var distNeg,
                        out var distPos);

                    if (traceOffset)
                    {
                        WriteOffsetTrace(tracePath,
                            $"[GarriZo][Facade][OffsetVertical] decision i={i} j={j} floor={sourceFloor} depth={_depth.Value.ToString("F3", CultureInfo.InvariantCulture)} containsNeg={containNeg} containsPos={containPos} distNeg={distNeg.ToString("F3", CultureInfo.InvariantCulture)} distPos={distPos.ToString("F3", CultureInfo.InvariantCulture)} chosenSign={chosenSign} hasOutline={(localFloorOutline != null ? 1 : 0)}");
                    }

                    if (selectedCurve == null || !selectedCurve.IsValid)
                    {
                        FacadePipelineTrace.Log("offset_vertical_selection_failure",
                            ("divisionI", i),
                            ("divisionJ", j),
                            ("floor", sourceFloor),
                            ("reason", "selected_curve_invalid"),
                            ("containsNeg", containNeg),
                            ("containsPos", containPos),
                            ("distNeg", distNeg),
                            ("distPos", distPos),
                            ("depth", _depth.Value),
                            ("width", _width.Value),
                            ("trimLen", localTrimmed.GetLength()));
                        ReportRecoverableIssue(GarriZo.Core.Validation.RebuildErrorCode.OperationFailed, "Offset vertical columns: failed to select outward offset curve.");
                        failures++;
                        continue;
                    }
                    // Signed plan distance between span and offset midpoints; its sign separates
                    // left-side from right-side columns in the signature when all other values
                    // match.
                    double sideOffset = ComputeSignedSideOffset(localTrimmed, selectedCurve);
                    ComputeDirectionalRadiusSamples(localSource, localTrimmed, _width.Value, tolerance, out var radiusNeg, out var radiusPos);
                    // Columns whose height, side, depth, width and both radii match get the same
                    // key, so the pipeline can place one definition with each pass's plane.
                    string signature = FacadeSignatureService.BuildKey(
                        Name,
                        new[]
                        {
                            new FacadeSignatureParam("h", height),
                            new FacadeSignatureParam("side", sideOffset),
                            new FacadeSignatureParam("depth", _depth.Value),
                            new FacadeSignatureParam("width", _width.Value),
                            new FacadeSignatureParam("rneg", radiusNeg),
                            new FacadeSignatureParam("rpos", radiusPos)
                        });
                    // The lambda builds geometry in local coordinates from this pass's curves; the
                    // pipeline receives it along with the placement plane and the signature.
                    var emission = FacadeEmissionPipeline.EmitRawDefinitionInstance(
                        emissionService,
                        signature,
                        localPlacementPlane,
                        () =>
                        {
                            var profileTrimmed = selectedCurve.DuplicateCurve();
                            if (profileTrimmed == null || !profileTrimmed.IsValid) return null;

                            // Makes the offset run the same way as the span so start connects to
                            // start and end to end.
                            AlignCurveDirectionForEndpointPairing(localTrimmed, profileTrimmed);

                            var connectLine = new Line(profileTrimmed.PointAtStart, localTrimmed.PointAtStart).ToNurbsCurve();
                            var connectLineEnd = new Line(profileTrimmed.PointAtEnd, localTrimmed.PointAtEnd).ToNurbsCurve();
                            // Joins both connectors with both curves into the closed plan outline
                            // of the column; an open result means the pieces did not meet within
                            // tolerance.
                            var profile = Curve.JoinCurves(new[] { connectLine, connectLineEnd, profileTrimmed, localTrimmed }, tolerance)?.FirstOrDefault();
                            if (profile == null || !profile.IsClosed)
                            {
                                FacadePipelineTrace.Log("offset_vertical_payload_failure",
                                    ("divisionI", i),
                                    ("divisionJ", j),
                                    ("floor", sourceFloor),
                                    ("reason", "profile_join_or_close"),
                                    ("signature", signature));
                                return null;
                            }

                            // When the profile's plane normal points away from +Z beyond the angle
                            // tolerance the loop is reversed, so the positive height extrudes
                            // upward from the local floor level.
                            profile.TryGetPlane(out var profilePlane);
                            if (Vector3d.VectorAngle(profilePlane.Normal, Vector3d.ZAxis) > angleTolerance)
                            {
                                profile.Reverse();
                            }

                            // If Extrusion.Create gives nothing, the loft-based fallback is tried
                            // with the same span and offset curves.
                            var extrusion = Extrusion.Create(profile, height, true)?.ToBrep();
                            if (extrusion == null)
                            {
                                extrusion = BuildFallbackPrismaticBrep(localTrimmed, profileTrimmed, height, tolerance);
                            }

                            if (extrusion == null)
                            {
                                FacadePipelineTrace.Log("offset_vertical_payload_failure",
                                    ("divisionI", i),
                                    ("divisionJ", j),
                                    ("floor", sourceFloor),
                                    ("reason", "extrusion_null"),
                                    ("signature", signature));
                                return null;
                            }

                            if (traceOffset)
                            {
                                WriteEmitTrace(
                                    tracePath,
                                    i,
                                    j,
                                    sourceFloor,
                                    chosenSign,
                                    localFloorOutline,
                                    worldFloorOutline,
                                    extrusion,
                                    localPlacementPlane,
                                    tolerance);
                            }

                            // The single brep and its metal display tag form the payload.
                            return new FacadeDefinitionPayload
                            {
                                LocalCanonicalBreps = new List<Brep> { extrusion },
                                DisplayTags = new List<string> { "metal" }
                            };
                        },
                        semanticSourceId: $"offset_division_{i}_{j}",
                        emitInstance: true);

                    // Logged for every pass that reaches emission, with emitted, isNew and
                    // uniqueIndex taken from the pipeline result.
                    FacadePipelineTrace.Log("offset_vertical_emit_decision",
                        ("divisionI", i),
                        ("divisionJ", j),
                        ("floor", sourceFloor),
                        ("trimLen", localTrimmed.GetLength()),
                        ("height", height),
                        ("sideOffset", sideOffset),
                        ("chosenSign", chosenSign),
                        ("radiusNeg", radiusNeg),
                        ("radiusPos", radiusPos),
                        ("signature", signature),
                        ("emitted", emission.Emitted ? 1 : 0),
                        ("isNew", emission.IsNew ? 1 : 0),
                        ("uniqueIndex", emission.UniqueIndex));

                    if (traceOffset)
                    {
                        WriteOffsetTrace(tracePath, $"[GarriZo][Facade][OffsetVertical] emit i={i} j={j} floor={sourceFloor} emitted={(emission.Emitted ? 1 : 0)} isNew={(emission.IsNew ? 1 : 0)} unique={emission.UniqueIndex}");
                    }

                    // A result that was not emitted counts as a recoverable failure, like the
                    // earlier checks.
                    if (!emission.Emitted)
                    {
                        FacadePipelineTrace.Log("offset_vertical_emit_failure",
                            ("divisionI", i),
                            ("divisionJ", j),
                            ("floor", sourceFloor),
                            ("reason", "emission_false"),
                            ("signature", signature));
                        ReportRecoverableIssue(GarriZo.Core.Validation.RebuildErrorCode.OperationFailed, "Offset vertical columns: profile/extrusion emission failed.");
                        failures++;
                        continue;
                    }

                    // One success is enough for the issue state to be cleared below.
                    createdAny = true;
                }
            }

            // Error only when inputs existed and every division failed; with zero division curves,
            // or with at least one success, the issue flag is cleared even if other divisions
            // failed.
            if (dependency.DivisionCurves.Count > 0 && !createdAny)
            {
                ReportIssue(GarriZo.Core.Validation.RebuildErrorCode.OperationFailed, "Offset vertical columns: no geometry generated.", $"inputs={dependency.DivisionCurves.Count}, failures={failures}, recoverableCount={RecoverableIssues.Count}, recoverable={BuildRecoverableIssuePreview(6)}");
            }
            else
            {
                SetHasIssue(false);
            }

            if (traceOffset)
            {
                WriteOffsetTrace(tracePath, $"[GarriZo][Facade][OffsetVertical] end createdAny={(createdAny ? 1 : 0)} failures={failures}");
            }
        }

        /// <summary>
        /// Returns the floor centroid moved into the local frame when the floor is known, else the
        /// area centroid of the local edge from GetCurveReferencePoint.
        /// </summary>
        private static Point3d ResolveLocalReferencePoint(
            int sourceFloor,
            Dictionary<int, Point3d> floorCentroidsByFloor,
            Plane placementPlane,
            Curve fallbackCurve)
        {
            if (sourceFloor >= 0 && floorCentroidsByFloor != null
                && floorCentroidsByFloor.TryGetValue(sourceFloor, out var floorCentroidWorld))
            {
                Point3d localCentroid = floorCentroidWorld;
                localCentroid.Transform(Transform.PlaneToPlane(placementPlane, Plane.WorldXY));
                return localCentroid;
            }

            return GetCurveReferencePoint(fallbackCurve);
        }

        /// <summary>
        /// Returns a local-frame copy of the floor's bottom edge, or null for an unknown floor or
        /// invalid outline; without it the containment scores are -1 and the side choice falls to
        /// distance.
        /// </summary>
        private static Curve ResolveLocalFloorOutline(
            int sourceFloor,
            Dictionary<int, Curve> floorOutlinesByFloor,
            Plane placementPlane)
        {
            if (floorOutlinesByFloor == null || sourceFloor < 0)
            {
                return null;
            }

            if (!floorOutlinesByFloor.TryGetValue(sourceFloor, out var floorOutlineWorld) || floorOutlineWorld == null)
            {
                return null;
            }

            var localOutline = floorOutlineWorld.DuplicateCurve();
            if (localOutline == null || !localOutline.IsValid)
            {
                return null;
            }

            localOutline.Transform(Transform.PlaneToPlane(placementPlane, Plane.WorldXY));
            return localOutline;
        }

        /// <summary>
        /// Picks the floor whose centroid Z is nearest the curve's midpoint Z; on equal distance
        /// the entry met first keeps its place. Example: midpoint at Z 3100 with centroids at 0 and
        /// 3000 picks the floor at 3000.
        /// </summary>
        private static int ResolveClosestFloorIndex(Curve sourceCurve, Dictionary<int, Point3d> floorCentroidsByFloor)
        {
            if (sourceCurve == null || floorCentroidsByFloor == null || floorCentroidsByFloor.Count == 0)
            {
                return -1;
            }

            // The mid parameter is used when the length lookup fails.
            if (!sourceCurve.LengthParameter(sourceCurve.GetLength() * 0.5, out double t))
            {
                t = sourceCurve.Domain.Mid;
            }

            double sourceZ = sourceCurve.PointAt(t).Z;
            int bestFloor = -1;
            double bestDelta = double.MaxValue;
            foreach (var kv in floorCentroidsByFloor)
            {
                double delta = Math.Abs(kv.Value.Z - sourceZ);
                if (delta < bestDelta)
                {
                    bestDelta = delta;
                    bestFloor = kv.Key;
                }
            }

            return bestFloor;
        }

        /// <summary>
        /// Maps each bottom edge index to its area centroid; null edges and edges whose area
        /// computation returns null or throws are left out, so keys can have gaps.
        /// </summary>
        private static Dictionary<int, Point3d> BuildFloorCentroidsByFloor(CreateFloorPlateBlockOperation floorPlateOp)
        {
            var result = new Dictionary<int, Point3d>();
            if (floorPlateOp?.AllBottomEdges == null)
            {
                return result;
            }

            for (int floorIndex = 0; floorIndex < floorPlateOp.AllBottomEdges.Count; floorIndex++)
            {
                var edge = floorPlateOp.AllBottomEdges[floorIndex];
                if (edge == null)
                {
                    continue;
                }

                try
                {
                    var centroid = AreaMassProperties.Compute(edge);
                    if (centroid != null)
                    {
                        result[floorIndex] = centroid.Centroid;
                    }
                }
                catch
                {
                    // Ignore bad curves in floor data; caller will fallback safely.
                }
            }

            return result;
        }

        /// <summary>
        /// Uses the same index keys as the centroid map and holds duplicated curves of the valid
        /// bottom edges.
        /// </summary>
        private static Dictionary<int, Curve> BuildFloorOutlinesByFloor(CreateFloorPlateBlockOperation floorPlateOp)
        {
            var result = new Dictionary<int, Curve>();
            if (floorPlateOp?.AllBottomEdges == null)
            {
                return result;
            }

            for (int i = 0; i < floorPlateOp.AllBottomEdges.Count; i++)
            {
                var source = floorPlateOp.AllBottomEdges[i];
                if (source == null)
                {
                    continue;
                }

                var duplicated = source.DuplicateCurve();
                if (duplicated != null && duplicated.IsValid)
                {
                    result[i] = duplicated;
                }
            }

            return result;
        }

        /// <summary>
        /// Scores how far a curve lies outside a floor outline: seven points spread evenly by
        /// length count 0 inside, 1 on the boundary and 2 outside, averaged and rounded half away
        /// from zero. Example: four outside and three inside give 8/7, about 1.14, rounded to 1.
        /// Returns -1 for invalid input or when no sample gets one of those three results.
        /// </summary>
        private static int CurveContainmentScore(Curve curve, Curve floorOutlineLocal, double tolerance)
        {
            if (curve == null || !curve.IsValid || floorOutlineLocal == null || !floorOutlineLocal.IsValid)
            {
                return -1;
            }

            const int sampleCount = 7;
            double total = 0.0;
            int sampled = 0;
            double length = curve.GetLength();
            for (int sampleIndex = 0; sampleIndex < sampleCount; sampleIndex++)
            {
                double normalized = sampleCount == 1 ? 0.5 : (double)sampleIndex / (sampleCount - 1);
                if (!curve.LengthParameter(length * normalized, out var t))
                {
                    // The normalized domain parameter stands in when the length lookup fails.
                    t = curve.Domain.ParameterAt(normalized);
                }
                var sample = curve.PointAt(t);
                // Samples with any other containment result are not counted.
                switch (floorOutlineLocal.Contains(sample, Plane.WorldXY, tolerance))
                {
                    case PointContainment.Outside:
                        total += 2.0;
                        sampled++;
                        continue;
                    case PointContainment.Coincident:
                        total += 1.0;
                        sampled++;
                        continue;
                    case PointContainment.Inside:
                        total += 0.0;
                        sampled++;
                        continue;
                }
            }

            if (sampled == 0)
            {
                return -1;
            }

            // Higher means more outside; SelectOutwardOffsetCurve prefers the higher score.
            return (int)Math.Round(total / sampled, MidpointRounding.AwayFromZero);
        }

        private static bool IsOffsetTraceEnabled()
        {
            // Tracing is on only when GARRIZO_OFFSET_TRACE is exactly "1".
            return string.Equals(Environment.GetEnvironmentVariable("GARRIZO_OFFSET_TRACE"), "1", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Appends one line with a round-trip timestamp; a blank path or message writes nothing and
        /// write errors are swallowed.
        /// </summary>
        private static void WriteOffsetTrace(string path, string message)
        {
            if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(message))
            {
                return;
            }

            try
            {
                ReleaseLog.AppendAllText(path, $"{DateTime.Now:O} {message}{Environment.NewLine}");
            }
            catch
            {
                // Best-effort diagnostics only; do not alter behavior.
            }
        }

        /// <summary>
        /// Returns the plan signed distance from the source midpoint to the candidate midpoint
        /// along the source's left normal, Z crossed with the flattened tangent. Example: source
        /// running along +X with the candidate midpoint 200 further in +Y gives +200; on the other
        /// side -200. Returns 0 on invalid input or a vertical tangent.
        /// </summary>
        private static double ComputeSignedSideOffset(Curve source, Curve candidate)
        {
            if (source == null || candidate == null || !source.IsValid || !candidate.IsValid)
            {
                return 0.0;
            }

            if (!source.LengthParameter(source.GetLength() * 0.5, out var sourceT))
            {
                sourceT = source.Domain.Mid;
            }

            if (!candidate.LengthParameter(candidate.GetLength() * 0.5, out var candidateT))
            {
                candidateT = candidate.Domain.Mid;
            }

            var sourceMid = source.PointAt(sourceT);
            var candidateMid = candidate.PointAt(candidateT);
            var tangent = source.TangentAt(sourceT);
            tangent.Z = 0.0;
            if (!tangent.IsValid || tangent.IsTiny())
            {
                return 0.0;
            }
            tangent.Unitize();

            var normal = Vector3d.CrossProduct(Vector3d.ZAxis, tangent);
            normal.Z = 0.0;
            if (!normal.IsValid || normal.IsTiny())
            {
                return 0.0;
            }
            normal.Unitize();

            var toCandidate = candidateMid - sourceMid;
            toCandidate.Z = 0.0;
            return toCandidate * normal;
        }

        /// <summary>
        /// Returns 1 when turning from one plan direction to the other goes counterclockwise, -1
        /// clockwise, and 0 for degenerate or nearly parallel vectors within SqrtEpsilon. Example:
        /// from +X to +Y the cross product Z is 1, giving 1.
        /// </summary>
        private static int ComputeTurnSign(Vector3d from, Vector3d to)
        {
            // Use XY projection so elevation/roof transitions do not masquerade as plan-turn signs.
            from.Z = 0.0;
            to.Z = 0.0;
            if (!from.IsValid || !to.IsValid || from.IsTiny() || to.IsTiny()) return 0;

            from.Unitize();
            to.Unitize();
            double crossZ = Vector3d.CrossProduct(from, to).Z;
            const double planarTol = Rhino.RhinoMath.SqrtEpsilon;
            if (Math.Abs(crossZ) <= planarTol)
            {
                return 0;
            }

            return (crossZ > 0.0) ? 1 : -1;
        }

        /// <summary>
        /// Builds a plane whose X axis is the flattened tangent and whose Y axis is Z crossed with
        /// it, so its normal is +Z and local geometry keeps world up. A vertical or invalid tangent
        /// falls back to world X. Example: tangent (0,1,5) flattens to (0,1,0) and Y becomes
        /// (-1,0,0).
        /// </summary>
        private static Plane BuildUpAlignedPlacementPlane(Point3d origin, Vector3d tangent)
        {
            var planTangent = tangent;
            planTangent.Z = 0.0;
            if (!planTangent.IsValid || planTangent.IsTiny())
            {
                planTangent = Vector3d.XAxis;
            }
            planTangent.Unitize();

            var yAxis = Vector3d.CrossProduct(Vector3d.ZAxis, planTangent);
            if (!yAxis.IsValid || yAxis.IsTiny())
            {
                yAxis = Vector3d.YAxis;
            }
            yAxis.Unitize();

            return new Plane(origin, planTangent, yAxis);
        }

        // Offsets both sides (-depth and +depth) and picks the outward one.
        private static Curve SelectOutwardOffsetCurve(
            Curve source,
            double depth,
            double tolerance,
            Point3d referencePoint,
            Curve floorOutlineLocal,
            out int chosenSign,
            out int containNeg,
            out int containPos,
            out double distNeg,
            out double distPos)
        {
            // Outputs start at sentinels: -1 for scores and double.MinValue for distances not
            // computed, which the trace shows when the decision came at an earlier step.
            chosenSign = 0;
            containNeg = -1;
            containPos = -1;
            distNeg = double.MinValue;
            distPos = double.MinValue;

            if (source == null || !source.IsValid)
            {
                return null;
            }

            // Both sides are offset in the XY plane with sharp corners; each result set is reduced
            // to one curve oriented like the source.
            var fallbackCandidatesNeg = source.Offset(Plane.WorldXY, -depth, tolerance, CurveOffsetCornerStyle.Sharp);
            var fallbackCandidatesPos = source.Offset(Plane.WorldXY, depth, tolerance, CurveOffsetCornerStyle.Sharp);
            var fallbackNeg = SelectBestOffsetCurve(fallbackCandidatesNeg, source);
            var fallbackPos = SelectBestOffsetCurve(fallbackCandidatesPos, source);
            bool hasNeg = fallbackNeg != null && fallbackNeg.IsValid;
            bool hasPos = fallbackPos != null && fallbackPos.IsValid;

            // When only one side produced a curve it is taken without scoring; when neither did,
            // the result is null with chosenSign 0.
            if (!hasNeg)
            {
                chosenSign = hasPos ? 1 : 0;
                return hasPos ? fallbackPos : null;
            }
            if (!hasPos)
            {
                chosenSign = -1;
                return fallbackNeg;
            }

            // Prefer decision by containment against the local floor outline.
            containNeg = CurveContainmentScore(fallbackNeg, floorOutlineLocal, tolerance);
            containPos = CurveContainmentScore(fallbackPos, floorOutlineLocal, tolerance);
            // The higher containment score wins, meaning the side lying more outside the floor
            // outline. Without an outline both scores are -1 and this step is passed over.
            if (containPos != containNeg)
            {
                chosenSign = containPos > containNeg ? 1 : -1;
                return containPos > containNeg ? fallbackPos : fallbackNeg;
            }

            // Then use axis-free geometric reference distance.
            distNeg = CurveDistanceScore(fallbackNeg, referencePoint);
            distPos = CurveDistanceScore(fallbackPos, referencePoint);
            // The larger squared distance from the reference point wins, so the side farther from
            // the floor centroid is taken; an exact tie picks the negative side.
            chosenSign = distPos > distNeg ? 1 : -1;
            return (distPos > distNeg) ? fallbackPos : fallbackNeg;
        }

        /// <summary>
        /// True when at least one entry is non-null and valid.
        /// </summary>
        private static bool HasCurves(Curve[] curves)
        {
            if (curves == null || curves.Length == 0) return false;
            for (int i = 0; i < curves.Length; i++)
            {
                if (curves[i] != null && curves[i].IsValid)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Reduces offset output to one curve: valid pieces are joined, and the piece whose
        /// endpoints best match the source endpoints, by summed squared distances in either
        /// pairing, is chosen; within 1e-9 the longer piece wins. A copy is returned, reversed when
        /// the crossed pairing matched better.
        /// </summary>
        private static Curve SelectBestOffsetCurve(Curve[] candidates, Curve source)
        {
            if (!HasCurves(candidates) || source == null || !source.IsValid) return null;

            var valid = new List<Curve>();
            for (int i = 0; i < candidates.Length; i++)
            {
                var c = candidates[i];
                if (c == null || !c.IsValid) continue;
                valid.Add(c);
            }

            if (valid.Count == 0) return null;

            // Join any disconnected fragments before scoring them against the source endpoints.
            var joined = Curve.JoinCurves(valid);
            // If joining gives nothing, the unjoined pieces are scored instead.
            var pool = (joined != null && joined.Length > 0) ? joined : valid.ToArray();

            var sourceStart = source.PointAtStart;
            var sourceEnd = source.PointAtEnd;
            Curve best = null;
            bool bestReversed = false;
            double bestScore = double.MaxValue;
            double bestLength = double.MinValue;

            for (int i = 0; i < pool.Length; i++)
            {
                var candidate = pool[i];
                if (candidate == null || !candidate.IsValid) continue;

                var candidateStart = candidate.PointAtStart;
                var candidateEnd = candidate.PointAtEnd;
                double directScore = candidateStart.DistanceToSquared(sourceStart) + candidateEnd.DistanceToSquared(sourceEnd);
                double reverseScore = candidateStart.DistanceToSquared(sourceEnd) + candidateEnd.DistanceToSquared(sourceStart);
                double score = Math.Min(directScore, reverseScore);
                bool reversed = reverseScore < directScore;
                double candidateLength = candidate.GetLength();

                if (score < bestScore - 1e-9 ||
                    (Math.Abs(score - bestScore) <= 1e-9 && candidateLength > bestLength))
                {
                    best = candidate;
                    bestReversed = reversed;
                    bestScore = score;
                    bestLength = candidateLength;
                }
            }

            if (best == null) return null;

            var oriented = best.DuplicateCurve();
            if (oriented != null && bestReversed)
            {
                oriented.Reverse();
            }

            return oriented;
        }

        /// <summary>
        /// Squared distance from the curve's length midpoint to the reference point;
        /// double.MinValue for an invalid curve so it loses any larger-wins comparison.
        /// </summary>
        private static double CurveDistanceScore(Curve curve, Point3d referencePoint)
        {
            if (curve == null || !curve.IsValid) return double.MinValue;
            if (!curve.LengthParameter(curve.GetLength() * 0.5, out var t))
            {
                t = curve.Domain.Mid;
            }
            var sample = curve.PointAt(t);
            return sample.DistanceToSquared(referencePoint);
        }

        /// <summary>
        /// Area centroid of the curve, else its bounding box center, else its start point; null or
        /// invalid input gives the origin.
        /// </summary>
        private static Point3d GetCurveReferencePoint(Curve curve)
        {
            if (curve == null || !curve.IsValid) return Point3d.Origin;

            try
            {
                var centroid = AreaMassProperties.Compute(curve);
                if (centroid != null)
                {
                    return centroid.Centroid;
                }
            }
            catch
            {
                // Fall back to bbox center if area centroid fails for degenerate curve topology.
            }

            var box = curve.GetBoundingBox(true);
            if (!box.IsValid) return curve.PointAtStart;
            return box.Center;
        }

        /// <summary>
        /// Leaves both parameters null; Execute then reports missing inputs.
        /// </summary>
        public OffsetVerticalColumns() { }

        /// <summary>
        /// Creates both parameters with identical numeric arguments and links the operation to its
        /// parent and layer utilities.
        /// </summary>
        public OffsetVerticalColumns(FacadeCompositeOperation parentOperation, LayerUtils layerUtils)
        {
            LayerUtils = layerUtils;
            _width = new DoubleParameter(
                "Width",
                "Width",
                "The width of the columns.",
                this,
                200, 0, 1000);
            _depth = new DoubleParameter(
                "Depth",
                "Depth",
                "The depth of the columns.",
                this,
                200, 0, 1000);
            ParentOperation = parentOperation;
        }

        /// <summary>
        /// Order is width, then depth.
        /// </summary>
        public override List<IUIParameter> GetParameters()
        {
            return new List<IUIParameter>{
                _width,
                _depth
            };
        }

        /// <summary>
        /// Nothing to clear: Execute keeps its working data in locals.
        /// </summary>
        protected override void ResetData()
        {

        }

        /// <summary>
        /// Reports no match for any key.
        /// </summary>
        protected override int CheckUniqueness(object candidateKey, double tolerance) => -1;

    }
}
