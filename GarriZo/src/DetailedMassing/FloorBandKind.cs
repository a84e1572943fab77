/*
 * Kinds of floor band; Normal is an alias sharing Standard's value 0, so Lobby is 1.
 */
using Newtonsoft.Json;

namespace GarriZo.DetailedMassing
{
    public enum FloorBandKind
    {
        Standard,
        Normal = Standard,
        Lobby,
        Mechanical,
        Transfer,
        Amenity,
        Custom,
        BuildingMassFacade,
        StructuralSplit
    }
}
