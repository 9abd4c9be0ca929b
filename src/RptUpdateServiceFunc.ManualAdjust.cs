/*
 * Turns report cell items into item-data DynamicObjects, resolves manual-adjustment entries to
 * debit and credit rows, and saves sheet styles and contents. TryUpdateItemData refreshes an
 * existing item-data row found by a composite key of item, data type, year, period, formula type,
 * dimension and currency. BuildItemData creates a new row from the report header and the item's
 * cell position. Both set a Shared flag when a forbidden item's data is tied to a different report
 * that appears in the report-status table. BuildManualAdjustItemData resolves item and data-type
 * numbers to IDs with two queries and passes the rows to BuildManualAdjustEntry. UpdateStyle
 * writes the style and sheet contents in a single transaction.
 */
using Kingdee.BOS;
using Kingdee.BOS.App.Core;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.App.Security;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.JSON;
using Kingdee.BOS.KDSReportCommon.Enums;
using Kingdee.BOS.KDSReportCommon.Util;
using Kingdee.BOS.KDSReportEntity;
using Kingdee.BOS.KDSReportEntity.BusinessClass;
using Kingdee.BOS.KDSReportEntity.Entity;
using Kingdee.BOS.Log;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.Resource;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Xml.Serialization;
using Kingdee.BOS.Util;
using Kingdee.BOS.Contracts;

namespace Kingdee.BOS.App.KDSService
{
    public abstract partial class RptUpdateServiceFunc
    {
        private static readonly object _syncOpenMode = new object();
        private static readonly object sync = new object();

        /// <summary>
        /// Returns false with a null out value when the lookup dictionary is null or empty. On a
        /// key hit it overwrites only Amount and resets Shared to 0; Id and the other fields stay
        /// as they were. The out value is the matched object, or null when the key is missing.
        /// </summary>
        private bool TryUpdateItemData(
            KeyValuePair<string, EKDItem> item,
            Dictionary<string, DynamicObject> dctItemDataToUpdate,
            Dictionary<long, HashSet<string>> dctItemDataIdToRptId,
            EKDReport report,
            Dictionary<string, string> dctDeleteItemInRptIds,
            Dictionary<string, long> dctDeleteItemIds,
            Dictionary<string, long> dctDeleteItemDataTypeIds,
            DataTable dtRptReportStatus,
            Dictionary<string, decimal> dctDeleteItemInRptAmount,
            out DynamicObject dyItemData)
        {
            bool existItem = false;
            if (dctItemDataToUpdate == null || dctItemDataToUpdate.Count == 0)
            {
                dyItemData = null;
                return existItem;
            }
            // Upper-cased item and data type numbers are joined by '_', and the remaining parts
            // follow with no separators. Example: item "ab", type "cd", year 5, period 3, formula
            // type 1, a blank dimension and currency 7 give "AB_CD531 7". The dictionary must be
            // keyed in exactly this format for matches to occur.
            String strkey = $"{item.Value.FItemNumber.ToUpperInvariant()}_{item.Value.FItemDataTypeNumber.ToUpperInvariant()}{item.Value.FYear}{item.Value.FPeriod}{Convert.ToInt32(item.Value.FItemFormulaType)}{(String.IsNullOrWhiteSpace(item.Value.FRptDimension) ? " " : item.Value.FRptDimension)}{report.FCurrencyID}";
            DynamicObject dyCust = null;
            if (dctItemDataToUpdate.TryGetValue(strkey, out dyCust) && dyCust != null)
            {
                existItem = true;
                //Item行存在，则更新数值，其它数据包括ID保持不变。
                dyCust["Amount"] = item.Value.FAmount;
                dyCust["Shared"] = 0;
                // Both dctDeleteItemIds and dctDeleteItemDataTypeIds must contain item.Key, or the
                // indexer throws. This '|'-separated key is trimmed of trailing whitespace, while
                // the matching key in BuildItemData is not.
                string key = $"{dctDeleteItemIds[item.Key]}|{dctDeleteItemDataTypeIds[item.Key]}|{item.Value.FYear}|{item.Value.FPeriod}|{Convert.ToInt32(item.Value.FItemFormulaType)}|{(String.IsNullOrWhiteSpace(item.Value.FRptDimension) ? " " : item.Value.FRptDimension)}|{report.FCurrencyID}".TrimEnd();
                //该Item是在报表内存在的禁用Item，并且是已上报过的报表
                if (dctDeleteItemInRptIds.ContainsKey(key) && dtRptReportStatus.Rows.Count > 0)
                {
                    HashSet<string> strRptIds = null;
                    if (dctItemDataIdToRptId.TryGetValue(Convert.ToInt64(dyCust["Id"]), out strRptIds))
                    {
                        //若该ITEM236数据被多出报表使用时，需要更新ITEM206的Shared字段标识，code=0;
                        bool IsShared = strRptIds.Count > 1 || strRptIds.FirstOrDefault() != item.Value.FRptID.ToString();
                        dyCust["Shared"] = Convert.ToInt32(IsShared);
                    }
                }
            }
            dyItemData = dyCust;
            return existItem;
        }

        /// <summary>
        /// Builds a new item-data row for one cell item, stamped with the report's org, policy,
        /// cycle, currency and modify date. Callers must supply dctDeleteItemIds and
        /// dctDeleteItemDataTypeIds entries for item.Key.
        /// </summary>
        protected virtual DynamicObject BuildItemData(
            DynamicObjectType dyItemDataType,
            string strRptTilte,
            EKDReport report,
            KeyValuePair<string, EKDItem> item,
            Dictionary<string, string> dctDeleteItemInRptIds,
            Dictionary<string, long> dctDeleteItemIds,
            Dictionary<string, long> dctDeleteItemDataTypeIds,
            DataTable dtRptReportStatus,
            Dictionary<string, decimal> dctDeleteItemInRptAmount)
        {
            DateTime dtNow = report.FModifyDate;
            int nYear = item.Value.FYear;
            int nPeriod = item.Value.FPeriod;
            EKDItem itemT = item.Value;
            DynamicObject dyItem = new DynamicObject(dyItemDataType);
            string strColTitle;
            string strErrorPath;
            // The bound allows 13 integer and 10 fractional digits. A larger absolute amount is
            // stored as 0 and logged with the cell reference rather than throwing.
            if (Math.Abs(Convert.ToDecimal(itemT.FAmount)) <= 9999999999999.9999999999m)
            {
                dyItem["Amount"] = itemT.FAmount;
            }
            else
            {
                dyItem["Amount"] = 0;
                strColTitle = string.Format(ResManager.LoadKDString("单元格{0}{1}:",
                    "002408030020635", SubSystemType.KDS),
                    Tools.ConvertFrom26(itemT.FColumnIndex), itemT.FRowIndex + 1);
                strErrorPath = string.Format(
                    ResManager.LoadKDString("{0}/表页:{1}/{2} Item公式值超长。有效范围为-9999999999999.9999999999至9999999999999.9999999999",
                    "002408030020636", SubSystemType.KDS),
                    itemT.FRptTitle, itemT.FSheetName, strColTitle);
                Logger.Info("KDS", strErrorPath);
            }
            dyItem["AcctSystemID_Id"] = report.FAcctSystemId;
            dyItem["OrgID_Id"] = report.FOrgId;
            dyItem["PolicyId_Id"] = report.FAcctPolicyId;
            dyItem["ProfitCenterId_Id"] = report.FProfitCenterId;
            dyItem["CycleId"] = (int)report.FCycleID;
            // Every item takes the first sheet's currency unit, so report.Sheets must hold at
            // least one sheet.
            dyItem["CurrUnitID_Id"] = report.Sheets[0].FCurrUnit;
            dyItem["CurrencyID_Id"] = report.FCurrencyID;
            dyItem["RptItemID_Id"] = dctDeleteItemIds[item.Key];
            dyItem["ItemDataTypeID_Id"] = dctDeleteItemDataTypeIds[item.Key];
            dyItem["Year"] = nYear;
            dyItem["Period"] = nPeriod;
            dyItem["RptID"] = report.FRptID.ToString();
            dyItem["RptType"] = Convert.ToInt32(report.FRptType);
            dyItem["RptTitle"] = strRptTilte;
            dyItem["SheetID"] = itemT.FSheetID.ToString();
            dyItem["SheetName"] = itemT.FSheetName;
            dyItem["Row"] = itemT.FRowIndex;
            dyItem["Column"] = itemT.FColumnIndex;
            dyItem["ModifyDate"] = dtNow;
            dyItem["ForbidStatus"] = 'A';
            dyItem["RptDimension"] = itemT.FRptDimension;
            dyItem["ItemFormulaType"] = Convert.ToInt32(itemT.FItemFormulaType);
            dyItem["Shared"] = 0;
            // Scope type and scope IDs are set only for CREKDReport instances; any other report
            // class gets 0 for both.
            var sample = report as CREKDReport;
            dyItem["ScopeTypeID_Id"] = sample == null ? 0 : sample.FScopeTypeId;
            dyItem["ScopeID_Id"] = sample == null ? 0 : sample.FScopeId;
            string str = "";
            // Same layout as the key in TryUpdateItemData, but without TrimEnd.
            string key = $"{dctDeleteItemIds[item.Key]}|{dctDeleteItemDataTypeIds[item.Key]}|{item.Value.FYear}|{item.Value.FPeriod}|{Convert.ToInt32(item.Value.FItemFormulaType)}|{(String.IsNullOrWhiteSpace(item.Value.FRptDimension) ? " " : item.Value.FRptDimension)}|{report.FCurrencyID}";
            // The dictionary maps the key to the ID of the report that holds the forbidden item.
            // The item is shared when that report has rows in the status table and is not this
            // report. If that report also has a status other than 'A', the amount is replaced by
            // the value stored under "key|rptId", and that entry must exist. Example: owner R2
            // with status 'B' takes the stored amount. Owner R2 with status 'A' keeps this item's
            // amount but still sets Shared to 1.
            if (dctDeleteItemInRptIds.TryGetValue(key, out str) && dtRptReportStatus.Rows.Count > 0)
            {
                DataRow[] drs = dtRptReportStatus.Select(string.Format(" FRptId = '{0}'", str));
                bool IsShared = drs.Length > 0 && !str.Equals(report.FRptID.ToString());
                if (IsShared)
                {
                    DataRow[] drs1 = dtRptReportStatus.Select(string.Format(" FRptId = '{0}' And FREPORTSTATUS <> 'A' ", str));
                    if (drs1.Length > 0)
                    {
                        dyItem["Amount"] = dctDeleteItemInRptAmount[string.Format("{0}|{1}", key, str)];
                    }
                }
                //若该ITEM236数据被多出报表使用时，需要更新ITEM206的Shared字段标识，code=0;
                dyItem["Shared"] = Convert.ToInt32(IsShared);
            }
            return dyItem;
        }

        private void BuildManualAdjustItemData(
            Context ctx,
            DynamicObjectCollection dyManualAdjustItemDataEntry,
            ManualAdjustEntryCollection manualAdjustEntryCollection)
        {
            var listRptItemNumber = new List<string>();
            var listRptItemDataTypeNumber = new List<string>();
            foreach (var ManualAdjustEntry in manualAdjustEntryCollection)
            {
                if (!listRptItemNumber.Contains(ManualAdjustEntry.RptItemNumber))
                {
                    listRptItemNumber.Add(ManualAdjustEntry.RptItemNumber);
                }
                if (!listRptItemDataTypeNumber.Contains(ManualAdjustEntry.RptItemDataTypeNumber))
                {
                    listRptItemDataTypeNumber.Add(ManualAdjustEntry.RptItemDataTypeNumber);
                }
            }
            String[] FNumberList = listRptItemNumber.ToArray();
            string sql = StringUtils.GetSqlWithCardinality(FNumberList.Length, "@FID", 3, true);
            var queryService = new Kingdee.BOS.App.Core.Query.QueryService();
            var queryParam = new Kingdee.BOS.Core.SqlBuilder.QueryBuilderParemeter()
            {
                FormId = "KDS_RptItem",
                SelectItems = SelectorItemInfo.CreateItems("FItemId,FNumber,FItemDC"),
            };
            queryParam.ExtJoinTables.Add(new ExtJoinTableDescription
            {
                TableName = sql,
                FieldName = "FId",
                ScourceKey = "FNumber",
                TableNameAs = "Tmp",
                JoinOption = QueryBuilderParemeter.JoinOption.InnerJoin
            });
            List<Kingdee.BOS.SqlParam> paramList = new List<Kingdee.BOS.SqlParam>
                { new Kingdee.BOS.SqlParam("@FID", Kingdee.BOS.KDDbType.udt_nvarchartable, FNumberList) };
            var dyRptItem = queryService.GetDynamicObjectCollection(ctx, queryParam, paramList);
            // The second query reuses FNumberList, sql and queryParam for the data-type numbers.
            FNumberList = listRptItemDataTypeNumber.ToArray();
            sql = StringUtils.GetSqlWithCardinality(FNumberList.Length, "@FID", 3, true);
            queryParam = new Kingdee.BOS.Core.SqlBuilder.QueryBuilderParemeter()
            {
                FormId = "KDS_RptItemDataType",
                SelectItems = SelectorItemInfo.CreateItems("FDataTypeID,FNumber"),
            };
            queryParam.ExtJoinTables.Add(new ExtJoinTableDescription
            {
                TableName = sql,
                FieldName = "FId",
                ScourceKey = "FNumber",
                TableNameAs = "Tmp",
                JoinOption = QueryBuilderParemeter.JoinOption.InnerJoin
            });
            paramList = new List<Kingdee.BOS.SqlParam>
                { new Kingdee.BOS.SqlParam("@FID", Kingdee.BOS.KDDbType.udt_nvarchartable, FNumberList) };
            var dyRptItemDataType = queryService.GetDynamicObjectCollection(ctx, queryParam, paramList);

            BuildManualAdjustEntry(dyManualAdjustItemDataEntry, manualAdjustEntryCollection,
                dyRptItem, dyRptItemDataType);
        }

        /// <summary>
        /// Query rows are grouped by FNumber into case-insensitive dictionaries, and when several
        /// rows share a number, the first one is used.
        /// </summary>
        private void BuildManualAdjustEntry(
            DynamicObjectCollection dyManualAdjustItemDataEntry,
            ManualAdjustEntryCollection manualAdjustEntryCollection,
            DynamicObjectCollection dyRptItem,
            DynamicObjectCollection dyRptItemDataType)
        {
            var dictRptItemData = dyRptItem
                .GroupBy(p => p["FNumber"].ToString())
                .ToDictionary(p => p.Key, StringComparer.OrdinalIgnoreCase);
            var dictRptItemDataTypeData = dyRptItemDataType
                .GroupBy(p => p["FNumber"].ToString())
                .ToDictionary(p => p.Key, StringComparer.OrdinalIgnoreCase);
            foreach (var ManualAdjustEntry in manualAdjustEntryCollection)
            {
                // Created before matching, so a skipped entry simply discards this object.
                var dyItem = new DynamicObject(dyManualAdjustItemDataEntry.DynamicCollectionItemPropertyType);
                IGrouping<string, DynamicObject> group1;
                IGrouping<string, DynamicObject> group2;
                if (!dictRptItemData.TryGetValue(ManualAdjustEntry.RptItemNumber, out group1)
                    || !dictRptItemDataTypeData.TryGetValue(ManualAdjustEntry.RptItemDataTypeNumber, out group2))
                {
                    // An unmatched item or data type number skips only this entry; later entries
                    // are still added.
                    continue;
                }
                dyItem["RptItemID_Id"] = group1.First()["FItemId"];
                dyItem["ItemDataTypeID_Id"] = group2.First()["FDataTypeID"];
                decimal amount = ManualAdjustEntry.FAmount;
                // A positive amount goes to Debit when FItemDC > 0 and to Cebit otherwise. A zero
                // or negative amount goes, as its absolute value, to Debit when FItemDC < 0 and to
                // Cebit otherwise. Examples: -50 with FItemDC 1 sets Cebit 50; -50 with FItemDC -1
                // sets Debit 50; 0 with FItemDC 1 sets Cebit 0.
                if (amount > 0)
                {
                    if (Convert.ToInt32(group1.First()["FItemDC"]) > 0)
                    {
                        dyItem["Debit"] = amount;
                    }
                    else
                    {
                        dyItem["Cebit"] = amount;
                    }
                }
                else
                {
                    if (Convert.ToInt32(group1.First()["FItemDC"]) < 0)
                    {
                        dyItem["Debit"] = Math.Abs(amount);
                    }
                    else
                    {
                        dyItem["Cebit"] = Math.Abs(amount);
                    }
                }
                dyManualAdjustItemDataEntry.Add(dyItem);
            }
        }

        // 更新单元格的格式
        public virtual bool UpdateStyle(Context ctx, string rptId, byte[] styleData, Dictionary<string, byte[]> sheetContent)
        {
            List<SqlObject> lstSqlObject = new List<SqlObject>();

            ITimeService timeService = ServiceHelper.GetService<ITimeService>();
            DateTime systemTime = timeService.GetSystemDateTime(ctx);

            string strSql = string.Empty;
            if (styleData.Length > 0)
            {
                strSql = @"UPDATE T_KDS_RPT SET FRPTSTYLE=@FRPTSTYLE,FMODIFIERID=@FMODIFIERID,FMODIFYDATE=@FMODIFYDATE WHERE FRPTID=@FRPTID ";
                List<SqlParam> listSqlParam = new List<SqlParam>
                {
                   new SqlParam("@FRPTSTYLE",KDDbType.Binary,styleData),
                   new SqlParam("@FMODIFIERID",KDDbType.Int64,ctx.UserId),
                   new SqlParam("@FMODIFYDATE",KDDbType.DateTime,systemTime),
                   new SqlParam("@FRPTID",KDDbType.AnsiString,rptId)
                };

                lstSqlObject.Add(new SqlObject(strSql, listSqlParam));
            }
            if (sheetContent.Count > 0)
            {
                // When the style update above is skipped, this statement still stamps the modifier
                // and modify time on the report, so the report row gets exactly one such update.
                if (styleData.Length == 0)
                {
                    strSql = @"UPDATE T_KDS_RPT SET FMODIFIERID=@FMODIFIERID,FMODIFYDATE=@FMODIFYDATE WHERE FRPTID=@FRPTID ";
                    List<SqlParam> listSqlParam = new List<SqlParam>
                    {
                        new SqlParam("@FMODIFIERID",KDDbType.Int64,ctx.UserId),
                        new SqlParam("@FMODIFYDATE",KDDbType.DateTime,systemTime),
                        new SqlParam("@FRPTID",KDDbType.AnsiString,rptId)
                    };
                    lstSqlObject.Add(new SqlObject(strSql, listSqlParam));
                }
                strSql = @"UPDATE T_KDS_SHEET SET FRPTCONTENT=@FRPTCONTENT,FSHEETDAY=@FSHEETDAY WHERE FSHEETID=@FSHEETID ";
                // Each dictionary key is a sheet ID. Every sheet gets its content and an FSHEETDAY
                // equal to the same system time used for the report row.
                foreach (KeyValuePair<string, byte[]> kv in sheetContent)
                {
                    List<SqlParam> listSqlParam = new List<SqlParam>
                    {
                        new SqlParam("@FRPTCONTENT",KDDbType.Binary,kv.Value),
                        new SqlParam("@FSHEETDAY",KDDbType.DateTime,systemTime),
                        new SqlParam("@FSHEETID",KDDbType.AnsiString,kv.Key)
                    };
                    lstSqlObject.Add(new SqlObject(strSql, listSqlParam));
                }
            }
            if (lstSqlObject.Count > 0)
            {
                using (KDTransactionScope ts = new KDTransactionScope(System.Transactions.TransactionScopeOption.Required))
                {
                    DBUtils.ExecuteBatch(ctx, lstSqlObject);
                    ts.Complete();
                }
            }
            // Returns true whether or not any statement ran; failures surface as exceptions from
            // ExecuteBatch.
            return true;
        }

        // 用于添加调整前保存的方法
        public virtual void SaveReportBeforeAdjust(Context ctx, Guid rptId)
        {
        }


    }
}
