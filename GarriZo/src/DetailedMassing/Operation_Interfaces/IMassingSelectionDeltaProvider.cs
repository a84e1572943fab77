/*
 * Contract for previewing a selection on massing breps: which source indices are selected, and
 * replacement breps keyed by integer for those indices.
 */
using System.Collections.Generic;
using GarriZo.DetailedMassing;
using Rhino.Geometry;

namespace GarriZo.DetailedMassing.Operation_Interfaces
{
    public interface IMassingSelectionDeltaProvider
    {
        HashSet<int> GetSelectedIndicesForPreview(Massing context, IReadOnlyList<Brep> breps);
        Dictionary<int, Brep> BuildPreviewPostBreps(
            Massing context,
            IReadOnlyList<Brep> sourceBreps,
            IEnumerable<int> selectedIndices);
    }
}
