// Stand-in for the platform's temp-table definitions: a table's columns with their database
// types, lengths, nullability and defaults, written out as SQLite column definitions.
using System.Collections.Generic;
using System.Globalization;

namespace Kingdee.BOS.App.Data.Object
{
    public enum KSQLDataType
    {
        Int,
        TinyInt,
        NVarChar,
        Numeric,
    }

    public class KDTempTable
    {
        public List<KDColumn> Columns { get; } = new List<KDColumn>();

        public void AddCol(KDColumn column)
        {
            Columns.Add(column);
        }
    }

    public class KDColumn
    {
        public KDColumn(string name, KSQLDataType type, bool nullable, KDDefault defaultValue)
            : this(name, type, 0, 0, nullable, defaultValue)
        {
        }

        public KDColumn(string name, KSQLDataType type, int length, int scale, bool nullable, KDDefault defaultValue)
        {
            Name = name;
            Type = type;
            Length = length;
            Scale = scale;
            Nullable = nullable;
            Default = defaultValue;
        }

        public string Name { get; }
        public KSQLDataType Type { get; }
        public int Length { get; }
        public int Scale { get; }
        public bool Nullable { get; }
        public KDDefault Default { get; }

        internal string ToSql()
        {
            string type;
            switch (Type)
            {
                case KSQLDataType.NVarChar:
                    type = string.Format(CultureInfo.InvariantCulture, "NVARCHAR({0})", Length);
                    break;
                case KSQLDataType.Numeric:
                    type = string.Format(CultureInfo.InvariantCulture, "DECIMAL({0},{1})", Length, Scale);
                    break;
                default:
                    type = Type.ToString().ToUpperInvariant();
                    break;
            }
            return Name + " " + type + (Nullable ? "" : " NOT NULL") + (Default == null ? "" : " DEFAULT " + Default.ToSql());
        }
    }

    public class KDDefault
    {
        public KDDefault(KSQLDataType type, string value)
        {
            Type = type;
            Value = value;
        }

        public KSQLDataType Type { get; }
        public string Value { get; }

        internal string ToSql()
        {
            return Type == KSQLDataType.NVarChar ? "'" + Value.Replace("'", "''") + "'" : Value;
        }
    }
}
