/*
 * Contract returning a map from string keys to sets of strings for grid cell selection.
 */
using System.Collections.Generic;
using GarriZo.Parameter_Interfaces;

namespace GarriZo.Facade.Operation_Interfaces
{
    public interface IGridCellSelectionPatternProvider
    {
        Dictionary<string, HashSet<string>> GetSelectionPatternByTopology();
    }
}
