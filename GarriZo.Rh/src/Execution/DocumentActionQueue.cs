/*
 * Runs document actions one at a time, in arrival order, on a thread-pool loop, and adds per-key
 * duplicate handling, cancellation and a status model for the UI. EnqueueAsync checks the key
 * against the running and pending items under one lock, then appends a WorkItem and starts
 * ProcessQueueAsync if no loop is active. That loop dequeues items, runs each body through
 * ExecuteItemAsync and completes the item's TaskCompletionSource. A generation counter lets
 * CancelAll cut off a loop that is still awaiting a body. Callers get results through the returned
 * task, and observers read cloned status lists from GetSnapshot after each Changed event.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Rhino;

namespace GarriZo.Execution
{
    public sealed class DocumentActionOptions
    {
        /// <summary>
        /// Key identifies duplicates; EnqueueAsync replaces a blank key with a unique one, so
        /// requests without a key never collide.
        /// </summary>
        public string Key { get; set; }
        public DocumentActionDuplicatePolicy DuplicatePolicy { get; set; }
        public bool ShowInBackgroundDialog { get; set; }
        public string DisplayName { get; set; }
        public string TargetLabel { get; set; }
        public string GroupLabel { get; set; }
        /// <summary>
        /// Mutation is also the kind CreateStatusItem falls back to when no options are given.
        /// </summary>
        public DocumentActionKind Kind { get; set; } = DocumentActionKind.Mutation;
        /// <summary>
        /// Get-only and filled in by callers; CopyWithKey copies it entry by entry, so the values
        /// themselves are shared.
        /// </summary>
        public Dictionary<string, object> Context { get; } = new Dictionary<string, object>();
    }

    /// <summary>
    /// Point-in-time copy for display: Running holds zero or one item, Queued is in execution
    /// order, and Recent is newest first with at most 25 entries.
    /// </summary>
    public sealed class DocumentActionSnapshot
    {
        public IReadOnlyList<DocumentActionStatusItem> Running { get; set; } = new List<DocumentActionStatusItem>();
        public IReadOnlyList<DocumentActionStatusItem> Queued { get; set; } = new List<DocumentActionStatusItem>();
        public IReadOnlyList<DocumentActionStatusItem> Recent { get; set; } = new List<DocumentActionStatusItem>();
    }

    /// <summary>
    /// UI record of one request. The queue mutates the live instance as the action moves from
    /// Queued to Running to a final state, and Clone gives readers an independent copy because
    /// every member is a value type or an immutable string.
    /// </summary>
    public sealed class DocumentActionStatusItem
    {
        public long Id { get; set; }
        public string Key { get; set; }
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public string TargetLabel { get; set; }
        public string GroupLabel { get; set; }
        public DocumentActionKind Kind { get; set; }
        public DocumentActionDuplicatePolicy DuplicatePolicy { get; set; }
        public DocumentActionUiState State { get; set; }
        public DateTimeOffset AcceptedAt { get; set; }
        public DateTimeOffset? StartedAt { get; set; }
        public DateTimeOffset? CompletedAt { get; set; }
        /// <summary>
        /// StartedAt and ElapsedMs stay null for rejected, coalesced and CancelAll-canceled items,
        /// which only receive a CompletedAt.
        /// </summary>
        public long? ElapsedMs { get; set; }
        public string Message { get; set; }
        public string FailureMessage { get; set; }

        public DocumentActionStatusItem Clone()
        {
            return (DocumentActionStatusItem)MemberwiseClone();
        }
    }

    /// <summary>
    /// At most one of Ok, Rejected, Coalesced and Cancelled is true; all four are false for
    /// Failure, whose cause is carried in Exception.
    /// </summary>
    public sealed class DocumentActionResult
    {
        public bool Ok { get; private set; }
        public bool Rejected { get; private set; }
        public bool Coalesced { get; private set; }
        public bool Cancelled { get; private set; }
        public string ActionName { get; private set; }
        public string Reason { get; private set; }
        public long ElapsedMs { get; private set; }
        public Exception Exception { get; private set; }

        public static DocumentActionResult Success(string actionName, long ms) => new DocumentActionResult
        {
            Ok = true,
            ActionName = actionName,
            ElapsedMs = ms
        };

        public static DocumentActionResult RejectedDuplicate(string actionName, string reason) => new DocumentActionResult
        {
            Rejected = true,
            ActionName = actionName,
            Reason = reason ?? string.Empty
        };

        public static DocumentActionResult CoalescedByNewerAction(string actionName) => new DocumentActionResult
        {
            Coalesced = true,
            ActionName = actionName,
            Reason = "Coalesced by newer action."
        };

        public static DocumentActionResult Canceled(string actionName, long ms, string reason) => new DocumentActionResult
        {
            Cancelled = true,
            ActionName = actionName,
            ElapsedMs = ms,
            Reason = reason ?? string.Empty
        };

        public static DocumentActionResult Failure(string actionName, Exception ex, long ms) => new DocumentActionResult
        {
            ActionName = actionName,
            Exception = ex,
            ElapsedMs = ms
        };
    }

    public sealed class DocumentActionQueue : IDocumentActionQueue
    {
        /// <summary>
        /// Guards _pending, _recent, _nextId, _generation, _isProcessing, _running and the mutable
        /// Status objects; the Changed event is only raised after the lock has been released.
        /// </summary>
        private readonly object _lock = new object();
        private readonly LinkedList<WorkItem> _pending = new LinkedList<WorkItem>();
        private readonly List<DocumentActionStatusItem> _recent = new List<DocumentActionStatusItem>();
        /// <summary>
        /// Static AsyncLocal naming the queue whose action is running on the current async flow;
        /// ExecuteItemAsync sets it around the body so that nested EnqueueAsync calls on the same
        /// queue can be detected.
        /// </summary>
        private static readonly AsyncLocal<DocumentActionQueue> CurrentQueue = new AsyncLocal<DocumentActionQueue>();

        private long _nextId;
        /// <summary>
        /// Bumped by CancelAll. Each processing loop keeps the value it started with and exits once
        /// they differ, so a loop still awaiting a canceled body neither dequeues more work nor
        /// clears _running.
        /// </summary>
        private long _generation;
        /// <summary>
        /// True while a loop for the current generation is active, which keeps it to at most one
        /// loop at a time.
        /// </summary>
        private bool _isProcessing;
        private WorkItem _running;
        private const int MaxRecentItems = 25;

        /// <summary>
        /// Raised after enqueue, start, finish and cancel on whichever thread made the change,
        /// often a thread-pool thread; handler exceptions are swallowed.
        /// </summary>
        public event EventHandler Changed;

        public bool IsIdle
        {
            get
            {
                lock (_lock)
                {
                    return _running == null && _pending.Count == 0;
                }
            }
        }

        /// <summary>
        /// Outside the nested case, the body runs later on the processing loop. A body exception
        /// faults the returned task instead of producing a result.
        /// </summary>
        public System.Threading.Tasks.Task<DocumentActionResult> EnqueueAsync(
            string name,
            DocumentActionOptions options,
            Func<CancellationToken, System.Threading.Tasks.Task> body)
        {
            if (body == null)
            {
                throw new ArgumentNullException(nameof(body));
            }

            if (options == null)
            {
                options = new DocumentActionOptions();
            }

            if (string.IsNullOrWhiteSpace(name))
            {
                name = "DocumentAction";
            }

            // For example, name "Extrude" gets a key made of "Extrude:" plus 32 hex digits, so the
            // request cannot match any other key.
            if (string.IsNullOrWhiteSpace(options.Key))
            {
                // A copy is made so that the caller's options object, which may be reused, keeps
                // its blank key.
                options = CopyWithKey(options, name + ":" + Guid.NewGuid().ToString("N"));
            }

            // Requests made from inside a queued action run inline instead of
            // being queued behind the action that is currently running.
            if (ReferenceEquals(CurrentQueue.Value, this))
            {
                return ExecuteInlineAsync(name, body);
            }

            bool changedNow = false;
            System.Threading.Tasks.Task<DocumentActionResult> rejectedTask = null;
            System.Threading.Tasks.Task<DocumentActionResult> queuedTask = null;
            System.Threading.Tasks.Task<DocumentActionResult> result;

            lock (_lock)
            {
                // The duplicate check and the append share one lock, so two concurrent requests
                // with the same key cannot both see no duplicate.
                if (HasDuplicateRunningOrPending(options.Key))
                {
                    // A rejected request gets an already-completed task and is never queued, but
                    // it still takes an id and appears in Recent.
                    if (options.DuplicatePolicy == DocumentActionDuplicatePolicy.RejectIfQueuedOrRunning)
                    {
                        var rejected = CreateStatusItem(NextIdLocked(), name, options, DocumentActionUiState.RejectedDuplicate);
                        rejected.CompletedAt = DateTimeOffset.UtcNow;
                        rejected.Message = "Already queued";
                        AddRecentLocked(rejected);
                        changedNow = true;
                        result = System.Threading.Tasks.Task.FromResult(
                            DocumentActionResult.RejectedDuplicate(name, "Action with same key is already queued or running."));
                        rejectedTask = result;
                    }
                    else if (options.DuplicatePolicy == DocumentActionDuplicatePolicy.CancelRunningAndReplace)
                    {
                        // Cancellation only signals the token: the running item stays in _running
                        // until its body returns, so the replacement starts after it.
                        CancelRunningIfKeyMatches(options.Key);
                        CoalescePendingLocked(options.Key);
                        changedNow = true;
                    }
                    else if (options.DuplicatePolicy == DocumentActionDuplicatePolicy.CoalesceLatest)
                    {
                        // Only pending duplicates are dropped; a running duplicate keeps going,
                        // and the new item is queued behind it.
                        CoalescePendingLocked(options.Key);
                        changedNow = true;
                    }
                }

                // queuedTask is always null at this point, so the new item is queued for every
                // policy except rejection, including Allow.
                if (queuedTask == null && rejectedTask == null)
                {
                    var item = CreateWorkItemLocked(name, options, body);
                    _pending.AddLast(item);
                    EnsureProcessingLocked();
                    queuedTask = item.Completion.Task;
                    changedNow = true;
                }
            }

            if (changedNow)
            {
                // Raised outside the lock so that handlers run without holding _lock and can call
                // GetSnapshot.
                RaiseChanged();
            }

            return queuedTask ?? rejectedTask;
        }

        /// <summary>
        /// Clones every status so the caller can read the lists while the queue keeps mutating the
        /// live objects.
        /// </summary>
        public DocumentActionSnapshot GetSnapshot()
        {
            lock (_lock)
            {
                var running = new List<DocumentActionStatusItem>();
                if (_running?.Status != null)
                {
                    running.Add(_running.Status.Clone());
                }

                var queued = new List<DocumentActionStatusItem>();
                foreach (var item in _pending)
                {
                    if (item?.Status != null)
                    {
                        queued.Add(item.Status.Clone());
                    }
                }

                var recent = new List<DocumentActionStatusItem>(_recent.Count);
                for (var i = 0; i < _recent.Count; i++)
                {
                    recent.Add(_recent[i].Clone());
                }

                return new DocumentActionSnapshot
                {
                    Running = running,
                    Queued = queued,
                    Recent = recent
                };
            }
        }

        /// <summary>
        /// Cancels everything at once. Bumping _generation detaches the current loop, and every
        /// running and pending item is marked Abandoned, signaled and recorded as Canceled. Each
        /// item's task then completes with a Canceled result carrying the trimmed reason, or "Queue
        /// canceled." when the reason is blank.
        /// </summary>
        public void CancelAll(string reason = null)
        {
            var toRelease = new List<WorkItem>();
            WorkItem runningToCancel = null;
            var message = string.IsNullOrWhiteSpace(reason)
                ? "Queue canceled."
                : reason.Trim();

            lock (_lock)
            {
                _generation++;
                runningToCancel = _running;
                _running = null;

                if (runningToCancel != null)
                {
                    toRelease.Add(runningToCancel);
                }

                for (var node = _pending.First; node != null; node = node.Next)
                {
                    toRelease.Add(node.Value);
                }

                _pending.Clear();
                // Cleared so that the next EnqueueAsync starts a fresh loop at once instead of
                // waiting for the detached one to notice the generation change.
                _isProcessing = false;

                for (int i = 0; i < toRelease.Count; i++)
                {
                    var it = toRelease[i];
                    if (it != null)
                    {
                        // Abandoned tells ExecuteItemAsync to skip its own status update and
                        // completion for the running item, because both are done here.
                        it.Abandoned = true;
                    }

                    try { it?.Cts?.Cancel(); } catch { /* best effort */ }
                    MarkCanceledLocked(it, message);
                }
            }

            // Results are set outside the lock because these TaskCompletionSources can run
            // awaiting continuations synchronously on this thread.
            for (int i = 0; i < toRelease.Count; i++)
            {
                var it = toRelease[i];
                it?.Completion?.TrySetResult(DocumentActionResult.Canceled(it.Name, 0, message));
                // The running item's token source is left to ExecuteItemAsync's finally block,
                // because its body may still be using the token.
                if (!ReferenceEquals(it, runningToCancel))
                {
                    try { it?.Cts?.Dispose(); } catch { /* best effort */ }
                }
            }

            RaiseChanged();
        }

        /// <summary>
        /// Nested path: the body gets no cancellation token, no status entry and no duplicate
        /// check, and its exception faults the returned task directly.
        /// </summary>
        private async System.Threading.Tasks.Task<DocumentActionResult> ExecuteInlineAsync(
            string name,
            Func<CancellationToken, System.Threading.Tasks.Task> body)
        {
            var sw = Stopwatch.StartNew();
            await body(CancellationToken.None).ConfigureAwait(false);
            sw.Stop();
            return DocumentActionResult.Success(name, sw.ElapsedMilliseconds);
        }

        /// <summary>
        /// Must be called under _lock; a blank key never counts as a duplicate.
        /// </summary>
        private bool HasDuplicateRunningOrPending(string key)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                return false;
            }

            if (KeysMatch(_running?.Options?.Key, key))
            {
                return true;
            }

            foreach (var item in _pending)
            {
                if (KeysMatch(item?.Options?.Key, key))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Called under _lock; it only requests cancellation and relabels the live status, leaving
        /// the body to stop on its own.
        /// </summary>
        private void CancelRunningIfKeyMatches(string key)
        {
            if (!KeysMatch(_running?.Options?.Key, key))
            {
                return;
            }

            try
            {
                _running.Cts.Cancel();
                if (_running.Status != null)
                {
                    _running.Status.Message = "Canceling stale action";
                }
            }
            catch
            {
                // Best effort only.
            }
        }

        /// <summary>
        /// Saves next before removing a node so the walk can continue. For example, with pending
        /// A(k), B(j), C(k) and a new request with key k, A and C complete as Coalesced and enter
        /// Recent, and B stays in place.
        /// </summary>
        private void CoalescePendingLocked(string key)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                return;
            }

            var node = _pending.First;
            while (node != null)
            {
                var next = node.Next;
                var item = node.Value;
                if (KeysMatch(item?.Options?.Key, key))
                {
                    _pending.Remove(node);
                    try { item.Cts.Cancel(); } catch { /* best effort */ }
                    item.Completion.TrySetResult(DocumentActionResult.CoalescedByNewerAction(item.Name));
                    if (item.Status != null)
                    {
                        item.Status.State = DocumentActionUiState.Coalesced;
                        item.Status.CompletedAt = DateTimeOffset.UtcNow;
                        item.Status.Message = "Updated queued action";
                        AddRecentLocked(item.Status);
                    }
                }

                node = next;
            }
        }

        private void EnsureProcessingLocked()
        {
            if (_isProcessing)
            {
                return;
            }

            _isProcessing = true;
            var gen = _generation;
            // Task.Run lets EnqueueAsync return without running any body on the caller's thread;
            // the captured generation ties this loop to the current one.
            System.Threading.Tasks.Task.Run(() => ProcessQueueAsync(gen));
        }

        private async System.Threading.Tasks.Task ProcessQueueAsync(long generation)
        {
            while (true)
            {
                WorkItem item;
                lock (_lock)
                {
                    // A CancelAll happened while this loop was between items, so this loop stops
                    // and any newer loop owns the queue.
                    if (generation != _generation)
                    {
                        return;
                    }

                    if (_pending.Count == 0)
                    {
                        // Cleared under the same lock as the emptiness check, so an EnqueueAsync
                        // arriving right after sees false and starts a new loop, and no item is
                        // left behind.
                        _isProcessing = false;
                        return;
                    }

                    item = _pending.First.Value;
                    _pending.RemoveFirst();
                    // Set before the lock is released so that duplicate checks made while the body
                    // runs see this item.
                    _running = item;
                    if (item.Status != null)
                    {
                        item.Status.State = DocumentActionUiState.Running;
                        item.Status.StartedAt = DateTimeOffset.UtcNow;
                        item.Status.Message = "Running";
                    }
                }

                RaiseChanged();
                // ExecuteItemAsync catches body exceptions, so one failing action does not stop
                // the loop.
                await ExecuteItemAsync(item).ConfigureAwait(false);

                lock (_lock)
                {
                    if (generation != _generation)
                    {
                        return;
                    }

                    // Cleared only if it is still this item, so a _running set by someone else is
                    // left alone.
                    if (ReferenceEquals(_running, item))
                    {
                        _running = null;
                    }
                }

                RaiseChanged();
            }
        }

        private async System.Threading.Tasks.Task ExecuteItemAsync(WorkItem item)
        {
            var sw = Stopwatch.StartNew();
            var previous = CurrentQueue.Value;
            // The previous value is saved and restored in finally, so the marker covers only this
            // body's flow.
            CurrentQueue.Value = this;

            try
            {
                // If the token was already canceled when the item is dequeued, the body is skipped
                // and the item completes as Canceled with zero work done.
                if (item.Cts.IsCancellationRequested)
                {
                    sw.Stop();
                    CompleteStatus(item, DocumentActionUiState.Canceled, sw.ElapsedMilliseconds, "Canceled before run.", null);
                    item.Completion.TrySetResult(DocumentActionResult.Canceled(item.Name, sw.ElapsedMilliseconds, "Canceled before run."));
                    return;
                }

                await item.Body(item.Cts.Token).ConfigureAwait(false);

                sw.Stop();

                // CancelAll already completed and recorded this item, so nothing more is written.
                if (item.Abandoned)
                {
                    return;
                }

                // A body that returns normally after cancellation was requested still counts as
                // Canceled, not Completed.
                if (item.Cts.IsCancellationRequested)
                {
                    CompleteStatus(item, DocumentActionUiState.Canceled, sw.ElapsedMilliseconds, "Canceled.", null);
                    item.Completion.TrySetResult(DocumentActionResult.Canceled(item.Name, sw.ElapsedMilliseconds, "Canceled."));
                    return;
                }

                CompleteStatus(item, DocumentActionUiState.Completed, sw.ElapsedMilliseconds, "Completed", null);
                item.Completion.TrySetResult(DocumentActionResult.Success(item.Name, sw.ElapsedMilliseconds));
            }
            catch (OperationCanceledException) when (item.Cts.IsCancellationRequested)
            {
                // Only an OperationCanceledException raised while this item's token is canceled
                // counts as cancellation; any other one goes to the failure path below.
                sw.Stop();
                if (item.Abandoned)
                {
                    return;
                }
                CompleteStatus(item, DocumentActionUiState.Canceled, sw.ElapsedMilliseconds, "Canceled.", null);
                item.Completion.TrySetResult(DocumentActionResult.Canceled(item.Name, sw.ElapsedMilliseconds, "Canceled."));
            }
            catch (Exception ex)
            {
                sw.Stop();
                if (item.Abandoned)
                {
                    return;
                }
                // The status records Failed with the exception message, and the task is faulted
                // with the original exception, so an awaiting caller sees it rethrown.
                CompleteStatus(item, DocumentActionUiState.Failed, sw.ElapsedMilliseconds, "Failed", ex.Message);
                item.Completion.TrySetException(ex);
            }
            finally
            {
                CurrentQueue.Value = previous;
                try { item.Cts.Dispose(); } catch { /* best effort */ }
            }
        }

        private static DocumentActionOptions CopyWithKey(DocumentActionOptions source, string key)
        {
            var copy = new DocumentActionOptions
            {
                Key = key,
                DuplicatePolicy = source.DuplicatePolicy,
                ShowInBackgroundDialog = source.ShowInBackgroundDialog,
                DisplayName = source.DisplayName,
                TargetLabel = source.TargetLabel,
                GroupLabel = source.GroupLabel,
                Kind = source.Kind
            };
            foreach (var pair in source.Context)
            {
                copy.Context[pair.Key] = pair.Value;
            }

            return copy;
        }

        /// <summary>
        /// Ordinal and case-insensitive, with null treated as empty: "Save" matches "save", and
        /// null matches "".
        /// </summary>
        private static bool KeysMatch(string left, string right)
        {
            return string.Equals(left ?? string.Empty, right ?? string.Empty, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The work item and its Queued status share one id, so snapshot entries can be matched
        /// across states.
        /// </summary>
        private WorkItem CreateWorkItemLocked(
            string name,
            DocumentActionOptions options,
            Func<CancellationToken, System.Threading.Tasks.Task> body)
        {
            var id = NextIdLocked();
            return new WorkItem
            {
                Id = id,
                Name = name,
                Options = options,
                Body = body,
                Cts = new CancellationTokenSource(),
                Completion = new System.Threading.Tasks.TaskCompletionSource<DocumentActionResult>(),
                Status = CreateStatusItem(id, name, options, DocumentActionUiState.Queued)
            };
        }

        /// <summary>
        /// Ids start at 1 and increase by one for every queued or rejected request; must be called
        /// under _lock.
        /// </summary>
        private long NextIdLocked()
        {
            _nextId++;
            return _nextId;
        }

        /// <summary>
        /// Any null option falls back to an empty string or a default value, so status items never
        /// carry null labels; only Queued items start with a message.
        /// </summary>
        private static DocumentActionStatusItem CreateStatusItem(
            long id,
            string name,
            DocumentActionOptions options,
            DocumentActionUiState state)
        {
            return new DocumentActionStatusItem
            {
                Id = id,
                Key = options?.Key ?? string.Empty,
                Name = name ?? string.Empty,
                DisplayName = options?.DisplayName ?? string.Empty,
                TargetLabel = options?.TargetLabel ?? string.Empty,
                GroupLabel = options?.GroupLabel ?? string.Empty,
                Kind = options?.Kind ?? DocumentActionKind.Mutation,
                DuplicatePolicy = options?.DuplicatePolicy ?? DocumentActionDuplicatePolicy.Allow,
                State = state,
                AcceptedAt = DateTimeOffset.UtcNow,
                Message = state == DocumentActionUiState.Queued ? "Queued" : string.Empty
            };
        }

        /// <summary>
        /// Takes _lock itself because ExecuteItemAsync calls it from outside the lock.
        /// </summary>
        private void CompleteStatus(
            WorkItem item,
            DocumentActionUiState state,
            long elapsedMs,
            string message,
            string failureMessage)
        {
            lock (_lock)
            {
                if (item?.Status == null)
                {
                    return;
                }

                item.Status.State = state;
                item.Status.CompletedAt = DateTimeOffset.UtcNow;
                item.Status.ElapsedMs = elapsedMs;
                item.Status.Message = message ?? string.Empty;
                item.Status.FailureMessage = failureMessage ?? string.Empty;
                AddRecentLocked(item.Status);
            }
        }

        /// <summary>
        /// Inserts a clone at the front, so later changes to the live status do not alter history.
        /// A 26th entry pushes the oldest one off the end.
        /// </summary>
        private void AddRecentLocked(DocumentActionStatusItem item)
        {
            if (item == null)
            {
                return;
            }

            _recent.Insert(0, item.Clone());
            while (_recent.Count > MaxRecentItems)
            {
                _recent.RemoveAt(_recent.Count - 1);
            }
        }

        /// <summary>
        /// Must be called under _lock; the null-message fallback matches CancelAll's default text.
        /// </summary>
        private void MarkCanceledLocked(WorkItem item, string message)
        {
            if (item?.Status == null)
            {
                return;
            }

            item.Status.State = DocumentActionUiState.Canceled;
            item.Status.CompletedAt = DateTimeOffset.UtcNow;
            item.Status.Message = message ?? "Queue canceled.";
            AddRecentLocked(item.Status);
        }

        private void RaiseChanged()
        {
            // The delegate is copied to a local first, so a concurrent unsubscribe cannot leave it
            // null between the check and the call.
            var handler = Changed;
            if (handler == null)
            {
                return;
            }

            try
            {
                handler.Invoke(this, EventArgs.Empty);
            }
            catch
            {
                // Best-effort notification only.
            }
        }

        /// <summary>
        /// One per accepted request. Status is the live record that snapshots clone, and Abandoned
        /// is set only by CancelAll.
        /// </summary>
        private sealed class WorkItem
        {
            public long Id;
            public string Name;
            public DocumentActionOptions Options;
            public Func<CancellationToken, System.Threading.Tasks.Task> Body;
            public CancellationTokenSource Cts;
            public System.Threading.Tasks.TaskCompletionSource<DocumentActionResult> Completion;
            public DocumentActionStatusItem Status;
            public bool Abandoned;
        }
    }
}
