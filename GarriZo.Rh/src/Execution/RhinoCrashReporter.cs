/*
 * Adapts the static CrashReporter to ICrashReporter; the context argument is ignored, and the
 * Source recorded is always Other.
 */
using System;
using GarriZo.Core;

namespace GarriZo.Execution
{
    public sealed class RhinoCrashReporter : ICrashReporter
    {
        public string TryWriteReport(string name, Exception ex, object context)
        {
            return CrashReporter.TryWriteReport(name, ex, new ActionRunOptions
            {
                Source = ActionCallSource.Other,
                ShowUserDialogOnError = false
            });
        }
    }
}
