// Stand-in for the host platform's session types (context, exceptions, attributes, SQL parameters).
// The platform itself can't be had; these carry only what the service layer reads.
using System;
using System.Collections.Generic;
using System.Data;

namespace Kingdee.BOS
{
    public enum ClientType
    {
        Form = 1,
        Html = 2,
    }

    public enum DatabaseType
    {
        MS_SQL_Server = 1,
        MsSqlServer = 1,
        Oracle = 2,
    }

    [Serializable]
    public class OrganizationInfo
    {
        public long ID { get; set; }
        public string Name { get; set; }
    }

    [Serializable]
    public class LocaleInfo
    {
        public int LCID { get; set; } = 2052;
    }

    /// <summary>One user's session on one database; serializable, as schemes store it.</summary>
    [Serializable]
    public class Context
    {
        public long UserId { get; set; }
        public string UserName { get; set; }
        public string ComputerName { get; set; } = Environment.MachineName;
        /// <summary>Names the database; DataCenter maps it to its SQLite file.</summary>
        public string DBId { get; set; }
        public string ContextId { get; set; } = Guid.NewGuid().ToString();
        /// <summary>The session's token, which links handed out to the user carry.</summary>
        public string UserToken { get; set; } = Guid.NewGuid().ToString("N");
        public ClientType ClientType { get; set; } = ClientType.Form;
        public DatabaseType DatabaseType { get; set; } = DatabaseType.MS_SQL_Server;
        public OrganizationInfo CurrentOrganizationInfo { get; set; } = new OrganizationInfo();
        public LocaleInfo UserLocale { get; set; } = new LocaleInfo();
        public LocaleInfo LogLocale { get; set; }

        /// <summary>The cache area of the session's database.</summary>
        public string GetAreaCacheKey()
        {
            return DBId;
        }
    }

    /// <summary>The data centres the host knows: database id to SQLite file.</summary>
    public static class DataCenter
    {
        private static readonly Dictionary<string, string> files = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public static void Register(string dbId, string filePath)
        {
            lock (files)
            {
                files[dbId] = filePath;
            }
        }

        public static string GetFile(string dbId)
        {
            lock (files)
            {
                string path;
                if (dbId == null || !files.TryGetValue(dbId, out path))
                {
                    throw new InvalidOperationException("Unknown database: " + dbId);
                }
                return path;
            }
        }
    }

    public class KDSContext
    {
        public string SubSystemName { get; set; }

        /// <summary>True for the consolidation subsystem's calls.</summary>
        public bool IsFromCR
        {
            get { return string.Equals(SubSystemName, "CR", StringComparison.OrdinalIgnoreCase); }
        }

        public Dictionary<string, object> CustomParams { get; set; } = new Dictionary<string, object>();
    }

    public class KDException : Exception
    {
        public string Code { get; private set; }

        public KDException(string code, string message) : base(message)
        {
            Code = code;
        }

        public KDException(string code, string message, Exception inner) : base(message, inner)
        {
            Code = code;
        }

        public KDException(string code, string message, Exception inner, bool isBusiness) : base(message, inner)
        {
            Code = code;
        }
    }

    public class KDExceptionDatabase : KDException
    {
        public string Sql { get; private set; }

        public KDExceptionDatabase(string code, string sql, string message) : base(code, message)
        {
            Sql = sql;
        }
    }

    public class KDBusinessException : KDException
    {
        public KDBusinessException(string code, string message) : base(code, message)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class HotUpdateAttribute : Attribute
    {
    }

    public enum KDDbType
    {
        String,
        AnsiString,
        AnsiStringFixedLength,
        Int16,
        Int32,
        Int64,
        Decimal,
        Date,
        DateTime,
        Binary,
        Boolean,
        udt_inttable,
        udt_stringtable,
        udt_nvarchartable,
        udt_varchartable,
        udt_guid_table,
        Udt_IdSkip,
        Udt,
        Udt_ID,
        Udt_String,
        Int64Array,
    }

    public class SqlParam
    {
        public string Name { get; set; }
        public KDDbType KDDbType { get; set; }
        public object Value { get; set; }

        public SqlParam(string name, KDDbType dbType, object value)
        {
            Name = name;
            KDDbType = dbType;
            Value = value;
        }

        public SqlParam(string name, DbType dbType, object value)
        {
            Name = name;
            KDDbType = dbType == DbType.String || dbType == DbType.AnsiString ? KDDbType.String : KDDbType.Int64;
            Value = value;
        }
    }

    public class SqlObject
    {
        public string Sql { get; set; }
        public List<SqlParam> Param { get; set; }

        public SqlObject(string sql, List<SqlParam> param)
        {
            Sql = sql;
            Param = param;
        }

        public SqlObject(string sql, SqlParam param) : this(sql, new List<SqlParam> { param })
        {
        }
    }
}

namespace Kingdee.BOS.Resource
{
    public enum SubSystemType
    {
        BOS,
        FIN,
        FORM,
        GL,
        KDS,
        KDSSERVICE,
        CR,
        REPORT,
        STM,
    }
}
