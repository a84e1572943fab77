/*
 * Turns an Eto control tree into indented text lines by a depth-first walk. Walk matches each
 * visible control by type, prints one line for it, and descends only into what a person could see:
 * the selected tab page, expanded expanders, and group box and container children. Along the way
 * it numbers text and numeric inputs in Inputs and records buttons, check and radio boxes, tab
 * pages and expanders in Clickables, so both lists follow the printed order. A control counts as
 * enabled only when all its ancestors are enabled too.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Eto.Forms;

namespace RhinoHost
{
    /// <summary>
    /// What a person sees in a panel: the visible controls in layout order, one line each, indented
    /// under tab pages, expanders and group boxes. Also keeps the inputs (numbered as printed) and
    /// the controls a hand can click. Read on the UI thread.
    /// </summary>
    internal sealed class PanelText
    {
        public readonly List<string> Lines = new List<string>();
        /// <summary>
        /// Index i holds the input printed as &lt;i+1: ...&gt;.
        /// </summary>
        public readonly List<Control> Inputs = new List<Control>();
        public readonly List<Clickable> Clickables = new List<Clickable>();

        internal sealed class Clickable
        {
            public string Text;
            public Control Control;
            public bool Enabled;
        }

        /// <summary>
        /// Depth 1 indents top-level lines by two spaces.
        /// </summary>
        public static PanelText Read(Control panel)
        {
            var text = new PanelText();
            text.Walk(panel, 1, true);
            return text;
        }

        private void Walk(Control c, int depth, bool enabled)
        {
            // An invisible control hides its whole subtree, inputs and clickables included.
            if (c == null || !c.Visible)
                return;
            enabled = enabled && c.Enabled;
            string off = enabled ? string.Empty : " (disabled)";
            switch (c)
            {
                case Button b:
                    Add(depth, $"[{b.Text}]{off}", b, b.Text, enabled);
                    return;
                case CheckBox cb:
                    Add(depth, $"[{(cb.Checked == true ? "x" : " ")}] {cb.Text}{off}", cb, cb.Text, enabled);
                    return;
                case RadioButton rb:
                    Add(depth, $"({(rb.Checked ? "o" : " ")}) {rb.Text}{off}", rb, rb.Text, enabled);
                    return;
                case TextBox tb:
                    AddInput(depth, tb, tb.Text, tb.PlaceholderText, tb.ReadOnly, off);
                    return;
                case TextArea ta:
                    AddInput(depth, ta, ta.Text, null, ta.ReadOnly, off);
                    return;
                case NumericStepper ns:
                    // At most four decimals with trailing zeros dropped, so 2.50000 prints as 2.5.
                    AddInput(depth, ns, ns.Value.ToString("0.####"), null, ns.ReadOnly, off);
                    return;
                case Label l:
                    if (!string.IsNullOrWhiteSpace(l.Text))
                        Add(depth, OneLine(l.Text));
                    return;
                case DropDown dd:
                    // Shows the selected item's text, or nothing when no index is selected or it
                    // is out of range, followed by the number of choices.
                    Add(depth, "{" + (dd.SelectedIndex >= 0 && dd.SelectedIndex < dd.DataStore.Count() ? dd.ItemTextBinding?.GetValue(dd.DataStore.ElementAt(dd.SelectedIndex)) : string.Empty)
                        + " ▾}" + $" ({dd.DataStore.Count()} choices){off}");
                    return;
                case ListBox lbx:
                    Add(depth, $"list ({lbx.DataStore.Count()} rows)");
                    foreach (var row in lbx.DataStore)
                        Add(depth + 1, "- " + OneLine(lbx.ItemTextBinding?.GetValue(row) ?? row?.ToString()));
                    return;
                case TabControl tabs:
                    for (int i = 0; i < tabs.Pages.Count; i++)
                    {
                        var page = tabs.Pages[i];
                        // Every page is listed and clickable, but only the selected page's content
                        // is walked.
                        bool selected = i == tabs.SelectedIndex;
                        Add(depth, $"tab {(selected ? "▣" : "□")} {page.Text}", page, page.Text, enabled && page.Enabled);
                        if (selected)
                            Walk(page.Content, depth + 1, enabled && page.Enabled);
                    }
                    return;
                case Expander ex:
                    // A header that is not a label is flattened by a separate walk, and that
                    // walk's inputs and clickables are dropped.
                    string header = ex.Header is Label hl ? hl.Text : string.Join(" ", PanelTextOf(ex.Header));
                    Add(depth, $"{(ex.Expanded ? "▾" : "▸")} {OneLine(header)}{off}", ex, header, enabled);
                    if (ex.Expanded)
                        Walk(ex.Content, depth + 1, enabled);
                    return;
                case GroupBox gb:
                    if (!string.IsNullOrWhiteSpace(gb.Text))
                        Add(depth++, "— " + OneLine(gb.Text) + " —");
                    Walk(gb.Content, depth, enabled);
                    return;
                // A Drawable with no children skips this case and falls through to the Text lookup
                // below, so drawn controls still show their text.
                case Container container when !(container is Drawable) || Children(container).Any():
                    foreach (var child in Children(container))
                        Walk(child, depth, enabled);
                    return;
            }
            // Drawn controls that carry their own text (for example a wrapped text block).
            var textProperty = c.GetType().GetProperty("Text", BindingFlags.Public | BindingFlags.Instance);
            // Any other control with a public string Text property prints that text; a control
            // without one prints nothing.
            if (textProperty?.PropertyType == typeof(string) && textProperty.GetValue(c) is string drawn && !string.IsNullOrWhiteSpace(drawn))
                Add(depth, OneLine(drawn));
        }

        private static IEnumerable<Control> Children(Container container)
        {
            var visual = container.VisualControls?.Where(x => x != null).ToList();
            // VisualControls is used when it holds any non-null control; otherwise Controls is
            // used, or nothing at all.
            return visual != null && visual.Count > 0 ? visual : (container.Controls ?? Enumerable.Empty<Control>());
        }

        private static IEnumerable<string> PanelTextOf(Control c)
        {
            var inner = new PanelText();
            inner.Walk(c, 0, true);
            return inner.Lines.Select(l => l.Trim());
        }

        private void AddInput(int depth, Control input, string value, string placeholder, bool readOnly, string off)
        {
            Inputs.Add(input);
            string hint = string.IsNullOrEmpty(value) && !string.IsNullOrEmpty(placeholder) ? $" ({placeholder})" : string.Empty;
            // Reading Inputs.Count after the add numbers inputs from 1. An empty box with the
            // placeholder Name prints as "<1: > (Name)".
            Add(depth, $"<{Inputs.Count}: {OneLine(value)}>{hint}{(readOnly ? " (read-only)" : string.Empty)}{off}");
        }

        private void Add(int depth, string line, Control clickable = null, string text = null, bool enabled = true)
        {
            // Two spaces per level of depth.
            Lines.Add(new string(' ', 2 * depth) + line);
            if (clickable != null)
                Clickables.Add(new Clickable { Text = (text ?? string.Empty).Trim(), Control = clickable, Enabled = enabled });
        }

        /// <summary>
        /// Blank lines are dropped and the rest trimmed and joined, so "a\r\n\r\n b" becomes "a |
        /// b"; null gives an empty string.
        /// </summary>
        private static string OneLine(string text) =>
            string.Join(" | ", (text ?? string.Empty).Replace("\r\n", "\n").Split('\n').Select(s => s.Trim()).Where(s => s.Length > 0));
    }
}
