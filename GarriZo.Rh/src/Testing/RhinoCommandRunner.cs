using GarriZo.Rh;
using Rhino;
using System.Threading.Tasks;

namespace GarriZo.Testing
{
    public static class RhinoCommandRunner
    {
        /// <summary>
        /// Runs a command macro on the UI thread and completes with RunScript's answer; open shows
        /// the macro in the command line as it runs.
        /// </summary>
        public static Task<bool> RunAsync(string macro, bool open = true) =>
            FormUiHelpers.InvokeOnUiThreadAsync(() => RhinoApp.RunScript(macro, open), "RhinoCommandRunner.RunAsync");
    }
}
