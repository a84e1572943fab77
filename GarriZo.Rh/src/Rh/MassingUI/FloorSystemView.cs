/*
 * Builds an Eto group box for editing a building's floor system, with a default floor height and a
 * list of building tag overrides, where each tag row has a key, a height and a remove button.
 * Refresh reads the floor system from the building view's model, writes its values into the boxes
 * and rebuilds one row per non-null tag. Edits commit on Enter or on losing focus: each commit
 * checks the text, then passes a mutation delegate to ApplyChanges, which queues it as a UI
 * mutation keyed by the model's name. The queued body runs the delegate on the floor system, then
 * either asks the building view to apply floor system changes or refreshes the boxes when nothing
 * changed. Every handler is kept in a field so that TearDown and ClearTagRows can detach exactly
 * the delegates that were attached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GarriZo.DetailedMassing;
using GarriZo.Execution;
using Eto.Drawing;
using Eto.Forms;

namespace GarriZo.Rh.MassingUI
{
    /// <summary>
    /// Holds no copy of the floor system: each read goes through _buildingView.Model.FloorSystem,
    /// so a model that changes on the building view is picked up on the next Refresh or commit.
    /// </summary>
    internal sealed class FloorSystemView
    {
        private readonly BuildingMassingView _buildingView;
        private readonly GroupBox _group;
        private readonly TextBox _defaultFloorHeightInput;
        private readonly StackLayout _tagRowsLayout;
        private readonly Button _addTagButton;
        private readonly Label _summaryLabel;
        /// <summary>
        /// Holds one entry per shown row, in the order of the non-null entries of Tags;
        /// ClearTagRows empties it together with _tagRowsLayout.
        /// </summary>
        private readonly List<TagRow> _tagRows = new List<TagRow>();
        /// <summary>
        /// Set only while Refresh writes into the boxes; CommitTagKey and CommitTagHeight return
        /// early while it is set, so text written by the refresh is not taken as a user edit.
        /// </summary>
        private bool _isRefreshing;

        // Stored handlers for TearDown
        private EventHandler<EventArgs> _defaultFloorHeightLostFocus;
        private EventHandler<KeyEventArgs> _defaultFloorHeightKeyDown;
        private EventHandler<EventArgs> _addTagClick;

        /// <summary>
        /// Builds the layout, attaches the handlers, and calls Refresh last so the boxes show the
        /// model once the view exists; with no floor system they stay empty.
        /// </summary>
        public FloorSystemView(BuildingMassingView buildingView)
        {
            _buildingView = buildingView;
            _defaultFloorHeightInput = new TextBox { Width = 70 };
            _tagRowsLayout = new StackLayout { Orientation = Orientation.Vertical, Spacing = 4 };
            _addTagButton = new Button { Text = ButtonStyleHelpers.GetAddLabel("Floor Tag") };
            _summaryLabel = new Label();

            ButtonStyleHelpers.ApplyAddStyle(_addTagButton);
            ButtonStyleHelpers.ApplyEntityAddButtonStyle(_addTagButton);

            Label unitLabel = new Label
            {
                Text = DocumentUnitUtils.GetActiveDocumentUnitLabel(),
                VerticalAlignment = VerticalAlignment.Center
            };

            _group = new GroupBox
            {
                Text = "Floor Tags",
                Content = new StackLayout
                {
                    Orientation = Orientation.Vertical,
                    Spacing = 6,
                    Items =
                    {
                        new StackLayout
                        {
                            Orientation = Orientation.Horizontal,
                            Spacing = 5,
                            Items =
                            {
                                new Label { Text = "Default Floor Height", VerticalAlignment = VerticalAlignment.Center },
                                _defaultFloorHeightInput,
                                unitLabel
                            }
                        },
                        new Label
                        {
                            Text = "Building Tag Overrides",
                            Font = new Font("Arial", 9, FontStyle.Bold)
                        },
                        _tagRowsLayout,
                        ButtonStyleHelpers.CreateLeftAlignedButtonRow(_addTagButton),
                        _summaryLabel
                    }
                }
            };

            // Both LostFocus and Enter commit, so pressing Enter and then leaving the box can
            // commit the same text twice; the second commit reaches the 1e-9 check in the queued
            // body and changes nothing.
            _defaultFloorHeightLostFocus = (s, e) => CommitDefaultFloorHeight();
            _defaultFloorHeightKeyDown = (s, e) =>
            {
                if (e.Key == Keys.Enter)
                    CommitDefaultFloorHeight();
            };
            _addTagClick = (s, e) => AddTag();

            _defaultFloorHeightInput.LostFocus += _defaultFloorHeightLostFocus;
            _defaultFloorHeightInput.KeyDown += _defaultFloorHeightKeyDown;
            _addTagButton.Click += _addTagClick;
            Refresh();
        }

        /// <summary>
        /// The group box is the only root control; callers place it in their own layout.
        /// </summary>
        public Control View => _group;

        /// <summary>
        /// Detaches the three view-level handlers, then detaches every row's handlers and empties
        /// the rows through ClearTagRows.
        /// </summary>
        public void TearDown()
        {
            if (_defaultFloorHeightLostFocus != null)
                _defaultFloorHeightInput.LostFocus -= _defaultFloorHeightLostFocus;
            if (_defaultFloorHeightKeyDown != null)
                _defaultFloorHeightInput.KeyDown -= _defaultFloorHeightKeyDown;
            if (_addTagClick != null)
                _addTagButton.Click -= _addTagClick;
            ClearTagRows();
        }

        public void Refresh()
        {
            // A null building view, model or floor system leaves every control as it is, the
            // summary text included.
            FloorSystemDefinition floorSystem = _buildingView?.Model?.FloorSystem;
            if (floorSystem == null)
                return;

            _isRefreshing = true;
            try
            {
                // This F2 text is what the commit methods compare against; for example, a stored
                // 3.456 shows as "3.46".
                _defaultFloorHeightInput.Text = floorSystem.DefaultFloorHeight.ToString("F2");
                // The rebuild runs inside the try, so _isRefreshing is reset even if building a
                // row throws.
                RebuildTagRows(floorSystem);
            }
            finally
            {
                _isRefreshing = false;
            }

            // Counts every entry of Tags, nulls included, while RebuildTagRows skips nulls, so the
            // count can be higher than the number of rows shown.
            int overrideCount = floorSystem.Tags?.Count ?? 0;
            _summaryLabel.Text = $"Building overrides: {overrideCount}. Document tags remain available automatically unless overridden here.";
        }

        private void CommitDefaultFloorHeight()
        {
            // The box shows the height with two decimals, so text that still shows the stored
            // height, e.g. 3.456 as "3.46", is no edit and leaves the stored value alone.
            if (_defaultFloorHeightInput.Text == _buildingView?.Model?.FloorSystem?.DefaultFloorHeight.ToString("F2"))
                return;

            // Text that does not parse or is zero or negative, such as "abc" or "-2", is undone by
            // Refresh writing the stored value back.
            if (!double.TryParse(_defaultFloorHeightInput.Text, out double parsed) || parsed <= 0.0)
            {
                Refresh();
                return;
            }

            ApplyChanges(floorSystem =>
            {
                // A tolerance of 1e-9 keeps retyping the stored value from counting as an edit.
                if (Math.Abs(floorSystem.DefaultFloorHeight - parsed) < 1e-9)
                    return false;

                floorSystem.DefaultFloorHeight = parsed;
                return true;
            });
        }

        /// <summary>
        /// Names the new tag "Tag N", where N is the current count plus one; with two tags the key
        /// is "Tag 3". The height copies the default, or 1.0 when the default is not positive.
        /// </summary>
        private void AddTag()
        {
            ApplyChanges(floorSystem =>
            {
                if (floorSystem.Tags == null)
                    floorSystem.Tags = new List<BuildingFloorTagDefinition>();

                int nextIndex = floorSystem.Tags.Count + 1;
                floorSystem.Tags.Add(new BuildingFloorTagDefinition
                {
                    Key = "Tag " + nextIndex,
                    Height = floorSystem.DefaultFloorHeight > 0.0 ? floorSystem.DefaultFloorHeight : 1.0
                });

                // Always reports a change; solveEvenIfNoNumericChange also forces the building
                // view to apply floor system changes.
                return true;
            }, solveEvenIfNoNumericChange: true);
        }

        private void RemoveTag(BuildingFloorTagDefinition tag)
        {
            if (tag == null)
                return;

            // If Tags is null or the tag is not found, the delegate returns false, but
            // solveEvenIfNoNumericChange still sends the update to the building view.
            ApplyChanges(floorSystem =>
                floorSystem.Tags != null && floorSystem.Tags.Remove(tag), solveEvenIfNoNumericChange: true);
        }

        private void CommitTagKey(BuildingFloorTagDefinition tag, TextBox input)
        {
            if (_isRefreshing || tag == null || input == null)
                return;

            // Trimming means " Roof " is stored as "Roof"; empty or whitespace-only text restores
            // the stored key.
            string nextKey = (input.Text ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(nextKey))
            {
                Refresh();
                return;
            }

            ApplyChanges(floorSystem =>
            {
                // The match ignores case, so "roof" collides with another tag's "Roof"; the tag
                // being edited is skipped by reference, so keeping its own key is not a duplicate.
                bool duplicate = floorSystem.Tags.Any(x =>
                    !ReferenceEquals(x, tag) &&
                    x != null &&
                    string.Equals(x.Key, nextKey, StringComparison.OrdinalIgnoreCase));

                if (duplicate)
                {
                    Refresh();
                    return false;
                }

                // This compare is case-sensitive, so renaming the same tag from "roof" to "Roof"
                // passes the duplicate check and counts as a change.
                if (string.Equals(tag.Key ?? string.Empty, nextKey, StringComparison.Ordinal))
                    return false;

                tag.Key = nextKey;
                return true;
            }, solveEvenIfNoNumericChange: true);
        }

        private void CommitTagHeight(BuildingFloorTagDefinition tag, TextBox input)
        {
            // Text that still shows the stored height in "F2" is no edit.
            if (_isRefreshing || tag == null || input == null || input.Text == tag.Height.ToString("F2"))
                return;

            // The same rejection rule as the default height: no parse, zero or negative text is
            // undone by Refresh.
            if (!double.TryParse(input.Text, out double parsed) || parsed <= 0.0)
            {
                Refresh();
                return;
            }

            ApplyChanges(floorSystem =>
            {
                // The same 1e-9 tolerance as the default height, so retyping the stored height
                // changes nothing.
                if (Math.Abs(tag.Height - parsed) < 1e-9)
                    return false;

                tag.Height = parsed;
                return true;
            });
        }

        /// <summary>
        /// Central path for every edit: apply reports whether it changed the floor system, and that
        /// result, or solveEvenIfNoNumericChange, chooses between a full apply on the building view
        /// and a plain Refresh.
        /// </summary>
        private void ApplyChanges(Func<FloorSystemDefinition, bool> apply, bool solveEvenIfNoNumericChange = false)
        {
            // The floor system is read when the edit is queued, and the delegate later runs
            // against that same object.
            FloorSystemDefinition floorSystem = _buildingView?.Model?.FloorSystem;
            if (floorSystem == null || apply == null)
            {
                Refresh();
                return;
            }

            bool changed = false;
            // Fire-and-forget; the calling handler returns before the mutation runs.
            // Queued edits are all kept (Allow), so no edit is collapsed into a later one.
            ForgetHelper.Forget(
                MassingActionRunHelpers.EnqueueMassingUiMutationAsync(
                    taskName: "FloorSystemView.ApplyChanges",
                    key: MassingActionRunHelpers.BuildMassingViewActionKey(
                        "FloorSystemApply",
                        _buildingView?.Model?.Name,
                        "FloorSystem"),
                    duplicatePolicy: DocumentActionDuplicatePolicy.Allow,
                    uiBody: () =>
                    {
                        // Runs as the UI body of the queued mutation; every model change in this
                        // class happens here, never directly inside an event handler.
                        changed = apply(floorSystem);

                        // With solveEvenIfNoNumericChange, adding, removing and renaming reach
                        // ApplyFloorSystemChanges even when apply returned false.
                        if (changed || solveEvenIfNoNumericChange)
                            _buildingView.ApplyFloorSystemChanges();
                        else
                            Refresh();

                        // The body does its work synchronously, so it hands back a completed task.
                        return System.Threading.Tasks.Task.CompletedTask;
                    }),
                name: "FloorSystemView.ApplyChanges");
        }

        /// <summary>
        /// Rows are rebuilt from scratch on each refresh, not updated in place, so every row's text
        /// always comes from the current model.
        /// </summary>
        private void RebuildTagRows(FloorSystemDefinition floorSystem)
        {
            ClearTagRows();
            if (floorSystem?.Tags == null)
                return;

            for (int i = 0; i < floorSystem.Tags.Count; i++)
            {
                BuildingFloorTagDefinition tag = floorSystem.Tags[i];
                // A null tag gets no row, and so cannot be edited or removed here.
                if (tag == null)
                    continue;

                TagRow row = CreateTagRow(tag);
                _tagRows.Add(row);
                _tagRowsLayout.Items.Add(row.Row);
            }
        }

        /// <summary>
        /// Each handler captures this tag and this row's own text box, so a commit edits exactly
        /// this tag object whatever its position in the list.
        /// </summary>
        private TagRow CreateTagRow(BuildingFloorTagDefinition tag)
        {
            var row = new TagRow
            {
                Model = tag,
                KeyInput = new TextBox { Width = 90, Text = tag.Key ?? string.Empty },
                HeightInput = new TextBox { Width = 60, Text = tag.Height.ToString("F2") },
                RemoveButton = new Button { Text = "x", Width = 32 }
            };

            ButtonStyleHelpers.ApplyDangerStyle(row.RemoveButton);

            row.KeyLostFocus = (s, e) => CommitTagKey(tag, row.KeyInput);
            row.KeyKeyDown = (s, e) =>
            {
                if (e.Key == Keys.Enter)
                    CommitTagKey(tag, row.KeyInput);
            };
            row.HeightLostFocus = (s, e) => CommitTagHeight(tag, row.HeightInput);
            row.HeightKeyDown = (s, e) =>
            {
                if (e.Key == Keys.Enter)
                    CommitTagHeight(tag, row.HeightInput);
            };
            row.RemoveClick = (s, e) => RemoveTag(tag);

            // The delegates were stored on the row before being attached, so ClearTagRows can
            // later detach exactly these instances.
            row.KeyInput.LostFocus += row.KeyLostFocus;
            row.KeyInput.KeyDown += row.KeyKeyDown;
            row.HeightInput.LostFocus += row.HeightLostFocus;
            row.HeightInput.KeyDown += row.HeightKeyDown;
            row.RemoveButton.Click += row.RemoveClick;

            // The unit label is read from the active document when the row is built, and is
            // renewed only when the rows are rebuilt.
            row.Row = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 5,
                VerticalContentAlignment = VerticalAlignment.Center,
                Items =
                {
                    new Label { Text = "Tag", VerticalAlignment = VerticalAlignment.Center },
                    row.KeyInput,
                    new Label { Text = "Height", VerticalAlignment = VerticalAlignment.Center },
                    row.HeightInput,
                    new Label { Text = DocumentUnitUtils.GetActiveDocumentUnitLabel(), VerticalAlignment = VerticalAlignment.Center },
                    row.RemoveButton
                }
            };

            return row;
        }

        // Unsubscribe per-row handlers before clearing (prevents handler accumulation
        // if Refresh() is called repeatedly on the same view instance).
        private void ClearTagRows()
        {
            // Null rows and null controls or delegates are skipped, so a row that was only partly
            // built can still be cleared.
            for (int i = 0; i < _tagRows.Count; i++)
            {
                TagRow tagRow = _tagRows[i];
                if (tagRow == null) continue;
                if (tagRow.KeyInput != null && tagRow.KeyLostFocus != null)
                    tagRow.KeyInput.LostFocus -= tagRow.KeyLostFocus;
                if (tagRow.KeyInput != null && tagRow.KeyKeyDown != null)
                    tagRow.KeyInput.KeyDown -= tagRow.KeyKeyDown;
                if (tagRow.HeightInput != null && tagRow.HeightLostFocus != null)
                    tagRow.HeightInput.LostFocus -= tagRow.HeightLostFocus;
                if (tagRow.HeightInput != null && tagRow.HeightKeyDown != null)
                    tagRow.HeightInput.KeyDown -= tagRow.HeightKeyDown;
                if (tagRow.RemoveButton != null && tagRow.RemoveClick != null)
                    tagRow.RemoveButton.Click -= tagRow.RemoveClick;
            }
            // The list and the layout are cleared together so that they stay in step; clearing the
            // layout items is what takes the rows off screen.
            _tagRows.Clear();
            _tagRowsLayout.Items.Clear();
        }

        /// <summary>
        /// Groups one row's controls with the delegates attached to them, so the row can be
        /// detached and discarded as a unit.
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
    }
}
