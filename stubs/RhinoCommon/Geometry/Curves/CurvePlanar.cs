// Stand-in for Rhino's RhinoCommon: planar curve work (planes, containment, orientation, offsets, booleans through Clipper2).
using System;
using System.Collections.Generic;
using System.Linq;
using Clipper2Lib;

namespace Rhino.Geometry
{
    public abstract partial class Curve
    {
        // Plane coordinates of a point: u, v along the axes and w along the normal.
        internal static PointD ToUV(Plane plane, Point3d p, out double w)
        {
            var d = p - plane.Origin;
            w = d * plane.ZAxis;
            return new PointD(d * plane.XAxis, d * plane.YAxis);
        }

        internal static PathD ToPath(Plane plane, IList<Point3d> pts)
        {
            var path = new PathD(pts.Count);
            foreach (var p in pts)
                path.Add(ToUV(plane, p, out _));
            if (path.Count > 1 && pts[0].DistanceTo(pts[pts.Count - 1]) <= RhinoMath.ZeroTolerance * 1000)
                path.RemoveAt(path.Count - 1);
            return path;
        }

        internal static PolylineCurve FromPath(Plane plane, PathD path, double w, bool close)
        {
            var pts = path.Select(q => plane.PointAt(q.x, q.y) + plane.ZAxis * w).ToList();
            if (close && pts.Count > 0)
                pts.Add(pts[0]);
            return new PolylineCurve(pts);
        }

        // Sample points of an arc in a plane, at most 5 degrees apart, both ends included.
        internal static List<Point3d> ArcPoints(Plane plane, double radius, double angle0, double angle1)
        {
            int n = Math.Max(2, (int)Math.Ceiling(Math.Abs(angle1 - angle0) / RhinoMath.ToRadians(5.0)));
            var pts = new List<Point3d>(n + 1);
            for (int i = 0; i <= n; i++)
            {
                double a = angle0 + (angle1 - angle0) * i / n;
                pts.Add(plane.Origin + plane.XAxis * (radius * Math.Cos(a)) + plane.YAxis * (radius * Math.Sin(a)));
            }
            return pts;
        }

        private static int Digits(double tolerance)
        {
            double tol = tolerance > 0.0 ? tolerance : 1e-6;
            return Math.Max(0, Math.Min(8, (int)Math.Ceiling(-Math.Log10(tol)) + 1));
        }

        /// <summary>The plane through the curve's start (Newell normal, pointing up where it can); a straight curve gets a plane holding it.</summary>
        public bool TryGetPlane(out Plane plane, double tolerance = RhinoMath.ZeroTolerance)
        {
            plane = Plane.Unset;
            if (Points.Count < 2)
                return false;
            var origin = Points[0];
            var n = Vector3d.Zero;
            for (int i = 0; i < Points.Count; i++)
            {
                var a = Points[i] - origin;
                var b = Points[(i + 1) % Points.Count] - origin;
                n += Vector3d.CrossProduct(a, b);
            }
            var x = Points.Select(p => p - origin).OrderByDescending(v => v.Length).First();
            double extent = x.Length;
            if (!x.Unitize())
                return false;
            if (n.Length <= 1e-9 * extent * extent || !n.Unitize())
            {
                // A straight curve: the plane holds the line and is as upright as it can be.
                var far = Points.OrderByDescending(p => (p - origin - x * ((p - origin) * x)).Length).First();
                var off = far - origin - x * ((far - origin) * x);
                n = off.Length > tolerance ? Vector3d.CrossProduct(x, off) : Vector3d.ZAxis - x * x.Z;
                if (!n.Unitize())
                    n = Vector3d.CrossProduct(x, Vector3d.XAxis);
                if (!n.Unitize())
                    return false;
            }
            if (n.Z < 0.0)
                n = -n;
            var candidate = new Plane(origin, n);
            if (Points.Any(p => Math.Abs(candidate.DistanceTo(p)) > Math.Max(tolerance, RhinoMath.ZeroTolerance)))
                return false;
            plane = candidate;
            return true;
        }

        public bool IsPlanar(double tolerance = RhinoMath.ZeroTolerance) => TryGetPlane(out _, tolerance);

        public bool IsInPlane(Plane testPlane, double tolerance = RhinoMath.ZeroTolerance)
        {
            return Points.Count > 0 && Points.All(p => Math.Abs(testPlane.DistanceTo(p)) <= tolerance);
        }

        internal double SignedArea(Plane plane)
        {
            return Clipper.Area(ToPath(plane, Points));
        }

        public CurveOrientation ClosedCurveOrientation(Plane upPlane)
        {
            if (!IsClosed)
                return CurveOrientation.Undefined;
            double area = SignedArea(upPlane);
            return area > RhinoMath.ZeroTolerance ? CurveOrientation.CounterClockwise
                : area < -RhinoMath.ZeroTolerance ? CurveOrientation.Clockwise : CurveOrientation.Undefined;
        }

        public CurveOrientation ClosedCurveOrientation(Vector3d upDirection)
        {
            return Points.Count > 0 ? ClosedCurveOrientation(new Plane(Points[0], upDirection)) : CurveOrientation.Undefined;
        }

        private static double SegmentDistance(PointD p, PointD a, PointD b)
        {
            double dx = b.x - a.x, dy = b.y - a.y, l2 = dx * dx + dy * dy;
            double f = l2 > 0.0 ? Math.Max(0.0, Math.Min(1.0, ((p.x - a.x) * dx + (p.y - a.y) * dy) / l2)) : 0.0;
            double ex = a.x + f * dx - p.x, ey = a.y + f * dy - p.y;
            return Math.Sqrt(ex * ex + ey * ey);
        }

        private static double Cross(PointD o, PointD a, PointD b) => (a.x - o.x) * (b.y - o.y) - (a.y - o.y) * (b.x - o.x);

        private static double SegmentsDistance(PointD a, PointD b, PointD c, PointD d)
        {
            double d1 = Cross(c, d, a), d2 = Cross(c, d, b), d3 = Cross(a, b, c), d4 = Cross(a, b, d);
            if (((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0)) && ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0)))
                return 0.0;
            return Math.Min(Math.Min(SegmentDistance(a, c, d), SegmentDistance(b, c, d)), Math.Min(SegmentDistance(c, a, b), SegmentDistance(d, a, b)));
        }

        private static double BoundaryDistance(PointD p, PathD loop)
        {
            double best = double.MaxValue;
            for (int i = 0; i < loop.Count; i++)
                best = Math.Min(best, SegmentDistance(p, loop[i], loop[(i + 1) % loop.Count]));
            return best;
        }

        private static bool InsideLoop(PointD p, PathD loop)
        {
            bool inside = false;
            for (int i = 0, j = loop.Count - 1; i < loop.Count; j = i++)
            {
                var a = loop[i];
                var b = loop[j];
                if ((a.y > p.y) != (b.y > p.y) && p.x < (b.x - a.x) * (p.y - a.y) / (b.y - a.y) + a.x)
                    inside = !inside;
            }
            return inside;
        }

        public PointContainment Contains(Point3d testPoint, Plane plane, double tolerance)
        {
            if (!IsClosed || !testPoint.IsValid || !plane.IsValid)
                return PointContainment.Unset;
            var loop = ToPath(plane, Points);
            var p = ToUV(plane, testPoint, out _);
            if (BoundaryDistance(p, loop) <= tolerance)
                return PointContainment.Coincident;
            return InsideLoop(p, loop) ? PointContainment.Inside : PointContainment.Outside;
        }

        public static RegionContainment PlanarClosedCurveRelationship(Curve curveA, Curve curveB, Plane testPlane, double tolerance)
        {
            if (curveA == null || curveB == null || !curveA.IsClosed || !curveB.IsClosed)
                return RegionContainment.Disjoint;
            var a = ToPath(testPlane, curveA.Points);
            var b = ToPath(testPlane, curveB.Points);
            for (int i = 0; i < a.Count; i++)
            {
                for (int j = 0; j < b.Count; j++)
                {
                    if (SegmentsDistance(a[i], a[(i + 1) % a.Count], b[j], b[(j + 1) % b.Count]) <= tolerance)
                        return RegionContainment.MutualIntersection;
                }
            }
            if (InsideLoop(a[0], b))
                return RegionContainment.AInsideB;
            return InsideLoop(b[0], a) ? RegionContainment.BInsideA : RegionContainment.Disjoint;
        }

        /// <summary>
        /// Offsets in the plane; a positive distance goes to the left of the curve's direction seen
        /// from the plane's normal. Closed curves go through Clipper2; open ones are offset segment by
        /// segment with their corners met (sharp) or rounded.
        /// </summary>
        public Curve[] Offset(Plane plane, double distance, double tolerance, CurveOffsetCornerStyle cornerStyle)
        {
            if (Points.Count < 2 || !plane.IsValid || !IsValid)
                return null;
            ToUV(plane, Points[0], out double w);
            // Only Round and Smooth give rounded, arc-sampled corners in this stub, and every
            // other style, Chamfer included, gives mitred corners, whereas RhinoCommon cuts
            // Chamfer corners with a straight segment.
            bool round = cornerStyle == CurveOffsetCornerStyle.Round || cornerStyle == CurveOffsetCornerStyle.Smooth;
            var path = ToPath(plane, Points);
            if (IsClosed)
            {
                bool ccw = Clipper.Area(path) > 0.0;
                if (!ccw)
                    path.Reverse();
                var tol = Math.Max(tolerance, RhinoMath.SqrtEpsilon);
                var solution = Clipper.InflatePaths(new PathsD { path }, ccw ? -distance : distance, round ? JoinType.Round : JoinType.Miter,
                    EndType.Polygon, 1000.0, Digits(tolerance), tol);
                var start = ToUV(plane, Points[0], out _);
                var curves = new List<Curve>();
                foreach (var loop in solution.Where(l => l.Count >= 3))
                {
                    if (Clipper.IsPositive(loop) != ccw)
                        loop.Reverse();
                    int first = Enumerable.Range(0, loop.Count).OrderBy(i => Math.Pow(loop[i].x - start.x, 2) + Math.Pow(loop[i].y - start.y, 2)).First();
                    var ordered = new PathD(loop.Skip(first).Concat(loop.Take(first)));
                    curves.Add(FromPath(plane, ordered, w, true));
                }
                return curves.ToArray();
            }
            var pts = new List<PointD> { path[0] };
            foreach (var q in path.Skip(1))
            {
                if (Math.Abs(q.x - pts[pts.Count - 1].x) + Math.Abs(q.y - pts[pts.Count - 1].y) > RhinoMath.ZeroTolerance)
                    pts.Add(q);
            }
            if (pts.Count < 2)
                return null;
            var dirs = new List<PointD>();
            for (int i = 0; i < pts.Count - 1; i++)
            {
                double dx = pts[i + 1].x - pts[i].x, dy = pts[i + 1].y - pts[i].y, l = Math.Sqrt(dx * dx + dy * dy);
                dirs.Add(new PointD(dx / l, dy / l));
            }
            // Left normal of a direction (dx, dy) is (-dy, dx).
            PointD Shift(PointD p, PointD d) => new PointD(p.x - d.y * distance, p.y + d.x * distance);
            var result = new PathD { Shift(pts[0], dirs[0]) };
            for (int i = 1; i < pts.Count - 1; i++)
            {
                PointD a = dirs[i - 1], b = dirs[i];
                double turn = a.x * b.y - a.y * b.x;
                PointD endPrev = Shift(pts[i], a), startNext = Shift(pts[i], b);
                if (Math.Abs(turn) < 1e-12)
                {
                    result.Add(endPrev);
                }
                else if (round && turn * distance < 0.0)
                {
                    double a0 = Math.Atan2(endPrev.y - pts[i].y, endPrev.x - pts[i].x);
                    double a1 = Math.Atan2(startNext.y - pts[i].y, startNext.x - pts[i].x);
                    double sweep = a1 - a0;
                    while (sweep > Math.PI) sweep -= 2 * Math.PI;
                    while (sweep < -Math.PI) sweep += 2 * Math.PI;
                    int n = Math.Max(2, (int)Math.Ceiling(Math.Abs(sweep) / RhinoMath.ToRadians(5.0)));
                    for (int k = 0; k <= n; k++)
                    {
                        double ang = a0 + sweep * k / n;
                        result.Add(new PointD(pts[i].x + Math.Abs(distance) * Math.Cos(ang), pts[i].y + Math.Abs(distance) * Math.Sin(ang)));
                    }
                }
                else
                {
                    // The two offset lines meet where endPrev + a*s = startNext + b*r.
                    double s = ((startNext.x - endPrev.x) * b.y - (startNext.y - endPrev.y) * b.x) / turn;
                    result.Add(new PointD(endPrev.x + a.x * s, endPrev.y + a.y * s));
                }
            }
            result.Add(Shift(pts[pts.Count - 1], dirs[dirs.Count - 1]));
            return new Curve[] { FromPath(plane, result, w, false) };
        }

        /// <summary>Offsets a curve lying on a planar face within the face's plane (positive to the left about the face normal).</summary>
        public Curve[] OffsetOnSurface(BrepFace face, double distance, double fittingTolerance)
        {
            if (face == null)
                return null;
            // Only a planar face is handled here, by offsetting in its plane, or else in the
            // curve's own plane, whereas RhinoCommon offsets along the face's surface and so also
            // works on curved faces.
            if (!face.TryGetPlane(out Plane plane, Math.Max(fittingTolerance, RhinoMath.SqrtEpsilon)) && !TryGetPlane(out plane, fittingTolerance))
                return null;
            return Offset(plane, distance, fittingTolerance, CurveOffsetCornerStyle.Sharp);
        }

        // The common plane of closed curves, or false when they don't share one within tolerance.
        private static bool TryCommonPlane(IList<Curve> curves, double tolerance, out Plane plane)
        {
            plane = Plane.Unset;
            if (curves.Count == 0 || curves.Any(c => c == null || !c.IsClosed) || !curves[0].TryGetPlane(out plane, Math.Max(tolerance, RhinoMath.SqrtEpsilon)))
                return false;
            var pl = plane;
            return curves.All(c => c.IsInPlane(pl, Math.Max(tolerance, RhinoMath.SqrtEpsilon)));
        }

        private static Curve[] Boolean(ClipType type, IList<Curve> subjects, IList<Curve> clips, double tolerance)
        {
            if (!TryCommonPlane(subjects.Concat(clips).ToList(), tolerance, out var plane))
                return Array.Empty<Curve>();
            PathsD Paths(IList<Curve> curves) => new PathsD(curves.Select(c =>
            {
                var path = ToPath(plane, c.Points);
                if (!Clipper.IsPositive(path))
                    path.Reverse();
                return path;
            }));
            int digits = Digits(tolerance);
            var solution = type == ClipType.Union
                ? Clipper.Union(Paths(subjects), new PathsD(), FillRule.NonZero, digits)
                : Clipper.Difference(Paths(subjects), Paths(clips), FillRule.NonZero, digits);
            return solution.Where(l => l.Count >= 3).Select(l => (Curve)FromPath(plane, l, 0.0, true)).ToArray();
        }

        public static Curve[] CreateBooleanUnion(IEnumerable<Curve> curves, double tolerance)
        {
            return Boolean(ClipType.Union, (curves ?? Enumerable.Empty<Curve>()).ToList(), new List<Curve>(), tolerance);
        }

        public static Curve[] CreateBooleanDifference(Curve curveA, Curve curveB, double tolerance)
        {
            return Boolean(ClipType.Difference, new[] { curveA }, new[] { curveB }, tolerance);
        }
    }
}
