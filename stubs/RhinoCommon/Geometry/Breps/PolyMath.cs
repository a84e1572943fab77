// Stand-in for Rhino's RhinoCommon: planar polygon helpers behind the polyhedral Breps.
using System;
using System.Collections.Generic;
using System.Linq;
using Clipper2Lib;

namespace Rhino.Geometry
{
    /// <summary>One planar face: loop 0 is the outer loop, the rest are holes (open point lists).
    /// Loops run in the surface's orientation; Rev marks a face turned against its surface.</summary>
    internal sealed class FaceData
    {
        internal List<List<Point3d>> Loops = new List<List<Point3d>>();
        internal bool Rev;

        internal FaceData(IEnumerable<List<Point3d>> loops = null, bool rev = false)
        {
            if (loops != null) Loops.AddRange(loops.Select(l => new List<Point3d>(l)));
            Rev = rev;
        }

        internal FaceData Copy() => new FaceData(Loops, Rev);
        internal IEnumerable<Point3d> AllPoints => Loops.SelectMany(l => l);
        internal Vector3d Normal => PolyMath.Unit(PolyMath.Newell(Loops[0]));
        internal Vector3d OrientedNormal => Rev ? -Normal : Normal;
        internal List<Point3d> Oriented(int i) => Rev ? Enumerable.Reverse(Loops[i]).ToList() : Loops[i];
        internal Frame Frame => Frame.Of(Loops[0]);

        /// <summary>Area vector of all loops in the face's orientation (holes subtract).</summary>
        internal Vector3d AreaVector
        {
            get
            {
                var n = Vector3d.Zero;
                foreach (var l in Loops) n += PolyMath.Newell(l) * 0.5;
                return Rev ? -n : n;
            }
        }

        internal void Apply(Func<Point3d, Point3d> f)
        {
            for (int i = 0; i < Loops.Count; i++) Loops[i] = Loops[i].Select(f).ToList();
        }
    }

    /// <summary>An orthonormal frame: plane coordinates of a face.</summary>
    internal struct Frame
    {
        internal Point3d O;
        internal Vector3d X, Y, Z;

        internal static Frame Of(List<Point3d> loop)
        {
            var z = PolyMath.Unit(PolyMath.Newell(loop));
            var x = Vector3d.Zero;
            for (int i = 1; i < loop.Count && x.Length < 1e-12; i++)
            {
                var d = loop[i] - loop[0];
                x = PolyMath.Unit(d - z * PolyMath.Dot(d, z));
            }
            return Make(loop[0], z, x);
        }

        internal static Frame Make(Point3d o, Vector3d z, Vector3d x)
        {
            z = PolyMath.Unit(z);
            x = PolyMath.Unit(x - z * PolyMath.Dot(x, z));
            if (x.Length < 0.5)
            {
                var a = Math.Abs(z.X) < 0.9 ? Vector3d.XAxis : Vector3d.YAxis;
                x = PolyMath.Unit(a - z * PolyMath.Dot(a, z));
            }
            return new Frame { O = o, Z = z, X = x, Y = PolyMath.Cross(z, x) };
        }

        internal PointD To2d(Point3d p)
        {
            var d = p - O;
            return new PointD(PolyMath.Dot(d, X), PolyMath.Dot(d, Y));
        }

        internal Point3d At(double u, double v) => O + X * u + Y * v;
        internal Plane Plane => new Plane(O, X, Y);
        internal double Height(Point3d p) => PolyMath.Dot(p - O, Z);
    }

    internal static class PolyMath
    {
        internal const double Weld = 1e-6;

        internal static double Dot(Vector3d a, Vector3d b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        internal static Vector3d Cross(Vector3d a, Vector3d b) =>
            new Vector3d(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        internal static Vector3d Unit(Vector3d v)
        {
            double l = v.Length;
            return l > 1e-300 ? v / l : Vector3d.Zero;
        }

        /// <summary>Newell's vector of a closed polygon: twice its area, along its normal.</summary>
        internal static Vector3d Newell(IList<Point3d> p)
        {
            double x = 0, y = 0, z = 0;
            for (int i = 0; i < p.Count; i++)
            {
                var a = p[i];
                var b = p[(i + 1) % p.Count];
                x += (a.Y - b.Y) * (a.Z + b.Z);
                y += (a.Z - b.Z) * (a.X + b.X);
                z += (a.X - b.X) * (a.Y + b.Y);
            }
            return new Vector3d(x, y, z);
        }

        /// <summary>The vertices of a curve as an open loop (closing duplicate dropped).</summary>
        internal static List<Point3d> LoopOf(Curve c)
        {
            var pts = new List<Point3d>(c.Points);
            if (pts.Count > 1 && pts[0].DistanceTo(pts[pts.Count - 1]) <= Weld) pts.RemoveAt(pts.Count - 1);
            return Clean(pts, true);
        }

        /// <summary>Drops consecutive duplicate points.</summary>
        internal static List<Point3d> Clean(List<Point3d> pts, bool closed)
        {
            var r = new List<Point3d>();
            foreach (var p in pts)
                if (r.Count == 0 || r[r.Count - 1].DistanceTo(p) > Weld) r.Add(p);
            while (closed && r.Count > 1 && r[0].DistanceTo(r[r.Count - 1]) <= Weld) r.RemoveAt(r.Count - 1);
            return r;
        }

        internal static List<Point3d> Closed(IEnumerable<Point3d> loop)
        {
            var l = loop.ToList();
            if (l.Count > 0) l.Add(l[0]);
            return l;
        }

        internal static PolylineCurve ClosedCurve(IEnumerable<Point3d> loop) => new PolylineCurve(Closed(loop));

        internal static double Area2d(PathD p) => Clipper.Area(p);

        /// <summary>0 outside, 1 inside, -1 on the boundary.</summary>
        internal static int Inside(PathD poly, PointD p, double tol)
        {
            bool inside = false;
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
            {
                PointD a = poly[i], b = poly[j];
                double ex = b.x - a.x, ey = b.y - a.y, len2 = ex * ex + ey * ey;
                double t = len2 > 0 ? Math.Max(0, Math.Min(1, ((p.x - a.x) * ex + (p.y - a.y) * ey) / len2)) : 0;
                double dx = a.x + t * ex - p.x, dy = a.y + t * ey - p.y;
                if (dx * dx + dy * dy <= tol * tol) return -1;
                if ((a.y > p.y) != (b.y > p.y) && p.x < (b.x - a.x) * (p.y - a.y) / (b.y - a.y) + a.x) inside = !inside;
            }
            return inside ? 1 : 0;
        }

        internal static bool InsideFace(FaceData f, Frame fr, Point3d p, double tol, out bool onEdge)
        {
            var q = fr.To2d(p);
            onEdge = false;
            int count = 0;
            foreach (var l in f.Loops)
            {
                int r = Inside(new PathD(l.Select(fr.To2d)), q, tol);
                if (r < 0)
                {
                    onEdge = true;
                    return true;
                }
                count += r;
            }
            return count % 2 == 1;
        }

        internal static Point3d ClosestOnSegment(Point3d a, Point3d b, Point3d p)
        {
            var d = b - a;
            double l2 = Dot(d, d);
            double t = l2 > 0 ? Math.Max(0, Math.Min(1, Dot(p - a, d) / l2)) : 0;
            return a + d * t;
        }

        /// <summary>Closest point of a planar face (with its holes) to p.</summary>
        internal static Point3d ClosestOnFace(FaceData f, Point3d p)
        {
            var fr = f.Frame;
            var q = p - fr.Z * fr.Height(p);
            if (InsideFace(f, fr, q, 0, out _)) return q;
            Point3d best = q;
            double bd = double.MaxValue;
            foreach (var l in f.Loops)
                for (int i = 0; i < l.Count; i++)
                {
                    var c = ClosestOnSegment(l[i], l[(i + 1) % l.Count], p);
                    double d = c.DistanceTo(p);
                    if (d < bd)
                    {
                        bd = d;
                        best = c;
                    }
                }
            return best;
        }

        /// <summary>Sorts closed coplanar loops into regions: each outer loop with the holes directly inside it.
        /// Outer loops keep their winding (or take <paramref name="normal"/>'s when forced); holes run opposite.</summary>
        internal static List<FaceData> Regions(List<List<Point3d>> loops, Vector3d normal, bool forceNormal)
        {
            var fr = Frame.Make(loops[0][0], normal, loops[0].Count > 1 ? loops[0][1] - loops[0][0] : Vector3d.XAxis);
            var paths = loops.Select(l => new PathD(l.Select(fr.To2d))).ToList();
            var order = Enumerable.Range(0, loops.Count).OrderByDescending(i => Math.Abs(Area2d(paths[i]))).ToList();
            var parent = new int[loops.Count];
            var depth = new int[loops.Count];
            foreach (int i in order)
            {
                parent[i] = -1;
                foreach (int j in order)
                {
                    if (j == i) break;
                    if (ContainsLoop(paths[j], paths[i]) && (parent[i] < 0 || depth[j] > depth[parent[i]])) parent[i] = j;
                }
                depth[i] = parent[i] < 0 ? 0 : depth[parent[i]] + 1;
            }
            var faces = new Dictionary<int, FaceData>();
            var result = new List<FaceData>();
            foreach (int i in order)
            {
                bool ccw = Area2d(paths[i]) > 0;
                if (depth[i] % 2 == 0)
                {
                    var outer = forceNormal && !ccw ? Enumerable.Reverse(loops[i]).ToList() : loops[i];
                    faces[i] = new FaceData(new[] { outer });
                    result.Add(faces[i]);
                }
                else
                {
                    var f = faces[parent[i]];
                    bool outerCcw = Area2d(new PathD(f.Loops[0].Select(fr.To2d))) > 0;
                    f.Loops.Add(ccw == outerCcw ? Enumerable.Reverse(loops[i]).ToList() : loops[i]);
                }
            }
            return result;
        }

        private static bool ContainsLoop(PathD outer, PathD inner)
        {
            foreach (var p in inner)
            {
                int r = Inside(outer, p, 1e-9);
                if (r >= 0) return r == 1;
            }
            var c = new PointD(inner.Average(p => p.x), inner.Average(p => p.y));
            return Inside(outer, c, 0) == 1;
        }

        /// <summary>Groups closed planar loops by the plane they lie in.</summary>
        internal static List<(Vector3d Normal, List<List<Point3d>> Loops)> ByPlane(IEnumerable<List<Point3d>> loops, double tol)
        {
            var groups = new List<(Vector3d Normal, Point3d O, List<List<Point3d>> Loops)>();
            foreach (var l in loops)
            {
                if (l.Count < 3) continue;
                var n = Unit(Newell(l));
                if (n.Length < 0.5 || l.Any(p => Math.Abs(Dot(p - l[0], n)) > tol)) continue;
                int g = groups.FindIndex(x => Math.Abs(Dot(x.Normal, n)) > 1 - 1e-9 && l.All(p => Math.Abs(Dot(p - x.O, x.Normal)) <= tol));
                if (g < 0) groups.Add((n, l[0], new List<List<Point3d>> { l }));
                else groups[g].Loops.Add(l);
            }
            return groups.Select(x => (x.Normal, x.Loops)).ToList();
        }

        /// <summary>Clips a face against clip regions given in its own frame; the result vertices are
        /// snapped back to the original or to the supplied exact points.</summary>
        internal static List<FaceData> Clip(FaceData f, Frame fr, PathsD clip, ClipType op, IEnumerable<Point3d> exact)
        {
            var snaps = f.AllPoints.Concat(exact).Select(p => (fr.To2d(p), p)).ToList();
            var subject = new PathsD(f.Loops.Select(l => new PathD(l.Select(fr.To2d))));
            var c = new ClipperD(8) { PreserveCollinear = true };
            c.AddSubject(subject);
            c.AddClip(clip);
            var tree = new PolyTreeD();
            c.Execute(op, FillRule.EvenOdd, tree);
            var result = new List<FaceData>();
            Collect(tree, p => Snap(p, fr, snaps), result, f.Rev);
            return result;
        }

        private static Point3d Snap(PointD p, Frame fr, List<(PointD Q, Point3d P)> snaps)
        {
            foreach (var s in snaps)
                if (Math.Abs(s.Q.x - p.x) <= 1e-6 && Math.Abs(s.Q.y - p.y) <= 1e-6) return s.P;
            return fr.At(p.x, p.y);
        }

        private static void Collect(PolyPathD node, Func<PointD, Point3d> lift, List<FaceData> result, bool rev)
        {
            for (int i = 0; i < node.Count; i++)
            {
                var outer = node[i];
                if (Math.Abs(Area2d(outer.Polygon)) < 1e-12) continue;
                var f = new FaceData(null, rev);
                f.Loops.Add(Clean(outer.Polygon.Select(lift).ToList(), true));
                for (int j = 0; j < outer.Count; j++)
                {
                    var hole = outer[j];
                    if (Math.Abs(Area2d(hole.Polygon)) >= 1e-12) f.Loops.Add(Clean(hole.Polygon.Select(lift).ToList(), true));
                    Collect(hole, lift, result, rev);
                }
                if (f.Loops[0].Count >= 3) result.Add(f);
            }
        }

        /// <summary>Triangles of a face in its orientation, as vertex triples.</summary>
        internal static List<Point3d[]> Triangulate(FaceData f)
        {
            var tris = new List<Point3d[]>();
            var n = f.OrientedNormal;
            if (f.Loops.Count == 1 && IsConvex(f.Loops[0], f.Normal))
            {
                var l = f.Oriented(0);
                for (int i = 1; i + 1 < l.Count; i++) tris.Add(new[] { l[0], l[i], l[i + 1] });
                return tris;
            }
            var fr = f.Frame;
            var snaps = f.AllPoints.Select(p => (fr.To2d(p), p)).ToList();
            var paths = new PathsD(f.Loops.Select(l => new PathD(l.Select(fr.To2d))));
            if (Clipper.Triangulate(paths, 8, out PathsD sol) != TriangulateResult.success) return tris;
            foreach (var t in sol)
            {
                if (t.Count != 3) continue;
                var tri = t.Select(p => Snap(p, fr, snaps)).ToArray();
                if (Dot(Newell(tri), n) < 0) tri = new[] { tri[0], tri[2], tri[1] };
                tris.Add(tri);
            }
            return tris;
        }

        private static bool IsConvex(List<Point3d> l, Vector3d n)
        {
            for (int i = 0; i < l.Count; i++)
            {
                var a = l[i];
                var b = l[(i + 1) % l.Count];
                var c = l[(i + 2) % l.Count];
                if (Dot(Cross(b - a, c - b), n) < -1e-12) return false;
            }
            return true;
        }

        /// <summary>Signed distance rule used by cuts: a vertex within eps of the plane counts as on the
        /// positive side unless <paramref name="onNegative"/>.</summary>
        internal static int Side(double d, double eps, bool onNegative) => d > eps ? 1 : d < -eps ? -1 : onNegative ? -1 : 1;

        internal static Point3d Crossing(Point3d a, Point3d b, Point3d o, Vector3d n)
        {
            if (Compare(a, b) > 0) (a, b) = (b, a);
            double da = Dot(a - o, n), db = Dot(b - o, n);
            if (da == db) return a;
            return a + (b - a) * (da / (da - db));
        }

        private static int Compare(Point3d a, Point3d b) =>
            a.X != b.X ? a.X.CompareTo(b.X) : a.Y != b.Y ? a.Y.CompareTo(b.Y) : a.Z.CompareTo(b.Z);

        /// <summary>The segments where a face meets a plane, running along plane normal x face normal.</summary>
        internal static List<(Point3d A, Point3d B)> FacePlaneSegments(FaceData f, Point3d o, Vector3d n, bool onNegative)
        {
            var dir = Cross(n, f.OrientedNormal);
            var hits = new List<(double T, Point3d P)>();
            double eps = 1e-10 * (1 + Math.Abs(Dot(o - Point3d.Origin, n)));
            foreach (var l in f.Loops)
                for (int i = 0; i < l.Count; i++)
                {
                    Point3d a = l[i], b = l[(i + 1) % l.Count];
                    double da = Dot(a - o, n), db = Dot(b - o, n);
                    if (Side(da, eps, onNegative) == Side(db, eps, onNegative)) continue;
                    var p = Math.Abs(da) <= eps ? a : Math.Abs(db) <= eps ? b : Crossing(a, b, o, n);
                    hits.Add((Dot(p - Point3d.Origin, dir), p));
                }
            hits.Sort((x, y) => x.T.CompareTo(y.T));
            var segs = new List<(Point3d, Point3d)>();
            for (int i = 0; i + 1 < hits.Count; i += 2)
                if (hits[i].P.DistanceTo(hits[i + 1].P) > Weld) segs.Add((hits[i].P, hits[i + 1].P));
            return segs;
        }

        /// <summary>Chains segments end to start into polylines; closed chains end on their first point.</summary>
        internal static List<List<Point3d>> Chain(List<(Point3d A, Point3d B)> segs, double tol)
        {
            var left = new List<(Point3d A, Point3d B)>(segs);
            var chains = new List<List<Point3d>>();
            while (left.Count > 0)
            {
                var c = new List<Point3d> { left[0].A, left[0].B };
                left.RemoveAt(0);
                for (bool grew = true; grew && left.Count > 0;)
                {
                    grew = false;
                    for (int i = 0; i < left.Count; i++)
                    {
                        var s = left[i];
                        if (c[c.Count - 1].DistanceTo(s.A) <= tol) c.Add(s.B);
                        else if (c[c.Count - 1].DistanceTo(s.B) <= tol) c.Add(s.A);
                        else if (c[0].DistanceTo(s.B) <= tol) c.Insert(0, s.A);
                        else if (c[0].DistanceTo(s.A) <= tol) c.Insert(0, s.B);
                        else continue;
                        left.RemoveAt(i);
                        grew = true;
                        break;
                    }
                }
                bool closed = c.Count > 3 && c[0].DistanceTo(c[c.Count - 1]) <= tol;
                var open = Collinear(closed ? c.Take(c.Count - 1).ToList() : c, closed);
                chains.Add(closed ? Closed(open) : open);
            }
            return chains;
        }

        /// <summary>Removes vertices lying on the straight line through their neighbours.</summary>
        internal static List<Point3d> Collinear(List<Point3d> pts, bool closed)
        {
            var r = new List<Point3d>(pts);
            for (int i = closed ? 0 : 1; r.Count > (closed ? 3 : 2) && i < (closed ? r.Count : r.Count - 1);)
            {
                var a = r[(i - 1 + r.Count) % r.Count];
                var b = r[i];
                var c = r[(i + 1) % r.Count];
                if (Cross(b - a, c - b).Length <= 1e-9 * Math.Max(1, (c - a).Length) * Math.Max(1, (c - a).Length) && Dot(b - a, c - b) > 0) r.RemoveAt(i);
                else i++;
            }
            return r;
        }
    }
}
