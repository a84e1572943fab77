// Stand-in for Rhino's RhinoCommon: CommonObject and ArchivableDictionary.
using System.Collections.Generic;

namespace Rhino.Runtime
{
    public abstract class CommonObject
    {
        private Rhino.Collections.ArchivableDictionary _userDictionary;

        /// <summary>
        /// Always true in this stub, whereas RhinoCommon's IsValid asks the underlying native
        /// object.
        /// </summary>
        public virtual bool IsValid => true;

        public Rhino.Collections.ArchivableDictionary UserDictionary => _userDictionary ?? (_userDictionary = new Rhino.Collections.ArchivableDictionary());

        /// <summary>Gives this object its own copy of the source's user dictionary (used by duplicates).</summary>
        internal void CopyUserDictionaryFrom(CommonObject source)
        {
            _userDictionary = source._userDictionary == null ? null : new Rhino.Collections.ArchivableDictionary(source._userDictionary);
        }
    }
}

namespace Rhino.Collections
{
    public class ArchivableDictionary
    {
        private readonly Dictionary<string, object> _items;

        public ArchivableDictionary()
        {
            _items = new Dictionary<string, object>();
        }

        internal ArchivableDictionary(ArchivableDictionary source)
        {
            _items = new Dictionary<string, object>(source._items);
        }

        public object this[string key] => _items.TryGetValue(key, out object value) ? value : null;

        public bool ContainsKey(string key)
        {
            return _items.ContainsKey(key);
        }

        public bool Set(string key, string val)
        {
            if (key == null)
            {
                return false;
            }
            _items[key] = val;
            return true;
        }
    }
}
