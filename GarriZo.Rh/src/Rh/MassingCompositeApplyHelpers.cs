/*
 * Replaces the operations in a composite operation view with those of a source composite. After
 * null checks, it clears the view, wraps each source operation in a new operation view, adds it to
 * both the view list and the target composite, then rebuilds the UI.
 */
using GarriZo.DetailedMassing.Operation_Interfaces;
using GarriZo.Execution;
using GarriZo.MassingUI;
using GarriZo.Rh.MassingUI;

namespace GarriZo.Rh
{
    internal static class MassingCompositeApplyHelpers
    {
        public static bool ReplaceOperations(
            CompositeOperationView targetView,
            MassingCompositeOperation sourceComposite)
        {
            if (targetView == null || sourceComposite == null)
            {
                return false;
            }

            // Both false returns happen before ClearOps, so a failed call leaves the target's
            // operations untouched.
            if (targetView.CompositeOperation == null || targetView.OperationViews == null)
            {
                return false;
            }

            // Old operations are cleared first; source operations are then added to the target
            // without copying.
            targetView.ClearOps(false);

            // Source operations are added in order, so the target keeps the source's sequence.
            for (int i = 0; i < sourceComposite.Operations.Count; i++)
            {
                MassingOperation operation = sourceComposite.Operations[i];
                OperationView opView = new OperationView(targetView, operation, null);
                targetView.OperationViews.Add(opView);
                targetView.CompositeOperation.Operations.Add(operation);
            }

            // A single rebuild after all operation views are added.
            targetView.RebuildDynamicUI();
            return true;
        }
    }
}
