/*
 * Hosts a curve editor for a BezierGraphParameter: a label, a Linear reset button and a 90×90
 * focusable Drawable. The view hands painting and mouse and key input on the canvas to the
 * parameter's own Draw and Canvas_* methods. Edits are gated through
 * ParameterViewRebuildHelpers.TryBeginParameterEdit on mouse down, on key down, and on mouse moves
 * while a hit is active; a refused edit clears the parameter's _hit state and the cursor. Mouse up
 * and the Linear click commit work through the parameter and request a rebuild without marking the
 * facade pending. The parameter and the view share the canvas through _p._canvas, and a registered
 * teardown detaches the canvas handlers and drops these shared references.
 */
using System;
using Eto.Drawing;
using Eto.Forms;
using GarriZo.MassingUI;
using GarriZo.Rh;
using GarriZo.Parameter_Interfaces;

namespace GarriZo.ParameterUI
{
    public sealed class BezierGraphParameterView : ParameterView
    {
        // ---- Parent handles ----
        private BezierGraphParameter _p;

        // ---- UI ----
        private Drawable _canvas;

        // ---- Event handlers ----
        private EventHandler<PaintEventArgs> _onPaint;
        /// <summary>
        /// Each handler is kept in a field so teardown can unsubscribe the same delegate instance
        /// that was added.
        /// </summary>
        private EventHandler<MouseEventArgs> _onMouseDown;
        private EventHandler<MouseEventArgs> _onMouseMove;
        private EventHandler<MouseEventArgs> _onMouseUp;
        private EventHandler<KeyEventArgs> _onKeyDown;
        private EventHandler<EventArgs> _onLinearClick;

        // ---- Stored build context ----
        private Action<object> _rebuildCallback;

        public BezierGraphParameterView(IUIParameter parameter)
            : base(parameter) { }

        public override void BuildContent(StackLayout paramLayout, Action<object> rebuildCallback)
        {
            // If the parameter is not a BezierGraphParameter, nothing is added to paramLayout and
            // no teardown is registered.
            _p = Parameter as BezierGraphParameter;
            if (_p == null)
                return;

            // Kept in a field because the mouse-up and Linear handlers run long after BuildContent
            // returns.
            _rebuildCallback = rebuildCallback;

            var label = new Label
            {
                Text = _p.Label,
                Font = SystemFonts.Bold(),
                VerticalAlignment = VerticalAlignment.Center,
            };

            var linearButton = new Button
            {
                Text = "Linear",
                Height = 22,
            };

            _canvas = new Drawable
            {
                Size = new Size(90, 90),
                BackgroundColor = UiTheme.SectionBackground,
                CanFocus = true,
            };

            // Gives the parameter a handle to this canvas, which teardown later releases.
            _p._canvas = _canvas;

            _onPaint = (_, e) =>
            {
                // Teardown nulls these fields, so a paint that arrives afterwards draws nothing.
                if (_p == null || _canvas == null) return;
                _p.Draw(e.Graphics, _canvas);
            };

            _canvas.Paint += _onPaint;

            _onMouseDown = (s, e) =>
            {
                // Read once into a local so the null check and the calls below use the same
                // instance.
                var p = _p;
                if (p == null) return;

                // When the edit is refused, any hit is dropped and the cursor reset, so the next
                // move is handled as plain hover rather than a drag.
                if (!ParameterViewRebuildHelpers.TryBeginParameterEdit("BezierGraphParameterView.OnMouseDown", p.Parent))
                {
                    p._hit = BezierGraphParameter.HitKind.None;
                    if (_canvas != null)
                    {
                        _canvas.Cursor = Cursors.Default;
                        _canvas.Invalidate();
                    }
                    return;
                }

                p.Canvas_MouseDown(s, e);
            };
            _onMouseMove = (s, e) =>
            {
                var p = _p;
                if (p == null) return;

                // With no active hit the move is only hover feedback, so it is forwarded without
                // asking TryBeginParameterEdit; only moves during a hit are gated.
                if (p._hit == BezierGraphParameter.HitKind.None)
                {
                    p.Canvas_MouseMove(s, e);
                    return;
                }

                // Re-checked on every move of a drag, so if editing is refused mid-drag the hit is
                // cleared and later moves fall back to the ungated hover path above.
                if (!ParameterViewRebuildHelpers.TryBeginParameterEdit("BezierGraphParameterView.OnMouseMove", p.Parent))
                {
                    p._hit = BezierGraphParameter.HitKind.None;
                    if (_canvas != null)
                    {
                        _canvas.Cursor = Cursors.Default;
                        _canvas.Invalidate();
                    }
                    return;
                }

                p.Canvas_MouseMove(s, e);
            };
            _onKeyDown = (s, e) =>
            {
                var p = _p;
                if (p == null) return;

                // A refused key press is not passed to the parameter; the canvas is only
                // repainted.
                if (!ParameterViewRebuildHelpers.TryBeginParameterEdit("BezierGraphParameterView.OnKeyDown", p.Parent))
                {
                    if (_canvas != null)
                        _canvas.Invalidate();
                    return;
                }

                p.Canvas_KeyDown(s, e);
            };

            _canvas.MouseDown += _onMouseDown;
            _canvas.MouseMove += _onMouseMove;
            _canvas.KeyDown += _onKeyDown;

            // Mouse up commits the drag: it notifies Changed once and requests a partial rebuild
            // (markFacadePendingRebuild false), not one rebuild per move.
            _onMouseUp = (_, e) =>
            {
                if (_p == null || _canvas == null) return;

                // The cleanup delegate resets the same drag state as the main path, null-checking
                // the fields because teardown may already have cleared them.
                RunUiGuarded(
                    "BezierGraphParameterView.OnMouseUp",
                    () =>
                    {
                        // Clearing _hit ends the drag, so further moves take the ungated hover
                        // path.
                        _p._hit = BezierGraphParameter.HitKind.None;
                        _canvas.Cursor = Cursors.Default;

                        _p.Changed();

                        ParameterViewRebuildHelpers.RequestRebuild(
                            "BezierGraphParameterView.MouseUpRebuild",
                            _p.Parent,
                            _rebuildCallback,
                            markFacadePendingRebuild: false);
                    },
                    cleanup: () =>
                    {
                        if (_p != null)
                            _p._hit = BezierGraphParameter.HitKind.None;

                        if (_canvas != null)
                        {
                            _canvas.Cursor = Cursors.Default;
                            _canvas.Invalidate();
                        }
                    });
            };

            _canvas.MouseUp += _onMouseUp;

            _onLinearClick = (_, __) =>
            {
                if (_p == null) return;

                RunUiGuarded("BezierGraphParameterView.OnLinearClick", () =>
                {
                    // The parameter resets the curve itself, then a rebuild is requested with the
                    // facade not marked pending, as on mouse up.
                    _p.ResetToLinear();

                    ParameterViewRebuildHelpers.RequestRebuild(
                        "BezierGraphParameterView.LinearRebuild",
                        _p.Parent,
                        _rebuildCallback,
                        markFacadePendingRebuild: false);
                }, null);
            };

            linearButton.Click += _onLinearClick;

            // TearDownInternal removes handlers by their stored delegate references, which is why
            // each lambda is kept in a field rather than added inline.
            RegisterTeardown(TearDownInternal);

            // The label and the Linear button sit in a horizontal row above the canvas.
            paramLayout.Items.Add(new StackLayout
            {
                Orientation = Orientation.Vertical,
                Spacing = 6,
                Items =
                {
                    new StackLayout
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 6,
                        Items =
                        {
                            label,
                            linearButton
                        }
                    },
                    _canvas
                }
            });
        }

        private void TearDownInternal()
        {
            if (_canvas != null)
            {
                if (_onPaint != null) _canvas.Paint -= _onPaint;
                if (_onMouseDown != null) _canvas.MouseDown -= _onMouseDown;
                if (_onMouseMove != null) _canvas.MouseMove -= _onMouseMove;
                if (_onMouseUp != null) _canvas.MouseUp -= _onMouseUp;
                if (_onKeyDown != null) _canvas.KeyDown -= _onKeyDown;
            }

            _onPaint = null;
            _onMouseDown = null;
            _onMouseMove = null;
            _onMouseUp = null;
            _onKeyDown = null;
            _onLinearClick = null;

            // ReferenceEquals keeps teardown from clearing a canvas that another view has since
            // assigned to the same parameter.
            if (_p != null && ReferenceEquals(_p._canvas, _canvas))
                _p._canvas = null;

            // With these fields nulled, any handler that still fires after teardown hits its null
            // guard and returns.
            _canvas = null;
            _rebuildCallback = null;
            _p = null;
        }
    }
}
