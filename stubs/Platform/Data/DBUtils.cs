// Stand-in for the platform's database layer on SQLite (Mono.Data.Sqlite). The given SQL is
// rewritten by SqlDialect; names are case-insensitive, results are read into memory.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Kingdee.BOS.Orm.DataEntity;
using Mono.Data.Sqlite;

namespace Kingdee.BOS.App.Data
{
    public static class DBUtils
    {
        private static readonly Dictionary<string, SqliteConnection> connections = new Dictionary<string, SqliteConnection>(StringComparer.OrdinalIgnoreCase);

        internal static SqliteConnection GetConnection(Context ctx)
        {
            lock (connections)
            {
                string file = DataCenter.GetFile(ctx.DBId);
                SqliteConnection conn;
                if (!connections.TryGetValue(file, out conn))
                {
                    conn = new SqliteConnection("Data Source=" + file + ";Version=3;");
                    conn.Open();
                    connections[file] = conn;
                }
                KDTransactionScope.Enlist(conn);
                return conn;
            }
        }

        /// <summary>Closes every connection (the host's shutdown; tests call it between databases).</summary>
        public static void CloseAll()
        {
            lock (connections)
            {
                foreach (var conn in connections.Values)
                {
                    conn.Dispose();
                }
                connections.Clear();
            }
        }

        private static DataTable Query(Context ctx, string sql, IEnumerable<SqlParam> paramList)
        {
            var conn = GetConnection(ctx);
            lock (conn)
            {
                DataTable table = null;
                foreach (var statement in SqlDialect.Translate(sql))
                {
                    using (var cmd = CreateCommand(conn, statement, paramList))
                    using (var reader = cmd.ExecuteReader())
                    {
                        table = Load(reader);
                    }
                }
                return table;
            }
        }

        private static int NonQuery(Context ctx, string sql, IEnumerable<SqlParam> paramList)
        {
            var conn = GetConnection(ctx);
            lock (conn)
            {
                int count = 0;
                foreach (var statement in SqlDialect.Translate(sql))
                {
                    using (var cmd = CreateCommand(conn, statement, paramList))
                    {
                        count += cmd.ExecuteNonQuery();
                    }
                }
                return count;
            }
        }

        private static SqliteCommand CreateCommand(SqliteConnection conn, string sql, IEnumerable<SqlParam> paramList)
        {
            var cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            var given = (paramList ?? Enumerable.Empty<SqlParam>()).Where(p => p != null).ToList();
            var bound = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Match m in Regex.Matches(StripLiterals(sql), @"@\w+"))
            {
                if (!bound.Add(m.Value))
                {
                    continue;
                }
                var p = given.FirstOrDefault(g => string.Equals(g.Name.TrimStart('@'), m.Value.Substring(1), StringComparison.OrdinalIgnoreCase));
                // A parameter name in the SQL with no matching SqlParam is left unbound, and
                // SQLite reads an unbound parameter as NULL. On SQL Server the same statement
                // would fail with an undeclared variable instead.
                if (p != null)
                {
                    cmd.Parameters.Add(new SqliteParameter(m.Value, ToDbValue(p.Value)));
                }
            }
            return cmd;
        }

        private static string StripLiterals(string sql)
        {
            return Regex.Replace(sql, "'[^']*'", "''");
        }

        private static object ToDbValue(object value)
        {
            if (value == null || value is DBNull)
            {
                return DBNull.Value;
            }
            if (value is bool)
            {
                return (bool)value ? "1" : "0";
            }
            if (value is Guid)
            {
                return value.ToString();
            }
            if (value is Enum)
            {
                return Convert.ToInt64(value);
            }
            if (value is DateTime)
            {
                return ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            }
            if (value is byte[] || value is string)
            {
                return value;
            }
            if (value is char)
            {
                return value.ToString();
            }
            var items = value as IEnumerable;
            if (items != null)
            {
                var json = new StringBuilder("[");
                foreach (var item in items)
                {
                    if (json.Length > 1)
                    {
                        json.Append(',');
                    }
                    if (item is string || item is Guid)
                    {
                        json.Append('"').Append(item.ToString().Replace("\\", "\\\\").Replace("\"", "\\\"")).Append('"');
                    }
                    else
                    {
                        json.Append(Convert.ToString(item, CultureInfo.InvariantCulture));
                    }
                }
                return json.Append(']').ToString();
            }
            return value;
        }

        private static DataTable Load(IDataReader reader)
        {
            var table = new DataTable();
            for (int i = 0; i < reader.FieldCount; i++)
            {
                string name = reader.GetName(i);
                string unique = name;
                for (int n = 1; table.Columns.Contains(unique); n++)
                {
                    unique = name + n;
                }
                table.Columns.Add(unique, typeof(object));
            }
            while (reader.Read())
            {
                var values = new object[reader.FieldCount];
                for (int i = 0; i < values.Length; i++)
                {
                    values[i] = reader.IsDBNull(i) ? DBNull.Value : ReadValue(reader, i);
                }
                table.Rows.Add(values);
            }
            return table;
        }

        private static object ReadValue(IDataReader reader, int i)
        {
            try
            {
                return reader.GetValue(i);
            }
            catch (FormatException)
            {
                // A declared type the stored text does not fit (e.g. a date column): keep the text.
                return reader.GetString(i);
            }
        }

        public static T ExecuteScalar<T>(Context ctx, string sql, T defaultValue, params SqlParam[] paramList)
        {
            var table = Query(ctx, sql, paramList);
            if (table == null || table.Rows.Count == 0 || table.Columns.Count == 0)
            {
                return defaultValue;
            }
            return DbValue.To(table.Rows[0][0], defaultValue);
        }

        public static T ExecuteScalar<T>(Context ctx, string sql)
        {
            return ExecuteScalar(ctx, sql, default(T));
        }

        public static object ExecuteScalar(Context ctx, string sql, List<SqlParam> paramList)
        {
            var table = Query(ctx, sql, paramList);
            if (table == null || table.Rows.Count == 0 || table.Columns.Count == 0 || table.Rows[0][0] is DBNull)
            {
                return null;
            }
            return table.Rows[0][0];
        }

        public static IDataReader ExecuteReader(Context ctx, string sql)
        {
            return new RecordReader(Query(ctx, sql, null));
        }

        public static IDataReader ExecuteReader(Context ctx, string sql, List<SqlParam> paramList)
        {
            return new RecordReader(Query(ctx, sql, paramList));
        }

        public static IDataReader ExecuteReader(Context ctx, string sql, params SqlParam[] paramList)
        {
            return new RecordReader(Query(ctx, sql, paramList));
        }

        public static IEnumerable<IDataRecord> ExecuteEnumerable(Context ctx, string sql)
        {
            return ExecuteEnumerable(ctx, sql, CommandType.Text);
        }

        /// <summary>
        /// cmdType is ignored in this stub, so a stored procedure name would be run as plain SQL
        /// text. The platform passes the command type on to the command.
        /// </summary>
        public static IEnumerable<IDataRecord> ExecuteEnumerable(Context ctx, string sql, CommandType cmdType, params SqlParam[] paramList)
        {
            var table = Query(ctx, sql, paramList);
            return table.Rows.Cast<DataRow>().Select(r => (IDataRecord)new DataRowRecord(r)).ToList();
        }

        /// <summary>
        /// transaction, type and cmdType are ignored in this stub. Every call runs as SQL text on
        /// the shared connection and yields untyped objects. The platform runs the statement in the
        /// given transaction and as the given command type.
        /// </summary>
        public static DynamicObjectCollection ExecuteDynamicObject(Context ctx, string sql, object transaction = null, object type = null, CommandType cmdType = CommandType.Text, params SqlParam[] paramList)
        {
            var table = Query(ctx, sql, paramList);
            var result = new DynamicObjectCollection();
            foreach (DataRow row in table.Rows)
            {
                var obj = new DynamicObject();
                foreach (DataColumn col in table.Columns)
                {
                    obj[col.ColumnName] = row[col] is DBNull ? null : row[col];
                }
                result.Add(obj);
            }
            return result;
        }

        public static DataSet ExecuteDataSet(Context ctx, string sql, List<SqlParam> paramList)
        {
            var set = new DataSet();
            set.Tables.Add(Query(ctx, sql, paramList));
            return set;
        }

        public static DataSet ExecuteDataSet(Context ctx, string sql, params SqlParam[] paramList)
        {
            return ExecuteDataSet(ctx, sql, paramList.ToList());
        }

        public static int Execute(Context ctx, string sql)
        {
            return NonQuery(ctx, sql, null);
        }

        public static int Execute(Context ctx, string sql, List<SqlParam> paramList)
        {
            return NonQuery(ctx, sql, paramList);
        }

        public static int Execute(Context ctx, string sql, params SqlParam[] paramList)
        {
            return NonQuery(ctx, sql, paramList);
        }

        /// <summary>
        /// The timeout is ignored in this stub, so a statement runs without any time limit. The
        /// platform applies the timeout to the command.
        /// </summary>
        public static int ExecuteWithTime(Context ctx, string sql, IEnumerable<SqlParam> paramList, int timeout)
        {
            return NonQuery(ctx, sql, paramList);
        }

        /// <summary>
        /// batchSize is ignored in this stub: each statement is run on its own, one after another.
        /// The platform groups the statements into batches of that size.
        /// </summary>
        public static void ExecuteBatch(Context ctx, List<string> sqlList, int batchSize)
        {
            foreach (var sql in sqlList)
            {
                NonQuery(ctx, sql, null);
            }
        }

        public static void ExecuteBatch(Context ctx, List<SqlObject> sqlList)
        {
            foreach (var sql in sqlList)
            {
                NonQuery(ctx, sql.Sql, sql.Param);
            }
        }

        /// <summary>Creates the table when createSql is given, then inserts the rows into dt.TableName.</summary>
        public static void BulkInserts(Context ctx, string insertSql, string createSql, DataTable dt)
        {
            if (!string.IsNullOrWhiteSpace(createSql))
            {
                NonQuery(ctx, createSql, null);
            }
            var columns = dt.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToList();
            string sql = string.Format("INSERT INTO {0} ({1}) VALUES ({2})", dt.TableName, string.Join(",", columns), string.Join(",", columns.Select(c => "@" + c)));
            foreach (DataRow row in dt.Rows)
            {
                NonQuery(ctx, sql, columns.Select(c => new SqlParam(c, KDDbType.String, row[c] is DBNull ? null : row[c])));
            }
        }

        public static void BulkInserts(Context ctx, DataTable dt)
        {
            BulkInserts(ctx, string.Empty, string.Empty, dt);
        }

        /// <summary>Creates a table for this session from a column list "( ... )"; its name starts with the prefix.</summary>
        public static string CreateSessionTemplateTable(Context ctx, string prefix, string fields)
        {
            string name = prefix + "_" + Guid.NewGuid().ToString("N").Substring(0, 8).ToUpperInvariant();
            NonQuery(ctx, "CREATE TABLE " + name + " " + fields, null);
            return name;
        }

        public static void CreateSessionTemplateTableIndex(Context ctx, string sql)
        {
            NonQuery(ctx, Regex.Replace(sql, @"CREATE\s+INDEX\s+(\w+)", m => m.Value + "_" + Guid.NewGuid().ToString("N").Substring(0, 8), RegexOptions.IgnoreCase), null);
        }

        public static void DropSessionTemplateTable(Context ctx, string tableName)
        {
            if (!string.IsNullOrWhiteSpace(tableName))
            {
                NonQuery(ctx, "DROP TABLE IF EXISTS " + tableName, null);
            }
        }

        /// <summary>Creates a temp table of the session (it lives on the connection) from its column definitions.</summary>
        public static string CreateDynamicSessionTempTable(Context ctx, Kingdee.BOS.App.Data.Object.KDTempTable table)
        {
            string name = "TMP" + Guid.NewGuid().ToString("N").Substring(0, 24).ToUpperInvariant();
            NonQuery(ctx, "CREATE TEMP TABLE " + name + " (" + string.Join(", ", table.Columns.Select(c => c.ToSql())) + ")", null);
            return name;
        }

        public static void DropDynamicSessionTemplateTable(Context ctx, string tableName)
        {
            DropSessionTemplateTable(ctx, tableName);
        }

        public static bool IsExistTableField(Context ctx, string tableName, string fieldName)
        {
            var table = Query(ctx, "PRAGMA table_info(" + tableName + ")", null);
            return table.Rows.Cast<DataRow>().Any(r => string.Equals(Convert.ToString(r["name"]), fieldName, StringComparison.OrdinalIgnoreCase));
        }
    }

    public static class DataManagerUtils
    {
        /// <summary>The number of statements sent to the database at once.</summary>
        public static int GetBatchSize(Kingdee.BOS.Orm.OperateOption option)
        {
            return 1000;
        }
    }

    /// <summary>A database session: its tables live on the connection of the context, so it holds nothing of its own.</summary>
    public class SessionScope : IDisposable
    {
        public void Dispose()
        {
        }
    }

    /// <summary>A result read row by row; the typed getters convert the stored value as the platform's reader does.</summary>
    internal class RecordReader : IDataReader
    {
        private readonly DataTable table;
        private int index = -1;

        public RecordReader(DataTable table)
        {
            this.table = table;
        }

        private DataRowRecord Row { get { return new DataRowRecord(table.Rows[index]); } }

        public bool Read() { return ++index < table.Rows.Count; }
        /// <summary>
        /// Query keeps only the last statement's table, and this always reports no further result.
        /// A SQL Server reader over a multi-statement batch moves through each statement's result
        /// in turn.
        /// </summary>
        public bool NextResult() { return false; }
        public int Depth { get { return 0; } }
        public bool IsClosed { get; private set; }
        public int RecordsAffected { get { return -1; } }
        public void Close() { IsClosed = true; }
        public void Dispose() { Close(); }
        public DataTable GetSchemaTable() { return table.CreateDataReader().GetSchemaTable(); }
        public int FieldCount { get { return table.Columns.Count; } }
        public string GetName(int i) { return table.Columns[i].ColumnName; }
        /// <summary>
        /// Every column is loaded as object, so this always gives typeof(object). A SQL Server
        /// reader reports each column's declared type.
        /// </summary>
        public Type GetFieldType(int i) { return table.Columns[i].DataType; }
        public string GetDataTypeName(int i) { return GetFieldType(i).Name; }
        public int GetOrdinal(string name) { return Row.GetOrdinal(name); }
        public object this[int i] { get { return Row[i]; } }
        public object this[string name] { get { return Row[name]; } }
        public object GetValue(int i) { return Row.GetValue(i); }
        public int GetValues(object[] values) { return Row.GetValues(values); }
        public bool IsDBNull(int i) { return Row.IsDBNull(i); }
        public bool GetBoolean(int i) { return Row.GetBoolean(i); }
        public byte GetByte(int i) { return Row.GetByte(i); }
        public long GetBytes(int i, long fieldOffset, byte[] buffer, int bufferoffset, int length) { return Row.GetBytes(i, fieldOffset, buffer, bufferoffset, length); }
        public char GetChar(int i) { return Row.GetChar(i); }
        public long GetChars(int i, long fieldoffset, char[] buffer, int bufferoffset, int length) { return Row.GetChars(i, fieldoffset, buffer, bufferoffset, length); }
        public IDataReader GetData(int i) { return Row.GetData(i); }
        public DateTime GetDateTime(int i) { return Row.GetDateTime(i); }
        public decimal GetDecimal(int i) { return Row.GetDecimal(i); }
        public double GetDouble(int i) { return Row.GetDouble(i); }
        public float GetFloat(int i) { return Row.GetFloat(i); }
        public Guid GetGuid(int i) { return Row.GetGuid(i); }
        public short GetInt16(int i) { return Row.GetInt16(i); }
        public int GetInt32(int i) { return Row.GetInt32(i); }
        public long GetInt64(int i) { return Row.GetInt64(i); }
        public string GetString(int i) { return Row.GetString(i); }
    }

    /// <summary>One row of a result, read as a data record.</summary>
    internal class DataRowRecord : IDataRecord
    {
        private readonly DataRow row;

        public DataRowRecord(DataRow row)
        {
            this.row = row;
        }

        public object this[int i] { get { return row[i]; } }
        public object this[string name] { get { return row[GetOrdinal(name)]; } }
        public int FieldCount { get { return row.Table.Columns.Count; } }
        public string GetName(int i) { return row.Table.Columns[i].ColumnName; }
        public int GetOrdinal(string name)
        {
            int i = row.Table.Columns.IndexOf(name);
            if (i < 0)
            {
                throw new IndexOutOfRangeException(name);
            }
            return i;
        }
        public object GetValue(int i) { return row[i]; }
        public bool IsDBNull(int i) { return row[i] is DBNull; }
        public int GetValues(object[] values) { var a = row.ItemArray; Array.Copy(a, values, Math.Min(a.Length, values.Length)); return Math.Min(a.Length, values.Length); }
        public bool GetBoolean(int i) { return DbValue.To(row[i], false); }
        public byte GetByte(int i) { return Convert.ToByte(row[i]); }
        public long GetBytes(int i, long fieldOffset, byte[] buffer, int bufferoffset, int length)
        {
            byte[] data = row[i] as byte[] ?? new byte[0];
            if (buffer == null)
            {
                return data.Length;
            }
            int n = (int)Math.Max(0, Math.Min(length, data.Length - fieldOffset));
            Array.Copy(data, fieldOffset, buffer, bufferoffset, n);
            return n;
        }
        public char GetChar(int i) { return Convert.ToChar(row[i]); }
        /// <summary>
        /// Both throw in this stub. A SQL Server reader copies the characters or returns a nested
        /// reader.
        /// </summary>
        public long GetChars(int i, long fieldoffset, char[] buffer, int bufferoffset, int length) { throw new NotSupportedException(); }
        public IDataReader GetData(int i) { throw new NotSupportedException(); }
        public string GetDataTypeName(int i) { return GetFieldType(i).Name; }
        public DateTime GetDateTime(int i) { return DbValue.To(row[i], DateTime.MinValue); }
        public decimal GetDecimal(int i) { return DbValue.To(row[i], 0m); }
        public double GetDouble(int i) { return DbValue.To(row[i], 0d); }
        /// <summary>
        /// The type comes from this row's value, so a NULL cell gives DBNull and the same column
        /// can report different types in different rows. A SQL Server reader reports the column's
        /// declared type whatever the row holds.
        /// </summary>
        public Type GetFieldType(int i) { return row[i].GetType(); }
        public float GetFloat(int i) { return DbValue.To(row[i], 0f); }
        public Guid GetGuid(int i) { return DbValue.To(row[i], Guid.Empty); }
        public short GetInt16(int i) { return DbValue.To(row[i], (short)0); }
        public int GetInt32(int i) { return DbValue.To(row[i], 0); }
        public long GetInt64(int i) { return DbValue.To(row[i], 0L); }
        public string GetString(int i) { return Convert.ToString(row[i]); }
    }

    /// <summary>Conversions the platform makes when it hands a stored value back.</summary>
    public static class DbValue
    {
        public static T To<T>(object value, T defaultValue)
        {
            if (value == null || value is DBNull)
            {
                return defaultValue;
            }
            Type type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            return (T)ChangeType(value, type);
        }

        public static object ChangeType(object value, Type type)
        {
            if (type.IsInstanceOfType(value))
            {
                return value;
            }
            string text = value as string;
            if (type == typeof(bool))
            {
                if (text != null)
                {
                    text = text.Trim();
                    return text == "1" || text.Equals("true", StringComparison.OrdinalIgnoreCase);
                }
                return Convert.ToInt64(value) != 0;
            }
            if (type == typeof(Guid))
            {
                return value is byte[] ? new Guid((byte[])value) : Guid.Parse(value.ToString());
            }
            if (type.IsEnum)
            {
                return Enum.ToObject(type, Convert.ToInt64(value));
            }
            if (type == typeof(DateTime) && text != null)
            {
                return DateTime.Parse(text, CultureInfo.InvariantCulture);
            }
            if (type == typeof(string))
            {
                return value is DateTime ? ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) : Convert.ToString(value, CultureInfo.InvariantCulture);
            }
            return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }
    }

    public static class DBReaderUtils
    {
        public static T GetValue<T>(IDataRecord record, int index)
        {
            return DbValue.To(record[index], default(T));
        }

        public static T GetValue<T>(IDataRecord record, string name)
        {
            return DbValue.To(record[name], default(T));
        }

        public static string GetString(IDataRecord record, string name)
        {
            return DbValue.To(record[name], string.Empty);
        }
    }
}
