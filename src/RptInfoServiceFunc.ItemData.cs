using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using Kingdee.BOS;
using Kingdee.BOS.Util;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.KDSReportCommon.Enums;
using Kingdee.BOS.KDSReportEntity.BusinessClass;
using Kingdee.BOS.KDSReportEntity.Entity;
using Kingdee.BOS.Contracts;

namespace Kingdee.BOS.App.KDSService
{
    public partial class RptInfoServiceFunc
    {
        /// <summary>
        /// 获取需要更新的指标数据列表
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="kdsContext"></param>
        /// <param name="rptId"></param>
        /// <returns></returns>
        public virtual CauseRecalItemCollection GetCauseRptRecalItems(Context ctx, KDSContext kdsContext, Guid rptId)
        {
            // An empty collection means nothing to recalculate. It is also returned when no stored
            // data is found.
            var result = new CauseRecalItemCollection();
            var report = GetReportDetail(ctx, rptId, true);
            var dicItems = report.GetEKDReportItemList();

            // The flag is set on the shared context before the item data query and is not removed
            // afterwards.
            kdsContext.CustomParams.Add("IsGetAdjustEntryForReCalcuItem", false);
            //找指标对应FKDS_RptItemData表对应的数据
            DataTable tempItemData = GetItemData(ctx, kdsContext, report);
            // GetItemData returns null when its query fails, so a failure also ends with an empty
            // result.
            if (tempItemData == null || tempItemData.Rows.Count == 0)
                return result;

            // One builder serves every item; Clear at the top of each pass drops the previous
            // item's filter.
            StringBuilder filter = new StringBuilder();
            foreach (var m in dicItems)
            {
                filter.Clear();
                // Item and data type numbers are put straight into the DataTable filter inside
                // single quotes.
                filter.AppendLine(string.Format("ItemNumber = '{0}' And Year = {1} And Period = {2} ",
                    m.Value.FItemNumber, m.Value.FYear, m.Value.FPeriod));
                filter.AppendLine(string.Format("And ItemDataTypeNumber = '{0}' ", m.Value.FItemDataTypeNumber));

                // Consolidated and management reports match rows under the fixed dimensions
                // 'Consolidate' and 'Summary'. Other report types match on the item's own
                // dimension.
                if (report.FRptType == KDSEnums.enuReportType.CA) //合并报表
                    filter.AppendLine("And RptDimension='Consolidate' ");
                else if (report.FRptType == KDSEnums.enuReportType.SU) //管理报表
                    filter.AppendLine("And RptDimension='Summary' ");
                else
                    filter.AppendLine(string.Format("And RptDimension='{0}' ", m.Value.FRptDimension));

                var rows = tempItemData.Select(filter.ToString());
                if (rows.Length > 0)
                {
                    foreach (var row in rows)
                    {
                        // The report amount is rounded to 10 decimals before comparing. The stored
                        // amount is read through its string form.
                        var value = MathUtil.Round(m.Value.FAmount, 10, RoundMode.MidpointRounding);
                        var tempValue = Convert.ToDecimal(row["FAmount"].ToString());

                        //差额比较
                        if (Math.Abs(value - tempValue) > 0.005M)
                        {
                            // Only differences above 0.005 are listed. For example, 100.004
                            // against 100 is ignored, while 100.006 is listed. DiffAmount uses the
                            // unrounded report amount.
                            result.Add(new CauseRecalItem
                            {
                                ItemNumber = m.Value.FItemNumber,
                                ItemDataTypeNumber = m.Value.FItemDataTypeNumber,
                                RptDimension = m.Value.FRptDimension,
                                Year = m.Value.FYear,
                                Period = m.Value.FPeriod,
                                DiffAmount = Math.Abs(Convert.ToDecimal(row["FAmount"].ToString()) - m.Value.FAmount),
                                ItemFormulaAdrr = string.Format(ResManager.LoadKDString("{0},表页：{1}，行：{2}列：{3}", 
                                                    "002408030024049",SubSystemType.KDS,new object[] {}),
                                                                m.Value.FRptTitle, m.Value.FSheetName,
                                                                m.Value.FRowIndex, m.Value.FColumnIndex)
                            });
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// 获取报表指标对应数据
        /// </summary>
        /// <param name="report"></param>
        /// <returns></returns>
        public virtual DataTable GetItemRelationData(Context ctx, KDSContext kdsContext, EKDReport report)
        {
            var dt = new DataTable();
            // This holds the filed year, not a period, and it picks the tables used by the model.
            int Period = ServiceFactory.GetKDSCommonService(ctx).GetItemDataFiledYear(ctx, report.FYear, 0);
            ItemDataFileTableModel model = new ItemDataFileTableModel(Period);
            var dicItems = report.GetEKDReportItemList();

            StringBuilder filter = new StringBuilder();
            StringBuilder strSql = new StringBuilder();
            StringBuilder strCols = new StringBuilder();

            strCols.AppendLine("bri.fnumber as FRptItemNumber,bridt.fnumber as FRptItemDataTypeNumber,krid.fyear,krid.fperiod,krid.famount,krid.FRPTDIMENSION,");
            strCols.AppendLine("krid.fsheetid,krid.fsheetname,krid.frow,krid.fcolumn");
            // Links the report to its item data through the item-in-report table and resolves item
            // and data type numbers.
            strSql.AppendFormat("Select {0} from {1} iir ", strCols, model.KDS_ItemInRpt);
            strSql.AppendFormat(" Inner Join {0} krid ON krid.FITEMDATAID=iir.FITEMDATAID",model.KDS_RptItemData);
            strSql.AppendLine(" Inner Join t_Bd_Rptitem bri On krid.frptitemid = bri.fitemid");
            strSql.AppendLine(" Inner Join t_Bd_Rptitemdatatype bridt On krid.fitemdatatypeid=bridt.fdatatypeid");
            strSql.AppendLine(" Where iir.FRptId = @FRPTID ");

            // The report id is passed as a string parameter.
            SqlParam sqlParam = new SqlParam("@FRPTID", Kingdee.BOS.KDDbType.String, report.FRptID.ToString());
            DataTable dtSource = DBUtils.ExecuteDataSet(ctx, strSql.ToString(), sqlParam).Tables[0];
            // Columns are added without a type, so values are stored as strings. The order must
            // match the object arrays added below.
            dt.Columns.Add("ItemNumber");
            dt.Columns.Add("RptID");
            dt.Columns.Add("RptTitle");
            dt.Columns.Add("SheetId");
            dt.Columns.Add("SheetName");
            dt.Columns.Add("ItemDataTypeNumber");
            dt.Columns.Add("Year");
            dt.Columns.Add("Period");
            dt.Columns.Add("Row");
            dt.Columns.Add("Column");
            dt.Columns.Add("FAmount");
            dt.Columns.Add("RPTDIMENSION");
            foreach (DataRow row in dtSource.Rows)
            {
                // The dimension has trailing spaces trimmed. Other values are copied as read.
                dt.Rows.Add(new object[]{
                        row["FRptItemNumber"],
                        report.FRptID.ToString(),
                        report.TitleInfo,
                        row["fsheetid"],
                        row["fsheetname"],
                        row["FRptItemDataTypeNumber"],
                        row["fyear"],
                        row["fperiod"],
                        row["frow"],
                        row["fcolumn"],
                        row["famount"],
                        row["FRPTDIMENSION"].ToString().TrimEnd()
                    });
            }

            // Report items with no stored row are added from the report's own values, with an
            // empty dimension.
            foreach (var m in dicItems)
            {
                var entry = m.Value;
                var itemNumber = entry.FItemNumber;
                var itemDataTypeNumber = entry.FItemDataTypeNumber;
                var year = entry.FYear;
                var period = entry.FPeriod;

                // The filter leaves out the dimension, so any stored row for the item, year,
                // period and data type counts as found.
                filter.AppendLine(string.Format("FRptItemNumber = '{0}' And FYear = {1} ", itemNumber, year));
                filter.AppendLine(string.Format("And FPeriod = {0} And FRptItemDataTypeNumber = '{1}'",
                    period, itemDataTypeNumber));

                var rows = dtSource.Select(filter.ToString());
                if (rows.Length <= 0)
                {
                    Guid rptId = entry.FRptID;
                    string rptTitle = entry.FRptTitle;
                    Guid sheetId = entry.FSheetID;
                    string sheetName = entry.FSheetName;
                    int indexRow = entry.FRowIndex;
                    int indexColumn = entry.FColumnIndex;
                    decimal amount = entry.FAmount;

                    dt.Rows.Add(new object[] { itemNumber, rptId, rptTitle, sheetId, sheetName, itemDataTypeNumber, year, period, indexRow, indexColumn, amount, "" });
                }
                // Cleared at the end of each pass because the filter is built up with AppendLine.
                filter.Clear();
            }


            return dt;
        }

        /// <summary>
        /// 获取报表指标数据
        /// </summary>
        /// <param name="report"></param>
        /// <returns></returns>
        public virtual DataTable GetItemData(Context ctx, KDSContext kdsContext, EKDReport report)
        {
            DataTable dt = new DataTable();
            try
            {
                // Item1 is the select and Item2 is the temp table it joins, which already exists
                // at this point.
                var strSql = GetEKDReportItemDataSQL(ctx, kdsContext, report);
                DataTable dtTemp = DBUtils.ExecuteDataSet(ctx, strSql.Item1).Tables[0];
                //记住要删除临时表
                string dropSql = string.Format("Drop Table {0} ;", strSql.Item2);
                // The temp table is dropped right after the read, before the columns are renamed.
                DBUtils.Execute(ctx, dropSql);
                // The renamed columns are the names that DataTable filters elsewhere rely on, for
                // example ItemNumber and RptDimension in GetCauseRptRecalItems.
                dtTemp.Columns["FRptItemNumber"].ColumnName = "ItemNumber";
                dtTemp.Columns["FRptItemDataTypeNumber"].ColumnName = "ItemDataTypeNumber";
                dtTemp.Columns["FAutoGetData"].ColumnName = "AutoGetData";
                dtTemp.Columns["FAutoGetDataFormula"].ColumnName = "AutoGetDataFormula";
                dtTemp.Columns["FYear"].ColumnName = "Year";
                dtTemp.Columns["FPeriod"].ColumnName = "Period";
                dtTemp.Columns["FRptDimension"].ColumnName = "RptDimension";
                dt = dtTemp;
            }
            catch (Exception)
            {
                // Any failure returns null instead of throwing; callers treat null as no data.
                dt = null;
            }

            return dt;
        }

        /// <summary>
        /// 获取报表指标数据
        /// </summary>
        /// <param name="report"></param>
        /// <returns></returns>
        public virtual DataTable GetItemData(Context ctx, KDSContext kdsContext, EKDReport report, int sheetIndex)
        {
            DataTable dt = new DataTable();
            try
            {
                var strSql = GetEKDReportItemDataSQL(ctx, kdsContext, report);
                DataTable dtTemp = DBUtils.ExecuteDataSet(ctx, strSql.Item1).Tables[0];
                //记住要删除临时表
                string dropSql = string.Format("Drop Table {0} ;", strSql.Item2);
                DBUtils.Execute(ctx, dropSql);
                dtTemp.Columns["FRptItemNumber"].ColumnName = "ItemNumber";
                dtTemp.Columns["FRptItemDataTypeNumber"].ColumnName = "ItemDataTypeNumber";
                dtTemp.Columns["FAutoGetData"].ColumnName = "AutoGetData";
                dtTemp.Columns["FAutoGetDataFormula"].ColumnName = "AutoGetDataFormula";
                dtTemp.Columns["FYear"].ColumnName = "Year";
                dtTemp.Columns["FPeriod"].ColumnName = "Period";
                dtTemp.Columns["FRptDimension"].ColumnName = "RptDimension";
                dt = dtTemp;
            }
            catch
            {
                dt = null;
            }

            return dt;
        }

        /// <summary>
        /// Returns the query and the name of the temp table it joins. The caller runs the query and
        /// then drops that table.
        /// </summary>
        public virtual Tuple<string, string> GetEKDReportItemDataSQL(Context ctx, KDSContext kdsContext, EKDReport report)
        {
            StringBuilder strSql = new StringBuilder();
            StringBuilder strCols = new StringBuilder();
            // The temp table of the report's item keys is created now, before the SQL is run.
            var tempTableName = GetReportItemTempTableName(ctx, report);
            int fileYear = ServiceFactory.GetKDSCommonService(ctx).GetItemDataFiledYear(ctx, report.FYear, 0);
            ItemDataFileTableModel model = new ItemDataFileTableModel(fileYear);
            string itemDataTable = model.KDS_RptItemData;
            strCols.AppendLine(" bri.FNumber as FRptItemNumber,bridt.FNumber as FRptItemDataTypeNumber,bridt.FAutoGetData,");
            strCols.AppendLine(" bridt.FFormula as FAutoGetDataFormula,krid.FYear,krid.FPeriod,krid.FAmount,krid.FRptDimension");
            strSql.AppendFormat(@" Select {0} From {1} krid ",
                strCols.ToString(), itemDataTable);
            strSql.AppendLine("  Inner Join t_BD_RptItem bri On krid.FRptItemID = bri.FItemID  ");
            strSql.AppendLine("  Inner Join t_BD_RptItemDataType bridt On krid.FItemDataTypeID = bridt.FDataTypeID");
            strSql.AppendFormat("  Inner Join {0} temp On temp.FItemNumber = bri.FNumber And temp.FItemDataTypeNumber = bridt.FNumber ", tempTableName);
            strSql.AppendLine("    And  temp.FYear = krid.FYear And temp.FPeriod =  krid.FPeriod And temp.FRptDimension=krid.FRptDimension ");
            // Report values are formatted straight into the SQL; FCycleID is compared as a quoted
            // literal.
            strSql.AppendFormat("  Where krid.FCycleID ='{0}' And krid.FCurrencyID = {1} ", Convert.ToInt32(report.FCycleID), report.FCurrencyID);
            strSql.AppendFormat("  And krid.FCurrUnitID = {0} And krid.FRptType = {1} ", report.FCurrUnitID, Convert.ToInt32(report.FRptType));
            strSql.AppendFormat("  And krid.FAcctSystemID = {0} And krid.FOrgID = {1} And krid.FProfitCenterId = {2} ", report.FAcctSystemId, report.FOrgId, report.FProfitCenterId);
            // FItemFormulaType is 0 for ACC style reports and 1 for all others.
            strSql.AppendFormat("  And krid.FPolicyId = {0} And krid.FItemFormulaType = {1} ", report.FAcctPolicyId, (report.FRptStyleType == KDSEnums.enuRptStyleType.ACC ? 0 : 1));
            // The scope filter applies only to CREKDReport, and not when the report type is RP.
            if (report is CREKDReport && report.FRptType != KDSEnums.enuReportType.RP)
            {
                strSql.AppendFormat("  And krid.FSCOPETYPEID = {0} And krid.FSCOPEID = {1} ",
                    (report as CREKDReport).FScopeTypeId, (report as CREKDReport).FScopeId);
            }

            strSql.Append("  ;");

            return new Tuple<string, string>(strSql.ToString(), tempTableName);
        }

        /// <summary>
        /// 获取经营分析快照里面的单据体数据
        /// </summary>
        /// <returns></returns>
        public virtual Tuple<string, string> GetItemDataSQLForSummaryRpt(Context ctx, KDSContext kdsContext, EKDReport report)
        {
            StringBuilder strSql = new StringBuilder();
            StringBuilder strCols = new StringBuilder();
            var tempTableName = GetReportItemTempTableName(ctx, report);
            int fileYear = ServiceFactory.GetKDSCommonService(ctx).GetItemDataFiledYear(ctx, report.FYear, 0);
            ItemDataFileTableModel model = new ItemDataFileTableModel(fileYear);
            // Append adds no line breaks, so each fragment relies on its own leading spaces.
            strCols.Append(" bri.FNumber as FRptItemNumber,bridt.FNumber as FRptItemDataTypeNumber,bridt.FAutoGetData,");
            strCols.Append(" bridt.FFormula as FAutoGetDataFormula,krid.FYear,krid.FPeriod,krid.FAmount,krid.FRptDimension");
            strSql.AppendFormat(@" Select {0} From {1} krid ", strCols.ToString(), model.KDS_RptItemData);
            strSql.Append("  Inner Join t_BD_RptItem bri On krid.FRptItemID = bri.FItemID  ");
            strSql.Append("  Inner Join t_BD_RptItemDataType bridt On krid.FItemDataTypeID = bridt.FDataTypeID");
            strSql.AppendFormat("  Inner Join {0} temp On temp.FItemNumber = bri.FNumber And temp.FItemDataTypeNumber = bridt.FNumber ", tempTableName);
            strSql.Append("    And  temp.FYear = krid.FYear And temp.FPeriod =  krid.FPeriod And temp.FRptDimension=krid.FRptDimension ");
            strSql.AppendFormat("  Where krid.FCycleID ='{0}' And krid.FCurrencyID = {1} ", Convert.ToInt32(report.FCycleID), report.FCurrencyID);
            strSql.AppendFormat("  And krid.FCurrUnitID = {0} And krid.FRptType = {1} ", report.FCurrUnitID, Convert.ToInt32(report.FRptType));
            strSql.AppendFormat("  And krid.FAcctSystemID = {0} And krid.FOrgID = {1} And krid.FProfitCenterId = {2} ", report.FAcctSystemId, report.FOrgId, report.FProfitCenterId);
            strSql.AppendFormat("  And krid.FPolicyId = {0} And krid.FItemFormulaType = {1} ", report.FAcctPolicyId, (report.FRptStyleType == KDSEnums.enuRptStyleType.ACC ? 0 : 1));
            // Unlike GetEKDReportItemDataSQL, the scope filter here also applies to RP reports.
            if (report is CREKDReport)
                strSql.AppendFormat("  And krid.FSCOPETYPEID = {0} And krid.FSCOPEID = {1} ", (report as CREKDReport).FScopeTypeId, (report as CREKDReport).FScopeId);
            strSql.Append("  ;");

            return new Tuple<string, string>(strSql.ToString(), tempTableName);
        }


        /// <summary>
        /// 此处不需要考虑不再调整分录的情况
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="report"></param>
        /// <returns></returns>
        public virtual string GetReportItemTempTableName(Context ctx, EKDReport report)
        {
            // One key line per item in the order number, data type, year, period, dimension. This
            // matches the temp columns joined in GetEKDReportItemDataSQL.
            Dictionary<string, EKDItem> itemKV = report.GetEKDReportItemList();
            List<string> listItems = new List<string>();
            foreach (var kv in itemKV)
            {
                var entry = kv.Value;
                listItems.Add(string.Format("{0},{1},{2},{3},{4}",
                    entry.FItemNumber, entry.FItemDataTypeNumber, entry.FYear, entry.FPeriod,entry.FRptDimension));
            }
            return CommonFunction.CreateItemTempTable(ctx, listItems);
        }

        public virtual string GetRptItemTempTableName(Context ctx, EKDReport report)
        {
            // Builds the same key lines and temp table as GetReportItemTempTableName.
            Dictionary<string, EKDItem> itemKV = report.GetEKDReportItemList();
            List<string> listItems = new List<string>();
            foreach (var kv in itemKV)
            {
                var entry = kv.Value;
                listItems.Add(string.Format("{0},{1},{2},{3},{4}",
                    entry.FItemNumber, entry.FItemDataTypeNumber, entry.FYear, entry.FPeriod, entry.FRptDimension));
            }
            return CommonFunction.CreateItemTempTable(ctx, listItems);
        }
    }
}
