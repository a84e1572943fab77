/*
 * Helpers for the plugin's Eto panels: they move work onto Rhino's UI thread, debounce repeated
 * requests, detach stored event handlers, run actions against the massing and facade preview
 * conduits, and rebuild scrollable panel content. The awaitable UI-thread helpers restore the
 * caller's ExecutionContext on the UI thread and send exceptions to the crash reporter. Token
 * sources, handlers and tooltip managers are passed by ref, so a helper can swap or clear the
 * caller's field itself.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using GarriZo.Execution;
using GarriZo.MassingUI;
using GarriZo.Visualization;
using Eto.Drawing;
using Eto.Forms;
using Rhino;

#nullable enable
namespace GarriZo.Rh
{
    internal static class FormUiHelpers
    {
        /// <summary>
        /// Trailing-edge debounce. Each call cancels the previous request, and only a request left
        /// alone for debounceMs reaches onUiAction on the UI thread. For example, with debounceMs
        /// 200, three calls 50 ms apart cancel the first two delays, and only the third runs, about
        /// 200 ms after the last call. onUiAction receives its own request's source, which is
        /// disposed once the callback returns.
        /// </summary>
        public static void RequestDebouncedOnUi(
            ref CancellationTokenSource? debounceCts,
            int debounceMs,
            Action<CancellationTokenSource> onUiAction,
            string uiDispatchCrashScope,
            string debounceCrashScope)
        {
            var next = new CancellationTokenSource();
            // Interlocked.Exchange publishes the new source and returns the old one in a single
            // step, so two racing callers each get a different predecessor to cancel.
            var previous = Interlocked.Exchange(ref debounceCts, next);
            if (previous != null)
            {
                try
                {
                    // The previous request's task may already have disposed this source, which
                    // makes Cancel throw. That request has finished anyway, so the error is
                    // ignored.
                    previous.Cancel();
                }
                catch
                {
                }
                previous.Dispose();
            }

            _ = Task.Run(async () =>
            {
                try
                {
                    try
                    {
                        // A cancelled delay means a newer request has taken over, so this task
                        // only releases its source and exits.
                        await Task.Delay(debounceMs, next.Token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        next.Dispose();
                        return;
                    }

                    if (next.IsCancellationRequested)
                    {
                        next.Dispose();
                        return;
                    }

                    // The dispatch is queued, so a superseding call can still cancel next before
                    // the callback runs. onUiAction receives next and can check
                    // IsCancellationRequested.
                    RhinoApp.InvokeOnUiThread(new Action(() =>
                    {
                        try
                        {
                            onUiAction?.Invoke(next);
                        }
                        catch (Exception ex)
                        {
                            // Failures inside onUiAction are reported under uiDispatchCrashScope.
                            // Failures in the delay or the dispatch itself go to
                            // debounceCrashScope.
                            CrashReporter.TryWriteReport(uiDispatchCrashScope, ex, ActionRunOptionPresets.EtoUi());
                        }
                        finally
                        {
                            try
                            {
                                next.Dispose();
                            }
                            catch
                            {
                            }
                        }
                    }));
                }
                catch (Exception ex)
                {
                    try
                    {
                        next.Dispose();
                    }
                    catch
                    {
                    }

                    CrashReporter.TryWriteReport(debounceCrashScope, ex, ActionRunOptionPresets.EtoUi());
                }
            });
        }

        /// <summary>
        /// The caller's field is set to null before cancel and dispose, so later reads of the field
        /// see null rather than a disposed source. A null field does nothing, and errors are
        /// swallowed, so teardown code can call this unconditionally.
        /// </summary>
        public static void CancelAndDispose(ref CancellationTokenSource? cts)
        {
            var current = Interlocked.Exchange(ref cts, null);
            if (current == null)
                return;
            try
            {
                current.Cancel();
            }
            catch
            {
            }
            try
            {
                current.Dispose();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns a task that completes after action has run on the UI thread, or faults with its
        /// exception. The exception is also reported and never reaches the dispatcher. A null
        /// action just completes the task.
        /// </summary>
        public static Task InvokeOnUiThreadAsync(Action action, string crashScope = "FormUiHelpers.InvokeOnUiThreadAsync")
        {
            TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();
            // Capturing here and restoring around the callback carries values such as AsyncLocal
            // state across to the UI thread.
            ExecutionContext? executionContext = ExecutionContext.Capture();
            RhinoApp.InvokeOnUiThread(new Action(() =>
            {
                RunWithCapturedExecutionContext(executionContext, () =>
                {
                    try
                    {
                        action?.Invoke();
                        tcs.TrySetResult(true);
                    }
                    catch (Exception ex)
                    {
                        tcs.TrySetException(ex);
                        CrashReporter.TryWriteReport(crashScope, ex, ActionRunOptionPresets.EtoUi());
                    }
                });
            }));
            return tcs.Task;
        }

        /// <summary>
        /// Works like the void overload, but the task carries func's return value. A null func
        /// throws inside the try, so it faults the task.
        /// </summary>
        public static Task<T> InvokeOnUiThreadAsync<T>(Func<T> func, string crashScope = "FormUiHelpers.InvokeOnUiThreadAsync<T>")
        {
            TaskCompletionSource<T> tcs = new TaskCompletionSource<T>();
            ExecutionContext? executionContext = ExecutionContext.Capture();
            RhinoApp.InvokeOnUiThread(new Action(() =>
            {
                RunWithCapturedExecutionContext(executionContext, () =>
                {
                    try
                    {
                        tcs.TrySetResult(func()!);
                    }
                    catch (Exception ex)
                    {
                        tcs.TrySetException(ex);
                        CrashReporter.TryWriteReport(crashScope, ex, ActionRunOptionPresets.EtoUi());
                    }
                });
            }));
            return tcs.Task;
        }

        /// <summary>Awaits an async UI-thread operation and observes crashes.</summary>
        public static Task InvokeOnUiThreadAsync(Func<Task> func, string crashScope = "FormUiHelpers.InvokeOnUiThreadAsync<Task>")
        {
            // tcs completes only when func's whole task finishes, so an await on the result also
            // sees exceptions thrown after func's first await.
            var tcs = new TaskCompletionSource<bool>();
            ExecutionContext? executionContext = ExecutionContext.Capture();
            RhinoApp.InvokeOnUiThread(new Action(() =>
            {
                RunWithCapturedExecutionContext(executionContext, () =>
                {
                    // The dispatcher callback is synchronous and cannot await, so the operation is
                    // started here and handed to ForgetHelper.Forget.
                    ForgetHelper.Forget(RunAndCompleteAsync(), crashScope);
                });
            }));
            return tcs.Task;

            async Task RunAndCompleteAsync()
            {
                try
                {
                    if (func != null)
                        await func().ConfigureAwait(true);
                    tcs.TrySetResult(true);
                }
                catch (Exception ex)
                {
                    tcs.TrySetException(ex);
                    CrashReporter.TryWriteReport(crashScope, ex, ActionRunOptionPresets.EtoUi());
                }
            }
        }

        /// <summary>
        /// The context is null when flow was suppressed at capture time. The action then runs under
        /// the UI thread's own context.
        /// </summary>
        private static void RunWithCapturedExecutionContext(ExecutionContext? executionContext, Action action)
        {
            if (executionContext == null)
            {
                action();
                return;
            }

            ExecutionContext.Run(executionContext, _ => action(), state: null);
        }

        /// <summary>UI-thread callback; exceptions are logged and not rethrown.</summary>
        public static void InvokeOnUiThreadSafe(string actionName, Action action)
        {
            // The call returns before action runs. Failures use the OtherNoUserError preset, not
            // the EtoUi preset that the awaitable helpers use.
            RhinoApp.InvokeOnUiThread(new Action(() =>
            {
                try
                {
                    action?.Invoke();
                }
                catch (Exception ex)
                {
                    CrashReporter.TryWriteReport(actionName, ex, ActionRunOptionPresets.OtherNoUserError());
                }
            }));
        }

        public static void InvokeOnUiThreadSafe(Action action) => InvokeOnUiThreadSafe("FormUiHelpers.InvokeOnUiThreadSafe", action);

        /// <summary>
        /// Runs func on the UI thread and waits for its value; an exception is reported and gives
        /// default(T).
        /// </summary>
        public static T InvokeOnUiThreadSafe<T>(Func<T> func, string actionName = "FormUiHelpers.InvokeOnUiThreadSafe<T>")
        {
            try
            {
                // Blocks the caller until the UI thread has run func. Any failure gives
                // default(T), which is null for reference types.
                return InvokeOnUiThreadAsync(func, actionName).GetAwaiter().GetResult();
            }
            catch
            {
                return default!;
            }
        }

        /// <summary>
        /// The caller's field is cleared even if detach throws, so a second call does nothing and
        /// never detaches the same delegate twice.
        /// </summary>
        public static void DetachHandler(ref EventHandler? handler, Action<EventHandler>? detach)
        {
            EventHandler? h = handler;
            if (h == null) return;
            try { detach?.Invoke(h); } catch { }
            handler = null;
        }

        public static void DetachHandler<TEventArgs>(ref EventHandler<TEventArgs>? handler, Action<EventHandler<TEventArgs>>? detach)
            where TEventArgs : EventArgs
        {
            EventHandler<TEventArgs>? h = handler;
            if (h == null) return;
            try { detach?.Invoke(h); } catch { }
            handler = null;
        }

        public static void DetachButtonClick(Button? button, ref EventHandler<EventArgs>? click)
        {
            // button is checked inside the lambda, so a null button still clears the stored
            // handler.
            DetachHandler(ref click, h => { if (button != null) button.Click -= h; });
        }

        public static void DetachButtonHandlers(
            Button? button,
            ref EventHandler<EventArgs>? click,
            ref EventHandler<Eto.Forms.MouseEventArgs>? mouseEnter,
            ref EventHandler<Eto.Forms.MouseEventArgs>? mouseLeave)
        {
            DetachButtonClick(button, ref click);
            DetachHandler(ref mouseEnter, h => { if (button != null) button.MouseEnter -= h; });
            DetachHandler(ref mouseLeave, h => { if (button != null) button.MouseLeave -= h; });
        }

        public static void SetHeaderButtonVisibleCompact(Button? button, bool visible)
        {
            if (button == null) return;
            button.Visible = visible;
            // Hidden buttons collapse to zero size. Visible ones get a fixed 35 by 25.
            button.Width = visible ? 35 : 0;
            button.Height = visible ? 25 : 0;
        }

        /// <summary>
        /// The conduit is looked up only when the action runs, so the current designer is used. A
        /// missing plugin, runner, designer or conduit turns the call into a no-op.
        /// </summary>
        public static void RunMassingConduitAction(string actionName, Action<BrepPreviewConduit> action)
        {
            RunConduitActionSafe(actionName, () => GarriZoPlugin.Instance?.MassingDesigner?.Conduit, action);
        }

        public static void RunFacadeConduitAction(string actionName, Action<BrepPreviewConduit> action)
        {
            RunConduitActionSafe(actionName, () => GarriZoPlugin.Instance?.FacadeDesigner?.Conduit, action);
        }

        /// <summary>
        /// Runs the action through the plugin's ActionRunner with the EtoUi preset. Only the
        /// suspended-dispatcher InvalidOperationException gets a single queued retry. Every other
        /// exception from invoke goes on to the caller.
        /// </summary>
        private static void RunConduitActionSafe(string actionName, Func<BrepPreviewConduit?> getConduit, Action<BrepPreviewConduit> action)
        {
            void invoke()
            {
                GarriZoPlugin.Instance?.ActionRunner?.Run(
                    actionName,
                    () => InvokeConduitActionSafe(getConduit, action),
                    ActionRunOptionPresets.EtoUi());
            }

            try
            {
                invoke();
            }
            catch (InvalidOperationException ex) when (IsDispatcherSuspendedException(ex))
            {
                // Suspended Eto dispatcher can get unfrozen later; retry from Eto queue.
                Eto.Forms.Application.Instance?.AsyncInvoke(() =>
                {
                    try { invoke(); }
                    catch (InvalidOperationException inner) when (IsDispatcherSuspendedException(inner))
                    {
                        // Still suspended; drop this action.
                    }
                });
            }
        }

        /// <summary>
        /// Runs inside the runner. The retry calls getConduit again rather than reusing the first
        /// conduit, so it updates whichever conduit is current then.
        /// </summary>
        private static void InvokeConduitActionSafe(
            Func<BrepPreviewConduit?> getConduit,
            Action<BrepPreviewConduit> action)
        {
            try
            {
                var conduit = getConduit?.Invoke();
                if (conduit == null) return;
                action?.Invoke(conduit);
            }
            catch (InvalidOperationException ex) when (IsDispatcherSuspendedException(ex))
            {
                // Rhino/Eto frozen dispatchers can throw from RhinoApp.InvokeOnUiThread.
                // Retry later from Eto's own message loop (not Rhino's suspended dispatcher).
                Eto.Forms.Application.Instance?.AsyncInvoke(() =>
                {
                    try
                    {
                        var retryConduit = getConduit?.Invoke();
                        if (retryConduit == null) return;
                        action?.Invoke(retryConduit);
                    }
                    catch (InvalidOperationException inner) when (IsDispatcherSuspendedException(inner))
                    {
                        // Still frozen; drop this update to avoid user-visible exception cascade.
                    }
                });
            }
        }

        /// <summary>
        /// The suspended-dispatcher case is detected only by a substring of the message, ignoring
        /// case. A null exception or message gives null &gt;= 0, which is false.
        /// </summary>
        private static bool IsDispatcherSuspendedException(InvalidOperationException ex)
        {
            return ex?.Message?.IndexOf("dispatcher processing has been suspended", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public static void RefreshMassingOperationParameterDisplays(IList<OperationView>? operationViews)
        {
            if (operationViews is not { Count: > 0 }) return;
            for (int i = 0; i < operationViews.Count; i++)
                operationViews[i]?.RefreshParameterDisplayValues();
        }

        public static void RefreshFacadeOperationParameterDisplays(
            IList<GarriZo.FacadeUI.FacadeOperationView>? operationViews)
        {
            if (operationViews is not { Count: > 0 }) return;
            for (int i = 0; i < operationViews.Count; i++)
                operationViews[i]?.RefreshParameterDisplayValues();
        }

        // Per-control applied theme version (weak = does not pin dynamically generated host panels).
        private static readonly ConditionalWeakTable<Control, ThemeStamp> _themeStamps = new();

        /// <summary>
        /// Version starts at -1, so a new stamp differs from any non-negative ThemeVersion and the
        /// first apply always runs.
        /// </summary>
        private sealed class ThemeStamp
        {
            public int Version = -1;
        }

        /// <summary>Apply theme only when the theme version changed.</summary>
        private static void ApplyThemeIfVersionChanged(Control? root)
        {
            if (root == null) return;
            var stamp = _themeStamps.GetOrCreateValue(root);
            int current = UiTheme.ThemeVersion;
            if (stamp.Version == current)
                return;
            UiTheme.ApplyThemeRecursive(root);
            // The version is stored only after the theme is applied, so a throw leaves the stamp
            // stale and the next call retries.
            stamp.Version = current;
        }

        /// <summary>
        /// Replaces the panel's content with a new Scrollable around an empty vertical StackLayout
        /// and returns that layout for the caller to fill. It keeps the old scroll position and
        /// replaces the caller's tooltip manager. Failures reading the old tree only lose the
        /// scroll position.
        /// </summary>
        public static StackLayout ResetScrollableContent(Panel panel, ref GarriZo.UI.UITooltip? tipMgr)
        {
            Point previousScrollPosition = Point.Empty;
            try
            {
                if (panel.Content is Scrollable scrollable)
                {
                    previousScrollPosition = scrollable.ScrollPosition;
                    if (scrollable.Content is StackLayout content)
                    {
                        content.Items.Clear();
                    }
                }
            }
            catch
            {
                // Hidden Eto containers can reject layout access. Fallback to fresh tree below.
            }

            try { tipMgr?.Dispose(); } catch { }
            tipMgr = new GarriZo.UI.UITooltip(0.1);
            var scrollableContent = new StackLayout
            {
                Orientation = Eto.Forms.Orientation.Vertical,
                Padding = 10,
                Spacing = 5
            };

            var nextScrollable = new Scrollable
            {
                Content = scrollableContent,
                ExpandContentHeight = false,
                ExpandContentWidth = false
            };
            panel.Content = nextScrollable;
            // The panel now holds a new tree, so its old stamp is dropped. Otherwise an unchanged
            // ThemeVersion would leave the new controls unthemed.
            _themeStamps.Remove(panel);
            ApplyThemeIfVersionChanged(panel);
            try
            {
                nextScrollable.ScrollPosition = previousScrollPosition;
            }
            catch
            {
                // Hidden panel Scrollables may not accept position yet; resend on next UI turn.
            }

            // The scroll position is applied again on a later UI turn. The theme call here does
            // nothing unless ThemeVersion has changed since the pass above.
            Application.Instance?.AsyncInvoke(() =>
            {
                try { nextScrollable.ScrollPosition = previousScrollPosition; }
                catch { }
                try { ApplyThemeIfVersionChanged(panel); }
                catch { }
            });

            return scrollableContent;
        }

        /// <summary>
        /// Leaves the panel empty and the caller's tooltip field null, ready for a later
        /// ResetScrollableContent.
        /// </summary>
        public static void TearDownPanelContent(Panel panel, ref GarriZo.UI.UITooltip? tipMgr)
        {
            if (panel.Content is Scrollable scrollable && scrollable.Content is StackLayout stackLayout)
                stackLayout.Items.Clear();
            panel.Content = null;
            try
            {
                tipMgr?.Dispose();
            }
            catch
            {
            }
            tipMgr = null;
        }

        /// <summary>
        /// Background and title colours are set on every call. The recursive retheme runs only when
        /// forced or when the caller's own appliedThemeVersion differs from UiTheme.ThemeVersion.
        /// </summary>
        public static void ApplyPanelTheme(Panel panel, Label sectionTitleLabel, ref int appliedThemeVersion, bool forceFullRetheme = false)
        {
            if (panel == null) return;
            panel.BackgroundColor = UiTheme.PanelBackground;
            if (sectionTitleLabel != null)
                sectionTitleLabel.TextColor = UiTheme.PrimaryText;
            if (forceFullRetheme || appliedThemeVersion != UiTheme.ThemeVersion)
            {
                UiTheme.ApplyThemeRecursive(panel);
                appliedThemeVersion = UiTheme.ThemeVersion;
            }
        }
    }
}
