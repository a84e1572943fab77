/*
 * Contract that writes a crash report for an exception and returns a string.
 */
using System;

namespace GarriZo.Core
{
    public interface ICrashReporter
    {
        string TryWriteReport(string name, Exception ex, object context);
    }
}
