/*
 * Exports one consolidation-system report for an API caller and wraps the outcome in a JSON reply.
 * GetReportData parses the JSON parameters and sends the call to one of four fetchers, chosen by
 * report type. Each fetcher checks the requested data format, turns business numbers into database
 * ids, finds the template ("sample") row and then the concrete report row for the period and
 * currency. It then hands that report id to GetReportDataById, which runs the permission checks
 * and the export. The first exported file name is then either read back as text or turned into a
 * cached download link. No state is kept between calls.
 */
using Kingdee.BOS.App.Data;
using Kingdee.BOS.App.KDSCaculateService;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Permission;
using Kingdee.BOS.Core.Permission.Objects;
using Kingdee.BOS.JSON;
using Kingdee.BOS.KDSReportCommon;
using Kingdee.BOS.KDSReportCommon.Enums;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using enuReportType = Kingdee.BOS.KDSReportCommon.Enums.KDSEnums.enuReportType;
namespace Kingdee.BOS.App.KDSService
{
    /// <summary>
    /// Stateless implementation of IKDSReportAPIService: it has no fields, so each call resolves
    /// everything from the Context and the JSON argument.
    /// </summary>
    public class KDSReportAPIService : IKDSReportAPIService
    {

        /// <summary>
        /// 数据输出
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="strApiParam">API参数（JSON），包括报表类型、周期、年、期、报表模板编码、核算体系、核算策略、组织、币种、币种单位、抵消范围类型、合并范围、损益中心、数据类型[Excel/ItemData/Json]、结果类型</param>
        /// <returns></returns>
        public string GetReportData(Context ctx, string strApiParam)
        {
            // Status "0" means success and "1" means failure. The message and result start empty,
            // so the reply always carries all three keys even when nothing was exported.
            string Err = string.Empty;
            string status = "0";
            string result = string.Empty;
            // The payload is parsed once. Each lookup below supplies a fallback of 0 or an empty
            // string for its key.
            JSONObject jsonData = JSONObject.Parse(strApiParam);

            //报表类型
            jsonData.TryGetValue("ReportType", 0, out int ReportTypeInt);
            // Casting an int to an enum performs no range check, so a number that matches no
            // listed report type falls into the unsupported-type branch further down.
            KDSEnums.enuReportType ReportType = (KDSEnums.enuReportType)ReportTypeInt;

            //报表周期
            jsonData.TryGetValue("CycleType", 0, out int CycleType);

            //会计年
            jsonData.TryGetValue("Year", 0, out int Year);

            //会计期
            jsonData.TryGetValue("Period", 0, out int Period);

            //报表模板编码
            jsonData.TryGetValue("ReportNumber", "", out string ReportNumber);

            //核算体系编码
            jsonData.TryGetValue("AcctSystemNumber", "", out string AcctSystemNumber);

            //组织编码
            jsonData.TryGetValue("OrgNumber", "", out string OrgNumber);

            //核算策略编码
            jsonData.TryGetValue("AcctPolicyNumber", "", out string AcctPolicyNumber);

            //币种编码
            jsonData.TryGetValue("CurrencyNumber", "", out string CurrencyNumber);

            //币种单位
            jsonData.TryGetValue("CurrUnitNumber", "", out string CurrencyUnitNumber);

            //抵消范围类型
            jsonData.TryGetValue("ScopeTypeNumber", "", out string ScopeTypeNumber);

            //合并范围
            jsonData.TryGetValue("ScopeNumber", "", out string ScopeNumber);

            //损益中心
            jsonData.TryGetValue("ProfitCenterNumber", "", out string ProfitCenterNumber);

            //数据类型
            jsonData.TryGetValue("DataType", "", out string DataType);

            //结果类型
            jsonData.TryGetValue("ResultType", "", out string ResultType);

            // Excel output cannot be returned as text, so the call is marked failed with an
            // explanatory message. The DataType comparison ignores case ("excel" matches too),
            // while ResultType must equal "0" exactly.
            if (Kingdee.BOS.Util.StringUtils.EqualsIgnoreCase(DataType, "Excel") && ResultType == "0")
            {
                Err = ResManager.LoadKDString("Api参数错误，Excel不能输出为文本。", "00215139030033962", SubSystemType.KDS);
                status = "1";
            }


            #region 集团公式取数
            // The list starts empty so that an unsupported type or a caught exception leaves it
            // empty; the Count check further down then skips result building and "result" stays an
            // empty string.
            var list = new List<string>();
            // Only KDBusinessException is caught here. The fetchers raise it for a bad data type,
            // a missing template or report, or a failed permission check. Exceptions of other
            // types propagate to the caller.
            try
            {
                // Org and OrgIFRS reports are located by accounting system and organization;
                // AmbCompare also needs a profit center; CREliminate needs a scope type and an
                // organization; the three CreditRating types need a scope type and a scope.
                if (ReportType == KDSEnums.enuReportType.Org || ReportType == KDSEnums.enuReportType.OrgIFRS)
                {
                    // The raw integer is passed because GetOrgReportData casts it back and rejects
                    // types other than Org and OrgIFRS.
                    list = GetOrgReportData(ctx, ReportTypeInt, ReportNumber, AcctSystemNumber, AcctPolicyNumber, OrgNumber, CurrencyNumber, CurrencyUnitNumber, CycleType, Year, Period, DataType);
                }
                else if (ReportType == KDSEnums.enuReportType.AmbCompare)
                {
                    list = GetAmbReportData(ctx, ReportNumber, AcctSystemNumber, AcctPolicyNumber, ProfitCenterNumber, OrgNumber, CurrencyNumber, CurrencyUnitNumber, CycleType, Year, Period, DataType, ReportType);
                }
                else if (ReportType == KDSEnums.enuReportType.CREliminate)
                {
                    // ScopeNumber is passed last. It is not used to find the template; it only
                    // reaches the consolidation-scope authorization check.
                    list = GetCREliminationReportData(ctx, ReportNumber, AcctPolicyNumber, ScopeTypeNumber, OrgNumber, CurrencyNumber, CurrencyUnitNumber, CycleType, Year, Period, DataType, ReportType, ScopeNumber);
                }
                else if (ReportType == KDSEnums.enuReportType.CreditRating || ReportType == KDSEnums.enuReportType.CreditRatingCfs || ReportType == KDSEnums.enuReportType.CreditRatingWorkBook)
                {
                    // This fetcher receives no organization, so its permission object is built
                    // with organization id 0.
                    list = GetCRScopeReportData(ctx, ReportTypeInt, ReportNumber, AcctPolicyNumber, ScopeTypeNumber, ScopeNumber, CurrencyNumber, CurrencyUnitNumber, CycleType, Year, Period, DataType);
                }
                else
                {
                    Err = ResManager.LoadKDString("给定的报表类型参数不支持", "00215139000013284", SubSystemType.KDS);
                    status = "1";
                }
            }
            catch (KDBusinessException ex)
            {
                // The business exception text becomes the reply's "message", so permission and
                // not-found texts reach the caller unchanged.
                Err = ex.Message;
                status = "1";
            }

            #endregion

            #region 返回结果
            // Example reply on success: {"status":"0","message":"","result":"<text or link>"}. The
            // keys are added in the order status, message, result.
            JSONObject ReturnStr = new JSONObject();
            ReturnStr.Add("status", status);
            ReturnStr.Add("message", Err);
            // Only the first exported file name is used. Each fetcher exports a single report id.
            if (list.Count > 0)
            {
                // A ResultType of "0" returns the file's content; any other value, including an
                // empty one, returns a download link instead.
                if (ResultType == "0")
                {
                    result = GetConcreteContent(list[0]);//文本
                }
                else
                {
                    result = GetDownLoadUrl(ctx, list[0]);
                }
            }

            ReturnStr.Add("result", result);
            #endregion
            return ReturnStr.ToJSONString();
        }

        /// <summary>
        /// 功能权限检查：考虑功能控制到个别报表的历史版本bug
        /// note:此方法是对 Kingdee.BOS.Service.Permission.PermissionService.FuncPermissionAuth 的拓展，传入组织参数，防止判断取当前组织导致的失败问题
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="formID"></param>
        /// <param name="subSystemID"></param>
        /// <param name="permItemID"></param>
        /// <param name="orgId"></param>
        /// <returns></returns>
        private PermissionAuthResult FuncPermissionAuth(Context ctx, string formID, string subSystemID, string permItemID, long orgId = 0)
        {
            BusinessObject businessObject = null;

            // A positive orgId is passed into the BusinessObject constructor so the permission is
            // judged against that organization; otherwise the default constructor is used.
            if (orgId > 0)
            {
                businessObject = new BusinessObject(orgId);
            }
            else
            {
                businessObject = new BusinessObject();
            }
            businessObject.Id = formID;
            businessObject.SubSystemId = subSystemID;

            // The form id and subsystem id set above identify which function the permission item
            // is checked against.
            return Contracts.ServiceFactory.GetPermissionService(ctx).FuncPermissionAuth(ctx, businessObject, permItemID);
        }



        #region 报表数据获取


        #region 取得整体集团报表数据
        /// <summary>
        /// 取得个别报表数据
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="rptType">报表类型</param>
        /// <param name="rptSampleNumber">报表样表编码</param>
        /// <returns>报表数据文件（明细数据文本）全路径字符串</returns>
        private List<string> GetOrgReportData(Context ctx, int rptType, string rptSampleNumber, string acctSystemNumber, string acctPolicyNumber, string orgNumber, string currencyNumber, string currencyUnitNumber, int cycleType, int year, int period, string dataType)
        {

            // The switch handles only Org and OrgIFRS. Every other type leaves the switch and
            // reaches the throw below.
            enuReportType reportTypeInt = (enuReportType)rptType;
            switch (reportTypeInt)
            {
                case enuReportType.Org:
                case enuReportType.OrgIFRS:
                    {
                        // The format is validated before any database lookup, so a bad DataType
                        // fails without querying.
                        CheckDataType(dataType);
                        // Business numbers are converted to ids here. The accounting policy id is
                        // used only to pick the report instance, not the template.
                        long acctPolicyId = KDSCalSvcCommonFunction.GetAcctPolicyIdByNumber(ctx, acctPolicyNumber);
                        long acctSystemId = KDSCalSvcCommonFunction.GetAcctSystemIdByNumber(ctx, acctSystemNumber);
                        long orgId = KDSCalSvcCommonFunction.GetOrgIdByNumber(ctx, orgNumber);
                        long currencyId = KDSCalSvcCommonFunction.GetCurrencyIDByNumber(ctx, currencyNumber);
                        long currencyUnitId = KDSCalSvcCommonFunction.GetCurrUnitIDByNumber(ctx, currencyUnitNumber);

                        // The template is found by accounting system and organization; the
                        // concrete report is then found by policy, cycle, year, period, currency
                        // and currency unit.
                        string rptSampleId = GetOrgSampleIdBySampleNumber(ctx, reportTypeInt, rptSampleNumber, acctSystemId, orgId);
                        string rptId = GetRptIdBySampleId(ctx, acctPolicyId, rptSampleId, (KDSEnums.enuCycle)cycleType, year, period, currencyId, currencyUnitId);
                        // Scope type and scope are 0 for organization reports. Only orgId feeds
                        // the permission object.
                        return GetReportDataById(ctx, rptId, dataType, reportTypeInt, 0, 0, orgId);
                    }
            }
            throw new KDBusinessException("", ResManager.LoadKDString("GetOrgReportData仅支持个别报表、合并报表-个别报表，即rptType=1 or rptType=17",
               "00215139030033328", SubSystemType.KDS));
        }

        #endregion

        #region 取得损益中心对比报表数据
        /// <summary>
        /// 取得损益中心对比报表数据
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="rptSampleNumber">报表样表编码</param>
        /// <param name="reportType">报表类型</param>
        /// <returns>报表数据文件（明细数据文本）全路径字符串</returns>
        private List<string> GetAmbReportData(Context ctx, string rptSampleNumber, string acctSystemNumber, string acctPolicyNumber, string profitCenterNumber, string orgNumber, string currencyNumber, string currencyUnitNumber, int cycleType, int year, int period, string dataType, enuReportType reportType)
        {
            // The data type is checked first, matching the other fetchers, so an invalid format
            // fails before lookups.
            CheckDataType(dataType);
            long acctPolicyId = KDSCalSvcCommonFunction.GetAcctPolicyIdByNumber(ctx, acctPolicyNumber);
            long acctSystemId = KDSCalSvcCommonFunction.GetAcctSystemIdByNumber(ctx, acctSystemNumber);
            // The profit center id narrows the template lookup along with the accounting system
            // and organization.
            long profitCenterId = KDSCalSvcCommonFunction.GetProfitCenterIdByNumber(ctx, profitCenterNumber);
            long orgId = KDSCalSvcCommonFunction.GetOrgIdByNumber(ctx, orgNumber);
            long currencyId = KDSCalSvcCommonFunction.GetCurrencyIDByNumber(ctx, currencyNumber);
            long currencyUnitId = KDSCalSvcCommonFunction.GetCurrUnitIDByNumber(ctx, currencyUnitNumber);

            string rptSampleId = GetAmbSampleIdBySampleNumber(ctx, rptSampleNumber, acctSystemId, orgId, profitCenterId);
            string rptId = GetRptIdBySampleId(ctx, acctPolicyId, rptSampleId, (KDSEnums.enuCycle)cycleType, year, period, currencyId, currencyUnitId);
            // reportType is AmbCompare here; it selects the form and the report-authorization
            // branch inside PermissionAuth.
            return GetReportDataById(ctx, rptId, dataType, reportType, 0, 0, orgId);
        }

        #endregion

        #region 取得合并抵消报表数据
        /// <summary>
        /// 取得合并抵消报表数据
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="rptSampleNumber">报表样表编码</param>
        /// <param name="reportType">报表类型</param>
        /// <returns>报表数据文件（明细数据文本）全路径字符串</returns>
        private List<string> GetCREliminationReportData(Context ctx, string rptSampleNumber, string acctPolicyNumber, string scopeTypeNumber, string orgNumber, string currencyNumber, string currencyUnitNumber, int cycleType, int year, int period, string dataType, enuReportType reportType, string scopeNumber)
        {
            // The same sequence is followed: validate format, resolve ids, find template, find
            // report, then check and export.
            CheckDataType(dataType);
            long acctPolicyId = KDSCalSvcCommonFunction.GetAcctPolicyIdByNumber(ctx, acctPolicyNumber);
            long scopeTypeId = KDSCalSvcCommonFunction.GetScopeTypeIdByNumber(ctx, scopeTypeNumber);
            long orgId = KDSCalSvcCommonFunction.GetOrgIdByNumber(ctx, orgNumber);
            long currencyId = KDSCalSvcCommonFunction.GetCurrencyIDByNumber(ctx, currencyNumber);
            long currencyUnitId = KDSCalSvcCommonFunction.GetCurrUnitIDByNumber(ctx, currencyUnitNumber);
            // scopeId is resolved here but is used only by the permission check. The template
            // query uses the scope type and organization.
            long scopeId = KDSCalSvcCommonFunction.GetScopeIdByNumber(ctx, scopeNumber);

            string rptSampleId = GetCREliminationSampleIdBySampleNumber(ctx, rptSampleNumber, scopeTypeId, orgId);
            string rptId = GetRptIdBySampleId(ctx, acctPolicyId, rptSampleId, (KDSEnums.enuCycle)cycleType, year, period, currencyId, currencyUnitId);
            // Both scope ids and orgId are passed, because CREliminate goes through report
            // authorization as well as consolidation-scope authorization.
            return GetReportDataById(ctx, rptId, dataType, reportType, scopeTypeId, scopeId, orgId);
        }
        #endregion

        #region 取得信用评级报表数据
        /// <summary>
        /// 取得合并范围报表数据
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="rptType">报表类型</param>
        /// <param name="rptSampleNumber">报表样表编码</param>
        /// <returns>报表数据文件（明细数据文本）全路径字符串</returns>
        private List<string> GetCRScopeReportData(Context ctx, int rptType, string rptSampleNumber, string acctPolicyNumber, string scopeTypeNumber, string scopeNumber, string currencyNumber, string currencyUnitNumber, int cycleType, int year, int period, string dataType)
        {
            // The type is checked here again, so the method rejects non-credit-rating types itself
            // rather than relying on the caller's dispatch.
            enuReportType reportTypeInt = (enuReportType)rptType;
            if (reportTypeInt != enuReportType.CreditRating && reportTypeInt != enuReportType.CreditRatingCfs && reportTypeInt != enuReportType.CreditRatingWorkBook)
            {
                throw new KDBusinessException("", ResManager.LoadKDString("GetScopeReportData仅支持合并报表、汇总报表、工作底稿，即rptType=14 or rptType=15 or rptType=16",
                "00215139030033329", SubSystemType.KDS));
            }

            CheckDataType(dataType);
            long acctPolicyId = KDSCalSvcCommonFunction.GetAcctPolicyIdByNumber(ctx, acctPolicyNumber);
            long scopeTypeId = KDSCalSvcCommonFunction.GetScopeTypeIdByNumber(ctx, scopeTypeNumber);
            long scopeId = KDSCalSvcCommonFunction.GetScopeIdByNumber(ctx, scopeNumber);
            long currencyId = KDSCalSvcCommonFunction.GetCurrencyIDByNumber(ctx, currencyNumber);
            long currencyUnitId = KDSCalSvcCommonFunction.GetCurrUnitIDByNumber(ctx, currencyUnitNumber);

            // Templates of these types are matched by scope type and scope through the report
            // extension table, not by organization.
            string rptSampleId = GetCRScopeSampleIdBySampleNumber(ctx, reportTypeInt, rptSampleNumber, scopeTypeId, scopeId);
            string rptId = GetRptIdBySampleId(ctx, acctPolicyId, rptSampleId, (KDSEnums.enuCycle)cycleType, year, period, currencyId, currencyUnitId);
            // orgId is 0 because these reports are tied to a consolidation scope rather than an
            // organization.
            return GetReportDataById(ctx, rptId, dataType, reportTypeInt, scopeTypeId, scopeId, 0);
        }
        #endregion

        #endregion

        #region private methods

        /// <summary>
        /// 按报表Id检查权限并引出报表数据
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="rptId"></param>
        /// <param name="dataType"></param>
        /// <param name="reportType"></param>
        /// <param name="scopeTypeId"></param>
        /// <param name="scopeId"></param>
        /// <param name="orgId"></param>
        /// <returns></returns>
        private List<string> GetReportDataById(Context ctx, string rptId
            , string dataType, enuReportType reportType
            , long scopeTypeId = 0, long scopeId = 0, long orgId = 0)
        {
            // A blank id means the report lookup found no row for the given policy, period and
            // currency, so the call stops with a not-found message.
            if (string.IsNullOrWhiteSpace(rptId))
            {
                throw new KDBusinessException("", ResManager.LoadKDString("未找到对应参数的报表，请核对API参数是否正确。","00215139000017408",SubSystemType.KDS));
            }
            // The permission check runs before any export, and its failure text is thrown as the
            // exception message.
            if (!PermissionAuth(ctx, rptId, reportType, scopeTypeId, scopeId, orgId, out string resultMsg))
            {
                throw new KDBusinessException("", resultMsg);
            }
            var rs = new RptExportService();
            // Excel is the default. At most one of the three case-insensitive tests below matches,
            // and since CheckDataType already ran, one of them always does (for example "itemdata"
            // gives ItemData).
            KDSEnums.RptExportType exportType = KDSEnums.RptExportType.Excel;
            if (dataType.Equals("Json", StringComparison.OrdinalIgnoreCase))
            {
                exportType = KDSEnums.RptExportType.Json;
            }
            if (dataType.Equals("Excel", StringComparison.OrdinalIgnoreCase))
            {
                exportType = KDSEnums.RptExportType.Excel;
            }
            if (dataType.Equals("ItemData", StringComparison.OrdinalIgnoreCase))
            {
                exportType = KDSEnums.RptExportType.ItemData;
            }

            // The Excel format argument is always Ex2003 as a string, whatever exportType is. The
            // returned names are later resolved under TEMPFILEPATH by GetConcreteContent or
            // GetDownLoadUrl.
            List<string> list = rs.ExportRpt(ctx, new string[] { rptId }, exportType, KDSEnums.ExcelType.Ex2003.ToString());
            return list;
        }

        #region 辅助方法

        /// <summary>
        /// 权限检查
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="rptId"></param>
        /// <param name="reportType"></param>
        /// <param name="scopeTypeId"></param>
        /// <param name="scopeId"></param>
        /// <param name="orgId"></param>
        /// <param name="resultMsg"></param>
        /// <returns></returns>
        private static bool PermissionAuth(Context ctx, string rptId
            , enuReportType reportType
           , long scopeTypeId, long scopeId, long orgId, out string resultMsg)
        {
            // resultMsg stays empty on success; every failure path below sets it before returning
            // false.
            resultMsg = string.Empty;
            var pService = ServiceHelper.GetService<IPermissionService>();


            // A user of administrator type returns true at once and skips every check below,
            // including report and scope authorization.
            var userTypes = pService.GetUserTypes(ctx, true);
            if (userTypes.Any(t => t == UserType.Administrator))
            {//系统管理员排除权限
                return true;
            }
            // The report type selects a form. Its metadata supplies the form name for messages,
            // the subsystem id and the BusinessInfo used by the data query.
            string formid = CommonFunction.GetFormIdByRptType(reportType);
            var m = ServiceHelper.GetService<IMetaDataService>();
            var fm = (FormMetadata)m.Load(ctx, formid, true);
            var bizInfo = fm.BusinessInfo;
            var formName = fm.BusinessInfo.GetForm().Name;
            var subSysId = fm.BusinessInfo.GetForm().SubsysId;
            // The permission object carries orgId, which is 0 for the credit rating types.
            // PermissionControl is set to 1.
            var businessObject = new Kingdee.BOS.Core.Permission.BusinessObject(orgId)
            {
                Id = formid,
                PermissionControl = 1,
                SubSystemId = subSysId,
            };
            // A fixed permission item id is checked for this form. A failure produces the message
            // with "引出" as the missing permission.
            var funResult = pService.FuncPermissionAuth(ctx, businessObject, "1ce1e2c39990476d900a34b07d664343");
            if (funResult.Passed)
            {//引出权限通过时验证数据范围权限
                // The data rule filter is loaded for the current user on this form, so data-scope
                // rules take part in the query below.
                var paramter = new DataRuleFilterParamenter(formid)
                {
                    UserId = ctx.UserId,
                };
                var filter = pService.LoadDataRuleFilter(ctx, paramter);
                var viewService = ServiceHelper.GetService<IViewService>();
                var entityType = bizInfo.GetDynamicObjectType();
                // The query is restricted to the one report row. Single quotes in rptId are
                // doubled so the id stays inside the literal; for example ab'c becomes 'ab''c'.
                var queryParameter = new Kingdee.BOS.Core.SqlBuilder.QueryBuilderParemeter()
                {
                    BusinessInfo = bizInfo,
                    FilterClauseWihtKey = " FRPTID='" + rptId.Replace("'", "''") + "'"
                };
                var dataRuleFilter = filter.FilterString;
                // When a data rule exists, it is ANDed on, so the row must satisfy both
                // conditions. Zero rows returned means the user's data scope excludes this report.
                if (dataRuleFilter != null)
                {
                    queryParameter.FilterClauseWihtKey += " AND " + dataRuleFilter;
                }

                DynamicObject[] data = viewService.Load(ctx, entityType, queryParameter);
                if (data.Length == 0)
                {
                    resultMsg = string.Format(ResManager.LoadKDString("无{0}的{1}权限","00215139000003522",SubSystemType.KDS), formName, "数据范围");
                    return false;
                }
            }
            else
            {
                resultMsg = string.Format(ResManager.LoadKDString("无{0}的{1}权限","00215139000003522",SubSystemType.KDS), formName, "引出");
                return false;
            }
            //报表授权检查
            var kdsService = ServiceFactory.GetKDSCommonService(ctx);
            //需判断是否已经启用报表权限控制
            switch (reportType)
            {
                case enuReportType.Org:
                case enuReportType.OrgIFRS:
                case enuReportType.CREliminate:
                case enuReportType.AmbCompare:
                    if (kdsService.IsRptPermissionSetting(ctx))
                    {
                        //验证当前用户是否拥有报表授权中对应的报表，如果没有授权则无权查看
                        if (!kdsService.HaveReportPermission(ctx, rptId))
                        {
                            resultMsg = ResManager.LoadKDString("启用了报表数据授权，当前用户未授权","00215139000003520",SubSystemType.KDS);
                            return false;
                        }
                    }
                    break;
            }
            // Consolidation-scope authorization covers the three credit rating types plus
            // CREliminate, so an elimination report must pass both authorization checks.
            if (reportType == enuReportType.CreditRating || reportType == enuReportType.CreditRatingCfs || reportType == enuReportType.CreditRatingWorkBook || reportType == enuReportType.CREliminate)
            {//合并范围授权
                if (kdsService.IsRptPermissionSetting4CR(ctx))
                {
                    //验证当前用户是否拥有对应合并范围的授权，如果没有授权则无权查看
                    if (!kdsService.GetAuthoredScopeId(ctx, scopeTypeId, scopeId))
                    {
                        resultMsg = ResManager.LoadKDString("启用了合并报表数据授权，当前用户未授权","00215139000005936",SubSystemType.KDS);
                        return false;
                    }
                }
            }


            // Reached only when export permission, data scope and every enabled authorization
            // check have passed.
            return true;
        }

        /// <summary>
        /// 通过报表样表获取报表Id
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="acctPolicyId">核算策略Id</param>
        /// <param name="rptSampleId">样表Id</param>
        /// <param name="cycleType">报表周期</param>
        /// <param name="year">会计年</param>
        /// <param name="period">会计期</param>
        /// <param name="currencyId">币种Id</param>
        /// <param name="currencyUnitId">币种单位Id</param>
        /// <returns>报表Id</returns>
        private string GetRptIdBySampleId(Context ctx, long acctPolicyId, string rptSampleId, KDSEnums.enuCycle cycleType, int year, int period, long currencyId, long currencyUnitId)
        {
            // A blank template id is reported as a missing template before any report query runs.
            if (string.IsNullOrWhiteSpace(rptSampleId))
            {
                throw new KDBusinessException("", ResManager.LoadKDString("未找到对应参数的报表模板，请核对API参数。", "00215139030037690",
                    SubSystemType.KDS));
            }
            // Backup rows kept for adjustments (FISADJUSTBACKUP='0') are excluded. A scalar read
            // returns a single id even when several rows match all seven keys.
            string sqlGetRptId = @"select FRPTID from T_KDS_RPT where FISADJUSTBACKUP='0' and FPOLICYID=@FPOLICYID and FSAMPLEID=@FSAMPLEID and FCYCLEID=@FCYCLEID and FYEAR=@FYEAR and FPERIOD=@FPERIOD and FCURRENCYID=@FCURRENCYID and FCURRUNITID=@FCURRUNITID";
            List<SqlParam> pars = new List<SqlParam>();
            pars.Add(new SqlParam("@FPOLICYID", KDDbType.Int64, acctPolicyId));
            pars.Add(new SqlParam("@FSAMPLEID", KDDbType.String, rptSampleId));
            // The cycle enum is stored as its integer value, so cycleType from the JSON is matched
            // numerically.
            pars.Add(new SqlParam("@FCYCLEID", KDDbType.Int32, (int)cycleType));
            pars.Add(new SqlParam("@FYEAR", KDDbType.Int32, year));
            pars.Add(new SqlParam("@FPERIOD", KDDbType.Int32, period));
            pars.Add(new SqlParam("@FCURRENCYID", KDDbType.Int64, currencyId));
            pars.Add(new SqlParam("@FCURRUNITID", KDDbType.Int64, currencyUnitId));
            return DBUtils.ExecuteScalar<string>(ctx, sqlGetRptId, "", pars.ToArray());
        }
        /// <summary>
        /// 取得合并抵消样表Id
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="rptSampleNumber"></param>
        /// <param name="scopeTypeId"></param>
        /// <param name="orgId"></param>
        /// <returns></returns>
        private string GetCREliminationSampleIdBySampleNumber(Context ctx, string rptSampleNumber, long scopeTypeId, long orgId)
        {
            // The WHERE clause filters on columns of the left-joined table, so reports with no
            // extension row never match; the join behaves as an inner join. The company column is
            // compared with orgId.
            string sqlGetSampleId = @"select T0.FRPTID from T_KDS_RPT T0 left join T_CR_RPTEXTENSION T1 on T0.FRPTID=T1.FRPTID where T1.FSCOPETYPEID=@FSCOPETYPEID and T1.FCOMPANYID=@FCOMPANYID and T0.FRptType=@FRptType and T0.FNUMBER =@FNUMBER";
            List<SqlParam> pars = new List<SqlParam>();
            pars.Add(new SqlParam("@FSCOPETYPEID", KDDbType.Int64, scopeTypeId));
            pars.Add(new SqlParam("@FCOMPANYID", KDDbType.Int64, orgId));
            // The type is fixed to CREliminateSample, because templates and reports share
            // T_KDS_RPT and are told apart only by FRptType.
            pars.Add(new SqlParam("@FRptType", KDDbType.Int32, (int)KDSEnums.enuReportType.CREliminateSample));
            pars.Add(new SqlParam("@FNUMBER", KDDbType.String, rptSampleNumber));

            return DBUtils.ExecuteScalar<string>(ctx, sqlGetSampleId, "", pars.ToArray());

        }

        /// <summary>
        /// 取得损益中心对比样表Id
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="rptSampleNumber"></param>
        /// <param name="acctSystemId"></param>
        /// <param name="orgId"></param>
        /// <param name="profitCenterId"></param>
        /// <returns></returns>
        private string GetAmbSampleIdBySampleNumber(Context ctx, string rptSampleNumber, long acctSystemId, long orgId, long profitCenterId)
        {
            // The query matches a template row on accounting system, organization, profit center,
            // template type and number; the template's FRPTID is what GetRptIdBySampleId compares
            // with FSAMPLEID.
            string sqlGetSampleId = @"select T0.FRPTID from T_KDS_RPT T0 where T0.FACCTSYSTEMID=@FACCTSYSTEMID and T0.FORGID=@FORGID and T0.FPROFITCENTERID=@FPROFITCENTERID and T0.FRptType=@FRptType and T0.FNUMBER =@FNUMBER";
            List<SqlParam> pars = new List<SqlParam>();
            pars.Add(new SqlParam("@FACCTSYSTEMID", KDDbType.Int64, acctSystemId));
            pars.Add(new SqlParam("@FORGID", KDDbType.Int64, orgId));
            pars.Add(new SqlParam("@FPROFITCENTERID", KDDbType.Int64, profitCenterId));
            pars.Add(new SqlParam("@FRptType", KDDbType.Int32, (int)KDSEnums.enuReportType.AmbCompareSample));
            pars.Add(new SqlParam("@FNUMBER", KDDbType.String, rptSampleNumber));

            return DBUtils.ExecuteScalar<string>(ctx, sqlGetSampleId, "", pars.ToArray());

        }


        /// <summary>
        /// 取得整体集团样表Id
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="reportType"></param>
        /// <param name="rptSampleNumber"></param>
        /// <param name="acctSystemId"></param>
        /// <param name="orgId"></param>
        /// <returns></returns>
        private string GetOrgSampleIdBySampleNumber(Context ctx, enuReportType reportType, string rptSampleNumber, long acctSystemId, long orgId)
        {
            // The report type is mapped to its template type first, so Org looks for OrgSample
            // rows and OrgIFRS looks for OrgIFRSSample rows.
            enuReportType sampleType = GetSampleTypeByReportType(reportType);
            string sqlGetSampleId = @"select T0.FRPTID from T_KDS_RPT T0 where T0.FACCTSYSTEMID=@FACCTSYSTEMID and T0.FORGID=@FORGID and T0.FRptType=@FRptType and T0.FNUMBER =@FNUMBER";
            List<SqlParam> pars = new List<SqlParam>();
            pars.Add(new SqlParam("@FACCTSYSTEMID", KDDbType.Int64, acctSystemId));
            pars.Add(new SqlParam("@FORGID", KDDbType.Int64, orgId));
            pars.Add(new SqlParam("@FRptType", KDDbType.Int32, (int)sampleType));
            pars.Add(new SqlParam("@FNUMBER", KDDbType.String, rptSampleNumber));

            return DBUtils.ExecuteScalar<string>(ctx, sqlGetSampleId, "", pars.ToArray());
        }

        /// <summary>
        /// 取得合并范围样表Id
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="reportType"></param>
        /// <param name="rptSampleNumber"></param>
        /// <param name="scopeTypeId"></param>
        /// <param name="scopeId"></param>
        /// <returns></returns>
        private string GetCRScopeSampleIdBySampleNumber(Context ctx, enuReportType reportType, string rptSampleNumber, long scopeTypeId, long scopeId)
        {
            enuReportType sampleType = GetSampleTypeByReportType(reportType);
            // As in the elimination lookup, the WHERE on T1 makes rows without an extension
            // unmatched. Here the match is by scope type and scope instead of company.
            string sqlGetSampleId = @"select T0.FRPTID from T_KDS_RPT T0 left join T_CR_RPTEXTENSION T1 on T0.FRPTID=T1.FRPTID where T1.FSCOPETYPEID=@FSCOPETYPEID and T1.FSCOPEID=@FSCOPEID and T0.FRptType=@FRptType and T0.FNUMBER =@FNUMBER";
            List<SqlParam> pars = new List<SqlParam>();
            pars.Add(new SqlParam("@FSCOPETYPEID", KDDbType.Int64, scopeTypeId));
            pars.Add(new SqlParam("@FSCOPEID", KDDbType.Int64, scopeId));
            pars.Add(new SqlParam("@FRptType", KDDbType.Int32, (int)sampleType));
            pars.Add(new SqlParam("@FNUMBER", KDDbType.String, rptSampleNumber));

            return DBUtils.ExecuteScalar<string>(ctx, sqlGetSampleId, "", pars.ToArray());
        }

        /// <summary>
        /// 取得样表类型
        /// </summary>
        /// <param name="reportType"></param>
        /// <returns></returns>
        private enuReportType GetSampleTypeByReportType(enuReportType reportType)
        {
            // Unmapped types keep -1, which is passed into the template query as is.
            enuReportType sampleTypeInt = (enuReportType)(-1);
            switch (reportType)
            {
                // There is one template type for each of the seven report types the fetchers
                // accept.
                case enuReportType.Org: sampleTypeInt = enuReportType.OrgSample; break;
                case enuReportType.OrgIFRS: sampleTypeInt = enuReportType.OrgIFRSSample; break;
                case enuReportType.CreditRating: sampleTypeInt = enuReportType.CreditRatingSample; break;
                case enuReportType.CreditRatingCfs: sampleTypeInt = enuReportType.CreditRatingCfsSample; break;
                case enuReportType.CreditRatingWorkBook: sampleTypeInt = enuReportType.CreditRatingWorkBookSample; break;
                case enuReportType.CREliminate: sampleTypeInt = enuReportType.CREliminateSample; break;
                case enuReportType.AmbCompare: sampleTypeInt = enuReportType.AmbCompareSample; break;
            }
            return sampleTypeInt;
        }

        #endregion

        #endregion

        #region 检测方法


        /// <summary>
        /// 字段类型检测
        /// </summary>
        /// <param name="dataType"></param>
        private void CheckDataType(string dataType)
        {
            // Input is upper-cased with the invariant culture, so "Json", "json" and "JSON" all
            // pass, while an empty string is rejected.
            string[] enum_DataType = { "EXCEL", "ITEMDATA", "JSON" };
            if (!enum_DataType.Contains(dataType.ToUpperInvariant()))
            {
                throw new KDBusinessException("", ResManager.LoadKDString("dataType 仅支持 EXCEL, ITEMDATA, JSON","00215139030033330",SubSystemType.KDS));
            }
        }
        #endregion

        #region 返回结果处理方法

        /// <summary>
        /// 将返回的本地文件路径转换为下载链接地址
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="fileName"></param>
        /// <returns></returns>
        private string GetDownLoadUrl(Context ctx, string fileName)
        {
            // The download id is the database id followed by a 32-character GUID with no dashes,
            // so each call gets a distinct cache key.
            string fileId = ctx.DBId + Guid.NewGuid().ToString("N");
            // Format slots: {0} is the id, {1} the URL-encoded file name, {2} the user token; the
            // query string orders them id, token, filename.
            string urlPath = PathUtils.GetServerPath("FileUpLoadServices", string.Format("DownloadExportFile.ashx?id={0}&token={2}&filename={1}", fileId, PathUtils.UrlEncode(fileName), ctx.UserToken));
            string filePath = PathUtils.GetPhysicalPath(KeyConst.TEMPFILEPATH, fileName);
            // The physical file path is cached under the id in the "DownloadExportFile" group for
            // two hours: TimeSpan(0,2,0,0) is 0 days, 2 hours, 0 minutes, 0 seconds.
            CacheUtil.SetCache(ctx.GetAreaCacheKey(), "DownloadExportFile"/*分组*/, fileId, filePath, new TimeSpan(0, 2, 0, 0));

            // The link base is everything before the last '/' of the current request URL. This
            // relies on running inside an HTTP request, because it reads HttpContext.Current.
            var fullUrl = System.Web.HttpContext.Current.Request.Url.AbsoluteUri;
            var baseUrl = fullUrl.Substring(0, fullUrl.LastIndexOf('/'));
            var downUrl = baseUrl + '/' + urlPath;
            return downUrl;
        }
        private string GetConcreteContent(string fileName)
        {
            // The file is resolved under the same temp directory the download path uses and read
            // whole into one string, so the text reply grows with the exported file.
            string filePath = PathUtils.GetPhysicalPath(KeyConst.TEMPFILEPATH, fileName);
            return System.IO.File.ReadAllText(filePath);
        }
        #endregion
    }
}
