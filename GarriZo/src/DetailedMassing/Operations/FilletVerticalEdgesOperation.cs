/*
 * Rounds the near-vertical edges of every brep in the massing with a constant-radius rolling-ball
 * fillet, using one radius parameter. Apply runs each brep through TryFilletVerticalEdges. That
 * method first fillets all candidate edges in a single call and, if the call returns nothing,
 * fillets them one at a time on a working copy. GetFilletCandidateEdgeIndices decides which edges
 * qualify and is re-run after every single-edge fillet, because the edge indices change. The
 * preview members reuse the same fillet path for each selected index and reduce the result to one
 * brep with NormalizeFilletResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GarriZo.DetailedMassing.Operation_Interfaces;
using GarriZo.Parameter_Interfaces;
using GarriZo.Core.Validation;
using Rhino;
using Rhino.Geometry;

namespace GarriZo.DetailedMassing.Operations
{
    public class FilletVerticalEdgesOperation : MassingOperation, IMassingSelectionDeltaProvider
    {
        /// <summary>
        /// Defaults to 1.0 within a range of 0 to 10000, and every filleted edge uses this one
        /// value.
        /// </summary>
        private DoubleParameter _radius;
        /// <summary>
        /// Any radius below this counts as zero and turns filleting off; the value also serves as
        /// the tolerance when the preview runs with no active document.
        /// </summary>
        private const double PreviewRadiusEpsilon = 1e-6;

        public override string Name => "FilletVerticalEdgesOperation";
        public override string Description => "Fillet vertical mass edges by the specified radius.";

        public FilletVerticalEdgesOperation()
        {
            _radius = new DoubleParameter(
                "Fillet Radius",
                "Fillet Radius",
                "Radius used to fillet all vertical mass edges.",
                this,
                1.0,
                0.0,
                10000.0);
        }

        public override List<IUIParameter> GetParameters()
        {
            return new List<IUIParameter> { _radius };
        }

        public override void Apply(Massing context)
        {
            ResetIssueState();

            // Empty or missing input records a fatal InvalidInput issue and leaves CurrentBreps
            // untouched.
            if (context?.CurrentBreps == null || context.CurrentBreps.Count == 0)
            {
                ReportIssue(
                    RebuildErrorCode.InvalidInput,
                    "Fillet vertical edges: no input geometry.");
                return;
            }

            InputBreps = context.CurrentBreps.Select(b => b.DuplicateBrep()).ToList();
            DebugDisplay.Clear();
            DebugColours.Clear();

            double tol = RhinoDoc.ActiveDoc.ModelAbsoluteTolerance;
            var filleted = new List<Brep>();

            // A brep may come back as several pieces and all of them are kept, so the output list
            // can be longer than the input; a brep that cannot be filleted is carried over as a
            // copy.
            foreach (var brep in context.CurrentBreps)
            {
                var trimmed = TryFilletVerticalEdges(brep, _radius.Value, tol);
                if (trimmed != null && trimmed.Length > 0)
                {
                    filleted.AddRange(trimmed);
                    continue;
                }

                filleted.Add(brep.DuplicateBrep());
            }

            context.CurrentBreps = filleted;
            SetHasIssue(false);
        }

        public override void FromSaveData(Dictionary<string, object> parameters)
        {
            foreach (var p in GetParameters())
            {
                // Values are matched by parameter Name. A JObject is first converted to a
                // dictionary, and values of any other type are ignored.
                if (!parameters.TryGetValue(p.Name, out var pv))
                    continue;

                if (pv is Newtonsoft.Json.Linq.JObject jobj)
                    pv = jobj.ToObject<Dictionary<string, object>>();

                if (pv is Dictionary<string, object> dict)
                    p.LoadData(dict);
            }
        }

        private Brep[] TryFilletVerticalEdges(Brep brep, double radius, double tolerance)
        {
            // Returning null means nothing was filleted, which both callers treat as a signal to
            // keep the original brep.
            if (brep == null || radius < PreviewRadiusEpsilon)
                return null;

            var edgeIndices = GetFilletCandidateEdgeIndices(brep, tolerance);
            if (edgeIndices.Count == 0)
                return null;

            // The same list is passed for both radius arguments, which gives a constant radius
            // along each edge.
            var radii = Enumerable.Repeat(radius, edgeIndices.Count).ToList();

            var fillet = Brep.CreateFilletEdges(
                brep,
                edgeIndices,
                radii,
                radii,
                BlendType.Fillet,
                RailType.RollingBall,
                tolerance);

            if (fillet != null && fillet.Length > 0)
                return fillet;

            // The multi-edge fillet does not always succeed.
            // Fall back to one edge at a time.
            var currentBrep = brep.DuplicateBrep();
            bool wasFillet = false;

            // The caller's brep stays unchanged, because edges are filleted one at a time on a
            // working copy.
            while (true)
            {
                // Indices are recomputed on every pass because each fillet rebuilds the brep's
                // edge list. The new seam edges join tangent faces, so the normal test keeps them
                // out.
                var currentEdgeIndices = GetFilletCandidateEdgeIndices(currentBrep, tolerance);
                if (currentEdgeIndices.Count == 0)
                    break;

                bool appliedAny = false;
                // The first edge that fillets successfully ends the pass, and edges that failed
                // are tried again on the next pass against the changed brep.
                foreach (int edgeIndex in currentEdgeIndices)
                {
                    var result = Brep.CreateFilletEdges(
                        currentBrep,
                        new List<int> { edgeIndex },
                        new List<double> { radius },
                        new List<double> { radius },
                        BlendType.Fillet,
                        RailType.RollingBall,
                        tolerance);

                    if (result == null || result.Length == 0)
                        continue;

                    // When a single-edge fillet returns several breps, the valid one with the
                    // largest bounding-box volume becomes the working brep.
                    var normalized = result
                        .Where(b => b != null && b.IsValid)
                        .OrderByDescending(b => b.GetBoundingBox(true).Volume)
                        .FirstOrDefault();

                    if (normalized == null)
                        continue;

                    currentBrep = normalized;
                    wasFillet = true;
                    appliedAny = true;
                    break;
                }

                // The loop stops when no candidate edge remains or when a whole pass fillets
                // nothing.
                if (!appliedAny)
                    break;
            }

            // Unlike the multi-edge path, this path returns a single brep.
            return wasFillet ? new[] { currentBrep } : null;
        }

        private static List<int> GetFilletCandidateEdgeIndices(Brep brep, double tolerance)
        {
            var edges = new List<int>();
            if (brep == null)
                return edges;

            // An edge qualifies only if it passes every test below, and any failure simply skips
            // it.
            for (int ei = 0; ei < brep.Edges.Count; ei++)
            {
                var edge = brep.Edges[ei];
                if (edge == null || !edge.IsValid)
                    continue;

                var tangent = edge.TangentAt(edge.Domain.Mid);
                if (!tangent.IsValid || !tangent.Unitize())
                    continue;

                double verticalAlignment = Math.Abs(Vector3d.Multiply(tangent, Vector3d.ZAxis));
                // The midpoint tangent must lie within about 5.7 degrees of the Z axis, since
                // acos(0.995) is roughly 5.73 degrees; the absolute value admits edges running
                // either up or down.
                if (verticalAlignment < 0.995)
                    continue;

                int[] adjacentFaces = edge.AdjacentFaces();
                // Naked and non-manifold edges, which have anything other than exactly two faces,
                // are skipped.
                if (adjacentFaces == null || adjacentFaces.Length != 2)
                    continue;

                var faceA = brep.Faces[adjacentFaces[0]];
                var faceB = brep.Faces[adjacentFaces[1]];
                if (faceA == null || faceB == null)
                    continue;

                // Face normals are sampled at each face's closest point to the edge midpoint.
                var probePoint = edge.PointAt(edge.Domain.Mid);

                if (!faceA.ClosestPoint(probePoint, out double ua, out double va))
                    continue;

                if (!faceB.ClosestPoint(probePoint, out double ub, out double vb))
                    continue;

                var normalA = faceA.NormalAt(ua, va);
                var normalB = faceB.NormalAt(ub, vb);
                if (!normalA.IsValid || !normalB.IsValid)
                    continue;

                if (!normalA.Unitize() || !normalB.Unitize())
                    continue;

                // Fillets require a non-collinear surface dihedral; skip nearly parallel faces.
                if (Math.Abs(Vector3d.Multiply(normalA, normalB)) > 0.999)
                    continue;

                // Edges no longer than twice the tolerance are dropped: with a tolerance of 0.001,
                // an edge of 0.002 or shorter is skipped.
                if (edge.GetLength() <= tolerance * 2.0)
                    continue;

                edges.Add(ei);
            }

            return edges;
        }

        /// <summary>
        /// Reduces a fillet result to one brep by choosing the valid candidate with the largest
        /// bounding-box volume and returning a copy, or null when none qualifies. The comparison
        /// uses bounding boxes, not solid volumes.
        /// </summary>
        private static Brep NormalizeFilletResult(Brep[] candidates)
        {
            if (candidates == null || candidates.Length == 0)
                return null;

            Brep best = null;
            double bestVolume = double.NegativeInfinity;

            for (int i = 0; i < candidates.Length; i++)
            {
                var candidate = candidates[i];
                if (candidate == null || !candidate.IsValid)
                    continue;

                // Prefer the largest valid brep when several are returned.
                var bb = candidate.GetBoundingBox(true);
                if (!bb.IsValid)
                    continue;

                double volume = bb.Volume;
                if (volume > bestVolume)
                {
                    bestVolume = volume;
                    best = candidate;
                }
            }

            return best?.DuplicateBrep();
        }

        /// <summary>
        /// Marks the index of every non-null brep once the radius is above the epsilon, without
        /// checking whether any edge actually qualifies.
        /// </summary>
        public HashSet<int> GetSelectedIndicesForPreview(
            Massing context,
            IReadOnlyList<Brep> breps)
        {
            var selected = new HashSet<int>();

            if (_radius == null || _radius.Value <= PreviewRadiusEpsilon)
                return selected;

            if (breps == null || breps.Count == 0)
                return selected;

            for (int i = 0; i < breps.Count; i++)
            {
                if (breps[i] == null)
                    continue;

                selected.Add(i);
            }

            return selected;
        }

        public Dictionary<int, Brep> BuildPreviewPostBreps(
            Massing context,
            IReadOnlyList<Brep> sourceBreps,
            IEnumerable<int> selectedIndices)
        {
            var postBreps = new Dictionary<int, Brep>();

            if (_radius == null || _radius.Value <= PreviewRadiusEpsilon)
                return postBreps;

            if (sourceBreps == null)
                return postBreps;

            // Duplicate indices collapse in the set, and indices outside sourceBreps are skipped
            // below.
            var indicesToProcess = new HashSet<int>(selectedIndices ?? Enumerable.Empty<int>());
            if (indicesToProcess.Count == 0)
                return postBreps;

            // Uses the epsilon as the tolerance when no document is active.
            double tol = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? PreviewRadiusEpsilon;

            foreach (int index in indicesToProcess)
            {
                if (index < 0 || index >= sourceBreps.Count)
                    continue;

                var brep = sourceBreps[index];
                if (brep == null)
                    continue;

                var filletAttempt = NormalizeFilletResult(TryFilletVerticalEdges(brep, _radius.Value, tol));
                // Every processed index gets an entry: the filleted brep, or a copy of the source
                // when filleting fails.
                postBreps[index] = filletAttempt ?? brep.DuplicateBrep();
            }

            return postBreps;
        }
    }
}
