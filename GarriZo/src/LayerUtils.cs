/*
 * Builds and tracks a Rhino document's layer tree for massing and facade geometry, and removes
 * facade block instances and definitions on request. An instance binds to one document through
 * InitializeForDoc, which creates a root layer, a Massing branch and a Facade branch whose Podium
 * and Tower scopes each hold the same set of element layers, then answers layer-index queries by
 * running on the UI thread and repairing that tree first. Static members keep per-document state
 * keyed by runtime serial number: queued purge keys and definition ids, protected broken
 * definitions, deferred idle-time work and per-scope purge statistics. Purge work is enqueued,
 * later drained by flush methods that run on the UI thread, and held back until Rhino is idle
 * while any solve purge scope is open.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;
using GarriZo.Facade;
using GarriZo.Facade.Operation_Interfaces;
using GarriZo.Facade.StateManagement;
using GarriZo.Facade.Telemetry;
using Rhino;
using Rhino.FileIO;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;

namespace GarriZo
{
    /// <summary>
    /// All methods relating to setting up and changing layers
    /// </summary>
    public class LayerUtils
    {
        /// <summary>
        /// Idle handlers currently attached to RhinoApp.Idle for deferred purges and orphan sweeps;
        /// null means detached. Each is set and cleared only under its matching lock, so at most
        /// one copy of each is subscribed.
        /// </summary>
        private static EventHandler? _deferredFacadePurgeIdleHandler;
        private static EventHandler? _deferredFacadeOrphanSweepIdleHandler;
        /// <summary>
        /// Document this instance builds layers in; set by InitializeForDoc and cleared by
        /// TearDown. Instance methods return early or return null while it is null.
        /// </summary>
        private RhinoDoc? _doc;
        private bool _isInitialized;
        /// <summary>
        /// Makes TearDown run once; InitializeForDoc resets it so a rebound instance can be torn
        /// down again.
        /// </summary>
        private bool _isTornDown;
        /// <summary>
        /// The exact delegate added to RhinoDoc.LayerTableEvent, kept so TearDown removes that same
        /// delegate.
        /// </summary>
        private EventHandler<LayerTableEventArgs>? _onLayerTableEvent;
        /// <summary>
        /// Attribute keys written by ApplyFacadeOwnershipTags. The preview and owner keys both hold
        /// the full zone key and are what ResolveInstanceOwnerZoneKey and HasFacadeOwnershipTags
        /// read; the building and zone-id keys hold the parts parsed from it.
        /// </summary>
        private const string FacadeOwnershipPreviewZoneKey = "GarriZo_FacadeZoneKey";
        private const string FacadeOwnershipOwnerZoneKey = "garrizo.facade.owner.zone_key";
        private const string FacadeOwnershipOwnerBuildingKey = "garrizo.facade.owner.building";
        private const string FacadeOwnershipOwnerZoneIdKey = "garrizo.facade.owner.zone_id";
        /// <summary>
        /// Definition names containing this token count as detached; CleanupUnusedFacadeDefinitions
        /// skips them unless includeDetachedDefinitions is true.
        /// </summary>
        private const string DetachedDefinitionMarkerToken = "_detached_";
        /// <summary>
        /// Name prefix that makes an unused definition a sweep candidate in
        /// ShouldConsiderForZoneScopedCleanup, even when zone keys are given.
        /// </summary>
        private const string FacadeDefinitionPrefix = "GarriZo_Facade_";
        private const string FacadePreviewZoneKey = "GarriZo_FacadeZoneKey";
        private const string FacadeOwnerZoneKey = "garrizo.facade.owner.zone_key";
        /// <summary>
        /// Instance attribute key and value that GetProtectedBrokenFacadeDefinitionIds checks,
        /// ignoring case, to treat a broken-link instance as detached.
        /// </summary>
        private const string FacadeDetachStateKey = "GarriZo_FacadeDetachState";
        private const string FacadeDetachStateDetached = "detached";
        /// <summary>
        /// Second detached test in GetProtectedBrokenFacadeDefinitionIds: the instance's definition
        /// name contains this token.
        /// </summary>
        private const string DetachedDefinitionNameTokenForProtection = "_detached_";
        /// <summary>
        /// Environment variable that lets queued keys without a zone token be purged;
        /// IsBroadQueuedPurgeEnabled accepts 1, true, yes or on, ignoring case.
        /// </summary>
        private const string AllowBroadQueuedFacadePurgeEnv = "GARRIZO_FACADE_ALLOW_BROAD_QUEUE_PURGE";
        /// <summary>
        /// Definition ids recorded by MarkBrokenFacadeDefinition, per document serial.
        /// GetProtectedBrokenFacadeDefinitionIds prunes ids whose definition is gone and drops the
        /// entry when its set empties.
        /// </summary>
        private static readonly Dictionary<uint, HashSet<Guid>> _brokenFacadeDefinitionIdsByDoc = new Dictionary<uint, HashSet<Guid>>();
        /// <summary>
        /// Queued contains keys per document. The set ignores case, so enqueuing "A_Zone1_" and
        /// "a_zone1_" leaves one key; TryDrainPendingFacadePurgeItems empties it.
        /// </summary>
        private static readonly Dictionary<uint, HashSet<string>> _pendingFacadePurgeKeysByDoc = new Dictionary<uint, HashSet<string>>();
        /// <summary>
        /// Queued definition ids per document, filled by EnqueueFacadePurgeForZone and drained
        /// together with the keys.
        /// </summary>
        private static readonly Dictionary<uint, HashSet<Guid>> _pendingFacadePurgeDefinitionIdsByDoc = new Dictionary<uint, HashSet<Guid>>();
        /// <summary>
        /// Guards the broken-definition, pending-key and pending-id dictionaries above; every read
        /// or write of them takes this lock.
        /// </summary>
        private static readonly object _facadeStateLock = new object();
        /// <summary>
        /// Guards _facadePurgeStatsByScope and the stats objects inside it.
        /// </summary>
        private static readonly object _purgeStatsLock = new object();
        /// <summary>
        /// Guards _asyncPurgeRunningByDoc.
        /// </summary>
        private static readonly object _asyncPurgeLock = new object();
        /// <summary>
        /// Guards _deferredFacadePurgeByDoc and the attaching and detaching of
        /// _deferredFacadePurgeIdleHandler.
        /// </summary>
        private static readonly object _deferredFacadePurgeLock = new object();
        /// <summary>
        /// Serials of documents whose flush runner is scheduled or running; a second async flush
        /// for the same document returns at once and relies on that runner's loop and final
        /// recheck.
        /// </summary>
        private static readonly HashSet<uint> _asyncPurgeRunningByDoc = new HashSet<uint>();
        /// <summary>
        /// One merged deferred flush request per document serial, consumed by
        /// OnDeferredFacadePurgeIdle.
        /// </summary>
        private static readonly Dictionary<uint, DeferredFacadePurgeRequest> _deferredFacadePurgeByDoc = new Dictionary<uint, DeferredFacadePurgeRequest>();
        /// <summary>
        /// Guards _deferredFacadeOrphanSweepByDoc and the attaching and detaching of the
        /// orphan-sweep idle handler.
        /// </summary>
        private static readonly object _deferredFacadeOrphanSweepLock = new object();
        /// <summary>
        /// Documents awaiting a global orphan sweep; keyed by serial so repeated requests before
        /// the next idle collapse into one sweep.
        /// </summary>
        private static readonly Dictionary<uint, RhinoDoc> _deferredFacadeOrphanSweepByDoc = new Dictionary<uint, RhinoDoc>();
        /// <summary>
        /// Scope id for the current execution context; zero means no scope, and
        /// RecordFacadePurgeCall and RecordFacadePurgeTiming ignore calls made then.
        /// </summary>
        private static readonly AsyncLocal<int> _activeFacadePurgeScopeId = new AsyncLocal<int>();
        /// <summary>
        /// Live statistics per open scope id; entries are created by BeginFacadeSolvePurgeScope and
        /// removed by EndFacadeSolvePurgeScope.
        /// </summary>
        private static readonly Dictionary<int, FacadePurgeScopeStats> _facadePurgeStatsByScope = new Dictionary<int, FacadePurgeScopeStats>();
        /// <summary>
        /// Raised with Interlocked.Increment before use, so the first scope id is 1.
        /// </summary>
        private static int _nextFacadePurgeScopeId = 0;
        /// <summary>
        /// Count of open scopes across all threads. Any positive value makes
        /// HasActiveFacadeSolvePurgeScope true, which defers every document's flushes and orphan
        /// sweeps, not only those of the scope's caller.
        /// </summary>
        private static int _activeFacadePurgeScopeCount = 0;

        /// <summary>
        /// Totals for one purge scope, added to by RecordFacadePurgeCall and
        /// RecordFacadePurgeTiming and written out by EndFacadeSolvePurgeScope.
        /// </summary>
        private sealed class FacadePurgeScopeStats
        {
            public int CallCount;
            public int InstancesDeleted;
            public int DefinitionsDeleted;
            public int MatchedDefinitionCount;
            public int ProtectedSkipCount;
            public int ErrorCount;
            public long PurgeElapsedMs;
            /// <summary>
            /// Per contains-key call counts and elapsed milliseconds, keyed ignoring case; the
            /// end-of-scope log shows the top five of each.
            /// </summary>
            public Dictionary<string, int> CallsByContains = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            public Dictionary<string, long> PurgeMsByContains = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A flush held until idle. TryDeferFacadePurgeUntilIdle merges later calls into it, so one
        /// request may stand for several callers.
        /// </summary>
        private sealed class DeferredFacadePurgeRequest
        {
            public RhinoDoc? Document;
            public bool UsePrompt;
            public string? PromptPrefix;
            /// <summary>
            /// Starts true and, once true, stays true across merges.
            /// </summary>
            public bool RespectProtectedBrokenDefinitions = true;
        }

        /// <summary>
        /// Tags that force the Mullions layer whatever the operation, checked first in
        /// GetFacadeElementLayerName after trimming; matching ignores case.
        /// </summary>
        private static readonly HashSet<string> _mullionTags = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "frame",
            "mullion",
            "mullions"
        };

        /// <summary>
        /// Exact operation-name lookup, compared ordinally, so case must match; a name differing
        /// only in case falls through to the keyword fallback.
        /// </summary>
        private static readonly Dictionary<string, string> _exactFacadeLayerByOperationName = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "DivideWidthBlockOperation", "Window Glass" },
            { "SimpleMullionsBlockOperation", "Mullions" },
            { "GenerateWindowFramesFromGridPlanOperation", "Mullions" },
            { "SimpleFinOperation", "Fins" },
            { "GenerateSolidExtrusionFromGridPlanOperation", "Spandrel Panels" },
            { "SimpleRailingBlockOperation", "Balcony Glass" },
            { "PicketRailingOperation", "Railings" },
            { "PicketRailingTopRailOperation", "Railings" },
            { "CreateFloorPlateBlockOperation", "Floor Plates" },
            { "CreateRoofBlockOperation", "Roofs" },
            { "PlateOffsetBlockBalcony", "Balconies" },
            { "MultiBalconyOperation", "Balconies" },
            { "OffsetSimplePanelOperation", "Offset Panels" },
            { "OffsetVerticalColumns", "Offset Vertical Elements" },
            { "OffsetHorizontalElements", "Offset Horizontal Elements" }
        };

        /// <summary>
        /// Operations whose layer depends on the tag: "metal" in any case gives Spandrel Panels,
        /// any other tag gives Window Glass.
        /// </summary>
        private static readonly HashSet<string> _divideWidthSplitByTagOperationNames = new HashSet<string>(StringComparer.Ordinal)
        {
            "DivideWidthAlternatingOperation",
            "DivideWidthDynamicOperation"
        };

        /// <summary>
        /// Substring fallback scanned in array order, first hit wins, ignoring case. The longer
        /// Offset keywords come before plain "Offset", so "OffsetVerticalColumnsV2" maps to Offset
        /// Vertical Elements rather than Offset Panels; a name such as "RefinedRoofOp" hits "Fin"
        /// before "Roof".
        /// </summary>
        private static readonly KeyValuePair<string, string>[] _fallbackFacadeLayerByOperationKeyword = new[]
        {
            new KeyValuePair<string, string>("Mullion", "Mullions"),
            new KeyValuePair<string, string>("Fin", "Fins"),
            new KeyValuePair<string, string>("Balcony", "Balconies"),
            new KeyValuePair<string, string>("Railing", "Railings"),
            new KeyValuePair<string, string>("Roof", "Roofs"),
            new KeyValuePair<string, string>("FloorPlate", "Floor Plates"),
            new KeyValuePair<string, string>("OffsetVertical", "Offset Vertical Elements"),
            new KeyValuePair<string, string>("OffsetHorizontal", "Offset Horizontal Elements"),
            new KeyValuePair<string, string>("Offset", "Offset Panels"),
            new KeyValuePair<string, string>("DivideWidth", "Window Glass")
        };

        /// <summary>
        /// Reads a tag from the user-string store first and falls back to the UserDictionary entry,
        /// converted with ToString. Returns null for null attributes, a blank key, or a key found
        /// in neither store; a blank user string also falls through to the dictionary.
        /// </summary>
        public static string GetAttributeTag(ObjectAttributes? attributes, string key)
        {
            if (attributes == null || string.IsNullOrWhiteSpace(key))
            {
                return null;
            }

            var value = attributes.GetUserString(key);
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value;
            }

            if (attributes.UserDictionary != null && attributes.UserDictionary.ContainsKey(key))
            {
                return attributes.UserDictionary[key]?.ToString();
            }

            return null;
        }

        /// <summary>
        /// Writes the same value to both the user-string store and the UserDictionary so either
        /// lookup path in GetAttributeTag finds it. Null attributes or a blank key do nothing.
        /// </summary>
        public static void SetAttributeTag(ObjectAttributes? attributes, string key, string value)
        {
            if (attributes == null || string.IsNullOrWhiteSpace(key))
            {
                return;
            }

            attributes.SetUserString(key, value);
            attributes.UserDictionary.Set(key, value);
        }

        /// <summary>
        /// Tags an object as owned by a zone: the full key goes under both the preview and owner
        /// keys, and when TryParseFacadeZoneKey succeeds the building name and zone id go under
        /// their own keys. For "North_Zone12" that adds building "North" and zone id "12"; for an
        /// unparseable key only the first two tags are written.
        /// </summary>
        public static void ApplyFacadeOwnershipTags(ObjectAttributes? attributes, string zoneKey)
        {
            if (attributes == null || string.IsNullOrWhiteSpace(zoneKey))
            {
                return;
            }

            SetAttributeTag(attributes, FacadeOwnershipPreviewZoneKey, zoneKey);
            SetAttributeTag(attributes, FacadeOwnershipOwnerZoneKey, zoneKey);
            if (TryParseFacadeZoneKey(zoneKey, out var buildingName, out var zoneId))
            {
                SetAttributeTag(attributes, FacadeOwnershipOwnerBuildingKey, buildingName);
                SetAttributeTag(attributes, FacadeOwnershipOwnerZoneIdKey, zoneId.ToString(CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// True only when both the preview and the owner tag equal the expected key, ignoring case;
        /// an object carrying just one of them, or naming a different zone, returns false.
        /// </summary>
        public static bool HasFacadeOwnershipTags(ObjectAttributes? attributes, string expectedZoneKey)
        {
            if (attributes == null || string.IsNullOrWhiteSpace(expectedZoneKey))
            {
                return false;
            }

            var managedTag = GetAttributeTag(attributes, FacadeOwnershipPreviewZoneKey);
            var ownerTag = GetAttributeTag(attributes, FacadeOwnershipOwnerZoneKey);

            return string.Equals(managedTag, expectedZoneKey, StringComparison.OrdinalIgnoreCase) &&
                   string.Equals(ownerTag, expectedZoneKey, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Splits a zone key at the last "_Zone" marker into a building name and integer id, so "
        /// North_Zone3 " gives "North" and 3. Returns false when the marker is missing or at index
        /// 0, nothing follows it, the suffix is not an integer, or the building part is blank; the
        /// out values are then not meaningful.
        /// </summary>
        private static bool TryParseFacadeZoneKey(string zoneKey, out string buildingName, out int zoneId)
        {
            buildingName = null;
            zoneId = -1;
            if (string.IsNullOrWhiteSpace(zoneKey))
            {
                return false;
            }

            var normalized = zoneKey.Trim();
            var marker = "_Zone";
            // LastIndexOf keeps earlier markers in the building part: "A_Zone1_Zone2" gives
            // building "A_Zone1" and id 2. The marker search ignores case.
            var markerIndex = normalized.LastIndexOf(marker, StringComparison.OrdinalIgnoreCase);
            if (markerIndex <= 0)
            {
                return false;
            }

            var idStart = markerIndex + marker.Length;
            if (idStart >= normalized.Length)
            {
                return false;
            }

            // NumberStyles.Integer allows a sign and surrounding whitespace, so "B_Zone-1" parses
            // to -1, while "B_Zone3x" fails.
            if (!int.TryParse(normalized.Substring(idStart), NumberStyles.Integer, CultureInfo.InvariantCulture, out zoneId))
            {
                return false;
            }

            // The building part is trimmed, so "B _Zone3" yields building "B".
            buildingName = normalized.Substring(0, markerIndex).Trim();
            return !string.IsNullOrWhiteSpace(buildingName);
        }

        //LAYER VARIABLES
        public Layer? GarriZoLayer { get; protected set; }

        public Layer? MassingLayer { get; protected set; }

        public Layer? MassingPodiumLayer { get; protected set; }

        public Layer? MassingTowerLayer { get; protected set; }

        /// <summary>
        /// Parent of the Podium and Tower scope layers; reparented under the root layer by
        /// CreateFacadeLayers.
        /// </summary>
        public Layer? FacadeLayer { get; protected set; }
        public Layer? FacadePodiumLayer { get; protected set; }
        public Layer? FacadeTowerLayer { get; protected set; }
        /// <summary>
        /// Looked up by name in CreateFacadeLayers but never created here, so they stay null when
        /// the document has no such layers.
        /// </summary>
        public Layer? FacadeManagedLayer { get; protected set; }
        public Layer? FacadeDetachedLayer { get; protected set; }
        /// <summary>
        /// Aliases set at the end of CreateFacadeLayers to the Tower copies of Window Glass,
        /// Balconies and Mullions; SetFacadeColours reads their colours.
        /// </summary>
        public Layer? GlassLayer { get; protected set; }
        public Layer? ConcreteLayer { get; protected set; }

        public Layer? MetalLayer { get; protected set; }
        /// <summary>
        /// These element properties point at the Tower-scope copies; Podium copies are reachable
        /// only through the scoped lookups.
        /// </summary>
        public Layer? WindowGlassLayer { get; protected set; }
        public Layer? BalconyGlassLayer { get; protected set; }
        public Layer? SpandrelPanelLayer { get; protected set; }
        public Layer? MullionLayer { get; protected set; }
        public Layer? FinLayer { get; protected set; }
        public Layer? BalconyLayer { get; protected set; }
        public Layer? FloorPlateLayer { get; protected set; }
        public Layer? RoofLayer { get; protected set; }
        public Layer? RailingLayer { get; protected set; }
        public Layer? OffsetPanelLayer { get; protected set; }
        public Layer? OffsetVerticalLayer { get; protected set; }
        public Layer? OffsetHorizontalLayer { get; protected set; }
        public Layer? UnassignedLayer { get; protected set; }



        //COLOUR STORAGE VARIABLES


        public System.Drawing.Color SiteColour { get; protected set; } = System.Drawing.Color.Orange;
        public System.Drawing.Color PodiumOffsetColour { get; protected set; } = System.Drawing.Color.Blue;
        public System.Drawing.Color TowerRegionColour { get; protected set; } = System.Drawing.Color.Purple;

        public System.Drawing.Color TowerColour { get; protected set; } = System.Drawing.Color.Lavender;

        public System.Drawing.Color PodiumColour { get; protected set; } = System.Drawing.Color.DarkSlateBlue;

        public System.Drawing.Color OffsetColour { get; protected set; } = System.Drawing.Color.Yellow;
        public System.Drawing.Color ParkColour { get; protected set; } = System.Drawing.Color.DarkGreen;
        /// <summary>
        /// Used as the colour for newly created Massing Podiums and Massing Towers layers;
        /// SetMassingColours then replaces them with whatever colour those layers carry.
        /// </summary>
        public System.Drawing.Color MassingPodiumColour { get; protected set; } = System.Drawing.Color.LightGray;
        public System.Drawing.Color MassingTowerColour { get; protected set; } = System.Drawing.Color.LightGray;
        /// <summary>
        /// Colours used when CreateFacadeLayers creates new element layers; SetFacadeColours
        /// refreshes them from the aliased layers, so a colour the user gives a Tower layer is used
        /// for layers created later.
        /// </summary>
        public System.Drawing.Color GlassColour { get; private set; } = System.Drawing.Color.LightBlue;

        public System.Drawing.Color ConcreteColour { get; private set; } = System.Drawing.Color.DarkGray;

        public System.Drawing.Color MetalColour { get; private set; } = System.Drawing.Color.SlateGray;

        public System.Drawing.Color UnassignedColour { get; private set; } = System.Drawing.Color.LightGray;
        /// <summary>
        /// Per-scope caches from element layer name to Layer, ignoring case. CreateFacadeLayers
        /// clears and refills them, FindFacadeScopedElementLayer revalidates entries before use,
        /// and an entry may hold null when creation failed.
        /// </summary>
        private readonly Dictionary<string, Layer> _facadePodiumElementLayers = new Dictionary<string, Layer>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Layer> _facadeTowerElementLayers = new Dictionary<string, Layer>(StringComparer.OrdinalIgnoreCase);


        //Deletes all objects on the layer with a specific name
        public void ClearLayer(string name)
        {
            // Deletes objects on exactly the named layer, not on its children. Does nothing when
            // no document is bound or no layer has that name.
            var targetDoc = _doc;
            if (targetDoc == null) return;

            Layer layer = targetDoc.Layers.FindName(name);

            if (layer == null)
            {
                return;
            }
            List<Layer> layerList = new List<Layer> { layer };

            List<RhinoObject> objectsToDelete = GetAllObjectsOnLayers(targetDoc, layerList);

            // Delete each object
            for (int i = 0; i < objectsToDelete.Count; i++)
            {
                // quiet suppresses messages and ignoreModes lets locked and hidden objects be
                // deleted too.
                targetDoc.Objects.Delete(objectsToDelete[i], quiet: true, ignoreModes: true);
            }
        }
        /// <summary>
        /// Same as the document overload, using RhinoDoc.ActiveDoc.
        /// </summary>
        public static void ClearChildLayersAndObjects(string name)
        {
            ClearChildLayersAndObjects(RhinoDoc.ActiveDoc, name);
        }

        /// <summary>
        /// Deletes every object on the named layer and all its descendants; the layers themselves
        /// remain. If no layer has that name nothing is deleted, since the descendant list is empty
        /// too.
        /// </summary>
        public static void ClearChildLayersAndObjects(RhinoDoc? doc, string name)
        {
            if (doc == null)
            {
                return;
            }

            Layer parent = doc.Layers.FindName(name);
            // Descendants come first and the parent is appended last, so the parent's objects are
            // collected after its children's.
            var children = GetAllDescendantLayers(doc, name);
            if (parent != null)
            {
                children.Add(parent);
            }

            // Collect all objects on both parent and child layers
            List<RhinoObject> objectsToDelete = GetAllObjectsOnLayers(doc, children);

            // Delete each object
            for (int i = 0; i < objectsToDelete.Count; i++)
            {
                doc.Objects.Delete(objectsToDelete[i], quiet: true, ignoreModes: true);
            }
        }

        // Helper method to collect objects from a collection of layers
        public static List<RhinoObject> GetAllObjectsOnLayers(List<Layer> layers)
        {
            // Uses RhinoDoc.ActiveDoc; a null document yields an empty list.
            return GetAllObjectsOnLayers(RhinoDoc.ActiveDoc, layers);
        }

        /// <summary>
        /// Concatenates FindByLayer results in the order of the given layers; a null result for a
        /// layer adds nothing.
        /// </summary>
        public static List<RhinoObject> GetAllObjectsOnLayers(RhinoDoc? doc, List<Layer> layers)
        {
            var objects = new List<RhinoObject>();

            if (doc == null)
            {
                return objects;
            }

            for (int i = 0; i < layers.Count; i++)
            {
                RhinoObject[] layerObjects = doc.Objects.FindByLayer(layers[i]);
                if (layerObjects != null)
                {
                    objects.AddRange(layerObjects);
                }
            }
            return objects;
        }

        // Helper method to get ONLY the descendant layers
        public static List<Layer> GetAllDescendantLayers(string layerName)
        {
            // Uses RhinoDoc.ActiveDoc.
            return GetAllDescendantLayers(RhinoDoc.ActiveDoc, layerName);
        }

        // Helper method to get ONLY the descendant layers
        public static List<Layer> GetAllDescendantLayers(RhinoDoc? doc, string layerName)
        {
            // Returns only the layers below the named one, depth-first with each layer before its
            // own children; the named layer is excluded and a missing name gives an empty list.
            var collectedLayers = new List<Layer>();
            if (doc == null)
            {
                return collectedLayers;
            }

            Layer parentLayer = doc.Layers.FindName(layerName);

            if (parentLayer == null)
            {
                return collectedLayers;
            }

            GetChildLayersRecursive(parentLayer, collectedLayers);

            return collectedLayers;
        }

        private static void GetChildLayersRecursive(Layer parent, List<Layer> collectedLayers)
        {
            // A null child array ends this branch of the recursion.
            Layer[] children = parent.GetChildren();

            if (children == null)
            {
                return;
            }

            for (int i = 0; i < children.Length; i++)
            {
                Layer child = children[i];

                collectedLayers.Add(child);
                GetChildLayersRecursive(child, collectedLayers);
            }
        }

        /// <summary>
        /// Resolves the layer for one operation's output on the UI thread: repairs the hierarchy,
        /// picks Podium or Tower from the operation's parent zone, maps name and tag to an element
        /// layer name, then falls back to that scope's Unassigned and finally the Tower Unassigned.
        /// A SimpleFinOperation in a podium zone gets the Podium/Fins index; -1 when nothing
        /// resolves.
        /// </summary>
        public int GetFacadeLayerIndex(FacadeOperation operation, string tag)
        {
            return InvokeOnUiThreadSync(() =>
            {
                EnsureScopedFacadeHierarchyCore();
                var scopeName = GetFacadeScopeName(operation);
                var layerName = GetFacadeElementLayerName(operation?.Name, tag);
                var layer = FindFacadeScopedElementLayer(scopeName, layerName)
                            ?? FindFacadeScopedElementLayer(scopeName, "Unassigned")
                            ?? UnassignedLayer;
                return layer?.Index ?? -1;
            });
        }

        /// <summary>
        /// Same lookup and fallbacks as GetFacadeLayerIndex, with the scope and element layer names
        /// supplied by the caller.
        /// </summary>
        public int GetFacadeLayerIndexByScopeName(string scopeName, string layerName)
        {
            return InvokeOnUiThreadSync(() =>
            {
                EnsureScopedFacadeHierarchyCore();
                var layer = FindFacadeScopedElementLayer(scopeName, layerName)
                            ?? FindFacadeScopedElementLayer(scopeName, "Unassigned")
                            ?? UnassignedLayer;
                return layer?.Index ?? -1;
            });
        }

        /// <summary>
        /// Index of the zone's Podium or Tower scope layer, falling back to the Tower layer and
        /// then Facade; -1 when none is bound.
        /// </summary>
        public int GetFacadeScopeLayerIndex(FacadeZone zone)
        {
            return InvokeOnUiThreadSync(() =>
            {
                EnsureScopedFacadeHierarchyCore();
                var scopeLayer = FindFacadeScopeLayer(GetFacadeScopeName(zone)) ?? FacadeTowerLayer ?? FacadeLayer;
                return scopeLayer?.Index ?? -1;
            });
        }

        /// <summary>
        /// Only Podium maps to "Podium"; every other kind maps to "Tower".
        /// </summary>
        public static string GetFacadeScopeName(FacadeManagedExportSourceKind sourceKind)
        {
            return sourceKind == FacadeManagedExportSourceKind.Podium ? "Podium" : "Tower";
        }

        public string GetFacadeScopeName(FacadeZone zone)
        {
            // A null zone or link uses the enum's default value, so the scope is Podium only if
            // that default value is Podium.
            return GetFacadeScopeName(zone?.ManagedExportLink?.SourceKind ?? default(FacadeManagedExportSourceKind));
        }

        /// <summary>
        /// Picks the element layer name in a fixed order: mullion tags, exact operation name,
        /// tag-split operations, keyword fallback, then "Unassigned". So tag "frame" on
        /// DivideWidthBlockOperation gives Mullions, DivideWidthDynamicOperation with tag "Metal"
        /// gives Spandrel Panels, "MyRoofOp" gives Roofs, and a null name with a plain tag gives
        /// Unassigned.
        /// </summary>
        public string GetFacadeElementLayerName(string operationName, string tag)
        {
            var normalizedTag = string.IsNullOrWhiteSpace(tag) ? string.Empty : tag.Trim();
            if (_mullionTags.Contains(normalizedTag))
            {
                return "Mullions";
            }

            // Null operation names are looked up as empty strings, which match no entry.
            if (_exactFacadeLayerByOperationName.TryGetValue(operationName ?? string.Empty, out var exactLayerName))
            {
                return exactLayerName;
            }

            if (_divideWidthSplitByTagOperationNames.Contains(operationName ?? string.Empty))
            {
                return string.Equals(normalizedTag, "metal", StringComparison.OrdinalIgnoreCase) ? "Spandrel Panels" : "Window Glass";
            }

            if (!string.IsNullOrWhiteSpace(operationName))
            {
                for (int i = 0; i < _fallbackFacadeLayerByOperationKeyword.Length; i++)
                {
                    var item = _fallbackFacadeLayerByOperationKeyword[i];
                    // Case-insensitive substring test against the keyword.
                    if (operationName.IndexOf(item.Key, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return item.Value;
                    }
                }
            }

            return "Unassigned";
        }

        private string GetFacadeScopeName(FacadeOperation operation)
        {
            // Scope comes from the parent operation's zone; a null operation or parent gives a
            // null zone.
            return GetFacadeScopeName(operation?.ParentOperation?.ParentZone);
        }

        private Layer? FindFacadeScopeLayer(string scopeName)
        {
            // Any scope name other than "Podium", ignoring case, selects the Tower layer.
            return string.Equals(scopeName, "Podium", StringComparison.OrdinalIgnoreCase) ? FacadePodiumLayer : FacadeTowerLayer;
        }

        /// <summary>
        /// Returns the element layer under the given scope, or null. The cache is tried first and
        /// accepted only if the rebound layer still sits under the current scope layer; otherwise
        /// every document layer is scanned and a hit refreshes the cache. A blank name or a miss
        /// returns null so callers can fall back to Unassigned.
        /// </summary>
        private Layer? FindFacadeScopedElementLayer(string scopeName, string layerName)
        {
            if (string.IsNullOrWhiteSpace(layerName))
            {
                return null;
            }

            var cache = string.Equals(scopeName, "Podium", StringComparison.OrdinalIgnoreCase)
                ? _facadePodiumElementLayers
                : _facadeTowerElementLayers;

            if (cache.TryGetValue(layerName, out var cachedLayer) && cachedLayer != null)
            {
                // Rebinding may fall back to any layer with that name, so one under a different
                // parent is not taken.
                var rebound = RebindLayerReference(cachedLayer, layerName);
                if (rebound != null && rebound.ParentLayerId == FindFacadeScopeLayer(scopeName)?.Id)
                {
                    // The live table entry replaces the cached object so later lookups use current
                    // state.
                    cache[layerName] = rebound;
                    return rebound;
                }
            }

            var scopeLayer = FindFacadeScopeLayer(scopeName);
            // FindChildLayer returns null when scopeLayer is null, so an unbound scope always
            // misses.
            var resolved = FindChildLayer(scopeLayer, layerName);
            if (resolved != null)
            {
                cache[layerName] = resolved;
            }

            return resolved;
        }

        /// <summary>
        /// Ensures the named layer exists under both scope layers and stores each result in its
        /// scope cache; a null result, from a missing parent or a failed add, is stored too.
        /// </summary>
        private void EnsureScopedFacadeElementLayer(string layerName, Color color)
        {
            _facadePodiumElementLayers[layerName] = EnsureChildLayer(layerName, color, FacadePodiumLayer)!;
            _facadeTowerElementLayers[layerName] = EnsureChildLayer(layerName, color, FacadeTowerLayer)!;
        }

        /// <summary>
        /// Finds a non-deleted child with this name under the parent, or adds one with the given
        /// colour and parent; an existing layer keeps its colour. Returns null for a blank name,
        /// null parent, unbound document or failed add, and collapses the layer it returns.
        /// </summary>
        private Layer? EnsureChildLayer(string layerName, Color color, Layer? parentLayer)
        {
            if (string.IsNullOrWhiteSpace(layerName) || parentLayer == null)
            {
                return null;
            }

            var doc = _doc;
            if (doc == null)
            {
                return null;
            }

            var layer = FindChildLayer(parentLayer, layerName);
            if (layer == null)
            {
                var newLayer = new Layer
                {
                    Name = layerName,
                    Color = color,
                    ParentLayerId = parentLayer.Id
                };
                // Layers.Add returns a negative index on failure, leaving layer null.
                var idx = doc.Layers.Add(newLayer);
                if (idx >= 0)
                {
                    layer = doc.Layers[idx];
                }
            }

            if (layer != null)
            {
                layer.ParentLayerId = parentLayer.Id;
                layer.IsExpanded = false;
            }

            return layer;
        }

        private void EnsureScopedFacadeHierarchy()
        {
            // Runs the repair on the UI thread and waits; the 0 only satisfies
            // InvokeOnUiThreadSync's result type.
            InvokeOnUiThreadSync(() =>
            {
                EnsureScopedFacadeHierarchyCore();
                return 0;
            });
        }

        /// <summary>
        /// Must run on the UI thread; the public lookups call it inside InvokeOnUiThreadSync. It
        /// rebinds to the active document when that differs from _doc, which tears down and
        /// rebuilds through InitializeForDoc, then refreshes the three facade anchors and rebuilds
        /// all facade layers if any anchor is missing or either scope's cached Unassigned no longer
        /// sits under its scope.
        /// </summary>
        private void EnsureScopedFacadeHierarchyCore()
        {
            var activeDoc = RhinoDoc.ActiveDoc ?? _doc;
            if (activeDoc == null)
            {
                return;
            }

            if (!ReferenceEquals(_doc, activeDoc))
            {
                InitializeForDoc(activeDoc);
            }

            // Rebinding goes by id and then by name anywhere in the tree, so a lost Podium can
            // resolve to another layer named Podium; the Unassigned check below then finds the
            // scope cache out of line and triggers a rebuild.
            FacadeLayer = RebindLayerReference(FacadeLayer, "Facade");
            FacadePodiumLayer = RebindLayerReference(FacadePodiumLayer, "Podium");
            FacadeTowerLayer = RebindLayerReference(FacadeTowerLayer, "Tower");
            if (FacadeLayer == null || FacadePodiumLayer == null || FacadeTowerLayer == null)
            {
                CreateFacadeLayers();
                return;
            }

            // The Unassigned entry serves as the health probe for each scope cache: it must exist
            // and rebind to a layer whose parent is the current scope layer.
            var podiumUnassignedUsable = _facadePodiumElementLayers.TryGetValue("Unassigned", out var podiumLayer)
                                         && RebindLayerReference(podiumLayer, "Unassigned")?.ParentLayerId == FacadePodiumLayer.Id;
            var towerUnassignedUsable = _facadeTowerElementLayers.TryGetValue("Unassigned", out var towerLayer)
                                        && RebindLayerReference(towerLayer, "Unassigned")?.ParentLayerId == FacadeTowerLayer.Id;

            if (!podiumUnassignedUsable || !towerUnassignedUsable)
            {
                CreateFacadeLayers();
            }
        }

        /// <summary>
        /// Linear scan of every document layer for a non-deleted layer with this name, ignoring
        /// case, whose parent id is the parent's id; returns the first hit or null. Cost grows with
        /// the layer count on each call.
        /// </summary>
        private Layer? FindChildLayer(Layer parentLayer, string childLayerName)
        {
            var doc = _doc;
            if (doc == null || parentLayer == null || string.IsNullOrWhiteSpace(childLayerName))
            {
                return null;
            }

            for (int i = 0; i < doc.Layers.Count; i++)
            {
                var layer = doc.Layers[i];
                if (!IsLayerUsable(layer) || !string.Equals(layer.Name, childLayerName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (layer.ParentLayerId != parentLayer.Id)
                {
                    continue;
                }

                return layer;
            }

            return null;
        }

        /// <summary>
        /// Maps a possibly stale Layer to the live table entry: first by id, then the first
        /// non-deleted layer with the fallback name anywhere in the tree. Exceptions from either
        /// step are swallowed; null when there is no document, no match, or a blank fallback with a
        /// dead id.
        /// </summary>
        private Layer? RebindLayerReference(Layer? layer, string fallbackName)
        {
            // Prefers _doc over the active document, the reverse of
            // EnsureScopedFacadeHierarchyCore; that method rebinds _doc to the active document
            // first, so both agree when called through it.
            var doc = _doc ?? RhinoDoc.ActiveDoc;
            if (doc == null)
            {
                return null;
            }

            if (layer != null)
            {
                try
                {
                    var rebound = doc.Layers.FindId(layer.Id);
                    if (IsLayerUsable(rebound))
                    {
                        return rebound;
                    }
                }
                catch
                {
                }
            }

            if (string.IsNullOrWhiteSpace(fallbackName))
            {
                return null;
            }

            try
            {
                for (int i = 0; i < doc.Layers.Count; i++)
                {
                    var candidate = doc.Layers[i];
                    if (IsLayerUsable(candidate) && string.Equals(candidate.Name, fallbackName, StringComparison.OrdinalIgnoreCase))
                    {
                        return candidate;
                    }
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Usable means non-null and not deleted; an exception while reading IsDeleted counts as
        /// unusable.
        /// </summary>
        private static bool IsLayerUsable(Layer layer)
        {
            if (layer == null)
            {
                return false;
            }

            try
            {
                return !layer.IsDeleted;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Runs func on the UI thread through RhinoApp.InvokeOnUiThread and blocks the caller on a
        /// ManualResetEventSlim until it completes, then returns its result or rethrows its
        /// exception on the calling thread. A null func returns default(T) without dispatching.
        /// </summary>
        private static T InvokeOnUiThreadSync<T>(Func<T> func)
        {
            if (func == null)
            {
                return default(T);
            }

            var result = default(T);
            Exception error = null;

            using (var wait = new ManualResetEventSlim(false))
            {
                RhinoApp.InvokeOnUiThread(new Action(() =>
                {
                    try
                    {
                        result = func();
                    }
                    catch (Exception ex)
                    {
                        error = ex;
                    }
                    finally
                    {
                        // Set in finally so the waiting thread is released even when func throws.
                        wait.Set();
                    }
                }));

                wait.Wait();
            }

            if (error != null)
            {
                // The captured exception is rethrown here, on the caller's thread.
                throw error;
            }

            return result;
        }

        /// <summary>
        /// While any purge scope is open, records or merges a flush request for this document,
        /// makes sure the idle handler is attached, and returns true so the caller stops; returns
        /// false, letting the caller flush now, when the document is null or no scope is open.
        /// </summary>
        private static bool TryDeferFacadePurgeUntilIdle(RhinoDoc? doc, bool usePrompt, string promptPrefix, bool respectProtectedBrokenDefinitions)
        {
            if (doc == null)
            {
                return false;
            }

            if (!HasActiveFacadeSolvePurgeScope)
            {
                return false;
            }

            lock (_deferredFacadePurgeLock)
            {
                if (!_deferredFacadePurgeByDoc.TryGetValue(doc.RuntimeSerialNumber, out var request))
                {
                    request = new DeferredFacadePurgeRequest
                    {
                        Document = doc,
                        UsePrompt = usePrompt,
                        PromptPrefix = promptPrefix,
                        RespectProtectedBrokenDefinitions = respectProtectedBrokenDefinitions
                    };
                    _deferredFacadePurgeByDoc[doc.RuntimeSerialNumber] = request;
                }
                else
                {
                    request.Document = doc;
                    // Merge rules: prompting sticks once any caller asks for it, the newest
                    // non-blank prefix wins, and protection stays on once requested. A silent call
                    // followed by a prompted call with prefix "Rebuild" yields one prompted flush
                    // using "Rebuild".
                    request.UsePrompt = request.UsePrompt || usePrompt;
                    if (!string.IsNullOrWhiteSpace(promptPrefix))
                    {
                        request.PromptPrefix = promptPrefix;
                    }
                    request.RespectProtectedBrokenDefinitions = request.RespectProtectedBrokenDefinitions || respectProtectedBrokenDefinitions;
                }

                EnsureDeferredFacadePurgeIdleHandlerLocked();
            }

            return true;
        }

        /// <summary>
        /// Caller must hold _deferredFacadePurgeLock. Attaches the handler only when none is
        /// attached, so repeated deferrals subscribe once.
        /// </summary>
        private static void EnsureDeferredFacadePurgeIdleHandlerLocked()
        {
            if (_deferredFacadePurgeIdleHandler != null)
            {
                return;
            }

            _deferredFacadePurgeIdleHandler = OnDeferredFacadePurgeIdle;
            RhinoApp.Idle += _deferredFacadePurgeIdleHandler;
        }

        /// <summary>
        /// While a scope is open it returns and stays attached, retrying on the next idle.
        /// Otherwise it takes a snapshot of all requests and clears them under the lock, detaches
        /// itself, and then starts one async flush per document outside the lock; a flush deferred
        /// again re-attaches the handler.
        /// </summary>
        private static void OnDeferredFacadePurgeIdle(object? sender, EventArgs e)
        {
            if (HasActiveFacadeSolvePurgeScope)
            {
                return;
            }

            List<DeferredFacadePurgeRequest> requests;
            lock (_deferredFacadePurgeLock)
            {
                // No requests left: detach so idle events stop calling in.
                if (_deferredFacadePurgeByDoc.Count == 0)
                {
                    if (_deferredFacadePurgeIdleHandler != null)
                    {
                        RhinoApp.Idle -= _deferredFacadePurgeIdleHandler;
                        _deferredFacadePurgeIdleHandler = null;
                    }

                    return;
                }

                requests = _deferredFacadePurgeByDoc.Values.ToList();
                _deferredFacadePurgeByDoc.Clear();

                if (_deferredFacadePurgeIdleHandler != null)
                {
                    RhinoApp.Idle -= _deferredFacadePurgeIdleHandler;
                    _deferredFacadePurgeIdleHandler = null;
                }
            }

            if (requests == null || requests.Count == 0)
            {
                return;
            }

            for (int i = 0; i < requests.Count; i++)
            {
                var request = requests[i];
                var doc = request?.Document;
                if (doc == null)
                {
                    continue;
                }

                if (request.UsePrompt)
                {
                    // Prompted requests default their prefix; passing no protected ids lets the
                    // flush compute protection itself when RespectProtectedBrokenDefinitions is
                    // true.
                    FlushPendingFacadePurgesWithPromptAsync(
                        doc,
                        string.IsNullOrWhiteSpace(request.PromptPrefix) ? "Purging facade blocks" : request.PromptPrefix,
                        protectedDefinitionIds: null,
                        request.RespectProtectedBrokenDefinitions);
                }
                else
                {
                    // Silent requests always use protection, which the async runner computes.
                    FlushPendingFacadePurgesAsync(doc, protectedDefinitionIds: null);
                }
            }
        }

        /// <summary>
        /// Defers while a scope is open. Otherwise marks the document busy, so only one runner
        /// exists per document, and queues a runner on the UI thread that calls
        /// FlushPendingFacadePurgesWithPrompt until it drains nothing. Its finally clears the busy
        /// mark and starts a new run if work arrived meanwhile. If queuing to the UI thread throws,
        /// the runner runs inline on the caller's thread.
        /// </summary>
        public static void FlushPendingFacadePurgesWithPromptAsync(
            RhinoDoc? doc,
            string promptPrefix = "Purging facade blocks",
            ISet<Guid> protectedDefinitionIds = null,
            bool respectProtectedBrokenDefinitions = true)
        {
            if (doc == null)
            {
                return;
            }

            if (TryDeferFacadePurgeUntilIdle(doc, usePrompt: true, promptPrefix, respectProtectedBrokenDefinitions))
            {
                return;
            }

            var docSerial = doc.RuntimeSerialNumber;
            lock (_asyncPurgeLock)
            {
                if (_asyncPurgeRunningByDoc.Contains(docSerial))
                {
                    return;
                }

                _asyncPurgeRunningByDoc.Add(docSerial);
            }

            Action runnerAction = () =>
            {
                try
                {
                    var protectedSet = protectedDefinitionIds;
                    while (true)
                    {
                        // processed counts drained keys plus one when ids were drained; zero means
                        // the queues were empty.
                        var processed = FlushPendingFacadePurgesWithPrompt(doc, promptPrefix, protectedSet, respectProtectedBrokenDefinitions);
                        if (processed <= 0)
                        {
                            break;
                        }

                        // Use queued-scan protected refs in chained iterations.
                        protectedSet = null;
                    }
                }
                finally
                {
                    lock (_asyncPurgeLock)
                    {
                        _asyncPurgeRunningByDoc.Remove(docSerial);
                    }

                    // Rechecked after clearing the busy mark, so items enqueued after the last
                    // empty drain are not left waiting for another caller. The same check runs
                    // when the loop threw.
                    if (HasPendingFacadePurgeWork(docSerial))
                    {
                        FlushPendingFacadePurgesWithPromptAsync(doc, promptPrefix, protectedDefinitionIds: null, respectProtectedBrokenDefinitions);
                    }
                }
            };

            try
            {
                RhinoApp.InvokeOnUiThread(runnerAction);
            }
            catch
            {
                // Inline fallback: the purge then runs synchronously on the calling thread.
                runnerAction();
            }
        }

        /// <summary>
        /// Silent counterpart of the prompted flush, with the same deferral,
        /// one-runner-per-document guard and final recheck. Protection defaults to
        /// GetProtectedBrokenFacadeDefinitionIds, and any exception ends the loop instead of
        /// propagating.
        /// </summary>
        public static void FlushPendingFacadePurgesAsync(RhinoDoc? doc, ISet<Guid> protectedDefinitionIds = null)
        {
            if (doc == null)
            {
                return;
            }

            if (TryDeferFacadePurgeUntilIdle(doc, usePrompt: false, promptPrefix: null, respectProtectedBrokenDefinitions: true))
            {
                return;
            }

            var docSerial = doc.RuntimeSerialNumber;
            lock (_asyncPurgeLock)
            {
                if (_asyncPurgeRunningByDoc.Contains(docSerial))
                {
                    return;
                }

                _asyncPurgeRunningByDoc.Add(docSerial);
            }

            Action runnerAction = () =>
            {
                try
                {
                    ISet<Guid> batchProtectedIds = protectedDefinitionIds;
                    while (true)
                    {
                        try
                        {
                            if (batchProtectedIds == null)
                            {
                                // Only the first round may use the caller's set; after each
                                // processed round the set is reset and recomputed, picking up
                                // definitions marked broken since.
                                batchProtectedIds = GetProtectedBrokenFacadeDefinitionIds(doc);
                            }

                            var processed = FlushPendingFacadePurges(doc, batchProtectedIds);
                            if (processed <= 0)
                            {
                                break;
                            }

                            // Use queued-scan protected refs in chained iterations.
                            batchProtectedIds = null;
                        }
                        catch
                        {
                            break;
                        }
                    }
                }
                finally
                {
                    lock (_asyncPurgeLock)
                    {
                        _asyncPurgeRunningByDoc.Remove(docSerial);
                    }

                    if (HasPendingFacadePurgeWork(docSerial))
                    {
                        FlushPendingFacadePurgesAsync(doc, protectedDefinitionIds: null);
                    }
                }
            };

            try
            {
                RhinoApp.InvokeOnUiThread(runnerAction);
            }
            catch
            {
                runnerAction();
            }
        }

        /// <summary>
        /// True when either the key queue or the id queue for this document holds anything; read
        /// under the state lock.
        /// </summary>
        private static bool HasPendingFacadePurgeWork(uint docSerial)
        {
            lock (_facadeStateLock)
            {
                if (_pendingFacadePurgeKeysByDoc.TryGetValue(docSerial, out var keys) && keys != null && keys.Count > 0)
                {
                    return true;
                }

                if (_pendingFacadePurgeDefinitionIdsByDoc.TryGetValue(docSerial, out var ids) && ids != null && ids.Count > 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Global orphan cleanup. It deletes unreferenced, non-linked definitions whose names look
        /// like facade output. With zone keys, it narrows to those zones plus every
        /// "GarriZo_Facade_" definition. Returns scanned (live, local definitions) and deleted
        /// counts.
        /// </summary>
        public static (int DefinitionsScanned, int DefinitionsDeleted) CleanupUnusedFacadeDefinitions(
            RhinoDoc doc,
            IEnumerable<string> zoneKeys = null,
            bool includeDetachedDefinitions = false)
        {
            if (doc == null)
            {
                return (0, 0);
            }

            var stopwatch = Stopwatch.StartNew();
            // Trimmed, non-blank zone keys compared ignoring case; an empty set selects the
            // unscoped name rule in ShouldConsiderForZoneScopedCleanup.
            var zoneScopedKeys = new HashSet<string>(
                (zoneKeys ?? Enumerable.Empty<string>())
                .Where(k => !string.IsNullOrWhiteSpace(k))
                .Select(k => k.Trim()),
                StringComparer.OrdinalIgnoreCase);
            // Counts only instances placed in the document, not instances nested inside other
            // definitions; Delete with ignoreReferences false is left to refuse definitions still
            // in use, in which case nothing is counted.
            var referenced = new HashSet<Guid>();
            foreach (var obj in doc.Objects.GetObjectList(ObjectType.InstanceReference))
            {
                if (obj is InstanceObject inst && inst.InstanceDefinition != null && !inst.InstanceDefinition.IsDeleted)
                {
                    referenced.Add(inst.InstanceDefinition.Id);
                }
            }

            int defsDeleted = 0;
            int defsScanned = 0;
            int defsConsidered = 0;
            var table = doc.InstanceDefinitions;
            for (int i = table.Count - 1; i >= 0; i--)
            {
                var def = table[i];
                // Invalid, deleted and linked (IsReference) definitions are skipped before
                // counting, so DefinitionsScanned counts live local definitions, used or not.
                if (def == null || !def.IsValid || def.IsDeleted || def.IsReference) continue;
                defsScanned++;
                if (referenced.Contains(def.Id)) continue;

                var defName = def.Name;
                if (string.IsNullOrWhiteSpace(defName)) continue;

                // Detached definitions are kept unless the caller opts in.
                if (!includeDetachedDefinitions && defName.IndexOf(DetachedDefinitionMarkerToken, StringComparison.OrdinalIgnoreCase) >= 0) continue;
                if (!ShouldConsiderForZoneScopedCleanup(defName, zoneScopedKeys)) continue;

                defsConsidered++;
                bool deleted;
                try
                {
                    deleted = table.Delete(i, ignoreReferences: false, quiet: true);
                }
                catch
                {
                    deleted = table.Delete(i, ignoreReferences: false, quiet: true);
                }

                if (deleted) defsDeleted++;
            }

            stopwatch.Stop();
            // Telemetry gets the number that passed the name filters as well as the number
            // deleted.
            FacadePerformanceTelemetry.RecordOrphanCollection(defsConsidered, defsDeleted, zoneScopedKeys.Count, stopwatch.ElapsedMilliseconds);
            FacadePerformanceTelemetry.RecordCatalogTotalDefinitions(doc.InstanceDefinitions?.Count ?? 0, "orphan_collection");

            return (defsScanned, defsDeleted);
        }

        /// <summary>
        /// With no zone keys, any "GarriZo_Facade_" or "_Zone" name qualifies. With keys, the facade
        /// prefix always qualifies, and other names must contain "&lt;key&gt;_".
        /// </summary>
        static bool ShouldConsiderForZoneScopedCleanup(string definitionName, ISet<string> zoneKeys)
        {
            if (string.IsNullOrWhiteSpace(definitionName)) return false;

            if (zoneKeys == null || zoneKeys.Count == 0)
            {
                return definitionName.StartsWith(FacadeDefinitionPrefix, StringComparison.OrdinalIgnoreCase) ||
                       definitionName.IndexOf("_Zone", StringComparison.OrdinalIgnoreCase) >= 0;
            }

            // Build definitions are the safest orphan candidates during high-frequency facade recalc.
            // They may exist independently from the current zone-scoped purge keys.
            if (definitionName.StartsWith(FacadeDefinitionPrefix, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            foreach (var key in zoneKeys)
            {
                if (string.IsNullOrWhiteSpace(key)) continue;
                // Appending "_" stops a key from matching a longer zone number: key "B_Zone1"
                // matches "B_Zone1_Tower" but not "B_Zone12_Tower".
                if (definitionName.IndexOf(key + "_", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Records the document for one orphan sweep at the next idle moment with no open scope;
        /// repeated requests for the same document before then collapse into one sweep, which runs
        /// without zone keys and without detached definitions.
        /// </summary>
        public static void RequestGlobalFacadeOrphanSweep(
            RhinoDoc? doc,
            string? reason = null,
            bool includeDetachedDefinitions = false)
        {
            if (doc == null)
            {
                return;
            }

            lock (_deferredFacadeOrphanSweepLock)
            {
                _deferredFacadeOrphanSweepByDoc[doc.RuntimeSerialNumber] = doc;
                EnsureDeferredFacadeOrphanSweepIdleHandlerLocked();
            }
        }

        /// <summary>
        /// Caller must hold _deferredFacadeOrphanSweepLock; attaches the handler only when it is
        /// detached.
        /// </summary>
        private static void EnsureDeferredFacadeOrphanSweepIdleHandlerLocked()
        {
            if (_deferredFacadeOrphanSweepIdleHandler != null)
            {
                return;
            }

            _deferredFacadeOrphanSweepIdleHandler = OnDeferredFacadeOrphanSweepIdle;
            RhinoApp.Idle += _deferredFacadeOrphanSweepIdleHandler;
        }

        /// <summary>
        /// Same idle pattern as the deferred purge: wait while a scope is open, otherwise snapshot
        /// and clear under the lock, detach, and sweep each document outside it. Each sweep is
        /// logged, and a failure in one document is swallowed so the others still run.
        /// </summary>
        private static void OnDeferredFacadeOrphanSweepIdle(object? sender, EventArgs e)
        {
            if (HasActiveFacadeSolvePurgeScope)
            {
                return;
            }

            List<RhinoDoc> docs;
            lock (_deferredFacadeOrphanSweepLock)
            {
                if (_deferredFacadeOrphanSweepByDoc.Count == 0)
                {
                    if (_deferredFacadeOrphanSweepIdleHandler != null)
                    {
                        RhinoApp.Idle -= _deferredFacadeOrphanSweepIdleHandler;
                        _deferredFacadeOrphanSweepIdleHandler = null;
                    }

                    return;
                }

                // Null entries are dropped and Distinct compares references, so each document
                // object is swept once.
                docs = _deferredFacadeOrphanSweepByDoc.Values.Where(d => d != null).Distinct().ToList();
                _deferredFacadeOrphanSweepByDoc.Clear();

                if (_deferredFacadeOrphanSweepIdleHandler != null)
                {
                    RhinoApp.Idle -= _deferredFacadeOrphanSweepIdleHandler;
                    _deferredFacadeOrphanSweepIdleHandler = null;
                }
            }

            for (int i = 0; i < docs.Count; i++)
            {
                var doc = docs[i];
                if (doc == null)
                {
                    continue;
                }

                try
                {
                    var result = CleanupUnusedFacadeDefinitions(doc, zoneKeys: null, includeDetachedDefinitions: false);
                    AppendFacadePurgeProfileLog(
                        $"[GarriZo][FacadePurge][OrphanSweep] doc={doc.Name ?? "<unnamed>"} scanned={result.DefinitionsScanned} deleted={result.DefinitionsDeleted}");
                }
                catch
                {
                    // Best-effort global hygiene sweep.
                }
            }
        }

        /// <summary>
        /// Single-key wrapper over PurgeBlocksContainingAny; a null document or blank key returns
        /// (0, 0).
        /// </summary>
        public static (int InstancesDeleted, int DefinitionsDeleted) PurgeBlocksContaining(
            RhinoDoc doc,
            string contains,
            bool alsoRemoveChildrenOfMatches = true,
            ISet<Guid> protectedDefinitionIds = null,
            IEnumerable<string> explicitTargetZoneKeys = null,
            bool deleteDefinitions = false)
        {
            if (doc == null || string.IsNullOrWhiteSpace(contains))
            {
                return (0, 0);
            }

            return PurgeBlocksContainingAny(
                doc,
                new[] { contains },
                alsoRemoveChildrenOfMatches,
                protectedDefinitionIds,
                explicitTargetZoneKeys,
                deleteDefinitions);
        }

        /// <summary>
        /// Deletes block instances of definitions matched by name or zone ownership, and of their
        /// nested definitions when alsoRemoveChildrenOfMatches is set. Definitions themselves are
        /// deleted only when deleteDefinitions is true and the immediate-delete environment
        /// variable is "1"; with deleteDefinitions alone, an orphan sweep is requested instead. Any
        /// exception returns (0, 0) and records an error call, though instances already deleted
        /// stay deleted.
        /// </summary>
        public static (int InstancesDeleted, int DefinitionsDeleted) PurgeBlocksContainingAny(
            RhinoDoc doc,
            IEnumerable<string> containsKeys,
            bool alsoRemoveChildrenOfMatches = true,
            ISet<Guid> protectedDefinitionIds = null,
            IEnumerable<string> explicitTargetZoneKeys = null,
            bool deleteDefinitions = false)
        {
            if (doc == null)
            {
                return (0, 0);
            }

            if (containsKeys == null)
            {
                return (0, 0);
            }

            // Keys are trimmed, blanks dropped and duplicates removed ignoring case: [" A_Zone1_
            // ", "a_zone1_", ""] becomes ["A_Zone1_"].
            var keys = containsKeys
                .Where(k => !string.IsNullOrWhiteSpace(k))
                .Select(k => k.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (keys.Count == 0)
            {
                return (0, 0);
            }

            var totalWatch = Stopwatch.StartNew();

            try
            {
                var table = doc.InstanceDefinitions;
                var comparer = StringComparison.OrdinalIgnoreCase;
                // Zones come from the explicit list plus any zone key found in the contains keys;
                // an empty set turns zone targeting off.
                var targetZoneKeys = BuildTargetZoneKeySet(keys, explicitTargetZoneKeys);
                var isZoneTargeted = targetZoneKeys.Count > 0;
                var strictZoneTargetMode = IsStrictZoneTargetModeEnabled();
                var skippedUntaggedInstances = 0;
                // When zone-targeted, only keys containing some target zone followed by "_" take
                // part in name matching. Keys ["B_Zone3_", "Other_"] with zone "B_Zone3" keep just
                // "B_Zone3_"; a key unrelated to an explicit zone is dropped.
                var zoneScopedKeys = isZoneTargeted
                    ? keys.Where(k => targetZoneKeys.Any(zone => !string.IsNullOrWhiteSpace(zone) && k.IndexOf(zone + "_", comparer) >= 0)).ToList()
                    : keys;

                // Name matches plus, when zone-targeted, definitions of instances owned by a
                // target zone; protected ids are left out in both parts.
                var matchedDefIdx = BuildMatchedDefinitionIndexSet(
                    doc,
                    table,
                    zoneScopedKeys,
                    targetZoneKeys,
                    isZoneTargeted,
                    strictZoneTargetMode,
                    protectedDefinitionIds,
                    comparer);
                if (matchedDefIdx.Count == 0)
                {
                    RecordFacadePurgeCall(string.Join("|", keys), 0, 0, 0, 0, error: false);
                    return (0, 0);
                }

                // seen holds every definition index the traversal reached, which
                // BuildInstanceDeleteSet uses; with children enabled that includes nested
                // definitions.
                var deleteClosure = BuildDeleteDefinitionClosure(
                    table,
                    matchedDefIdx,
                    alsoRemoveChildrenOfMatches,
                    out var seen);

                var instanceDeleteSet = BuildInstanceDeleteSet(doc, seen, isZoneTargeted, strictZoneTargetMode, targetZoneKeys, out skippedUntaggedInstances);
                int instancesDeleted = DeleteInstanceSet(doc, instanceDeleteSet);
                int definitionsDeleted = 0;
                int definitionsSkippedProtected = 0;
                var firstPassDeleteFailures = 0;
                var recoveredDeleteRetries = 0;
                var pendingDeleteIndices = new List<int>();

                // Between 1 and 10 rounds, 3 unless the retry-round environment variable parses.
                var deleteRetryRounds = ResolveDefinitionDeleteRetryRounds();
                // Only the exact value "1" enables immediate definition deletion; values such as
                // "true" leave it off.
                var allowImmediateDefinitionDelete = string.Equals(
                    Environment.GetEnvironmentVariable("GARRIZO_FACADE_ALLOW_IMMEDIATE_DEF_DELETE"),
                    "1",
                    StringComparison.OrdinalIgnoreCase);

                // With deleteDefinitions false, definitions are neither deleted nor swept by this
                // call; only instances are removed.
                if (deleteDefinitions && allowImmediateDefinitionDelete)
                {
                    DeleteDefinitionsWithRetries(
                        doc,
                        table,
                        deleteClosure,
                        protectedDefinitionIds,
                        deleteRetryRounds,
                        ref definitionsDeleted,
                        ref definitionsSkippedProtected,
                        ref firstPassDeleteFailures,
                        ref recoveredDeleteRetries,
                        out pendingDeleteIndices);
                }
                else if (deleteDefinitions)
                {
                    AppendFacadePurgeProfileLog(
                        $"[GarriZo][FacadePurge][DefDeleteBlocked] keys={string.Join("|", keys)} reason=global_orphan_sweep_only");
                    RequestGlobalFacadeOrphanSweep(doc, "purge_delete_definitions_blocked");
                }

                // Goes to the current scope's statistics, if any; protected skips are only counted
                // on the immediate-delete path.
                RecordFacadePurgeCall(
                    string.Join("|", keys),
                    instancesDeleted,
                    definitionsDeleted,
                    matchedDefIdx.Count,
                    definitionsSkippedProtected,
                    error: false);

                totalWatch.Stop();

                // Logged only when strict zone targeting left untagged instances in place.
                if (isZoneTargeted && skippedUntaggedInstances > 0)
                {
                    AppendFacadePurgeProfileLog(
                        $"[GarriZo][FacadePurge][ZoneTarget] keys={string.Join("|", keys)} strict={strictZoneTargetMode} untaggedSkipped={skippedUntaggedInstances}");
                }

                // Logged when some definitions were still referenced or failed to delete in the
                // first round, with how many later rounds recovered and how many remained.
                if (firstPassDeleteFailures > 0 || recoveredDeleteRetries > 0)
                {
                    AppendFacadePurgeProfileLog(
                        $"[GarriZo][FacadePurge][DeleteRetry] keys={string.Join("|", keys)} firstPassFailures={firstPassDeleteFailures} recoveredRetries={recoveredDeleteRetries} pendingAfterRetries={pendingDeleteIndices.Count} rounds={deleteRetryRounds}");
                }

                FacadePerformanceTelemetry.RecordPurgeMetrics(
                    keyCount: keys.Count,
                    instancesDeleted: instancesDeleted,
                    definitionsDeleted: definitionsDeleted,
                    elapsedMs: totalWatch.ElapsedMilliseconds);

                FacadePerformanceTelemetry.RecordCatalogTotalDefinitions(doc.InstanceDefinitions?.Count ?? 0, "purge");

                return (instancesDeleted, definitionsDeleted);
            }
            catch
            {
                RecordFacadePurgeCall(string.Join("|", keys), 0, 0, 0, 0, error: true);
                totalWatch.Stop();
                FacadePerformanceTelemetry.RecordPurgeMetrics(
                    keyCount: keys.Count,
                    instancesDeleted: 0,
                    definitionsDeleted: 0,
                    elapsedMs: totalWatch.ElapsedMilliseconds);
                FacadePerformanceTelemetry.RecordCatalogTotalDefinitions(doc.InstanceDefinitions?.Count ?? 0, "purge_error");
                return (0, 0);
            }
        }

        /// <summary>
        /// Builds the set of definition indexes to purge in two parts. First, every valid, named,
        /// unprotected definition whose name contains one of the zone-scoped keys. Then, only when
        /// zone-targeted, every definition used by an instance whose owner tag names a target zone;
        /// untagged instances contribute only when strict mode is off.
        /// </summary>
        private static HashSet<int> BuildMatchedDefinitionIndexSet(
            RhinoDoc doc,
            InstanceDefinitionTable table,
            List<string> zoneScopedKeys,
            HashSet<string> targetZoneKeys,
            bool isZoneTargeted,
            bool strictZoneTargetMode,
            ISet<Guid> protectedDefinitionIds,
            StringComparison comparer)
        {
            var matchedDefIdx = new HashSet<int>();

            for (int i = 0; i < table.Count; i++)
            {
                var def = table[i];
                if (def == null || !def.IsValid)
                {
                    continue;
                }

                if (protectedDefinitionIds != null && protectedDefinitionIds.Contains(def.Id))
                {
                    continue;
                }

                var defName = def.Name;
                if (string.IsNullOrWhiteSpace(defName))
                {
                    continue;
                }

                for (int k = 0; k < zoneScopedKeys.Count; k++)
                {
                    if (defName.IndexOf(zoneScopedKeys[k], comparer) >= 0)
                    {
                        matchedDefIdx.Add(i);
                        break;
                    }
                }
            }

            if (!isZoneTargeted)
            {
                return matchedDefIdx;
            }

            var insts = doc.Objects.GetObjectList(ObjectType.InstanceReference);
            foreach (var obj in insts)
            {
                if (!(obj is InstanceObject inst))
                {
                    continue;
                }

                var ownerZoneKey = ResolveInstanceOwnerZoneKey(inst);
                if (string.IsNullOrWhiteSpace(ownerZoneKey))
                {
                    // In non-strict mode an untagged instance falls through and its definition is
                    // added even though no zone tag ties it to the target.
                    if (strictZoneTargetMode)
                    {
                        continue;
                    }
                }
                else if (!targetZoneKeys.Contains(ownerZoneKey.Trim()))
                {
                    continue;
                }

                var def = inst.InstanceDefinition;
                // Indexes outside the table are skipped so later table lookups by index stay in
                // range.
                if (def == null || def.IsDeleted || def.Index < 0 || def.Index >= table.Count)
                {
                    continue;
                }

                if (protectedDefinitionIds != null && protectedDefinitionIds.Contains(def.Id))
                {
                    continue;
                }

                matchedDefIdx.Add(def.Index);
            }

            return matchedDefIdx;
        }

        /// <summary>
        /// Builds a map from each definition to the definitions nested in it, then walks from each
        /// matched index depth-first, appending a definition after its children, so the list runs
        /// children before parents. The reversed list used by DeleteDefinitionsWithRetries
        /// therefore tries parents first. Without children enabled the list is just the matched
        /// indexes, each once.
        /// </summary>
        private static List<int> BuildDeleteDefinitionClosure(
            InstanceDefinitionTable table,
            HashSet<int> matchedDefIdx,
            bool alsoRemoveChildrenOfMatches,
            out HashSet<int> seen)
        {
            var deleteClosure = new List<int>();
            seen = new HashSet<int>();
            var childrenByDef = new Dictionary<int, HashSet<int>>();

            for (int i = 0; i < table.Count; i++)
            {
                var def = table[i];
                if (def == null || !def.IsValid)
                {
                    continue;
                }

                var children = new HashSet<int>();
                // A definition's objects are scanned for nested instances; only live, in-range
                // nested definitions are recorded.
                var objs = def.GetObjects();
                if (objs != null)
                {
                    foreach (var obj in objs)
                    {
                        if (obj is InstanceObject nestedInst &&
                            nestedInst.InstanceDefinition != null &&
                            !nestedInst.InstanceDefinition.IsDeleted &&
                            nestedInst.InstanceDefinition.Index >= 0 &&
                            nestedInst.InstanceDefinition.Index < table.Count)
                        {
                            children.Add(nestedInst.InstanceDefinition.Index);
                        }
                    }
                }

                if (children.Count > 0)
                {
                    childrenByDef[i] = children;
                }
            }

            var toDelete = deleteClosure;
            var visited = seen;
            // visited makes each index appear once in the list; onStack stops a nested cycle from
            // recursing forever.
            var onStack = new HashSet<int>();

            // Post-order: the index is appended only after all its unvisited children.
            void Dfs(int idx, bool includeChildren)
            {
                if (!visited.Add(idx))
                {
                    return;
                }

                onStack.Add(idx);

                if (includeChildren && childrenByDef.TryGetValue(idx, out var kids))
                {
                    foreach (var k in kids)
                    {
                        if (!onStack.Contains(k))
                        {
                            Dfs(k, includeChildren);
                        }
                    }
                }

                onStack.Remove(idx);
                toDelete.Add(idx);
            }

            foreach (var matchIdx in matchedDefIdx)
            {
                Dfs(matchIdx, alsoRemoveChildrenOfMatches);
            }

            return toDelete;
        }

        /// <summary>
        /// Collects ids of placed instances whose definition index is in seen. When zone-targeted,
        /// instances owned by other zones are skipped, and untagged ones are skipped and counted in
        /// strict mode but kept otherwise. The set removes duplicate ids.
        /// </summary>
        private static HashSet<Guid> BuildInstanceDeleteSet(
            RhinoDoc doc,
            HashSet<int> seen,
            bool isZoneTargeted,
            bool strictZoneTargetMode,
            HashSet<string> targetZoneKeys,
            out int untaggedSkipped)
        {
            untaggedSkipped = 0;
            var instancesToDelete = new HashSet<Guid>();
            var insts = doc.Objects.GetObjectList(ObjectType.InstanceReference);
            foreach (var obj in insts)
            {
                if (!(obj is InstanceObject inst))
                {
                    continue;
                }

                var def = inst.InstanceDefinition;
                if (def == null || def.IsDeleted || !seen.Contains(def.Index))
                {
                    continue;
                }

                if (isZoneTargeted)
                {
                    var ownerZoneKey = ResolveInstanceOwnerZoneKey(inst);
                    if (string.IsNullOrWhiteSpace(ownerZoneKey))
                    {
                        if (strictZoneTargetMode)
                        {
                            untaggedSkipped++;
                            continue;
                        }
                    }
                    else if (!targetZoneKeys.Contains(ownerZoneKey.Trim()))
                    {
                        continue;
                    }
                }

                if (obj.Id != Guid.Empty)
                {
                    instancesToDelete.Add(obj.Id);
                }
            }

            return instancesToDelete;
        }

        /// <summary>
        /// Counts only deletions the object table reports as successful.
        /// </summary>
        private static int DeleteInstanceSet(RhinoDoc doc, HashSet<Guid> deleteSet)
        {
            int instancesDeleted = 0;
            foreach (var id in deleteSet)
            {
                if (doc.Objects.Delete(id, quiet: true))
                {
                    instancesDeleted++;
                }
            }

            return instancesDeleted;
        }

        /// <summary>
        /// Deletes definitions over up to maxDeleteRounds rounds, parents first. Each round
        /// rebuilds the referenced set, deletes unreferenced entries and defers the rest. If A
        /// nests B and both are listed, round 1 deletes A but B is still in that round's referenced
        /// set and is deferred as a first-pass failure; round 2 deletes B and counts a recovered
        /// retry. With one round B stays pending. Protected entries are counted and dropped, not
        /// deferred.
        /// </summary>
        private static void DeleteDefinitionsWithRetries(
            RhinoDoc doc,
            InstanceDefinitionTable table,
            List<int> orderedUnique,
            ISet<Guid> protectedDefinitionIds,
            int maxDeleteRounds,
            ref int defsDeleted,
            ref int defsSkippedProtected,
            ref int firstPassDeleteFailures,
            ref int recoveredDeleteRetries,
            out List<int> pendingDeletes)
        {
            pendingDeletes = orderedUnique.AsEnumerable().Reverse().ToList();

            for (int round = 1; round <= maxDeleteRounds && pendingDeletes.Count > 0; round++)
            {
                // Rebuilt each round so definitions freed by deletions in the previous round are
                // no longer seen as referenced.
                var referencedDefIds = BuildReferencedDefinitionIdSet(doc);
                var deferred = new List<int>();

                foreach (var defIdx in pendingDeletes)
                {
                    // Out-of-range or invalid entries are dropped without being counted.
                    if (defIdx < 0 || defIdx >= table.Count)
                    {
                        continue;
                    }

                    var def = table[defIdx];
                    if (def == null || !def.IsValid)
                    {
                        continue;
                    }

                    if (protectedDefinitionIds != null && protectedDefinitionIds.Contains(def.Id))
                    {
                        defsSkippedProtected++;
                        continue;
                    }

                    if (referencedDefIds.Contains(def.Id))
                    {
                        if (round == 1)
                        {
                            firstPassDeleteFailures++;
                        }

                        deferred.Add(defIdx);
                        continue;
                    }

                    bool deleted;
                    try
                    {
                        deleted = table.Delete(defIdx, ignoreReferences: false, quiet: true);
                    }
                    catch
                    {
                        deleted = table.Delete(defIdx, ignoreReferences: false, quiet: true);
                    }

                    if (deleted)
                    {
                        defsDeleted++;
                        if (round > 1)
                        {
                            recoveredDeleteRetries++;
                        }
                    }
                    else
                    {
                        if (round == 1)
                        {
                            firstPassDeleteFailures++;
                        }

                        deferred.Add(defIdx);
                    }
                }

                // What is still pending after the last round is returned through pendingDeletes.
                pendingDeletes = deferred;
            }
        }

        /// <summary>
        /// Adds a trimmed key to the document's queue, ignoring blank keys and case-only
        /// duplicates; nothing is purged until a flush drains the queue.
        /// </summary>
        public static void EnqueueFacadePurgeKey(RhinoDoc doc, string contains)
        {
            if (doc == null)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(contains))
            {
                return;
            }

            lock (_facadeStateLock)
            {
                if (!_pendingFacadePurgeKeysByDoc.TryGetValue(doc.RuntimeSerialNumber, out var pending))
                {
                    pending = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    _pendingFacadePurgeKeysByDoc[doc.RuntimeSerialNumber] = pending;
                }

                pending.Add(contains.Trim());
            }
        }

        /// <summary>
        /// Queues purge work for one zone: the key "&lt;building&gt;_Zone&lt;id&gt;_" and the ids
        /// of definitions whose instances carry that zone's owner tag. Building "North" and zone 4
        /// queue "North_Zone4_" and scan for zone "North_Zone4". The trailing underscore lets
        /// TryExtractZoneKeyFromContainsKey recover the zone, so the flush treats the key as
        /// zone-targeted.
        /// </summary>
        public static void EnqueueFacadePurgeForZone(RhinoDoc doc, FacadeZone zone)
        {
            var buildingName = zone?.Building?.Name;
            if (doc == null || zone == null || string.IsNullOrWhiteSpace(buildingName))
            {
                return;
            }

            var zoneKey = $"{buildingName}_Zone{zone.Id}";
            EnqueueFacadePurgeKey(doc, $"{zoneKey}_");
            EnqueueFacadePurgeDefinitionIdsForZone(doc, zoneKey);
        }

        /// <summary>
        /// Collects ids of definitions used by placed instances whose resolved owner key equals
        /// zoneKey, ignoring case; when none are found nothing is queued and the lock is not taken.
        /// </summary>
        private static void EnqueueFacadePurgeDefinitionIdsForZone(RhinoDoc doc, string zoneKey)
        {
            if (doc == null || string.IsNullOrWhiteSpace(zoneKey))
            {
                return;
            }

            var idsToPurge = new HashSet<Guid>();
            foreach (var obj in doc.Objects.GetObjectList(ObjectType.InstanceReference))
            {
                if (!(obj is InstanceObject inst))
                {
                    continue;
                }

                var ownerZoneKey = ResolveInstanceOwnerZoneKey(inst);
                if (!string.Equals(ownerZoneKey, zoneKey, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var def = inst.InstanceDefinition;
                if (def == null || def.IsDeleted || def.Id == Guid.Empty)
                {
                    continue;
                }

                idsToPurge.Add(def.Id);
            }

            if (idsToPurge.Count == 0)
            {
                return;
            }

            lock (_facadeStateLock)
            {
                if (!_pendingFacadePurgeDefinitionIdsByDoc.TryGetValue(doc.RuntimeSerialNumber, out var pending))
                {
                    pending = new HashSet<Guid>();
                    _pendingFacadePurgeDefinitionIdsByDoc[doc.RuntimeSerialNumber] = pending;
                }

                foreach (var id in idsToPurge)
                {
                    pending.Add(id);
                }
            }
        }

        /// <summary>
        /// Drains both queues at once, then purges unused definitions per zone key and then by id,
        /// and logs a profile line when keys were drained. Returns the number of drained keys plus
        /// one if any ids were drained, so 3 keys and 5 ids give 4; skipped broad keys still count.
        /// Instances are not deleted here.
        /// </summary>
        public static int FlushPendingFacadePurges(RhinoDoc doc, ISet<Guid> protectedDefinitionIds = null)
        {
            if (doc == null)
            {
                return 0;
            }

            var totalWatch = Stopwatch.StartNew();

            var drain = TryDrainPendingFacadePurgeItems(doc, out var keys, out List<Guid> definitionIds);
            if (!drain)
            {
                return 0;
            }

            // totalWatch covers only the drain and is logged as lockCopyMs; passWatch covers both
            // purge passes.
            totalWatch.Stop();
            var passWatch = Stopwatch.StartNew();

            var totalPurgeCallMs = 0L;
            int totalDefinitionsDeleted = 0;
            int totalDefinitionsScanned = 0;
            var catalogBefore = doc.InstanceDefinitions?.Count ?? 0;
            var instanceRefCount = doc.Objects.GetObjectList(ObjectType.InstanceReference)?.Count() ?? 0;
            var perKeyProfiles = new List<(string Key, long ElapsedMs, int Scanned, int Deleted)>(keys.Count);

            RunQueuedPurgeKeyPass(
                doc,
                keys,
                protectedDefinitionIds,
                perKeyProfiles,
                ref totalPurgeCallMs,
                ref totalDefinitionsScanned,
                ref totalDefinitionsDeleted);

            RunQueuedPurgeDefinitionIdPass(
                doc,
                definitionIds,
                protectedDefinitionIds,
                ref totalPurgeCallMs,
                ref totalDefinitionsScanned,
                ref totalDefinitionsDeleted);

            passWatch.Stop();

            if (keys.Count > 0)
            {
                var topSlowKeys = perKeyProfiles
                    .OrderByDescending(x => x.ElapsedMs)
                    .Take(5)
                    .Select(x => $"{x.Key}:{x.ElapsedMs}ms(scan={x.Scanned},def={x.Deleted})");

                AppendFacadePurgeProfileLog(
                    $"[GarriZo][FacadePurge][Flush] doc={doc.Name ?? "<unnamed>"} keys={keys.Count} " +
                    $"lockCopyMs={totalWatch.ElapsedMilliseconds} totalMs={passWatch.ElapsedMilliseconds} " +
                    $"sumKeyMs={totalPurgeCallMs} instanceDefs={catalogBefore} instanceRefs={instanceRefCount} " +
                    $"scannedDefinitions={totalDefinitionsScanned} deletedDefinitions={totalDefinitionsDeleted} " +
                    $"topSlowKeys={string.Join(",", topSlowKeys)}");
            }

            return keys.Count + (definitionIds.Count > 0 ? 1 : 0);
        }

        /// <summary>
        /// Prompted form of FlushPendingFacadePurges: drains the same queues, computes protection
        /// when asked and none was passed, and reports progress on the command prompt. The prompt
        /// is reset to "Command" in finally even if a pass throws. With
        /// respectProtectedBrokenDefinitions false and no ids passed, nothing is protected.
        /// </summary>
        public static int FlushPendingFacadePurgesWithPrompt(
            RhinoDoc? doc,
            string promptPrefix = "Purging facade blocks",
            ISet<Guid> protectedDefinitionIds = null,
            bool respectProtectedBrokenDefinitions = true)
        {
            if (doc == null)
            {
                return 0;
            }

            var drained = TryDrainPendingFacadePurgeItems(doc, out List<string> keys, out List<Guid> definitionIds);
            if (!drained)
            {
                return 0;
            }

            if (keys.Count == 0 && definitionIds.Count == 0)
            {
                return 0;
            }

            if (respectProtectedBrokenDefinitions)
            {
                protectedDefinitionIds = protectedDefinitionIds
                    ?? GetProtectedBrokenFacadeDefinitionIds(doc);
            }

            try
            {
                var totalDefinitionsScanned = 0;
                var totalDefinitionsDeleted = 0;

                RunQueuedPurgeWithPromptPass(
                    doc,
                    keys,
                    definitionIds,
                    protectedDefinitionIds,
                    promptPrefix,
                    ref totalDefinitionsScanned,
                    ref totalDefinitionsDeleted);
            }
            finally
            {
                RhinoApp.SetCommandPrompt("Command");
            }

            return keys.Count + (definitionIds.Count > 0 ? 1 : 0);
        }

        /// <summary>
        /// True for 1, true, yes or on, ignoring case and surrounding whitespace; unset or any
        /// other value is false.
        /// </summary>
        private static bool IsBroadQueuedPurgeEnabled()
        {
            var raw = Environment.GetEnvironmentVariable(AllowBroadQueuedFacadePurgeEnv);
            if (string.IsNullOrWhiteSpace(raw))
            {
                return false;
            }

            raw = raw.Trim();
            return string.Equals(raw, "1", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(raw, "true", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(raw, "yes", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(raw, "on", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Copies and clears the document's queued keys and ids under the state lock, so each item
        /// is drained by one caller. Returns false with empty lists when both queues are empty or
        /// absent. The sets stay in their dictionaries, emptied, for later enqueues.
        /// </summary>
        private static bool TryDrainPendingFacadePurgeItems(
            RhinoDoc doc,
            out List<string> keys,
            out List<Guid> definitionIds)
        {
            keys = new List<string>();
            definitionIds = new List<Guid>();

            lock (_facadeStateLock)
            {
                _pendingFacadePurgeKeysByDoc.TryGetValue(doc.RuntimeSerialNumber, out var pendingKeysSet);
                _pendingFacadePurgeDefinitionIdsByDoc.TryGetValue(doc.RuntimeSerialNumber, out var pendingDefinitionIdsSet);

                if ((pendingKeysSet == null || pendingKeysSet.Count == 0) &&
                    (pendingDefinitionIdsSet == null || pendingDefinitionIdsSet.Count == 0))
                {
                    return false;
                }

                keys = (pendingKeysSet ?? new HashSet<string>()).ToList();
                definitionIds = (pendingDefinitionIdsSet ?? new HashSet<Guid>()).ToList();
                pendingKeysSet?.Clear();
                pendingDefinitionIdsSet?.Clear();

                return true;
            }
        }

        private static void RunQueuedPurgeKeyPass(
            RhinoDoc doc,
            List<string> keys,
            ISet<Guid> protectedDefinitionIds,
            List<(string Key, long ElapsedMs, int Scanned, int Deleted)> perKeyProfiles,
            ref long totalPurgeCallMs,
            ref int totalDefinitionsScanned,
            ref int totalDefinitionsDeleted)
        {
            for (int i = 0; i < keys.Count; i++)
            {
                var contains = keys[i];

                // Skip broad queued keys during normal Flush pass to prevent
                // whole-model purge cascades (e.g. '_Zone' or 'GarriZo_Facade_').
                // Targeted zone purge remains active for supported zone keys.
                var zoneKey = TryExtractZoneKeyFromContainsKey(contains);
                var explicitTargetZoneKeys = string.IsNullOrWhiteSpace(zoneKey)
                    ? null
                    : (IEnumerable<string>)new[] { zoneKey };

                // Keys without a zone token, such as "_Zone" or "GarriZo_Facade_", are skipped
                // unless the broad-purge variable is set. The skip is recorded in timing stats
                // under "<key>|skipped_non_zone".
                if (string.IsNullOrWhiteSpace(zoneKey) && !IsBroadQueuedPurgeEnabled())
                {
                    RecordFacadePurgeTiming($"{contains}|skipped_non_zone", 0);
                    continue;
                }

                var watch = Stopwatch.StartNew();
                // Removes only unreferenced definitions matching this key, with the key's zone
                // passed as the explicit target; instances are not touched.
                var result = PurgeUnusedDefinitionsContainingAny(doc, new[] { contains }, protectedDefinitionIds, explicitTargetZoneKeys);
                watch.Stop();

                totalPurgeCallMs += watch.ElapsedMilliseconds;
                totalDefinitionsScanned += result.DefinitionsScanned;
                totalDefinitionsDeleted += result.DefinitionsDeleted;
                perKeyProfiles.Add((contains, watch.ElapsedMilliseconds, result.DefinitionsScanned, result.DefinitionsDeleted));
                // Per-key timing goes to the active scope, if any; the profile list feeds the five
                // slowest keys in the flush log.
                RecordFacadePurgeTiming(contains, watch.ElapsedMilliseconds);
            }
        }

        /// <summary>
        /// All queued ids go through one PurgeUnusedDefinitionsByIds call, timed under the name
        /// "definition_ids".
        /// </summary>
        private static void RunQueuedPurgeDefinitionIdPass(
            RhinoDoc doc,
            List<Guid> definitionIds,
            ISet<Guid> protectedDefinitionIds,
            ref long totalPurgeCallMs,
            ref int totalDefinitionsScanned,
            ref int totalDefinitionsDeleted)
        {
            if (definitionIds.Count == 0)
            {
                return;
            }

            var watch = Stopwatch.StartNew();
            var result = PurgeUnusedDefinitionsByIds(doc, definitionIds, protectedDefinitionIds);
            watch.Stop();

            totalPurgeCallMs += watch.ElapsedMilliseconds;
            totalDefinitionsScanned += result.DefinitionsScanned;
            totalDefinitionsDeleted += result.DefinitionsDeleted;
            RecordFacadePurgeTiming("definition_ids", watch.ElapsedMilliseconds);
        }

        /// <summary>
        /// Same key filtering and purge calls as the silent passes, updating the command prompt
        /// after each key and after the id pass. Broad keys are skipped without any record, and
        /// this path records no timing.
        /// </summary>
        private static void RunQueuedPurgeWithPromptPass(
            RhinoDoc doc,
            List<string> keys,
            List<Guid> definitionIds,
            ISet<Guid> protectedDefinitionIds,
            string promptPrefix,
            ref int totalDefinitionsScanned,
            ref int totalDefinitionsDeleted)
        {
            for (int i = 0; i < keys.Count; i++)
            {
                var contains = keys[i];

                // Skip broad queued keys during prompted flush by default.
                var zoneKey = TryExtractZoneKeyFromContainsKey(contains);
                if (string.IsNullOrWhiteSpace(zoneKey) && !IsBroadQueuedPurgeEnabled())
                {
                    continue;
                }

                var explicitTargetZoneKeys = string.IsNullOrWhiteSpace(zoneKey)
                    ? null
                    : (IEnumerable<string>)new[] { zoneKey };

                var result = PurgeUnusedDefinitionsContainingAny(doc, new[] { contains }, protectedDefinitionIds, explicitTargetZoneKeys);
                totalDefinitionsScanned += result.DefinitionsScanned;
                totalDefinitionsDeleted += result.DefinitionsDeleted;

                RhinoApp.SetCommandPrompt($"{promptPrefix}... key {i + 1}/{keys.Count} (scan {totalDefinitionsScanned}, defs {totalDefinitionsDeleted})");
                if (i + 1 < keys.Count)
                {
                    // RhinoApp.Wait between keys lets Rhino process pending window messages so the
                    // prompt text is redrawn; it is skipped after the last key.
                    RhinoApp.Wait();
                }
            }

            if (definitionIds.Count == 0)
            {
                return;
            }

            var idResult = PurgeUnusedDefinitionsByIds(doc, definitionIds, protectedDefinitionIds);
            totalDefinitionsScanned += idResult.DefinitionsScanned;
            totalDefinitionsDeleted += idResult.DefinitionsDeleted;

            RhinoApp.SetCommandPrompt($"{promptPrefix}... ids {definitionIds.Count} (scan {totalDefinitionsScanned}, defs {totalDefinitionsDeleted})");
        }

        /// <summary>
        /// Ids of definitions in use: those of placed instances plus those nested in any live
        /// definition, whether or not that outer definition is itself used. An unused parent
        /// therefore keeps its nested definitions in the set until the parent is deleted. A
        /// definition whose objects cannot be read counts as having none.
        /// </summary>
        private static HashSet<Guid> BuildReferencedDefinitionIdSet(RhinoDoc doc)
        {
            var referencedDefIds = new HashSet<Guid>();
            if (doc == null)
            {
                return referencedDefIds;
            }

            foreach (var obj in doc.Objects.GetObjectList(ObjectType.InstanceReference))
            {
                if (obj is not InstanceObject inst)
                {
                    continue;
                }

                var def = inst.InstanceDefinition;
                if (def == null || def.IsDeleted)
                {
                    continue;
                }

                referencedDefIds.Add(def.Id);
            }

            var table = doc.InstanceDefinitions;
            if (table == null)
            {
                return referencedDefIds;
            }

            for (int i = 0; i < table.Count; i++)
            {
                var def = table[i];
                if (def == null || !def.IsValid || def.IsDeleted)
                {
                    continue;
                }

                RhinoObject[] containsObjs = null;
                try
                {
                    containsObjs = def.GetObjects();
                }
                catch
                {
                    containsObjs = null;
                }

                if (containsObjs == null || containsObjs.Length == 0)
                {
                    continue;
                }

                for (int k = 0; k < containsObjs.Length; k++)
                {
                    if (containsObjs[k] is not InstanceObject nestedInst)
                    {
                        continue;
                    }

                    var nested = nestedInst.InstanceDefinition;
                    if (nested == null || nested.IsDeleted)
                    {
                        continue;
                    }

                    referencedDefIds.Add(nested.Id);
                }
            }

            return referencedDefIds;
        }

        /// <summary>
        /// Union of trimmed explicit zone keys and zones extracted from the contains keys, ignoring
        /// case. Explicit "B_Zone3" with keys ["A_Zone1_Tower_", "_Zone"] gives {"B_Zone3",
        /// "A_Zone1"}.
        /// </summary>
        private static HashSet<string> BuildTargetZoneKeySet(
            IEnumerable<string> containsKeys,
            IEnumerable<string> explicitTargetZoneKeys = null)
        {
            var zones = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Explicit keys avoid hardcoded host naming differences.
            if (explicitTargetZoneKeys != null)
            {
                foreach (var raw in explicitTargetZoneKeys)
                {
                    if (!string.IsNullOrWhiteSpace(raw))
                    {
                        zones.Add(raw.Trim());
                    }
                }
            }

            // Legacy safety behavior: infer zone key from prefix contains key.
            if (containsKeys == null)
            {
                return zones;
            }

            foreach (var contains in containsKeys)
            {
                var zoneKey = TryExtractZoneKeyFromContainsKey(contains);
                if (!string.IsNullOrWhiteSpace(zoneKey))
                {
                    zones.Add(zoneKey);
                }
            }

            return zones;
        }

        private static string TryExtractZoneKeyFromContainsKey(string containsKey)
        {
            if (string.IsNullOrWhiteSpace(containsKey))
            {
                return null;
            }

            // The greedy prefix captures up to the last "_Zone<digits>_": "North_Zone4_Tower_"
            // gives "North_Zone4", "A_Zone1_B_Zone2_x" gives "A_Zone1_B_Zone2", and "North_Zone4"
            // without a trailing underscore or a bare "_Zone" gives null.
            var match = Regex.Match(
                containsKey.Trim(),
                @"^(.*_Zone\d+)_",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            if (!match.Success || match.Groups.Count < 2)
            {
                return null;
            }

            var zoneKey = match.Groups[1].Value;
            return string.IsNullOrWhiteSpace(zoneKey) ? null : zoneKey.Trim();
        }

        /// <summary>
        /// Parses the retry-round variable and clamps it: "0" gives 1, "25" gives 10, unset or
        /// "abc" gives 3.
        /// </summary>
        private static int ResolveDefinitionDeleteRetryRounds()
        {
            var raw = Environment.GetEnvironmentVariable("GARRIZO_FACADE_PURGE_DELETE_RETRY_ROUNDS");
            if (int.TryParse(raw, out var value))
            {
                if (value < 1) return 1;
                if (value > 10) return 10;
                return value;
            }

            // Default is 3 rounds: first pass + 2 retries.
            return 3;
        }

        /// <summary>
        /// True means strict: zone-targeted purges ignore instances without an owner or preview
        /// tag. Strict unless the include-untagged variable is 1, true, yes or on.
        /// </summary>
        private static bool IsStrictZoneTargetModeEnabled()
        {
            var raw = Environment.GetEnvironmentVariable("GARRIZO_FACADE_ZONE_PURGE_INCLUDE_UNTAGGED");
            if (string.IsNullOrWhiteSpace(raw))
            {
                return true;
            }

            raw = raw.Trim();
            if (string.Equals(raw, "1", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(raw, "true", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(raw, "yes", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(raw, "on", StringComparison.OrdinalIgnoreCase))
            {
                // Legacy compatibility mode: include untagged instances in zone-targeted purge.
                return false;
            }

            // Default hardening mode: zone-targeted purge only deletes instances with deterministic
            // zone ownership tags (managed/owner/detached zone keys).
            return true;
        }

        /// <summary>
        /// Prefers the owner tag and falls back to the preview tag, trimmed; null when the
        /// attributes are missing or neither tag is set.
        /// </summary>
        private static string ResolveInstanceOwnerZoneKey(InstanceObject instance)
        {
            if (instance?.Attributes == null)
            {
                return null;
            }

            var ownerZoneKey = GetAttributeTag(instance.Attributes, FacadeOwnershipOwnerZoneKey);
            if (!string.IsNullOrWhiteSpace(ownerZoneKey))
            {
                return ownerZoneKey.Trim();
            }

            var managedZoneKey = GetAttributeTag(instance.Attributes, FacadeOwnershipPreviewZoneKey);
            if (!string.IsNullOrWhiteSpace(managedZoneKey))
            {
                return managedZoneKey.Trim();
            }

            return null;
        }

        /// <summary>
        /// Combines two protection sources: ids marked with MarkBrokenFacadeDefinition whose
        /// definition still exists, and definitions used by instances whose link state is exactly
        /// "broken" and that are detached by attribute or by definition name. Stale marked ids are
        /// removed during the call.
        /// </summary>
        public static HashSet<Guid> GetProtectedBrokenFacadeDefinitionIds(RhinoDoc doc)
        {
            var result = new HashSet<Guid>();
            if (doc == null)
            {
                return result;
            }

            lock (_facadeStateLock)
            {
                if (_brokenFacadeDefinitionIdsByDoc.TryGetValue(doc.RuntimeSerialNumber, out var set))
                {
                    var stale = new List<Guid>();
                    foreach (var defId in set)
                    {
                        // Definitions are looked up while the state lock is held.
                        var def = doc.InstanceDefinitions.FindId(defId);
                        if (def == null || def.IsDeleted)
                        {
                            stale.Add(defId);
                            continue;
                        }

                        result.Add(defId);
                    }

                    for (var i = 0; i < stale.Count; i++)
                    {
                        set.Remove(stale[i]);
                    }

                    if (set.Count == 0)
                    {
                        _brokenFacadeDefinitionIdsByDoc.Remove(doc.RuntimeSerialNumber);
                    }
                }
            }

            // Protect detached blocks too. We no longer overwrite them, but delayed purge jobs
            // may still target old definition names from previous facade generations.
            var instances = doc.Objects.GetObjectList(ObjectType.InstanceReference);
            foreach (var obj in instances)
            {
                if (!(obj is InstanceObject inst))
                {
                    continue;
                }

                var linkState = GetAttributeTag(obj.Attributes, "GarriZo_FacadeLinkState");
                // Ordinal compare: only lowercase "broken" marks an instance, while the detach
                // value below ignores case.
                if (!string.Equals(linkState, "broken", StringComparison.Ordinal))
                {
                    continue;
                }

                var detachState = GetAttributeTag(obj.Attributes, FacadeDetachStateKey);
                var defName = inst.InstanceDefinition?.Name ?? string.Empty;
                var isDetached = string.Equals(detachState, FacadeDetachStateDetached, StringComparison.OrdinalIgnoreCase) ||
                                 defName.IndexOf(DetachedDefinitionNameTokenForProtection, StringComparison.OrdinalIgnoreCase) >= 0;
                if (!isDetached)
                {
                    continue;
                }

                if (inst.InstanceDefinition != null)
                {
                    result.Add(inst.InstanceDefinition.Id);
                }
            }

            return result;
        }

        /// <summary>
        /// Adds the id to the document's broken set; empty ids or a null document are ignored.
        /// </summary>
        public static void MarkBrokenFacadeDefinition(RhinoDoc doc, Guid definitionId)
        {
            if (doc == null || definitionId == Guid.Empty)
            {
                return;
            }

            lock (_facadeStateLock)
            {
                if (!_brokenFacadeDefinitionIdsByDoc.TryGetValue(doc.RuntimeSerialNumber, out var set))
                {
                    set = new HashSet<Guid>();
                    _brokenFacadeDefinitionIdsByDoc[doc.RuntimeSerialNumber] = set;
                }

                set.Add(definitionId);
            }
        }

        /// <summary>
        /// Forgets a document's queued keys and ids, broken marks and pending orphan sweep, then
        /// clears its reuse cache in FacadeOperation. Serial 0 is ignored. A deferred flush request
        /// for the document stays queued, and with empty queues it drains nothing.
        /// </summary>
        public static void ClearFacadeStateForDoc(uint docSerialNumber)
        {
            if (docSerialNumber == 0)
            {
                return;
            }

            lock (_facadeStateLock)
            {
                _brokenFacadeDefinitionIdsByDoc.Remove(docSerialNumber);
                _pendingFacadePurgeKeysByDoc.Remove(docSerialNumber);
                _pendingFacadePurgeDefinitionIdsByDoc.Remove(docSerialNumber);
            }

            lock (_deferredFacadeOrphanSweepLock)
            {
                _deferredFacadeOrphanSweepByDoc.Remove(docSerialNumber);
            }

            FacadeOperation.ClearDefinitionReuseCacheForDoc(docSerialNumber);
        }

        /// <summary>
        /// Starts a scoped facade purge profile. Records call statistics for all PurgeBlocksContainingAny
        /// invocations within the scope. Must be paired with EndFacadeSolvePurgeScope.
        /// </summary>
        public static int BeginFacadeSolvePurgeScope(string label)
        {
            // Ids start at 1, so 0 can mean no scope.
            var scopeId = Interlocked.Increment(ref _nextFacadePurgeScopeId);
            lock (_purgeStatsLock)
            {
                _facadePurgeStatsByScope[scopeId] = new FacadePurgeScopeStats();
            }
            // Raising the global count makes every flush and orphan sweep defer until all scopes
            // end.
            Interlocked.Increment(ref _activeFacadePurgeScopeCount);
            // Binds this scope to the current execution context; a nested Begin overwrites the id,
            // and End sets it to 0 rather than restoring an outer one.
            _activeFacadePurgeScopeId.Value = scopeId;
            return scopeId;
        }

        /// <summary>
        /// Reads the global count, so a scope open on any thread counts.
        /// </summary>
        public static bool HasActiveFacadeSolvePurgeScope => Volatile.Read(ref _activeFacadePurgeScopeCount) > 0;

        /// <summary>
        /// Ends a scoped facade purge profile and emits a profile log entry with call statistics.
        /// </summary>
        public static void EndFacadeSolvePurgeScope(int scopeId, string label)
        {
            // Removes the stats first; an unknown or already-ended id still decrements the count
            // and clears the context id but writes no log.
            FacadePurgeScopeStats stats;
            lock (_purgeStatsLock)
            {
                _facadePurgeStatsByScope.TryGetValue(scopeId, out stats);
                _facadePurgeStatsByScope.Remove(scopeId);
            }
            // The count never stays below zero even if End is called more often than Begin.
            if (Interlocked.Decrement(ref _activeFacadePurgeScopeCount) < 0)
            {
                Interlocked.Exchange(ref _activeFacadePurgeScopeCount, 0);
            }
            _activeFacadePurgeScopeId.Value = 0;

            if (stats == null)
            {
                return;
            }

            // Top five keys by call count and by total milliseconds.
            var topCalls = stats.CallsByContains
                .OrderByDescending(kvp => kvp.Value)
                .Take(5)
                .Select(kvp => $"{kvp.Key}:{kvp.Value}");

            var topDurations = stats.PurgeMsByContains
                .OrderByDescending(kvp => kvp.Value)
                .Take(5)
                .Select(kvp => $"{kvp.Key}:{kvp.Value}ms");

            AppendFacadePurgeProfileLog(
                $"[GarriZo][FacadePurge][Scope] label={label ?? "<none>"} scopeId={scopeId} " +
                $"calls={stats.CallCount} instancesDeleted={stats.InstancesDeleted} defsDeleted={stats.DefinitionsDeleted} " +
                $"matchedDefs={stats.MatchedDefinitionCount} protectedSkips={stats.ProtectedSkipCount} errors={stats.ErrorCount} " +
                $"purgeElapsedMs={stats.PurgeElapsedMs} topCalls={string.Join(",", topCalls)} topDurations={string.Join(",", topDurations)}");
        }

        /// <summary>
        /// Adds one call's counts to the context's open scope; does nothing outside a scope or
        /// after the scope ended. A blank key is recorded as "&lt;empty&gt;".
        /// </summary>
        private static void RecordFacadePurgeCall(
            string contains,
            int instancesDeleted,
            int definitionsDeleted,
            int matchedDefinitions,
            int protectedSkips,
            bool error)
        {
            var scopeId = _activeFacadePurgeScopeId.Value;
            if (scopeId <= 0)
            {
                return;
            }

            lock (_purgeStatsLock)
            {
                if (!_facadePurgeStatsByScope.TryGetValue(scopeId, out var stats))
                {
                    return;
                }

                stats.CallCount++;
                stats.InstancesDeleted += instancesDeleted;
                stats.DefinitionsDeleted += definitionsDeleted;
                stats.MatchedDefinitionCount += matchedDefinitions;
                stats.ProtectedSkipCount += protectedSkips;
                if (error)
                {
                    stats.ErrorCount++;
                }

                var key = string.IsNullOrWhiteSpace(contains) ? "<empty>" : contains;
                if (!stats.CallsByContains.ContainsKey(key))
                {
                    stats.CallsByContains[key] = 0;
                }

                stats.CallsByContains[key]++;
            }
        }

        /// <summary>
        /// Negative durations count as 0, and the key is trimmed before recording, unlike in
        /// RecordFacadePurgeCall.
        /// </summary>
        private static void RecordFacadePurgeTiming(string contains, long elapsedMs)
        {
            if (elapsedMs < 0)
            {
                elapsedMs = 0;
            }

            var scopeId = _activeFacadePurgeScopeId.Value;
            if (scopeId <= 0)
            {
                return;
            }

            lock (_purgeStatsLock)
            {
                if (!_facadePurgeStatsByScope.TryGetValue(scopeId, out var stats))
                {
                    return;
                }

                stats.PurgeElapsedMs += elapsedMs;

                var key = string.IsNullOrWhiteSpace(contains) ? "<empty>" : contains.Trim();
                if (!stats.PurgeMsByContains.ContainsKey(key))
                {
                    stats.PurgeMsByContains[key] = 0;
                }

                stats.PurgeMsByContains[key] += elapsedMs;
            }
        }

        /// <summary>
        /// Appends one timestamped line to the profile log when a log location is configured, and
        /// otherwise writes nothing. Any I/O failure is swallowed.
        /// </summary>
        private static void AppendFacadePurgeProfileLog(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                return;
            }

            try
            {
                // "O" gives a round-trip ISO 8601 timestamp with offset.
                var line = $"{DateTimeOffset.Now:O} {message}{Environment.NewLine}";

                var logPath = Environment.GetEnvironmentVariable("GARRIZO_EXPORT_PROFILE_LOG_PATH");
                string resolvedPath = null;

                if (!string.IsNullOrWhiteSpace(logPath))
                {
                    var trimmed = logPath.Trim();
                    // A path that exists as a directory or has no extension is treated as a
                    // directory: "logs" becomes "logs/facade-purge-profile.log", while "run.txt"
                    // is used as the file itself.
                    var isDirectory = Directory.Exists(trimmed) ||
                                      string.IsNullOrWhiteSpace(Path.GetExtension(trimmed));
                    resolvedPath = isDirectory
                        ? Path.Combine(trimmed, "facade-purge-profile.log")
                        : trimmed;
                }
                else
                {
                    // When GARRIZO_E2E_REPORT_PATH is set (benchmark/e2e runs),
                    // always write the purge profile log so benchmark extraction can
                    // find definitionsDeleted, instancesDeleted, need_frame_update, etc.
                    var e2eReportPath = Environment.GetEnvironmentVariable("GARRIZO_E2E_REPORT_PATH");
                    if (!string.IsNullOrWhiteSpace(e2eReportPath))
                    {
                        // Without an explicit log path, the log goes into the report path's
                        // directory, or the application base directory when the report path has
                        // none.
                        var reportDir = Path.GetDirectoryName(e2eReportPath);
                        if (string.IsNullOrWhiteSpace(reportDir))
                        {
                            reportDir = AppDomain.CurrentDomain.BaseDirectory ?? ".";
                        }
                        resolvedPath = Path.Combine(reportDir, "facade-purge-profile.log");
                    }
                    else
                    {
                        return;
                    }
                }

                var directory = Path.GetDirectoryName(resolvedPath);
                if (!string.IsNullOrWhiteSpace(directory))
                {
                    // Creates missing folders before appending.
                    Directory.CreateDirectory(directory);
                }

                ReleaseLog.AppendAllText(resolvedPath, line, Encoding.UTF8);
            }
            catch
            {
                // best effort only
            }
        }

        /// <summary>
        /// Deletes only definitions that nothing references, never instances. Keys are normalised,
        /// narrowed to zone-scoped keys when a target zone is known, matched as substrings of
        /// definition names, and the matches are deleted from the highest index down when
        /// unreferenced and unprotected. DefinitionsScanned counts matched live, unprotected
        /// definitions; any exception yields (0, 0).
        /// </summary>
        public static (int DefinitionsScanned, int DefinitionsDeleted) PurgeUnusedDefinitionsContainingAny(
            RhinoDoc? doc,
            IEnumerable<string>? containsKeys,
            ISet<Guid>? protectedDefinitionIds = null,
            IEnumerable<string>? explicitTargetZoneKeys = null)
        {
            if (doc == null)
            {
                return (0, 0);
            }

            if (containsKeys == null)
            {
                return (0, 0);
            }

            var keys = containsKeys
                .Where(k => !string.IsNullOrWhiteSpace(k))
                .Select(k => k.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (keys.Count == 0)
            {
                return (0, 0);
            }

            try
            {
                var table = doc.InstanceDefinitions;
                if (table == null || table.Count == 0)
                {
                    return (0, 0);
                }

                var comparer = StringComparison.OrdinalIgnoreCase;
                var targetZoneKeys = BuildTargetZoneKeySet(keys, explicitTargetZoneKeys);

                // Safety: if we cannot resolve an owner zone from the key set, fall back to key-only filtering.
                var strictZoneKeys = targetZoneKeys.Count > 0
                    ? keys.Where(k => targetZoneKeys.Any(zone => !string.IsNullOrWhiteSpace(zone) && k.IndexOf(zone + "_", comparer) >= 0)).ToList()
                    : keys;

                // Zones known but no key contains "<zone>_", such as explicit zone "B_Zone3" with
                // key "Other_": nothing is purged.
                if (strictZoneKeys.Count == 0)
                {
                    return (0, 0);
                }

                // Definition names are zone-scoped (e.g., Building_Zone44_Tower_...). Filter by that exact token
                // so neighboring-zone duplicate IDs are not deleted during a target zone purge.
                var matchedDefIdx = new HashSet<int>();

                for (int i = 0; i < table.Count; i++)
                {
                    var def = table[i];
                    if (def == null || !def.IsValid || def.IsDeleted)
                    {
                        continue;
                    }

                    if (protectedDefinitionIds != null && protectedDefinitionIds.Contains(def.Id))
                    {
                        continue;
                    }

                    var defName = def.Name;
                    if (string.IsNullOrWhiteSpace(defName))
                    {
                        continue;
                    }

                    var defMatched = false;
                    for (int k = 0; k < strictZoneKeys.Count; k++)
                    {
                        if (defName.IndexOf(strictZoneKeys[k], comparer) >= 0)
                        {
                            defMatched = true;
                            break;
                        }
                    }

                    if (defMatched)
                    {
                        matchedDefIdx.Add(i);
                    }
                }

                if (matchedDefIdx.Count == 0)
                {
                    return (0, 0);
                }

                // Computed once for the call, so a nested definition freed by deleting its unused
                // parent here is still seen as referenced and waits for a later purge.
                var referencedDefIds = BuildReferencedDefinitionIdSet(doc);

                int definitionsScanned = 0;
                int definitionsDeleted = 0;

                // Highest index first.
                var orderedUnique = matchedDefIdx
                    .OrderByDescending(i => i)
                    .ToList();

                for (int i = 0; i < orderedUnique.Count; i++)
                {
                    int matchIdx = orderedUnique[i];
                    if (matchIdx < 0 || matchIdx >= table.Count)
                    {
                        continue;
                    }

                    var def = table[matchIdx];
                    if (def == null || !def.IsValid || def.IsDeleted)
                    {
                        continue;
                    }

                    if (protectedDefinitionIds != null && protectedDefinitionIds.Contains(def.Id))
                    {
                        continue;
                    }

                    definitionsScanned++;

                    if (!referencedDefIds.Contains(def.Id))
                    {
                        bool deleted;
                        try
                        {
                            deleted = table.Delete(matchIdx, ignoreReferences: false, quiet: true);
                        }
                        catch
                        {
                            deleted = table.Delete(matchIdx, ignoreReferences: false, quiet: true);
                        }

                        if (deleted)
                        {
                            definitionsDeleted++;
                        }
                    }
                }

                return (definitionsScanned, definitionsDeleted);
            }
            catch
            {
                // ignore failures
            }

            return (0, 0);
        }

        /// <summary>
        /// Same unreferenced-only deletion as the name-based purge, but selecting definitions by
        /// id; empty ids are dropped and duplicates collapse. Protected ids are skipped before
        /// lookup, and DefinitionsScanned counts live definitions found. Any exception yields (0,
        /// 0).
        /// </summary>
        public static (int DefinitionsScanned, int DefinitionsDeleted) PurgeUnusedDefinitionsByIds(
            RhinoDoc doc,
            IEnumerable<Guid> definitionIds,
            ISet<Guid> protectedDefinitionIds = null)
        {
            if (doc == null || definitionIds == null)
            {
                return (0, 0);
            }

            try
            {
                var ids = new HashSet<Guid>(definitionIds.Where(id => id != Guid.Empty));
                if (ids.Count == 0)
                {
                    return (0, 0);
                }

                var table = doc.InstanceDefinitions;
                if (table == null || table.Count == 0)
                {
                    return (0, 0);
                }

                var referencedDefIds = BuildReferencedDefinitionIdSet(doc);

                int definitionsScanned = 0;
                int definitionsDeleted = 0;

                foreach (var targetId in ids)
                {
                    if (protectedDefinitionIds != null && protectedDefinitionIds.Contains(targetId))
                    {
                        continue;
                    }

                    var def = table.FindId(targetId);
                    if (def == null || def.IsDeleted || !def.IsValid)
                    {
                        continue;
                    }

                    definitionsScanned++;

                    if (referencedDefIds.Contains(def.Id))
                    {
                        continue;
                    }

                    var defIdx = def.Index;
                    if (defIdx < 0 || defIdx >= table.Count)
                    {
                        continue;
                    }

                    bool deleted;
                    try
                    {
                        deleted = table.Delete(defIdx, ignoreReferences: false, quiet: true);
                    }
                    catch
                    {
                        deleted = table.Delete(defIdx, ignoreReferences: false, quiet: true);
                    }

                    if (deleted)
                    {
                        definitionsDeleted++;
                    }
                }

                return (definitionsScanned, definitionsDeleted);
            }
            catch
            {
                return (0, 0);
            }
        }

        //EVENT HANDLING METHODS

        public void onTableEvent(object sender, EventArgs e)
        {
            // Subscribed to the static RhinoDoc.LayerTableEvent, so a layer change in any open
            // document refreshes the stored colours from this instance's layers.
            SetMassingColours();
            SetFacadeColours();
        }

        //METHODS FOR HANDLING LAYER CREATION

        public void InitializeForDoc(RhinoDoc doc)
        {
            // Binds to doc and builds its layers. Calling again with the same document does
            // nothing; a different document first runs TearDown. Order matters: the root must
            // exist before Massing and Facade are parented to it, and the layers must exist before
            // their colours are read.
            if (doc == null)
            {
                return;
            }

            if (_isInitialized && ReferenceEquals(_doc, doc))
            {
                return;
            }

            if (_isInitialized && !ReferenceEquals(_doc, doc))
            {
                TearDown();
            }

            _doc = doc;
            _isTornDown = false;

            EnsureGarriZoRootLayer();
            CreateMassingLayers();
            CreateFacadeLayers();

            SetMassingColours();
            SetFacadeColours();

            _onLayerTableEvent = onTableEvent;
            // The handler is attached after the layers exist, so onTableEvent reads bound layers.
            RhinoDoc.LayerTableEvent += _onLayerTableEvent;

            _isInitialized = true;
        }

        public void TearDown()
        {
            // Only the first call after InitializeForDoc does work. Layers stay in the document;
            // only this instance's references, caches and event subscription are dropped.
            if (_isTornDown)
            {
                return;
            }

            _isTornDown = true;

            if (_onLayerTableEvent != null)
            {
                RhinoDoc.LayerTableEvent -= _onLayerTableEvent;
            }

            _onLayerTableEvent = null;

            GarriZoLayer = null;
            MassingLayer = null;
            MassingPodiumLayer = null;
            MassingTowerLayer = null;
            FacadeLayer = null;
            FacadePodiumLayer = null;
            FacadeTowerLayer = null;
            FacadeManagedLayer = null;
            FacadeDetachedLayer = null;
            GlassLayer = null;
            ConcreteLayer = null;
            MetalLayer = null;
            WindowGlassLayer = null;
            BalconyGlassLayer = null;
            SpandrelPanelLayer = null;
            MullionLayer = null;
            FinLayer = null;
            BalconyLayer = null;
            FloorPlateLayer = null;
            RoofLayer = null;
            RailingLayer = null;
            OffsetPanelLayer = null;
            OffsetVerticalLayer = null;
            OffsetHorizontalLayer = null;
            UnassignedLayer = null;
            _facadePodiumElementLayers.Clear();
            _facadeTowerElementLayers.Clear();

            _doc = null;
            _isInitialized = false;
        }

        [Obsolete("Use TearDown instead.")]
        public void TearDownDocument()
        {
            // Obsolete alias that calls TearDown.
            TearDown();
        }

        private void EnsureGarriZoRootLayer()
        {
            // Finds the root layer by name or adds it in black, then collapses it; GarriZoLayer
            // stays null if adding fails.
            var doc = _doc;
            if (doc == null)
            {
                return;
            }

            Layer layer = doc.Layers.FindName("GarriZo");
            if (layer == null)
            {
                int layerIndex = doc.Layers.Add("GarriZo", Color.Black);
                if (layerIndex >= 0)
                {
                    layer = doc.Layers[layerIndex];
                }
            }

            GarriZoLayer = layer;

            if (GarriZoLayer != null)
            {
                GarriZoLayer.IsExpanded = false;
            }
        }

        public void SetMassingColours()
        {

            // Copies colours back from the massing layers, so a colour the user sets there is used
            // for later creations; does nothing until all three are bound.
            if (MassingLayer == null || MassingTowerLayer == null || MassingPodiumLayer == null)
            {
                return;
            }

            MassingTowerColour = MassingTowerLayer.Color;
            MassingPodiumColour = MassingPodiumLayer.Color;

        }

        public void SetFacadeColours()
        {

            // The four source layers are aliases for Tower element layers, so these colours come
            // from Tower's Window Glass, Balconies, Mullions and Unassigned layers.
            if (GlassLayer == null || ConcreteLayer == null || MetalLayer == null || UnassignedLayer == null)
            {
                return;
            }

            GlassColour = GlassLayer.Color;
            ConcreteColour = ConcreteLayer.Color;
            MetalColour = MetalLayer.Color;
            UnassignedColour = UnassignedLayer.Color;
        }

        public void CreateMassingLayers()
        {
            // Requires GarriZoLayer to be bound, as EnsureGarriZoRootLayer does first in
            // InitializeForDoc, since it is dereferenced below. Existing layers are found by name
            // anywhere in the tree and reparented; they keep their colours.
            var doc = _doc;
            if (doc == null)
            {
                return;
            }

            if (doc.Layers.FindName("Massing") == null)
            {
                doc.Layers.Add("Massing", Color.Black);
            }

            MassingLayer = doc.Layers.FindName("Massing");
            MassingLayer.ParentLayerId = (GarriZoLayer.Id);
            MassingLayer.IsExpanded = false;

            if (doc.Layers.FindName("Massing Podiums") == null)
            {
                doc.Layers.Add("Massing Podiums", MassingPodiumColour);
            }

            MassingPodiumLayer = doc.Layers.FindName("Massing Podiums");

            if (doc.Layers.FindName("Massing Towers") == null)
            {
                doc.Layers.Add("Massing Towers", MassingTowerColour);
            }

            MassingTowerLayer = doc.Layers.FindName("Massing Towers");

            MassingPodiumLayer.ParentLayerId = (MassingLayer.Id);
            MassingTowerLayer.ParentLayerId = (MassingLayer.Id);

        }

        /// <summary>
        /// Finds or creates Facade under the root and Podium and Tower under Facade, then rebuilds
        /// both scope caches with thirteen element layers each and points the public element
        /// properties at the Tower copies. EnsureScopedFacadeHierarchyCore also calls it to repair
        /// the tree, and like CreateMassingLayers it needs GarriZoLayer bound.
        /// </summary>
        public void CreateFacadeLayers()
        {
            var doc = _doc;
            if (doc == null)
            {
                return;
            }

            if (doc.Layers.FindName("Facade") == null)
            {
                doc.Layers.Add("Facade", Color.Black);
            }

            FacadeLayer = doc.Layers.FindName("Facade");
            FacadeLayer.ParentLayerId = (GarriZoLayer.Id);
            FacadeLayer.IsExpanded = false;
            FacadePodiumLayer = EnsureChildLayer("Podium", Color.Black, FacadeLayer);
            FacadeTowerLayer = EnsureChildLayer("Tower", Color.Black, FacadeLayer);

            // Looked up only; these are null when absent.
            FacadeManagedLayer = doc.Layers.FindName("Facade Managed");
            FacadeDetachedLayer = doc.Layers.FindName("Facade Detached");

            _facadePodiumElementLayers.Clear();
            _facadeTowerElementLayers.Clear();

            // Colours apply only to newly created layers and come from the current colour
            // properties, which may have been refreshed from an earlier set of layers.
            EnsureScopedFacadeElementLayer("Window Glass", GlassColour);
            EnsureScopedFacadeElementLayer("Balcony Glass", GlassColour);
            EnsureScopedFacadeElementLayer("Spandrel Panels", MetalColour);
            EnsureScopedFacadeElementLayer("Mullions", MetalColour);
            EnsureScopedFacadeElementLayer("Fins", MetalColour);
            EnsureScopedFacadeElementLayer("Balconies", ConcreteColour);
            EnsureScopedFacadeElementLayer("Floor Plates", ConcreteColour);
            EnsureScopedFacadeElementLayer("Roofs", ConcreteColour);
            EnsureScopedFacadeElementLayer("Railings", MetalColour);
            EnsureScopedFacadeElementLayer("Offset Panels", MetalColour);
            EnsureScopedFacadeElementLayer("Offset Vertical Elements", MetalColour);
            EnsureScopedFacadeElementLayer("Offset Horizontal Elements", MetalColour);
            EnsureScopedFacadeElementLayer("Unassigned", UnassignedColour);

            // Every key is present after the calls above, so the indexer does not throw, but a
            // value may be null when creation failed.
            WindowGlassLayer = _facadeTowerElementLayers["Window Glass"];
            BalconyGlassLayer = _facadeTowerElementLayers["Balcony Glass"];
            SpandrelPanelLayer = _facadeTowerElementLayers["Spandrel Panels"];
            MullionLayer = _facadeTowerElementLayers["Mullions"];
            FinLayer = _facadeTowerElementLayers["Fins"];
            BalconyLayer = _facadeTowerElementLayers["Balconies"];
            FloorPlateLayer = _facadeTowerElementLayers["Floor Plates"];
            RoofLayer = _facadeTowerElementLayers["Roofs"];
            RailingLayer = _facadeTowerElementLayers["Railings"];
            OffsetPanelLayer = _facadeTowerElementLayers["Offset Panels"];
            OffsetVerticalLayer = _facadeTowerElementLayers["Offset Vertical Elements"];
            OffsetHorizontalLayer = _facadeTowerElementLayers["Offset Horizontal Elements"];
            UnassignedLayer = _facadeTowerElementLayers["Unassigned"];

            // Legacy aliases kept for existing operation paths being migrated one family at a time.
            GlassLayer = WindowGlassLayer;
            // ConcreteLayer follows Tower Balconies and MetalLayer Tower Mullions, which is where
            // SetFacadeColours reads those colours.
            ConcreteLayer = BalconyLayer;
            MetalLayer = MullionLayer;
        }
    }
}
