/*
 * Mutable data holder for a grid layout: key, label, row and column counts, plan count, and
 * per-column and per-row sizes.
 */
using System.Collections.Generic;

namespace GarriZo.Parameter_Interfaces
{
    public sealed class GridTopologyLayout
    {
        public string Key { get; set; }

        public string Label { get; set; }

        public int Rows { get; set; }

        public int Columns { get; set; }

        public int PlanCount { get; set; }

        /// <summary>
        /// Both size lists start empty rather than null, so callers can add to them directly.
        /// </summary>
        public List<double> ColumnWidths { get; set; } = new List<double>();

        public List<double> RowHeights { get; set; } = new List<double>();
    }
}
