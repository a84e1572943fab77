/*
 * Supplies the parameter list that FacadeSignatureService.BuildKey turns into a key.
 */
using System.Collections.Generic;

namespace GarriZo.Facade.Operation_Interfaces
{
    public interface IFacadeSignatureSource
    {
        IReadOnlyList<FacadeSignatureParam> SignatureParams { get; }
    }
}
