/*
 * Passes the given model, a fixed name and a lazily read facade-designer conduit to
 * HighlightableViewBase.
 */
using Eto.Drawing;
using Eto.Forms;
using GarriZo.Visualization;
using GarriZo;
using GarriZo.Rh;

namespace GarriZo.Rh.FacadeUI
{
    public class FacadeViewBase : HighlightableViewBase
    {
        protected FacadeViewBase(GarriZoBase facadeBase)
            : base(facadeBase, "FacadeViewBase", () => GarriZoPlugin.Instance.FacadeDesigner?.Conduit)
        {
        }
    }

}
