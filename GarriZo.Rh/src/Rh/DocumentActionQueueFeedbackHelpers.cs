/*
 * Reports whether the document action with the given key is running or queued, using one snapshot
 * of the plugin's document action queue. A running match wins over a queued one. A false result
 * leaves state at Completed, and a blank key or a missing plugin, queue or snapshot also gives
 * false.
 */
using System;
using System.Linq;
using GarriZo.Execution;

namespace GarriZo.Rh
{
    internal static class DocumentActionQueueFeedbackHelpers
    {
        public static bool TryGetActiveState(string key, out DocumentActionUiState state)
        {
            state = DocumentActionUiState.Completed;
            if (string.IsNullOrWhiteSpace(key))
                return false;

            var snapshot = GarriZoPlugin.Instance?.DocumentActionQueue?.GetSnapshot();
            if (snapshot == null)
                return false;

            if (ContainsAction(snapshot.Running, key))
            {
                state = DocumentActionUiState.Running;
                return true;
            }

            if (ContainsAction(snapshot.Queued, key))
            {
                state = DocumentActionUiState.Queued;
                return true;
            }

            return false;
        }

        public static bool ContainsAction(System.Collections.Generic.IEnumerable<DocumentActionStatusItem> items, string key)
        {
            if (items == null)
                return false;

            // Keys match ignoring case. A null item or a null key compares as an empty string.
            return items.Any(item => string.Equals(item?.Key ?? string.Empty, key ?? string.Empty, StringComparison.OrdinalIgnoreCase));
        }
    }
}
