/*
 * Manages how facade zones are previewed in Rhino, either as tagged "managed" Breps and block
 * instances written into the document or as meshes, wires and block transforms drawn by a display
 * conduit, as chosen by UseDocumentPreview. The full refresh in UpdatePreview, the per-zone update
 * and removal entry points and ApplyPreviewDelta all check visibility and preview mode first. In
 * conduit mode they fall back to the full refresh. Managed objects are tracked per zone key in
 * _managedPreviewObjectIdsByZone, a locked map; when it holds no ids, the code scans the document
 * for objects carrying the preview tag instead. Debounced zone requests collect keys on a
 * background task and apply them on the UI thread, and the designer's state is also converted to
 * and from FacadePluginData for saving and loading.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using GarriZo.Rh;
using Newtonsoft.Json;
using Rhino;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using GarriZo;
using GarriZo.Facade.Operation_Interfaces;
using GarriZo.Facade.StateManagement;
using GarriZo.Rh.FacadeUI;
using GarriZo.Rh.MassingUI;

namespace GarriZo.Facade
{
    public partial class FacadeDesigner
    {
        /// <summary>
        /// Collects the ids of instance definitions that a zone's block transforms point to, where
        /// Item1 of each tuple is an index into doc.InstanceDefinitions. Null entries, out-of-range
        /// indices and deleted definitions are skipped, and repeated indices collapse because the
        /// result is a set. Example: indices 0, 0 and 5 against a table of 3 definitions yield one
        /// id. A null document or a null transform list gives an empty set.
        /// </summary>
        private static HashSet<Guid> CollectLiveZoneDefinitionIds(RhinoDoc doc, FacadeZone zone)
        {
            var result = new HashSet<Guid>();
            if (doc == null || zone?.BlockTransforms == null)
            {
                return result;
            }

            var blocks = zone.BlockTransforms;
            for (int i = 0; i < blocks.Count; i++)
            {
                var block = blocks[i];
                if (block == null)
                {
                    continue;
                }

                int index = block.Item1;
                // The range check keeps the indexer from throwing on negative indices or indices
                // past the end of the definition table.
                if (index < 0 || index >= doc.InstanceDefinitions.Count)
                {
                    continue;
                }

                var definition = doc.InstanceDefinitions[index];
                if (definition != null && !definition.IsDeleted)
                {
                    result.Add(definition.Id);
                }
            }

            return result;
        }

        /// <summary>
        /// Full preview refresh over every zone. When hidden, it clears the conduit and only
        /// persists. In document mode it syncs managed objects; in conduit mode it pushes freshly
        /// built mesh, wire and block-transform lists into the conduit. Both visible paths finish
        /// by rebuilding text labels and persisting if requested.
        /// </summary>
        public void UpdatePreview(bool persistState = true)
        {
            if (!IsPreviewVisible)
            {
                Conduit.Clear();
                PersistIfRequested(persistState);
                return;
            }

            // The conduit is re-shown even in document mode because UpdateText draws zone labels
            // through it.
            if (Conduit != null && !Conduit.Enabled)
            {
                Conduit.Show();
            }

            if (UseDocumentPreview)
            {
                var doc = GarriZoPlugin.Instance?.CurrentDocument;

                // The && short-circuits, so the document is only reindexed when no zone has solved
                // breps or block transforms. If that reindex finds any tagged object, the existing
                // document geometry is kept as the preview and the full sync below is skipped.
                // Passing false for linkedOnly means every managed object counts, linked or not.
                bool hasSolvedPreviewContent = HasAnySolvedPreviewOutputs();
                if (!hasSolvedPreviewContent && ReindexManagedPreviewObjectsFromDocument(doc, false) > 0)
                {
                    ClearOverlayConduitState();
                    UpdateText();
                    PersistIfRequested(persistState);
                    return;
                }

                // Normal document path: every zone is synced, then the bounds cache is rebuilt
                // from the document so it matches the objects just written, and the conduit
                // overlay is cleared because the document now carries the geometry.
                SyncManagedPreviewObjectsAll();
                RebuildManagedZoneBoundsCache(doc);
                ClearOverlayConduitState();
            }
            else
            {

                // WireBreps and PreviewSolid are computed properties, so each read here builds a
                // new list from the currently visible zones.
                Conduit.PreviewSolid = PreviewSolid;
                Conduit.PreviewWires = WireBreps;
                // BlockTransforms must be recomputed before it is handed to the conduit, otherwise
                // the conduit would draw the previous set.
                RefreshBlockTransforms();
                Conduit.BlockTransforms = BlockTransforms;
            }
            UpdateText();
            PersistIfRequested(persistState);
        }

        /// <summary>
        /// Returns true as soon as any zone of any facade view holds at least one current brep or
        /// block transform. Meshes are not checked. Null views, models, zone lists and zones are
        /// skipped, and no views at all gives false.
        /// </summary>
        private bool HasAnySolvedPreviewOutputs()
        {
            if (BuildingFacadeViews == null || BuildingFacadeViews.Count == 0)
            {
                return false;
            }

            for (int i = 0; i < BuildingFacadeViews.Count; i++)
            {
                var facade = BuildingFacadeViews[i]?.Model;
                if (facade?.FacadeZones == null)
                {
                    continue;
                }

                for (int j = 0; j < facade.FacadeZones.Count; j++)
                {
                    var zone = facade.FacadeZones[j];
                    if (zone == null)
                    {
                        continue;
                    }

                    if ((zone.CurrentBreps?.Count ?? 0) > 0)
                    {
                        return true;
                    }

                    if ((zone.BlockTransforms?.Count ?? 0) > 0)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Single-zone refresh. When hidden it only persists; in conduit mode it runs the full
        /// refresh, because the conduit lists are built from all visible zones. With no current
        /// document it returns without persisting. It passes null as the key argument, whereas
        /// UpdatePreviewForZones passes the key it has already computed.
        /// </summary>
        public void UpdatePreviewForZone(FacadeZone zone, bool persistState = true)
        {
            if (zone == null)
                return;

            if (!IsPreviewVisible)
            {
                PersistIfRequested(persistState);
                return;
            }

            if (!UseDocumentPreview)
            {
                UpdatePreview(persistState);
                return;
            }

            var doc = GarriZoPlugin.Instance?.CurrentDocument;
            if (doc == null)
                return;

            // _isPreviewSyncing stays raised while document objects are being changed, and the
            // finally block lowers it even if the sync throws.
            _isPreviewSyncing = true;
            try
            {
                PrepareDiffColorProfileForVisibleZones();
                SyncManagedZonePreview(doc, zone, null);
            }
            finally
            {
                _isPreviewSyncing = false;
            }

            ClearOverlayConduitState();
            UpdateText();
            PersistIfRequested(persistState);
        }

        /// <summary>
        /// Changes preview visibility. A call with the current state does nothing when hidden. When
        /// visible, it still re-shows the conduit and managed objects and forces a full refresh.
        /// Hiding either deletes managed objects (default) or just hides them; both paths clear the
        /// bounds cache, hide the conduit and redraw.
        /// </summary>
        public void SetPreviewVisible(bool visible, bool clearManagedPreviewOnHide = true)
        {
            if (IsPreviewVisible == visible)
            {
                // Keep conduit enabled when requested to stay visible.
                if (visible)
                {
                    Conduit?.Show();
                    if (UseDocumentPreview)
                        SetManagedPreviewObjectsVisible(true);
                    UpdatePreview(persistState: true);
                }
                return;
            }

            // The flag is stored before any document work, so the UpdatePreview call on the show
            // path sees the preview as visible and does not take its hidden branch.
            IsPreviewVisible = visible;
            var doc = GarriZoPlugin.Instance?.CurrentDocument;
            if (!visible)
            {
                // Turning preview off can either remove managed objects (default)
                // or keep them and just hide them.
                if (UseDocumentPreview && clearManagedPreviewOnHide)
                {
                    // allowFallbackScan lets the clear also find tagged objects in the document
                    // when the tracking map has no ids for them.
                    ClearManagedPreviewObjects(doc, allowFallbackScan: true);
                }

                if (UseDocumentPreview && !clearManagedPreviewOnHide)
                {
                    SetManagedPreviewObjectsVisible(false);
                }

                // The bounds cache is emptied under a lock on itself, and it is emptied whether
                // managed objects were deleted or only hidden.
                lock (_managedZoneBoundsByKey)
                {
                    _managedZoneBoundsByKey.Clear();
                }

                Conduit.Hide();
                doc?.Views.Redraw();
            }
            else
            {
                Conduit.Show();
                if (UseDocumentPreview)
                    SetManagedPreviewObjectsVisible(true);
                // Always sync on show so zone changes made while hidden are reflected.
                UpdatePreview(persistState: true);
            }
        }

        /// <summary>
        /// Shows or hides every managed preview object. Ids are copied out of the tracking map
        /// under its lock, so the document calls below run outside the lock. With no current
        /// document the call does nothing.
        /// </summary>
        public void SetManagedPreviewObjectsVisible(bool visible)
        {
            var doc = GarriZoPlugin.Instance?.CurrentDocument;
            if (doc == null)
                return;

            var toToggle = new HashSet<Guid>();
            lock (_managedPreviewObjectIdsByZone)
            {
                foreach (var kvp in _managedPreviewObjectIdsByZone)
                {
                    var ids = kvp.Value;
                    if (ids == null)
                        continue;

                    foreach (var id in ids)
                    {
                        if (id == Guid.Empty)
                            continue;
                        toToggle.Add(id);
                    }
                }
            }

            // The document scan runs only when the map yields no ids at all. If any zone is
            // tracked, tagged objects outside the map are left as they are.
            if (toToggle.Count == 0)
            {
                foreach (var obj in doc.Objects.GetObjectList(ObjectType.Brep | ObjectType.InstanceReference))
                {
                    if (obj == null || !IsManagedPreviewObject(obj))
                        continue;
                    toToggle.Add(obj.Id);
                }
            }

            foreach (var id in toToggle)
            {
                if (id == Guid.Empty)
                    continue;

                if (visible)
                {
                    doc.Objects.Show(id, true);
                }
                else
                {
                    doc.Objects.Hide(id, true);
                }
            }
        }

        /// <summary>
        /// An object counts as managed only when the tag stored under PreviewUserStringKey is
        /// exactly "1" under an ordinal comparison. A missing tag or any other value, such as
        /// "true", means it is not managed.
        /// </summary>
        public bool IsManagedPreviewObject(RhinoObject obj)
        {
            if (obj == null)
                return false;

            var isManaged = LayerUtils.GetAttributeTag(obj.Attributes, PreviewUserStringKey);
            return string.Equals(isManaged, "1", StringComparison.Ordinal);
        }

        /// <summary>
        /// Rebuilds the tracking map from document tags. The map is cleared first, so ids that are
        /// no longer found are dropped. Each tagged Brep or instance reference with a non-blank
        /// zone key is tracked, and linkedOnly narrows this to objects whose link-state tag equals
        /// PreviewLinkStateLinked. The return value counts objects, not zones: 3 objects spread
        /// over 2 zones give 3. The bounds cache and the link-state UI are then refreshed from the
        /// new map.
        /// </summary>
        public int ReindexManagedPreviewObjectsFromDocument(RhinoDoc doc = null, bool linkedOnly = false)
        {
            doc = doc ?? GarriZoPlugin.Instance?.CurrentDocument;
            if (doc == null)
                return 0;

            lock (_managedPreviewObjectIdsByZone)
            {
                _managedPreviewObjectIdsByZone.Clear();
            }

            int count = 0;
            foreach (var obj in doc.Objects.GetObjectList(ObjectType.Brep | ObjectType.InstanceReference))
            {
                if (obj == null || !IsManagedPreviewObject(obj))
                    continue;
                if (linkedOnly && !IsLinkedPreviewObject(obj))
                    continue;

                var zoneKey = LayerUtils.GetAttributeTag(obj.Attributes, PreviewZoneKey);
                // Objects that are tagged as managed but have no zone key are neither tracked nor
                // counted.
                if (string.IsNullOrWhiteSpace(zoneKey))
                    continue;

                TrackManagedPreviewObject(zoneKey, obj.Id);
                count++;
            }

            RebuildManagedZoneBoundsCache(doc);
            RefreshLinkStateUi();
            return count;
        }

        /// <summary>
        /// Linked means managed and also carrying a link-state tag that equals
        /// PreviewLinkStateLinked under an ordinal comparison.
        /// </summary>
        private bool IsLinkedPreviewObject(RhinoObject obj)
        {
            if (!IsManagedPreviewObject(obj))
                return false;

            var state = LayerUtils.GetAttributeTag(obj.Attributes, PreviewLinkStateKey);
            return string.Equals(state, PreviewLinkStateLinked, StringComparison.Ordinal);
        }

        /// <summary>
        /// Applies a batch of zone updates and removals. Null zones are dropped, removals run
        /// before updates, and both sub-calls pass persistState false, so state is persisted at
        /// most once, at the end.
        /// </summary>
        public void ApplyPreviewDelta(
            IEnumerable<FacadeZone> zonesToUpdate = null,
            IEnumerable<FacadeZone> zonesToRemove = null,
            bool persistState = true)
        {
            var toUpdate = (zonesToUpdate ?? Enumerable.Empty<FacadeZone>())
                .Where(z => z != null)
                .ToList();
            var toRemove = (zonesToRemove ?? Enumerable.Empty<FacadeZone>())
                .Where(z => z != null)
                .ToList();

            // Removes must not strip managed preview for zones that are also being updated.
            if (toUpdate.Count > 0 && toRemove.Count > 0)
            {
                // Keys are compared case-insensitively, so a zone in both lists is only updated.
                // Example: update {A} and remove {a, B} leave removal {B}. Zones to remove whose
                // key is blank stay in the list, and RemovePreviewForZones drops their keys later.
                var updateKeys = new HashSet<string>(
                    toUpdate.Select(FacadeDesignerManagedPreviewHelpers.GetZoneKey).Where(k => !string.IsNullOrWhiteSpace(k)),
                    StringComparer.OrdinalIgnoreCase);
                if (updateKeys.Count > 0)
                {
                    toRemove = toRemove.Where(z =>
                    {
                        var k = FacadeDesignerManagedPreviewHelpers.GetZoneKey(z);
                        return string.IsNullOrWhiteSpace(k) || !updateKeys.Contains(k);
                    }).ToList();
                }
            }

            // Even with nothing left to do, a requested persist still happens.
            if (toRemove.Count == 0 && toUpdate.Count == 0)
            {
                PersistIfRequested(persistState);
                return;
            }

            if (toRemove.Count > 0)
            {
                RemovePreviewForZones(toRemove, persistState: false);
            }
            if (toUpdate.Count > 0)
            {
                UpdatePreviewForZones(toUpdate, persistState: false);
            }
            PersistIfRequested(persistState);
        }

        /// <summary>
        /// Syncs managed preview for a set of zones. A null collection triggers a full refresh, a
        /// hidden preview only persists, conduit mode falls back to the full refresh, and a missing
        /// document returns without persisting. Stopwatches exist only when EnableFacadePerfLogs is
        /// set.
        /// </summary>
        public void UpdatePreviewForZones(IEnumerable<FacadeZone> zones, bool persistState = true)
        {
            var totalSw = EnableFacadePerfLogs ? Stopwatch.StartNew() : null;
            if (zones == null)
            {
                UpdatePreview(persistState);
                return;
            }

            if (!IsPreviewVisible)
            {
                PersistIfRequested(persistState);
                return;
            }

            if (!UseDocumentPreview)
            {
                UpdatePreview(persistState);
                return;
            }

            var doc = GarriZoPlugin.Instance?.CurrentDocument;
            if (doc == null)
                return;

            var zoneList = zones.Where(z => z != null).ToList();
            if (zoneList.Count == 0)
            {
                PersistIfRequested(persistState);
                return;
            }

            // Case-insensitive key set: a zone listed twice, or two zones whose keys differ only
            // in case, are synced once, and the first occurrence wins.
            var updatedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var syncSw = EnableFacadePerfLogs ? Stopwatch.StartNew() : null;
            _isPreviewSyncing = true;
            try
            {
                PrepareDiffColorProfileForVisibleZones();
                for (int i = 0; i < zoneList.Count; i++)
                {
                    var zone = zoneList[i];
                    var zoneKey = FacadeDesignerManagedPreviewHelpers.GetZoneKey(zone);
                    // Zones without a usable key cannot be matched to tagged objects, so they are
                    // skipped.
                    if (string.IsNullOrWhiteSpace(zoneKey))
                    {
                        continue;
                    }

                    if (!updatedKeys.Add(zoneKey))
                    {
                        continue;
                    }

                    SyncManagedZonePreview(doc, zone, zoneKey);
                }
            }
            finally
            {
                _isPreviewSyncing = false;
            }
            syncSw?.Stop();

            var boundsSw = EnableFacadePerfLogs ? Stopwatch.StartNew() : null;
            ClearOverlayConduitState();
            boundsSw?.Stop();

            var textSw = EnableFacadePerfLogs ? Stopwatch.StartNew() : null;
            UpdateText();
            textSw?.Stop();
            PersistIfRequested(persistState);

            if (EnableFacadePerfLogs)
            {
                totalSw.Stop();
            }
        }


        /// <summary>
        /// Turns zones into distinct non-blank keys, compared case-insensitively, and hands them to
        /// RemovePreviewForZoneKeys. Unlike that method, a null collection here triggers a full
        /// refresh rather than just a persist.
        /// </summary>
        public void RemovePreviewForZones(IEnumerable<FacadeZone> zones, bool persistState = true)
        {
            if (zones == null)
            {
                UpdatePreview(persistState);
                return;
            }

            if (!IsPreviewVisible)
            {
                PersistIfRequested(persistState);
                return;
            }

            if (!UseDocumentPreview)
            {
                UpdatePreview(persistState);
                return;
            }

            var doc = GarriZoPlugin.Instance?.CurrentDocument;
            if (doc == null)
                return;

            var keys = new HashSet<string>(
                zones.Where(z => z != null)
                     .Select(z => FacadeDesignerManagedPreviewHelpers.GetZoneKey(z))
                     .Where(k => !string.IsNullOrWhiteSpace(k)),
                StringComparer.OrdinalIgnoreCase);

            RemovePreviewForZoneKeys(keys, persistState);
        }

        /// <summary>
        /// Removes managed preview geometry for the given stable zone keys without requiring FacadeZone references.
        /// </summary>
        public void RemovePreviewForZoneKeys(IEnumerable<string> zoneKeys, bool persistState = true)
        {
            // Keys are cleaned before the state checks, so a null or all-blank key list only
            // persists, even in conduit mode. A hidden preview only persists, conduit mode runs
            // the full refresh, and a missing document returns without persisting.
            var totalSw = EnableFacadePerfLogs ? Stopwatch.StartNew() : null;
            if (zoneKeys == null)
            {
                PersistIfRequested(persistState);
                return;
            }

            var keys = new HashSet<string>(
                zoneKeys.Where(k => !string.IsNullOrWhiteSpace(k)),
                StringComparer.OrdinalIgnoreCase);

            if (keys.Count == 0)
            {
                PersistIfRequested(persistState);
                return;
            }

            if (!IsPreviewVisible)
            {
                PersistIfRequested(persistState);
                return;
            }

            if (!UseDocumentPreview)
            {
                UpdatePreview(persistState);
                return;
            }

            var doc = GarriZoPlugin.Instance?.CurrentDocument;
            if (doc == null)
                return;

            var deleteSw = EnableFacadePerfLogs ? Stopwatch.StartNew() : null;
            _isPreviewSyncing = true;
            try
            {
                var idsToDelete = new HashSet<Guid>();

                // touchedZones starts with every key and loses each key whose tracked ids were
                // found. Whatever remains needs a document scan. Example: keys {A, B} with A
                // tracked to 2 ids and B absent queue those 2 ids and scan only for B.
                var touchedZones = new HashSet<string>(keys, StringComparer.OrdinalIgnoreCase);
                lock (_managedPreviewObjectIdsByZone)
                {
                    foreach (var zoneKey in keys)
                    {
                        if (_managedPreviewObjectIdsByZone.TryGetValue(zoneKey, out var ids) && ids != null && ids.Count > 0)
                        {
                            foreach (var id in ids)
                            {
                                if (id != Guid.Empty)
                                    idsToDelete.Add(id);
                            }
                            touchedZones.Remove(zoneKey);
                        }

                        // Each key is removed from the map whether or not it had ids, so later
                        // lookups do not return deleted objects.
                        _managedPreviewObjectIdsByZone.Remove(zoneKey);
                    }
                }

                // The scan runs only for keys that had no tracked ids. Because touchedZones was
                // built with a case-insensitive comparer, the zone-key tag is matched without
                // regard to case.
                if (touchedZones.Count > 0)
                {
                    var protectedBrokenDefinitionIds = LayerUtils.GetProtectedBrokenFacadeDefinitionIds(doc);
                    foreach (var obj in doc.Objects.GetObjectList(ObjectType.Brep | ObjectType.InstanceReference))
                    {
                        if (!IsManagedPreviewObject(obj))
                            continue;

                        var zoneKey = LayerUtils.GetAttributeTag(obj.Attributes, PreviewZoneKey);
                        if (!touchedZones.Contains(zoneKey))
                            continue;

                        var linkState = LayerUtils.GetAttributeTag(obj.Attributes, PreviewLinkStateKey);
                        bool hasBrokenMarker = string.Equals(linkState, PreviewLinkStateBroken, StringComparison.Ordinal);
                        // An object is kept only when both conditions hold: the broken link-state
                        // marker and an instance definition in the protected set. Either one alone
                        // still leads to deletion.
                        bool hasProtectedDefinition = obj is InstanceObject instance &&
                                                      instance.InstanceDefinition != null &&
                                                      protectedBrokenDefinitionIds.Contains(instance.InstanceDefinition.Id);
                        // FacadeUI flow: broken objects remain as temporary stale geometry while refresh runs.
                        // Keep them on removal so user preview does not vanish before reconcile replaces geometry.
                        if (hasBrokenMarker && hasProtectedDefinition)
                            continue;

                        idsToDelete.Add(obj.Id);
                    }
                }

                // Deletion happens after collection and outside the map lock. The set ensures each
                // id is deleted once, even if it came from both the map and the scan.
                foreach (var id in idsToDelete)
                {
                    doc.Objects.Delete(id, true);
                }

                // Bounds are cleared for every requested key, including keys for which nothing was
                // deleted.
                foreach (var zoneKey in keys)
                {
                    ClearManagedZoneBounds(zoneKey);
                }
            }
            finally
            {
                _isPreviewSyncing = false;
            }

            deleteSw?.Stop();
            var boundsSw = EnableFacadePerfLogs ? Stopwatch.StartNew() : null;
            ClearOverlayConduitState();
            boundsSw?.Stop();
            var textSw = EnableFacadePerfLogs ? Stopwatch.StartNew() : null;
            UpdateText();
            textSw?.Stop();
            PersistIfRequested(persistState);
            totalSw?.Stop();

        }


        /// <summary>
        /// Debounces per-zone refresh requests. Each call adds its key to a shared pending set and
        /// bumps a version counter. After the delay, only the task whose version still matches goes
        /// on and drains the whole set. Example: requests for A at 0 ms and B at 20 ms with 50 ms
        /// debounce: the first task wakes at 50 ms, sees version 2 instead of 1 and exits; the
        /// second wakes at 70 ms and handles {A, B}. Any exception in the task is swallowed.
        /// </summary>
        public void RequestUpdatePreviewForZone(FacadeZone zone, int debounceMs = 50)
        {
            if (zone == null || _isTornDown)
                return;

            var zoneKey = FacadeDesignerManagedPreviewHelpers.GetZoneKey(zone);
            if (string.IsNullOrWhiteSpace(zoneKey))
                return;

            lock (_pendingZonePreviewUpdateKeys)
            {
                _pendingZonePreviewUpdateKeys.Add(zoneKey);
            }

            // Interlocked.Increment keeps the counter consistent across concurrent callers, and
            // the captured value identifies this request for the staleness check.
            var scheduleVersion = Interlocked.Increment(ref _zonePreviewUpdateDebounceVersion);
            Task.Run(async () =>
            {
                try
                {
                    if (debounceMs > 0)
                    {
                        await Task.Delay(debounceMs).ConfigureAwait(false);
                    }

                    // Volatile.Read makes the check see the most recent increment from other
                    // threads, so superseded tasks exit without touching the pending set.
                    if (_isTornDown || Volatile.Read(ref _zonePreviewUpdateDebounceVersion) != scheduleVersion)
                    {
                        return;
                    }

                    List<string> keys;
                    lock (_pendingZonePreviewUpdateKeys)
                    {
                        if (_pendingZonePreviewUpdateKeys.Count == 0)
                        {
                            return;
                        }

                        // The keys are copied and the set is cleared inside the lock, so requests
                        // arriving afterward start a new batch for a later task.
                        keys = _pendingZonePreviewUpdateKeys.ToList();
                        _pendingZonePreviewUpdateKeys.Clear();
                    }

                    // This check comes after draining, so keys drained while the preview is hidden
                    // or torn down are not kept for a later run.
                    if (!IsPreviewVisible || _isTornDown)
                    {
                        return;
                    }

                    var allZones = BuildingFacadeViews
                        ?.Where(v => v?.Model != null)
                        .SelectMany(v => v.Model.FacadeZones ?? Enumerable.Empty<FacadeZone>())
                        .Where(z => z != null)
                        .ToList();
                    if (allZones == null || allZones.Count == 0)
                    {
                        return;
                    }

                    var zonesToUpdate = new List<FacadeZone>();
                    var zonesToRemove = new List<string>();
                    for (int i = 0; i < keys.Count; i++)
                    {
                        var zoneKeyToRefresh = keys[i];
                        // Each key is resolved against all zones of all facade views,
                        // case-insensitively, and the first matching zone is used.
                        var match = allZones.FirstOrDefault(z =>
                            string.Equals(
                                FacadeDesignerManagedPreviewHelpers.GetZoneKey(z),
                                zoneKeyToRefresh,
                                StringComparison.OrdinalIgnoreCase));

                        if (match == null)
                        {
                            // A key with no matching zone is collected as a key only. These keys
                            // are collected but never passed on,
                            // because only zonesToUpdate reaches ApplyPreviewDelta below.
                            zonesToRemove.Add(zoneKeyToRefresh);
                            continue;
                        }

                        zonesToUpdate.Add(match);
                    }

                    // The same conditions are checked here on the background thread and again
                    // inside the UI callback, because they can change between scheduling and
                    // execution.
                    if (_isTornDown || DocumentIsDestructing || !IsPreviewVisible || zonesToUpdate.Count == 0)
                    {
                        return;
                    }

                    // The document changes are marshalled to the UI thread. State is not persisted
                    // for these background refreshes.
                    FormUiHelpers.InvokeOnUiThreadSafe("FacadeDesigner.RequestUpdatePreviewForZone.Apply", () =>
                    {
                        if (_isTornDown || DocumentIsDestructing || !IsPreviewVisible)
                        {
                            return;
                        }

                        ApplyPreviewDelta(zonesToUpdate, null, persistState: false);
                    });
                }
                catch
                {
                    // best-effort preview update
                }
            });
        }

        /// <summary>
        /// Rebuilds zone labels from scratch: one text per visible zone, placed at the center of
        /// its input bounding box and showing its name. The conduit toggle and the redraw run
        /// through the UI-thread helper and redraw RhinoDoc.ActiveDoc, not the plugin's current
        /// document.
        /// </summary>
        public void UpdateText()
        {
            Conduit.PreviewTexts.Clear();
            foreach (var facadeZone in EnumerateVisibleZones())
                Conduit.AddText(facadeZone.InputBoundingBox.Center, facadeZone.Name);
            FormUiHelpers.InvokeOnUiThreadSafe("FacadeDesigner.UpdatePreview.Redraw", () => {
                Conduit.Enabled = false;
                Conduit.Enabled = true;
                RhinoDoc.ActiveDoc.Views.Redraw();
            });
        }

        /// <summary>
        /// Flattens visible zones into composite operations, then operations, then block
        /// transforms. Null lists are skipped at every level, and a null composite or operation is
        /// filtered by the null-conditional checks.
        /// </summary>
        private void RefreshBlockTransforms()
        {
            BlockTransforms = EnumerateVisibleZones().Where(z => z.CompositeOperations != null)
                .SelectMany(z => z.CompositeOperations).Where(c => c?.Operations != null).SelectMany(c => c.Operations)
                .Where(o => o?.BlockTransforms != null).SelectMany(o => o.BlockTransforms).ToList();
        }


        /// <summary>
        /// Both properties are computed on every read, so each access enumerates the visible zones
        /// again and returns a new list. Zones with null brep or mesh lists add nothing.
        /// </summary>
        private List<Tuple<Brep, string>> WireBreps =>
            EnumerateVisibleZones().SelectMany(z => z.CurrentBreps ?? Enumerable.Empty<Tuple<Brep, string>>()).ToList();

        private List<Tuple<Mesh, string>> PreviewSolid =>
            EnumerateVisibleZones().SelectMany(z => z.CurrentMeshes ?? Enumerable.Empty<Tuple<Mesh, string>>()).ToList();

        /// <summary>
        /// Builds the save record from a designer: one saved facade per view, the solver flag, the
        /// form window rectangle (defaults 100, 100, 800 x 600) and snapshots of the link-state
        /// collections. A null designer gives null, and BuildingFacadeViews must be non-null for
        /// the Select to run.
        /// </summary>
        public static FacadePluginData PluginToSaveData(
            FacadeDesigner designer,
            int formX = 100,
            int formY = 100,
            int formWidth = 800,
            int formHeight = 600)
        {
            if (designer == null) return null;
            FacadePluginData saveData = new FacadePluginData
            {
                BuildingFacades = designer.BuildingFacadeViews
                    .Select(x => BuildingFacade.BuildingFacadeToSaveData(x.Model))
                    .ToList(),
                SolverEnabled = designer.SolverEnabled,
                // Persist designer form window state for reopen restoration
                FormX = formX,
                FormY = formY,
                FormWidth = formWidth,
                FormHeight = formHeight,
                FullyUnlinkedZoneKeys = designer.SnapshotFullyUnlinkedZoneKeys(),
                PendingRelinkZoneKeys = designer.SnapshotPendingRelinkZoneKeys(),
                SuppressedManagedInstancesByZone = designer.SnapshotSuppressedManagedInstancesByZone()
            };

            return saveData;
        }
        /// <summary>
        /// Rebuilds a designer from save data. The new instance is stored on the plugin before it
        /// is filled, so the plugin's FacadeDesigner already refers to it while facades are
        /// restored. A null save gives a designer with no facades and the solver enabled, because
        /// SolverEnabled falls back to true. Facades are added before link state is restored and
        /// before the massing views' Update buttons are refreshed.
        /// </summary>
        public static FacadeDesigner FacadeDesignerFromSaveData(FacadePluginData save)
        {

            GarriZoPlugin.Instance.FacadeDesigner = new FacadeDesigner();
            var designer = GarriZoPlugin.Instance.FacadeDesigner;
            foreach (var facadeSaveData in save?.BuildingFacades ?? Enumerable.Empty<BuildingFacadeSaveData>())
            {
                // Each facade is rebuilt against the plugin's current document, or against
                // RhinoDoc.ActiveDoc when there is no current document.
                BuildingFacadeView facadeView = new BuildingFacadeView(BuildingFacade.BuildingFacadeFromSaveData(facadeSaveData, GarriZoPlugin.Instance.LayerUtils, GarriZoPlugin.Instance?.CurrentDocument ?? RhinoDoc.ActiveDoc));
                designer.BuildingFacadeViews.Add(facadeView);

            }

            designer.SolverEnabled = save?.SolverEnabled ?? true;
            designer.RestorePersistedLinkState(save, refreshUi: true);
            // Refresh all buildings' managed facade Update buttons based on current link state
            BuildingMassingView.RefreshAllManagedFacadeUpdateButtons();
            return designer;
        }

        /// <summary>
        /// Runs the rebind with forceRefresh false, so it does not force a full refresh.
        /// </summary>
        public int RebindMissingZoneInputsFromDocument(RhinoDoc doc)
        {
            return RebindZoneInputsFromDocument(doc, forceRefresh: false);
        }
    }
}
