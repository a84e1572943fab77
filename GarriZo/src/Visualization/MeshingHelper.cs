/*
 * Turns each brep into one display mesh, using render-quality meshing settings with edge lengths
 * and tolerance in document units. Null breps and breps that fail to mesh are skipped, so the
 * result can be shorter than the input and positions need not match.
 */
using System.Collections.Generic;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;

namespace GarriZo.Visualization
{
    public static class MeshingHelper
    {
        /// <summary>
        /// Create display meshes for breps. Non-positive edge length or tolerance falls back to
        /// defaults converted to the active document units.
        /// </summary>
        public static List<Mesh> CreateDisplayMeshes(List<Brep> breps, double maxEdgeLength = 0.0, double tolerance = 0.0)
        {
            var meshes = new List<Mesh>();
            double me = maxEdgeLength > 0 ? maxEdgeLength : DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits(10000.0);
            double tol = tolerance > 0 ? tolerance : DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits(10.0);

            var meshingParams = MeshingParameters.QualityRenderMesh;
            meshingParams.JaggedSeams = true;
            meshingParams.SimplePlanes = true;
            meshingParams.RefineGrid = true;
            meshingParams.ComputeCurvature = true;
            meshingParams.MinimumEdgeLength = DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits(0.1);
            meshingParams.MaximumEdgeLength = me;
            meshingParams.GridMinCount = 16;
            meshingParams.Tolerance = tol;
            meshingParams.RelativeTolerance = 0.01;

            foreach (var brep in breps)
            {
                if (brep == null) continue;

                // Shrinks each face's underlying surface in place, so this call modifies the
                // caller's breps.
                brep.Faces.ShrinkFaces();

                var meshContainer = Mesh.CreateFromBrep(brep, meshingParams);
                if (meshContainer == null || meshContainer.Length == 0) continue;

                var fullMesh = new Mesh();
                foreach (var m in meshContainer) fullMesh.Append(m);
                // Splits vertices wherever adjacent faces meet at more than 1 degree, so those
                // edges keep separate normals. Normals are then recomputed on the split mesh.
                fullMesh.Unweld(RhinoMath.ToRadians(1.0), true);
                fullMesh.Normals.ComputeNormals();
                fullMesh.Compact();

                meshes.Add(fullMesh);
            }

            return meshes;
        }
    }
}
