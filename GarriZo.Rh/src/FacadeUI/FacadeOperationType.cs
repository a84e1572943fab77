/*
 * Enumerates facade operations: floor plates, roofs, balconies, railings, width divisions,
 * grid-plan glazing and extrusion, fins, mullions and offsets.
 */
namespace GarriZo.FacadeUI
{
    /// <summary>
    /// Members have no explicit values, so their numbers follow declaration order.
    /// </summary>
    public enum FacadeOperationType
    {
        FloorPlates,
        Roofs,
        MultiBalcony,
        PicketRailing,
        PicketRailingTopRail,
        PlateBalcony,
        SimpleRailings,
        DivideWidth,
        DivideWidthAlternating,
        DivideWidthDynamic,
        PlanDynamicGlazingGrid,
        GenerateWindowFramesFromGridPlan,
        GenerateSolidExtrusionFromGridPlan,
        Fins,
        Mullions,
        OffsetGrid,
        OffsetGridShift,
        OffsetGridDynamic,
        OffsetPanel,
        OffsetHorizontal,
        OffsetVertical
    }
}
