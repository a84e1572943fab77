/*
 * Holds a single bool for a parameter and exposes it through the IUIParameter members. SetValue,
 * SaveData and LoadData share the one _value field, and SaveData writes it under the "Value" key
 * that LoadData reads back. SetValue invokes the change callback only when the stored value
 * actually changes; LoadData writes the field directly and invokes no callback.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Rhino.Display;
using Rhino.UI;
using Eto.Drawing;
using Eto.Forms;
using Rhino.Geometry.Collections;
using Rhino.Geometry;
using GarriZo.Facade.Operation_Interfaces;
using Rhino.DocObjects.Tables;

namespace GarriZo.Parameter_Interfaces
{
    public class BooleanParameter : IUIParameter
    {
        private bool _value;

        public string Name { get; }
        public string Label { get; }
        public string Description { get; }
        public bool HasRange => false;
        public Type ValueType => typeof(bool);

        private Action<bool> _onExternalValueChanged { get; set; }
        
        /// <summary>
        /// Parent object creating the Boolean Parameter.
        /// </summary>
        public object Parent { get; }

        public BooleanParameter(string name, string label, string description, object parent, bool defaultValue = false)
        {
            Name = name;
            Label = label;
            Description = description;
            _value = defaultValue;
            Parent = parent;
        }

        public object GetValue() => _value;

        public void SetValue(object value)
        {
            var old = _value;

            // A value that is not a bool is ignored, so _value stays as it was and the comparison
            // below finds no change.
            if (value is bool b)
                _value = b;

            // Comparing with the value from before the assignment means setting the same value
            // again fires nothing, and a real change passes true to the callback.
            if (_value != old)
                _onExternalValueChanged?.Invoke(true);
        }

        public bool Value => _value;


        public Dictionary<string, object> SaveData()
        {
            return new Dictionary<string, object>
                {
                    { "Value", _value }
                };
        }

        public void AddControlsToLayout(StackLayout paramLayout, Action<object> rebuildFrom)
        {
            // No UI needed for boolean since it's driven by a checkbox
        }

        public void LoadData(Dictionary<string, object> data)
        {
            // A missing key keeps the current value and only logs a warning.
            if (data.TryGetValue("Value", out var val))
            {
                try
                {
                    if (val is bool b)
                        _value = b;
                    else if (val is JValue jv)
                    {
                        if (jv.Value is bool jb)
                            _value = jb;
                    }
                    else
                        ReleaseConsole.WriteLine("⚠️ Unknown value type for BooleanParameter: " + val?.GetType().Name);
                }
                catch (Exception ex)
                {
                    ReleaseConsole.WriteLine("⚠️ Error loading BooleanParameter: " + ex.Message);
                }
            }
            else
            {
                ReleaseConsole.WriteLine("⚠️ Value missing for BooleanParameter LoadData.");
            }
        }

    }
}
