/*
 * Drives the massing panel through its Eto controls the way a person would, then checks the floor
 * solids, the document layers, the preview conduit and the saved plugin data that result. Most
 * tests start from OpenFromPlan, which draws a labelled plan, selects all of it and clicks Create
 * from Plan. The storey counts come from the numbers in the labels. Every UI action is followed by
 * Settle because edits are queued and solved asynchronously; an assertion made before it would
 * read stale geometry. The helpers at the bottom find controls by their visible label, header or
 * button text, so a renamed caption breaks the lookup. Geometry is compared through bounding
 * boxes, storey heights rounded to six decimals and exact vertex positions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Forms;
using GarriZo.DetailedMassing;
using GarriZo.DetailedMassing.Operations;
using GarriZo.DetailedMassing.StateManagement;
using GarriZo.Rh.MassingUI;
using Rhino;
using Rhino.Geometry;
using Xunit;
using static GarriZo.Tests.Licensed.BehindLicence;

namespace GarriZo.Tests.Licensed
{
    /// <summary>
    /// The tests share the plug-in's static state (Plugin, its designers and panels) through the
    /// BehindLicence import, and each one begins by opening a document with Open or OpenFromPlan.
    /// </summary>
    public class MassingJobTests
    {
        [Fact]
        public void AddBuildingButton_AddsAnEmptyBuildingSection()
        {
            var doc = Open();
            var form = Plugin.MassingPanel;

            // Matches the first button whose caption contains "Building", then hands that full
            // caption to Click, which looks the button up by its text.
            Click(form, Ui(() => Buttons(form).First(b => b.Text.Contains("Building")).Text));

            // The view list and the document's saved data are both checked, so adding a building
            // must reach the saved plugin data at once and not only the panel.
            Assert.Single(Plugin.MassingDesigner.BuildingViews);
            Assert.Single(SavedData(doc).MassingPluginData.Buildings);
        }

        [Fact]
        public void CreateFromPlan_MakesAPodiumWithItsTowerAndAStandaloneTower_CutIntoLabelledStoreys()
        {
            var doc = OpenFromPlan();

            var buildings = Buildings();
            // The "Tower 20" outline lies inside "Podium 5", so both form one building; the
            // L-shaped "Tower 12" stands alone as the second building.
            Assert.Equal(2, buildings.Count);
            var podium = buildings[0].Model.PodiumMassing;
            // "Podium 5" gives five storeys of the default 3 m, which is the 15 m top checked in
            // the bounding box below.
            Assert.Equal(Enumerable.Repeat(3.0, 5), Heights(podium));
            // A tower carries its reserved top storey (the panel's "M") above its labelled storeys.
            var tower = buildings[0].Model.TowerMassing.Single();
            // Twenty labelled storeys plus the reserved top one give 21 floors, and the next
            // assertion confirms that the count excluding it is back to 20.
            Assert.Equal(Enumerable.Repeat(3.0, 21), Heights(tower));
            Assert.Equal(20, Ui(() => tower.GetEffectiveFloorCountExcludingMechanical()));
            Assert.Null(buildings[1].Model.PodiumMassing);
            // "Tower 12" gives 12 labelled storeys plus the top one, so 13 floors.
            Assert.Equal(Enumerable.Repeat(3.0, 13), Heights(buildings[1].Model.TowerMassing.Single()));
            // The podium's box is its 40 × 30 plan outline extruded to 5 × 3 = 15.
            Assert.Equal(new BoundingBox(new Point3d(0, 0, 0), new Point3d(40, 30, 15)), Box(Floors(podium)));
            var saved = SavedData(doc).MassingPluginData.Buildings;
            // The saved overrides keep the label numbers (5, 20, 12), not the floor counts with
            // the top storey added.
            Assert.Equal((5, 20, 12), (saved[0].PodiumSaveData.OverrideStoreyCount, saved[0].TowerSaveData[0].OverrideStoreyCount, saved[1].TowerSaveData[0].OverrideStoreyCount));
            Assert.Null(saved[1].PodiumSaveData);
            // One preview solid per floor: 5 + 21 + 13 = 39.
            Assert.Equal(5 + 21 + 13, Ui(() => Plugin.MassingDesigner.Conduit.PreviewSolid.Count));
        }

        [Fact]
        public void BakeButtons_AddTheFloorSolidsOnTheMassingLayers()
        {
            var doc = OpenFromPlan();

            // The L tower's own bake button adds its 13 floors to the tower layer and nothing to
            // the podium layer.
            Click(Buildings()[1].TowerMassingViews[0].Section.View, "↓");
            Settle();
            Assert.Equal((0, 13), LayerCounts(doc));

            // Baking building 0 adds its 5 podium floors and 21 tower floors, so the tower layer
            // holds 13 + 21 = 34.
            Click(Buildings()[0].Section.View, "↓");
            Settle();
            Assert.Equal((5, 34), LayerCounts(doc));

            // The panel-wide bake adds every floor again next to the earlier baked objects: podium
            // 5 + 5 = 10, tower 34 + 34 = 68.
            Click(Plugin.MassingPanel, "↓");
            Settle();
            Assert.Equal((10, 68), LayerCounts(doc));
            // "::" separates the nested layer names in Rhino's full path.
            Assert.Equal("GarriZo::Massing::Massing Podiums", Ui(() => Plugin.LayerUtils.MassingPodiumLayer.FullPath));
            // Each baked tower object is one 3 m storey, not a whole tower solid.
            Assert.All(Ui(() => doc.Objects.FindByLayer(Plugin.LayerUtils.MassingTowerLayer).ToList()), o => Assert.Equal(3.0, Height((Brep)o.Geometry)));
        }

        [Fact]
        public void FloorControls_StoreyOverrideTotalStoreysAndStoreyHeight_ReSolveTheFloors()
        {
            var doc = OpenFromPlan();
            var tower = OpenFloorControls(Buildings()[1].TowerMassingViews[0]);
            var root = tower.Section.View;

            // Eight storeys solve to 9 floors, the reserved top one included.
            Edit(TextBoxAfter(root, "Total Storeys"), "8");
            Assert.Equal(Enumerable.Repeat(3.0, 9), Heights(tower.Model));

            Edit(TextBoxAfter(root, "Standard Storey Height"), "4");
            Assert.Equal(Enumerable.Repeat(4.0, 9), Heights(tower.Model));
            var saved = SavedData(doc).MassingPluginData.Buildings[1].TowerSaveData[0];
            // A height typed as 4 in this metre document is saved as 4000.0, so
            // StandardStoreyHeight is kept in millimetres whatever the model units.
            Assert.Equal((8, 4000.0), (saved.OverrideStoreyCount, saved.StandardStoreyHeight));

            // Off: a plan curve with no storey override extrudes one default storey (3000 mm); on again restores the storeys.
            Check(root, "Override Input Height By Storeys", false);
            Assert.Equal(new[] { 3.0 }, Heights(tower.Model));
            Assert.False(SavedData(doc).MassingPluginData.Buildings[1].TowerSaveData[0].UseStoreyHeightOverride);
            Check(root, "Override Input Height By Storeys", true);
            // Switching the override back on brings back both the count and the 4 m height set
            // earlier, so turning it off did not discard them.
            Assert.Equal(Enumerable.Repeat(4.0, 9), Heights(tower.Model));
        }

        [Fact]
        public void FloorControls_EditsCommittedBeforeTheQueueRuns_AreAllApplied()
        {
            OpenFromPlan();
            var tower = OpenFloorControls(Buildings()[1].TowerMassingViews[0]);
            var root = tower.Section.View;
            var storeys = TextBoxAfter(root, "Total Storeys");
            var height = TextBoxAfter(root, "Standard Storey Height");

            // Count, height and Flip X are committed in one go, before the queue has run any of them.
            Ui(() =>
            {
                // All of these run inside one Ui call, so the action queue gets no chance to run
                // between the edits; the single Settle below then has to apply all three.
                storeys.Focus();
                storeys.Text = "8";
                height.Focus();
                height.Text = "4";
                // Moving focus to a fresh text box makes the height box lose focus, which commits
                // its value as Edit does.
                new TextBox().Focus();
                Descendants(root).OfType<CheckBox>().First(c => c.Text == "Flip X Axis (Base Plane)").Checked = true;
            });
            Settle();

            // Nine floors at 4 m show that both box edits landed, and the mirror flag shows the
            // checkbox edit did too.
            Assert.Equal(Enumerable.Repeat(4.0, 9), Heights(tower.Model));
            Assert.True(tower.Model.MirrorAcrossBaseXAxis);
        }

        [Fact]
        public void CustomFloorHeights_FloorCodes_ReSolveThoseFloors()
        {
            var doc = OpenFromPlan();
            var tower = OpenFloorControls(Buildings()[1].TowerMassingViews[0]);
            var root = tower.Section.View;

            Click(root, "+ Custom Floor Height");
            Settle();
            // F codes count from 1 and a colon range includes both ends: "F1, F3:F5" names floors
            // 0, 2, 3 and 4.
            Edit(TextBoxAfter(root, "Floors (F#/M)"), "F1, F3:F5");
            Edit(TextBoxAfter(root, "Height"), "4.5");
            Click(root, "+ Custom Floor Height");
            Settle();
            // Occurrence 1 picks the second "Floors (F#/M)" label, the row the second click added;
            // exact text matching keeps "Height" from matching "Standard Storey Height".
            Edit(TextBoxAfter(root, "Floors (F#/M)", 1), "M");
            Edit(TextBoxAfter(root, "Height", 1), "6");

            // Thirteen floors: index 0 and 2–4 at 4.5, index 1 and 5–11 at the 3 m default, and
            // the top storey M at 6.
            Assert.Equal(new[] { 4.5, 3, 4.5, 4.5, 4.5, 3, 3, 3, 3, 3, 3, 3, 6 }, Heights(tower.Model));
            Assert.Equal(FloorBandKind.Mechanical, Ui(() => tower.Model.GetCanonicalFloorBands().Last().Kind));
            // The saved specs are zero-based ("F1, F3:F5" becomes "0, 2:4"), and M is saved as
            // "last".
            Assert.Equal(new[] { "0, 2:4", "last" }, SavedData(doc).MassingPluginData.Buildings[1].TowerSaveData[0].FloorAssignments.Select(a => a.IndexSetSpec));
        }

        [Fact]
        public void CustomFloorHeight_OneRowEndingInM_KeepsTheTopStoreyWhole()
        {
            OpenFromPlan();
            var tower = OpenFloorControls(Buildings()[1].TowerMassingViews[0]);
            var root = tower.Section.View;

            Click(root, "+ Custom Floor Height");
            Settle();
            // The row also lists F1 and F3:F5, yet the expected heights below keep those floors at
            // 3 m and raise only the top one.
            Edit(TextBoxAfter(root, "Floors (F#/M)"), "F1, F3:F5, M");
            Edit(TextBoxAfter(root, "Height"), "4.5");

            // A code list naming M sets the top storey (FloorSystemDefinition's rule); the solved height agrees with it.
            Assert.Equal(Enumerable.Repeat(3.0, 12).Concat(new[] { 4.5 }), Heights(tower.Model));
        }

        [Fact]
        public void FlipX_MirrorsTheFloorsAcrossTheBasePlane()
        {
            var doc = OpenFromPlan();
            var tower = OpenFloorControls(Buildings()[1].TowerMassingViews[0]);
            // The L's first floor lacks the (72, 18) corner, where its 6 × 10 notch is cut.
            Assert.DoesNotContain(new Point3d(72, 18, 0), Corners(Floors(tower.Model)[0]));

            Check(tower.Section.View, "Flip X Axis (Base Plane)", true);

            Assert.Equal(13, Floors(tower.Model).Count);
            // After the flip the floor count is unchanged, (72, 18) is a corner and (60, 18) is
            // not, so the notch has moved to the other side of the footprint.
            Assert.Contains(new Point3d(72, 18, 0), Corners(Floors(tower.Model)[0]));
            Assert.DoesNotContain(new Point3d(60, 18, 0), Corners(Floors(tower.Model)[0]));
            Assert.True(SavedData(doc).MassingPluginData.Buildings[1].TowerSaveData[0].MirrorAcrossBaseXAxis);
        }

        [Fact]
        public void ApplySavedDesign_ReplacesTheOperationStackAndReSolves()
        {
            var doc = OpenFromPlan();
            var podium = Buildings()[0].PodiumMassingView;

            // Two designs are applied in turn to the same podium; the stack checks below show that
            // the second one replaced the first rather than adding to it.
            ApplySavedDesign(podium, "Split Podium");
            ApplySavedDesign(podium, "Recessed Podium");

            // Both cards stay listed after an apply; sorting makes the check independent of the
            // card order.
            Assert.Equal(new[] { "Recessed Podium", "Split Podium" }, Ui(() => DesignCards(podium)).OrderBy(n => n));
            Assert.Equal(new[] { "RecessOperation" }, podium.Model.MassingCompositeOperation.Operations.Select(o => o.Name));
            // The recess shows as 4 here, in a metre document, and as 4000 in the millimetre
            // theory below, so the design's values follow the document's units.
            Assert.Equal(new BoundingBox(new Point3d(4, 0, 0), new Point3d(40, 30, 15)), Box(Floors(podium.Model)));
            Assert.Equal(Enumerable.Repeat(3.0, 5), Heights(podium.Model));
            // Operations are saved by their type name.
            Assert.Equal(new[] { "RecessOperation" }, SavedData(doc).MassingPluginData.Buildings[0].PodiumSaveData.OperationSaveData.Select(o => o.Type));
        }

        /// <summary>Each operation of the shipped library, applied from its card to a real massing (in millimetres, the library's units).</summary>
        [Theory]
        [InlineData("VerticalSplitOperation", "Split Podium")]
        [InlineData("RecessOperation", "Recessed Podium")]
        [InlineData("VerticalScaleToFloorRangeOperation", "Scaled Tower")]
        [InlineData("IterativeRecessOperation", "Stepped Tower")]
        [InlineData("IterativeRotateOperation", "Twisted Tower")]
        [InlineData("FilletVerticalEdgesOperation", "Rounded Tower")]
        public void Operation_FromTheLibrary_ChangesTheMassingAsItsDescriptionSays(string operation, string design)
        {
            // A millimetre document, so the expected coordinates below are in millimetres.
            OpenFromPlan(UnitSystem.Millimeters);
            // Designs whose name contains "Podium" go to building 0's podium; every other design
            // goes to the L tower, building 1.
            var view = design.Contains("Podium") ? Buildings()[0].PodiumMassingView : Buildings()[1].TowerMassingViews[0];
            var before = Floors(view.Model);

            ApplySavedDesign(view, design);

            var ops = view.Model.MassingCompositeOperation.Operations;
            var after = Floors(view.Model);
            // No operation in the library may leave the massing flagged with an issue.
            Assert.False(view.Model.HasIssue);
            switch (operation)
            {
                case "VerticalSplitOperation":
                    // The default cuts 5 m and 10 m along the base plane's X axis split every floor.
                    Assert.DoesNotContain(new Point3d(5000, 0, 0), Corners(before[0]));
                    // Every floor, each at its own base height, gains a vertex at the 10 m cut.
                    Assert.All(after, f => Assert.Contains(new Point3d(10000, 0, Box(f).Min.Z), Corners(f)));
                    break;
                case "RecessOperation":
                    // The face at the origin side moves 4 m in; the opposite face stays.
                    Assert.Equal(new BoundingBox(new Point3d(4000, 0, 0), new Point3d(40000, 30000, 15000)), Box(after));
                    break;
                case "VerticalScaleToFloorRangeOperation":
                    // Scaled to floors 0–10: 11 storeys instead of 12 and the top one.
                    Assert.Equal((13, 39000.0), (before.Count, Box(before).Max.Z));
                    Assert.Equal(Enumerable.Repeat(3000.0, 11), Heights(view.Model));
                    break;
                case "IterativeRecessOperation":
                    // Graded from 0 at the first floor to 6 m at the last, along the base plane's X axis (the L's long side).
                    var depths = after.Select(f => Box(f).Max.Y - Box(f).Min.Y).ToList();
                    // The first floor keeps the L's full 18000 depth, and the last is 18000 − 6000
                    // = 12000; rounding absorbs floating-point noise.
                    Assert.Equal((18000.0, 12000.0), (depths.First(), Math.Round(depths.Last(), 6)));
                    // Depth never grows from one floor to the next, within a tolerance of 1e-6.
                    Assert.True(depths.Zip(depths.Skip(1), (a, b) => a >= b - 1e-6).All(x => x));
                    break;
                case "IterativeRotateOperation":
                    // Graded from 0° at the first floor to 45° at the last, area kept.
                    Assert.Equal(0.0, TurnDegrees(before[0], after[0]), 6);
                    Assert.Equal(45.0, TurnDegrees(before.Last(), after.Last()), 6);
                    // A turn keeps the floor's shape, so the top floor's volume matches before and
                    // after to 3 decimals.
                    Assert.Equal(Ui(() => VolumeMassProperties.Compute(before.Last()).Volume), Ui(() => VolumeMassProperties.Compute(after.Last()).Volume), 3);
                    // Each floor turns by the graph's drawn curve at its height: the default ramp, a Bézier from (0,0) to (1,1) with handles (0.25,0) and (-0.25,0).
                    var drawn = Enumerable.Range(0, 10001).Select(s => s / 10000.0).Select(t => (X: 0.75 * t + 0.75 * t * t - 0.5 * t * t * t, Y: 3 * t * t - 2 * t * t * t)).ToList();
                    // The drawn points sample the curve at 10001 steps; at t = 0.5 they give X =
                    // 0.375 + 0.1875 − 0.0625 = 0.5 and Y = 0.75 − 0.25 = 0.5, so the ramp passes
                    // through its middle.
                    for (var k = 0; k < after.Count; k++)
                    {
                        // x is the floor's base height normalised between the first and last floor
                        // bases (k/12 for 13 evenly stacked floors), and y is its turn as a
                        // fraction of the 45° maximum.
                        double x = (Box(before[k]).Min.Z - Box(before[0]).Min.Z) / (Box(before.Last()).Min.Z - Box(before[0]).Min.Z), y = TurnDegrees(before[k], after[k]) / 45;
                        // Each floor's (x, y) must lie within 1e-3 of some sampled point on the
                        // curve.
                        Assert.Contains(drawn, p => Math.Abs(p.X - x) < 1e-3 && Math.Abs(p.Y - y) < 1e-3);
                    }
                    break;
                case "FilletVerticalEdgesOperation":
                    // The stand-in's fillet returns its input unchanged: the operation runs on every floor's vertical edges without an issue and keeps the floors.
                    Assert.False(ops.Single().HasIssue);
                    Assert.Equal(before.Select(Box), after.Select(Box));
                    // The preview selection has 13 entries, one for each floor of the L tower.
                    Assert.Equal(13, Ui(() => ((FilletVerticalEdgesOperation)ops.Single()).GetSelectedIndicesForPreview(view.Model, view.Model.CurrentBreps)).Count);
                    break;
            }
        }

        [Fact]
        public void TwistedTower_OnAPlanTurnedOffTheAxes_TurnsAboutTheMiddleOfTheFootprintsFarSide()
        {
            // "Tower 12"'s L turned 30° about its first corner (in millimetres, the library's units); the base plane's X axis runs along its 18 m side.
            var turn = Transform.Rotation(Math.PI / 6, Vector3d.ZAxis, new Point3d(60000, 0, 0));
            // Takes plan coordinates in metres, scales them to millimetres and turns them 30°
            // about the L's first corner at (60000, 0).
            Point3d Turned(double x, double y) { var p = new Point3d(x * 1000, y * 1000, 0); p.Transform(turn); return p; }
            var corners = new[] { Turned(60, 0), Turned(72, 0), Turned(72, 8), Turned(66, 8), Turned(66, 18), Turned(60, 18) };
            // The corners are divided back to metres because AddLabelled multiplies by k = 1000
            // again.
            var doc = Open(d => AddLabelled(d, 1000, "Tower 12", corners.SelectMany(p => new[] { p.X / 1000, p.Y / 1000 }).ToArray()), UnitSystem.Millimeters);
            Ui(() => { foreach (var o in doc.Objects.ToList()) doc.Objects.Select(o.Id); });
            Click(Plugin.MassingPanel, "Create from Plan");
            Settle();
            var view = Buildings().Single().TowerMassingViews.Single();
            // The top floor is the one whose turn reaches the design's full 45°.
            var before = Floors(view.Model).Last();

            ApplySavedDesign(view, "Twisted Tower");

            // Rotation Origin 1.0 puts the pivot at the footprint's far end along X, midway across: the middle of the 12 m side.
            var pivot = Turned(66, 0);
            // Horizontal distances from each corner to the pivot, taken at the corner's own
            // height, rounded and sorted; a pure turn about the pivot leaves this list unchanged.
            List<double> Distances(Brep floor) => Corners(floor).Select(c => Math.Round(c.DistanceTo(new Point3d(pivot.X, pivot.Y, c.Z)), 3)).OrderBy(d => d).ToList();
            var after = Floors(view.Model).Last();
            Assert.Equal(45.0, TurnDegrees(before, after), 6);
            Assert.Equal(Distances(before), Distances(after));
        }

        [Fact]
        public void PodiumFromAPickedShedSolid_IsCutIntoLevelStoreys()
        {
            // A 12 × 10 solid whose roof slopes from 36 m down to 30 m: the roof's edge is its longest non-vertical edge.
            Guid shed = Guid.Empty;
            var doc = Open(d =>
            {
                // The side profile lies in the XZ plane: 12 wide, 36 high at x = 0 and 30 high at
                // x = 12; it is extruded 10 to make the solid.
                var side = new Polyline(new[] { new Point3d(0, 0, 0), new Point3d(12, 0, 0), new Point3d(12, 0, 30), new Point3d(0, 0, 36), new Point3d(0, 0, 0) });
                shed = d.Objects.AddBrep(Extrusion.Create(side.ToNurbsCurve(), 10, true).ToBrep());
            });
            Click(Plugin.MassingPanel, Ui(() => Buttons(Plugin.MassingPanel).First(b => b.Text.Contains("Building")).Text));
            var building = Buildings().Single();
            // The building's section must be open before its "+ Podium" button can be found.
            Expand(building);
            Pick(doc, shed);
            Click(building.Section.View, "+ Podium");
            Settle();

            // Twelve 3 m storeys reach 36 m, the roof's high end, not 30 m, its low end.
            Assert.Equal(Enumerable.Repeat(3.0, 12), Heights(building.Model.PodiumMassing));
            // The first storey covers the whole 12 × 10 footprint, which the test expects to run
            // from y = −10 to 0, between 0 and 3.
            Assert.Equal(new BoundingBox(new Point3d(0, -10, 0), new Point3d(12, 0, 3)), Box(Floors(building.Model.PodiumMassing)[0]));
        }

        [Fact]
        public void OperationCard_EditingAParameter_ReSolves()
        {
            OpenFromPlan();
            var podium = Buildings()[0].PodiumMassingView;
            ApplySavedDesign(podium, "Recessed Podium");
            OpenExpander(podium.Section.View, "Operation Stack");

            // A distance of −10 moves the origin-side face to x = 10, so a negative value moves
            // the face inward.
            Edit(CardBox(podium.Section.View, "Distance"), "-10");

            Assert.Equal(new BoundingBox(new Point3d(10, 0, 0), new Point3d(40, 30, 15)), Box(Floors(podium.Model)));
        }

        [Fact]
        public void OperationCard_LeavingAParameterBoxUnedited_KeepsItsValue()
        {
            OpenFromPlan();
            var podium = Buildings()[0].PodiumMassingView;
            ApplySavedDesign(podium, "Recessed Podium");
            OpenExpander(podium.Section.View, "Operation Stack");
            Edit(CardBox(podium.Section.View, "Distance"), "-10.125");

            // The box shows two decimals; the person clicks into it and leaves without typing.
            var box = CardBox(podium.Section.View, "Distance");
            // The box shows the value rounded to two decimals.
            Assert.Equal("-10.13", Ui(() => box.Text));
            // Focusing the box and leaving it without typing must not commit the rounded text
            // shown in it.
            Ui(() => { box.Focus(); new TextBox().Focus(); });
            Settle();

            // The face is still at 10.125, not at the 10.13 the box displays.
            Assert.Equal(10.125, Box(Floors(podium.Model)).Min.X, 6);
        }

        [Fact]
        public void SendToFacade_AddsTheFloorSolidsAndALinkedFacadeBuildingAndZone_ThenShowsTheFacadeTab()
        {
            var doc = OpenFromPlan();

            Click(Buildings()[1].Section.View, "⇢");
            Settle();

            var zone = Plugin.FacadeDesigner.BuildingFacadeViews.Single().FacadeZoneViews.Single().Model;
            var towerObjects = Ui(() => doc.Objects.FindByLayer(Plugin.LayerUtils.MassingTowerLayer).Select(o => o.Id).ToList());
            // The send bakes the L tower's 13 floors onto the tower layer.
            Assert.Equal(13, towerObjects.Count);
            // The zone's inputs are exactly the baked solids, compared as sorted sets.
            Assert.Equal(towerObjects.OrderBy(x => x), zone.InputBrepGuids.OrderBy(x => x));
            Assert.Equal("Tower 0", zone.Name);
            // Index 1 is the facade tab; OpenFromPlan sets index 0 for massing.
            Assert.Equal(1, Ui(() => Plugin.UnifiedMassingPanel.Tabs.SelectedIndex));
            Assert.False(Ui(() => Plugin.LayerUtils.MassingLayer.IsVisible));
            Assert.Single(SavedData(doc).FacadePluginData.BuildingFacades);

            // Send all: a facade building for every massing building (the podium one with two zones).
            Click(Plugin.MassingPanel, "⇢");
            Settle();
            // Sending all adds one facade building per massing building next to the earlier one:
            // the first send's 1, building 0 with podium and tower zones (2), and building 1 again
            // (1).
            Assert.Equal(new[] { 1, 1, 2 }, Plugin.FacadeDesigner.BuildingFacadeViews.Select(b => b.FacadeZoneViews.Count).OrderBy(n => n));
            // The tower layer now holds the first send's 13 plus 21 + 13 from the send-all, so a
            // repeated send adds new solids rather than reusing the earlier ones.
            Assert.Equal((5, 13 + 21 + 13), LayerCounts(doc));
        }

        [Fact]
        public void UpdateLinkedFacades_AfterAMassingEdit_RegeneratesTheZoneFromTheNewFloors()
        {
            var doc = OpenFromPlan();
            Click(Buildings()[1].Section.View, "⇢");
            Settle();
            var tower = OpenFloorControls(Buildings()[1].TowerMassingViews[0]);
            Edit(TextBoxAfter(tower.Section.View, "Total Storeys"), "8");

            // The panel's ↻ rebuilds linked zones from the edited massing.
            Click(Plugin.MassingPanel, "↻");
            Settle();

            var zone = Plugin.FacadeDesigner.BuildingFacadeViews.Single().FacadeZoneViews.Single().Model;
            var towerObjects = Ui(() => doc.Objects.FindByLayer(Plugin.LayerUtils.MassingTowerLayer).Select(o => o.Id).ToList());
            // The 13 earlier tower solids are gone and the new 9 floors replace them.
            Assert.Equal(9, towerObjects.Count);
            Assert.Equal(towerObjects.OrderBy(x => x), zone.InputBrepGuids.OrderBy(x => x));
            // Nine 3 m floors top out at 27.
            Assert.Equal(27.0, Ui(() => Box(towerObjects.Select(id => (Brep)doc.Objects.FindId(id).Geometry)).Max.Z), 6);

            // The building's own ↻ does the same for its massings.
            Edit(TextBoxAfter(tower.Section.View, "Total Storeys"), "6");
            Click(Buildings()[1].Section.View, "↻");
            Settle();
            // Six storeys plus the top one give 7 zone inputs.
            Assert.Equal(7, Plugin.FacadeDesigner.BuildingFacadeViews.Single().FacadeZoneViews.Single().Model.InputBrepGuids.Count);
        }

        [Fact]
        public void AddPodiumAndTower_FromPickedSolids_ThenReplaceAMassingsInput()
        {
            Guid low = Guid.Empty, tall = Guid.Empty, wide = Guid.Empty;
            var doc = Open(d =>
            {
                // A 12 m tall solid becomes 4 storeys and the 30 m one becomes 10, both at 3 m.
                low = d.Objects.AddBrep(new BoundingBox(new Point3d(0, 0, 0), new Point3d(30, 20, 12)).ToBrep());
                tall = d.Objects.AddBrep(new BoundingBox(new Point3d(5, 5, 0), new Point3d(15, 15, 30)).ToBrep());
                wide = d.Objects.AddBrep(new BoundingBox(new Point3d(0, 0, 0), new Point3d(50, 20, 9)).ToBrep());
            });
            Click(Plugin.MassingPanel, Ui(() => Buttons(Plugin.MassingPanel).First(b => b.Text.Contains("Building")).Text));
            var building = Buildings().Single();
            Expand(building);

            Pick(doc, low);
            Click(building.Section.View, "+ Podium");
            Settle();
            Pick(doc, tall);
            Click(building.Section.View, "+ Tower");
            Settle();

            var podium = building.Model.PodiumMassing;
            var tower = building.Model.TowerMassing.Single();
            Assert.Equal(new[] { low }, podium.InputBrepGuids);
            Assert.Equal(Enumerable.Repeat(3.0, 4), Heights(podium));
            Assert.Equal(new[] { tall }, tower.InputBrepGuids);
            Assert.Equal(Enumerable.Repeat(3.0, 10), Heights(tower));
            var saved = SavedData(doc).MassingPluginData.Buildings.Single();
            Assert.Equal((low, tall), (saved.PodiumSaveData.InputBrepGuids.Single(), saved.TowerSaveData.Single().InputBrepGuids.Single()));

            // ✎ on the podium takes the newly picked solid as its input and re-solves.
            Pick(doc, wide);
            // ✎ takes whatever is selected now, so the Pick just before it decides the new input.
            Click(building.PodiumMassingView.Section.View, "✎");
            Settle();
            Assert.Equal(new[] { wide }, podium.InputBrepGuids);
            // The 9 m tall replacement is cut into three storeys, and the floors span its whole 50
            // × 20 footprint.
            Assert.Equal(new BoundingBox(new Point3d(0, 0, 0), new Point3d(50, 20, 9)), Box(Floors(podium)));
            Assert.Equal(wide, SavedData(doc).MassingPluginData.Buildings.Single().PodiumSaveData.InputBrepGuids.Single());
        }

        [Fact]
        public void Rename_ChangesTheSectionTitleModelAndSavedName()
        {
            var doc = OpenFromPlan();
            var building = Buildings()[0];
            Expand(building);

            // The title boxes are edited like any other box; leaving them commits the new names to
            // the model and to the saved data.
            Edit(Ui(() => building.Section.TitleTextBox), "Harbour Block");
            Edit(Ui(() => building.TowerMassingViews[0].Section.TitleTextBox), "North Tower");

            var saved = SavedData(doc).MassingPluginData.Buildings[0];
            Assert.Equal(("Harbour Block", "North Tower"), (saved.Name, saved.TowerSaveData[0].Name));
            Assert.Equal("North Tower", building.Model.TowerMassing[0].Name);
        }

        [Fact]
        public void Remove_ATowerThenABuilding_DropsThemFromThePanelPreviewAndSavedData()
        {
            var doc = OpenFromPlan();
            var building = Buildings()[0];
            Expand(building);

            Click(building.TowerMassingViews[0].Section.View, "⊘");
            Settle();
            Assert.Empty(building.Model.TowerMassing);
            Assert.Empty(SavedData(doc).MassingPluginData.Buildings[0].TowerSaveData);
            // Removing the 21-floor tower leaves 39 − 21 = 18 preview solids.
            Assert.Equal(5 + 13, Ui(() => Plugin.MassingDesigner.Conduit.PreviewSolid.Count));

            Click(building.Section.View, "⊘");
            Settle();
            Assert.Single(Buildings());
            Assert.Single(SavedData(doc).MassingPluginData.Buildings);
            // Removing building 0 also removes its podium floors, leaving only the L tower's 13.
            Assert.Equal(13, Ui(() => Plugin.MassingDesigner.Conduit.PreviewSolid.Count));
            // The removed building's section view must be gone from the panel's control tree.
            Assert.DoesNotContain(Ui(() => Descendants(Plugin.MassingPanel).ToList()), c => c == building.Section?.View);
        }

        [Fact]
        public void ShowHide_ASectionAndTheWholePreview()
        {
            OpenFromPlan();
            var building = Buildings()[0];
            Expand(building);

            Click(building.TowerMassingViews[0].Section.View, "👁");
            Settle();
            Assert.False(building.Model.TowerMassing[0].IsVisible);
            // Hiding the tower drops its 21 solids from the preview: 39 − 21 = 18.
            Assert.Equal(5 + 13, Ui(() => Plugin.MassingDesigner.Conduit.PreviewSolid.Count));

            Click(building.Section.View, "👁");
            Settle();
            // The building's eye hides its podium too, leaving only the L tower's 13.
            Assert.Equal(13, Ui(() => Plugin.MassingDesigner.Conduit.PreviewSolid.Count));

            Click(building.Section.View, "○");
            Settle();
            // After "○" the count returns to 18, not 39: the tower hidden by its own eye stays
            // hidden.
            Assert.Equal(5 + 13, Ui(() => Plugin.MassingDesigner.Conduit.PreviewSolid.Count));

            // The header's eye hides and shows the whole massing preview.
            Ui(() => Plugin.MassingPanel.ToggleConduitButton.PerformClick());
            Settle();
            Assert.False(Ui(() => Plugin.MassingDesigner.Conduit.Enabled));
            Ui(() => Plugin.MassingPanel.ToggleConduitButton.PerformClick());
            Settle();
            Assert.True(Ui(() => Plugin.MassingDesigner.Conduit.Enabled));
        }

        [Fact]
        public void MassingError_ShowsInTheBannerAndCanBeDismissed()
        {
            OpenFromPlan();
            var podium = Buildings()[0].PodiumMassingView;
            ApplySavedDesign(podium, "Recessed Podium");
            OpenExpander(podium.Section.View, "Operation Stack");
            // The banner is looked up inside the podium's own section, so the error belongs to
            // that massing.
            var banner = Ui(() => Descendants(podium.Section.View).OfType<GarriZo.Shared_Elements.ErrorBanner>().Single());

            // Recessing by the podium's whole width leaves flat solids: the rebuild fails.
            Edit(CardBox(podium.Section.View, "Distance"), "-40");
            Assert.True(podium.Model.HasIssue);
            Assert.True(Ui(() => banner.Visible));
            Assert.Contains("invalid", Ui(() => Descendants(banner).OfType<GarriZo.Shared_Elements.ErrorBanner.WrappedTextBlock>().First().Text));

            // Dismissing clears the massing's issue flag as well as hiding the banner.
            Click(banner, "Dismiss");
            Settle();
            Assert.False(podium.Model.HasIssue);
            Assert.False(Ui(() => banner.Visible));
        }

        [Fact]
        public void DimensionAndDiffPreviews_FollowTheirSwitches_AndAreSavedInThePluginData()
        {
            var doc = OpenFromPlan();
            var podium = Buildings()[0].PodiumMassingView;
            var tower = Buildings()[0].TowerMassingViews[0];
            ApplySavedDesign(podium, "Split Podium");
            ApplySavedDesign(tower, "Stepped Tower");
            OpenExpander(podium.Section.View, "Operation Stack");
            OpenExpander(Plugin.MassingPanel, "Massing Visibility");
            // With the podium's stack open, dimensions are drawn by default.
            Assert.NotEmpty(DimensionSegments());

            Check(Plugin.MassingPanel, "Enable Dimensions", false);
            Assert.Empty(DimensionSegments());

            // The diff preview highlights what the stack's recess selects, once the stack is open.
            Assert.Empty(SelectionPreview());
            Check(Plugin.MassingPanel, "Enable Diff Preview", true);
            OpenExpander(tower.Section.View, "Operation Stack");
            // The highlight needs both the switch and an open stack with a selecting operation,
            // which is the tower's stepped recess here.
            Assert.NotEmpty(SelectionPreview());

            var saved = SavedData(doc).MassingPluginData;
            Assert.Equal((false, true), (saved.EnableDimensionPreview, saved.EnableDiffPreview));
        }

        [Fact]
        public void OperationColour_SwatchShowsIt_AndTheDimensionPreviewTakesIt()
        {
            OpenFromPlan();
            var podium = Buildings()[0].PodiumMassingView;
            ApplySavedDesign(podium, "Split Podium");
            OpenExpander(podium.Section.View, "Operation Stack");
            var split = podium.Model.MassingCompositeOperation.Operations.Single();
            // Several swatches may exist; the first visible one with this tooltip belongs to the
            // podium's open stack.
            var swatch = Ui(() => Descendants(podium.Section.View).OfType<Button>().First(b => b.ToolTip == "Conduit color" && b.Visible));
            // The split's starting colour; it is compared through RGB alone, since the Eto colour
            // is built from R, G and B.
            var first = System.Drawing.Color.FromArgb(31, 119, 180);
            Assert.Equal(Eto.Drawing.Color.FromArgb(first.R, first.G, first.B), Ui(() => swatch.BackgroundColor));
            // The split's own dimensions take its colour (the floor heights keep the floor split's colour).
            var splitDimensions = DimensionSegments().Count(d => d.Color.ToArgb() == first.ToArgb());
            Assert.True(splitDimensions > 0);

            // The colour the swatch's dialog hands back (a dialog can't be answered headless) is set as its handler sets it.
            Ui(() => podium.CompositeOperationView.SetDimensionColor(split, System.Drawing.Color.Orange));
            Settle();
            // The same number of segments changes colour, and no segment keeps the old one.
            Assert.Equal(splitDimensions, DimensionSegments().Count(d => d.Color.ToArgb() == System.Drawing.Color.Orange.ToArgb()));
            Assert.DoesNotContain(DimensionSegments(), d => d.Color.ToArgb() == first.ToArgb());
        }

        // ---- massing-only helpers ----

        internal static void Expand(GarriZo.Rh.EntitySectionViewBase<GarriZo.DetailedMassing.BuildingMassing> view) => Expand(view.Section);
        /// <summary>
        /// Both overloads open a view's section, the building's and the massing's, through the
        /// section overload below.
        /// </summary>
        internal static void Expand(GarriZo.Rh.EntitySectionViewBase<Massing> view) => Expand(view.Section);

        internal static void Expand(GarriZo.Rh.DynamicUISection section)
        {
            // IsExpanded is checked first, so the button is pressed only for a collapsed section
            // and calling Expand on an open one does nothing.
            if (Ui(() => section.IsExpanded)) return;
            Ui(() => section.ExpandButton.PerformClick());
            Settle();
        }

        /// <summary>Opens the expander with this header, as a person clicks it open.</summary>
        internal static void OpenExpander(Control root, string header)
        {
            // Only expanders whose header is a Label with exactly this text match; the Expanded
            // property is set directly rather than clicking the header.
            Ui(() => Descendants(root).OfType<Expander>().First(e => (e.Header as Label)?.Text == header).Expanded = true);
            Settle();
        }

        /// <summary>The text box that follows a label (its n-th occurrence), as a person reads the row.</summary>
        internal static TextBox TextBoxAfter(Control root, string label, int occurrence = 0) => Ui(() =>
        {
            // Descendant order stands in for reading order, so "after a label" means later in the
            // control tree.
            var controls = Descendants(root).ToList();
            // Index of the n-th label with exactly this text; ElementAt throws when there are
            // fewer such labels.
            var at = controls.Select((c, i) => (c, i)).Where(x => x.c is Label l && l.Text == label).ElementAt(occurrence).i;
            // The search starts at the label itself and takes the first text box at or after it,
            // which may belong to a later row if this one has none.
            return controls.Skip(at).OfType<TextBox>().First();
        });

        /// <summary>Opens a massing's section (and its building's) and the Floor Controls, Orientation and Operation Stack under it.</summary>
        internal static MassingView OpenFloorControls(MassingView massing)
        {
            // The building comes first, because a massing's section sits inside its building's
            // section; the view is returned for chaining.
            Expand(massing.BuildingMassingView);
            Expand(massing);
            foreach (var header in new[] { "Operation Stack", "Floor Controls", "Orientation" })
                OpenExpander(massing.Section.View, header);
            return massing;
        }

        /// <summary>The text box of an operation card's parameter (each parameter sits in a group titled by its label).</summary>
        internal static TextBox CardBox(Control root, string parameter) =>
            Ui(() => Descendants(root).OfType<GroupBox>().Where(g => g.Text == parameter).SelectMany(Descendants).OfType<TextBox>().First());

        /// <summary>Opens the massing's Saved Designs and clicks Apply on the named card.</summary>
        internal static void ApplySavedDesign(MassingView massing, string name)
        {
            Expand(massing.BuildingMassingView);
            Expand(massing);
            OpenExpander(massing.Section.View, "Saved Designs");
            // Skips the tree up to the label carrying the card's name, then takes the first Apply
            // button after it.
            var apply = Ui(() => Descendants(massing.Section.View).SkipWhile(c => !(c is Label l && l.Text == name)).OfType<Button>().First(b => b.Text == "Apply"));
            Ui(() => apply.PerformClick());
            Settle();
        }

        /// <summary>
        /// Reads each card's name from the first label in each group box of the single
        /// saved-designs section; it does not wrap itself in Ui, so callers do.
        /// </summary>
        internal static List<string> DesignCards(MassingView massing) =>
            Descendants(massing.Section.View).OfType<GarriZo.Shared_Elements.SavedDesignSection>().Single()
                .Items.SelectMany(i => Descendants(i.Control)).OfType<GroupBox>().Select(g => Descendants(g).OfType<Label>().First().Text).ToList();

        /// <summary>How far a floor turned in plan: the angle between its longest horizontal edge before and after.</summary>
        internal static double TurnDegrees(Brep before, Brep after)
        {
            // Edge chords with a Z component under 1e-6 are horizontal; the longest one gives the
            // floor's heading.
            Vector3d Longest(Brep b) => Ui(() => b.Edges.Select(e => e.PointAtEnd - e.PointAtStart).Where(v => Math.Abs(v.Z) < 1e-6).OrderByDescending(v => v.Length).First());
            Vector3d u = Longest(before), v = Longest(after);
            var degrees = Vector3d.VectorAngle(u, v) * 180 / Math.PI;
            // VectorAngle gives 0–180°, and folding with 180 − d makes an edge that reversed
            // direction count as the same heading; 135° reads as 45°, so the result lies between 0
            // and 90.
            return Math.Min(degrees, 180 - degrees);
        }

        /// <summary>Selects one document object, as a person picks it before the button asks.</summary>
        internal static void Pick(RhinoDoc doc, Guid id) => Ui(() => { doc.Objects.UnselectAll(); doc.Objects.Select(id); });

        /// <summary>The dimension segments the massing preview draws.</summary>
        internal static List<GarriZo.Visualization.ConduitDimensionSegment> DimensionSegments() =>
            Ui(() => ((List<GarriZo.Visualization.ConduitDimensionSegment>)ConduitMember("_dimensionSegments")).ToList());

        /// <summary>The solids the massing preview highlights as an operation's selection, when that highlight shows.</summary>
        internal static List<GeometryBase> SelectionPreview() => Ui(() =>
            (bool)ConduitMember("_operationSelectionVisible") ? ((Dictionary<GeometryBase, System.Drawing.Color>)ConduitMember("_operationSelectionBreps")).Keys.ToList() : new List<GeometryBase>());

        /// <summary>
        /// Reads a non-public instance member of the conduit by name, trying a property first and
        /// then a field.
        /// </summary>
        private static object ConduitMember(string name)
        {
            var conduit = Plugin.MassingDesigner.Conduit;
            const System.Reflection.BindingFlags flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;
            return (object)conduit.GetType().GetProperty(name, flags)?.GetValue(conduit) ?? conduit.GetType().GetField(name, flags).GetValue(conduit);
        }

        /// <summary>
        /// Callers compare these points with exact equality, so expected corners must fall on
        /// exactly the coordinates the solver produces.
        /// </summary>
        internal static List<Point3d> Corners(Brep brep) => Ui(() => brep.Vertices.Select(v => v.Location).ToList());

        /// <summary>Types into a box and leaves it, which commits the edit.</summary>
        internal static void Edit(TextBox box, string text)
        {
            // Focusing a fresh box makes the edited one lose focus, which commits the text; Settle
            // then waits for the queued solve.
            Ui(() => { box.Focus(); box.Text = text; new TextBox().Focus(); });
            Settle();
        }

        internal static void Check(Control root, string text, bool value)
        {
            // Sets Checked on the first checkbox with exactly this text, without a click.
            Ui(() => Descendants(root).OfType<CheckBox>().First(c => c.Text == text).Checked = value);
            Settle();
        }

        /// <summary>A 40 × 30 podium labelled "Podium 5" holding a 15 × 15 tower labelled "Tower 20", and a separate L-shaped "Tower 12" (12 × 18 with a 6 × 10 notch).</summary>
        internal static void Plan(RhinoDoc doc)
        {
            // Millimetre documents get k = 1000 so plan coordinates stay written in metres; every
            // other unit system uses 1.
            double k = doc.ModelUnitSystem == UnitSystem.Millimeters ? 1000 : 1;
            AddLabelled(doc, k, "Podium 5", 0, 0, 40, 0, 40, 30, 0, 30);
            AddLabelled(doc, k, "Tower 20", 20, 10, 35, 10, 35, 25, 20, 25);
            AddLabelled(doc, k, "Tower 12", 60, 0, 72, 0, 72, 8, 66, 8, 66, 18, 60, 18);
        }

        /// <summary>A closed curve through the corners (in metres), and its label near the first corner.</summary>
        private static void AddLabelled(RhinoDoc doc, double k, string label, params double[] xy)
        {
            // xy.Length/2 + 1 points, the last wrapping through the modulo back to the first
            // corner to close the curve; with 4 corners (8 numbers), i = 4 reads indices 0 and 1
            // again.
            var points = Enumerable.Range(0, xy.Length / 2 + 1).Select(i => new Point3d(xy[i * 2 % xy.Length] * k, xy[(i * 2 + 1) % xy.Length] * k, 0));
            doc.Objects.AddCurve(new Polyline(points).ToNurbsCurve());
            // The label is k high and sits one unit (k) up and right of the first corner, inside
            // the outline.
            doc.Objects.Add(new TextEntity { PlainText = label, TextHeight = k, Plane = new Plane(new Point3d(xy[0] * k + k, xy[1] * k + k, 0), Vector3d.ZAxis) });
        }

        /// <summary>The plan document on the Massing tab, everything picked, and Create from Plan clicked.</summary>
        internal static RhinoDoc OpenFromPlan(UnitSystem units = UnitSystem.Meters)
        {
            var doc = Open(Plan, units);
            Ui(() => Plugin.UnifiedMassingPanel.Tabs.SelectedIndex = 0);
            // Every curve and label is selected so Create from Plan reads the whole plan.
            Ui(() => { foreach (var o in doc.Objects.ToList()) doc.Objects.Select(o.Id); });
            Click(Plugin.MassingPanel, "Create from Plan");
            Settle();
            // The selection is cleared so later Pick calls and buttons do not see the plan
            // objects.
            Ui(() => doc.Objects.UnselectAll());
            return doc;
        }

        /// <summary>Pumps until the plug-in's action queue and runner have stayed idle for a few passes (solves run off the UI thread).</summary>
        internal static void Settle()
        {
            // Gives the work 30 seconds; on timeout the message lists the runner's tasks and the
            // queue's running and queued actions with their states.
            if (!BehindLicence.Settle(TimeSpan.FromSeconds(30)))
                throw new TimeoutException("Still busy: " + Ui(() => string.Join("; ", Plugin.ActionRunner.GetRunningTasks().Select(t => t.Name)) + " | queue " + string.Join("; ", Plugin.DocumentActionQueue.GetSnapshot().Running.Concat(Plugin.DocumentActionQueue.GetSnapshot().Queued).Select(x => x.Name + ":" + x.State))));
        }

        /// <summary>
        /// A copy is taken inside Ui, so later changes to the designer's list do not alter it.
        /// </summary>
        internal static List<BuildingMassingView> Buildings() => Ui(() => Plugin.MassingDesigner.BuildingViews.ToList());

        internal static List<Brep> Floors(Massing massing) => Ui(() => massing.GetEffectiveFloorBrepsForOutput());

        internal static List<double> Heights(Massing massing) => Floors(massing).Select(Height).ToList();

        /// <summary>
        /// Rounding to six decimals lets heights compare equal to 3.0 or 4.5 despite floating-point
        /// noise.
        /// </summary>
        internal static double Height(Brep brep) => Math.Round(Box(brep).Max.Z - Box(brep).Min.Z, 6);

        internal static BoundingBox Box(Brep brep) => brep.GetBoundingBox(true);

        /// <summary>
        /// Starts from an empty box and unions each solid's accurate box; with no solids the empty
        /// box is returned.
        /// </summary>
        internal static BoundingBox Box(IEnumerable<Brep> breps)
        {
            var box = BoundingBox.Empty;
            foreach (var b in breps) box.Union(b.GetBoundingBox(true));
            return box;
        }

        /// <summary>
        /// The pair is (podium layer count, tower layer count).
        /// </summary>
        internal static (int, int) LayerCounts(RhinoDoc doc) => Ui(() =>
            (doc.Objects.FindByLayer(Plugin.LayerUtils.MassingPodiumLayer).Length, doc.Objects.FindByLayer(Plugin.LayerUtils.MassingTowerLayer).Length));
    }
}
