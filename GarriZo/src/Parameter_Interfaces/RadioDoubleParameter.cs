/*
 * Holds a double setting for a radio-style control and converts loaded values of several numeric
 * types back to double. Min and Max are only stored; neither SetValue nor LoadData checks the
 * value against them. Unrecognised inputs are ignored or logged rather than thrown.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace GarriZo.Parameter_Interfaces
{
    public class RadioDoubleParameter : IUIParameter
    {
        public string Name { get; }
        public string Label { get; }
        public string Description { get; }
        public double Min { get; private set; }
        /// <summary>
        /// The initializer is overwritten by the constructor, whose max parameter defaults to 1.0.
        /// </summary>
        public double Max { get; private set; } = 1;
        public bool HasRange => true;
        public Type ValueType => typeof(double);
        public object Parent { get; }
        private double _value;


        public RadioDoubleParameter(string name, string label, string description, object parent, double defaultValue = 1.0, double min = 1.0, double max = 1.0)
        {
            Name = name;
            Label = label;
            Description = description;
            _value = defaultValue;
            Min = min;
            Max = max;
            Parent = parent;
        }

        public object GetValue() => _value;
        /// <summary>
        /// Only a boxed double is accepted; an int such as 3, or null, is ignored without a
        /// warning.
        /// </summary>
        public void SetValue(object value)
        {
            if (value is double d) _value = d;
        }

        public void SetMin(double min) => Min = min;
        public void SetMax(double max) => Max = max;
        public double Value => _value;
        // Save the double value
        public Dictionary<string, object> SaveData()
        {
            return new Dictionary<string, object>
        {
            { "Value", _value }
        };
        }
        // Load the double value
        public void LoadData(Dictionary<string, object> data)
        {
            // Accepts CLR numbers and Json.NET JValue wrappers; a missing key or an unknown type
            // logs a warning and keeps the current value.
            if (data.TryGetValue("Value", out var val))
            {
                try
                {
                    switch (val)
                    {
                        case double d:
                            _value = d;
                            break;
                        case float f:
                            _value = f;
                            break;
                        case int i:
                            _value = i;
                            break;
                        case long l:
                            _value = l;
                            break;
                        case decimal m:
                            // Explicit cast because decimal has no implicit conversion to double.
                            _value = (double)m;
                            break;
                        case JValue jv:
                            // A JValue holding a string, null or any other type falls through
                            // without changing _value or logging.
                            switch (jv.Value)
                            {
                                case double jd: _value = jd; break;
                                case float jf: _value = jf; break;
                                case int ji: _value = ji; break;
                                case long jl: _value = jl; break;
                            }
                            break;

                        default:
                            ReleaseConsole.WriteLine($"⚠️ Unknown value type for DoubleParameter: {val?.GetType().Name}");
                            break;
                    }
                }
                catch (Exception ex)
                {
                    ReleaseConsole.WriteLine("⚠️ Error loading DoubleParameter: " + ex.Message);
                }
            }
            else
            {
                ReleaseConsole.WriteLine("⚠️ Value missing for DoubleParameter LoadData.");
            }
        }
        /// <summary>
        /// The tolerance is absolute, not relative: 0.1 + 0.2 differs from 0.3 by about 5.6e-17 and
        /// counts as equal, and any two values both within 5e-10 of zero also compare equal.
        /// </summary>
        public static bool NearlyEqual(double a, double b, double eps = 1e-9)
        {
            return Math.Abs(a - b) <= eps;
        }

    }
}
