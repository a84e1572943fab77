/*
 * Emits one block instance for a signature key. It asks the emitter for a cached definition first
 * and builds the geometry payload only on a cache miss. The result carries the definition index,
 * copied into UniqueIndex so it can key the unique stream. It also carries the instance index and
 * whether the definition came from the cache.
 */
using System;
using Rhino.Geometry;

namespace GarriZo.Facade.Operation_Interfaces
{
    public sealed class FacadeEmissionPipelineResult
    {
        /// <summary>
        /// A value of -1 means nothing was emitted, and it stays that way on every failure path.
        /// </summary>
        public int UniqueIndex { get; set; } = -1;
        public int DefinitionIndex { get; set; } = -1;
        public int InstanceIndex { get; set; } = -1;
        public bool IsNew { get; set; }
        public bool Emitted { get; set; }
    }

    public static class FacadeEmissionPipeline
    {
        public static FacadeEmissionPipelineResult EmitRawDefinitionInstance(
            FacadeBlockEmissionService emitter,
            string signatureKey,
            Plane placementPlane,
            Func<FacadeDefinitionPayload> payloadFactory,
            string semanticSourceId,
            bool emitInstance = true)
        {
            var result = new FacadeEmissionPipelineResult();
            if (emitter == null || payloadFactory == null)
                return result;

            var cacheHit = emitter.TryEmitInstanceFromSignature(placementPlane, semanticSourceId, signatureKey, emitInstance);
            // On a cache hit, payloadFactory is never invoked, so building the breps and tags is
            // skipped entirely.
            if (cacheHit != null && cacheHit.IsCacheHit)
            {
                result.DefinitionIndex = cacheHit.DefinitionIndex;
                result.UniqueIndex = cacheHit.DefinitionIndex;
                result.InstanceIndex = cacheHit.InstanceIndex;
                result.Emitted = true;
                result.IsNew = false;
                return result;
            }

            var payload = payloadFactory();
            // A null payload or a null emission returns the default result, with Emitted false and
            // all indices at -1.
            if (payload == null)
                return result;

            var emission = emitter.EmitRaw(
                placementPlane,
                payload.LocalCanonicalBreps,
                payload.DisplayTags,
                semanticSourceId,
                signatureKey,
                emitInstance);
            if (emission == null)
                return result;

            result.DefinitionIndex = emission.DefinitionIndex;
            result.UniqueIndex = emission.DefinitionIndex;
            result.InstanceIndex = emission.InstanceIndex;
            result.Emitted = true;
            // EmitRaw can itself report a cache hit, in which case IsNew stays false even though
            // the payload was built.
            result.IsNew = !emission.IsCacheHit;
            return result;
        }
    }
}
