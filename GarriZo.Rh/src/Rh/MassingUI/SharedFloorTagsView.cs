/*
 * Shows the massing designer's shared floor tags in an Eto group box, with one editable row per
 * tag (key, height and a remove button), an add button and a summary line. Every add, remove or
 * edit goes through ApplyChanges. It queues a mutation that changes the designer's tag list,
 * builds a rename map, pushes the result to the designer, saves plugin state, rebuilds the rows
 * and schedules a re-solve. Refresh always rebuilds the rows from the designer, so a rejected edit
 * puts the stored values back on screen. Row handlers are stored so ClearRows and TearDown can
 * detach them, and TearDown is the call to make when the view is discarded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GarriZo.DetailedMassing;
using GarriZo.Execution;
using Eto.Forms;
using Rhino;

namespace GarriZo.Rh.MassingUI
{
    internal sealed class SharedFloorTagsView
    {
        /// <summary>
        /// Holds a row's controls and the exact handler delegates attached to them, because a
        /// lambda can only be unsubscribed through the same instance.
        /// </summary>
        private sealed class TagRow
        {
            public BuildingFloorTagDefinition Model;
            public StackLayout Row;
            public TextBox KeyInput;
            public TextBox HeightInput;
            public Button RemoveButton;
            public EventHandler<EventArgs> KeyLostFocus;
            public EventHandler<KeyEventArgs> KeyKeyDown;
            public EventHandler<EventArgs> HeightLostFocus;
            public EventHandler<KeyEventArgs> HeightKeyDown;
            public EventHandler<EventArgs> RemoveClick;
        }

        private readonly StackLayout _rowsLayout;
        private readonly Button _addTagButton;
        private readonly Label _summaryLabel;
        private readonly List<TagRow> _rows = new List<TagRow>();
        /// <summary>
        /// Set only while RebuildRows runs, so commits raised while old rows are removed are
        /// ignored.
        /// </summary>
        private bool _isRefreshing;
        /// <summary>
        /// Kept in a field so TearDown can unsubscribe the same delegate.
        /// </summary>
        private EventHandler<EventArgs> _addTagClick;

        public SharedFloorTagsView()
        {
            _rowsLayout = new StackLayout { Orientation = Orientation.Vertical, Spacing = 4 };
            _addTagButton = new Button { Text = ButtonStyleHelpers.GetAddLabel("Shared Tag") };
            _summaryLabel = new Label();

            ButtonStyleHelpers.ApplyAddStyle(_addTagButton);
            ButtonStyleHelpers.ApplyEntityAddButtonStyle(_addTagButton);

            View = new GroupBox
            {
                Text = "All Buildings Floor Tags",
                Content = new StackLayout
                {
                    Orientation = Orientation.Vertical,
                    Spacing = 6,
                    Items =
                    {
                        _rowsLayout,
                        ButtonStyleHelpers.CreateLeftAlignedButtonRow(_addTagButton),
                        _summaryLabel
                    }
                }
            };

            _addTagClick = (s, e) => AddTag();
            _addTagButton.Click += _addTagClick;
            // Builds the initial rows from the current shared tags.
            Refresh();
        }

        public Control View { get; }

        /// <summary>
        /// Detaches the add handler and every row handler; the view is not rebuilt afterwards.
        /// </summary>
        public void TearDown()
        {
            if (_addTagClick != null)
            {
                _addTagButton.Click -= _addTagClick;
            }

            ClearRows();
        }

        /// <summary>
        /// The tags are read before the flag is set, and the summary counts every list entry,
        /// including nulls that RebuildRows skips.
        /// </summary>
        public void Refresh()
        {
            var tags = GetSharedTags();
            _isRefreshing = true;
            try
            {
                RebuildRows(tags);
            }
            finally
            {
                _isRefreshing = false;
            }

            _summaryLabel.Text = $"Shared tags: {tags.Count}. New buildings start from these tags, and applying changes syncs all existing buildings.";
        }

        private List<BuildingFloorTagDefinition> GetSharedTags()
        {
            // With no plugin or designer an empty list is returned, so callers can count and
            // iterate without null checks.
            var designer = GarriZoPlugin.Instance?.MassingDesigner;
            return designer == null
                ? new List<BuildingFloorTagDefinition>()
                : designer.GetSharedFloorTagsOrDefault();
        }

        private void AddTag()
        {
            ApplyChanges(tags =>
            {
                // Keys are numbered from the list length, so with two tags the new one is "Tag 3".
                var nextIndex = tags.Count + 1;
                tags.Add(new BuildingFloorTagDefinition
                {
                    Key = $"Tag {nextIndex}",
                    Height = DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits(3000.0)
                });
                return true;
            });
        }

        private void RemoveTag(BuildingFloorTagDefinition tag)
        {
            if (tag == null)
            {
                return;
            }

            // The result of Remove is the changed flag, so a tag that is no longer in the list
            // causes no update or solve.
            ApplyChanges(tags => tags.Remove(tag));
        }

        private void CommitTagKey(BuildingFloorTagDefinition tag, TextBox input)
        {
            // Commits raised during a rebuild, or without a tag or input, do nothing.
            if (_isRefreshing || tag == null || input == null)
            {
                return;
            }

            var parsed = (input.Text ?? string.Empty).Trim();
            // A blank key is not stored; Refresh puts the stored key back in the box.
            if (string.IsNullOrWhiteSpace(parsed))
            {
                Refresh();
                return;
            }

            ApplyChanges(tags =>
            {
                // The check is case-insensitive against every other tag, so typing "tag 1" while
                // another tag is "Tag 1" is rejected and the box is reset.
                if (tags.Any(x => !ReferenceEquals(x, tag) && x != null && string.Equals(x.Key, parsed, StringComparison.OrdinalIgnoreCase)))
                {
                    Refresh();
                    return false;
                }

                // This comparison is ordinal, so changing only the case of the same tag's key,
                // such as "Tag 1" to "tag 1", still counts as a rename.
                if (string.Equals(tag.Key ?? string.Empty, parsed, StringComparison.Ordinal))
                {
                    return false;
                }

                tag.Key = parsed;
                return true;
            });
        }

        private void CommitTagHeight(BuildingFloorTagDefinition tag, TextBox input)
        {
            // Text that still shows the stored height in "F2", e.g. 3.456 as "3.46", is no edit.
            if (_isRefreshing || tag == null || input == null || input.Text == tag.Height.ToString("F2"))
            {
                return;
            }

            // Parsing uses the current culture; text that is not a number, or is zero or negative,
            // is rejected and the stored height is shown again.
            if (!double.TryParse(input.Text, out var parsed) || parsed <= 0.0)
            {
                Refresh();
                return;
            }

            ApplyChanges(tags =>
            {
                // Differences under 1e-9 are treated as unchanged so retyping the stored height
                // does not trigger a re-solve.
                if (Math.Abs(tag.Height - parsed) < 1e-9)
                {
                    return false;
                }

                tag.Height = parsed;
                return true;
            });
        }

        /// <summary>
        /// The apply callback edits the list in place and returns whether it changed anything; only
        /// a true result leads to saving and solving.
        /// </summary>
        private void ApplyChanges(Func<List<BuildingFloorTagDefinition>, bool> apply)
        {
            var designer = GarriZoPlugin.Instance?.MassingDesigner;
            var form = MassingForm.Current;
            // The list is fetched now but changed later, inside the queued action.
            var tags = GetSharedTags();
            if (designer == null || form == null || apply == null)
            {
                // Without a designer, form or callback, the only effect is restoring the rows from
                // stored values.
                Refresh();
                return;
            }

            var changed = false;
            // The mutation is queued and not awaited, so this method returns before the tags
            // change.
            ForgetHelper.Forget(
                MassingActionRunHelpers.EnqueueMassingUiMutationAsync(
                    nameof(SharedFloorTagsView) + "." + nameof(ApplyChanges),
                    MassingActionRunHelpers.BuildMassingDesignerActionKey("SharedFloorTagsApply"),
                    DocumentActionDuplicatePolicy.Allow,
                    () =>
                    {
                        // Clones are taken before apply runs because a key edit changes the same
                        // tag object; without them the old and new lists would show the same keys.
                        var previousTags = tags.Where(x => x != null).Select(x => x.Clone()).ToList();
                        changed = apply(tags);
                        if (!changed)
                        {
                            Refresh();
                            return System.Threading.Tasks.Task.CompletedTask;
                        }

                        // Compares the old and new tag lists so the designer receives the key
                        // changes along with the new tags.
                        var renames = FloorSystemDefinition.CreateTagRenameMap(previousTags, tags);
                        designer.UpdateSharedFloorTags(tags, renames);

                        // State is saved and the rows rebuilt before the solve is scheduled.
                        GarriZoPlugin.Instance.SaveStateToDocument();
                        Refresh();
                        // Any error from invalidating the form is swallowed so the solve still
                        // runs.
                        try
                        {
                            form?.Invalidate();
                        }
                        catch
                        {
                        }

                        // With an Eto application running, the solve is posted to run later on the
                        // UI thread; otherwise it runs inline.
                        if (Eto.Forms.Application.Instance != null)
                        {
                            Eto.Forms.Application.Instance.AsyncInvoke(() =>
                            {
                                designer.SolveMassing();
                            });
                        }
                        else
                        {
                            designer.SolveMassing();
                        }

                        return System.Threading.Tasks.Task.CompletedTask;
                    },
                    null),
                nameof(SharedFloorTagsView) + "." + nameof(ApplyChanges));
        }

        /// <summary>
        /// Old rows are always cleared first; null tags get no row.
        /// </summary>
        private void RebuildRows(List<BuildingFloorTagDefinition> tags)
        {
            ClearRows();
            if (tags == null)
            {
                return;
            }

            for (var i = 0; i < tags.Count; i++)
            {
                var tag = tags[i];
                if (tag == null)
                {
                    continue;
                }

                var row = CreateRow(tag);
                _rows.Add(row);
                _rowsLayout.Items.Add(row.Row);
            }
        }

        private TagRow CreateRow(BuildingFloorTagDefinition tag)
        {
            var model = new TagRow
            {
                Model = tag,
                KeyInput = new TextBox
                {
                    Text = tag.Key ?? string.Empty,
                    Width = 90
                },
                HeightInput = new TextBox
                {
                    Text = tag.Height.ToString("F2"),
                    Width = 60
                },
                RemoveButton = new Button
                {
                    Text = "x",
                    Width = 32
                }
            };

            ButtonStyleHelpers.ApplyDangerStyle(model.RemoveButton);
            // Both focus loss and Enter commit the value, so Enter followed by leaving the box
            // commits twice; the second commit finds no change.
            model.KeyLostFocus = (s, e) => CommitTagKey(tag, model.KeyInput);
            model.KeyKeyDown = (s, e) =>
            {
                if (e.Key == Keys.Enter)
                {
                    CommitTagKey(tag, model.KeyInput);
                }
            };
            model.HeightLostFocus = (s, e) => CommitTagHeight(tag, model.HeightInput);
            model.HeightKeyDown = (s, e) =>
            {
                if (e.Key == Keys.Enter)
                {
                    CommitTagHeight(tag, model.HeightInput);
                }
            };
            model.RemoveClick = (s, e) => RemoveTag(tag);

            model.KeyInput.LostFocus += model.KeyLostFocus;
            model.KeyInput.KeyDown += model.KeyKeyDown;
            model.HeightInput.LostFocus += model.HeightLostFocus;
            model.HeightInput.KeyDown += model.HeightKeyDown;
            model.RemoveButton.Click += model.RemoveClick;

            model.Row = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 5,
                VerticalContentAlignment = VerticalAlignment.Center,
                Items =
                {
                    new Label { Text = "Tag", VerticalAlignment = VerticalAlignment.Center },
                    model.KeyInput,
                    new Label { Text = "Height", VerticalAlignment = VerticalAlignment.Center },
                    model.HeightInput,
                    new Label { Text = DocumentUnitUtils.GetActiveDocumentUnitLabel(), VerticalAlignment = VerticalAlignment.Center },
                    model.RemoveButton
                }
            };

            return model;
        }

        /// <summary>
        /// Every stored handler is detached before the rows and layout items are dropped, so
        /// removed controls no longer call back into this view.
        /// </summary>
        private void ClearRows()
        {
            for (var i = 0; i < _rows.Count; i++)
            {
                var row = _rows[i];
                if (row == null)
                {
                    continue;
                }

                if (row.KeyInput != null && row.KeyLostFocus != null)
                {
                    row.KeyInput.LostFocus -= row.KeyLostFocus;
                }
                if (row.KeyInput != null && row.KeyKeyDown != null)
                {
                    row.KeyInput.KeyDown -= row.KeyKeyDown;
                }
                if (row.HeightInput != null && row.HeightLostFocus != null)
                {
                    row.HeightInput.LostFocus -= row.HeightLostFocus;
                }
                if (row.HeightInput != null && row.HeightKeyDown != null)
                {
                    row.HeightInput.KeyDown -= row.HeightKeyDown;
                }
                if (row.RemoveButton != null && row.RemoveClick != null)
                {
                    row.RemoveButton.Click -= row.RemoveClick;
                }
            }

            _rows.Clear();
            _rowsLayout.Items.Clear();
        }
    }
}
