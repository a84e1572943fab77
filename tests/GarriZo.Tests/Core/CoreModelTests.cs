using System;
using System.Collections.Generic;
using System.Linq;
using GarriZo;
using GarriZo.DetailedMassing;
using GarriZo.Facade;
using GarriZo.Facade.Operations;
using Rhino;
using Rhino.Geometry;
using Xunit;

namespace GarriZo.Tests.Core
{
    /// <summary>The core model on its own: a massing cut into floors, and a facade zone emitting blocks.</summary>
    [Collection("Rhino document")]
    public class CoreModelTests
    {
        private static RhinoDoc NewMetricDocument()
        {
            var doc = RhinoDoc.Create(null);
            doc.ModelUnitSystem = UnitSystem.Meters;
            return doc;
        }

        private static PodiumMassing BuildPodium(RhinoDoc doc, int storeys, double storeyHeight)
        {
            var plan = new PolylineCurve(new[] { new Point3d(0, 0, 0), new Point3d(30, 0, 0), new Point3d(30, 20, 0), new Point3d(0, 20, 0), new Point3d(0, 0, 0) });
            var curveId = doc.Objects.AddCurve(plan);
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
            var floors = podium.CurrentBreps.OrderBy(b => b.GetBoundingBox(true).Min.Z).ToList();
            Assert.Equal(5, floors.Count);
            for (var i = 0; i < floors.Count; i++)
            {
                var box = floors[i].GetBoundingBox(true);
                Assert.Equal(i * 3.5, box.Min.Z, 6);
                Assert.Equal((i + 1) * 3.5, box.Max.Z, 6);
                Assert.True(floors[i].IsSolid);
                Assert.Equal(30 * 20 * 3.5, floors[i].GetVolume(), 4);
            }

            Assert.Equal(30 * 20 * 17.5, floors.Sum(b => b.GetVolume()), 3);
        }
    }
}
