using System;

namespace GarriZo
{
    /// <summary>
    /// Console output hook for debugging; writes nothing in this build.
    /// </summary>
    public static class ReleaseConsole
    {
        /// <summary>
        /// Accepts a message for the console; it is discarded in this build.
        /// </summary>
        /// <param name="message">A message intended for the console window.</param>
        public static void WriteLine(string message)
        {
        }
    }
}
