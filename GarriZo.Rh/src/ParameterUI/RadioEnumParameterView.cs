/*
 * Shows one radio button for each value of TEnum, laid out row by row in a table whose width comes
 * from the parameter's column count. All the buttons share one controller, so selection is
 * exclusive. Buttons and handlers are recorded in matching lists. Checking a button writes its
 * enum value and requests a rebuild, and a recovery delegate re-syncs every button to the stored
 * value. Teardown uses the same lists to detach each handler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using GarriZo.MassingUI;
using GarriZo.Parameter_Interfaces;
using GarriZo.Rh;

namespace GarriZo.ParameterUI
{
    /// <summary>
    /// ParameterView for any RadioEnumParameter&lt;TEnum&gt;.
    /// Creates a grid of radio buttons based on the parameter columns.
    /// </summary>
    public sealed class RadioEnumParameterView<TEnum> : ParameterView
        where TEnum : struct, Enum
    {
        private RadioEnumParameter<TEnum> _p;
        private Action<object> _rebuildCallback;
        private TableLayout _table;
        private RadioButton _group;

        // Keep references for unsubscription
        private readonly List<RadioButton> _buttons = new List<RadioButton>();
        /// <summary>
        /// _handlers[i] belongs to _buttons[i]. BuildContent fills both lists together, and
        /// TearDownInternal depends on that pairing.
        /// </summary>
        private readonly List<EventHandler<EventArgs>> _handlers = new List<EventHandler<EventArgs>>();

        public RadioEnumParameterView(IUIParameter parameter) : base(parameter) { }

        public override void BuildContent(StackLayout paramLayout, Action<object> rebuildCallback)
        {
            _p = Parameter as RadioEnumParameter<TEnum>;
            // Unlike the double radio view, a wrong parameter type throws here instead of building
            // nothing.
            if (_p == null) throw new InvalidOperationException("Expected RadioEnumParameter<" + typeof(TEnum).Name + ">");

            _rebuildCallback = rebuildCallback;

            // Enum.GetValues returns values sorted by their underlying value. The recovery loop
            // calls it again and relies on the same order to pair each button with its value.
            var values = Enum.GetValues(typeof(TEnum)).Cast<TEnum>().ToList();
            // The column count is capped at the number of values, and rows are rounded up. With 5
            // values and _columns 3: columns 3, rows ceil(5/3) = 2.
            int columns = Math.Min(_p._columns, values.Count);
            int rows = (int)Math.Ceiling(values.Count / (double)columns);

            _table = new TableLayout(columns, rows)
            {
                Spacing = new Size(6, 6),
                Padding = new Padding(0, 2)
            };

            _group = new RadioButton();

            int r = 0, c = 0;
            foreach (var val in values)
            {
                string text = RadioEnumParameter<TEnum>.GetEnumLabel(val);
                var rb = new RadioButton(_group)
                {
                    Text = text,
                    Checked = EqualityComparer<TEnum>.Default.Equals(_p.Value, val)
                };

                // Each handler closes over the rb and val of its own iteration, so every button
                // reports its own enum value.
                EventHandler<EventArgs> handler = (s, e) => OnChecked(rb, val);
                rb.CheckedChanged += handler;

                _buttons.Add(rb);
                _handlers.Add(handler);
                // Cells fill row by row. With 3 columns, the five values go to (0,0), (1,0),
                // (2,0), (0,1) and (1,1) as (column, row).
                _table.Add(rb, c, r);
                c++;
                if (c >= columns)
                {
                    c = 0;
                    r++;
                }
            }

            RegisterTeardown(() => TearDownInternal());

            paramLayout.Items.Add(_table);
        }

        private void OnChecked(RadioButton rb, TEnum val)
        {
            if (rb == null)
            {
                return;
            }

            // Only the button that became checked commits; the CheckedChanged from the button
            // losing its check is ignored.
            if (!rb.Checked)
            {
                return;
            }

            var p = _p;
            if (p == null)
            {
                return;
            }

            RunUiGuarded(
                "RadioEnumParameterView.CheckedChanged",
                () =>
                {
                    // As in the double radio view, a rebuild is requested after every write
                    // without comparing old and new values.
                    p.SetValue(val);
                    ParameterViewRebuildHelpers.RequestRebuild(
                        "RadioEnumParameterView.RebuildCallback",
                        p.Parent,
                        _rebuildCallback,
                        markFacadePendingRebuild: false);
                },
                () =>
                {
                    if (_buttons == null)
                    {
                        return;
                    }

                    // [2026-05-09] Re-sync radio checked state on controlled failure to avoid stale mixed visual state.
                    for (int i = 0; i < _buttons.Count; i++)
                    {
                        var button = _buttons[i];
                        if (button == null)
                        {
                            continue;
                        }

                        // The value for button i is read again by index, which is correct only
                        // because _buttons was filled in the same GetValues order.
                        var compareValue = (TEnum)Enum.GetValues(typeof(TEnum)).GetValue(i);
                        bool isChecked = EqualityComparer<TEnum>.Default.Equals(_p.Value, compareValue);

                        if (button.Checked != isChecked)
                        {
                            button.Checked = isChecked;
                        }
                    }
                });
        }

        private void TearDownInternal()
        {
            for (int i = 0; i < _buttons.Count; i++)
            {
                var rb = _buttons[i];
                // The index check keeps the loop from reading past the end of _handlers if the two
                // lists ever differ in length.
                var h = i < _handlers.Count ? _handlers[i] : null;
                if (rb != null && h != null) rb.CheckedChanged -= h;
            }

            // The lists are cleared rather than set to null, because they are readonly and the
            // recovery delegate checks their contents.
            _buttons.Clear();
            _handlers.Clear();

            _table = null;
            _group = null;
            _rebuildCallback = null;
            _p = null;
        }
    }
}
