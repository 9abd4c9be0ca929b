/*
 * Builds and rewrites spreadsheet formulas for generated reports, and holds the helpers the report
 * service uses around them. Summary formulas are split into tokens, and each bracketed account is
 * swapped for the address of the cell whose Tag holds the matching item formula. Custom formulas
 * are chosen per item, data type and org or profit center, loaded from the database grouped by
 * FID. Blank function arguments are filled with flex numbers, and ACCT calls are expanded into
 * auxiliary-account calls before the result is written to a cell. Other helpers copy base data
 * into a temp table, save a report, read verification XML and record operation results.
 */
using FarPoint.Win.Spread;
using Kingdee.BOS.App;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.App.KDSCaculateService;
using Kingdee.BOS.App.KDSService;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.KDSReportCommon;
using Kingdee.BOS.KDSReportCommon.Const;
using Kingdee.BOS.KDSReportCommon.Enums;
using Kingdee.BOS.KDSReportCommon.Util;
using Kingdee.BOS.KDSReportEntity.Entity;
using Kingdee.BOS.KDSReportEntity.Expressions;
using Kingdee.BOS.KDSReportEntity.Model;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Util;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using static Kingdee.BOS.KDSReportCommon.Enums.KDSEnums;

namespace Kingdee.BOS.App.KDSService
{
    public partial class KDSAutoCreateReportService : Kingdee.BOS.Contracts.IKDSAutoCreateReportService, Kingdee.BOS.Computing.IComputeTaskExecutor
    {
        /// <summary>
        /// Copies key, bill number and an optional flex item field of the source form into a new
        /// temp table, and returns the table's name. The table is not dropped here. When ValueType
        /// is "1", the query runs on BOS_ASSISTANTDATA_DETAIL and SourceBillKey is used as the FID
        /// filter value instead of as a form id.
        /// </summary>
        private string GetBDTempTable(Context ctx, BillFieldModel billFieldInfo, string filterSqlString, string flexItemField = "")
        {
            var formId = billFieldInfo.SourceBillKey;
            if (billFieldInfo.ValueType == "1")//固定值
            {
                formId = "BOS_ASSISTANTDATA_DETAIL";
            }
            var businessInfo = ((FormMetadata)Kingdee.BOS.Contracts.ServiceFactory.GetMetaDataService(ctx).Load(ctx, formId, true)).BusinessInfo;

            var queryService = Kingdee.BOS.Contracts.ServiceFactory.GetService<Kingdee.BOS.Contracts.IQueryService>(ctx);
            Kingdee.BOS.Core.SqlBuilder.QueryBuilderParemeter queryBuilderParemeter = new Kingdee.BOS.Core.SqlBuilder.QueryBuilderParemeter();
            queryBuilderParemeter.FormId = formId;

            if (!string.IsNullOrWhiteSpace(filterSqlString))
            {
                queryBuilderParemeter.FilterClauseWihtKey = filterSqlString;
            }

            if (billFieldInfo.ValueType == "1")//固定值
            {
                // Single quotes are doubled so the key can sit inside a SQL string literal; O'K
                // becomes O''K.
                string sourceBillKey = Convert.ToString(billFieldInfo.SourceBillKey).Replace("'", "''");
                if (string.IsNullOrWhiteSpace(queryBuilderParemeter.FilterClauseWihtKey))
                {
                    queryBuilderParemeter.FilterClauseWihtKey = string.Format(" FID='{0}'", sourceBillKey);
                }
                else
                {
                    // The caller's filter and the FID test are joined with AND, so "
                    // FDocumentStatus='C'" becomes " FDocumentStatus='C' AND FID='k'".
                    queryBuilderParemeter.FilterClauseWihtKey = string.Format(" {0} AND FID='{1}'", queryBuilderParemeter.FilterClauseWihtKey, sourceBillKey);
                }
            }

            string filterField = businessInfo.GetForm().PkFieldName;//默认新单据体关键字段
            if (StringUtils.EqualsIgnoreCase(formId, "BD_MATERIAL"))
            {
                filterField = "FMATERIALID";//物料为合并主表格式
            }

            // The order here (key, bill number, then the optional flex field) is what the fixed
            // indexes 0, 1 and 2 below rely on when they rename the select items.
            string strFields = string.Format("{0},{1}", filterField, businessInfo.GetBillNoField().FieldName);

            if (!string.IsNullOrWhiteSpace(flexItemField))
            {
                strFields = string.Format("{0},{1}", strFields, flexItemField);
            }

            queryBuilderParemeter.SelectItems = Kingdee.BOS.Core.Metadata.SelectorItemInfo.CreateItems(strFields);

            // The aliases give the temp table the same column names FID, FNUmber and FFlexItem,
            // whatever form the data comes from.
            queryBuilderParemeter.SelectItems[0].PropertyName = "FID";
            queryBuilderParemeter.SelectItems[1].PropertyName = "FNUmber";

            if (!string.IsNullOrWhiteSpace(flexItemField))
            {
                queryBuilderParemeter.SelectItems[2].PropertyName = "FFlexItem";
            }

            var queryObject = queryService.GetQueryObject(ctx, queryBuilderParemeter);

            var dbService = Kingdee.BOS.Contracts.ServiceFactory.GetService<Kingdee.BOS.Contracts.IDBService>(ctx);
            string strNewTableName = dbService.CreateTemporaryTableName(ctx);

            StringBuilder stbSql = new StringBuilder();
            // SELECT DISTINCT ... INTO creates the temp table and fills it in one statement,
            // keeping one row per distinct combination of the selected columns.
            stbSql.AppendFormat("  Select distinct {0} Into {1}", queryObject.SQLSelect, strNewTableName);
            stbSql.AppendFormat(" From {0}", queryObject.SQLFrom);

            if (!string.IsNullOrWhiteSpace(queryObject.SQLWhere))
            {
                stbSql.AppendLine(" Where " + queryObject.SQLWhere);
            }

            DBUtils.Execute(ctx, stbSql.ToString());
            return strNewTableName;
        }

        /// <summary>
        /// Turns each summary formula into a plain cell formula. It tokenizes the value, resolves
        /// each [account] token to a cell address by searching cell Tags, drops operators and
        /// parentheses that are left dangling when an account has no cell, and writes the result to
        /// the cell at row and col. Missing accounts therefore shrink the formula instead of
        /// leaving gaps.
        /// </summary>
        public void FillSumFormula(SheetView worksheet, Dictionary<string, string> dctSumFormula, string itemFormulaName)
        {
            /********************************
             * Key:当前报表的行列信息
             *      51|2|51,2,60   分别代表行、列，报表id，报表科目id
             * Value:维度栏目excel函数公式
             *      =SUM(SDITEM($R$6,$C$6,51,2,3,10000,0:5,2:3))+ITEM($R$6,$C$6,51,2:3)
             */

            foreach (var item in dctSumFormula)
            {
                #region 解析区域
                /*
                 * 返回解析的列表
                */
                var index = item.Key.Split('|');
                // The first two key parts must be integers, or Convert.ToInt32 throws. The third
                // part is a comma-separated parameter list, such as "51,2,60".
                var row = Convert.ToInt32(index[0]);
                var col = Convert.ToInt32(index[1]);
                var currParam = index[2];

                // For "[1001]+[1002]-(12)" the tokens are "[1001]", "+", "[1002]", "-", "(", "12"
                // and ")".
                var cellExprTokenList = GetFormulaExprDetail(item.Value);

                var tempExpression = new List<string>();

                foreach (var cellExprToken in cellExprTokenList)
                {
                    // An operator or ")" first removes a preceding operator. For
                    // [1001]+[9999]+[1002] where 9999 has no cell, the steps give A1, A1+, A1+
                    // (nothing added), A1 then A1+, and finally A1+B2.
                    if (IsOperatorSymbol(cellExprToken) || cellExprToken == ")")
                    {
                        if (tempExpression.Count > 0)
                        {
                            if (IsOperatorSymbol(tempExpression.Last()))
                            {
                                tempExpression.RemoveAt(tempExpression.Count - 1);
                            }
                        }

                        //插入为空时,符号不应该插入
                        if (tempExpression.Count > 0)
                        {
                            // Right after "(" an operator is skipped, and a ")" removes the "("
                            // itself. So "([9999])" with no matching cell disappears entirely
                            // instead of leaving "()".
                            if (tempExpression.Last() == "(")
                            {
                                if (cellExprToken == ")")
                                {
                                    tempExpression.RemoveAt(tempExpression.Count - 1);
                                }
                                continue;
                            }
                            tempExpression.Add(cellExprToken);
                        }
                        continue;
                    }
                    else if (cellExprToken.StartsWith("[")) //科目
                    {
                        string cellAddress = string.Empty;
                        var acctNumber = cellExprToken.Trim(new char[] { '[', ']' });
                        // Each branch rebuilds the exact item formula text that a target cell's
                        // Tag is expected to contain, so GetCellAddressByItemFormula can find that
                        // cell.
                        switch (itemFormulaName.ToUpperInvariant())
                        {
                            case "SDITEM":
                                var sdItemInfos = currParam.Split(',');//解析函数参数
                                // The fifth parameter (index 4) is the account slot, so the list
                                // needs at least five comma-separated parts. currParam keeps the
                                // edited list, and each later account overwrites the same slot.
                                sdItemInfos[4] = acctNumber;//替换科目

                                currParam = string.Join(",", sdItemInfos);
                                cellAddress = GetCellAddressByItemFormula(worksheet, itemFormulaName + $"({ currParam })");
                                break;
                            
                            case "ITEM":
                            case "SFITEM":
                            case "GZDGITEM":
                                // The account goes first, then the current parameters. Account
                                // 1001 with currParam "51,2,60" searches for "ITEM(1001,51,2,60)".
                                cellAddress = GetCellAddressByItemFormula(worksheet, itemFormulaName + $"({ acctNumber },{ currParam })");
                                break;
                            case "DITEM": //手工录入
                                /*   ->获取当前单元格函数参数
                                 *          DITEM($A$6$,$C$6,3749,2,3,(=60:*AR$31))
                                 *          DITEM($A$6$,$C$6,3749,2,3,(=$80*))
                                 */
                                var dColInfo = worksheet.Cells[row, col];//获取当前单元格函数参数
                                // DITEM reads its extra argument from the target cell's own Tag.
                                // It takes the text before the first ")${", splits it on commas
                                // and uses the last piece, but only when there is more than one
                                // piece and that piece contains ':'. Otherwise no address is
                                // found.
                                if (dColInfo.Tag != null)
                                {
                                    string strTag = System.Convert.ToString(dColInfo.Tag);

                                    var tempDItemInfos = strTag.Split(new string[] { ")${" }, StringSplitOptions.RemoveEmptyEntries);//分割字段和科目号的(xxxxx)${

                                    tempDItemInfos = tempDItemInfos[0].Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                                    if (tempDItemInfos.Length > 1)
                                    {
                                        strTag = tempDItemInfos[tempDItemInfos.Length - 1];

                                        if (strTag.Contains(":"))
                                        {
                                            cellAddress = GetCellAddressByItemFormula(worksheet, $"{itemFormulaName}({acctNumber},{currParam},{strTag})");
                                        }
                                    }
                                }
                                break;
 
                        }

                        // An empty address means the account token is dropped. The operator
                        // handling above then removes the operator next to it.
                        if (!string.IsNullOrWhiteSpace(cellAddress))
                        {
                            tempExpression.Add(cellAddress);
                        }
                    }
                    else
                    {
                        // Numbers, ':', ',' and '(' pass through unchanged.
                        tempExpression.Add(cellExprToken);
                    }
                }
                #endregion

                string strFormula = string.Empty;

                Action<string> AppendStr = (str) =>
                {
                    strFormula += str;
                };

                if (tempExpression.Count > 0)
                {
                    // Only one trailing token is removed. For instance, "A1+" becomes "A1" and
                    // "A1+(" becomes "A1+".
                    if (IsOperatorSymbol(tempExpression.Last()) || tempExpression.Last() == "(")
                    {
                        tempExpression.RemoveAt(tempExpression.Count - 1);
                    }
                    tempExpression.ForEach(str => AppendStr(str));
                }
                // The formula is written even when every token was dropped, in which case
                // strFormula is an empty string.
                worksheet.SetFormula(row, col, strFormula);
            }
        }

        /// <summary>
        /// Returns the regex matches in order: bracketed accounts, single characters from : , + - *
        /// / ( ), and digit runs. Any other character outside brackets is discarded, so in
        /// "=SUM(1.5)" only "(", "1", "5" and ")" remain.
        /// </summary>
        private List<string> GetFormulaExprDetail(string itemExpression)
        {
            string strPattern = @"(\[(?<param>.+?)\])|[:,+,\-,*,/,\(,\)]|\d+";
            var reg = System.Text.RegularExpressions.Regex.Matches(itemExpression, strPattern);

            List<string> lstMatch = new List<string>();
            foreach (Match m in reg)
            {
                lstMatch.Add(m.Value);
            }

            return lstMatch;
        }

        /// <summary>
        /// Only the four arithmetic operators count here; ':' and ',' are treated as plain tokens.
        /// </summary>
        private bool IsOperatorSymbol(string token)
        {
            if (token.Equals("+")
                || token.Equals("-")
                || token.Equals("*")
                || token.Equals("/"))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Scans from the last row and column backwards, so when several Tags match, the
        /// bottom-most and then right-most cell wins. The match is a substring test, so searching
        /// for "ITEM(1001,51,2,60)" also matches a Tag containing "SDITEM(1001,51,2,60)". Returns
        /// "" when no cell matches.
        /// </summary>
        private string GetCellAddressByItemFormula(SheetView worksheet, string strItemFormula)
        {
            for (int row = worksheet.RowCount - 1; row >= 0; row--)
            {
                for (int col = worksheet.ColumnCount - 1; col >= 0; col--)
                {
                    var currCell = worksheet.Cells[row, col];
                    if (currCell.Tag != null && currCell.Tag.ToString().Contains(strItemFormula))
                    {
                        return GetCellAddress(row, col);
                    }
                }
            }
            return "";
        }

        public string GetCellAddress(int row, int column)
        {
            var address = "";
            // row is a zero-based index, so row 5 gives the number 6. The column letters come from
            // Tools.ConvertFrom26.
            address = string.Format("{0}{1}", Tools.ConvertFrom26(column), row + 1);//物理索引
            return address;
        }

        /// <summary>
        /// Both ranges are inclusive; when a start index is greater than its end index, nothing
        /// changes. Each cell is locked and shaded grey.
        /// </summary>
        public void LockRange(FarPoint.Win.Spread.SheetView Worksheet, int rowIndex, int columnIndex, int rowIndex2, int columnIndex2)
        {
            for (int r = rowIndex; r <= rowIndex2; r++)
            {
                for (int c = columnIndex; c <= columnIndex2; c++)
                {
                    Worksheet.Cells[r, c].Locked = true;
                    Worksheet.Cells[r, c].BackColor = System.Drawing.Color.Gainsboro;
                }
            }
        }

        private void TryFillCustomFormula(int row, int col, KDDynamicReportItem dynRptItem, SheetView sheetView, List<KDDynamicDimensionData> ltDimensionData
            , enuReportType RptType, long ProfitCenterId, long OrgId, List<CustomFormulaInfo> customFormulaInfos, List<CustomFunction> allCustomFuncs)
        {
            // No matching custom formula, or a formula that fails to parse, leaves the cell as it
            // was.
            var customFormInfo = FindCustomFormulaInfo(customFormulaInfos, dynRptItem.ItemID, dynRptItem.ItemDataTypeID, RptType, ProfitCenterId, OrgId);
            if (customFormInfo == null)
            {
                return;
            }

            customFormInfo.InitCustomFuncInfo(allCustomFuncs);

            string newFormula;
            if (!TryAddItemDataTypeNumber(allCustomFuncs, customFormInfo, out newFormula, dynRptItem.ItemDataTypeNumber, ltDimensionData, dynRptItem))
            {
                return;
            }
            sheetView.SetFormula(row, col, newFormula);

        }

        /// <summary>
        /// Returns false, with newFormula set to the stored formula, when Expression cannot parse
        /// it. Otherwise, for each function call, it rebuilds the call's original text from its
        /// argument texts. It builds a new call in which blank or quote-only arguments become the
        /// quoted flex number for that function and 1-based position, then replaces the old text
        /// with the new one throughout the formula.
        /// </summary>
        static bool TryAddItemDataTypeNumber(List<CustomFunction> allCustomFuncs, CustomFormulaInfo customFormula, out string newFormula
            , string itemDataTypeNumber, List<KDDynamicDimensionData> ltDimensionData = null, KDDynamicReportItem dynRptItem = null)
        {
            newFormula = customFormula.Formual;

            Expression expression;
            try
            {
                expression = new Expression(customFormula.Formual);
            }
            catch (Exception)
            {
                return false;
            }
            StringBuilder sbOldFormula = new StringBuilder(256);
            StringBuilder sbNewFormula = new StringBuilder(256);

            foreach (FunctionExpression func in expression.ListFunctions)
            {
                sbOldFormula.Append(func.Name + "(");
                sbNewFormula.Append(func.Name + "(");
                int index = 1;
                foreach (var item in func.Expressions)
                {
                    // Every argument is cast to ValueExpression. Any other expression kind throws
                    // here, and the exception is not caught.
                    ValueExpression ve = (ValueExpression)item;
                    sbOldFormula.Append(ve.Text + ",");
                    if (ltDimensionData != null)
                    {
                        // An argument text such as "" or " " trims to empty. For
                        // ACCT("1","","4001") the second argument becomes a quoted
                        // GetFlexNumber("ACCT", 2, ...) value.
                        if (string.IsNullOrWhiteSpace(ve.Text.Trim().Trim('"')))
                        {

                            var flexNumber = customFormula.GetFlexNumber(func.Name, index, ltDimensionData);

                            sbNewFormula.Append("\"" + flexNumber + "\",");
                        }
                        else
                        {
                            sbNewFormula.Append(ve.Text + ",");
                        }
                    }
                    else
                    {
                        sbNewFormula.Append(ve.Text + ",");
                    }

                    index++;
                }

                // The rebuilt text has no spaces between arguments. Replace therefore changes the
                // formula only where the call is written exactly that way, and changes every such
                // occurrence.
                string oldFormula = sbOldFormula.ToString().TrimEnd(',') + ")";
                // Removes the trailing comma; a zero-argument function keeps its "(" as is.
                if (sbNewFormula[sbNewFormula.Length - 1] == ',')
                {
                    sbNewFormula.Remove(sbNewFormula.Length - 1, 1);
                }
                sbNewFormula.Append(")");

                newFormula = newFormula.Replace(oldFormula, sbNewFormula.ToString());

                // ACCT函数处理
                if (func.Name.ToUpperInvariant() == "ACCT" && dynRptItem != null && ltDimensionData != null && ltDimensionData.Count > 0)
                {
                    // The rewritten ACCT call is replaced wholesale by the expanded expression.
                    // When GetAcctFormulaExpression returns "", the call is removed from the
                    // formula.
                    var acctFormExp = GetAcctFormulaExpression(func, dynRptItem, ltDimensionData);
                    newFormula = newFormula.Replace(sbNewFormula.ToString(), acctFormExp);
                }

                // Both builders are cleared here, so each function's old and new text is built
                // from scratch.
                sbOldFormula.Clear();
                sbNewFormula.Clear();
            }

            return true;
        }

        /// <summary>
        /// Returns "" when the item has no dimension group, its data source is "3", or no flex item
        /// text can be built. Otherwise it builds a call template whose second argument is "$$|"
        /// plus the flex items, then fills the "$$" slot with an account. It uses the ACCT's own
        /// second parameter when that is set, otherwise one call per bracketed item token,
        /// otherwise the item number.
        /// </summary>
        private static string GetAcctFormulaExpression(FunctionExpression func, KDDynamicReportItem rptItem, List<KDDynamicDimensionData> ltDimensionData)
        {
            if (rptItem.DimensionItemGroup == null || rptItem.DimensionItemGroup.Count <= 0)
            {
                return string.Empty;
            }

            if (rptItem.ItemDataResource == "3")//取数逻辑_手工填报
            {
                return string.Empty;//不再对手工添加辅助账取数公式函数，改为配置了数据填报配置表直接反射
            }

            var flexItem = BuildFlexItem(rptItem.DimensionItemGroup, ltDimensionData);

            if (string.IsNullOrEmpty(flexItem))
            {
                return string.Empty;
            }

            #region ACCT函数取数
            //ACCT("账簿编码","辅助账","科目编码及公式","借贷方向",允许汇总,只显示最底层级,包含未过账凭证)
            //例：如果是单科目=ACCT("1",FlexItem,"4001","JF",0,0,1)
            //如果是多科目=ACCT("1",FlexItem,R6:R20,"JF",0,0,1)
            //科目可以一个一个填写，也可以第一个填写之后，下拉显示其余科目。

            //AJKM("账簿编码","辅助账","科目编码及公式",包含未过账凭证,允许汇总,"借贷方向")
            //取账簿上辅助账科目数据，取数公式=AJKM("732",flexitem,DYQ60$,0,1,"ZHBWB")
            var flexItemFormat = $@"$$";//辅助账
            // ParamerValue needs at least seven entries. A fourth parameter of ZHBWB leaves the
            // direction empty, and the last three become integers with empty as 0. For parameters
            // "1","","4001","JF","","0","1" the template is
            // ACCT("1","$$|<flex>","4001","JF",0,0,1).
            var funFormat = $"{func.Name.ToUpperInvariant()}(\"{func.ParamerValue[0]}\",\"{flexItemFormat + "|" + flexItem}\",\"{func.ParamerValue[2]}\",\"{(func.ParamerValue[3].SequenceEqual("ZHBWB") ? "" : func.ParamerValue[3])}\",{(StringUtils.IsEmpty(func.ParamerValue[4].ToString()) ? 0 : Convert.ToInt32(func.ParamerValue[4].ToString()))},{(StringUtils.IsEmpty(func.ParamerValue[5].ToString()) ? 0 : Convert.ToInt32(func.ParamerValue[5].ToString()))},{(StringUtils.IsEmpty(func.ParamerValue[6].ToString()) ? 0 : Convert.ToInt32(func.ParamerValue[6].ToString()))})";//0:不过滤未过账，1:过滤

            StringBuilder funStringBuilder = new StringBuilder();

            var strAcct = func.ParamerValue[1].ToString();
            if (!string.IsNullOrEmpty(strAcct))
            {
                // Replace swaps every "$$" in the template, so a second parameter "4001" yields
                // the second argument "4001|<flex>".
                funStringBuilder.Append(funFormat.Replace(flexItemFormat, strAcct));
            }
            else
            {
                //如果参数中没有科目匹配维度，就取设置数据
                if (rptItem.ItemExpressionTokens.Count > 0)//多科目
                {
                    // Bracketed tokens each become a full call with their own account, and other
                    // tokens such as "+" are copied between the calls. [1001]+[1002] therefore
                    // yields ACCT(...1001...)+ACCT(...1002...).
                    foreach (var token in rptItem.ItemExpressionTokens)
                    {
                        if (token.StartsWith("["))
                        {
                            var strAcctNumber = token.Trim('[', ']');
                            funStringBuilder.Append(funFormat.Replace(flexItemFormat, strAcctNumber));
                        }
                        else
                        {
                            funStringBuilder.Append(token);
                        }
                    }
                }
                else
                {
                    funStringBuilder.Append(funFormat.Replace(flexItemFormat, rptItem.ItemNumber));
                }
            }
            return funStringBuilder.ToString();
            #endregion
        }

        /// <summary>
        /// Keeps only dimension data whose DimensionId belongs to the group and whose Number is not
        /// blank, taken in DimensionNumber order. Each flex item becomes "[number~+~name~+~range]",
        /// with the dimension title used when the name is blank, and the pieces are joined with
        /// "|". Returns "" when nothing qualifies.
        /// </summary>
        private static string BuildFlexItem(KDDynamicDimensionItemGroup dimensionItemGroup, List<KDDynamicDimensionData> ltDimensionData)
        {
            List<string> flexItemGroup = new List<string>();
            var ltId = dimensionItemGroup.Select(p => p.DimensionId).ToList();

            foreach (var dimensionData in ltDimensionData.OrderBy(p => p.DimensionItem.DimensionNumber))
            {
                if (ltId.Exists(p => p == dimensionData.DimensionItem.DimensionId))
                {
                    if (!string.IsNullOrWhiteSpace(dimensionData.Number))//ACCT取数公式中FlexItem的编码不可以为空
                    {
                        //正常账套取数
                        foreach (var flex in dimensionData.FlexItems)
                        {
                            flexItemGroup.Add($"[{ flex.Number}~+~{(string.IsNullOrWhiteSpace(flex.Name) ? dimensionData.DimensionItem.DimensionTitle : flex.Name)}~+~{flex.GetValueNumberRange()}]");
                        }
                    }
                }
            }

            if (flexItemGroup.Count > 0)
            {
                return string.Join("|", flexItemGroup);
            }
            return "";
        }

        #region 自定义函数
        /// <summary>
        /// Returns null when no formula matches the item and data type. For ProfitSysReport and
        /// ProfitSysTreeReport it prefers a formula whose ProfitCenterIds contain ProfitCenterId;
        /// for other types it prefers one whose OrgIds contain OrgId. When neither matches, it
        /// falls back to the first candidate.
        /// </summary>
        private static CustomFormulaInfo FindCustomFormulaInfo(List<CustomFormulaInfo> customFormulaInfos, long itemId, long itemDataTypeId, enuReportType RptType, long ProfitCenterId, long OrgId)
        {
            var tempCustomFormulaInfos = customFormulaInfos.Where(p => p.ItemId == itemId && p.ItemDataTypeId == itemDataTypeId).ToArray();
            if (tempCustomFormulaInfos.Length == 0)
            {
                return null;
            }

            bool isSys = RptType == enuReportType.ProfitSysReport || RptType == enuReportType.ProfitSysTreeReport;
            var customFormula = isSys ? tempCustomFormulaInfos.FirstOrDefault(p => p.ProfitCenterIds.Contains(ProfitCenterId)) : tempCustomFormulaInfos.FirstOrDefault(p => p.OrgIds.Contains(OrgId));

            if (customFormula == null)
            {
                customFormula = tempCustomFormulaInfos.First();
            }
            return customFormula;
        }

        private List<CustomFormulaInfo> GetCusotmFormulaInfos(Context ctx, RptItemFillInfo rptItemFillInfo, ItemDataTypeFillInfo itemDataTypeFillInfo, enuReportType RptType, FpSpread reportCtl, long ProfitCenterId, long OrgId)
        {
            // Loads nothing unless both fill flags are set. ProfitSysReport always loads, but
            // ProfitSysTreeReport does not get that exemption.
            if (!(itemDataTypeFillInfo.IsFillCellFormula && itemDataTypeFillInfo.IsFillCustomFormula) && RptType != enuReportType.ProfitSysReport)//单元格填充自定义公式
            {
                return new List<CustomFormulaInfo>();
            }

            return GetCusotmFormulaInfos(ctx, rptItemFillInfo.ListRptItemParams.Select(p => p.RptItemID), itemDataTypeFillInfo.ListItemDataTypeParams.Select(p => p.ItemDataTypeID), reportCtl, RptType, ProfitCenterId, OrgId);
        }

        /// <summary>
        /// Runs one query for the distinct item and data type ids, passing the profit center id
        /// when the use type is "3" and the org id otherwise. Rows are grouped by FID, giving one
        /// CustomFormulaInfo per FID. Item, data type, use type and expression come from the
        /// group's first row, and every row's FOrgOrCenterId is collected.
        /// </summary>
        internal static List<CustomFormulaInfo> GetCusotmFormulaInfos(Context ctx, IEnumerable<long> itemIdList, IEnumerable<long> itemDataTypeIdList, FpSpread reportCtl, enuReportType RptType, long ProfitCenterId, long OrgId)
        {
            string itemIds = string.Join<long>(",", itemIdList.Distinct());
            string itemDataTypeIds = string.Join<long>(",", itemDataTypeIdList.Distinct());

            //单元格一般公式或财务报表中公式的自定义函数
            string useType = CommonHelper.GetCustomFunctionUseType(RptType);

            long useOrgId = useType == "3" ? ProfitCenterId : OrgId; //利润中心/组织单元ID

            var customFunc = new KDSFunctionInfoService();
            DynamicObjectCollection dycts = customFunc.GetCustomFormulas(ctx, itemIds, itemDataTypeIds, useType, useOrgId);

            List<CustomFormulaInfo> ltCustomFormulaInfos = new List<CustomFormulaInfo>();
            foreach (var group in dycts.GroupBy(p => p["FID"]))
            {
                var first = group.First();
                var customFormula = new CustomFormulaInfo()
                {
                    ItemId = Convert.ToInt64(first["FItemId"]),
                    ItemDataTypeId = Convert.ToInt64(first["FItemDataType"]),
                    UseType = Convert.ToString(first["FUseType"]),    //自定义公式使用类别(取数逻辑 1：自动 2：手工 )(财务报表 1：科目应用 2：项目应用 )
                    Formual = Convert.ToString(first["FExpress"]),      //表达式
                    CustomFuncIds = Convert.ToString(first["FFunctionIds"]).Split('_').Where(p => !string.IsNullOrWhiteSpace(p) && !p.Contains(",")).Select(p => Convert.ToInt64(p)).Distinct().ToList(),
                };
                if (useType == "3")//财务报表
                {
                    customFormula.ProfitCenterIds.AddRange(group.Select(p => Convert.ToInt64(p["FOrgOrCenterId"])));
                }
                else
                {
                    customFormula.OrgIds.AddRange(group.Select(p => Convert.ToInt64(p["FOrgOrCenterId"])));
                }
                ltCustomFormulaInfos.Add(customFormula);
            }
            return ltCustomFormulaInfos;
        }


        /// <summary>
        /// Profit-system types map to "3", management-system types to "2", and every other type to
        /// "1".
        /// </summary>
        internal static string GetUseType(enuReportType rptType)
        {
            string useType;
            switch (rptType)
            {
                case enuReportType.ProfitSysReport:
                case enuReportType.ProfitSysTreeReport:
                    useType = "3";
                    break;
                case enuReportType.ManagementSysReport:
                case enuReportType.ManagementSysTreeReport:
                    useType = "2";
                    break;
                default:
                    useType = "1";
                    break;
            }
            return useType;
        }
        #endregion
        /// <summary>
        /// Maps a sample report type to the type of report generated from it, for example
        /// TreeSampleReport to TreeReport. Any type not listed falls back to NormalReport.
        /// </summary>
        private enuReportType GetRptTypeBySample(enuReportType sampleType)
        {
            enuReportType RptType = enuReportType.NormalReport;
            switch (sampleType)
            {
                case enuReportType.SampleReport:
                    RptType = enuReportType.NormalReport;
                    break;
                case enuReportType.ProfitSysReport:
                    RptType = enuReportType.ProfitSysTreeReport;
                    break;
                case enuReportType.TreeSampleReport:
                    RptType = enuReportType.TreeReport;
                    break;
                case enuReportType.ManagementSysReport:
                    RptType = enuReportType.ManagementSysTreeReport;
                    break;
            }
            return RptType;
        }
        private Guid SaveReport(Context ctx, KDSContext kdsContext, EKDReport report, bool isAutomationTest) //自动化测试验证内存数据库
        {
            var iRptSvc = Kingdee.BOS.Contracts.ServiceFactory.GetKDSReportUpdateService(ctx);
            // The Context object is changed in place, so anything using ctx after this call sees
            // the report's creating org as the current organization.
            ctx.CurrentOrganizationInfo = new OrganizationInfo() { ID = report.FCreateOrgId };
            Guid reportID = iRptSvc.Save(ctx, kdsContext, report);

            //计算过程是否使用了内存数据库
            if (isAutomationTest)
            {
                string rptId = Convert.ToString(report.FRptID).Replace("'", "''");
                if (CommonHelper.IsUseMemoryDB(ctx))
                {
                    // The flag is written to the saved report's row, keyed by FRptID, so a test
                    // can read it back.
                    var sql1 = $@"UPDATE T_KDS_RPT SET FDESCRIPTION='UseMemoryDB' WHERE FRPTID='{rptId}'";
                    DBUtils.Execute(ctx, sql1);
                }
                else
                {
                    var sql2 = $@"UPDATE T_KDS_RPT SET FDESCRIPTION='UnuseMemoryDB' WHERE FRPTID='{rptId}'";
                    DBUtils.Execute(ctx, sql2);
                }
            }

            return reportID;
        }

        /// <summary>
        /// Returns true only when both nodes exist and both parse as true. Both nodes are read even
        /// when the first is false, and Convert.ToBoolean throws on text other than true or false.
        /// </summary>
        private bool GetVerifySuccessStatus(XmlDocument verifyResultDoc)
        {
            XmlNode node = verifyResultDoc.SelectSingleNode(InVerifySuccessPath);
            bool inVelifySuccess = node != null && System.Convert.ToBoolean(node.InnerText);

            node = verifyResultDoc.SelectSingleNode(ItemVerifySuccessPath);
            bool itemVerifyResult = node != null && System.Convert.ToBoolean(node.InnerText);

            if (inVelifySuccess)
            {
                return itemVerifyResult;
            }
            return false;
        }

        private string GetVerifyErrorMsg(XmlDocument verifyResultDoc)
        {
            // The inner message comes first, then the item message, separated by a line break.
            return string.Format("{0}\r\n{1}", GetVerifyErrorMsg(verifyResultDoc, InVerifyMsgPath), GetVerifyErrorMsg(verifyResultDoc, ItemVerifyMsgPath));
        }

        /// <summary>
        /// The node at strMsgPath must exist; a missing node makes node.InnerText throw. The text
        /// is framed by a blank line and two separator lines.
        /// </summary>
        private string GetVerifyErrorMsg(XmlDocument verifyResultDoc, string strMsgPath)
        {
            StringBuilder sbErrorInfo = new StringBuilder();
            sbErrorInfo.AppendLine("");
            sbErrorInfo.AppendLine("======================================================================");
            XmlNode node = verifyResultDoc.SelectSingleNode(strMsgPath);
            sbErrorInfo.AppendLine(node.InnerText);
            sbErrorInfo.AppendLine("======================================================================");

            return sbErrorInfo.ToString();
        }

        /// <summary>
        /// Appends one OperateResult with RowIndex 0. When not given, the message type is the
        /// enum's default value, PKValue is null and SuccessStatus is false.
        /// </summary>
        private void AddOperationResult(IOperationResult operResult, string name, string message, MessageType messageType = default(MessageType), object pkValue = null, bool successStatus =false)
        {
            OperateResult operateResult = new OperateResult()
            {
                Name = name,
                Message = message,
                MessageType = messageType,
                PKValue = pkValue,
                RowIndex = 0,
                SuccessStatus = successStatus
            };
            operResult.OperateResult.Add(operateResult);
        }
    }
}
