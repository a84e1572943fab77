/*
 * Supplies object selections behind ISelectionService in two ways: one prompts the user in Rhino
 * through GetObject, the other returns ObjRef batches queued ahead of time, one batch per
 * GetObjects call. Both return an empty array rather than throwing when there is no usable
 * selection, so callers should test Length instead of catching.
 */
using Rhino;
using Rhino.DocObjects;
using Rhino.Input.Custom;
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

namespace GarriZo.Testing
{
    public class InteractiveSelectionService : ISelectionService
    {
        public ObjRef[] GetObjects(string prompt, ObjectType filter, int minCount = 1, int maxCount = int.MaxValue, bool allowPreselection = true, bool allowSubObjects = false)
        {
            var go = new GetObject();
            go.SetCommandPrompt(prompt);
            go.GeometryFilter = filter;
            go.SubObjectSelect = allowSubObjects;

            if (allowPreselection)
                go.EnablePreSelect(true, true);
            else
                go.EnablePreSelect(false, true);

            // Single-pick Get is used when at most one object is allowed. Otherwise GetMultiple
            // enforces the count range; for example, minCount 2 and maxCount 5 let the user pick
            // two to five objects.
            var res = (maxCount > 1) ? go.GetMultiple(minCount, maxCount) : go.Get();
            if (res != Rhino.Input.GetResult.Object) return new ObjRef[0]; // Return empty on cancel or failure

            return go.Objects().ToArray();
        }
    }

    public class ScriptedSelectionService : ISelectionService
    {
        private readonly Queue<ObjRef[]> _scriptedBatches = new Queue<ObjRef[]>();

        public void Enqueue(Guid[] ids)
        {
            var doc = RhinoDoc.ActiveDoc;
            // The ObjRefs are bound to whichever document is active when the batch is enqueued,
            // not when it is later returned.
            var objRefs = ids.Select(id => new ObjRef(doc, id)).ToArray();
            _scriptedBatches.Enqueue(objRefs);
        }

        public ObjRef[] GetObjects(string _prompt, ObjectType _filter, int _minCount = 1, int _maxCount = int.MaxValue, bool _allowPreselection = true, bool _allowSubObjects = false)
        {
            try
            {
                if (_scriptedBatches.Count == 0)
                    throw new InvalidOperationException("No scripted selection batches are available.");

                // The batch is dequeued before the range check, so a batch rejected for its size
                // is still consumed and the next call moves on. For example, an empty batch under
                // the default minCount of 1 is logged and dropped.
                var next = _scriptedBatches.Dequeue();
                if (next.Length < _minCount || next.Length > _maxCount)
                {
                    throw new InvalidOperationException(
                        $"Scripted selection batch contains {next.Length} objects, which is outside the allowed range of {_minCount} to {_maxCount}.");
                }
                    
                return next;
            }
            catch (Exception ex)
            {
                ReleaseConsole.WriteLine($"[ScriptedSelectionService] Error during GetObjects: {ex.Message}");
                return new ObjRef[0];
            }
        }

        public void Clear()
        {
            _scriptedBatches.Clear();
        }
    }
}
