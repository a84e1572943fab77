/*
 * Keeps the designer's link state: which zones are fully unlinked or waiting to relink, and which
 * managed block instances are suppressed for each zone and definition. These sets are converted
 * between runtime HashSet form and list form for saving, and each is read or replaced under its
 * own lock. New preview objects are tagged as linked. When Rhino replaces a linked preview object,
 * its id and pre-edit transform are queued, and a debounced background task hands the queue to the
 * UI thread. There each object is unlinked by moving its instance onto a detached copy of its
 * block definition, and the document state is saved. Definition keys per zone also feed the diff
 * color profile's base and comparison counts.
 */
using Rhino;
using Rhino.Collections;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Commands;
using Rhino.FileIO;
using Rhino.UI;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Rhino.Input;
using Eto.Forms;
using Eto.Drawing;
using Rhino.UI.Forms;
using Rhino.UI.Controls;
using GarriZo.Facade.StateManagement;
using GarriZo.Facade.Operation_Interfaces;
using GarriZo.Rh;
using System.Drawing;
using Newtonsoft.Json;
using BoundingBox = Rhino.Geometry.BoundingBox;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace GarriZo.Facade
{
    public partial class FacadeDesigner
    {
        /// <summary>
        /// Returns a new list, so callers can serialize or iterate it without holding the set's
        /// lock. Blank keys are dropped, and keys that differ only by case collapse to whichever
        /// one the set yields first. For example {"A","a"," "} gives a single entry.
        /// </summary>
        private static List<string> SnapshotZoneKeys(HashSet<string> source)
        {
            if (source == null)
            {
                return new List<string>();
            }

            return source
                .Where(k => !string.IsNullOrWhiteSpace(k))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Refills the target in place instead of assigning a new set, so the field keeps the same
        /// instance, comparer and lock object. A null target is ignored. A null source leaves the
        /// target empty.
        /// </summary>
        private static void RestoreZoneKeys(HashSet<string> target, IEnumerable<string> source)
        {
            if (target == null)
            {
                return;
            }

            target.Clear();
            if (source == null)
            {
                return;
            }

            foreach (var key in source)
            {
                if (!string.IsNullOrWhiteSpace(key))
                {
                    target.Add(key);
                }
            }
        }

        /// <summary>
        /// Flattens the runtime map of zone → definition → transform keys into lists for JSON. Zone
        /// and definition keys compare case-insensitively and transform keys compare ordinally.
        /// Empty branches are pruned: a definition whose keys are all blank is dropped, and so is a
        /// zone left with no definitions. The saved form therefore never holds empty containers.
        /// </summary>
        private static Dictionary<string, Dictionary<string, List<string>>> ToSerializableSuppressedMap(
            Dictionary<string, Dictionary<string, HashSet<string>>> source)
        {
            // Because the comparer ignores case, source zone keys that differ only in case merge
            // here, and the later one overwrites the earlier.
            var map = new Dictionary<string, Dictionary<string, List<string>>>(StringComparer.OrdinalIgnoreCase);
            if (source == null)
            {
                return map;
            }

            foreach (var zonePair in source)
            {
                string zoneKey = zonePair.Key;
                if (string.IsNullOrWhiteSpace(zoneKey) || zonePair.Value == null)
                {
                    continue;
                }

                var definitionMap = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
                foreach (var definitionPair in zonePair.Value)
                {
                    string definitionKey = definitionPair.Key;
                    if (string.IsNullOrWhiteSpace(definitionKey) || definitionPair.Value == null)
                    {
                        continue;
                    }

                    var keyList = definitionPair.Value
                        .Where(k => !string.IsNullOrWhiteSpace(k))
                        .Distinct(StringComparer.Ordinal)
                        .ToList();
                    if (keyList.Count > 0)
                    {
                        definitionMap[definitionKey] = keyList;
                    }
                }

                if (definitionMap.Count > 0)
                {
                    map[zoneKey] = definitionMap;
                }
            }

            return map;
        }

        /// <summary>
        /// Reverses ToSerializableSuppressedMap with the same comparers and the same pruning, so a
        /// save-and-load round trip rebuilds the same non-empty structure.
        /// </summary>
        private static Dictionary<string, Dictionary<string, HashSet<string>>> ToRuntimeSuppressedMap(
            Dictionary<string, Dictionary<string, List<string>>> source)
        {
            var map = new Dictionary<string, Dictionary<string, HashSet<string>>>(StringComparer.OrdinalIgnoreCase);
            if (source == null)
            {
                return map;
            }

            foreach (var zonePair in source)
            {
                string zoneKey = zonePair.Key;
                if (string.IsNullOrWhiteSpace(zoneKey) || zonePair.Value == null)
                {
                    continue;
                }

                var definitionMap = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
                foreach (var definitionPair in zonePair.Value)
                {
                    string definitionKey = definitionPair.Key;
                    if (string.IsNullOrWhiteSpace(definitionKey) || definitionPair.Value == null)
                    {
                        continue;
                    }

                    var hash = new HashSet<string>(StringComparer.Ordinal);
                    foreach (string transformKey in definitionPair.Value)
                    {
                        if (!string.IsNullOrWhiteSpace(transformKey))
                        {
                            hash.Add(transformKey);
                        }
                    }

                    if (hash.Count > 0)
                    {
                        definitionMap[definitionKey] = hash;
                    }
                }

                if (definitionMap.Count > 0)
                {
                    map[zoneKey] = definitionMap;
                }
            }

            return map;
        }

        /// <summary>
        /// Each snapshot locks on the collection itself, the same object RestorePersistedLinkState
        /// locks while refilling it, so a snapshot never sees a half-restored set.
        /// </summary>
        private List<string> SnapshotFullyUnlinkedZoneKeys()
        {
            lock (_fullyUnlinkedZoneKeys)
            {
                return SnapshotZoneKeys(_fullyUnlinkedZoneKeys);
            }
        }

        private List<string> SnapshotPendingRelinkZoneKeys()
        {
            lock (_pendingRelinkZoneKeys)
            {
                return SnapshotZoneKeys(_pendingRelinkZoneKeys);
            }
        }

        /// <summary>
        /// Runs the conversion while the lock is held, because it enumerates the live nested
        /// HashSets.
        /// </summary>
        private Dictionary<string, Dictionary<string, List<string>>> SnapshotSuppressedManagedInstancesByZone()
        {
            lock (_suppressedManagedInstancesByZone)
            {
                return ToSerializableSuppressedMap(_suppressedManagedInstancesByZone);
            }
        }

        /// <summary>
        /// Loads the three persisted collections in turn, each under its own lock. A null save
        /// leaves the current state untouched. With refreshUi false the caller can defer
        /// RefreshLinkStateUi, for example while loading other state.
        /// </summary>
        public void RestorePersistedLinkState(FacadePluginData save, bool refreshUi = true)
        {
            if (save == null)
            {
                return;
            }
            lock (_fullyUnlinkedZoneKeys)
            {
                RestoreZoneKeys(_fullyUnlinkedZoneKeys, save.FullyUnlinkedZoneKeys);
            }
            lock (_pendingRelinkZoneKeys)
            {
                RestoreZoneKeys(_pendingRelinkZoneKeys, save.PendingRelinkZoneKeys);
            }

            lock (_suppressedManagedInstancesByZone)
            {
                // Cleared and refilled instead of replaced, so the dictionary instance that serves
                // as the lock object stays the same.
                _suppressedManagedInstancesByZone.Clear();
                foreach (var zonePair in ToRuntimeSuppressedMap(save.SuppressedManagedInstancesByZone))
                {
                    _suppressedManagedInstancesByZone[zonePair.Key] = zonePair.Value;
                }
            }
            if (refreshUi)
            {
                RefreshLinkStateUi();
            }
        }

        /// <summary>
        /// Blank keys are ignored. Removing a zone that has no stored bounds does nothing.
        /// </summary>
        private void ClearManagedZoneBounds(string zoneKey)
        {
            if (string.IsNullOrWhiteSpace(zoneKey))
            {
                return;
            }

            lock (_managedZoneBoundsByKey)
            {
                _managedZoneBoundsByKey.Remove(zoneKey);
            }
        }

        /// <summary>
        /// Invalid boxes are ignored, not stored, so a stale entry stays until
        /// ClearManagedZoneBounds removes it.
        /// </summary>
        private void SetManagedZoneBounds(string zoneKey, BoundingBox bounds)
        {
            if (string.IsNullOrWhiteSpace(zoneKey) || !bounds.IsValid)
            {
                return;
            }

            lock (_managedZoneBoundsByKey)
            {
                _managedZoneBoundsByKey[zoneKey] = bounds;
            }
        }

        /// <summary>
        /// Builds attributes for a new preview object. PreviewUserStringKey is set to "1" and the
        /// link state to linked; TryUnlinkManagedPreviewObject later flips the same two tags to "0"
        /// and broken. A negative layer index keeps the default layer. Ownership tags are added
        /// only when a zone key is given.
        /// </summary>
        private ObjectAttributes CreatePreviewAttributes(int layerIndex, string zoneKey = null)
        {
            var attributes = new ObjectAttributes();
            if (layerIndex >= 0)
            {
                attributes.LayerIndex = layerIndex;
            }

            LayerUtils.SetAttributeTag(attributes, PreviewUserStringKey, "1");
            LayerUtils.SetAttributeTag(attributes, PreviewLinkStateKey, PreviewLinkStateLinked);
            if (!string.IsNullOrWhiteSpace(zoneKey))
            {
                LayerUtils.ApplyFacadeOwnershipTags(attributes, zoneKey);
            }
            return attributes;
        }

        /// <summary>
        /// Adds a per-object color only when the active color profile resolves an override for this
        /// zone and definition. Otherwise the color source stays at its default.
        /// </summary>
        private ObjectAttributes CreatePreviewAttributes(int layerIndex, string zoneKey, string definitionKey)
        {
            var attributes = CreatePreviewAttributes(layerIndex, zoneKey);
            if (FacadeColorProfileRuntime.TryResolveOverrideColor(zoneKey, definitionKey, out System.Drawing.Color objectColor))
            {
                attributes.ColorSource = ObjectColorSource.ColorFromObject;
                attributes.ObjectColor = objectColor;
            }

            return attributes;
        }

        /// <summary>
        /// Tries three sources in order. First, the zone's own mapping for this Rhino definition
        /// index. If the index is mapped but its key is empty, which marks conflicting keys, it
        /// falls back to "def:" plus the index and does not try the name. Next comes "name:" plus
        /// the trimmed block name, then "def:" plus the index. Example: index 7 mapped to "" gives
        /// "def:7", and an unmapped index with name " Panel A " gives "name:Panel A".
        /// </summary>
        private static string ResolveDefinitionKeyForBlock(
            int definitionIndex,
            string blockName,
            IReadOnlyDictionary<int, string> definitionKeyByRhinoDefinition)
        {
            if (definitionKeyByRhinoDefinition != null &&
                definitionKeyByRhinoDefinition.TryGetValue(definitionIndex, out string mappedDefinitionKey))
            {
                if (!string.IsNullOrWhiteSpace(mappedDefinitionKey))
                {
                    return mappedDefinitionKey;
                }

                return "def:" + definitionIndex.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }

            if (!string.IsNullOrWhiteSpace(blockName))
            {
                return "name:" + blockName.Trim();
            }

            return "def:" + definitionIndex.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Walks composite operations, then their operations, then their block definitions,
        /// skipping null levels, negative Rhino ids and blank keys. The first key seen for a Rhino
        /// definition index is kept. If a later definition with the same index has a different key,
        /// the entry becomes the empty string and stays empty. Example: for index 3, keys "A","A"
        /// stay "A", while "A","B","A" end as "".
        /// </summary>
        private static Dictionary<int, string> BuildDefinitionKeyByRhinoDefinitionIndex(FacadeZone zone)
        {
            var map = new Dictionary<int, string>();
            List<FacadeCompositeOperation> compositeOperations = zone?.CompositeOperations;
            if (compositeOperations == null)
            {
                return map;
            }

            for (int i = 0; i < compositeOperations.Count; i++)
            {
                List<FacadeOperation> operations = compositeOperations[i]?.Operations;
                if (operations == null)
                {
                    continue;
                }

                for (int j = 0; j < operations.Count; j++)
                {
                    List<FacadeBlockDefinition> definitions = operations[j]?.FacadeBlockDefinitions;
                    if (definitions == null)
                    {
                        continue;
                    }

                    for (int k = 0; k < definitions.Count; k++)
                    {
                        FacadeBlockDefinition definition = definitions[k];
                        if (definition == null ||
                            definition.RhinoDefinitionId < 0 ||
                            string.IsNullOrWhiteSpace(definition.DefinitionKey))
                        {
                            continue;
                        }

                        if (!map.TryGetValue(definition.RhinoDefinitionId, out string previous))
                        {
                            map[definition.RhinoDefinitionId] = definition.DefinitionKey;
                            continue;
                        }

                        if (!string.Equals(previous, definition.DefinitionKey, StringComparison.Ordinal))
                        {
                            map[definition.RhinoDefinitionId] = string.Empty;
                        }
                    }
                }
            }

            return map;
        }

        /// <summary>
        /// Does work only under the Diff color profile. A zone is visible here only when the zone
        /// and its building are both visible. A missing base key defaults to the first visible
        /// zone, and a missing comparison key to the second if there is one. A stored base key that
        /// matches no visible zone also falls back to the first visible zone.
        /// </summary>
        private void PrepareDiffColorProfileForVisibleZones()
        {
            if (FacadeColorProfileRuntime.CurrentProfile != FacadeColorProfile.Diff)
            {
                return;
            }

            List<FacadeZone> visibleZones = EnumerateFacadeZones()
                .Where(z => z != null && z.IsVisible && (z.Building?.IsVisible ?? false))
                .ToList();
            if (visibleZones.Count == 0)
            {
                return;
            }

            string baseZoneKey = FacadeColorProfileRuntime.DiffBaseZoneKey;
            string comparisonZoneKey = FacadeColorProfileRuntime.DiffCompareZoneKey;
            if (string.IsNullOrWhiteSpace(baseZoneKey))
            {
                baseZoneKey = FacadeDesignerManagedPreviewHelpers.GetZoneKey(visibleZones[0]);
            }
            if (string.IsNullOrWhiteSpace(comparisonZoneKey) && visibleZones.Count > 1)
            {
                comparisonZoneKey = FacadeDesignerManagedPreviewHelpers.GetZoneKey(visibleZones[1]);
            }

            FacadeZone baseZone = null;
            for (int i = 0; i < visibleZones.Count; i++)
            {
                if (string.Equals(FacadeDesignerManagedPreviewHelpers.GetZoneKey(visibleZones[i]), baseZoneKey, StringComparison.OrdinalIgnoreCase))
                {
                    baseZone = visibleZones[i];
                    break;
                }
            }
            if (baseZone == null)
            {
                baseZone = visibleZones[0];
            }

            // The corrected base key is written back, so the profile keeps pointing at a zone that
            // is shown. The comparison key is written back unchanged even when no visible zone
            // matches it.
            baseZoneKey = FacadeDesignerManagedPreviewHelpers.GetZoneKey(baseZone);
            FacadeColorProfileRuntime.SetDiffSelection(baseZoneKey, comparisonZoneKey);

            HashSet<string> baseDefinitionKeys = BuildZoneDefinitionKeySet(baseZone);
            FacadeColorProfileRuntime.SetDiffBaselineKeys(baseZoneKey, baseDefinitionKeys);

            // If no visible zone matches the comparison key, comparisonZone stays null.
            // BuildZoneDefinitionKeySet then returns an empty set, and both counts below are zero.
            FacadeZone comparisonZone = null;
            for (int i = 0; i < visibleZones.Count; i++)
            {
                if (string.Equals(
                    FacadeDesignerManagedPreviewHelpers.GetZoneKey(visibleZones[i]),
                    comparisonZoneKey,
                    StringComparison.OrdinalIgnoreCase))
                {
                    comparisonZone = visibleZones[i];
                    break;
                }
            }

            HashSet<string> comparisonDefinitionKeys = BuildZoneDefinitionKeySet(comparisonZone);
            int equalCount = 0;
            int deltaCount = 0;
            // Counts only comparison keys; keys found only in the base zone are not tallied.
            // Example: base {A,B} and comparison {B,C} give one match and one miss.
            foreach (string key in comparisonDefinitionKeys)
            {
                if (baseDefinitionKeys.Contains(key))
                {
                    equalCount++;
                }
                else
                {
                    deltaCount++;
                }
            }

            AppendPerformOpsProfileLog(
                $"[GarriZo][FacadeDiff] base_zone_key={baseZoneKey} comparison_zone_key={comparisonZoneKey} " +
                $"base_key_count={baseDefinitionKeys.Count} comparison_match_count={equalCount} comparison_miss_count={deltaCount}");
        }

        /// <summary>
        /// Item1 of each block tuple is the Rhino definition index and Item7 the block name, which
        /// are resolved through the zone's own index map. The set is ordinal, so "name:X" and
        /// "name:x" count as different keys.
        /// </summary>
        private static HashSet<string> BuildZoneDefinitionKeySet(FacadeZone zone)
        {
            Dictionary<int, string> definitionKeyByRhinoDefinition = BuildDefinitionKeyByRhinoDefinitionIndex(zone);
            var keys = new HashSet<string>(StringComparer.Ordinal);
            List<Tuple<int, List<Mesh>, List<List<Curve>>, List<Transform>, List<string>, List<Brep>, string>> blocks = zone?.BlockTransforms;
            if (blocks == null)
            {
                return keys;
            }

            for (int i = 0; i < blocks.Count; i++)
            {
                Tuple<int, List<Mesh>, List<List<Curve>>, List<Transform>, List<string>, List<Brep>, string> block = blocks[i];
                if (block == null)
                {
                    continue;
                }

                string definitionKey = ResolveDefinitionKeyForBlock(
                    block.Item1,
                    block.Item7,
                    definitionKeyByRhinoDefinition);
                if (!string.IsNullOrWhiteSpace(definitionKey))
                {
                    keys.Add(definitionKey);
                }
            }

            return keys;
        }

        /// <summary>
        /// Moves one block instance onto a copy of its definition. The copy holds duplicated
        /// geometry and attributes and is named source + marker + batch id. The new instance gets
        /// the same transform and a detached tag, the original is deleted, and the copy is marked
        /// as a broken facade definition. It returns false when the object is not an instance,
        /// there is no document, the name is blank or already detached, the definition is missing,
        /// deleted or a reference, or any member lacks geometry. The out values can be set even
        /// when it returns false.
        /// </summary>
        private bool DetachInstanceDefinition(
            RhinoObject obj,
            string detachBatchId,
            ObjectAttributes detachedInstanceAttributes,
            IDictionary<string, int> detachedDefinitionIndexBySourceName,
            out string zoneKey,
            out string originalManagedBlockName)
        {
            zoneKey = null;
            originalManagedBlockName = null;
            if (!(obj is InstanceObject instanceObject))
            {
                return false;
            }

            RhinoDoc doc = GarriZoPlugin.Instance?.CurrentDocument;
            if (doc == null)
            {
                return false;
            }

            InstanceDefinition sourceDefinition = instanceObject.InstanceDefinition;
            if (sourceDefinition == null)
            {
                return false;
            }

            string sourceName = sourceDefinition.Name;
            originalManagedBlockName = sourceName;

            // The zone comes from the object's tag. A zone parsed from the block name is used only
            // when the name-based fallback is enabled.
            zoneKey = LayerUtils.GetAttributeTag(instanceObject.Attributes, PreviewZoneKey);
            if (string.IsNullOrWhiteSpace(zoneKey) && FacadeDesignerManagedPreviewHelpers.IsNameBasedZoneFallbackEnabled())
            {
                FacadeDesignerManagedPreviewHelpers.TryGetZoneKeyFromBlockName(sourceName, out zoneKey);
            }

            // A name with the detached marker is already a detached copy, so returning false keeps
            // a copy from being detached again into a copy of a copy.
            if (string.IsNullOrWhiteSpace(sourceName) || sourceName.Contains(DetachedDefinitionMarker))
            {
                return false;
            }

            InstanceDefinition currentSourceDefinition = doc.InstanceDefinitions.Find(sourceName);
            if (currentSourceDefinition == null)
            {
                return false;
            }

            if (currentSourceDefinition.IsDeleted || currentSourceDefinition.IsReference)
            {
                return false;
            }

            // The cache lets every instance of one source in a batch share a single detached
            // definition. A cached index is reused only while it is within the table's count and
            // points to a valid, undeleted definition, because the document may have changed since
            // it was stored.
            int detachedDefinitionIndex = -1;
            if (detachedDefinitionIndexBySourceName != null &&
                detachedDefinitionIndexBySourceName.TryGetValue(sourceName, out int cachedDetachedDefinitionIndex) &&
                cachedDetachedDefinitionIndex >= 0 &&
                cachedDetachedDefinitionIndex < doc.InstanceDefinitions.Count)
            {
                InstanceDefinition cachedDetachedDefinition = doc.InstanceDefinitions[cachedDetachedDefinitionIndex];
                if (cachedDetachedDefinition != null && cachedDetachedDefinition.IsValid && !cachedDetachedDefinition.IsDeleted)
                {
                    detachedDefinitionIndex = cachedDetachedDefinitionIndex;
                    GarriZo.Facade.Telemetry.FacadePerformanceTelemetry.RecordDetachDefinitionReused(sourceName);
                }
            }

            if (detachedDefinitionIndex < 0)
            {
                string baseName = sourceName + DetachedDefinitionMarker + detachBatchId;
                string detachedDefinitionName = baseName;
                // Finds the first free name: baseName, then baseName_1, baseName_2 and so on. A
                // name held only by a deleted definition counts as free.
                for (int suffix = 1; doc.InstanceDefinitions.Find(detachedDefinitionName) is InstanceDefinition existing && !existing.IsDeleted; suffix++)
                {
                    detachedDefinitionName = $"{baseName}_{suffix}";
                }

                InstanceDefinition existingDetached = doc.InstanceDefinitions.Find(detachedDefinitionName);
                if (existingDetached != null && !existingDetached.IsDeleted)
                {
                    return false;
                }

                RhinoObject[] definitionObjects = currentSourceDefinition.GetObjects();
                if (definitionObjects == null || definitionObjects.Length == 0)
                {
                    return false;
                }

                var geometries = new List<GeometryBase>(definitionObjects.Length);
                var geometryAttributes = new List<ObjectAttributes>(definitionObjects.Length);
                // Any member without geometry aborts before anything is added to the document, so
                // no partial definition is created.
                for (int i = 0; i < definitionObjects.Length; i++)
                {
                    RhinoObject sourceObject = definitionObjects[i];
                    if (sourceObject?.Geometry == null)
                    {
                        return false;
                    }

                    geometries.Add(sourceObject.Geometry.Duplicate());
                    geometryAttributes.Add(sourceObject.Attributes?.Duplicate() ?? new ObjectAttributes());
                }

                // An origin base point keeps member coordinates unchanged, so the original
                // instance transform places the copy exactly where the source instance was.
                detachedDefinitionIndex = doc.InstanceDefinitions.Add(
                    detachedDefinitionName,
                    currentSourceDefinition.Description,
                    Point3d.Origin,
                    geometries,
                    geometryAttributes);
                if (detachedDefinitionIndex < 0)
                {
                    return false;
                }
                GarriZo.Facade.Telemetry.FacadePerformanceTelemetry.RecordDetachDefinitionCreated(sourceName);

                if (detachedDefinitionIndexBySourceName != null)
                {
                    detachedDefinitionIndexBySourceName[sourceName] = detachedDefinitionIndex;
                }
            }

            // Caller-supplied attributes win over the instance's own. The outer Duplicate means
            // tagging below never changes the caller's object.
            ObjectAttributes newAttributes = (detachedInstanceAttributes ?? instanceObject.Attributes?.Duplicate())?.Duplicate()
                ?? new ObjectAttributes();
            LayerUtils.SetAttributeTag(newAttributes, PreviewDetachStateKey, PreviewDetachStateDetached);

            // The new instance is added before the original is deleted, so a failed add leaves the
            // original in the document.
            Guid addedId = doc.Objects.AddInstanceObject(detachedDefinitionIndex, instanceObject.InstanceXform, newAttributes);
            if (addedId == Guid.Empty)
            {
                return false;
            }
            doc.Objects.Delete(instanceObject.Id, quiet: true);

            InstanceDefinition detachedDefinition = doc.InstanceDefinitions[detachedDefinitionIndex];
            if (detachedDefinition == null || detachedDefinition.IsDeleted)
            {
                return false;
            }

            LayerUtils.MarkBrokenFacadeDefinition(doc, detachedDefinition.Id);

            return true;
        }

        /// <summary>
        /// Breaks the link of one queued object and returns true only when its instance was moved
        /// onto a detached definition. The transform captured at replace time is preferred over the
        /// current one, and Transform.Unset entries are ignored. affectedZoneKeys must be non-null
        /// whenever a detach succeeds with a zone key.
        /// </summary>
        private bool TryUnlinkManagedPreviewObject(
            RhinoDoc doc,
            Guid objectId,
            string detachBatchId,
            IDictionary<Guid, Transform> originalTransformsById,
            IDictionary<string, int> detachedDefinitionIndexBySourceName,
            ISet<string> affectedZoneKeys)
        {
            RhinoObject rhinoObject = doc.Objects.FindId(objectId);
            if (rhinoObject == null || !IsLinkedPreviewObject(rhinoObject))
            {
                return false;
            }

            // Objects that are not instances get Transform.Unset here.
            Transform originalTransform = (rhinoObject as InstanceObject)?.InstanceXform ?? Transform.Unset;
            if (originalTransformsById != null &&
                originalTransformsById.TryGetValue(objectId, out Transform transformFromEvent) &&
                transformFromEvent != Transform.Unset)
            {
                originalTransform = transformFromEvent;
            }

            // Retags a copy of the attributes as unlinked: user string "0", link state broken,
            // detach state cleared. The copy moves to the zone's scope layer when that layer
            // exists.
            ObjectAttributes attributes = rhinoObject.Attributes.Duplicate();
            LayerUtils.SetAttributeTag(attributes, PreviewUserStringKey, "0");
            LayerUtils.SetAttributeTag(attributes, PreviewLinkStateKey, PreviewLinkStateBroken);
            LayerUtils.SetAttributeTag(attributes, PreviewDetachStateKey, string.Empty);

            string sourceZoneKey = LayerUtils.GetAttributeTag(rhinoObject.Attributes, PreviewZoneKey);
            int scopeLayerIndex = GetScopeLayerIndexForZoneKey(sourceZoneKey);
            if (scopeLayerIndex >= 0)
            {
                attributes.LayerIndex = scopeLayerIndex;
            }

            if (DetachInstanceDefinition(
                    rhinoObject,
                    detachBatchId,
                    attributes,
                    detachedDefinitionIndexBySourceName,
                    out string zoneKey,
                    out string originalManagedBlockName))
            {
                // After a successful detach the zone is recorded as affected, and the source block
                // name and original transform are registered through AddSuppressedManagedInstance.
                // A blank zone key skips both steps, but the call still counts as success.
                if (!string.IsNullOrWhiteSpace(zoneKey))
                {
                    affectedZoneKeys.Add(zoneKey);
                    AddSuppressedManagedInstance(zoneKey, originalManagedBlockName, originalTransform);
                }
                return true;
            }

            // If the detach fails, the object stays on its original definition but is rewritten
            // with the broken tags, and it is not counted as unlinked.
            doc.Objects.ModifyAttributes(rhinoObject, attributes, quiet: true);
            return false;
        }

        /// <summary>
        /// Queues replaced linked preview objects for unlinking. Events are ignored after teardown,
        /// during preview syncing or while break-link is suppressed, so replacements in those
        /// states are never queued. The queue stores the replacement's id, and the old object
        /// supplies the transform from before the edit.
        /// </summary>
        private void OnReplaceRhinoObject(object sender, RhinoReplaceObjectEventArgs e)
        {
            if (_isTornDown || _isPreviewSyncing || IsBreakLinkSuppressed() || e == null)
            {
                return;
            }

            RhinoObject oldObject = e.OldRhinoObject;
            if (!IsLinkedPreviewObject(oldObject))
            {
                return;
            }

            RhinoObject newObject = e.NewRhinoObject;
            if (newObject == null)
            {
                return;
            }

            InstanceObject oldInstanceObject = oldObject as InstanceObject;
            Transform oldTransform = oldInstanceObject?.InstanceXform ?? Transform.Unset;

            // Every linked replacement is queued, but a transform is stored only when the old
            // object was an instance. The two collections are locked separately.
            lock (_pendingBreakLinkObjectIds)
            {
                _pendingBreakLinkObjectIds.Add(newObject.Id);
            }

            if (oldInstanceObject != null)
            {
                lock (_pendingBreakLinkOriginalTransforms)
                {
                    _pendingBreakLinkOriginalTransforms[newObject.Id] = oldTransform;
                }
            }

            // A burst of replace events within 200 ms leads to a single processing pass.
            const int debounceMs = 200;
            SchedulePendingBrokenLinksProcessing(debounceMs);
        }

        /// <summary>
        /// Debounces with a version counter. Each call increments the counter, and after the delay
        /// its task goes on only if no later call has incremented it. Example: calls at 0 ms and
        /// 150 ms take versions 5 and 6. At 200 ms task 5 sees 6 and exits, and at 350 ms task 6
        /// runs. The processing itself runs on the UI thread through FormUiHelpers.
        /// </summary>
        private void SchedulePendingBrokenLinksProcessing(int debounceMs = 200)
        {
            if (_isTornDown)
            {
                return;
            }

            int scheduleVersion = System.Threading.Interlocked.Increment(ref _breakLinkDebounceVersion);
            Task.Run(async () =>
            {
                if (debounceMs > 0)
                {
                    await Task.Delay(debounceMs).ConfigureAwait(false);
                }

                if (_isTornDown)
                {
                    return;
                }

                int latestVersion = System.Threading.Volatile.Read(ref _breakLinkDebounceVersion);
                if (scheduleVersion != latestVersion)
                {
                    return;
                }

                GarriZo.Rh.FormUiHelpers.InvokeOnUiThreadSafe("FacadeDesigner.ProcessPendingBrokenLinks", ProcessPendingBrokenLinks);
            });
        }

        /// <summary>
        /// Incrementing the version makes any waiting task exit at its version check. The queued
        /// ids and transforms are then discarded.
        /// </summary>
        private void CancelPendingBrokenLinksProcessing()
        {
            System.Threading.Interlocked.Increment(ref _breakLinkDebounceVersion);
            lock (_pendingBreakLinkObjectIds)
            {
                _pendingBreakLinkObjectIds.Clear();
            }
            lock (_pendingBreakLinkOriginalTransforms)
            {
                _pendingBreakLinkOriginalTransforms.Clear();
            }
        }

        /// <summary>
        /// Returns early, with the queue kept, while torn down, syncing or suppressed. Otherwise it
        /// snapshots and clears both queues under their locks, so events that arrive during
        /// processing wait for the next pass.
        /// </summary>
        private void ProcessPendingBrokenLinks()
        {
            if (_isTornDown || _isPreviewSyncing || IsBreakLinkSuppressed())
            {
                return;
            }

            List<Guid> objectIds;
            Dictionary<Guid, Transform> originalTransformsById;
            lock (_pendingBreakLinkObjectIds)
            {
                if (_pendingBreakLinkObjectIds.Count == 0)
                {
                    return;
                }
                objectIds = _pendingBreakLinkObjectIds.ToList();
                _pendingBreakLinkObjectIds.Clear();
            }

            lock (_pendingBreakLinkOriginalTransforms)
            {
                originalTransformsById = new Dictionary<Guid, Transform>(_pendingBreakLinkOriginalTransforms);
                _pendingBreakLinkOriginalTransforms.Clear();
            }

            // The queues are already cleared at this point, so with no current document the
            // snapshot is dropped.
            RhinoDoc doc = GarriZoPlugin.Instance?.CurrentDocument;
            if (doc == null)
            {
                return;
            }

            // The document state is saved only when the returned count shows at least one object
            // was unlinked.
            if (UnlinkManagedPreviewObjects(objectIds, originalTransformsById, 200, null, false) > 0)
                GarriZoPlugin.Instance.SaveStateToDocument();
        }

        /// <summary>
        /// Drops Guid.Empty and duplicate ids, keeping first-seen order, then splits the ids into
        /// half-open (start, end) index ranges over OrderedObjectIds. A batch size below 1 is
        /// treated as 1. Example: 5 ids with batch size 2 give (0,2), (2,4) and (4,5). Null or
        /// all-empty input gives an empty plan.
        /// </summary>
        private static UnlinkPlan BuildUnlinkPlan(IEnumerable<Guid> objectIds, int batchSize)
        {
            var plan = new UnlinkPlan();
            if (objectIds == null)
            {
                return plan;
            }

            var distinctIds = objectIds
                .Where(id => id != Guid.Empty)
                .Distinct()
                .ToList();
            if (distinctIds.Count == 0)
            {
                return plan;
            }

            plan.OrderedObjectIds.AddRange(distinctIds);
            batchSize = Math.Max(1, batchSize);
            for (int start = 0; start < distinctIds.Count; start += batchSize)
            {
                int end = Math.Min(distinctIds.Count, start + batchSize);
                plan.Batches.Add((start, end));
            }

            return plan;
        }
    }
}
