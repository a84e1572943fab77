using System;
using System.Collections.Generic;
using System.Globalization;
using Rhino.Geometry;

namespace GarriZo.Facade.Operation_Interfaces
{
    /// <summary>
    /// Planned placement instance. Contains only placement and deduplication identity data.
    /// No layer policy is stored here because layer assignment is owned by LayerUtils.
    /// </summary>
    public sealed class FacadePlannedInstance
    {
        public Plane PlacementPlane { get; set; }
        public string SemanticSourceId { get; set; }
        public string SignatureKey { get; set; }
        /// <summary>
        /// Lazy payload factory. Invoked only when the instance is not cached or emit profile
        /// requires geometry generation. Returns null to indicate the payload should be skipped.
        /// </summary>
        public Func<FacadeDefinitionPayload> PayloadFactory { get; set; }
    }

    public sealed class FacadePlacementPlan
    {
        public List<FacadePlannedInstance> Instances { get; } = new List<FacadePlannedInstance>();
    }

    public static class FacadePlacementPlanContract
    {
        /// <summary>
        /// Checks, in order, for a null instance, an invalid plane and a blank key, and reports the
        /// first failure in detail. PayloadFactory is not checked.
        /// </summary>
        public static bool TryValidateInstance(
            FacadePlannedInstance instance,
            out string detail)
        {
            detail = string.Empty;
            if (instance == null)
            {
                detail = "instance=null";
                return false;
            }

            if (!instance.PlacementPlane.IsValid)
            {
                detail = "placement_plane=invalid";
                return false;
            }

            if (string.IsNullOrWhiteSpace(instance.SignatureKey))
            {
                detail = "signature_key=missing";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Stops at the first invalid instance and reports its list position. An empty plan passes.
        /// </summary>
        public static bool TryValidatePlan(
            FacadePlacementPlan plan,
            out string detail)
        {
            detail = string.Empty;
            if (plan == null)
            {
                detail = "plan=null";
                return false;
            }

            if (plan.Instances == null)
            {
                detail = "instances=null";
                return false;
            }

            for (int i = 0; i < plan.Instances.Count; i++)
            {
                if (!TryValidateInstance(plan.Instances[i], out var instanceDetail))
                {
                    detail = string.Format(
                        CultureInfo.InvariantCulture,
                        "instance_index={0}, detail={1}",
                        i,
                        instanceDetail);
                    return false;
                }
            }

            return true;
        }
    }
}
