/*
 * Six licence flows run against a LicenseServer process. L1 to L3 and L6 start the host with typed
 * lines and check the printed view, the server's request log and the settings file. L4 builds the
 * plug-in in this process and calls its private restore step and its sign-out directly. L5 starts
 * the host before any server listens on its port, starts a server on that port, then exits the
 * host.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using GarriZo.Rh;
using GarriZo.Tests.Host;
using Xunit;

namespace GarriZo.Tests.Licence
{
    /// <summary>
    /// The licence jobs L1-L6 against the licence server stand-in, which refuses every licence.
    /// Where a person reaches a job, it runs through the host's start with lines on its standard
    /// input; L4 needs a session the stand-in never grants, so it runs on the plug-in's own sign-out
    /// call.
    /// </summary>
    public class LicenceJobTests
    {
        private const string StoredToken = "stored-token";
        private const string StoredTokenInUrl = "c3RvcmVkLXRva2Vu"; // base64 of "stored-token", as the plug-in sends it
        /// <summary>
        /// These flags find the plug-in's private instance method RestorePersistedLicenseSession.
        /// </summary>
        private static readonly BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;

        [Fact]
        public void L1_SignInByEmail_StaysPendingUntilTheConfirmationWindowPasses()
        {
            using (var server = new LicenseServerProcess(window: 1))
            {
                string home = HostRun.NewSettingsHome();
                // An empty sign-in, an invalid address and a valid one are each submitted in turn.
                var output = HostRun.Run(server.Url, home, "click Sign In", "type 1 someone", "click Sign In", "type 1 someone@example.com", "click Sign In");

                Assert.Contains("Enter a valid email address.", output);
                Assert.Contains("License sign-in request was rejected by the server.", output);
                // Only text after the last sign-in click is checked, so these assertions describe
                // the final view.
                var last = output.Substring(output.LastIndexOf("» click Sign In", StringComparison.Ordinal));
                Assert.Contains("License confirmation expired. Please try again.", last);
                Assert.Contains("[Sign In]", last);
                // The server may log requests after the host has printed, so the log is awaited
                // rather than read once.
                WaitForLog(server, "GET /license/");
                Assert.Contains("GET /user_exists/", server.Log);
                // The poll id comes from its first 202 answer, and the same id must later be
                // answered 410.
                string pollId = Regex.Match(server.Log, @"GET /check_longpull_status/(\w+) -> 202").Groups[1].Value;
                Assert.NotEmpty(pollId);
                WaitForLog(server, $"GET /check_longpull_status/{pollId} -> 410");
                // A session that was never granted leaves no token in the settings file.
                Assert.DoesNotContain("LicenseToken", ReadSettings(home));
            }
        }

        [Fact]
        public void L2_CancelAPendingSignIn_PostsCancelLongpullAndThePollEndsCancelled()
        {
            using (var server = new LicenseServerProcess())
            {
                var output = HostRun.Run(server.Url, null, "type 1 someone@example.com", "click Sign In", "click Cancel");

                // After Cancel the view keeps the typed address in field 1.
                var last = output.Substring(output.LastIndexOf("» click Cancel", StringComparison.Ordinal));
                Assert.Contains("License sign-in cancelled.", last);
                Assert.Contains("<1: someone@example.com>", last);
                // The cancelled id is taken from the POST, and that id's pending poll must then
                // end with 409.
                string pollId = Regex.Match(server.Log, @"POST /cancel_longpull/(\w+) -> 200").Groups[1].Value;
                Assert.NotEmpty(pollId);
                WaitForLog(server, $"GET /check_longpull_status/{pollId} -> 409");
            }
        }

        [Fact]
        public void L3_StoredSession_IsValidatedAtLoadAndClearedWhenRefused()
        {
            using (var server = new LicenseServerProcess())
            {
                // The host starts with a seeded session and one "show" line.
                string home = SeedStoredSession();
                var output = HostRun.Run(server.Url, home, "show");

                var last = output.Substring(output.LastIndexOf("» show", StringComparison.Ordinal));
                Assert.Contains("GarriZo requires an active license", last);
                Assert.Contains("[Sign In]", last);
                // Once the 401 refusal is handled, the restoring message is gone from the final
                // view.
                Assert.DoesNotContain("Restoring your saved GarriZo license session", last);
                WaitForLog(server, "POST /validate_token -> 401");
                Assert.Contains("Closed.", output);
                string settings = ReadSettings(home);
                Assert.DoesNotContain("LicenseToken", settings);
                Assert.DoesNotContain("LicenseEmail", settings);
                // A refused session holds no seat, so shutdown releases none.
                Assert.DoesNotContain("client_suspend", server.Log);
            }
        }

        [Fact]
        public async Task L4_SignOut_OnAHeldStoredSession_ReachesTheServerAndClearsTheSession()
        {
            using (var server = new LicenseServerProcess())
            using (PluginAt(server.Url, out var plugin))
            {
                // The settings are written in process, under the same keys SeedStoredSession
                // writes to file.
                plugin.Settings.SetString("LicenseEmail", "someone@example.com");
                plugin.Settings.SetString("LicenseToken", StoredToken);
                plugin.Settings.SetString("LicenseExpiryUtc", DateTime.UtcNow.AddDays(30).ToString("O"));
                // The plug-in's load step: the stored session is held, pending validation.
                typeof(GarriZoPlugin).GetMethod("RestorePersistedLicenseSession", Private).Invoke(plugin, null);
                // Right after the restore step, the session is held as pending and carries the
                // stored token.
                Assert.True(plugin.IsRestoringPersistedLicenseSession);
                Assert.Equal(StoredToken, plugin.LicenseToken?.Token);

                await plugin.SignOutLicenseAsync(CancellationToken.None);

                // The sign-out request carries the URL form of the stored token.
                WaitForLog(server, $"GET /client_sign_out/{StoredTokenInUrl} -> 200");
                Assert.Null(plugin.LicenseToken);
                Assert.Null(plugin.LicensedEmail);
                // Both the in-memory session and the stored keys are cleared.
                Assert.Null(plugin.Settings.GetString("LicenseToken", null));
                Assert.Null(plugin.Settings.GetString("LicenseExpiryUtc", null));
            }
        }

        [Fact]
        public void L5_Shutdown_ReleasesTheSeatOfAStoredSessionStillPending()
        {
            // Rhino starts while the licence server is down: the stored session stays pending. The
            // server comes back, the person closes Rhino: the seat is released on the held token.
            int port = LicenseServer.Program.FreePort();
            string home = SeedStoredSession();
            using (var host = HostRun.StartMono("RhinoHost.exe", "GarriZo", $"http://127.0.0.1:{port}", home))
            {
                var error = host.StandardError.ReadToEndAsync();
                // Lines are read up to the "Plug-in data:" line on a task, so the wait for the
                // first panel can be bounded at 60 seconds.
                var shown = Task.Run(() =>
                {
                    var text = new System.Text.StringBuilder();
                    for (string line; (line = host.StandardOutput.ReadLine()) != null && !line.StartsWith("Plug-in data:");)
                        text.AppendLine(line);
                    return text.ToString();
                });
                Assert.True(shown.Wait(60000), "the host did not show its panel");
                Assert.Contains("Restoring your saved GarriZo license session", shown.Result);

                // The server is started on the same port only after the first panel has shown.
                using (var server = new LicenseServerProcess(port))
                {
                    // "exit" is typed and input closed while the server is up, so the shutdown
                    // requests reach it.
                    host.StandardInput.WriteLine("exit");
                    host.StandardInput.Close();
                    var rest = host.StandardOutput.ReadToEndAsync();
                    Assert.True(host.WaitForExit(60000), "the host did not finish");
                    Assert.Contains("Closed.", rest.Result);
                    WaitForLog(server, $"POST /client_suspend/{StoredTokenInUrl} -> 200");
                    // Only the suspend request arrived; no validation was made after start.
                    Assert.DoesNotContain("validate_token", server.Log);
                }
            }

            // Suspending is not signing out: the session stays stored for the next start.
            Assert.Contains(StoredToken, ReadSettings(home));
        }

        [Fact]
        public void L6_NothingListening_ShowsTheServerUnavailable()
        {
            // A free port with no server started on it.
            var output = HostRun.Run($"http://127.0.0.1:{LicenseServer.Program.FreePort()}", null, "type 1 someone@example.com", "click Sign In");

            // The first panel, before the first "Plug-in data:" line, already shows the server
            // unavailable.
            var first = output.Substring(0, output.IndexOf("Plug-in data:", StringComparison.Ordinal));
            Assert.Contains("License server unavailable", first);
            var last = output.Substring(output.LastIndexOf("» click Sign In", StringComparison.Ordinal));
            Assert.Contains("License server unavailable", last);
            Assert.Contains("Cannot reach the licensing server right now. Check your connection and try again.", last);
            Assert.Contains("The license server is unavailable right now. Please try again.", last);
            Assert.Contains("[Sign In]", last);
        }

        /// <summary>
        /// Under the settings home given to the host as XDG_CONFIG_HOME.
        /// </summary>
        private static string SettingsFile(string home) => Path.Combine(home, "Rhino", "Plug-ins", "GarriZo.Rh", "settings.json");

        /// <summary>
        /// An empty string when the file was never written, so DoesNotContain checks pass for it.
        /// </summary>
        private static string ReadSettings(string home) => File.Exists(SettingsFile(home)) ? File.ReadAllText(SettingsFile(home)) : string.Empty;

        /// <summary>A session in the plug-in's Settings file, under the keys the plug-in reads, with an expiry a month ahead.</summary>
        private static string SeedStoredSession()
        {
            string home = HostRun.NewSettingsHome();
            // The folder is created first because WriteAllText does not create folders.
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile(home)));
            File.WriteAllText(SettingsFile(home), Newtonsoft.Json.JsonConvert.SerializeObject(new
            {
                LicenseEmail = "someone@example.com",
                LicenseToken = StoredToken,
                LicenseExpiryUtc = DateTime.UtcNow.AddDays(30).ToString("O"),
            }));
            return home;
        }

        /// <summary>
        /// The log is polled every 50 ms for up to 10 seconds, and the final Contains fails the
        /// test with the log in its message.
        /// </summary>
        private static void WaitForLog(LicenseServerProcess server, string text)
        {
            var deadline = DateTime.UtcNow.AddSeconds(10);
            while (!server.Log.Contains(text) && DateTime.UtcNow < deadline)
                Thread.Sleep(50);
            Assert.Contains(text, server.Log);
        }

        /// <summary>
        /// A plug-in pointed at the stand-in, as GARRIZO_LICENSE_BASE_URL points Rhino's; the
        /// address and the plug-in instance other tests may hold come back on Dispose.
        /// </summary>
        private static IDisposable PluginAt(string url, out GarriZoPlugin plugin)
        {
            // The old address and the current Instance are captured before a new plug-in is
            // constructed.
            string before = Environment.GetEnvironmentVariable("GARRIZO_LICENSE_BASE_URL");
            var instance = GarriZoPlugin.Instance;
            // The address is set before construction, so the new plug-in is made with the test
            // server's URL.
            Environment.SetEnvironmentVariable("GARRIZO_LICENSE_BASE_URL", url);
            // Rhino's Eto platform is up before any plug-in is made; a thread that asked for it
            // earlier would keep finding none.
            Rhino.Runtime.HeadlessEto.Start();
            plugin = new GarriZoPlugin();
            // Disposing puts back the old address and, through reflection on the Instance
            // property, the old plug-in.
            return new Restore(() =>
            {
                Environment.SetEnvironmentVariable("GARRIZO_LICENSE_BASE_URL", before);
                typeof(GarriZoPlugin).GetProperty(nameof(GarriZoPlugin.Instance)).SetValue(null, instance);
            });
        }

        /// <summary>
        /// Runs the given action when disposed.
        /// </summary>
        private sealed class Restore : IDisposable
        {
            private readonly Action _undo;

            public Restore(Action undo)
            {
                _undo = undo;
            }

            public void Dispose() => _undo();
        }
    }
}
