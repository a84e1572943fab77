/*
 * Edits a DoubleParameter in a text box that shows two decimals, next to the active document's
 * unit label. Both Enter and loss of focus call CommitChange. CommitChange parses the text, clamps
 * it into the parameter's Min..Max range, stores it and requests a rebuild only when the value
 * really changed. It then rewrites the box from the stored value. The two handlers live in fields
 * so the registered teardown can detach them.
 */
using System;
using Eto.Drawing;
using Eto.Forms;
using GarriZo.MassingUI;
using GarriZo.Rh;
using GarriZo.Parameter_Interfaces;

namespace GarriZo.ParameterUI
{
    public sealed class DoubleParameterView : ParameterView
    {
        private TextBox _inputBox;
        private EventHandler<EventArgs> _lostFocusEventHandler;
        private EventHandler<KeyEventArgs> _keyDownEventHandler;

        public DoubleParameterView(IUIParameter parameter)
            : base(parameter) { }

        public override void BuildContent(StackLayout paramLayout, Action<object> rebuildCallback)
        {
            var parameter = Parameter as DoubleParameter;

            _inputBox = new TextBox
            {
                // intentionally no visible label here
                Text = parameter.Value.ToString("F2")
            };

            // The unit label is read once, when the content is built.
            var unitLabel = new Label
            {
                Text = DocumentUnitUtils.GetActiveDocumentUnitLabel(),
                VerticalAlignment = VerticalAlignment.Center,
            };

            var inputRow = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 5,
                Items =
                {
                    new StackLayoutItem(_inputBox, HorizontalAlignment.Stretch, expand: true),
                    unitLabel
                }
            };

            paramLayout.Items.Add(inputRow);

            _keyDownEventHandler += (_, e) =>
            {
                if (e.Key == Keys.Enter) // Enter key
                    CommitChange();
            };

            _lostFocusEventHandler += (_, __) =>
            {
                CommitChange();
            };

            _inputBox.KeyDown += _keyDownEventHandler;
            _inputBox.LostFocus += _lostFocusEventHandler;

            RegisterTeardown(() =>
            {
                if (_inputBox != null && _lostFocusEventHandler != null)
                    _inputBox.LostFocus -= _lostFocusEventHandler;

                if (_inputBox != null && _keyDownEventHandler != null)
                    _inputBox.KeyDown -= _keyDownEventHandler;

                _inputBox = null;
                _lostFocusEventHandler = null;
                _keyDownEventHandler = null;
            });

            void CommitChange()
            {
                RunUiGuarded($"{nameof(DoubleParameterView)}.Commit", () =>
                {
                    // Comparing with the F2 text first stops an untouched box from rounding the
                    // stored value: with Value 1.234 the box shows 1.23, and parsing that back
                    // would store 1.23. It also makes a focus loss right after Enter do nothing.
                    if (_inputBox.Text != parameter.Value.ToString("F2") && double.TryParse(_inputBox.Text, out double value))
                    {
                        // For example, with Min 0 and Max 10, an entry of 12.5 is stored as 10.
                        value = Math.Max(parameter.Min, Math.Min(parameter.Max, value));

                        // A difference of 1e-9 or less counts as no change, so nothing is written
                        // and no rebuild is requested.
                        if (Math.Abs(value - parameter.Value) > 1e-9)
                        {
                            parameter.SetValue(value);

                            ParameterViewRebuildHelpers.RequestRebuild(
                                "DoubleParameterView.RebuildCallback",
                                parameter.Parent,
                                rebuildCallback,
                                markFacadePendingRebuild: true);
                        }
                    }

                    // This runs whether or not parsing succeeded, so unparsable text reverts to
                    // the stored value.
                    _inputBox.Text = parameter.Value.ToString("F2");
                },
                cleanup: () =>
                {
                    if (_inputBox != null)
                        _inputBox.Text = parameter.Value.ToString("F2");
                });
            }
        }
    }
}
