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

        /// <summary>
        /// The parent argument is dropped in this stub, so the collection knows no owner. The
        /// platform's collection keeps it as the collection's parent.
        /// </summary>
        public DynamicObjectCollection(DynamicObjectType itemType, object parent = null)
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

        /// <summary>The properties an object of this type holds.</summary>
        public List<DynamicProperty> Properties { get; } = new List<DynamicProperty>();

        public DynamicSimpleProperty RegisterSimpleProperty(string name, System.Type propertyType)
        {
            var property = new DynamicSimpleProperty(name, propertyType);
            Properties.Add(property);
            return property;
        }

        public object CreateInstance()
        {
            return new Kingdee.BOS.Orm.DataEntity.DynamicObject(this);
        }
    }
}

namespace Kingdee.BOS.Orm.Metadata.DataEntity
{
    public class DynamicProperty
    {
        public DynamicProperty(string name, System.Type propertyType)
        {
            Name = name;
            PropertyType = propertyType;
        }

        public string Name { get; private set; }
        public System.Type PropertyType { get; private set; }
    }

    public interface ISimpleProperty
    {
        string Name { get; }
        void SetValueFast(Kingdee.BOS.Orm.DataEntity.DynamicObject dataEntity, object value);
    }

    /// <summary>A property of a plain value; a stored value is converted to the property's type.</summary>
    public class DynamicSimpleProperty : DynamicProperty, ISimpleProperty
    {
        public DynamicSimpleProperty(string name, System.Type propertyType) : base(name, propertyType)
        {
        }

        public void SetValueFast(Kingdee.BOS.Orm.DataEntity.DynamicObject dataEntity, object value)
        {
            dataEntity[Name] = value == null || value is System.DBNull
                ? (PropertyType.IsValueType ? System.Activator.CreateInstance(PropertyType) : null)
                : Kingdee.BOS.App.Data.DbValue.ChangeType(value, PropertyType);
        }
    }
}

namespace Kingdee.BOS.Orm
{
    using Kingdee.BOS.Orm.DataEntity;

    public static class OrmUtils
    {
        /// <summary>A copy of the object's values (entries copied too when deep).</summary>
        public static object Clone(DynamicObject source, bool onlyDbProperty, bool deep)
        {
            // onlyDbProperty is never read in this stub, so every stored value is copied. The
            // platform's clone keeps to the database-backed properties when that flag is true.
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

namespace Kingdee.BOS.Orm.DataEntity
{
    /// <summary>The same helper as Kingdee.BOS.Orm.OrmUtils, under the namespace some callers import.</summary>
    public static class OrmUtils
    {
        public static object Clone(DynamicObject source, bool onlyDbProperty, bool deep)
        {
            return Kingdee.BOS.Orm.OrmUtils.Clone(source, onlyDbProperty, deep);
        }
    }
}
