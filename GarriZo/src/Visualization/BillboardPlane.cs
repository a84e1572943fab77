/*
 * Builds a camera-facing plane at a world point, its Y axis following a preferred up direction
 * projected into the view so text stays upright.
 */
using Rhino.Geometry;
using System;

namespace GarriZo.Visualization
{
    /// <summary>Frame whose normal (+Z) tracks the camera for locked-face text.</summary>
    public static class BillboardPlane
    {
        /// <summary>
        /// Right-handed frame: normal +Z toward the camera; +X/+Y align text with the view.
        /// </summary>
        public static bool TryBuildTowardsCameraPlane(
            Point3d worldPoint,
            Point3d cameraLocation,
            out Plane plane,
            Vector3d preferredUp)
        {
            plane = Plane.Unset;

            var n = cameraLocation - worldPoint;
            double len = n.SquareLength;
            // A camera at the point leaves no direction, so no plane is built.
            if (len < 1e-24)
                return false;

            n /= Math.Sqrt(len);

            var up = preferredUp;
            double upLengthSquared = up.SquareLength;
            if (upLengthSquared < 1e-24)
                up = Vector3d.ZAxis;
            else
                up /= Math.Sqrt(upLengthSquared);

            // An up nearly parallel to the view would collapse the cross product, so use world Z,
            // or world X when viewing nearly along Z.
            if (Math.Abs(Vector3d.Multiply(up, n)) > 0.999)
            {
                up = Math.Abs(n.Z) < 0.9 ? Vector3d.ZAxis : Vector3d.XAxis;
            }

            var xAxis = Vector3d.CrossProduct(up, n);
            double xLen = xAxis.SquareLength;
            if (xLen < 1e-24)
                return false;

            xAxis /= Math.Sqrt(xLen);
            // Y is up projected into the plane, which makes X × Y equal the camera-facing normal.
            var yAxis = Vector3d.CrossProduct(n, xAxis);
            plane = new Plane(worldPoint, xAxis, yAxis);

            return plane.IsValid;
        }
    }
}
