/*
 * Moves JSON between objects, the viewport and disk. JsonImportHelpers turns a JSON string into a
 * typed object and reports problems through ReleaseConsole instead of throwing. JsonExportHelpers
 * captures the active viewport as Base64 image text and writes an indented JSON payload to a file
 * the user picks in an Eto save dialog.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using static GarriZo.DetailedMassing.StaticClasses.BitmapHelper;

namespace GarriZo.Rh
{
    internal static class JsonImportHelpers
    {
        /// <summary>
        /// Deserializes <paramref name="json"/> into <typeparamref name="T"/>.
        /// Returns false after emitting a user-facing message when the payload is empty or malformed.
        /// </summary>
        public static bool TryDeserialize<T>(
            string json,
            out T result,
            string emptyMessage = "⚠ Invalid or empty JSON string.",
            string parseErrorPrefix = "⚠ Failed to parse composite: ")
            where T : class
        {
            // Cleared first so that result is null on every false return.
            result = null;

            if (string.IsNullOrWhiteSpace(json))
            {
                ReleaseConsole.WriteLine(emptyMessage);
                return false;
            }

            try
            {
                result = JsonConvert.DeserializeObject<T>(json);
                // JsonConvert returns null for a payload such as the literal null. That case
                // counts as failure and prints no message.
                return result != null;
            }
            catch (JsonException ex)
            {
                // Only JsonException is caught; any other exception reaches the caller.
                ReleaseConsole.WriteLine(parseErrorPrefix + ex.Message);
                return false;
            }
        }
    }
    internal static class JsonExportHelpers
    {
        /// <summary>
        /// Returns null when CaptureActiveViewport yields no bitmap, otherwise the Base64 text of
        /// the capture.
        /// </summary>
        public static string CaptureViewportIconBase64()
        {
            var viewportBitmap = CaptureActiveViewport();
            if (viewportBitmap == null)
                return null;
            try
            {
                return BitmapToBase64(viewportBitmap);
            }
            finally
            {
                // The bitmap is disposed whether or not encoding throws, since the caller only
                // receives the string.
                viewportBitmap.Dispose();
            }
        }


        /// <summary>
        /// Returns false when the dialog is not confirmed with Ok. Exceptions from
        /// File.WriteAllText are not caught here.
        /// </summary>
        public static bool SaveJsonToFile(object payload, string dialogTitle, string directoryPath, string defaultFileName)
        {
            // directoryPath must be an absolute path: new Uri throws for null or relative input
            // before the dialog opens.
            var saveDialog = new Eto.Forms.SaveFileDialog
            {
                Title = dialogTitle,
                Directory = new Uri(directoryPath),
                Filters = { new Eto.Forms.FileFilter("JSON", ".json") },
                FileName = defaultFileName
            };

            // A null owner shows the dialog without a parent window.
            if (saveDialog.ShowDialog(null) != Eto.Forms.DialogResult.Ok)
                return false;

            // Overwrites any existing file at the chosen path.
            File.WriteAllText(saveDialog.FileName, JsonConvert.SerializeObject(payload, Formatting.Indented));
            ReleaseConsole.WriteLine("✔ Exported to " + saveDialog.FileName);
            return true;
        }
    }
}
