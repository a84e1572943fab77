/*
 * Wraps caller-supplied action delegates with timing, an ambient action name and failure handling.
 * Run executes synchronously, while every RunAsync overload funnels into RunAsyncInternal.
 * RunAsyncInternal also registers the run in a lock-guarded table of running tasks, may move the
 * body onto the thread pool, and on completion moves it into a bounded newest-first history.
 * Failures either rethrow under the passthrough policy or go through HandleReleaseFailure, where
 * only the first one writes a crash report, attempts a recovery save, shows a dialog and exits
 * Rhino. Changes to the running set raise RunningTasksChanged, coalesced so a burst of changes
 * produces few handler calls.
 */
using GarriZo.Rh;
using Eto.Forms;
using Rhino.FileIO;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using MessageBox = Eto.Forms.MessageBox;

namespace GarriZo.Execution
{
	/// <summary>
	/// Runs named actions and turns failures into results or a fatal shutdown, following
	/// GarriZoRuntime.Policy. Only async runs are tracked as running tasks and kept in the recent
	/// history.
	/// </summary>
	public sealed class ActionRunner : IActionRunner
	{
		/// <summary>
		/// Guards both _runningTasks and _recentTasks; every read or write of either collection in
		/// this class takes this lock.
		/// </summary>
		private readonly object _runningLock = new object();
		private readonly Dictionary<Guid, RunningTaskState> _runningTasks = new Dictionary<Guid, RunningTaskState>();
		private readonly List<ActionTaskHistoryInfo> _recentTasks = new List<ActionTaskHistoryInfo>();
		private const int MaxRecentTasks = 25;
		/// <summary>
		/// Set by every handled failure and by TripFaultedState; nothing in this class clears it.
		/// </summary>
		private volatile bool _isFaulted;
		public bool IsFaulted => _isFaulted;
		/// <summary>
		/// AsyncLocal values flow into awaited continuations and Task.Run bodies started from the
		/// setting context, so code inside an action can query these statics without a runner
		/// reference.
		/// </summary>
		private static readonly AsyncLocal<bool> _isBackgroundExecutionContext = new AsyncLocal<bool>();
		private static readonly AsyncLocal<string> _currentActionName = new AsyncLocal<string>();
		public static bool IsBackgroundExecutionContext => _isBackgroundExecutionContext.Value;

		public static string CurrentActionName => _currentActionName.Value;

		/// <summary>
		/// Stays 0 until the first handled failure claims it with CompareExchange; it is never
		/// reset, so HandleFatal runs at most once per runner instance.
		/// </summary>
		private int _fatalHandledOnce = 0;

		public event EventHandler RunningTasksChanged;
		/// <summary>
		/// Scheduled is 1 while a dispatch is queued or running; Requested is 1 when a change has
		/// arrived that no handler call has yet reported.
		/// </summary>
		private int _runningTasksChangedDispatchScheduled;
		private int _runningTasksChangedDispatchRequested;

		public ActionRunResult Run(
						string name,
						Action body,
						ActionRunOptions options = null)
		{
			// Sync runs are not registered as tasks, so they never appear in GetRunningTasks or
			// the history, and RunInBackground has no effect here.
			options = options ?? new ActionRunOptions();

			var sw = Stopwatch.StartNew();
			// The previous name is restored in finally, so a nested Run reports its own name and
			// the outer name comes back afterwards.
			var previousName = _currentActionName.Value;
			_currentActionName.Value = name;

			try
			{
				body();
				sw.Stop();

				return ActionRunResult.Success(name, sw.ElapsedMilliseconds);
			}
			catch (Exception ex)
			{
				sw.Stop();

				// Under the passthrough policy the exception reaches the caller unchanged;
				// otherwise it becomes a Failure result.
				if (GarriZoRuntime.Policy == FailurePolicy.ExceptionPassthrough)
					throw;

				return HandleReleaseFailure(name, ex, options, sw.ElapsedMilliseconds);
			}
			finally
			{
				_currentActionName.Value = previousName;
			}
		}

		public ActionRunResult Run<T>(
			string name,
			Func<T> body,
			out T value,
			ActionRunOptions options = null)
		{
			// If body throws and the failure is handled, value comes back as default(T) alongside
			// the Failure result.
			T localValue = default(T);

			var result = Run(name, () =>
			{
				localValue = body();
			}, options);

			value = localValue;
			return result;
		}

		public Task<ActionRunResult> RunAsync(
			string name,
			Func<Task> body,
			ActionRunOptions options = null)
		{
			// Parameterless bodies get canCancel false, so their token is CancellationToken.None
			// and CancelTask refuses them.
			return RunAsyncInternal(name, _ => body(), options, canCancel: false);
		}

		public Task<ActionRunResult> RunAsync(
			string name,
			Func<CancellationToken, Task> body,
			ActionRunOptions options = null)
		{
			return RunAsyncInternal(name, body, options, canCancel: true);
		}

		public async Task<Tuple<ActionRunResult, T>> RunAsync<T>(
			string name,
			Func<Task<T>> body,
			ActionRunOptions options = null)
		{
			T value = default(T);

			var result = await RunAsync(name, async () =>
			{
				// The value is captured inside the lambda because the untyped RunAsync only
				// returns the result.
				value = await body().ConfigureAwait(true);
			}, options).ConfigureAwait(true);

			return Tuple.Create(result, value);
		}
		public async Task<(ActionRunResult Result, T Value)> RunAsync<T>(
				string name,
				Func<CancellationToken, Task<T>> body,
				ActionRunOptions options = null)
		{
			T value = default(T);

			var result = await RunAsync(name, async token =>
			{
				value = await body(token).ConfigureAwait(false);
			}, options).ConfigureAwait(true);

			return (result, value);
		}
		/// <summary>
		/// Adapts the Tuple-returning overload to the value-tuple shape the interface declares.
		/// </summary>
		async Task<(ActionRunResult Result, T Value)> IActionRunner.RunAsync<T>(
	string name,
	Func<Task<T>> body,
	ActionRunOptions options)
		{
			var tuple = await RunAsync(name, body, options).ConfigureAwait(true);
			return (tuple.Item1, tuple.Item2);
		}

		private async Task<ActionRunResult> RunAsyncInternal(
						string name,
						Func<CancellationToken, Task> body,
						ActionRunOptions options,
						bool canCancel)
		{
			options = options ?? new ActionRunOptions();

			var sw = Stopwatch.StartNew();
			RunningTaskState taskState = null;
			CancellationToken token = CancellationToken.None;
			var previousName = _currentActionName.Value;
			_currentActionName.Value = name;
			// options was defaulted above, so every async run is registered and listed by
			// GetRunningTasks until finally unregisters it.
			if (options != null)
			{
				taskState = RegisterTask(name, options, canCancel);
				token = taskState.Cts != null ? taskState.Cts.Token : CancellationToken.None;
			}
			ActionRunResult finalResult = null;

			try
			{
				// Background runs execute on the thread pool with the background flag set; passing
				// token to Task.Run means a run cancelled before it starts ends as Canceled
				// without body being called.
				if (options.RunInBackground)
				{
					await Task.Run(async () =>
					{
						var previous = _isBackgroundExecutionContext.Value;
						_isBackgroundExecutionContext.Value = true;
						try
						{
							await body(token).ConfigureAwait(false);
						}
						finally
						{
							_isBackgroundExecutionContext.Value = previous;
						}
					}, token).ConfigureAwait(true);
				}
				else
				{
					// The flag is explicitly cleared so a foreground action nested inside a
					// background one does not report itself as background.
					var previous = _isBackgroundExecutionContext.Value;
					_isBackgroundExecutionContext.Value = false;
					try
					{
						await body(token).ConfigureAwait(true);
					}
					finally
					{
						_isBackgroundExecutionContext.Value = previous;
					}
				}
				sw.Stop();

				// A body that returns normally after cancellation was requested still counts as
				// Canceled, not Success.
				if (token.IsCancellationRequested)
				{
					finalResult = ActionRunResult.Canceled(name, sw.ElapsedMilliseconds);
				}
				else
				{
					finalResult = ActionRunResult.Success(name, sw.ElapsedMilliseconds);
				}
			}
			catch (OperationCanceledException) when (token.IsCancellationRequested)
			{
				sw.Stop();
				finalResult = ActionRunResult.Canceled(name, sw.ElapsedMilliseconds);
			}
			catch (Exception ex)
			{
				sw.Stop();

				// Rethrowing still runs finally, which records the run in history with an
				// UnknownFailure result because finalResult is still null.
				if (GarriZoRuntime.Policy == FailurePolicy.ExceptionPassthrough)
					throw;

				finalResult = HandleReleaseFailure(name, ex, options, sw.ElapsedMilliseconds);
			}
			finally
			{
				_currentActionName.Value = previousName;
				if (taskState != null)
				{
					// History is written before unregistering, so a listener reacting to the
					// removal event already sees the finished entry.
					AddRecentTask(taskState.Info, finalResult ?? UnknownFailure(name, sw.ElapsedMilliseconds));
					UnregisterTask(taskState.Info.Id);
				}
			}

			return finalResult ?? UnknownFailure(name, sw.ElapsedMilliseconds);
		}

		private ActionRunResult HandleReleaseFailure(
						string name,
						Exception ex,
						ActionRunOptions options,
						long elapsedMs)
		{
			// The faulted flag is set on every handled failure, including suppressed ones.
			_isFaulted = true;
			string reportPath = null;
			// Only the first failure writes a crash report and runs HandleFatal; later ones just
			// log and return a Failure whose ReportPath is null.
			if (Interlocked.CompareExchange(ref _fatalHandledOnce, 1, 0) == 0)
			{
				try { reportPath = CrashReporter.TryWriteReport(name, ex, options); } catch { }
				HandleFatal(name, ex, reportPath, options);
			}
			else
			{
				try { ReleaseConsole.WriteLine("[GarriZo] Additional fatal action suppressed: " + name); } catch { }
			}
			return ActionRunResult.Failure(name, ex, reportPath, elapsedMs);
		}

		/// <summary>
		/// Used when no result was produced because an exception escaped the catch blocks, such as
		/// the passthrough rethrow.
		/// </summary>
		private static ActionRunResult UnknownFailure(string name, long elapsedMs)
		{
			return ActionRunResult.Failure(
				name,
				new Exception("Unknown action failure."),
				null,
				elapsedMs);
		}

		private static void HandleFatal(
						string actionName,
						Exception ex,
						string reportPath,
						ActionRunOptions options)
		{
			// In scripted mode the failure is only logged: no recovery save, dialog or exit
			// happens, so the scripted session keeps running.
			var plugin = GarriZoPlugin.Instance;
			if (plugin?.IsInScriptedMode == true)
			{
				try
				{
					ReleaseConsole.WriteLine("[GarriZo][E2E] Fatal action failure captured (no forced exit): " + actionName);
					if (!string.IsNullOrWhiteSpace(reportPath))
						ReleaseConsole.WriteLine("[GarriZo][E2E] Crash report: " + reportPath);
					if (ex != null)
						ReleaseConsole.WriteLine("[GarriZo][E2E] Exception: " + ex);
				}
				catch { }
				return;
			}

			// The recovery save runs before the dialog and exit so the document is written while
			// still open; a null path means nothing was saved.
			string recoveryPath = TryRecoverySave();

			CrashReporter.TryAttachRecoveryToBundle(reportPath, recoveryPath);

			SafeUIFatalErrorWithSupport(
				"Action: " + actionName,
				reportPath,
				recoveryPath,
				"Rhino will now close.");


			// Exit is marshalled to the UI thread; if marshalling itself throws, Exit is attempted
			// directly on the current thread.
			try
			{
				Rhino.RhinoApp.InvokeOnUiThread(new Action(() => {
					try { Rhino.RhinoApp.Exit(); } catch { }
				}));
			}
			catch
			{
				try { Rhino.RhinoApp.Exit(); } catch { }
			}
		}

		public static string TryRecoverySave()
		{
			// Returns null when there is no current document, it has no unsaved changes, the write
			// reports failure or anything throws; otherwise returns the path of a .3dm on the
			// desktop named with the local time to the second.
			try
			{
				var doc = GarriZoPlugin.Instance?.CurrentDocument;
				if (doc == null) return null;
				if (!doc.Modified) return null;

				var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
				var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
				var path = Path.Combine(desktop, "GarriZo_Recovery_" + timestamp + ".3dm");

				var opts = new FileWriteOptions();
				// Suppressing dialogs keeps the write from stopping for user input on the fatal
				// path.
				opts.SuppressDialogBoxes = true;

				bool ok = doc.WriteFile(path, opts);
				return ok ? path : null;
			}
			catch { return null; }
		}

		/// <summary>
		/// Shows the message in a Rhino dialog, or writes it to the console with newlines flattened
		/// to spaces when in scripted mode or when the dialog throws.
		/// </summary>
		public static void SafeUIError(string message)
		{
			var plugin = GarriZoPlugin.Instance;
			if (plugin?.IsInScriptedMode == true)
			{
				try { ReleaseConsole.WriteLine("[GarriZo] " + message.Replace("\n", " ")); }
				catch { }
				return;
			}

			try
			{
				Rhino.UI.Dialogs.ShowMessage(message, "GarriZo");
			}
			catch
			{
				try { ReleaseConsole.WriteLine("[GarriZo] " + message.Replace("\n", " ")); }
				catch { }
			}
		}

		public static void SafeUIFatalErrorWithSupport(
				string contextLine,
				string reportPath,
				string recoveryPath,
				string closingLine)
		{
			// The crash bundle folder is shown when CrashReporter resolves one, otherwise the
			// report file path; blank context or location lines are left out of the message.
			var bundlePath = CrashReporter.GetBundleFolderPath(reportPath);
			var bundleToShow = string.IsNullOrWhiteSpace(bundlePath) ? reportPath : bundlePath;

			var msg =
					"GarriZo hit a fatal error.\n" +
					(string.IsNullOrWhiteSpace(contextLine) ? "" : contextLine + "\n") +
					(string.IsNullOrWhiteSpace(bundleToShow) ? "" : "Crash package: " + bundleToShow + "\n") +
					"Email this folder to support@company.example.\n" +
					closingLine;

			var plugin = GarriZoPlugin.Instance;
			if (plugin?.IsInScriptedMode == true)
			{
				try { ReleaseConsole.WriteLine("[GarriZo] " + msg.Replace("\n", " ")); }
				catch { }
				return;
			}

			// Any exception from the Eto message box falls back to SafeUIError, which tries a
			// Rhino dialog and then the console.
			try
			{
				var result = MessageBox.Show(
					msg + "\n\nOpen crash report folder now?",
					"GarriZo Crash Report",
					MessageBoxButtons.YesNo,
					MessageBoxType.Error,
					MessageBoxDefaultButton.Default);

				if (result == DialogResult.Yes)
					TryOpenCrashReportFolder(reportPath);
			}
			catch
			{
				SafeUIError(msg);
			}
		}

		private static void TryOpenCrashReportFolder(string reportPath)
		{
			try
			{
				// Tries the bundle folder, then the report file's directory, then CrashReporter's
				// default report folder, and opens the first non-blank one through the shell only
				// if that directory exists.
				var folder = CrashReporter.GetBundleFolderPath(reportPath) ?? string.Empty;
				if (string.IsNullOrWhiteSpace(folder))
					folder = Path.GetDirectoryName(reportPath) ?? string.Empty;
				if (string.IsNullOrWhiteSpace(folder))
					folder = CrashReporter.GetReportFolderPath();
				if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
					return;

				Process.Start(new ProcessStartInfo
				{
					FileName = folder,
					UseShellExecute = true
				});
			}
			catch { }
		}

		/// <summary>
		/// Marks the runner faulted without a running action: logs the reason, writes a crash
		/// report when an exception is given, and under the ReleaseLike policy escalates to the
		/// global fatal handler. It does not touch _fatalHandledOnce, so a later action failure can
		/// still run HandleFatal.
		/// </summary>
		public void TripFaultedState(string reason, Exception ex = null)
		{
			_isFaulted = true;
			try { ReleaseConsole.WriteLine("[GarriZo] " + (reason ?? "Faulted")); } catch { }

			if (ex != null)
			{
				try
				{
					CrashReporter.TryWriteReport("TripFaultedState", ex, new ActionRunOptions
					{
						Source = ActionCallSource.Other,
						ShowUserDialogOnError = false
					});
				}
				catch { }
			}

			if (GarriZoRuntime.Policy == FailurePolicy.ReleaseLike)
			{
				try { GlobalExceptionHelpers.HandleFatalFromGlobal("TripFaultedState: " + reason, null); }
				catch { }
			}
		}

		public IReadOnlyList<ActionTaskInfo> GetRunningTasks()
		{
			lock (_runningLock)
			{
				// Returns copies ordered oldest start first, so callers read them outside the lock
				// without seeing CancelRequested change underneath.
				return _runningTasks.Values
						.Select(v => new ActionTaskInfo
						{
							Id = v.Info.Id,
							Name = v.Info.Name,
							StartedUtc = v.Info.StartedUtc,
							Source = v.Info.Source,
							CanCancel = v.Info.CanCancel,
							CancelRequested = v.Info.CancelRequested
						})
						.OrderBy(v => v.StartedUtc)
						.ToList();
			}
		}

		public IReadOnlyList<ActionTaskHistoryInfo> GetRecentTasks()
		{
			lock (_runningLock)
			{
				// Newest completion first; entries are copied so callers never hold the stored
				// records.
				return _recentTasks
						.OrderByDescending(v => v.CompletedUtc)
						.Select(v => new ActionTaskHistoryInfo
						{
							Id = v.Id,
							Name = v.Name,
							StartedUtc = v.StartedUtc,
							CompletedUtc = v.CompletedUtc,
							Source = v.Source,
							CanCancel = v.CanCancel,
							CancelRequested = v.CancelRequested,
							Ok = v.Ok,
							Cancelled = v.Cancelled,
							ElapsedMs = v.ElapsedMs
						})
						.ToList();
			}
		}

		/// <summary>
		/// Returns false for an unknown or already finished id and for runs started without a
		/// token; calling again on the same run returns true and re-cancels harmlessly.
		/// </summary>
		public bool CancelTask(Guid id)
		{
			lock (_runningLock)
			{
				RunningTaskState state;
				if (!_runningTasks.TryGetValue(id, out state))
					return false;

				if (!state.Info.CanCancel || state.Cts == null)
					return false;

				state.Info.CancelRequested = true;
				state.Cts.Cancel();
			}
			// The event is raised after the lock is released.
			RaiseRunningTasksChanged();
			return true;
		}

		public void CancelAllTasks()
		{
			List<Guid> ids;
			lock (_runningLock)
			{
				// Ids are snapshotted under the lock and cancelled outside it; runs that finish in
				// between make CancelTask return false and are skipped.
				ids = _runningTasks.Keys.ToList();
			}

			foreach (var id in ids)
				CancelTask(id);
		}

		private RunningTaskState RegisterTask(string name, ActionRunOptions options, bool canCancel)
		{
			var info = new ActionTaskInfo
			{
				Id = Guid.NewGuid(),
				Name = name,
				StartedUtc = DateTime.UtcNow,
				Source = options.Source,
				CanCancel = canCancel,
				CancelRequested = false
			};

			var state = new RunningTaskState
			{
				Info = info,
				Cts = canCancel ? new CancellationTokenSource() : null
			};

			lock (_runningLock)
			{
				_runningTasks[info.Id] = state;
			}
			RaiseRunningTasksChanged();
			return state;
		}

		private void UnregisterTask(Guid id)
		{
			RunningTaskState state = null;
			lock (_runningLock)
			{
				if (_runningTasks.TryGetValue(id, out state))
					_runningTasks.Remove(id);
			}

			// Disposal happens after removal under the lock, so CancelTask can no longer reach
			// this source once it is disposed.
			try { state?.Cts?.Dispose(); } catch { }
			RaiseRunningTasksChanged();
		}

		private void AddRecentTask(ActionTaskInfo info, ActionRunResult result)
		{
			if (info == null || result == null)
				return;

			lock (_runningLock)
			{
				_recentTasks.Insert(0, new ActionTaskHistoryInfo
				{
					Id = info.Id,
					Name = info.Name,
					StartedUtc = info.StartedUtc,
					CompletedUtc = DateTime.UtcNow,
					Source = info.Source,
					CanCancel = info.CanCancel,
					CancelRequested = info.CancelRequested,
					Ok = result.Ok,
					Cancelled = result.Cancelled,
					ElapsedMs = result.ElapsedMs
				});

				// Newest entries sit at the front, so trimming drops the oldest: with 26 entries,
				// RemoveRange(25, 1) removes the last one.
				if (_recentTasks.Count > MaxRecentTasks)
					_recentTasks.RemoveRange(MaxRecentTasks, _recentTasks.Count - MaxRecentTasks);
			}
		}

		private void RaiseRunningTasksChanged()
		{
			// With no subscribers the change is dropped rather than queued.
			if (RunningTasksChanged == null)
				return;

			// The request flag is set before claiming the schedule flag; if a dispatch is already
			// queued or running it will see this request and loop again, so at most one dispatch
			// is scheduled at a time.
			Interlocked.Exchange(ref _runningTasksChangedDispatchRequested, 1);
			if (Interlocked.CompareExchange(ref _runningTasksChangedDispatchScheduled, 1, 0) != 0)
				return;

			ScheduleRunningTasksChangedDispatch();
		}

		private void ScheduleRunningTasksChangedDispatch()
		{
			// Prefers Eto's UI-thread queue; without an Eto application it hops to the pool to
			// marshal through Rhino, and if that throws the handlers run on the pool thread.
			var app = Eto.Forms.Application.Instance;
			if (app != null)
			{
				app.AsyncInvoke(() => DispatchRunningTasksChanged());
				return;
			}

			Task.Run(() =>
			{
				try { Rhino.RhinoApp.InvokeOnUiThread(new Action(() => DispatchRunningTasksChanged())); }
				catch { DispatchRunningTasksChanged(); }
			});
		}

		private void DispatchRunningTasksChanged()
		{
			try
			{
				ProcessRunningTasksChangedQueue();
			}
			finally
			{
				// Reschedules when a request is pending and no dispatch holds the schedule flag,
				// so a change arriving after the loop released the flag is not lost.
				if (Interlocked.CompareExchange(ref _runningTasksChangedDispatchRequested, 0, 0) != 0 &&
						Interlocked.CompareExchange(ref _runningTasksChangedDispatchScheduled, 1, 0) == 0)
				{
					ScheduleRunningTasksChangedDispatch();
				}
			}
		}

		private void ProcessRunningTasksChangedQueue()
		{
			while (true)
			{
				// Clearing the request before calling handlers means any change during a handler
				// call causes one more pass; three registrations during one call yield a single
				// extra call, not three.
				Interlocked.Exchange(ref _runningTasksChangedDispatchRequested, 0);

				var handler = RunningTasksChanged;
				if (handler != null)
				{
					// Handler exceptions are swallowed so one subscriber cannot end the loop early
					// and leave the schedule flag held.
					try { handler(this, EventArgs.Empty); }
					catch { }
				}

				if (Interlocked.CompareExchange(ref _runningTasksChangedDispatchRequested, 0, 0) == 0)
				{
					// Release the schedule flag, then recheck: a request that slipped in is
					// handled here by reclaiming the flag and looping, or left to whichever
					// RaiseRunningTasksChanged call claimed the flag first.
					Interlocked.Exchange(ref _runningTasksChangedDispatchScheduled, 0);
					if (Interlocked.CompareExchange(ref _runningTasksChangedDispatchRequested, 0, 0) == 0)
						break;

					if (Interlocked.CompareExchange(ref _runningTasksChangedDispatchScheduled, 1, 0) != 0)
						break;
				}
			}
		}

		/// <summary>
		/// Pairs the live task info with its token source; Info is later copied into history and
		/// mutated by CancelTask.
		/// </summary>
		private sealed class RunningTaskState
		{
			public ActionTaskInfo Info { get; set; }
			public CancellationTokenSource Cts { get; set; }
		}

	}

}
