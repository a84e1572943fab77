namespace GarriZo.Facade.Operations;

using System.Collections.Generic;
using Rhino.Geometry;

/// <summary>
/// Describes how one semantic source may be segmented into cells before it has been placed onto a panel.
/// </summary>
public sealed class GlazingGridPlanSet
{
    public string? SourceOperationName { get; set; }

    /// <summary>
    /// Initialised to an empty list, so callers can add plans without a null check.
    /// </summary>
    public List<GlazingGridPlan> Plans { get; set; } = new();
}

/// <summary>
/// One panel-local parametric grid.
///
/// The local coordinate convention is:
/// <list type="bullet">
///   <item><description>Origin starts in the lower-left corner.</description></item>
///   <item><description>U runs to the right.</description></item>
///   <item><description>V runs upward.</description></item>
///   <item><description>Rows are ordered from top to bottom.</description></item>
///   <item><description>Columns are ordered from left to right.</description></item>
/// </list>.
/// </summary>
public sealed class GlazingGridPlan
{
    public int SourceDefinitionIndex { get; set; }

    public int SourcePlacementIndex { get; set; }

    public string? SemanticSourceId { get; set; }

    public double SourceWidth { get; set; }

    public double SourceHeight { get; set; }

    /// <summary>
    /// Defaults to world XY, so a plan whose placement is never set still has a valid plane.
    /// </summary>
    public Plane SourcePlacementPlane { get; set; } = Plane.WorldXY;

    public int Rows { get; set; }

    public int Columns { get; set; }

    /// <summary>
    /// Cells can be compared with Rows and Columns only through RowIndex and ColumnIndex; U0..V1
    /// give the real extent and need not match an even split of SourceWidth and SourceHeight.
    /// </summary>
    public List<GlazingGridCell> Cells { get; set; } = new();

    public string? PlanHash { get; set; }
}

/// <summary>
/// One panel-local cell in a parametric glazing grid.
///
/// Cells are stored with two coordinate systems:
/// <list type="bullet">
///   <item><description>RowIndex and ColumnIndex are symbolic indices for UI/debugging.</description></item>
///   <item><description>U0, U1, V0, and V1 are the actual parameter-space boundaries.</description></item>
/// </list>.
/// </summary>
public sealed class GlazingGridCell
{
    public string? CellId { get; set; }

    public int RowIndex { get; set; }
    public int ColumnIndex { get; set; }

    public double U0 { get; set; }
    public double U1 { get; set; }
    public double V0 { get; set; }
    public double V1 { get; set; }

    /// <summary>
    /// Clamped at zero, so a cell with U1 below U0 reports zero width instead of a negative one,
    /// and Area stays non-negative.
    /// </summary>
    public double Width => System.Math.Max(0.0, U1 - U0);
    public double Height => System.Math.Max(0.0, V1 - V0);
    /// <summary>
    /// Example: U0=0, U1=0.5, V0=0.25, V1=1 gives Width 0.5, Height 0.75, Area 0.375.
    /// </summary>
    public double Area => Width * Height;

    /// <summary>
    /// Optional topology adjacency. This is intentionally generic so this class
    /// can represent non-rectangular grids without requiring a graph library.
    /// </summary>
    public List<string> NeighborCellIds { get; set; } = new();
}
