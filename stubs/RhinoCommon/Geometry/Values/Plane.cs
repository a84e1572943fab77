// Stand-in for Rhino's RhinoCommon: Plane and PlaneFitResult.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Rhino.Geometry
{
    public enum PlaneFitResult
    {
        Success = 0,
        Inconclusive = 1,
        Failure = -1
    }

    public struct Plane : IEquatable<Plane>
    {
        public Plane(Plane other)
        {
            this = other;
        }

        public Plane(Point3d origin, Vector3d normal)
        {
            Vector3d z = normal;
            z.Unitize();
            // The X axis is the cross of the normal with the world axis least aligned to it; a Z normal keeps world X.
            Vector3d x = Math.Abs(z.Z) >= Math.Abs(z.X) && Math.Abs(z.Z) >= Math.Abs(z.Y)
                ? new Vector3d(z.Z, 0, -z.X)
                : new Vector3d(-z.Y, z.X, 0);
            x.Unitize();
            Origin = origin;
            XAxis = x;
            YAxis = Vector3d.CrossProduct(z, x);
            ZAxis = z;
        }

        public Plane(Point3d origin, Vector3d xDirection, Vector3d yDirection)
        {
            Vector3d x = xDirection;
            x.Unitize();
            Vector3d z = Vector3d.CrossProduct(x, yDirection);
            z.Unitize();
            Origin = origin;
            XAxis = x;
            YAxis = Vector3d.CrossProduct(z, x);
            ZAxis = z;
        }

        public Point3d Origin { get; set; }
        public Vector3d XAxis { get; set; }
        public Vector3d YAxis { get; set; }
        public Vector3d ZAxis { get; set; }

        [JsonIgnore]
        public double OriginX
        {
            get => Origin.X;
            set => Origin = new Point3d(value, Origin.Y, Origin.Z);
        }

        [JsonIgnore]
        public double OriginY
        {
            get => Origin.Y;
            set => Origin = new Point3d(Origin.X, value, Origin.Z);
        }

        [JsonIgnore]
        public double OriginZ
        {
            get => Origin.Z;
            set => Origin = new Point3d(Origin.X, Origin.Y, value);
        }

        [JsonIgnore]
        public Vector3d Normal => ZAxis;

        public static Plane WorldXY => new Plane { Origin = Point3d.Origin, XAxis = Vector3d.XAxis, YAxis = Vector3d.YAxis, ZAxis = Vector3d.ZAxis };
        public static Plane Unset => new Plane { Origin = Point3d.Unset, XAxis = Vector3d.Unset, YAxis = Vector3d.Unset, ZAxis = Vector3d.Unset };

        [JsonIgnore]
        public bool IsValid
        {
            get
            {
                if (!Origin.IsValid || !XAxis.IsValid || !YAxis.IsValid || !ZAxis.IsValid)
                {
                    return false;
                }
                const double tol = RhinoMath.SqrtEpsilon;
                return Math.Abs(XAxis.Length - 1) <= tol && Math.Abs(YAxis.Length - 1) <= tol && Math.Abs(ZAxis.Length - 1) <= tol
                    && Math.Abs(XAxis * YAxis) <= tol && Math.Abs(YAxis * ZAxis) <= tol && Math.Abs(ZAxis * XAxis) <= tol
                    && Vector3d.CrossProduct(XAxis, YAxis) * ZAxis > 0;
            }
        }

        public Point3d PointAt(double u, double v)
        {
            return Origin + u * XAxis + v * YAxis;
        }

        public Point3d PointAt(double u, double v, double w)
        {
            return Origin + u * XAxis + v * YAxis + w * ZAxis;
        }

        public Point3d ClosestPoint(Point3d point)
        {
            return point - DistanceTo(point) * ZAxis;
        }

        public double DistanceTo(Point3d point)
        {
            return (point - Origin) * ZAxis;
        }

        public bool RemapToPlaneSpace(Point3d ptSample, out Point3d ptPlane)
        {
            Vector3d d = ptSample - Origin;
            ptPlane = new Point3d(d * XAxis, d * YAxis, d * ZAxis);
            return IsValid && ptSample.IsValid;
        }

        public void Flip()
        {
            Vector3d x = XAxis;
            XAxis = YAxis;
            YAxis = x;
            ZAxis = -ZAxis;
        }

        public bool Translate(Vector3d delta)
        {
            if (!delta.IsValid)
            {
                return false;
            }
            Origin += delta;
            return true;
        }

        public bool Transform(Transform xform)
        {
            Point3d origin = xform * Origin;
            Vector3d x = xform * (Origin + XAxis) - origin;
            Vector3d y = xform * (Origin + YAxis) - origin;
            Plane result = new Plane(origin, x, y);
            if (!result.IsValid)
            {
                return false;
            }
            this = result;
            return true;
        }

        public static PlaneFitResult FitPlaneToPoints(IEnumerable<Point3d> points, out Plane plane)
        {
            plane = Unset;
            Point3d[] pts = points?.Where(p => p.IsValid).ToArray() ?? new Point3d[0];
            if (pts.Length < 2)
            {
                return PlaneFitResult.Failure;
            }
            Point3d c = Point3d.Origin;
            foreach (Point3d p in pts)
            {
                c += p;
            }
            c /= pts.Length;
            var m = new double[3, 3];
            foreach (Point3d p in pts)
            {
                double[] d = { p.X - c.X, p.Y - c.Y, p.Z - c.Z };
                for (int i = 0; i < 3; i++)
                {
                    for (int j = 0; j < 3; j++)
                    {
                        m[i, j] += d[i] * d[j];
                    }
                }
            }
            SymmetricEigen(m, out double[] values, out Vector3d[] vectors);
            // values are ascending: the normal is the direction of least spread, X the direction of most.
            if (values[2] <= RhinoMath.ZeroTolerance)
            {
                return PlaneFitResult.Failure;
            }
            plane = new Plane(c, vectors[2], Vector3d.CrossProduct(vectors[0], vectors[2]));
            return values[1] <= RhinoMath.ZeroTolerance * values[2] ? PlaneFitResult.Inconclusive : PlaneFitResult.Success;
        }

        private static void SymmetricEigen(double[,] a, out double[] values, out Vector3d[] vectors)
        {
            // Cyclic Jacobi rotations until the off-diagonal part vanishes.
            var v = new double[3, 3] { { 1, 0, 0 }, { 0, 1, 0 }, { 0, 0, 1 } };
            for (int sweep = 0; sweep < 50; sweep++)
            {
                double off = Math.Abs(a[0, 1]) + Math.Abs(a[0, 2]) + Math.Abs(a[1, 2]);
                if (off <= 1e-300)
                {
                    break;
                }
                for (int p = 0; p < 2; p++)
                {
                    for (int q = p + 1; q < 3; q++)
                    {
                        if (a[p, q] == 0)
                        {
                            continue;
                        }
                        double theta = (a[q, q] - a[p, p]) / (2 * a[p, q]);
                        double t = Math.Sign(theta == 0 ? 1 : theta) / (Math.Abs(theta) + Math.Sqrt(theta * theta + 1));
                        double cs = 1 / Math.Sqrt(t * t + 1), sn = t * cs;
                        for (int k = 0; k < 3; k++)
                        {
                            double akp = a[k, p], akq = a[k, q];
                            a[k, p] = cs * akp - sn * akq;
                            a[k, q] = sn * akp + cs * akq;
                        }
                        for (int k = 0; k < 3; k++)
                        {
                            double apk = a[p, k], aqk = a[q, k];
                            a[p, k] = cs * apk - sn * aqk;
                            a[q, k] = sn * apk + cs * aqk;
                        }
                        for (int k = 0; k < 3; k++)
                        {
                            double vkp = v[k, p], vkq = v[k, q];
                            v[k, p] = cs * vkp - sn * vkq;
                            v[k, q] = sn * vkp + cs * vkq;
                        }
                    }
                }
            }
            int[] order = new[] { 0, 1, 2 }.OrderBy(i => a[i, i]).ToArray();
            values = order.Select(i => a[i, i]).ToArray();
            vectors = order.Select(i => new Vector3d(v[0, i], v[1, i], v[2, i])).ToArray();
        }

        public static bool operator ==(Plane a, Plane b) => a.Origin == b.Origin && a.XAxis == b.XAxis && a.YAxis == b.YAxis && a.ZAxis == b.ZAxis;
        public static bool operator !=(Plane a, Plane b) => !(a == b);

        public bool Equals(Plane other) => this == other;
        public override bool Equals(object obj) => obj is Plane p && this == p;
        public override int GetHashCode() => Origin.GetHashCode() ^ (XAxis.GetHashCode() * 31) ^ (YAxis.GetHashCode() * 17);
        public override string ToString() => $"Origin={Origin} XAxis={XAxis}, YAxis={YAxis}, ZAxis={ZAxis}";
    }
}
