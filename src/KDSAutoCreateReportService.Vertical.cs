/*
 * Builds column-wise (vertical) dynamic report ranges in a FarPoint sheet, checks report
 * auto-creation schemes before they run, and saves one run log per scheme. DeleteExistFlexVertical
 * removes duplicate dimension combinations, and can also drop those already shown in the range's
 * columns. FindEmptyColumnIndexInRangeScheme and IsHaveFilledVertical inspect the sheet inside a
 * range scheme's bounds. AppendDimensionDataVertical writes each remaining combination into its
 * own column: dimension cells carry a JSON tag, and item cells below them get formulas and,
 * optionally, item tags. It then adds sum formulas and calls SetInnerItemFormulaVertical, which
 * finds item cells by reading those tags back, so both need the tags written with
 * isFillItemFormula. ValidateScheme filters run requests by scheme status, and
 * CreateAutoCreateRptLog saves the results in one call.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using Kingdee.BOS;
using Kingdee.BOS.Computing;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.App.Core;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;

using FarPoint.Win.Spread;

using Kingdee.BOS.KDSReportEntity.Model;
using Kingdee.BOS.KDSReportEntity.BusinessClass;
using Kingdee.BOS.KDSReportCommon.Enums;
using Kingdee.BOS.KDSReportCommon.Util;

namespace Kingdee.BOS.App.KDSService
{
    public partial class KDSAutoCreateReportService : IKDSAutoCreateReportService, IComputeTaskExecutor
    {
        /// <summary>
        /// Groups the logs by SchemeId and builds one log header per scheme, with one entry row per
        /// report log in the group's order; all headers are saved together at the end.
        /// </summary>
        private void CreateAutoCreateRptLog(Context ctx, List<CreateRptLog> lstCreateRptLog)
        {
            // Form metadata for the log bill supplies both the header type and the entry type used
            // to build the objects below.
            MetaDataService metaSrv = new MetaDataService();
            FormMetadata mData = (FormMetadata)metaSrv.Load(ctx, "KDS_AutoCreateReportLog", true);

            // AutoCreateReportLog表头
            DynamicObjectType dynamicObjectType = mData.BusinessInfo.GetDynamicObjectType();
            // 子单据体
            Kingdee.BOS.Core.Metadata.EntityElement.Entity subentryEntity = mData.BusinessInfo.GetEntity("FEntity");
            // Entry rows are created from the type of the "FEntity" entity, but the header
            // collection is reached through the "AUTORPTLOGENTRY" property.
            DynamicObjectType subDynamicObjectType = subentryEntity.DynamicObjectType;
            // 填充日志数据
            var logGroup = lstCreateRptLog.GroupBy(l => l.SchemeId);
            // This list holds one id per log, so a scheme with several logs appears several times
            // in it.
            var lstSchemeId = lstCreateRptLog.Select(l => l.SchemeId).ToList();
            // 查询方案信息
            var dycSchemeInfo = GetSchemeInfo(ctx, lstSchemeId);
            var lstDynamicObject = new List<DynamicObject>();
            foreach (var logG in logGroup)
            {
                var dynamicObject = new DynamicObject(dynamicObjectType);
                long schemeId = logG.Key;
                // First throws when no scheme row has this FID, so every SchemeId in the logs must
                // be returned by GetSchemeInfo.
                string number = dycSchemeInfo.First(s => Convert.ToInt64(s["FID"]) == schemeId)["FNUMBER"].ToString();
                dynamicObject["BillNo"] = number;
                dynamicObject["AutoCreateRptScheme_Id"] = schemeId;
                // The creation type comes only from the group's first log. Only manual runs record
                // the current user; automatic runs keep creator 0.
                var ctype = logG.First().IsManul ? RptCreateType.Manul : RptCreateType.Auto;
                long creatorId = 0;
                if (ctype == RptCreateType.Manul)
                {
                    creatorId = ctx.UserId;
                }

                // 开始时间
                var beginTime = logG.Min(l => l.BeginDateTime);
                // 结束时间
                var endTime = logG.Max(l => l.EndDateTime);

                // The header spans the earliest begin and latest end of the group, e.g. logs
                // 10:00–10:02 and 10:01–10:05 give 10:00–10:05.
                dynamicObject["CreateType"] = (int)ctype;
                dynamicObject["FCreatorId_Id"] = creatorId;
                dynamicObject["BeginDatetime"] = beginTime;
                dynamicObject["EndDatetime"] = endTime;

                int count = logG.Count();
                int sucessCount = 0;
                int errCount = 0;

                // 重新构造子单据体
                DynamicObjectCollection subCollection = dynamicObject["AUTORPTLOGENTRY"] as DynamicObjectCollection;
                // The header object is new, so clearing it only guarantees the entry list starts
                // empty before rows are added.
                subCollection.Clear();
                int seq = 1;
                foreach (var log in logG)
                {
                    DynamicObject dynamicSubObject = new DynamicObject(subDynamicObjectType);
                    // Sequence numbers restart at 1 for each scheme's header.
                    dynamicSubObject["Seq"] = seq++;
                    dynamicSubObject["RptId"] = log.RptId;
                    dynamicSubObject["RPTNAME"] = log.RptName;
                    dynamicSubObject["CreateStatus"] = (int)log.CreateStatus;
                    // Every status other than Error counts as a success. RptCount therefore always
                    // equals SucessCount plus ErrorCount.
                    if ((int)log.CreateStatus == (int)RptCreateStatus.Error)
                    {
                        errCount++;
                    }
                    else
                    {
                        sucessCount++;
                    }
                    // Only the minute and second parts of the span are formatted, e.g. a span of
                    // 95 seconds is shown with 1 and 35.
                    var ts = log.EndDateTime.Subtract(log.BeginDateTime);
                    string costTimeStr = string.Format(ResManager.LoadKDString("{0}分{1}秒", "00215139030033163", SubSystemType.BOS), ts.Minutes, ts.Seconds);
                    dynamicSubObject["CostTime"] = costTimeStr;
                    dynamicSubObject["AuditCheck"] = (int)log.AuditCheck;
                    string auditMsg = log.AuditCheckMsg;
                    // Text over 2000 characters is cut to 1997 plus "...", exactly 2000 in total.
                    // Null, empty or shorter text is stored unchanged. The same rule applies to
                    // the exception and tip messages below.
                    if (!string.IsNullOrWhiteSpace(auditMsg) && auditMsg.Length > 2000)
                    {
                        auditMsg = auditMsg.Substring(0, 1997) + "...";
                    }
                    dynamicSubObject["AuditCheckMsg"] = auditMsg;
                    string exceptionMsg = log.ExceptionMsg;
                    if (!string.IsNullOrWhiteSpace(exceptionMsg) && exceptionMsg.Length > 2000)
                    {
                        exceptionMsg = exceptionMsg.Substring(0, 1997) + "...";
                    }
                    dynamicSubObject["ExceptionMsg"] = exceptionMsg;
                    string tipMsg = log.TipMsg;
                    if (!string.IsNullOrWhiteSpace(tipMsg) && tipMsg.Length > 2000)
                    {
                        tipMsg = tipMsg.Substring(0, 1997) + "...";
                    }
                    dynamicSubObject["TipMsg"] = tipMsg;
                    subCollection.Add(dynamicSubObject);
                }
                dynamicObject["RptCount"] = count;
                dynamicObject["SucessCount"] = sucessCount;
                dynamicObject["ErrorCount"] = errCount;
                lstDynamicObject.Add(dynamicObject);
            }
            // The BulkCopy option is set on the save, and all scheme headers go in a single save
            // call.
            SaveService saveService = new SaveService();
            var operationOption = OperateOption.Create();
            operationOption.SetVariableValue("BulkCopy", true);
            saveService.Save(ctx, mData.BusinessInfo, lstDynamicObject.ToArray(), operationOption);
        }
        /// <summary>
        /// 垂直情况下，存在区域删除已填充纬度
        /// </summary>
        /// <param name="workSheet"></param>
        /// <param name="startColumnIndex"></param>
        /// <param name="endColumnIndex"></param>
        /// <param name="startRowIndex"></param>
        /// <param name="DimensionDatas"></param>
        /// <returns></returns>
        private List<List<KDDynamicDimensionData>> DeleteExistFlexVertical(FarPoint.Win.Spread.SheetView workSheet, int startColumnIndex, int endColumnIndex, int startRowIndex, List<List<KDDynamicDimensionData>> DimensionDatas, bool additionalRefresh)
        {
            // Null or empty input is returned as is, so callers may get null back.
            if (DimensionDatas == null || DimensionDatas.Count == 0)
            {
                return DimensionDatas;
            }
            // The size of the first combination is taken as the number of dimension rows read from
            // each sheet column below.
            int realDimensionCount = DimensionDatas.First().Count;
            Dictionary<string, List<KDDynamicDimensionData>> uniqueDimensionDatasDic = new Dictionary<string, List<KDDynamicDimensionData>>();
            for (int i = 0; i < DimensionDatas.Count; i++)
            {
                // The key joins each dimension's Name and then each extended property value, each
                // followed by "_". For example, Name "A" with values "x" and "y", then Name "B"
                // with none, gives "A_x_y_B_".
                StringBuilder builder = new StringBuilder();
                foreach (var data in DimensionDatas[i])
                {
                    builder.AppendFormat("{0}_", data.Name);
                    foreach (var d in (Dictionary<string, object>)data.ExtendPropertyData)
                    {
                        builder.AppendFormat("{0}_", Convert.ToString(d.Value));
                    }
                }
                // Only the first combination with a given key is kept; later duplicates are
                // dropped.
                if (!uniqueDimensionDatasDic.ContainsKey(builder.ToString()))
                {
                    uniqueDimensionDatasDic.Add(builder.ToString(), DimensionDatas[i]);
                }
            }
            // With additionalRefresh, each existing column in the range is read top-down over the
            // dimension rows into a key of the same "_" form. Any combination whose key equals a
            // column's key is removed, so it is not written twice.
            if (additionalRefresh)
            {
                List<string> fullKeyList = new List<string>();
                for (int col = startColumnIndex; col <= endColumnIndex; col++)
                {
                    StringBuilder builder = new StringBuilder();
                    for (int row = startRowIndex; row < startRowIndex + realDimensionCount; row++)
                    {
                        // Calls GetValue(row, col), the same order used elsewhere in this file.
                        builder.AppendFormat("{0}_", Convert.ToString(workSheet.GetValue(row, col)));
                    }
                    fullKeyList.Add(builder.ToString());
                }
                foreach (var fullKey in fullKeyList)
                {
                    if (uniqueDimensionDatasDic.ContainsKey(fullKey))
                    {
                        uniqueDimensionDatasDic.Remove(fullKey);
                    }
                }
            }
            // The surviving combinations are returned in the dictionary's enumeration order.
            return uniqueDimensionDatasDic.Values.ToList<List<KDDynamicDimensionData>>();

        }

        /// <summary>
        /// 垂直情况填充指标
        /// </summary>
        /// <param name="dimensionDatas"></param>
        /// <param name="reportItemGroup"></param>
        /// <param name="reportCtl"></param>
        /// <param name="sheetView"></param>
        /// <param name="startRowIndex"></param>
        /// <param name="startColumnIndex"></param>
        /// <param name="endRowIndex"></param>
        /// <param name="endColumnIndex"></param>
        /// <param name="profitCenterId"></param>
        /// <param name="orgId"></param>
        /// <param name="customFormulaInfos"></param>
        private void AppendDimensionDataVertical(List<List<KDDynamicDimensionData>> dimensionDatas, KDDynamicReportItemGroup reportItemGroup,
            FpSpread reportCtl, KDSEnums.enuReportType reportType, KDSEnums.enuCycle cycleId, FarPoint.Win.Spread.SheetView sheetView,
            int startRowIndex, int startColumnIndex, int endRowIndex, int endColumnIndex, long profitCenterId, long orgId,
            List<CustomFormulaInfo> customFormulaInfos, List<CustomFunction> allCustomFuncs, bool isFillItemFormula)
        {
            // Maps "row|column|Year,Period,DataType" to the item expression, for items sent to
            // FillSumFormula after all columns are filled.
            var sumItemDic = new Dictionary<string, string>();
            // Later items with the same number and data type overwrite earlier ones, so each pair
            // is resolved once per call.
            var innerItemDic = new Dictionary<Tuple<string, string>, KDDynamicReportItem>();//key ItemNumber,ItemDataTypeNumber
            // Counts the columns used so far, and after the loop it holds the number of
            // combinations written.
            int currentColumnIndex = 0;
            foreach (var dimensionData in dimensionDatas)
            {
                #region 生成纬度数据显示在表格中
                // Each dimension combination takes the next column to the right, starting at
                // startColumnIndex.
                var columnIndex = startColumnIndex + currentColumnIndex++;
                int rowIndex = 0;
                foreach (var data in dimensionData)
                {
                    var tagObject = new Kingdee.BOS.JSON.JSONObject();
                    tagObject.Add("DimensionDataID", data.ID);
                    tagObject.Add("DimensionDataNumber", data.Number);
                    tagObject.Add("DimensionDataName", data.Name);
                    var flexJsonArray = new Kingdee.BOS.JSON.JSONArray();
                    foreach (var flex in data.FlexItems)
                    {
                        var flexJson = new Kingdee.BOS.JSON.JSONObject();
                        flexJson.Add("FlexItemNumber", flex.Number);
                        flexJson.Add("FlexItemValue1", flex.ValueNumber1);
                        flexJson.Add("FlexItemValue2", flex.ValueNumber2);
                        flexJsonArray.Add(flexJson);
                    }
                    if (flexJsonArray.Count > 0)
                    {
                        tagObject.Add("FlexItems", flexJsonArray);
                    }
                    // The row is the scheme's start row plus the dimension's RowRelativePosition
                    // plus its position in the combination. For example, start row 5, position 0
                    // and third dimension give row 7.
                    int tmpRowIndex = startRowIndex + data.DimensionItem.RowRelativePosition + rowIndex++;
                    // The tag stores the dimension's ID, number and name, plus its flex items when
                    // there are any, as a JSON string on the cell.
                    sheetView.SetTag(tmpRowIndex, columnIndex, tagObject.ToJSONString());
                    // The shown text is the name followed by "/value" for each extended property,
                    // e.g. "North" with one value "X" gives "North/X".
                    string tagValue = data.Name;
                    foreach (KeyValuePair<string, object> item in (Dictionary<string, object>)data.ExtendPropertyData)
                    {
                        tagValue = string.Format("{0}/{1}", tagValue, item.Value);
                    }
                    sheetView.SetValue(tmpRowIndex, columnIndex, tagValue);
                }
                #endregion
                #region 生成指标

                var isCustomFormulaReportType = false;

                // Items for these four report types are filled through TryFillCustomFormula
                // instead of an access formula.
                if (reportType == KDSEnums.enuReportType.ExpenseTotalBudgetCompletionRatio
                    || reportType == KDSEnums.enuReportType.ExpenseItemBudgetCompletionRatio
                    || reportType == KDSEnums.enuReportType.SalesDailySummary
                    || reportType == KDSEnums.enuReportType.ApprovalSummary)
                {
                    isCustomFormulaReportType = true;
                }

                // The single combination is wrapped in a group because the item formula builders
                // take a group.
                var innnerDimensionData = new KDDynamicDimensionDataGroup();
                innnerDimensionData.Add(dimensionData);
                // Item rows start right below this combination's dimension rows. With start row 5
                // and two dimensions, the first item goes in row 7, and each further item takes
                // the next row.
                int tmpRowIndex2 = startRowIndex + rowIndex;
                foreach (KDDynamicReportItem item in reportItemGroup)
                {
                    if (item.IsInnerItem)
                    {
                        // Inner items get no formula here; they are recorded and resolved after
                        // every column exists.
                        innerItemDic[new Tuple<string, string>(item.ItemNumber, item.ItemDataTypeNumber)] = item;
                    }
                    else if (isCustomFormulaReportType)
                    {
                        //自定义公式类的报表进行填充处理
                        TryFillCustomFormula(tmpRowIndex2, columnIndex, item, sheetView, dimensionData, reportType, profitCenterId, orgId, customFormulaInfos, allCustomFuncs);
                    }
                    else
                    {
                        sheetView.SetFormula(tmpRowIndex2, columnIndex, item.GetAccessFormulaExpression(innnerDimensionData));
                    }

                    string itemDataResource = item.ItemDataResource;
                    string key = string.Format("{0},{1},{2}", item.Year, item.Period, item.ItemDataTypeNumber);
                    // Items whose ItemDataResource is "3" are collected for the sum step, keyed by
                    // their cell and year/period/data type.
                    if (itemDataResource == "3")
                    {
                        sumItemDic[string.Format("{0}|{1}|{2}", tmpRowIndex2, columnIndex, key)] = item.ItemExpression;
                    }
                    var dataCellRange = new FarPoint.Win.Spread.Model.CellRange(tmpRowIndex2, columnIndex, 1, 1);
                    // The item tag is written only when the cell lies inside the sheet and
                    // isFillItemFormula is set. SetInnerItemFormulaVertical depends on these tags.
                    if (dataCellRange.IsValidRange(sheetView))
                    {
                        if (isFillItemFormula)
                        {
                            //写入指标标签绑定信息 2017-11-10
                            sheetView.SetTag(tmpRowIndex2, columnIndex, item.GetItemFormulaExpression(cycleId, reportType, innnerDimensionData));
                        }
                    }
                    // The item row moves down by one per item, in the order of reportItemGroup.
                    tmpRowIndex2++;
                }

                #endregion

            }
            #region 求合
            // Sum formulas are written once, after every column has been filled.
            if (sumItemDic != null && sumItemDic.Count > 0)
            {
                FillSumFormula(sheetView, sumItemDic, "DItem");
            }
            #endregion

            #region 内部取数指标
            // This runs after every column has been filled, because the lookup reads back the item
            // tags written above.
            if (innerItemDic.Count > 0)
            {
                // Passes the range's end row and the last filled dimension column, so every item
                // row of the new columns is scanned.
                SetInnerItemFormulaVertical(sheetView, startRowIndex, startColumnIndex, endRowIndex, startColumnIndex + currentColumnIndex, innerItemDic);
            }
            #endregion
        }

        /// <summary>
        /// 垂直情况下设置内部取数的指标值
        /// </summary>
        /// <param name="Worksheet"></param>
        /// <param name="startRowIndex"></param>
        /// <param name="startColumnIndex"></param>
        /// <param name="endRowIndex"></param>
        /// <param name="endColumnIndex"></param>
        /// <param name="dctInnerItem"></param>
        private void SetInnerItemFormulaVertical(FarPoint.Win.Spread.SheetView Worksheet, int startRowIndex, int startColumnIndex, int endRowIndex, int endColumnIndex, Dictionary<Tuple<string, string>, KDDynamicReportItem> dctInnerItem)
        {
            //设置指标的坐标<指标ID，类型ID，行，列>
            List<Tuple<KDDynamicReportItem, string, int, int>> arrRange = new List<Tuple<KDDynamicReportItem, string, int, int>>();
            // Every inner item scans the whole rectangle, so the cost grows with items times rows
            // times columns.
            foreach (KDDynamicReportItem item in dctInnerItem.Values)
            {
                for (int row = startRowIndex; row <= endRowIndex; row++)
                {
                    for (int col = startColumnIndex; col <= endColumnIndex; col++)
                    {
                        //根据map获取指标与数据类型在表格中的位置
                        var tag = Worksheet.GetTag(row, col) as string;
                        // Only tags containing "Item(" are considered, and any text from the first
                        // ")$" onward is cut before matching.
                        if (!string.IsNullOrWhiteSpace(tag) && tag.Contains("Item("))
                        {
                            tag = tag.IndexOf(")$") >= 0 ? tag.Substring(0, tag.IndexOf(")$")) : tag;
                            // A cell matches when its tag contains "(ItemNumber," and
                            // ",DataTypeNumber,". This is a substring test, not a parse.
                            if (tag.Contains(string.Format("({0},", item.ItemNumber)) && tag.Contains(string.Format(",{0},", item.ItemDataTypeNumber)))
                            {
                                var flexTag = tag.Substring(tag.LastIndexOf(','));
                                arrRange.Add(new Tuple<KDDynamicReportItem, string, int, int>(item, flexTag, row, col));
                            }
                        }
                    }
                }
            }
            //给内部取数的指标赋值
            foreach (var itemTuple in arrRange)
            {
                var rowIndex = itemTuple.Item3;
                var colIndex = itemTuple.Item4;
                // The inner formula is a template whose bracketed tokens are replaced with cell
                // addresses from the same column.
                var value = itemTuple.Item1.InnerItemFormula;

                #region 全面替换
                // Matches one bracketed token with no nested brackets, such as "[A01~+~B]".
                string pattern = "\\[([^\\[\\]])+\\]";
                var matches = System.Text.RegularExpressions.Regex.Matches(value, pattern);
                foreach (var match in matches)
                {
                    string tmp = match.ToString();
                    // A token must split on "~+~" into exactly an item number and a data type
                    // number; other tokens stay in the formula unchanged.
                    string[] strParam = tmp.Trim(new char[] { '[', ']' }).Split(new string[] { "~+~" }, StringSplitOptions.RemoveEmptyEntries);
                    if (strParam.Length == 2)
                    {
                        // Only the target cell's own column is searched, so a reference resolves
                        // within the same dimension combination.
                        for (int rowIndex2 = startRowIndex; rowIndex2 <= endRowIndex; rowIndex2++)
                        {
                            var tag = Worksheet.GetTag(rowIndex2, colIndex) as string;
                            if (!string.IsNullOrWhiteSpace(tag) && tag.Contains("Item("))
                            {
                                tag = tag.IndexOf(")$") >= 0 ? tag.Substring(0, tag.IndexOf(")$")) : tag;
                                if (tag.Contains(string.Format("({0},", strParam[0])) && tag.Contains(string.Format(",{0},", strParam[1])))
                                {
                                    // The address joins the column letters from ConvertFrom26 and
                                    // the 1-based row number, so row index 9 becomes row 10.
                                    var cellName = Tools.ConvertFrom26(colIndex) + (rowIndex2 + 1).ToString();
                                    // Replace changes every copy of the token at once, so later
                                    // matching rows find nothing more to replace.
                                    value = value.Replace(tmp, cellName);
                                }
                            }
                        }
                    }
                }
                #endregion

                // Tokens that matched no tagged cell remain as bracketed text in the formula that
                // is set.
                Worksheet.SetFormula(rowIndex, colIndex, value);
            }
        }

        /// <summary>
        /// 写入合计 2017-11-25
        /// </summary>
        /// <param name="worksheet"></param>
        /// <param name="sumColumnIndex"></param>
        /// <param name="flexStartColumnIndex"></param>
        /// <param name="flexEndColumnIndex"></param>
        /// <param name="scheme"></param>
        private void FillSummaryVertical(FarPoint.Win.Spread.SheetView worksheet, int sumColumnIndex, int flexStartColumnIndex, int flexEndColumnIndex, KDDynamicRangeScheme scheme)
        {
            // The total label goes in the scheme's start row of the summary column.
            int startRowIndex = scheme.StartRowIndex;
            worksheet.SetValue(startRowIndex, sumColumnIndex, ResManager.LoadKDString("合计", "002417030020335", SubSystemType.BOS));
            //循环每个指标，做横向合计
            foreach (KDDynamicReportItem reportItem in scheme.Items)
            {
                // Each item's total sits on the item's row, found from its RowRelativePosition.
                int rowIndex = startRowIndex + reportItem.RowRelativePosition;
                var startCol = Tools.ConvertFrom26(flexStartColumnIndex);
                var endCol = Tools.ConvertFrom26(flexEndColumnIndex);
                // Sums the flex columns across the item's row, using the same 1-based row number
                // at both ends, e.g. row index 9 gives "SUM(…10:…10)".
                worksheet.SetFormula(rowIndex, sumColumnIndex, string.Format("SUM({0}{2}:{1}{2})", startCol, endCol, rowIndex + 1));
            }
        }
        /// <summary>
        /// 找到垂直情况范围方案中的第一个能填充数据的位置
        /// </summary>
        /// <param name="sheetView"></param>
        /// <param name="scheme"></param>
        /// <returns></returns>
        private int FindEmptyColumnIndexInRangeScheme(FarPoint.Win.Spread.SheetView sheetView, KDDynamicRangeScheme scheme)
        {
            // The search skips the scheme's start column, and skips one more column when the
            // summary is in the first column.
            int columnIndex = scheme.StartColumnIndex + 1;
            if (scheme.ExistsSummary && scheme.SummaryPosition == KDSEnums.SummaryPosition.FirstColumn)
            {
                columnIndex++;
            }
            for (int col = columnIndex; col <= scheme.EndColumnIndex; col++)
            {
                bool isEmpty = true;
                // A column counts as empty when every dimension row of the range in it is empty;
                // item rows are not checked.
                for (int row = scheme.StartRowIndex; isEmpty && row < scheme.StartRowIndex + scheme.Dimensions.Count; row++)
                {
                    if (!(ObjectUtils.IsNullOrEmpty(sheetView.GetValue(row, col))))
                    {
                        isEmpty = false;
                    }
                }
                if (isEmpty)
                {
                    return col;
                }
            }
            // When no column inside the range is free, the index one past EndColumnIndex is
            // returned.
            return scheme.EndColumnIndex + 1;
        }
        /// <summary>
        /// 查找横向部分是否填充数据
        /// </summary>
        /// <param name="sheetView"></param>
        /// <param name="scheme"></param>
        /// <returns></returns>
        private bool IsHaveFilledVertical(FarPoint.Win.Spread.SheetView sheetView, KDDynamicRangeScheme scheme)
        {
            // The data columns exclude the start column and any summary column, whether it is
            // first or last.
            int startColumnIndex = scheme.StartColumnIndex + 1;
            if (scheme.ExistsSummary && scheme.SummaryPosition == KDSEnums.SummaryPosition.FirstColumn)
            {
                startColumnIndex++;
            }

            int endColumnIndex = scheme.EndColumnIndex;
            if (scheme.ExistsSummary && scheme.SummaryPosition == KDSEnums.SummaryPosition.LastColumn)
            {
                endColumnIndex--;
            }

            // Rows run from just after the dimension rows up to StartRowIndex + Dimensions + Items
            // inclusive. For example, start 2 with 3 dimensions and 4 items checks rows 5 through
            // 9.
            int startRowIndex = scheme.StartRowIndex + scheme.Dimensions.Count;
            int endRowIndex = scheme.StartRowIndex + scheme.Dimensions.Count + scheme.Items.Count;

            for (int col = startColumnIndex; col <= endColumnIndex; col++)
            {
                for (int row = startRowIndex; row <= endRowIndex; row++)
                {
                    if (!(ObjectUtils.IsNullOrEmpty(sheetView.GetValue(row, col))))
                    {
                        // Returns at the first non-empty cell found.
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the requests whose scheme passes every status check. Each rejected scheme adds
        /// one message to operResult, and schemes not returned by GetSchemeInfo give neither a
        /// request nor a message.
        /// </summary>
        private IList<AutoCreateReportParameter> ValidateScheme(Context ctx, IList<AutoCreateReportParameter> lstSchemeParam, IOperationResult operResult)
        {
            #region 查询报表自动创建方案状态
            List<AutoCreateReportParameter> lstSchemeId = new List<AutoCreateReportParameter>();
            // Null or empty input yields an empty list, not null.
            if (null == lstSchemeParam || lstSchemeParam.Count <= 0)
            {
                return lstSchemeId;
            }
            IDictionary<long, List<long>> dicPkEntryId = new Dictionary<long, List<long>>();
            string tmpSqlWhere = string.Empty;
            string sqlLogIdXtraLog = string.Empty;
            // 分录获取
            IList<long> lstEntryId = lstSchemeParam.Where(p => p.IsCreateByEntry).Select(p => p.SchemeEntryId).ToList();
            if (lstEntryId.Count > 0)
            {
                long[] tmpEntryIds = lstEntryId.Distinct().ToArray();
                // Entry ids are de-duplicated and passed as an integer table parameter, joined by
                // FID against the entry table's FENTRYID.
                tmpSqlWhere = StringUtils.GetSqlWithCardinality(tmpEntryIds.Length, "@FID", 1, true);
                // sql
                sqlLogIdXtraLog = string.Format(" SELECT T1.FID,T1.FENTRYID FROM T_KDS_AUTOCREATESCHEMEENTRY T1 INNER JOIN " + tmpSqlWhere + " x on x.FID = T1.FENTRYID ");
                // 执行
                using (IDataReader dr = DBUtils.ExecuteReader(ctx, sqlLogIdXtraLog, new SqlParam("@FID", KDDbType.udt_inttable, tmpEntryIds)))
                {
                    while (dr.Read())
                    {
                        long pkId = DBReaderUtils.GetValue<long>(dr, "FID");
                        long lEntryId = DBReaderUtils.GetValue<long>(dr, "FENTRYID");
                        // Builds a map from scheme id to the entry ids requested under it.
                        if (dicPkEntryId.ContainsKey(pkId))
                        {
                            dicPkEntryId[pkId].Add(lEntryId);
                        }
                        else
                        {
                            dicPkEntryId.Add(pkId, new List<long>() { lEntryId });
                        }
                    }
                }
            }
            #region 提示 1.已禁用状态的数据，不允许执行 2.暂存状态的数据，不允许执行 3.没有启用 4.正在执行
            string strExec = ResManager.LoadKDString("执行：编码为{0}的报表自动生成方案", "002408030023011", SubSystemType.BOS);
            string msgBaned = ResManager.LoadKDString("编码为{0}的报表自动生成方案，已禁用状态的数据，不允许执行！", "002408030023012", SubSystemType.BOS);
            string msgDocstatus = ResManager.LoadKDString("编码为{0}的报表自动生成方案，暂存状态的数据，不允许执行！", "002408030023013", SubSystemType.BOS);
            string msgEnable = ResManager.LoadKDString("编码为{0}的报表自动生成方案未启用，不允许执行！", "002408030024164", SubSystemType.BOS);
            string msgExec = ResManager.LoadKDString("编码为{0}的报表自动生成方案正在执行，不允许重复执行！", "002408030032626", SubSystemType.BOS);
            #endregion
            // The ids to check are the direct scheme ids plus the parent ids of requested entries.
            // Duplicates may occur here.
            List<long> lstFId = lstSchemeParam.Where(p => !p.IsCreateByEntry).Select(p => p.SchemeId).ToList();
            lstFId.AddRange(dicPkEntryId.Keys);
            ITimeService timeSrv = ServiceFactory.GetTimeService(ctx);
            // Lock age is measured against the server's system time.
            var currTime = timeSrv.GetSystemDateTime(ctx);

            DynamicObjectCollection infos = GetSchemeInfo(ctx, lstFId);
            foreach (var info in infos)
            {
                long schemeId = Convert.ToInt64(info["FID"]);
                var number = Convert.ToString(info["FNUMBER"]);
                string forbidStatus = Convert.ToString(info[FFORBIDSTATUS]);
                string docStatus = Convert.ToString(info[FDOCUMENTSTATUS]);
                string enableStatus = Convert.ToString(info["FENABLESTATUS"]);
                bool isAutoLocked = Convert.ToString(info["FISAUTOLOCKED"]).Equals("1");
                DateTime lastExecuteTime = Convert.ToDateTime(info["FLASTEXECUTETIME"]);
                #region 状态验证
                // The checks run in this order, and the first failed check reports its message and
                // skips the scheme: forbid status "B", document status "Z", then enable status
                // "A".
                if (StringUtils.EqualsIgnoreCase(forbidStatus, "B"))
                {
                    AddOperationResult(operResult, string.Format(strExec, number), string.Format(msgBaned, number), MessageType.Normal, schemeId);
                    continue;
                }
                if (StringUtils.EqualsIgnoreCase(docStatus, "Z"))
                {
                    AddOperationResult(operResult, string.Format(strExec, number), string.Format(msgDocstatus, number), MessageType.Normal, schemeId);
                    continue;
                }
                if (StringUtils.EqualsIgnoreCase(enableStatus, "A"))
                {
                    AddOperationResult(operResult, string.Format(strExec, number), string.Format(msgEnable, number), MessageType.Normal, schemeId);
                    continue;
                }
                // A locked scheme is rejected as still running only within 4 hours of its last
                // run. For example, last run 09:00 is rejected at 12:30 (3.5 h), but passes at
                // 13:30.
                if (isAutoLocked)
                {
                    if (currTime.Subtract(lastExecuteTime).TotalHours < 4)
                    {
                        AddOperationResult(operResult, string.Format(strExec, number), string.Format(msgExec, number), MessageType.Normal, schemeId);
                        continue;
                    }
                }
                #endregion
                // A passing scheme returns every direct request with its id and every entry
                // request whose entry belongs to it.
                List<long> tmpLstEntryIds = dicPkEntryId.ContainsKey(schemeId) ? dicPkEntryId[schemeId] : new List<long>();
                lstSchemeId.AddRange(lstSchemeParam.Where(p => (!p.IsCreateByEntry && p.SchemeId == schemeId) || (p.IsCreateByEntry && tmpLstEntryIds.Contains(p.SchemeEntryId))));
            }
            return lstSchemeId;
            #endregion

        }
    }

}
