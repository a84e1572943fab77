/*
 * Picks the view that edits a UI parameter by testing its runtime type in a fixed order and
 * returning the first match. For a constructed RadioEnumParameter<T>, reflection builds a
 * RadioEnumParameterView<T> with the same T. A null parameter throws ArgumentNullException, and
 * any type that matches nothing throws NotImplementedException naming its ValueType.
 */
using System;
using System.Linq;
using GarriZo.MassingUI;
using GarriZo.Parameter_Interfaces;
using Rhino.Geometry;

namespace GarriZo.ParameterUI
{
    /// <summary>
    /// The Factory class for generating ParameterViews from IUIParameters
    /// </summary>
    public static class ParameterViewFactory
    {
        /// <summary>
        /// Factory method that creates a UI ParameterView based on the type
        /// of provided IUIParameter
        /// </summary>
        public static ParameterView CreateParameterView(IUIParameter parameter)
        {
            if (parameter == null) throw new ArgumentNullException(nameof(parameter));

            // valueType is the runtime type, not the declared interface, so the generic test below
            // sees the concrete class.
            var valueType = parameter.GetType();

            // These checks use "is", so subclasses match too. If one listed parameter type derived
            // from another, the earlier check in this order would decide which view is built.
            if (parameter is DoubleParameter)
                return new DoubleParameterView(parameter);

            if (parameter is IntegerParameter)
                return new IntegerParameterView(parameter);

            if (parameter is BooleanParameter)
                return new BoolParameterView(parameter);

            if (parameter is BezierGraphParameter)
                return new BezierGraphParameterView(parameter);

            if (parameter is IndexSetParameter)
                return new IndexSetParameterView(parameter);

            if (parameter is DoubleListParameter)
                return new DoubleListParameterView(parameter);

            if (parameter is GridTopologyCellSelectorParameter)
                return new GridTopologyCellSelectorParameterView(parameter);

            if (parameter is RadioDoubleParameter)
                return new RadioDoubleParameterView(parameter);

            // This branch matches only when the runtime type is itself a constructed
            // RadioEnumParameter<T>. A non-generic subclass of one fails IsGenericType and falls
            // through to the exception.
            if (valueType.IsGenericType &&
                valueType.GetGenericTypeDefinition() == typeof(RadioEnumParameter<>))
            {
                var enumType = valueType.GetGenericArguments()[0];
                // Activator calls the view's one-argument constructor, which takes an
                // IUIParameter, and the result is cast back to the shared base type.
                return (ParameterView)Activator.CreateInstance(
                    typeof(RadioEnumParameterView<>).MakeGenericType(enumType),
                    parameter
                );
            }

            if (parameter is VerticalBeziersParameter)
            {
                return new VerticalBeziersParameterView(parameter);
            }

            throw new NotImplementedException($"No ParameterView implemented for type {parameter.ValueType}");
        }
    }
}
