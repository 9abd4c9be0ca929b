/*
 * Works out which saved report item data already exists and recomputes sum items on report item
 * data. GetDeleteItemDataInfo resolves the items' IDs and data type IDs and stages them with year,
 * period and dimension in a session temp table. It then reads back the stored item data rows that
 * match the report's type, cycle, currency, unit and formula style, and returns five lookups in a
 * fixed order. UpdateSumItemData loads the sample's sum items and expands each formula into detail
 * codes with GetItemDetailExpression and GetDetailItemNumber. For each amount column, it gathers
 * detail amounts from the in-memory rows through GetDetailItemFilter and, for FAmount only, from
 * stored data through UpdateFAmountDataColumn, before UpdateFinalItemSumAmount applies them. Both
 * detail sources key amounts as item:type:year:period:dimension, so they fill one shared
 * dictionary.
 */
using Kingdee.BOS.App.Core.Query;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.KDSReportEntity.BusinessClass;
using Kingdee.BOS.KDSReportEntity.Entity;
using Kingdee.BOS.KDSReportEntity.Expressions;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Util;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Kingdee.BOS.Resource;
using Kingdee.BOS.KDSReportCommon.Enums;
using System.Text;

namespace Kingdee.BOS.App.KDSService
{
    /// <summary>
    /// 报表(填报表/电子表),根据报表项目取数接口
    /// </summary>
    public partial class RptInfoServiceFunc
    {
        #region 第一组:保存报表是否真正需要保存数据

        /// <summary>
        /// 第一步:作用:获取无需删除报表模板
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="report"></param>
        /// <returns></returns>
        public virtual List<object> GetDeleteItemDataInfo(Context ctx, Dictionary<string, EKDItem> dctItems, EKDReport report)
        {
            //返回结果
            List<object> lisTemDataFile = new List<object>();

            #region 获取该报表关联的报表项目ID与实际金额字典

            // The returned list holds five entries in this order: the matched FItemDataID strings,
            // the composite key to FRptID map, the item key to report item ID map, the item key to
            // data type ID map, and the composite key plus FRptID to FAmount map. The list is
            // untyped, so the order of the Add calls at the end is the only thing that tells the
            // entries apart.
            using (var session = new Kingdee.BOS.App.Data.SessionScope())
            {
                #region 定义本方法使用到的变量

                //记录无需删除的报表模板
                List<object> lisTempData = new List<object>();

                //记录记录ID-实际金额的字典
                Dictionary<string, long> dctAmount1 = new Dictionary<string, long>();

                //记录ID-报表数据类型ID的字典
                Dictionary<string, long> dctAmount2 = new Dictionary<string, long>();

                //记录ID+报表模板类型格式字符串-报表模板ID
                Dictionary<string, string> dctItemAmount = new Dictionary<string, string>();

                //记录报表模板ID+报表模板类型-实际发生金额的字典
                Dictionary<string, decimal> dctItemValue = new Dictionary<string, decimal>();

                //报表取数
                QueryService queryService = new QueryService();

                // The builder serves the item query first and is then replaced by a new instance
                // for the data type query, so the first query's join and parameter are not carried
                // over.
                QueryBuilderParemeter querySQLStr = new QueryBuilderParemeter();

                // This stays empty when dctItems is empty. The join on the temp table is then
                // skipped, and the stored data is filtered only by the report conditions.
                string strTableName = string.Empty;    //记录报表项目ID和报表数据类型ID对应的临时表存储表名

                #endregion 定义本方法使用到的变量

                ServiceFactory.GetService<IDBService>(ctx);

                #region 查询模板的报表项目ID和报表数据类型ID,插入临时表

                if (dctItems.Count > 0)
                {
                    //报表项目
                    var lstItemNumberAll = dctItems.Select(p => p.Value.FItemNumber).Distinct().ToArray();

                    // Builds a table expression over one parameter holding all distinct item
                    // numbers. The RelationIn join uses it to limit KDS_RptItem to those numbers,
                    // so one query resolves every number instead of one query per item.
                    string strJoinSQLItemAll = StringUtils.GetSqlWithCardinality(lstItemNumberAll.Length, "@FID", 3, true);

                    querySQLStr.FormId = "KDS_RptItem";
                    querySQLStr.SelectItems = SelectorItemInfo.CreateItems("FItemID,FNumber");

                    querySQLStr.ExtJoinTables.Add(new ExtJoinTableDescription()
                    {
                        FieldName = "FID",
                        JoinOption = QueryBuilderParemeter.JoinOption.RelationIn,
                        ScourceKey = "FNumber",
                        TableName = strJoinSQLItemAll,
                        TableNameAs = "Tmp",
                    });

                    // The same SqlParam goes both into the builder and into the list passed to
                    // GetDataTable.
                    SqlParam para1 = new SqlParam("@FID", KDDbType.Udt_IdSkip, lstItemNumberAll);
                    List<SqlParam> paramList = new List<SqlParam>();
                    querySQLStr.SqlParams.Add(para1);
                    paramList.Add(para1);

                    //报表项目ID
                    var dtItemData1 = queryService.GetDataTable(ctx, querySQLStr, paramList);

                    // lstItemNumberAll is reused for the distinct data type numbers, which the
                    // second query resolves to FDataTypeID in the same way.
                    lstItemNumberAll = dctItems.Select(item => item.Value.FItemDataTypeNumber).Distinct().ToArray();

                    strJoinSQLItemAll = StringUtils.GetSqlWithCardinality(lstItemNumberAll.Length, "@FID", 3, true);

                    querySQLStr = new QueryBuilderParemeter();

                    querySQLStr.FormId = "KDS_RptItemDataType";
                    querySQLStr.SelectItems = SelectorItemInfo.CreateItems("FDataTypeID,FNumber");

                    querySQLStr.ExtJoinTables.Add(new ExtJoinTableDescription()
                    {
                        FieldName = "FID",
                        JoinOption = QueryBuilderParemeter.JoinOption.RelationIn,
                        ScourceKey = "FNumber",
                        TableName = strJoinSQLItemAll,
                        TableNameAs = "Tmp",
                    });


                    para1 = new SqlParam("@FID", KDDbType.Udt_IdSkip, lstItemNumberAll);
                    paramList = new List<SqlParam>();
                    paramList.Add(para1);

                    querySQLStr.SqlParams.Add(para1);
                    var dtItemData2 = queryService.GetDataTable(ctx, querySQLStr, paramList);

                    strTableName = DBUtils.CreateSessionTemplateTable(ctx, "TM_CR_RptItemInfo", RPTITEMINFOTEMPTABLEFIELD);

                    // Grouping by FNumber gives a lookup by number that tolerates repeated numbers
                    // in the result; only the first row of each group is read below.
                    var dctItem1 = dtItemData1.AsEnumerable().GroupBy(p => p["FNumber"].ToString()).ToDictionary(o => o.Key);
                    var dctItem2 = dtItemData2.AsEnumerable().GroupBy(p => p["FNumber"].ToString()).ToDictionary(o => o.Key);

                    DataTable dt = new DataTable(strTableName);
                    dt.Columns.Add(new DataColumn("FRptItemID"));
                    dt.Columns.Add(new DataColumn("FItemDataTypeID"));
                    dt.Columns.Add(new DataColumn("FYear"));
                    dt.Columns.Add(new DataColumn("FPeriod"));
                    dt.Columns.Add(new DataColumn("FRptDimension"));

                    foreach (var item in dctItems)
                    {
                        // An item that already carries a positive ID keeps it. Only IDs of zero or
                        // less are looked up by number, and an unknown number throws before any
                        // row reaches the temp table.
                        long lngRptItemID = item.Value.FItemID;

                        if (lngRptItemID <= 0)
                        {
                            if (dctItem1 != null && dctItem1.TryGetValue(item.Value.FItemNumber, out var temp))
                            {
                                lngRptItemID = Convert.ToInt64(temp.First()["FItemID"]);
                            }
                            else
                            {
                                throw new Exception(string.Format(ResManager.LoadKDString("报表项目数据保存不成功,编码为{0}的报表项目不存在,请调整报表模板后使用新模板。", "002408030020611", SubSystemType.KDS),
                                    item.Value.FItemNumber));
                            }
                        }
                        // Keys come from dctItems, so they are unique and Add cannot collide.
                        dctAmount1.Add(item.Key, lngRptItemID);

                        // Data type IDs follow the same rule as item IDs, with their own error
                        // message.
                        long lngRptItemDataTypeID = item.Value.FItemDataTypeID;

                        if (lngRptItemDataTypeID <= 0)
                        {
                            if (dctItem2 != null && dctItem2.TryGetValue(item.Value.FItemDataTypeNumber, out var temp))
                            {
                                lngRptItemDataTypeID = Convert.ToInt64(temp.First()["FDataTypeID"]);
                            }
                            else
                            {
                                throw new Exception(string.Format(ResManager.LoadKDString("报表项目数据保存不成功,编码为{0}的项目数据类型不存在,请调整报表模板后使用新模板。", "002408030020612", SubSystemType.KDS),
                                    item.Value.FItemDataTypeNumber));
                            }
                        }
                        dctAmount2.Add(item.Key, lngRptItemDataTypeID);

                        int intYear = item.Value.FYear;
                        int intPeriod = item.Value.FPeriod;

                        DataRow dr = dt.NewRow();
                        dr["FRptItemID"] = lngRptItemID;
                        dr["FItemDataTypeID"] = lngRptItemDataTypeID;
                        dr["FYear"] = intYear;
                        dr["FPeriod"] = intPeriod;
                        // A null, empty or whitespace dimension is written as a single space, so
                        // the temp table never holds a blank. The equality join on FRptDimension
                        // then matches only stored rows whose dimension is that same single space.
                        dr["FRptDimension"] = string.IsNullOrWhiteSpace(item.Value.FRptDimension) ? " " : item.Value.FRptDimension;
                        dt.Rows.Add(dr);
                    }

                    // Rows go in through one bulk call after the loop, so an exception inside the
                    // loop leaves the temp table without rows.
                    DBUtils.BulkInserts(ctx, dt);

                    // The index on the five join columns is built only on SQL Server.
                    if (ctx.DatabaseType == DatabaseType.MS_SQL_Server)
                    {
                        string strSQLIndex = string.Format("CREATE INDEX IDX_TM_CR_RptItemInfoSql ON {0} (FRptItemID ,FItemDataTypeID,FYear,FPeriod,FRptDimension)", strTableName);
                        DBUtils.CreateSessionTemplateTableIndex(ctx, strSQLIndex);
                    }
                }

                #endregion 查询模板的报表项目ID和报表数据类型ID,插入临时表

                #region 查询模板的报表项目ID

                StringBuilder strSQLInfo = new StringBuilder();
                List<SqlParam> lstSqlParams = new List<SqlParam>();

                // The item data table name depends on the report year through
                // GetItemDataFiledYear; UpdateFAmountDataColumn uses the same lookup.
                ItemDataFileTableModel ItemDataFileTableModel = new ItemDataFileTableModel(ServiceFactory.GetKDSCommonService(ctx).GetItemDataFiledYear(ctx, report.FYear, 0));

                strSQLInfo.AppendFormat("SELECT a.FItemDataID,a.FRptID,a.FRptItemID,a.FItemDataTypeID,a.FYear,a.FPeriod,\r\n" +
                "a.FAmount,a.FItemFormulaType,a.FRptDimension FROM {0} a ", ItemDataFileTableModel.KDS_RptItemData);
                // The inner join keeps only stored rows whose item, data type, year, period and
                // dimension all equal a row staged above.
                if (!strTableName.IsNullOrEmptyOrWhiteSpace())
                {
                    strSQLInfo.AppendFormat(" INNER JOIN {0} b ON a.FRptItemID = b.FRptItemID " +
                    "\r\nAnd a.FItemDataTypeID = b.FItemDataTypeID\r\nAnd a.FYear = b.FYear And a.FPeriod = b.FPeriod AND a.FRptDimension=b.FRptDimension ", strTableName);
                }
                // WHERE 1=1 lets every following condition begin with AND, including the text
                // returned by GetDeleteItemDataInfoFilterForCR.
                strSQLInfo.Append(" WHERE 1=1 ");

                //过滤条件
                strSQLInfo.Append(GetDeleteItemDataInfoFilterForCR(report));

                //取指定模板的数据
                switch (report.FRptType)
                {
                    // The three template types filter by report type alone, so rows saved by any
                    // report of that type match. The analysis type filters by its own FRptID
                    // through a parameter. Every other type also narrows by FAcctSystemID, FOrgID,
                    // FProfitCenterId and FPolicyId.
                    case Kingdee.BOS.KDSReportCommon.Enums.KDSEnums.enuReportType.FINREPORTREAL:
                    case Kingdee.BOS.KDSReportCommon.Enums.KDSEnums.enuReportType.FINREPORTSTD:
                    case Kingdee.BOS.KDSReportCommon.Enums.KDSEnums.enuReportType.EXCELREPORT:
                        {
                            strSQLInfo.AppendFormat(" AND FRptType =  {0}", Convert.ToInt32(report.FRptType));
                        }
                        break;
                    case Kingdee.BOS.KDSReportCommon.Enums.KDSEnums.enuReportType.FINANALYSEREPORT:
                        {
                            strSQLInfo.Append(" AND FRPTID=@FRptID ");
                            lstSqlParams.Add(new SqlParam("@FRptID", KDDbType.String, report.FRptID.ToString()));
                        }
                        break;
                    default:
                        strSQLInfo.AppendFormat(" AND FRptType =  {0}", Convert.ToInt32(report.FRptType));
                        strSQLInfo.AppendFormat(" AND  FAcctSystemID = {0} And FOrgID = {1} And FProfitCenterId = {2} And FPolicyId = {3} ", report.FAcctSystemId, report.FOrgId, report.FProfitCenterId, report.FAcctPolicyId);
                        break;
                }

                // Currency and unit are read from the first sheet, so Sheets must hold at least
                // one entry.
                strSQLInfo.AppendFormat(" And FCycleID = {0}  ", Convert.ToInt32(report.FCycleID));
                strSQLInfo.AppendFormat(" And FCurrencyID = {0} And FCurrUnitID = {1} ", report.Sheets[0].FCurrencyID, report.Sheets[0].FCurrUnit);
                // A CUSTOMIZE style selects rows stored with formula type '0', and every other
                // style selects '1'.
                strSQLInfo.AppendFormat(" And FItemFormulaType = '{0}' ", report.FRptStyleType == KDSEnums.enuRptStyleType.CUSTOMIZE ? "0" : "1");

                //获取指定模板的数据
                using (var reader = DBUtils.ExecuteReader(ctx, strSQLInfo.ToString(), lstSqlParams))
                {
                    string strKey = "";
                    string strCalKey1 = "";
                    while (reader.Read())
                    {
                        // Every matched row's ID is collected, even when its key repeats an
                        // earlier row.
                        lisTempData.Add(DBReaderUtils.GetString(reader, "FItemDataID"));

                        //主键
                        strKey = string.Format("{0}|{1}|{2}|{3}|{4}|{5}|{6}",
                                reader["FRptItemID"],
                                reader["FItemDataTypeID"],
                                reader["FYear"],
                                reader["FPeriod"],
                                reader["FItemFormulaType"],
                                reader["FRptDimension"],
                                report.FCurrencyID).TrimEnd(Array.Empty<char>());

                        //记录报表模板ID
                        if (!dctItemAmount.ContainsKey(strKey))
                        {
                            // Only the first row for a key records its FRptID and amount; later
                            // rows with that key are ignored. Example: item 1001, type 7, year Y,
                            // period 3, formula type 1, dimension " " and currency 1 give
                            // "1001|7|Y|3|1| |1", and the amount map keys this with the FRptID
                            // appended, such as "1001|7|Y|3|1| |1|88". TrimEnd with no characters
                            // trims trailing white space.
                            string itemId = DBReaderUtils.GetString(reader, "FRptID");
                            dctItemAmount.Add(strKey, itemId);

                            //纵横和公式关联的存在多个
                            strCalKey1 = string.Format("{0}|{1}", strKey, itemId);
                            if (!dctItemValue.ContainsKey(strCalKey1))
                            {
                                //记录每个报表模板对应的实际发生金额
                                dctItemValue.Add(strCalKey1, DBReaderUtils.GetValue<decimal>(reader, "FAmount"));
                            }
                        }
                    }
                    
                }

                // The session temp table is dropped once the reader has been consumed, because
                // nothing after the join needs it.
                DBUtils.DropSessionTemplateTable(ctx, strTableName);

                lisTemDataFile.Add(lisTempData);
                lisTemDataFile.Add(dctItemAmount);
                lisTemDataFile.Add(dctAmount1);
                lisTemDataFile.Add(dctAmount2);

                //记录报表模板ID+报表模板类型-实际发生金额
                lisTemDataFile.Add(dctItemValue);
                #endregion 查询模板的报表项目ID
            }

            #endregion 获取该报表关联的报表项目ID与实际金额字典

            return lisTemDataFile;
        }

        /// <summary>
        /// 多月份取数时过滤条件
        /// </summary>
        public virtual string GetDeleteItemDataInfoFilterForCR(EKDReport report)
        {
            // The base version adds no condition. An override's text is appended right after WHERE
            // 1=1 and before the report type conditions, so it must begin with AND to keep the
            // statement valid.
            return string.Empty;
        }

        /// <summary>
        /// 重新计算合计项目指标
        /// </summary>
        /// <param name="dtItemData">项目指标值集合</param>
        public void UpdateSumItemData(Context context, DataTable dtItemData, EKDReport report, string strRptSampleId)
        {
            // Recalculation runs only when the report's formula defaults turn on RecalWithItemSum.
            // The same flag later decides whether nested sum items are expanded.
            FormulaDefaultParams defaultParams = report.GetEKDReportFormulaDefaultParams();
            if (!defaultParams.RecalWithItemSum)
            {
                return;
            }

            StringBuilder strSql = new StringBuilder();
            List<SqlParam> lstSqlParams = new List<SqlParam>();
            // A null sample ID is sent as an empty string, so the parameter always has a value.
            lstSqlParams.Add(new SqlParam("@FRptSampleId", KDDbType.String, strRptSampleId ?? string.Empty));
            strSql.AppendLine(" Select Distinct bri.FNumber as ItemNumber,bri.FAcctFormula as CalcExpress,FIsSumItem From t_BD_RptItem bri ");
            strSql.AppendLine("     Inner Join T_Kds_ItemInSampleEntry kiise On kiise.FRptItemID = bri.FItemID");
            strSql.AppendLine("     Inner Join T_Kds_ItemInSample kiis On kiis.FID = kiise.FID");
            strSql.AppendLine("   Where FIsSumItem = '1' And ");
            // For a MANAGEREPORT the passed ID is a report ID, and its sample is looked up in
            // t_Kds_Rpt; for other types the ID is used as the sample ID directly.
            if (report.FRptType == KDSEnums.enuReportType.MANAGEREPORT)
            {
                strSql.Append("  kiis.FRptID In ( Select FSampleId From t_Kds_Rpt Where FRptId =  @FRptSampleId ) ;");
            }
            else
            {
                strSql.Append(" kiis.FRptID = @FRptSampleId ;");
            }

            // The FIsSumItem filter makes every returned row a sum item, and DISTINCT drops
            // repeats. An empty result leaves dtItemData untouched.
            DataTable dtItemToSum = DBUtils.ExecuteDataSet(context, strSql.ToString(), lstSqlParams).Tables[0];
            if (dtItemToSum is null || dtItemToSum.Rows.Count <= 0)
            {
                return;
            }

            // Expressions are expanded once here and shared by every amount column.
            var dctItemSumExpression = GetItemDetailSumExpression(dtItemToSum, defaultParams);

            Dictionary<string, IGrouping<string, DataRow>> dctItemData = new Dictionary<string, IGrouping<string, DataRow>>();
            // dtItemData must have an ItemNumber column. Grouping by it lets GetDetailItemFilter
            // find every row of a sum item or detail item by its code; the empty dictionary
            // created just above is replaced.
            dctItemData = dtItemData.AsEnumerable()
                .GroupBy(p => p["ItemNumber"].ToString()).ToDictionary(p => p.Key);

            foreach (DataColumn dataColumn in dtItemData.Columns)
            {
                // Each column whose name ends with "amount", ignoring case, is recalculated
                // separately, for example FAmount.
                if (dataColumn.ColumnName.EndsWith("amount", StringComparison.OrdinalIgnoreCase))
                {
                    UpdateEachColumnAmount(context, dtItemData, report, dctItemSumExpression, dataColumn.ColumnName, dctItemData);
                }
            }
        }


        /// <summary>
        /// 根据用于计算合计项目的详细科目表达式，获取详细科目指标集合，并计算用于修改合计项目的表达式集合
        /// 解析表达式，将需要修改的指标表达式与实际的指标值对应起来
        /// </summary>
        /// <param name="context">上下文</param>
        /// <param name="strAmountFiledName">项目取数的金额字段名</param>
        /// <param name="dctItemSumExpression">用于修改合计项目的计算表达式</param>
        /// <param name="dctItemData">修改合计项目的金额计算时，明细科目表达式中每个项目实际发生金额</param>
        private void UpdateEachColumnAmount(Context context, DataTable dtItemData, EKDReport report, Dictionary<string,
            Tuple<string, List<string>>> dctItemSumExpression, string strAmountFiledName,
            Dictionary<string, IGrouping<string, DataRow>> dctItemData)
        {
            // Each column starts with a new amount dictionary, so one column's detail values never
            // feed another column's sums.
            Dictionary<string, decimal> dctItemAmount = new Dictionary<string, decimal>();

            // Fills dctItemAmount from rows already in dtItemData, and returns the detail codes
            // with no rows there as "item,type,year,period,dimension" strings.
            List<string> lstDetailItemFilter = GetDetailItemFilter(dctItemSumExpression, dtItemData,
                dctItemAmount, strAmountFiledName, dctItemData);
            //检查是否还有没取到金额的公式和单据线接口中获取的数据项目，这儿取FAmount
            if (strAmountFiledName.Equals("FAmount", StringComparison.OrdinalIgnoreCase))
            {
                // Only the FAmount column falls back to stored data for those missing details; for
                // other amount columns they stay absent from dctItemAmount.
                UpdateFAmountDataColumn(context, lstDetailItemFilter, report, dctItemAmount);
            }

            // Receives the expanded expressions and whatever detail amounts were found, and writes
            // the sum results into the named column of dtItemData.
            UpdateFinalItemSumAmount(dctItemSumExpression, dctItemAmount, dtItemData, strAmountFiledName);
        }

        /// <summary>
        /// 从已保存的报表项目数据中获取明细项目的金额
        /// </summary>
        private void UpdateFAmountDataColumn(Context context, List<string> lstDetailItemFilter,
            EKDReport report, Dictionary<string, decimal> dctItemAmount)
        {

            // Stages the missing detail keys in a temp table and joins stored item data to it by
            // item number, data type number, year, period and dimension. The results are limited
            // to the report's cycle, currency, policy, currency unit and report type.
            StringBuilder strSql = new StringBuilder();
            string strTempTable = CommonFunction.CreateItemTempTable(context, lstDetailItemFilter);

            ItemDataFileTableModel ItemDataFileTableModel = new ItemDataFileTableModel(ServiceFactory.GetKDSCommonService(context).GetItemDataFiledYear(context, report.FYear, 0));
            string strRptItemDataTableName = ItemDataFileTableModel.KDS_RptItemData;
            // A CR report with status "C" reads the CR item data table instead of the KDS one;
            // both names come from the same year-based model.
            if (report is CREKDReport crReport && crReport.FReportStatus == "C")
            {
                strRptItemDataTableName = ItemDataFileTableModel.CR_RptItemData;
            }

            strSql.Clear();
            strSql.AppendLine(" Select bri.FNumber as ItemNumber,bridt.FNumber as ItemDataTypeNumber,krid.FYear,krid.FPeriod,krid.FAmount,krid.FRptDimension ");
            strSql.AppendFormat("  From {0} krid ", strRptItemDataTableName);
            strSql.AppendLine("  Inner Join t_BD_RptItem bri On krid.FRptItemID = bri.FItemID  ");
            strSql.AppendLine("  Inner Join t_BD_RptItemDataType bridt On krid.FItemDataTypeID = bridt.FDataTypeID");
            strSql.AppendFormat("  Inner Join {0} temp On temp.FItemNumber = bri.FNumber And temp.FItemDataTypeNumber = bridt.FNumber And ", strTempTable);
            strSql.AppendLine("    temp.FYear = krid.FYear And temp.FPeriod =  krid.FPeriod and temp.FRptDimension=krid.FRptDimension ");
            strSql.AppendFormat("  Where krid.FCycleID ='{0}' And krid.FCurrencyID = {1} And krid.FPolicyId = {2} ",
                Convert.ToInt32(report.FCycleID), report.FCurrencyID, report.FAcctPolicyId);
            strSql.AppendFormat("   And krid.FCurrUnitID = {0} And krid.FRptType = {1}  ;", report.FCurrUnitID, Convert.ToInt32(report.FRptType));
            strSql.AppendLine(" ");

            // The temp table is dropped as soon as the rows are in memory.
            DataTable dtData = DBUtils.ExecuteDataSet(context, strSql.ToString()).Tables[0];
            CommonFunction.DropTempTable(context, strTempTable);

            string strKey = string.Empty;
            foreach (DataRow dr in dtData.Rows)
            {
                // Only nonzero amounts are taken. Zero stored amounts add nothing to
                // dctItemAmount.
                if (Convert.ToDecimal(dr["FAmount"]) != 0)
                {
                    //如果有两个层级维度都被加进合计项明细科目公式中时，这里需要把多个维度取数金额相加
                    strKey = string.Format("{0}:{1}:{2}:{3}:{4}", dr["ItemNumber"], dr["ItemDataTypeNumber"], dr["FYear"], dr["FPeriod"], dr["FRptDimension"]);
                    // Keys use the same "item:type:year:period:dimension" form as
                    // GetDetailItemFilter, so stored amounts sit beside in-memory ones. Several
                    // stored rows with one key are summed; for example, 120 and -20 give 100.
                    if (dctItemAmount.ContainsKey(strKey))
                    {
                        dctItemAmount[strKey] += Convert.ToDecimal(dr["FAmount"]);
                    }
                    else
                    {
                        dctItemAmount.Add(strKey, Convert.ToDecimal(dr["FAmount"]));
                    }
                }
            }
        }

        /// <summary>
        /// 解析需要重新计算的合计项目的表达式集合，获取给合计项目的表达式
        /// </summary>
        /// <param name="drItemToSum">需要解析计算关系的合计项目指标集合</param>  
        /// <param name="defaultParams">公式默认参数</param> 
        private Dictionary<string, Tuple<string, List<string>>> GetItemDetailSumExpression(
            DataTable drItemToSum, FormulaDefaultParams defaultParams)
        {
            //合计项目指标，相应的用于计算合计指标的公式表达式及其所涉及的详细科目
            Dictionary<string, Tuple<string, List<string>>> dctItemSumExpression
                = new Dictionary<string, Tuple<string, List<string>>>();

            //所有报表项目集合，包括可以计算合计项目的详细科目，及用于计算这些详细科目的更详细科目
            Dictionary<string, IGrouping<string, DataRow>> dctItemToSum =
                new Dictionary<string, IGrouping<string, DataRow>>();
            // Maps each sum item code to its expanded formula and the detail codes that formula
            // needs. dctItemToSum is the lookup of which codes are themselves sum items, so
            // references to them can be expanded in place.
            List<string> lstExprDetailItem = null;
            string strSumExpr = string.Empty;

            try
            {
                // The FIsSumItem check repeats the query's own condition, so every row of
                // drItemToSum takes part; DBNull values are excluded before ToString runs.
                dctItemToSum = drItemToSum.AsEnumerable().Where(p => p["FIsSumItem"] != DBNull.Value
                    && p["FIsSumItem"].ToString() == "1")
                    .GroupBy(p => p["ItemNumber"].ToString()).ToDictionary(p => p.Key);

                foreach (DataRow item in drItemToSum.Rows)
                {
                    lstExprDetailItem = new List<string>();
                    strSumExpr = item["CalcExpress"].ToString().Replace("[", "\"").Replace("]", "\"");

                    // A sum item with a blank formula gets no entry and is therefore not
                    // recalculated.
                    if (!string.IsNullOrWhiteSpace(strSumExpr))
                    {
                        strSumExpr = GetItemDetailExpression(dctItemToSum, strSumExpr,
                            lstExprDetailItem, defaultParams.RecalWithItemSum);

                        // When an item number appears on several rows, only the first row's
                        // expression is kept; later rows are still expanded and then discarded.
                        if (!dctItemSumExpression.ContainsKey(item["ItemNumber"].ToString()))
                        {
                            Tuple<string, List<string>> tupleSumExpress =
                                new Tuple<string, List<string>>(strSumExpr, lstExprDetailItem);
                            dctItemSumExpression.Add(item["ItemNumber"].ToString(), tupleSumExpress);
                        }
                    }
                }

                return dctItemSumExpression;
            }
            catch (Exception)
            {
                throw;
            }

        }

        /// <summary>
        /// 解析合计项目的表达式，得到合计项目所涉及的详细科目项目集合
        /// </summary>
        /// <param name="dctItemToSum">需要进行合计公式重新计算的合计项目</param>
        /// <param name="strExpression">页面设置表达式的公式</param>
        /// <param name="lstExprDetailItem">存储合计项目表达式公式需要的详细科目项目编码</param>
        /// <param name="bRecalWithItemSum">是否按合计项目重新计算</param>
        /// <returns>可以识别的，真正用于合计公式的表达式</returns>
        private string GetItemDetailExpression(Dictionary<string, IGrouping<string, DataRow>> dctItemToSum,
            string strExpression, List<string> lstExprDetailItem, bool bRecalWithItemSum)
        {
            // Expands a formula recursively. Each code that is itself a sum item, while
            // bRecalWithItemSum is on, is replaced by a quoted, parenthesised copy of its own
            // expanded formula; every other code is appended to lstExprDetailItem. Example:
            // "[A]+[B]" with sum item A defined as "[C]-[D]" becomes "\"(\"C\"-\"D\")\"+\"B\"",
            // and the list gains C, D and B.
            Expression expr = null;
            strExpression = strExpression.Replace("[", "\"").Replace("]", "\"");  //表达式集合的项目公式格式有些时候["1002"]有些时候是"1002",将表达式切换成可识别的格式

            expr = new Expression(strExpression);
            // Codes come from the parse tree, so every leaf that is not +, -, * or / counts as an
            // item code.
            List<string> lstExprItem = GetDetailItemNumber(expr.ParsedTree);

            // Longer codes are processed first, so lstExprDetailItem receives codes in descending
            // length rather than in formula order.
            lstExprItem.Sort((a, b) => b.Length - a.Length);

            foreach (string item in lstExprItem)
            {
                string ExprItem = item.Replace("\"", "");

                // With bRecalWithItemSum off, nested sum items are kept as plain detail codes.
                // With it on, sum items inside the nested formula go through this same call, so
                // the shared list collects detail codes from every level.
                if (bRecalWithItemSum && dctItemToSum != null && dctItemToSum.TryGetValue(ExprItem, out var temp))
                {
                    string strKey = "\"" + ExprItem + "\"";
                    string strValue = "\"" + string.Format("({0})", GetItemDetailExpression(dctItemToSum,
                        temp.First()["CalcExpress"].ToString(),
                        lstExprDetailItem, bRecalWithItemSum)) + "\"";
                    strExpression = strExpression.Replace(strKey, strValue);
                }
                else
                {
                    lstExprDetailItem.Add(ExprItem);
                }
            }

            return strExpression;
        }

        /// <summary>
        /// 递归解析表达式，获取其涉及的项目列表
        /// </summary>
        /// <param name="expressionTree">待解析的表达式</param>
        /// <returns>项目编码列表</returns>
        private List<string> GetDetailItemNumber(ExpressionTree expressionTree)
        {
            // Returns the codes referenced by a parse tree with quotes stripped. A node with no
            // children returns its own text as the only code. Otherwise, each child with more than
            // one child is searched recursively, and each child with zero or one child contributes
            // its own text unless that text is +, -, * or /. The childless root case does not
            // filter operators.
            List<string> lstItemNumber = new List<string>();

            if (expressionTree.Children.Count == 0)
            {
                lstItemNumber.Add(expressionTree.Text.Replace("\"", ""));
            }
            else
            {

                foreach (ExpressionTree item in expressionTree.Children)
                {
                    string strExprItem = item.Text.Replace("\"", "");

                    if (item.ChildCount > 1)
                    {
                        lstItemNumber.AddRange(GetDetailItemNumber(item));
                    }
                    else
                    {
                        if (!(strExprItem.Equals("+") || strExprItem.Equals("-") ||
                            strExprItem.Equals("*") || strExprItem.Equals("/")))
                        {
                            lstItemNumber.Add(strExprItem);
                        }
                    }
                }
            }

            return lstItemNumber;
        }

        /// <summary>
        /// 获取合计项目的详细科目对应的项目指标以及科目的金额指标
        /// </summary>
        /// <param name="dctItemSumExpression">合计项目表达式</param>
        /// <param name="dtItemData">项目取数的数据表</param>
        /// <param name="dctItemAmount">最终取数的合计科目的指标</param>
        /// <returns>取数结果中没有的明细项目过滤条件</returns>
        private List<string> GetDetailItemFilter(Dictionary<string, Tuple<string, List<string>>> dctItemSumExpression,
            DataTable dtItemData, Dictionary<string, decimal> dctItemAmount, string strAmountFiledName,
            Dictionary<string, IGrouping<string,DataRow>> dctItemData)
        {
            // Walks each sum item present in dtItemData, each of its rows, and each of its detail
            // codes. A detail code found in the data takes the amount from its first row with the
            // same data type, year and period, stored under the sum row's dimension. A detail code
            // absent from the data is listed once for the stored-data lookup. Example: a sum row
            // with type T, year Y, period 3, dimension " " and details A (present) and B (absent)
            // adds "A:T:Y:3: " to dctItemAmount and "B,T,Y,3, " to the list.
            string strKey = string.Empty;
            List<string> lstItemToFilter = new List<string>();

            foreach (var item in dctItemSumExpression)
            {
                if (dctItemData.TryGetValue(item.Key, out var temp))
                {
                    foreach (DataRow itemData in temp)
                    {
                        // dtItemData must provide ItemDataTypeNumber, Year, Period and
                        // RptDimension columns as well as ItemNumber.
                        string strItemDataTypeNumber = itemData["ItemDataTypeNumber"].ToString();
                        string strYear = itemData["Year"].ToString();
                        string strPeriod = itemData["Period"].ToString();
                        string strRptDimension = itemData["RptDimension"].ToString();

                        foreach (string strDetailItem in item.Value.Item2)
                        {
                            if (dctItemData.TryGetValue(strDetailItem, out var itemDetail))
                            {
                                var tempDate = itemDetail.Where(p => p["ItemDataTypeNumber"].ToString() == strItemDataTypeNumber
                               && p["Year"].ToString() == strYear
                               && p["Period"].ToString() == strPeriod).ToList();

                                strKey = string.Format("{0}:{1}:{2}:{3}:{4}", strDetailItem, strItemDataTypeNumber, strYear, strPeriod, strRptDimension);
                                // An existing key is never overwritten, so the first sum row that
                                // produces a key decides its amount. A detail code with no row of
                                // matching type, year and period leaves its key absent.
                                if (!dctItemAmount.ContainsKey(strKey) && tempDate != null && tempDate.Count > 0)
                                {
                                    // The amount is read from the column being recalculated, so
                                    // each amount column draws on its own detail values.
                                    dctItemAmount.Add(strKey, Convert.ToDecimal(tempDate[0][strAmountFiledName]));
                                }
                            }
                            else
                            {
                                // Commas separate the parts here, unlike the colon-separated
                                // amount keys; this string is what UpdateFAmountDataColumn passes
                                // to CreateItemTempTable.
                                string strKey2 = string.Format("{0},{1},{2},{3},{4}", strDetailItem, strItemDataTypeNumber, strYear, strPeriod, strRptDimension);
                                if (!lstItemToFilter.Contains(strKey2))
                                {
                                    lstItemToFilter.Add(strKey2);
                                }
                            }
                        }
                    }
                }
            }
            return lstItemToFilter;          
        }
        #endregion 第一组:保存报表是否需要真正需要数据
    }
}
