// Stand-in for the platform ORM's dynamic entities: property bags read and written by name (any
// case) or by position.
using System;
using System.Collections.Generic;
using Kingdee.BOS.Orm.Metadata.DataEntity;

namespace Kingdee.BOS.Orm.DataEntity
{
    public class DynamicObject
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        private readonly List<string> names = new List<string>();

        public DynamicObject()
        {
        }

        public DynamicObject(DynamicObjectType type)
        {
            DynamicObjectType = type;
            foreach (var entry in type.Entries)
            {
                this[entry.Name] = new DynamicObjectCollection(entry, this);
            }
        }

        public DynamicObjectType DynamicObjectType { get; private set; }

        public object this[string name]
        {
            get
            {
                object value;
                values.TryGetValue(name, out value);
                return value;
            }
            set
            {
                if (!values.ContainsKey(name))
                {
                    names.Add(name);
                }
                values[name] = value;
            }
        }

        public object this[int index]
        {
            get { return values[names[index]]; }
        }

        public bool Contains(string name)
        {
            return values.ContainsKey(name);
        }

        public IList<string> PropertyNames
        {
            get { return names; }
        }
    }

    public class DynamicObjectCollection : List<DynamicObject>
    {
        public DynamicObjectCollection()
        {
        }

        public DynamicObjectCollection(IEnumerable<DynamicObject> items) : base(items)
        {
        }

        public DynamicObjectCollection(DynamicObjectType itemType, object parent)
        {
            DynamicCollectionItemPropertyType = itemType;
        }

        /// <summary>The type of the collection's items (an entry's type).</summary>
        public DynamicObjectType DynamicCollectionItemPropertyType { get; private set; }
    }

    public class LocaleValue : Dictionary<int, string>
    {
        public LocaleValue()
        {
        }

        public LocaleValue(string value, int localeId)
        {
            this[localeId] = value;
        }
    }
}

namespace Kingdee.BOS.Orm.Metadata.DataEntity
{
    using System.Collections.Generic;

    /// <summary>The type of a form's dynamic entity: the form it belongs to.</summary>
    public class DynamicObjectType
    {
        public DynamicObjectType(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }

        /// <summary>The types of the entries (child collections) an object of this type holds.</summary>
        public List<DynamicObjectType> Entries { get; } = new List<DynamicObjectType>();

        public object CreateInstance()
        {
            return new Kingdee.BOS.Orm.DataEntity.DynamicObject(this);
        }
    }
}

namespace Kingdee.BOS.Orm.DataEntity
{
    public static class OrmUtils
    {
        /// <summary>A copy of the object's values (entries copied too when deep).</summary>
        public static object Clone(DynamicObject source, bool onlyDbProperty, bool deep)
        {
            var copy = source.DynamicObjectType == null ? new DynamicObject() : new DynamicObject(source.DynamicObjectType);
            foreach (var name in source.PropertyNames)
            {
                var entries = source[name] as DynamicObjectCollection;
                copy[name] = entries != null && deep
                    ? new DynamicObjectCollection(entries.ConvertAll(e => (DynamicObject)Clone(e, onlyDbProperty, true)))
                    : source[name];
            }
            return copy;
        }
    }
}
