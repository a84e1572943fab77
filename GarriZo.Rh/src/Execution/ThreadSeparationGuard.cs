using System;
using System.Diagnostics;
using System.Threading;

namespace GarriZo.Execution
{
    public static class ThreadSeparationGuard
    {
        // Background lane should never touch UI context.
        // Note: thread-pool condition alone is insufficient because UI code can be
        // marshaled to thread-pool via await continuations.
        public static void ExpectBackground(string scope)
        {
            // An action's background context counts even if the thread does not look like a
            // background thread.
            if (ActionRunner.IsBackgroundExecutionContext)
            {
                return;
            }

            // Preserve legacy behavior for non-action background tasks.
            if (Thread.CurrentThread.IsThreadPoolThread)
            {
                return;
            }

            if (Thread.CurrentThread.IsBackground)
            {
                return;
            }

            Warn(scope, "background");
        }

        // Warns if the background execution context leaked into UI lane.
        public static void ExpectUi(string scope)
        {
            // Only a background action context flowing into UI code raises a warning.
            if (!ActionRunner.IsBackgroundExecutionContext)
            {
                return;
            }

            Warn(scope, "UI");
        }

        private static void Warn(string scope, string expected)
        {
            // Dev-like only: break into debugger when attached.
            if (GarriZoRuntime.Policy == FailurePolicy.DevLike && Debugger.IsAttached)
            {

                try
                {
                    Debugger.Break();
                }
                catch
                {
                }
            }

        }
    }
}
