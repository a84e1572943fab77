// Stand-in for Rhino's RhinoCommon: Brep faces, loops, edges and vertices, derived from the planar faces.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry.Collections;

namespace Rhino.Geometry
{
    /// <summary>
    /// Rebuilds Brep topology from the face loop polylines in Brep.Data. PointWeld merges loop
    /// points within PolyMath.Weld into vertices. Topology pairs neighbouring loop vertices into
    /// edges, keyed by their unordered vertex pair. The face, loop, edge and vertex classes all
    /// read from that shared Topology.
    /// </summary>
    internal sealed class EdgeUse
    {
        internal int Face, Loop, Seg;
        internal bool Forward;
    }

    /// <summary>Points within a tolerance of each other kept once, found through a grid of tolerance-sized cells.</summary>
    internal sealed class PointWeld
    {
        private readonly Dictionary<(long, long, long), List<int>> _grid = new Dictionary<(long, long, long), List<int>>();
        private readonly double _tol;
        internal readonly List<Point3d> Points;

        internal PointWeld(double tol, List<Point3d> points = null)
        {
            _tol = tol;
            Points = points ?? new List<Point3d>();
        }

        /// <summary>The index of the kept point within the tolerance of p, keeping p when there is none.</summary>
        internal int IndexOf(Point3d p)
        {
            var k = ((long)Math.Floor(p.X / _tol), (long)Math.Floor(p.Y / _tol), (long)Math.Floor(p.Z / _tol));
            for (long i = -1; i <= 1; i++)
                for (long j = -1; j <= 1; j++)
                    for (long m = -1; m <= 1; m++)
                        if (_grid.TryGetValue((k.Item1 + i, k.Item2 + j, k.Item3 + m), out var list))
                            foreach (int r in list)
                                if (Points[r].DistanceTo(p) <= _tol) return r;
            if (!_grid.TryGetValue(k, out var l)) _grid[k] = l = new List<int>();
            l.Add(Points.Count);
            Points.Add(p);
            return Points.Count - 1;
        }
    }

    /// <summary>Vertices welded from the face loops, edges shared by loop segments, and who uses them.</summary>
    internal sealed class Topology
    {
        internal readonly List<Point3d> V = new List<Point3d>();
        internal readonly List<(int A, int B)> EdgeV = new List<(int A, int B)>();
        internal readonly List<List<EdgeUse>> Uses = new List<List<EdgeUse>>();
        internal readonly List<List<int>> FaceEdges = new List<List<int>>();
        internal readonly List<BrepFace> Faces = new List<BrepFace>();
        internal readonly List<BrepLoop> Loops = new List<BrepLoop>();
        internal readonly List<BrepEdge> Edges = new List<BrepEdge>();
        internal readonly List<BrepVertex> Vertices = new List<BrepVertex>();

        internal Topology(Brep brep)
        {
            var welded = new PointWeld(PolyMath.Weld, V);
            Func<Point3d, int> vertex = welded.IndexOf;
            var edgeOf = new Dictionary<(int, int), int>();
            for (int f = 0; f < brep.Data.Count; f++)
            {
                var face = new BrepFace(brep, f);
                Faces.Add(face);
                FaceEdges.Add(new List<int>());
                var loops = brep.Data[f].Loops;
                for (int li = 0; li < loops.Count; li++)
                {
                    Loops.Add(new BrepLoop(face, li));
                    var idx = loops[li].Select(vertex).ToList();
                    for (int s = 0; s < idx.Count; s++)
                    {
                        int a = idx[s], b = idx[(s + 1) % idx.Count];
                        if (a == b) continue;
                        var key = (Math.Min(a, b), Math.Max(a, b));
                        if (!edgeOf.TryGetValue(key, out int e))
                        {
                            edgeOf[key] = e = EdgeV.Count;
                            EdgeV.Add((a, b));
                            Uses.Add(new List<EdgeUse>());
                        }
                        Uses[e].Add(new EdgeUse { Face = f, Loop = li, Seg = s, Forward = EdgeV[e].A == a });
                        FaceEdges[f].Add(e);
                    }
                }
            }
            for (int i = 0; i < V.Count; i++) Vertices.Add(new BrepVertex(brep, i, V[i]));
            for (int e = 0; e < EdgeV.Count; e++) Edges.Add(new BrepEdge(brep, e, V[EdgeV[e].A], V[EdgeV[e].B]));
        }
    }

    public class BrepFace : Surface
    {
        internal BrepFace(Brep brep, int index)
        {
            Brep = brep;
            FaceIndex = index;
        }

        public Brep Brep { get; }
        public int FaceIndex { get; }
        internal override FaceData Patch => Brep.Data[FaceIndex];
        public bool OrientationIsReversed => Patch.Rev;
        public BrepLoopList Loops => new BrepLoopList(Brep.Topo.Loops.Where(l => l.Face.FaceIndex == FaceIndex));

        /// <summary>
        /// duplicateMeshes is ignored here; in Rhino, true also copies the face's shading meshes.
        /// </summary>
        public Brep DuplicateFace(bool duplicateMeshes) => new Brep(new[] { Patch.Copy() });
        public override Brep ToBrep() => DuplicateFace(false);
    }

    public class BrepLoop
    {
        internal BrepLoop(BrepFace face, int index)
        {
            Face = face;
            LoopIndex = index;
        }

        public BrepFace Face { get; }
        internal int LoopIndex { get; }
        public Brep Brep => Face.Brep;
        /// <summary>
        /// Only Outer and Inner come out here, while Rhino can also report Slit, CurveOnSurface and
        /// PointOnSurface loops.
        /// </summary>
        public BrepLoopType LoopType => LoopIndex == 0 ? BrepLoopType.Outer : BrepLoopType.Inner;

        /// <summary>The loop as a closed polyline, running the way it bounds its face's surface.</summary>
        public Curve To3dCurve() => PolyMath.ClosedCurve(Face.Patch.Loops[LoopIndex]);
    }

    public class BrepEdge : Curve
    {
        /// <summary>
        /// Each edge here is the straight segment between its two welded vertices, unlike Rhino,
        /// where an edge follows its own 3D curve.
        /// </summary>
        internal BrepEdge(Brep brep, int index, Point3d a, Point3d b) : base(new[] { a, b })
        {
            Brep = brep;
            EdgeIndex = index;
        }

        public Brep Brep { get; }
        internal int EdgeIndex { get; }
        public Curve EdgeCurve => new PolylineCurve(Points);
        public int[] AdjacentFaces() => Brep.Topo.Uses[EdgeIndex].Select(u => u.Face).ToArray();
    }

    public class BrepVertex
    {
        internal BrepVertex(Brep brep, int index, Point3d location)
        {
            Brep = brep;
            VertexIndex = index;
            Location = location;
        }

        public Brep Brep { get; }
        internal int VertexIndex { get; }
        public Point3d Location { get; }
    }
}

namespace Rhino.Geometry.Collections
{
    public class BrepFaceList : IEnumerable<BrepFace>
    {
        private readonly Brep _brep;

        internal BrepFaceList(Brep brep)
        {
            _brep = brep;
        }

        public int Count => _brep.Data.Count;
        public BrepFace this[int index] => _brep.Topo.Faces[index];

        /// <summary>Faces are already trimmed to their loops: nothing to shrink.</summary>
        public bool ShrinkFaces() => true;

        /// <summary>Planar faces have no kinks to split at.</summary>
        public bool SplitKinkyFaces(double kinkTolerance, bool compact) => true;

        public IEnumerator<BrepFace> GetEnumerator() => _brep.Topo.Faces.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class BrepEdgeList : IEnumerable<BrepEdge>
    {
        private readonly Brep _brep;

        internal BrepEdgeList(Brep brep)
        {
            _brep = brep;
        }

        public int Count => _brep.Topo.Edges.Count;
        public BrepEdge this[int index] => _brep.Topo.Edges[index];
        public IEnumerator<BrepEdge> GetEnumerator() => _brep.Topo.Edges.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class BrepVertexList : IEnumerable<BrepVertex>
    {
        private readonly Brep _brep;

        internal BrepVertexList(Brep brep)
        {
            _brep = brep;
        }

        public int Count => _brep.Topo.Vertices.Count;
        public BrepVertex this[int index] => _brep.Topo.Vertices[index];
        public IEnumerator<BrepVertex> GetEnumerator() => _brep.Topo.Vertices.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class BrepLoopList : IEnumerable<BrepLoop>
    {
        private readonly List<BrepLoop> _loops;

        internal BrepLoopList(IEnumerable<BrepLoop> loops)
        {
            _loops = loops.ToList();
        }

        public int Count => _loops.Count;
        public BrepLoop this[int index] => _loops[index];
        public IEnumerator<BrepLoop> GetEnumerator() => _loops.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
