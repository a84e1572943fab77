/*
 * Turns a default floor height, tag heights and per-floor assignments into stacked floor bands,
 * and carries that floor system to and from millimetre save data. Tags come in two layers,
 * inherited and local, and every merge matches keys ignoring case, with the later layer replacing
 * the earlier entry in place. BuildFloorBands resolves each assignment's floor offsets through
 * ResolveOffsets, stacks body floors from the base upward, places the reserved top band last, and
 * then writes resolved floor ids back onto the caller's assignment objects. The static helpers
 * work only on the tag and assignment lists passed in, and return new lists or clones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GarriZo.DetailedMassing.StateManagement;
using GarriZo.Parameter_Interfaces;

namespace GarriZo.DetailedMassing
{
    /// <summary>
    /// Evaluated building floor system.
    /// Heights are stored in active document units for runtime evaluation.
    /// </summary>
    public sealed class FloorSystemDefinition
    {
        /// <summary>
        /// Height of an ordinary floor in active document units. BuildFloorBands returns no bands
        /// when this is at or below the tolerance, and lobby and mechanical heights are measured
        /// against twice this value.
        /// </summary>
        public double DefaultFloorHeight { get; set; }

        /// <summary>
        /// Tags from a shared source. GetEffectiveTags lets an entry in Tags replace any entry here
        /// with the same key, ignoring case, and ToSaveData does not write this list.
        /// </summary>
        public List<BuildingFloorTagDefinition> InheritedTags { get; set; } = new List<BuildingFloorTagDefinition>();

        /// <summary>
        /// Local tags; these are the only tags ToSaveData writes and FromSaveData fills.
        /// </summary>
        public List<BuildingFloorTagDefinition> Tags { get; set; } = new List<BuildingFloorTagDefinition>();

        /// <summary>
        /// Deep copy: each non-null tag is cloned into a new list, null entries are dropped and a
        /// null list becomes empty, so editing the copy's lists does not reach this instance.
        /// </summary>
        public FloorSystemDefinition Clone()
        {
            return new FloorSystemDefinition
            {
                DefaultFloorHeight = DefaultFloorHeight,
                InheritedTags = (InheritedTags ?? new List<BuildingFloorTagDefinition>())
                    .Where(x => x != null)
                    .Select(x => x.Clone())
                    .ToList(),
                Tags = (Tags ?? new List<BuildingFloorTagDefinition>())
                    .Where(x => x != null)
                    .Select(x => x.Clone())
                    .ToList()
            };
        }

        /// <summary>
        /// Searches the merged inherited-plus-local view, so a local tag hides an inherited one
        /// with the same key. The match ignores case but not surrounding spaces, and a blank key
        /// returns null.
        /// </summary>
        public BuildingFloorTagDefinition FindTag(string tagKey)
        {
            if (string.IsNullOrWhiteSpace(tagKey))
                return null;

            return GetEffectiveTags().FirstOrDefault(x =>
                x != null &&
                !string.IsNullOrWhiteSpace(x.Key) &&
                string.Equals(x.Key, tagKey, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Builds a fresh merged list of clones on each call, so callers can edit the result
        /// without touching InheritedTags or Tags.
        /// </summary>
        public List<BuildingFloorTagDefinition> GetEffectiveTags()
        {
            return MergeTagsPreferringLocal(InheritedTags, Tags);
        }

        /// <summary>
        /// Build actual evaluated floor bands from the resolved floor system.
        ///
        /// Reserved top floors count from the top downward, so they always stay
        /// at the top even if the topmost mass height changes.
        ///
        /// Assignments using a last-reference token ("last1", "lastIndex1", "last")
        /// resolve to the topmost produced floor. Resolved floor ids are written back
        /// to the passed assignments.
        /// </summary>
        public List<FloorBand> BuildFloorBands(
            double baseZ,
            double totalHeight,
            IEnumerable<MassingFloorAssignment> assignments,
            bool doubleHeightLobby = false,
            bool doubleHeightMechanical = false,
            bool reserveTopBand = true,
            bool applyCustomHeightDeltaToTotalHeight = false,
            int? podiumTopFloorIndex = null,
            Func<string, int?> indexSetSymbolResolver = null,
            double tolerance = 1e-6)
        {
            var bands = new List<FloorBand>();
            // With no height to fill or no usable floor height there is nothing to count, and the
            // caller's assignments keep their old ResolvedFloorIds.
            if (totalHeight <= tolerance || DefaultFloorHeight <= tolerance)
                return bands;

            // The caller's own objects, filtered exactly like the clones below so that index i in
            // both lists names the same assignment; only these receive resolved ids at the end.
            var cleanAssignments = (assignments ?? Enumerable.Empty<MassingFloorAssignment>())
                .Where(x => x != null && x.Height > tolerance)
                .ToList() ?? new List<MassingFloorAssignment>();

            // Working copies used for resolution and then discarded, so the only change the caller
            // sees is ResolvedFloorIds.
            var assignmentClones = (assignments ?? Enumerable.Empty<MassingFloorAssignment>())
                .Where(x => x != null && x.Height > tolerance)
                .Select(x => x.Clone())
                .ToList() ?? new List<MassingFloorAssignment>();
            // Maps a floor offset to an explicit height for body floors; when several assignments
            // cover one offset, the later assignment wins.
            var assignedHeightsByOffset = new Dictionary<int, double>();
            // Offsets here count downward from the top; this method only ever writes offset 0.
            var reservedTopHeightsByOffset = new Dictionary<int, double>();

            // Estimated floor count from the unadjusted height, rounded half away from zero and
            // never below 1. Example: 35 / 3.5 gives 10 floors, 36.75 / 3.5 = 10.5 gives 11, and 1
            // / 3.5 gives 1.
            var approximateResolvedFloorCount = Math.Max(1, (int)Math.Round(totalHeight / Math.Max(DefaultFloorHeight, tolerance), MidpointRounding.AwayFromZero));
            // Upper bound handed to index-set resolution, so offsets are resolved against this
            // estimate rather than the final band count.
            var maxFloorIndex = Math.Max(0, approximateResolvedFloorCount - 1);
            int resolvedFloorCount = 0;

            // The token "podiumtop" in any case maps to podiumTopFloorIndex. Every other token
            // goes to the caller's resolver, and with no resolver it comes back null.
            Func<string, int?> resolvePositiveSymbol = delegate (string token)
            {
                if (string.Equals(token, "podiumtop", StringComparison.OrdinalIgnoreCase))
                    return podiumTopFloorIndex;

                return indexSetSymbolResolver?.Invoke(token);
            };

            for (var i = 0; i < assignmentClones.Count; i++)
            {
                var sourceAssignment = assignmentClones[i];

                // Any spec containing "last" in any case counts, and the last such assignment in
                // the list sets the top height.
                if (UsesLastToken(sourceAssignment))
                {
                    // Last references are placed on the top-most reserved floor.
                    reservedTopHeightsByOffset[0] = sourceAssignment.Height;
                    continue;
                }

                // These offsets may go past the bands actually produced; the second pass filters
                // them against the real count.
                var resolvedOffsets = ResolveOffsets(
                    sourceAssignment,
                    resolvePositiveSymbol,
                    maxFloorIndex);

                for (var k = 0; k < resolvedOffsets.Count; k++)
                {
                    // Every covered offset gets the same height, so a range or set assignment
                    // sizes all of its floors alike.
                    assignedHeightsByOffset[resolvedOffsets[k]] = sourceAssignment.Height;
                }
            }

            var topReservedCount = 0;
            // Because only offset 0 is ever reserved, topReservedCount comes out as 1 whenever
            // reserveTopBand is set and 0 otherwise; with 0, no reserved band is built and a
            // last-token height gets no band of its own.
            if (reserveTopBand)
            {
                topReservedCount = reservedTopHeightsByOffset.Count == 0
                    ? 1
                    : reservedTopHeightsByOffset.Keys.Max() + 1;
            }

            // Reserved bands carry only height, label and kind here; their elevations and FloorId
            // are set when they are stacked after the body.
            var reservedTopBands = BuildReservedTopBands(reservedTopHeightsByOffset, topReservedCount, tolerance);
            var reservedTopHeight = reservedTopBands.Sum(x => x.Height);

            // Body floors stop one short of the estimate to leave room for the reserved band.
            // Example: an estimate of 10 with one reserved floor gives body indices 0 to 8, and
            // the reserved band becomes floor 9.
            var bodyFloorLimit = Math.Max(0, approximateResolvedFloorCount - topReservedCount);
            var heightDelta = 0.0;

            // When set, the top moves by how much the explicit heights differ from what those
            // floors would otherwise have been, so custom floors do not squeeze out ordinary ones.
            // Example: default 3.5, offset 2 set to 5.0 and a top height of 7.0 give a delta of
            // 1.5 + 3.5 = 5.0.
            if (applyCustomHeightDeltaToTotalHeight)
            {
                foreach (var item in assignedHeightsByOffset)
                {
                    var offset = item.Key;
                    var explicitHeight = item.Value;

                    if (explicitHeight <= tolerance)
                        continue;

                    // Offset 0 is compared against the doubled lobby height when a double-height
                    // lobby is on, so a lobby set to exactly that height adds nothing.
                    var implicitHeight =
                        (offset == 0)
                            ? (doubleHeightLobby ? DefaultFloorHeight * 2.0 : DefaultFloorHeight)
                            : DefaultFloorHeight;

                    heightDelta += explicitHeight - implicitHeight;
                }

                foreach (var item in reservedTopHeightsByOffset)
                {
                    var explicitHeight = item.Value;
                    if (explicitHeight <= tolerance)
                        continue;

                    var implicitHeight = DefaultFloorHeight;
                    heightDelta += explicitHeight - implicitHeight;
                }
            }

            var currentZ = baseZ;
            // Despite its name this is an absolute top elevation, not a height. It is kept at
            // least one tolerance above baseZ, so a large negative delta cannot put the top below
            // the base.
            var adjustedTotalHeight = Math.Max(baseZ + tolerance, (baseZ + totalHeight) + heightDelta);

            var floorIndex = 0;
            for (; floorIndex < bodyFloorLimit; floorIndex++)
            {
                // Space left for body floors once the reserved top is set aside. Body bands are
                // not trimmed to it, so the last body band can reach past that line, and the
                // reserved band is then clipped in the loop below.
                var remainingScaledHeight = adjustedTotalHeight - currentZ - reservedTopHeight;
                if (remainingScaledHeight <= tolerance)
                    break;

                // Floor 0 is doubled for a lobby, but an explicit assignment for offset 0 replaces
                // the doubled height.
                var defaultHeight = (floorIndex == 0 && doubleHeightLobby)
                    ? DefaultFloorHeight * 2.0
                    : DefaultFloorHeight;

                double resolvedHeight;
                if (assignedHeightsByOffset.TryGetValue(floorIndex, out resolvedHeight))
                {
                    defaultHeight = resolvedHeight;
                }

                if (defaultHeight <= tolerance)
                    break;

                // FloorId equals the band's position in the list, which the id filtering below
                // depends on; for both label and kind, a custom assignment takes precedence over
                // the lobby.
                bands.Add(new FloorBand
                {
                    FloorId = floorIndex,
                    BottomZ = currentZ,
                    TopZ = currentZ + defaultHeight,
                    Height = defaultHeight,
                    Label = assignedHeightsByOffset.ContainsKey(floorIndex)
                        ? "Custom Height"
                        : ((floorIndex == 0 && doubleHeightLobby) ? "Lobby" : string.Empty),
                    Kind = assignedHeightsByOffset.ContainsKey(floorIndex)
                        ? FloorBandKind.Custom
                        : ((floorIndex == 0 && doubleHeightLobby) ? FloorBandKind.Lobby : FloorBandKind.Normal),
                    TagKey = string.Empty
                });

                currentZ += defaultHeight;
            }

            // Runs from the highest offset down to 0, so offset 0 is placed last, at the very top.
            // Each band is cut to the space left, and the loop stops once none remains. Example: a
            // body ending at 31.5 under a top of 35 leaves exactly 3.5 for the band.
            for (var i = reservedTopBands.Count - 1; i >= 0; i--)
            {
                var sourceBand = reservedTopBands[i];
                var remainingScaledHeight = adjustedTotalHeight - currentZ;
                if (remainingScaledHeight <= tolerance)
                    break;

                var bandHeight = sourceBand.Height;
                if (bandHeight > remainingScaledHeight)
                    bandHeight = remainingScaledHeight;

                bands.Add(new FloorBand
                {
                    FloorId = floorIndex,
                    BottomZ = currentZ,
                    TopZ = currentZ + bandHeight,
                    Height = bandHeight,
                    Label = sourceBand.Label,
                    Kind = sourceBand.Kind,
                    TagKey = sourceBand.TagKey
                });

                currentZ += bandHeight;
                // Reserved bands continue the floor numbering after the body.
                floorIndex++;
            }

            // Ids are checked against the bands actually produced, which can be fewer than the
            // estimate when the height runs out early.
            resolvedFloorCount = bands.Count;

            for (var i = 0; i < assignmentClones.Count; i++)
            {
                var sourceAssignment = assignmentClones[i];

                // A last-token assignment points at the top band whatever its kind, or at nothing
                // when no band was produced.
                if (UsesLastToken(sourceAssignment))
                {
                    sourceAssignment.ResolvedFloorIds = resolvedFloorCount <= 0
                        ? new List<int>()
                        : new List<int> { resolvedFloorCount - 1 };
                }
                else
                {
                    // Resolved again with the same resolver and bound, so the ids match the
                    // offsets used for heights in the first pass; offsets past the produced bands
                    // are dropped.
                    var resolvedOffsets = ResolveOffsets(
                        sourceAssignment,
                        resolvePositiveSymbol,
                        maxFloorIndex);

                    sourceAssignment.ResolvedFloorIds = resolvedOffsets
                        .Where(id => id >= 0 && id < resolvedFloorCount)
                        .Distinct()
                        .OrderBy(id => id)
                        .ToList();
                }

                // The ids are copied into a new list so that the caller's assignment and the
                // discarded clone never share one list.
                if (i < cleanAssignments.Count && cleanAssignments[i] != null)
                    cleanAssignments[i].ResolvedFloorIds = sourceAssignment.ResolvedFloorIds.ToList();
            }

            return bands;
        }

        /// <summary>
        /// A plain case-insensitive substring test, so "last", "last1" and "lastIndex1" all match,
        /// as does any other spec containing those four letters; a null assignment or blank spec
        /// does not match.
        /// </summary>
        private static bool UsesLastToken(MassingFloorAssignment assignment)
        {
            var spec = assignment?.IndexSetSpec;
            if (string.IsNullOrWhiteSpace(spec))
                return false;

            return spec.IndexOf("last", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Builds unpositioned top bands, where index 0 is the topmost. An explicit height equal to
        /// twice DefaultFloorHeight at index 0 is labelled Mechanical, any other explicit height is
        /// Custom Height, and a missing one gets the default height with Normal kind. Example:
        /// default 3.5 with 7.0 at offset 0 gives Mechanical, while 5.0 gives Custom Height.
        /// </summary>
        private List<FloorBand> BuildReservedTopBands(
            Dictionary<int, double> topHeightsByOffset,
            int topFloorCount,
            double tolerance)
        {
            var result = new List<FloorBand>();

            for (var i = 0; i < topFloorCount; i++)
            {
                double explicitHeight;
                var hasExplicitHeight = topHeightsByOffset.TryGetValue(i, out explicitHeight);

                var resolvedHeight =
                    ((i == 0) && hasExplicitHeight && Math.Abs(explicitHeight - DefaultFloorHeight * 2.0) <= tolerance)
                        ? explicitHeight
                        : (hasExplicitHeight ? explicitHeight : DefaultFloorHeight);

                var isMechanicalAlias =
                    (i == 0) &&
                    hasExplicitHeight &&
                    Math.Abs(explicitHeight - DefaultFloorHeight * 2.0) <= tolerance;

                result.Add(new FloorBand
                {
                    Height = resolvedHeight,
                    Label = hasExplicitHeight
                        ? (isMechanicalAlias ? "Mechanical" : "Custom Height")
                        : string.Empty,
                    Kind = hasExplicitHeight
                        ? (isMechanicalAlias ? FloorBandKind.Mechanical : FloorBandKind.Custom)
                        : FloorBandKind.Normal,
                    TagKey = string.Empty
                });
            }

            return result;
        }


        /// <summary>
        /// Returns the floor offsets an assignment covers. A non-blank IndexSetSpec is parsed
        /// through IndexSetParameter with the symbol resolver, and the result is deduplicated,
        /// sorted and stripped of negatives. A blank spec uses the inclusive StartOffset to
        /// EndOffset range instead. Example: Start 2 and End 4 give 2, 3, 4; Start 5 and End 3 give
        /// just 5; Start -2 and End 1 give 0, 1.
        /// </summary>
        private static List<int> ResolveOffsets(
            MassingFloorAssignment assignment,
            Func<string, int?> indexSetSymbolResolver = null,
            int maxFloorIndex = 10000)
        {
            if (assignment == null)
                return new List<int>();

            var usedNamedSet = !string.IsNullOrWhiteSpace(assignment.IndexSetSpec);

            var indexParameter = new IndexSetParameter(
                "indices",
                "Indices",
                "Floor offsets",
                assignment,
                string.Empty,
                0,
                Math.Max(0, maxFloorIndex));

            indexParameter.SetSymbolResolver(indexSetSymbolResolver);
            // The spec is parsed even when blank, but the parsed list is returned only when a
            // named set was given.
            indexParameter.SetValue(assignment.IndexSetSpec ?? string.Empty);

            // Any parse result that is not a List<int> is treated as empty.
            var parsed = indexParameter.GetValue() as List<int>;
            var result = (parsed ?? new List<int>())
                .Where(x => x >= 0)
                .Distinct()
                .OrderBy(x => x)
                .ToList() ?? new List<int>();

            if (usedNamedSet)
                return result;

            // The range path is not capped by maxFloorIndex; BuildFloorBands filters the ids
            // against the real band count.
            var start = Math.Max(0, assignment.StartOffset);
            var end = Math.Max(start, assignment.EndOffset);
            var list = new List<int>();

            for (var i = start; i <= end; i++)
            {
                list.Add(i);
            }

            return list;
        }

        /// <summary>
        /// Factory helper
        /// </summary>
        public static FloorSystemDefinition CreateDefault(double defaultFloorHeight)
        {
            // Seeds Lobby and Mechanical tags at twice the floor height, the same value
            // BuildReservedTopBands labels as mechanical; InheritedTags stays empty.
            return new FloorSystemDefinition
            {
                DefaultFloorHeight = defaultFloorHeight,
                Tags = new List<BuildingFloorTagDefinition>
                {
                    new BuildingFloorTagDefinition
                    {
                        Key = "Lobby",
                        Height = defaultFloorHeight * 2.0
                    },
                    new BuildingFloorTagDefinition
                    {
                        Key = "Mechanical",
                        Height = defaultFloorHeight * 2.0
                    }
                }
            };
        }

        /// <summary>
        /// Convert evaluated definition to serializable state data.
        /// Save-time values are normalized to millimeters.
        /// </summary>
        public static FloorSystemSaveData ToSaveData(FloorSystemDefinition floorSystem)
        {
            // A null floor system gives null rather than empty save data.
            if (floorSystem == null)
                return null;

            // Only local Tags with non-blank keys are written, with every height converted to
            // millimetres; inherited tags are not saved.
            return new FloorSystemSaveData
            {
                DefaultFloorHeight = DocumentUnitUtils.ConvertActiveDocumentUnitsToMillimeters(floorSystem.DefaultFloorHeight),
                Tags = (floorSystem.Tags ?? new List<BuildingFloorTagDefinition>())
                    .Where(x => x != null && !string.IsNullOrWhiteSpace(x.Key))
                    .Select(x => new BuildingFloorTagSaveData
                    {
                        Key = x.Key,
                        Height = DocumentUnitUtils.ConvertActiveDocumentUnitsToMillimeters(x.Height)
                    })
                    .ToList()
            };
        }

        /// <summary>
        /// Rebuild an evaluated definition from serializable state data.
        /// Saved values are millimeters and are converted to active document units here.
        /// </summary>
        public static FloorSystemDefinition FromSaveData(FloorSystemSaveData save, double fallbackFloorHeight)
        {
            // fallbackFloorHeight is in millimetres like the saved data. It is used when there is
            // no save data or when the saved default is zero or negative; tag heights are
            // converted without such a check.
            var fallbackInDocUnits = DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits(fallbackFloorHeight);

            if (save == null)
                return CreateDefault(fallbackInDocUnits);

            return new FloorSystemDefinition
            {
                DefaultFloorHeight = DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits(
                    save.DefaultFloorHeight > 0 ? save.DefaultFloorHeight : fallbackFloorHeight),
                Tags = (save.Tags ?? new List<BuildingFloorTagSaveData>())
                    .Where(x => x != null && !string.IsNullOrWhiteSpace(x.Key))
                    .Select(x => new BuildingFloorTagDefinition
                    {
                        Key = x.Key,
                        Height = DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits(x.Height)
                    })
                    .ToList()
            };
        }

        /// <summary>
        /// Clones the shared tags in order, then each local tag replaces the first shared entry
        /// with the same key, ignoring case, or is appended. Example: shared Lobby 7 and Mechanical
        /// 7 with local lobby 8 and Roof 4 give lobby 8, Mechanical 7, Roof 4. A later local
        /// duplicate replaces an earlier one, and null or blank-keyed tags are dropped.
        /// </summary>
        public static List<BuildingFloorTagDefinition> MergeTagsPreferringLocal(
            IEnumerable<BuildingFloorTagDefinition> sharedTags,
            IEnumerable<BuildingFloorTagDefinition> localTags)
        {
            var merged = (sharedTags ?? Enumerable.Empty<BuildingFloorTagDefinition>())
                .Where(x => x != null && !string.IsNullOrWhiteSpace(x.Key))
                .Select(x => x.Clone())
                .ToList() ?? new List<BuildingFloorTagDefinition>();

            var normalizedLocalTags = (localTags ?? Enumerable.Empty<BuildingFloorTagDefinition>())
                .Where(x => x != null && !string.IsNullOrWhiteSpace(x.Key))
                .Select(x => x.Clone())
                .ToList() ?? new List<BuildingFloorTagDefinition>();

            for (var i = 0; i < normalizedLocalTags.Count; i++)
            {
                var localTag = normalizedLocalTags[i];
                var existingIndex = merged.FindIndex(x =>
                    string.Equals(x.Key, localTag.Key, StringComparison.OrdinalIgnoreCase));

                if (existingIndex >= 0)
                    merged[existingIndex] = localTag;
                else
                    merged.Add(localTag);
            }

            return merged;
        }

        /// <summary>
        /// Compatibility helper.
        /// Local overrides win over shared inherited tags.
        /// </summary>
        public static List<BuildingFloorTagDefinition> GetEffectiveTags(
            IEnumerable<BuildingFloorTagDefinition> sharedTags,
            IEnumerable<BuildingFloorTagDefinition> localTags)
        {
            // Gives the same result as MergeTagsPreferringLocal.
            return MergeTagsPreferringLocal(sharedTags, localTags);
        }

        /// <summary>
        /// Reverses the merge: it keeps clones of effective tags whose key is absent from the
        /// shared list or whose height differs from the shared one by more than 1e-9, so tags equal
        /// to their shared counterpart are not stored as overrides.
        /// </summary>
        public static List<BuildingFloorTagDefinition> GetLocalOverrideTags(
            IEnumerable<BuildingFloorTagDefinition> effectiveTags,
            IEnumerable<BuildingFloorTagDefinition> sharedTags)
        {
            var sharedList = (sharedTags ?? Enumerable.Empty<BuildingFloorTagDefinition>())
                .Where(x => x != null && !string.IsNullOrWhiteSpace(x.Key))
                .ToList() ?? new List<BuildingFloorTagDefinition>();

            var effectiveList = (effectiveTags ?? Enumerable.Empty<BuildingFloorTagDefinition>())
                .Where(x => x != null && !string.IsNullOrWhiteSpace(x.Key))
                .Select(x => x.Clone())
                .ToList() ?? new List<BuildingFloorTagDefinition>();

            var overrides = new List<BuildingFloorTagDefinition>();

            for (var i = 0; i < effectiveList.Count; i++)
            {
                var tag = effectiveList[i];
                var shared = sharedList.FirstOrDefault(x =>
                    string.Equals(x.Key, tag.Key, StringComparison.OrdinalIgnoreCase));

                if (shared == null || Math.Abs(shared.Height - tag.Height) > 1e-9)
                {
                    overrides.Add(tag);
                }
            }

            return overrides;
        }

        /// <summary>
        /// Pairs tags across the two lists by RuntimeId, ignoring case, and maps each old trimmed
        /// key to its new trimmed key when they differ by more than case. Example: RuntimeId r1
        /// keyed Lobby before and Entrance now gives Lobby to Entrance. Tags missing from either
        /// list or with blank keys are skipped, and duplicate RuntimeIds within one list make
        /// ToDictionary throw.
        /// </summary>
        public static Dictionary<string, string> CreateTagRenameMap(
            IEnumerable<BuildingFloorTagDefinition> previousTags,
            IEnumerable<BuildingFloorTagDefinition> currentTags)
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var previous = (previousTags ?? Enumerable.Empty<BuildingFloorTagDefinition>())
                .Where(x => x != null && !string.IsNullOrWhiteSpace(x.RuntimeId))
                .ToDictionary(x => x.RuntimeId, x => x, StringComparer.OrdinalIgnoreCase) ?? new Dictionary<string, BuildingFloorTagDefinition>(StringComparer.OrdinalIgnoreCase);
            var current = (currentTags ?? Enumerable.Empty<BuildingFloorTagDefinition>())
                .Where(x => x != null && !string.IsNullOrWhiteSpace(x.RuntimeId))
                .ToDictionary(x => x.RuntimeId, x => x, StringComparer.OrdinalIgnoreCase) ?? new Dictionary<string, BuildingFloorTagDefinition>(StringComparer.OrdinalIgnoreCase);

            foreach (var pair in previous)
            {
                BuildingFloorTagDefinition currentTag;
                if (!current.TryGetValue(pair.Key, out currentTag))
                    continue;

                var previousKey = (pair.Value.Key ?? string.Empty).Trim();
                var currentKey = (currentTag.Key ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(previousKey) || string.IsNullOrWhiteSpace(currentKey))
                    continue;

                if (!string.Equals(previousKey, currentKey, StringComparison.OrdinalIgnoreCase))
                    result[previousKey] = currentKey;
            }

            return result;
        }

        /// <summary>
        /// Lists trimmed tag keys that the assignments use but no available tag defines, ignoring
        /// case, each once in first-seen order.
        /// </summary>
        public static List<string> GetMissingTagKeys(
            IEnumerable<MassingFloorAssignment> assignments,
            IEnumerable<BuildingFloorTagDefinition> availableTags)
        {
            var availableKeys = new HashSet<string>(
                (availableTags ?? Enumerable.Empty<BuildingFloorTagDefinition>())
                .Where(x => x != null && !string.IsNullOrWhiteSpace(x.Key))
                .Select(x => x.Key.Trim()),
                StringComparer.OrdinalIgnoreCase);

            return (assignments ?? Enumerable.Empty<MassingFloorAssignment>())
                .Where(x => x != null && !string.IsNullOrWhiteSpace(x.TagKey))
                .Select(x => x.TagKey.Trim())
                .Where(x => !availableKeys.Contains(x))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList() ?? new List<string>();
        }

        /// <summary>
        /// Returns clones of the available tags that some assignment references by trimmed key,
        /// ignoring case; duplicates among the available tags are all kept.
        /// </summary>
        public static List<BuildingFloorTagDefinition> GetReferencedTags(
            IEnumerable<BuildingFloorTagDefinition> availableTags,
            IEnumerable<MassingFloorAssignment> assignments)
        {
            var referencedKeys = new HashSet<string>(
                (assignments ?? Enumerable.Empty<MassingFloorAssignment>())
                .Where(x => x != null && !string.IsNullOrWhiteSpace(x.TagKey))
                .Select(x => x.TagKey.Trim()),
                StringComparer.OrdinalIgnoreCase);

            return (availableTags ?? Enumerable.Empty<BuildingFloorTagDefinition>())
                .Where(x => x != null && !string.IsNullOrWhiteSpace(x.Key) && referencedKeys.Contains(x.Key.Trim()))
                .Select(x => x.Clone())
                .ToList() ?? new List<BuildingFloorTagDefinition>();
        }

        /// <summary>
        /// Uses the same replace-or-append merge as MergeTagsPreferringLocal, with imported tags
        /// winning over local ones that have the same key.
        /// </summary>
        public static List<BuildingFloorTagDefinition> MergeImportedTagsIntoLocalOverrides(
            IEnumerable<BuildingFloorTagDefinition> localTags,
            IEnumerable<BuildingFloorTagDefinition> importedTags)
        {
            var merged = (localTags ?? Enumerable.Empty<BuildingFloorTagDefinition>())
                .Where(x => x != null && !string.IsNullOrWhiteSpace(x.Key))
                .Select(x => x.Clone())
                .ToList() ?? new List<BuildingFloorTagDefinition>();

            var normalizedImportedTags = (importedTags ?? Enumerable.Empty<BuildingFloorTagDefinition>())
                .Where(x => x != null && !string.IsNullOrWhiteSpace(x.Key))
                .Select(x => x.Clone())
                .ToList() ?? new List<BuildingFloorTagDefinition>();

            for (var i = 0; i < normalizedImportedTags.Count; i++)
            {
                var importedTag = normalizedImportedTags[i];
                var existingIndex = merged.FindIndex(x =>
                    string.Equals(x.Key, importedTag.Key, StringComparison.OrdinalIgnoreCase));

                if (existingIndex >= 0)
                    merged[existingIndex] = importedTag;
                else
                    merged.Add(importedTag);
            }

            return merged;
        }
    }
}
