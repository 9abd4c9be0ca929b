/*
 * Builds horizontally expanding dynamic report ranges on a FarPoint spreadsheet. Dimension data
 * groups are first deduplicated by a text key and, on an additional refresh, stripped of groups
 * whose key already appears in the sheet. The remaining groups are each written as one row:
 * dimension cells with JSON tags and values, then one column per report item holding a formula.
 * Inner items are resolved last, because they locate other item cells through the Item(...) tags
 * written into the sheet earlier. Further helpers write a SUM summary row and check a range
 * scheme's dimension columns for empty or filled rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using FarPoint.Win.Spread;
using FarPoint.Win.Spread.Model;
using Kingdee.BOS.Computing;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.JSON;
using Kingdee.BOS.KDSReportCommon.Enums;
using Kingdee.BOS.KDSReportCommon.Util;
using Kingdee.BOS.KDSReportEntity.Model;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;

namespace Kingdee.BOS.App.KDSService
{
	[HotUpdate]
	public partial class KDSAutoCreateReportService : IKDSAutoCreateReportService, IComputeTaskExecutor
	{
		//Key-自定义参数，值字符串格式：FIncludeUnPostVch|0;FDefaultBookNumber|001
		private const string DefaultParamsKey = "FDefaultParams";
		//Key-是否包含未过账，值格式：True,False
		private const string IncludeUnPostVchKey = "FIncludeUnPostVch";
		//Key-账簿编码，值格式：001，002
		private const string AcctBookNumberKey = "FDefaultBookNumber";

		/// <summary>
		/// 关联生成的报表-交叉验证成功
		/// 参考：
		/// <VerifyInfo>
		///     <Report>
		///         <InRelationResult>
		///             <IsSuccess>1</IsSuccess>
		///         </InRelationResult>
		///     </Report>
		/// </VerifyInfo>
		/// </summary>
		private const string InVerifySuccessPath = "/VerifyInfo/Report/InRelationResult/IsSuccess";

		/// <summary>
		/// 关联生成的报表-交叉验证提示信息
		/// </summary>
		private const string InVerifyMsgPath = "/VerifyInfo/Report/InRelationResult/Message";

		/// <summary>
		/// 关联生成的报表-穿透验证成功
		/// 参考
		/// < VerifyInfo >
		///     < Report >
		///         < ItemRelationResult >
		///             < IsSuccess > 1 </ IsSuccess >
		///         </ ItemRelationResult >
		///     </ Report >
		/// </ VerifyInfo >
		/// </summary>
		private const string ItemVerifySuccessPath = "/VerifyInfo/Report/ItemRelationResult/IsSuccess";

		/// <summary>
		/// 关联生成的报表-穿透验证提示信息
		/// </summary>
		private const string ItemVerifyMsgPath = "/VerifyInfo/Report/ItemRelationResult/Message";
		//币别编码
		private const long DefaultCurrencyUnitId = 1;//(本位币ID, 即人民币ID)
		#region 取数临时表
		/// <summary>
		/// Column definition text for a temp table with four int columns (report item id, item data
		/// type id, year, period), each not null with a default of 0.
		/// </summary>
		private const string _RptItemTempTable = "(\r\n   FRPTITEMID           int not null default 0,\r\n   FITEMDATATYPEID      int not null default 0,\r\n   FYEAR                int not null default 0,\r\n   FPERIOD              int not null default 0\r\n)";
		#endregion
		private const string FDOCUMENTSTATUS = "FDOCUMENTSTATUS";
		private const string FFORBIDSTATUS = "FFORBIDSTATUS";
		private const string FUSEORGID = "FUSEORGID";
		private const string AMBACCT = "AMBACCT";

		/// <summary>
		/// Returns the dimension data groups minus duplicates and, when additionalRefresh is set,
		/// minus groups already shown in rows startRowIndex..endRowIndex (inclusive). A group's key
		/// is each dimension's Name followed by its extend property values, every part ending in
		/// "_"; a sheet row's key is built the same way from columnCount consecutive cells.
		/// </summary>
		private List<List<KDDynamicDimensionData>> DeleteExistFlexHorizontal(SheetView workSheet, int startRowIndex, int endRowIndex, int startColumnIndex, List<List<KDDynamicDimensionData>> DimensionDatas, bool additionalRefresh)
		{
			// A null or empty input is returned unchanged, so the caller may get null back.
			if (DimensionDatas == null || DimensionDatas.Count == 0)
			{
				return DimensionDatas;
			}
			// The dimension count is read from the first group only.
			int dimensionCount = DimensionDatas.FirstOrDefault().Count;//维度数
			int columnCount = dimensionCount;
			foreach (List<KDDynamicDimensionData> dataGroup in DimensionDatas)
			{
				foreach (KDDynamicDimensionData data in dataGroup)
				{
					// columnCount is the dimension count plus the largest total extend-property count
					// of any single group. This is the width of the cells read back from the
					// sheet.
					columnCount = (dimensionCount + dataGroup.Sum(d => d.ExtendPropertyData.Count)) > columnCount ? (dimensionCount + dataGroup.Sum(d => d.ExtendPropertyData.Count)) : columnCount;
				}
			}
			
			Dictionary<string, List<KDDynamicDimensionData>> dict = new Dictionary<string, List<KDDynamicDimensionData>>();
			for (int i = 0; i < DimensionDatas.Count; i++)
			{
				// Example: one dimension named "A" with one extend property value "x" gives the
				// key "A_x_".
				StringBuilder key = new StringBuilder();
				foreach (KDDynamicDimensionData data in DimensionDatas[i])
				{
					key.AppendFormat("{0}_", data.Name);
					foreach (KeyValuePair<string, object> pair in data.ExtendPropertyData)
					{
						key.AppendFormat("{0}_", Convert.ToString(pair.Value));
					}
				}
				// When two groups give the same key, only the first one is kept.
				if (!dict.ContainsKey(key.ToString()))
				{
					dict.Add(key.ToString(), DimensionDatas[i]);
				}
			}
            
			if (additionalRefresh)
			{
				List<string> removeKey = new List<string>();
				for (int index1 = startRowIndex; index1 <= endRowIndex; index1++)
				{
					StringBuilder key = new StringBuilder();
					// The sheet key only matches when the row has the same number of cells as the
					// group produced keys for. For example, the cells "A" and "x" give "A_x_" and
					// remove the group above. Empty or null cells add just "_".
					for (int index2 = startColumnIndex; index2 < (startColumnIndex + columnCount); index2++)
					{
						key.AppendFormat("{0}_", Convert.ToString(workSheet.GetValue(index1, index2)));
					}
					removeKey.Add(key.ToString());
				}
				foreach (string key in removeKey)
				{
					if (dict.ContainsKey(key))
					{
						dict.Remove(key);
					}
				}
			}

			return dict.Values.ToList();
		}
		
		/// <summary>
		/// Writes one sheet row per dimension data group, starting at startRowIndex. Dimension
		/// cells come first; each report item then takes its own column after the dimension and
		/// extend property columns, in the order of reportItemGroup. Data-source "3" items are
		/// collected for FillSumFormula. Inner items are collected and resolved only after all rows
		/// exist.
		/// </summary>
		private void AppendDimensionDataHorizontal(List<List<KDDynamicDimensionData>> dimensionDatas, KDDynamicReportItemGroup reportItemGroup, FpSpread reportCtl, KDSEnums.enuReportType reportType, KDSEnums.enuCycle cycleId, SheetView sheetView, int startRowIndex, int startColumnIndex, int endRowIndex, int endColumnIndex, long profitCenterId, long orgId, List<CustomFormulaInfo> customFormulaInfos, List<CustomFunction> allCustomFuncs, bool isFillItemFormula)
		{
			Dictionary<string, string> dctDItem = new Dictionary<string, string>();
			Dictionary<Tuple<string, string>, KDDynamicReportItem> dctInnerItem = new Dictionary<Tuple<string, string>, KDDynamicReportItem>();
			int rowAddCount = 0;
			foreach (List<KDDynamicDimensionData> dataGroup in dimensionDatas)
			{
				//将维度数据填入当前行
				int row = startRowIndex + rowAddCount;
				rowAddCount++;
				// column counts every cell already written in this row (one per dimension plus one
				// per extend property). It is added to ColumnRelativePosition, and it sets where
				// the item columns start.
				int column = 0;
				foreach (KDDynamicDimensionData data in dataGroup)
				{
					JSONObject dimensionInfo = new JSONObject();
					dimensionInfo.Add("DimensionDataID", data.ID);
					dimensionInfo.Add("DimensionDataNumber", data.Number);
					dimensionInfo.Add("DimensionDataName", data.Name);
					JSONArray flexItemInfos = new JSONArray();
					foreach (KDDynamicFlexItem flexItem in data.FlexItems)
					{
						JSONObject flexItemInfo = new JSONObject();
						flexItemInfo.Add("FlexItemNumber", flexItem.Number);
						flexItemInfo.Add("FlexItemValue1", flexItem.ValueNumber1);
						flexItemInfo.Add("FlexItemValue2", flexItem.ValueNumber2);
						flexItemInfos.Add(flexItemInfo);
					}
					if (flexItemInfos.Count > 0)
					{
						dimensionInfo.Add("FlexItems", flexItemInfos);
					}

					//该位置设置了维度数据
					int idx = startColumnIndex + data.DimensionItem.ColumnRelativePosition + column++;
					// The tag stores the dimension's ID, number, name and, only when present, its
					// flex items as a JSON string, alongside the visible name.
					sheetView.SetTag(row, idx, dimensionInfo.ToJSONString());
					sheetView.SetValue(row, idx, data.Name);
					foreach (var pair in data.ExtendPropertyData)
					{
						sheetView.SetValue(row, ++idx, pair.Value);
						column++;
					}
				}
				// The four Excel-style report types get custom formulas through
				// TryFillCustomFormula; every other type gets the item's access formula built for
				// this row's group.
				bool isCustomFormula = false;
				//填充项目
				if (reportType == KDSEnums.enuReportType.BD_MSEXCEL || reportType == KDSEnums.enuReportType.BD_MSEXCELNEW
					|| reportType == KDSEnums.enuReportType.KDSEXCELR1 || reportType == KDSEnums.enuReportType.KDSEXCELO2)
				{
					isCustomFormula = true;
				}
				KDDynamicDimensionDataGroup currentDataGroup = new KDDynamicDimensionDataGroup();
				currentDataGroup.Add(dataGroup);
				int itemStartColumnIndex = startColumnIndex + column;
				foreach (KDDynamicReportItem reportItem in reportItemGroup)
				{
					if (reportItem.IsInnerItem)
					{
						// Inner items get no formula in this pass. They are keyed by item number
						// and data type, so a later item with the same pair replaces an earlier
						// one.
						dctInnerItem[new Tuple<string, string>(reportItem.ItemNumber, reportItem.ItemDataTypeNumber)] = reportItem;
					}
					else
					{
						if (isCustomFormula)
						{
							TryFillCustomFormula(row, itemStartColumnIndex, reportItem, sheetView, dataGroup, reportType, profitCenterId, orgId, customFormulaInfos, allCustomFuncs);
						}
						else
						{
							sheetView.SetFormula(row, itemStartColumnIndex, reportItem.GetAccessFormulaExpression(currentDataGroup));
						}

					}
					string itemDataResouce = reportItem.ItemDataResource;
					string itemDatas = string.Format("{0},{1},{2}", reportItem.Year, reportItem.Period, reportItem.ItemDataTypeNumber);
					// Items whose data resource is "3" are recorded under the key
					// "row|column|year,period,dataType" with their expression, and FillSumFormula
					// handles them after all rows are written.
					if (itemDataResouce == "3")
					{
						dctDItem[string.Format("{0}|{1}|{2}", row, itemStartColumnIndex, itemDatas)] = reportItem.ItemExpression;
					}
					//非KDReport需要设置Tag
					CellRange cellRange = new CellRange(row, itemStartColumnIndex, 1, 1);//kdreport中tag用于存储原值和维度信息
					if (cellRange.IsValidRange(sheetView))
					{
						// The item formula tag is what SetInnerItemFormulaHorizontal searches for
						// ("Item("), so inner items can only refer to cells tagged here or
						// earlier.
						if (isFillItemFormula)
						{
							sheetView.SetTag(row, itemStartColumnIndex, reportItem.GetItemFormulaExpression(cycleId, reportType, currentDataGroup, 0));
						}
					}
					// Every item takes a column, inner items included, so the column positions
					// match reportItemGroup order.
					itemStartColumnIndex++;
				}
			}
			if (dctDItem != null && dctDItem.Count > 0)
			{
				FillSumFormula(sheetView, dctDItem, "DItem");
			}
			//单独处理内部项目
			if (dctInnerItem.Count > 0)
			{
				// The end row passed is startRowIndex plus the number of rows written, which is
				// one past the last written row, and that method scans it inclusively.
				SetInnerItemFormulaHorizontal(sheetView, startRowIndex, startColumnIndex, startRowIndex + rowAddCount, endColumnIndex, dctInnerItem);
			}
		}
		
		/// <summary>
		/// Resolves inner-item formulas in two steps. First it finds every tagged cell whose first
		/// Item(...) expression names an inner item's number and data type. Then, for each such
		/// cell, it replaces each [number~+~dataType] token in the item's InnerItemFormula with the
		/// reference of the matching cell in the same row, and writes the result as the cell's
		/// formula.
		/// </summary>
		private void SetInnerItemFormulaHorizontal(SheetView Worksheet, int StartRowIndex, int startColumnIndex, int endRowIndex, int endColumnIndex, Dictionary<Tuple<string, string>, KDDynamicReportItem> dctInnerItem)
		{
			List<Tuple<KDDynamicReportItem, string, int, int>> tempDynamicReportItems = new List<Tuple<KDDynamicReportItem, string, int, int>>();
			//Step3:套外公式，需要获取到维度和公式内项目的交集
			foreach (KDDynamicReportItem reportItem in dctInnerItem.Values)
			{
				for (int row = StartRowIndex; row <= endRowIndex; row++)
				{
					for (int col = startColumnIndex; col <= endColumnIndex; col++)
					{
						string tag = Worksheet.GetTag(row, col) as string;
						if (!string.IsNullOrWhiteSpace(tag) && tag.Contains("Item("))
						{
							//0|Item($Names,2400,A1,1,1)$Item(Dimension=企业网络?$ProfitCenterLevel4$Name,3041,A1,1,1)|1||F0_1||||2|0|SalesEntryForGross_SK_Origina|6|org_number|false|0|2,A1|
							tag = tag.IndexOf(")$") >= 0 ? tag.Substring(0, tag.IndexOf(")$")) : tag;
							// The tag is cut at the first ")$", so only the first Item(...) call
							// is checked. A match needs "(number," and ",dataType," to appear in
							// that text.
							if (tag.Contains(string.Format("({0},", reportItem.ItemNumber))
								&& tag.Contains(string.Format(",{0},", reportItem.ItemDataTypeNumber)))
							{
								string innerItemDataType = tag.Substring(tag.LastIndexOf(','));
								tempDynamicReportItems.Add(new Tuple<KDDynamicReportItem, string, int, int>(reportItem, innerItemDataType, row, col));
							}
						}
					}
				}
			}
			//Step4:计算内部科目公式
			foreach (Tuple<KDDynamicReportItem, string, int, int> tuple in tempDynamicReportItems)
			{
				int row = tuple.Item3;
				int col = tuple.Item4;
				string formulaExpression = tuple.Item1.InnerItemFormula;
				// Matches bracketed tokens that have at least one character and no nested
				// brackets, such as "[1001~+~A1]".
				string pattern = @"\[([^\[\]])+\]";
				MatchCollection matchs = Regex.Matches(formulaExpression, pattern);
				foreach (var match in matchs)
				{
					string m = match.ToString();
					string[] result = m.Trim('[', ']').Split(new string[] { "~+~" }, StringSplitOptions.RemoveEmptyEntries);
					// Tokens that do not split into exactly an item number and a data type are
					// left as they are.
					if (result.Length == 2)//此段以静态连接符分割之后得到两个值，但对于多从项项目的结构，这一段不匹配
					{
						// References are only looked up in the same row as the inner item's cell,
						// so each row's formula refers to its own dimension data.
						for (int _col = startColumnIndex; _col <= endColumnIndex; _col++)
						{
							string tag = Worksheet.GetTag(row, _col) as string;
							if (!string.IsNullOrWhiteSpace(tag) && tag.Contains("Item("))
							{//Item($Names,10550,,TotalNum,3001,^DF12~`10107_1^,1,'2',99,'dbo',23,2,1)

								tag = tag.IndexOf(")$") >= 0 ? tag.Substring(0, tag.IndexOf(")$")) : tag;
								if (tag.Contains(string.Format("({0},", result[0]))
									&& tag.Contains(string.Format(",{0},", result[1])))
								{
									// The reference is the column letters from Tools.ConvertFrom26
									// plus the 1-based row; for example, row index 4 gives a
									// reference ending in "5".
									string replaceStr = Tools.ConvertFrom26(_col) + (row + 1).ToString();
									// Replace swaps every occurrence of the token. If several
									// columns match, the first match replaces it, and later
									// matches no longer find it.
									formulaExpression = formulaExpression.Replace(m, replaceStr);
								}
							}
						}
					}
				}
				// Tokens without a matching cell stay in the formula text as written.
				Worksheet.SetFormula(row, col, formulaExpression);
			}
		}
		
		/// <summary>
		/// 行、列方案汇总项汇总-横向演进
		/// </summary>
		/// <param name="worksheet"></param>
		/// <param name="sumRowIndex"></param>
		/// <param name="flexStartRowIndex"></param>
		/// <param name="flexEndRowIndex"></param>
		/// <param name="scheme"></param>
		private void FillSummaryHorizontal(SheetView worksheet, int sumRowIndex, int flexStartRowIndex, int flexEndRowIndex, KDDynamicRangeScheme scheme)
		{
			//找到第一个项目列
			int firstItemColumnIndex = scheme.StartColumnIndex;//顺位一定有项目
			//写"合计"
			worksheet.SetValue(sumRowIndex, firstItemColumnIndex, ResManager.LoadKDString("合计", "002417030020335", SubSystemType.GL));
			// Each item column gets a SUM over the flexible rows, converted to 1-based row
			// numbers. Example: flex rows 3..7 in column X give SUM(X4:X8).
			foreach (KDDynamicReportItem item in scheme.Items)
			{
				int columnIndex = firstItemColumnIndex + item.ColumnRelativePosition;
				string colName = Tools.ConvertFrom26(columnIndex);
				worksheet.SetFormula(sumRowIndex, columnIndex, string.Format("SUM({0}{1}:{0}{2})", colName, flexStartRowIndex + 1, flexEndRowIndex + 1));
			}
		}
		
		/// <summary>
		/// Returns the first row after the title rows (and after a top summary row, if there is
		/// one) whose dimension columns are all empty. If there is none, it returns EndRowIndex +
		/// 1. Example: StartRowIndex 2, TitleCount 1 and a top summary mean checking starts at row
		/// 4. Only the first Dimensions.Count columns from StartColumnIndex are examined.
		/// </summary>
		private int FindEmptyRowIndexInRangeScheme(SheetView sheetView, KDDynamicRangeScheme scheme)
		{
			#region 查找行区域是否有空白行
			int dataCheckRowIndex = scheme.StartRowIndex + scheme.TitleCount;
			//顶部汇总方案需判断
			if (scheme.ExistsSummary && scheme.SummaryPosition == KDSEnums.SummaryPosition.Top)
			{
				dataCheckRowIndex++;
			}
			//需要排除合计行：dimensionData.IsTotal && dimensionData.FlexItems.Count == 0 合计行必定是底部全局合计行，所以不需要判断
			for (int row = dataCheckRowIndex; row <= scheme.EndRowIndex; row++)
			{//逐行遍历
				bool IsEmptyRow = true;
				//使用维度个数而不是EndColumn
				for (int column = scheme.StartColumnIndex; IsEmptyRow && column < (scheme.StartColumnIndex + scheme.Dimensions.Count); column++)
				{//逐列遍历
					if (!ObjectUtils.IsNullOrEmpty(sheetView.GetValue(row, column)))
					{//判断维度列是否已填充
						IsEmptyRow = false;
					}
				}
				if (IsEmptyRow)
				{//当前行为空行
					return row;
				}
			}
			#endregion
			return scheme.EndRowIndex + 1;
		}
		/// <summary>
		/// Reports whether any data row holds a value in a dimension column. It uses the same start
		/// row as FindEmptyRowIndexInRangeScheme and also excludes a bottom summary row, so totals
		/// never count as filled data.
		/// </summary>
		private bool IsHaveFilledHorizontal(SheetView sheetView, KDDynamicRangeScheme scheme)
		{
			int dataCheckRowIndex = scheme.StartRowIndex + scheme.TitleCount;
			//顶部汇总方案需判断
			if (scheme.ExistsSummary && scheme.SummaryPosition == KDSEnums.SummaryPosition.Top)
			{
				dataCheckRowIndex++;
			}
			int endRowIndex = scheme.EndRowIndex;
			if (scheme.ExistsSummary && scheme.SummaryPosition == KDSEnums.SummaryPosition.Bottom)
			{
				endRowIndex--;
			}
			//需要排除合计行：dimensionData.IsTotal && dimensionData.FlexItems.Count == 0 合计行必定是底部全局合计行，所以不需要判断
			for (int row = dataCheckRowIndex; row <= endRowIndex; row++)
			{//逐行遍历
				for (int column = scheme.StartColumnIndex; column < (scheme.StartColumnIndex + scheme.Dimensions.Count); column++)
				{//逐列遍历
					if (!ObjectUtils.IsNullOrEmpty(sheetView.GetValue(row, column)))
					{//判断维度列是否已填充
						return true;
					}
				}
			}
			return false;
		}
	}
}
