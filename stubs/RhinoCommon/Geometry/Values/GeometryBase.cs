// Stand-in for Rhino's RhinoCommon: GeometryBase, the base of every geometry object.
using System.Collections.Generic;

namespace Rhino.Geometry
{
    public abstract class GeometryBase : Rhino.Runtime.CommonObject
    {
        private Dictionary<string, string> _userStrings;

        public virtual Rhino.DocObjects.ObjectType ObjectType => default(Rhino.DocObjects.ObjectType);

        /// <summary>
        /// The base returns false, so in this stub a type that does not override Transform cannot
        /// be moved, and GetBoundingBox with a transform or a plane then gives Empty; in
        /// RhinoCommon every geometry type can be transformed.
        /// </summary>
        public virtual bool Transform(Transform xform)
        {
            return false;
        }

        public virtual GeometryBase Duplicate()
        {
            var copy = (GeometryBase)MemberwiseClone();
            copy.CopyUserDataFrom(this);
            return copy;
        }

        /// <summary>Gives this object its own copy of the source's user strings and dictionary; overrides of Duplicate call it.</summary>
        protected internal void CopyUserDataFrom(GeometryBase source)
        {
            _userStrings = source._userStrings == null ? null : new Dictionary<string, string>(source._userStrings);
            CopyUserDictionaryFrom(source);
        }

        public virtual BoundingBox GetBoundingBox(bool accurate)
        {
            return BoundingBox.Empty;
        }

        public BoundingBox GetBoundingBox(Transform xform)
        {
            GeometryBase copy = Duplicate();
            return copy != null && copy.Transform(xform) ? copy.GetBoundingBox(true) : BoundingBox.Empty;
        }

        /// <summary>The box around this geometry in the plane's coordinates.</summary>
        public BoundingBox GetBoundingBox(Plane plane)
        {
            return plane.IsValid ? GetBoundingBox(Rhino.Geometry.Transform.PlaneToPlane(plane, Plane.WorldXY)) : BoundingBox.Empty;
        }

        public bool Translate(Vector3d translationVector)
        {
            return Transform(Rhino.Geometry.Transform.Translation(translationVector));
        }

        public bool Translate(double x, double y, double z)
        {
            return Transform(Rhino.Geometry.Transform.Translation(x, y, z));
        }

        public string GetUserString(string key)
        {
            return key != null && _userStrings != null && _userStrings.TryGetValue(key, out string value) ? value : null;
        }

        public bool SetUserString(string key, string value)
        {
            if (string.IsNullOrEmpty(key))
            {
                return false;
            }
            _userStrings = _userStrings ?? new Dictionary<string, string>();
            if (value == null)
            {
                _userStrings.Remove(key);
            }
            else
            {
                _userStrings[key] = value;
            }
            return true;
        }
    }
}
