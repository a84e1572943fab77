/*
 * Turns a facade operation's block instances into placement records grouped by definition index.
 * Each record holds the instance's plane, a semantic id from its instance link and a normalised
 * parent key. BuildPlacementsByDefinition calls ResolveInstanceLink for each instance, and the id
 * helpers are separate static steps.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using GarriZo.Facade.Operations;
using Rhino.Geometry;

namespace GarriZo.Facade.Operation_Interfaces
{
    public sealed class FacadeSourcePlacement
    {
        public Plane PlacementPlane { get; set; }
        public string SemanticSourceId { get; set; }
        public string ParentDescriptor { get; set; }
    }

    public static class FacadeSourceStreamContract
    {
        /// <summary>
        /// Prefers the instance's own InstanceIndex into FacadeInstanceLinks and falls back to the
        /// caller's iteration index. With 5 links, InstanceIndex -1 and iterationIndex 2 return
        /// link 2; a pair that is out of range on both counts returns null.
        /// </summary>
        public static FacadeInstanceLink ResolveInstanceLink(FacadeOperation sourceOperation, FacadeBlockInstance sourceInstance, int iterationIndex)
        {
            if (sourceOperation == null || sourceInstance == null)
                return null;

            var idx = sourceInstance.InstanceIndex;
            if (idx >= 0 && idx < sourceOperation.FacadeInstanceLinks.Count)
                return sourceOperation.FacadeInstanceLinks[idx];

            if (iterationIndex >= 0 && iterationIndex < sourceOperation.FacadeInstanceLinks.Count)
                return sourceOperation.FacadeInstanceLinks[iterationIndex];

            return null;
        }

        /// <summary>
        /// A null, empty or blank id falls back to the second argument; a null fallback gives an
        /// empty string.
        /// </summary>
        public static string ResolveSemanticSourceId(string semanticSourceId, string fallbackSemanticSourceId)
        {
            if (!string.IsNullOrWhiteSpace(semanticSourceId))
                return semanticSourceId;

            return fallbackSemanticSourceId ?? string.Empty;
        }

        public static int ParseTrailingInteger(string semanticSourceId, int defaultValue = 0)
        {
            if (string.IsNullOrWhiteSpace(semanticSourceId))
                return defaultValue;

            // Takes the last underscore-separated part: "panel_12" gives 12, "a__-3" gives -3, and
            // "panel_x" or "___" give the default.
            var parts = semanticSourceId.Split(new[] { '_' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0)
                return defaultValue;

            return int.TryParse(parts[parts.Length - 1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed)
                ? parsed
                : defaultValue;
        }

        public static Dictionary<int, List<FacadeSourcePlacement>> BuildPlacementsByDefinition(FacadeOperation sourceOperation)
        {
            var placementsByDefinition = new Dictionary<int, List<FacadeSourcePlacement>>();
            if (sourceOperation == null)
                return placementsByDefinition;

            for (var i = 0; i < sourceOperation.FacadeBlockInstances.Count; i++)
            {
                var sourceInstance = sourceOperation.FacadeBlockInstances[i];
                if (sourceInstance == null) continue;

                var definitionIndex = sourceInstance.DefinitionIndex;
                // Instances without a definition are left out of every group.
                if (definitionIndex < 0) continue;

                // A fresh world XY plane moved by the instance transform gives the placement
                // frame.
                var worldPlane = Plane.WorldXY;
                worldPlane.Transform(sourceInstance.Transform);
                // Loop index i is the fallback when the instance's own index misses.
                var link = ResolveInstanceLink(sourceOperation, sourceInstance, i);
                // Groups are created on first use, so within each list placements keep instance
                // order.
                if (!placementsByDefinition.TryGetValue(definitionIndex, out var placements))
                {
                    placements = new List<FacadeSourcePlacement>();
                    placementsByDefinition[definitionIndex] = placements;
                }

                // SemanticSourceId stays null when no link resolves; ParentDescriptor is empty
                // when the definition list is null or too short.
                placements.Add(new FacadeSourcePlacement
                {
                    PlacementPlane = worldPlane,
                    SemanticSourceId = link?.SemanticSourceId,
                    ParentDescriptor = sourceOperation.FacadeBlockDefinitions != null
                                      && definitionIndex >= 0
                                      && definitionIndex < sourceOperation.FacadeBlockDefinitions.Count
                        ? GarriZo.Facade.Operations.FacadeParentIdentity.NormalizeDefinitionKey(sourceOperation.FacadeBlockDefinitions[definitionIndex]?.DefinitionKey)
                        : string.Empty
                });
            }

            return placementsByDefinition;
        }
    }
}
