/*
 * Recesses or extends selected masses by scaling each one along a single base-plane axis, plane X
 * by default or plane Y when the direction flag is set. Each mass is scaled about a point placed
 * at the origin fraction along that axis of its own base-plane bounding box, with a factor chosen
 * so its span changes by the given distance. Apply resolves the selection through the same method
 * the preview uses, so a near-zero distance selects nothing and passes every mass through. The
 * preview path repeats the same geometry without reporting issues or changing the context, so a
 * change to the math in one path must be copied to the other.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using Rhino.Display;
using GarriZo.DetailedMassing.Operation_Interfaces;
using GarriZo.Parameter_Interfaces;
using GarriZo.Core.Validation;
using Rhino;

namespace GarriZo.DetailedMassing.Operations
{
    public class RecessOperation : MassingOperation, IMassingSelectionDeltaProvider
    {
        #region Parameter Setup

        IndexSetParameter _brepsToOperateOn;
        DoubleParameter _scale;
        /// <summary>
        /// Its value is a fraction along the recess axis, where 0 is the min side and 1 the max
        /// side. A value of exactly 0.5 also doubles the distance.
        /// </summary>
        RadioDoubleParameter _scaleOrigin;
        BooleanParameter _scaleDirection;
        /// <summary>
        /// Distances within this amount of zero count as no change, and they give an empty
        /// selection in both Apply and the preview.
        /// </summary>
        private const double PreviewDistanceEpsilon = 1e-6;

        public override string Name => "RecessOperation";
        public override string Description => "Recess selected masses by moving faces along a chosen direction.";

        public RecessOperation()
        {
            _brepsToOperateOn = new IndexSetParameter("Breps to Operate On", "Breps to Operate On", "Indices of breps to operate on.", this, "",0,100);
            _scaleOrigin = new RadioDoubleParameter("Scale Origin", "Scale Origin", "Scale from this UV coordinate.", this, 1.0, 1, 1.0);
            _scaleDirection = new BooleanParameter("Recess Direction", "Flip Direction", "Direction of recess.", this, false);
            _scale = new DoubleParameter("Distance", "Distance", "The distance to recess.", this, 0.0, -100000, 100000);

        }

        public override List<IUIParameter> GetParameters()
        {
            return new List<IUIParameter> { _brepsToOperateOn, _scaleDirection, _scaleOrigin, _scale };
        }

        #endregion

        #region Main Apply Method

        public override void Apply(Massing context)
        {
            ResetIssueState();

            if (context?.CurrentBreps == null || context.CurrentBreps.Count == 0)
            {
                ReportIssue(GarriZo.Core.Validation.RebuildErrorCode.InvalidInput, "Recess: no input geometry.");
                return;
            }

            // Every entry is duplicated with no null check, so the input list must hold no null
            // masses.
            InputBreps = context.CurrentBreps.Select(b => b.DuplicateBrep()).ToList();
            DebugDisplay.Clear();
            DebugColours.Clear();
            int countBreps = _brepsToOperateOn.Count;
            
            List<Brep> results = new List<Brep>();
            Vector3d scaleDir = _scaleDirection.Value ? new Vector3d(context.BasePlane.YAxis) : new Vector3d(context.BasePlane.XAxis);
            // A degenerate base-plane axis stops Apply with an input error before anything is
            // selected.
            if (scaleDir.IsZero)
            {
                ReportIssue(RebuildErrorCode.InvalidInput, "Recess: direction axis is invalid.");
                return;
            }

            scaleDir.Unitize();
            
            // The resolver is bound to the current masses so symbolic tokens in the index set
            // resolve against this run's list. The range is then narrowed to valid positions.
            _brepsToOperateOn.SetSymbolResolver(token => context.ResolveIndexSetSymbolToken(token, context.CurrentBreps));
            _brepsToOperateOn.SetMax(context.CurrentBreps.Count - 1);
            List<int> targetIndices = GetSelectedIndicesForPreview(context, context.CurrentBreps).ToList();
            int selectedCount = 0;
            int transformedCount = 0;

            for (int x = 0; x < InputBreps.Count; x++)
            {
                if (!targetIndices.Contains(x))
                {
                    // Unselected masses are passed through as the same objects, not as copies.
                    results.Add(context.CurrentBreps[x]);
                    continue;
                }

                selectedCount++;
                
                Plane plane = context.BasePlane;

                // bbox in local plane coordinates
                BoundingBox bbox_local = context.CurrentBreps[x].GetBoundingBox(plane);


                double origin = _scaleOrigin.Value;
                

                double mid_loc_x = 0.5 * (bbox_local.Min.X + bbox_local.Max.X);
                double mid_loc_z = 0.5 * (bbox_local.Min.Y + bbox_local.Max.Y);

                double origin_loc_x = mid_loc_x;
                double origin_loc_z = mid_loc_z;

                bool toggle = _scaleDirection.Value;
                if (!toggle)
                {
                    // Along the recess axis the origin is min plus span times the fraction, and
                    // the other axis stays centred. For example, a span from 0 to 10 with an
                    // origin of 1.0 places it at 10.
                    origin_loc_x = bbox_local.Min.X + (bbox_local.Max.X - bbox_local.Min.X) * origin;
                    origin_loc_z = mid_loc_z;
                }
                else
                {
                    origin_loc_x = mid_loc_x;
                    origin_loc_z = bbox_local.Min.Y + (bbox_local.Max.Y - bbox_local.Min.Y) * origin;
                }

                // The scale plane keeps the base plane's axes but moves its origin to the point on
                // the base plane itself. Only one axis is scaled, so height is untouched.
                Point3d originLocal = plane.PointAt(origin_loc_x, origin_loc_z);
                Plane plane_2 = plane;
                plane_2.Origin = originLocal;
                
                double s = _scale.Value;
                
                // Calculate relative scale using local bounds
                if (RhinoMath.EpsilonEquals(origin, 0.5, 1e-9))
                {
                    s *= 2;
                }
                
                double axisLengthBeforeScale = !toggle
                    ? bbox_local.Max.X - bbox_local.Min.X
                    : bbox_local.Max.Y - bbox_local.Min.Y;
                // A mass with no span along the axis cannot be scaled by a ratio. It is reported
                // as recoverable and copied through unchanged.
                if (axisLengthBeforeScale <= RhinoDoc.ActiveDoc.ModelAbsoluteTolerance)
                {
                    ReportRecoverableIssue(
                        RebuildErrorCode.OperationFailed,
                        "Recess: selected mass had zero span in the recess axis.");
                    results.Add(context.CurrentBreps[x].DuplicateBrep());
                    continue;
                }

                // The factor makes the new span equal the old span plus the distance. A span of 10
                // with a distance of -2 gives 0.8, so the side away from the origin moves in by 2.
                // At origin 0.5 the distance is doubled to -4, giving 0.6, and each side moves in
                // by 2.
                double relativeScale = (axisLengthBeforeScale + s) / axisLengthBeforeScale;
                Transform transform = !_scaleDirection.Value ? Transform.Scale(plane_2, relativeScale, 1, 1) : Transform.Scale(plane_2, 1, relativeScale, 1);

                // Duplicate and transform in place
                Brep currBrep = context.CurrentBreps[x].DuplicateBrep();
                currBrep.Transform(transform);
                results.Add(currBrep);
                transformedCount++;



            }
            // An error is raised only when masses were selected and every one of them failed. The
            // context then keeps its previous geometry.
            if (selectedCount > 0 && transformedCount == 0)
            {
                ReportIssue(
                    RebuildErrorCode.OperationFailed,
                    "Recess: no selected masses could be transformed.",
                    $"selected={selectedCount}, recoverableCount={RecoverableIssueCount}, recoverable={BuildRecoverableIssuePreview()}");
                return;
            }

            if (results.Count == 0)
            {
                ReportIssue(GarriZo.Core.Validation.RebuildErrorCode.OperationFailed, "Recess: no output geometry generated.");
                return;
            }

            context.CurrentBreps = results;
            SetHasIssue(false);

        }

        /// <summary>
        /// Returns the distinct indices the index set resolves to against the given list. When the
        /// distance is near zero or there are no masses, it returns an empty set, which Apply reads
        /// as nothing to recess. Calling it rebinds the index parameter's resolver and its bounds.
        /// </summary>
        public HashSet<int> GetSelectedIndicesForPreview(Massing context, IReadOnlyList<Brep> breps)
        {
            if (_scale == null || Math.Abs(_scale.Value) <= PreviewDistanceEpsilon)
                return new HashSet<int>();
            if (context == null || breps == null || breps.Count == 0)
                return new HashSet<int>();

            _brepsToOperateOn.SetSymbolResolver(token => context.ResolveIndexSetSymbolToken(token, breps.ToList()));
            _brepsToOperateOn.SetMin(0);
            _brepsToOperateOn.SetMax(breps.Count - 1);
            return _brepsToOperateOn.GetIndices()
                .Distinct()
                .ToHashSet();
        }

        /// <summary>
        /// Builds the recessed copy for each selected index, keyed by index, using the same origin,
        /// doubling and factor rules as Apply. Indices out of range, null masses, masses with zero
        /// span and failed transforms are skipped silently, and the context is never modified.
        /// </summary>
        public Dictionary<int, Brep> BuildPreviewPostBreps(Massing context, IReadOnlyList<Brep> sourceBreps, IEnumerable<int> selectedIndices)
        {
            var output = new Dictionary<int, Brep>();
            if (_scale == null || Math.Abs(_scale.Value) <= PreviewDistanceEpsilon)
                return output;
            if (context == null || sourceBreps == null)
                return output;

            var targetSet = new HashSet<int>(selectedIndices ?? Enumerable.Empty<int>());
            if (targetSet.Count == 0)
                return output;

            Plane plane = context.BasePlane;
            double origin = _scaleOrigin.Value;
            bool toggle = _scaleDirection.Value;
            double s = _scale.Value;
            // Without an active document, a small epsilon stands in for the model tolerance.
            double modelTolerance = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? RhinoMath.SqrtEpsilon;

            foreach (int index in targetSet)
            {
                if (index < 0 || index >= sourceBreps.Count)
                    continue;

                Brep sourceBrep = sourceBreps[index];
                if (sourceBrep is null)
                    continue;

                BoundingBox bbox_local = sourceBrep.GetBoundingBox(plane);
                double mid_loc_x = 0.5 * (bbox_local.Min.X + bbox_local.Max.X);
                double mid_loc_z = 0.5 * (bbox_local.Min.Y + bbox_local.Max.Y);

                double origin_loc_x = mid_loc_x;
                double origin_loc_z = mid_loc_z;
                if (!toggle)
                {
                    origin_loc_x = bbox_local.Min.X + (bbox_local.Max.X - bbox_local.Min.X) * origin;
                    origin_loc_z = mid_loc_z;
                }
                else
                {
                    origin_loc_x = mid_loc_x;
                    origin_loc_z = bbox_local.Min.Y + (bbox_local.Max.Y - bbox_local.Min.Y) * origin;
                }

                Point3d originLocal = plane.PointAt(origin_loc_x, origin_loc_z);
                Plane plane_2 = plane;
                plane_2.Origin = originLocal;

                double effectiveScale = s;
                if (RhinoMath.EpsilonEquals(origin, 0.5, 1e-9))
                    effectiveScale *= 2.0;

                double axisLengthBeforeScale = !toggle
                    ? bbox_local.Max.X - bbox_local.Min.X
                    : bbox_local.Max.Y - bbox_local.Min.Y;

                if (axisLengthBeforeScale <= modelTolerance)
                    continue;

                double relativeScale = (axisLengthBeforeScale + effectiveScale) / axisLengthBeforeScale;
                Transform transform = !_scaleDirection.Value
                    ? Transform.Scale(plane_2, relativeScale, 1, 1)
                    : Transform.Scale(plane_2, 1, relativeScale, 1);

                Brep transformed = sourceBrep.DuplicateBrep();
                // A copy is stored only when Transform reports success, so the dictionary may hold
                // fewer entries than the selection.
                if (transformed.Transform(transform))
                    output[index] = transformed;
            }

            return output;
        }

        #endregion

        /// <summary>
        /// Each parameter is restored from the entry keyed by its Name. JSON objects are converted
        /// to dictionaries, and absent or other-typed entries leave the parameter unchanged.
        /// </summary>
        public override void FromSaveData(Dictionary<string, object> parameters)
        {
            foreach (GarriZo.Parameter_Interfaces.IUIParameter param in GetParameters())
            {
                if (parameters.TryGetValue(param.Name, out object v))
                {
                    if (v is Newtonsoft.Json.Linq.JObject jObj)
                        v = jObj.ToObject<Dictionary<string, object>>();

                    if (v is Dictionary<string, object> dict)
                        param.LoadData(dict);
                }
            }
        }
    }
}
