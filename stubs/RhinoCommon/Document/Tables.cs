// Stand-in for Rhino's RhinoCommon: document user text, views and named views, file options, plug-in settings and user data.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.DocObjects.Tables
{
    /// <summary>Document user text: string values under "section\entry" keys, kept in the order they were first set.</summary>
    public sealed class StringTable
    {
        private const string Separator = "\\";
        private readonly List<KeyValuePair<string, string>> m_entries = new List<KeyValuePair<string, string>>();

        internal StringTable(RhinoDoc document)
        {
            Document = document;
        }

        public RhinoDoc Document { get; }

        public int Count
        {
            get
            {
                lock (m_entries) return m_entries.Count;
            }
        }

        public string GetKey(int i)
        {
            lock (m_entries) return i >= 0 && i < m_entries.Count ? m_entries[i].Key : null;
        }

        public string GetValue(int i)
        {
            lock (m_entries) return i >= 0 && i < m_entries.Count ? m_entries[i].Value : null;
        }

        public string GetValue(string key)
        {
            lock (m_entries)
            {
                int i = IndexOf(key);
                return i < 0 ? null : m_entries[i].Value;
            }
        }

        public string GetValue(string section, string entry) => GetValue(section + Separator + entry);

        /// <summary>Sets the value and answers the previous one; a null value deletes the entry.</summary>
        public string SetString(string key, string value)
        {
            if (string.IsNullOrEmpty(key)) return null;
            string previous;
            lock (m_entries)
            {
                int i = IndexOf(key);
                previous = i < 0 ? null : m_entries[i].Value;
                if (value == null)
                {
                    if (i >= 0) m_entries.RemoveAt(i);
                }
                else if (i < 0)
                {
                    m_entries.Add(new KeyValuePair<string, string>(key, value));
                }
                else
                {
                    m_entries[i] = new KeyValuePair<string, string>(m_entries[i].Key, value);
                }
            }
            if (previous != value) Document.Modified = true;
            return previous;
        }

        public string SetString(string section, string entry, string value) => SetString(section + Separator + entry, value);

        public void Delete(string key) => SetString(key, null);

        public void Delete(string section, string entry) => SetString(section, entry, null);

        private int IndexOf(string key) => m_entries.FindIndex(e => string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The document's views: one view. There is no viewport to draw, so a redraw has nothing to do.</summary>
    public sealed class ViewTable
    {
        internal ViewTable(RhinoDoc document)
        {
            Document = document;
            ActiveView = new Rhino.Display.RhinoView();
        }

        public RhinoDoc Document { get; }

        public Rhino.Display.RhinoView ActiveView { get; set; }

        public void Redraw()
        {
        }
    }

    /// <summary>The document's named views: cameras saved under a name.</summary>
    public sealed class NamedViewTable
    {
        private readonly List<ViewInfo> m_views = new List<ViewInfo>();

        internal NamedViewTable(RhinoDoc document)
        {
            Document = document;
        }

        public RhinoDoc Document { get; }

        public int Count
        {
            get
            {
                lock (m_views) return m_views.Count;
            }
        }

        public ViewInfo this[int index]
        {
            get
            {
                lock (m_views) return index >= 0 && index < m_views.Count ? m_views[index] : null;
            }
        }

        /// <summary>Saves the view under its name (replacing a view of the same name) and answers its index.</summary>
        public int Add(ViewInfo view)
        {
            if (view == null || string.IsNullOrWhiteSpace(view.Name)) return -1;
            int index;
            lock (m_views)
            {
                index = m_views.FindIndex(v => string.Equals(v.Name, view.Name, StringComparison.OrdinalIgnoreCase));
                if (index >= 0) m_views[index] = view;
                else m_views.Add(view);
                if (index < 0) index = m_views.Count - 1;
            }
            Document.Modified = true;
            return index;
        }

        public int FindByName(string name)
        {
            lock (m_views) return m_views.FindIndex(v => string.Equals(v.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        public bool Delete(int index)
        {
            lock (m_views)
            {
                if (index < 0 || index >= m_views.Count) return false;
                m_views.RemoveAt(index);
            }
            Document.Modified = true;
            return true;
        }

        /// <summary>
        /// Restores a named view into a viewport. The stand-in's viewports keep one fixed camera, so this checks
        /// that both the named view and the viewport exist.
        /// </summary>
        public bool Restore(int index, Rhino.Display.RhinoViewport viewport) => viewport != null && this[index] != null;
    }
}

namespace Rhino.DocObjects
{
    /// <summary>A saved view: its name and camera.</summary>
    public class ViewInfo
    {
        public ViewInfo(Rhino.Display.RhinoViewport viewport)
        {
            CameraLocation = viewport?.CameraLocation ?? Point3d.Unset;
            CameraDirection = viewport?.CameraDirection ?? Vector3d.Unset;
            CameraUp = viewport?.CameraUp ?? Vector3d.Unset;
        }

        public string Name { get; set; }
        public Point3d CameraLocation { get; }
        public Vector3d CameraDirection { get; }
        public Vector3d CameraUp { get; }
    }
}

namespace Rhino.FileIO
{
    public class FileWriteOptions
    {
        public bool SuppressDialogBoxes { get; set; }

        /// <summary>When set, the written file becomes the document's path and the document counts as saved.</summary>
        public bool UpdateDocumentPath { get; set; }

        public bool WriteSelectedObjectsOnly { get; set; }
    }
}

namespace Rhino.DocObjects.Custom
{
    /// <summary>Base of data a plug-in attaches to Rhino objects. Deliberately without public state.</summary>
    [Serializable]
    public abstract class UserData
    {
        protected UserData()
        {
        }
    }
}

namespace Rhino
{
    /// <summary>A plug-in's settings: named values kept as invariant strings, saved to and loaded from a JSON file.</summary>
    public class PersistentSettings
    {
        private readonly Dictionary<string, string> m_values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public string GetString(string key, string defaultValue)
        {
            lock (m_values) return key != null && m_values.TryGetValue(key, out string value) ? value : defaultValue;
        }

        private bool TryGetString(string key, out string value)
        {
            lock (m_values)
            {
                value = null;
                return key != null && m_values.TryGetValue(key, out value);
            }
        }

        /// <summary>Stores the value; null removes the setting.</summary>
        public void SetString(string key, string value)
        {
            if (key == null) return;
            lock (m_values)
            {
                if (value == null) m_values.Remove(key);
                else m_values[key] = value;
            }
        }

        public int GetInteger(string key, int defaultValue) => TryGetInteger(key, out int value) ? value : defaultValue;

        private bool TryGetInteger(string key, out int value)
        {
            value = 0;
            return TryGetString(key, out string text) && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
        }

        public void SetInteger(string key, int value) => SetString(key, value.ToString(CultureInfo.InvariantCulture));

        internal void Save(string path)
        {
            string json;
            lock (m_values) json = JsonConvert.SerializeObject(new SortedDictionary<string, string>(m_values), Formatting.Indented);
            string folder = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            File.WriteAllText(path, json);
        }

        /// <summary>Replaces the settings with those in the file; a missing or unreadable file leaves them empty.</summary>
        internal void Load(string path)
        {
            Dictionary<string, string> read = null;
            try
            {
                if (!string.IsNullOrEmpty(path) && File.Exists(path))
                    read = JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(path));
            }
            catch (JsonException)
            {
            }
            lock (m_values)
            {
                m_values.Clear();
                foreach (var pair in read ?? new Dictionary<string, string>())
                {
                    if (pair.Key != null && pair.Value != null) m_values[pair.Key] = pair.Value;
                }
            }
        }
    }
}

namespace Rhino.Render
{
    /// <summary>Rhino's rendering helpers; holds the namespace GarriZo imports.</summary>
    public static class Utilities
    {
    }
}
