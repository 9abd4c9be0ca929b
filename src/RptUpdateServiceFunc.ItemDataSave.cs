/*
 * Saves a report's item data and builds the records that hang off it. It writes working-paper
 * opening balances, replaces the report's unshared item data, links saved rows to the report,
 * rebuilds dimension key tables, and prepares adjust-entry and manual-adjust objects.
 * SaveRptItemData first calls DeleteUnSharedItemData. It then reuses existing rows matched by a
 * composite key or builds new ones, and bulk-saves the result. BuildItemInRptRelation,
 * BuildAdjustEntryInRpt and BuildManualAdjustEntryInRpt only return unsaved objects, and the two
 * adjust builders return null when their preconditions fail. UpdateReportDimension deletes and
 * reinserts dimension rows inside its own new transaction.
 */
using Kingdee.BOS.App.Core;
using Kingdee.BOS.App.Core.Query;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.KDSReportCommon;
using Kingdee.BOS.KDSReportCommon.Enums;
using Kingdee.BOS.KDSReportEntity;
using Kingdee.BOS.KDSReportEntity.BusinessClass;
using Kingdee.BOS.KDSReportEntity.Entity;
using Kingdee.BOS.KDSReportEntity.Model;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.Util;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Transactions;
using FarPoint.Win.Spread;
using static Kingdee.BOS.KDSReportCommon.Enums.KDSEnums;

namespace Kingdee.BOS.App.KDSService
{
	public abstract partial class RptUpdateServiceFunc
	{		
		#region 工作底稿期初数
        /// <summary>
		/// 写入工作底稿期初数
		/// </summary>
		/// <param name="ctx"></param>
		/// <param name="scopeTypeId"></param>
		/// <param name="scopeId"></param>
		/// <param name="dySavedItemData"></param>
		/// <param name="itemDataType"></param>
		private void WriteBackWorkingPaperBeginData(Context ctx, long scopeTypeId, long scopeId, DynamicObject[] dySavedItemData, DynamicObjectType itemDataType)
		{
			// Collects only the rows that will be saved; when no input row has item data type 1,
			// it stays empty and nothing is saved.
			IList<DynamicObject> lstSaveItemData = new List<DynamicObject>();
			// Existing opening data for the scope is loaded once and then matched in memory
			// against each saved row, instead of being queried per row.
			DynamicObject[] dyExistItemData = this.LoadWorkingPaperBeginData(ctx, scopeTypeId, scopeId, itemDataType);
			ITimeService timeService = ServiceHelper.GetService<ITimeService>();
			// A single system timestamp is taken so that every row written in this call gets the
			// same ModifyDate.
			DateTime dateTime = timeService.GetSystemDateTime(ctx);
			foreach (var item in dySavedItemData)
            {
				long itemDataTypeId = Convert.ToInt64(item["ItemDataTypeID_Id"]);
				// Only rows whose item data type id is 1 are copied as opening data; all other
				// rows in dySavedItemData are skipped.
				if (itemDataTypeId == 1L)
                {
					long rptItemId = Convert.ToInt64(item["RptItemID_Id"]);
                    long currencyId = Convert.ToInt64(item["CurrencyID_Id"]);
                    int cycleId = Convert.ToInt32(item["CycleId"]);
                    int year = Convert.ToInt32(item["Year"]);
                    int period = Convert.ToInt32(item["Period"]);
					decimal amount = Convert.ToDecimal(item["Amount"]);
                    long currUnitId = Convert.ToInt64(item["CurrUnitID_Id"]);
                    int rptType = Convert.ToInt32(item["RptType"]);

                    // A row matches on item, currency, cycle, year, period, currency unit and
                    // scope; amount is not part of the match, so a matching row has its amount
                    // overwritten rather than a second row being added.
                    var existData = dyExistItemData.Where(exist =>
																	Convert.ToInt64(exist["RptItemID_Id"]) == rptItemId
                                                                    && Convert.ToInt64(exist["CurrencyID_Id"]) == currencyId
                                                                    && Convert.ToInt32(exist["CycleId"]) == cycleId
                                                                    && Convert.ToInt32(exist["Year"]) == year
                                                                    && Convert.ToInt32(exist["Period"]) == period
                                                                    && Convert.ToInt64(exist["CurrUnitID_Id"]) == currUnitId
                                                                    && Convert.ToInt64(exist["ScopeTypeId_Id"]) == scopeTypeId
                                                                    && Convert.ToInt64(exist["ScopeId_Id"]) == scopeId);
                    // When a match exists, the first one is updated in place; otherwise a new
                    // instance of itemDataType is created and filled below.
                    var dyExistData = existData.Count() > 0 ? existData.First() : itemDataType.CreateInstance() as DynamicObject;
					dyExistData["RptItemID_Id"] = rptItemId;
                    dyExistData["CurrencyID_Id"] = currencyId;
                    // CycleId is read from the source as an int but written back as its string
                    // form.
                    dyExistData["CycleId"] = Convert.ToString(cycleId);
                    dyExistData["Year"] = year;
                    dyExistData["Period"] = period;
                    dyExistData["Amount"] = amount;
                    dyExistData["ItemDataTypeID_Id"] = 1L;
                    dyExistData["CurrUnitID_Id"] = currUnitId;
                    // Whatever RptType the source row has, the copy is stored as type 16, the
                    // value LoadWorkingPaperBeginData filters on, so later calls find and update
                    // it instead of adding duplicates.
                    dyExistData["RptType"] = 16;
                    dyExistData["ScopeTypeId_Id"] = scopeTypeId;
                    dyExistData["ScopeId_Id"] = scopeId;
                    // ForbidStatus "A" and ItemFormulaType '0' likewise match the load filter,
                    // which keeps rows written here visible to the next load.
                    dyExistData["ForbidStatus"] = "A";
                    dyExistData["Shared"] = "0";
                    dyExistData["ModifyDate"] = dateTime;
                    dyExistData["ItemFormulaType"] = '0';
                    lstSaveItemData.Add(dyExistData);
                }
            }
            // The save service is only called when at least one type-1 row was found.
            if(lstSaveItemData.Count > 0)
            {
				ISaveService saveService = ServiceFactory.GetSaveService(ctx);
				saveService.Save(ctx, lstSaveItemData.ToArray());
			}
		}
       /// <summary>
       /// 加载期初数
       /// </summary>
       /// <param name="ctx"></param>
       /// <param name="scopeTypeId"></param>
       /// <param name="scopeId"></param>
       /// <param name="itemDataType"></param>
       /// <returns></returns>
       private DynamicObject[] LoadWorkingPaperBeginData(Context ctx, long scopeTypeId, long scopeId, DynamicObjectType itemDataType)
		{
			// Loads the active opening rows for one scope: item data type 1, forbid status A,
			// report type 16, formula type '0'. The scope ids are longs formatted straight into
			// the filter text.
			IViewService viewService = ServiceFactory.GetViewService(ctx);
			QueryBuilderParemeter queryPara = new QueryBuilderParemeter()
			{
				FormId = "KDS_RptItemData",
				FilterClauseWihtKey = string.Format("FITEMDATATYPEID=1 AND FFORBIDSTATUS = 'A' AND FRPTTYPE={0} AND FSCOPETYPEID={1} AND FSCOPEID={2} AND FITEMFORMULATYPE='0'", 16, scopeTypeId, scopeId)
			};
			// Rows come through LoadFromCache, so the result depends on the view service cache for
			// this type and filter.
			var dyItemData = viewService.LoadFromCache(ctx, itemDataType, queryPara);
			return dyItemData;
        }			
		#endregion

		/// <summary>
		/// Saves one item data row per entry in dctReportItems and returns the same objects that
		/// were saved. Output-style reports always get newly built rows. Other reports reuse a
		/// matching existing row through TryUpdateItemData and fall back to BuildItemData.
		/// </summary>
		private List<DynamicObject> SaveRptItemData(Context ctx, KDSContext kdsContext, EKDReport report, Dictionary<string, EKDItem> dctReportItems, List<object> lstUpdateItemIds,
			Dictionary<string, string> dctDeleItemInRptIds, Dictionary<string, long> dctDeleteItemIds, Dictionary<string, long> dctDeleteItemDataTypeIds, Dictionary<string, decimal> dctDeleteItemInRptAmount,
			string strRptTilte, FormMetadata metaItemData, DynamicObjectType dyItemInRptDataType)
		{
			DynamicObjectType dyItemDataType = metaItemData.BusinessInfo.GetDynamicObjectType();

			IViewService viewService = ServiceFactory.GetViewService(ctx);

			DataTable dtItemInRpt = new DataTable();

			// Report status is queried only when some deleted items point at reports; otherwise
			// dtItemInRpt stays an empty table with no columns.
			if(dctDeleItemInRptIds.Values.Count > 0)
            {
				string sql = "";
                // The distinct report ids are passed as a table-valued parameter;
                // GetSqlWithCardinality yields the table expression joined here as B.
                string[] strReportIds = dctDeleItemInRptIds.Values.Distinct().ToArray();
                string ParameterList = StringUtils.GetSqlWithCardinality(strReportIds.Length, "@FID", 3, true);

				// Only the CR subsystem reads a real status from its report info table; other
				// subsystems get the constant status 'A' for every report found.
				if (kdsContext.SubSystemName == "CR")
				{
					sql = string.Format(@"SELECT DISTINCT A.FRPTID,A.FREPORTSTATUS FROM T_CR_RPTREPORTINFO A INNER JOIN {0} B ON A.FRPTID=B.FID",  ParameterList);
				}
				else
				{
					sql = string.Format(@"SELECT DISTINCT A.FRPTID,'A' AS FREPORTSTATUS FROM T_KDS_RPT A INNER JOIN {0} B ON A.FRPTID=B.FID", ParameterList);
				}
				SqlParam sqlParam = new SqlParam("@FID", KDDbType.udt_nvarchartable, strReportIds);
				dtItemInRpt = DBUtils.ExecuteDataSet(ctx, sql, sqlParam).Tables[0];
			}

			// The report's unshared item data and its links are removed before existing data is
			// loaded, so rows deleted here can no longer be found in lstUpdateItemIds and become
			// new rows instead.
			DeleteUnSharedItemData(ctx, dyItemDataType, dyItemInRptDataType, report.FRptID.ToString());

			DynamicObject[] dyExistItemData = viewService.Load(ctx, lstUpdateItemIds.ToArray(), dyItemDataType);
			Dictionary<string, DynamicObject> dctExistItemData = new Dictionary<string, DynamicObject>(dyExistItemData.Length);
			foreach (var itemData in dyExistItemData)
			{
				var rptItem = itemData["RptItemID"] as DynamicObject;
				var itemDataType = itemData["ItemDataTypeID"] as DynamicObject;
				//需注意区分不同公式的数据（无关联、关联1、关联2）
				string strKey = string.Format("{0}_{1}{2}{3}{4}{5}{6}", Convert.ToString(rptItem["Number"]).ToUpperInvariant(),
					Convert.ToString(itemDataType["Number"]).ToUpperInvariant(), itemData["Year"], itemData["Period"], itemData["ItemFormulaType"]
					, itemData["RptDimension"]??"",itemData["CurrencyId_Id"]);
				// When two loaded rows give the same key, the later one replaces the earlier one
				// in the dictionary.
				dctExistItemData[strKey] = itemData;
			}

			//查出数据ID的集合
			DynamicObjectCollection dyItemInRptDataIdCollection;
			// Ids are converted to long and de-duplicated; an empty list skips the query and uses
			// an empty collection, so no zero-length parameter table is built.
			long[] lstItemDataId = lstUpdateItemIds.Select(item => Convert.ToInt64(item)).Distinct().ToArray();
			if (lstItemDataId.Length == 0)
			{
				dyItemInRptDataIdCollection = new DynamicObjectCollection(dyItemInRptDataType, null);
			}
			else
			{
				//动态参数化的解决方案
				string strItemDataIds = StringUtils.GetSqlWithCardinality(lstItemDataId.Length, "@FID", 1, true);
				QueryService queryService = new QueryService();
				QueryBuilderParemeter cpQueryPara = new QueryBuilderParemeter();
				cpQueryPara.FormId = "KDS_ItemInRpt";
				cpQueryPara.SelectItems = SelectorItemInfo.CreateItems("FID");
				// The link form is inner-joined on FItemDataID to the temporary id table, which
				// returns only links whose item data id was passed in.
				cpQueryPara.ExtJoinTables.Add(new ExtJoinTableDescription()
				{
					FieldName = "FId",
					JoinOption = QueryBuilderParemeter.JoinOption.InnerJoin,
					ScourceKey = "FItemDataID",
					TableName = strItemDataIds,
					TableNameAs = "Tmp"
				});
				List<SqlParam> paames = new List<SqlParam>();
				paames.Add(new SqlParam("@FID", KDDbType.udt_inttable, lstItemDataId));
				dyItemInRptDataIdCollection = queryService.GetDynamicObjectCollection(ctx, cpQueryPara, paames);
			}
			// Maps each item data id to the set of report ids linking to it; the HashSet drops
			// repeated links to the same report.
			Dictionary<long, HashSet<string>> dyItemInRptMapping = new Dictionary<long, HashSet<string>>();


			if (dyItemInRptDataIdCollection.Count > 0)
			{
				// The query above returned only FIDs, so the full link objects are loaded by those
				// ids to read their item data and report references.
				DynamicObject[] dySaveIItemInRptDataId = viewService.Load(ctx, dyItemInRptDataIdCollection.Select(dy => dy["FID"]).ToArray(), dyItemInRptDataType);
				foreach (DynamicObject dy in dySaveIItemInRptDataId)
				{
					//key=datatId,value=reportid
					long itemDataId = Convert.ToInt64(dy["ItemDataId_Id"]);
					string reportId = dy["RptId"].ToString();
					if (dyItemInRptMapping.ContainsKey(itemDataId))
					{
						dyItemInRptMapping[itemDataId].Add(reportId);
					}
					else
					{
						dyItemInRptMapping[itemDataId] = new HashSet<string>()
						{
							reportId
						};
					}
				}
			}


			//保存的时候要区分一下是否已删除
			List<DynamicObject> lstSaveItemData = new List<DynamicObject>();
            DynamicObject current = null;
            // Exactly one row per report item is added, whether it was reused or newly built.
            foreach (var item in dctReportItems)
			{
				//目标格式数据，按行取出后置空行
				if (report.FRptStyleType == enuRptStyleType.OutPut)
				{
					current = BuildItemData(dyItemDataType, strRptTilte, report, item, dctDeleItemInRptIds, dctDeleteItemIds, dctDeleteItemDataTypeIds, dtItemInRpt, dctDeleteItemInRptAmount);
				}
                else if(!this.TryUpdateItemData(item, dctExistItemData,dyItemInRptMapping, report,dctDeleItemInRptIds,dctDeleteItemIds,dctDeleteItemDataTypeIds,dtItemInRpt, dctDeleteItemInRptAmount, out current))
				{
					current = BuildItemData(dyItemDataType, strRptTilte,report, item, dctDeleItemInRptIds, dctDeleteItemIds, dctDeleteItemDataTypeIds, dtItemInRpt, dctDeleteItemInRptAmount);
				}
				lstSaveItemData.Add(current);
			}
			
			var saveService= new SaveService();
			var operateOption = OperateOption.Create();
			// The BulkCopy variable is set on the operate option before the whole list is saved in
			// a single call.
			operateOption.SetVariableValue("BulkCopy", true);
			saveService.Save(ctx, metaItemData.BusinessInfo, lstSaveItemData.ToArray(),operateOption);
			return lstSaveItemData;
		}

		/// <summary>
		/// 删除非共享的数据
		/// </summary>
		/// <param name="ctx"></param>
		/// <param name="dyItemDataType"></param>
		/// <param name="dyItemInRptDataType"></param>
		/// <param name="strRptId"></param>
		private void DeleteUnSharedItemData(Context ctx,DynamicObjectType dyItemDataType, DynamicObjectType dyItemInRptDataType, string strRptId)
        {
			// The report id is bound once as an ANSI string parameter and shared by both delete
			// statements.
			SqlParam sqlParam = new SqlParam("@RptId", KDDbType.AnsiString, strRptId);
			// Link rows are deleted first, because their EXISTS test reads the unshared item data
			// rows that the second statement removes; in the other order the links would no longer
			// match and would stay behind.
			string sqlItemInRpt = string.Format(@"delete {0} where exists(select FItemDataID from {1} B where B.FRptId=@RptId And B.FShared='0' And B.FItemDataID=T_KDS_ItemInRpt.FItemDataID)", "T_KDS_ItemInRpt", "t_Kds_RptItemData");
			string sqlItemData = string.Format(@"delete {0} where FRptId=@RptId And FShared='0'", "t_Kds_RptItemData");

			// Required joins any ambient transaction, so both deletes commit or roll back together
			// with the caller; Complete must run before the scope is disposed.
			using (var tran = new KDTransactionScope(TransactionScopeOption.Required))
			{
				DBUtils.Execute(ctx, sqlItemInRpt, sqlParam);
				DBUtils.Execute(ctx, sqlItemData, sqlParam);
				tran.Complete();
			}
		}
        /// <summary>
        /// 建立指标数据和报表的关系
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="report"></param>
        /// <param name="dctReportItems"></param>
        /// <param name="dySavedItemData"></param>
        private List<DynamicObject> BuildItemInRptRelation(Context ctx, EKDReport report, Dictionary<string, EKDItem> dctReportItems, List<DynamicObject> dySavedItemData)
        {
			MetaDataService metaDataService = new MetaDataService();
			FormMetadata metaItemInRpt = (FormMetadata)metaDataService.Load(ctx, "KDS_ItemInRpt", true);
			DynamicObjectType dyItemInRptDataType = metaItemInRpt.BusinessInfo.GetDynamicObjectType();

			IViewService viewService = ServiceFactory.GetViewService(ctx);

			// The report id is placed inside quotes in the OQL filter to load the item data ids
			// already linked to this report.
			var dyItemInRpts = viewService.Load(ctx, "KDS_ItemInRpt", SelectorItemInfo.CreateItems("FItemDataID"), OQLFilter.CreateHeadEntityFilter(string.Format(" FRptID = '{0}'", report.FRptID))); ;

			// Linked ids are compared as strings, so each saved row's Id is also converted to
			// string before the lookup.
			string[] strItemInRpts = dyItemInRpts.Select(dy=> dy["ItemDataID_Id"].ToString()).ToArray();
			List<DynamicObject> itemInRptList = new List<DynamicObject>();
			DynamicObject dynamicObject = null;
			foreach (var item in dySavedItemData)
            {
				// Rows already linked to the report are skipped, so calling this again for the
				// same rows adds no duplicate links; the returned objects are not saved here.
				if(!strItemInRpts.Contains(item["Id"].ToString()))
                {
					dynamicObject = new DynamicObject(dyItemInRptDataType);
					dynamicObject["ItemDataID_Id"] = item["Id"];
					dynamicObject["RptID"] = report.FRptID.ToString();
					itemInRptList.Add(dynamicObject);
				}
            }
			return itemInRptList;
		}

		/// <summary>
		/// 更新报表维度
		/// </summary>
		/// <param name="ctx"></param>
		/// <param name="report"></param>
		/// <param name="dctReportItems"></param>
		private void UpdateReportDimension(Context ctx, EKDReport report, Dictionary<string, EKDItem> dctReportItems)
		{
			// The in-memory tables carry the database table names because BulkInserts writes each
			// DataTable into the table of the same name.
			DataTable dtRptDimensionData = new DataTable("T_KDS_RPTDIMENSIONDATA");
			dtRptDimensionData.Columns.Add(new DataColumn("FDIMENSIONKEY", typeof(string)));
			dtRptDimensionData.Columns.Add(new DataColumn("FDIMENSIONIDS", typeof(string)));

			DataTable dtRptDimensionEntry = new DataTable("T_KDS_RPTDIMENSIONENTRY");
			dtRptDimensionEntry.Columns.Add(new DataColumn("FDIMENSIONKEY", typeof(string)));
			dtRptDimensionEntry.Columns.Add(new DataColumn("FDIMENSIONID", typeof(long)));
			dtRptDimensionEntry.Columns.Add(new DataColumn("FDIMENSIONDATAID", typeof(string)));
			dtRptDimensionEntry.Columns.Add(new DataColumn("FDIMENSIONDATANUMBER", typeof(string)));
			dtRptDimensionEntry.Columns.Add(new DataColumn("FDIMENSIONDATANAME", typeof(string)));

			List<string> lstDemensions = new List<string>();
			Dictionary<string, string> demensions = new Dictionary<string, string>();
			foreach (var item in dctReportItems)
			{
				//防止重复插入
				if (!demensions.ContainsValue(item.Value.FRptDimension)
					&& !ObjectUtils.IsNullOrEmptyOrWhiteSpace(item.Value.FRptDimension)
					&& !ObjectUtils.IsNullOrEmptyOrWhiteSpace(item.Value.FRptDimensionIds))
                {
					lstDemensions.Add(item.Value.FRptDimension);
					var dr = dtRptDimensionData.NewRow();
					dr["FDIMENSIONKEY"] = item.Value.FRptDimension;
					dr["FDIMENSIONIDS"] = item.Value.FRptDimensionIds;
					dtRptDimensionData.Rows.Add(dr);

					// Empty entries are dropped from the id list, but the value lists are split as
					// they are and indexed by the same position. Each value list therefore needs
					// at least as many entries as there are ids. For example, ids "1,2" with value
					// ids "10,20" give two entry rows.
					var dimensionIds = item.Value.FRptDimensionIds.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
					var dimensionValueIds = item.Value.FRptDimensionValueIds.Split(',');
					var dimensionValueNumbers = item.Value.FRptDimensionValueNumbers.Split(',');
					var dimensionValueNames = item.Value.FRptDimensionValueNames.Split(',');

					DataRow drDemension;
					for (int i = 0; i < dimensionIds.Length; i++)
					{
						drDemension = dtRptDimensionEntry.NewRow();
						drDemension["FDIMENSIONKEY"] = item.Value.FRptDimension;
						drDemension["FDIMENSIONID"] = dimensionIds[i];
						drDemension["FDIMENSIONDATAID"] = dimensionValueIds[i];
						drDemension["FDIMENSIONDATANUMBER"] = dimensionValueNumbers[i];
						drDemension["FDIMENSIONDATANAME"] = dimensionValueNames[i];
						dtRptDimensionEntry.Rows.Add(drDemension);
					}

					demensions.Add(item.Value.FRptDimension, item.Value.FRptDimension);
				}
			}

			//delete old demensions
            int batchSize = 5000;
            // Keys are grouped 5000 per batch so that each IN list stays bounded.
            List<List<string>> splitlist = CommonFunction.Split<string>(lstDemensions, batchSize);
            List<string> sqlDelete = new List<string>();

            foreach (var list in splitlist)
            {
                // Single quotes are doubled because the keys are written as SQL string literals.
                string[] escapedKeys = list.Select(key => key.Replace("'", "''")).ToArray();
                sqlDelete.Add(string.Format("DELETE FROM T_KDS_RptDimensionData WHERE FDimensionKey IN ('{0}')", string.Join("','", escapedKeys)));
                sqlDelete.Add(string.Format("DELETE FROM T_KDS_RptDimensionEntry WHERE FDimensionKey IN ('{0}')", string.Join("','", escapedKeys)));
            }

            // RequiresNew runs the deletes and inserts in their own transaction, independent of
            // the caller's. They commit together only when Complete is reached, and otherwise are
            // rolled back on Dispose.
            var tran = new KDTransactionScope(TransactionScopeOption.RequiresNew);
            {
                try
                {
                    var option = OperateOption.Create();
                    DBUtils.ExecuteBatch(ctx, sqlDelete, DataManagerUtils.GetBatchSize(option));
                    // Each table is bulk-inserted only when it has rows, while the deletes run
                    // whatever was collected.
                    if (dtRptDimensionData.Rows.Count > 0)
					{
						DBUtils.BulkInserts(ctx, dtRptDimensionData);
					}
					if (dtRptDimensionEntry.Rows.Count > 0)
					{
						DBUtils.BulkInserts(ctx, dtRptDimensionEntry);
					}
					tran.Complete();
				}
				finally
				{
					if (tran != null) tran.Dispose();
				}
			}
		}

		/// <summary>
		/// 构建更正分录
		/// </summary>
		/// <param name="ctx"></param>
		/// <param name="isNew"></param>
		/// <param name="report"></param>
		/// <param name="workBookExtProperty"></param>
		/// <returns></returns>
		private DynamicObject BuildAdjustEntryInRpt(Context ctx,bool isNew, EKDReport report,WorkBookExtProperty workBookExtProperty)
		{			
			// Returns null for new reports, for report types not in ReportTypeCanHaveAdjustEntry,
			// and when recalculation has not set new adjust entries.
			if(!(!isNew && ReportTypeCanHaveAdjustEntry.Contains(report.FRptType) && workBookExtProperty.HasSetNewAdjustEntryByRecalItem))
			{
				return null;
			}
			//先删除旧更正项
			DeleteAdjustEntryInRpt(ctx, $"'{report.FRptID}'");
			
			MetaDataService metaDataService = new MetaDataService();
			FormMetadata metaAdjustEntryInRpt = (FormMetadata)metaDataService.Load(ctx, "CR_AdjustEntryInRpt", true);
			DynamicObjectType adjustEntryInRptType = metaAdjustEntryInRpt.BusinessInfo.GetDynamicObjectType();
			DynamicObject dyAdjustEntryInRpt = new DynamicObject(adjustEntryInRptType);
			dyAdjustEntryInRpt["RptId_Id"] = report.FRptID.ToString();
			
			// The entry entity is taken by position, Entrys[1], so this depends on the form's
			// entity order.
			var tranFormEntry = metaAdjustEntryInRpt.BusinessInfo.Entrys[1];
			var dycAdjustEntry = dyAdjustEntryInRpt["CR_AdjustEntryInRptEntry"] as DynamicObjectCollection;
			if(dycAdjustEntry == null)
			{
				return null;
			}
			dycAdjustEntry.Clear();
			
			var newAdjustEntryCol = workBookExtProperty.NewAdjustEntryInRpt;

			// A null or empty set of new adjust entries also gives null, even though the old
			// entries were already deleted.
			if(!(newAdjustEntryCol != null && newAdjustEntryCol.Count >= 1))
			{
				return null;
			}

			DynamicObject baseDynamicObject;
			
			foreach(var adjustEntry in newAdjustEntryCol)
			{
				//数据集
				baseDynamicObject = new DynamicObject(tranFormEntry.DynamicObjectType);
				baseDynamicObject["RptItemId_Id"] = adjustEntry.RptItemId;
				baseDynamicObject["ItemDataTypeId_Id"] = adjustEntry.ItemDataTypeId;
				baseDynamicObject["TotalAmount"] = adjustEntry.TotalAdjustAmount;
				dycAdjustEntry.Add(baseDynamicObject);
			}
			// The header and its entries are returned unsaved.
			return dyAdjustEntryInRpt;
		}

		
	   /// <summary>
	   /// 构建手工调报表
	   /// </summary>
	   /// <param name="ctx"></param>
	   /// <param name="kdsContext"></param>
	   /// <param name="report"></param>
	   /// <param name="isNew"></param>
	   /// <param name="workBookExtProperty"></param>
	   /// <returns></returns>
	   private DynamicObject BuildManualAdjustEntryInRpt(Context ctx, KDSContext kdsContext, CREKDReport report, bool isNew, WorkBookExtProperty workBookExtProperty)
		{
			// NeedSaveManualAdjust defaults to false when the custom parameter is missing.
			bool duePeriodSave = false;
			if(kdsContext.CustomParams.ContainsKey("NeedSaveManualAdjust"))
			{
				duePeriodSave = Convert.ToBoolean(kdsContext.CustomParams["NeedSaveManualAdjust"]);
			}


			// Only an existing ExtendRpt report with the flag set can produce a manual adjust
			// object; every other case returns null.
			if(!(!isNew && duePeriodSave && report.FRptType == enuReportType.ExtendRpt))
			{
				return null;
			}

			var manualAdjustCol = workBookExtProperty.ManualAdjustEntryCollection;
			if(!(manualAdjustCol != null && manualAdjustCol.Count >= 1))
			{
				return null;
			}

			MetaDataService metaDataService = new MetaDataService();
			FormMetadata metaManualAdjust = (FormMetadata)metaDataService.Load(ctx, "CR_ManualAdjust", true);
			DynamicObjectType manualAdjustType = metaManualAdjust.BusinessInfo.GetDynamicObjectType();
			DynamicObject dyManualAdjust = new DynamicObject(manualAdjustType);

			dyManualAdjust["ScopeTypeID_Id"] = report.FScopeTypeId;
			dyManualAdjust["ScopeID_Id"] = report.FScopeId;
			// Currency unit and currency come from the first sheet, so the report must have at
			// least one sheet.
			dyManualAdjust["CurrUnitID_Id"] = report.Sheets[0].FCurrUnit;
			dyManualAdjust["CurrencyID_Id"] = report.Sheets[0].FCurrencyID;
			dyManualAdjust["CycleId"] = (int)report.FCycleID;
			dyManualAdjust["Year"] =report.FYear;
			dyManualAdjust["Period"] = report.FPeriod;
			dyManualAdjust["CompanyID_Id"] = report.FOrgId;
			dyManualAdjust["RptID"] = report.FRptID.ToString();
			
			var dycManualAdjust = dyManualAdjust["CR_ManualAdjustEntry"] as DynamicObjectCollection;
			if(dycManualAdjust == null)
			{
				return null;
			}

			// The entry rows are filled from the manual adjust collection by
			// BuildManualAdjustItemData, and the object is returned unsaved.
			BuildManualAdjustItemData(ctx, dycManualAdjust, manualAdjustCol);
			return dyManualAdjust;
		}
    }
}
