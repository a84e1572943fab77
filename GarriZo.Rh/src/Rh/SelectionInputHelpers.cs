/*
 * Turns Rhino object references from a selection into Brep copies paired with their object ids,
 * either for the first reference only or for every reference that resolves to a Brep. Both methods
 * hand back duplicates, so edits to the returned Breps don't touch the document's geometry.
 */
using Rhino.DocObjects;
using Rhino.Geometry;
using System;
using System.Collections.Generic;

namespace GarriZo.Rh
{
    internal static class SelectionInputHelpers
    {
        public static bool TryGetSingleBrep(ObjRef[] objs, out Brep brep, out Guid guid)
        {
            brep = null;
            guid = Guid.Empty;

            if (objs == null || objs.Length == 0)
                return false;

            // Only the first reference is considered. Later entries are ignored even when the
            // first one fails to resolve.
            var firstObj = objs[0];
            if (firstObj == null)
                return false;

            var sourceBrep = firstObj.Brep();
            if (sourceBrep == null)
                return false;

            brep = sourceBrep.DuplicateBrep();
            guid = firstObj.ObjectId;
            return brep != null;
        }

        public static bool TryGetBrepsAndGuids(ObjRef[] objs, out List<Brep> breps, out List<Guid> guids)
        {
            breps = new List<Brep>();
            guids = new List<Guid>();

            // A null or empty array still leaves both out lists empty but non-null.
            if (objs == null || objs.Length == 0)
                return false;

            foreach (var obj in objs)
            {
                // Null entries, non-Breps and failed duplicates are skipped together, so breps[i]
                // and guids[i] always describe the same object.
                if (obj == null)
                    continue;

                var sourceBrep = obj.Brep();
                if (sourceBrep == null)
                    continue;

                var duplicatedBrep = sourceBrep.DuplicateBrep();
                if (duplicatedBrep == null)
                    continue;

                breps.Add(duplicatedBrep);
                guids.Add(obj.ObjectId);
            }

            // True when at least one Brep was collected. For example, 3 references with one
            // non-Brep give 2 entries and true.
            return breps.Count > 0;
        }
    }
}
