/*
 * Attaches tooltips to an Eto control tree by searching down from a root for the first controls
 * that have text. That text is either an explicit TooltipDescriptions entry or, when allowed, the
 * text of a button, label, check box or link button. Each such control is passed to
 * UITooltip.RegisterTree, which covers its whole subtree, and the search does not descend past it.
 */
using System.Collections.Generic;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;

namespace GarriZo.UI
{
    /// <summary>
    /// Helpers for attaching tooltips via <see cref="UITooltip"/> from <see cref="TooltipDescriptions"/>.
    /// </summary>
    public static class TooltipAttachHelpers
    {
        /// <summary>
        /// Walks <paramref name="root"/> and registers tooltips from <see cref="TooltipDescriptions"/>; optionally uses button label text when no description exists.
        /// </summary>
        public static void AttachDescribedTrees(UITooltip tipMgr, Eto.Forms.Control root, bool fallbackToCommonText = true)
        {
            if (tipMgr == null || root == null) return;
            AttachRecursive(tipMgr, root, fallbackToCommonText);
        }

        private static void AttachRecursive(UITooltip tipMgr, Eto.Forms.Control node, bool fallbackToCommonText)
        {
            var explicitDesc = TooltipDescriptions.Get(node);
            var fallback = fallbackToCommonText ? TryGetCommonText(node) : null;
            if (!string.IsNullOrEmpty(explicitDesc) || !string.IsNullOrEmpty(fallback))
            {
                // The getter reads the description again at display time, so text changed later
                // through TooltipDescriptions.Set is picked up. Whenever no description is stored,
                // it falls back to the control's own text, whatever fallbackToCommonText was.
                tipMgr.RegisterTree(node, () => TooltipDescriptions.Get(node) ?? TryGetCommonText(node));
                // Returning here means a descendant with its own description inside this subtree
                // is not registered separately.
                return;
            }

            foreach (var child in EnumerateChildren(node))
                AttachRecursive(tipMgr, child, fallbackToCommonText);
        }

        private static string TryGetCommonText(Eto.Forms.Control c)
        {
            switch (c)
            {
                case Eto.Forms.Button b:
                    return b.Text;
                case Eto.Forms.Label l:
                    return l.Text;
                case Eto.Forms.CheckBox ck:
                    return ck.Text;
                case Eto.Forms.LinkButton lb:
                    return lb.Text;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Only StackLayout items, Panel content and TableLayout cells are followed. Any other
        /// control is treated as a leaf, and empty slots are skipped.
        /// </summary>
        private static IEnumerable<Eto.Forms.Control> EnumerateChildren(Eto.Forms.Control root)
        {
            if (root is Eto.Forms.StackLayout stack)
            {
                for (var i = 0; i < stack.Items.Count; i++)
                {
                    if (stack.Items[i].Control != null)
                        yield return stack.Items[i].Control;
                }
            }
            else if (root is Eto.Forms.Panel panel && panel.Content != null)
                yield return panel.Content;
            else if (root is Eto.Forms.TableLayout table)
            {
                for (var r = 0; r < table.Rows.Count; r++)
                {
                    var row = table.Rows[r];
                    for (var c = 0; c < row.Cells.Count; c++)
                    {
                        var cell = row.Cells[c];
                        if (cell?.Control != null)
                            yield return cell.Control;
                    }
                }
            }
        }
    }
}
