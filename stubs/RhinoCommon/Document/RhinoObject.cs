// Stand-in for Rhino's RhinoCommon: document objects, their attributes and object references.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Drawing;
using Rhino.Geometry;

namespace Rhino.DocObjects
{
    /// <summary>
    /// Only some of RhinoCommon's ObjectType members are declared here; filters such as ClipPlane,
    /// Phantom and the sub-object filters are absent.
    /// </summary>
    [Flags]
    public enum ObjectType : uint
    {
        None = 0,
        Point = 1,
        PointSet = 2,
        Curve = 4,
        Surface = 8,
        Brep = 0x10,
        Mesh = 0x20,
        Light = 0x100,
        Annotation = 0x200,
        InstanceDefinition = 0x800,
        InstanceReference = 0x1000,
        TextDot = 0x2000,
        Grip = 0x4000,
        Detail = 0x8000,
        Hatch = 0x10000,
        SubD = 0x40000,
        Extrusion = 0x40000000,
        AnyObject = 0xFFFFFFFF
    }

    public enum ObjectMode
    {
        Normal = 0,
        Hidden = 1,
        Locked = 2,
        InstanceDefinitionObject = 3
    }

    public enum ObjectColorSource
    {
        ColorFromLayer = 0,
        ColorFromObject = 1,
        ColorFromMaterial = 2,
        ColorFromParent = 3
    }

    public class ObjectAttributes : Rhino.Runtime.CommonObject
    {
        private Dictionary<string, string> m_userStrings = new Dictionary<string, string>();

        public Guid ObjectId { get; set; }
        public int LayerIndex { get; set; }
        public string Name { get; set; }
        public Color ObjectColor { get; set; } = Color.Black;
        public ObjectColorSource ColorSource { get; set; } = ObjectColorSource.ColorFromLayer;
        public ObjectMode Mode { get; set; } = ObjectMode.Normal;

        public bool Visible
        {
            get => Mode != ObjectMode.Hidden;
            set
            {
                if (!value) Mode = ObjectMode.Hidden;
                else if (Mode == ObjectMode.Hidden) Mode = ObjectMode.Normal;
            }
        }

        public bool SetUserString(string key, string value)
        {
            if (string.IsNullOrEmpty(key)) return false;
            if (value == null) m_userStrings.Remove(key);
            else m_userStrings[key] = value;
            return true;
        }

        public string GetUserString(string key)
        {
            return key != null && m_userStrings.TryGetValue(key, out var value) ? value : null;
        }

        public NameValueCollection GetUserStrings()
        {
            var result = new NameValueCollection();
            foreach (var pair in m_userStrings) result.Add(pair.Key, pair.Value);
            return result;
        }

        public ObjectAttributes Duplicate()
        {
            var copy = (ObjectAttributes)MemberwiseClone();
            copy.m_userStrings = new Dictionary<string, string>(m_userStrings);
            copy.CopyUserDictionaryFrom(this);
            return copy;
        }
    }

    public class RhinoObject
    {
        private ObjectAttributes m_attributes;
        private bool m_selected;

        internal RhinoObject(RhinoDoc document, GeometryBase geometry, ObjectAttributes attributes)
        {
            Document = document;
            Geometry = geometry;
            m_attributes = attributes ?? new ObjectAttributes();
        }

        public RhinoDoc Document { get; }
        public Guid Id => m_attributes.ObjectId;
        internal long Sequence { get; set; }
        public GeometryBase Geometry { get; internal set; }
        public virtual ObjectType ObjectType => Geometry?.ObjectType ?? ObjectType.None;
        public bool IsDeleted { get; internal set; }
        public bool IsValid => !IsDeleted && Geometry != null && Geometry.IsValid;
        public bool IsHidden => m_attributes.Mode == ObjectMode.Hidden;
        public bool IsLocked => m_attributes.Mode == ObjectMode.Locked;
        internal bool IsInstanceDefinitionGeometry => m_attributes.Mode == ObjectMode.InstanceDefinitionObject;

        /// <summary>The object's live attributes; setting them stores a copy (the id stays the object's).</summary>
        public ObjectAttributes Attributes
        {
            get => m_attributes;
            set
            {
                if (value == null) return;
                Guid id = Id;
                m_attributes = value.Duplicate();
                m_attributes.ObjectId = id;
                MarkModified();
            }
        }

        public string Name
        {
            get => m_attributes.Name;
            set
            {
                m_attributes.Name = value;
                MarkModified();
            }
        }

        public bool CommitChanges()
        {
            if (IsDeleted) return false;
            MarkModified();
            return true;
        }

        /// <summary>Selects or unselects the object; answers how many objects changed (0 or 1).</summary>
        public int Select(bool on)
        {
            // Only deleted, already matching and hidden objects are refused here. Locked objects
            // can still be selected, and layer locking and visibility are not checked. In
            // RhinoCommon, Select(true) on a locked object selects nothing and answers 0.
            if (IsDeleted || m_selected == on || (on && IsHidden)) return 0;
            m_selected = on;
            return 1;
        }

        /// <summary>0 when the object is not selected, 1 when it is.</summary>
        public int IsSelected(bool checkSubObjects) => m_selected && !IsDeleted ? 1 : 0;

        public override string ToString() => $"{ObjectType} {Id}";

        private void MarkModified()
        {
            if (Document != null) Document.Modified = true;
        }
    }

    public class InstanceObject : RhinoObject
    {
        internal InstanceObject(RhinoDoc document, InstanceReferenceGeometry geometry, ObjectAttributes attributes)
            : base(document, geometry, attributes)
        {
        }

        public override ObjectType ObjectType => ObjectType.InstanceReference;

        public InstanceDefinition InstanceDefinition
        {
            get
            {
                var geometry = Geometry as InstanceReferenceGeometry;
                return geometry == null ? null : Document?.InstanceDefinitions.FindIdIncludingDeleted(geometry.ParentIdefId);
            }
        }

        public Transform InstanceXform => (Geometry as InstanceReferenceGeometry)?.Xform ?? Transform.Identity;
    }

    public class ObjRef
    {
        private readonly RhinoDoc m_document;

        public ObjRef(RhinoDoc doc, Guid id)
        {
            m_document = doc;
            ObjectId = id;
        }

        public ObjRef(RhinoObject rhinoObject)
        {
            m_document = rhinoObject?.Document;
            ObjectId = rhinoObject?.Id ?? Guid.Empty;
        }

        public Guid ObjectId { get; }

        public RhinoObject Object() => m_document?.Objects.FindId(ObjectId);

        public GeometryBase Geometry() => Object()?.Geometry;

        /// <summary>The referenced Brep; an extrusion answers with its Brep form.</summary>
        public Brep Brep()
        {
            GeometryBase geometry = Geometry();
            return geometry as Brep ?? (geometry as Extrusion)?.ToBrep();
        }
    }

    public class ObjectEnumeratorSettings
    {
        public ObjectType ObjectTypeFilter { get; set; } = ObjectType.AnyObject;
        public bool NormalObjects { get; set; } = true;
        public bool LockedObjects { get; set; } = true;
        public bool HiddenObjects { get; set; }
        public bool ActiveObjects { get; set; } = true;
        public bool IncludeLights { get; set; }
        public bool IncludeGrips { get; set; }
        public bool VisibleFilter { get; set; }
        public bool SelectedObjectsFilter { get; set; }
    }

    public class RhinoReplaceObjectEventArgs : EventArgs
    {
        internal RhinoReplaceObjectEventArgs(RhinoDoc document, RhinoObject oldObject, RhinoObject newObject)
        {
            Document = document;
            OldRhinoObject = oldObject;
            NewRhinoObject = newObject;
        }

        public RhinoDoc Document { get; }
        public RhinoObject OldRhinoObject { get; }
        public RhinoObject NewRhinoObject { get; }
    }
}

namespace Rhino.Geometry
{
    /// <summary>The geometry of a block instance: the definition it places and the placing transform.</summary>
    public class InstanceReferenceGeometry : GeometryBase
    {
        private readonly RhinoDoc m_document;

        public InstanceReferenceGeometry(Guid instanceDefinitionId, Transform transform)
            : this(null, instanceDefinitionId, transform)
        {
        }

        internal InstanceReferenceGeometry(RhinoDoc document, Guid instanceDefinitionId, Transform transform)
        {
            m_document = document;
            ParentIdefId = instanceDefinitionId;
            Xform = transform;
        }

        internal RhinoDoc Document => m_document;
        public Guid ParentIdefId { get; }
        public Transform Xform { get; private set; }

        public override Rhino.DocObjects.ObjectType ObjectType => Rhino.DocObjects.ObjectType.InstanceReference;

        public override bool Transform(Transform xform)
        {
            Xform = xform * Xform;
            return true;
        }

        public override GeometryBase Duplicate() => new InstanceReferenceGeometry(m_document, ParentIdefId, Xform);

        /// <summary>Box of the definition's geometry placed by the instance transform.</summary>
        public override BoundingBox GetBoundingBox(bool accurate)
        {
            var definition = (m_document ?? RhinoDoc.ActiveDoc)?.InstanceDefinitions.FindIdIncludingDeleted(ParentIdefId);
            BoundingBox box = BoundingBox.Empty;
            if (definition == null) return box;
            foreach (GeometryBase geometry in definition.Geometry)
            {
                GeometryBase placed = geometry.Duplicate();
                if (placed == null || !placed.Transform(Xform)) continue;
                BoundingBox part = placed.GetBoundingBox(accurate);
                if (part.IsValid) box = box.IsValid ? BoundingBox.Union(box, part) : part;
            }
            return box;
        }
    }
}
