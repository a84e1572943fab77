/*
 * Holds one integer setting that is either a plain number or a symbolic token such as "last",
 * "podiumtop" or an arithmetic expression, and resolves tokens afresh each time Value is read.
 * SetValue and LoadData decide which of the two forms is stored. ResolveCurrentValue turns a token
 * into a number using the current Min, Max and an optional resolver callback, falling back to the
 * last stored number. A token's result depends on Min, Max and the resolver, so SetMin, SetMax and
 * SetSymbolResolver re-read Value and fire the change callback when a symbolic result moves.
 * SaveData and ToCanonicalString emit the token rather than its resolved number, so the symbolic
 * form survives a save and load.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json.Linq;
using System.Linq;

namespace GarriZo.Parameter_Interfaces
{
    public class IntegerParameter : IUIParameter
    {
        /// <summary>
        /// Last numeric value, also returned when a symbolic token cannot be resolved; numbers are
        /// stored as given and are not clamped to Min or Max.
        /// </summary>
        private int _value;
        /// <summary>
        /// Empty or whitespace means the numeric _value is in effect; anything else takes
        /// precedence over _value whenever Value is read.
        /// </summary>
        private string _symbolicToken = string.Empty;   // "" = none
        /// <summary>
        /// Optional lookup from a token name to a number; a null result means the name is unknown
        /// to it.
        /// </summary>
        private Func<string, int?> _symbolResolver;
        public string Name { get; }
        public string Label { get; }
        public string Description { get; }
        public bool HasRange => true;
        public Type ValueType => typeof(int);
        public int Min { get; private set; }
        public int Max { get; private set; }
        /// <summary>
        /// When false, only numeric strings are accepted, and tokens or expressions are rejected
        /// with a warning.
        /// </summary>
        public bool SupportsSymbolicTokens { get; } = false;
        public object Parent { get; }
        private Action<bool> _onExternalValueChanged;

        public bool HasSymbolicValue => !string.IsNullOrWhiteSpace(_symbolicToken);
        public string SymbolicValue => _symbolicToken ?? string.Empty;

        public IntegerParameter(
            string name,
            string label,
            string description,
            object parent,
            int defaultValue = 1,
            int min = 0,
            int max = 100,
            bool supportsSymbolicTokens = false)
        {
            Name = name;
            Label = label;
            Description = description;
            _value = defaultValue;
            Min = min;
            Max = max;
            Parent = parent;
            SupportsSymbolicTokens = supportsSymbolicTokens;
        }

        public object GetValue() => Value;

        /// <summary>
        /// Converts the input to the stored form; any type other than int, double, decimal or
        /// string leaves the state untouched.
        /// </summary>
        public void SetValue(object value)
        {
            // Captured before the change so the callback below fires only when the resolved number
            // or the token actually differs.
            var prevValue = Value;
            var prevToken = _symbolicToken ?? string.Empty;

            switch (value)
            {
                case int i:
                    _value = i; _symbolicToken = string.Empty;
                    break;

                case double d:
                    // Math.Round uses banker's rounding by default, so 2.5 becomes 2 and 3.5
                    // becomes 4.
                    _value = (int)Math.Round(d); _symbolicToken = string.Empty;
                    break;

                case decimal m:
                    _value = (int)Math.Round((double)m); _symbolicToken = string.Empty;
                    break;

                case string s:
                    {
                        string t = s?.Trim() ?? string.Empty;
                        // NumberStyles.Integer allows surrounding whitespace and a leading sign,
                        // so "-3" is stored as a number and never reaches the expression check.
                        if (int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed))
                        {
                            _value = parsed; _symbolicToken = string.Empty;
                        }
                        else if (SupportsSymbolicTokens && IsSupportedSymbolToken(t))
                        {
                            // Known tokens are lower-cased, e.g. "LAST" is stored as "last";
                            // _value is kept unchanged as the fallback.
                            _symbolicToken = t.ToLowerInvariant();
                        }
                        // accept expressions like "last - 1", "2*last"
                        else if (SupportsSymbolicTokens && LooksLikeExpression(t))
                        {
                            _symbolicToken = t; // store as-is
                                                // no immediate clamp; resolution happens in Value getter
                        }
                        else
                        {
                            ReleaseConsole.WriteLine($"⚠️ Unsupported value for IntegerParameter: '{t}'");
                        }
                        break;
                    }
            }

            // Token comparison ignores case, so switching between "last" and "LAST" with the same
            // result does not notify.
            if (Value != prevValue || !string.Equals(prevToken, _symbolicToken ?? string.Empty, StringComparison.OrdinalIgnoreCase))
                _onExternalValueChanged?.Invoke(true);
        }
        /// <summary>
        /// A plain number does not depend on Max, so only a symbolic value can change here; e.g.
        /// with "last" and Max 10, SetMax(12) moves Value from 10 to 12 and notifies.
        /// </summary>
        public void SetMax(int max)
        {
            int prev = Value;
            Max = max;
            if (HasSymbolicValue && Value != prev)
                _onExternalValueChanged?.Invoke(true);
        }

        public void SetMin(int min)
        {
            int prev = Value;
            Min = min;
            if (HasSymbolicValue && Value != prev)
                _onExternalValueChanged?.Invoke(true);
        }

        /// <summary>
        /// The resolver can change what "podiumtop" and expressions evaluate to, so the resolved
        /// value is compared before and after the swap.
        /// </summary>
        public void SetSymbolResolver(Func<string, int?> resolver)
        {
            int prev = Value; // capture current resolved view
            _symbolResolver = resolver;

            if (HasSymbolicValue && Value != prev)
                _onExternalValueChanged?.Invoke(true);
        }


        /// <summary>
        /// Recomputed on every read with nothing cached, so it always reflects the current Min, Max
        /// and resolver.
        /// </summary>
        public int Value
        {
            get => ResolveCurrentValue();
        }

        public string ToCanonicalString()
        {
            if (HasSymbolicValue) return _symbolicToken; // e.g., "last - 1"
            return _value.ToString(CultureInfo.InvariantCulture);
        }
        public Dictionary<string, object> SaveData()
        {
            return new Dictionary<string, object>
            {
                { "Value", HasSymbolicValue ? _symbolicToken : _value }
            };
        }

        /// <summary>
        /// A missing key logs and leaves the value unchanged; any exception while converting is
        /// caught and logged.
        /// </summary>
        public void LoadData(Dictionary<string, object> data)
        {
            if (!data.TryGetValue("Value", out var val))
            {
                ReleaseConsole.WriteLine("⚠️ Value missing for IntegerParameter LoadData.");
                return;
            }

            try
            {
                switch (val)
                {
                    case int i: _value = i; _symbolicToken = string.Empty; break;
                    case long l: _value = (int)l; _symbolicToken = string.Empty; break;
                    case double dd: _value = (int)Math.Round(dd); _symbolicToken = string.Empty; break;
                    case decimal m: _value = (int)Math.Round((double)m); _symbolicToken = string.Empty; break;

                    // String input goes through SetValue, so unlike the numeric cases it can fire
                    // the change callback and is subject to SupportsSymbolicTokens.
                    case string s:
                        // accept exact tokens OR general expressions ("last - 1", "2*last", "3", etc.)
                        SetValue(s);
                        break;

                    case JValue jv:
                        // Json.NET holds JSON integers as long and fractions as double; other
                        // contents such as null or booleans leave the value unchanged.
                        switch (jv.Value)
                        {
                            case int ji: _value = ji; _symbolicToken = string.Empty; break;
                            case long jl: _value = (int)jl; _symbolicToken = string.Empty; break;
                            case double jd: _value = (int)Math.Round(jd); _symbolicToken = string.Empty; break;
                            case string js: SetValue(js); break; // route through SetValue for parsing
                        }
                        break;

                    default:
                        ReleaseConsole.WriteLine($"⚠️ Unknown value type for IntegerParameter: {val?.GetType().Name}");
                        break;
                }
            }
            catch (Exception ex)
            {
                ReleaseConsole.WriteLine("⚠️ Error loading IntegerParameter: " + ex.Message);
            }
        }

        // ---------------------- Helpers ----------------------

        private int ResolveCurrentValue()
        {
            // Resolution order: a plain number is returned as is; "last" is Max directly;
            // "podiumtop" uses the resolver and is clamped; if the resolver is null or returns
            // null, the token falls through to the expression evaluator with Min, Max and the
            // resolver; if that fails too, the stored _value is returned.
            if (!HasSymbolicValue) return _value;

            // Fast path for the plain token
            if (string.Equals(_symbolicToken, "last", StringComparison.OrdinalIgnoreCase))
                return Max;

            // Resolver for "podiumtop"
            if (string.Equals(_symbolicToken, "podiumtop", StringComparison.OrdinalIgnoreCase) && _symbolResolver != null)
            {
                var r = _symbolResolver("podiumtop");
                // The resolver result is clamped, e.g. with Min 0 and Max 8 a resolver returning
                // 11 gives 8.
                if (r.HasValue) return Clamp(r.Value);
            }

            // Try full expression: e.g., "last - 1", "2 * last", etc.
            if (IndexExpressionEvaluator.TryEvaluate(_symbolicToken, Min, Max, _symbolResolver, out int v, out string err))
                return v;

            // Fallback: last stored numeric value
            return _value;
        }

        /// <summary>
        /// The upper bound is applied first and then the lower, so if Min exceeds Max the result is
        /// Min.
        /// </summary>
        private int Clamp(int v) => Math.Max(Min, Math.Min(Max, v));

        private static bool IsSupportedSymbolToken(string token)
        {
            if (string.IsNullOrWhiteSpace(token)) return false;
            return string.Equals(token, "last", StringComparison.OrdinalIgnoreCase)
                || string.Equals(token, "podiumtop", StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Any operator or parenthesis qualifies, so whether the stored text really evaluates is
        /// decided later by IndexExpressionEvaluator, with _value as the fallback.
        /// </summary>
        private static bool LooksLikeExpression(string token)
        {
            if (string.IsNullOrWhiteSpace(token)) return false;
            // Heuristic: contains an operator or parenthesis
            return token.IndexOf('+') >= 0
                || token.IndexOf('-') >= 0
                || token.IndexOf('*') >= 0
                || token.IndexOf('/') >= 0
                || token.IndexOf('(') >= 0
                || token.IndexOf(')') >= 0;
        }
    }
}
