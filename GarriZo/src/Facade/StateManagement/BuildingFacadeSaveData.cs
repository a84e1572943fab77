/*
 * Serializable records for a saved building facade. A building holds zones, and each zone holds
 * its operation list and the Guids of its input Breps. Both levels may carry a link describing a
 * managed export source. A zone style holds a titled operation list with an icon, without the
 * zone's id, visibility or inputs.
 */
using Rhino.Geometry;
using System;
using System.Collections.Generic;

namespace GarriZo.Facade.StateManagement
{
    [Serializable]
    public sealed class FacadeManagedExportLinkData
    {
        public bool IsManaged { get; set; }
        /// <summary>
        /// Defaults to -1 rather than 0, so an unset id differs from id 0; SourceMassingId uses the
        /// same default.
        /// </summary>
        public int SourceBuildingId { get; set; } = -1;
        public FacadeManagedExportSourceKind SourceKind { get; set; }
        public int SourceMassingId { get; set; } = -1;
        /// <summary>
        /// This flag is paired with SourceBasePlane, which defaults to Plane.Unset.
        /// </summary>
        public bool HasSourceBasePlane { get; set; }
        public Plane SourceBasePlane { get; set; } = Plane.Unset;

        /// <summary>
        /// Copies each property. Plane is a struct, so the clone holds its own plane value.
        /// </summary>
        public FacadeManagedExportLinkData Clone()
        {
            return new FacadeManagedExportLinkData
            {
                IsManaged = IsManaged,
                SourceBuildingId = SourceBuildingId,
                SourceKind = SourceKind,
                SourceMassingId = SourceMassingId,
                HasSourceBasePlane = HasSourceBasePlane,
                SourceBasePlane = SourceBasePlane
            };
        }
    }

    [Serializable]
    public class BuildingFacadeSaveData
    {
        public List<FacadeZoneSaveData> FacadeZones { get; set; } = new List<FacadeZoneSaveData>();
        public string Title { get; set; }
        public int Id { get; set; }
        public double FloorHeight { get; set; }
        public Vector3d BaseVector { get; set; }
        /// <summary>
        /// Has no default, unlike FacadeZones, so it stays null unless set.
        /// </summary>
        public FacadeManagedExportLinkData ManagedExportLink { get; set; }
    }

    [Serializable]
    public class FacadeZoneSaveData
    {
        public string Title { get; set; }
        public int Id { get; set; }
        public bool IsVisible { get; set; }
        public FacadeManagedExportLinkData ManagedExportLink { get; set; }
        public List<FacadeOperationSaveData> FacadeOperations { get; set; } = new List<FacadeOperationSaveData>();
        /// <summary>
        /// Starts as an empty list, so a new zone has no input Guids rather than null.
        /// </summary>
        public List<System.Guid> InputBrepGuids { get; set; } = new List<System.Guid>();
    }

    [Serializable]
    public class FacadeZoneStyleData
    {
        public List<FacadeOperationSaveData> Operations { get; set; } = new List<FacadeOperationSaveData>();
        public string Title { get; set; }
        public string Icon { get; set; }
    }
}
