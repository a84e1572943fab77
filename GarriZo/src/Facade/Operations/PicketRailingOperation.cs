/*
 * For each block instance produced by the balcony base operation, this code copies the balcony
 * edge that the instance points to and moves it into the instance's placement. It then divides the
 * edge at a fixed spacing and emits one vertical cylinder picket at each division point. Every
 * picket built in a run gets the same signature, made from height, spacing and radius, so they can
 * all share one definition and differ only in their placement plane. Failed instances and points
 * are counted and skipped. An issue is reported only when there were inputs but nothing was
 * emitted.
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
    public class PicketRailingOperation : BaseOperation
    {
        /// <summary>
        /// Only the two-argument constructor creates this, so it is null after the parameterless
        /// constructor, and Execute checks for that.
        /// </summary>
        private DoubleParameter _railingHeight;
        
        public override string Name => "PicketRailingOperation";
        public override string Description => "Create picket railings along balcony edges.";

        public double RailingHeight => _railingHeight.Value;
        
        /// <summary>
        /// Execute reads BalconyEdges and FacadeBlockInstances from this dependency.
        /// </summary>
        public static Type[] RequiredDependencies() => new[] { typeof(BalconyBaseOperation) };

        public override IEnumerable<object> UniquenessKeys => Array.Empty<object>();

        public PicketRailingOperation()
        {
        }
        
        public PicketRailingOperation(FacadeCompositeOperation parentOperation, LayerUtils layerUtils)
        {
            LayerUtils = layerUtils;
            
            // The default is 1200, with bounds 0 and 10000, and Execute passes the value straight
            // in as the cylinder height.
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

        protected override int CheckUniqueness(object candidateKey, double tolerance)
        {
            return -1;
        }

        protected override void Execute(FacadeZone context)
        {
            var balconyBaseOperation = this.GetDependency<BalconyBaseOperation>();
            if (balconyBaseOperation == null || _railingHeight == null)
            {
                ReportIssue(RebuildErrorCode.InvalidInput, "Picket railing: missing required inputs.");
                return;
            }

            var tolerance = FacadeOperation.GetFacadeGeometryTolerance();
            var hasGeometry = false;
            var failures = 0;
            // The picket spacing of 200 and the radius of 25 are passed through the document-unit
            // conversion before they are used.
            var spacing = DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits(200);
            var picketRadius = DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits(25);
            var inputCount = balconyBaseOperation.FacadeBlockInstances.Count;
            var emitter = new FacadeBlockEmissionService(this, context);
            for (var iBlockInstance = 0; iBlockInstance < inputCount; iBlockInstance++)
            {
                var blockInstance = balconyBaseOperation.FacadeBlockInstances[iBlockInstance];
                // InstanceIndex selects the balcony edge for this instance; an index outside
                // BalconyEdges counts as a failure and skips the instance.
                var edgeIndex = blockInstance.InstanceIndex;
                if (edgeIndex < 0 || edgeIndex >= balconyBaseOperation.BalconyEdges.Count)
                {
                    // cannot generate geometry if the corresponding base Balcony curve is missing
                    failures++;
                    continue;
                }

                // The edge is duplicated so that the transform below changes only this copy and
                // not the curve stored in the base operation.
                var balconyEdge = balconyBaseOperation.BalconyEdges[edgeIndex]?.DuplicateCurve();
                if (balconyEdge == null)
                {
                    failures++;
                    continue;
                }
                // The edge is moved into the instance's placement before it is divided, so the
                // division points already lie where the instance sits.
                balconyEdge.Transform(blockInstance.Transform);

                // With the ends included, an edge of length 1.0 and a spacing of 0.2 gives
                // parameters at 0, 0.2, 0.4, 0.6, 0.8 and 1.0, which is six pickets.
                var params_ = balconyEdge.DivideByLength(spacing, true);
                if (params_ == null || params_.Length == 0)
                {
                    failures++;
                    continue;
                }

                for (var iParam = 0; iParam < params_.Length; iParam++)
                {
                    var point = balconyEdge.PointAt(params_[iParam]);
                    // The Z-axis normal keeps each picket vertical whatever the direction of the
                    // edge.
                    var plane = new Plane(point, Vector3d.ZAxis);
                    var operationName = Name;
                    // None of the key inputs depend on the point or the edge, so every picket in
                    // this run gets the same key.
                    var picketPayloadSignature = FacadeSignatureService.BuildKey(
                        operationName,
                        new[]
                        {
                            new FacadeSignatureParam("h", _railingHeight.Value),
                            new FacadeSignatureParam("spacing", spacing),
                            new FacadeSignatureParam("r", picketRadius)
                        });
                    var emitResult = FacadeEmissionPipeline.EmitRawDefinitionInstance(
                        emitter,
                        picketPayloadSignature,
                        plane,
                        () =>
                        {
                            // The cylinder is built at the WorldXY origin as local geometry; the
                            // placement plane then puts each instance at its point, and
                            // ToBrep(true, true) caps both ends.
                            var brep = new Cylinder(new Circle(Plane.WorldXY, picketRadius), _railingHeight.Value).ToBrep(true, true);
                            if (brep == null)
                            {
                                return null;
                            }

                            return new FacadeDefinitionPayload
                            {
                                LocalCanonicalBreps = new List<Brep> { brep },
                                DisplayTags = new List<string> { "metal" }
                            };
                        },
                        $"balcony_instance_{iBlockInstance}",
                        true);
                    // A picket that is not emitted adds one failure, and the loop goes on to the
                    // next point instead of dropping the whole edge.
                    if (!emitResult.Emitted)
                    {
                        failures++;
                        continue;
                    }
                    hasGeometry = true;
                }
            }

            // Partial failures still count as success, and with zero inputs the issue flag is
            // cleared.
            if (inputCount > 0 && !hasGeometry)
            {
                ReportIssue(RebuildErrorCode.OperationFailed, "Picket railing: no geometry generated.", $"inputs={inputCount}, failures={failures}");
                return;
            }

            SetHasIssue(false);
        }
    }
}
