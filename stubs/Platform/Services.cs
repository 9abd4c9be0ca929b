// Stand-ins for the platform's own services (metadata, save, view, query, DB sequences and temp
// tables, time, system parameters, permissions, operation log), each working on the SQLite
// database of the context.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Log;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Permission;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.Util;

namespace Kingdee.BOS.App.Core
{
    public class MetaDataService : IMetaDataService
    {
        /// <summary>
        /// This stub ignores isCache and builds new metadata from the form registry on every call,
        /// whereas the platform's service answers from its metadata cache when isCache is set.
        /// </summary>
        public object Load(Context ctx, string formId, bool isCache)
        {
            return new FormMetadata(FormRegistry.Get(formId));
        }
    }

    public class SaveService : ISaveService, IDeleteService
    {
        public DynamicObject[] Save(Context ctx, DynamicObject[] dataObjects)
        {
            foreach (var group in dataObjects.GroupBy(o => o.DynamicObjectType.Name))
            {
                Save(ctx, new BusinessInfo(FormRegistry.Get(group.Key)), group.ToArray(), OperateOption.Create());
            }
            return dataObjects;
        }

        /// <summary>Removes the objects and their entry rows.</summary>
        public IOperationResult Delete(Context ctx, string formId, object[] pkValues)
        {
            var form = FormRegistry.Get(formId);
            var result = new OperationResult();
            foreach (var pk in pkValues)
            {
                var key = new List<SqlParam> { new SqlParam("@PK", KDDbType.String, pk) };
                foreach (var entry in form.Entries)
                {
                    DBUtils.Execute(ctx, string.Format("DELETE FROM {0} WHERE {1}=@PK", entry.Table, entry.ParentColumn), key);
                }
                if (form.LocaleColumns.Length > 0)
                {
                    DBUtils.Execute(ctx, string.Format("DELETE FROM {0}_L WHERE {1}=@PK", form.Table, form.Pk), key);
                }
                DBUtils.Execute(ctx, string.Format("DELETE FROM {0} WHERE {1}=@PK", form.Table, form.Pk), key);
                result.OperateResult.Add(new OperateResult { PKValue = pk, SuccessStatus = true });
            }
            return result;
        }

        /// <summary>Writes each object to its form's table (and TABLE_L for language columns, entry tables for entries); a new object gets its key.</summary>
        public IOperationResult Save(Context ctx, BusinessInfo businessInfo, DynamicObject[] dataObjects, OperateOption option = null, string operationNumber = "")
        {
            var result = new OperationResult();
            foreach (var obj in dataObjects)
            {
                Write(ctx, businessInfo.Form, obj, null);
                result.SuccessDataEnity.Add(obj);
            }
            return result;
        }

        private static void Write(Context ctx, FormDef form, DynamicObject obj, SqlParam parent)
        {
            string pkProperty = obj.PropertyNames.FirstOrDefault(p => string.Equals(form.Column(p), form.Pk, StringComparison.OrdinalIgnoreCase)) ?? "Id";
            object id = obj[pkProperty];
            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(id) || id.ToString() == "0")
            {
                id = SequenceReader.Next(ctx, form.Table, 1)[0];
                obj[pkProperty] = id;
            }
            var main = new List<SqlParam> { new SqlParam(form.Pk, KDDbType.String, id) };
            var local = new List<SqlParam>();
            if (parent != null)
            {
                main.Add(new SqlParam(form.ParentColumn, KDDbType.String, parent.Value));
            }
            foreach (var property in obj.PropertyNames.Where(p => p != pkProperty && !(obj[p] is DynamicObjectCollection) && !(obj[p] is DynamicObject)))
            {
                string column = form.Column(property);
                (form.IsLocale(column) ? local : main).Add(new SqlParam(column, KDDbType.String, obj[property]));
            }
            Upsert(ctx, form.Table, main, string.Format("{0}=@{0}", form.Pk));
            if (local.Count > 0)
            {
                local.Add(new SqlParam(form.Pk, KDDbType.String, id));
                local.Add(new SqlParam("FLOCALEID", KDDbType.Int32, ctx.UserLocale.LCID));
                if (DBUtils.ExecuteScalar(ctx, string.Format("SELECT COUNT(1) FROM {0}_L WHERE {1}=@{1} AND FLOCALEID=@FLOCALEID", form.Table, form.Pk), 0, local.ToArray()) == 0)
                {
                    local.Add(new SqlParam("FPKID", KDDbType.Int64, SequenceReader.Next(ctx, form.Table + "_L", 1)[0]));
                }
                Upsert(ctx, form.Table + "_L", local, string.Format("{0}=@{0} AND FLOCALEID=@FLOCALEID", form.Pk));
            }
            foreach (var entry in form.Entries)
            {
                foreach (var item in (obj[entry.FormId] as DynamicObjectCollection) ?? new DynamicObjectCollection())
                {
                    Write(ctx, entry, item, new SqlParam(entry.ParentColumn, KDDbType.String, id));
                }
            }
        }

        private static void Upsert(Context ctx, string table, List<SqlParam> values, string key)
        {
            string update = string.Format("UPDATE {0} SET {1} WHERE {2}", table, string.Join(",", values.Select(v => v.Name + "=@" + v.Name)), key);
            if (DBUtils.Execute(ctx, update, values) == 0)
            {
                DBUtils.Execute(ctx, string.Format("INSERT INTO {0} ({1}) VALUES ({2})", table, string.Join(",", values.Select(v => v.Name)), string.Join(",", values.Select(v => "@" + v.Name))), values);
            }
        }
    }

    /// <summary>Reads whole business objects of a form (with their entries) by primary key.</summary>
    public class BusinessDataReader
    {
        private readonly Context ctx;

        public BusinessDataReader(Context ctx)
        {
            this.ctx = ctx;
        }

        public DynamicObject LoadSingle(object pk, DynamicObjectType type, bool loadReferenceData)
        {
            return Load(new[] { pk }, type, loadReferenceData).FirstOrDefault();
        }

        public DynamicObject[] Load(object[] pks, DynamicObjectType type, bool loadReferenceData)
        {
            var form = FormRegistry.Get(type.Name);
            var keys = pks.Select((pk, i) => new SqlParam("@PK" + i, KDDbType.String, pk)).ToArray();
            if (keys.Length == 0)
            {
                return new DynamicObject[0];
            }
            return Select(form, string.Format("{0} IN ({1})", form.Pk, string.Join(",", keys.Select(k => k.Name))), null, keys);
        }

        /// <summary>The form's objects whose rows meet the condition (and have a match in each joined table).</summary>
        internal DynamicObject[] Select(FormDef form, string where, string orderBy, SqlParam[] parameters, IEnumerable<ExtJoinTableDescription> joins = null)
        {
            string sql = "SELECT V.* FROM " + form.Source(ctx) + " V"
                + string.Concat((joins ?? new ExtJoinTableDescription[0]).Select(j => string.Format(" INNER JOIN {0} {1} ON V.{2}={1}.{3}", j.TableName, j.TableNameAs, form.Column(j.ScourceKey), j.FieldName)))
                + (string.IsNullOrWhiteSpace(where) ? "" : " WHERE " + where)
                + (string.IsNullOrWhiteSpace(orderBy) ? "" : " ORDER BY " + orderBy);
            return DBUtils.ExecuteDynamicObject(ctx, sql, null, null, CommandType.Text, parameters).Select(row => Read(form, row)).ToArray();
        }

        private DynamicObject Read(FormDef form, DynamicObject row)
        {
            var obj = new DynamicObject(new BusinessInfo(form).GetDynamicObjectType());
            foreach (var property in form.Properties)
            {
                Type type;
                form.Types.TryGetValue(property.Key, out type);
                obj[property.Key] = Convert(row[property.Value], type ?? typeof(string));
            }
            // A reference (X_Id) also gives the referenced object X when its key is set, as loading with reference data does.
            foreach (var key in form.Properties.Keys.Where(k => k.EndsWith("_Id", StringComparison.OrdinalIgnoreCase)).ToList())
            {
                string id = System.Convert.ToString(obj[key]);
                if (!string.IsNullOrWhiteSpace(id) && id != "0" && id != Guid.Empty.ToString())
                {
                    var reference = new DynamicObject();
                    reference["Id"] = obj[key];
                    obj[key.Substring(0, key.Length - 3)] = reference;
                }
            }
            foreach (var entry in form.Entries)
            {
                var rows = DBUtils.ExecuteDynamicObject(ctx, string.Format("SELECT * FROM {0} WHERE {1}=@P", entry.Table, entry.ParentColumn), null, null, CommandType.Text,
                    new SqlParam("@P", KDDbType.String, row[form.Pk]));
                obj[entry.FormId] = new DynamicObjectCollection(rows.Select(r => Read(entry, r)));
            }
            return obj;
        }

        private static object Convert(object value, Type type)
        {
            if (value == null)
            {
                return type == typeof(string) ? string.Empty : type.IsValueType ? Activator.CreateInstance(type) : null;
            }
            return DbValue.ChangeType(value, type);
        }
    }

    public class ViewService : IViewService
    {
        public DynamicObject[] Load(Context ctx, object[] pkValues, DynamicObjectType type)
        {
            return new BusinessDataReader(ctx).Load(pkValues, type, true);
        }

        /// <summary>The form's objects (with their entries) whose rows meet the filter.</summary>
        public DynamicObject[] Load(Context ctx, BusinessInfo businessInfo, List<SelectorItemInfo> selectItems, OQLFilter filter)
        {
            // This stub ignores selectItems and reads every column of the form's rows, whereas the
            // platform's service loads only the selected fields.
            return new BusinessDataReader(ctx).Select(businessInfo.Form, filter == null ? null : filter.HeadFilter, null, new SqlParam[0]);
        }

        public DynamicObject[] LoadFromCache(Context ctx, DynamicObjectType type, QueryBuilderParemeter para)
        {
            // This stub keeps no cache, so this reads the database exactly as Load does, whereas
            // the platform's LoadFromCache can answer from its cache.
            return Load(ctx, type, para);
        }

        public DynamicObject[] Load(Context ctx, DynamicObjectType type, QueryBuilderParemeter para)
        {
            return new BusinessDataReader(ctx).Select(FormRegistry.Get(type.Name), para.FilterClauseWihtKey, para.OrderByClauseWihtKey, para.SqlParams.ToArray(), para.ExtJoinTables);
        }

        public DynamicObject[] LoadFromCache(Context ctx, string formId, List<SelectorItemInfo> selectItems, OQLFilter filter)
        {
            // This stub keeps no cache here either, so this is the same database read as Load.
            return Load(ctx, formId, selectItems, filter);
        }

        public DynamicObject[] Load(Context ctx, string formId, List<SelectorItemInfo> selectItems, OQLFilter filter)
        {
            var form = FormRegistry.Get(formId);
            string where = filter == null || string.IsNullOrWhiteSpace(filter.HeadFilter) ? "" : " WHERE " + filter.HeadFilter;
            var rows = DBUtils.ExecuteDynamicObject(ctx, "SELECT * FROM " + form.Source(ctx) + " V" + where);
            foreach (var row in rows)
            {
                Fill(ctx, form, row, 0);
            }
            return rows.ToArray();
        }

        /// <summary>Adds the form's properties to a row, its referenced objects (a few levels deep) and its entries.</summary>
        private static void Fill(Context ctx, FormDef form, DynamicObject row, int depth)
        {
            foreach (var property in form.Properties)
            {
                row[property.Key] = row[property.Value];
            }
            foreach (var reference in form.References)
            {
                var target = FormRegistry.Get(reference.Value);
                var found = depth > 3 ? null : DBUtils.ExecuteDynamicObject(ctx, string.Format("SELECT * FROM {0} V WHERE {1}=@K", target.Source(ctx), target.Pk), null, null,
                    CommandType.Text, new SqlParam("@K", KDDbType.String, row[form.Column(reference.Key)])).FirstOrDefault();
                if (found != null)
                {
                    Fill(ctx, target, found, depth + 1);
                }
                row[reference.Key] = found;
            }
            foreach (var entry in form.Entries)
            {
                var entryRows = DBUtils.ExecuteDynamicObject(ctx, string.Format("SELECT * FROM {0} WHERE {1}=@P", entry.Table, entry.ParentColumn), null, null, CommandType.Text,
                    new SqlParam("@P", KDDbType.String, row[form.Pk]));
                foreach (var entryRow in entryRows)
                {
                    Fill(ctx, entry, entryRow, depth);
                }
                row[entry.FormId] = entryRows;
            }
        }
    }

    public class DBService : IDBService, ITemporaryTableService
    {
        public IEnumerable<long> GetSequenceInt64(Context ctx, string tableName, int count)
        {
            return SequenceReader.Next(ctx, tableName, count);
        }

        public string CreateTemporaryTableName(Context ctx)
        {
            return "TMP" + Guid.NewGuid().ToString("N").Substring(0, 27).ToUpperInvariant();
        }

        public void DeleteTemporaryTableName(Context ctx, string[] tableNames)
        {
            foreach (var name in tableNames)
            {
                DBUtils.Execute(ctx, "DROP TABLE IF EXISTS " + name);
            }
        }

        public void DropTable(Context ctx, HashSet<string> tableNames)
        {
            DeleteTemporaryTableName(ctx, tableNames.ToArray());
        }
    }

    /// <summary>User parameters, kept in T_BAS_USERPARAMETER (user 0: everyone's).</summary>
    public class UserParameterService : IUserParameterService
    {
        public string Load(Context ctx, string parameterObjectId, long userId, string key)
        {
            return DBUtils.ExecuteScalar(ctx, "SELECT FPARAMETERS FROM T_BAS_USERPARAMETER WHERE FPARAMETEROBJID=@O AND FUSERID=@U AND FKEY=@K", string.Empty,
                new SqlParam("@O", KDDbType.String, parameterObjectId), new SqlParam("@U", KDDbType.Int64, userId), new SqlParam("@K", KDDbType.String, key));
        }
    }

    /// <summary>
    /// A parameter form's values for an organisation and book: one row a field in
    /// T_BAS_SYSTEMPROFILE (FCATEGORY the form id, FKEY the field), read as the form's field types;
    /// a field without a row has its type's default.
    /// </summary>
    public class SystemParameterService : ISystemParameterService
    {
        public DynamicObject Load(Context ctx, long orgId, long acctBookId, string parameterObjectId, long userId, bool isCache)
        {
            // This stub ignores isCache and reads T_BAS_SYSTEMPROFILE on every call, whereas the
            // platform's service can return cached parameters.
            var form = FormRegistry.Get(parameterObjectId);
            var values = new DynamicObject(new BusinessInfo(form).GetDynamicObjectType());
            foreach (var field in form.Types)
            {
                values[field.Key] = field.Value.IsValueType ? Activator.CreateInstance(field.Value) : null;
            }
            foreach (var row in DBUtils.ExecuteEnumerable(ctx, "SELECT FKEY,FVALUE FROM T_BAS_SYSTEMPROFILE WHERE FCATEGORY=@F AND IFNULL(FORGID,0)=@O AND IFNULL(FACCOUNTBOOKID,0)=@B",
                CommandType.Text, new SqlParam("@F", KDDbType.String, parameterObjectId), new SqlParam("@O", KDDbType.Int64, orgId), new SqlParam("@B", KDDbType.Int64, acctBookId)))
            {
                Type type;
                string key = DBReaderUtils.GetString(row, "FKEY");
                object value = row["FVALUE"];
                if (!(value is DBNull))
                {
                    values[key] = form.Types.TryGetValue(key, out type) ? DbValue.ChangeType(value, type) : value;
                }
            }
            return values;
        }
    }

    public class TimeService : ITimeService
    {
        public DateTime GetSystemDateTime(Context ctx)
        {
            return DateTime.Now;
        }
    }
}

namespace Kingdee.BOS.App.Core
{
    /// <summary>Organisation service: how a base-data form is shared, from T_META_BASEDATATYPE (0 when not listed).</summary>
    public class OrganizationService : IOrganizationService
    {
        public int GetBaseDataType(Context ctx, string formId)
        {
            return DBUtils.ExecuteScalar(ctx, "SELECT FSTRATEGYTYPE FROM T_META_BASEDATATYPE WHERE FBASEDATATYPEID=@F", 0, new SqlParam("@F", KDDbType.String, formId));
        }
    }
}

namespace Kingdee.BOS.App.Core.Query
{
    public class QueryService : IQueryService
    {
        /// <summary>The select list (each column under its property name), the form's rows and the filter.</summary>
        public QueryObject GetQueryObject(Context ctx, QueryBuilderParemeter para)
        {
            var form = FormRegistry.Get(para.FormId);
            return new QueryObject
            {
                SQLSelect = string.Join(",", para.SelectItems.Select(i => "T." + form.Column(i.Key) + " AS " + (i.PropertyName ?? i.Key))),
                SQLFrom = form.Source(ctx) + " T",
                SQLWhere = para.FilterClauseWihtKey,
            };
        }

        public DataTable GetDataTable(Context ctx, QueryBuilderParemeter para, List<SqlParam> paramList)
        {
            var table = new DataTable();
            var rows = GetDynamicObjectCollection(ctx, para, paramList);
            foreach (var item in para.SelectItems)
            {
                table.Columns.Add(item.Key, typeof(object));
            }
            foreach (var row in rows)
            {
                table.Rows.Add(para.SelectItems.Select(i => row[i.Key] ?? DBNull.Value).ToArray());
            }
            return table;
        }

        public DynamicObjectCollection GetDynamicObjectCollection(Context ctx, QueryBuilderParemeter para, List<SqlParam> paramList = null)
        {
            var form = FormRegistry.Get(para.FormId);
            // Selected fields of an entry bring its rows in: one row per entry row, the field under its key.
            var entryFields = para.SelectItems.Where(i => !form.Properties.ContainsKey(i.Key))
                .SelectMany(i => form.Entries.Where(e => e.Properties.ContainsKey(i.Key)).Take(1).Select(e => new { i.Key, Entry = e })).ToList();
            var entries = entryFields.Select(f => f.Entry).Distinct().ToList();
            string source = entries.Count == 0 ? form.Source(ctx) : string.Format("(SELECT H.*{0} FROM {1} H{2})",
                string.Concat(entryFields.Select(f => string.Format(",E{0}.{1} AS {2}", entries.IndexOf(f.Entry), f.Entry.Column(f.Key), f.Key))), form.Source(ctx),
                string.Concat(entries.Select((e, n) => string.Format(" LEFT JOIN {0} E{1} ON E{1}.{2}=H.{3}", e.Table, n, e.ParentColumn, form.Pk))));
            string columns = string.Join(",", para.SelectItems.Select(i => "V." + form.Column(i.Key) + " AS " + i.Key));
            string joins = string.Concat(para.ExtJoinTables.Select(j => string.Format(" INNER JOIN {0} {1} ON V.{2}={1}.{3}", j.TableName, j.TableNameAs, form.Column(j.ScourceKey), j.FieldName)));
            string where = string.IsNullOrWhiteSpace(para.FilterClauseWihtKey) ? "" : " WHERE " + para.FilterClauseWihtKey;
            var parameters = (paramList ?? new List<SqlParam>()).Concat(para.SqlParams).ToArray();
            string orderBy = string.IsNullOrWhiteSpace(para.OrderByClauseWihtKey) ? "" : " ORDER BY " + para.OrderByClauseWihtKey;
            return DBUtils.ExecuteDynamicObject(ctx, "SELECT " + columns + " FROM " + source + " V" + joins + where + orderBy, null, null, CommandType.Text, parameters);
        }
    }
}

namespace Kingdee.BOS.Core.Permission
{
    /// <summary>The object a permission is checked on: a form, its subsystem and (when above 0) the organisation.</summary>
    public class BusinessObject
    {
        public BusinessObject()
        {
        }

        public BusinessObject(long orgId)
        {
            OrgId = orgId;
        }

        public string Id { get; set; }
        public long OrgId { get; set; }
        public string SubSystemId { get; set; }
        public int PermissionControl { get; set; }
    }

    /// <summary>Kinds of user; T_SEC_USER.FUSERTYPE holds the number.</summary>
    public enum UserType
    {
        Ordinary = 0,
        Administrator = 1,
    }

    public class Role
    {
        public long Id { get; set; }
    }
}

namespace Kingdee.BOS.Core.Permission.Objects
{
    public class PermissionAuthResult
    {
        public bool Passed { get; set; }
    }

    /// <summary>Asks for the data rule of a form for a user.</summary>
    public class DataRuleFilterParamenter
    {
        public DataRuleFilterParamenter(string formId)
        {
            FormId = formId;
        }

        public string FormId { get; private set; }
        public long UserId { get; set; }
    }

    /// <summary>A data rule as a filter on the form's columns; FilterString is null when no rule applies.</summary>
    public class DataRuleFilterObject
    {
        public string FilterString { get; set; }
    }
}

namespace Kingdee.BOS.App.Security.Permission
{
    using Kingdee.BOS.Core.Permission.Objects;

    /// <summary>Answers from the users' role and organisation grants stored in the database.</summary>
    public class PermissionService : IPermissionService
    {
        public List<Role> GetUserRole(Context ctx, bool isCache)
        {
            return DBUtils.ExecuteEnumerable(ctx, "SELECT FROLEID FROM T_SEC_ROLEUSER WHERE FUSERID=@U", CommandType.Text, new SqlParam("@U", KDDbType.Int64, ctx.UserId))
                .Select(r => new Role { Id = DBReaderUtils.GetValue<long>(r, 0) }).ToList();
        }

        public List<long> GetPermissionOrg(Context ctx, BusinessObject businessObject, string permissionItemId)
        {
            return DBUtils.ExecuteEnumerable(ctx, "SELECT DISTINCT FORGID FROM T_SEC_USERPERMISSIONORG WHERE FUSERID=@U AND FFORMID=@F AND FPERMISSIONITEMID=@P", CommandType.Text,
                    new SqlParam("@U", KDDbType.Int64, ctx.UserId), new SqlParam("@F", KDDbType.String, businessObject.Id), new SqlParam("@P", KDDbType.String, permissionItemId))
                .Select(r => DBReaderUtils.GetValue<long>(r, 0)).ToList();
        }

        /// <summary>The user's kind from T_SEC_USER.FUSERTYPE.</summary>
        public List<UserType> GetUserTypes(Context ctx, bool isCache)
        {
            return DBUtils.ExecuteEnumerable(ctx, "SELECT FUSERTYPE FROM T_SEC_USER WHERE FUSERID=@U", CommandType.Text, new SqlParam("@U", KDDbType.Int64, ctx.UserId))
                .Select(r => (UserType)DBReaderUtils.GetValue<int>(r, 0)).ToList();
        }

        /// <summary>Passed when T_SEC_FUNCPERMISSION grants the item on the form to the user or to one of the user's roles.</summary>
        public PermissionAuthResult FuncPermissionAuth(Context ctx, BusinessObject businessObject, string permissionItemId)
        {
            int count = DBUtils.ExecuteScalar(ctx, "SELECT COUNT(1) FROM T_SEC_FUNCPERMISSION WHERE FFORMID=@F AND FPERMISSIONITEMID=@P AND (FUSERID=@U OR FROLEID IN (SELECT FROLEID FROM T_SEC_ROLEUSER WHERE FUSERID=@U))", 0,
                new SqlParam("@F", KDDbType.String, businessObject.Id), new SqlParam("@P", KDDbType.String, permissionItemId), new SqlParam("@U", KDDbType.Int64, ctx.UserId));
            return new PermissionAuthResult { Passed = count > 0 };
        }

        /// <summary>The user's data rules on the form from T_SEC_DATARULE, joined with AND; null when there is none.</summary>
        public DataRuleFilterObject LoadDataRuleFilter(Context ctx, DataRuleFilterParamenter parameter)
        {
            var rules = DBUtils.ExecuteEnumerable(ctx, "SELECT FFILTER FROM T_SEC_DATARULE WHERE FFORMID=@F AND FUSERID=@U", CommandType.Text,
                    new SqlParam("@F", KDDbType.String, parameter.FormId), new SqlParam("@U", KDDbType.Int64, parameter.UserId))
                .Select(r => DBReaderUtils.GetString(r, "FFILTER")).Where(f => !string.IsNullOrWhiteSpace(f)).ToList();
            return new DataRuleFilterObject { FilterString = rules.Count == 0 ? null : string.Join(" AND ", rules.Select(f => "(" + f + ")")) };
        }
    }
}

namespace Kingdee.BOS.Core.Log
{
    public enum OperatingEnvironment
    {
        WinForm = 1,
        FI = 2,
    }

    public class LogObject
    {
        public string Description { get; set; }
        public OperatingEnvironment Environment { get; set; }
        public string ObjectTypeId { get; set; }
        public string OperateName { get; set; }
        public string SubSystemId { get; set; }
    }
}

namespace Kingdee.BOS.App.LogService
{
    /// <summary>The operation log, kept in T_BAS_OPERATELOG.</summary>
    public class Log
    {
        public void WriteLog(Context ctx, LogObject log)
        {
            DBUtils.Execute(ctx, "INSERT INTO T_BAS_OPERATELOG (FUSERID,FDATETIME,FSUBSYSTEMID,FOBJECTTYPEID,FOPERATENAME,FDESCRIPTION,FENVIRONMENT) VALUES (@U,@D,@S,@O,@N,@DESC,@E)", new List<SqlParam>
            {
                new SqlParam("@U", KDDbType.Int64, ctx.UserId),
                new SqlParam("@D", KDDbType.DateTime, DateTime.Now),
                new SqlParam("@S", KDDbType.String, log.SubSystemId),
                new SqlParam("@O", KDDbType.String, log.ObjectTypeId),
                new SqlParam("@N", KDDbType.String, log.OperateName),
                new SqlParam("@DESC", KDDbType.String, log.Description),
                new SqlParam("@E", KDDbType.Int32, log.Environment),
            });
        }
    }
}
