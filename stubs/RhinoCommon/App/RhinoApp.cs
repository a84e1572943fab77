// Stand-in for Rhino's RhinoCommon: RhinoApp, the application object (command line, UI thread, idle).
using System;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Rhino.Commands;
using Rhino.Runtime;

namespace Rhino
{
    public static class RhinoApp
    {
        private static string _commandPrompt = string.Empty;

        /// <summary>Raised on the UI thread each time it finds its work queue empty.</summary>
        public static event EventHandler Idle;

        /// <summary>The Rhino release this stand-in takes the place of.</summary>
        public static Version Version { get; } = new Version(7, 0);

        /// <summary>Set by Exit; the host ends when it sees it.</summary>
        public static bool ExitRequested { get; private set; }

        public static string CommandPrompt => _commandPrompt;

        public static void Write(string message) => Console.Write(message);

        public static void WriteLine(string message) => Console.WriteLine(message);

        public static void SetCommandPrompt(string prompt) => _commandPrompt = prompt ?? string.Empty;

        /// <summary>Runs on the UI thread: at once when called there, else queued onto it.</summary>
        public static void InvokeOnUiThread(Delegate method, params object[] args)
        {
            if (method == null)
                throw new ArgumentNullException(nameof(method));
            if (RhinoHost.IsOnUiThread)
                Call(method, args);
            else
                RhinoHost.Post(() => Call(method, args));
        }

        /// <summary>Lets the UI thread run the work queued so far.</summary>
        public static void Wait() => RhinoHost.DrainQueued();

        public static void Exit() => ExitRequested = true;

        /// <summary>Runs each command named in the script (leading _, - and ! are dropped).</summary>
        public static bool RunScript(string script, bool echo)
        {
            if (string.IsNullOrWhiteSpace(script))
                return false;
            bool ok = true;
            foreach (var token in script.Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
            {
                var name = token.TrimStart('_', '-', '!');
                if (name.Length == 0)
                    continue;
                if (echo)
                    WriteLine("Command: " + name);
                var result = Command.RunByName(name);
                ok &= result != Result.UnknownCommand && result != Result.Failure;
            }
            return ok;
        }

        internal static void RaiseIdle()
        {
            var handlers = Idle;
            if (handlers == null)
                return;
            foreach (EventHandler handler in handlers.GetInvocationList())
            {
                // A handler taken off by an earlier one in this pass is not called.
                var current = Idle;
                if (current == null || Array.IndexOf(current.GetInvocationList(), handler) < 0)
                    continue;
                try
                {
                    handler(null, EventArgs.Empty);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("Unhandled exception in RhinoApp.Idle: " + ex);
                }
            }
        }

        private static void Call(Delegate method, object[] args)
        {
            if (method is Action action && (args == null || args.Length == 0))
            {
                action();
                return;
            }
            try
            {
                method.DynamicInvoke(args);
            }
            catch (TargetInvocationException ex) when (ex.InnerException != null)
            {
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
            }
        }
    }
}
