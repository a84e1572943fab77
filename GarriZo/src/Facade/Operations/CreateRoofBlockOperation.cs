/*
 * Turns the uncovered tops of a zone's input breps into roof slabs. Execute gets closed outlines
 * from GetUncoveredRoofRegions. That method contours each brep's top and bottom, groups them by
 * quantized height, subtracts the breps resting on a level from the tops there, then removes
 * duplicates and contained loops and sorts the rest. Each outline gets a placement plane, a shape
 * key and an instance signature, and is extruded upward by the thickness through the emission
 * pipeline, skipping placements already emitted. Region results are cached in a static,
 * lock-guarded dictionary, and timings feed a profile string that is handed out once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using GarriZo.Core.Validation;
using GarriZo.Facade.Operation_Interfaces;
using GarriZo.Parameter_Interfaces;
using Rhino.Geometry;
using Rhino;
using Rhino.Runtime;

namespace GarriZo.Facade.Operations
{
    /// <summary>
    /// Holds the outlines and profile strings from the most recent Execute; each call overwrites
    /// them.
    /// </summary>
    public class CreateRoofBlockOperation : BaseOperation, IFacadeProfileDetailProvider
    {
        /// <summary>
        /// Hands out duplicates of the stored outlines, dropping null entries and failed copies, so
        /// callers cannot alter the curves Execute works from. The list starts empty and stays so
        /// until Execute assigns it.
        /// </summary>
        public List<Curve> Outlines => _outlines.Where(c => c != null).Select(c => c.DuplicateCurve()).Where(c => c != null).ToList();
        private List<Curve> _outlines = new List<Curve>();
        /// <summary>
        /// Stays null when the parameterless constructor is used, in which case Execute reports
        /// invalid input and does nothing.
        /// </summary>
        private DoubleParameter _thickness;
        /// <summary>
        /// Built at the end of Execute and cleared by ConsumeProfileDetail and ResetData.
        /// </summary>
        private string _lastProfileDetail;
        /// <summary>
        /// Set by GetUncoveredRoofRegions and appended to the end of _lastProfileDetail, so region
        /// extraction must run before that string is built.
        /// </summary>
        private string _lastRegionProfileDetail;
        public override string Name => nameof(CreateRoofBlockOperation);
        public override string Description => "Create roof solids by extruding uncovered top regions by the specified thickness.";

        public CreateRoofBlockOperation() { }

        /// <summary>
        /// LayerUtils may be null; Execute then traces the roof layer index as -1.
        /// </summary>
        public CreateRoofBlockOperation(FacadeCompositeOperation parentOperation, LayerUtils layerUtils)
        {
            LayerUtils = layerUtils;
            _thickness = new DoubleParameter("Thickness", "Thickness", "The roof thickness.", this, 200, 0, 1000);
            ParentOperation = parentOperation;
        }

        public static Type[] RequiredDependencies() => Array.Empty<Type>();
        public override IEnumerable<object> UniquenessKeys => Array.Empty<object>();
        /// <summary>
        /// Returns -1 for any candidate key and tolerance; together with the empty UniquenessKeys,
        /// the base class has nothing of this operation's to compare.
        /// </summary>
        protected override int CheckUniqueness(object candidateKey, double tolerance) => -1;

        /// <summary>
        /// Thickness is the only parameter exposed to the UI.
        /// </summary>
        public override List<IUIParameter> GetParameters() => new List<IUIParameter> { _thickness };
        /// <summary>
        /// Clears both profile strings but leaves _outlines as they were.
        /// </summary>
        protected override void ResetData()
        {
            _lastProfileDetail = null;
            _lastRegionProfileDetail = null;
        }

        /// <summary>
        /// Read-once: a second call without another Execute in between returns null.
        /// </summary>
        public string ConsumeProfileDetail()
        {
            var detail = _lastProfileDetail;
            _lastProfileDetail = null;
            return detail;
        }

        protected override void Execute(FacadeZone context)
        {
            // A null _thickness means the parameterless constructor was used, and null InputBreps
            // means there is nothing to roof. Either way no geometry is built, and the problem
            // goes through ReportIssue rather than the recoverable path.
            if (_thickness == null || context?.InputBreps == null)
            {
                ReportIssue(RebuildErrorCode.InvalidInput, "Create roof: missing required inputs.");
                return;
            }

            var swOperation = Stopwatch.StartNew();
            // This tolerance feeds seam normalization, the shape, orientation and placement keys,
            // and the extrusion call. Region extraction fetches its own with the same arguments.
            var tolerance = FacadeOperation.GetFacadeGeometryTolerance(0.05, 1.0);
            var swRegionExtract = Stopwatch.StartNew();
            // The result may come from the static region cache. Either way the list is new, and
            // its curves are not the ones held by the cache.
            var curves = GetUncoveredRoofRegions(context.InputBreps);
            swRegionExtract.Stop();
            WriteRoofRegionGenerationTrace(context, curves, tolerance);
            // Stored before the loop, so Outlines includes every extracted region, even ones later
            // skipped as open, duplicate or failed.
            _outlines = curves;
            var createdCount = 0;
            var reusedCount = 0;
            var normalizedCount = 0;
            var rawSeamCount = 0;
            long curvePrepMs = 0;
            long extrudeMs = 0;
            long capMs = 0;
            long transformMs = 0;
            long addBlockMs = 0;
            var skippedInvalidCurves = 0;
            var skippedNullSurface = 0;
            var skippedNullBrep = 0;
            var skippedNullCap = 0;
            var blockEmissionService = new FacadeBlockEmissionService(this, context);
            // Keyed by shape key: how many regions produced the key, plus a sample area/perimeter
            // line from the first such region. Used only by the signature trace.
            var shapeKeyCounts = new Dictionary<string, int>(StringComparer.Ordinal);
            var shapeKeySamples = new Dictionary<string, string>(StringComparer.Ordinal);
            // Placement keys of regions already emitted in this call; a later region with the same
            // key is skipped.
            var emittedPlacementKeys = new HashSet<string>(StringComparer.Ordinal);

            for (var i = 0; i < curves.Count; i++)
            {
                // Null and open curves are both counted as invalid and reported as recoverable,
                // and the loop moves on to the next region.
                if (curves[i] == null) { skippedInvalidCurves++; ReportRecoverableIssue(RebuildErrorCode.OperationFailed, "Create roof: skipping null or non-closed curve."); continue; }
                if (!curves[i].IsClosed) { skippedInvalidCurves++; ReportRecoverableIssue(RebuildErrorCode.OperationFailed, "Create roof: skipping null or non-closed curve."); continue; }

                var swPrep = Stopwatch.StartNew();

                // The plane is derived from the curve itself. It sets where the instance goes and
                // the local frame in which the shape and orientation keys are measured.
                var basePlane = FacadeGeometryContract.BuildDeterministicPlacementPlane(curves[i]);
                // The normalized curve, when not null, is used for keys and measurements, but the
                // raw curve is what gets extruded below.
                var normalizedShape = FacadeGeometryContract.NormalizeClosedCurveSeam(curves[i], basePlane, tolerance, out var seamNormalized);
                if (seamNormalized) normalizedCount++; else rawSeamCount++;
                // BuildRoofShapeKey returns a string on every path shown, and the fallback keeps
                // dictionary keys non-null regardless.
                var safeShapeKey = BuildRoofShapeKey(normalizedShape ?? curves[i], basePlane, tolerance);
                var normalizedShapeKey = safeShapeKey ?? string.Empty;
                var orientationToken = BuildRoofOrientationToken(normalizedShape ?? curves[i], basePlane);
                WriteRoofRegionSignatureRecord(context, i, normalizedShapeKey, normalizedShape ?? curves[i], tolerance);
                // Only the first region with a given shape key records a sample line; later ones
                // only bump the count.
                if (!shapeKeyCounts.ContainsKey(normalizedShapeKey))
                {
                    var areaProps = AreaMassProperties.Compute(normalizedShape ?? curves[i]);
                    // Area falls back to 0 when area properties cannot be computed for the loop.
                    var area = areaProps == null ? 0.0 : Math.Abs(areaProps.Area);
                    var per = (normalizedShape ?? curves[i]).GetLength();
                    shapeKeyCounts[normalizedShapeKey] = 0;
                    shapeKeySamples[normalizedShapeKey] =
                        "area=" + area.ToString("F6", CultureInfo.InvariantCulture) +
                        "|per=" + per.ToString("F6", CultureInfo.InvariantCulture) +
                        "|normalized=" + (seamNormalized ? "1" : "0");
                }
                shapeKeyCounts[normalizedShapeKey]++;

                var plateAreaProps = AreaMassProperties.Compute(normalizedShape ?? curves[i]);
                var plateArea = plateAreaProps == null ? 0.0 : Math.Abs(plateAreaProps.Area);
                var platePerimeter = (normalizedShape ?? curves[i]).GetLength();
                // Area and perimeter are rounded to coarse steps before entering the signature, so
                // nearby values share one step. With tolerance 0.05 the steps are max(1000, 50000)
                // = 50000 and max(200, 500) = 500. An area of 123456 becomes 100000, and a
                // perimeter of 1420 becomes 1500.
                var plateAreaQuantum = Math.Max(tolerance * 20000.0, 50000.0);
                var platePerimeterQuantum = Math.Max(tolerance * 4000.0, 500.0);
                var plateAreaQuantized = QuantizeStable(plateArea, plateAreaQuantum);
                var platePerimeterQuantized = QuantizeStable(platePerimeter, platePerimeterQuantum);

                // Two regions share a definition signature only when quantized area, quantized
                // perimeter, thickness, shape key and orientation token all match. A clockwise
                // loop and a counter-clockwise loop of the same shape therefore get different
                // signatures.
                var instanceSignature = FacadeSignatureService.BuildKey(
                    Name,
                    new[]
                    {
                        new FacadeSignatureParam("area", plateAreaQuantized),
                        new FacadeSignatureParam("perim", platePerimeterQuantized),
                        new FacadeSignatureParam("thk", _thickness.Value),
                        new FacadeSignatureParam("shape", normalizedShapeKey),
                        new FacadeSignatureParam("orient", orientationToken),
                    });
                var preExistingBlockIndex = -1;
                var signatureHash = FacadeOperation.ComputeDiagnosticHash(instanceSignature, 12);
                // Becomes -1 when LayerUtils is null; the value is only passed to the trace below.
                var roofLayerIndex = LayerUtils?.GetFacadeLayerIndex(this, "concrete") ?? -1;
                FacadeOperation.TraceRootCauseFingerprint(
                    RhinoDoc.ActiveDoc,
                    context,
                    Name,
                    "pre_emit_roof",
                    ("region", i.ToString(CultureInfo.InvariantCulture)),
                    ("sig_hash", signatureHash),
                    ("pre_existing", preExistingBlockIndex.ToString(CultureInfo.InvariantCulture)),
                    ("thickness", _thickness.Value.ToString("F6", CultureInfo.InvariantCulture)),
                    ("area", plateArea.ToString("F6", CultureInfo.InvariantCulture)),
                    ("perim", platePerimeter.ToString("F6", CultureInfo.InvariantCulture)),
                    ("shape_key", safeShapeKey ?? string.Empty),
                    ("orient", orientationToken),
                    ("normalized", seamNormalized ? "1" : "0"),
                    ("roof_layer", roofLayerIndex.ToString(CultureInfo.InvariantCulture)));

                // Preparation time covers keying and tracing. The placement stopwatch that follows
                // spans the emission call, including any extrusion it triggers.
                swPrep.Stop();
                curvePrepMs += swPrep.ElapsedMilliseconds;
                var swPlacement = Stopwatch.StartNew();
                // An empty key from an invalid plane turns off duplicate-placement checking for
                // this region.
                var placementKey = BuildRoofPlacementKey(basePlane, tolerance);
                if (!string.IsNullOrWhiteSpace(placementKey))
                {
                    // A region counts as a duplicate only against placements that actually
                    // emitted, so a failed emission leaves its key free for a later region.
                    if (emittedPlacementKeys.Contains(placementKey))
                    {
                        ReportRecoverableIssue(RebuildErrorCode.OperationFailed, "Create roof: skipped duplicate roof placement.", $"region={i}, key={placementKey}");
                        swPlacement.Stop();
                        addBlockMs += swPlacement.ElapsedMilliseconds;
                        continue;
                    }
                }

                // The delegate builds the geometry payload and returns null when extrusion fails.
                // It updates Execute's timing and skip counters through captured locals.
                var emitResult = FacadeEmissionPipeline.EmitRawDefinitionInstance(
                    blockEmissionService,
                    instanceSignature,
                    basePlane,
                    () =>
                    {
                        // The extrusion runs along world Z by the thickness, so a thickness of
                        // zero gives a zero vector.
                        var extrusionVector = Vector3d.ZAxis * _thickness.Value;
                        var swExtrude = Stopwatch.StartNew();
                        var acceptedExtrusion = FacadeGeometryContract.TryCreateCappedExtrusionBrepLocal(
                            curves[i],
                            extrusionVector,
                            basePlane,
                            tolerance,
                            out var sb,
                            out var failureReason,
                            Math.Max(tolerance * 10.0, 0.0001));
                        swExtrude.Stop();
                        extrudeMs += swExtrude.ElapsedMilliseconds;
                        capMs += swExtrude.ElapsedMilliseconds;

                        if (!acceptedExtrusion || sb == null)
                        {
                            // Any failure reason other than surface_null or brep_null is counted
                            // as a cap failure. This includes a null reason and an accepted result
                            // that came back without a brep.
                            if (string.Equals(failureReason, "surface_null", StringComparison.Ordinal)) skippedNullSurface++;
                            else if (string.Equals(failureReason, "brep_null", StringComparison.Ordinal)) skippedNullBrep++;
                            else skippedNullCap++;
                            ReportRecoverableIssue(RebuildErrorCode.OperationFailed, $"Create roof: capped extrusion failed ({failureReason ?? "unknown"}).");
                            return null;
                        }

                        var swTransform = Stopwatch.StartNew();
                        var localOutlineCopy = curves[i].DuplicateCurve();
                        localOutlineCopy.Transform(Transform.PlaneToPlane(basePlane, Plane.WorldXY));
                        swTransform.Stop();
                        transformMs += swTransform.ElapsedMilliseconds;

                        // The single brep is tagged concrete, the same name used for the layer
                        // lookup traced above.
                        return new FacadeDefinitionPayload
                        {
                            LocalCanonicalBreps = new List<Brep> { sb },
                            DisplayTags = new List<string> { "concrete" }
                        };
                    },
                    $"roof_region_{i}",
                    emitInstance: true);

                swPlacement.Stop();
                addBlockMs += swPlacement.ElapsedMilliseconds;

                // Only emitted results are counted and claim their placement key; IsNew separates
                // newly made definitions from reused ones.
                if (emitResult.Emitted)
                {
                    if (!string.IsNullOrWhiteSpace(placementKey))
                    {
                        emittedPlacementKeys.Add(placementKey);
                    }
                    if (emitResult.IsNew) createdCount++; else reusedCount++;
                }
            }

            swOperation.Stop();

            // The region profile is appended last, so it holds whatever GetUncoveredRoofRegions
            // wrote during this call, whether from a cache hit or a miss.
            _lastProfileDetail =
                $"[GarriZo][Facade][ProfileDetail] zone={context?.Name ?? "unknown"} op={Name} " +
                $"source_count={curves.Count} instance_count={FacadeBlockInstances.Count} unique_definition_count={FacadeBlockDefinitions.Count} " +
                $"cache_hits={blockEmissionService.CacheHits} cache_misses={blockEmissionService.CacheMisses} normalization_hits={normalizedCount} normalization_misses={rawSeamCount} dependency_stream_count={Outlines.Count} " +
                $"inputBreps={context?.InputBreps?.Count ?? 0} regions={curves.Count} created={createdCount} reused={reusedCount} " +
                $"regionExtractMs={swRegionExtract.ElapsedMilliseconds} curvePrepMs={curvePrepMs} extrudeMs={extrudeMs} capMs={capMs} transformMs={transformMs} addBlockMs={addBlockMs} totalMs={swOperation.ElapsedMilliseconds} " +
                $"skippedInvalidCurves={skippedInvalidCurves} skippedNullSurface={skippedNullSurface} skippedNullBrep={skippedNullBrep} skippedNullCap={skippedNullCap} " +
                $"emitCalls={blockEmissionService.EmitCallCount} emitMs={blockEmissionService.EmitTotalMs} addUniqueMs={blockEmissionService.AddUniqueMs} addExistingMs={blockEmissionService.AddExistingMs} appendMs={blockEmissionService.InstanceAppendMs} " +
                _lastRegionProfileDetail;
            // Written after the loop because it needs the final count for each shape key.
            WriteRoofSignatureTokenTrace(context, tolerance, shapeKeyCounts, shapeKeySamples);

            // The operation fails only when regions existed yet none produced an instance; finding
            // zero regions counts as success. Regions skipped as duplicate placements never add to
            // created or reused.
            if (curves.Count > 0 && createdCount + reusedCount == 0)
            {
                ReportIssue(
                    RebuildErrorCode.OperationFailed,
                    "Create roof: no geometry generated.",
                    $"regions={curves.Count}, invalidCurves={skippedInvalidCurves}, nullSurface={skippedNullSurface}, nullBrep={skippedNullBrep}, nullCap={skippedNullCap}, recoverableCount={RecoverableIssues.Count}, recoverable={BuildRecoverableIssuePreview(6)}");
                return;
            }

            // Reached when no regions were found or when at least one instance was emitted.
            SetHasIssue(false);
        }


        /// <summary>
        /// Returns closed roof outlines for the inputs. The steps run in order: cache lookup,
        /// bounding boxes, a stable input ordering, per-brep top and bottom contours,
        /// level-by-level subtraction, deduplication, containment removal and sorting. The cache is
        /// read before any geometry work and written only after the full pipeline, so a hit returns
        /// copies of exactly what a miss produced after cleanup.
        /// </summary>
        private List<Curve> GetUncoveredRoofRegions(List<Brep> inputs)
        {
            var sw = Stopwatch.StartNew();
            var loops = new List<Curve>();
            double tolerance = FacadeOperation.GetFacadeGeometryTolerance(0.05, 1.0);
            var swCacheKey = Stopwatch.StartNew();
            // Null or empty inputs give a null key, which disables both the lookup and the store.
            var cacheKey = BuildInputBrepsCacheKey(inputs, tolerance);
            swCacheKey.Stop();
            long cacheLookupMs = 0;
            long cacheStoreMs = 0;
            var cacheKeyPresent = !string.IsNullOrWhiteSpace(cacheKey);

            if (TryGetCachedRegions(cacheKey, out var cachedRegions, ref cacheLookupMs))
            {
                loops.AddRange(cachedRegions);
                sw.Stop();
                _lastRegionProfileDetail =
                    $"region[inputBreps={inputs?.Count ?? 0} outputRegions={loops.Count} cacheStatus=hit cacheKeyPresent=1 cacheKeyLen={cacheKey.Length} cacheKeyMs={swCacheKey.ElapsedMilliseconds} cacheLookupMs={cacheLookupMs} cacheStoreMs={cacheStoreMs} regionTol=0.000000 totalMs={sw.ElapsedMilliseconds}]";
                return loops;
            }

            // Null breps get no box, so the count falls short. The method then gives up with an
            // empty list and one recoverable report, and nothing is cached.
            var bboxes = BuildInputBoundingBoxes(inputs, out var bboxMs);
            if (bboxes.Count != inputs.Count)
            {
                ReportRecoverableIssue(RebuildErrorCode.OperationFailed, "Create roof: skipping null brep due to invalid bbox/input alignment.");
                return new List<Curve>();
            }

            // Inputs and boxes are permuted together, so index i keeps pairing a brep with its own
            // box. The order changes only when the ordering has exactly one entry per input.
            var orderedIndexes = BuildDeterministicRoofInputOrdering(inputs, bboxes, tolerance);
            if (orderedIndexes != null && orderedIndexes.Count == inputs.Count)
            {
                var reorderedInputs = new List<Brep>(inputs.Count);
                var reorderedBoxes = new List<BoundingBox>(bboxes.Count);
                for (var ordIndex = 0; ordIndex < orderedIndexes.Count; ordIndex++)
                {
                    var sourceIndex = orderedIndexes[ordIndex];
                    reorderedInputs.Add(inputs[sourceIndex]);
                    reorderedBoxes.Add(bboxes[sourceIndex]);
                }
                inputs = reorderedInputs;
                bboxes = reorderedBoxes;
            }
            var regionTolerance = FacadeOperation.GetFacadeGeometryTolerance(0.05, 1.0);
            // docTolerance is at least regionTolerance and at least 0.01 mm in document units.
            var docTolerance = Math.Max(regionTolerance, DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits(0.01));

            var itemCount = inputs.Count;
            var topUnionByIndex = new Curve[itemCount][];
            var bottomEdgesByIndex = new List<Curve> [itemCount];
            var bottomUnionByIndex = new Curve[itemCount][];
            // One stats object is threaded through both stages and read back for the profile
            // string.
            var perf = new RegionPerfStats { BboxMs = bboxMs };

            // Arguments bind by position. regionTolerance goes to the parameter named
            // docTolerance, which sets the face-height band. docTolerance goes to the one named
            // regionTolerance, which is used for contouring, joining and unions.
            PrecomputeContourUnions(inputs, bboxes, regionTolerance, docTolerance, topUnionByIndex, bottomEdgesByIndex, bottomUnionByIndex, perf);

            // Needs the three arrays fully populated, one entry per input index, by the previous
            // step.
            BuildRegionsByLevel(bboxes, docTolerance, topUnionByIndex, bottomEdgesByIndex, bottomUnionByIndex, loops, perf);

            // Deduplication, then containment removal, then sorting. Sorting comes last, which
            // fixes the order that is both cached and returned.
            RemoveExactDuplicateRoofRegions(loops, docTolerance);
            RemoveContainedRoofRegions(loops, docTolerance);
            SortRoofRegionsDeterministically(loops, docTolerance);
            sw.Stop();
            StoreRegionCache(cacheKey, loops, ref cacheStoreMs);
            _lastRegionProfileDetail =
                $"region[inputBreps={inputs?.Count ?? 0} outputRegions={loops.Count} cacheStatus=miss cacheKeyPresent={(cacheKeyPresent ? 1 : 0)} cacheKeyLen={(cacheKeyPresent ? cacheKey.Length : 0)} cacheKeyMs={swCacheKey.ElapsedMilliseconds} cacheLookupMs={cacheLookupMs} cacheStoreMs={cacheStoreMs} regionTol={docTolerance.ToString("F6", CultureInfo.InvariantCulture)} bboxMs={perf.BboxMs} topEdgeMs={perf.TopEdgeMs} topUnionMs={perf.TopUnionMs} bottomEdgeMs={perf.BottomEdgeMs} bottomUnionMs={perf.BottomUnionMs} diffMs={perf.DiffMs} totalMs={sw.ElapsedMilliseconds} topFaces={perf.TopFaceCount} bottomFaces={perf.BottomFaceCount} topEdges={perf.TopEdgeCount} bottomEdges={perf.BottomEdgeCount} shareZPairs={perf.ShareZPairs} overlapPairs={perf.OverlapPairs} booleanCandidatePairs={perf.BooleanCandidatePairs} diffCalls={perf.DiffCalls} diffCacheHits={perf.DiffCacheHits} diffCacheMisses={perf.DiffCacheMisses}]";

            return loops;
        }

        /// <summary>
        /// Shared by every instance of this operation. All access goes through _regionCacheLock,
        /// and entries hold their own copies of the curves.
        /// </summary>
        private static readonly Dictionary<string, Curve[]> _regionCache = new Dictionary<string, Curve[]>(StringComparer.Ordinal);
        private static readonly object _regionCacheLock = new object();

        /// <summary>
        /// Returns true on a hit, with fresh duplicates of the cached curves, and adds the lookup
        /// time to the caller's counter. A cached empty array still counts as a hit.
        /// </summary>
        private bool TryGetCachedRegions(string cacheKey, out Curve[] cachedRegions, ref long cacheLookupMs)
        {
            cachedRegions = null;
            if (string.IsNullOrWhiteSpace(cacheKey))
            {
                return false;
            }

            var sw = Stopwatch.StartNew();
            lock (_regionCacheLock)
            {
                if (_regionCache.TryGetValue(cacheKey, out var cached) && cached != null)
                {
                    cachedRegions = cached.Select(c => c?.DuplicateCurve()).Where(c => c != null).ToArray();
                }
            }
            sw.Stop();
            cacheLookupMs += sw.ElapsedMilliseconds;
            return cachedRegions != null;
        }

        /// <summary>
        /// The first writer wins: an existing entry for the key is kept, and the new regions are
        /// ignored.
        /// </summary>
        private static void StoreRegionCache(string cacheKey, List<Curve> regions, ref long cacheStoreMs)
        {
            if (string.IsNullOrWhiteSpace(cacheKey))
            {
                return;
            }

            var sw = Stopwatch.StartNew();
            lock (_regionCacheLock)
            {
                if (!_regionCache.ContainsKey(cacheKey))
                {
                    // Copies are stored, so later changes to the curves in the returned list do
                    // not reach the cache.
                    _regionCache[cacheKey] = regions.Select(c => c?.DuplicateCurve()).Where(c => c != null).ToArray();
                }
            }
            sw.Stop();
            cacheStoreMs += sw.ElapsedMilliseconds;
        }

        /// <summary>
        /// Null breps are skipped, so the result can be shorter than inputs and indexes stop lining
        /// up; the caller checks the counts.
        /// </summary>
        private static List<BoundingBox> BuildInputBoundingBoxes(List<Brep> inputs, out long bboxMs)
        {
            var bboxes = new List<BoundingBox>();
            var sw = Stopwatch.StartNew();
            foreach (var brep in inputs)
            {
                if (brep == null) continue;
                bboxes.Add(brep.GetBoundingBox(accurate: true));
            }
            sw.Stop();
            bboxMs = sw.ElapsedMilliseconds;
            return bboxes;
        }

        /// <summary>
        /// For each input, finds closed loops at its top and bottom heights and stores their unions
        /// by input index. A horizontal contour at the bounding-box Z is tried first. When that
        /// yields nothing, faces whose box centre lies within the third parameter of that Z
        /// contribute their joined edge loops instead. Top unions are always built. A bottom union
        /// is built only when a bottom loop exists, and the raw bottom loops are kept as well.
        /// </summary>
        private static void PrecomputeContourUnions(
            List<Brep> inputs,
            List<BoundingBox> bboxes,
            double docTolerance,
            double regionTolerance,
            Curve[][] topUnionByIndex,
            List<Curve>[] bottomEdgesByIndex,
            Curve[][] bottomUnionByIndex,
            RegionPerfStats perf)
        {
            for (var i = 0; i < inputs.Count; i++)
            {
                var brep = inputs[i];
                var bbox = bboxes[i];
                if (brep == null)
                {
                    topUnionByIndex[i] = Array.Empty<Curve>();
                    bottomEdgesByIndex[i] = new List<Curve>();
                    bottomUnionByIndex[i] = Array.Empty<Curve>();
                    continue;
                }

                var topLoops = new List<Curve>();
                var swTopEdge = Stopwatch.StartNew();
                // Only the largest closed contour is returned, so a brep with several separate
                // pieces at its top yields one loop on this path.
                var topContour = TryBuildClosedContourAtZ(brep, bbox.Max.Z, regionTolerance);
                if (topContour != null)
                {
                    topLoops.Add(topContour);
                    perf.TopEdgeCount++;
                    perf.TopFaceCount++;
                }
                else
                {
                    foreach (var face in brep.Faces)
                    {
                        var faceBox = face.GetBoundingBox(accurate: true);
                        var faceCenterZ = faceBox.Center.Z;
                        var topTarget = bbox.Max.Z;
                        // A face counts as top when its bounding-box centre Z is within the band
                        // of the brep's max Z, which holds for a flat face at that height. Example
                        // with max Z 3000 and band 0.05: a face centred at 3000.02 qualifies, and
                        // a sloped face centred at 2950 does not.
                        if (Math.Abs(faceCenterZ - topTarget) >= docTolerance)
                        {
                            continue;
                        }
                        perf.TopFaceCount++;
                        var topCurves = face.DuplicateFace(duplicateMeshes: true).DuplicateEdgeCurves();
                        if (topCurves != null)
                        {
                            // Only the first joined curve is kept, and only if it is closed, so a
                            // face whose edges join into several curves contributes just one of
                            // them.
                            var topJoined = Curve.JoinCurves(topCurves, regionTolerance)
                                .FirstOrDefault();
                            if (topJoined != null && topJoined.IsClosed)
                            {
                                topLoops.Add(topJoined);
                                perf.TopEdgeCount++;
                            }
                        }
                    }
                }

                swTopEdge.Stop();
                perf.TopEdgeMs += swTopEdge.ElapsedMilliseconds;

                var swTopUnion = Stopwatch.StartNew();
                // Several top loops are merged by boolean union, while a single loop is only
                // copied.
                topUnionByIndex[i] = BuildClosedRegionUnion(topLoops, regionTolerance);
                swTopUnion.Stop();
                perf.TopUnionMs += swTopUnion.ElapsedMilliseconds;

                var bottomLoops = new List<Curve>();
                var swBottomEdge = Stopwatch.StartNew();
                var bottomContour = TryBuildClosedContourAtZ(brep, bbox.Min.Z, regionTolerance);
                if (bottomContour != null)
                {
                    bottomLoops.Add(bottomContour);
                    perf.BottomEdgeCount++;
                    perf.BottomFaceCount++;
                }
                else
                {
                    foreach (var face in brep.Faces)
                    {
                        var faceBox = face.GetBoundingBox(accurate: true);
                        var faceCenterZ = faceBox.Center.Z;
                        var bottomTarget = bbox.Min.Z;
                        if (Math.Abs(faceCenterZ - bottomTarget) >= docTolerance)
                        {
                            continue;
                        }
                        perf.BottomFaceCount++;
                        var bottomCurves = face.DuplicateFace(duplicateMeshes: true).DuplicateEdgeCurves();
                        if (bottomCurves != null)
                        {
                            var bottomJoined = Curve.JoinCurves(bottomCurves, regionTolerance)
                                .FirstOrDefault();
                            if (bottomJoined != null && bottomJoined.IsClosed)
                            {
                                bottomLoops.Add(bottomJoined);
                                perf.BottomEdgeCount++;
                            }
                        }
                    }
                }

                swBottomEdge.Stop();
                perf.BottomEdgeMs += swBottomEdge.ElapsedMilliseconds;

                // Left empty when no bottom loops were found; the per-level step then falls back
                // to the raw loops in bottomEdgesByIndex.
                var bottomUnion = Array.Empty<Curve>();
                if (bottomLoops.Count > 0)
                {
                    var swBottomUnion = Stopwatch.StartNew();
                    bottomUnion = BuildClosedRegionUnion(bottomLoops, regionTolerance);
                    swBottomUnion.Stop();
                    perf.BottomUnionMs += swBottomUnion.ElapsedMilliseconds;
                }

                bottomEdgesByIndex[i] = bottomLoops;
                bottomUnionByIndex[i] = bottomUnion;
            }
        }

        private static void CollectRegionsForInput(
            int i,
            List<BoundingBox> bboxes,
            double regionTolerance,
            Curve[][] topUnionByIndex,
            List<Curve>[] bottomEdgesByIndex,
            Curve[][] bottomUnionByIndex,
            Dictionary<string, Curve[]> diffCache,
            List<Curve> regions,
            RegionPerfStats perf)
        {
            var hasValidDifference = false;
            var bboxI = bboxes[i];
            var topUnionI = topUnionByIndex[i];
            for (var j = 0; j < bboxes.Count; j++)
            {
                if (i == j) continue;
                var bboxJ = bboxes[j];
                var shareZ = Math.Abs(bboxI.Max.Z - bboxJ.Min.Z) < regionTolerance;
                var overlapsInPlan = OverlapsInPlan(bboxI, bboxJ, regionTolerance);
                if (shareZ) perf.ShareZPairs++;
                if (overlapsInPlan) perf.OverlapPairs++;
                if (!shareZ || !overlapsInPlan) continue;

                var bottomLoops = bottomEdgesByIndex[j] ?? new List<Curve>();
                var bottomUnion = bottomUnionByIndex[j];

                if (topUnionI == null || bottomLoops == null || topUnionI.Length == 0 || bottomLoops.Count == 0)
                {
                    continue;
                }

                hasValidDifference = true;
                for (var topIndex = 0; topIndex < topUnionI.Length; topIndex++)
                {
                    var differenceSources = (bottomUnion != null && bottomUnion.Length > 0)
                        ? bottomUnion
                        : bottomLoops.ToArray();
                    for (var bottomIndex = 0; bottomIndex < differenceSources.Length; bottomIndex++)
                    {
                        perf.BooleanCandidatePairs++;
                        var pairKey = BuildCurvePairKey(topUnionI[topIndex], differenceSources[bottomIndex], regionTolerance);
                        Curve[] differences;
                        if (diffCache.TryGetValue(pairKey, out var cached))
                        {
                            perf.DiffCacheHits++;
                            differences = cached != null ? cached.Select(c => c?.DuplicateCurve()).Where(c => c != null).ToArray() : null;
                        }
                        else
                        {
                            var swDiff = Stopwatch.StartNew();
                            differences = CreateBooleanDifferenceRobust(
                                topUnionI[topIndex],
                                differenceSources[bottomIndex],
                                regionTolerance);
                            swDiff.Stop();
                            perf.DiffMs += swDiff.ElapsedMilliseconds;
                            perf.DiffCalls++;
                            perf.DiffCacheMisses++;
                            diffCache[pairKey] = differences != null ? differences.Select(c => c?.DuplicateCurve()).Where(c => c != null).ToArray() : null;
                        }
                        if (differences == null || differences.Length == 0)
                        {
                            continue;
                        }

                        foreach (var difference in differences)
                        {
                            if (difference.IsClosed)
                            {
                                regions.Add(difference);
                            }
                        }
                    }
                }
            }

            if (!hasValidDifference && topUnionI != null && topUnionI.Length > 0)
            {
                regions.AddRange(topUnionI);
            }
        }

        private static bool OverlapsInPlan(BoundingBox a, BoundingBox b, double tolerance)
        {
            if (!a.IsValid || !b.IsValid)
            {
                return false;
            }

            return a.Min.X <= b.Max.X + tolerance
                && a.Max.X >= b.Min.X - tolerance
                && a.Min.Y <= b.Max.Y + tolerance
                && a.Max.Y >= b.Min.Y - tolerance;
        }

        /// <summary>
        /// A null or empty list gives an empty array. One loop gives its copy, or an empty array if
        /// that loop is null, without calling the boolean. Two or more loops are unioned, and a
        /// null union result becomes empty. The output count can differ from the input count.
        /// </summary>
        private static Curve[] BuildClosedRegionUnion(List<Curve> loops, double tolerance)
        {
            if (loops == null || loops.Count == 0)
            {
                return Array.Empty<Curve>();
            }

            if (loops.Count == 1)
            {
                return loops[0] != null
                    ? new[] { loops[0].DuplicateCurve() }
                    : Array.Empty<Curve>();
            }

            return Curve.CreateBooleanUnion(loops, tolerance) ?? Array.Empty<Curve>();
        }

        private static string BuildCurvePairKey(Curve a, Curve b, double tolerance)
        {
            var aPlane = FacadeBlockEmissionService.BuildDeterministicPlacementPlane(a);
            var bPlane = FacadeBlockEmissionService.BuildDeterministicPlacementPlane(b);
            var aSig = FacadeBlockEmissionService.BuildDeterministicCurveSignature(a, aPlane, tolerance, includeOrientation: true);
            var bSig = FacadeBlockEmissionService.BuildDeterministicCurveSignature(b, bPlane, tolerance, includeOrientation: true);
            return aSig + "|" + bSig;
        }

        /// <summary>
        /// Finds the uncovered part of each roof level. Tops are grouped by the quantized max Z of
        /// their brep, and bottoms by the quantized min Z. At each top level, the union of all
        /// bottoms at that same level, meaning breps resting on it, is subtracted from the union of
        /// the tops there. Levels with no resting breps, or whose bottom union comes out empty,
        /// contribute their top union unchanged.
        /// </summary>
        private static void BuildRegionsByLevel(
            List<BoundingBox> bboxes,
            double regionTolerance,
            Curve[][] topUnionByIndex,
            List<Curve>[] bottomEdgesByIndex,
            Curve[][] bottomUnionByIndex,
            List<Curve> regions,
            RegionPerfStats perf)
        {
            if (bboxes == null || topUnionByIndex == null || regions == null)
            {
                return;
            }

            // The level quantum is the larger of ten times the tolerance and 0.1 mm in document
            // units. In a millimetre document with tolerance 0.05 it is 0.5. A top at 3000.2
            // (6000.4 → 6000) and a bottom at 2999.9 (5999.8 → 6000) then both bucket to 3000.0
            // and count as one level.
            var quantum = Math.Max(regionTolerance * 10.0, DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits(0.1));
            var topByDepth = new Dictionary<double, List<Curve>>();
            var bottomByDepth = new Dictionary<double, List<Curve>>();

            for (var i = 0; i < bboxes.Count; i++)
            {
                var bbox = bboxes[i];
                var topKey = QuantizeZ(bbox.Max.Z, quantum);
                var bottomKey = QuantizeZ(bbox.Min.Z, quantum);

                // Every input creates a top bucket even when its union is empty; empty buckets are
                // skipped in the level loop.
                if (!topByDepth.TryGetValue(topKey, out var topLoops))
                {
                    topLoops = new List<Curve>();
                    topByDepth[topKey] = topLoops;
                }

                var topUnion = topUnionByIndex[i];
                if (topUnion != null)
                {
                    topLoops.AddRange(topUnion.Where(c => c != null && c.IsValid));
                }

                if (!bottomByDepth.TryGetValue(bottomKey, out var bottomLoops))
                {
                    bottomLoops = new List<Curve>();
                    bottomByDepth[bottomKey] = bottomLoops;
                }

                var bottomUnion = bottomUnionByIndex[i];
                // The bottom union is preferred, and raw bottom loops are used only when no union
                // was built; null and invalid curves are filtered either way.
                if (bottomUnion != null && bottomUnion.Length > 0)
                {
                    bottomLoops.AddRange(bottomUnion.Where(c => c != null && c.IsValid));
                }
                else
                {
                    bottomLoops.AddRange(bottomEdgesByIndex[i]?.Where(c => c != null && c.IsValid) ?? Array.Empty<Curve>());
                }
            }

            // Levels are processed from lowest to highest, but the caller re-sorts the final list.
            var sortedZ = topByDepth.Keys.OrderBy(z => z).ToList();
            for (var levelIndex = 0; levelIndex < sortedZ.Count; levelIndex++)
            {
                var z = sortedZ[levelIndex];
                if (!topByDepth.TryGetValue(z, out var topLoops) || topLoops.Count == 0)
                {
                    continue;
                }

                // Tops at one level are unioned across breps, so adjacent roofs at the same height
                // merge into one region before any subtraction.
                var topLevelUnion = BuildClosedRegionUnion(topLoops, regionTolerance);
                if (topLevelUnion == null || topLevelUnion.Length == 0)
                {
                    continue;
                }

                if (!bottomByDepth.TryGetValue(z, out var bottomLoops) || bottomLoops == null || bottomLoops.Count == 0)
                {
                    regions.AddRange(topLevelUnion.Where(c => c != null && c.IsClosed));
                    continue;
                }

                var bottomLevelUnion = BuildClosedRegionUnion(bottomLoops, regionTolerance);
                if (bottomLevelUnion == null || bottomLevelUnion.Length == 0)
                {
                    regions.AddRange(topLevelUnion.Where(c => c != null && c.IsClosed));
                    continue;
                }

                // Each top piece is cut by every bottom loop in turn, and the pieces left after
                // one cut feed the next cut.
                for (var topIndex = 0; topIndex < topLevelUnion.Length; topIndex++)
                {
                    var currentRegions = new List<Curve> { topLevelUnion[topIndex] };
                    for (var bottomIndex = 0; bottomIndex < bottomLevelUnion.Length; bottomIndex++)
                    {
                        var nextRegions = new List<Curve>();
                        for (var i = 0; i < currentRegions.Count; i++)
                        {
                            perf.BooleanCandidatePairs++;
                            var swDiff = Stopwatch.StartNew();
                            var differences = CreateBooleanDifferenceRobust(
                                currentRegions[i],
                                bottomLevelUnion[bottomIndex],
                                regionTolerance);
                            swDiff.Stop();
                            perf.DiffMs += swDiff.ElapsedMilliseconds;
                            perf.DiffCalls++;
                            // A cut that returns nothing drops that piece. Once no pieces remain,
                            // the rest of the bottoms are skipped for this top.
                            if (differences == null || differences.Length == 0)
                            {
                                continue;
                            }

                            nextRegions.AddRange(differences.Where(c => c != null && c.IsValid));
                        }

                        currentRegions = nextRegions;
                        if (currentRegions.Count == 0)
                        {
                            break;
                        }
                    }

                    if (currentRegions.Count > 0)
                    {
                        // Only closed pieces become regions; open pieces left by a difference are
                        // dropped here.
                        regions.AddRange(currentRegions.Where(c => c != null && c.IsClosed));
                    }
                }
            }
        }

        /// <summary>
        /// Rounds to the nearest multiple of quantum, with halves going away from zero. The quantum
        /// is floored at 1e-9 so the division never uses zero. Example: z 1.25 with quantum 0.5
        /// scales to 2.5, rounds to 3 and gives 1.5.
        /// </summary>
        private static double QuantizeZ(double z, double quantum)
        {
            var q = Math.Max(quantum, 1e-9);
            return Math.Round(z / q, MidpointRounding.AwayFromZero) * q;
        }

        /// <summary>
        /// Slices the brep with a horizontal plane at z and returns the largest-area closed loop,
        /// or null. Each contour is copied and simplified, keeping the copy if simplification
        /// returns null. It is then stripped of short segments and, if still open, joined; loops
        /// that stay open or invalid are ignored. Any exception yields null, and the caller then
        /// falls back to face edges.
        /// </summary>
        private static Curve TryBuildClosedContourAtZ(Brep brep, double z, double tolerance)
        {
            try
            {
                if (brep == null || !brep.IsValid)
                {
                    return null;
                }

                var plane = new Plane(new Point3d(0, 0, z), Vector3d.ZAxis);
                var contours = Brep.CreateContourCurves(brep, plane);
                if (contours == null || contours.Length == 0)
                {
                    return null;
                }

                Curve best = null;
                // Starts below any possible area, so the first closed loop always wins, even one
                // with zero area.
                double bestArea = double.MinValue;
                foreach (var contour in contours)
                {
                    if (contour == null || !contour.IsValid)
                    {
                        continue;
                    }

                    var candidate = contour.DuplicateCurve();
                    candidate = candidate.Simplify(
                        CurveSimplifyOptions.All,
                        tolerance,
                        tolerance) ?? candidate;

                    // Removes segments shorter than the tolerance, with the threshold never below
                    // SqrtEpsilon.
                    candidate.RemoveShortSegments(Math.Max(tolerance, RhinoMath.SqrtEpsilon));
                    if (!candidate.IsClosed)
                    {
                        var joined = Curve.JoinCurves(new[] { candidate }, tolerance)
                            ?.FirstOrDefault(x => x != null && x.IsValid && x.IsClosed);
                        candidate = joined;
                    }

                    if (candidate == null || !candidate.IsValid || !candidate.IsClosed)
                    {
                        continue;
                    }

                    var area = Math.Abs(AreaMassProperties.Compute(candidate)?.Area ?? 0.0);
                    if (area > bestArea)
                    {
                        best = candidate;
                        bestArea = area;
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
        /// Subtracts subtractor from source and returns the first non-empty result of up to four
        /// attempts. The attempts are: as given, with the subtractor reversed, both projected flat
        /// onto world XY, and flat with the subtractor reversed. Flat results are lifted by the
        /// source's bounding-box centre Z, which puts them at the source's height when the source
        /// is horizontal. Null inputs, or every attempt failing, give an empty array.
        /// </summary>
        private static Curve[] CreateBooleanDifferenceRobust(Curve source, Curve subtractor, double tolerance)
        {
            if (source == null || subtractor == null)
            {
                return Array.Empty<Curve>();
            }

            var direct = Curve.CreateBooleanDifference(source, subtractor, tolerance);
            if (direct != null && direct.Length > 0)
            {
                return direct;
            }

            var reversedSubtractor = subtractor.DuplicateCurve();
            reversedSubtractor?.Reverse();
            if (reversedSubtractor != null)
            {
                var reversedDirect = Curve.CreateBooleanDifference(source, reversedSubtractor, tolerance);
                if (reversedDirect != null && reversedDirect.Length > 0)
                {
                    return reversedDirect;
                }
            }

            var sourceCopy = source.DuplicateCurve();
            var subtractorCopy = subtractor.DuplicateCurve();
            if (sourceCopy == null || subtractorCopy == null)
            {
                return direct ?? Array.Empty<Curve>();
            }

            // Projection onto WorldXY sets every Z to 0, which is why the results are translated
            // back afterwards.
            var worldPlaneTransform = Transform.PlanarProjection(Plane.WorldXY);
            sourceCopy.Transform(worldPlaneTransform);
            subtractorCopy.Transform(worldPlaneTransform);

            var planarResult = Curve.CreateBooleanDifference(sourceCopy, subtractorCopy, tolerance);
            if (planarResult == null || planarResult.Length == 0)
            {
                subtractorCopy.Reverse();
                planarResult = Curve.CreateBooleanDifference(sourceCopy, subtractorCopy, tolerance);
            }

            if (planarResult == null || planarResult.Length == 0)
            {
                return direct ?? Array.Empty<Curve>();
            }

            var originalZ = source.GetBoundingBox(accurate: true).Center.Z;
            var restoreTransform = Transform.Translation(0.0, 0.0, originalZ);
            for (var i = 0; i < planarResult.Length; i++)
            {
                planarResult[i]?.Transform(restoreTransform);
            }

            return planarResult;
        }

        /// <summary>
        /// Builds the cache key from each brep's exact bounding box, its face and edge counts, its
        /// vertex locations and its edge midpoints. Inputs share one cache entry only when all of
        /// these match.
        /// </summary>
        private static string BuildInputBrepsCacheKey(List<Brep> inputs, double tolerance)
        {
            // Null breps are skipped and the per-brep strings are sorted, so the key ignores input
            // order and nulls. Round-trip formatting means any change in a coordinate gives a
            // different key.
            if (inputs == null || inputs.Count == 0)
            {
                return null;
            }

            var signatures = new List<string>(inputs.Count);
            foreach (var brep in inputs)
            {
                if (brep == null)
                {
                    continue;
                }

                var bbox = brep.GetBoundingBox(accurate: true);
                var sig = string.Format(
                    CultureInfo.InvariantCulture,
                    "{0:R},{1:R},{2:R},{3:R},{4:R},{5:R}|f={6}|e={7}",
                    bbox.Min.X,
                    bbox.Min.Y,
                    bbox.Min.Z,
                    bbox.Max.X,
                    bbox.Max.Y,
                    bbox.Max.Z,
                    brep.Faces.Count,
                    brep.Edges.Count);
                var detail = new StringBuilder(sig);
                foreach (var vertex in brep.Vertices)
                {
                    var p = vertex.Location;
                    detail.Append(string.Format(CultureInfo.InvariantCulture, "|v={0:R},{1:R},{2:R}", p.X, p.Y, p.Z));
                }
                foreach (var edge in brep.Edges)
                {
                    var m = edge.PointAt(edge.Domain.Mid);
                    detail.Append(string.Format(CultureInfo.InvariantCulture, "|m={0:R},{1:R},{2:R}", m.X, m.Y, m.Z));
                }
                signatures.Add(detail.ToString());
            }

            if (signatures.Count == 0)
            {
                return null;
            }

            signatures.Sort(StringComparer.Ordinal);
            var sb = new StringBuilder();
            // The n= prefix records how many non-null breps contributed.
            sb.Append("n=").Append(signatures.Count.ToString(CultureInfo.InvariantCulture)).Append("|");
            for (var i = 0; i < signatures.Count; i++)
            {
                if (i > 0)
                {
                    sb.Append(';');
                }
                sb.Append(signatures[i]);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Returns input indexes sorted by a string built from quantized bounding-box corners, face
        /// and edge counts and the original index, or null when the two lists do not line up. The
        /// quantum is max(100 × tolerance, 0.001). With tolerance 0.05 it is 5, so a coordinate of
        /// 12.3 gives 2.46 → 2 → "10.000". Keys compare as ordinal strings, not numbers, so
        /// "10.000" sorts before "5.000". The zero-padded index breaks ties by original position.
        /// </summary>
        private static List<int> BuildDeterministicRoofInputOrdering(List<Brep> inputs, List<BoundingBox> bboxes, double tolerance)
        {
            if (inputs == null || bboxes == null || inputs.Count != bboxes.Count)
            {
                return null;
            }

            var quantum = Math.Max(tolerance * 100.0, 1e-3);
            string Q(double v) => (Math.Round(v / quantum, MidpointRounding.AwayFromZero) * quantum).ToString("F3", CultureInfo.InvariantCulture);
            var keys = new List<(int Index, string Key)>(inputs.Count);
            for (var i = 0; i < inputs.Count; i++)
            {
                var brep = inputs[i];
                var b = bboxes[i];
                var key = string.Join("|",
                    Q(b.Min.X), Q(b.Min.Y), Q(b.Min.Z),
                    Q(b.Max.X), Q(b.Max.Y), Q(b.Max.Z),
                    (brep?.Faces?.Count ?? 0).ToString(CultureInfo.InvariantCulture),
                    (brep?.Edges?.Count ?? 0).ToString(CultureInfo.InvariantCulture),
                    i.ToString("D4", CultureInfo.InvariantCulture));
                keys.Add((i, key));
            }

            keys.Sort((a, b) => StringComparer.Ordinal.Compare(a.Key, b.Key));
            var result = new List<int>(keys.Count);
            for (var i = 0; i < keys.Count; i++)
            {
                result.Add(keys[i].Index);
            }

            return result;
        }

        /// <summary>
        /// Reorders regions by a string key of bucketed centre Z, negated area, bucketed centre X
        /// and Y, and perimeter, each written as three-decimal text and compared ordinally. Null or
        /// invalid regions get no key and so are removed from the list. Because the comparison is
        /// textual, "-200.000" sorts before "-50.000" because '2' precedes '5', and "10.000"
        /// likewise sorts before "9.000".
        /// </summary>
        private static void SortRoofRegionsDeterministically(List<Curve> regions, double tolerance)
        {
            if (regions == null || regions.Count <= 1)
            {
                return;
            }

            var keyed = new List<(Curve Curve, string Key)>(regions.Count);
            for (var i = 0; i < regions.Count; i++)
            {
                var region = regions[i];
                if (region == null || !region.IsValid)
                {
                    continue;
                }

                var bbox = region.GetBoundingBox(accurate: true);
                // Centres are bucketed to max(10 × tolerance, 1e-6), so regions at nearly the same
                // height compare equal on depth and fall through to area.
                var depthQ = QuantizeForBucket(bbox.Center.Z, Math.Max(tolerance * 10.0, 1e-6));
                var areaProps = AreaMassProperties.Compute(region);
                var area = Math.Abs(areaProps?.Area ?? 0.0);
                var perim = region.GetLength();
                var cx = QuantizeForBucket(bbox.Center.X, Math.Max(tolerance * 10.0, 1e-6));
                var cy = QuantizeForBucket(bbox.Center.Y, Math.Max(tolerance * 10.0, 1e-6));
                var key = string.Format(
                    CultureInfo.InvariantCulture,
                    "{0:F3}|{1:F3}|{2:F3}|{3:F3}|{4:F3}",
                    depthQ,
                    -area,
                    cx,
                    cy,
                    perim);
                keyed.Add((region, key));
            }

            keyed.Sort((a, b) => StringComparer.Ordinal.Compare(a.Key, b.Key));
            regions.Clear();
            for (var i = 0; i < keyed.Count; i++)
            {
                regions.Add(keyed[i].Curve);
            }
        }

        /// <summary>
        /// Keeps the first of each set of matching closed loops and drops null, invalid and open
        /// ones. Curves are bucketed by quantized length, area and centroid, and each is compared
        /// in full only against curves already kept in its bucket. With tolerance 0.05 the length
        /// and coordinate steps are 0.5 and the area step is 2.5. Two near-identical loops whose
        /// values round to different steps land in different buckets, and both are kept.
        /// </summary>
        private static void RemoveExactDuplicateRoofRegions(List<Curve> regions, double tolerance)
        {
            if (regions == null || regions.Count <= 1)
            {
                return;
            }

            string Q(double v, double q) =>
                (Math.Round(v / q, MidpointRounding.AwayFromZero) * q).ToString("F6", CultureInfo.InvariantCulture);

            var filtered = new List<Curve>(regions.Count);
            var dedupGroups = new Dictionary<string, List<Curve>>(StringComparer.Ordinal);
            var lenQuantum = Math.Max(tolerance * 10.0, 1e-6);
            var areaQuantum = Math.Max(lenQuantum * lenQuantum * 10.0, 1e-6);
            var coordQuantum = Math.Max(tolerance * 10.0, 1e-6);
            for (var i = 0; i < regions.Count; i++)
            {
                var curve = regions[i];
                if (curve == null || !curve.IsValid || !curve.IsClosed)
                {
                    continue;
                }

                var area = AreaMassProperties.Compute(curve);
                var areaValue = Math.Abs(area?.Area ?? 0.0);
                // Falls back to the bounding-box centre when area properties cannot be computed.
                var centroid = area?.Centroid ?? curve.GetBoundingBox(accurate: true).Center;
                var signature = string.Join("|",
                    Q(curve.GetLength(), lenQuantum),
                    Q(areaValue, areaQuantum),
                    Q(centroid.X, coordQuantum),
                    Q(centroid.Y, coordQuantum),
                    Q(centroid.Z, coordQuantum));

                if (!dedupGroups.TryGetValue(signature, out var group))
                {
                    group = new List<Curve>();
                    dedupGroups[signature] = group;
                }

                // The first kept curve in a bucket absorbs every later curve that matches it.
                if (group.Any(b => AreCurvesGeometricallyEquivalent(curve, b, tolerance)))
                {
                    continue;
                }

                group.Add(curve);
                filtered.Add(curve);
            }

            regions.Clear();
            regions.AddRange(filtered);
        }

        /// <summary>
        /// Decides that two closed loops match using cheap checks first, then 24 points spaced
        /// evenly by arc length along a, each of which must lie within max(10 × tolerance, 1e-6) of
        /// b. With tolerance 0.05, lengths must agree within 0.5, areas within 0.25, box centres
        /// within 1.0 and sample points within 0.5. Sampling runs one way only, from a to b.
        /// </summary>
        private static bool AreCurvesGeometricallyEquivalent(Curve a, Curve b, double tolerance)
        {
            if (a == null || b == null || !a.IsValid || !b.IsValid || !a.IsClosed || !b.IsClosed)
            {
                return false;
            }

            var lengthDiff = Math.Abs(a.GetLength() - b.GetLength());
            var lengthTol = Math.Max(tolerance * 10.0, 1e-6);
            if (lengthDiff > lengthTol)
            {
                return false;
            }

            var areaA = Math.Abs(AreaMassProperties.Compute(a)?.Area ?? 0.0);
            var areaB = Math.Abs(AreaMassProperties.Compute(b)?.Area ?? 0.0);
            var areaTol = Math.Max(tolerance * tolerance * 100.0, 1e-6);
            if (Math.Abs(areaA - areaB) > areaTol)
            {
                return false;
            }

            var bboxA = a.GetBoundingBox(accurate: true);
            var bboxB = b.GetBoundingBox(accurate: true);
            if (!bboxA.IsValid || !bboxB.IsValid)
            {
                return false;
            }

            var centerDiff = bboxA.Center.DistanceTo(bboxB.Center);
            var centerTol = Math.Max(tolerance * 20.0, 1e-6);
            if (centerDiff > centerTol)
            {
                return false;
            }

            const int sampleCount = 24;
            for (var i = 0; i < sampleCount; i++)
            {
                var t = i / (double)sampleCount;
                var pointA = a.PointAtNormalizedLength(t);
                // A failed closest-point search counts as a mismatch.
                if (!b.ClosestPoint(pointA, out var paramB))
                {
                    return false;
                }

                var pointB = b.PointAt(paramB);
                if (pointA.DistanceTo(pointB) > Math.Max(tolerance * 10.0, 1e-6))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Drops any closed loop that lies inside a larger loop at about the same height, leaving
        /// the outer outlines. For region i, each still-kept j is tried as an outer. Their depth
        /// buckets must agree within depthTol, j's box must contain i's, j's area must exceed i's
        /// by more than areaTol, and 16 sampled points of i must be inside or on j in plan. A
        /// region already dropped is no longer tried as an outer for later ones.
        /// </summary>
        private static void RemoveContainedRoofRegions(List<Curve> regions, double tolerance)
        {
            if (regions == null || regions.Count <= 1)
            {
                return;
            }

            var keep = Enumerable.Repeat(true, regions.Count).ToArray();
            var depthTol = Math.Max(tolerance * 10.0, 1e-6);
            var areaTol = Math.Max(tolerance * tolerance * 100.0, 1e-6);

            for (var i = 0; i < regions.Count; i++)
            {
                var inner = regions[i];
                if (!keep[i] || inner == null || !inner.IsValid || !inner.IsClosed)
                {
                    continue;
                }

                var innerBox = inner.GetBoundingBox(accurate: true);
                if (!innerBox.IsValid)
                {
                    continue;
                }

                var innerArea = Math.Abs(AreaMassProperties.Compute(inner)?.Area ?? 0.0);
                var innerDepth = QuantizeForBucket(innerBox.Center.Z, depthTol);

                for (var j = 0; j < regions.Count; j++)
                {
                    if (i == j || !keep[j])
                    {
                        continue;
                    }

                    var outer = regions[j];
                    if (outer == null || !outer.IsValid || !outer.IsClosed)
                    {
                        continue;
                    }

                    var outerBox = outer.GetBoundingBox(accurate: true);
                    if (!outerBox.IsValid)
                    {
                        continue;
                    }

                    // The bucketed centre heights may differ by up to depthTol and still count as
                    // the same level.
                    if (Math.Abs(innerDepth - QuantizeForBucket(outerBox.Center.Z, depthTol)) > depthTol)
                    {
                        continue;
                    }

                    if (!outerBox.Contains(innerBox))
                    {
                        continue;
                    }

                    var outerArea = Math.Abs(AreaMassProperties.Compute(outer)?.Area ?? 0.0);
                    // Requiring a strictly larger area keeps two equal loops from removing each
                    // other.
                    if (outerArea <= innerArea + areaTol)
                    {
                        continue;
                    }

                    if (IsCurveContainedInCurve(inner, outer, tolerance))
                    {
                        keep[i] = false;
                        break;
                    }
                }
            }

            if (keep.All(v => v))
            {
                return;
            }

            var filtered = new List<Curve>(regions.Count);
            for (var i = 0; i < regions.Count; i++)
            {
                // When nothing was marked, the early return above leaves null, invalid or open
                // entries in place; when something was, this pass drops them too.
                if (!keep[i] || regions[i] == null || !regions[i].IsValid || !regions[i].IsClosed)
                {
                    continue;
                }

                filtered.Add(regions[i]);
            }

            regions.Clear();
            regions.AddRange(filtered);
        }

        /// <summary>
        /// Samples 16 points at even arc-length fractions of inner and requires each to be inside
        /// or on outer, tested in the world XY plane with the given tolerance. The test works in
        /// plan and ignores height.
        /// </summary>
        private static bool IsCurveContainedInCurve(Curve inner, Curve outer, double tolerance)
        {
            if (inner == null || outer == null || !inner.IsValid || !outer.IsValid || !inner.IsClosed || !outer.IsClosed)
            {
                return false;
            }

            const int sampleCount = 16;
            for (var i = 0; i < sampleCount; i++)
            {
                var t = i / (double)sampleCount;
                var p = inner.PointAtNormalizedLength(t);
                var containment = outer.Contains(p, Plane.WorldXY, tolerance);
                if (containment != PointContainment.Inside && containment != PointContainment.Coincident)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Same rounding as QuantizeZ: nearest multiple, halves away from zero, quantum floored at
        /// 1e-9.
        /// </summary>
        private static double QuantizeForBucket(double value, double quantum)
        {
            var q = Math.Max(quantum, 1e-9);
            return Math.Round(value / q, MidpointRounding.AwayFromZero) * q;
        }

        /// <summary>
        /// Moves a copy of the curve from its placement plane to world XY, so the key describes
        /// shape rather than position. It then joins the helper's rotation-invariant signature,
        /// computed with the area, to the perimeter rounded by QuantizeStable to max(10 ×
        /// tolerance, SqrtEpsilon). A null or invalid curve gives an empty string, and a blank
        /// helper result leaves only the per= part. Example: tolerance 0.05 and perimeter 1234.37
        /// give 2468.74 → 2469 → per=1234.500000.
        /// </summary>
        private static string BuildRoofShapeKey(Curve curve, Plane placementPlane, double tolerance)
        {
            if (curve == null || !curve.IsValid)
            {
                return string.Empty;
            }

            var worldPlaneV2 = curve.DuplicateCurve();
            if (worldPlaneV2 == null || !worldPlaneV2.IsValid)
            {
                return string.Empty;
            }

            worldPlaneV2.Transform(Transform.PlaneToPlane(placementPlane, Plane.WorldXY));
            var area = Math.Abs(AreaMassProperties.Compute(worldPlaneV2)?.Area ?? 0.0);
            var perimeter = worldPlaneV2.GetLength();
            var lengthQuantum = Math.Max(tolerance * 10.0, RhinoMath.SqrtEpsilon);
            string QLen(double value) => QuantizeStable(value, lengthQuantum).ToString("F6", CultureInfo.InvariantCulture);
            var rotationInvariantShapeKey = PlateCurveSignatureHelpers.BuildRotationInvariantPlateSignature(worldPlaneV2, area, tolerance);
            var perimeterKey = "per=" + QLen(perimeter);
            if (!string.IsNullOrWhiteSpace(rotationInvariantShapeKey))
            {
                return rotationInvariantShapeKey + "|" + perimeterKey;
            }
            return perimeterKey;
        }

        /// <summary>
        /// Keys a placement by the plane's origin and the direction of its X axis in plan, so two
        /// regions at the same spot with the same heading collide. The origin uses steps of max(10
        /// × tolerance, 1e-6), and the flattened unit X axis uses steps of 1e-6. Example with
        /// tolerance 0.05: an origin X of 10.2 gives 20.4 → 20 → 10.000000, while 10.3 gives 20.6 →
        /// 21 → 10.500000. An invalid plane yields an empty key.
        /// </summary>
        private static string BuildRoofPlacementKey(Plane placementPlane, double tolerance)
        {
            string Q(double value, double quantum) => QuantizeStable(value, quantum).ToString("F6", CultureInfo.InvariantCulture);
            if (!placementPlane.IsValid)
            {
                return string.Empty;
            }

            var originQuantum = Math.Max(tolerance * 10.0, 1e-6);
            var axisQuantum = 1e-6;
            var xAxis = placementPlane.XAxis;
            xAxis.Z = 0.0;
            // An X axis pointing straight up flattens to zero length, so Unitize fails and world X
            // is used instead.
            if (!xAxis.IsValid || !xAxis.Unitize())
            {
                xAxis = Vector3d.XAxis;
            }

            return string.Join("|",
                Q(placementPlane.OriginX, originQuantum),
                Q(placementPlane.OriginY, originQuantum),
                Q(placementPlane.OriginZ, originQuantum),
                Q(xAxis.X, axisQuantum),
                Q(xAxis.Y, axisQuantum));
        }

        /// <summary>
        /// Returns cw or ccw for the winding of the loop as seen in its own placement frame. Bad
        /// input, or a winding that cannot be determined, gives na.
        /// </summary>
        private static string BuildRoofOrientationToken(Curve curve, Plane placementPlane)
        {
            if (curve == null || !curve.IsValid || !curve.IsClosed || !placementPlane.IsValid)
            {
                return "na";
            }

            var localCurve = curve.DuplicateCurve();
            if (localCurve == null || !localCurve.IsValid)
            {
                return "na";
            }

            localCurve.Transform(Transform.PlaneToPlane(placementPlane, Plane.WorldXY));
            var orientation = localCurve.ClosedCurveOrientation(Plane.WorldXY);
            if (orientation == CurveOrientation.Clockwise)
            {
                return "cw";
            }
            if (orientation == CurveOrientation.CounterClockwise)
            {
                return "ccw";
            }

            return "na";
        }

        /// <summary>
        /// Writes trace output only when GARRIZO_E2E_REPORT_PATH is set. Lines go to files in that
        /// path's directory. Any failure is swallowed so tracing never stops the operation.
        /// </summary>
        private static void WriteRoofSignatureTokenTrace(FacadeZone context, double tolerance, Dictionary<string, int> shapeKeyCounts, Dictionary<string, string> shapeKeySamples)
        {
            try
            {
                var reportPath = System.Environment.GetEnvironmentVariable("GARRIZO_E2E_REPORT_PATH");
                var reportDir = string.IsNullOrWhiteSpace(reportPath) ? null : System.IO.Path.GetDirectoryName(reportPath);
                // Nothing is written when no shape keys were recorded.
                if (string.IsNullOrWhiteSpace(reportDir) || shapeKeyCounts == null || shapeKeyCounts.Count == 0)
                {
                    return;
                }

                var tracePath = System.IO.Path.Combine(reportDir, "facade-signature-token-trace.log");
                var zoneName = context?.Name ?? "unknown";
                var buildingName = context?.Building?.Name ?? "unknown";
                // Every shape key is written, ranked by region count with the largest first and
                // ties broken by key in ordinal order.
                var topShapes = shapeKeyCounts
                    .OrderByDescending(kv => kv.Value)
                    .ThenBy(kv => kv.Key, StringComparer.Ordinal)
                    .ToList();

                ReleaseLog.AppendAllText(
                    tracePath,
                    $"{System.DateTimeOffset.Now:O} [GarriZo][Facade][SigTrace] op={nameof(CreateRoofBlockOperation)} building={buildingName} zone={zoneName} unique_shape_keys={shapeKeyCounts.Count} tol={tolerance.ToString("F6", CultureInfo.InvariantCulture)}{System.Environment.NewLine}");

                for (var i = 0; i < topShapes.Count; i++)
                {
                    var shapeKey = topShapes[i].Key;
                    // A key with no sample prints an empty raw field.
                    _ = shapeKeySamples.TryGetValue(shapeKey, out var normalized);
                    ReleaseLog.AppendAllText(
                        tracePath,
                        $"{System.DateTimeOffset.Now:O} [GarriZo][Facade][SigTrace] op={nameof(CreateRoofBlockOperation)} rank={i} count={topShapes[i].Value} key={shapeKey} raw={(normalized ?? string.Empty)}{System.Environment.NewLine}");
                }
            }
            catch
            {
                // ignore tracing failure
            }
        }

        /// <summary>
        /// Appends one line per region to facade-roof-region-signature.log next to the report path,
        /// giving the region's key, area, perimeter, segment count and bounding box. Does nothing
        /// unless the environment variable holds a path with a directory part, and swallows any
        /// exception.
        /// </summary>
        private static void WriteRoofRegionSignatureRecord(FacadeZone context, int regionIndex, string shapeKey, Curve curve, double tolerance)
        {
            try
            {
                var reportPath = System.Environment.GetEnvironmentVariable("GARRIZO_E2E_REPORT_PATH");
                var reportDir = string.IsNullOrWhiteSpace(reportPath) ? null : System.IO.Path.GetDirectoryName(reportPath);
                if (string.IsNullOrWhiteSpace(reportDir) || curve == null || !curve.IsValid)
                {
                    return;
                }

                var area = Math.Abs(AreaMassProperties.Compute(curve)?.Area ?? 0.0);
                var per = curve.GetLength();
                var bbox = curve.GetBoundingBox(accurate: true);
                var segments = curve.DuplicateSegments()?.Length ?? 0;
                var tracePath = System.IO.Path.Combine(reportDir, "facade-roof-region-signature.log");
                var zoneName = context?.Name ?? "unknown";
                var buildingName = context?.Building?.Name ?? "unknown";

                ReleaseLog.AppendAllText(
                    tracePath,
                    $"{System.DateTimeOffset.Now:O} [GarriZo][Facade][RoofRegionSig] building={buildingName} zone={zoneName} idx={regionIndex.ToString(CultureInfo.InvariantCulture)} key={shapeKey ?? string.Empty} area={area.ToString("F6", CultureInfo.InvariantCulture)} per={per.ToString("F6", CultureInfo.InvariantCulture)} segs={segments.ToString(CultureInfo.InvariantCulture)} bboxMin=({bbox.Min.X.ToString("F3", CultureInfo.InvariantCulture)},{bbox.Min.Y.ToString("F3", CultureInfo.InvariantCulture)},{bbox.Min.Z.ToString("F3", CultureInfo.InvariantCulture)}) bboxMax=({bbox.Max.X.ToString("F3", CultureInfo.InvariantCulture)},{bbox.Max.Y.ToString("F3", CultureInfo.InvariantCulture)},{bbox.Max.Z.ToString("F3", CultureInfo.InvariantCulture)}) tol={tolerance.ToString("F6", CultureInfo.InvariantCulture)}{System.Environment.NewLine}");
            }
            catch
            {
                // ignore tracing failure
            }
        }

        /// <summary>
        /// Rounds to the nearest multiple of quantum after nudging the scaled value away from zero
        /// by one billionth of its size, at least 1e-9. A value sitting a rounding error below a
        /// half therefore still rounds away from zero. Example: 1250 with quantum 500 scales to
        /// 2.5, nudges to about 2.5000000025, rounds to 3 and returns 1500; −1250 gives −1500. The
        /// quantum is floored at 1e-12.
        /// </summary>
        private static double QuantizeStable(double value, double quantum)
        {
            var safeQuantum = Math.Max(quantum, 1e-12);
            var scaled = value / safeQuantum;
            var epsilon = 1e-9 * Math.Max(1.0, Math.Abs(scaled));
            var nudged = scaled + (scaled >= 0.0 ? epsilon : -epsilon);
            return Math.Round(nudged, MidpointRounding.AwayFromZero) * safeQuantum;
        }

        /// <summary>
        /// Sorts the extracted regions into size bins of quantized perimeter and area. It then
        /// appends a header line and the 25 most frequent bins at most to
        /// facade-region-generation-trace.log beside the report path. With tolerance 0.05 the
        /// perimeter step is 0.5 and the area step is 2.5. Does nothing without the environment
        /// variable and swallows any exception.
        /// </summary>
        private static void WriteRoofRegionGenerationTrace(FacadeZone context, List<Curve> regions, double tolerance)
        {
            try
            {
                var reportPath = System.Environment.GetEnvironmentVariable("GARRIZO_E2E_REPORT_PATH");
                var reportDir = string.IsNullOrWhiteSpace(reportPath) ? null : System.IO.Path.GetDirectoryName(reportPath);
                if (string.IsNullOrWhiteSpace(reportDir))
                {
                    return;
                }

                var tracePath = System.IO.Path.Combine(reportDir, "facade-region-generation-trace.log");
                var zoneName = context?.Name ?? "unknown";
                var buildingName = context?.Building?.Name ?? "unknown";
                var outputRegions = regions ?? new List<Curve>();
                var quantum = Math.Max(tolerance * 10.0, 1e-6);
                var areaQuantum = Math.Max(quantum * quantum * 10.0, 1e-6);
                var countsByBin = new Dictionary<string, int>(StringComparer.Ordinal);

                for (var i = 0; i < outputRegions.Count; i++)
                {
                    var curve = outputRegions[i];
                    if (curve == null || !curve.IsValid)
                    {
                        continue;
                    }

                    var perimeter = curve.GetLength();
                    var area = Math.Abs(AreaMassProperties.Compute(curve)?.Area ?? 0.0);
                    var sizeKey = "per=" + QuantizeStable(perimeter, quantum).ToString("F3", CultureInfo.InvariantCulture) +
                                  "|area=" + QuantizeStable(area, areaQuantum).ToString("F3", CultureInfo.InvariantCulture);
                    if (!countsByBin.ContainsKey(sizeKey))
                    {
                        countsByBin[sizeKey] = 0;
                    }
                    countsByBin[sizeKey]++;
                }

                ReleaseLog.AppendAllText(
                    tracePath,
                    $"{System.DateTimeOffset.Now:O} [GarriZo][Facade][RegionGen] op={nameof(CreateRoofBlockOperation)} building={buildingName} zone={zoneName} region_count={outputRegions.Count} unique_bins={countsByBin.Count} tol={tolerance.ToString("F6", CultureInfo.InvariantCulture)}{System.Environment.NewLine}");
                foreach (var pair in countsByBin.OrderByDescending(k => k.Value).ThenBy(k => k.Key, StringComparer.Ordinal).Take(25))
                {
                    ReleaseLog.AppendAllText(
                        tracePath,
                        $"{System.DateTimeOffset.Now:O} [GarriZo][Facade][RegionGen] op={nameof(CreateRoofBlockOperation)} count={pair.Value} bin={pair.Key}{System.Environment.NewLine}");
                }
            }
            catch
            {
                // ignore tracing failure
            }
        }

        /// <summary>
        /// Mutable counters passed by reference through the region stages. The millisecond fields
        /// accumulate Stopwatch readings, and all fields end up in the region profile string.
        /// </summary>
        private sealed class RegionPerfStats
        {
            public long BboxMs;
            public long TopEdgeMs;
            public long TopUnionMs;
            public long BottomEdgeMs;
            public long BottomUnionMs;
            public long DiffMs;
            public int TopFaceCount;
            public int BottomFaceCount;
            public int TopEdgeCount;
            public int BottomEdgeCount;
            public int DiffCalls;
            public int DiffCacheHits;
            public int DiffCacheMisses;
            public int ShareZPairs;
            public int OverlapPairs;
            public int BooleanCandidatePairs;
        }
    }
}
