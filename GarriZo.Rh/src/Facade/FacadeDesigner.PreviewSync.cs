/*
 * Keeps the Rhino document's managed facade preview in step with solved zone state, and runs the
 * bulk "perform operations" pipeline. PerformOperationsCoreAsync runs on a background thread and
 * opens busy, purge and trace scopes. It computes one solve snapshot per zone, applies them on the
 * UI thread in batches of 24, then runs a single finalize pass that updates the preview and queues
 * an orphan sweep. One PerformOpsRunState object is passed through every phase to collect timings
 * and counts, and FinalizePerformOpsProfile reports them and closes the scopes. Beside this
 * pipeline sit a per-zone suppression lookup for deleted block instances, a lock-guarded cache of
 * managed zone bounding boxes, and SyncManagedZonePreview, which purges and re-adds one zone's
 * preview objects.
 */
using GarriZo.Execution;
using GarriZo.Facade.Telemetry;
using GarriZo.Rh;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GarriZo.Rh.FacadeUI;
using Newtonsoft.Json;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Input;
using Rhino.Input.Custom;

namespace GarriZo.Facade
{
    public partial class FacadeDesigner
    {
        /// <summary>
        /// Returns true when this zone's suppression table lists the instance's transform under any
        /// alias of the block name or the definition key. Transforms are compared as the string
        /// keys TransformToKey produces, not as matrices. A blank zone key returns false without
        /// taking the lock.
        /// </summary>
        private bool IsSuppressedManagedInstance(string zoneKey, string blockName, string definitionKey, Transform instanceXform)
        {
            if (string.IsNullOrWhiteSpace(zoneKey))
            {
                return false;
            }

            // The transform key is built before the lock is taken, so the lock covers only
            // dictionary reads.
            var xformKey = FacadeDesignerManagedPreviewHelpers.TransformToKey(instanceXform);
            // The dictionary itself is the lock object, so any code that writes this table has to
            // lock the same instance to be seen consistently here.
            lock (_suppressedManagedInstancesByZone)
            {
                if (!_suppressedManagedInstancesByZone.TryGetValue(zoneKey, out var deletedByKey))
                {
                    return false;
                }

                var hit = false;
                // Candidates come from the block name first, then from the definition key, and the
                // first match ends the search. For example, block "Balcony_A" with no definition
                // key tries "Balcony_A" and then "name:Balcony_A".
                foreach (var key in BuildSuppressionLookupCandidates(blockName, definitionKey))
                {
                    // Blank candidates and zones whose entry holds a null transform set count as
                    // no match.
                    if (!string.IsNullOrWhiteSpace(key) && deletedByKey.TryGetValue(key, out var deletedTransforms) && deletedTransforms != null && deletedTransforms.Contains(xformKey))
                    {
                        hit = true;
                        break;
                    }
                }

                // The trace line is written only on a hit, and only for blocks that
                // ShouldTraceManagedBlock selects.
                if (hit && FacadeDesignerManagedPreviewHelpers.ShouldTraceManagedBlock(blockName))
                {
                    FacadeDesignerManagedPreviewHelpers.WriteBalconyTrace(
                        $"[GarriZo][Facade][ManagedPreview] suppression_hit zone={zoneKey} block={blockName} defKey={definitionKey ?? "<none>"} xform={xformKey}");
                }

                return hit;
            }
        }

        /// <summary>
        /// Merges the aliases of both inputs, dropping any repeat without regard to case. For block
        /// "Door" with definition key "name:door", it yields "Door" and "name:Door", then skips
        /// "name:door" as a duplicate of "name:Door". Being a lazy iterator, it produces later
        /// aliases only if the caller keeps enumerating, and IsSuppressedManagedInstance stops at
        /// the first hit.
        /// </summary>
        private static IEnumerable<string> BuildSuppressionLookupCandidates(string blockName, string definitionKey)
        {
            var emitted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var key in BuildSuppressionKeyAliases(blockName))
            {
                if (emitted.Add(key))
                {
                    yield return key;
                }
            }

            foreach (var key in BuildSuppressionKeyAliases(definitionKey))
            {
                if (emitted.Add(key))
                {
                    yield return key;
                }
            }
        }

        /// <summary>
        /// Yields the trimmed key, then the same key with a "name:" prefix unless it already has
        /// one in any case. "  Win " yields "Win" and "name:Win", "NAME:Win" yields only itself,
        /// and null or whitespace yields nothing.
        /// </summary>
        private static IEnumerable<string> BuildSuppressionKeyAliases(string key)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                yield break;
            }

            var trimmed = key.Trim();
            if (string.IsNullOrWhiteSpace(trimmed))
            {
                yield break;
            }

            yield return trimmed;
            if (!trimmed.StartsWith("name:", StringComparison.OrdinalIgnoreCase))
            {
                yield return "name:" + trimmed;
            }
        }

        /// <summary>
        /// Marshals to the UI thread. It refreshes the main form's relink button text when the
        /// plugin and form exist, then every zone view's link toggle.
        /// </summary>
        private void RefreshLinkStateUi()
        {
            FormUiHelpers.InvokeOnUiThreadSafe("FacadeDesigner.RefreshLinkStateUi", () =>
            {
                GarriZoPlugin.Instance?.FacadeForm?.RefreshRelinkButtonText();
                RefreshZoneLinkToggleButtons();
            });
        }

        /// <summary>
        /// Reads the cached box for one zone. It returns false and leaves bbox Empty when the zone
        /// key is blank, no entry exists, or the stored box is invalid.
        /// </summary>
        public bool TryGetManagedZoneBoundingBox(FacadeZone zone, out BoundingBox bbox)
        {
            bbox = BoundingBox.Empty;
            var zoneKey = FacadeDesignerManagedPreviewHelpers.GetZoneKey(zone);
            if (string.IsNullOrWhiteSpace(zoneKey))
            {
                return false;
            }

            lock (_managedZoneBoundsByKey)
            {
                if (!_managedZoneBoundsByKey.TryGetValue(zoneKey, out var cached))
                {
                    return false;
                }

                if (!cached.IsValid)
                {
                    return false;
                }

                bbox = cached;
                return true;
            }
        }

        /// <summary>
        /// Unions the valid cached boxes of all the building's zones, skipping zones with a blank
        /// key or no entry. The lock is held for the whole loop, so no cache write lands between
        /// reads of this building's zones.
        /// </summary>
        public bool TryGetManagedBuildingBoundingBox(BuildingFacade building, out BoundingBox bbox)
        {
            bbox = BoundingBox.Empty;
            if (building?.FacadeZones == null)
            {
                return false;
            }

            lock (_managedZoneBoundsByKey)
            {
                for (var i = 0; i < building.FacadeZones.Count; i++)
                {
                    var zoneKey = FacadeDesignerManagedPreviewHelpers.GetZoneKey(building.FacadeZones[i]);
                    if (!string.IsNullOrWhiteSpace(zoneKey) && _managedZoneBoundsByKey.TryGetValue(zoneKey, out var cached) && cached.IsValid)
                    {
                        bbox.Union(cached);
                    }
                }
            }

            // bbox stays Empty, and so invalid, when no zone contributed a valid box, and the
            // method then returns false.
            return bbox.IsValid;
        }

        /// <summary>
        /// Clears the cache, then scans the document's instance references and breps that
        /// IsManagedPreviewObject accepts. It groups them by their zone-key attribute tag and
        /// unions their boxes per zone. The clear runs even when doc is null, which leaves the
        /// cache empty. The lock is taken once per object, so a reader may see a partly rebuilt
        /// cache.
        /// </summary>
        private void RebuildManagedZoneBoundsCache(RhinoDoc doc)
        {
            lock (_managedZoneBoundsByKey)
            {
                _managedZoneBoundsByKey.Clear();
            }

            if (doc == null)
            {
                return;
            }

            // Only objects that pass IsManagedPreviewObject and carry a zone key contribute, so
            // user geometry and untagged managed objects are left out of the bounds.
            foreach (var rhObj in doc.Objects.GetObjectList(ObjectType.InstanceReference | ObjectType.Brep))
            {
                if (rhObj == null || !IsManagedPreviewObject(rhObj))
                {
                    continue;
                }

                var zoneKey = LayerUtils.GetAttributeTag(rhObj.Attributes, PreviewZoneKey);
                if (string.IsNullOrWhiteSpace(zoneKey))
                {
                    continue;
                }

                // GetBoundingBox(true) asks for the accurate box. Null geometry falls back to
                // Empty, which the validity check below then skips.
                var bbox = rhObj.Geometry?.GetBoundingBox(true) ?? BoundingBox.Empty;
                if (!bbox.IsValid)
                {
                    continue;
                }

                lock (_managedZoneBoundsByKey)
                {
                    // Several objects tagged with the same zone grow one entry, so each zone's box
                    // covers all of its managed objects.
                    if (_managedZoneBoundsByKey.TryGetValue(zoneKey, out var existing))
                    {
                        _managedZoneBoundsByKey[zoneKey] = BoundingBox.Union(existing, bbox);
                    }
                    else
                    {
                        _managedZoneBoundsByKey[zoneKey] = bbox;
                    }
                }
            }
        }

        private void RefreshZoneLinkToggleButtons()
        {
            foreach (var zoneView in EnumerateFacadeZoneViews())
            {
                zoneView.RefreshLinkToggleButton();
            }
        }

        /// <summary>
        /// Applies computed snapshots on the UI thread in batches of 24 through
        /// InvokeUiWithRetriesAsync, then runs one more UI pass to update the preview and queue the
        /// orphan sweep, recording timings in state. With 50 snapshots the batches are [0,24),
        /// [24,48) and [48,50), so UiApplyBatchCount rises by 3. Cancellation is checked before
        /// each batch; a cancel returns before the finalize pass, and batches already applied stay
        /// applied.
        /// </summary>
        private async Task ApplySnapshotsAndFinalizeUiAsync(
            List<ZoneSolveWorkItem> snapshots,
            bool updatePreview,
            CancellationToken token,
            PerformOpsRunState state)
        {
            var swUiInvoke = Stopwatch.StartNew();
            var shouldApply = true;
            AppendBulkExportLogSafe("[GarriZo][Massing->Facade][Bulk] performops_detail_confirm_ui_skipped_unconditional");

            if (shouldApply)
            {
                AppendBulkExportLogSafe("[GarriZo][Massing->Facade][Bulk] performops_detail_apply_batches_begin");
                var batchStart = 0;
                while (batchStart < snapshots.Count)
                {
                    if (token.IsCancellationRequested)
                    {
                        return;
                    }
                    // Clamping to snapshots.Count keeps the last, shorter batch inside the list.
                    var batchEndExclusive = Math.Min(snapshots.Count, batchStart + 24);
                    var swBatch = Stopwatch.StartNew();
                    // The delegate captures batchStart and batchEndExclusive. It is awaited before
                    // batchStart advances, so each call sees the bounds of its own batch.
                    await InvokeUiWithRetriesAsync(() =>
                    {
                        AppendBulkExportLogSafe($"[GarriZo][Massing->Facade][Bulk] performops_detail_apply_batch_delegate_enter start={batchStart} endExclusive={batchEndExclusive}");
                        for (var i = batchStart; i < batchEndExclusive; i++)
                        {
                            var workItem = snapshots[i];
                            // Work items without a snapshot or zone are skipped, and the rest of
                            // the batch carries on.
                            if (workItem?.Snapshot == null || workItem.Zone == null)
                            {
                                continue;
                            }

                            if (workItem.ZoneView != null)
                            {
                                // updateViz is false here, so applying each zone does not write
                                // document state. A single UI pass per batch would otherwise turn
                                // into many saves.
                                workItem.ZoneView.ApplySolveResults(workItem.Snapshot, updateViz: false);
                            }
                            else if (workItem.Snapshot.GeometryChanged)
                            {
                                // Shared fast-path target may not have its own solve snapshot.
                                // Force a model-level invalidation so renderer label scans recompute.
                                Conduit.CachedBoundingBox = null;
                            }
                        }
                        // The return value only satisfies the generic InvokeUiWithRetriesAsync and
                        // is discarded.
                        return 0;
                        }, "performops_apply_batch").ConfigureAwait(false);
                    swBatch.Stop();
                    // The batch counters accumulate per run; UiApplyResultsMs is later set from
                    // the total.
                    state.UiApplyBatchCount++;
                    state.UiApplyBatchTotalMs += swBatch.ElapsedMilliseconds;

                    // Task.Delay with the token throws TaskCanceledException if a cancel arrives
                    // during the wait. The exception leaves this method, and the caller's finally
                    // block still writes the profile.
                    await Task.Delay(1, token).ConfigureAwait(false);
                    batchStart += 24;
                }
                AppendBulkExportLogSafe("[GarriZo][Massing->Facade][Bulk] performops_detail_apply_batches_done");
            }

            // The finalize pass runs even when snapshots is empty, so updatePreview and the sweep
            // request still happen for a run with no zones.
            await InvokeUiWithRetriesAsync(() =>
            {
                AppendBulkExportLogSafe("[GarriZo][Massing->Facade][Bulk] performops_detail_finalize_ui_delegate_enter");
                if (updatePreview)
                {
                    var swUpdatePreview = Stopwatch.StartNew();
                    // persistState: true asks UpdatePreview to save state, once for the whole run,
                    // in contrast to the per-zone applies above.
                    GarriZoPlugin.Instance.FacadeDesigner.UpdatePreview(persistState: true);
                    swUpdatePreview.Stop();
                    state.UiUpdatePreviewMs = swUpdatePreview.ElapsedMilliseconds;
                }

                var swCleanupDefinitions = Stopwatch.StartNew();
                // With no current document the sweep is not requested and
                // OrphanSweepQueuedAfterSolve keeps its prior value.
                var doc = GarriZoPlugin.Instance?.CurrentDocument;
                if (doc != null)
                {
                    // The sweep is queued for the next idle, so unused facade definitions are
                    // cleaned up after any preview reload above.
                    GarriZo.LayerUtils.RequestGlobalFacadeOrphanSweep(doc, reason: "perform_ops_after_apply");
                    // Set to 1 as a flag that the profile line reports, not as a count of deleted
                    // definitions.
                    state.OrphanSweepQueuedAfterSolve = 1;
                }
                swCleanupDefinitions.Stop();
                // This timing covers only the sweep request, since the sweep itself is queued for
                // later.
                state.CleanupUnusedDefinitionsAfterSolveMs = swCleanupDefinitions.ElapsedMilliseconds;
                return 0;
            }, "performops_finalize_ui").ConfigureAwait(false);
            AppendBulkExportLogSafe("[GarriZo][Massing->Facade][Bulk] performops_detail_finalize_ui_done");
            swUiInvoke.Stop();
            state.UiInvokeMs = swUiInvoke.ElapsedMilliseconds;
            // UiInvokeMs spans this whole method, including the inter-batch delays and the
            // finalize pass. UiApplyResultsMs is only the sum of the batch invokes.
            state.UiApplyResultsMs = state.UiApplyBatchTotalMs;
            FacadePipelineTrace.Log("performops_ui_apply_done",
                ("uiInvokeMs", state.UiInvokeMs),
                ("uiApplyResultsMs", state.UiApplyResultsMs),
                ("uiUpdatePreviewMs", state.UiUpdatePreviewMs),
                ("uiApplyBatchCount", state.UiApplyBatchCount),
                ("shouldApply", shouldApply));

            if (!shouldApply)
            {
                AppendBulkExportLogSafe("[GarriZo][Massing->Facade][Bulk] performops_detail_restore_snapshot_begin");
                FacadePipelineTrace.Log("performops_cancel_restore_snapshot_start");
                await GarriZoPlugin.Instance.RestoreSavedDocumentSnapshotAsync(
                    "Canceled facade change due to detached transform drift",
                    token).ConfigureAwait(false);
                FacadePipelineTrace.Log("performops_cancel_restore_snapshot_done");
                AppendBulkExportLogSafe("[GarriZo][Massing->Facade][Bulk] performops_detail_restore_snapshot_done");
            }
            else
            {
                AppendBulkExportLogSafe("[GarriZo][Massing->Facade][Bulk] performops_detail_success_return");
            }
        }

        /// <summary>
        /// Times and logs the flush phase. Only FlushPendingPurgesMs is written here; the key count
        /// and the sweep flag are logged with whatever values state already holds.
        /// </summary>
        private void PerformOpsFlushPendingPurges(PerformOpsRunState state)
        {
            var swFlush = Stopwatch.StartNew();
            AppendBulkExportLogSafe("[GarriZo][Massing->Facade][Bulk] performops_detail_flush_ui_begin");
            AppendBulkExportLogSafe("[GarriZo][Massing->Facade][Bulk] performops_detail_flush_ui_skipped_unconditional");
            AppendBulkExportLogSafe("[GarriZo][Massing->Facade][Bulk] performops_detail_flush_ui_done");
            swFlush.Stop();
            state.FlushPendingPurgesMs = swFlush.ElapsedMilliseconds;
            FacadePipelineTrace.Log("performops_flush_pending_purges_done",
                ("ms", state.FlushPendingPurgesMs),
                ("keys", state.FlushPendingPurgeKeys),
                ("orphanSweepQueuedAfterFlush", state.OrphanSweepQueuedAfterFlush));
        }

        /// <summary>
        /// Solves every zone off the UI thread and returns one work item per zone. Buildings with
        /// zone views use each view's SolveFacadeCompute; buildings without views fall back to a
        /// model-only solve of their FacadeZones, with ZoneView left null. On cancellation the
        /// partial list is returned before ComputeMs and SnapshotCount are set, and the caller
        /// checks the token and stops.
        /// </summary>
        private async Task<List<ZoneSolveWorkItem>> ComputeZoneSnapshotsAsync(
            CancellationToken token,
            PerformOpsRunState state)
        {
            var swCompute = Stopwatch.StartNew();
            var snapshots = new List<ZoneSolveWorkItem>();
            AppendBulkExportLogSafe("[GarriZo][Massing->Facade][Bulk] performops_detail_compute_begin");
            // Iterates a copy of the view list, so buildings added or removed during the solve do
            // not disturb the loop.
            var buildings = BuildingFacadeViews != null
                ? new List<BuildingFacadeView>(BuildingFacadeViews)
                : new List<BuildingFacadeView>();
            for (var b = 0; b < buildings.Count; b++)
            {
                var buildingView = buildings[b];
                if (buildingView?.FacadeZoneViews != null && buildingView.FacadeZoneViews.Count > 0)
                {
                    for (var z = 0; z < buildingView.FacadeZoneViews.Count; z++)
                    {
                        if (token.IsCancellationRequested)
                        {
                            // This early return skips the compute timing and count fields, which
                            // stay at their initial values in the profile.
                            return snapshots;
                        }
                        var zoneView = buildingView.FacadeZoneViews[z];
                        var zone = zoneView?.Model;
                        if (zone == null)
                        {
                            continue;
                        }

                        var swZone = Stopwatch.StartNew();
                        var snapshot = zoneView.SolveFacadeCompute(token);
                        swZone.Stop();
                        snapshots.Add(new ZoneSolveWorkItem
                        {
                            Zone = zone,
                            ZoneView = zoneView,
                            Snapshot = snapshot
                        });
                        // Metrics are recorded per zone with the wall time measured here, which
                        // can differ from the snapshot's own TotalSolveMs.
                        CaptureZoneSolveMetrics(snapshot, swZone.ElapsedMilliseconds, zone?.Name, buildingView?.Model?.Name, state);
                    }

                    // The continue keeps a building that has views from also going through the
                    // model-only fallback, so no zone is solved twice.
                    continue;
                }

                var zones = buildingView?.Model?.FacadeZones;
                if (zones == null)
                {
                    continue;
                }

                // Fallback path: compute snapshots even when zone views are not currently materialized.
                for (var z = 0; z < zones.Count; z++)
                {
                    if (token.IsCancellationRequested)
                    {
                        return snapshots;
                    }
                    var zone = zones[z];
                    if (zone == null)
                    {
                        continue;
                    }

                    var swZone = Stopwatch.StartNew();
                    var snapshot = FacadeZoneView.SolveFacadeComputeModelOnly(zone, token);
                    swZone.Stop();
                    // ZoneView null routes this item, in the apply phase, to the branch that only
                    // drops the conduit's cached box when geometry changed.
                    snapshots.Add(new ZoneSolveWorkItem
                    {
                        Zone = zone,
                        ZoneView = null,
                        Snapshot = snapshot
                    });
                    CaptureZoneSolveMetrics(snapshot, swZone.ElapsedMilliseconds, zone.Name, buildingView?.Model?.Name, state);
                }
            }
            swCompute.Stop();
            AppendBulkExportLogSafe($"[GarriZo][Massing->Facade][Bulk] performops_detail_compute_done snapshots={snapshots.Count} ms={swCompute.ElapsedMilliseconds}");
            state.ComputeMs = swCompute.ElapsedMilliseconds;
            state.SnapshotCount = snapshots.Count;
            FacadePipelineTrace.Log("performops_compute_done",
                ("ms", state.ComputeMs),
                ("snapshotCount", state.SnapshotCount),
                ("changedSnapshots", state.ChangedSnapshotCount),
                ("issueSnapshots", state.IssueSnapshotCount),
                ("noOpSnapshots", state.NoOpSnapshotCount),
                ("fastPathNoOps", state.FastPathNoOpsCount));
            return snapshots;
        }

        /// <summary>
        /// Folds one snapshot into the run counters, per-phase sums and slowest-zone record, and
        /// queues a per-zone profile line. One snapshot can land in several counters: geometry
        /// changed with 2 issues increments Changed and Issue but not NoOp, while FastPath is
        /// counted independently. A null snapshot counts nowhere, not even in ZoneProfileCount,
        /// though it is still included in SnapshotCount.
        /// </summary>
        private static void CaptureZoneSolveMetrics(
            FacadeZoneSolveSnapshot snapshot,
            long zoneMs,
            string zoneNameRaw,
            string buildingNameRaw,
            PerformOpsRunState state)
        {
            if (snapshot == null)
            {
                return;
            }

            // A no-op means no geometry change and no issues, with a null issue list treated as
            // empty.
            if (!snapshot.GeometryChanged && (snapshot.Issues == null || snapshot.Issues.Count == 0))
            {
                state.NoOpSnapshotCount++;
            }

            if (snapshot.FastPathNoOperations)
            {
                state.FastPathNoOpsCount++;
            }
            if (snapshot.GeometryChanged)
            {
                state.ChangedSnapshotCount++;
            }
            if (snapshot.Issues != null && snapshot.Issues.Count > 0)
            {
                state.IssueSnapshotCount++;
            }

            state.ZoneSolveTotalMs += snapshot.TotalSolveMs;
            state.ZoneGetAllOpsMs += snapshot.GetAllOpsMs;
            state.ZoneFastPathSyncMs += snapshot.FastPathSyncMs;
            state.ZoneWireOptionalMs += snapshot.WireOptionalMs;
            state.ZoneWireRequiredMs += snapshot.WireRequiredMs;
            state.ZoneApplyMs += snapshot.ApplyMs;
            state.ZoneIssueScanMs += snapshot.IssueScanMs;
            state.ZoneProfileCount++;

            var zoneName = zoneNameRaw ?? "<unnamed>";
            var buildingName = buildingNameRaw ?? "<unnamed-building>";
            // The strict comparison keeps the first zone on ties, and the name is stored as
            // "building/zone" with placeholders for missing names.
            if (zoneMs > state.SlowestZoneMs)
            {
                state.SlowestZoneMs = zoneMs;
                state.SlowestZoneName = $"{buildingName}/{zoneName}";
            }

            var opCount = snapshot.OperationCount;
            var inputBreps = snapshot.InputBrepCount;
            var issueCount = snapshot.Issues?.Count ?? 0;
            // Lines are only collected here; FinalizePerformOpsProfile writes them after the
            // summary line.
            state.ZoneProfiles.Add(
                "[GarriZo][FacadePerformOps][Zone] building=" + buildingName + " zone=" + zoneName + " " +
                $"zoneMs={zoneMs} inputBreps={inputBreps} ops={opCount} " +
                $"geometryChanged={snapshot.GeometryChanged} issues={issueCount} " +
                $"fastPathNoOps={snapshot.FastPathNoOperations} solveTotalMs={snapshot.TotalSolveMs} " +
                $"getAllOpsMs={snapshot.GetAllOpsMs} fastPathSyncMs={snapshot.FastPathSyncMs} " +
                $"wireOptionalMs={snapshot.WireOptionalMs} wireRequiredMs={snapshot.WireRequiredMs} " +
                $"applyMs={snapshot.ApplyMs} issueScanMs={snapshot.IssueScanMs}");
        }

        /// <summary>
        /// Runs the whole pipeline and expects a background thread. It begins the color-profile
        /// session, the busy scope, detached transform capture and the purge scope before the try,
        /// then flushes, computes and applies. The finally block always calls
        /// FinalizePerformOpsProfile, which closes the purge, busy and trace scopes whether the run
        /// finishes, cancels or throws.
        /// </summary>
        private async Task PerformOperationsCoreAsync(bool updatePreview, CancellationToken token)
        {
            AppendBulkExportLogSafe("[GarriZo][Massing->Facade][Bulk] performops_detail_enter");
            ThreadSeparationGuard.ExpectBackground("FacadeDesigner.PerformOperationsAsync");
            FacadeColorProfileRuntime.BeginSolveSession();
            var busyScope = BeginFacadeBusyScope();
            // Captures keys from the models of all materialized zone views before any solving, and
            // zones without a view are not included.
            CaptureDetachedZoneTransformKeys(
                BuildingFacadeViews
                    .Where(b => b?.FacadeZoneViews != null)
                    .SelectMany(b => b.FacadeZoneViews)
                    .Select(z => z?.Model));
            var purgeScopeId = GarriZo.LayerUtils.BeginFacadeSolvePurgeScope("FacadeDesigner.PerformOperationsAsync");
            var swTotal = Stopwatch.StartNew();
            var traceId = FacadePipelineTrace.CreateTraceId("performops");
            var traceScope = FacadePipelineTrace.PushTrace(traceId);
            var state = new PerformOpsRunState();
            try
            {
                FacadePipelineTrace.Log("performops_start",
                    ("updatePreview", updatePreview),
                    ("buildingCount", BuildingFacadeViews?.Count ?? 0),
                    ("profile", FacadeColorProfileRuntime.CurrentProfile.ToString()));

                // The flush phase runs before compute, so its timing is recorded first in state.
                PerformOpsFlushPendingPurges(state);

                var snapshots = await ComputeZoneSnapshotsAsync(token, state).ConfigureAwait(false);

                // A cancel during compute skips both the UI apply and the preview update; the
                // finally block still logs the profile for the partial run.
                if (token.IsCancellationRequested)
                {
                    FacadePipelineTrace.Log("performops_canceled_before_ui_apply");
                    return;
                }

                await ApplySnapshotsAndFinalizeUiAsync(
                    snapshots,
                    updatePreview,
                    token,
                    state).ConfigureAwait(false);
            }
            finally
            {
                swTotal.Stop();
                FinalizePerformOpsProfile(
                    totalMs: swTotal.ElapsedMilliseconds,
                    updatePreview: updatePreview,
                    purgeScopeId: purgeScopeId,
                    busyScope: busyScope,
                    traceScope: traceScope,
                    state: state);
            }
        }

        /// <summary>
        /// Writes the summary profile line, the performops_end trace event and each per-zone line.
        /// It then ends the purge scope, passing the id cast to int, and disposes the busy and
        /// trace scopes.
        /// </summary>
        private void FinalizePerformOpsProfile(
            long totalMs,
            bool updatePreview,
            long purgeScopeId,
            IDisposable busyScope,
            IDisposable traceScope,
            PerformOpsRunState state)
        {
            AppendBulkExportLogSafe("[GarriZo][Massing->Facade][Bulk] performops_detail_finally_enter");
            var actionName = ActionRunner.CurrentActionName ?? "unknown";
            var displayMode = FacadeColorProfileRuntime.CurrentProfile.ToString().ToLowerInvariant();
            // Interlocked.Exchange reads and resets the flag in one step, so a full-rebuild
            // request is reported by exactly one run's profile.
            var fullRebuildRequested = Interlocked.Exchange(ref _fullRebuildRequested, 0) == 1;
            AppendPerformOpsProfileLog(
                "[GarriZo][FacadePerformOps][Profile] " +
                $"totalMs={totalMs} " +
                $"flushPendingPurgesMs={state.FlushPendingPurgesMs} computeMs={state.ComputeMs} snapshots={state.SnapshotCount} " +
                $"flushPendingPurgeKeys={state.FlushPendingPurgeKeys} orphanDefinitionsDeletedAfterFlush={state.OrphanDefinitionsDeletedAfterFlush} " +
                $"orphanSweepQueuedAfterFlush={state.OrphanSweepQueuedAfterFlush} " +
                $"cleanupUnusedDefinitionsAfterSolveMs={state.CleanupUnusedDefinitionsAfterSolveMs} orphanDefinitionsDeletedAfterSolve={state.OrphanDefinitionsDeletedAfterSolve} " +
                $"orphanSweepQueuedAfterSolve={state.OrphanSweepQueuedAfterSolve} " +
                $"noOpSnapshots={state.NoOpSnapshotCount} changedSnapshots={state.ChangedSnapshotCount} issueSnapshots={state.IssueSnapshotCount} " +
                $"fastPathNoOpsSnapshots={state.FastPathNoOpsCount} zoneSolveTotalMs={state.ZoneSolveTotalMs} " +
                $"zoneGetAllOpsMs={state.ZoneGetAllOpsMs} zoneFastPathSyncMs={state.ZoneFastPathSyncMs} " +
                $"zoneWireOptionalMs={state.ZoneWireOptionalMs} zoneWireRequiredMs={state.ZoneWireRequiredMs} " +
                $"zoneApplyMs={state.ZoneApplyMs} zoneIssueScanMs={state.ZoneIssueScanMs} " +
                $"zoneProfileCount={state.ZoneProfileCount} slowestZoneMs={state.SlowestZoneMs} slowestZone={state.SlowestZoneName} " +
                $"uiInvokeMs={state.UiInvokeMs} uiApplyResultsMs={state.UiApplyResultsMs} uiUpdatePreviewMs={state.UiUpdatePreviewMs} " +
                $"uiApplyBatchCount={state.UiApplyBatchCount} updatePreview={updatePreview} actionName={actionName} " +
                $"display_mode={displayMode} full_rebuild_triggered={(fullRebuildRequested ? 1 : 0)}");
            FacadePipelineTrace.Log("performops_end",
                ("totalMs", totalMs),
                ("computeMs", state.ComputeMs),
                ("zoneApplyMs", state.ZoneApplyMs),
                ("uiInvokeMs", state.UiInvokeMs),
                ("slowestZoneMs", state.SlowestZoneMs),
                ("slowestZone", state.SlowestZoneName),
                ("snapshots", state.SnapshotCount));
            for (var z = 0; z < state.ZoneProfiles.Count; z++)
            {
                AppendPerformOpsProfileLog(state.ZoneProfiles[z]);
            }

            // The log calls above run while the trace scope is still open; the purge, busy and
            // trace scopes are closed last, in that order.
            GarriZo.LayerUtils.EndFacadeSolvePurgeScope((int)purgeScopeId, "FacadeDesigner.PerformOperationsAsync");
            busyScope?.Dispose();
            traceScope?.Dispose();
            AppendBulkExportLogSafe("[GarriZo][Massing->Facade][Bulk] performops_detail_finally_exit");
        }
        private static void AppendPerformOpsProfileLog(string message)
        {
        }

        /// <summary>
        /// Runs the action on the UI thread and retries only on InvalidOperationException whose
        /// message contains one of the two phrases; any other exception propagates at once. Waits
        /// grow as 25 ms times the attempt number, so the default 5 attempts wait 25, 50, 75 and
        /// 100 ms, 250 ms in all, with no wait after the last. The phase appears only in the retry
        /// trace and the final message.
        /// </summary>
        private static async Task<T> InvokeUiWithRetriesAsync<T>(Func<T> action, string phase, int maxAttempts = 5)
        {
            if (action == null)
            {
                throw new ArgumentNullException(nameof(action));
            }

            Exception last = null;
            for (var attempt = 1; attempt <= maxAttempts; attempt++)
            {
                try
                {
                    return await FormUiHelpers.InvokeOnUiThreadAsync(action, "FormUiHelpers.InvokeOnUiThreadAsync<T>").ConfigureAwait(false);
                }
                catch (InvalidOperationException ex) when (
                    ex.Message.IndexOf("dispatcher processing is suspended", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    ex.Message.IndexOf("NoGCRegion mode was already in progress", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    last = ex;
                    FacadePipelineTrace.Log("performops_ui_retry",
                        ("phase", phase),
                        ("attempt", attempt),
                        ("maxAttempts", maxAttempts),
                        ("exception", ex.GetType().Name),
                        ("message", ex.Message));
                    // The last attempt breaks out without waiting, so the method rethrows straight
                    // after the final failure.
                    if (attempt == maxAttempts)
                    {
                        break;
                    }

                    await Task.Delay(25 * attempt).ConfigureAwait(false);
                }
            }

            // If maxAttempts is 0 or less, the loop never runs, last stays null, and a new
            // exception naming the phase is thrown.
            throw last ?? new InvalidOperationException("UI invoke failed in phase=" + phase);
        }

        private static void AppendBulkExportLogSafe(string message)
        {
        }

        /// <summary>
        /// Saves plugin state to the document only when the caller asks for it.
        /// </summary>
        private static void PersistIfRequested(bool persistState)
        {
            if (!persistState)
            {
                return;
            }

            GarriZoPlugin.Instance.SaveStateToDocument();
        }

        /// <summary>
        /// Empties all four conduit collections and drops the cached bounding box, so the conduit
        /// next works from empty state with a recomputed box.
        /// </summary>
        private void ClearOverlayConduitState()
        {
            Conduit.PreviewSolid.Clear();
            Conduit.PreviewWires.Clear();
            Conduit.WiresOnly.Clear();
            Conduit.BlockTransforms.Clear();
            Conduit.CachedBoundingBox = null;
        }

        /// <summary>
        /// Rebuilds one zone's managed preview. It purges the zone's blocks apart from protected
        /// definitions, clears the zone's preview objects and cached bounds, and then, when the
        /// zone and its building are visible and the zone is not fully unlinked, adds the objects
        /// again and caches the zone's input bounds. A hidden zone therefore ends with its preview
        /// removed and nothing added.
        /// </summary>
        private void SyncManagedZonePreview(Rhino.RhinoDoc doc, FacadeZone zone, string zoneKey = null)
        {
            if (doc == null || zone == null)
            {
                return;
            }

            // zoneKey is optional; when omitted it is derived from the zone, and a blank result
            // ends the method before anything is purged.
            zoneKey ??= FacadeDesignerManagedPreviewHelpers.GetZoneKey(zone);
            if (string.IsNullOrWhiteSpace(zoneKey))
            {
                return;
            }

            // Keep diagnostic definitions out of the normal managed-preview purge path.
            var protectedDefinitionIds = LayerUtils.GetProtectedBrokenFacadeDefinitionIds(doc);
            // Definitions that CollectLiveZoneDefinitionIds returns join the protected set, so the
            // purge below leaves them in place.
            var liveDefinitionIds = CollectLiveZoneDefinitionIds(doc, zone);
            if (liveDefinitionIds.Count > 0)
            {
                foreach (var defId in liveDefinitionIds)
                {
                    protectedDefinitionIds.Add(defId);
                }
            }

            // The trailing underscore limits the purge to block names that start with this zone
            // key followed by a separator. Only instances owned by this zone are deleted.
            GarriZo.LayerUtils.PurgeBlocksContaining(
                doc,
                zoneKey + "_",
                protectedDefinitionIds: protectedDefinitionIds,
                explicitTargetZoneKeys: new[] { zoneKey });

            // Objects and cached bounds are cleared before the visibility check, so both hidden
            // and visible zones start from an empty state.
            ClearManagedPreviewObjectsForZone(doc, zoneKey);
            ClearManagedZoneBounds(zoneKey);

            // A zone with no building counts as hidden through the null-coalescing default of
            // false.
            if (!zone.IsVisible ||
                !(zone.Building?.IsVisible ?? false) ||
                IsZoneFullyUnlinked(zoneKey))
            {
                return;
            }

            AddManagedZoneObjects(doc, zone, zoneKey);
            // The cached bounds come from the zone's input box, not from the objects just added.
            // An invalid input box leaves the zone with no cache entry, and the TryGet methods
            // then return false for it.
            var inputBounds = zone.InputBoundingBox;
            if (inputBounds.IsValid)
            {
                SetManagedZoneBounds(zoneKey, inputBounds);
            }
        }
    }
}
