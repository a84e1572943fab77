/*
 * Test step that closes the UnifiedForm panel and waits until Rhino reports it hidden, then takes
 * a snapshot. The panel is closed only when the plugin has a current document and a form is held.
 * Otherwise the snapshot is taken with nothing closed.
 */
using GarriZo.Rh;
using GarriZo.Rh.Forms;
using GarriZo.Testing;
using System;
using System.Drawing;
using System.Threading.Tasks;

namespace GarriZo.Testing
{
    /// <summary>
    /// Closes the GarriZo UI panel.
    /// </summary>
    public class CloseGarriZoTest : TestBase
    {
        /// <summary>
        /// Each snapshot includes a 500×500 screenshot and no control dump, and the document is
        /// closed after the test.
        /// </summary>
        public CloseGarriZoTest(string name, string timestamp, string path, string viewName = "")
            : base(name, timestamp, captureScreenshot: true, includeControls: false, closeDocumentAfterTest: true, path, new System.Drawing.Size(500, 500), viewName)
        {
        }

        public override async Task<Snapshot> RunAsync()
        {
            // Close the GarriZo panel
            if (GarriZoPlugin.Instance?.CurrentDocument != null && PanelActions.UnifiedForm != null)
                await PanelActions.CloseAndWaitAsync(typeof(UnifiedForm));

            // The snapshot is taken whether or not a close happened, so the test also passes when
            // the panel was never open.
            return PanelActions.TakeSnapshot(this);
        }
    }
}
