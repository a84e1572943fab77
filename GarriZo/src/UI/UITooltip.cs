/*
 * Shows a tooltip on a registered Eto control after the pointer has rested there for a set idle
 * time. Registration hooks MouseEnter on each control. Entering stores the host and its text
 * getter in shared fields, puts a placeholder tooltip on the host and starts a UI timer. Each tick
 * checks whether the idle time has passed since that entry; once it has, the tick asks the getter
 * for text, puts it on the host and stops the timer. Dispose unhooks every handler and clears any
 * tooltip this manager left on a host.
 */
using System;
using System.Collections.Generic;
using Eto.Forms;

namespace GarriZo.UI
{
    /// <summary>
    /// Eto tooltip manager that shows the tooltip once the pointer has been over a registered
    /// control for N seconds. Texts are supplied lazily via a <see cref="Func{String}"/> (see
    /// <see cref="TooltipDescriptions"/>).
    ///
    /// Two registration shapes:
    ///   - <see cref="Register(Eto.Forms.Control, Func{String})"/> registers a single control.
    ///   - <see cref="RegisterTree(Eto.Forms.Control, Func{String})"/> walks the visual tree.
    /// </summary>
    public sealed class UITooltip : IDisposable
    {
        private readonly TimeSpan _idle;
        private readonly List<IDisposable> _subs = new List<IDisposable>();
        /// <summary>
        /// The timer polls every 0.1 s while running, so text appears up to one interval after the
        /// idle time. For example, with idleSeconds 1.5 the text shows on the first tick at or
        /// after 1.5 s.
        /// </summary>
        private readonly Eto.Forms.UITimer _timer;

        private Eto.Forms.Control _currentHost;
        private Func<string> _currentTextGetter;
        private bool _running;
        /// <summary>
        /// This is set only on MouseEnter, so the idle time counts from when the pointer entered
        /// the control, not from its last movement.
        /// </summary>
        private DateTime _lastMove = DateTime.UtcNow;

        /// <summary>
        /// A zero-width space: the host carries a non-empty tooltip value while waiting, yet no
        /// visible text.
        /// </summary>
        private static string Placeholder { get; } = "\u200B"; 

        public UITooltip(double idleSeconds)
        {
            _idle = TimeSpan.FromSeconds(idleSeconds);
            _timer = new Eto.Forms.UITimer { Interval = 0.1 };
            _timer.Elapsed += OnTick;
        }

        public void RegisterTree(Eto.Forms.Control root, Func<string> getText)
        {
            if (root == null) return;
            // Every control in the tree hooks MouseEnter but reports the root as host, so hovering
            // any descendant shows the getter's text on the root.
            RegisterTreeInternal(root, getText, hostControl: root);
        }

        public void Register(Eto.Forms.Control control, Func<string> getText)
        {
            if (control == null) return;
            RegisterInternal(control, getText, control);
        }

        public void Dispose()
        {
            if (_currentHost != null)
            {
                try { _currentHost.ToolTip = null; } catch { }
            }
            Stop();
            _timer.Elapsed -= OnTick;
            for (var i = 0; i < _subs.Count; i++) _subs[i].Dispose();
            _subs.Clear();
            _currentHost = null;
            _currentTextGetter = null;
        }

        private void RegisterTreeInternal(Eto.Forms.Control hover, Func<string> getText, Eto.Forms.Control hostControl)
        {
            RegisterInternal(hover, getText, hostControl);
            foreach (var child in EnumerateChildren(hover))
                RegisterTreeInternal(child, getText, hostControl);
        }

        private void Start()
        {
            // The _running guard means repeated entries while the timer is already running do not
            // restart it.
            if (_running) return;
            _running = true;
            _timer.Start();
        }

        private void Stop()
        {
            if (!_running) return;
            _running = false;
            _timer.Stop();
        }

        private void RegisterInternal(Eto.Forms.Control ctrl, Func<string> getText, Eto.Forms.Control hostControl)
        {
            EventHandler<Eto.Forms.MouseEventArgs> onEnter = (s, e) =>
            {
                _currentHost = hostControl;
                _currentTextGetter = getText;
                _lastMove = DateTime.UtcNow;
                hostControl.ToolTip = Placeholder;
                Start();
            };
            ctrl.MouseEnter += onEnter;
            _subs.Add(new Subscription(() =>
            {
                ctrl.MouseEnter -= onEnter;
                // Only state belonging to this registration's host is cleared, so a tooltip on a
                // different, currently hovered host is left alone.
                if (ReferenceEquals(_currentHost, hostControl))
                {
                    hostControl.ToolTip = null;
                    _currentHost = null;
                    _currentTextGetter = null;
                }
            }));
        }

        private void OnTick(object s, EventArgs e)
        {
            if (_currentHost == null || _currentTextGetter == null)
                return;
            if (DateTime.UtcNow - _lastMove < _idle)
                return;
            var text = _currentTextGetter();
            // Null or empty text leaves the host with no tooltip, which also removes the
            // placeholder set on entry.
            _currentHost.ToolTip = null;
            _currentHost.ToolTip = string.IsNullOrEmpty(text) ? null : text;
            Stop();
        }

        private static IEnumerable<Eto.Forms.Control> EnumerateChildren(Eto.Forms.Control root)
        {
            if (root is Eto.Forms.StackLayout stack)
            {
                for (var i = 0; i < stack.Items.Count; i++)
                {
                    if (stack.Items[i].Control != null)
                        yield return stack.Items[i].Control;
                }
            }
            // These are separate checks rather than else-if, so a control matching more than one
            // of these types yields children from each matching branch.
            if (root is Eto.Forms.Panel panel && panel.Content != null)
                yield return panel.Content;
            if (root is Eto.Forms.TableLayout table)
            {
                for (var r = 0; r < table.Rows.Count; r++)
                {
                    var row = table.Rows[r];
                    for (var c = 0; c < row.Cells.Count; c++)
                    {
                        var cell = row.Cells[c];
                        if (cell != null && cell.Control != null)
                            yield return cell.Control;
                    }
                }
            }
        }

        private sealed class Subscription : IDisposable
        {
            private Action _dispose;

            public Subscription(Action dispose)
            {
                _dispose = dispose;
            }

            public void Dispose()
            {
                // Swapping the action out before invoking it makes a second Dispose a no-op.
                var d = _dispose;
                _dispose = null;
                d?.Invoke();
            }
        }
    }
}
