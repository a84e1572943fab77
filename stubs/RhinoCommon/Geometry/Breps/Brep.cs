// Stand-in for Rhino's RhinoCommon: Brep as a list of planar polygon faces.
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry.Collections;
using static Rhino.Geometry.PolyMath;

namespace Rhino.Geometry
{
    public enum BrepLoopType { Unknown = 0, Outer = 1, Inner = 2, Slit = 3, CurveOnSurface = 4, PointOnSurface = 5 }
    public enum BrepSolidOrientation { Unknown = -2, Inward = -1, None = 0, Outward = 1 }
    public enum PipeCapMode { None = 0, Flat = 1, Round = 2 }
    public enum RailType { DistanceFromEdge = 0, RollingBall = 1, DistanceBetweenRails = 2 }
    public enum BlendType { Fillet = 0, Chamfer = 1, Blend = 2 }
    public enum LoftType { Normal = 0, Loose = 1, Tight = 2, Straight = 3, Developable = 4, Uniform = 5 }

    public enum Continuity
    {
        None = 0, C0_continuous = 1, C1_continuous = 2, C2_continuous = 3, G1_continuous = 4, G2_continuous = 5,
        C0_locus_continuous = 6, C1_locus_continuous = 7, C2_locus_continuous = 8, G1_locus_continuous = 9,
        G2_locus_continuous = 10, Cinfinity_continuous = 11, Gsmooth_continuous = 12
    }

    public class Brep : GeometryBase
    {
        internal readonly List<FaceData> Data = new List<FaceData>();
        [NonSerialized]
        private Topology _topo;

        public Brep()
        {
        }

        internal Brep(IEnumerable<FaceData> faces)
        {
            Data.AddRange(faces.Where(f => f.Loops.Count > 0 && f.Loops[0].Count >= 3));
        }

        internal Topology Topo => _topo ?? (_topo = new Topology(this));
        internal void Changed() => _topo = null;

        public override Rhino.DocObjects.ObjectType ObjectType => Rhino.DocObjects.ObjectType.Brep;
        public BrepFaceList Faces => new BrepFaceList(this);
        public BrepEdgeList Edges => new BrepEdgeList(this);
        public BrepVertexList Vertices => new BrepVertexList(this);

        public bool IsSolid => Data.Count > 0 && Topo.Uses.All(u => u.Count == 2);

        public BrepSolidOrientation SolidOrientation
        {
            get
            {
                if (!IsSolid) return BrepSolidOrientation.None;
                double v = SignedVolume(out _);
                return v > 0 ? BrepSolidOrientation.Outward : v < 0 ? BrepSolidOrientation.Inward : BrepSolidOrientation.Unknown;
            }
        }

        public override bool IsValid => Data.Count > 0 && Data.All(f => f.Loops[0].Count >= 3 && f.AllPoints.All(p => p.IsValid) && f.AreaVector.Length > 0);

        public Brep DuplicateBrep()
        {
            var copy = new Brep(Data.Select(f => f.Copy()));
            copy.CopyUserDataFrom(this);
            return copy;
        }

        public override GeometryBase Duplicate() => DuplicateBrep();

        public override BoundingBox GetBoundingBox(bool accurate) => BoxOf(Data.SelectMany(f => f.AllPoints));

        internal static BoundingBox BoxOf(IEnumerable<Point3d> pts)
        {
            var list = pts.ToList();
            if (list.Count == 0) return BoundingBox.Empty;
            return new BoundingBox(new Point3d(list.Min(p => p.X), list.Min(p => p.Y), list.Min(p => p.Z)),
                new Point3d(list.Max(p => p.X), list.Max(p => p.Y), list.Max(p => p.Z)));
        }

        public override bool Transform(Transform xform)
        {
            var o = xform * Point3d.Origin;
            var det = Dot(Cross(xform * new Point3d(1, 0, 0) - o, xform * new Point3d(0, 1, 0) - o), xform * new Point3d(0, 0, 1) - o);
            foreach (var f in Data)
            {
                f.Apply(p => xform * p);
                if (det < 0) f.Loops = f.Loops.Select(l => Enumerable.Reverse(l).ToList()).ToList();
            }
            Changed();
            return true;
        }

        /// <summary>Reverses every face's orientation.</summary>
        public void Flip()
        {
            foreach (var f in Data) f.Rev = !f.Rev;
            Changed();
        }

        public double GetVolume() => IsSolid ? Math.Abs(SignedVolume(out _)) : 0.0;

        /// <summary>Volume by the divergence theorem over fan triangles of each oriented loop.</summary>
        internal double SignedVolume(out Point3d centroid)
        {
            double v = 0, cx = 0, cy = 0, cz = 0;
            var r = Data.Count > 0 ? Data[0].Loops[0][0] : Point3d.Origin;
            foreach (var f in Data)
                for (int i = 0; i < f.Loops.Count; i++)
                {
                    var l = f.Oriented(i);
                    for (int k = 1; k + 1 < l.Count; k++)
                    {
                        Vector3d a = l[0] - r, b = l[k] - r, c = l[k + 1] - r;
                        double t = Dot(a, Cross(b, c)) / 6.0;
                        v += t;
                        cx += t * (a.X + b.X + c.X) / 4;
                        cy += t * (a.Y + b.Y + c.Y) / 4;
                        cz += t * (a.Z + b.Z + c.Z) / 4;
                    }
                }
            centroid = v != 0 ? r + new Vector3d(cx / v, cy / v, cz / v) : Point3d.Unset;
            return v;
        }

        /// <summary>Ray count through the faces; points within the tolerance of a face count as inside
        /// unless strictly inside is asked.</summary>
        public bool IsPointInside(Point3d point, double tolerance, bool strictlyIn)
        {
            if (!IsSolid) return false;
            if (Data.Any(f => ClosestOnFace(f, point).DistanceTo(point) <= tolerance)) return !strictlyIn;
            var dir = Unit(new Vector3d(0.5773, 0.5774, 0.5772));
            int hits = 0;
            foreach (var f in Data)
            {
                var fr = f.Frame;
                double den = Dot(dir, fr.Z);
                if (Math.Abs(den) < 1e-12) continue;
                double t = -fr.Height(point) / den;
                if (t > 0 && InsideFace(f, fr, point + dir * t, 0, out _)) hits++;
            }
            return hits % 2 == 1;
        }

        public Curve[] DuplicateEdgeCurves() => DuplicateEdgeCurves(false);

        public Curve[] DuplicateEdgeCurves(bool nakedOnly)
        {
            var t = Topo;
            return Enumerable.Range(0, t.EdgeV.Count).Where(i => !nakedOnly || t.Uses[i].Count == 1)
                .Select(i => (Curve)new PolylineCurve(new[] { t.V[t.EdgeV[i].A], t.V[t.EdgeV[i].B] })).ToArray();
        }

        /// <summary>Makes neighbouring faces agree in orientation; closed results face outward.</summary>
        internal void Orient()
        {
            var t = Topo;
            var seen = new bool[Data.Count];
            for (int s = 0; s < Data.Count; s++)
            {
                if (seen[s]) continue;
                seen[s] = true;
                var queue = new Queue<int>(new[] { s });
                while (queue.Count > 0)
                {
                    int f = queue.Dequeue();
                    foreach (var uses in t.FaceEdges[f].Select(e => t.Uses[e]).Where(u => u.Count == 2))
                    {
                        var mine = uses.First(u => u.Face == f);
                        var other = uses.First(u => !ReferenceEquals(u, mine));
                        if (other.Face == f || seen[other.Face]) continue;
                        seen[other.Face] = true;
                        bool fwdMine = mine.Forward ^ Data[f].Rev, fwdOther = other.Forward ^ Data[other.Face].Rev;
                        if (fwdMine == fwdOther) Data[other.Face].Rev = !Data[other.Face].Rev;
                        queue.Enqueue(other.Face);
                    }
                }
            }
            Changed();
            if (IsSolid && SignedVolume(out _) < 0) Flip();
        }

        /// <summary>Moves points closer than the tolerance onto one location.</summary>
        internal static void WeldPoints(List<FaceData> faces, double tol)
        {
            var welded = new PointWeld(tol);
            Func<Point3d, Point3d> snap = p => welded.Points[welded.IndexOf(p)];
            foreach (var f in faces)
            {
                f.Apply(snap);
                f.Loops = f.Loops.Select(l => Clean(l, true)).Where(l => l.Count >= 3).ToList();
            }
            faces.RemoveAll(f => f.Loops.Count == 0);
        }

        /// <summary>Closes naked edge loops that lie in a plane with planar faces.</summary>
        public Brep CapPlanarHoles(double tolerance)
        {
            var result = DuplicateBrep();
            result.Orient();
            var t = result.Topo;
            var naked = new List<(Point3d A, Point3d B)>();
            for (int e = 0; e < t.EdgeV.Count; e++)
            {
                if (t.Uses[e].Count != 1) continue;
                var u = t.Uses[e][0];
                bool fwd = u.Forward ^ result.Data[u.Face].Rev;
                var (a, b) = t.EdgeV[e];
                naked.Add(fwd ? (t.V[b], t.V[a]) : (t.V[a], t.V[b]));
            }
            if (naked.Count == 0) return result;
            var loops = DirectedLoops(naked).Where(l => l.Count >= 3).ToList();
            int added = 0;
            foreach (var g in ByPlane(loops, Math.Max(tolerance, Weld)))
            {
                var faces = Regions(g.Loops, g.Normal, false);
                result.Data.AddRange(faces);
                added += faces.Count;
            }
            if (added == 0) return null;
            result.Changed();
            result.Orient();
            return result;
        }

        private static List<List<Point3d>> DirectedLoops(List<(Point3d A, Point3d B)> segs)
        {
            var loops = new List<List<Point3d>>();
            var left = new List<(Point3d A, Point3d B)>(segs);
            while (left.Count > 0)
            {
                var loop = new List<Point3d> { left[0].A };
                var end = left[0].B;
                left.RemoveAt(0);
                while (end.DistanceTo(loop[0]) > Weld)
                {
                    int i = left.FindIndex(s => s.A.DistanceTo(end) <= Weld);
                    if (i < 0) break;
                    loop.Add(end);
                    end = left[i].B;
                    left.RemoveAt(i);
                }
                if (end.DistanceTo(loop[0]) <= Weld) loops.Add(loop);
            }
            return loops;
        }

        /// <summary>Merges the faces lying in one plane with the same orientation into as few faces as their union needs.</summary>
        public bool MergeCoplanarFaces(double tolerance) => MergeCoplanarFaces(tolerance, RhinoMath.ToRadians(1.0));

        public bool MergeCoplanarFaces(double tolerance, double angleTolerance)
        {
            var groups = new List<List<FaceData>>();
            foreach (var f in Data)
            {
                var n = f.OrientedNormal;
                var g = groups.FirstOrDefault(x => Dot(x[0].OrientedNormal, n) >= Math.Cos(angleTolerance)
                    && f.AllPoints.All(p => Math.Abs(x[0].Frame.Height(p)) <= Math.Max(tolerance, Weld)));
                if (g == null) groups.Add(new List<FaceData> { f });
                else g.Add(f);
            }
            if (groups.All(g => g.Count == 1)) return false;
            var merged = new List<FaceData>();
            foreach (var g in groups)
            {
                if (g.Count == 1)
                {
                    merged.Add(g[0]);
                    continue;
                }
                var fr = g[0].Frame;
                var clip = new Clipper2Lib.PathsD(g.Skip(1).SelectMany(f => f.Loops).Select(l => new Clipper2Lib.PathD(l.Select(fr.To2d))));
                var first = g[0];
                var parts = Clip(first, fr, clip, Clipper2Lib.ClipType.Union, g.Skip(1).SelectMany(f => f.AllPoints));
                merged.AddRange(parts.Count > 0 ? parts : g);
            }
            Data.Clear();
            Data.AddRange(merged);
            Changed();
            return true;
        }

        /// <summary>Cuts by the planes of planar cutters; the pieces are returned open, as cut.</summary>
        public Brep[] Split(IEnumerable<Brep> cutters, double intersectionTolerance)
        {
            var pieces = new List<Brep> { DuplicateBrep() };
            bool cut = false;
            foreach (var c in cutters ?? Enumerable.Empty<Brep>())
            {
                if (c == null || c.Data.Count == 0) continue;
                var fr = c.Data[0].Frame;
                // Rhino splits by the true intersection with any cutter Brep. Here a cutter is
                // used only when all of its points lie in the plane of its first face, and it acts
                // as an unbounded plane; any other cutter is skipped.
                if (c.Data.SelectMany(f => f.AllPoints).Any(p => Math.Abs(fr.Height(p)) > Math.Max(intersectionTolerance, Weld))) continue;
                var next = new List<Brep>();
                foreach (var p in pieces)
                {
                    var halves = p.SplitByPlane(fr.O, fr.Z);
                    cut |= halves.Count > 1;
                    next.AddRange(halves);
                }
                pieces = next;
            }
            return cut ? pieces.ToArray() : new Brep[0];
        }

        /// <summary>Splits faces by the closed curves lying in their plane: the part inside each curve and the
        /// part outside it become separate pieces. Faces no curve splits stay joined.</summary>
        public Brep[] Split(IEnumerable<Curve> splitters, double intersectionTolerance)
        {
            double tol = Math.Max(intersectionTolerance, Weld);
            var loops = (splitters ?? Enumerable.Empty<Curve>()).Where(c => c != null && c.IsClosed).Select(LoopOf).Where(l => l.Count >= 3).ToList();
            var kept = new List<FaceData>();
            var pieces = new List<Brep>();
            foreach (var f in Data)
            {
                var fr = f.Frame;
                var parts = new List<FaceData> { f.Copy() };
                foreach (var l in loops.Where(l => l.All(p => Math.Abs(fr.Height(p)) <= tol)))
                {
                    var region = new Clipper2Lib.PathsD { new Clipper2Lib.PathD(l.Select(fr.To2d)) };
                    parts = parts.SelectMany(p =>
                    {
                        var inside = Clip(p, fr, region, Clipper2Lib.ClipType.Intersection, l);
                        var outside = Clip(p, fr, region, Clipper2Lib.ClipType.Difference, l);
                        return inside.Count > 0 && outside.Count > 0 ? inside.Concat(outside).ToList() : new List<FaceData> { p };
                    }).ToList();
                }
                if (parts.Count > 1) pieces.AddRange(parts.Select(p => new Brep(new[] { p })));
                else kept.Add(f.Copy());
            }
            if (pieces.Count == 0) return new Brep[0];
            return (kept.Count > 0 ? Components(kept) : new List<Brep>()).Concat(pieces).ToArray();
        }

        internal List<Brep> SplitByPlane(Point3d o, Vector3d n)
        {
            var above = Halve(o, n, true);
            var below = Halve(o, n, false);
            if (above.Count == 0 || below.Count == 0) return new List<Brep> { this };
            return Components(below).Concat(Components(above)).ToList();
        }

        /// <summary>The faces (or their parts) on one side of a plane.</summary>
        internal List<FaceData> Halve(Point3d o, Vector3d n, bool positive)
        {
            double eps = 1e-10 * (1 + Math.Abs(Dot(o - Point3d.Origin, n)));
            var result = new List<FaceData>();
            foreach (var f in Data)
            {
                var d = f.AllPoints.Select(p => Dot(p - o, n)).ToList();
                bool hasPos = d.Any(x => x > eps), hasNeg = d.Any(x => x < -eps);
                if (!hasPos && !hasNeg)
                {
                    if ((Dot(f.OrientedNormal, n) < 0) == positive) result.Add(f.Copy());
                    continue;
                }
                if (!hasNeg || !hasPos)
                {
                    if (hasPos == positive) result.Add(f.Copy());
                    continue;
                }
                var fr = f.Frame;
                var exact = new List<Point3d>();
                foreach (var l in f.Loops)
                    for (int i = 0; i < l.Count; i++)
                    {
                        Point3d a = l[i], b = l[(i + 1) % l.Count];
                        double da = Dot(a - o, n), db = Dot(b - o, n);
                        if ((da > eps && db < -eps) || (da < -eps && db > eps)) exact.Add(Crossing(a, b, o, n));
                    }
                result.AddRange(Clip(f, fr, HalfPlane(f, fr, o, positive ? n : -n), Clipper2Lib.ClipType.Intersection, exact));
            }
            return result;
        }

        private static Clipper2Lib.PathsD HalfPlane(FaceData f, Frame fr, Point3d o, Vector3d n)
        {
            var pts = f.AllPoints.Select(fr.To2d).ToList();
            double m = 1 + pts.Max(p => Math.Max(Math.Abs(p.x), Math.Abs(p.y))) * 2;
            var square = new[] { new Point3d(-m, -m, 0), new Point3d(m, -m, 0), new Point3d(m, m, 0), new Point3d(-m, m, 0) };
            double d0 = Dot(fr.O - o, n), du = Dot(fr.X, n), dv = Dot(fr.Y, n);
            Func<Point3d, double> d = p => d0 + du * p.X + dv * p.Y;
            var poly = new Clipper2Lib.PathD();
            for (int i = 0; i < 4; i++)
            {
                Point3d a = square[i], b = square[(i + 1) % 4];
                double da = d(a), db = d(b);
                if (da >= 0) poly.Add(new Clipper2Lib.PointD(a.X, a.Y));
                if ((da >= 0) != (db >= 0))
                {
                    var p = a + (b - a) * (da / (da - db));
                    poly.Add(new Clipper2Lib.PointD(p.X, p.Y));
                }
            }
            return new Clipper2Lib.PathsD { poly };
        }

        /// <summary>Groups faces into Breps by shared edges.</summary>
        internal static List<Brep> Components(List<FaceData> faces)
        {
            var all = new Brep(faces);
            var comp = Enumerable.Range(0, all.Data.Count).ToArray();
            Func<int, int> find = null;
            find = i => comp[i] == i ? i : comp[i] = find(comp[i]);
            foreach (var uses in all.Topo.Uses)
                foreach (var u in uses.Skip(1))
                    comp[find(u.Face)] = find(uses[0].Face);
            return Enumerable.Range(0, all.Data.Count).GroupBy(find).Select(g => new Brep(g.Select(i => all.Data[i]))).ToList();
        }

        /// <summary>Side faces swept by a polyline moved along a vector.</summary>
        internal static Brep Extrude(List<Point3d> pts, bool closed, Vector3d dir)
        {
            var faces = new List<FaceData>();
            int n = closed ? pts.Count : pts.Count - 1;
            for (int i = 0; i < n; i++)
            {
                Point3d a = pts[i], b = pts[(i + 1) % pts.Count];
                if (a.DistanceTo(b) <= Weld) continue;
                faces.Add(new FaceData(new[] { new List<Point3d> { a, b, b + dir, a + dir } }));
            }
            return new Brep(faces.Where(f => Newell(f.Loops[0]).Length > 1e-12));
        }

        public static Brep[] CreatePlanarBreps(Curve inputLoop, double tolerance) => CreatePlanarBreps(new[] { inputLoop }, tolerance);

        /// <summary>One Brep per region bounded by closed coplanar curves; curves inside others become holes.</summary>
        public static Brep[] CreatePlanarBreps(IEnumerable<Curve> inputLoops, double tolerance)
        {
            var loops = (inputLoops ?? Enumerable.Empty<Curve>()).Where(c => c != null && c.IsClosed).Select(LoopOf).ToList();
            var result = ByPlane(loops, Math.Max(tolerance, Weld)).SelectMany(g => Regions(g.Loops, g.Normal, false)).Select(f => new Brep(new[] { f })).ToArray();
            return result.Length > 0 ? result : null;
        }

        /// <summary>Joins Breps that share edges (within the tolerance) into one Brep each.</summary>
        public static Brep[] JoinBreps(IEnumerable<Brep> brepsToJoin, double tolerance)
        {
            var faces = (brepsToJoin ?? Enumerable.Empty<Brep>()).Where(b => b != null).SelectMany(b => b.Data.Select(f => f.Copy())).ToList();
            if (faces.Count == 0) return null;
            WeldPoints(faces, Math.Max(tolerance, Weld));
            var parts = Components(faces);
            foreach (var p in parts) p.Orient();
            return parts.ToArray();
        }

        /// <summary>The inputs' faces together: faces met by an opposite twin are dropped, the rest joined.</summary>
        public static Brep[] CreateBooleanUnion(IEnumerable<Brep> breps, double tolerance)
        {
            // Rhino computes a true union of overlapping solids. Here nothing is intersected: only
            // face pairs that coincide after welding and face opposite ways are removed, and
            // everything else is rejoined as it was.
            var list = (breps ?? Enumerable.Empty<Brep>()).Where(b => b != null).ToList();
            if (list.Count == 0) return null;
            var faces = list.SelectMany(b => b.Data.Select(f => f.Copy())).ToList();
            WeldPoints(faces, Math.Max(tolerance, Weld));
            var keys = faces.Select(f => string.Join(";", f.AllPoints.Select(p => p.ToString()).OrderBy(s => s, StringComparer.Ordinal))).ToList();
            var drop = new HashSet<int>();
            for (int i = 0; i < faces.Count; i++)
                for (int j = i + 1; j < faces.Count; j++)
                    if (!drop.Contains(i) && !drop.Contains(j) && keys[i] == keys[j] && Dot(faces[i].OrientedNormal, faces[j].OrientedNormal) < 0)
                    {
                        drop.Add(i);
                        drop.Add(j);
                    }
            var parts = Components(faces.Where((f, i) => !drop.Contains(i)).ToList());
            foreach (var p in parts) p.Orient();
            return parts.ToArray();
        }

        public static Brep[] CreateBooleanDifference(Brep firstBrep, Brep secondBrep, double tolerance) =>
            CreateBooleanDifference(new[] { firstBrep }, new[] { secondBrep }, tolerance);

        /// <summary>A first input lying wholly inside a second one is removed; the others are returned as they are.</summary>
        public static Brep[] CreateBooleanDifference(IEnumerable<Brep> firstSet, IEnumerable<Brep> secondSet, double tolerance)
        {
            // Rhino subtracts the second set's volume from each first Brep. Here nothing is cut: a
            // first Brep is dropped only when all of its vertices and face centroids test inside
            // one solid of the second set, and any other first Brep comes back as a copy.
            var second = (secondSet ?? Enumerable.Empty<Brep>()).Where(b => b != null && b.IsSolid).ToList();
            var result = new List<Brep>();
            foreach (var a in (firstSet ?? Enumerable.Empty<Brep>()).Where(b => b != null))
            {
                bool swallowed = second.Any(b => a.Topo.V.All(p => b.IsPointInside(p, tolerance, false))
                    && a.Data.All(f => b.IsPointInside(FaceCentroid(f), tolerance, false)));
                if (!swallowed) result.Add(a.DuplicateBrep());
            }
            return result.ToArray();
        }

        internal static Point3d FaceCentroid(FaceData f)
        {
            var tris = Triangulate(f);
            double w = 0, x = 0, y = 0, z = 0;
            foreach (var t in tris)
            {
                double a = Newell(t).Length;
                w += a;
                x += a * (t[0].X + t[1].X + t[2].X) / 3;
                y += a * (t[0].Y + t[1].Y + t[2].Y) / 3;
                z += a * (t[0].Z + t[1].Z + t[2].Z) / 3;
            }
            return w > 0 ? new Point3d(x / w, y / w, z / w) : f.Loops[0][0];
        }

        /// <summary>The section of the Brep by a plane, as joined polylines.</summary>
        public static Curve[] CreateContourCurves(Brep brepToContour, Plane sectionPlane)
        {
            if (brepToContour == null) return new Curve[0];
            var n = Unit(sectionPlane.Normal);
            var segs = brepToContour.Data.SelectMany(f => FacePlaneSegments(f, sectionPlane.Origin, n, false)).ToList();
            return Chain(segs, Weld * 10).Where(c => c.Count >= 2).Select(c => (Curve)new PolylineCurve(c)).ToArray();
        }

        /// <summary>A polyhedral Brep has no rounded blends to add: the input comes back unchanged.</summary>
        public static Brep[] CreateFilletEdges(Brep brep, IEnumerable<int> edgeIndices, IEnumerable<double> startRadii, IEnumerable<double> endRadii,
            BlendType blendType, RailType railType, double tolerance)
        {
            // Rhino builds fillet, chamfer or blend surfaces along the given edges. This stub
            // ignores the edges, radii, blend type, rail type and tolerance, and returns only a
            // copy of the input.
            return brep == null ? null : new[] { brep.DuplicateBrep() };
        }

        /// <summary>Ruled loft: corresponding vertices of neighbouring sections are joined by planar faces.</summary>
        public static Brep[] CreateFromLoft(IEnumerable<Curve> curves, Point3d start, Point3d end, LoftType loftType, bool closed)
        {
            // Rhino's loft honours the loft type and the start and end points, and gives smooth
            // surfaces for the non-straight types. This stub ignores start, end and loftType and
            // always builds ruled planar faces between matched section vertices.
            var sections = (curves ?? Enumerable.Empty<Curve>()).Where(c => c != null).ToList();
            if (sections.Count < 2) return null;
            var faces = new List<FaceData>();
            int count = closed ? sections.Count : sections.Count - 1;
            for (int s = 0; s < count; s++)
            {
                var c0 = sections[s];
                var c1 = sections[(s + 1) % sections.Count];
                var (p, q) = Match(new List<Point3d>(c0.Points), new List<Point3d>(c1.Points));
                for (int i = 0; i + 1 < p.Count; i++)
                    faces.AddRange(Quad(p[i], p[i + 1], q[i + 1], q[i]));
            }
            if (faces.Count == 0) return null;
            var b = new Brep(faces);
            WeldPoints(b.Data, Weld);
            b.Changed();
            return new[] { b };
        }

        private static (List<Point3d>, List<Point3d>) Match(List<Point3d> a, List<Point3d> b)
        {
            if (a.Count == b.Count) return (a, b);
            var ta = Params(a);
            var tb = Params(b);
            var all = ta.Concat(tb).Distinct().OrderBy(x => x).ToList();
            return (all.Select(t => AtParam(a, ta, t)).ToList(), all.Select(t => AtParam(b, tb, t)).ToList());
        }

        private static List<double> Params(List<Point3d> p)
        {
            var t = new List<double> { 0 };
            for (int i = 1; i < p.Count; i++) t.Add(t[i - 1] + p[i].DistanceTo(p[i - 1]));
            double len = t[t.Count - 1];
            return t.Select(x => len > 0 ? Math.Round(x / len, 12) : 0).ToList();
        }

        private static Point3d AtParam(List<Point3d> p, List<double> t, double x)
        {
            for (int i = 1; i < p.Count; i++)
                if (x <= t[i]) return t[i] > t[i - 1] ? p[i - 1] + (p[i] - p[i - 1]) * ((x - t[i - 1]) / (t[i] - t[i - 1])) : p[i];
            return p[p.Count - 1];
        }

        /// <summary>A planar quad, or two triangles when the four points are not in one plane.</summary>
        private static IEnumerable<FaceData> Quad(Point3d a, Point3d b, Point3d c, Point3d d)
        {
            var l = Clean(new List<Point3d> { a, b, c, d }, true);
            if (l.Count < 3 || Newell(l).Length <= 1e-12) yield break;
            var fr = Frame.Of(l);
            if (l.All(p => Math.Abs(fr.Height(p)) <= Weld))
            {
                yield return new FaceData(new[] { l });
                yield break;
            }
            yield return new FaceData(new[] { new List<Point3d> { a, b, c } });
            yield return new FaceData(new[] { new List<Point3d> { a, c, d } });
        }

        /// <summary>The face swept along its normal by the distance (both ways when asked), as a closed solid.</summary>
        public static Brep CreateFromOffsetFace(BrepFace face, double offsetDistance, double offsetTolerance, bool bothSides, bool createSolid)
        {
            if (face == null || Math.Abs(offsetDistance) <= RhinoMath.ZeroTolerance) return null;
            var f = face.Patch.Copy();
            f.Rev = false;
            var n = f.Normal;
            var from = bothSides ? -offsetDistance : 0.0;
            if (!createSolid)
            {
                f.Apply(p => p + n * offsetDistance);
                return new Brep(new[] { f });
            }
            return Slab(f, n * from, n * offsetDistance);
        }

        internal static Brep Slab(FaceData f, Vector3d a, Vector3d b)
        {
            var faces = new List<FaceData>();
            var bottom = f.Copy();
            bottom.Apply(p => p + a);
            var top = f.Copy();
            top.Apply(p => p + b);
            top.Rev = true;
            faces.Add(bottom);
            faces.Add(top);
            foreach (var l in bottom.Loops)
                faces.AddRange(Extrude(l, true, b - a).Data);
            var s = new Brep(faces);
            s.Orient();
            return s;
        }

        /// <summary>Offsets of single planar faces are exact slabs; other Breps come back unchanged.</summary>
        public static Brep[] CreateOffsetBrep(Brep brep, double distance, bool solid, bool extend, double tolerance, out Brep[] outBlends, out Brep[] outWalls)
        {
            outBlends = new Brep[0];
            outWalls = new Brep[0];
            if (brep == null) return null;
            // Rhino offsets Breps with any number of faces and can extend and return blends and
            // walls. Here a Brep with more than one face comes back as an unchanged copy, extend
            // and tolerance are ignored, and both out arrays are always empty.
            if (brep.Data.Count != 1) return new[] { brep.DuplicateBrep() };
            var f = brep.Data[0];
            var n = f.OrientedNormal * distance;
            if (solid) return new[] { Slab(f, Vector3d.Zero, n) };
            var moved = brep.DuplicateBrep();
            moved.Data[0].Apply(p => p + n);
            return new[] { moved };
        }

        /// <summary>A 12-sided prism swept along the rail polyline with mitred corners.</summary>
        public static Brep[] CreatePipe(Curve rail, double radius, bool localBlending, PipeCapMode cap, bool fitRail, double absoluteTolerance, double angleToleranceRadians)
        {
            if (rail == null || radius <= 0) return null;
            var p = Clean(new List<Point3d>(rail.Points), false);
            if (p.Count < 2) return null;
            bool closed = rail.IsClosed && p.Count > 3;
            if (closed) p.RemoveAt(p.Count - 1);
            int n = p.Count;
            Func<int, Vector3d> seg = i => Unit(p[(i + 1) % n] - p[i]);
            var d0 = seg(0);
            var fr = Frame.Make(p[0], d0, Math.Abs(d0.Z) < 0.9 ? Vector3d.ZAxis : Vector3d.XAxis);
            var ring = Enumerable.Range(0, 12).Select(k => p[0] + fr.X * (radius * Math.Cos(k * Math.PI / 6)) + fr.Y * (radius * Math.Sin(k * Math.PI / 6))).ToList();
            Func<List<Point3d>, Vector3d, Point3d, Vector3d, List<Point3d>> project = (r, d, at, m) =>
                r.Select(q => q + d * (Dot(at - q, m) / Dot(d, m))).ToList();
            if (closed) ring = project(ring, d0, p[0], Unit(seg(n - 1) + d0));
            var rings = new List<List<Point3d>> { ring };
            int last = closed ? n : n - 1;
            for (int i = 1; i <= last; i++)
            {
                var d = seg(i - 1);
                var m = i < n - 1 || closed ? Unit(d + seg(i % n)) : d;
                rings.Add(project(rings[i - 1], d, p[i % n], m.Length > 0.5 ? m : d));
            }
            var faces = new List<FaceData>();
            for (int i = 0; i + 1 < rings.Count; i++)
                for (int k = 0; k < 12; k++)
                    faces.AddRange(Quad(rings[i][k], rings[i][(k + 1) % 12], rings[i + 1][(k + 1) % 12], rings[i + 1][k]));
            // In Rhino a Round cap closes each end with a rounded cap. Here Round and Flat both
            // add the two flat end rings. Closed rails get no caps, and localBlending, fitRail and
            // the tolerances are ignored.
            if (!closed && cap != PipeCapMode.None)
            {
                faces.Add(new FaceData(new[] { rings[0] }));
                faces.Add(new FaceData(new[] { rings[rings.Count - 1] }));
            }
            var b = new Brep(faces);
            WeldPoints(b.Data, Weld);
            b.Changed();
            b.Orient();
            return new[] { b };
        }
    }
}
