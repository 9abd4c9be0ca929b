/*
 * Answers report-information queries, mostly by forwarding each call to a RptInfoServiceFunc
 * returned by ReportServiceTypeManager.GetReportService for the caller's KDSContext, so the
 * context picks the implementation that does the work. Four methods skip that helper and run
 * parameterized SQL through DBUtils.ExecuteDynamicObject against organization, account-system and
 * summary-scope tables. Three methods construct RptInfoServiceFunc directly, and one constructs
 * KDSCommonService, so for those the KDSContext plays no part. The class has no fields, so it
 * carries nothing from one call to the next, and each method resolves its service when it is
 * called.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.JSON;
using Kingdee.BOS.KDSReportEntity.BusinessClass;
using Kingdee.BOS.KDSReportEntity.Entity;
using Kingdee.BOS.KDSReportEntity.Model;
using Kingdee.BOS.Contracts;

namespace Kingdee.BOS.App.KDSService
{
    /// <summary>
    /// Stateless implementation of IKDSReportInfoService; callers may invoke any member in any
    /// order because every method resolves or constructs its worker inside its own body.
    /// </summary>
    public class KDSReportInfoService : IKDSReportInfoService
    {
        #region Implementation of IKDSReportInfoService
        /// <summary>
        /// The KDSContext is used twice: first to choose the RptInfoServiceFunc implementation,
        /// then passed on to it.
        /// </summary>
        public DynamicObjectCollection GetSampleList(Context ctx, KDSContext kdsContext) {
            RptInfoServiceFunc oServiceFunc = ReportServiceTypeManager.GetReportService<RptInfoServiceFunc>(kdsContext);
            return oServiceFunc.GetSampleList(ctx, kdsContext);
        }

        /// <summary>
        /// 获取账套列表
        /// </summary>
        public DynamicObjectCollection GetAccountSystemList(Context ctx) {
            // The locale test sits in the INNER JOIN condition, so an account system with no name
            // row for the user's locale is left out of the result rather than returned with a null
            // name.
            string strSql = @"SELECT OAS.FACCTSYSTEMID,OAS.FNUMBER,OASL.FNAME FROM T_ORG_ACCOUNTSYSTEM_L OASL
                    INNER JOIN T_ORG_ACCOUNTSYSTEM OAS ON OASL.FACCTSYSTEMID = OAS.FACCTSYSTEMID AND OASL.FLOCALEID =@FLOCALEID ";
            // The user's locale id is bound as a 32-bit parameter, so the FNAME values come back
            // in the caller's language; no other filter applies, so every account system with a
            // matching name row is listed.
            return DBUtils.ExecuteDynamicObject(ctx, strSql, null, null, CommandType.Text, new SqlParam("@FLOCALEID", KDDbType.Int32, ctx.UserLocale.LCID));
        }

        public DynamicObjectCollection GetOrganizationList(Context ctx)
        {
           // Each result row pairs an organization with one account system it heads through
           // T_ORG_ACCTSYSENTRY, so an organization in two account systems yields two rows;
           // DISTINCT only removes rows identical in all four columns.
           string strSql = @"SELECT DISTINCT ORG.FORGID, ORGL.FNAME,ORG.FNUMBER,OAS.FACCTSYSTEMID FROM T_ORG_ORGANIZATIONS ORG
                INNER JOIN T_ORG_ORGANIZATIONS_L ORGL ON ORG.FORGID = ORGL.FORGID AND ORGL.FLOCALEID =@FLOCALEID
                INNER JOIN T_ORG_ACCTSYSENTRY OASE ON ORG.FORGID = OASE.FMAINORGID
                INNER JOIN T_ORG_ACCOUNTSYSTEM OAS ON OAS.FACCTSYSTEMID = OASE.FACCTSYSTEMID ";
           // Same locale binding as the account-system list, applied to the organization name
           // join.
           return DBUtils.ExecuteDynamicObject(ctx, strSql, null, null, CommandType.Text, new SqlParam("@FLOCALEID", KDDbType.Int32, ctx.UserLocale.LCID));
        }

        public DynamicObjectCollection GetSummaryRptOrg(Context ctx, string rptId)
        {
            // Returns the FTYPE and FID rows recorded for one report id, or an empty collection
            // when the report has none.
            string strSql = @"SELECT FTYPE,FID FROM T_CR_SUMMARYSCOPEORG WHERE FRPTID=@FRPTID ";
            // The report id is bound as a non-Unicode string parameter rather than concatenated
            // into the SQL text.
            return DBUtils.ExecuteDynamicObject(ctx, strSql, null, null, CommandType.Text, new SqlParam("@FRPTID", KDDbType.AnsiString, rptId));
        }

        /// <summary>
        /// Guid overload; the string overload below forwards to the matching string-taking method
        /// on the service.
        /// </summary>
        public bool SampleUsed(Context ctx, KDSContext kdsContext, Guid rptid) {
            RptInfoServiceFunc oServiceFunc = ReportServiceTypeManager.GetReportService<RptInfoServiceFunc>(kdsContext);
            return oServiceFunc.SampleUsed(ctx, kdsContext, rptid);
        }

        public bool SampleUsed(Context ctx, KDSContext kdsContext, string rptid)
        {
            RptInfoServiceFunc oServiceFunc = ReportServiceTypeManager.GetReportService<RptInfoServiceFunc>(kdsContext);
            return oServiceFunc.SampleUsed(ctx, kdsContext, rptid);
        }

        public DynamicObjectCollection GetSampleSheetList(Context ctx, KDSContext kdsContext)
        {
            RptInfoServiceFunc oServiceFunc = ReportServiceTypeManager.GetReportService<RptInfoServiceFunc>(kdsContext);
            return oServiceFunc.GetSampleSheetList(ctx, kdsContext);
        }

        public bool CheckReportExistsById(Context ctx, KDSContext kdsContext, Guid reportId)
        {
            RptInfoServiceFunc oServiceFunc = ReportServiceTypeManager.GetReportService<RptInfoServiceFunc>(kdsContext);
            return oServiceFunc.CheckReportExistsById(ctx, kdsContext, reportId);
        }

        public Guid CheckReportExistsByNumber(Context ctx, KDSContext kdsContext, string reportNumber, int reportType)
        {
            RptInfoServiceFunc oServiceFunc = ReportServiceTypeManager.GetReportService<RptInfoServiceFunc>(kdsContext);
            return oServiceFunc.CheckReportExistsByNumber(ctx, kdsContext, reportNumber, reportType);
        }

        /// <summary>
        /// hasContent defaults to true and is passed through unchanged; here kdsContext only
        /// selects the service and is not forwarded.
        /// </summary>
        public EKDReport GetReportDetail(Context ctx, KDSContext kdsContext, Guid greportid, bool hasContent = true)
        {
            RptInfoServiceFunc oServiceFunc = ReportServiceTypeManager.GetReportService<RptInfoServiceFunc>(kdsContext);
            return oServiceFunc.GetReportDetail(ctx, greportid, hasContent);
        }

        public JSONObject GetReportJSON(Context ctx, KDSContext kdsContext, Guid greportid)
        {
            RptInfoServiceFunc oServiceFunc = ReportServiceTypeManager.GetReportService<RptInfoServiceFunc>(kdsContext);
            return oServiceFunc.GetReportJSON(ctx, greportid);
        }

        /// <summary>
        /// Batch form of the single-report lookup, forwarding the whole id list in one call with
        /// the same hasContent flag.
        /// </summary>
        public IList<EKDReport> GetReportDetail(Context ctx, KDSContext kdsContext, IList<Guid> lstRptIds, bool hasContent = true)
        {
            RptInfoServiceFunc oServiceFunc = ReportServiceTypeManager.GetReportService<RptInfoServiceFunc>(kdsContext);
            return oServiceFunc.GetReportDetail(ctx, lstRptIds, hasContent);
        }

        public EKDReport GetSheetDetail(Context ctx, KDSContext kdsContext, Guid gsheetid)
        {
            RptInfoServiceFunc oServiceFunc = ReportServiceTypeManager.GetReportService<RptInfoServiceFunc>(kdsContext);
            // The sheet lookup is invoked with KDSEKDSReport as its type argument, and the result
            // is returned to callers as an EKDReport.
            return oServiceFunc.GetSheetDetail<KDSEKDSReport>(ctx, kdsContext, gsheetid);
        }

        /// <summary>
        /// The items dictionary and the report are forwarded as given; the kdsContext is not.
        /// </summary>
        public List<object> GetDeleteItemDataInfo(Context ctx, KDSContext kdsContext, Dictionary<string, EKDItem> dctItems, EKDReport report)
        {
            RptInfoServiceFunc oServiceFunc = ReportServiceTypeManager.GetReportService<RptInfoServiceFunc>(kdsContext);
            return oServiceFunc.GetDeleteItemDataInfo(ctx, dctItems, report);
        }

        /// <summary>
        /// CheckSingleExist, CheckSampleExist and CheckCustReportExist share one shape: each takes
        /// a whole report object and returns the Guid produced by its same-named service method.
        /// </summary>
        public Guid CheckSingleExist(Context ctx, KDSContext kdsContext, EKDReport report)
        {
            RptInfoServiceFunc oServiceFunc = ReportServiceTypeManager.GetReportService<RptInfoServiceFunc>(kdsContext);
            return oServiceFunc.CheckSingleExist(ctx, kdsContext, report);
        }

        public Guid CheckSampleExist(Context ctx, KDSContext kdsContext, EKDReport report)
        {
            RptInfoServiceFunc oServiceFunc = ReportServiceTypeManager.GetReportService<RptInfoServiceFunc>(kdsContext);
            return oServiceFunc.CheckSampleExist(ctx, kdsContext, report);
        }

        public Guid CheckCustReportExist(Context ctx, KDSContext kdsContext, EKDReport report)
        {
            RptInfoServiceFunc oServiceFunc = ReportServiceTypeManager.GetReportService<RptInfoServiceFunc>(kdsContext);
            return oServiceFunc.CheckCustReportExist(ctx, kdsContext, report);
        }

        /// <summary>
        /// Unlike the three checks above, this one takes only a report id.
        /// </summary>
        public Guid CheckNewSampleExist(Context ctx, KDSContext kdsContext, Guid rptid)
        {
            RptInfoServiceFunc oServiceFunc = ReportServiceTypeManager.GetReportService<RptInfoServiceFunc>(kdsContext);
            return oServiceFunc.CheckNewSampleExist(ctx, kdsContext, rptid);
        }

        public DynamicObjectCollection GetOrgIDByAcctSystemId(Context ctx, long acctSystemId)
        {
            // Lists the organizations that head entries of one account system; there is no
            // DISTINCT, so an organization appearing in several entries of that system is returned
            // once per entry.
            string strSql = @"SELECT TOOG.FORGID FROM T_ORG_ACCOUNTSYSTEM TOAS
                INNER JOIN T_ORG_ACCTSYSENTRY TOAE ON TOAS.FACCTSYSTEMID=TOAE.FACCTSYSTEMID 
                INNER JOIN T_ORG_ORGANIZATIONS TOOG ON TOOG.FORGID=TOAE.FMAINORGID
                WHERE TOAS.FACCTSYSTEMID = @FACCTSYSTEMID ";
            // The id is bound as a 64-bit parameter to match the long argument.
            return DBUtils.ExecuteDynamicObject(ctx, strSql, null, null, CommandType.Text, new SqlParam("@FACCTSYSTEMID", KDDbType.Int64, acctSystemId));
        }

        /// <summary>
        /// Method name kept as spelled on the interface; it forwards to the identically spelled
        /// service method.
        /// </summary>
        public string GetReprotShowInformation(Context ctx, KDSContext kdsContext, Guid rptId)
        {
            RptInfoServiceFunc oServiceFunc = ReportServiceTypeManager.GetReportService<RptInfoServiceFunc>(kdsContext);
            return oServiceFunc.GetReprotShowInformation(ctx, kdsContext, rptId);
        }


        public DynamicObjectCollection GetReportAttachment(Context ctx, KDSContext kdsContext, Guid rptId)
        {
            RptInfoServiceFunc oServiceFunc = ReportServiceTypeManager.GetReportService<RptInfoServiceFunc>(kdsContext);
            return oServiceFunc.GetReportAttachment(ctx, rptId);
        }

        /// <summary>
        /// Returns the raw bytes of one attachment, looked up by file id rather than by report id.
        /// </summary>
        public byte[] GetReportAttachmentBody(Context ctx, KDSContext kdsContext, Guid fileId)
        {
            RptInfoServiceFunc oServiceFunc = ReportServiceTypeManager.GetReportService<RptInfoServiceFunc>(kdsContext);
            return oServiceFunc.GetReportAttachmentBody(ctx, fileId);
        }

        public string GetSampleLockPwd(Context ctx, KDSContext kdsContext, string rptId)
        {
            RptInfoServiceFunc oServiceFunc = ReportServiceTypeManager.GetReportService<RptInfoServiceFunc>(kdsContext);
            // Only ctx and the report id reach the service; kdsContext serves solely to pick it.
            return oServiceFunc.GetSampleLockPwd(ctx, rptId);
        }

        public bool SetSampleLockPwd(Context ctx, KDSContext kdsContext, string rptId, string pwd, string salt)
        {
            RptInfoServiceFunc oServiceFunc = ReportServiceTypeManager.GetReportService<RptInfoServiceFunc>(kdsContext);
            // The password and salt strings are forwarded unchanged, and the service's bool result
            // is returned as is.
            return oServiceFunc.SetSampleLockPwd(ctx, rptId, pwd, salt);
        }

        /// <summary>
        /// Returns a string-keyed map of flags for the given form id, as built by the service.
        /// </summary>
        public Dictionary<string, bool> GetOwnerPermission(Context ctx, KDSContext kdsContext, string formId)
        {
            RptInfoServiceFunc oServiceFunc = ReportServiceTypeManager.GetReportService<RptInfoServiceFunc>(kdsContext);
            return oServiceFunc.GetOwnerPermission(ctx, formId);
        }

        public string GetAuditorByRptId(Context ctx, KDSContext kdsContext, string rptId)
        {
            RptInfoServiceFunc oServiceFunc = ReportServiceTypeManager.GetReportService<RptInfoServiceFunc>(kdsContext);
            return oServiceFunc.GetAuditorByRptId(ctx, rptId);
        }

        public Dictionary<string, long> GetRptInfo(Context ctx, KDSContext kdsContext, string rptId)
        {
            RptInfoServiceFunc oServiceFunc = ReportServiceTypeManager.GetReportService<RptInfoServiceFunc>(kdsContext);
            return oServiceFunc.GetRptInfo(ctx, rptId);
        }

        /// <summary>
        /// No context is available here, so a plain RptInfoServiceFunc is constructed instead of
        /// one resolved through ReportServiceTypeManager.
        /// </summary>
        public Dictionary<int, KDDynamicRangeSchemeGroup> GetDynamicReportSchemes(EKDReport report)
        {
            RptInfoServiceFunc oServiceFunc = new RptInfoServiceFunc();
            return oServiceFunc.GetDynamicReportSchemes(report);
        }

        /// <summary>
        /// Two overloads: this one takes a Guid report id, and the next takes a string id plus a
        /// control node, which is forwarded as well.
        /// </summary>
        public DataTable GetReportVerification(Context ctx, KDSContext kdsContext, Guid rptId)
        {
            RptInfoServiceFunc oServiceFunc = ReportServiceTypeManager.GetReportService<RptInfoServiceFunc>(kdsContext);
            return oServiceFunc.GetReportVerification(ctx, rptId);
        }

        public DataTable GetReportVerification(Context ctx, KDSContext kdsContext, string rptId, string controlNode)
        {
            RptInfoServiceFunc oServiceFunc = ReportServiceTypeManager.GetReportService<RptInfoServiceFunc>(kdsContext);
            return oServiceFunc.GetReportVerification(ctx, rptId, controlNode);
        }

        /// <summary>
        /// Forwards both the report and sheet ids with the code to compare and returns the
        /// service's bool answer.
        /// </summary>
        public bool CheckSheetVerificationCode(Context ctx, KDSContext kdsContext, Guid rptId, Guid sheetId, string verifyCode)
        {
            RptInfoServiceFunc oServiceFunc = ReportServiceTypeManager.GetReportService<RptInfoServiceFunc>(kdsContext);
            return oServiceFunc.CheckSheetVerificationCode(ctx, rptId, sheetId, verifyCode);
        }

        /// <summary>
        /// Plural form takes a Guid id; the singular form below takes a string id and a control
        /// node; both forward the kdsContext.
        /// </summary>
        public DataTable GetReportItemRelations(Context ctx, KDSContext kdsContext, Guid rptId)
        {
            RptInfoServiceFunc oServiceFunc = ReportServiceTypeManager.GetReportService<RptInfoServiceFunc>(kdsContext);
            return oServiceFunc.GetReportItemRelations(ctx, kdsContext, rptId);
        }

        public DataTable GetReportItemRelation(Context ctx, KDSContext kdsContext, string rptId, string controlNode)
        {
            RptInfoServiceFunc oServiceFunc = ReportServiceTypeManager.GetReportService<RptInfoServiceFunc>(kdsContext);
            return oServiceFunc.GetReportItemRelation(ctx, kdsContext, rptId, controlNode);
        }

        /// <summary>
        /// Whole-report item data; the overload below narrows the request to one sheet by its
        /// index.
        /// </summary>
        public DataTable GetItemData(Context ctx, KDSContext kdsContext, EKDReport report)
        {
            RptInfoServiceFunc oServiceFunc = ReportServiceTypeManager.GetReportService<RptInfoServiceFunc>(kdsContext);
            return oServiceFunc.GetItemData(ctx, kdsContext, report);
        }

        public DataTable GetItemData(Context ctx, KDSContext kdsContext, EKDReport report, int sheetIndex)
        {
            RptInfoServiceFunc oServiceFunc = ReportServiceTypeManager.GetReportService<RptInfoServiceFunc>(kdsContext);
            return oServiceFunc.GetItemData(ctx, kdsContext, report, sheetIndex);
        }

        public DataTable GetItemRelationData(Context ctx, KDSContext kdsContext, EKDReport report)
        {
            RptInfoServiceFunc oServiceFunc = ReportServiceTypeManager.GetReportService<RptInfoServiceFunc>(kdsContext);
            return oServiceFunc.GetItemRelationData(ctx, kdsContext, report);
        }

        /// <summary>
        /// Returns the service's bool for whether the report's items need recalculation.
        /// </summary>
        public bool IsNeedRecalcItem(Context ctx, KDSContext kdsContext, Guid rptId)
        {
            RptInfoServiceFunc oServiceFunc = ReportServiceTypeManager.GetReportService<RptInfoServiceFunc>(kdsContext);
            return oServiceFunc.IsNeedRecalcItem(ctx, kdsContext, rptId);
        }

        /// <summary>
        /// The public name says summary, but the call goes to GetDynamicReportDimensionDatas; the
        /// next overload adds a sheet index.
        /// </summary>
        public Dictionary<string, List<KDDynamicDimensionDataGroup>> GetDynamicReportSummaryDimensionData(Context ctx, KDSContext kdsContext, EKDReport report)
        {
            RptInfoServiceFunc oServiceFunc = ReportServiceTypeManager.GetReportService<RptInfoServiceFunc>(kdsContext);
            return oServiceFunc.GetDynamicReportDimensionDatas(ctx, kdsContext, report);
        }

        public Dictionary<string, List<KDDynamicDimensionDataGroup>> GetDynamicReportSummaryDimensionData(Context ctx, KDSContext kdsContext, EKDReport report, int sheetIndex)
        {
            RptInfoServiceFunc oServiceFunc = ReportServiceTypeManager.GetReportService<RptInfoServiceFunc>(kdsContext);
            return oServiceFunc.GetDynamicReportDimensionDatas(ctx, kdsContext, report, sheetIndex);
        }

        /// <summary>
        /// Delegates to a newly constructed KDSCommonService and returns its string-to-string map
        /// for the given dimension ids.
        /// </summary>
        public Dictionary<string, string> GetRptDimensionAndFlexItemNumberMap(Context ctx, int[] dimensionIds)
        {
            KDSCommonService kdsCommonService = new KDSCommonService();
            return kdsCommonService.GetRptDimensionAndFlexItemNumberMap(ctx, dimensionIds);
        }

        /// <summary>
        /// Uses a directly constructed RptInfoServiceFunc, since no KDSContext is passed in.
        /// </summary>
        public bool IsReportHasBeforeAdjustEntry(Context ctx, Guid rptId)
        {
            RptInfoServiceFunc oServiceFunc = new RptInfoServiceFunc();
            return oServiceFunc.IsReportHasBeforeAdjustEntry(ctx, rptId);
        }

        /// <summary>
        /// Returns the collection of items the service reports as needing recalculation for this
        /// report.
        /// </summary>
        public CauseRecalItemCollection GetCauseRptRecalItems(Context ctx, KDSContext kdsContext, Guid rptId)
        {
            RptInfoServiceFunc oServiceFunc = ReportServiceTypeManager.GetReportService<RptInfoServiceFunc>(kdsContext);
            return oServiceFunc.GetCauseRptRecalItems(ctx, kdsContext, rptId);
        }

        /// <summary>
        /// Single-report formula check returning a DataTable; the overload below checks a list of
        /// report ids and returns RepeatItemData entries instead.
        /// </summary>
        public DataTable CheckItemFormula(Context ctx, KDSContext kdsContext, EKDReport report)
        {
            RptInfoServiceFunc oServiceFunc = ReportServiceTypeManager.GetReportService<RptInfoServiceFunc>(kdsContext);
            return oServiceFunc.CheckItemFormula(ctx, kdsContext, report);
        }

        public IList<RepeatItemData> CheckItemFormula(Context ctx, IList<string> lstRptId)
        {
            // The list overload also has no KDSContext, so it uses a plainly constructed
            // RptInfoServiceFunc.
            RptInfoServiceFunc oServiceFunc = new RptInfoServiceFunc();
            return oServiceFunc.CheckItemFormula(ctx, lstRptId);
        }

        #endregion

    }
}
