/*
 * Runs a list of child massing operations one after another against the same Massing context, then
 * rebuilds the display meshes once at the end. Before each child runs, its index-set parameters
 * and its integer parameters that accept symbolic tokens are re-bound to the context's current
 * breps, so tokens and upper bounds match what earlier children produced. A saved composite is
 * restored by turning each stored child record into an OperationSaveData and passing it to
 * OperationFactory. Removal passes down to every child before the base clean-up runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using GarriZo.DetailedMassing.StateManagement;
using GarriZo.DetailedMassing.Operations;
using GarriZo.Parameter_Interfaces;
using GarriZo.Visualization;
using Rhino;
using Rhino.Geometry;
using GarriZo.DetailedMassing;

namespace GarriZo.DetailedMassing.Operation_Interfaces
{
    public class MassingCompositeOperation : MassingOperation
    {
        /// <summary>
        /// Children in run order: Apply walks them front to back, FromSaveData appends to this
        /// list, and OnRemoved empties it.
        /// </summary>
        public List<MassingOperation> Operations { get; set; } = new List<MassingOperation>();

        /// <summary>
        /// Flattens each child's parameter list in child order, so the composite exposes all of its
        /// children's controls as one list.
        /// </summary>
        public override List<IUIParameter> GetParameters()
        {
            return Operations.SelectMany(op => op.GetParameters()).ToList();
        }

        public override string Name => "MassingCompositeOperation";
        public override string Description => "Apply multiple massing operations in sequence.";

        public override void Apply(Massing context)
        {
            // Snapshots copies of the breps as they stood before any child ran.
            InputBreps = context.CurrentBreps.Select(b => b.DuplicateBrep()).ToList();

            foreach (var op in Operations)
            {
                // Resolve index-set parameters against the current pipeline state,
                // so symbolic tokens keep working after earlier children modify geometry.
                var parameters = op?.GetParameters();
                if (parameters != null)
                {
                    for (int i = 0; i < parameters.Count; i++)
                    {
                        if (parameters[i] is IndexSetParameter indexSetParameter)
                        {
                            // The lambda reads context.CurrentBreps when a token is resolved, not
                            // when it is bound, so it sees the pipeline state at resolution time.
                            indexSetParameter.SetSymbolResolver(token =>
                                context.ResolveIndexSetSymbolToken(token, context.CurrentBreps));

                            // Caps the index range at the current brep count: with 5 breps the
                            // maximum becomes 4, and with no breps the previous maximum is left as
                            // it was.
                            int count = context.CurrentBreps?.Count ?? 0;
                            if (count > 0)
                                indexSetParameter.SetMax(count - 1);
                        }
                        else if (parameters[i] is IntegerParameter integerParameter &&
                                 integerParameter.SupportsSymbolicTokens)
                        {
                            integerParameter.SetSymbolResolver(token =>
                                context.ResolveIndexSetSymbolToken(token, context.CurrentBreps));

                            int count = context.CurrentBreps?.Count ?? 0;
                            if (count > 0)
                                integerParameter.SetMax(count - 1);
                        }
                    }
                }

                // Each child works on context.CurrentBreps as the previous children left it, and
                // the next child's parameters are bound against that result.
                op.Apply(context);
            }

            // Rebuild display meshes once for the whole pipeline.
            context.CurrentMeshes = MeshingHelper.CreateDisplayMeshes(
                context.CurrentBreps,
                DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits(20000),
                DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits(100));
        }

        public override void FromSaveData(Dictionary<string, object> parameters)
        {
            // Without a SubOperations entry nothing is restored, and Operations keeps whatever it
            // already held.
            if (!parameters.TryGetValue("SubOperations", out var opsObj)) return;

            // After a JSON round-trip the children arrive as `JObject`s with
            // Type/Phase/Parameters. Each one is converted to `OperationSaveData`
            // and restored through `OperationFactory.OperationFromSaveData`.
            List<object>? subOpsData = null;
            // Accepts either a JArray from deserialized JSON or an in-memory List<object>; any
            // other shape ends the restore.
            if (opsObj is JArray jArr)
                subOpsData = jArr.ToObject<List<object>>();
            else if (opsObj is List<object> list)
                subOpsData = list;

            if (subOpsData == null) return;

            // Older saves carried no Phase on composite children. If no child
            // declares a phase, every restored child is forced to `PreFloorSplit`.
            bool anyPhaseDeclared = false;

            foreach (var item in subOpsData)
            {
                // Only JObject items are read, and a child that lacks a string Type or a
                // Parameters entry is skipped without any error.
                if (item is not JObject jObj) continue;

                var childDict = jObj.ToObject<Dictionary<string, object>>();
                if (childDict == null) continue;
                if (!childDict.TryGetValue("Type", out var typeObj)) continue;
                if (!childDict.TryGetValue("Parameters", out var childParamsObj)) continue;

                if (typeObj is not string childType) continue;

                var childSaveData = new OperationSaveData { Type = childType };

                // Phase is optional: older composites will not have it.
                if (childDict.TryGetValue("Phase", out var phaseObj))
                {
                    // A Phase value that is not a string becomes null here and does not count as
                    // declared.
                    childSaveData.Phase = phaseObj as string;
                    if (!string.IsNullOrWhiteSpace(childSaveData.Phase))
                        anyPhaseDeclared = true;
                }

                Dictionary<string, object>? childParams = null;
                // Parameters may be a JObject or an already-built dictionary; any other shape
                // drops the child.
                if (childParamsObj is JObject jChildParams)
                    childParams = jChildParams.ToObject<Dictionary<string, object>>();
                else if (childParamsObj is Dictionary<string, object> d)
                    childParams = d;
                if (childParams == null) continue;
                childSaveData.Parameters = childParams;

                var op = OperationFactory.OperationFromSaveData(childSaveData);

                // Floor-height operations are not kept as composite children.
                if (op is FloorHeightsOperation) continue;
                if (op == null) continue;

                // Restored children are appended after any that were already in the list.
                Operations.Add(op);
            }

            // The fallback phase is written onto every entry in Operations, including children
            // that were present before this call.
            if (!anyPhaseDeclared)
            {
                for (int i = 0; i < Operations.Count; i++)
                {
                    if (Operations[i] == null) continue;
                    Operations[i].Phase = MassingOperationPhase.PreFloorSplit;
                }
            }
        }

        public override void OnRemoved()
        {
            // Children release their own state first; then the list is emptied and the base clears
            // InputBreps.
            for (int i = 0; i < Operations.Count; i++)
            {
                Operations[i]?.OnRemoved();
            }
            Operations.Clear();

            base.OnRemoved();
        }
    }
}
