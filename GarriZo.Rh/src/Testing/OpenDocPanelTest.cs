/*
 * Makes sure a known .3dm file is the active Rhino document before later steps run. It resolves
 * the path from an environment variable or a built-in default and fails early if the file is
 * missing. It skips the open when that file is already active. Otherwise it opens the file through
 * a scripted Rhino command and polls until the active document's path matches. Both path checks
 * compare normalized full paths without regard to case.
 */
using GarriZo.Testing;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace GarriZo.Testing
{
    public class OpenDocPanelTest : TestBase
    {
        public OpenDocPanelTest(string name, string timestamp, string path, string viewName = "")
            : base(name, timestamp, captureScreenshot: true, includeControls: false, closeDocumentAfterTest: true, path, new System.Drawing.Size(500, 500), viewName)
        {
        }

        public override async Task<Snapshot> RunAsync()
        {
            const string configuredPath = @"C:\Users\testuser\Documents\GarriZo_Testing\Testing_testing.3dm";
            // GARRIZO_E2E_TEST_FILE overrides the built-in path; a missing file fails the test
            // before anything is opened.
            var filePath = Environment.GetEnvironmentVariable("GARRIZO_E2E_TEST_FILE") ?? configuredPath;

            // Checking the file first turns a bad path into a clear FileNotFoundException instead
            // of a 60-second open timeout.
            if (!File.Exists(filePath))
                throw new FileNotFoundException("E2E test file was not found.", filePath);

            // Reopening an already active file is skipped, so repeated runs keep the same
            // document.
            if (IsExpectedDocumentOpen(filePath))
                return PanelActions.TakeSnapshot(this);

            // The plugin's own document is preferred. RhinoDoc.ActiveDoc is used only when the
            // plugin or its document is null.
            var activeDoc = GarriZo.Rh.GarriZoPlugin.Instance?.CurrentDocument ?? Rhino.RhinoDoc.ActiveDoc;
            // Marking the outgoing document unmodified before it is replaced by the open macro.
            if (activeDoc != null)
                activeDoc.Modified = false;

            // The leading "!" cancels any running command, and "-Open" runs Open in its
            // command-line form. The path is quoted so spaces survive.
            var macro = $"! _-Open _No \"{filePath}\" _Enter";
            // A false result means Rhino did not run the macro, which is different from the file
            // failing to load. The open itself is confirmed by the polling wait.
            var ok = await RhinoCommandRunner.RunAsync(macro, open: false);

            if (!ok)
                throw new InvalidOperationException($"Rhino failed to execute open macro: {macro}");

            await WaitForOpenDocumentAsync(filePath, 60000);

            return PanelActions.TakeSnapshot(this);
        }

        /// <summary>
        /// Polls every 100 ms until the active document's path equals the expected one, or throws
        /// after timeoutMs. A document without a saved path, such as a new untitled one, never
        /// matches.
        /// </summary>
        private static async Task WaitForOpenDocumentAsync(string expectedFilePath, int timeoutMs)
        {
            var sw = Stopwatch.StartNew();

            while (sw.ElapsedMilliseconds < timeoutMs)
            {
                var activeDoc = GarriZo.Rh.GarriZoPlugin.Instance?.CurrentDocument ?? Rhino.RhinoDoc.ActiveDoc;
                // GetFullPath normalizes both sides, so "C:\Tests\..\Files\a.3dm" matches
                // "c:\files\A.3DM".
                if (activeDoc != null
                    && !string.IsNullOrWhiteSpace(activeDoc.Path)
                    && string.Equals(System.IO.Path.GetFullPath(activeDoc.Path), System.IO.Path.GetFullPath(expectedFilePath), StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                await Task.Delay(100);
            }

            throw new TimeoutException("Timed out waiting for expected e2e document to finish opening.");
        }

        /// <summary>
        /// Uses the same document choice and path comparison as the wait loop. It returns false for
        /// no document or an unsaved one.
        /// </summary>
        private static bool IsExpectedDocumentOpen(string expectedFilePath)
        {
            var activeDoc = GarriZo.Rh.GarriZoPlugin.Instance?.CurrentDocument ?? Rhino.RhinoDoc.ActiveDoc;
            if (activeDoc == null || string.IsNullOrWhiteSpace(activeDoc.Path))
                return false;

            return string.Equals(System.IO.Path.GetFullPath(activeDoc.Path), System.IO.Path.GetFullPath(expectedFilePath), StringComparison.OrdinalIgnoreCase);
        }
    }
}
