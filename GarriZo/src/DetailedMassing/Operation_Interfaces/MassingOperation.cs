/*
 * Defines the shared contract for a massing pipeline step: a name and description, a run phase, an
 * Apply that works on a Massing context, UI parameters, and restore from saved data. It also keeps
 * issue state for each run. That state holds one fatal issue with its flag, plus a separate list
 * of recoverable issues, and a subclass can clear all of it with ResetIssueState.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using GarriZo.Core.Validation;
using GarriZo.Parameter_Interfaces;
using Rhino.Geometry;


namespace GarriZo.DetailedMassing.Operation_Interfaces
{
    public abstract class MassingOperation
    {
        public abstract string Name { get; }
        public abstract string Description { get; }


        /// <summary>
        /// Raised by OnParametersChanged with the operation itself as both the sender and the
        /// argument.
        /// </summary>
        public event EventHandler<MassingOperation> ParametersChanged;

        public void OnParametersChanged()
        {
            ParametersChanged?.Invoke(this, this);
        }
        public List<Brep> InputBreps { get; set; }

        public List<Brep> DebugDisplay { get; protected set; } = new List<Brep>();
        public List<Color> DebugColours { get; protected set; } = new List<Color>();
        public bool HasIssue { get; private set; }
        public RebuildResult LastIssue { get; private set; }
        protected List<RebuildResult> RecoverableIssues { get; } = new List<RebuildResult>();
        public int RecoverableIssueCount => RecoverableIssues.Count;

        /// <summary>
        /// Indicates where in the massing pipeline this operation should run.
        /// </summary>
        public MassingOperationPhase Phase { get; set; } = MassingOperationPhase.PostFloorSplit;

        /// <summary>Clear any previous non-fatal issue state at the start of an apply pass.</summary>
        protected void ResetIssueState()
        {
            HasIssue = false;
            LastIssue = null;
            RecoverableIssues.Clear();
        }

        /// <summary>
        /// Passing false also drops LastIssue, while passing true keeps whatever LastIssue already
        /// holds.
        /// </summary>
        protected void SetHasIssue(bool hasIssue)
        {
            HasIssue = hasIssue;
            if (!hasIssue)
                LastIssue = null;
        }

        protected void ReportIssue(
            RebuildErrorCode error,
            string message,
            string details = "")
        {
            // Each call replaces the previous fatal issue, so only the most recent one is kept.
            LastIssue = RebuildResult.Fail(error, message, details);
            HasIssue = true;
        }

        protected void ReportRecoverableIssue(
            RebuildErrorCode error,
            string message,
            string details = "")
        {
            // Recoverable issues are collected without setting HasIssue.
            RecoverableIssues.Add(RebuildResult.Fail(error, message, details));
        }

        protected string BuildRecoverableIssuePreview(int maxItems = 6)
        {
            if (RecoverableIssues.Count == 0)
                return "none";

            // Takes the first max(1, maxItems) issues and only then drops blank messages, so fewer
            // may be shown. With 10 issues and the default, the messages of issues 1 to 6 are
            // joined with " | ", and if all of them are blank the result is an empty string rather
            // than "none".
            var sample = RecoverableIssues
                .Take(Math.Max(1, maxItems))
                .Select(x => x?.Message)
                .Where(x => !string.IsNullOrWhiteSpace(x));

            return string.Join(" | ", sample);
        }

        public abstract void Apply(Massing context);
        public abstract List<IUIParameter> GetParameters();
        public abstract void FromSaveData(Dictionary<string, object> parameters);

        public virtual void OnRemoved()
        {
            if (InputBreps != null)
                InputBreps.Clear();

            InputBreps = null;
        }

    }
}
