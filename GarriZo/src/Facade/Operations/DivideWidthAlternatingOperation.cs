/*
 * Turns each input floor-plate solid into facade panel blocks. The outer boundary of its lowest
 * face is flattened, optionally lifted by the floor plate's thickness, and cut into panels whose
 * widths alternate between two parameter values. Execute runs this per input through
 * DivideAlternating, which places one centred panel on each boundary segment and then scans
 * outward to both ends with AddPanelsToLeft and AddPanelsToRight, both cutting through
 * TryAddSegment. Each piece gets a signature key and goes to the emission pipeline, which builds
 * its extruded brep through a factory. New definitions are recorded in lists that ResetData
 * clears, and an issue is reported only when inputs existed but none yielded a panel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GarriZo.Core.Validation;
using GarriZo.Facade.Operation_Interfaces;
using Rhino.Geometry;

namespace GarriZo.Facade.Operations
{

    /// <summary>
    /// Divide alternating widths
    /// </summary>
    public class DivideWidthAlternatingOperation : PanelDivisionBaseOperation
    {
        #region Parameters

        /// <summary>
        /// Width given to panels tagged odd by DivideAlternating; on inputs at index 0, 2, 4, … the
        /// centred panel of each edge uses this width.
        /// </summary>
        private Parameter_Interfaces.DoubleParameter _width1 { get; set; }
        /// <summary>
        /// Width of the panels alternating with _width1; panels whose length is within 10 mm of it
        /// are tagged "metal", all others "glass".
        /// </summary>
        private Parameter_Interfaces.DoubleParameter _width2 { get; set; }
        /// <summary>
        /// Offset along each edge applied only to the centred panel of inputs at index 0, 2, 4, …;
        /// clamped so the panel's midpoint stays within the edge.
        /// </summary>
        private Parameter_Interfaces.DoubleParameter _shift { get; set; }
        #endregion

        #region Metadata
        public override string Name => "DivideWidthAlternatingOperation";
        public override string Description => "Create glazing panels along floor plate edges using alternating panel widths.";
        /// <summary>
        /// Execute still runs if this dependency resolves to null; plate thickness is then ignored.
        /// </summary>
        public static System.Type[] RequiredDependencies() => new[] { typeof(Operations.CreateFloorPlateBlockOperation) };

        public override System.Collections.Generic.IEnumerable<object> UniquenessKeys
        {
            // No operation-level keys; panel identity comes from the per-curve signature keys
            // built in Execute.
            get { return System.Array.Empty<object>(); }
        }

        #endregion
        #region Constructors

        /// <summary>
        /// Leaves the parameters, LayerUtils and ParentOperation unset; only the other constructor
        /// creates them.
        /// </summary>
        public DivideWidthAlternatingOperation() { }

        public DivideWidthAlternatingOperation(
            Facade.Operation_Interfaces.FacadeCompositeOperation parentOperation,
            LayerUtils layerUtils)
        {
            LayerUtils = layerUtils;
            // A width of 0 is allowed here; DivideAlternating raises it to the geometry tolerance
            // so scanning still advances.
            _width1 = new Parameter_Interfaces.DoubleParameter("Width", "Width", "The desired panel width.", this, defaultValue: 1000, min: 0, max: 5000);
            _width2 = new Parameter_Interfaces.DoubleParameter("Width2", "Width2", "The desired panel width for alternating panels.", this, defaultValue: 500, min: 0, max: 5000);
            _shift = new Parameter_Interfaces.DoubleParameter("Shift", "Shift", "The shift distance of the odd number floor panels along the edge curve.", this, defaultValue: 0, min: -5000, max: 5000);
            // When true, the boundary is not lifted and the panel keeps the full bounding-box
            // height of the input.
            _ignorePlate = new Parameter_Interfaces.BooleanParameter("IgnorePlate", "Ignore Plate Thickness", "If true, the resulting panels span the entire floor-floor height.", this, defaultValue: false);
            ParentOperation = parentOperation;
        }

        public override System.Collections.Generic.List<Parameter_Interfaces.IUIParameter> GetParameters()
        {
            return new List<Parameter_Interfaces.IUIParameter>
            {
                _width1, _width2, _shift, _ignorePlate
            };
        }

        #endregion
        #region Execution

        protected override void ResetData()
        {
            // Empties the lists that Execute appends to for each newly emitted panel, so a rerun
            // starts from nothing.
            _startPlanes.Clear();
            _heights.Clear();
            _isWindow.Clear();
            _blockNames.Clear();
        }


        protected override int CheckUniqueness(object candidateKey, double tolerance)
        {
            // Returns -1 for every candidate, whether or not it deconstructs into the five-part
            // tuple of length, angle, mid-angle, odd flag and height.
            if (candidateKey is not (double len, double angle, double mid, bool oddPanel, double height))
                return -1;


            return -1;
        }

        protected override void Execute(FacadeZone context)
        {
            // May be null; both later uses check before reading PlateThickness.
            var floorPlate = GetDependency<CreateFloorPlateBlockOperation>();
            var emissionService = new FacadeBlockEmissionService(this, context);

            bool anyGood = false;
            // Counts failed inputs and also failed or oversized panels, so it can exceed the input
            // count; it only feeds the final report.
            int failedInputCount = 0;
            double geometryTol = FacadeOperation.GetFacadeGeometryTolerance(0.1);

            // run through floor plates
            for (int i = 0; i < ParentOperation.InputBreps.Count; i++)
            {
                var brep = ParentOperation.InputBreps[i];

                // lowest face of the floor plate
                BrepFace lowestFace = null;
                double minZ = double.MaxValue;
                // Picks the face whose bounding-box centre is lowest; the strict comparison keeps
                // the first face on ties. A brep with no faces leaves lowestFace null.
                foreach (var face in brep.Faces)
                {
                    var faceBB = face.DuplicateFace(true).GetBoundingBox(true);
                    if (faceBB.Center.Z < minZ)
                    {
                        minZ = faceBB.Center.Z;
                        lowestFace = face;
                    }
                }

                if (lowestFace is null)
                {
                    ReportRecoverableIssue(RebuildErrorCode.OperationFailed,
                        "Divide width alternating: no valid face found for extrusion.");
                    failedInputCount++;
                    continue;
                }

                // Only outer loops are used, so holes are ignored; exploding them into segments
                // lets JoinCurves rebuild a single curve.
                var boundaryCurves = lowestFace.Loops
                    .Where(l => l.LoopType == BrepLoopType.Outer)
                    .SelectMany(l => l.To3dCurve().DuplicateSegments())
                    .ToList();
                if (boundaryCurves.Count == 0)
                {
                    ReportRecoverableIssue(RebuildErrorCode.OperationFailed,
                        "Divide width alternating: failed to extract outer loop curves.");
                    failedInputCount++;
                    continue;
                }

                // join all curves
                var joinedCurve = Curve.JoinCurves(boundaryCurves, geometryTol).FirstOrDefault();
                // Only the first joined curve is kept; if the segments join into several pieces,
                // the others are dropped.
                if (joinedCurve is null)
                {
                    ReportRecoverableIssue(RebuildErrorCode.OperationFailed,
                        "Divide width alternating: failed to join curves.");
                    failedInputCount++;
                    continue;
                }

                var plane = new Plane(new Point3d(0, 0, minZ), Vector3d.ZAxis);
                // Flattening onto a horizontal plane at the lowest face's height keeps panel
                // tangents horizontal and the later Z extrusion perpendicular to them.
                joinedCurve = Curve.ProjectToPlane(joinedCurve, plane);
                // Simplification runs on a copy; if the copy or Simplify yields null, the
                // projected curve is used unchanged.
                var simplifiedCurve = joinedCurve.DuplicateCurve()?.Simplify(
                                        CurveSimplifyOptions.All,
                                        geometryTol,
                                        FacadeOperation.GetFacadeAngleToleranceRadians()) ?? joinedCurve;

                var extrusionDirection = Vector3d.ZAxis;
                if (floorPlate is not null && !_ignorePlate.Value)
                {
                    // apply plate thickness to curve height
                    extrusionDirection *= floorPlate.PlateThickness;
                    // extrusionDirection is reused here only as the lift vector; it is reset to
                    // the panel height below.
                    simplifiedCurve.Translate(extrusionDirection);
                }
                var bb = brep.GetBoundingBox(true);
                // Example: a bounding box 3500 high with a 300 plate gives panels 3200 high,
                // starting 300 above the lowest face.
                double panelHeight = bb.Max.Z - bb.Min.Z;
                if (floorPlate is not null && !_ignorePlate.Value)
                {
                    panelHeight -= floorPlate.PlateThickness;
                }
                extrusionDirection = Vector3d.ZAxis;
                extrusionDirection *= panelHeight;
                // Inputs at index 0, 2, 4, … get odd = true and receive the shift; the others
                // start with a _width2 centre panel and no shift.
                bool odd = (i % 2 == 0);
                // Only the curve list is read; each panel's glass or metal tag is recomputed from
                // its length below.
                var segments = DivideAlternating(simplifiedCurve, _width1.Value, _width2.Value, odd, odd ? _shift.Value : 0.0);

                for (int j = 0; j < segments.Item1.Count; j++)
                {
                    var curve = segments.Item1[j];
                    if (curve is null)
                        continue;

                    var pt = curve.PointAtStart;
                    var startTangent = curve.TangentAtStart;
                    var endTangent = curve.TangentAtEnd;
                    // Angle between start and end tangents, zero for a straight panel; with the
                    // mid-point angle it keeps curved and straight panels of equal length apart in
                    // the key.
                    var angleRadians = Vector3d.VectorAngle(startTangent, endTangent,
                        new Plane(pt, startTangent, Vector3d.CrossProduct(startTangent, Vector3d.ZAxis)));

                    curve.LengthParameter(curve.GetLength() * 0.5, out double norm);
                    var middleTangent = curve.TangentAt(norm);
                    var curveMiddleAngle = Vector3d.VectorAngle(startTangent, middleTangent);
                    var panelLen = curve.GetLength();
                    double expectedWidth = Math.Max(_width1.Value, _width2.Value);
                    // Any width qualifies as expected, since panels alternate between both.
                    if (IsClearlyOversizedPanelCurve(curve, expectedWidth, out double measuredWidth, 3))
                    {
                        ReportRecoverableIssue(RebuildErrorCode.OperationFailed,
                            "Divide width alternating: skipped clearly oversized panel curve.",
                            $"expectedWidth={expectedWidth:F2}, measuredWidth={measuredWidth:F2}");
                        failedInputCount++;
                        // An oversized panel is still emitted unless it exceeds this limit; e.g.
                        // expected 1000 mm gives max(20000, 6000) = 20000 mm.
                        double skipLimit = Math.Max(expectedWidth * 20,
                            expectedWidth + DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits(5000));
                        if (measuredWidth > skipLimit)
                            continue;
                    }

                    // Local frame: X along the panel's start tangent, Y vertical, so the extrusion
                    // is built in the panel's own coordinates.
                    var basePlane = new Plane(pt, startTangent, Vector3d.ZAxis);
                    // True unless the length is within 10 mm of _width2; a clipped end panel of
                    // another length therefore becomes "glass".
                    bool oddPanel = !(Math.Abs(panelLen - _width2.Value) < DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits(10));
                    string signature = BaseOperation.BuildPanelSegmentShapeSignature(curve, basePlane, geometryTol);
                    // Panels with equal length, angles, height, widths and shape signature share a
                    // key, so identical panels map to one definition.
                    string key = FacadeSignatureService.BuildKey(Name, new[]
                    {
                        new FacadeSignatureParam("len", panelLen),
                        new FacadeSignatureParam("ang", angleRadians),
                        new FacadeSignatureParam("mid", curveMiddleAngle),
                        new FacadeSignatureParam("h", panelHeight),
                        new FacadeSignatureParam("w1", _width1.Value),
                        new FacadeSignatureParam("w2", _width2.Value),
                        new FacadeSignatureParam("shape", signature)
                    });

                    // The factory builds the extrusion only when needed and returns null if the
                    // local brep cannot be made; geometry is grouped per input as panel_floor_i.
                    var emission = FacadeEmissionPipeline.EmitRawDefinitionInstance(
                        emissionService,
                        key,
                        basePlane,
                        () =>
                        {
                            if (!FacadeGeometryContract.TryCreateExtrusionBrepLocal(curve, extrusionDirection, basePlane, out var localCanonicalBrep))
                                return null;

                            return new FacadeDefinitionPayload
                            {
                                LocalCanonicalBreps = new List<Brep> { localCanonicalBrep },
                                DisplayTags = (!oddPanel ? new List<string> { "metal" } : new List<string> { "glass" })
                            };
                        },
                        $"panel_floor_{i}",
                        true);

                    if (!emission.Emitted)
                    {
                        ReportRecoverableIssue(RebuildErrorCode.OperationFailed,
                            "Divide width alternating: panel emission failed.");
                        failedInputCount++;
                        continue;
                    }

                    // Data is recorded once per new definition, always with WorldXY as the start
                    // plane; reused definitions still count as success.
                    if (emission.IsNew)
                    {
                        _startPlanes.Add(Plane.WorldXY);
                        _heights.Add(panelHeight);
                        _isWindow.Add(oddPanel);
                    }
                    anyGood = true;
                }
            }

            // Reached with no panels from a non-empty input list; the report includes up to six
            // recoverable messages.
            if (ParentOperation?.InputBreps?.Count > 0 && !anyGood)
            {
                ReportIssue(RebuildErrorCode.OperationFailed,
                    "Divide width alternating: no geometry generated.",
                    $"inputs={ParentOperation.InputBreps.Count}, failures={failedInputCount}, recoverableCount={RecoverableIssues.Count}, recoverable={BuildRecoverableIssuePreview(6)}");
                return;
            }

            // Clears the issue flag even when some inputs or panels failed, as long as at least
            // one panel was emitted.
            SetHasIssue(false);
        }

        /// <summary>
        /// Divide input segments into alternating panels f and g
        /// Step1: divide floor plate side curves into panel f and g
        /// Step2: create a panel at the middle of each segment
        /// Step3: use alternating panel widths to divide the rest of the segment curves into more panels
        /// </summary>
        /// <param name="curve">Input float plate edge curve</param>
        /// <param name="lengthA">Width of panel f</param>
        /// <param name="lengthB">Width of panel g</param>
        /// <param name="odd">Current panel isn't the same as the starting curve (start with g panel if true)</param>
        public static Tuple<List<Curve>, List<bool>> DivideAlternating(Curve curve, double lengthA, double lengthB, bool odd)
            => DivideAlternating(curve, lengthA, lengthB, odd, 0.0);

        /// <summary>
        /// Output lists run in parallel: panelCurves[k] has tag oddTags[k]. Per segment they hold
        /// the centre panel, then left panels outward, then right panels outward, so they are not
        /// in curve order.
        /// </summary>
        private static Tuple<List<Curve>, List<bool>> DivideAlternating(Curve curve, double lengthA, double lengthB, bool odd, double shift)
        {
            var panelCurves = new List<Curve>();
            var oddTags = new List<bool>();

            if (curve is null)
                return Tuple.Create(panelCurves, oddTags);

            // exploded segments of edge curve
            var explodedSegments = curve.DuplicateSegments();
            // A curve with no segments is treated as a single segment.
            if (explodedSegments == null || explodedSegments.Length == 0)
                explodedSegments = new[] { curve.DuplicateCurve() };

            double geometryTol = FacadeOperation.GetFacadeGeometryTolerance(0.05);

            // in case specified panel widths are smaller than document unit limit
            var safeLengthA = Math.Max(lengthA, geometryTol);
            // Without these floors a zero or tiny width would keep the left and right scans from
            // moving past the tolerance.
            var safeLengthB = Math.Max(lengthB, geometryTol);

            foreach (var seg in explodedSegments)
            {
                if (seg is null)
                    continue;

                double segLen = seg.GetLength();
                // Segments no longer than the tolerance produce no panels and are not scanned.
                if (segLen <= geometryTol)
                    continue;

                // The neighbours of the centre panel start with the opposite tag, so tags
                // alternate outward from the middle.
                AddCenterPanel(seg, segLen, odd, safeLengthA, safeLengthB, geometryTol, panelCurves, oddTags, shift, out var startS, out var endS);
                AddPanelsToLeft(seg, segLen, !odd, safeLengthA, safeLengthB, geometryTol, panelCurves, oddTags, startS);
                AddPanelsToRight(seg, segLen, !odd, safeLengthA, safeLengthB, geometryTol, panelCurves, oddTags, endS);
            }

            return Tuple.Create(panelCurves, oddTags);
        }

        /// <summary>
        /// Places one panel of width lengthA (odd) or lengthB around the segment's midpoint plus
        /// shift. Example: segLen 5000, width 1000, shift 0 gives 2000–3000; shift 3000 clamps mid
        /// to 5000, giving a half panel 4500–5000.
        /// </summary>
        private static void AddCenterPanel(
            Curve seg,
            double segLen,
            bool odd,
            double oddLength,
            double evenLength,
            double tol,
            List<Curve> panelCurves,
            List<bool> oddTags,
            double shift,
            out double startS,
            out double endS)
        {
            double len = odd ? oddLength : evenLength;
            // Clamping mid to the segment keeps startS and endS within 0..segLen even for large
            // shifts.
            double mid = Math.Min(segLen, Math.Max(0.0, 0.5 * segLen + shift));
            startS = Math.Max(0.0, mid - 0.5 * len);
            endS = Math.Min(segLen, mid + 0.5 * len);
            // startS and endS are returned even if no panel is added, so the outward scans still
            // start from them.
            if (seg.LengthParameter(startS, out double t0) &&
                seg.LengthParameter(endS, out double t1) &&
                (t1 - t0 > tol))
            {
                var trimmed = seg.Trim(new Interval(t0, t1));
                if (trimmed is not null && trimmed.IsValid && trimmed.GetLength() > tol)
                {
                    panelCurves.Add(trimmed);
                    oddTags.Add(odd);
                }
            }
        }
        /// <summary>
        /// Fills from startS back to the segment start, alternating widths. Example: startS 2000,
        /// widths 1000/500, first even gives 1500–2000, 500–1500, 0–500. The last panel is clipped
        /// at 0 and may be shorter.
        /// </summary>
        private static void AddPanelsToLeft(
            Curve seg,
            double segLen,
            bool nextIsOdd,
            double oddLength,
            double evenLength,
            double tol,
            List<Curve> panelCurves,
            List<bool> oddTags,
            double startS)
        {
            double relScanS = startS;
            while (relScanS > tol)
            {
                double len = nextIsOdd ? oddLength : evenLength;
                // Clamping at 0 makes the final step land exactly on the start, so the loop
                // condition ends the scan.
                double a = Math.Max(0.0, relScanS - len);
                double b = relScanS;

                if (!TryAddSegment(seg, a, b, tol, panelCurves, oddTags, nextIsOdd))
                    break;

                relScanS = a;
                nextIsOdd = !nextIsOdd;
            }
        }

        /// <summary>
        /// Mirror of AddPanelsToLeft toward the segment end. Example: endS 3000 of 5000, first even
        /// gives 3000–3500, 3500–4500, 4500–5000, the last clipped at segLen.
        /// </summary>
        private static void AddPanelsToRight(
            Curve seg,
            double segLen,
            bool nextIsOdd,
            double oddLength,
            double evenLength,
            double tol,
            List<Curve> panelCurves,
            List<bool> oddTags,
            double endS)
        {
            double relScanS = endS;
            while (relScanS < segLen - tol)
            {
                double len = nextIsOdd ? oddLength : evenLength;
                double aScan = relScanS;
                double bScan = Math.Min(segLen, relScanS + len);

                if (!TryAddSegment(seg, aScan, bScan, tol, panelCurves, oddTags, nextIsOdd))
                    break;

                relScanS = bScan;
                nextIsOdd = !nextIsOdd;
            }
        }

        /// <summary>
        /// Returns false only when a length cannot be mapped to a parameter or the parameter span
        /// is within tolerance, which stops the scan. A failed or too-short trim returns true, so
        /// that panel is skipped but scanning continues.
        /// </summary>
        private static bool TryAddSegment(
            Curve seg,
            double aS,
            double bS,
            double tol,
            List<Curve> panelCurves,
            List<bool> oddTags,
            bool isOdd)
        {
            if (!seg.LengthParameter(aS, out double t0) ||
                !seg.LengthParameter(bS, out double t1) ||
                (t1 - t0 <= tol))
                return false;

            var trimmed = seg.Trim(new Interval(t0, t1));
            // Curve and tag are added together so both output lists stay the same length.
            if (trimmed is not null && trimmed.IsValid && trimmed.GetLength() > tol)
            {
                panelCurves.Add(trimmed);
                oddTags.Add(isOdd);
            }
            return true;
        }
        #endregion
    }
}
