/*
 * Hooks process-wide handlers for unhandled AppDomain exceptions and unobserved task exceptions,
 * and installs them at most once. Each handler first writes a crash report and then applies
 * FailurePolicy. In DevLike with a debugger attached it breaks and carries on; otherwise it calls
 * HandleFatalFromGlobal, which makes a recovery save, attaches it to the crash bundle, shows a
 * fatal dialog and exits Rhino, unless the plugin runs in scripted mode.
 */
using System;
using System.Threading.Tasks;
using GarriZo.Core;

namespace GarriZo.Execution
{
    public static class GlobalExceptionHelpers
    {
        private static readonly object _installLock = new object();
        private static bool _installed;

        /// <summary>
        /// The lock and flag keep repeated calls from subscribing the handlers twice, which would
        /// write two reports for every exception.
        /// </summary>
        public static void InstallGlobalExceptionHandlers()
        {
            lock (_installLock)
            {
                if (_installed)
                {
                    return;
                }

                AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
                TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;

                _installed = true;
            }
        }

        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            try
            {
                // ExceptionObject need not be an Exception, so a placeholder exception is wrapped
                // to keep the report writable.
                var ex = (e.ExceptionObject as Exception) ?? new Exception("AppDomain.UnhandledException: (non-Exception)");
                string reportPath = null;
                try
                {
                    reportPath = CrashReporter.TryWriteReport(
                        "AppDomain.UnhandledException",
                        ex,
                        new ActionRunOptions { Source = ActionCallSource.Other, ShowUserDialogOnError = false }
                    );
                }
                catch
                {
                }

                // DevLike never forces an exit for an unhandled AppDomain exception, whether or
                // not a debugger is attached.
                if (GarriZoRuntime.Policy == FailurePolicy.DevLike)
                {
                    if (System.Diagnostics.Debugger.IsAttached)
                    {
                        System.Diagnostics.Debugger.Break();
                    }
                    return;
                }

                HandleFatalFromGlobal("AppDomain.UnhandledException", reportPath);
            }
            catch
            {
            }
        }

        private static void TaskScheduler_UnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            try
            {
                string reportPath = null;
                try
                {
                    reportPath = CrashReporter.TryWriteReport(
                        "TaskScheduler.UnobservedTaskException",
                        e.Exception,
                        new ActionRunOptions { Source = ActionCallSource.Other, ShowUserDialogOnError = false }
                    );
                }
                catch
                {
                }

                // For unobserved task exceptions, DevLike exits only when no debugger is attached,
                // and under ReleaseLike the handler writes the report and nothing more.
                if (GarriZoRuntime.Policy == FailurePolicy.DevLike)
                {
                    if (System.Diagnostics.Debugger.IsAttached)
                    {
                        System.Diagnostics.Debugger.Break();
                    }
                    else
                    {
                        // standalone Dev-like is also treated as fatal to avoid continuing in a corrupted state.
                        HandleFatalFromGlobal("TaskScheduler.UnobservedTaskException", reportPath);
                    }
                    return;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// In scripted mode it only logs the source and report path and returns, so automated runs
        /// keep going without a dialog or exit.
        /// </summary>
        public static void HandleFatalFromGlobal(string source, string reportPath)
        {
            if (GarriZo.Rh.GarriZoPlugin.Instance?.IsInScriptedMode ?? false)
            {
                try
                {
                    ReleaseConsole.WriteLine("[GarriZo][E2E] Global fatal captured (no forced exit): " + source);
                    if (!string.IsNullOrWhiteSpace(reportPath))
                    {
                        ReleaseConsole.WriteLine("[GarriZo][E2E] Crash report: " + reportPath);
                    }
                }
                catch
                {
                }
                return;
            }

            // The recovery save is made before the dialog, then copied into the crash bundle as
            // crash-model.3dm.
            var recoveryPath = ActionRunner.TryRecoverySave();
            CrashReporter.TryAttachRecoveryToBundle(reportPath, recoveryPath);

            ActionRunner.SafeUIFatalErrorWithSupport(
                "Source: " + source,
                reportPath,
                recoveryPath,
                "Rhino will close now.");

            try
            {
                // Exit is requested on the UI thread; if scheduling that fails, Exit is called
                // directly on the current thread.
                Rhino.RhinoApp.InvokeOnUiThread(new Action(() =>
                {
                    try { Rhino.RhinoApp.Exit(); } catch { /* best effort */ }
                }));
            }
            catch
            {
                try { Rhino.RhinoApp.Exit(); } catch { /* best effort */ }
            }
        }
    }
}
