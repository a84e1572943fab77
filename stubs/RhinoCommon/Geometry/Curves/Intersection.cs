// Stand-in for Rhino's RhinoCommon: curve intersections.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Rhino.Geometry.Intersect
{
    public class IntersectionEvent
    {
        public Point3d PointA { get; internal set; }
        public Point3d PointB { get; internal set; }
        public double ParameterA { get; internal set; }
        public double ParameterB { get; internal set; }
    }

    public class CurveIntersections : IEnumerable<IntersectionEvent>
    {
        private readonly List<IntersectionEvent> _events = new List<IntersectionEvent>();

        internal CurveIntersections(IEnumerable<IntersectionEvent> events)
        {
            _events.AddRange(events);
        }

        public int Count => _events.Count;

        public IntersectionEvent this[int index] => _events[index];

        public IEnumerator<IntersectionEvent> GetEnumerator() => _events.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public static partial class Intersection
    {
        /// <summary>Points where two segments of the curve that are not neighbours come within tolerance.</summary>
        public static CurveIntersections CurveSelf(Curve curve, double tolerance)
        {
            if (curve == null)
                return null;
            // Unlike RhinoCommon, which intersects the curve itself and can also report overlap
            // events, this stub treats the curve as the polyline through its Points and reports
            // only point events where segments that are not neighbours come within tolerance.
            var pts = new List<Point3d>();
            foreach (var p in curve.Points)
            {
                if (pts.Count == 0 || pts[pts.Count - 1].DistanceTo(p) > RhinoMath.ZeroTolerance)
                    pts.Add(p);
            }
            int n = pts.Count - 1;
            bool closed = curve.IsClosed;
            var events = new List<IntersectionEvent>();
            var cum = new double[pts.Count];
            for (int i = 1; i < pts.Count; i++)
                cum[i] = cum[i - 1] + pts[i - 1].DistanceTo(pts[i]);
            for (int i = 0; i < n; i++)
            {
                for (int j = i + 2; j < n; j++)
                {
                    if (closed && i == 0 && j == n - 1)
                        continue;
                    if (!SegmentClosest(pts[i], pts[i + 1], pts[j], pts[j + 1], out double fa, out double fb, out Point3d pa, out Point3d pb)
                        || pa.DistanceTo(pb) > tolerance)
                        continue;
                    events.Add(new IntersectionEvent
                    {
                        PointA = pa,
                        PointB = pb,
                        ParameterA = curve.ParameterAtLength(cum[i] + fa * (cum[i + 1] - cum[i])),
                        ParameterB = curve.ParameterAtLength(cum[j] + fb * (cum[j + 1] - cum[j]))
                    });
                }
            }
            return new CurveIntersections(events);
        }

        // Closest points of segments ab and cd, with their fractions along each.
        internal static bool SegmentClosest(Point3d a, Point3d b, Point3d c, Point3d d, out double s, out double t, out Point3d pa, out Point3d pb)
        {
            Vector3d u = b - a, v = d - c, w = a - c;
            double uu = u * u, uv = u * v, vv = v * v, uw = u * w, vw = v * w, den = uu * vv - uv * uv;
            s = den > 1e-14 * uu * vv ? Math.Max(0.0, Math.Min(1.0, (uv * vw - vv * uw) / den)) : 0.0;
            t = vv > 0.0 ? Math.Max(0.0, Math.Min(1.0, (vw + s * uv) / vv)) : 0.0;
            s = uu > 0.0 ? Math.Max(0.0, Math.Min(1.0, (t * uv - uw) / uu)) : 0.0;
            pa = a + u * s;
            pb = c + v * t;
            return uu > 0.0 && vv > 0.0;
        }
    }
}
