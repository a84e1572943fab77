/*
 * Builds window-frame solids for the glazing grid cells planned by a
 * PlanDynamicGlazingGridOperation dependency and emits each frame as a block definition instance.
 * Execute reads the plan set and source panel operation from the planner and builds, once per run,
 * a bottom-edge descriptor and a curvature descriptor for each panel definition. It then groups
 * plans into topologies keyed by rows, columns and quantized sizes, and hands those layouts to the
 * cell-selector parameter. For every cell the mask selects, it derives a placement plane along the
 * panel's bottom edge and a quantized signature key. It passes a builder that makes the frame by
 * splitting and offsetting a cell surface, with a boolean-difference route as fallback, and caches
 * the local breps per cell until ResetData. Trace logs record column counts, selector rules and
 * selector state for each plan.
 */
using Rhino;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Operation = GarriZo.Facade.Operation_Interfaces.FacadeCompositeOperation;
using GarriZo.Core.Validation;
using GarriZo.Parameter_Interfaces;
using GarriZo.Facade.Operation_Interfaces;
using GarriZo.Facade.Telemetry;

namespace GarriZo.Facade.Operations
{
    /// <summary>
    /// Besides emitting frames, the class implements IGridCellSelectionPatternProvider through
    /// GetSelectionPatternByTopology, so its per-topology cell mask can be read by other
    /// operations.
    /// </summary>
    public class GenerateWindowFramesFromGridPlanOperation : NonBaseOperation, IGridCellSelectionPatternProvider
    {
        /// <summary>
        /// Per-topology cell mask. Its keys are the strings built by BuildTopologyKey, and Execute
        /// replaces its topology list on every run, so a mask entry only applies while a plan with
        /// a matching key exists.
        /// </summary>
        private GridTopologyCellSelectorParameter _cellSelector;
        /// <summary>
        /// Frame member width inside each cell; the constructor gives it a default of 60 and a
        /// range of 1 to 2000. TryBuildFrameBrepsFromSourcePanel rejects any cell not wider and
        /// taller than twice this value plus tolerance.
        /// </summary>
        private DoubleParameter _frameWidth;
        /// <summary>
        /// Extrusion depth of the frame; the constructor gives it a default of 80 and a range of 1
        /// to 5000. It is offset in both directions and ChoosePreferredOffset picks one side.
        /// </summary>
        private DoubleParameter _frameDepth;
        /// <summary>
        /// Provider operation whose dependency rebuilds currently call SetRebuild on this
        /// operation. It is kept so the subscription can be removed when the selector's reference
        /// key resolves to a different provider.
        /// </summary>
        private FacadeOperation _boundReferenceProvider;

        public override string Name => "GenerateWindowFramesFromGridPlanOperation";
        public override string Description =>
            "Generate window frame solids from planned glazing grid cells using global cell selector filters.";

        /// <summary>
        /// Execute reads PlanSet and SourcePanelOperation from this dependency; without them it
        /// reports an issue and emits nothing.
        /// </summary>
        public static Type[] RequiredDependencies()
        {
            return new[] { typeof(PlanDynamicGlazingGridOperation) };
        }

        /// <summary>
        /// Leaves the three parameter fields unset; the constructor below is the one that creates
        /// them.
        /// </summary>
        public GenerateWindowFramesFromGridPlanOperation() { }

        /// <summary>
        /// Stores the parent and layer helpers and creates the selector, width and depth parameters
        /// with this operation as their owner.
        /// </summary>
        public GenerateWindowFramesFromGridPlanOperation(Operation parentOperation, LayerUtils layerUtils)
        {
            ParentOperation = parentOperation;
            LayerUtils = layerUtils;

            _cellSelector = new GridTopologyCellSelectorParameter(
                "CellSelector",
                "Cell Selector",
                "Per-topology cell mask. Toggle grid cells to choose which planned cells this consumer should process.",
                this);
            _frameWidth = new DoubleParameter(
                "Frame Width",
                "Frame Width",
                "Frame member thickness inside each selected cell.",
                this,
                60.0,
                1.0,
                2000.0);
            _frameDepth = new DoubleParameter(
                "Frame Depth",
                "Frame Depth",
                "Frame extrusion depth along local +Z.",
                this,
                80.0,
                1.0,
                5000.0);
        }

        /// <summary>
        /// Returns the parameters in the order selector, width, depth.
        /// </summary>
        public override List<IUIParameter> GetParameters()
        {
            return new List<IUIParameter>
            {
                _cellSelector,
                _frameWidth,
                _frameDepth,
            };
        }

        /// <summary>
        /// Local frame geometry keyed by BuildLocalFrameGeometryCacheKey with ordinal comparison.
        /// Entries are stored and handed out as duplicates, because CenterLocalGeometryForCell
        /// transforms the returned breps in place and would otherwise move the cached copy as well.
        /// </summary>
        private readonly Dictionary<string, List<Brep>> _localFrameGeometryCache = new Dictionary<string, List<Brep>>(StringComparer.Ordinal);

        /// <summary>
        /// Clears the local frame cache, so the next Execute rebuilds every frame from the source
        /// panels.
        /// </summary>
        protected override void ResetData()
        {
            _localFrameGeometryCache.Clear();
            _blockNames.Clear();
        }

        /// <summary>
        /// Runs one full pass: dependency checks, descriptor and topology setup, selector sync,
        /// then one emission attempt per non-null cell of every plan, with counters that feed the
        /// final issue report.
        /// </summary>
        protected override void Execute(FacadeZone context)
        {
            // Done before the selection is resolved, so the provider named by the current
            // reference key triggers rebuilds of this operation and a key change moves the
            // subscription.
            SyncReferenceProviderDependency();
            var planner = GetDependency<PlanDynamicGlazingGridOperation>();
            var planSet = planner?.PlanSet;
            var sourcePanels = planner?.SourcePanelOperation;
            // A missing plan set, a null plan list or an empty one all end the run with an
            // OperationFailed issue and no emission.
            if (planSet == null || planSet.Plans == null || planSet.Plans.Count == 0)
            {
                ReportIssue(RebuildErrorCode.OperationFailed, "Generate window frames: planner dependency returned no plans.", "");
                return;
            }

            if (sourcePanels == null)
            {
                ReportIssue(RebuildErrorCode.OperationFailed, "Generate window frames: unable to resolve source panel dependency.", "");
                return;
            }

            // One emission service serves every cell in this run.
            var emit = new FacadeBlockEmissionService(this, context);
            var tol = GetFacadeGeometryTolerance(0.1, 1.0);
            // Both maps are keyed by definition index and built once here, so each panel's bottom
            // edge and curvature are computed once rather than once per cell.
            var panelGeometryByDef = BuildPanelGeometryDescriptorByDefinition(sourcePanels, tol);
            var bottomEdgeByDef = BuildBottomEdgeByDefinition(sourcePanels, tol);
            // BuildTopologyStats fills this map as a side effect with the key of every plan that
            // has cells, and the cell loop below reuses those keys.
            var planTopologyKeyByPlanIndex = new Dictionary<int, string>();
            var topologyStats = BuildTopologyStats(planSet.Plans, tol, planTopologyKeyByPlanIndex, Name, context);
            var topologyLayouts = BuildTopologyLayouts(topologyStats);

            // The reference selection is resolved before the topologies are set, and both results
            // are kept in separate variables, so both setters always run; folding them into one ||
            // expression would skip the second call whenever the first reports a change.
            var referenceSelectionByTopology = GridCellSelectionPatternResolver.ResolveByKey(this, _cellSelector.ReferenceSourceKey);
            bool selectionChanged = _cellSelector.SetReferenceSelectionByTopology(referenceSelectionByTopology);
            bool topologiesChanged = _cellSelector.SetTopologies(topologyLayouts);
            // Logged every run, before any cell is processed, so the filter state in effect can be
            // compared with the per-plan diagnostics.
            TraceFrameSelectorRules(context);
            if (selectionChanged || topologiesChanged)
                OnParametersChanged();

            int emittedFrames = 0;
            int failedFrames = 0;
            int selectorSkippedFrames = 0;
            int cellMaskSkippedFrames = 0;
            int geometrySkippedFrames = 0;
            // Plans that are null or have no cells are skipped without touching any counter.
            for (int p = 0; p < planSet.Plans.Count; p++)
            {
                var plan = planSet.Plans[p];
                if (plan == null || plan.Cells == null || plan.Cells.Count == 0)
                    continue;
                // Counts distinct column indices among non-null cells; cells in columns 0, 1, 1
                // and 3 give 3.
                int plannedColumns = plan.Cells
                    .Where(x => x != null)
                    .Select(x => x.ColumnIndex)
                    .Distinct()
                    .Count();
                // Per-plan sets of column indices: columns with at least one selected cell, with
                // at least one emitted frame, and with at least one failure. They feed the
                // per-plan trace logs only.
                var selectedCols = new HashSet<int>();
                var emittedCols = new HashSet<int>();
                var failedCols = new HashSet<int>();
                // Reuses the key from BuildTopologyStats so the selector lookup uses the same
                // string as the layouts passed to the selector; the key is only rebuilt when no
                // entry exists for this plan.
                string topologyKey = planTopologyKeyByPlanIndex.TryGetValue(p, out var planTopologyKey)
                    ? planTopologyKey
                    : BuildTopologyKey(plan, tol);
                TracePreSelectorColumnViability(context, p, plan, tol);

                for (int j = 0; j < plan.Cells.Count; j++)
                {
                    var cell = plan.Cells[j];
                    if (cell == null)
                        continue;

                    // A rejected cell counts as a mask skip when the mask excludes it and as a
                    // selector skip otherwise.
                    if (!PassesSelectors(cell, plan, topologyKey))
                    {
                        if (!_cellSelector.IsCellSelected(topologyKey, cell.RowIndex, cell.ColumnIndex))
                            cellMaskSkippedFrames++;
                        else
                            selectorSkippedFrames++;
                        continue;
                    }

                    // Added before geometry is attempted, so a column counts as selected even if
                    // its frame later fails.
                    selectedCols.Add(cell.ColumnIndex);

                    // These values serve only the placement and the signature key; the frame
                    // geometry itself is built in the delegate below.
                    var placementPlane = BuildCellPlacementPlane(bottomEdgeByDef, plan, cell, tol);
                    double panelRadius = ResolvePanelCurvatureRadius(panelGeometryByDef, plan.SourceDefinitionIndex);
                    double cellMidRad = ResolveCellMidCurvatureRadius(bottomEdgeByDef, plan, cell, tol);
                    TryResolveCellAngleTokens(bottomEdgeByDef, plan, cell, tol, out double cellAngle, out double cellMidAngle);
                    // Cells without a CellId get a positional id; plan 2, row 1, column 3 gives
                    // grid_plan_2_cell_1_3.
                    string id = string.IsNullOrWhiteSpace(cell.CellId)
                        ? $"grid_plan_{p}_cell_{cell.RowIndex}_{cell.ColumnIndex}"
                        : "grid_cell_" + cell.CellId;
                    // Signature quanta: 10 mm for cell sizes and radii, 1 mm for frame width and
                    // depth, and one degree (π/180 rad) for angles, each floored at the geometry
                    // tolerance. In a millimetre document a cell width of 1234.4 becomes 1230.
                    double sizeQuantum = Math.Max(DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits(10.0), tol);
                    double profileQuantum = Math.Max(
                        DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits(1.0),
                        tol);
                    double widthQuantum = Math.Max(
                        DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits(10.0),
                        tol);
                    double cw = QuantizeStable(cell.Width, sizeQuantum);
                    double ch = QuantizeStable(cell.Height, sizeQuantum);
                    double fw = QuantizeStable(_frameWidth.Value, profileQuantum);
                    double fd = QuantizeStable(_frameDepth.Value, profileQuantum);
                    double rad = QuantizeStable(panelRadius, widthQuantum);
                    double rmid = QuantizeStable(cellMidRad, widthQuantum);
                    // Angles from TryResolveCellAngleTokens stay 0 when that call fails, so such
                    // cells still get a key, with both angle entries at 0.
                    double ang = QuantizeStable(cellAngle, Math.PI / 180.0);
                    double mid = QuantizeStable(cellMidAngle, Math.PI / 180.0);
                    // Cells whose quantized size, profile, curvature and angles agree produce the
                    // same key string.
                    var key = FacadeSignatureService.BuildKey(Name, new[]
                    {
                        new FacadeSignatureParam("cw", cw),
                        new FacadeSignatureParam("ch", ch),
                        new FacadeSignatureParam("fw", fw),
                        new FacadeSignatureParam("fd", fd),
                        new FacadeSignatureParam("rad", rad),
                        new FacadeSignatureParam("rmid", rmid),
                        new FacadeSignatureParam("ang", ang),
                        new FacadeSignatureParam("mid", mid),
                    });
                    // Captured by the builder delegate, so after the call the code can tell a
                    // geometry failure from other cases in which nothing was emitted.
                    bool geometryFailed = false;

                    var result = FacadeEmissionPipeline.EmitRawDefinitionInstance(
                        emit,
                        key,
                        placementPlane,
                        () =>
                        {
                            // The builder receives the unquantized frame width and depth values,
                            // while the key uses their quantized forms.
                            if (!TryBuildFrameBrepsFromSourcePanel(
                                    sourcePanels,
                                    bottomEdgeByDef,
                                    plan,
                                    cell,
                                    _frameWidth.Value,
                                    _frameDepth.Value,
                                    tol,
                                    out var localBreps))
                            {
                                geometryFailed = true;
                                return null;
                            }

                            // Moves the local breps so the cell centre sits at the origin with the
                            // bottom-edge tangent along X, matching the plane from
                            // BuildCellPlacementPlane.
                            CenterLocalGeometryForCell(localBreps, bottomEdgeByDef, plan, cell, tol);
                            return new FacadeDefinitionPayload
                            {
                                LocalCanonicalBreps = localBreps,
                                DisplayTags = new List<string>
                                {
                                    "frame",
                                },
                            };
                        },
                        id,
                        emitInstance: true);
                    // Each non-emitted cell adds its column to failedCols; the counter it bumps
                    // depends on whether the builder reported a geometry failure.
                    if (!result.Emitted)
                    {
                        if (geometryFailed)
                        {
                            failedCols.Add(cell.ColumnIndex);
                            geometrySkippedFrames++;
                        }
                        else
                        {
                            failedCols.Add(cell.ColumnIndex);
                            failedFrames++;
                        }
                    }
                    else
                    {
                        emittedCols.Add(cell.ColumnIndex);
                        emittedFrames++;
                    }
                }
                // Per-plan column summary: expected columns from the plan, distinct planned
                // columns, and how many columns were selected, emitted or failed.
                FacadePipelineTrace.Log(
                    "grid-downstream-columns-frames",
                    ("op", "GenerateWindowFramesFromGridPlanOperation"),
                    ("zone", context?.Name ?? "unknown"),
                    ("plan", p.ToString(CultureInfo.InvariantCulture)),
                    ("src_def", plan.SourceDefinitionIndex.ToString(CultureInfo.InvariantCulture)),
                    ("src_place", plan.SourcePlacementIndex.ToString(CultureInfo.InvariantCulture)),
                    ("expected_cols", plan.Columns.ToString(CultureInfo.InvariantCulture)),
                    ("planned_cols", plannedColumns.ToString(CultureInfo.InvariantCulture)),
                    ("selected_cols", selectedCols.Count.ToString(CultureInfo.InvariantCulture)),
                    ("emitted_cols", emittedCols.Count.ToString(CultureInfo.InvariantCulture)),
                    ("failed_cols", failedCols.Count.ToString(CultureInfo.InvariantCulture)));
                TraceFrameSelectorDiagnostics(
                    context,
                    p,
                    plan,
                    topologyKey,
                    selectedCols,
                    plannedColumns);
            }

            // With nothing emitted across all plans, the issue details list the plan count and
            // every skip and failure counter.
            if (emittedFrames == 0)
            {
                ReportIssue(
                    RebuildErrorCode.OperationFailed,
                    "Generate window frames: no geometry emitted.",
                    $"plans={planSet.Plans.Count}, skippedByCellMask={cellMaskSkippedFrames}, skippedBySelector={selectorSkippedFrames}, skippedByGeometry={geometrySkippedFrames}, failed={failedFrames}");
                return;
            }

            // The issue flag is cleared when at least one frame was emitted, even if other cells
            // failed or were skipped.
            SetHasIssue(false);
        }

        /// <summary>
        /// Builds the frame for one cell in panel-local coordinates and returns it in breps. It
        /// checks cell size, then the cache, then finds the source panel, its largest face and its
        /// bottom edge. It cuts the edge to the cell's U range, raises it to the cell's V range and
        /// extrudes it into a cell surface, then tries the split-and-offset route before the
        /// solid-difference fallback. Only a successful build is cached.
        /// </summary>
        private bool TryBuildFrameBrepsFromSourcePanel(
            PanelDivisionBaseOperation sourcePanels,
            Dictionary<int, BottomEdgeDescriptor> bottomEdgeByDef,
            GlazingGridPlan plan,
            GlazingGridCell cell,
            double frameWidth,
            double frameDepth,
            double tolerance,
            out List<Brep> breps)
        {
            breps = new List<Brep>();
            if (sourcePanels == null || plan == null || cell == null || frameWidth <= tolerance || frameDepth <= tolerance)
                return false;

            // With frame width 60 and tolerance 0.1, a cell 120.05 wide fails, because 120.05 ≤
            // 120.1 and no opening would remain.
            if (cell.Width <= frameWidth * 2.0 + tolerance || cell.Height <= frameWidth * 2.0 + tolerance)
                return false;
            var cacheKey = BuildLocalFrameGeometryCacheKey(plan, cell, frameWidth, frameDepth, tolerance);
            // A cache hit returns duplicates of the stored breps; an entry that is null or empty
            // is treated as a miss and rebuilt.
            if (_localFrameGeometryCache.TryGetValue(cacheKey, out var cachedLocalBreps) && cachedLocalBreps != null && cachedLocalBreps.Count > 0)
            {
                breps = CloneBreps(cachedLocalBreps);
                return breps.Count > 0;
            }

            // SourceDefinitionIndex is used here as a list position; an out-of-range value fails
            // the cell.
            if (plan.SourceDefinitionIndex < 0 || plan.SourceDefinitionIndex >= sourcePanels.FacadeBlockDefinitions.Count)
                return false;
            var def = sourcePanels.FacadeBlockDefinitions[plan.SourceDefinitionIndex];
            // Only the first local canonical brep of the definition is taken as the panel.
            var panel = def?.LocalCanonicalBreps?.FirstOrDefault();
            if (panel == null)
                return false;

            // The largest-area face serves as the panel surface for the offset-direction normal.
            var face = GetPrimaryFace(panel);
            if (face == null)
                return false;
            // The descriptor built in Execute is used when present; otherwise the bottom edge is
            // derived from this panel now.
            if (!TryGetBottomEdge(
                    bottomEdgeByDef,
                    plan.SourceDefinitionIndex,
                    panel,
                    tolerance,
                    out var bottomEdge,
                    out double baseY))
                return false;

            // U values are clamped to the panel width; with width 3000, a cell from -5 to 3100
            // becomes 0 to 3000.
            double width = Math.Max(plan.SourceWidth, tolerance);
            double u0 = Math.Max(0.0, Math.Min(width, cell.U0));
            double u1 = Math.Max(0.0, Math.Min(width, cell.U1));
            if (u1 - u0 <= tolerance)
                return false;

            // The profile is the piece of the bottom edge that matches the cell's U range, so it
            // follows the edge's curvature rather than a straight chord.
            var profile = BuildProfileSegmentFromPanelU(bottomEdge, width, u0, u1, tolerance);
            if (profile == null || !profile.IsValid || profile.GetLength() <= tolerance)
                return false;

            // Frame-ring should follow the full cell extents (U and V), while remaining aligned with panel curvature/local UV.
            double v0 = baseY + cell.V0;
            // baseY cancels in the translation below, so the profile is raised by cell.V0; with V0
            // 900 and V1 2100 it rises by 900 and is extruded 1200 along +Y.
            double v1 = baseY + cell.V1;
            double height = v1 - v0;
            if (height <= tolerance)
                return false;

            var translatedOuterProfile = profile.DuplicateCurve();
            translatedOuterProfile.Translate(0.0, v0 - baseY, 0.0);
            // The surface is built along +Y, the panel's up axis in its local frame.
            var outerSurface = Surface.CreateExtrusion(translatedOuterProfile, Vector3d.YAxis * height);
            if (outerSurface == null)
                return false;

            var outerBrep = outerSurface.ToBrep();
            if (outerBrep == null || outerBrep.Faces.Count == 0)
                return false;

            var outerFaceCandidate = outerBrep.Faces[0];
            // The outer loop of the extruded face is the cell boundary that
            // TryBuildSplitBrepsForFrameRing offsets inward to cut the ring.
            var outerLoop = outerFaceCandidate.Loops.FirstOrDefault(l => l.LoopType == BrepLoopType.Outer);
            var outerCurve = outerLoop?.To3dCurve();
            if (outerCurve == null || !outerCurve.IsValid)
                return false;

            var split = TryBuildSplitBrepsForFrameRing(
                outerBrep,
                outerFaceCandidate,
                outerCurve,
                frameWidth,
                cell.Width,
                cell.Height,
                tolerance);

            // Of the split pieces, the one with the largest bounding-box diagonal is kept; pieces
            // of zero diagonal are never chosen and ties keep the earlier piece.
            if (split != null && split.Length > 0)
            {
                Brep bestSplit = null;
                double bestDiag = 0.0;
                for (int i = 0; i < split.Length; i++)
                {
                    var piece = split[i];
                    if (piece == null)
                        continue;
                    var bbox = piece.GetBoundingBox(true);
                    double diag = bbox.Diagonal.Length;
                    if (diag <= bestDiag)
                        continue;
                    bestDiag = diag;
                    bestSplit = piece;
                }

                if (bestSplit == null)
                    return false;

                // Both offset directions are tried after the flip and ChoosePreferredOffset picks
                // one, so the chosen side does not rest on which way the flipped face points.
                bestSplit.Flip();

                var negativeOffset = FacadeGeometryContract.TryCreateOffsetBrepFirst(
                    bestSplit,
                    -frameDepth,
                    solid: true,
                    extend: true,
                    tolerance);
                var positiveOffset = FacadeGeometryContract.TryCreateOffsetBrepFirst(
                    bestSplit,
                    frameDepth,
                    solid: true,
                    extend: true,
                    tolerance);
                // The preferred normal is the panel face normal at the point closest to the
                // panel's bounding-box centre.
                var preferredNormal = TryGetFaceNormal(face, panel.GetBoundingBox(true).Center);
                var solid = ChoosePreferredOffset(bestSplit, negativeOffset, positiveOffset, preferredNormal);
                if (solid == null)
                    return false;

                breps.Add(solid);
                // The cache receives duplicates, since the caller transforms the returned breps in
                // place.
                _localFrameGeometryCache[cacheKey] = CloneBreps(breps);
                return true;
            }

            // Fallback when split boundaries are unavailable.
            if (TryBuildFrameBySolidDifference(
                    profile,
                    baseY,
                    v0,
                    v1,
                    frameWidth,
                    frameDepth,
                    face,
                    panel.GetBoundingBox(true).Center,
                    tolerance,
                    out var fallbackBrep))
            {
                // The fallback result is cached under the same key as a split result, so later
                // cells with that key skip both routes.
                breps.Add(fallbackBrep);
                _localFrameGeometryCache[cacheKey] = CloneBreps(breps);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Offsets the cell boundary inward on its own face and splits the cell surface with the
        /// offsets, returning the first non-empty split found. Frame widths are tried in decreasing
        /// order, each with three offset tolerances, so the ring may come out narrower than
        /// requested without the caller being told.
        /// </summary>
        private static Brep[] TryBuildSplitBrepsForFrameRing(
            Brep cellBrep,
            BrepFace face,
            Curve outerCurve,
            double requestedFrameWidth,
            double cellWidth,
            double cellHeight,
            double tolerance)
        {
            if (cellBrep == null || face == null || outerCurve == null || !outerCurve.IsValid)
                return null;

            // Width cap: half the smaller cell side minus tolerance. A cell of 100 by 2000 with
            // tolerance 0.1 caps at 49.9.
            double maxFrameWidth = 0.5 * Math.Max(0.0, Math.Min(cellWidth, cellHeight)) - tolerance;
            if (maxFrameWidth <= tolerance)
                return null;

            var widths = new List<double>();
            // With a requested 60 and a cap of 49.9, the factors give 49.9, 49.9 (dropped as a
            // duplicate), 42, 33 and 24.
            foreach (double factor in new[] { 1.0, 0.85, 0.7, 0.55, 0.4 })
                AddWidthCandidate(widths, Math.Min(requestedFrameWidth * factor, maxFrameWidth), tolerance);

            // With tolerance 0.1 the three offset tolerances are 0.1, 0.2 and 0.5; each width
            // tries all three before the next width.
            var offsetTolerances = new[]
            {
                tolerance,
                Math.Max(tolerance * 2.0, tolerance + 0.01),
                Math.Max(tolerance * 5.0, tolerance + 0.05),
            };

            foreach (double frameWidth in widths)
            {
                foreach (double offsetTolerance in offsetTolerances)
                {
                    var offsets = outerCurve.OffsetOnSurface(face, frameWidth, offsetTolerance);
                    if (offsets == null || offsets.Length == 0)
                        continue;

                    var pieces = cellBrep.Split(offsets, offsetTolerance);
                    if (pieces != null && pieces.Length > 0)
                        return pieces;
                }
            }

            return null;
        }

        /// <summary>
        /// Drops widths at or below tolerance and widths within a quarter of the tolerance of one
        /// already listed, keeping the list in insertion order.
        /// </summary>
        private static void AddWidthCandidate(List<double> widths, double width, double tolerance)
        {
            if (width <= tolerance)
                return;

            if (widths.Any(existing => Math.Abs(existing - width) <= tolerance * 0.25))
                return;

            widths.Add(width);
        }

        /// <summary>
        /// Fallback frame: extrudes the full cell, extrudes an inner opening whose profile is
        /// trimmed by frameWidth of arc length at each end and raised by frameWidth, thickens both,
        /// and subtracts the inner from the outer. With profile length 1000 and frame width 60 the
        /// opening spans lengths 60 to 940, and its height is the cell height minus 120. When any
        /// step of the opening fails, the unvoided outer solid is returned.
        /// </summary>
        private static bool TryBuildFrameBySolidDifference(
            Curve baseProfile,
            double baseY,
            double v0,
            double v1,
            double frameWidth,
            double frameDepth,
            BrepFace sourceFace,
            Point3d probePoint,
            double tolerance,
            out Brep frameBrep)
        {
            frameBrep = null;
            if (baseProfile == null || !baseProfile.IsValid)
                return false;

            double height = v1 - v0;
            if (height <= tolerance)
                return false;

            var globalOuterProfile = baseProfile.DuplicateCurve();
            if (globalOuterProfile == null || !globalOuterProfile.IsValid)
                return false;
            // The profile starts at baseY, so the shift moves it up to the cell bottom at v0.
            globalOuterProfile.Translate(0.0, v0 - baseY, 0.0);

            var outerSurface = Surface.CreateExtrusion(globalOuterProfile, Vector3d.YAxis * height);
            if (outerSurface == null)
                return false;

            var outerBrep = outerSurface.ToBrep();
            if (outerBrep == null)
                return false;

            // The normal is taken once and used for both the outer and inner offsets, so both
            // solids are thickened toward the same side.
            var preferredNormal = TryGetFaceNormal(sourceFace, probePoint);
            if (!TryBuildOffsetSolid(outerBrep, frameDepth, preferredNormal, tolerance, out var outerSolid))
                return false;

            double profileLength = baseProfile.GetLength();
            double innerHeight = height - (2.0 * frameWidth);
            // The opening needs the profile to be longer than two frame widths plus tolerance and
            // a positive inner height; otherwise the outer solid is returned.
            if (profileLength <= (2.0 * frameWidth + tolerance) || innerHeight <= tolerance)
            {
                // Fallback: if opening dimensions do not allow a ring void, at least keep solid geometry.
                frameBrep = outerSolid;
                return frameBrep != null;
            }

            // LengthParameter turns arc lengths into curve parameters, so the opening is inset
            // along the curve even when it is curved.
            if (!baseProfile.LengthParameter(frameWidth, out double innerU0) ||
                !baseProfile.LengthParameter(profileLength - frameWidth, out double innerU1))
            {
                frameBrep = outerSolid;
                return frameBrep != null;
            }

            var innerBaseProfile = baseProfile.Trim(new Interval(innerU0, innerU1));
            if (innerBaseProfile == null || !innerBaseProfile.IsValid || innerBaseProfile.GetLength() <= tolerance)
            {
                frameBrep = outerSolid;
                return frameBrep != null;
            }

            var innerGlobalProfile = innerBaseProfile.DuplicateCurve();
            innerGlobalProfile.Translate(0.0, (v0 + frameWidth) - baseY, 0.0);
            var innerSurface = Surface.CreateExtrusion(innerGlobalProfile, Vector3d.YAxis * innerHeight);
            if (innerSurface == null)
            {
                frameBrep = outerSolid;
                return frameBrep != null;
            }

            var innerBrep = innerSurface.ToBrep();
            if (innerBrep == null)
            {
                frameBrep = outerSolid;
                return frameBrep != null;
            }

            if (!TryBuildOffsetSolid(innerBrep, frameDepth, preferredNormal, tolerance, out var innerSolid))
            {
                frameBrep = outerSolid;
                return frameBrep != null;
            }

            // As with the split route, the largest difference piece by bounding-box diagonal is
            // kept.
            var difference = Brep.CreateBooleanDifference(outerSolid, innerSolid, tolerance);
            if (difference != null && difference.Length > 0)
            {
                Brep best = null;
                double bestDiag = 0.0;
                for (int i = 0; i < difference.Length; i++)
                {
                    var piece = difference[i];
                    if (piece == null)
                        continue;
                    var bbox = piece.GetBoundingBox(true);
                    double diag = bbox.Diagonal.Length;
                    if (diag <= bestDiag)
                        continue;
                    bestDiag = diag;
                    best = piece;
                }

                if (best != null)
                {
                    frameBrep = best;
                    return true;
                }
            }

            // An empty or null difference also falls back to the outer solid.
            frameBrep = outerSolid;
            return frameBrep != null;
        }

        /// <summary>
        /// Offsets the surface by depth in both directions and keeps the side ChoosePreferredOffset
        /// selects; it fails only when both offsets are null.
        /// </summary>
        private static bool TryBuildOffsetSolid(
            Brep source,
            double depth,
            Vector3d preferredNormal,
            double tolerance,
            out Brep solid)
        {
            solid = null;
            if (source == null)
                return false;

            var neg = FacadeGeometryContract.TryCreateOffsetBrepFirst(source, -depth, solid: true, extend: true, tolerance);
            var pos = FacadeGeometryContract.TryCreateOffsetBrepFirst(source, depth, solid: true, extend: true, tolerance);
            solid = ChoosePreferredOffset(source, neg, pos, preferredNormal);
            return solid != null;
        }

        /// <summary>
        /// Returns the world plane where the cell's frame instance is placed. Its origin is the
        /// bottom-edge point at the cell's mid-U, raised to the cell's mid-V and mapped through the
        /// source placement plane. Its X axis is the edge tangent there, mapped the same way; its Y
        /// axis is the source Y. When no midpoint frame exists, a flat plane at the cell's centre
        /// on the source axes is used.
        /// </summary>
        private static Plane BuildCellPlacementPlane(
            Dictionary<int, BottomEdgeDescriptor> bottomEdgeByDef,
            GlazingGridPlan plan,
            GlazingGridCell cell,
            double tolerance)
        {
            // Null input and an invalid source plane both give WorldXY.
            if (plan == null || cell == null)
                return Plane.WorldXY;

            var sourcePlane = plan.SourcePlacementPlane;
            if (!sourcePlane.IsValid)
                return Plane.WorldXY;

            double width = Math.Max(plan.SourceWidth, tolerance);
            double u0 = Math.Max(0.0, Math.Min(width, cell.U0));
            double u1 = Math.Max(0.0, Math.Min(width, cell.U1));
            // vLocal is the cell's vertical centre; with V0 900 and V1 2100 it is 1500.
            double vLocal = 0.5 * (cell.V0 + cell.V1);

            if (!TryGetCellMidpointFrame(
                    bottomEdgeByDef,
                    plan,
                    cell,
                    tolerance,
                    out var edge,
                    out var tangent,
                    out var tm))
            {
                double uLocal = 0.5 * (u0 + u1);
                var localPoint = sourcePlane.Origin + sourcePlane.XAxis * (uLocal) + sourcePlane.YAxis * vLocal;
                var planarOrigin = new Plane(
                    localPoint,
                    sourcePlane.XAxis,
                    sourcePlane.YAxis);
                return planarOrigin.IsValid ? planarOrigin : sourcePlane;
            }

            // The BaseY of the same descriptor is needed to raise the edge point to the cell's
            // height.
            if (!bottomEdgeByDef.TryGetValue(plan.SourceDefinitionIndex, out var bottomEdgeDescriptor) || bottomEdgeDescriptor == null)
                return sourcePlane;

            var point = edge.PointAt(tm);
            // The local point keeps the edge's X and Z and replaces Y; with edge point (1500, 0,
            // -40), BaseY 0 and vLocal 1500 it becomes (1500, 1500, -40), giving origin O + 1500·X
            // + 1500·Y − 40·Z on the source plane.
            var elevatedPoint = new Point3d(
                point.X,
                bottomEdgeDescriptor.BaseY + vLocal,
                point.Z);

            var origin = sourcePlane.Origin + sourcePlane.XAxis * elevatedPoint.X + sourcePlane.YAxis * elevatedPoint.Y + sourcePlane.ZAxis * elevatedPoint.Z;
            // The local tangent is mapped to world through the source axes and flipped to agree
            // with the source X, which keeps the sign choice in line with
            // CenterLocalGeometryForCell.
            var xAxis = sourcePlane.XAxis * tangent.X + sourcePlane.YAxis * tangent.Y + sourcePlane.ZAxis * tangent.Z;
            if (!xAxis.IsValid || xAxis.IsTiny(tolerance))
                xAxis = sourcePlane.XAxis;
            xAxis.Unitize();
            if (Vector3d.Multiply(xAxis, sourcePlane.XAxis) < 0.0)
                xAxis *= -1.0;

            var yAxis = sourcePlane.YAxis;
            if (!yAxis.IsValid || yAxis.IsTiny(tolerance))
                yAxis = Vector3d.ZAxis;
            yAxis.Unitize();

            // Keep deterministic orthonormal axes for downstream emission.
            if (Math.Abs(Vector3d.Multiply(xAxis, yAxis)) > 0.99)
                yAxis = sourcePlane.ZAxis;

            var cellPlane = new Plane(origin, xAxis, yAxis);
            // Plane construction makes the axes orthonormal; if the result is still invalid, the
            // source plane is used unchanged.
            return cellPlane.IsValid ? cellPlane : sourcePlane;
        }

        /// <summary>
        /// Transforms the breps so the cell centre lands at the origin and the bottom-edge tangent
        /// at mid-U lies on X. It finds the centre and tangent the same way BuildCellPlacementPlane
        /// does, so geometry placed at that plane returns to where it was built on the panel.
        /// </summary>
        private static void CenterLocalGeometryForCell(
            List<Brep> localBreps,
            Dictionary<int, BottomEdgeDescriptor> bottomEdgeByDef,
            GlazingGridPlan plan,
            GlazingGridCell cell,
            double tolerance)
        {
            if (localBreps == null || localBreps.Count == 0 || plan == null || cell == null)
                return;

            double width = Math.Max(plan.SourceWidth, tolerance);
            double u0 = Math.Max(0.0, Math.Min(width, cell.U0));
            double u1 = Math.Max(0.0, Math.Min(width, cell.U1));
            double vLocal = 0.5 * (cell.V0 + cell.V1);

            // Without a mapped frame the centre stays at the flat-panel position (mid-U, mid-V, 0)
            // and the X axis stays world X.
            var localCenter = new Point3d(0.5 * (u0 + u1), vLocal, 0.0);
            var localXAxis = Vector3d.XAxis;
            bool haveMappedFrame = false;
            if (TryGetCellMidpointFrame(
                    bottomEdgeByDef,
                    plan,
                    cell,
                    tolerance,
                    out var edge,
                    out var tangent,
                    out var tm))
            {
                if (bottomEdgeByDef.TryGetValue(plan.SourceDefinitionIndex, out var bottomEdgeDescriptor) && bottomEdgeDescriptor != null)
                {
                    var mapped = edge.PointAt(tm);
                    localCenter = new Point3d(mapped.X, bottomEdgeDescriptor.BaseY + vLocal, mapped.Z);
                }

                if (tangent.IsValid && tangent.Unitize())
                {
                    // Flipping against world X keeps the tangent's sign in line with
                    // BuildCellPlacementPlane, which flips its mapped tangent against the source
                    // X.
                    if (Vector3d.Multiply(tangent, Vector3d.XAxis) < 0.0)
                        tangent *= -1.0;

                    localXAxis = tangent;
                    haveMappedFrame = true;
                }
            }

            var localPlane = haveMappedFrame
                ? new Plane(localCenter, localXAxis, Vector3d.YAxis)
                : new Plane(localCenter, Vector3d.XAxis, Vector3d.YAxis);

            // If the local plane is invalid, only the translation to the centre is applied, with
            // no rotation.
            var toLocal = localPlane.IsValid
                ? Transform.PlaneToPlane(localPlane, Plane.WorldXY)
                : Transform.Translation(
                    -localCenter.X,
                    -localCenter.Y,
                    -localCenter.Z);
            for (int i = 0; i < localBreps.Count; i++)
                localBreps[i]?.Transform(toLocal);
        }

        /// <summary>
        /// Formats the unit mid-U tangent with four decimals, after fixing its sign so X is
        /// positive, or Z positive when X is near zero. (-0.48, 0.6, -0.64) becomes
        /// "0.4800,-0.6000,0.6400". Any failure gives "na".
        /// </summary>
        private static string ResolveCellMidTangentToken(
            Dictionary<int, BottomEdgeDescriptor> bottomEdgeByDef,
            GlazingGridPlan plan,
            GlazingGridCell cell,
            double tolerance)
        {
            if (plan == null || cell == null)
                return "na";
            if (!TryGetCellMidpointFrame(
                    bottomEdgeByDef,
                    plan,
                    cell,
                    tolerance,
                    out _,
                    out var tangent,
                    out _))
                return "na";
            if (!tangent.IsValid || tangent.Length <= 1e-9)
                return "na";

            tangent.Unitize();
            if (tangent.X < 0.0 || (Math.Abs(tangent.X) <= 1e-9 && tangent.Z < 0.0))
                tangent *= -1.0;

            return string.Format(CultureInfo.InvariantCulture, "{0:F4},{1:F4},{2:F4}", tangent.X, tangent.Y, tangent.Z);
        }

        /// <summary>
        /// Maps the clamped cell ends to edge parameters and takes tangents at both ends and at the
        /// parameter midpoint. angle compares the end tangents and midAngle the start and middle
        /// tangents. On a straight edge both are 0, and on failure both outputs stay 0 with a false
        /// return.
        /// </summary>
        private static bool TryResolveCellAngleTokens(
            Dictionary<int, BottomEdgeDescriptor> bottomEdgeByDef,
            GlazingGridPlan plan,
            GlazingGridCell cell,
            double tolerance,
            out double angle,
            out double midAngle)
        {
            angle = 0.0;
            midAngle = 0.0;
            if (plan == null || cell == null)
                return false;
            if (!bottomEdgeByDef.TryGetValue(plan.SourceDefinitionIndex, out var descriptor) || descriptor?.Edge == null)
                return false;

            var edge = descriptor.Edge;
            double width = Math.Max(plan.SourceWidth, tolerance);
            double u0 = Math.Max(0.0, Math.Min(width, cell.U0));
            double u1 = Math.Max(0.0, Math.Min(width, cell.U1));
            if (u1 - u0 <= tolerance)
                return false;
            if (!TryMapPanelUToEdgeParameter(edge, width, u0, tolerance, out double t0))
                return false;
            if (!TryMapPanelUToEdgeParameter(edge, width, u1, tolerance, out double t1))
                return false;

            var tan0 = edge.TangentAt(t0);
            var tan1 = edge.TangentAt(t1);
            double tm = 0.5 * (t0 + t1);
            var tanm = edge.TangentAt(tm);
            if (!tan0.IsValid || !tan1.IsValid || !tanm.IsValid)
                return false;

            // The reference plane holds tan0 and Y × tan0, so its normal is the panel's up axis Y
            // and VectorAngle returns a signed angle in 0..2π. This separates left turns from
            // right turns along the edge. midAngle is the unsigned angle.
            var plane = new Plane(edge.PointAt(t0), tan0, Vector3d.CrossProduct(Vector3d.YAxis, tan0));
            angle = Vector3d.VectorAngle(tan0, tan1, plane);
            midAngle = Vector3d.VectorAngle(tan0, tanm);
            return true;
        }

        /// <summary>
        /// Returns the radius 1/|κ| of the bottom edge at the cell's mid-U, or 0 when there is no
        /// midpoint frame or curvature is below 1e-9. An arc of radius 5000 gives a curvature
        /// length of 0.0002 and a result of 5000; a straight edge gives 0.
        /// </summary>
        private static double ResolveCellMidCurvatureRadius(
            Dictionary<int, BottomEdgeDescriptor> bottomEdgeByDef,
            GlazingGridPlan plan,
            GlazingGridCell cell,
            double tolerance)
        {
            if (!TryGetCellMidpointFrame(
                    bottomEdgeByDef,
                    plan,
                    cell,
                    tolerance,
                    out var edge,
                    out _,
                    out var tm))
                return 0.0;
            var vCurve = edge.CurvatureAt(tm);
            if (!vCurve.IsValid || vCurve.Length <= 1e-9)
                return 0.0;
            return 1.0 / vCurve.Length;
        }

        /// <summary>
        /// Shared lookup for the edge, tangent and parameter at the cell's mid-U. It fails when the
        /// plan's definition has no bottom edge or the clamped U span is not above tolerance. With
        /// panel width 3000 and a cell from 1000 to 1600, mid-U 1300 maps to 0.4333 of the edge
        /// length.
        /// </summary>
        private static bool TryGetCellMidpointFrame(
            Dictionary<int, BottomEdgeDescriptor> bottomEdgeByDef,
            GlazingGridPlan plan,
            GlazingGridCell cell,
            double tolerance,
            out Curve edge,
            out Vector3d tangent,
            out double tm)
        {
            edge = null;
            tangent = Vector3d.Unset;
            tm = 0.0;
            if (plan == null || cell == null)
                return false;
            if (!bottomEdgeByDef.TryGetValue(plan.SourceDefinitionIndex, out var descriptor) || descriptor?.Edge == null)
                return false;
            edge = descriptor.Edge;

            double width = Math.Max(plan.SourceWidth, tolerance);
            double u0 = Math.Max(0.0, Math.Min(width, cell.U0));
            double u1 = Math.Max(0.0, Math.Min(width, cell.U1));
            if (u1 - u0 <= tolerance)
                return false;

            double um = u0 + 0.5 * (u1 - u0);
            if (!TryMapPanelUToEdgeParameter(edge, width, um, tolerance, out tm))
                return false;

            tangent = edge.TangentAt(tm);
            return true;
        }

        /// <summary>
        /// Maps panel U to an edge parameter by arc-length fraction, so the panel width is
        /// stretched onto the edge length. With width 3000 and an edge 3050 long, U 1500 lands 1525
        /// along the edge. Fractions within 1e-9 of either end snap to the domain ends, and a
        /// failed normalized lookup retries with an absolute length.
        /// </summary>
        private static bool TryMapPanelUToEdgeParameter(
            Curve edge,
            double panelWidth,
            double u,
            double tolerance,
            out double t)
        {
            t = 0.0;
            if (edge == null || !edge.IsValid)
                return false;

            double width = Math.Max(panelWidth, tolerance);
            double normalized = Math.Max(0.0, Math.Min(1.0, u / width));
            if (normalized <= 1e-9)
            {
                t = edge.Domain.Min;
                return true;
            }

            if (normalized >= 0.999999999)
            {
                t = edge.Domain.Max;
                return true;
            }

            if (edge.NormalizedLengthParameter(normalized, out t))
                return true;

            return edge.LengthParameter(normalized * edge.GetLength(), out t);
        }

        /// <summary>
        /// Cuts the bottom edge to the U range, which may be given in either order. An open edge is
        /// trimmed between the mapped parameters. A closed edge has two arcs between the same two
        /// parameters, so the choice is left to TrimEdgeSegmentByExpectedLength.
        /// </summary>
        private static Curve BuildProfileSegmentFromPanelU(
            Curve edge,
            double panelWidth,
            double u0,
            double u1,
            double tolerance)
        {
            if (edge == null || !edge.IsValid)
                return null;

            double width = Math.Max(panelWidth, tolerance);
            double clampedU0 = Math.Max(0.0, Math.Min(width, Math.Min(u0, u1)));
            double clampedU1 = Math.Max(0.0, Math.Min(width, Math.Max(u0, u1)));
            double expectedLength = clampedU1 - clampedU0;
            if (expectedLength <= tolerance)
                return null;

            if (!edge.IsClosed)
            {
                if (!TryMapPanelUToEdgeParameter(edge, width, clampedU0, tolerance, out double t0) ||
                    !TryMapPanelUToEdgeParameter(edge, width, clampedU1, tolerance, out double t1))
                    return null;

                double tStart = Math.Min(t0, t1);
                double tEnd = Math.Max(t0, t1);
                if (tEnd - tStart <= 1e-12)
                    return null;

                return edge.Trim(new Interval(tStart, tEnd));
            }

            // Closed profiles are ambiguous from endpoints alone; split and
            // select the segment whose length best matches expected panel-U width.
            if (!TryMapPanelUToEdgeParameter(edge, width, clampedU0, tolerance, out double startT))
                return null;
            if (!TryMapPanelUToEdgeParameter(edge, width, clampedU1, tolerance, out double endT))
                return null;

            return TrimEdgeSegmentByExpectedLength(edge, startT, endT, expectedLength, tolerance);
        }

        /// <summary>
        /// For a closed edge the two parameters split it, and the piece whose length is nearest the
        /// expected length wins. On a closed edge 10000 long with expected length 1200, pieces of
        /// 1200 and 8800 give the 1200 piece. Pieces at or under tolerance are ignored.
        /// </summary>
        private static Curve TrimEdgeSegmentByExpectedLength(
            Curve edge,
            double t0,
            double t1,
            double expectedLength,
            double tolerance)
        {
            if (edge == null || !edge.IsValid)
                return null;

            if (!edge.IsClosed)
            {
                double start = Math.Min(t0, t1);
                double end = Math.Max(t0, t1);
                if (Math.Abs(end - start) <= 1e-12)
                    return null;

                return edge.Trim(new Interval(start, end));
            }

            var split = edge.Split(new[] { t0, t1 });
            if (split != null && split.Length > 0)
            {
                Curve best = null;
                double bestDelta = double.MaxValue;
                for (int i = 0; i < split.Length; i++)
                {
                    var segment = split[i];
                    if (segment == null || !segment.IsValid)
                        continue;

                    double length = segment.GetLength();
                    if (length <= tolerance)
                        continue;

                    double delta = Math.Abs(length - expectedLength);
                    if (delta >= bestDelta)
                        continue;

                    bestDelta = delta;
                    best = segment;
                }

                if (best != null)
                    return best;
            }

            // Fallback when splitting yields no usable segment: trim between the explicit bounds.
            double tStart = Math.Min(t0, t1);
            double tEnd = Math.Max(t0, t1);
            if (Math.Abs(tEnd - tStart) <= 1e-12)
                return null;

            return edge.Trim(new Interval(tStart, tEnd));
        }

        /// <summary>
        /// Keys are each definition's DefinitionIndex, not its list position. Definitions with a
        /// negative index or without a detectable bottom edge get no entry, and later lookups for
        /// them fail.
        /// </summary>
        private static Dictionary<int, BottomEdgeDescriptor> BuildBottomEdgeByDefinition(
            PanelDivisionBaseOperation sourcePanels,
            double tolerance)
        {
            var result = new Dictionary<int, BottomEdgeDescriptor>();
            if (sourcePanels?.FacadeBlockDefinitions == null)
                return result;

            for (int i = 0; i < sourcePanels.FacadeBlockDefinitions.Count; i++)
            {
                var def = sourcePanels.FacadeBlockDefinitions[i];
                if (def == null || def.DefinitionIndex < 0)
                    continue;

                var panel = def.LocalCanonicalBreps?.FirstOrDefault();
                if (TryGetBottomEdge(panel, tolerance, out var bottomEdge, out double baseY))
                {
                    result[def.DefinitionIndex] = new BottomEdgeDescriptor
                    {
                        Edge = bottomEdge,
                        BaseY = baseY,
                    };
                }
            }

            return result;
        }

        /// <summary>
        /// Collects panel edges whose midpoint lies within max(2·tolerance, 1e-6) of the
        /// bounding-box minimum Y, so tolerance 0.1 allows 0.2. It joins them, keeps the longest
        /// joined curve and orients it. baseY is then replaced by the Y of that curve's midpoint
        /// instead of the box minimum.
        /// </summary>
        private static bool TryGetBottomEdge(
            Brep panel,
            double tolerance,
            out Curve bottomEdge,
            out double baseY)
        {
            bottomEdge = null;
            baseY = 0.0;
            if (panel == null)
                return false;

            var bbox = panel.GetBoundingBox(true);
            baseY = bbox.Min.Y;

            var candidates = new List<Curve>();
            for (int i = 0; i < panel.Edges.Count; i++)
            {
                var curve = panel.Edges[i]?.EdgeCurve;
                if (curve == null || !curve.IsValid)
                    continue;

                var mid = curve.PointAtNormalizedLength(0.5);
                if (Math.Abs(mid.Y - baseY) > Math.Max(2.0 * tolerance, 1e-6))
                    continue;
                if (curve.GetLength() <= tolerance)
                    continue;

                // Duplicates are collected so the joining and reversing below work on copies
                // rather than the panel's own edge curves.
                var c = curve.DuplicateCurve();
                if (c != null && c.IsValid)
                    candidates.Add(c);
            }

            if (candidates.Count == 0)
                return false;

            // Join all bottom-edge face boundary pieces into a single logical U-domain profile.
            // This prevents grid U intervals from being clipped by tiny edge fragments.
            double joinTol = Math.Max(2.0 * tolerance, 1e-6);
            var joined = Curve.JoinCurves(candidates, joinTol);
            var profiles = joined != null && joined.Length > 0 ? joined : candidates.ToArray();

            double bestLength = 0.0;
            for (int i = 0; i < profiles.Length; i++)
            {
                var c = profiles[i];
                if (c == null || !c.IsValid)
                    continue;

                double len = c.GetLength();
                // Keeps the first curve of greatest length; equal lengths do not replace it.
                if (len <= tolerance || len <= bestLength)
                    continue;

                bestLength = len;
                bottomEdge = c.DuplicateCurve();
            }

            if (bottomEdge == null || !bottomEdge.IsValid || bestLength <= tolerance)
                return false;

            NormalizeBottomEdgeDirection(bottomEdge, tolerance);

            var edgeMid = bottomEdge.PointAtNormalizedLength(0.5);
            baseY = edgeMid.Y;
            return true;
        }

        /// <summary>
        /// Prefers a valid cached descriptor for the definition and only derives the edge from the
        /// panel when none exists.
        /// </summary>
        private static bool TryGetBottomEdge(
            Dictionary<int, BottomEdgeDescriptor> bottomEdgeByDef,
            int definitionIndex,
            Brep panel,
            double tolerance,
            out Curve bottomEdge,
            out double baseY)
        {
            if (bottomEdgeByDef != null &&
                bottomEdgeByDef.TryGetValue(definitionIndex, out var cached) &&
                cached?.Edge != null &&
                cached.Edge.IsValid)
            {
                bottomEdge = cached.Edge;
                baseY = cached.BaseY;
                return true;
            }

            return TryGetBottomEdge(panel, tolerance, out bottomEdge, out baseY);
        }

        /// <summary>
        /// Reverses the edge in place. If its start tangent, projected by zeroing Z, opposes the
        /// projected X of the deterministic placement plane, the edge is reversed and the method
        /// returns. In every other case the endpoint rule at the end runs: reverse when the end
        /// lies left of the start by more than tolerance in X, or level in X and lower in Z.
        /// </summary>
        private static void NormalizeBottomEdgeDirection(Curve edge, double tolerance)
        {
            if (edge == null || !edge.IsValid)
                return;

            var localPlane = FacadeGeometryContract.BuildDeterministicPlacementPlane(edge);
            var tangent = edge.TangentAtStart;
            tangent.Z = 0.0;
            // A start tangent with no X or Y component is tiny after Z is dropped, so the tangent
            // at the parameter midpoint is tried instead.
            if (!tangent.IsValid || tangent.IsTiny(tolerance))
            {
                double tm = edge.Domain.ParameterAt(0.5);
                tangent = edge.TangentAt(tm);
                tangent.Z = 0.0;
            }

            if (tangent.IsValid && tangent.Unitize())
            {
                // Prefer orientation aligned with local panel +X so projected row vectors stay on the source panel axis.
                var lx = localPlane.XAxis;
                lx.Z = 0.0;
                if (lx.IsValid && lx.Unitize() && Vector3d.Multiply(tangent, lx) < 0.0)
                {
                    edge.Reverse();
                    return;
                }
            }

            var start = edge.PointAtStart;
            var end = edge.PointAtEnd;
            bool reverse = false;
            if (end.X < start.X - tolerance)
                reverse = true;
            else if (Math.Abs(end.X - start.X) <= tolerance && end.Z < start.Z - tolerance)
                reverse = true;

            if (reverse)
                edge.Reverse();
        }

        /// <summary>
        /// Outside quantized mode it returns fallbackTolerance unchanged. In quantized mode it
        /// reads millimetres from the named environment variable, using the default when the value
        /// is missing, unparsable or not positive. The result is the larger of the converted value,
        /// SqrtEpsilon and the fallback; a value of 5 in a millimetre document with fallback 0.1
        /// gives 5.
        /// </summary>
        private static double ResolveReuseTokenTolerance(double fallbackTolerance, string envVar, double defaultMillimeters)
        {
            if (!IsQuantizedReuseSignatureMode())
                return fallbackTolerance;

            double requestedMillimeters = defaultMillimeters;
            string raw = Environment.GetEnvironmentVariable(envVar);
            if (!string.IsNullOrWhiteSpace(raw) &&
                double.TryParse(raw.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double parsedMillimeters) &&
                parsedMillimeters > 0.0)
            {
                requestedMillimeters = parsedMillimeters;
            }

            double quantumInModelUnits = DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits(requestedMillimeters);
            return Math.Max(
                fallbackTolerance,
                Math.Max(quantumInModelUnits, RhinoMath.SqrtEpsilon));
        }

        /// <summary>
        /// Quantized mode is on when GARRIZO_FACADE_REUSE_SIG_MODE, trimmed, equals quantized, 1 or
        /// true in any letter case; unset or blank means off.
        /// </summary>
        private static bool IsQuantizedReuseSignatureMode()
        {
            string raw = Environment.GetEnvironmentVariable("GARRIZO_FACADE_REUSE_SIG_MODE");
            if (string.IsNullOrWhiteSpace(raw))
                return false;

            raw = raw.Trim();
            return string.Equals(raw, "quantized", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(raw, "1", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(raw, "true", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Rounds to the nearest multiple of quantum with halves going away from zero, after a
        /// relative nudge of 1e-9 so values a hair below a half still round outward. 25 with
        /// quantum 10 gives 30, -25 gives -30 and 1234.4 gives 1230. The quantum is floored at
        /// 1e-12 to avoid division by zero.
        /// </summary>
        private static double QuantizeStable(double value, double quantum)
        {
            double q = Math.Max(quantum, 1e-12);
            double scaled = value / q;
            double epsilon = 1e-9 * Math.Max(1.0, Math.Abs(scaled));
            return (Math.Round(scaled + (scaled >= 0.0 ? epsilon : -epsilon), MidpointRounding.AwayFromZero)) * q;
        }

        /// <summary>
        /// The key lists definition index, frame width and depth, tolerance and the cell's U and V
        /// bounds, each rounded to six decimals, for example
        /// def=2|fw=60.000000|fd=80.000000|tol=0.100000|u0=…. Two cells with equal values here
        /// share one cached frame.
        /// </summary>
        private static string BuildLocalFrameGeometryCacheKey(
            GlazingGridPlan plan,
            GlazingGridCell cell,
            double frameWidth,
            double frameDepth,
            double tolerance)
        {
            var sb = new StringBuilder(256);
            sb.Append("def=").Append(plan.SourceDefinitionIndex).Append('|');
            sb.Append("fw=").Append(Math.Round(frameWidth, 6).ToString("F6", CultureInfo.InvariantCulture)).Append('|');
            sb.Append("fd=").Append(Math.Round(frameDepth, 6).ToString("F6", CultureInfo.InvariantCulture)).Append('|');
            sb.Append("tol=").Append(Math.Round(tolerance, 6).ToString("F6", CultureInfo.InvariantCulture)).Append('|');
            sb.Append("u0=").Append(Math.Round(cell.U0, 6).ToString("F6", CultureInfo.InvariantCulture)).Append('|');
            sb.Append("u1=").Append(Math.Round(cell.U1, 6).ToString("F6", CultureInfo.InvariantCulture)).Append('|');
            sb.Append("v0=").Append(Math.Round(cell.V0, 6).ToString("F6", CultureInfo.InvariantCulture)).Append('|');
            sb.Append("v1=").Append(Math.Round(cell.V1, 6).ToString("F6", CultureInfo.InvariantCulture));
            return sb.ToString();
        }

        /// <summary>
        /// Returns duplicates in source order; null entries and failed duplicates are left out, so
        /// the result can be shorter than the source.
        /// </summary>
        private static List<Brep> CloneBreps(IReadOnlyList<Brep> source)
        {
            var result = new List<Brep>();
            if (source == null)
                return result;

            for (int i = 0; i < source.Count; i++)
            {
                var brep = source[i];
                if (brep == null)
                    continue;
                var duplicate = brep.DuplicateBrep();
                if (duplicate != null)
                    result.Add(duplicate);
            }

            return result;
        }

        /// <summary>
        /// Curvature summary of one panel definition: a class of planar, curved or unknown, and a
        /// radius that stays 0 unless a curvature was measured.
        /// </summary>
        private sealed class PanelGeometryDescriptor
        {
            public string GeometryClass { get; set; } = "unknown";
            public double CurvatureRadius { get; set; }
        }

        /// <summary>
        /// The oriented, joined bottom edge of a panel and the Y of its midpoint, which cell V
        /// values are measured from.
        /// </summary>
        private sealed class BottomEdgeDescriptor
        {
            public Curve Edge { get; set; }
            public double BaseY { get; set; }
        }

        /// <summary>
        /// Unlike the bottom-edge map, every definition with a non-negative index gets an entry
        /// here, marked unknown when it has no face.
        /// </summary>
        private static Dictionary<int, PanelGeometryDescriptor> BuildPanelGeometryDescriptorByDefinition(
            PanelDivisionBaseOperation sourcePanels,
            double tolerance)
        {
            var result = new Dictionary<int, PanelGeometryDescriptor>();
            if (sourcePanels?.FacadeBlockDefinitions == null)
                return result;

            for (int i = 0; i < sourcePanels.FacadeBlockDefinitions.Count; i++)
            {
                var def = sourcePanels.FacadeBlockDefinitions[i];
                if (def == null || def.DefinitionIndex < 0)
                    continue;
                var panel = def.LocalCanonicalBreps?.FirstOrDefault();
                result[def.DefinitionIndex] = BuildPanelGeometryDescriptor(panel, tolerance);
            }

            return result;
        }

        /// <summary>
        /// Falls back to unknown when the definition has no descriptor or its class is blank.
        /// </summary>
        private static string ResolvePanelGeomClass(
            Dictionary<int, PanelGeometryDescriptor> map,
            int definitionIndex)
        {
            if (map != null && map.TryGetValue(definitionIndex, out var descriptor) &&
                descriptor != null && !string.IsNullOrWhiteSpace(descriptor.GeometryClass))
            {
                return descriptor.GeometryClass;
            }

            return "unknown";
        }

        /// <summary>
        /// Returns 0 for planar, unknown or unmeasured panels, and Execute passes that 0 into the
        /// signature.
        /// </summary>
        private static double ResolvePanelCurvatureRadius(
            Dictionary<int, PanelGeometryDescriptor> map,
            int definitionIndex)
        {
            if (map != null && map.TryGetValue(definitionIndex, out var descriptor) &&
                descriptor != null && descriptor.CurvatureRadius > 0.0)
            {
                return descriptor.CurvatureRadius;
            }

            return 0.0;
        }

        /// <summary>
        /// Planar faces get radius 0. A curved face is measured at the point closest to the panel's
        /// bounding-box centre, and the radius is the inverse of the larger absolute principal
        /// curvature. Curvatures 0.0002 and 0 give 5000; a closest-point failure, missing curvature
        /// or curvature below 1e-9 leaves it curved with radius 0.
        /// </summary>
        private static PanelGeometryDescriptor BuildPanelGeometryDescriptor(Brep panel, double tolerance)
        {
            var face = GetPrimaryFace(panel);
            if (face == null)
            {
                return new PanelGeometryDescriptor
                {
                    GeometryClass = "unknown",
                    CurvatureRadius = 0.0
                };
            }

            if (face.IsPlanar(tolerance))
            {
                return new PanelGeometryDescriptor
                {
                    GeometryClass = "planar",
                    CurvatureRadius = 0.0
                };
            }

            var center = panel.GetBoundingBox(true).Center;
            if (!face.ClosestPoint(center, out double u, out double v))
            {
                return new PanelGeometryDescriptor
                {
                    GeometryClass = "curved",
                    CurvatureRadius = 0.0
                };
            }

            var curvature = face.CurvatureAt(u, v);
            if (curvature == null)
            {
                return new PanelGeometryDescriptor
                {
                    GeometryClass = "curved",
                    CurvatureRadius = 0.0
                };
            }

            double kappaU = Math.Abs(curvature.Kappa(0));
            double kappaV = Math.Abs(curvature.Kappa(1));
            double kMax = Math.Max(kappaU, kappaV);
            if (kMax <= 1e-9)
            {
                return new PanelGeometryDescriptor
                {
                    GeometryClass = "curved",
                    CurvatureRadius = 0.0
                };
            }

            double radius = 1.0 / kMax;
            return new PanelGeometryDescriptor
            {
                GeometryClass = "curved",
                CurvatureRadius = radius
            };
        }

        /// <summary>
        /// Picks the face of greatest area and starts from face 0, so a panel whose face areas all
        /// compute to 0 still returns its first face.
        /// </summary>
        private static BrepFace GetPrimaryFace(Brep panel)
        {
            if (panel == null || panel.Faces.Count == 0)
                return null;

            BrepFace best = panel.Faces[0];
            double bestArea = 0.0;
            for (int i = 0; i < panel.Faces.Count; i++)
            {
                var face = panel.Faces[i];
                if (face == null)
                    continue;

                var area = AreaMassProperties.Compute(face, false, false, false, false)?.Area ?? 0.0;
                if (area <= bestArea)
                    continue;

                bestArea = area;
                best = face;
            }

            return best;
        }

        /// <summary>
        /// Returns the unit normal at the point of the face closest to the probe, or Vector3d.Unset
        /// when no closest point or usable normal exists; ChoosePreferredOffset then skips its
        /// normal test.
        /// </summary>
        private static Vector3d TryGetFaceNormal(BrepFace face, Point3d probe)
        {
            if (face == null)
                return Vector3d.Unset;

            if (!face.ClosestPoint(probe, out double u, out double v))
                return Vector3d.Unset;

            var n = face.NormalAt(u, v);
            if (!n.IsValid || n.Length <= 1e-9)
                return Vector3d.Unset;

            n.Unitize();
            return n;
        }

        /// <summary>
        /// When one offset is missing the other is returned, and with both present but no source
        /// the negative one wins. With a valid normal, the offset whose bounding-box centre moves
        /// further along it wins. On a tie, or without a normal, an upward move in Y scores 1000
        /// plus the rise and a downward move scores its drop. A centre moving up 5 scores 1005 and
        /// beats one moving down 300, and equal scores return the negative offset.
        /// </summary>
        private static Brep ChoosePreferredOffset(Brep source, Brep neg, Brep pos, Vector3d preferredNormal)
        {
            if (neg == null)
                return pos;
            if (pos == null)
                return neg;
            if (source == null)
                return neg;

            if (preferredNormal.IsValid && preferredNormal.Length > 1e-9)
            {
                var sourceCenter = source.GetBoundingBox(true).Center;
                var negVec = neg.GetBoundingBox(true).Center - sourceCenter;
                var posVec = pos.GetBoundingBox(true).Center - sourceCenter;
                var negDot = Vector3d.Multiply(negVec, preferredNormal);
                var posDot = Vector3d.Multiply(posVec, preferredNormal);
                if (posDot > negDot)
                    return pos;
                if (negDot > posDot)
                    return neg;
            }

            var center = source.GetBoundingBox(true).Center;
            var negPt = neg.GetBoundingBox(true).Center;
            var posPt = pos.GetBoundingBox(true).Center;
            const double horizontalWeight = 1000.0;
            var negKey = ((negPt.Y - center.Y) > 0.0 ? horizontalWeight + (negPt.Y - center.Y) : Math.Abs(negPt.Y - center.Y));
            var posKey = ((posPt.Y - center.Y) > 0.0 ? horizontalWeight + (posPt.Y - center.Y) : Math.Abs(posPt.Y - center.Y));
            return posKey > negKey ? pos : neg;
        }

        /// <summary>
        /// Takes the cell, its plan and the plan's topology key. Null cells or plans fail, and the
        /// only other check is the mask lookup for the cell's row and column under that key.
        /// </summary>
        private bool PassesSelectors(
            GlazingGridCell cell,
            GlazingGridPlan plan,
            string topologyKey)
        {
            if (cell == null || plan == null)
                return false;

            // Grid-cell masking is enforced first so consumers cannot process unselected cells.
            if (!_cellSelector.IsCellSelected(topologyKey, cell.RowIndex, cell.ColumnIndex))
                return false;

            return true;
        }

        /// <summary>
        /// Logs, for one plan, which expected columns had at least one selected cell and which had
        /// none, together with the selector's counts, filters and reference settings for the
        /// topology. With 4 expected columns and {0, 2} selected, the missing indices read 1;3.
        /// </summary>
        private void TraceFrameSelectorDiagnostics(
            FacadeZone context,
            int planIndex,
            GlazingGridPlan plan,
            string topologyKey,
            HashSet<int> selectedColumns,
            int plannedColumnCount)
        {
            if (plan == null)
                return;

            int expectedColumns = Math.Max(0, plan.Columns);
            var selectedCols = selectedColumns ?? new HashSet<int>();
            var missingColumns = Enumerable.Range(0, expectedColumns)
                .Where(c => !selectedCols.Contains(c))
                .ToList();
            var missingText = missingColumns.Count == 0
                ? "none"
                : string.Join(";", missingColumns.Select(v => v.ToString(CultureInfo.InvariantCulture)));
            var selectedText = selectedCols.Count == 0
                ? "none"
                : string.Join(";", selectedCols.OrderBy(v => v).Select(v => v.ToString(CultureInfo.InvariantCulture)));

            int selectorSelectedCount = _cellSelector?.SelectedCount(topologyKey) ?? 0;
            int selectorTotalCount = _cellSelector?.TotalCells(topologyKey) ?? 0;
            int selectorFilterCount = _cellSelector?.Filters?.Count ?? 0;
            string selectorReferenceMode = _cellSelector?.ReferenceSourceMode.ToString() ?? "None";
            string selectorReferenceKeys = string.IsNullOrWhiteSpace(_cellSelector?.ReferenceSourceKey)
                ? "none"
                : _cellSelector.ReferenceSourceKey;

            FacadePipelineTrace.Log(
                "grid-frame-selector-diagnostics",
                ("op", "GenerateWindowFramesFromGridPlanOperation"),
                ("zone", context?.Name ?? "unknown"),
                ("plan", planIndex.ToString(CultureInfo.InvariantCulture)),
                ("src_def", plan.SourceDefinitionIndex.ToString(CultureInfo.InvariantCulture)),
                ("src_place", plan.SourcePlacementIndex.ToString(CultureInfo.InvariantCulture)),
                ("topology_key", topologyKey ?? string.Empty),
                ("expected_cols", expectedColumns.ToString(CultureInfo.InvariantCulture)),
                ("planned_cols", plannedColumnCount.ToString(CultureInfo.InvariantCulture)),
                ("selected_cols", selectedCols.Count.ToString(CultureInfo.InvariantCulture)),
                ("selected_col_indices", selectedText),
                ("missing_col_indices", missingText),
                ("selector_selected_cells", selectorSelectedCount.ToString(CultureInfo.InvariantCulture)),
                ("selector_total_cells", selectorTotalCount.ToString(CultureInfo.InvariantCulture)),
                ("selector_filter_count", selectorFilterCount.ToString(CultureInfo.InvariantCulture)),
                ("selector_reference_mode", selectorReferenceMode),
                ("selector_reference_key", selectorReferenceKeys));
        }

        /// <summary>
        /// Writes each filter as index:enabled:mode:type:threshold, with enabled as 1 or 0 and the
        /// threshold to six decimals, joined by semicolons, or none when there are no filters.
        /// </summary>
        private void TraceFrameSelectorRules(FacadeZone context)
        {
            var filters = _cellSelector?.GetFiltersCopy() ?? new List<GridCellFilterRule>();
            string filterText = filters.Count == 0
                ? "none"
                : string.Join(";", filters.Select((f, i) =>
                    string.Format(
                        "{0}:{1}:{2}:{3}:{4}",
                        i,
                        (f?.Enabled == true) ? 1 : 0,
                        f?.Mode,
                        f?.Type,
                        (f?.Threshold ?? 0.0).ToString("F6", CultureInfo.InvariantCulture))));

            FacadePipelineTrace.Log(
                "grid-frame-selector-rules",
                ("op", "GenerateWindowFramesFromGridPlanOperation"),
                ("zone", context?.Name ?? "unknown"),
                ("filter_count", filters.Count.ToString(CultureInfo.InvariantCulture)),
                ("filters", filterText),
                ("reference_mode", _cellSelector?.ReferenceSourceMode.ToString() ?? "None"),
                ("reference_key", string.IsNullOrWhiteSpace(_cellSelector?.ReferenceSourceKey) ? "none" : _cellSelector.ReferenceSourceKey));
        }

        /// <summary>
        /// Logs the row-0 cells of a plan before any selection, with each column's width and how
        /// many distinct columns are wider than tolerance.
        /// </summary>
        private static void TracePreSelectorColumnViability(
            FacadeZone context,
            int planIndex,
            GlazingGridPlan plan,
            double tolerance)
        {
            if (plan?.Cells == null || plan.Cells.Count == 0)
                return;

            var row0 = plan.Cells
                .Where(c => c != null && c.RowIndex == 0)
                .OrderBy(c => c.ColumnIndex)
                .ToList();
            string row0Text = row0.Count == 0
                ? "none"
                : string.Join(";", row0.Select(c => string.Format("{0}:{1}", c.ColumnIndex, c.Width.ToString("F6", CultureInfo.InvariantCulture))));
            int row0Viable = row0.Where(c => c.Width > tolerance).Select(c => c.ColumnIndex).Distinct().Count();

            FacadePipelineTrace.Log(
                "grid-preselector-column-viability",
                ("op", "GenerateWindowFramesFromGridPlanOperation"),
                ("zone", context?.Name ?? "unknown"),
                ("plan", planIndex.ToString(CultureInfo.InvariantCulture)),
                ("src_def", plan.SourceDefinitionIndex.ToString(CultureInfo.InvariantCulture)),
                ("src_place", plan.SourcePlacementIndex.ToString(CultureInfo.InvariantCulture)),
                ("expected_cols", plan.Columns.ToString(CultureInfo.InvariantCulture)),
                ("row0_cols", row0.Count.ToString(CultureInfo.InvariantCulture)),
                ("row0_viable_cols", row0Viable.ToString(CultureInfo.InvariantCulture)),
                ("row0_widths", row0Text),
                ("tolerance", tolerance.ToString("F6", CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// Turns each topology entry into a layout for the selector, carrying the sizes and plan
        /// count taken from the first plan with that key.
        /// </summary>
        private static List<GridTopologyLayout> BuildTopologyLayouts(Dictionary<string, TopologyStats> topologyStats)
        {
            return topologyStats
                .Select(kvp => new GridTopologyLayout
                {
                    Key = kvp.Key,
                    Rows = kvp.Value.Rows,
                    Columns = kvp.Value.Columns,
                    PlanCount = kvp.Value.Count,
                    Label = BuildTopologyLabel(kvp.Key, kvp.Value.Rows, kvp.Value.Columns, kvp.Value.Count),
                    ColumnWidths = kvp.Value.ColumnWidths,
                    RowHeights = kvp.Value.RowHeights,
                })
                .ToList();
        }

        /// <summary>
        /// Groups non-empty plans by topology key and records each plan's key in keysByPlanIndex.
        /// The first plan seen for a key supplies rows, columns, widths and heights, and later
        /// plans with that key only raise Count.
        /// </summary>
        private static Dictionary<string, TopologyStats> BuildTopologyStats(
            List<GlazingGridPlan> plans,
            double tolerance,
            Dictionary<int, string> keysByPlanIndex,
            string operationName,
            FacadeZone context)
        {
            var stats = new Dictionary<string, TopologyStats>(StringComparer.Ordinal);
            if (plans == null)
                return stats;

            for (int p = 0; p < plans.Count; p++)
            {
                var plan = plans[p];
                if (plan == null || plan.Cells == null || plan.Cells.Count == 0)
                    continue;

                string key = BuildTopologyKey(plan, tolerance);
                keysByPlanIndex[p] = key;
                if (!stats.TryGetValue(key, out var entry))
                {
                    entry = new TopologyStats
                    {
                        Rows = plan.Rows,
                        Columns = plan.Columns,
                        Count = 0,
                        ColumnWidths = BuildColumnWidths(plan),
                        RowHeights = BuildRowHeights(plan),
                    };
                    stats[key] = entry;
                }

                entry.Count++;
            }

            return stats;
        }

        /// <summary>
        /// Widths of the row-0 cells in column order, cut to plan.Columns entries; fewer come back
        /// when row 0 has fewer cells.
        /// </summary>
        private static List<double> BuildColumnWidths(GlazingGridPlan plan)
        {
            if (plan == null || plan.Cells == null || plan.Cells.Count == 0 || plan.Columns <= 0)
                return new List<double>();

            return plan.Cells
                .Where(c => c != null && c.RowIndex == 0)
                .OrderBy(c => c.ColumnIndex)
                .Select(c => c.Width)
                .Take(plan.Columns)
                .ToList();
        }

        /// <summary>
        /// Heights of the column-0 cells in row order, cut to plan.Rows entries.
        /// </summary>
        private static List<double> BuildRowHeights(GlazingGridPlan plan)
        {
            if (plan == null || plan.Cells == null || plan.Cells.Count == 0 || plan.Rows <= 0)
                return new List<double>();

            return plan.Cells
                .Where(c => c != null && c.ColumnIndex == 0)
                .OrderBy(c => c.RowIndex)
                .Select(c => c.Height)
                .Take(plan.Rows)
                .ToList();
        }

        /// <summary>
        /// The label shows rows, columns, plan count and the first six characters of the key; key
        /// r=2|c=3|… with 5 plans gives 2x3 · 5 plans · r=2|c=.
        /// </summary>
        private static string BuildTopologyLabel(string key, int rows, int columns, int count)
        {
            string shortKey = string.IsNullOrWhiteSpace(key) ? "na" : key.Substring(0, Math.Min(6, key.Length));
            return $"{rows}x{columns} · {count} plans · {shortKey}";
        }

        /// <summary>
        /// The key holds row and column counts plus the row-0 widths and the column-0 heights, each
        /// rounded to the topology quantum and printed with six decimals. The list named col0 holds
        /// row-0 cells and row0 holds column-0 cells. With quantum 0.2, widths 1000, 1200.04 and
        /// 1000 print as 1000.000000;1200.000000;1000.000000 under w=. Plans with no cells get the
        /// key empty.
        /// </summary>
        private static string BuildTopologyKey(GlazingGridPlan plan, double tolerance)
        {
            if (plan == null || plan.Cells == null || plan.Cells.Count == 0)
                return "empty";

            double quantum = ResolveTopologyQuantum(tolerance);
            string Quantize(double value) => (Math.Round(value / quantum) * quantum).ToString("F6", CultureInfo.InvariantCulture);

            var col0 = plan.Cells
                .Where(c => c != null && c.RowIndex == 0)
                .OrderBy(c => c.ColumnIndex)
                .ToList();
            var row0 = plan.Cells
                .Where(c => c != null && c.ColumnIndex == 0)
                .OrderBy(c => c.RowIndex)
                .ToList();

            string widths = col0.Count == 0 ? "none" : string.Join(";", col0.Select(c => Quantize(c.Width)));
            string heights = row0.Count == 0 ? "none" : string.Join(";", row0.Select(c => Quantize(c.Height)));
            // Topology identity must describe grid shape only.
            // Column/row spans are per-cell variables and should not fork topology groups.
            return string.Format(CultureInfo.InvariantCulture, "r={0}|c={1}|w={2}|h={3}", plan.Rows, plan.Columns, widths, heights);
        }

        /// <summary>
        /// Moves the rebuild subscription to whichever operation the reference key now resolves to.
        /// It does nothing when the provider is unchanged, and a null provider only removes the old
        /// subscription.
        /// </summary>
        private void SyncReferenceProviderDependency()
        {
            var desiredProvider = GridCellSelectionPatternResolver.ResolveProviderOperationByKey(this, _cellSelector.ReferenceSourceKey);
            if (ReferenceEquals(_boundReferenceProvider, desiredProvider))
                return;

            if (_boundReferenceProvider?.DependencyRebuilds != null)
                _boundReferenceProvider.DependencyRebuilds.Remove(SetRebuild);

            _boundReferenceProvider = desiredProvider;
            if (_boundReferenceProvider != null)
                _boundReferenceProvider.AddToDependencyRebuilds(SetRebuild);
        }

        /// <summary>
        /// Tolerance 0.1 gives a base quantum of 0.2; in quantized mode with the default 1 mm in a
        /// millimetre document it becomes 1.0.
        /// </summary>
        private static double ResolveTopologyQuantum(double tolerance)
        {
            // The base quantum is twice the tolerance with a floor of 1e-6. Quantized mode may
            // only coarsen it, through GARRIZO_FACADE_REUSE_SIG_MM_TOPO in millimetres, which
            // defaults to 1 mm.
            double baseQuantum = Math.Max(2.0 * tolerance, 1e-6);
            if (!IsQuantizedReuseSignatureMode())
                return baseQuantum;

            double requestedMillimeters = 1.0;
            string raw = Environment.GetEnvironmentVariable("GARRIZO_FACADE_REUSE_SIG_MM_TOPO");
            if (!string.IsNullOrWhiteSpace(raw) &&
                double.TryParse(raw.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double parsedMillimeters) &&
                parsedMillimeters > 0.0)
            {
                requestedMillimeters = parsedMillimeters;
            }

            double quantumInModelUnits = DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits(requestedMillimeters);
            return Math.Max(
                baseQuantum,
                Math.Max(quantumInModelUnits, 1e-6));
        }

        /// <summary>
        /// Counts and size lists for one topology, filled from the first plan with that key; Count
        /// is the number of plans that share the key.
        /// </summary>
        private sealed class TopologyStats
        {
            public int Rows { get; set; }
            public int Columns { get; set; }
            public int Count { get; set; }
            public List<double> ColumnWidths { get; set; } = new List<double>();
            public List<double> RowHeights { get; set; } = new List<double>();
        }

        /// <summary>
        /// Returns the selector's selected cells per topology, or an empty ordinal dictionary when
        /// the selector field is null, as it is on an instance made with the parameterless
        /// constructor.
        /// </summary>
        public Dictionary<string, HashSet<string>> GetSelectionPatternByTopology()
        {
            return _cellSelector?.GetSelectedCellsByTopologyCopy() ??
                   new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        }
    }
}
