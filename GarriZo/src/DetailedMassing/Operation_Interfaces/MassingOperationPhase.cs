/*
 * Two phases, 0 and 1, each with an alias name sharing its value.
 */
namespace GarriZo.DetailedMassing.Operation_Interfaces
{
    public enum MassingOperationPhase
    {
        PreFloorSplit = 0,
        FloorSplitPreHeightSplit = PreFloorSplit,
        PostFloorSplit = 1,
        AdditiveAfterFloorSplit = PostFloorSplit
    }
}
