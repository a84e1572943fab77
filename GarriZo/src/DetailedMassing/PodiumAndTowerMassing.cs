/*
 * Podium and tower variants of Massing, each with defaults set in its constructors and static
 * methods that turn an instance into save data and back. On save, lengths are converted from
 * active document units to millimetres and operations are written through OperationFactory. On
 * load, geometry comes from the active Rhino document by GUID, or from plan curve references via
 * ResolveBrepsFromPlanReferences when no GUID resolves. The rebuilt object then gets its settings,
 * plan references, floor assignments and operations. Towers also carry an Id and a base plane,
 * which can be taken from the lowest edge of the first input brep.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using GarriZo.DetailedMassing.Operations;

namespace GarriZo.DetailedMassing
{
    // PodiumMassing extends Massing with the podium-specific variant of the same
    // pipeline.
    public class PodiumMassing : Massing
    {
        public PodiumMassing(
            List<Brep> initialMassing,
            List<Guid> guids,
            BuildingMassing building)
            : base(initialMassing, guids, building)
        {
            Name = "Podium";
            DoubleHeightLobby = false;
            // Falls back to 3000 mm, converted to document units, when the inherited FloorHeight
            // is not positive.
            StandardStoreyHeight = FloorHeight > 0.0 ? FloorHeight : DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits(3000.0);
        }

        // Protected copy constructor: used by the CreateShallowClone override.
        protected PodiumMassing(PodiumMassing src) : base(src) { }

        /// <summary>
        /// Going through the subclass copy constructor means a clone of a podium is still a
        /// PodiumMassing.
        /// </summary>
        protected override Massing CreateShallowClone() => new PodiumMassing(this);

        #region State Management Methods
        public static StateManagement.PodiumSaveData PodiumToSaveData(PodiumMassing podium)
        {
            // A null podium yields null save data rather than an exception.
            if (podium is null)
                return null;
            // Storey height and input height override are written in millimetres, so a file saved
            // in metres reloads correctly in a millimetre document. PodiumFromSaveData converts
            // them back.
            return new StateManagement.PodiumSaveData
            {
                Name = podium.Name,

                LastSplitDirection = podium.LastSplitDirection,
                DoubleHeightLobby = podium.DoubleHeightLobby,
                DoubleHeightMechanical = podium.DoubleHeightMechanical,
                UseStoreyHeightOverride = podium.UseStoreyHeightOverride,
                OverrideStoreyCount = podium.OverrideStoreyCount,
                StandardStoreyHeight = DocumentUnitUtils.ConvertActiveDocumentUnitsToMillimeters(podium.StandardStoreyHeight),
                UseInputGeometryHeightOverride = podium.UseInputGeometryHeightOverride,
                InputGeometryHeightOverride = DocumentUnitUtils.ConvertActiveDocumentUnitsToMillimeters(podium.InputGeometryHeightOverride),
                MirrorAcrossBaseXAxis = podium.MirrorAcrossBaseXAxis,
                MirrorAcrossBaseYAxis = podium.MirrorAcrossBaseYAxis,
                FloorAssignments = FloorAssignmentsToSaveData(podium.FloorAssignments),

                // Reference models saving (GUIDs only — geometry is in origin model)
                InputBrepGuids = podium.InputBrepGuids,
                InputCurveGuids = podium.InputCurveGuids,
                InputTextGuid = podium.InputTextGuid,
                ParsedStoreyCount = podium.ParsedStoreyCount,

                OperationSaveData = podium.MassingCompositeOperation.Operations
                    .Where(op => op is not null and not FloorHeightsOperation)
                    .Select(StateManagement.OperationFactory.OperationToSaveData)
                    .ToList()
            };
        }
        /// <summary>
        /// Returns null when save is null or when no geometry can be resolved, so callers must
        /// handle a null podium.
        /// </summary>
        public static PodiumMassing PodiumFromSaveData(StateManagement.PodiumSaveData save, BuildingMassing building)
        {
            if (save is null)
                return null;
            var initialMassing = new List<Brep>();
            var doc = Rhino.RhinoDoc.ActiveDoc;
            if (save.InputBrepGuids is not null)
            {
                foreach (var guid in save.InputBrepGuids)
                {
                    // GUIDs with no matching object in the active document are skipped. Other
                    // geometry types are replaced by their bounding box as a brep.
                    var obj = doc.Objects.FindId(guid);
                    if (obj?.Geometry is Brep brep)
                        initialMassing.Add(brep.DuplicateBrep());
                    else if (obj?.Geometry is Extrusion ext)
                        initialMassing.Add(ext.ToBrep());
                    else if (obj != null)
                        initialMassing.Add(obj.Geometry.GetBoundingBox(true).ToBrep());
                }
            }
            if (initialMassing.Count == 0
                && save.InputCurveGuids != null
                && save.InputCurveGuids.Count > 0)
            {
                // The height passed on is storey height times storey count when the override is on
                // and both values are positive. For example, 4 storeys at 3500 mm gives 14000 mm,
                // converted to document units. Otherwise it is a single 3000 mm storey.
                double extrusionHeight = save.UseStoreyHeightOverride && save.OverrideStoreyCount > 0 && save.StandardStoreyHeight > 0.0
                    ? DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits(save.StandardStoreyHeight) * save.OverrideStoreyCount
                    : DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits(3000.0);
                initialMassing = ResolveBrepsFromPlanReferences(save.InputCurveGuids, extrusionHeight);
            }
            // Empty here means neither the brep GUIDs nor the curve references produced any
            // geometry.
            if (initialMassing.Count == 0)
                return null;

            // The saved brep GUIDs are passed even when the geometry came from curve references.
            var podium = new PodiumMassing(initialMassing,
                                           save.InputBrepGuids ?? new List<Guid>(),
                                           building)
            {
                Name = save.Name,

                LastSplitDirection = save.LastSplitDirection,
                DoubleHeightLobby = false,
                DoubleHeightMechanical = save.DoubleHeightMechanical,
                UseStoreyHeightOverride = save.UseStoreyHeightOverride,
                OverrideStoreyCount = Math.Max(0, save.OverrideStoreyCount),
                StandardStoreyHeight = save.StandardStoreyHeight > 0.0
                    ? DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits(save.StandardStoreyHeight)
                    : ((building != null && building.FloorHeight > 0.0)
                        ? building.FloorHeight
                        : DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits(3000.0)),
                UseInputGeometryHeightOverride = save.UseInputGeometryHeightOverride,
                InputGeometryHeightOverride = DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits(save.InputGeometryHeightOverride),
                MirrorAcrossBaseXAxis = save.MirrorAcrossBaseXAxis,
                MirrorAcrossBaseYAxis = save.MirrorAcrossBaseYAxis
            };
            // Called after the initializer, so the curve GUIDs, text GUID and parsed count apply
            // to the fully configured podium.
            podium.SetPlanInputReferences(
                save.InputCurveGuids ?? new List<Guid>(),
                save.InputTextGuid,
                save.ParsedStoreyCount);
            // With the storey override active, the input height override is recomputed and
            // replaces the saved value. For example, 4 storeys at 3.5 units gives 14 units. This
            // needs StandardStoreyHeight to be set already, which the initializer does.
            if (podium.UseStoreyHeightOverride && podium.OverrideStoreyCount > 0 && podium.StandardStoreyHeight > 0.0)
            {
                podium.UseInputGeometryHeightOverride = true;
                podium.InputGeometryHeightOverride = podium.OverrideStoreyCount * podium.StandardStoreyHeight;
            }

            podium.FloorAssignments = FloorAssignmentsFromSaveData(save.FloorAssignments);
            // A null operation list becomes an empty one. Operations the factory cannot rebuild
            // (null) are dropped.
            podium.MassingCompositeOperation.Operations = (save.OperationSaveData ?? new List<StateManagement.OperationSaveData>())
                .Select(StateManagement.OperationFactory.OperationFromSaveData)
                .Where(op => op is not null and not FloorHeightsOperation)
                .ToList();
            return podium;
        }
        #endregion State Management Methods
    }

    // TowerMassing extends Massing with tower-specific behaviour and properties.
    public class TowerMassing : Massing
    {
        /// <summary>
        /// Get-only, so it is set only in the constructors.
        /// </summary>
        public int Id { get; }

        public TowerMassing(
            int towerId, 
            Plane basePlane, 
            List<Brep> initialMassing, 
            List<Guid> guids, 
            BuildingMassing building) 
            : base(initialMassing, guids, building)
        {
            Id = towerId;
            // The caller's plane is stored as given; no plane is derived from the geometry.
            _basePlane = basePlane;
            Name = $"Tower {Id}";
            DoubleHeightMechanical = false;

            // Initialize StandardStoreyHeight
            StandardStoreyHeight = FloorHeight > 0.0 ? FloorHeight : DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits(3000.0);
        }
        /// <summary>
        /// This overload derives the base plane from the geometry instead of taking one.
        /// </summary>
        public TowerMassing(
            int towerId, 
            List<Brep> initialMassing, 
            List<Guid> guids, 
            BuildingMassing building) 
            : base(initialMassing, guids, building)
        {
            Id = towerId;
            Name = $"Tower {Id}";
            DoubleHeightMechanical = false;

            // Initialize StandardStoreyHeight
            StandardStoreyHeight = FloorHeight > 0.0 ? FloorHeight : DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits(3000.0);
            
            // Calculate the center point of the initial massing's bounding box
            var combinedBBox = BoundingBox.Empty;
            // The union of all brep bounding boxes gives the footprint extent used for the plane
            // origin.
            for (int i = 0; i < initialMassing.Count; i++)
                combinedBBox.Union(initialMassing[i].GetBoundingBox(true));
            var basePoint = combinedBBox.Center;
            // The origin is the box centre dropped to the lowest Z. For a box from (0,0,0) to
            // (10,20,30) that is (5,10,0).
            basePoint.Z = combinedBBox.Min.Z;
            
            // With an empty list no plane is built here.
            if (initialMassing == null || initialMassing.Count == 0)
                return;
        
            // Get the lowest edge from the first brep in the massing
            var direction = GetLowestMidpointEdgeDirection(initialMassing[0]);
            
            // Create the base plane with the calculated center and lowest edge direction
            _basePlane = new Plane(basePoint, direction, Vector3d.CrossProduct(Vector3d.ZAxis, direction));
        }

        // Protected copy constructor: used by the CreateShallowClone override.
        protected TowerMassing(TowerMassing src) : base(src)
        {
            // Id is declared in this class and is get-only, so the copy constructor must set it.
            Id = src.Id;
        }

        protected override Massing CreateShallowClone() => new TowerMassing(this);

        #region State Management Methods
        /// <summary>
        /// Serialize a TowerMassing into a TowerSaveData object (including nested operations).
        /// </summary>
        public static StateManagement.TowerSaveData TowerToSaveData(TowerMassing tower)
        {
            // BasePlane is stored as it is, in document units, unlike the storey heights, which
            // are converted to millimetres.
            return new StateManagement.TowerSaveData
            {
                Name = tower.Name,
                Id = tower.Id,

                LastSplitDirection = tower.LastSplitDirection,
                BasePlane = tower.BasePlane,
                DoubleHeightLobby = tower.DoubleHeightLobby,
                DoubleHeightMechanical = tower.DoubleHeightMechanical,
                UseStoreyHeightOverride = tower.UseStoreyHeightOverride,
                OverrideStoreyCount = tower.OverrideStoreyCount,
                StandardStoreyHeight = DocumentUnitUtils.ConvertActiveDocumentUnitsToMillimeters(tower.StandardStoreyHeight),
                UseInputGeometryHeightOverride = tower.UseInputGeometryHeightOverride,
                InputGeometryHeightOverride = DocumentUnitUtils.ConvertActiveDocumentUnitsToMillimeters(tower.InputGeometryHeightOverride),
                MirrorAcrossBaseXAxis = tower.MirrorAcrossBaseXAxis,
                MirrorAcrossBaseYAxis = tower.MirrorAcrossBaseYAxis,
                FloorAssignments = FloorAssignmentsToSaveData(tower.FloorAssignments),

                // Reference models saving (GUIDs only — geometry is in origin model)
                InputBrepGuids = tower.InputBrepGuids,
                InputCurveGuids = tower.InputCurveGuids,
                InputTextGuid = tower.InputTextGuid,
                ParsedStoreyCount = tower.ParsedStoreyCount,

                OperationSaveData = tower.MassingCompositeOperation.Operations
                    .Where(op => op is not null and not FloorHeightsOperation)
                    .Select(StateManagement.OperationFactory.OperationToSaveData)
                    .ToList()
            };
        }
        /// <summary>
        /// Uses the plane-taking constructor, so the saved BasePlane is restored rather than
        /// recomputed from the geometry.
        /// </summary>
        public static TowerMassing TowerFromSaveData(StateManagement.TowerSaveData save, BuildingMassing building)
        {
            var initialMassing = new List<Brep>();
            var doc = Rhino.RhinoDoc.ActiveDoc;
            if (save.InputBrepGuids != null)
            {
                foreach (var guid in save.InputBrepGuids)
                {
                    // Unlike the podium loader, objects that are neither Brep nor Extrusion are
                    // skipped, not replaced by a bounding box.
                    var obj = doc.Objects.FindId(guid);
                    if (obj?.Geometry is Brep brep)
                        initialMassing.Add(brep.DuplicateBrep());
                    else if (obj?.Geometry is Extrusion ext)
                        initialMassing.Add(ext.ToBrep());
                }
            }
            if (initialMassing.Count == 0
                && save.InputCurveGuids != null
                && save.InputCurveGuids.Count > 0)
            {
                // Uses one more storey than the podium loader does. For example, 4 storeys at 3500
                // mm gives 3500 × 5 = 17500 mm.
                double extrusionHeight = save.UseStoreyHeightOverride && save.OverrideStoreyCount > 0 && save.StandardStoreyHeight > 0.0
                    ? DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits(save.StandardStoreyHeight) * (save.OverrideStoreyCount + 1)
                    : DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits(3000.0);
                initialMassing = ResolveBrepsFromPlanReferences(save.InputCurveGuids, extrusionHeight);
            }
            // Returns null when nothing resolved, so callers must handle a null tower.
            if (initialMassing.Count == 0)
                return null;

            var tower = new TowerMassing(save.Id,
                                        save.BasePlane,
                                        initialMassing,
                                        save.InputBrepGuids ?? new List<Guid>(),
                                        building)
            {
                Name = save.Name,

                LastSplitDirection = save.LastSplitDirection,
                DoubleHeightLobby = save.DoubleHeightLobby,
                DoubleHeightMechanical = false, // Towers shouldn't have double height mechanical floors
                UseStoreyHeightOverride = save.UseStoreyHeightOverride,
                OverrideStoreyCount = Math.Max(0, save.OverrideStoreyCount),
                StandardStoreyHeight = save.StandardStoreyHeight > 0.0
                    ? DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits(save.StandardStoreyHeight)
                    : ((building != null && building.FloorHeight > 0.0)
                        ? building.FloorHeight
                        : DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits(3000.0)),
                UseInputGeometryHeightOverride = save.UseInputGeometryHeightOverride,
                InputGeometryHeightOverride = DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits(save.InputGeometryHeightOverride),
                MirrorAcrossBaseXAxis = save.MirrorAcrossBaseXAxis,
                MirrorAcrossBaseYAxis = save.MirrorAcrossBaseYAxis
            };
            // Plan references are attached after the initializer, as in the podium loader.
            tower.SetPlanInputReferences(
                save.InputCurveGuids ?? new List<Guid>(),
                save.InputTextGuid,
                save.ParsedStoreyCount);
            // The input height uses the override count without the extra storey added for the
            // curve height above. For example, 4 × 3.5 = 14 units.
            if (tower.UseStoreyHeightOverride && tower.OverrideStoreyCount > 0 && tower.StandardStoreyHeight > 0.0)
            {
                tower.UseInputGeometryHeightOverride = true;
                tower.InputGeometryHeightOverride = tower.OverrideStoreyCount * tower.StandardStoreyHeight;
            }

            tower.FloorAssignments = FloorAssignmentsFromSaveData(save.FloorAssignments);
            // Same filtering as on save: unresolved and FloorHeightsOperation entries are dropped.
            tower.MassingCompositeOperation.Operations = (save.OperationSaveData ?? new List<StateManagement.OperationSaveData>())
                .Select(StateManagement.OperationFactory.OperationFromSaveData)
                .Where(op => op is not null and not FloorHeightsOperation)
                .ToList();
            return tower;
        }
        #endregion State Management Methods

        #region UTILITY METHODS
        /// <summary>
        /// Returns a unit vector along the edge whose parameter midpoint has the smallest Z. It
        /// returns Vector3d.Unset for a null brep or one with no edges.
        /// </summary>
        public static Vector3d GetLowestMidpointEdgeDirection(Brep brep)
        {
            if (brep == null || brep.Edges.Count == 0)
                return Vector3d.Unset;

            BrepEdge lowestMidpointEdge = null;
            // Starting at Double.MaxValue means the first edge with a finite midpoint Z becomes
            // the candidate.
            var lowestMidpointZ = Double.MaxValue;

            // The strict less-than test keeps the first edge found when several share the lowest
            // midpoint height.
            foreach (var edge in brep.Edges)
            {
                // Calculate the midpoint of the edge
                var domain = edge.Domain;
                // This is the midpoint of the parameter domain, which need not be the midpoint by
                // length.
                var middleParameter = domain.Mid;
                var midpoint = edge.PointAt(middleParameter);

                // Check if this is the lowest edge so far
                if (midpoint.Z < lowestMidpointZ)
                {
                    lowestMidpointZ = midpoint.Z;
                    lowestMidpointEdge = edge;
                }
            }

            // Guards the case where no edge was selected by the loop.
            if (lowestMidpointEdge == null)
                return Vector3d.Unset;

            // Get the direction of the lowest edge by comparing its endpoints
            var startPoint = lowestMidpointEdge.PointAtStart;
            var endPoint = lowestMidpointEdge.PointAtEnd;
            // This is the chord from start to end, not the tangent, so a curved edge yields its
            // chord direction. The sign follows the edge's own orientation.
            var direction = endPoint - startPoint;
            direction.Unitize();

            return direction;
        }
        #endregion UTILITY METHODS
    }
}
