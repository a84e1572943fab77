// Stand-in for Rhino's RhinoCommon: triangle meshes made from the planar Brep faces.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry.Collections;
using static Rhino.Geometry.PolyMath;

namespace Rhino.Geometry
{
    /// <summary>
    /// Each planar face is triangulated and long edges are halved, with vertices, faces and normals
    /// kept in plain lists that the edit methods remap. The vertex normal list stays empty until
    /// ComputeNormals fills it, and several methods clear it when its count would no longer match
    /// the vertices.
    /// </summary>
    public class MeshingParameters
    {
        public static MeshingParameters Default => new MeshingParameters();
        public static MeshingParameters FastRenderMesh => new MeshingParameters { SimplePlanes = true, RelativeTolerance = 0.65 };
        public static MeshingParameters QualityRenderMesh => new MeshingParameters { GridMinCount = 16, RefineGrid = true, RelativeTolerance = 0.8 };

        /// <summary>
        /// CreateFromBrep reads only SimplePlanes and MaximumEdgeLength; unlike in Rhino, the other
        /// settings are stored but do not change the mesh.
        /// </summary>
        public bool ComputeCurvature { get; set; }
        public int GridMinCount { get; set; }
        public bool JaggedSeams { get; set; }
        public double MaximumEdgeLength { get; set; }
        public double MinimumEdgeLength { get; set; } = 0.0001;
        public bool RefineGrid { get; set; } = true;
        public double RelativeTolerance { get; set; }
        public bool SimplePlanes { get; set; }
        public double Tolerance { get; set; }
    }

    public class Mesh : GeometryBase
    {
        internal List<Point3d> V = new List<Point3d>();
        internal List<int[]> F = new List<int[]>();
        internal List<Vector3d> N = new List<Vector3d>();

        public override Rhino.DocObjects.ObjectType ObjectType => Rhino.DocObjects.ObjectType.Mesh;
        public override bool IsValid => F.Count > 0 && F.All(f => f.All(i => i >= 0 && i < V.Count));
        public MeshVertexList Vertices => new MeshVertexList(this);
        public MeshFaceList Faces => new MeshFaceList(this);
        public MeshVertexNormalList Normals => new MeshVertexNormalList(this);

        /// <summary>One mesh per face: the face's triangles, finer where MaximumEdgeLength asks and planes are not simple.</summary>
        public static Mesh[] CreateFromBrep(Brep brep, MeshingParameters meshingParameters)
        {
            if (brep == null || brep.Data.Count == 0) return null;
            var mp = meshingParameters ?? MeshingParameters.Default;
            double max = !mp.SimplePlanes && mp.MaximumEdgeLength > 0 ? mp.MaximumEdgeLength : double.MaxValue;
            var result = new List<Mesh>();
            foreach (var f in brep.Data)
            {
                var m = new Mesh();
                foreach (var t in Triangulate(f).SelectMany(t => Refine(t, max, 0)))
                {
                    m.F.Add(new[] { m.V.Count, m.V.Count + 1, m.V.Count + 2 });
                    m.V.AddRange(t);
                }
                if (m.F.Count == 0) continue;
                m.WeldSame();
                m.Normals.ComputeNormals();
                result.Add(m);
            }
            return result.ToArray();
        }

        private static IEnumerable<Point3d[]> Refine(Point3d[] t, double max, int depth)
        {
            int k = Enumerable.Range(0, 3).OrderByDescending(i => t[i].DistanceTo(t[(i + 1) % 3])).First();
            if (depth >= 8 || t[k].DistanceTo(t[(k + 1) % 3]) <= max) return new[] { t };
            var mid = t[k] + (t[(k + 1) % 3] - t[k]) * 0.5;
            return Refine(new[] { t[k], mid, t[(k + 2) % 3] }, max, depth + 1).Concat(Refine(new[] { mid, t[(k + 1) % 3], t[(k + 2) % 3] }, max, depth + 1));
        }

        // Shares vertices at equal locations.
        private void WeldSame()
        {
            var index = new Dictionary<Point3d, int>();
            var map = V.Select(p => index.TryGetValue(p, out int i) ? i : index[p] = index.Count).ToArray();
            V = index.OrderBy(kv => kv.Value).Select(kv => kv.Key).ToList();
            F = F.Select(f => f.Select(i => map[i]).ToArray()).ToList();
            N.Clear();
        }

        public Mesh DuplicateMesh()
        {
            var m = new Mesh { V = V.ToList(), F = F.Select(f => (int[])f.Clone()).ToList(), N = N.ToList() };
            m.CopyUserDataFrom(this);
            return m;
        }

        public override GeometryBase Duplicate() => DuplicateMesh();

        public override BoundingBox GetBoundingBox(bool accurate) => Brep.BoxOf(V);

        public override bool Transform(Transform xform)
        {
            V = V.Select(p => xform * p).ToList();
            if (N.Count > 0) Normals.ComputeNormals();
            return true;
        }

        public void Append(Mesh other)
        {
            if (other == null) return;
            int offset = V.Count;
            V.AddRange(other.V);
            F.AddRange(other.F.Select(f => f.Select(i => i + offset).ToArray()));
            if (N.Count == offset && other.N.Count == other.V.Count) N.AddRange(other.N);
            else N.Clear();
        }

        /// <summary>Removes vertices no face uses.</summary>
        public bool Compact()
        {
            var used = F.SelectMany(f => f).Distinct().OrderBy(i => i).ToList();
            var map = new Dictionary<int, int>();
            for (int i = 0; i < used.Count; i++) map[used[i]] = i;
            bool normals = N.Count == V.Count;
            V = used.Select(i => V[i]).ToList();
            N = normals ? used.Select(i => N[i]).ToList() : new List<Vector3d>();
            F = F.Select(f => f.Select(i => map[i]).ToArray()).ToList();
            return true;
        }

        internal Vector3d FaceNormal(int[] f) => Unit(Newell(f.Select(i => V[i]).ToList()));

        /// <summary>Gives faces meeting at a vertex at more than the angle their own copies of it.</summary>
        public bool Unweld(double angleToleranceRadians, bool modifyNormals)
        {
            var byVertex = new Dictionary<int, List<(int Face, int Corner)>>();
            for (int f = 0; f < F.Count; f++)
                for (int c = 0; c < F[f].Length; c++)
                {
                    if (!byVertex.TryGetValue(F[f][c], out var l)) byVertex[F[f][c]] = l = new List<(int, int)>();
                    l.Add((f, c));
                }
            double cos = Math.Cos(angleToleranceRadians);
            bool normals = N.Count == V.Count;
            foreach (var kv in byVertex)
            {
                var groups = new List<(Vector3d Normal, List<(int Face, int Corner)> Corners)>();
                foreach (var fc in kv.Value)
                {
                    var n = FaceNormal(F[fc.Face]);
                    int g = groups.FindIndex(x => Dot(x.Normal, n) >= cos);
                    if (g < 0) groups.Add((n, new List<(int, int)> { fc }));
                    else groups[g].Corners.Add(fc);
                }
                foreach (var g in groups.Skip(1))
                {
                    V.Add(V[kv.Key]);
                    if (normals) N.Add(N[kv.Key]);
                    foreach (var fc in g.Corners) F[fc.Face][fc.Corner] = V.Count - 1;
                }
            }
            if (modifyNormals) Normals.ComputeNormals();
            return true;
        }

        /// <summary>Turns faces so neighbours sharing an edge run it in opposite directions; returns how many turned.</summary>
        public int UnifyNormals()
        {
            var byEdge = new Dictionary<(int, int), List<int>>();
            for (int f = 0; f < F.Count; f++)
                for (int c = 0; c < F[f].Length; c++)
                {
                    int a = F[f][c], b = F[f][(c + 1) % F[f].Length];
                    var key = (Math.Min(a, b), Math.Max(a, b));
                    if (!byEdge.TryGetValue(key, out var l)) byEdge[key] = l = new List<int>();
                    l.Add(f);
                }
            var seen = new bool[F.Count];
            int flipped = 0;
            for (int s = 0; s < F.Count; s++)
            {
                if (seen[s]) continue;
                seen[s] = true;
                var queue = new Queue<int>(new[] { s });
                while (queue.Count > 0)
                {
                    int f = queue.Dequeue();
                    for (int c = 0; c < F[f].Length; c++)
                    {
                        int a = F[f][c], b = F[f][(c + 1) % F[f].Length];
                        foreach (int g in byEdge[(Math.Min(a, b), Math.Max(a, b))])
                        {
                            if (seen[g]) continue;
                            seen[g] = true;
                            int k = Array.IndexOf(F[g], a);
                            if (F[g][(k + 1) % F[g].Length] == b)
                            {
                                Array.Reverse(F[g]);
                                flipped++;
                            }
                            queue.Enqueue(g);
                        }
                    }
                }
            }
            if (flipped > 0 && N.Count > 0) Normals.ComputeNormals();
            return flipped;
        }
    }
}

namespace Rhino.Geometry.Collections
{
    public class MeshVertexList : IEnumerable<Point3d>
    {
        private readonly Mesh _mesh;

        internal MeshVertexList(Mesh mesh)
        {
            _mesh = mesh;
        }

        public int Count => _mesh.V.Count;
        public Point3d this[int index] => _mesh.V[index];
        public IEnumerator<Point3d> GetEnumerator() => _mesh.V.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class MeshFaceList
    {
        private readonly Mesh _mesh;

        internal MeshFaceList(Mesh mesh)
        {
            _mesh = mesh;
        }

        public int Count => _mesh.F.Count;
    }

    public class MeshVertexNormalList : IEnumerable<Vector3d>
    {
        private readonly Mesh _mesh;

        internal MeshVertexNormalList(Mesh mesh)
        {
            _mesh = mesh;
        }

        public int Count => _mesh.N.Count;
        public Vector3d this[int index] => _mesh.N[index];

        /// <summary>Each vertex normal is the unit sum of the area vectors of the faces around it.</summary>
        public bool ComputeNormals()
        {
            var sums = new Vector3d[_mesh.V.Count];
            foreach (var f in _mesh.F)
            {
                var n = Rhino.Geometry.PolyMath.Newell(f.Select(i => _mesh.V[i]).ToList());
                foreach (int i in f) sums[i] += n;
            }
            _mesh.N = sums.Select(Rhino.Geometry.PolyMath.Unit).ToList();
            return _mesh.V.Count > 0;
        }

        public IEnumerator<Vector3d> GetEnumerator() => _mesh.N.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
