namespace GarriZo.UI
{
    /// <summary>
    /// Lists the section kinds that a pipeline preset can hold.
    /// </summary>
    public enum SectionType
    {
        Plate,
        Glazing,
        Offset,
        Zone,
        FacadeBuilding,
        Podium,
        Tower,
        MassingBuilding
    }
}
