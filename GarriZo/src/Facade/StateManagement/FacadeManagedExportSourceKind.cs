/*
 * Serializable export source kinds; None aliases Unknown at 0, and Building, Podium and Tower
 * follow as 1 to 3.
 */
using System;

namespace GarriZo.Facade.StateManagement
{
    [Serializable]
    public enum FacadeManagedExportSourceKind
    {
        Unknown = 0,
        None = Unknown,
        Building = 1,
        Podium = 2,
        Tower = 3
    }
}
