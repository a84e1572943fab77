/*
 * Three roof handling choices, implicitly numbered from OffsetRoof 0 to IgnoreRoof 2.
 */
using Newtonsoft.Json;

namespace GarriZo.Facade.Operations
{
    public enum RoofSettings
    {
        OffsetRoof,
        RoofEdge,
        IgnoreRoof
    }
}
