/*
 * Holds one grid-cell filter rule as mutable settings; new rules start enabled in Exclude mode.
 */
namespace GarriZo.Parameter_Interfaces
{
    public sealed class GridCellFilterRule
    {
        public GridCellFilterType Type { get; set; }

        public double Threshold { get; set; }

        public GridCellFilterMode Mode { get; set; } = GridCellFilterMode.Exclude;

        public bool Enabled { get; set; } = true;
    }
}
