// Stand-in for Rhino's RhinoCommon: plug-ins, their loading, shutdown and persistent settings.
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Rhino.Commands;
using Rhino.Runtime;

namespace Rhino.PlugIns
{
    public enum LoadReturnCode
    {
        Success = 1,
        ErrorShowDialog = 0,
        ErrorNoDialog = -1,
    }

    public enum PlugInLoadTime
    {
        Disabled = 0,
        AtStartup = 1,
        WhenNeeded = 2,
    }

    public abstract class PlugIn
    {
        private PersistentSettings _settings;

        public Guid Id
        {
            get
            {
                var attribute = GetType().GetCustomAttribute<GuidAttribute>();
                return attribute != null ? new Guid(attribute.Value) : GetType().GUID;
            }
        }

        public string Name
        {
            get
            {
                var assembly = GetType().Assembly;
                var title = assembly.GetCustomAttribute<AssemblyTitleAttribute>()?.Title;
                return string.IsNullOrWhiteSpace(title) ? assembly.GetName().Name : title;
            }
        }

        public string Version => GetType().Assembly.GetName().Version?.ToString() ?? string.Empty;

        public virtual PlugInLoadTime LoadTime => PlugInLoadTime.WhenNeeded;

        public bool IsLoaded { get; private set; }

        /// <summary>Read from the plug-in's settings file on first use, written back at shutdown.</summary>
        public PersistentSettings Settings
        {
            get
            {
                if (_settings == null)
                {
                    _settings = new PersistentSettings();
                    _settings.Load(SettingsPath);
                }
                return _settings;
            }
        }

        /// <summary>ApplicationData/Rhino/Plug-ins/&lt;name&gt;/settings.json</summary>
        public string SettingsPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Rhino", "Plug-ins", Name, "settings.json");

        private void SaveSettings()
        {
            try
            {
                _settings?.Save(SettingsPath);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                RhinoApp.WriteLine($"Unable to save the settings of {Name}: {ex.Message}");
            }
        }

        protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;

        protected virtual void OnShutdown()
        {
        }

        /// <summary>
        /// Does the host's part of loading, on the UI thread: calls OnLoad and registers the
        /// plug-in assembly's commands.
        /// </summary>
        public static LoadReturnCode LoadPlugIn(PlugIn plugIn)
        {
            if (plugIn == null)
                throw new ArgumentNullException(nameof(plugIn));
            return RhinoHost.Invoke(() =>
            {
                if (plugIn.IsLoaded)
                    return LoadReturnCode.Success;
                string error = string.Empty;
                var code = plugIn.OnLoad(ref error);
                if (code != LoadReturnCode.Success)
                {
                    // This stub writes the error to the command line for both ErrorShowDialog and
                    // ErrorNoDialog, whereas in Rhino ErrorShowDialog shows the message in a
                    // dialog.
                    RhinoApp.WriteLine($"Unable to load {plugIn.Name}: {error}");
                    return code;
                }
                foreach (var type in plugIn.GetType().Assembly.GetTypes())
                {
                    if (type.IsAbstract || !typeof(Command).IsAssignableFrom(type) || type.GetConstructor(Type.EmptyTypes) == null)
                        continue;
                    var command = (Command)Activator.CreateInstance(type);
                    command.PlugIn = plugIn;
                    Command.Register(command);
                }
                plugIn.IsLoaded = true;
                return code;
            });
        }

        /// <summary>Calls OnShutdown on the UI thread, drops the commands and saves the settings.</summary>
        public static void ShutdownPlugIn(PlugIn plugIn)
        {
            if (plugIn == null || !plugIn.IsLoaded)
                return;
            RhinoHost.Invoke(() =>
            {
                plugIn.IsLoaded = false;
                try
                {
                    plugIn.OnShutdown();
                }
                finally
                {
                    Command.UnregisterAll(plugIn);
                    plugIn.SaveSettings();
                }
            });
        }
    }
}
