// Stand-in for Rhino's RhinoCommon: Curve, held as a polyline (its vertices in order).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    /// <summary>
    /// A curve is a polyline. Parameterisation: the curve's Domain [T0, T1] maps linearly onto
    /// arc length [0, Length], so t = T0 + (T1 - T0) * s / Length. Every member that takes or
    /// returns a parameter (PointAt, ClosestPoint, Trim, Split, DivideBy*, TangentAt, seams…) uses
    /// this mapping. A new curve has the domain [0, Length]; trims and splits keep the parent's
    /// parameters. A closed curve repeats its first point as its last.
    /// </summary>
    public abstract partial class Curve : GeometryBase
    {
        internal List<Point3d> Points;
        private Interval _domain;

        protected Curve(IEnumerable<Point3d> points)
        {
            Points = new List<Point3d>(points ?? Enumerable.Empty<Point3d>());
            _domain = new Interval(0.0, PolyLength(Points));
        }

        public Interval Domain
        {
            get { return _domain; }
            set { _domain = value; }
        }

        public override Rhino.DocObjects.ObjectType ObjectType => Rhino.DocObjects.ObjectType.Curve;

        public override bool IsValid => Points.Count >= 2 && Points.All(p => p.IsValid) && PolyLength(Points) > RhinoMath.ZeroTolerance
            && _domain.T1 > _domain.T0;

        public bool IsClosed => Points.Count >= 3 && Points[0].DistanceTo(Points[Points.Count - 1]) <= RhinoMath.ZeroTolerance * 1000;

        /// <summary>
        /// Fixed at 1 in this stub, since every curve here is held as a polyline, whereas
        /// RhinoCommon reports each curve's actual degree, such as 3 for a cubic NURBS curve.
        /// </summary>
        public int Degree => 1;

        public int SpanCount => Math.Max(0, Points.Count - 1);

        public Point3d PointAtStart => Points.Count > 0 ? Points[0] : Point3d.Unset;

        public Point3d PointAtEnd => Points.Count > 0 ? Points[Points.Count - 1] : Point3d.Unset;

        public Vector3d TangentAtStart => TangentAt(_domain.T0);

        public Vector3d TangentAtEnd => TangentAt(_domain.T1);

        internal static double PolyLength(IList<Point3d> pts)
        {
            double len = 0.0;
            for (int i = 1; i < pts.Count; i++)
                len += pts[i - 1].DistanceTo(pts[i]);
            return len;
        }

        private double[] Cumulative()
        {
            var cum = new double[Points.Count];
            for (int i = 1; i < Points.Count; i++)
                cum[i] = cum[i - 1] + Points[i - 1].DistanceTo(Points[i]);
            return cum;
        }

        // Arc length at a parameter, clamped onto the curve.
        internal double LengthAt(double t)
        {
            double len = PolyLength(Points);
            double span = _domain.T1 - _domain.T0;
            if (span == 0.0)
                return 0.0;
            return Math.Max(0.0, Math.Min(len, (t - _domain.T0) / span * len));
        }

        internal double ParameterAtLength(double s)
        {
            double len = PolyLength(Points);
            return len <= 0.0 ? _domain.T0 : _domain.T0 + (_domain.T1 - _domain.T0) * s / len;
        }

        // Segment index and fraction in it for an arc length.
        private void Locate(double s, out int seg, out double frac)
        {
            var cum = Cumulative();
            seg = 0;
            frac = 0.0;
            if (Points.Count < 2)
                return;
            for (seg = 0; seg < Points.Count - 2; seg++)
            {
                if (s <= cum[seg + 1])
                    break;
            }
            double segLen = cum[seg + 1] - cum[seg];
            frac = segLen > 0.0 ? Math.Max(0.0, Math.Min(1.0, (s - cum[seg]) / segLen)) : 0.0;
        }

        internal Point3d PointAtLength(double s)
        {
            if (Points.Count == 0)
                return Point3d.Unset;
            if (Points.Count == 1)
                return Points[0];
            Locate(s, out int seg, out double frac);
            return Points[seg] + (Points[seg + 1] - Points[seg]) * frac;
        }

        public Point3d PointAt(double t) => PointAtLength(LengthAt(t));

        public Point3d PointAtNormalizedLength(double length) => PointAtLength(Math.Max(0.0, Math.Min(1.0, length)) * PolyLength(Points));

        public Vector3d TangentAt(double t)
        {
            if (Points.Count < 2)
                return Vector3d.Zero;
            Locate(LengthAt(t), out int seg, out _);
            // A zero-length segment takes the direction of the nearest segment that has one.
            for (int k = 0; k < Points.Count; k++)
            {
                foreach (int i in new[] { seg + k, seg - k })
                {
                    if (i < 0 || i > Points.Count - 2)
                        continue;
                    var v = Points[i + 1] - Points[i];
                    if (v.Unitize())
                        return v;
                }
            }
            return Vector3d.Zero;
        }

        /// <summary>A polyline is straight between its vertices, so its curvature is zero there.</summary>
        public Vector3d CurvatureAt(double t) => Points.Count >= 2 ? Vector3d.Zero : Vector3d.Unset;

        public double GetLength() => PolyLength(Points);

        public double GetLength(Interval subdomain) => Math.Abs(LengthAt(subdomain.Max) - LengthAt(subdomain.Min));

        public bool LengthParameter(double segmentLength, out double t)
        {
            double len = PolyLength(Points);
            double tol = Math.Max(RhinoMath.SqrtEpsilon, len * 1e-9);
            t = RhinoMath.UnsetValue;
            if (Points.Count < 2 || segmentLength < -tol || segmentLength > len + tol)
                return false;
            t = ParameterAtLength(Math.Max(0.0, Math.Min(len, segmentLength)));
            return true;
        }

        public bool NormalizedLengthParameter(double s, out double t)
        {
            return LengthParameter(s * PolyLength(Points), out t);
        }

        public bool IsShort(double tolerance) => PolyLength(Points) <= tolerance;

        public bool ClosestPoint(Point3d testPoint, out double t)
        {
            t = RhinoMath.UnsetValue;
            if (Points.Count == 0 || !testPoint.IsValid)
                return false;
            double best = double.MaxValue, bestS = 0.0, acc = 0.0;
            for (int i = 0; i < Points.Count - 1; i++)
            {
                var d = Points[i + 1] - Points[i];
                double segLen = d.Length;
                double f = segLen > 0.0 ? Math.Max(0.0, Math.Min(1.0, ((testPoint - Points[i]) * d) / (segLen * segLen))) : 0.0;
                double dist = testPoint.DistanceTo(Points[i] + d * f);
                if (dist < best)
                {
                    best = dist;
                    bestS = acc + f * segLen;
                }
                acc += segLen;
            }
            t = ParameterAtLength(bestS);
            return true;
        }

        public double[] DivideByCount(int segmentCount, bool includeEnds)
        {
            return DivideByCount(segmentCount, includeEnds, out _);
        }

        public double[] DivideByCount(int segmentCount, bool includeEnds, out Point3d[] points)
        {
            points = null;
            double len = PolyLength(Points);
            if (segmentCount < 1 || len <= 0.0)
                return null;
            var lengths = new List<double>();
            int last = IsClosed ? segmentCount - 1 : segmentCount;
            for (int i = 0; i <= last; i++)
            {
                if (!includeEnds && (i == 0 || i == segmentCount))
                    continue;
                lengths.Add(len * i / segmentCount);
            }
            points = lengths.Select(PointAtLength).ToArray();
            return lengths.Select(ParameterAtLength).ToArray();
        }

        public double[] DivideByLength(double segmentLength, bool includeEnds)
        {
            double len = PolyLength(Points);
            if (segmentLength <= 0.0 || len <= 0.0 || segmentLength > len)
                return null;
            var lengths = new List<double>();
            double tol = len * 1e-10;
            for (int i = includeEnds ? 0 : 1; i * segmentLength <= len + tol; i++)
            {
                double s = Math.Min(len, i * segmentLength);
                if (s >= len - tol && (IsClosed || !includeEnds))
                    break;
                lengths.Add(s);
            }
            return lengths.Select(ParameterAtLength).ToArray();
        }

        // Vertices between arc lengths s0 and s1; on a closed curve s0 >= s1 runs on past the seam.
        internal List<Point3d> SubPolyline(double s0, double s1)
        {
            var cum = Cumulative();
            var result = new List<Point3d>();
            if (s0 >= s1 && IsClosed)
            {
                double len = cum[cum.Length - 1];
                result.AddRange(SubPolyline(s0, len));
                if (s1 > 0.0)
                    result.AddRange(SubPolyline(0.0, s1).Skip(1));
                return result;
            }
            result.Add(PointAtLength(s0));
            for (int i = 1; i < Points.Count - 1; i++)
            {
                if (cum[i] > s0 && cum[i] < s1)
                    result.Add(Points[i]);
            }
            result.Add(PointAtLength(s1));
            return result;
        }

        // The piece between two arc lengths, keeping this curve's parameters.
        private Curve Piece(double s0, double s1)
        {
            double t0 = ParameterAtLength(s0), t1 = ParameterAtLength(s1);
            var dom = s1 > s0 ? new Interval(t0, t1) : new Interval(t0, t1 + _domain.Length);
            var pts = SubPolyline(s0, s1);
            return this is LineCurve && pts.Count != 2 ? new PolylineCurve(pts) { Domain = dom } : WithPoints(pts, dom);
        }

        private bool Includes(double t)
        {
            double eps = Math.Max(RhinoMath.ZeroTolerance, Math.Abs(_domain.Length) * 1e-12);
            return t >= _domain.Min - eps && t <= _domain.Max + eps;
        }

        internal Curve WithPoints(IEnumerable<Point3d> points, Interval domain)
        {
            var copy = (Curve)MemberwiseClone();
            copy.Points = new List<Point3d>(points);
            copy._domain = domain;
            copy.CopyUserDataFrom(this);
            return copy;
        }

        public Curve Trim(double t0, double t1)
        {
            return Trim(new Interval(t0, t1));
        }

        public Curve Trim(Interval domain)
        {
            double len = PolyLength(Points);
            double s0 = LengthAt(domain.T0), s1 = LengthAt(domain.T1);
            double tol = Math.Max(RhinoMath.ZeroTolerance, len * 1e-12);
            if (s0 > s1 && !IsClosed)
                return null;
            double pieceLen = s1 >= s0 ? s1 - s0 : len - s0 + s1;
            return pieceLen <= tol ? null : Piece(s0, s1);
        }

        public Curve[] Split(IEnumerable<double> t)
        {
            double len = PolyLength(Points);
            double tol = Math.Max(RhinoMath.ZeroTolerance, len * 1e-12);
            bool closed = IsClosed;
            var cuts = new List<double>();
            foreach (double s in (t ?? Enumerable.Empty<double>()).Where(x => Includes(x)).Select(LengthAt).OrderBy(x => x))
            {
                double c = closed && s >= len - tol ? 0.0 : s;
                if ((closed || (c > tol && c < len - tol)) && !cuts.Any(x => Math.Abs(x - c) <= tol))
                    cuts.Add(c);
            }
            if (cuts.Count == 0)
                return null;
            cuts.Sort();
            if (!closed)
            {
                cuts.Insert(0, 0.0);
                cuts.Add(len);
            }
            else
            {
                cuts.Add(cuts[0]);
            }
            var pieces = new List<Curve>();
            for (int i = 0; i < cuts.Count - 1; i++)
                pieces.Add(Piece(cuts[i], cuts[i + 1]));
            return pieces.ToArray();
        }

        public bool Reverse()
        {
            Points.Reverse();
            _domain = new Interval(-_domain.T1, -_domain.T0);
            return true;
        }

        /// <summary>Moves the start of a closed curve to the point at t; the domain then starts at t.</summary>
        public bool ChangeClosedCurveSeam(double t)
        {
            if (!IsClosed || !Includes(t))
                return false;
            double s = LengthAt(t);
            if (s > 0.0 && s < PolyLength(Points))
            {
                Points = SubPolyline(s, s);
                Points[Points.Count - 1] = Points[0];
            }
            _domain = new Interval(t, t + _domain.Length);
            return true;
        }

        public bool GetNextDiscontinuity(Continuity continuityType, double t0, double t1, out double t)
        {
            // The continuityType argument is ignored in this stub: any interior vertex where the
            // direction turns counts as a break, whereas RhinoCommon reports only breaks of the
            // requested continuity kind.
            t = RhinoMath.UnsetValue;
            var cum = Cumulative();
            for (int i = 1; i < Points.Count - 1; i++)
            {
                double ti = ParameterAtLength(cum[i]);
                if (ti <= t0 || ti >= t1)
                    continue;
                var a = Points[i] - Points[i - 1];
                var b = Points[i + 1] - Points[i];
                if (a.Unitize() && b.Unitize() && a * b < 1.0 - 1e-12)
                {
                    t = ti;
                    return true;
                }
            }
            return false;
        }

        public Curve DuplicateCurve() => WithPoints(Points, _domain);

        public override GeometryBase Duplicate() => DuplicateCurve();

        public Curve[] DuplicateSegments()
        {
            var segs = new List<Curve>();
            for (int i = 0; i < Points.Count - 1; i++)
            {
                if (Points[i].DistanceTo(Points[i + 1]) > RhinoMath.ZeroTolerance)
                    segs.Add(new LineCurve(Points[i], Points[i + 1]));
            }
            return segs.ToArray();
        }

        public override bool Transform(Transform xform)
        {
            for (int i = 0; i < Points.Count; i++)
                Points[i] = xform * Points[i];
            return true;
        }

        public override BoundingBox GetBoundingBox(bool accurate)
        {
            // The accurate flag is ignored here; the box of the vertices is already exact for a
            // polyline, while RhinoCommon may compute only an estimate when accurate is false.
            return Points.Count == 0 ? BoundingBox.Empty : new BoundingBox(Points);
        }

        public NurbsCurve ToNurbsCurve()
        {
            return Points.Count < 2 ? null : new NurbsCurve(Points) { Domain = _domain };
        }

        public PolylineCurve ToPolyline(double tolerance, double angleTolerance, double minimumLength, double maximumLength)
        {
            // All four arguments are ignored and the stored vertices come back unchanged, whereas
            // RhinoCommon approximates the curve within the given distance, angle and segment
            // length limits.
            return Points.Count < 2 ? null : new PolylineCurve(Points) { Domain = _domain };
        }

        public bool TryGetPolyline(out Polyline polyline)
        {
            polyline = Points.Count >= 2 ? new Polyline(Points) : null;
            return polyline != null;
        }

        public bool IsLinear(double tolerance = RhinoMath.ZeroTolerance)
        {
            if (Points.Count < 2 || IsClosed)
                return false;
            var a = Points[0];
            var d = Points[Points.Count - 1] - a;
            double len = d.Length;
            if (len <= tolerance)
                return false;
            d = d / len;
            foreach (var p in Points)
            {
                var v = p - a;
                double along = v * d;
                if ((v - d * along).Length > tolerance || along < -tolerance || along > len + tolerance)
                    return false;
            }
            return true;
        }

        /// <summary>True when the vertices lie on one circle within tolerance and turn steadily one way.</summary>
        public bool TryGetArc(out Arc arc, double tolerance = RhinoMath.ZeroTolerance)
        {
            arc = default(Arc);
            int n = Points.Count;
            if (n < 4 || IsClosed || IsLinear(tolerance) || !TryGetPlane(out var plane, tolerance))
                return false;
            double? sign = null;
            for (int i = 1; i < n - 1; i++)
            {
                var a = Points[i] - Points[i - 1];
                var b = Points[i + 1] - Points[i];
                if (!a.Unitize() || !b.Unitize() || Vector3d.VectorAngle(a, b) > Math.PI / 6.0)
                    return false;
                double turn = Vector3d.CrossProduct(a, b) * plane.ZAxis;
                if (Math.Abs(turn) < 1e-12)
                    continue;
                if (sign.HasValue && Math.Sign(turn) != sign.Value)
                    return false;
                sign = Math.Sign(turn);
            }
            var candidate = new Arc(Points[0], PointAtNormalizedLength(0.5), Points[n - 1]);
            if (!candidate.Plane.IsValid || !(candidate.Radius > RhinoMath.ZeroTolerance))
                return false;
            foreach (var p in Points)
            {
                if (Math.Abs(p.DistanceTo(candidate.Center) - candidate.Radius) > tolerance)
                    return false;
            }
            arc = candidate;
            return true;
        }

        public static Curve ProjectToPlane(Curve curve, Plane plane)
        {
            if (curve == null || !plane.IsValid)
                return null;
            var copy = curve.DuplicateCurve();
            copy.Points = copy.Points.Select(p => plane.ClosestPoint(p)).ToList();
            return copy;
        }

        public bool RemoveShortSegments(double tolerance)
        {
            bool closed = IsClosed;
            var kept = new List<Point3d> { Points[0] };
            for (int i = 1; i < Points.Count; i++)
            {
                if (Points[i].DistanceTo(kept[kept.Count - 1]) > tolerance)
                    kept.Add(Points[i]);
            }
            if (kept.Count < 2 || (closed && kept.Count < 4) || kept.Count == Points.Count)
                return false;
            if (closed)
                kept[kept.Count - 1] = kept[0];
            else
                kept[kept.Count - 1] = Points[Points.Count - 1];
            Points = kept;
            return true;
        }

        /// <summary>Removes vertices where the polyline runs straight on within both tolerances; null when nothing changes.</summary>
        public Curve Simplify(CurveSimplifyOptions options, double distanceTolerance, double angleToleranceRadians)
        {
            // The options argument is ignored in this stub, so only the two tolerances decide what
            // is removed, whereas RhinoCommon's Simplify follows the CurveSimplifyOptions flags it
            // is given.
            bool closed = IsClosed;
            var pts = new List<Point3d>(Points);
            if (closed)
                pts.RemoveAt(pts.Count - 1);
            bool changed = false;
            for (int i = pts.Count - 1; i >= 1 && pts.Count > 2; i--)
            {
                if (i >= pts.Count - 1 && !closed)
                    continue;
                if (pts[i].DistanceTo(pts[i - 1]) <= distanceTolerance)
                {
                    pts.RemoveAt(i);
                    changed = true;
                }
            }
            bool removed = true;
            while (removed && pts.Count > (closed ? 3 : 2))
            {
                removed = false;
                for (int i = closed ? 0 : 1; i < (closed ? pts.Count : pts.Count - 1); i++)
                {
                    var prev = pts[(i - 1 + pts.Count) % pts.Count];
                    var next = pts[(i + 1) % pts.Count];
                    var a = pts[i] - prev;
                    var b = next - pts[i];
                    if (!a.Unitize() || !b.Unitize())
                        continue;
                    if (Vector3d.VectorAngle(a, b) <= angleToleranceRadians && DistanceToSegment(pts[i], prev, next) <= distanceTolerance)
                    {
                        pts.RemoveAt(i);
                        removed = changed = true;
                        break;
                    }
                }
            }
            if (!changed)
                return null;
            if (closed)
                pts.Add(pts[0]);
            var simplified = FromPoints(pts);
            simplified.Domain = _domain;
            return simplified;
        }

        // A two-point polyline is a line.
        internal static Curve FromPoints(List<Point3d> pts) => pts.Count == 2 ? new LineCurve(pts[0], pts[1]) : (Curve)new PolylineCurve(pts);

        internal static double DistanceToSegment(Point3d p, Point3d a, Point3d b)
        {
            var d = b - a;
            double l2 = d * d;
            double f = l2 > 0.0 ? Math.Max(0.0, Math.Min(1.0, ((p - a) * d) / l2)) : 0.0;
            return p.DistanceTo(a + d * f);
        }

        /// <summary>Joins curves end to end within tolerance; open chains first try the end, then the start.</summary>
        public static Curve[] JoinCurves(IEnumerable<Curve> inputCurves, double joinTolerance = 0.0, bool preserveDirection = false)
        {
            double tol = joinTolerance > 0.0 ? joinTolerance : RhinoMath.SqrtEpsilon;
            var pool = (inputCurves ?? Enumerable.Empty<Curve>()).Where(c => c != null && c.Points.Count >= 2).Select(c => c.Points).ToList();
            var result = new List<Curve>();
            while (pool.Count > 0)
            {
                var chain = new List<Point3d>(pool[0]);
                pool.RemoveAt(0);
                bool grown = true;
                while (grown && chain[0].DistanceTo(chain[chain.Count - 1]) > tol)
                {
                    grown = false;
                    for (int i = 0; i < pool.Count && !grown; i++)
                    {
                        var p = pool[i];
                        var start = p[0];
                        var end = p[p.Count - 1];
                        if (start.DistanceTo(chain[chain.Count - 1]) <= tol)
                            chain.AddRange(p.Skip(1));
                        else if (!preserveDirection && end.DistanceTo(chain[chain.Count - 1]) <= tol)
                            chain.AddRange(Enumerable.Reverse(p).Skip(1));
                        else if (end.DistanceTo(chain[0]) <= tol)
                            chain.InsertRange(0, p.Take(p.Count - 1));
                        else if (!preserveDirection && start.DistanceTo(chain[0]) <= tol)
                            chain.InsertRange(0, Enumerable.Reverse(p).Take(p.Count - 1));
                        else
                            continue;
                        pool.RemoveAt(i);
                        grown = true;
                    }
                }
                if (chain.Count >= 3 && chain[0].DistanceTo(chain[chain.Count - 1]) <= tol)
                    chain[chain.Count - 1] = chain[0];
                result.Add(FromPoints(chain));
            }
            return result.ToArray();
        }
    }
}
