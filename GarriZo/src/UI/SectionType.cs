/*
 * Section kinds numbered implicitly; Facade aliases FacadeBuilding at 4, so Podium continues at 5
 * and TowerMassing ends at 18.
 */
namespace GarriZo.UI
{
    public enum SectionType
    {
        Plate,
        Glazing,
        Offset,
        Zone,
        FacadeBuilding,
        Facade = FacadeBuilding,
        Podium,
        Tower,
        MassingBuilding,
        Ignore,
        BlockBreps,
        Prune,
        AdaptivePattern,
        AdaptiveCurve,
        AdaptiveSurface,
        SavedDesigns,
        Composite,
        Mass,
        PodiumMassing,
        TowerMassing
    }
}
