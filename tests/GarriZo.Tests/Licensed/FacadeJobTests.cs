/*
 * Drives the plug-in's Facade tab end to end. Each test opens a document through
 * BehindLicence.Open with its own floor solids, or five stacked 30 × 20 × 3.5 boxes when none are
 * given. It then clicks the form's buttons, applies saved designs or types into parameter boxes,
 * and after every such step waits in Settle until the plug-in is idle and the document's object
 * set has stopped changing. The assertions read three places that must agree: the designer's zone
 * models, the managed block instances in the document with their layers and bounding boxes, and
 * the PluginData JSON saved in the document's GarriZo strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Forms;
using GarriZo.Facade;
using GarriZo.Rh.FacadeUI;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;
using static GarriZo.Tests.Licensed.BehindLicence;

namespace GarriZo.Tests.Licensed
{
    /// <summary>
    /// The Facade tab's jobs (F1–F13), begun behind the licence on a document holding five stacked
    /// 30 × 20 floor solids of 3.5 m, driven through the panel's buttons and views.
    /// </summary>
    public class FacadeJobTests
    {
        /// <summary>
        /// Block instances sit directly on this layer, while the geometry inside their definitions
        /// sits on child layers such as Scope::Floor Plates, and unsolved floor wires sit on
        /// Scope::Unassigned.
        /// </summary>
        private const string Scope = "GarriZo::Facade::Tower";
        /// <summary>
        /// Both are set by OpenWithFloors. xUnit makes a new instance for each test, so they hold
        /// one test's document and the ids of its floor solids, in the order the solids were added.
        /// </summary>
        private RhinoDoc _doc;
        private List<Guid> _floors;

        private static FacadeForm Form => Plugin.FacadeForm;
        /// <summary>
        /// This reads the plug-in on every use because Open builds a new FacadeDesigner from save
        /// data for each document; a reference kept from an earlier test would be the previous
        /// document's designer.
        /// </summary>
        private static FacadeDesigner Designer => Plugin.FacadeDesigner;

        /// <summary>
        /// Floors passed in are added as given. With none, five 30 × 20 boxes are stacked, box i
        /// running from z = i × 3.5 to (i + 1) × 3.5, so the top is at 17.5, which F2 checks.
        /// </summary>
        private void OpenWithFloors(params Brep[] floors)
        {
            var ids = new List<Guid>();
            // Open runs the callback synchronously on the UI thread while creating the document,
            // so ids is complete once Open returns.
            _doc = Open(d =>
            {
                if (floors.Length > 0)
                    ids.AddRange(floors.Select(f => d.Objects.AddBrep(f)));
                else
                    for (var i = 0; i < 5; i++)
                        ids.Add(d.Objects.AddBrep(new BoundingBox(new Point3d(0, 0, i * 3.5), new Point3d(30, 20, (i + 1) * 3.5)).ToBrep()));
            });
            _floors = ids;
            // The person opens the Facade tab, which shows the facade preview; the panel's startup
            // refresh (600 ms after initialising) keeps the preview of the tab shown.
            Ui(() => Plugin.UnifiedMassingPanel.Tabs.SelectedIndex = 1);
            // Sleeping 700 ms lets the 600 ms startup refresh fall due before Settle starts
            // counting quiet passes.
            System.Threading.Thread.Sleep(700);
            // After the sleep, waiting here means every test starts from a fully solved and
            // unchanging document.
            Settle();
        }

        /// <summary>Pumps until the UI thread, the document action queue and the action runner are idle,
        /// and the document has stopped changing (the designer places a zone's blocks after a short
        /// debounce off the queue).</summary>
        private static void Settle()
        {
            // last starts at -1, so the first pass almost always counts as changed; at least one
            // more matching pass is needed before any pass can count.
            var last = -1;
            // BehindLicence.Settle asks this callback on every pass and returns true only after
            // three passes in a row where both the callback and the plug-in idle check hold. After
            // 60 s it returns false, the result is not used here, and the test goes on to its
            // assertions.
            BehindLicence.Settle(TimeSpan.FromSeconds(60), () =>
            {
                // XOR makes the hash independent of enumeration order, so it changes when ids are
                // added or removed, not when an object keeps its id. No current document gives 0.
                var objects = Plugin.CurrentDocument?.Objects.Aggregate(0, (h, o) => h ^ o.Id.GetHashCode()) ?? 0;
                var unchanged = objects == last;
                last = objects;
                // A pass counts only when the designer reports no facade work (a null designer
                // counts as not busy) and the object set matched the previous pass.
                return Plugin.FacadeDesigner?.IsFacadeBusy != true && unchanged;
            });
        }

        /// <summary>
        /// Only visible buttons are searched. First throws when none matches, which fails the test;
        /// the click runs on the UI thread and the solve it starts is waited for.
        /// </summary>
        private static void Press(Control root, Func<Button, bool> which)
        {
            Ui(() => Buttons(root).First(which).PerformClick());
            Settle();
        }

        /// <summary>
        /// This overload is for buttons the test already holds, such as the eye, remove and unlink
        /// buttons. It does not go through Buttons, so it does not check visibility.
        /// </summary>
        private static void Press(Button button)
        {
            Ui(() => button.PerformClick());
            Settle();
        }

        /// <summary>
        /// The selection is cleared first, so afterwards exactly the given ids are selected when
        /// the next button reads it.
        /// </summary>
        private void Select(IEnumerable<Guid> ids) => Ui(() =>
        {
            _doc.Objects.UnselectAll();
            foreach (var id in ids)
                _doc.Objects.Select(id);
        });

        /// <summary>+ Building, then + Facade Zone from the picked floor solids.</summary>
        private FacadeZoneView NewZone(params Brep[] floors)
        {
            OpenWithFloors(floors);
            Press(Form, b => b.Text.Contains("Building"));
            Select(_floors);
            Press(Form, b => b.Text.Contains("Facade Zone"));
            // Both Single calls assert that there is exactly one building with exactly one zone at
            // this point; F3 and F4 add more after this returns.
            return Designer.BuildingFacadeViews.Single().FacadeZoneViews.Single();
        }

        /// <summary>Clicks Apply on the saved design card of that name under a saved-design list.</summary>
        private static void ApplySaved(Expander list, string name)
        {
            // Buttons skips controls that are not visible, so the list is expanded and settled
            // before its Apply buttons are searched.
            Ui(() => list.Expanded = true);
            Settle();
            Ui(() =>
            {
                // The card is the first GroupBox under the list holding a Label whose text equals
                // name exactly. With no match First throws and the test fails.
                var card = Descendants(list).OfType<GroupBox>().First(g => Descendants(g).OfType<Label>().Any(l => l.Text == name));
                Buttons(card).First(b => b.Text == "Apply").PerformClick();
            });
            Settle();
        }

        /// <summary>
        /// This returns every block instance, managed or detached; ManagedBlocks keeps only those
        /// the designer still counts as its preview.
        /// </summary>
        private List<InstanceObject> Blocks() => Ui(() => _doc.Objects.OfType<InstanceObject>().ToList());

        private List<InstanceObject> ManagedBlocks() => Ui(() => Blocks().Where(Designer.IsManagedPreviewObject).ToList());

        /// <summary>
        /// The full path reads like GarriZo::Facade::Tower::Floor Plates. It is looked up on the UI
        /// thread through the object's layer index.
        /// </summary>
        private string LayerOf(RhinoObject o) => Ui(() => _doc.Layers[o.Attributes.LayerIndex].FullPath);

        /// <summary>
        /// Definition names carry the operation's name. Tests match them with Contains, or in F6
        /// split them on '_'.
        /// </summary>
        private static string Definition(InstanceObject o) => o.InstanceDefinition.Name;

        [Fact]
        public void F1_AddBuilding_AddsAnEmptyFacadeBuilding()
        {
            OpenWithFloors();

            Press(Form, b => b.Text.Contains("Building"));

            // Adding a building gives one facade building with no zones.
            var building = Assert.Single(Designer.BuildingFacadeViews);
            Assert.Empty(building.Model.FacadeZones);
            // The Facade Zone button is looked up among visible buttons only, so this also shows
            // it is visible once a building exists.
            Assert.Contains(Buttons(Form), b => b.Text.Contains("Facade Zone"));
            // No save step is taken, so the add itself writes the empty building into the saved
            // JSON.
            Assert.Empty(Assert.Single(SavedData(_doc).FacadePluginData.BuildingFacades).FacadeZones);
        }

        [Fact]
        public void F2_AddFacadeZone_MakesAZoneOfThePickedFloorSolids()
        {
            var zone = NewZone().Model;

            // Assert.Equal on the lists checks order too: the zone keeps the five floors in the
            // order they were added. The top is at 17.5 = 5 × 3.5.
            Assert.Equal(5, zone.InputBreps.Count);
            Assert.Equal(_floors, zone.InputBrepGuids);
            Assert.Equal(17.5, zone.InputBoundingBox.Max.Z, 6);
            var saved = Assert.Single(Assert.Single(SavedData(_doc).FacadePluginData.BuildingFacades).FacadeZones);
            Assert.Equal(_floors, saved.InputBrepGuids);
            // With no operations yet, the solved zone previews its floors as managed wire solids.
            var wires = Ui(() => _doc.Objects.Where(o => o.ObjectType == ObjectType.Brep && Designer.IsManagedPreviewObject(o)).ToList());
            // The five wires are one per floor solid.
            Assert.Equal(5, wires.Count);
            Assert.All(wires, w => Assert.Equal(Scope + "::Unassigned", LayerOf(w)));
        }

        [Fact]
        public void F5_ApplySavedZoneDesign_SolvesTheZoneIntoBlocksOnTheFacadeLayers()
        {
            var zoneView = NewZone();

            ApplySaved(zoneView.SavedDesignExpander, "Balconies and Glazing");

            var zone = zoneView.Model;
            // The counts are taken per composite in CompositeOperations order: 4, 3 and 0
            // operations.
            Assert.Equal(new[] { 4, 3, 0 }, zone.CompositeOperations.Select(c => c.Operations.Count));
            Assert.DoesNotContain(zone.GetAllOperations(), op => op.HasIssue);
            var blocks = ManagedBlocks();
            Assert.NotEmpty(blocks);
            Assert.All(blocks, b => Assert.Equal(Scope, LayerOf(b)));
            // One floor plate per storey, each 200 mm thick at the storey's foot.
            var plates = blocks.Where(b => Definition(b).Contains("FloorPlates")).Select(b => b.Geometry.GetBoundingBox(true)).OrderBy(b => b.Min.Z).ToList();
            // Storey i's plate starts at i × 3.5, giving 0, 3.5, 7, 10.5 and 14. Rounding to 6
            // places absorbs floating error from the repeated 3.5 steps.
            Assert.Equal(new[] { 0, 3.5, 7, 10.5, 14 }, plates.Select(b => Math.Round(b.Min.Z, 6)));
            // Every definition's geometry lies on an element layer under the Tower scope.
            var elementLayers = Ui(() => blocks.Select(b => b.InstanceDefinition).Distinct()
                .SelectMany(d => d.GetObjects()).Select(LayerOf).Distinct().ToList());
            Assert.Contains(Scope + "::Floor Plates", elementLayers);
            Assert.All(elementLayers, l => Assert.StartsWith(Scope + "::", l));
            var saved = Assert.Single(Assert.Single(SavedData(_doc).FacadePluginData.BuildingFacades).FacadeZones);
            // SectionType tags tell which section each saved operation list belongs to.
            Assert.Contains(saved.FacadeOperations, c => c.Tag == GarriZo.UI.SectionType.Glazing);
        }

        [Fact]
        public void F6_ApplySavedPlateGlazingAndOffsetDesigns_SolvesEachSection()
        {
            var zoneView = NewZone();

            ApplySaved(zoneView.PlateSubview.SavedDesignExpander, "Floor Plates");
            ApplySaved(zoneView.GlazingSubview.SavedDesignExpander, "Alternating Width");
            ApplySaved(zoneView.OffsetSubview.SavedDesignExpander, "Offset Grid");

            var zone = zoneView.Model;
            // Floor Plates and Alternating Width add one operation each and Offset Grid adds four,
            // giving 1, 1 and 4.
            Assert.Equal(new[] { 1, 1, 4 }, zone.CompositeOperations.Select(c => c.Operations.Count));
            Assert.DoesNotContain(zone.GetAllOperations(), op => op.HasIssue);
            var blocks = ManagedBlocks();
            Assert.All(blocks, b => Assert.Equal(Scope, LayerOf(b)));
            // Splitting a name that starts GarriZo_Facade_ on '_' gives "GarriZo", "Facade", then
            // the operation, so index 2 is the operation's name and the grouping key.
            var layersByOperation = Ui(() => blocks.GroupBy(b => Definition(b).Split('_')[2])
                .ToDictionary(g => g.Key, g => g.Select(b => b.InstanceDefinition).Distinct().SelectMany(d => d.GetObjects()).Select(LayerOf).Distinct().OrderBy(l => l).ToList()));
            // Each operation's geometry sits on its own element layer.
            Assert.Equal(new[] { Scope + "::Floor Plates" }, layersByOperation["CreateFloorPlatesBlockOperation"]);
            Assert.Equal(new[] { Scope + "::Offset Panels" }, layersByOperation["OffsetSimplePanelOperation"]);
            Assert.Equal(new[] { Scope + "::Offset Vertical Elements" }, layersByOperation["OffsetVerticalColumns"]);
            Assert.Equal(new[] { Scope + "::Offset Horizontal Elements" }, layersByOperation["OffsetHorizontalElements"]);
            // The alternating glazing may use more than one layer, hence Contains for Window Glass
            // instead of Equal.
            Assert.Contains(Scope + "::Window Glass", layersByOperation["DivideWidthAlternatingOperation"]);
            var saved = Assert.Single(Assert.Single(SavedData(_doc).FacadePluginData.BuildingFacades).FacadeZones);
            // The saved zone keeps one entry per composite.
            Assert.Equal(3, saved.FacadeOperations.Count);
        }

        /// <summary>The XY extent of each managed block of an operation, shrunk by reach, storey by storey.</summary>
        private List<double[]> Footprints(string operation, double reach) => ManagedBlocks().Where(b => Definition(b).Contains(operation))
            .Select(b => b.Geometry.GetBoundingBox(true)).OrderBy(b => Math.Round(b.Min.Z, 3)).ThenBy(b => b.Min.X).ThenBy(b => b.Min.Y)
            .Select(b => new[] { b.Min.X + reach, b.Min.Y + reach, b.Max.X - reach, b.Max.Y - reach }.Select(v => Math.Round(v, 3)).ToArray()).ToList();

        /// <summary>
        /// Each storey's outline differs, so a plate or balcony taken from another storey's outline
        /// would give a different box for that storey.
        /// </summary>
        [Fact]
        public void F5_FloorsTurnedAgainstEachOther_EachGetsThePlateAndBalconyOfItsOwnOutline()
        {
            // An L-shaped floor and the same floor turned half a turn, then a 30 × 20 floor and the same
            // floor turned a quarter turn.
            var l = new[] { new Point3d(0, 0, 0), new Point3d(30, 0, 0), new Point3d(30, 8, 0), new Point3d(12, 8, 0), new Point3d(12, 20, 0), new Point3d(0, 20, 0), new Point3d(0, 0, 0) };
            var box = new[] { new Point3d(0, 0, 0), new Point3d(30, 0, 0), new Point3d(30, 20, 0), new Point3d(0, 20, 0), new Point3d(0, 0, 0) };
            // The map (x, y) → (30 − x, 20 − y) is a half turn about (15, 10) that keeps the floor
            // inside 0..30 × 0..20. The map (x, y) → (20 − y, x) is a quarter turn that makes the
            // 30 × 20 box 20 wide and 30 deep.
            var outlines = new[] { l, l.Select(p => new Point3d(30 - p.X, 20 - p.Y, 0)).ToArray(), box, box.Select(p => new Point3d(20 - p.Y, p.X, 0)).ToArray() };
            // Outline i is raised to z = i × 3.5 and extruded 3.5 with caps, so the zone's inputs
            // are four closed solids.
            var zoneView = NewZone(outlines.Select((o, i) => Extrusion.Create(new PolylineCurve(o.Select(p => new Point3d(p.X, p.Y, i * 3.5))), 3.5, true).ToBrep()).ToArray());

            ApplySaved(zoneView.SavedDesignExpander, "Balconies and Glazing");

            // Each storey's plate covers its own floor, and its balcony reaches 1.5 m past it all round.
            var floors = Ui(() => _floors.Select(id => _doc.Objects.FindId(id).Geometry.GetBoundingBox(true))
                .Select(b => new[] { b.Min.X, b.Min.Y, b.Max.X, b.Max.Y }).ToList());
            // With one plate per storey, Footprints' sort by rounded Min.Z puts the plates in the
            // same storey order as _floors.
            Assert.Equal(floors, Footprints("FloorPlates", 0));
            // A balcony 1.5 m past a floor spanning (0, 0) to (30, 20) spans (−1.5, −1.5) to
            // (31.5, 21.5). Adding 1.5 to the minimum and subtracting it from the maximum gives
            // the floor's box back.
            Assert.Equal(floors, Footprints("PlateOffsetBalcony", 1.5));
        }

        [Fact]
        public void F5_FloorsOfEqualPerimeter_EachBalconyGetsRailingsOfItsOwnShape()
        {
            // Four storeys of 100 m perimeter but different outline, so their balcony edges are
            // equally long.
            var sizes = new[] { (30, 20), (35, 15), (25, 25), (40, 10) };
            // The sides of each pair sum to 50, so every outline has a perimeter of 2 × 50 = 100 m
            // while the shapes differ.
            var zoneView = NewZone(sizes.Select((s, i) => new BoundingBox(new Point3d(0, 0, i * 3.5), new Point3d(s.Item1, s.Item2, (i + 1) * 3.5)).ToBrep()).ToArray());

            ApplySaved(zoneView.SavedDesignExpander, "Balconies and Glazing");
            // Each glass railing runs round the edge of its own storey's balcony.
            Assert.Equal(Footprints("PlateOffsetBalcony", 0), Footprints("SimpleRailing", 0));

            // After this plate design the top rail's box lies 25 mm outside its balcony piece on
            // every side, and the 0.025 reach takes that back off before comparing.
            ApplySaved(zoneView.PlateSubview.SavedDesignExpander, "Picket Balconies");
            // Each 25 mm top rail follows the edge of its own balcony piece.
            Assert.Equal(Footprints("MultiBalcony", 0), Footprints("PicketRailingTopRail", 0.025));
        }

        /// <summary>The 21 facade operations, as the registry names them.</summary>
        private static readonly string[] AllOperations =
        {
            "CreateFloorPlateBlockOperation", "PlateOffsetBlockBalcony", "SimpleRailingBlockOperation", "PicketRailingOperation",
            "PicketRailingTopRailOperation", "CreateRoofBlockOperation", "MultiBalconyOperation", "DivideWidthBlockOperation",
            "DivideWidthAlternatingOperation", "DivideWidthDynamicOperation", "PlanDynamicGlazingGridOperation",
            "GenerateWindowFramesFromGridPlanOperation", "GenerateSolidExtrusionFromGridPlanOperation", "SimpleMullionsBlockOperation",
            "SimpleFinOperation", "OffsetGridOperation", "OffsetGridCumulativeShiftOperation", "OffsetDynamicGridOperation",
            "OffsetSimplePanelOperation", "OffsetVerticalColumns", "OffsetHorizontalElements",
        };

        [Fact]
        public void SavedDesignLibrary_RunsAll21OperationsOnARealZone_EachEmittingItsElements()
        {
            var zoneView = NewZone();
            // This is a set of type names, so an operation emitting under several designs is
            // counted once.
            var emitted = new HashSet<string>();
            var sections = new[] { ("Mass", zoneView.SavedDesignExpander), ("Plate", zoneView.PlateSubview.SavedDesignExpander),
                ("Glazing", zoneView.GlazingSubview.SavedDesignExpander), ("Offset", zoneView.OffsetSubview.SavedDesignExpander) };

            foreach (var (folder, list) in sections)
            {
                // Every JSON file in the plug-in's Data/<section> folder is treated as a saved
                // design whose card label is the file name without its extension. The designs are
                // applied one after another to the same zone.
                foreach (var file in System.IO.Directory.GetFiles(System.IO.Path.Combine(Plugin.Path, "Data", folder), "*.json"))
                {
                    ApplySaved(list, System.IO.Path.GetFileNameWithoutExtension(file));
                    var operations = zoneView.Model.GetAllOperations();
                    Assert.DoesNotContain(operations, op => op.HasIssue);
                    // An operation counts when it placed block instances or, for the grid plan
                    // operation, planned at least one cell. For other types the ?. chain gives
                    // null, and null > 0 is false.
                    emitted.UnionWith(operations.Where(op => op.FacadeBlockInstances.Count > 0
                        || (op as GarriZo.Facade.Operations.PlanDynamicGlazingGridOperation)?.PlanSet.Plans.Sum(p => p.Cells.Count) > 0)
                        .Select(op => op.GetType().Name));
                }
            }

            // Comparing the sorted lists proves all 21 names were emitted and no other name was.
            Assert.Equal(AllOperations.OrderBy(n => n), emitted.OrderBy(n => n));
            // The grid plan's cells are what the two grid-plan operations build their frames and panels on.
            var glazing = zoneView.Model.GlazingOperations;
            ApplySaved(zoneView.GlazingSubview.SavedDesignExpander, "Planned Grid");
            // After Planned Grid is applied, indices 1 to 3 of the glazing composite are taken as
            // the grid plan and the two operations built on it. The cast throws if index 1 holds
            // another type.
            var cells = ((GarriZo.Facade.Operations.PlanDynamicGlazingGridOperation)glazing.Operations[1]).PlanSet.Plans.Sum(p => p.Cells.Count);
            // Each planned cell gives one block from each of the two following operations.
            Assert.Equal(cells, glazing.Operations[2].FacadeBlockInstances.Count);
            Assert.Equal(cells, glazing.Operations[3].FacadeBlockInstances.Count);
        }

        [Fact]
        public void F7_EditingAnOperationParameter_ResolvesTheZoneAndTheBlocksFollow()
        {
            var zoneView = NewZone();
            ApplySaved(zoneView.PlateSubview.SavedDesignExpander, "Floor Plates");
            var stack = zoneView.PlateSubview.ManualControlsExpander;
            Ui(() => stack.Expanded = true);
            Settle();

            // Type 0.35 into the plate's Thickness box (0.20 m) and move the focus on, as a person would.
            Ui(() =>
            {
                // The Thickness box is found by its shown text, 0.20, in metres with two decimals.
                // Single throws if any other box shows the same text, and Distinct drops a box
                // reached twice.
                var box = Descendants(stack).OfType<TextBox>().Distinct().Single(t => t.Text == "0.20");
                box.Focus();
                box.Text = "0.35";
                // Focus is moved to the form's first button after typing; the checks below show
                // the typed value was taken.
                Buttons(Form).First().Focus();
            });
            Settle();

            var plates = ManagedBlocks().Select(b => b.Geometry.GetBoundingBox(true)).OrderBy(b => b.Min.Z).ToList();
            Assert.Equal(5, plates.Count);
            // All five plates, not just some, must be 0.35 thick.
            Assert.All(plates, b => Assert.Equal(0.35, b.Max.Z - b.Min.Z, 6));
            var plate = Assert.Single(Assert.Single(Assert.Single(SavedData(_doc).FacadePluginData.BuildingFacades).FacadeZones).FacadeOperations
                .Where(c => c.Tag == GarriZo.UI.SectionType.Plate));
            // The saved JSON holds the thickness in millimetres, so 0.35 m is stored as 350.0.
            Assert.Contains("\"Thickness\":{\"Value\":350.0}", Newtonsoft.Json.JsonConvert.SerializeObject(plate));
        }

        [Fact]
        public void F7_ShiftingAlternatingWidths_MovesTheOddFloorsPanelsAlongTheEdge()
        {
            var zoneView = NewZone();
            ApplySaved(zoneView.PlateSubview.SavedDesignExpander, "Floor Plates");
            ApplySaved(zoneView.GlazingSubview.SavedDesignExpander, "Alternating Width");
            // Storey(n) lists the X starts of the alternating-width panels standing on storey n's
            // plate top, at n × 3.5 + 0.2.
            List<double> Storey(int floor) => PanelStarts("DivideWidthAlternatingOperation", floor);
            var before = new[] { Storey(0), Storey(1) };
            var stack = zoneView.GlazingSubview.ManualControlsExpander;
            Ui(() => stack.Expanded = true);
            Settle();

            Ui(() =>
            {
                // Single requires that exactly one box in the glazing controls shows 0.00; that
                // box is the shift.
                var box = Descendants(stack).OfType<TextBox>().Distinct().Single(t => t.Text == "0.00");
                box.Focus();
                box.Text = "0.25";
                Buttons(Form).First().Focus();
            });
            Settle();

            // The ground floor is the first odd floor: its panels move, the next floor's stay.
            Assert.NotEqual(before[0], Storey(0));
            // Storey 1's panel starts must stay identical to the list taken before the edit.
            Assert.Equal(before[1], Storey(1));
        }

        /// <summary>Where the panels an operation places on a storey start along X; they stand on the storey's 200 mm floor plate.</summary>
        private List<double> PanelStarts(string operation, int floor) => ManagedBlocks().Where(b => Definition(b).Contains(operation))
            .Select(b => b.Geometry.GetBoundingBox(true)).Where(b => Math.Abs(b.Min.Z - (floor * 3.5 + 0.2)) < 1e-6).Select(b => Math.Round(b.Min.X, 6)).OrderBy(x => x).ToList();

        [Fact]
        public void F7_ShiftingDynamicWidths_MovesEachFloorsPanelsByItsShift()
        {
            var zoneView = NewZone();
            ApplySaved(zoneView.PlateSubview.SavedDesignExpander, "Floor Plates");
            ApplySaved(zoneView.GlazingSubview.SavedDesignExpander, "Dynamic Width");
            // Starts()[f] lists the panel X starts of storey f, for f = 0 to 4.
            List<double>[] Starts() => Enumerable.Range(0, 5).Select(floor => PanelStarts("DivideWidthDynamicOperation", floor)).ToArray();
            var stack = zoneView.GlazingSubview.ManualControlsExpander;
            Ui(() => stack.Expanded = true);
            Settle();
            // Shift A, Shift B and Alt Shift show 0.00, in that order.
            void Type(int unedited, string text)
            {
                Ui(() =>
                {
                    // unedited indexes only the boxes still showing 0.00. After Shift A is set to
                    // 0.25, the remaining boxes are Shift B and Alt Shift, so Type(1, …) reaches
                    // Alt Shift.
                    var box = Descendants(stack).OfType<TextBox>().Distinct().Where(t => t.Text == "0.00").ElementAt(unedited);
                    box.Focus();
                    box.Text = text;
                    Buttons(Form).First().Focus();
                });
                Settle();
            }
            var before = Starts();

            // The pattern repeats every six floors: the ground floor takes Shift B, the fourth floor Shift A.
            Type(0, "0.25");
            var shifted = Starts();
            Assert.Equal(before[0], shifted[0]);
            // Index 3 is the fourth floor, which takes Shift A, so its panels move.
            Assert.NotEqual(before[3], shifted[3]);

            // Alt Shift adds to the shift of the even floors alone.
            Type(1, "0.25");
            var alternated = Starts();
            Assert.NotEqual(shifted[0], alternated[0]);
            // Storey 0 moves and storey 1 stays, so here the ground floor counts as one of the
            // even floors that Alt Shift reaches.
            Assert.Equal(shifted[1], alternated[1]);
        }

        /// <summary>
        /// The title is typed, then focus moves to the remove button; each caller settles
        /// afterwards.
        /// </summary>
        private static void Rename(GarriZo.Rh.DynamicUISection section, string title) => Ui(() =>
        {
            section.TitleTextBox.Focus();
            section.TitleTextBox.Text = title;
            section.RemoveButton.Focus();
        });

        /// <summary>
        /// Null and deleted table entries are skipped, so only definitions still live in the
        /// document are counted.
        /// </summary>
        private List<string> FacadeDefinitions() => Ui(() => _doc.InstanceDefinitions
            .Where(d => d != null && !d.IsDeleted && d.Name.StartsWith("GarriZo_Facade_")).Select(d => d.Name).ToList());

        [Fact]
        public void F4_RenameShowHideAndRemove_BuildingsAndZones()
        {
            var first = NewZone();
            var building = first.BuildingView;
            Select(_floors.Take(2));
            Press(Form, b => b.Text.Contains("Facade Zone"));
            // The second zone holds only the first two floors.
            var second = building.FacadeZoneViews[1];
            ApplySaved(first.PlateSubview.SavedDesignExpander, "Floor Plates");
            ApplySaved(second.PlateSubview.SavedDesignExpander, "Floor Plates");
            // Seven blocks are five plates from the first zone plus two from the second.
            Assert.Equal(7, ManagedBlocks().Count);

            Rename(building.Section, "Tower A");
            Settle();
            Rename(first.Section, "North");
            Settle();
            var saved = Assert.Single(SavedData(_doc).FacadePluginData.BuildingFacades);
            Assert.Equal("Tower A", saved.Title);
            // The second zone was not renamed, so its saved title is still its model's name.
            Assert.Equal(new[] { "North", second.Model.Name }, saved.FacadeZones.Select(z => z.Title));

            // The zone's and then the building's 👁 take their blocks out of the document and put them back.
            Press(first.Section.VisibilityButton);
            // Hiding the first zone leaves only the second zone's two blocks, and the saved zone
            // is marked not visible.
            Assert.Equal(2, ManagedBlocks().Count);
            Assert.False(SavedData(_doc).FacadePluginData.BuildingFacades[0].FacadeZones[0].IsVisible);
            Press(first.Section.VisibilityButton);
            Assert.Equal(7, ManagedBlocks().Count);
            Press(building.Section.VisibilityButton);
            // Hiding the building removes all seven blocks, and showing it again brings all seven
            // back.
            Assert.Empty(ManagedBlocks());
            Press(building.Section.VisibilityButton);
            Assert.Equal(7, ManagedBlocks().Count);

            // Removing a zone purges its blocks; removing the building purges the rest, definitions too.
            Press(first.Section.RemoveButton);
            // Removing the first zone leaves the second zone's two blocks and only that zone in
            // the model.
            Assert.Equal(2, ManagedBlocks().Count);
            Assert.Equal(new[] { second.Model }, building.Model.FacadeZones);
            Press(building.Section.RemoveButton);
            Assert.Empty(Designer.BuildingFacadeViews);
            // Blocks() counts every instance, not just managed ones, so nothing of the facade
            // remains in the document.
            Assert.Empty(Blocks());
            Assert.Empty(FacadeDefinitions());
            Assert.Empty(SavedData(_doc).FacadePluginData.BuildingFacades);
        }

        [Fact]
        public void Solve_AppliesTheColourProfilePickedInTheDropDown_ThenIsReadyAgain()
        {
            OpenWithFloors();

            // Dropdown index 1 is expected to give the Unique profile and index 0 the Normal one.
            foreach (var (index, profile) in new[] { (1, FacadeColorProfile.Unique), (0, FacadeColorProfile.Normal) })
            {
                Ui(() => Form.ColorProfileDropDown.SelectedIndex = index);
                // The Solve button reads Solve* after the dropdown changes and plain Solve once
                // the solve is done.
                Press(Form, b => b.Text == "Solve*");

                // CurrentProfile is static, so the profile chosen last (Normal) carries over to
                // later tests.
                Assert.Equal(profile, FacadeColorProfileRuntime.CurrentProfile);
                Assert.True(Ui(() => Buttons(Form).Single(b => b.Text == "Solve").Enabled));
            }
        }

        [Fact]
        public void F8_FacadePreviewEye_DeletesAndRecreatesTheManagedBlocks()
        {
            var zoneView = NewZone();
            ApplySaved(zoneView.PlateSubview.SavedDesignExpander, "Floor Plates");
            Assert.Equal(5, ManagedBlocks().Count);

            Press(Form.ToggleConduitButton);

            Assert.False(Designer.IsPreviewVisible);
            // The eye deletes every block from the document rather than hiding it.
            Assert.Empty(Blocks());
            // The button shows ○ while the preview is off and 👁 while it is on.
            Assert.Equal("○", Ui(() => Form.ToggleConduitButton.Text));

            Press(Form.ToggleConduitButton);

            Assert.True(Designer.IsPreviewVisible);
            // The recreated plates stand at the same storey heights as before.
            Assert.Equal(new[] { 0, 3.5, 7, 10.5, 14 }, ManagedBlocks().Select(b => Math.Round(b.Geometry.GetBoundingBox(true).Min.Z, 6)).OrderBy(z => z));
            Assert.Equal("👁", Ui(() => Form.ToggleConduitButton.Text));
        }

        [Fact]
        public void F3_ReplacingAZonesInputs_ResolvesOnTheNewSolids()
        {
            var zoneView = NewZone();
            ApplySaved(zoneView.PlateSubview.SavedDesignExpander, "Floor Plates");
            // A second building's zone 0 carries the same design (so the zones share definitions) and a detached copy.
            Press(Form, b => b.Text.Contains("Building"));
            Select(_floors);
            // Press is scoped to the second building's section view, so that building's own Facade
            // Zone button is clicked.
            Press(Designer.BuildingFacadeViews[1].Section.View, b => b.Text.Contains("Facade Zone"));
            var other = Designer.BuildingFacadeViews[1].FacadeZoneViews.Single();
            ApplySaved(other.PlateSubview.SavedDesignExpander, "Floor Plates");
            // One block of the other zone is unlinked, so kept holds its four managed blocks plus
            // the detached copy, five ids in all.
            Select(new[] { ZoneBlocks(other).First() });
            Press(Form.UnlinkSelectedButton);
            var kept = ZoneBlocks(other).Concat(Detached().Select(d => d.Id)).ToList();
            Assert.Equal(5, kept.Count);
            // These are three new 20 × 10 boxes, 4 m high, at x = 50 to 70, so the new plates
            // should start at z = 0, 4 and 8.
            var moved = Ui(() => Enumerable.Range(0, 3).Select(i => _doc.Objects.AddBrep(
                new BoundingBox(new Point3d(50, 0, i * 4.0), new Point3d(70, 10, (i + 1) * 4.0)).ToBrep())).ToList());
            Select(moved);

            Press(zoneView.Section.SetInputBrepsButton);

            Assert.Equal(moved, zoneView.Model.InputBrepGuids);
            // The second building's blocks and the detached copy are left out by id, leaving the
            // first zone's plates.
            var plates = ManagedBlocks().Where(b => !kept.Contains(b.Id)).Select(b => b.Geometry.GetBoundingBox(true)).OrderBy(b => b.Min.Z).ToList();
            Assert.Equal(new[] { 0.0, 4, 8 }, plates.Select(b => Math.Round(b.Min.Z, 6)));
            Assert.All(plates, b => Assert.True(b.Min.DistanceTo(new Point3d(50, 0, b.Min.Z)) < 1e-6 && Math.Abs(b.Max.X - 70) < 1e-6, b.ToString()));
            Assert.Equal(moved, Assert.Single(SavedData(_doc).FacadePluginData.BuildingFacades[0].FacadeZones).InputBrepGuids);
            // Every kept id still finds an object: the other building's blocks and the detached
            // copy survive the first zone's re-solve.
            Assert.All(kept, id => Assert.NotNull(Ui(() => _doc.Objects.FindId(id))));
        }

        [Fact]
        public void F3_ReplacingAZonesInputsWithSlightlyWiderSolids_TheRoofFollowsThem()
        {
            var zoneView = NewZone();
            ApplySaved(zoneView.PlateSubview.SavedDesignExpander, "Picket Balconies");
            // The replacement boxes are 0.4 m wider in X than the default floors, so the roof's
            // maximum X must reach 30.4.
            var wider = Ui(() => Enumerable.Range(0, 5).Select(i => _doc.Objects.AddBrep(
                new BoundingBox(new Point3d(0, 0, i * 3.5), new Point3d(30.4, 20, (i + 1) * 3.5)).ToBrep())).ToList());
            Select(wider);

            Press(zoneView.Section.SetInputBrepsButton);

            var roof = ManagedBlocks().Where(b => Definition(b).Contains("CreateRoofBlockOperation")).Select(b => b.Geometry.GetBoundingBox(true)).ToList();
            Assert.NotEmpty(roof);
            Assert.Equal(30.4, roof.Max(b => b.Max.X), 6);
        }

        /// <summary>
        /// Blocks are matched to a zone by the user string that ZoneKey's format reproduces.
        /// </summary>
        private List<Guid> ZoneBlocks(FacadeZoneView zoneView) =>
            ManagedBlocks().Where(b => b.Attributes.GetUserString("GarriZo_FacadeZoneKey") == ZoneKey(zoneView)).Select(b => b.Id).ToList();

        /// <summary>
        /// Detached copies are recognised by the link-state user string "broken".
        /// </summary>
        private List<InstanceObject> Detached() => Ui(() => Blocks().Where(b => b.Attributes.GetUserString("GarriZo_FacadeLinkState") == "broken").ToList());

        /// <summary>
        /// The key is the building's name, then "_Zone", then the zone's id.
        /// </summary>
        private static string ZoneKey(FacadeZoneView zoneView) => zoneView.Model.Building.Name + "_Zone" + zoneView.Model.Id;

        [Fact]
        public void F9_F10_UnlinkSelectedBlocks_ThenRelinkQueuedZones()
        {
            var zoneView = NewZone();
            ApplySaved(zoneView.PlateSubview.SavedDesignExpander, "Floor Plates");
            // These are the two lowest plates, storeys 0 and 1.
            var picked = ManagedBlocks().OrderBy(b => b.Geometry.GetBoundingBox(true).Min.Z).Take(2).ToList();
            Select(picked.Select(b => b.Id));

            Press(Form.UnlinkSelectedButton);

            // The picked blocks are now detached copies on their own definition, left where they were.
            var detached = Detached();
            Assert.Equal(2, detached.Count);
            Assert.All(detached, d => Assert.Contains("__detached_", Definition(d)));
            Assert.Equal(new[] { 0, 3.5 }, detached.Select(d => Math.Round(d.Geometry.GetBoundingBox(true).Min.Z, 6)).OrderBy(z => z));
            // Five minus the two unlinked leaves three managed blocks, and the zone is queued once
            // for relink.
            Assert.Equal(3, ManagedBlocks().Count);
            Assert.Equal(1, Designer.PendingRelinkZoneCount);
            Assert.True(Ui(() => Form.RelinkQueuedButton.Enabled));
            Assert.Equal(new[] { ZoneKey(zoneView) }, SavedData(_doc).FacadePluginData.PendingRelinkZoneKeys);

            // Relinking rebuilds the two missing managed plates and keeps the detached copies.
            Press(Form.RelinkQueuedButton);

            Assert.Equal(0, Designer.PendingRelinkZoneCount);
            Assert.Equal(5, ManagedBlocks().Count);
            Assert.Equal(2, Detached().Count);
            Assert.False(Ui(() => Form.RelinkQueuedButton.Enabled));
            Assert.Empty(SavedData(_doc).FacadePluginData.PendingRelinkZoneKeys);
        }

        [Fact]
        public void F11_AWholeZoneUnlinksAndRelinks()
        {
            var zoneView = NewZone();
            ApplySaved(zoneView.PlateSubview.SavedDesignExpander, "Floor Plates");
            // The zone's section shows ⊘ on both its unlink toggle and its remove button, so the
            // remove button is excluded explicitly.
            var toggle = Buttons(zoneView.Section.View).First(b => b.Text == "⊘" && b != zoneView.Section.RemoveButton);

            Press(toggle);

            // Unlinking the whole zone turns all five managed blocks into detached copies, and the
            // toggle then shows ↻.
            Assert.True(Designer.IsZoneFullyUnlinked(zoneView.Model));
            Assert.Empty(ManagedBlocks());
            Assert.Equal(5, Detached().Count);
            Assert.Equal("↻", Ui(() => toggle.Text));
            Assert.Equal(new[] { ZoneKey(zoneView) }, SavedData(_doc).FacadePluginData.FullyUnlinkedZoneKeys);

            Press(toggle);

            Assert.False(Designer.IsZoneFullyUnlinked(zoneView.Model));
            Assert.Equal(5, ManagedBlocks().Count);
            Assert.Equal("⊘", Ui(() => toggle.Text));
            Assert.Empty(SavedData(_doc).FacadePluginData.FullyUnlinkedZoneKeys);
        }

        [Fact]
        public void F12_ReplacingAManagedBlockInTheDocument_DetachesIt()
        {
            var zoneView = NewZone();
            ApplySaved(zoneView.PlateSubview.SavedDesignExpander, "Floor Plates");
            var top = ManagedBlocks().OrderBy(b => b.Geometry.GetBoundingBox(true).Min.Z).Last();

            // The person moves the top plate up by a metre.
            Ui(() => _doc.Objects.Transform(top.Id, Transform.Translation(0, 0, 1), true));
            // The pause lets the document events from the transform reach the designer before
            // settling starts.
            System.Threading.Thread.Sleep(300);
            Settle();

            var detached = Assert.Single(Detached());
            // The top plate started at 14 and moved up 1 m, so it now starts at 15.
            Assert.Equal(15, detached.Geometry.GetBoundingBox(true).Min.Z, 6);
            Assert.Equal(4, ManagedBlocks().Count);
            // No managed block stands above 14.5, so the top storey's slot is not refilled while
            // the zone waits for relink.
            Assert.DoesNotContain(ManagedBlocks(), b => b.Geometry.GetBoundingBox(true).Min.Z > 14.5);
            Assert.Equal(1, Designer.PendingRelinkZoneCount);
            Assert.Equal(new[] { ZoneKey(zoneView) }, SavedData(_doc).FacadePluginData.PendingRelinkZoneKeys);
        }

        [Fact]
        public void F13_ASolveThatWouldMoveDetachedBlocks_AsksFirst()
        {
            var zoneView = NewZone();
            ApplySaved(zoneView.SavedDesignExpander, "Balconies and Glazing");
            // A panel of the glazing's width-division operation is unlinked, so the zone has
            // detached edits before the width is changed.
            var panel = ManagedBlocks().First(b => Definition(b).Contains("DivideWidthBlockOperation"));
            Select(new[] { panel.Id });
            Press(Form.UnlinkSelectedButton);
            Assert.Single(Detached());
            Assert.True(Designer.GetZoneDetachedInstanceCount(zoneView.Model) > 0);
            var stack = zoneView.GlazingSubview.ManualControlsExpander;
            Ui(() => stack.Expanded = true);
            Settle();

            // Widening the glass panels from 1 m to 1.5 m would move the detached panel's siblings.
            var said = new System.IO.StringWriter();
            // Console.Out is swapped for a StringWriter so the confirmation text can be read
            // afterwards; finally restores it even if the edit throws.
            var console = Console.Out;
            Console.SetOut(said);
            try
            {
                Ui(() =>
                {
                    // The width box is the first box showing 1.00.
                    var width = Descendants(stack).OfType<TextBox>().Distinct().First(t => t.Text == "1.00");
                    width.Focus();
                    width.Text = "1.5";
                    Buttons(Form).First().Focus();
                });
                Settle();
            }
            finally
            {
                Console.SetOut(console);
            }

            // The dialog asked; answered Yes, the zone is relinked and the change applied.
            Assert.Contains("This change would alter managed block transforms for zone(s) with detached edits.", said.ToString());
            Assert.Equal(0, Designer.GetZoneDetachedInstanceCount(zoneView.Model));
            Assert.Equal(0, Designer.PendingRelinkZoneCount);
            // Each panel is measured by the larger of its X and Y extents, so panels on both
            // facade directions are covered.
            var widths = ManagedBlocks().Where(b => Definition(b).Contains("DivideWidthBlockOperation"))
                .Select(b => b.Geometry.GetBoundingBox(true)).Select(b => Math.Round(Math.Max(b.Max.X - b.Min.X, b.Max.Y - b.Min.Y), 3)).Distinct().ToList();
            // No panel may keep the old 1.0 width after the change is applied.
            Assert.DoesNotContain(1.0, widths);
        }
    }
}
