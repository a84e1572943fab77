// Stand-in for Rhino's RhinoCommon: dockable panels, message dialogs and the Rhino.UI types GarriZo names.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino.PlugIns;

namespace Rhino.UI
{
    public enum ShowPanelReason
    {
        Show = 0,
        Hide = 1,
    }

    public interface IPanel
    {
        void PanelShown(uint documentSerialNumber, ShowPanelReason reason);

        void PanelHidden(uint documentSerialNumber, ShowPanelReason reason);

        void PanelClosing(uint documentSerialNumber, bool onCloseDocument);
    }

    /// <summary>
    /// The registered panel types. A panel is made once, on its first OpenPanel, and kept when it
    /// is closed, so opening it again shows the same instance.
    /// </summary>
    public static class Panels
    {
        private sealed class Entry
        {
            public PlugIn PlugIn;
            public Type Type;
            public string Caption;
            public Icon Icon;
            public object Instance;
            public bool Visible;
        }

        private static readonly List<Entry> _entries = new List<Entry>();

        public static void RegisterPanel(PlugIn plugin, Type panelType, string caption, Icon icon)
        {
            if (panelType == null)
                throw new ArgumentNullException(nameof(panelType));
            var entry = Find(panelType.GUID);
            if (entry == null)
            {
                entry = new Entry { Type = panelType };
                lock (_entries)
                    _entries.Add(entry);
            }
            entry.PlugIn = plugin;
            entry.Caption = caption;
            entry.Icon = icon;
        }

        public static void ChangePanelIcon(Type panelType, Icon icon)
        {
            var entry = Find(panelType?.GUID ?? Guid.Empty);
            if (entry != null)
                entry.Icon = icon;
        }

        public static void OpenPanel(Type panelType) => OpenPanel(panelType?.GUID ?? Guid.Empty);

        public static void OpenPanel(Guid panelId)
        {
            var entry = Find(panelId);
            if (entry == null)
            {
                RhinoApp.WriteLine($"Panel {panelId} is not registered.");
                return;
            }
            if (entry.Visible)
                return;
            if (entry.Instance == null)
                entry.Instance = Activator.CreateInstance(entry.Type);
            entry.Visible = true;
            (entry.Instance as IPanel)?.PanelShown(ActiveSerialNumber, ShowPanelReason.Show);
        }

        public static void ClosePanel(Type panelType) => ClosePanel(panelType?.GUID ?? Guid.Empty);

        public static void ClosePanel(Guid panelId)
        {
            var entry = Find(panelId);
            if (entry == null || !entry.Visible)
                return;
            entry.Visible = false;
            (entry.Instance as IPanel)?.PanelClosing(ActiveSerialNumber, false);
        }

        public static bool IsPanelVisible(Type panelType) => IsPanelVisible(panelType?.GUID ?? Guid.Empty);

        public static bool IsPanelVisible(Guid panelId) => Find(panelId)?.Visible ?? false;

        public static Guid[] GetOpenPanelIds()
        {
            lock (_entries)
                return _entries.Where(e => e.Visible).Select(e => e.Type.GUID).ToArray();
        }

        /// <summary>The panel's instance, or null when it has not been opened yet.</summary>
        public static object GetPanel(Guid panelId) => Find(panelId)?.Instance;

        public static T GetPanel<T>() where T : class => GetPanel(typeof(T).GUID) as T;

        private static uint ActiveSerialNumber => RhinoDoc.ActiveDoc?.RuntimeSerialNumber ?? 0;

        private static Entry Find(Guid panelId)
        {
            lock (_entries)
                return _entries.FirstOrDefault(e => e.Type.GUID == panelId);
        }
    }

    public enum ShowMessageResult
    {
        None = 0,
        OK = 1,
        Cancel = 2,
        Abort = 3,
        Retry = 4,
        Ignore = 5,
        Yes = 6,
        No = 7,
    }

    public static class Dialogs
    {
        /// <summary>Writes the message to the command line and answers with the default button, OK.</summary>
        public static ShowMessageResult ShowMessage(string message, string title)
        {
            RhinoApp.WriteLine(string.IsNullOrEmpty(title) ? message : title + ": " + message);
            return ShowMessageResult.OK;
        }
    }
}

namespace Rhino.UI.Forms
{
    /// <summary>Rhino's base for command dialogs; holds the namespace GarriZo imports.</summary>
    public class CommandDialog
    {
    }
}

namespace Rhino.UI.Controls
{
    /// <summary>Rhino's viewport control; holds the namespace GarriZo imports.</summary>
    public class ViewportControl
    {
    }
}

namespace Rhino.UI.Gumball
{
    /// <summary>Rhino's gumball conduit; holds the namespace GarriZo imports.</summary>
    public class GumballDisplayConduit
    {
    }
}
