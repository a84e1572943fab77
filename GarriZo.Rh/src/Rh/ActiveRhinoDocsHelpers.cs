using Rhino;

namespace GarriZo.Rh
{
    internal static class ActiveRhinoDocsHelpers
    {
        /// <summary>
        /// Redraws the views of the plug-in's document (or the active one) now; call it on the UI
        /// thread.
        /// </summary>
        public static void RequestViewRedrawImmediate()
        {
            (GarriZoPlugin.Instance?.CurrentDocument ?? RhinoDoc.ActiveDoc)?.Views.Redraw();
        }
    }
}
