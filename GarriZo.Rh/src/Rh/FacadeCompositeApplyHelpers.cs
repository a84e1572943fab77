/*
 * Moves the operations of a composite facade operation into an existing composite view.
 * TryGetSubview maps a section type to one of a zone view's subviews. ReplaceOperations first
 * queues a purge of the target zone's facade output, then tears down and clears the old operation
 * views and operations. It then re-parents each source operation to the target, builds a view for
 * it and rebuilds the dynamic UI.
 */
using GarriZo.FacadeUI;
using GarriZo.Rh.FacadeUI;
using GarriZo.UI;

namespace GarriZo.Rh
{
    internal static class FacadeCompositeApplyHelpers
    {
        /// <summary>
        /// Only Plate, Glazing and Offset map to subviews. Any other tag, a null zone view or a
        /// null subview gives false with subview set to null.
        /// </summary>
        public static bool TryGetSubview(FacadeZoneView zoneView, SectionType tag, out FacadeZoneSubview subview)
        {
            subview = null;
            if (zoneView == null)
            {
                return false;
            }

            switch (tag)
            {
                case SectionType.Plate:
                    subview = zoneView.PlateSubview;
                    return subview != null;
                case SectionType.Glazing:
                    subview = zoneView.GlazingSubview;
                    return subview != null;
                case SectionType.Offset:
                    subview = zoneView.OffsetSubview;
                    return subview != null;
                default:
                    return false;
            }
        }

        public static bool ReplaceOperations(
            FacadeCompositeOperationView targetView,
            GarriZo.Facade.Operation_Interfaces.FacadeCompositeOperation sourceComposite,
            LayerUtils layerUtils)
        {
            // Returns false with nothing changed when any argument is null, or when the target's
            // composite or view list is null.
            if (targetView == null || sourceComposite == null || layerUtils == null)
            {
                return false;
            }

            if (targetView.CompositeOperation == null || targetView.OperationViews == null)
            {
                return false;
            }

            // The purge is queued before anything is cleared; it is skipped when there is no
            // current document or zone model.
            EnqueuePurgeForReplacedOperations(targetView);

            for (int i = 0; i < targetView.OperationViews.Count; i++)
            {
                targetView.OperationViews[i]?.TearDown();
            }

            targetView.OperationViews.Clear();
            targetView.CompositeOperation.Clear();

            // Views and operations are added in the same loop, so index i in OperationViews
            // matches index i in the composite. Each new view gets null as its third argument.
            for (int i = 0; i < sourceComposite.Operations.Count; i++)
            {
                GarriZo.Facade.Operation_Interfaces.FacadeOperation operation = sourceComposite.Operations[i];
                operation.ParentOperation = targetView.CompositeOperation;
                operation.LayerUtils = layerUtils;
                FacadeOperationView opView = new FacadeOperationView(
                    targetView,
                    operation,
                    null);
                targetView.OperationViews.Add(opView);
                targetView.CompositeOperation.AddOperation(operation);
            }

            targetView.RebuildDynamicUI();
            return true;
        }

        private static void EnqueuePurgeForReplacedOperations(FacadeCompositeOperationView targetView)
        {
            Rhino.RhinoDoc doc = GarriZoPlugin.Instance?.CurrentDocument;
            var zone = targetView?.FacadeZoneSubview?.Model;
            if (doc == null || zone == null)
            {
                return;
            }

            LayerUtils.EnqueueFacadePurgeForZone(doc, zone);
        }
    }
}
