/*
 * Contract for one method returning a profile detail string.
 */
namespace GarriZo.Facade.Operation_Interfaces
{
    public interface IFacadeProfileDetailProvider
    {
        string ConsumeProfileDetail();
    }
}
