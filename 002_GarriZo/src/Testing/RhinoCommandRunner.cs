using Rhino;
using System;
using System.Threading.Tasks;

namespace GarriZo.Testing
{
    public static class RhinoCommandRunner
    {
        /// <summary>
        /// Runs a command macro on the UI thread and completes with RunScript's answer; open shows
        /// the macro in the command line as it runs.
        /// </summary>
        public static Task<bool> RunAsync(string macro, bool open = true)
        {
            var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            RhinoApp.InvokeOnUiThread((Action)(() =>
            {
                try
                {
                    tcs.TrySetResult(RhinoApp.RunScript(macro, open));
                }
                catch (Exception ex)
                {
                    tcs.TrySetException(ex);
                }
            }));
            return tcs.Task;
        }
    }
}
