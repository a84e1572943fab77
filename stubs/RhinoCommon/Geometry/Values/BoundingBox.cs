// Stand-in for Rhino's RhinoCommon: BoundingBox (world-aligned) and Box (plane-aligned).
using System;
using System.Collections.Generic;

namespace Rhino.Geometry
{
    public struct BoundingBox
    {
        public BoundingBox(Point3d min, Point3d max)
        {
            Min = min;
            Max = max;
        }

        public BoundingBox(IEnumerable<Point3d> points)
        {
            Min = new Point3d(1, 0, 0);
            Max = new Point3d(-1, 0, 0);
            if (points == null)
            {
                return;
            }
            foreach (Point3d p in points)
            {
                this = Union(this, p);
            }
        }

        public Point3d Min { get; set; }
        public Point3d Max { get; set; }

        public static BoundingBox Empty => new BoundingBox(new Point3d(1, 0, 0), new Point3d(-1, 0, 0));

        public bool IsValid => Min.IsValid && Max.IsValid && Min.X <= Max.X && Min.Y <= Max.Y && Min.Z <= Max.Z;
        public Point3d Center => 0.5 * (Min + Max);
        public Vector3d Diagonal => Max - Min;
        public double Volume => IsValid ? Diagonal.X * Diagonal.Y * Diagonal.Z : 0.0;

        public int IsDegenerate(double tolerance)
        {
            if (!IsValid)
            {
                return 4;
            }
            Vector3d d = Diagonal;
            return (d.X <= tolerance ? 1 : 0) + (d.Y <= tolerance ? 1 : 0) + (d.Z <= tolerance ? 1 : 0);
        }

        public Point3d[] GetCorners()
        {
            Point3d a = Min, b = Max;
            return new[]
            {
                new Point3d(a.X, a.Y, a.Z), new Point3d(b.X, a.Y, a.Z), new Point3d(b.X, b.Y, a.Z), new Point3d(a.X, b.Y, a.Z),
                new Point3d(a.X, a.Y, b.Z), new Point3d(b.X, a.Y, b.Z), new Point3d(b.X, b.Y, b.Z), new Point3d(a.X, b.Y, b.Z)
            };
        }

        public Line[] GetEdges()
        {
            Point3d[] c = GetCorners();
            var edges = new Line[12];
            for (int i = 0; i < 4; i++)
            {
                edges[i] = new Line(c[i], c[(i + 1) % 4]);
                edges[i + 4] = new Line(c[i + 4], c[(i + 1) % 4 + 4]);
                edges[i + 8] = new Line(c[i], c[i + 4]);
            }
            return edges;
        }

        public void Inflate(double amount)
        {
            Inflate(amount, amount, amount);
        }

        public void Inflate(double xAmount, double yAmount, double zAmount)
        {
            if (!IsValid)
            {
                return;
            }
            Min = new Point3d(Min.X - xAmount, Min.Y - yAmount, Min.Z - zAmount);
            Max = new Point3d(Max.X + xAmount, Max.Y + yAmount, Max.Z + zAmount);
        }

        public bool Contains(BoundingBox box)
        {
            return IsValid && box.IsValid && box.Min.X >= Min.X && box.Min.Y >= Min.Y && box.Min.Z >= Min.Z
                && box.Max.X <= Max.X && box.Max.Y <= Max.Y && box.Max.Z <= Max.Z;
        }

        public void Union(BoundingBox other)
        {
            this = Union(this, other);
        }

        public static BoundingBox Union(BoundingBox a, BoundingBox b)
        {
            if (!a.IsValid)
            {
                return b;
            }
            if (!b.IsValid)
            {
                return a;
            }
            return new BoundingBox(
                new Point3d(Math.Min(a.Min.X, b.Min.X), Math.Min(a.Min.Y, b.Min.Y), Math.Min(a.Min.Z, b.Min.Z)),
                new Point3d(Math.Max(a.Max.X, b.Max.X), Math.Max(a.Max.Y, b.Max.Y), Math.Max(a.Max.Z, b.Max.Z)));
        }

        public static BoundingBox Union(BoundingBox box, Point3d point)
        {
            return point.IsValid ? Union(box, new BoundingBox(point, point)) : box;
        }

        public static BoundingBox Intersection(BoundingBox a, BoundingBox b)
        {
            if (!a.IsValid || !b.IsValid)
            {
                return Empty;
            }
            var overlap = new BoundingBox(
                new Point3d(Math.Max(a.Min.X, b.Min.X), Math.Max(a.Min.Y, b.Min.Y), Math.Max(a.Min.Z, b.Min.Z)),
                new Point3d(Math.Min(a.Max.X, b.Max.X), Math.Min(a.Max.Y, b.Max.Y), Math.Min(a.Max.Z, b.Max.Z)));
            return overlap.IsValid ? overlap : Empty;
        }

        public Brep ToBrep()
        {
            return IsValid ? new Box(this).ToBrep() : null;
        }

        public override string ToString() => $"{Min} - {Max}";
    }

    public struct Box
    {
        public Box(Plane basePlane, Interval xSize, Interval ySize, Interval zSize)
        {
            Plane = basePlane;
            X = xSize;
            Y = ySize;
            Z = zSize;
        }

        public Box(BoundingBox bbox)
        {
            Plane = Plane.WorldXY;
            X = new Interval(bbox.Min.X, bbox.Max.X);
            Y = new Interval(bbox.Min.Y, bbox.Max.Y);
            Z = new Interval(bbox.Min.Z, bbox.Max.Z);
        }

        public Plane Plane { get; set; }
        public Interval X { get; set; }
        public Interval Y { get; set; }
        public Interval Z { get; set; }

        public static Box Unset => new Box(Plane.Unset, Interval.Unset, Interval.Unset, Interval.Unset);

        public bool IsValid => Plane.IsValid && X.IsValid && Y.IsValid && Z.IsValid && X.T0 <= X.T1 && Y.T0 <= Y.T1 && Z.T0 <= Z.T1;

        private Point3d[] GetCorners()
        {
            Plane p = Plane;
            return new[]
            {
                p.PointAt(X.Min, Y.Min, Z.Min), p.PointAt(X.Max, Y.Min, Z.Min), p.PointAt(X.Max, Y.Max, Z.Min), p.PointAt(X.Min, Y.Max, Z.Min),
                p.PointAt(X.Min, Y.Min, Z.Max), p.PointAt(X.Max, Y.Min, Z.Max), p.PointAt(X.Max, Y.Max, Z.Max), p.PointAt(X.Min, Y.Max, Z.Max)
            };
        }

        public BoundingBox BoundingBox => IsValid ? new BoundingBox(GetCorners()) : BoundingBox.Empty;

        public Brep ToBrep()
        {
            if (!IsValid)
            {
                return null;
            }
            Point3d[] c = GetCorners();
            var outline = new PolylineCurve(new[] { c[0], c[1], c[2], c[3], c[0] });
            Surface side = Surface.CreateExtrusion(outline, c[4] - c[0]);
            return side?.ToBrep()?.CapPlanarHoles(RhinoMath.SqrtEpsilon);
        }
    }
}
