/*
 * Represents one building massing. It keeps source breps or plan-curve references, derives a base
 * plane and split point from them, and rebuilds its current geometry by replaying an operation
 * stack. A rebuild runs on a working copy made by CreateWorkingCopyWithCurrentBreps. Before the
 * first operation, podium-top indices are frozen on that copy, and the copy is divided into storey
 * bands using the building's floor system. Each operation is applied and then validated. The
 * result is then either committed to CurrentBreps and CurrentMeshes or kept as preview geometry.
 * Floor assignments convert between document units and millimetre save data, and every split brep
 * is stamped with floor metadata in user strings.
 */
using GarriZo.Core.Validation;
using GarriZo.DetailedMassing.Operation_Interfaces;
using GarriZo.DetailedMassing.StateManagement;
using GarriZo.Parameter_Interfaces;
using GarriZo.Visualization;
using Rhino;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace GarriZo.DetailedMassing
{
    public abstract class Massing : GarriZoBase
    {
        /// <summary>
        /// User-string keys written by StampSplitMetadata and read back by TryGetStampedFloorId and
        /// IsPodiumTopStamped. Changing either key means breps stamped earlier are no longer
        /// recognised, and podium-top lookup falls back to geometric matching.
        /// </summary>
        private const string FloorIdUserStringKey = "GarriZo.FloorId";
        private const string PodiumTopUserStringKey = "GarriZo.PodiumTopFloor";

        /// <summary>
        /// While set, BuildCanonicalFloorBandsForBreps and ResolvePodiumTopFloorIndexForBreps use
        /// this floor index instead of recomputing it, so it stays stable while operations change
        /// the geometry. It is only assigned on working copies, by
        /// FreezePodiumTopFloorIndexForSolve, and is cleared by the copy constructor,
        /// CreateWorkingCopyWithCurrentBreps and ConstructInputs.
        /// </summary>
        private int? _frozenPodiumTopFloorIndexForSolve = null;
        /// <summary>
        /// Position within a brep list, not a floor id, of the brep holding the podium-top floor.
        /// ResolveIndexSetSymbolToken returns it for "PodiumTop" once the geometry has been split
        /// into floors.
        /// </summary>
        private int? _frozenPodiumTopBrepIndexForSolve = null;
        /// <summary>
        /// Set once by TearDown. After that, HasIssue changes stop reaching Building.
        /// </summary>
        private bool _isTornDown;

        /// <summary>
        /// Shared by reference with every copy made through the copy constructor. TearDown sets it
        /// to null.
        /// </summary>
        public BuildingMassing Building;
        public bool DoubleHeightLobby { get; set; }
        public bool DoubleHeightMechanical { get; set; }
        public bool UseStoreyHeightOverride { get; set; } = false;
        public int OverrideStoreyCount { get; set; } = 0;
        public double StandardStoreyHeight { get; set; } = 0.0;
        public bool UseInputGeometryHeightOverride { get; set; } = false;
        public double InputGeometryHeightOverride { get; set; } = 0.0;
        public bool MirrorAcrossBaseXAxis { get; set; } = false;
        public bool MirrorAcrossBaseYAxis { get; set; } = false;
        /// <summary>
        /// Filled by ConstructInputs with duplicates of the caller's breps. The copy constructor
        /// shares this list instance rather than copying it.
        /// </summary>
        public List<Brep> InputBreps { get; set; }
        public List<Guid> InputBrepGuids { get; set; }
        /// <summary>
        /// Unlike the other collections, this one is rebuilt per copy in the copy constructor, so
        /// editing assignments on a working copy does not reorder the source's list.
        /// </summary>
        public List<MassingFloorAssignment> FloorAssignments { get; set; } = new List<MassingFloorAssignment>();
        public Vector3d LastSplitDirection { get; set; } = Vector3d.Unset;
        /// <summary>
        /// Implemented by subclasses. CreateWorkingCopyWithCurrentBreps calls it and then replaces
        /// the copy's geometry and frozen indices.
        /// </summary>
        protected abstract Massing CreateShallowClone();
        public Guid? InputTextGuid { get; set; } = null;
        public int? ParsedStoreyCount { get; set; } = null;

        /// <summary>
        /// Plane.Unset marks "not yet computed". The BasePlane getter then calls ComputeBasePlane,
        /// and SetPlanInputReferences resets it to this value before recomputing.
        /// </summary>
        protected Plane _basePlane { get; set; } = Plane.Unset;

        /// <summary>
        /// Assigned only by ComputeBasePlane. It is Point3d.Origin when there is no usable input,
        /// otherwise a vertex of the lowest input brep or the base-plane reference point.
        /// </summary>
        public Point3d SplitPoint { get; protected set; } = Point3d.Unset;
        public List<Guid> InputCurveGuids { get; set; } = new List<Guid>();
        /// <summary>
        /// Starts null and is filled by ConstructInputs or CommitRebuild. Working copies keep it
        /// null. CommitPreviewBreps and the failure branch of RebuildMassingFrom call Clear on it,
        /// so they require it to be non-null.
        /// </summary>
        public List<Mesh> CurrentMeshes { get; set; } = null;
        /// <summary>
        /// The violating, wire and pending lists hold preview geometry from a failed rebuild.
        /// RebuildMassingFrom assigns them, and CommitPreviewBreps either moves them into the
        /// current lists or resets them.
        /// </summary>
        public List<Brep> ViolatingBreps { get; set; } = new List<Brep>();
        public List<Mesh> ViolatingMeshes { get; set; } = new List<Mesh>();
        public List<Brep> WireBreps { get; set; } = new List<Brep>();
        public List<Brep> PendingBreps { get; set; } = new List<Brep>();
        public List<Mesh> PendingMeshes { get; set; } = new List<Mesh>();
        public List<Brep> CurrentBreps { get; set; } = new List<Brep>();
        public override bool HasIssue
        {
            get => base.HasIssue;
            protected set
            {
                // Building is only asked to recompute when SetHasIssueInternal returns true, and
                // never once TearDown has set the torn-down flag.
                if (SetHasIssueInternal(value))
                {
                    if (_isTornDown)
                    {
                        return;
                    }

                    Building?.ComputeHasIssue();
                }
            }
        }
        /// <summary>
        /// Holds the ordered operations that TryRebuildValidate replays. The copy constructor
        /// shares this instance, so a working copy applies the very same operation objects.
        /// </summary>
        public MassingCompositeOperation MassingCompositeOperation { get; set; } = new MassingCompositeOperation();
        /// <summary>
        /// ConstructInputs runs before Building is assigned and already computes the base plane.
        /// The second ComputeBasePlane call then runs with Building set, even though the
        /// computation does not read Building.
        /// </summary>
        public Massing(List<Brep> inputBreps, List<Guid> guids, BuildingMassing building)
        {
            ConstructInputs(inputBreps, guids);
            Building = building;
            ComputeBasePlane();

        }
        /// <summary>
        /// Reference-type inputs are shared with src: Building, the operation stack, InputBreps and
        /// the guid lists. Geometry output and frozen podium indices start empty or null, so the
        /// copy holds no current geometry until a caller supplies it.
        /// </summary>
        protected Massing(Massing src)
        {
            Building = src.Building;
            MassingCompositeOperation = src.MassingCompositeOperation;
            Name = src.Name;
            IsVisible = src.IsVisible;
            InputBrepGuids = src.InputBrepGuids;
            InputCurveGuids = src.InputCurveGuids;
            InputTextGuid = src.InputTextGuid;
            ParsedStoreyCount = src.ParsedStoreyCount;
            InputBreps = src.InputBreps;
            // Null assignments are dropped and each remaining one goes through Clone. The lists
            // above are handed over as the same instances instead.
            FloorAssignments = (src.FloorAssignments ?? new List<MassingFloorAssignment>())
                .Where(static x => x != null)
                .Select(static x => x.Clone())
                .ToList() ?? new List<MassingFloorAssignment>();
            DoubleHeightLobby = src.DoubleHeightLobby;
            DoubleHeightMechanical = src.DoubleHeightMechanical;
            UseStoreyHeightOverride = src.UseStoreyHeightOverride;
            OverrideStoreyCount = src.OverrideStoreyCount;
            StandardStoreyHeight = src.StandardStoreyHeight;
            UseInputGeometryHeightOverride = src.UseInputGeometryHeightOverride;
            InputGeometryHeightOverride = src.InputGeometryHeightOverride;
            MirrorAcrossBaseXAxis = src.MirrorAcrossBaseXAxis;
            MirrorAcrossBaseYAxis = src.MirrorAcrossBaseYAxis;
            LastSplitDirection = src.LastSplitDirection;
            _basePlane = src._basePlane;
            SplitPoint = src.SplitPoint;
            CurrentBreps = new List<Brep>();
            CurrentMeshes = null;
            _frozenPodiumTopFloorIndexForSolve = null;
            _frozenPodiumTopBrepIndexForSolve = null;
        }
        /// <summary>
        /// Promotes preview geometry to current geometry: pending items come first, then violating
        /// ones, for both breps and meshes. CurrentMeshes must be non-null because it is cleared
        /// before being refilled.
        /// </summary>
        public void CommitPreviewBreps()
        {
            CurrentBreps.Clear();
            CurrentMeshes.Clear();
            if (PendingBreps != null)
            {
                CurrentBreps.AddRange(PendingBreps);
            }

            if (ViolatingBreps != null)
            {
                CurrentBreps.AddRange(ViolatingBreps);
            }

            if (PendingMeshes != null)
            {
                CurrentMeshes.AddRange(PendingMeshes);
            }

            if (ViolatingMeshes != null)
            {
                CurrentMeshes.AddRange(ViolatingMeshes);
            }

            // Fresh lists are assigned instead of calling Clear. List objects taken over from a
            // rebuild result are therefore left as they were, while CurrentBreps keeps its own
            // copied references.
            PendingBreps = new List<Brep>();
            PendingMeshes = new List<Mesh>();
            ViolatingMeshes = new List<Mesh>();
            ViolatingBreps = new List<Brep>();
            WireBreps = new List<Brep>();
        }
        /// <summary>
        /// Builds the copy that TryRebuildValidate mutates. Nulls are dropped and every seed brep
        /// is duplicated, so operations applied to the copy change neither the seed list nor an
        /// operation's recorded InputBreps. Both frozen indices are cleared so each solve freezes
        /// its own.
        /// </summary>
        public Massing CreateWorkingCopyWithCurrentBreps(List<Brep> startingBreps)
        {
            if (startingBreps == null) throw new ArgumentNullException(nameof(startingBreps));
            var working = CreateShallowClone();
            working.CurrentBreps = startingBreps
                .Where(static b => b != null)
                .Select(static b => b.DuplicateBrep())
                .ToList();
            working.CurrentMeshes = null;
            working._frozenPodiumTopFloorIndexForSolve = null;
            working._frozenPodiumTopBrepIndexForSolve = null;
            return working;
        }
        public bool HasMirrorEnabled => MirrorAcrossBaseXAxis || MirrorAcrossBaseYAxis;
        /// <summary>
        /// Composes the display mirror from the base plane. The X option reflects across the
        /// vertical plane spanned by the base X axis, which flips along base Y. The Y option
        /// reflects across the plane spanned by base Y, which flips along base X. With both
        /// enabled, the two perpendicular reflections through the same origin amount to a half turn
        /// about the vertical line through that origin. Returns false and leaves the identity
        /// transform when no mirror is enabled or the plane is invalid.
        /// </summary>
        public bool TryGetMirrorDisplayTransform(out Transform transform)
        {
            transform = Transform.Identity;
            if (!HasMirrorEnabled)
            {
                return false;
            }

            var basePlane = BasePlane;
            if (!basePlane.IsValid)
            {
                return false;
            }

            if (MirrorAcrossBaseXAxis)
            {
                // REM: The user-facing X mirror is about the chosen base axis, which is not the same thing as this mirror helper's plane orientation parameter.
                var mirrorPlane = new Plane(basePlane.Origin, basePlane.XAxis, basePlane.ZAxis);
                transform = Transform.Mirror(mirrorPlane) * transform;
            }

            if (MirrorAcrossBaseYAxis)
            {
                var mirrorPlane = new Plane(basePlane.Origin, basePlane.YAxis, basePlane.ZAxis);
                // Left-multiplying applies this reflection after the X reflection. The two planes
                // are perpendicular and share an origin, so the order does not change the result.
                transform = Transform.Mirror(mirrorPlane) * transform;
            }

            return true;
        }
        /// <summary>
        /// Reads FloorBreps, which reruns the full floor split and union on every call. It then
        /// returns duplicates, mirrored when a mirror transform applies, so callers never receive
        /// the stored split pieces themselves.
        /// </summary>
        public List<Brep> GetEffectiveFloorBrepsForOutput()
        {
            var source = FloorBreps?.Where(static x => x != null).ToList() ?? new List<Brep>();
            if (source.Count == 0)
            {
                return source;
            }

            if (!TryGetMirrorDisplayTransform(out var mirrorTransform))
            {
                return source.Select(static x => x.DuplicateBrep()).ToList();
            }

            var transformed = new List<Brep>(source.Count);
            for (int i = 0; i < source.Count; i++)
            {
                var brep = source[i];
                if (brep == null)
                {
                    continue;
                }

                var dup = brep.DuplicateBrep();
                if (dup == null)
                {
                    continue;
                }

                dup.Transform(mirrorTransform);
                transformed.Add(dup);
            }

            return transformed;
        }
        /// <summary>
        /// Duplicates the input twice, so InputBreps and CurrentBreps never share brep objects. It
        /// builds display meshes from millimetre settings converted to document units, and resets
        /// all plan-curve references and frozen indices. ComputeBasePlane always assigns _basePlane
        /// itself, so no Unset reset is needed before it. The method iterates inputBreps directly,
        /// so the list must not be null.
        /// </summary>
        public void ConstructInputs(List<Brep> inputBreps, List<Guid> guids)
        {
            InputBreps = inputBreps.Where(static b => b != null).Select(static b => b.DuplicateBrep()).ToList();
            CurrentBreps = inputBreps.Where(static b => b != null).Select(static b => b.DuplicateBrep()).ToList();
            CurrentMeshes = MeshingHelper.CreateDisplayMeshes(CurrentBreps, DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits(20000.0), DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits(100.0));
            _frozenPodiumTopFloorIndexForSolve = null;
            _frozenPodiumTopBrepIndexForSolve = null;
            InputBrepGuids = guids;
            InputCurveGuids = new List<Guid>();
            InputTextGuid = null;
            ParsedStoreyCount = null;

            ComputeBasePlane();
        }

        /// <summary>
        /// Switches the massing to plan-curve input. Brep guids are cleared, but InputBreps is kept
        /// because ComputeBasePlane still uses it for the reference point. The plane is recomputed
        /// so the curve segments can now set its X direction.
        /// </summary>
        public void SetPlanInputReferences(List<Guid> curveGuids, Guid? textGuid, int? parsedStoreyCount)
        {
            InputCurveGuids = curveGuids ?? new List<Guid>();
            InputTextGuid = textGuid;
            ParsedStoreyCount = parsedStoreyCount;
            InputBrepGuids = new List<Guid>();
            _basePlane = Plane.Unset;
            ComputeBasePlane();
        }

        /// <summary>
        /// Returns a new list of the current breps upcast to GeometryBase. It is not filtered, so
        /// null entries in CurrentBreps pass through.
        /// </summary>
        public override List<GeometryBase> GetAllSubMassingBreps()
        {
            return CurrentBreps.Select(o => o as GeometryBase).ToList();
        }

        public Plane BasePlane
        {
            get
            {
                if (_basePlane == Plane.Unset)
                {
                    return ComputeBasePlane();
                }

                return _basePlane;
            }
        }

        /// <summary>
        /// Reference point: the X and Y of the combined input bounding-box centre, at the lowest
        /// brep's minimum Z. X axis, in priority order: the longest plan-projected segment of the
        /// referenced curves, else the longest non-vertical edge of the lowest brep, else world X.
        /// Y is X × world Z. For X = (1,0,0) that gives Y = (0,−1,0), so the resulting plane's own
        /// Z axis points down. Code here only uses the plane's axes to span vertical mirror planes
        /// and horizontal split planes.
        /// </summary>
        private Plane ComputeBasePlane()
        {
            var modelAbsoluteTolerance = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? RhinoMath.SqrtEpsilon;
            var modelAngleTolerance = RhinoDoc.ActiveDoc?.ModelAngleToleranceRadians ?? RhinoMath.DefaultAngleTolerance;
            // With no input breps the plane falls back to WorldXY and the split point to the
            // origin, and the method returns before reading any curves.
            if (InputBreps == null || InputBreps.Count == 0)
            {
                SplitPoint = Point3d.Origin;
                _basePlane = Plane.WorldXY;
                return _basePlane;
            }

            var combinedBBox = BoundingBox.Empty;
            var lowestBrepZ = double.MaxValue;
            Brep lowestBottomBrep = null;
            for (int i = 0; i < InputBreps.Count; i++)
            {
                var brep = InputBreps[i];
                if (brep == null)
                {
                    continue;
                }

                var bbox = brep.GetBoundingBox(true);
                if (!bbox.IsValid)
                {
                    continue;
                }

                combinedBBox.Union(bbox);
                // Strict less-than keeps the first brep when several share the lowest minimum Z,
                // and later vertex and edge steps use only that brep.
                if (bbox.Min.Z < lowestBrepZ)
                {
                    lowestBrepZ = bbox.Min.Z;
                    lowestBottomBrep = brep;
                }
            }

            // Covers inputs where every brep was null or had an invalid bounding box. The result
            // is the same fallback as for an empty input.
            if (!combinedBBox.IsValid || lowestBottomBrep == null || double.IsNaN(lowestBrepZ) || double.IsInfinity(lowestBrepZ))
            {
                SplitPoint = Point3d.Origin;
                _basePlane = Plane.WorldXY;
                return _basePlane;
            }

            var reference = new Point3d(combinedBBox.Center.X, combinedBBox.Center.Y, lowestBrepZ);

            var xAxis = Vector3d.Unset;
            var bestSegmentLength = 0.0;
            var doc = RhinoDoc.ActiveDoc;
            if (doc != null && InputCurveGuids != null && InputCurveGuids.Count > 0)
            {
                for (int i = 0; i < InputCurveGuids.Count; i++)
                {
                    var guid = InputCurveGuids[i];
                    if (guid == Guid.Empty)
                    {
                        continue;
                    }

                    var rhinoObject = doc.Objects.FindId(guid);
                    var curve = rhinoObject?.Geometry as Curve;
                    if (curve == null || !curve.IsValid)
                    {
                        continue;
                    }

                    // Polycurves and polylines yield one entry per segment. When none are
                    // returned, the whole curve is treated as a single segment.
                    var segments = curve.DuplicateSegments();
                    if (segments == null || segments.Length == 0)
                    {
                        segments = new[] { curve.DuplicateCurve() };
                    }

                    for (int j = 0; j < segments.Length; j++)
                    {
                        var segment = segments[j];
                        if (segment == null)
                        {
                            continue;
                        }

                        // Length is tested before direction, and with strict greater-than, so the
                        // first of several equally long segments across all curves wins. Direction
                        // is the end-minus-start chord flattened to Z = 0, so an arc contributes
                        // its chord direction while being ranked by its arc length.
                        var segmentLength = segment.GetLength();
                        if (segmentLength <= bestSegmentLength)
                        {
                            continue;
                        }

                        var direction = segment.PointAtEnd - segment.PointAtStart;
                        direction.Z = 0.0;
                        if (!direction.IsValid || direction.IsTiny())
                        {
                            continue;
                        }

                        bestSegmentLength = segmentLength;
                        xAxis = direction;
                    }
                }
            }

            // Edge fallback. Edges within the document angle tolerance of straight up or down are
            // skipped, and the rest are ranked by chord length. For a box, this means a horizontal
            // base or top edge is chosen, never a vertical side edge.
            if (!xAxis.IsValid || xAxis.IsTiny())
            {
                var edges = lowestBottomBrep?.Edges;
                if (edges != null)
                {
                    bestSegmentLength = 0.0;
                    foreach (BrepEdge edge in edges)
                    {
                        var direction = edge.PointAtEnd - edge.PointAtStart;
                        if (Vector3d.VectorAngle(Vector3d.ZAxis, direction) < modelAngleTolerance
                            || Vector3d.VectorAngle(-Vector3d.ZAxis, direction) < modelAngleTolerance)
                        {
                            continue;
                        }

                        var line = new Line(edge.PointAtStart, edge.PointAtEnd);
                        if (line.Length > bestSegmentLength)
                        {
                            var planDirection = line.Direction;
                            planDirection.Z = 0.0;
                            // A chord that is nearly vertical but outside the angle tolerance can
                            // still flatten to a tiny vector. It is rejected here so it cannot
                            // become the X axis.
                            if (!planDirection.IsValid || planDirection.IsTiny())
                            {
                                continue;
                            }

                            bestSegmentLength = line.Length;
                            xAxis = planDirection;
                        }
                    }
                }
            }

            if (!xAxis.IsValid || xAxis.IsTiny())
            {
                xAxis = Vector3d.XAxis;
            }

            xAxis.Unitize();
            var yAxis = Vector3d.CrossProduct(xAxis, Vector3d.ZAxis);
            if (!yAxis.IsValid || yAxis.IsTiny())
            {
                yAxis = Vector3d.YAxis;
            }

            yAxis.Unitize();

            // Use the bottom-most vertices of the lowest floor Brep for a deterministic split point.
            var vertices = lowestBottomBrep?.Vertices?.Select(x => x.Location).Where(p => p.IsValid).ToList()
                           ?? new List<Point3d>();
            // Keeps up to four vertices (at least one) with the smallest projection on X, then
            // picks the single smallest of those along Y. Z plays no part. Example: a box spanning
            // 0–10 × 0–5 × 0–3 with X = world X. The four x = 0 vertices survive. Y = (0,−1,0)
            // ranks y = 5 lowest, which leaves the z = 0 and z = 3 vertices tied, and the stable
            // sort keeps whichever comes first in the brep's vertex order.
            var candidates = SmallestPointsInDirection(
                SmallestPointsInDirection(vertices, xAxis, Math.Min(4, Math.Max(1, vertices.Count))),
                yAxis,
                1);

            if (candidates.Count > 0)
            {
                SplitPoint = candidates[0];
            }
            else
            {
                SplitPoint = reference;
            }

            _basePlane = new Plane(reference, xAxis, yAxis);
            return _basePlane;
        }

        /// <summary>
        /// Ranks points by their dot product with the unitised direction, sorts ascending (ties
        /// keep input order) and takes up to k. The result is empty for null points, k ≤ 0, or an
        /// invalid or zero direction. Example: points (0,0,0), (2,0,0) and (1,0,0) with direction
        /// (2,0,0) and k = 2 give (0,0,0) then (1,0,0). Unitize only changes the local copy of the
        /// vector struct.
        /// </summary>
        public static List<Point3d> SmallestPointsInDirection(List<Point3d> points, Vector3d direction, int k = 4)
        {
            var result = new List<Point3d>();
            if (points == null || k <= 0)
            {
                return result;
            }

            if (!direction.IsValid || direction.IsZero)
            {
                return result;
            }

            direction.Unitize();
            var sorted = points
                .Select(pt => new { Pt = pt, Dot = pt.X * direction.X + pt.Y * direction.Y + pt.Z * direction.Z })
                .OrderBy(x => x.Dot)
                .Take(k)
                .Select(x => x.Pt);
            result.AddRange(sorted);

            return result;
        }
        /// <summary>
        /// availableTags is not read, so callers always receive an empty list.
        /// </summary>
        public List<string> GetMissingFloorAssignmentTagKeys(IEnumerable<BuildingFloorTagDefinition> availableTags)
        {
            // REM: Floor assignments are authored directly on floor indices and no longer depend on named floor tags.
            return new List<string>();
        }
        /// <summary>
        /// renameMap is not read and the result is always false, meaning nothing was rewritten.
        /// </summary>
        public bool RewireFloorAssignmentTagReferences(IReadOnlyDictionary<string, string> renameMap)
        {
            // REM: There are no longer any permanent tag references for rename rewiring to maintain.
            return false;
        }

        /// <summary>
        /// Serialises assignments, dropping nulls and any with non-positive height. Height is
        /// converted to millimetres, and FloorIds are stored explicitly, sorted and deduplicated,
        /// even when a spec exists. Only these three save-data members are set. Null input yields
        /// an empty list.
        /// </summary>
        public static List<MassingFloorAssignmentSaveData> FloorAssignmentsToSaveData(IEnumerable<MassingFloorAssignment> assignments)
        {
            return assignments?
                .Where(static x => x != null && x.Height > 0.0)
                .Select(static x => new MassingFloorAssignmentSaveData
                {
                    IndexSetSpec = x.IndexSetSpec,
                    FloorIds = ResolveExplicitFloorIds(x),
                    Height = DocumentUnitUtils.ConvertActiveDocumentUnitsToMillimeters(x.Height)
                })
                .ToList() ?? new List<MassingFloorAssignmentSaveData>();
        }
        /// <summary>
        /// Rebuilds assignments from save data, converting height back from millimetres through
        /// ResolveSavedHeight. Entries whose height still comes out non-positive are discarded.
        /// StartOffset is clamped to at least 0, and EndOffset is raised to at least the saved
        /// StartOffset. Saved floor ids are deduplicated and sorted into ResolvedFloorIds.
        /// </summary>
        public static List<MassingFloorAssignment> FloorAssignmentsFromSaveData(IEnumerable<MassingFloorAssignmentSaveData> assignments)
        {
            return assignments?
                .Where(static x => x != null)
                .Select(static x => new MassingFloorAssignment
                {
                    IndexSetSpec = ResolveSavedIndexSetSpec(x),
                    Height = ResolveSavedHeight(x),
                    StartOffset = Math.Max(0, x.StartOffset),
                    EndOffset = Math.Max(x.StartOffset, x.EndOffset)
                    ,
                    TagKey = x.TagKey ?? string.Empty,
                    ResolvedFloorIds = x.FloorIds?.Distinct().OrderBy(static id => id).ToList() ?? new List<int>()
                })
                .Where(static x => x.Height > 0.0)
                .ToList() ?? new List<MassingFloorAssignment>();
        }

        /// <summary>
        /// Spec priority: a non-blank saved spec is used as is. Otherwise saved floor ids are
        /// joined, so [3,1,3] becomes "1,3". Otherwise a range is built from the offsets.
        /// </summary>
        private static string ResolveSavedIndexSetSpec(MassingFloorAssignmentSaveData saveData)
        {
            if (saveData == null)
            {
                return string.Empty;
            }

            if (!string.IsNullOrWhiteSpace(saveData.IndexSetSpec))
            {
                return saveData.IndexSetSpec;
            }

            if (saveData.FloorIds != null && saveData.FloorIds.Count > 0)
            {
                var floorIds = saveData.FloorIds.Distinct().OrderBy(static id => id).ToList();
                return string.Join(",", floorIds);
            }

            return BuildLegacyRangeSpec(saveData.StartOffset, saveData.EndOffset);
        }

        /// <summary>
        /// Clamps start to at least 0 and end to at least start. Examples: (2,5) → "2-5", (4,4) →
        /// "4", (−3,1) → "0-1", (5,2) → "5".
        /// </summary>
        private static string BuildLegacyRangeSpec(int startOffset, int endOffset)
        {
            var normalizedStart = Math.Max(0, startOffset);
            var normalizedEnd = Math.Max(normalizedStart, endOffset);
            return normalizedStart == normalizedEnd
                ? normalizedStart.ToString()
                : $"{normalizedStart}-{normalizedEnd}";
        }

        /// <summary>
        /// A positive saved height wins after conversion from millimetres. Otherwise a "Lobby" or
        /// "Mechanical" tag key (any case) maps to 6000 mm, any other non-blank tag to 3000 mm, and
        /// a blank tag to 0. A result of 0 makes FloorAssignmentsFromSaveData drop the entry.
        /// </summary>
        private static double ResolveSavedHeight(MassingFloorAssignmentSaveData saveData)
        {
            if (saveData == null)
            {
                return 0.0;
            }

            if (saveData.Height > 0.0)
            {
                return DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits(saveData.Height);
            }

            if (string.Equals(saveData.TagKey, "Lobby", StringComparison.OrdinalIgnoreCase)
                || string.Equals(saveData.TagKey, "Mechanical", StringComparison.OrdinalIgnoreCase))
            {
                return DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits(6000.0);
            }

            return string.IsNullOrWhiteSpace(saveData.TagKey)
                ? 0.0
                : DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits(3000.0);
        }

        /// <summary>
        /// Already-resolved ids take priority. Otherwise the spec is parsed through a temporary
        /// IndexSetParameter bounded to 0–10000, and whatever list it yields is deduplicated and
        /// sorted. If the value is not a List&lt;int&gt;, the result is empty.
        /// </summary>
        private static List<int> ResolveExplicitFloorIds(MassingFloorAssignment assignment)
        {
            if (assignment?.ResolvedFloorIds != null && assignment.ResolvedFloorIds.Count > 0)
            {
                return assignment.ResolvedFloorIds.Distinct().OrderBy(static id => id).ToList();
            }

            var template = new IndexSetParameter(
                name: "indexSet",
                label: "Index Set",
                description: string.Empty,
                parent: assignment,
                defaultSpec: string.Empty,
                min: 0,
                max: 10000);
            template.SetValue(assignment?.IndexSetSpec ?? string.Empty);
            return (template.GetValue() as List<int> ?? new List<int>()).Distinct().OrderBy(static id => id).ToList();
        }

        /// <summary>
        /// Produces one plane per boundary between bands, so N canonical bands give N − 1 planes at
        /// each band's TopZ except the last one's. Each plane sits at the base-plane origin's X and
        /// Y with the base-plane axes. The result is empty when the plane is invalid, there is no
        /// current geometry, or the storey height is not positive.
        /// </summary>
        public List<Plane> GetFloorPlanes()
        {
            var planes = new List<Plane>();
            var standardStoreyHeight = GetEffectiveStandardStoreyHeight();
            if (!BasePlane.IsValid || CurrentBreps.Count == 0 || standardStoreyHeight <= 0.0)
            {
                return planes;
            }

            var floorBands = GetCanonicalFloorBandsForBreps(CurrentBreps);
            for (int i = 0; i < floorBands.Count - 1; i++)
            {
                var topZ = floorBands[i].TopZ;
                var point = new Point3d(BasePlane.Origin.X, BasePlane.Origin.Y, topZ);
                planes.Add(new Plane(point, BasePlane.XAxis, BasePlane.YAxis));
            }

            return planes;
        }
        public List<FloorBand> GetCanonicalFloorBands()
        {
            return GetCanonicalFloorBandsForBreps(CurrentBreps);
        }
        /// <summary>
        /// A positive storey-count override applies only when the override flag is on, and then no
        /// bands are built. Otherwise bands built from the current geometry are counted, excluding
        /// those of Mechanical kind.
        /// </summary>
        public int GetEffectiveFloorCountExcludingMechanical()
        {
            var overrideCount = UseStoreyHeightOverride && OverrideStoreyCount > 0 ? OverrideStoreyCount : 0;
            if (overrideCount > 0)
            {
                return overrideCount;
            }

            var floorBands = GetCanonicalFloorBands() ?? new List<FloorBand>();
            if (floorBands.Count == 0)
            {
                return 0;
            }

            return floorBands.Count(x => x != null && x.Kind != FloorBandKind.Mechanical);
        }
        /// <summary>
        /// Converts a floor count to the highest zero-based index. Both a single floor and no
        /// floors give 0.
        /// </summary>
        public int GetMaxSelectableFloorIndexExcludingMechanical()
        {
            var count = GetEffectiveFloorCountExcludingMechanical();
            if (count <= 0)
            {
                return 0;
            }

            return count - 1;
        }
        public List<Brep> GetCanonicalFloorBreps()
        {
            return SplitBrepsByCanonicalFloors(CurrentBreps);
        }

        /// <summary>
        /// Cuts every brep with horizontal planes at each band top except the last band's, then
        /// caps the cut openings. Each piece is assigned to the band containing its centre Z. The
        /// pieces of each band are unioned into one floor solid where possible, and every output is
        /// stamped with its floor id and podium-top flag. Output follows the order of the band
        /// list. A floor whose union yields no valid brep contributes nothing.
        /// </summary>
        public List<Brep> SplitBrepsByCanonicalFloors(IEnumerable<Brep> sourceBreps)
        {
            var breps = sourceBreps?.Where(static x => x != null).ToList() ?? new List<Brep>();
            var floorBands = BuildCanonicalFloorBandsForBreps(breps, out var podiumTopFloorIndex);
            if (floorBands.Count == 0 || breps.Count == 0)
            {
                return new List<Brep>();
            }

            // Reads the active document directly, so an open document is required here, unlike
            // elsewhere in the class where a fallback tolerance is used.
            var tolerance = RhinoDoc.ActiveDoc.ModelAbsoluteTolerance;
            var splitPlanes = floorBands.Take(Math.Max(0, floorBands.Count - 1)).Select(x =>
                new Plane(new Point3d(BasePlane.Origin.X, BasePlane.Origin.Y, x.TopZ), BasePlane.XAxis, BasePlane.YAxis)).ToList();
            var splitParts = new List<Brep>();

            for (int i = 0; i < breps.Count; i++)
            {
                var brep = breps[i];
                if (brep == null)
                {
                    continue;
                }

                var bbox = brep.GetBoundingBox(true);
                var minZ = bbox.Min.Z - tolerance;
                var maxZ = bbox.Max.Z + tolerance;
                var cuttingBreps = new List<Brep>();
                // ±10,000,000 document units, so each planar cutter extends far beyond any brep in
                // plan.
                var infiniteInterval = new Interval(-10000000.0, 10000000.0);

                for (int j = 0; j < splitPlanes.Count; j++)
                {
                    var plane = splitPlanes[j];
                    // Only planes within the brep's Z extent, widened by tolerance, become
                    // cutters. A brep lying inside a single band is passed through as a duplicate
                    // without a Split call.
                    if (plane.OriginZ < minZ || plane.OriginZ > maxZ)
                    {
                        continue;
                    }

                    // Degree 1 with a 2×2 grid of control points gives a single flat rectangular
                    // patch on the plane.
                    var cutter = NurbsSurface.CreateFromPlane(plane, infiniteInterval, infiniteInterval, 1, 1, 2, 2)?.ToBrep();
                    if (cutter != null)
                    {
                        cuttingBreps.Add(cutter);
                    }
                }

                if (cuttingBreps.Count == 0)
                {
                    splitParts.Add(brep.DuplicateBrep());
                    continue;
                }

                // If Split returns nothing, the whole brep is kept as one piece and later lands in
                // the band containing its centre.
                var parts = brep.Split(cuttingBreps, tolerance);
                if (parts == null || parts.Length == 0)
                {
                    splitParts.Add(brep.DuplicateBrep());
                    continue;
                }

                for (int j = 0; j < parts.Length; j++)
                {
                    var part = parts[j];
                    // CapPlanarHoles returns null when capping fails, and the uncapped piece is
                    // used instead.
                    var cappedPart = part.CapPlanarHoles(tolerance);
                    splitParts.Add(cappedPart ?? part);
                }
            }

            var groupedByFloorId = new Dictionary<int, List<Brep>>();
            for (int i = 0; i < splitParts.Count; i++)
            {
                var brep = splitParts[i];
                if (brep == null)
                {
                    continue;
                }

                var bbox = brep.GetBoundingBox(true);
                // Pieces no taller than tolerance are slivers left where a cut plane touched a
                // face. They are dropped rather than assigned to a floor.
                if (bbox.Max.Z - bbox.Min.Z <= tolerance)
                {
                    continue;
                }

                // Tests each band with its range widened by tolerance, and the first match in band
                // order wins. Example: bands 0–3 and 3–6 with a piece from 0 to 3 give a centre of
                // 1.5, so the piece goes to the first band. Pieces outside every band are
                // discarded.
                var centerZ = (bbox.Min.Z + bbox.Max.Z) * 0.5;
                var floorId = floorBands
                    .Where(x => centerZ >= x.BottomZ - tolerance && centerZ <= x.TopZ + tolerance)
                    .Select(x => (int?)x.FloorId)
                    .FirstOrDefault();
                if (!floorId.HasValue)
                {
                    continue;
                }

                if (!groupedByFloorId.TryGetValue(floorId.Value, out var floorBreps))
                {
                    floorBreps = new List<Brep>();
                    groupedByFloorId[floorId.Value] = floorBreps;
                }

                floorBreps.Add(brep);
            }

            var unionBreps = new List<Brep>();
            var unionTrace = string.Equals(Environment.GetEnvironmentVariable("GARRIZO_MASSING_UNION_TRACE"), "1", StringComparison.OrdinalIgnoreCase);
            var docAbsoluteTolerance = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? RhinoMath.SqrtEpsilon;
            // Tolerance ladder for the union retries. With a document tolerance of 0.01 the three
            // tolerances are 0.01, 0.1 and 0.5. Each is at least as large as the previous one, and
            // the first is never below SqrtEpsilon.
            var unionTolerance1 = Math.Max(docAbsoluteTolerance, RhinoMath.SqrtEpsilon);
            var unionTolerance2 = Math.Max(docAbsoluteTolerance * 10.0, unionTolerance1);
            var unionTolerance3 = Math.Max(docAbsoluteTolerance * 50.0, unionTolerance2);
            for (int i = 0; i < floorBands.Count; i++)
            {
                var floorId = floorBands[i].FloorId;
                var isPodiumTopFloor = podiumTopFloorIndex.HasValue && floorId == podiumTopFloorIndex.Value;
                if (!groupedByFloorId.TryGetValue(floorId, out var floorBreps) || floorBreps.Count == 0)
                {
                    continue;
                }

                var validFloorBreps = floorBreps.Where(static x => x != null).ToList();
                Brep[] unionResult = null;
                if (validFloorBreps.Count > 0)
                {
                    unionResult = Brep.CreateBooleanUnion(validFloorBreps, unionTolerance1);
                    if (unionResult == null || unionResult.Length == 0)
                    {
                        unionResult = Brep.CreateBooleanUnion(validFloorBreps, unionTolerance2);
                    }
                    if (unionResult == null || unionResult.Length == 0)
                    {
                        unionResult = Brep.CreateBooleanUnion(validFloorBreps, unionTolerance3);
                    }
                }

                if (unionResult == null || unionResult.Length == 0)
                {
                    // If all three unions fail, the pieces are joined at the middle tolerance.
                    // Joining only connects matching edges and does not resolve overlaps.
                    var joined = Brep.JoinBreps(validFloorBreps, unionTolerance2);
                    if (joined != null && joined.Length > 0)
                    {
                        unionResult = joined;
                    }
                }

                if (unionResult == null || unionResult.Length == 0)
                {
                    // Tracing runs only when GARRIZO_MASSING_UNION_TRACE is set to "1".
                    if (unionTrace)
                    {
                        AppendFloorUnionTrace($"[GarriZo][Massing][FloorUnion] floor={floorId} mode=fallback_duplicates input={validFloorBreps.Count}");
                    }
                    // Last resort: the floor keeps its separate pieces as duplicates, each stamped
                    // with the same floor id. One floor can then be represented by several breps
                    // in the output.
                    var fallbackDuplicates = floorBreps
                        .Where(static x => x != null)
                        .Select(static x => x.DuplicateBrep())
                        .ToList();
                    for (int j = 0; j < fallbackDuplicates.Count; j++)
                    {
                        StampSplitMetadata(fallbackDuplicates[j], floorId, isPodiumTopFloor);
                    }

                    unionBreps.AddRange(fallbackDuplicates);
                    continue;
                }

                var validUnionBreps = unionResult.Where(static x => x != null && x.IsValid).ToList();
                if (unionTrace)
                {
                    AppendFloorUnionTrace($"[GarriZo][Massing][FloorUnion] floor={floorId} input={validFloorBreps.Count} unionOut={validUnionBreps.Count} tol1={unionTolerance1:F6} tol2={unionTolerance2:F6} tol3={unionTolerance3:F6}");
                }

                for (int j = 0; j < validUnionBreps.Count; j++)
                {
                    var brep = validUnionBreps[j];
                    // MergeCoplanarFaces modifies the union result in place. Every surviving brep
                    // is then stamped, so the podium-top lookups can find it later by its user
                    // strings.
                    brep.MergeCoplanarFaces(unionTolerance2);
                    StampSplitMetadata(brep, floorId, isPodiumTopFloor);
                    unionBreps.Add(brep);
                }
            }

            return unionBreps;
        }

        private List<FloorBand> GetCanonicalFloorBandsForBreps(IEnumerable<Brep> sourceBreps)
        {
            return BuildCanonicalFloorBandsForBreps(sourceBreps, out _);
        }

        /// <summary>
        /// Builds bands in two passes on a clone of the building floor system, so overriding
        /// DefaultFloorHeight with the effective storey height does not change the shared system.
        /// The first pass, with no symbol resolver and no podium index, locates the podium-top
        /// floor, unless a frozen index replaces that result. The second pass uses that index and
        /// resolves tokens against these breps. The Z extent is the combined minimum and maximum of
        /// the brep bounding boxes.
        /// </summary>
        private List<FloorBand> BuildCanonicalFloorBandsForBreps(IEnumerable<Brep> sourceBreps, out int? podiumTopFloorIndexUsed)
        {
            var floorBands = new List<FloorBand>();
            podiumTopFloorIndexUsed = null;
            var breps = sourceBreps?.Where(static x => x != null).ToList() ?? new List<Brep>();
            var standardStoreyHeight = GetEffectiveStandardStoreyHeight();
            if (!BasePlane.IsValid || breps.Count == 0 || standardStoreyHeight <= 0.0)
            {
                return floorBands;
            }

            var minZ = double.MaxValue;
            var maxZ = double.MinValue;
            for (int i = 0; i < breps.Count; i++)
            {
                var bbox = breps[i].GetBoundingBox(true);
                minZ = Math.Min(minZ, bbox.Min.Z);
                maxZ = Math.Max(maxZ, bbox.Max.Z);
            }

            var floorSystem = Building?.FloorSystem;
            if (floorSystem == null)
            {
                return floorBands;
            }

            var floorSystemClone = floorSystem.Clone();
            floorSystemClone.DefaultFloorHeight = standardStoreyHeight;
            var totalHeight = maxZ - minZ;
            var assignments = FloorAssignments;
            var isDoubleHeightLobby = DoubleHeightLobby;
            var preferDoubleHeightMechanical = false;
            var isTowerContext = this is TowerMassing;
            var allowLooseOnlyFallback = false;
            // By position, isTowerContext fills the reserveTopBand parameter and
            // allowLooseOnlyFallback fills applyCustomHeightDeltaToTotalHeight, the names used in
            // the named call in BuildBaselineFloorBandsForPodiumTopResolution.
            var initialFloorBands = floorSystemClone.BuildFloorBands(
                                        minZ,
                                        totalHeight,
                                        assignments,
                                        isDoubleHeightLobby,
                                        preferDoubleHeightMechanical,
                                        isTowerContext,
                                        allowLooseOnlyFallback,
                                        podiumTopFloorIndex: null,
                                        indexSetSymbolResolver: null,
                                        tolerance: 0.000001)
                                    ?? floorBands;
            // The first pass still runs when an index is frozen, but its result is ignored. This
            // keeps the podium floor fixed across all operations of one solve.
            var podiumTopFloorIndex = _frozenPodiumTopFloorIndexForSolve
                                     ?? ResolvePodiumTopFloorIndexFromBands(initialFloorBands);
            podiumTopFloorIndexUsed = podiumTopFloorIndex;

            return floorSystemClone.BuildFloorBands(
                       minZ,
                       totalHeight,
                       FloorAssignments,
                       DoubleHeightLobby,
                       preferDoubleHeightMechanical,
                       isTowerContext,
                       allowLooseOnlyFallback,
                       podiumTopFloorIndex: podiumTopFloorIndex,
                       indexSetSymbolResolver: token => ResolveIndexSetSymbolToken(token, breps),
                       tolerance: 0.000001)
                   ?? floorBands;
        }

        /// <summary>
        /// Not cached. Every read splits, unions and stamps CurrentBreps again.
        /// </summary>
        public List<Brep> FloorBreps => GetCanonicalFloorBreps();

        public double FloorHeight => Building.FloorHeight; // REM: The building-level floor height remains the shared default for storey splitting and assignment resolution.
        /// <summary>
        /// Appends one timestamped line. The log goes next to the E2E report when
        /// GARRIZO_E2E_REPORT_PATH is set, otherwise to the temp folder, and any I/O exception is
        /// swallowed.
        /// </summary>
        private static void AppendFloorUnionTrace(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                return;
            }

            try
            {
                var reportPath = Environment.GetEnvironmentVariable("GARRIZO_E2E_REPORT_PATH");
                string profileDir = null;
                if (!string.IsNullOrWhiteSpace(reportPath))
                {
                    profileDir = System.IO.Path.GetDirectoryName(reportPath);
                }

                string logPath;
                if (!string.IsNullOrWhiteSpace(profileDir))
                {
                    logPath = System.IO.Path.Combine(profileDir, "massing-floor-union.log");
                }
                else
                {
                    logPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "GarriZo-massing-floor-union.log");
                }

                System.IO.File.AppendAllText(logPath, $"{DateTime.Now:O} {message}{Environment.NewLine}");
            }
            catch
            {
                // REM: diagnostics must not impact solve output
            }
        }
        /// <summary>
        /// The override height applies when the flag is on and the height is positive. Unlike
        /// ResolveInputOverrideTargetHeight, it does not also require a storey count. Otherwise the
        /// building's FloorHeight is used.
        /// </summary>
        public double GetEffectiveStandardStoreyHeight()
        {
            if (UseStoreyHeightOverride && StandardStoreyHeight > 0.0)
            {
                return StandardStoreyHeight;
            }

            return FloorHeight;
        }
        /// <summary>
        /// Returns duplicates scaled only along world Z about the combined bounding-box minimum, so
        /// the base stays where it is. Example: current height 9 and target 12 give a Z scale of
        /// 1.333. The target comes from the overrides, then from floor assignments. If both give 0,
        /// or the geometry is flat, the duplicates are returned unscaled.
        /// </summary>
        public List<Brep> ApplyInputHeightOverride(IEnumerable<Brep> sourceBreps)
        {
            var scaledBreps = sourceBreps?.Where(static x => x != null).Select(static x => x.DuplicateBrep()).ToList() ?? new List<Brep>();
            var targetHeight = ResolveInputOverrideTargetHeight();
            if (scaledBreps.Count == 0)
            {
                return scaledBreps;
            }

            var bbox = BoundingBox.Empty;
            for (int i = 0; i < scaledBreps.Count; i++)
            {
                bbox.Union(scaledBreps[i].GetBoundingBox(true));
            }

            var currentHeight = bbox.Max.Z - bbox.Min.Z;
            if (currentHeight <= 0.0)
            {
                return scaledBreps;
            }
            if (targetHeight <= 0.0)
            {
                targetHeight = ResolveNonOverrideTargetHeightFromAssignments(currentHeight);
            }
            if (targetHeight <= 0.0)
            {
                return scaledBreps;
            }

            var scale = targetHeight / currentHeight;
            var scaleTransform = Transform.Scale(new Plane(bbox.Min, Vector3d.ZAxis), 1.0, 1.0, scale);
            for (int i = 0; i < scaledBreps.Count; i++)
            {
                scaledBreps[i].Transform(scaleTransform);
            }

            return scaledBreps;
        }

        /// <summary>
        /// With a full storey override: base = (count, plus one for towers) × storey height. Each
        /// index named by an assignment adds (assigned − standard) height, with the standard
        /// doubled at index 0 when DoubleHeightLobby is on. Example, non-tower: 10 storeys × 3.0 =
        /// 30, and an assignment "0" with height 6 gives 33, or 30 with a double-height lobby. A
        /// later assignment for the same index replaces an earlier one. The result is never below
        /// one storey. Returns 0 when no override applies.
        /// </summary>
        public double ResolveInputOverrideTargetHeight()
        {
            if (UseStoreyHeightOverride && OverrideStoreyCount > 0 && StandardStoreyHeight > 0.0)
            {
                var isTower = this is TowerMassing;
                var baseHeight = (OverrideStoreyCount + (isTower ? 1 : 0)) * StandardStoreyHeight;
                var overriddenIndexHeights = new Dictionary<int, double>();
                // The highest assignable index is count − 1 for non-towers, but count for towers,
                // because a tower carries one extra storey in its base height.
                var maxIndex = Math.Max(0, OverrideStoreyCount + (isTower ? 0 : -1));
                var validAssignments = (FloorAssignments ?? new List<MassingFloorAssignment>())
                    .Where(static x => x != null && x.Height > 0.0)
                    .ToList();
                for (var j = 0; j < validAssignments.Count; j++)
                {
                    var assignment = validAssignments[j];
                    // A spec naming "last" sets the top storey only, as the floor bands read it.
                    if (UsesLastToken(assignment.IndexSetSpec))
                    {
                        overriddenIndexHeights[maxIndex] = assignment.Height;
                        continue;
                    }
                    var template = new IndexSetParameter(
                        name: "indexSet",
                        label: "Index Set",
                        description: string.Empty,
                        parent: this,
                        defaultSpec: string.Empty,
                        min: 0,
                        max: maxIndex);
                    template.SetValue(assignment.IndexSetSpec ?? string.Empty);
                    var indices = (template.GetValue() as List<int>) ?? new List<int>();
                    for (var k = 0; k < indices.Count; k++)
                    {
                        overriddenIndexHeights[indices[k]] = assignment.Height;
                    }
                }

                var overrideDelta = 0.0;
                foreach (var entry in overriddenIndexHeights)
                {
                    var standardStoreyHeight = (entry.Key == 0 && DoubleHeightLobby)
                        ? (StandardStoreyHeight * 2.0)
                        : StandardStoreyHeight;
                    overrideDelta += entry.Value - standardStoreyHeight;
                }

                // Returned when the storey override is active, so InputGeometryHeightOverride is
                // only considered when that override is off or incomplete.
                return Math.Max(StandardStoreyHeight, baseHeight + overrideDelta);
            }

            if (UseInputGeometryHeightOverride && InputGeometryHeightOverride > 0.0)
            {
                return InputGeometryHeightOverride;
            }

            return 0.0;
        }

        /// <summary>
        /// Without the storey override, infers the storey count from the geometry height, rounded
        /// half away from zero and at least 1. Example: 31.0 / 3.0 = 10.33 gives 10 storeys, so for
        /// a non-tower the top index is 9 and for a tower 8. Assignment deltas are then added to
        /// storeys × standard. Returns 0 when the override is on, the height or standard is not
        /// positive, or there are no positive assignments, and callers then leave the geometry as
        /// it is.
        /// </summary>
        private double ResolveNonOverrideTargetHeightFromAssignments(double currentHeight)
        {
            if (UseStoreyHeightOverride || currentHeight <= 0.0)
            {
                return 0.0;
            }

            var standardStoreyHeight = GetEffectiveStandardStoreyHeight();
            if (standardStoreyHeight <= 0.0)
            {
                return 0.0;
            }

            var validAssignments = (FloorAssignments ?? new List<MassingFloorAssignment>())
                .Where(static x => x != null && x.Height > 0.0)
                .ToList();
            if (validAssignments.Count == 0)
            {
                return 0.0;
            }

            var totalStoreys = Math.Max(1, (int)Math.Round(currentHeight / standardStoreyHeight, MidpointRounding.AwayFromZero));
            var isTower = this is TowerMassing;
            var storeyCountWithoutPodiumMech = Math.Max(0, totalStoreys - (isTower ? 1 : 0));
            var maximumFloorIndex = Math.Max(0, storeyCountWithoutPodiumMech - 1);
            var overriddenIndexHeights = new Dictionary<int, double>();
            var usesLastTokenHeight = 0.0;
            var hasUsesLastTokenHeight = false;
            for (var j = 0; j < validAssignments.Count; j++)
            {
                var assignment = validAssignments[j];
                // Specs containing "last" are kept apart from the per-index map. Only the last
                // such assignment counts, and its delta is never doubled for the lobby. An
                // assignment naming the top index explicitly is counted in addition to it.
                if (UsesLastToken(assignment.IndexSetSpec))
                {
                    usesLastTokenHeight = assignment.Height;
                    hasUsesLastTokenHeight = true;
                    continue;
                }

                var template = new IndexSetParameter(
                    name: "indexSet",
                    label: "Index Set",
                    description: string.Empty,
                    parent: this,
                    defaultSpec: string.Empty,
                    min: 0,
                    max: maximumFloorIndex);
                template.SetValue(assignment.IndexSetSpec ?? string.Empty);
                var indices = (template.GetValue() as List<int>) ?? new List<int>();
                for (var k = 0; k < indices.Count; k++)
                {
                    overriddenIndexHeights[indices[k]] = assignment.Height;
                }
            }

            var overrideDelta = 0.0;
            foreach (var entry in overriddenIndexHeights)
            {
                var standardHeight = (entry.Key == 0 && DoubleHeightLobby)
                    ? (standardStoreyHeight * 2.0)
                    : standardStoreyHeight;
                overrideDelta += entry.Value - standardHeight;
            }

            if (hasUsesLastTokenHeight)
            {
                // Example, non-tower, height 30, standard 3: 10 storeys, base 30. An assignment
                // "0" at 4.5 adds 1.5 and a "last" assignment at 4 adds 1, so the target is 32.5.
                overrideDelta += usesLastTokenHeight - standardStoreyHeight;
            }

            var derivedBaseHeight = totalStoreys * standardStoreyHeight;
            return Math.Max(standardStoreyHeight, derivedBaseHeight + overrideDelta);
        }

        /// <summary>
        /// Substring test, case-insensitive, so "0,LAST" or any spec containing those letters
        /// counts as a last-storey spec as a whole.
        /// </summary>
        private static bool UsesLastToken(string spec)
        {
            if (string.IsNullOrWhiteSpace(spec))
            {
                return false;
            }

            return spec.IndexOf("last", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// "PodiumTop" (any case) is the only recognised token. When breps are supplied it resolves
        /// to a brep position, preferring the frozen value. Without breps it resolves to a floor
        /// index computed from CurrentBreps. Every other token yields null.
        /// </summary>
        public int? ResolveIndexSetSymbolToken(string token, IEnumerable<Brep> sourceBreps = null)
        {
            if (string.IsNullOrWhiteSpace(token))
            {
                return null;
            }

            if (string.Equals(token, "PodiumTop", StringComparison.OrdinalIgnoreCase))
            {
                if (sourceBreps != null)
                {
                    if (_frozenPodiumTopBrepIndexForSolve.HasValue)
                    {
                        return _frozenPodiumTopBrepIndexForSolve;
                    }

                    return ResolvePodiumTopBrepIndexForBreps(sourceBreps);
                }

                return ResolvePodiumTopFloorIndexForBreps(sourceBreps);
            }

            return null;
        }

        /// <summary>
        /// Tower massings only. The first brep with a podium-top stamp wins. Next is a brep stamped
        /// with the podium-top floor id from the current bands. Last is the first brep whose bottom
        /// lies within that band (from its BottomZ minus tolerance to just below its TopZ minus
        /// tolerance) and which rises above the band's BottomZ. A null argument falls back to
        /// CurrentBreps.
        /// </summary>
        public int? ResolvePodiumTopBrepIndexForBreps(IEnumerable<Brep> sourceBreps = null)
        {
            if (!(this is TowerMassing))
            {
                return null;
            }

            var breps = sourceBreps?.Where(static x => x != null).ToList()
                      ?? CurrentBreps?.Where(static x => x != null).ToList()
                      ?? new List<Brep>();
            if (breps.Count == 0)
            {
                return null;
            }

            for (var i = 0; i < breps.Count; i++)
            {
                if (IsPodiumTopStamped(breps[i]))
                {
                    return i;
                }
            }

            var floorBands = BuildCanonicalFloorBandsForBreps(breps, out var podiumTopFloorIndex);
            if (!podiumTopFloorIndex.HasValue)
            {
                return null;
            }

            for (var i = 0; i < breps.Count; i++)
            {
                if (TryGetStampedFloorId(breps[i], out var stampedFloorId) && stampedFloorId == podiumTopFloorIndex.Value)
                {
                    return i;
                }
            }

            var targetFloorBand = (floorBands?.Where(static x => x != null).ToList() ?? new List<FloorBand>())
                .FirstOrDefault(x => x.FloorId == podiumTopFloorIndex.Value);
            if (targetFloorBand == null)
            {
                return null;
            }

            var tolerance = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.000001;
            for (var i = 0; i < breps.Count; i++)
            {
                var bbox = breps[i].GetBoundingBox(true);
                if (bbox.Min.Z >= targetFloorBand.BottomZ - tolerance &&
                    bbox.Min.Z < targetFloorBand.TopZ - tolerance &&
                    bbox.Max.Z > targetFloorBand.BottomZ + tolerance)
                {
                    return i;
                }
            }

            return null;
        }

        /// <summary>
        /// Tower massings only, with the frozen index taking priority. Breps are grouped into
        /// floors by bottom Z within tolerance, keeping each group's highest top. The groups are
        /// sorted by bottom, and the result is the position of the first floor that starts at or
        /// above the podium's highest point and reaches above it. Example: podium top 12 and floors
        /// 0–12, 12–15, 15–18 give 1. Null is returned when there is no podium geometry.
        /// </summary>
        public int? ResolvePodiumTopFloorIndexForBreps(IEnumerable<Brep> sourceBreps = null)
        {
            // REM: Tower-only: PodiumTop is resolved as tower-relative top floor index.
            if (!(this is TowerMassing))
            {
                return null;
            }

            if (_frozenPodiumTopFloorIndexForSolve.HasValue)
            {
                return _frozenPodiumTopFloorIndexForSolve;
            }

            var breps = sourceBreps?.Where(static x => x != null).ToList()
                      ?? CurrentBreps?.Where(static x => x != null).ToList()
                      ?? new List<Brep>();
            if (breps.Count == 0)
            {
                return null;
            }

            var podiumCurrentBreps = Building?.PodiumMassing?.CurrentBreps?.Where(static x => x != null).ToList()
                                  ?? new List<Brep>();
            if (podiumCurrentBreps.Count == 0)
            {
                return null;
            }

            var tolerance = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.000001;
            var podiumTopZ = podiumCurrentBreps
                .Select(x => x.GetBoundingBox(true).Max.Z)
                .Max();

            // Build floors in ascending Z order and match against podium top.
            var floorBottoms = new List<double>();
            var floorTops = new List<double>();
            for (var i = 0; i < breps.Count; i++)
            {
                var bbox = breps[i].GetBoundingBox(true);
                var bottom = bbox.Min.Z;
                var top = bbox.Max.Z;
                var existingIndex = IndexWithinTolerance(floorBottoms, bottom, tolerance);
                if (existingIndex < 0)
                {
                    floorBottoms.Add(bottom);
                    floorTops.Add(top);
                }
                else if (top > floorTops[existingIndex])
                {
                    floorTops[existingIndex] = top;
                }
            }

            var floors = floorBottoms
                .Select((bottom, index) => new { Bottom = bottom, Top = floorTops[index] })
                .OrderBy(x => x.Bottom)
                .ToList();

            for (var i = 0; i < floors.Count; i++)
            {
                if (floors[i].Bottom >= podiumTopZ - tolerance && floors[i].Top > podiumTopZ + tolerance)
                {
                    return i;
                }
            }

            return null;
        }

        /// <summary>
        /// Same podium test as ResolvePodiumTopFloorIndexForBreps, but applied to bands sorted by
        /// FloorId. It returns the band's FloorId rather than a list position.
        /// </summary>
        private int? ResolvePodiumTopFloorIndexFromBands(IEnumerable<FloorBand> floorBands)
        {
            if (!(this is TowerMassing))
            {
                return null;
            }

            var orderedBands = (floorBands?.Where(static x => x != null).ToList() ?? new List<FloorBand>())
                .OrderBy(static x => x.FloorId)
                .ToList();
            if (orderedBands.Count == 0)
            {
                return null;
            }

            var podiumCurrentBreps = Building?.PodiumMassing?.CurrentBreps?.Where(static x => x != null).ToList()
                                  ?? new List<Brep>();
            if (podiumCurrentBreps.Count == 0)
            {
                return null;
            }

            var tolerance = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.000001;
            var podiumTopZ = podiumCurrentBreps
                .Select(x => x.GetBoundingBox(true).Max.Z)
                .Max();

            for (var i = 0; i < orderedBands.Count; i++)
            {
                var band = orderedBands[i];
                if (band.BottomZ >= podiumTopZ - tolerance && band.TopZ > podiumTopZ + tolerance)
                {
                    return band.FloorId;
                }
            }

            return null;
        }

        /// <summary>
        /// Linear scan that returns the first value within tolerance, or −1. Grouping therefore
        /// depends on the order in which bottoms were first seen.
        /// </summary>
        private static int IndexWithinTolerance(List<double> values, double value, double tolerance)
        {
            for (var i = 0; i < values.Count; i++)
            {
                if (Math.Abs(values[i] - value) <= tolerance)
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Both keys are always written, so re-stamping overwrites a previous floor id and podium
        /// flag. "true" and "false" are the strings bool.TryParse accepts in IsPodiumTopStamped.
        /// </summary>
        private static void StampSplitMetadata(Brep brep, int floorId, bool isPodiumTopFloor)
        {
            if (brep == null)
            {
                return;
            }

            brep.SetUserString(FloorIdUserStringKey, floorId.ToString());
            brep.SetUserString(PodiumTopUserStringKey, isPodiumTopFloor ? "true" : "false");
        }

        private static bool TryGetStampedFloorId(Brep brep, out int floorId)
        {
            floorId = -1;
            if (brep == null)
            {
                return false;
            }

            // Yields false for a missing or non-numeric value, leaving floorId as int.TryParse
            // sets it on failure.
            return int.TryParse(brep.GetUserString(FloorIdUserStringKey), out floorId);
        }

        private static bool IsPodiumTopStamped(Brep brep)
        {
            if (brep == null)
            {
                return false;
            }

            var value = brep.GetUserString(PodiumTopUserStringKey);
            return bool.TryParse(value, out var parsed) && parsed;
        }

        /// <summary>
        /// Plan-curve massings rebuild their solids from the referenced curves. The target height
        /// comes from the overrides, or else from assignments applied to the height of the last
        /// committed CurrentBreps. A resulting 0 lets ResolveBrepsFromPlanReferences use its 3000
        /// mm default. If the curves yield no solids, InputBreps are used with the height override
        /// applied.
        /// </summary>
        internal List<Brep> ResolveInputBrepsForRebuild()
        {
            if (InputCurveGuids != null && InputCurveGuids.Count > 0)
            {
                var targetHeight = ResolveInputOverrideTargetHeight();
                if (targetHeight <= 0.0)
                {
                    var currentHeight = 0.0;
                    var sourceBreps = CurrentBreps?.Where(static x => x != null).ToList() ?? new List<Brep>();
                    if (sourceBreps.Count > 0)
                    {
                        var bbox = BoundingBox.Empty;
                        for (var i = 0; i < sourceBreps.Count; i++)
                        {
                            bbox.Union(sourceBreps[i].GetBoundingBox(true));
                        }

                        if (bbox.IsValid)
                        {
                            currentHeight = bbox.Max.Z - bbox.Min.Z;
                        }
                    }

                    targetHeight = ResolveNonOverrideTargetHeightFromAssignments(currentHeight);
                }

                var resolvedFromPlanReferences = ResolveBrepsFromPlanReferences(InputCurveGuids, targetHeight);
                if (resolvedFromPlanReferences.Count > 0)
                {
                    return resolvedFromPlanReferences;
                }
            }

            return ApplyInputHeightOverride(InputBreps);
        }

        /// <summary>
        /// Needs an active document. Only valid, closed, planar curves among the distinct non-empty
        /// guids are used. Each is extruded straight up along world Z by the target height from
        /// where it lies, whatever the curve plane's orientation, and capped. A non-positive target
        /// becomes 3000 mm. Curves that fail every construction are skipped, so fewer solids than
        /// curves may be returned.
        /// </summary>
        public static List<Brep> ResolveBrepsFromPlanReferences(IEnumerable<Guid> curveGuids, double targetHeight)
        {
            var resolved = new List<Brep>();
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null)
            {
                return resolved;
            }

            var guids = curveGuids?
                .Where(x => x != Guid.Empty)
                .Distinct()
                .ToList() ?? new List<Guid>();
            if (guids.Count == 0)
            {
                return resolved;
            }

            var sourceCurves = new List<Curve>();
            var planeTolerance = Math.Max(doc.ModelAbsoluteTolerance, RhinoMath.SqrtEpsilon);
            for (var i = 0; i < guids.Count; i++)
            {
                var rhinoObject = doc.Objects.FindId(guids[i]);
                if (!(rhinoObject?.Geometry is Curve sourceCurve) || !sourceCurve.IsValid || !sourceCurve.IsClosed)
                {
                    continue;
                }

                if (!sourceCurve.IsPlanar(planeTolerance) || !sourceCurve.TryGetPlane(out var curvePlane, planeTolerance))
                {
                    continue;
                }

                var normalizedCurve = sourceCurve.DuplicateCurve();
                if (!normalizedCurve.IsInPlane(curvePlane, planeTolerance))
                {
                    normalizedCurve = Curve.ProjectToPlane(normalizedCurve, curvePlane) ?? normalizedCurve;
                }

                sourceCurves.Add(normalizedCurve);
            }

            if (sourceCurves.Count == 0)
            {
                return resolved;
            }

            var resolvedTargetHeight = targetHeight > 0.0 ? targetHeight : DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits(3000.0);
            for (var i = 0; i < sourceCurves.Count; i++)
            {
                var sourceCurve = sourceCurves[i];
                Brep solid = null;
                var segments = sourceCurve.DuplicateSegments();
                // Multi-segment outlines are built face by face: one extruded side per segment, a
                // planar bottom cap and a copy of it moved up by the height, all joined. Only the
                // first joined brep is kept.
                if (segments != null && segments.Length > 1)
                {
                    var composedFaces = new List<Brep>();
                    for (var s = 0; s < segments.Length; s++)
                    {
                        var sideFace = Surface.CreateExtrusion(segments[s], Vector3d.ZAxis * resolvedTargetHeight)?.ToBrep();
                        if (sideFace != null && sideFace.IsValid)
                        {
                            composedFaces.Add(sideFace);
                        }
                    }

                    var bottomCaps = Brep.CreatePlanarBreps(sourceCurve, doc.ModelAbsoluteTolerance);
                    if (bottomCaps != null && bottomCaps.Length > 0)
                    {
                        var bottomCap = bottomCaps[0];
                        if (bottomCap != null && bottomCap.IsValid)
                        {
                            composedFaces.Add(bottomCap);
                        }

                        var topCap = bottomCap?.DuplicateBrep();
                        if (topCap != null)
                        {
                            topCap.Transform(Transform.Translation(Vector3d.ZAxis * resolvedTargetHeight));
                            if (topCap.IsValid)
                            {
                                composedFaces.Add(topCap);
                            }
                        }
                    }

                    var joinedComposite = Brep.JoinBreps(composedFaces, doc.ModelAbsoluteTolerance);
                    if (joinedComposite != null && joinedComposite.Length > 0)
                    {
                        solid = joinedComposite[0];
                    }
                }

                // Fallback for single-segment curves or a failed join: extrude the whole curve and
                // cap its planar ends.
                if (solid == null || !solid.IsValid)
                {
                    solid = Surface.CreateExtrusion(sourceCurve, Vector3d.ZAxis * resolvedTargetHeight)?.ToBrep();
                    solid = solid?.CapPlanarHoles(doc.ModelAbsoluteTolerance);
                }
                if (solid == null || !solid.IsValid)
                {
                    solid = Surface.CreateExtrusion(sourceCurve, new Vector3d(0.0, 0.0, resolvedTargetHeight))?.ToBrep();
                    solid = solid?.CapPlanarHoles(doc.ModelAbsoluteTolerance);
                }
                if (solid != null && solid.IsValid)
                {
                    // Uses the document angle tolerance, but never less than 1 degree, when
                    // splitting faces at kinks.
                    var angleToleranceRadians = Math.Max(doc.ModelAngleToleranceRadians, RhinoMath.ToRadians(1.0));
                    solid.Faces.SplitKinkyFaces(angleToleranceRadians, true);
                }

                if (solid != null && solid.IsValid)
                {
                    resolved.Add(solid);
                }
            }

            return resolved;
        }

        /// <summary>
        /// A null rebuildFrom replays every operation from the input geometry. Otherwise replay
        /// starts at the given operation. HasIssue is assigned before the lists change, so
        /// Building.ComputeHasIssue runs while this massing still holds its previous geometry. On
        /// failure, current geometry is cleared and the result's preview lists are adopted. On
        /// success, the previews are reset and the result is committed.
        /// </summary>
        public MassingRebuildResult RebuildMassingFrom(object rebuildFrom = null)
        {
            var result = TryRebuildValidate(rebuildFrom);
            if (!result.Ok)
            {
                HasIssue = true;
                ViolatingBreps = result.ViolatingBreps;
                ViolatingMeshes = result.ViolatingMeshes;
                PendingBreps = result.PendingBreps;
                PendingMeshes = result.PendingMeshes;
                WireBreps = result.WireBreps;
                CurrentMeshes.Clear();
                CurrentBreps.Clear();
            }
            else
            {
                HasIssue = false;
                ViolatingBreps = new List<Brep>();
                ViolatingMeshes = new List<Mesh>();
                PendingBreps = new List<Brep>();
                PendingMeshes = new List<Mesh>();
                WireBreps = new List<Brep>();
                CommitRebuild(result);
            }

            return result;
        }

        /// <summary>
        /// Clears both frozen indices first, so the fallback band build below does not pick up a
        /// stale value. Tower massings only. Baseline bands, built without assignments, are tried
        /// first. If they give no podium-top floor, the full canonical bands decide.
        /// </summary>
        private void FreezePodiumTopFloorIndexForSolve(IEnumerable<Brep> baselineBreps)
        {
            _frozenPodiumTopFloorIndexForSolve = null;
            _frozenPodiumTopBrepIndexForSolve = null;
            if (!(this is TowerMassing))
            {
                return;
            }

            var orderedBands = BuildBaselineFloorBandsForPodiumTopResolution(baselineBreps)
                ?.Where(static x => x != null)
                ?.OrderBy(static x => x.FloorId)
                .ToList() ?? new List<FloorBand>();
            var podiumTopFloorIndex = ResolvePodiumTopFloorIndexFromBands(orderedBands);
            if (podiumTopFloorIndex.HasValue)
            {
                _frozenPodiumTopFloorIndexForSolve = podiumTopFloorIndex;
                return;
            }

            BuildCanonicalFloorBandsForBreps(baselineBreps, out var fallbackIndex);
            if (fallbackIndex.HasValue)
            {
                _frozenPodiumTopFloorIndexForSolve = fallbackIndex;
            }
        }

        /// <summary>
        /// Mirrors BuildCanonicalFloorBandsForBreps but passes no floor assignments. Band positions
        /// then depend only on storey height, lobby doubling and the tower's reserved top band, so
        /// custom floor heights cannot move which floor counts as the podium top.
        /// </summary>
        private List<FloorBand> BuildBaselineFloorBandsForPodiumTopResolution(IEnumerable<Brep> sourceBreps)
        {
            var floorBands = new List<FloorBand>();
            var breps = sourceBreps?.Where(static x => x != null).ToList() ?? new List<Brep>();
            var standardStoreyHeight = GetEffectiveStandardStoreyHeight();
            if (!BasePlane.IsValid || breps.Count == 0 || standardStoreyHeight <= 0.0)
            {
                return floorBands;
            }

            var minZ = double.MaxValue;
            var maxZ = double.MinValue;
            for (var i = 0; i < breps.Count; i++)
            {
                var bbox = breps[i].GetBoundingBox(true);
                minZ = Math.Min(minZ, bbox.Min.Z);
                maxZ = Math.Max(maxZ, bbox.Max.Z);
            }

            var floorSystem = Building?.FloorSystem;
            if (floorSystem == null)
            {
                return floorBands;
            }

            var floorSystemClone = floorSystem.Clone();
            floorSystemClone.DefaultFloorHeight = standardStoreyHeight;
            var assignmentsForBaseline = Enumerable.Empty<MassingFloorAssignment>();
            return floorSystemClone.BuildFloorBands(
                       minZ,
                       maxZ - minZ,
                       assignmentsForBaseline,
                       DoubleHeightLobby,
                       doubleHeightMechanical: false,
                       reserveTopBand: this is TowerMassing,
                       applyCustomHeightDeltaToTotalHeight: false,
                       podiumTopFloorIndex: null,
                       indexSetSymbolResolver: null,
                       tolerance: 0.000001)
                   ?? floorBands;
        }

        /// <summary>
        /// Tower massings only. A podium-top stamp already on a brep wins. Otherwise
        /// ResolvePodiumTopBrepIndexForBreps matches by stamped floor id, then by geometry, against
        /// bands that use the frozen floor index.
        /// </summary>
        private void FreezePodiumTopBrepIndexForSolve(IEnumerable<Brep> candidateBreps)
        {
            _frozenPodiumTopBrepIndexForSolve = null;
            if (!(this is TowerMassing))
            {
                return;
            }

            var breps = candidateBreps?.Where(static x => x != null).ToList() ?? new List<Brep>();
            if (breps.Count == 0)
            {
                return;
            }

            for (var i = 0; i < breps.Count; i++)
            {
                if (IsPodiumTopStamped(breps[i]))
                {
                    _frozenPodiumTopBrepIndexForSolve = i;
                    return;
                }
            }

            var podiumTopBrepIndex = ResolvePodiumTopBrepIndexForBreps(breps);
            if (podiumTopBrepIndex.HasValue)
            {
                _frozenPodiumTopBrepIndexForSolve = podiumTopBrepIndex.Value;
            }
        }

        /// <summary>
        /// Replays operations on a working copy and checks the geometry after each one. The first
        /// failing operation ends the replay, and its index and name are returned. Profiling and op
        /// tracing write beside the file named by GARRIZO_E2E_REPORT_PATH and never affect the
        /// result. Failures become failed results, while exceptions, including ones thrown by an
        /// operation, are rethrown wrapped in InvalidOperationException.
        /// </summary>
        private MassingRebuildResult TryRebuildValidate(object rebuildFrom)
        {
            var profileReportPath = Environment.GetEnvironmentVariable("GARRIZO_E2E_REPORT_PATH");
            var profileEnabled = !string.IsNullOrWhiteSpace(profileReportPath);
            string profileLogPath = null;
            string opTraceLogPath = null;
            // The local functions read profileLogPath and opTraceLogPath when called, so they pick
            // up the paths assigned below. Until then they do nothing.
            void TraceProfile(string message)
            {
                if (!profileEnabled || string.IsNullOrWhiteSpace(profileLogPath))
                {
                    return;
                }

                try
                {
                    ReleaseLog.AppendAllText(profileLogPath, $"{DateTime.Now:O} {message}{Environment.NewLine}");
                }
                catch
                {
                    // REM: profiling diagnostics must never affect rebuild results
                }
            }
            void TraceOp(string message)
            {
                if (!profileEnabled || string.IsNullOrWhiteSpace(opTraceLogPath))
                {
                    return;
                }

                try
                {
                    ReleaseLog.AppendAllText(opTraceLogPath, $"{DateTime.Now:O} {message}{Environment.NewLine}");
                }
                catch
                {
                    // REM: profiling diagnostics must never affect rebuild results
                }
            }
            if (profileEnabled)
            {
                try
                {
                    var profileDir = System.IO.Path.GetDirectoryName(profileReportPath);
                    if (!string.IsNullOrWhiteSpace(profileDir))
                    {
                        profileLogPath = System.IO.Path.Combine(profileDir, "massing-op-profile.log");
                        opTraceLogPath = System.IO.Path.Combine(profileDir, "massing-op-trace.log");
                    }
                }
                catch
                {
                    // REM: profiling diagnostics must never affect rebuild results
                }
            }

            try
            {
                var workingOps = MassingCompositeOperation?.Operations;
                if (workingOps == null)
                {
                    return MassingRebuildResult.Fail(
                        RebuildErrorCode.InvalidInput,
                        $"Massing rebuild failed: operation stack is missing.");
                }

                // A null CurrentBreps also forces a full replay from input geometry, even when a
                // specific operation was requested.
                var useInitialInputGeometry = (CurrentBreps == null) || (rebuildFrom == null);
                var startOpIndex = 0;
                List<Brep> seedBreps;
                if (useInitialInputGeometry)
                {
                    seedBreps = ResolveInputBrepsForRebuild();
                    startOpIndex = 0;
                }
                else
                {
                    // A requested start must be a MassingOperation found in the stack by
                    // reference. Its recorded InputBreps become the seed, and an empty seed is an
                    // error.
                    if (!(rebuildFrom is MassingOperation rebuildOp))
                    {
                        return MassingRebuildResult.Fail(
                            RebuildErrorCode.InvalidInput,
                            "Massing rebuild failed: rebuild source operation is invalid.");
                    }

                    startOpIndex = FindOpIndexByReference(rebuildFrom);
                    if (startOpIndex < 0)
                    {
                        return MassingRebuildResult.Fail(
                            RebuildErrorCode.InvalidInput,
                            "Massing rebuild failed: rebuild source was not found in the operation stack.");
                    }

                    seedBreps = rebuildOp.InputBreps;
                    if (seedBreps == null || seedBreps.Count == 0)
                    {
                        return MassingRebuildResult.Fail(
                            RebuildErrorCode.InvalidInput,
                            "Massing rebuild failed: rebuild source has no input geometry.");
                    }
                }

                var working = CreateWorkingCopyWithCurrentBreps(seedBreps);
                // The floor index is frozen from the seed geometry before any operation changes
                // it.
                working.FreezePodiumTopFloorIndexForSolve(seedBreps);
                // Starting at a PostFloorSplit operation means the seed was already split into
                // floors. The split is not repeated, and the brep index is frozen from the seed.
                var hasFrozenPodiumTopBrepIndex = !useInitialInputGeometry
                                                  && rebuildFrom is MassingOperation rebuildOpWithMarker
                                                  && rebuildOpWithMarker.Phase == MassingOperationPhase.PostFloorSplit;
                if (hasFrozenPodiumTopBrepIndex)
                {
                    working.FreezePodiumTopBrepIndexForSolve(seedBreps);
                }
                for (var i = startOpIndex; i < workingOps.Count; i++)
                {
                    var op = workingOps[i];
                    if (op == null)
                    {
                        continue;
                    }

                    // The first PostFloorSplit operation reached triggers a single split of the
                    // working geometry into floors. The flag is set even when the split returns
                    // nothing, so it is not retried, and the geometry then stays unsplit.
                    if (!hasFrozenPodiumTopBrepIndex && op.Phase == MassingOperationPhase.PostFloorSplit)
                    {
                        var postSplitCrossSection = working.SplitBrepsByCanonicalFloors(working.CurrentBreps);
                        if (postSplitCrossSection.Count > 0)
                        {
                            working.CurrentBreps = postSplitCrossSection;
                            working.FreezePodiumTopBrepIndexForSolve(postSplitCrossSection);
                        }
                        hasFrozenPodiumTopBrepIndex = true;
                    }

                    // Rebinds index-set parameters to the working copy before each operation, so
                    // their maximum and the PodiumTop token reflect the brep count left by the
                    // previous operation.
                    PrepareIndexSetParametersForOperation(op, working);

                    var stopwatch = profileEnabled ? Stopwatch.StartNew() : null;
                    var opLabel = op.Name ?? $"op{i}";
                    TraceOp($"[GarriZo][Massing][OpTrace] massing={Name ?? "unknown"} phase={op.Phase} opIndex={i} op={opLabel} marker=op_enter brepsBefore={working.CurrentBreps?.Count ?? 0}");
                    try
                    {
                        op.Apply(working);
                        TraceOp($"[GarriZo][Massing][OpTrace] massing={Name ?? "unknown"} phase={op.Phase} opIndex={i} op={opLabel} marker=op_exit brepsAfter={working.CurrentBreps?.Count ?? 0} hasIssue={op.HasIssue} recoverableIssues={op.RecoverableIssueCount}");
                    }
                    catch (Exception opEx)
                    {
                        TraceOp($"[GarriZo][Massing][OpTrace] massing={Name ?? "unknown"} phase={op.Phase} opIndex={i} op={opLabel} marker=op_exception exType={opEx.GetType().Name} exMessage={opEx.Message}");
                        throw;
                    }
                    // An issue reported by the operation ends the replay, and its error code,
                    // message and details are carried into the result, defaulting to
                    // OperationFailed.
                    if (op.HasIssue)
                    {
                        var issue = op.LastIssue;
                        return MassingRebuildResult.Fail(
                            issue?.Error ?? RebuildErrorCode.OperationFailed,
                            issue?.Message ?? $"Massing operation {i} failed.",
                            issue?.Details ?? string.Empty,
                            i,
                            op.Name ?? $"op{i}");
                    }

                    if (stopwatch != null)
                    {
                        stopwatch.Stop();
                        TraceProfile($"[GarriZo][Massing][Profile] massing={Name ?? "unknown"} op={opLabel} opIndex={i} ms={stopwatch.ElapsedMilliseconds} breps={working.CurrentBreps?.Count ?? 0} hasIssue={op.HasIssue} recoverableIssues={op.RecoverableIssueCount}");
                    }

                    var opResult = ValidateAfterOperation(working, i);
                    if (!opResult.Ok)
                    {
                        return MassingRebuildResult.Fail(
                            opResult.Error,
                            opResult.Message,
                            opResult.Details,
                            i,
                            op.Name ?? $"op{i}");
                    }
                }

                // If no PostFloorSplit operation ran, the result is split into floors at the end,
                // so committed output is floor-split whenever the split succeeds.
                if (!hasFrozenPodiumTopBrepIndex)
                {
                    var finalCrossSection = working.SplitBrepsByCanonicalFloors(working.CurrentBreps);
                    if (finalCrossSection.Count > 0)
                    {
                        working.CurrentBreps = finalCrossSection;
                        working.FreezePodiumTopBrepIndexForSolve(finalCrossSection);
                    }
                }

                var final = ValidateFinal(working);
                if (!final.Ok)
                {
                    // A final-validation failure is attributed to the last operation, or to none
                    // when the stack is empty. The working geometry is attached for preview.
                    var failedOpIndex = workingOps.Count == 0 ? (int?)null : workingOps.Count - 1;
                    var fail = MassingRebuildResult.Fail(
                        final.Error,
                        final.Message,
                        final.Details,
                        failedOpIndex,
                        "FinalValidation",
                        final.ViolatingBreps,
                        final.ViolatingMeshes,
                        final.PendingBreps,
                        final.PendingMeshes,
                        final.WireBreps);
                    return AttachPreview(fail, working);
                }

                // Meshing uses the same millimetre settings as ConstructInputs. Empty mesh output
                // counts as a failure even after every operation passed.
                var meshes = MeshingHelper.CreateDisplayMeshes(working.CurrentBreps, DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits(20000.0), DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits(100.0));
                if (meshes == null || meshes.Count == 0)
                {
                    return MassingRebuildResult.Fail(RebuildErrorCode.InvalidInput, "Massing rebuild failed: final mesh generation produced no output.");
                }

                return new MassingRebuildResult
                {
                    Ok = true,
                    Breps = working.CurrentBreps,
                    Meshes = meshes
                };
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("Massing rebuild failed unexpectedly.", ex);
            }
        }

        /// <summary>
        /// Rebuilds a failure so it carries display geometry. Violating breps, when present, are
        /// shown instead of the working geometry. Pending breps are meshed when present. If meshing
        /// throws, only the working breps are attached.
        /// </summary>
        private MassingRebuildResult AttachPreview(MassingRebuildResult failure, Massing working)
        {
            try
            {
                var breps = working.CurrentBreps;
                var meshes = new List<Mesh>();
                var pendingBreps = working.PendingBreps;
                var pendingMeshes = new List<Mesh>();
                var wireBreps = working.WireBreps;

                // Prefer paintable/problem output when available so validation view shows the issue geometry,
                // not the unchanged pre-operation local floor frame.
                if (failure.ViolatingBreps != null && failure.ViolatingBreps.Count > 0)
                {
                    breps = failure.ViolatingBreps;
                    wireBreps = failure.WireBreps;
                    meshes = MeshingHelper.CreateDisplayMeshes(
                        failure.ViolatingBreps,
                        DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits(20000.0),
                        DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits(100.0));
                }
                else
                {
                    meshes = MeshingHelper.CreateDisplayMeshes(
                        working.CurrentBreps,
                        DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits(20000.0),
                        DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits(100.0));
                }

                if (failure.PendingBreps != null && failure.PendingBreps.Count > 0)
                {
                    pendingBreps = failure.PendingBreps;
                    pendingMeshes = MeshingHelper.CreateDisplayMeshes(
                        failure.PendingBreps,
                        DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits(20000.0),
                        DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits(100.0));
                }

                return MassingRebuildResult.Fail(
                    failure.Error,
                    failure.Message,
                    failure.Details,
                    failure.FailedOpIndex,
                    failure.FailedOpName,
                    breps,
                    meshes,
                    pendingBreps,
                    pendingMeshes,
                    wireBreps);
            }
            catch
            {
                return MassingRebuildResult.Fail(
                    failure.Error,
                    failure.Message,
                    failure.Details,
                    failure.FailedOpIndex,
                    failure.FailedOpName,
                    working.CurrentBreps);
            }
        }

        /// <summary>
        /// Takes over the result's lists as they are. No duplicate is made.
        /// </summary>
        private void CommitRebuild(MassingRebuildResult result)
        {
            CurrentBreps = result.Breps;
            CurrentMeshes = result.Meshes;
        }

        /// <summary>
        /// Matches by reference, so an equal but distinct operation object is not found. It is only
        /// called after TryRebuildValidate has confirmed that Operations is non-null.
        /// </summary>
        private int FindOpIndexByReference(object rebuildFrom)
        {
            var ops = MassingCompositeOperation?.Operations;
            for (var i = 0; i < ops.Count; i++)
            {
                if (ReferenceEquals(rebuildFrom, ops[i]))
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// For every IndexSetParameter, and every IntegerParameter that supports symbolic tokens,
        /// this installs a resolver and sets the maximum to the brep count minus one. The resolver
        /// reads context.CurrentBreps when it is invoked, not when it is created. With no breps the
        /// maximum is left unchanged.
        /// </summary>
        private static void PrepareIndexSetParametersForOperation(MassingOperation operation, Massing context)
        {
            if (operation == null || context == null)
            {
                return;
            }

            var parameters = operation.GetParameters();
            if (parameters == null || parameters.Count == 0)
            {
                return;
            }

            for (var i = 0; i < parameters.Count; i++)
            {
                if (!(parameters[i] is IndexSetParameter indexSetParameter))
                {
                    if (parameters[i] is IntegerParameter integerParameter && integerParameter.SupportsSymbolicTokens)
                    {
                        integerParameter.SetSymbolResolver(token =>
                            context.ResolveIndexSetSymbolToken(token, context.CurrentBreps));
                        var integerCount = context.CurrentBreps?.Count ?? 0;
                        if (integerCount > 0)
                        {
                            integerParameter.SetMax(integerCount - 1);
                        }
                    }

                    continue;
                }

                indexSetParameter.SetSymbolResolver(token =>
                    context.ResolveIndexSetSymbolToken(token, context.CurrentBreps));
                var count = context.CurrentBreps?.Count ?? 0;
                if (count > 0)
                {
                    indexSetParameter.SetMax(count - 1);
                }
            }
        }

        /// <summary>
        /// Fails with the operation index on a null list, an empty list, or the first null or
        /// invalid brep, reporting that brep's position.
        /// </summary>
        private MassingRebuildResult ValidateAfterOperation(Massing model, int opIndex)
        {
            if (model.CurrentBreps == null)
            {
                return MassingRebuildResult.Fail(
                    RebuildErrorCode.InvalidInput,
                    $"Massing operation {opIndex} failed: generated geometry list is null.");
            }

            if (model.CurrentBreps.Count == 0)
            {
                return MassingRebuildResult.Fail(
                    RebuildErrorCode.InvalidInput,
                    $"Massing operation {opIndex} failed: no geometry was generated.");
            }

            for (int i = 0; i < model.CurrentBreps.Count; i++)
            {
                var brep = model.CurrentBreps[i];
                if (brep == null)
                {
                    return MassingRebuildResult.Fail(
                        RebuildErrorCode.InvalidInput,
                        $"Massing operation {opIndex} failed: geometry item {i} is null.");
                }

                if (!brep.IsValid)
                {
                    return MassingRebuildResult.Fail(
                        RebuildErrorCode.InvalidInput,
                        $"Massing operation {opIndex} failed: geometry item {i} is invalid.");
                }
            }

            return new MassingRebuildResult { Ok = true };
        }
        private MassingRebuildResult ValidateFinal(Massing model)
        {
            return new MassingRebuildResult { Ok = true };
        }
        /// <summary>
        /// Public entry to the protected HasIssue setter, so it propagates to Building in the same
        /// way.
        /// </summary>
        public void SetHasIssue(bool hasIssue)
        {
            HasIssue = hasIssue;
        }

        /// <summary>
        /// Safe to call more than once. The flag is set first, so any HasIssue change during
        /// teardown does not reach Building. InputBreps and the guid lists are shared with copies
        /// made by the copy constructor, so clearing them here also empties them for those copies.
        /// </summary>
        public virtual void TearDown()
        {
            if (_isTornDown)
            {
                return;
            }

            _isTornDown = true;
            MassingCompositeOperation?.OnRemoved();
            InputBreps?.Clear();
            InputBrepGuids?.Clear();
            InputCurveGuids?.Clear();
            ViolatingBreps?.Clear();
            ViolatingMeshes?.Clear();
            WireBreps?.Clear();
            PendingBreps?.Clear();
            PendingMeshes?.Clear();
            CurrentBreps?.Clear();
            CurrentMeshes?.Clear();
            ClearIssueStatusSubscriptions();
            Building = null;
        }
    }
}
