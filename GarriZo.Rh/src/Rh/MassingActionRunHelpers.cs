/*
 * Runs and queues massing edits from the UI in the same way as the facade helpers, but with no
 * busy gate. RunAsync passes a body straight to the plugin's action runner, with run options
 * carrying the last UI action, the current document's name and path, and caller context. The
 * Enqueue methods wrap work in options grouped as "Massing" and hand it to the document action
 * queue, or run it directly when there is no queue. Key builders give per-document or
 * per-building-and-massing keys, and FriendlyMassingActionName supplies the display name.
 */
using GarriZo.Execution;
using GarriZo.Facade;
using GarriZo.UI;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace GarriZo.Rh
{
    internal static class MassingActionRunHelpers
    {
        /// <summary>
        /// No busy check is made here; the body goes to the action runner whatever else is running.
        /// </summary>
        public static Task RunAsync(
            string taskName,
            Func<CancellationToken, Task> body,
            bool runInBackground = true,
            bool showInBackgroundDialog = true,
            IReadOnlyDictionary<string, object> context = null)
        {
            ActionRunOptions options = new ActionRunOptions
            {
                Source = ActionCallSource.EtoUI,
                RunInBackground = runInBackground,
                ShowInBackgroundDialog = showInBackgroundDialog
            };
            // Document entries are written first and caller pairs after them, so caller keys win;
            // null values are stored as empty strings.
            options.Context["LastUiAction"] = taskName ?? string.Empty;
            Rhino.RhinoDoc doc = GarriZoPlugin.Instance?.CurrentDocument;
            if (doc != null)
            {
                options.Context["CurrentDocumentName"] = doc.Name ?? string.Empty;
                options.Context["CurrentDocumentPath"] = doc.Path ?? string.Empty;
            }

            if (context != null)
            {
                foreach (KeyValuePair<string, object> pair in context)
                {
                    options.Context[pair.Key] = pair.Value ?? string.Empty;
                }
            }

            return GarriZoPlugin.Instance.ActionRunner.RunAsync(taskName, body, options);
        }

        /// <summary>
        /// UI mutations get no background dialog. Inside the queue the work moves to the UI thread
        /// and skips uiBody if the token was cancelled by then, or if uiBody is null.
        /// </summary>
        public static Task<DocumentActionResult> EnqueueMassingUiMutationAsync(
            string taskName,
            string key,
            DocumentActionDuplicatePolicy duplicatePolicy,
            Func<Task> uiBody,
            IReadOnlyDictionary<string, object> context = null)
        {
            DocumentActionOptions options = CreateDocumentActionOptions(
                taskName,
                key,
                DocumentActionKind.Mutation,
                duplicatePolicy,
                showInBackgroundDialog: false,
                context: context);

            IDocumentActionQueue queue = GarriZoPlugin.Instance?.DocumentActionQueue;
            if (queue == null)
            {
                return RunUiMutationFallbackAsync(taskName, uiBody);
            }

            return queue.EnqueueAsync(taskName, options, token => FormUiHelpers.InvokeOnUiThreadAsync(async () =>
            {
                if (token.IsCancellationRequested)
                {
                    return;
                }

                if (uiBody != null)
                {
                    await uiBody().ConfigureAwait(true);
                }
            }, taskName + ".Ui"));
        }

        /// <summary>
        /// Passes body and the queue's token through unchanged; only the options mark the work as
        /// MutationWithCompute.
        /// </summary>
        public static Task<DocumentActionResult> EnqueueMassingComputeMutationAsync(
            string taskName,
            string key,
            DocumentActionDuplicatePolicy duplicatePolicy,
            Func<CancellationToken, Task> body,
            bool showInBackgroundDialog = true,
            IReadOnlyDictionary<string, object> context = null)
        {
            DocumentActionOptions options = CreateDocumentActionOptions(
                taskName,
                key,
                DocumentActionKind.MutationWithCompute,
                duplicatePolicy,
                showInBackgroundDialog,
                context: context);

            IDocumentActionQueue queue = GarriZoPlugin.Instance?.DocumentActionQueue;
            if (queue == null)
            {
                return RunComputeMutationFallbackAsync(taskName, body);
            }

            return queue.EnqueueAsync(taskName, options, body);
        }

        /// <summary>
        /// The serial falls back from the current document to the plugin's stored serial, then to
        /// 0. Example: serial 3 and "Solve" give "Massing.Designer.Solve:3".
        /// </summary>
        public static string BuildMassingDesignerActionKey(string action)
        {
            uint serial = GarriZoPlugin.Instance?.CurrentDocument?.RuntimeSerialNumber ??
                          GarriZoPlugin.Instance?.DocumentSerialNumber ??
                          0;
            return "Massing.Designer." + action + ":" + serial.ToString();
        }

        /// <summary>
        /// Example: ("Solve", "Tower", null) gives "Massing.View.Solve:Tower:unknown". Blank names
        /// become "unknown", so such actions share one key.
        /// </summary>
        public static string BuildMassingViewActionKey(string action, string buildingName, string massingName)
        {
            if (string.IsNullOrWhiteSpace(buildingName))
            {
                buildingName = "unknown";
            }

            if (string.IsNullOrWhiteSpace(massingName))
            {
                massingName = "unknown";
            }

            return "Massing.View." + action + ":" + buildingName + ":" + massingName;
        }

        private static DocumentActionOptions CreateDocumentActionOptions(
            string taskName,
            string key,
            DocumentActionKind kind,
            DocumentActionDuplicatePolicy duplicatePolicy,
            bool showInBackgroundDialog,
            IReadOnlyDictionary<string, object> context)
        {
            DocumentActionOptions options = new DocumentActionOptions
            {
                Key = key,
                Kind = kind,
                DuplicatePolicy = duplicatePolicy,
                ShowInBackgroundDialog = showInBackgroundDialog,
                DisplayName = FriendlyMassingActionName(taskName, key),
                GroupLabel = "Massing"
            };

            Rhino.RhinoDoc doc = GarriZoPlugin.Instance?.CurrentDocument;
            if (doc != null)
            {
                options.Context["CurrentDocumentName"] = doc.Name ?? string.Empty;
                options.Context["CurrentDocumentPath"] = doc.Path ?? string.Empty;
            }

            if (context != null)
            {
                foreach (KeyValuePair<string, object> pair in context)
                {
                    options.Context[pair.Key] = pair.Value ?? string.Empty;
                }
            }

            // The target label prefers the building name and falls back to the massing name.
            options.TargetLabel = GetContextString(options.Context, "BuildingName") ??
                                  GetContextString(options.Context, "MassingName");
            return options;
        }

        private static string GetContextString(IReadOnlyDictionary<string, object> context, string key)
        {
            if (context == null || string.IsNullOrWhiteSpace(key))
            {
                return null;
            }

            return context.TryGetValue(key, out object value) && value != null ? value.ToString() : null;
        }

        /// <summary>
        /// Searches taskName and key, joined by a space, ignoring case; the first match wins.
        /// "ApplySavedMassing" beats every later rule, and Solve and Rebuild are checked before
        /// Delete and Remove, so "RemoveAndRebuild" gives "Solve massing". A bare "Apply" without
        /// those exact words matches nothing here. No match gives an empty string.
        /// </summary>
        private static string FriendlyMassingActionName(string taskName, string key)
        {
            string text = (taskName ?? string.Empty) + " " + (key ?? string.Empty);
            if (text.IndexOf("ApplySavedMassing", StringComparison.OrdinalIgnoreCase) >= 0 ||
                text.IndexOf("ApplySavedStyle", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "Apply massing style";
            }

            if (text.IndexOf("Solve", StringComparison.OrdinalIgnoreCase) >= 0 ||
                text.IndexOf("Rebuild", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "Solve massing";
            }

            if (text.IndexOf("Delete", StringComparison.OrdinalIgnoreCase) >= 0 ||
                text.IndexOf("Remove", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "Delete massing item";
            }

            if (text.IndexOf("Export", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "Export massing to facade";
            }

            if (text.IndexOf("Visible", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "Update massing visibility";
            }

            return string.Empty;
        }

        /// <summary>
        /// Fallback when there is no queue: runs uiBody on the UI thread at once, with no key or
        /// duplicate handling, then reports success with the elapsed milliseconds.
        /// </summary>
        private static async Task<DocumentActionResult> RunUiMutationFallbackAsync(string taskName, Func<Task> uiBody)
        {
            Stopwatch sw = Stopwatch.StartNew();
            await FormUiHelpers.InvokeOnUiThreadAsync(async () =>
            {
                if (uiBody != null)
                {
                    await uiBody().ConfigureAwait(true);
                }
            }, taskName + ".FallbackUi").ConfigureAwait(false);
            sw.Stop();
            return DocumentActionResult.Success(taskName, sw.ElapsedMilliseconds);
        }

        /// <summary>
        /// Runs body with CancellationToken.None, so it cannot be cancelled, then reports success
        /// and the elapsed time.
        /// </summary>
        private static async Task<DocumentActionResult> RunComputeMutationFallbackAsync(string taskName, Func<CancellationToken, Task> body)
        {
            Stopwatch sw = Stopwatch.StartNew();
            if (body != null)
            {
                await body(CancellationToken.None).ConfigureAwait(false);
            }
            sw.Stop();
            return DocumentActionResult.Success(taskName, sw.ElapsedMilliseconds);
        }
    }
}
