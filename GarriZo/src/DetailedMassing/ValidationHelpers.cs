/*
 * Checks a rebuilt massing against two rules: every working brep must stay inside the envelope
 * built from the input breps, and at least one floor level must form a single touch-connected set.
 * The envelope check runs a cheap bounding-box test first, then a boolean difference, and tests
 * vertices when the boolean gives no answer. The continuity check groups breps by the Z of their
 * bounding-box bottoms and walks each group breadth-first, using a touch test that combines an
 * inflated bounding-box overlap with a brep intersection. Both checks return MassingRebuildResult
 * and attach the offending breps for highlighting.
 */
using GarriZo.Core.Validation;
using Rhino;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GarriZo.DetailedMassing
{
    public static class ValidationHelpers
    {
        /// <summary>
        /// Three outcomes of the boolean test, so that a boolean that fails can be told apart from
        /// a clean result and sent to the vertex fallback.
        /// </summary>
        private enum OutsideResult
        {
            InsideOrNegligible,
            DefinitelyOutside,
            Inconclusive
        }

        /// <summary>
        /// Stops at the first null or invalid working brep and reports its index. Otherwise every
        /// brep is classified, and if any lies outside, the failure carries the outside breps, the
        /// inside breps and the envelope in separate slots for display.
        /// </summary>
        public static MassingRebuildResult ValidateInsideOriginalEnvelope(Massing model)
        {
            if (model?.InputBreps == null || model.InputBreps.Count == 0)
                return MassingRebuildResult.Fail(RebuildErrorCode.InvalidInput, "Envelope validation failed: input envelope geometry is missing.", "", null, null, null, null, null, null, null);

            if (model?.CurrentBreps == null || model.CurrentBreps.Count == 0)
                return MassingRebuildResult.Fail(RebuildErrorCode.InvalidInput, "Envelope validation failed: working geometry is missing.", "", null, null, null, null, null, null, null);

            // Falls back to 0.01 when no document is active.
            var tolerance = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.01;

            var envelope = BuildEnvelopeBrep(model.InputBreps, tolerance);
            if (envelope == null || !envelope.IsValid)
                return MassingRebuildResult.Fail(RebuildErrorCode.InvalidInput, "Envelope validation failed: could not build a valid envelope from input geometry.", "", null, null, null, null, null, null, null);

            var envelopeBreps = new List<Brep> { envelope };
            var outsideBreps = new List<Brep>();
            var insideBreps = new List<Brep>();

            for (int i = 0; i < model.CurrentBreps.Count; i++)
            {
                var brep = model.CurrentBreps[i];
                if (brep == null)
                    return MassingRebuildResult.Fail(RebuildErrorCode.InvalidInput, string.Format("Envelope validation failed: working geometry item {0} is null.", i), "", null, null, null, null, null, null, null);

                if (!brep.IsValid)
                    return MassingRebuildResult.Fail(RebuildErrorCode.InvalidInput, string.Format("Envelope validation failed: working geometry item {0} is invalid.", i), "", null, null, null, null, null, null, null);

                // A brep whose box already falls outside is classed as outside without any boolean
                // work.
                if (!BBoxCouldFitInside(brep, envelope, tolerance))
                {
                    outsideBreps.Add(brep);
                    continue;
                }

                var outsideResult = TryComputeOutsidePortion(brep, envelope, tolerance);
                // Only an inconclusive boolean falls back to the vertex test, and a brep whose
                // vertices all pass counts as inside.
                if (outsideResult == OutsideResult.DefinitelyOutside)
                    outsideBreps.Add(brep);
                else if (outsideResult == OutsideResult.Inconclusive && !AllSamplePointsInside(brep, envelope, tolerance))
                    outsideBreps.Add(brep);
                else
                    insideBreps.Add(brep);
            }

            if (outsideBreps.Count != 0)
            {
                return MassingRebuildResult.Fail(
                    RebuildErrorCode.EnvelopeViolation,
                    "Envelope validation failed: highlighted geometry extends outside the input envelope.",
                    "",
                    null,
                    null,
                    outsideBreps,
                    null,
                    insideBreps,
                    null,
                    envelopeBreps);
            }

            return new MassingRebuildResult { Ok = true };
        }

        /// <summary>
        /// Groups are tried in the order their first brep appeared, and the first group with one
        /// brep or a connected set passes at once. Disconnected breps gathered from earlier groups
        /// are therefore reported only when no group passes.
        /// </summary>
        public static MassingRebuildResult ValidateHasAtLeastOneContinuousFloor(Massing model)
        {
            var tolerance = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.01;
            // With a tolerance of 0.01 these give zTolerance 1.0 and touchTolerance 0.5; the fixed
            // minimums hold until the tolerance exceeds 0.1 and 0.5 respectively.
            var zTolerance = Math.Max(1.0, tolerance * 10.0);
            var touchTolerance = Math.Max(tolerance, 0.5);

            var disconnectedBreps = new List<Brep>();
            if (model?.CurrentBreps == null)
                return MassingRebuildResult.Fail(RebuildErrorCode.InvalidInput, "Continuity validation failed: working geometry is missing.", "", null, null, null, null, null, null, null);

            var floorGroups = GroupBrepsByFloorZ(model.CurrentBreps, zTolerance);
            // An empty or null-only list gives no groups and fails here. A null CurrentBreps list
            // fails before the grouping loop.
            if (floorGroups.Count == 0)
                return MassingRebuildResult.Fail(RebuildErrorCode.ContinuityViolation, "Continuity validation failed: no floor groups could be formed.", "", null, null, null, null, null, null, null);

            foreach (var group in floorGroups)
            {
                if (group.Count <= 1 || IsFloorGroupConnected(group, touchTolerance))
                    return new MassingRebuildResult { Ok = true };

                disconnectedBreps.AddRange(group);
            }

            return MassingRebuildResult.Fail(
                RebuildErrorCode.ContinuityViolation,
                "Continuity validation failed: no floor contains a single touch-connected set of geometry. The massing appears split into disconnected buildings.",
                "",
                null,
                null,
                disconnectedBreps,
                null,
                null,
                null,
                null);
        }

        /// <summary>
        /// Each brep joins the first group whose level, the bottom Z of that group's first brep,
        /// lies within zTol, and levels never move. With zTol 1.0, bottoms at 0, 0.8 and 1.6 give
        /// the groups {0, 0.8} and {1.6}, so grouping depends on input order. Null breps and
        /// invalid boxes are skipped.
        /// </summary>
        private static List<List<Brep>> GroupBrepsByFloorZ(List<Brep> breps, double zTol)
        {
            var groups = new List<List<Brep>>();
            var groupLevels = new List<double>();

            foreach (var brep in breps)
            {
                if (brep == null)
                    continue;

                var bbox = brep.GetBoundingBox(true);
                if (!bbox.IsValid)
                    continue;

                double z = bbox.Min.Z;
                int groupIndex = -1;
                for (int i = 0; i < groupLevels.Count; i++)
                {
                    if (Math.Abs(groupLevels[i] - z) <= zTol)
                    {
                        groupIndex = i;
                        break;
                    }
                }

                if (groupIndex < 0)
                {
                    groupLevels.Add(z);
                    groups.Add(new List<Brep> { brep });
                }
                else
                {
                    groups[groupIndex].Add(brep);
                }
            }

            return groups;
        }

        /// <summary>
        /// Breadth-first search from the first brep; the group counts as connected when every brep
        /// is reachable through a chain of touching pairs, so A touching B and B touching C
        /// connects A with C. Each dequeued brep is tested against every unvisited one, which means
        /// up to n squared touch tests.
        /// </summary>
        private static bool IsFloorGroupConnected(List<Brep> breps, double touchTol)
        {
            int count = breps.Count;
            if (count <= 1)
                return true;

            var visited = new bool[count];
            var queue = new Queue<int>();
            visited[0] = true;
            queue.Enqueue(0);

            while (queue.Count > 0)
            {
                int current = queue.Dequeue();
                for (int other = 0; other < count; other++)
                {
                    if (!visited[other] && other != current && BrepsTouch(breps[current], breps[other], touchTol))
                    {
                        visited[other] = true;
                        queue.Enqueue(other);
                    }
                }
            }

            for (int i = 0; i < count; i++)
            {
                if (!visited[i])
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Inflating both boxes by tol lets pairs up to twice tol apart through the prefilter. The
        /// answer still rests on Intersection.BrepBrep returning at least one curve or point at
        /// that tolerance; an intersection that fails counts as not touching.
        /// </summary>
        private static bool BrepsTouch(Brep first, Brep second, double tol)
        {
            if (first == null || second == null)
                return false;

            if (!first.IsValid || !second.IsValid)
                return false;

            var firstBox = first.GetBoundingBox(true);
            var secondBox = second.GetBoundingBox(true);
            if (!firstBox.IsValid || !secondBox.IsValid)
                return false;

            firstBox.Inflate(tol);
            secondBox.Inflate(tol);

            var overlap = BoundingBox.Intersection(firstBox, secondBox);
            if (!overlap.IsValid || overlap.Volume == 0.0)
                return false;

            Curve[] intersectionCurves;
            Point3d[] intersectionPoints;
            if (Intersection.BrepBrep(first, second, tol, out intersectionCurves, out intersectionPoints))
            {
                if ((intersectionCurves != null && intersectionCurves.Length != 0) ||
                    (intersectionPoints != null && intersectionPoints.Length != 0))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Works on copies of the valid input breps. A single brep is used as it is. Several breps
        /// are unioned and only the valid piece with the largest volume is kept, so disjoint inputs
        /// reduce to their biggest part. Returns null when nothing is valid or the union yields no
        /// usable piece.
        /// </summary>
        private static Brep BuildEnvelopeBrep(List<Brep> inputBreps, double tol)
        {
            var validBreps = inputBreps
                .Where(b => b != null && b.IsValid)
                .Select(b => b.DuplicateBrep())
                .ToList();

            if (validBreps.Count == 0)
                return null;

            if (validBreps.Count == 1)
                return validBreps[0];

            var union = Brep.CreateBooleanUnion(validBreps, tol);
            if (union != null && union.Length != 0)
            {
                return union
                    .Where(u => u != null && u.IsValid)
                    .OrderByDescending(u => SafeVolume(u, tol))
                    .FirstOrDefault();
            }

            return null;
        }

        /// <summary>
        /// A null brep or a failed mass-property computation counts as zero volume.
        /// </summary>
        private static double SafeVolume(Brep brep, double tol)
        {
            if (brep == null)
                return 0.0;

            return VolumeMassProperties.Compute(brep)?.Volume ?? 0.0;
        }

        /// <summary>
        /// Grows the envelope box by tol on every side: with an envelope spanning X 0 to 10 and tol
        /// 0.01, a brep reaching X 10.005 passes and one reaching 10.02 does not. An invalid box
        /// returns true so that the later tests decide.
        /// </summary>
        private static bool BBoxCouldFitInside(Brep brep, Brep envelope, double tol)
        {
            var brepBox = brep.GetBoundingBox(true);
            var envelopeBox = envelope.GetBoundingBox(true);
            if (!brepBox.IsValid || !envelopeBox.IsValid)
                return true;

            envelopeBox.Min = new Point3d(envelopeBox.Min.X - tol, envelopeBox.Min.Y - tol, envelopeBox.Min.Z - tol);
            envelopeBox.Max = new Point3d(envelopeBox.Max.X + tol, envelopeBox.Max.Y + tol, envelopeBox.Max.Z + tol);

            return envelopeBox.Contains(brepBox);
        }

        /// <summary>
        /// Subtracts the envelope from the brep, and any valid leftover piece over 0.001 in volume
        /// means part of the brep lies outside. A null result or an exception is inconclusive,
        /// while an empty result means nothing lies outside.
        /// </summary>
        private static OutsideResult TryComputeOutsidePortion(Brep brep, Brep envelope, double tol)
        {
            try
            {
                var difference = Brep.CreateBooleanDifference(new[] { brep }, new[] { envelope }, tol);
                if (difference == null)
                    return OutsideResult.Inconclusive;

                foreach (var piece in difference)
                {
                    if (piece != null && piece.IsValid && SafeVolume(piece, tol) > 0.001)
                        return OutsideResult.DefinitelyOutside;
                }

                return OutsideResult.InsideOrNegligible;
            }
            catch
            {
                return OutsideResult.Inconclusive;
            }
        }

        /// <summary>
        /// Tests only the brep's vertices, and points lying on the envelope surface within tol
        /// count as inside; a brep with no vertices passes.
        /// </summary>
        private static bool AllSamplePointsInside(Brep brep, Brep envelope, double tol)
        {
            for (int i = 0; i < brep.Vertices.Count; i++)
            {
                var point = brep.Vertices[i].Location;
                if (!envelope.IsPointInside(point, tol, false))
                    return false;
            }

            return true;
        }
    }
}
