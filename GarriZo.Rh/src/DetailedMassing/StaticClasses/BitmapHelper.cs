/*
 * Captures the active Rhino view as a bitmap, turns a bitmap into PNG Base64 text, and unhides the
 * objects in the plugin's current document. The capture and unhide methods read the document
 * through GarriZoPlugin.Instance and stop early when no document or active view exists. The three
 * methods share no state and need no call order.
 */
using GarriZo.Rh;
using Rhino;
using Rhino.Display;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace GarriZo.DetailedMassing.StaticClasses
{
    public class BitmapHelper
    {
        public static Bitmap CaptureActiveViewport()
        {
            var doc = GarriZoPlugin.Instance?.CurrentDocument;
            var view = doc?.Views?.ActiveView;
            if (view == null)
            {
                GarriZo.ReleaseConsole.WriteLine("⚠ No active view found.");
                return null;
            }

            var size = view.Size;
            // The capture uses the view's own pixel size and 300 dpi, and is limited to the
            // viewport area.
            var settings = new ViewCaptureSettings(view, size, 300)
            {
                ViewArea = ViewCaptureSettings.ViewAreaMapping.Viewport,
                RasterMode = true,  // Capture exactly as viewport appears
                DrawBackground = true, // Include background from viewport
                DrawGrid = false
            };

            return ViewCapture.CaptureToBitmap(settings);
        }

        public static string BitmapToBase64(Bitmap bmp)
        {
            using (var ms = new MemoryStream())
            {
                // PNG is lossless, so the Base64 text decodes back to the same pixels.
                bmp.Save(ms, ImageFormat.Png);
                return Convert.ToBase64String(ms.ToArray());
            }
        }

        public static void RestoreVisibility()
        {
            var doc = GarriZoPlugin.Instance?.CurrentDocument; 
            if (doc == null) return;

            var settings = new Rhino.DocObjects.ObjectEnumeratorSettings
            {
                IncludeLights = false,
                IncludeGrips = false,
                NormalObjects = true,
                LockedObjects = true,
                ActiveObjects = true,
                HiddenObjects = true,   // include hidden ones now
                VisibleFilter = false // disable filtering inside settings
            };

            var allObjs = doc.Objects.GetObjectList(settings);
            foreach (var obj in allObjs)
            {
                // The redraw below runs once after every enumerated object is shown, not once per
                // object.
                doc.Objects.Show(obj, false);
            }

            doc.Views.Redraw();
        }
    }
}
