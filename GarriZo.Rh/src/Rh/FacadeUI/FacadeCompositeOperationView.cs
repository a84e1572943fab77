/*
 * Holds the static lookup data shared by every instance of this view: a fixed order of facade
 * operation types for the selector, and a map from each type to its operation name string. The
 * order array lists twenty types and the map has twenty-one entries, so the counts differ by
 * exactly one. For a new operation type to be both offered and named, it must appear in both
 * tables. The map is filled by a collection initializer, which calls Add, so a duplicated key
 * throws when the type is first initialised rather than silently overwriting an entry. Both tables
 * are static readonly, so they are built once and are never per-zone or per-section state.
 */
using System.Collections.Generic;
using GarriZo;
using GarriZo.Execution;
using Eto.Drawing;
using Eto.Forms;
using static GarriZo.FacadeUI.FacadeOperationView;
using GarriZo.Facade;
using GarriZo.Facade.Operation_Interfaces;
using GarriZo.FacadeUI;
using GarriZo.Rh;
using GarriZo.UI;
using Newtonsoft.Json;

namespace GarriZo.Rh.FacadeUI
{
    public partial class FacadeCompositeOperationView : CompositeOperationViewBase<GarriZo.FacadeUI.FacadeOperationView>
    {
        /// <summary>
        /// Because this field is static, a single object is shared by every view of this class
        /// across all zones and sections, and it carries no state beyond its identity.
        /// </summary>
        private static readonly object _opViewProfileLogLock = new object();


        /// <summary>
        /// The order in which operation types are offered in the selector. Types missing here are
        /// not offered, even if they have a name entry below.
        /// </summary>
        private static readonly FacadeOperationType[] _selectorOrder =
        {
            FacadeOperationType.FloorPlates,
            FacadeOperationType.PlateBalcony,

            FacadeOperationType.SimpleRailings,
            FacadeOperationType.PicketRailing,
            FacadeOperationType.Roofs,
            FacadeOperationType.MultiBalcony,

            // Window
            FacadeOperationType.DivideWidth,
            FacadeOperationType.DivideWidthAlternating,
            FacadeOperationType.DivideWidthDynamic,
            FacadeOperationType.PlanDynamicGlazingGrid,
            FacadeOperationType.GenerateWindowFramesFromGridPlan,
            FacadeOperationType.GenerateSolidExtrusionFromGridPlan,
            FacadeOperationType.Mullions,
            FacadeOperationType.Fins,

            FacadeOperationType.OffsetGrid,
            FacadeOperationType.OffsetGridShift,
            FacadeOperationType.OffsetGridDynamic,
            FacadeOperationType.OffsetPanel,
            FacadeOperationType.OffsetVertical,
            FacadeOperationType.OffsetHorizontal,
        };

        /// <summary>
        /// Maps each operation type to its operation name string. PicketRailingTopRail has a name
        /// but is absent from _selectorOrder.
        /// </summary>
        private static readonly Dictionary<FacadeOperationType, string> _operationTypeToName = new Dictionary<FacadeOperationType, string>
        {
            { FacadeOperationType.FloorPlates, "CreateFloorPlateBlockOperation" },
            { FacadeOperationType.Roofs, "CreateRoofBlockOperation" },
            { FacadeOperationType.MultiBalcony, "MultiBalconyOperation" },
            { FacadeOperationType.PicketRailing, "PicketRailingOperation" },
            { FacadeOperationType.PicketRailingTopRail, "PicketRailingTopRailOperation" },
            { FacadeOperationType.PlateBalcony, "PlateOffsetBlockBalcony" },
            { FacadeOperationType.SimpleRailings, "SimpleRailingBlockOperation" },
            { FacadeOperationType.DivideWidth, "DivideWidthBlockOperation" },
            { FacadeOperationType.DivideWidthAlternating, "DivideWidthAlternatingOperation" },
            { FacadeOperationType.DivideWidthDynamic, "DivideWidthDynamicOperation" },
            { FacadeOperationType.PlanDynamicGlazingGrid, "PlanDynamicGlazingGridOperation" },
            { FacadeOperationType.GenerateWindowFramesFromGridPlan, "GenerateWindowFramesFromGridPlanOperation" },
            { FacadeOperationType.GenerateSolidExtrusionFromGridPlan, "GenerateSolidExtrusionFromGridPlanOperation" },
            { FacadeOperationType.Fins, "SimpleFinOperation" },
            { FacadeOperationType.Mullions, "SimpleMullionsBlockOperation" },
            { FacadeOperationType.OffsetGrid, "OffsetGridOperation" },
            { FacadeOperationType.OffsetGridShift, "OffsetGridCumulativeShiftOperation" },
            { FacadeOperationType.OffsetGridDynamic, "OffsetDynamicGridOperation" },
            { FacadeOperationType.OffsetPanel, "OffsetSimplePanelOperation" },
            { FacadeOperationType.OffsetHorizontal, "OffsetHorizontalElements" },
            { FacadeOperationType.OffsetVertical, "OffsetVerticalColumns" },
        };
    }
}
