// Stand-in for Rhino's RhinoCommon: the document's object table.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

namespace Rhino.DocObjects.Tables
{
    public sealed class ObjectTable : IEnumerable<RhinoObject>
    {
        private readonly object m_sync = new object();
        private readonly SortedDictionary<long, RhinoObject> m_objects = new SortedDictionary<long, RhinoObject>();
        private readonly Dictionary<Guid, RhinoObject> m_byId = new Dictionary<Guid, RhinoObject>();
        private long m_nextSequence;

        internal ObjectTable(RhinoDoc document)
        {
            Document = document;
        }

        public RhinoDoc Document { get; }

        public int Count
        {
            get
            {
                lock (m_sync) return m_objects.Count;
            }
        }

        public Guid Add(GeometryBase geometry) => Add(geometry, null);

        /// <summary>Adds a copy of the geometry. The attributes' ObjectId is kept when it is free; otherwise a new id is made.</summary>
        public Guid Add(GeometryBase geometry, ObjectAttributes attributes)
        {
            GeometryBase copy = geometry?.Duplicate();
            if (copy == null) return Guid.Empty;
            if (copy is InstanceReferenceGeometry reference && Document.InstanceDefinitions.FindId(reference.ParentIdefId) == null)
                return Guid.Empty;

            ObjectAttributes stored = attributes?.Duplicate() ?? new ObjectAttributes();
            Layer layer = Document.Layers.FindIndex(stored.LayerIndex);
            if (attributes == null || layer == null || layer.IsDeleted) stored.LayerIndex = Document.Layers.CurrentLayerIndex;
            if (stored.Mode == ObjectMode.InstanceDefinitionObject) stored.Mode = ObjectMode.Normal;
            lock (m_sync)
            {
                if (stored.ObjectId == Guid.Empty || m_byId.ContainsKey(stored.ObjectId)) stored.ObjectId = Guid.NewGuid();
                Insert(CreateObject(Document, copy, stored));
            }
            Document.Modified = true;
            return stored.ObjectId;
        }

        public Guid AddBrep(Brep brep) => Add(brep, null);

        public Guid AddBrep(Brep brep, ObjectAttributes attributes) => Add(brep, attributes);

        public Guid AddCurve(Curve curve) => Add(curve, null);

        public Guid AddCurve(Curve curve, ObjectAttributes attributes) => Add(curve, attributes);

        public Guid AddInstanceObject(int instanceDefinitionIndex, Transform instanceXform) =>
            AddInstanceObject(instanceDefinitionIndex, instanceXform, null);

        /// <summary>Places a live block definition; Guid.Empty when the index names no live definition.</summary>
        public Guid AddInstanceObject(int instanceDefinitionIndex, Transform instanceXform, ObjectAttributes attributes)
        {
            InstanceDefinition definition = Document.InstanceDefinitions[instanceDefinitionIndex];
            if (definition == null || definition.IsDeleted) return Guid.Empty;
            return Add(new InstanceReferenceGeometry(Document, definition.Id, instanceXform), attributes);
        }

        public RhinoObject FindId(Guid id)
        {
            lock (m_sync) return m_byId.TryGetValue(id, out RhinoObject found) ? found : null;
        }

        public RhinoObject[] FindByLayer(Layer layer)
        {
            if (layer == null) return new RhinoObject[0];
            lock (m_sync) return m_objects.Values.Where(o => o.Attributes.LayerIndex == layer.Index).ToArray();
        }

        public bool Delete(Guid objectId, bool quiet) => Delete(FindId(objectId), quiet, false);

        public bool Delete(Guid objectId, bool quiet, bool ignoreModes) => Delete(FindId(objectId), quiet, ignoreModes);

        public bool Delete(RhinoObject obj, bool quiet) => Delete(obj, quiet, false);

        /// <summary>Deletes a live object of this document; a locked one only with <paramref name="ignoreModes"/>.</summary>
        public bool Delete(RhinoObject obj, bool quiet, bool ignoreModes)
        {
            if (obj == null || obj.IsDeleted || obj.Document != Document) return false;
            if (!ignoreModes && IsLockedForEdit(obj)) return false;
            lock (m_sync)
            {
                if (!m_byId.TryGetValue(obj.Id, out RhinoObject live) || live != obj) return false;
                Remove(obj);
            }
            obj.Select(false);
            obj.IsDeleted = true;
            Document.Modified = true;
            return true;
        }

        public int Delete(IEnumerable<Guid> objectIds, bool quiet)
        {
            return objectIds == null ? 0 : objectIds.Count(id => Delete(id, quiet));
        }

        /// <summary>Swaps in a copy of new geometry under the same id and raises ReplaceRhinoObject.</summary>
        public bool Replace(Guid objectId, GeometryBase geometry)
        {
            RhinoObject old = FindId(objectId);
            GeometryBase copy = geometry?.Duplicate();
            return old != null && copy != null && ReplaceGeometry(old, copy, false) != null;
        }

        /// <summary>Moves an object by a transform, replacing it (or adding a transformed copy); answers the resulting id.</summary>
        public Guid Transform(Guid objectId, Transform xform, bool deleteOriginal)
        {
            RhinoObject old = FindId(objectId);
            if (old?.Geometry == null) return Guid.Empty;
            if (!deleteOriginal)
            {
                GeometryBase moved = old.Geometry.Duplicate();
                ObjectAttributes attributes = old.Attributes.Duplicate();
                attributes.ObjectId = Guid.Empty;
                return moved.Transform(xform) ? Add(moved, attributes) : Guid.Empty;
            }
            return ReplaceGeometry(old, TransformedCopy(old.Geometry, xform), true)?.Id ?? Guid.Empty;
        }

        public bool ModifyAttributes(RhinoObject obj, ObjectAttributes newAttributes, bool quiet)
        {
            if (obj == null || obj.IsDeleted || newAttributes == null || FindId(obj.Id) != obj) return false;
            obj.Attributes = newAttributes;
            return true;
        }

        public bool Hide(Guid objectId, bool ignoreLayerMode) => Hide(FindId(objectId), ignoreLayerMode);

        /// <summary>
        /// ignoreLayerMode is not read in this stub, so a live object is hidden whatever the state
        /// of its layer. In Rhino the flag decides whether an object on a locked or off layer may
        /// be hidden.
        /// </summary>
        public bool Hide(RhinoObject obj, bool ignoreLayerMode) => SetMode(obj, ObjectMode.Hidden);

        public bool Show(Guid objectId, bool ignoreLayerMode) => Show(FindId(objectId), ignoreLayerMode);

        /// <summary>
        /// ignoreLayerMode is not read here either, so a hidden object is shown even when its layer
        /// is locked or off. In Rhino the flag decides whether such an object may be shown.
        /// </summary>
        public bool Show(RhinoObject obj, bool ignoreLayerMode) => obj != null && obj.IsHidden && SetMode(obj, ObjectMode.Normal);

        public bool Select(Guid objectId) => Select(objectId, true);

        public bool Select(Guid objectId, bool select)
        {
            RhinoObject obj = FindId(objectId);
            if (obj == null || (select && obj.IsHidden)) return false;
            obj.Select(select);
            return true;
        }

        public int UnselectAll() => UnselectAll(false);

        /// <summary>
        /// ignorePersistentSelections is not read in this stub, so every live object is asked to
        /// unselect. In Rhino, passing true leaves persistently selected objects selected.
        /// </summary>
        public int UnselectAll(bool ignorePersistentSelections) => Snapshot().Sum(o => o.Select(false));

        public IEnumerable<RhinoObject> GetSelectedObjects(bool includeLights, bool includeGrips) =>
            GetObjectList(new ObjectEnumeratorSettings { SelectedObjectsFilter = true, IncludeLights = includeLights, IncludeGrips = includeGrips });

        public IEnumerable<RhinoObject> GetObjectList(ObjectType typeFilter) =>
            GetObjectList(new ObjectEnumeratorSettings { ObjectTypeFilter = typeFilter });

        /// <summary>The live objects passing the settings' filters, in the order they were added.</summary>
        public IEnumerable<RhinoObject> GetObjectList(ObjectEnumeratorSettings settings)
        {
            settings = settings ?? new ObjectEnumeratorSettings();
            return Snapshot().Where(o => Passes(o, settings)).ToList();
        }

        public IEnumerator<RhinoObject> GetEnumerator() => GetObjectList(new ObjectEnumeratorSettings()).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        internal static RhinoObject CreateObject(RhinoDoc document, GeometryBase geometry, ObjectAttributes attributes)
        {
            return geometry is InstanceReferenceGeometry reference
                ? new InstanceObject(document, reference, attributes)
                : new RhinoObject(document, geometry, attributes);
        }

        /// <summary>An instance moved by a transform of the whole model keeps its place in that model: X' = S·X·S⁻¹.</summary>
        internal static InstanceReferenceGeometry Conjugate(InstanceReferenceGeometry reference, Transform scale, Transform inverse)
        {
            return new InstanceReferenceGeometry(reference.Document, reference.ParentIdefId, scale * reference.Xform * inverse);
        }

        /// <summary>Scales every object about the origin (model unit change with scaling), each through a replace.</summary>
        internal void ScaleAll(Transform scale, Transform inverse)
        {
            foreach (RhinoObject obj in Snapshot())
            {
                GeometryBase scaled = obj.Geometry is InstanceReferenceGeometry reference
                    ? Conjugate(reference, scale, inverse)
                    : TransformedCopy(obj.Geometry, scale);
                if (scaled != null) ReplaceGeometry(obj, scaled, true);
            }
        }

        internal void AddRestored(RhinoObject obj)
        {
            lock (m_sync) Insert(obj);
        }

        private static GeometryBase TransformedCopy(GeometryBase geometry, Transform xform)
        {
            GeometryBase copy = geometry?.Duplicate();
            return copy != null && copy.Transform(xform) ? copy : null;
        }

        private RhinoObject ReplaceGeometry(RhinoObject old, GeometryBase geometry, bool ignoreModes)
        {
            if (geometry == null || old.IsDeleted || (!ignoreModes && IsLockedForEdit(old))) return null;
            if (geometry is InstanceReferenceGeometry reference && Document.InstanceDefinitions.FindId(reference.ParentIdefId) == null)
                return null;
            RhinoObject replacement = CreateObject(Document, geometry, old.Attributes.Duplicate());
            lock (m_sync)
            {
                if (!m_byId.TryGetValue(old.Id, out RhinoObject live) || live != old) return null;
                replacement.Sequence = old.Sequence;
                m_objects[old.Sequence] = replacement;
                m_byId[old.Id] = replacement;
            }
            if (old.IsSelected(false) != 0) replacement.Select(true);
            old.Select(false);
            old.IsDeleted = true;
            Document.Modified = true;
            Document.RaiseReplaceRhinoObject(new RhinoReplaceObjectEventArgs(Document, old, replacement));
            return replacement;
        }

        private bool SetMode(RhinoObject obj, ObjectMode mode)
        {
            if (obj == null || obj.IsDeleted || FindId(obj.Id) != obj) return false;
            obj.Attributes.Mode = mode;
            if (mode == ObjectMode.Hidden) obj.Select(false);
            Document.Modified = true;
            return true;
        }

        private bool IsLockedForEdit(RhinoObject obj) => obj.IsLocked || (Document.Layers.FindIndex(obj.Attributes.LayerIndex)?.IsLockedInTree ?? false);

        private bool Passes(RhinoObject obj, ObjectEnumeratorSettings settings)
        {
            if (settings.ObjectTypeFilter != ObjectType.AnyObject && (obj.ObjectType & settings.ObjectTypeFilter) == 0) return false;
            if (!settings.ActiveObjects) return false;
            Layer layer = Document.Layers.FindIndex(obj.Attributes.LayerIndex);
            if (obj.IsHidden)
            {
                if (!settings.HiddenObjects) return false;
            }
            else if (obj.IsLocked || (layer?.IsLockedInTree ?? false))
            {
                if (!settings.LockedObjects) return false;
            }
            else if (!settings.NormalObjects)
            {
                return false;
            }
            if (settings.VisibleFilter && (obj.IsHidden || !(layer?.IsVisibleInTree ?? true))) return false;
            if (settings.SelectedObjectsFilter && obj.IsSelected(false) == 0) return false;
            return true;
        }

        private List<RhinoObject> Snapshot()
        {
            lock (m_sync) return new List<RhinoObject>(m_objects.Values);
        }

        private void Insert(RhinoObject obj)
        {
            obj.Sequence = m_nextSequence++;
            m_objects.Add(obj.Sequence, obj);
            m_byId[obj.Id] = obj;
        }

        private void Remove(RhinoObject obj)
        {
            m_objects.Remove(obj.Sequence);
            m_byId.Remove(obj.Id);
        }
    }
}
