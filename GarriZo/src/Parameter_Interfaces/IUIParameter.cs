/*
 * UI parameter contract: labels, an object-typed value with its runtime Type, a range flag, a
 * parent, and save and load through a string-keyed dictionary.
 */
using System;
using System.Collections.Generic;

namespace GarriZo.Parameter_Interfaces
{
    public interface IUIParameter
    {
        string Name { get; }
        string Label { get; }
        string Description { get; }
        
        object GetValue();
        void SetValue(object value);
        
        Type ValueType { get; }
        bool HasRange { get; }
        object Parent { get; }

        Dictionary<string, object> SaveData();
        void LoadData(Dictionary<string, object> data);
    }
}
