/*
 * Does the report engine's database work for report items along two paths. The first collects the
 * dimension data that dynamic report ranges need. It loads every scheme's items into a session
 * temp table, joins that table against stored item data for the report's scope and its child
 * scopes, then groups the rows by dimension combination and dimension key. The second checks a set
 * of reports for report items used more than once. It scans each report's sheet XML for repeated
 * Item( formulas and stops at the first report that has any. If none are found, it fills two
 * temporary tables, assigns new keys to their rows by sequence number, passes both to
 * BuildTmpTab2SharedData and drops them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using Kingdee.BOS.Util;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS;
using System.Data.SqlClient;
using System.Data.Common;
using Kingdee.BOS.KDSReportEntity.Entity;
using Kingdee.BOS.KDSReportCommon;
using Kingdee.BOS.KDSReportEntity.BusinessClass;
using System.Xml.Linq;
using System.IO;
using Kingdee.BOS.KDSReportEntity.Model;

namespace Kingdee.BOS.App.KDSService
{
    /// <summary>
    /// 报表执行引擎
    /// </summary>
    public partial class RptInfoServiceFunc
    {
        /// <summary>
        /// 获取动态表维数据
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="kdsContext"></param>
        /// <param name="crekdReport"></param>
        /// <param name="reportSchemes"></param>
        /// <returns></returns>
        private Dictionary<string, List<KDDynamicDimensionDataGroup>> GetDynamicReportDimensionDatas(Context ctx, KDSContext kdsContext,
            CREKDReport crekdReport, IEnumerable<KeyValuePair<int, KDDynamicRangeSchemeGroup>> reportSchemes)
        {
            // The item data year comes from the report year alone (the end argument is 0), and
            // ItemDataFileTableModel turns it into the table names used in the SQL below, such as
            // CR_RptItemData.
            int reportItemDataYear = Contracts.ServiceFactory.GetKDSCommonService(ctx).GetItemDataFiledYear(ctx, crekdReport.FYear, 0);
            ItemDataFileTableModel itemDataFileTableModel = new ItemDataFileTableModel(reportItemDataYear);

            Dictionary<string, List<KDDynamicDimensionDataGroup>> resultData = new Dictionary<string, List<KDDynamicDimensionDataGroup>>();
            // With no schemes there is nothing to query, so an empty dictionary is returned before
            // any temp table is created.
            if (reportSchemes.Count() <= 0)
            {
                return resultData;
            }
            //取得报表项(可能存在不同年、期间的情况)
            List<string> lstItemFormulaFilter = new List<string>();

            //取得报表中使用到的维度的组合
            HashSet<string> hsDimeKeys = new HashSet<string>();
            // Walks every scheme group and collects two things: one filter entry per report item,
            // and each distinct set of dimension ids a scheme uses.
            foreach (var item in reportSchemes)
            {
                foreach (var scheme in item.Value)
                {
                    foreach (var rptitem in scheme.Items)
                    {
                        // Year and Period on the item are offsets added to the report's own
                        // values, e.g. report period 3 and item Period -1 give filter period 2.
                        // The four comma-separated fields must stay integers, because
                        // CreateItemDemensionTempTable parses each one with Convert.ToInt32.
                        lstItemFormulaFilter.Add(string.Format("{0},{1},{2},{3}", rptitem.ItemID, rptitem.ItemDataTypeID, crekdReport.FYear + rptitem.Year, crekdReport.FPeriod + rptitem.Period));
                    }
                    // Dimension ids are sorted before joining, so two schemes listing the same
                    // dimensions in different orders share one key such as "3,7". The key is
                    // compared as text against FDimensionIds in the SQL.
                    string dimeIds = string.Join(",",
                        scheme.Dimensions.Select(p => { return p.DimensionId; }).OrderBy(p => { return p; }));
                    if (!hsDimeKeys.Any(p => { return p == dimeIds; }))
                    {
                        hsDimeKeys.Add(dimeIds);
                    }
                }
            }
            // The session temp table and the query that reads it run inside one SessionScope.
            using (var scope = new SessionScope())
            {
                // Holds one row per filter entry (item, data type, year, period). The EXISTS
                // clauses join it to item data, so only dimension keys that have data for these
                // exact items and periods come back.
                string tableName = CreateItemDemensionTempTable(ctx, lstItemFormulaFilter);

                long[] _ChildScopeIds = null;
                //获取子集
                _ChildScopeIds = CommonFunction.GetChildScopeIds(ctx, crekdReport.FScopeTypeId, crekdReport.FScopeId);

                // The first branch matches item data stored directly under the report's scope,
                // policy, currency, unit and cycle. Dimension names are taken in the user's locale
                // via FLocaleID, and the dimension-id keys are written into the IN list as quoted
                // strings.
                string strSql = string.Format(@"
                            SELECT T0.FDimensionKey,T0.FDimensionIds,T1.FDimensionID,T1.FDimensionDataID,
                                T1.FDimensionDataNumber,T1.FDimensionDataName,T2.FNumber as FDimensionNumber,
                                T3.FName as FDimensionName
                            FROM {0} T0 INNER JOIN {1} T1
                            ON T0.FDimensionKey=T1.FDimensionKey INNER JOIN T_CR_DIMENSION T2
                            ON T1.FDimensionID=T2.FID INNER JOIN T_CR_DIMENSION_L T3
                            ON T2.FID=T3.FID AND T3.FLocaleID={2}
                            WHERE T0.FDimensionIds IN ({3}) AND EXISTS(
                                SELECT FItemDataID FROM {5} T4
                                                   INNER JOIN {4} TMP ON T4.FRPTITEMID = TMP.FRPTITEMID AND T4.FITEMDATATYPEID=TMP.FITEMDATATYPEID 
                                                                      AND T4.FYEAR = TMP.FYEAR AND T4.FPERIOD=TMP.FPERIOD 
                                WHERE T0.FDimensionKey=T4.FRPTDIMENSION AND FScopeTypeId=@FScopeTypeId AND FScopeId=@FScopeId
                                      AND FPolicyId = @FPolicyId AND FCurrencyID=@FCurrencyID AND FCurrUnitID=@FCurrUnitID AND FCycleID=@FCycleID
                                      AND FRptType=@FRptType AND FItemFormulaType=@FItemFormulaType)",
                            "T_KDS_RptDimensionData", "T_KDS_RptDimensionEntry", ctx.UserLocale.LCID, string.Join(",", hsDimeKeys.Select(dimeIds => string.Format("'{0}'", dimeIds))), tableName, itemDataFileTableModel.CR_RptItemData);

                // The filter values are passed as parameters; the table names, locale, key list
                // and child scope ids are formatted into the text.
                List<SqlParam> paras = new List<SqlParam>();
                paras.Add(new SqlParam("@FScopeTypeId", KDDbType.Int64, crekdReport.FScopeTypeId));
                paras.Add(new SqlParam("@FScopeId", KDDbType.Int64, crekdReport.FScopeId));
                paras.Add(new SqlParam("@FPolicyId", KDDbType.Int64, crekdReport.FAcctPolicyId));
                paras.Add(new SqlParam("@FCurrencyID", KDDbType.Int64, crekdReport.FCurrencyID));
                paras.Add(new SqlParam("@FCurrUnitID", KDDbType.Int64, crekdReport.FCurrUnitID));
                paras.Add(new SqlParam("@FCycleID", KDDbType.Int32, (int)crekdReport.FCycleID));
                paras.Add(new SqlParam("@FRptType", KDDbType.Int32, (int)ItemType.ItemInRpt));
                paras.Add(new SqlParam("@FItemFormulaType", KDDbType.Int32, (int)ItemFormulaType.ItemFormula_2));


                // The second branch matches rows whose FORIGSCOPEID is one of the child scopes.
                // UNION, not UNION ALL, drops rows that both branches return.
                if (_ChildScopeIds.Length > 0)
                {
                    strSql += string.Format(@"
                            UNION   
                            SELECT T0.FDimensionKey,T0.FDimensionIds,T1.FDimensionID,T1.FDimensionDataID,
                                T1.FDimensionDataNumber,T1.FDimensionDataName,T2.FNumber as FDimensionNumber,
                                T3.FName as FDimensionName
                            FROM {0} T0 INNER JOIN {1} T1
                            ON T0.FDimensionKey=T1.FDimensionKey INNER JOIN T_CR_DIMENSION T2
                            ON T1.FDimensionID=T2.FID INNER JOIN T_CR_DIMENSION_L T3
                            ON T2.FID=T3.FID AND T3.FLocaleID={2}
                            WHERE T0.FDimensionIds IN ({3}) AND EXISTS(
                                SELECT FItemDataID FROM {6} T4
                                                   INNER JOIN {4} TMP ON T4.FRPTITEMID = TMP.FRPTITEMID AND T4.FITEMDATATYPEID=TMP.FITEMDATATYPEID 
                                                                      AND T4.FYEAR = TMP.FYEAR AND T4.FPERIOD=TMP.FPERIOD 
                                    WHERE T0.FDimensionKey=T4.FRPTDIMENSION AND FScopeTypeId=@FScopeTypeId2 AND FORIGSCOPEID in ({5})
                                            AND FPolicyId = @FPolicyId2 AND FCurrencyID=@FCurrencyID2 AND FCurrUnitID=@FCurrUnitID2 AND FCycleID=@FCycleID2
                                            AND FRptType=@FRptType2 AND FItemFormulaType=@FItemFormulaType2)",
                                "T_KDS_RptDimensionData", "T_KDS_RptDimensionEntry", ctx.UserLocale.LCID, string.Join(",", hsDimeKeys.Select(dimeIds => string.Format("'{0}'", dimeIds))), tableName, string.Join(",", _ChildScopeIds), itemDataFileTableModel.CR_RptItemData);
                    // The second branch needs its own parameter names, because the first branch's
                    // names are already in the same statement. Its FRptType value comes from
                    // ItemType.ItemBalance.
                    paras.Add(new SqlParam("@FScopeTypeId2", KDDbType.Int64, crekdReport.FScopeTypeId));
                    paras.Add(new SqlParam("@FPolicyId2", KDDbType.Int64, crekdReport.FAcctPolicyId));
                    paras.Add(new SqlParam("@FCurrencyID2", KDDbType.Int64, crekdReport.FCurrencyID));
                    paras.Add(new SqlParam("@FCurrUnitID2", KDDbType.Int64, crekdReport.FCurrUnitID));
                    paras.Add(new SqlParam("@FCycleID2", KDDbType.Int32, (int)crekdReport.FCycleID));
                    paras.Add(new SqlParam("@FRptType2", KDDbType.Int32, (int)ItemType.ItemBalance));
                    paras.Add(new SqlParam("@FItemFormulaType2", KDDbType.Int32, (int)ItemFormulaType.ItemFormula_2));
                }
                strSql += ";";
                //多个SQL,在一个语句返回
                DynamicObjectCollection itemCols = DBUtils.ExecuteDynamicObject(ctx, strSql, null, null, CommandType.Text, paras.ToArray());
                // The rows are already in memory in itemCols, so the temp table can be dropped
                // before grouping starts.
                DBUtils.DropSessionTemplateTable(ctx, tableName);

                // Maps each dimension-id key to its data groups, keyed in turn by FDimensionKey.
                // Every key from hsDimeKeys gets an entry even when no rows match, so the result
                // can hold empty lists.
                Dictionary<string, Dictionary<string, KDDynamicDimensionDataGroup>> dimenRelations = new Dictionary<string, Dictionary<string, KDDynamicDimensionDataGroup>>();
                foreach (var dimeIds in hsDimeKeys)
                {
                    // Turns the key back into the sorted id list, e.g. "3,7" becomes [3, 7].
                    string[] sDimeIds = dimeIds.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    var lstDimensionIds = sDimeIds.Select(p => { return Convert.ToInt32(p); }).ToList();
                    dimenRelations.Add(dimeIds, new Dictionary<string, KDDynamicDimensionDataGroup>());
                    // Selects only the rows returned for this dimension combination.
                    var dd = itemCols.Where(p => { return p["FDimensionIds"].ToString() == dimeIds; });
                    foreach (var item in dd)
                    {
                        string dimenKey = item["FDimensionKey"].ToString();
                        // Rows sharing an FDimensionKey form one group: one KDDynamicDimensionData
                        // per dimension in that combination.
                        if (!dimenRelations[dimeIds].ContainsKey(dimenKey))
                        {
                            dimenRelations[dimeIds].Add(dimenKey, new KDDynamicDimensionDataGroup());
                        }
                        int dimeId = Convert.ToInt32(item["FDimensionID"]);
                        KDDynamicDimensionItem dimension = new KDDynamicDimensionItem(dimeId, item["FDimensionNumber"].ToString(), item["FDimensionName"].ToString());
                        // Position follows the sorted key, so for "3,7" dimension 3 gets 0 and
                        // dimension 7 gets 1. An id not found in the key would get -1.
                        dimension.ColumnRelativePosition = lstDimensionIds.FindIndex(p => p == dimeId);
                        dimenRelations[dimeIds][dimenKey].Add(new KDDynamicDimensionData(dimension, item["FDimensionDataID"].ToString(),
                            item["FDimensionDataNumber"].ToString(), item["FDimensionDataName"].ToString()));
                    }
                }

                // Flattens the inner dictionaries into lists, keeping the dimension-id key as the
                // result key.
                foreach (var item in dimenRelations)
                {
                    List<KDDynamicDimensionDataGroup> dimens = new List<KDDynamicDimensionDataGroup>();
                    foreach (var dimenInfo in item.Value.Values)
                    {
                        dimens.Add(dimenInfo);
                    }
                    resultData.Add(item.Key, dimens);
                }
                return resultData;
            }
        }

        /// <summary>
        /// 创建临时表
        /// </summary>
        /// <param name="context"></param>
        /// <param name="lstItemFormulaFilter"></param>
        /// <returns></returns>
        private string CreateItemDemensionTempTable(Context context, List<string> lstItemFormulaFilter)
        {
            // Returns the session table's name once it is filled, or "" when the table could not
            // be created.
            string tableName = String.Empty;
            //创建报表项临时表
            tableName = DBUtils.CreateSessionTemplateTable(context, "TM_KDS_RptItemData", _RptItemTempTable);
            // If creation fails, the caller gets an empty name and no rows are inserted.
            if (string.IsNullOrWhiteSpace(tableName))
            {
                return "";
            }
            #region 初始化临时表数据

            //批量插入列表(各库支持情况：SQLServer2005、Oracle11G、DB2V9可完成)
            List<string> lstSql = new List<string>();
            string[] strArrItems;
            // Each entry becomes its own INSERT with literal values; Convert.ToInt32 throws on any
            // field that is not an integer. Duplicate entries become duplicate rows.
            foreach (string strId in lstItemFormulaFilter)
            {
                strArrItems = strId.Split(new char[] { ',' });
                lstSql.Add(string.Format(" Insert Into {0} (FRPTITEMID,FITEMDATATYPEID,FYEAR,FPERIOD) Values({1},{2},{3},{4})", tableName,
                    Convert.ToInt32(strArrItems[0]), Convert.ToInt32(strArrItems[1]), Convert.ToInt32(strArrItems[2]), Convert.ToInt32(strArrItems[3])));
            }
            // ExecuteBatch runs all the INSERTs in one call, with the batch size set to the number
            // of statements.
            if (lstSql.Count > 0)
            {
                DBUtils.ExecuteBatch(context, lstSql, lstSql.Count);
            }
            #endregion
            return tableName;
        }

        /// <summary>
        /// 报表校验报表项重复使用拆分并重组公式
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="lstRptId"></param>
        /// <returns></returns>
        public IList<RepeatItemData> CheckItemFormula(Context ctx, IList<string> lstRptId)
        {
            // Returns the repeats found for the given report ids, or an empty list when no ids are
            // given.
            IList<RepeatItemData> dataRes = new List<RepeatItemData>(); ;
            //报表ID列表
            if (lstRptId == null || lstRptId.Count == 0) return dataRes;

            // The context passed to GetReportDetail is marked with the KDS subsystem name.
            KDSContext kdscontext = new KDSContext();
            kdscontext.SubSystemName = "KDS";

            //取得报表数据
            KDSReportInfoService service = new KDSReportInfoService();
            // Ids are parsed with Guid.Parse, so an id that is not a GUID throws here.
            IList<EKDReport> kDReportSample = service.GetReportDetail(ctx, kdscontext, lstRptId.Select(p => Guid.Parse(p)).ToList(), true);

            //取得报表项年份
            int start = kDReportSample.Min(e => { return e.FYear; });
            int end = kDReportSample.Max(e => { return e.FYear; });
            int reportItemDataYear = Contracts.ServiceFactory.GetKDSCommonService(ctx).GetItemDataFiledYear(ctx, start, end);

            ItemDataFileTableModel itemDataFileTableModel = new ItemDataFileTableModel(reportItemDataYear);

            // The sheet XML is checked first. If any report has repeated formulas, those are
            // returned and no temp tables are created.
            dataRes = GetRepeatItemRptIn(ctx, kdscontext, kDReportSample);

            if (dataRes != null && dataRes.Count > 0)
            {
                return dataRes;
            }

            // The item-in-report table must be filled first, because BuildTmpTab4RptItemDataData
            // selects from it.
            string _TraceRptItemTable = CommonFunction.GetTempTableName(ctx);
            CommonFunction.CreateTempTable(ctx, $"CREATE TABLE {_TraceRptItemTable} {_TraceRptItemTempTable}");

            BuildTmpTab4ItemInRptData(ctx, lstRptId, _TraceRptItemTable, itemDataFileTableModel);

            string _ReportItemTable = CommonFunction.GetTempTableName(ctx);
            CommonFunction.CreateTempTable(ctx, $"CREATE TABLE {_ReportItemTable} {_ReportItemTempTable}");
            BuildTmpTab4RptItemDataData(ctx, _ReportItemTable, _TraceRptItemTable);

            // Both filled tables and the item data table model are handed to
            // BuildTmpTab2SharedData for the final result.
            dataRes = BuildTmpTab2SharedData(ctx, _ReportItemTable, _TraceRptItemTable, itemDataFileTableModel);


            // The two temp tables are dropped only after BuildTmpTab2SharedData has read them.
            string[] tmpTables = { _TraceRptItemTable, _ReportItemTable };
            CommonFunction.DropTempTable(ctx, tmpTables, true);

            return dataRes;
        }

        /// <summary>
        /// 取得行间重复使用拆分并重组报表项列表
        /// </summary>
        /// <param name="ctx">上下文</param>
        /// <param name="kdsCtx">KDS 上下文</param>
        /// <param name="ekdReport">列表数据</param>
        /// <returns>查重列表</returns>
        private static IList<RepeatItemData> GetRepeatItemRptIn(Context ctx, KDSContext kdsCtx, IList<EKDReport> ekdReport)
        {
            // Checks reports one at a time and returns the first non-empty repeat list, so later
            // reports are not scanned once a repeat is found.
            foreach (EKDReport item in ekdReport)
            {
                IList<RepeatItemData> res = CheckItemInSample(item);

                if (res != null && res.Count > 0)
                {
                    return res;
                }
            }

            // Null, rather than an empty list, means no report had a repeat; CheckItemFormula
            // checks for both.
            return null;
        }

        /// <summary>
        /// 报表试样重复使用拆分并重组报表项列表
        /// </summary>
        /// <param name="report">报表数据</param>
        /// <returns>查重列表</returns>
        private static IList<RepeatItemData> CheckItemInSample(EKDReport report)
        {
            // Collects every repeat in this report. itemInfo is shared across all sheets, so the
            // same key on two different sheets also counts as a repeat.
            IList<RepeatItemData> repeatSource = new List<RepeatItemData>();
            RepeatItemData repeatInfo;
            StringBuilder keyInfo = new StringBuilder();
            List<string> itemInfo = new List<string>();
            KDZipLib ziplib = new KDZipLib();
            foreach (EKDSheet sheet in report.Sheets)
            {
                // Each sheet's content is unzipped and loaded as XML. Any element whose Tag child
                // starts with Item( (case ignored) marks a cell whose parent element holds the
                // formula.
                byte[] fileData = ziplib.UnZip(sheet.FRptContent);
                MemoryStream ms = new MemoryStream(fileData);
                XDocument xDoc = XDocument.Load(ms);
                var res = from el in xDoc.Descendants()
                          where (el.Name.LocalName == "Tag" && el.Value.StartsWith("Item(", StringComparison.OrdinalIgnoreCase))
                          select el.Parent;
                foreach (XElement ele in res)
                {
                    keyInfo.Clear();
                    // The formula is read from the parent's last child element.
                    string formulaInfo = (ele.LastNode as XElement).Value;
                    //排除换行符
                    formulaInfo = formulaInfo.Replace("\n", ""); 
                    // Split always yields at least one segment, so the Length check that follows
                    // always passes.
                    string[] seg = formulaInfo.Split(new char[] { ',' });
                    if (seg.Length > 0)
                    {
                        // The key is the first and last arguments only, e.g. "Item(12,3,0,0)"
                        // gives "12|0". Two formulas that differ only in their middle arguments
                        // therefore count as repeats.
                        string start = seg[0].Replace("Item(", "");
                        string end = seg[seg.Length - 1].Replace(")", "");
                        keyInfo.Append(start);
                        keyInfo.Append("|");
                        keyInfo.Append(end);
                        //Formula 版本没有存储 FTABLEINDEX,EXCEL版本中存储在FAGGREGATOR及FTABLEINDEX字段中
                        //这边取不到年、期间，维度的信息，所以得不到7字段业务主键
                        if (itemInfo.Contains(keyInfo.ToString()))
                        {
                            // The second and later occurrences of a key are recorded with the row
                            // and column attributes of their cell; the first occurrence is only
                            // remembered.
                            repeatInfo = new RepeatItemData();
                            repeatInfo.rptName = report.FName;
                            repeatInfo.rptNumber = report.FNumber;
                            repeatInfo.sheetName = sheet.FName;
                            repeatInfo.row = Convert.ToInt32(ele.Attribute("row").Value);
                            repeatInfo.column = Convert.ToInt32(ele.Attribute("column").Value);
                            repeatSource.Add(repeatInfo);
                        }
                        else
                        {
                            itemInfo.Add(keyInfo.ToString());
                        }
                    }
                }
            }

            return repeatSource;
        }

        /// <summary>
        /// 报表中项数据分层封装
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="lstRptId"></param>
        /// <param name="tmpTab4ItemInRpt"></param>
        /// <param name="itemDataFileTableModel"></param>
        private void BuildTmpTab4ItemInRptData(Context ctx, IList<string> lstRptId, string tmpTab4ItemInRpt, ItemDataFileTableModel itemDataFileTableModel)
        {
            // Duplicate report ids are removed before they are bound as one GUID table parameter.
            string[] rptId = lstRptId.Distinct().ToArray();

            // GetSqlWithCardinality builds the table expression over the @FID parameter that the
            // INNER JOIN uses to keep only the requested reports.
            string strRptId = StringUtils.GetSqlWithCardinality(rptId.Length, "@FID", WrapType.Bracket, true);
            StringBuilder strSql = new StringBuilder();
            strSql.AppendFormat(" INSERT INTO {0}(FSEQ, FID, FRPTID, FITEMDATAID, FNEWID) ", tmpTab4ItemInRpt);
            strSql.Append(" ( ");
            // Rows are numbered from 1 in FID order, and FNEWID starts at 0 until
            // UpdateTmpTab4ItemInRptPK fills it.
            strSql.Append(" SELECT ROW_NUMBER() OVER (ORDER BY T0.FID ASC) AS FSEQ, T0.FID, T0.FRPTID, T0.FITEMDATAID, 0 ");
            strSql.AppendFormat(" FROM {0} T0 ", itemDataFileTableModel.KDS_ItemInRpt);
            strSql.AppendFormat(" INNER JOIN {0} x on x.FID = T0.FRPTID ", strRptId);
            strSql.Append(" ) ");

            List<SqlParam> paras = new List<SqlParam>();
            paras.Add(new SqlParam("@FID", KDDbType.udt_guid_table, rptId));
            CommonFunction.ExecuteWithTime(ctx, strSql.ToString(), paras);

            // The key update must run after the insert, since it counts and matches the rows just
            // added.
            this.UpdateTmpTab4ItemInRptPK(ctx, tmpTab4ItemInRpt);
        }

        private void UpdateTmpTab4ItemInRptPK(Context ctx, string tmpTab4ItemInRpt)
        {
            // When nothing was inserted, no keys are requested and FNEWID stays 0.
            int totalCount = DBUtils.ExecuteScalar<int>(ctx,
                   string.Format("SELECT COUNT(FID) FROM {0}", tmpTab4ItemInRpt));
            if (totalCount > 0)
            {
                string tempTable = CommonFunction.GetTempTableName(ctx);
                // InsertPKListToTable fills a separate temporary table with totalCount FSEQ/FNEWID
                // rows for T_CR_ITEMINRPT. The MERGE then copies FNEWID onto the row with the same
                // FSEQ, and that helper table is dropped.
                CommonFunction.InsertPKListToTable(ctx, tempTable, "T_CR_ITEMINRPT", totalCount, new Tuple<string, string>("FSEQ", "FNEWID"));
                string sqlTemp = string.Format("MERGE INTO {0} T0 USING {1} B ON (T0.FSEQ=B.FSEQ) WHEN MATCHED THEN UPDATE SET T0.FNEWID=B.FNEWID", tmpTab4ItemInRpt, tempTable);
                CommonFunction.ExecuteWithTime(ctx, sqlTemp, null);
                CommonFunction.DropTempTable(ctx, new string[] { tempTable }, true);
            }
        }

        private void BuildTmpTab4RptItemDataData(Context ctx, string tmpTab4RptItemData, string tmpTab4ItemInRpt)
        {
            // Each distinct FITEMDATAID in the item-in-report table gets one row, numbered from 1
            // in ascending id order, with FNEWITEMDATAID set to 0 until UpdateTmpTab4RptItemDataPK
            // fills it.
            string strSql = string.Format(@"INSERT INTO {0}(FSEQ, FITEMDATAID, FNEWITEMDATAID) 
                            (
                                SELECT ROW_NUMBER() OVER (ORDER BY T0.FITEMDATAID ASC) AS FSEQ, T0.FITEMDATAID,0
                                FROM (SELECT DISTINCT(FITEMDATAID) FROM {1} AS ITEMINRPT) AS T0
                            )", tmpTab4RptItemData, tmpTab4ItemInRpt);
            CommonFunction.ExecuteWithTime(ctx, strSql, null);
            this.UpdateTmpTab4RptItemDataPK(ctx, tmpTab4RptItemData);
        }

        private void UpdateTmpTab4RptItemDataPK(Context ctx, string tmpTab4RptItemData)
        {
            // As with the item-in-report table, an empty table skips key assignment.
            int totalCount = DBUtils.ExecuteScalar<int>(ctx,
                string.Format("SELECT COUNT(FITEMDATAID) FROM {0}", tmpTab4RptItemData));
            if (totalCount > 0)
            {
                string tempTable = CommonFunction.GetTempTableName(ctx);
                // Key rows for T_CR_RPTITEMDATA are matched to this table by FSEQ; the MERGE sets
                // FNEWITEMDATAID, and the helper table is dropped afterwards.
                CommonFunction.InsertPKListToTable(ctx, tempTable, "T_CR_RPTITEMDATA", totalCount, new Tuple<string, string>("FSEQ", "FNEWITEMDATAID"));
                string sqlTemp = string.Format("MERGE INTO {0} T0 USING {1} B ON (T0.FSEQ=B.FSEQ) WHEN MATCHED THEN UPDATE SET T0.FNEWITEMDATAID=B.FNEWITEMDATAID", tmpTab4RptItemData, tempTable);
                CommonFunction.ExecuteWithTime(ctx, sqlTemp, null);
                CommonFunction.DropTempTable(ctx, new string[] { tempTable }, true);
            }
        }
    }
}
