// Stand-in for Rhino's RhinoCommon: Interval and Line.
using System;

namespace Rhino.Geometry
{
    public struct Interval
    {
        public Interval(double t0, double t1)
        {
            T0 = t0;
            T1 = t1;
        }

        public double T0 { get; set; }
        public double T1 { get; set; }

        public static Interval Unset => new Interval(RhinoMath.UnsetValue, RhinoMath.UnsetValue);

        public double Min => Math.Min(T0, T1);
        public double Max => Math.Max(T0, T1);
        public double Mid => 0.5 * (T0 + T1);
        public double Length => T1 - T0;
        public bool IsValid => RhinoMath.IsValidDouble(T0) && RhinoMath.IsValidDouble(T1);

        public double ParameterAt(double normalizedParameter)
        {
            return (1.0 - normalizedParameter) * T0 + normalizedParameter * T1;
        }

        public override string ToString() => $"{T0},{T1}";
    }

    public struct Line
    {
        public Line(Point3d from, Point3d to)
        {
            From = from;
            To = to;
        }

        public Point3d From { get; set; }
        public Point3d To { get; set; }

        public static Line Unset => new Line(Point3d.Unset, Point3d.Unset);

        public bool IsValid => From.IsValid && To.IsValid && From != To;
        public Vector3d Direction => To - From;
        public double Length => From.DistanceTo(To);

        public Point3d PointAt(double t)
        {
            return From + t * (To - From);
        }

        public NurbsCurve ToNurbsCurve()
        {
            return IsValid ? new NurbsCurve(new[] { From, To }) : null;
        }

        public override string ToString() => $"{From},{To}";
    }
}
