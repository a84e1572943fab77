using GarriZo.Core.Validation;
using GarriZo.Facade.Operations;


namespace GarriZo.Facade.Operation_Interfaces
{
    /// <summary>
    /// Boundary marker for non-Base operations.
    /// </summary>
    public abstract class NonBaseOperation : FacadeOperation
    {
        /// <summary>
        /// Abstract base that only separates non-Base operations from Base ones; it adds no
        /// members.
        /// </summary>
        protected NonBaseOperation() : base() { }

    }
}
