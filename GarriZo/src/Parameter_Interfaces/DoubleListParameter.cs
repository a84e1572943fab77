/*
 * Holds an ordered list of numbers stored in millimeters and shown to callers in active document
 * units. SetValue takes a comma- or semicolon-separated spec string, a double sequence, a JSON
 * array or boxed numbers. Each input path converts from document units, drops or rejects values
 * under the minimum, then replaces the whole list. SetValue compares the formatted spec before and
 * after and fires the change callback only when the text differs. SaveData writes both the raw
 * millimeters and the formatted spec, and LoadData prefers the millimeter list, falling back to
 * the spec.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;
using Rhino;
using Rhino.UI;

namespace GarriZo.Parameter_Interfaces
{
    public class DoubleListParameter : IUIParameter
    {
        /// <summary>
        /// Stored canonically in millimeters. GetValue/SetValue conversions happen at the boundary.
        /// </summary>
        private readonly List<double> _valuesMillimeters = new List<double>();

        private readonly double _minMillimeters;
        private readonly Action<bool> _onExternalValueChanged;

        public string Name { get; }
        public string Label { get; }
        public string Description { get; }
        public bool HasRange => false;
        public Type ValueType => typeof(List<double>);

        /// <summary>
        /// Backing parent ref.
        /// </summary>
        public object Parent { get; }

        public DoubleListParameter(
            string name,
            string label,
            string description,
            object parent,
            IEnumerable<double> defaultValuesMillimeters = null,
            double minMillimeters = 0,
            Action<bool> onExternalValueChanged = null)
        {
            Name = name;
            Label = label;
            Description = description;
            Parent = parent;
            // Negative minimums are raised to 0, so every stored value is at least 0.
            _minMillimeters = Math.Max(0, minMillimeters);
            _onExternalValueChanged = onExternalValueChanged;
            // Defaults are taken as millimeters with no conversion; values below the minimum, and
            // NaN (which fails every comparison), are dropped rather than clamped.
            if (defaultValuesMillimeters != null)
            {
                foreach (var value in defaultValuesMillimeters)
                {
                    if (value >= _minMillimeters)
                        _valuesMillimeters.Add(value);
                }
            }
        }

        /// <summary>
        /// Builds a new converted list on each read, so changing the returned list does not touch
        /// the stored values.
        /// </summary>
        public List<double> Values => _valuesMillimeters
            .Select(DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits)
            .ToList();

        public object GetValue() => Values;

        public void SetValue(object value)
        {
            // Snapshot of the formatted spec, so the callback below fires only for a change that
            // shows in the text.
            var oldCanonical = ToCanonicalSpec();

            switch (value)
            {
                case string spec:
                    // Canonical serialized format: comma-separated numeric values.
                    if (!TrySetFromSpec(spec, out _))
                        return;
                    break;
                // List<double> and double[] match here; they are not IEnumerable<object> because
                // covariance does not apply to value types.
                case IEnumerable<double> doubles:
                    ReplaceFromDocumentUnits(doubles);
                    break;
                // This case must stay before IEnumerable<object>: JArray is also an
                // IEnumerable<object> through covariance, and that later case matches only boxed
                // numbers, so it would drop every JValue item.
                case JArray ja:
                {
                    var list = new List<double>();
                    foreach (var jt in ja)
                    {
                        // Nested arrays, objects, nulls and tokens that do not parse are skipped;
                        // numeric strings such as "2.5" are accepted because the value goes
                        // through an invariant string first.
                        if (jt is JValue jv && jv.Value != null)
                        {
                            if (double.TryParse(Convert.ToString(jv.Value, CultureInfo.InvariantCulture),
                                NumberStyles.Float, CultureInfo.InvariantCulture, out double d))
                            {
                                list.Add(d);
                            }
                        }
                    }
                    ReplaceFromDocumentUnits(list);
                    break;
                }
                // Boxed numeric types are widened to double and any other element, including
                // strings, is ignored; an input of no listed type, such as null, changes nothing.
                case IEnumerable<object> objects:
                {
                    var list = new List<double>();
                    foreach (var o in objects)
                    {
                        switch (o)
                        {
                            case double d: list.Add(d); break;
                            case float f: list.Add(f); break;
                            case int i: list.Add(i); break;
                            case long l: list.Add(l); break;
                            case decimal dec: list.Add((double)dec); break;
                        }
                    }
                    ReplaceFromDocumentUnits(list);
                    break;
                }
            }

            // The comparison is on text rounded to three decimals, so setting 1.0004 over 1
            // formats as "1" both times and raises no event.
            if (!string.Equals(oldCanonical, ToCanonicalSpec(), StringComparison.Ordinal))
                _onExternalValueChanged?.Invoke(true);
        }

        /// <summary>
        /// Parses fully before clearing, so on failure the existing values stay and error holds the
        /// message. An empty or blank spec succeeds and clears the list. Called directly, it does
        /// not invoke the change callback.
        /// </summary>
        public bool TrySetFromSpec(string spec, out string error)
        {
            error = null;
            var parsed = ParseSpec(spec, out error);
            if (parsed == null)
                return false;

            _valuesMillimeters.Clear();
            _valuesMillimeters.AddRange(parsed);
            return true;
        }

        /// <summary>
        /// Formats in document units, joined by ", ", with at most three decimals each: 2.34567
        /// becomes "2.346" and 3 becomes "3". An empty list gives an empty string.
        /// </summary>
        public string ToCanonicalSpec()
        {
            if (_valuesMillimeters.Count == 0)
                return string.Empty;

            return string.Join(", ", _valuesMillimeters
                .Select(DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits)
                .Select(v => v.ToString("0.###", CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// ValuesMm is a copy, so later edits do not alter a saved dictionary; Spec is rounded and
        /// in document units, so ValuesMm is the exact form.
        /// </summary>
        public Dictionary<string, object> SaveData()
        {
            return new Dictionary<string, object>
            {
                // Canonical storage in millimeters.
                ["ValuesMm"] = _valuesMillimeters.ToList(),
                ["Spec"] = ToCanonicalSpec()
            };
        }

        public void LoadData(Dictionary<string, object> data)
        {
            if (data == null)
                return;

            // Each branch clears the list before filling it, so if an exception is thrown
            // mid-loop, the values added so far remain.
            try
            {
                // If ValuesMm exists but is neither sequence type, loading falls through to Spec.
                if (data.TryGetValue("ValuesMm", out object mmVal))
                {
                    bool loadedFromMm = false;
                    if (mmVal is IEnumerable<double> doubles)
                    {
                        _valuesMillimeters.Clear();
                        foreach (var d in doubles)
                        {
                            if (!double.IsNaN(d) && !double.IsInfinity(d) && d >= _minMillimeters)
                                _valuesMillimeters.Add(d);
                        }
                        loadedFromMm = true;
                    }
                    else if (mmVal is IEnumerable<object> objects)
                    {
                        _valuesMillimeters.Clear();
                        foreach (var o in objects)
                        {
                            if (o == null)
                                continue;

                            // JSON-deserialized arrays yield JValue items. Other objects, such as
                            // boxed ints, go through their invariant string, and entries that do
                            // not parse are skipped.
                            if (o is JValue jv && jv.Value != null)
                            {
                                if (double.TryParse(Convert.ToString(jv.Value, CultureInfo.InvariantCulture),
                                        NumberStyles.Float, CultureInfo.InvariantCulture, out double d) &&
                                    d >= _minMillimeters)
                                {
                                    _valuesMillimeters.Add(d);
                                }
                            }
                            else if (double.TryParse(Convert.ToString(o, CultureInfo.InvariantCulture), 
                                         NumberStyles.Float, CultureInfo.InvariantCulture, out double d2))
                            {
                                if (d2 >= _minMillimeters)
                                    _valuesMillimeters.Add(d2);
                            }
                        }
                        loadedFromMm = true;
                    }

                    // Returning here keeps Spec from overriding the exact millimeter values.
                    if (loadedFromMm)
                    {
                        return;
                    }
                }

                // Legacy/spec-only compatibility: Spec.
                if (data.TryGetValue("Spec", out object specRaw))
                {
                    // Spec is read as document units and converted through ParseSpec; a bad spec
                    // leaves the current values unchanged.
                    if (specRaw is string spec)
                        TrySetFromSpec(spec, out _);
                }
            }
            catch (Exception ex)
            {
                ReleaseConsole.WriteLine("⚠️ Error loading DoubleListParameter: " + ex.Message);
            }
        }

        /// <summary>
        /// Serves the non-string SetValue paths. It clears first, converts each value from document
        /// units and silently drops values under the minimum; a null sequence leaves the list
        /// empty.
        /// </summary>
        private void ReplaceFromDocumentUnits(IEnumerable<double> valuesDocumentUnits)
        {
            _valuesMillimeters.Clear();
            foreach (var valueDocumentUnits in valuesDocumentUnits ?? Enumerable.Empty<double>())
            {
                var valueMm = DocumentUnitUtils.ConvertActiveDocumentUnitsToMillimeters(valueDocumentUnits);
                if (valueMm >= _minMillimeters)
                    _valuesMillimeters.Add(valueMm);
            }
        }

        /// <summary>
        /// Splits on commas and semicolons and ignores empty pieces, so "1.5; 2,,3" gives 1.5, 2
        /// and 3. Any unparsable or below-minimum token fails the whole spec with null and an error
        /// instead of being skipped.
        /// </summary>
        private List<double> ParseSpec(string spec, out string error)
        {
            error = null;
            if (string.IsNullOrWhiteSpace(spec))
                return new List<double>();

            var result = new List<double>();
            foreach (var part in spec.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var token = part.Trim();
                if (token.Length == 0)
                    continue;

                if (!double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
                {
                    error = $"Invalid number '{token}'. Use comma-separated numeric values.";
                    return null;
                }

                var valueMm = DocumentUnitUtils.ConvertActiveDocumentUnitsToMillimeters(value);
                if (valueMm < _minMillimeters)
                {
                    // The limit is reported back in document units, matching what the user typed.
                    error = $"Values must be >= {DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits(_minMillimeters):0.###}.";
                    return null;
                }

                result.Add(valueMm);
            }

            return result;
        }
    }
}
