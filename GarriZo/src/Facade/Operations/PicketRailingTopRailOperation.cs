/*
 * For each block instance from the balcony base operation, this code copies the indexed balcony
 * edge, lifts it along world Z by the railing height and sweeps a pipe along it as the top rail.
 * The lifted curve stays in the base operation's frame. A deterministic placement plane is built
 * from that curve, the pipe is mapped from that plane into WorldXY, and a copy of the plane moved
 * by the instance transform places the result. The signature combines the curve's length, the
 * radius and a shape signature taken in the placement frame, so only edges of the same shape share
 * a definition. Failures are counted per instance, and an issue is reported only when there were
 * inputs but nothing was emitted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GarriZo.Core.Validation;
using GarriZo.Facade.Operation_Interfaces;
using GarriZo.Parameter_Interfaces;
using Rhino.Geometry;

namespace GarriZo.Facade.Operations
{
    public class PicketRailingTopRailOperation : NonBaseOperation
    {
        /// <summary>
        /// Only the two-argument constructor creates this, so it is null after the parameterless
        /// constructor, and Execute checks for that.
        /// </summary>
        private DoubleParameter _railingHeight;
        
        public override string Name => "PicketRailingTopRailOperation";
        public override string Description => "Create top rails for picket railings.";

        public double RailingHeight => _railingHeight.Value;
        
        public static Type[] RequiredDependencies() => new[] { typeof(BalconyBaseOperation) };

        public PicketRailingTopRailOperation()
        {
        }
        
        public PicketRailingTopRailOperation(FacadeCompositeOperation parentOperation, LayerUtils layerUtils)
        {
            LayerUtils = layerUtils;
            
            // The default is 1200, with bounds 0 and 10000; Execute multiplies this value by the Z
            // axis to get the rail's lift.
            _railingHeight = new DoubleParameter("Railing Height", "Railing Height", "The height of the balcony railing.", this, 1200, 0, 10000);
            
            ParentOperation = parentOperation;
        }

        public override List<IUIParameter> GetParameters()
        {
            return new List<IUIParameter>
            {
                _railingHeight
            };
        }

        protected override void ResetData()
        {
        }                

        protected override void Execute(FacadeZone context)
        {
            var balconyBaseOperation = this.GetDependency<BalconyBaseOperation>();
            if (balconyBaseOperation == null || _railingHeight == null)
            {
                ReportIssue(RebuildErrorCode.InvalidInput, "Picket top rail: missing required inputs.");
                return;
            }

            var hasGeometry = false;
            var failures = 0;
            // A rail radius of 25 is passed through the document-unit conversion; the tolerance is
            // used both for the pipe and for the shape signature.
            var topRailRadius = DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits(25);
            var tolerance = FacadeOperation.GetFacadeGeometryTolerance();
            var inputCount = balconyBaseOperation.FacadeBlockInstances.Count;
            var emitter = new FacadeBlockEmissionService(this, context);
            for (var iBlockInstance = 0; iBlockInstance < inputCount; iBlockInstance++)
            {
                var blockInstance = balconyBaseOperation.FacadeBlockInstances[iBlockInstance];
                // Instances with a negative DefinitionIndex count as failures before any edge is
                // looked up.
                if (blockInstance.DefinitionIndex < 0)
                {
                    failures++;
                    continue;
                }
                // For example, a height of 1200 gives the vector (0, 0, 1200), applied to the edge
                // in the base operation's frame before the instance transform.
                var shiftVector = Vector3d.ZAxis * _railingHeight.Value;
                var edgeIndex = blockInstance.InstanceIndex;
                if (edgeIndex < 0 || edgeIndex >= balconyBaseOperation.BalconyEdges.Count)
                {
                    // cannot generate geometry if the corresponding base Balcony curve is missing
                    failures++;
                    continue;
                }

                // The edge is duplicated so that Translate moves only this copy and not the curve
                // stored in the base operation.
                var shifted = balconyBaseOperation.BalconyEdges[edgeIndex]?.DuplicateCurve();
                if (shifted == null)
                {
                    failures++;
                    continue;
                }
                shifted.Translate(shiftVector);

                // The plane is taken from the lifted curve before the instance transform, and the
                // curve itself is never transformed by the instance.
                var localPlacementPlane = FacadeBlockEmissionService.BuildDeterministicPlacementPlane(shifted);
                // Plane is a value type, so transforming this copy leaves localPlacementPlane
                // unchanged for the signature and the geometry mapping below.
                var plane = localPlacementPlane;
                plane.Transform(blockInstance.Transform);
                var operationName = Name;
                // Length, radius and the edge's curve signature in its placement frame make up the
                // key, so only edges of the same shape share one definition.
                var topRailPayloadSignature = FacadeSignatureService.BuildKey(
                    operationName,
                    new[]
                    {
                        new FacadeSignatureParam("len", shifted.GetLength()),
                        new FacadeSignatureParam("r", topRailRadius),
                        new FacadeSignatureParam("shape", FacadeBlockEmissionService.BuildDeterministicCurveSignature(shifted, localPlacementPlane, tolerance))
                    });
                var emitResult = FacadeEmissionPipeline.EmitRawDefinitionInstance(
                    emitter,
                    topRailPayloadSignature,
                    plane,
                    () =>
                    {
                        // The pipe is built along the lifted curve with flat caps and the facade
                        // tolerance; if several breps come back, only the first one is kept.
                        var rawTopRails = Brep.CreatePipe(shifted, topRailRadius, false, PipeCapMode.Flat, false, tolerance, tolerance);
                        if (rawTopRails == null || rawTopRails.Length == 0)
                        {
                            return null;
                        }

                        var topRail = rawTopRails.FirstOrDefault();
                        if (topRail == null)
                        {
                            return null;
                        }

                        var localBrep = topRail.DuplicateBrep();
                        // Mapping from the placement plane to WorldXY makes the rail's geometry
                        // canonical, and the transformed plane then places it at the instance's
                        // location.
                        localBrep.Transform(Transform.PlaneToPlane(localPlacementPlane, Plane.WorldXY));

                        return new FacadeDefinitionPayload
                        {
                            LocalCanonicalBreps = new List<Brep> { localBrep },
                            DisplayTags = new List<string> { "metal" }
                        };
                    },
                    $"balcony_instance_{iBlockInstance}",
                    true);
                // A failed emission adds one failure and moves on to the next instance.
                if (!emitResult.Emitted)
                {
                    failures++;
                    continue;
                }
                hasGeometry = true;
            }

            // Partial failures still count as success, and with zero inputs the issue flag is
            // cleared.
            if (inputCount > 0 && !hasGeometry)
            {
                ReportIssue(RebuildErrorCode.OperationFailed, "Picket top rail: no geometry generated.", $"inputs={inputCount}, failures={failures}");
                return;
            }

            SetHasIssue(false);
        }
    }
}
