/*
 * Builds one solid for each selected cell of the glazing grid plans that the planner dependency
 * produces, and emits each solid as a block definition instance. ExecuteCore first caches each
 * source panel's bottom edge and curvature. It then groups plans into topologies keyed by row and
 * column counts and quantized edge sizes, and pushes those topologies to the cell selector so the
 * mask can be edited per topology. EmitPlans walks every plan cell, skips cells the mask excludes,
 * and builds a quantized signature key, a placement plane and a factory that traces the bottom
 * edge under the cell, extrudes it through the cell height, offsets it by the depth and recenters
 * it.
 */
using GarriZo.Core.Validation;
using GarriZo.Facade.Telemetry;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using RhinoMath = Rhino.RhinoMath;
using GarriZo.Facade.Operation_Interfaces;
using GarriZo.Parameter_Interfaces;
using Rhino;
using Rhino.Geometry;

namespace GarriZo.Facade.Operations
{
    /// <summary>
    /// Turns planned grid cells into solids, and also exposes its own cell mask to other consumers
    /// through IGridCellSelectionPatternProvider. Through the selector's reference key it can in
    /// turn mirror another provider's mask.
    /// </summary>
    public class GenerateSolidExtrusionFromGridPlanOperation : NonBaseOperation, IGridCellSelectionPatternProvider
    {
        /// <summary>
        /// Per-topology mask of selected cells. Its ReferenceSourceKey also names the provider
        /// whose pattern is mirrored and whose rebuilds this operation subscribes to. It stays null
        /// when the parameterless constructor is used.
        /// </summary>
        private GridTopologyCellSelectorParameter _cellSelector;
        /// <summary>
        /// Offset distance handed to the solid builder for every cell. ExecuteCore refuses to run
        /// when its value is zero or negative.
        /// </summary>
        private DoubleParameter _extrusionDepth;
        /// <summary>
        /// Provider that currently holds this operation's SetRebuild callback, kept so the callback
        /// can be detached when the reference key starts pointing elsewhere.
        /// </summary>
        private FacadeOperation _boundReferenceProvider;

        public override string Name => nameof(GenerateSolidExtrusionFromGridPlanOperation);

        public override string Description => "Generate solid extrusions from selected planned glazing grid cells.";

        /// <summary>
        /// Declares the planner as a prerequisite. ExecuteCore reads its PlanSet and
        /// SourcePanelOperation through GetDependency.
        /// </summary>
        public static Type[] RequiredDependencies()
        {
            return new[] { typeof(PlanDynamicGlazingGridOperation) };
        }

        /// <summary>
        /// Leaves the parameters and parent unset. GetSelectionPatternByTopology tolerates the
        /// resulting null selector by returning an empty map.
        /// </summary>
        public GenerateSolidExtrusionFromGridPlanOperation()
        {
        }

        public GenerateSolidExtrusionFromGridPlanOperation(
            FacadeCompositeOperation parentOperation,
            LayerUtils layerUtils)
        {
            ParentOperation = parentOperation;
            LayerUtils = layerUtils;

            // The selector's topologies are not supplied here; ExecuteCore provides them later
            // through SetTopologies on each run.
            _cellSelector = new GridTopologyCellSelectorParameter(
                "CellSelector",
                "Cell Selector",
                "Per-topology cell mask. Toggle grid cells to choose which planned cells this consumer should process.",
                this);
            _extrusionDepth = new DoubleParameter(
                "Extrusion Depth",
                "Extrusion Depth",
                "Extrusion depth along local +Z for each selected cell.",
                this,
                120,
                0.1,
                5000);
        }

        public override List<IUIParameter> GetParameters()
        {
            return new List<IUIParameter>
            {
                _cellSelector,
                _extrusionDepth
            };
        }

        /// <summary>
        /// Clears _blockNames before a rebuild. Every other cache used by this operation is rebuilt
        /// as a local on each run, so nothing else needs resetting here.
        /// </summary>
        protected override void ResetData()
        {
            _blockNames.Clear();
        }

        protected override void Execute(FacadeZone context)
        {
            ExecuteCore(context);
        }

        /// <summary>
        /// Serves this operation's mask to consumers that reference it, as sets of strings keyed by
        /// topology key. An empty ordinal map stands in when no selector exists.
        /// </summary>
        public Dictionary<string, HashSet<string>> GetSelectionPatternByTopology()
        {
            return _cellSelector?.GetSelectedCellsByTopologyCopy()
                   ?? new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        }

        /// <summary>
        /// Produces the world plane at which a cell's definition is inserted. It must land on the
        /// same point and X direction that CenterLocalGeometryForCell moved to the origin, so the
        /// shared local solid comes back exactly where the cell lies on the panel. Panel-local
        /// coordinates are mapped to world by treating them as coordinates along the source plane's
        /// X, Y and Z axes.
        /// </summary>
        private static Plane BuildCellPlacementPlane(
            Dictionary<int, BottomEdgeDescriptor> bottomEdgeByDef,
            GlazingGridPlan plan,
            GlazingGridCell cell,
            double tolerance)
        {
            // Null inputs fall back to world XY, so a bad cell is still placed somewhere instead
            // of throwing.
            if (plan == null || cell == null)
                return Plane.WorldXY;

            var sourcePlane = plan.SourcePlacementPlane;
            if (!sourcePlane.IsValid)
                return Plane.WorldXY;

            // Clamps the U bounds into [0, panelWidth]; panelWidth is floored at tolerance so a
            // zero-width plan does not collapse the range. Example: width 1200 with U0 -5 and U1
            // 1300 gives u0 0 and u1 1200.
            var panelWidth = Math.Max(plan.SourceWidth, tolerance);
            var u0 = Math.Max(0.0, Math.Min(panelWidth, cell.U0));
            var u1 = Math.Max(0.0, Math.Min(panelWidth, cell.U1));
            // V is measured from the panel's base height, so vMid is the cell's mid height above
            // the bottom edge.
            var vMid = 0.5 * (cell.V0 + cell.V1);
            // Without a bottom edge or a midpoint parameter, the cell is placed on the flat source
            // plane at (uMid, vMid) with the source axes. This matches the plain translation that
            // CenterLocalGeometryForCell applies in the same case.
            if (!TryGetCellMidpointFrame(bottomEdgeByDef, plan, cell, tolerance, out var bottomEdge, out var tangent, out var tm))
            {
                var uMid = 0.5 * (u0 + u1);
                var point = sourcePlane.Origin + sourcePlane.XAxis * uMid + sourcePlane.YAxis * vMid;
                var fallback = new Plane(point, sourcePlane.XAxis, sourcePlane.YAxis);
                return fallback.IsValid ? fallback : sourcePlane;
            }

            if (!bottomEdgeByDef.TryGetValue(plan.SourceDefinitionIndex, out var edgeDescriptor) || edgeDescriptor == null)
                return sourcePlane;

            // The local origin is the bottom-edge point at the cell's mid-U, keeping the X and Z
            // that follow the curve, lifted to BaseY + vMid. Example: edge point (300, 0, 40),
            // BaseY 0 and V 0..2000 give (300, 1000, 40).
            var basePoint = bottomEdge.PointAt(tm);
            var localOrigin = new Point3d(basePoint.X, edgeDescriptor.BaseY + vMid, basePoint.Z);
            var worldOrigin = sourcePlane.Origin
                              + sourcePlane.XAxis * localOrigin.X
                              + sourcePlane.YAxis * localOrigin.Y
                              + sourcePlane.ZAxis * localOrigin.Z;
            // The tangent is in panel-local terms, so it is re-expressed in world through the
            // source axes. A degenerate tangent falls back to the source X axis.
            var worldX = sourcePlane.XAxis * tangent.X + sourcePlane.YAxis * tangent.Y + sourcePlane.ZAxis * tangent.Z;
            if (!worldX.IsValid || worldX.IsTiny(tolerance))
                worldX = sourcePlane.XAxis;
            worldX.Unitize();
            // Flips the plane's X to agree with the source X. CenterLocalGeometryForCell flips the
            // local tangent against local +X, and for an orthonormal source plane both tests
            // reduce to the sign of tangent.X, so both sides choose the same direction.
            if (Vector3d.Multiply(worldX, sourcePlane.XAxis) < 0.0)
                worldX *= -1;

            // Y stays the source Y, or world Z when the source Y is unusable. When Y lies within
            // about 8 degrees of X (|cos| > 0.99), the source Z axis replaces it so the plane
            // stays well defined.
            var worldY = sourcePlane.YAxis;
            if (!worldY.IsValid || worldY.IsTiny(tolerance))
                worldY = Vector3d.ZAxis;
            worldY.Unitize();
            if (Math.Abs(Vector3d.Multiply(worldX, worldY)) > 0.99)
                worldY = sourcePlane.ZAxis;

            // The plane constructor makes Y orthogonal to X. An invalid result falls back to the
            // source plane.
            var placed = new Plane(worldOrigin, worldX, worldY);
            return placed.IsValid ? placed : sourcePlane;
        }

        /// <summary>
        /// Moves a freshly built local solid so the cell's reference point sits at the origin, with
        /// its X along the bottom-edge tangent. This is the inverse of the frame that
        /// BuildCellPlacementPlane later inserts it with, so cells with equal signatures at
        /// different spots on a curved panel can share one definition's geometry.
        /// </summary>
        private static void CenterLocalGeometryForCell(
            Brep localSolid,
            Dictionary<int, BottomEdgeDescriptor> bottomEdgeByDef,
            GlazingGridPlan plan,
            GlazingGridCell cell,
            double tolerance)
        {
            if (localSolid == null || plan == null || cell == null)
                return;

            var panelWidth = Math.Max(plan.SourceWidth, tolerance);
            var u0 = Math.Max(0.0, Math.Min(panelWidth, cell.U0));
            var u1 = Math.Max(0.0, Math.Min(panelWidth, cell.U1));
            var vMid = 0.5 * (cell.V0 + cell.V1);
            // Default reference point when no edge frame exists: the middle of the cell's U and V
            // span on a flat panel.
            var center = new Point3d(0.5 * (u0 + u1), vMid, 0.0);
            var xAxis = Vector3d.XAxis;
            var fromGlobal = false;
            if (TryGetCellMidpointFrame(bottomEdgeByDef, plan, cell, tolerance, out var bottomEdge, out var tangent, out var tm))
            {
                // With an edge frame the reference point follows the curve: the edge point at
                // mid-U, raised to BaseY + vMid. This matches the origin that
                // BuildCellPlacementPlane computes.
                if (bottomEdgeByDef.TryGetValue(plan.SourceDefinitionIndex, out var edgeDescriptor) && edgeDescriptor != null)
                {
                    var basePoint = bottomEdge.PointAt(tm);
                    center = new Point3d(basePoint.X, edgeDescriptor.BaseY + vMid, basePoint.Z);
                }
                // The tangent is flipped toward local +X before use. If it cannot be unitized, the
                // frame keeps world X and fromGlobal stays false.
                if (tangent.IsValid && tangent.Unitize())
                {
                    if (Vector3d.Multiply(tangent, Vector3d.XAxis) < 0.0)
                        tangent *= -1;
                    xAxis = tangent;
                    fromGlobal = true;
                }
            }
            // The plane constructor orthogonalizes Y against the tangent. PlaneToPlane then maps
            // this frame onto world XY, and a translation by -center is the fallback when the
            // frame is invalid.
            var sourcePlane = fromGlobal
                ? new Plane(center, xAxis, Vector3d.YAxis)
                : new Plane(center, Vector3d.XAxis, Vector3d.YAxis);
            var toLocalPlane = sourcePlane.IsValid
                ? Transform.PlaneToPlane(sourcePlane, Plane.WorldXY)
                : Transform.Translation(-center.X, -center.Y, -center.Z);
            localSolid.Transform(toLocalPlane);
        }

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
            {
                return "na";
            }

            if (!tangent.IsValid || tangent.Length <= 1e-9)
                return "na";
            tangent.Unitize();
            if (tangent.X < 0.0 || (Math.Abs(tangent.X) <= 1e-9 && tangent.Z < 0.0))
                tangent *= -1;
            return string.Format(CultureInfo.InvariantCulture, "{0:F4},{1:F4},{2:F4}", tangent.X, tangent.Y, tangent.Z);
        }

        /// <summary>
        /// Measures how much the bottom edge turns across a cell: the angle from the tangent at U0
        /// to the tangent at U1, taken in a plane whose X is the U0 tangent and whose Y is world Y
        /// crossed with it. For a tangent along +X that plane spans X and -Z, so the angle is
        /// measured around +Y. Only angle feeds the signature; midAngle, the unsigned turn to the
        /// mid tangent, is just an output.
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
            // The zero defaults stay in place on every false return, which EmitPlans relies on
            // when it ignores the result.
            if (plan == null || cell == null)
                return false;
            if (!bottomEdgeByDef.TryGetValue(plan.SourceDefinitionIndex, out var edgeDescriptor) || edgeDescriptor?.Edge == null)
                return false;

            var bottomEdge = edgeDescriptor.Edge;
            var panelWidth = Math.Max(plan.SourceWidth, tolerance);
            var u0 = Math.Max(0.0, Math.Min(panelWidth, cell.U0));
            var u1 = Math.Max(0.0, Math.Min(panelWidth, cell.U1));
            // A cell whose clamped U span is at most tolerance has no measurable turn.
            if ((u1 - u0) <= tolerance)
                return false;

            if (!TryMapPanelUToEdgeParameter(bottomEdge, panelWidth, u0, tolerance, out var t0))
                return false;
            if (!TryMapPanelUToEdgeParameter(bottomEdge, panelWidth, u1, tolerance, out var t1))
                return false;

            var t0Tangent = bottomEdge.TangentAt(t0);
            var t1Tangent = bottomEdge.TangentAt(t1);
            // The middle is taken in curve parameter, not arc length, so on a non-uniformly
            // parameterized edge it need not be the cell's geometric middle.
            var tmid = 0.5 * (t0 + t1);
            var tmidTangent = bottomEdge.TangentAt(tmid);
            if (!t0Tangent.IsValid || !t1Tangent.IsValid || !tmidTangent.IsValid)
                return false;

            var point = bottomEdge.PointAt(t0);
            var plane = new Plane(point, t0Tangent, Vector3d.CrossProduct(Vector3d.YAxis, t0Tangent));
            angle = Vector3d.VectorAngle(t0Tangent, t1Tangent, plane);
            midAngle = Vector3d.VectorAngle(t0Tangent, tmidTangent);
            return true;
        }

        private static double ResolveCellMidCurvatureRadius(
            Dictionary<int, BottomEdgeDescriptor> bottomEdgeByDef,
            GlazingGridPlan plan,
            GlazingGridCell cell,
            double tolerance)
        {
            if (!TryGetCellMidpointFrame(bottomEdgeByDef, plan, cell, tolerance, out var bottomEdge, out _, out var tm))
                return 0.0;
            var curv = bottomEdge.CurvatureAt(tm);
            if (!curv.IsValid || curv.Length <= 1e-9)
                return 0.0;
            return 1.0 / curv.Length;
        }

        /// <summary>
        /// Shared lookup for the placement and centering steps. It finds the cached bottom edge of
        /// the plan's source definition and the curve parameter at the cell's mid-U, and returns
        /// the tangent there. It fails on null inputs, a missing edge, or a clamped U span at most
        /// tolerance, leaving the outputs null, Unset and 0.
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
            if (!bottomEdgeByDef.TryGetValue(plan.SourceDefinitionIndex, out var edgeDescriptor) || edgeDescriptor?.Edge == null)
                return false;

            edge = edgeDescriptor.Edge;
            var panelWidth = Math.Max(plan.SourceWidth, tolerance);
            var u0 = Math.Max(0.0, Math.Min(panelWidth, cell.U0));
            var u1 = Math.Max(0.0, Math.Min(panelWidth, cell.U1));
            if ((u1 - u0) <= tolerance)
                return false;

            // Example: U 200..800 on a 1200-wide panel gives uMid 500 and ratio 0.4167, so tm sits
            // at 41.67% of the edge length.
            var uMid = u0 + 0.5 * (u1 - u0);
            if (!TryMapPanelUToEdgeParameter(edge, panelWidth, uMid, tolerance, out tm))
                return false;
            // TangentAt gives a unit tangent in panel-local coordinates. It is not oriented here;
            // callers flip it as needed.
            tangent = edge.TangentAt(tm);
            return true;
        }

        /// <summary>
        /// Classifies each source definition's first local brep once per run, keyed by
        /// DefinitionIndex. Definitions with negative indices are left out, and a definition with
        /// no brep still gets an 'unknown' entry.
        /// </summary>
        private static Dictionary<int, PanelGeometryDescriptor> BuildPanelGeometryDescriptorByDefinition(
            PanelDivisionBaseOperation sourcePanels,
            double tolerance)
        {
            var result = new Dictionary<int, PanelGeometryDescriptor>();
            if (sourcePanels?.FacadeBlockDefinitions == null)
                return result;

            for (var i = 0; i < sourcePanels.FacadeBlockDefinitions.Count; i++)
            {
                var definition = sourcePanels.FacadeBlockDefinitions[i];
                if (definition == null || definition.DefinitionIndex < 0)
                    continue;
                var panel = definition.LocalCanonicalBreps?.FirstOrDefault();
                result[definition.DefinitionIndex] = BuildPanelGeometryDescriptor(panel, tolerance);
            }

            return result;
        }

        private static string ResolvePanelGeomClass(
            Dictionary<int, PanelGeometryDescriptor> map,
            int definitionIndex)
        {
            return map != null
                   && map.TryGetValue(definitionIndex, out var descriptor)
                   && descriptor != null
                   && !string.IsNullOrWhiteSpace(descriptor.GeometryClass)
                ? descriptor.GeometryClass
                : "unknown";
        }

        /// <summary>
        /// Returns the curvature radius for a definition, or 0 for planar, unknown or missing
        /// entries. EmitPlans quantizes it into the 'rad' token, so every cell of one panel carries
        /// the same value.
        /// </summary>
        private static double ResolvePanelCurvatureRadius(
            Dictionary<int, PanelGeometryDescriptor> map,
            int definitionIndex)
        {
            return map != null
                   && map.TryGetValue(definitionIndex, out var descriptor)
                   && descriptor != null
                   && descriptor.CurvatureRadius > 0.0
                ? descriptor.CurvatureRadius
                : 0.0;
        }

        /// <summary>
        /// Planar faces get radius 0. For curved faces the radius comes from the larger absolute
        /// principal curvature at the face point nearest the panel's bounding-box centre. Example:
        /// kappas 0.002 and 0.0005 give radius 1 / 0.002 = 500.
        /// </summary>
        private static PanelGeometryDescriptor BuildPanelGeometryDescriptor(Brep panel, double tolerance)
        {
            var primaryFace = GetPrimaryFace(panel);
            if (primaryFace == null)
                return new PanelGeometryDescriptor { GeometryClass = "unknown", CurvatureRadius = 0.0 };
            if (primaryFace.IsPlanar(tolerance))
                return new PanelGeometryDescriptor { GeometryClass = "planar", CurvatureRadius = 0.0 };

            // The probe is the whole panel's box centre, so on a strongly curved face the closest
            // point may differ from the face's own middle.
            var center = panel.GetBoundingBox(true).Center;
            if (!primaryFace.ClosestPoint(center, out var u, out var v))
                return new PanelGeometryDescriptor { GeometryClass = "curved", CurvatureRadius = 0.0 };

            var curvature = primaryFace.CurvatureAt(u, v);
            if (curvature == null)
                return new PanelGeometryDescriptor { GeometryClass = "curved", CurvatureRadius = 0.0 };

            var k0 = Math.Abs(curvature.Kappa(0));
            var k1 = Math.Abs(curvature.Kappa(1));
            var maxKappa = Math.Max(k0, k1);
            if (maxKappa <= 1e-9)
                return new PanelGeometryDescriptor { GeometryClass = "curved", CurvatureRadius = 0.0 };

            return new PanelGeometryDescriptor
            {
                GeometryClass = "curved",
                CurvatureRadius = 1.0 / maxKappa
            };
        }

        /// <summary>
        /// Builds the cell solid in the source panel's local coordinates. The bottom edge between
        /// the cell's U bounds becomes a profile, which is raised to the cell's lower V and
        /// extruded up by the cell height into a ribbon. The ribbon is offset by depth to both
        /// sides and one side is kept. Any failure, including an exception, returns false with a
        /// null solid, and EmitPlans then falls back to a plain box.
        /// </summary>
        private static bool TryBuildCellSolidFromSourcePanel(
            PanelDivisionBaseOperation sourcePanels,
            Dictionary<int, BottomEdgeDescriptor> bottomEdgeByDef,
            GlazingGridPlan plan,
            GlazingGridCell cell,
            double depth,
            double tolerance,
            out Brep solid,
            out CellSolidBuildProfile buildProfile)
        {
            solid = null;
            // Timing ticks accumulate per stage from Stopwatch timestamps. They are reset together
            // with the solid if anything throws.
            buildProfile = default(CellSolidBuildProfile);
            try
            {
                var t0 = Stopwatch.GetTimestamp();
                // A depth at or below tolerance cannot be offset, so it is rejected before any
                // geometry work.
                if (sourcePanels == null || plan == null || cell == null || depth <= tolerance)
                    return false;
                if (plan.SourceDefinitionIndex < 0
                    || plan.SourceDefinitionIndex >= sourcePanels.FacadeBlockDefinitions.Count)
                {
                    return false;
                }

                var definition = sourcePanels.FacadeBlockDefinitions[plan.SourceDefinitionIndex];
                var panel = definition?.LocalCanonicalBreps?.FirstOrDefault();
                buildProfile.TicksGetPanel += Stopwatch.GetTimestamp() - t0;
                if (panel == null)
                    return false;

                t0 = Stopwatch.GetTimestamp();
                var face = GetPrimaryFace(panel);
                buildProfile.TicksFaceNormal += Stopwatch.GetTimestamp() - t0;
                if (face == null)
                    return false;

                t0 = Stopwatch.GetTimestamp();
                // Prefers the cached, direction-normalized edge for this definition and only
                // extracts one from the panel when the cache has none.
                if (!TryGetBottomEdge(
                        bottomEdgeByDef,
                        plan.SourceDefinitionIndex,
                        panel,
                        tolerance,
                        out var bottomEdge,
                        out var panelBaseY))
                {
                    buildProfile.TicksGetBottomEdge += Stopwatch.GetTimestamp() - t0;
                    return false;
                }
                buildProfile.TicksGetBottomEdge += Stopwatch.GetTimestamp() - t0;

                var panelWidth = Math.Max(plan.SourceWidth, tolerance);
                var u0 = Math.Max(0.0, Math.Min(panelWidth, cell.U0));
                var u1 = Math.Max(0.0, Math.Min(panelWidth, cell.U1));
                if ((u1 - u0) <= tolerance)
                    return false;

                t0 = Stopwatch.GetTimestamp();
                // U is mapped to the edge by proportional arc length. A cell spanning U 0..600 on
                // a 1200-wide panel therefore takes the first half of the edge, whatever the
                // edge's actual length.
                var profile = BuildProfileSegmentFromPanelU(bottomEdge, panelWidth, u0, u1, tolerance);
                buildProfile.TicksBuildProfile += Stopwatch.GetTimestamp() - t0;
                if (profile == null || !profile.IsValid || profile.GetLength() <= tolerance)
                    return false;

                // v0 and v1 are absolute Y values in panel space; for example, BaseY 50 with V
                // 0..2000 gives 50..2050.
                var v0 = panelBaseY + cell.V0;
                var v1 = panelBaseY + cell.V1;
                if ((v1 - v0) <= tolerance)
                    return false;

                t0 = Stopwatch.GetTimestamp();
                var localProfile = profile.DuplicateCurve();
                if (localProfile == null || !localProfile.IsValid)
                    return false;
                // The profile lies at BaseY, so shifting it by v0 - BaseY, which equals cell.V0,
                // puts it at the cell's lower edge.
                localProfile.Translate(0.0, v0 - panelBaseY, 0.0);
                buildProfile.TicksDupTranslate += Stopwatch.GetTimestamp() - t0;

                t0 = Stopwatch.GetTimestamp();
                // Extruding along local +Y by the cell height gives a surface that follows the
                // bottom edge's curve and runs straight along Y.
                var surface = Surface.CreateExtrusion(localProfile, Vector3d.YAxis * (v1 - v0));
                buildProfile.TicksCreateSurface += Stopwatch.GetTimestamp() - t0;
                if (surface == null || !surface.IsValid)
                    return false;

                t0 = Stopwatch.GetTimestamp();
                var extrusion = surface.ToBrep();
                buildProfile.TicksToBrep += Stopwatch.GetTimestamp() - t0;
                if (extrusion == null || !extrusion.IsValid)
                    return false;

                t0 = Stopwatch.GetTimestamp();
                // The normal of the panel's largest face, taken near the panel's box centre,
                // decides which offset side is kept.
                var preferredNormal = TryGetFaceNormal(face, panel.GetBoundingBox(true).Center);
                buildProfile.TicksFaceNormal += Stopwatch.GetTimestamp() - t0;
                t0 = Stopwatch.GetTimestamp();
                // Both offset directions are attempted and either may come back null.
                // ChoosePreferredOffset keeps whichever one exists or, when both do, picks between
                // them.
                var neg = FacadeGeometryContract.TryCreateOffsetBrepFirst(extrusion, -depth, true, true, tolerance);
                buildProfile.TicksOffsetNeg += Stopwatch.GetTimestamp() - t0;
                t0 = Stopwatch.GetTimestamp();
                var pos = FacadeGeometryContract.TryCreateOffsetBrepFirst(extrusion, depth, true, true, tolerance);
                buildProfile.TicksOffsetPos += Stopwatch.GetTimestamp() - t0;
                t0 = Stopwatch.GetTimestamp();
                solid = ChoosePreferredOffset(extrusion, neg, pos, preferredNormal);
                buildProfile.TicksChooseOffset += Stopwatch.GetTimestamp() - t0;
                return solid != null && solid.IsValid;
            }
            catch
            {
                solid = null;
                buildProfile = default(CellSolidBuildProfile);
                return false;
            }
        }

        /// <summary>
        /// Fallback solid: an axis-aligned box over the cell's raw U and V bounds and 0..depth in
        /// Z, with no panel curvature. Returns null when depth, width or height is at most
        /// tolerance.
        /// </summary>
        private static Brep BuildLocalCellSolid(GlazingGridCell cell, double depth, double tolerance)
        {
            if (cell == null || depth <= tolerance || cell.Width <= tolerance || cell.Height <= tolerance)
                return null;
            var box = new Box(
                Plane.WorldXY,
                new Interval(cell.U0, cell.U1),
                new Interval(cell.V0, cell.V1),
                new Interval(0.0, depth));
            return box.IsValid ? box.ToBrep() : null;
        }

        /// <summary>
        /// Cuts out the part of the bottom edge that lies under a cell. The U values are sorted,
        /// clamped to the panel width and mapped to edge parameters by arc-length fraction. An open
        /// edge is trimmed directly. A closed edge goes through TrimEdgeSegmentByExpectedLength,
        /// because two parameters on a closed curve bound more than one arc.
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
            var width = Math.Max(panelWidth, tolerance);
            var clampedU0 = Math.Max(0.0, Math.Min(width, Math.Min(u0, u1)));
            var clampedU1 = Math.Max(0.0, Math.Min(width, Math.Max(u0, u1)));
            var expectedLength = clampedU1 - clampedU0;
            // expectedLength is in panel-U units and is used only to pick among the arcs of a
            // closed edge.
            if (expectedLength <= tolerance)
                return null;

            if (!edge.IsClosed)
            {
                if (!TryMapPanelUToEdgeParameter(edge, width, clampedU0, tolerance, out var tA)
                    || !TryMapPanelUToEdgeParameter(edge, width, clampedU1, tolerance, out var tB))
                {
                    return null;
                }
                var tMin = Math.Min(tA, tB);
                var tMax = Math.Max(tA, tB);
                // A parameter gap of 1e-12 or less counts as empty and returns null rather than
                // trimming a degenerate interval.
                if ((tMax - tMin) <= 1e-12)
                    return null;
                return edge.Trim(new Interval(tMin, tMax));
            }

            if (!TryMapPanelUToEdgeParameter(edge, width, clampedU0, tolerance, out var t0))
                return null;
            if (!TryMapPanelUToEdgeParameter(edge, width, clampedU1, tolerance, out var t1))
                return null;
            return TrimEdgeSegmentByExpectedLength(edge, t0, t1, expectedLength, tolerance);
        }

        /// <summary>
        /// For a closed edge, splits at both parameters and returns the piece whose length is
        /// closest to the cell's U span, ignoring pieces no longer than tolerance. Example: pieces
        /// of 400 and 2800 with an expected span of 450 keep the 400 piece. If no piece qualifies,
        /// it trims between the sorted parameters.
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
                var minT = Math.Min(t0, t1);
                var maxT = Math.Max(t0, t1);
                if (Math.Abs(maxT - minT) <= 1e-12)
                    return null;
                return edge.Trim(new Interval(minT, maxT));
            }

            var split = edge.Split(new[] { t0, t1 });
            if (split != null && split.Length > 0)
            {
                Curve best = null;
                var bestLengthError = double.MaxValue;
                for (var i = 0; i < split.Length; i++)
                {
                    var candidate = split[i];
                    if (candidate == null || !candidate.IsValid)
                        continue;
                    var candidateLength = candidate.GetLength();
                    if (candidateLength <= tolerance)
                        continue;
                    var error = Math.Abs(candidateLength - expectedLength);
                    if (error < bestLengthError)
                    {
                        bestLengthError = error;
                        best = candidate;
                    }
                }

                if (best != null)
                    return best;
            }

            var min = Math.Min(t0, t1);
            var max = Math.Max(t0, t1);
            if (Math.Abs(max - min) <= 1e-12)
                return null;
            return edge.Trim(new Interval(min, max));
        }

        /// <summary>
        /// Caches the bottom edge and its base height for every source definition with a
        /// non-negative index, so all cells reuse one direction-normalized edge instead of
        /// re-extracting it. Definitions whose panel yields no bottom edge are left out, and later
        /// lookups treat them as missing.
        /// </summary>
        private static Dictionary<int, BottomEdgeDescriptor> BuildBottomEdgeByDefinition(
            PanelDivisionBaseOperation sourcePanels,
            double tolerance)
        {
            var result = new Dictionary<int, BottomEdgeDescriptor>();
            if (sourcePanels?.FacadeBlockDefinitions == null)
                return result;

            for (var i = 0; i < sourcePanels.FacadeBlockDefinitions.Count; i++)
            {
                var definition = sourcePanels.FacadeBlockDefinitions[i];
                if (definition == null || definition.DefinitionIndex < 0)
                    continue;

                var panel = definition.LocalCanonicalBreps?.FirstOrDefault();
                if (!TryGetBottomEdge(panel, tolerance, out var edge, out var baseY))
                    continue;

                result[definition.DefinitionIndex] = new BottomEdgeDescriptor
                {
                    Edge = edge,
                    BaseY = baseY
                };
            }

            return result;
        }

        /// <summary>
        /// Cache-first overload: returns the cached edge when it exists and is valid, otherwise
        /// extracts it from the panel.
        /// </summary>
        private static bool TryGetBottomEdge(
            Dictionary<int, BottomEdgeDescriptor> bottomEdgeByDef,
            int definitionIndex,
            Brep panel,
            double tolerance,
            out Curve bottomEdge,
            out double baseY)
        {
            if (bottomEdgeByDef != null
                && bottomEdgeByDef.TryGetValue(definitionIndex, out var descriptor)
                && descriptor?.Edge != null
                && descriptor.Edge.IsValid)
            {
                bottomEdge = descriptor.Edge;
                baseY = descriptor.BaseY;
                return true;
            }

            return TryGetBottomEdge(panel, tolerance, out bottomEdge, out baseY);
        }

        /// <summary>
        /// Finds the panel's bottom edge in local coordinates. It keeps every edge whose midpoint
        /// lies within yTolerance of the bounding box's lowest Y, joins them, and takes the longest
        /// joined curve; baseY is that curve's mid-length Y. Example: tolerance 0.5 gives
        /// yTolerance 1, so an edge whose midpoint is 0.8 above the minimum still counts.
        /// </summary>
        private static bool TryGetBottomEdge(Brep panel, double tolerance, out Curve bottomEdge, out double baseY)
        {
            bottomEdge = null;
            baseY = 0.0;
            if (panel == null)
                return false;

            var bounds = panel.GetBoundingBox(true);
            var minY = bounds.Min.Y;
            var yTolerance = Math.Max(2.0 * tolerance, 1e-6);
            var curves = new List<Curve>();
            for (var i = 0; i < panel.Edges.Count; i++)
            {
                var edge = panel.Edges[i]?.EdgeCurve;
                if (edge == null || !edge.IsValid)
                    continue;
                // Testing the midpoint rather than the ends keeps out side edges, which reach the
                // minimum Y only at one end.
                var middle = edge.PointAtNormalizedLength(0.5);
                if (Math.Abs(middle.Y - minY) > yTolerance || edge.GetLength() <= tolerance)
                    continue;
                var dup = edge.DuplicateCurve();
                if (dup == null || !dup.IsValid)
                    continue;
                curves.Add(dup);
            }

            if (curves.Count == 0)
                return false;

            // If joining fails or returns nothing, the unjoined pieces serve as candidates
            // instead.
            var joined = Curve.JoinCurves(curves, Math.Max(2.0 * tolerance, 1e-6));
            var candidates = joined != null && joined.Length > 0 ? joined : curves.ToArray();
            var longest = 0.0;
            for (var i = 0; i < candidates.Length; i++)
            {
                var c = candidates[i];
                if (c == null || !c.IsValid)
                    continue;
                var len = c.GetLength();
                // Only a strictly longer curve replaces the current one, so among equal lengths
                // the first candidate is kept. Each winner is duplicated, so the later in-place
                // reversal leaves the candidate arrays untouched.
                if (len <= tolerance || len <= longest)
                    continue;
                longest = len;
                bottomEdge = c.DuplicateCurve();
            }

            if (bottomEdge == null || !bottomEdge.IsValid || longest <= tolerance)
                return false;

            NormalizeBottomEdgeDirection(bottomEdge, tolerance);
            var mid = bottomEdge.PointAtNormalizedLength(0.5);
            baseY = mid.Y;
            return true;
        }

        /// <summary>
        /// Order matters here. The reference provider is rebound first, then topologies are
        /// computed and pushed to the selector before any cell is checked against the mask, and
        /// only then are plans emitted. Each early exit reports an issue and emits nothing.
        /// </summary>
        private void ExecuteCore(FacadeZone context)
        {
            // Rebinds the rebuild callback before the reference selection is read, so a change in
            // the newly referenced provider triggers a rebuild of this operation.
            SyncReferenceProviderDependency();
            var planDependency = GetDependency<PlanDynamicGlazingGridOperation>();
            var planSet = planDependency?.PlanSet;
            var sourcePanels = planDependency?.SourcePanelOperation;
            if (planSet == null || planSet.Plans == null || planSet.Plans.Count == 0)
            {
                ReportIssue(
                    RebuildErrorCode.OperationFailed,
                    "Generate solid extrusions: planner dependency returned no plans.");
                return;
            }

            if (sourcePanels == null)
            {
                ReportIssue(
                    RebuildErrorCode.OperationFailed,
                    "Generate solid extrusions: unable to resolve source panel dependency.");
                return;
            }

            if (_extrusionDepth == null || _extrusionDepth.Value <= 0.0)
            {
                ReportIssue(
                    RebuildErrorCode.InvalidInput,
                    "Generate solid extrusions: extrusion depth must be greater than zero.");
                return;
            }

            // The emitter is bound to this operation and zone; every cell emitted in EmitPlans
            // goes through it.
            var emitter = new FacadeBlockEmissionService(this, context);
            var tol = GetFacadeGeometryTolerance(minMillimeters: 0.1, maxMillimeters: 1.0);
            // Both per-definition caches are built once per run and shared by all cells of every
            // plan that uses the same source definition.
            var panelGeomByDef = BuildPanelGeometryDescriptorByDefinition(sourcePanels, tol);
            var bottomEdgeByDef = BuildBottomEdgeByDefinition(sourcePanels, tol);
            // BuildTopologyStats fills this map with each plan's topology key so that EmitPlans
            // can reuse the key instead of recomputing it.
            var topologyKeysByPlanIndex = new Dictionary<int, string>();
            var topologyStats = BuildTopologyStats(planSet.Plans, tol, topologyKeysByPlanIndex, Name, context);
            RecordTopologyAnalyzerSnapshots(topologyStats, context);
            // Ordinal ordering keeps the selector's topology list stable from run to run.
            var topologyOptions = topologyStats
                .OrderBy(kvp => kvp.Key, StringComparer.Ordinal)
                .Select(kvp => new GridTopologyLayout
                {
                    Key = kvp.Key,
                    Rows = kvp.Value.Rows,
                    Columns = kvp.Value.Columns,
                    PlanCount = kvp.Value.Count,
                    Label = BuildTopologyLabel(kvp.Key, kvp.Value.Rows, kvp.Value.Columns, kvp.Value.Count),
                    ColumnWidths = kvp.Value.ColumnWidths,
                    RowHeights = kvp.Value.RowHeights
                })
                .ToList();
            // Pushes the referenced provider's pattern and the fresh topology list into the
            // selector. OnParametersChanged is raised only when either of them actually changed.
            var referenceSelection = GridCellSelectionPatternResolver.ResolveByKey(this, _cellSelector.ReferenceSourceKey);
            var referenceSelectionChanged = _cellSelector.SetReferenceSelectionByTopology(referenceSelection);
            var topologyOptionsChanged = _cellSelector.SetTopologies(topologyOptions);
            if (referenceSelectionChanged || topologyOptionsChanged)
                OnParametersChanged();

            // Signature tolerances: position and depth come from ResolveReuseTokenTolerance and
            // are then floored at 10 mm for cell size and radius and at 1 mm for depth, in
            // document units. Angles use a fixed 1 degree. Example in a millimetre document with
            // tolerance 0.5 and quantized mode off: cell quantum 10, depth quantum 1, radius
            // quantum 10.
            var positionTokenTolerance = ResolveReuseTokenTolerance(tol, "GARRIZO_FACADE_REUSE_SIG_MM_CELL", 1.0);
            var depthTokenTolerance = ResolveReuseTokenTolerance(tol, "GARRIZO_FACADE_REUSE_SIG_MM_DEPTH", 1.0);
            var effectiveCellTokenTolerance = Math.Max(positionTokenTolerance, DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits(10.0));
            var effectiveDepthTokenTolerance = Math.Max(depthTokenTolerance, DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits(1.0));
            var effectiveRadiusTokenTolerance = Math.Max(positionTokenTolerance, DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits(10.0));
            var effectiveAngleTokenTolerance = RhinoMath.ToRadians(1.0);

            var emitResult = EmitPlans(
                context,
                emitter,
                sourcePanels,
                planSet,
                bottomEdgeByDef,
                panelGeomByDef,
                topologyKeysByPlanIndex,
                tol,
                effectiveCellTokenTolerance,
                effectiveDepthTokenTolerance,
                effectiveRadiusTokenTolerance,
                effectiveAngleTokenTolerance,
                _extrusionDepth.Value);
            var emitted = emitResult.EmittedCount;
            var failedCount = emitResult.FailedCount;
            var skippedByCellMaskCount = emitResult.SkippedByCellMaskCount;
            var newSignatureCounts = emitResult.NewSignatureCounts;
            var newSignatureSamples = emitResult.NewSignatureSamples;
            // Emitting nothing is reported as a failure, with the plan, mask-skip and failure
            // counts as detail.
            if (emitted == 0)
            {
                ReportIssue(
                    RebuildErrorCode.OperationFailed,
                    "Generate solid extrusions: no geometry emitted.",
                    $"plans={planSet.Plans.Count}, skippedByCellMask={skippedByCellMaskCount}, failed={failedCount}");
                return;
            }

            // Traces the 20 most frequent new signatures, with ties broken by ordinal key, plus
            // one sample cell each, so the cells that created new definitions can be located.
            if (newSignatureCounts.Count > 0)
            {
                var topSignatures = newSignatureCounts
                    .OrderByDescending(kv => kv.Value)
                    .ThenBy(kv => kv.Key, StringComparer.Ordinal)
                    .Take(20)
                    .ToList();
                FacadePipelineTrace.Log(
                    "solid_signature_new_def_summary",
                    ("zone", context?.Name ?? "unknown"),
                    ("op", nameof(GenerateSolidExtrusionFromGridPlanOperation)),
                    ("new_signature_count", newSignatureCounts.Count.ToString(CultureInfo.InvariantCulture)),
                    ("new_signature_top", string.Join(";", topSignatures.Select(kv => $"{kv.Value}:{kv.Key}"))));
                foreach (var pair in topSignatures)
                {
                    _ = newSignatureSamples.TryGetValue(pair.Key, out var sample);
                    FacadePipelineTrace.Log(
                        "solid_signature_new_def_sample",
                        ("zone", context?.Name ?? "unknown"),
                        ("count", pair.Value.ToString(CultureInfo.InvariantCulture)),
                        ("sig", pair.Key),
                        ("sample", sample ?? string.Empty));
                }
            }

            // The issue flag is cleared only after at least one cell was emitted.
            SetHasIssue(false);
        }

        private static void AppendOffsetGridDebug(string message)
        {
            try
            {
                var report = Environment.GetEnvironmentVariable("GARRIZO_E2E_REPORT_PATH");
                var dir = string.IsNullOrWhiteSpace(report) ? null : Path.GetDirectoryName(report);
                if (string.IsNullOrWhiteSpace(dir))
                    return;

                var path = Path.Combine(dir, "offset-dynamic-grid-debug.log");
                ReleaseLog.AppendAllText(path, $"{DateTime.Now:O} [GarriZo][Facade][GridSolids] {message}{Environment.NewLine}");
            }
            catch
            {
                // Diagnostic logging must never fail facade rebuild.
            }
        }

        private static string BuildRow0WidthToken(GlazingGridPlan plan)
        {
            // Log token listing row-0 widths in column order with six decimals, or 'none' when the
            // plan has no row-0 cells.
            if (plan?.Cells == null || plan.Cells.Count == 0)
                return "none";
            var widths = plan.Cells
                .Where(c => c != null && c.RowIndex == 0)
                .OrderBy(c => c.ColumnIndex)
                .Select(c => c.Width.ToString("F6", CultureInfo.InvariantCulture))
                .ToList();
            return widths.Count == 0 ? "none" : string.Join(";", widths);
        }

        /// <summary>
        /// Sorted, semicolon-joined indices for the trace, or 'none' when the set is empty.
        /// </summary>
        private static string BuildIndexToken(HashSet<int> indices)
        {
            if (indices == null || indices.Count == 0)
                return "none";
            return string.Join(";", indices.OrderBy(i => i).Select(i => i.ToString(CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// Keeps a single subscription. When the resolved provider differs from the bound one,
        /// SetRebuild is removed from the old provider and added to the new one; a null resolution
        /// leaves no subscription.
        /// </summary>
        private void SyncReferenceProviderDependency()
        {
            var resolved = GridCellSelectionPatternResolver.ResolveProviderOperationByKey(this, _cellSelector.ReferenceSourceKey);
            if (ReferenceEquals(_boundReferenceProvider, resolved))
                return;

            if (_boundReferenceProvider != null && _boundReferenceProvider.DependencyRebuilds != null)
                _boundReferenceProvider.DependencyRebuilds.Remove(SetRebuild);

            _boundReferenceProvider = resolved;
            if (_boundReferenceProvider != null)
                _boundReferenceProvider.AddToDependencyRebuilds(SetRebuild);
        }

        private static string BuildSolidCoarseKey(string geomClass, double width, double height, double depth, double tolerance)
        {
            static string Q(double v, double q) => (Math.Round(v / Math.Max(q, 1e-9)) * Math.Max(q, 1e-9))
                .ToString("F3", CultureInfo.InvariantCulture);
            var q2 = Math.Max(tolerance * 100.0, 0.1);
            return $"geom={geomClass}|d={Q(depth,q2)}";
        }

        /// <summary>
        /// Records one analyzer snapshot per topology in ordinal key order, with rows, columns,
        /// plan count and the width and height lists written as six-decimal strings.
        /// </summary>
        private void RecordTopologyAnalyzerSnapshots(
            Dictionary<string, TopologyStats> topologyStats,
            FacadeZone context)
        {
            if (topologyStats == null || topologyStats.Count == 0)
                return;
            var orderedTopologies = topologyStats
                .OrderBy(k => k.Key, StringComparer.Ordinal)
                .ToList();
            foreach (var kvp in orderedTopologies)
            {
                var topology = kvp.Value;
                if (topology == null)
                    continue;
                var domainDescriptor = $"rows={topology.Rows}|cols={topology.Columns}|plans={topology.Count}";
                FacadeTopologyAnalyzer.RecordSnapshot(
                    Name,
                    context?.Building?.Name,
                    context?.Id ?? -1,
                    domainDescriptor,
                    kvp.Key,
                    ("rows", topology.Rows.ToString(CultureInfo.InvariantCulture)),
                    ("cols", topology.Columns.ToString(CultureInfo.InvariantCulture)),
                    ("plans", topology.Count.ToString(CultureInfo.InvariantCulture)),
                    ("widths", string.Join(";", (topology.ColumnWidths ?? new List<double>()).Select(v => v.ToString("F6", CultureInfo.InvariantCulture)))),
                    ("heights", string.Join(";", (topology.RowHeights ?? new List<double>()).Select(v => v.ToString("F6", CultureInfo.InvariantCulture)))));
            }
        }

        /// <summary>
        /// Without quantized mode the geometry tolerance is returned unchanged. With it, the
        /// millimetre value from the named environment variable (or the default when that value is
        /// unset, unparsable or not positive) is converted to document units, and the largest of
        /// that value, the fallback and SqrtEpsilon is returned. Example: 2.5 mm in a metre
        /// document gives 0.0025 when the fallback is smaller.
        /// </summary>
        private static double ResolveReuseTokenTolerance(
            double fallbackTolerance,
            string envVar,
            double defaultMillimeters)
        {
            if (!IsQuantizedReuseSignatureMode())
                return fallbackTolerance;

            var millimeters = defaultMillimeters;
            var raw = Environment.GetEnvironmentVariable(envVar);
            if (!string.IsNullOrWhiteSpace(raw)
                && double.TryParse(raw.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsedMillimeters)
                && parsedMillimeters > 0.0)
            {
                millimeters = parsedMillimeters;
            }

            var tokenTolerance = DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits(millimeters);
            return Math.Max(fallbackTolerance, Math.Max(tokenTolerance, RhinoMath.SqrtEpsilon));
        }

        /// <summary>
        /// Quantized mode is on when GARRIZO_FACADE_REUSE_SIG_MODE, after trimming, equals
        /// 'quantized', '1' or 'true' in any case. Any other value, including unset, leaves it off.
        /// </summary>
        private static bool IsQuantizedReuseSignatureMode()
        {
            var raw = Environment.GetEnvironmentVariable("GARRIZO_FACADE_REUSE_SIG_MODE");
            if (string.IsNullOrWhiteSpace(raw))
                return false;

            raw = raw.Trim();
            return string.Equals(raw, "quantized", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(raw, "1", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(raw, "true", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Rounds to the nearest multiple of quantum after nudging the scaled value away from zero
        /// by a relative 1e-9. Values meant to sit exactly on a half step but drifting just below
        /// it through floating error therefore still round outward. Example: 12.5 with quantum 5
        /// scales to 2.5, is nudged to 2.5000000025 and rounds to 3, giving 15; -12.5 gives -15.
        /// The quantum is floored at 1e-12 so the division stays finite.
        /// </summary>
        private static double QuantizeStable(double value, double quantum)
        {
            var q = Math.Max(quantum, 1e-12);
            var scaled = value / q;
            var epsilon = 1e-9 * Math.Max(1.0, Math.Abs(scaled));
            var adjusted = scaled + (scaled >= 0.0 ? epsilon : -epsilon);
            return Math.Round(adjusted, 0, MidpointRounding.AwayFromZero) * q;
        }

        /// <summary>
        /// Wraps an angle into [0, 2π) and snaps values within tolerance of 0 or 2π to exactly 0,
        /// so a near-straight cell gets one token whichever side of zero it measured. Example:
        /// -0.01 rad wraps to 2π - 0.01, which lies within the 1 degree (0.01745 rad) tolerance of
        /// 2π and becomes 0.
        /// </summary>
        private static double NormalizeAngleToken(double angle, double tolerance)
        {
            var twoPi = 2.0 * Math.PI;
            var normalized = angle % twoPi;
            if (normalized < 0.0)
                normalized += twoPi;
            if (Math.Abs(normalized) <= tolerance || Math.Abs(twoPi - normalized) <= tolerance)
                return 0.0;
            return normalized;
        }

        /// <summary>
        /// Walks every plan and cell in order and emits one instance per selected cell, counting
        /// emitted, failed and mask-skipped cells in the returned ExecuteRun. Cells with equal
        /// quantized width, height, depth, radius and angle tokens get the same signature key,
        /// which the pipeline receives along with the per-cell placement plane and reports back as
        /// new or not.
        /// </summary>
        private ExecuteRun EmitPlans(
            FacadeZone context,
            FacadeBlockEmissionService emitter,
            PanelDivisionBaseOperation sourcePanels,
            GlazingGridPlanSet planSet,
            Dictionary<int, BottomEdgeDescriptor> bottomEdgeByDef,
            Dictionary<int, PanelGeometryDescriptor> panelGeomByDef,
            Dictionary<int, string> topologyKeysByPlanIndex,
            double tolerance,
            double effectiveCellTokenTolerance,
            double effectiveDepthTokenTolerance,
            double radiusTokenTolerance,
            double angleTokenTolerance,
            double depthValue)
        {
            var result = new ExecuteRun();
            for (var i = 0; i < planSet.Plans.Count; i++)
            {
                var plan = planSet.Plans[i];
                if (plan == null || plan.Cells == null || plan.Cells.Count == 0)
                    continue;

                // Distinct column count among the planned cells, logged next to plan.Columns for
                // comparison.
                var plannedColumns = plan.Cells
                    .Where(x => x != null)
                    .Select(x => x.ColumnIndex)
                    .Distinct()
                    .Count();
                var selectedColumns = new HashSet<int>();
                var emittedColumns = new HashSet<int>();
                var failedColumns = new HashSet<int>();
                // Uses the key stored by BuildTopologyStats. The fallback calls the same function,
                // so both paths give the same key for a plan.
                var topologyKey = topologyKeysByPlanIndex.TryGetValue(i, out var existingKey)
                    ? existingKey
                    : BuildTopologyKey(plan, tolerance);
                for (var idx = 0; idx < plan.Cells.Count; idx++)
                {
                    var cell = plan.Cells[idx];
                    if (cell == null)
                        continue;
                    // Masked-out cells are counted, but they are not recorded as selected or
                    // failed columns.
                    if (!_cellSelector.IsCellSelected(topologyKey, cell.RowIndex, cell.ColumnIndex))
                    {
                        result.SkippedByCellMaskCount++;
                        continue;
                    }
                    selectedColumns.Add(cell.ColumnIndex);

                    // Cells at or below tolerance in either direction fail without any geometry
                    // being attempted.
                    if (cell.Width <= tolerance || cell.Height <= tolerance)
                    {
                        failedColumns.Add(cell.ColumnIndex);
                        result.FailedCount++;
                        continue;
                    }

                    // The radius belongs to the source definition, not the cell, so every cell of
                    // one panel shares the 'rad' token.
                    var curvatureRadius = ResolvePanelCurvatureRadius(panelGeomByDef, plan.SourceDefinitionIndex);
                    // A failed angle lookup leaves angle at 0, so such cells share the
                    // straight-cell token.
                    _ = TryResolveCellAngleTokens(bottomEdgeByDef, plan, cell, tolerance, out var angle, out var midAngle);
                    var quantizedCellWidth = QuantizeStable(cell.Width, effectiveCellTokenTolerance);
                    var quantizedCellHeight = QuantizeStable(cell.Height, effectiveCellTokenTolerance);
                    var quantizedDepth = QuantizeStable(depthValue, effectiveDepthTokenTolerance);
                    var quantizedRadius = QuantizeStable(curvatureRadius, radiusTokenTolerance);

                    // The angle is quantized in 1 degree steps before wrapping; for example, 0.3
                    // rad becomes 17 × 0.017453 ≈ 0.2967.
                    var angleForSignature = NormalizeAngleToken(QuantizeStable(angle, angleTokenTolerance), angleTokenTolerance);
                    var cellKey = FacadeSignatureService.BuildKey(
                        Name,
                        new[]
                        {
                            new FacadeSignatureParam("cw", quantizedCellWidth),
                            new FacadeSignatureParam("ch", quantizedCellHeight),
                            new FacadeSignatureParam("depth", quantizedDepth),
                            new FacadeSignatureParam("rad", quantizedRadius),
                            new FacadeSignatureParam("ang", angleForSignature)
                        });
                    // Computed for each cell and paired with the centered local solid, so the
                    // instance lands on its own cell even when its definition is shared with other
                    // cells.
                    var placementPlane = BuildCellPlacementPlane(bottomEdgeByDef, plan, cell, tolerance);
                    // CellId is preferred for the semantic source name. Without it, the plan index
                    // plus row and column keep the name distinct within this run.
                    var localName = string.IsNullOrWhiteSpace(cell.CellId)
                        ? $"grid_plan_{i}_cell_{cell.RowIndex}_{cell.ColumnIndex}"
                        : $"grid_cell_{cell.CellId}";
                    var emitResult = FacadeEmissionPipeline.EmitRawDefinitionInstance(
                        emitter,
                        cellKey,
                        placementPlane,
                        () =>
                        {
                            // The factory builds geometry in panel-local space: first the curved
                            // extrusion, then a flat box if that fails or throws. An exception is
                            // traced with plan, row and column before the fallback.
                            Brep localSolid = null;
                            try
                            {
                                // Cell solids must follow local panel geometry and panel-U bottom mapping.
                                if (!TryBuildCellSolidFromSourcePanel(
                                        sourcePanels,
                                        bottomEdgeByDef,
                                        plan,
                                        cell,
                                        depthValue,
                                        tolerance,
                                        out localSolid,
                                        out _))
                                {
                                    localSolid = BuildLocalCellSolid(cell, depthValue, tolerance);
                                }
                            }
                            catch (Exception ex)
                            {
                                FacadeOperation.TraceRootCauseFingerprint(
                                    RhinoDoc.ActiveDoc,
                                    context,
                                    Name,
                                    "solid_builder_exception",
                                    ("plan", i.ToString(CultureInfo.InvariantCulture)),
                                    ("row", cell.RowIndex.ToString(CultureInfo.InvariantCulture)),
                                    ("col", cell.ColumnIndex.ToString(CultureInfo.InvariantCulture)),
                                    ("error", ex.GetType().Name),
                                    ("message", ex.Message ?? string.Empty));
                                localSolid = BuildLocalCellSolid(cell, depthValue, tolerance);
                            }
                            if (localSolid == null || !localSolid.IsValid)
                            {
                                return null;
                            }
                            // Centering has to come after the build and before the payload,
                            // because the placement plane assumes the cell's reference point sits
                            // at the origin.
                            CenterLocalGeometryForCell(localSolid, bottomEdgeByDef, plan, cell, tolerance);
                            return new FacadeDefinitionPayload
                            {
                                LocalCanonicalBreps = new List<Brep> { localSolid },
                                DisplayTags = new List<string> { "solid" }
                            };
                        },
                        semanticSourceId: localName,
                        emitInstance: true);

                    // Outcomes are counted per cell but tracked per column, so a column whose rows
                    // differ can show up as both emitted and failed.
                    if (!emitResult.Emitted)
                    {
                        failedColumns.Add(cell.ColumnIndex);
                        result.FailedCount++;
                        continue;
                    }
                    emittedColumns.Add(cell.ColumnIndex);
                    result.EmittedCount++;
                    // Only cells that created a new definition are tallied, and the first such
                    // cell per key supplies the sample string that ExecuteCore logs.
                    if (emitResult.IsNew)
                    {
                        if (!result.NewSignatureCounts.ContainsKey(cellKey))
                        {
                            result.NewSignatureCounts[cellKey] = 0;
                            result.NewSignatureSamples[cellKey] =
                                $"plan={i.ToString(CultureInfo.InvariantCulture)}|row={cell.RowIndex.ToString(CultureInfo.InvariantCulture)}|col={cell.ColumnIndex.ToString(CultureInfo.InvariantCulture)}|srcDef={plan.SourceDefinitionIndex.ToString(CultureInfo.InvariantCulture)}|srcPlace={plan.SourcePlacementIndex.ToString(CultureInfo.InvariantCulture)}|cw={quantizedCellWidth.ToString("F6", CultureInfo.InvariantCulture)}|ch={quantizedCellHeight.ToString("F6", CultureInfo.InvariantCulture)}|depth={quantizedDepth.ToString("F6", CultureInfo.InvariantCulture)}|rad={quantizedRadius.ToString("F6", CultureInfo.InvariantCulture)}|ang={angleForSignature.ToString("F9", CultureInfo.InvariantCulture)}";
                        }
                        result.NewSignatureCounts[cellKey]++;
                    }
                }

                // Per-plan trace comparing expected, planned, selected, emitted and failed
                // columns, with their indices, the row-0 widths and the source origin.
                FacadePipelineTrace.Log(
                    "grid-downstream-columns-solids",
                    ("op", nameof(GenerateSolidExtrusionFromGridPlanOperation)),
                    ("zone", context?.Name ?? "unknown"),
                    ("plan", i.ToString(CultureInfo.InvariantCulture)),
                    ("src_def", plan.SourceDefinitionIndex.ToString(CultureInfo.InvariantCulture)),
                    ("src_place", plan.SourcePlacementIndex.ToString(CultureInfo.InvariantCulture)),
                    ("expected_cols", plan.Columns.ToString(CultureInfo.InvariantCulture)),
                    ("planned_cols", plannedColumns.ToString(CultureInfo.InvariantCulture)),
                    ("selected_cols", selectedColumns.Count.ToString(CultureInfo.InvariantCulture)),
                    ("emitted_cols", emittedColumns.Count.ToString(CultureInfo.InvariantCulture)),
                    ("failed_cols", failedColumns.Count.ToString(CultureInfo.InvariantCulture)),
                    ("selected_col_indices", BuildIndexToken(selectedColumns)),
                    ("emitted_col_indices", BuildIndexToken(emittedColumns)),
                    ("failed_col_indices", BuildIndexToken(failedColumns)),
                    ("row0_widths", BuildRow0WidthToken(plan)),
                    ("src_origin_x", plan.SourcePlacementPlane.OriginX.ToString("F6", CultureInfo.InvariantCulture)),
                    ("src_origin_y", plan.SourcePlacementPlane.OriginY.ToString("F6", CultureInfo.InvariantCulture)),
                    ("src_origin_z", plan.SourcePlacementPlane.OriginZ.ToString("F6", CultureInfo.InvariantCulture)));
            }

            return result;
        }

        /// <summary>
        /// Orients the bottom edge in place so that increasing curve parameter runs toward
        /// increasing panel U, which TryMapPanelUToEdgeParameter assumes when it maps U ratios to
        /// arc length. The start tangent, with Z zeroed, is compared with the deterministic
        /// placement plane's X axis; the mid tangent is used when the start tangent is degenerate.
        /// A negative dot product reverses the edge and returns.
        /// </summary>
        private static void NormalizeBottomEdgeDirection(Curve edge, double tolerance)
        {
            if (edge == null || !edge.IsValid)
                return;

            // Enforce profile semantics expected by local-X mapping:
            // start at uMin side and directed toward uMax (outward).
            var panelPlane = Operation_Interfaces.FacadeGeometryContract.BuildDeterministicPlacementPlane(edge);
            var start = edge.TangentAtStart;
            start.Z = 0.0;
            if (!start.IsValid || start.IsTiny(tolerance))
            {
                var mid = edge.Domain.ParameterAt(0.5);
                start = edge.TangentAt(mid);
                start.Z = 0.0;
            }

            if (start.IsValid && start.Unitize())
            {
                var xAxis = panelPlane.XAxis;
                xAxis.Z = 0.0;
                if (xAxis.IsValid && xAxis.Unitize())
                {
                    var dot = Vector3d.Multiply(start, xAxis);
                    if (dot < 0.0)
                    {
                        edge.Reverse();
                        return;
                    }
                }
            }

            // In every other case the endpoint test below also runs. It reverses the edge when the
            // end lies left of the start in X beyond tolerance, or, when the X values tie, when
            // the end is lower in Z. Example: start X 1200 and end X 0 reverse.
            var startPoint = edge.PointAtStart;
            var endPoint = edge.PointAtEnd;
            var reverse = false;
            if (endPoint.X < startPoint.X - tolerance)
                reverse = true;
            else if (Math.Abs(endPoint.X - startPoint.X) <= tolerance && endPoint.Z < startPoint.Z - tolerance)
                reverse = true;

            if (reverse)
                edge.Reverse();
        }

        /// <summary>
        /// Takes the largest face by area as the panel's primary face. Face 0 remains the answer if
        /// no face reports an area above zero.
        /// </summary>
        private static BrepFace GetPrimaryFace(Brep panel)
        {
            if (panel == null || panel.Faces.Count == 0)
                return null;

            BrepFace best = panel.Faces[0];
            var bestArea = 0.0;
            for (var i = 0; i < panel.Faces.Count; i++)
            {
                var face = panel.Faces[i];
                if (face == null)
                    continue;
                // Area is computed per face, and a failed computation skips that face rather than
                // aborting the search.
                var area = AreaMassProperties.Compute(face, false, false, false, false);
                if (area == null)
                    continue;
                if (area.Area > bestArea)
                {
                    bestArea = area.Area;
                    best = face;
                }
            }

            return best;
        }

        /// <summary>
        /// Returns a unit normal at the face point closest to probe, or Vector3d.Unset when the
        /// projection fails or the normal is degenerate. ChoosePreferredOffset treats Unset as
        /// having no preference.
        /// </summary>
        private static Vector3d TryGetFaceNormal(BrepFace face, Point3d probe)
        {
            if (face == null)
                return Vector3d.Unset;
            if (!face.ClosestPoint(probe, out var u, out var v))
                return Vector3d.Unset;

            var normal = face.NormalAt(u, v);
            if (!normal.IsValid || normal.Length <= 1e-9)
                return Vector3d.Unset;
            normal.Unitize();
            return normal;
        }

        /// <summary>
        /// A single available offset is returned as is, and a null source returns the negative one.
        /// With both offsets and a usable normal, each candidate's bounding-box centre shift from
        /// the source is projected on the normal, and the larger projection wins. Otherwise, or on
        /// a tie, a +Y bias decides: a positive Y shift scores 1000 plus the shift, anything else
        /// its absolute value. Example: shifts -3 and +2 score 3 and 1002, so the positive offset
        /// wins; equal scores keep the negative one.
        /// </summary>
        private static Brep ChoosePreferredOffset(Brep source, Brep neg, Brep pos, Vector3d preferredNormal)
        {
            if (neg == null)
                return pos;
            if (pos == null)
                return neg;
            if (source == null)
                return neg;

            // Prefer offset direction aligned with panel normal to avoid coincident X-face booleans.
            if (preferredNormal.IsValid && preferredNormal.Length > 1e-9)
            {
                var centerSource = source.GetBoundingBox(true).Center;
                var centerNeg = neg.GetBoundingBox(true).Center;
                var centerPos = pos.GetBoundingBox(true).Center;
                var deltaNeg = Vector3d.Multiply(centerNeg - centerSource, preferredNormal);
                var deltaPos = Vector3d.Multiply(centerPos - centerSource, preferredNormal);
                if (deltaPos > deltaNeg)
                    return pos;
                if (deltaNeg > deltaPos)
                    return neg;
            }

            // Fallback: deterministic BIPV offset selection (+Y bias).
            var s = source.GetBoundingBox(true).Center;
            var n = neg.GetBoundingBox(true).Center;
            var p = pos.GetBoundingBox(true).Center;
            var ndy = n.Y - s.Y;
            var pdy = p.Y - s.Y;
            var nBias = ndy > 0.0 ? 1000.0 + ndy : Math.Abs(ndy);
            var pBias = pdy > 0.0 ? 1000.0 + pdy : Math.Abs(pdy);
            return pBias > nBias ? pos : neg;
        }

        /// <summary>
        /// Maps a panel-U coordinate to an edge parameter by arc-length fraction, with ratio = u /
        /// width clamped to [0, 1]. Ratios within 1e-9 of either end snap to the domain ends, so
        /// cells on the panel border reach the edge ends exactly. Otherwise the normalized length
        /// parameter is used, with an absolute length lookup as a second try. Example: u 300 on
        /// width 1200 gives ratio 0.25, a quarter of the way along the edge.
        /// </summary>
        private static bool TryMapPanelUToEdgeParameter(Curve edge, double panelWidth, double u, double tolerance, out double t)
        {
            t = 0.0;
            if (edge == null || !edge.IsValid)
                return false;

            var width = Math.Max(panelWidth, tolerance);
            var ratio = u / width;
            ratio = Math.Max(0.0, Math.Min(1.0, ratio));

            if (ratio <= 1e-9)
            {
                t = edge.Domain.Min;
                return true;
            }
            if (ratio >= 1.0 - 1e-9)
            {
                t = edge.Domain.Max;
                return true;
            }

            if (edge.NormalizedLengthParameter(ratio, out t))
                return true;

            return edge.LengthParameter(ratio * edge.GetLength(), out t);
        }

        /// <summary>
        /// Groups plans by topology key, counting the plans for each key and recording rows,
        /// columns, column widths and row heights from the first plan seen with that key. It also
        /// writes each plan's key into keysByPlanIndex; plans without cells get neither a key nor a
        /// count.
        /// </summary>
        private static Dictionary<string, TopologyStats> BuildTopologyStats(
            List<GlazingGridPlan> plans,
            double tolerance,
            Dictionary<int, string> keysByPlanIndex,
            string operationName,
            FacadeZone context)
        {
            var result = new Dictionary<string, TopologyStats>(StringComparer.Ordinal);
            if (plans == null)
                return result;

            for (var i = 0; i < plans.Count; i++)
            {
                var plan = plans[i];
                if (plan == null || plan.Cells == null || plan.Cells.Count == 0)
                    continue;

                var key = BuildTopologyKey(plan, tolerance);
                keysByPlanIndex[i] = key;
                if (!result.TryGetValue(key, out var stats))
                {
                    result[key] = new TopologyStats
                    {
                        Rows = plan.Rows,
                        Columns = plan.Columns,
                        Count = 1,
                        ColumnWidths = BuildColumnWidths(plan),
                        RowHeights = BuildRowHeights(plan)
                    };
                }
                else
                {
                    stats.Count++;
                }
            }

            return result;
        }

        /// <summary>
        /// Row-0 cell widths in column order, capped at plan.Columns entries.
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
        /// Column-0 cell heights in row order, capped at plan.Rows entries.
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
        /// Label shown for a topology in the selector, using the first six characters of the key,
        /// for example '2x3 · 4 plans · r=2|c='.
        /// </summary>
        private static string BuildTopologyLabel(string key, int rows, int columns, int count)
        {
            var shortKey = string.IsNullOrWhiteSpace(key) ? "na" : key.Substring(0, Math.Min(6, key.Length));
            return $"{rows}x{columns} · {count} plans · {shortKey}";
        }

        /// <summary>
        /// Two plans share a topology, and therefore a cell mask, when their row and column counts
        /// and their quantized row-0 widths and column-0 heights match. Example with quantum 1:
        /// rows 2, columns 2, widths 600.4 and 799.6, and heights 1000 and 1500 give
        /// 'r=2|c=2|w=600.000000;800.000000|h=1000.000000;1500.000000'.
        /// </summary>
        private static string BuildTopologyKey(GlazingGridPlan plan, double tolerance)
        {
            if (plan == null || plan.Cells == null || plan.Cells.Count == 0)
                return "empty";
            var quantum = ResolveTopologyQuantum(tolerance);
            string Quantize(double value)
            {
                return (Math.Round(value / quantum) * quantum).ToString("F6", CultureInfo.InvariantCulture);
            }
            var row0 = plan.Cells
                .Where(c => c != null && c.RowIndex == 0)
                .OrderBy(c => c.ColumnIndex)
                .ToList();
            var col0 = plan.Cells
                .Where(c => c != null && c.ColumnIndex == 0)
                .OrderBy(c => c.RowIndex)
                .ToList();
            var widthSig = row0.Count == 0 ? "none" : string.Join(";", row0.Select(c => Quantize(c.Width)));
            var heightSig = col0.Count == 0 ? "none" : string.Join(";", col0.Select(c => Quantize(c.Height)));
            return $"r={plan.Rows}|c={plan.Columns}|w={widthSig}|h={heightSig}";
        }

        /// <summary>
        /// The base quantum is twice the geometry tolerance, and at least 1e-6. In quantized mode
        /// it becomes the larger of that and the millimetre value from
        /// GARRIZO_FACADE_REUSE_SIG_MM_TOPO (default 1 mm) converted to document units.
        /// </summary>
        private static double ResolveTopologyQuantum(double tolerance)
        {
            var baseQuantum = Math.Max(2.0 * tolerance, 1e-6);
            if (!IsQuantizedReuseSignatureMode())
                return baseQuantum;

            var topologyMillimeters = 1.0;
            var raw = Environment.GetEnvironmentVariable("GARRIZO_FACADE_REUSE_SIG_MM_TOPO");
            if (!string.IsNullOrWhiteSpace(raw)
                && double.TryParse(raw.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsedMillimeters)
                && parsedMillimeters > 0.0)
            {
                topologyMillimeters = parsedMillimeters;
            }

            var topologyTolerance = DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits(topologyMillimeters);
            return Math.Max(baseQuantum, Math.Max(topologyTolerance, 1e-6));
        }

        /// <summary>
        /// Per-stage Stopwatch tick totals for one cell build; stages after an early failure stay
        /// at zero.
        /// </summary>
        private struct CellSolidBuildProfile
        {
            public long TicksGetPanel;
            public long TicksGetBottomEdge;
            public long TicksBuildProfile;
            public long TicksDupTranslate;
            public long TicksCreateSurface;
            public long TicksToBrep;
            public long TicksFaceNormal;
            public long TicksOffsetNeg;
            public long TicksOffsetPos;
            public long TicksChooseOffset;
        }

        /// <summary>
        /// Per-definition classification ('unknown', 'planar' or 'curved') and curvature radius,
        /// which is 0 when the panel is not curved or the curvature cannot be measured.
        /// </summary>
        private sealed class PanelGeometryDescriptor
        {
            public string GeometryClass { get; set; } = "unknown";
            public double CurvatureRadius { get; set; }
        }

        /// <summary>
        /// Bottom edge in panel-local coordinates, already oriented toward increasing U, and BaseY,
        /// the Y of its mid-length point, which is the base height for cell V values.
        /// </summary>
        private sealed class BottomEdgeDescriptor
        {
            public Curve Edge { get; set; }
            public double BaseY { get; set; }
        }

        /// <summary>
        /// Aggregate for one topology key; the widths and heights come from the first plan with
        /// that key.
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
        /// Counters and new-signature tallies gathered by EmitPlans. Both dictionaries are ordinal
        /// and hold the same keys.
        /// </summary>
        private sealed class ExecuteRun
        {
            public int EmittedCount;
            public int FailedCount;
            public int SkippedByCellMaskCount;
            public Dictionary<string, int> NewSignatureCounts = new Dictionary<string, int>(StringComparer.Ordinal);
            public Dictionary<string, string> NewSignatureSamples = new Dictionary<string, string>(StringComparer.Ordinal);
        }
    }
}
