/*
 * Takes each block instance from the balcony operation it depends on, finds the balcony edge that
 * instance names, and extrudes that edge upward by the railing height. The result is emitted as a
 * shared block definition with a placed instance. The definition geometry is built in a payload
 * factory and kept in a local frame taken from the edge, while a world plane moved by the balcony
 * instance's transform places each copy. Skipped inputs are counted, a profiling line is stored
 * for ConsumeProfileDetail, and an issue is reported if inputs exist but nothing was emitted.
 */
using System;
using System.Collections.Generic;
using Rhino.Geometry;
using GarriZo.Facade.Operation_Interfaces;
using GarriZo.Parameter_Interfaces;

namespace GarriZo.Facade.Operations
{
    /// <summary>
    /// After balconies are built, create a simple railing as a vertical rectangular face
    /// along each balcony edge, extruded by a user-controlled height.
    /// </summary>
    public class SimpleRailingBlockOperation : NonBaseOperation, IFacadeProfileDetailProvider
    {
        /// <summary>
        /// Only the constructor that takes a parent operation creates this; after the parameterless
        /// constructor it stays null, and Execute reports that as missing input.
        /// </summary>
        private DoubleParameter? _railingHeight;
        private string? _lastProfileDetail;

        public override string Name => "SimpleRailingBlockOperation";
        public override string Description => "Create simple railings along balcony edges.";
        public double RailingHeight => _railingHeight!.Value;
        public static Type[] RequiredDependencies() { return new Type[] { typeof(BalconyBaseOperation) }; }

        public SimpleRailingBlockOperation() { }
        public SimpleRailingBlockOperation(FacadeCompositeOperation parentOperation, LayerUtils layerUtils)
        {
            LayerUtils = layerUtils;
            // The height defaults to 1200 and is limited to the range 0 to 10000.
            _railingHeight = new DoubleParameter("Railing Height", "Railing Height", "The height of the balcony railing.", this, 1200.0, 0.0, 10000.0);

            ParentOperation = parentOperation;
        }

        public override List<IUIParameter> GetParameters()
        {
            return new List<IUIParameter> { _railingHeight! };
        }

        protected override void ResetData()
        {
            _lastProfileDetail = null;
        }

        /// <summary>
        /// Can be read once: it returns the detail from the last Execute and clears it, so a second
        /// call returns null until Execute runs again. ResetData also clears it.
        /// </summary>
        public string? ConsumeProfileDetail()
        {
            var detail = _lastProfileDetail;
            _lastProfileDetail = null;
            return detail;
        }

        protected override void Execute(FacadeZone context)
        {
            var balconyOp = GetDependency<BalconyBaseOperation>();
            if (balconyOp == null || _railingHeight == null)
            {
                ReportIssue(GarriZo.Core.Validation.RebuildErrorCode.InvalidInput, "Simple railing: missing required inputs.");
                return;
            }

            // The tolerance used for the curve signature, kept within the given millimetre limits.
            double geometricTolerance = FacadeOperation.GetFacadeGeometryTolerance(minMillimeters: 0.05, maxMillimeters: 1.0);
            bool hasAnyGeomPath = false;
            int fails = 0;
            int inputs = balconyOp.FacadeBlockInstances.Count;
            var emission = new FacadeBlockEmissionService(this, context);
            int sourceIdentityCount = 0;
            int defKeyCount = 0;
            int factoryCount = 0;
            int sourceDefIdentityCount = 0;
            int curveIdentityCount = 0;

            for (int i = 0; i < inputs; i++)
            {
                var inst = balconyOp.FacadeBlockInstances[i];
                int defId = inst.DefinitionIndex;
                if (defId < 0)
                {
                    fails++;
                    continue;
                }

                // The balcony instance's InstanceIndex is used as an index into BalconyEdges; an
                // index out of range or a null edge counts as a failure and is skipped.
                int edgeIndex = inst.InstanceIndex;
                if (edgeIndex < 0 || edgeIndex >= balconyOp.BalconyEdges.Count)
                {
                    fails++;
                    continue;
                }

                var srcEdge = balconyOp.BalconyEdges[edgeIndex]?.DuplicateCurve();
                if (srcEdge == null)
                {
                    fails++;
                    continue;
                }

                string? srcDefKey = null;
                // srcDefKey only decides which identity counter goes up; it is not part of the
                // signature built below.
                if (defId >= 0 && defId < balconyOp.FacadeBlockDefinitions.Count)
                {
                    srcDefKey = FacadeParentIdentity.NormalizeDefinitionKey(balconyOp.FacadeBlockDefinitions[defId]?.DefinitionKey);
                }

                // The local plane is built from the edge alone, so edges that match get matching
                // frames. A copy moved by the instance transform gives the world placement, while
                // the unmoved plane is used for the signature and the definition's local frame.
                Plane localPlacementPlane = FacadeBlockEmissionService.BuildDeterministicPlacementPlane(srcEdge);
                Plane toWorld = localPlacementPlane;
                toWorld.Transform(inst.Transform);

                // Extrudes along world Z in the edge's own coordinates, before the change of
                // frame.
                Vector3d dir = Vector3d.ZAxis * _railingHeight.Value;
                string curveSig = FacadeBlockEmissionService.BuildDeterministicCurveSignature(srcEdge, localPlacementPlane, geometricTolerance);
                if (!string.IsNullOrWhiteSpace(srcDefKey))
                {
                    sourceDefIdentityCount++;
                }
                else
                {
                    curveIdentityCount++;
                }
                // The key holds edge length, height and the edge's curve signature, so only edges
                // of the same shape share one definition.
                string sig = FacadeSignatureService.BuildKey(
                    $"{Name}|{curveSig}",
                    new FacadeSignatureParam("len", srcEdge.GetLength()),
                    new FacadeSignatureParam("h", _railingHeight.Value));
                // The geometry comes through a factory, which returns null if the extrusion or its
                // Brep conversion fails. semanticSourceId ties each emitted instance to balcony
                // instance i.
                var emit = FacadeEmissionPipeline.EmitRawDefinitionInstance(
                    emission,
                    sig,
                    toWorld,
                    payloadFactory: () =>
                    {
                        var srf = Surface.CreateExtrusion(srcEdge, dir);
                        if (srf == null) return null;
                        Brep? brep = srf.ToBrep();
                        if (brep == null) return null;

                        // Store railing definition in a canonical local frame.
                        // The per-instance transform carries the layer/edge placement.
                        Brep localBrep = brep.DuplicateBrep();
                        // Maps the brep from the edge's placement frame to world XY, so that
                        // placing it with toWorld puts it back on the balcony edge.
                        localBrep.Transform(Transform.PlaneToPlane(localPlacementPlane, Plane.WorldXY));
                        return new FacadeDefinitionPayload
                        {
                            LocalCanonicalBreps = new List<Brep> { localBrep },
                            DisplayTags = new List<string> { "glass" }
                        };
                    },
                    semanticSourceId: $"balcony_instance_{i}",
                    emitInstance: true);
                if (!emit.Emitted)
                {
                    fails++;
                    continue;
                }

                hasAnyGeomPath = true;
            }

            // Kept for ConsumeProfileDetail. The normalization counts are always written as zero.
            _lastProfileDetail =
                $"[GarriZo][Facade][ProfileDetail] zone={context?.Name ?? "unknown"} op={Name} source_count={inputs} " +
                $"instance_count={FacadeBlockInstances.Count} unique_definition_count={FacadeBlockDefinitions.Count} " +
                $"cache_hits={emission.CacheHits} cache_misses={emission.CacheMisses} " +
                $"normalization_hits=0 normalization_misses=0 dependency_stream_count={FacadeInstanceLinks.Count} " +
                $"sourceDefIdentityCount={sourceDefIdentityCount} curveIdentityCount={curveIdentityCount} " +
                $"sourceIdentityReplays={sourceIdentityCount} defKeyReplays={defKeyCount} payloadFactoryReplays={factoryCount} failures={fails} " +
                $"emitCalls={emission.EmitCallCount} emitMs={emission.EmitTotalMs} addUniqueMs={emission.AddUniqueMs} addExistingMs={emission.AddExistingMs} appendMs={emission.InstanceAppendMs}";

            // No balcony inputs is not an error; only when inputs exist and none emitted does this
            // report a failure and return before the issue flag is cleared.
            if (inputs > 0 && !hasAnyGeomPath)
            {
                ReportIssue(GarriZo.Core.Validation.RebuildErrorCode.OperationFailed, $"Simple railing: no geometry generated.", $"inputs={inputs}, failures={fails}");
                return;
            }

            // Reached when at least one railing was emitted or there were no inputs, so some
            // failed inputs still leave the operation without an issue.
            SetHasIssue(false);
        }
    }
}
