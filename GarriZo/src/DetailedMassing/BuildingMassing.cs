/*
 * Models one building as an optional podium plus a list of towers, and keeps its own issue flag in
 * sync with theirs. The podium setter, SetTowers, AddTower and RemoveTower keep the
 * IssueStatusChanged subscriptions matched to the current children. Each of those changes, and
 * each child event, re-runs ComputeHasIssue. Floor height is read from and written to the floor
 * system definition, which defaults to 3000 mm converted to document units. TearDown detaches and
 * tears down every child, then stops any further recomputation. The static methods convert to and
 * from BuildingSaveData, which stores floor height in millimetres.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GarriZo.DetailedMassing.StateManagement;
using Rhino.Geometry;

namespace GarriZo.DetailedMassing
{
    public class BuildingMassing : GarriZoBase
    {
        public int Id { get; set; } // Unique identifier for the building massing
        /// <summary>
        /// Has no storage of its own, so reading it can create the default floor system through the
        /// FloorSystem getter.
        /// </summary>
        public double FloorHeight
        {
            get => FloorSystem.DefaultFloorHeight;
            set => FloorSystem.DefaultFloorHeight = value;
        }

        private bool _isTornDown = false;
        private FloorSystemDefinition _floorSystem;

        /// <summary>
        /// Never returns null: the getter creates the 3000 mm default on first use, and the setter
        /// swaps a null value for that same default.
        /// </summary>
        public FloorSystemDefinition FloorSystem
        {
            get
            {
                if (_floorSystem == null)
                {
                    double defaultFloorHeight = DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits(3000.0);
                    _floorSystem = FloorSystemDefinition.CreateDefault(defaultFloorHeight);
                }

                return _floorSystem;
            }
            set
            {
                double defaultFloorHeight = DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits(3000.0);
                _floorSystem = value ?? FloorSystemDefinition.CreateDefault(defaultFloorHeight);
            }
        }
        public Vector3d BaseVector { get; private set; }
        /// <summary>
        /// Backing store for PodiumMassing; assign through the public property so the subscription
        /// bookkeeping and the issue recompute run.
        /// </summary>
        private PodiumMassing _podiumMassing { get; set; }
        public IReadOnlyList<TowerMassing> TowerMassing => _towerMassing;

        // --- Issue aggregation ---
        private readonly EventHandler<bool> _podiumIssueStatusChangedHandler;
        /// <summary>
        /// Both handlers are created once in the constructor and reused, so each -= removes the
        /// exact delegate instance that += added.
        /// </summary>
        private readonly EventHandler<bool> _towerIssueStatusChangedHandler;
        private readonly List<TowerMassing> _towerMassing = new List<TowerMassing>();

        public BuildingMassing(int id)
        {
            Id = id;
            Name = $"Building {id}";
            double defaultFloorHeight = DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits(3000.0);
            FloorSystem = FloorSystemDefinition.CreateDefault(defaultFloorHeight);
            _podiumIssueStatusChangedHandler = Podium_IssueStatusChanged;
            _towerIssueStatusChangedHandler = Tower_IssueStatusChanged;
        }

        private void Podium_IssueStatusChanged(object sender, bool hasIssue)
        {
            ComputeHasIssue();
        }
        private void Tower_IssueStatusChanged(object sender, bool hasIssue)
        {
            ComputeHasIssue();
        }

        public PodiumMassing PodiumMassing
        {
            get => _podiumMassing;
            set
            {
                // Assigning the same instance again returns early, so the podium is not subscribed
                // twice.
                if (ReferenceEquals(_podiumMassing, value)) return;

                // Unsubscribe from previous instance
                if (_podiumMassing is not null)
                    _podiumMassing.IssueStatusChanged -= _podiumIssueStatusChangedHandler;

                _podiumMassing = value;

                if (_podiumMassing is not null)
                    _podiumMassing.IssueStatusChanged += _podiumIssueStatusChangedHandler;

                ComputeHasIssue();
            }
        }

        /// <summary>
        /// Replaces the whole tower list: old towers are unsubscribed but not torn down, and null
        /// entries in the input are skipped. Duplicates within the input are not filtered, so such
        /// a tower is added and subscribed once per occurrence.
        /// </summary>
        public void SetTowers(IEnumerable<TowerMassing> towers)
        {
            // Unsubscribe all existing
            foreach (var t in _towerMassing)
                t.IssueStatusChanged -= _towerIssueStatusChangedHandler;

            _towerMassing.Clear();

            if (towers is not null)
            {
                foreach (var t in towers)
                {
                    if (t is null) continue;
                    _towerMassing.Add(t);
                    t.IssueStatusChanged += _towerIssueStatusChangedHandler;
                }
            }

            ComputeHasIssue();
        }

        public void AddTower(TowerMassing tower)
        {
            if (tower is null) return;
            // A tower already in the list is ignored, which keeps it from being subscribed twice.
            if (_towerMassing.Contains(tower)) return;

            _towerMassing.Add(tower);
            tower.IssueStatusChanged += _towerIssueStatusChangedHandler;
            ComputeHasIssue();
        }

        /// <summary>
        /// Returns false for null or for a tower that is not in the list, and unsubscribes only
        /// when the removal succeeded.
        /// </summary>
        public bool RemoveTower(TowerMassing tower)
        {
            if (tower is null) return false;

            var removed = _towerMassing.Remove(tower);
            if (removed)
            {
                tower.IssueStatusChanged -= _towerIssueStatusChangedHandler;
                ComputeHasIssue();
            }
            return removed;
        }

        /// <summary>
        /// Collects podium breps first, then each tower's breps in list order, skipping null
        /// towers.
        /// </summary>
        public override List<GeometryBase> GetAllSubMassingBreps()
        {
            var allBreps = new List<GeometryBase>();
            if (PodiumMassing is not null) allBreps.AddRange(PodiumMassing?.CurrentBreps);
            foreach (var tower in TowerMassing)
            {
                if (tower is null) continue;
                allBreps.AddRange(tower.CurrentBreps);
            }

            return allBreps;
        }

        /// <summary>
        /// Sets the flag to true as soon as the podium or any tower reports an issue, stopping the
        /// scan there; otherwise sets it to false. After TearDown it leaves the flag unchanged.
        /// </summary>
        public void ComputeHasIssue()
        {
            if (_isTornDown) return;

            var newValue = false;

            // Podium
            if (PodiumMassing is not null && PodiumMassing.HasIssue)
            {
                newValue = true;
                SetHasIssueInternal(newValue);
                return;
            }

            // Towers
            foreach (var t in TowerMassing)
            {
                if (t.HasIssue)
                {
                    newValue = true;
                    SetHasIssueInternal(newValue);
                    return;
                }
            }

            SetHasIssueInternal(newValue);
        }

        /// <summary>Release subscriptions and break references to reduce leak risk.</summary>
        public void TearDown()
        {
            // The flag is set before the children are torn down, so any ComputeHasIssue call
            // triggered during teardown returns immediately; a second TearDown call does nothing.
            if (_isTornDown) return;
            _isTornDown = true;

            if (_podiumMassing is not null)
            {
                _podiumMassing.IssueStatusChanged -= _podiumIssueStatusChangedHandler;
                _podiumMassing.TearDown();
                _podiumMassing = null;
            }

            foreach (var tower in _towerMassing)
            {
                if (tower is null) continue;
                tower.IssueStatusChanged -= _towerIssueStatusChangedHandler;
                tower.TearDown();
            }
            _towerMassing.Clear();

            ClearIssueStatusSubscriptions();
        }

        #region Serialization

        /// <summary>
        /// Converts floor height from document units to millimetres and drops null towers before
        /// converting each one.
        /// </summary>
        public static BuildingSaveData BuildingToSaveData(BuildingMassing building)
        {
            return new BuildingSaveData
            {
                Id = building.Id,
                FloorHeight = DocumentUnitUtils.ConvertActiveDocumentUnitsToMillimeters(building.FloorHeight),
                FloorSystem = FloorSystemDefinition.ToSaveData(building.FloorSystem),
                Name = building.Name,
                BaseVector = building.BaseVector,
                PodiumSaveData = PodiumMassing.PodiumToSaveData(building.PodiumMassing),
                TowerSaveData = building.TowerMassing
                    .Where(t => t is not null)
                    .Select(t => GarriZo.DetailedMassing.TowerMassing.TowerToSaveData(t))
                    .ToList()
            };
        }

        /// <summary>
        /// Order matters: the floor system is restored before the podium and towers, which are
        /// built with a reference to this building. They are attached through the property and
        /// SetTowers so their issue events get subscribed.
        /// </summary>
        public static BuildingMassing BuildingFromSaveData(BuildingSaveData save)
        {
            var building = new BuildingMassing(save.Id)
            {
                Name = save.Name
            };

            // The saved height is in millimetres, as written by BuildingToSaveData; a value of
            // zero or below falls back to the building's current default height converted to
            // millimetres, e.g. 3000.
            double saveInUnits = save.FloorHeight > 0
                ? save.FloorHeight
                : DocumentUnitUtils.ConvertActiveDocumentUnitsToMillimeters(building.FloorHeight);

            building.FloorSystem = FloorSystemDefinition.FromSaveData(save.FloorSystem, saveInUnits);

            building.PodiumMassing = PodiumMassing.PodiumFromSaveData(save.PodiumSaveData, building);

            var towers = save.TowerSaveData.Select(t => GarriZo.DetailedMassing.TowerMassing.TowerFromSaveData(t, building)).ToList();
            // SetTowers skips any null results and recomputes the issue flag once after all towers
            // are attached.
            building.SetTowers(towers);

            return building;
        }

        #endregion
    }
}
