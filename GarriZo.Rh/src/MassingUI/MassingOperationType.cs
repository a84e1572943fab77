/*
 * Enumerates massing operations, from vertical splits and recesses to iterative rotation and floor
 * heights.
 */
namespace GarriZo.MassingUI
{
    public enum MassingOperationType
    {
        VerticalSplit,
        VerticalScaleToFloorRange,
        Recess,
        FilletVerticalEdges,
        IterativeRecess,
        IterativeRotate,
        FloorHeights
    }
}
