/*
 * Builds an Eto.Forms editor for a grid cell selection parameter that spans several topologies,
 * each shown as a grid of check boxes. Every topology's shown selection is a baseline and a set of
 * overrides. The baseline comes from evaluating an ordered list of staged filter rules against an
 * optional upstream reference selection. The overrides are per-cell check states that differ from
 * that baseline. BuildContent creates closures over shared dictionaries so that the filter cards,
 * the source dropdowns and the cell toggles all re-derive the same staged state. Nothing is
 * written to the parameter until the apply button commits the reference source, the filters and
 * the cell selection in one pass and then requests a rebuild.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GarriZo.Facade.Operation_Interfaces;
using GarriZo.MassingUI;
using GarriZo.Parameter_Interfaces;
using GarriZo.Rh;
using Eto.Drawing;
using Eto.Forms;

namespace GarriZo.ParameterUI
{
    /// <summary>
    /// A parameter view whose controls edit only local staged copies. The staged filters, overrides
    /// and selections live in locals of BuildContent and are shared with the helper methods through
    /// their arguments, so each call to BuildContent starts from the parameter's saved state.
    /// </summary>
    public sealed class GridTopologyCellSelectorParameterView : ParameterView
    {
        /// <summary>
        /// The order of this list sets the indices of the add-filter dropdown, and the add handler
        /// looks options up by that index. Only the GreaterThanEqual variant of each measured
        /// filter is offered here; other comparisons are reached afterwards through the operator
        /// dropdown on the filter's card.
        /// </summary>
        private static readonly IReadOnlyList<FilterOption> _filterOptions = new[]
        {
            new FilterOption { Label = "Top Edge", Type = GridCellFilterType.TopEdge, RequiresThreshold = false },
            new FilterOption { Label = "Bottom Edge", Type = GridCellFilterType.BottomEdge, RequiresThreshold = false },
            new FilterOption { Label = "Left Edge", Type = GridCellFilterType.LeftEdge, RequiresThreshold = false },
            new FilterOption { Label = "Right Edge", Type = GridCellFilterType.RightEdge, RequiresThreshold = false },
            new FilterOption { Label = "Width", Type = GridCellFilterType.WidthGreaterThanEqual, RequiresThreshold = true },
            new FilterOption { Label = "Height", Type = GridCellFilterType.HeightGreaterThanEqual, RequiresThreshold = true },
            new FilterOption { Label = "Grid Columns", Type = GridCellFilterType.GridColumnsGreaterThanEqual, RequiresThreshold = true },
            new FilterOption { Label = "Grid Rows", Type = GridCellFilterType.GridRowsGreaterThanEqual, RequiresThreshold = true }
        };

        public GridTopologyCellSelectorParameterView(IUIParameter parameter) : base(parameter)
        {
        }
        
        /// <summary>
        /// A mutable holder for the chosen reference source, so the dropdown handlers, the
        /// recompute action and the apply handler all read and write the same key and mode.
        /// </summary>
        private sealed class ReferenceSelectionState
        {
            /// <summary>
            /// The empty string stands for no reference source, the same key the "None" option uses
            /// in BuildSelectionSourceOptions.
            /// </summary>
            public string SourceKey { get; set; } = string.Empty;
            public GridSelectionSourceMode Mode { get; set; }
        }

        /// <summary>
        /// One entry of the add-filter menu: the label shown, the filter type to create, and
        /// whether that type carries a numeric threshold.
        /// </summary>
        private sealed class FilterOption
        {
            public string Label { get; set; }
            public GridCellFilterType Type { get; set; }
            /// <summary>
            /// When true, a newly added rule gets a default threshold of 3 or 1000 depending on the
            /// type; when false its threshold is 0.
            /// </summary>
            public bool RequiresThreshold { get; set; }
        }

        /// <summary>
        /// Lays out the source row, the filter header, the filter cards, the scrollable topology
        /// grids and the apply button, in that order. All of them are driven by the closures
        /// defined in this method. The locals are captured by the lambdas and helper methods, so
        /// they act as the editor's state for as long as the controls exist.
        /// </summary>
        public override void BuildContent(StackLayout paramLayout, Action<object> rebuildCallback)
        {
            // Any other parameter type gets no content at all.
            var parameter = Parameter as GridTopologyCellSelectorParameter;
            if (parameter == null)
            {
                return;
            }

            // With no topologies, a placeholder label is added and none of the staged state is
            // created.
            if (TryAddNoTopologyMessage(paramLayout, parameter))
            {
                return;
            }

            // Staged state — nothing touches the parameter until user clicks Apply All.
            var stagedFilters = parameter.GetFiltersCopy();
            // The parent is passed on only when it is a FacadeOperation; otherwise the cast yields
            // null and that null goes to the upstream lookup.
            var selectionSourceOptions = BuildSelectionSourceOptions(parameter.Parent as FacadeOperation);
            // Maps option keys to their per-topology selections, with null keys and null maps
            // normalised to empty values. The keys must be unique after the null-to-empty mapping,
            // because ToDictionary throws on a duplicate.
            var sourceMapByKey = selectionSourceOptions.ToDictionary(
                o => o.Key ?? string.Empty,
                o => o.SelectionByTopology ?? new Dictionary<string, HashSet<string>>(StringComparer.Ordinal),
                StringComparer.Ordinal);
            // A saved source key that no longer matches any offered option falls back to the empty
            // key, so the editor opens with "None" selected.
            var referenceState = new ReferenceSelectionState
            {
                SourceKey = sourceMapByKey.ContainsKey(parameter.ReferenceSourceKey ?? string.Empty)
                    ? parameter.ReferenceSourceKey ?? string.Empty
                    : string.Empty,
                Mode = GridSelectionSourceMode.None
            };
            // With no source, the mode is forced to None. With a source but a saved mode of None,
            // it becomes Include. Example: key "A" with saved mode None gives Include, and key "A"
            // with saved mode Invert stays Invert.
            referenceState.Mode = string.IsNullOrWhiteSpace(referenceState.SourceKey)
                ? GridSelectionSourceMode.None
                : parameter.ReferenceSourceMode == GridSelectionSourceMode.None
                    ? GridSelectionSourceMode.Include
                    : parameter.ReferenceSourceMode;
            // The per-topology cell keys currently shown as selected, which is the baseline with
            // overrides applied. These are the sets the apply button commits.
            var stagedSelectionByTopology = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
            // Per-topology cell states that differ from the baseline, where true forces a cell on
            // and false forces it off. Entries equal to the baseline are pruned, so only real
            // drift is kept.
            var stagedOverridesByTopology = new Dictionary<string, Dictionary<string, bool>>(StringComparer.Ordinal);
            // The last filter evaluation for each topology, used to decide whether a toggled cell
            // is an override.
            var baseSelectionByTopology = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
            // Title labels, indexed so the "selected/total" counts can be rewritten after any
            // change.
            var titleByTopology = new Dictionary<string, Label>(StringComparer.Ordinal);
            // Grid controls for each topology. This stays empty until BuildTopologyContentStack
            // runs, so recomputing before then refreshes no check boxes.
            var gridByTopology = new Dictionary<string, TableLayout>(StringComparer.Ordinal);
            // While a topology's flag is true, its check box handlers ignore CheckedChanged. This
            // lets code set Checked without the change being recorded as a user override.
            var suppressCellEventsByTopology = new Dictionary<string, bool>(StringComparer.Ordinal);
            // Set by any staged edit and cleared only after a successful commit. Its value is
            // captured by the lambdas below.
            var hasPendingChanges = false;
            // Starts hidden and disabled, and is shown only once something has been staged.
            var applyButton = new Button
            {
                Text = "Apply Cell Selection Changes",
                Visible = false,
                Enabled = false
            };

            // Ties both the visibility and the enabled state of the apply button to the pending
            // flag.
            Action refreshApplyButtonState = () =>
            {
                applyButton.Visible = hasPendingChanges;
                applyButton.Enabled = hasPendingChanges;
            };
            // Every edit handler calls this, so the apply button appears after the first change.
            Action markPendingChanges = () =>
            {
                hasPendingChanges = true;
                refreshApplyButtonState();
            };

            // Returns the current source's map, or a new empty map if the key is unknown. An empty
            // map is also what the "None" option carries.
            Func<Dictionary<string, HashSet<string>>> resolveReferenceSelection = () =>
                sourceMapByKey.TryGetValue(referenceState.SourceKey, out var map)
                    ? map
                    : new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
            // Reads the mode when called, not when created, so handlers built earlier see later
            // source changes.
            Func<GridSelectionSourceMode> resolveReferenceMode = () => referenceState.Mode;

            // Rewrites each title from the staged selection count and the parameter's total cell
            // count. Topologies that have no label yet are skipped.
            Action refreshTopologyTitles = () =>
            {
                foreach (var topology in parameter.Topologies)
                {
                    if (!titleByTopology.TryGetValue(topology.Key, out var title))
                    {
                        continue;
                    }

                    var selectedCount = stagedSelectionByTopology.TryGetValue(topology.Key, out var selected)
                        ? selected.Count
                        : 0;
                    // Example: 4 staged cells out of 12 gives the topology label followed by two
                    // spaces and "(4/12)".
                    title.Text = $"{topology.Label}  ({selectedCount}/{parameter.TotalCells(topology.Key)})";
                }
            };
            // Produces a fresh set that starts from the baseline, adds the cells forced on and
            // removes the cells forced off. Example: baseline {"0:0","0:1"} with overrides
            // {"0:1":false, "1:0":true} gives {"0:0","1:0"}.
            Func<string, HashSet<string>, HashSet<string>> applyOverrides = (topologyKey, baseSet) =>
            {
                // Copying keeps the baseline set stored in baseSelectionByTopology unchanged by
                // the override pass.
                var merged = new HashSet<string>(baseSet, StringComparer.Ordinal);
                if (stagedOverridesByTopology.TryGetValue(topologyKey, out var overrides))
                {
                    foreach (var pair in overrides)
                    {
                        if (pair.Value)
                        {
                            merged.Add(pair.Key);
                        }
                        else
                        {
                            merged.Remove(pair.Key);
                        }
                    }
                }

                return merged;
            };

            // Built once and shared with the filter cards and the source handlers. Each call
            // re-evaluates every topology, prunes overrides that now match the baseline, and
            // refreshes the grids and the titles.
            Action recomputeAllSelections = CreateRecomputeAllSelectionsAction(
                parameter,
                stagedFilters,
                referenceState,
                baseSelectionByTopology,
                stagedOverridesByTopology,
                stagedSelectionByTopology,
                applyOverrides,
                gridByTopology,
                suppressCellEventsByTopology,
                refreshTopologyTitles,
                resolveReferenceSelection);

            // Prime: compute baseline filtered results, then only keep true overrides as drift from baseline.
            for (var t = 0; t < parameter.Topologies.Count; t++)
            {
                // Priming works out which of the parameter's saved cell states cannot be explained
                // by its saved filters and reference. Those states become the initial overrides.
                var topology = parameter.Topologies[t];
                // The reference used here comes from the saved source key resolved above, not from
                // any dropdown event.
                var reference = resolveReferenceSelection();
                var evaluated = parameter.EvaluateFiltersForTopology(
                    topology.Key,
                    stagedFilters,
                    reference,
                    referenceState.Mode);
                // Stored so that the first cell toggle compares against this evaluation without
                // evaluating again.
                baseSelectionByTopology[topology.Key] = evaluated;

                // Walks every row and column in range, so saved selections outside Rows by Columns
                // are never seen here.
                var overrides = new Dictionary<string, bool>(StringComparer.Ordinal);
                for (var r = 0; r < topology.Rows; r++)
                {
                    for (var c = 0; c < topology.Columns; c++)
                    {
                        var key = CellKey(r, c);
                        // The parameter's committed state is compared cell by cell against the
                        // fresh baseline.
                        var current = parameter.IsCellSelected(topology.Key, r, c);
                        var baseline = evaluated.Contains(key);
                        // Only a mismatch is recorded. Example: if the baseline excludes "2:1" but
                        // the saved state has it selected, the override "2:1" is set to true.
                        if (current != baseline)
                        {
                            overrides[key] = current;
                        }
                    }
                }

                // Every topology gets an overrides map here, even an empty one, so later lookups
                // normally find an entry.
                stagedOverridesByTopology[topology.Key] = overrides;
                // The staged selection starts equal to the parameter's saved selection, limited to
                // in-range cells.
                stagedSelectionByTopology[topology.Key] = applyOverrides(topology.Key, evaluated);
            }

            // Holds one card per staged filter. Its contents are replaced wholesale by the
            // rebuilder.
            var filterCardStack = new StackLayout
            {
                Orientation = Orientation.Vertical,
                Spacing = 6
            };
            // The rebuilder reads stagedFilters each time it runs, so it reflects additions,
            // removals and reordering.
            var rebuildFilterCards = CreateFilterCardsRebuilder(filterCardStack, stagedFilters, markPendingChanges, recomputeAllSelections);

            // Lists the labels of _filterOptions in order, so SelectedIndex maps straight to an
            // entry of that list.
            var addFilterDrop = new DropDown
            {
                DataStore = _filterOptions.Select(o => o.Label).ToList(),
                SelectedIndex = 0
            };

            // Source DropDown
            var sourceDrop = new DropDown
            {
                DataStore = selectionSourceOptions.Select(o => o.Label).ToList(),
                SelectedIndex = Math.Max(0, selectionSourceOptions.FindIndex(o => string.Equals(o.Key, referenceState.SourceKey, StringComparison.Ordinal)))
            };

            // As-Is / Invert DropDown
            var sourceModeDrop = new DropDown
            {
                DataStore = new[] { "As-Is", "Invert" },
                SelectedIndex = referenceState.Mode == GridSelectionSourceMode.Invert ? 1 : 0,
                Enabled = !string.IsNullOrWhiteSpace(referenceState.SourceKey)
            };

            // Only this button adds a rule; changing the dropdown alone stages nothing.
            var addFilterButton = new Button { Text = "Add" };

            // Wired before the controls are placed. The handlers only mutate the shared state and
            // call the passed actions.
            WireSourceAndFilterHandlers(
                sourceDrop,
                sourceModeDrop,
                selectionSourceOptions,
                referenceState,
                addFilterDrop,
                addFilterButton,
                stagedFilters,
                markPendingChanges,
                recomputeAllSelections,
                rebuildFilterCards);

            var filterHeader = BuildFilterHeader(addFilterDrop, addFilterButton);

            var sourceRow = BuildSourceRow(sourceDrop, sourceModeDrop);

            // Creates the check box grids and fills titleByTopology, gridByTopology and the
            // suppression flags, which recompute and the titles depend on.
            var topologyStack = BuildTopologyContentStack(
                parameter,
                stagedFilters,
                stagedSelectionByTopology,
                stagedOverridesByTopology,
                baseSelectionByTopology,
                titleByTopology,
                gridByTopology,
                suppressCellEventsByTopology,
                applyOverrides,
                resolveReferenceSelection,
                resolveReferenceMode,
                refreshTopologyTitles,
                markPendingChanges);

            // Runs only after the topology stack exists, so recompute can reach the grids. The
            // cards are drawn first so they show the staged filters.
            rebuildFilterCards();
            // This second evaluation also prunes priming overrides that already equal the baseline
            // and syncs every check box with its topology's suppression flag set.
            recomputeAllSelections();

            // The commit callback resets the pending flag only after the apply handler has written
            // everything to the parameter.
            WireApplyButton(
                applyButton,
                parameter,
                referenceState,
                resolveReferenceSelection,
                stagedFilters,
                stagedSelectionByTopology,
                rebuildCallback,
                onCommitted: () =>
                {
                    hasPendingChanges = false;
                    refreshApplyButtonState();
                });

            // Fixed at 240 pixels tall. Each topology inside has its own inner scroll area, sized
            // in BuildTopologyContentStack.
            var topologyScroll = new Scrollable
            {
                Border = BorderType.None,
                Content = topologyStack,
                Height = 240,
                ExpandContentWidth = true,
                ExpandContentHeight = false
            };

            // Top to bottom: source row, filter header, filter cards, grids, apply button.
            paramLayout.Items.Add(sourceRow);
            paramLayout.Items.Add(filterHeader);
            paramLayout.Items.Add(filterCardStack);
            paramLayout.Items.Add(topologyScroll);
            paramLayout.Items.Add(applyButton);
        }

        /// <summary>
        /// Puts a "None" entry at index 0, followed by whatever the upstream resolver returns for
        /// the operation. Index 0 is where the source dropdown lands when no saved key matches.
        /// </summary>
        private static List<GridCellSelectionPatternOption> BuildSelectionSourceOptions(FacadeOperation currentOp)
        {
            var options = new List<GridCellSelectionPatternOption>
            {
                new GridCellSelectionPatternOption
                {
                    // The empty key is the sentinel the rest of the view treats as "no reference
                    // source".
                    Key = string.Empty,
                    Label = "None",
                    SelectionByTopology = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal)
                }
            };
            options.AddRange(GridCellSelectionPatternResolver.GetUpstreamOptions(currentOp));
            return options;
        }

        /// <summary>
        /// Writes the staged sets back into the parameter topology by topology. Each topology is
        /// cleared first, then only in-range cells whose key is in the staged set are turned on.
        /// </summary>
        private static void CommitSelectionByTopology(
            GridTopologyCellSelectorParameter parameter,
            Dictionary<string, HashSet<string>> stagedSelectionByTopology)
        {
            foreach (var topology in parameter.Topologies)
            {
                // Clearing comes first, so a topology with no staged entry, a null set or an empty
                // set ends up fully deselected.
                parameter.ClearAll(topology.Key);
                if (!stagedSelectionByTopology.TryGetValue(topology.Key, out var selected) || selected == null || selected.Count == 0)
                {
                    continue;
                }

                // Iterates the topology's bounds rather than the set, so keys outside Rows by
                // Columns are dropped on commit.
                for (var r = 0; r < topology.Rows; r++)
                {
                    for (var c = 0; c < topology.Columns; c++)
                    {
                        if (selected.Contains(CellKey(r, c)))
                        {
                            parameter.SetCellSelected(topology.Key, r, c, true);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds one titled, scrollable check box grid per topology and records the controls in
        /// the shared dictionaries. It also hooks each check box so a user toggle becomes an
        /// override against the baseline.
        /// </summary>
        private StackLayout BuildTopologyContentStack(
            GridTopologyCellSelectorParameter parameter,
            List<GridCellFilterRule> stagedFilters,
            Dictionary<string, HashSet<string>> stagedSelectionByTopology,
            Dictionary<string, Dictionary<string, bool>> stagedOverridesByTopology,
            Dictionary<string, HashSet<string>> baseSelectionByTopology,
            Dictionary<string, Label> titleByTopology,
            Dictionary<string, TableLayout> gridByTopology,
            Dictionary<string, bool> suppressCellEventsByTopology,
            Func<string, HashSet<string>, HashSet<string>> applyOverrides,
            Func<Dictionary<string, HashSet<string>>> resolveReferenceSelection,
            Func<GridSelectionSourceMode> resolveReferenceMode,
            Action refreshTopologyTitles,
            Action markPendingChanges)
        {
            var topologyStack = new StackLayout
            {
                Orientation = Orientation.Vertical,
                Spacing = 8
            };

            for (var t = 0; t < parameter.Topologies.Count; t++)
            {
                var topology = parameter.Topologies[t];
                // Each topology starts with events enabled; recompute turns the flag on only while
                // it is setting check boxes.
                suppressCellEventsByTopology[topology.Key] = false;
                // The title uses the staged count at build time; refreshTopologyTitles rewrites it
                // later.
                var selectedCount = stagedSelectionByTopology.TryGetValue(topology.Key, out var stagedSelected)
                    ? stagedSelected.Count
                    : 0;
                var label = new Label
                {
                    Text = $"{topology.Label}  ({selectedCount}/{parameter.TotalCells(topology.Key)})",
                    TextColor = UiTheme.MutedText,
                    Wrap = WrapMode.Word
                };
                // Registered so refreshTopologyTitles can find and update this label.
                titleByTopology[topology.Key] = label;

                var grid = new TableLayout
                {
                    Spacing = new Size(3, 3)
                };
                // Registered so recompute can call RefreshGrid on this grid.
                gridByTopology[topology.Key] = grid;

                for (var row = 0; row < topology.Rows; row++)
                {
                    // Table rows are added top-down but use reversed indices, so row 0 is drawn at
                    // the bottom. Example: with 3 rows the first table row holds row index 2.
                    var rowIndex = topology.Rows - 1 - row;
                    var tableRow = new TableRow();
                    for (var column = 0; column < topology.Columns; column++)
                    {
                        // The column loop variable is shared across iterations in a C# for loop,
                        // so copies are taken for the lambda to capture the cell's own indices.
                        var rIndex = rowIndex;
                        var cIndex = column;
                        var key = CellKey(rIndex, cIndex);
                        // The Tag holds the cell key, and RefreshGrid relies on it to match check
                        // boxes to staged keys. The tooltip shows one-based positions, so key
                        // "2:0" reads as Row 3, Col 1.
                        var cellToggle = new CheckBox
                        {
                            Checked = stagedSelectionByTopology.TryGetValue(topology.Key, out var selected) &&
                                      selected.Contains(key),
                            Tag = key,
                            ToolTip = $"Row {rIndex + 1}, Col {cIndex + 1}"
                        };
                        // Turns a user toggle into an override entry, or removes the entry if the
                        // new state equals the baseline, then re-derives the staged set.
                        cellToggle.CheckedChanged += (s, e) =>
                        {
                            // Programmatic updates from recompute or from the revert delegate
                            // below set this flag, and are ignored here.
                            if (suppressCellEventsByTopology.TryGetValue(topology.Key, out var suppress) && suppress)
                            {
                                return;
                            }

                            RunUiGuarded(
                                nameof(GridTopologyCellSelectorParameterView) + ".CellToggle",
                                () =>
                                {
                                    // Normally priming already created this map; this branch
                                    // covers a missing entry.
                                    if (!stagedOverridesByTopology.TryGetValue(topology.Key, out var overrides))
                                    {
                                        overrides = new Dictionary<string, bool>(StringComparer.Ordinal);
                                        stagedOverridesByTopology[topology.Key] = overrides;
                                    }

                                    // A fallback evaluation that uses the current staged filters,
                                    // reference and mode when no baseline was stored for this
                                    // topology.
                                    if (!baseSelectionByTopology.TryGetValue(topology.Key, out var baseline))
                                    {
                                        var reference = resolveReferenceSelection();
                                        baseline = parameter.EvaluateFiltersForTopology(
                                            topology.Key,
                                            stagedFilters,
                                            reference,
                                            resolveReferenceMode());
                                        baseSelectionByTopology[topology.Key] = baseline;
                                    }

                                    // Checked is a nullable bool; a null state counts as
                                    // unchecked.
                                    var checkedState = cellToggle.Checked ?? false;
                                    var baselineState = baseline.Contains(key);
                                    // Toggling a cell back to its baseline state removes the
                                    // override, so that state follows future filter changes.
                                    if (checkedState == baselineState)
                                    {
                                        overrides.Remove(key);
                                    }
                                    else
                                    {
                                        overrides[key] = checkedState;
                                    }

                                    // The whole set is re-derived from the baseline and the
                                    // overrides, not patched for the one cell, which keeps it
                                    // consistent with the overrides map.
                                    stagedSelectionByTopology[topology.Key] = applyOverrides(topology.Key, baseline);
                                    refreshTopologyTitles();
                                    markPendingChanges();
                                },
                                () =>
                                {
                                    // The second delegate passed to RunUiGuarded sets the check
                                    // box back to the staged state for its key. It raises the
                                    // suppression flag around that assignment so the handler does
                                    // not re-enter.
                                    suppressCellEventsByTopology[topology.Key] = true;
                                    cellToggle.Checked = stagedSelectionByTopology.TryGetValue(topology.Key, out var stagedSel) &&
                                                         stagedSel.Contains(key);
                                    suppressCellEventsByTopology[topology.Key] = false;
                                });
                        };
                        tableRow.Cells.Add(new TableCell(cellToggle));
                    }

                    grid.Rows.Add(tableRow);
                }

                // The height scales at 22 pixels per row, clamped to between 36 and 180. Example:
                // 1 row gives 36, 5 rows give 110, and 10 rows give 180, since 220 is capped.
                var topologyScroll = new Scrollable
                {
                    Border = BorderType.None,
                    Content = grid,
                    ExpandContentWidth = false,
                    ExpandContentHeight = false,
                    Height = Math.Min(180, Math.Max(36, topology.Rows * 22))
                };

                topologyStack.Items.Add(new StackLayout
                {
                    Orientation = Orientation.Vertical,
                    Spacing = 4,
                    Items = { label, topologyScroll }
                });
            }

            return topologyStack;
        }

        /// <summary>
        /// Returns an action that clears the card stack and draws one card per staged filter.
        /// Handlers that change the list's length or order call it again, so every card's captured
        /// index matches its rule.
        /// </summary>
        private Action CreateFilterCardsRebuilder(
            StackLayout filterCardStack,
            List<GridCellFilterRule> stagedFilters,
            Action markPendingChanges,
            Action recomputeAllSelections)
        {
            // The lambda calls itself from the move and remove handlers, so the variable must be
            // declared before the lambda is assigned to it.
            Action rebuild = null;
            rebuild = () =>
            {
                filterCardStack.Items.Clear();
                // An empty filter list shows a placeholder label instead of any cards.
                if (stagedFilters.Count == 0)
                {
                    filterCardStack.Items.Add(new Label
                    {
                        Text = "No active filters.",
                        TextColor = UiTheme.MutedText
                    });
                    return;
                }

                for (var i = 0; i < stagedFilters.Count; i++)
                {
                    // Captured by every handler on this card. It stays valid only until the list
                    // is reordered or shrunk, which is why those handlers rebuild.
                    var filterIndex = i;
                    var filter = stagedFilters[filterIndex];

                    var label = new Label
                    {
                        Text = GetFilterDisplayLabel(filter.Type),
                        TextColor = UiTheme.MutedText
                    };

                    // Index 0 is Include and any other index is Exclude, both when reading the
                    // rule and when writing it back.
                    var modeDrop = new DropDown
                    {
                        DataStore = new[] { "Include", "Exclude" },
                        SelectedIndex = filter.Mode == GridCellFilterMode.Include ? 0 : 1,
                        Width = 110
                    };
                    modeDrop.SelectedIndexChanged += (s, e) =>
                    {
                        RunUiGuarded(
                            nameof(GridTopologyCellSelectorParameterView) + ".FilterModeChanged",
                            () =>
                            {
                                // Changing the mode edits the rule in place and recomputes. No
                                // rebuild is needed because the card's layout does not change.
                                stagedFilters[filterIndex].Mode = modeDrop.SelectedIndex == 0
                                    ? GridCellFilterMode.Include
                                    : GridCellFilterMode.Exclude;
                                markPendingChanges();
                                recomputeAllSelections();
                            });
                    };

                    var removeButton = new Button
                    {
                        Text = "Remove",
                        Width = 80
                    };
                    // Disabled on the first card and the down button disabled on the last,
                    // matching the bounds checks in their handlers.
                    var upButton = new Button
                    {
                        Text = "↑",
                        Width = 28,
                        Enabled = filterIndex > 0
                    };
                    var downButton = new Button
                    {
                        Text = "↓",
                        Width = 28,
                        Enabled = filterIndex < stagedFilters.Count - 1
                    };

                    upButton.Click += (s, e) =>
                    {
                        RunUiGuarded(
                            nameof(GridTopologyCellSelectorParameterView) + ".MoveFilterUp",
                            () =>
                            {
                                // Repeats the bounds check in case the list changed after this
                                // card was drawn.
                                if (filterIndex <= 0 || filterIndex >= stagedFilters.Count)
                                {
                                    return;
                                }

                                // Swaps with the previous rule, so the order in which
                                // stagedFilters hands rules to the evaluator changes.
                                var tmp = stagedFilters[filterIndex - 1];
                                stagedFilters[filterIndex - 1] = stagedFilters[filterIndex];
                                stagedFilters[filterIndex] = tmp;
                                markPendingChanges();
                                recomputeAllSelections();
                                // Rebuilt last, because the captured indices and the up and down
                                // enabled states are now stale.
                                rebuild();
                            });
                    };

                    downButton.Click += (s, e) =>
                    {
                        RunUiGuarded(
                            nameof(GridTopologyCellSelectorParameterView) + ".MoveFilterDown",
                            () =>
                            {
                                // The last rule has nothing below it, so the index must be less
                                // than Count minus one.
                                if (filterIndex < 0 || filterIndex >= stagedFilters.Count - 1)
                                {
                                    return;
                                }

                                var tmp = stagedFilters[filterIndex + 1];
                                stagedFilters[filterIndex + 1] = stagedFilters[filterIndex];
                                stagedFilters[filterIndex] = tmp;
                                markPendingChanges();
                                recomputeAllSelections();
                                rebuild();
                            });
                    };

                    removeButton.Click += (s, e) =>
                    {
                        RunUiGuarded(
                            nameof(GridTopologyCellSelectorParameterView) + ".RemoveFilter",
                            () =>
                            {
                                if (filterIndex < 0 || filterIndex >= stagedFilters.Count)
                                {
                                    return;
                                }

                                // Removing shifts later rules down by one, which is why the cards
                                // are rebuilt afterwards.
                                stagedFilters.RemoveAt(filterIndex);
                                markPendingChanges();
                                recomputeAllSelections();
                                rebuild();
                            });
                    };

                    var row = new StackLayout
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 8,
                        Items = { new StackLayoutItem(label, true), modeDrop, upButton, downButton, removeButton }
                    };

                    var card = new StackLayout
                    {
                        Orientation = Orientation.Vertical,
                        Spacing = 6
                    };
                    card.Items.Add(row);

                    // Edge filters get only the header row. Measured filters also get an operator
                    // dropdown and a threshold stepper.
                    if (FilterTypeRequiresThreshold(filter.Type))
                    {
                        // Its items are ordered to match OperatorToIndex and OperatorFromIndex.
                        // Inside this branch it is always enabled, because both predicates return
                        // the same result.
                        var operatorDrop = new DropDown
                        {
                            DataStore = new[] { "<=", "<", ">=", ">" },
                            SelectedIndex = OperatorToIndex(GetOperatorForType(filter.Type)),
                            Width = 72,
                            Enabled = FilterTypeSupportsOperator(filter.Type)
                        };
                        // Accepts 0 to 100000 with three decimals and steps by 10. The rule's
                        // stored threshold seeds the value.
                        var thresholdInput = new NumericStepper
                        {
                            MinValue = 0,
                            MaxValue = 100000,
                            DecimalPlaces = 3,
                            Increment = 10,
                            Value = filter.Threshold
                        };

                        operatorDrop.SelectedIndexChanged += (s, e) =>
                        {
                            RunUiGuarded(
                                nameof(GridTopologyCellSelectorParameterView) + ".FilterOperatorChanged",
                                () =>
                                {
                                    // Re-checks the live rule's type; an unsupported type leaves
                                    // the rule unchanged.
                                    if (!FilterTypeSupportsOperator(stagedFilters[filterIndex].Type))
                                    {
                                        return;
                                    }

                                    // The operator is stored by rewriting the rule's type within
                                    // its family. Example: a Width rule set to ">" becomes
                                    // WidthLessThan.
                                    stagedFilters[filterIndex].Type = ApplyOperatorToFilterType(
                                        stagedFilters[filterIndex].Type,
                                        OperatorFromIndex(operatorDrop.SelectedIndex));
                                    markPendingChanges();
                                    recomputeAllSelections();
                                });
                        };

                        thresholdInput.ValueChanged += (s, e) =>
                        {
                            RunUiGuarded(
                                nameof(GridTopologyCellSelectorParameterView) + ".FilterThresholdChanged",
                                () =>
                                {
                                    // Every stepper change stages the new value and re-runs the
                                    // full recompute.
                                    stagedFilters[filterIndex].Threshold = thresholdInput.Value;
                                    markPendingChanges();
                                    recomputeAllSelections();
                                });
                        };

                        card.Items.Add(new StackLayout
                        {
                            Orientation = Orientation.Horizontal,
                            Spacing = 8,
                            Items =
                            {
                                new Label { Text = "Op", TextColor = UiTheme.MutedText },
                                operatorDrop,
                                new Label { Text = "Threshold", TextColor = UiTheme.MutedText },
                                thresholdInput
                            }
                        });
                    }

                    // Wraps each card in a padded panel, in the same order as stagedFilters.
                    filterCardStack.Items.Add(new Panel
                    {
                        Padding = 6,
                        Content = card
                    });
                }
            };

            return rebuild;
        }

        /// <summary>
        /// Returns true after adding a placeholder when Topologies is null or empty, and the caller
        /// then stops building.
        /// </summary>
        private static bool TryAddNoTopologyMessage(StackLayout paramLayout, GridTopologyCellSelectorParameter parameter)
        {
            if (parameter.Topologies != null && parameter.Topologies.Count > 0)
            {
                return false;
            }

            paramLayout.Items.Add(new Label
            {
                Text = "No topology data yet.",
                TextColor = UiTheme.MutedText
            });
            return true;
        }

        /// <summary>
        /// Hooks the source dropdown, the mode dropdown and the add button. Each handler updates
        /// the shared state, marks a pending change and recomputes every topology.
        /// </summary>
        private void WireSourceAndFilterHandlers(
            DropDown sourceDrop,
            DropDown sourceModeDrop,
            List<GridCellSelectionPatternOption> sourceOptions,
            ReferenceSelectionState referenceState,
            DropDown addFilterDrop,
            Button addFilterButton,
            List<GridCellFilterRule> stagedFilters,
            Action markPendingChanges,
            Action recomputeAllSelections,
            Action rebuildFilterCards)
        {
            sourceDrop.SelectedIndexChanged += (s, e) =>
            {
                RunUiGuarded(
                    nameof(GridTopologyCellSelectorParameterView) + ".SelectionSourceChanged",
                    () =>
                    {
                        var sourceIndex = sourceDrop.SelectedIndex;
                        // An index outside the option list is treated like "None" and clears the
                        // key.
                        referenceState.SourceKey = sourceIndex >= 0 && sourceIndex < sourceOptions.Count
                            ? sourceOptions[sourceIndex].Key ?? string.Empty
                            : string.Empty;
                        // With no source, the mode resets to None and the mode dropdown is
                        // disabled.
                        if (string.IsNullOrWhiteSpace(referenceState.SourceKey))
                        {
                            referenceState.Mode = GridSelectionSourceMode.None;
                            sourceModeDrop.Enabled = false;
                        }
                        else
                        {
                            // Choosing a source while the mode is None starts at Include; a
                            // previously chosen Invert is kept.
                            if (referenceState.Mode == GridSelectionSourceMode.None)
                            {
                                referenceState.Mode = GridSelectionSourceMode.Include;
                            }

                            sourceModeDrop.Enabled = true;
                            // Shows index 1 for Invert and index 0 for anything else, so Include
                            // displays as "As-Is".
                            sourceModeDrop.SelectedIndex = referenceState.Mode == GridSelectionSourceMode.Invert ? 1 : 0;
                        }

                        markPendingChanges();
                        recomputeAllSelections();
                    });
            };

            sourceModeDrop.SelectedIndexChanged += (s, e) =>
            {
                RunUiGuarded(
                    nameof(GridTopologyCellSelectorParameterView) + ".SelectionSourceModeChanged",
                    () =>
                    {
                        // Mode changes are ignored while no source is selected.
                        if (string.IsNullOrWhiteSpace(referenceState.SourceKey))
                        {
                            return;
                        }

                        // Index 1 maps to Invert and every other index maps to Include; the mode
                        // dropdown never sets None.
                        referenceState.Mode = sourceModeDrop.SelectedIndex == 1
                            ? GridSelectionSourceMode.Invert
                            : GridSelectionSourceMode.Include;
                        markPendingChanges();
                        recomputeAllSelections();
                    });
            };

            // Appends a rule built from the selected menu entry, then recomputes and redraws the
            // cards.
            addFilterButton.Click += (s, e) =>
            {
                RunUiGuarded(
                    nameof(GridTopologyCellSelectorParameterView) + ".AddFilter",
                    () =>
                    {
                        var typeIndex = addFilterDrop.SelectedIndex;
                        // An out-of-range index, such as -1, adds nothing.
                        if (typeIndex < 0 || typeIndex >= _filterOptions.Count)
                        {
                            return;
                        }

                        var option = _filterOptions[typeIndex];
                        // New rules start enabled and set to Exclude. Their threshold is 3 for
                        // grid column and row types, 1000 for width and height, and 0 for the edge
                        // types.
                        stagedFilters.Add(new GridCellFilterRule
                        {
                            Type = option.Type,
                            Mode = GridCellFilterMode.Exclude,
                            Threshold = option.RequiresThreshold
                                ? (IsGridSizeFilterType(option.Type) ? 3 : 1000)
                                : 0,
                            Enabled = true
                        });

                        // Recompute comes before rebuilding the cards, so the grids show the new
                        // rule's effect as the card appears.
                        markPendingChanges();
                        recomputeAllSelections();
                        rebuildFilterCards();
                    });
            };
        }

        /// <summary>
        /// The dropdown stretches and the Add button keeps its natural width.
        /// </summary>
        private StackLayout BuildFilterHeader(DropDown addFilterDrop, Button addFilterButton)
        {
            return new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Items = { new StackLayoutItem(addFilterDrop, true), addFilterButton }
            };
        }

        /// <summary>
        /// Lays out two captions, the stretching source dropdown and the mode dropdown on one
        /// horizontal line.
        /// </summary>
        private StackLayout BuildSourceRow(DropDown sourceDrop, DropDown sourceModeDrop)
        {
            var sourceRow = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8
            };
            sourceRow.Items.Add(new Label
            {
                Text = "Selection Source",
                TextColor = UiTheme.MutedText,
                VerticalAlignment = VerticalAlignment.Center
            });
            sourceRow.Items.Add(new StackLayoutItem(sourceDrop, true));
            sourceRow.Items.Add(new Label
            {
                Text = "Mode",
                TextColor = UiTheme.MutedText,
                VerticalAlignment = VerticalAlignment.Center
            });
            sourceRow.Items.Add(sourceModeDrop);
            return sourceRow;
        }

        /// <summary>
        /// On click, writes the staged state to the parameter, resets the pending flag through
        /// onCommitted, and then requests a rebuild through the shared helper.
        /// </summary>
        private void WireApplyButton(
            Button applyButton,
            GridTopologyCellSelectorParameter parameter,
            ReferenceSelectionState referenceState,
            Func<Dictionary<string, HashSet<string>>> resolveReferenceSelection,
            List<GridCellFilterRule> stagedFilters,
            Dictionary<string, HashSet<string>> stagedSelectionByTopology,
            Action<object> rebuildCallback,
            Action onCommitted)
        {
            applyButton.Click += (s, e) =>
            {
                RunUiGuarded(
                    nameof(GridTopologyCellSelectorParameterView) + ".ApplyAll",
                    () =>
                    {
                        // The reference map is resolved at click time, so it matches the source
                        // that was current when the staged selection was last computed.
                        var reference = resolveReferenceSelection();
                        // The source key and mode, the reference map and the filters are set
                        // before the cells are committed. The per-cell writes come last.
                        parameter.SetReferenceSource(referenceState.SourceKey, referenceState.Mode);
                        parameter.SetReferenceSelectionByTopology(reference);
                        parameter.SetFilters(stagedFilters);
                        CommitSelectionByTopology(parameter, stagedSelectionByTopology);
                        // Called only after the commit steps have run, so the apply button hides
                        // once the parameter holds the staged state.
                        onCommitted?.Invoke();
                        ParameterViewRebuildHelpers.RequestRebuild(
                            nameof(GridTopologyCellSelectorParameterView) + ".RebuildCallback.ApplyAll",
                            parameter.Parent,
                            rebuildCallback,
                            true);
                    });
            };
        }

        /// <summary>
        /// Returns the action that rebuilds every topology's baseline from the staged filters and
        /// the current reference. It prunes overrides that now match, re-derives each staged set,
        /// then syncs the check boxes and titles.
        /// </summary>
        private Action CreateRecomputeAllSelectionsAction(
            GridTopologyCellSelectorParameter parameter,
            List<GridCellFilterRule> stagedFilters,
            ReferenceSelectionState referenceState,
            Dictionary<string, HashSet<string>> baseSelectionByTopology,
            Dictionary<string, Dictionary<string, bool>> stagedOverridesByTopology,
            Dictionary<string, HashSet<string>> stagedSelectionByTopology,
            Func<string, HashSet<string>, HashSet<string>> applyOverrides,
            Dictionary<string, TableLayout> gridByTopology,
            Dictionary<string, bool> suppressCellEventsByTopology,
            Action refreshTopologyTitles,
            Func<Dictionary<string, HashSet<string>>> resolveReferenceSelection)
        {
            return () =>
            {
                // Resolved once and shared by every topology in this pass.
                var reference = resolveReferenceSelection();
                for (var colIdx = 0; colIdx < parameter.Topologies.Count; colIdx++)
                {
                    var topology = parameter.Topologies[colIdx];
                    // Evaluated with the live mode from referenceState, so a source or mode change
                    // affects every topology.
                    var baseline = parameter.EvaluateFiltersForTopology(
                        topology.Key,
                        stagedFilters,
                        reference,
                        referenceState.Mode);
                    baseSelectionByTopology[topology.Key] = baseline;

                    // Creates a missing overrides map, so every topology ends the pass with one.
                    if (!stagedOverridesByTopology.TryGetValue(topology.Key, out var overrides))
                    {
                        overrides = new Dictionary<string, bool>(StringComparer.Ordinal);
                        stagedOverridesByTopology[topology.Key] = overrides;
                    }

                    // Matching keys are collected first and removed afterwards, because removing
                    // from a Dictionary while enumerating it throws InvalidOperationException.
                    var removeKeys = new List<string>();
                    foreach (var kv in overrides)
                    {
                        var baselineChecked = baseline.Contains(kv.Key);
                        // An override that now agrees with the baseline is dropped. Example: a
                        // cell the user checked by hand that a new filter result also includes
                        // loses its override, so it follows later filter changes.
                        if (baselineChecked == kv.Value)
                        {
                            removeKeys.Add(kv.Key);
                        }
                    }

                    for (var removeIdx = 0; removeIdx < removeKeys.Count; removeIdx++)
                    {
                        overrides.Remove(removeKeys[removeIdx]);
                    }

                    // The staged set is replaced with a new set from applyOverrides, not edited in
                    // place.
                    stagedSelectionByTopology[topology.Key] = applyOverrides(topology.Key, baseline);
                }

                // The grids are refreshed in a second loop, after every staged set has been
                // updated.
                foreach (var topology in parameter.Topologies)
                {
                    if (gridByTopology.TryGetValue(topology.Key, out var grid))
                    {
                        // The flag is raised so that setting Checked in RefreshGrid is not
                        // recorded by the cell handlers as user overrides.
                        suppressCellEventsByTopology[topology.Key] = true;
                        RefreshGrid(grid, topology.Key, stagedSelectionByTopology);
                        suppressCellEventsByTopology[topology.Key] = false;
                    }
                }

                refreshTopologyTitles();
            };
        }

        /// <summary>
        /// Sets each check box from its string Tag: checked if the key is in the topology's staged
        /// set, unchecked otherwise, including when the topology has no staged entry.
        /// </summary>
        private static void RefreshGrid(
            TableLayout grid,
            string topologyKey,
            Dictionary<string, HashSet<string>> stagedSelectionByTopology)
        {
            // A null grid or a null row collection leaves everything unchanged.
            if (grid?.Rows == null)
            {
                return;
            }

            var selected = stagedSelectionByTopology.TryGetValue(topologyKey, out var stagedSelected)
                ? stagedSelected
                : new HashSet<string>(StringComparer.Ordinal);

            for (var rowIndex = 0; rowIndex < grid.Rows.Count; rowIndex++)
            {
                var tableRow = grid.Rows[rowIndex];
                // Rows without cells are skipped, and cells whose control is not a CheckBox are
                // left alone.
                if (tableRow?.Cells == null)
                {
                    continue;
                }

                for (var colIndex = 0; colIndex < tableRow.Cells.Count; colIndex++)
                {
                    var protoControl = tableRow.Cells[colIndex]?.Control;
                    if (protoControl is CheckBox checkBox)
                    {
                        // A check box without a string Tag is always set unchecked.
                        checkBox.Checked = checkBox.Tag is string key && selected.Contains(key);
                    }
                }
            }
        }

        /// <summary>
        /// Keys use zero-based row and column joined by a colon, so row 2, column 0 gives "2:0".
        /// The same format is used when priming, toggling and committing.
        /// </summary>
        private static string CellKey(int rowIndex, int columnIndex)
        {
            return $"{rowIndex}:{columnIndex}";
        }

        /// <summary>
        /// True only for the sixteen width, height, grid-column and grid-row comparison types; the
        /// edge types and any other value return false.
        /// </summary>
        private static bool FilterTypeRequiresThreshold(GridCellFilterType type)
        {
            switch (type)
            {
                case GridCellFilterType.WidthGreaterThanEqual:
                case GridCellFilterType.WidthGreaterThan:
                case GridCellFilterType.WidthLessThanEqual:
                case GridCellFilterType.WidthLessThan:
                case GridCellFilterType.HeightGreaterThanEqual:
                case GridCellFilterType.HeightGreaterThan:
                case GridCellFilterType.HeightLessThanEqual:
                case GridCellFilterType.HeightLessThan:
                case GridCellFilterType.GridColumnsGreaterThanEqual:
                case GridCellFilterType.GridColumnsGreaterThan:
                case GridCellFilterType.GridColumnsLessThanEqual:
                case GridCellFilterType.GridColumnsLessThan:
                case GridCellFilterType.GridRowsGreaterThanEqual:
                case GridCellFilterType.GridRowsGreaterThan:
                case GridCellFilterType.GridRowsLessThanEqual:
                case GridCellFilterType.GridRowsLessThan:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Has the same result as FilterTypeRequiresThreshold for every type.
        /// </summary>
        private static bool FilterTypeSupportsOperator(GridCellFilterType type) => FilterTypeRequiresThreshold(type);

        /// <summary>
        /// Picks out the eight grid column and grid row types, which get a default threshold of 3
        /// instead of 1000 when added.
        /// </summary>
        private static bool IsGridSizeFilterType(GridCellFilterType type) =>
            type == GridCellFilterType.GridColumnsGreaterThanEqual ||
            type == GridCellFilterType.GridColumnsGreaterThan ||
            type == GridCellFilterType.GridColumnsLessThanEqual ||
            type == GridCellFilterType.GridColumnsLessThan ||
            type == GridCellFilterType.GridRowsGreaterThanEqual ||
            type == GridCellFilterType.GridRowsGreaterThan ||
            type == GridCellFilterType.GridRowsLessThanEqual ||
            type == GridCellFilterType.GridRowsLessThan;

        /// <summary>
        /// All four comparison variants of a family share one caption, so the card label stays the
        /// same when the operator changes.
        /// </summary>
        private static string GetFilterDisplayLabel(GridCellFilterType type)
        {
            switch (type)
            {
                case GridCellFilterType.TopEdge:
                    return "Top Edge";
                case GridCellFilterType.BottomEdge:
                    return "Bottom Edge";
                case GridCellFilterType.LeftEdge:
                    return "Left Edge";
                case GridCellFilterType.RightEdge:
                    return "Right Edge";
                case GridCellFilterType.WidthGreaterThanEqual:
                case GridCellFilterType.WidthGreaterThan:
                case GridCellFilterType.WidthLessThanEqual:
                case GridCellFilterType.WidthLessThan:
                    return "Width";
                case GridCellFilterType.HeightGreaterThanEqual:
                case GridCellFilterType.HeightGreaterThan:
                case GridCellFilterType.HeightLessThanEqual:
                case GridCellFilterType.HeightLessThan:
                    return "Height";
                case GridCellFilterType.GridColumnsGreaterThanEqual:
                case GridCellFilterType.GridColumnsGreaterThan:
                case GridCellFilterType.GridColumnsLessThanEqual:
                case GridCellFilterType.GridColumnsLessThan:
                    return "Grid Columns";
                case GridCellFilterType.GridRowsGreaterThanEqual:
                case GridCellFilterType.GridRowsGreaterThan:
                case GridCellFilterType.GridRowsLessThanEqual:
                case GridCellFilterType.GridRowsLessThan:
                    return "Grid Rows";
                default:
                    // Types not listed fall back to the enum name.
                    return type.ToString();
            }
        }

        /// <summary>
        /// Gives the operator shown for a type. This is the inverse of the OperatorTo…Type
        /// mappings, so reading a type and writing it back returns the same type. Example:
        /// WidthGreaterThanEqual shows "&lt;=", and "&lt;=" maps back to WidthGreaterThanEqual.
        /// </summary>
        private static string GetOperatorForType(GridCellFilterType type)
        {
            switch (type)
            {
                case GridCellFilterType.WidthGreaterThanEqual:
                case GridCellFilterType.HeightGreaterThanEqual:
                case GridCellFilterType.GridColumnsGreaterThanEqual:
                case GridCellFilterType.GridRowsGreaterThanEqual:
                    return "<=";
                case GridCellFilterType.WidthLessThanEqual:
                case GridCellFilterType.HeightLessThanEqual:
                case GridCellFilterType.GridColumnsLessThanEqual:
                case GridCellFilterType.GridRowsLessThanEqual:
                    return ">=";
                case GridCellFilterType.WidthGreaterThan:
                case GridCellFilterType.HeightGreaterThan:
                case GridCellFilterType.GridColumnsGreaterThan:
                case GridCellFilterType.GridRowsGreaterThan:
                    return "<";
                case GridCellFilterType.WidthLessThan:
                case GridCellFilterType.HeightLessThan:
                case GridCellFilterType.GridColumnsLessThan:
                case GridCellFilterType.GridRowsLessThan:
                    return ">";
                default:
                    // Types outside the four measured families show "<=", the dropdown's first
                    // entry.
                    return "<=";
            }
        }

        /// <summary>
        /// Matches the order of the operator dropdown's items: "&lt;=" is 0, "&lt;" is 1, "&gt;="
        /// is 2 and "&gt;" is 3. Any other string maps to 0.
        /// </summary>
        private static int OperatorToIndex(string op)
        {
            switch (op)
            {
                case "<": return 1;
                case ">=": return 2;
                case ">": return 3;
                default: return 0;
            }
        }

        /// <summary>
        /// The inverse of OperatorToIndex; any index outside 1 to 3, including -1, gives "&lt;=".
        /// </summary>
        private static string OperatorFromIndex(int index)
        {
            switch (index)
            {
                case 1: return "<";
                case 2: return ">=";
                case 3: return ">";
                default: return "<=";
            }
        }

        /// <summary>
        /// Keeps the rule's family (width, height, grid columns or grid rows) and swaps only the
        /// comparison for the chosen operator. Edge and other types come back unchanged.
        /// </summary>
        private static GridCellFilterType ApplyOperatorToFilterType(GridCellFilterType currentType, string op)
        {
            switch (currentType)
            {
                case GridCellFilterType.WidthGreaterThanEqual:
                case GridCellFilterType.WidthGreaterThan:
                case GridCellFilterType.WidthLessThanEqual:
                case GridCellFilterType.WidthLessThan:
                    return OperatorToWidthType(op);
                case GridCellFilterType.HeightGreaterThanEqual:
                case GridCellFilterType.HeightGreaterThan:
                case GridCellFilterType.HeightLessThanEqual:
                case GridCellFilterType.HeightLessThan:
                    return OperatorToHeightType(op);
                case GridCellFilterType.GridColumnsGreaterThanEqual:
                case GridCellFilterType.GridColumnsGreaterThan:
                case GridCellFilterType.GridColumnsLessThanEqual:
                case GridCellFilterType.GridColumnsLessThan:
                    return OperatorToGridColumnsType(op);
                case GridCellFilterType.GridRowsGreaterThanEqual:
                case GridCellFilterType.GridRowsGreaterThan:
                case GridCellFilterType.GridRowsLessThanEqual:
                case GridCellFilterType.GridRowsLessThan:
                    return OperatorToGridRowsType(op);
                default:
                    return currentType;
            }
        }

        /// <summary>
        /// An unknown operator string falls back to WidthGreaterThanEqual, the same type that
        /// "&lt;=" gives.
        /// </summary>
        private static GridCellFilterType OperatorToWidthType(string op)
        {
            switch (op)
            {
                case "<=": return GridCellFilterType.WidthGreaterThanEqual;
                case "<": return GridCellFilterType.WidthGreaterThan;
                case ">=": return GridCellFilterType.WidthLessThanEqual;
                case ">": return GridCellFilterType.WidthLessThan;
                default: return GridCellFilterType.WidthGreaterThanEqual;
            }
        }

        /// <summary>
        /// The same mapping as the width version, applied to the height family, with the same
        /// "&lt;=" fallback.
        /// </summary>
        private static GridCellFilterType OperatorToHeightType(string op)
        {
            switch (op)
            {
                case "<=": return GridCellFilterType.HeightGreaterThanEqual;
                case "<": return GridCellFilterType.HeightGreaterThan;
                case ">=": return GridCellFilterType.HeightLessThanEqual;
                case ">": return GridCellFilterType.HeightLessThan;
                default: return GridCellFilterType.HeightGreaterThanEqual;
            }
        }

        /// <summary>
        /// The same mapping applied to the grid column family; an unknown operator gives
        /// GridColumnsGreaterThanEqual.
        /// </summary>
        private static GridCellFilterType OperatorToGridColumnsType(string op)
        {
            switch (op)
            {
                case "<=": return GridCellFilterType.GridColumnsGreaterThanEqual;
                case "<": return GridCellFilterType.GridColumnsGreaterThan;
                case ">=": return GridCellFilterType.GridColumnsLessThanEqual;
                case ">": return GridCellFilterType.GridColumnsLessThan;
                default: return GridCellFilterType.GridColumnsGreaterThanEqual;
            }
        }

        /// <summary>
        /// The same mapping applied to the grid row family; an unknown operator gives
        /// GridRowsGreaterThanEqual.
        /// </summary>
        private static GridCellFilterType OperatorToGridRowsType(string op)
        {
            switch (op)
            {
                case "<=": return GridCellFilterType.GridRowsGreaterThanEqual;
                case "<": return GridCellFilterType.GridRowsGreaterThan;
                case ">=": return GridCellFilterType.GridRowsLessThanEqual;
                case ">": return GridCellFilterType.GridRowsLessThan;
                default: return GridCellFilterType.GridRowsGreaterThanEqual;
            }
        }
    }
}
