// Stand-in for Rhino's RhinoCommon: area and volume of polygons and polyhedral Breps, and Brep intersections.
using System;
using System.Collections.Generic;
using System.Linq;
using static Rhino.Geometry.PolyMath;

namespace Rhino.Geometry
{
    /// <summary>
    /// Area comes from fan triangles over each face loop, signed along the face normal. Volume
    /// comes from Brep.SignedVolume. BrepBrep intersects the two Breps face by face, giving
    /// crossing segments chained into polylines, coplanar overlaps as outlines, and short contacts
    /// as points.
    /// </summary>
    public class AreaMassProperties
    {
        private AreaMassProperties(double area, Point3d centroid)
        {
            Area = area;
            Centroid = centroid;
        }

        public double Area { get; }
        public Point3d Centroid { get; }

        /// <summary>Area and centroid of a closed planar curve's polygon; null for open or non-planar curves.</summary>
        public static AreaMassProperties Compute(Curve closedPlanarCurve)
        {
            if (closedPlanarCurve == null || !closedPlanarCurve.IsClosed) return null;
            var loop = LoopOf(closedPlanarCurve);
            if (loop.Count < 3) return null;
            var fr = Frame.Of(loop);
            double size = Brep.BoxOf(loop).Diagonal.Length;
            if (loop.Any(p => Math.Abs(fr.Height(p)) > 1e-9 + 1e-8 * size)) return null;
            return Of(new[] { new FaceData(new[] { loop }) });
        }

        public static AreaMassProperties Compute(Brep brep) => brep == null || brep.Data.Count == 0 ? null : Of(brep.Data);

        public static AreaMassProperties Compute(Surface surface) => surface == null ? null : Of(surface.Patches().ToList());

        /// <summary>
        /// The area and moment flags are ignored and only area and centroid come back, unlike
        /// Rhino, which computes just the requested quantities.
        /// </summary>
        public static AreaMassProperties Compute(Surface surface, bool area, bool firstMoments, bool secondMoments, bool productMoments) => Compute(surface);

        /// <summary>Sum over the faces of fan triangles signed along each face's normal (holes subtract).</summary>
        private static AreaMassProperties Of(IEnumerable<FaceData> faces)
        {
            double total = 0, x = 0, y = 0, z = 0;
            foreach (var f in faces)
            {
                var n = f.Normal;
                foreach (var l in f.Loops)
                    for (int k = 1; k + 1 < l.Count; k++)
                    {
                        Point3d a = l[0], b = l[k], c = l[k + 1];
                        double s = Dot(Cross(b - a, c - a), n) / 2;
                        total += s;
                        x += s * (a.X + b.X + c.X) / 3;
                        y += s * (a.Y + b.Y + c.Y) / 3;
                        z += s * (a.Z + b.Z + c.Z) / 3;
                    }
            }
            return new AreaMassProperties(Math.Abs(total), total != 0 ? new Point3d(x / total, y / total, z / total) : Point3d.Unset);
        }
    }

    public class VolumeMassProperties
    {
        private VolumeMassProperties(double volume, Point3d centroid)
        {
            Volume = volume;
            Centroid = centroid;
        }

        public double Volume { get; }
        public Point3d Centroid { get; }

        /// <summary>Volume and centroid of a closed Brep by the divergence theorem; null when it is not closed.</summary>
        public static VolumeMassProperties Compute(Brep brep)
        {
            if (brep == null || !brep.IsSolid) return null;
            double v = brep.SignedVolume(out Point3d c);
            return new VolumeMassProperties(Math.Abs(v), c);
        }
    }
}

namespace Rhino.Geometry.Intersect
{
    public static partial class Intersection
    {
        /// <summary>Where the faces of two Breps meet: crossing segments joined into polylines, overlaps of
        /// coplanar faces as their outlines, and contacts shorter than the tolerance as points.</summary>
        public static bool BrepBrep(Brep brepA, Brep brepB, double tolerance, out Curve[] intersectionCurves, out Point3d[] intersectionPoints)
        {
            intersectionCurves = new Curve[0];
            intersectionPoints = new Point3d[0];
            if (brepA == null || brepB == null) return false;
            double tol = Math.Max(tolerance, Weld);
            var segs = new List<(Point3d A, Point3d B)>();
            var points = new List<Point3d>();
            var outlines = new List<Curve>();
            foreach (var fa in brepA.Data)
            {
                var boxA = Brep.BoxOf(fa.AllPoints);
                boxA.Inflate(tol);
                foreach (var fb in brepB.Data)
                {
                    if (!BoundingBox.Intersection(boxA, Brep.BoxOf(fb.AllPoints)).IsValid) continue;
                    var pa = fa.Frame;
                    var pb = fb.Frame;
                    var line = Cross(pa.Z, pb.Z);
                    if (line.Length < 1e-9)
                    {
                        if (Math.Abs(pa.Height(pb.O)) > tol) continue;
                        var clip = new Clipper2Lib.PathsD(fb.Loops.Select(l => new Clipper2Lib.PathD(l.Select(pa.To2d))));
                        foreach (var o in Clip(fa, pa, clip, Clipper2Lib.ClipType.Intersection, fb.AllPoints))
                            outlines.AddRange(o.Loops.Select(l => (Curve)ClosedCurve(l)));
                        continue;
                    }
                    var dir = Unit(line);
                    var ia = Intervals(fa, pb, dir);
                    var ib = Intervals(fb, pa, dir);
                    foreach (var a in ia)
                        foreach (var b in ib)
                        {
                            double t0 = Math.Max(a.T0, b.T0), t1 = Math.Min(a.T1, b.T1);
                            if (t1 < t0 - tol) continue;
                            var p0 = t0 == a.T0 ? a.P0 : b.P0;
                            var p1 = t1 == a.T1 ? a.P1 : b.P1;
                            if (t1 - t0 <= tol) points.Add(p0);
                            else if (!segs.Any(s => (s.A.DistanceTo(p0) <= tol && s.B.DistanceTo(p1) <= tol) || (s.A.DistanceTo(p1) <= tol && s.B.DistanceTo(p0) <= tol)))
                                segs.Add((p0, p1));
                        }
                }
            }
            segs.RemoveAll(s => outlines.Any(o => o.ClosestPoint(s.A + (s.B - s.A) * 0.5, out double t) && o.PointAt(t).DistanceTo(s.A + (s.B - s.A) * 0.5) <= tol));
            var curves = Chain(segs, tol).Select(c => (Curve)new PolylineCurve(c)).Concat(outlines).ToList();
            intersectionCurves = curves.ToArray();
            intersectionPoints = points.Where(p => curves.All(c => c.Points.All(q => q.DistanceTo(p) > tol))).ToArray();
            return true;
        }

        // Stretches of the line along dir where a face meets another face's plane, touching included.
        private static List<(double T0, double T1, Point3d P0, Point3d P1)> Intervals(FaceData f, Frame plane, Vector3d dir)
        {
            var result = new List<(double, double, Point3d, Point3d)>();
            foreach (bool onNegative in new[] { false, true })
                foreach (var s in FacePlaneSegments(f, plane.O, plane.Z, onNegative).Concat(Touches(f, plane)))
                {
                    double ta = Dot(s.A - Point3d.Origin, dir), tb = Dot(s.B - Point3d.Origin, dir);
                    result.Add(ta <= tb ? (ta, tb, s.A, s.B) : (tb, ta, s.B, s.A));
                }
            return result;
        }

        // Vertices of a face lying on the plane, as zero-length stretches.
        private static IEnumerable<(Point3d A, Point3d B)> Touches(FaceData f, Frame plane) =>
            f.AllPoints.Where(p => Math.Abs(plane.Height(p)) <= Weld).Select(p => (p, p));
    }
}
