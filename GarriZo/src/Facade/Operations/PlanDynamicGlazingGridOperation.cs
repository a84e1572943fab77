/*
 * Turns each source panel definition of the panel-division dependency into one grid plan per
 * placement, with no geometry emitted. ExecuteCore measures the first canonical Brep of each
 * definition and splits its width and height into spans using the user's lists, anchor and repeat
 * settings. BuildCells then turns each span pair into a cell with a SHA-256 derived id and
 * four-way neighbour links. Plans collect in _plans, are sorted by definition and placement index,
 * recorded as topology snapshots, and handed out only as deep copies through PlanSet. Trace calls
 * and an optional debug log record panel metrics, span layouts and source lineage along the way.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using GarriZo.Core.Validation;
using GarriZo.Facade.Operation_Interfaces;
using GarriZo.Facade.Telemetry;
using GarriZo.Parameter_Interfaces;
using Rhino.Collections;
using Rhino.Geometry;
using Rhino.Runtime;
using IComparable = System.IComparable;
using Math = System.Math;


namespace GarriZo.Facade.Operations
{
    /// <summary>
    /// Planning-only operation whose product is a list of GlazingGridPlan records rather than Rhino
    /// objects; later stages read them through PlanSet.
    /// </summary>
    public class PlanDynamicGlazingGridOperation : NonBaseOperation
    {
        /// <summary>
        /// Filled by ExecuteCore with one plan per source placement whose spans are non-empty, and
        /// ordered by SourceDefinitionIndex then SourcePlacementIndex once a run finishes; PlanSet
        /// copies it so callers cannot change these instances.
        /// </summary>
        private readonly List<GlazingGridPlan> _plans = new List<GlazingGridPlan>();

        /// <summary>
        /// The six parameters below are created only by the parameterised constructor, so an
        /// instance made with the parameterless one sees empty patterns in ExecuteCore and stops
        /// with a failure report.
        /// </summary>
        private DoubleListParameter _divisionWidths;
        private DoubleListParameter _divisionHeights;
        private RadioEnumParameter<DynamicGridAnchorMode> _widthAnchor;
        private RadioEnumParameter<DynamicGridAnchorMode> _heightAnchor;
        private RadioEnumParameter<DynamicGridRepeatMode> _widthRepeatMode;
        private RadioEnumParameter<DynamicGridRepeatMode> _heightRepeatMode;

        public override string Name => "PlanDynamicGlazingGridOperation";
        public override string Description => "Plan dynamic glazing cell grids from source panels without emitting division geometry.";

        /// <summary>
        /// The planner reads block definitions and placements from this single upstream operation;
        /// ExecuteCore reports a failure and stops when GetDependency cannot supply it.
        /// </summary>
        public static Type[] RequiredDependencies()
        {
            return new[] { typeof(PanelDivisionBaseOperation) };
        }

        /// <summary>
        /// 返回稳定的 planner 产物（计划的副本）。
        /// </summary>
        public GlazingGridPlanSet PlanSet => new GlazingGridPlanSet
        {
            SourceOperationName = GetDependency<PanelDivisionBaseOperation>()?.Name ?? nameof(PanelDivisionBaseOperation),
            Plans = _plans.Select(ClonePlan).ToList()
        };

        public PanelDivisionBaseOperation SourcePanelOperation => GetDependency<PanelDivisionBaseOperation>();

        public PlanDynamicGlazingGridOperation()
        {
        }

        /// <summary>
        /// Builds the UI parameters with their defaults: widths 1200 and 1500, height 1200, both
        /// anchors at Start and both repeat modes PatternRepeat.
        /// </summary>
        public PlanDynamicGlazingGridOperation(FacadeCompositeOperation parentOperation, LayerUtils layerUtils)
        {
            LayerUtils = layerUtils;
            ParentOperation = parentOperation;

            // With these defaults, Start anchoring and PatternRepeat lay columns of 1200, 1500,
            // 1200 and so on, cutting the last one to whatever length is left.
            _divisionWidths = new DoubleListParameter(
                "DivisionWidths",
                "Division Widths",
                "Comma-separated width list used to plan column spans.",
                this,
                new double[] { 1200.0, 1500.0 },
                minMillimeters: 1.0);
            _divisionHeights = new DoubleListParameter(
                "DivisionHeights",
                "Division Heights",
                "Comma-separated height list used to plan row spans.",
                this,
                new double[] { 1200.0 },
                minMillimeters: 1.0);

            // Anchor picks which BuildSpans strategy runs: Start lays spans from 0 forward, End
            // from the far end backward, Center outward from a middle span.
            _widthAnchor = new RadioEnumParameter<DynamicGridAnchorMode>(
                "Width Anchor",
                "Width Anchor",
                "Where the planned width sequence is anchored.",
                this,
                DynamicGridAnchorMode.Start);
            _heightAnchor = new RadioEnumParameter<DynamicGridAnchorMode>(
                "Height Anchor",
                "Height Anchor",
                "Where the planned height sequence is anchored.",
                this,
                DynamicGridAnchorMode.Start);

            // Repeat mode decides what happens once the list runs out: PatternRepeat wraps back to
            // the start of the list, LastRepeat keeps reusing the final entry.
            _widthRepeatMode = new RadioEnumParameter<DynamicGridRepeatMode>(
                "Width Repeat Mode",
                "Width Repeat Mode",
                "How width values repeat after the list is consumed.",
                this,
                DynamicGridRepeatMode.PatternRepeat);
            _heightRepeatMode = new RadioEnumParameter<DynamicGridRepeatMode>(
                "Height Repeat Mode",
                "Height Repeat Mode",
                "How height values repeat after the list is consumed.",
                this,
                DynamicGridRepeatMode.PatternRepeat);
        }
        /// <summary>
        /// Width settings come first and height settings second, each as list, repeat mode, anchor.
        /// </summary>
        public override List<IUIParameter> GetParameters()
        {
            return new List<IUIParameter>
            {
                _divisionWidths,
                _widthRepeatMode,
                _widthAnchor,
                _divisionHeights,
                _heightRepeatMode,
                _heightAnchor
            };
        }
        /// <summary>
        /// Empties the plan list so a rerun starts from nothing; otherwise plans from earlier runs
        /// would stay in _plans and PlanSet would return them again alongside the new ones.
        /// </summary>
        protected override void ResetData()
        {
            _plans.Clear();
            _blockNames.Clear();
        }

        protected override void Execute(FacadeZone context)
        {
            ExecuteCore(context);
        }

        /// <summary>
        /// Steps per definition: measure the panel, trace it, look up its placements, build U and V
        /// spans, then emit one plan per placement. Any definition failing a step is skipped
        /// silently; only a run with no plans at all is reported.
        /// </summary>
        private void ExecuteCore(FacadeZone context)
        {
            // 这个 operation 本质上是在做“规划”而不是“落图元”。
            // 这里先把所有源面板变成数学上可复用的网格计划，几何生成不在这里进行。
            var panelDivisionOperation = GetDependency<PanelDivisionBaseOperation>();
            // Without the dependency there are no definitions or placements to plan from, so the
            // run ends with a failure report.
            if (panelDivisionOperation == null)
            {
                ReportIssue(RebuildErrorCode.OperationFailed, "Dynamic glazing grid planner requires a panel division dependency.");
                return;
            }

            // A null parameter is treated as an empty list, so both the parameterless constructor
            // and an empty user list end in the failure report below.
            List<double> widthPattern = _divisionWidths?.Values ?? new List<double>();
            List<double> heightPattern = _divisionHeights?.Values ?? new List<double>();
            if (widthPattern.Count == 0 || heightPattern.Count == 0)
            {
                ReportIssue(RebuildErrorCode.OperationFailed, "Dynamic glazing grid planner requires at least one width and one height value.");
                return;
            }

            // Every length comparison below uses this facade tolerance: spans, edges, pattern
            // values and panel sizes at or under it count as zero.
            double tol = FacadeOperation.GetFacadeGeometryTolerance(0.1);

            // 只有源定义真正覆盖的源面板，才进入 planner。
            // 这里以源定义集合为准，而不是直接遍历所有 block instance，
            // 每个 placement 再单独生成一个计划。
            Dictionary<int, List<FacadeSourcePlacement>> placementsByDefinition =
                FacadeSourceStreamContract.BuildPlacementsByDefinition(panelDivisionOperation);

            // Counts plans added in this run; if it stays zero, the failure report after the loop
            // fires.
            int plannedCount = 0;
            // Definitions are visited in DefinitionIndex order, so trace output and plan creation
            // follow a stable sequence.
            foreach (FacadeBlockDefinition sourceDefinition in
                     panelDivisionOperation.FacadeBlockDefinitions
                         .OrderBy(d => d.DefinitionIndex))
            {
                if (sourceDefinition == null)
                {
                    continue;
                }

                if (sourceDefinition.LocalCanonicalBreps == null || sourceDefinition.LocalCanonicalBreps.Count == 0)
                {
                    continue;
                }

                // Only the first canonical Brep is measured; any further Breps in the definition
                // do not affect the grid.
                Brep panel = sourceDefinition.LocalCanonicalBreps[0];
                if (panel == null)
                {
                    continue;
                }

                // A panel that cannot be measured yields no plan and no report of its own.
                if (!TryGetPanelMetrics(panel, tol, out double panelWidth, out double panelHeight, out PanelMetricDiagnostics panelMetricDiagnostics))
                {
                    continue;
                }

                // The bottom-edge path of TryGetPanelMetrics can succeed with a height at or below
                // tolerance, so both sizes are checked again here.
                if (panelWidth <= tol || panelHeight <= tol)
                {
                    continue;
                }
                TracePanelMetrics(context, sourceDefinition.DefinitionIndex, panelWidth, panelHeight, panelMetricDiagnostics, tol);

                // A definition with no recorded placement produces nothing, even when its panel
                // measured fine.
                if (!placementsByDefinition.TryGetValue(sourceDefinition.DefinitionIndex, out List<FacadeSourcePlacement> sourcePlacements) ||
                    sourcePlacements == null ||
                    sourcePlacements.Count == 0)
                {
                    continue;
                }
                TraceSourceLineage(context, sourceDefinition.DefinitionIndex, sourcePlacements);

                // Column spans run along the measured width from 0 to panelWidth; row spans run
                // along the height from 0 to panelHeight.
                List<(double u0, double u1)> uSpans = BuildSpans(
                    panelWidth,
                    widthPattern,
                    _widthAnchor.Value,
                    _widthRepeatMode.Value,
                    tol);
                // Only column spans pass through the odd-count adjustment; row spans are used as
                // BuildSpans returns them.
                uSpans = EnsureOddCountForSinglePattern(uSpans, widthPattern, tol);
                List<(double v0, double v1)> vSpans = BuildSpans(
                    panelHeight,
                    heightPattern,
                    _heightAnchor.Value,
                    _heightRepeatMode.Value,
                    tol);
                // Both axes are traced before the empty-span check, so a definition that is
                // skipped there still leaves its span plan in the trace.
                TraceSpanPlan(
                    context,
                    "U",
                    sourceDefinition.DefinitionIndex,
                    panelWidth,
                    widthPattern,
                    _widthAnchor.Value,
                    _widthRepeatMode.Value,
                    uSpans,
                    tol);
                TraceSpanPlan(
                    context,
                    "V",
                    sourceDefinition.DefinitionIndex,
                    panelHeight,
                    heightPattern,
                    _heightAnchor.Value,
                    _heightRepeatMode.Value,
                    vSpans,
                    tol);
                // Goes to the optional debug log file and covers the U axis only, with span widths
                // and the settings that produced them.
                AppendOffsetGridDebug(string.Format(
                    CultureInfo.InvariantCulture,
                    "planner src_def={0} panel_w={1} u_count={2} u_widths={3} {4}",
                    sourceDefinition.DefinitionIndex,
                    panelWidth.ToString("F6", CultureInfo.InvariantCulture),
                    uSpans.Count,
                    BuildSpanToken(uSpans),
                    $"w_anchor={_widthAnchor.Value} w_repeat={_widthRepeatMode.Value} w_pattern={BuildPatternToken(widthPattern)}"));

                // An empty axis means the panel is not longer than tolerance along it, or the
                // pattern had no value above tolerance; such a definition gets no plans.
                if (uSpans.Count == 0 || vSpans.Count == 0)
                {
                    continue;
                }

                // Every placement of one definition reuses the same spans; plans differ only in
                // placement index, semantic id and plane, and the placement index also feeds the
                // cell ids and plan hash.
                for (int sourcePlacementIndex = 0; sourcePlacementIndex < sourcePlacements.Count; sourcePlacementIndex++)
                {
                    // 同一源定义可能有多个 placement，
                    // 这里保持“一个 source placement 一个 plan”的约束。
                    GlazingGridPlan plan = new GlazingGridPlan
                    {
                        SourceDefinitionIndex = sourceDefinition.DefinitionIndex,
                        SourcePlacementIndex = sourcePlacementIndex,
                        SemanticSourceId = sourcePlacements[sourcePlacementIndex]?.SemanticSourceId ?? string.Empty,
                        SourcePlacementPlane = sourcePlacements[sourcePlacementIndex]?.PlacementPlane ?? Plane.WorldXY,
                        SourceWidth = panelWidth,
                        SourceHeight = panelHeight,
                        Rows = vSpans.Count,
                        Columns = uSpans.Count
                    };

                    // BuildCells must run before ComputePlanHash, because the hash is built from
                    // the cells.
                    BuildCells(plan, uSpans, vSpans);
                    plan.PlanHash = ComputePlanHash(plan);
                    _plans.Add(plan);
                    plannedCount++;
                }
            }

            // Orders by definition then placement index, so consumers and the plan_index recorded
            // in snapshots rely on this ordering, not on insertion order.
            _plans.Sort((a, b) =>
            {
                int c = a.SourceDefinitionIndex.CompareTo(b.SourceDefinitionIndex);
                if (c != 0)
                {
                    return c;
                }

                return a.SourcePlacementIndex.CompareTo(b.SourcePlacementIndex);
            });
            // Snapshots are recorded before the zero-plan check; with no plans this call returns
            // at once.
            RecordTopologySnapshots(context);

            if (plannedCount == 0)
            {
                // 这里只报告操作失败，而不是直接 throw。
                ReportIssue(
                    RebuildErrorCode.OperationFailed,
                    "Dynamic glazing grid planner produced no plans.",
                    $"sourceDefs={panelDivisionOperation.FacadeBlockDefinitions.Count}, sourceInst={panelDivisionOperation.FacadeBlockInstances.Count}");
                return;
            }

            // The issue flag is cleared only when at least one plan was produced.
            SetHasIssue(false);
        }

        /// <summary>
        /// For each plan, records an identity key (definition, placement, rows, columns) and a
        /// signature with the exact column widths and row heights, so the analyser can tell a
        /// plan's identity apart from its span layout.
        /// </summary>
        private void RecordTopologySnapshots(FacadeZone context)
        {
            if (_plans == null || _plans.Count == 0)
            {
                return;
            }

            for (int i = 0; i < _plans.Count; i++)
            {
                GlazingGridPlan plan = _plans[i];
                if (plan == null || plan.Cells == null || plan.Cells.Count == 0)
                {
                    continue;
                }

                // All rows share the same column spans and all columns share the same row spans,
                // so reading row 0 and column 0 gives the full width and height lists.
                List<double> columnCellWidths = BuildSpanWidths(plan);
                List<double> rowCellHeights = BuildSpanHeights(plan);
                string widths = BuildLengthToken(columnCellWidths);
                string heights = BuildLengthToken(rowCellHeights);
                string signature = string.Format(
                    CultureInfo.InvariantCulture,
                    "rows={0}|cols={1}|w={2}|h={3}",
                    plan.Rows,
                    plan.Columns,
                    widths,
                    heights);

                string identityKey = string.Format(
                    CultureInfo.InvariantCulture,
                    "srcdef={0}|placement={1}|rows={2}|cols={3}",
                    plan.SourceDefinitionIndex,
                    plan.SourcePlacementIndex,
                    plan.Rows,
                    plan.Columns);
                FacadeTopologyAnalyzer.RecordSnapshot(
                    Name,
                    context?.Building?.Name,
                    context?.Id ?? -1,
                    identityKey,
                    signature,
                    ("plan_index", i.ToString(CultureInfo.InvariantCulture)),
                    ("plan_hash", plan.PlanHash ?? string.Empty),
                    ("source_w", plan.SourceWidth.ToString("F6", CultureInfo.InvariantCulture)),
                    ("source_h", plan.SourceHeight.ToString("F6", CultureInfo.InvariantCulture)));
            }
        }

        /// <summary>
        /// Takes widths from row 0 ordered by column; a 3×4 plan gives four widths.
        /// </summary>
        private static List<double> BuildSpanWidths(GlazingGridPlan plan)
        {
            if (plan?.Cells == null || plan.Cells.Count == 0)
            {
                return new List<double>();
            }

            return plan.Cells
                .Where(c => c != null && c.RowIndex == 0)
                .OrderBy(c => c.ColumnIndex)
                .Select(c => c.Width)
                .ToList();
        }

        /// <summary>
        /// Takes heights from column 0 ordered by row, the same way BuildSpanWidths takes widths.
        /// </summary>
        private static List<double> BuildSpanHeights(GlazingGridPlan plan)
        {
            if (plan?.Cells == null || plan.Cells.Count == 0)
            {
                return new List<double>();
            }

            return plan.Cells
                .Where(c => c != null && c.ColumnIndex == 0)
                .OrderBy(c => c.RowIndex)
                .Select(c => c.Height)
                .ToList();
        }

        /// <summary>
        /// Formats lengths to six decimals with invariant culture so signatures compare equal
        /// across machines; an empty list becomes "none".
        /// </summary>
        private static string BuildLengthToken(List<double> lengths)
        {
            if (lengths == null || lengths.Count == 0)
            {
                return "none";
            }

            return string.Join(";", lengths.Select(v => v.ToString("F6", CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// Writes span widths rather than endpoints, and clamps reversed spans to zero width.
        /// </summary>
        private static string BuildSpanToken(List<(double u0, double u1)> spans)
        {
            if (spans == null || spans.Count == 0)
            {
                return "none";
            }

            return string.Join(";", spans.Select(s => Math.Max(0.0, s.u1 - s.u0).ToString("F6", CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// Same six-decimal formatting as BuildLengthToken, applied to the raw pattern list before
        /// BuildSpans filters it.
        /// </summary>
        private static string BuildPatternToken(List<double> pattern)
        {
            if (pattern == null || pattern.Count == 0)
            {
                return "none";
            }

            return string.Join(";", pattern.Select(v => v.ToString("F6", CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// Writes only when GARRIZO_E2E_REPORT_PATH is set, placing the log in that path's
        /// directory. Any exception is swallowed, so a failed write never affects planning.
        /// </summary>
        private static void AppendOffsetGridDebug(string message)
        {
            try
            {
                string reportPath = Environment.GetEnvironmentVariable("GARRIZO_E2E_REPORT_PATH");
                string dir = string.IsNullOrWhiteSpace(reportPath) ? null : Path.GetDirectoryName(reportPath);
                if (string.IsNullOrWhiteSpace(dir))
                {
                    return;
                }

                string path = Path.Combine(dir, "offset-dynamic-grid-debug.log");
                // The "O" round-trip format gives each line a sortable local timestamp.
                ReleaseLog.AppendAllText(path, string.Format(
                    CultureInfo.InvariantCulture,
                    "{0:O} [GarriZo][Facade][GridPlanner] {1}{2}",
                    System.DateTime.Now,
                    message,
                    Environment.NewLine));
            }
            catch
            {
            }
        }

        /// <summary>
        /// When exactly one positive pattern value produced an even span count, merges the two
        /// middle spans into one so the count becomes odd. Example: width 4800 with pattern [1200]
        /// gives four spans of 1200; insertIndex 2 and mergeIndex 1 turn them into 1200, 2400,
        /// 1200.
        /// </summary>
        private static List<(double v0, double v1)> EnsureOddCountForSinglePattern(
            List<(double v0, double v1)> spans,
            List<double> pattern,
            double tolerance)
        {
            if (spans == null || spans.Count < 2)
            {
                return spans;
            }

            // Applies only when the pattern has exactly one value above tolerance; lists with
            // several such values keep their spans unchanged.
            if ((pattern ?? new List<double>()).Where(v => v > tolerance).ToList().Count != 1)
            {
                return spans;
            }

            if ((spans.Count % 2) == 1)
            {
                return spans;
            }

            // Works on a copy, so the caller's list is left unchanged when a merged list is
            // returned.
            List<(double v0, double v1)> fixedSpans = spans.ToList();
            int insertIndex = fixedSpans.Count / 2;
            int mergeIndex = insertIndex - 1;
            if (mergeIndex < 0 || insertIndex >= fixedSpans.Count)
            {
                return spans;
            }

            // The merged span runs from the start of the left middle span to the end of the right
            // one, so coverage stays continuous.
            fixedSpans[mergeIndex] = (fixedSpans[mergeIndex].v0, fixedSpans[insertIndex].v1);
            fixedSpans.RemoveAt(insertIndex);
            return fixedSpans;
        }

        /// <summary>
        /// Logs one axis's plan; remainder is the total length minus the summed span widths, so a
        /// value far from zero shows gaps or overlaps left after normalisation.
        /// </summary>
        private static void TraceSpanPlan(FacadeZone context, string axis, int sourceDefinitionIndex, double totalLength, List<double> pattern, DynamicGridAnchorMode anchor, DynamicGridRepeatMode repeatMode, List<(double v0, double v1)> spans, double tolerance)
        {
            List<(double v0, double v1)> plannedSpans = spans ?? new List<(double v0, double v1)>();
            List<double> spanWidths = plannedSpans.Select(s => Math.Max(0.0, s.v1 - s.v0)).ToList();
            double sum = spanWidths.Sum();
            double remainder = totalLength - sum;
            string patternText = pattern == null || pattern.Count == 0
                ? "none"
                : string.Join(";", pattern.Select(v => v.ToString("F6", CultureInfo.InvariantCulture)));
            string spanWidthText = spanWidths.Count == 0
                ? "none"
                : string.Join(";", spanWidths.Select(v => v.ToString("F6", CultureInfo.InvariantCulture)));

            FacadePipelineTrace.Log(
                "dynamic-grid-span-plan",
                ("op", nameof(PlanDynamicGlazingGridOperation)),
                ("zone", context?.Name ?? "unknown"),
                ("axis", axis ?? "unknown"),
                ("src_def", sourceDefinitionIndex.ToString(CultureInfo.InvariantCulture)),
                ("anchor", anchor.ToString()),
                ("repeat", repeatMode.ToString()),
                ("total", totalLength.ToString("F6", CultureInfo.InvariantCulture)),
                ("pattern", patternText),
                ("span_count", plannedSpans.Count.ToString(CultureInfo.InvariantCulture)),
                ("span_widths", spanWidthText),
                ("sum", sum.ToString("F6", CultureInfo.InvariantCulture)),
                ("remainder", remainder.ToString("F6", CultureInfo.InvariantCulture)),
                ("tolerance", tolerance.ToString("F6", CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// A null diagnostics object is logged through the shared Empty instance, whose width
        /// source reads "none".
        /// </summary>
        private static void TracePanelMetrics(
            FacadeZone context,
            int sourceDefinitionIndex,
            double panelWidth,
            double panelHeight,
            PanelMetricDiagnostics diagnostics,
            double tolerance)
        {
            PanelMetricDiagnostics d = diagnostics ?? PanelMetricDiagnostics.Empty;
            FacadePipelineTrace.Log(
                "dynamic-grid-panel-metrics",
                ("op", nameof(PlanDynamicGlazingGridOperation)),
                ("zone", context?.Name ?? "unknown"),
                ("src_def", sourceDefinitionIndex.ToString(CultureInfo.InvariantCulture)),
                ("width_source", d.WidthSource ?? "none"),
                ("panel_w", panelWidth.ToString("F6", CultureInfo.InvariantCulture)),
                ("panel_h", panelHeight.ToString("F6", CultureInfo.InvariantCulture)),
                ("bottom_candidates", d.BottomCandidateCount.ToString(CultureInfo.InvariantCulture)),
                ("joined_bottom", d.JoinedBottomCount.ToString(CultureInfo.InvariantCulture)),
                ("best_bottom_len", d.BestBottomLength.ToString("F6", CultureInfo.InvariantCulture)),
                ("span_x", d.SpanX.ToString("F6", CultureInfo.InvariantCulture)),
                ("span_y", d.SpanY.ToString("F6", CultureInfo.InvariantCulture)),
                ("span_z", d.SpanZ.ToString("F6", CultureInfo.InvariantCulture)),
                ("tolerance", tolerance.ToString("F6", CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// Summarises the placements of one definition: distinct non-blank parent descriptors and
        /// semantic ids, ordinally sorted and capped at 4 and 6 samples, plus the Z range of
        /// placement origins.
        /// </summary>
        private static void TraceSourceLineage(
            FacadeZone context,
            int sourceDefinitionIndex,
            List<FacadeSourcePlacement> placements)
        {
            List<FacadeSourcePlacement> safePlacements = placements ?? new List<FacadeSourcePlacement>();
            List<string> parentDescriptors = safePlacements
                .Select(p => p?.ParentDescriptor ?? string.Empty)
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .Distinct(StringComparer.Ordinal)
                .OrderBy(s => s, StringComparer.Ordinal)
                .ToList();
            List<string> semanticSources = safePlacements
                .Select(p => p?.SemanticSourceId ?? string.Empty)
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .Distinct(StringComparer.Ordinal)
                .OrderBy(s => s, StringComparer.Ordinal)
                .ToList();
            // A null placement counts as Z = 0, so it can pull the reported minimum or maximum
            // toward zero.
            List<double> zValues = safePlacements
                .Select(p => p == null ? 0.0 : p.PlacementPlane.Origin.Z)
                .ToList();

            FacadePipelineTrace.Log(
                "dynamic-grid-source-lineage",
                ("op", nameof(PlanDynamicGlazingGridOperation)),
                ("zone", context?.Name ?? "unknown"),
                ("src_def", sourceDefinitionIndex.ToString(CultureInfo.InvariantCulture)),
                ("placement_count", safePlacements.Count.ToString(CultureInfo.InvariantCulture)),
                ("parent_descriptor_count", parentDescriptors.Count.ToString(CultureInfo.InvariantCulture)),
                ("parent_descriptor_sample", parentDescriptors.Count == 0 ? "none" : string.Join(";", parentDescriptors.Take(4))),
                ("semantic_source_count", semanticSources.Count.ToString(CultureInfo.InvariantCulture)),
                ("semantic_source_sample", semanticSources.Count == 0 ? "none" : string.Join(";", semanticSources.Take(6))),
                ("placement_min_z", (zValues.Count == 0 ? 0.0 : zValues.Min()).ToString("F6", CultureInfo.InvariantCulture)),
                ("placement_max_z", (zValues.Count == 0 ? 0.0 : zValues.Max()).ToString("F6", CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// Carries measurement details from TryGetPanelMetrics to TracePanelMetrics; it plays no
        /// part in the plan.
        /// </summary>
        private sealed class PanelMetricDiagnostics
        {
            /// <summary>
            /// Shared default instance; TryGetPanelMetrics replaces it with a fresh object before
            /// setting any field, so Empty itself is never changed.
            /// </summary>
            public static PanelMetricDiagnostics Empty { get; } = new PanelMetricDiagnostics();

            public int BottomCandidateCount { get; set; }
            public int JoinedBottomCount { get; set; }
            public double BestBottomLength { get; set; }
            public double SpanX { get; set; }
            public double SpanY { get; set; }
            public double SpanZ { get; set; }
            public string WidthSource { get; set; } = "none";
        }

        /// <summary>
        /// Creates cells row by row, columns inside rows, so Cells is in row-major order, which
        /// ComputePlanHash and ClonePlan then follow. Each cell id is the first 20 hex digits of a
        /// SHA-256 over plan indices, cell position and span bounds at six decimals.
        /// </summary>
        private static void BuildCells(
            GlazingGridPlan plan,
            List<(double u0, double u1)> uSpans,
            List<(double v0, double v1)> vSpans)
        {
            // neighbor 关系在 planner 一次性建出来，随计划一起提供给后续阶段复用。
            var indexMap = new Dictionary<(int rowIndex, int colIndex), string>();
            for (int row = 0; row < vSpans.Count; row++)
            {
                for (int col = 0; col < uSpans.Count; col++)
                {
                    var u = uSpans[col];
                    var v = vSpans[row];
                    string cellId = ComputeHash(
                        FormattableString.Invariant(
                            $"{plan.SourceDefinitionIndex}|{plan.SourcePlacementIndex}|{row}|{col}|{u.u0:F6}|{u.u1:F6}|{v.v0:F6}|{v.v1:F6}"),
                        20);

                    plan.Cells.Add(new GlazingGridCell
                    {
                        CellId = cellId,
                        RowIndex = row,
                        ColumnIndex = col,
                        U0 = u.u0,
                        U1 = u.u1,
                        V0 = v.v0,
                        V1 = v.v1
                    });
                    // The map lets the neighbour pass find ids by (row, column) without searching
                    // the list.
                    indexMap[(row, col)] = cellId;
                }
            }

            // 简单的四邻域规则：
            // 每个 cell 最多拿到上下左右四个邻居，不存在的位置会被自动跳过，不会出现缺失引用。
            foreach (var cell in plan.Cells)
            {
                // Neighbours are always added in the order row-1, row+1, column-1, column+1; a
                // corner cell gets two and an interior cell four.
                var neighbors = new List<string>();
                var key = (cell.RowIndex, cell.ColumnIndex);

                AddNeighborIfExists(indexMap, neighbors, (key.RowIndex - 1, key.ColumnIndex));
                AddNeighborIfExists(indexMap, neighbors, (key.RowIndex + 1, key.ColumnIndex));
                AddNeighborIfExists(indexMap, neighbors, (key.RowIndex, key.ColumnIndex - 1));
                AddNeighborIfExists(indexMap, neighbors, (key.RowIndex, key.ColumnIndex + 1));

                cell.NeighborCellIds = neighbors;
            }
        }

        /// <summary>
        /// Overload that drops the diagnostics and uses the same measuring rules.
        /// </summary>
        private static bool TryGetPanelMetrics(Brep panel, double tolerance, out double panelWidth, out double panelHeight)
        {
            return TryGetPanelMetrics(panel, tolerance, out panelWidth, out panelHeight, out _);
        }

        /// <summary>
        /// Height is the larger of the bounding box's Y and Z extents. Width is the longest joined
        /// bottom edge, where a bottom edge is one whose midpoint lies within max(2·tolerance,
        /// 1e-6) of the box's minimum along the height axis (Z when the Z extent is larger,
        /// otherwise Y). If no usable bottom edge exists, width falls back to the
        /// larger of X and Z.
        /// </summary>
        private static bool TryGetPanelMetrics(Brep panel, double tolerance, out double panelWidth, out double panelHeight, out PanelMetricDiagnostics diagnostics)
        {
            panelWidth = 0.0;
            panelHeight = 0.0;
            diagnostics = PanelMetricDiagnostics.Empty;
            if (panel == null)
            {
                return false;
            }

            // Uses the accurate bounding box, so curved surfaces do not inflate the spans with
            // control-point extents.
            BoundingBox bb = panel.GetBoundingBox(true);
            double dy = Math.Abs(bb.Max.Y - bb.Min.Y);
            double dz = Math.Abs(bb.Max.Z - bb.Min.Z);
            double dx = Math.Abs(bb.Max.X - bb.Min.X);
            // X never counts as the height axis; height is whichever of Y or Z is larger.
            panelHeight = Math.Max(dy, dz);
            // When the Y and Z extents are equal, Y is taken as the height axis.
            bool heightAlongZ = dz > dy;
            double minY = heightAlongZ ? bb.Min.Z : bb.Min.Y;
            var bottomCandidates = new List<Curve>();
            for (int i = 0; i < panel.Edges.Count; i++)
            {
                Curve edgeCurve = panel.Edges[i]?.EdgeCurve;
                if (edgeCurve == null || !edgeCurve.IsValid)
                {
                    continue;
                }

                // The midpoint is taken by arc length, so an edge with uneven parameterisation is
                // still judged at its true middle.
                Point3d midPoint = edgeCurve.PointAtNormalizedLength(0.5);
                double midY = heightAlongZ ? midPoint.Z : midPoint.Y;
                // Keeps edges whose midpoint lies on the panel's lowest level; with tolerance 0.01
                // the band is 0.02, and a tiny tolerance is raised to the 1e-6 floor.
                if (Math.Abs(midY - minY) > Math.Max(tolerance * 2.0, 1e-6))
                {
                    continue;
                }

                if (edgeCurve.GetLength() <= tolerance)
                {
                    continue;
                }

                // Copies go into JoinCurves so the joined results do not share curve objects with
                // the panel's edges.
                Curve duplicated = edgeCurve.DuplicateCurve();
                if (duplicated == null || !duplicated.IsValid)
                {
                    continue;
                }

                bottomCandidates.Add(duplicated);
            }

            diagnostics = new PanelMetricDiagnostics
            {
                BottomCandidateCount = bottomCandidates.Count,
                SpanX = dx,
                SpanY = dy,
                SpanZ = dz
            };

            if (bottomCandidates.Count > 0)
            {
                double joinTol = Math.Max(2.0 * tolerance, 1e-6);
                // Joining lets a bottom edge split into pieces count as one length; two collinear
                // 600 edges meeting end to end join into one 1200 curve.
                Curve[] joined = Curve.JoinCurves(bottomCandidates, joinTol);
                // If joining gives nothing, the unjoined candidates are measured one by one
                // instead.
                Curve[] bottomCurves = (joined != null && joined.Length > 0)
                    ? joined
                    : bottomCandidates.ToArray();
                diagnostics.JoinedBottomCount = bottomCurves.Length;

                double bestLength = 0.0;
                for (int i = 0; i < bottomCurves.Length; i++)
                {
                    Curve curve = bottomCurves[i];
                    if (curve == null || !curve.IsValid)
                    {
                        continue;
                    }

                    double len = curve.GetLength();
                    if (len <= tolerance)
                    {
                        continue;
                    }
                    if (len > bestLength)
                    {
                        bestLength = len;
                    }
                }

                // The longest bottom curve becomes the width and the method succeeds at once,
                // without checking the height.
                if (bestLength > tolerance)
                {
                    panelWidth = bestLength;
                    diagnostics.BestBottomLength = bestLength;
                    diagnostics.WidthSource = "bottom";
                    return true;
                }
            }

            // 兜底策略：
            // 若底边无法稳定识别，则退化为包围盒 X/Z 方向中较大的尺寸。
            panelWidth = Math.Max(dx, dz);
            diagnostics.WidthSource = "bbox";
            return panelWidth > tolerance && panelHeight > tolerance;
        }

        /// <summary>
        /// Positions outside the grid have no key in the map and are skipped, so every neighbour id
        /// points to an existing cell.
        /// </summary>
        private static void AddNeighborIfExists(
            Dictionary<(int rowIndex, int colIndex), string> map,
            List<string> target,
            (int rowIndex, int colIndex) key)
        {
            if (map.TryGetValue(key, out string cellId))
            {
                target.Add(cellId);
            }
        }

        /// <summary>
        /// Hashes definition and placement indices, row and column counts, and every cell's
        /// position and bounds at six decimals in list order, keeping the first 24 hex digits. Cell
        /// ids, neighbours, semantic id, plane and source sizes are not part of it.
        /// </summary>
        private static string ComputePlanHash(GlazingGridPlan plan)
        {
            StringBuilder sb = new StringBuilder(512);
            sb.Append(plan.SourceDefinitionIndex).Append("|")
              .Append(plan.SourcePlacementIndex).Append("|")
              .Append(plan.Rows).Append("|")
              .Append(plan.Columns).Append("|");

            for (int i = 0; i < plan.Cells.Count; i++)
            {
                GlazingGridCell cell = plan.Cells[i];
                sb.Append(cell.RowIndex).Append(",")
                  .Append(cell.ColumnIndex).Append(",")
                  .Append(cell.U0.ToString("F6", CultureInfo.InvariantCulture)).Append(",")
                  .Append(cell.U1.ToString("F6", CultureInfo.InvariantCulture)).Append(",")
                  .Append(cell.V0.ToString("F6", CultureInfo.InvariantCulture)).Append(",")
                  .Append(cell.V1.ToString("F6", CultureInfo.InvariantCulture)).Append(";");
            }

            return ComputeHash(sb.ToString(), 24);
        }

        /// <summary>
        /// Returns uppercase hex of the SHA-256 digest, 64 characters long; a length of zero or
        /// less, or one of 64 or more, returns all of it, otherwise the first length characters. A
        /// null input is hashed as an empty string.
        /// </summary>
        private static string ComputeHash(string input, int length)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] bytes = Encoding.UTF8.GetBytes(input ?? string.Empty);
                byte[] hash = sha.ComputeHash(bytes);
                string full = BitConverter.ToString(hash).Replace("-", string.Empty);
                if (length <= 0 || length >= full.Length)
                {
                    return full;
                }

                return full.Substring(0, length);
            }
        }

        /// <summary>
        /// Deep copy: the plane is rebuilt, each cell is new, and each neighbour list is a new
        /// list, with a null list becoming an empty one, so changes to the copy never reach _plans.
        /// </summary>
        private static GlazingGridPlan ClonePlan(GlazingGridPlan source)
        {
            GlazingGridPlan clone = new GlazingGridPlan
            {
                SourceDefinitionIndex = source.SourceDefinitionIndex,
                SourcePlacementIndex = source.SourcePlacementIndex,
                SemanticSourceId = source.SemanticSourceId,
                SourcePlacementPlane = new Plane(source.SourcePlacementPlane),
                SourceWidth = source.SourceWidth,
                SourceHeight = source.SourceHeight,
                Rows = source.Rows,
                Columns = source.Columns,
                PlanHash = source.PlanHash
            };

            for (int i = 0; i < source.Cells.Count; i++)
            {
                GlazingGridCell cell = source.Cells[i];
                clone.Cells.Add(new GlazingGridCell
                {
                    CellId = cell.CellId,
                    RowIndex = cell.RowIndex,
                    ColumnIndex = cell.ColumnIndex,
                    U0 = cell.U0,
                    U1 = cell.U1,
                    V0 = cell.V0,
                    V1 = cell.V1,
                    NeighborCellIds = new List<string>(cell.NeighborCellIds ?? new List<string>())
                });
            }

            return clone;
        }

        /// <summary>
        /// Drops values at or under tolerance before picking a strategy, so [0, 1200] behaves like
        /// [1200]; an empty result means the length is too short or nothing is left in the pattern.
        /// </summary>
        private static List<(double v0, double v1)> BuildSpans(
            double totalLength,
            List<double> values,
            DynamicGridAnchorMode anchor,
            DynamicGridRepeatMode repeatMode,
            double tolerance)
        {
            // 维度计划分成两条线：
            // 1. center：按用户给的 pattern 和当前总长做居中解释，优先保证左右视觉对称
            // 2. start/end：直接按列表顺序从一端铺设，最后一段截断到剩余长度
            // 各模式最终都统一输出 tolerance-safe 的连续区间。
            List<(double u0, double u1)> spans = new List<(double, double)>();
            if (totalLength <= tolerance || values == null || values.Count == 0)
            {
                return spans;
            }

            List<double> normalized = values.Where(v => v > tolerance).ToList();
            if (normalized.Count == 0)
            {
                return spans;
            }

            // Each strategy ends in NormalizeSpanCoverage, so callers always get ordered,
            // back-to-back spans.
            if (anchor == DynamicGridAnchorMode.Center)
            {
                return BuildCenteredSpans(totalLength, normalized, repeatMode, tolerance);
            }

            if (anchor == DynamicGridAnchorMode.Start)
            {
                return BuildPatternSpansFromStart(totalLength, normalized, repeatMode, tolerance);
            }

            if (anchor == DynamicGridAnchorMode.End)
            {
                return BuildPatternSpansFromEnd(totalLength, normalized, repeatMode, tolerance);
            }

            // 未预期的枚举值也回退到 start，确保运行时总能给出稳定计划。
            return BuildPatternSpansFromStart(totalLength, normalized, repeatMode, tolerance);
        }

        /// <summary>
        /// pattern[0] is the centre span, and the remaining entries are placed outward in matching
        /// pairs on both sides. Example: length 6000 with [1200, 1500] gives centre 2400–3600, then
        /// 900–2400 and 3600–5100; the next pair of 1500 does not fit in the 1800 left, so the
        /// edges become 0–900 and 5100–6000.
        /// </summary>
        private static List<(double u0, double u1)> BuildCenteredSpans(
            double totalLength,
            List<double> pattern,
            DynamicGridRepeatMode repeatMode,
            double tolerance)
        {
            // center 模式让同一套规则从中线向两侧对称推进：
            // 1. 第一段围绕中线放置
            // 2. 后续段同时在左右两侧各生成一段
            // 3. 两端剩余部分作为边缘段补齐。
            var spans = new List<(double u0, double u1)>();
            if (totalLength <= tolerance || pattern == null || pattern.Count == 0)
            {
                return spans;
            }

            double firstWidth = pattern[0];
            // A centre span wider than the whole length gives one span covering everything.
            if (firstWidth <= tolerance || firstWidth > totalLength)
            {
                spans.Add((0.0, totalLength));
                return spans;
            }

            double centerStart = 0.5 * (totalLength - firstWidth);
            double centerEnd = centerStart + firstWidth;
            List<(double u0, double u1)> leftSpans = new List<(double, double)>();
            List<(double u0, double u1)> rightSpans = new List<(double, double)>();
            double currentLeft = centerStart;
            double currentRight = centerEnd;

            int iteration = 0;
            int repeatIndex = 0;
            // The outward cycle skips pattern[0], so [1200, 1500, 900] cycles over two entries; a
            // single-entry pattern reuses pattern[0] outward as well.
            int cyclePeriod = Math.Max(pattern.Count - 1, 1);
            // The 10000-pass cap bounds the loop even if spans stop making progress.
            while (iteration < 10000)
            {
                iteration++;
                // With [1200, 1500, 900], PatternRepeat places 1500, 900, 1500, … outward while
                // LastRepeat places 1500, 900, 900, ….
                int valueIndex = repeatMode == DynamicGridRepeatMode.LastRepeat
                    ? Math.Min(repeatIndex, cyclePeriod - 1)
                    : repeatIndex % cyclePeriod;
                double spanWidth = pattern.Count > 1
                    ? pattern[1 + valueIndex]
                    : pattern[0];
                if (spanWidth <= tolerance)
                {
                    break;
                }

                // The loop stops at the first pair that does not fit on both sides; whatever is
                // left over becomes the two edge spans below.
                double remainingBothSides = currentLeft + (totalLength - currentRight);
                if ((2.0 * spanWidth > remainingBothSides))
                {
                    break;
                }
                double leftStart = currentLeft - spanWidth;
                double rightEnd = currentRight + spanWidth;
                if (leftStart < 0.0 || rightEnd > totalLength)
                {
                    break;
                }

                if (currentLeft - leftStart > tolerance)
                {
                    leftSpans.Add((leftStart, currentLeft));
                }

                if (rightEnd - currentRight > tolerance)
                {
                    rightSpans.Add((currentRight, rightEnd));
                }

                currentLeft = leftStart;
                currentRight = rightEnd;
                repeatIndex++;
            }

            // A leftover at or under tolerance gets no edge span; NormalizeSpanCoverage then snaps
            // the nearest span's start to 0.
            if (currentLeft > tolerance)
            {
                spans.Add((0.0, currentLeft));
            }

            // Left spans were added moving outward, so u0 is falling; sorting puts them back in
            // ascending order ahead of the centre span.
            leftSpans.Sort((a, b) => a.u0.CompareTo(b.u0));
            spans.AddRange(leftSpans);

            spans.Add((centerStart, centerEnd));

            rightSpans.Sort((a, b) => a.u0.CompareTo(b.u0));
            spans.AddRange(rightSpans);

            if (totalLength - currentRight > tolerance)
            {
                spans.Add((currentRight, totalLength));
            }

            return NormalizeSpanCoverage(spans, totalLength, tolerance);
        }

        /// <summary>
        /// Lays pattern values from 0 and cuts the last one to fit. Example: length 4000 with
        /// [1200, 1500] and PatternRepeat gives 0–1200, 1200–2700, 2700–3900, and 1500 then exceeds
        /// the 100 left, so the last span is 3900–4000.
        /// </summary>
        private static List<(double u0, double u1)> BuildPatternSpansFromStart(
            double totalLength,
            List<double> pattern,
            DynamicGridRepeatMode repeatMode,
            double tolerance)
        {
            // start 模式从起点顺序铺下去，只会在终点产生一个剩余区段。
            // 最后一段宽度截断为剩余长度后即结束。
            var spans = new List<(double u0, double u1)>();
            if (totalLength <= tolerance || pattern == null || pattern.Count == 0)
            {
                return spans;
            }

            double cursor = 0.0;
            int patternIndex = 0;
            int iteration = 0;
            // Stops once the cursor is within tolerance of the end; that small gap is closed when
            // NormalizeSpanCoverage snaps the last end to totalLength.
            while (cursor + tolerance < totalLength && iteration < 10000)
            {
                iteration++;
            double next = GetPatternValue(pattern, patternIndex, repeatMode);
                if (next <= tolerance)
                {
                    break;
                }

                double remaining = totalLength - cursor;
                if (remaining <= tolerance)
                {
                    break;
                }

                double width = next;
                bool isTerminal = false;
                // A value longer than what is left is cut to the remainder and ends the loop, so
                // at most one short span appears, always at the end.
                if (next > remaining)
                {
                    width = remaining;
                    isTerminal = true;
                }

                if (width <= tolerance)
                {
                    break;
                }

                double segmentEnd = cursor + width;
                if (segmentEnd - cursor > tolerance)
                {
                    spans.Add((cursor, segmentEnd));
                }

                cursor = segmentEnd;
                if (isTerminal)
                {
                    break;
                }
                patternIndex++;
            }

            return NormalizeSpanCoverage(spans, totalLength, tolerance);
        }

        /// <summary>
        /// Mirror of the start strategy, working from totalLength downward. Example: length 4000
        /// with [1200, 1500] gives 2800–4000, 1300–2800, 100–1300 and a cut 0–100, so the short
        /// span sits at the start.
        /// </summary>
        private static List<(double u0, double u1)> BuildPatternSpansFromEnd(
            double totalLength,
            List<double> pattern,
            DynamicGridRepeatMode repeatMode,
            double tolerance)
        {
            // end 模式与 start 模式相反，只会在起点处产生一个剩余区段。
            // 生成方向改为从右往左推进。
            var spans = new List<(double u0, double u1)>();
            if (totalLength <= tolerance || pattern == null || pattern.Count == 0)
            {
                return spans;
            }

            double cursorEnd = totalLength;
            int iteration = 0;
            int patternIndex = 0;
            while (cursorEnd > tolerance && iteration < 10000)
            {
                iteration++;
                double next = GetPatternValue(pattern, patternIndex, repeatMode);
                if (next <= tolerance)
                {
                    break;
                }

                double remaining = cursorEnd;
                if (remaining <= tolerance)
                {
                    break;
                }

                double width = next;
                bool isTerminal = false;
                if (next > remaining)
                {
                    width = remaining;
                    isTerminal = true;
                }

                if (width <= tolerance)
                {
                    break;
                }

                double segmentStart = cursorEnd - width;
                if (cursorEnd - segmentStart > tolerance)
                {
                    spans.Add((segmentStart, cursorEnd));
                }

                cursorEnd = segmentStart;
                if (isTerminal)
                {
                    break;
                }

                patternIndex++;
            }

            // Spans were built from right to left, so they are sorted ascending before
            // normalising.
            spans.Sort((a, b) => a.u0.CompareTo(b.u0));
            return NormalizeSpanCoverage(spans, totalLength, tolerance);
        }

        /// <summary>
        /// PatternRepeat wraps by modulo and LastRepeat clamps to the last entry. With [1200,
        /// 1500], index 2 gives 1200 under PatternRepeat and 1500 under LastRepeat.
        /// </summary>
        private static double GetPatternValue(List<double> pattern, int index, DynamicGridRepeatMode repeatMode)
        {
            if (pattern == null || pattern.Count == 0)
            {
                return 0.0;
            }

            if (repeatMode == DynamicGridRepeatMode.LastRepeat)
            {
                int clamped = Math.Min(Math.Max(index, 0), pattern.Count - 1);
                return pattern[clamped];
            }

            return pattern[index % pattern.Count];
        }

        /// <summary>
        /// Drops spans at or under tolerance, sorts by start, snaps near-boundary ends to 0 and
        /// totalLength, joins each span to the one before it, clamps to [0, totalLength], and
        /// filters out spans at or under tolerance once more.
        /// </summary>
        private static List<(double u0, double u1)> NormalizeSpanCoverage(
            List<(double u0, double u1)> spans,
            double totalLength,
            double tolerance)
        {
            if (spans == null || spans.Count == 0)
            {
                return new List<(double, double)>();
            }

            List<(double u0, double u1)> sorted = spans
                .Where(s => (s.u1 - s.u0) > tolerance)
                .OrderBy(s => s.u0)
                .ToList();
            if (sorted.Count == 0)
            {
                return new List<(double, double)>();
            }

            // Only a start within tolerance of 0 is snapped; a larger gap at the start is kept.
            if (Math.Abs(sorted[0].u0) <= tolerance)
            {
                sorted[0] = (0.0, sorted[0].u1);
            }

            if (Math.Abs(totalLength - sorted[sorted.Count - 1].u1) <= tolerance)
            {
                sorted[sorted.Count - 1] = (sorted[sorted.Count - 1].u0, totalLength);
            }

            // 先把所有局部片段按首尾顺序硬接在一起，
            // 再统一吸收掉算法生成阶段仍残留的极小重叠/缝隙。
            for (int i = 1; i < sorted.Count; i++)
            {
                var prev = sorted[i - 1];
                var curr = sorted[i];
                // Each start is set to the previous end, so gaps and overlaps go away by moving
                // starts, which changes widths. Example: (0, 1200) then (1199.99, 2700) becomes
                // (1200, 2700).
                sorted[i] = (prev.u1, curr.u1);
            }

            for (int i = 0; i < sorted.Count; i++)
            {
                double u0 = Math.Max(0.0, sorted[i].u0);
                double u1 = Math.Min(totalLength, sorted[i].u1);
                sorted[i] = (u0, u1);
            }

            // Joining can shrink a span to nothing when it sat inside its neighbour, so spans at
            // or under tolerance are removed again.
            return sorted.Where(s => (s.u1 - s.u0) > tolerance).ToList();
        }

    }
}
