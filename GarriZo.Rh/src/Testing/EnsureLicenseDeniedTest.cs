/*
 * Reads the sign-in account and the expected denial text from environment variables, falling back
 * to built-in values. It hands both to PanelActions.EnsureLicenseDeniedAsync, which signs in and
 * waits for the license prompt to show that text. It snapshots the result.
 */
using GarriZo.Rh;
using GarriZo.Testing;
using System;
using System.Threading.Tasks;

namespace GarriZo.Testing
{
    /// <summary>
    /// Ensures sign-in is denied and the license prompt shows the expected error message.
    /// </summary>
    public class EnsureLicenseDeniedTest : TestBase
    {
        public EnsureLicenseDeniedTest(string name, string timestamp, string path, string viewName = "")
            : base(name, timestamp, captureScreenshot: true, includeControls: false,
                   closeDocumentAfterTest: true, path, new System.Drawing.Size(500, 500), viewName)
        {
        }

        public override async Task<Snapshot> RunAsync()
        {
            // GARRIZO_E2E_LICENSE_EMAIL is the same variable the licensed test reads, so one
            // setting drives both. Without it, a fixed test address is used.
            var email = Environment.GetEnvironmentVariable("GARRIZO_E2E_LICENSE_EMAIL") ?? "user1_1@example.com";
            // The message only has to appear somewhere in the prompt, ignoring case, so a shorter
            // substring also matches.
            var expectedMessage = Environment.GetEnvironmentVariable("GARRIZO_E2E_EXPECT_LICENSE_ERROR")
                ?? "No license seats are currently available.";

            // A denial that never shows within 15 seconds surfaces as a TimeoutException and fails
            // the test.
            await PanelActions.EnsureLicenseDeniedAsync(
                GarriZoPlugin.Instance,
                email,
                expectedMessage,
                timeoutMs: 15000);

            return PanelActions.TakeSnapshot(this);
        }
    }
}
