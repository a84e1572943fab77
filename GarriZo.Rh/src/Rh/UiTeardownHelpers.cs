/*
 * Helpers for wiring designer UI to Rhino events and tearing it down again.
 * DesignerLifecycleHelpers attaches and detaches Idle and LayerTableEvent handlers, runs a
 * caller-supplied teardown over a list of views and shuts down a BrepPreviewConduit.
 * UiTeardownHelpers disposes objects and clears StackLayout items, swallowing exceptions. A null
 * handler, list, conduit, disposable or layout is ignored.
 */
using System;
using System.Collections.Generic;
using GarriZo.Visualization;
using Eto.Forms;
using Rhino;
using Rhino.DocObjects.Tables;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.UI.Gumball;

namespace GarriZo.Rh
{
    internal static class DesignerLifecycleHelpers
    {
        public static void RehookIdle(EventHandler handler)
        {
            if (handler == null) return;
            // Removing before adding means repeated calls leave one subscription instead of
            // accumulating duplicate Idle callbacks.
            RhinoApp.Idle -= handler;
            RhinoApp.Idle += handler;
        }

        public static void UnhookIdle(EventHandler handler)
        {
            if (handler == null) return;
            // Removing a handler that isn't attached has no effect, so this is safe to call more
            // than once.
            RhinoApp.Idle -= handler;
        }

        /// <summary>
        /// Same remove-then-add pattern as RehookIdle, for document layer-table changes.
        /// </summary>
        public static void RehookLayerTable(EventHandler<LayerTableEventArgs> handler)
        {
            if (handler == null) return;
            RhinoDoc.LayerTableEvent -= handler;
            RhinoDoc.LayerTableEvent += handler;
        }

        public static void UnhookLayerTable(EventHandler<LayerTableEventArgs> handler)
        {
            if (handler == null) return;
            RhinoDoc.LayerTableEvent -= handler;
        }

        public static void TearDownViews<TView>(IList<TView> views, Action<TView> tearDown)
        {
            if (views == null) return;
            for (int i = 0; i < views.Count; i++)
            {
                // A null teardown action skips the per-view work, but the list is still cleared
                // below.
                tearDown?.Invoke(views[i]);
            }
            views.Clear();
        }

        /// <summary>
        /// Always returns null, so callers can write conduit = TearDownConduit(conduit) and drop
        /// their reference in one step.
        /// </summary>
        public static BrepPreviewConduit TearDownConduit(BrepPreviewConduit conduit)
        {
            if (conduit == null) return null;
            // A failure in any reset step skips the remaining resets but still lets Dispose run
            // below.
            try
            {
                conduit.Clear();
                conduit.PreviewTexts?.Clear();
                conduit.CachedBoundingBox = null;
                conduit.Enabled = false;
            }
            catch { }
            // Dispose is outside the try, so an exception from it reaches the caller.
            conduit.Dispose();
            return null;
        }
    }

    internal static class UiTeardownHelpers
    {
        /// <summary>
        /// Any exception thrown by Dispose is swallowed.
        /// </summary>
        public static void TryDispose(IDisposable disposable)
        {
            if (disposable == null) return;
            try
            {
                disposable.Dispose();
            }
            catch { }
        }

        /// <summary>Safe cleanup for a <c>StackLayout</c> when the hierarchy may be partially disposed.</summary>
        public static void TryClearItems(StackLayout layout)
        {
            if (layout == null) return;
            try
            {
                // Any exception from clearing is swallowed.
                layout.Items.Clear();
            }
            catch { }
        }
    }
}
