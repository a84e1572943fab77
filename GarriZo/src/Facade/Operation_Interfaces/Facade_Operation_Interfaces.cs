/*
 * Classifies facade operations into the Plate, Glazing or Offset category, and defines plain data
 * holders for block definitions, their placed instances, links from instances to a semantic source
 * id, emission results and definition payloads. Classification is a single static method with no
 * shared state. The data classes hold only settable properties and no behavior. They refer to one
 * another through integer DefinitionIndex and InstanceIndex values rather than object references.
 */
using System;
using Rhino.Display;
using Rhino.Geometry;
using GarriZo.Facade.Operations;
using System.Collections.Generic;

namespace GarriZo.Facade.Operation_Interfaces
{
    /// <summary>
    /// Shared helpers for facade operations.
    /// </summary>
    public static class FacadeOperationHelpers
    {
        /// <summary>
        /// Determines the <see cref="OpType"/> for a <see cref="FacadeOperation"/> instance.
        /// This centralizes type-checking so callers don't duplicate the same `is` chain.
        /// Throws <see cref="ArgumentOutOfRangeException"/> when the operation type is unknown.
        /// </summary>
        public static OpType GetOpType(FacadeOperation op)
        {
            // The checks run from top to bottom and the first match wins. If one listed class
            // derives from another, its position therefore decides which category it gets. A type
            // that matches no check reaches the throw at the end.
            if (op is CreateFloorPlateBlockOperation) return OpType.Plate;
            if (op is CreateRoofBlockOperation) return OpType.Plate;
            if (op is MultiBalconyOperation) return OpType.Plate;
            if (op is PicketRailingOperation) return OpType.Plate;
            if (op is PicketRailingTopRailOperation) return OpType.Plate;
            if (op is PlateOffsetBlockBalcony) return OpType.Plate;
            if (op is SimpleRailingBlockOperation) return OpType.Plate;

            if (op is DivideWidthBlockOperation) return OpType.Glazing;
            if (op is DivideWidthAlternatingOperation) return OpType.Glazing;
            if (op is DivideWidthDynamicOperation) return OpType.Glazing;
            if (op is PlanDynamicGlazingGridOperation) return OpType.Glazing;
            if (op is GenerateWindowFramesFromGridPlanOperation) return OpType.Glazing;
            if (op is GenerateSolidExtrusionFromGridPlanOperation) return OpType.Glazing;
            if (op is SimpleFinOperation) return OpType.Glazing;
            if (op is SimpleMullionsBlockOperation) return OpType.Glazing;

            if (op is OffsetGridOperation) return OpType.Offset;
            if (op is OffsetGridCumulativeShiftOperation) return OpType.Offset;
            if (op is OffsetDynamicGridOperation) return OpType.Offset;
            if (op is OffsetHorizontalElements) return OpType.Offset;
            if (op is OffsetSimplePanelOperation) return OpType.Offset;
            if (op is OffsetVerticalColumns) return OpType.Offset;

            // A null op matches none of the checks, so op.GetType() then throws a
            // NullReferenceException instead of this exception.
            throw new ArgumentOutOfRangeException(nameof(op), op.GetType(), "Unknown facade operation type");
        }
    }

    public sealed class FacadeBlockDefinition
    {
        public int DefinitionIndex { get; set; }
        public int LegacyBlockTransformIndex { get; set; }
        public int RhinoDefinitionId { get; set; }
        public string DefinitionName { get; set; }
        public string DefinitionKey { get; set; }
        /// <summary>
        /// Both lists start empty, so callers can add to them without a null check.
        /// FacadeDefinitionPayload below has no such initializers, and its lists stay null until
        /// they are set.
        /// </summary>
        public List<Brep> LocalCanonicalBreps { get; set; } = new List<Brep>();
        public List<string> DisplayTags { get; set; } = new List<string>();
    }

    public sealed class FacadeBlockInstance
    {
        public int InstanceIndex { get; set; }
        public int DefinitionIndex { get; set; }
        /// <summary>
        /// Transform is a value type, so if it is never set it holds the all-zero matrix rather
        /// than the identity.
        /// </summary>
        public Transform Transform { get; set; }
    }

    public sealed class FacadeInstanceLink
    {
        public int InstanceIndex { get; set; }
        public int DefinitionIndex { get; set; }
        public string SemanticSourceId { get; set; }
    }

    public sealed class FacadeBlockEmissionResult
    {
        public int DefinitionIndex { get; set; }
        public int InstanceIndex { get; set; }
        public bool IsCacheHit { get; set; }
    }

    public sealed class FacadeDefinitionPayload
    {
        public string DefinitionKey { get; set; }
        public List<Brep> LocalCanonicalBreps { get; set; }
        public List<string> DisplayTags { get; set; }
    }
}
