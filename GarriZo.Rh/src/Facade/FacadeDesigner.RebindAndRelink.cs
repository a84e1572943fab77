/*
 * Keeps facade zone inputs and previews in step with the Rhino document and the massing model. It
 * re-reads each zone's input breps from the document objects it references, or from matching
 * massing floor breps when those are missing or incomplete. Broken-link processing and per-zone
 * preview refreshes are debounced: each request bumps a version counter, waits on the thread pool,
 * and only the latest request goes on to run its work on the UI thread. Relinking drains queued
 * zone keys and re-solves zones one at a time. Unlinking detaches preview objects in batches on
 * the UI thread and then queues the affected zones for relink.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using GarriZo.Rh;

namespace GarriZo.Facade
{
    public partial class FacadeDesigner
    {
        /// <summary>
        /// Re-reads zone input breps from the document objects referenced by each zone.
        /// Falls back to massing floor breps when document objects are missing or incomplete.
        /// </summary>
        public int RebindZoneInputsFromDocument(RhinoDoc doc, bool forceRefresh)
        {
            if (doc == null)
            {
                // With no document, no zone is touched and the count is 0.
                return 0;
            }

            int rebound = 0;
            // Iterates a copy of the view collection, so the loop does not depend on later changes
            // to the shared list.
            var facadeViews = BuildingFacadeViews != null
                ? new List<GarriZo.Rh.FacadeUI.BuildingFacadeView>(BuildingFacadeViews)
                : new List<GarriZo.Rh.FacadeUI.BuildingFacadeView>();

            for (int v = 0; v < facadeViews.Count; v++)
            {
                BuildingFacade facade = facadeViews[v]?.Model;
                if (facade?.FacadeZones == null)
                {
                    continue;
                }

                for (int z = 0; z < facade.FacadeZones.Count; z++)
                {
                    FacadeZone zone = facade.FacadeZones[z];
                    if (zone == null)
                    {
                        continue;
                    }

                    // Zones with no stored ids are skipped entirely, so the massing fallback is
                    // not tried for them either.
                    int guidCount = zone.InputBrepGuids?.Count ?? 0;
                    if (guidCount == 0)
                    {
                        continue;
                    }

                    int brepCount = zone.InputBreps?.Count ?? 0;
                    // Partial means some but not all breps are present. For example, 3 ids and 2
                    // breps gives true, while 0 breps gives false and is handled as empty.
                    bool isPartial = brepCount > 0 && brepCount < guidCount;
                    bool hasEmptyGuid = zone.InputBrepGuids.Any(g => g == Guid.Empty);
                    // Without forceRefresh, a zone is left alone when it has at least as many
                    // breps as ids and no empty id. For example, 3 ids and 3 breps are kept as
                    // they are.
                    if (!forceRefresh && brepCount > 0 && !isPartial && !hasEmptyGuid)
                    {
                        continue;
                    }

                    var fromDocument = new List<Brep>();
                    // Empty ids and ids not found in the document are skipped, so this list can be
                    // shorter than the id list.
                    for (int i = 0; i < zone.InputBrepGuids.Count; i++)
                    {
                        Guid id = zone.InputBrepGuids[i];
                        if (id == Guid.Empty)
                        {
                            continue;
                        }

                        RhinoObject obj = doc.Objects.FindId(id);
                        if (obj == null)
                        {
                            continue;
                        }

                        // Breps are duplicated and extrusions converted, so the zone holds its own
                        // geometry. Any other object type contributes only its bounding box as a
                        // brep.
                        if (obj.Geometry is Brep brep)
                        {
                            fromDocument.Add(brep.DuplicateBrep());
                        }
                        else if (obj.Geometry is Extrusion extrusion)
                        {
                            fromDocument.Add(extrusion.ToBrep());
                        }
                        else
                        {
                            fromDocument.Add(obj.Geometry.GetBoundingBox(true).ToBrep());
                        }
                    }

                    List<Brep> fromMassing;
                    // Massing floors take priority when any id is empty, when nothing came from
                    // the document, or when the zone is partial and massing has at least as many
                    // breps. For example, with 4 ids and 2 stored breps, a document yield of 3 and
                    // a massing yield of 3 uses massing. A massing yield of 2 would use the 3
                    // document breps instead.
                    if (TryResolveZoneInputsFromMassing(zone, out fromMassing) && fromMassing.Count > 0 &&
                        (hasEmptyGuid || fromDocument.Count == 0 || (isPartial && fromMassing.Count >= fromDocument.Count)))
                    {
                        zone.InputBreps = fromMassing;
                        rebound++;
                        continue;
                    }

                    // Falls back to the document breps, and only when none were found does it try
                    // the massing lookup again.
                    if (fromDocument.Count > 0)
                    {
                        zone.InputBreps = fromDocument;
                        rebound++;
                    }
                    else if (TryResolveZoneInputsFromMassing(zone, out fromMassing) && fromMassing.Count > 0)
                    {
                        zone.InputBreps = fromMassing;
                        rebound++;
                    }
                }
            }

            // Counts zones whose InputBreps list was replaced, not the number of breps.
            return rebound;
        }

        /// <summary>
        /// Collects duplicated floor breps of the massing (podium or tower) whose name matches the zone.
        /// </summary>
        private static bool TryResolveZoneInputsFromMassing(FacadeZone zone, out List<Brep> inputs)
        {
            // The out list is never null, even when the method returns false.
            inputs = new List<Brep>();
            if (zone?.Building == null)
            {
                return false;
            }

            // Reads the massing designer from the plugin singleton. Without it, or without
            // building views, there is nothing to resolve.
            GarriZo.DetailedMassing.MassingDesigner massingDesigner = GarriZo.Rh.GarriZoPlugin.Instance?.MassingDesigner;
            if (massingDesigner?.BuildingViews == null)
            {
                return false;
            }

            GarriZo.Rh.MassingUI.BuildingMassingView buildingView = null;
            // Takes the first building view, from a copy of the list, whose model Id equals the
            // zone's building Id.
            var buildingViews = new List<GarriZo.Rh.MassingUI.BuildingMassingView>(massingDesigner.BuildingViews);
            for (int i = 0; i < buildingViews.Count; i++)
            {
                var candidate = buildingViews[i];
                if (candidate?.Model != null && candidate.Model.Id == zone.Building.Id)
                {
                    buildingView = candidate;
                    break;
                }
            }

            if (buildingView == null)
            {
                return false;
            }

            // The podium is checked first with a case-sensitive ordinal name match. If it matches,
            // towers are never searched, even when the podium has no floor breps.
            if (buildingView.PodiumMassingView?.Model != null &&
                string.Equals(buildingView.PodiumMassingView.Model.Name, zone.Name, StringComparison.Ordinal))
            {
                List<Brep> floorBreps = buildingView.PodiumMassingView.Model.FloorBreps;
                if (floorBreps != null)
                {
                    for (int i = 0; i < floorBreps.Count; i++)
                    {
                        if (floorBreps[i] != null)
                        {
                            inputs.Add(floorBreps[i].DuplicateBrep());
                        }
                    }
                }
            }
            else if (buildingView.TowerMassingViews != null)
            {
                // Uses only the first tower whose name matches, and stops there even if that tower
                // yields no breps.
                for (int t = 0; t < buildingView.TowerMassingViews.Count; t++)
                {
                    GarriZo.DetailedMassing.Massing massing = buildingView.TowerMassingViews[t]?.Model;
                    if (massing == null || !string.Equals(massing.Name, zone.Name, StringComparison.Ordinal))
                    {
                        continue;
                    }

                    List<Brep> floorBreps = massing.FloorBreps;
                    if (floorBreps != null)
                    {
                        for (int i = 0; i < floorBreps.Count; i++)
                        {
                            if (floorBreps[i] != null)
                            {
                                inputs.Add(floorBreps[i].DuplicateBrep());
                            }
                        }
                    }

                    break;
                }
            }

            // Returns true only when at least one non-null floor brep was copied.
            return inputs.Count > 0;
        }

        private void SchedulePendingBrokenLinksProcessingInternal(int debounceMs)
        {
            // Reads the pending queue under its lock. When there are no zone keys and no recorded
            // occurrence time, the method returns without bumping the version.
            lock (_pendingBrokenLinkLock)
            {
                if (_pendingBrokenLinkZoneKeys.Count == 0 && _pendingBrokenLinkOccurredAt == DateTime.MinValue)
                {
                    // Nothing queued.
                    return;
                }
            }

            // Each call increments the version, so only the most recent schedule survives its
            // delay. For example, with a 300 ms debounce and calls at 0 and 100 ms, the first
            // wakes at 300 ms, sees version 2 instead of 1, and exits. The second runs at 400 ms.
            int scheduleVersion = System.Threading.Interlocked.Increment(ref _breakLinkDebounceVersion);

            // Fire-and-forget: the task is discarded, so callers never observe its completion or
            // errors.
            _ = Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(debounceMs).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch (Exception ex)
                {
                    // Any other delay failure is reported and the scheduled processing is dropped.
                    GarriZo.Execution.CrashReporter.TryWriteReport(
                        "FacadeDesigner.SchedulePendingBrokenLinksProcessing.Debounce",
                        ex,
                        GarriZo.Rh.ActionRunOptionPresets.EtoUi());
                    return;
                }

                if (_isTornDown)
                {
                    return;
                }

                // First version check, done on the worker thread so a superseded request does not
                // marshal to the UI at all.
                if (scheduleVersion != System.Threading.Volatile.Read(ref _breakLinkDebounceVersion))
                {
                    return;
                }

                // UI thread for facade state, scheduled sweeps, and preview ticks.
                GarriZo.Rh.FormUiHelpers.InvokeOnUiThreadSafe(
                    "FacadeDesigner.QueueProcessPendingBrokenLinks",
                    () =>
                    {
                        try
                        {
                            if (_isTornDown)
                            {
                                return;
                            }

                            // Checked again on the UI thread, because another schedule may have
                            // been requested while this callback was queued.
                            if (scheduleVersion != System.Threading.Volatile.Read(ref _breakLinkDebounceVersion))
                            {
                                return;
                            }

                            // Errors from processing are swallowed, so a failure leaves the
                            // pending queue to a later schedule.
                            ProcessPendingBrokenLinks();
                        }
                        catch
                        {
                            // Swallow to avoid UI popups
                        }
                    });
            });
        }

        private void RequestUpdatePreviewForZone(Guid zoneId)
        {
            // An empty zone id queues nothing and starts no timer.
            if (zoneId == Guid.Empty)
            {
                return;
            }

            // The set is its own lock. The key is added before the version bump, so whichever
            // request survives the debounce drains keys from every superseded request too.
            lock (_pendingZonePreviewUpdateKeys)
            {
                // Track by Guid string for identity matching during debounce coalescing/drain.
                _pendingZonePreviewUpdateKeys.Add(zoneId.ToString("D"));
            }

            int scheduleVersion = System.Threading.Interlocked.Increment(ref _zonePreviewUpdateDebounceVersion);
            // Enforces a 16 ms minimum. A configured value of 0 or 5 becomes 16.
            int debounceMs = Math.Max(16, GarriZo.Facade.FacadeRunConfig.Current.PreviewDebounceMs);
            _ = Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(debounceMs).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch (Exception ex)
                {
                    GarriZo.Execution.CrashReporter.TryWriteReport(
                        "FacadeDesigner.RequestUpdatePreviewForZone.Debounce",
                        ex,
                        GarriZo.Rh.ActionRunOptionPresets.EtoUi());
                    return;
                }

                if (_isTornDown)
                {
                    return;
                }

                if (scheduleVersion != System.Threading.Volatile.Read(ref _zonePreviewUpdateDebounceVersion))
                {
                    return;
                }

                GarriZo.Rh.FormUiHelpers.InvokeOnUiThreadSafe(
                    "FacadeDesigner.QueueZonePreviewUpdate.DebouncedApply",
                    () =>
                    {
                        if (_isTornDown)
                        {
                            return;
                        }

                        if (scheduleVersion != System.Threading.Volatile.Read(ref _zonePreviewUpdateDebounceVersion))
                        {
                            return;
                        }

                        HashSet<string> zoneKeys;
                        lock (_pendingZonePreviewUpdateKeys)
                        {
                            // Copies and clears the set under the lock, so keys added after this
                            // point start a new batch. The copy matches case-insensitively.
                            zoneKeys = new HashSet<string>(_pendingZonePreviewUpdateKeys, StringComparer.OrdinalIgnoreCase);
                            _pendingZonePreviewUpdateKeys.Clear();
                        }

                        // Nothing is left to do if another drain has already taken the keys.
                        if (zoneKeys.Count == 0)
                        {
                            return;
                        }

                        // Delta fast path: only refresh named zone keys instead of walking all zone views.
                        var zonesToUpdate = ResolveZones(zoneKeys);
                        // The preview is applied without persisting state here. Saving happens
                        // below, and only when at least one zone resolved.
                        this.ApplyPreviewDelta(zonesToUpdate, null, persistState: false);

                        Rhino.RhinoDoc doc = GarriZo.Rh.GarriZoPlugin.Instance?.CurrentDocument;
                        if (doc != null)
                        {
                            // The orphan sweep is requested whenever a document exists, even if no
                            // zone resolved.
                            GarriZo.LayerUtils.RequestGlobalFacadeOrphanSweep(doc, "preview_zone_delta_debounce", false);
                        }

                        if (zonesToUpdate.Count > 0)
                        {
                            GarriZo.Rh.GarriZoPlugin.Instance.SaveStateToDocument();
                        }
                    });
            });
        }

        /// <summary>
        /// Async variant — callers in async UI flows should await this so the relink task is tracked
        /// by the awaited delegate's lifetime.
        /// </summary>
        public async System.Threading.Tasks.Task<int> ProcessRelinkQueueAsync()
        {
            // A torn-down designer returns 0 without draining the queue.
            if (_isTornDown)
            {
                return 0;
            }

            var sw = System.Diagnostics.Stopwatch.StartNew();
            // Keys are drained on the calling thread. The keys are then resolved to views and
            // removed from tracked state together on the UI thread.
            System.Collections.Generic.HashSet<string> zoneKeys = DrainRelinkZoneKeys();

            var zonesToRelink = await GarriZo.Rh.FormUiHelpers.InvokeOnUiThreadAsync(
                () =>
                {
                    var resolved = ResolveZoneViews(zoneKeys);
                    RemoveZoneKeysFromTrackedState(zoneKeys, true);
                    return resolved;
                }, "FormUiHelpers.InvokeOnUiThreadAsync<T>").ConfigureAwait(false);
            // Zones are solved one after another, each awaited before the next starts. Because of
            // ConfigureAwait(false), continuations may run off the UI thread, which is why UI work
            // is marshaled explicitly.
            for (int i = 0; i < zonesToRelink.Count; i++)
            {
                var zoneView = zonesToRelink[i];
                if (zoneView == null)
                {
                    continue;
                }

                await zoneView.SolveFacadeAsync(true, default(System.Threading.CancellationToken)).ConfigureAwait(false);
            }

            // The link-state UI is refreshed once, after every zone has been solved.
            await GarriZo.Rh.FormUiHelpers.InvokeOnUiThreadAsync(
                () => { RefreshLinkStateUi(); return 0; }, "FormUiHelpers.InvokeOnUiThreadAsync<T>").ConfigureAwait(false);
            sw.Stop();
            // Telemetry records the number of drained keys. The return value counts resolved
            // entries, including any null entries that were skipped.
            GarriZo.Facade.Telemetry.FacadePerformanceTelemetry.RecordActionTiming(
                "relink_queue_async",
                zoneKeys.Count,
                sw.ElapsedMilliseconds);
            var docAsync = GarriZo.Rh.GarriZoPlugin.Instance?.CurrentDocument;
            GarriZo.Facade.Telemetry.FacadePerformanceTelemetry.RecordCatalogTotalDefinitions(
                docAsync?.InstanceDefinitions?.Count ?? 0,
                "relink_queue_async");
            GarriZo.Facade.Telemetry.FacadePerformanceTelemetry.Flush(250);
            return zonesToRelink.Count;
        }

        /// <summary>
        /// Starts the async unlink pipeline and returns a task handle for orchestration.
        /// Safe for staged callers that need an explicit completion signal.
        /// </summary>
        public async System.Threading.Tasks.Task UnlinkManagedPreviewObjectsCoreAsync(
            Rhino.RhinoDoc doc,
            IEnumerable<Guid> objectIds,
            int batchSize,
            IDictionary<Guid, Transform> originalTransformsById,
            Action<int, int> progress)
        {
            // The plan is built on the thread pool. An empty plan returns before any UI work.
            var plan = await Task.Run(() => BuildUnlinkPlan(objectIds, batchSize)).ConfigureAwait(false);
            if (plan.TotalCount <= 0)
            {
                return;
            }

            // One batch id is shared by every object detached in this call, across all batches.
            var detachBatchId = Guid.NewGuid().ToString();
            // Shared across batches so definitions detached earlier can be reused by name, matched
            // case-insensitively.
            var detachedDefinitionIndexBySourceName = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var affectedZoneKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            bool detachedAny = false;
            // Zones are marked fully unlinked only when the plan has at least 3 ids. For example,
            // 2 ids leave the zones unmarked and 3 mark them.
            var markZonesFullyUnlinked = plan.OrderedObjectIds.Count >= 3;
            var total = plan.TotalCount;
            var processed = 0;

            foreach (var batch in plan.Batches)
            {
                var start = batch.Start;
                // Clamps each batch end to the total so the index loop cannot run past the id
                // list.
                var endExclusive = Math.Min(batch.End, total);
                // Each batch runs in a single UI-thread invoke and returns its own detached count.
                var batchDetachedCount = FormUiHelpers.InvokeOnUiThreadSafe(
                    new System.Func<int>(() =>
                    {
                        // Each batch re-reads the current document rather than using the doc
                        // parameter. If there is none, the batch counts 0 but progress still
                        // advances.
                        var currentDoc = GarriZoPlugin.Instance?.CurrentDocument;
                        if (currentDoc == null)
                        {
                            return 0;
                        }

                        int localDetachedCount = 0;
                        // The syncing flag is set for the whole batch and cleared in finally, even
                        // if an unlink throws.
                        _isPreviewSyncing = true;
                        try
                        {
                            for (int i = start; i < endExclusive; i++)
                            {
                                if (TryUnlinkManagedPreviewObject(
                                    currentDoc,
                                    plan.OrderedObjectIds[i],
                                    detachBatchId,
                                    originalTransformsById,
                                    detachedDefinitionIndexBySourceName,
                                    affectedZoneKeys))
                                {
                                    localDetachedCount++;
                                }
                            }
                        }
                        finally
                        {
                            _isPreviewSyncing = false;
                        }

                        return localDetachedCount;
                    }));

                // Progress is cumulative. For batches (0,100), (100,200) and (200,250), it reports
                // 100/250, 200/250 and then 250/250.
                processed = endExclusive;
                if (batchDetachedCount > 0)
                {
                    detachedAny = true;
                }
                if (progress != null)
                {
                    FormUiHelpers.InvokeOnUiThreadSafe(() => progress(processed, total));
                }
            }

            // Final UI step. Rebuild flags, fully-unlinked marks and the relink queue are touched
            // only if something was detached, while the zone bounds cache is always rebuilt.
            FormUiHelpers.InvokeOnUiThreadSafe(
                new System.Func<int>(() =>
                {
                    var currentDoc = GarriZoPlugin.Instance?.CurrentDocument;
                    if (currentDoc == null)
                    {
                        return 0;
                    }

                    if (detachedAny)
                    {
                        ForceManagedOperationsPendingRebuild(affectedZoneKeys);
                        if (markZonesFullyUnlinked)
                        {
                            MarkZonesFullyUnlinked(affectedZoneKeys);
                        }
                        EnqueueRelinkZones(affectedZoneKeys);
                    }

                    RebuildManagedZoneBoundsCache(currentDoc);
                    if (affectedZoneKeys.Count > 0)
                    {
                        // The orphan sweep runs whenever any zone key was collected, even if no
                        // object was actually detached.
                        LayerUtils.RequestGlobalFacadeOrphanSweep(currentDoc, "unlink_async", false);
                    }

                    return 0;
                }));
        }

        private sealed class ActionOnDispose : IDisposable
        {
            private Action _onDispose;

            public ActionOnDispose(Action onDispose)
            {
                _onDispose = onDispose;
            }

            public void Dispose()
            {
                // Exchange clears the action atomically, so it runs at most once even when Dispose
                // is called repeatedly or concurrently.
                System.Threading.Interlocked.Exchange(ref _onDispose, null)?.Invoke();
            }
        }

        private sealed class UnlinkPlan
        {
            /// <summary>
            /// TotalCount always equals the ordered id count. Each batch is a Start and End range
            /// into that list, End exclusive.
            /// </summary>
            public int TotalCount => OrderedObjectIds.Count;

            public List<Guid> OrderedObjectIds { get; } = new List<Guid>();

            public List<(int Start, int End)> Batches { get; } = new List<(int Start, int End)>();

            // The zone keys the ids were detached from, the transforms they had
            // before an edit moved them (null when unknown) and the zones to mark fully unlinked.
            public HashSet<string> Keys { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            public IDictionary<Guid, Transform> ResolvedTransforms { get; set; }
            /// <summary>
            /// True whenever ResolvedTransforms has been assigned, even if the dictionary is empty.
            /// </summary>
            public bool HasOriginalTransformsLookup => ResolvedTransforms != null;
            public HashSet<string> FullyUnlinked { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Holds a zone together with its view and a solve snapshot. It has no behavior of its own.
        /// </summary>
        private sealed class ZoneSolveWorkItem
        {
            public FacadeZone Zone { get; set; }

            public GarriZo.Rh.FacadeUI.FacadeZoneView ZoneView { get; set; }

            public GarriZo.Rh.FacadeUI.FacadeZoneSolveSnapshot Snapshot { get; set; }
        }

        /// <summary>
        /// Mutable counters and millisecond timings (the Ms fields) for one run. Its fields are
        /// public and unsynchronized, and SlowestZoneName starts empty rather than null.
        /// </summary>
        private sealed class PerformOpsRunState
        {
            public long FlushPendingPurgesMs;
            public int FlushPendingPurgeKeys;
            public int OrphanDefinitionsDeletedAfterFlush;
            public int OrphanSweepQueuedAfterFlush;
            public long CleanupUnusedDefinitionsAfterSolveMs;
            public int OrphanDefinitionsDeletedAfterSolve;
            public int OrphanSweepQueuedAfterSolve;
            public long ComputeMs;
            public long UiInvokeMs;
            public long UiApplyResultsMs;
            public long UiUpdatePreviewMs;
            public long ZoneSolveTotalMs;
            public long ZoneGetAllOpsMs;
            public long ZoneFastPathSyncMs;
            public long ZoneWireOptionalMs;
            public long ZoneWireRequiredMs;
            public long ZoneApplyMs;
            public long ZoneIssueScanMs;
            public int UiApplyBatchCount;
            public long UiApplyBatchTotalMs;
            public int SnapshotCount;
            public int NoOpSnapshotCount;
            public int ChangedSnapshotCount;
            public int IssueSnapshotCount;
            public int FastPathNoOpsCount;
            public int ZoneProfileCount;
            public long SlowestZoneMs;
            public string SlowestZoneName = string.Empty;
            /// <summary>
            /// The list reference is readonly, but its contents are appended to freely.
            /// </summary>
            public readonly List<string> ZoneProfiles = new List<string>();
        }
    }
}
