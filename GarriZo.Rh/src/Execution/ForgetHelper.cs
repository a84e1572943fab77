/*
 * Extension that lets a task run without being awaited while still reporting its failure. It
 * attaches a continuation that runs only when the task faults; the continuation breaks into an
 * attached debugger under the DevLike policy and writes a crash report named with a
 * "FireAndForget:" prefix. Every error inside the continuation is swallowed.
 */
using System;
using System.Threading.Tasks;
using GarriZo.Core;

namespace GarriZo.Execution
{
    public static class ForgetHelper
    {
        public static void Forget(this Task task, string name)
        {
            // A null task is ignored, so callers can pass the result of a call that may return
            // null.
            if (task == null)
            {
                return;
            }

            task.ContinueWith(t =>
            {
                try
                {
                    // Reading Exception marks the fault as observed, so it is not also reported as
                    // an unobserved task exception.
                    var ex = t.Exception;
                    if (GarriZoRuntime.Policy == FailurePolicy.DevLike && System.Diagnostics.Debugger.IsAttached)
                    {
                        System.Diagnostics.Debugger.Break();
                    }

                    try
                    {
                        CrashReporter.TryWriteReport(
                            "FireAndForget:" + name,
                            ex,
                            new ActionRunOptions
                            {
                                Source = ActionCallSource.Other,
                                ShowUserDialogOnError = false
                            });
                    }
                    catch
                    {
                    }
                }
                catch
                {
                }
            }, TaskContinuationOptions.OnlyOnFaulted);
        }
    }
}
