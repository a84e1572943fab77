/*
 * Cuts one chosen mass into slabs with parallel planes that face along the base plane's X or Y
 * axis, spaced by a list of distances measured from the mass's extreme point along that axis.
 * Apply projects the mass's vertices onto the direction to find where they start, places one
 * planar cutter at each running total of the distances, splits the mass, caps each piece, and puts
 * the pieces into the mass's slot. It then reorders the whole brep list by distance from the
 * massing's split point. FromSaveData also accepts an older save format in which distances were
 * stored as separate "scale_N" entries in millimetres.
 */
#nullable disable
using GarriZo.DetailedMassing.Operation_Interfaces;
using GarriZo.Parameter_Interfaces;
using Newtonsoft.Json.Linq;
using Rhino;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace GarriZo.DetailedMassing.Operations
{
    /// <summary>
    /// Runs in the pre-floor-split phase; it changes one brep's slot in the massing, and the
    /// reorder at the end affects every brep in the list.
    /// </summary>
    public class VerticalSplitOperation : MassingOperation
    {
        private IntegerParameter _splitId;
        private DoubleListParameter _splitDistances;
        private BooleanParameter _splitDirection;
        private BooleanParameter _reverseDirection;

        /// <summary>
        /// Cutter surfaces from the last Apply are kept here; the list is cleared at the start of
        /// each run.
        /// </summary>
        private List<Brep> _debugDisplay = new List<Brep>();
        private List<Color> _debugColours = new List<Color>();

        public override string Name => "VerticalSplitOperation";

        public override string Description => "Split one mass into vertical segments with controllable segment sizes.";

        /// <summary>
        /// These accessors fall back to -1, an empty list or false when a parameter is null.
        /// </summary>
        public int SplitMassIndex => _splitId?.Value ?? -1;

        public IReadOnlyList<double> SplitDistances => _splitDistances?.Values ?? new List<double>();

        public bool UseYAxisDirection => _splitDirection?.Value ?? false;

        public bool ReverseSplitDirection => _reverseDirection?.Value ?? false;

        public VerticalSplitOperation()
        {
            Phase = MassingOperationPhase.PreFloorSplit;
            _splitId = new IntegerParameter(
                "massId",
                "Mass Id",
                "Index of the mass to split.",
                this,
                defaultValue: 0,
                min: 0,
                max: 0);
            // The defaults are two 5000 mm gaps, so with the defaults two cuts are made.
            _splitDistances = new DoubleListParameter(
                "splitDistances",
                "Split Distances",
                "Comma-separated distances between cuts along the selected axis.",
                this,
                defaultValuesMillimeters: new[] { 5000d, 5000d },
                minMillimeters: 0);
            _splitDirection = new BooleanParameter("Scale Direction", "Flip Direction", "Split direction.", this, false);
            _reverseDirection = new BooleanParameter("Reverse Direction", "Flip 180", "Reverse split direction to start from the opposite side on the same axis.", this, false);
        }

        public override List<IUIParameter> GetParameters()
        {
            return new List<IUIParameter>
            {
                _splitId,
                _splitDistances,
                _splitDirection,
                _reverseDirection
            };
        }

        public override void Apply(Massing context)
        {
            ResetIssueState();
            if (context?.CurrentBreps == null || context.CurrentBreps.Count == 0)
            {
                ReportIssue(Core.Validation.RebuildErrorCode.InvalidInput, "Vertical split: no input geometry.");
                return;
            }

            InputBreps = context.CurrentBreps.Select(b => b.DuplicateBrep()).ToList();
            // The upper bound of the mass index follows the current brep count on every run.
            _splitId.SetMax(context.CurrentBreps.Count - 1);
            _debugDisplay.Clear();
            _debugColours.Clear();

            // Distances at or below the model tolerance are dropped, including zero and negative
            // entries.
            var scaleDistances = (_splitDistances.Values ?? new List<double>())
                .Where(x => x > RhinoDoc.ActiveDoc.ModelAbsoluteTolerance)
                .ToList();
            var results = new List<Brep>();

            if (_splitId.Value < 0 || _splitId.Value >= context.CurrentBreps.Count)
            {
                ReportIssue(Core.Validation.RebuildErrorCode.InvalidInput, "Vertical split: selected mass index is out of range.");
                return;
            }

            var source = context.CurrentBreps[_splitId.Value];
            // A valid mass with no usable distances counts as success and leaves the geometry
            // untouched.
            if (source == null || scaleDistances.Count == 0)
            {
                if (source == null)
                {
                    ReportIssue(Core.Validation.RebuildErrorCode.InvalidInput, "Vertical split: selected mass was null.");
                    return;
                }

                SetHasIssue(false);
                return;
            }

            // The flag picks the base plane's Y axis instead of X, and reversing negates it so
            // cuts start from the opposite side of the mass.
            var dir = _splitDirection.Value
                ? new Vector3d(context.BasePlane.YAxis)
                : new Vector3d(context.BasePlane.XAxis);
            if (_reverseDirection.Value)
            {
                dir = -dir;
            }

            // Unitize fails on a zero-length vector; the cut positions below depend on a unit
            // direction so that distances stay in model units.
            if (!dir.Unitize())
            {
                ReportIssue(Core.Validation.RebuildErrorCode.InvalidInput, "Vertical split: split direction is invalid.");
                return;
            }

            // The chosen direction is stored on the massing for later use.
            context.LastSplitDirection = dir;

            // Vertices are projected onto the direction; minT and maxT bound the mass along it,
            // and minPt is the vertex at minT.
            var (minT, maxT, minPt) = ProjectedInterval(source.Vertices.Select(v => v.Location), dir);
            var span = maxT - minT;
            if (span <= RhinoDoc.ActiveDoc.ModelAbsoluteTolerance)
            {
                ReportIssue(Core.Validation.RebuildErrorCode.OperationFailed, "Vertical split: selected mass has no split span in the chosen direction.");
                return;
            }

            double total = scaleDistances.Sum();
            if (total <= 0)
            {
                ReportIssue(Core.Validation.RebuildErrorCode.InvalidInput, "Vertical split: scale values must sum to a positive number.");
                return;
            }

            // Cuts are placed at running totals; for example, distances 5000 and 5000 with minT
            // 100 give cuts at t = 5100 and t = 10100.
            double cumulativeDistanceApplied = 0;
            var cutters = new List<Brep>();

            for (var i = 0; i < scaleDistances.Count; i++)
            {
                cumulativeDistanceApplied += scaleDistances[i];
                var tCut = minT + cumulativeDistanceApplied;

                // Because minPt projects to minT, k equals the running total, so each plane point
                // lies that far along the direction from the extreme vertex.
                var d = Dot(minPt, dir);
                double k = (tCut - d);
                var planePoint = minPt + dir * k;
                // Each cutter is a flat degree-1 patch 2,000,000 units across, with its normal
                // along the split direction and passing through planePoint.
                var cutter = NurbsSurface.CreateFromPlane(
                    new Plane(planePoint, dir),
                    new Interval(-1e6, 1e6),
                    new Interval(-1e6, 1e6),
                    1,
                    1,
                    2,
                    2)?.ToBrep();
                if (cutter != null)
                {
                    cutters.Add(cutter);
                }
            }

            _debugDisplay.AddRange(cutters);

            var tol = RhinoDoc.ActiveDoc.ModelAbsoluteTolerance;
            // All cutters are applied in one Split call using the document tolerance.
            var split = source.Split(cutters, tol);

            if (split == null || split.Length == 0)
            {
                ReportIssue(Core.Validation.RebuildErrorCode.OperationFailed, "Vertical split: split produced no output geometry.",
                    $"cutters={cutters.Count}");
                return;
            }

            var splitToProcess = new List<Brep>();
            foreach (var piece in split)
            {
                if (piece == null)
                {
                    ReportRecoverableIssue(Core.Validation.RebuildErrorCode.OperationFailed, "Vertical split: encountered null split piece.");
                    continue;
                }

                // Capping closes the open faces left by the cuts; a piece that cannot be capped is
                // still kept, with a recoverable issue.
                var sc = piece.CapPlanarHoles(tol);
                if (sc is not null)
                {
                    splitToProcess.Add(sc);
                    continue;
                }

                // If capping fails, still keep the split part so the operation can continue.
                splitToProcess.Add(piece);
                ReportRecoverableIssue(Core.Validation.RebuildErrorCode.OperationFailed, "Vertical split: failed to cap a split piece.");
            }

            results.AddRange(splitToProcess);

            // The pieces take the original mass's index, in the order Split returned them.
            if (results.Count > 0)
            {
                context.CurrentBreps.RemoveAt(_splitId.Value);
                context.CurrentBreps.InsertRange(_splitId.Value, results);
            }

            // Nulls are removed and every brep is sorted by how close its bounding-box centre lies
            // to SplitPoint, so indices after this step differ from those before it.
            context.CurrentBreps = context.CurrentBreps
                .Where(brep => brep != null)
                .OrderBy(brep => brep.GetBoundingBox(true).Center.DistanceToSquared(context.SplitPoint))
                .ToList();

            SetHasIssue(false);
        }

        public override void FromSaveData(Dictionary<string, object> parameters)
        {
            foreach (var param in GetParameters())
            {
                if (!parameters.TryGetValue(param.Name, out var value))
                {
                    continue;
                }

                if (value is JObject jObject)
                {
                    value = jObject.ToObject<Dictionary<string, object>>();
                }

                if (value is Dictionary<string, object> data)
                {
                    param.LoadData(data);
                }
            }

            // The older format is read only when the save has no entry under the current distances
            // parameter's name.
            if (!parameters.ContainsKey(_splitDistances.Name))
            {
                var legacyDistances = ReadLegacyScaleDistances(parameters);
                if (legacyDistances.Count > 0)
                {
                    _splitDistances.SetValue(legacyDistances);
                }
            }
        }

        /// <summary>
        /// Collects keys of the form "scale_N" with an integer N; the SortedDictionary orders them
        /// numerically, so "scale_10" comes after "scale_2", and a repeated N keeps the last value
        /// read.
        /// </summary>
        private static List<double> ReadLegacyScaleDistances(Dictionary<string, object> parameters)
        {
            var legacyValues = new SortedDictionary<int, double>();

            foreach (var kvp in parameters)
            {
                if (kvp.Key == null
                    || !kvp.Key.StartsWith("scale_", StringComparison.OrdinalIgnoreCase)
                    || !int.TryParse(kvp.Key.Substring("scale_".Length), out var index))
                {
                    continue;
                }

                if (kvp.Value is JObject jObject)
                {
                    var dictionary = jObject.ToObject<Dictionary<string, object>>();
                    if (TryReadLegacyMillimeterValue(dictionary, out var legacyMillimeters))
                    {
                        // The legacy values are in millimetres and are converted to the active
                        // document's units before they are stored.
                        legacyValues[index] = DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits(legacyMillimeters);
                    }

                    continue;
                }

                if (kvp.Value is Dictionary<string, object> data
                    && TryReadLegacyMillimeterValue(data, out var fromDictionary))
                {
                    legacyValues[index] = DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits(fromDictionary);
                }
            }

            return legacyValues.Values.ToList();
        }

        /// <summary>
        /// Reads the "Value" entry as millimetres; it returns false with 0 when the dictionary, the
        /// key or the value is missing.
        /// </summary>
        private static bool TryReadLegacyMillimeterValue(Dictionary<string, object> data, out double valueMillimeters)
        {
            valueMillimeters = 0d;
            if (data == null || !data.TryGetValue("Value", out var raw) || raw == null)
            {
                return false;
            }

            switch (raw)
            {
                case double d:
                    valueMillimeters = d;
                    return true;
                case float f:
                    valueMillimeters = f;
                    return true;
                case int i:
                    valueMillimeters = i;
                    return true;
                case long l:
                    valueMillimeters = l;
                    return true;
                case decimal m:
                    valueMillimeters = (double)m;
                    return true;
            }

            // A JSON value that is not already a CLR number is converted to text and parsed as a
            // double.
            return raw is JValue jValue
                && jValue.Value != null
                && double.TryParse(Convert.ToString(jValue.Value), out valueMillimeters);
        }

        /// <summary>
        /// Plain dot product of the point's position vector with the direction, which gives its
        /// coordinate along that direction.
        /// </summary>
        private static double Dot(Point3d p, Vector3d v) => p.X * v.X + p.Y * v.Y + p.Z * v.Z;

        /// <summary>
        /// With no points, the method returns +∞ and −∞ with an unset point, so the caller's span
        /// check sees a negative span and reports an issue.
        /// </summary>
        private static (double minT, double maxT, Point3d minPt) ProjectedInterval(
            IEnumerable<Point3d> pts,
            Vector3d dir)
        {
            double minT = double.PositiveInfinity, maxT = double.NegativeInfinity;
            Point3d minPt = Point3d.Unset;
            foreach (var p in pts)
            {
                var t = Dot(p, dir);
                if (t < minT)
                {
                    minT = t;
                    minPt = p;
                }
                if (t > maxT)
                {
                    maxT = t;
                }
            }

            return (minT, maxT, minPt);
        }
    }
}
