/*
 * Holds one value of an enum type for display as a group of radio buttons laid out in a given
 * number of columns. SetValue is the single conversion point, accepting the enum itself, names,
 * numbers and Json.NET JValue wrappers, and LoadData routes everything through it. SaveData writes
 * both the member name and its number, and LoadData prefers the name. GetEnumLabel produces
 * display text from a DescriptionAttribute or, failing that, from the member identifier.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace GarriZo.Parameter_Interfaces
{

    public class RadioEnumParameter<TEnum> : IUIParameter where TEnum : struct, Enum
    {
        public TEnum _value;

        public string Name { get; }
        public string Label { get; }
        public string Description { get; }
        public bool HasRange => false;
        public Type ValueType => typeof(TEnum);
        public object Parent { get; }
        /// <summary>
        /// Clamped to at least 1, so a count of 0 or below gives a single column.
        /// </summary>
        public readonly int _columns;

        public RadioEnumParameter(string name, string label, string description, object parent, TEnum defaultValue = default(TEnum), int columns = 3, Action<bool> onExternalValueChanged = null)
        {
            Name = name;
            Label = label;
            Description = description;

            Parent = parent;
            _value = defaultValue;
            _columns = Math.Max(1, columns);
        }

        public TEnum Value => _value;

        public object GetValue() => _value;

        /// <summary>
        /// Inputs matching no case, and ints or longs not defined in the enum, leave _value
        /// unchanged without a warning.
        /// </summary>
        public void SetValue(object value)
        {
            switch (value)
            {
                case TEnum te: _value = te; break;
                case string s when TryParseEnum(s, out var p): _value = p; break;
                case int i when Enum.IsDefined(typeof(TEnum), i): _value = (TEnum)Enum.ToObject(typeof(TEnum), i); break;
                // The long is cast to int before both the defined check and the conversion.
                case long l when Enum.IsDefined(typeof(TEnum), (int)l): _value = (TEnum)Enum.ToObject(typeof(TEnum), (int)l); break;
                case JValue jv:
                    {
                        var raw = jv.Value;
                        if (raw is string s2 && TryParseEnum(s2, out var p2)) _value = p2;
                        else if (raw is int i2 && Enum.IsDefined(typeof(TEnum), i2)) _value = (TEnum)Enum.ToObject(typeof(TEnum), i2);
                        else if (raw is long l2 && Enum.IsDefined(typeof(TEnum), (int)l2)) _value = (TEnum)Enum.ToObject(typeof(TEnum), (int)l2);
                        break;
                    }
            }
        }

        // Save the enum name plus its numeric value
        public Dictionary<string, object> SaveData()
        {
            // Both keys are written so the value can be read back by member name, which does not
            // depend on member numbers, or by number.
            return new Dictionary<string, object>
    {
        { "Value", _value.ToString() },           // Enum name, e.g. "Promote"
        { "ValueNumeric", Convert.ToInt32(_value) } // optional numeric fallback
    };
        }

        // Load from the name, falling back to the numeric value
        public void LoadData(Dictionary<string, object> data)
        {
            if (data == null) return;
            try
            {
                // The numeric key is read only when "Value" is absent, not when "Value" is present
                // but fails to parse.
                if (data.TryGetValue("Value", out var val))
                {
                    SetValue(val);             // route through the typed handler
                }
                else if (data.TryGetValue("ValueNumeric", out var num))
                {
                    SetValue(num);
                }
                else
                {
                    ReleaseConsole.WriteLine("⚠️ Value missing for RadioEnumParameter LoadData.");
                }
            }
            catch (Exception ex)
            {
                ReleaseConsole.WriteLine("⚠️ Error loading RadioEnumParameter: " + ex.Message);
            }
        }

        /// <summary>
        /// With ignoreCase set, Enum.TryParse also accepts numeric strings and comma-separated
        /// member lists before the loose match is tried.
        /// </summary>
        private static bool TryParseEnum(string s, out TEnum value)
        {
            // Exact, case-insensitive
            if (Enum.TryParse(s, true, out value)) return true;

            // Loose match: normalize by removing spaces and underscores
            string Normalize(string x) => new string((x ?? "").Where(ch => !char.IsWhiteSpace(ch) && ch != '_').ToArray());

            // Normalization drops whitespace and underscores on both sides, e.g. a member named
            // Fast_Mode matches "fast mode" and "FASTMODE"; the first member in declaration order
            // that matches wins.
            var target = Normalize(s);
            foreach (var v in Enum.GetValues(typeof(TEnum)).Cast<TEnum>())
            {
                if (string.Equals(Normalize(v.ToString()), target, StringComparison.OrdinalIgnoreCase))
                {
                    value = v;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// For a value with no single member name, such as an undefined number, GetMember finds
        /// nothing and the identifier fallback below is used.
        /// </summary>
        public static string GetEnumLabel(TEnum value)
        {
            // Prefer explicit Description
            var description = typeof(TEnum)
                .GetMember(value.ToString())
                .FirstOrDefault()
                ?.GetCustomAttributes(typeof(DescriptionAttribute), false)
                .OfType<DescriptionAttribute>()
                .FirstOrDefault()
                ?.Description;

            if (!string.IsNullOrEmpty(description))
                return description;

            // Fallback: prettify the identifier
            // - underscores -> spaces
            // - insert space between lower/digit and upper
            return InsertSpaces(value.ToString().Replace('_', ' '));
        }

        /// <summary>
        /// Inserts a space before an uppercase letter that follows a lowercase letter or digit:
        /// "HighScore" becomes "High Score" and "Mode3D" becomes "Mode3 D", while runs of capitals
        /// such as "HTML" stay together.
        /// </summary>
        private static string InsertSpaces(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;

            var chars = new List<char>(s.Length * 2);
            chars.Add(s[0]);
            for (int i = 1; i < s.Length; i++)
            {
                char c = s[i], prev = s[i - 1];

                // add space between lower->upper or digit->upper (e.g., 3D -> 3 D)
                if (char.IsUpper(c) && (char.IsLower(prev) || char.IsDigit(prev)))
                    chars.Add(' ');

                chars.Add(c);
            }
            return new string(chars.ToArray());
        }



    }

}
