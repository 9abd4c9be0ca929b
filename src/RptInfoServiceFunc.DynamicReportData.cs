/*
 * Computes data for dynamic report sheets. The two public summary entry points get dimension ids
 * from the context's custom parameters, or else from the dimension data behind the sheets' dynamic
 * range schemes. They then query stored item amounts limited to those dimensions. Schemes are read
 * from each sheet's tag and keyed by sheet index, and the sheet-index overloads keep only one
 * sheet's entry. The item query builds a session temp table of item, data type, year and period
 * combinations from the schemes. It joins that table against the item data table and sums in
 * child-scope rows. UpdateFinalItemSumAmount then evaluates sum expressions over a DataTable of
 * such rows, writing results back into the rows and into the shared amount dictionary.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

using Kingdee.BOS.KDSReportCommon;

using Kingdee.BOS;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Util;
using Kingdee.BOS.KDSReportEntity.Model;
using Kingdee.BOS.KDSReportEntity.Expressions;
using Kingdee.BOS.KDSReportEntity;
using Kingdee.BOS.KDSReportEntity.Entity;
using Kingdee.BOS.KDSReportEntity.BusinessClass;
using Kingdee.BOS.Orm;
using Kingdee.BOS.App.Data;

namespace Kingdee.BOS.App.KDSService
{
    public partial class RptInfoServiceFunc
    {
        /// <summary>
        /// 计算「最终指标合计值」数据
        /// </summary>
        /// <param name="dctItemSumExpression">「指标合计值」表达式，Key值为「指标合计值」指标，Value是合计表达式及公式中合计依从的指标及其代表名次（转为variable）</param>
        /// <param name="dctItemAmount">公式依从的指标金额，Key:"指标编码:年份:期间:维度"，累计期间的话，年份就是0或者使用者自己计算到的年份</param>
        private void UpdateFinalItemSumAmount(Dictionary<string, Tuple<string, List<string>>> dctItemSumExpression, Dictionary<string, decimal> dctItemAmount,
            System.Data.DataTable dtItemData, string strAmountFiledName)
        {
            //从初始ItemData中创建最终的ItemSum
            string strItemDemension = string.Empty;
            //先一条一条算，算完后再批量设置，因为可能存在算公式依从另一个公式的情况
            string strSumItemExpression = string.Empty; //公式依从的指标合计值表达式
            string strItemDemVarKey = string.Empty;     //某合计表达式某依从指标在指定维度下的「variable」标识，如：Item001:20220914:Period:维度A

            //无论年度指标合计还是累计都是一次取出所有数据计算，再去取当前年度或累计数据
            var itemQuery = dctItemSumExpression.Select(item => string.Format(" ItemNumber = '{0}'", item.Key)).ToList();
            // With no sum items there is no row filter to build, so the method returns before
            // touching the table and AcceptChanges is not called.
            if (itemQuery.Count == 0)
            {
                return;
            }
            // DataTable.Select takes an OR of ItemNumber equality tests, so only rows whose item
            // has a sum expression are evaluated.
            var itemDatas = dtItemData.Select(string.Join(" OR ", itemQuery));
            foreach (var itemData in itemDatas)
            {
                // The suffix shared by every lookup key for this row, e.g. data type T01, year
                // 2023, period 6, dimension D1 gives "T01:2023:6:D1". It is combined with a
                // referenced item code to find that item's amount at the same data type, year,
                // period and dimension.
                strItemDemension = $"{itemData["ItemDataTypeNumber"]}:{itemData["Year"]}:{itemData["Period"]}:{itemData["RptDimension"]}";
                //获取表达式，表达式即使为空字符串也要赋值，因为最终合计指标即使维度数据项为空也要有一个总合计值
                var tuple = dctItemSumExpression[itemData["ItemNumber"].ToString()];

                // The expression refers to other items as double-quoted codes, and those codes are
                // listed in Item2.
                strSumItemExpression = tuple.Item1;
                //将依从指标用它们对应的值替换，为了避免[Item1:..]全被[Item1]替换的问题，按长度排序
                tuple.Item2.Sort((a, b) => b.Length - a.Length);
                // Item2 has just been sorted in place, longest code first. The sort changes the
                // list held in the caller's dictionary, so later rows with the same item see it
                // already ordered.
                foreach (string refcode in tuple.Item2)
                {
                    // For code Item1 and the suffix above, the key is "Item1:T01:2023:6:D1".
                    strItemDemVarKey = $"{refcode}:{strItemDemension}";
                    if (dctItemAmount.ContainsKey(strItemDemVarKey))
                    {
                        // The quoted code is replaced by the decimal's string form, e.g. "Item1"
                        // with amount 12.5 becomes 12.5 in the expression text.
                        strSumItemExpression = strSumItemExpression.Replace($"\"{refcode}\"", dctItemAmount[strItemDemVarKey].ToString());
                    }
                    else
                    {
                        // A referenced item with no amount for this exact key counts as 0, so the
                        // expression can still be evaluated.
                        strSumItemExpression = strSumItemExpression.Replace($"\"{refcode}\"", "0");
                    }
                }
                // Any quotes left after substitution, such as quoted codes not listed in Item2,
                // are stripped before parsing.
                strSumItemExpression = strSumItemExpression.Replace("\"", "");

                // Expression comes from the KDSReportEntity.Expressions namespace. The text it
                // parses is now a formula of literal numbers, plus whatever unquoted names were
                // left.
                Expression expr = new Expression(strSumItemExpression);

                // Convert.ToDecimal turns a null result into 0, and a result that cannot be
                // converted raises an exception.
                decimal dConAmount = Convert.ToDecimal(expr.Evaluate());
                // A zero result is not written into the row, so the row keeps its existing amount
                // in that column.
                if (dConAmount != 0)
                {
                    itemData[strAmountFiledName] = dConAmount;
                }
                // The result is stored under this item's own key even when it is zero. A row
                // processed later whose expression refers to this item at the same dimension
                // suffix then uses the computed value, so the order of rows in itemDatas matters.
                dctItemAmount[$"{itemData["ItemNumber"]}:{strItemDemension}"] = dConAmount;
            }
            // Commits the edited rows so their row state becomes Unchanged.
            dtItemData.AcceptChanges();

        }

        /// <summary>
        /// 「合计值指标」重新计算公式后的结果数据
        /// <param />
        /// 返回数据各列：硬合计指标编码（ItemNumber）,指标数据类型编码(ItemDataTypeNumber),年份（Year），期间（Period），维度(RptDimension),合计值（FAmount）
        /// </summary>
        public DataTable GetDynamicReportSummaryDItemData(Context ctx, KDSContext kdsCtx, EKDReport report)
        {
            // When the context already carries "DimensionIdsSet", those ids are used as they are
            // and no dimension data is queried.
            object dvsetsObj = null;
            string[] dimensionIds = null;
            //特殊起动界面不需要计算，直接把虚拟维度返回；
            if (kdsCtx.CustomParams.TryGetValue("DimensionIdsSet", out dvsetsObj))
            {
                // The as-cast gives null if the parameter holds something other than a string
                // array.
                dimensionIds = dvsetsObj as string[];
            }
            else
            {
                var dimensionDatas = GetDynamicReportDimensionDatas(ctx, kdsCtx, report);
                // No dimension data means no dimensions to filter by, so the caller gets null
                // rather than a table.
                if (dimensionDatas.Count <= 0)
                {
                    return null;
                }
                // The dimension data keys are the dimension id strings matched against
                // T1.FDimensionIds in the item query.
                dimensionIds = dimensionDatas.Keys.ToArray();
            }
            // The report is cast to CREKDReport. If the cast yields null, the overload that takes
            // no sheet index returns null.
            return GetDynamicReportItemDatas(ctx, report as CREKDReport, dimensionIds);
        }

        /// <summary>
        /// 「合计值指标」重新计算公式后的结果数据
        /// <param />
        /// 返回数据各列：硬合计指标编码（ItemNumber）,指标数据类型编码(ItemDataTypeNumber),年份（Year），期间（Period），维度(RptDimension),合计值（FAmount）
        /// </summary>
        public DataTable GetDynamicReportSummaryDItemData(Context ctx, KDSContext kdsCtx, EKDReport report, int sheetIndex)
        {
            // Same flow as the overload above, limited to the one sheet given by sheetIndex for
            // both the dimension lookup and the item query.
            object dvsetsObj = null;
            string[] dimensionIds = null;
            //特殊起动界面不需要计算，直接把虚拟维度返回；
            if (kdsCtx.CustomParams.TryGetValue("DimensionIdsSet", out dvsetsObj))
            {
                dimensionIds = dvsetsObj as string[];
            }
            else
            {
                var dimensionDatas = GetDynamicReportDimensionDatas(ctx, kdsCtx, report, sheetIndex);
                if (dimensionDatas.Count <= 0)
                {
                    return null;
                }
                dimensionIds = dimensionDatas.Keys.ToArray();
            }
            // This overload reads the schemes of every sheet and then keeps only the entry whose
            // key equals sheetIndex.
            return GetDynamicReportItemDatas(ctx, report as CREKDReport, sheetIndex, dimensionIds);
        }

        /// <summary>
        /// 获取动态表sheet页签的维度方案
        /// </summary>
        public Dictionary<int, KDDynamicRangeSchemeGroup> GetDynamicReportSchemes(EKDReport report)
        {
            // Keys are zero-based sheet indexes. A sheet without a scheme tag has no entry.
            Dictionary<int, KDDynamicRangeSchemeGroup> dynamicReportSchemes = new Dictionary<int, KDDynamicRangeSchemeGroup>();
            // The loop bound comes from report.Sheets, while each sheet itself is fetched from
            // report.WorkBook by the same index.
            int sheetCount = report.Sheets.Count;
            var workBook = report.WorkBook;
            for (int index = 0; index < sheetCount; index++)
            {
                var sheet = workBook.GetSheet(index);
                var sheetTags = sheet.SheetTag as Dictionary<string, object>;
                // SheetTag must be a string-keyed dictionary holding "DynamicRangeSchemes".
                // Otherwise the sheet is skipped.
                if (sheetTags != null && sheetTags.ContainsKey("DynamicRangeSchemes"))
                {
                    var dynamicRangeSchemes = sheetTags["DynamicRangeSchemes"] as KDDynamicRangeSchemeGroup;
                    // The value is added as returned by the as-cast, so an entry can be null if
                    // the tag holds another type.
                    dynamicReportSchemes.Add(index, dynamicRangeSchemes);
                }
            }
            return dynamicReportSchemes;
        }

        /// <summary>
        /// 获取动态表的指标数据,与条件维度（报表维度）关联查询
        /// </summary>
        /// <param name="ctx">上下文</param>
        /// <param name="report">指标表数据</param>
        /// <param name="dimensionIdsSet">维度id集合</param>
        /// <returns>
        /// ItemNumber, ItemDataTypeNumber, AutoGetData, Year, Period, FAmount, RptDimension
        /// </returns>
        private DataTable GetDynamicReportItemDatas(Context ctx, CREKDReport report, string[] dimensionIdsSet)
        {
            // An empty id array or a null report gives null, and no temp table is created.
            if (dimensionIdsSet.Length > 0 && report != null)
            {
                var reportSchemes = GetDynamicReportSchemes(report);
                return GetDynamicReportItemDatas(ctx, report, dimensionIdsSet, reportSchemes);
            }
            return null;
        }

        /// <summary>
        /// 获取动态表的指标数据,与条件维度（报表维度）关联查询
        /// 指标数据序号与sheet页签序号一一对应，指标的动态维度实现
        /// </summary>
        /// <param name="ctx">上下文</param>
        /// <param name="report">指标表数据</param>
        /// <param name="dimensionIdsSet">维度id集合</param>
        /// <returns>
        /// ItemNumber, ItemDataTypeNumber, AutoGetData, Year, Period, FAmount, RptDimension
        /// </returns>
        private DataTable GetDynamicReportItemDatas(Context ctx, CREKDReport report, int sheetIndex, string[] dimensionIdsSet)
        {
            // If the chosen sheet has no scheme, the filtered sequence is empty and the query runs
            // against an empty temp table, so it returns no rows.
            var reportSchemes = GetDynamicReportSchemes(report);
            var newReportSchemes = reportSchemes.Where(pair => pair.Key == sheetIndex);

            return GetDynamicReportItemDatas(ctx, report, dimensionIdsSet, newReportSchemes);
        }

        /// <summary>
        /// 获取动态表的指标数据,与条件维度（报表维度）关联查询
        /// </summary>
        /// <param name="ctx">上下文</param>
        /// <param name="report">指标表数据</param>
        /// <param name="dimensionIdsSet">维度id集合</param>
        /// <returns>
        /// ItemNumber, ItemDataTypeNumber, AutoGetData, Year, Period, FAmount, RptDimension
        /// </returns>
        private DataTable GetDynamicReportItemDatas(Context ctx, CREKDReport report, string[] dimensionIdsSet, IEnumerable<KeyValuePair<int, KDDynamicRangeSchemeGroup>> reportSchemes)
        {
            // The data table name depends on a year worked out by the common service from the
            // report year. ItemDataFileTableModel exposes that table as CR_RptItemData.
            int itemDataFiledYear = ServiceFactory.GetKDSCommonService(ctx).GetItemDataFiledYear(ctx, report.FYear, 0);
            var model = new ItemDataFileTableModel(itemDataFiledYear);

            // A null report never gets this far, because report.FYear is read above.
            if (dimensionIdsSet.Length > 0 && report != null)
            {
                //数据主体上查方案表，返回数据时需要处理动态年度、动态期间公式
                List<string> refDemensionDataExistsInItemDatas = new List<string>();
                // The nesting walks each sheet's scheme group, each scheme in it and each scheme
                // item, collecting one combination per item.
                foreach (var reportScheme in reportSchemes)
                {
                    foreach (var scheme in reportScheme.Value)
                    {
                        foreach (var itemData in scheme.Items)
                        {
                            // The year and period are offsets from the report's own year and
                            // period, e.g. report 2023 period 6 with item Year -1 and Period 0
                            // gives "ItemID,TypeID,2022,6". Duplicate combinations are added as
                            // they come.
                            refDemensionDataExistsInItemDatas.Add(string.Format("{0},{1},{2},{3}",
                                            itemData.ItemID, itemData.ItemDataTypeID, report.FYear + itemData.Year, report.FPeriod + itemData.Period));
                        }
                    }
                }

                // The temp table is created and queried inside this session scope.
                using (var scope = new SessionScope())
                {
                    //创建指标数据表
                    var tempTableName = CreateItemDemensionTempTable(ctx, refDemensionDataExistsInItemDatas);

                    //按报表维度过滤
                    var strSql = $@"
                               SELECT TB0.FNumber as ItemNumber,TB1.FNumber as ItemDataTypeNumber,TB1.FAutoGetData as AutoGetData,
                                      T0.FYear as Year,T0.FPeriod as Period,T0.FAmount,T0.FRptDimension as RptDimension
                               FROM {model.CR_RptItemData} T0 
                               INNER JOIN {tempTableName} TMP ON T0.FRPTITEMID = TMP.FRPTITEMID AND T0.FITEMDATATYPEID=TMP.FITEMDATATYPEID 
                                                                      AND T0.FYEAR = TMP.FYEAR AND T0.FPERIOD=TMP.FPERIOD 
                               INNER JOIN T_KDS_RptDimensionData T1 ON T0.FRptDimension=T1.FDimensionKey 
                               INNER JOIN T_BD_RptItem TB0 ON T0.FRptItemID=TB0.FItemID 
                               INNER JOIN T_BD_RptItemDataType TB1 ON T0.FItemDataTypeID=TB1.FDataTypeID
                               WHERE  FScopeTypeId=@FScopeTypeId AND FScopeId=@FScopeId AND FPolicyId = @FPolicyId
                                      AND FCurrencyID=@FCurrencyID AND FCurrUnitID=@FCurrUnitID AND FCycleID=@FCycleID
                                      AND FRptType=@FRptType AND FItemFormulaType=@FItemFormulaType
                                      AND T1.FDimensionIds IN({string.Join(",", dimensionIdsSet.Select(p => $"'{p?.Replace("'", "''")}'"))}) ";
                    // Scope, policy, currency, currency unit and cycle all come from the report.
                    // Dimension ids are embedded in the SQL text with single quotes doubled.
                    var parameters = new List<SqlParam>();
                    parameters.Add(new SqlParam("@FScopeTypeId", KDDbType.Int64, report.FScopeTypeId));
                    parameters.Add(new SqlParam("@FScopeId", KDDbType.Int64, report.FScopeId));
                    parameters.Add(new SqlParam("@FPolicyId", KDDbType.Int64, report.FAcctPolicyId));
                    parameters.Add(new SqlParam("@FCurrencyID", KDDbType.Int64, report.FCurrencyID));
                    parameters.Add(new SqlParam("@FCurrUnitID", KDDbType.Int64, report.FCurrUnitID));
                    parameters.Add(new SqlParam("@FCycleID", KDDbType.Int32, (int)report.FCycleID));
                    // This first half selects rows whose FRptType is 通过关联公式取数 and whose formula
                    // type is 合计表达式 for the report's own scope id.
                    parameters.Add(new SqlParam("@FRptType", KDDbType.Int32, (int)RptTypeEnum.通过关联公式取数));
                    parameters.Add(new SqlParam("@FItemFormulaType", KDDbType.Int32, (int)ItemFormulaTypeEnum.合计表达式));

                    // The child-scope half is appended only when the current scope has child
                    // scopes. It matches them on FORIGSCOPEID and sums their amounts per item,
                    // data type, year, period and dimension.
                    long[] childScopeIds = CommonFunction.GetChildScopeIds(ctx, report.FScopeTypeId, report.FScopeId);
                    if (childScopeIds.Length > 0)
                    {
                        //找出按报表维度过滤并且作用域包含于当前作用域中除当前作用域外的数据
                        strSql += $@" 
                               UNION ALL 
                               SELECT TB0.FNumber as ItemNumber,TB1.FNumber as ItemDataTypeNumber,TB1.FAutoGetData as AutoGetData,
                                      T0.FYear as Year,T0.FPeriod as Period,Sum(T0.FAmount)FAmount,T0.FRptDimension as RptDimension
                               FROM {model.CR_RptItemData} T0 
                               INNER JOIN {tempTableName} TMP ON T0.FRPTITEMID = TMP.FRPTITEMID AND T0.FITEMDATATYPEID=TMP.FITEMDATATYPEID 
                                                                      AND T0.FYEAR = TMP.FYEAR AND T0.FPERIOD=TMP.FPERIOD 
                               INNER JOIN T_KDS_RptDimensionData T1 ON T0.FRptDimension=T1.FDimensionKey 
                               INNER JOIN T_BD_RptItem TB0 ON T0.FRptItemID=TB0.FItemID 
                               INNER JOIN T_BD_RptItemDataType TB1 ON T0.FItemDataTypeID=TB1.FDataTypeID
                               WHERE  FScopeTypeId=@FScopeTypeId2 AND FORIGSCOPEID in ({string.Join(",", childScopeIds)})
                                      AND FPolicyId = @FPolicyId2 AND FCurrencyID=@FCurrencyID2 AND FCurrUnitID=@FCurrUnitID2 AND FCycleID=@FCycleID2
                                      AND FRptType=@FRptType2 AND FItemFormulaType=@FItemFormulaType2
                                      AND T1.FDimensionIds IN({string.Join(",", dimensionIdsSet.Select(p => $"'{p?.Replace("'", "''")}'"))}) 
                                      Group By T0.FScopeTypeId,TB0.FNumber,TB1.FNumber ,TB1.FAutoGetData,T0.FYear,T0.FPeriod,T0.FRptDimension ";

                        // The second half binds its own parameter names ending in 2. They carry
                        // the same report values, except that FRptType is 通过取数公式取数.
                        parameters.Add(new SqlParam("@FScopeTypeId2", KDDbType.Int64, report.FScopeTypeId));
                        parameters.Add(new SqlParam("@FPolicyId2", KDDbType.Int64, report.FAcctPolicyId));
                        parameters.Add(new SqlParam("@FCurrencyID2", KDDbType.Int64, report.FCurrencyID));
                        parameters.Add(new SqlParam("@FCurrUnitID2", KDDbType.Int64, report.FCurrUnitID));
                        parameters.Add(new SqlParam("@FCycleID2", KDDbType.Int32, (int)report.FCycleID));
                        parameters.Add(new SqlParam("@FRptType2", KDDbType.Int32, (int)RptTypeEnum.通过取数公式取数));
                        parameters.Add(new SqlParam("@FItemFormulaType2", KDDbType.Int32, (int)ItemFormulaTypeEnum.合计表达式));
                    }

                    // UNION ALL keeps rows that are identical in both halves, and the outer group
                    // then sums the current scope and child totals per item, data type, year,
                    // period and dimension.
                    strSql = $@"SELECT ItemNumber,ItemDataTypeNumber,AutoGetData,Year,Period,Sum(FAmount)FAmount,RptDimension
                                    FROM ({strSql}) DATA
                                    Group By ItemNumber,ItemDataTypeNumber ,AutoGetData,Year,Period,RptDimension";
                    // The outer query wraps both halves, so a combination found in both the
                    // current scope and the child scopes comes back as one row with the summed
                    // FAmount.
                    var ds = DBUtils.ExecuteDataSet(ctx, strSql, parameters);
                    // The temp table is dropped once the result set has been read, before the
                    // scope ends.
                    DBUtils.DropSessionTemplateTable(ctx, tempTableName);
                    // Columns are ItemNumber, ItemDataTypeNumber, AutoGetData, Year, Period,
                    // FAmount and RptDimension.
                    return ds.Tables[0];
                }
            }
            return null;
        }

        /// <summary>
        /// 通过「当前动态表（一个动态表页签和steet页签一一对应）」在某个「模型主体方案」上所有「维度条件」获取、「主体模型方案」「维度定义」
        /// </summary>
        /// <param name="kdsCtx"></param>
        /// <param name="report"></param>
        /// <returns></returns>
        public Dictionary<string, List<KDDynamicDimensionDataGroup>> GetDynamicReportDimensionDatas(Context ctx, KDSContext kdsContext, EKDReport report)
        {
            // Uses the schemes of every sheet. The sheet-index overload below filters them down to
            // one sheet before calling the same scheme-based overload.
            var creReport = report as CREKDReport;
            var reportSchemes = GetDynamicReportSchemes(creReport);

            return GetDynamicReportDimensionDatas(ctx, kdsContext, creReport, reportSchemes);
        }

        /// <summary>
        /// 通过「当前动态表（一个动态表页签和steet页签一一对应）」在某个「模型主体方案」上所有「维度条件」获取、「主体模型方案」「维度定义」
        /// </summary>
        /// <param name="kdsCtx"></param>
        /// <param name="report"></param>
        /// <returns></returns>
        public Dictionary<string, List<KDDynamicDimensionDataGroup>> GetDynamicReportDimensionDatas(Context ctx, KDSContext kdsContext, EKDReport report, int sheetIndex)
        {
            var creReport = report as CREKDReport;
            var reportSchemes = GetDynamicReportSchemes(creReport);
            // A sheetIndex with no scheme gives an empty sequence to the scheme-based overload.
            var newReportSchemes = reportSchemes.Where(pair => pair.Key == sheetIndex);

            return GetDynamicReportDimensionDatas(ctx, kdsContext, creReport, newReportSchemes);
        }
    }
}
