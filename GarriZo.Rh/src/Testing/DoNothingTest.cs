/*
 * Baseline test step that changes nothing and returns a snapshot of the current state, using the
 * same screenshot and close-after-test settings as the other steps.
 */
using GarriZo.Testing;
using System.Drawing;
using System.Threading.Tasks;

namespace GarriZo.Testing
{
    public class DoNothingTest : TestBase
    {
        public DoNothingTest(string name, string timestamp, string path, string viewName = "")
                        : base(name, timestamp, captureScreenshot: true, includeControls: false, closeDocumentAfterTest:true, path, new Size(500, 500), viewName: viewName)
        {
        }

        public override Task<Snapshot> RunAsync()
        {
            // There is nothing to await, so the synchronous snapshot is wrapped in a completed
            // task.
            return Task.FromResult(PanelActions.TakeSnapshot(this));
        }
    }
}
