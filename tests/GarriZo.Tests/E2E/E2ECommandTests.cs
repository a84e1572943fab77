/*
 * One end-to-end run of the GarriZoE2ETest command in the host process against a LicenseServer
 * process. The test writes a 3dm document and a fixture JSON and passes their paths to the host
 * through environment variables. It then checks the printed output, the server log, the report
 * JSON and the snapshot files under the output root.
 */
using System;
using System.IO;
using System.Linq;
using GarriZo.Tests.Host;
using Newtonsoft.Json.Linq;
using Rhino;
using Rhino.Geometry;
using Xunit;
using UiThread = Rhino.Runtime.RhinoHost;

namespace GarriZo.Tests.E2E
{
    public class E2ECommandTests
    {
        [Fact]
        public void E2ETestCommand_FromTheHost_PassesADeniedLicenceFixtureAndWritesReportAndSnapshots()
        {
            // One fresh temporary folder holds the fixture, the document, the report and the
            // output root.
            string dir = HostRun.NewSettingsHome();
            string output = Path.Combine(dir, "out");
            string reportPath = Path.Combine(dir, "reports", "report.json");
            // The fixture's document, beside it under the fixture's name: one box as the podium input.
            Guid podium = UiThread.Invoke(() =>
            {
                // The document is built and written on Rhino's UI thread through RhinoHost.Invoke,
                // and only the box id comes back to the test thread.
                var doc = RhinoDoc.Create(null);
                Guid id = doc.Objects.AddBrep(new BoundingBox(new Point3d(0, 0, 0), new Point3d(20, 10, 9)).ToBrep());
                doc.WriteFile(Path.Combine(dir, "denied.3dm"), null);
                doc.Dispose();
                return id;
            });
            string fixture = Path.Combine(dir, "denied.fixture.json");
            // The fixture names the box as the podium input, leaves towers out and marks the
            // licence as expected to be denied.
            File.WriteAllText(fixture, new JObject
            {
                ["massing"] = new JObject { ["podium_input_guid"] = podium.ToString(), ["include_towers"] = false },
                ["options"] = new JObject { ["expect_license_denied"] = true },
            }.ToString());

            string printed;
            using (var server = new LicenseServerProcess(window: 1))
            {
                // These variables are set in the test process; the host inherits them because
                // ProcessStartInfo copies the current environment when StartMono builds it.
                Environment.SetEnvironmentVariable("GARRIZO_E2E_FIXTURE_PATH", fixture);
                Environment.SetEnvironmentVariable("GARRIZO_E2E_OUTPUT_ROOT", output);
                Environment.SetEnvironmentVariable("GARRIZO_E2E_REPORT_PATH", reportPath);
                Environment.SetEnvironmentVariable("GARRIZO_E2E_EXPECT_LICENSE_ERROR", "License confirmation expired. Please try again.");
                try
                {
                    printed = HostRun.RunCommand("GarriZoE2ETest", server.Url, null);
                }
                finally
                {
                    // Clearing them in finally keeps later host runs in this process from picking
                    // up this fixture.
                    foreach (var name in new[] { "GARRIZO_E2E_FIXTURE_PATH", "GARRIZO_E2E_OUTPUT_ROOT", "GARRIZO_E2E_REPORT_PATH", "GARRIZO_E2E_EXPECT_LICENSE_ERROR" })
                        Environment.SetEnvironmentVariable(name, null);
                }
                Assert.Contains("GET /user_exists/", server.Log);
            }

            Assert.Contains("Command GarriZoE2ETest: Success", printed);
            Assert.True(File.Exists(reportPath), printed);
            var report = JObject.Parse(File.ReadAllText(reportPath));
            Assert.True((bool)report["passed"], report.ToString());
            Assert.Equal(Path.Combine(dir, "denied.3dm"), (string)report["document"]);
            // Only each test name's prefix before the first underscore is compared, in report
            // order.
            var tests = report["tests"].Select(t => ((string)t["name"]).Split('_')[0]).ToArray();
            Assert.Equal(new[] { "DoNothing", "OpenDocPanel", "EnsureLicenseDenied", "CloseGarriZo" }, tests);
            // Index 2 is the EnsureLicenseDenied entry from the list just checked.
            var denied = report["tests"][2];
            Assert.Contains("License confirmation expired. Please try again.", (string)denied["formData"]["LicensePrompt"]);
            // Each test's snapshot lies in the run's folder under the output root.
            string runDir = Path.Combine(output, "R7_" + (string)report["timestamp"]);
            foreach (var test in report["tests"])
            {
                // Single requires exactly one form-data file per test, and that file must exist in
                // the run folder.
                string formData = test["files"].Select(f => (string)f).Single(f => f.EndsWith("_FormData.json"));
                Assert.True(File.Exists(Path.Combine(runDir, formData)));
            }
            // The denied test's first listed file is read as JSON, and its UiState must be
            // license_required.
            Assert.Equal("license_required", (string)JObject.Parse(File.ReadAllText(Path.Combine(runDir, (string)denied["files"][0])))["UiState"]);
        }
    }
}
