/*
 * Contract for a document action queue: callers enqueue named, cancellable async bodies with
 * options and await a result, while observers take snapshots, cancel all, or watch Changed and
 * IsIdle.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace GarriZo.Execution
{
    public interface IDocumentActionQueue
    {
        Task<DocumentActionResult> EnqueueAsync(
            string name,
            DocumentActionOptions options,
            Func<CancellationToken, Task> body);

        DocumentActionSnapshot GetSnapshot();
        void CancelAll(string reason = null);

        event EventHandler Changed;
        bool IsIdle { get; }
    }
}
