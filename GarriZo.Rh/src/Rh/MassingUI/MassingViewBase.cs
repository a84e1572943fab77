/*
 * Gives massing objects a highlightable view tied to the massing designer's display conduit.
 */
using GarriZo.Visualization;

using Rhino;
using Rhino.Display;
using Rhino.Geometry;

using static GarriZo.Rh.GarriZoPlugin;

namespace GarriZo.Rh.MassingUI
{
    public class MassingViewBase
        : HighlightableViewBase
    {
        protected MassingViewBase(GarriZoBase massingBase)
            : base(massingBase, "MassingViewBase", () => Instance.MassingDesigner?.Conduit)
        { }
    }
}
