/*
 * Maps operation type names to factories and to facade sections. A fixed list of registrations is
 * built once during static initialization. Two lookups are derived from it: one by type name, and
 * one grouping type names by section. CreateOperation builds a fresh operation from a stored type
 * name, and IsOperationInSection tests membership. Both return null or false for blank or unknown
 * names.
 */
using GarriZo.Facade.Operation_Interfaces;
using GarriZo.Facade.Operations;
using GarriZo.UI;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GarriZo.Facade.StateManagement
{
    public static class FacadeOperationRegistry
    {
        /// <summary>
        /// One entry holds the operation class name, its section, and a factory taking the owning
        /// composite and layer utilities.
        /// </summary>
        private sealed class Registration
        {
            public string TypeName { get; set; }
            public SectionType Section { get; set; }
            public Func<FacadeCompositeOperation, LayerUtils, FacadeOperation> Create { get; set; }
        }

        /// <summary>
        /// Entries are grouped Plate, Glazing, Offset, with 7, 8 and 6 names. Every name must be
        /// unique, because ToDictionary below throws on a duplicate key during static
        /// initialization, and the class then fails to initialize.
        /// </summary>
        private static readonly List<Registration> _registrations = new List<Registration>
        {
            Register<CreateFloorPlateBlockOperation>(
                SectionType.Plate,
                (composite, layers) => new CreateFloorPlateBlockOperation(composite, layers)),
            Register<PlateOffsetBlockBalcony>(
                SectionType.Plate,
                (composite, layers) => new PlateOffsetBlockBalcony(composite, layers)),
            Register<SimpleRailingBlockOperation>(
                SectionType.Plate,
                (composite, layers) => new SimpleRailingBlockOperation(composite, layers)),
            Register<PicketRailingOperation>(
                SectionType.Plate,
                (composite, layers) => new PicketRailingOperation(composite, layers)),
            Register<PicketRailingTopRailOperation>(
                SectionType.Plate,
                (composite, layers) => new PicketRailingTopRailOperation(composite, layers)),
            Register<CreateRoofBlockOperation>(
                SectionType.Plate,
                (composite, layers) => new CreateRoofBlockOperation(composite, layers)),
            Register<MultiBalconyOperation>(
                SectionType.Plate,
                (composite, layers) => new MultiBalconyOperation(composite, layers)),

            Register<DivideWidthBlockOperation>(
                SectionType.Glazing,
                (composite, layers) => new DivideWidthBlockOperation(composite, layers)),
            Register<DivideWidthAlternatingOperation>(
                SectionType.Glazing,
                (composite, layers) => new DivideWidthAlternatingOperation(composite, layers)),
            Register<DivideWidthDynamicOperation>(
                SectionType.Glazing,
                (composite, layers) => new DivideWidthDynamicOperation(composite, layers)),
            Register<PlanDynamicGlazingGridOperation>(
                SectionType.Glazing,
                (composite, layers) => new PlanDynamicGlazingGridOperation(composite, layers)),
            Register<GenerateWindowFramesFromGridPlanOperation>(
                SectionType.Glazing,
                (composite, layers) => new GenerateWindowFramesFromGridPlanOperation(composite, layers)),
            Register<GenerateSolidExtrusionFromGridPlanOperation>(
                SectionType.Glazing,
                (composite, layers) => new GenerateSolidExtrusionFromGridPlanOperation(composite, layers)),
            Register<SimpleMullionsBlockOperation>(
                SectionType.Glazing,
                (composite, layers) => new SimpleMullionsBlockOperation(composite, layers)),
            Register<SimpleFinOperation>(
                SectionType.Glazing,
                (composite, layers) => new SimpleFinOperation(composite, layers)),

            Register<OffsetGridOperation>(
                SectionType.Offset,
                (composite, layers) => new OffsetGridOperation(composite, layers)),
            Register<OffsetGridCumulativeShiftOperation>(
                SectionType.Offset,
                (composite, layers) => new OffsetGridCumulativeShiftOperation(composite, layers)),
            Register<OffsetDynamicGridOperation>(
                SectionType.Offset,
                (composite, layers) => new OffsetDynamicGridOperation(composite, layers)),
            Register<OffsetSimplePanelOperation>(
                SectionType.Offset,
                (composite, layers) => new OffsetSimplePanelOperation(composite, layers)),
            Register<OffsetVerticalColumns>(
                SectionType.Offset,
                (composite, layers) => new OffsetVerticalColumns(composite, layers)),
            Register<OffsetHorizontalElements>(
                SectionType.Offset,
                (composite, layers) => new OffsetHorizontalElements(composite, layers)),
        };

        /// <summary>
        /// Static field initializers run in textual order, so _registrations is filled before this
        /// runs; placing this field above it would hand ToDictionary a null list. Keys use the
        /// default comparer, so matching is case sensitive and uses the short class name without
        /// namespace.
        /// </summary>
        private static readonly Dictionary<string, Registration> _byTypeName =
            _registrations.ToDictionary(x => x.TypeName, x => x);

        /// <summary>
        /// Only sections with at least one registration get a key, so a missing key is handled by
        /// TryGetValue below. Example: Offset maps to a set of six names.
        /// </summary>
        private static readonly Dictionary<SectionType, HashSet<string>> _bySection =
            _registrations
            .GroupBy(x => x.Section)
            .ToDictionary(
                g => g.Key,
                g => new HashSet<string>(g.Select(x => x.TypeName)));

        /// <summary>
        /// The stored name comes from typeof(TOperation).Name, for example "SimpleFinOperation".
        /// The factory is kept as given and runs on each matching CreateOperation call.
        /// </summary>
        private static Registration Register<TOperation>(
            SectionType section,
            Func<FacadeCompositeOperation, LayerUtils, FacadeOperation> create)
            where TOperation : FacadeOperation
        {
            return new Registration
            {
                TypeName = typeof(TOperation).Name,
                Section = section,
                Create = create
            };
        }

        /// <summary>
        /// Each call runs the stored factory, so every call yields a new instance; composite and
        /// layerUtils are passed through unchanged.
        /// </summary>
        public static FacadeOperation CreateOperation(
            string typeName,
            FacadeCompositeOperation composite,
            LayerUtils layerUtils)
        {
            if (string.IsNullOrWhiteSpace(typeName))
                return null;

            // An unregistered name, including one that differs only in case, gives null rather
            // than an exception, so callers restoring saved operations must handle null.
            if (!_byTypeName.TryGetValue(typeName, out var reg))
                return null;

            return reg.Create(composite, layerUtils);
        }

        /// <summary>
        /// Example: "SimpleFinOperation" with Glazing gives true, and with Plate gives false. A
        /// blank name, or a section that has no registrations, gives false.
        /// </summary>
        public static bool IsOperationInSection(string typeName, SectionType section)
        {
            if (string.IsNullOrWhiteSpace(typeName))
                return false;

            if (!_bySection.TryGetValue(section, out var set))
                return false;

            return set.Contains(typeName);
        }
    }
}
