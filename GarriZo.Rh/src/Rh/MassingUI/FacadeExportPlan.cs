/*
 * Plain data holders for planning a facade export. A building plan groups per-zone plans, and each
 * zone plan carries its source massing, layer index, tower flag and the Breps to export. The
 * building plan also keeps podium and tower Brep counts and merged-away counts.
 */
using System.Collections.Generic;
using Rhino.Geometry;

namespace GarriZo.Rh.MassingUI
{
    public sealed class FacadeExportZonePlan
    {
        public DetailedMassing.Massing Source { get; set; }
        public string ZoneName { get; set; }
        public int LayerIndex { get; set; }
        public bool IsTower { get; set; }
        /// <summary>
        /// Starts as an empty list so callers can add Breps without a null check, though the setter
        /// can still replace it.
        /// </summary>
        public List<Brep> Breps { get; set; } = new List<Brep>();
    }

    public sealed class FacadeExportBuildingPlan
    {
        public BuildingMassingView SourceView { get; set; }
        public int BuildingId { get; set; }
        public string BuildingName { get; set; }
        public List<FacadeExportZonePlan> Zones { get; set; } = new List<FacadeExportZonePlan>();
        public int PodiumBrepsCount { get; set; }
        public int TowerBrepsCount { get; set; }
        public int PodiumMergedAwayCount { get; set; }
        public int TowerMergedAwayCount { get; set; }
    }
}
