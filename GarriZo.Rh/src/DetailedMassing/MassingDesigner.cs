/*
 * Keeps the list of building views for the massing tool and turns their podium and tower geometry
 * into preview data drawn by a BrepPreviewConduit. Geometry goes from each massing's current,
 * violating, pending and wire breps and meshes into a per-building MassingPreviewBundle, cached by
 * building Id. RecomposeConduitFromPreviewCache then copies the cached bundles into the conduit in
 * list order and asks for a redraw. SolveMassing queues a rebuild: results are computed off the UI
 * thread, applied on the UI thread, and then every preview is refreshed. Shared floor tags are
 * held in document units, handed to each building as cloned inherited tags, and saved in
 * millimetres.
 */
using System.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using GarriZo;
using GarriZo.Core;
using GarriZo.Core.Validation;
using GarriZo.DetailedMassing;
using GarriZo.DetailedMassing.StateManagement;
using GarriZo.Execution;
using GarriZo.Rh;
using GarriZo.Rh.MassingUI;
using GarriZo.Visualization;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
namespace GarriZo.DetailedMassing
{
    /// <summary>
    /// Manages multiple buildings in a dual-level architecture.
    /// Each BuildingMassing contains one PodiumMassing and multiple TowerMassing.
    /// </summary>
    public class MassingDesigner
    {
        /// <summary>
        /// Only stored and restored by this class, through PluginToSaveData and
        /// MassingDesignerFromSaveData.
        /// </summary>
        public bool EnableDiffPreview { get; set; }
        /// <summary>
        /// Starts true, and is restored as true when the save data has no value.
        /// </summary>
        public bool EnableDimensionPreview { get; set; } = true;
        /// <summary>
        /// Raised once by UpdateSharedFloorTags, after every building has taken the new tags.
        /// </summary>
        public event EventHandler SharedFloorTagsChanged;

        /// <summary>
        /// Held in active document units. It may be empty until GetSharedFloorTagsOrDefault fills
        /// it with defaults.
        /// </summary>
        public List<BuildingFloorTagDefinition> SharedFloorTags { get; set; } = new List<BuildingFloorTagDefinition>();
        public BrepPreviewConduit Conduit { get; set; }
        /// <summary>
        /// Set by TearDown and cleared by InitializeForDoc. UpdateText and SetDisplayColours return
        /// at once while it is set.
        /// </summary>
        private bool _isTornDown;
        /// <summary>
        /// The handler delegates are kept in fields so that the same instances can be unhooked by
        /// TearDown. They are recreated in InitializeForDoc after TearDown nulls them.
        /// </summary>
        private EventHandler _onIdle;
        private EventHandler<LayerTableEventArgs> _onLayerTable;
        /// <summary>
        /// Preview cache with one bundle per building, keyed by BuildingMassing.Id. Because the key
        /// is the Id, renumbering buildings without rebuilding the previews leaves bundles filed
        /// under stale Ids.
        /// </summary>
        private readonly Dictionary<int, MassingPreviewBundle> _previewByBuildingId = new Dictionary<int, MassingPreviewBundle>();
        public LayerUtils LayerUtils { get; set; }
        public List<BuildingMassingView> BuildingViews { get; set; } = new List<BuildingMassingView>();
        /// <summary>
        /// Returns one GeometrySnapshot per brep: its accurate bounding-box corners and its face
        /// count. Each entry is labelled with the building name plus the massing name, and the
        /// podium falls back to "Podium" when it has no name.
        /// </summary>
        public List<GeometrySnapshot> Snapshot()
        {
            var snapshot = new List<GeometrySnapshot>();
            // Iterates a copy of BuildingViews, so views added to or removed from the list during
            // the loop do not disturb it.
            var views = BuildingViews != null ? new List<BuildingMassingView>(BuildingViews) : new List<BuildingMassingView>();
            foreach (var v in views)
            {
                var building = v?.Model;
                if (building == null) continue;
                // Podium
                var podiumV = v?.PodiumMassingView;
                if (podiumV?.Model?.CurrentBreps != null)
                {
                    foreach (var brep in podiumV.Model.CurrentBreps)
                    {
                        // The true argument asks for a tight bounding box rather than a quick,
                        // looser one.
                        var bb = brep.GetBoundingBox(true);
                        snapshot.Add(new GeometrySnapshot(
                            $"{building.Name} {building.PodiumMassing?.Name ?? "Podium"}",
                            bb.Min.X, bb.Min.Y, bb.Min.Z,
                            bb.Max.X, bb.Max.Y, bb.Max.Z,
                            brep.Faces?.Count ?? 0));
                    }
                }

                if (v?.TowerMassingViews != null)
                {
                    foreach (var tv in v.TowerMassingViews)
                    {
                        if (tv?.Model?.CurrentBreps != null)
                        {
                            foreach (var brep in tv.Model.CurrentBreps)
                            {
                                var bb = brep.GetBoundingBox(true);
                                snapshot.Add(new GeometrySnapshot(
                                    $"{building.Name} {tv.Model.Name}",
                                    bb.Min.X, bb.Min.Y, bb.Min.Z,
                                    bb.Max.X, bb.Max.Y, bb.Max.Z,
                                    brep.Faces?.Count ?? 0));
                            }
                        }
                    }
                }

            }

            return snapshot;
        }

        /// <summary>
        /// Both colour handlers are subscribed right away. The Idle one removes itself inside
        /// SetDisplayColours after its first successful run.
        /// </summary>
        public MassingDesigner(LayerUtils layerUtils)
        {
            LayerUtils = layerUtils;
            Conduit = new BrepPreviewConduit("Massing");
            _onIdle = SetDisplayColours;
            RhinoApp.Idle += _onIdle;
            _onLayerTable = SetDisplayColours;
            RhinoDoc.LayerTableEvent += _onLayerTable;
        }

        /// <summary>
        /// Fills an empty or null SharedFloorTags with the default floor system's tags. The default
        /// floor height is 3000 mm passed through the millimetre-to-document-unit conversion. The
        /// result is stored, so later calls return the same list.
        /// </summary>
        public List<BuildingFloorTagDefinition> GetSharedFloorTagsOrDefault()
        {
            if (SharedFloorTags == null || SharedFloorTags.Count == 0)
            {
                SharedFloorTags = FloorSystemDefinition.CreateDefault(DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits(3000)).Tags;
            }

            return SharedFloorTags;
        }

        /// <summary>
        /// Replaces the shared tags with clones of the non-null entries that have a non-blank key,
        /// so later edits by the caller do not reach the designer's list. Every building then has
        /// its inherited and local tags rebuilt, and the event is raised at the end.
        /// </summary>
        public void UpdateSharedFloorTags(IEnumerable<BuildingFloorTagDefinition> tags, IReadOnlyDictionary<string, string> renameMap = null)
        {
            SharedFloorTags = tags?
                .Where(x => x != null && !string.IsNullOrWhiteSpace(x.Key))
                .Select(x => x.Clone())
                .ToList() ?? new List<BuildingFloorTagDefinition>();

            // Works on a copy of the view list, as Snapshot does.
            var views = BuildingViews != null ? new List<BuildingMassingView>(BuildingViews) : new List<BuildingMassingView>();
            for (int i = 0; i < views.Count; i++)
            {
                var view = views[i];
                var building = view?.Model;
                if (building == null)
                {
                    continue;
                }

                // Each building gets its own clones, so editing one building's inherited tags does
                // not change the shared list or another building's tags.
                building.FloorSystem.InheritedTags = SharedFloorTags
                    .Where(x => x != null)
                    .Select(x => x.Clone())
                    .ToList();
                // Recomputes the building's local tags against the new shared set, which keeps
                // only what GetLocalOverrideTags treats as an override.
                building.FloorSystem.Tags = FloorSystemDefinition.GetLocalOverrideTags(building.FloorSystem.Tags, SharedFloorTags);

                // Tag references in floor assignments are rewritten only when a rename map is
                // given. The map goes from old key to new key, and both the podium and every tower
                // are updated.
                if (renameMap != null && renameMap.Count > 0)
                {
                    building.PodiumMassing?.RewireFloorAssignmentTagReferences(renameMap);
                    for (int j = 0; j < building.TowerMassing.Count; j++)
                    {
                        building.TowerMassing[j]?.RewireFloorAssignmentTagReferences(renameMap);
                    }
                }

                view.RefreshFloorSystemDisplay();
            }

            // Fired after the loop, so listeners see every building already updated.
            SharedFloorTagsChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Rebuilds only the conduit's text labels from the models, one per visible podium or tower
        /// of a visible building. The labels sit at ResolveLabelAnchorPoint. A hidden building
        /// contributes no labels even when its podium or towers are marked visible.
        /// </summary>
        public void UpdateText()
        {
            if (_isTornDown)
            {
                return;
            }

            Conduit.PreviewTexts.Clear();
            var views = BuildingViews != null ? new List<BuildingMassingView>(BuildingViews) : new List<BuildingMassingView>();
            foreach (var v in views)
            {
                var building = v?.Model;
                if (building == null) continue;
                if (building.IsVisible)
                {
                    var podium = building.PodiumMassing;
                    if (podium != null && podium.IsVisible)
                    {
                        var point = ResolveLabelAnchorPoint(podium);
                        Conduit.AddText(point, podium.Name);
                    }

                    foreach (var tower in building.TowerMassing)
                    {
                        if (tower.IsVisible)
                        {
                            var point = ResolveLabelAnchorPoint(tower);
                            Conduit.AddText(point, tower.Name);
                        }
                    }
                }
            }

            // The redraw is sent through FormUiHelpers' UI-thread invoke, and it is skipped when
            // the plugin has no current document.
            FormUiHelpers.InvokeOnUiThreadSafe("MassingDesigner.UpdatePreview.Redraw", () =>
            {
                RhinoDoc doc = GarriZoPlugin.Instance?.CurrentDocument;
                if (doc == null) return;
                doc.Views.Redraw();
            });
        }

        /// <summary>
        /// Builds the persisted form of the designer and returns null for a null designer. Floor
        /// tag heights are converted from document units to millimetres, so the saved values do not
        /// depend on the document's unit system. The window position and size are stored as passed,
        /// with defaults of 100, 100, 800 and 600.
        /// </summary>
        public static MassingPluginData PluginToSaveData(MassingDesigner designer, int formX = 100, int formY = 100, int formWidth = 800, int formHeight = 600)
        {
            if (designer != null)
            {
                var save = new MassingPluginData
                {
                    Buildings = designer.BuildingViews.Select(x => BuildingMassing.BuildingToSaveData(x.Model)).ToList()
                };
                save.SharedFloorTags = designer.SharedFloorTags?
                    .Where(x => x != null)
                    .Select(x => new BuildingFloorTagSaveData { Key = x.Key, Height = DocumentUnitUtils.ConvertActiveDocumentUnitsToMillimeters(x.Height) })
                    .ToList() ?? new List<BuildingFloorTagSaveData>();
                save.FormX = formX;
                save.FormY = formY;
                save.FormWidth = formWidth;
                save.FormHeight = formHeight;
                save.EnableDiffPreview = designer.EnableDiffPreview;
                save.EnableDimensionPreview = designer.EnableDimensionPreview;
                return save;
            }
            return null;
        }

        /// <summary>
        /// Reverses PluginToSaveData. With a null save it returns a designer with the diff preview
        /// off, the dimension preview on, default floor tags and no buildings.
        /// </summary>
        public static MassingDesigner MassingDesignerFromSaveData(MassingPluginData save, LayerUtils layerUtils)
        {
            var designer = new MassingDesigner(layerUtils);
            // The comparison with true treats a missing save, and so a null value, as false.
            designer.EnableDiffPreview = save?.EnableDiffPreview == true;
            designer.EnableDimensionPreview = save?.EnableDimensionPreview ?? true;
            // Saved heights are in millimetres and are converted back to document units. Entries
            // with a blank key are dropped.
            designer.SharedFloorTags = save?.SharedFloorTags?
                .Where(x => x != null && !string.IsNullOrWhiteSpace(x.Key))
                .Select(x => new BuildingFloorTagDefinition
                {
                    Key = x.Key,
                    Height = DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits(x.Height)
                })
                .ToList() ?? new List<BuildingFloorTagDefinition>();
            // When no usable tags were saved, the same 3000 mm default used by
            // GetSharedFloorTagsOrDefault is applied.
            if (designer.SharedFloorTags.Count == 0)
            {
                designer.SharedFloorTags = FloorSystemDefinition.CreateDefault(DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits(3000)).Tags;
            }

            if (save == null)
            {
                return designer;
            }

            foreach (var data in save.Buildings)
            {
                var building = BuildingMassing.BuildingFromSaveData(data);
                // Each loaded building gets cloned inherited tags and recomputed local overrides,
                // the same steps UpdateSharedFloorTags performs.
                building.FloorSystem.InheritedTags = designer.GetSharedFloorTagsOrDefault()
                    .Where(x => x != null)
                    .Select(x => x.Clone())
                    .ToList();
                building.FloorSystem.Tags = FloorSystemDefinition.GetLocalOverrideTags(building.FloorSystem.Tags, designer.SharedFloorTags);
                var view = new BuildingMassingView(building, false);
                designer.BuildingViews.Add(view);
            }
            return designer;
        }

        /// <summary>
        /// Merges the shared tags (defaulted if empty) with the building's local tags through
        /// FloorSystemDefinition.GetEffectiveTags. Null is passed for the local tags when the
        /// building has no floor system, and a null building gives an empty list.
        /// </summary>
        public List<BuildingFloorTagDefinition> GetEffectiveTagsForBuilding(BuildingMassing building)
        {
            if (building == null)
            {
                return new List<BuildingFloorTagDefinition>();
            }

            return FloorSystemDefinition.GetEffectiveTags(GetSharedFloorTagsOrDefault(), building.FloorSystem?.Tags);
        }

        /// <summary>
        /// Undoes the effects of TearDown for a new document. It clears the torn-down flag,
        /// restores LayerUtils from the plugin if it was nulled, recreates any nulled handler
        /// delegates and rehooks them. A null document leaves everything unchanged.
        /// </summary>
        public void InitializeForDoc(RhinoDoc doc)
        {
            if (doc == null)
            {
                return;
            }
            _isTornDown = false;
            if (LayerUtils == null)
            {
                LayerUtils = GarriZoPlugin.Instance.LayerUtils;
            }
            if (_onIdle == null)
            {
                _onIdle = SetDisplayColours;
            }
            DesignerLifecycleHelpers.RehookIdle(_onIdle);
            if (_onLayerTable == null)
            {
                _onLayerTable = SetDisplayColours;
            }
            DesignerLifecycleHelpers.RehookLayerTable(_onLayerTable);
        }

        /// <summary>
        /// The flag makes repeated calls harmless. It is set first, so handlers that fire while
        /// teardown is running return early. Handlers are unhooked before their fields are nulled,
        /// because unhooking needs the same delegate instances. Views are torn down, the conduit is
        /// replaced by what TearDownConduit returns, and the preview cache is emptied.
        /// </summary>
        public void TearDown()
        {
            if (_isTornDown)
            {
                return;
            }
            _isTornDown = true;
            DesignerLifecycleHelpers.UnhookIdle(_onIdle);
            _onIdle = null;
            DesignerLifecycleHelpers.UnhookLayerTable(_onLayerTable);
            _onLayerTable = null;
            DesignerLifecycleHelpers.TearDownViews(BuildingViews, view => view?.TearDown());
            var conduit = Conduit;
            Conduit = DesignerLifecycleHelpers.TearDownConduit(conduit);
            LayerUtils = null;
            _previewByBuildingId.Clear();
        }

        /// <summary>
        /// Ignores its arguments and forwards to SetDisplayColours, which does not use them either.
        /// </summary>
        public void OnLayerTableEvent(object sender, EventArgs e)
        {
            SetDisplayColours(null, null);
        }

        /// <summary>
        /// Copies the tower and podium layer colours onto the conduit and redraws. While the tower
        /// layer is missing it returns before unsubscribing, so the Idle hook keeps retrying on
        /// each idle pass until the layer exists.
        /// </summary>
        public void SetDisplayColours(object sender, EventArgs e)
        {
            if (_isTornDown)
            {
                return;
            }
            if (LayerUtils == null || LayerUtils.MassingTowerLayer == null)
            {
                return;
            }
            // Removing the method group works on the stored delegate because delegates compare
            // equal by target and method. After this line the colours are refreshed only on layer
            // table events, unless the handler is rehooked.
            RhinoApp.Idle -= SetDisplayColours;
            Conduit.TowerColour = LayerUtils.MassingTowerLayer.Color;
            Conduit.PodiumColour = LayerUtils.MassingPodiumLayer.Color;
            RhinoDoc doc = GarriZoPlugin.Instance?.CurrentDocument;
            if (doc == null) return;
            doc.Views.Redraw();
        }

        /// <summary>
        /// Sets each building's Id to its index in BuildingViews. Null entries still use up an
        /// index: for [A, null, B], A gets 0 and B gets 2. Rebuild the previews afterwards, because
        /// the cache is keyed by these Ids.
        /// </summary>
        public void UpdateBuildingIds()
        {
            var views = BuildingViews != null ? new List<BuildingMassingView>(BuildingViews) : new List<BuildingMassingView>();
            for (int i = 0; i < views.Count; i++)
            {
                var building = views[i]?.Model;
                if (building != null)
                {
                    building.Id = i;
                }
            }
        }

        /// <summary>
        /// Builds one building's preview. An invisible or missing building gives an empty bundle,
        /// and once cached, that empty bundle removes the building from the conduit. For each
        /// visible massing the bundle gets paired wires and solid meshes, optional wire-only breps,
        /// and a name label, all mirrored when the massing has a mirror display transform.
        /// </summary>
        private MassingPreviewBundle BuildPreviewBundle(BuildingMassingView buildingView)
        {
            var bundle = new MassingPreviewBundle();
            BuildingMassing building = buildingView?.Model;
            if (building == null || !building.IsVisible)
            {
                return bundle;
            }

            var podium = building.PodiumMassing;
            if (podium != null && podium.IsVisible)
            {
                // Two material tags are resolved: the base tag for normal geometry and "preview"
                // for violating geometry. Each gets "_dim" when ResolvePreviewMaterialTag says so.
                string podiumTag = ResolvePreviewMaterialTag("podium", podium);
                string violatingTag = ResolvePreviewMaterialTag("preview", podium);
                List<Brep> podiumBreps = podium.CurrentBreps;
                List<Tuple<Mesh, string>> podiumMeshes = new List<Tuple<Mesh, string>>();
                List<Tuple<Mesh, string>> podiumMeshSource = new List<Tuple<Mesh, string>>();
                // With violating geometry present, the violating breps and meshes are drawn with
                // the violating tag, the pending breps and meshes with the podium tag, and the
                // wire breps as wires only. Otherwise only the current geometry is drawn.
                if (podium.ViolatingBreps != null && podium.ViolatingBreps.Count > 0)
                {
                    podiumBreps = podium.ViolatingBreps;
                    foreach (var mesh in podium.ViolatingMeshes)
                    {
                        podiumMeshes.Add(Tuple.Create(mesh, violatingTag));
                    }
                    foreach (var mesh in podium.PendingMeshes)
                    {
                        podiumMeshSource.Add(Tuple.Create(mesh, podiumTag));
                    }
                    // AppendSolid pairs breps with meshes by index, so ViolatingBreps[i] must
                    // match ViolatingMeshes[i], and PendingBreps[i] must match PendingMeshes[i].
                    AppendSolid(bundle, BuildMirroredBrepTuples(
                            podiumBreps.Select(o => Tuple.Create(o, violatingTag)).ToList(),
                            podium),
                        BuildMirroredMeshTuples(podiumMeshes, podium));
                    AppendSolid(bundle, BuildMirroredBrepTuples(
                            podium.PendingBreps.Select(o => Tuple.Create(o, podiumTag)).ToList(),
                            podium),
                        BuildMirroredMeshTuples(podiumMeshSource, podium));
                    if (podium.WireBreps != null && podium.WireBreps.Count > 0)
                    {
                        bundle.WiresOnly.AddRange(BuildMirroredBrepTuples(
                            podium.WireBreps.Select(o => Tuple.Create(o, violatingTag)).ToList(),
                            podium));
                    }
                }
                else
                {
                    foreach (Mesh m in podium.CurrentMeshes)
                    {
                        podiumMeshes.Add(Tuple.Create(m, podiumTag));
                    }
                    AppendSolid(bundle, BuildMirroredBrepTuples(
                            podiumBreps.Select(o => Tuple.Create(o, podiumTag)).ToList(),
                            podium),
                        BuildMirroredMeshTuples(podiumMeshes, podium));
                }

                // The label uses the same mirror transform as the geometry, so it stays over the
                // mirrored shape.
                var podiumTextPoint = ResolveLabelAnchorPoint(podium);
                podiumTextPoint = TransformPointIfMirrored(podiumTextPoint, podium);
                bundle.Texts.Add(Tuple.Create(podiumTextPoint, podium.Name));
            }

            // Towers follow the same violating, pending or current rules as the podium, and null
            // or hidden towers are skipped.
            foreach (var tower in building.TowerMassing)
            {
                if (tower == null || !tower.IsVisible)
                {
                    continue;
                }

                var towerTag = ResolvePreviewMaterialTag("tower", tower);
                string violatingTag = ResolvePreviewMaterialTag("preview", tower);
                List<Brep> breps = tower.CurrentBreps;
                List<Tuple<Mesh, string>> meshes = new List<Tuple<Mesh, string>>();
                List<Tuple<Mesh, string>> meshSource = new List<Tuple<Mesh, string>>();
                if (tower.ViolatingBreps != null && tower.ViolatingBreps.Count > 0)
                {
                    breps = tower.ViolatingBreps;
                    foreach (var mesh in tower.ViolatingMeshes)
                    {
                        meshes.Add(Tuple.Create(mesh, violatingTag));
                    }
                    foreach (var mesh in tower.PendingMeshes)
                    {
                        meshSource.Add(Tuple.Create(mesh, towerTag));
                    }
                    AppendSolid(bundle, BuildMirroredBrepTuples(
                            breps.Select(o => Tuple.Create(o, violatingTag)).ToList(),
                            tower),
                        BuildMirroredMeshTuples(meshes, tower));
                    AppendSolid(bundle, BuildMirroredBrepTuples(
                            tower.PendingBreps.Select(o => Tuple.Create(o, towerTag)).ToList(),
                            tower),
                        BuildMirroredMeshTuples(meshSource, tower));
                    if (tower.WireBreps != null && tower.WireBreps.Count > 0)
                    {
                        bundle.WiresOnly.AddRange(BuildMirroredBrepTuples(
                            tower.WireBreps.Select(o => Tuple.Create(o, violatingTag)).ToList(),
                            tower));
                    }
                }
                else
                {
                    foreach (Mesh m in tower.CurrentMeshes)
                    {
                        meshes.Add(Tuple.Create(m, towerTag));
                    }
                    AppendSolid(bundle, BuildMirroredBrepTuples(
                            breps.Select(o => Tuple.Create(o, towerTag)).ToList(),
                            tower),
                        BuildMirroredMeshTuples(meshes, tower));
                }

                var towerTextPoint = ResolveLabelAnchorPoint(tower);
                towerTextPoint = TransformPointIfMirrored(towerTextPoint, tower);
                bundle.Texts.Add(Tuple.Create(towerTextPoint, tower.Name));
            }

            return bundle;
        }

        /// <summary>
        /// Appends "_dim" to the base tag when the massing's composite-operation preview scope is
        /// visible. For example, "tower" becomes "tower_dim".
        /// </summary>
        private static string ResolvePreviewMaterialTag(string baseTag, Massing massing)
        {
            if (CompositeOperationView.IsMassingPreviewScopeVisible(massing))
            {
                return baseTag + "_dim";
            }

            return baseTag;
        }

        /// <summary>
        /// Returns the centre of the union of the current breps' bounding boxes. If there are none,
        /// or none give a valid box, it falls back to the base plane origin raised by half the
        /// input breps' height. For input spanning Z 0 to 30, that adds 15 to the origin's Z. A
        /// null massing gives the world origin.
        /// </summary>
        private static Point3d ResolveLabelAnchorPoint(Massing massing)
        {
            if (massing == null)
            {
                return Point3d.Origin;
            }

            var currentBreps = massing.CurrentBreps;
            if (currentBreps != null && currentBreps.Count > 0)
            {
                // BoundingBox.Empty is invalid until a union adds a real box, so the IsValid check
                // catches lists that hold only nulls.
                var bb = BoundingBox.Empty;
                for (int i = 0; i < currentBreps.Count; i++)
                {
                    var brep = currentBreps[i];
                    if (brep != null)
                    {
                        bb.Union(brep.GetBoundingBox(true));
                    }
                }

                if (bb.IsValid)
                {
                    return bb.Center;
                }
            }

            var anchor = massing.BasePlane.Origin;
            var sourceBounds = BoundingBox.Empty;
            var inputBreps = massing.InputBreps;
            if (inputBreps != null)
            {
                for (int i = 0; i < inputBreps.Count; i++)
                {
                    var brep = inputBreps[i];
                    if (brep != null)
                    {
                        sourceBounds.Union(brep.GetBoundingBox(true));
                    }
                }
            }

            if (sourceBounds.IsValid)
            {
                anchor.Z += (sourceBounds.Max.Z - sourceBounds.Min.Z) * 0.5;
            }

            return anchor;
        }

        /// <summary>
        /// Adds brep and mesh pairs by index to PreviewWires and PreviewSolid, which keeps the two
        /// lists parallel. Extra items in the longer list are dropped: with 3 breps and 2 meshes,
        /// only the first 2 breps are added.
        /// </summary>
        private static void AppendSolid(MassingPreviewBundle bundle, List<Tuple<Brep, string>> breps, List<Tuple<Mesh, string>> meshes)
        {
            if (bundle == null || breps == null || meshes == null)
            {
                return;
            }

            int count = Math.Min(breps.Count, meshes.Count);
            for (int i = 0; i < count; i++)
            {
                bundle.PreviewWires.Add(breps[i]);
                bundle.PreviewSolid.Add(meshes[i]);
            }
        }

        /// <summary>
        /// Without a mirror transform this returns the source list itself rather than a copy. With
        /// one, each brep is duplicated before it is transformed, so the model's own breps are not
        /// moved. Null pairs or null breps are passed through unchanged.
        /// </summary>
        private static List<Tuple<Brep, string>> BuildMirroredBrepTuples(List<Tuple<Brep, string>> source, Massing massing)
        {
            if (source == null || source.Count == 0)
            {
                return new List<Tuple<Brep, string>>();
            }

            Transform mirrorTransform;
            if (massing == null || !massing.TryGetMirrorDisplayTransform(out mirrorTransform))
            {
                return source;
            }

            var result = new List<Tuple<Brep, string>>(source.Count);
            for (int i = 0; i < source.Count; i++)
            {
                var pair = source[i];
                if (pair == null || pair.Item1 == null)
                {
                    result.Add(pair);
                    continue;
                }

                var mirrored = pair.Item1.DuplicateBrep();
                mirrored.Transform(mirrorTransform);
                result.Add(Tuple.Create(mirrored, pair.Item2));
            }

            return result;
        }

        /// <summary>
        /// Mesh counterpart of BuildMirroredBrepTuples, with the same rules: the source list is
        /// returned when there is no mirror, duplicates are made before transforming, and null
        /// entries are kept.
        /// </summary>
        private static List<Tuple<Mesh, string>> BuildMirroredMeshTuples(List<Tuple<Mesh, string>> source, Massing massing)
        {
            if (source == null || source.Count == 0)
            {
                return new List<Tuple<Mesh, string>>();
            }

            Transform mirrorTransform;
            if (massing == null || !massing.TryGetMirrorDisplayTransform(out mirrorTransform))
            {
                return source;
            }

            var result = new List<Tuple<Mesh, string>>(source.Count);
            for (int i = 0; i < source.Count; i++)
            {
                var pair = source[i];
                if (pair == null || pair.Item1 == null)
                {
                    result.Add(pair);
                    continue;
                }

                var mirrored = pair.Item1.DuplicateMesh();
                mirrored.Transform(mirrorTransform);
                result.Add(Tuple.Create(mirrored, pair.Item2));
            }

            return result;
        }

        /// <summary>
        /// Point3d is a value type, so transforming the local copy leaves the caller's point alone.
        /// </summary>
        private static Point3d TransformPointIfMirrored(Point3d point, Massing massing)
        {
            Transform mirrorTransform;
            if (massing == null || !massing.TryGetMirrorDisplayTransform(out mirrorTransform))
            {
                return point;
            }

            var transformed = point;
            transformed.Transform(mirrorTransform);
            return transformed;
        }

        /// <summary>
        /// Writes the plugin state to the document only when asked. The preview methods call this
        /// once, at the end.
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
        /// Rebuilds the bundles of every building that has a model, using each model's Id, and by
        /// default saves state afterwards.
        /// </summary>
        public void UpdatePreview(bool persistState = true)
        {
            UpdatePreviewForBuildings(BuildingViews?.Where(b => b?.Model != null).Select(b => b.Model.Id), persistState);
        }

        /// <summary>
        /// Applies an incremental preview change. Duplicate Ids are ignored, and an Id in both
        /// lists is updated rather than removed: update [1,2] with remove [2,3] removes only 3.
        /// When both lists are empty, state may still be saved, but nothing is redrawn.
        /// </summary>
        public void ApplyPreviewDelta(
            IEnumerable<int> buildingIdsToUpdate = null,
            IEnumerable<int> buildingIdsToRemove = null,
            bool persistState = true)
        {
            var updateIds = buildingIdsToUpdate?.Distinct().ToList() ?? new List<int>();
            var removeIds = buildingIdsToRemove?.Distinct().ToList() ?? new List<int>();
            if (updateIds.Count > 0 && removeIds.Count > 0)
            {
                var updateSet = new HashSet<int>(updateIds);
                removeIds = removeIds.Where(id => !updateSet.Contains(id)).ToList();
            }

            if (updateIds.Count == 0 && removeIds.Count == 0)
            {
                PersistIfRequested(persistState);
                return;
            }

            for (int i = 0; i < removeIds.Count; i++)
            {
                _previewByBuildingId.Remove(removeIds[i]);
            }

            if (updateIds.Count > 0)
            {
                // persistState is forced to false here so that the state is saved only once, by
                // the call after this branch.
                UpdatePreviewForBuildings(updateIds, persistState: false);
            }
            else
            {
                // With removals only, no bundle needs rebuilding, but the conduit must still be
                // recomposed to drop the removed buildings.
                RecomposeConduitFromPreviewCache();
            }

            PersistIfRequested(persistState);
        }

        /// <summary>
        /// Maps Ids to views, with a later view winning when two share an Id. It first drops cache
        /// entries whose Id no longer exists, then rebuilds the requested bundles. A null Id list
        /// means every current building. A requested Id that has no view is removed from the cache.
        /// It finishes by recomposing the conduit and optionally saving state.
        /// </summary>
        public void UpdatePreviewForBuildings(IEnumerable<int> buildingIds, bool persistState = true)
        {
            var views = BuildingViews ?? new List<BuildingMassingView>();
            var viewsById = new Dictionary<int, BuildingMassingView>();
            for (int i = 0; i < views.Count; i++)
            {
                var view = views[i];
                var id = view?.Model?.Id;
                if (!id.HasValue)
                {
                    continue;
                }

                viewsById[id.Value] = view;
            }

            var currentIds = new HashSet<int>(viewsById.Keys);
            var removedIds = _previewByBuildingId.Keys.Where(id => !currentIds.Contains(id)).ToList();
            for (int i = 0; i < removedIds.Count; i++)
            {
                _previewByBuildingId.Remove(removedIds[i]);
            }

            var idsToUpdate = buildingIds ?? currentIds;
            foreach (var id in idsToUpdate)
            {
                if (!viewsById.TryGetValue(id, out var view) || view?.Model == null)
                {
                    _previewByBuildingId.Remove(id);
                    continue;
                }

                _previewByBuildingId[id] = BuildPreviewBundle(view);
            }

            RecomposeConduitFromPreviewCache();
            PersistIfRequested(persistState);
        }

        /// <summary>
        /// Clears the conduit and refills it from the cache in BuildingViews order. Buildings
        /// without a cached bundle are left out, so a cache entry is shown only while a view still
        /// carries that Id.
        /// </summary>
        private void RecomposeConduitFromPreviewCache()
        {
            Conduit.Clear();
            var views = BuildingViews ?? new List<BuildingMassingView>();
            for (int i = 0; i < views.Count; i++)
            {
                var buildingId = views[i]?.Model?.Id;
                if (!buildingId.HasValue || !_previewByBuildingId.TryGetValue(buildingId.Value, out var bundle) || bundle == null)
                {
                    continue;
                }

                Conduit.PreviewWires.AddRange(bundle.PreviewWires);
                Conduit.PreviewSolid.AddRange(bundle.PreviewSolid);
                Conduit.WiresOnly.AddRange(bundle.WiresOnly);
                Conduit.PreviewTexts.AddRange(bundle.Texts);
            }

            // The cached bounding box is reset after the preview geometry is replaced, before the
            // redraw is requested on the UI thread.
            Conduit.CachedBoundingBox = null;
            FormUiHelpers.InvokeOnUiThreadSafe("MassingDesigner.RecomposeConduitFromPreviewCache.Redraw", () =>
            {
                RhinoDoc doc = GarriZoPlugin.Instance?.CurrentDocument;
                doc?.Views.Redraw();
            });
        }

        /// <summary>
        /// Cached preview for one building. PreviewWires and PreviewSolid are filled in step by
        /// AppendSolid, so index i of each belongs to the same piece of geometry.
        /// </summary>
        private sealed class MassingPreviewBundle
        {
            public List<Tuple<Brep, string>> PreviewWires { get; } = new List<Tuple<Brep, string>>();
            public List<Tuple<Mesh, string>> PreviewSolid { get; } = new List<Tuple<Mesh, string>>();
            public List<Tuple<Brep, string>> WiresOnly { get; } = new List<Tuple<Brep, string>>();
            public List<Tuple<Point3d, string>> Texts { get; } = new List<Tuple<Point3d, string>>();
        }

        /// <summary>
        /// Starts a solve without waiting for it. The context dictionary tags both the run and the
        /// queued mutation, and it records the building count at the time of the call.
        /// </summary>
        public void SolveMassing()
        {
            var context = new Dictionary<string, object>
            {
                ["ReproScope"] = "MassingDesignerSolve",
                ["BuildingCount"] = BuildingViews?.Count ?? 0
            };
            ForgetHelper.Forget(
                MassingActionRunHelpers.RunAsync(
                    "MassingDesigner.SolveMassing",
                    token => EnqueueSolveMassingAsync(context),
                    context: context),
                "MassingDesigner.SolveMassing");
        }

        /// <summary>
        /// Enqueues <see cref="SolveMassingAsync"/> on the shared document-action broker as a coalesced mutation.
        /// </summary>
        private async Task EnqueueSolveMassingAsync(Dictionary<string, object> context)
        {
            // Queued under the designer's "Solve" action key with the CoalesceLatest duplicate
            // policy. The solve runs with the queue's token, not with the token from RunAsync.
            await MassingActionRunHelpers
                .EnqueueMassingComputeMutationAsync(
                    "MassingDesigner.SolveMassing.Queued",
                    MassingActionRunHelpers.BuildMassingDesignerActionKey("Solve"),
                    DocumentActionDuplicatePolicy.CoalesceLatest,
                    queueToken => SolveMassingAsync(queueToken),
                    context: context)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Runs in two phases. Off the UI thread, it computes a rebuild result for each live
        /// composite operation view, first the podium and then the towers of each building. On the
        /// UI thread, it applies all results and calls UpdatePreview, which also saves state.
        /// Cancellation is checked before each building and tower and once more before the UI
        /// phase, so after results are applied the run always completes.
        /// </summary>
        public async Task SolveMassingAsync(CancellationToken token)
        {
            ThreadSeparationGuard.ExpectBackground("MassingDesigner.SolveMassingAsync");
            var swTotal = Stopwatch.StartNew();
            long computeMs = 0;
            long uiInvokeMs = 0;
            long uiApplyResultsMs = 0;
            long uiUpdatePreviewMs = 0;
            var snapshots = new List<Tuple<CompositeOperationView, MassingRebuildResult>>();
            var swCompute = Stopwatch.StartNew();
            // Works on a copy of BuildingViews, so list changes made on the UI thread during the
            // compute phase do not affect this loop.
            var views = BuildingViews != null ? new List<BuildingMassingView>(BuildingViews) : new List<BuildingMassingView>();
            for (int i = 0; i < views.Count; i++)
            {
                if (token.IsCancellationRequested)
                {
                    return;
                }

                var v = views[i];
                if (v == null) continue;
                // Podium
                var podiumV = v.PodiumMassingView;
                if (podiumV?.CompositeOperationView != null && !podiumV.CompositeOperationView.IsTornDown)
                {
                    // Any exception from ComputeRebuild is swallowed, so a failing massing is
                    // simply left out of the snapshots and the other massings still rebuild.
                    try { snapshots.Add(Tuple.Create(podiumV.CompositeOperationView, podiumV.CompositeOperationView.ComputeRebuild(null))); } catch { }
                }

                if (v.TowerMassingViews != null)
                {
                    for (int j = 0; j < v.TowerMassingViews.Count; j++)
                    {
                        if (token.IsCancellationRequested)
                        {
                            return;
                        }

                        var tv = v.TowerMassingViews[j];
                        if (tv?.CompositeOperationView != null && !tv.CompositeOperationView.IsTornDown)
                        {
                            try { snapshots.Add(Tuple.Create(tv.CompositeOperationView, tv.CompositeOperationView.ComputeRebuild(null))); } catch { }
                        }
                    }
                }

            }
            swCompute.Stop();
            computeMs = swCompute.ElapsedMilliseconds;

            if (token.IsCancellationRequested)
            {
                return;
            }

            var swUiInvoke = Stopwatch.StartNew();
            // The timings are written inside the UI callback through captured locals, and they are
            // read only after the await, once the callback has finished.
            await FormUiHelpers.InvokeOnUiThreadAsync(() =>
            {
                var psw = Stopwatch.StartNew();
                for (int i = 0; i < snapshots.Count; i++)
                {
                    // False is passed to each ApplyRebuildResult, and the preview is then
                    // refreshed once for all buildings by UpdatePreview.
                    snapshots[i].Item1?.ApplyRebuildResult(snapshots[i].Item2, false);
                }
                psw.Stop();
                uiApplyResultsMs = psw.ElapsedMilliseconds;

                var uw = Stopwatch.StartNew();
                UpdatePreview();
                uw.Stop();
                uiUpdatePreviewMs = uw.ElapsedMilliseconds;
            }, "FormUiHelpers.InvokeOnUiThreadAsync").ConfigureAwait(false);
            swUiInvoke.Stop();
            uiInvokeMs = swUiInvoke.ElapsedMilliseconds;

            swTotal.Stop();
            // Builds a single profile line with the total, compute, UI-wait, apply and preview
            // timings, the snapshot count and the current action name, or "unknown" when there is
            // none.
            var actionName = ActionRunner.CurrentActionName ?? "unknown";
            var solveProfileLine =
                $"[GarriZo][MassingSolve][Profile] totalMs={swTotal.ElapsedMilliseconds} " +
                $"computeMs={computeMs} snapshots={snapshots.Count} uiInvokeMs={uiInvokeMs} " +
                $"uiApplyResultsMs={uiApplyResultsMs} uiUpdatePreviewMs={uiUpdatePreviewMs} actionName={actionName}";
            AppendMassingSolveProfileLog(solveProfileLine);
        }

        /// <summary>
        /// When <c>GARRIZO_E2E_REPORT_PATH</c> is set, appends the solve timings to a log file in the same folder as that path.
        /// </summary>
        private static void AppendMassingSolveProfileLog(string message)
        {
            // Writes nothing when the environment variable is unset, or when its value has no
            // directory part. For a report path of /tmp/e2e/report.json, the line goes to
            // /tmp/e2e/massing-solve-profile.log.
            if (string.IsNullOrWhiteSpace(message))
            {
                return;
            }

            // Any failure is swallowed, so profile logging can never make a solve fail.
            try
            {
                var reportPath = Environment.GetEnvironmentVariable("GARRIZO_E2E_REPORT_PATH");
                if (string.IsNullOrWhiteSpace(reportPath))
                {
                    return;
                }

                var dir = Path.GetDirectoryName(reportPath);
                if (string.IsNullOrWhiteSpace(dir))
                {
                    return;
                }

                // Each line starts with the local time in round-trip ("O") format.
                ReleaseLog.AppendAllText(Path.Combine(dir, "massing-solve-profile.log"), $"{DateTime.Now:O} {message}{Environment.NewLine}");
            }
            catch
            {
            }
        }
    }
}
