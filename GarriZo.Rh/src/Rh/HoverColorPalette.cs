using System.Drawing;
using Eto.Drawing;

namespace GarriZo.Rh
{
    /// <summary>
    /// Shared viewport colors for hover actions and facade detach state.
    /// System.Drawing is for Rhino conduit and Color4f; Eto.Drawing is for Eto controls.
    /// </summary>
    internal static class HoverColorPalette
    {
        /// <summary>Remove / unlink danger cue.</summary>
        public static System.Drawing.Color Detach => System.Drawing.Color.Red;

        /// <summary>Relink ready cue.</summary>
        public static System.Drawing.Color Relink => System.Drawing.Color.LimeGreen;
    }
}
