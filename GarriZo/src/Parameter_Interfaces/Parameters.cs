/*
 * Keeps a user-chosen set of integer indices inside a bounded range [Min, Max] and converts
 * several input forms into that set. IndexSetParameter stores the selection as sorted, merged,
 * inclusive intervals. Strings, integer lists and tuple intervals pass through ParseSpec,
 * MergeSortedSingles or Normalize, and then through ReplaceIntervals, which replaces the list and
 * reports whether anything changed. Specs that mention "last" or "podiumtop" are also kept as
 * canonical text, so SetMin, SetMax and SetSymbolResolver can re-parse them against new bounds.
 * Endpoint arithmetic such as "last/2-1" goes to IndexExpressionEvaluator, a small
 * recursive-descent parser whose result is clamped into the bounds.
 */
using System;
using System.Collections.Generic;
using System.Linq;

#region USER_INTERFACE_PARAMETERS
namespace GarriZo.Parameter_Interfaces
{
    /// <summary>
    /// The value exposed to callers is a List&lt;int&gt; of selected indices. Internally the
    /// selection is held as ascending, disjoint, non-adjacent inclusive intervals, so equality
    /// checks, expansion and canonical text can work on the lists element by element.
    /// </summary>
    public class IndexSetParameter : IUIParameter
    {
        // Internal intervals are the source of truth (2D list normalized & sorted)
        private readonly List<(int Start, int End)> _intervals = new List<(int, int)>();
        /// <summary>
        /// Maps a symbol name to an index and is only ever asked for "podiumtop". With no resolver,
        /// or a null result, tokens using that symbol stay unresolved.
        /// </summary>
        private Func<string, int?> _symbolResolver;
        private Action<bool> _onExternalValueChanged;
        /// <summary>
        /// Canonical text of the last string spec that contained a dynamic token, empty when the
        /// selection is purely numeric. When it is non-empty it takes precedence over the intervals
        /// in ToCanonicalString, and it is the text re-parsed when the bounds change.
        /// </summary>
        private string _symbolicSpec = string.Empty;

        // Bounds (current constraints from the driving slider/step)
        public int Min { get; private set; }
        /// <summary>
        /// Inclusive bounds that stored intervals are clamped into. Min greater than Max is not
        /// rejected; in that case Clamp returns Min for every input.
        /// </summary>
        public int Max { get; private set; }

        public IndexSetParameter(
            string name,
            string label,
            string description,
            object parent,
            string defaultSpec = "",
            int min = 0,
            int max = 100)
        {
            Name = name;
            Label = label;
            Description = description;
            Parent = parent;

            Min = min;
            Max = max;

            // The bounds are assigned first, so the default spec is clamped against them. It is
            // applied without firing the change callback.
            if (!string.IsNullOrWhiteSpace(defaultSpec))
                SetFromString(defaultSpec, fireChange: false);
        }

        public string Name { get; }
        public string Label { get; }
        public string Description { get; }
        public bool HasRange => true;
        public Type ValueType => typeof(List<int>);
        public object Parent { get; }

        // Return a flat list of indices for the model
        public object GetValue() => Expand().ToList();

        /// <summary>
        /// Dispatches on the runtime type. A string is parsed as a spec, any IEnumerable&lt;int&gt;
        /// such as a list or an array is taken as single indices, and Tuple&lt;int,int&gt; values
        /// are taken as inclusive intervals. Anything else, including null, is only logged and
        /// leaves the selection unchanged.
        /// </summary>
        public void SetValue(object value)
        {
            bool changed = false;

            if (value is string s)
            {
                changed = SetFromString(s);
            }
            else if (value is IEnumerable<int> ints)
            {
                changed = SetFromInts(ints);
            }
            else if (value is Tuple<int, int> t1)
            {
                // A single tuple becomes a one-interval list. Normalize swaps reversed endpoints,
                // so (7, 3) selects 3..7.
                changed = SetFromIntervals(new[] { (t1.Item1, t1.Item2) });
            }
            else if (value is IEnumerable<Tuple<int, int>> t2s)
            {
                changed = SetFromIntervals(t2s.Select(x => (x.Item1, x.Item2)));
            }
            else
            {
                ReleaseConsole.WriteLine($"⚠️ Unsupported value for IndexSetParameter: {value?.GetType().Name}");
            }

            if (changed)
                _onExternalValueChanged?.Invoke(true);
        }

        // ——— Updates from Slider ———
        public void SetMin(int min)
        {
            // An unchanged bound returns early, so no re-parse or change notification happens.
            if (Min == min)
                return;

            Min = min;
            // Re-parsing may clip or drop indices outside the new bounds, and symbolic specs
            // follow the new Max.
            RecomputeIntervalsForCurrentBounds();
        }

        public void SetMax(int max)
        {
            if (Max == max)
                return;

            Max = max;
            RecomputeIntervalsForCurrentBounds();
        }

        public void SetSymbolResolver(Func<string, int?> resolver)
        {
            _symbolResolver = resolver;
            // Re-parses immediately, so podiumtop tokens that were skipped while no resolver
            // existed now produce intervals.
            RecomputeIntervalsForCurrentBounds();
        }

        // ——— UI Persistence ———
        public Dictionary<string, object> SaveData()
        {
            // The Spec entry holds the symbolic text when one exists and the compact numeric form
            // otherwise, so a dynamic selection is stored unevaluated.
            var data = new Dictionary<string, object>
            {
                // Save a canonical string + bounds
                { "Spec", ToCanonicalString() },
                { "Min", Min },
                { "Max", Max }
            };

            return data;
        }

        public void LoadData(Dictionary<string, object> data)
        {
            // Bounds are restored before the spec so the spec is clamped against the saved range.
            // They are assigned directly, so no re-parse or notification happens at this point.
            try
            {
                // Restore bounds first
                if (data.TryGetValue("Min", out var oMin) && oMin is long lMin) Min = (int)lMin; // Newtonsoft stores as long
                // A bound boxed as anything other than long is ignored and the current bound is
                // kept.
                if (data.TryGetValue("Max", out var oMax) && oMax is long lMax) Max = (int)lMax;

                // Prefer "Spec" if available
                if (data.TryGetValue("Spec", out var oSpec) && oSpec is string spec)
                {
                    // Loading never fires the change callback, and a present Spec means any
                    // Intervals entry is not read.
                    SetFromString(spec, fireChange: false);
                    return;
                }

                // Legacy branch: "Intervals" as a list of objects with Start/End
                if (data.TryGetValue("Intervals", out var oIvals) && oIvals is IEnumerable<object> list1)
                {
                    // Items that are not JObjects are skipped. A failed Start or End conversion
                    // throws into the catch below before anything has been applied.
                    var ivs = new List<(int, int)>();
                    foreach (var item in list1)
                    {
                        if (item is Newtonsoft.Json.Linq.JObject jo)
                        {
                            int s = (int)jo["Start"];
                            int e = (int)jo["End"];
                            ivs.Add((s, e));
                        }
                    }
                    SetFromIntervals(ivs, fireChange: false);
                }
            }
            catch (Exception ex)
            {
                ReleaseConsole.WriteLine("⚠️ Error loading IndexSetParameter: " + ex.Message);
            }
        }

        public IEnumerable<int> GetIndices() => Expand();
        /// <summary>
        /// Both Count and GetIndices enumerate every single index, so their cost grows with the
        /// size of the selection, not with the number of intervals.
        /// </summary>
        public int Count => Expand().Count();
        /// <summary>
        /// Scans the intervals and is true for any i inside an inclusive interval.
        /// </summary>
        public bool Contains(int i) => _intervals.Any(iv => i >= iv.Start && i <= iv.End);

        /// <summary>
        /// Numeric example: intervals (1,3) and (7,7) give "1:3,7", and no intervals give an empty
        /// string. A stored symbolic spec is returned as is, even when it currently resolves to
        /// nothing.
        /// </summary>
        public string ToCanonicalString()
        {
            if (!string.IsNullOrWhiteSpace(_symbolicSpec))
                return _symbolicSpec;

            if (_intervals.Count == 0) return "";
            // Use "," separated singles/ranges; ranges are "a:b" (no spaces) for compact storage
            return string.Join(",", _intervals.Select(iv =>
                iv.Start == iv.End ? $"{iv.Start}" : $"{iv.Start}:{iv.End}"));
        }

        // Normalize: clamp, sort, merge overlaps/adjoins
        private List<(int, int)> Normalize(IEnumerable<(int, int)> ivals)
        {
            // Each pair is clamped and reordered first, so (12, -4) with bounds 0..10 becomes (0,
            // 10).
            var clean = new List<(int, int)>();
            foreach (var (aRaw, bRaw) in ivals)
            {
                int a = Clamp(aRaw), b = Clamp(bRaw);
                if (a > b) { var tmp = b; b = a; a = tmp; }
                if (a > Max || b < Min) continue; // entirely outside
                a = Math.Max(a, Min); b = Math.Min(b, Max);
                clean.Add((a, b));
            }
            if (clean.Count == 0) return clean;

            // Sorting by start and then by end allows a single merge pass: an interval whose start
            // is at most curE + 1 overlaps or touches the current run. For example, (1,3), (4,6),
            // (9,9) give (1,6), (9,9).
            clean.Sort((x, y) => x.Item1 != y.Item1 ? x.Item1.CompareTo(y.Item1) : x.Item2.CompareTo(y.Item2));
            var merged = new List<(int, int)>();
            var (curS, curE) = clean[0];

            for (int i = 1; i < clean.Count; i++)
            {
                var (s, e) = clean[i];
                if (s <= curE + 1)             // overlap or adjacency
                    curE = Math.Max(curE, e);
                else
                {
                    merged.Add((curS, curE));
                    curS = s; curE = e;
                }
            }
            // Flushes the run still open after the loop.
            merged.Add((curS, curE));
            return merged;
        }

        /// <summary>
        /// Compares the two lists in order, element by element. This only works because both lists
        /// are normalized, so the same set always yields the same list.
        /// </summary>
        private static bool EqualIntervals(List<(int, int)> a, List<(int, int)> b)
        {
            if (a.Count != b.Count) return false;
            for (int i = 0; i < a.Count; i++)
                if (a[i].Item1 != b[i].Item1 || a[i].Item2 != b[i].Item2) return false;
            return true;
        }

        // Compact sorted singles to runs
        private List<(int, int)> MergeSortedSingles(SortedSet<int> singles)
        {
            // Walks the ascending set and extends a run while each value equals prev + 1. For
            // example, {1, 2, 3, 7, 8} gives (1,3), (7,8).
            var list = new List<(int, int)>();
            if (singles.Count == 0) return list;

            int? start = null, prev = null;

            foreach (var x in singles)
            {
                if (start == null)
                {
                    start = x; prev = x;
                }
                else if (x == prev + 1)
                {
                    prev = x;
                }
                else
                {
                    list.Add((start.Value, prev.Value));
                    start = x; prev = x;
                }
            }
            // Flushes the final run. start is non-null here because the empty set has already
            // returned.
            list.Add((start.Value, prev.Value));
            return list;
        }

        // Expand intervals to individual ints (assumes normalized)
        private IEnumerable<int> Expand()
        {
            // Yields lazily from ascending disjoint intervals, so the output is ascending with no
            // duplicates.
            foreach (var iv in _intervals)
                for (int i = iv.Start; i <= iv.End; i++)
                    yield return i;
        }

        /// <summary>
        /// "(dynamic)" means a symbolic spec is stored but currently resolves to no indices, for
        /// example podiumtop with no resolver. Otherwise the expanded indices are counted.
        /// </summary>
        public string DescribeSelection()
        {
            if (_intervals.Count == 0)
                return string.IsNullOrWhiteSpace(_symbolicSpec) ? "(none)" : "(dynamic)";

            int count = 0;
            foreach (var _ in Expand()) count++;

            return $"{count} selected";
        }

        // ---------- helpers ----------
        private int Clamp(int v) => Math.Max(Min, Math.Min(Max, v));
        /// <summary>
        /// SetFromInts uses this to reject, rather than clamp, out-of-range single indices.
        /// </summary>
        private bool InBounds(int v) => v >= Min && v <= Max;

        // Parse strings like "1, 1:3, 7:1, all, 1:last - 2"
        private bool SetFromString(string spec, bool fireChange = true)
        {
            var intervals = ParseSpec(spec);
            // The text is kept only when some part mentions last or podiumtop. Plain numbers and
            // "all" store only intervals, so a later bound change can clip them but never widen
            // them.
            string symbolicSpec = SpecContainsLastToken(spec) ? CanonicalizeSymbolicSpec(spec) : string.Empty;
            return ReplaceIntervals(intervals, fireChange, symbolicSpec);
        }

        private bool SetFromInts(IEnumerable<int> ints, bool fireChange = true)
        {
            var singles = new SortedSet<int>();
            foreach (var i in ints)
            {
                // Out-of-range indices are logged and dropped, whereas string specs clamp them.
                if (!InBounds(i)) { ReleaseConsole.WriteLine($"⚠️ Index {i} out of bounds [{Min},{Max}]"); continue; }
                singles.Add(i);
            }
            var runs = MergeSortedSingles(singles);
            return ReplaceIntervals(runs, fireChange, string.Empty);
        }

        private bool SetFromIntervals(IEnumerable<(int Start, int End)> intervals, bool fireChange = true)
        {
            var norm = Normalize(intervals);
            return ReplaceIntervals(norm, fireChange, string.Empty);
        }

        private bool ReplaceIntervals(List<(int Start, int End)> newIntervals, bool fireChange, string symbolicSpec)
        {
            string normalizedSymbolicSpec = symbolicSpec ?? string.Empty;
            // Returns false and fires nothing when both the intervals and the symbolic text,
            // compared ignoring case, are unchanged.
            if (EqualIntervals(_intervals, newIntervals)
                && string.Equals(_symbolicSpec ?? string.Empty, normalizedSymbolicSpec, StringComparison.OrdinalIgnoreCase))
                return false;

            // _intervals is readonly, so its contents are replaced in place.
            _intervals.Clear();
            _intervals.AddRange(newIntervals);
            _symbolicSpec = normalizedSymbolicSpec;

            if (fireChange) _onExternalValueChanged?.Invoke(true);
            return true;
        }

        // When slider Min/Max change, re-parse current canonical spec so
        // SimpleRange/symbolic tokens (e.g. last, last/2, 1:last/2-1) roll with the new range.
        private void RecomputeIntervalsForCurrentBounds()
        {
            // Without a symbolic spec the current numeric intervals are re-parsed, so clipping
            // lasts. With (5,9) and Max lowered to 6 the selection becomes (5,6), and raising Max
            // back to 9 keeps (5,6).
            string spec = !string.IsNullOrWhiteSpace(_symbolicSpec)
                ? _symbolicSpec
                : ToCanonicalString();

            var updated = ParseSpec(spec);
            // _symbolicSpec is left as it is; only the intervals and the notification are
            // affected.
            if (EqualIntervals(_intervals, updated)) return;

            _intervals.Clear();
            _intervals.AddRange(updated);
            _onExternalValueChanged?.Invoke(true);
        }

        // Parse a spec into normalized intervals within current bounds
        private List<(int, int)> ParseSpec(string spec)
        {
            var acc = new List<(int, int)>();
            if (string.IsNullOrWhiteSpace(spec)) return acc;

            // Parts are separated by commas or semicolons, and empty parts are ignored.
            string[] parts = spec.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var raw in parts)
            {
                var p = raw.Trim();
                if (string.Equals(p, "all", StringComparison.OrdinalIgnoreCase))
                {
                    // "all" becomes the bounds as they are at parse time.
                    acc.Add((Min, Max));
                    continue;
                }

                if (TryParseSimpleRangeToken(p, out string left, out string right))
                {
                    bool leftNumeric = TryParseIndexToken(left, out int a);
                    bool rightNumeric = TryParseIndexToken(right, out int b);

                    // A range endpoint that mentions last or podiumtop but cannot be evaluated,
                    // typically podiumtop with no resolver, silently drops the whole range. It is
                    // tried again when the resolver or the bounds change.
                    if ((!leftNumeric && ContainsDynamicToken(left)) || (!rightNumeric && ContainsDynamicToken(right)))
                        continue;

                    if (leftNumeric && rightNumeric)
                    {
                        // Reversed endpoints are swapped before clamping, so "7:1" selects 1..7.
                        // With bounds 0..10, "1:last/2-1" evaluates its right side to 10/2-1 = 4
                        // and gives (1,4).
                        if (a > b)
                        {
                            var tmp = a;
                            a = b;
                            b = tmp;
                        }

                        a = Clamp(a);
                        b = Clamp(b);
                        if (a <= b)
                            acc.Add((a, b));
                    }
                    else
                    {
                        ReleaseConsole.WriteLine($"⚠️ Could not parse range token '{p}'");
                    }
                    continue;
                }

                // Single tokens go through the same resolution chain. Unparseable tokens are
                // logged unless they are dynamic, in which case they wait for a later re-parse.
                if (TryParseIndexToken(p, out int v))
                {
                    v = Clamp(v);
                    acc.Add((v, v));
                }
                else if (!ContainsDynamicToken(p))
                {
                    ReleaseConsole.WriteLine($"⚠️ Could not parse index token '{p}'");
                }
            }

            // Overlapping parts are merged here; for example, "1:3, 2:5, 7" gives (1,5), (7,7).
            return Normalize(acc);
        }

        /// <summary>
        /// Matches "last" or "podiumtop" as a substring of any part, so "1:last-2" or "(podiumtop)"
        /// counts as dynamic.
        /// </summary>
        private bool SpecContainsLastToken(string spec)
        {
            if (string.IsNullOrWhiteSpace(spec))
                return false;

            string[] parts = spec.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var raw in parts)
            {
                string part = raw.Trim();
                if (part.Length == 0)
                    continue;
                if (ContainsDynamicToken(part))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Rebuilds the spec part by part, joined with ", ". "all" and symbol names are lowercased,
        /// ranges are rewritten as "left:right", integer endpoints are clamped, and other text is
        /// kept trimmed. With bounds 0..10, "ALL; 20 : LAST" becomes "all, 10:last".
        /// </summary>
        private string CanonicalizeSymbolicSpec(string spec)
        {
            if (string.IsNullOrWhiteSpace(spec))
                return string.Empty;

            var parts = new List<string>();
            string[] rawParts = spec.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var raw in rawParts)
            {
                string token = raw.Trim();
                if (token.Length == 0)
                    continue;

                if (string.Equals(token, "all", StringComparison.OrdinalIgnoreCase))
                {
                    parts.Add("all");
                    continue;
                }

                if (TryParseSimpleRangeToken(token, out string left, out string right))
                {
                    string canonLeft = CanonicalizeEndpoint(left.Trim());
                    string canonRight = CanonicalizeEndpoint(right.Trim());

                    parts.Add($"{canonLeft}:{canonRight}");
                    continue;
                }

                parts.Add(CanonicalizeEndpoint(token));
            }

            return string.Join(", ", parts);
        }

        private string CanonicalizeEndpoint(string token)
        {
            if (IsSymbolToken(token))
                return token.Trim().ToLowerInvariant();

            // Expressions keep their text, so they are evaluated afresh against future bounds.
            if (LooksLikeExpression(token))
                return token.Trim();

            // Plain integers are clamped at this point and stored that way, so they stay clamped
            // if the bounds later widen.
            if (int.TryParse(token, out int value))
                return Clamp(value).ToString();

            return token;
        }

        // Symbolic token resolution against current slider bounds.
        private bool TryParseIndexToken(string token, out int value)
        {
            // Resolution order is a bare symbol first, then the expression evaluator, which also
            // accepts plain and negative numbers and clamps them, then int.TryParse as a fallback.
            value = 0;
            if (string.IsNullOrWhiteSpace(token))
                return false;

            string t = token.Trim();

            if (TryResolveSymbolToken(t, out value))
                return true;

            if (IndexExpressionEvaluator.TryEvaluate(t, Min, Max, _symbolResolver, out value, out _))
                return true;

            return int.TryParse(t, out value);
        }

        private bool TryResolveSymbolToken(string token, out int value)
        {
            value = 0;
            if (string.IsNullOrWhiteSpace(token))
                return false;

            if (string.Equals(token, "last", StringComparison.OrdinalIgnoreCase))
            {
                value = Max;
                return true;
            }

            // podiumtop needs a resolver that returns a value, and the result is clamped.
            // Otherwise this returns false, and the evaluator that runs next also fails for it.
            if (string.Equals(token, "podiumtop", StringComparison.OrdinalIgnoreCase))
            {
                if (_symbolResolver != null)
                {
                    var resolved = _symbolResolver("podiumtop");
                    if (resolved.HasValue)
                    {
                        value = Clamp(resolved.Value);
                        return true;
                    }
                }
                return false;
            }

            return false;
        }

        private static bool IsSymbolToken(string token)
        {
            if (string.IsNullOrWhiteSpace(token))
                return false;

            return string.Equals(token.Trim(), "last", StringComparison.OrdinalIgnoreCase)
                || string.Equals(token.Trim(), "podiumtop", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Uses a substring match, so any token containing either word counts, even inside a larger
        /// expression.
        /// </summary>
        private static bool ContainsDynamicToken(string token)
        {
            if (string.IsNullOrWhiteSpace(token))
                return false;

            string t = token.Trim();
            if (IsSymbolToken(t))
                return true;

            return t.IndexOf("last", StringComparison.OrdinalIgnoreCase) >= 0
                || t.IndexOf("podiumtop", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Looks for +, *, /, parentheses or a space. A minus sign alone does not count; such
        /// endpoints are still kept as written by the fallback in CanonicalizeEndpoint.
        /// </summary>
        private static bool LooksLikeExpression(string token)
        {
            if (string.IsNullOrWhiteSpace(token))
                return false;

            return token.IndexOf('+') >= 0
                || token.IndexOf('*') >= 0
                || token.IndexOf('/') >= 0
                || token.IndexOf('(') >= 0
                || token.IndexOf(')') >= 0
                || token.IndexOf(' ') >= 0;
        }

        /// <summary>
        /// Splits at one colon outside parentheses, so "1:(last/2)" gives "1" and "(last/2)".
        /// Tokens such as "1:2:3", "(1:2)", ":5" or ones with unbalanced parentheses return false,
        /// and the caller then treats the whole token as a single index.
        /// </summary>
        private static bool TryParseSimpleRangeToken(string token, out string left, out string right)
        {
            left = string.Empty;
            right = string.Empty;
            if (string.IsNullOrWhiteSpace(token))
                return false;

            // Find a single ':' that is not inside parentheses.
            int colonIndex = -1;
            int depth = 0;
            for (int i = 0; i < token.Length; i++)
            {
                char ch = token[i];
                if (ch == '(')
                {
                    depth++;
                }
                else if (ch == ')')
                {
                    depth--;
                    if (depth < 0)
                        return false;
                }
                else if (ch == ':' && depth == 0)
                {
                    if (colonIndex >= 0)
                        return false; // more than one range operator not supported
                    colonIndex = i;
                }
            }

            if (depth != 0)
                return false; // unbalanced parentheses

            if (colonIndex <= 0 || colonIndex >= token.Length - 1)
                return false; // need non-empty left and right

            left = token.Substring(0, colonIndex).Trim();
            right = token.Substring(colonIndex + 1).Trim();
            if (left.Length == 0 || right.Length == 0)
                return false;

            return true;
        }
    }


    // ------------------------------------------------------------------
    // IndexExpressionEvaluator
    // Supports:
    // - arithmetic: + - * /
    // - grouping: ( )
    // - identifiers: last, podiumtop
    // ------------------------------------------------------------------
    // Shared expression evaluator (numeric indices + symbolic tokens)
    internal static class IndexExpressionEvaluator
    {
        /// <summary>
        /// Parses the whole expression with "last" bound to max and clamps only the final result to
        /// [min, max], so intermediate values may leave the range. With max 10, "last+5-8" gives 7,
        /// not 2.
        /// </summary>
        public static bool TryEvaluate(string expression, int min, int max, Func<string, int?> symbolResolver, out int value, out string error)
        {
            value = 0;
            error = null;
            if (string.IsNullOrWhiteSpace(expression))
            {
                error = "Expression is empty.";
                return false;
            }

            var parser = new Parser(expression, max, symbolResolver);
            if (!parser.TryParse(out int raw, out error))
                return false;

            value = Math.Max(min, Math.Min(max, raw));
            return true;
        }

        /// <summary>
        /// Recursive descent over _s with the cursor _i. Unary signs bind tightest, then * and /,
        /// then + and -, and all binary operators are left-associative. With last 10, "last - 2 *
        /// 3" gives 4, and "(last+1)/2" gives 5 because of integer division.
        /// </summary>
        private sealed class Parser
        {
            private readonly string _s;
            private readonly int _lastValue;
            private readonly Func<string, int?> _symbolResolver;
            private int _i;

            public Parser(string source, int lastValue, Func<string, int?> symbolResolver)
            {
                _s = source ?? string.Empty;
                _lastValue = lastValue;
                _symbolResolver = symbolResolver;
                _i = 0;
            }

            public bool TryParse(out int value, out string error)
            {
                value = 0;
                error = null;

                if (!TryParseExpression(out value, out error))
                    return false;

                SkipWhitespace();
                // Text left over after a complete expression is an error, so "3 4" or "2)" fail
                // instead of yielding 3 or 2.
                if (_i < _s.Length)
                {
                    error = $"Unexpected token at position {_i + 1}.";
                    return false;
                }

                return true;
            }

            // expression := term ((+|-) term)*
            private bool TryParseExpression(out int value, out string error)
            {
                if (!TryParseTerm(out value, out error))
                    return false;

                while (true)
                {
                    SkipWhitespace();
                    if (!TryConsume('+') && !TryConsume('-'))
                        break;

                    // TryConsume has just moved past the operator, so the previous character is
                    // the operator.
                    char op = _s[_i - 1];
                    if (!TryParseTerm(out int rhs, out error))
                        return false;

                    value = op == '+' ? value + rhs : value - rhs;
                }

                return true;
            }

            // term := factor ((*|/) factor)*
            private bool TryParseTerm(out int value, out string error)
            {
                if (!TryParseUnary(out value, out error))
                    return false;

                while (true)
                {
                    SkipWhitespace();
                    if (!TryConsume('*') && !TryConsume('/'))
                        break;

                    char op = _s[_i - 1];
                    if (!TryParseUnary(out int rhs, out error))
                        return false;

                    if (op == '*')
                    {
                        value *= rhs;
                    }
                    else
                    {
                        if (rhs == 0)
                        {
                            error = "Division by zero.";
                            return false;
                        }
                        // Integer division truncates toward zero; for example, -7/2 is -3.
                        value /= rhs;
                    }
                }

                return true;
            }

            private bool TryParseUnary(out int value, out string error)
            {
                SkipWhitespace();
                // Unary signs recurse, so "--3" is 3 and "-(last)" negates the whole group.
                if (TryConsume('+'))
                    return TryParseUnary(out value, out error);

                if (TryConsume('-'))
                {
                    if (!TryParseUnary(out value, out error))
                        return false;

                    value = -value;
                    return true;
                }

                return TryParsePrimary(out value, out error);
            }

            private bool TryParsePrimary(out int value, out string error)
            {
                value = 0;
                error = null;

                SkipWhitespace();

                if (TryConsume('('))
                {
                    if (!TryParseExpression(out value, out error))
                        return false;

                    SkipWhitespace();
                    if (!TryConsume(')'))
                    {
                        error = "Missing closing parenthesis.";
                        return false;
                    }
                    return true;
                }

                if (TryReadNumber(out value))
                    return true;

                if (TryReadIdentifier(out string ident))
                {
                    if (string.Equals(ident, "last", StringComparison.OrdinalIgnoreCase))
                    {
                        // Gives the max passed to TryEvaluate; the final clamp still applies
                        // afterwards.
                        value = _lastValue;
                        return true;
                    }

                    if (string.Equals(ident, "podiumtop", StringComparison.OrdinalIgnoreCase))
                    {
                        // With no resolver, or a null result, the whole evaluation fails with this
                        // error.
                        int? resolved = _symbolResolver?.Invoke("podiumtop");
                        if (!resolved.HasValue)
                        {
                            error = "Token 'podiumtop' could not be resolved in current context.";
                            return false;
                        }
                        value = resolved.Value;
                        return true;
                    }

                    // Any other identifier fails the parse.
                    error = $"Unknown identifier '{ident}'.";
                    return false;
                }

                error = $"Unexpected token at position {_i + 1}.";
                return false;
            }

            private void SkipWhitespace()
            {
                while (_i < _s.Length && char.IsWhiteSpace(_s[_i]))
                    _i++;
            }

            /// <summary>
            /// Skips whitespace itself, so callers can test for an operator directly.
            /// </summary>
            private bool TryConsume(char c)
            {
                SkipWhitespace();
                if (_i >= _s.Length)
                    return false;
                if (_s[_i] != c)
                    return false;
                _i++;
                return true;
            }

            private bool TryReadNumber(out int value)
            {
                value = 0;
                SkipWhitespace();

                int start = _i;
                // Reads only unsigned runs of digits; signs are handled by TryParseUnary.
                while (_i < _s.Length && char.IsDigit(_s[_i]))
                    _i++;

                if (_i == start)
                    return false;

                string token = _s.Substring(start, _i - start);
                return int.TryParse(token, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out value);
            }

            private bool TryReadIdentifier(out string ident)
            {
                ident = string.Empty;
                SkipWhitespace();

                // An identifier starts with a letter or underscore and continues with letters,
                // digits or underscores. Only last and podiumtop are accepted afterwards.
                if (_i >= _s.Length || (!char.IsLetter(_s[_i]) && _s[_i] != '_'))
                    return false;

                int start = _i;
                _i++;
                while (_i < _s.Length && (char.IsLetterOrDigit(_s[_i]) || _s[_i] == '_'))
                    _i++;

                ident = _s.Substring(start, _i - start);
                return true;
            }
        }
    }
}
#endregion
