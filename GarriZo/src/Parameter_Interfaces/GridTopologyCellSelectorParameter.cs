/*
 * Keeps a selection of cells for each grid layout. Each layout has a string key and owns a set of
 * cell keys written as "row:col". The whole selection goes in and out as "layoutKey|row:col"
 * strings through GetValue, SetValue, SaveData and LoadData. SetTopologies installs the layouts,
 * drops selections whose layout is gone, lets a new key inherit cells from the closest old layout
 * of the same size, and fills empty sets with every cell. When filter rules or a reference source
 * exist, the committed selection is then recomputed through EvaluateFiltersForTopology. SetFilters
 * and SetReferenceSource only store their values, so a recompute waits for SetTopologies or
 * SetReferenceSelectionByTopology.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace GarriZo.Parameter_Interfaces
{
    /// <summary>
    /// Reports no range and exposes layouts, rules and reference settings read-only; every change
    /// goes through its methods.
    /// </summary>
    public sealed class GridTopologyCellSelectorParameter : IUIParameter
    {
        /// <summary>
        /// Layouts in the order SetTopologies sorts them (rows, then columns, then key); each one
        /// has at least one row and one column.
        /// </summary>
        private readonly List<GridTopologyLayout> _topologies = new List<GridTopologyLayout>();
        /// <summary>
        /// Holds clones, so a caller who later edits a rule passed to SetFilters does not change
        /// evaluation.
        /// </summary>
        private readonly List<GridCellFilterRule> _filters = new List<GridCellFilterRule>();
        /// <summary>
        /// Committed selection, from layout key to cell keys; ordinal comparison makes keys
        /// case-sensitive.
        /// </summary>
        private readonly Dictionary<string, HashSet<string>> _selectedCellsByTopology =
            new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        /// <summary>
        /// Reference cells read by BuildInitialSelection; SetReferenceSelectionByTopology replaces
        /// it as a whole, so it is not readonly.
        /// </summary>
        private Dictionary<string, HashSet<string>> _referenceSelectionByTopology =
            new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        /// <summary>
        /// Only whether it is blank matters here: SetReferenceSource and LoadData force mode None
        /// for a blank key, and HasReferenceSource requires a non-blank one.
        /// </summary>
        private string _referenceSourceKey = string.Empty;
        private GridSelectionSourceMode _referenceSourceMode;

        /// <summary>
        /// Stores the identity fields only; until SetTopologies runs there are no layouts, so
        /// evaluation and SelectAll do nothing.
        /// </summary>
        public GridTopologyCellSelectorParameter(string name, string label, string description, object parent)
        {
            Name = name;
            Label = label;
            Description = description;
            Parent = parent;
        }

        public string Name { get; }
        public string Label { get; }
        public string Description { get; }
        public bool HasRange => false;

        /// <summary>
        /// Matches the list that GetValue returns and SetValue accepts.
        /// </summary>
        public Type ValueType => typeof(List<string>);

        public object Parent { get; }

        public IReadOnlyList<GridTopologyLayout> Topologies => _topologies;

        public IReadOnlyList<GridCellFilterRule> Filters => _filters;

        public string ReferenceSourceKey => _referenceSourceKey;
        public GridSelectionSourceMode ReferenceSourceMode => _referenceSourceMode;

        /// <summary>
        /// Builds a new flat list of "layoutKey|row:col" strings, sorted by layout key and then by
        /// cell key, so the output is the same on every call. Ordinal order puts "10:0" before
        /// "2:0". Layouts with empty sets add nothing.
        /// </summary>
        public object GetValue()
        {
            var values = new List<string>();
            foreach (var pair in _selectedCellsByTopology.OrderBy(k => k.Key, StringComparer.Ordinal))
            {
                foreach (var key in pair.Value.OrderBy(v => v, StringComparer.Ordinal))
                {
                    values.Add(pair.Key + "|" + key);
                }
            }

            return values;
        }

        /// <summary>
        /// Replaces the whole committed selection. A list is parsed entry by entry, and a single
        /// string is split on commas and semicolons and sent back through the list branch. Any
        /// other type leaves the selection as it was. Layout existence and cell ranges are not
        /// checked here; SetTopologies prunes them later.
        /// </summary>
        public void SetValue(object value)
        {
            // A string is IEnumerable<char>, not IEnumerable<string>, so string input skips this
            // branch and reaches the one below.
            if (value is IEnumerable<string> list)
            {
                _selectedCellsByTopology.Clear();
                foreach (var raw in list)
                {
                    if (string.IsNullOrWhiteSpace(raw)) continue;
                    var item = raw.Trim();
                    var split = item.IndexOf('|');
                    // Requires at least one character on each side of the first '|'. "|0:0", "A|"
                    // and "A" are skipped, while "A|0:0" gives layout "A" and cell "0:0". Any
                    // later '|' stays in the cell part.
                    if (split <= 0 || split >= item.Length - 1) continue;

                    var topologyKey = item.Substring(0, split);
                    var cellKey = item.Substring(split + 1);
                    if (!_selectedCellsByTopology.TryGetValue(topologyKey, out var set))
                    {
                        set = new HashSet<string>(StringComparer.Ordinal);
                        _selectedCellsByTopology[topologyKey] = set;
                    }

                    // Repeated entries collapse because the set ignores duplicates.
                    set.Add(cellKey);
                }

                return;
            }

            if (value is string stringValue)
            {
                var tokens = stringValue
                    .Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(s => s.Trim())
                    .Where(s => !string.IsNullOrWhiteSpace(s))
                    .ToList();

                SetValue(tokens);
            }
        }

        /// <summary>
        /// Returns clones, so callers may edit the rules and hand them back through SetFilters or
        /// as the override to EvaluateFiltersForTopology.
        /// </summary>
        public List<GridCellFilterRule> GetFiltersCopy()
        {
            return _filters.Select(CloneFilter).ToList();
        }

        /// <summary>
        /// Replaces the stored rules with clones and drops null entries; a null argument leaves no
        /// rules. The committed selection is not recomputed here.
        /// </summary>
        public void SetFilters(IEnumerable<GridCellFilterRule> filters)
        {
            _filters.Clear();
            if (filters == null) return;
            foreach (var rule in filters)
            {
                if (rule == null) continue;
                _filters.Add(CloneFilter(rule));
            }
        }

        /// <summary>
        /// Computes, without changing any state, the selection a layout would get from its starting
        /// set and the rules. Each argument left null falls back to the stored rules, reference map
        /// or reference mode, so unsaved settings can be previewed. An unknown layout key or an
        /// empty grid gives an empty set.
        /// </summary>
        public HashSet<string> EvaluateFiltersForTopology(
            string topologyKey,
            IEnumerable<GridCellFilterRule> filters = null,
            Dictionary<string, HashSet<string>> referenceSelectionByTopology = null,
            GridSelectionSourceMode? referenceModeOverride = null)
        {
            var result = new HashSet<string>(StringComparer.Ordinal);
            // The layout is found by exact ordinal key, without trimming.
            var topology = _topologies.FirstOrDefault(t => string.Equals(t.Key, topologyKey, StringComparison.Ordinal));
            if (topology == null || topology.Rows <= 0 || topology.Columns <= 0)
            {
                return result;
            }

            var modeForEvaluation = referenceModeOverride ?? _referenceSourceMode;
            var referenceMap = referenceSelectionByTopology ?? _referenceSelectionByTopology;
            // The starting set ignores the committed selection: it is either every cell or the set
            // taken from the reference.
            result = BuildInitialSelection(topology, modeForEvaluation, referenceMap);

            // Null and disabled rules are dropped before the cell loop, and the remaining ones are
            // cloned.
            var effectiveFilters = (filters ?? _filters)
                .Where(r => r != null && r.Enabled)
                .Select(CloneFilter)
                .ToList();

            for (var i = 0; i < topology.Rows; i++)
            {
                for (var j = 0; j < topology.Columns; j++)
                {
                    var key = CellKey(i, j);
                    var matched = result.Contains(key);

                    // Rules apply in list order and the last matching rule decides; a cell that no
                    // rule matches keeps its starting state. Example on a 3x2 grid with Exclude
                    // LeftEdge then Include BottomEdge: 0:0 matches both and ends included, 1:0
                    // matches only LeftEdge and ends excluded, and 1:1 matches neither and stays
                    // as it started.
                    for (var fi = 0; fi < effectiveFilters.Count; fi++)
                    {
                        var rule = effectiveFilters[fi];
                        if (!FilterMatches(topology, rule, i, j)) continue;
                        matched = rule.Mode == GridCellFilterMode.Include;
                    }

                    if (matched)
                    {
                        result.Add(key);
                    }
                    else
                    {
                        result.Remove(key);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Deep copy: the dictionary and each set are new, so callers cannot change the committed
        /// selection through it.
        /// </summary>
        public Dictionary<string, HashSet<string>> GetSelectedCellsByTopologyCopy()
        {
            var copy = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
            foreach (var pair in _selectedCellsByTopology)
            {
                copy[pair.Key] = new HashSet<string>(pair.Value, StringComparer.Ordinal);
            }

            return copy;
        }

        /// <summary>
        /// Only negative indices are rejected; an index past the grid is simply not found.
        /// </summary>
        public bool IsCellSelected(string topologyKey, int rowIndex, int columnIndex)
        {
            if (string.IsNullOrWhiteSpace(topologyKey) || rowIndex < 0 || columnIndex < 0) return false;
            if (!_selectedCellsByTopology.TryGetValue(topologyKey, out var selected)) return false;
            return selected.Contains(CellKey(rowIndex, columnIndex));
        }

        /// <summary>
        /// Creates an empty set for an unknown layout key, even one with no layout. Returns true
        /// only when the set actually changed, so selecting a cell that is already selected returns
        /// false.
        /// </summary>
        public bool SetCellSelected(string topologyKey, int rowIndex, int columnIndex, bool selected)
        {
            if (string.IsNullOrWhiteSpace(topologyKey) || rowIndex < 0 || columnIndex < 0) return false;
            if (!_selectedCellsByTopology.TryGetValue(topologyKey, out var set))
            {
                set = new HashSet<string>(StringComparer.Ordinal);
                _selectedCellsByTopology[topologyKey] = set;
            }

            var key = CellKey(rowIndex, columnIndex);
            if (selected)
            {
                return set.Add(key);
            }

            return set.Remove(key);
        }

        /// <summary>
        /// Adds every cell of the layout to its existing set and keeps any other keys already
        /// there; an unknown key does nothing.
        /// </summary>
        public void SelectAll(string topologyKey)
        {
            var topology = _topologies.FirstOrDefault(t => string.Equals(t.Key, topologyKey, StringComparison.Ordinal));
            if (topology == null) return;

            if (!_selectedCellsByTopology.TryGetValue(topology.Key, out var set))
            {
                set = new HashSet<string>(StringComparer.Ordinal);
                _selectedCellsByTopology[topology.Key] = set;
            }

            foreach (var key in BuildAllCellKeys(topology.Rows, topology.Columns))
            {
                set.Add(key);
            }
        }

        /// <summary>
        /// Leaves an empty set in place; a later SetTopologies treats an empty set as all cells and
        /// refills it.
        /// </summary>
        public void ClearAll(string topologyKey)
        {
            if (string.IsNullOrWhiteSpace(topologyKey)) return;
            if (_selectedCellsByTopology.TryGetValue(topologyKey, out var set))
            {
                set.Clear();
            }
        }

        /// <summary>
        /// Counts the stored keys as they are; a blank or unknown key gives 0.
        /// </summary>
        public int SelectedCount(string topologyKey)
        {
            if (string.IsNullOrWhiteSpace(topologyKey)) return 0;
            return _selectedCellsByTopology.TryGetValue(topologyKey, out var set) ? set.Count : 0;
        }

        /// <summary>
        /// Rows times columns, held at zero or above; an unknown key gives 0.
        /// </summary>
        public int TotalCells(string topologyKey)
        {
            var topology = _topologies.FirstOrDefault(t => string.Equals(t.Key, topologyKey, StringComparison.Ordinal));
            return topology == null ? 0 : Math.Max(0, topology.Rows * topology.Columns);
        }

        /// <summary>
        /// Cell key format shared by every set in this class; row 2, column 5 gives "2:5".
        /// </summary>
        private static string CellKey(int rowIndex, int columnIndex)
        {
            return $"{rowIndex}:{columnIndex}";
        }

        /// <summary>
        /// Copies the four rule fields into a new instance; null maps to null.
        /// </summary>
        private static GridCellFilterRule CloneFilter(GridCellFilterRule rule)
        {
            if (rule == null) return null;

            return new GridCellFilterRule
            {
                Type = rule.Type,
                Mode = rule.Mode,
                Threshold = rule.Threshold,
                Enabled = rule.Enabled
            };
        }

        /// <summary>
        /// Starting set for EvaluateFiltersForTopology. Mode None, a null map or no entry for this
        /// layout gives every cell. Otherwise the reference set is first cut down to keys inside
        /// this grid. AsIs returns that set, Invert returns the remaining cells, and any other mode
        /// gives every cell. Example on a 2x2 grid with reference {0:0, 5:5}: AsIs gives {0:0},
        /// Invert gives {0:1, 1:0, 1:1}.
        /// </summary>
        private static HashSet<string> BuildInitialSelection(
            GridTopologyLayout topology,
            GridSelectionSourceMode referenceMode,
            Dictionary<string, HashSet<string>> referenceSelectionByTopology)
        {
            var all = BuildAllCellKeys(topology.Rows, topology.Columns);
            if (referenceMode == GridSelectionSourceMode.None || referenceSelectionByTopology == null)
            {
                return all;
            }

            // An entry that is present but empty does not fall back here, so AsIs then starts from
            // no cells.
            if (!referenceSelectionByTopology.TryGetValue(topology.Key, out var referenceSelection) || referenceSelection == null)
            {
                return all;
            }

            var normalizedReference = new HashSet<string>(referenceSelection.Where(all.Contains), StringComparer.Ordinal);
            if (referenceMode == GridSelectionSourceMode.AsIs)
            {
                return normalizedReference;
            }

            if (referenceMode == GridSelectionSourceMode.Invert)
            {
                all.ExceptWith(normalizedReference);
                return all;
            }

            return all;
        }

        /// <summary>
        /// Edge rules test indices, width and height rules test the cell's column or row size, and
        /// grid rules test the layout's size. A grid rule therefore matches every cell of a layout
        /// or none. Row 0 counts as the bottom edge and the last row as the top. Unknown types
        /// never match.
        /// </summary>
        private static bool FilterMatches(GridTopologyLayout topology, GridCellFilterRule rule, int rowIndex, int columnIndex)
        {
            switch (rule.Type)
            {
                case GridCellFilterType.TopEdge:
                    return rowIndex == topology.Rows - 1;
                case GridCellFilterType.BottomEdge:
                    return rowIndex == 0;
                case GridCellFilterType.LeftEdge:
                    return columnIndex == 0;
                case GridCellFilterType.RightEdge:
                    return columnIndex == topology.Columns - 1;
                case GridCellFilterType.WidthLessOrEqual:
                    // A missing or non-positive width makes every width comparison false, so a
                    // zero-width column matches neither WidthLessOrEqual nor WidthGreaterThan.
                    return TryGetColumnWidth(topology, columnIndex, out var width) && width <= rule.Threshold;
                case GridCellFilterType.WidthLessThan:
                    return TryGetColumnWidth(topology, columnIndex, out var widthLess) && widthLess < rule.Threshold;
                case GridCellFilterType.WidthGreaterOrEqual:
                    return TryGetColumnWidth(topology, columnIndex, out var widthGreaterOrEqual) && widthGreaterOrEqual >= rule.Threshold;
                case GridCellFilterType.WidthGreaterThan:
                    return TryGetColumnWidth(topology, columnIndex, out var widthGreater) && widthGreater > rule.Threshold;
                case GridCellFilterType.HeightLessOrEqual:
                    return TryGetRowHeight(topology, rowIndex, out var height) && height <= rule.Threshold;
                case GridCellFilterType.HeightLessThan:
                    return TryGetRowHeight(topology, rowIndex, out var heightLess) && heightLess < rule.Threshold;
                case GridCellFilterType.HeightGreaterOrEqual:
                    return TryGetRowHeight(topology, rowIndex, out var heightGreaterOrEqual) && heightGreaterOrEqual >= rule.Threshold;
                case GridCellFilterType.HeightGreaterThan:
                    return TryGetRowHeight(topology, rowIndex, out var heightGreater) && heightGreater > rule.Threshold;
                case GridCellFilterType.GridColumnsLessOrEqual:
                    return topology.Columns <= rule.Threshold;
                case GridCellFilterType.GridColumnsLessThan:
                    return topology.Columns < rule.Threshold;
                case GridCellFilterType.GridColumnsGreaterOrEqual:
                    return topology.Columns >= rule.Threshold;
                case GridCellFilterType.GridColumnsGreaterThan:
                    return topology.Columns > rule.Threshold;
                case GridCellFilterType.GridRowsLessOrEqual:
                    return topology.Rows <= rule.Threshold;
                case GridCellFilterType.GridRowsLessThan:
                    return topology.Rows < rule.Threshold;
                case GridCellFilterType.GridRowsGreaterOrEqual:
                    return topology.Rows >= rule.Threshold;
                case GridCellFilterType.GridRowsGreaterThan:
                    return topology.Rows > rule.Threshold;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Reads one column width and reports success only for a positive value inside the list.
        /// </summary>
        private static bool TryGetColumnWidth(GridTopologyLayout topology, int columnIndex, out double width)
        {
            width = 0;
            if (topology?.ColumnWidths == null) return false;
            if (columnIndex < 0 || columnIndex >= topology.ColumnWidths.Count) return false;
            width = topology.ColumnWidths[columnIndex];
            return width > 0;
        }

        /// <summary>
        /// Row counterpart of TryGetColumnWidth, with the same rule that only a positive value
        /// counts.
        /// </summary>
        private static bool TryGetRowHeight(GridTopologyLayout topology, int rowIndex, out double height)
        {
            height = 0;
            if (topology?.RowHeights == null) return false;
            if (rowIndex < 0 || rowIndex >= topology.RowHeights.Count) return false;
            height = topology.RowHeights[rowIndex];
            return height > 0;
        }

        /// <summary>
        /// Makes an axis list exactly expectedCount long. NaN, infinities and negatives become 0,
        /// extra values are dropped and missing ones are padded with 0. With source [2, -1, NaN]
        /// and expectedCount 4 the result is [2, 0, 0, 0]; with expectedCount 2 it is [2, 0].
        /// </summary>
        private static List<double> NormalizeAxisValues(IEnumerable<double> source, int expectedCount)
        {
            var normalized = (source ?? Enumerable.Empty<double>())
                .Select(v => double.IsNaN(v) || double.IsInfinity(v) ? 0.0 : Math.Max(0.0, v))
                .Take(Math.Max(0, expectedCount))
                .ToList();

            while (normalized.Count < expectedCount)
            {
                normalized.Add(0.0);
            }

            return normalized;
        }

        /// <summary>
        /// Returns boxed double, float, int and long values directly. Anything else is turned to
        /// text and parsed with double.TryParse under the current culture. Null or unreadable input
        /// gives fallback.
        /// </summary>
        private static double ConvertToDouble(object value, double fallback)
        {
            if (value == null) return fallback;
            if (value is double d) return d;
            if (value is float f) return f;
            if (value is int i) return i;
            if (value is long l) return l;
            return double.TryParse(value.ToString(), out var parsed) ? parsed : fallback;
        }

        /// <summary>
        /// Accepts a boxed bool or text that bool.TryParse reads, such as "true" or "False";
        /// anything else gives fallback.
        /// </summary>
        private static bool ConvertToBoolean(object value, bool fallback)
        {
            if (value == null) return fallback;
            if (value is bool b) return b;
            return bool.TryParse(value.ToString(), out var parsed) ? parsed : fallback;
        }

        /// <summary>
        /// Every cell key of a rows-by-cols grid, empty when either count is zero or negative; a
        /// 2x3 grid gives six keys, from "0:0" to "1:2".
        /// </summary>
        private static HashSet<string> BuildAllCellKeys(int rows, int cols)
        {
            var set = new HashSet<string>(StringComparer.Ordinal);
            for (var i = 0; i < rows; i++)
            {
                for (var j = 0; j < cols; j++)
                {
                    set.Add(CellKey(i, j));
                }
            }

            return set;
        }

        /// <summary>
        /// Compares position by position, so the same layouts in a different order count as
        /// different; SetTopologies sorts first to keep the order stable. Sizes are compared with a
        /// 1e-9 tolerance.
        /// </summary>
        private bool SameTopologies(List<GridTopologyLayout> next)
        {
            if (_topologies.Count != next.Count) return false;

            for (var i = 0; i < _topologies.Count; i++)
            {
                var a = _topologies[i];
                var b = next[i];
                if (!string.Equals(a.Key, b.Key, StringComparison.Ordinal)) return false;
                if (!string.Equals(a.Label, b.Label, StringComparison.Ordinal)) return false;
                if (a.Rows != b.Rows || a.Columns != b.Columns || a.PlanCount != b.PlanCount) return false;
                if ((a.ColumnWidths?.Count ?? 0) != (b.ColumnWidths?.Count ?? 0)) return false;
                if ((a.RowHeights?.Count ?? 0) != (b.RowHeights?.Count ?? 0)) return false;
                for (var j = 0; j < (a.ColumnWidths?.Count ?? 0); j++)
                {
                    if (Math.Abs(a.ColumnWidths[j] - b.ColumnWidths[j]) > 1e-9) return false;
                }
                for (var j = 0; j < (a.RowHeights?.Count ?? 0); j++)
                {
                    if (Math.Abs(a.RowHeights[j] - b.RowHeights[j]) > 1e-9) return false;
                }
            }

            return true;
        }

        /// <summary>
        /// True only when the mode is not None and the key is not blank; the reference map itself
        /// is not checked.
        /// </summary>
        private bool HasReferenceSource()
        {
            return _referenceSourceMode != GridSelectionSourceMode.None &&
                   !string.IsNullOrWhiteSpace(_referenceSourceKey);
        }

        /// <summary>
        /// Overwrites the committed selection of every layout with the result of
        /// EvaluateFiltersForTopology, using the stored rules and reference, and so discards manual
        /// edits. Existing sets are cleared and refilled in place rather than replaced. Returns
        /// true if any layout got a new set or a set with different contents.
        /// </summary>
        private bool RecomputeCommittedSelectionFromFiltersAndReference()
        {
            var changed = false;
            for (var i = 0; i < _topologies.Count; i++)
            {
                var topology = _topologies[i];
                var committed = EvaluateFiltersForTopology(topology.Key);

                if (!_selectedCellsByTopology.TryGetValue(topology.Key, out var existing))
                {
                    _selectedCellsByTopology[topology.Key] = committed;
                    changed = true;
                    continue;
                }

                if (!existing.SetEquals(committed))
                {
                    existing.Clear();
                    foreach (var key in committed) existing.Add(key);
                    changed = true;
                }
            }

            return changed;
        }

        /// <summary>
        /// Produces a plain dictionary: the selection in the same sorted "layoutKey|row:col" form
        /// as GetValue, rules with enum names as strings, and the reference key and mode. LoadData
        /// reads these same four keys.
        /// </summary>
        public Dictionary<string, object> SaveData()
        {
            var orderedSelection = new List<string>();
            foreach (var pair in _selectedCellsByTopology.OrderBy(k => k.Key, StringComparer.Ordinal))
            {
                foreach (var key in pair.Value.OrderBy(v => v, StringComparer.Ordinal))
                {
                    orderedSelection.Add(pair.Key + "|" + key);
                }
            }

            var filters = new List<Dictionary<string, object>>();
            for (var i = 0; i < _filters.Count; i++)
            {
                var rule = _filters[i];
                filters.Add(new Dictionary<string, object>
                {
                    ["Type"] = rule.Type.ToString(),
                    ["Mode"] = rule.Mode.ToString(),
                    ["Threshold"] = rule.Threshold,
                    ["Enabled"] = rule.Enabled
                });
            }

            return new Dictionary<string, object>
            {
                ["SelectedCellKeys"] = orderedSelection,
                ["FilterRules"] = filters,
                ["ReferenceSourceKey"] = _referenceSourceKey,
                ["ReferenceSourceMode"] = _referenceSourceMode.ToString()
            };
        }

        /// <summary>
        /// Restores state from SaveData output or from a JSON-read form, where lists may arrive as
        /// JArray or as object lists. For non-null data, the stored rules are cleared and the
        /// reference fields reset even when their keys are missing. The selection is replaced only
        /// when its key is present. Nothing is recomputed and the layouts are not touched.
        /// </summary>
        public void LoadData(Dictionary<string, object> data)
        {
            if (data == null) return;

            if (data.TryGetValue("SelectedCellKeys", out var rawSelected) && rawSelected != null)
            {
                if (rawSelected is IEnumerable<object> list)
                {
                    var normalized = list
                        .Select(o => o?.ToString())
                        .Where(s => !string.IsNullOrWhiteSpace(s))
                        .ToList();
                    SetValue(normalized);
                }
                else if (rawSelected is IEnumerable<string> typed)
                {
                    SetValue(typed);
                }
                else if (rawSelected is string text)
                {
                    SetValue(text);
                }
            }

            _filters.Clear();
            if (data.TryGetValue("FilterRules", out var rawFilters) && rawFilters != null)
            {
                // Rules read from JSON arrive as a JArray of JObject; each object becomes a
                // dictionary for parsing, and tokens that are not objects are skipped.
                if (rawFilters is JArray jArray)
                {
                    foreach (var token in jArray)
                    {
                        if (!(token is JObject jObject)) continue;
                        var dict = jObject.ToObject<Dictionary<string, object>>();
                        TryAddFilterFromDictionary(dict);
                    }
                }
                else if (rawFilters is IEnumerable<object> list)
                {
                    foreach (var item in list)
                    {
                        if (item is JObject jObject)
                        {
                            var dict = jObject.ToObject<Dictionary<string, object>>();
                            TryAddFilterFromDictionary(dict);
                        }
                        else if (item is Dictionary<string, object> dict)
                        {
                            TryAddFilterFromDictionary(dict);
                        }
                    }
                }
            }

            if (data.TryGetValue("ReferenceSourceKey", out var rawReferenceKey) && rawReferenceKey != null)
            {
                _referenceSourceKey = rawReferenceKey.ToString() ?? string.Empty;
            }
            else
            {
                _referenceSourceKey = string.Empty;
            }

            _referenceSourceMode = GridSelectionSourceMode.None;
            if (data.TryGetValue("ReferenceSourceMode", out var rawReferenceMode) && rawReferenceMode != null)
            {
                Enum.TryParse(rawReferenceMode.ToString(), out _referenceSourceMode);
            }

            // A blank key forces mode None, as in SetReferenceSource, so HasReferenceSource stays
            // false.
            if (string.IsNullOrWhiteSpace(_referenceSourceKey))
            {
                _referenceSourceMode = GridSelectionSourceMode.None;
            }
        }

        /// <summary>
        /// Adds a rule only when Type names a known filter type. When absent or null, Mode defaults
        /// to Exclude, Threshold to 0 and Enabled to true.
        /// </summary>
        private void TryAddFilterFromDictionary(Dictionary<string, object> dict)
        {
            if (dict == null) return;
            if (!dict.TryGetValue("Type", out var rawType) || rawType == null) return;
            if (!Enum.TryParse(rawType.ToString(), out GridCellFilterType type)) return;

            var mode = GridCellFilterMode.Exclude;
            if (dict.TryGetValue("Mode", out var rawMode) && rawMode != null)
            {
                Enum.TryParse(rawMode.ToString(), out mode);
            }

            var threshold = 0.0;
            if (dict.TryGetValue("Threshold", out var rawThreshold) && rawThreshold != null)
            {
                threshold = ConvertToDouble(rawThreshold, 0.0);
            }

            var enabled = true;
            if (dict.TryGetValue("Enabled", out var rawEnabled) && rawEnabled != null)
            {
                enabled = ConvertToBoolean(rawEnabled, true);
            }

            _filters.Add(new GridCellFilterRule
            {
                Type = type,
                Mode = mode,
                Threshold = threshold,
                Enabled = enabled
            });
        }

        /// <summary>
        /// Installs a new layout list, reconciles the committed selection with it, and returns true
        /// when the layouts or any selection changed. Input layouts that are null, have a blank
        /// key, or have no rows or columns are dropped. The rest are copied with a trimmed key and
        /// label, a plan count of zero or more, and axis lists sized to the grid.
        /// </summary>
        public bool SetTopologies(IEnumerable<GridTopologyLayout> topologies)
        {
            // Copies of the old layouts and selections are taken before any change, so migration
            // below can still read selections of layouts that are about to be removed.
            var previousTopologies = _topologies
                .Where(t => t != null && !string.IsNullOrWhiteSpace(t.Key))
                .ToDictionary(t => t.Key, t => t, StringComparer.Ordinal);
            var previousSelections = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
            foreach (var pair in _selectedCellsByTopology)
            {
                previousSelections[pair.Key] = pair.Value != null
                    ? new HashSet<string>(pair.Value, StringComparer.Ordinal)
                    : new HashSet<string>(StringComparer.Ordinal);
            }

            // Sorting by rows, columns and key gives SameTopologies a stable order. A blank label
            // takes the trimmed key.
            var next = (topologies ?? Enumerable.Empty<GridTopologyLayout>())
                .Where(t => t != null && !string.IsNullOrWhiteSpace(t.Key) && t.Rows > 0 && t.Columns > 0)
                .Select(t => new GridTopologyLayout
                {
                    Key = t.Key.Trim(),
                    Label = string.IsNullOrWhiteSpace(t.Label) ? t.Key.Trim() : t.Label.Trim(),
                    Rows = t.Rows,
                    Columns = t.Columns,
                    PlanCount = Math.Max(0, t.PlanCount),
                    ColumnWidths = NormalizeAxisValues(t.ColumnWidths, t.Columns),
                    RowHeights = NormalizeAxisValues(t.RowHeights, t.Rows)
                })
                .OrderBy(t => t.Rows)
                .ThenBy(t => t.Columns)
                .ThenBy(t => t.Key, StringComparer.Ordinal)
                .ToList();

            // Compared before _topologies is replaced, because SameTopologies reads the current
            // list.
            var changed = !SameTopologies(next);
            _topologies.Clear();
            _topologies.AddRange(next);

            var validTopologyKeys = new HashSet<string>(_topologies.Select(t => t.Key), StringComparer.Ordinal);
            // Selections whose layout key is gone are removed from the live map; their copies
            // remain in previousSelections.
            var staleKeys = _selectedCellsByTopology.Keys.Where(k => !validTopologyKeys.Contains(k)).ToList();
            for (var i = 0; i < staleKeys.Count; i++)
            {
                _selectedCellsByTopology.Remove(staleKeys[i]);
            }

            for (var i = 0; i < _topologies.Count; i++)
            {
                var topology = _topologies[i];
                // A layout key with no selection yet first tries to inherit the cells of an old
                // layout of the same size, so a renamed layout keeps its cells; otherwise it gets
                // every cell.
                if (!_selectedCellsByTopology.TryGetValue(topology.Key, out var set))
                {
                    set = new HashSet<string>(StringComparer.Ordinal);
                    _selectedCellsByTopology[topology.Key] = set;

                    var migrated = TryMigrateSelectionForTopology(topology, previousTopologies, previousSelections);
                    if (migrated != null && migrated.Count > 0)
                    {
                        set.UnionWith(migrated);
                        changed = true;
                    }
                    else
                    {
                        // SelectAll fills exactly the grid's cells, so the pruning below is
                        // skipped for this layout.
                        SelectAll(topology.Key);
                        changed = true;
                        continue;
                    }
                }

                // Removes keys outside the grid, such as keys restored by SetValue for a layout
                // that has since shrunk.
                var validCells = BuildAllCellKeys(topology.Rows, topology.Columns);
                var removed = set.RemoveWhere(k => !validCells.Contains(k));
                if (removed > 0) changed = true;

                // A set left empty, whether pruned to nothing or cleared earlier by ClearAll, is
                // refilled with every cell.
                if (set.Count == 0)
                {
                    foreach (var key in validCells) set.Add(key);
                    changed = true;
                }
            }

            // Any stored rule, enabled or not, or an active reference causes the selection built
            // above to be replaced by the filtered result.
            if (_filters.Count > 0 || HasReferenceSource())
            {
                changed |= RecomputeCommittedSelectionFromFiltersAndReference();
            }

            return changed;
        }

        /// <summary>
        /// Among old layouts with the same rows and columns and a non-empty saved selection, picks
        /// the one with the lowest distance score and returns a copy of its cells, or null when
        /// none qualifies. An equal score does not replace the earlier candidate. Example with
        /// equal heights and target widths [1, 2]: a candidate with [1.5, 2] scores 0.5 and beats
        /// one with [1, 4] scoring 2.
        /// </summary>
        private static HashSet<string> TryMigrateSelectionForTopology(
            GridTopologyLayout target,
            Dictionary<string, GridTopologyLayout> previousTopologies,
            Dictionary<string, HashSet<string>> previousSelections)
        {
            if (target == null || previousTopologies == null || previousSelections == null) return null;

            string bestKey = null;
            var bestScore = double.MaxValue;
            foreach (var pair in previousTopologies)
            {
                var source = pair.Value;
                if (source == null || source.Rows != target.Rows || source.Columns != target.Columns) continue;
                if (!previousSelections.TryGetValue(pair.Key, out var selection)) continue;
                if (selection == null || selection.Count == 0) continue;

                var score = ComputeTopologyDistanceScore(source, target);
                if (score >= bestScore) continue;

                bestScore = score;
                bestKey = pair.Key;
            }

            if (string.IsNullOrWhiteSpace(bestKey)) return null;
            if (!previousSelections.TryGetValue(bestKey, out var best) || best == null || best.Count == 0) return null;

            return new HashSet<string>(best, StringComparer.Ordinal);
        }

        /// <summary>
        /// Sum of the width and height distances; MaxValue for null or differently sized layouts,
        /// which can never win against a real candidate.
        /// </summary>
        private static double ComputeTopologyDistanceScore(GridTopologyLayout left, GridTopologyLayout right)
        {
            if (left == null || right == null) return double.MaxValue;
            if (left.Rows != right.Rows || left.Columns != right.Columns) return double.MaxValue;

            var widthScore = ComputeAxisDistanceScore(left.ColumnWidths, right.ColumnWidths);
            var heightScore = ComputeAxisDistanceScore(left.RowHeights, right.RowHeights);
            return widthScore + heightScore;
        }

        /// <summary>
        /// Adds up absolute differences over the shared length and adds 1000 for each extra entry
        /// in the longer list. Returns 0 when either list is null or empty. Example: [1, 2, 3]
        /// against [1, 2.5] gives 0.5 + 1000 = 1000.5.
        /// </summary>
        private static double ComputeAxisDistanceScore(IReadOnlyList<double> left, IReadOnlyList<double> right)
        {
            var leftCount = left?.Count ?? 0;
            var rightCount = right?.Count ?? 0;
            var minCount = Math.Min(leftCount, rightCount);
            if (minCount <= 0) return 0.0;

            var diff = 0.0;
            for (var i = 0; i < minCount; i++)
            {
                diff += Math.Abs(left[i] - right[i]);
            }

            diff += Math.Abs(leftCount - rightCount) * 1000.0;
            return diff;
        }

        /// <summary>
        /// Stores a trimmed key and the mode and reports whether either changed; a blank or null
        /// key forces mode None. The committed selection is not recomputed here;
        /// SetReferenceSelectionByTopology or SetTopologies does that.
        /// </summary>
        public bool SetReferenceSource(string sourceKey, GridSelectionSourceMode mode)
        {
            var normalizedKey = sourceKey?.Trim() ?? string.Empty;
            var normalizedMode = string.IsNullOrWhiteSpace(normalizedKey)
                ? GridSelectionSourceMode.None
                : mode;

            var changed = !string.Equals(_referenceSourceKey, normalizedKey, StringComparison.Ordinal) ||
                          _referenceSourceMode != normalizedMode;

            _referenceSourceKey = normalizedKey;
            _referenceSourceMode = normalizedMode;

            return changed;
        }

        /// <summary>
        /// Replaces the reference map with a deep copy, skipping blank keys and turning null sets
        /// into empty ones, so an AsIs layout with a null entry starts from no cells. A null
        /// argument empties the map, and each layout then falls back to every cell. Only when a
        /// reference source is active does it recompute and return whether the committed selection
        /// changed; otherwise it returns false and leaves the selection alone.
        /// </summary>
        public bool SetReferenceSelectionByTopology(
            Dictionary<string, HashSet<string>> referenceSelectionByTopology)
        {
            _referenceSelectionByTopology = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
            if (referenceSelectionByTopology == null)
            {
                return HasReferenceSource() && RecomputeCommittedSelectionFromFiltersAndReference();
            }

            foreach (var pair in referenceSelectionByTopology)
            {
                if (string.IsNullOrWhiteSpace(pair.Key)) continue;
                _referenceSelectionByTopology[pair.Key] = pair.Value != null
                    ? new HashSet<string>(pair.Value, StringComparer.Ordinal)
                    : new HashSet<string>(StringComparer.Ordinal);
            }

            return HasReferenceSource() && RecomputeCommittedSelectionFromFiltersAndReference();
        }
    }
}
