/*
 * End-to-end test helpers that drive the GarriZo plugin and its UnifiedForm panel through license,
 * preview, idle and readiness states. Most static helpers follow one pattern: check arguments,
 * replace a non-positive timeout with a default, and poll plugin and form state every 50–100 ms.
 * UI reads and panel opening are marshalled to Rhino's UI thread, and a TimeoutException is thrown
 * when the condition never holds. The license helpers share the panel-opening step and
 * GetUnifiedFormAsync. SimulateOfflineGraceAsync and RecoverFromOfflineGraceAsync share saved
 * environment variables and must run in that order. An instance holds one form for TogglePreview
 * and TakeSnapshot.
 */
using GarriZo.Rh;
using GarriZo.Rh.Forms;
using GarriZo.Testing.DataModels;
using Eto.Forms;
using Newtonsoft.Json;
using Rhino;
using Rhino.Commands;
using Rhino.FileIO;
using Rhino.UI;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace GarriZo.Testing
{
    public class PanelActions
    {
        /// <summary>
        /// TogglePreview and TakeSnapshot both do nothing with it when it is null or disposed, so
        /// the property may stay unset.
        /// </summary>
        public UnifiedForm UnifiedForm { get; set; }


        public PanelActions(UnifiedForm unifiedForm)
        {
            UnifiedForm = unifiedForm;
        }

        /// <summary>
        /// Returns at once when the test bypass is on or a token is already valid. Otherwise each
        /// pass opens the panel if it is hidden, waits up to 1 s for the form, calls
        /// BeginSignInForTesting again, and then checks the token. The 1 s form waits count against
        /// the same timeoutMs.
        /// </summary>
        public static async Task EnsureLicensedAsync(GarriZoPlugin plugin, string email, int timeoutMs = 15000)
        {
            if (plugin == null)
                throw new ArgumentNullException(nameof(plugin));

            if (string.IsNullOrWhiteSpace(email))
                throw new ArgumentException("Email cannot be empty.", nameof(email));

            // A zero or negative timeout falls back to the 15-second default instead of failing
            // immediately.
            if (timeoutMs <= 0)
                timeoutMs = 15000;

            if (plugin.IsTestLicenseBypassEnabledForTesting)
                return;

            if (plugin.HasValidLicenseToken)
                return;

            var sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < timeoutMs)
            {
                await FormUiHelpers.InvokeOnUiThreadAsync(() =>
                {
                    if (!Panels.IsPanelVisible(typeof(UnifiedForm)))
                    {
                        plugin.CommandActivated = true;
                        Panels.OpenPanel(typeof(UnifiedForm));
                    }
                    return Task.CompletedTask;
                });

                // Here a missing form is not an error. The pass just skips sign-in and retries
                // after the delay.
                var unified = await GetUnifiedFormAsync(1000);
                if (unified != null && !unified.IsDisposed)
                {
                    try
                    {
                        await FormUiHelpers.InvokeOnUiThreadAsync(() =>
                        {
                            unified.BeginSignInForTesting(email);
                            return Task.CompletedTask;
                        });
                    }
                    catch (Exception exception)
                    {
                        // A sign-in call that throws ends the wait at once instead of letting the
                        // loop run out the clock.
                        throw new InvalidOperationException("Failed to sign in during e2e setup.", exception);
                    }
                }

                if (plugin.HasValidLicenseToken)
                    return;

                await Task.Delay(100);
            }

            throw new TimeoutException("Timed out waiting for GarriZo license sign-in.");
        }

        /// <summary>
        /// Unlike EnsureLicensedAsync, this opens the panel and starts sign-in only once, and
        /// throws at once if no form appears within 1 s. It then polls until the token is invalid,
        /// the form is live and showing the license-required state, and the prompt contains
        /// expectedMessage ignoring case. For example, the expected text "no license seats" matches
        /// the prompt "Error: No license seats are currently available." With the bypass on it
        /// returns without checking anything.
        /// </summary>
        public static async Task EnsureLicenseDeniedAsync(GarriZoPlugin plugin, string email, string expectedMessage, int timeoutMs = 15000)
        {
            if (plugin == null)
                throw new ArgumentNullException(nameof(plugin));

            if (string.IsNullOrWhiteSpace(email))
                throw new ArgumentException("Email cannot be empty.", nameof(email));

            if (string.IsNullOrWhiteSpace(expectedMessage))
                throw new ArgumentException("Expected message cannot be empty.", nameof(expectedMessage));

            if (timeoutMs <= 0)
                timeoutMs = 15000;

            if (plugin.IsTestLicenseBypassEnabledForTesting)
                return;

            await FormUiHelpers.InvokeOnUiThreadAsync(() =>
            {
                if (!Panels.IsPanelVisible(typeof(UnifiedForm)))
                {
                    plugin.CommandActivated = true;
                    Panels.OpenPanel(typeof(UnifiedForm));
                }
                return Task.CompletedTask;
            });

            var unified = await GetUnifiedFormAsync(1000);
            if (unified == null || unified.IsDisposed)
                throw new InvalidOperationException("Unified panel is not available.");

            await FormUiHelpers.InvokeOnUiThreadAsync(() =>
            {
                unified.BeginSignInForTesting(email);
                return Task.CompletedTask;
            });

            // The clock starts after sign-in begins, so timeoutMs covers only the wait for the
            // denial.
            var sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < timeoutMs)
            {
                var denied = false;
                RhinoApp.InvokeOnUiThread((Action)(() =>
                {
                    var current = UnifiedForm.Current;
                    // A missing form or prompt becomes an empty string. That never contains
                    // expectedMessage, because blank messages are rejected above.
                    var prompt = current?.GetLicensePromptTextForTesting() ?? string.Empty;
                    denied = !plugin.HasValidLicenseToken
                        && current != null
                        && !current.IsDisposed
                        && current.IsLicenseRequiredForTesting()
                        && prompt.IndexOf(expectedMessage, StringComparison.OrdinalIgnoreCase) >= 0;
                }));

                if (denied)
                    return;

                await Task.Delay(100);
            }

            throw new TimeoutException("Timed out waiting for GarriZo license denial.");
        }

        /// <summary>
        /// Expects the panel to be open already and never opens it. The form lookup and the
        /// sign-out wait each get a full timeoutMs, so the worst case is about twice that. Signed
        /// out means no valid token and a live form in the license-required state.
        /// </summary>
        public static async Task SignOutLicenseAsync(GarriZoPlugin plugin, int timeoutMs = 10000)
        {
            if (plugin == null)
                throw new ArgumentNullException(nameof(plugin));

            if (timeoutMs <= 0)
                timeoutMs = 10000;

            if (plugin.IsTestLicenseBypassEnabledForTesting)
                return;

            var unified = await GetUnifiedFormAsync(timeoutMs);
            if (unified == null || unified.IsDisposed)
                throw new InvalidOperationException("Unified panel is not available.");

            try
            {
                await FormUiHelpers.InvokeOnUiThreadAsync(() =>
                {
                    unified.BeginSignOutForTesting();
                    return Task.CompletedTask;
                });
            }
            catch (Exception exception)
            {
                throw new InvalidOperationException("Failed to sign out during e2e test.", exception);
            }

            var sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < timeoutMs)
            {
                var signedOut = false;
                RhinoApp.InvokeOnUiThread((Action)(() =>
                {
                    var current = UnifiedForm.Current;
                    signedOut = !plugin.HasValidLicenseToken
                        && current != null
                        && !current.IsDisposed
                        && current.IsLicenseRequiredForTesting();
                }));

                if (signedOut)
                    return;

                await Task.Delay(100);
            }

            throw new TimeoutException("Timed out waiting for GarriZo license sign-out.");
        }

        /// <summary>
        /// Starts no sign-in. It keeps the panel open on each pass and returns once
        /// HasValidLicenseToken turns true on its own. There is no bypass check, so with the bypass
        /// on the result depends only on the token.
        /// </summary>
        public static async Task WaitForRestoredLicenseAsync(GarriZoPlugin plugin, int timeoutMs = 15000)
        {
            if (plugin == null)
                throw new ArgumentNullException(nameof(plugin));

            if (timeoutMs <= 0)
                timeoutMs = 15000;

            var sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < timeoutMs)
            {
                await FormUiHelpers.InvokeOnUiThreadAsync(() =>
                {
                    if (!Panels.IsPanelVisible(typeof(UnifiedForm)))
                    {
                        plugin.CommandActivated = true;
                        Panels.OpenPanel(typeof(UnifiedForm));
                    }
                    return Task.CompletedTask;
                });

                if (plugin.HasValidLicenseToken)
                    return;

                await Task.Delay(100);
            }

            throw new TimeoutException("Timed out waiting for restored GarriZo license session.");
        }

        /// <summary>
        /// A rejection counts only once the plugin no longer reports restored-license validation as
        /// pending. A check still in flight is therefore not mistaken for rejection. There must
        /// also be no valid token and the form must show license required.
        /// </summary>
        public static async Task WaitForRevokedRestoredLicenseAsync(GarriZoPlugin plugin, int timeoutMs = 15000)
        {
            if (plugin == null)
                throw new ArgumentNullException(nameof(plugin));

            if (timeoutMs <= 0)
                timeoutMs = 15000;

            var sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < timeoutMs)
            {
                await FormUiHelpers.InvokeOnUiThreadAsync(() =>
                {
                    if (!Panels.IsPanelVisible(typeof(UnifiedForm)))
                    {
                        plugin.CommandActivated = true;
                        Panels.OpenPanel(typeof(UnifiedForm));
                    }
                    return Task.CompletedTask;
                });

                var rejected = false;
                RhinoApp.InvokeOnUiThread((Action)(() =>
                {
                    var current = UnifiedForm.Current;
                    rejected = !plugin.IsRestoredLicensePendingValidationForTesting()
                        && !plugin.HasValidLicenseToken
                        && current != null
                        && !current.IsDisposed
                        && current.IsLicenseRequiredForTesting();
                }));

                if (rejected)
                    return;

                await Task.Delay(100);
            }

            throw new TimeoutException("Timed out waiting for revoked restored GarriZo license session to be rejected.");
        }

        /// <summary>
        /// Requires a valid license first. It saves the license base URL, points it at a loopback
        /// address, and forces validation until the plugin reports the server unavailable. It then
        /// expires the token and waits until the offline grace period keeps it valid and the
        /// refreshed form's status text mentions "offline grace mode". Each phase gets its own
        /// timeoutMs.
        /// </summary>
        public static async Task SimulateOfflineGraceAsync(GarriZoPlugin plugin, int timeoutMs = 15000)
        {
            if (plugin == null)
                throw new ArgumentNullException(nameof(plugin));

            if (timeoutMs <= 0)
                timeoutMs = 15000;

            if (!plugin.HasValidLicenseToken)
                throw new InvalidOperationException("GarriZo must be licensed before simulating offline grace.");

            var previousBaseUrl = Environment.GetEnvironmentVariable("GARRIZO_LICENSE_BASE_URL");
            // A missing or blank URL is saved as "__UNSET__". This lets
            // RecoverFromOfflineGraceAsync tell "was unset" apart from "nothing was saved".
            Environment.SetEnvironmentVariable(
                "GARRIZO_E2E_PREVIOUS_LICENSE_BASE_URL",
                string.IsNullOrWhiteSpace(previousBaseUrl) ? "__UNSET__" : previousBaseUrl,
                EnvironmentVariableTarget.Process);
            // Only the process-level variable changes, so the override ends with the process.
            Environment.SetEnvironmentVariable(
                "GARRIZO_LICENSE_BASE_URL",
                "http://127.0.0.1:65534",
                EnvironmentVariableTarget.Process);

            // Validation is forced so that the changed URL is used now.
            plugin.ForceLicenseValidationForTesting();

            var sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < timeoutMs)
            {
                if (plugin.IsLicenseServerUnavailable)
                    break;

                await Task.Delay(100);
            }

            if (!plugin.IsLicenseServerUnavailable)
                throw new TimeoutException("Timed out waiting for GarriZo to detect license server unavailability.");

            if (plugin.LicenseToken == null)
                throw new InvalidOperationException("License token was unexpectedly cleared before offline grace simulation.");

            // Backdating expiry by one second makes the token expired. After that,
            // HasValidLicenseToken can stay true only through the grace period checked below.
            plugin.LicenseToken.ExpiresAtUtc = DateTime.UtcNow.AddSeconds(-1);

            // The second phase restarts the clock, so the whole call can take about twice
            // timeoutMs.
            sw.Restart();
            while (sw.ElapsedMilliseconds < timeoutMs)
            {
                if (plugin.IsUsingOfflineGracePeriod && plugin.HasValidLicenseToken)
                {
                    var unified = await GetUnifiedFormAsync(1000);
                    if (unified != null && !unified.IsDisposed)
                    {
                        await FormUiHelpers.InvokeOnUiThreadAsync(() =>
                        {
                            unified.RefreshForTesting();
                            return Task.CompletedTask;
                        });

                        // The status is matched as a case-insensitive substring, so the
                        // surrounding wording of the text can vary.
                        if (unified.GetLicenseConnectionStatusTextForTesting()
                            .IndexOf("offline grace mode", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            return;
                        }
                    }
                }

                await Task.Delay(100);
            }

            throw new TimeoutException("Timed out waiting for GarriZo to enter offline grace mode.");
        }

        /// <summary>
        /// Undoes SimulateOfflineGraceAsync: "__UNSET__" removes the base URL and any other saved
        /// value is written back. With nothing saved, the current URL is left in place. Clearing
        /// the saved variable afterwards means a second call restores nothing. Success requires the
        /// server to be reachable, grace mode off, a valid token, and a status text exactly equal
        /// to "License server connected.", compared case-sensitively.
        /// </summary>
        public static async Task RecoverFromOfflineGraceAsync(GarriZoPlugin plugin, int timeoutMs = 15000)
        {
            if (plugin == null)
                throw new ArgumentNullException(nameof(plugin));

            if (timeoutMs <= 0)
                timeoutMs = 15000;

            var previousBaseUrl = Environment.GetEnvironmentVariable("GARRIZO_E2E_PREVIOUS_LICENSE_BASE_URL");
            if (string.Equals(previousBaseUrl, "__UNSET__", StringComparison.Ordinal))
                Environment.SetEnvironmentVariable("GARRIZO_LICENSE_BASE_URL", null, EnvironmentVariableTarget.Process);
            else if (!string.IsNullOrWhiteSpace(previousBaseUrl))
                Environment.SetEnvironmentVariable("GARRIZO_LICENSE_BASE_URL", previousBaseUrl, EnvironmentVariableTarget.Process);

            Environment.SetEnvironmentVariable(
                "GARRIZO_E2E_PREVIOUS_LICENSE_BASE_URL",
                null,
                EnvironmentVariableTarget.Process);

            plugin.ForceLicenseValidationForTesting();

            var sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < timeoutMs)
            {
                if (!plugin.IsLicenseServerUnavailable
                    && !plugin.IsUsingOfflineGracePeriod
                    && plugin.HasValidLicenseToken)
                {
                    var unified = await GetUnifiedFormAsync(1000);
                    if (unified != null && !unified.IsDisposed)
                    {
                        await FormUiHelpers.InvokeOnUiThreadAsync(() =>
                        {
                            unified.RefreshForTesting();
                            return Task.CompletedTask;
                        });

                        if (string.Equals(
                            unified.GetLicenseConnectionStatusTextForTesting(),
                            "License server connected.",
                            StringComparison.Ordinal))
                        {
                            return;
                        }
                    }
                }

                await Task.Delay(100);
            }

            throw new TimeoutException("Timed out waiting for GarriZo to recover from offline grace mode.");
        }

        /// <summary>
        /// Reads UnifiedForm.Current on the UI thread every 50 ms and returns the first live form.
        /// It returns null after the timeout instead of throwing, and each caller decides whether
        /// that is fatal. A non-positive timeout becomes 1000 ms.
        /// </summary>
        private static async Task<UnifiedForm> GetUnifiedFormAsync(int timeoutMs)
        {
            if (timeoutMs <= 0)
                timeoutMs = 1000;

            var sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < timeoutMs)
            {
                UnifiedForm unified = null;
                RhinoApp.InvokeOnUiThread((Action)(() =>
                {
                    unified = UnifiedForm.Current;
                }));

                if (unified != null && !unified.IsDisposed)
                    return unified;

                await Task.Delay(50);
            }

            return null;
        }

        /// <summary>
        /// Saves idx as LastTabIndex and selects that tab, then swaps previews: 0 shows the massing
        /// conduit and hides the facade preview, and 1 does the reverse. Any other index, or a
        /// missing designer for the chosen tab, only saves and selects the tab. Button labels are
        /// updated to match.
        /// </summary>
        public void TogglePreview(int idx)
        {
            RhinoApp.InvokeOnUiThread(() =>
            {
                if (UnifiedForm == null || UnifiedForm.IsDisposed || UnifiedForm.Tabs == null)
                    return;

                var pluginForPreview = GarriZoPlugin.Instance;
                pluginForPreview.Settings.SetInteger("LastTabIndex", idx);
                UnifiedForm.Tabs.SelectedIndex = idx;

                if (idx == 0 && pluginForPreview.MassingDesigner != null)
                {
                    // The facade preview is hidden before the massing conduit is shown, so only
                    // the selected tab's preview is visible.
                    if (pluginForPreview.FacadeDesigner != null)
                        pluginForPreview.FacadeDesigner.SetPreviewVisible(false, false);

                    pluginForPreview.MassingDesigner.Conduit.Show();
                    pluginForPreview.MassingPanel.ToggleConduitButton.Text =
                        ButtonStyleHelpers.GetPreviewLabel(true);
                    return;
                }

                if (idx == 1 && pluginForPreview.FacadeDesigner != null)
                {
                    if (pluginForPreview.MassingDesigner != null)
                        pluginForPreview.MassingDesigner.Conduit.Hide();

                    pluginForPreview.FacadeDesigner.SetPreviewVisible(true, true);
                    // The label is taken from IsPreviewVisible instead of assuming true, so it
                    // reflects the state SetPreviewVisible actually left.
                    pluginForPreview.FacadeForm.ToggleConduitButton.Text =
                        ButtonStyleHelpers.GetPreviewLabel(pluginForPreview.FacadeDesigner.IsPreviewVisible);
                }
            });
        }

        /// <summary>
        /// Builds the output folder from the test path, Rhino's major version number and the
        /// timestamp, creating it if needed. It then writes "&lt;stem&gt;_FormData.json" with the
        /// form model. When the form is missing or disposed, FormDataModel is left as the Snapshot
        /// constructor set it, and that value is what gets serialized.
        /// </summary>
        public Snapshot TakeSnapshot(TestBase test)
        {
            var snapshot = new Snapshot(test.Name, test.Timestamp);

            var version = Rhino.RhinoApp.Version.Major.ToString();
            var snapshotDir = ActionsBase.GetSnapshotDirectory(test.Path, version, test.Timestamp);
            var fileStem = ActionsBase.GetSnapshotFileStem(test.Name);
            Directory.CreateDirectory(snapshotDir);

            if (UnifiedForm != null && !UnifiedForm.IsDisposed)
                snapshot.FormDataModel = new FormDataModel(UnifiedForm);

            var formDataJson = JsonConvert.SerializeObject(snapshot.FormDataModel, Formatting.Indented);
            File.WriteAllText(Path.Combine(snapshotDir, fileStem + "_FormData.json"), formDataJson);

            return snapshot;
        }

        /// <summary>
        /// Waits until the action runner has no running tasks and the document action queue reports
        /// idle, checking every 50 ms. A null runner or queue counts as idle, so an uninitialized
        /// plugin returns at once. The local named started holds the combined idle result.
        /// </summary>
        public static async Task WaitForActionRunnerIdleAsync(GarriZoPlugin plugin, int timeoutMs = 10000)
        {
            if (plugin == null)
                throw new ArgumentNullException(nameof(plugin));

            if (timeoutMs <= 0)
                timeoutMs = 10000;

            var sw = Stopwatch.StartNew();

            while (sw.ElapsedMilliseconds < timeoutMs)
            {
                var actionRunnerIdle = plugin.ActionRunner == null || plugin.ActionRunner.GetRunningTasks().Count == 0;
                var documentActionQueueIdle = plugin.DocumentActionQueue == null || plugin.DocumentActionQueue.IsIdle;
                var started = actionRunnerIdle && documentActionQueueIdle;

                if (started)
                    return;

                // ConfigureAwait(false) resumes on a pool thread. The loop then reads plugin state
                // off the UI thread.
                await Task.Delay(50).ConfigureAwait(false);
            }

            throw new TimeoutException("Timed out waiting for GarriZo background actions to become idle.");
        }

        /// <summary>
        /// Asks Rhino to close the panel, then polls its visibility on the UI thread every 50 ms.
        /// There is no default substitution here, so a zero or negative timeout skips the polling
        /// and throws at once.
        /// </summary>
        public static async Task CloseAndWaitAsync(Type panelType, int timeoutMs = 3000)
        {
            if (panelType == null)
                throw new ArgumentNullException(nameof(panelType));

            RhinoApp.InvokeOnUiThread(() =>
            {
                Panels.ClosePanel(panelType);
            });

            var sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < timeoutMs)
            {
                // Starting from true means the panel counts as still open unless the UI-thread
                // check reports otherwise.
                var visible = true;
                RhinoApp.InvokeOnUiThread(() =>
                {
                    visible = Panels.IsPanelVisible(panelType);
                });

                if (!visible)
                    return;

                await Task.Delay(50);
            }

            throw new TimeoutException("Timed out waiting for panel to close: " + panelType.FullName);
        }

        /// <summary>
        /// Waits for the PluginInitialized event instead of polling, and completes with a
        /// TimeoutException after timeoutMs. It is not async, so argument errors are thrown
        /// directly to the caller rather than stored in the task.
        /// </summary>
        public static Task WaitForPluginInitializedAsync(GarriZoPlugin plugin, int timeoutMs = 5000)
        {
            if (plugin == null)
                throw new ArgumentNullException(nameof(plugin));

            if (timeoutMs <= 0)
                timeoutMs = 5000;

            if (plugin.IsInitialized)
                return Task.FromResult(true);

            var tcs = new TaskCompletionSource<bool>();

            EventHandler handler = null;
            // The handler unsubscribes itself, so a later initialization does not touch a finished
            // task.
            handler = (s, e) =>
            {
                plugin.PluginInitialized -= handler;
                tcs.TrySetResult(true);
            };

            plugin.PluginInitialized += handler;

            // Checking again after subscribing covers initialization that happens between the
            // first check and +=, when the event would already have fired.
            if (plugin.IsInitialized)
            {
                plugin.PluginInitialized -= handler;
                return Task.FromResult(true);
            }

            // The token source cancels after timeoutMs. Its callback detaches the handler and
            // fails the task. TrySet keeps the event or the timeout, whichever comes first, from
            // being overwritten.
            var cts = new CancellationTokenSource(timeoutMs);
            var reg = cts.Token.Register(() =>
            {
                plugin.PluginInitialized -= handler;
                tcs.TrySetException(new TimeoutException("Timed out waiting for GarriZo plugin initialization."));
            });

            // The continuation disposes the registration and the token source on either outcome,
            // then rethrows the inner exception, so callers see the TimeoutException itself.
            return tcs.Task.ContinueWith(t =>
            {
                reg.Dispose();
                cts.Dispose();

                if (t.IsFaulted && t.Exception != null)
                    throw t.Exception.InnerException ?? t.Exception;

                return true;
            }, TaskScheduler.Default);
        }

        /// <summary>
        /// On each UI-thread pass, initializes the plugin for the active document if needed and
        /// reopens the panel if it is hidden. Ready means a live form with both massing and facade
        /// subforms, an initialized plugin, and non-null designers and action objects for both.
        /// Polling runs every 100 ms until then.
        /// </summary>
        public static async Task WaitForUiReadyAsync(GarriZoPlugin plugin, int timeoutMs = 10000)
        {
            if (plugin == null)
                throw new ArgumentNullException(nameof(plugin));

            if (timeoutMs <= 0)
                timeoutMs = 10000;

            var sw = Stopwatch.StartNew();

            while (sw.ElapsedMilliseconds < timeoutMs)
            {
                var ready = false;
                RhinoApp.InvokeOnUiThread(() =>
                {
                    var activeDoc = RhinoDoc.ActiveDoc;
                    // Initialization is attempted only when the document's plugin data is
                    // readable. Otherwise the plugin stays uninitialized and the loop keeps
                    // waiting.
                    if (activeDoc != null
                        && !plugin.IsInitialized
                        && plugin.EnsureReadablePluginData(activeDoc))
                    {
                        // The serial number is recorded before InitializeForDoc, which receives
                        // the document and a tag naming this caller.
                        plugin.DocumentSerialNumber = activeDoc.RuntimeSerialNumber;
                        plugin.InitializeForDoc(activeDoc, "E2E.WaitForUiReady");
                    }

                    if (!Panels.IsPanelVisible(typeof(UnifiedForm)))
                    {
                        plugin.CommandActivated = true;
                        Panels.OpenPanel(typeof(UnifiedForm));
                    }

                    var unified = UnifiedForm.Current;
                    ready = unified != null
                        && !unified.IsDisposed
                        && unified.MassingForm != null
                        && unified.FacadeForm != null
                        && plugin.IsInitialized
                        && plugin.MassingDesigner != null
                        && plugin.FacadeDesigner != null
                        && plugin.MassingActions != null
                        && plugin.FacadeActions != null;
                });

                if (ready)
                    return;

                await Task.Delay(100);
            }

            throw new TimeoutException("Timed out waiting for GarriZo UI to be ready.");
        }

        /// <summary>
        /// Carrier for four integer counts, massing and facade, each taken before and after a
        /// reset.
        /// </summary>
        public sealed class ResetStateResult
        {
            public int MassingBefore { get; set; }
            public int FacadeBefore { get; set; }
            public int MassingAfter { get; set; }
            public int FacadeAfter { get; set; }
        }
    }
}
