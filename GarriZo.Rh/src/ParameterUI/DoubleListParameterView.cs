/*
 * Edits a DoubleListParameter through a read-only summary row and a collapsible text editor. The
 * summary line comes from DescribeSummary. Edit toggles the editor panel, which loads the
 * parameter's canonical spec each time it opens. Apply or Ctrl+Enter runs CommitChange, which
 * parses the text with TrySetFromSpec. On a parse error it shows the error in the status label and
 * keeps the editor open; on success it refreshes the summary, requests a rebuild only if the
 * canonical spec changed, and closes the editor. The teardown detaches the four handlers and drops
 * the control references.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Eto.Forms;
using GarriZo.MassingUI;
using GarriZo.Rh;
using GarriZo.Parameter_Interfaces;

namespace GarriZo.ParameterUI
{
    public sealed class DoubleListParameterView : ParameterView
    {
        private Label _summaryLabel;
        private Label _statusLabel;
        private StackLayout _editorPanel;
        private TextArea _editorTextArea;
        private Button _editButton;
        private Button _applyButton;
        private Button _cancelButton;
        /// <summary>
        /// Mirrors whether the editor panel is shown; the Edit button toggles on this flag.
        /// </summary>
        private bool _isEditing;

        public DoubleListParameterView(IUIParameter parameter)
            : base(parameter) { }

        public override void BuildContent(StackLayout paramLayout, Action<object> rebuildCallback)
        {
            var parameter = Parameter as DoubleListParameter;
            // If the parameter is of another type, no controls are built and no teardown is
            // registered.
            if (parameter == null)
                return;

            _summaryLabel = new Label
            {
                Text = DescribeSummary(parameter),
                TextColor = UiTheme.MutedText,
            };

            _editButton = new Button
            {
                Text = "Edit"
            };

            var summaryRow = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Items =
                {
                    new StackLayoutItem(_summaryLabel, HorizontalAlignment.Stretch, expand: true),
                    _editButton
                }
            };

            _editorTextArea = new TextArea
            {
                Height = 76,
                Wrap = true
            };

            // Hidden until a commit reports an error or success; SetEditingState hides and clears
            // it again.
            _statusLabel = new Label
            {
                Text = String.Empty,
                TextColor = UiTheme.MutedText,
                Visible = false
            };

            _applyButton = new Button
            {
                Text = "Apply"
            };

            _cancelButton = new Button
            {
                Text = "Cancel"
            };

            _editorPanel = new StackLayout
            {
                Visible = false,
                Spacing = 4,
                Items =
                {
                    _editorTextArea,
                    _statusLabel,
                    new StackLayout
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 6,
                        Items =
                        {
                            _applyButton,
                            _cancelButton
                        }
                    }
                }
            };

            paramLayout.Items.Add(summaryRow);
            paramLayout.Items.Add(_editorPanel);

            void SyncReadOnlySummary()
            {
                if (_summaryLabel != null)
                    _summaryLabel.Text = DescribeSummary(parameter);
            }

            // The one place that switches between summary and editor mode: it sets the flag, the
            // panel visibility and the button caption, and resets the status label on both open
            // and close.
            void SetEditingState(bool visible)
            {
                _isEditing = visible;

                if (_editorPanel != null)
                    _editorPanel.Visible = visible;

                if (_editButton != null)
                    _editButton.Text = visible ? "Close" : "Edit";

                if (_statusLabel != null)
                {
                    _statusLabel.Visible = false;
                    _statusLabel.Text = String.Empty;
                    _statusLabel.TextColor = UiTheme.MutedText;
                }

                // Opening discards any earlier unapplied text by reloading the canonical spec.
                if (visible && _editorTextArea != null)
                    _editorTextArea.Text = parameter.ToCanonicalSpec();
            }

            void CommitChange()
            {
                RunUiGuarded(nameof(DoubleListParameterView) + ".Commit",
                    () =>
                    {
                        // The canonical spec is compared before and after, so text that
                        // canonicalizes to the same spec as the stored list applies without a
                        // rebuild.
                        string before = parameter.ToCanonicalSpec();

                        string error;
                        if (!parameter.TrySetFromSpec(_editorTextArea.Text, out error))
                        {
                            _statusLabel.Text = error ?? "Invalid list.";
                            _statusLabel.TextColor = UiTheme.ErrorText;
                            _statusLabel.Visible = true;
                            // On a parse failure the editor stays open with the typed text intact,
                            // so it can be corrected.
                            return;
                        }

                        _statusLabel.Text = "Applied.";
                        _statusLabel.TextColor = UiTheme.MutedText;
                        _statusLabel.Visible = true;
                        // The editor text is replaced by the canonical form of what was actually
                        // stored.
                        _editorTextArea.Text = parameter.ToCanonicalSpec();

                        SyncReadOnlySummary();

                        string after = parameter.ToCanonicalSpec();
                        if (!String.Equals(before, after, StringComparison.Ordinal))
                        {
                            ParameterViewRebuildHelpers.RequestRebuild(
                                nameof(DoubleListParameterView) + ".RebuildCallback",
                                parameter.Parent,
                                rebuildCallback,
                                markFacadePendingRebuild: true);
                        }

                        SetEditingState(false);
                    },
                    () =>
                    {
                        // The cleanup reverts the editor and the summary to the stored list and
                        // closes the editor.
                        if (_editorTextArea != null)
                            _editorTextArea.Text = parameter.ToCanonicalSpec();

                        SyncReadOnlySummary();
                        SetEditingState(false);
                    });
            }

            EventHandler<EventArgs> onEdit = (_, __) => SetEditingState(!_isEditing);
            EventHandler<EventArgs> onApply = (_, __) => CommitChange();
            EventHandler<EventArgs> onCancel = (_, __) =>
            {
                // Cancel throws away edits and closes the editor without touching the parameter.
                if (_editorTextArea != null)
                    _editorTextArea.Text = parameter.ToCanonicalSpec();

                SetEditingState(false);
            };
            EventHandler<KeyEventArgs> onEditorKeyDown = (_, e) =>
            {
                // Only Ctrl+Enter commits; a plain Enter is left to the text area.
                if (e.Key == Keys.Enter && (e.Modifiers & Keys.Control) == Keys.Control)
                    CommitChange();
            };

            _editButton.Click += onEdit;
            _applyButton.Click += onApply;
            _cancelButton.Click += onCancel;
            _editorTextArea.KeyDown += onEditorKeyDown;

            // The handlers are locals captured by this closure, so the same delegates that were
            // added are the ones removed.
            RegisterTeardown(() =>
            {
                if (_editButton != null) _editButton.Click -= onEdit;
                if (_applyButton != null) _applyButton.Click -= onApply;
                if (_cancelButton != null) _cancelButton.Click -= onCancel;
                if (_editorTextArea != null) _editorTextArea.KeyDown -= onEditorKeyDown;

                _summaryLabel = null;
                _statusLabel = null;
                _editorPanel = null;
                _editorTextArea = null;
                _editButton = null;
                _applyButton = null;
                _cancelButton = null;
            });
        }

        private static string DescribeSummary(DoubleListParameter parameter)
        {
            // A null parameter or null list is treated as empty, which gives "No values".
            List<double> values = parameter?.Values ?? new List<double>();
            int count = values.Count;

            if (count == 0)
                return "No values";

            // A single value of 1.0 is shown as "1 value • 1", because format 0.### drops trailing
            // zeros.
            if (count == 1)
                return $"1 value • {values[0].ToString("0.###", CultureInfo.InvariantCulture)}";

            // For the values 2, 0.5 and 3.14159 this gives "3 values • 0.5..3.142": 0.### keeps at
            // most three decimals, and the invariant culture uses a dot as the decimal separator.
            double min = values.Min();
            double max = values.Max();
            return string.Format(
                "{0} values • {1}..{2}",
                count,
                min.ToString("0.###", CultureInfo.InvariantCulture),
                max.ToString("0.###", CultureInfo.InvariantCulture));
        }
    }
}
