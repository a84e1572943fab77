/*
 * Process helpers for the host tests. LicenseServerProcess starts LicenseServer.exe under mono,
 * collects its standard output into a shared log and waits until a loopback URL appears in it.
 * HostRun starts RhinoHost.exe the same way with a licence URL and a settings folder. It writes
 * the given lines to standard input, closes it and returns everything printed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace GarriZo.Tests.Host
{
    /// <summary>The licence server stand-in, started on a free loopback port for the tests that need it.</summary>
    public sealed class LicenseServerProcess : IDisposable
    {
        private readonly Process _process;
        private readonly StringBuilder _log = new StringBuilder();

        public LicenseServerProcess(int port = 0, int? window = null)
        {
            // The server gets the port alone, or the port and the window value when one is given;
            // port 0 is the default.
            _process = HostRun.StartMono("LicenseServer.exe", window == null ? port.ToString() : $"{port} {window}");
            // Output lines arrive on another thread, so every access to the log takes a lock on
            // the builder.
            _process.OutputDataReceived += (s, e) => { lock (_log) _log.AppendLine(e.Data); };
            _process.BeginOutputReadLine();
            // The log is polled every 50 ms for up to 30 seconds until it shows a loopback URL.
            var deadline = DateTime.UtcNow.AddSeconds(30);
            while (Url == null && DateTime.UtcNow < deadline)
            {
                Thread.Sleep(50);
                Url = Regex.Match(Log, @"http://127\.0\.0\.1:\d+").Value is var url && url.Length > 0 ? url : null;
            }

            // Construction fails the test if no URL was printed in time.
            Assert.NotNull(Url);
        }

        public string Url { get; }
        public string Log { get { lock (_log) return _log.ToString(); } }

        public void Dispose()
        {
            // Kill throws if the process has already exited; the catch keeps Dispose from
            // throwing.
            try { _process.Kill(); } catch { }
        }
    }

    /// <summary>Runs the host example, the program's start, with lines on its standard input as a person's hand.</summary>
    public static class HostRun
    {
        /// <summary>
        /// Executables are resolved in, and run from, the test assembly's own folder.
        /// </summary>
        public static string Dir => Path.GetDirectoryName(typeof(HostRun).Assembly.Location);

        public static Process StartMono(string exe, string arguments, string licenseUrl = null, string settingsHome = null)
        {
            var info = new ProcessStartInfo("mono", $"\"{Path.Combine(Dir, exe)}\" {arguments}")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = Dir,
            };
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            // Without a given settings folder, each start gets a fresh one, so no settings carry
            // over between runs.
            info.EnvironmentVariables["XDG_CONFIG_HOME"] = settingsHome ?? NewSettingsHome();
            // Without a given licence URL, the host is pointed at a fixed loopback address.
            info.EnvironmentVariables["GARRIZO_LICENSE_BASE_URL"] = licenseUrl ?? "http://127.0.0.1:9";
            return Process.Start(info);
        }

        /// <summary>
        /// Each call creates a distinct folder under the temp path, named by a new GUID with no
        /// dashes.
        /// </summary>
        public static string NewSettingsHome() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "garrizo-tests", Guid.NewGuid().ToString("N"))).FullName;

        /// <summary>Starts the host with the GarriZo command, types the lines, and returns all it printed.</summary>
        public static string Run(string licenseUrl, string settingsHome, params string[] lines) =>
            RunCommand("GarriZo", licenseUrl, settingsHome, lines);

        /// <summary>Starts the host with the given command, types the lines, and returns all it printed.</summary>
        public static string RunCommand(string command, string licenseUrl, string settingsHome, params string[] lines)
        {
            using (var host = StartMono("RhinoHost.exe", command, licenseUrl, settingsHome))
            {
                // Standard error is drained asynchronously from the start, so a full error pipe
                // cannot stall the host.
                var error = host.StandardError.ReadToEndAsync();
                foreach (var line in lines)
                    host.StandardInput.WriteLine(line);
                // Closing standard input tells the host there are no more lines.
                host.StandardInput.Close();
                var output = host.StandardOutput.ReadToEndAsync();
                // The host gets 120 000 ms (two minutes) to exit before the test fails.
                Assert.True(host.WaitForExit(120000), "the host did not finish");
                return output.Result + error.Result;
            }
        }
    }
}
