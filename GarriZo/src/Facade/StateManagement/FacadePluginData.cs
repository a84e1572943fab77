using System;
using System.Collections.Generic;

namespace GarriZo.Facade.StateManagement
{
    /// <summary>
    /// Facade state saved with the document, together with the saved position and size of the
    /// editing window.
    /// </summary>
    [Serializable]
    public class FacadePluginData
    {
        public List<BuildingFacadeSaveData> BuildingFacades { get; set; } = new List<BuildingFacadeSaveData>();
        public bool SolverEnabled { get; set; } = true;

        // Saved Form geometry
        public int FormX { get; set; } = 100;
        public int FormY { get; set; } = 100;
        public int FormWidth { get; set; } = 800;
        public int FormHeight { get; set; } = 600;

        // Managed preview link state, keyed by zone key
        public List<string> FullyUnlinkedZoneKeys { get; set; } = new List<string>();
        public List<string> PendingRelinkZoneKeys { get; set; } = new List<string>();
        public Dictionary<string, Dictionary<string, List<string>>> SuppressedManagedInstancesByZone { get; set; } = new Dictionary<string, Dictionary<string, List<string>>>();
    }
}
