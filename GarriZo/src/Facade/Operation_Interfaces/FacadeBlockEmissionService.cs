/*
 * Emits facade block definitions and their placed instances into the lists held by a
 * FacadeOperation, reusing a definition whenever a signature key already matches one, and supplies
 * the static geometry helpers that produce those keys and placement planes. EmitRaw looks the key
 * up in FacadeBlockDefinitions. On a miss, AddUniqueForNonBase registers the definition and
 * appends a BlockTransforms tuple, then a FacadeBlockDefinition records that tuple's position; on
 * a hit, the placement is appended to the existing tuple's transform list. Each successful emit
 * ends by appending one FacadeBlockInstance and one FacadeInstanceLink that share a new instance
 * index. Curve signatures are built in world XY from quantized length, area and sorted segment
 * lengths, so outlines with the same shape relative to their source planes yield the same key.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace GarriZo.Facade.Operation_Interfaces
{
    /// <summary>
    /// Holds no cache of its own: the definitions, transforms, instances and links all live on the
    /// operation, and the counters below accumulate for the life of this object.
    /// </summary>
    public sealed class FacadeBlockEmissionService
    {
        /// <summary>
        /// Owner of every list this service reads and appends to; it also supplies the name and
        /// layer utilities used for new definitions.
        /// </summary>
        private readonly FacadeOperation _operation;
        /// <summary>
        /// Used only to stamp building and zone ownership tags onto the attributes of new
        /// definitions.
        /// </summary>
        private readonly FacadeZone _context;

        /// <summary>
        /// Incremented once per emit that finds or misses an existing key; a fast-path call that
        /// misses changes neither.
        /// </summary>
        public int CacheHits { get; private set; }
        public int CacheMisses { get; private set; }
        /// <summary>
        /// Counts EmitRaw calls and fast-path hits, but EmitTotalMs is added to only by EmitRaw.
        /// All the Ms values sum Stopwatch.ElapsedMilliseconds, which truncates, so calls under one
        /// millisecond add zero.
        /// </summary>
        public long EmitCallCount { get; private set; }
        public long EmitTotalMs { get; private set; }
        public long AddUniqueMs { get; private set; }
        public long AddExistingMs { get; private set; }
        public long InstanceAppendMs { get; private set; }

        public FacadeBlockEmissionService(FacadeOperation operation, FacadeZone context)
        {
            _operation = operation ?? throw new ArgumentNullException(nameof(operation));
            _context = context ?? throw new ArgumentNullException(nameof(context));
        }

        /// <summary>
        /// Always produces one stream instance; the only decision is whether the key names an
        /// existing definition. Example: with three definitions and a blank key, the call creates
        /// definition 3 keyed "facade:raw:3", appends its BlockTransforms tuple and returns
        /// IsCacheHit=false with the next instance index.
        /// </summary>
        public FacadeBlockEmissionResult EmitRaw(
            Plane placementPlane,
            List<Brep> localCanonicalBreps,
            List<string> displayTags,
            string semanticSourceId,
            string signatureKey,
            bool emitInstance = true)
        {
            var totalSw = Stopwatch.StartNew();
            EmitCallCount++;

            if (displayTags == null)
                displayTags = new List<string>();

            // Null, empty or whitespace keys become null, which never matches, so each such call
            // creates a new definition; other keys are trimmed, so " abc " and "abc" match.
            var requestedKey = string.IsNullOrWhiteSpace(signatureKey) ? null : signatureKey.Trim();

            var index = ResolveDefinitionIndexByKey(requestedKey);
            var isCacheHit = index >= 0;

            // If unique, emit geometry into BakePendingFacade
            int uniqueIndex = index;
            if (!isCacheHit)
            {
                var addUniqueSw = Stopwatch.StartNew();
                // The new index is the list count before the add, so DefinitionIndex equals the
                // definition's position in FacadeBlockDefinitions; AppendExistingTransformIfNeeded
                // relies on that by indexing the list with it.
                uniqueIndex = _operation.FacadeBlockDefinitions.Count;
                var definitionKey = requestedKey ?? ("facade:raw:" + uniqueIndex.ToString(CultureInfo.InvariantCulture));

                // Adds geometry + attributes directly to the definition logic
                AddUniqueForNonBase(uniqueIndex, placementPlane, localCanonicalBreps, displayTags, definitionKey, emitInstance);

                addUniqueSw.Stop();
                AddUniqueMs += addUniqueSw.ElapsedMilliseconds;

                // Create metadata for C# BakePendingFacade mapping
                int legacyBlockTransformIndex = _operation.BlockTransforms.Count - 1;
                // AddUniqueForNonBase has just appended one tuple, so Count - 1 is that tuple, and
                // the check yields null only if BlockTransforms is still empty. Item1 is the
                // definition index, which is -1 when no breps were supplied, and Item7 is the
                // resolved name.
                var bt = legacyBlockTransformIndex >= 0 && legacyBlockTransformIndex < _operation.BlockTransforms.Count
                    ? _operation.BlockTransforms[legacyBlockTransformIndex]
                    : null;

                // The definition gets its own brep duplicates, with nulls dropped, and a copy of
                // the tags, whereas the BlockTransforms tuple holds the lists as they were passed.
                var definition = new FacadeBlockDefinition
                {
                    DefinitionIndex = uniqueIndex,
                    LegacyBlockTransformIndex = legacyBlockTransformIndex,
                    RhinoDefinitionId = bt?.Item1 ?? -1,
                    DefinitionName = bt?.Item7,
                    DefinitionKey = definitionKey,
                    // Keep a stable local canonical copy to avoid dependency on mutable DefinitionObjectQueue lifetime.
                    LocalCanonicalBreps = (localCanonicalBreps ?? new List<Brep>())
                        .Where(b => b != null)
                        .Select(b => b.DuplicateBrep())
                        .ToList(),
                    DisplayTags = new List<string>(displayTags ?? new List<string>())
                };
                // Added only after the tuple exists, so the next call with this key resolves to
                // this definition and appends to this tuple.
                _operation.FacadeBlockDefinitions.Add(definition);
                CacheMisses++;
            }
            else
            {
                // Cache hit: no DefinitionObjectQueue mutation needed
                AppendExistingTransformIfNeeded(uniqueIndex, placementPlane, emitInstance);
                CacheHits++;
            }

            // Runs for hits and misses alike and ignores emitInstance, so a definition created
            // with emitInstance=false still gets a stream instance even though its tuple carries
            // no placement transform.
            var instanceIndex = AppendStreamInstance(uniqueIndex, placementPlane, semanticSourceId);

            totalSw.Stop();
            // Includes the time already added to AddUniqueMs, AddExistingMs and InstanceAppendMs,
            // so those are parts of this total rather than separate from it.
            EmitTotalMs += totalSw.ElapsedMilliseconds;

            // IsCacheHit reflects the lookup made before this call added anything.
            return new FacadeBlockEmissionResult
            {
                DefinitionIndex = uniqueIndex,
                InstanceIndex = instanceIndex,
                IsCacheHit = isCacheHit
            };
        }

        /// <summary>
        /// Fast path for repeated unit emissions that already know their definition key.
        /// Emits only placement transform + stream instance and never reads source/canonical geometry.
        /// Returns IsCacheHit=false when no existing definition with the requested key is available.
        /// </summary>
        public FacadeBlockEmissionResult TryEmitInstanceFromSignature(
            Plane placementPlane,
            string semanticSourceId,
            string signatureKey,
            bool emitInstance = true)
        {
            // On a miss, no counters or lists change, so the caller can fall back to EmitRaw for
            // the same placement without double counting.
            var miss = new FacadeBlockEmissionResult
            {
                DefinitionIndex = -1,
                InstanceIndex = -1,
                IsCacheHit = false
            };

            // Uses the same trimming as EmitRaw, but a blank key is a miss here instead of a new
            // definition.
            var requestedKey = string.IsNullOrWhiteSpace(signatureKey) ? null : signatureKey.Trim();
            if (string.IsNullOrWhiteSpace(requestedKey))
                return miss;

            var uniqueIndex = ResolveDefinitionIndexByKey(requestedKey);
            if (uniqueIndex < 0)
                return miss;

            // Counted as a hit; this path adds nothing to EmitTotalMs.
            EmitCallCount++;
            CacheHits++;

            AppendExistingTransformIfNeeded(uniqueIndex, placementPlane, emitInstance);
            var instanceIndex = AppendStreamInstance(uniqueIndex, placementPlane, semanticSourceId);

            return new FacadeBlockEmissionResult
            {
                DefinitionIndex = uniqueIndex,
                InstanceIndex = instanceIndex,
                IsCacheHit = true
            };
        }

        /// <summary>
        /// Linear scan with an ordinal, case-sensitive comparison. Null entries are skipped and the
        /// first match wins, so duplicate keys resolve to the earliest definition. Returns the
        /// stored DefinitionIndex rather than the loop position.
        /// </summary>
        private int ResolveDefinitionIndexByKey(string requestedKey)
        {
            if (string.IsNullOrWhiteSpace(requestedKey))
                return -1;

            for (var i = 0; i < _operation.FacadeBlockDefinitions.Count; i++)
            {
                var def = _operation.FacadeBlockDefinitions[i];
                if (def != null && string.Equals(def.DefinitionKey, requestedKey, StringComparison.Ordinal))
                    return def.DefinitionIndex;
            }

            return -1;
        }

        /// <summary>
        /// Looks the definition up by position, treating uniqueIndex as the list index. Nothing is
        /// appended when emitInstance is false or the definition has no tuple in range, yet the
        /// elapsed time is still counted.
        /// </summary>
        private void AppendExistingTransformIfNeeded(int uniqueIndex, Plane placementPlane, bool emitInstance)
        {
            var sw = Stopwatch.StartNew();
            var def = uniqueIndex >= 0 && uniqueIndex < _operation.FacadeBlockDefinitions.Count
                ? _operation.FacadeBlockDefinitions[uniqueIndex]
                : null;
            var btIndex = def?.LegacyBlockTransformIndex ?? -1;

            if (emitInstance && btIndex >= 0 && btIndex < _operation.BlockTransforms.Count)
            {
                // Key path: for cache hits, append the placement to the existing transform list
                //           instead of duplicating shared source geometry per hit.
                var original = _operation.BlockTransforms[btIndex];
                // A tuple whose transform list is null gets a new list, which is kept by storing
                // it in the rebuilt tuple.
                var defTransforms = original.Item4 ?? new List<Transform>();
                defTransforms.Add(Transform.PlaneToPlane(Plane.WorldXY, placementPlane));
                // Tuples are immutable, so the slot is replaced with one that carries the same
                // items and the extended transform list.
                _operation.BlockTransforms[btIndex] = Tuple.Create(
                    original.Item1,
                    original.Item2,
                    original.Item3,
                    defTransforms,
                    original.Item5,
                    original.Item6,
                    original.Item7);
            }
            sw.Stop();
            AddExistingMs += sw.ElapsedMilliseconds;
        }

        /// <summary>
        /// The instance index is FacadeBlockInstances.Count before the add, and the link is given
        /// the same instance and definition index; a null semantic source id is stored as an empty
        /// string. Example: with 10 instances already present, this returns 10.
        /// </summary>
        private int AppendStreamInstance(int definitionIndex, Plane placementPlane, string semanticSourceId)
        {
            var sw = Stopwatch.StartNew();
            var instanceIndex = _operation.FacadeBlockInstances.Count;
            // Maps world XY onto the placement plane, the same transform recorded in
            // BlockTransforms for a placement.
            var transform = Transform.PlaneToPlane(Plane.WorldXY, placementPlane);

            _operation.FacadeBlockInstances.Add(new FacadeBlockInstance
            {
                InstanceIndex = instanceIndex,
                DefinitionIndex = definitionIndex,
                Transform = transform
            });

            _operation.FacadeInstanceLinks.Add(new FacadeInstanceLink
            {
                InstanceIndex = instanceIndex,
                DefinitionIndex = definitionIndex,
                SemanticSourceId = semanticSourceId ?? string.Empty
            });

            sw.Stop();
            InstanceAppendMs += sw.ElapsedMilliseconds;
            return instanceIndex;
        }

        /// <summary>
        /// Picks the longest linear segment and returns its tangent at the midpoint, setting
        /// axisPoint to that midpoint; lengths equal within SqrtEpsilon go to
        /// IsPreferredAxisCandidate. Example: for a 4 by 2 rectangle from (0,0) to (4,2), both
        /// 4-long edges tie with canonical tangent (1,0,0) and midpoint X of 2, so the lower Y wins
        /// and axisPoint becomes (2,0). With no linear segment it falls back to the start tangent
        /// and start point; a null curve gives the X axis at the origin.
        /// </summary>
        private static Vector3d GetStableCurveAxis(Curve curve, out Point3d axisPoint)
        {
            axisPoint = curve?.PointAtStart ?? Point3d.Origin;
            if (curve == null)
                return Vector3d.XAxis;

            Curve[] segments = curve.DuplicateSegments();
            if (segments == null || segments.Length == 0)
                return curve.TangentAtStart;

            Curve dominantSegment = null;
            double bestLength = 0.0;
            var bestTangent = Vector3d.Unset;
            var bestMidpoint = Point3d.Unset;
            const double epsilon = RhinoMath.SqrtEpsilon;

            for (int i = 0; i < segments.Length; i++)
            {
                var segment = segments[i];
                // Arcs and other non-linear segments never become the axis.
                if (segment == null || !segment.IsValid || !segment.IsLinear(RhinoMath.SqrtEpsilon))
                    continue;

                var segmentLength = segment.GetLength();
                // Only a segment longer by more than epsilon replaces the current best; a
                // near-equal one goes to the tie-break below.
                if (segmentLength > bestLength + epsilon)
                {
                    bestLength = segmentLength;
                    dominantSegment = segment;
                    bestTangent = GetCanonicalAxisTangent(segment);
                    bestMidpoint = GetSegmentMidpoint(segment);
                    continue;
                }

                // Shorter segments, and a near-zero segment seen before any best exists, are
                // ignored.
                if (dominantSegment == null || Math.Abs(segmentLength - bestLength) > epsilon)
                    continue;

                var candidateTangent = GetCanonicalAxisTangent(segment);
                var candidateMidpoint = GetSegmentMidpoint(segment);
                if (IsPreferredAxisCandidate(candidateTangent, candidateMidpoint, bestTangent, bestMidpoint, epsilon))
                {
                    dominantSegment = segment;
                    bestTangent = candidateTangent;
                    bestMidpoint = candidateMidpoint;
                }
            }

            if (dominantSegment == null)
                return curve.TangentAtStart;

            var domain = dominantSegment.Domain;
            var midpointParameter = domain.ParameterAt(0.5);
            axisPoint = dominantSegment.PointAt(midpointParameter);
            // The returned tangent is the raw one, not the canonical form used for comparison, so
            // its sign still follows the curve direction; BuildDeterministicPlacementPlane settles
            // the sign afterwards.
            return dominantSegment.TangentAt(midpointParameter);
        }

        /// <summary>
        /// Projects the mid-parameter tangent into XY, unitizes it, and flips it so X is positive,
        /// or Y when X is near zero, making opposite directions compare equal. A vertical segment
        /// projects to zero, fails Unitize and yields the X axis.
        /// </summary>
        private static Vector3d GetCanonicalAxisTangent(Curve segment)
        {
            if (segment == null || !segment.IsValid)
                return Vector3d.XAxis;

            var t = segment.Domain.ParameterAt(0.5);
            var tangent = segment.TangentAt(t);
            tangent.Z = 0.0;
            if (!tangent.IsValid || !tangent.Unitize())
                return Vector3d.XAxis;

            if (tangent.X < 0.0 || (Math.Abs(tangent.X) <= RhinoMath.SqrtEpsilon && tangent.Y < 0.0))
                tangent.Reverse();

            return tangent;
        }

        private static Point3d GetSegmentMidpoint(Curve segment)
        {
            if (segment == null || !segment.IsValid)
                return Point3d.Origin;

            var t = segment.Domain.ParameterAt(0.5);
            return segment.PointAt(t);
        }

        /// <summary>
        /// Lexicographic order: larger tangent X, then larger tangent Y, then smaller midpoint X, Y
        /// and Z, each compared with epsilon. When all are equal it returns false, so the earlier
        /// segment keeps its place.
        /// </summary>
        private static bool IsPreferredAxisCandidate(
            Vector3d candidateTangent,
            Point3d candidateMidpoint,
            Vector3d currentTangent,
            Point3d currentMidpoint,
            double epsilon)
        {
            if (candidateTangent.X > currentTangent.X + epsilon)
                return true;
            if (candidateTangent.X < currentTangent.X - epsilon)
                return false;

            if (candidateTangent.Y > currentTangent.Y + epsilon)
                return true;
            if (candidateTangent.Y < currentTangent.Y - epsilon)
                return false;

            if (candidateMidpoint.X < currentMidpoint.X - epsilon)
                return true;
            if (candidateMidpoint.X > currentMidpoint.X + epsilon)
                return false;

            if (candidateMidpoint.Y < currentMidpoint.Y - epsilon)
                return true;
            if (candidateMidpoint.Y > currentMidpoint.Y + epsilon)
                return false;

            return candidateMidpoint.Z < currentMidpoint.Z - epsilon;
        }

        /// <summary>
        /// Read from the environment on every call, so each quantum computation picks up the
        /// current value; "quantized", "1" and "true" enable it, compared case-insensitively.
        /// </summary>
        private static bool IsQuantizedReuseSignatureMode()
        {
            var raw = Environment.GetEnvironmentVariable("GARRIZO_FACADE_REUSE_SIG_MODE");
            if (string.IsNullOrWhiteSpace(raw))
                return false;

            raw = raw.Trim();
            return string.Equals(raw, "quantized", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(raw, "1", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(raw, "true", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The variable is parsed as invariant-culture millimeters, and a missing, unparseable or
        /// non-positive value falls back to the default. The result is converted to the active
        /// document's units and kept at least SqrtEpsilon.
        /// </summary>
        private static double ResolveLengthQuantumFloorFromMillimeters(string envVar, double defaultMillimeters)
        {
            var minLengthMm = defaultMillimeters;
            var raw = Environment.GetEnvironmentVariable(envVar);
            if (!string.IsNullOrWhiteSpace(raw) &&
                double.TryParse(raw.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) &&
                parsed > 0.0)
            {
                minLengthMm = parsed;
            }

            var minLength = DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits(minLengthMm);
            return Math.Max(minLength, RhinoMath.SqrtEpsilon);
        }

        /// <summary>
        /// Works on a duplicate. Open curves come back unchanged with normalized=false. Closed
        /// curves are moved into world XY, given the seam that TryGetStableClosedCurveSeamParameter
        /// picks there, and then moved back to sourcePlane, so the choice depends on the shape
        /// relative to sourcePlane, not on where that plane sits.
        /// </summary>
        public static Curve NormalizeClosedCurveSeam(Curve source, Plane sourcePlane, double tolerance, out bool normalized)
        {
            normalized = false;
            if (source == null)
                return null;

            var working = source.DuplicateCurve();
            if (working == null)
                return null;

            if (!working.IsClosed)
                return working;

            working.Transform(Transform.PlaneToPlane(sourcePlane, Plane.WorldXY));

            if (TryGetStableClosedCurveSeamParameter(working, out var seam))
            {
                working.ChangeClosedCurveSeam(seam);
                normalized = true;
            }

            working.Transform(Transform.PlaneToPlane(Plane.WorldXY, sourcePlane));
            return working;
        }

        /// <summary>
        /// The origin is the area centroid, or the bounding-box center when area properties cannot
        /// be computed. X follows the dominant straight edge flattened to XY and is flipped so that
        /// the edge's midpoint lies on the plane's positive Y side; Y is Z cross X, so the normal
        /// is always +Z. Example: for the rectangle from (0,0) to (4,2), the axis point (2,0) sits
        /// below the centroid (2,1), so an X of (1,0,0) gives a negative cross Z and is reversed to
        /// (-1,0,0), making Y (0,-1,0).
        /// </summary>
        public static Plane BuildDeterministicPlacementPlane(Curve curve)
        {
            if (curve == null)
                return Plane.WorldXY;

            var amp = AreaMassProperties.Compute(curve);
            var origin = amp != null ? amp.Centroid : curve.GetBoundingBox(true).Center;

            var xHint = GetStableCurveAxis(curve, out var axisPoint);
            xHint.Z = 0.0;
            if (!xHint.IsValid || !xHint.Unitize())
                xHint = Vector3d.XAxis;

            // Same value as origin; the radial vector from it to the axis point decides the X
            // direction.
            var centroid = amp != null ? amp.Centroid : curve.GetBoundingBox(true).Center;
            var radial = axisPoint - centroid;
            radial.Z = 0.0;
            if (radial.IsValid &&
                !radial.IsZero &&
                Vector3d.CrossProduct(xHint, radial).Z < 0.0)
            {
                xHint.Reverse();
            }

            var yHint = Vector3d.CrossProduct(Vector3d.ZAxis, xHint);
            if (!yHint.IsValid || !yHint.Unitize())
                yHint = Vector3d.YAxis;

            return new Plane(origin, xHint, yHint);
        }

        /// <summary>
        /// The signature holds quantized length, quantized area, segment count and sorted quantized
        /// segment lengths. Curves that differ by less than a quantum, or that only differ in
        /// segment order, share a signature. includeOrientation adds the winding in the source plane.
        /// </summary>
        public static string BuildDeterministicCurveSignature(
            Curve curve,
            Plane sourcePlane,
            double tolerance,
            bool includeOrientation = false)
        {
            // A null input and a failed duplicate both yield the literal "null", so all such
            // curves share one signature.
            if (curve == null)
                return "null";

            var working = curve.DuplicateCurve();
            if (working == null)
                return "null";

            // Transform to world XY to strip host-plane-specific bias
            working.Transform(Transform.PlaneToPlane(sourcePlane, Plane.WorldXY));

            // Normalize closed-curve seam to stable world position
            if (working.IsClosed && TryGetStableClosedCurveSeamParameter(working, out var seam))
                working.ChangeClosedCurveSeam(seam);

            // AreaMassProperties on NURBS is expensive — compute once, not in every helper
            var len = working.GetLength();
            // Area is taken as absolute so winding does not change it; when the properties cannot
            // be computed, the area counts as 0.
            var amp = AreaMassProperties.Compute(working);
            var area = amp == null ? 0.0 : Math.Abs(amp.Area);
            var segmentCount = working.DuplicateSegments()?.Length ?? 0;
            // Both quanta grow with the measured size, so larger outlines are matched in
            // proportionally coarser steps.
            var lengthQuantum = ResolveLengthQuantum(tolerance, len);
            var areaQuantum = ResolveAreaQuantum(tolerance, area);

            var segToken = BuildSegmentLengthToken(working, lengthQuantum);
            // Example with tolerance 0.001 and quantized mode off: a 4 by 2 rectangle has length
            // 12 with quantum max(0.01, 0.0012) = 0.01 and area 8 with quantum max(0.0001,
            // 0.000008) = 0.0001, giving
            // "len=12.000000,area=8.000000,4,segs=2.000000;2.000000;4.000000;4.000000".
            var signature = string.Join(",", new[]
            {
                "len=" + Quantize(len, lengthQuantum),
                "area=" + Quantize(area, areaQuantum),
                segmentCount.ToString(CultureInfo.InvariantCulture),
                "segs=" + segToken
            });
            // The orientation enum's name is appended, so the same outline wound clockwise or
            // counterclockwise gets different signatures only when this is requested.
            return includeOrientation ? signature + ",orient=" + working.ClosedCurveOrientation(Plane.WorldXY) : signature;
        }

        /// <summary>
        /// Rounds to the nearest multiple of q and prints six decimals. Example: 12.004 with q=0.01
        /// gives 1200.4, rounded to 1200, printed as 12.000000. Here q is never zero, since both
        /// quanta have a positive floor.
        /// </summary>
        private static string Quantize(double value, double q) =>
            (Math.Round(value / q) * q).ToString("F6", CultureInfo.InvariantCulture);

        /// <summary>
        /// Chooses the curve point nearest to one of five bounding-box probes: the min corner, two
        /// more corners at minimum Z, the max corner and the center. The nearest probe wins, and
        /// near-equal distances go to the lower X, then Y, then Z, then parameter. Example: for an
        /// axis-aligned rectangle in XY, all four corners lie on the curve at distance 0, so the
        /// lower-left corner becomes the seam. An invalid box falls back to the start point's
        /// parameter.
        /// </summary>
        public static bool TryGetStableClosedCurveSeamParameter(Curve curve, out double seam)
        {
            seam = 0.0;
            if (curve == null || !curve.IsValid || !curve.IsClosed)
                return false;

            var bbox = curve.GetBoundingBox(true);
            if (!bbox.IsValid)
                return curve.ClosestPoint(curve.PointAtStart, out seam);

            var candidates = new[]
            {
                bbox.Min,
                new Point3d(bbox.Min.X, bbox.Max.Y, bbox.Min.Z),
                new Point3d(bbox.Max.X, bbox.Min.Y, bbox.Min.Z),
                bbox.Max,
                bbox.Center
            };

            var bestScore = double.MaxValue;
            var bestPoint = Point3d.Unset;
            var bestParameter = 0.0;
            var found = false;
            const double epsilon = RhinoMath.SqrtEpsilon;

            for (int i = 0; i < candidates.Length; i++)
            {
                var candidate = candidates[i];
                if (!curve.ClosestPoint(candidate, out var t))
                    continue;

                var p = curve.PointAt(t);
                var d = p.DistanceToSquared(candidate);
                if (!found)
                {
                    found = true;
                    bestScore = d;
                    bestPoint = p;
                    bestParameter = t;
                    continue;
                }

                // Distances are squared, so epsilon is applied to squared lengths here.
                if (d < bestScore - epsilon)
                {
                    bestScore = d;
                    bestPoint = p;
                    bestParameter = t;
                    continue;
                }

                if (Math.Abs(d - bestScore) > epsilon)
                    continue;

                if (p.X < bestPoint.X - epsilon ||
                    (Math.Abs(p.X - bestPoint.X) <= epsilon && p.Y < bestPoint.Y - epsilon) ||
                    (Math.Abs(p.X - bestPoint.X) <= epsilon && Math.Abs(p.Y - bestPoint.Y) <= epsilon && p.Z < bestPoint.Z - epsilon) ||
                    (Math.Abs(p.X - bestPoint.X) <= epsilon && Math.Abs(p.Y - bestPoint.Y) <= epsilon && Math.Abs(p.Z - bestPoint.Z) <= epsilon && t < bestParameter))
                {
                    bestPoint = p;
                    bestParameter = t;
                }
            }

            if (!found)
                return false;

            seam = bestParameter;
            return true;
        }

        /// <summary>
        /// Example: tolerance 0.001 and length 12 give max(0.01, 0.0012) = 0.01, while length 500
        /// gives max(0.01, 0.05) = 0.05. In quantized mode the result is also at least the
        /// millimeter floor, 1 mm by default.
        /// </summary>
        private static double ResolveLengthQuantum(double tolerance, double length)
        {
            var quantum = Math.Max(Math.Max(tolerance, RhinoMath.SqrtEpsilon) * 10.0, Math.Max(length, 1.0) * 0.0001);
            if (!IsQuantizedReuseSignatureMode())
                return quantum;

            var minLength = ResolveLengthQuantumFloorFromMillimeters("GARRIZO_FACADE_REUSE_SIG_MM_CURVE", 1.0);
            return Math.Max(quantum, minLength);
        }

        /// <summary>
        /// Compares 100 times the squared tolerance against one millionth of the area; quantized
        /// mode raises the result to at least ten times the squared length floor in document units.
        /// </summary>
        private static double ResolveAreaQuantum(double tolerance, double area)
        {
            var safeTolerance = Math.Max(tolerance, RhinoMath.SqrtEpsilon);
            var quantum = Math.Max(safeTolerance * safeTolerance * 100.0, Math.Max(area, 1.0) * 0.000001);
            if (!IsQuantizedReuseSignatureMode())
                return quantum;

            var minLength = ResolveLengthQuantumFloorFromMillimeters("GARRIZO_FACADE_REUSE_SIG_MM_CURVE", 1.0);
            var minArea = Math.Max(minLength * minLength * 10.0, RhinoMath.SqrtEpsilon);
            return Math.Max(quantum, minArea);
        }

        /// <summary>
        /// Segment lengths are quantized and sorted as strings, so segment order and start point do
        /// not change the token. The sort is ordinal, so "10.000000" precedes "2.000000", which
        /// only needs to be consistent. Invalid segments are skipped, and an empty result is
        /// "none".
        /// </summary>
        private static string BuildSegmentLengthToken(Curve curve, double quantum)
        {
            var segments = curve?.DuplicateSegments();
            if (segments == null || segments.Length == 0)
                return "none";

            var tokens = new List<string>(segments.Length);
            for (int i = 0; i < segments.Length; i++)
            {
                var seg = segments[i];
                if (seg == null || !seg.IsValid)
                    continue;
                tokens.Add(Quantize(seg.GetLength(), quantum));
            }

            if (tokens.Count == 0)
                return "none";

            tokens.Sort(StringComparer.Ordinal);
            return string.Join(";", tokens);
        }

        /// <summary>
        /// Names the definition from the operation name and index, with the key hash as a suffix
        /// when one is available. A definition is registered only when breps are supplied;
        /// otherwise the tuple's definition index is -1. The tuple appended last is what EmitRaw
        /// reads back as Count - 1, and it holds the caller's tag and brep lists as passed, not
        /// copies.
        /// </summary>
        private void AddUniqueForNonBase(
            int index,
            Plane placementPlane,
            List<Brep> localCanonicalBreps,
            List<string> displayTags,
            string definitionKey,
            bool emitInstance)
        {
            var canonical = localCanonicalBreps ?? new List<Brep>();
            var tags = displayTags ?? new List<string>();

            var definitionName = FacadeOperation.BuildFacadeDefinitionName(_operation.Name, index);
            var definitionKeyHash = ComputeKeyHash(definitionKey);
            if (!string.IsNullOrWhiteSpace(definitionKeyHash))
                definitionName = definitionName + "_" + definitionKeyHash;

            var definitionIndex = -1;
            if (canonical.Count > 0)
            {
                var attrs = BuildAttributesForTags(_operation, _context, tags, definitionKey);
                definitionIndex = _operation.AddOrReuseInstanceDefinitionBySignature(
                    definitionName,
                    canonical,
                    attrs,
                    definitionKey);
            }

            var definitionNameOut = FacadeOperation.ResolveDefinitionName(definitionIndex, definitionName);
            // With emitInstance false the tuple starts with no transforms, and later hits for this
            // key with emitInstance false add none either.
            var baseTransforms = emitInstance
                ? new List<Transform> { Transform.PlaneToPlane(Plane.WorldXY, placementPlane) }
                : new List<Transform>();
            _operation.BlockTransforms.Add(Tuple.Create(
                definitionIndex,
                new List<Mesh>(),
                new List<List<Curve>>(),
                baseTransforms,
                tags,
                canonical,
                definitionNameOut));
        }

        /// <summary>
        /// Returns the first 12 lowercase hex characters of the SHA-256 of the UTF-8 key, which
        /// keeps definition names short; a blank key or any failure yields an empty string, and the
        /// name then has no suffix.
        /// </summary>
        private static string ComputeKeyHash(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;

            try
            {
                using (var sha = SHA256.Create())
                {
                    var bytes = Encoding.UTF8.GetBytes(value);
                    var hash = sha.ComputeHash(bytes);
                    var hex = BitConverter.ToString(hash).Replace("-", string.Empty).ToLowerInvariant();
                    return hex.Length > 12 ? hex.Substring(0, 12) : hex;
                }
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Passes no zone, so the attributes carry no ownership tags.
        /// </summary>
        internal static List<ObjectAttributes> BuildAttributesForTags(FacadeOperation operation, List<string> tags, string definitionKey)
        {
            return BuildAttributesForTags(operation, null, tags, definitionKey);
        }

        /// <summary>
        /// Produces one attribute set per non-blank tag after trimming, in the tags' order, or a
        /// single set for "concrete" when none remain; for example, ["glass", " ", " metal "] gives
        /// two sets, for "glass" and "metal". Each set gets the tag's facade layer when it can be
        /// resolved, the trimmed key as a user string, and ownership tags when the zone has a
        /// building.
        /// </summary>
        internal static List<ObjectAttributes> BuildAttributesForTags(FacadeOperation operation, FacadeZone context, List<string> tags, string definitionKey)
        {
            var source = (tags ?? new List<string>())
                .FindAll(t => !string.IsNullOrWhiteSpace(t))
                .ConvertAll(t => t.Trim());

            if (source.Count == 0)
                source.Add("concrete");

            var result = new List<ObjectAttributes>(source.Count);
            // Evaluated once per call, so every set in the result follows the same setting.
            var isDebugColorOverrideActive = IsDebugColorOverrideActive();
            var layerUtils = operation?.LayerUtils;
            for (int i = 0; i < source.Count; i++)
            {
                var attrs = new ObjectAttributes();
                if (layerUtils != null)
                {
                    try
                    {
                        // Final-layer policy: each unique definition belongs to its mapped facade layer.
                        attrs.LayerIndex = layerUtils.GetFacadeLayerIndex(operation, source[i]);
                    }
                    catch
                    {
                        // Keep permissive placement behavior even if layer mapping cannot be resolved.
                    }
                }

                if (!string.IsNullOrWhiteSpace(definitionKey))
                    attrs.SetUserString("garrizo.facade.definition.key", definitionKey.Trim());

                if (context?.Building != null)
                {
                    // For a building named "A" and a zone with Id 3, the reference is "A_Zone3".
                    var ownershipBuildingRef = $"{context.Building.Name}_Zone{context.Id}";
                    LayerUtils.ApplyFacadeOwnershipTags(attrs, ownershipBuildingRef);
                }

                // Objects using these attributes then take their color from the parent instance
                // instead of their own setting.
                if (isDebugColorOverrideActive)
                    attrs.ColorSource = ObjectColorSource.ColorFromParent;

                result.Add(attrs);
            }

            return result;
        }

        /// <summary>
        /// Any profile other than Normal always enables the override. Under Normal, only the
        /// environment variable enables it.
        /// </summary>
        private static bool IsDebugColorOverrideActive()
        {
            // The accepted environment values are "1", "true", "on" and "yes", compared
            // case-insensitively, and the variable is read on each call.
            if (FacadeColorProfileRuntime.CurrentProfile != FacadeColorProfile.Normal)
                return true;

            var raw = Environment.GetEnvironmentVariable("GARRIZO_FACADE_DEBUG_UNIQUENESS_COLORS");
            if (string.IsNullOrWhiteSpace(raw))
                return false;

            raw = raw.Trim();
            return string.Equals(raw, "1", StringComparison.OrdinalIgnoreCase)
                || string.Equals(raw, "true", StringComparison.OrdinalIgnoreCase)
                || string.Equals(raw, "on", StringComparison.OrdinalIgnoreCase)
                || string.Equals(raw, "yes", StringComparison.OrdinalIgnoreCase);
        }
    }
}
