using System.Drawing;
using Rhino.Geometry;

namespace GarriZo.Visualization
{
    /// <summary>
    /// One linear dimension to draw in model space: extension lines and a dimension line,
    /// plus a label at <see cref="LabelPoint"/>.
    /// </summary>
    public sealed class ConduitDimensionSegment
    {
        public int CameraPairSide { get; set; }
        public bool CameraPairSelectLeftmost { get; set; }

        /// <summary>
        /// Unset lines and points mark parts that have not been filled in yet; drawing code can
        /// test IsValid to skip them.
        /// </summary>
        public Line DimensionLine { get; set; } = Line.Unset;
        public Line ExtensionA { get; set; } = Line.Unset;
        public Line ExtensionB { get; set; } = Line.Unset;
        public string Label { get; set; } = string.Empty;
        /// <summary>
        /// The label is placed at this point rather than derived from the dimension line.
        /// </summary>
        public Point3d LabelPoint { get; set; } = Point3d.Unset;
        public Color Color { get; set; } = Color.DodgerBlue;

        /// <summary>Text height in document units.</summary>
        public double TextHeight { get; set; } = DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits(1400.0);

        /// <summary>
        /// Stable key for one camera-aligned pair (e.g. <c>"1:2"</c>); empty when the segment is not part of a pair.
        /// </summary>
        public string CameraPairKey { get; set; } = string.Empty;

        /// <summary>Gap midpoint on the stack axis (camera-pair dimensions only).</summary>
        public Point3d CameraPairOrigin { get; set; } = Point3d.Unset;

        /// <summary>
        /// Like CameraPairOrigin, these are only meaningful when CameraPairKey is non-empty.
        /// </summary>
        public Vector3d CameraPairAxis { get; set; } = Vector3d.Unset;
        public Vector3d CameraPairNormal { get; set; } = Vector3d.Unset;
    }
}
