/*
 * Sets the height of chosen floor groups in a massing and restacks everything above them. Apply
 * first groups the current breps by bottom elevation and sorts the groups upward. It then resolves
 * the index selection, including a podium-top symbol for towers. Next it walks the groups from the
 * bottom, shifting each by the height change built up so far and scaling selected groups
 * vertically about their own base. The result replaces the context's brep list only when at least
 * one group was scaled, and FromSaveData restores the parameters by name.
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
    public class FloorHeightsOperation : MassingOperation
    {
        /// <summary>
        /// Selects floor groups by their position in the bottom-to-top order built in Apply, not by
        /// brep index; its upper bound is reset on every Apply.
        /// </summary>
        private IndexSetParameter _indexSet;
        private DoubleParameter _height;
        private RadioEnumParameter<RelativeTo> _relativeTo;
        private RadioEnumParameter<HeightUnit> _heightUnits;

        public override string Name => "FloorHeightsOperation";
        public override string Description => "Set floor heights for selected masses and optionally resolve surrounding context.";

        public FloorHeightsOperation()
        {
            _indexSet = new IndexSetParameter(
                "indexSet",
                "Index Set",
                "Indices to apply this operation to.",
                this,
                defaultSpec: "", min: 0, max: 100
            );

            // In Storeys mode this value is multiplied by the context's floor height; otherwise it
            // is used directly as a model length.
            _height = new DoubleParameter("height", "Height", "Target height for each selected floor.", this, 30.0, 0.0, 100000.0);
            _heightUnits = new RadioEnumParameter<HeightUnit>("Height Units", "Height Units", "Scale in Storeys or mm.", this, HeightUnit.Storeys, 3);
            _relativeTo = new RadioEnumParameter<RelativeTo>("Relative To", "Relative To", "If set to top, will allow you to scale height from top instead of bottom.", this, RelativeTo.Bottom, 3);
        }

        public override List<IUIParameter> GetParameters() =>
            new List<IUIParameter> { _indexSet, _heightUnits, _relativeTo, _height };

        public override void Apply(Massing context)
        {
            ResetIssueState();

            if (context?.CurrentBreps == null || context.CurrentBreps.Count == 0)
            {
                ReportIssue(RebuildErrorCode.InvalidInput, "Set floor height: no input geometry.");
                return;
            }

            // Duplicates go into InputBreps, but the groups below hold the context's own brep
            // objects, so the later Translate calls move those objects in place.
            InputBreps = context.CurrentBreps.Select(b => b.DuplicateBrep()).ToList();

            double tolerance = RhinoDoc.ActiveDoc.ModelAbsoluteTolerance;

            DebugDisplay.Clear();
            DebugColours.Clear();
            List<Brep> results = new List<Brep>();
            List<List<Brep>> groupedBreps = new List<List<Brep>>();
            List<double> uniqueZValues = new List<double>();
            List<double> groupMaxHeightFromMinZ = new List<double>();

            // Breps whose bottom Z lies within model tolerance of a group's first bottom Z join
            // that group; e.g. with tolerance 0.01, bottoms 0 and 0.005 share a group while 3000
            // starts a new one.
            for (int i = 0; i < context.CurrentBreps.Count; i++)
            {
                Brep brep = context.CurrentBreps[i];
                BoundingBox bbox = brep.GetBoundingBox(true);
                double targetZ = bbox.Min.Z;
                double zSpan = bbox.Max.Z - bbox.Min.Z;
                int matchIndex = IndexWithinTolerance(uniqueZValues, targetZ, tolerance);

                if (matchIndex == -1)
                {
                    uniqueZValues.Add(targetZ);
                    groupedBreps.Add(new List<Brep> { brep });
                    groupMaxHeightFromMinZ.Add(zSpan);
                }
                else
                {
                    groupedBreps[matchIndex].Add(brep);
                    if (groupMaxHeightFromMinZ[matchIndex] < zSpan)
                    {
                        groupMaxHeightFromMinZ[matchIndex] = zSpan;
                    }
                }
            }

            // Orders groups from lowest to highest bottom Z; the key looks up each group's
            // position in the pre-sort list, which lines up with uniqueZValues because the new
            // list is assigned only after ToList finishes.
            groupedBreps = groupedBreps.OrderBy(g => uniqueZValues[groupedBreps.IndexOf(g)]).ToList();

            // Lets the selection text use the token podiumtop in any case. For a TowerMassing with
            // podium geometry, it maps to the first group that starts at or above the podium's
            // highest Z (within tolerance) and rises above it. Any other token, or a context or
            // podium that doesn't qualify, yields null.
            _indexSet.SetSymbolResolver(token =>
            {
                if (!string.Equals(token, "podiumtop", StringComparison.OrdinalIgnoreCase))
                    return null;

                if (context is not TowerMassing)
                    return null;

                List<Brep> podiumBreps = context.Building?.PodiumMassing?.CurrentBreps;
                if (podiumBreps == null || podiumBreps.Count == 0)
                    return null;

                double podiumTolerance = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? tolerance;
                double podiumTopZ = podiumBreps.Max(b => b.GetBoundingBox(true).Max.Z);

                for (int i = 0; i < groupedBreps.Count; i++)
                {
                    double groupMinZ = groupedBreps[i].Where(b => b != null).Select(b => b.GetBoundingBox(true).Min.Z).DefaultIfEmpty(double.MaxValue).Min();
                    double groupMaxZ = groupedBreps[i].Where(b => b != null).Select(b => b.GetBoundingBox(true).Max.Z).DefaultIfEmpty(double.MinValue).Max();

                    if (groupMinZ >= podiumTopZ - podiumTolerance && groupMaxZ > podiumTopZ + podiumTolerance)
                        return i;
                }

                return null;
            });

            int maxSelectableIndex = context.GetMaxSelectableFloorIndexExcludingMechanical();

            // Caps the selection at the last group and at the context's highest non-mechanical
            // floor index; with no groups this becomes -1.
            _indexSet.SetMax(Math.Min(groupedBreps.Count - 1, maxSelectableIndex));

            // An empty selection defaults to every selectable group, written as a range such as
            // 0:5 for six groups; a negative Max leaves it empty.
            if ((_indexSet.GetValue() as List<int>).Count == 0 && _indexSet.Max >= 0)
            {
                _indexSet.SetValue($"0:{_indexSet.Max}");
            }

            // Running vertical offset: the sum of deltaH from every group scaled so far, so each
            // later group lands on top of the resized one.
            Vector3d moveFloorsUp = Vector3d.Zero;
            int scaledGroups = 0;

            for (int groupIndex = 0; groupIndex < groupedBreps.Count; groupIndex++)
            {
                for (int i = 0; i < groupedBreps[groupIndex].Count; i++)
                {
                    // Every group, selected or not, is shifted before its own bounding box is
                    // measured.
                    groupedBreps[groupIndex][i].Translate(moveFloorsUp);
                }

                if (!_indexSet.Contains(groupIndex))
                {
                    for (int i = 0; i < groupedBreps[groupIndex].Count; i++)
                    {
                        results.Add(groupedBreps[groupIndex][i]);
                    }
                    continue;
                }

                BoundingBox groupBox = BoundingBox.Empty;
                for (int i = 0; i < groupedBreps[groupIndex].Count; i++)
                {
                    groupBox.Union(groupedBreps[groupIndex][i].GetBoundingBox(true));
                }

                double currentHeight = groupBox.Max.Z - groupBox.Min.Z;
                double desiredHeight = _height.Value;
                // Current height in storeys, used only when measuring from the top in Storeys
                // mode.
                double scaledHeight = currentHeight / context.FloorHeight;

                // Top mode treats the parameter as an amount to take off the current height. With
                // floor height 3000 and a 6000-tall group in Storeys: Bottom with height 3 gives
                // desired 9000; Top with height 1 gives 2 - 1 = 1 storey, so desired 3000.
                if (_relativeTo.Value == RelativeTo.Top) desiredHeight = (_heightUnits.Value == HeightUnit.Storeys ? scaledHeight : currentHeight) - _height.Value;
                if(_heightUnits.Value == HeightUnit.Storeys) desiredHeight *= context.FloorHeight;

                double deltaH = desiredHeight - currentHeight;

                // Zero heights would give a zero or undefined ratio, so the group passes through
                // unchanged and adds nothing to the running offset.
                if (desiredHeight == 0 || currentHeight == 0)
                {
                    ReportRecoverableIssue(RebuildErrorCode.OperationFailed, "Set floor height: skipped selected group due to zero desired/current height.");
                    for (int i = 0; i < groupedBreps[groupIndex].Count; i++)
                    {
                        results.Add(groupedBreps[groupIndex][i]);
                    }
                    continue;
                }

                // Continuing the Bottom example, 9000 / 6000 = 1.5 and deltaH = 3000, so every
                // group above moves up 3000.
                double scaleRatio = desiredHeight / currentHeight;

                moveFloorsUp += new Vector3d(0.0, 0.0, deltaH);
                // The plane sits at the group's bottom corner, so the base stays put and only the
                // top moves by deltaH.
                Transform scaleZ = Transform.Scale(new Plane(groupBox.Min, Vector3d.ZAxis), 1.0, 1.0, scaleRatio);

                for (int i = 0; i < groupedBreps[groupIndex].Count; i++)
                {
                    Brep scaled = groupedBreps[groupIndex][i].DuplicateBrep();
                    scaled.Transform(scaleZ);
                    results.Add(scaled);
                }

                scaledGroups++;
            }

            // Fails when nothing came out, or when a non-empty selection scaled no group (for
            // example every selected group had zero height); the context's brep list is then not
            // replaced.
            if (results.Count == 0 || (((_indexSet.GetValue() as List<int>)?.Count ?? 0) > 0 && scaledGroups == 0))
            {
                ReportIssue(RebuildErrorCode.OperationFailed, "Set floor height: no geometry was scaled.",
                    $"scaledGroups={scaledGroups}, recoverableCount={RecoverableIssueCount}, recoverable={BuildRecoverableIssuePreview()}");
                return;
            }

            context.CurrentBreps = results;
            SetHasIssue(false);
        }

        public override void FromSaveData(Dictionary<string, object> parameters)
        {
            // Each parameter reads the entry under its Name; JSON objects are turned into
            // dictionaries first, and missing or other-shaped entries are skipped, keeping the
            // current value.
            foreach (var param in GetParameters())
            {
                if (!parameters.TryGetValue(param.Name, out var value)) continue;
                if (value is JObject jObj) value = jObj.ToObject<Dictionary<string, object>>();
                if (value is Dictionary<string, object> dict) param.LoadData(dict);
            }
        }

        /// <summary>
        /// Linear search returning the first stored value within tolerance (inclusive), or -1.
        /// Values do not chain: with tolerance 1, 0 and 0.8 match but 1.6 starts a new group.
        /// </summary>
        private static int IndexWithinTolerance(List<double> list, double value, double tolerance)
        {
            for (int i = 0; i < list.Count; i++)
            {
                if (Math.Abs(list[i] - value) <= tolerance) return i;
            }

            return -1;
        }
    }
}
