/*
 * Lists the operations that come before a given operation in its parent's operation list and
 * implement IGridCellSelectionPatternProvider, and offers each one as an option keyed by
 * "index:name". A caller shows these options and later resolves a stored key back to a copy of
 * that provider's topology-to-cell-set map or to the provider operation itself. Both lookups
 * rebuild keys from each provider's current position and name, so a stored key stops matching if
 * an earlier operation is inserted, removed or renamed.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GarriZo.Facade.Operation_Interfaces
{
    public sealed class GridCellSelectionPatternOption
    {
        public string Key { get; set; } = string.Empty;
        public string Label { get; set; } = string.Empty;
        public Dictionary<string, HashSet<string>> SelectionByTopology { get; set; } = null!;
    }

    public static class GridCellSelectionPatternResolver
    {
        /// <summary>
        /// Joins the zero-based position with the name: index 2 and name "Grid" give "2:Grid", and
        /// a null operation gives "2:unknown".
        /// </summary>
        public static string BuildProviderKey(FacadeOperation op, int indexInComposite)
        {
            return $"{indexInComposite}:{op?.Name ?? "unknown"}";
        }

        public static List<GridCellSelectionPatternOption> GetUpstreamOptions(FacadeOperation current)
        {
            var options = new List<GridCellSelectionPatternOption>();
            if (current?.ParentOperation?.Operations == null) return options;

            var ops = current.ParentOperation.Operations;
            int currentIndex = ops.FindIndex(o => ReferenceEquals(o, current));
            // Only an operation that is found and is not first can have upstream providers; index
            // -1 (not found) or 0 gives an empty list.
            if (currentIndex <= 0) return options;

            for (int i = 0; i < currentIndex; i++)
            {
                if (!(ops[i] is IGridCellSelectionPatternProvider provider)) continue;
                var selectionByTopology = provider.GetSelectionPatternByTopology();
                // Labels are one-based for display, and a null map from a provider becomes an
                // empty ordinal dictionary.
                options.Add(new GridCellSelectionPatternOption
                {
                    Key = BuildProviderKey(ops[i], i),
                    Label = $"{i + 1}. {ops[i].Name}",
                    SelectionByTopology = selectionByTopology ?? new Dictionary<string, HashSet<string>>(StringComparer.Ordinal)
                });
            }

            return options;
        }

        public static Dictionary<string, HashSet<string>> ResolveByKey(FacadeOperation current, string? key)
        {
            if (string.IsNullOrWhiteSpace(key)) return new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
            var options = GetUpstreamOptions(current);
            var pick = options.FirstOrDefault(o => string.Equals(o.Key, key, StringComparison.Ordinal));
            if (pick?.SelectionByTopology == null)
                return new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);

            // Every set is copied, so the caller can edit the result without touching the
            // provider's data; null sets become empty sets.
            var cloned = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
            foreach (var kv in pick.SelectionByTopology)
                cloned[kv.Key] = kv.Value != null
                    ? new HashSet<string>(kv.Value, StringComparer.Ordinal)
                    : new HashSet<string>(StringComparer.Ordinal);
            return cloned;
        }

        public static FacadeOperation? ResolveProviderOperationByKey(FacadeOperation current, string? key)
        {
            if (string.IsNullOrWhiteSpace(key) || current?.ParentOperation?.Operations == null) return null;
            var ops = current.ParentOperation.Operations;
            int currentIndex = ops.FindIndex(o => ReferenceEquals(o, current));
            if (currentIndex <= 0) return null;

            // Checks keys the same way GetUpstreamOptions builds them, but never asks a provider
            // for its pattern.
            for (int i = 0; i < currentIndex; i++)
            {
                if (!(ops[i] is IGridCellSelectionPatternProvider)) continue;
                if (string.Equals(BuildProviderKey(ops[i], i), key, StringComparison.Ordinal))
                    return ops[i];
            }

            return null;
        }
    }
}
