// Stand-in for Rhino's RhinoCommon: Arc, Circle and Cylinder.
using System;

namespace Rhino.Geometry
{
    public struct Arc
    {
        public Arc(Point3d startPoint, Point3d pointOnInterior, Point3d endPoint)
        {
            // The circle through the three points, its plane's X axis towards the start and its normal the turning sense.
            Circle circle = Circle.ThroughPoints(startPoint, pointOnInterior, endPoint);
            // Only the plane and radius are kept: RhinoCommon's Arc also stores an angle interval,
            // but nothing in this stub records where the arc ends.
            Vector3d x = startPoint - circle.Center;
            Vector3d n = Vector3d.CrossProduct(pointOnInterior - startPoint, endPoint - pointOnInterior);
            Plane = new Plane(circle.Center, x, Vector3d.CrossProduct(n, x));
            Radius = circle.Radius;
        }

        public Plane Plane { get; set; }
        public double Radius { get; set; }
        public Point3d Center => Plane.Origin;
    }

    public struct Circle
    {
        public Circle(Plane plane, double radius)
        {
            Plane = plane;
            Radius = radius;
        }

        public Plane Plane { get; set; }
        public double Radius { get; set; }
        public Point3d Center => Plane.Origin;
        public bool IsValid => Plane.IsValid && Radius > RhinoMath.ZeroTolerance;

        internal static Circle ThroughPoints(Point3d a, Point3d b, Point3d c)
        {
            Vector3d ab = b - a, ac = c - a;
            Vector3d n = Vector3d.CrossProduct(ab, ac);
            double d = 2.0 * n.SquareLength;
            if (d <= RhinoMath.ZeroTolerance)
            {
                return new Circle(Plane.Unset, 0.0);
            }
            Vector3d toCenter = (ab.SquareLength * Vector3d.CrossProduct(ac, n) + ac.SquareLength * Vector3d.CrossProduct(n, ab)) / d;
            return new Circle(new Plane(a + toCenter, n), toCenter.Length);
        }

        internal Point3d[] Sample(int segments)
        {
            var points = new Point3d[segments + 1];
            for (int i = 0; i < segments; i++)
            {
                double t = 2.0 * Math.PI * i / segments;
                points[i] = Plane.PointAt(Radius * Math.Cos(t), Radius * Math.Sin(t));
            }
            points[segments] = points[0];
            return points;
        }
    }

    public struct Cylinder
    {
        public Cylinder(Circle baseCircle, double height)
        {
            BaseCircle = baseCircle;
            Height = height;
        }

        public Circle BaseCircle { get; set; }
        public double Height { get; set; }

        public Brep ToBrep(bool capBottom, bool capTop)
        {
            if (!BaseCircle.IsValid || Math.Abs(Height) <= RhinoMath.ZeroTolerance)
            {
                return null;
            }
            // RhinoCommon builds a true cylindrical surface, whereas this stub extrudes a
            // 64-segment polygon, so the side comes out faceted.
            var outline = new PolylineCurve(BaseCircle.Sample(64));
            Brep side = Surface.CreateExtrusion(outline, Height * BaseCircle.Plane.ZAxis)?.ToBrep();
            return side != null && (capBottom || capTop) ? side.CapPlanarHoles(RhinoMath.SqrtEpsilon) ?? side : side;
        }
    }
}
