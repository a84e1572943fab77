/*
 * Keeps Rhino document objects in step with facade zones as a managed preview. A full sync adds
 * wire breps and block instances for each visible zone and records their ids under a zone key
 * built from the building name and zone id. Unlinking detaches objects in batches while the
 * preview-sync flag is set. It then flags the touched zones' operations for rebuild, can mark
 * those zones fully unlinked, and queues them for relink. ProcessRelinkQueue or RelinkZone later
 * clears that state and re-solves the matching zone views. Tracked ids, pending relink keys, fully
 * unlinked keys and suppressed instances are separate collections, and this code locks each one on
 * itself whenever it touches it.
 */
using GarriZo.Facade.Telemetry;
using GarriZo.Rh.FacadeUI;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.FileIO;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using GarriZo.Facade.Operation_Interfaces;
using GarriZo.Rh;

namespace GarriZo.Facade
{
    public partial class FacadeDesigner
    {
        /// <summary>
        /// Detaches the given objects from the managed preview and returns how many reported a
        /// change. Ids are deduplicated and processed in batches so progress can be reported and
        /// Rhino can pump messages between batches. For example, 450 ids with a batch size of 200
        /// report (200,450), (400,450) and (450,450), and RhinoApp.Wait runs only after the first
        /// two.
        /// </summary>
        public int UnlinkManagedPreviewObjects(IEnumerable<Guid> objectIds, IDictionary<Guid, Transform> originalTransformsById = null, int batchSize = 200, Action<int, int> progress = null, bool markZonesFullyUnlinked = false)
        {
            // A torn-down designer does nothing and never touches the document.
            if (_isTornDown) return 0;
            var sw = Stopwatch.StartNew();
            var doc = GarriZo.Rh.GarriZoPlugin.Instance?.CurrentDocument;
            if (doc == null || objectIds == null) return 0;
            var ids = objectIds.Distinct().ToList();
            if (ids.Count == 0) return 0;
            // A batch size of zero or less would leave the loop's start index unchanged forever,
            // so it is clamped to at least 1.
            batchSize = Math.Max(1, batchSize);

            bool hadChanges = false;
            int detachedCount = 0;
            // Both collections are shared by every per-object call in this run. The zone keys
            // collected here drive the rebuild, relink and sweep steps after the loop.
            var touchedZoneKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var blockKeyCache = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            int total = ids.Count;
            int done = 0;
            // The flag stays set for the whole batch loop, and the finally block clears it even if
            // an unlink throws partway through.
            _isPreviewSyncing = true;

            try
            {
                // One 8-character hex token is generated per call and passed to every per-object
                // unlink in this run.
                string suppressionRunToken = Guid.NewGuid().ToString("N").Substring(0, 8);
                for (int start = 0; start < total; start += batchSize)
                {
                    int end = Math.Min(total, start + batchSize);
                    for (int i = start; i < end; i++)
                    {
                        var objectId = ids[i];
                        var hadManagedPreviewChange = TryUnlinkManagedPreviewObject(doc, objectId, suppressionRunToken, originalTransformsById, blockKeyCache, touchedZoneKeys);
                        // Objects that report no change add nothing to the returned count and do
                        // not, on their own, trigger the follow-up steps.
                        if (!hadManagedPreviewChange) continue;
                        hadChanges = true;
                        detachedCount++;
                    }

                    done = end;
                    progress?.Invoke(done, total);
                    // There is no wait after the final batch, because no work remains.
                    if (done < total)
                    {
                        RhinoApp.Wait();
                    }
                }
            }
            finally
            {
                _isPreviewSyncing = false;
            }

            // Follow-up runs only if at least one object changed: the operations are flagged for
            // rebuild, the zones are optionally marked fully unlinked, and then the zones are
            // queued for relink.
            if (hadChanges)
            {
                ForceManagedOperationsPendingRebuild(touchedZoneKeys);
                if (markZonesFullyUnlinked) MarkZonesFullyUnlinked(touchedZoneKeys);
                EnqueueRelinkZones(touchedZoneKeys);
            }
            // The bounds cache is rebuilt on every completed call, even when nothing changed.
            RebuildManagedZoneBoundsCache(doc);
            // The orphan sweep is requested only when some zone key was collected during the loop.
            if (touchedZoneKeys.Count > 0)
                LayerUtils.RequestGlobalFacadeOrphanSweep(doc, "unlink_sync");
            sw.Stop();
            FacadePerformanceTelemetry.RecordActionTiming("unlink_sync", touchedZoneKeys.Count, sw.ElapsedMilliseconds);
            FacadePerformanceTelemetry.RecordCatalogTotalDefinitions(doc.InstanceDefinitions?.Count ?? 0, "unlink_sync");
            return detachedCount;
        }

        /// <summary>
        /// Reads the document and collects the linked ids on the UI thread, then hands them to the
        /// async unlink with no original transforms. Because of ConfigureAwait(false),
        /// continuations do not return to the captured context.
        /// </summary>
        public async Task<int> UnlinkAllLinkedManagedPreviewObjectsAsync(int batchSize = 200, Action<int, int> progress = null, bool markZonesFullyUnlinked = false)
        {
            if (_isTornDown) return 0;
            var ids = await FormUiHelpers.InvokeOnUiThreadAsync(() =>
            {
                var doc = GarriZo.Rh.GarriZoPlugin.Instance?.CurrentDocument;
                return GetLinkedManagedPreviewObjectIds(doc);
            }).ConfigureAwait(false);
            return await UnlinkManagedPreviewObjectsAsync(ids, null, batchSize, progress, markZonesFullyUnlinked).ConfigureAwait(false);
        }

        /// <summary>
        /// Synchronous counterpart that unlinks every linked instance reference in the current
        /// document, with no original transforms.
        /// </summary>
        public int UnlinkAllLinkedManagedPreviewObjects(int batchSize = 200, Action<int, int> progress = null, bool markZonesFullyUnlinked = false)
        {
            if (_isTornDown) return 0;
            var doc = GarriZo.Rh.GarriZoPlugin.Instance?.CurrentDocument;
            if (doc == null) return 0;
            var previewIds = GetLinkedManagedPreviewObjectIds(doc);
            return UnlinkManagedPreviewObjects(previewIds, null, batchSize, progress, markZonesFullyUnlinked);
        }

        /// <summary>
        /// Rebuilds the whole preview. It deletes every tracked preview object, then re-adds
        /// objects for each zone that is visible, belongs to a visible building and is not marked
        /// fully unlinked.
        /// </summary>
        private void SyncManagedPreviewObjectsAll()
        {
            var doc = GarriZo.Rh.GarriZoPlugin.Instance?.CurrentDocument;
            if (doc == null) return;
            // Layer state is initialized for this document before any layer index is requested
            // during the adds below.
            LayerUtils?.InitializeForDoc(doc);
            PrepareDiffColorProfileForVisibleZones();

            _isPreviewSyncing = true;
            try
            {
                // With the fallback scan disabled, only tracked ids are deleted, so if nothing is
                // tracked the document is left as it is before re-adding.
                ClearManagedPreviewObjects(doc, allowFallbackScan: false);

                for (int vb = 0; vb < BuildingFacadeViews.Count; vb++)
                {
                    var building = BuildingFacadeViews[vb]?.Model;
                    if (building?.FacadeZones == null) continue;

                    for (int vz = 0; vz < building.FacadeZones.Count; vz++)
                    {
                        var zone = building.FacadeZones[vz];
                        if (zone == null || !zone.IsVisible || !building.IsVisible) continue;

                        string zoneKey = FacadeDesignerManagedPreviewHelpers.GetZoneKey(building.Name, zone.Id);
                        // Fully unlinked zones are skipped, so no new preview objects are added
                        // for them.
                        if (IsZoneFullyUnlinked(zoneKey)) continue;
                        AddManagedZoneObjects(doc, zone, zoneKey);
                    }
                }
            }
            finally
            {
                _isPreviewSyncing = false;
            }
        }

        /// <summary>
        /// Adds one zone's wire breps, then its block instances. Only objects the table accepts (a
        /// non-empty id) are tracked under the zone key, and failed adds are only counted for
        /// tracing.
        /// </summary>
        private void AddManagedZoneObjects(RhinoDoc doc, FacadeZone zone, string zoneKey)
        {
            var idef = doc.InstanceDefinitions;
            var table = doc.Objects;
            // This map from Rhino definition index to provider key is built once per zone and used
            // for every block item below.
            var providerDefinitionKeyByRhDefIndex = BuildDefinitionKeyByRhinoDefinitionIndex(zone);

            var wireBreps = zone.CurrentBreps;
            for (int wi = 0; wi < wireBreps.Count; wi++)
            {
                var t = wireBreps[wi];
                if (t?.Item1 == null) continue;
                // Each brep gets its layer from its own tag, so breps in one zone can land on
                // different layers.
                var attr = CreatePreviewAttributes(GetLayerIndexForTag(t.Item2, zone), zoneKey);
                EnsureFacadeOwnershipStamp(attr, zoneKey, "wire_brep");
                var id = table.Add(t.Item1, attr);
                if (id != Guid.Empty) TrackManagedPreviewObject(zoneKey, id);
            }

            var blockItems = zone.BlockTransforms;
            for (int bi = 0; bi < blockItems.Count; bi++)
            {
                var t = blockItems[bi];
                if (t == null) continue;

                // From the block tuple, Item1 is the definition index, Item4 is the transform list
                // and Item7 is the block name.
                int defIndex = t.Item1;
                var xforms = t.Item4;
                string blockName = t.Item7;
                bool trace = FacadeDesignerManagedPreviewHelpers.ShouldTraceManagedBlock(blockName);

                // A negative index or a null transform list skips the item. In the trace, a null
                // list is logged as -1 transforms.
                if (defIndex < 0 || xforms == null)
                {
                    if (trace)
                    {
                        FacadeDesignerManagedPreviewHelpers.WriteBalconyTrace(
                            $"[GarriZo][Facade][ManagedPreview] zone={zoneKey} block={blockName ?? "<null>"} state=skip_invalid_input defIndex={defIndex} transforms={(xforms == null ? -1 : xforms.Count)}");
                    }
                    continue;
                }
                // An index past the end of the instance definition table would make the indexer
                // below fail, so the item is skipped.
                if (defIndex >= idef.Count)
                {
                    if (trace)
                    {
                        FacadeDesignerManagedPreviewHelpers.WriteBalconyTrace(
                            $"[GarriZo][Facade][ManagedPreview] zone={zoneKey} block={blockName ?? "<null>"} state=skip_invalid_definition defIndex={defIndex} defCount={idef.Count} transforms={xforms.Count}");
                    }
                    continue;
                }
                // A blank name falls back to the definition's own name. The trace decision is then
                // re-evaluated because the name may have changed.
                if (string.IsNullOrWhiteSpace(blockName))
                    blockName = idef[defIndex]?.Name;
                trace = FacadeDesignerManagedPreviewHelpers.ShouldTraceManagedBlock(blockName);
                string def_Keys = ResolveDefinitionKeyForBlock(defIndex, blockName, providerDefinitionKeyByRhDefIndex);
                // The layer is the zone's facade-scope layer, else the facade layer, else -1. One
                // attributes object is shared by every instance of this block item.
                var attr = CreatePreviewAttributes(LayerUtils?.GetFacadeScopeLayerIndex(zone) ?? LayerUtils?.FacadeLayer?.Index ?? -1, zoneKey, def_Keys);
                EnsureFacadeOwnershipStamp(attr, zoneKey, "instance_ref");

                int candidateCount = xforms.Count;
                int suppressedCount = 0;
                int added = 0;
                int addFail = 0;
                // Each transform is checked against the suppression set for this zone, name and
                // definition key. For example, 5 transforms with 2 suppressed and 3 accepted trace
                // as candidates=5 suppressed=2 addSuccess=3 addFail=0.
                for (int xi = 0; xi < xforms.Count; xi++)
                {
                    if (IsSuppressedManagedInstance(zoneKey, blockName, def_Keys, xforms[xi]))
                    {
                        suppressedCount++;
                        continue;
                    }
                    var instId = table.AddInstanceObject(defIndex, xforms[xi], attr);
                    if (instId != Guid.Empty) { TrackManagedPreviewObject(zoneKey, instId); added++; }
                    else addFail++;
                }
                if (trace)
                {
                    string xformsSummary = FacadeDesignerManagedPreviewHelpers.SummarizeTransformsForTrace(xforms);
                    string defSummary = FacadeDesignerManagedPreviewHelpers.SummarizeDefinitionForTrace(doc, defIndex);
                    FacadeDesignerManagedPreviewHelpers.WriteBalconyTrace(
                        $"[GarriZo][Facade][ManagedPreview] zone={zoneKey} block={blockName ?? "<null>"} defIndex={defIndex} candidates={candidateCount} suppressed={suppressedCount} addSuccess={added} addFail={addFail} {xformsSummary} {defSummary}");
                }
            }
        }

        /// <summary>
        /// Deletes preview objects for all zones. Tracked ids are gathered and the tracking is
        /// emptied under the lock, and the deletes happen after the lock is released.
        /// </summary>
        private void ClearManagedPreviewObjects(RhinoDoc doc, bool allowFallbackScan = true)
        {
            if (doc == null) return;
            var idsToDelete = new HashSet<Guid>();
            lock (_managedPreviewObjectIdsByZone)
            {
                foreach (var kv in _managedPreviewObjectIdsByZone)
                {
                    if (kv.Value == null) continue;
                    foreach (var id in kv.Value)
                    {
                        if (id != Guid.Empty) idsToDelete.Add(id);
                    }
                }
                // Tracking is emptied before any delete, so ids whose delete fails are no longer
                // tracked.
                _managedPreviewObjectIdsByZone.Clear();
            }

            // The document scan runs only when tracking held nothing and the caller allows it. It
            // finds instance references and breps that IsManagedPreviewObject accepts.
            if (idsToDelete.Count == 0 && allowFallbackScan)
            {
                var protectedBrokenFacadeDefinitionIds = LayerUtils.GetProtectedBrokenFacadeDefinitionIds(doc);
                foreach (var obj in doc.Objects.GetObjectList(ObjectType.InstanceReference | ObjectType.Brep))
                {
                    bool isBrokenLinkedCopy = string.Equals(
                        LayerUtils.GetAttributeTag(obj.Attributes, PreviewLinkStateKey),
                        PreviewLinkStateBroken,
                        StringComparison.Ordinal);
                    // An object is kept only if all three hold: it is an instance reference, its
                    // definition is protected, and it is tagged as a broken link. Breps have no
                    // definition, so they always go on to the managed check.
                    var instObject = obj as InstanceObject;
                    if (instObject?.InstanceDefinition != null &&
                        protectedBrokenFacadeDefinitionIds.Contains(instObject.InstanceDefinition.Id) &&
                        isBrokenLinkedCopy)
                    {
                        continue;
                    }
                    if (!IsManagedPreviewObject(obj)) continue;
                    idsToDelete.Add(obj.Id);
                }
            }
            // The second argument deletes quietly.
            foreach (var id in idsToDelete) doc.Objects.Delete(id, true);
        }

        /// <summary>
        /// Deletes one zone's preview objects. Unlike the full clear, it always scans the document
        /// as well as using the tracked ids. The broken-copy protection filters only the scan
        /// results, so ids taken from tracking are deleted as they are.
        /// </summary>
        private void ClearManagedPreviewObjectsForZone(RhinoDoc doc, string zoneKey)
        {
            if (doc == null || string.IsNullOrWhiteSpace(zoneKey)) return;

            var idsToDelete = new HashSet<Guid>();
            lock (_managedPreviewObjectIdsByZone)
            {
                if (_managedPreviewObjectIdsByZone.TryGetValue(zoneKey, out var tracked) && tracked != null)
                {
                    foreach (var id in tracked)
                    {
                        if (id != Guid.Empty) idsToDelete.Add(id);
                    }
                }
                _managedPreviewObjectIdsByZone.Remove(zoneKey);
            }

            var protectedBrokenFacadeDefinitionIds = LayerUtils.GetProtectedBrokenFacadeDefinitionIds(doc);
            foreach (var obj in doc.Objects.GetObjectList(ObjectType.InstanceReference | ObjectType.Brep))
            {
                if (!IsManagedPreviewObject(obj)) continue;
                // The zone tag must match the key exactly under an ordinal, case-sensitive
                // comparison, unlike the case-insensitive key sets used elsewhere here.
                if (!string.Equals(LayerUtils.GetAttributeTag(obj.Attributes, PreviewZoneKey), zoneKey, StringComparison.Ordinal)) continue;
                bool isBrokenLinkedCopy = string.Equals(
                    LayerUtils.GetAttributeTag(obj.Attributes, PreviewLinkStateKey),
                    PreviewLinkStateBroken,
                    StringComparison.Ordinal);
                var instObject = obj as InstanceObject;
                if (instObject?.InstanceDefinition != null &&
                    protectedBrokenFacadeDefinitionIds.Contains(instObject.InstanceDefinition.Id) &&
                    isBrokenLinkedCopy)
                {
                    continue;
                }
                idsToDelete.Add(obj.Id);
            }

            foreach (var id in idsToDelete)
                doc.Objects.Delete(id, true);
        }

        /// <summary>
        /// The set for a zone is created on first use. Adding an id already present leaves the set
        /// unchanged, and blank keys and empty ids are ignored.
        /// </summary>
        private void TrackManagedPreviewObject(string zoneKey, Guid objectId)
        {
            if (string.IsNullOrWhiteSpace(zoneKey) || objectId == Guid.Empty) return;
            lock (_managedPreviewObjectIdsByZone)
            {
                if (!_managedPreviewObjectIdsByZone.TryGetValue(zoneKey, out var ids))
                {
                    ids = new HashSet<Guid>();
                    _managedPreviewObjectIdsByZone[zoneKey] = ids;
                }
                ids.Add(objectId);
            }
        }

        /// <summary>
        /// Applies ownership tags to the attributes only when they are not already present for this
        /// zone key.
        /// </summary>
        private static void EnsureFacadeOwnershipStamp(ObjectAttributes attributes, string zoneKey, string source)
        {
            if (attributes == null || string.IsNullOrWhiteSpace(zoneKey)) return;
            if (LayerUtils.HasFacadeOwnershipTags(attributes, zoneKey)) return;
            LayerUtils.ApplyFacadeOwnershipTags(attributes, zoneKey);
        }

        /// <summary>
        /// For each zone whose key is in the set, flags every composite operation and each of its
        /// operations for rebuild. A composite whose operation list is null is skipped and not
        /// flagged. Membership uses the set's own comparer.
        /// </summary>
        private void ForceManagedOperationsPendingRebuild(ISet<string> zoneKeys)
        {
            if (zoneKeys == null || zoneKeys.Count == 0) return;
            foreach (var zone in EnumerateFacadeZones())
            {
                if (zone.CompositeOperations == null) continue;
                var zoneKey = FacadeDesignerManagedPreviewHelpers.GetZoneKey(zone.Building?.Name, zone.Id);
                if (!zoneKeys.Contains(zoneKey)) continue;
                for (int i = 0; i < zone.CompositeOperations.Count; i++)
                {
                    var composite = zone.CompositeOperations[i];
                    if (composite?.Operations == null) continue;
                    composite.SetRebuild(true);
                    for (int oi = 0; oi < composite.Operations.Count; oi++)
                        composite.Operations[oi]?.SetRebuild(true);
                }
            }
        }

        /// <summary>
        /// Resets cached facade state so the next manual refresh reconstructs
        /// wire curves, breps and block transforms from scratch.
        /// </summary>
        public void ForceFullRebuild()
        {
            // Interlocked makes the write of the request flag atomic.
            Interlocked.Exchange(ref _fullRebuildRequested, 1);
            var zoneKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var keyPrefixes = new List<string>();
            foreach (var zone in EnumerateFacadeZones())
            {
                var key = FacadeDesignerManagedPreviewHelpers.GetZoneKey(zone.Building?.Name, zone.Id);
                if (string.IsNullOrWhiteSpace(key)) continue;
                zoneKeys.Add(key);
                // Appending an underscore means that, for a key K, a block whose name contains
                // only K0_ and not K_ does not match.
                keyPrefixes.Add(key + "_");
            }

            // If the plugin has no current document, the active Rhino document is used.
            var doc = GarriZo.Rh.GarriZoPlugin.Instance?.CurrentDocument ?? Rhino.RhinoDoc.ActiveDoc;
            if (doc != null && keyPrefixes.Count > 0)
            {
                // Definitions that LayerUtils reports as protected broken facade definitions are
                // passed to the purge as protected.
                var protectedBrokenDefinitionIds = LayerUtils.GetProtectedBrokenFacadeDefinitionIds(doc);
                LayerUtils.PurgeBlocksContainingAny(doc, keyPrefixes, deleteDefinitions: true, protectedDefinitionIds: protectedBrokenDefinitionIds, explicitTargetZoneKeys: zoneKeys);
            }
            ForceManagedOperationsPendingRebuild(zoneKeys);
            // The definition reuse cache is cleared only after the purge and the rebuild flags are
            // done.
            FacadeOperation.ClearDefinitionReuseCache();
        }

        /// <summary>
        /// Adds non-blank keys to the pending relink set under its lock, then refreshes the relink
        /// button text and zone toggle buttons on the UI thread.
        /// </summary>
        private void EnqueueRelinkZones(ISet<string> zoneKeys)
        {
            if (zoneKeys == null || zoneKeys.Count == 0) return;
            lock (_pendingRelinkZoneKeys)
            {
                foreach (var key in zoneKeys)
                {
                    if (string.IsNullOrWhiteSpace(key)) continue;
                    _pendingRelinkZoneKeys.Add(key);
                }
            }
            FormUiHelpers.InvokeOnUiThreadSafe("FacadeDesigner.EnqueueRelinkZones.RefreshUi", () =>
            {
                GarriZo.Rh.GarriZoPlugin.Instance?.FacadeForm?.RefreshRelinkButtonText();
                RefreshZoneLinkToggleButtons();
            });
        }

        /// <summary>
        /// Takes all pending keys at once, resolves the matching zone views, removes the keys from
        /// tracked state and re-solves each view. It returns the number of views solved. For
        /// example, 3 queued keys with only 2 matching views return 2, while telemetry records 3.
        /// </summary>
        public int ProcessRelinkQueue()
        {
            if (_isTornDown) return 0;
            var sw = Stopwatch.StartNew();
            var zoneKeys = DrainRelinkZoneKeys();
            var targets = ResolveZoneViews(zoneKeys);
            // The keys are removed from tracked state before any SolveFacade call, including keys
            // that matched no view.
            RemoveZoneKeysFromTrackedState(zoneKeys);
            for (int i = 0; i < targets.Count; i++)
                targets[i].SolveFacade(updateVis: true);
            RefreshLinkStateUi();
            sw.Stop();
            FacadePerformanceTelemetry.RecordActionTiming("relink_queue_sync", zoneKeys.Count, sw.ElapsedMilliseconds);
            FacadePerformanceTelemetry.RecordCatalogTotalDefinitions(GarriZo.Rh.GarriZoPlugin.Instance?.CurrentDocument?.InstanceDefinitions?.Count ?? 0, "relink_queue_sync");
            return targets.Count;
        }

        /// <summary>
        /// Unlinks the zone's linked instance references and shows progress in the command prompt,
        /// then restores the prompt. The zone is marked detached and its suppressed blocks are
        /// cleared even when nothing was unlinked.
        /// </summary>
        public int UnlinkZone(FacadeZone zone)
        {
            if (zone == null || _isTornDown) return 0;
            var doc = GarriZo.Rh.GarriZoPlugin.Instance?.CurrentDocument;
            if (doc == null) return 0;
            string zoneKey = FacadeDesignerManagedPreviewHelpers.GetZoneKey(zone);
            var ids = GetLinkedManagedPreviewObjectIds(doc, zoneKey);
            int detached = UnlinkManagedPreviewObjects(
                ids,
                null,
                batchSize: 200,
                progress: (done, total) => RhinoApp.SetCommandPrompt($"Unlinking zone blocks... {done}/{total}"));
            RhinoApp.SetCommandPrompt("Command");
            AddZoneToDetachedState(zoneKey);
            ClearSuppressedManagedBlocksForZoneKeys(new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                zoneKey
            });
            RefreshLinkStateUi();
            return detached;
        }

        /// <summary>
        /// Collects the ids on the UI thread, unlinks them through the async path, and then does
        /// the detached-state, suppression and UI steps back on the UI thread. The zone key is
        /// computed separately in each UI-thread step.
        /// </summary>
        public async Task<int> UnlinkZoneAsync(FacadeZone zone, int batchSize = 200, Action<int, int> progress = null)
        {
            if (zone == null || _isTornDown) return 0;
            var ids = await FormUiHelpers.InvokeOnUiThreadAsync(() =>
            {
                var doc = GarriZo.Rh.GarriZoPlugin.Instance?.CurrentDocument;
                string zoneKey = FacadeDesignerManagedPreviewHelpers.GetZoneKey(zone);
                return GetLinkedManagedPreviewObjectIds(doc, zoneKey);
            }).ConfigureAwait(false);
            int detachedCount = await UnlinkManagedPreviewObjectsAsync(ids, null, batchSize, progress).ConfigureAwait(false);
            await FormUiHelpers.InvokeOnUiThreadAsync(() =>
            {
                string zoneKey = FacadeDesignerManagedPreviewHelpers.GetZoneKey(zone);
                AddZoneToDetachedState(zoneKey);
                ClearSuppressedManagedBlocksForZoneKeys(new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                {
                    zoneKey
                });
                RefreshLinkStateUi();
                // The value is discarded and is returned only to satisfy the function-typed
                // helper.
                return 0;
            }).ConfigureAwait(false);
            return detachedCount;
        }

        /// <summary>
        /// Relinks one zone straight away without using the queue. It removes the key from tracked
        /// state with the extra flag set, then re-solves the matching views and returns how many
        /// were solved.
        /// </summary>
        public int RelinkZone(FacadeZone zone)
        {
            if (zone == null || _isTornDown) return 0;
            string zoneKey = FacadeDesignerManagedPreviewHelpers.GetZoneKey(zone);
            var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                zoneKey
            };
            RemoveZoneKeysFromTrackedState(keys, true);

            var targets = ResolveZoneViews(keys);
            for (int i = 0; i < targets.Count; i++)
                targets[i].SolveFacade(updateVis: true);
            RefreshLinkStateUi();
            return targets.Count;
        }

        /// <summary>
        /// Records non-blank keys as fully unlinked under the set's lock.
        /// SyncManagedPreviewObjectsAll then skips those zones through IsZoneFullyUnlinked.
        /// </summary>
        private void MarkZonesFullyUnlinked(ISet<string> zoneKeys)
        {
            if (zoneKeys == null || zoneKeys.Count == 0) return;
            lock (_fullyUnlinkedZoneKeys)
            {
                foreach (var key in zoneKeys)
                {
                    if (string.IsNullOrWhiteSpace(key)) continue;
                    _fullyUnlinkedZoneKeys.Add(key);
                }
            }
        }

        /// <summary>
        /// Lazily yields the non-null zone views of each building view, skipping building views or
        /// lists that are null. Because it uses yield, BuildingFacadeViews is read only while the
        /// caller iterates.
        /// </summary>
        private IEnumerable<FacadeZoneView> EnumerateFacadeZoneViews()
        {
            for (int b = 0; b < BuildingFacadeViews.Count; b++)
            {
                var buildingView = BuildingFacadeViews[b];
                if (buildingView?.FacadeZoneViews == null) continue;
                for (int z = 0; z < buildingView.FacadeZoneViews.Count; z++)
                {
                    var view = buildingView.FacadeZoneViews[z];
                    if (view != null) yield return view;
                }
            }
        }

        private IEnumerable<FacadeZone> EnumerateFacadeZones()
        {
            foreach (var view in EnumerateFacadeZoneViews())
            {
                var model = view.Model;
                if (model != null) yield return model;
            }
        }

        /// <summary>
        /// Returns the ids of linked preview instance references only, never breps. With a
        /// non-blank zone key, only objects whose zone tag matches it exactly are returned;
        /// otherwise all zones are included. A null document gives an empty list.
        /// </summary>
        private List<Guid> GetLinkedManagedPreviewObjectIds(RhinoDoc doc, string zoneKey = null)
        {
            var ids = new List<Guid>();
            if (doc == null) return ids;

            bool filterByZone = !string.IsNullOrWhiteSpace(zoneKey);
            foreach (var obj in doc.Objects.GetObjectList(ObjectType.InstanceReference))
            {
                if (obj == null || !IsLinkedPreviewObject(obj)) continue;
                if (filterByZone &&
                    !string.Equals(LayerUtils.GetAttributeTag(obj.Attributes, PreviewZoneKey), zoneKey, StringComparison.Ordinal))
                {
                    continue;
                }
                if (obj.Id != Guid.Empty) ids.Add(obj.Id);
            }

            // Deduplication is skipped for lists of zero or one id, since it cannot change them.
            return ids.Count > 1 ? ids.Distinct().ToList() : ids;
        }

        /// <summary>
        /// The keys are copied and the set is cleared under one lock, so each key enqueued
        /// concurrently ends up either in this copy or in the next drain.
        /// </summary>
        private HashSet<string> DrainRelinkZoneKeys()
        {
            HashSet<string> copy;
            lock (_pendingRelinkZoneKeys)
            {
                copy = new HashSet<string>(_pendingRelinkZoneKeys, StringComparer.OrdinalIgnoreCase);
                _pendingRelinkZoneKeys.Clear();
            }
            return copy;
        }

        /// <summary>
        /// Returns zone views in building and zone order whose model key is in the set, using the
        /// set's comparer, and skips views without a model. A null or empty set returns an empty
        /// list.
        /// </summary>
        private List<FacadeZoneView> ResolveZoneViews(ISet<string> keys)
        {
            if (keys == null || keys.Count == 0) return new List<FacadeZoneView>();
            return EnumerateFacadeZoneViews()
                .Where(zv => zv?.Model != null)
                .Where(zv => keys.Contains(FacadeDesignerManagedPreviewHelpers.GetZoneKey(zv.Model.Building?.Name, zv.Model.Id)))
                .ToList();
        }

        /// <summary>
        /// Same matching as ResolveZoneViews, but it returns the zone models themselves.
        /// </summary>
        private List<FacadeZone> ResolveZones(ISet<string> keys)
        {
            if (keys == null || keys.Count == 0) return new List<FacadeZone>();
            return EnumerateFacadeZones()
                .Where(z => keys.Contains(FacadeDesignerManagedPreviewHelpers.GetZoneKey(z.Building?.Name, z.Id)))
                .ToList();
        }

        /// <summary>
        /// Records the transform's key under every alias of the block name within the zone, and
        /// creates the nested dictionary and sets on first use. Names match case-insensitively and
        /// transform keys match ordinally. The transform key is computed before the lock is taken,
        /// and a blank zone key or name records nothing.
        /// </summary>
        private void AddSuppressedManagedInstance(string zoneKey, string blockName, Transform instanceXform)
        {
            if (string.IsNullOrWhiteSpace(zoneKey) || string.IsNullOrWhiteSpace(blockName)) return;
            string xKey = FacadeDesignerManagedPreviewHelpers.TransformToKey(instanceXform);
            lock (_suppressedManagedInstancesByZone)
            {
                if (!_suppressedManagedInstancesByZone.TryGetValue(zoneKey, out var byName))
                {
                    byName = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
                    _suppressedManagedInstancesByZone[zoneKey] = byName;
                }

                foreach (var alias in BuildSuppressionKeyAliases(blockName))
                {
                    if (!byName.TryGetValue(alias, out var xforms))
                    {
                        xforms = new HashSet<string>(StringComparer.Ordinal);
                        byName[alias] = xforms;
                    }
                    xforms.Add(xKey);
                }
            }
        }
    }
}
