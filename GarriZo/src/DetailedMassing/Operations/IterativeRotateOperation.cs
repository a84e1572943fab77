/*
 * Applies a graded rotation about the world Z axis to every mass in the current massing, with each
 * mass's angle blended between a start and an end angle. The pivot is found once from the combined
 * footprint of all masses in base-plane coordinates, placed along the plane X span by the origin
 * parameter. Within the chosen index range, a mass's angle comes from the rotation graph evaluated
 * at the mass's height between the start and end masses. Masses before the range take the start
 * angle and masses after it take the end angle. The index limits are rewritten on every Apply, so
 * Apply must run before the index parameters hold valid bounds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GarriZo.DetailedMassing.Operation_Interfaces;
using GarriZo.Parameter_Interfaces;
using Eto.Drawing;
using Rhino;
using Rhino.Geometry;
using GarriZo.Core.Validation;

namespace GarriZo.DetailedMassing.Operations
{
    public class IterativeRotateOperation : MassingOperation
    {
        #region Parameter Setup


        GarriZo.Parameter_Interfaces.IntegerParameter _startIndex;
        GarriZo.Parameter_Interfaces.IntegerParameter _endIndex;
        GarriZo.Parameter_Interfaces.DoubleParameter _startAngleDegrees;
        GarriZo.Parameter_Interfaces.DoubleParameter _endAngleDegrees;

        /// <summary>
        /// Its value is a fraction of the combined footprint's X span that sets the pivot along the
        /// plane X axis, so 1.0 puts the pivot on the max-X edge.
        /// </summary>
        GarriZo.Parameter_Interfaces.RadioDoubleParameter _rotationOrigin;
        GarriZo.Parameter_Interfaces.BezierGraphParameter _rotationGraph;

        public override string Name => "IterativeRotateOperation";

        public override string Description => "Apply a graded rotation across a mass range using start/end angles and a graph.";

        /// <summary>
        /// Index limits begin at 0 to 100 and are narrowed to the real mass count on each Apply.
        /// The angle limits of ±360000 degrees allow many full turns.
        /// </summary>
        public IterativeRotateOperation()
        {
            _startIndex = new GarriZo.Parameter_Interfaces.IntegerParameter("Start Index", "Start Index", "Starting mass index for iterative rotation.", this, 0, 0, 100);
            _endIndex = new GarriZo.Parameter_Interfaces.IntegerParameter("End Index", "End Index", "Ending mass index for iterative rotation.", this, 0, 0, 100);
            _startAngleDegrees = new GarriZo.Parameter_Interfaces.DoubleParameter("Start Angle", "Start Angle", "Rotation angle at the start of the range (degrees).", this, 0.0, -360000, 360000);
            _endAngleDegrees = new GarriZo.Parameter_Interfaces.DoubleParameter("End Angle", "End Angle", "Rotation angle at the end of the range (degrees).", this, 0.0, -360000, 360000);
            _rotationOrigin = new GarriZo.Parameter_Interfaces.RadioDoubleParameter("Rotation Origin", "Rotation Origin", "Rotation origin along X in the input bounds.", this, 1.0, 1, 1.0);
            _rotationGraph = new GarriZo.Parameter_Interfaces.BezierGraphParameter("Rotation Graph", "Rotation Graph", "Graph controlling how rotation changes across the range.", this);
        }

        public override List<IUIParameter> GetParameters()
        {
            return new List<IUIParameter>()
            {
                _startIndex,
                _endIndex,
                _startAngleDegrees,
                _endAngleDegrees,
                _rotationOrigin,
                _rotationGraph
            };
        }

        #endregion

        public override void Apply(Massing context)
        {
            ResetIssueState();

            #region Get Context and Make Copy

            if (context?.CurrentBreps == null || context.CurrentBreps.Count == 0)
            {
                ReportIssue(RebuildErrorCode.InvalidInput, "Iterative rotate: no input geometry.");
                return;
            }

            // Duplicates keep nulls in place, so positions in InputBreps match those in
            // CurrentBreps.
            InputBreps = context.CurrentBreps.Select(b => b?.DuplicateBrep()).ToList();
            
            _startIndex.SetMax(context.CurrentBreps.Count-1);
            _endIndex.SetMax(context.CurrentBreps.Count-1);
            // An end value of 0 is read as unset and replaced by the last index, so with more than
            // one mass a range cannot end at index 0.
            if (_endIndex.Value == 0)
            {
                _endIndex.SetValue(context.CurrentBreps.Count - 1);
            }
            DebugDisplay.Clear();
            DebugColours.Clear();

            List<Brep> context_breps = context.CurrentBreps;

            int startIndex = _startIndex.Value;
            int endIndex = _endIndex.Value;
            // Reversed inputs are accepted: a start of 5 and an end of 2 become the range 2 to 5.
            if (startIndex > endIndex)
            {
                int swap = endIndex;
                endIndex = startIndex;
                startIndex = swap;
            }

            if (endIndex >= context.CurrentBreps.Count - 1)
            {
                endIndex = context.CurrentBreps.Count - 1;
            }

            if (startIndex > endIndex)
            {
                startIndex = endIndex;
            }

            int rotationRangeCount = endIndex - startIndex + 1;
            if (rotationRangeCount <= 0)
            {
                SetHasIssue(false);
                return;
            }

            Vector3d rotAxis = Vector3d.ZAxis;
            List<Brep> results = new List<Brep>();
            
            // Bounds are measured in base-plane coordinates from the non-null copies. If every
            // mass is null, the box stays invalid and Apply stops before the context is changed.
            BoundingBox combined_bounds = BoundingBox.Empty;
            foreach (Brep b in this.InputBreps)
            {
                if (b is not null)
                {
                    combined_bounds.Union(b.GetBoundingBox(context.BasePlane));
                }
            }

            if (!combined_bounds.IsValid)
            {
                ReportIssue(RebuildErrorCode.InvalidInput, "Iterative rotate: could not compute bounds from input geometry.");
                return;
            }
            
            #endregion

            #region Set up vectors
            // The pivot sits at the bottom of the combined box, so the height of the pivot does
            // not matter for a rotation about Z.
            Point3d rotPoint = context.BasePlane.PointAt(combined_bounds.Center.X, combined_bounds.Center.Y, combined_bounds.Min.Z);

            Vector3d dimVec_X = context.BasePlane.XAxis;
            dimVec_X.Unitize();
            dimVec_X *= (combined_bounds.Max.X - combined_bounds.Min.X);

            Vector3d dimVec_Y = context.BasePlane.YAxis;
            dimVec_Y.Unitize();
            dimVec_Y *= combined_bounds.Max.Y - combined_bounds.Min.Y;

            // The footprint centre is moved back by half the footprint in X and Y, then forward
            // by origin times the X span plus half the Y span. For example, with a 20 by 10
            // footprint and origin 1.0, the net shift is +10 in X and 0 in Y.
            rotPoint += -0.5 * dimVec_X;
            rotPoint += -0.5 * dimVec_Y;

            Vector3d shiftVecHalf = dimVec_X * 0.5;
            Vector3d BBvecHalf = dimVec_Y * 0.5;
            Vector3d shiftVec = dimVec_X * _rotationOrigin.Value;
            

            // With an origin of 0.5 the pivot lands on the footprint centre, and with 1.0 it lands
            // on the max-X edge.
            rotPoint += shiftVec;
            rotPoint += BBvecHalf;
            
            #endregion

            #region Build and apply rotation transforms

            double modelTolerance = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 1e-9;
            // The height range uses the world-aligned Min.Z of the start and end masses. A null
            // mass falls back to the other one, and if both are null the range is 0.
            double? startZ = context.CurrentBreps[startIndex]?.GetBoundingBox(true).Min.Z;
            double? endZ = context.CurrentBreps[endIndex]?.GetBoundingBox(true).Min.Z;
            double sortMinZ = startZ ?? endZ ?? 0.0;
            double sortMaxZ = endZ ?? startZ ?? 0.0;
            double sortRange = sortMaxZ - sortMinZ;
            // A flat range sends every mass to graph position 0, which avoids dividing by zero.
            bool sortRangeNearZero = Math.Abs(sortRange) <= modelTolerance;

            double startAngle = RhinoMath.ToRadians(_startAngleDegrees.Value);
            double endAngle = RhinoMath.ToRadians(_endAngleDegrees.Value);
            int transformedCount = 0;

            for (int i = 0; i < context.CurrentBreps.Count; i++)
            {
                Brep b = context_breps[i];
                // Null masses are dropped rather than kept, so the output list is shorter and
                // later indices shift down.
                if (b is null)
                {
                    ReportRecoverableIssue(RebuildErrorCode.OperationFailed, "Iterative rotate: encountered null brep.");
                    continue;
                }

                BoundingBox brepBox = b.GetBoundingBox(true);
                // Position in the range comes from height, not from index. With a start mass at Z
                // 0 and an end mass at Z 30, a mass at Z 15 gives 0.5. If the graph returns 0.5
                // there, angles of 0 and 90 degrees blend to 45 degrees.
                double normalized = sortRangeNearZero
                    ? 0.0
                    : (brepBox.Min.Z - sortMinZ) / sortRange;
                double graphValue = _rotationGraph.Evaluate(normalized);

                double rotAngleRadians = (1.0 - graphValue) * startAngle + graphValue * endAngle;
                // These index checks override the height blend, so masses outside the range get
                // the fixed end angles even if their heights lie inside.
                if (i > endIndex)
                {
                    rotAngleRadians = endAngle;
                }
                if (i < startIndex)
                {
                    rotAngleRadians = startAngle;
                }

                // The axis is world Z and not the base plane normal, so a tilted base plane still
                // rotates about vertical.
                Transform tf = Transform.Rotation(rotAngleRadians, rotAxis, rotPoint);

                Brep rotatedBrep = b.DuplicateBrep();
                rotatedBrep.Transform(tf);

                results.Add(rotatedBrep);
                transformedCount++;
            }

            // If nothing is produced, an error is reported and CurrentBreps is left as it was.
            if (results.Count == 0 || transformedCount == 0)
            {
                ReportIssue(
                    RebuildErrorCode.OperationFailed,
                    "Iterative rotate: no geometry was transformed.",
                    $"recoverableCount={RecoverableIssueCount}, recoverable={BuildRecoverableIssuePreview()}");
                return;
            }

            context.CurrentBreps = results;
            SetHasIssue(false);

            #endregion
        }

        /// <summary>
        /// Each parameter is restored from the entry keyed by its Name. A JSON object is first
        /// turned into a dictionary, and a missing or non-dictionary entry leaves the parameter at
        /// its current value.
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
