// Stand-in for Rhino's RhinoCommon: layers and the layer table.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino.DocObjects.Tables;

namespace Rhino.DocObjects
{
    /// <summary>A layer. Once added, the table holds the layer itself: changing a property changes the document's layer.</summary>
    public class Layer
    {
        public const string PathSeparator = "::";

        private string m_name = string.Empty;
        private Color m_color = Color.Black;
        private Guid m_parentLayerId;
        private bool m_visible = true;
        private bool m_locked;
        private bool m_expanded = true;

        public Layer()
        {
            Index = -1;
        }

        internal RhinoDoc Document { get; set; }
        public int Index { get; internal set; }
        public Guid Id { get; set; }
        public bool IsDeleted { get; internal set; }
        public bool IsValid => !string.IsNullOrWhiteSpace(Name) && !Name.Contains(PathSeparator);

        public string Name
        {
            get => m_name;
            set => Change(ref m_name, value ?? string.Empty);
        }

        public Color Color
        {
            get => m_color;
            set => Change(ref m_color, value);
        }

        /// <summary>Id of the parent layer; Guid.Empty for a top-level layer. A layer can't become a child of itself or its descendants.</summary>
        public Guid ParentLayerId
        {
            get => m_parentLayerId;
            set
            {
                if (value != Guid.Empty && Document != null)
                {
                    for (Layer up = Document.Layers.FindIdIncludingDeleted(value); up != null; up = up.Parent)
                    {
                        if (up == this) return;
                    }
                }
                Change(ref m_parentLayerId, value);
            }
        }

        public bool IsVisible
        {
            get => m_visible;
            set => Change(ref m_visible, value);
        }

        public bool IsLocked
        {
            get => m_locked;
            set => Change(ref m_locked, value);
        }

        public bool IsExpanded
        {
            get => m_expanded;
            set => Change(ref m_expanded, value);
        }

        /// <summary>Names from the top-level layer down to this one, joined by "::".</summary>
        public string FullPath
        {
            get
            {
                Layer parent = Parent;
                return parent == null ? Name : parent.FullPath + PathSeparator + Name;
            }
        }

        /// <summary>The layer's children in index order, or null when it has none (or is not in a document).</summary>
        public Layer[] GetChildren()
        {
            if (Document == null) return null;
            Layer[] children = Document.Layers.GetList(true).Where(l => l.ParentLayerId == Id && Id != Guid.Empty).ToArray();
            return children.Length == 0 ? null : children;
        }

        public bool IsChildOf(Layer otherLayer)
        {
            for (Layer up = Parent; up != null && otherLayer != null; up = up.Parent)
            {
                if (up.Id == otherLayer.Id) return true;
            }
            return false;
        }

        public bool CommitChanges() => Document != null && !IsDeleted;

        public override string ToString() => FullPath;

        internal Layer Parent => m_parentLayerId == Guid.Empty ? null : Document?.Layers.FindIdIncludingDeleted(m_parentLayerId);

        /// <summary>Off when this layer or any parent is off.</summary>
        internal bool IsVisibleInTree => m_visible && (Parent?.IsVisibleInTree ?? true);

        /// <summary>Locked when this layer or any parent is locked.</summary>
        internal bool IsLockedInTree => m_locked || (Parent?.IsLockedInTree ?? false);

        /// <summary>A detached copy holding the same settings.</summary>
        internal Layer Copy()
        {
            var copy = (Layer)MemberwiseClone();
            copy.Document = null;
            return copy;
        }

        internal void CopySettingsFrom(Layer source)
        {
            m_name = source.m_name;
            m_color = source.m_color;
            m_parentLayerId = source.m_parentLayerId;
            m_visible = source.m_visible;
            m_locked = source.m_locked;
            m_expanded = source.m_expanded;
        }

        private void Change<T>(ref T field, T value)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return;
            Layer old = Document == null ? null : Copy();
            field = value;
            if (old != null && !IsDeleted) Document.Layers.RaiseEvent(LayerTableEventType.Modified, this, old);
        }
    }
}

namespace Rhino.DocObjects.Tables
{
    public enum LayerTableEventType
    {
        Added = 0,
        Deleted = 1,
        Undeleted = 2,
        Modified = 3,
        Sorted = 4,
        Current = 5
    }

    public class LayerTableEventArgs : EventArgs
    {
        internal LayerTableEventArgs(RhinoDoc document, LayerTableEventType eventType, int layerIndex, Layer newState, Layer oldState)
        {
            Document = document;
            EventType = eventType;
            LayerIndex = layerIndex;
            NewState = newState;
            OldState = oldState;
        }

        public RhinoDoc Document { get; }
        public LayerTableEventType EventType { get; }
        public int LayerIndex { get; }
        public Layer NewState { get; }
        public Layer OldState { get; }
    }

    public sealed class LayerTable : IEnumerable<Layer>
    {
        private readonly List<Layer> m_layers = new List<Layer>();

        internal LayerTable(RhinoDoc document)
        {
            Document = document;
        }

        public RhinoDoc Document { get; }

        /// <summary>Number of layers ever added, deleted ones included (indices never move).</summary>
        public int Count
        {
            get
            {
                lock (m_layers) return m_layers.Count;
            }
        }

        public Layer this[int index] => FindIndex(index);

        public int CurrentLayerIndex { get; private set; }

        public int Add(string layerName, Color layerColor) => Add(new Layer { Name = layerName, Color = layerColor });

        /// <summary>
        /// Adds a layer with the given settings and answers its index; -1 when the name is not valid or a
        /// sibling under the same parent already has it.
        /// </summary>
        public int Add(Layer layer)
        {
            if (layer == null || !layer.IsValid) return -1;
            var added = new Layer();
            added.CopySettingsFrom(layer);
            lock (m_layers)
            {
                if (added.ParentLayerId != Guid.Empty && FindIdIncludingDeleted(added.ParentLayerId) == null) return -1;
                if (m_layers.Any(l => !l.IsDeleted && l.ParentLayerId == added.ParentLayerId && SameName(l.Name, added.Name))) return -1;
                added.Id = layer.Id == Guid.Empty || m_layers.Any(l => l.Id == layer.Id) ? Guid.NewGuid() : layer.Id;
                added.Index = m_layers.Count;
                added.Document = Document;
                m_layers.Add(added);
            }
            RaiseEvent(LayerTableEventType.Added, added, null);
            return added.Index;
        }

        /// <summary>The first live layer with the name (not a full path), ignoring case.</summary>
        public Layer FindName(string layerName)
        {
            if (string.IsNullOrEmpty(layerName)) return null;
            return GetList(true).FirstOrDefault(l => SameName(l.Name, layerName));
        }

        /// <summary>Index of the live layer with the full path ("Parent::Child"), or <paramref name="notFoundReturnValue"/>.</summary>
        public int FindByFullPath(string layerPath, int notFoundReturnValue)
        {
            if (string.IsNullOrEmpty(layerPath)) return notFoundReturnValue;
            return GetList(true).FirstOrDefault(l => SameName(l.FullPath, layerPath))?.Index ?? notFoundReturnValue;
        }

        public Layer FindId(Guid layerId)
        {
            Layer layer = FindIdIncludingDeleted(layerId);
            return layer != null && !layer.IsDeleted ? layer : null;
        }

        public Layer FindIndex(int index)
        {
            lock (m_layers) return index >= 0 && index < m_layers.Count ? m_layers[index] : null;
        }

        public Layer[] GetList(bool ignoreDeleted)
        {
            lock (m_layers) return m_layers.Where(l => !ignoreDeleted || !l.IsDeleted).ToArray();
        }

        /// <summary>Deletes a layer with its sublayers and the objects on them; the current layer can't be deleted.</summary>
        public bool Delete(int layerIndex, bool quiet)
        {
            Layer layer = FindIndex(layerIndex);
            if (layer == null || layer.IsDeleted) return false;
            Layer[] tree = new[] { layer }.Concat(GetList(true).Where(l => l.IsChildOf(layer))).ToArray();
            if (tree.Any(l => l.Index == CurrentLayerIndex)) return false;
            foreach (Layer doomed in tree.Reverse())
            {
                // Every object on each layer being deleted is deleted here, locked ones too.
                // Rhino's LayerTable.Delete instead refuses a layer that still holds active
                // geometry and leaves removing such objects to LayerTable.Purge.
                foreach (RhinoObject obj in Document.Objects.FindByLayer(doomed))
                    Document.Objects.Delete(obj, true, true);
                doomed.IsDeleted = true;
                RaiseEvent(LayerTableEventType.Deleted, doomed, null);
            }
            return true;
        }

        public IEnumerator<Layer> GetEnumerator() => ((IEnumerable<Layer>)GetList(true)).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        internal Layer FindIdIncludingDeleted(Guid layerId)
        {
            if (layerId == Guid.Empty) return null;
            lock (m_layers) return m_layers.FirstOrDefault(l => l.Id == layerId);
        }

        internal void RaiseEvent(LayerTableEventType eventType, Layer layer, Layer oldState)
        {
            Document.RaiseLayerTableEvent(new LayerTableEventArgs(Document, eventType, layer.Index, layer, oldState));
        }

        internal void AddRestored(Layer layer, bool deleted)
        {
            lock (m_layers)
            {
                layer.Index = m_layers.Count;
                layer.Document = Document;
                layer.IsDeleted = deleted;
                m_layers.Add(layer);
            }
        }

        internal void SetCurrentRestored(int index) => CurrentLayerIndex = index;

        private static bool SameName(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    }
}
