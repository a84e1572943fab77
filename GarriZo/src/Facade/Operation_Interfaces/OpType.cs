/*
 * Three operation types, implicitly numbered Glazing 0, Offset 1 and Plate 2.
 */
namespace GarriZo.Facade.Operation_Interfaces
{
    public enum OpType
    {
        Glazing,
        Offset,
        Plate,
    }
}
