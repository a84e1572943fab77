/*
 * Gates, queues and labels facade edits made from the UI. TryBeginFacadeUiAction decides whether a
 * facade action may start, and refuses only while the facade designer reports it is busy.
 * RunPerformOperationsAsync passes that gate and builds run options from document and caller
 * context. Inside the action runner it queues the designer's PerformOperationsAsync under a
 * per-document key. The two Enqueue methods wrap a body in options from
 * CreateDocumentActionOptions and hand it to the plugin's queue, or run it directly through a
 * fallback when there is no queue.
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
    internal static class FacadeActionRunHelpers
    {
        /// <summary>
        /// UTC ticks of the last busy refusal recorded, read and written through Interlocked so
        /// concurrent callers see whole 64-bit values.
        /// </summary>
        private static long _lastBusyNoticeUtcTicks;
        /// <summary>
        /// Returns true when the action may go ahead: when sectionType names a non-facade section,
        /// when there is no designer, or when the designer is not busy. It returns false only when
        /// a facade action meets a busy designer. A null sectionType skips the section filter, so
        /// only the busy check applies.
        /// </summary>
        public static bool TryBeginFacadeUiAction(string actionName, SectionType? sectionType = null)
        {
            if (sectionType.HasValue &&
                !IsFacadeSectionType(sectionType.Value))
            {
                return true;
            }

            FacadeDesigner designer = GarriZoPlugin.Instance?.FacadeDesigner;
            if (designer == null)
            {
                return true;
            }

            if (!designer.IsFacadeBusy)
            {
                return true;
            }

            // Stores the current time at most once per two seconds. CompareExchange writes only if
            // no other caller changed the field since it was read, so at most one of several
            // racing callers updates it.
            long now = DateTime.UtcNow.Ticks;
            long last = Interlocked.Read(ref _lastBusyNoticeUtcTicks);
            if (now - last > TimeSpan.FromSeconds(2).Ticks)
            {
                Interlocked.CompareExchange(ref _lastBusyNoticeUtcTicks, now, last);
            }

            return false;
        }
        private static bool IsUiOnlyExpandCollapseAction(string actionName)
        {
            if (string.IsNullOrWhiteSpace(actionName))
            {
                return false;
            }

            return actionName.EndsWith(".SetExpanded", StringComparison.OrdinalIgnoreCase)
                || actionName.EndsWith(".ToggleExpanded", StringComparison.OrdinalIgnoreCase)
                || actionName.IndexOf("Expand", StringComparison.OrdinalIgnoreCase) >= 0
                || actionName.IndexOf("Collapse", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Plate, Glazing, Offset, SavedDesigns and Composite count as facade sections; every other
        /// type bypasses the busy gate.
        /// </summary>
        private static bool IsFacadeSectionType(SectionType type)
        {
            return type == SectionType.Plate ||
                   type == SectionType.Glazing ||
                   type == SectionType.Offset ||
                   type == SectionType.SavedDesigns ||
                   type == SectionType.Composite;
        }

        /// <summary>
        /// Gives the same result as IsFacadeSectionType, reachable from elsewhere in the assembly.
        /// </summary>
        internal static bool IsFacadeSectionTypeForHover(SectionType type)
        {
            return IsFacadeSectionType(type);
        }
        /// <summary>
        /// When the busy gate refuses, returns an already completed task and runs nothing.
        /// </summary>
        public static Task RunPerformOperationsAsync(
            string taskName,
            bool updatePreview = true,
            bool runInBackground = true,
            bool showInBackgroundDialog = true,
            IReadOnlyDictionary<string, object> context = null)
        {
            if (!TryBeginFacadeUiAction(taskName))
            {
                return Task.CompletedTask;
            }

            ActionRunOptions options = new ActionRunOptions
            {
                Source = ActionCallSource.EtoUI,
                RunInBackground = runInBackground,
                ShowInBackgroundDialog = showInBackgroundDialog
            };
            // A null task name is stored as an empty string.
            options.Context["LastUiAction"] = taskName ?? string.Empty;
            Rhino.RhinoDoc doc = GarriZoPlugin.Instance?.CurrentDocument;
            if (doc != null)
            {
                options.Context["CurrentDocumentName"] = doc.Name ?? string.Empty;
                options.Context["CurrentDocumentPath"] = doc.Path ?? string.Empty;
            }

            // Caller context is copied after the document entries, so a caller key such as
            // CurrentDocumentName overrides them; null values become empty strings.
            if (context != null)
            {
                foreach (KeyValuePair<string, object> pair in context)
                {
                    options.Context[pair.Key] = pair.Value ?? string.Empty;
                }
            }

            // The outer run uses taskName, while the rebuild itself is queued as taskName plus
            // ".Queued" under the designer key for the current document, with CoalesceLatest as
            // its duplicate policy. The same caller context goes into both the run options and the
            // queued action.
            return GarriZoPlugin.Instance.ActionRunner.RunAsync(taskName, async token =>
            {
                string performOpsTaskName = taskName + ".Queued";
                string performOpsKey = BuildFacadeDesignerActionKey("PerformOperations");
                await EnqueueFacadeComputeMutationAsync(
                    performOpsTaskName,
                    performOpsKey,
                    DocumentActionDuplicatePolicy.CoalesceLatest,
                    queueToken => GarriZoPlugin.Instance.FacadeDesigner.PerformOperationsAsync(updatePreview, queueToken),
                    showInBackgroundDialog,
                    context).ConfigureAwait(false);
            }, options);
        }

        /// <summary>
        /// Queues a UI-thread mutation with no background dialog. The queued work checks the token
        /// once it reaches the UI thread and skips uiBody if cancellation was requested by then; a
        /// null uiBody completes with nothing done.
        /// </summary>
        public static Task<DocumentActionResult> EnqueueFacadeUiMutationAsync(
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
                    // Resumes on the captured UI context after uiBody finishes.
                    await uiBody().ConfigureAwait(true);
                }
            }, taskName + ".Ui"));
        }

        /// <summary>
        /// Queues work marked MutationWithCompute and passes body with the queue's token unchanged.
        /// Unlike the UI variant, this method adds no marshalling to the UI thread.
        /// </summary>
        public static Task<DocumentActionResult> EnqueueFacadeComputeMutationAsync(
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
        /// Example: ("Rebuild", "") gives "Facade.Zone.Rebuild:unknown", so all blank zone keys
        /// share the "unknown" suffix.
        /// </summary>
        public static string BuildFacadeZoneActionKey(string action, string zoneKey)
        {
            if (string.IsNullOrWhiteSpace(zoneKey))
            {
                zoneKey = "unknown";
            }

            return "Facade.Zone." + action + ":" + zoneKey;
        }

        public static string BuildFacadeBuildingActionKey(string action, string buildingName)
        {
            if (string.IsNullOrWhiteSpace(buildingName))
            {
                buildingName = "unknown";
            }

            return "Facade.Building." + action + ":" + buildingName;
        }

        /// <summary>
        /// The serial comes from the current document, then the plugin's stored serial, then 0.
        /// Example: serial 7 and "PerformOperations" give "Facade.Designer.PerformOperations:7".
        /// </summary>
        public static string BuildFacadeDesignerActionKey(string action)
        {
            uint serial = GarriZoPlugin.Instance?.CurrentDocument?.RuntimeSerialNumber ??
                          GarriZoPlugin.Instance?.DocumentSerialNumber ??
                          0;
            return "Facade.Designer." + action + ":" + serial.ToString();
        }

        /// <summary>
        /// Builds the queue options for both Enqueue methods, with the same precedence as
        /// RunPerformOperationsAsync: caller keys overwrite the document name and path.
        /// </summary>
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
                DisplayName = FriendlyFacadeActionName(taskName, key),
                GroupLabel = "Facade"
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

            // The target label prefers the zone title and falls back to the building name; it is
            // null when neither is present with a value.
            options.TargetLabel = GetContextString(options.Context, "ZoneTitle") ??
                                  GetContextString(options.Context, "BuildingName");
            return options;
        }

        private static string GetContextString(IReadOnlyDictionary<string, object> context, string key)
        {
            if (context == null || string.IsNullOrWhiteSpace(key))
            {
                return null;
            }

            // A non-null value is turned into text with ToString; a missing key or null value
            // gives null.
            return context.TryGetValue(key, out object value) && value != null ? value.ToString() : null;
        }

        /// <summary>
        /// Searches taskName and key, joined by a space, for keywords in a fixed order, ignoring
        /// case; the first match wins. "Zone.ApplyStyle.Rebuild" gives "Apply facade style" because
        /// Apply with Style is checked before Rebuild. PerformOperations is also checked before
        /// Rebuild, so the queued action from RunPerformOperationsAsync shows "Rebuild facade
        /// preview" unless its task name hits an earlier rule. No match gives an empty string.
        /// </summary>
        private static string FriendlyFacadeActionName(string taskName, string key)
        {
            string text = (taskName ?? string.Empty) + " " + (key ?? string.Empty);
            if (text.IndexOf("Apply", StringComparison.OrdinalIgnoreCase) >= 0 &&
                text.IndexOf("Style", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "Apply facade style";
            }

            if (text.IndexOf("Delete", StringComparison.OrdinalIgnoreCase) >= 0 ||
                text.IndexOf("Remove", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "Delete facade item";
            }

            if (text.IndexOf("PerformOperations", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "Rebuild facade preview";
            }

            if (text.IndexOf("Rebuild", StringComparison.OrdinalIgnoreCase) >= 0 ||
                text.IndexOf("Solve", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "Rebuild facade zone";
            }

            if (text.IndexOf("Unlink", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "Unlink facade blocks";
            }

            if (text.IndexOf("Relink", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "Relink facade blocks";
            }

            if (text.IndexOf("SetInput", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "Set facade inputs";
            }

            if (text.IndexOf("Visible", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "Update facade visibility";
            }

            return string.Empty;
        }

        /// <summary>
        /// Used when the plugin has no document action queue. It runs uiBody on the UI thread at
        /// once, with no key, duplicate handling or cancellation check, then reports success with
        /// the elapsed milliseconds.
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
        /// The compute fallback passes CancellationToken.None, so body cannot be cancelled; success
        /// and elapsed time are reported once it completes.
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
