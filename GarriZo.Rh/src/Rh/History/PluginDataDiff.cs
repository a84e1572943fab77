/*
 * Compares two PluginData snapshots and records which massing buildings, facade buildings and
 * facade zones differ between them. Build is the only public entry point. It runs a massing pass
 * and then a facade pass, and both write flags and id sets into the same diff instance. Buildings
 * and zones are paired by Id and compared by their JSON serialization. Facade building headers are
 * compared field by field instead, so a zone edit is charged to the zone rather than to the whole
 * building. Zone link state is keyed by strings, which are mapped back to building and zone ids by
 * parsing the key and matching building titles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GarriZo.DetailedMassing.StateManagement;
using GarriZo.Facade.StateManagement;
using GarriZo.Persistence;
using Newtonsoft.Json;

namespace GarriZo.Rh.History
{
    internal sealed class PluginDataDiff
    {
        public bool HasMassingChanges { get; private set; }
        public bool HasFacadeChanges { get; private set; }
        public HashSet<int> ChangedMassingBuildingIds { get; } = new HashSet<int>();
        public HashSet<int> ChangedFacadeBuildingIds { get; } = new HashSet<int>();
        /// <summary>
        /// Maps a building id to its facade zone ids that differ. A building can appear here
        /// without being in ChangedFacadeBuildingIds when only its zones or link state changed.
        /// </summary>
        public Dictionary<int, HashSet<int>> ChangedFacadeZoneIdsByBuildingId { get; } = new Dictionary<int, HashSet<int>>();
        public bool HasAnyChanges => HasMassingChanges || HasFacadeChanges;

        public static PluginDataDiff Build(PluginData current, PluginData target)
        {
            var diff = new PluginDataDiff();
            // With no target there is nothing to compare, so both areas are flagged as changed and
            // every id set stays empty.
            if (target == null)
            {
                diff.HasMassingChanges = true;
                diff.HasFacadeChanges = true;
                return diff;
            }

            // Current may be null here, and each pass then treats the missing side as differing
            // from the whole target.
            BuildMassingDiff(diff, current?.MassingPluginData, target.MassingPluginData);
            BuildFacadeDiff(diff, current?.FacadePluginData, target.FacadePluginData);
            return diff;
        }

        private static void BuildMassingDiff(PluginDataDiff diff, MassingPluginData current, MassingPluginData target)
        {
            if (current == null && target == null)
            {
                return;
            }

            // When only one side exists, every target building is listed. If the target is the
            // missing side, only the flag is set, because current buildings are never enumerated.
            if (current == null || target == null)
            {
                diff.HasMassingChanges = true;
                if (target?.Buildings != null)
                {
                    foreach (var building in target.Buildings)
                    {
                        diff.ChangedMassingBuildingIds.Add(building.Id);
                    }
                }
                return;
            }

            // ToDictionary throws on duplicate keys, so building Ids must be unique within each
            // list. A null list counts as empty.
            var currentById = current.Buildings?.ToDictionary(b => b.Id) ?? new Dictionary<int, BuildingSaveData>();
            var targetById = target.Buildings?.ToDictionary(b => b.Id) ?? new Dictionary<int, BuildingSaveData>();
            // The union of ids catches added, removed and edited buildings. An id found only in
            // current is compared against null, which always differs.
            var allIds = new HashSet<int>(currentById.Keys.Concat(targetById.Keys));

            foreach (var id in allIds)
            {
                currentById.TryGetValue(id, out var currentBuilding);
                targetById.TryGetValue(id, out var targetBuilding);
                if (!Same(currentBuilding, targetBuilding))
                {
                    diff.HasMassingChanges = true;
                    diff.ChangedMassingBuildingIds.Add(id);
                }
            }
        }

        private static void BuildFacadeDiff(PluginDataDiff diff, FacadePluginData current, FacadePluginData target)
        {
            if (current == null && target == null)
            {
                return;
            }

            if (current == null || target == null)
            {
                diff.HasFacadeChanges = true;
                if (target?.BuildingFacades != null)
                {
                    foreach (var building in target.BuildingFacades)
                    {
                        diff.ChangedFacadeBuildingIds.Add(building.Id);
                        if (building.FacadeZones != null)
                        {
                            diff.ChangedFacadeZoneIdsByBuildingId[building.Id] = new HashSet<int>(building.FacadeZones.Select(z => z.Id));
                        }
                    }
                }
                return;
            }

            var currentById = current.BuildingFacades?.ToDictionary(b => b.Id) ?? new Dictionary<int, BuildingFacadeSaveData>();
            var targetById = target.BuildingFacades?.ToDictionary(b => b.Id) ?? new Dictionary<int, BuildingFacadeSaveData>();
            var allIds = new HashSet<int>(currentById.Keys.Concat(targetById.Keys));

            foreach (var id in allIds)
            {
                currentById.TryGetValue(id, out var currentBuilding);
                targetById.TryGetValue(id, out var targetBuilding);
                // A building present on only one side is marked changed. Its zone ids are recorded
                // only when the target has zones, so a removed building lists no zones.
                if (currentBuilding == null || targetBuilding == null)
                {
                    diff.HasFacadeChanges = true;
                    diff.ChangedFacadeBuildingIds.Add(id);
                    if (targetBuilding?.FacadeZones != null)
                    {
                        diff.ChangedFacadeZoneIdsByBuildingId[id] = new HashSet<int>(targetBuilding.FacadeZones.Select(z => z.Id));
                    }
                    continue;
                }

                // Header fields are checked apart from zones, so an edit to one zone alone does
                // not put the building into ChangedFacadeBuildingIds.
                if (!SameWithoutZones(currentBuilding, targetBuilding))
                {
                    diff.HasFacadeChanges = true;
                    diff.ChangedFacadeBuildingIds.Add(id);
                }

                // Zone Ids must also be unique within a building, or ToDictionary throws.
                var currentZones = currentBuilding.FacadeZones?.ToDictionary(z => z.Id) ?? new Dictionary<int, FacadeZoneSaveData>();
                var targetZones = targetBuilding.FacadeZones?.ToDictionary(z => z.Id) ?? new Dictionary<int, FacadeZoneSaveData>();
                var zoneIds = new HashSet<int>(currentZones.Keys.Concat(targetZones.Keys));
                foreach (var zoneId in zoneIds)
                {
                    currentZones.TryGetValue(zoneId, out var currentZone);
                    targetZones.TryGetValue(zoneId, out var targetZone);
                    if (!Same(currentZone, targetZone))
                    {
                        diff.HasFacadeChanges = true;
                        // The set is created lazily, so buildings with no zone differences get no
                        // empty entry.
                        if (!diff.ChangedFacadeZoneIdsByBuildingId.TryGetValue(id, out var zoneIdsForBuilding))
                        {
                            zoneIdsForBuilding = new HashSet<int>();
                            diff.ChangedFacadeZoneIdsByBuildingId[id] = zoneIdsForBuilding;
                        }
                        zoneIdsForBuilding.Add(zoneId);
                    }
                }
            }

            // Link state is compared only when both facade datasets exist, because the one-sided
            // branch above returns before reaching this call.
            BuildFacadeLinkStateDiff(diff, current, target, currentById, targetById);
        }

        /// <summary>
        /// Compares Id, Title (case-sensitive), FloorHeight and BaseVector through their own Equals
        /// and ignores zones. Two nulls count as the same and one null as different.
        /// </summary>
        private static bool SameWithoutZones(BuildingFacadeSaveData a, BuildingFacadeSaveData b)
        {
            if (a == null || b == null)
            {
                return ReferenceEquals(a, b);
            }

            return a.Id == b.Id
                && string.Equals(a.Title, b.Title, StringComparison.Ordinal)
                && a.FloorHeight.Equals(b.FloorHeight)
                && a.BaseVector.Equals(b.BaseVector);
        }

        /// <summary>
        /// Two objects count as the same only when their serialized JSON matches exactly.
        /// Collection order therefore matters: the same zones listed in a different order count as
        /// a change.
        /// </summary>
        private static bool Same(object a, object b)
        {
            if (ReferenceEquals(a, b))
            {
                return true;
            }
            if (a == null || b == null)
            {
                return false;
            }
            return string.Equals(Hash(a), Hash(b), StringComparison.Ordinal);
        }

        private static string Hash(object data)
        {
            return JsonConvert.SerializeObject(data, Formatting.None);
        }

        private static void BuildFacadeLinkStateDiff(
            PluginDataDiff diff,
            FacadePluginData current,
            FacadePluginData target,
            IReadOnlyDictionary<int, BuildingFacadeSaveData> currentById,
            IReadOnlyDictionary<int, BuildingFacadeSaveData> targetById)
        {
            // The set is case-insensitive, like Contains, so keys that differ only in case are
            // checked once.
            var zoneKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            AddZoneKeys(zoneKeys, current?.FullyUnlinkedZoneKeys);
            AddZoneKeys(zoneKeys, target?.FullyUnlinkedZoneKeys);
            AddZoneKeys(zoneKeys, current?.PendingRelinkZoneKeys);
            AddZoneKeys(zoneKeys, target?.PendingRelinkZoneKeys);
            AddZoneKeys(zoneKeys, current?.SuppressedManagedInstancesByZone?.Keys);
            AddZoneKeys(zoneKeys, target?.SuppressedManagedInstancesByZone?.Keys);

            foreach (var zoneKey in zoneKeys)
            {
                if (string.IsNullOrWhiteSpace(zoneKey))
                {
                    continue;
                }

                // Each key's state on both sides becomes an anonymous object that is compared as
                // JSON. A key absent from one side yields the all-false, null-suppressed state
                // there, so any difference is caught.
                if (Same(BuildFacadeZoneLinkState(current, zoneKey), BuildFacadeZoneLinkState(target, zoneKey)))
                {
                    continue;
                }

                diff.HasFacadeChanges = true;

                // A key that cannot be mapped to ids still sets the flag but adds no zone entry.
                if (TryResolveZoneKey(zoneKey, currentById, targetById, out int buildingId, out int zoneId))
                {
                    if (!diff.ChangedFacadeZoneIdsByBuildingId.TryGetValue(buildingId, out var zoneIds))
                    {
                        zoneIds = new HashSet<int>();
                        diff.ChangedFacadeZoneIdsByBuildingId[buildingId] = zoneIds;
                    }

                    zoneIds.Add(zoneId);
                }
            }
        }

        /// <summary>
        /// Returns null when there is no data. Otherwise it returns the zone's two membership flags
        /// plus whatever suppressed-instance value is stored under the key, or null if none is
        /// stored.
        /// </summary>
        private static object BuildFacadeZoneLinkState(FacadePluginData data, string zoneKey)
        {
            if (data == null || string.IsNullOrWhiteSpace(zoneKey))
            {
                return null;
            }

            return new
            {
                FullyUnlinked = Contains(data.FullyUnlinkedZoneKeys, zoneKey),
                PendingRelink = Contains(data.PendingRelinkZoneKeys, zoneKey),
                SuppressedManagedInstances = data.SuppressedManagedInstancesByZone != null
                    && data.SuppressedManagedInstancesByZone.TryGetValue(zoneKey, out var suppressed)
                        ? suppressed
                        : null
            };
        }

        private static bool TryResolveZoneKey(
            string zoneKey,
            IReadOnlyDictionary<int, BuildingFacadeSaveData> currentById,
            IReadOnlyDictionary<int, BuildingFacadeSaveData> targetById,
            out int buildingId,
            out int zoneId)
        {
            buildingId = -1;
            zoneId = -1;
            if (string.IsNullOrWhiteSpace(zoneKey))
            {
                return false;
            }

            // The last "_Zone" is used, so a title containing that text still splits correctly.
            // For example, "Tower_A_Zone12" gives title "Tower_A" and zone 12. A marker at 0 or -1
            // means an empty title or no marker, and both are rejected.
            int marker = zoneKey.LastIndexOf("_Zone", StringComparison.OrdinalIgnoreCase);
            if (marker <= 0)
            {
                return false;
            }

            var buildingTitle = zoneKey.Substring(0, marker);
            // A suffix that is not an integer, such as "_ZoneA", fails the parse.
            if (!int.TryParse(zoneKey.Substring(marker + "_Zone".Length), out zoneId))
            {
                return false;
            }

            // Current buildings are tried first and then target buildings, so a zone that exists
            // in only one snapshot still resolves.
            if (TryResolveBuildingId(buildingTitle, zoneId, currentById, out buildingId))
            {
                return true;
            }

            return TryResolveBuildingId(buildingTitle, zoneId, targetById, out buildingId);
        }

        /// <summary>
        /// Scans linearly for a building whose Title matches exactly, case included, and which
        /// actually contains the zone id. When titles repeat, the first match in enumeration order
        /// wins.
        /// </summary>
        private static bool TryResolveBuildingId(
            string buildingTitle,
            int zoneId,
            IReadOnlyDictionary<int, BuildingFacadeSaveData> buildingsById,
            out int buildingId)
        {
            buildingId = -1;
            if (buildingsById == null || string.IsNullOrWhiteSpace(buildingTitle))
            {
                return false;
            }

            foreach (var kvp in buildingsById)
            {
                var building = kvp.Value;
                if (building == null)
                {
                    continue;
                }

                if (!string.Equals(building.Title, buildingTitle, StringComparison.Ordinal))
                {
                    continue;
                }

                if (building.FacadeZones?.Any(z => z != null && z.Id == zoneId) == true)
                {
                    buildingId = kvp.Key;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Skips null and whitespace keys. The caller also skips them again, as a second guard.
        /// </summary>
        private static void AddZoneKeys(HashSet<string> output, IEnumerable<string> zoneKeys)
        {
            if (output == null || zoneKeys == null)
            {
                return;
            }

            foreach (var zoneKey in zoneKeys)
            {
                if (!string.IsNullOrWhiteSpace(zoneKey))
                {
                    output.Add(zoneKey);
                }
            }
        }

        /// <summary>
        /// A null list or blank target returns false. Otherwise it is a case-insensitive membership
        /// test.
        /// </summary>
        private static bool Contains(IEnumerable<string> values, string target)
        {
            if (values == null || string.IsNullOrWhiteSpace(target))
            {
                return false;
            }

            return values.Any(v => string.Equals(v, target, StringComparison.OrdinalIgnoreCase));
        }
    }
}
