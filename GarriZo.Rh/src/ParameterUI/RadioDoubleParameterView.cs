/*
 * Shows three radio buttons for the values 0, 0.5 and 1 in a two-row table, with labels on the top
 * row and buttons below. The button that starts checked is chosen by near-equality with the
 * parameter's value. When a button becomes checked, OnChecked writes its value and always requests
 * a rebuild. If that fails, the recovery delegate re-syncs the buttons to the stored value.
 * Teardown detaches the three handlers and clears every field.
 */
using System;
using Eto.Drawing;
using Eto.Forms;
using GarriZo.MassingUI;
using GarriZo.Parameter_Interfaces;
using GarriZo.Rh;

namespace GarriZo.ParameterUI
{
    public sealed class RadioDoubleParameterView : ParameterView
    {
        private RadioDoubleParameter _p;
        private Action<object> _rebuildCallback;
        private TableLayout _table;
        /// <summary>
        /// _group is never placed in the table. It is passed as the controller to each visible
        /// button so the three form one exclusive group.
        /// </summary>
        private RadioButton _group;
        private RadioButton _rb0, _rb05, _rb1;
        private EventHandler<EventArgs> _on0, _on05, _on1;

        public RadioDoubleParameterView(IUIParameter parameter) : base(parameter) { }

        public override void BuildContent(StackLayout paramLayout, Action<object> rebuildCallback)
        {
            _p = Parameter as RadioDoubleParameter;
            // Any other parameter type makes BuildContent return without adding controls or a
            // teardown.
            if (_p == null)
            {
                return;
            }

            _rebuildCallback = rebuildCallback;
            _table = new TableLayout(3, 2)
            {
                Spacing = new Size(6, 6),
                Padding = new Padding(0, 2)
            };

            _table.Add(new Label { Text = "0" }, 0, 0);
            _table.Add(new Label { Text = "0.5" }, 1, 0);
            _table.Add(new Label { Text = "1" }, 2, 0);

            _group = new RadioButton();
            _rb0 = new RadioButton(_group);
            _rb05 = new RadioButton(_group);
            _rb1 = new RadioButton(_group);

            // NearlyEqual is used instead of ==, so a value close to 0, 0.5 or 1 still checks its
            // button. A value near none of them leaves all three unchecked.
            _rb0.Checked = RadioDoubleParameter.NearlyEqual(_p.Value, 0.0);
            _rb05.Checked = RadioDoubleParameter.NearlyEqual(_p.Value, 0.5);
            _rb1.Checked = RadioDoubleParameter.NearlyEqual(_p.Value, 1.0);

            // The handlers are kept in fields so TearDownInternal can detach exactly these
            // delegates.
            _on0 = (s, e) => OnChecked(_rb0, 0.0);
            _on05 = (s, e) => OnChecked(_rb05, 0.5);
            _on1 = (s, e) => OnChecked(_rb1, 1.0);

            _rb0.CheckedChanged += _on0;
            _rb05.CheckedChanged += _on05;
            _rb1.CheckedChanged += _on1;

            _table.Add(_rb0, 0, 1);
            _table.Add(_rb05, 1, 1);
            _table.Add(_rb1, 2, 1);

            RegisterTeardown(() => TearDownInternal());

            paramLayout.Items.Add(_table);
        }

        /// <summary>
        /// A change of selection raises CheckedChanged both on the button being checked and on the
        /// button being unchecked. The Checked test lets only the newly checked one commit, so a
        /// single click writes once.
        /// </summary>
        private void OnChecked(RadioButton rb, double value)
        {
            if (rb == null)
            {
                return;
            }

            if (!rb.Checked)
            {
                return;
            }

            // A local copy is used so the commit works on the parameter seen at this moment, even
            // if teardown later sets _p to null.
            var p = _p;
            if (p == null)
            {
                return;
            }

            RunUiGuarded(
                "RadioDoubleParameterView.CheckedChanged",
                () =>
                {
                    p.SetValue(value);
                    // Unlike the integer and index-set views, this view requests a rebuild after
                    // every write without comparing old and new values.
                    ParameterViewRebuildHelpers.RequestRebuild(
                        "RadioDoubleParameterView.RebuildCallback",
                        p.Parent,
                        _rebuildCallback,
                        markFacadePendingRebuild: false);
                },
                () =>
                {
                    // Only buttons whose state disagrees with the stored value are written, so
                    // buttons that are already correct are not touched.
                    if (_rb0 != null && _rb0.Checked != RadioDoubleParameter.NearlyEqual(_p.Value, 0.0))
                    {
                        _rb0.Checked = RadioDoubleParameter.NearlyEqual(_p.Value, 0.0);
                    }

                    if (_rb05 != null && _rb05.Checked != RadioDoubleParameter.NearlyEqual(_p.Value, 0.5))
                    {
                        _rb05.Checked = RadioDoubleParameter.NearlyEqual(_p.Value, 0.5);
                    }

                    if (_rb1 != null && _rb1.Checked != RadioDoubleParameter.NearlyEqual(_p.Value, 1.0))
                    {
                        _rb1.Checked = RadioDoubleParameter.NearlyEqual(_p.Value, 1.0);
                    }
                });
        }

        /// <summary>
        /// References are cleared after unsubscribing, so a late OnChecked finds _p null and
        /// returns early.
        /// </summary>
        private void TearDownInternal()
        {
            if (_rb0 != null && _on0 != null) _rb0.CheckedChanged -= _on0;
            if (_rb05 != null && _on05 != null) _rb05.CheckedChanged -= _on05;
            if (_rb1 != null && _on1 != null) _rb1.CheckedChanged -= _on1;

            _on0 = null;
            _on05 = null;
            _on1 = null;

            _rb0 = null;
            _rb05 = null;
            _rb1 = null;
            _group = null;
            _table = null;

            _rebuildCallback = null;
            _p = null;
        }
    }
}
