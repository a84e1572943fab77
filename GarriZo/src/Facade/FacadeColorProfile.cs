/*
 * Three facade colour profiles with fixed values 0, 1 and 2.
 */
namespace GarriZo.Facade
{
    public enum FacadeColorProfile
    {
        Normal = 0,
        Unique = 1,
        Diff = 2
    }
}
