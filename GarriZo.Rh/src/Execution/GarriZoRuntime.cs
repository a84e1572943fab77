namespace GarriZo.Execution
{
    /// <summary>
    /// GarriZo runtime policy.
    /// </summary>
    public static class GarriZoRuntime
    {
        /// <summary>
        /// A mutable static field, read by every handler at the moment each fault occurs.
        /// </summary>
        public static FailurePolicy Policy = FailurePolicy.ReleaseLike;
    }
}
