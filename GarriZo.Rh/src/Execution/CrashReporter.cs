/*
 * Writes crash bundles under the roaming application data folder, in GarriZo/CrashReports.
 * TryWriteReport creates a timestamped folder holding crash-report.txt, with action, environment,
 * document, context and exception sections, and then tries to save the current document beside it
 * as crash-model.3dm. GetBundleFolderPath maps a report path back to that folder, and
 * TryAttachRecoveryToBundle uses it to copy a recovery file in under the same model name. Every
 * public entry point except the folder getters swallows its own exceptions, so crash handling can
 * call them freely.
 */
using System;
using System.IO;
using Rhino;
using Rhino.Commands;
using GarriZo.Core;
using GarriZo.Rh;

namespace GarriZo.Execution
{
    public static class CrashReporter
    {
        /// <summary>
        /// Returns the full path of crash-report.txt, or null when any step fails before the report
        /// file is finished; options may be null, which leaves Source blank and skips the Context
        /// section.
        /// </summary>
        public static string TryWriteReport(string actionName, Exception ex, ActionRunOptions options)
        {
            try
            {
                var folder = GetReportFolder();
                Directory.CreateDirectory(folder);

                // The timestamp runs down to milliseconds, so two reports written in the same
                // second still get separate bundle folders.
                var timeStamp = DateTime.Now.ToString("yyyyMMdd_HHmmss_fff");
                var bundleFolder = Path.Combine(folder, $"massing_crash_{timeStamp}");
                Directory.CreateDirectory(bundleFolder);

                var filePath = Path.Combine(bundleFolder, "crash-report.txt");
                using (var writer = new StreamWriter(filePath, false))
                {
                    writer.WriteLine("=== GarriZo Crash Report ===");
                    writer.WriteLine($"Timestamp: {DateTime.Now:O}");
                    writer.WriteLine($"Action: {actionName}");
                    writer.WriteLine($"Source: {options?.Source}");
                    writer.WriteLine();

                    writer.WriteLine("--- Environment ---");
                    writer.WriteLine($"Rhino Version: {RhinoApp.Version}");
                    writer.WriteLine($"Plugin: {GarriZoPlugin.Instance.Name} v{GarriZoPlugin.Instance.Version}");
                    writer.WriteLine($".Net Version: {Environment.Version}");
                    writer.WriteLine($"OS: {Environment.OSVersion}");
                    writer.WriteLine();

                    // The document section is written only when the plugin has a current document;
                    // otherwise the report goes straight from environment to context.
                    var doc = GarriZoPlugin.Instance?.CurrentDocument;
                    if (doc != null)
                    {
                        writer.WriteLine("--- Document Info ---");
                        writer.WriteLine($"Document Name: {doc.Name}");
                        writer.WriteLine($"Path: {doc.Path}");
                        writer.WriteLine($"Is Modified: {doc.Modified}");
                        writer.WriteLine();
                    }

                    // Context entries are written as "key: value" lines in dictionary enumeration
                    // order, using each value's ToString.
                    if (options != null && options.Context.Count > 0)
                    {
                        writer.WriteLine("--- Context ---");
                        foreach (var kvp in options.Context)
                        {
                            writer.WriteLine($"{kvp.Key}: {kvp.Value}");
                        }
                        writer.WriteLine();
                    }

                    writer.WriteLine("--- Exception ---");
                    writer.WriteLine(ex.ToString());
                }

                // Save model snapshot (best-effort).
                TrySaveModel(bundleFolder, "crash-model.3dm");

                return filePath;
            }
            catch
            {
                // Crash reporter must never throw.
                return null;
            }
        }

        public static string GetReportFolderPath()
        {
            return GetReportFolder();
        }

        /// <summary>
        /// A report's bundle folder is normally just its containing directory. When that directory
        /// does not exist, it tries a sibling folder named after the report file without its
        /// extension, and returns null if that is missing too.
        /// </summary>
        public static string GetBundleFolderPath(string reportPath)
        {
            if (string.IsNullOrWhiteSpace(reportPath))
            {
                return null;
            }

            var parent = Path.GetDirectoryName(reportPath);
            if (!string.IsNullOrWhiteSpace(parent) && Directory.Exists(parent))
            {
                return parent;
            }

            var folder = Path.GetDirectoryName(reportPath);
            var fallbackName = Path.GetFileNameWithoutExtension(reportPath);
            if (string.IsNullOrWhiteSpace(folder) || string.IsNullOrWhiteSpace(fallbackName))
            {
                return null;
            }

            var guessed = Path.Combine(folder, fallbackName);
            return Directory.Exists(guessed) ? guessed : null;
        }

        public static void TryAttachRecoveryToBundle(string reportPath, string recoveryPath)
        {
            try
            {
                // Does nothing unless both paths are given and the recovery file exists.
                if (string.IsNullOrWhiteSpace(reportPath) || string.IsNullOrWhiteSpace(recoveryPath) || !File.Exists(recoveryPath))
                {
                    return;
                }

                var bundleFolder = GetBundleFolderPath(reportPath);
                if (string.IsNullOrWhiteSpace(bundleFolder))
                {
                    return;
                }

                var target = Path.Combine(bundleFolder, "crash-model.3dm");
                // Overwrites any crash-model.3dm that TrySaveModel already wrote, so the bundle
                // ends up holding the recovery save instead.
                File.Copy(recoveryPath, target, true);
            }
            catch
            {
                // Attaching recovery is best-effort.
            }
        }

        private static string GetReportFolder()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "GarriZo",
                "CrashReports"
            );
        }

        /// <summary>
        /// Saves the document with dialogs suppressed so that nothing prompts the user while a
        /// crash is being handled; the result of WriteFile is ignored.
        /// </summary>
        private static void TrySaveModel(string bundleFolder, string fileName)
        {
            try
            {
                // Plugin state is pushed into the document first so that the snapshot file
                // includes it; a failure there does not stop the save.
                TryFlushPluginStateToDocument();

                var doc = GarriZoPlugin.Instance?.CurrentDocument;
                if (doc == null) return;

                var savePath = Path.Combine(bundleFolder, fileName);
                var options = new Rhino.FileIO.FileWriteOptions { SuppressDialogBoxes = true };
                doc.WriteFile(savePath, options);
            }
            catch
            {
                // Best-effort only.
            }
        }

        private static void TryFlushPluginStateToDocument()
        {
            try
            {
                GarriZoPlugin.Instance?.SaveStateToDocument();
            }
            catch
            {
                // Best-effort only.
            }
        }
    }
}
