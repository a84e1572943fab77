/*
 * Edits an integer parameter with a NumericStepper, or with a text box when the parameter accepts
 * symbolic tokens. When UiIndexAdapter marks the parameter as one-based, values are converted
 * between UI and internal indices both for display and for commit. The Enter and focus-loss
 * handlers both call CommitValueFromCurrentInput. That method validates the input, writes it to
 * the parameter, shows or hides an error label, and requests a rebuild only when the canonical
 * string changes. Teardown detaches the handlers from whichever input control exists and clears
 * all fields.
 */
using System;
using System.Linq;
using GarriZo.MassingUI;
using GarriZo.Parameter_Interfaces;
using Eto.Drawing;
using Eto.Forms;
using GarriZo.DetailedMassing.Operation_Interfaces;
using System.Globalization;
using GarriZo.Rh;

namespace GarriZo.ParameterUI
{
    /// <summary>
    /// A Parameter View for Integer that uses a NumericStepper for input. It should be built
    /// when an Operation needs an Integer, allowing users to set the value effectively.
    /// </summary>
    public sealed class IntegerParameterView : ParameterView
    {
        /// <summary>
        /// BuildContent creates only one of _numericInput and _textInput, chosen by
        /// SupportsSymbolicTokens. The other stays null, which is why each use of them checks for
        /// null.
        /// </summary>
        private NumericStepper _numericInput;
        private TextBox _textInput;
        private Label _errorLabel;
        private EventHandler<EventArgs> _lostFocusHandler;
        private EventHandler<KeyEventArgs> _keyDownHandler;

        public IntegerParameterView(IUIParameter parameter) : base(parameter) { }

        public override void BuildContent(StackLayout paramLayout, Action<object> rebuildCallback)
        {
            // The as-cast gives null for other parameter types, and the lines below use the result
            // without a check. This view relies on the factory passing it an IntegerParameter.
            var parameter = Parameter as IntegerParameter;

            // uiMin and uiMax are computed once here and captured by the handlers. Commits from
            // this build keep validating against these values even if the parameter's Min or Max
            // changes later.
            bool useOneBasedUi = UiIndexAdapter.IsOneBasedUiIndex(parameter);
            int uiMin = useOneBasedUi ? UiIndexAdapter.ToUiIndex(parameter.Min) : parameter.Min;
            int uiMax = useOneBasedUi ? UiIndexAdapter.ToUiIndex(parameter.Max) : parameter.Max;

            var inputRow = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 5
            };

            // A text box is used here because a symbolic token is free text that a NumericStepper
            // cannot hold.
            if (parameter.SupportsSymbolicTokens)
            {
                _textInput = new TextBox
                {
                    Text = GetDisplayValue(parameter, useOneBasedUi)
                };
                inputRow.Items.Add(new StackLayoutItem(_textInput, HorizontalAlignment.Stretch, true));
            }
            else
            {
                // The stepper's value and limits are all given in UI terms, so its displayed range
                // matches uiMin to uiMax.
                int numericValue = useOneBasedUi ? UiIndexAdapter.ToUiIndex(parameter.Value) : parameter.Value;
                _numericInput = new NumericStepper
                {
                    Value = numericValue,
                    MinValue = uiMin,
                    MaxValue = uiMax
                };
                inputRow.Items.Add(_numericInput);
            }

            _errorLabel = new Label
            {
                TextColor = UiTheme.ErrorText,
                Visible = false
            };

            paramLayout.Items.Add(inputRow);
            paramLayout.Items.Add(_errorLabel);

            // Enter and focus loss run the same commit, so committing with Enter and then leaving
            // the control does the work twice. The second pass sees an unchanged canonical string
            // and requests no rebuild.
            _keyDownHandler = (sender, e) =>
            {
                if (e.Key == Keys.Enter)
                {
                    CommitValueFromCurrentInput(parameter, useOneBasedUi, uiMin, uiMax, rebuildCallback);
                }
            };

            _lostFocusHandler = (sender, e) =>
            {
                CommitValueFromCurrentInput(parameter, useOneBasedUi, uiMin, uiMax, rebuildCallback);
            };

            if (_numericInput != null)
            {
                _numericInput.KeyDown += _keyDownHandler;
                _numericInput.LostFocus += _lostFocusHandler;
            }

            if (_textInput != null)
            {
                _textInput.KeyDown += _keyDownHandler;
                _textInput.LostFocus += _lostFocusHandler;
            }

            // Each removal checks its field, because one of the two input controls is always null.
            RegisterTeardown(() =>
            {
                if (_numericInput != null && _lostFocusHandler != null)
                    _numericInput.LostFocus -= _lostFocusHandler;
                if (_numericInput != null && _keyDownHandler != null)
                    _numericInput.KeyDown -= _keyDownHandler;
                if (_textInput != null && _lostFocusHandler != null)
                    _textInput.LostFocus -= _lostFocusHandler;
                if (_textInput != null && _keyDownHandler != null)
                    _textInput.KeyDown -= _keyDownHandler;
                _numericInput = null;
                _textInput = null;
                _errorLabel = null;
                _lostFocusHandler = null;
                _keyDownHandler = null;
            });
        }

        /// <summary>
        /// The first delegate passed to RunUiGuarded validates and stores the value. The second
        /// delegate clears the error and shows the parameter's stored value again in whichever
        /// input exists.
        /// </summary>
        private void CommitValueFromCurrentInput(IntegerParameter parameter, bool useOneBasedUi, int uiMin, int uiMax, Action<object> rebuildCallback)
        {
            RunUiGuarded(
                "IntegerParameterView.Commit",
                () =>
                {
                    // This canonical string is captured before any write, so it can be compared
                    // with the canonical string after the write.
                    string beforeCanonical = parameter.ToCanonicalString();

                    if (parameter.SupportsSymbolicTokens)
                    {
                        // A missing text box reads as empty text, which the parser rejects with
                        // "Value cannot be empty."
                        string rawText = (_textInput?.Text ?? string.Empty).Trim();
                        if (!TryParseSymbolicOrNumericInput(
                                rawText,
                                parameter,
                                useOneBasedUi,
                                uiMin,
                                uiMax,
                                out object parsedValue,
                                out string error))
                        {
                            // On a validation error the error label is shown and the method
                            // returns before SetValue, so the parameter keeps its previous value.
                            _errorLabel.Text = error;
                            _errorLabel.Visible = true;
                            return;
                        }

                        // parsedValue is an int for numeric input and a string for a symbolic
                        // token. SetValue receives either one as an object.
                        parameter.SetValue(parsedValue);
                    }
                    else
                    {
                        // The stepper's Value is a double, so this cast truncates it; a missing
                        // stepper gives 0.
                        int rawValue = (int)(_numericInput?.Value ?? 0);
                        int internalValue = useOneBasedUi ? UiIndexAdapter.ToInternalIndex(rawValue) : rawValue;

                        // Only one-based mode is range-checked here, against the uiMin and uiMax
                        // captured at build time.
                        if (useOneBasedUi)
                        {
                            if (rawValue < uiMin || rawValue > uiMax)
                            {
                                _errorLabel.Text = $"Index must be between {uiMin} and {uiMax}.";
                                _errorLabel.Visible = true;
                                return;
                            }
                        }

                        parameter.SetValue(internalValue);
                    }

                    _errorLabel.Visible = false;
                    _errorLabel.Text = string.Empty;

                    // The text box is rewritten after a successful write so it shows the value as
                    // the parameter stored it, converted back to UI form.
                    if (parameter.SupportsSymbolicTokens)
                    {
                        _textInput.Text = GetDisplayValue(parameter, useOneBasedUi);
                    }

                    // This comparison ignores case, unlike the index-set view. A symbolic token
                    // that differs only in letter case therefore counts as unchanged and requests
                    // no rebuild.
                    bool topologyChanged = !string.Equals(
                        beforeCanonical,
                        parameter.ToCanonicalString(),
                        StringComparison.OrdinalIgnoreCase);

                    if (!topologyChanged)
                    {
                        return;
                    }

                    ParameterViewRebuildHelpers.RequestRebuild(
                        "IntegerParameterView.RebuildCallback",
                        parameter.Parent,
                        rebuildCallback,
                        markFacadePendingRebuild: false);
                },
                () =>
                {
                    // Each control is checked for null because the teardown may already have
                    // cleared it when this runs.
                    if (_errorLabel != null)
                    {
                        _errorLabel.Visible = false;
                        _errorLabel.Text = string.Empty;
                    }

                    if (parameter.SupportsSymbolicTokens)
                    {
                        if (_textInput != null)
                        {
                            _textInput.Text = GetDisplayValue(parameter, useOneBasedUi);
                        }
                    }
                    else if (_numericInput != null)
                    {
                        int uiValue = useOneBasedUi ? UiIndexAdapter.ToUiIndex(parameter.Value) : parameter.Value;
                        _numericInput.Value = uiValue;
                    }
                });
        }

        /// <summary>
        /// A symbolic value is returned as stored, with no index conversion. A numeric value is
        /// converted to a UI index when one-based, then formatted with the invariant culture so the
        /// invariant parser below reads it back the same way.
        /// </summary>
        private static string GetDisplayValue(IntegerParameter parameter, bool useOneBasedUi)
        {
            if (parameter == null) return string.Empty;
            if (parameter.HasSymbolicValue) return parameter.SymbolicValue;
            int displayValue = useOneBasedUi
                ? UiIndexAdapter.ToUiIndex(parameter.Value)
                : parameter.Value;
            return displayValue.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Any text that is not an invariant integer is accepted as a symbolic token and passed on
        /// unchecked. Only numeric text is range-checked. For example, in one-based mode with uiMin
        /// 1 and uiMax 5, "3" passes and is converted to an internal index, "7" fails with a range
        /// message, and a word comes back as that string.
        /// </summary>
        private static bool TryParseSymbolicOrNumericInput(
            string text,
            IntegerParameter parameter,
            bool useOneBasedUi,
            int uiMin,
            int uiMax,
            out object parsedValue,
            out string error)
        {
            parsedValue = 0;
            error = null;

            if (string.IsNullOrWhiteSpace(text))
            {
                error = "Value cannot be empty.";
                return false;
            }

            string trimmed = text.Trim();
            if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out int rawValue))
            {
                parsedValue = trimmed;
                return true;
            }

            if (useOneBasedUi)
            {
                if (rawValue < uiMin || rawValue > uiMax)
                {
                    error = $"Index must be between {uiMin} and {uiMax}.";
                    return false;
                }

                parsedValue = UiIndexAdapter.ToInternalIndex(rawValue);
                return true;
            }

            // Zero-based input is checked directly against the parameter's current Min and Max,
            // not against the captured uiMin and uiMax.
            if (rawValue < parameter.Min || rawValue > parameter.Max)
            {
                error = $"Value must be between {parameter.Min} and {parameter.Max}.";
                return false;
            }

            parsedValue = rawValue;
            return true;
        }

    }
}
