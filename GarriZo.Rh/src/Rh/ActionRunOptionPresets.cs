/*
 * Factory methods that each build a fresh ActionRunOptions with a fixed mix of call source,
 * background execution, progress-dialog visibility and error-dialog behaviour. Each call returns a
 * newly constructed value, so a caller can adjust its copy without affecting other callers.
 */
using GarriZo.Execution;

namespace GarriZo.Rh
{
    /// <summary>
    /// Shared <see cref="ActionRunOptions"/> presets so callers don't repeat the same initializers.
    /// </summary>
    internal static class ActionRunOptionPresets
    {
        /// <summary>
        /// Sets only the source; every other option keeps the default that ActionRunOptions gives
        /// it.
        /// </summary>
        public static ActionRunOptions EtoUi() => new()
        {
            Source = ActionCallSource.EtoUI,
        };

        /// <summary>UI action that shows user-facing error dialogs.</summary>
        public static ActionRunOptions EtoUiWithUserErrorDialog() => new()
        {
            Source = ActionCallSource.EtoUI,
            ShowUserDialogOnError = true,
        };

        /// <summary>UI action without a user-facing error dialog.</summary>
        public static ActionRunOptions EtoUiNoUserError() => new()
        {
            Source = ActionCallSource.EtoUI,
            ShowUserDialogOnError = false,
        };

        /// <summary>Eto background action with optional background progress dialog.</summary>
        public static ActionRunOptions EtoUiBackground(bool showInBackgroundDialog = true) => new()
        {
            Source = ActionCallSource.EtoUI,
            RunInBackground = true,
            ShowInBackgroundDialog = showInBackgroundDialog,
        };

        /// <summary>
        /// Same as EtoUiBackground but also turns off the user-facing error dialog. The progress
        /// dialog is still shown unless the caller passes false.
        /// </summary>
        public static ActionRunOptions EtoUiBackgroundNoUserError(bool showInBackgroundDialog = true) => new()
        {
            Source = ActionCallSource.EtoUI,
            RunInBackground = true,
            ShowInBackgroundDialog = showInBackgroundDialog,
            ShowUserDialogOnError = false,
        };

        /// <summary>
        /// For calls that don't come from the Eto UI. RunInBackground is left at its default and no
        /// error dialog is shown.
        /// </summary>
        public static ActionRunOptions OtherNoUserError() => new()
        {
            Source = ActionCallSource.Other,
            ShowUserDialogOnError = false,
        };

        /// <summary>
        /// Background run from a non-UI source with both the progress dialog and the error dialog
        /// switched off, so nothing is shown to the user.
        /// </summary>
        public static ActionRunOptions OtherBackgroundSilent() => new()
        {
            Source = ActionCallSource.Other,
            RunInBackground = true,
            ShowInBackgroundDialog = false,
            ShowUserDialogOnError = false,
        };
    }
}
