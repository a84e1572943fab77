/*
 * Fits a card's body stack and its labels to the available width so wrapped text stays inside the
 * card. The host width comes from cardWidth, then the parent's width, then the body's own width.
 * Insets are subtracted, the result is capped by the expander's width, and every Label item is set
 * to word wrap at that width minus the label insets.
 */
using Eto.Drawing;
using Eto.Forms;
using System;

namespace GarriZo.Rh
{
    internal static class ExpanderOverflowHelpers
    {
        public static void NormalizeWrappedLabelBody(
            Expander expander,
            StackLayout bodyContent,
            int cardWidth,
            int cardInset = 24,
            int expanderInset = 22,
            int labelLeftInset = 8,
            int labelRightInset = 4)
        {
            if (bodyContent == null)
            {
                return;
            }

            if (bodyContent.Items == null || bodyContent.Items.Count == 0)
            {
                return;
            }

            // A width of 1 or less counts as not yet laid out, so the next source is tried.
            int hostWidth = cardWidth;
            if (hostWidth <= 1 && bodyContent.Parent != null)
            {
                hostWidth = bodyContent.Parent.Width;
            }

            if (hostWidth <= 1)
            {
                hostWidth = bodyContent.Width;
            }

            // Example: cardWidth 300 gives 276, and an expander 290 wide gives 268. The smaller
            // wins, so labels get 268 - 8 - 4 = 256. Negative insets count as 0 and every width
            // stays at least 1.
            int maxBodyWidth = Math.Max(1, hostWidth - Math.Max(0, cardInset));
            if (expander != null && expander.Width > 1)
            {
                int maxByExpander = Math.Max(1, expander.Width - Math.Max(0, expanderInset));
                maxBodyWidth = Math.Min(maxBodyWidth, maxByExpander);
            }

            // Widths within 1 pixel of the target are left as they are, so repeated calls with the
            // same sizes change nothing.
            if (Math.Abs(bodyContent.Width - maxBodyWidth) > 1)
            {
                bodyContent.Width = maxBodyWidth;
            }

            int labelWidth = Math.Max(1, maxBodyWidth - Math.Max(0, labelLeftInset) - Math.Max(0, labelRightInset));

            for (int i = 0; i < bodyContent.Items.Count; i++)
            {
                Label label = bodyContent.Items[i]?.Control as Label;
                if (label == null)
                {
                    continue;
                }

                label.Wrap = WrapMode.Word;
                if (Math.Abs(label.Width - labelWidth) > 1)
                {
                    label.Width = labelWidth;
                }
            }
        }
    }
}
