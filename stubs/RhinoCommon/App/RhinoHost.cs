// Stand-in for Rhino's RhinoCommon: the host's single UI thread, its work queue, idle passes and timers.
using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace Rhino.Runtime
{
    /// <summary>
    /// The UI thread of the host. Work posted to it runs in order; when the queue is empty the
    /// thread raises RhinoApp.Idle and ticks the registered timers. Awaits made on the UI thread
    /// resume on it.
    /// </summary>
    public static class RhinoHost
    {
        private static readonly object _lock = new object();
        private static readonly Queue<Action> _queue = new Queue<Action>();
        private static readonly List<HostTimer> _timers = new List<HostTimer>();
        private static readonly TimeSpan IdleInterval = TimeSpan.FromMilliseconds(100);
        private static Thread _thread;
        private static int _pendingOperations;
        private static int _idleWaiters;
        private static long _idleGeneration;
        private static bool _idleRequested = true;

        public static bool IsOnUiThread => _thread != null && Thread.CurrentThread == _thread;

        public static void Start()
        {
            lock (_lock)
            {
                if (_thread != null)
                    return;
                _thread = new Thread(Loop) { IsBackground = true, Name = "Rhino UI thread" };
                try
                {
                    _thread.SetApartmentState(ApartmentState.STA);
                }
                catch (PlatformNotSupportedException)
                {
                }
                _thread.Start();
            }
        }

        /// <summary>Queues work onto the UI thread and returns at once.</summary>
        public static void Post(Action action)
        {
            if (action == null)
                throw new ArgumentNullException(nameof(action));
            Start();
            lock (_lock)
            {
                _queue.Enqueue(action);
                Monitor.PulseAll(_lock);
            }
        }

        /// <summary>Runs work on the UI thread and waits for it; its exception is rethrown here.</summary>
        public static void Invoke(Action action)
        {
            if (action == null)
                throw new ArgumentNullException(nameof(action));
            if (IsOnUiThread)
            {
                action();
                return;
            }
            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                Post(() =>
                {
                    try
                    {
                        action();
                    }
                    catch (Exception ex)
                    {
                        error = ex;
                    }
                    finally
                    {
                        done.Set();
                    }
                });
                done.Wait();
            }
            if (error != null)
                ExceptionDispatchInfo.Capture(error).Throw();
        }

        public static T Invoke<T>(Func<T> func)
        {
            T result = default(T);
            Invoke(() => { result = func(); });
            return result;
        }

        /// <summary>
        /// Waits until the UI thread has twice found its queue empty, with no async handler of its
        /// own still running. Returns false when the timeout passes first.
        /// </summary>
        public static bool RunUntilIdle(TimeSpan timeout)
        {
            if (IsOnUiThread)
                throw new InvalidOperationException("RunUntilIdle waits for the UI thread and cannot run on it.");
            Start();
            var deadline = DateTime.UtcNow + timeout;
            lock (_lock)
            {
                long target = _idleGeneration + 2;
                _idleWaiters++;
                _idleRequested = true;
                Monitor.PulseAll(_lock);
                try
                {
                    while (_idleGeneration < target)
                    {
                        var left = deadline - DateTime.UtcNow;
                        if (left <= TimeSpan.Zero)
                            return false;
                        Monitor.Wait(_lock, left);
                    }
                    return true;
                }
                finally
                {
                    _idleWaiters--;
                }
            }
        }

        /// <summary>Ticks <paramref name="tick"/> on the UI thread every interval until disposed.</summary>
        public static IDisposable StartTimer(TimeSpan interval, Action tick)
        {
            if (tick == null)
                throw new ArgumentNullException(nameof(tick));
            if (interval < TimeSpan.FromMilliseconds(1))
                interval = TimeSpan.FromMilliseconds(1);
            var timer = new HostTimer { Interval = interval, Tick = tick, Due = DateTime.UtcNow + interval };
            Start();
            lock (_lock)
            {
                _timers.Add(timer);
                Monitor.PulseAll(_lock);
            }
            return timer;
        }

        /// <summary>Runs the work queued so far, without an idle pass (RhinoApp.Wait).</summary>
        internal static void DrainQueued()
        {
            // Stands in for RhinoApp.Wait, which in Rhino keeps the window message pump going so
            // views repaint. Here it runs only the work queued before the call, with no idle pass
            // or timer tick, and does nothing off the UI thread.
            if (!IsOnUiThread)
                return;
            int count;
            lock (_lock)
                count = _queue.Count;
            for (int i = 0; i < count; i++)
            {
                Action work;
                lock (_lock)
                {
                    if (_queue.Count == 0)
                        return;
                    work = _queue.Dequeue();
                }
                RunSafely(work);
            }
        }

        private static void Loop()
        {
            SynchronizationContext.SetSynchronizationContext(new UiSynchronizationContext());
            var lastIdle = DateTime.MinValue;
            while (true)
            {
                Action work = null;
                lock (_lock)
                {
                    if (_queue.Count > 0)
                    {
                        work = _queue.Dequeue();
                        _idleRequested = true;
                    }
                    else
                    {
                        var now = DateTime.UtcNow;
                        var interval = _idleWaiters > 0 ? TimeSpan.FromMilliseconds(5) : IdleInterval;
                        var nextPass = _idleRequested ? now : lastIdle + interval;
                        foreach (var t in _timers)
                        {
                            if (t.Due < nextPass)
                                nextPass = t.Due;
                        }
                        if (nextPass > now)
                        {
                            Monitor.Wait(_lock, nextPass - now);
                            continue;
                        }
                    }
                }
                if (work != null)
                {
                    RunSafely(work);
                    continue;
                }
                lock (_lock)
                    _idleRequested = false;
                RunSafely(RhinoApp.RaiseIdle);
                TickTimers();
                lastIdle = DateTime.UtcNow;
                lock (_lock)
                {
                    if (_queue.Count == 0 && _pendingOperations == 0)
                    {
                        _idleGeneration++;
                        Monitor.PulseAll(_lock);
                    }
                }
            }
        }

        private static void TickTimers()
        {
            List<HostTimer> due;
            var now = DateTime.UtcNow;
            lock (_lock)
                due = _timers.FindAll(t => t.Due <= now);
            foreach (var t in due)
            {
                if (t.Disposed)
                    continue;
                t.Due = DateTime.UtcNow + t.Interval;
                RunSafely(t.Tick);
            }
        }

        private static void RunSafely(Action work)
        {
            try
            {
                work();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Unhandled exception on the UI thread: " + ex);
            }
        }

        private sealed class HostTimer : IDisposable
        {
            public TimeSpan Interval;
            public Action Tick;
            public DateTime Due;
            public bool Disposed;

            public void Dispose()
            {
                Disposed = true;
                lock (_lock)
                    _timers.Remove(this);
            }
        }

        private sealed class UiSynchronizationContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state) => RhinoHost.Post(() => d(state));

            public override void Send(SendOrPostCallback d, object state) => RhinoHost.Invoke(() => d(state));

            public override SynchronizationContext CreateCopy() => this;

            public override void OperationStarted()
            {
                lock (_lock)
                    _pendingOperations++;
            }

            public override void OperationCompleted()
            {
                lock (_lock)
                {
                    _pendingOperations--;
                    Monitor.PulseAll(_lock);
                }
            }
        }
    }
}
