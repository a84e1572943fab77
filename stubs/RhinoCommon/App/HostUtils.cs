// Stand-in for Rhino's RhinoCommon: application appearance settings and host facts.
using System.Collections.Generic;
using System.Drawing;

namespace Rhino.ApplicationSettings
{
    public enum PaintColor
    {
        PanelBackground = 12,
    }

    public static class AppearanceSettings
    {
        private static readonly Dictionary<PaintColor, Color> _paintColors = new Dictionary<PaintColor, Color>
        {
            { PaintColor.PanelBackground, SystemColors.Control },
        };

        public static Color GetPaintColor(PaintColor whichColor)
        {
            // Only PanelBackground has a colour, the system control colour; any other value gives
            // Color.Empty, unlike Rhino's configured colours.
            return _paintColors.TryGetValue(whichColor, out var c) ? c : Color.Empty;
        }
    }
}

namespace Rhino.Runtime
{
    public static class HostUtils
    {
        /// <summary>True when the panel background paint colour is dark.</summary>
        public static bool RunningInDarkMode
        {
            get
            {
                var c = ApplicationSettings.AppearanceSettings.GetPaintColor(ApplicationSettings.PaintColor.PanelBackground);
                return (0.2126 * c.R + 0.7152 * c.G + 0.0722 * c.B) / 255.0 < 0.5;
            }
        }
    }
}
