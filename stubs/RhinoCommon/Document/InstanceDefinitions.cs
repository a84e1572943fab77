// Stand-in for Rhino's RhinoCommon: block (instance) definitions and their table.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;

namespace Rhino.DocObjects
{
    public class InstanceDefinition
    {
        private readonly List<RhinoObject> m_objects = new List<RhinoObject>();

        internal InstanceDefinition(RhinoDoc document, int index, Guid id, string name, string description)
        {
            Document = document;
            Index = index;
            Id = id;
            Name = name;
            Description = description;
        }

        public RhinoDoc Document { get; }
        public int Index { get; }
        public Guid Id { get; }
        public string Name { get; internal set; }
        public string Description { get; internal set; }
        public bool IsDeleted { get; internal set; }

        /// <summary>True for definitions linked from another file; the stand-in only makes embedded ones.</summary>
        public bool IsReference { get; internal set; }

        public bool IsValid => Index >= 0 && !string.IsNullOrWhiteSpace(Name);

        internal IEnumerable<GeometryBase> Geometry => m_objects.Select(o => o.Geometry);

        public RhinoObject[] GetObjects() => m_objects.ToArray();

        /// <summary>Instances placing this definition: in the model (0), also nested in other definitions (1 or 2).</summary>
        public InstanceObject[] GetReferences(int wheretoLook)
        {
            if (Document == null) return new InstanceObject[0];
            IEnumerable<InstanceObject> found = Document.Objects.GetObjectList(ObjectType.InstanceReference).OfType<InstanceObject>();
            if (wheretoLook > 0)
            {
                found = found.Concat(Document.InstanceDefinitions.GetList(true)
                    .Where(d => d != this)
                    .SelectMany(d => d.GetObjects().OfType<InstanceObject>()));
            }
            return found.Where(i => (i.Geometry as InstanceReferenceGeometry)?.ParentIdefId == Id).ToArray();
        }

        internal void SetObjects(RhinoDoc document, IEnumerable<GeometryBase> geometry, IEnumerable<ObjectAttributes> attributes)
        {
            m_objects.Clear();
            List<ObjectAttributes> attributeList = attributes?.ToList() ?? new List<ObjectAttributes>();
            int i = 0;
            foreach (GeometryBase item in geometry)
            {
                ObjectAttributes source = i < attributeList.Count ? attributeList[i] : null;
                i++;
                if (item == null) continue;
                ObjectAttributes copy = source?.Duplicate() ?? new ObjectAttributes();
                copy.ObjectId = Guid.NewGuid();
                copy.Mode = ObjectMode.InstanceDefinitionObject;
                m_objects.Add(ObjectTable.CreateObject(document, item, copy));
            }
        }

        public override string ToString() => Name;
    }
}

namespace Rhino.DocObjects.Tables
{
    public sealed class InstanceDefinitionTable : IEnumerable<InstanceDefinition>
    {
        private readonly List<InstanceDefinition> m_definitions = new List<InstanceDefinition>();

        internal InstanceDefinitionTable(RhinoDoc document)
        {
            Document = document;
        }

        public RhinoDoc Document { get; }

        /// <summary>Number of definitions ever added, deleted ones included (indices never move).</summary>
        public int Count
        {
            get
            {
                lock (m_definitions) return m_definitions.Count;
            }
        }

        public InstanceDefinition this[int index]
        {
            get
            {
                lock (m_definitions) return index >= 0 && index < m_definitions.Count ? m_definitions[index] : null;
            }
        }

        public int Add(string name, string description, Point3d basePoint, GeometryBase geometry, ObjectAttributes attributes)
        {
            return Add(name, description, basePoint, new[] { geometry }, new[] { attributes });
        }

        public int Add(string name, string description, Point3d basePoint, IEnumerable<GeometryBase> geometry)
        {
            return Add(name, description, basePoint, geometry, null);
        }

        /// <summary>
        /// Adds a definition holding copies of the geometry, moved so the base point lands on the origin.
        /// Answers its index, or -1 when the name is blank or taken by a live definition, or nothing is given.
        /// </summary>
        public int Add(string name, string description, Point3d basePoint, IEnumerable<GeometryBase> geometry, IEnumerable<ObjectAttributes> attributes)
        {
            if (string.IsNullOrWhiteSpace(name) || geometry == null) return -1;
            Transform toOrigin = Transform.Translation(Point3d.Origin - basePoint);
            var copies = new List<GeometryBase>();
            foreach (GeometryBase item in geometry)
            {
                GeometryBase copy = item?.Duplicate();
                if (copy != null && basePoint != Point3d.Origin) copy.Transform(toOrigin);
                copies.Add(copy);
            }
            if (copies.All(c => c == null)) return -1;

            InstanceDefinition definition;
            lock (m_definitions)
            {
                if (FindLive(name) != null) return -1;
                definition = new InstanceDefinition(Document, m_definitions.Count, Guid.NewGuid(), name, description ?? string.Empty);
                definition.SetObjects(Document, copies, attributes);
                m_definitions.Add(definition);
            }
            Document.Modified = true;
            return definition.Index;
        }

        public InstanceDefinition Find(string instanceDefinitionName)
        {
            lock (m_definitions) return FindLive(instanceDefinitionName);
        }

        public InstanceDefinition FindId(Guid id)
        {
            InstanceDefinition definition = FindIdIncludingDeleted(id);
            return definition != null && !definition.IsDeleted ? definition : null;
        }

        internal InstanceDefinition FindIdIncludingDeleted(Guid id)
        {
            lock (m_definitions) return m_definitions.FirstOrDefault(d => d.Id == id);
        }

        public InstanceDefinition[] GetList(bool ignoreDeleted)
        {
            lock (m_definitions) return m_definitions.Where(d => !ignoreDeleted || !d.IsDeleted).ToArray();
        }

        /// <summary>
        /// Deletes a definition. A definition still placed somewhere is kept unless <paramref name="ignoreReferences"/>
        /// is set, in which case its instances in the model are deleted with it.
        /// </summary>
        public bool Delete(int idefIndex, bool ignoreReferences, bool quiet)
        {
            InstanceDefinition definition = this[idefIndex];
            if (definition == null || definition.IsDeleted) return false;
            InstanceObject[] references = definition.GetReferences(1);
            if (references.Length > 0)
            {
                if (!ignoreReferences) return false;
                foreach (InstanceObject reference in references.Where(r => !r.IsInstanceDefinitionGeometry))
                    Document.Objects.Delete(reference, quiet, true);
            }
            definition.IsDeleted = true;
            Document.Modified = true;
            return true;
        }

        public IEnumerator<InstanceDefinition> GetEnumerator() => ((IEnumerable<InstanceDefinition>)GetList(true)).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        internal void AddRestored(InstanceDefinition definition)
        {
            lock (m_definitions) m_definitions.Add(definition);
        }

        /// <summary>Scales the geometry of every definition (model unit change with scaling).</summary>
        internal void ScaleAll(Transform scale, Transform inverse)
        {
            foreach (InstanceDefinition definition in GetList(false))
            {
                foreach (RhinoObject item in definition.GetObjects())
                {
                    if (item.Geometry is InstanceReferenceGeometry nested)
                        item.Geometry = ObjectTable.Conjugate(nested, scale, inverse);
                    else
                        item.Geometry?.Transform(scale);
                }
            }
        }

        private InstanceDefinition FindLive(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            return m_definitions.FirstOrDefault(d => !d.IsDeleted && string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase));
        }
    }
}
