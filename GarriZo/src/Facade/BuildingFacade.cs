/*
 * Holds a building's facade as a list of zones: it converts the building to and from a save
 * record, gathers geometry from its zones and combines the zones' issue and link-warning flags.
 * The save record keeps floor height in millimeters, and loading converts it back into either the
 * active document's units or the units of a given override document. ComputeHasIssue and TearDown
 * share a torn-down flag, so once TearDown has run, recomputing the status does nothing.
 */
using GarriZo.Facade.StateManagement;
using Rhino;
using Rhino.Geometry;
using System.Collections.Generic;
using System.Linq;

namespace GarriZo.Facade
{
    public class BuildingFacade : GarriZoBase
    {
        private bool _isTornDown;
        private bool _hasLinkWarning;

        public bool HasLinkWarning => _hasLinkWarning;
        public int Id { get; set; }
        public Vector3d BaseVector { get; private set; }

        /// <summary>
        /// The default is 3000 mm, expressed in the active document's units.
        /// </summary>
        public double FloorHeight { get; set; } = DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits(3000d);
        public FacadeManagedExportLinkData ManagedExportLink { get; set; } = new FacadeManagedExportLinkData();

        public List<FacadeZone> FacadeZones { get; set; } = new List<FacadeZone>();

        public BuildingFacade(int id)
        {
            Id = id;
            Name = $"Building {id}";
        }

        public static BuildingFacadeSaveData BuildingFacadeToSaveData(BuildingFacade building)
        {
            // Floor height is stored in millimeters, so the saved value does not depend on
            // document units; a null export link stays null in the record.
            BuildingFacadeSaveData save = new BuildingFacadeSaveData
            {
                Title = building.Name,
                Id = building.Id,
                FloorHeight = DocumentUnitUtils.ConvertActiveDocumentUnitsToMillimeters(building.FloorHeight),
                BaseVector = building.BaseVector,
                ManagedExportLink = building.ManagedExportLink?.Clone(),
                FacadeZones = building.FacadeZones.Select(fz => FacadeZone.FacadeZoneToSaveData(fz)).ToList()
            };
            return save;
        }

        public static BuildingFacade BuildingFacadeFromSaveData(BuildingFacadeSaveData save, LayerUtils layerUtils, RhinoDoc docOverride = null)
        {
            BuildingFacade building = new BuildingFacade(save.Id)
            {
                Name = save.Title
            };
            // With an override document, the stored millimeters are scaled into that document's
            // model units, so 3000 in a meter-based document gives 3.0.
            building.FloorHeight = docOverride != null
                ? save.FloorHeight * RhinoMath.UnitScale(UnitSystem.Millimeters, docOverride.ModelUnitSystem)
                : DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits(save.FloorHeight);
            building.BaseVector = save.BaseVector;
            // A save record without an export link gets a new default one.
            building.ManagedExportLink = save.ManagedExportLink?.Clone() ?? new FacadeManagedExportLinkData();
            // Zones are rebuilt last and receive this building, whose other fields are already
            // set.
            building.FacadeZones = save.FacadeZones.Select(fz => FacadeZone.FacadeZoneFromSaveData(fz, building, layerUtils, docOverride)).ToList();

            return building;
        }

        public override List<GeometryBase> GetAllSubMassingBreps()
        {
            List<GeometryBase> allBreps = new List<GeometryBase>();
            foreach (FacadeZone fz in FacadeZones)
            {
                allBreps.AddRange(fz.CurrentBreps.Select(o => o.Item1));
                // Each block transform's Item3 is a nested list, which is flattened into single
                // geometries.
                allBreps.AddRange(fz.BlockTransforms.SelectMany(o => o.Item3.SelectMany(c => c)).ToList());
            }
            return allBreps;
        }

        public void ComputeHasIssue()
        {
            // TearDown empties the zones, so this early return keeps the last flags instead of
            // resetting them to false.
            if (_isTornDown) return;

            // Flags are OR-ed across zones, so an empty zone list gives no issue and no warning.
            bool hasIssue = false;
            bool hasLinkWarning = false;
            foreach (FacadeZone fz in FacadeZones)
            {
                if (fz.HasLinkWarning)
                {
                    hasLinkWarning = true;
                }
                if (fz.HasIssue)
                {
                    hasIssue = true;
                }
            }
            _hasLinkWarning = hasLinkWarning;
            SetHasIssueInternal(hasIssue);
        }

        public void TearDown()
        {
            // Later calls return immediately, so zones are torn down at most once.
            if (_isTornDown) return;
            _isTornDown = true;

            foreach (FacadeZone fz in FacadeZones)
            {
                fz?.TearDown();
            }
            FacadeZones.Clear();
            ClearIssueStatusSubscriptions();
        }
    }
}
