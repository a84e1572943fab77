/*
 * Recesses a stack of masses horizontally by scaling each along one base-plane axis, with the
 * scale graded by height between a start mass and an end mass. Apply and both preview methods
 * repeat the same steps: clamp the index range, measure the extent along the base plane X axis,
 * turn the start and end recess distances into scale factors, and blend them per mass through the
 * Bezier graph using each mass's bottom Z. Apply replaces the context's brep list. The preview
 * methods only report which indices would change and build those changed copies. All three also
 * write to the index parameters, resetting their maximum and filling an end index of 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GarriZo.DetailedMassing.Operation_Interfaces;
using GarriZo.Core.Validation;
using GarriZo.Parameter_Interfaces;
using Newtonsoft.Json.Linq;
using Rhino;
using Rhino.Geometry;

namespace GarriZo.DetailedMassing.Operations
{
    public class IterativeRecessOperation : MassingOperation, IMassingSelectionDeltaProvider
    {
        private IntegerParameter _startIndex;
        private IntegerParameter _endIndex;
        private DoubleParameter _startScaleFactor;
        private DoubleParameter _endScaleFactor;
        private BooleanParameter _scaleDirection;
        private RadioDoubleParameter _scaleOrigin;
        private BezierGraphParameter _scaleGraph;
        /// <summary>
        /// Preview tolerances: distances this close to zero mean nothing changes, and factors this
        /// close to 1 count as unchanged.
        /// </summary>
        private const double PreviewDistanceEpsilon = 1e-06;
        private const double PreviewScaleFactorEpsilon = 1e-06;

        public override string Name => "IterativeRecessOperation";
        public override string Description => "Apply a graded recess across a mass range using start/end distances and a graph.";

        public IterativeRecessOperation()
        {
            // The 0 to 100 bounds are overwritten with the mass count each time Apply or a preview
            // method runs.
            _startIndex = new IntegerParameter("Start Index", "Start Index", "Starting mass index for iterative recess.", this, 0, min: 0, max: 100);
            _endIndex = new IntegerParameter("End Index", "End Index", "Ending mass index for iterative recess.", this, 0, min: 0, max: 100);
            // Start and end values are distances, not factors; they are converted against the X
            // extent, with negative values shrinking and positive values growing.
            _startScaleFactor = new DoubleParameter("Start Recess Distance", "Start Recess Distance", "Recess distance at the start of the range.", this, 0.0, -100000.0, 100000.0);
            _endScaleFactor = new DoubleParameter("End Recess Distance", "End Recess Distance", "Recess distance at the end of the range.", this, 0.0, -100000.0, 100000.0);
            // False scales along the base plane X axis, true along its Y axis.
            _scaleDirection = new BooleanParameter("Scale Direction", "Flip Direction", "Direction of scaling.", this, false);
            // Fraction of the extent along the scale axis where the scale origin sits; the
            // rectangle it spans is centred on the base plane origin, so 0.5 places the origin
            // there and 1 places it half an extent out in the positive direction.
            _scaleOrigin = new RadioDoubleParameter("Scale Origin", "Scale Origin", "Scale from this point along the U or V parameter, depending on scale direction.", this, 1,1,1);
            _scaleGraph = new BezierGraphParameter("Scale Graph", "Scale Graph", "Graph controlling how scaling changes across the range.", this);
        }

        public override List<IUIParameter> GetParameters() =>
            new List<IUIParameter> { _startIndex, _endIndex, _startScaleFactor, _endScaleFactor, _scaleDirection, _scaleOrigin, _scaleGraph };

        public override void Apply(Massing context)
        {
            ResetIssueState();

            if (context?.CurrentBreps == null || context.CurrentBreps.Count == 0)
            {
                ReportIssue(RebuildErrorCode.InvalidInput, "Iterative recess: no input geometry.");
                return;
            }

            InputBreps = context.CurrentBreps.Select(b => b?.DuplicateBrep()).ToList();

            // Caps the range to the current mass count. An end index of 0 is read as unset and
            // replaced with the last index, so a range ending at mass 0 cannot be held.
            _startIndex.SetMax(context.CurrentBreps.Count - 1);
            _endIndex.SetMax(context.CurrentBreps.Count - 1);

            if (_endIndex.Value == 0)
                _endIndex.SetValue(context.CurrentBreps.Count - 1);


            DebugDisplay.Clear();
            DebugColours.Clear();
            List<Brep> allBreps = context.CurrentBreps;
            int minIndex = _startIndex.Value;
            int maxIndex = _endIndex.Value;
            // A reversed range is swapped, then clamped to the last mass.
            if (minIndex > maxIndex)
            {
                (minIndex, maxIndex) = (maxIndex, minIndex);
            }

            if (maxIndex >= context.CurrentBreps.Count - 1)
                maxIndex = context.CurrentBreps.Count - 1;

            if (minIndex > maxIndex)
                minIndex = maxIndex;

            int selectedCount = maxIndex - minIndex + 1;
            if (selectedCount <= 0)
            {
                SetHasIssue(false);
                return;
            }

            // Masses are stretched or shrunk along this axis only; the other horizontal axis and Z
            // keep scale 1.
            Vector3d scaleAxis = _scaleDirection.Value
                ? new Vector3d(context.BasePlane.YAxis)
                : new Vector3d(context.BasePlane.XAxis);
            if (scaleAxis.IsZero)
            {
                ReportIssue(RebuildErrorCode.InvalidInput, "Iterative recess: direction axis is invalid.");
                return;
            }
            scaleAxis.Unitize();

            List<Brep> results = new List<Brep>();
            BoundingBox allGeoBox = BoundingBox.Empty;
            // Bounds are taken in base plane coordinates, so Max.X - Min.X is the extent along the
            // plane's X axis whatever its world orientation.
            foreach (Brep b in InputBreps)
            {
                if (b == null)
                    continue;

                allGeoBox.Union(b.GetBoundingBox(context.BasePlane));
            }

            if (!allGeoBox.IsValid)
            {
                ReportIssue(RebuildErrorCode.InvalidInput, "Iterative recess: could not compute bounds from input geometry.");
                return;
            }

            Point3d originPt = context.BasePlane.Origin;
            Vector3d rectX = context.BasePlane.XAxis;
            rectX.Unitize();
            rectX *= (allGeoBox.Max.X - allGeoBox.Min.X);

            Vector3d rectY = context.BasePlane.YAxis;
            rectY.Unitize();
            rectY *= (allGeoBox.Max.Y - allGeoBox.Min.Y);


            // Moves to the rectangle's corner, then adds _scaleOrigin of the extent on the scale
            // axis and half on the other; with _scaleOrigin 1 on X this nets origin + 0.5 * rectX.
            originPt += (-0.5) * rectX + (-0.5) * rectY;

            // Both start at half extent, computed as (rectX * 1) / 2, so the axis not being scaled
            // ends on the rectangle's centre line.
            Vector3d moveX = rectX * 1/2;
            Vector3d moveY = rectY * 1/2;
            if (!_scaleDirection.Value)
            {
                moveX = rectX * _scaleOrigin.Value;

            }
            else
            {
                moveY = rectY * _scaleOrigin.Value;

            }
            originPt += moveX;
            originPt += moveY;

            // The recess distances are measured against the X extent, also when scaling along Y.
            double axisLength = rectX.Length;
            double modelAbsTol = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 1e-09;
            if (axisLength <= modelAbsTol)
            {
                ReportIssue(RebuildErrorCode.OperationFailed, "Iterative recess: computed axis length was zero.");
                return;
            }

            // Distances become factors relative to that extent: with extent 20000, a start
            // distance of -2000 gives (20000 - 2000) / 20000 = 0.9, and an end distance of 0 gives
            // 1.0.
            double scaleStart = (axisLength + _startScaleFactor.Value) / axisLength;
            double scaleEnd = (axisLength + _endScaleFactor.Value) / axisLength;

            // Plane X follows the scale axis and plane Y is the horizontal perpendicular, so the
            // scale below acts only along the chosen axis through originPt.
            Plane scalePlane = new Plane(originPt, scaleAxis, Vector3d.CrossProduct(Vector3d.ZAxis, scaleAxis));
            if (context.CurrentBreps[minIndex] == null || context.CurrentBreps[maxIndex] == null)
            {
                ReportIssue(RebuildErrorCode.InvalidInput, "Iterative recess: start or end mass is missing.");
                return;
            }
            // Height parameter t runs from 0 at the start mass's bottom to 1 at the end mass's
            // bottom; if both bottoms coincide within tolerance, every mass uses t = 0.
            double referenceZ = context.CurrentBreps[minIndex].GetBoundingBox(true).Min.Z;
            double zRange = context.CurrentBreps[maxIndex].GetBoundingBox(true).Min.Z - referenceZ;
            bool singleInRange = Math.Abs(zRange) <= modelAbsTol;

            int transformedCount = 0;
            // Every mass is transformed, not just the range: those before the start index take the
            // start factor and those after the end index take the end factor, chosen by index
            // rather than height.
            for (int i = 0; i < context.CurrentBreps.Count; i++)
            {
                Brep brep = allBreps[i];
                if (brep == null)
                {
                    // Null entries are reported and left out of the results, so the output list is
                    // shorter than the input and later masses shift to lower indices.
                    ReportRecoverableIssue(RebuildErrorCode.OperationFailed, "Iterative recess: encountered null brep.");
                    continue;
                }

                BoundingBox brepBox = brep.GetBoundingBox(true);
                double normalized = singleInRange ? 0.0 : (brepBox.Min.Z - referenceZ) / zRange;
                // The graph reshapes t before blending; if it returns 0.5, factors 0.9 and 1.0
                // blend to 0.95.
                double normalizedGraph = _scaleGraph.Evaluate(normalized);
                double scaleValue = (1 - normalizedGraph) * scaleStart + normalizedGraph * scaleEnd;

                if (i > maxIndex) scaleValue = scaleEnd;
                if (i < minIndex) scaleValue = scaleStart;

                Transform xf = Transform.Scale(scalePlane, scaleValue, 1.0, 1.0);
                Brep transformed = brep.DuplicateBrep();
                transformed.Transform(xf);

                results.Add(transformed);
                transformedCount++;
            }

            // transformedCount rises with every result added, so this trips only when every entry
            // was null.
            if (results.Count == 0 || transformedCount == 0)
            {
                ReportIssue(RebuildErrorCode.OperationFailed, "Iterative recess: no geometry was transformed.",
                    $"recoverableCount={RecoverableIssueCount}, recoverable={BuildRecoverableIssuePreview()}");
                return;
            }

            context.CurrentBreps = results;
            SetHasIssue(false);
        }

        /// <summary>
        /// Returns the indices whose factor differs from 1 by more than PreviewScaleFactorEpsilon,
        /// using Apply's range, extent and blending without building geometry. The set is empty
        /// when both distances are near zero or inputs are missing.
        /// </summary>
        public HashSet<int> GetSelectedIndicesForPreview(Massing context, IReadOnlyList<Brep> breps)
        {
            HashSet<int> changed = new HashSet<int>();

            if (_startScaleFactor == null || _endScaleFactor == null)
                return changed;

            if (Math.Abs(_startScaleFactor.Value) <= PreviewDistanceEpsilon && Math.Abs(_endScaleFactor.Value) <= PreviewDistanceEpsilon)
                return changed;

            if (context == null || breps == null || breps.Count == 0)
                return changed;

            _startIndex.SetMax(breps.Count - 1);
            _endIndex.SetMax(breps.Count - 1);

            if (_endIndex.Value == 0)
                _endIndex.SetValue(breps.Count - 1);

            int minIndex = _startIndex.Value;
            int maxIndex = _endIndex.Value;
            if (minIndex > maxIndex)
            {
                (minIndex, maxIndex) = (maxIndex, minIndex);
            }

            // Unlike Apply, the preview methods also clamp a negative start index to 0.
            if (maxIndex >= breps.Count)
                maxIndex = breps.Count - 1;

            if (minIndex < 0)
                minIndex = 0;

            if (minIndex > maxIndex)
                minIndex = maxIndex;

            Plane basePlane = context.BasePlane;
            double modelAbsTol = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 1e-09;

            BoundingBox allGeoBox = BoundingBox.Empty;
            foreach (Brep b in breps)
            {
                if (b!= null)
                allGeoBox.Union(b.GetBoundingBox(basePlane));
            }

            if (!allGeoBox.IsValid)
                return changed;

            // Only the X extent is needed here, since the origin and plane do not affect the
            // factor.
            Vector3d rectX = basePlane.XAxis;
            rectX.Unitize();
            rectX *= (allGeoBox.Max.X - allGeoBox.Min.X);

            double axisLength = rectX.Length;
            if (axisLength <= modelAbsTol)
                return changed;

            double scaleStart = (axisLength + _startScaleFactor.Value) / axisLength;
            double scaleEnd = (axisLength + _endScaleFactor.Value) / axisLength;

            Brep startBrep = breps[minIndex];
            Brep endBrep = breps[maxIndex];
            if (startBrep == null || endBrep == null)
                return changed;

            double referenceZ = startBrep.GetBoundingBox(true).Min.Z;
            double zRange = endBrep.GetBoundingBox(true).Min.Z - referenceZ;
            bool singleInRange = Math.Abs(zRange) <= modelAbsTol;

            for (int i = 0; i < breps.Count; i++)
            {
                Brep brep = breps[i];
                if (brep == null)
                    continue;

                BoundingBox bbox = brep.GetBoundingBox(true);
                double normalized = singleInRange ? 0.0 : (bbox.Min.Z - referenceZ) / zRange;
                double normalizedGraph = _scaleGraph.Evaluate(normalized);
                double scaleValue = (1 - normalizedGraph) * scaleStart + normalizedGraph * scaleEnd;

                if (i > maxIndex) scaleValue = scaleEnd;
                if (i < minIndex) scaleValue = scaleStart;

                // A factor within epsilon of 1 leaves the mass in place, so it is not reported.
                if (Math.Abs(scaleValue - 1.0) <= PreviewScaleFactorEpsilon)
                    continue;

                changed.Add(i);
            }

            return changed;
        }

        /// <summary>
        /// Builds scaled copies only for the requested indices, keyed by index. Out-of-range
        /// indices, null masses, factors near 1 and copies whose Transform call returns false are
        /// left out of the map.
        /// </summary>
        public Dictionary<int, Brep> BuildPreviewPostBreps(
            Massing context,
            IReadOnlyList<Brep> sourceBreps,
            IEnumerable<int> selectedIndices)
        {
            Dictionary<int, Brep> updated = new Dictionary<int, Brep>();

            if (_startScaleFactor == null || _endScaleFactor == null)
                return updated;

            if (Math.Abs(_startScaleFactor.Value) <= PreviewDistanceEpsilon && Math.Abs(_endScaleFactor.Value) <= PreviewDistanceEpsilon)
                return updated;

            if (context == null || sourceBreps == null || sourceBreps.Count == 0)
                return updated;

            // Duplicate indices collapse here, and a null sequence counts as empty.
            HashSet<int> selected = new HashSet<int>(selectedIndices ?? Enumerable.Empty<int>());
            if (selected.Count == 0)
                return updated;

            _startIndex.SetMax(sourceBreps.Count - 1);
            _endIndex.SetMax(sourceBreps.Count - 1);

            if (_endIndex.Value == 0)
                _endIndex.SetValue(sourceBreps.Count - 1);

            int minIndex = _startIndex.Value;
            int maxIndex = _endIndex.Value;
            if (minIndex > maxIndex)
            {
                (minIndex, maxIndex) = (maxIndex, minIndex);
            }

            if (maxIndex >= sourceBreps.Count)
                maxIndex = sourceBreps.Count - 1;

            if (minIndex < 0)
                minIndex = 0;

            if (minIndex > maxIndex)
                minIndex = maxIndex;

            Plane basePlane = context.BasePlane;
            double modelAbsTol = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 1e-09;

            Vector3d scaleAxis = _scaleDirection.Value
                ? new Vector3d(basePlane.YAxis)
                : new Vector3d(basePlane.XAxis);
            // Unitize returns false for a vector it cannot normalise, which also ends the preview.
            if (scaleAxis.IsZero || !scaleAxis.Unitize())
                return updated;

            BoundingBox allGeoBox = BoundingBox.Empty;
            foreach (Brep b in sourceBreps)
            {
                if (b != null)
                    allGeoBox.Union(b.GetBoundingBox(basePlane));
            }

            if (!allGeoBox.IsValid)
                return updated;

            Point3d originPt = basePlane.Origin;
            Vector3d rectX = basePlane.XAxis;
            rectX.Unitize();
            rectX *= (allGeoBox.Max.X - allGeoBox.Min.X);

            Vector3d rectY = basePlane.YAxis;
            rectY.Unitize();
            rectY *= (allGeoBox.Max.Y - allGeoBox.Min.Y);

            originPt += (-0.5) * rectX + (-0.5) * rectY;

            Vector3d moveX = rectX * 0.5;
            Vector3d moveY = rectY * 0.5;
            if (!_scaleDirection.Value)
                moveX = rectX * _scaleOrigin.Value;
            else
                moveY = rectY * _scaleOrigin.Value;

            originPt += moveX;
            originPt += moveY;

            double axisLength = rectX.Length;
            if (axisLength <= modelAbsTol)
                return updated;

            double scaleStart = (axisLength + _startScaleFactor.Value) / axisLength;
            double scaleEnd = (axisLength + _endScaleFactor.Value) / axisLength;

            // Zero only when the scale axis is vertical; Apply builds the same plane without this
            // check.
            Vector3d perp = Vector3d.CrossProduct(Vector3d.ZAxis, scaleAxis);
            if (perp.IsZero || !perp.Unitize())
                return updated;

            Plane scalePlane = new Plane(originPt, scaleAxis, perp);
            Brep startBrep = sourceBreps[minIndex];
            Brep endBrep = sourceBreps[maxIndex];
            if (startBrep == null || endBrep == null)
                return updated;

            double referenceZ = startBrep.GetBoundingBox(true).Min.Z;
            double zRange = endBrep.GetBoundingBox(true).Min.Z - referenceZ;
            bool singleInRange = Math.Abs(zRange) <= modelAbsTol;

            // Blends exactly as Apply does, with the start and end overrides applied by each
            // selected index.
            foreach (int index in selected)
            {
                if (index < 0 || index >= sourceBreps.Count)
                    continue;

                Brep brep = sourceBreps[index];
                if (brep == null)
                    continue;

                BoundingBox bbox = brep.GetBoundingBox(true);
                double normalized = singleInRange ? 0.0 : (bbox.Min.Z - referenceZ) / zRange;
                double normalizedGraph = _scaleGraph.Evaluate(normalized);
                double scaleValue = (1 - normalizedGraph) * scaleStart + normalizedGraph * scaleEnd;

                if (index > maxIndex)
                    scaleValue = scaleEnd;
                if (index < minIndex)
                    scaleValue = scaleStart;

                if (Math.Abs(scaleValue - 1.0) <= PreviewScaleFactorEpsilon)
                    continue;

                Transform xf = Transform.Scale(scalePlane, scaleValue, 1.0, 1.0);
                Brep transformed = brep.DuplicateBrep();
                if (!transformed.Transform(xf))
                    continue;

                updated[index] = transformed;
            }

            return updated;
        }

        public override void FromSaveData(Dictionary<string, object> parameters)
        {
            // Same by-name restore as the floor heights operation: JSON objects become
            // dictionaries, and absent or other-shaped entries are skipped.
            foreach (var param in GetParameters())
            {
                if (!parameters.TryGetValue(param.Name, out var value)) continue;
                if (value is JObject jObj) value = jObj.ToObject<Dictionary<string, object>>();
                if (value is Dictionary<string, object> dict) param.LoadData(dict);
            }
        }
    }
}
