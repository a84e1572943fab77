/*
 * Holds the restore scope taken from a PluginDataDiff: the same change flags and id sets, copied
 * into the plan, plus a RequiresFullRestore switch. A plan built with new defaults to a full
 * restore. FromDiff always clears that switch, even for a null diff, which leaves both flags false
 * and no ids.
 */
using System.Collections.Generic;

namespace GarriZo.Rh.History
{
    internal sealed class RestorePlan
    {
        public bool HasMassingChanges { get; set; }
        public bool HasFacadeChanges { get; set; }
        public HashSet<int> ChangedMassingBuildingIds { get; } = new HashSet<int>();
        public HashSet<int> ChangedFacadeBuildingIds { get; } = new HashSet<int>();
        public Dictionary<int, HashSet<int>> ChangedFacadeZoneIdsByBuildingId { get; } = new Dictionary<int, HashSet<int>>();

        /// <summary>
        /// Defaults to true, so only plans produced by FromDiff start as partial.
        /// </summary>
        public bool RequiresFullRestore { get; set; } = true;

        public static RestorePlan FromDiff(PluginDataDiff diff)
        {
            var plan = new RestorePlan
            {
                HasMassingChanges = diff?.HasMassingChanges ?? false,
                HasFacadeChanges = diff?.HasFacadeChanges ?? false,
                RequiresFullRestore = false
            };

            if (diff == null)
            {
                return plan;
            }

            foreach (var id in diff.ChangedMassingBuildingIds)
            {
                plan.ChangedMassingBuildingIds.Add(id);
            }

            foreach (var id in diff.ChangedFacadeBuildingIds)
            {
                plan.ChangedFacadeBuildingIds.Add(id);
            }

            foreach (var kvp in diff.ChangedFacadeZoneIdsByBuildingId)
            {
                // Each inner set is copied, so the plan and the diff never share a mutable zone
                // set.
                plan.ChangedFacadeZoneIdsByBuildingId[kvp.Key] = new HashSet<int>(kvp.Value);
            }

            return plan;
        }
    }
}
