/*
 * Shows a text box and a status label for an index-set parameter. UiIndexAdapter converts between
 * the text the user types and the parameter's canonical string. Before the view is built and
 * before each commit, the parameter's upper bound is refreshed from the parent operation's input
 * breps. A commit runs on Enter or on focus loss, updates the status label, and asks for a rebuild
 * only when the canonical value changes. Teardown detaches both handlers.
 */
using System;
using System.Linq;
using Eto.Forms;
using Eto.Drawing;
using GarriZo.MassingUI;
using GarriZo.Parameter_Interfaces;
using GarriZo.DetailedMassing.Operation_Interfaces;
using GarriZo.Rh;

namespace GarriZo.ParameterUI
{
    public sealed class IndexSetParameterView : ParameterView
    {
        /// <summary>
        /// The handlers are stored in fields so the teardown can detach the same delegate instances
        /// that were attached.
        /// </summary>
        private TextBox _textBox;
        private EventHandler<KeyEventArgs> _keyDownHandler;
        private EventHandler<EventArgs> _lostFocusHandler;

        public IndexSetParameterView(IUIParameter parameter) : base(parameter) { }

        public override void BuildContent(StackLayout paramLayout, Action<object> rebuildCallback)
        {
            // The as-cast gives null for any other parameter type, and the code below uses the
            // result without a check. This view therefore depends on receiving an
            // IndexSetParameter, which is what the factory gives it.
            var parameter = Parameter as IndexSetParameter;

            // [2026-05-09] Keep the UI token model aligned with the current input breps,
            // so edges like `last` resolve against the actual available range instead of a stale restored max.
            SyncEffectiveBounds(parameter);
            // The initial text is the parameter's canonical string converted back to its UI
            // spelling, so the box shows the same form that Commit later parses.
            _textBox = new TextBox
            {
                Text = UiIndexAdapter.ToUiIndexSpec(parameter.ToCanonicalString()),
                PlaceholderText = "e.g., 1:4, 8, last-1"
            };

            var status = new Label
            {
                Text = parameter.DescribeSelection(),
                TextColor = UiTheme.MutedText
            };

            paramLayout.Items.Add(new StackLayoutItem(_textBox, HorizontalAlignment.Stretch, true));
            paramLayout.Items.Add(status);

            // Commit is shared by the Enter and focus-loss handlers. Pressing Enter and then
            // leaving the box commits twice; the second pass finds the canonical string unchanged
            // and skips the rebuild.
            void Commit()
            {
                RunUiGuarded(
                    "IndexSetParameterView.Commit",
                    () =>
                    {
                        // The bound is synced again here because the brep count can change between
                        // build and commit. The converter below validates against the refreshed
                        // Max.
                        SyncEffectiveBounds(parameter);

                        // When conversion fails, the status shows the converter's message, or a
                        // fallback if there is none. The parameter keeps its old value and the
                        // typed text stays in the box for correction.
                        if (!UiIndexAdapter.TryConvertUiSpecToInternal(_textBox.Text, parameter.Min, parameter.Max, out string canonical, out string error))
                        {
                            status.Text = error ?? "Invalid index set.";
                            status.TextColor = UiTheme.ErrorText;
                            return;
                        }

                        // The before/after comparison uses canonical strings, so input that
                        // normalizes to the current canonical form does not request a rebuild.
                        string oldCanonical = parameter.ToCanonicalString();
                        parameter.SetValue(canonical);
                        string newCanonical = parameter.ToCanonicalString();

                        status.Text = parameter.DescribeSelection();
                        status.TextColor = UiTheme.MutedText;

                        if (!string.Equals(oldCanonical, newCanonical, StringComparison.Ordinal))
                        {
                            ParameterViewRebuildHelpers.RequestRebuild(
                                "IndexSetParameterView.RebuildCallback",
                                parameter.Parent,
                                rebuildCallback,
                                markFacadePendingRebuild: false);
                        }
                    },
                    () =>
                    {
                        // This second delegate rewrites the box and the status from the
                        // parameter's stored value. _textBox is checked because the teardown sets
                        // it to null.
                        if (_textBox != null)
                        {
                            _textBox.Text = UiIndexAdapter.ToUiIndexSpec(parameter.ToCanonicalString());
                        }

                        status.Text = parameter.DescribeSelection();
                        status.TextColor = UiTheme.MutedText;
                    });
            }

            _lostFocusHandler = (s, e) => Commit();
            _keyDownHandler = (s, e) =>
            {
                if (e.Key == Keys.Enter)
                {
                    Commit();
                }
            };

            _textBox.KeyDown += _keyDownHandler;
            _textBox.LostFocus += _lostFocusHandler;

            // The teardown only detaches handlers and clears fields; the controls themselves stay
            // in paramLayout.
            RegisterTeardown(() =>
            {
                if (_textBox != null && _lostFocusHandler != null)
                    _textBox.LostFocus -= _lostFocusHandler;
                if (_textBox != null && _keyDownHandler != null)
                    _textBox.KeyDown -= _keyDownHandler;
                _textBox = null;
                _lostFocusHandler = null;
                _keyDownHandler = null;
            });
        }

        /// <summary>
        /// The bound moves only when the parent is a MassingOperation with at least one input brep.
        /// With 5 breps, Max becomes 4, so indices 0 to 4 are valid. A null parameter, any other
        /// parent, or an empty or null brep list leaves Max as it was.
        /// </summary>
        private static void SyncEffectiveBounds(IndexSetParameter parameter)
        {
            if (parameter?.Parent is GarriZo.DetailedMassing.Operation_Interfaces.MassingOperation op)
            {
                int count = op.InputBreps?.Count ?? 0;
                if (count > 0)
                {
                    parameter.SetMax(count - 1);
                }
            }
        }
    }
}
