/*
 * Persists a report by building SQL statements and business objects for its scope and organisation
 * links, sheet rows, header fields, item references and item data. SummaryRptScopeAndOrgSQL,
 * BuildSqlObjectsOfInsertSheets, BuildSqlObjectsOfUpdateReport and BuildSqlObjectsOfUpdateSheets
 * only return SqlObject lists, which a caller runs in list order. BuildSqlObjectsOfUpdateSheets
 * puts the batch delete before the inserts, so the sheets are rebuilt rather than merged.
 * SaveItemInSample unzips each sheet and parses its XML for Item(...) tags, then saves the
 * distinct item and data type pairs as ids it looks up through GetRptItemData and
 * GetRptItemDataTypeData. SaveItemDatas saves the item relations and adjustment entries in one
 * transaction, then handles dynamic data and the working paper write-back. Several builders change
 * the passed sheet and report objects in place, such as sheet ids and dates before 1900.
 */
#define TRACE
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Kingdee.BOS.Util;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.App.Data;
using System.Data;
using Kingdee.BOS.Orm;
using Kingdee.BOS.App.Core;
using Kingdee.BOS.KDSReportEntity.Model;
using Kingdee.BOS.KDSReportCommon.Enums;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.KDSReportEntity.Entity;
using System.IO;
using System.Xml.Linq;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using System.Web.Hosting;
using Kingdee.BOS.Core.SqlBuilder;


namespace Kingdee.BOS.App.KDSService
{
    /// <summary>
    /// 报表管理，提供报表保存、读取、更新等操作
    /// </summary>
    public abstract partial class RptUpdateServiceFunc
    {
        /// <summary>
        /// 构建更新适用公司与适用范围的SQLObject
        /// </summary>
        /// <param name="ctx">上下文</param>
        /// <param name="ekdReport">报表信息</param>
        private List<SqlObject> SummaryRptScopeAndOrgSQL(Context ctx, EKDReport ekdReport)
        {
            // Each returned SqlObject is one row insert; nothing runs here, and the caller decides
            // when and in which transaction to execute them.
            List<SqlObject> sqlObjectList = new List<SqlObject>();
            // FMultScope and FMultOrg are comma-separated id lists, and RemoveEmptyEntries drops
            // blank pieces, so "5,,7," yields two ids and an empty string yields none.
            string[] multScopeStr = ekdReport.FMultScope.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            string[] multOrgStr = ekdReport.FMultOrg.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            var dbService = ServiceFactory.GetDBService(ctx);
            // The total sizes one sequence request that covers both kinds of rows, for example 2
            // scopes plus 3 orgs asks for 5 entry ids.
            int totalCount = multScopeStr.Length + multOrgStr.Length;
            // With no ids at all the method returns an empty list before it asks the sequence for
            // zero values.
            if (totalCount == 0)
            {
                return sqlObjectList;
            }
            // Scope rows take slots 0 to scopeCount-1 and org rows take the slots after them, so
            // with 2 scopes the first org uses entryIdList[2] and no entry id is reused.
            List<long> entryIdList = dbService.GetSequenceInt64(ctx, "T_BAS_ITEM", totalCount).ToList();
            // Every row shares one statement text, and only the parameter values change per row.
            string sqlString = "INSERT INTO T_CR_SUMMARYSCOPEORG(FENTRYID,FRPTID,FTYPE,FID) VALUES(@FENTRYID,@FRPTID,@FTYPE,@FID)";
            // Scope rows are tagged with FTYPE 1, which tells them apart from organisation rows in
            // the same table.
            for (int i = 0; i < multScopeStr.Length; i++)
            {
                // The id text from the split list goes into an Int64 parameter as a string, and
                // the data layer does the conversion when the statement runs.
                List<SqlParam> paramList = new List<SqlParam>()
                {
                    new SqlParam("@FENTRYID", KDDbType.Int64, entryIdList[i]),
                    new SqlParam("@FRPTID", KDDbType.AnsiString, ekdReport.FRptID.ToString()),
                    new SqlParam("@FTYPE", KDDbType.Int16, 1),
                    new SqlParam("@FID", KDDbType.Int64, multScopeStr[i])
                };
                sqlObjectList.Add(new SqlObject(sqlString, paramList));
            }
            // Organisation rows get FTYPE 0, and their entry id is offset by the number of scope
            // rows.
            for (int i = 0; i < multOrgStr.Length; i++)
            {
                List<SqlParam> paramList = new List<SqlParam>()
                {
                    new SqlParam("@FENTRYID", KDDbType.Int64, entryIdList[multScopeStr.Length + i]),
                    new SqlParam("@FRPTID", KDDbType.AnsiString, ekdReport.FRptID.ToString()),
                    new SqlParam("@FTYPE", KDDbType.Int16, 0),
                    new SqlParam("@FID", KDDbType.Int64, multOrgStr[i])
                };
                sqlObjectList.Add(new SqlObject(sqlString, paramList));
            }
            return sqlObjectList;
        }
        /// <summary>
        /// Builds one parameterised INSERT into t_kds_Sheet for each sheet of the report, with no
        /// delete, so on its own it suits a report whose sheets do not exist yet. An empty Sheets
        /// collection gives an empty list.
        /// </summary>
        protected virtual List<SqlObject> BuildSqlObjectsOfInsertSheets(Context ctx, EKDReport report)
        {
            StringBuilder strSql = new StringBuilder();
            // The column list and the VALUES list are matched by position, so a column added here
            // needs a parameter at the same place in the second AppendLine.
            strSql.AppendLine("Insert Into t_kds_Sheet(FRptID, FSheetID, FSheetName, FRptContent, FSheetType, FIndex,"
                + "FSheetYear, FSheetPeriod, FSheetDay, FSheetCycleID, FSheetCurrID, FSheetCurrUnit, FSheetSampleID,"
                + "FSheetSampleSheetID,FISVISIBLE,FISLOCKED)");
            strSql.AppendLine("Values(@frptid, @fsheetid, @fsheetname, @frptcontent, @fsheettype,"
                + " @findex, @fsheetyear, @fsheetperiod, @fsheetday, @fsheetcycleid, @fsheetcurrid, @fsheetcurrunit,"
                + " @fsheetsampleid,@FSheetSampleSheetID,@FIsVisible,@FIsLocked)");
            string strSqlInsert = strSql.ToString();
            List<SqlObject> sqlObjectsInsertSheet = new List<SqlObject>();

            // 1900-01-01 is the lowest sheet date this method will store.
            DateTime minDt = new DateTime(1900, 1, 1, 0, 0, 0);

            foreach (EKDSheet sheet in report.Sheets)
            {
                // A sheet with an empty Guid gets a new id written back onto the sheet object, so
                // the caller sees the same FSheetID that the insert uses.
                sheet.FSheetID = (sheet.FSheetID == Guid.Empty) ? Guid.NewGuid() : sheet.FSheetID;
                // A day before 1900-01-01, such as an unset DateTime.MinValue, is raised to
                // 1900-01-01 on the sheet itself before it is bound.
                if (sheet.FDay.CompareTo(minDt) < 0)
                {
                    sheet.FDay = minDt;
                }
                // Flags are stored as the strings "1" and "0", enums as their integer values, and
                // Guids as their string form.
                List<SqlParam> paramListInsert = new List<SqlParam>()
                {
                    new SqlParam("@frptid", KDDbType.String, report.FRptID.ToString()),
                    new SqlParam("@fsheetid", KDDbType.String, sheet.FSheetID.ToString()),
                    new SqlParam("@fsheetname", KDDbType.String, sheet.FName),
                    new SqlParam("@frptcontent", KDDbType.Binary, sheet.FRptContent),
                    new SqlParam("@fsheettype", KDDbType.Int32, (int)sheet.FSheetType),
                    new SqlParam("@findex", KDDbType.Int32, sheet.FIndex),
                    new SqlParam("@fsheetyear", KDDbType.Int32, sheet.FYear),
                    new SqlParam("@fsheetperiod", KDDbType.Int32, sheet.FPeriod),
                    new SqlParam("@fsheetday", KDDbType.DateTime, sheet.FDay),
                    new SqlParam("@fsheetcycleid", KDDbType.Int32, (int)sheet.FCycleID),
                    new SqlParam("@fsheetcurrid", KDDbType.Int32, sheet.FCurrencyID),
                    new SqlParam("@fsheetcurrunit", KDDbType.Int32, sheet.FCurrUnit),
                    new SqlParam("@fsheetsampleid", KDDbType.String, sheet.FSampleID.ToString()),
                    new SqlParam("@FSheetSampleSheetID", KDDbType.String, sheet.FSampleSheetID.ToString()),
                    new SqlParam("@FIsVisible", KDDbType.String, sheet.FIsVisible ? "1" : "0"),
                    new SqlParam("@FIsLocked", KDDbType.String, sheet.FIsLocked ? "1" : "0") };
                // All sheet inserts share the SQL text built above, and only the parameter list
                // differs.
                sqlObjectsInsertSheet.Add(new SqlObject(strSqlInsert, paramListInsert));
            }
            return sqlObjectsInsertSheet;
        }
        /// <summary>
        /// Builds the UPDATE that overwrites every header column of t_kds_Rpt for the row matching
        /// FRptID, plus an optional second UPDATE for the recalculation time. The modifier is the
        /// current user and the modify date comes from the server time service.
        /// </summary>
        protected virtual List<SqlObject> BuildSqlObjectsOfUpdateReport(Context ctx, EKDReport report)
        {
            StringBuilder strSql = new StringBuilder();
            // The SET list is built piece by piece with a comma after each column except the last,
            // FPREOPENTYPE, so a new column has to keep that comma pattern.
            strSql.Append("UPDATE t_kds_Rpt SET ");
            strSql.Append("FNumber=@fnumber,");
            strSql.Append("FName=@fname,");
            strSql.Append("FRptType=@frpttype,");
            strSql.Append("FRptStyleType=@frptstyletype,");
            strSql.Append("FCycleID=@fcyclid,");
            strSql.Append("FDescription=@fdescription,");
            strSql.Append("FIsSample=@fissample,");
            strSql.Append("FSampleID=@fsampleid,");
            strSql.Append("FModifierId=@fmodifierid,");
            strSql.Append("FModifyDate=@fmodifydate,");
            strSql.Append("FAcctSystemID=@facctsystemid,");
            strSql.Append("FOrgId=@forgid,");
            strSql.Append("FProfitCenterId=@fprofitcenterid,");
            strSql.Append("FUseOrgId=@fuseorgid,");
            strSql.Append("FCurrencyID=@fcurrencyid,");
            strSql.Append("FCurrUnitID=@fcurrunitid,");
            strSql.Append("FYear=@fyear,");
            strSql.Append("FPeriod=@fperiod,");
            strSql.Append("FDay=@fday,");
            strSql.Append("FVerifyStatus=@fverifystatus,");
            strSql.Append("FKeyword=@fkeyword,");
            strSql.Append("FPolicyId=@FPolicyId,");
            strSql.Append("FCreateStyle=@FCreateStyle,");
            strSql.Append("FSourceID=@FSourceID,");
            strSql.Append("FVersion=@FVersion,");
            strSql.Append("FRptStyle=@FRptStyle,");
            strSql.Append("FIsFillDimension=@FIsFillDimension,");
            strSql.Append("FEXTPROPERTY=@FEXTPROPERTY,");
            strSql.Append("FJSONCONTENT=@FJSONCONTENT,");
            strSql.Append("FPREOPENTYPE=@FPREOPENTYPE");
            strSql.Append(" WHERE FRptID=@frptid");

            // The modify date is taken from the time service for this context rather than the
            // local clock.
            DateTime dtNow = ServiceHelper.GetService<ITimeService>().GetSystemDateTime(ctx);
            DateTime minDt = new DateTime(1900, 1, 1, 0, 0, 0);

            // As with sheets, a report day before 1900-01-01 is raised to that date, and the
            // change stays on the report object.
            if (report.FDay.CompareTo(minDt) < 0)
            {
                report.FDay = minDt;
            }

            List<SqlParam> paramList = new List<SqlParam>()
            {
                new SqlParam("@fnumber", KDDbType.String, report.FNumber),
                new SqlParam("@fname", KDDbType.String, report.FName),
                new SqlParam("@frpttype", KDDbType.Int32, report.FRptType),
                new SqlParam("@frptstyletype", KDDbType.Int32, report.FRptStyleType),
                new SqlParam("@fcyclid", KDDbType.Int32, report.FCycleID),
                new SqlParam("@fdescription", KDDbType.String, report.FDescription),
                new SqlParam("@fissample", KDDbType.String, report.FIsSample ? "1" : "0"),
                new SqlParam("@fsampleid", KDDbType.String, report.FSampleID.ToString()),
                new SqlParam("@fmodifierid", KDDbType.Int32, ctx.UserId),
                new SqlParam("@fmodifydate", KDDbType.DateTime, dtNow),
                new SqlParam("@facctsystemid", KDDbType.Int32, report.FAcctSystemId),
                new SqlParam("@forgid", KDDbType.Int32, report.FOrgId),
                new SqlParam("@fprofitcenterid", KDDbType.Int32, report.FProfitCenterId),
                new SqlParam("@fuseorgid",KDDbType.Int32, report.FOrgId),
                new SqlParam("@fcurrencyid", KDDbType.Int32, report.FCurrencyID),
                new SqlParam("@fcurrunitid", KDDbType.Int32, report.FCurrUnitID),
                new SqlParam("@fyear", KDDbType.Int32, report.FYear),
                new SqlParam("@fperiod", KDDbType.Int32, report.FPeriod),
                new SqlParam("@fday", KDDbType.DateTime, report.FDay),
                new SqlParam("@fverifystatus", KDDbType.String, report.VerifyStatus ? 1 : 0),
                new SqlParam("@fkeyword",KDDbType.String, report.FKeyword),
                new SqlParam("@FPolicyId", KDDbType.Int32, report.FAcctPolicyId),
                new SqlParam("@FCreateStyle", KDDbType.Int32, report.FCreateStyle),
                new SqlParam("@FSourceID", KDDbType.String, report.FSourceId),
                new SqlParam("@FVersion", KDDbType.String, report.FVersion),
                new SqlParam("@frptstyle", KDDbType.Binary, report.FRptStyle),
                new SqlParam("@FIsFillDimension", KDDbType.String, (report.IsFillDimensionData) ? "1" : "0"),
                new SqlParam("@FEXTPROPERTY", KDDbType.Binary, report.FExtProperty),
                new SqlParam("@FJSONCONTENT", KDDbType.Binary, report.FJsonContent),
                new SqlParam("@FPREOPENTYPE", KDDbType.String, Convert.ToString((int)report.FRptOpenType)),
                new SqlParam("@frptid", KDDbType.String, report.FRptID.ToString()),
            };
            // The main header update is always the first element of the returned list.
            List<SqlObject> sqlObjectsUpdateRpt = new List<SqlObject>()
            {
                new SqlObject(strSql.ToString(), paramList)
            };

            // FRecalTime is nullable, and it is written only when it has a value, so a null leaves
            // the stored recalculation time as it was instead of clearing it.
            if (report.FRecalTime != null)
            {
                string strSqlUpate = "UPDATE T_KDS_RPT SET FRECALTIME=@FRECALTIME WHERE FRPTID=@FRPTID";
                List<SqlParam> paramListUpdate = new List<SqlParam>();
                paramListUpdate.Add(new SqlParam("@FRECALTIME", KDDbType.DateTime, report.FRecalTime.Value));
                paramListUpdate.Add(new SqlParam("@FRPTID", KDDbType.AnsiString, report.FRptID.ToString()));
                sqlObjectsUpdateRpt.Add(new SqlObject(strSqlUpate, paramListUpdate));
            }
            return sqlObjectsUpdateRpt;
        }

        /// <summary>
        /// 构建保存报表表页的SQLObject集合，函数内部会先删除、重建所有表页信息。
        /// </summary>
        /// <param name="ctx">上下文</param>
        /// <param name="report">报表信息</param>
        protected virtual List<SqlObject> BuildSqlObjectsOfUpdateSheets(Context ctx, KDSContext kdsConetxt, EKDReport report)
        {
            // The report id is wrapped in single quotes before it is passed, because the delete
            // builder takes it in quoted literal form. Deletes come first in the list, so when the
            // list runs in order the inserts from BuildSqlObjectsOfInsertSheets recreate every
            // sheet.
            List<SqlObject> sqlObjects = BuildSqlObjectsOfBatchDeleteSheets(ctx, kdsConetxt, string.Format("'{0}'", report.FRptID.ToString()));
            sqlObjects.AddRange(BuildSqlObjectsOfInsertSheets(ctx, report));
            return sqlObjects;
        }

        /// <summary>
        /// 创建报表包含的项目SheetID
        /// 保存项目引用与表页关联数据。
        /// </summary>
        /// <param name="ctx">上下文</param>
        /// <param name="report">报表信息</param>
        protected virtual void SaveItemInSample(Context ctx, EKDReport report)
        {
            //先删除之前数据
            DeleteItemInSample(ctx, report.FRptID);


            // sbSql is reused as a key builder for each tag, and itemInSheetIDs collects the
            // distinct "number|type" keys across all sheets.
            StringBuilder sbSql = new StringBuilder();
            List<string> itemInSheetIDs = new List<string>();
            KDZipLib unZipLib = new KDZipLib();
            MetaDataService metaService = new MetaDataService();

            // The lowest and highest item numbers seen later bound the range query in
            // GetRptItemData. They are compared as strings, so "100" sorts before "20".
            string minRptItemNumber = string.Empty;
            string maxRptItemNumber = string.Empty;


            foreach (EKDSheet eKDSheet in report.Sheets)
            {
                // FRptContent is stored compressed, and the unzipped bytes are loaded as an XML
                // document.
                byte[] rtpByte = unZipLib.UnZip(eKDSheet.FRptContent);
                MemoryStream ms = new MemoryStream(rtpByte);

                XDocument xDoc = XDocument.Load(ms);

                // Matches elements by local name only, so a Tag element in any namespace counts,
                // but only when its text starts with "Item(".
                var xElements = from el in xDoc.Descendants()
                                where el.Name.LocalName == "Tag" && el.Value.StartsWith("Item(")
                                select el;

                foreach (var xEle in xElements)
                {
                    sbSql.Clear();
                    string xEleVal = xEle.Value;
                    // Line breaks inside the tag text are removed before the split, so a wrapped
                    // tag still gives one number.
                    xEleVal = xEleVal.Replace("\n", "");

                    // For a tag "Item(A01,X,T)" the pieces are "Item(A01", "X" and "T)", which
                    // gives item number "A01" and data type "T". The middle pieces are ignored.
                    string[] splitStrs = xEleVal.Split(',');
                    if (splitStrs.Length > 0)
                    {
                        string rptItemNumber = splitStrs[0].Replace("Item(", "");
                        // The first number found seeds both bounds, and later numbers only widen
                        // them.
                        if (string.IsNullOrWhiteSpace(minRptItemNumber))
                        {
                            minRptItemNumber = rptItemNumber;
                        }

                        if (string.IsNullOrWhiteSpace(maxRptItemNumber))
                        {
                            maxRptItemNumber = rptItemNumber;
                        }

                        if (string.Compare(minRptItemNumber, rptItemNumber) > 0)
                        {
                            minRptItemNumber = rptItemNumber;
                        }

                        if (string.Compare(maxRptItemNumber, rptItemNumber) < 0)
                        {
                            maxRptItemNumber = rptItemNumber;
                        }

                        // The data type is the last comma piece with ")" removed. With no comma,
                        // the number and the type both come from the same single piece.
                        string ItemDataType = splitStrs[splitStrs.Length - 1].Replace(")", "");

                        sbSql.Append(rptItemNumber);
                        sbSql.Append("|");
                        sbSql.Append(ItemDataType);
                        // The same number and type pair found in several cells or sheets is
                        // recorded once.
                        if (!itemInSheetIDs.Contains(sbSql.ToString()))
                        {
                            itemInSheetIDs.Add(sbSql.ToString());
                        }

                    }
                }

            }


            // When no Item tags are found, nothing is saved, and the delete at the start of the
            // method still leaves the report with no item references.
            if (itemInSheetIDs.Count > 0)
            {
                // One header object per report is built from the KDS_ItemInSample form, with one
                // entry per distinct pair.
                FormMetadata saveMeta = (FormMetadata)metaService.Load(ctx, "KDS_ItemInSample", true);
                DynamicObject obj = new DynamicObject(saveMeta.BusinessInfo.GetDynamicObjectType());
                obj["RptID_Id"] = report.FRptID.ToString();

                // The form's second entity defines the entry objects that go into
                // Kds_ItemInSampleEntry.
                Entity entity = saveMeta.BusinessInfo.Entrys[1];

                DynamicObjectCollection itemInRpts = obj["Kds_ItemInSampleEntry"] as DynamicObjectCollection;
                itemInRpts.Clear();

                //<itemNumber,itemId>
                Dictionary<string, long> dicItemData = this.GetRptItemData(ctx, minRptItemNumber, maxRptItemNumber);

                //<数据类型编码,ID>
                Dictionary<string, long> dicFieldDataTypeData = this.GetRptItemDataTypeData(ctx);

                // Each key is split back into its item number and data type. TryGetValue leaves 0
                // when a number or type is not in the lookup, so such entries are saved with id 0.
                foreach (string str in itemInSheetIDs)
                {
                    long numberId = 0;
                    long itemDataTypeId = 0;
                    //RPTITEM|ItemDataType
                    string[] splitStr = str.Split('|');
                    string itemNumber = splitStr[0];
                    string itemDataType = splitStr[1];
                    dicItemData.TryGetValue(itemNumber, out numberId);

                    dicFieldDataTypeData.TryGetValue(itemDataType, out itemDataTypeId);


                    DynamicObject itemInSample = new DynamicObject(entity.DynamicObjectType);
                    itemInSample["RptItemID_Id"] = numberId;
                    itemInSample["ItemDataTypeID_Id"] = itemDataTypeId;
                    itemInRpts.Add(itemInSample);
                }


                // The save runs with the BulkCopy variable set on the operate option.
                SaveService validService = new SaveService();

                OperateOption operateOption = OperateOption.Create();
                operateOption.SetVariableValue("BulkCopy", true);

                validService.Save(ctx, saveMeta.BusinessInfo, new DynamicObject[] { obj }, operateOption);
            }

        }

        /// <summary>
        /// 用RPTITEM编码范围获取RPTITEM编码Id集合
        /// </summary>
        /// <param name="ctx">上下文</param>
        /// <param name="minRptItemNumber">RPTITEM编码从小</param>
        /// <param name="maxRptItemNumber">RPTITEM编码从大</param>
        private Dictionary<string, long> GetRptItemData(Context ctx, string minRptItemNumber, string maxRptItemNumber)
        {
            // Returns every item whose number lies within the inclusive string range, which can
            // include items the sheets never reference. Lookups in SaveItemInSample pick only the
            // ones needed. Dictionary.Add throws if two rows share the same FNUMBER.
            string sqlWhere = "select FITEMID,FNUMBER from T_BD_RPTITEM where FNUMBER>=@MinRptItemNumber and FNUMBER<=@MaxRptItemNumber";
            List<SqlParam> listParams = new List<SqlParam>();
            listParams.Add(new SqlParam("@MinRptItemNumber", KDDbType.AnsiString, minRptItemNumber));
            listParams.Add(new SqlParam("@MaxRptItemNumber", KDDbType.AnsiString, maxRptItemNumber));
            Dictionary<string, long> dic = new Dictionary<string, long>();
            using (IDataReader dataReader = DBUtils.ExecuteReader(ctx, sqlWhere, listParams))
            {
                while (dataReader.Read())
                {
                    dic.Add(dataReader["FNUMBER"] as string, Convert.ToInt64(dataReader["FITEMID"]));
                }
                // Close is called explicitly, and the using block disposes the reader again on
                // exit, even if Read or Add throws.
                dataReader.Close();
            }
            return dic;
        }

        /// <summary>
        /// 获取RPTITEM数据类型编码与ID集合
        /// </summary>
        /// <param name="ctx">上下文</param>
        private Dictionary<string, long> GetRptItemDataTypeData(Context ctx)
        {
            // Loads every data type with no filter, keyed by FNUMBER. As above, Add throws on a
            // duplicate number.
            string sqlWhere = "select FDATATYPEID,FNUMBER from T_BD_RPTITEMDATATYPE";
            Dictionary<string, long> dic = new Dictionary<string, long>();
            using (IDataReader dataReader = DBUtils.ExecuteReader(ctx, sqlWhere))
            {
                while (dataReader.Read())
                {
                    dic.Add(dataReader["FNUMBER"] as string, Convert.ToInt64(dataReader["FDATATYPEID"]));
                }
                dataReader.Close();
            }
            return dic;
        }

        /// <summary>
        /// 构建更新报表关联项目数据的SQLObject集合，函数内部会先删除、重建所有表页信息。
        /// </summary>
        /// <param name="ctx">上下文</param>
        /// <param name="kdsContext">UserService类所在文件包含的类，不允许第三方继承</param>
        /// <param name="report">报表信息</param>
        /// <param name="isNew">是否是新的报表</param>
        /// <param name="workBookExtProperty">数据源工作簿Json扩展信息</param>
        protected virtual void SaveItemDatas(Context ctx, KDSContext kdsContext, EKDReport report, bool isNew, WorkBookExtProperty workBookExtProperty)
        {
            // Saves the report's item data and its links to the report, and the automatic and
            // manual adjustment entries, as one transaction. Dynamic data and working paper
            // opening amounts are handled after that transaction completes.
            KDSReportInfoService kdsReportInfoService = new KDSReportInfoService();

            string titleInfo = report.TitleInfo;
            bool notSaveZeroValue = false;
            // Zero values are skipped only when the report style is Dynamic and the common service
            // says dynamic reports should not save zero values. The flag then filters the list
            // returned by GetEKDReportItemList.
            if (report.FRptStyleType == KDSEnums.enuRptStyleType.Dynamic && new KDSCommonService().IsDynamicRptNotSaveZeroValue(ctx))
            {
                notSaveZeroValue = true;
            }
            var hasInsertList = report.GetEKDReportItemList(notSaveZeroValue);
            // With no items the method returns before anything is loaded or saved, so adjustment
            // entries and dynamic data are not touched either.
            if (hasInsertList.Count == 0)
            {
                return;
            }

            //获取元数据信息
            MetaDataService metaService = new MetaDataService();
            // Two forms are loaded: KDS_RptItemData, whose object type is also used for the
            // working paper write-back, and KDS_ItemInRpt, whose business info is used to save the
            // relations.
            FormMetadata metaRptItemData = (FormMetadata)metaService.Load(ctx, "KDS_RptItemData", true);
            DynamicObjectType rptItemDataType = metaRptItemData.BusinessInfo.GetDynamicObjectType();

            FormMetadata metaItemInRpt = (FormMetadata)metaService.Load(ctx, "KDS_ItemInRpt", true);
            DynamicObjectType itemInRptType = metaItemInRpt.BusinessInfo.GetDynamicObjectType();

            //第1块:更新报表关联数据前的准备
            List<object> listDeleteItemInfo = kdsReportInfoService.GetDeleteItemDataInfo(ctx, kdsContext, hasInsertList, report);
            // GetDeleteItemDataInfo returns a list read by position. Any count other than five
            // makes the method return silently without saving.
            if (listDeleteItemInfo.Count != 5)
            {
                return;
            }
            // Slot 0 holds descriptor keys, slot 1 field key mappings, and slots 2 to 4 base unit
            // ids, secondary unit ids and quantity ratios. The as casts give null if a slot holds
            // another type.
            List<object> dcItemDesptKeys = listDeleteItemInfo[0] as List<object>;
            Dictionary<string, string> dicDatabaseFItemFieldKeyInfo = listDeleteItemInfo[1] as Dictionary<string, string>;
            Dictionary<string, long> dic_FBaseUnitIds = listDeleteItemInfo[2] as Dictionary<string, long>;
            Dictionary<string, long> dic_FSecUnitIds = listDeleteItemInfo[3] as Dictionary<string, long>;
            Dictionary<string, decimal> dic_FQtyRatios = listDeleteItemInfo[4] as Dictionary<string, decimal>;

            //第2块:保存报表项目数据
            List<DynamicObject> objs = SaveRptItemData(ctx, kdsContext, report, hasInsertList, dcItemDesptKeys, dicDatabaseFItemFieldKeyInfo, dic_FBaseUnitIds, dic_FSecUnitIds, dic_FQtyRatios,
                titleInfo, metaRptItemData, itemInRptType);


            // The relation objects are derived from the item list and from the item data objects
            // returned by SaveRptItemData.
            List<DynamicObject> saveObj = this.BuildItemInRptRelation(ctx, report, hasInsertList, objs);

            // Both adjustment builders may return null, and a null entry is simply not saved
            // below. The manual builder gets the report cast to CREKDReport, which is null for
            // other report types.
            DynamicObject adjustEntryInRpt = this.BuildAdjustEntryInRpt(ctx, isNew, report, workBookExtProperty);

            DynamicObject manualAdjustEntryInRpt = this.BuildManualAdjustEntryInRpt(ctx, kdsContext, report as CREKDReport, isNew, workBookExtProperty);

            SaveService saveService = new SaveService();
            OperateOption operateOption = OperateOption.Create();
            operateOption.SetVariableValue("BulkCopy", true);
            IOperationResult result = null;
            // The relation save, the dimension update and both adjustment saves share one Required
            // transaction. A throw before Complete rolls back all of them together.
            using (KDTransactionScope transactionScope = new KDTransactionScope(System.Transactions.TransactionScopeOption.Required))
            {
                if (saveObj.Count > 0)
                {
                    // The report dimension update is skipped for SQL reports and runs inside the
                    // transaction before the relations are saved.
                    if (report.FRptType != KDSEnums.enuReportType.SQLREPORT)
                    {
                        this.UpdateReportDimension(ctx, report, hasInsertList);
                    }
                    result = saveService.Save(ctx, metaItemInRpt.BusinessInfo, saveObj.ToArray(), operateOption);
                    if (!result.IsSuccess)
                    {

                        // Only the first validation error's message is passed on in the exception.
                        throw new KDException(ResManager.LoadKDString("项目数据与报表关联关系保存失败", "002408000003824", SubSystemType.KDS), result.ValidationErrors[0].Message);
                    }
                }

                if (adjustEntryInRpt != null)
                {
                    // A null array from this Save overload is treated as failure and aborts the
                    // whole transaction.
                    DynamicObject[] summaryRptResult = saveService.Save(ctx, new DynamicObject[] { adjustEntryInRpt });
                    if (summaryRptResult == null)
                    {
                        throw new KDException("#####", ResManager.LoadKDString("报表调整分录保存失败。", "002408000003825", SubSystemType.KDS));
                    }
                }

                if (manualAdjustEntryInRpt != null)
                {
                    DynamicObject[] rptManaulAdjustResult = saveService.Save(ctx, new DynamicObject[] { manualAdjustEntryInRpt });
                    if (rptManaulAdjustResult == null)
                    {
                        throw new KDException("#####", ResManager.LoadKDString("手工调整数据保存失败。", "002408000003822", SubSystemType.KDS));
                    }
                }

                // Complete commits only when every save above has passed, because any KDException
                // thrown earlier leaves the scope uncompleted.
                transactionScope.Complete();
            }

            //动态报表保存动态数据
            if (report.FRptType == KDSEnums.enuReportType.DYNAMICDATA)
            {
                //先删除数据
                DeleteDynamicData(ctx, ("'" + report.FRptID.ToString() + "'"));
                //调用动态创建数据接口保存动态数据
                this.BuildDynamicRptDataAndSave(ctx, report);
            }
            //支持工日表
            if (report.FRptType == KDSEnums.enuReportType.WorkingPaper)
            {
                // Opening amounts are written back using the scope type and scope id from the
                // CREKDReport view of the report, together with the saved item data objects and
                // their object type.
                var summaryRpt = report as CREKDReport;
                //更新工日表期初金额
                this.WriteBackWorkingPaperBeginData(ctx, summaryRpt.FScopeTypeId, summaryRpt.FScopeId, objs.ToArray(), rptItemDataType);
            }
        }
    }
}
