/*
 * Builds the shared Eto layout of a designer section: a vertical stack holding a "Saved Designs"
 * expander and a manual-controls expander, with helpers to clear and toggle them. Both expander
 * factories call EnableCompactCollapse. While an expander is collapsed its content stays detached
 * and cached; on expand it is put back and re-themed when needed. TearDownSectionContent empties
 * the stacks and detaches the expanders' content.
 */
using GarriZo.Facade;
using GarriZo.Shared_Elements;
using Eto.Drawing;
using Eto.Forms;
using System.Collections.Generic;

namespace GarriZo.Rh
{
    internal static class SectionContentLayoutHelpers
    {
        public static Expander CreateSavedDesignExpander(Control content, bool expanded = false)
        {
            Expander expander = new Expander
            {
                Header = "Saved Designs",
                Content = content,
                Expanded = expanded
            };
            EnableCompactCollapse(expander, content);
            return expander;
        }

        public static Expander CreateOperationStackExpander(Control content, bool expanded = false)
        {
            Expander expander = new Expander
            {
                Header = "Operation Stack",
                Content = content,
                Expanded = expanded
            };
            EnableCompactCollapse(expander, content);
            return expander;
        }

        /// <summary>
        /// A vertical stack with 3 pixels of spacing and stretched items; content is added only
        /// when it is not null.
        /// </summary>
        public static StackLayout CreateOperationStack(int width, Control content)
        {
            StackLayout stack = new StackLayout
            {
                Orientation = Orientation.Vertical,
                Spacing = 3,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                BackgroundColor = UiTheme.SectionBackground
            };

            if (content != null)
            {
                stack.Items.Add(content);
            }

            return stack;
        }

        /// <summary>
        /// Null expanders are skipped. Each added expander stretches horizontally and is passed
        /// false, so it does not expand vertically.
        /// </summary>
        public static StackLayout CreateStandardContentLayout(
            Expander savedDesignExpander,
            Expander manualControlsExpander)
        {
            StackLayout layout = new StackLayout
            {
                Orientation = Orientation.Vertical,
                Spacing = 6,
                Padding = new Padding(0, 2, 0, 0),
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                BackgroundColor = UiTheme.SectionBackground
            };

            if (savedDesignExpander != null)
            {
                layout.Items.Add(new StackLayoutItem(savedDesignExpander, HorizontalAlignment.Stretch, false));
            }

            if (manualControlsExpander != null)
            {
                layout.Items.Add(new StackLayoutItem(manualControlsExpander, HorizontalAlignment.Stretch, false));
            }

            return layout;
        }

        /// <summary>
        /// Clears the given stacks first, then the content layout, then detaches both expanders'
        /// content; null arguments are skipped.
        /// </summary>
        public static void TearDownSectionContent(
            StackLayout contentLayout,
            Expander savedDesignExpander,
            Expander manualControlsExpander,
            params StackLayout[] stacksToClear)
        {
            if (stacksToClear != null)
            {
                for (int i = 0; i < stacksToClear.Length; i++)
                {
                    stacksToClear[i]?.Items.Clear();
                }
            }

            contentLayout?.Items.Clear();

            if (savedDesignExpander != null)
            {
                savedDesignExpander.Content = null;
            }

            if (manualControlsExpander != null)
            {
                manualControlsExpander.Content = null;
            }
        }

        /// <summary>
        /// Does nothing when either argument is null. Otherwise it flips the expanded state, marks
        /// the section's content dirty and rebuilds the section.
        /// </summary>
        public static void ToggleExpanderAndRebuild(Expander expander, DynamicUISection section)
        {
            if (expander == null || section == null)
            {
                return;
            }

            expander.Expanded = !expander.Expanded;
            section.MarkContentDirty();
            section.Rebuild();
        }

        /// <summary>
        /// cachedContent and lastAppliedThemeVersion live in the closure, one pair per expander,
        /// and persist across every expand and collapse.
        /// </summary>
        private static void EnableCompactCollapse(Expander expander, Control initialContent)
        {
            if (expander == null)
            {
                return;
            }

            Control cachedContent = initialContent;
            int lastAppliedThemeVersion = UiTheme.ThemeVersion;

            expander.ExpandedChanged += (s, e) =>
            {
                if (expander.Expanded)
                {
                    // Content is restored only if it is still detached. It is re-themed when it is
                    // a SavedDesignSection or when the theme version has changed since the last
                    // application, for example collapsed at version 2 and expanded at version 3.
                    if (expander.Content == null)
                    {
                        expander.Content = cachedContent;
                        if (cachedContent is SavedDesignSection ||
                            lastAppliedThemeVersion != UiTheme.ThemeVersion)
                        {
                            UiTheme.ApplyThemeRecursive(cachedContent);
                            lastAppliedThemeVersion = UiTheme.ThemeVersion;
                        }
                    }
                    return;
                }

                // Collapsing caches whatever content is current, so content swapped in while
                // expanded is the content restored later.
                if (expander.Content != null)
                {
                    cachedContent = expander.Content;
                    expander.Content = null;
                }
            };

            // An expander created collapsed detaches its content at once; the closure already
            // holds that content from initialContent.
            if (!expander.Expanded)
            {
                expander.Content = null;
            }
        }
    }
}
