using GarriZo.Rh;
using GarriZo.Testing;
using System;
using System.Threading.Tasks;

namespace GarriZo.Testing
{
    /// <summary>
    /// Ensures the plugin is licensed by signing in through the unified panel.
    /// </summary>
    public class EnsureLicensedTest : TestBase
    {
        public EnsureLicensedTest(string name, string timestamp, string path, string viewName = "")
            : base(name, timestamp, captureScreenshot: true, includeControls: false,
                   closeDocumentAfterTest: true, path, new System.Drawing.Size(500, 500), viewName)
        {
        }

        public override async Task<Snapshot> RunAsync()
        {
            // GARRIZO_E2E_LICENSE_EMAIL picks the account; without it a fixed test address is
            // used.
            var email = Environment.GetEnvironmentVariable("GARRIZO_E2E_LICENSE_EMAIL") ?? "admin_1@example.com";
            await PanelActions.EnsureLicensedAsync(GarriZoPlugin.Instance, email, timeoutMs: 15000);

            return PanelActions.TakeSnapshot(this);
        }
    }
}
