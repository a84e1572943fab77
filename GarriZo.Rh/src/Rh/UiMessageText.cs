/*
 * Holds user-facing message text as compile-time constants in one internal static class, so only
 * code in the same assembly can use them. Constants whose names end in Prefix finish with a colon
 * and space, or with a plain space in ExportedToPrefix, so a detail such as a file path or error
 * text can be appended directly.
 */
namespace GarriZo.Rh
{
    internal static class UiMessageText
    {
        /// <summary>
        /// Most messages below start with a warning symbol.
        /// </summary>
        public const string InvalidOrEmptyJson = "⚠ Invalid or empty JSON string.";
        public const string ParseCompositePrefix = "⚠ Failed to parse composite: ";
        public const string NoValidBrepSelected = "⚠ No valid Brep selected.";
        public const string NoValidBrepsSelected = "⚠ No valid Breps selected.";
        public const string InvalidOperationFormat = "⚠ Invalid operation format.";
        public const string CouldNotConvertToComposite = "⚠ Could not convert operation to composite.";
        public const string CouldNotApplyMassingOperations = "⚠ Could not apply massing operations.";
        public const string InvalidFacadeOperationType = "⚠ Invalid operation type.";
        public const string CouldNotApplyFacadeOperations = "⚠ Could not apply facade operations.";
        public const string UnsupportedFacadeSectionTypePrefix = "⚠ Unsupported facade section type: ";
        /// <summary>
        /// These parameter and enum-value messages carry no leading symbol, unlike the warning
        /// lines above.
        /// </summary>
        public const string ParameterIndexOutOfRange = "Parameter index out of range.";
        public const string ParameterAtIndexNullPrefix = "Parameter at index was null: ";
        public const string UnknownFacadeOperationEnumPrefix = "Unknown facade operation enum value: ";
        public const string UnknownMassingOperationEnumPrefix = "Unknown massing operation enum value: ";
        /// <summary>
        /// The next two strings describe a per-section issue indicator: a description of what it
        /// shows and the tooltip text.
        /// </summary>
        public const string SectionIssueIndicatorDescription = "Shows a warning if this section contains a rule violation or error.";
        public const string SectionIssueTooltip = "This section has an issue in its composite operation stack.";
        public const string UnknownError = "Unknown error.";

        /// <summary>
        /// These prefixes take the parse or save error detail appended after the colon.
        /// </summary>
        public const string JsonParseErrorPrefix = "⚠ JSON parse error: ";
        public const string FailedSavePluginDataPrefix = "⚠ Failed to save GarriZo plugin data: ";

        /// <summary>
        /// This is prompt text for a confirmation before a saved option is permanently deleted.
        /// </summary>
        public const string ConfirmDeleteSavedDesign = "Are you sure you want to delete this saved option permanently?";

        public const string DeletedFilePrefix = "✅ Deleted file: ";
        public const string FileNotFoundPrefix = "⚠\uFE0F File not found: ";
        public const string ErrorDeletingFilePrefix = "❌ Error deleting file: ";

        public const string NoActiveViewFound = "⚠ No active view found.";
        public const string ExportedToPrefix = "✔ Exported to ";
    }
}
