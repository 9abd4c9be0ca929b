/*
 * Converts a decrypted KDS spread XML document into a JSON panel that hosts a single "kdspread"
 * control, and checks a report's item formulas. KDSXmlToJson reads four XML branches in turn:
 * sheet settings, named styles, cell data, and per-sheet presentation. It gathers them into one
 * data object, and AnaBorderStyle fills in each border side. CheckItemFormula builds one table
 * from two sources. CheckItemFormulaInRpt finds cells in the same report that hold identical item
 * formula text. GetSharedItemFormula finds shared item data that other reports also contain.
 * IsNeedRecalcItem compares stored item amounts with freshly fetched item data.
 */
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.ControlElement;
using Kingdee.BOS.JSON;
using Kingdee.BOS.KDSReportCommon.Util;
using Kingdee.BOS.KDSReportEntity.Entity;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Util;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Xml;

namespace Kingdee.BOS.App.KDSService
{
    /// <summary>
    /// 报表设计服务函数
    /// </summary>
    public partial class RptInfoServiceFunc
    {
        /// <summary>
        /// KDS报表内容为xml转换为执行数据json
        /// <param name="xmlDocDec">解密后的KDS报表xml</param>
        /// </summary>
        /// <returns></returns>
        private JSONObject KDSXmlToJson(XmlDocument xmlDocDec)
        {
            #region 提取数据 

            //sheet名称
            JSONArray sheets = new JSONArray();
            //行数
            JSONArray rowscount = new JSONArray();
            //列数
            JSONArray columnscount = new JSONArray();

            //遍历表格，获取对应名称、数据、样式(合并的数据，与样式如何传递)
            XmlNodeList nodeSheets = xmlDocDec.SelectNodes("Spread/Settings/Sheets/Sheet");
            // Each Settings sheet adds one entry to each of the three arrays, so the name, row
            // count and column count of a sheet sit at the same position. A sheet lacking any of
            // the three nodes makes SelectSingleNode return null and the InnerText access throw.
            foreach (XmlNode nodeSheet in nodeSheets)
            {
                XmlNode index = nodeSheet.SelectSingleNode("SheetName");
                sheets.Add(index.InnerText);

                XmlNode rowcountnode = nodeSheet.SelectSingleNode("Categories/Layout/RowCount");
                rowscount.Add(rowcountnode.InnerText);

                XmlNode columnscountnode = nodeSheet.SelectSingleNode("Categories/Layout/ColumnCount");
                columnscount.Add(columnscountnode.InnerText);
            }

            //Sheets/NamedStyles/NamedStyle
            //[样式]所有样式
            JSONObject jsonDataNamedStyle = new JSONObject();
            // This object is replaced for every NamedStyle below. Only the latest one is
            // referenced through the variable, while the earlier ones live on inside
            // jsonDataNamedStyle.
            JSONObject namedStyles = new JSONObject();
            XmlNodeList xmlNamedStyles = xmlDocDec.SelectNodes("Spread/Styles/NamedStyles/NamedStyle");
            foreach (XmlNode node in xmlNamedStyles)
            {
                XmlElement stylele = node as XmlElement;

                string name = stylele.GetAttribute("Name");

                // A new object per style keeps properties from the previous style from leaking
                // into this one.
                namedStyles = new JSONObject();

                XmlNode hanode = node.SelectSingleNode("HorizontalAlignment");
                if (hanode != null)
                {
                    namedStyles.Add("ha", (object)(hanode.InnerText));
                }

                XmlNode fontsizenode = node.SelectSingleNode("Font/Size");
                if (fontsizenode != null)
                {
                    namedStyles.Add("fsize", (object)(fontsizenode.InnerText));
                }

                XmlNode fontboldnode = node.SelectSingleNode("Font/Bold");
                if (fontboldnode != null)
                {
                    namedStyles.Add("fbold", (object)(fontboldnode.InnerText));
                }

                XmlNode vanode = node.SelectSingleNode("VerticalAlignment");
                if (vanode != null)
                {
                    namedStyles.Add("va", (object)(vanode.InnerText));
                }

                // Each border side present in the style gets its own nested object under "bl",
                // "bt", "br" or "bb". The object is attached before AnaBorderStyle fills it, which
                // works because the same instance is referenced.
                XmlNode leftBorder = node.SelectSingleNode("Border/Sides/Left");
                if (leftBorder != null)
                {
                    JSONObject json = new JSONObject();
                    namedStyles.Add("bl", (object)json);

                    this.AnaBorderStyle(leftBorder, json);
                }

                XmlNode topBorder = node.SelectSingleNode("Border/Sides/Top");
                if (topBorder != null)
                {
                    JSONObject json = new JSONObject();
                    namedStyles.Add("bt", (object)json);

                    this.AnaBorderStyle(topBorder, json);
                }

                XmlNode rightBorder = node.SelectSingleNode("Border/Sides/Right");
                if (rightBorder != null)
                {
                    JSONObject json = new JSONObject();
                    namedStyles.Add("br", (object)json);

                    this.AnaBorderStyle(rightBorder, json);
                }

                XmlNode bottomBorder = node.SelectSingleNode("Border/Sides/Bottom");
                if (bottomBorder != null)
                {
                    JSONObject json = new JSONObject();
                    namedStyles.Add("bb", (object)json);

                    this.AnaBorderStyle(bottomBorder, json);
                }

                //自定义样式
                if(jsonDataNamedStyle.ContainsKey(name))
                {
                    // When two NamedStyle elements share a Name, the later one in document order
                    // replaces the earlier one instead of throwing on a duplicate key.
                    jsonDataNamedStyle[name] = namedStyles; 
                }
                else
                {
                    jsonDataNamedStyle.Add(name, namedStyles);
                }
            }

            //内容
            JSONObject dataAreaJson = new JSONObject();
            JSONArray dataArea = new JSONArray();
            JSONArray data = new JSONArray();
            JSONArray sheetsData = new JSONArray();

            // Cell contents come from a different branch than the sheet names. The "data" array
            // therefore follows the order of Data/Sheets/Sheet elements.
            XmlNodeList cellInDataArea = xmlDocDec.SelectNodes("Spread/Data/Sheets/Sheet");

            foreach (XmlNode cellnode in cellInDataArea)
            {
                XmlNodeList nodeCells = cellnode.SelectNodes("DataArea/Cells/Cell");
                // A new array per sheet, so each sheetsData entry holds only that sheet's cells.
                data = new JSONArray();
                foreach (XmlNode node in nodeCells)
                {
                    XmlElement ele = node as XmlElement;

                    //行列
                    dataArea = new JSONArray();
                    // Each cell becomes a positional array [row, column, data, formula(, note)],
                    // with row and column kept as attribute text. For example, a cell at row 3,
                    // column 1 with data "12" and no formula gives ["3","1","12",""].
                    dataArea.Add(ele.GetAttribute("row"));
                    dataArea.Add(ele.GetAttribute("column"));

                    XmlNodeList dataNode = node.SelectNodes("Data");
                    if (dataNode.Count > 0)
                    {
                        dataArea.Add(dataNode[0].InnerText);
                    }
                    else
                    {
                        dataArea.Add("");
                    }

                    XmlNodeList formulaNode = node.SelectNodes("Formula");
                    if (formulaNode.Count > 0)
                    {
                        dataArea.Add(formulaNode[0].InnerText);
                    }
                    else
                    {
                        dataArea.Add("");
                    }

                    XmlNodeList noteNode = node.SelectNodes("Note");
                    if (noteNode.Count > 0)
                    {
                        // The note is only appended when present. Cell arrays therefore have four
                        // entries, or five when a Note exists, and a reader must check the length
                        // before taking index 4.
                        dataArea.Add(noteNode[0].InnerText);
                    }

                    data.Add(dataArea);
                }
                // One entry per Data sheet, even when it has no cells, in which case an empty
                // array is added.
                sheetsData.Add(data);
            }

            dataAreaJson.Add("data", sheetsData);
            #endregion

            #region 行列的大小,合并的单元格（暂时采用默认方式）
            JSONObject jsondata = new JSONObject();//行列的大小
            JSONObject jsonrowitems = new JSONObject();
            JSONObject span = new JSONObject();
            JSONArray ary = new JSONArray();
            JSONArray rowscountItem = new JSONArray();
            JSONArray colscountItem = new JSONArray();
            JSONArray spanItem = new JSONArray();
            JSONArray cellStyleItem = new JSONArray();
            JSONObject cs = new JSONObject();
            string rowindex = "-1";

            // Presentation sheets supply row heights, column widths, spans and cell styles. Every
            // output entry built from them is tagged with the sheet's "index" attribute rather
            // than its name.
            XmlNodeList rowsnode = xmlDocDec.SelectNodes("Spread/Presentation/Sheets/Sheet");
            foreach (XmlNode node in rowsnode)
            {
                XmlElement rowele = node as XmlElement;
                // rowindex holds the sheet index attribute and is written as "index" into the row,
                // column and span objects. It is also the third element of each cell style array.
                rowindex = rowele.GetAttribute("index");

                XmlNodeList noderows = node.SelectNodes("AxisModels/Row/Items/Item");//默认行对象

                jsonrowitems = new JSONObject();
                JSONArray rowsizes = new JSONArray();
                JSONArray rowssize = new JSONArray();
                foreach (XmlNode rownode in noderows)
                {
                    XmlElement rowitemsele = rownode as XmlElement;
                    string index = rowitemsele.GetAttribute("index");

                    if (index != "-1")// -1默认行样式
                    {
                        //根据行索引获取对应的行高
                        XmlNode rowheight = rownode.SelectSingleNode("Size");
                        // Heights are compared as text, so only the exact string "21" is dropped.
                        // A height such as "21.0" would still be written out as a [rowIndex,
                        // height] pair.
                        if (rowheight != null && rowheight.InnerText != "21") //21默认行高
                        {
                            rowssize = new JSONArray();
                            rowssize.Add(index);
                            rowssize.Add(rowheight.InnerText);
                            rowsizes.Add(rowssize);
                        }
                    }
                }
                jsonrowitems.Add("index", rowindex);
                jsonrowitems.Add("items", rowsizes);

                // Rows without a Size node or with the default height add nothing. A sheet with no
                // custom heights still contributes an object whose items array is empty.
                rowscountItem.Add(jsonrowitems);

                //列

                jsondata = new JSONObject();
                JSONArray columns = new JSONArray();
                XmlNodeList columnsnode = node.SelectNodes("AxisModels/Column/Items/Item");//默认列对象
                foreach (XmlNode columnnode in columnsnode)
                {
                    XmlElement columnitemele = columnnode as XmlElement;
                    string index = columnitemele.GetAttribute("index");
                    if (index != "-1")//-1 默认列样式
                    {
                        XmlNodeList columnwidth = columnnode.SelectNodes("Size");
                        // Same text comparison as for rows: only widths other than the exact
                        // string "60" are kept, as [columnIndex, width] pairs.
                        if (columnwidth.Count > 0 && columnwidth[0].InnerText != "60") //60默认宽度
                        {
                            ary = new JSONArray();
                            ary.Add(index);
                            ary.Add(columnwidth[0].InnerText);
                            columns.Add(ary);
                        }
                    }
                }

                jsondata.Add("index", rowindex);
                jsondata.Add("items", columns);

                //列
                colscountItem.Add(jsondata);

                //合并的单元格
                span = new JSONObject();
                JSONArray spans = new JSONArray();
                // Each merged range is kept as [Row, Column, RowCount, ColumnCount] strings. For
                // instance, a block starting at row 2, column 0 that covers 1 row and 3 columns
                // gives ["2","0","1","3"].
                XmlNodeList spaninfo = node.SelectNodes("SpanModels/DataArea/CellRange");
                foreach (XmlNode spannode in spaninfo)
                {
                    XmlElement spaninfoele = spannode as XmlElement;

                    ary = new JSONArray();
                    ary.Add(spaninfoele.GetAttribute("Row"));
                    ary.Add(spaninfoele.GetAttribute("Column"));
                    ary.Add(spaninfoele.GetAttribute("RowCount"));
                    ary.Add(spaninfoele.GetAttribute("ColumnCount"));
                    spans.Add(ary);
                }
                span.Add("index", rowindex);
                span.Add("items", spans);

                spanItem.Add(span);

                //按行列获取的样式
                JSONArray cellstyles = new JSONArray();
                // Cell styles are grouped by style name in cs across all sheets, with each member
                // stored as [row, column, sheetIndex]. For example, style "S1" used at row 0,
                // column 0 on sheet "0" and at row 5, column 2 on sheet "1" gives "S1":
                // [["0","0","0"],["5","2","1"]].
                XmlNodeList cellstylenodes = node.SelectNodes("StyleModels/DataArea/CellStyles/CellStyle");
                foreach (XmlNode cellstylenode in cellstylenodes)
                {
                    XmlElement cellstyleele = cellstylenode as XmlElement;
                    string stylename = cellstyleele.GetAttribute("Name");
                    string sr = cellstyleele.GetAttribute("Row");
                    string sc = cellstyleele.GetAttribute("Column");

                    cellstyles = new JSONArray();
                    cellstyles.Add(sr);
                    cellstyles.Add(sc);
                    cellstyles.Add(rowindex);
                    //存储样式集合
                    cellStyleItem.Add(cellstyles);

                    // The list for a style name is created the first time that name appears. Later
                    // cells on any sheet append to the same list.
                    if (!cs.ContainsKey(stylename))
                    {
                        cs.Add(stylename, new JSONArray());
                    }
                    ((cs[stylename] as JSONArray)).Add(cellstyles);

                }

            }
            #endregion


            //放入行列值
            dataAreaJson.Add("namestyle", (object)(jsonDataNamedStyle));
            // The arrays from the Settings branch go out as "sheets", "rowscount" and
            // "columnscount". The Presentation branch supplies "rows", "columns" and "spans",
            // which are matched to sheets through their "index" values.
            dataAreaJson.Add("sheets", (object)(sheets));
            dataAreaJson.Add("rowscount", (object)(rowscount));
            dataAreaJson.Add("columnscount", (object)(columnscount));
            dataAreaJson.Add("rows", (object)(rowscountItem));//默认行
            dataAreaJson.Add("columns", (object)(colscountItem));
            dataAreaJson.Add("spans", (object)(spanItem));
            dataAreaJson.Add("cellstyle", (object)(cs));//可以根据Sheet名称和行列获取对整行样式

            // The panel's own properties come from PanelAppearance.CreateControl. The spread
            // control is then attached beneath it as the only element of "items".
            PanelAppearance kdsPanel = new PanelAppearance();
            kdsPanel.Id = "fkdspanel";
            kdsPanel.Key = "fkdspanel";
            kdsPanel.Dock = 5;

            JSONObject kds = new JSONObject();
            kds["xtype"] = "kdspread";
            kds["id"] = "FKDS";
            kds["key"] = "FKDS";
            kds["dock"] = "5";
            kds["data"] = dataAreaJson;

            JSONArray items = new JSONArray();
            JSONObject panel = kdsPanel.CreateControl();
            // The items array is attached to the panel before kds is added to it. Because the
            // panel holds the same array instance, kds still appears in the returned JSON.
            panel.Add("items", items);//以数组对象的方式进行存储，如果有页签的存储，就再添加到后面。
            items.Add(kds);
            return panel;

        }

        /// <summary>
        /// 分析边框线
        /// </summary>
        /// <param name="border"></param>
        /// <param name="jsonData"></param>
        private void AnaBorderStyle(XmlNode border, JSONObject jsonData)
        {
            // Each of the four properties is written only when its node exists, so a border object
            // may hold any subset of color, dashstyle, draw and width.
            XmlNode colorNode = border.SelectSingleNode("Color");
            if (colorNode != null)
            {
                jsonData.Add("color", colorNode.InnerText);
            }

            XmlNode dashstyleNode = border.SelectSingleNode("DashStyle");
            if (dashstyleNode != null)
            {
                jsonData.Add("dashstyle", dashstyleNode.InnerText);
            }

            XmlNode drawNode = border.SelectSingleNode("Draw");
            if (drawNode != null)
            {
                jsonData.Add("draw", drawNode.InnerText);
            }

            colorNode = border.SelectSingleNode("Width");
            if (colorNode != null)
            {
                // Width is the only property converted to a number. Text that is not a whole
                // number makes Convert.ToInt32 throw a FormatException, and a missing Width node
                // simply omits the key.
                jsonData.Add("width", Convert.ToInt32(colorNode.InnerText));
            }
        }

        /// <summary>
        /// 判断当前报表是否有需要重新计算的指标
        /// </summary>
        /// <param name="ctx">上下文</param>
        /// <param name="rptId">报表内码</param>
        /// <returns>true 表示有</returns>
        public virtual bool IsNeedRecalcItem(Context ctx, KDSContext kdsContext, Guid rptId)
        {
            // 获取报表对象
            EKDReport eKDReport = this.GetReportDetail(ctx, rptId, true);
            // Items are keyed by string, and the loop below uses only their values.
            Dictionary<string, EKDItem> xiangKDItemList = eKDReport.GetEKDReportItemList();
            //主界面重算才会走到这儿不需要取科目余额表的数据
            kdsContext.CustomParams.Add("IsGetAdjustEntryForReCalcuItem", false);
            //获取指标重算数据
            var itemDataTable = this.GetItemData(ctx, kdsContext, eKDReport);
            // With no recalculated data there is nothing to compare, so no recalculation is
            // reported.
            if (itemDataTable == null)
            {
                return false;
            }

            StringBuilder expression = new StringBuilder();
            foreach (var ekdItemInfo in xiangKDItemList)
            {
                expression.Clear();
                // The filter uses DataTable.Select syntax. The item number, data type number and
                // dimension are quoted as strings, while Year and Period are compared as numbers,
                // so each row must match on all five fields.
                expression.AppendLine(string.Format("ItemNumber = '{0}' And Year = {1} And Period = {2} ", ekdItemInfo.Value.FItemNumber, ekdItemInfo.Value.FYear, ekdItemInfo.Value.FPeriod));
                expression.AppendLine(string.Format("And ItemDataTypeNumber = '{0}' And RptDimension='{1}'", ekdItemInfo.Value.FItemDataTypeNumber, ekdItemInfo.Value.FRptDimension));
                DataRow[] rows = itemDataTable.Select(expression.ToString());
                if (rows.Length > 0)
                {
                    foreach (DataRow row in rows)
                    {
                        // The amount is compared as a decimal, so text such as "100.50" equals a
                        // stored 100.5 and does not trigger a recalculation. The first differing
                        // row returns true at once, and an empty item list ends with false.
                        if (Convert.ToDecimal(row["FAmount"].ToString()) != ekdItemInfo.Value.FAmount)
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// 检查指标公式
        /// </summary>
        /// <param name="ctx">上下文</param>
        /// <param name="kdsContext">KDS上下文</param>
        /// <param name="report">报表</param>
        /// <returns></returns>
        public DataTable CheckItemFormula(Context ctx, KDSContext kdsContext, EKDReport report)
        {
            // 报表中的重复公式
            Dictionary<Tuple<string, int, int>, Tuple<string, int, int>> duplicateItemFormula = CheckItemFormulaInRpt(report);

            // Rows come from two sources with a shared layout. In-report duplicates leave the
            // ShareRpt columns empty, and items found in other reports leave ShareSheetName and
            // ShareCellPoint empty.
            DataTable formulaDuplicate = new DataTable();
            formulaDuplicate.Columns.Add("CurrSheetName");
            formulaDuplicate.Columns.Add("CurrCellPoint");
            formulaDuplicate.Columns.Add("ShareRptId");
            formulaDuplicate.Columns.Add("ShareRptNumber");
            formulaDuplicate.Columns.Add("ShareRptName");
            formulaDuplicate.Columns.Add("ShareSheetName");
            formulaDuplicate.Columns.Add("ShareCellPoint");
            foreach (KeyValuePair<Tuple<string, int, int>, Tuple<string, int, int>> dup in duplicateItemFormula)
            {
                DataRow row = formulaDuplicate.NewRow();
                // The earlier cell goes into the Curr columns and the later repeat into the Share
                // columns, each as the ConvertFrom26 text of the column index followed by the
                // one-based row. For example, an earlier cell at row 0, column 2 and a later one
                // at row 4, column 2 on the same sheet give CurrCellPoint ending in "1",
                // ShareCellPoint ending in "5", and an empty ShareSheetName.
                row.ItemArray = new object[] { dup.Value.Item1, Tools.ConvertFrom26(dup.Value.Item3) + (dup.Value.Item2 + 1).ToString(), "", "", "", dup.Key.Item1 == dup.Value.Item1 ? string.Empty : dup.Key.Item1, Tools.ConvertFrom26(dup.Key.Item3) + (dup.Key.Item2 + 1).ToString() };
                formulaDuplicate.Rows.Add(row);
            }

            //调用引用其它报表
            // 处理共享的数据
            // 取得所有被共享的数据及公式【包括被共享的数据也在共享的报表中】
            DynamicObjectCollection allItemFormula = this.GetSharedItemFormula(ctx, report.FRptID);

            //处理报表中的数据
            // 报表中的所有指标公式
            Dictionary<string, EKDItem> itemList = report.GetEKDReportItemList();
            // Each item in the report is matched against the shared data from other reports, using
            // item number, data type number, year, period and dimension.
            foreach (EKDItem ekdItem in itemList.Values)
            {
                string ekdItemDimension = ekdItem.FRptDimension;
                // 指标公式为空，此处的维度过滤，避免磁盘报表和SQL报表指标
                if (string.IsNullOrWhiteSpace(ekdItemDimension))
                {
                    // A blank dimension is replaced by a single space so that it can equal the
                    // FRPTDIMENSION value it is compared with below. An empty or whitespace
                    // dimension is never compared as it stands.
                    ekdItemDimension = " ";
                }

                // FirstOrDefault keeps only the first matching row. When several other reports
                // hold the same item data, only one of them is listed for this item.
                DynamicObject relItem = allItemFormula.FirstOrDefault<DynamicObject>(s =>
                    Convert.ToString(s["FITEMNUMBER"]) == ekdItem.FItemNumber
                    && Convert.ToString(s["FITEMDATATYPENUMBER"]) == ekdItem.FItemDataTypeNumber
                    && Convert.ToInt32(s["FYEAR"]) == ekdItem.FYear
                    && Convert.ToInt32(s["FPERIOD"]) == ekdItem.FPeriod
                    && Convert.ToString(s["FRPTDIMENSION"]) == ekdItemDimension);
                // Items whose data no other report shares add no row.
                if (relItem == null)
                {
                    // 没有被引用报表
                    continue;
                }

                string rptId = Convert.ToString(relItem["FRPTID"]);
                string rptNumber = Convert.ToString(relItem["FRPTNUMBER"]);
                string rptName = Convert.ToString(relItem["FRPTNAME"]);

                DataRow row = formulaDuplicate.NewRow();
                // The row records the item's own sheet and cell with the other report's id, number
                // and name. Its cell text is built the same way as for in-report duplicates.
                row.ItemArray = new object[] { ekdItem.FSheetName, Tools.ConvertFrom26(ekdItem.FColumnIndex) + (ekdItem.FRowIndex + 1).ToString(), rptId, rptNumber, rptName, "", "" };
                formulaDuplicate.Rows.Add(row);
            }

            return formulaDuplicate;
        }

        /// <summary>
        /// 取得被共享的指标公式(除当前报表)
        /// </summary>
        /// <param name="ctx">上下文</param>
        /// <param name="rptId">报表内码</param>
        /// <returns></returns>
        private DynamicObjectCollection GetSharedItemFormula(Context ctx, Guid rptId)
        {
            // The inner query selects item data of the given report that is marked FSHARED = '1'.
            // The outer join then lists every other report containing that same FITEMDATAID, with
            // its number and name. The same id is bound twice because the query uses two separate
            // parameters.
            string strSql = @"SELECT T11.FRPTID,RPT.FNUMBER FRPTNUMBER,RPT.FNAME FRPTNAME,TMP.FITEMNUMBER,TMP.FITEMDATATYPENUMBER,TMP.FYEAR,TMP.FPERIOD,TMP.FRPTDIMENSION,TMP.FAMOUNT
                              FROM T_KDS_ITEMINRPT T11 INNER JOIN T_KDS_RPT RPT ON RPT.FRPTID=T11.FRPTID 
                                INNER JOIN (SELECT T0.FITEMDATAID, T0.FRPTITEMID, I.FNUMBER FITEMNUMBER, T0.FITEMDATATYPEID, IDT.FNUMBER FITEMDATATYPENUMBER, T0.FYEAR, T0.FPERIOD,T0.FRPTDIMENSION,T0.FAMOUNT
                                    FROM T_KDS_RPTITEMDATA T0 INNER JOIN T_KDS_ITEMINRPT T1 ON T0.FITEMDATAID = T1.FITEMDATAID
                                    INNER JOIN T_BD_RPTITEM I ON I.FITEMID = T0.FRPTITEMID
                                    INNER JOIN T_BD_RPTITEMDATATYPE IDT ON IDT.FDATATYPEID = T0.FITEMDATATYPEID
                                    WHERE FSHARED = '1' AND T1.FRPTID = @FRPTID1) TMP ON T11.FITEMDATAID = TMP.FITEMDATAID
                            WHERE T11.FRPTID <> @FRPTID2";
            // The report id is passed as ANSI text in its default Guid string form for both
            // parameters.
            SqlParam[] para = new SqlParam[]
                {
                    new SqlParam("@FRPTID1", KDDbType.AnsiString, rptId.ToString()),
                    new SqlParam("@FRPTID2", KDDbType.AnsiString, rptId.ToString()),
                };
            return DBUtils.ExecuteDynamicObject(ctx, strSql, null, null, CommandType.Text, para);
        }

        /// <summary>
        /// 检查本报表内指标公式的重复
        /// </summary>
        /// <param name="report">报表对象</param>
        /// <returns></returns>
        private Dictionary<Tuple<string, int, int>, Tuple<string, int, int>> CheckItemFormulaInRpt(EKDReport report)
        {
            // 键：当前的位置 值：之前的位置
            Dictionary<Tuple<string, int, int>, Tuple<string, int, int>> duplicateItemFormula
                = new Dictionary<Tuple<string, int, int>, Tuple<string, int, int>>();

            // 临时过滤，防止公式文本重复引起错误
            Dictionary<string, Tuple<string, int, int>> formulaText = new Dictionary<string, Tuple<string, int, int>>();

            // The spread built from the report is disposed by the using block once the scan ends.
            using (FarPoint.Win.Spread.FpSpread spread = report.TurnToSpread())
            {
                foreach (FarPoint.Win.Spread.SheetView sheet in spread.Sheets)
                {
                    // Cells are scanned sheet by sheet, then row by row, then column by column.
                    // "Earlier" therefore means earlier in this order, which decides which cell
                    // becomes the value in duplicateItemFormula.
                    for (int row = 0; row < sheet.RowCount; row++)
                    {
                        for (int column = 0; column < sheet.ColumnCount; column++)
                        {
                            // 当前的位置
                            Tuple<string, int, int> currCellPoint = new Tuple<string, int, int>(sheet.SheetName, row, column);
                            string formula = this.GetItemFormula(sheet, row, column);

                            if (!string.IsNullOrWhiteSpace(formula))
                            {
                                if (formulaText.ContainsKey(formula))
                                {
                                    // 之前的位置
                                    Tuple<string, int, int> preCellPoint = formulaText[formula];
                                    // 同一Sheet中的重复公式，输出时当前位置的SheetName记为空字符串
                                    // A repeat keeps its sheet name in the key; CheckItemFormula
                                    // writes an empty ShareSheetName for one within the same sheet.
                                    // Only the first cell holding a formula is stored in
                                    // formulaText, so every later repeat points back to that first
                                    // cell, not to the previous repeat.
                                    duplicateItemFormula.Add(currCellPoint, preCellPoint);
                                }
                                else
                                {
                                    // The first cell holding a given formula text is remembered
                                    // here. Formula texts are compared exactly, so differing
                                    // spacing or case counts as a different formula.
                                    formulaText.Add(formula, currCellPoint);
                                }
                            }
                        }
                    }
                }
            }

            return duplicateItemFormula;
        }

        /// <summary>
        /// Treats a cell's tag as an item formula only when its text contains "Item(", and returns
        /// the whole tag text. Otherwise it returns an empty string, which CheckItemFormulaInRpt
        /// skips as blank.
        /// </summary>
        private string GetItemFormula(FarPoint.Win.Spread.SheetView sheetView, int row, int column)
        {
            object tag = sheetView.GetTag(row, column);
            if (tag != null && tag.ToString().Contains("Item("))
            {
                return tag.ToString();
            }

            return string.Empty;
        }
    }
}
