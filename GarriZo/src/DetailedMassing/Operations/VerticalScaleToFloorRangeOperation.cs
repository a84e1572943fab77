/*
 * Scales the selected breps along the base plane's normal so that their combined height matches
 * the height of a chosen run of canonical floors, ignoring mechanical floor bands. Apply changes
 * the massing's current breps. BuildPreviewPostBreps repeats the same measurements without
 * touching the massing and returns scaled copies keyed by their source index.
 * GetSelectedIndicesForPreview turns the index-set parameter into concrete indices, and both paths
 * call it or copy its bounds setup. Every call rebuilds the floor list and resets the floor
 * parameters' min and max to the first and last available FloorId, so those bounds always follow
 * the current floor bands.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Linq;
using GarriZo.DetailedMassing.Operation_Interfaces;
using GarriZo.Parameter_Interfaces;
using Newtonsoft.Json.Linq;
using Rhino;
using Rhino.Geometry;

namespace GarriZo.DetailedMassing.Operations
{
    /// <summary>
    /// Provides the selection-delta interface through GetSelectedIndicesForPreview and
    /// BuildPreviewPostBreps, which let a caller see which breps change and what they become before
    /// Apply runs.
    /// </summary>
    public class VerticalScaleToFloorRangeOperation : MassingOperation, IMassingSelectionDeltaProvider
    {
        /// <summary>
        /// Starts as "all" within 0–100; Apply and the preview methods narrow the maximum to the
        /// current brep count minus one.
        /// </summary>
        private IndexSetParameter _brepsToOperateOn;
        private IntegerParameter _startFloor;
        private IntegerParameter _endFloor;

        public override string Name => "VerticalScaleToFloorRangeOperation";

        public override string Description => "Scales massing vertically so total height matches the selected canonical floor range.";

        public VerticalScaleToFloorRangeOperation()
        {
            Phase = MassingOperationPhase.PreFloorSplit;

            _brepsToOperateOn = new IndexSetParameter(
                "Breps to Operate On",
                "Breps to Operate On",
                "Indices of breps to scale.",
                this,
                "all",
                0,
                100);

            // Both floor bounds start at 0–200 and are later replaced by the FloorIds of the
            // available non-mechanical bands; the range is inclusive at both ends.
            _startFloor = new IntegerParameter(
                "Start Floor",
                "Start Floor",
                "Start floor id for target span (inclusive).",
                this,
                defaultValue: 0,
                min: 0,
                max: 200);

            _endFloor = new IntegerParameter(
                "End Floor",
                "End Floor",
                "End floor id for target span (inclusive).",
                this,
                defaultValue: 10,
                min: 0,
                max: 200);
        }

        public override List<IUIParameter> GetParameters()
        {
            return new List<IUIParameter>
            {
                _brepsToOperateOn,
                _startFloor,
                _endFloor
            };
        }

        public override void Apply(Massing context)
        {
            ResetIssueState();
            // A null massing, null list or empty list stops here, before any parameter bounds are
            // changed.
            if (context?.CurrentBreps == null || context.CurrentBreps.Count == 0)
            {
                ReportIssue(Core.Validation.RebuildErrorCode.InvalidInput, "Vertical scale to floor range: no input geometry.");
                return;
            }

            // The resolver lets symbolic tokens in the index set be resolved against the current
            // breps, and the maximum of Count - 1 keeps indices within the list.
            _brepsToOperateOn.SetSymbolResolver(token => context.ResolveIndexSetSymbolToken(token, context.CurrentBreps));
            _brepsToOperateOn.SetMin(0);
            _brepsToOperateOn.SetMax(context.CurrentBreps.Count - 1);

            // GetSelectedIndicesForPreview repeats the resolver and bounds setup and returns
            // distinct indices; an empty set ends the operation with an issue and leaves the
            // geometry unchanged.
            var selected = GetSelectedIndicesForPreview(context, context.CurrentBreps);

            if (selected.Count == 0)
            {
                ReportIssue(Core.Validation.RebuildErrorCode.InvalidInput, "Vertical scale to floor range: no breps selected.");
                return;
            }

            // The snapshot of duplicated breps is taken only after the selection check passes.
            InputBreps = context.CurrentBreps.Select(b => b.DuplicateBrep()).ToList();
            DebugDisplay.Clear();
            DebugColours.Clear();

            // A null band list becomes an empty one; bands are sorted by FloorId so that index 0
            // and the last index give the lowest and highest available floors.
            var floors = context.GetCanonicalFloorBands()
                ?.Where(x => x != null && x.Kind != FloorBandKind.Mechanical)
                .OrderBy(x => x.FloorId)
                .ToList() ?? new List<FloorBand>();
            if (floors.Count == 0)
            {
                ReportIssue(Core.Validation.RebuildErrorCode.InvalidInput, "Vertical scale to floor range: no floor bands available.");
                return;
            }

            _startFloor.SetMin(floors[0].FloorId);
            _endFloor.SetMin(floors[0].FloorId);
            _startFloor.SetMax(floors[floors.Count - 1].FloorId);
            _endFloor.SetMax(floors[floors.Count - 1].FloorId);

            int startFloor = _startFloor.Value;
            int endFloor = _endFloor.Value;
            // A reversed range is accepted, so start 8 and end 3 select floors 3 to 8.
            if (startFloor > endFloor)
            {
                (startFloor, endFloor) = (endFloor, startFloor);
            }

            // Floors are chosen by FloorId value, not by position, so missing ids inside the range
            // simply select fewer bands.
            var selectedFloors = floors
                .Where(x => x.FloorId >= startFloor && x.FloorId <= endFloor)
                .ToList();

            if (selectedFloors.Count == 0)
            {
                ReportIssue(Core.Validation.RebuildErrorCode.InvalidInput, "Vertical scale to floor range: selected range does not overlap available floors.",
                    $"requested={startFloor}-{endFloor}, available={floors[0].FloorId}-{floors[floors.Count - 1].FloorId}");
                return;
            }

            // The height runs from the bottom of the lowest selected band to the top of the
            // highest one, so mechanical bands lying between them count toward it; for example,
            // bands 3 to 5 with BottomZ 10.5 and TopZ 21 give a target height of 10.5.
            double targetBottomZ = selectedFloors[0].BottomZ;
            double targetTopZ = selectedFloors[selectedFloors.Count - 1].TopZ;
            double targetHeight = targetTopZ - targetBottomZ;
            if (targetHeight <= RhinoMath.ZeroTolerance)
            {
                ReportIssue(Core.Validation.RebuildErrorCode.InvalidInput, "Vertical scale to floor range: target floor range has zero height.");
                return;
            }

            // Only selected, non-null breps contribute, and the union gives one box around all of
            // them, so the group is scaled as a whole rather than piece by piece.
            var sourceBounds = BoundingBox.Empty;
            for (int i = 0; i < context.CurrentBreps.Count; i++)
            {
                if (!selected.Contains(i))
                {
                    continue;
                }

                var b = context.CurrentBreps[i];
                if (b != null)
                {
                    sourceBounds.Union(b.GetBoundingBox(true));
                }
            }

            if (!sourceBounds.IsValid)
            {
                ReportIssue(Core.Validation.RebuildErrorCode.InvalidInput, "Vertical scale to floor range: invalid source bounds.");
                return;
            }

            // The lowest Z of the selection becomes the fixed level of the scale; the breps are
            // not moved down to targetBottomZ, which is used only for the height.
            double sourceMinZ = sourceBounds.Min.Z;
            double sourceHeight = sourceBounds.Max.Z - sourceBounds.Min.Z;
            if (sourceHeight <= RhinoMath.ZeroTolerance)
            {
                ReportIssue(Core.Validation.RebuildErrorCode.InvalidInput, "Vertical scale to floor range: source height is zero.");
                return;
            }

            // For example, a 30-unit-tall selection and a 10.5-unit target give scaleZ 0.35; the
            // anchor plane sits at sourceMinZ, so that level stays put while the rest shrinks
            // toward it.
            double scaleZ = targetHeight / sourceHeight;
            var anchor = context.BasePlane.IsValid
                ? new Plane(new Point3d(context.BasePlane.Origin.X, context.BasePlane.Origin.Y, sourceMinZ), context.BasePlane.XAxis, context.BasePlane.YAxis)
                : new Plane(new Point3d(0, 0, sourceMinZ), Vector3d.XAxis, Vector3d.YAxis);
            var transform = Transform.Scale(anchor, 1.0, 1.0, scaleZ);

            // Null entries are dropped rather than copied, so later breps move to lower positions;
            // unselected breps keep the same instance.
            var updated = new List<Brep>(context.CurrentBreps.Count);
            int transformed = 0;
            for (int i = 0; i < context.CurrentBreps.Count; i++)
            {
                var b = context.CurrentBreps[i];
                if (b == null)
                {
                    continue;
                }

                if (!selected.Contains(i))
                {
                    updated.Add(b);
                    continue;
                }

                var dup = b.DuplicateBrep();
                // A failed transform keeps the unscaled original in its slot and records a
                // recoverable issue instead of stopping.
                if (!dup.Transform(transform))
                {
                    ReportRecoverableIssue(Core.Validation.RebuildErrorCode.OperationFailed,
                        "Vertical scale to floor range: failed to transform a brep.");
                    updated.Add(b);
                    continue;
                }

                updated.Add(dup);
                transformed++;
            }

            // The operation fails only when no selected brep could be scaled; the message includes
            // up to six recoverable issues.
            if (updated.Count == 0 || transformed == 0)
            {
                ReportIssue(Core.Validation.RebuildErrorCode.OperationFailed,
                    "Vertical scale to floor range: no geometry was scaled.",
                    $"recoverableCount={RecoverableIssueCount}, recoverable={BuildRecoverableIssuePreview(6)}");
                return;
            }

            // The massing is changed only here, after all checks have passed.
            context.CurrentBreps = updated;
            SetHasIssue(false);
        }

        /// <summary>
        /// Returns an empty set for missing input; otherwise it points the index-set parameter at
        /// the given list and its bounds, then removes duplicate indices.
        /// </summary>
        public HashSet<int> GetSelectedIndicesForPreview(Massing context, IReadOnlyList<Brep> breps)
        {
            if (context == null || breps == null || breps.Count == 0)
            {
                return new HashSet<int>();
            }

            _brepsToOperateOn.SetSymbolResolver(token => context.ResolveIndexSetSymbolToken(token, breps.ToList()));
            _brepsToOperateOn.SetMin(0);
            _brepsToOperateOn.SetMax(breps.Count - 1);
            return _brepsToOperateOn.GetIndices().Distinct().ToHashSet();
        }

        /// <summary>
        /// Computes the same scale as Apply, but any failed check returns an empty dictionary
        /// instead of reporting an issue, and only the returned copies change; the floor
        /// parameters' bounds are still reset.
        /// </summary>
        public Dictionary<int, Brep> BuildPreviewPostBreps(
            Massing context,
            IReadOnlyList<Brep> sourceBreps,
            IEnumerable<int> selectedIndices)
        {
            var modifiedByIndex = new Dictionary<int, Brep>();
            if (context == null || sourceBreps == null)
            {
                return modifiedByIndex;
            }

            // A null index sequence is treated as empty.
            var selected = new HashSet<int>(selectedIndices ?? Enumerable.Empty<int>());
            if (selected.Count == 0)
            {
                return modifiedByIndex;
            }

            var floors = context.GetCanonicalFloorBands()
                ?.Where(x => x != null && x.Kind != FloorBandKind.Mechanical)
                .OrderBy(x => x.FloorId)
                .ToList() ?? new List<FloorBand>();
            if (floors.Count == 0)
            {
                return modifiedByIndex;
            }

            _startFloor.SetMin(floors[0].FloorId);
            _endFloor.SetMin(floors[0].FloorId);
            _startFloor.SetMax(floors[floors.Count - 1].FloorId);
            _endFloor.SetMax(floors[floors.Count - 1].FloorId);

            int startFloor = _startFloor.Value;
            int endFloor = _endFloor.Value;
            if (startFloor > endFloor)
            {
                (startFloor, endFloor) = (endFloor, startFloor);
            }

            var selectedFloors = floors
                .Where(x => x.FloorId >= startFloor && x.FloorId <= endFloor)
                .ToList();
            if (selectedFloors.Count == 0)
            {
                return modifiedByIndex;
            }

            double targetBottomZ = selectedFloors[0].BottomZ;
            double targetTopZ = selectedFloors[selectedFloors.Count - 1].TopZ;
            double targetHeight = targetTopZ - targetBottomZ;
            if (targetHeight <= RhinoMath.ZeroTolerance)
            {
                return modifiedByIndex;
            }

            var sourceBounds = BoundingBox.Empty;
            // Indices here come from the caller, so out-of-range values are skipped rather than
            // trusted.
            foreach (var i in selected)
            {
                if (i < 0 || i >= sourceBreps.Count)
                {
                    continue;
                }

                var b = sourceBreps[i];
                if (b != null)
                {
                    sourceBounds.Union(b.GetBoundingBox(true));
                }
            }

            if (!sourceBounds.IsValid)
            {
                return modifiedByIndex;
            }

            double sourceMinZ = sourceBounds.Min.Z;
            double sourceHeight = sourceBounds.Max.Z - sourceBounds.Min.Z;
            if (sourceHeight <= RhinoMath.ZeroTolerance)
            {
                return modifiedByIndex;
            }

            double scaleZ = targetHeight / sourceHeight;
            var anchor = context.BasePlane.IsValid
                ? new Plane(new Point3d(context.BasePlane.Origin.X, context.BasePlane.Origin.Y, sourceMinZ), context.BasePlane.XAxis, context.BasePlane.YAxis)
                : new Plane(new Point3d(0, 0, sourceMinZ), Vector3d.XAxis, Vector3d.YAxis);
            var transform = Transform.Scale(anchor, 1.0, 1.0, scaleZ);

            foreach (var i in selected)
            {
                if (i < 0 || i >= sourceBreps.Count)
                {
                    continue;
                }

                var b = sourceBreps[i];
                if (b == null)
                {
                    continue;
                }

                var dup = b.DuplicateBrep();
                // A brep whose transform fails gets no entry, so a missing key means that index
                // stays unchanged.
                if (dup.Transform(transform))
                {
                    modifiedByIndex[i] = dup;
                }
            }

            return modifiedByIndex;
        }

        /// <summary>
        /// Each parameter is looked up by its Name; a JObject from JSON is converted into a
        /// dictionary first, and parameters with no saved entry keep their current values.
        /// </summary>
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
        }
    }
}
