using GarriZo.Rh;
using GarriZo.Testing;
using System.Threading.Tasks;

namespace GarriZo.Testing
{
    /// <summary>
    /// Waits for the GarriZo UI panel to be ready after plugin initialization.
    /// </summary>
    public class RunGarriZoTest : TestBase
    {
        public RunGarriZoTest(string name, string timestamp, string path, string viewName = "")
            : base(name, timestamp, captureScreenshot: true, includeControls: false,
                   closeDocumentAfterTest: true, path, new System.Drawing.Size(500, 500), viewName)
        {
        }

        public override async Task<Snapshot> RunAsync()
        {
            // Wait until the UnifiedForm panel is open and both Massing and Facade designers are ready.
            await PanelActions.WaitForUiReadyAsync(GarriZo.Rh.GarriZoPlugin.Instance, 15000);

            return PanelActions.TakeSnapshot(this);
        }
    }
}
