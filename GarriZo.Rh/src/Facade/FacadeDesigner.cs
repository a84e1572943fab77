/*
 * Keeps the facade designer's per-document state: preview settings, per-zone link and detach
 * tracking sets, counters for busy and break-link suppression scopes, and counters that invalidate
 * debounced work. The constructor and InitializeForDoc hook the Rhino Idle and ReplaceRhinoObject
 * events with stored delegates, and TearDown unhooks them and clears every tracked collection, so
 * the two calls must alternate for each document. Zone state is keyed by a case-insensitive zone
 * key built from building name and zone id. CaptureDetachedZoneTransformKeys records a baseline
 * that ConfirmTransformDriftRelink later compares, asking the user before any drifted zone is
 * relinked. Snapshot flattens zone geometry into bounding-box records, and the PerformOperations
 * methods hand the rebuild to an async runner.
 */
using Eto.Forms;
using GarriZo.Execution;
using GarriZo.Facade;
using GarriZo.Facade.StateManagement;
using GarriZo.Visualization;
using GarriZo.Rh;
using GarriZo.Rh.FacadeUI;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.DocObjects;
using Rhino.UI;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace GarriZo.Facade {
    public partial class FacadeDesigner {
        private static readonly bool EnableFacadePerfLogs =
            false;
        /// <summary>
        /// Fixed key and value strings for preview state; any object tagged with a value stored
        /// under one of these keys only matches while the constant text stays the same.
        /// </summary>
        private const string PreviewUserStringKey = "GarriZo_FacadePreview";
        private const string PreviewUserStringValue = "1";
        private const string PreviewLinkStateKey = "GarriZo_FacadeLinkState";
        private const string PreviewLinkStateLinked = "linked";
        private const string PreviewLinkStateBroken = "broken";
        private const string PreviewDetachStateKey = "GarriZo_FacadeDetachState";
        private const string PreviewDetachStateDetached = "detached";
        public const string PreviewZoneKey = "GarriZo_FacadeZoneKey";
        private const string PreviewOwnerZoneKey = "garrizo.facade.owner.zone_key";
        private const string PreviewOwnerBuildingKey = "garrizo.facade.owner.building";
        private const string PreviewOwnerZoneIdKey = "garrizo.facade.owner.zone_id";
        private const string DetachedDefinitionMarker = "__detached_";

        public GarriZo.LayerUtils LayerUtils { get; set; }

        public bool SolverEnabled { get; set; } = true;
        /// <summary>
        /// Designer-level list that TearDown clears and then sets to null, so code that reads it
        /// after teardown must allow for null.
        /// </summary>
        public List<Tuple<int, List<Mesh>, List<List<Curve>>, List<Transform>, List<string>, List<Brep>, string>> BlockTransforms { get; set; }
        /// <summary>
        /// TearDown replaces this with the result of TearDownConduit, and InitializeForDoc makes a
        /// new one if it ends up null.
        /// </summary>
        public BrepPreviewConduit Conduit { get; set; } = new BrepPreviewConduit("Facade");
        public bool UseDocumentPreview { get; set; } = true;
        public bool IsPreviewVisible { get; private set; } = true;

        public List<BuildingFacadeView> BuildingFacadeViews { get; set; } = new List<BuildingFacadeView>();
        /// <summary>
        /// Object ids and their transforms waiting for break-link handling; each collection is
        /// locked on itself and emptied by TearDown.
        /// </summary>
        private readonly HashSet<Guid> _pendingBreakLinkObjectIds = new HashSet<Guid>();
        private readonly Dictionary<Guid, Transform> _pendingBreakLinkOriginalTransforms = new Dictionary<Guid, Transform>();
        private readonly object _pendingBrokenLinkLock = new object();
        /// <summary>
        /// Every zone-key collection here ignores case, matching FindZoneByKey, so keys that differ
        /// only in letter case refer to the same zone.
        /// </summary>
        private readonly HashSet<string> _pendingBrokenLinkZoneKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private DateTime _pendingBrokenLinkOccurredAt = DateTime.MinValue;
        private readonly HashSet<string> _pendingZonePreviewUpdateKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Zone keys that AddZoneToDetachedState puts in both this set and _pendingRelinkZoneKeys,
        /// and that RemoveZoneKeysFromTrackedState takes out of both.
        /// </summary>
        private readonly HashSet<string> _fullyUnlinkedZoneKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _pendingRelinkZoneKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Zone key to definition key to a set of instance strings;
        /// GetDetachedInstanceCountForZoneKey sums the inner sets, so a zone with two definitions
        /// holding 3 and 1 entries reports 4.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, HashSet<string>>> _suppressedManagedInstancesByZone =
            new Dictionary<string, Dictionary<string, HashSet<string>>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Per-zone bounds and preview object ids, each locked on itself and cleared by TearDown.
        /// </summary>
        private readonly Dictionary<string, BoundingBox> _managedZoneBoundsByKey =
            new Dictionary<string, BoundingBox>(StringComparer.OrdinalIgnoreCase);

        private readonly Dictionary<string, HashSet<Guid>> _managedPreviewObjectIdsByZone =
            new Dictionary<string, HashSet<Guid>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Set by TearDown and cleared by InitializeForDoc; OnLayerTableEvent and SetDisplayColours
        /// return at once while it is set.
        /// </summary>
        private bool _isTornDown;
        // A document open or close is under way, so the document may be half torn down.
        private bool DocumentIsDestructing => GarriZoPlugin.Instance?.IsDocumentTransitionInProgress ?? false;
        private bool _isDocInitialized;
        /// <summary>
        /// RuntimeSerialNumber of the document last initialised, which lets InitializeForDoc skip
        /// work when called again for the same document.
        /// </summary>
        private uint _documentSerial;
        /// <summary>
        /// The handlers are kept in fields so the same delegate instance can be unsubscribed later;
        /// a freshly built delegate would not remove the subscription.
        /// </summary>
        private EventHandler _onIdle;
        private EventHandler<RhinoReplaceObjectEventArgs> _onReplaceRhinoObject;
        private bool _isPreviewSyncing;
        private int _suppressBreakLinkEventsDepth;
        /// <summary>
        /// TearDown increments both counters, so any value captured before teardown no longer
        /// equals the current one.
        /// </summary>
        private int _breakLinkDebounceVersion;
        private int _zonePreviewUpdateDebounceVersion;
        /// <summary>
        /// Count of open busy scopes, changed only through Interlocked and read through Volatile so
        /// callers on other threads see the current value.
        /// </summary>
        private int _activeFacadeBusyScopes;
        private int _fullRebuildRequested;

        /// <summary>
        /// True while at least one scope from BeginFacadeBusyScope has not been disposed.
        /// </summary>
        public bool IsFacadeBusy => Volatile.Read(ref _activeFacadeBusyScopes) > 0;

        /// <summary>
        /// Counts nested scopes rather than setting a flag, so two overlapping scopes keep the
        /// designer busy until both are disposed; the returned object should be used in a using
        /// block so the decrement always runs.
        /// </summary>
        public IDisposable BeginFacadeBusyScope()
        {
            Interlocked.Increment(ref _activeFacadeBusyScopes);
            return new ActionOnDispose(() => Interlocked.Decrement(ref _activeFacadeBusyScopes));
        }

        /// <summary>
        /// Nests by depth: with two scopes open, disposing the inner one leaves the depth at 1 and
        /// schedules nothing, and only the dispose that brings the depth back to 0 schedules
        /// pending broken-link processing with a 200 argument.
        /// </summary>
        public IDisposable SuppressBreakLinkEvents()
        {
            Interlocked.Increment(ref _suppressBreakLinkEventsDepth);
            return new ActionOnDispose(() =>
            {
                if (Interlocked.Decrement(ref _suppressBreakLinkEventsDepth) == 0)
                {
                    SchedulePendingBrokenLinksProcessing(200);
                }
            });
        }

        /// <summary>
        /// Cancels any pending broken-link processing when the scope starts and again when it ends,
        /// before releasing the inner suppression. If that release brings the depth to 0, one fresh
        /// processing run is scheduled, and work queued during the scope is not run separately.
        /// </summary>
        public IDisposable BeginTransientLinkProtection()
        {
            CancelPendingBrokenLinksProcessing();
            IDisposable suppression = SuppressBreakLinkEvents();
            return new ActionOnDispose(() =>
            {
                CancelPendingBrokenLinksProcessing();
                suppression?.Dispose();
            });
        }

        /// <summary>
        /// True while any SuppressBreakLinkEvents scope is open.
        /// </summary>
        private bool IsBreakLinkSuppressed() => Volatile.Read(ref _suppressBreakLinkEventsDepth) > 0;

        /// <summary>
        /// Reads LayerUtils from GarriZoPlugin.Instance, so the plugin instance must exist before a
        /// designer is built; the handlers are hooked here and rehooked by InitializeForDoc after a
        /// teardown.
        /// </summary>
        public FacadeDesigner()
        {
            LayerUtils = GarriZoPlugin.Instance.LayerUtils;
            _onIdle = SetDisplayColours;
            _onReplaceRhinoObject = OnReplaceRhinoObject;
            RhinoApp.Idle += _onIdle;
            RhinoDoc.ReplaceRhinoObject += _onReplaceRhinoObject;
        }

        /// <summary>
        /// A key that matches a zone gives that zone's scope layer. Otherwise it falls back to the
        /// tower layer, then the facade layer, then -1 when neither exists or LayerUtils is null.
        /// </summary>
        private int GetScopeLayerIndexForZoneKey(string zoneKey)
        {
            FacadeZone zone = FindZoneByKey(zoneKey);
            if (zone != null)
            {
                return LayerUtils?.GetFacadeScopeLayerIndex(zone) ?? -1;
            }

            return LayerUtils?.FacadeTowerLayer?.Index
                ?? LayerUtils?.FacadeLayer?.Index
                ?? -1;
        }

        /// <summary>
        /// Scans every zone and rebuilds each key from building name and zone id, returning the
        /// first case-insensitive match. A blank key gives null without scanning.
        /// </summary>
        private FacadeZone FindZoneByKey(string zoneKey)
        {
            if (string.IsNullOrWhiteSpace(zoneKey))
            {
                return null;
            }

            foreach (FacadeZone zone in EnumerateFacadeZones())
            {
                if (string.Equals(
                        FacadeDesignerManagedPreviewHelpers.GetZoneKey(zone.Building?.Name, zone.Id),
                        zoneKey,
                        StringComparison.OrdinalIgnoreCase))
                {
                    return zone;
                }
            }

            return null;
        }

        /// <summary>
        /// Tags are trimmed and lower-cased first, so " Mullion " becomes "mullion" and maps to the
        /// "Mullions" material layer. A null or unknown tag maps to "Unassigned", like "none". The
        /// scope name comes from the zone, or from FacadeManagedExportSourceKind.None when there is
        /// no zone.
        /// </summary>
        private int GetLayerIndexForTag(string tag, FacadeZone zone)
        {
            string materialLayerName;
            switch ((tag ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "glass":
                    materialLayerName = "Window Glass";
                    break;
                case "metal":
                    materialLayerName = "Spandrel Panels";
                    break;
                case "concrete":
                    materialLayerName = "Balconies";
                    break;
                case "frame":
                case "mullions":
                case "mullion":
                    materialLayerName = "Mullions";
                    break;
                case "none":
                    materialLayerName = "Unassigned";
                    break;
                default:
                    materialLayerName = "Unassigned";
                    break;
            }
            string scopeName = LayerUtils?.GetFacadeScopeName(zone) ?? LayerUtils.GetFacadeScopeName(FacadeManagedExportSourceKind.None);
            return LayerUtils?.GetFacadeLayerIndexByScopeName(scopeName, materialLayerName) ?? -1;
        }

        /// <summary>
        /// Same mapping without a zone, resolved against the scope for
        /// FacadeManagedExportSourceKind.None.
        /// </summary>
        private int GetLayerIndexForTag(string tag) => GetLayerIndexForTag(tag, null);

        /// <summary>
        /// Lazily yields zones that are visible and belong to visible buildings, skipping null
        /// views, models and zone lists. It indexes the live lists, so counts are re-read while
        /// iteration is in progress.
        /// </summary>
        private IEnumerable<FacadeZone> EnumerateVisibleZones()
        {
            for (int i = 0; i < BuildingFacadeViews.Count; i++)
            {
                BuildingFacade building = BuildingFacadeViews[i]?.Model;
                if (building == null || !building.IsVisible || building.FacadeZones == null)
                {
                    continue;
                }

                for (int j = 0; j < building.FacadeZones.Count; j++)
                {
                    FacadeZone zone = building.FacadeZones[j];
                    if (zone == null || !zone.IsVisible)
                    {
                        continue;
                    }

                    yield return zone;
                }
            }
        }

        /// <summary>
        /// Read under the set's own lock because other methods add and remove keys under that lock.
        /// </summary>
        public int PendingRelinkZoneCount
        {
            get
            {
                lock (_pendingRelinkZoneKeys)
                {
                    return _pendingRelinkZoneKeys.Count;
                }
            }
        }

        /// <summary>
        /// A null zone counts as linked.
        /// </summary>
        public bool IsZoneFullyUnlinked(FacadeZone zone)
        {
            if (zone == null)
            {
                return false;
            }

            return IsZoneFullyUnlinked(FacadeDesignerManagedPreviewHelpers.GetZoneKey(zone));
        }

        /// <summary>
        /// Returns 0 for a null zone or a zone with no suppressed instance entries.
        /// </summary>
        public int GetZoneDetachedInstanceCount(FacadeZone zone)
        {
            if (zone == null)
            {
                return 0;
            }

            return GetDetachedInstanceCountForZoneKey(FacadeDesignerManagedPreviewHelpers.GetZoneKey(zone));
        }

        /// <summary>
        /// Builds a baseline for ConfirmTransformDriftRelink that covers only zones with at least
        /// one detached instance and a non-blank key. Each value is the zone's current set of
        /// transform keys.
        /// </summary>
        public Dictionary<string, HashSet<string>> CaptureDetachedZoneTransformKeys(IEnumerable<FacadeZone> zones)
        {
            var snapshot = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
            if (zones == null)
            {
                return snapshot;
            }

            foreach (FacadeZone zone in zones)
            {
                if (zone == null || GetZoneDetachedInstanceCount(zone) <= 0)
                {
                    continue;
                }

                string zoneKey = FacadeDesignerManagedPreviewHelpers.GetZoneKey(zone);
                if (string.IsNullOrWhiteSpace(zoneKey))
                {
                    continue;
                }

                snapshot[zoneKey] = SnapshotZoneTransformKeys(zone);
            }

            return snapshot;
        }

        /// <summary>
        /// Returns true with no prompt when no zone drifted from the baseline. Otherwise it lists
        /// distinct non-blank zone names, or a count such as "2 zone(s)" when every name is blank,
        /// and asks Yes or No. No returns false and changes nothing. Yes clears detached state for
        /// the drifted zones only, refreshes the UI and returns true.
        /// </summary>
        public bool ConfirmTransformDriftRelink(
            IEnumerable<FacadeZone> zones,
            IReadOnlyDictionary<string, HashSet<string>> baselineTransformKeysByZone,
            string actionLabel)
        {
            // Zones missing from the baseline are skipped, so only zones that had detached
            // instances at capture time can drift.
            List<FacadeZone> driftedZones = GetZonesWithTransformDrift(zones, baselineTransformKeysByZone);
            if (driftedZones.Count == 0)
            {
                return true;
            }

            List<string> zoneNames = driftedZones
                .Select(z => z?.Name)
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .Distinct(StringComparer.Ordinal)
                .ToList();
            string affected = zoneNames.Count > 0
                ? string.Join(", ", zoneNames)
                : string.Format("{0} zone(s)", driftedZones.Count);

            DialogResult result = MessageBox.Show(
                GarriZoPlugin.Instance?.FacadeForm,
                "This change would alter managed block transforms for zone(s) with detached edits.\n\n" +
                "Affected: " + affected + "\n\n" +
                "Continuing will fully relink those zone(s) before applying the change.\n\n" +
                "Yes: Relink and continue\n" +
                "No: Cancel this change",
                string.IsNullOrWhiteSpace(actionLabel) ? "Facade Change Requires Relink" : actionLabel,
                MessageBoxButtons.YesNo,
                MessageBoxType.Warning,
                MessageBoxDefaultButton.Default);

            if (result != DialogResult.Yes)
            {
                return false;
            }

            // Removes the drifted zones from the unlinked, pending-relink and suppressed-instance
            // collections before the caller goes on with its change.
            ClearDetachedStateForZones(driftedZones, refreshUi: true);
            return true;
        }

        private bool IsZoneFullyUnlinked(string zoneKey)
        {
            if (string.IsNullOrWhiteSpace(zoneKey))
            {
                return false;
            }

            lock (_fullyUnlinkedZoneKeys)
            {
                return _fullyUnlinkedZoneKeys.Contains(zoneKey);
            }
        }

        /// <summary>
        /// Null inner sets add nothing to the sum.
        /// </summary>
        private int GetDetachedInstanceCountForZoneKey(string zoneKey)
        {
            if (string.IsNullOrWhiteSpace(zoneKey))
            {
                return 0;
            }

            lock (_suppressedManagedInstancesByZone)
            {
                if (!_suppressedManagedInstancesByZone.TryGetValue(zoneKey, out var byDefinition))
                {
                    return 0;
                }

                int count = 0;
                foreach (KeyValuePair<string, HashSet<string>> pair in byDefinition)
                {
                    count += pair.Value?.Count ?? 0;
                }

                return count;
            }
        }

        /// <summary>
        /// Compares sets, so order and duplicates do not matter. With a baseline of {A, B}, current
        /// keys of B, A, A give no drift, while A, C marks the zone as drifted. Null input or an
        /// empty baseline gives an empty list.
        /// </summary>
        private List<FacadeZone> GetZonesWithTransformDrift(
            IEnumerable<FacadeZone> zones,
            IReadOnlyDictionary<string, HashSet<string>> baselineTransformKeysByZone)
        {
            var results = new List<FacadeZone>();
            if (zones == null || baselineTransformKeysByZone == null || baselineTransformKeysByZone.Count == 0)
            {
                return results;
            }

            foreach (FacadeZone zone in zones)
            {
                if (zone == null)
                {
                    continue;
                }

                string zoneKey = FacadeDesignerManagedPreviewHelpers.GetZoneKey(zone);
                if (string.IsNullOrWhiteSpace(zoneKey) ||
                    !baselineTransformKeysByZone.TryGetValue(zoneKey, out HashSet<string> baselineKeys))
                {
                    continue;
                }

                HashSet<string> currentKeys = SnapshotZoneTransformKeys(zone);
                if (!baselineKeys.SetEquals(currentKeys))
                {
                    results.Add(zone);
                }
            }

            return results;
        }

        /// <summary>
        /// Collects one key per transform from every Item4 list, skipping null entries. The set is
        /// ordinal and case-sensitive, unlike the zone-key sets.
        /// </summary>
        private HashSet<string> SnapshotZoneTransformKeys(FacadeZone zone)
        {
            var snapshot = new HashSet<string>(StringComparer.Ordinal);
            if (zone?.BlockTransforms == null)
            {
                return snapshot;
            }

            for (int i = 0; i < zone.BlockTransforms.Count; i++)
            {
                List<Transform> transforms = zone.BlockTransforms[i]?.Item4;
                if (transforms == null)
                {
                    continue;
                }

                for (int j = 0; j < transforms.Count; j++)
                {
                    snapshot.Add(FacadeDesignerManagedPreviewHelpers.TransformToKey(transforms[j]));
                }
            }

            return snapshot;
        }

        /// <summary>
        /// Removes each non-blank key's whole definition map under one lock.
        /// </summary>
        private void ClearSuppressedManagedBlocksForZoneKeys(ISet<string> zoneKeys)
        {
            if (zoneKeys == null || zoneKeys.Count == 0)
            {
                return;
            }

            lock (_suppressedManagedInstancesByZone)
            {
                foreach (string zoneKey in zoneKeys)
                {
                    if (!string.IsNullOrWhiteSpace(zoneKey))
                    {
                        _suppressedManagedInstancesByZone.Remove(zoneKey);
                    }
                }
            }
        }

        /// <summary>
        /// Each set is locked separately, so another thread can briefly see the key in one set and
        /// not yet in the other.
        /// </summary>
        private void AddZoneToDetachedState(string zoneKey)
        {
            if (string.IsNullOrWhiteSpace(zoneKey))
            {
                return;
            }

            lock (_fullyUnlinkedZoneKeys)
            {
                _fullyUnlinkedZoneKeys.Add(zoneKey);
            }

            lock (_pendingRelinkZoneKeys)
            {
                _pendingRelinkZoneKeys.Add(zoneKey);
            }
        }

        /// <summary>
        /// Both link-state sets are always cleared for the keys. Passing removeSuppressed as false
        /// keeps the zones' suppressed instance entries.
        /// </summary>
        private void RemoveZoneKeysFromTrackedState(ISet<string> zoneKeys, bool removeSuppressed = true)
        {
            if (zoneKeys == null || zoneKeys.Count == 0)
            {
                return;
            }

            lock (_fullyUnlinkedZoneKeys)
            {
                foreach (string zoneKey in zoneKeys)
                {
                    _fullyUnlinkedZoneKeys.Remove(zoneKey);
                }
            }

            lock (_pendingRelinkZoneKeys)
            {
                foreach (string zoneKey in zoneKeys)
                {
                    _pendingRelinkZoneKeys.Remove(zoneKey);
                }
            }

            if (removeSuppressed)
            {
                ClearSuppressedManagedBlocksForZoneKeys(zoneKeys);
            }
        }

        /// <summary>
        /// Blank keys are dropped, and keys that differ only in case collapse into one entry.
        /// </summary>
        private static HashSet<string> BuildZoneKeySet(IEnumerable<FacadeZone> zones)
        {
            var zoneKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (zones == null)
            {
                return zoneKeys;
            }

            foreach (FacadeZone zone in zones)
            {
                string zoneKey = FacadeDesignerManagedPreviewHelpers.GetZoneKey(zone);
                if (!string.IsNullOrWhiteSpace(zoneKey))
                {
                    zoneKeys.Add(zoneKey);
                }
            }

            return zoneKeys;
        }

        /// <summary>
        /// Returns early for null input or when no zone yields a usable key, so no UI refresh
        /// happens in that case.
        /// </summary>
        public void ClearDetachedStateForZones(IEnumerable<FacadeZone> zones, bool refreshUi)
        {
            if (zones == null)
            {
                return;
            }

            HashSet<string> zoneKeys = BuildZoneKeySet(zones);
            if (zoneKeys.Count == 0)
            {
                return;
            }

            RemoveZoneKeysFromTrackedState(zoneKeys, removeSuppressed: true);

            if (refreshUi)
            {
                RefreshLinkStateUi();
            }
        }

        /// <summary>
        /// Refreshes the link-state UI even when the zone's key was not tracked.
        /// </summary>
        public void RemoveZoneLinkState(FacadeZone zone)
        {
            if (zone == null)
            {
                return;
            }

            string zoneKey = FacadeDesignerManagedPreviewHelpers.GetZoneKey(zone);
            RemoveZoneKeysFromTrackedState(new HashSet<string>(StringComparer.OrdinalIgnoreCase) { zoneKey }, removeSuppressed: true);
            RefreshLinkStateUi();
        }

        /// <summary>
        /// Clears state for every zone of the building in one pass and refreshes the UI once.
        /// </summary>
        public void RemoveBuildingLinkState(BuildingFacade building)
        {
            if (building?.FacadeZones == null)
            {
                return;
            }

            HashSet<string> zoneKeys = BuildZoneKeySet(building.FacadeZones);
            if (zoneKeys.Count == 0)
            {
                return;
            }

            RemoveZoneKeysFromTrackedState(zoneKeys, removeSuppressed: true);
            RefreshLinkStateUi();
        }

        /// <summary>
        /// Returns without changes for the document already initialised unless TearDown has run
        /// since. Otherwise it re-arms the designer: it reloads LayerUtils, which TearDown cleared,
        /// rebuilds a missing conduit and rehooks the idle handler.
        /// </summary>
        public void InitializeForDoc(RhinoDoc doc)
        {
            if (doc == null)
            {
                return;
            }

            if (_isDocInitialized && _documentSerial == doc.RuntimeSerialNumber && !_isTornDown)
            {
                return;
            }

            _isTornDown = false;
            _isDocInitialized = true;
            _documentSerial = doc.RuntimeSerialNumber;
            LayerUtils = GarriZoPlugin.Instance.LayerUtils;

            if (Conduit == null)
            {
                Conduit = new BrepPreviewConduit("Facade");
            }

            if (_onIdle == null)
            {
                _onIdle = SetDisplayColours;
            }

            DesignerLifecycleHelpers.RehookIdle(_onIdle);

            if (_onReplaceRhinoObject == null)
            {
                _onReplaceRhinoObject = OnReplaceRhinoObject;
            }

            // Removing the handler before adding it keeps exactly one subscription when this runs
            // more than once, because removing a handler that is not attached does nothing.
            RhinoDoc.ReplaceRhinoObject -= _onReplaceRhinoObject;
            RhinoDoc.ReplaceRhinoObject += _onReplaceRhinoObject;
        }

        /// <summary>
        /// Copies the view list first so changes to BuildingFacadeViews during the walk do not
        /// affect it. Each zone brep and each block mesh yields one record labelled
        /// "&lt;building&gt; &lt;zone&gt;", so building T1 and zone Z2 give "T1 Z2", with the
        /// accurate bounding box corners and face count.
        /// </summary>
        public List<GeometrySnapshot> Snapshot()
        {
            var snapshots = new List<GeometrySnapshot>();
            List<BuildingFacadeView> views = BuildingFacadeViews != null
                ? new List<BuildingFacadeView>(BuildingFacadeViews)
                : new List<BuildingFacadeView>();

            foreach (BuildingFacadeView buildingView in views)
            {
                BuildingFacade building = buildingView?.Model;
                List<FacadeZoneView> zoneViews = buildingView?.FacadeZoneViews;
                if (building == null || zoneViews == null)
                {
                    continue;
                }

                foreach (FacadeZoneView zoneView in zoneViews)
                {
                    FacadeZone zone = zoneView?.Model;
                    if (zone == null)
                    {
                        continue;
                    }

                    foreach (Tuple<Brep, string> brepEntry in zone.CurrentBreps)
                    {
                        BoundingBox bounds = brepEntry.Item1.GetBoundingBox(true);
                        snapshots.Add(new GeometrySnapshot(
                            building.Name + " " + zone.Name,
                            bounds.Min.X, bounds.Min.Y, bounds.Min.Z,
                            bounds.Max.X, bounds.Max.Y, bounds.Max.Z,
                            brepEntry.Item1?.Faces?.Count ?? 0));
                    }

                    foreach (var blockEntry in zone.BlockTransforms)
                    {
                        foreach (Mesh mesh in blockEntry.Item2)
                        {
                            BoundingBox bounds = mesh.GetBoundingBox(true);
                            snapshots.Add(new GeometrySnapshot(
                                building.Name + " " + zone.Name,
                                bounds.Min.X, bounds.Min.Y, bounds.Min.Z,
                                bounds.Max.X, bounds.Max.Y, bounds.Max.Z,
                                mesh?.Faces?.Count ?? 0));
                        }
                    }
                }
            }

            return snapshots;
        }

        /// <summary>
        /// Re-reads layer colours whenever the layer table changes, unless the designer is torn
        /// down.
        /// </summary>
        public void OnLayerTableEvent(object sender, EventArgs e)
        {
            if (_isTornDown)
            {
                return;
            }

            SetDisplayColours(null, null);
        }

        /// <summary>
        /// Runs only once until InitializeForDoc re-arms it. It unhooks events, tears down views
        /// and conduit, and empties every tracked collection under its own lock.
        /// </summary>
        public void TearDown()
        {
            if (_isTornDown)
            {
                return;
            }

            _isTornDown = true;
            _isDocInitialized = false;
            _documentSerial = 0u;

            DesignerLifecycleHelpers.UnhookIdle(_onIdle);
            RhinoDoc.LayerTableEvent -= OnLayerTableEvent;
            if (_onReplaceRhinoObject != null)
            {
                RhinoDoc.ReplaceRhinoObject -= _onReplaceRhinoObject;
            }

            DesignerLifecycleHelpers.TearDownViews<BuildingFacadeView>(BuildingFacadeViews, view => view?.TearDown());
            Conduit = DesignerLifecycleHelpers.TearDownConduit(Conduit);
            BlockTransforms?.Clear();
            BlockTransforms = null;
            LayerUtils = null;

            lock (_pendingRelinkZoneKeys)
            {
                _pendingRelinkZoneKeys.Clear();
            }

            lock (_fullyUnlinkedZoneKeys)
            {
                _fullyUnlinkedZoneKeys.Clear();
            }

            lock (_suppressedManagedInstancesByZone)
            {
                _suppressedManagedInstancesByZone.Clear();
            }

            lock (_managedZoneBoundsByKey)
            {
                _managedZoneBoundsByKey.Clear();
            }

            lock (_managedPreviewObjectIdsByZone)
            {
                _managedPreviewObjectIdsByZone.Clear();
            }

            lock (_pendingBreakLinkObjectIds)
            {
                _pendingBreakLinkObjectIds.Clear();
            }

            lock (_pendingBreakLinkOriginalTransforms)
            {
                _pendingBreakLinkOriginalTransforms.Clear();
            }

            lock (_pendingZonePreviewUpdateKeys)
            {
                _pendingZonePreviewUpdateKeys.Clear();
            }

            Interlocked.Increment(ref _breakLinkDebounceVersion);
            Interlocked.Increment(ref _zonePreviewUpdateDebounceVersion);
        }

        /// <summary>
        /// Hooked to Idle, so it retries on each idle pass while LayerUtils or any of the four
        /// material layers is missing. Once they all exist it unhooks itself, copies the layer
        /// colours into the conduit and redraws. Called from OnLayerTableEvent it does the same,
        /// and removing the already removed idle handler does nothing.
        /// </summary>
        public void SetDisplayColours(object sender, EventArgs e)
        {
            if (_isTornDown || Conduit == null || LayerUtils == null)
            {
                return;
            }

            if (LayerUtils.GlassLayer == null ||
                LayerUtils.ConcreteLayer == null ||
                LayerUtils.MetalLayer == null ||
                LayerUtils.UnassignedLayer == null)
            {
                return;
            }

            if (_onIdle != null)
            {
                RhinoApp.Idle -= _onIdle;
            }

            Conduit.GlassColour = LayerUtils.GlassLayer.Color;
            Conduit.ConcreteColour = LayerUtils.ConcreteLayer.Color;
            Conduit.MetalColour = LayerUtils.MetalLayer.Color;
            Conduit.UnassignedColour = LayerUtils.UnassignedLayer.Color;

            RhinoDoc doc = GarriZoPlugin.Instance?.CurrentDocument;
            if (doc == null)
            {
                return;
            }

            doc.Views.Redraw();
        }

        /// <summary>
        /// Ids follow list position, and a null view still uses up its index, so views [A, null, B]
        /// give A the id 0 and B the id 2.
        /// </summary>
        public void UpdateBuildingIds()
        {
            List<BuildingFacadeView> views = BuildingFacadeViews != null
                ? new List<BuildingFacadeView>(BuildingFacadeViews)
                : new List<BuildingFacadeView>();

            for (int i = 0; i < views.Count; i++)
            {
                BuildingFacade building = views[i]?.Model;
                if (building != null)
                {
                    building.Id = i;
                }
            }
        }

        /// <summary>
        /// Starts the run without awaiting it, so the caller returns before the operations finish.
        /// </summary>
        public void PerformOperations(bool updatePreview)
        {
            ForgetHelper.Forget(
                FacadeActionRunHelpers.RunPerformOperationsAsync("FacadeDesigner.PerformOperations", updatePreview, true, true, null),
                "FacadeDesigner.PerformOperations");
        }

        public void PerformOperationsForced(bool updatePreview)
        {
            ForgetHelper.Forget(
                FacadeActionRunHelpers.RunPerformOperationsAsync("FacadeDesigner.PerformOperationsForced", updatePreview, true, true, null),
                "FacadeDesigner.PerformOperationsForced");
        }

        /// <summary>
        /// Awaitable form that passes the caller's cancellation token to the core routine.
        /// </summary>
        public async Task PerformOperationsAsync(bool updatePreview, CancellationToken token)
        {
            await PerformOperationsCoreAsync(updatePreview, token).ConfigureAwait(false);
        }
    }
}
