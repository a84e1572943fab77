/*
 * Static holder for a settable crash reporter; it stays null until something assigns it.
 */
namespace GarriZo.Core
{
    public static class GarriZoServices
    {
        public static ICrashReporter CrashReporter { get; set; }
    }
}
