using System;
using System.Collections.Generic;

namespace GarriZo.Facade.StateManagement
{
    [Serializable]
    public class FacadeOperationSaveData
    {
        /// <summary>
        /// Holds the operation's class name as matched by FacadeOperationRegistry, so changing it
        /// breaks loading.
        /// </summary>
        public string Type { get; set; }
        /// <summary>
        /// Values come from each parameter's SaveData; for a composite, the "SubOperations" entry
        /// holds a list of child FacadeOperationSaveData instead.
        /// </summary>
        public Dictionary<string, object> Parameters { get; set; } = new Dictionary<string, object>();
        /// <summary>
        /// Set only for composites; says which section of the zone the composite fills.
        /// </summary>
        public GarriZo.UI.SectionType Tag { get; set; }
    }
}
