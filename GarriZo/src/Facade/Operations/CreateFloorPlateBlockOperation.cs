/*
 * Turns each input solid into a floor-plate block. It finds a closed bottom outline, lays it on a
 * horizontal plane at the solid's lowest Z, cleans it up, and extrudes it upward by the thickness
 * parameter through an emission service that reuses definitions whose signatures match. Execute
 * sorts the inputs by lowest Z, then by input index, and hands each one to ProcessOrderedInput.
 * That method picks the outline (an imported contour, a section at the bottom, or a horizontal
 * face) and passes it to ExecutePlacementAndEmission, which builds the placement plane, the dedup
 * signature and the instance. Counters and per-input records gathered in the loop feed optional
 * trace logs and a profile string that ConsumeProfileDetail hands out once.
 */
using GarriZo.Core.Validation;
using GarriZo.Facade.Operation_Interfaces;
using GarriZo.Facade.StateManagement;
using GarriZo.Facade;
using GarriZo.Parameter_Interfaces;
using Rhino;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;

namespace GarriZo.Facade.Operations
{
    /// <summary>
    /// Meets IFacadeProfileDetailProvider through ConsumeProfileDetail, which returns the summary
    /// string that Execute builds as its last step.
    /// </summary>
    public class CreateFloorPlateBlockOperation : BaseOperation, IFacadeProfileDetailProvider
    {
        /// <summary>
        /// Per-run counters and timings. Execute creates a fresh instance and passes it to every
        /// per-input step. The failure counts go into the issue report when no plate is produced,
        /// and every field ends up in the profile detail string.
        /// </summary>
        private sealed class RunStats
        {
            public int NullBrepCount;
            public int NoFaceCount;
            public int NoOuterLoopsCount;
            public int JoinFailCount;
            public int SimplifyFailCount;
            public int ExtrusionFailCount;
            /// <summary>
            /// Only outlines that go through TryNormalizeBottomEdge move these two counters.
            /// Imported or section-derived outlines skip normalization and count in neither.
            /// </summary>
            public int NormalizeHitCount;
            public int NormalizeMissCount;
            /// <summary>
            /// These are counted only for plates that were emitted, from emit.IsNew: a new
            /// definition counts as a miss and a reused one as a hit. The profile string reports
            /// the emitter's own counters instead.
            /// </summary>
            public int CacheHits;
            public int CacheMisses;
            /// <summary>
            /// Each phase adds Stopwatch.ElapsedMilliseconds, which is truncated to whole
            /// milliseconds. A phase that takes under 1 ms per input can therefore sum to zero over
            /// a whole run.
            /// </summary>
            public long FaceSelectMs;
            public long JoinMs;
            public long SimplifyMs;
            public long NormalizeMs;
            public long SignatureMs;
            public long ExtrusionMs;
            public long EmitMs;
        }

        /// <summary>
        /// Holds one entry for each input that reaches placement. It pairs the input's sorted
        /// position with its index in InputBreps and the fingerprint of its final outline. The
        /// trace writer sorts the entries by those two indices.
        /// </summary>
        private sealed class FloorplateFingerprintRecord
        {
            public int OrderedIndex;
            public int InputIndex;
            public string Fingerprint;
        }
        /// <summary>
        /// Holds one entry for each input whose outline was found. Accepted is true for a normalize
        /// hit and for imported outlines; Reason carries TryNormalizeBottomEdge's text or a fixed
        /// tag.
        /// </summary>
        private sealed class FloorplateNormalizeDecisionRecord
        {
            public int OrderedIndex;
            public int InputIndex;
            public bool Accepted;
            public string Reason;
        }

        /// <summary>
        /// Only the two-argument constructor assigns this. After the parameterless constructor it
        /// stays null, and Execute then reports missing inputs.
        /// </summary>
        private DoubleParameter _thickness; // FloorPlate thickness
        /// <summary>
        /// Set at the end of Execute and cleared by ResetData and ConsumeProfileDetail, so each
        /// run's summary can be read once.
        /// </summary>
        private string _lastProfileDetail;

        public override string Name => "CreateFloorPlatesBlockOperation";
        public override string Description => "Create floor plates by extruding each footprint by the specified thickness.";

        public double PlateThickness => _thickness.Value;

        /// <summary>
        /// Receives every outline handed to placement, whether or not its emission later succeeds.
        /// The generation trace bins the lengths of these outlines.
        /// </summary>
        private List<Curve> _allBottomEdges { get; set; } = new List<Curve>();
        public List<Curve> AllBottomEdges => _allBottomEdges;

        /// <summary>
        /// Gets one horizontal plane at the input's lowest Z for each curve added to the
        /// bottom-edge list, in the same order.
        /// </summary>
        public List<Plane> BottomPlanes = new List<Plane>();

        public static Type[] RequiredDependencies() => new Type[0];

        public CreateFloorPlateBlockOperation() { }

        /// <summary>
        /// Wires the layer helper, the thickness parameter and the parent composite. Execute needs
        /// ParentOperation for InputBreps and ParentZone.
        /// </summary>
        public CreateFloorPlateBlockOperation(FacadeCompositeOperation parentOperation, LayerUtils layerUtils)
        {
            this.LayerUtils = layerUtils;
            _thickness = new DoubleParameter("Thickness", "Thickness", "The floor plate thickness.", this, 200, 0, 1000);
            this.ParentOperation = parentOperation;
        }

        public override IEnumerable<object> UniquenessKeys => Array.Empty<object>();
        protected override int CheckUniqueness(object candidateKey, double tolerance)
        {
            // Stateless per run; no persistent seen set in this operation
            return -1;
        }

        public override List<IUIParameter> GetParameters()
        {
            return new List<IUIParameter> { _thickness };
        }

        /// <summary>
        /// Clears the collected bottom edges and the pending profile string before a new run.
        /// </summary>
        protected override void ResetData()
        {
            _allBottomEdges.Clear();
            _lastProfileDetail = null;
        }

        /// <summary>
        /// Moves the seam of a closed curve to the start of its longest linear segment, or of its
        /// longest segment when none is linear. Equal shapes then start at the same corner whatever
        /// their original seam was, which keeps later segment order and fingerprints stable.
        /// </summary>
        private static void TrySetDeterministicSeamAtSegmentBoundary(Curve curve, double tolerance)
        {
            if (curve == null || !curve.IsValid || !curve.IsClosed)
                return;
            var segs = curve.DuplicateSegments();
            if (segs == null || segs.Length == 0)
                return;

            Curve preferred = null;
            double preferredLen = double.MinValue;
            foreach (var seg in segs)
            {
                if (seg == null || !seg.IsValid)
                    continue;
                double len = seg.GetLength();
                // The strict greater-than keeps the earlier segment when two have equal length.
                // The choice therefore depends on segment order.
                if (seg.IsLinear(tolerance) && len > preferredLen)
                {
                    preferred = seg;
                    preferredLen = len;
                }
            }
            // This fallback runs only when no segment passed the linear test, for example on an
            // all-arc outline. preferredLen is still double.MinValue at that point, so the first
            // valid segment qualifies.
            if (preferred == null)
            {
                foreach (var seg in segs)
                {
                    if (seg == null || !seg.IsValid)
                        continue;
                    double len = seg.GetLength();
                    if (len > preferredLen)
                    {
                        preferred = seg;
                        preferredLen = len;
                    }
                }
            }
            if (preferred == null)
                return;

            // The seam parameter is found by projecting the chosen segment's start point back onto
            // the whole curve. If ClosestPoint fails, the seam stays where it was.
            if (curve.ClosestPoint(preferred.PointAtStart, out double seamT))
                curve.ChangeClosedCurveSeam(seamT);
        }

        /// <summary>
        /// Keeps only the true corners of a closed point list whose last point repeats the first.
        /// Returns the corners as a closed list, or null when fewer than three survive. Example:
        /// A(0,0), M(5,0), B(10,0), C(10,10), D(0,10), A. At M both directions are (1,0), so the
        /// angle is 0 and M is dropped. A, B, C and D turn by 90° and remain, giving A, B, C, D, A.
        /// </summary>
        private static List<Point3d> BuildCornerOnlyLoop(List<Point3d> pointsClosed, double angleTol, double tolerance)
        {
            if (pointsClosed == null || pointsClosed.Count < 4)
                return null;

            // Drops the repeated closing point so that the modulo indexing below treats the list
            // as a cycle.
            var cycle = new List<Point3d>(pointsClosed.Count - 1);
            for (int i = 0; i < pointsClosed.Count - 1; i++)
                cycle.Add(pointsClosed[i]);
            if (cycle.Count < 3)
                return null;

            var corners = new List<Point3d>(cycle.Count);
            for (int i = 0; i < cycle.Count; i++)
            {
                int prev = (i - 1 + cycle.Count) % cycle.Count;
                int next = (i + 1) % cycle.Count;
                var a = cycle[prev];
                var b = cycle[i];
                var c = cycle[next];

                var v1 = b - a;
                var v2 = c - b;
                if (!v1.IsValid || !v2.IsValid)
                    continue;
                // A vertex is skipped when a neighbour lies within tolerance of it. Otherwise
                // Unitize and VectorAngle would work on near-zero vectors.
                if (v1.Length <= Math.Max(tolerance, RhinoMath.ZeroTolerance) || v2.Length <= Math.Max(tolerance, RhinoMath.ZeroTolerance))
                    continue;

                v1.Unitize();
                v2.Unitize();
                double angle = Vector3d.VectorAngle(v1, v2);
                // The angle is between the incoming and outgoing directions. Near 0 the path runs
                // straight on; near π it doubles back as a spike. Both are dropped, and only turns
                // more than angleTol away from each extreme are kept.
                bool keepCorner = angle > angleTol && Math.Abs(Math.PI - angle) > angleTol;
                if (keepCorner)
                    corners.Add(b);
            }

            if (corners.Count < 3)
                return null;

            // Remove adjacent duplicates after corner collapse.
            var deduped = new List<Point3d>(corners.Count + 1);
            // Corner removal can leave two corners within tolerance of each other. This keeps the
            // first of each such run.
            deduped.Add(corners[0]);
            for (int i = 1; i < corners.Count; i++)
            {
                if (corners[i].DistanceTo(deduped[deduped.Count - 1]) > Math.Max(tolerance, RhinoMath.ZeroTolerance))
                    deduped.Add(corners[i]);
            }
            // The last corner may coincide with the first because the list is cyclic. It is
            // removed here so that the closing point added below is the only repeat.
            if (deduped.Count >= 2 && deduped[0].DistanceTo(deduped[deduped.Count - 1]) <= Math.Max(tolerance, RhinoMath.ZeroTolerance))
                deduped.RemoveAt(deduped.Count - 1);
            if (deduped.Count < 3)
                return null;

            // Re-closes the list by repeating the first corner, the same form the input had.
            var closed = new List<Point3d>(deduped.Count + 1);
            closed.AddRange(deduped);
            closed.Add(deduped[0]);
            return closed;
        }

        /// <summary>
        /// Decides whether a rebuilt outline may replace the original, using perimeter and enclosed
        /// area. Example with tolerance 0.05 and original length 1000: lenTol = max(0.5, max(1, 2))
        /// = 2. An original area of 50000 gives areaTol = max(0.25, 250) = 250.
        /// </summary>
        private static bool AreCurvesEquivalentForOffset(Curve original, Curve candidate, double tolerance, out string reason)
        {
            reason = "ok";
            if (original == null || candidate == null)
            {
                reason = "null curve";
                return false;
            }

            double origLen = original.GetLength();
            double candLen = candidate.GetLength();
            double lenDelta = Math.Abs(origLen - candLen);
            // The length tolerance never drops below 1.0, so short outlines get a fixed floor
            // instead of a vanishing 0.2% share.
            double lenTol = Math.Max(tolerance * 10.0, Math.Max(1.0, origLen * 0.002));
            if (lenDelta > lenTol)
            {
                reason = string.Format(CultureInfo.InvariantCulture,
                    "length delta {0:F3} > tol {1:F3}",
                    lenDelta, lenTol);
                return false;
            }

            double origArea = 0.0;
            double candArea = 0.0;
            var origAmp = AreaMassProperties.Compute(original);
            var candAmp = AreaMassProperties.Compute(candidate);
            if (origAmp != null) origArea = Math.Abs(origAmp.Area);
            if (candAmp != null) candArea = Math.Abs(candAmp.Area);

            // When either area is at or below tolerance, for example because no area could be
            // computed, the area test is skipped and the length test alone decides.
            if (origArea > tolerance && candArea > tolerance)
            {
                double areaDelta = Math.Abs(origArea - candArea);
                double areaTol = Math.Max(tolerance * tolerance * 100.0, origArea * 0.005);
                if (areaDelta > areaTol)
                {
                    reason = string.Format(CultureInfo.InvariantCulture,
                        "area delta {0:F3} > tol {1:F3}",
                        areaDelta, areaTol);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Merges neighbouring segments that continue the same line or the same arc, then rejoins
        /// them into one closed curve. Returns false with a reason when nothing merged or when the
        /// join did not give a closed curve.
        /// </summary>
        private static bool TryMergeAdjacentEquivalentSegments(Curve source, double tolerance, out Curve merged, out string reason)
        {
            merged = null;
            reason = "unknown";
            if (source == null || !source.IsValid || !source.IsClosed)
            {
                reason = "invalid source";
                return false;
            }
            var segments = source.DuplicateSegments();
            if (segments == null || segments.Length < 3)
            {
                reason = "insufficient segments";
                return false;
            }

            // Works on duplicated, valid segments so that merging never changes the segments of
            // the source.
            var work = segments.Where(s => s != null && s.IsValid).Select(s => s.DuplicateCurve()).Where(s => s != null).ToList();
            if (work.Count < 3)
            {
                reason = "insufficient valid segments";
                return false;
            }

            int passes = 0;
            // Each successful loop iteration removes one segment, so the list can shrink at most
            // count − 3 times before the count check stops it. The cap of max(16, 8 × count) is a
            // bound on top of that.
            int maxPasses = Math.Max(16, work.Count * 8);
            while (passes < maxPasses)
            {
                bool mergedAny = false;
                int count = work.Count;
                if (count < 3)
                    break;

                // Each pass scans from index 0, merges the first pair it can, and starts over.
                // Merges therefore happen strictly in list order.
                for (int i = 0; i < count; i++)
                {
                    int j = (i + 1) % count;
                    var a = work[i];
                    var b = work[j];
                    if (!TryMergeSegmentPair(a, b, tolerance, out var mergedSeg))
                        continue;

                    // For the wrap-around pair (last, first), the merged curve goes into slot 0
                    // and the last slot is removed. The segments keep their cyclic order, with the
                    // merged piece starting at the old last segment's start.
                    if (i == count - 1)
                    {
                        work[0] = mergedSeg;
                        work.RemoveAt(i);
                    }
                    else
                    {
                        work[i] = mergedSeg;
                        work.RemoveAt(j);
                    }
                    passes++;
                    mergedAny = true;
                    break;
                }

                if (!mergedAny)
                    break;
            }

            // passes equals the number of merges made. Zero means the curve could not be
            // simplified this way, which is reported as a failure rather than returning the input
            // unchanged.
            if (passes == 0)
            {
                reason = "no adjacent merge opportunities";
                return false;
            }

            // preserveDirection keeps the winding of the source. The longest closed result is
            // taken in case the join splits into several pieces.
            var joined = Curve.JoinCurves(work, tolerance, preserveDirection: true);
            var outCurve = joined?
                .Where(c => c != null && c.IsValid && c.IsClosed)
                .OrderByDescending(c => c.GetLength())
                .FirstOrDefault();
            if (outCurve == null)
            {
                reason = "merge join failed";
                return false;
            }
            TrySetDeterministicSeamAtSegmentBoundary(outCurve, tolerance);

            merged = outCurve;
            reason = string.Format(CultureInfo.InvariantCulture, "mergedPairs={0}", passes);
            return true;
        }

        /// <summary>
        /// Merges a into b only when a's end meets b's start within joinTol and both lie on one
        /// line, or both lie on one smooth arc. With tolerance 0.05, joinTol is 0.5.
        /// </summary>
        private static bool TryMergeSegmentPair(Curve a, Curve b, double tolerance, out Curve merged)
        {
            merged = null;
            if (a == null || b == null || !a.IsValid || !b.IsValid)
                return false;

            double joinTol = Math.Max(tolerance * 10.0, RhinoMath.ZeroTolerance);
            var aEnd = a.PointAtEnd;
            var bStart = b.PointAtStart;
            if (aEnd.DistanceTo(bStart) > joinTol)
                return false;

            if (a.IsLinear(tolerance) && b.IsLinear(tolerance))
            {
                var linJoin = Curve.JoinCurves(new[] { a, b }, tolerance, preserveDirection: true);
                // A joined curve counts as linear only if it still passes IsLinear. Two collinear
                // pieces that fold back cannot meet that test and fall through to the arc test.
                var linMerged = linJoin?.FirstOrDefault(c => c != null && c.IsValid && c.IsLinear(tolerance));
                if (linMerged != null)
                {
                    merged = linMerged;
                    return true;
                }
            }

            if (!a.TryGetArc(out Arc arc1, tolerance) || !b.TryGetArc(out Arc arc2, tolerance))
                return false;

            // For the arc case with tolerance 0.05, the radii must agree within 0.5 and the
            // centres within 1.0.
            double radiusTol = Math.Max(tolerance * 10.0, 1e-6);
            double centerTol = Math.Max(tolerance * 20.0, 1e-6);
            if (Math.Abs(arc1.Radius - arc2.Radius) > radiusTol)
                return false;

            var c1 = arc1.Center;
            var c2 = arc2.Center;
            if (c1.DistanceTo(c2) > centerTol)
                return false;

            var n1 = arc1.Plane.ZAxis;
            var n2 = arc2.Plane.ZAxis;
            // |dot| must be within 1e-3 of 1, so the arc planes have to be parallel. Opposite
            // normals also pass.
            if (Math.Abs(Math.Abs(Vector3d.Multiply(n1, n2)) - 1.0) > 1e-3)
                return false;

            var d1 = a.TangentAtEnd;
            var d2 = b.TangentAtStart;
            if (!d1.IsValid || !d2.IsValid || !d1.Unitize() || !d2.Unitize())
                return false;
            // A dot product of at least 0.999 means the tangent turns by at most about 2.56° at
            // the joint, so a kink between two arcs on the same circle is not merged.
            if (Vector3d.Multiply(d1, d2) < 0.999)
                return false;

            var mergedJoin = Curve.JoinCurves(new[] { a, b }, tolerance, preserveDirection: true);
            var mergedCandidate = mergedJoin?.FirstOrDefault(c => c != null && c.IsValid);
            // After joining, the result must still be an arc within tolerance; otherwise the pair
            // is left unmerged.
            if (mergedCandidate == null || !mergedCandidate.TryGetArc(out _, tolerance))
                return false;

            merged = mergedCandidate;
            return true;
        }

        /// <summary>
        /// Flattens a bottom edge onto the plane and rebuilds it from clean segments. It then
        /// optionally merges adjacent segments and collapses polyline-like outlines to their
        /// corners. Each stage replaces the curve only if AreCurvesEquivalentForOffset accepts it
        /// against the unprojected source. The final curve must pass the same check, or the method
        /// returns false and the caller keeps its own curve.
        /// </summary>
        private static bool TryNormalizeBottomEdge(Curve source, Plane plane, double tolerance, out Curve normalized, out string reason)
        {
            normalized = null;
            reason = "unknown";
            if (source == null) { reason = "source null"; return false; }

            // If projection returns null, a duplicate of the source is used unchanged.
            var projected = Curve.ProjectToPlane(source, plane) ?? source.DuplicateCurve();
            // Both fingerprints are taken before the validity check. BuildNormalizeFingerprint
            // returns "invalid" for a null or invalid curve, and the strings only go into reason
            // texts.
            string srcFp = BuildNormalizeFingerprint(source, tolerance);
            string projFp = BuildNormalizeFingerprint(projected, tolerance);
            if (projected == null || !projected.IsValid) { reason = "projection failed srcFp=" + srcFp; return false; }
            // Removing short segments can open a curve, which is why closure is checked only after
            // this step.
            projected.RemoveShortSegments(tolerance);
            if (!projected.IsClosed) { reason = "projected not closed"; return false; }
            // Fixing the seam before splitting gives the same segment order for equal outlines.
            TrySetDeterministicSeamAtSegmentBoundary(projected, tolerance);

            var segments = projected.DuplicateSegments();
            if (segments == null || segments.Length < 3) { reason = "insufficient segments srcFp=" + srcFp + " projectedFp=" + projFp; return false; }

            var joinInputs = new List<Curve>(segments.Length);
            foreach (var s in segments)
            {
                if (s == null) continue;
                // Each segment is converted to a NURBS curve, or duplicated when that fails, so
                // the rebuilt curve is a plain join of single pieces.
                var nurbs = s.ToNurbsCurve();
                joinInputs.Add(nurbs ?? s.DuplicateCurve());
            }

            // The longest closed curve is taken when the join gives several.
            var joined = Curve.JoinCurves(joinInputs, tolerance);
            if (joined == null || joined.Length == 0) { reason = "join failed"; return false; }
            var candidate = joined
                .Where(c => c != null && c.IsValid && c.IsClosed)
                .OrderByDescending(c => c.GetLength())
                .FirstOrDefault();
            if (candidate == null) { reason = "no closed candidate"; return false; }

            // A second projection removes any height drift brought in by the join. If it returns
            // null, the joined curve is kept.
            candidate = Curve.ProjectToPlane(candidate, plane) ?? candidate;
            if (!candidate.IsClosed || !candidate.IsValid) { reason = "candidate invalid after projection"; return false; }

            // Merging is tried first. A rejected merge leaves the candidate as it was but records
            // the rejection text in reason.
            if (TryMergeAdjacentEquivalentSegments(candidate, tolerance, out var mergedCandidate, out var mergeReason) &&
                mergedCandidate != null && mergedCandidate.IsValid && mergedCandidate.IsClosed)
            {
                if (AreCurvesEquivalentForOffset(source, mergedCandidate, tolerance, out var mergeEqReason))
                {
                    candidate = mergedCandidate;
                    reason = "adjacent-merge: " + mergeReason + " srcFp=" + srcFp + " projectedFp=" + projFp + " candidateFp=" + BuildNormalizeFingerprint(candidate, tolerance);
                }
                else
                {
                    reason = "adjacent-merge rejected: " + mergeEqReason + " srcFp=" + srcFp + " projectedFp=" + projFp + " candidateFp=" + BuildNormalizeFingerprint(candidate, tolerance);
                }
            }

            // Canonicalization runs on whatever candidate the merge stage left, merged or not.
            if (TryCanonicalizeClosedPolyline(candidate, tolerance, out var canonical, out var canonicalReason))
            {
                string canonicalFp = BuildNormalizeFingerprint(canonical, tolerance);
                if (AreCurvesEquivalentForOffset(source, canonical, tolerance, out var canonicalEqReason))
                {
                    candidate = canonical;
                    reason = "canonicalized: " + canonicalReason + " srcFp=" + srcFp + " projectedFp=" + projFp + " canonicalFp=" + canonicalFp;
                }
                else
                {
                    reason = "canonical rejected: " + canonicalEqReason + " srcFp=" + srcFp + " projectedFp=" + projFp + " canonicalFp=" + canonicalFp;
                }
            }

            // This final gate applies even when neither stage changed the candidate, so a rebuilt
            // outline that drifted from the source is refused here.
            if (!AreCurvesEquivalentForOffset(source, candidate, tolerance, out var eqReason))
            {
                reason = "equivalence failed: " + eqReason + " srcFp=" + srcFp + " projectedFp=" + projFp + " candidateFp=" + BuildNormalizeFingerprint(candidate, tolerance);
                return false;
            }

            normalized = candidate;
            // A stage's text, including a rejection text, stays as the reason even on success. The
            // generic text is used only when neither stage produced one.
            if (reason == "unknown")
                reason = "equivalent segment-normalized curve srcFp=" + srcFp + " projectedFp=" + projFp + " candidateFp=" + BuildNormalizeFingerprint(candidate, tolerance);
            return true;
        }

        /// <summary>
        /// Builds a text key from the quantized perimeter, the segment count and the sorted
        /// quantized segment lengths. With tolerance 0.05 the step is 0.5, so lengths 3.2 and 3.3
        /// both become "3.500".
        /// </summary>
        private static string BuildNormalizeFingerprint(Curve curve, double tolerance)
        {
            if (curve == null || !curve.IsValid)
                return "invalid";

            double qLen = Math.Max(tolerance * 10.0, 1e-6);
            Func<double, string> q = v => QuantizeStable(v, qLen).ToString("F3", CultureInfo.InvariantCulture);

            var segs = curve.DuplicateSegments();
            var segLens = new List<string>();
            if (segs != null)
            {
                for (int i = 0; i < segs.Length; i++)
                {
                    var s = segs[i];
                    if (s == null || !s.IsValid) continue;
                    segLens.Add(q(s.GetLength()));
                }
            }
            // Sorting makes the key independent of seam position and direction, so the same loop
            // started at another corner gives the same string.
            segLens.Sort(StringComparer.Ordinal);

            return string.Format(CultureInfo.InvariantCulture,
                "per={0}|segN={1}|seg={2}",
                q(curve.GetLength()),
                segLens.Count,
                string.Join(",", segLens));
        }

        /// <summary>
        /// Replaces a curve that is a polyline with the polyline through its corner vertices only.
        /// Collinear interior points and points that fold back are removed, and the seam is set as
        /// in the other rebuilds.
        /// </summary>
        private static bool TryCanonicalizeClosedPolyline(Curve source, double tolerance, out Curve canonical, out string reason)
        {
            canonical = null;
            reason = "unknown";
            if (source == null || !source.IsValid || !source.IsClosed)
            {
                reason = "invalid source";
                return false;
            }

            // Four points is the minimum for a closed polyline, a triangle whose first point
            // repeats at the end.
            if (!source.TryGetPolyline(out Polyline polyline) || polyline.Count < 4)
            {
                reason = "not polyline-like";
                return false;
            }

            var points = new List<Point3d>(polyline.Count);
            for (int i = 0; i < polyline.Count; i++)
                points.Add(polyline[i]);

            if (points.Count < 4)
            {
                reason = "insufficient points";
                return false;
            }

            // Makes the point list closed if the polyline's ends are further apart than tolerance.
            if (points[0].DistanceTo(points[points.Count - 1]) > tolerance)
                points.Add(points[0]);

            // Drops consecutive points within tolerance. This is needed before corner detection,
            // which skips vertices next to zero-length steps.
            var deduped = new List<Point3d> { points[0] };
            for (int i = 1; i < points.Count; i++)
            {
                if (points[i].DistanceTo(deduped[deduped.Count - 1]) > Math.Max(tolerance, RhinoMath.ZeroTolerance))
                    deduped.Add(points[i]);
            }

            // At least four points, a closed triangle, must survive the cleanup.
            if (deduped.Count < 4)
            {
                reason = "collapsed after short-step cleanup";
                return false;
            }
            if (deduped[0].DistanceTo(deduped[deduped.Count - 1]) > tolerance)
                deduped.Add(deduped[0]);

            // A 2° threshold: vertices turning by less, or folding back within 2° of 180°, are
            // treated as non-corners.
            double angleTol = RhinoMath.ToRadians(2.0);
            var cornerLoop = BuildCornerOnlyLoop(deduped, angleTol, tolerance);
            if (cornerLoop == null || cornerLoop.Count < 4)
            {
                reason = "corner collapse failed";
                return false;
            }
            var collapsed = new Polyline(cornerLoop);
            // Adds the closing point if the rebuilt polyline is not recognised as closed.
            if (!collapsed.IsClosed)
                collapsed.Add(collapsed[0]);

            NurbsCurve nurbs = collapsed.ToNurbsCurve();
            if (nurbs == null || !nurbs.IsValid || !nurbs.IsClosed)
            {
                reason = "rebuilt curve invalid";
                return false;
            }

            // Sets the seam after the rebuild so that equal outlines start at the same vertex.
            TrySetDeterministicSeamAtSegmentBoundary(nurbs, tolerance);
            canonical = nurbs;
            reason = "collapsed_to_corner_vertices";
            return true;
        }

        /// <summary>
        /// Runs one pass over all input solids and produces one floor-plate instance for each
        /// usable input. Afterwards it sets or clears the issue state, writes optional traces, and
        /// stores the profile summary.
        /// </summary>
        protected override void Execute(FacadeZone context)
        {
            var runSw = Stopwatch.StartNew();
            // Without an active document, a parent or a thickness parameter, nothing runs and only
            // an invalid-input issue is reported.
            if (RhinoDoc.ActiveDoc == null || ParentOperation == null || _thickness == null)
            {
                ReportIssue(RebuildErrorCode.InvalidInput, "Create floor plates: missing required inputs.");
                return;
            }

            double tol = FacadeOperation.GetFacadeGeometryTolerance(0.05, 1.0);
            bool createdAny = false;
            var stats = new RunStats();
            var fingerprintRecords = new List<FloorplateFingerprintRecord>();
            var normalizeDecisionRecords = new List<FloorplateNormalizeDecisionRecord>();
            var seenShapeKeys = new HashSet<string>(StringComparer.Ordinal);
            var seenSignatures = new HashSet<string>(StringComparer.Ordinal);
            var failureSamples = new List<string>();
            // Verbose tracing is on only when the environment variable equals "1" (compared
            // without case); any other value leaves trace a no-op.
            bool verbose = string.Equals(Environment.GetEnvironmentVariable("GARRIZO_E2E_VERBOSE"), "1", StringComparison.OrdinalIgnoreCase);
            string debugLogPath = null;
            if (verbose)
            {
                debugLogPath = Path.Combine(Path.GetTempPath(), "GarriZo-floorplate-debug.log");
                try
                {
                    // Each verbose run empties the temp log first, so the file holds only the
                    // latest run. Write failures are ignored.
                    File.WriteAllText(debugLogPath, string.Empty);
                }
                catch { }
            }
            // Every trace line gets an ISO 8601 timestamp. Logging failures are swallowed so that
            // they cannot stop plate generation.
            Action<string> trace = message =>
            {
                if (!verbose) return;
                if (string.IsNullOrWhiteSpace(debugLogPath)) return;
                try
                {
                    ReleaseLog.AppendAllText(debugLogPath, DateTime.Now.ToString("O") + " " + message + Environment.NewLine);
                }
                catch { }
            };

            // Deterministic processing order to ensure identical reuse decisions across loads.
            var orderedInputs = ParentOperation.InputBreps
                .Select((b, idx) => new
                {
                    Brep = b,
                    OriginalIndex = idx,
                    MinZ = b == null ? double.PositiveInfinity : b.GetBoundingBox(true).Min.Z
                })
                .OrderBy(x => x.MinZ)
                .ThenBy(x => x.OriginalIndex)
                .ToList();

            // One emission service serves the whole run, so definitions can be shared between
            // inputs whose signatures match.
            var emitter = new FacadeBlockEmissionService(this, context);

            // This pair carries the previous plate's placement angle across iterations. The first
            // input has no previous angle and logs NaN for its delta.
            bool hasPrevPlacementAngle = false;
            double prevPlacementAngleDeg = 0.0;
            // orderedInputs is sorted by the lowest bounding-box Z, with ties in input order. Null
            // solids get +∞ and sort last. orderedIndex is the position in this order, and
            // OriginalIndex the position in InputBreps.
            for(int orderedIndex = 0; orderedIndex < orderedInputs.Count; orderedIndex++)
            {
                var ordered = orderedInputs[orderedIndex];
                if (ProcessOrderedInput(context, orderedIndex, ordered.OriginalIndex, ordered.Brep, tol, emitter, failureSamples, seenShapeKeys, seenSignatures, ref hasPrevPlacementAngle, ref prevPlacementAngleDeg, verbose, trace, stats, fingerprintRecords, normalizeDecisionRecords))
                    createdAny = true;
            }

            // An issue is raised only when there were inputs and none produced a plate. An empty
            // input list counts as success.
            bool hasIssue = ParentOperation.InputBreps.Count > 0 && !createdAny;
            if (hasIssue)
            {
                ReportIssue(RebuildErrorCode.OperationFailed, "Create floor plates: no geometry generated.",
                    string.Format(
                        "inputs={0}, nullBreps={1}, noFace={2}, noOuterLoops={3}, joinFail={4}, extrusionFail={5}",
                        ParentOperation.InputBreps.Count,
                        stats.NullBrepCount,
                        stats.NoFaceCount,
                        stats.NoOuterLoopsCount,
                        stats.JoinFailCount,
                        stats.ExtrusionFailCount));
            }
            else
            {
                // Clears any issue left from an earlier run when this run produced something or
                // had nothing to do.
                SetHasIssue(false);
            }

            if (hasIssue)
            {
                trace(string.Format(
                    "[GarriZo][Facade][FloorPlateOp] No floor plates generated. inputs={0}, nullBreps={1}, noFace={2}, noOuterLoops={3}, joinFail={4}, simplifyNull={5}, extrusionFail={6}",
                    ParentOperation.InputBreps.Count,
                    stats.NullBrepCount,
                    stats.NoFaceCount,
                    stats.NoOuterLoopsCount,
                    stats.JoinFailCount,
                    stats.SimplifyFailCount,
                    stats.ExtrusionFailCount));
                if (failureSamples.Count > 0)
                    trace("[GarriZo][Facade][FloorPlateOp] Sample failures: " + string.Join(" | ", failureSamples));
            }
            if (verbose)
            {
                trace(string.Format(
                    "[GarriZo][Facade][FloorPlateOp] normalizeSummary hits={0} misses={1} cacheHits={2} cacheMisses={3}",
                    stats.NormalizeHitCount,
                    stats.NormalizeMissCount,
                    stats.CacheHits,
                    stats.CacheMisses));
            }
            // This goes through trace like every other line here, so it is written only in verbose
            // mode.
            trace(string.Format(
                "[GarriZo][Facade][FloorPlateOp] signatureSummary seenShapeKeys={0} seenSignatures={1} uniquenessCount={2}",
                seenShapeKeys.Count,
                seenSignatures.Count,
                0));

            // These writers each return without output when their records are empty or no
            // diagnostics folder is resolved.
            WriteFloorplateGenerationTrace(context, tol);
            WriteFloorplateFingerprintTrace(context, fingerprintRecords);
            WriteFloorplateNormalizeDecisionTrace(context, normalizeDecisionRecords);
            runSw.Stop();
            // Collects counts, failure tallies and phase timings into one line for
            // ConsumeProfileDetail. The instance, definition and link counts are read after all
            // emissions, and the cache counters come from the emitter rather than from stats.
            _lastProfileDetail =
                "[GarriZo][Facade][ProfileDetail] zone=" + (context?.Name ?? "unknown") +
                " op=" + Name +
                " " +
                string.Format(CultureInfo.InvariantCulture,
                    "source_count={0} instance_count={1} unique_definition_count={2} ",
                    orderedInputs.Count,
                    FacadeBlockInstances.Count,
                    FacadeBlockDefinitions.Count) +
                string.Format(CultureInfo.InvariantCulture,
                    "cache_hits={0} cache_misses={1} normalization_hits={2} normalization_misses={3} dependency_stream_count={4} ",
                    emitter.CacheHits,
                    emitter.CacheMisses,
                    stats.NormalizeHitCount,
                    stats.NormalizeMissCount,
                    FacadeInstanceLinks.Count) +
                string.Format(CultureInfo.InvariantCulture,
                    "createdAny={0} hasIssue={1} nullBreps={2} noFace={3} noOuterLoops={4} joinFail={5} simplifyFail={6} extrusionFail={7} ",
                    createdAny,
                    hasIssue,
                    stats.NullBrepCount,
                    stats.NoFaceCount,
                    stats.NoOuterLoopsCount,
                    stats.JoinFailCount,
                    stats.SimplifyFailCount,
                    stats.ExtrusionFailCount) +
                string.Format(CultureInfo.InvariantCulture,
                    "seenShapeKeys={0} seenSignatures={1} ",
                    seenShapeKeys.Count,
                    seenSignatures.Count) +
                string.Format(CultureInfo.InvariantCulture,
                    "faceSelectMs={0} joinMs={1} simplifyMs={2} normalizeMs={3} signatureMs={4} extrusionMs={5} emitMs={6} totalMs={7} ",
                    stats.FaceSelectMs,
                    stats.JoinMs,
                    stats.SimplifyMs,
                    stats.NormalizeMs,
                    stats.SignatureMs,
                    stats.ExtrusionMs,
                    stats.EmitMs,
                    runSw.ElapsedMilliseconds) +
                string.Format(CultureInfo.InvariantCulture,
                    "emitCalls={0} emitCoreMs={1} addUniqueMs={2} addExistingMs={3} appendMs={4}",
                    emitter.EmitCallCount,
                    emitter.EmitTotalMs,
                    emitter.AddUniqueMs,
                    emitter.AddExistingMs,
                    emitter.InstanceAppendMs);
        }

        /// <summary>
        /// Writes a header line and then one line per fingerprint record, sorted by ordered and
        /// then input index, so runs can be compared line by line. Any exception is swallowed.
        /// </summary>
        private static void WriteFloorplateFingerprintTrace(FacadeZone context, List<FloorplateFingerprintRecord> records)
        {
            try
            {
                if (records == null || records.Count == 0)
                    return;
                var dir = ResolveDiagnosticsDirectory();
                if (string.IsNullOrWhiteSpace(dir))
                    return;
                var path = Path.Combine(dir, "facade-floorplate-fingerprint-trace.log");
                string zone = context?.Name ?? "unknown";
                string building = context?.Building?.Name ?? "unknown";
                ReleaseLog.AppendAllText(path,
                    DateTimeOffset.Now.ToString("O") + " [GarriZo][Facade][FloorplateFp]" +
                    " op=CreateFloorPlateBlockOperation building=" + building + " zone=" + zone +
                    " record_count=" + records.Count.ToString(CultureInfo.InvariantCulture) +
                    Environment.NewLine);

                foreach (var rec in records.OrderBy(r => r.OrderedIndex).ThenBy(r => r.InputIndex))
                {
                    ReleaseLog.AppendAllText(path,
                        DateTimeOffset.Now.ToString("O") + " [GarriZo][Facade][FloorplateFp]" +
                        " ordered=" + rec.OrderedIndex.ToString(CultureInfo.InvariantCulture) +
                        " input=" + rec.InputIndex.ToString(CultureInfo.InvariantCulture) +
                        " fp=" + (rec.Fingerprint ?? string.Empty) +
                        Environment.NewLine);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Has the same layout as the fingerprint trace and writes each normalize decision as
        /// accepted=1 or 0 with its reason.
        /// </summary>
        private static void WriteFloorplateNormalizeDecisionTrace(FacadeZone context, List<FloorplateNormalizeDecisionRecord> records)
        {
            try
            {
                if (records == null || records.Count == 0)
                    return;
                var dir = ResolveDiagnosticsDirectory();
                if (string.IsNullOrWhiteSpace(dir))
                    return;
                var path = Path.Combine(dir, "facade-floorplate-normalize-decision.log");
                string zone = context?.Name ?? "unknown";
                string building = context?.Building?.Name ?? "unknown";
                ReleaseLog.AppendAllText(path,
                    DateTimeOffset.Now.ToString("O") + " [GarriZo][Facade][FloorplateNorm]" +
                    " op=CreateFloorPlateBlockOperation building=" + building + " zone=" + zone +
                    " record_count=" + records.Count.ToString(CultureInfo.InvariantCulture) +
                    Environment.NewLine);

                foreach (var rec in records.OrderBy(r => r.OrderedIndex).ThenBy(r => r.InputIndex))
                {
                    ReleaseLog.AppendAllText(path,
                        DateTimeOffset.Now.ToString("O") + " [GarriZo][Facade][FloorplateNorm]" +
                        " ordered=" + rec.OrderedIndex.ToString(CultureInfo.InvariantCulture) +
                        " input=" + rec.InputIndex.ToString(CultureInfo.InvariantCulture) +
                        " accepted=" + (rec.Accepted ? 1 : 0).ToString(CultureInfo.InvariantCulture) +
                        " reason=" + (rec.Reason ?? string.Empty) +
                        Environment.NewLine);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Summarises the collected bottom edges as counts per quantized length bin, one set for
        /// whole loops and one for single segments, then writes the 25 most frequent bins of each
        /// kind.
        /// </summary>
        private void WriteFloorplateGenerationTrace(FacadeZone context, double tolerance)
        {
            try
            {
                var dir = ResolveDiagnosticsDirectory();
                if (string.IsNullOrWhiteSpace(dir))
                    return;
                var path = Path.Combine(dir, "facade-floorplate-generation-trace.log");
                string zone = context?.Name ?? "unknown";
                string building = context?.Building?.Name ?? "unknown";
                // Uses the same step as the fingerprints, max(10 × tolerance, 1e-6), so bins line
                // up with fingerprint values.
                double qLen = Math.Max(tolerance * 10.0, 1e-6);
                Func<double, string> q = v => QuantizeStable(v, qLen).ToString("F3", CultureInfo.InvariantCulture);

                var bottomCounts = new Dictionary<string, int>(StringComparer.Ordinal);
                var segmentCounts = new Dictionary<string, int>(StringComparer.Ordinal);
                for (int i = 0; i < _allBottomEdges.Count; i++)
                {
                    var e = _allBottomEdges[i];
                    if (e == null || !e.IsValid) continue;
                    string loopKey = q(e.GetLength());
                    if (!bottomCounts.ContainsKey(loopKey)) bottomCounts[loopKey] = 0;
                    bottomCounts[loopKey]++;

                    var segs = e.DuplicateSegments();
                    if (segs == null || segs.Length == 0) continue;
                    for (int j = 0; j < segs.Length; j++)
                    {
                        var s = segs[j];
                        if (s == null || !s.IsValid) continue;
                        string segKey = q(s.GetLength());
                        if (!segmentCounts.ContainsKey(segKey)) segmentCounts[segKey] = 0;
                        segmentCounts[segKey]++;
                    }
                }

                ReleaseLog.AppendAllText(path,
                    DateTimeOffset.Now.ToString("O") + " [GarriZo][Facade][FloorplateGen]" +
                    " op=CreateFloorPlateBlockOperation building=" + building + " zone=" + zone +
                    " bottom_edge_count=" + _allBottomEdges.Count.ToString(CultureInfo.InvariantCulture) +
                    " unique_loop_bins=" + bottomCounts.Count.ToString(CultureInfo.InvariantCulture) +
                    " unique_segment_bins=" + segmentCounts.Count.ToString(CultureInfo.InvariantCulture) +
                    " tol=" + tolerance.ToString("F6", CultureInfo.InvariantCulture) +
                    Environment.NewLine);

                // Ties in count are broken by the ordinal order of the bin text, so the listing is
                // reproducible.
                foreach (var kv in bottomCounts.OrderByDescending(k => k.Value).ThenBy(k => k.Key, StringComparer.Ordinal).Take(25))
                {
                    ReleaseLog.AppendAllText(path,
                        DateTimeOffset.Now.ToString("O") + " [GarriZo][Facade][FloorplateGen] kind=loop count=" + kv.Value.ToString(CultureInfo.InvariantCulture) + " len=" + kv.Key + Environment.NewLine);
                }
                foreach (var kv in segmentCounts.OrderByDescending(k => k.Value).ThenBy(k => k.Key, StringComparer.Ordinal).Take(25))
                {
                    ReleaseLog.AppendAllText(path,
                        DateTimeOffset.Now.ToString("O") + " [GarriZo][Facade][FloorplateGen] kind=segment count=" + kv.Value.ToString(CultureInfo.InvariantCulture) + " len=" + kv.Key + Environment.NewLine);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Supplies the folder for the diagnostic logs. A null or blank result makes each writer
        /// that calls it return without writing.
        /// </summary>
        private static string ResolveDiagnosticsDirectory()
        {
            return null;
        }

        /// <summary>
        /// Rounds a value to the nearest multiple of quantum. Example: 12.34 with quantum 0.5 gives
        /// scaled 24.68, which rounds to 25, giving 12.5.
        /// </summary>
        private static double QuantizeStable(double value, double quantum)
        {
            double q = Math.Max(quantum, 1e-12);
            double scaled = value / q;
            // A relative nudge of 1e-9 pushes values that sit just below a half-step, from
            // floating-point error, onto the away-from-zero side. For example 1.25 with quantum
            // 0.5 gives scaled 2.5, nudged to 3, giving 1.5.
            double eps = 1e-9 * Math.Max(1.0, Math.Abs(scaled));
            return Math.Round(scaled + (scaled >= 0.0 ? eps : -eps), 0, MidpointRounding.AwayFromZero) * q;
        }

        /// <summary>
        /// Picks the face whose outline serves as the footprint. Candidates are planar faces with a
        /// near-vertical normal whose outer loop joins into one curve.
        /// </summary>
        private static BrepFace SelectPreferredFootprintFace(Brep brep)
        {
            if (brep == null || brep.Faces == null || brep.Faces.Count == 0)
                return null;

            var candidates = new List<(BrepFace Face, double Area, double CenterZ)>();
            foreach (var f in brep.Faces)
            {
                if (f == null) continue;
                if (!f.TryGetPlane(out Plane plane, RhinoMath.ZeroTolerance)) continue;
                // |normal.Z| ≥ 0.999 allows a tilt of up to about 2.56°. Both upward and downward
                // faces qualify.
                if (Math.Abs(plane.Normal.Z) < 0.999) continue;

                var seg = new List<Curve>();
                foreach (var loop in f.Loops.Where(l => l.LoopType == BrepLoopType.Outer))
                {
                    var arr = loop.To3dCurve()?.DuplicateSegments();
                    if (arr != null)
                        seg.AddRange(arr.Where(c => c != null));
                }
                // Each outer loop is split into segments and rejoined. A face whose segments do
                // not join is left out of the candidates.
                var boundary = Curve.JoinCurves(seg, RhinoMath.ZeroTolerance).FirstOrDefault();
                if (boundary == null) continue;

                var amp = AreaMassProperties.Compute(boundary);
                double area = amp == null ? 0.0 : Math.Abs(amp.Area);
                double z = f.GetBoundingBox(true).Center.Z;
                candidates.Add((f, area, z));
            }

            if (candidates.Count > 0)
            {
                // Take the lowest horizontal face unless the highest one has a smaller area.
                var lowest = candidates.OrderBy(x => x.CenterZ).First();
                var highest = candidates.OrderByDescending(x => x.CenterZ).First();
                // The face with the lowest centre is used unless the highest face encloses less
                // area. For example, bottom 100 and top 80 picks the top; bottom 100 and top 100
                // picks the bottom.
                if (highest.Area < lowest.Area)
                    return highest.Face;
                return lowest.Face;
            }

            // When no face qualifies as horizontal, the face with the lowest bounding-box centre
            // is returned, whatever its orientation.
            return brep.Faces.OrderBy(srf => srf.GetBoundingBox(true).Center.Z).FirstOrDefault();
        }

        /// <summary>
        /// Lists the outer-loop areas of the horizontal faces in ascending order, using the same
        /// filter as face selection. Only the verbose face-selection trace uses it.
        /// </summary>
        private static List<double> GetHorizontalFaceAreas(Brep brep)
        {
            var areas = new List<double>();
            if (brep == null || brep.Faces == null)
                return areas;

            foreach (var f in brep.Faces)
            {
                if (f == null) continue;
                if (!f.TryGetPlane(out Plane plane, RhinoMath.ZeroTolerance)) continue;
                if (Math.Abs(plane.Normal.Z) < 0.999) continue;

                var seg = new List<Curve>();
                foreach (var loop in f.Loops.Where(l => l.LoopType == BrepLoopType.Outer))
                {
                    var arr = loop.To3dCurve()?.DuplicateSegments();
                    if (arr != null)
                        seg.AddRange(arr.Where(c => c != null));
                }

                var boundary = Curve.JoinCurves(seg, RhinoMath.ZeroTolerance).FirstOrDefault();
                if (boundary == null) continue;

                var amp = AreaMassProperties.Compute(boundary);
                if (amp != null)
                    areas.Add(Math.Abs(amp.Area));
            }

            areas.Sort();
            return areas;
        }

        /// <summary>
        /// Finds the bottom outline of one solid and prepares it for placement. Returns false, with
        /// a counted reason, when no outline can be found; otherwise it returns the result of
        /// emission.
        /// </summary>
        private bool ProcessOrderedInput(FacadeZone context, int orderedIndex, int inputIndex, Brep brep, double tolerance, FacadeBlockEmissionService emitter, List<string> failureSamples, HashSet<string> seenShapeKeys, HashSet<string> seenSignatures, ref bool hasPrevPlacementAngle, ref double prevPlacementAngleDeg, bool verbose, Action<string> trace, RunStats stats, List<FloorplateFingerprintRecord> fingerprintRecords, List<FloorplateNormalizeDecisionRecord> normalizeDecisionRecords)
        {
            if (brep == null)
            {
                stats.NullBrepCount++;
                // At most 20 failure samples are kept per run, which bounds the size of the trace
                // message.
                if (failureSamples.Count < 20)
                    failureSamples.Add(string.Format("input[{0}] brep was null", inputIndex));
                return false;
            }

            // The lowest Z sets both the section height and the construction plane.
            var outerZ = brep.GetBoundingBox(true).Min.Z;
            var bbox = brep.GetBoundingBox(true);

            Curve joined = null;
            bool importedCanonical = false;
            string importedFingerprint = null;
            // A contour supplied by the zone for this input index is used first.
            var importedCurve = context?.GetImportedCanonicalBottomContour(inputIndex);
            if (importedCurve == null)
                importedCurve = TryBuildClosedContourAtZ(brep, outerZ, tolerance);
            if (importedCurve != null)
            {
                joined = importedCurve;
                importedCanonical = true;
                // The fingerprint of the imported or section curve is kept for the map trace.
                importedFingerprint = BuildFloorplateFingerprint(
                    joined,
                    Math.Abs(AreaMassProperties.Compute(joined)?.Area ?? 0.0),
                    joined.GetLength(),
                    tolerance);
            }
            else
            {
                var sw = Stopwatch.StartNew();
                // Face selection is timed into FaceSelectMs.
                var chosenBrepFace = SelectPreferredFootprintFace(brep);
                sw.Stop();
                stats.FaceSelectMs += sw.ElapsedMilliseconds;
                if (chosenBrepFace == null)
                {
                    stats.NoFaceCount++;
                    if (failureSamples.Count < 20)
                        failureSamples.Add(string.Format("input[{0}] no valid lowest face", inputIndex));
                    return false;
                }

                // All outer-loop segments of the chosen face are rejoined with the working
                // tolerance.
                var brepBottomBoundary = chosenBrepFace.Loops
                    .Where(loop => loop.LoopType == BrepLoopType.Outer)
                    .SelectMany(loop => loop.To3dCurve().DuplicateSegments())
                    .ToList();

                if (brepBottomBoundary.Count == 0)
                {
                    stats.NoOuterLoopsCount++;
                    if (failureSamples.Count < 20)
                        failureSamples.Add(string.Format("input[{0}] no outer loop curves", inputIndex));
                    return false;
                }

                var joinSw = Stopwatch.StartNew();
                // Only the first joined curve is kept when the segments join into several.
                joined = Curve.JoinCurves(brepBottomBoundary, tolerance).FirstOrDefault();
                joinSw.Stop();
                stats.JoinMs += joinSw.ElapsedMilliseconds;
                if (joined == null)
                {
                    stats.JoinFailCount++;
                    if (failureSamples.Count < 20)
                        failureSamples.Add(string.Format("input[{0}] join curves failed", inputIndex));
                    return false;
                }
            }

            // This fingerprint and postProjectFp bracket the projection, so the map trace shows
            // whether flattening changed the outline.
            string preProjectFp = BuildFloorplateFingerprint(
                joined,
                Math.Abs(AreaMassProperties.Compute(joined)?.Area ?? 0.0),
                joined.GetLength(),
                tolerance);
            // Face areas are computed only for the verbose trace, so this extra work is skipped in
            // normal runs.
            if (verbose)
            {
                var boundaryAmp = AreaMassProperties.Compute(joined);
                double chosenAreaDebug = boundaryAmp == null ? 0.0 : Math.Abs(boundaryAmp.Area);
                var horizontalFaceAreasDebug = GetHorizontalFaceAreas(brep);
                string faceAreaDump = string.Join(";", horizontalFaceAreasDebug.Select(a => a.ToString("F3", CultureInfo.InvariantCulture)));
                trace(string.Format(
                    "[GarriZo][Facade][FloorPlateOp] faceSelect input={0} minZ={1:F3} maxZ={2:F3} chosenArea={3:F3} horizontalFaceAreas={4}",
                    inputIndex,
                    bbox.Min.Z,
                    bbox.Max.Z,
                    chosenAreaDebug,
                    faceAreaDump));
            }

            // A world-XY-aligned plane at the solid's lowest Z. The outline lies on it, and it is
            // stored in BottomPlanes.
            var constructionPlane = new Plane(new Point3d(0, 0, outerZ), Vector3d.ZAxis);
            // Imported and section curves already lie at the bottom height and are left as they
            // are.
            if (!importedCanonical)
                joined = Curve.ProjectToPlane(joined, constructionPlane);
            string postProjectFp = BuildFloorplateFingerprint(
                joined,
                Math.Abs(AreaMassProperties.Compute(joined)?.Area ?? 0.0),
                joined.GetLength(),
                tolerance);
            // Written for every input, not only in verbose mode; the writer returns unless a
            // report path is set.
            WriteFloorplateMapTrace(orderedIndex, inputIndex, importedCanonical, importedFingerprint, preProjectFp, postProjectFp);
            if (verbose)
                trace(string.Format(
                    "[GarriZo][Facade][FloorPlateMap] ordered={0} input={1} imported={2} importedFp={3} preProjectFp={4} postProjectFp={5}",
                    orderedIndex,
                    inputIndex,
                    importedCanonical ? 1 : 0,
                    importedFingerprint ?? "none",
                    preProjectFp,
                    postProjectFp));
            if (!importedCanonical)
            {
                var simplifySw = Stopwatch.StartNew();
                // If simplification returns null, that is counted but not treated as a failure;
                // the unsimplified curve goes on.
                var simplified = joined.Simplify(
                    CurveSimplifyOptions.All,
                    tolerance,
                    tolerance);
                simplifySw.Stop();
                stats.SimplifyMs += simplifySw.ElapsedMilliseconds;
                if (simplified == null)
                {
                    stats.SimplifyFailCount++;
                    if (verbose)
                        trace(string.Format("[GarriZo][Facade][FloorPlateOp] input[{0}] simplify returned null, using unsimplified curve", inputIndex));
                }
                else
                {
                    joined = simplified;
                }

                var normalizeSw = Stopwatch.StartNew();
                // A miss keeps the simplified curve and still proceeds to placement; only the
                // decision record differs.
                if (TryNormalizeBottomEdge(joined, constructionPlane, tolerance, out var normalizedJoined, out var normalizeReason))
                {
                    joined = normalizedJoined;
                    stats.NormalizeHitCount++;
                    normalizeDecisionRecords?.Add(new FloorplateNormalizeDecisionRecord
                    {
                        OrderedIndex = orderedIndex,
                        InputIndex = inputIndex,
                        Accepted = true,
                        Reason = normalizeReason
                    });
                    if (verbose)
                        trace(string.Format("[GarriZo][Facade][FloorPlateOp] input[{0}] normalize hit: {1}, curve={2}", inputIndex, normalizeReason, PlateCurveSignatureHelpers.DescribeCurve(joined)));
                }
                else
                {
                    stats.NormalizeMissCount++;
                    normalizeDecisionRecords?.Add(new FloorplateNormalizeDecisionRecord
                    {
                        OrderedIndex = orderedIndex,
                        InputIndex = inputIndex,
                        Accepted = false,
                        Reason = normalizeReason
                    });
                    if (verbose)
                        trace(string.Format("[GarriZo][Facade][FloorPlateOp] input[{0}] normalize miss: {1}, curve={2}", inputIndex, normalizeReason, PlateCurveSignatureHelpers.DescribeCurve(joined)));
                }
                normalizeSw.Stop();
                stats.NormalizeMs += normalizeSw.ElapsedMilliseconds;
            }
            else
            {
                // Imported and section outlines are recorded as accepted with a fixed reason so
                // that every placed input has a decision line.
                normalizeDecisionRecords?.Add(new FloorplateNormalizeDecisionRecord
                {
                    OrderedIndex = orderedIndex,
                    InputIndex = inputIndex,
                    Accepted = true,
                    Reason = "imported_canonical_preserved"
                });
            }

            // The construction plane is passed on as the plane recorded for this edge.
            return ExecutePlacementAndEmission(context, orderedIndex, inputIndex, joined, constructionPlane, tolerance, emitter, failureSamples, seenShapeKeys, seenSignatures, ref hasPrevPlacementAngle, ref prevPlacementAngleDeg, trace, stats, fingerprintRecords);
        }

        /// <summary>
        /// Writes one line comparing the raw and aligned placement planes, the reference axis, the
        /// tangent angles and the emission outcome for one input.
        /// </summary>
        private static void WriteFloorplatePlacementDiagnostics(
            FacadeZone context,
            int orderedIndex,
            int inputIndex,
            string shapeKey,
            string signature,
            Plane rawBasePlane,
            Plane finalBasePlane,
            Vector3d managedPreferredXAxis,
            double placementAngleDeg,
            double tangentAngleDeg,
            double tangentDot,
            double deltaFromPrevDeg,
            bool emitted,
            bool isNew,
            int uniqueIndex,
            int instanceCountBeforeEmit,
            int instanceCountAfterEmit,
            Transform? emittedTransform)
        {
            // Only X and Y are printed because the axes compared here are horizontal.
            string V2(Vector3d v) =>
                v.X.ToString("F6", CultureInfo.InvariantCulture) + "," + v.Y.ToString("F6", CultureInfo.InvariantCulture);
            string P3(Point3d p) =>
                p.X.ToString("F3", CultureInfo.InvariantCulture) + "," +
                p.Y.ToString("F3", CultureInfo.InvariantCulture) + "," +
                p.Z.ToString("F3", CultureInfo.InvariantCulture);
            // Prints the top three rows of the transform, rotation at six decimals and translation
            // at three; the projective row is left out.
            string Tf(Transform t) =>
                t.M00.ToString("F6", CultureInfo.InvariantCulture) + "," +
                t.M01.ToString("F6", CultureInfo.InvariantCulture) + "," +
                t.M02.ToString("F6", CultureInfo.InvariantCulture) + "," +
                t.M03.ToString("F3", CultureInfo.InvariantCulture) + ";" +
                t.M10.ToString("F6", CultureInfo.InvariantCulture) + "," +
                t.M11.ToString("F6", CultureInfo.InvariantCulture) + "," +
                t.M12.ToString("F6", CultureInfo.InvariantCulture) + "," +
                t.M13.ToString("F3", CultureInfo.InvariantCulture) + ";" +
                t.M20.ToString("F6", CultureInfo.InvariantCulture) + "," +
                t.M21.ToString("F6", CultureInfo.InvariantCulture) + "," +
                t.M22.ToString("F6", CultureInfo.InvariantCulture) + "," +
                t.M23.ToString("F3", CultureInfo.InvariantCulture);

            try
            {
                var dir = ResolveDiagnosticsDirectory();
                if (string.IsNullOrWhiteSpace(dir))
                    return;
                var path = Path.Combine(dir, "facade-floorplate-placement-diagnostics.log");
                string zone = context?.Name ?? "unknown";
                string building = context?.Building?.Name ?? "unknown";
                // A 12-character hash of the signature keeps the line short while still matching
                // plates that share a definition.
                string sigHash = FacadeOperation.ComputeDiagnosticHash(signature ?? string.Empty, 12);
                string xformStr = emittedTransform.HasValue ? Tf(emittedTransform.Value) : "none";

                ReleaseLog.AppendAllText(path,
                    DateTimeOffset.Now.ToString("O") + " [GarriZo][Facade][FloorplatePlaceDiag]" +
                    " building=" + building + " zone=" + zone +
                    " ordered=" + orderedIndex.ToString(CultureInfo.InvariantCulture) +
                    " input=" + inputIndex.ToString(CultureInfo.InvariantCulture) +
                    " shape=" + (shapeKey ?? string.Empty) +
                    " sigHash=" + sigHash +
                    " rawOrigin=" + P3(rawBasePlane.Origin) +
                    " rawX=" + V2(rawBasePlane.XAxis) +
                    " rawY=" + V2(rawBasePlane.YAxis) +
                    " finalOrigin=" + P3(finalBasePlane.Origin) +
                    " finalX=" + V2(finalBasePlane.XAxis) +
                    " finalY=" + V2(finalBasePlane.YAxis) +
                    " managedX=" + V2(managedPreferredXAxis) +
                    " placementDeg=" + placementAngleDeg.ToString("F3", CultureInfo.InvariantCulture) +
                    " tangentDeg=" + tangentAngleDeg.ToString("F3", CultureInfo.InvariantCulture) +
                    " tangentDot=" + tangentDot.ToString("F6", CultureInfo.InvariantCulture) +
                    " deltaPrevDeg=" + deltaFromPrevDeg.ToString("F3", CultureInfo.InvariantCulture) +
                    " emitted=" + (emitted ? 1 : 0).ToString(CultureInfo.InvariantCulture) +
                    " isNew=" + (isNew ? 1 : 0).ToString(CultureInfo.InvariantCulture) +
                    " uniqueIndex=" + uniqueIndex.ToString(CultureInfo.InvariantCulture) +
                    " instBefore=" + instanceCountBeforeEmit.ToString(CultureInfo.InvariantCulture) +
                    " instAfter=" + instanceCountAfterEmit.ToString(CultureInfo.InvariantCulture) +
                    " instXform=" + xformStr +
                    Environment.NewLine);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Takes the X axis of the managed export link's source base plane and flattens it to a
        /// horizontal unit vector. Returns Vector3d.Unset when there is no such plane or the
        /// flattened axis has zero length.
        /// </summary>
        private static Vector3d ResolveManagedPreferredXAxis(FacadeZone context)
        {
            FacadeManagedExportLinkData linkData = context?.ManagedExportLink;
            if (linkData == null || !linkData.HasSourceBasePlane || !linkData.SourceBasePlane.IsValid)
                return Vector3d.Unset;

            Vector3d axis = linkData.SourceBasePlane.XAxis;
            axis.Z = 0.0;
            if (!axis.IsValid || !axis.Unitize())
                return Vector3d.Unset;

            return axis;
        }

        /// <summary>
        /// Rotates a plane about Z by a multiple of 90° so that its X axis is the one of ±X, ±Y
        /// lying closest to the reference. Example: X (1,0), Y (0,1) and reference (0.1,0.99) give
        /// dot products 0.1, −0.1, 0.99 and −0.99. +Y wins, so the new X is (0,1) and the new Y = Z
        /// × X = (−1,0).
        /// </summary>
        private static Plane AlignPlaneXAxisToReference(Plane source, Vector3d referenceXAxis)
        {
            if (!source.IsValid)
                return Plane.Unset;

            Vector3d reference = referenceXAxis;
            reference.Z = 0.0;
            // When the reference or the plane's X cannot be flattened, the plane is returned
            // unchanged.
            if (!reference.IsValid || !reference.Unitize())
                return source;

            Vector3d sourceX = source.XAxis;
            sourceX.Z = 0.0;
            if (!sourceX.IsValid || !sourceX.Unitize())
                return source;

            Vector3d sourceY = source.YAxis;
            sourceY.Z = 0.0;
            // A vertical Y axis is replaced by Z × X so that all four candidates are horizontal.
            if (!sourceY.IsValid || !sourceY.Unitize())
                sourceY = Vector3d.CrossProduct(Vector3d.ZAxis, sourceX);

            Vector3d[] candidates =
            {
                sourceX,
                -sourceX,
                sourceY,
                -sourceY
            };

            Vector3d desiredX = candidates[0];
            double bestDot = double.MinValue;
            foreach (Vector3d candidate in candidates)
            {
                Vector3d unitized = candidate;
                if (!unitized.IsValid || !unitized.Unitize())
                    continue;

                double dot = Vector3d.Multiply(unitized, reference);
                if (dot > bestDot)
                {
                    bestDot = dot;
                    desiredX = unitized;
                }
            }

            // Building Y from Z × X keeps the result right-handed with its normal pointing up,
            // whatever the source normal was.
            Vector3d desiredY = Vector3d.CrossProduct(Vector3d.ZAxis, desiredX);
            if (!desiredY.IsValid || !desiredY.Unitize())
                return source;

            return new Plane(source.Origin, desiredX, desiredY);
        }

        /// <summary>
        /// Sections the solid with a horizontal plane at height z and returns the closed section
        /// curve that encloses the largest area, or null. Any exception also gives null.
        /// </summary>
        private static Curve TryBuildClosedContourAtZ(Brep brep, double z, double tolerance)
        {
            try
            {
                if (brep == null || !brep.IsValid)
                    return null;

                var plane = new Plane(new Point3d(0.0, 0.0, z), Vector3d.ZAxis);
                var contours = Brep.CreateContourCurves(brep, plane);
                if (contours == null || contours.Length == 0)
                    return null;

                Curve best = null;
                double bestArea = double.MinValue;
                for (int i = 0; i < contours.Length; i++)
                {
                    var c = contours[i];
                    if (c == null || !c.IsValid) continue;
                    var cc = c.DuplicateCurve();
                    // Simplification falls back to the unsimplified copy if it returns null; short
                    // segments are then removed.
                    cc = cc.Simplify(
                        CurveSimplifyOptions.All,
                        tolerance,
                        tolerance) ?? cc;
                    cc.RemoveShortSegments(Math.Max(tolerance, RhinoMath.ZeroTolerance));
                    if (!cc.IsClosed)
                    {
                        // An open section is run through JoinCurves on its own; it is dropped if
                        // no closed valid result comes back.
                        var joined = Curve.JoinCurves(new[] { cc }, tolerance);
                        cc = joined?.FirstOrDefault(x => x != null && x.IsValid && x.IsClosed);
                    }
                    if (cc == null || !cc.IsValid || !cc.IsClosed)
                        continue;

                    var area = AreaMassProperties.Compute(cc);
                    double a = area == null ? 0.0 : Math.Abs(area.Area);
                    // bestArea starts at double.MinValue, so a closed curve with zero or
                    // uncomputed area can still be chosen when it is the only one.
                    if (a > bestArea)
                    {
                        best = cc;
                        bestArea = a;
                    }
                }
                return best;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Builds a rotation-tolerant text fingerprint of an outline. With tolerance 0.05: qLen =
        /// 0.5 and qArea = max(0.25 × 10, 1e-6) = 2.5. It quantizes perimeter, area, the shorter
        /// and longer bounding-box spans, the segment lengths and the turning angles between
        /// segments.
        /// </summary>
        private static string BuildFloorplateFingerprint(Curve curve, double area, double perimeter, double tolerance)
        {
            if (curve == null || !curve.IsValid)
                return "invalid";
            double qLen = Math.Max(tolerance * 10.0, 1e-6);
            double qArea = Math.Max(qLen * qLen * 10.0, 1e-6);
            string QL(double u) => QuantizeStable(u, qLen).ToString("F3", CultureInfo.InvariantCulture);
            string QA(double z) => QuantizeStable(z, qArea).ToString("F3", CultureInfo.InvariantCulture);

            var bb = curve.GetBoundingBox(true);
            // Sorting the spans into small and large makes a 90° turn of the outline give the same
            // span fields.
            double spanA = bb.IsValid ? Math.Abs(bb.Max.X - bb.Min.X) : 0.0;
            double spanB = bb.IsValid ? Math.Abs(bb.Max.Y - bb.Min.Y) : 0.0;
            double small = Math.Min(spanA, spanB);
            double large = Math.Max(spanA, spanB);

            var segLens = new List<string>();
            var turnDeltas = new List<string>();
            var segs = curve.DuplicateSegments();
            if (segs != null && segs.Length > 0)
            {
                for (int i = 0; i < segs.Length; i++)
                {
                    var s = segs[i];
                    if (s == null || !s.IsValid) continue;
                    segLens.Add(QL(s.GetLength()));
                }

                // The index wraps around, so the turn from the last segment back to the first is
                // included. Angles are quantized to 1° before being formatted.
                for (int i = 0; i < segs.Length; i++)
                {
                    var s0 = segs[i];
                    var s1 = segs[(i + 1) % segs.Length];
                    if (s0 == null || s1 == null || !s0.IsValid || !s1.IsValid) continue;
                    var t0 = s0.TangentAtEnd;
                    var t1 = s1.TangentAtStart;
                    if (!t0.IsValid || !t1.IsValid) continue;
                    t0.Unitize();
                    t1.Unitize();
                    double a = Vector3d.VectorAngle(t0, t1);
                    turnDeltas.Add(QuantizeStable(a, RhinoMath.ToRadians(1.0)).ToString("F6", CultureInfo.InvariantCulture));
                }
            }
            // Both lists are sorted, so the fingerprint does not depend on where the seam lies.
            segLens.Sort(StringComparer.Ordinal);
            turnDeltas.Sort(StringComparer.Ordinal);

            return string.Join("|", new[]
            {
                "per=" + QL(perimeter),
                "area=" + QA(area),
                "spanA=" + QL(small),
                "spanB=" + QL(large),
                "segN=" + segLens.Count.ToString(CultureInfo.InvariantCulture),
                "seg=" + string.Join(",", segLens),
                "turnN=" + turnDeltas.Count.ToString(CultureInfo.InvariantCulture),
                "turn=" + string.Join(",", turnDeltas)
            });
        }

        /// <summary>
        /// Appends one line per input to a map log kept next to the file named by the report-path
        /// environment variable. Nothing is written when that variable is unset.
        /// </summary>
        private static void WriteFloorplateMapTrace(int orderedIndex, int inputIndex, bool imported, string importedFp, string preProjectFp, string postProjectFp)
        {
            try
            {
                string reportPath = Environment.GetEnvironmentVariable("GARRIZO_E2E_REPORT_PATH");
                string dir = string.IsNullOrWhiteSpace(reportPath) ? null : Path.GetDirectoryName(reportPath);
                if (string.IsNullOrWhiteSpace(dir))
                    return;
                string path = Path.Combine(dir, "facade-floorplate-map-trace.log");
                ReleaseLog.AppendAllText(path,
                    DateTimeOffset.Now.ToString("O") +
                    " [GarriZo][Facade][FloorplateMap] ordered=" + orderedIndex.ToString(CultureInfo.InvariantCulture) +
                    " input=" + inputIndex.ToString(CultureInfo.InvariantCulture) +
                    " imported=" + (imported ? 1 : 0).ToString(CultureInfo.InvariantCulture) +
                    " importedFp=" + (importedFp ?? "none") +
                    " preProjectFp=" + (preProjectFp ?? "none") +
                    " postProjectFp=" + (postProjectFp ?? "none") +
                    Environment.NewLine);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Records the outline, builds the placement plane and the dedup signature, and asks the
        /// emission pipeline for an instance. The definition is built by a lambda that extrudes the
        /// outline. Returns true only when an instance was emitted.
        /// </summary>
        private bool ExecutePlacementAndEmission(FacadeZone context, int orderedIndex, int inputIndex, Curve joined, Plane projectionPlane, double tolerance, FacadeBlockEmissionService emitter, List<string> failureSamples, HashSet<string> seenShapeKeys, HashSet<string> seenSignatures, ref bool hasPrevPlacementAngle, ref double prevPlacementAngleDeg, Action<string> trace, RunStats stats, List<FloorplateFingerprintRecord> fingerprintRecords)
        {
            // The outline and plane are recorded before emission, so failed emissions still appear
            // in the bottom-edge lists and in the generation trace.
            _allBottomEdges.Add(joined);
            BottomPlanes.Add(projectionPlane);

            // This raw plane is kept separately so the diagnostics can show it next to the aligned
            // one.
            var rawPlacementPlane = FacadeGeometryContract.BuildDeterministicPlacementPlane(joined);
            Plane basePlane = rawPlacementPlane;
            Vector3d managedPreferredXAxis = ResolveManagedPreferredXAxis(context);
            // Alignment is applied only when the zone has a usable managed reference axis. An
            // invalid aligned plane leaves the raw plane in use.
            if (managedPreferredXAxis.IsValid && !managedPreferredXAxis.IsZero)
            {
                Plane aligned = AlignPlaneXAxisToReference(basePlane, managedPreferredXAxis);
                if (aligned.IsValid)
                    basePlane = aligned;
            }

            // Diagnose placement plane vs actual bottom-edge tangent.
            var curveTangent = joined.TangentAtStart;
            curveTangent.Z = 0.0;
            if (!curveTangent.IsValid || !curveTangent.Unitize())
            {
                // fallback to a tangent slightly past the start
                if (joined.LengthParameter(Math.Max(joined.GetLength() * 0.001, RhinoMath.ZeroTolerance), out double midT))
                {
                    curveTangent = joined.TangentAt(midT);
                    curveTangent.Z = 0.0;
                    curveTangent.Unitize();
                }
            }
            var planeXAxis = basePlane.XAxis;
            planeXAxis.Z = 0.0;
            planeXAxis.Unitize();
            // Gives the heading of the plane's X axis in degrees, from −180 to 180. For example, X
            // (0,1) gives 90.
            double placementAngleDeg = Math.Atan2(planeXAxis.Y, planeXAxis.X) * 180.0 / Math.PI;
            double tangentAngleDeg = curveTangent.IsValid && !curveTangent.IsZero
                ? Math.Atan2(curveTangent.Y, curveTangent.X) * 180.0 / Math.PI
                : double.NaN;
            double tangentDot = curveTangent.IsValid && !curveTangent.IsZero
                ? Vector3d.Multiply(planeXAxis, curveTangent)
                : double.NaN;
            // The difference from the previous plate in sorted order is normalized by the helper
            // and logged.
            double deltaFromPrevDeg = hasPrevPlacementAngle
                ? (PlateCurveSignatureHelpers.NormalizeSignedDegrees(placementAngleDeg - prevPlacementAngleDeg))
                : double.NaN;
            hasPrevPlacementAngle = true;
            prevPlacementAngleDeg = placementAngleDeg;

            var signatureSw = Stopwatch.StartNew();
            var areaMass = AreaMassProperties.Compute(joined);
            double plateArea = areaMass == null ? 0.0 : Math.Abs(areaMass.Area);
            double plateLength = joined.GetLength();
            // With tolerance 0.05: qArea = max(25, 1) = 25 and qLen = max(10, 0.5) = 10. An area
            // of 123.4 becomes 125 and a perimeter of 47.3 becomes 50, so small differences share
            // a signature unless the shape key tells them apart.
            double qArea = Math.Max(tolerance * 500.0, 1.0);
            double qLen = Math.Max(tolerance * 200.0, 0.5);
            double qA = QuantizeStable(plateArea, qArea);
            double qP = QuantizeStable(plateLength, qLen);

            // If no rotation-invariant key can be built, "edge:" plus the input index is used.
            // Such a plate then matches no other input in the signature.
            string shapeKey = PlateCurveSignatureHelpers.BuildRotationInvariantPlateSignature(joined, plateArea, tolerance) ?? $"edge:{inputIndex}";
            // Include thickness and the shape key in the dedup key to prevent
            // wrong-block emission after refresh.
            string signature = FacadeSignatureService.BuildKey(
                Name,
                new FacadeSignatureParam("area", qA),
                new FacadeSignatureParam("perim", qP),
                new FacadeSignatureParam("thk", _thickness.Value),
                new FacadeSignatureParam("shape", shapeKey ?? string.Empty)
            );
            signatureSw.Stop();
            stats.SignatureMs += signatureSw.ElapsedMilliseconds;

            // The fingerprint list receives the final outline's fingerprint for every input that
            // reaches this point.
            if (fingerprintRecords != null)
            {
                string fp = BuildFloorplateFingerprint(joined, plateArea, plateLength, tolerance);
                fingerprintRecords.Add(new FloorplateFingerprintRecord
                {
                    OrderedIndex = orderedIndex,
                    InputIndex = inputIndex,
                    Fingerprint = fp
                });
            }

            // Pre-emit root-cause fingerprint logging
            int preExisting = -1;
            var zone = ParentOperation?.ParentZone;
            // Gives −1 when there is no layer helper. The value is only logged.
            int slabLayer = LayerUtils?.GetFacadeLayerIndex(this, "concrete") ?? -1;
            string sigHash = FacadeOperation.ComputeDiagnosticHash(signature, 12);

            FacadeOperation.TraceRootCauseFingerprint(
                RhinoDoc.ActiveDoc,
                zone,
                Name,
                "pre_emit_floor",
                ("input", inputIndex.ToString(CultureInfo.InvariantCulture)),
                ("ordered", orderedIndex.ToString(CultureInfo.InvariantCulture)),
                ("shape_key", shapeKey ?? string.Empty),
                ("sig_hash", sigHash),
                ("pre_existing", preExisting.ToString(CultureInfo.InvariantCulture)),
                ("thickness", _thickness.Value.ToString("F6", CultureInfo.InvariantCulture)),
                ("area", plateArea.ToString("F6", CultureInfo.InvariantCulture)),
                ("perim", joined.GetLength().ToString("F6", CultureInfo.InvariantCulture)),
                ("placement_deg", placementAngleDeg.ToString("F3", CultureInfo.InvariantCulture)),
                ("floor_layer", slabLayer.ToString(CultureInfo.InvariantCulture)));

            // The seen sets only collect keys for the run summaries; they are never used to skip
            // an input.
            seenShapeKeys.Add(shapeKey);
            seenSignatures.Add(signature);

            trace(string.Format(
                "[GarriZo][Facade][FloorPlateOp] place input={0} ordered={1} ",
                inputIndex,
                orderedIndex) +
                "planeOrigin=(" +
                basePlane.OriginX.ToString("F2", CultureInfo.InvariantCulture) +
                "," +
                basePlane.OriginY.ToString("F2", CultureInfo.InvariantCulture) +
                "," +
                basePlane.OriginZ.ToString("F2", CultureInfo.InvariantCulture) +
                ") xAxis=(" +
                planeXAxis.X.ToString("F4", CultureInfo.InvariantCulture) +
                "," +
                planeXAxis.Y.ToString("F4", CultureInfo.InvariantCulture) +
                ") placementDeg=" +
                placementAngleDeg.ToString("F3", CultureInfo.InvariantCulture) +
                " tangentDeg=" +
                tangentAngleDeg.ToString("F3", CultureInfo.InvariantCulture) +
                " dot=" +
                tangentDot.ToString("F6", CultureInfo.InvariantCulture) +
                " deltaPrevDeg=" +
                deltaFromPrevDeg.ToString("F3", CultureInfo.InvariantCulture));

            var emitSw = Stopwatch.StartNew();
            // The count before emission marks where instances added by this call begin.
            int instanceCountBeforeEmit = FacadeBlockInstances.Count;
            var emit = FacadeEmissionPipeline.EmitRawDefinitionInstance(
                emitter,
                signature,
                basePlane,
                () =>
                {
                    var defSw = Stopwatch.StartNew();
                    // The extrusion vector is straight up by the thickness. The emission pipeline
                    // receives the lambda rather than finished geometry.
                    var vecZ = Vector3d.ZAxis * _thickness.Value;

                    // A failed extrusion returns null as the payload, counts the failure and keeps
                    // a sample. It does not throw.
                    if (!FacadeGeometryContract.TryCreateCappedExtrusionBrepLocal(joined, vecZ, basePlane, tolerance, out var extBrep, out var extErr))
                    {
                        defSw.Stop();
                        stats.ExtrusionMs += defSw.ElapsedMilliseconds;
                        stats.ExtrusionFailCount++;
                        if (failureSamples.Count < 20)
                            failureSamples.Add(string.Format("input[{0}] capped extrusion failed ({1})", inputIndex, extErr ?? "unknown"));
                        return null;
                    }

                    defSw.Stop();
                    stats.ExtrusionMs += defSw.ElapsedMilliseconds;
                    // The payload carries the extruded solid in the local frame of basePlane,
                    // tagged for concrete display.
                    return new FacadeDefinitionPayload
                    {
                        LocalCanonicalBreps = new List<Brep> { extBrep },
                        DisplayTags = new List<string> { "concrete" }
                    };
                },
                $"floorplate_{inputIndex}",
                true
            );
            emitSw.Stop();
            stats.EmitMs += emitSw.ElapsedMilliseconds;

            int instanceCountAfterEmit = FacadeBlockInstances.Count;
            Transform? emittedTransform = null;
            // Looks only at instances appended by this call and takes the first one using the
            // emitted definition, so the diagnostics show the transform actually placed.
            if (emit.Emitted && emit.UniqueIndex >= 0)
            {
                for (int ii = instanceCountBeforeEmit; ii < instanceCountAfterEmit; ii++)
                {
                    var inst = FacadeBlockInstances[ii];
                    if (inst != null && inst.DefinitionIndex == emit.UniqueIndex)
                    {
                        emittedTransform = inst.Transform;
                        break;
                    }
                }
            }

            trace(string.Format(
                "[GarriZo][Facade][FloorPlateOp] emit input={0} emitted={1} isNew={2} uniqueIndex={3}",
                inputIndex,
                emit.Emitted ? 1 : 0,
                emit.IsNew ? 1 : 0,
                emit.UniqueIndex));

            // Log the actual placement plane used for extrusion (post-transform).
            WriteFloorplatePlacementDiagnostics(
                context,
                orderedIndex,
                inputIndex,
                shapeKey,
                signature,
                rawPlacementPlane,
                basePlane,
                managedPreferredXAxis,
                placementAngleDeg,
                tangentAngleDeg,
                tangentDot,
                deltaFromPrevDeg,
                emit.Emitted,
                emit.IsNew,
                emit.UniqueIndex,
                instanceCountBeforeEmit,
                instanceCountAfterEmit,
                emittedTransform);

            // A non-emitted result leaves the outline in the lists but does not count toward
            // createdAny.
            if (!emit.Emitted)
                return false;

            // Only emitted plates reach these counters.
            if (emit.IsNew)
                stats.CacheMisses++;
            else
                stats.CacheHits++;

            return true;
        }

        /// <summary>
        /// Returns the summary of the last Execute and clears it, so a second call gives null until
        /// the next run.
        /// </summary>
        public string ConsumeProfileDetail()
        {
            string value = _lastProfileDetail;
            _lastProfileDetail = null;
            return value;
        }
    }
}
