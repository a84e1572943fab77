/*
 * Tests of the undo/redo history bounds, of the snapshot diff between two PluginData values and of
 * the restore plan built from a diff. The history tests record string snapshots and walk them with
 * TryUndo and TryRedo. The diff and plan tests build minimal save data through the helpers at the
 * end, which differ only in ids, names and titles.
 */
using System.Collections.Generic;
using System.Linq;
using GarriZo.DetailedMassing.StateManagement;
using GarriZo.Facade.StateManagement;
using GarriZo.Persistence;
using GarriZo.Rh.History;
using Xunit;

namespace GarriZo.Tests.History
{
    /// <summary>The rules undo/redo rests on: the history's bounds, the snapshot diff and the restore plan made from it.</summary>
    public class HistoryRuleTests
    {
        [Fact]
        public void History_Keeps100UndoSteps_DroppingTheOldest()
        {
            // With a limit of 100, the history starts at s0 and records s1 to s105, so s105 is
            // current.
            var history = new HistoryManager(100);
            history.Reset("s0");
            for (var i = 1; i <= 105; i++)
                history.Record("s" + i, "Change " + i);

            var undone = new List<string>();
            // Each TryUndo yields the snapshot before the current one, so the loop runs until the
            // oldest kept step is reached.
            while (history.TryUndo(out var json, out _, out _))
                undone.Add(json);

            // The first undo gives s104, and 100 undos end at s5, so s0 to s4 were dropped as the
            // oldest.
            Assert.Equal(100, undone.Count);
            Assert.Equal("s104", undone.First());
            Assert.Equal("s5", undone.Last());
            var redone = 0;
            while (history.TryRedo(out var json, out _, out _))
                redone++;
            // Every undone step can be redone, back up to s105.
            Assert.Equal(100, redone);
        }

        [Fact]
        public void History_RaisesSmallLimitsToTen_IgnoresUnchangedSnapshots_AndANewEditDropsTheRedoSteps()
        {
            var history = new HistoryManager(3);
            // Before Reset there is nothing to undo.
            Assert.False(history.TryUndo(out _, out _, out _));
            history.Reset("s0");
            for (var i = 1; i <= 12; i++)
                history.Record("s" + i, null);
            // Recording the snapshot that is already current returns false and adds no step.
            Assert.False(history.Record("s12", "Same"));

            var undos = 0;
            while (history.TryUndo(out _, out _, out _))
                undos++;
            // The limit of 3 acts as 10: from s12, ten undos reach s2.
            Assert.Equal(10, undos);

            history.TryRedo(out var json, out var label, out var from);
            // Redo from s2 gives s3; the null label recorded with it comes back as "Change", and
            // the third value is the snapshot being left, s2.
            Assert.Equal(("s3", "Change", "s2"), (json, label, from));
            // A new record after an undo is accepted and discards the redo steps.
            Assert.True(history.Record("edit", "Edit"));
            Assert.False(history.CanRedo);
        }

        [Fact]
        public void Diff_ListsOnlyTheMassingBuildingsThatChangedOrCameOrWent()
        {
            var current = Data(massing: new[] { Massing(0, "A"), Massing(1, "B"), Massing(2, "C") });
            var target = Data(massing: new[] { Massing(0, "A"), Massing(1, "B renamed"), Massing(3, "D") });

            var diff = PluginDataDiff.Build(current, target);

            Assert.True(diff.HasMassingChanges);
            Assert.False(diff.HasFacadeChanges);
            // B renamed is building 1, C gone is building 2 and D new is building 3; the unchanged
            // A is not listed.
            Assert.Equal(new[] { 1, 2, 3 }, diff.ChangedMassingBuildingIds.OrderBy(i => i));
        }

        [Fact]
        public void Diff_AZoneOnlyEdit_MarksTheZoneButNotItsBuilding()
        {
            var current = Data(facade: new[] { Facade(4, "Tower", Zone(0, "North"), Zone(1, "South")) });
            var target = Data(facade: new[] { Facade(4, "Tower", Zone(0, "North"), Zone(1, "South glazed")) });

            var diff = PluginDataDiff.Build(current, target);

            Assert.True(diff.HasFacadeChanges);
            // Only zone 1's title changed, so building 4 itself is not listed, but its changed
            // zone is.
            Assert.Empty(diff.ChangedFacadeBuildingIds);
            Assert.Equal(new[] { 1 }, diff.ChangedFacadeZoneIdsByBuildingId[4]);
        }

        [Fact]
        public void Diff_AZonesLinkState_ResolvesItsKeyByTheLastZoneMarker()
        {
            var current = Data(facade: new[] { Facade(7, "Tower_Zone_A", Zone(3, "Z")), Facade(8, "Tower", Zone(3, "Z")) });
            var target = Data(facade: new[] { Facade(7, "Tower_Zone_A", Zone(3, "Z")), Facade(8, "Tower", Zone(3, "Z")) });
            // The target differs only by this unlinked-zone key; buildings 7 and 8 both have a
            // zone 3.
            target.FacadePluginData.FullyUnlinkedZoneKeys.Add("Tower_Zone_A_zone3");

            var diff = PluginDataDiff.Build(current, target);

            Assert.True(diff.HasFacadeChanges);
            // Building 7's title already contains "_Zone_", so the key resolves to title
            // "Tower_Zone_A" and zone 3 only if it is split at its last zone marker; building 8,
            // titled "Tower", is left unmarked.
            Assert.Equal(new[] { 7 }, diff.ChangedFacadeZoneIdsByBuildingId.Keys);
            Assert.Equal(new[] { 3 }, diff.ChangedFacadeZoneIdsByBuildingId[7]);
        }

        [Fact]
        public void RestorePlan_CopiesTheDiffsIdsForAnInPlaceRestore_AndAMissingTargetChangesEverything()
        {
            var diff = PluginDataDiff.Build(
                Data(massing: new[] { Massing(0, "A") }, facade: new[] { Facade(2, "T", Zone(5, "Z")) }),
                Data(massing: new[] { Massing(0, "A2") }, facade: new[] { Facade(2, "T", Zone(5, "Z2")) }));

            var plan = RestorePlan.FromDiff(diff);
            // Adding 99 to the plan's set leaves the diff's set at [5], so the plan holds copies
            // of the diff's ids.
            plan.ChangedFacadeZoneIdsByBuildingId[2].Add(99);

            Assert.False(plan.RequiresFullRestore);
            Assert.True(plan.HasMassingChanges && plan.HasFacadeChanges);
            Assert.Equal(new[] { 0 }, plan.ChangedMassingBuildingIds);
            Assert.Equal(new[] { 5 }, diff.ChangedFacadeZoneIdsByBuildingId[2]);
            // A plan made without a diff asks for a full restore.
            Assert.True(new RestorePlan().RequiresFullRestore);

            // A null target marks both massing and facade as changed, yet the plan lists no
            // building ids.
            var everything = PluginDataDiff.Build(Data(), null);
            Assert.True(everything.HasMassingChanges && everything.HasFacadeChanges);
            Assert.Empty(RestorePlan.FromDiff(everything).ChangedMassingBuildingIds);
        }

        /// <summary>
        /// A null sequence becomes an empty list, so Data() is plug-in data with no buildings.
        /// </summary>
        private static PluginData Data(IEnumerable<BuildingSaveData> massing = null, IEnumerable<BuildingFacadeSaveData> facade = null) =>
            new PluginData(
                new MassingPluginData { Buildings = (massing ?? Enumerable.Empty<BuildingSaveData>()).ToList() },
                new FacadePluginData { BuildingFacades = (facade ?? Enumerable.Empty<BuildingFacadeSaveData>()).ToList() });

        /// <summary>
        /// Floor height and the empty tower list are the same for every building, so only id and
        /// name can differ.
        /// </summary>
        private static BuildingSaveData Massing(int id, string name) =>
            new BuildingSaveData { Id = id, Name = name, FloorHeight = 3000, TowerSaveData = new List<TowerSaveData>() };

        private static BuildingFacadeSaveData Facade(int id, string title, params FacadeZoneSaveData[] zones) =>
            new BuildingFacadeSaveData { Id = id, Title = title, FloorHeight = 3000, FacadeZones = zones.ToList() };

        private static FacadeZoneSaveData Zone(int id, string title) => new FacadeZoneSaveData { Id = id, Title = title, IsVisible = true };
    }
}
