/*
 * Holds one process-wide failure policy, preset to ReleaseLike, which any caller can reassign.
 */
namespace GarriZo
{
    public static class GarriZoRuntime
    {
        public static FailurePolicy Policy = FailurePolicy.ReleaseLike;
    }
}
