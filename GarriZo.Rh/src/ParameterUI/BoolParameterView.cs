/*
 * Shows a BooleanParameter as an unlabelled check box. Its CheckedChanged handler writes the new
 * state into the parameter and requests a rebuild that marks the facade pending. The handler is
 * held in a field so the registered teardown can detach that exact delegate before dropping the
 * check box.
 */
using System;
using Eto.Drawing;
using Eto.Forms;
using GarriZo.MassingUI;
using GarriZo.Rh;
using GarriZo.Parameter_Interfaces;

namespace GarriZo.ParameterUI
{
    public sealed class BoolParameterView : ParameterView
    {
        private CheckBox _checkBox;
        private EventHandler<EventArgs> _checkedChangedHandler;

        public BoolParameterView(IUIParameter parameter)
            : base(parameter) { }

        public override void BuildContent(StackLayout paramLayout, Action<object> rebuildCallback)
        {
            var paramView = this;
            var parameter = Parameter as BooleanParameter;

            _checkBox = new CheckBox
            {
                // intentionally no visible label text here
                Text = String.Empty,
                Checked = parameter.Value
            };

            paramLayout.Items.Add(_checkBox);

            _checkedChangedHandler += (_, _) =>
            {
                // Events raised after teardown are ignored, since _checkBox is null by then.
                if (IsTornDown) return;

                RunUiGuarded("BooleanParameterView.CheckedChanged", () =>
                {
                    paramView.Parameter.SetValue(_checkBox.Checked);

                    ParameterViewRebuildHelpers.RequestRebuild(
                        "BooleanParameterView.RebuildCallback",
                        parameter.Parent,
                        rebuildCallback,
                        markFacadePendingRebuild: true);
                },
                cleanup: () =>
                {
                    // Re-syncs the box with parameter.Value, so the box shows the value the
                    // parameter actually holds rather than the clicked state.
                    if (_checkBox != null &&
                        _checkBox.Checked != parameter.Value)
                    {
                        _checkBox.Checked = parameter.Value;
                    }
                });
            };

            _checkBox.CheckedChanged += _checkedChangedHandler;

            RegisterTeardown(() =>
            {
                if (_checkBox != null && _checkedChangedHandler != null)
                    _checkBox.CheckedChanged -= _checkedChangedHandler;

                _checkedChangedHandler = null;
                _checkBox = null;
            });
        }
    }
}
