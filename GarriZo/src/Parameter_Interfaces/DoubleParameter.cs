/*
 * Holds one numeric parameter stored in millimeters and exposed, with its Min and Max, in active
 * document units. SetValue accepts boxed numbers in document units and converts them, while the
 * constructor and LoadData take millimeters as given. SaveData writes the raw millimeter value
 * under "Value" for LoadData to read back.
 */
using Rhino.UI;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Newtonsoft.Json.Linq;

namespace GarriZo.Parameter_Interfaces
{
    // Default value parameter
    public class DoubleParameter : IUIParameter
    {
        // Canonical storage in millimeters.
        private double _valueMillimeters;
        private double _minMillimeters;
        /// <summary>
        /// The constructor always overwrites this initializer.
        /// </summary>
        double _maxMillimeters = 3.0;
        public string Name { get; }
        public string Label { get; }
        public string Description { get; }
        /// <summary>
        /// Min and Max are recomputed on each read, so they follow a change of the active document
        /// units.
        /// </summary>
        public double Min => DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits(_minMillimeters);
        public double Max => DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits(_maxMillimeters);
        public bool HasRange => true;
        public Type ValueType { get => typeof(double);  }
        public object Parent { get; }

        private Action<bool> _onExternalValueChanged { get; set; }

        /// <summary>
        /// defaultValue, min and max are stored as millimeters with no conversion, unlike SetMin
        /// and SetMax, which take document units.
        /// </summary>
        public DoubleParameter(string name, string label, string description, object parent,
            double defaultValue = 1, double min = 1, double max = 3)
        {
            Name = name;
            Label = label;
            Description = description;
            _valueMillimeters = defaultValue;
            _minMillimeters = min;
            _maxMillimeters = max;
            Parent = parent;
        }

        public object GetValue()
        {
            return Value;
        }

        /// <summary>
        /// Only boxed double, float, int, long and decimal are applied; any other type, including
        /// null or a string, leaves the value unchanged.
        /// </summary>
        public void SetValue(object value)
        {
            var oldValueMm = _valueMillimeters;

            switch (value)
            {
                case double d:
                    _valueMillimeters = DocumentUnitUtils.ConvertActiveDocumentUnitsToMillimeters(d);
                    break;
                case float f:
                    _valueMillimeters = DocumentUnitUtils.ConvertActiveDocumentUnitsToMillimeters(f);
                    break;
                case int i:
                    _valueMillimeters = DocumentUnitUtils.ConvertActiveDocumentUnitsToMillimeters(i);
                    break;
                case long l:
                    _valueMillimeters = DocumentUnitUtils.ConvertActiveDocumentUnitsToMillimeters(l);
                    break;
                case decimal dec:
                    _valueMillimeters = DocumentUnitUtils.ConvertActiveDocumentUnitsToMillimeters((double)dec);
                    break;
            }

            // Exact comparison of the stored millimeters, so any nonzero difference counts as a
            // change.
            if (_valueMillimeters != oldValueMm)
                _onExternalValueChanged?.Invoke(true);
        }

        /// <summary>
        /// Takes document units and stores millimeters, so Min reads back the same number while the
        /// units stay the same.
        /// </summary>
        public void SetMin(double min)
        {
            _minMillimeters = DocumentUnitUtils.ConvertActiveDocumentUnitsToMillimeters(min);
        }

        public void SetMax(double max)
        {
            _maxMillimeters = DocumentUnitUtils.ConvertActiveDocumentUnitsToMillimeters(max);
        }

        public double Value => DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits(_valueMillimeters);

        public Dictionary<string, object> SaveData()
        {
            return new Dictionary<string, object> { { "Value", _valueMillimeters } };
        }

        public void LoadData(Dictionary<string, object> data)
        {
            // The stored number is read as millimeters and assigned directly, without the
            // conversion SetValue applies.
            if (data.TryGetValue("Value", out var raw))
            {
                try
                {
                    switch (raw)
                    {
                        case double d:
                            _valueMillimeters = d;
                            break;
                        case float f:
                            _valueMillimeters = f;
                            break;
                        case int i:
                            _valueMillimeters = i;
                            break;
                        case long l:
                            _valueMillimeters = l;
                            break;
                        case decimal dec:
                            _valueMillimeters = (double)dec;
                            break;
                        // Json.NET normally keeps JSON integers as long and fractions as double
                        // inside a JValue. A JValue holding anything else, such as a string,
                        // leaves the value unchanged and logs nothing.
                        case JValue jValue:
                            switch (jValue.Value)
                            {
                                case double d1: _valueMillimeters = d1; break;
                                case float f1: _valueMillimeters = f1; break;
                                case int i1: _valueMillimeters = i1; break;
                                case long l1: _valueMillimeters = l1; break;
                            }
                            break;
                        // Unrecognised types are logged and the previous value is kept.
                        default:
                            ReleaseConsole.WriteLine("⚠️ Unknown value type for DoubleParameter: " + raw?.GetType().Name);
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
    }
}
