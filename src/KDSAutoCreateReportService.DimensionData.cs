/*
 * Builds, for each dynamic range scheme of a report, the dimension value lists a sheet is
 * generated from. GetDynamicReportDimensionDatas reads the flex-item-to-dimension metadata once
 * and uses GetIsExist to check which source tables have org, document-status and forbid-status
 * columns. For every dimension of every scheme it then queries the dimension's source data with
 * org, status and per-report filter joins. GetEliminationDime merges those rows with values stored
 * in the style schemes' XML. Results are grouped by RangeSchemeID, one inner list per dimension
 * that produced rows, and CartesianProduct is a generic helper that expands several value lists
 * into every combination.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Xml;
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Computing;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.JSON;
using Kingdee.BOS.KDSReportCommon.Enums;
using Kingdee.BOS.KDSReportEntity.Entity;
using Kingdee.BOS.KDSReportEntity.Model;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;

namespace Kingdee.BOS.App.KDSService
{
	/// <summary>
	/// 抵销设置--按组生成报表
	/// </summary>
	public partial class KDSAutoCreateReportService : IKDSAutoCreateReportService,IComputeTaskExecutor
	{
		/// <summary>
		/// Enumerates combinations by treating the index i as a mixed-radix number whose digits
		/// index each list, so the first list varies fastest. An empty outer list returns an empty
		/// result, and any empty inner list makes the product zero, which also gives an empty
		/// result.
		/// </summary>
		private List<List<T>> CartesianProduct<T>(List<List<T>> lstSplit)
		{
			List<List<T>> result = new List<List<T>>();
			if (lstSplit.Count == 0)
			{
				return result;
			}
			int count = 1;
			// Total combinations is the product of all list sizes, e.g. sizes 2 and 3 give 6.
			lstSplit.ForEach(p => { count = count * p.Count; });
			for (int i = 0; i < count; i++)
			{
				List<T> lstTemp = new List<T>();
				int j = 1;
				lstSplit.ForEach(p =>
				{
					// Example with lists [a,b] and [x,y,z] at i = 4: the first digit is (4/1)%2 =
					// 0, giving a, and j becomes 2; the second is (4/2)%3 = 2, giving z. The
					// combination is [a,z].
					lstTemp.Add(p[(i / j) % p.Count]);
					j *= p.Count;
				});
				result.Add(lstTemp);
			}
			return result;

		}

		/// <summary>
		/// 取合并范围按多维度范围生成的报表组合所产生的动态维度取值数组
		/// </summary>
		/// <param name="ctx"></param>
		/// <param name="ekdReport"></param>
		/// <param name="reportSchemes"></param>
		/// <returns></returns>
		private Dictionary<Guid, List<List<KDDynamicDimensionData>>> GetDynamicReportDimensionDatas(
			Context ctx,
			EKDReport ekdReport,
			IEnumerable<KeyValuePair<int, KDDynamicRangeSchemeGroup>> reportSchemes)
		{
			Dictionary<Guid, List<List<KDDynamicDimensionData>>> result = new Dictionary<Guid, List<List<KDDynamicDimensionData>>>();
			// An empty scheme sequence returns the empty dictionary before any database work.
			if (reportSchemes.Count() == 0)
			{
				return result;
			}
			// Sub-organisations of the report's accounting system and use org. They become an
			// inner-joined id table when a source table has the FUSEORGID column and its strategy
			// type qualifies.
			List<long> subOrgIDList = KDSCaculateService.KDSCalSvcCommonFunction.GetSubOrgIdList(ctx, ekdReport.FAcctSystemId, ekdReport.FUseOrgId);

			// One row per flex item property that maps to a dimension (T4.FID IS NOT NULL drops
			// the rest). Value type '0' takes the table, key and name columns from the lookup
			// class, and '1' uses the assistant data entry table with FENTRYID and FDATAVALUE. A
			// missing strategy type becomes 0.
			string sql = $@"SELECT T1.FVALUETYPE,T1.FVALUESOURCE,T2.FNAME,
                                            CASE T1.FVALUETYPE WHEN '0' THEN T3.FPKFIELDNAME WHEN '1' THEN 'FENTRYID' END FPKFIELDNAME,T4.FID,T1.FNUMBER,T5.FNAME,
                                            CASE T1.FVALUETYPE WHEN '0' THEN T3.FTABLENAME WHEN '1' THEN 'T_BAS_ASSISTANTDATAENTRY' END FTABLENAME,
                                            CASE T1.FVALUETYPE WHEN '0' THEN T3.FNAMEFIELDNAME WHEN '1' THEN 'FDATAVALUE' END FNAMEFIELDNAME,
                                            ISNULL(T6.FSTRATEGYTYPE,0) FSTRATEGYTYPE
                                            FROM T_BD_FLEXITEMPROPERTY T1 
                                            LEFT JOIN T_BD_FLEXITEMPROPERTY_L T2 ON T1.FID=T2.FID AND T2.FLOCALEID={ctx.UserLocale.LCID}
                                            LEFT JOIN T_META_LOOKUPCLASS T3 ON T1.FVALUESOURCE = T3.FFORMID 
                                            LEFT JOIN T_CR_DIMENSION T4 ON T1.FVALUESOURCE=T4.FBASEDATATYPE
                                            LEFT JOIN T_CR_DIMENSION_L T5 ON T4.FID=T5.FID AND T5.FLOCALEID={ctx.UserLocale.LCID}
                                            LEFT JOIN T_META_BASEDATATYPE T6 ON T1.FVALUESOURCE=T6.FBASEDATATYPEID
                                            WHERE T4.FID IS NOT NULL ";

			DynamicObjectCollection dyDimeSource = DBUtils.ExecuteDynamicObject(ctx, sql);

			// Distinct table names, so each table's columns are checked only once.
			var tables = dyDimeSource.Select(p => Convert.ToString(p["FTABLENAME"])).Distinct().ToList();

			var isExistDic = GetIsExist(ctx, tables, dyDimeSource);

			// These rows are matched in GetEliminationDime by FSchemeId, and their FDATA XML
			// supplies stored dimension values.
			DynamicObjectCollection dimeData = GetDimensionData(ctx);

			List<string> fieldNames = new List<string>();

			// The group key is emitted as the SHEETINDEX constant column of every query in the
			// group.
			foreach (KeyValuePair<int, KDDynamicRangeSchemeGroup> schemeGroup in reportSchemes)
			{

				foreach (KDDynamicRangeScheme scheme in schemeGroup.Value)
				{
					// Collects the single source scheme id and the id list. Duplicates are allowed
					// here because the deletion check compares against the distinct count.
					List<long> exSchemeIDList = new List<long>();
					if (scheme.SourceSchemeID > 0)
					{
						exSchemeIDList.Add(scheme.SourceSchemeID);
					}
					if (!scheme.SourceSchemeIds.IsNullOrEmptyOrWhiteSpace())
					{
						exSchemeIDList.AddRange(scheme.SourceSchemeIds.Distinct());
					}
					// If any referenced style scheme row no longer exists, generation stops with
					// an error instead of producing sheets from missing data.
					if (CheckSchemeIsDeleted(ctx, exSchemeIDList))
					{
						throw new KDException(string.Empty, ResManager.LoadKDString($"样式方案被删除，请重新填充模板样式方案。", $"002408030033123", SubSystemType.BOS));
					}
					foreach (KDDynamicDimensionItem dimension in scheme.Dimensions)
					{
						var dimensionId = dimension.DimensionId;
						// Extend property keys are field names on the source form.
						// CreateNewFieldSelector below replaces them with the column names the
						// query actually returns.
						fieldNames = dimension.ExtendProperties.Select(p => p.Key).ToList();

						// The dimension is looked up by its T_CR_DIMENSION id. If no metadata row
						// matches, an error naming the dimension title is thrown.
						var dimeSoure = dyDimeSource.FirstOrDefault(p => Convert.ToInt32(p["FID"]) == dimensionId);

						if (dimeSoure == null)
						{
							throw new KDException(string.Empty,
								String.Format(ResManager.LoadKDString("核算维度 【{0}】 不存在。", "002408030035653", SubSystemType.BOS),
								dimension.DimensionTitle));
						}
						// The ID, FNUMBER and FNAME aliases are the columns GetEliminationDime
						// reads from each result row, whatever the underlying table calls them.
						var lstSelector = new List<SelectorItemInfo>();
						lstSelector.Add(new SelectorConstItemInfo($"{schemeGroup.Key} AS SHEETINDEX"));
						lstSelector.Add(new SelectorConstItemInfo($"{dimensionId} AS DEMENSIONID"));
						lstSelector.Add(new SelectorItemInfo(Convert.ToString(dimeSoure["FPKFIELDNAME"]) + " AS ID"));
						lstSelector.Add(new SelectorItemInfo("FNUMBER"));
						lstSelector.Add(new SelectorItemInfo(Convert.ToString(dimeSoure["FNAMEFIELDNAME"]) + " AS FNAME"));
						var fieldValueSource = Convert.ToString(dimeSoure["FVALUESOURCE"]);

						var fieldValueType = Convert.ToString(dimeSoure["FVALUETYPE"]);

						// Assistant-data dimensions are queried through the assistant data detail
						// form. They are narrowed to their group by the FVALUESOURCE filter
						// further down.
						if (fieldValueType == "1")
						{
							fieldValueSource = "BOS_ASSISTANTDATA_DETAIL";
						}

						// Appends one selector per extend property to lstSelector and returns the
						// matching result column names.
						fieldNames = CreateNewFieldSelector(ctx, fieldValueSource, fieldNames, ref lstSelector);

						var selectParem = new QueryBuilderParemeter()
						{
							FormId = fieldValueSource,
							SelectItems = lstSelector
						};

						// Adds the report's saved per-dimension filters as inner joins.
						var extJoinSqls = GetCurRptSampleSqlWhere(ctx, Convert.ToString(ekdReport.FRptID), dimensionId);
						if (extJoinSqls.Count > 0)
						{
							selectParem.ExtJoinTables.AddRange(extJoinSqls);
						}

						StringBuilder wherebuilder = new StringBuilder();
						var tableName = Convert.ToString(dimeSoure["FTABLENAME"]);

						var lstSqlParams = new List<SqlParam>();

						Tuple<bool, bool, bool> isExist = null;
						// With no column information for the table, only the neutral "1 = 1"
						// filter is applied.
						isExistDic.TryGetValue(tableName, out isExist);

						if (isExist != null)
						{
							// The inner join keeps only rows whose use org is among the
							// sub-organisations, passed as a table-valued parameter.
							if (isExist.Item1)
							{
								var subOrgIds = subOrgIDList.Distinct().ToArray();
								var sqlSubOrgIDs = StringUtils.GetSqlWithCardinality(subOrgIds.Length, "@FORGID", 1, true);
								lstSqlParams.Add(new SqlParam("@FORGID", KDDbType.udt_inttable, subOrgIds));
								selectParem.ExtJoinTables.Add(new ExtJoinTableDescription()
								{
									FieldName = "FID",
									JoinOption = QueryBuilderParemeter.JoinOption.InnerJoin,
									ScourceKey = FUSEORGID,
									TableName = sqlSubOrgIDs,
									TableNameAs = $"Tmp1"
								});
							}
							// "1 = 1" lets every later condition start with AND, whichever of them
							// apply.
							wherebuilder.Append(" 1 = 1 ");
							if (isExist.Item2)
							{
								wherebuilder.Append(" AND FDOCUMENTSTATUS='C' ");
							}
							if (isExist.Item3)
							{
								wherebuilder.Append(" AND FFORBIDSTATUS='A' ");
							}
						}
						else
						{
							wherebuilder.Append(" 1 = 1 ");
						}

						// Assistant data entries from all groups share one table, so rows are
						// restricted to the group id held in FVALUESOURCE.
						if (tableName == "T_BAS_ASSISTANTDATAENTRY")
						{
							wherebuilder.Append(" AND FID=@FVALUESOURCE ");
							lstSqlParams.Add(new SqlParam("@FVALUESOURCE", KDDbType.String, Convert.ToString(dimeSoure["FVALUESOURCE"])));
						}

						selectParem.FilterClauseWihtKey = wherebuilder.ToString();

						var qs = new Kingdee.BOS.App.Core.Query.QueryService();

						var dimeDatas = qs.GetDynamicObjectCollection(ctx, selectParem, lstSqlParams);

						var dimeSource = dyDimeSource.Where(p => Convert.ToInt32(p["FID"]) == dimensionId).FirstOrDefault();

						// Scheme ids are de-duplicated. GetEliminationDime builds its output only
						// after reaching the last id, so that order matters.
						var dynamicDatas = GetEliminationDime(ctx, ekdReport, dimeData, exSchemeIDList.Distinct().ToList(), dimeDatas, dimeSource, fieldNames);

						// A dimension that yields no rows adds nothing, so a scheme's inner list
						// count can be smaller than its dimension count.
						if (dynamicDatas.Count > 0)
						{
							// Each dimension's list is appended in processing order under its
							// scheme's RangeSchemeID.
							if (!result.ContainsKey(scheme.RangeSchemeID))
							{
								List<List<KDDynamicDimensionData>> lstKDDynamicDataTemp = new List<List<KDDynamicDimensionData>>();
								lstKDDynamicDataTemp.Add(dynamicDatas);
								result.Add(scheme.RangeSchemeID, lstKDDynamicDataTemp);
							}
							else
							{
								result[scheme.RangeSchemeID].Add(dynamicDatas);
							}
						}
					}
				}
			}
			return result;
		}


		/// <summary>
		/// 检查样式方案是否被删除
		/// </summary>
		/// <param name="ctx"></param>
		/// <param name="lstSchemeId"></param>
		/// <returns></returns>
		private bool CheckSchemeIsDeleted(Context ctx, List<long> lstSchemeId)
		{
			// An empty list returns false before building the SQL, which avoids an empty IN().
			if (lstSchemeId.Count == 0)
			{
				return false;
			}
			string sql = $"SELECT COUNT(*) FROM T_CR_WIZARDSCHEME WHERE FID IN({string.Join(",", lstSchemeId)})";
			int existCount = DBUtils.ExecuteScalar<int>(ctx, sql, default(int));
			// Example: ids [5,5,7] with both rows present give count 2 against 2 distinct ids, so
			// false. If 7 were gone, 1 ≠ 2 gives true.
			return existCount != lstSchemeId.Distinct().Count();
		}


		/// <summary>
		/// Loads the form metadata and picks a selector per field. Assistant fields select
		/// FDataValue through the reference and come back as name_FDataValue, base data fields
		/// select FNAME and come back as name_FNAME, and anything else, including names the form
		/// lacks, is selected as-is. The assistant check runs first, so a field matching both takes
		/// the FDataValue branch.
		/// </summary>
		private List<string> CreateNewFieldSelector(Context ctx, string strFormId, List<string> lstFieldNames, ref List<SelectorItemInfo> lstSelectorItemInfo)
		{
			List<string> lstNewField = new List<string>();
			BusinessInfo businessInfo = ((FormMetadata)ServiceFactory.GetMetaDataService(ctx).Load(ctx, strFormId, true)).BusinessInfo;

			foreach (string s in lstFieldNames)
			{
				var field = businessInfo.GetField(s);
				if (field is AssistantField)
				{
					lstSelectorItemInfo.Add(new SelectorRefItemInfo($"{s}.FDataValue"));
					lstNewField.Add($"{s}_FDataValue");
				}
				else if (field is BaseDataField)
				{
					lstSelectorItemInfo.Add(new SelectorRefItemInfo($"{s}.FNAME"));
					lstNewField.Add($"{s}_FNAME");
				}
				else
				{
					lstSelectorItemInfo.Add(new SelectorItemInfo(s));
					lstNewField.Add(s);
				}
			}
			return lstNewField;
		}

		/// <summary>
		/// Maps each table to (org column usable, FDOCUMENTSTATUS exists, FFORBIDSTATUS exists).
		/// The org flag is only checked when the table's first metadata row has strategy type 2 or
		/// 3, and a missing value converts to 0.
		/// </summary>
		private Dictionary<string, Tuple<bool, bool, bool>> GetIsExist(Context ctx, List<string> tables, DynamicObjectCollection dyDimeSource)
		{
			Dictionary<string, Tuple<bool, bool, bool>> result = new Dictionary<string, Tuple<bool, bool, bool>>();
			var strategyType = 0;
			bool isExistorgId = false;
			bool isExistdocStatus = false;
			bool isExistfordStatus = false;
			foreach (var table in tables)
			{
				// Reset per table so an earlier table's org result cannot leak into one whose
				// strategy type skips the check.
				isExistorgId = false;
				strategyType = Convert.ToInt32(dyDimeSource
															.Where(p => Convert.ToString(p["FTABLENAME"]) == table)
															.Select(w => w["FSTRATEGYTYPE"])
															.FirstOrDefault());
				if (strategyType == 2 || strategyType == 3)
				{
					isExistorgId = CommonFunction.IsTableFieldExists(ctx, table, FUSEORGID);
				}

				isExistdocStatus = CommonFunction.IsTableFieldExists(ctx, table, FDOCUMENTSTATUS);
				isExistfordStatus = CommonFunction.IsTableFieldExists(ctx, table, FFORBIDSTATUS);
				result.Add(table, Tuple.Create(isExistorgId, isExistdocStatus, isExistfordStatus));
			}
			return result;
		}

		/// <summary>
        /// 获得规则中排除的组织
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="ekdReport"></param>
        /// <param name="dimensionData"></param>
        /// <param name="schemeIds"></param>
        /// <param name="dimensionCol"></param>
        /// <param name="dimeSoure"></param>
        /// <param name="fieldNames"></param>
        /// <returns></returns>
        private List<KDDynamicDimensionData> GetEliminationDime(Context ctx, EKDReport ekdReport, DynamicObjectCollection dimensionData,
                                                                                                                        List<long> schemeIds, DynamicObjectCollection dimensionCol, DynamicObject dimeSoure, List<string> fieldNames)
        {
            int dimensionID = Convert.ToInt32(dimeSoure["FID"]);
            string number = Convert.ToString(dimeSoure["FNUMBER"]);
            string name = Convert.ToString(dimeSoure["FNAME"]);
            List<KDDynamicDimensionData> dynDimesionDataCol = new List<KDDynamicDimensionData>();
            // Only CREKDReport carries a scope type. A zero scope type falls back to companies
            // across all scope types of the report org.
            var repaybleRpt = ekdReport as CREKDReport;
            long scopeTypeId = 0;
            if (repaybleRpt != null)
            {
                scopeTypeId = repaybleRpt.FScopeTypeId;
            }
            DynamicObjectCollection dyCompanyS;
            if (scopeTypeId != 0)
            {
                dyCompanyS = CommonFunction.GetCompanyInScopeType(ctx, scopeTypeId, ekdReport.FOrgId);
            }
            else
            {
                dyCompanyS = CommonFunction.GetCompanyInAllScopeType(ctx, ekdReport.FOrgId);
            }

            // With no company data nothing is produced for this dimension.
            if (dyCompanyS == null) return dynDimesionDataCol;
            List<string> dycompanys = dyCompanyS.Select(p => Convert.ToString(p["FCOMPANYNUMBER"])).Distinct().ToList();

            Dictionary<string, object> dicDatas = new Dictionary<string, object>();
            // Stored values from every scheme accumulate in dicDatas, keyed "id_number". A later
            // scheme overwrites an earlier one's value for the same key.
            foreach (long schemeid in schemeIds)
            {
                DynamicObject schemeData = dimensionData.Where(p => Convert.ToInt64(p["FSchemeId"]) == schemeid).FirstOrDefault();

                if (schemeData != null)
                {
                    XmlDocument xmlDoc = new XmlDocument();
                    xmlDoc.LoadXml(Convert.ToString(schemeData["FDATA"]));
                    // The Data node's text is a JSON array. _Check records whether its first
                    // element is itself an array, meaning the nested form.
                    var sourceText = xmlDoc.SelectSingleNode("./Data").InnerText;
                    var jDatas = sourceText.ToJSONArray();

                    object dimId = null;
                    object dimNumber = null;
                    object dimName = null;
                    var _Check = false;
                    if (jDatas.Count > 0)
                    {
                        var obj = jDatas.First().GetType();
                        if (obj == typeof(object[]))
                            _Check = true;
                    }

                    // Internal elimination reads the flat form only, taking Id, CompanyNumber and
                    // the Dimensions text. When the array is nested, nothing is read for this
                    // scheme.
                    if (ekdReport.FRptType == KDSEnums.enuReportType.InternalElimination)
                    {
                        if (_Check == false)
                            foreach (Dictionary<string, object> item in jDatas)
                            {
                                item.TryGetValue("Id", out dimId);
                                item.TryGetValue("CompanyNumber", out dimNumber);
                                item.TryGetValue("Dimensions", out dimName);
                                if (!dimId.IsNullOrEmptyOrWhiteSpace() && !dimNumber.IsNullOrEmptyOrWhiteSpace())
                                {
                                    dicDatas[$"{dimId}_{dimNumber}"] = dimName;
                                }
                            }
                    }
                    else
                    {
                        foreach (object[] d in jDatas)
                        {
                            foreach (Dictionary<string, object> t in d)
                            {
                                t.TryGetValue("Id", out dimId);
                                t.TryGetValue("Number", out dimNumber);
                                t.TryGetValue("DimensionId", out dimName);
                                // The stored value is rebuilt as "dimension number,dimension
                                // name,entry Number". For example, D01, Dept and 100 give
                                // "D01,Dept,100".
                                dimName = number + "," + name + "," + Convert.ToString(t["Number"]);
                                if (!dimId.IsNullOrEmptyOrWhiteSpace() && !dimNumber.IsNullOrEmptyOrWhiteSpace())
                                {
                                    dicDatas[$"{dimId}_{dimNumber}"] = dimName;
                                }
                            }
                        }
                    }
                }

                // Output rows are built once, after the last scheme id. For ids [3,8], scheme 3
                // only adds values, and at 8 the rows are produced; an empty id list produces
                // nothing.
                if (schemeid != schemeIds.Last()) continue;
                string colDimId = string.Empty;
                string colDimNumber = string.Empty;
                string colDimName = string.Empty;
                //添加维度
                foreach (var cmp in dimensionCol)
                {
                    colDimId = Convert.ToString(cmp["ID"]);
                    colDimNumber = Convert.ToString(cmp["FNUMBER"]);

                    // Internal elimination keeps only rows whose number is a company in scope,
                    // while other report types keep every row.
                    if (dycompanys.Contains(colDimNumber) ||
                        ekdReport.FRptType != KDSEnums.enuReportType.InternalElimination)
                    {
                        dicDatas.TryGetValue($"{colDimId}_{colDimNumber}", out object dimValue);
                        colDimName = Convert.ToString(cmp["FNAME"]);
                        // This reassigns the shared number variable, so this row and every later
                        // row's dimension item use a row number rather than the metadata number.
                        if (ekdReport.FRptType == KDSEnums.enuReportType.BelongsSubject)
                        {
                            number = colDimNumber;
                        }
                        var dimesionData = new KDDynamicDimensionData(
                        new KDDynamicDimensionItem(dimensionID, number, name) { ColumnRelativePosition = 0 },
                        colDimId, colDimNumber, colDimName);

                        // Internal elimination rows without a stored value are added bare, with no
                        // flex items or extend property data.
                        if (dimValue.IsNullOrEmptyOrWhiteSpace() && ekdReport.FRptType == KDSEnums.enuReportType.InternalElimination)
                        {
                            dynDimesionDataCol.Add(dimesionData);
                            continue;
                        }

                        KDDynamicFlexItem dynamicFlexItem = null;
                        // Without a stored value, BelongsSubject keys the flex item by the row's
                        // number and name. Other types key it by the dimension number and put the
                        // row number in ValueNumber1.
                        if (dimValue.IsNullOrEmptyOrWhiteSpace())
                        {
                            if (ekdReport.FRptType == KDSEnums.enuReportType.BelongsSubject)
                            {
                                dynamicFlexItem = new KDDynamicFlexItem(colDimNumber);
                                dynamicFlexItem.Name = colDimName;
                            }
                            else
                            {
                                dynamicFlexItem = new KDDynamicFlexItem(number);
                                dynamicFlexItem.Name = number;
                                dynamicFlexItem.ValueNumber1 = colDimNumber;
                                dynamicFlexItem.ValueNumber2 = string.Empty;
                            }
                        }
                        else
                        {
                            // The stored text splits on commas into key, name and a third part,
                            // and the third part splits on ':' into ValueNumber1 and ValueNumber2.
                            // For example, "D01,Dept,100:200" gives key D01, name Dept, 100 and
                            // 200.
                            var dimpkNumNames = Convert.ToString(dimValue).Split(',');

                            dynamicFlexItem = new KDDynamicFlexItem(dimpkNumNames.Length > 0 ? dimpkNumNames[0] : string.Empty);
                            dynamicFlexItem.Name = dimpkNumNames.Length > 1 ? dimpkNumNames[1] : string.Empty;
                            if (dimpkNumNames.Length > 2)
                            {
                                var dimnumdesc = dimpkNumNames[2].Split(':');
                                dynamicFlexItem.ValueNumber1 = dimnumdesc.Length > 0 ? dimnumdesc[0] : string.Empty;
                                dynamicFlexItem.ValueNumber2 = dimnumdesc.Length > 1 ? dimnumdesc[1] : string.Empty;
                            }
                        }
                        List<KDDynamicFlexItem> flexItems = new List<KDDynamicFlexItem>();
                        flexItems.Add(dynamicFlexItem);

                        // Values are read using the column names returned by
                        // CreateNewFieldSelector, such as name_FNAME.
                        foreach (string fieldName in fieldNames)
                        {
                            dimesionData.ExtendPropertyData.Add(fieldName, Convert.ToString(cmp[fieldName]));
                        }



                        dimesionData.FlexItems = flexItems;
                        dynDimesionDataCol.Add(dimesionData);
                    }
                }
            }
            return dynDimesionDataCol;
        }

		/// <summary>
		/// Reads the report's saved filter for this dimension, using only the first matching row.
		/// Each non-empty SQL filter becomes a temporary table via GetBDTempTable, inner-joined on
		/// FID to the filter's mapped field. Aliases run TmpName0, TmpName1 and so on, counting
		/// only filters that were added.
		/// </summary>
		private List<ExtJoinTableDescription> GetCurRptSampleSqlWhere(Context ctx, string rptSampleId, long dimensionId)
		{
			List<ExtJoinTableDescription> extJoinTables = new List<ExtJoinTableDescription>();
			string sqlWhere = "SELECT FFILTERSQL FROM T_AMB_FLEXITEMENTITY WHERE FRPTID=@FRPTID AND FDIMENSION=@FDIMENSION ";
			List<SqlParam> sqlParams = new List<SqlParam>();
			sqlParams.Add(new SqlParam("@FRPTID", KDDbType.String, rptSampleId));
			sqlParams.Add(new SqlParam("@FDIMENSION", KDDbType.Int64, dimensionId));
			using (IDataReader redala = DBUtils.ExecuteReader(ctx, sqlWhere, sqlParams))
			{
				if (redala.Read())
				{
					SQLFilterList sqlModel = Convert.ToString(redala["FFILTERSQL"]).DeserializeObject<SQLFilterList>();
					if (sqlModel != null)
					{
						var lstsqlWhere = sqlModel.SQLFilterModelList;
						int n = 0;
						foreach (SQLFilterModel filterModel in lstsqlWhere)
						{
							if (filterModel.FSQlString.IsNullOrEmptyOrWhiteSpace()) continue;
							var tableName = GetBDTempTable(ctx, filterModel.BillField, filterModel.FSQlString, "");
							extJoinTables.Add(new ExtJoinTableDescription()
							{
								FieldName = "FID",
								JoinOption = QueryBuilderParemeter.JoinOption.InnerJoin,
								ScourceKey = filterModel.BillField.MappingFieldName,
								TableName = tableName,
								TableNameAs = $"{"TmpName"}{n++}"
							});
						}
					}
				}
			}
			return extJoinTables;
		}
	}
}
