/*
 * Runs the shared steps after creating buildings: the designer solves the massing, then the
 * caller's list rebuild runs if one was given, then state is saved when requested.
 */
using System;
using GarriZo.DetailedMassing;
using GarriZo.Rh;

namespace GarriZo.Rh.MassingUI
{
    /// <summary>
    /// Shared post-creation workflow for newly created buildings/building sets.
    /// </summary>
    internal static class MassingCreationWorkflowHelper
    {
        public static void FinalizeAfterCreation(
            MassingDesigner designer,
            Action rebuildBuildingList = null,
            bool saveState = true)
        {
            // A null designer skips every step, including the save.
            if (designer == null)
                return;

            designer.SolveMassing();
            if (rebuildBuildingList != null)
                rebuildBuildingList();

            if (saveState)
                GarriZoPlugin.Instance?.SaveStateToDocument();
        }
    }
}
