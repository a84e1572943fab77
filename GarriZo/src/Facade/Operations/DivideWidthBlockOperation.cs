/*
 * Turns each input solid from the parent operation into glazing panels of roughly fixed width,
 * emitted as block instances. For each input, TryBuildBottomEdge finds a horizontal outline at the
 * solid's lowest level, makes closed outlines clockwise, lifts it by the floor plate thickness
 * unless plate thickness is ignored, and derives the panel height. BuildPanelCurves then splits
 * every outline segment into bays, and TryEmitPanelCurve extrudes each bay under a quantized
 * signature key so that matching panels can share one definition. Along the way Execute groups
 * inputs into floors by level, fills diagnostic counters and topology snapshots, and writes
 * optional trace files. The profile summary it stores is handed out once through
 * ConsumeProfileDetail.
 */
using System.Globalization;
using GarriZo.Facade;
using GarriZo.Facade.Operation_Interfaces;
using GarriZo.Facade.Telemetry;
using GarriZo.Parameter_Interfaces;
using Rhino;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace GarriZo.Facade.Operations
{
    /// <summary>
    /// Needs a CreateFloorPlateBlockOperation dependency for the plate thickness; without it,
    /// panels start at the outline level and span the full height of the solid.
    /// </summary>
    public class DivideWidthBlockOperation : PanelDivisionBaseOperation, IFacadeProfileDetailProvider
    {
        /// <summary>
        /// Profile summary built at the end of Execute; it stays set until ConsumeProfileDetail
        /// reads and clears it.
        /// </summary>
        private string _lastProfileDetail;
        #region Fields/Properties
        /// <summary>
        /// Target bay width in document units, read both by BuildPanelCurves and by the oversize
        /// check in TryEmitPanelCurve.
        /// </summary>
        private DoubleParameter _width { get; set; }
        public override string Name => "DivideWidthBlockOperation";
        public override string Description =>
          "Create glazing panels along floor plate edges using a fixed panel width.";
        #endregion

        #region Constructor

        public DivideWidthBlockOperation()
        { }
        /// <summary>
        /// The UI parameters are registered against this instance, and the parent operation
        /// supplies the input solids that Execute reads.
        /// </summary>
        public DivideWidthBlockOperation(FacadeCompositeOperation parentOperation, LayerUtils layerUtils) : base()
        {
            LayerUtils = layerUtils;
            _width = new DoubleParameter("Width", "Width", "The desired panel width.",this, 1000,0,5000);
            _ignorePlate = new BooleanParameter("IgnorePlate", "Ignore Plate Thickness", "If true, the resulting panels span the entire floor-floor height.",
                this, false);
            ParentOperation = parentOperation;
        }

        #endregion

        #region Dependencies
        /// <summary>
        /// Execute obtains the floor plate operation named here through GetDependency, so this list
        /// must stay in step with that call.
        /// </summary>
        public static Type[] RequiredDependencies()
        {
            return new Type[] { typeof(CreateFloorPlateBlockOperation) };
        }
        #endregion

        /// <summary>
        /// Returns no keys; duplicate handling happens through the definition keys built in
        /// TryEmitPanelCurve.
        /// </summary>
        public override IEnumerable<object> UniquenessKeys => Array.Empty<object>();

        /// <summary>
        /// Gives the width and ignore-plate parameters, in that order, to the user interface.
        /// </summary>
        public override List<IUIParameter> GetParameters()
        {
            return new List<IUIParameter>()
            {
                _width, _ignorePlate
            };
        }

        /// <summary>
        /// Returns false, with the out values left at their defaults, when the solid is null, has
        /// no faces, or no closed contour or outer loop can be built. Example: a solid from Z 0 to
        /// 3500 with a 300 plate gives an outline at Z 300, height 3200 and direction (0,0,3200).
        /// With IgnorePlate on, it gives an outline at Z 0 and height 3500.
        /// </summary>
        bool TryBuildBottomEdge(
            FacadeZone context,
            int inputIndex,
            Brep brep,
            CreateFloorPlateBlockOperation floorplateOp,
            double tolerance,
            out Curve bottomEdge,
            out Vector3d direction,
            out double height,
            out double lowestZ)
        {
            bottomEdge = null;
            direction = Vector3d.Unset;
            height = 0;
            lowestZ = 0;
            if (brep == null)
                return false;

            // Picks the face whose bounding box centre is lowest. For a flat bottom face, that
            // centre Z is the bottom level itself.
            var lowestFace = (BrepFace)null;
            lowestZ = double.MaxValue;
            foreach (var face in brep.Faces)
            {
                var faceBB = face.DuplicateFace(true).GetBoundingBox(true);
                if (faceBB.Center.Z < lowestZ)
                {
                    lowestZ = faceBB.Center.Z;
                    lowestFace = face;
                }
            }
            if (lowestFace == null)
                return false;
            var plane = new Plane(new Point3d(0, 0, lowestZ), Vector3d.ZAxis);

            // A contour cut through the whole solid at the lowest level is preferred. The outer
            // loops of the lowest face are used only when no closed contour is found.
            var bottomProjectedCurve = TryBuildClosedContourAtZ(brep, lowestZ, tolerance);
            if (bottomProjectedCurve == null)
            {
                var bottomLoops = lowestFace.Loops
                    .Where(l => l.LoopType == BrepLoopType.Outer)
                    .SelectMany(l => l.To3dCurve().DuplicateSegments())
                    .ToList();
                if (bottomLoops.Count == 0)
                    return false;
                bottomProjectedCurve = Curve.JoinCurves(bottomLoops, tolerance).FirstOrDefault();
                if (bottomProjectedCurve == null)
                    return false;
            }
            // Flattens the outline onto the plane at lowestZ, so later Z lifting and orientation
            // checks work against an exact horizontal curve.
            bottomProjectedCurve = Curve.ProjectToPlane(bottomProjectedCurve, plane);
            // Two snapshots, before and after orientation normalization, let the topology analyzer
            // compare how the seed edge changed.
            RecordBottomEdgeSeedSnapshot(
                context,
                inputIndex,
                "raw",
                bottomProjectedCurve,
                lowestFace?.FaceIndex ?? -1,
                tolerance);
            // After this call, closed outlines run clockwise when seen from above, so panel start
            // points and tangent directions are consistent across inputs.
            bottomProjectedCurve = NormalizeClosedBottomEdgeDirection(bottomProjectedCurve, plane, tolerance);
            RecordBottomEdgeSeedSnapshot(
                context,
                inputIndex,
                "normalized",
                bottomProjectedCurve,
                lowestFace?.FaceIndex ?? -1,
                tolerance);

            var liftedCurve = bottomProjectedCurve.DuplicateCurve();
            // Here the vector is only the plate lift. It is replaced with the extrusion vector
            // once the height is known.
            direction = Vector3d.ZAxis * (floorplateOp?.PlateThickness ?? 0);
            if (floorplateOp != null && !_ignorePlate.Value)
            {
                liftedCurve.Translate(direction);
            }

            // Simplification merges collinear pieces so that bays are laid out per real edge. If
            // simplification gives nothing, the unsimplified curve is kept.
            bottomEdge = liftedCurve.Simplify(CurveSimplifyOptions.All, tolerance,
                                              FacadeOperation.GetFacadeAngleToleranceRadians()) ?? liftedCurve;
            var bb = brep.GetBoundingBox(true);
            // Height comes from the whole solid's bounding box, not from the lowest face, and is
            // reduced by the plate when the outline was lifted.
            height = bb.Max.Z - bb.Min.Z;
            if (floorplateOp != null && !_ignorePlate.Value)
                height -= floorplateOp.PlateThickness;

            // The direction is reset to the Z axis and scaled to the panel height, so it keeps a
            // length even when the plate thickness is zero or there is no floor plate operation.
            direction = Vector3d.ZAxis;
            direction *= height;
            return true;
        }

        /// <summary>
        /// Returns the closed contour with the largest absolute area at level z, or null when there
        /// is none or any step throws. The caller then falls back to the face loops.
        /// </summary>
        private static Curve TryBuildClosedContourAtZ(Brep brep, double z, double tolerance)
        {
            try
            {
                if (brep == null || !brep.IsValid)
                    return null;

                var contourPlane = new Plane(new Point3d(0, 0, z), Vector3d.ZAxis);
                var contourCurves = Brep.CreateContourCurves(brep, contourPlane);
                if (contourCurves == null || contourCurves.Length == 0)
                    return null;

                Curve bestClosedCurve = null;
                var bestArea = double.MinValue;

                for (var i = 0; i < contourCurves.Length; i++)
                {
                    var contourCurve = contourCurves[i];
                    if (contourCurve == null || !contourCurve.IsValid)
                        continue;

                    var candidate = contourCurve.DuplicateCurve();
                    // Each contour is simplified and cleared of segments shorter than the
                    // tolerance (but no less than SqrtEpsilon) before it is tested for closure.
                    candidate = candidate.Simplify(CurveSimplifyOptions.All, tolerance, tolerance) ?? candidate;
                    candidate.RemoveShortSegments(Math.Max(tolerance, RhinoMath.SqrtEpsilon));

                    Curve closedCandidate = null;
                    if (candidate.IsClosed)
                    {
                        closedCandidate = candidate;
                    }
                    else
                    {
                        // Joining a single curve can close it only when its ends already lie
                        // within tolerance. Open results are discarded.
                        var joined = Curve.JoinCurves(new[] { candidate }, tolerance);
                        closedCandidate = joined?.FirstOrDefault(x => x != null && x.IsValid && x.IsClosed);
                    }

                    if (closedCandidate == null || !closedCandidate.IsValid || !closedCandidate.IsClosed)
                        continue;

                    // Taking the largest area picks the outer boundary when the cut also produces
                    // inner holes or separate islands.
                    var area = Math.Abs(AreaMassProperties.Compute(closedCandidate)?.Area ?? 0.0);
                    if (area > bestArea)
                    {
                        bestArea = area;
                        bestClosedCurve = closedCandidate;
                    }
                }

                return bestClosedCurve;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Records a position-independent fingerprint of a seed edge. Its match key is the input
        /// index plus phase, and its value key holds the length, orientation, face index and
        /// ordered segment lengths. Invalid or null curves are skipped.
        /// </summary>
        private void RecordBottomEdgeSeedSnapshot(
            FacadeZone context,
            int inputIndex,
            string phase,
            Curve curve,
            int faceIndex,
            double tolerance)
        {
            if (curve == null || !curve.IsValid)
                return;

            var bbox = curve.GetBoundingBox(true);
            var startPointAbsolute = curve.PointAtStart;
            var startPoint = startPointAbsolute;
            var normalizedBbox = bbox;
            // A copy is moved so that its bounding box minimum sits at the origin. The recorded
            // start point and box are therefore relative, and identical shapes at different places
            // give the same numbers.
            if (bbox.IsValid)
            {
                var normalizedCurve = curve.DuplicateCurve();
                if (normalizedCurve != null)
                {
                    normalizedCurve.Transform(Transform.Translation(-bbox.Min.X, -bbox.Min.Y, -bbox.Min.Z));
                    startPoint = normalizedCurve.PointAtStart;
                    normalizedBbox = normalizedCurve.GetBoundingBox(true);
                }
            }

            var orientation = "open";
            if (curve.IsClosed)
            {
                try
                {
                    // Orientation is measured in a horizontal plane at the start point's level. A
                    // throw records "unknown", and an open curve stays "open".
                    var orientationPlane = new Plane(new Point3d(0, 0, startPointAbsolute.Z), Vector3d.ZAxis);
                    orientation = curve.ClosedCurveOrientation(orientationPlane).ToString();
                }
                catch
                {
                    orientation = "unknown";
                }
            }

            var orderedSegments = BuildOrderedSegmentLengthToken(curve, tolerance);
            var matchKey = $"input={inputIndex}|phase={phase}";
            var valueKey =
                "len=" + curve.GetLength().ToString("F6", CultureInfo.InvariantCulture) +
                "|ori=" + orientation +
                "|face=" + faceIndex.ToString(CultureInfo.InvariantCulture) +
                "|segs=" + orderedSegments;

            FacadeTopologyAnalyzer.RecordSnapshot(
                Name,
                context?.Building?.Name,
                context?.Id ?? -1,
                matchKey,
                valueKey,
                ("phase", phase ?? string.Empty),
                ("input", inputIndex.ToString(CultureInfo.InvariantCulture)),
                ("face_index", faceIndex.ToString(CultureInfo.InvariantCulture)),
                ("closed", curve.IsClosed ? "1" : "0"),
                ("orientation", orientation),
                ("start_x", startPoint.X.ToString("F6", CultureInfo.InvariantCulture)),
                ("start_y", startPoint.Y.ToString("F6", CultureInfo.InvariantCulture)),
                ("start_z", startPoint.Z.ToString("F6", CultureInfo.InvariantCulture)),
                ("bbox_min_x", normalizedBbox.Min.X.ToString("F6", CultureInfo.InvariantCulture)),
                ("bbox_min_y", normalizedBbox.Min.Y.ToString("F6", CultureInfo.InvariantCulture)),
                ("bbox_max_x", normalizedBbox.Max.X.ToString("F6", CultureInfo.InvariantCulture)),
                ("bbox_max_y", normalizedBbox.Max.Y.ToString("F6", CultureInfo.InvariantCulture)),
                ("ordered_segs", orderedSegments));
        }

        /// <summary>
        /// Lists segment lengths in curve order, to six decimals and separated by ";". Segments
        /// that are null, invalid or no longer than the tolerance are left out, and "none" marks a
        /// curve with none left.
        /// </summary>
        private static string BuildOrderedSegmentLengthToken(Curve curve, double tolerance)
        {
            var segments = curve?.DuplicateSegments();
            if (segments == null || segments.Length == 0)
                return "none";

            var lengths = new List<string>(segments.Length);
            for (var i = 0; i < segments.Length; i++)
            {
                var segment = segments[i];
                if (segment == null || !segment.IsValid)
                    continue;

                var length = segment.GetLength();
                if (length <= tolerance)
                    continue;

                lengths.Add(length.ToString("F6", CultureInfo.InvariantCulture));
            }

            return lengths.Count == 0 ? "none" : string.Join(";", lengths);
        }

        /// <summary>
        /// Returns a reversed copy of a counterclockwise closed curve and an unchanged copy
        /// otherwise. Null, invalid or open input comes back as the same object. If the orientation
        /// query throws, the copy is returned as is.
        /// </summary>
        private static Curve NormalizeClosedBottomEdgeDirection(Curve source, Plane plane, double tolerance)
        {
            if (source == null || !source.IsValid || !source.IsClosed)
                return source;

            var normalized = source.DuplicateCurve();
            if (normalized == null || !normalized.IsValid)
                return source;

            try
            {
                var orientation = normalized.ClosedCurveOrientation(plane);
                if (orientation == CurveOrientation.CounterClockwise)
                    normalized.Reverse();
            }
            catch
            {
            }

            return normalized;
        }

        /// <summary>
        /// Diagnostic key used only to count distinct panel metrics in the signature trace. Length
        /// and height are quantized to the length tolerance, and folded angles to the angle
        /// tolerance, then joined with "|".
        /// </summary>
        private static string BuildPanelSignatureCacheKey(
            double length,
            double angle,
            double midAngle,
            double height,
            double lengthTolerance,
            double angleTolerance)
        {
            string Q(double value, double quantum) =>
                QuantizeStable(value, quantum)
                    .ToString("F6", CultureInfo.InvariantCulture);

            // Lower bounds on the quanta keep a zero tolerance from producing a zero divisor in
            // QuantizeStable.
            var lengthQuantum = Math.Max(lengthTolerance, RhinoMath.SqrtEpsilon);
            var angleQuantum = Math.Max(angleTolerance, 1e-9);
            var normalizedAngle = NormalizeAngleForSignature(angle, angleQuantum);
            var normalizedMidAngle = NormalizeAngleForSignature(midAngle, angleQuantum);

            return string.Join("|",
                Q(length, lengthQuantum),
                Q(normalizedAngle, angleQuantum),
                Q(normalizedMidAngle, angleQuantum),
                Q(height, lengthQuantum));
        }

        /// <summary>
        /// Rounds to the nearest multiple of quantum, with ties going away from zero. The scaled
        /// value is first pushed away from zero by a relative 1e-9, so a value just under a half
        /// step from float error rounds the same way as the exact half. Example: quantum 1, value
        /// 2.4999999999, scaled plus 2.5e-9 becomes 2.5000000024, which rounds to 3.
        /// </summary>
        private static double QuantizeStable(double value, double quantum)
        {
            var q = Math.Max(quantum, 1e-12);
            var scaled = value / q;
            var nudge = 1e-9 * Math.Max(1.0, Math.Abs(scaled));
            var rounded = Math.Round(
                scaled + (scaled >= 0 ? nudge : -nudge),
                0,
                MidpointRounding.AwayFromZero);
            return rounded * q;
        }

        /// <summary>
        /// Counts outline segments and panels in length bins for the generation trace. Lengths are
        /// quantized to ten times the tolerance (at least 1e-6) and keyed to three decimals.
        /// Example: with tolerance 0.1 the quantum is 1, so 1234.56 goes in bin "1235.000". Bins
        /// add up across all inputs of one Execute call.
        /// </summary>
        private static void TrackGenerationBins(
            Curve bottomEdge,
            List<Curve> panelCurves,
            double tolerance,
            Dictionary<string, int> segmentLengthBins,
            Dictionary<string, int> panelLengthBins)
        {
            var q = Math.Max(tolerance * 10.0, 1e-6);

            if (bottomEdge != null && bottomEdge.IsValid)
            {
                var segments = bottomEdge.DuplicateSegments();
                if (segments != null)
                {
                    for (var s = 0; s < segments.Length; s++)
                    {
                        var seg = segments[s];
                        if (seg == null || !seg.IsValid)
                            continue;
                        var lenQ = QuantizeStable(seg.GetLength(), q);
                        var key = lenQ.ToString("F3", CultureInfo.InvariantCulture);
                        if (!segmentLengthBins.ContainsKey(key))
                            segmentLengthBins[key] = 0;
                        segmentLengthBins[key]++;
                    }
                }
            }

            if (panelCurves == null)
                return;

            for (var i = 0; i < panelCurves.Count; i++)
            {
                var panel = panelCurves[i];
                if (panel == null || !panel.IsValid)
                    continue;
                var lenQ = QuantizeStable(panel.GetLength(), q);
                var key = lenQ.ToString("F3", CultureInfo.InvariantCulture);
                if (!panelLengthBins.ContainsKey(key))
                    panelLengthBins[key] = 0;
                panelLengthBins[key]++;
            }
        }
        /// <summary>
        /// Writes nothing unless GARRIZO_E2E_REPORT_PATH names a path with a directory part. It
        /// then appends a header and the 25 largest bins of each kind, ordered by count and then by
        /// key, to a log file in that directory.
        /// </summary>
        private static void WritePanelGenerationTrace(
            FacadeZone context,
            double tolerance,
            Dictionary<string, int> segmentLengthBins,
            Dictionary<string, int> panelLengthBins)
        {
            try
            {
                var reportPath = Environment.GetEnvironmentVariable("GARRIZO_E2E_REPORT_PATH");
                var reportDir = string.IsNullOrWhiteSpace(reportPath) ? null : Path.GetDirectoryName(reportPath);
                if (string.IsNullOrWhiteSpace(reportDir))
                    return;

                var tracePath = Path.Combine(reportDir, "facade-panel-generation-trace.log");
                var zoneName = context?.Name ?? "unknown";
                var buildingName = context?.Building?.Name ?? "unknown";

                ReleaseLog.AppendAllText(
                    tracePath,
                    $"{DateTimeOffset.Now:O} [GarriZo][Facade][PanelGen] op=DivideWidthBlockOperation building={buildingName} zone={zoneName} unique_segment_bins={segmentLengthBins.Count} unique_panel_bins={panelLengthBins.Count} tol={tolerance.ToString("F6", CultureInfo.InvariantCulture)}{Environment.NewLine}");

                foreach (var kv in segmentLengthBins
                         .OrderByDescending(k => k.Value)
                         .ThenBy(k => k.Key, StringComparer.Ordinal)
                         .Take(25))
                {
                    ReleaseLog.AppendAllText(
                        tracePath,
                        $"{DateTimeOffset.Now:O} [GarriZo][Facade][PanelGen] op=DivideWidthBlockOperation kind=segment count={kv.Value} len={kv.Key}{Environment.NewLine}");
                }

                foreach (var kv in panelLengthBins
                         .OrderByDescending(k => k.Value)
                         .ThenBy(k => k.Key, StringComparer.Ordinal)
                         .Take(25))
                {
                    ReleaseLog.AppendAllText(
                        tracePath,
                        $"{DateTimeOffset.Now:O} [GarriZo][Facade][PanelGen] op=DivideWidthBlockOperation kind=panel count={kv.Value} len={kv.Key}{Environment.NewLine}");
                }
            }
            catch
            {
                // Best-effort diagnostics only.
            }
        }
        /// <summary>
        /// Like the panel trace, but it also returns when no metric keys were counted. It writes
        /// the 25 most frequent metric keys, each with the unquantized sample stored when that key
        /// was first seen.
        /// </summary>
        private static void WriteSignatureTokenTrace(
            FacadeZone context,
            double tolerance,
            double angleTolerance,
            Dictionary<string, int> metricsKeyCounts,
            Dictionary<string, string> metricsKeySamples)
        {
            try
            {
                var reportPath = Environment.GetEnvironmentVariable("GARRIZO_E2E_REPORT_PATH");
                var reportDir = string.IsNullOrWhiteSpace(reportPath) ? null : Path.GetDirectoryName(reportPath);
                if (string.IsNullOrWhiteSpace(reportDir) || metricsKeyCounts == null || metricsKeyCounts.Count == 0)
                    return;

                var tracePath = Path.Combine(reportDir, "facade-signature-token-trace.log");
                var zoneName = context?.Name ?? "unknown";
                var buildingName = context?.Building?.Name ?? "unknown";
                var topKeys = metricsKeyCounts
                    .OrderByDescending(kv => kv.Value)
                    .ThenBy(kv => kv.Key, StringComparer.Ordinal)
                    .Take(25)
                    .ToList();

                ReleaseLog.AppendAllText(
                    tracePath,
                    $"{DateTimeOffset.Now:O} [GarriZo][Facade][SigTrace] op=DivideWidthBlockOperation building={buildingName} zone={zoneName} unique_metrics_keys={metricsKeyCounts.Count} tol={tolerance.ToString("F6", CultureInfo.InvariantCulture)} angTol={angleTolerance.ToString("F9", CultureInfo.InvariantCulture)}{Environment.NewLine}");

                for (var i = 0; i < topKeys.Count; i++)
                {
                    var key = topKeys[i].Key;
                    // A key without a stored sample is written with an empty raw value.
                    metricsKeySamples.TryGetValue(key, out var sample);
                    ReleaseLog.AppendAllText(
                        tracePath,
                        $"{DateTimeOffset.Now:O} [GarriZo][Facade][SigTrace] op=DivideWidthBlockOperation rank={i} count={topKeys[i].Value} key={key} raw={sample ?? string.Empty}{Environment.NewLine}");
                }
            }
            catch
            {
                // Best-effort diagnostics only.
            }
        }
        /// <summary>
        /// Records per-input panel results to the topology analyzer, keyed by floor, input and
        /// panel count. The value key holds the outline length, height and sorted panel lengths,
        /// rounded to three decimals, so that runs can be compared.
        /// </summary>
        private void RecordTopologyAnalyzerSnapshot(
            FacadeZone context,
            int inputIndex,
            int floorIndex,
            Curve bottomEdge,
            List<Curve> panelCurves,
            double height,
            double tolerance)
        {
            if (bottomEdge == null || panelCurves == null)
                return;

            // Only valid panels longer than the tolerance count. Sorting makes the token and the
            // min and max independent of panel order.
            var panelLengths = panelCurves
                .Where(c => c != null && c.IsValid)
                .Select(c => c.GetLength())
                .Where(l => l > tolerance)
                .OrderBy(l => l)
                .ToList();
            var panelCount = panelLengths.Count;
            var bottomLength = bottomEdge.GetLength();
            var panelMin = panelCount == 0 ? 0.0 : panelLengths.First();
            var panelMax = panelCount == 0 ? 0.0 : panelLengths.Last();
            var lengthToken = BuildLengthToken(panelLengths);

            var orientation = "open";
            if (bottomEdge.IsClosed)
            {
                try
                {
                    var plane = new Plane(new Point3d(0, 0, bottomEdge.PointAtStart.Z), Vector3d.ZAxis);
                    orientation = bottomEdge.ClosedCurveOrientation(plane).ToString();
                }
                catch
                {
                    orientation = "unknown";
                }
            }

            var matchKey = $"floor={floorIndex}|input={inputIndex}|panels={panelCount}";
            var valueKey =
                "edge=" + Math.Round(bottomLength, 3).ToString(CultureInfo.InvariantCulture) +
                "|h=" + Math.Round(height, 3).ToString(CultureInfo.InvariantCulture) +
                "|lengths=" + lengthToken +
                "|ori=" + orientation;

            FacadeTopologyAnalyzer.RecordSnapshot(
                Name,
                context?.Building?.Name,
                context?.Id ?? -1,
                matchKey,
                valueKey,
                ("input", inputIndex.ToString(CultureInfo.InvariantCulture)),
                ("floor", floorIndex.ToString(CultureInfo.InvariantCulture)),
                ("panel_count", panelCount.ToString(CultureInfo.InvariantCulture)),
                ("panel_min", panelMin.ToString("F6", CultureInfo.InvariantCulture)),
                ("panel_max", panelMax.ToString("F6", CultureInfo.InvariantCulture)),
                ("height", height.ToString("F6", CultureInfo.InvariantCulture)),
                ("bottom_len", bottomLength.ToString("F6", CultureInfo.InvariantCulture)),
                ("orientation", orientation));
        }

        /// <summary>
        /// Returns "none" for a null or empty list, otherwise the lengths to three decimals joined
        /// by ";".
        /// </summary>
        private static string BuildLengthToken(List<double> lengths)
        {
            if (lengths == null || lengths.Count == 0)
                return "none";

            return string.Join(";", lengths.Select(v => v.ToString("F3", CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// Processes inputs in order, so the floor numbering depends on the order of the parent's
        /// input solids. One failure counter adds up both inputs with no outline and panels that
        /// were not emitted.
        /// </summary>
        protected override void Execute(FacadeZone context)
        {
            var floorplateOp = GetDependency<CreateFloorPlateBlockOperation>();
            var emitter = new FacadeBlockEmissionService(this, context);
            var geometryEmitted = false;
            var failures = 0;
            var currentFloorIndex = 0;
            // One geometric tolerance, obtained here, is shared by outline building, division,
            // trimming and signature quantization.
            var tolerance = FacadeOperation.GetFacadeGeometryTolerance(0.1, 1.0);
            double? previousHeight = null;
            var profileInputCount = ParentOperation?.InputBreps?.Count ?? 0;
            var profilePanelCurves = 0;
            var facadeIdentityReuseCount = 0;
            var facadeDefinitionReuseCount = 0;
            var facadePayloadLoadCount = 0;
            var metricsKeyCounts = new Dictionary<string, int>(StringComparer.Ordinal);
            var metricsKeySamples = new Dictionary<string, string>(StringComparer.Ordinal);
            var generationSegmentBins = new Dictionary<string, int>(StringComparer.Ordinal);
            var generationPanelBins = new Dictionary<string, int>(StringComparer.Ordinal);
            var angleTolerance = FacadeOperation.GetFacadeAngleToleranceRadians();
            for (var inputIndex = 0; inputIndex < ParentOperation.InputBreps.Count; inputIndex++)
            {
                var inputBrep = ParentOperation.InputBreps[inputIndex];
                if (!TryBuildBottomEdge(context, inputIndex, inputBrep, floorplateOp, tolerance, out var bottomCurve, out var extrudeDirection, out var height, out var lowestZ))
                {
                    ReportRecoverableIssue(
                        GarriZo.Core.Validation.RebuildErrorCode.OperationFailed,
                        "Divide width block: no valid face found for extrusion.");
                    failures++;
                    continue;
                }

                if (inputIndex != 0)
                {
                    // A new floor starts when this input's level is further from the previous
                    // input's level than the panel height minus 1 mm. Example (millimetres):
                    // height 3200 and levels 0 then 3500 give a difference of 3500, which is more
                    // than 3199, so the floor index rises. Inputs at the same level stay on one
                    // floor. The variable named previousHeight holds the previous level, not a
                    // height.
                    if (Math.Abs(lowestZ - (previousHeight ?? 0)) > height - DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits(1))
                        currentFloorIndex++;
                }
                previousHeight = lowestZ;

                // Bins and the snapshot are recorded before emission, so they include panels that
                // later fail to emit.
                var panelCurves = BuildPanelCurves(bottomCurve, _width.Value, tolerance);
                TrackGenerationBins(bottomCurve, panelCurves, tolerance, generationSegmentBins, generationPanelBins);
                RecordTopologyAnalyzerSnapshot(context, inputIndex, currentFloorIndex, bottomCurve, panelCurves, height, tolerance);
                for (var panelIndex = 0; panelIndex < panelCurves.Count; panelIndex++)
                {
                    profilePanelCurves++;
                    if (TryEmitPanelCurve(
                        context, currentFloorIndex, panelIndex, panelCurves[panelIndex],
                        extrudeDirection, height, tolerance, angleTolerance, emitter, metricsKeyCounts, metricsKeySamples))
                    {
                        geometryEmitted = true;
                    }
                    else
                    {
                        failures++;
                    }
                }
            }

            // The summary mixes this run's counters with emitter timings and the instance,
            // definition and link collections of the operation. The replay counts are written with
            // the values set at the top of this method.
            var profileDetail =
                $"[GarriZo][Facade][ProfileDetail] zone={context?.Name ?? "unknown"} op={Name} source_count={profileInputCount} input_count={profileInputCount} panel_curves={profilePanelCurves} " +
                $"instance_count={FacadeBlockInstances.Count} unique_definition_count={FacadeBlockDefinitions.Count} cache_hits={emitter.CacheHits} cache_misses={emitter.CacheMisses} " +
                $"normalization_hits=0 normalization_misses=0 dependency_stream_count={FacadeInstanceLinks.Count} " +
                $"sourceIdentityReplays={facadeIdentityReuseCount} defKeyReplays={facadeDefinitionReuseCount} payloadFactoryReplays={facadePayloadLoadCount} " +
                $"failures={failures} recoverable={RecoverableIssues.Count} " +
                $"emitCalls={emitter.EmitCallCount} emitMs={emitter.EmitTotalMs} addUniqueMs={emitter.AddUniqueMs} addExistingMs={emitter.AddExistingMs} appendMs={emitter.InstanceAppendMs}";
            _lastProfileDetail = profileDetail;

            // Traces are written after every input is processed, whether or not anything was
            // emitted.
            WriteSignatureTokenTrace(context, tolerance, angleTolerance, metricsKeyCounts, metricsKeySamples);
            WritePanelGenerationTrace(context, tolerance, generationSegmentBins, generationPanelBins);

            // Any input with no emitted panel at all is a hard issue, and the method returns
            // without clearing the issue flag. With no inputs, the flag is cleared.
            if (ParentOperation?.InputBreps?.Count > 0 && !geometryEmitted)
            {
                ReportIssue(
                    GarriZo.Core.Validation.RebuildErrorCode.OperationFailed,
                    "Divide width block: no geometry generated.",
                    $"inputs={ParentOperation.InputBreps.Count}, failures={failures}, recoverableCount={RecoverableIssues.Count}, recoverable={BuildRecoverableIssuePreview()}");
                return;
            }

            SetHasIssue(false);
        }

        /// <summary>
        /// Returns true when the panel's instance was emitted. It returns false when emission fails
        /// or the curve is far too long, and a recoverable issue is reported in both cases. The
        /// signature key combines quantized length, height, end and mid turning angles, and a shape
        /// signature, so that equal bays share one block definition.
        /// </summary>
        private bool TryEmitPanelCurve(
            FacadeZone context,
            int currentFloorIndex,
            int panelIndex,
            Curve trimmed,
            Vector3d direction,
            double height,
            double tolerance,
            double angleTolerance,
            FacadeBlockEmissionService emitter,
            Dictionary<string, int> metricsKeyCounts,
            Dictionary<string, string> metricsKeySamples)
        {
            var panelStart = trimmed.PointAtStart;
            var localX = trimmed.TangentAtStart;
            var endTangent = trimmed.TangentAtEnd;
            // The plane has the start tangent as X and the horizontal normal of the tangent as Y.
            // The measured angle is the signed turn from the start to the end tangent, which is 0
            // for a straight bay.
            var planeAtStart = new Plane(
                panelStart,
                localX,
                Vector3d.CrossProduct(localX, Vector3d.ZAxis));
            var angle = Vector3d.VectorAngle(localX, endTangent, planeAtStart);

            // The mid tangent is taken at half the arc length, not half the parameter range, so
            // uneven parameterization does not shift it.
            trimmed.LengthParameter(trimmed.GetLength() * 0.5, out var midLengthParam);
            var midTangent = trimmed.TangentAt(midLengthParam);
            var midAngle = Vector3d.VectorAngle(localX, midTangent);
            var length = trimmed.GetLength();

            // An oversized curve, meaning more than three times the width as measured by the
            // helper, is always reported. It is skipped only beyond max(20 widths, width plus 5000
            // mm). Example: width 1000 mm gives a 20000 limit, so a 4000 bay is reported and still
            // emitted, while a 25000 bay is dropped.
            if (IsClearlyOversizedPanelCurve(trimmed, _width.Value, out var measuredTargetDistance, 3.0))
            {
                ReportRecoverableIssue(
                    GarriZo.Core.Validation.RebuildErrorCode.OperationFailed,
                    "Divide width block: skipped clearly oversized panel curve.",
                    $"expectedWidth={_width.Value:F2}, measuredWidth={measuredTargetDistance:F2}");

                var maxReasonableLength = Math.Max(
                    _width.Value * 20.0,
                    _width.Value + DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits(5000.0));
                if (measuredTargetDistance > maxReasonableLength)
                    return false;
            }

            // The definition is built in a local frame at the panel start, with the tangent as X
            // and world Z as Y, so bays of the same shape give the same local geometry wherever
            // they sit.
            var basePlane = new Plane(panelStart, localX, Vector3d.ZAxis);
            var shapeSignature = BaseOperation.BuildPanelSegmentShapeSignature(trimmed, basePlane, tolerance);
            var metricsKey = BuildPanelSignatureCacheKey(length, angle, midAngle, height, tolerance, angleTolerance);
            // The first occurrence of each diagnostic key keeps its raw values as the sample
            // printed in the signature trace.
            if (!metricsKeyCounts.ContainsKey(metricsKey))
            {
                metricsKeyCounts[metricsKey] = 0;
                metricsKeySamples[metricsKey] =
                    "len=" + length.ToString("F6", CultureInfo.InvariantCulture) +
                    "|ang=" + angle.ToString("F9", CultureInfo.InvariantCulture) +
                    "|mid=" + midAngle.ToString("F9", CultureInfo.InvariantCulture) +
                    "|h=" + height.ToString("F6", CultureInfo.InvariantCulture);
            }

            metricsKeyCounts[metricsKey]++;
            // Length and height are grouped to 100 mm or ten times the tolerance, whichever is
            // larger, and angles to 1 degree. Example: a 1234 mm bay gets length 1200, so bays
            // within that bin share a definition if their shape signatures agree.
            var metricQuantization = Math.Max(DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits(100), tolerance * 10);
            var heightMetricQuantization = Math.Max(DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits(100), tolerance * 10);
            var angleQ = Rhino.RhinoMath.ToRadians(1.0);
            var qAngle = QuantizeStable(NormalizeAngleForSignature(angle, angleTolerance), angleQ);
            var qMid = QuantizeStable(NormalizeAngleForSignature(midAngle, angleTolerance), angleQ);
            var qLength = QuantizeStable(length, metricQuantization);
            var qHeight = QuantizeStable(height, heightMetricQuantization);
            var key = FacadeSignatureService.BuildKey(Name, new[]
            {
                new FacadeSignatureParam("len", qLength),
                new FacadeSignatureParam("ang", qAngle),
                new FacadeSignatureParam("mid", qMid),
                new FacadeSignatureParam("h", qHeight),
                new FacadeSignatureParam("shape", shapeSignature)
            });
            var panelIdSegment = $"panel_floor_{currentFloorIndex}";
            // The payload lambda extrudes the bay along the height vector in the local frame and
            // returns null if the extrusion cannot be made. The emitted geometry is tagged as
            // glass.
            var emission = FacadeEmissionPipeline.EmitRawDefinitionInstance(
                emitter,
                key,
                basePlane,
                () =>
                {
                    if (!FacadeGeometryContract.TryCreateExtrusionBrepLocal(trimmed, direction, basePlane, out var brep))
                        return null;
                    return new FacadeDefinitionPayload
                    {
                        LocalCanonicalBreps = new List<Brep> { brep },
                        DisplayTags = new List<string> { "glass" }
                    };
                },
                panelIdSegment,
                true);

            if (!emission.Emitted)
            {
                ReportRecoverableIssue(GarriZo.Core.Validation.RebuildErrorCode.OperationFailed,
                    "Divide width block: panel emission failed.");
                return false;
            }

            // The start plane, height and window lists gain one entry only for a newly emitted
            // entry, and always with the world XY plane. ResetData clears all three together.
            if (emission.IsNew)
            {
                _startPlanes.Add(Plane.WorldXY);
                _heights.Add(height);
                _isWindow.Add(true);
            }

            return true;
        }

        /// <summary>
        /// Splits each segment of the outline on its own, so panel boundaries always fall on
        /// segment corners. A curve with no segments is treated as one segment. Segments no longer
        /// than the tolerance, and sub-intervals that are degenerate or short, are dropped.
        /// </summary>
        private static List<Curve> BuildPanelCurves(
            Curve bottomEdge,
            double targetWidth,
            double tolerance)
        {
            var panelCurves = new List<Curve>();
            var segments = bottomEdge?.DuplicateSegments();
            if (segments == null || segments.Length == 0)
                segments = new[] { bottomEdge?.DuplicateCurve() };

            for (var s = 0; s < segments.Length; s++)
            {
                var segment = segments[s];
                if (segment == null || !segment.IsValid)
                    continue;

                var segmentLength = segment.GetLength();
                if (segmentLength <= tolerance)
                    continue;

                var divisionCount = ComputeDivisionCount(segmentLength, targetWidth);
                segment.DivideByCount(divisionCount, true, out var divisionPoints);
                // A closed segment gives no point at its end, so its end is added to close the last
                // panel.
                if (segment.IsClosed && divisionPoints != null)
                    divisionPoints = divisionPoints.Concat(new[] { segment.PointAtEnd }).ToArray();
                if (divisionPoints == null || divisionPoints.Length < 2)
                    continue;

                // Trim each subdivision from the original segment curve to avoid
                // RemoveShortSegments mutations that can perturb panel splitting order.
                for (var i = 0; i < divisionPoints.Length - 1; i++)
                {
                    if (!segment.ClosestPoint(divisionPoints[i], out var t0) ||
                        !segment.ClosestPoint(divisionPoints[i + 1], out var t1))
                        continue;

                    // On a closed segment, the closest point to the appended end gives the start
                    // parameter. The last interval is therefore forced to end at the domain
                    // maximum.
                    if (segment.IsClosed && i + 1 == divisionPoints.Length - 1)
                        t1 = segment.Domain.Max;

                    // The check compares curve parameters with the geometric tolerance, so
                    // reversed or near-equal parameters yield no panel.
                    if (t1 <= t0 + tolerance)
                        continue;

                    var trimmed = segment.Trim(new Interval(t0, t1));
                    if (trimmed == null || !trimmed.IsValid || trimmed.IsShort(tolerance))
                        continue;

                    panelCurves.Add(trimmed);
                }
            }
            return panelCurves;
        }

        /// <summary>
        /// Returns the whole number of target widths that fit, at least 1, adding one bay only when
        /// the fractional part is above 0.58. Example with width 1000: length 3700 gives ratio 3.7
        /// and 4 bays, 3500 gives 3 bays, and 500 gives 1 bay.
        /// </summary>
        private static int ComputeDivisionCount(double segmentLength, double targetWidth)
        {
            var ratio = segmentLength / targetWidth;
            var floor = Math.Max(1, (int)Math.Floor(ratio));
            var remainder = ratio - floor;
            // Prefer dividing stably: only add an extra bay when the remainder is clearly above baseline.
            // Otherwise keep the base count, and let any tiny shortfall become a longer final panel.
            int resolved;
            if (remainder > 0.58)
                resolved = floor + 1;
            else if (remainder < 0.42)
                resolved = floor;
            else
                resolved = floor;
            return Math.Max(1, resolved);
        }

        /// <summary>
        /// Returns the summary from the last Execute and clears it, so a second call before the
        /// next run returns null.
        /// </summary>
        public string ConsumeProfileDetail()
        {
            var detail = _lastProfileDetail;
            _lastProfileDetail = null;
            return detail;
        }


    /// <summary>
    /// Empties the three per-definition lists that TryEmitPanelCurve fills, keeping them the same
    /// length.
    /// </summary>
    protected override void ResetData()
        {
            _startPlanes.Clear();
            _heights.Clear();
            _isWindow.Clear();
        }

        /// <summary>
        /// Returns -1 for every candidate, whether or not it is a four-double tuple.
        /// </summary>
        protected override int CheckUniqueness(object candidateKey, double tolerance)
        {
            if (!(candidateKey is ValueTuple<double, double, double, double> key))
                return -1;

            // Canonical local placement + definition identity dedup path owns emission.
            // Keep this intentionally neutral to avoid removing instances pre-emission.
            return -1;
        }

        /// <summary>
        /// Maps an angle to the range 0 to π. It wraps into [0, 2π), folds values above π to 2π
        /// minus the value, and snaps results within the tolerance of 0 or 2π to 0. Example: -π/2
        /// wraps to 3π/2 and folds to π/2, so left and right turns of the same size give equal
        /// keys.
        /// </summary>
        private static double NormalizeAngleForSignature(double angle, double angleTolerance)
        {
            const double tau = Math.PI * 2.0;
            var normalized = angle % tau;
            if (normalized < 0.0)
                normalized += tau;

            if (Math.Abs(normalized - tau) <= angleTolerance)
                return 0.0;
            if (normalized <= angleTolerance)
                return 0.0;
            if (normalized > Math.PI)
                normalized = tau - normalized;

            return Math.Abs(normalized) <= angleTolerance ? 0.0 : normalized;
        }
    }
}
