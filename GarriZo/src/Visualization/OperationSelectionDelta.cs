using System.Drawing;
using Rhino.Geometry;

namespace GarriZo.Visualization
{
    /// <summary>
    /// Payload passed to the conduit when an operation succeeds and produces a geometry delta.
    ///
    /// The host is responsible for populating this object as part of the operation pipeline.
    ///
    /// Minimum data: <see cref="PreBrep"/> and <see cref="PostBrep"/> must both be non-null
    /// and valid.
    /// </summary>
    public sealed class OperationSelectionDelta
    {
        /// <summary>
        /// Both breps are required; the payload itself does not check for null or validity.
        /// </summary>
        public Brep PreBrep { get; set; }
        public Brep PostBrep { get; set; }
        /// <summary>
        /// Only carried here; how a fast diff differs is decided by the consumer.
        /// </summary>
        public bool PreferFastDiff { get; set; }

        /// <summary>Diff tint color. Defaults to cyan.</summary>
        public Color Color { get; set; } = Color.FromArgb(0x17, 0xbe, 0xcf);
    }
}
