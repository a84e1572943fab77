/*
 * Plain data types passed into and returned from the action runner: per-run options, a read-only
 * result built through three factories, and records for running and finished async tasks.
 */
using System;
using System.Collections.Generic;

namespace GarriZo.Execution
{
	public sealed class ActionRunOptions
	{
		/// <summary>
		/// Read only by the async runner, which then moves the body onto the thread pool;
		/// synchronous Run ignores it.
		/// </summary>
		public bool RunInBackground { get; set; }
		public bool ShowInBackgroundDialog { get; set; }
		public ActionCallSource Source { get; set; } = ActionCallSource.Other;
		public bool ShowUserDialogOnError { get; set; } = true;

		/// <summary>
		/// Created empty for each options instance; the runner hands the whole options object to
		/// CrashReporter on failure.
		/// </summary>
		public Dictionary<string, object> Context { get; } =
				new Dictionary<string, object>();
	}

	/// <summary>
	/// Ok is false for both cancellations and failures; Cancelled tells them apart, and Exception
	/// and ReportPath are set only by Failure.
	/// </summary>
	public sealed class ActionRunResult
	{
		public bool Ok { get; private set; }
		public bool Cancelled { get; private set; }
		public Exception Exception { get; private set; }
		public string ReportPath { get; private set; }
		public long ElapsedMs { get; private set; }
		public string ActionName { get; private set; }

		public static ActionRunResult Success(string actionName, long ms) =>
			new ActionRunResult { Ok = true, ActionName = actionName, ElapsedMs = ms };

		public static ActionRunResult Canceled(string actionName, long ms) =>
			new ActionRunResult { Ok = false, Cancelled = true, ActionName = actionName, ElapsedMs = ms };

		public static ActionRunResult Failure(string actionName, Exception ex, string reportPath, long ms) =>
			new ActionRunResult { Ok = false, ActionName = actionName, Exception = ex, ReportPath = reportPath, ElapsedMs = ms };
	}

	/// <summary>
	/// The runner keeps one live instance per running task and flips CancelRequested on cancel;
	/// callers only receive copies.
	/// </summary>
	public sealed class ActionTaskInfo
	{
		public Guid Id { get; set; }
		public string Name { get; set; }
		public DateTime StartedUtc { get; set; }
		public ActionCallSource Source { get; set; }
		public bool CanCancel { get; set; }
		public bool CancelRequested { get; set; }
	}

	/// <summary>
	/// Task info captured at completion plus the outcome and elapsed time taken from the run's
	/// result.
	/// </summary>
	public sealed class ActionTaskHistoryInfo
	{
		public Guid Id { get; set; }
		public string Name { get; set; }
		public DateTime StartedUtc { get; set; }
		public DateTime CompletedUtc { get; set; }
		public ActionCallSource Source { get; set; }
		public bool CanCancel { get; set; }
		public bool CancelRequested { get; set; }
		public bool Ok { get; set; }
		public bool Cancelled { get; set; }
		public long ElapsedMs { get; set; }
	}
}
