/*
 * Tests drive the panel the way a person would, pressing buttons, switching tabs and clicking the
 * queue strip on documents set up by BehindLicence.Open, then check the document's layers, the
 * designers, the PluginData stored in the document and the undo history. Work is marshalled onto
 * the UI thread through Ui, and each action is followed by Pump or Settle before asserting,
 * because solves and queued actions finish off the UI thread. The plug-in instance is static and
 * shared, so a test that changes lasting panel state, such as the selected tab, puts it back
 * before it ends.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Eto.Forms;
using GarriZo.Execution;
using GarriZo.Rh;
using GarriZo.Rh.History;
using GarriZo.Rh.MassingUI;
using Newtonsoft.Json;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;
using static GarriZo.Tests.Licensed.BehindLicence;
using static GarriZo.Tests.Licensed.MassingJobTests;

namespace GarriZo.Tests.Licensed
{
    /// <summary>
    /// The jobs that hold the panel together (P2–P7, S1–S3, H1, D1), begun behind the licence.
    /// </summary>
    public class PanelJobTests
    {
        /// <summary>
        /// Instance and non-public flags, used to reach the plug-in's private history field and its
        /// history-restore methods.
        /// </summary>
        private const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;

        [Fact]
        public void P2_Initialize_BuildsTheLayerTreeAndTheDesignersFromTheDocumentsPluginData()
        {
            // The first document exists only to produce stored data: pressing Building on both
            // panels adds one massing and one facade building, whose serialized PluginData is read
            // back from the document strings.
            var first = Open();
            Press(Plugin.MassingPanel, b => b.Text.Contains("Building"));
            Press(Plugin.FacadeForm, b => b.Text.Contains("Building"));
            var stored = Ui(() => first.Strings.GetValue("GarriZo", "PluginData"));

            // The string is written inside the model callback, so it is already in the new
            // document when Open deserializes PluginData and builds the designers from it.
            var doc = Open(d => d.Strings.SetString("GarriZo", "PluginData", stored));

            var layers = Ui(() => doc.Layers.Select(l => l.FullPath).ToList());
            Assert.Contains("GarriZo::Massing::Massing Podiums", layers);
            Assert.Contains("GarriZo::Massing::Massing Towers", layers);
            // Each facade scope, Podium and Tower, is expected to hold exactly 13 layers under it.
            foreach (var scope in new[] { "Podium", "Tower" })
                Assert.Equal(13, layers.Count(l => l.StartsWith("GarriZo::Facade::" + scope + "::")));
            Assert.Contains("GarriZo::Facade::Tower::Window Glass", layers);
            Assert.Single(Plugin.MassingDesigner.BuildingViews);
            Assert.Single(Plugin.FacadeDesigner.BuildingFacadeViews);
            // Open ends with ResetHistoryFromCurrentState, so a document loaded from data starts
            // with nothing to undo.
            Assert.False(History.CanUndo);
        }

        [Fact]
        public void P2_Initialize_PluginDataWithoutMassingOrFacadeData_StartsEmptyDesigners()
        {
            // JSON holding only IsPanelOpen leaves the massing and facade data unset, and the
            // designers must still come up empty but usable.
            Open(d => d.Strings.SetString("GarriZo", "PluginData", "{\"IsPanelOpen\":true}"));

            Assert.Empty(Plugin.MassingDesigner.BuildingViews);
            Assert.Empty(Plugin.FacadeDesigner.BuildingFacadeViews);
            Assert.NotEmpty(Plugin.MassingDesigner.SharedFloorTags);
            Press(Plugin.MassingPanel, b => b.Text.Contains("Building"));
            Assert.Single(Plugin.MassingDesigner.BuildingViews);
        }

        [Fact]
        public void P3_ClosingTearsDownTheDocumentState_NewAndOpenRebindTheSession()
        {
            var doc = Open();
            Press(Plugin.MassingPanel, b => b.Text.Contains("Building"));
            // The document is written to a unique temp .3dm before disposal so it can be opened
            // again at the end of the test.
            var path = TempFile(".3dm");
            Ui(() => doc.WriteFile(path, null));

            // Teardown on close depends on the initialized flag that AfterLicenceCheck sets; the
            // assertions expect every document-bound member cleared and the serial number reset to
            // 0.
            Ui(() => doc.Dispose());

            Assert.Null(Plugin.MassingDesigner);
            Assert.Null(Plugin.FacadeDesigner);
            Assert.Null(Plugin.LayerUtils);
            Assert.Null(Plugin.CurrentDocument);
            Assert.Equal(0u, Plugin.DocumentSerialNumber);

            // The documents here are created and opened directly, not through Open, to check that
            // the plug-in binds its session to each new document by itself.
            var created = Ui(() => RhinoDoc.Create(null));
            Assert.Same(created, Plugin.CurrentDocument);
            Assert.Equal(created.RuntimeSerialNumber, Plugin.DocumentSerialNumber);

            var opened = Ui(() => RhinoDoc.Open(path, out _));
            Assert.Same(opened, Plugin.CurrentDocument);
            Assert.Equal(opened.RuntimeSerialNumber, Plugin.DocumentSerialNumber);
            Assert.False(Plugin.IsDocumentTransitionInProgress);
            File.Delete(path);
        }

        [Fact]
        public void D1_ThePluginData_SurvivesWritingClosingAndReopeningTheDocument()
        {
            var doc = OpenFromPlan();
            var written = SavedData(doc).MassingPluginData;
            // For each building this records the bounding box of the podium's floors, or the first
            // tower's floors when there is no podium, to compare after the round trip.
            var floors = Buildings().Select(b => Box(Floors((GarriZo.DetailedMassing.Massing)b.Model.PodiumMassing ?? b.Model.TowerMassing[0]))).ToList();
            var path = TempFile(".3dm");
            Ui(() => doc.WriteFile(path, null));
            Ui(() => doc.Dispose());
            Assert.Null(Plugin.MassingDesigner);

            var reopened = Ui(() => RhinoDoc.Open(path, out _));
            // Passing existing makes Open initialize the reopened document instead of disposing it
            // and creating another.
            Open(existing: reopened);
            Settle();

            Assert.Equal(2, written.Buildings.Count);
            // Comparing the serialized JSON checks that the massing data survives the round trip
            // field for field.
            Assert.Equal(JsonConvert.SerializeObject(written), JsonConvert.SerializeObject(SavedData(reopened).MassingPluginData));
            Assert.Equal(floors, Buildings().Select(b => Box(Floors((GarriZo.DetailedMassing.Massing)b.Model.PodiumMassing ?? b.Model.TowerMassing[0]))));
            // In the default metre units the plan's podium has five floors, each 3.0 high.
            Assert.Equal(Enumerable.Repeat(3.0, 5), Heights(Buildings()[0].Model.PodiumMassing));
            File.Delete(path);
        }

        [Fact]
        public void P4_SwitchingTabs_SwapsTheMassingPreviewAndTheFacadeBlocks_AndStoresTheTab()
        {
            var doc = OpenWithFloors();
            Press(Plugin.MassingPanel, b => b.Text.Contains("Building"));
            SelectTab(1);
            MakeZoneWithFloorPlates(doc);
            // Five managed preview blocks are expected once the Floor Plates design is applied to
            // the zone built on the five floors.
            Assert.Equal(5, ManagedBlocks(doc).Count);
            Assert.False(Plugin.MassingDesigner.Conduit.Enabled);

            SelectTab(0);
            Assert.Empty(ManagedBlocks(doc));
            Assert.True(Plugin.MassingDesigner.Conduit.Enabled);
            // The selected tab is stored in the plug-in settings under LastTabIndex; -1 is
            // returned only if nothing was stored.
            Assert.Equal(0, Plugin.Settings.GetInteger("LastTabIndex", -1));

            SelectTab(1);
            Assert.Equal(5, ManagedBlocks(doc).Count);
            Assert.False(Plugin.MassingDesigner.Conduit.Enabled);
            Assert.Equal(1, Plugin.Settings.GetInteger("LastTabIndex", -1));

            // A document opened while the Facade tab shows keeps the massing preview off after its startup refresh.
            Open();
            // Open leaves the tab selection alone, so the Facade tab chosen above is still showing
            // when this document finishes its startup refresh.
            Assert.False(Plugin.MassingDesigner.Conduit.Enabled);
            // Returning to the massing tab keeps the shared plug-in from starting later tests on
            // the Facade tab.
            SelectTab(0);
        }

        [Fact]
        public void P5_ChangingTheModelUnits_ConvertsTheStoredLengthsAndReSolves()
        {
            var doc = OpenFromPlan();
            // The Facade tab is selected first so the re-solve after the unit change happens while
            // the massing preview is off; that state is captured before switching back.
            SelectTab(1);

            // With scaling on, metres to millimetres multiplies lengths by 1000: the 3.0 floor
            // height becomes 3000, and the podium box of 40 by 30 by 15 (five floors of 3) becomes
            // 40000 by 30000 by 15000.
            Ui(() => doc.AdjustModelUnitSystem(UnitSystem.Millimeters, true));
            Settle();
            var massingPreviewShown = Plugin.MassingDesigner.Conduit.Enabled;
            SelectTab(0);

            var podium = Buildings()[0].Model;
            // Compared to six decimal places, so rounding from the conversion does not fail the
            // check.
            Assert.Equal(3000.0, podium.FloorHeight, 6);
            Assert.Equal(Enumerable.Repeat(3000.0, 5), Heights(podium.PodiumMassing));
            Assert.Equal(new BoundingBox(new Point3d(0, 0, 0), new Point3d(40000, 30000, 15000)), Box(Floors(podium.PodiumMassing)));
            Assert.False(massingPreviewShown);
        }

        [Fact]
        public void P6_LayerColours_DriveThePreviewColours()
        {
            var doc = Open();

            Ui(() =>
            {
                doc.Layers[doc.Layers.FindByFullPath("GarriZo::Massing::Massing Podiums", -1)].Color = Color.Red;
                doc.Layers[doc.Layers.FindByFullPath("GarriZo::Massing::Massing Towers", -1)].Color = Color.Blue;
                doc.Layers[doc.Layers.FindByFullPath("GarriZo::Facade::Tower::Window Glass", -1)].Color = Color.Green;
            });
            // Pump lets the layer table events reach the handler that AfterLicenceCheck
            // subscribed, which updates the preview colours.
            Pump();

            // Colours are compared by ToArgb because System.Drawing.Color equality also compares
            // whether a colour is named, so Color.Red may not equal an equal colour built from
            // values.
            Assert.Equal(Color.Red.ToArgb(), Plugin.MassingDesigner.Conduit.PodiumColour.ToArgb());
            Assert.Equal(Color.Blue.ToArgb(), Plugin.MassingDesigner.Conduit.TowerColour.ToArgb());
            Assert.Equal(Color.Green.ToArgb(), Plugin.FacadeDesigner.Conduit.GlassColour.ToArgb());
            Assert.Equal(Color.Red.ToArgb(), Plugin.LayerUtils.MassingPodiumColour.ToArgb());
        }

        [Fact]
        public void P7_TheQueueStrip_ShowsQueuedAndRunningWork_CancelsTheQueue_AndDismissesAFailure()
        {
            Open();
            // Walks up from the tab control to the ancestor sitting directly under
            // UnifiedMassingPanel; that ancestor is the strip holding the queue header, buttons
            // and error banner.
            var strip = Ui(() => { Control c = Plugin.UnifiedMassingPanel.Tabs; while (c.Parent != null && c.Parent != Plugin.UnifiedMassingPanel) c = c.Parent; return c; });
            var queue = Plugin.DocumentActionQueue;

            // This action waits on an infinite delay that only its token can end, so it stays
            // running and the next action stays queued, which produces the header "... 1 queued".
            var running = queue.EnqueueAsync("FacadeDesigner.RebuildFacadeZone", new DocumentActionOptions { DisplayName = "Rebuild facade zone" }, token => Task.Delay(Timeout.Infinite, token));
            var queued = queue.EnqueueAsync("MassingDesigner.SolveMassing", new DocumentActionOptions { DisplayName = "Solve massing" }, token => Task.CompletedTask);
            Pump();
            Assert.Equal("Queue: Rebuild facade zone... 1 queued", Header(strip));

            Click(strip, "Cancel Queue");
            // Result blocks until both tasks finish; the running one ends through its token and
            // the queued one never starts.
            Assert.True(running.Result.Cancelled && queued.Result.Cancelled);
            Assert.DoesNotContain(Buttons(strip), b => b.Text == "Cancel Queue");
            Assert.True(queue.IsIdle);

            var failing = queue.EnqueueAsync("MassingDesigner.SolveMassing", new DocumentActionOptions { DisplayName = "Solve massing" },
                token => throw new InvalidOperationException("No input geometry."));
            Pump();
            // A faulted Task wraps its error in an AggregateException, so the thrown exception is
            // read from InnerException.
            Assert.IsType<InvalidOperationException>(failing.Exception?.InnerException);
            Assert.Equal("Queue: 1 failed", Header(strip));
            var banner = Ui(() => Descendants(strip).OfType<GarriZo.Shared_Elements.ErrorBanner>().Single());
            Assert.True(Ui(() => banner.Visible));
            Assert.Contains(Ui(() => Descendants(strip).OfType<Label>().Select(l => l.Text).ToList()), t => t.StartsWith("Recent: Solve massing") && t.Contains("No input geometry."));

            // Dismiss is expected to clear the failure count from the header and hide the banner.
            Click(strip, "Dismiss");
            Assert.DoesNotContain("failed", Header(strip));
            Assert.False(Ui(() => banner.Visible));
        }

        [Fact]
        public void P7_OneOptionsObjectWithoutAKey_QueuesEachAction()
        {
            Open();
            var queue = Plugin.DocumentActionQueue;
            // One options object with RejectIfQueuedOrRunning but no key is shared by both calls;
            // both must still run, so duplicate rejection is not triggered without a key.
            var options = new DocumentActionOptions { DisplayName = "Solve massing", DuplicatePolicy = DocumentActionDuplicatePolicy.RejectIfQueuedOrRunning };
            var gate = new TaskCompletionSource<bool>();

            var first = queue.EnqueueAsync("MassingDesigner.SolveMassing", options, token => gate.Task);
            var second = queue.EnqueueAsync("MassingDesigner.SolveMassing", options, token => Task.CompletedTask);
            // The gate is released only after the second action is enqueued, so the first is still
            // running when the second arrives.
            gate.SetResult(true);

            Assert.True(first.Result.Ok);
            Assert.True(second.Result.Ok);
            // Pumping leaves the queue idle for the next test.
            Pump();
        }

        [Fact]
        public void S1_SavedDesigns_ListTheShippedDesignsWithTheirIcons_DefaultsOfferNoDelete()
        {
            // The using block deletes the temporary design even when an assertion fails.
            using (var design = new TempDesign("TowerMassing", "Twisted Tower"))
            {
                var tower = OpenSavedDesigns();

                var cards = Cards(tower);
                // Maps each library file name to whether its Default field is true; a missing
                // field casts to null, and null == true is false, so such a file counts as the
                // user's own.
                var library = Directory.GetFiles(System.IO.Path.GetDirectoryName(design.Path), "*.json")
                    .ToDictionary(System.IO.Path.GetFileNameWithoutExtension, f => (bool?)Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(f))["Default"] == true);
                Assert.Equal(library.Keys.OrderBy(n => n), cards.Keys.OrderBy(n => n));
                Assert.True(library["Twisted Tower"]);
                // A Delete button must appear on exactly the cards whose design is not a default.
                Assert.All(library, d => Assert.Equal(!d.Value, Buttons(cards[d.Key]).Any(b => b.Text == "Delete")));
                var icon = Ui(() => Descendants(cards[design.Name]).OfType<ImageView>().Single().Image);
                // The temporary design stores a 32 by 32 icon, yet the card is expected to show it
                // at 150 by 150.
                Assert.Equal(new Eto.Drawing.Size(150, 150), Ui(() => icon.Size));
            }
        }

        [Fact]
        public void S2_ApplyingASavedDesign_ReplacesTheMassingsOperationStack()
        {
            var tower = OpenSavedDesigns();

            Click(Cards(tower)["Twisted Tower"], "Apply");
            Settle();

            Assert.Equal(new[] { "IterativeRotateOperation" }, tower.Model.MassingCompositeOperation.Operations.Select(o => o.Name));
            // Buildings[1] is the standalone tower, so its first tower's saved operations must
            // match the applied design.
            Assert.Equal(new[] { "IterativeRotateOperation" }, SavedData(Plugin.CurrentDocument).MassingPluginData.Buildings[1].TowerSaveData[0].OperationSaveData.Select(o => o.Type));
            // After settling, Apply is enabled again on the card just used.
            Assert.True(Ui(() => Buttons(Cards(tower)["Twisted Tower"]).Single(b => b.Text == "Apply").Enabled));
        }

        [Fact]
        public void S3_DeletingASavedDesign_RemovesItsFileAndItsCard()
        {
            using (var design = new TempDesign("TowerMassing", "Twisted Tower"))
            {
                var tower = OpenSavedDesigns();

                Click(Cards(tower)[design.Name], "Delete");
                Settle();

                // Deleting a card must remove the design's JSON file, while shipped designs such
                // as Twisted Tower keep their cards.
                Assert.False(File.Exists(design.Path));
                Assert.DoesNotContain(design.Name, Cards(tower).Keys);
                Assert.Contains("Twisted Tower", Cards(tower).Keys);
            }
        }

        [Fact]
        public void H1_UndoAndRedo_StepThroughTheHistory_RestoringTheChangedBuildingInPlace()
        {
            var doc = OpenFromPlan();
            var untouched = Buildings()[0];
            var tower = OpenFloorControls(Buildings()[1].TowerMassingViews[0]);
            // In this plan a tower of N storeys reports N + 1 floors: 8 storeys give 9, and the
            // earlier 12 give 13.
            Edit(TextBoxAfter(tower.Section.View, "Total Storeys"), "8");
            Assert.Equal(9, Floors(tower.Model).Count);

            Assert.True(Step(undo: true));
            Settle();
            Assert.Equal(13, Floors(Buildings()[1].TowerMassingViews[0].Model).Count);
            Assert.Equal(12, SavedData(doc).MassingPluginData.Buildings[1].TowerSaveData[0].OverrideStoreyCount);
            // Undo restores only the changed building, so the untouched building's view must be
            // the very same instance.
            Assert.Same(untouched, Buildings()[0]);

            Assert.True(Step(undo: false));
            Settle();
            Assert.Equal(9, Floors(Buildings()[1].TowerMassingViews[0].Model).Count);
            Assert.Equal(8, SavedData(doc).MassingPluginData.Buildings[1].TowerSaveData[0].OverrideStoreyCount);
            // After one undo and one redo the history is back at its latest state, so nothing
            // remains to redo.
            Assert.False(History.CanRedo);
        }

        // ---- helpers ----

        private static HistoryManager History => (HistoryManager)typeof(GarriZoPlugin).GetField("_history", Private).GetValue(Plugin);

        /// <summary>What UndoHistory / RedoHistory do after their licence check (the ↶ ↷ buttons).</summary>
        private static bool Step(bool undo) => Ui(() =>
        {
            var type = typeof(GarriZoPlugin);
            // When a restore cannot begin, nothing further runs and the step reports false.
            if (!(bool)type.GetMethod("TryBeginHistoryRestore", Private).Invoke(Plugin, null))
                return false;
            string json, label, current;
            if (!(undo ? History.TryUndo(out json, out label, out current) : History.TryRedo(out json, out label, out current)))
            {
                // A failed undo or redo still ends the restore that was begun, so the plug-in does
                // not stay in the restoring state.
                type.GetMethod("EndHistoryRestore", Private).Invoke(Plugin, null);
                return false;
            }
            // The restore runs as a document action, labelled with the history entry prefixed by
            // Undo or Redo.
            type.GetMethod("RunHistoryRestoreDocumentAction", Private).Invoke(Plugin, new object[] { json, (undo ? "Undo: " : "Redo: ") + label, current });
            return true;
        });

        private static void Press(Control root, Func<Button, bool> which)
        {
            // Picks the first visible matching button, then waits until the plug-in's work has
            // settled.
            Ui(() => Buttons(root).First(which).PerformClick());
            Settle();
        }

        private static void SelectTab(int index)
        {
            Ui(() => Plugin.UnifiedMassingPanel.Tabs.SelectedIndex = index);
            Settle();
        }

        private static string Header(Control strip) =>
            Ui(() => Descendants(strip).OfType<Label>().Select(l => l.Text).First(t => t != null && t.StartsWith("Queue:")));

        private static RhinoDoc OpenWithFloors() => Open(d =>
        {
            // Five boxes of 30 by 20, each 3.5 high, stacked from z = 0 to 17.5.
            for (var i = 0; i < 5; i++)
                d.Objects.AddBrep(new BoundingBox(new Point3d(0, 0, i * 3.5), new Point3d(30, 20, (i + 1) * 3.5)).ToBrep());
        });

        /// <summary>+ Building and + Facade Zone on the picked floors, then the Floor Plates design applied to its Plate section.</summary>
        private static void MakeZoneWithFloorPlates(RhinoDoc doc)
        {
            Press(Plugin.FacadeForm, b => b.Text.Contains("Building"));
            // Every object is selected so that + Facade Zone takes all five boxes as its picked
            // floors; the selection is cleared afterwards.
            Ui(() => { foreach (var o in doc.Objects.ToList()) doc.Objects.Select(o.Id); });
            Press(Plugin.FacadeForm, b => b.Text.Contains("Facade Zone"));
            Ui(() => doc.Objects.UnselectAll());
            var plate = Plugin.FacadeDesigner.BuildingFacadeViews.Single().FacadeZoneViews.Single().PlateSubview.SavedDesignExpander;
            // The Plate section's saved designs are expanded and settled first so the Floor Plates
            // card and its Apply button exist to be clicked.
            Ui(() => plate.Expanded = true);
            Settle();
            // The card is the first group box containing a label reading exactly "Floor Plates".
            Click(Ui(() => Descendants(plate).OfType<GroupBox>().First(g => Descendants(g).OfType<Label>().Any(l => l.Text == "Floor Plates"))), "Apply");
            Settle();
        }

        /// <summary>
        /// Only instance objects the facade designer counts as its own preview objects are
        /// returned.
        /// </summary>
        private static List<InstanceObject> ManagedBlocks(RhinoDoc doc) =>
            Ui(() => doc.Objects.OfType<InstanceObject>().Where(Plugin.FacadeDesigner.IsManagedPreviewObject).ToList());

        /// <summary>The plan document with its standalone tower's Saved Designs opened.</summary>
        private static MassingView OpenSavedDesigns()
        {
            OpenFromPlan();
            var tower = Buildings()[1].TowerMassingViews[0];
            // The building and then the tower are expanded before the Saved Designs expander
            // inside the tower's section is opened.
            Expand(tower.BuildingMassingView);
            Expand(tower);
            OpenExpander(tower.Section.View, "Saved Designs");
            return tower;
        }

        /// <summary>The cards of a massing's Saved Designs by their names.</summary>
        private static Dictionary<string, GroupBox> Cards(MassingView massing) => Ui(() =>
            Descendants(massing.Section.View).OfType<GarriZo.Shared_Elements.SavedDesignSection>().Single()
                .Items.SelectMany(i => Descendants(i.Control)).OfType<GroupBox>()
                .ToDictionary(g => Descendants(g).OfType<Label>().First().Text));

        /// <summary>
        /// A GUID in "N" format (32 hex digits) makes each temp path unique.
        /// </summary>
        private static string TempFile(string extension) =>
            System.IO.Path.Combine(System.IO.Path.GetTempPath(), "garrizo-" + Guid.NewGuid().ToString("N") + extension);

        /// <summary>
        /// A design of the user's own (not "Default") with an icon, saved beside a shipped one in the test's copy
        /// of the library; removed again at the end.
        /// </summary>
        private sealed class TempDesign : IDisposable
        {
            /// <summary>
            /// Six hex digits from a new GUID keep each temporary design's name distinct from the
            /// shipped designs.
            /// </summary>
            public readonly string Name = "My Design " + Guid.NewGuid().ToString("N").Substring(0, 6);
            public readonly string Path;

            public TempDesign(string section, string basedOn)
            {
                // The library is the Data folder for the section, found beside the plug-in
                // assembly.
                var folder = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(typeof(GarriZoPlugin).Assembly.Location), "Data", section);
                var design = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(System.IO.Path.Combine(folder, basedOn + ".json")));
                // Marking it as not default is what gives its card a Delete button.
                design["Default"] = false;
                using (var icon = new Bitmap(32, 32))
                using (var png = new MemoryStream())
                {
                    icon.Save(png, System.Drawing.Imaging.ImageFormat.Png);
                    // The icon is stored as base64-encoded PNG bytes inside the design JSON.
                    design["Icon"] = Convert.ToBase64String(png.ToArray());
                }
                Path = System.IO.Path.Combine(folder, Name + ".json");
                File.WriteAllText(Path, design.ToString());
            }

            public void Dispose()
            {
                // The existence check is needed because a test may already have deleted the file
                // through the card.
                if (File.Exists(Path))
                    File.Delete(Path);
            }
        }
    }
}
