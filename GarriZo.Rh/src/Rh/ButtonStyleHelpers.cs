using Eto.Drawing;
using Eto.Forms;

namespace GarriZo.Rh
{
    /// <summary>
    /// Centralized button styling for reusable Eto entity view UI.
    ///
    /// Inputs: Optional styling overrides.
    /// Outputs: None.
    /// </summary>
    internal static class ButtonStyleHelpers
    {
        /// <summary>
        /// None is never assigned by the shown setters; buttons without a recorded style are not
        /// recoloured by ReapplySemanticStyle.
        /// </summary>
        private enum SemanticStyle
        {
            None,
            Neutral,
            Danger
        }

        /// <summary>
        /// The enum lives in a class because ConditionalWeakTable needs a reference-type value.
        /// </summary>
        private sealed class StyleHolder
        {
            public SemanticStyle Style;
        }

        /// <summary>
        /// Weak keys mean recording a style does not keep a disposed button alive; each entry goes
        /// with its button.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Button, StyleHolder> _styleByButton
            = new System.Runtime.CompilerServices.ConditionalWeakTable<Button, StyleHolder>();

        /// <summary>
        /// Styles entity add buttons.
        /// Inputs: Entity add Button.
        /// Outputs: None.
        /// </summary>
        public static void ApplyEntityAddButtonStyle(Button button)
        {
            if (button == null)
            {
                return;
            }

            // Only size and font are set here; the caller applies colours separately.
            button.Height = 28;
            button.Font = new Font("Arial", 11, FontStyle.Bold);
        }

        /// <summary>
        /// Wraps a button so fill layout does not stretch or centre it.
        /// Inputs: Left aligned Eto control.
        /// Outputs: StackLayout.
        /// </summary>
        public static StackLayout CreateLeftAlignedButtonRow(Control control)
        {
            return new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 0,
                HorizontalContentAlignment = Eto.Forms.HorizontalAlignment.Left,
                Items = { control }
            };
        }

        /// <summary>
        /// Styles icon buttons.
        /// Inputs: Icon Button, size and supported font size.
        /// Outputs: None.
        /// </summary>
        public static void ApplyIconButtonStyle(this Button button, int width = 38, int height = 25, float fontSize = 11f)
        {
            if (button == null)
            {
                return;
            }

            button.Width = width;
            button.Height = height;
            button.Font = new Font("Arial", fontSize, FontStyle.Bold);
        }

        /// <summary>
        /// Shared primary semantic style (selected / relink-ready).
        /// Inputs: Button.
        /// Outputs: None.
        /// </summary>
        public static void ApplyPrimaryStyle(this Button button)
        {
            // Primary shares the neutral palette and semantic tag, so reapply gives the same look
            // as neutral.
            SetSemanticStyle(button, SemanticStyle.Neutral);
            Apply(button, UiTheme.ButtonNeutralBackground, UiTheme.ButtonTextOnNeutral);
        }

        /// <summary>
        /// Shared neutral semantic style.
        /// Inputs: Button.
        /// Outputs: None.
        /// </summary>
        public static void ApplyNeutralStyle(this Button button)
        {
            SetSemanticStyle(button, SemanticStyle.Neutral);
            Apply(button, UiTheme.ButtonNeutralBackground, UiTheme.ButtonTextOnNeutral);
        }

        /// <summary>
        /// Preserves the existing add button wording.
        /// Inputs: Entity name.
        /// Outputs: Button label.
        /// </summary>
        public static string GetAddLabel(string entityName)
        {
            return "+ " + entityName;
        }

        /// <summary>
        /// Keeps preview visibility toggle wording explicit.
        /// Inputs: Current visible state.
        /// Outputs: Button label.
        /// </summary>
        public static string GetPreviewLabel(bool isPreviewVisible)
        {
            // The symbols show the current state: an eye when visible, a hollow circle when
            // hidden.
            return isPreviewVisible ? "👁" : "○";
        }

        /// <summary>
        /// Keeps facade relink queue wording stable.
        /// Inputs: Queued export relink count.
        /// Outputs: Button label.
        /// </summary>
        public static string GetRelinkQueuedLabel(int count)
        {
            // A count of zero or less leaves out the bracketed number.
            return count > 0 ? $"↻ Relink Queued ({count})" : "↻ Relink Queued";
        }

        /// <summary>
        /// Legacy wrapper kept for existing preview/export button call sites.
        /// Inputs: Button.
        /// Outputs: None.
        /// </summary>
        public static void ApplyAddStyle(Button button)
        {
            ApplyNeutralStyle(button);
        }

        /// <summary>
        /// Legacy wrapper now uses the shared neutral semantic palette.
        /// Inputs: Button.
        /// Outputs: None.
        /// </summary>
        public static void ApplyPreviewStyle(this Button button)
        {
            ApplyNeutralStyle(button);
        }

        /// <summary>
        /// Legacy wrapper now uses the shared neutral semantic palette.
        /// Inputs: Button.
        /// Outputs: None.
        /// </summary>
        public static void ApplyExportStyle(Button button)
        {
            ApplyNeutralStyle(button);
        }

        /// <summary>
        /// Legacy wrapper now uses the shared primary semantic palette.
        /// Inputs: Button.
        /// Outputs: None.
        /// </summary>
        public static void ApplyRelinkStyle(Button button)
        {
            ApplyPrimaryStyle(button);
        }

        /// <summary>
        /// Legacy wrapper for warning-like paths, using the neutral palette.
        /// Inputs: Button.
        /// Outputs: None.
        /// </summary>
        public static void ApplyWarningStyle(Button button)
        {
            ApplyNeutralStyle(button);
        }

        /// <summary>
        /// Legacy wrapper now uses the shared destructive semantic palette.
        /// Inputs: Button.
        /// Outputs: None.
        /// </summary>
        public static void ApplyDangerStyle(this Button button)
        {
            SetSemanticStyle(button, SemanticStyle.Danger);
            Apply(button, UiTheme.ButtonDangerBackground, UiTheme.ButtonTextOnFill);
        }

        /// <summary>
        /// Reapplies semantic colours after Eto rebuilds the native button handler.
        /// Inputs: Button.
        /// Outputs: None.
        /// </summary>
        public static void ReapplySemanticStyle(Button button)
        {
            // Only buttons styled through SetSemanticStyle are recoloured; others are left as they
            // are.
            if (button == null || !_styleByButton.TryGetValue(button, out var holder) || holder == null)
            {
                return;
            }

            switch (holder.Style)
            {
                case SemanticStyle.Neutral:
                    Apply(button, UiTheme.ButtonNeutralBackground, UiTheme.ButtonTextOnNeutral);
                    break;
                case SemanticStyle.Danger:
                    Apply(button, UiTheme.ButtonDangerBackground, UiTheme.ButtonTextOnFill);
                    break;
            }
        }

        private static void SetSemanticStyle(Button button, SemanticStyle style)
        {
            if (button == null)
            {
                return;
            }

            // ConditionalWeakTable.Add throws on an existing key, so the old entry is removed
            // first; restyling a button replaces its style.
            _styleByButton.Remove(button);
            _styleByButton.Add(button, new StyleHolder { Style = style });
        }

        private static void Apply(Button button, Color backgroundColor, Color textColor)
        {
            if (button == null)
            {
                return;
            }

            // Colours set here can be lost when Eto rebuilds the native handler;
            // ReapplySemanticStyle restores them from the recorded style.
            button.BackgroundColor = backgroundColor;
            button.TextColor = textColor;
        }
    }
}
