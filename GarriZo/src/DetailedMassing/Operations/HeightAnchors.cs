/*
 * Enums for a height's unit and the end it is measured from.
 */
using GarriZo.DetailedMassing.Operations;

namespace GarriZo.DetailedMassing.Operations
{
    public enum HeightUnit { Storeys, mm }
    public enum RelativeTo { Top, Bottom }
}
