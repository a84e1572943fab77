/*
 * Turns each input floor volume into a ring of extruded facade panels whose widths and offset
 * change from floor to floor. Execute takes each brep's lowest face and flattens its outer
 * boundary into one horizontal curve. If a plate is present it lifts that curve by the plate
 * thickness from the CreateFloorPlateBlockOperation dependency, then extrudes panels by the brep's
 * height less that thickness. MapToRangeByProximity blends each A/B parameter pair by floor index,
 * and DivideAlternating cuts every edge into panels that alternate between width 1 and width 2,
 * walking outward from the edge centre. Each panel is keyed by its measured shape and the floor
 * settings, then emitted as a block instance, and each new definition is recorded in the lists
 * that ResetData clears.
 */
namespace GarriZo.Facade.Operations
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using GarriZo.Core.Validation;
    using GarriZo.Facade.Operation_Interfaces;
    using GarriZo.Parameter_Interfaces;
    using Rhino.Geometry;

    /// <summary>
    /// The position of each brep in ParentOperation.InputBreps is treated as its floor number; that
    /// index drives both the A-to-B blending and the even/odd stagger.
    /// </summary>
    public class DivideWidthDynamicOperation : PanelDivisionBaseOperation
    {
        /// <summary>
        /// Width 1 and width 2 are the two sizes panels alternate between; the A and B variants are
        /// the ends MapToRangeByProximity blends, with B reached on floors that are multiples of
        /// the period and A at the midpoint between them.
        /// </summary>
        private DoubleParameter _width1A { get; set; }
        private DoubleParameter _width2A { get; set; }
        private DoubleParameter _width1B { get; set; }
        private DoubleParameter _width2B { get; set; }

        /// <summary>
        /// Shift A and B are blended the same way and slide each edge's centre panel, and with it
        /// every joint, along the edge; the alternating shift is added only on even floors.
        /// </summary>
        private DoubleParameter _shiftA { get; set; }
        private DoubleParameter _shiftB { get; set; }
        private DoubleParameter _alternatingShift { get; set; }
        /// <summary>
        /// Its value plus one is the period in floors, so the minimum of 1 gives a period of 2 and
        /// plain A/B alternation from floor to floor.
        /// </summary>
        private IntegerParameter _patternFrequency { get; set; }

        /// <summary>
        /// This name is the first input to every block definition key built in Execute, so changing
        /// it changes every key.
        /// </summary>
        public override string Name => "DivideWidthDynamicOperation";

        public override string Description =>
            "Create glazing panels along floor plate edges using a dynamic multi-width pattern.";

        /// <summary>
        /// Hides the base method with new; the floor plate operation listed here is the one Execute
        /// fetches for its PlateThickness.
        /// </summary>
        public static new Type[] RequiredDependencies()
        {
            return new Type[1] { typeof(CreateFloorPlateBlockOperation) };
        }

        public override IEnumerable<object> UniquenessKeys => Array.Empty<object>();

        public DivideWidthDynamicOperation()
        {
        }

        /// <summary>
        /// Creates the nine parameters with this operation as owner and stores the parent whose
        /// InputBreps Execute reads.
        /// </summary>
        public DivideWidthDynamicOperation(FacadeCompositeOperation parentOperation, LayerUtils layerUtils)
        {
            LayerUtils = layerUtils;

            _width1A = new DoubleParameter(
                "Width 1A",
                "Width 1A",
                "The desired panel width.",
                this,
                defaultValue: 1000.0,
                min: 0.0,
                max: 5000.0);

            _width1B = new DoubleParameter(
                "Width 1B",
                "Width 1B",
                "The desired panel width.",
                this,
                defaultValue: 1000.0,
                min: 0.0,
                max: 5000.0);

            _width2A = new DoubleParameter(
                "Width 2A",
                "Width 2A",
                "The desired panel width.",
                this,
                defaultValue: 500.0,
                min: 0.0,
                max: 5000.0);

            _width2B = new DoubleParameter(
                "Width 2B",
                "Width 2B",
                "The desired panel width.",
                this,
                defaultValue: 500.0,
                min: 0.0,
                max: 5000.0);

            _shiftA = new DoubleParameter(
                "Shift A",
                "Shift A",
                "The first shift distance.",
                this,
                defaultValue: 0.0,
                min: -5000.0,
                max: 5000.0);

            _shiftB = new DoubleParameter(
                "Shift B",
                "Shift B",
                "The second shift distance.",
                this,
                defaultValue: 0.0,
                min: -5000.0,
                max: 5000.0);

            _alternatingShift = new DoubleParameter(
                "Alt Shift",
                "Alt Shift",
                "The alternating floor shift distance.",
                this,
                defaultValue: 0.0,
                min: -5000.0,
                max: 5000.0);

            _patternFrequency = new IntegerParameter(
                "PatternFrequency",
                "Pattern Frequency",
                "The floor frequency of the dynamic pattern.",
                this,
                5, 1, 20, false);

            _ignorePlate = new BooleanParameter(
                "IgnorePlate",
                "Ignore Plate Thickness",
                "If true, the resulting panels span the entire floor-floor height.",
                this,
                false);

            ParentOperation = parentOperation;
        }

        /// <summary>
        /// Returns the same nine parameters the constructor created, with the widths grouped A then
        /// B rather than in construction order.
        /// </summary>
        public override List<IUIParameter> GetParameters()
        {
            return new List<IUIParameter>
            {
                _width1A,
                _width1B,
                _width2A,
                _width2B,
                _shiftA,
                _shiftB,
                _alternatingShift,
                _patternFrequency,
                _ignorePlate
            };
        }

        /// <summary>
        /// Empties the four per-definition lists that Execute appends to when a definition is new.
        /// </summary>
        protected override void ResetData()
        {
            _startPlanes.Clear();
            _heights.Clear();
            _isWindow.Clear();
            _blockNames.Clear();
        }

        protected override int CheckUniqueness(object candidateKey, double tolerance)
        {
            if (candidateKey is not ValueTuple<double, double, double, bool, double>)
            {
                return -1;
            }

            return -1;
        }

        /// <summary>
        /// Every failure, per brep or per panel, reports a recoverable issue, increments
        /// failedInputs and moves on, so one bad floor or panel does not stop the rest.
        /// </summary>
        protected override void Execute(FacadeZone context)
        {
            var floorPlateOp = GetDependency<CreateFloorPlateBlockOperation>();
            var blockEmissionService = new FacadeBlockEmissionService(this, context);
            bool hasGeometry = false;
            var failedInputs = 0;
            // This one tolerance is used for joining, simplifying and the panel shape signature
            // below.
            double facadeTol = FacadeOperation.GetFacadeGeometryTolerance(0.1, 1.0);

            for (int i = 0; i < ParentOperation.InputBreps.Count; i++)
            {
                var brep = ParentOperation.InputBreps[i];
                BrepFace bottomFace = null;
                double minZ = double.MaxValue;

                // The bottom face is the face whose own bounding box has the lowest centre Z; minZ
                // keeps that centre height as the level the outline is flattened to, and a brep
                // with no faces leaves bottomFace null.
                foreach (var face in brep.Faces)
                {
                    var bbox = face.DuplicateFace(true).GetBoundingBox(true);
                    if (bbox.Center.Z < minZ)
                    {
                        minZ = bbox.Center.Z;
                        bottomFace = face;
                    }
                }

                if (bottomFace == null)
                {
                    ReportRecoverableIssue(
                        RebuildErrorCode.OperationFailed,
                        "Divide width dynamic: no valid face found for extrusion.",
                        "");
                    failedInputs++;
                    continue;
                }

                // Only outer loops are used, so holes in the floor outline get no panels; the loop
                // curves are broken into segments here and rejoined below.
                var curves = bottomFace.Loops
                    .Where(l => l.LoopType == BrepLoopType.Outer)
                    .SelectMany(l => l.To3dCurve().DuplicateSegments())
                    .ToList();

                if (curves.Count == 0)
                {
                    ReportRecoverableIssue(
                        RebuildErrorCode.OperationFailed,
                        "Divide width dynamic: failed to extract outer loop curves.",
                        "");
                    failedInputs++;
                    continue;
                }

                // If the segments join into several separate curves, only the first is kept and
                // the others get no panels.
                var curve = Curve.JoinCurves(curves, facadeTol).FirstOrDefault();

                if (curve == null)
                {
                    ReportRecoverableIssue(
                        RebuildErrorCode.OperationFailed,
                        "Divide width dynamic: failed to join curves.",
                        "");
                    failedInputs++;
                    continue;
                }

                // Flattening onto the horizontal plane at minZ keeps the outline perpendicular to
                // the world-Z extrusion applied to every panel.
                var plane = new Plane(new Point3d(0, 0, minZ), Vector3d.ZAxis);
                curve = Curve.ProjectToPlane(curve, plane);

                // Simplify works on a copy and returns null when it cannot simplify; the
                // unsimplified copy is then used as is.
                var curveForPanels = curve.DuplicateCurve();
                var cleaned = curveForPanels.Simplify(
                    CurveSimplifyOptions.All,
                    facadeTol,
                    FacadeOperation.GetFacadeAngleToleranceRadians());

                if (cleaned != null)
                {
                    curveForPanels = cleaned;
                }

                var direction = Vector3d.ZAxis;

                // When a plate exists and is not ignored, the outline is lifted by the plate
                // thickness and the height is cut by the same amount, so for a flat-bottomed
                // 3500-high brep with a 300 plate the panels start 300 up and are 3200 high.
                if (floorPlateOp is not null && !_ignorePlate.Value)
                {
                    direction *= floorPlateOp.PlateThickness;
                    curveForPanels.Translate(direction);
                }

                var bbox3d = brep.GetBoundingBox(true);
                var zSpan = bbox3d.Max.Z - bbox3d.Min.Z;

                if (floorPlateOp is not null && !_ignorePlate.Value)
                {
                    zSpan -= floorPlateOp.PlateThickness;
                }

                // direction held the lift vector above; from here it is the full extrusion vector
                // shared by every panel on this floor, including inside the emission lambda.
                direction = Vector3d.ZAxis;
                direction *= zSpan;

                // With the default of 5 the period is 6, so floors 0, 6 and 12 take the B values,
                // floor 3 takes the A values, and floors in between are interpolated.
                var patternFrequency = _patternFrequency.Value + 1;

                var width1 = MapToRangeByProximity(
                    i,
                    patternFrequency,
                    minValue: _width1A.Value,
                    maxValue: _width1B.Value);

                var width2 = MapToRangeByProximity(
                    i,
                    patternFrequency,
                    minValue: _width2A.Value,
                    maxValue: _width2B.Value);

                var shift = MapToRangeByProximity(
                    i,
                    patternFrequency,
                    minValue: _shiftA.Value,
                    maxValue: _shiftB.Value);

                // Even-numbered floors start their pattern with width 1 and odd-numbered floors
                // with width 2, which staggers the joints between floors. They also get the
                // alternating shift on top of the interpolated shift.
                bool alternating = i % 2 == 0;
                if (alternating)
                {
                    shift += _alternatingShift.Value;
                }

                // On even floors the centre panel of each edge uses width1 and is flagged true; on
                // odd floors it uses width2 and is flagged false, so flags also alternate between
                // floors.
                var split = DivideAlternating(
                    curveForPanels,
                    width1,
                    width2,
                    odd: alternating,
                    shift: shift);

                // Curves and flags share an index, so each panel's flag is read from the same
                // position as its curve.
                for (int j = 0; j < split.Item1.Count; j++)
                {
                    var c = split.Item1[j];
                    var isOdd = split.Item2[j];

                    if (c == null)
                    {
                        continue;
                    }

                    var start = c.PointAtStart;
                    var tan = c.TangentAtStart;
                    var tanEnd = c.TangentAtEnd;

                    // angle is the turn from the start tangent to the end tangent, measured in a
                    // plane built on the start tangent, and angle2 is the unsigned turn up to the
                    // midpoint; both are zero for a straight panel, and together with length they
                    // separate straight pieces from bent ones in the key.
                    var angle = Vector3d.VectorAngle(
                        tan,
                        tanEnd,
                        new Plane(start, tan, Vector3d.CrossProduct(tan, Vector3d.ZAxis)));

                    c.LengthParameter(c.GetLength() * 0.5, out double mid);
                    Vector3d tanMid = c.TangentAt(mid);

                    var angle2 = Vector3d.VectorAngle(tan, tanMid);
                    var length = c.GetLength();

                    // The larger width is the expected size, so a width-1 panel is never judged
                    // against the smaller width 2.
                    var expectedWidth = Math.Max(width1, width2);
                    if (IsClearlyOversizedPanelCurve(
                            c,
                            expectedWidth,
                            out var measuredWidth,
                            3.0))
                    {
                        ReportRecoverableIssue(
                            RebuildErrorCode.OperationFailed,
                            "Divide width dynamic: skipped clearly oversized panel curve.",
                            $"expectedWidth={expectedWidth:F2}, measuredWidth={measuredWidth:F2}");
                        failedInputs++;

                        // A flagged panel is still emitted unless it exceeds the larger of twenty
                        // times the expected width and the expected width plus 5000 mm in document
                        // units; with expected 1000 in a millimetre document the allowance is
                        // max(20000, 6000) = 20000, so a 10000 panel is reported but kept.
                        var oversizedAllowance = Math.Max(
                            expectedWidth * 20.0,
                            expectedWidth + DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits(5000.0));
                        if (measuredWidth > oversizedAllowance)
                        {
                            continue;
                        }
                    }

                    var basePlane = new Plane(start, tan, Vector3d.ZAxis);
                    var oddPanel = isOdd;
                    // The floor index is not in the key, so panels on different floors give the
                    // same key whenever shape, height, widths and shift all match.
                    var shapeSignature = BuildPanelSegmentShapeSignature(c, basePlane, facadeTol);
                    var definitionKey = FacadeSignatureService.BuildKey(Name, new[]
                    {
                        new FacadeSignatureParam("len", length),
                        new FacadeSignatureParam("ang", angle),
                        new FacadeSignatureParam("mid", angle2),
                        new FacadeSignatureParam("h", zSpan),
                        new FacadeSignatureParam("w1", width1),
                        new FacadeSignatureParam("w2", width2),
                        new FacadeSignatureParam("shift", shift),
                        new FacadeSignatureParam("shape", shapeSignature)
                    });

                    // The factory builds the extrusion in basePlane's local frame and returns null
                    // when extrusion fails; the panel's odd flag picks the glass or metal display
                    // tag.
                    var emitted = FacadeEmissionPipeline.EmitRawDefinitionInstance(
                        blockEmissionService,
                        definitionKey,
                        basePlane,
                        () =>
                        {
                            if (!FacadeGeometryContract.TryCreateExtrusionBrepLocal(c, direction, basePlane, out var panelBrep))
                            {
                                return null;
                            }

                            return new FacadeDefinitionPayload
                            {
                                LocalCanonicalBreps = new List<Brep> { panelBrep },
                                DisplayTags = oddPanel ? new List<string> { "glass" } : new List<string> { "metal" }
                            };
                        },
                        $"panel_floor_{i}",
                        true);

                    if (!emitted.Emitted)
                    {
                        ReportRecoverableIssue(
                            RebuildErrorCode.OperationFailed,
                            "Divide width dynamic: panel emission failed.",
                            "");
                        failedInputs++;
                        continue;
                    }

                    // The lists grow only when a definition is new, giving one entry per
                    // definition rather than one per placed panel.
                    if (emitted.IsNew)
                    {
                        _startPlanes.Add(Plane.WorldXY);
                        _heights.Add(zSpan);
                        _isWindow.Add(oddPanel);
                    }

                    hasGeometry = true;
                }
            }

            // Only a run with inputs and not one emitted panel ends in a hard issue carrying the
            // failure count; with no inputs, or any panel emitted, the issue flag is cleared even
            // if some panels failed.
            if (ParentOperation?.InputBreps?.Count > 0 && !hasGeometry)
            {
                ReportIssue(
                    RebuildErrorCode.OperationFailed,
                    "Divide width dynamic: no geometry generated.",
                    $"inputs={ParentOperation.InputBreps.Count}, failures={failedInputs}, recoverableCount={RecoverableIssues.Count}, recoverable={BuildRecoverableIssuePreview(6)}");
                return;
            }

            SetHasIssue(false);
        }

        /// <summary>
        /// Cuts every segment of the curve into panels. Each segment gets a centred panel, then
        /// panels alternate outward toward both ends. The panel at each end is cut short by the
        /// segment end. For example, take a 3000-long segment with a = 1000, b = 500 and odd =
        /// true. The centre panel is a at 1000–2000. Toward the start come b at 500–1000 and a at
        /// 0–500, and toward the end come b at 2000–2500 and a at 2500–3000. The panel curves and
        /// their flags are returned in the same order, matched by index. A shift moves the centre
        /// panel, and so every joint, along each segment.
        /// </summary>
        public static Tuple<List<Curve>, List<bool>> DivideAlternating(
            Curve curve,
            double lengthA,
            double lengthB,
            bool odd,
            double shift = 0.0)
        {
            var panels = new List<Curve>();
            var isOdd = new List<bool>();

            if (curve == null)
            {
                return Tuple.Create(panels, isOdd);
            }

            // A curve that yields no segments is treated as one segment.
            var segments = curve.DuplicateSegments();
            if (segments == null || segments.Length == 0)
            {
                segments = new[] { curve.DuplicateCurve() };
            }

            // tol is the smallest width allowed, the cut-off below which segments are skipped, and
            // the minimum span a trimmed piece must exceed to be kept.
            var tol = FacadeOperation.GetFacadeGeometryTolerance(0.05, 1.0);
            var a = Math.Max(lengthA, tol);
            var b = Math.Max(lengthB, tol);

            foreach (var segment in segments)
            {
                if (segment == null)
                {
                    continue;
                }

                var segLength = segment.GetLength();
                if (segLength <= tol)
                {
                    continue;
                }

                var pattern = odd ? a : b;
                // Clamping keeps the centre inside the segment: shift 2000 on a 3000 segment with
                // pattern 1000 gives fMid 3000, a centre panel from 2500 to 3000, and no panels
                // beyond it toward that end.
                var fMid = Clamp(0.5 * segLength + shift, 0.0, segLength);
                var start = Math.Max(0.0, fMid - 0.5 * pattern);
                var end = Math.Min(segLength, fMid + 0.5 * pattern);

                // Lengths are turned into curve parameters before trimming; if either conversion
                // fails or the span is not above tol, no centre panel is added, but both walks
                // still start from start and end.
                if (segment.LengthParameter(start, out var t0)
                    && segment.LengthParameter(end, out var t1)
                    && (t1 - t0) > tol)
                {
                    var midCrv = segment.Trim(new Interval(t0, t1));
                    if (midCrv != null && midCrv.IsValid && midCrv.GetLength() > tol)
                    {
                        panels.Add(midCrv);
                        isOdd.Add(odd);
                    }
                }

                // Walks from the centre panel's start toward the segment start, flipping the flag
                // at each step, and the final piece is cut off at 0; a failed conversion or a span
                // not above tol ends the walk early.
                var sRight = start;
                var oddRight = !odd;
                while (sRight > tol)
                {
                    var w = oddRight ? a : b;
                    var lEnd = sRight;
                    var lStart = Math.Max(0.0, sRight - w);
                    if (!segment.LengthParameter(lStart, out var erStart)
                        || !segment.LengthParameter(lEnd, out var erEnd)
                        || (erEnd - erStart) <= tol)
                    {
                        break;
                    }

                    var leftCrv = segment.Trim(new Interval(erStart, erEnd));
                    if (leftCrv != null && leftCrv.IsValid && leftCrv.GetLength() > tol)
                    {
                        panels.Add(leftCrv);
                        isOdd.Add(oddRight);
                    }

                    sRight = lStart;
                    oddRight = !oddRight;
                }

                // The mirror walk runs from the centre panel's end toward the segment end, cut off
                // at segLength; its pieces come after the whole start-side walk, so each segment's
                // order is centre, then start side outward, then end side outward.
                var sLeft = end;
                var oddLeft = !odd;
                while (sLeft < segLength - tol)
                {
                    var w = oddLeft ? a : b;
                    var rStart = sLeft;
                    var rEnd = Math.Min(segLength, sLeft + w);
                    if (!segment.LengthParameter(rStart, out var erStart)
                        || !segment.LengthParameter(rEnd, out var erEnd)
                        || (erEnd - erStart) <= tol)
                    {
                        break;
                    }

                    var rightCrv = segment.Trim(new Interval(erStart, erEnd));
                    if (rightCrv != null && rightCrv.IsValid && rightCrv.GetLength() > tol)
                    {
                        panels.Add(rightCrv);
                        isOdd.Add(oddLeft);
                    }

                    sLeft = rEnd;
                    oddLeft = !oddLeft;
                }
            }

            return Tuple.Create(panels, isOdd);
        }

        /// <summary>
        /// Returns maxValue when n is a multiple of m and slides linearly to minValue at the
        /// midpoint of each period, using the cyclic distance of n from the nearest multiple; with
        /// m = 6, n = 0 gives t 1, n = 1 gives t 2/3, n = 3 gives t 0, and n = 5 gives t 2/3 again.
        /// </summary>
        public static double MapToRangeByProximity(
            int n,
            int m,
            double minValue,
            double maxValue)
        {
            // Zero would make n % m divide by zero, so it is rejected up front.
            if (m == 0)
            {
                throw new ArgumentException("m cannot be zero.");
            }

            int remainder = n % m;
            int distanceFromZero = Math.Min(remainder, m - remainder);

            double t = 1.0 - (distanceFromZero / (m / 2.0));
            // A negative n leaves a negative remainder in C#, which pushes t above 1; the clamp
            // caps it at 1.
            t = Clamp(t, 0.0, 1.0);

            return minValue + t * (maxValue - minValue);
        }

        /// <summary>
        /// Keeps DivideAlternating's centre inside a segment and holds t between 0 and 1 in
        /// MapToRangeByProximity.
        /// </summary>
        public static double Clamp(double value, double min, double max)
        {
            if (value < min) return min;
            if (value > max) return max;
            return value;
        }
    }
}
