/*
 * Feeds geometry into a Massing model in one of two ways: a single picked Brep with its object id,
 * or breps resolved from a plan curve and then given a storey count and storey height.
 * TryResolvePlanInputBreps is meant to run first, and its breps are then passed to ApplyPlanInput.
 * When an argument is invalid, each apply method returns without changing the model.
 */
using System;
using System.Collections.Generic;
using GarriZo.DetailedMassing;
using Rhino.Geometry;

namespace GarriZo.Rh.MassingUI
{
    internal static class MassingInputSetupHelper
    {
        /// <summary>
        /// A null model or brep, or an empty id, leaves the model unchanged.
        /// </summary>
        public static void ApplyDirectBrepInput(Massing model, Brep brep, Guid guid)
        {
            if (model == null || brep == null || guid == Guid.Empty)
            {
                return;
            }

            model.ConstructInputs(new List<Brep> { brep }, new List<Guid> { guid });
        }

        public static bool TryResolvePlanInputBreps(Guid curveGuid, double targetHeight, out List<Brep> breps)
        {
            // The curve id is wrapped in a one-item array; a null or empty result reports false.
            breps = Massing.ResolveBrepsFromPlanReferences(new[] { curveGuid }, targetHeight);
            return breps != null && breps.Count > 0;
        }

        public static void ApplyPlanInput(
            Massing model,
            List<Brep> breps,
            Guid curveGuid,
            Guid? textGuid,
            int floors,
            double standardStoreyHeight)
        {
            if (model == null || breps == null || breps.Count == 0)
            {
                return;
            }

            if (curveGuid == Guid.Empty || floors <= 0 || standardStoreyHeight <= 0.0)
            {
                return;
            }

            // These breps come from a curve, not from picked objects, so the id list is empty.
            model.ConstructInputs(breps, new List<Guid>());
            model.UseStoreyHeightOverride = true;
            model.OverrideStoreyCount = floors;
            model.StandardStoreyHeight = standardStoreyHeight;
            model.UseInputGeometryHeightOverride = true;
            // The total height is floors times storey height, so 5 floors at 3.0 give 15.0.
            model.InputGeometryHeightOverride = floors * standardStoreyHeight;
            model.SetPlanInputReferences(new List<Guid> { curveGuid }, textGuid, floors);
        }
    }
}
