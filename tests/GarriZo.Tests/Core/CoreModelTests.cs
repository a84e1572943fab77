/*
 * Two tests of the core model inside a Rhino document set to metres. A 30 by 20 plan rectangle is
 * extruded and rebuilt into one solid per storey. The same floors then feed a facade zone whose
 * floor-plate operation defines one plate block, and the zone's transforms place one instance per
 * storey. Both tests share the "Rhino document" xUnit collection, so they run one at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GarriZo;
using GarriZo.DetailedMassing;
using GarriZo.Facade;
using GarriZo.Facade.Operations;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;

namespace GarriZo.Tests.Core
{
    /// <summary>The core model on its own: a massing cut into floors, and a facade zone emitting blocks.</summary>
    [Collection("Rhino document")]
    public class CoreModelTests
    {
        /// <summary>
        /// Metres make the test's plain numbers lengths in metres, so 3.5 is a storey height and
        /// 0.2 is a 200 mm plate.
        /// </summary>
        private static RhinoDoc NewMetricDocument()
        {
            var doc = RhinoDoc.Create(null);
            doc.ModelUnitSystem = UnitSystem.Meters;
            return doc;
        }

        /// <summary>
        /// The polyline repeats its first point, so the rectangle is closed. It is added to the
        /// document for an id, and that id is the plan reference the podium is rebuilt from. The
        /// overrides pin the storey count and height, and the total height is storeys times storey
        /// height, e.g. 5 × 3.5 = 17.5.
        /// </summary>
        private static PodiumMassing BuildPodium(RhinoDoc doc, int storeys, double storeyHeight)
        {
            var plan = new PolylineCurve(new[] { new Point3d(0, 0, 0), new Point3d(30, 0, 0), new Point3d(30, 20, 0), new Point3d(0, 20, 0), new Point3d(0, 0, 0) });
            var curveId = doc.Objects.AddCurve(plan);
            // The plan is resolved to breps at the full podium height; exactly one brep is
            // expected from one closed curve.
            var breps = Massing.ResolveBrepsFromPlanReferences(new[] { curveId }, storeys * storeyHeight);
            Assert.Single(breps);
            var podium = new PodiumMassing(breps, new List<Guid>(), new BuildingMassing(0))
            {
                UseStoreyHeightOverride = true,
                OverrideStoreyCount = storeys,
                StandardStoreyHeight = storeyHeight,
                UseInputGeometryHeightOverride = true,
                InputGeometryHeightOverride = storeys * storeyHeight,
            };
            podium.SetPlanInputReferences(new List<Guid> { curveId }, null, storeys);
            return podium;
        }

        [Fact]
        public void PodiumFromPlanCurve_RebuildsIntoOneFloorSolidPerStorey()
        {
            var doc = NewMetricDocument();
            var podium = BuildPodium(doc, 5, 3.5);

            var result = podium.RebuildMassingFrom();

            Assert.True(result.Ok);
            // Sorting by lowest Z makes index i the i-th storey, whatever order CurrentBreps
            // returns.
            var floors = podium.CurrentBreps.OrderBy(b => b.GetBoundingBox(true).Min.Z).ToList();
            Assert.Equal(5, floors.Count);
            for (var i = 0; i < floors.Count; i++)
            {
                var box = floors[i].GetBoundingBox(true);
                // Floor i spans i × 3.5 to (i + 1) × 3.5, e.g. floor 2 from 7.0 to 10.5, checked
                // to six decimals.
                Assert.Equal(i * 3.5, box.Min.Z, 6);
                Assert.Equal((i + 1) * 3.5, box.Max.Z, 6);
                Assert.True(floors[i].IsSolid);
                // Each floor holds 30 × 20 × 3.5 = 2100 cubic metres.
                Assert.Equal(30 * 20 * 3.5, floors[i].GetVolume(), 4);
            }

            // The five floors sum to 30 × 20 × 17.5 = 10500, the whole extrusion, with a looser
            // precision for the summed value.
            Assert.Equal(30 * 20 * 17.5, floors.Sum(b => b.GetVolume()), 3);
        }

        [Fact]
        public void FacadeZoneWithFloorPlates_SolvesAndEmitsBlocksIntoTheDocument()
        {
            var doc = NewMetricDocument();
            var podium = BuildPodium(doc, 3, 3.5);
            Assert.True(podium.RebuildMassingFrom().Ok);
            // The layer helper is bound to this document before the operation that writes onto its
            // layers is built.
            var layers = new LayerUtils();
            layers.InitializeForDoc(doc);

            var building = new BuildingFacade(0);
            var zone = new FacadeZone(podium.CurrentBreps, new List<Guid>(), building);
            building.FacadeZones.Add(zone);
            // The operation is built against the zone's plate operation list and then added to it,
            // so GetAllOperations sees it.
            var floorPlates = new CreateFloorPlateBlockOperation(zone.PlateOperations, layers);
            zone.PlateOperations.AddOperation(floorPlates);
            var operations = zone.GetAllOperations();
            // Optional dependencies are wired before required ones; a null result counts as
            // success, and only a non-null result that is not Ok fails.
            Assert.DoesNotContain(zone.WireOptionalDependencies(operations), r => r != null && !r.Ok);
            Assert.DoesNotContain(zone.WireDependencies(operations), r => r != null && !r.Ok);

            // Applying every composite operation with the zone is the solve that creates the block
            // definition and the zone's transforms.
            foreach (var composite in zone.CompositeOperations)
            {
                composite.Apply(zone);
            }

            // The solve leaves one shared 200 mm plate definition on the facade floor-plate layer.
            Assert.False(floorPlates.HasIssue);
            // The single live definition is taken, skipping null or deleted entries.
            var definition = Assert.Single(doc.InstanceDefinitions, d => d != null && !d.IsDeleted);
            Assert.StartsWith("GarriZo_Facade_", definition.Name);
            var plate = Assert.Single(definition.GetObjects());
            Assert.Equal("GarriZo::Facade::Tower::Floor Plates", doc.Layers[plate.Attributes.LayerIndex].FullPath);
            // The one plate is 30 × 20 × 0.2 = 120 cubic metres.
            Assert.Equal(30 * 20 * 0.2, ((Brep)plate.Geometry).GetVolume(), 6);

            // The designer's preview then places the zone's block transforms on the facade scope layer.
            var scopeLayer = layers.GetFacadeScopeLayerIndex(zone);
            // Item1 of each tuple is passed as the definition for AddInstanceObject, and Item4
            // holds one transform per instance.
            foreach (var block in zone.BlockTransforms)
            {
                foreach (var xform in block.Item4)
                {
                    doc.Objects.AddInstanceObject(block.Item1, xform, new ObjectAttributes { LayerIndex = scopeLayer });
                }
            }

            var instances = doc.Objects.OfType<InstanceObject>().OrderBy(o => o.Geometry.GetBoundingBox(true).Min.Z).ToList();
            Assert.Equal(3, instances.Count);
            for (var i = 0; i < instances.Count; i++)
            {
                Assert.Equal(definition.Id, instances[i].InstanceDefinition.Id);
                Assert.Equal("GarriZo::Facade::Tower", doc.Layers[instances[i].Attributes.LayerIndex].FullPath);
                var box = instances[i].Geometry.GetBoundingBox(true);
                // Plate i sits from (0, 0, i × 3.5) to (30, 20, i × 3.5 + 0.2), e.g. plate 2 from
                // z = 7 to 7.2, within 1e-6 as a point distance.
                Assert.True(box.Min.DistanceTo(new Point3d(0, 0, i * 3.5)) < 1e-6, $"plate {i} min {box.Min}");
                Assert.True(box.Max.DistanceTo(new Point3d(30, 20, i * 3.5 + 0.2)) < 1e-6, $"plate {i} max {box.Max}");
            }
        }
    }
}
