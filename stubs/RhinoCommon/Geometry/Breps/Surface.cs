// Stand-in for Rhino's RhinoCommon: surfaces as planar patches or straight extrusions of polylines.
using System;
using System.Collections.Generic;
using System.Linq;
using static Rhino.Geometry.PolyMath;

namespace Rhino.Geometry
{
    /// <summary>
    /// Either one planar patch (u, v are coordinates in its frame) or a polyline swept along a
    /// vector (u is arc length along the polyline, v the distance along the vector).
    /// </summary>
    public abstract class Surface : GeometryBase
    {
        private FaceData _patch;
        private Frame? _frame;
        internal List<Point3d> Profile;
        internal Vector3d Dir;

        internal Surface()
        {
        }

        internal Surface(FaceData patch, Frame? frame)
        {
            _patch = patch;
            _frame = frame;
        }

        internal virtual FaceData Patch => _patch;
        internal Frame UV => _frame ?? Patch.Frame;
        private bool Swept => Profile != null;

        public override Rhino.DocObjects.ObjectType ObjectType => Rhino.DocObjects.ObjectType.Surface;

        /// <summary>The side surface swept by the curve's polyline moved along the direction.</summary>
        public static Surface CreateExtrusion(Curve profile, Vector3d direction)
        {
            if (profile == null || !profile.IsValid || direction.Length <= RhinoMath.ZeroTolerance) return null;
            // Only the curve's points are swept, so a curved profile becomes a polyline; Rhino
            // sweeps the curve itself.
            return new Extrusion(Clean(new List<Point3d>(profile.Points), false), direction, false);
        }

        internal IEnumerable<FaceData> Patches()
        {
            if (!Swept) return new[] { Patch.Copy() };
            return Brep.Extrude(Profile, false, Dir).Data;
        }

        public virtual Brep ToBrep()
        {
            var b = new Brep(Patches());
            if (Swept) Brep.WeldPoints(b.Data, Weld);
            return b.Data.Count > 0 ? b : null;
        }

        public override BoundingBox GetBoundingBox(bool accurate) => Brep.BoxOf(Patches().SelectMany(f => f.AllPoints));

        public override bool Transform(Transform xform)
        {
            if (Swept)
            {
                var o = Profile[0];
                Dir = xform * (o + Dir) - xform * o;
                Profile = Profile.Select(p => xform * p).ToList();
                return true;
            }
            if (_frame.HasValue)
            {
                var f = _frame.Value;
                var o = xform * f.O;
                _frame = Frame.Make(o, Cross(xform * (f.O + f.X) - o, xform * (f.O + f.Y) - o), xform * (f.O + f.X) - o);
            }
            _patch?.Apply(p => xform * p);
            return _patch != null;
        }

        public override GeometryBase Duplicate()
        {
            var copy = (Surface)MemberwiseClone();
            copy._patch = _patch?.Copy();
            copy.Profile = Profile?.ToList();
            copy.CopyUserDataFrom(this);
            return copy;
        }

        private double[] Lengths()
        {
            var cum = new double[Profile.Count];
            for (int i = 1; i < Profile.Count; i++) cum[i] = cum[i - 1] + Profile[i].DistanceTo(Profile[i - 1]);
            return cum;
        }

        private int SegmentAt(double u)
        {
            var cum = Lengths();
            int i = 0;
            while (i < Profile.Count - 2 && u > cum[i + 1]) i++;
            return i;
        }

        public Point3d PointAt(double u, double v)
        {
            if (!Swept) return UV.At(u, v);
            int i = SegmentAt(u);
            var cum = Lengths();
            double len = cum[i + 1] - cum[i];
            var a = len > 0 ? Profile[i] + (Profile[i + 1] - Profile[i]) * ((u - cum[i]) / len) : Profile[i];
            return a + Unit(Dir) * v;
        }

        public Vector3d NormalAt(double u, double v)
        {
            if (!Swept) return UV.Z;
            int i = SegmentAt(u);
            return Unit(Cross(Profile[i + 1] - Profile[i], Dir));
        }

        public bool ClosestPoint(Point3d testPoint, out double u, out double v)
        {
            if (!Swept)
            {
                var q = UV.To2d(testPoint);
                u = q.x;
                v = q.y;
                return true;
            }
            u = v = 0;
            double best = double.MaxValue;
            var cum = Lengths();
            for (int i = 0; i + 1 < Profile.Count; i++)
            {
                Point3d a = Profile[i], b = Profile[i + 1];
                var e = b - a;
                if (e.Length <= Weld) continue;
                var c = ClosestOnFace(new FaceData(new[] { new List<Point3d> { a, b, b + Dir, a + Dir } }), testPoint);
                double d = c.DistanceTo(testPoint);
                if (d >= best) continue;
                best = d;
                double ee = Dot(e, e), ed = Dot(e, Dir), dd = Dot(Dir, Dir), det = ee * dd - ed * ed;
                var r = c - a;
                double s = (Dot(r, e) * dd - Dot(r, Dir) * ed) / det, h = (Dot(r, Dir) * ee - Dot(r, e) * ed) / det;
                u = cum[i] + s * e.Length;
                v = h * Dir.Length;
            }
            return best < double.MaxValue;
        }

        public bool IsPlanar(double tolerance) => TryGetPlane(out _, tolerance);

        public bool TryGetPlane(out Plane plane, double tolerance)
        {
            plane = Plane.Unset;
            var patches = Patches().ToList();
            if (patches.Count == 0) return false;
            var fr = Swept ? patches[0].Frame : UV;
            double tol = Math.Max(tolerance, 1e-9 * (1 + GetBoundingBox(true).Diagonal.Length));
            if (patches.SelectMany(f => f.AllPoints).Any(p => Math.Abs(fr.Height(p)) > tol)) return false;
            plane = fr.Plane;
            return true;
        }

        /// <summary>
        /// The u and v arguments are ignored and the result always has zero curvature, whereas
        /// Rhino evaluates the surface at that parameter.
        /// </summary>
        public SurfaceCurvature CurvatureAt(double u, double v) => new SurfaceCurvature();

        /// <summary>The curve in this surface's (u, v) parameters, point by point.</summary>
        public Curve Pullback(Curve curve3d, double tolerance)
        {
            if (curve3d == null) return null;
            // Tolerance is ignored: each vertex of the curve is mapped on its own, whereas Rhino
            // fits a parameter-space curve to within the tolerance.
            var pts = curve3d.Points.Select(p => ClosestPoint(p, out double u, out double v) ? new Point3d(u, v, 0) : Point3d.Unset).ToList();
            return pts.All(p => p.IsValid) ? new PolylineCurve(pts) : null;
        }

        /// <summary>A (u, v) curve mapped onto the surface, point by point.</summary>
        public Curve Pushup(Curve curve2d, double tolerance) =>
            curve2d == null ? null : new PolylineCurve(curve2d.Points.Select(p => PointAt(p.X, p.Y)).ToList());
    }

    public class NurbsSurface : Surface
    {
        internal NurbsSurface(FaceData patch, Frame frame) : base(patch, frame)
        {
        }

        /// <summary>The rectangle of the plane spanned by the two intervals.</summary>
        public static NurbsSurface CreateFromPlane(Plane plane, Interval uDomain, Interval vDomain, int uDegree, int vDegree, int uPointCount, int vPointCount)
        {
            if (!plane.IsValid || uDomain.Length == 0 || vDomain.Length == 0) return null;
            // Degree and point-count arguments are ignored and a flat patch without a control net
            // results, whereas Rhino builds the NURBS surface with the given degrees and point
            // counts.
            var fr = Frame.Make(plane.Origin, plane.ZAxis, plane.XAxis);
            var loop = new List<Point3d> { fr.At(uDomain.Min, vDomain.Min), fr.At(uDomain.Max, vDomain.Min), fr.At(uDomain.Max, vDomain.Max), fr.At(uDomain.Min, vDomain.Max) };
            return new NurbsSurface(new FaceData(new[] { loop }), fr);
        }
    }

    /// <summary>A polyline profile swept along a vector, optionally capped at both ends.</summary>
    public class Extrusion : Surface
    {
        private readonly bool _capped;

        internal Extrusion(List<Point3d> profile, Vector3d direction, bool capped)
        {
            Profile = profile;
            Dir = direction;
            _capped = capped;
        }

        public override Rhino.DocObjects.ObjectType ObjectType => Rhino.DocObjects.ObjectType.Extrusion;

        /// <summary>Extrudes a planar curve along its plane's normal by the height.</summary>
        public static Extrusion Create(Curve planarCurve, double height, bool cap)
        {
            if (planarCurve == null || !planarCurve.IsValid || Math.Abs(height) <= RhinoMath.ZeroTolerance) return null;
            if (!planarCurve.TryGetPlane(out Plane plane, Math.Max(RhinoMath.SqrtEpsilon, 1e-9 * planarCurve.GetLength()))) return null;
            return new Extrusion(Clean(new List<Point3d>(planarCurve.Points), false), Unit(plane.ZAxis) * height, cap && planarCurve.IsClosed);
        }

        public override Brep ToBrep()
        {
            var b = base.ToBrep();
            return b != null && _capped ? b.CapPlanarHoles(RhinoMath.SqrtEpsilon) ?? b : b;
        }
    }

    public class SurfaceCurvature
    {
        /// <summary>Planar patches bend nowhere: both principal curvatures are zero.</summary>
        public double Kappa(int direction) => 0.0;
    }
}
