/*
 * Turns stored report data into in-memory report objects and checks whether a matching report
 * already exists. The DynamicObject overload of BuildReport copies header properties by name,
 * fetches the organisation scope through GetSummaryRptOrg for summary reports, builds one sheet
 * per entry row through BuildSheet, and sorts the sheets by index. The IDataReader overload
 * expects a joined result in which every row carries the report header plus one sheet, and it
 * reads rows until the reader is exhausted. Binary columns are streamed through
 * ReadBytesFromDataReader. The Check methods query the table named by ReportServiceTypeManager for
 * the KDSContext and return Guid.Empty when nothing matches.
 */
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Util;
using KDSRCommon = Kingdee.BOS.KDSReportCommon;
using KDRptCommon = Kingdee.BOS.KDSReportCommon;
using KDSREnum = Kingdee.BOS.KDSReportCommon.Enums.KDSEnums;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.KDSReportEntity;
using Kingdee.BOS.KDSReportEntity.Entity;
using System.IO;
using System.Xml.Serialization;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.KDSReportCommon.Enums;
using Kingdee.BOS.Orm;
using Kingdee.BOS.App;
using Kingdee.BOS.KDSReportEntity.Model;
using Kingdee.BOS.KDSReportCommon;

namespace Kingdee.BOS.App.KDSService
{
    /// <summary>
    /// 信息服务方法
    /// </summary>
    [HotUpdate]
    public partial class RptInfoServiceFunc
    {
        #region 临时表

        /// <summary>
        /// 报表指标表结构
        /// </summary>
        const string _RptItemTempTable = @"(
   FRPTITEMID           INT  NOT NULL DEFAULT 0,
   FITEMDATATYPEID      INT  NOT NULL DEFAULT 0,
   FYEAR                INT  NOT NULL DEFAULT 0,
   FPERIOD              INT  NOT NULL DEFAULT 0
)";

        /// <summary>
        /// 报表指标表结构
        /// </summary>
        const string _TraceRptItemTempTable = @"(
   FSEQ                 INT           NOT NULL DEFAULT 0,
   FID                  INT           NOT NULL DEFAULT 0,
   FRPTID               VARCHAR(36)   NOT NULL DEFAULT '',
   FITEMDATAID          INT           NOT NULL DEFAULT 0,
   FNEWID               INT           NOT NULL DEFAULT 0
)";

        /// <summary>
        /// 报表项目表结构
        /// </summary>
        const string _ReportItemTempTable = @"(
   FSEQ                 INT    NOT NULL DEFAULT 0,
   FITEMDATAID          INT    NOT NULL DEFAULT 0,
   FNEWITEMDATAID       INT    NOT NULL DEFAULT 0
)";

        /// <summary>
        /// 报表指标临时表结构
        /// </summary>
        const string RPTITEMINFOTEMPTABLEFIELD = @"
                 (
                    FRptItemID int NOT NULL DEFAULT(0),
                    FItemDataTypeID int NOT NULL DEFAULT(0),
                    FYear int NOT NULL DEFAULT(0),
                    FPeriod int NOT NULL DEFAULT(0),
                    FRptDimension nvarchar(255) NOT NULL DEFAULT(' ')
                    )";

        #endregion 临时表
        #region 对象赋值
        /// <summary>
        /// 对象初始化赋值
        /// </summary>
        protected virtual T BuildReport<T, U>(Context ctx, DynamicObject dyData, string ormEntryId = "KDS_Sheet", bool hasContent = true)
            where T : EKDReport, new() where U : EKDSheet, new()
        {
            // Header fields are copied first, and the sheets come last, because BuildSheet copies
            // report.FRptID into every sheet. Passing hasContent false puts empty arrays in place
            // of the style and sheet-content blobs, so the result has the header without the large
            // binary data, and those fields are never null.
            T report = default(T);
            report = new T();
            // ToString on an indexed value throws if that value is null, so Number, Name, Id,
            // Description, DocumentStatus, ForbidStatus and FVersion must all be present.
            report.FNumber = dyData["Number"].ToString();
            report.FName = dyData["Name"].ToString();
            // The enum casts take the raw integer as it is, so an integer outside an enum's
            // defined members is stored without any error.
            report.FCycleID = (KDRptCommon.Enums.KDSEnums.enuCycle)(Convert.ToInt32(dyData["CycleId"]));
            report.FRptType = (KDRptCommon.Enums.KDSEnums.enuReportType)(Convert.ToInt32(dyData["RptType"]));
            report.FRptStyleType = (KDRptCommon.Enums.KDSEnums.enuRptStyleType)(Convert.ToInt32(dyData["RptStyleType"]));
            report.FAcctSystemId = Convert.ToInt64(dyData["AcctSystemID_Id"]);
            report.FCurrencyID = Convert.ToInt64(dyData["CurrencyID_Id"]);
            report.FCurrUnitID = Convert.ToInt64(dyData["CurrUnitID_Id"]);
            report.FRptID = new Guid(dyData["Id"].ToString());
            // A null, empty or whitespace SampleID becomes Guid.Empty. Any other value must be a
            // valid Guid string, or the Guid constructor throws.
            Guid sampleid = ObjectUtils.IsNullOrEmptyOrWhiteSpace(dyData["SampleID"]) ? Guid.Empty : new Guid(dyData["SampleID"].ToString());
            report.FSampleID = sampleid;
            report.FDescription = dyData["Description"].ToString();
            report.FDocumentStatus = dyData["DocumentStatus"].ToString();
            report.FForbidStatus = dyData["ForbidStatus"].ToString();
            // Both flags come from DocumentStatus: "C" sets FChecked and "D" sets FDeleted. Any
            // other status leaves both flags false.
            report.FChecked = dyData["DocumentStatus"].ToString() == "C";
            report.FDeleted = dyData["DocumentStatus"].ToString() == "D";

            // A null reference id is replaced with 0 before the conversion, so a report without an
            // organisation gets FOrgId 0. The same pattern applies to the other *_Id references
            // below.
            object orgidobj = dyData["OrgId_Id"] == null ? 0 : dyData["OrgId_Id"];
            report.FOrgId = Convert.ToInt64(orgidobj);
            object profitcenteridobj = dyData["ProfitCenterId_Id"] == null ? 0 : dyData["ProfitCenterId_Id"];
            report.FProfitCenterId = Convert.ToInt64(profitcenteridobj);

            report.FYear = Convert.ToInt32(dyData["Year"]);
            report.FPeriod = Convert.ToInt32(dyData["Period"]);
            report.FDay = Convert.ToDateTime(dyData["Day"]);
            object createOrgidobj = dyData["CreateOrgId_Id"] == null ? 0 : dyData["CreateOrgId_Id"];
            report.FCreateOrgId = Convert.ToInt64(createOrgidobj);
            object useOrgIdOrgidobj = dyData["UseOrgId_Id"] == null ? 0 : dyData["UseOrgId_Id"];
            report.FUseOrgId = Convert.ToInt64(useOrgIdOrgidobj);
            object creatorObj = dyData["CreatorId_Id"] == null ? 0 : dyData["CreatorId_Id"];
            report.FCreatorId = Convert.ToInt64(creatorObj);
            report.FCreateDate = Convert.ToDateTime(dyData["CreateDate"]);
            object modifierObj = dyData["ModifierId_Id"] == null ? 0 : dyData["ModifierId_Id"];
            report.FModifierId = Convert.ToInt64(modifierObj);
            report.FModifyDate = Convert.ToDateTime(dyData["FModifyDate"]);
            report.VerifyStatus = Convert.ToBoolean(dyData["VerifyStatus"]);
            report.FCreateStyle = (KDRptCommon.Enums.KDSEnums.KDSCreateStyle)(Convert.ToInt32(dyData["CreateStyle"]));
            object policyIdObj = dyData["PolicyId_Id"] == null ? 0 : dyData["PolicyId_Id"];
            report.FAcctPolicyId = Convert.ToInt64(policyIdObj);
            report.FIsSample = Convert.ToBoolean(dyData["IsSample"]);
            report.FIsAutoCreate = Convert.ToBoolean(dyData["IsAutoCreate"]);
            report.FIsMain = Convert.ToBoolean(dyData["FISMAIN"]);
            // A blank SourceId is stored as the text of Guid.Empty, so FSourceId still holds a
            // Guid-shaped string and never an empty one.
            report.FSourceId = (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(dyData["SourceId"]))
                ? dyData["SourceId"].ToString() : Guid.Empty.ToString();
            report.FVersion = dyData["FVersion"].ToString();

            // Only summary reports look up their organisation scope. For every other report type,
            // and when the lookup returns null, FMultOrg and FMultScope keep the values given to
            // them by the T constructor.
            if (report.FRptType == KDRptCommon.Enums.KDSEnums.enuReportType.Summary)
            {
                var orgTuple = GetSummaryRptOrg(ctx, dyData["Id"].ToString());
                if (orgTuple != null)
                {
                    report.FMultOrg = orgTuple.Item1;
                    report.FMultScope = orgTuple.Item2;
                }
            }

            if (hasContent)
            {
                // The as cast yields null when the stored value is missing or is not a byte array,
                // so FRptStyle can be null even when hasContent is true.
                report.FRptStyle = dyData["FRptStyle"] as byte[];
            }
            else
            {
                report.FRptStyle = new byte[0];
            }
            report.FRptOpenType = (KDRptCommon.Enums.KDSEnums.RptOpenType)(Convert.ToInt32(dyData["PREOPENTYPE"]));
            report.FJsonContent = dyData["JSONCONTENT"] as byte[];
            report.FExtProperty = dyData["EXTPROPERTY"] as byte[];
            Guid relateRptId = dyData["RelateRptId"] == null ? Guid.Empty : new Guid(dyData["RelateRptId_Id"].ToString());
            report.FRelateRptID = relateRptId;
            report.FIsAdjustBackup = Convert.ToBoolean(dyData["IsAdjustBackup"]);
            

            // The entry is also read with as, so a missing entry name gives null and the Count
            // access throws. An empty collection produces a report with no sheets.
            DynamicObjectCollection dySheet = dyData[ormEntryId] as DynamicObjectCollection;
            //Sheet单据体
            for (int i = 0; i < dySheet.Count; i++)
            {
                EKDSheet sheet = this.BuildSheet<U>(report, dySheet[i], hasContent);
                report.Sheets.Add(sheet);
            }
            // The comparison subtracts the indexes, which sorts the sheets in ascending FIndex
            // order; for example, indexes 2, 0, 1 become 0, 1, 2. List.Sort is not stable, so
            // sheets with equal indexes may end up in either order.
            report.Sheets.Sort(delegate (EKDSheet hIndexSheet, EKDSheet lIndexSheet)
            {
                return hIndexSheet.FIndex - lIndexSheet.FIndex;
            });

            return report;
        }

        /// <summary>
        /// sheet赋值
        /// </summary>
        protected virtual T BuildSheet<T>(EKDReport report, DynamicObject dySheet, bool hasContent = true) where T : EKDSheet, new()
        {
            T sheet = new T();
            // Each field is read from the sheet entry row by property name. The reference ids are
            // not null-guarded here, unlike the report header.
            sheet.FIndex = Convert.ToInt32(dySheet["Index"]);
            sheet.FCurrencyID = Convert.ToInt64(dySheet["SheetCurrID_Id"]);
            sheet.FCurrUnit = Convert.ToInt64(dySheet["SheetCurrUnit_Id"]);
            // An empty SheetCycleID is replaced with -1 before Convert.ToInt32, so a blank cycle
            // becomes enum value -1 instead of throwing; for example, "" gives -1 and "3" gives 3.
            // A null value would still throw in ToString.
            sheet.FCycleID = (KDRptCommon.Enums.KDSEnums.enuCycle)(Convert.ToInt32((dySheet["SheetCycleID"]).ToString() == "" ? (object)(-1) : dySheet["SheetCycleID"]));
            sheet.FYear = Convert.ToInt32(dySheet["SheetYear"]);
            sheet.FPeriod = Convert.ToInt32(dySheet["SheetPeriod"]);
            sheet.FDay = Convert.ToDateTime(dySheet["SheetDay"]);
            sheet.FName = dySheet["SheetName"].ToString();

            if (hasContent)
            {
                sheet.FRptContent = dySheet["RptContent"] as byte[];
            }
            else
            {
                sheet.FRptContent = new byte[0];
            }

            // The sheet takes its report id from the parent rather than from the row, so the
            // parent must already have FRptID set.
            sheet.FRptID = report.FRptID;
            sheet.FSheetID = new Guid(dySheet["Id"].ToString());
            sheet.FSheetType = (KDRptCommon.Enums.KDSEnums.enuSheetType)(Convert.ToInt32(dySheet["SheetType"]));
            // SheetSampleSheetId is mandatory and must parse as a Guid, whereas SheetSampleID
            // further down is optional.
            sheet.FSampleSheetID = new Guid((dySheet["SheetSampleSheetId"]).ToString());
            sheet.FIsVisible = Convert.ToBoolean(dySheet["IsVisible"]);
            sheet.FIsLocked = Convert.ToBoolean(dySheet["IsLocked"]);
            //最后一个空白sheet不显示
            if (StringUtils.EqualsIgnoreCase(sheet.FName, "LastEmptySheet"))
            {
                // The name match ignores case and overrides the IsVisible value read above, so a
                // sheet named "lastemptysheet" is hidden even when the data marks it visible.
                sheet.FIsVisible = false;
            }
            // When SheetSampleID is empty, FSampleID keeps the value it got from the T
            // constructor.
            if ((dySheet["SheetSampleID"]).ToString() != "")
            {
                sheet.FSampleID = new Guid((dySheet["SheetSampleID"]).ToString());
            }
            return sheet;
        }

        /// <summary>
        /// 赋值读出
        /// </summary>
        /// <param name="dr"></param>
        /// <returns></returns>
        protected virtual T BuildReport<T>(IDataReader dr) where T : EKDReport,new()
        {
            // When the reader has no rows, the method returns default(T), which is null because T
            // is a class. The header comes from the first row only, and the header columns of
            // later rows are ignored.
            T report = default(T);

            if (dr.Read())
            {
                report = new T();
                report.FName = dr.GetString(dr.GetOrdinal("FReportName"));
                report.FNumber = dr.GetString(dr.GetOrdinal("FNumber"));
                report.FCycleID = (KDRptCommon.Enums.KDSEnums.enuCycle)(dr.GetInt32(dr.GetOrdinal("FCycleID")));
                report.FRptType = (KDRptCommon.Enums.KDSEnums.enuReportType)(dr.GetInt32(dr.GetOrdinal("FRptType")));
                report.FRptStyleType = (KDRptCommon.Enums.KDSEnums.enuRptStyleType)(dr.GetInt32(dr.GetOrdinal("FRptStyleType")));
                report.FAcctSystemId = dr.GetInt64(dr.GetOrdinal("FAcctSystemID"));
                report.FOrgId = dr.GetInt64(dr.GetOrdinal("FOrgId"));
                report.FProfitCenterId = dr.GetInt64(dr.GetOrdinal("FProfitCenterId"));
                report.FCurrencyID = dr.GetInt64(dr.GetOrdinal("FCurrencyID"));
                report.FCurrUnitID = dr.GetInt64(dr.GetOrdinal("FCurrUnitID"));
                // The typed Get methods throw on DBNull, and the Guid constructor throws on
                // malformed text, so every column read here must be non-null and well formed.
                report.FRptID = new Guid(dr.GetString(dr.GetOrdinal("FRptID")));
                report.FDescription = dr.GetString(dr.GetOrdinal("FDescription"));
                report.FSampleID = new Guid(dr.GetString(dr.GetOrdinal("FRptSampleID")));
                // Here FChecked and FDeleted come from "1"-valued text columns, not from
                // DocumentStatus as in the DynamicObject overload.
                report.FChecked = dr.GetString(dr.GetOrdinal("FChecked")) == "1";
                report.FDeleted = dr.GetString(dr.GetOrdinal("FDeleted")) == "1";
                report.FYear = dr.GetInt32(dr.GetOrdinal("FYear"));
                report.FPeriod = dr.GetInt32(dr.GetOrdinal("FPeriod"));
                report.FDay = dr.GetDateTime(dr.GetOrdinal("FDay"));
                report.FCreateOrgId = dr.GetInt64(dr.GetOrdinal("FCreateOrgId"));
                report.FUseOrgId = dr.GetInt64(dr.GetOrdinal("FUseOrgId"));
                report.FCreatorId = dr.GetInt64(dr.GetOrdinal("FCreatorId"));
                report.FCreateDate = dr.GetDateTime(dr.GetOrdinal("FCreateDate"));
                report.FModifierId = dr.GetInt64(dr.GetOrdinal("FModifierId"));
                report.FModifyDate = dr.GetDateTime(dr.GetOrdinal("FModifyDate"));
                // VerifyStatus is read through the indexer and Convert.ToBoolean, so it accepts
                // any value that converts to a boolean rather than requiring a boolean column
                // type.
                report.VerifyStatus = Convert.ToBoolean(dr["VerifyStatus"]);
                report.FVersion = dr.GetString(dr.GetOrdinal("FVersion"));
                // The blob is read while the reader still sits on the first row, which is also the
                // row that supplies the first sheet in the loop below.
                report.FRptStyle = ReadBytesFromDataReader(dr, "FRptStyle");

                EKDSheet sheet;
                // A do-while is used because the row fetched by the first Read has not yet been
                // turned into a sheet. The loop then advances until Read returns false, so it
                // consumes the whole reader and treats every row as a sheet of this one report.
                do
                {
                    // This loop always creates a plain EKDSheet whatever T is, and it fills only
                    // the columns listed here.
                    sheet = new EKDSheet();
                    sheet.FIndex = dr.GetInt32(dr.GetOrdinal("FIndex"));
                    sheet.FCurrencyID = dr.GetInt64(dr.GetOrdinal("FSheetCurrID"));
                    sheet.FCurrUnit = dr.GetInt64(dr.GetOrdinal("FSheetCurrUnit"));
                    sheet.FCycleID = (KDRptCommon.Enums.KDSEnums.enuCycle)(dr.GetInt32(dr.GetOrdinal("FSheetCycleID")));
                    sheet.FYear = dr.GetInt32(dr.GetOrdinal("FSheetYear"));
                    sheet.FPeriod = dr.GetInt32(dr.GetOrdinal("FSheetPeriod"));
                    sheet.FDay = dr.GetDateTime(dr.GetOrdinal("FSheetDay"));
                    sheet.FName = dr.GetString(dr.GetOrdinal("FName"));
                    sheet.FRptContent = ReadBytesFromDataReader(dr, "FRptContent");
                    sheet.FRptID = report.FRptID;
                    sheet.FSheetID = new Guid(dr.GetString(dr.GetOrdinal("FSheetID")));
                    sheet.FSheetType = (KDRptCommon.Enums.KDSEnums.enuSheetType)(dr.GetInt32(dr.GetOrdinal("FSheetType")));
                    sheet.FSampleID = new Guid((dr.GetString(dr.GetOrdinal("FSampleID"))));
                    sheet.FSampleSheetID = new Guid(dr.GetString(dr.GetOrdinal("FSheetSampleSheetID")));
                    report.Sheets.Add(sheet);
                } while (dr.Read());

                // The sort is the same ascending-by-FIndex comparison used in the DynamicObject
                // overload.
                report.Sheets.Sort(delegate (EKDSheet hIndexSheet, EKDSheet lIndexSheet)
                {
                    return hIndexSheet.FIndex - lIndexSheet.FIndex;
                });
            }

            return report;
        }

        /// <summary>
        /// 从DataReader中流式读取字节数组
        /// </summary>
        /// <param name="dr"></param>
        /// <param name="sfield">字段名</param>
        protected virtual byte[] ReadBytesFromDataReader(IDataReader dr, string sfield)
        {
            // The column is read in chunks of up to 4096 bytes. The offset advances by each
            // chunk's length, and reading stops when GetBytes returns 0. For example, a 10000-byte
            // value is read as 4096, 4096 and 1808 bytes, then a 0 ends the loop, giving a
            // 10000-byte array.
            byte[] byteData = null;
            using (MemoryStream stream = new MemoryStream())
            {
                long index = 0;
                int n = 0;
                byte[] buffer = new byte[4096];

                do
                {
                    // The cast from long to int is exact, because no call requests more than 4096
                    // bytes. The ordinal is looked up again on every call.
                    n = (int)dr.GetBytes(dr.GetOrdinal(sfield), index, buffer, 0, 4096);
                    if (n > 0)
                    {
                        index += n;
                        stream.Write(buffer, 0, n);
                    }
                } while (n > 0);

                // A zero-length value leaves the stream empty, so the method returns an empty
                // array and not null.
                byteData = stream.ToArray();
            }
            return byteData;
        }
        #endregion
        #region GetSummaryRptOrg
        /// <summary>
        /// 汇总报表取汇总范围
        /// </summary>
        private Tuple<string, string> GetSummaryRptOrg(Context ctx, string rptId)
        {
            // Rows with FTYPE 0 go into the first string and rows with FTYPE 1 into the second,
            // each as a comma-joined list of FID values. For example, rows (0,101), (1,7), (0,102)
            // give ("101,102", "7"). Rows with any other FTYPE are dropped.
            var orgEntity = new KDSReportInfoService().GetSummaryRptOrg(ctx, rptId);
            if (orgEntity.Count > 0)
            {
                string multOrg = string.Join(",", orgEntity.Where(p => Convert.ToInt64(p["FTYPE"]) == 0).Select(w => w["FID"].ToString()));
                string multScope = string.Join(",", orgEntity.Where(p => Convert.ToInt64(p["FTYPE"]) == 1).Select(w => w["FID"].ToString()));

                return new Tuple<string, string>(multOrg, multScope);
            }

            // When there are no rows the method returns null, not a pair of empty strings, and
            // BuildReport then leaves both scope fields unchanged.
            return null;
        }
        #endregion
        #region 校验


        #region CheckSingleExist
        /// <summary>
        /// 校验报表单期时，是否存在同样的报表
        /// </summary>
        public virtual Guid CheckSingleExist(Kingdee.BOS.Context ctx, Kingdee.BOS.KDSContext kdsContext, EKDReport report)
        {
            // ExceptSelf is optional, and when it is absent the report's own row also counts as a
            // match. Its value must be convertible by Convert.ToBoolean.
            object exceptObj;
            bool exceptSelfRpt = false;
            if (kdsContext.CustomParams.TryGetValue("ExceptSelf", out exceptObj))
            {
                exceptSelfRpt = Convert.ToBoolean(exceptObj);
            }

            StringBuilder str = new StringBuilder();
            // Only the table name, which comes from ReportServiceTypeManager, is formatted into
            // the text. Every compared value is passed as a parameter.
            str.AppendFormat("SELECT T0.FRPTID FROM {0} T0", ReportServiceTypeManager.GetRptTableName(kdsContext));
            // A row matches only when all twelve parameters are equal: accounting system,
            // organisation, profit center, policy, year, period, cycle, currency, currency unit,
            // number, report type and style type.
            str.AppendLine(" WHERE T0.FACCTSYSTEMID=@FACCTSYSTEMID AND T0.FORGID=@FORGID AND T0.FPROFITCENTERID=@FPROFITCENTERID AND T0.FPOLICYID=@FPOLICYID ");
            str.AppendLine(" AND T0.FYEAR=@FYEAR AND T0.FPERIOD=@FPERIOD AND T0.FCYCLEID=@FCYCLEID ");
            str.AppendLine(" AND T0.FCURRENCYID=@FCURRENCYID AND T0.FCURRUNITID=@FCURRUNITID AND T0.FNUMBER=@FNUMBER");
            str.AppendLine(" AND T0.FRPTTYPE=@FRPTTYPE AND T0.FRPTSTYLETYPE=@FRPTSTYLETYPE");
            List<SqlParam> parameters = new List<SqlParam>
            {
                new SqlParam("@FACCTSYSTEMID",KDDbType.Int64,report.FAcctSystemId),
                new SqlParam("@FORGID",KDDbType.Int64,report.FOrgId),
                new SqlParam("@FPROFITCENTERID",KDDbType.Int64,report.FProfitCenterId),
                new SqlParam("@FPOLICYID",KDDbType.Int64,report.FAcctPolicyId),
                new SqlParam("@FYEAR",KDDbType.Int32,report.FYear),
                new SqlParam("@FPERIOD",KDDbType.Int32,report.FPeriod),
                new SqlParam("@FCYCLEID",KDDbType.Int32,(int)report.FCycleID),
                new SqlParam("@FCURRENCYID",KDDbType.Int64,report.FCurrencyID),
                new SqlParam("@FCURRUNITID",KDDbType.Int64,report.FCurrUnitID),
                new SqlParam("@FNUMBER",KDDbType.String,report.FNumber),
                new SqlParam("@FRPTTYPE",KDDbType.Int32,(int)report.FRptType),
                new SqlParam("@FRPTSTYLETYPE",KDDbType.Int32,(int)report.FRptStyleType),
            };
            if (exceptSelfRpt)
            {
                // Leaving out the report's own id stops a report that is being edited from
                // counting as its own duplicate.
                str.Append(" AND T0.FRptID !=@FRptID");
                parameters.Add(new SqlParam("@FRptID", KDDbType.String, report.FRptID.ToString()));
            }
            // When nothing matches, the Guid.Empty text passed as the default comes back and
            // parses to Guid.Empty. A returned value that is not valid Guid text makes the Guid
            // constructor throw.
            string existId = DBUtils.ExecuteScalar<string>(ctx, str.ToString(), Guid.Empty.ToString(), parameters.ToArray());
            return new Guid(existId);
        }
        #endregion
        #region CheckSampleExist
        /// <summary>
        /// 校验报表模板时，是否存在同样的报表
        /// </summary>
        public virtual Guid CheckSampleExist(Context ctx, KDSContext kdsContext, EKDReport report)
        {
            // A template check compares fewer fields than the single-period check. Only the
            // number, report type, style type, accounting system, organisation and profit center
            // must match; year, period, cycle and currency are ignored.
            string sql = null;
            StringBuilder strSql = new StringBuilder();
            Guid existRptId = Guid.Empty;
            object exceptObj;
            bool exceptSelfRpt = false;
            if (kdsContext.CustomParams.TryGetValue("ExceptSelf", out exceptObj))
            {
                exceptSelfRpt = Convert.ToBoolean(exceptObj);
            }

            try
            {
                strSql.AppendFormat(" Select Distinct R.FRptID From {0} R ", ReportServiceTypeManager.GetRptTableName(kdsContext));
                strSql.AppendLine(" Where R.FNumber = @fnumber And R.FRptType = @frpttype And R.FRptStyleType = @frptstyletype ");
                //加上会计体系，财务组织，利润中心
                strSql.AppendLine(" AND R.FAcctSystemID=@FAcctSystemID AND R.FOrgId=@FOrgId AND R.FProfitCenterId=@FProfitCenterId");

                List<SqlParam> paras = new List<SqlParam>();
                paras.Add(new SqlParam("@fnumber", KDDbType.String, report.FNumber));
                paras.Add(new SqlParam("@frpttype", KDDbType.Int32, (int)report.FRptType));
                paras.Add(new SqlParam("@frptstyletype", KDDbType.Int32, (int)report.FRptStyleType));
                paras.Add(new SqlParam("@FAcctSystemID", KDDbType.Int64, report.FAcctSystemId));
                paras.Add(new SqlParam("@FOrgId", KDDbType.Int64, report.FOrgId));
                paras.Add(new SqlParam("@FProfitCenterId", KDDbType.Int64, report.FProfitCenterId));

                if (exceptSelfRpt)
                {
                    strSql.AppendLine(" AND R.FRptID !=@FRptID");
                    paras.Add(new SqlParam("@FRptID", KDDbType.String, report.FRptID.ToString()));
                }

                // The DISTINCT query is wrapped in Select Top 1, so at most one id comes back even
                // when several rows match.
                sql = "Select Top 1 T.* From (" + strSql.ToString() + ") T";
                object otmp = DBUtils.ExecuteScalar(ctx, sql, paras);
                // A null scalar means no row matched, and the method then returns Guid.Empty.
                if (otmp != null)
                {
                    existRptId = new Guid(otmp.ToString());
                }
                else
                {
                    existRptId = Guid.Empty;
                }
            }
            catch (Exception exc)
            {
                // Any failure, including a failed Guid parse, is rethrown as KDExceptionDatabase
                // with code "000502" and the SQL text. If the failure happens before the wrapped
                // query is built, that SQL text is still null.
                throw new KDExceptionDatabase("000502", sql, exc.Message);
            }

            return existRptId;
        }

        #endregion
        #region CheckCustReportExist
        /// <summary>
        /// 校验自定义报表是否存在，默认视为不存在
        /// </summary>
        public virtual Guid CheckCustReportExist(Kingdee.BOS.Context ctx, Kingdee.BOS.KDSContext kdsContext, EKDReport report)
        {
            // The method returns Guid.Empty for every input, so every custom report is reported as
            // not existing.
            return Guid.Empty;
        }

        #endregion


        #endregion

    }
}
