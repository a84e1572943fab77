/*
 * Maps short operation class names to factories so that saved operation records can be turned back
 * into fresh MassingOperation instances. The static list is built once and indexed by name into a
 * dictionary, which CreateOperation searches. Each call returns a new instance, or null when the
 * name is blank or has no registration.
 */
using GarriZo.DetailedMassing.Operation_Interfaces;
using GarriZo.DetailedMassing.Operations;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GarriZo.DetailedMassing.StateManagement
{
    public static class MassingOperationRegistry
    {
        /// <summary>
        /// Pairs the lookup key with the factory that builds a default instance of that operation.
        /// </summary>
        private sealed class Registration
        {
            public string TypeName { get; set; }
            public Func<MassingOperation> Create { get; set; }
        }

        // Keep these registered now so rebuild logic can recover operation instances by persisted type name.
        private static readonly List<Registration> _registrations = new List<Registration>
    {
        Register<VerticalSplitOperation>(() => new VerticalSplitOperation()),
        Register<VerticalScaleToFloorRangeOperation>(() => new VerticalScaleToFloorRangeOperation()),
        Register<RecessOperation>(() => new RecessOperation()),
        Register<FilletVerticalEdgesOperation>(() => new FilletVerticalEdgesOperation()),
        Register<IterativeRecessOperation>(() => new IterativeRecessOperation()),
        Register<IterativeRotateOperation>(() => new IterativeRotateOperation()),
        Register<FloorHeightsOperation>(() => new FloorHeightsOperation()),
        Register<MassingCompositeOperation>(() => new MassingCompositeOperation()),
    };

        /// <summary>
        /// Keys are compared case-sensitively. Two registrations with the same short name would
        /// make ToDictionary throw while the class initializes.
        /// </summary>
        private static readonly Dictionary<string, Registration> _byTypeName =
            _registrations.ToDictionary(x => x.TypeName, x => x);

        public static MassingOperation CreateOperation(string typeName)
        {
            if (string.IsNullOrWhiteSpace(typeName))
                return null;

            Registration registration;
            if (!_byTypeName.TryGetValue(typeName, out registration))
                return null;

            return registration.Create();
        }

        /// <summary>
        /// Only TOperation's short name, without its namespace, becomes the key; the instance
        /// itself comes from the supplied factory.
        /// </summary>
        private static Registration Register<TOperation>(Func<MassingOperation> create)
            where TOperation : MassingOperation
        {
            return new Registration
            {
                TypeName = typeof(TOperation).Name,
                Create = create
            };
        }
    }
}
