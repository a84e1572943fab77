/*
 * Detaches managed preview objects from their zones in batches. A plan is built off the UI thread,
 * each batch is detached on the UI thread with a short yield between batches, and progress is
 * reported after every batch. Zone keys gathered across all batches feed one final pass that flags
 * those zones for rebuild, queues them for relink and requests an orphan sweep. Static helpers
 * build and parse "<building>_Zone<id>" keys, read zone keys from block names, and write balcony
 * trace lines to a temp log when environment variables enable it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using GarriZo;
using GarriZo.Facade;
using GarriZo.Facade.Telemetry;
using GarriZo.Rh;
using Newtonsoft.Json;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace GarriZo.Facade
{
	public partial class FacadeDesigner
	{
		/// <summary>
		/// Returns the number of objects actually detached, and 0 when torn down, when objectIds is
		/// null or when the plan is empty. Progress counts objects visited, not detached: if the
		/// plan splits 450 ids into batches ending at 200, 400 and 450, the callback gets 200/450,
		/// 400/450 and 450/450.
		/// </summary>
		public async Task<int> UnlinkManagedPreviewObjectsAsync(IEnumerable<Guid> objectIds, IDictionary<Guid, Transform> originalTransformsById = null, int batchSize = 200, Action<int, int> progress = null, bool markZonesFullyUnlinked = false)
		{
			if (_isTornDown)
			{
				return 0;
			}
			if (objectIds == null)
			{
				return 0;
			}
			Stopwatch stopwatch = Stopwatch.StartNew();
			// The plan is built on the thread pool so the UI thread stays free; the returned plan
			// carries the caller's transform dictionary, which may be null.
			UnlinkPlan plan = await Task.Run(() => BuildUnlinkPlan(objectIds, batchSize, originalTransformsById)).ConfigureAwait(false);
			if (plan.TotalCount == 0)
			{
				return 0;
			}
			bool detachedAny = false;
			int detachedCount = 0;
			// Both collections live across every batch, compare keys case-insensitively, and let
			// later batches see what earlier ones recorded.
			HashSet<string> affectedZoneKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			Dictionary<string, int> detachedDefinitionIndexBySourceName = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
			int total = plan.TotalCount;
			int processed = 0;
			// A short tag shared by every object detached in this call: the first 8 hex characters
			// of a new GUID.
			string detachBatchId = Guid.NewGuid().ToString("N").Substring(0, 8);
			for (int batchIndex = 0; batchIndex < plan.Batches.Count; batchIndex++)
			{
				int start = plan.Batches[batchIndex].Item1;
				int endExclusive = plan.Batches[batchIndex].Item2;
				// Detaching edits the Rhino document, so each batch runs on the UI thread; start
				// and endExclusive are fresh locals per iteration, so the lambda captures that
				// batch's bounds.
				int moved = await FormUiHelpers.InvokeOnUiThreadAsync(() => DetachObjectBatch(plan.OrderedObjectIds, plan.Keys, plan.ResolvedTransforms, start, endExclusive, plan.HasOriginalTransformsLookup, plan.FullyUnlinked, markZonesFullyUnlinked, affectedZoneKeys, detachedDefinitionIndexBySourceName, detachBatchId)).ConfigureAwait(false);
				if (moved > 0)
				{
					detachedAny = true;
					detachedCount += moved;
				}
				// Set to the batch end rather than summed from moved, so skipped objects still
				// advance progress.
				processed = endExclusive;
				if (progress != null)
				{
					FormUiHelpers.InvokeOnUiThreadSafe("FacadeDesigner.DetachManagedZonePreviewObjects.Progress", delegate
					{
						// Math.Min keeps the reported count from going past total.
						progress(Math.Min(processed, total), total);
						ActiveRhinoDocsHelpers.RequestViewRedrawImmediate();
					});
				}
				// Leaving here skips the delay after the last batch.
				if (processed >= total)
				{
					break;
				}
				// A one-millisecond delay between batches lets the UI process messages before the
				// next batch is marshalled.
				await Task.Delay(1).ConfigureAwait(continueOnCapturedContext: false);
			}
			// The unlinked zones are finished once, after all batches, and only the zones that
			// were touched.
			await FormUiHelpers.InvokeOnUiThreadAsync(() => FinishUnlinkedZones(affectedZoneKeys, plan.FullyUnlinked)).ConfigureAwait(false);
			stopwatch.Stop();
			FacadePerformanceTelemetry.RecordActionTiming("unlink_async", affectedZoneKeys.Count, stopwatch.ElapsedMilliseconds);
			// Reports zero definitions when there is no current document.
			FacadePerformanceTelemetry.RecordCatalogTotalDefinitions(GarriZoPlugin.Instance?.CurrentDocument?.InstanceDefinitions?.Count ?? 0, "unlink_async");
			FacadePerformanceTelemetry.Flush(250);
			return detachedCount;
		}

		/// <summary>
		/// Calls the two-argument overload, then stores the caller's dictionary; DetachObjectBatch
		/// uses it only when the plan's HasOriginalTransformsLookup flag is set.
		/// </summary>
		private static UnlinkPlan BuildUnlinkPlan(IEnumerable<Guid> objectIds, int batchSize, IDictionary<Guid, Transform> originalTransformsById)
		{
			UnlinkPlan plan = BuildUnlinkPlan(objectIds, batchSize);
			plan.ResolvedTransforms = originalTransformsById;
			return plan;
		}

		// Detaches the objects from start to endExclusive (UI thread) and returns how many were
		// detached. Their zone keys go into keys and affectedZoneKeys, and into fullyUnlinked when
		// the zones are to be marked fully unlinked.
		private int DetachObjectBatch(List<Guid> objectIds, HashSet<string> keys, IDictionary<Guid, Transform> resolvedTransforms, int start, int endExclusive, bool hasOriginalTransformsLookup, HashSet<string> fullyUnlinked, bool markZonesFullyUnlinked, HashSet<string> affectedZoneKeys, Dictionary<string, int> detachedDefinitionIndexBySourceName, string detachBatchId)
		{
			RhinoDoc doc = GarriZoPlugin.Instance?.CurrentDocument;
			if (doc == null || _isTornDown)
			{
				return 0;
			}
			int moved = 0;
			// The flag stays raised while this batch edits the document and is cleared in finally,
			// even if an unlink throws.
			_isPreviewSyncing = true;
			try
			{
				for (int i = start; i < endExclusive; i++)
				{
					if (TryUnlinkManagedPreviewObject(doc, objectIds[i], detachBatchId, hasOriginalTransformsLookup ? resolvedTransforms : null, detachedDefinitionIndexBySourceName, keys))
					{
						moved++;
					}
				}
			}
			finally
			{
				_isPreviewSyncing = false;
			}
			// keys is the plan's set, shared by all batches, so this adds every key collected so
			// far, not only this batch's.
			affectedZoneKeys.UnionWith(keys);
			if (markZonesFullyUnlinked)
			{
				fullyUnlinked.UnionWith(keys);
			}
			return moved;
		}

		// Runs once after the last batch (UI thread): the touched zones' operations are flagged for
		// rebuild, marked fully unlinked when asked and queued for relink, and the orphan sweep
		// drops the managed block definitions no instance uses any more.
		private void FinishUnlinkedZones(HashSet<string> affectedZoneKeys, HashSet<string> fullyUnlinked)
		{
			// The zone bounds cache is rebuilt even when no zone was touched; the rebuild, relink
			// and sweep steps run only when at least one zone was.
			RhinoDoc doc = GarriZoPlugin.Instance?.CurrentDocument;
			if (doc == null || _isTornDown)
			{
				return;
			}
			if (affectedZoneKeys.Count > 0)
			{
				ForceManagedOperationsPendingRebuild(affectedZoneKeys);
				MarkZonesFullyUnlinked(fullyUnlinked);
				EnqueueRelinkZones(affectedZoneKeys);
				LayerUtils.RequestGlobalFacadeOrphanSweep(doc, "unlink_async");
			}
			RebuildManagedZoneBoundsCache(doc);
		}
	}

	internal static class FacadeDesignerManagedPreviewHelpers
	{
		/// <summary>
		/// Tracing needs GARRIZO_BALCONY_TRACE set to "1"; after that, only names containing
		/// "balcony" in any case pass, unless the trace-all variable is also "1".
		/// </summary>
		internal static bool ShouldTraceManagedBlock(string blockName)
		{
			if (!IsBalconyTraceEnabled())
			{
				return false;
			}
			// GARRIZO_BALCONY_TRACE_ALL=1 traces every block, not just those whose name contains
			// "balcony".
			if (string.Equals(Environment.GetEnvironmentVariable("GARRIZO_BALCONY_TRACE_ALL"), "1", StringComparison.OrdinalIgnoreCase))
			{
				return true;
			}
			return !string.IsNullOrWhiteSpace(blockName) && blockName.IndexOf("balcony", StringComparison.OrdinalIgnoreCase) >= 0;
		}

		internal static void WriteBalconyTrace(string message)
		{
			if (!IsBalconyTraceEnabled() || string.IsNullOrWhiteSpace(message))
			{
				return;
			}
			// Write failures are swallowed, so tracing cannot make the caller fail.
			try
			{
				string logFile = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "GarriZo-balcony-trace.log");
				GarriZo.ReleaseLog.AppendAllText(logFile, $"{DateTime.Now:O} {message}{Environment.NewLine}");
			}
			catch
			{
			}
		}

		/// <summary>
		/// Maps the origin through each transform and counts distinct matrices (by TransformToKey)
		/// and distinct Z heights rounded to 2 decimals. For translations to Z 0, 3.001 and 3.004
		/// it gives xform_unique=3, z_unique_2dp=2, z_min=0.00 and z_max=3.00.
		/// </summary>
		internal static string SummarizeTransformsForTrace(List<Transform> transforms)
		{
			if (transforms == null || transforms.Count == 0)
			{
				return "xform_count=0";
			}
			double minZ = double.MaxValue;
			double maxZ = double.MinValue;
			HashSet<string> uniqueTransforms = new HashSet<string>(StringComparer.Ordinal);
			HashSet<string> uniqueZs = new HashSet<string>(StringComparer.Ordinal);
			for (int i = 0; i < transforms.Count; i++)
			{
				Transform xform = transforms[i];
				uniqueTransforms.Add(TransformToKey(xform));
				Point3d point = Point3d.Origin;
				point.Transform(xform);
				if (point.Z < minZ)
				{
					minZ = point.Z;
				}
				if (point.Z > maxZ)
				{
					maxZ = point.Z;
				}
				uniqueZs.Add(Math.Round(point.Z, 2).ToString("F2", CultureInfo.InvariantCulture));
			}
			return string.Format(CultureInfo.InvariantCulture, "xform_unique={0} z_unique_2dp={1} z_min={2:F2} z_max={3:F2}", uniqueTransforms.Count, uniqueZs.Count, minZ, maxZ);
		}

		internal static string SummarizeDefinitionForTrace(RhinoDoc doc, int definitionIndex)
		{
			if (doc == null)
			{
				return "def_bbox=doc_null";
			}
			// Guards the table index so an out-of-range definition index yields a marker instead
			// of an exception.
			if (definitionIndex < 0 || definitionIndex >= doc.InstanceDefinitions.Count)
			{
				return "def_bbox=invalid_index";
			}
			InstanceDefinition definition = doc.InstanceDefinitions[definitionIndex];
			if (definition == null || definition.IsDeleted)
			{
				return "def_bbox=missing";
			}
			RhinoObject[] definitionObjects = definition.GetObjects();
			if (definitionObjects == null || definitionObjects.Length == 0)
			{
				return "def_bbox=empty";
			}
			// Unions the accurate boxes of every valid geometry; objects with null geometry or
			// invalid boxes are left out of both the box and def_geom.
			BoundingBox unionBox = BoundingBox.Empty;
			int validCount = 0;
			for (int i = 0; i < definitionObjects.Length; i++)
			{
				GeometryBase geometry = definitionObjects[i]?.Geometry;
				if (geometry == null)
				{
					continue;
				}
				BoundingBox bbox = geometry.GetBoundingBox(accurate: true);
				if (bbox.IsValid)
				{
					unionBox = unionBox.IsValid ? BoundingBox.Union(unionBox, bbox) : bbox;
					validCount++;
				}
			}
			if (!unionBox.IsValid)
			{
				return $"def_bbox=invalid geom={validCount}";
			}
			double definitionSpan = unionBox.Max.Z - unionBox.Min.Z;
			return string.Format(CultureInfo.InvariantCulture, "def_bbox=({0:F2},{1:F2},{2:F2})->({3:F2},{4:F2},{5:F2}) def_z_span={6:F2} def_geom={7}", unionBox.Min.X, unionBox.Min.Y, unionBox.Min.Z, unionBox.Max.X, unionBox.Max.Y, unionBox.Max.Z, definitionSpan, validCount);
		}

		/// <summary>
		/// Writes all 16 entries row by row at 6 decimals, so transforms that differ by less than
		/// that rounding share a key.
		/// </summary>
		internal static string TransformToKey(Transform x)
		{
			return string.Format(CultureInfo.InvariantCulture, "{0:F6}|{1:F6}|{2:F6}|{3:F6}|{4:F6}|{5:F6}|{6:F6}|{7:F6}|{8:F6}|{9:F6}|{10:F6}|{11:F6}|{12:F6}|{13:F6}|{14:F6}|{15:F6}", x.M00, x.M01, x.M02, x.M03, x.M10, x.M11, x.M12, x.M13, x.M20, x.M21, x.M22, x.M23, x.M30, x.M31, x.M32, x.M33);
		}

		/// <summary>
		/// Uses the first "_Zone" in the name, which must have text before it, then one or more
		/// digits and an underscore. For example, "TowerA_Zone12_Panel" gives "TowerA_Zone12",
		/// while "TowerA_Zone12" gives false because no underscore follows the digits.
		/// </summary>
		internal static bool TryGetZoneKeyFromBlockName(string blockName, out string zoneKey)
		{
			zoneKey = null;
			if (string.IsNullOrWhiteSpace(blockName))
			{
				return false;
			}
			int index = blockName.IndexOf("_Zone", StringComparison.OrdinalIgnoreCase);
			if (index <= 0)
			{
				return false;
			}
			int idStart = index + "_Zone".Length;
			int i = idStart;
			while (i < blockName.Length && char.IsDigit(blockName[i]))
			{
				i++;
			}
			if (i == idStart)
			{
				return false;
			}
			if (i >= blockName.Length || blockName[i] != '_')
			{
				return false;
			}
			string buildingName = blockName.Substring(0, index);
			string zoneIdText = blockName.Substring(idStart, i - idStart);
			zoneKey = GetZoneKey(buildingName, int.Parse(zoneIdText, CultureInfo.InvariantCulture));
			return true;
		}

		/// <summary>
		/// Trims the value and accepts "1", "true", "yes" or "on" in any case; unset or blank means
		/// off.
		/// </summary>
		internal static bool IsNameBasedZoneFallbackEnabled()
		{
			string value = Environment.GetEnvironmentVariable("GARRIZO_FACADE_ENABLE_NAME_ZONE_FALLBACK");
			if (string.IsNullOrWhiteSpace(value))
			{
				return false;
			}
			value = value.Trim();
			return string.Equals(value, "1", StringComparison.OrdinalIgnoreCase) || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase) || string.Equals(value, "yes", StringComparison.OrdinalIgnoreCase) || string.Equals(value, "on", StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// A null building name yields a key that starts directly with "_Zone", as in "_Zone5".
		/// </summary>
		internal static string GetZoneKey(string buildingName, int zoneId)
		{
			return $"{buildingName}_Zone{zoneId}";
		}

		internal static string GetZoneKey(FacadeZone zone)
		{
			if (zone == null)
			{
				return null;
			}
			return GetZoneKey(zone.Building?.Name, zone.Id);
		}

		/// <summary>
		/// Unlike TryGetZoneKeyFromBlockName, this splits at the last "_Zone", and the digits must
		/// run to the end of the string. For example, "North_Zone_Zone7" gives building
		/// "North_Zone" with id 7, while "A_Zone7x" fails. The building name is trimmed and must
		/// not be blank, so keys from GetZoneKey with a blank or null building name do not parse
		/// back.
		/// </summary>
		internal static bool TryParseZoneKey(string zoneKey, out string buildingName, out int zoneId)
		{
			buildingName = null;
			zoneId = -1;
			if (string.IsNullOrWhiteSpace(zoneKey))
			{
				return false;
			}
			string text = zoneKey.Trim();
			int split = text.LastIndexOf("_Zone", StringComparison.OrdinalIgnoreCase);
			if (split <= 0)
			{
				return false;
			}
			int idStart = split + "_Zone".Length;
			if (idStart >= text.Length)
			{
				return false;
			}
			int i = idStart;
			while (i < text.Length && char.IsDigit(text[i]))
			{
				i++;
			}
			if (i == idStart || i != text.Length)
			{
				return false;
			}
			if (!int.TryParse(text.Substring(idStart, i - idStart), NumberStyles.Integer, CultureInfo.InvariantCulture, out zoneId))
			{
				return false;
			}
			buildingName = text.Substring(0, split).Trim();
			if (string.IsNullOrWhiteSpace(buildingName))
			{
				return false;
			}
			return true;
		}

		private static bool IsBalconyTraceEnabled()
		{
			// Only the exact value "1" enables tracing; "true" or "on" do not.
			return string.Equals(Environment.GetEnvironmentVariable("GARRIZO_BALCONY_TRACE"), "1", StringComparison.OrdinalIgnoreCase);
		}
	}
}
