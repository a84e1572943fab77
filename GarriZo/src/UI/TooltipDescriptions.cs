using System;
using Eto.Drawing;
using Eto.Forms;

namespace GarriZo.UI
{
    /// <summary>
    /// ConditionalWeakTable for attaching tooltip text to any Eto control without modifying
    /// every UI control. Controls that store tooltip text via <see cref="Set(Eto.Forms.Control, string)"/> can be queried
    /// by <see cref="UITooltip"/> for tooltip behavior on idle hover.
    /// Supports dynamic/mode-dependent text via <see cref="Func{String}"/>.
    /// </summary>
    public static class TooltipDescriptions
    {
        /// <summary>
        /// Entries are weakly keyed, so attaching text never keeps a disposed control alive.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Eto.Forms.Control, Holder> Data =
            new System.Runtime.CompilerServices.ConditionalWeakTable<Eto.Forms.Control, Holder>();

        private sealed class Holder
        {
            public Func<string> Getter;
        }

        /// <summary>Assign a static tooltip text to a control.</summary>
        public static void Set(Eto.Forms.Control c, string description)
        {
            if (c == null) return;
            // The latest Set wins; the text is captured once, and a later assignment replaces any
            // earlier provider.
            Data.GetOrCreateValue(c).Getter = () => description;
        }

        /// <summary>Assign a mode- or state-dependent provider to a control.</summary>
        public static void Set(Eto.Forms.Control c, Func<string> getText)
        {
            if (c == null) return;
            // A null provider is stored as one that returns null, so Get never has to deal with a
            // missing getter.
            Data.GetOrCreateValue(c).Getter = getText ?? (() => null);
        }

        /// <summary>Retrieve the current tooltip text for a control, or null if none assigned.</summary>
        public static string Get(Eto.Forms.Control c)
        {
            if (c == null) return null;
            // The provider runs on every call, so mode-dependent text is always current.
            return Data.TryGetValue(c, out var holder) ? holder.Getter?.Invoke() : null;
        }

        /// <summary>
        /// Assign static tooltip text and return the control, enabling inline chaining
        /// during construction (e.g. new Button { Text = "X" }.Describe("Y")).
        /// </summary>
        public static T Describe<T>(this T c, string description) where T : Eto.Forms.Control
        {
            Set(c, description);
            return c;
        }
    }
}
