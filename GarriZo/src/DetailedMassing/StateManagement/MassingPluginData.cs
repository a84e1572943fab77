/*
 * Defines the data shapes stored with Rhino user data for buildings, podiums, towers, floor tags
 * and massing operations, plus OperationFactory, which converts operations to and from
 * OperationSaveData. Saving records an operation's short class name and phase, and then either its
 * UI parameter values or, for composites, nested records of its children. Loading resolves the
 * name through MassingOperationRegistry, passes the parameter dictionary to FromSaveData, and then
 * applies the saved phase.
 */
using GarriZo.DetailedMassing.Operation_Interfaces;
using GarriZo.DetailedMassing.Operations;
using GarriZo.Parameter_Interfaces;
using Rhino.DocObjects.Custom;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GarriZo.DetailedMassing.StateManagement
{
    /// <summary>
    /// Root record attached as Rhino UserData; the form position and size default to 100,100 and
    /// 800 by 600 when nothing was stored.
    /// </summary>
    [Serializable]
    public class MassingPluginData : UserData
    {
        public List<BuildingSaveData> Buildings { get; set; } = new List<BuildingSaveData>();

        public List<BuildingFloorTagSaveData> SharedFloorTags { get; set; } = new List<BuildingFloorTagSaveData>();
        /// <summary>
        /// Nullable so that an unset preference stays distinguishable from an explicit false.
        /// </summary>
        public bool? EnableDiffPreview { get; set; }
        public bool? EnableDimensionPreview { get; set; }

        // Saved Form geometry
        public int FormX { get; set; } = 100;
        public int FormY { get; set; } = 100;
        public int FormWidth { get; set; } = 800;
        public int FormHeight { get; set; } = 600;
    }

    [Serializable]
    public class BuildingSaveData
    {
        public int Id { get; set; }
        public double FloorHeight { get; set; }

        public FloorSystemSaveData FloorSystem { get; set; }
        public string Name { get; set; }
        public Vector3d BaseVector { get; set; }

        public PodiumSaveData PodiumSaveData { get; set; }
        public List<TowerSaveData> TowerSaveData { get; set; }
    }

    [Serializable]
    public class FloorSystemSaveData
    {
        public double DefaultFloorHeight { get; set; }
        public List<BuildingFloorTagSaveData> Tags { get; set; } = new List<BuildingFloorTagSaveData>();
    }

    [Serializable]
    public class BuildingFloorTagSaveData
    {
        public string Key { get; set; }
        public double Height { get; set; }
    }

    [Serializable]
    public class MassingSaveData
    {
        public string Name { get; set; }
        public Vector3d LastSplitDirection { get; set; }
        public Plane BasePlane { get; set; }
        public List<Guid> InputBrepGuids { get; set; } = new List<Guid>();
        public List<Guid> InputCurveGuids { get; set; } = new List<Guid>();
        
        public Guid? InputTextGuid { get; set; }
        public int? ParsedStoreyCount { get; set; }
        public bool UseStoreyHeightOverride { get; set; }
        public int OverrideStoreyCount { get; set; }
        public double StandardStoreyHeight { get; set; }
        public bool UseInputGeometryHeightOverride { get; set; }
        public double InputGeometryHeightOverride { get; set; }
        public bool MirrorAcrossBaseXAxis { get; set; }
        public bool MirrorAcrossBaseYAxis { get; set; }

        public bool DoubleHeightLobby { get; set; }
        public bool DoubleHeightMechanical { get; set; }

        public List<OperationSaveData> OperationSaveData { get; set; } = new List<OperationSaveData>();
        public List<MassingFloorAssignmentSaveData> FloorAssignments { get; set; } = new List<MassingFloorAssignmentSaveData>();
    }

    [Serializable]
    public class MassingFloorAssignmentSaveData
    {
        public List<int> FloorIds { get; set; } = new List<int>();
        public string IndexSetSpec { get; set; }
        public double Height { get; set; }
        public int StartOffset { get; set; }
        public int EndOffset { get; set; }
        public string TagKey { get; set; }
    }

    /// <summary>
    /// Adds no fields; it only marks the podium record apart from the tower records, which carry an
    /// Id.
    /// </summary>
    [Serializable]
    public class PodiumSaveData : MassingSaveData
    {
    }

    [Serializable]
    public class TowerSaveData : MassingSaveData
    {
        public int Id { get; set; }
    }

    /// <summary>
    /// Type must equal the short class name the registry is keyed by, because OperationToSaveData
    /// writes GetType().Name and loading looks up that exact string.
    /// </summary>
    [Serializable]
    public class OperationSaveData
    {
        public string Type { get; set; }
        public string Phase { get; set; }
        public string Icon { get; set; }
        /// <summary>
        /// For a composite this holds one "SubOperations" entry listing the child OperationSaveData
        /// records; otherwise it holds one entry per UI parameter name.
        /// </summary>
        public Dictionary<string, object> Parameters { get; set; } = new Dictionary<string, object>();
        public bool DoubleHeightLobby { get; set; }
        public bool DoubleHeightMechanical { get; set; }

        public bool UseStoreyHeightOverride { get; set; }
        public int OverrideStoreyCount { get; set; }
        public double StandardStoreyHeight { get; set; }
        public bool UseInputGeometryHeightOverride { get; set; }
        public double InputGeometryHeightOverride { get; set; }
        public List<MassingFloorAssignmentSaveData> FloorAssignments { get; set; } = new List<MassingFloorAssignmentSaveData>();
        public List<BuildingFloorTagSaveData> RequiredFloorTags { get; set; } = new List<BuildingFloorTagSaveData>();
    }

    public static class OperationFactory
    {
        /// <summary>
        /// Logs the type and returns null when the registry has no match, which includes a blank
        /// type; the parameters go to FromSaveData as they are.
        /// </summary>
        public static MassingOperation OperationFromSaveData(string type, Dictionary<string, object> parameters)
        {
            MassingOperation operation = MassingOperationRegistry.CreateOperation(type);

            if (operation == null)
            {
                ReleaseConsole.WriteLine("Unknown operation type: " + type);
                return null;
            }

            operation.FromSaveData(parameters);
            return operation;
        }

        /// <summary>
        /// The phase is set after FromSaveData, so it overrides any phase set while the parameters
        /// were read. Parsing ignores case and also accepts numeric enum strings. A blank or
        /// unparseable phase leaves the operation's own phase in place.
        /// </summary>
        public static MassingOperation OperationFromSaveData(OperationSaveData saveData)
        {
            if (saveData == null)
                return null;

            MassingOperation operation = OperationFromSaveData(saveData.Type, saveData.Parameters);
            if (operation == null)
                return null;

            MassingOperationPhase parsedPhase;
            if (!string.IsNullOrWhiteSpace(saveData.Phase) &&
                Enum.TryParse(saveData.Phase, true, out parsedPhase))
            {
                operation.Phase = parsedPhase;
            }

            return operation;
        }

        /// <summary>
        /// Composite children that are null or FloorHeightsOperation are left out. Each remaining
        /// child is saved recursively, so nested composites become nested SubOperations lists.
        /// </summary>
        public static OperationSaveData OperationToSaveData(MassingOperation operation)
        {
            var saveData = new OperationSaveData
            {
                Type = operation.GetType().Name,
                Phase = operation.Phase.ToString(),
                Parameters = new Dictionary<string, object>()
            };

            var composite = operation as MassingCompositeOperation;
            if (composite != null)
            {
                var childSaveData = composite.Operations
                    .Where(op => op != null && !(op is FloorHeightsOperation))
                    .Select(OperationToSaveData)
                    .ToList<object>();

                saveData.Parameters["SubOperations"] = childSaveData;
            }
            else
            {
                // If a parameter name appears twice, the later value overwrites the earlier one.
                foreach (IUIParameter param in operation.GetParameters())
                    saveData.Parameters[param.Name] = param.SaveData();
            }

            return saveData;
        }
    }
}
