namespace GarriZo.Facade
{
    /// <summary>
    /// Run settings of the facade designer; Current is the one in use.
    /// </summary>
    public sealed class FacadeRunConfig
    {
        public static FacadeRunConfig Current { get; set; } = new FacadeRunConfig();

        /// <summary>
        /// How long a burst of per-zone preview updates is gathered before one refresh runs, in
        /// milliseconds; the same as RequestUpdatePreviewForZone's default.
        /// </summary>
        public int PreviewDebounceMs { get; set; } = 50;
    }
}
