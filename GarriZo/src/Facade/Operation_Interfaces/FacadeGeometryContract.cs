/*
 * Provides geometry helpers for facade modules. Placement-plane building and seam normalization
 * pass straight through to FacadeBlockEmissionService. The extrusion and offset helpers build
 * Rhino breps in world space, and the two extrusion methods move the result into the local frame
 * of a placement plane. Both extrusion methods follow the same steps: extrude the profile, convert
 * it to a brep, then transform it. The capped variant adds planar capping with an optional looser
 * retry, and it reports the step that failed as a short reason code.
 */
using System.Linq;
using Rhino.Geometry;

namespace GarriZo.Facade.Operation_Interfaces
{
    /// <summary>
    /// Facade geometry invariants:
    /// 1) Closed curves entering extrusion/offset constructors must have an explicit seam.
    /// 2) Profile-based extrusion/offset modules should not silently rely on default constructor seams.
    /// </summary>
    public static class FacadeGeometryContract
    {
        public static Plane BuildDeterministicPlacementPlane(Curve curve)
        {
            return FacadeBlockEmissionService.BuildDeterministicPlacementPlane(curve);
        }

        public static Curve NormalizeClosedCurveSeam(
            Curve source,
            Plane sourcePlane,
            double tolerance,
            out bool normalized)
        {
            return FacadeBlockEmissionService.NormalizeClosedCurveSeam(source, sourcePlane, tolerance, out normalized);
        }

        /// <summary>
        /// Creates an extrusion and transforms it to local space relative to the placement plane.
        /// </summary>
        public static bool TryCreateExtrusionBrepLocal(
            Curve profileWorld,
            Vector3d directionWorld,
            Plane placementPlane,
            out Brep localBrep)
        {
            localBrep = null;
            if (profileWorld == null)
                return false;

            // Rhino returns null when the profile cannot be extruded along the given direction,
            // and that becomes a false result.
            var surface = Surface.CreateExtrusion(profileWorld, directionWorld);
            if (surface == null)
                return false;

            var brep = surface.ToBrep();
            if (brep == null)
                return false;

            // Success depends only on the transformed copy existing; the brep is not checked for
            // being closed or valid.
            localBrep = TransformBrepToLocal(brep, placementPlane);
            return localBrep != null;
        }

        /// <summary>
        /// Creates a capped extrusion brep. Caps are planar holes filled in and the result
        /// is transformed into local space relative to the placement plane.
        /// </summary>
        public static bool TryCreateCappedExtrusionBrepLocal(
            Curve profileWorld,
            Vector3d directionWorld,
            Plane placementPlane,
            double capTolerance,
            out Brep localBrep,
            out string failureReason,
            double? relaxedCapTolerance = null)
        {
            localBrep = null;
            // failureReason stays null on success, and each failed step sets its own code, such as
            // profile_null or cap_null, so callers can tell the steps apart.
            failureReason = null;

            if (profileWorld == null)
            {
                failureReason = "profile_null";
                return false;
            }

            var surface = Surface.CreateExtrusion(profileWorld, directionWorld);
            if (surface == null)
            {
                failureReason = "surface_null";
                return false;
            }

            var brep = surface.ToBrep();
            if (brep == null)
            {
                failureReason = "brep_null";
                return false;
            }

            var capped = brep.CapPlanarHoles(capTolerance);
            // The retry happens only when the relaxed tolerance is strictly looser. For example,
            // capTolerance 0.001 with a relaxed value of 0.01 retries, while a relaxed value of
            // 0.001 or 0.0005 does not.
            if (capped == null && relaxedCapTolerance.HasValue && relaxedCapTolerance.Value > capTolerance)
                capped = brep.CapPlanarHoles(relaxedCapTolerance.Value);

            if (capped == null)
            {
                failureReason = "cap_null";
                return false;
            }

            localBrep = TransformBrepToLocal(capped, placementPlane);
            if (localBrep == null)
            {
                failureReason = "transform_null";
                return false;
            }

            return true;
        }

        public static Brep TryCreateOffsetBrepFirst(Brep source, double distance, bool solid, bool extend, double tolerance)
        {
            if (source == null)
                return null;

            // The out parameters for blends and walls are discarded. Only the first brep of the
            // returned array is kept, and a null or empty array yields null.
            var offsetBreps = Brep.CreateOffsetBrep(
                source,
                distance,
                solid,
                extend,
                tolerance,
                out _,
                out _);
            return offsetBreps?.FirstOrDefault();
        }

        private static Brep TransformBrepToLocal(Brep source, Plane placementPlane)
        {
            // Working on a duplicate means the transform leaves the source brep unchanged.
            var local = source?.DuplicateBrep();
            if (local == null)
                return null;

            // This maps the placement plane onto WorldXY, so the placement origin goes to (0,0,0)
            // and the plane's axes go to world X, Y and Z. For example, a point 2 units along the
            // placement X axis from its origin ends up at (2,0,0).
            local.Transform(Transform.PlaneToPlane(placementPlane, Plane.WorldXY));
            return local;
        }
    }
}
