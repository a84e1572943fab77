/*
 * Executes one planned facade instance. It validates the plan entry, emits it through
 * FacadeEmissionPipeline with the given emitter and copies the resulting indices. It then keeps
 * two optional caller-owned lists in step: one with an entry per new unique definition and one
 * with an entry per emitted instance.
 */
using System;
using System.Collections.Generic;

namespace GarriZo.Facade.Operation_Interfaces
{
    /// <summary>
    /// The -1 defaults mark indices that were not set. Detail is empty on success, holds the
    /// validation message for an invalid instance, or reads "emission=failed".
    /// </summary>
    public sealed class FacadePlanExecutionResult
    {
        public bool Emitted { get; set; }
        public bool IsNew { get; set; }
        public int UniqueIndex { get; set; } = -1;
        public int DefinitionIndex { get; set; } = -1;
        public int InstanceIndex { get; set; } = -1;
        public string Detail { get; set; }
    }

    public static class FacadePlanExecutionContract
    {
        public static FacadePlanExecutionResult ExecutePlannedInstance<TDependency>(
            FacadeBlockEmissionService emitter,
            FacadePlannedInstance planned,
            List<TDependency> uniqueDependencyStream = null,
            List<TDependency> instanceDependencyStream = null,
            Func<TDependency> uniqueDependencyFactory = null,
            Func<TDependency, TDependency> dependencyDuplicator = null)
            where TDependency : class
        {
            var result = new FacadePlanExecutionResult();
            if (!FacadePlacementPlanContract.TryValidateInstance(planned, out var validationDetail))
            {
                result.Detail = validationDetail;
                return result;
            }

            var emitResult = FacadeEmissionPipeline.EmitRawDefinitionInstance(
                emitter,
                planned.SignatureKey,
                planned.PlacementPlane,
                planned.PayloadFactory,
                planned.SemanticSourceId,
                emitInstance: true);

            result.Emitted = emitResult.Emitted;
            result.IsNew = emitResult.IsNew;
            result.UniqueIndex = emitResult.UniqueIndex;
            result.DefinitionIndex = emitResult.DefinitionIndex;
            result.InstanceIndex = emitResult.InstanceIndex;
            result.Detail = emitResult.Emitted ? string.Empty : "emission=failed";
            if (!result.Emitted)
                return result;

            // Appended only when the emission created a new unique, so with the factory supplied
            // each time, entry k of the stream belongs to the k-th new unique.
            if (result.IsNew && uniqueDependencyStream != null && uniqueDependencyFactory != null)
                uniqueDependencyStream.Add(uniqueDependencyFactory());

            if (instanceDependencyStream != null && uniqueDependencyStream != null)
            {
                var uniqueDependency = default(TDependency);
                // If UniqueIndex falls outside the stream, null is recorded or passed to the
                // duplicator, so the instance stream still gets one entry per emitted instance.
                if (result.UniqueIndex >= 0 && result.UniqueIndex < uniqueDependencyStream.Count)
                    uniqueDependency = uniqueDependencyStream[result.UniqueIndex];

                if (dependencyDuplicator != null)
                    instanceDependencyStream.Add(dependencyDuplicator(uniqueDependency));
                else
                    instanceDependencyStream.Add(uniqueDependency);
            }

            return result;
        }
    }
}
