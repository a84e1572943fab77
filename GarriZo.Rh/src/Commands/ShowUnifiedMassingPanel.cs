/*
 * Rhino command "GarriZo" that opens the unified form panel and flags the plugin as
 * command-activated.
 */
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.UI;
using GarriZo.Rh.Services;
using GarriZo.Rh;
using GarriZo.Rh.Forms;
using GarriZo.Execution;

namespace GarriZo.Commands
{
    public sealed class ShowUnifiedMassingPanel : Command
    {
        public override string EnglishName => "GarriZo";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // If the document's plugin data cannot be made readable, the panel is not opened and
            // the command reports Failure.
            if (!GarriZoPlugin.Instance.EnsureReadablePluginData(doc))
            {
                ReleaseConsole.WriteLine("GarriZo failed to initialize document data.");
                return Result.Failure;
            }
            GarriZoPlugin.Instance.CommandActivated = true;
            Panels.OpenPanel(typeof(UnifiedForm));
            return Result.Success;
        }
    }
}
