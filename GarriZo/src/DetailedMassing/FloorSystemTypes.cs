using System;
using System.Collections.Generic;
using System.Linq;
using GarriZo.Facade.Operation_Interfaces;
using GarriZo.Parameter_Interfaces;
using Rhino;
using Rhino.Geometry;

namespace GarriZo.DetailedMassing
{
    public sealed class BuildingFloorTagDefinition
    {
        /// <summary>
        /// A fresh 32-hex-digit id is made per instance; Clone copies it, so a clone has the same
        /// identity.
        /// </summary>
        public string RuntimeId { get; set; } = Guid.NewGuid().ToString("N");

        public string Key { get; set; } = string.Empty;

        public double Height { get; set; }

        public BuildingFloorTagDefinition Clone()
        {
            return new BuildingFloorTagDefinition
            {
                RuntimeId = RuntimeId,
                Key = Key,
                Height = Height
            };
        }
    }

    public sealed class MassingFloorAssignment
    {
        /// <summary>
        /// Comma/space/range selector such as "0,3-5,8,11-18".
        /// </summary>
        public string IndexSetSpec { get; set; } = "0";

        /// <summary>
        /// Concrete floor ids produced by the last IndexSet resolve.
        /// </summary>
        public List<int> ResolvedFloorIds { get; set; } = new List<int>();

        /// <summary>
        /// Height for the current segment, in document units.
        /// </summary>
        public double Height { get; set; } = 0.0;


        /// <summary>
        /// Offsets default to zero, so by default nothing is shifted.
        /// </summary>
        public int StartOffset { get; set; } = 0;
        public int EndOffset { get; set; } = 0;

        /// <summary>
        /// Optional display tag key used by the floor-band tagging pipeline.
        /// </summary>
        public string TagKey { get; set; } = string.Empty;

        public MassingFloorAssignment Clone()
        {
            return new MassingFloorAssignment
            {
                IndexSetSpec = IndexSetSpec,
                ResolvedFloorIds = ResolvedFloorIds?.ToList() ?? new List<int>(),
                Height = Height,
                StartOffset = StartOffset,
                EndOffset = EndOffset,
                TagKey = TagKey
            };
        }
    }

    public sealed class FloorBand
    {
        public int FloorId { get; set; }
        public double BottomZ { get; set; }
        public double TopZ { get; set; }
        public double Height { get; set; }
        public FloorBandKind Kind { get; set; }
        public string Label { get; set; } = string.Empty;

        /// <summary>
        /// Optional device/display tag key that corresponds to a BuildingFloorTagDefinition.
        /// </summary>
        public string TagKey { get; set; } = string.Empty;
    }
}
