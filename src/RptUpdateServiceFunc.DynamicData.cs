/*
 * Removes the rows tied to reports or sheets, builds the per-sheet dynamic data records from a
 * saved report workbook, and records which users have a report open. Most delete helpers take a
 * ready-made, comma-separated list of quoted IDs and place it inside an IN (...) clause. For each
 * header/entry table pair they delete the entry rows first, then the headers. The build path goes
 * from the report's XML blob to sheet views, then to range schemes, then to one entry per
 * qualifying column or row, and the result is saved through the CR_DynamicRptData form. The
 * open-mode methods share the _syncOpenMode lock and ExistsOpenMutex, and treat a return of 0 as
 * "no other user holds the report".
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using FarPoint.Win.Spread;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.ControlElement;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.JSON;
using Kingdee.BOS.KDSReportCommon;
using Kingdee.BOS.KDSReportEntity.Entity;
using Kingdee.BOS.KDSReportEntity.Model;
using Kingdee.BOS.KDSReportEntity.Util;
using Kingdee.BOS.Log;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;

namespace Kingdee.BOS.App.KDSService
{
    public abstract partial class RptUpdateServiceFunc
    {
        #region 删除相关
        /// <summary>
        /// 删除合并调整数（原始数据）
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="strWhere"></param>
        protected virtual void DeleteCRSingleAdjust(Context ctx, string strWhere)
        {
            // Uses the shared two-step delete with the single-adjustment header table, its key
            // FSINGLEADJID and its entry table; strWhere must already be a list of quoted report
            // IDs.
            this.DeleteAdjust(ctx, "T_CR_CRSINGLEADJ", "FSINGLEADJID",
                "T_CR_CRSINGLEADJENTRY", strWhere);
        }

        /// <summary>
        /// 删除合并调整数
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="strWhere"></param>
        protected virtual void DeleteManualAdjust(Context ctx, string strWhere)
        {
            // Same two-step delete as above, but for manual adjustments, where header and entry
            // are linked by FID.
            this.DeleteAdjust(ctx, "T_CR_ManualAdjust", "FID",
                "T_CR_ManualAdjustEntry", strWhere);
        }

        /// <summary>
        /// Deletes entry rows whose header belongs to the given reports, then the headers. Entries
        /// must go first, because they are found only through the header's FRptId; if the headers
        /// were deleted first, their entries could no longer be matched and would stay behind.
        /// </summary>
        private void DeleteAdjust(Context ctx, string strAdjTableName, string strAdjTablePKName, string strAdjEntryTableName,
        string strWhere)
        {
            StringBuilder strSql = new StringBuilder();
            // SQL Server accepts DELETE alias FROM ... INNER JOIN, so the entry rows are matched
            // by a join; other databases get a correlated EXISTS on the same key and report
            // filter.
            if (ctx.DatabaseType == DatabaseType.MsSqlServer)
            {
                strSql.AppendFormat(@"Delete ccsae From {0} ccsa ", strAdjTableName);
                strSql.AppendFormat(@" Inner Join {0} ccsae On ccsa.{1} = ccsae.{1} ", strAdjEntryTableName,
                    strAdjTablePKName);
                // With strWhere = "'a','b'" this yields Where ccsa.FRptId In ( 'a','b' ), which
                // limits the join to those reports' headers.
                strSql.AppendFormat(@" Where ccsa.FRptId In ( {0} ) ", strWhere);
            }
            else
            {
                strSql.AppendFormat(@"Delete  From {0} Where Exists ( ", strAdjEntryTableName);
                // The subquery refers to the outer entry table by its full name, because the
                // EXISTS form uses no aliases.
                strSql.AppendFormat(@" Select 1 From {0} Where  {1}.{2} = {0}.{2} ", strAdjTableName,
                    strAdjEntryTableName, strAdjTablePKName);
                strSql.AppendFormat(@"  And {0}.FRptID In ( {1} ) ) ", strAdjTableName, strWhere);
            }
            // This first statement removes only entry rows; the header rows are still present and
            // are removed below.
            DBUtils.Execute(ctx, strSql.ToString());
            strSql.Clear();
            // The headers are deleted last, once no statement still needs them to locate entries.
            strSql.AppendFormat(@"Delete From {0} Where FRptID In({1}) ", strAdjTableName, strWhere);
            DBUtils.Execute(ctx, strSql.ToString());
        }



        /// <summary>
        /// 删除分录调整数明细
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="strWhere"></param>
        protected virtual void DeleteAdjustEntryInRpt(Context ctx, string strWhere)
        {
            // Same entry-then-header order as DeleteAdjust, with the table names fixed and FId as
            // the link column.
            StringBuilder strSql = new StringBuilder();
            // The join form is chosen for SQL Server, and the EXISTS form for every other database
            // type.
            if (ctx.DatabaseType == DatabaseType.MsSqlServer)
            {
                strSql.AppendLine(string.Format(@"Delete caeire From T_CR_AdjustEntryInRptEntry caeire "));
                strSql.AppendLine(string.Format(@" Inner Join T_CR_AdjustEntryInRpt caeir On caeire.FId = caeir.FId "));
                strSql.AppendLine(string.Format(@" Where caeir.FRptId In ( {0} ) ", strWhere));
            }
            else
            {
                strSql.AppendLine(string.Format(@"Delete  From T_CR_AdjustEntryInRptEntry Where Exists ( "));
                strSql.AppendLine(string.Format(" Select 1 From T_CR_AdjustEntryInRpt Where  T_CR_AdjustEntryInRptEntry.FId = T_CR_AdjustEntryInRpt.FId "));
                strSql.AppendLine(string.Format("  And T_CR_AdjustEntryInRpt.FRptID In ( {0} ) ) ", strWhere));
            }
            // This clears the entry rows while T_CR_AdjustEntryInRpt still holds the FRptID needed
            // to find them.
            DBUtils.Execute(ctx, strSql.ToString());
            strSql.Clear();
            strSql.AppendLine(string.Format(@"Delete From T_CR_AdjustEntryInRpt Where FRptID In({0}) ", strWhere));
            DBUtils.Execute(ctx, strSql.ToString());
        }

        /// <summary>
        /// 删除抽样取数
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="strWhere"></param>
        protected virtual void DeleteItemInSample(Context ctx, string strWhere)
        {
            // Same two-step pattern for sampling data: entries in t_Kds_ItemInSampleEntry are
            // matched to their headers by FId.
            StringBuilder strSql = new StringBuilder();
            if (ctx.DatabaseType == DatabaseType.MsSqlServer)
            {
                strSql.AppendLine(string.Format(@"Delete ride From t_Kds_ItemInSampleEntry ride "));
                strSql.AppendLine(string.Format(@" Inner Join t_Kds_ItemInSample rid On ride.FId = rid.FId "));
                strSql.AppendLine(string.Format(@" Where rid.FRptId In ( {0} ) ", strWhere));
            }
            else
            {
                strSql.AppendLine(string.Format(@"Delete  From t_Kds_ItemInSampleEntry Where Exists ( "));
                strSql.AppendLine(string.Format(" Select 1 From t_Kds_ItemInSample Where  t_Kds_ItemInSampleEntry.FId = t_Kds_ItemInSample.FId "));
                strSql.AppendLine(string.Format("  And t_Kds_ItemInSample.FRptID In ( {0} ) ) ", strWhere));
            }
            // The entries go before the headers so that the FRptID filter on the header can still
            // reach them.
            DBUtils.Execute(ctx, strSql.ToString());
            strSql.Clear();
            strSql.AppendLine(string.Format(@"Delete From t_Kds_ItemInSample Where FRptID In({0}) ", strWhere));
            DBUtils.Execute(ctx, strSql.ToString());
        }

        /// <summary>
        /// 删除报表关系
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="strWhere"></param>
        protected virtual void DeleteRptInRealtion(Context ctx, string strWhere)
        {
            // DeleteInRelation appends this text straight after the table name, so the fragment
            // has to carry its own "Where" and the table-qualified column.
            var strSql = string.Format(" Where t_kds_rptVerifyFunc.FRptId In ({0});", strWhere);
            this.DeleteInRelation(ctx, strSql);
        }

        /// <summary>
        /// 删除底稿关系
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="sheetIds"></param>
        public virtual void DeleteSheetsInRelation(Context ctx, Guid[] sheetIds)
        {
            // Each Guid is wrapped in single quotes so that it can sit inside the string-based IN
            // list built by the overload below.
            var strlistSheetId = new List<string>();
            foreach (var sheetid in sheetIds)
            {
                strlistSheetId.Add(string.Format("'{0}'", sheetid));
            }
            // For two IDs the result is "'id1' , 'id2'", which becomes In ('id1' , 'id2').
            var strSheetIds = string.Join(" , ", strlistSheetId);
            this.DeleteSheetsInRelation(ctx, strSheetIds);
        }

        /// <summary>
        /// 删除底稿关系
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="strWhere"></param>
        protected virtual void DeleteSheetsInRelation(Context ctx, string strWhere)
        {
            // Same as the report variant, but it matches the sheet column FSheetId instead of
            // FRptId.
            var strSql = string.Format(" Where t_kds_rptVerifyFunc.FSheetId In ({0});", strWhere);
            this.DeleteInRelation(ctx, strSql);
        }
        /// <summary>
        /// 按条件删除校验公式关系
        /// </summary>
        protected virtual void DeleteInRelation(Context ctx, string strWhere)
        {
            // strWhere is expected to be a complete clause that begins with "Where"; the callers
            // also end it with a semicolon.
            var strSql = new StringBuilder();

            strSql.AppendLine(" Delete From  t_kds_rptVerifyFunc ");
            strSql.AppendLine(strWhere);
            DBUtils.Execute(ctx, strSql.ToString());
        }
        /// <summary>
        /// 删除打印设置
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="sheetId"></param>
        public virtual void DeletePageSetting(Context ctx, string sheetId)
        {
            // Print settings are user-parameter rows stored under the fixed key KDS_PrintInfo,
            // with the sheet ID as the parameter object. Unlike the other deletes here, the values
            // are bound as parameters.
            var sql = "DELETE FROM T_BAS_USERPARAMETER WHERE FKEY=@FKEY AND FPARAMETEROBJID=@FPARAMETEROBJID";
            var ps = new List<SqlParam>
                        {
                            new SqlParam("@FKEY",KDDbType.AnsiString, "KDS_PrintInfo"),
                            new SqlParam("@FPARAMETEROBJID", KDDbType.AnsiString, sheetId)
                        };
            DBUtils.Execute(ctx, sql, ps);
        }

        /// <summary>
        /// 删除保留小数配置
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="rptIds"></param>
        protected virtual void DeleteRoundSetting(Context ctx, string rptIds)
        {
            // Removes the rounding (decimal places) rows for every report ID in rptIds; the list
            // is placed in the IN clause as given.
            string sql = string.Format("DELETE T_KDS_ROUNDBALSETTING WHERE FREPORTID IN ({0})", rptIds);
            DBUtils.Execute(ctx, sql);
        }

        /// <summary>
        /// 删除动态报表数据
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="rptIds"></param>
        protected virtual void DeleteDynamicData(Context ctx, string rptIds)
        {
            // Dynamic report data is removed through the form's delete service rather than by
            // direct SQL. The query below first collects the primary keys of the rows to remove.
            IQueryService service = ServiceFactory.GetService<IQueryService>(ctx);

            DynamicObjectCollection objs = service.GetDynamicObjectCollection(ctx, new QueryBuilderParemeter()
            {
                FormId = "CR_DynamicRptData",
                FilterClauseWihtKey = string.Format("FRptID in ({0})", rptIds),
                SelectItems = SelectorItemInfo.CreateItems("FID")
            });
            // The delete service is called only when at least one FID was found, so an empty match
            // does nothing.
            if (objs.Count > 0)
            {
                IDeleteService deleteService = ServiceFactory.GetDeleteService(ctx);
                _ = deleteService.Delete(ctx, "CR_DynamicRptData",
                        objs.Select(p => p["FID"]).ToArray());
            }
        }

        /// <summary>
        /// Loads the CR_DynamicRptData form metadata, builds one data object per sheet that
        /// qualifies, and saves them all in a single call with the BulkCopy option set on the
        /// operation.
        /// </summary>
        private void BuildDynamicRptDataAndSave(Context ctx, EKDReport report)
        {
            // 生成要保存的合并数据
            Kingdee.BOS.App.Core.MetaDataService metaService = new Kingdee.BOS.App.Core.MetaDataService();
            FormMetadata dyFormMetadata =
                (FormMetadata)(metaService.Load(ctx, "CR_DynamicRptData", true));
            BusinessInfo dyRptDataBusinessInfo = dyFormMetadata.BusinessInfo;
            List<DynamicObject> list = GetDynamicDataFromRpt(ctx, report, dyRptDataBusinessInfo);

            // 执行保存
            Kingdee.BOS.App.Core.SaveService saveService = new Kingdee.BOS.App.Core.SaveService();
            OperateOption option = OperateOption.Create();
            option.SetVariableValue("BulkCopy", true);
            // The list may be empty when no sheet carries dynamic range schemes; it is still
            // passed to Save as an empty array.
            saveService.Save(ctx, dyRptDataBusinessInfo, list.ToArray(), option);
        }

        /// <summary>
        /// Parses report.Blob as an XML workbook and converts each sheet view into one
        /// CR_DynamicRptData header object, using the entry and sub-entry types taken from the form
        /// metadata.
        /// </summary>
        private List<DynamicObject> GetDynamicDataFromRpt(Context ctx, EKDReport report, BusinessInfo dyRptDataBusinessInfo)
        {
            byte[] blob = report.Blob;
            MemoryStream stream = new MemoryStream(blob);
            XmlDocument doc = new XmlDocument();

            // A null resolver stops XmlDocument from fetching external DTDs or entities while it
            // loads the blob.
            doc.XmlResolver = null;

            doc.Load(stream);
            // 每张底稿
            var sheetses = new Dictionary<int, SheetView>();
            // The empty dictionary created above is replaced at once by the parsed sheet views,
            // which are keyed by an int index.
            sheetses = new Xml2Sheet().GetSheetViews(doc);

            // 动态类型
            DynamicObjectType dynamicObjectType = dyRptDataBusinessInfo.GetDynamicObjectType();
            // These are the types for FDynamicEntity (one row per data line) and its two
            // sub-entries: dimension values and item values.
            DynamicObjectType entryDynType = dyRptDataBusinessInfo.GetEntryEntity("FDynamicEntity").DynamicObjectType;
            DynamicObjectType dimDynType = dyRptDataBusinessInfo.GetEntryEntity("FDimeDataSubEntity").DynamicObjectType;
            DynamicObjectType itemDynType = dyRptDataBusinessInfo.GetEntryEntity("FItemDataSubEntity").DynamicObjectType;

            List<DynamicObject> dyData = new List<DynamicObject>();
            // 底稿中抽取动态数据
            foreach (var sheetView in sheetses.Values)
            {
                DynamicObject sheetDyData = GetDynamicDataFromSheet(report, dynamicObjectType, entryDynType, dimDynType, itemDynType, sheetView);
                // Sheets whose Tag is missing or not a dictionary return null and are left out.
                if (sheetDyData != null)
                {
                    dyData.Add(sheetDyData);
                }
            }

            return dyData;
        }

        /// <summary>
        /// Builds the header object for one sheet, copying the report identity, period, currency
        /// and organization. It then appends the entries from every dynamic range scheme stored in
        /// the sheet's Tag dictionary.
        /// </summary>
        private DynamicObject GetDynamicDataFromSheet(EKDReport report, DynamicObjectType dyRptDataObjectType,
            DynamicObjectType entryDynType, DynamicObjectType dimensionDynType, DynamicObjectType itemDynType, SheetView sheetView)
        {
            if (sheetView.Tag == null)
            {
                return null;
            }
            // Only a Dictionary<string, object> Tag can carry range schemes; any other Tag type
            // makes the sheet contribute nothing.
            if (!(sheetView.Tag is Dictionary<string, object> sheetObj))
            {
                return null;
            }

            // The report's sheet is matched by name to the sheet view; FSheetID is then taken from
            // the match.
            EKDSheet sheet = report.Sheets.SingleOrDefault(s => s.FName == sheetView.SheetName);
            DynamicObject data = dyRptDataObjectType.CreateInstance() as DynamicObject;
            data["RptID_ID"] = report.FRptID.ToString();
            data["SheetID"] = sheet.FSheetID.ToString();
            data["Year"] = report.FYear;
            data["Period"] = report.FPeriod;
            data["CYCLEID"] = (int)report.FCycleID;
            data["RptType"] = (int)report.FRptType;
            data["CurrencyID_ID"] = report.FCurrencyID;
            data["CurrencyUnitID_ID"] = report.FCurrUnitID;
            // Scope type and scope are filled only for consolidation reports (CREKDReport); for
            // other reports those fields stay at their defaults.
            if (report is CREKDReport crEkdReport)
            {
                data["ScopeTypeId_ID"] = crEkdReport.FScopeTypeId;
                data["ScopeId_ID"] = crEkdReport.FScopeId;
            }

            data["CompanyID_ID"] = report.FOrgId;

            DynamicObjectCollection entry = data["CR_DynamicEntry"] as DynamicObjectCollection;
            // The entry collection is cleared so that the header holds only the entries added from
            // this sheet's ranges.
            entry.Clear();

            // 动态范围方案
            var dynamicRangeSchemeGroup = new Kingdee.BOS.KDSReportEntity.Model.KDDynamicRangeSchemeGroup();
            // With no DynamicRangeSchemes key, the empty group is used, so the header is still
            // returned, but without entries.
            if (sheetObj.ContainsKey("DynamicRangeSchemes"))
            {
                dynamicRangeSchemeGroup = sheetObj["DynamicRangeSchemes"] as Kingdee.BOS.KDSReportEntity.Model.KDDynamicRangeSchemeGroup;
            }

            // Entries from all schemes are appended in scheme order into the same entry
            // collection.
            foreach (var dynamicRange in dynamicRangeSchemeGroup)
            {
                var ranges = GetDynamicDataFromRange(entryDynType, dimensionDynType, itemDynType, sheetView, dynamicRange);
                foreach (var range in ranges)
                {
                    entry.Add(range);
                }
            }

            return data;
        }

        /// <summary>
        /// The scheme's direction chooses the reader; every value other than Vertical is read as
        /// horizontal.
        /// </summary>
        private List<DynamicObject> GetDynamicDataFromRange(DynamicObjectType entryDynType, DynamicObjectType dimensionDynType,
            DynamicObjectType itemDynType,SheetView sheetView, KDDynamicRangeScheme rangeScheme)
        {
            List<DynamicObject> list;
            if (rangeScheme.DataItemDirection == (int)FillDataDirectionEnum.Vertical)
            {
                list = this.GetDataFromVerticalRange(entryDynType, dimensionDynType, itemDynType, sheetView, rangeScheme);
            }
            else
            {
                // 横向
                list = this.GetDataFromHorizontalRange(entryDynType, dimensionDynType, itemDynType, sheetView, rangeScheme);
            }
            return list;
        }

        /// <summary>
        /// In a vertical range each column is one data line. Dimension and item positions are row
        /// offsets from StartRowIndex, and a column is kept only when it has a valid dimension and
        /// at least one numeric item.
        /// </summary>
        private List<DynamicObject> GetDataFromVerticalRange(DynamicObjectType entryDynType, DynamicObjectType dimensionDynType, DynamicObjectType itemDynType,
            SheetView sheetView, KDDynamicRangeScheme rangeScheme)
        {
            var list=new List<DynamicObject>();
            // The first column of the range is skipped, and the last is skipped too when the range
            // has a summary column. For example, with Start 2, End 6 and ExistsSummary set,
            // columns 3 to 5 are read.
            var fromcol = rangeScheme.StartColumnIndex + 1;
            var endCol = rangeScheme.ExistsSummary? rangeScheme.EndColumnIndex-1 : rangeScheme.EndColumnIndex;
            for (var col = fromcol; col <= endCol; col++)
            {
                var entryDynamicObject = entryDynType.CreateInstance() as DynamicObject;
                entryDynamicObject["ElimTypeID_ID"] = rangeScheme.EliminationTypeID;
                entryDynamicObject["TransTypeID_ID"] = rangeScheme.TransactionTypeID;
                DynamicObjectCollection dimeData =entryDynamicObject["CR_DynamicDimeData"]as DynamicObjectCollection;
                DynamicObjectCollection itemData=entryDynamicObject["CR_DynamicItemData"] as DynamicObjectCollection;
                var isVerticalHaveDimension = false;
                List<DynamicObject>  dimensionDynamicObjects =new List<DynamicObject>();
                foreach (var dimention in rangeScheme.Dimensions)
                {
                    int row = rangeScheme.StartRowIndex + dimention.RowRelativePosition;
                    var dimensionDynamicObject = dimensionDynType.CreateInstance() as DynamicObject;
                    dimensionDynamicObject["DimensionId_Id"] = dimention.DimensionId;
                    // The displayed cell value becomes the dimension name; the cell Tag is
                    // expected to hold JSON that may carry DimensionDataID.
                    dimensionDynamicObject["DimeName"] = sheetView.GetValue(row, col);
                    var dimensionDataID = "";
                    var tagObjStr = sheetView.GetTag(row, col) as string ?? "";
                    if (!string.IsNullOrWhiteSpace(tagObjStr))
                    {
                        var jsonObject = new JSONObject();
                        try
                        {
                            jsonObject = tagObjStr.ToJSONObject();
                        }
                        catch (Exception)
                        {
                            // When the Tag is not valid JSON, this dimension is skipped entirely:
                            // it is not added to the list and cannot mark the column as having a
                            // dimension.
                            continue;
                        }
                        if (jsonObject.ContainsKey("DimensionDataID"))
                        {
                            dimensionDataID = jsonObject["DimensionDataID"].ToString();
                        }
                        // DimeBaseID is set whenever the Tag is non-blank. It is an empty string
                        // when the JSON has no DimensionDataID key.
                        dimensionDynamicObject["DimeBaseID"] = dimensionDataID;
                    }

                    // One dimension with both a non-null name and a non-blank DimensionDataID is
                    // enough to treat the column as a real data line.
                    if (!isVerticalHaveDimension
                        && (dimensionDynamicObject["DimeName"] != null
                            && !string.IsNullOrWhiteSpace(dimensionDataID)))
                    {
                        isVerticalHaveDimension = true;
                    }

                    dimensionDynamicObjects.Add(dimensionDynamicObject);
                }

                // The dimension objects are collected first and attached only once the column
                // qualifies, so columns without a valid dimension add nothing.
                if (isVerticalHaveDimension)
                {
                    foreach (var d in dimensionDynamicObjects)
                    {
                        dimeData.Add(d);
                    }

                    var isVerticalHaveItem = false;
                    foreach (var item in rangeScheme.Items)
                    {
                        int row = rangeScheme.StartRowIndex + item.RowRelativePosition;
                        string tagObjStr = sheetView.GetTag(row, col) as string ?? "";
                        // Only cells whose Tag contains "Item(" are taken as item values; other
                        // cells in item rows are ignored.
                        if (!tagObjStr.Contains("Item("))
                        {
                            continue;
                        }

                        var value = sheetView.GetValue(row, col);
                        // Null or non-numeric values are skipped, so text placeholders never reach
                        // ItemValue and do not count towards keeping the column.
                        if(value==null||!value.ToString().IsNumeric())
                        {
                            continue;
                        }
                        isVerticalHaveItem = true;
                        var itemDynamicObject = itemDynType.CreateInstance() as DynamicObject;
                        itemDynamicObject["ItemID_ID"] = item.ItemID;
                        itemDynamicObject["ItemDataTypeID_ID"] = item.ItemDataTypeID;
                        itemDynamicObject["ItemValue"] = sheetView.GetValue(row, col);
                        itemDynamicObject["DATADIRECT"] = (int)item.DataDirection;
                        itemData.Add(itemDynamicObject);
                    }

                    // A column whose dimensions qualify but which has no numeric item cell is
                    // dropped, even though its dimension rows were already attached.
                    if (isVerticalHaveItem)
                    {
                        list.Add(entryDynamicObject);
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// The horizontal mirror of the vertical reader: each row is one data line, and dimension
        /// and item positions are column offsets from StartColumnIndex.
        /// </summary>
        private List<DynamicObject> GetDataFromHorizontalRange(DynamicObjectType entryDynType,
            DynamicObjectType dimensionDynType, DynamicObjectType itemDynType,
            SheetView sheetView,
            KDDynamicRangeScheme rangeScheme)
        {
            List<DynamicObject> list = new List<DynamicObject>();
            // Title rows are skipped and EndRowIndex is included; no summary row is excluded. For
            // example, with Start 5, TitleCount 2 and End 9, rows 7 to 9 are read.
            int fromRow = rangeScheme.StartRowIndex + rangeScheme.TitleCount;
            for (int row = fromRow; row <= rangeScheme.EndRowIndex; row++)
            {
                var entryDynamicObject = entryDynType.CreateInstance() as DynamicObject;
                entryDynamicObject["ElimTypeID_ID"] = rangeScheme.EliminationTypeID;
                entryDynamicObject["TransTypeID_ID"] = rangeScheme.TransactionTypeID;
                var dimeData = entryDynamicObject["CR_DynamicDimeData"] as DynamicObjectCollection;
                var itemData = entryDynamicObject["CR_DynamicItemData"] as DynamicObjectCollection;
                var isHorizeHaveDimension = false;
                var dimensionDynamicObjects = new List<DynamicObject>();
                foreach (var dimention in rangeScheme.Dimensions)
                {
                    int col = rangeScheme.StartColumnIndex + dimention.ColumnRelativePosition;
                    var dimensionDynamicObject = dimensionDynType.CreateInstance() as DynamicObject;
                    dimensionDynamicObject["DimensionId_Id"] = dimention.DimensionId;
                    dimensionDynamicObject["DimeName"] = sheetView.GetValue(row, col);
                    var dimensionDataID = "";
                    var tagObjStr = sheetView.GetTag(row, col) as string ?? "";
                    if (!string.IsNullOrWhiteSpace(tagObjStr))
                    {
                        var jsonObject = new JSONObject();
                        try
                        {
                            jsonObject = tagObjStr.ToJSONObject();
                        }
                        catch (Exception)
                        {
                            // A Tag that fails to parse drops just this dimension cell from the
                            // row, as in the vertical reader.
                            continue;
                        }
                        if (jsonObject.ContainsKey("DimensionDataID"))
                        {
                            dimensionDataID = jsonObject["DimensionDataID"].ToString();
                        }
                        dimensionDynamicObject["DimeBaseID"] = dimensionDataID;
                    }

                    // The row qualifies once any dimension has a non-null name together with a
                    // non-blank DimensionDataID.
                    if (!isHorizeHaveDimension
                        && (dimensionDynamicObject["DimeName"] != null
                            && !string.IsNullOrWhiteSpace(dimensionDataID)))
                    {
                        isHorizeHaveDimension = true;
                    }
                    dimensionDynamicObjects.Add(dimensionDynamicObject);
                }

                // Dimension objects are attached only to qualifying rows; rows that fail are
                // discarded without touching the result.
                if (isHorizeHaveDimension)
                {
                    foreach (var d in dimensionDynamicObjects)
                    {
                        dimeData.Add(d);
                    }
                    var isHorizeHaveItem = false;
                    foreach (var item in rangeScheme.Items)
                    {
                        int col =  rangeScheme.StartColumnIndex +item.ColumnRelativePosition;
                        string tagObjStr = sheetView.GetTag(row, col) as string ?? "";
                        // Only cells tagged with "Item(" and holding a numeric value become item
                        // records and count towards keeping the row.
                        if (tagObjStr.Contains("Item("))
                        {
                            var value = sheetView.GetValue(row, col);
                            if(value==null||!value.ToString().IsNumeric())
                            {
                                continue;
                            }
                            isHorizeHaveItem = true;
                            var itemDynamicObject = itemDynType.CreateInstance() as DynamicObject;
                            itemDynamicObject["ItemID_ID"] = item.ItemID;
                            itemDynamicObject["ItemDataTypeID_ID"] = item.ItemDataTypeID;
                            itemDynamicObject["ItemValue"] = sheetView.GetValue(row, col);
                            itemDynamicObject["DATADIRECT"] = (int)item.DataDirection;
                            itemData.Add(itemDynamicObject);
                        }
                    }

                    // Rows with dimensions but no usable numeric item are not returned.
                    if (isHorizeHaveItem)
                    {
                        list.Add(entryDynamicObject);
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// Loads the saved CR_DynamicRptData objects for one report through the view service's
        /// LoadFromCache, filtered by FRptID. The report ID is quoted into the filter text.
        /// </summary>
        private Kingdee.BOS.Orm.DataEntity.DynamicObject[] GetReportDynamicDataFromDB(Context ctx,
                                                                                      string rptId)
        {
            Kingdee.BOS.App.Core.MetaDataService metaService = new Kingdee.BOS.App.Core.MetaDataService();
            FormMetadata form =
                (FormMetadata)metaService.Load(ctx, "CR_DynamicRptData", true);
            BusinessInfo businessInfo = form.BusinessInfo;
            DynamicObjectType dyObjectType = businessInfo.GetDynamicObjectType();
            QueryBuilderParemeter paremeter = new QueryBuilderParemeter();
            paremeter.FormId = "CR_DynamicRptData";
            paremeter.FilterClauseWihtKey = string.Format("FRptID='{0}'", rptId);
            IViewService service = ServiceFactory.GetViewService(ctx);
            DynamicObject[] objs = service.LoadFromCache(ctx, dyObjectType, paremeter);
            return objs;
        }
        #endregion

        #region 远程录入并发控制
                /// <summary>
        /// 并发打开状态更新
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="rptId"></param>
        /// <param name="openUserId"></param>
        /// <param name="openMode"></param>
        /// <returns>返回已打开该报表的用户ID，0即为成功</returns>
        public long UpdateOpenMode(Context ctx, Guid rptId, long openUserId, int openMode)
        {
            // Returns 0 when the report may be opened, or the ID of the user who already holds it
            // in a conflicting mode.
            var result = 0L;
            // The lock keeps the check and the insert together, so two callers in this process
            // cannot both see no conflict and both write an open record.
            lock (_syncOpenMode)
            {
                result = this.ExistsOpenMutex(ctx, rptId, openUserId, openMode);
                // A record is written only when ExistsOpenMutex reports no conflict. A nonzero
                // result, including the caller's own ID, writes nothing.
                if (result == 0)
                {
                    Kingdee.BOS.App.Core.MetaDataService metaService = new Kingdee.BOS.App.Core.MetaDataService();
                    FormMetadata dyFormMetadata = (FormMetadata)(metaService.Load(ctx, "kds_rptopenmoderecord",true));
                    DynamicObject openModeInfo = new DynamicObject(dyFormMetadata.BusinessInfo.GetDynamicObjectType());
                    // The mode number is stored as a single character, and the opener is taken
                    // from ctx.UserId, not from openUserId.
                    openModeInfo["OpenMode"] = (char)openMode;
                    openModeInfo["OpenTime"] = ServiceHelper.GetService<ITimeService>().GetSystemDateTime(ctx);
                    openModeInfo["RptID"] = rptId.ToString();
                    openModeInfo["OpenerID_Id"] = ctx.UserId;
                    Kingdee.BOS.App.Core.SaveService saveService = new Kingdee.BOS.App.Core.SaveService();
                    saveService.Save(ctx, new DynamicObject[] { openModeInfo });
                }
            }

            // A conflict reported against the caller's own ID counts as success, so reopening by
            // the same user returns 0.
            if (result != 0 && result != openUserId)
            {
                return result;
            }

            return 0;
        }
        
        /// <summary>
        /// Removes the open record only for this report and opener, so other users' records for the
        /// same report stay. Both values are bound as parameters.
        /// </summary>
        public void DeleteOpenMode(Context ctx, Guid rptId, long openUserId)
        {
            var strSql = new System.Text.StringBuilder();
            strSql.AppendLine("delete from t_KDS_RptOpenModeRecord");
            strSql.AppendLine(" where frptid=@rptid and fopenerid=@openerid");
            DBUtils.Execute(
                ctx,
                strSql.ToString(),
                new List<SqlParam>() {
                  new SqlParam(
                  "@rptid", KDDbType.String , rptId.ToString()),
                  new SqlParam(
                  "@openerid", KDDbType.Int64 , openUserId)});
        }
        #endregion

        /// <summary>
        /// Runs the same conflict check as UpdateOpenMode, but it takes no lock and writes no
        /// record.
        /// </summary>
        public long CheckOpenMode(Context ctx, Guid rptId, long openUserId, int openMode)
        {
            if (openMode == 65)
            {
                //预览模式无需校验
                return 0;
            }
            var result = this.ExistsOpenMutex(ctx, rptId, openUserId, openMode);
            // No conflict, or a conflict only with the caller's own ID, counts as free; any other
            // user ID is returned to the caller.
            if (result == 0 || openUserId == result)
            {
                return 0;
            }

            return result;
        }
    }
}
