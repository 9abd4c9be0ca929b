/*
 * Shared static helpers for the report and consolidation services. They read form data through the
 * query and view services, build SQL filter fragments, allocate, fill and release temporary
 * tables, look up the companies in a scope and archive years, and write operation log entries.
 * Temporary table work comes in pairs: a name is taken from the DB service (CreateItemTempTable,
 * GetTempTableName, InsertPKListToTable) and the caller later hands it back through one of the
 * DropTempTable overloads. Shared state is a process-wide configured command timeout, read once by
 * GetCommandTimeOut, and per-call-context scope text cached by GetScopeInfo for WriteOperateLog.
 * Table-field existence checks are cached per database through CacheUtil.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Runtime.Remoting.Messaging;
using System.Text;
using System.Transactions;
using Kingdee.BOS;
using Kingdee.BOS.App.Core.Query;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.Log;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.KDSReportCommon;
using Kingdee.BOS.KDSReportCommon.Enums;
using Kingdee.BOS.KDSReportEntity.BusinessClass;
using Kingdee.BOS.KDSReportEntity.Entity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.VerificationHelper;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.Util;

namespace Kingdee.BOS.App.KDSService
{
    /// <summary>
    /// Static, so all state lives in the timeout fields and the external caches; Split is an
    /// extension method on List&lt;T&gt;.
    /// </summary>
    public static class CommonFunction
    {
        /// <summary>
        /// Prefix of the call-context cache key built in GetScopeInfo; IsTableFieldExists uses the
        /// same text as its cache region through its own local constant.
        /// </summary>
        private const string region = "CommonFunction";

        /// <summary>
        /// 使用查询服务查询数据并返回table类型的结果
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="strFormId"></param>
        /// <param name="selectKeys"></param>
        /// <param name="strFilter"></param>
        /// <returns></returns>
        public static DataTable GetInfoWithQueryService(Context ctx, string strFormId, string selectKeys, string strFilter = "")
        {
            // A new QueryService is made per call. Select keys are a comma-separated list of field
            // keys parsed by SelectorItemInfo.CreateItems, and the filter is written with field
            // keys. No SQL parameters are passed, so any values must already be inside strFilter.
            QueryService qservice = new QueryService();
            QueryBuilderParemeter para = new QueryBuilderParemeter();
            para.FormId = strFormId;
            para.SelectItems = SelectorItemInfo.CreateItems(selectKeys);
            para.FilterClauseWihtKey = strFilter;
            // Returns rows as a DataTable; GetDyCollectionWithQueryService below builds the same
            // parameters and differs only in returning DynamicObjects.
            return qservice.GetDataTable(ctx, para, (List<SqlParam>)null);
        }

        /// <summary>
        /// 使用查询服务查询数据并返回动态对象结果
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="formId"></param>
        /// <param name="selectKeys"></param>
        /// <param name="filter"></param>
        /// <returns></returns>
        public static DynamicObjectCollection GetDyCollectionWithQueryService(Context ctx, string formId, string selectKeys, string filter = "")
        {
            QueryService qservice = new QueryService();
            QueryBuilderParemeter para = new QueryBuilderParemeter();
            para.FormId = formId;
            para.SelectItems = SelectorItemInfo.CreateItems(selectKeys);
            para.FilterClauseWihtKey = filter;
            return qservice.GetDynamicObjectCollection(ctx, para, (List<SqlParam>)null);
        }

        /// <summary>
        /// 获取报表下科目及科目类别
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="rptId"></param>
        /// <returns></returns>
        public static AdjustEntryCollection GetAdjustEntryInRpt(Context ctx, Guid rptId)
        {
            // Flattens every entry row of every matching adjustment document for the report into
            // one AdjustEntry list, in load order; rows repeated across documents are not merged.
            AdjustEntryCollection entryCollection = new AdjustEntryCollection();

            string _selectKeys = "FRptItemId,FItemDataTypeId,FTotalAmount";
            // The report Guid is formatted into the header filter as a quoted string.
            string _filter = string.Format(" FRptId = '{0}' ", rptId);

            IViewService camService = ServiceFactory.GetViewService(ctx);
            // Loads full CR_AdjustEntryInRpt objects through the view service, so the entry
            // collection and the referenced item and data-type objects come back as nested
            // DynamicObjects.
            DynamicObject[] dya = camService.Load(ctx, "CR_AdjustEntryInRpt", SelectorItemInfo.CreateItems(_selectKeys), OQLFilter.CreateHeadEntityFilter(_filter));
            DynamicObjectCollection items = null;
            DynamicObject dyItem = null;
            DynamicObject dyCategory = null;
            DynamicObject dyParent = null;
            foreach (DynamicObject dy in dya)
            {
                items = dy["CR_AdjustEntryInRptEntry"] as DynamicObjectCollection;
                if (items != null && items.Count > 0)
                {
                    foreach (DynamicObject d in items)
                    {
                        dyItem = d["RptItemId"] as DynamicObject;
                        // Rows with no referenced report item or data type are dropped instead of
                        // being added with zero IDs.
                        if (dyItem == null)
                        {
                            continue;
                        }

                        dyCategory = d["ItemDataTypeId"] as DynamicObject;
                        if (dyCategory == null)
                        {
                            continue;
                        }

                        // Items without a parent keep ParentRptItemId 0 and an empty parent
                        // number.
                        dyParent = dyItem["ParentId"] as DynamicObject;
                        long parentId = 0;
                        string parentNumber = "";
                        if (dyParent != null)
                        {
                            parentId = Convert.ToInt64(dyParent["Id"]);
                            parentNumber = dyParent["Number"].ToString();
                        }
                        entryCollection.Add(new AdjustEntry
                        {
                            RptItemId = Convert.ToInt64(dyItem["Id"]),
                            RptItemNumber = dyItem["Number"].ToString(),
                            ParentRptItemId = parentId,
                            ParentRptItemNumber = parentNumber,
                            ItemDataTypeId = Convert.ToInt64(dyCategory["Id"]),
                            ItemDataTypeNumber = dyCategory["Number"].ToString(),
                            TotalAdjustAmount = Convert.ToDecimal(d["TotalAmount"])
                        });
                    }
                }
            }
            return entryCollection;
        }

        /// <summary>
        /// Turns report IDs into the inside of a SQL IN list. If any ID already contains a quote,
        /// the whole list is treated as pre-quoted and only joined with commas. Otherwise each ID
        /// is wrapped in quotes, e.g. a and b give 'a','b'. The list must hold at least one
        /// element, because the single-element branches read rptIDs[0].
        /// </summary>
        public static string GetRptIdsFilter(List<string> rptIDs)
        {
            string idsFilter;
            if (rptIDs.Any(i => i.Contains("'")))
            {
                if (rptIDs.Count > 1)
                {
                    idsFilter = string.Join(",", rptIDs);
                }
                else
                {
                    idsFilter = rptIDs[0];
                }
            }
            else
            {
                if (rptIDs.Count > 1)
                {
                    idsFilter = string.Format("'{0}'", string.Join("','", rptIDs));
                }
                else
                {
                    idsFilter = string.Format("'{0}'", rptIDs[0]);
                }
                    
            }
            return idsFilter;
        }

        /// <summary>
        /// 科目临时表
        /// </summary>
        /// <param name="context"></param>
        /// <param name="lstItemFilter">科目过滤表</param>
        /// <returns></returns>
        public static string CreateItemTempTable(Context context, List<string> lstItemFilter)
        {
            // Builds a five-column temp table of item filters and fills it in one bulk insert. It
            // returns the table name, or an empty string when no name could be allocated, in which
            // case nothing is created.
            var l_DBService = ServiceFactory.GetService<IDBService>(context);
            //创建临时表名
            string tempTableName = l_DBService.CreateTemporaryTableName(context);
            if (string.IsNullOrWhiteSpace(tempTableName))
            {
                return "";
            }
            //建表SQL
            StringBuilder sqlCreateTable = new StringBuilder();
            // The CREATE script is not run on its own here; it is passed to DBUtils.BulkInserts or
            // DBUtils.Execute below.
            sqlCreateTable.AppendLine(string.Format("CREATE TABLE {0} (", tempTableName));
            sqlCreateTable.AppendLine("FItemNumber nvarchar(60) NOT NULL DEFAULT(' '),");
            sqlCreateTable.AppendLine("FItemDataTypeNumber nvarchar(60) NOT NULL DEFAULT(' '),");
            sqlCreateTable.AppendLine("FYear int NOT NULL DEFAULT(0),");
            sqlCreateTable.AppendLine("FPeriod int NOT NULL DEFAULT(0),");
            sqlCreateTable.AppendLine("FRptDimension nvarchar(255) NOT NULL DEFAULT(' ')");
            sqlCreateTable.AppendLine(");");          

            // The in-memory DataTable mirrors the CREATE column names and order so BulkInserts can
            // map its rows to the new table.
            DataTable dtTable = new DataTable(tempTableName);
            DataColumn dtFCol = new DataColumn();
            dtFCol.DataType = Type.GetType("System.String");
            dtFCol.ColumnName = "FItemNumber";
            dtTable.Columns.Add(dtFCol);

            dtFCol = new DataColumn();
            dtFCol.DataType = Type.GetType("System.String");
            dtFCol.ColumnName = "FItemDataTypeNumber";
            dtTable.Columns.Add(dtFCol);

            dtFCol = new DataColumn();
            dtFCol.DataType = Type.GetType("System.Int32");
            dtFCol.ColumnName = "FYear";
            dtTable.Columns.Add(dtFCol);

            dtFCol = new DataColumn();
            dtFCol.DataType = Type.GetType("System.Int32");
            dtFCol.ColumnName = "FPeriod";
            dtTable.Columns.Add(dtFCol);

            dtFCol = new DataColumn();
            dtFCol.DataType = Type.GetType("System.String");
            dtFCol.ColumnName = "FRptDimension";
            dtTable.Columns.Add(dtFCol);

            DataRow newRow;
            StringBuilder insertSql = new StringBuilder();
            // Each filter string must carry five comma-separated parts: item number, data-type
            // number, year, period, dimension. For example "1001,01,10,3," yields year 10, period
            // 3 and a blank dimension. Fewer than five parts throws at the index, and year and
            // period must convert to Int32.
            foreach (string strItemFilter in lstItemFilter)
            {
                // The insert statement is appended once per row, so the text is non-empty exactly
                // when the list has entries, and that decides the branch below.
                insertSql.AppendFormat(" Insert Into {0} (FItemNumber,FItemDataTypeNumber,FYear,FPeriod,FRptDimension) Values(@FItemNumber,@FItemDataTypeNumber,@FYear,@FPeriod,@FRptDimension)", tempTableName);

                var strItemFilterSplit = strItemFilter.Split(',');
                newRow = dtTable.NewRow();
                newRow["FItemNumber"] = strItemFilterSplit[0];
                newRow["FItemDataTypeNumber"] = strItemFilterSplit[1];
                newRow["FYear"] = strItemFilterSplit[2];
                newRow["FPeriod"] = strItemFilterSplit[3];
                // A blank dimension is stored as a single space, the same value as the column
                // default, so blank and defaulted rows compare equal.
                newRow["FRptDimension"] = string.IsNullOrWhiteSpace(strItemFilterSplit[4]) ? " " : strItemFilterSplit[4];
                dtTable.Rows.Add(newRow);
            }
            //创建
            if (!string.IsNullOrWhiteSpace(insertSql.ToString()))
            {
                // With rows, the table is created and filled through BulkInserts using the CREATE
                // script; with an empty list only the empty table is created.
                DBUtils.BulkInserts(context, insertSql.ToString(), sqlCreateTable.ToString(), dtTable);
            }
            else
            {
                DBUtils.Execute(context, sqlCreateTable.ToString());
            }
           
            // Callers release the name with DropTempTable when done.
            return tempTableName;
        }
        /// <summary>
        /// 删除临时表
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="tempTableName"></param>
        public static void DropTempTable(Context ctx, string tempTableName)
        {
            // A null or empty name, such as the empty result of CreateItemTempTable, is ignored.
            if(string.IsNullOrEmpty(tempTableName))
            {
                return;
            }
            // The name is handed back to the DB service's temporary-table handling rather than
            // dropped by a DROP statement here.
            var l_DBService = ServiceFactory.GetService<IDBService>(ctx);   
            //删除临时表名
            l_DBService.DeleteTemporaryTableName(ctx, new string[] { tempTableName});
        }
        /// <summary>
        /// Builds an OR chain of equality tests on one field. String values are quoted with
        /// embedded quotes doubled, e.g. FNumber with a and b'c gives FNumber = 'a' OR FNumber =
        /// 'b''c'. A null value formats as an empty string, giving FNumber = ''. An empty
        /// collection yields an empty string.
        /// </summary>
        public static string BuildOrFilter(string strFeild, IEnumerable<string> filterCollection)
        {
            var lstFilter = new List<string>();
            foreach (var c in filterCollection)
            {
                lstFilter.Add(string.Format("{0} = '{1}'", strFeild, c == null ? c : c.Replace("'", "''")));
            }
            return string.Join(" OR ", lstFilter);
        }

        /// <summary>
        /// Numeric variant: values go in unquoted, e.g. FID with 1 and 2 gives FID = 1 OR FID = 2.
        /// </summary>
        public static string BuildOrFilter(string strFeild, IEnumerable<long> filterCollection)
        {
            var lstFilter = new List<string>();
            foreach (long c in filterCollection)
            {
                lstFilter.Add(string.Format("{0} = {1}", strFeild, c));
            }
            return string.Join(" OR ", lstFilter);
        }
        /// <summary>
        /// Returns the entry IDs of scope rows under the given scope type whose parent is
        /// parentScopeId. Both longs are formatted straight into the SQL. No match gives an empty
        /// array.
        /// </summary>
        public static long[] GetChildScopeIds(Context ctx, long scopeTypeId, long parentScopeId)
        {
            var strSql = string.Format("SELECT FEntryID FROM T_CR_SCOPE WHERE FID={0} AND FPARENTID={1}", scopeTypeId, parentScopeId);
            IList<long> scopeIds = new List<long>();
            using (var reader = DBUtils.ExecuteReader(ctx, strSql))
            {
                while (reader.Read())
                {
                    scopeIds.Add(Convert.ToInt64(reader["FEntryID"]));
                }
            }
            return scopeIds.ToArray();
        }
        /// <summary>
        /// Steps one period back within the report cycle. When period is above 1 only the period
        /// drops, e.g. (10, 5) gives (10, 4). Period 1 rolls back to the last period of the
        /// previous year for the listed cycles, e.g. Monthly (10, 1) gives (9, 12) and Quarterly
        /// gives (9, 4).
        /// </summary>
        public static Tuple<int, int> GetPreviousYearAndPeriod(KDSEnums.enuCycle rptCycle, int year, int period)
        {
            int lastYear;
            int lastPeriod;
            if (period == 1)
            {
                // year is decremented in place, so later uses of year in this branch already see
                // the previous year.
                lastYear = --year;
                switch (rptCycle)
                {
                    case KDSEnums.enuCycle.Weekly:
                        lastPeriod = 1;
                        break;
                    case KDSEnums.enuCycle.Biweekly:
                        lastPeriod = 2;
                        break;
                    case KDSEnums.enuCycle.Quarterly:
                        lastPeriod = 4;
                        break;
                    case KDSEnums.enuCycle.SEMIANNUAL:
                        lastPeriod = 2;
                        break;
                    case KDSEnums.enuCycle.Monthly:
                        lastPeriod = 12;
                        break;
                    case KDSEnums.enuCycle.Day:
                        // For daily cycles the last period is the day number of the previous
                        // year's 31 December, 365 or 366 in a leap year.
                        lastPeriod = new DateTime(lastYear, 12, 31).DayOfYear;
                        break;
                    default:
                        lastYear = year;
                        lastPeriod = period;
                        break;
                }
            }
            else
            {
                lastYear = year;
                lastPeriod = --period;
            }
            return new Tuple<int, int>(lastYear, lastPeriod);
        }
        /// <summary>
        /// Extension that cuts a list into consecutive chunks of at most size items, keeping order;
        /// 12000 items with the default 5000 give chunks of 5000, 5000 and 2000. A null or empty
        /// source gives an empty list of chunks. The chunks are new lists holding the same item
        /// references.
        /// </summary>
        public static List<List<T>> Split<T>(this List<T> source, int size = 5000)
        {
            List<List<T>> lists = new List<List<T>>();

            if (source == null)
            {
                return lists;
            }

            for (int i = 0; i * size < source.Count; i++)
            {
                int begin = i * size;
                int remain = source.Count - begin;
                // remain / size > 0 means at least one full chunk remains; otherwise this last,
                // shorter chunk takes the remainder.
                int lenth = remain / size > 0 ? size : remain;
                List<T> newList = new List<T>();

                for (int j = 0; j < lenth; j++)
                {
                    newList.Add(source[begin + j]);
                }
                lists.Add(newList);
            }

            return lists;
        }

        /// <summary>
        /// 获取放大方案下面子公司，剔除归并公司
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="scopeTypeId"></param>
        /// <param name="companyId"></param>
        /// <returns></returns>
        public static DynamicObjectCollection GetCompanyInScopeType(Context ctx, long scopeTypeId, long companyId, int version = 0)
        {
            // Distinct company numbers in the latest version of the scope type's version group,
            // excluding companyId itself; the scope type is matched on FVERSIONGROUPID, so
            // scopeTypeId is the group ID.
            string strSql = @"SELECT DISTINCT T3.FNUMBER FCOMPANYNUMBER
                            FROM T_CR_SCOPETYPE T0
                            INNER JOIN T_CR_SCOPEHIS T1 ON T0.FID=T1.FID
                            INNER JOIN T_CR_COMPANY T2 ON T1.FHISID=T2.FHISID
                            INNER JOIN T_ORG_ORGANIZATIONS T3 ON T2.FCOMPANYID=T3.FORGID
                            LEFT JOIN T_ORG_ORGANIZATIONS_L T4 ON T3.FORGID=T4.FORGID AND T4.FLOCALEID=@FLOCALEID
                            WHERE T0.FVERSIONGROUPID=@SCOPETYPEID AND T2.FCOMPANYID!=@FCOMPANYID AND T0.FISLASTEDVERSION='1' ";

            // All values go in as parameters; the locale comes from the user's LCID.
            List<SqlParam> lstSqlParam = new List<SqlParam>()
            {
                new SqlParam("@FLOCALEID",KDDbType.Int32, ctx.UserLocale.LCID),
                new SqlParam("@SCOPETYPEID",KDDbType.Int64, scopeTypeId),
                new SqlParam("@FCOMPANYID",KDDbType.Int64, companyId)
            };
            return DBUtils.ExecuteDynamicObject(ctx, strSql, null, null, CommandType.Text, lstSqlParam.ToArray());
        }

        /// <summary>
        /// Variant that reads one given version of the version group instead of the latest, and
        /// excludes no company.
        /// </summary>
        public static DynamicObjectCollection GetCompanyInScopeType(long scopeTypeId, int versionId, Context ctx)
        {
            string strSql = string.Format(@"SELECT DISTINCT T3.FNUMBER FCOMPANYNUMBER
                            FROM T_CR_SCOPETYPE T0
                            INNER JOIN T_CR_SCOPEHIS T1 ON T0.FID=T1.FID
                            INNER JOIN T_CR_COMPANY T2 ON T1.FHISID=T2.FHISID
                            INNER JOIN T_ORG_ORGANIZATIONS T3 ON T2.FCOMPANYID=T3.FORGID
                            LEFT JOIN T_ORG_ORGANIZATIONS_L T4 ON T3.FORGID=T4.FORGID AND T4.FLOCALEID=@FLOCALEID
                            WHERE T0.FVERSIONGROUPID=@SCOPETYPEID AND T0.FVERSION=@FVERSION");

            List<SqlParam> lstSqlParam = new List<SqlParam>()
            {
                new SqlParam("@FLOCALEID",KDDbType.Int32, ctx.UserLocale.LCID),
                new SqlParam("@SCOPETYPEID",KDDbType.Int64, scopeTypeId),
                new SqlParam("@FVERSION",KDDbType.Int64, versionId)
            };
            return DBUtils.ExecuteDynamicObject(ctx, strSql, null, null, CommandType.Text, lstSqlParam.ToArray());
        }

        /// <summary>
        /// Companies from the latest version of every scope type, excluding companyId; DISTINCT
        /// collapses a company that appears in several scope types.
        /// </summary>
        public static DynamicObjectCollection GetCompanyInAllScopeType(Context ctx, long companyId)
        {
            string strSql = string.Format(@"SELECT DISTINCT T3.FNUMBER FCOMPANYNUMBER
                            FROM T_CR_SCOPETYPE T0
                            INNER JOIN T_CR_SCOPEHIS T1 ON T0.FID=T1.FID
                            INNER JOIN T_CR_COMPANY T2 ON T1.FHISID=T2.FHISID
                            INNER JOIN T_ORG_ORGANIZATIONS T3 ON T2.FCOMPANYID=T3.FORGID
                            LEFT JOIN T_ORG_ORGANIZATIONS_L T4 ON T3.FORGID=T4.FORGID AND T4.FLOCALEID=@FLOCALEID 
                            WHERE T0.FISLASTEDVERSION='1' AND T2.FCOMPANYID!=@FCOMPANYID ");

            List<SqlParam> lstSqlParam = new List<SqlParam>()
            {
                new SqlParam("@FLOCALEID",KDDbType.Int32, ctx.UserLocale.LCID),
                new SqlParam("@FCOMPANYID",KDDbType.Int64, companyId)
            };
            return DBUtils.ExecuteDynamicObject(ctx, strSql.ToString(), null, null, CommandType.Text, lstSqlParam.ToArray());
        }

        /// <summary>
        /// Checks whether a column exists and caches the answer per database in CacheUtil under the
        /// key "table.field". A false answer is cached too, so a column added later is reported
        /// missing while that cache entry remains.
        /// </summary>
        public static bool IsTableFieldExists(Context ctx, string strTableName, string strFieldName)
        {
            const string CACHE_REGION_TABLE_EXISTS = "CommonFunction";

            //先从缓存中取出表结构是否有变更
            string strCacheKey = string.Format("{0}.{1}", strTableName, strFieldName);
            object objTableField = CacheUtil.GetCache(ctx.DBId, CACHE_REGION_TABLE_EXISTS, strCacheKey);
            if (objTableField != null)
            {
                return Convert.ToBoolean(objTableField);
            }

            bool blnIsExist;
            blnIsExist = DBUtils.IsExistTableField(ctx, strTableName, strFieldName);
            CacheUtil.SetCache(ctx.DBId, CACHE_REGION_TABLE_EXISTS, strCacheKey, blnIsExist);

            return blnIsExist;
        }

        /// <summary>
        /// Returns which of the given sample IDs have a row in T_KDS_EMAILRPTSAMPLE; null or empty
        /// input returns an empty list without querying.
        /// </summary>
        public static List<string> GetSendEmailSampleIds(Context ctx, string[] sampleIds)
        {
            List<string> result = new List<string>();
            if (sampleIds == null || sampleIds.Length == 0)
            {
                return result;
            }
            // Duplicates are removed before the IDs are sent as one parameter, and the distinct
            // count also feeds the cardinality hint in the SQL.
            var arrId = sampleIds.Distinct().ToArray();
            string strSql = string.Format(@"SELECT LE.FSAMPLEID FROM T_KDS_EMAILRPTSAMPLE LE
                                            WHERE EXISTS (SELECT /*+ cardinality(B {0}) */ FID FROM TABLE(fn_StrSplit(@IDS, ',',2)) B WHERE B.FID=LE.FSAMPLEID)", arrId.Length);

            // The array is bound as a varchar table-type parameter, so the ID text never enters
            // the SQL string.
            SqlParam param1 = new SqlParam("@IDS", KDDbType.udt_varchartable, arrId);
            using (IDataReader reader = DBUtils.ExecuteReader(ctx, strSql, param1))
            {
                while (reader.Read())
                {
                    result.Add(Convert.ToString(reader["FSAMPLEID"]));
                }
            }
            return result;
        }

        /// <summary>
        /// Baseline command timeout used by ExecuteWithTime; GetCommandTimeOut raises it when the
        /// configured value is larger.
        /// </summary>
        public const int COMMAND_TIMEOUT = 1000;

        public static int ExecuteWithTime(Context ctx, string strSQL, IEnumerable<SqlParam> paramList)
        {
            // With DbCommandTimeout unset the configured floor stays 30, so 1000 is used; with
            // DbCommandTimeout set to 3000, 3000 is used.
            int commandTimeout = GetCommandTimeOut(CommonFunction.COMMAND_TIMEOUT);
            return DBUtils.ExecuteWithTime(ctx, strSQL, paramList, commandTimeout);
        }

        /// <summary>
        /// Lazy, process-wide cache of the DbCommandTimeout setting shared by all callers; the
        /// floor is 30 until the first GetCommandTimeOut call reads the configuration.
        /// </summary>
        private static bool initDbCommandTimeout = false;
        private static int dbCommandTimeOut = 30;
        /// <summary>
        /// Returns the larger of the requested timeout and the configured one.
        /// </summary>
        public static int GetCommandTimeOut(int commandTimeOut = 30)
        {
            if (!initDbCommandTimeout)
            {
                string typeValue = CommonUtil.GetTypeKeyConfig("DbCommandTimeout");
                if (!string.IsNullOrWhiteSpace(typeValue))
                {
                    // int.TryParse writes 0 on failure, so a non-numeric setting leaves a floor of
                    // 0 and the requested value wins.
                    int.TryParse(typeValue, out dbCommandTimeOut);
                }
                // The flag is set even when the key is missing, so the configuration is read once
                // per process and later changes are not picked up.
                initDbCommandTimeout = true;
            }

            if (commandTimeOut < dbCommandTimeOut)
            {
                commandTimeOut = dbCommandTimeOut;
            }
            return commandTimeOut;
        }

        /// <summary>
        /// 创建临时表名
        /// </summary>
        /// <param name="ctx"></param>
        /// <returns></returns>
        public static string GetTempTableName(Context ctx)
        {
            // Only allocates a name from the DB service; no table exists until the caller creates
            // one, e.g. with CreateTempTable.
            var l_DBService = ServiceFactory.GetService<IDBService>(ctx);
            //创建临时表名
            return l_DBService.CreateTemporaryTableName(ctx);
        }

        /// <summary>
        /// 创建临时表
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="sql"></param>
        public static void CreateTempTable(Context ctx, string sql)
        {
            // TransactionScopeOption.Suppress runs the statement outside any ambient transaction,
            // so the table creation is not enlisted in, or rolled back with, the caller's
            // transaction.
            using (KDTransactionScope tranScope = new KDTransactionScope(TransactionScopeOption.Suppress))
            {
                DBUtils.Execute(ctx, sql);
                tranScope.Complete();
            }
        }
        /// <summary>
        /// 删除指定临时表
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="lstTableName"></param>
        /// <param name="immediate"></param>
        public static void DropTempTable(Context ctx, string[] lstTableName, bool immediate)
        {
            // Null or empty arrays are ignored.
            if (ListUtils.IsEmpty(lstTableName))
            {
                return;
            }
            // immediate drops the tables now through ITemporaryTableService, with duplicate names
            // collapsed by the HashSet; otherwise the names are only handed back to the DB
            // service, as the single-name overload does.
            if (immediate)
            {
                var setpTableNames = new HashSet<string>();
                var tmpTablService = ServiceHelper.GetService<ITemporaryTableService>();
                foreach (var tableName in lstTableName)
                {
                    setpTableNames.Add(tableName);
                }
                tmpTablService.DropTable(ctx, setpTableNames);
            }
            else
            {
                var tmpDBService = ServiceHelper.GetService<IDBService>();
                tmpDBService.DeleteTemporaryTableName(ctx, lstTableName.ToArray());
            }
        }

        /// <summary>
        /// Creates a two-column BIGINT table, puts a clustered primary key on the PK column,
        /// reserves count sequence values from strTargetTableName and stores them next to row
        /// numbers 1..count. Blank names or count &lt;= 0 return without creating anything. Column
        /// names default to ID and PRIMARYKEY; the tuple overrides either one, and a blank item
        /// keeps the default.
        /// </summary>
        [Description("在事务中不要使用")]
        public static void InsertPKListToTable(Context ctx, string strTempTableName, string strTargetTableName, int count, Tuple<string, string> tableColumns = null)
        {
            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(strTempTableName) || ObjectUtils.IsNullOrEmptyOrWhiteSpace(strTargetTableName)
                || count <= 0)
            {
                return;
            }

            string ID = "ID";
            string PK = "PRIMARYKEY";

            if (tableColumns != null)
            {
                ID = ObjectUtils.IsNullOrEmptyOrWhiteSpace(tableColumns.Item1) ? ID : tableColumns.Item1;
                PK = ObjectUtils.IsNullOrEmptyOrWhiteSpace(tableColumns.Item2) ? PK : tableColumns.Item2;
            }

            StringBuilder sqlBuilder = new StringBuilder();
            sqlBuilder.AppendFormat("create table {0}(", strTempTableName);
            sqlBuilder.AppendFormat("{0} BIGINT not null default(0) ,", ID);
            sqlBuilder.AppendFormat("{0} BIGINT not null default(0) ", PK);
            sqlBuilder.AppendLine(")");

            // The table is created by direct DDL, so strTempTableName must be a name not yet in
            // use, such as one from GetTempTableName.
            DBUtils.Execute(ctx, sqlBuilder.ToString());

            //2.创建临时表索引
            sqlBuilder.Clear();
            // The constraint gets a fresh random name, so repeated calls do not collide on
            // constraint names.
            string indexName = GetTempTableIndexName(strTempTableName);
            sqlBuilder.AppendFormat(" ALTER TABLE {0}  ADD CONSTRAINT {1} PRIMARY KEY CLUSTERED  ({2})  ", strTempTableName, indexName, PK);
            DBUtils.Execute(ctx, sqlBuilder.ToString());

            //3.插入临时表
            sqlBuilder.Clear();
            List<KeyValuePair<string, DbType>> pairs = new List<KeyValuePair<string, DbType>>();
            pairs.Add(new KeyValuePair<string, DbType>(ID, DbType.Int64));
            pairs.Add(new KeyValuePair<string, DbType>(PK, DbType.Int64));
            // The DataTable carries the temp table's name, upper-cased, and matching Int64 columns
            // so BulkInserts can target it.
            DataTable dtTable = GenerateMatchDataTable(strTempTableName, pairs);
            DataRow newRow;
            // batchSize equals count, so all rows go in one batch: for count 100, pageCount is 2;
            // page 0 gets rowCount 100 because endRow 100 is not below count, and page 1 gets
            // rowCount 0 and returns.
            int batchSize = count;
            int pageCount = count / batchSize + 1;
            int defaultIdSequ = 1;
            // Exactly count values are reserved from the target table's sequence; they fill the PK
            // column, while the ID column is a 1-based running number.
            List<long> fids = ServiceHelper.GetService<IDBService>().GetSequenceInt64(ctx, strTargetTableName, count).ToList();

            int fidIndex = 0;
            for (int i = 0; i < pageCount; i++)
            {
                int beginRow = i * batchSize;            //每批开始行
                int endRow = (i + 1) * batchSize;        //每批结束行
                int rowCount = endRow < count ? batchSize : count - beginRow;

                if (rowCount <= 0)
                {
                    return;
                }
                dtTable.Rows.Clear();
                for (int j = 0; j < rowCount; j++)
                {
                    newRow = dtTable.NewRow();
                    newRow[0] = defaultIdSequ++;
                    newRow[1] = fids[fidIndex];
                    dtTable.Rows.Add(newRow);
                    fidIndex++;
                }
                // Empty SQL strings are passed because the table was already created above.
                DBUtils.BulkInserts(ctx, string.Empty, string.Empty, dtTable);
            }
        }

        /// <summary>
        /// 获取临时表索引名称
        /// </summary>
        /// <param name="strTableName"></param>
        /// <returns></returns>
        public static string GetTempTableIndexName(string strTableName = "")
        {
            // Returns "I" plus the first 29 hex digits of a new GUID, a 30-character name; the
            // table name argument does not influence it, and each call yields a different name.
            Guid g = Guid.NewGuid();
            string strIndexName = "I" + g.ToString("N").Substring(0, 29);

            return strIndexName;
        }

        /// <summary>
        /// Builds an empty DataTable named after the upper-cased table name with one column per
        /// pair, in list order; null or empty pairs give a table without columns. A DbType that
        /// GetType does not map throws NotSupportedException.
        /// </summary>
        public static DataTable GenerateMatchDataTable(string strTableName, List<KeyValuePair<string, DbType>> columnInfos)
        {
            DataTable dtTable = new DataTable(strTableName.ToUpperInvariant());
            if (columnInfos == null || columnInfos.Count <= 0)
            {
                return dtTable;
            }

            DataColumn dtFCol;
            foreach (var columnPair in columnInfos)
            {
                dtFCol = new DataColumn();
                dtFCol.DataType = GetType(columnPair.Value);
                dtFCol.ColumnName = columnPair.Key;
                dtTable.Columns.Add(dtFCol);
            }

            return dtTable;
        }

        /// <summary>
        /// Maps a DbType to the CLR type used for DataTable columns: string-like types, Xml
        /// included, map to string and all date and time types to DateTime. Types not listed, such
        /// as Binary or Currency, throw NotSupportedException.
        /// </summary>
        public static Type GetType(DbType dbType)
        {
            switch (dbType)
            {
                case DbType.AnsiString:
                    return typeof(string);
                case DbType.AnsiStringFixedLength:
                    return typeof(string);
                case DbType.Boolean:
                    return typeof(bool);
                case DbType.Date:
                    return typeof(DateTime);
                case DbType.DateTime:
                    return typeof(DateTime);
                case DbType.DateTime2:
                    return typeof(DateTime);
                case DbType.Decimal:
                    return typeof(decimal);
                case DbType.Double:
                    return typeof(double);
                case DbType.Guid:
                    return typeof(Guid);
                case DbType.Int16:
                    return typeof(Int16);
                case DbType.Int32:
                    return typeof(Int32);
                case DbType.Int64:
                    return typeof(Int64);
                case DbType.Object:
                    return typeof(Object);
                case DbType.String:
                    return typeof(string);
                case DbType.StringFixedLength:
                    return typeof(string);
                case DbType.Time:
                    return typeof(DateTime);
                case DbType.UInt16:
                    return typeof(UInt16);
                case DbType.UInt32:
                    return typeof(UInt32);
                case DbType.UInt64:
                    return typeof(UInt64);
                case DbType.Xml:
                    return typeof(String);
                default:
                    throw new NotSupportedException();
            }
        }
        /// <summary>
        /// Builds the localized "scheme name|scope name" text for a scope entry and caches it in
        /// the logical call context under "CommonFunction.GetScopeInfo_&lt;id&gt;". An empty string
        /// is also stored when no row is found, so a later call in the same context returns it
        /// without another query.
        /// </summary>
        private static string GetScopeInfo(Context ctx, long scopeId)
        {
            string ckey = String.Format("{0}_{1}", region + ".GetScopeInfo", scopeId);
            object o = CallContext.GetData(ckey);
            if (o != null)
            {
                return o.ToString();
            }
            // The locale ID is an int formatted into the SQL for both name-table joins, while the
            // entry ID goes in as a parameter; the LEFT JOINs keep the row when a name is missing
            // for that locale.
            string sql = string.Format(@"SELECT PEL.FNAME FTYPENAME,EL.FNAME SCOPENAME FROM T_CR_SCOPE E 
                                            LEFT JOIN T_CR_SCOPE_L EL ON EL.FENTRYID=E.FENTRYID AND EL.FLOCALEID={0}
                                            LEFT JOIN T_CR_SCOPETYPE PE ON PE.FID=E.FID
                                            LEFT JOIN T_CR_SCOPETYPE_L PEL ON PEL.FID=PE.FID AND PEL.FLOCALEID={0}
                                            WHERE E.FENTRYID=@FENTRYID ", ctx.UserLocale.LCID);
            SqlParam sqlParam = new SqlParam("@FENTRYID", KDDbType.Int64, scopeId);
            string retInfo = string.Empty;
            using (var reader = DBUtils.ExecuteReader(ctx, sql, sqlParam))
            {
                if (reader.Read())
                {
                    // Only the first row is read.
                    retInfo = ResManager.LoadKDString("合并方案：", "002408000005393", SubSystemType.CR) + reader["FTYPENAME"].ToString() + "|" + ResManager.LoadKDString("合并范围：", "002408000005394", SubSystemType.CR) + reader["SCOPENAME"].ToString();
                }
            }
            CallContext.SetData(ckey, retInfo);
            return retInfo;
        }
        /// <summary>
        /// Writes one success entry to the operation log for a report. CREKDReport reports are
        /// logged under subsystem CR and get scope text when FScopeId is positive; other reports
        /// use subsystem 7 and no scope text.
        /// </summary>
        public static void WriteOperateLog(Context ctx, EKDReport report, KDSEnums.KDOperNumber operNumber)
        {
            string scopeInfo = string.Empty;
            CREKDReport crReport = report as CREKDReport;
            string subSystemId = "7";
            if (crReport != null)
            {
                subSystemId = "CR";
                if (crReport.FScopeId > 0)
                {
                    scopeInfo = GetScopeInfo(ctx, crReport.FScopeId);
                }
            }
            // A blank title is fetched and written back into report.TitleInfo, so the caller's
            // report object is changed.
            if (string.IsNullOrWhiteSpace(report.TitleInfo))
            {
                KDSCommonService kDSCommonService = new KDSCommonService();
                report.TitleInfo = kDSCommonService.GetReportTitleInfo(ctx, report);
            }

            string opName = operNumber.GetDescription();
            // Description format: title, a slash, scope text, a space, the operation description,
            // then the localized success word; without scope text the slash is still present.
            string description = string.Format("{0} {1}{2}", report.TitleInfo + "/" + scopeInfo, opName, ResManager.LoadKDString("成功", "002408000005381", SubSystemType.CR));
            // ObjectTypeId comes from GetFormIdByRptType and is empty for report types it does not
            // map.
            LogObject loObj = new LogObject
            {
                Description = description,
                Environment = OperatingEnvironment.WinForm,
                ObjectTypeId = GetFormIdByRptType(report.FRptType),
                OperateName = opName,
                SubSystemId = subSystemId
            };
            Kingdee.BOS.App.LogService.Log log = new Kingdee.BOS.App.LogService.Log();
            log.WriteLog(ctx, loObj);
        }

        public static ItemDataFileTableModel GetItemDataFileTableModel(Context ctx, int startYear, int endYear = 0)
        {
            //如果start 是0，说明不用归档
            int fiscalYear = GetItemDataFiledYear(ctx, startYear, endYear);
            // Whatever year GetItemDataFiledYear resolves, 0 included, is passed straight to the
            // model.
            return new ItemDataFileTableModel(fiscalYear);
        }
        /// <summary>
        /// Finds the archive whose end year covers the given year range. The query lists end years
        /// at or after the year in ascending order and ExecuteScalar takes the first, so the
        /// nearest archive end wins, with 0 when none exists. With archives ending at 10 and 20:
        /// start 12, end 18 both give 20, which is returned; start 8, end 18 give 10 and 20, and
        /// the method throws.
        /// </summary>
        public static int GetItemDataFiledYear(Context ctx, int startYear, int endYear = 0)
        {
            // Both years 0 means no archive lookup at all.
            if (startYear == 0 && endYear == 0)
            {
                return 0;
            }
            string sql = "select FENDYEAR from T_KDS_ITEMDATAFILE where FENDYEAR>=@FYEAR order by FENDYEAR";
            int startFileYear = DBUtils.ExecuteScalar<int>(ctx, sql, 0,
               new SqlParam("@FYEAR", KDDbType.Int32, startYear));

            // Without an end year only the start year decides.
            if (endYear == 0)
            {
                return startFileYear;
            }
            int endFileYear = DBUtils.ExecuteScalar<int>(ctx, sql, 0,
               new SqlParam("@FYEAR", KDDbType.Int32, endYear));
            if (startFileYear == endFileYear)
            {
                return startFileYear;
            }
            throw new KDBusinessException("", ResManager.LoadKDString("给定年度没有归档在一起，操作失败。如要操作请先执行项目数据反归档。", "00215139030032431", SubSystemType.CR));
        }

        /// <summary>
        /// Throws for users holding a view-only license and returns silently otherwise; the message
        /// names the operation when CommonHelper has a name for it.
        /// </summary>
        public static void CheckIsViewOnlyUser(Context ctx, KDSEnums.KDOperNumber operNumber)
        {
            var isViewOnlyUser = LicenseVerifier.IsViewOnlyUser(ctx);
            if (isViewOnlyUser)
            {
                var formName = CommonHelper.GetOperateNumberName(operNumber);
                if (string.IsNullOrWhiteSpace(formName))
                {
                    throw new KDBusinessException("", string.Format(ResManager.LoadKDString("用户“{0}”为仅查询许可用户，不能执行当前操作，请联系系统管理员！", "00215139030034354", SubSystemType.CR), ctx.UserName));
                }
                else
                {
                    throw new KDBusinessException("", string.Format(ResManager.LoadKDString("用户“{0}”为仅查询许可用户，不能执行“{1}”操作，请联系系统管理员！", "00215139030034355", SubSystemType.CR), ctx.UserName, formName));
                }
            }
        }

        /// <summary>
        /// 提交网控记录
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="interList"></param>
        public static void CommitNetCtrlByUser(Context ctx, List<string> interList)
        {
            // Deletes the network-control records of the current user and context token for the
            // given IDs. User and token are parameters; the IDs become quoted literals with
            // embedded quotes doubled by EscapeSqlString, e.g. a and b give FINTERID in ('a','b').
            var sql = "delete from  T_BAS_NETWORKCTRLRECORDS where FUSERID=@FUSERID and FTOKEN=@FTOKEN and {0}";
            var param = new List<SqlParam>();
            param.Add(new SqlParam("@FUSERID", System.Data.DbType.Int32, ctx.UserId));
            param.Add(new SqlParam("@FTOKEN", System.Data.DbType.String, ctx.ContextId));
            string strWhere = "";
            if (interList.Count > 1)
            {
                strWhere = " FINTERID in (" + String.Join(",", interList.Select(inter => "'" + EscapeSqlString(inter) + "'")) + ")";
            }
            else if(interList.Count == 1)
            {
                strWhere = "FINTERID ='" + EscapeSqlString(interList[0]) + "'";
            }
            else
            {
                // An empty list deletes nothing; formatting the SQL without a condition would
                // leave a dangling "and".
                return;
            }
            sql = string.Format(sql, strWhere);
            DBUtils.Execute(ctx, sql, param);

        }

        /// <summary>
        /// Doubles single quotes for SQL literals; null is returned as null.
        /// </summary>
        private static string EscapeSqlString(string value)
        {
            return value == null ? value : value.Replace("'", "''");
        }

        /// <summary>
        /// Maps a report type to its form ID; IndependentReport and SingleRpt share CR_SingleRpt,
        /// and any other type returns an empty string.
        /// </summary>
        public static string GetFormIdByRptType(KDSEnums.enuReportType rptType)
        {
            string formID = "";
            switch (rptType)
            {
                case KDSEnums.enuReportType.KDSRpt:
                    formID = "KDS_Report";
                    break;
                case KDSEnums.enuReportType.AmendReport:
                    formID = "CR_ConsolidatedRpt";
                    break;
                case KDSEnums.enuReportType.SummaryRpt:
                    formID = "CR_SummaryRpt";
                    break;
                case KDSEnums.enuReportType.WorkingPaperRpt:
                    formID = "CR_WorkingPaperRpt";
                    break;
                case KDSEnums.enuReportType.IndependentReport:
                case KDSEnums.enuReportType.SingleRpt:
                    formID = "CR_SingleRpt";
                    break;
                case KDSEnums.enuReportType.ParallelReport:
                    formID = "KDS_AMBReport";
                    break;
                default:
                    break;
            }

            return formID;
        }
    }

}
