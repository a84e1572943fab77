/*
 * Turns each window panel produced by the panel division step into a mullion frame block. The
 * panel's outer boundary is offset on its surface by the width, the panel is cut along that curve,
 * and the border piece is kept and thickened by the depth into a solid. Execute walks the
 * dependency's block instances, skips non-window or out-of-range ones, and hands a definition key
 * plus a geometry factory to the emission pipeline. A static curve cache keyed on rounded brep
 * geometry lets matching panels reuse an extracted outer loop. Counts and timings gathered along
 * the way are packed into a profile detail string, which ConsumeProfileDetail hands out once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using GarriZo.Core.Validation;
using GarriZo.Facade.Operation_Interfaces;
using GarriZo.Parameter_Interfaces;
using Rhino;
using Rhino.Geometry;


namespace GarriZo.Facade.Operations
{
    /// <summary>
    /// Creates mullions from glazing panel surfaces.
    /// </summary>
    public class SimpleMullionsBlockOperation : NonBaseOperation, IFacadeProfileDetailProvider
	{
		public override string Name => "SimpleMullionsBlockOperation";
		public override string Description => "Create mullions from glazing panel surfaces.";
		/// <summary>
		/// Execute reads block instances, definitions and window flags from this dependency.
		/// </summary>
		public static Type[] RequiredDependencies()
		{
			return new[] { typeof(PanelDivisionBaseOperation) };
		}
		/// <summary>
		/// Used as the offset distance from the panel's outer edge along its surface, so it sets
		/// the mullion face width; it is part of both the definition key and the curve cache key.
		/// </summary>
		private DoubleParameter _width;
		/// <summary>
		/// Used as the thickness of the solid offset; unlike the width, it is not part of the
		/// definition key.
		/// </summary>
		private DoubleParameter _depth;
		/// <summary>
		/// Cleared by ResetData, at the start of Execute and by ConsumeProfileDetail, and set again
		/// only when Execute gets past its input check.
		/// </summary>
		private string _lastProfileDetail;
		/// <summary>
		/// Leaves the width and depth parameters null, so Execute on an instance built this way
		/// reports missing inputs and returns.
		/// </summary>
		public SimpleMullionsBlockOperation()
		{
		}

		public SimpleMullionsBlockOperation(
			FacadeCompositeOperation parentOperation,
			LayerUtils layerUtils)
		{
			LayerUtils = layerUtils;
			_width = new DoubleParameter(
				"Width",
				"Width",
				"The width of the mullions.", this,
				40, 0, 1000);

			_depth = new DoubleParameter(
				"Depth",
				"Depth",
				"The depth of the mullions.", this,
				40, 0, 1000);

			ParentOperation = parentOperation;
		}

		public override List<IUIParameter> GetParameters()
		{
			return new List<IUIParameter> { _width, _depth };
		}

		protected override void ResetData()
		{
			_lastProfileDetail = null;
		}

		/// <summary>
		/// Hands the detail out once: a second call before the next Execute gets null.
		/// </summary>
		public string ConsumeProfileDetail()
		{
			string value = _lastProfileDetail;
			_lastProfileDetail = null;
			return value;
		}

		/// <summary>
		/// Static, so entries are shared by every instance of the class and survive across runs;
		/// ResetData does not touch it.
		/// </summary>
		private static readonly Dictionary<string, Curve> _outerLoopCurveCache = new Dictionary<string, Curve>(StringComparer.Ordinal);

		/// <summary>
		/// On a hit with a valid cached curve it returns a copy, so callers can change the result
		/// without changing the cache. On a miss it takes the face's outer loop, or, if that fails,
		/// joins all valid edge curves and keeps the first joined curve. A valid result is stored
		/// as a copy while the uncopied curve is returned. When both routes fail it returns null
		/// and nothing is cached.
		/// </summary>
		private static Curve GetOrCreateOuterLoopCurve(
			Brep brep,
			BrepFace face,
			double width,
			double tolerance,
			out bool cacheHit)
		{
			cacheHit = false;
			if (brep == null || face == null) return null;

			// A null or blank key, which only a null brep gives here, just bypasses the cache.
			var key = BuildOuterLoopCurveCacheKey(brep, width, tolerance);
			if (!string.IsNullOrWhiteSpace(key) &&
				_outerLoopCurveCache.TryGetValue(key, out var cachedCurve) &&
				cachedCurve != null &&
				cachedCurve.IsValid)
			{
				cacheHit = true;
				return cachedCurve.DuplicateCurve();
			}

			var outerLoop = face.Loops.FirstOrDefault(l => l.LoopType == BrepLoopType.Outer)?.To3dCurve();
			if (outerLoop == null || !outerLoop.IsValid)
			{
				var edgeCurves = brep.Edges
					.Where(e => e?.EdgeCurve != null && e.EdgeCurve.IsValid)
					.Select(e => e.EdgeCurve)
					.ToList();
				if (edgeCurves.Count > 0)
				{
					outerLoop = Curve.JoinCurves(edgeCurves, tolerance).FirstOrDefault();
				}
			}

			if (outerLoop == null || !outerLoop.IsValid) return null;

			if (!string.IsNullOrWhiteSpace(key))
			{
				_outerLoopCurveCache[key] = outerLoop.DuplicateCurve();
			}

			return outerLoop;
		}

		/// <summary>
		/// Returns null only for a null brep. Edges are listed in the brep's own edge order, so the
		/// same shape with edges numbered differently gives a different key.
		/// </summary>
		private static string BuildOuterLoopCurveCacheKey(Brep brep, double width, double tolerance)
		{
			if (brep == null) return null;
			var bb = brep.GetBoundingBox(true);
			// The key holds width, tolerance, the bounding box rounded to 3 decimals, the face
			// and edge counts, and the start, mid and end points of every edge rounded to 3
			// decimals. Two breps that match on all of these get the same cached curve.
			return string.Join("|",
				Math.Round(width, 3),
				Math.Round(tolerance, 6),
				Math.Round(bb.Min.X, 3), Math.Round(bb.Min.Y, 3), Math.Round(bb.Min.Z, 3),
				Math.Round(bb.Max.X, 3), Math.Round(bb.Max.Y, 3), Math.Round(bb.Max.Z, 3),
				brep.Faces.Count, brep.Edges.Count,
				string.Join(";", brep.Edges.Select(e =>
					RoundPointForKey(e.PointAtStart) + "/" + RoundPointForKey(e.PointAt(e.Domain.Mid)) + "/" + RoundPointForKey(e.PointAtEnd))));
		}

		/// <summary>
		/// Rounding to 3 decimals keeps tiny coordinate noise out of the key; for example (1.00049,
		/// 2, 3) becomes "1,2,3".
		/// </summary>
		private static string RoundPointForKey(Point3d p)
		{
			return $"{Math.Round(p.X, 3)},{Math.Round(p.Y, 3)},{Math.Round(p.Z, 3)}";
		}

		protected override void Execute(FacadeZone context)
		{
			// Clearing first means an early return below leaves no detail from a previous run.
			_lastProfileDetail = null;
			var dependency = GetDependency<PanelDivisionBaseOperation>();
			var emissionService = new FacadeBlockEmissionService(this, context);
			// An instance made with the parameterless constructor fails here because its
			// parameters are null.
			if (dependency == null || _width == null || _depth == null)
			{
				ReportIssue(RebuildErrorCode.InvalidInput, "Simple mullions: missing required inputs.", "");
				return;
			}

			var operationSuccess = false;
			var failures = 0;
			var skippedNonWindow = 0;
			var processed = 0;
			var totalInputEdges = 0;
			var totalInputFaces = 0;
			var totalOffsetCurves = 0;
			long joinMsTotal = 0;
			long offsetOnSurfaceMsTotal = 0;
			long splitMsTotal = 0;
			long outerSelectMsTotal = 0;
			long offsetBrepMsTotal = 0;
			long addBlockMsTotal = 0;
			long maxOffsetOnSurfaceMs = 0;
			long maxSplitMs = 0;
			var maxOffsetOnSurfaceIndex = -1;
			var maxSplitIndex = -1;
			var slowOffsetGt100Ms = 0;
			var slowOffsetGt500Ms = 0;
			var outerLoopCacheHits = 0;
			var outerLoopCacheMisses = 0;
			var sourceIdentityReplays = 0;
			var defKeyReplays = 0;
			var payloadFactoryReplays = 0;
			var displayTags = new List<string> { "metal" };
			// Width and sizes in the key snap to the larger of 1 mm and ten times the facade
			// tolerance, so panels whose sizes differ by less than about one step share a
			// definition key.
			var keyQuantum = Math.Max(
				DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits(1.0),
				FacadeOperation.GetFacadeGeometryTolerance(0.1, 1.0) * 10.0);

			var instanceCount = dependency.FacadeBlockInstances.Count;
			for (var i = 0; i < instanceCount; i++)
			{
				var instance = dependency.FacadeBlockInstances[i];
				var sourceDefinitionIndex = instance.DefinitionIndex;
				// Instances pointing outside the definition list are skipped without being counted
				// as failures or as non-windows.
				if (sourceDefinitionIndex < 0 || sourceDefinitionIndex >= dependency.FacadeBlockDefinitions.Count)
				{
					continue;
				}
				// A definition with no entry in IsWindow counts as not a window.
				var isWindowDefinition = sourceDefinitionIndex < dependency.IsWindow.Count
					&& dependency.IsWindow[sourceDefinitionIndex];
				if (!isWindowDefinition)
				{
					skippedNonWindow++;
					continue;
				}
				processed++;
				// Transforming the world XY plane by the instance transform gives the placement
				// plane handed to the emission pipeline.
				var transformToLocal = Plane.WorldXY;
				transformToLocal.Transform(instance.Transform);
				var sourceDefinition = dependency.FacadeBlockDefinitions[sourceDefinitionIndex];
				// Only the first local brep of the definition is used; when it is missing, the
				// bounds are empty and all three sizes are zero.
				var sourceBrep = sourceDefinition?.LocalCanonicalBreps?.Count > 0
					? sourceDefinition.LocalCanonicalBreps[0]
					: null;
				var sourceBounds = sourceBrep?.GetBoundingBox(true) ?? BoundingBox.Empty;
				var sizeX = sourceBounds.IsValid ? Math.Abs(sourceBounds.Max.X - sourceBounds.Min.X) : 0.0;
				var sizeY = sourceBounds.IsValid ? Math.Abs(sourceBounds.Max.Y - sourceBounds.Min.Y) : 0.0;
				var sizeZ = sourceBounds.IsValid ? Math.Abs(sourceBounds.Max.Z - sourceBounds.Min.Z) : 0.0;
				var quantizedWidth = QuantizeStable(_width.Value, keyQuantum);
				var quantizedSizeX = QuantizeStable(sizeX, keyQuantum);
				var quantizedSizeY = QuantizeStable(sizeY, keyQuantum);
				var quantizedSizeZ = QuantizeStable(sizeZ, keyQuantum);
				// The key is built from the quantized width, the panel's bounding box size and the
				// source definition, so only panels of one definition share a mullion definition;
				// depth is not part of the key.
				var defKey = FacadeSignatureService.BuildKey(Name, new[]
				{
					new FacadeSignatureParam("w", quantizedWidth),
					new FacadeSignatureParam("sx", quantizedSizeX),
					new FacadeSignatureParam("sy", quantizedSizeY),
					new FacadeSignatureParam("sz", quantizedSizeZ),
					new FacadeSignatureParam("src", FacadeParentIdentity.BuildSourceToken(sourceDefinition?.DefinitionKey, "def:", "idx:", sourceDefinitionIndex))
				});
				// Per-instance key passed to the pipeline; the same index i is what the
				// slowest-offset and slowest-split indices record.
				var sourceDefinitionKey = $"panel_instance_{i}";
				var addBlockWatch = Stopwatch.StartNew();
				// The lambda builds the mullion geometry. Counters and timers inside it change
				// only when the pipeline invokes it, and a null return means no geometry for this
				// instance.
				var emission = FacadeEmissionPipeline.EmitRawDefinitionInstance(
					emissionService,
					defKey,
					transformToLocal,
					() =>
					{
						if (sourceDefinition?.LocalCanonicalBreps == null || sourceDefinition.LocalCanonicalBreps.Count == 0 ||
							sourceDefinition.LocalCanonicalBreps[0] == null)
						{
							ReportRecoverableIssue(RebuildErrorCode.OperationFailed, "Simple mullions: source definition brep was missing.", "");
							return null;
						}

						var input0 = sourceDefinition.LocalCanonicalBreps[0].DuplicateBrep();
						if (input0 == null)
						{
							ReportRecoverableIssue(RebuildErrorCode.OperationFailed, "Simple mullions: input panel brep was null.", "");
							return null;
						}
						// Counts only edges whose curves are valid, while every face is counted.
						totalInputEdges += input0.Edges.Where(e => e.EdgeCurve.IsValid).Select(e => e.EdgeCurve).Count();
						totalInputFaces += input0.Faces.Count;
						// Only the first face is offset on and split, even when the brep has
						// several.
						var face0 = input0.Faces.Count > 0 ? input0.Faces[0] : null;
						if (face0 == null)
						{
							ReportRecoverableIssue(RebuildErrorCode.OperationFailed, "Simple mullions: panel brep had no face.", "");
							return null;
						}

						var joinWatch = Stopwatch.StartNew();
						Curve outerLoopCurve;
						var cacheHit = false;
						outerLoopCurve = GetOrCreateOuterLoopCurve(
							input0,
							face0,
							_width.Value,
							FacadeOperation.GetFacadeGeometryTolerance(0.05, 1.0),
							out cacheHit);
						joinWatch.Stop();
						joinMsTotal += joinWatch.ElapsedMilliseconds;
						if (cacheHit) outerLoopCacheHits++; else outerLoopCacheMisses++;
						if (outerLoopCurve == null)
						{
							ReportRecoverableIssue(RebuildErrorCode.OperationFailed, "Simple mullions: failed to join panel edges.", "");
							return null;
						}

						var offsetWatch = Stopwatch.StartNew();
						// The offset curve marks the inner edge of the mullion strip, one width
						// away from the panel boundary.
						var offsetCurves = outerLoopCurve.OffsetOnSurface(face0, _width.Value, FacadeOperation.GetFacadeGeometryTolerance(0.05, 1.0));
						offsetWatch.Stop();
						offsetOnSurfaceMsTotal += offsetWatch.ElapsedMilliseconds;
						if (offsetWatch.ElapsedMilliseconds > maxOffsetOnSurfaceMs)
						{
							maxOffsetOnSurfaceMs = offsetWatch.ElapsedMilliseconds;
							maxOffsetOnSurfaceIndex = i;
						}
						// The bands do not overlap: a 600 ms offset counts only above 500, and a
						// 200 ms one only above 100.
						if (offsetWatch.ElapsedMilliseconds > 500)
						{
							slowOffsetGt500Ms++;
						}
						else if (offsetWatch.ElapsedMilliseconds > 100)
						{
							slowOffsetGt100Ms++;
						}
						if (offsetCurves == null)
						{
							ReportRecoverableIssue(RebuildErrorCode.OperationFailed, "Simple mullions: offset curves were null.", "");
							return null;
						}
						totalOffsetCurves += offsetCurves.Length;

						var splitWatch = Stopwatch.StartNew();
						// Cutting the panel copy along the offset curves separates the border
						// strip from the inner region; the split tolerance is 0.05 mm in document
						// units.
						Brep[] splitResult = input0.Split(offsetCurves, DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits(0.05));
						splitWatch.Stop();
						splitMsTotal += splitWatch.ElapsedMilliseconds;
						if (splitWatch.ElapsedMilliseconds > maxSplitMs)
						{
							maxSplitMs = splitWatch.ElapsedMilliseconds;
							maxSplitIndex = i;
						}
						if (splitResult == null || splitResult.Length == 0)
						{
							ReportRecoverableIssue(RebuildErrorCode.OperationFailed, "Simple mullions: panel split produced no breps.", "");
							return null;
						}

						Brep outerBrep = null;
						var maxDistance = 0.0;

						var outerSelectWatch = Stopwatch.StartNew();
						// The border strip runs around the whole panel, so its bounding box
						// matches the panel's and has the largest diagonal, e.g. 2000 against 1920
						// for the inner piece. The strict comparison keeps the first of equal
						// pieces and never picks a piece with a zero diagonal.
						for (var j = 0; j < splitResult.Length; j++)
						{
							var bbox = splitResult[j].GetBoundingBox(true);
							var diag = bbox.Diagonal;
							var distance = diag.Length;
							if (distance > maxDistance)
							{
								maxDistance = distance;
								outerBrep = splitResult[j];
							}
						}
						outerSelectWatch.Stop();
						outerSelectMsTotal += outerSelectWatch.ElapsedMilliseconds;

						if (outerBrep == null)
						{
							ReportRecoverableIssue(RebuildErrorCode.OperationFailed, "Simple mullions: failed to find outer brep.", "");
							return null;
						}

						// After the flip, offsetting by minus the depth moves along the face's
						// original normal; the two true arguments ask for a solid, extended
						// offset, and only the first result is kept.
						outerBrep.Flip();
						var offsetBrepWatch = Stopwatch.StartNew();
						var subtractedBlock = Brep.CreateOffsetBrep(outerBrep, -_depth.Value, true, true, FacadeOperation.GetFacadeGeometryTolerance(0.05, 1.0), out _, out _)?.FirstOrDefault();
						offsetBrepWatch.Stop();
						offsetBrepMsTotal += offsetBrepWatch.ElapsedMilliseconds;
						if (subtractedBlock == null)
						{
							ReportRecoverableIssue(RebuildErrorCode.OperationFailed, "Simple mullions: offset brep was null.", "");
							return null;
						}

						// Every payload built in this run shares the same DisplayTags list object.
						return new FacadeDefinitionPayload
						{
							LocalCanonicalBreps = new List<Brep> { subtractedBlock },
							DisplayTags = displayTags
						};
					},
					sourceDefinitionKey,
					true);
				addBlockWatch.Stop();
				addBlockMsTotal += addBlockWatch.ElapsedMilliseconds;
				// An instance that is not emitted counts as a failure, while a single emitted
				// instance is enough for the run to count as a success.
				if (!emission.Emitted)
				{
					failures++;
					continue;
				}
				operationSuccess = true;
			}

			// Cache figures add the pipeline's counts to the outer-loop cache counts, and the
			// timings are totals in milliseconds over all factory calls.
			_lastProfileDetail = string.Concat(
				$"[GarriZo][Facade][ProfileDetail] zone={context?.Name ?? "unknown"} op={Name} source_count={instanceCount} instance_count={FacadeBlockInstances.Count} unique_definition_count={FacadeBlockDefinitions.Count} ",
				$"cache_hits={emissionService.CacheHits + outerLoopCacheHits} cache_misses={emissionService.CacheMisses + outerLoopCacheMisses} normalization_hits=0 normalization_misses=0 dependency_stream_count={dependency.FacadeInstanceLinks.Count} ",
				$"inputs={dependency.FacadeBlockDefinitions.Count} processedWindows={processed} skippedNonWindow={skippedNonWindow} createdAny={operationSuccess} failures={failures} recoverable={RecoverableIssues.Count} ",
				$"inputEdges={totalInputEdges} inputFaces={totalInputFaces} offsetCurves={totalOffsetCurves} outerLoopCacheHits={outerLoopCacheHits} outerLoopCacheMisses={outerLoopCacheMisses} ",
				$"joinMs={joinMsTotal} offsetOnSurfaceMs={offsetOnSurfaceMsTotal} splitMs={splitMsTotal} outerSelectMs={outerSelectMsTotal} offsetBrepMs={offsetBrepMsTotal} addBlockMs={addBlockMsTotal} ",
				$"maxOffsetOnSurfaceMs={maxOffsetOnSurfaceMs} maxOffsetOnSurfaceIndex={maxOffsetOnSurfaceIndex} maxSplitMs={maxSplitMs} maxSplitIndex={maxSplitIndex} slowOffsetGt100Ms={slowOffsetGt100Ms} slowOffsetGt500Ms={slowOffsetGt500Ms} ",
				$"sourceIdentityReplays={sourceIdentityReplays} defKeyReplays={defKeyReplays} payloadFactoryReplays={payloadFactoryReplays} ",
				$"emitCalls={emissionService.EmitCallCount} emitMs={emissionService.EmitTotalMs} addUniqueMs={emissionService.AddUniqueMs} addExistingMs={emissionService.AddExistingMs} appendMs={emissionService.InstanceAppendMs}");

			// If there were inputs but none was emitted, including the case where every instance
			// was skipped, the error is reported and SetHasIssue(false) is not reached; with zero
			// inputs the run ends with no issue set.
			if (instanceCount > 0 && !operationSuccess)
			{
				ReportIssue(
					RebuildErrorCode.OperationFailed,
					"Simple mullions: no geometry generated.",
					$"inputs={instanceCount}, failures={failures}, recoverableCount={RecoverableIssues.Count}, recoverable={BuildRecoverableIssuePreview(6)}");
				return;
			}
			SetHasIssue(false);
		}

		/// <summary>
		/// Rounds to the nearest multiple of the quantum, halves away from zero. The quantum is
		/// held above 1e-12 to avoid dividing by zero, and a relative nudge of 1e-9 pushes values
		/// left just under a half step by floating error over it: with quantum 1, 2.4999999999
		/// becomes 2.5000000024 and rounds to 3, as 2.5 does.
		/// </summary>
		private static double QuantizeStable(double value, double quantum)
		{
			var q = Math.Max(quantum, 1e-12);
			var scaled = value / q;
			var eps = 1e-9 * Math.Max(1.0, Math.Abs(scaled));
			return Math.Round(scaled + (scaled >= 0.0 ? eps : -eps), 0, MidpointRounding.AwayFromZero) * q;
		}
	}
}
