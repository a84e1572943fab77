/*
 * Builds one box-shaped fin for each panel block instance from the PanelDivisionBaseOperation
 * dependency and emits it as a raw definition instance through the emission pipeline. Each
 * instance's definition index selects a start plane and a height. The start plane is shifted along
 * its Z axis by the negative offset. The fin is built in that shifted frame and mapped to world
 * XY, and a copy of the frame moved by the instance transform becomes the placement plane. Failed
 * instances are counted, and an issue is reported only when every instance fails.
 */
namespace GarriZo.Facade.Operations
{
    using GarriZo.Core.Validation;
    using GarriZo.Facade.Operation_Interfaces;
    using GarriZo.Parameter_Interfaces;
    using Rhino.Geometry;
    using System.Collections.Generic;

    /// <summary>
    /// Simple parametric fin creation operation that outputs one raw 3DM file per
    /// floorplate using raw definitions and placements.
    /// </summary>
    public class SimpleFinOperation : NonBaseOperation
    {
        private DoubleParameter? _width;         // Width of the fin
        private DoubleParameter? _depth;         // Depth of the fin
        private DoubleParameter? _offset;        // Offset in addition to contour amount

        public override string Name => "SimpleFinOperation";
        public override string Description => "Create fins along one edge of each glazing panel.";

        public static System.Type[] RequiredDependencies() => new[] { typeof(PanelDivisionBaseOperation) };

        public SimpleFinOperation() { }

        /// <summary>
        /// Only this constructor creates the parameters; the parameterless one leaves them null, so
        /// Execute would report missing inputs and return.
        /// </summary>
        public SimpleFinOperation(FacadeCompositeOperation parentOperation, LayerUtils layerUtils)
        {
            LayerUtils = layerUtils;

            _width = new DoubleParameter(
                "Width",
                "Width",
                "The width of the fins.",
                this,
                40.0,
                min: 0,
                max: 1000
            );

            _depth = new DoubleParameter(
                "Depth",
                "Depth",
                "The depth of the fins.",
                this,
                200.0,
                min: 0,
                max: 1000
            );

            _offset = new DoubleParameter(
                "Offset",
                "Offset",
                "The offset of the fins from the floorplate edge.",
                this,
                0.0,
                -1000.0,
                1000.0
            );

            ParentOperation = parentOperation;
        }

        public override List<IUIParameter> GetParameters() =>
        [
            _width,
            _depth,
            _offset,
        ];

        protected override void ResetData() { }

        protected override void Execute(FacadeZone context)
        {
            PanelDivisionBaseOperation? floorPlatesOp = GetDependency<PanelDivisionBaseOperation>();
            FacadeBlockEmissionService facadeBlocks = new(this, context);

            if (floorPlatesOp == null ||
                _width == null ||
                _depth == null ||
                _offset == null)
            {
                ReportIssue(RebuildErrorCode.InvalidInput, "Simple fin: missing required inputs.");
                return;
            }

            // The failure count only feeds the report detail; success of any single instance
            // decides whether the run counts as failed.
            bool anySuccess = false;
            int failed = 0;
            int total = floorPlatesOp.FacadeBlockInstances.Count;

            for (int floorIndex = 0; floorIndex < total; floorIndex++)
            {
                FacadeBlockInstance instance = floorPlatesOp.FacadeBlockInstances[floorIndex];
                int definitionIndex = instance.DefinitionIndex;

                // The index must be valid in both StartPlanes and Heights. An out-of-range
                // instance is counted as failed and skipped without stopping the loop.
                if (definitionIndex < 0 ||
                    definitionIndex >= floorPlatesOp.StartPlanes.Count ||
                    definitionIndex >= floorPlatesOp.Heights.Count)
                {
                    failed++;
                    continue;
                }

                Plane placementPlane = floorPlatesOp.StartPlanes[definitionIndex];
                // Plane is a struct, so this moves the local copy only and leaves the dependency's
                // stored start plane unchanged.
                placementPlane.Transform(instance.Transform);

                // Shift the placement plane by the offset (it should not matter if we apply the transform before or after the offset).
                placementPlane.Translate(placementPlane.ZAxis * -_offset.Value);

                double height = floorPlatesOp.Heights[definitionIndex];

                // A second copy that gets the offset but not the instance transform: the box is
                // built in this frame, so each definition stays independent of where its instance
                // is placed. With an offset of 10 the frame moves 10 units along -Z.
                Plane definitionPlane = floorPlatesOp.StartPlanes[definitionIndex];
                definitionPlane.Translate(definitionPlane.ZAxis * -_offset.Value);

                // Height, width, depth and offset all enter the key, so changing any of them
                // yields a different signature.
                string compilationKey = FacadeSignatureService.BuildKey(
                    Name,
                    new FacadeSignatureParam("h", height),
                    new FacadeSignatureParam("w", _width.Value),
                    new FacadeSignatureParam("d", _depth.Value),
                    new FacadeSignatureParam("off", _offset.Value));

                FacadeEmissionPipelineResult result = FacadeEmissionPipeline.EmitRawDefinitionInstance(
                    emitter: facadeBlocks,
                    signatureKey: compilationKey,
                    placementPlane: placementPlane,
                    payloadFactory: () =>
                    {
                        // For width 40 the fin spans -20..20 along the plane's X axis and
                        // 0..height along Y. For depth 200 it spans -200..0 along Z, extending
                        // against the plane normal, the same way a positive offset shifts the
                        // frame.
                        Box box = new(
                            definitionPlane,
                            new Interval(-_width.Value / 2, _width.Value / 2),
                            new Interval(0, height),
                            new Interval(-_depth.Value, 0)
                        );
                        Brep? finBrep = box.ToBrep();
                        if (finBrep == null)
                        {
                            // A null payload gives the pipeline nothing to emit; the loop then
                            // depends only on result.Emitted.
                            return null;
                        }

                        Brep localBrep = finBrep.DuplicateBrep();
                        // Mapping definitionPlane to WorldXY stores the fin relative to that
                        // frame's origin and axes; the placement plane passed above positions it
                        // in the model.
                        localBrep.Transform(Transform.PlaneToPlane(
                            definitionPlane,
                            Plane.WorldXY));

                        return new FacadeDefinitionPayload
                        {
                            LocalCanonicalBreps = new List<Brep> { localBrep },
                            DisplayTags = new List<string> { "metal" }
                        };
                    },
                    semanticSourceId: $"panel_instance_{floorIndex}"
                );

                if (!result.Emitted)
                {
                    failed++;
                }
                else
                {
                    anySuccess = true;
                }
            }

            // With no instances the error is skipped and the issue flag is cleared. Partial
            // failures also end with the flag cleared.
            if (total > 0 && !anySuccess)
            {
                ReportIssue(RebuildErrorCode.OperationFailed, "Simple fin: no geometry generated.", $"inputs={total}, failures={failed}");
                return;
            }

            SetHasIssue(false);
        }
    }
}
