/*
 * Enums for choosing grid cells: a source mode, filters on edges, sizes and row or column counts,
 * and include or exclude. Alias members share a value and do not shift the implicit numbering.
 */
namespace GarriZo.Parameter_Interfaces
{
    public enum GridSelectionSourceMode
    {
        None,
        AsIs,
        /// <summary>
        /// Include equals AsIs (1), so Invert stays 2.
        /// </summary>
        Include = AsIs,
        Invert
    }

    public enum GridCellFilterType
    {
        TopEdge,
        BottomEdge,
        LeftEdge,
        RightEdge,
        WidthLessOrEqual,
        /// <summary>
        /// After an alias the next member counts on from it: WidthLessThanEqual is 4, so
        /// WidthGreaterOrEqual is 5, and GridRowsGreaterThan ends at 19.
        /// </summary>
        WidthLessThanEqual = WidthLessOrEqual,
        WidthGreaterOrEqual,
        WidthGreaterThanEqual = WidthGreaterOrEqual,
        HeightLessOrEqual,
        HeightLessThanEqual = HeightLessOrEqual,
        HeightGreaterOrEqual,
        HeightGreaterThanEqual = HeightGreaterOrEqual,
        WidthLessThan,
        WidthGreaterThan,
        HeightLessThan,
        HeightGreaterThan,
        GridColumnsLessOrEqual,
        GridColumnsLessThanEqual = GridColumnsLessOrEqual,
        GridColumnsGreaterOrEqual,
        GridColumnsGreaterThanEqual = GridColumnsGreaterOrEqual,
        GridRowsLessOrEqual,
        GridRowsLessThanEqual = GridRowsLessOrEqual,
        GridRowsGreaterOrEqual,
        GridRowsGreaterThanEqual = GridRowsGreaterOrEqual,
        GridColumnsLessThan,
        GridColumnsGreaterThan,
        GridRowsLessThan,
        GridRowsGreaterThan
    }

    public enum GridCellFilterMode
    {
        Include,
        Exclude
    }
}
