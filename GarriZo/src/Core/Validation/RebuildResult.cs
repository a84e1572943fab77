/*
 * Carries the outcome of a rebuild: a status flag, a message, error and warning codes and the
 * failing step, with a massing subtype that adds brep and mesh lists for display. Every factory on
 * both classes returns a MassingRebuildResult, so callers can downcast a result made by any of
 * them.
 */
using System.Collections.Generic;
using GarriZo.Facade.Operation_Interfaces;
using Rhino.Geometry;

namespace GarriZo.Core.Validation
{
    public class RebuildResult
    {
        /// <summary>
        /// Defaults to false, so a result is successful only when a caller sets Ok to true; no
        /// factory here does.
        /// </summary>
        public bool Ok { get; set; } = false;

        // Core message/diagnostics payload
        public string Message { get; protected set; } = "";
        public string Details { get; protected set; } = "";

        // Optional: UI/debug aids
        public RebuildErrorCode Error { get; protected set; } = RebuildErrorCode.None;
        public RebuildWarningCode WarningCode { get; protected set; } = RebuildWarningCode.None;
        /// <summary>
        /// Nullable so that "no failing step" is not confused with step index 0.
        /// </summary>
        public int? FailedOpIndex { get; protected set; }
        public string FailedOpName { get; protected set; }

        public FacadeOperation Operation { get; protected set; } = null;

        public static RebuildResult Fail(
            RebuildErrorCode error,
            string message,
            string details = "",
            int? failedStepIndex = null,
            string failedOpName = null,
            FacadeOperation operation = null)
        {
            // Builds the massing subtype even from the base class; Operation is set here but not
            // by the massing Fail below.
            return new MassingRebuildResult
            {
                Ok = false,
                Error = error,
                Message = message,
                Details = details,
                FailedOpIndex = failedStepIndex,
                FailedOpName = failedOpName,
                Operation = operation
            };
        }

        public static RebuildResult Warn(
            RebuildWarningCode warning,
            string message,
            string details = "",
            FacadeOperation operation = null)
        {
            // A warning still has Ok false and leaves Error at None, so the codes, not Ok, tell a
            // warning from a failure.
            return new MassingRebuildResult
            {
                Ok = false,
                WarningCode = warning,
                Message = message,
                Details = details,
                Operation = operation
            };
        }
    }

    public sealed class MassingRebuildResult : RebuildResult
    {
        /// <summary>
        /// No initialiser, so null until set.
        /// </summary>
        public List<Brep> Breps { get; set; }
        public List<Mesh> Meshes { get; set; }

        /// <summary>
        /// Hides the base Fail, so the overload used depends on the static type named in the call.
        /// Lists left out are assigned null, which replaces the empty-list initialisers below.
        /// </summary>
        public static new MassingRebuildResult Fail(
            RebuildErrorCode error,
            string message,
            string details = "",
            int? failedOpIndex = null,
            string failedOpName = null,
            List<Brep> violatingBreps = null,
            List<Mesh> violatingMeshes = null,
            List<Brep> pendingBreps = null,
            List<Mesh> pendingMeshes = null,
            List<Brep> wireBreps = null)
        {
            return new MassingRebuildResult
            {
                Ok = false,
                Error = error,
                Message = message,
                Details = details,
                FailedOpIndex = failedOpIndex,
                FailedOpName = failedOpName,
                ViolatingBreps = violatingBreps,
                ViolatingMeshes = violatingMeshes,
                PendingBreps = pendingBreps,
                PendingMeshes = pendingMeshes,
                WireBreps = wireBreps,
            };
        }

        public List<Brep> ViolatingBreps { get; set; } = new List<Brep>();
        public List<Mesh> ViolatingMeshes { get; set; } = new List<Mesh>();
        public List<Brep> WireBreps { get; set; } = new List<Brep>();
        public List<Brep> PendingBreps { get; set; } = new List<Brep>();
        public List<Mesh> PendingMeshes { get; set; } = new List<Mesh>();
    }
}
