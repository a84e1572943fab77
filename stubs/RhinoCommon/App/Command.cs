// Stand-in for Rhino's RhinoCommon: commands and the registry that finds them by English name.
using System;
using System.Collections.Generic;
using Rhino.PlugIns;
using Rhino.Runtime;

namespace Rhino.Commands
{
    public enum Result
    {
        Success = 0,
        Cancel = 1,
        Nothing = 2,
        Failure = 3,
        UnknownCommand = 4,
    }

    public enum RunMode
    {
        Interactive = 0,
        Scripted = 1,
    }

    public abstract class Command
    {
        private static readonly Dictionary<string, Command> _registry = new Dictionary<string, Command>(StringComparer.OrdinalIgnoreCase);

        public abstract string EnglishName { get; }

        public PlugIn PlugIn { get; internal set; }

        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

        /// <summary>Finds a registered command by English name and runs it on the UI thread with the active document.</summary>
        public static Result RunByName(string englishName, RunMode mode = RunMode.Interactive)
        {
            Command command;
            lock (_registry)
                _registry.TryGetValue(englishName ?? string.Empty, out command);
            if (command == null)
            {
                RhinoApp.WriteLine("Unknown command: " + englishName);
                return Result.UnknownCommand;
            }
            return RhinoHost.Invoke(() => command.RunCommand(RhinoDoc.ActiveDoc, mode));
        }

        internal static void Register(Command command)
        {
            lock (_registry)
                _registry[command.EnglishName] = command;
        }

        internal static void UnregisterAll(PlugIn plugIn)
        {
            lock (_registry)
            {
                var names = new List<string>();
                foreach (var pair in _registry)
                {
                    if (pair.Value.PlugIn == plugIn)
                        names.Add(pair.Key);
                }
                names.ForEach(n => _registry.Remove(n));
            }
        }
    }
}
