using System;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;



namespace GarriZo.Execution
{
    public interface IActionRunner
    {
        // Sync UI action
        ActionRunResult Run(string name, Action body, ActionRunOptions options = null);

        // Sync UI action with return value
        ActionRunResult Run<T>(string name, Func<T> body, out T value, ActionRunOptions options = null);

        // Async UI action (no return value)
        Task<ActionRunResult> RunAsync(string name, Func<Task> body, ActionRunOptions options = null);
        /// <summary>
        /// Overloads taking a CancellationToken let CancelTask and CancelAllTasks reach the body;
        /// the others cannot observe cancellation.
        /// </summary>
        Task<ActionRunResult> RunAsync(string name, Func<CancellationToken, Task> body, ActionRunOptions options = null);

        // Async UI action with return value
        Task<(ActionRunResult Result, T Value)> RunAsync<T>(string name, Func<Task<T>> body, ActionRunOptions options = null);
        Task<(ActionRunResult Result, T Value)> RunAsync<T>(string name, Func<CancellationToken, Task<T>> body, ActionRunOptions options = null);

        // Task inspection / cancellation
        IReadOnlyList<ActionTaskInfo> GetRunningTasks();
        /// <summary>
        /// Finished tasks, kept separate from the live list for display.
        /// </summary>
        IReadOnlyList<ActionTaskHistoryInfo> GetRecentTasks();
        /// <summary>
        /// Returns false when the id matches no running task.
        /// </summary>
        bool CancelTask(Guid id);
        void CancelAllTasks();

        // Optional event for UI to refresh
        event EventHandler RunningTasksChanged;

        // Global safety gate
        bool IsFaulted { get; }
        /// <summary>
        /// Once tripped, IsFaulted stays true for the runner, so callers should check it before
        /// starting model changes.
        /// </summary>
        void TripFaultedState(string reason, Exception ex = null);
    }
}
