// Stand-in for Rhino's RhinoCommon: the kinds of curve (all held as polylines) and the curve enums.
using System.Collections.Generic;

namespace Rhino.Geometry
{
    public class PolylineCurve : Curve
    {
        public PolylineCurve(IEnumerable<Point3d> points) : base(points)
        {
        }
    }

    public class LineCurve : Curve
    {
        public LineCurve(Point3d from, Point3d to) : base(new[] { from, to })
        {
        }

        public LineCurve(Line line) : this(line.From, line.To)
        {
        }
    }

    /// <summary>A degree-1 NURBS curve through the polyline's vertices.</summary>
    public class NurbsCurve : Curve
    {
        internal NurbsCurve(IEnumerable<Point3d> points) : base(points)
        {
        }
    }

    public enum CurveOrientation
    {
        Undefined = 0,
        Clockwise = -1,
        CounterClockwise = 1
    }

    public enum CurveOffsetCornerStyle
    {
        None = 0,
        Sharp = 1,
        Round = 2,
        Smooth = 3
    }

    public enum PointContainment
    {
        Unset,
        Inside,
        Outside,
        Coincident
    }

    public enum RegionContainment
    {
        Disjoint = 0,
        MutualIntersection = 1,
        AInsideB = 2,
        BInsideA = 3
    }

    /// <summary>
    /// RhinoCommon's flags enum also names the six single options whose bits make up All (63); this
    /// stub defines only None and All.
    /// </summary>
    public enum CurveSimplifyOptions
    {
        None = 0,
        All = 63
    }
}
