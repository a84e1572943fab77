// Stand-in for Rhino's RhinoCommon: Transform, a 4x4 matrix acting on homogeneous points.
using System;

namespace Rhino.Geometry
{
    public struct Transform : IEquatable<Transform>
    {
        private double[] _m;

        /// <summary>
        /// Private here, whereas RhinoCommon's Transform(double diagonalValue) constructor is
        /// public.
        /// </summary>
        private Transform(double diagonal)
        {
            _m = new double[16];
            _m[0] = _m[5] = _m[10] = _m[15] = diagonal;
        }

        private double[] M => _m ?? (_m = new double[16]);

        /// <summary>
        /// There is no range check on row or column. On a default Transform any index reads 0;
        /// otherwise [0,4] reads the [1,0] entry. RhinoCommon throws IndexOutOfRangeException for
        /// an index outside 0 to 3.
        /// </summary>
        public double this[int row, int column]
        {
            get => _m == null ? 0.0 : _m[row * 4 + column];
            set
            {
                // A copy of the array keeps struct copies independent.
                var m = (double[])M.Clone();
                m[row * 4 + column] = value;
                _m = m;
            }
        }

        public double M00 { get => this[0, 0]; set => this[0, 0] = value; }
        public double M01 { get => this[0, 1]; set => this[0, 1] = value; }
        public double M02 { get => this[0, 2]; set => this[0, 2] = value; }
        public double M03 { get => this[0, 3]; set => this[0, 3] = value; }
        public double M10 { get => this[1, 0]; set => this[1, 0] = value; }
        public double M11 { get => this[1, 1]; set => this[1, 1] = value; }
        public double M12 { get => this[1, 2]; set => this[1, 2] = value; }
        public double M13 { get => this[1, 3]; set => this[1, 3] = value; }
        public double M20 { get => this[2, 0]; set => this[2, 0] = value; }
        public double M21 { get => this[2, 1]; set => this[2, 1] = value; }
        public double M22 { get => this[2, 2]; set => this[2, 2] = value; }
        public double M23 { get => this[2, 3]; set => this[2, 3] = value; }
        public double M30 { get => this[3, 0]; set => this[3, 0] = value; }
        public double M31 { get => this[3, 1]; set => this[3, 1] = value; }
        public double M32 { get => this[3, 2]; set => this[3, 2] = value; }
        public double M33 { get => this[3, 3]; set => this[3, 3] = value; }

        public static Transform Identity => new Transform(1.0);

        public static Transform Unset
        {
            get
            {
                var t = new Transform(0.0);
                for (int i = 0; i < 16; i++)
                {
                    t._m[i] = RhinoMath.UnsetValue;
                }
                return t;
            }
        }

        public static Transform Translation(Vector3d motion)
        {
            return Translation(motion.X, motion.Y, motion.Z);
        }

        public static Transform Translation(double dx, double dy, double dz)
        {
            var t = Identity;
            t._m[3] = dx;
            t._m[7] = dy;
            t._m[11] = dz;
            return t;
        }

        public static Transform Rotation(double angleRadians, Vector3d rotationAxis, Point3d rotationCenter)
        {
            Vector3d a = rotationAxis;
            if (!a.Unitize())
            {
                return Identity;
            }
            double c = Math.Cos(angleRadians), s = Math.Sin(angleRadians), k = 1 - c;
            var r = Linear(
                c + a.X * a.X * k, a.X * a.Y * k - a.Z * s, a.X * a.Z * k + a.Y * s,
                a.Y * a.X * k + a.Z * s, c + a.Y * a.Y * k, a.Y * a.Z * k - a.X * s,
                a.Z * a.X * k - a.Y * s, a.Z * a.Y * k + a.X * s, c + a.Z * a.Z * k);
            return AboutPoint(r, rotationCenter);
        }

        public static Transform Scale(Plane plane, double xScaleFactor, double yScaleFactor, double zScaleFactor)
        {
            var s = Linear(xScaleFactor, 0, 0, 0, yScaleFactor, 0, 0, 0, zScaleFactor);
            return PlaneToPlane(Plane.WorldXY, plane) * s * PlaneToPlane(plane, Plane.WorldXY);
        }

        public static Transform PlaneToPlane(Plane plane0, Plane plane1)
        {
            Vector3d x0 = plane0.XAxis, y0 = plane0.YAxis, z0 = plane0.ZAxis;
            Vector3d x1 = plane1.XAxis, y1 = plane1.YAxis, z1 = plane1.ZAxis;
            double[] a0 = { x0.X, x0.Y, x0.Z, y0.X, y0.Y, y0.Z, z0.X, z0.Y, z0.Z };
            double[] a1 = { x1.X, x1.Y, x1.Z, y1.X, y1.Y, y1.Z, z1.X, z1.Y, z1.Z };
            var t = Identity;
            for (int r = 0; r < 3; r++)
            {
                for (int c = 0; c < 3; c++)
                {
                    t._m[r * 4 + c] = a1[r] * a0[c] + a1[3 + r] * a0[3 + c] + a1[6 + r] * a0[6 + c];
                }
            }
            Point3d moved = t * plane0.Origin;
            t._m[3] = plane1.Origin.X - moved.X;
            t._m[7] = plane1.Origin.Y - moved.Y;
            t._m[11] = plane1.Origin.Z - moved.Z;
            return t;
        }

        public static Transform Mirror(Plane mirrorPlane)
        {
            Vector3d n = mirrorPlane.ZAxis;
            n.Unitize();
            var r = Linear(1 - 2 * n.X * n.X, -2 * n.X * n.Y, -2 * n.X * n.Z,
                -2 * n.Y * n.X, 1 - 2 * n.Y * n.Y, -2 * n.Y * n.Z,
                -2 * n.Z * n.X, -2 * n.Z * n.Y, 1 - 2 * n.Z * n.Z);
            return AboutPoint(r, mirrorPlane.Origin);
        }

        public static Transform PlanarProjection(Plane plane)
        {
            Vector3d n = plane.ZAxis;
            n.Unitize();
            var r = Linear(1 - n.X * n.X, -n.X * n.Y, -n.X * n.Z,
                -n.Y * n.X, 1 - n.Y * n.Y, -n.Y * n.Z,
                -n.Z * n.X, -n.Z * n.Y, 1 - n.Z * n.Z);
            return AboutPoint(r, plane.Origin);
        }

        private static Transform Linear(double m00, double m01, double m02, double m10, double m11, double m12, double m20, double m21, double m22)
        {
            var t = Identity;
            t._m[0] = m00; t._m[1] = m01; t._m[2] = m02;
            t._m[4] = m10; t._m[5] = m11; t._m[6] = m12;
            t._m[8] = m20; t._m[9] = m21; t._m[10] = m22;
            return t;
        }

        private static Transform AboutPoint(Transform linear, Point3d center)
        {
            return Translation(center.X, center.Y, center.Z) * linear * Translation(-center.X, -center.Y, -center.Z);
        }

        public static Transform operator *(Transform a, Transform b)
        {
            var t = new Transform(0.0);
            for (int r = 0; r < 4; r++)
            {
                for (int c = 0; c < 4; c++)
                {
                    double sum = 0;
                    for (int k = 0; k < 4; k++)
                    {
                        sum += a[r, k] * b[k, c];
                    }
                    t._m[r * 4 + c] = sum;
                }
            }
            return t;
        }

        public static Point3d operator *(Transform m, Point3d p)
        {
            double x = m[0, 0] * p.X + m[0, 1] * p.Y + m[0, 2] * p.Z + m[0, 3];
            double y = m[1, 0] * p.X + m[1, 1] * p.Y + m[1, 2] * p.Z + m[1, 3];
            double z = m[2, 0] * p.X + m[2, 1] * p.Y + m[2, 2] * p.Z + m[2, 3];
            double w = m[3, 0] * p.X + m[3, 1] * p.Y + m[3, 2] * p.Z + m[3, 3];
            return w != 0.0 && w != 1.0 ? new Point3d(x / w, y / w, z / w) : new Point3d(x, y, z);
        }

        public static bool operator ==(Transform a, Transform b)
        {
            for (int i = 0; i < 16; i++)
            {
                if (a[i / 4, i % 4] != b[i / 4, i % 4])
                {
                    return false;
                }
            }
            return true;
        }

        public static bool operator !=(Transform a, Transform b) => !(a == b);

        public bool Equals(Transform other) => this == other;
        public override bool Equals(object obj) => obj is Transform t && this == t;

        public override int GetHashCode()
        {
            int h = 17;
            for (int i = 0; i < 16; i++)
            {
                h = h * 31 + this[i / 4, i % 4].GetHashCode();
            }
            return h;
        }

        public override string ToString()
        {
            return $"R0=({M00},{M01},{M02},{M03}), R1=({M10},{M11},{M12},{M13}), R2=({M20},{M21},{M22},{M23}), R3=({M30},{M31},{M32},{M33})";
        }
    }
}
