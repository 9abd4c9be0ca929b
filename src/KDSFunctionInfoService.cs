/*
 * Evaluates single report functions, recalculates sheets or whole reports, and verifies a report's
 * in-report and item relations, alongside a set of lookups against the database (currency digits,
 * scopes, accounting years, periods and quarters, control strengths, sample ids). The class has no
 * fields: each call builds the helper services it needs, so calls share state only through the
 * database, FunctionObjectCache and the contexts passed in. QueryFunctionInfo resolves a function
 * service, fills in its function element and report property from the cache and KDSContext, and
 * then evaluates it. Relation checks run from the public VerifyRptRelation(s) overloads, which
 * load the report, into VerifyReportRelation for one relation kind. The ALL path runs both kinds
 * without saving, merges their XML and decides on its own what result to store.
 */
using Kingdee.BOS.App.Data;
using Kingdee.BOS.App.KDSCaculateService;
using Kingdee.BOS.App.KDSCaculateService.Function;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core;
using Kingdee.BOS.KDSReportCommon.Enums;
using static Kingdee.BOS.KDSReportCommon.Enums.KDSEnums;
using Kingdee.BOS.KDSReportEntity.Entity;
using Kingdee.BOS.KDSReportEntity.Model;
using Kingdee.BOS.KDSReportEntity.Verify;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Xml;

namespace Kingdee.BOS.App.KDSService
{
    /// <summary>
    /// 函数取数服务实现
    /// </summary>
    [HotUpdate]
    public class KDSFunctionInfoService : IKDSFunctionInfoService
    {
        #region 服务函数接口/Functions

        /// <summary>
        /// 查询指标值
        /// </summary>
        /// <param name="ctx">用户上下文</param>
        /// <param name="kdsContext">KDS上下文</param>
        /// <param name="functionName">函数名称</param>
        /// <param name="iParamCount">参数个数</param>
        /// <param name="args">参数列表</param>
        /// <returns>取数结果</returns>
        public string QueryFunctionInfo(Context ctx, KDSContext kdsContext, string functionName, int iParamCount, string[] args)
        {
            // The factory picks the function service from the function name and arguments. Its
            // element and report property may still be unset, and the next two blocks fill them in
            // only when they are missing.
            KDSFunctionServiceFactory kdsFunctionFactory = new KDSFunctionServiceFactory();
            IFunctionDataService functionDataService = kdsFunctionFactory.GetFunctionService(ctx, functionName, args);
            // The element comes from the shared FunctionObjectCache only when the factory did not
            // already attach one.
            if (functionDataService.FunctionElement == null)
            {
                functionDataService.FunctionElement = FunctionObjectCache.Instance.GetFunctionElement(ctx, functionName, false);
            }

            #region 设置公式元素的属性信息，在公式计算过程中可能会用到
            object objRpProperty = null;
            ReportProperty rptProperty = null;
            // A report property is built only when the service has none and the caller put a
            // "ReportProperty" entry into KDSContext.CustomParams; otherwise the service runs
            // without one.
            if (functionDataService.ReportProperty == null)
            {
                // 传递报表属性
                if (kdsContext.CustomParams.TryGetValue("ReportProperty", out objRpProperty))
                {
                    // The `as` cast does not copy the object, so the defaults written below change
                    // the instance stored in CustomParams, and later reads of that key see them.
                    rptProperty = objRpProperty as ReportProperty;
                    if (rptProperty.OrgId == 0)
                    {
                        rptProperty.OrgId = ctx.CurrentOrganizationInfo.ID;
                    }
                    // Zero means the value is unset: OrgId falls back to the context's current
                    // organization, and AcctSystemId falls back to the default accounting system.
                    if (rptProperty.AcctSystemId == 0)
                    {
                        rptProperty.AcctSystemId = CommonHelper.GetDefaultAcctSystemId(ctx);//获取默认的财务体系
                    }
                    // This runs after both fallbacks, so the default book number is always derived
                    // from the final system and organization. It is recomputed on every call, even
                    // when one was already set.
                    rptProperty.DefaultAcctBookNumber = CommonHelper.GetDefaultAcctBookNumber(ctx,
                        rptProperty.AcctSystemId, rptProperty.OrgId);//获取默认核算账簿，报表项目公式计算时可能使用。
                    // The completed partial property is expanded through GenReportProperty, and
                    // the result is what the function service receives.
                    functionDataService.ReportProperty = GenReportProperty(ctx, rptProperty);
                }
            }
            #endregion 设置公式元素的属性信息，在公式计算过程中可能会用到

            object functionValue = null;
            // Services derived from AbstractCustomServicePlugIn get an argument-count check and
            // context injection before evaluation; any other service is evaluated directly.
            AbstractCustomServicePlugIn customService = functionDataService as AbstractCustomServicePlugIn;
            if (customService != null)
            {
                // The bounds are inclusive. With MinArgs 2 and MaxArgs 4, three arguments pass and
                // five throw. The check uses the length of args, not iParamCount.
                if (args.Count() < customService.MinArgs || args.Count() > customService.MaxArgs)
                {
                    throw new KDException("#####", string.Format(ResManager.LoadKDString("函数{0}设置的参数个数与取数接口定义的参数个数不一致。",
                        "002408000003827", SubSystemType.REPORT), functionName));
                }
                // Both contexts are assigned before SetDefaultValue, Validate and GetFunctionValue
                // run, so the plug-in holds the current contexts when those three calls execute in
                // that order.
                customService.Context = ctx;
                customService.KDSContext = kdsContext;
                customService.SetDefaultValue(args);
                customService.Validate(args);
                functionValue = customService.GetFunctionValue(ctx, kdsContext, args);
            }
            else
            {
                functionValue = functionDataService.GetFunctionValue(ctx, kdsContext, args);
            }
            // A null result is reported as the string "0"; any other value is returned through its
            // ToString form.
            if (functionValue != null)
            {
                return functionValue.ToString();
            }
            return "0";
        }

        #endregion

        #region KDCaculateService调用的方法
        /// <summary>
        /// 计算1张Sheet
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="kdsContext"></param>
        /// <param name="enuRecalcType">计算类型，财务公式或者是指标计算公式</param>
        /// <param name="reportId">报表ID</param>
        /// <param name="sheetIndex">sheet工作表的序号</param>
        /// <returns>计算结果是一个Sheet，调用者需要把计算结果更新到数据库中</returns>
        public EKDSheet RecalculateSheet(Context ctx, KDSContext kdsContext, KDSRecalcType enuRecalcType,
            string reportId, int sheetIndex)
        {
            // 加载报表模板及取数方案
            var infoService = ReportServiceTypeManager.GetReportService<RptInfoServiceFunc>(kdsContext);
            // `new Guid(reportId)` throws on a string that is not a valid GUID. The report is
            // loaded through the report info service before the overload below does the work.
            EKDReport report = infoService.GetReportDetail(ctx, new Guid(reportId), true);
            return RecalculateSheet(ctx, kdsContext, enuRecalcType, report, sheetIndex);
        }

        /// <summary>
        /// 计算1张Sheet
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="kdsContext"></param>
        /// <param name="enuRecalcType">计算类型，财务公式或者是指标计算公式</param>
        /// <param name="report">报表</param>
        /// <param name="sheetIndex">sheet工作表的序号</param>
        /// <returns>计算结果是一个Sheet，调用者需要把计算结果更新到数据库中</returns>
        public EKDSheet RecalculateSheet(Context ctx, KDSContext kdsContext, KDSRecalcType enuRecalcType,
            EKDReport report, int sheetIndex)
        {
            CultureInfoUtils.SetCurrentLanguage(ctx);
            // 使用参数生成重算服务
            ReCalculate.IRecalculateReport recalculateReportService = null;
            //集团汇总表的报表数据处理（EDW的报表）
            if (report.FCreateStyle == KDSCreateStyle.EDW)
            {
                // For EDW-created reports of these two types, the caller's recalculation type is
                // overridden with Formula_BOS, so they always use RecalculateReportFormula.
                if (report.FRptType == enuReportType.FormTemplateEDW || report.FRptType == enuReportType.EDWRelationForm)
                {
                    enuRecalcType = KDSRecalcType.Formula_BOS;
                }
            }
            // Only Formula_KDS selects the report-item formula recalculator. Every other
            // recalculation type falls through to RecalculateReportFormula.
            if (enuRecalcType == KDSRecalcType.Formula_KDS)
            {
                recalculateReportService = new ReCalculate.RecalculateReportItemFormula();
            }
            else
            {
                recalculateReportService = new ReCalculate.RecalculateReportFormula();
            }
            EKDSheet recalculateSheet = recalculateReportService.RecalculateSheet(ctx, kdsContext, report, sheetIndex);
            return recalculateSheet;
        }

        /// <summary>
        /// 计算1张Report
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="kdsContext"></param>
        /// <param name="enuRecalcType">计算类型，财务公式或者是指标计算公式</param>
        /// <param name="reportId">报表ID</param>
        /// <returns>计算结果是一个Report，调用者需要把计算结果更新到数据库中</returns>
        public EKDReport RecalculateReport(Context ctx, KDSContext kdsContext, KDSRecalcType enuRecalcType, string reportId)
        {
            // 加载报表模板及取数方案
            var infoService = ReportServiceTypeManager.GetReportService<RptInfoServiceFunc>(kdsContext);
            // This loads the report the same way as the sheet overload, then delegates to the
            // report-level overload.
            EKDReport report = infoService.GetReportDetail(ctx, new Guid(reportId), true);
            return RecalculateReport(ctx, kdsContext, enuRecalcType, report);
        }

        /// <summary>
        /// 计算一个报表(包含多个Sheet)
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="kdsContext"></param>
        /// <param name="enuRecalcType">计算类型，财务公式或者是指标计算公式</param>
        /// <param name="report">报表</param>
        /// <returns>计算结果是一个Report，调用者需要把计算结果更新到数据库中</returns>
        public EKDReport RecalculateReport(Context ctx, KDSContext kdsContext, KDSRecalcType enuRecalcType, EKDReport report)
        {
            CultureInfoUtils.SetCurrentLanguage(ctx);
            // 使用参数生成重算服务
            ReCalculate.IRecalculateReport recalculateReportService = null;
            //集团汇总表的报表数据处理（EDW的报表）
            if (report.FCreateStyle == KDSCreateStyle.EDW)
            {
                // This is the same EDW override as in RecalculateSheet: these report types are
                // always recalculated as Formula_BOS, whatever the caller asked for.
                if (report.FRptType == enuReportType.FormTemplateEDW || report.FRptType == enuReportType.EDWRelationForm)
                {
                    enuRecalcType = KDSRecalcType.Formula_BOS;
                }
            }
            if (enuRecalcType == KDSRecalcType.Formula_KDS)
            {
                recalculateReportService = new ReCalculate.RecalculateReportItemFormula();
            }
            else
            {
                recalculateReportService = new ReCalculate.RecalculateReportFormula();
            }
            // The recalculated report is returned and not stored here; as the summary notes,
            // persisting it is the caller's job.
            EKDReport recalculateReport = recalculateReportService.RecalculateReport(ctx, kdsContext, report);
            return recalculateReport;
        }

        /// <summary>
        /// 加入Sheet计算任务，用于异步计算Sheet。
        /// 取数的并发控制由最终在BOS中的取数接口控制。
        /// </summary>
        /// <param name="ctx">用户上下文</param>
        /// <param name="kdsContext">KDS上下文</param>
        /// <param name="report">报表</param>
        /// <param name="sheetIndex">sheet工作表的序号</param>
        /// <returns>返回任务的序列号，如果任务已经在队列中了，重复添加会直接返回，而不会建立新的任务。</returns>
        public string AddRecalculateSheetComputeTask(Context ctx, KDSContext kdsContext, EKDReport report, int sheetIndex)
        {
            // Each of these task methods creates a fresh KDSCaculateService and forwards to it, so
            // queuing and result lookup live entirely in that service.
            IKDSCaculateService svc = new KDSCaculateService.KDSCaculateService();
            return svc.AddRecalculateSheetComputeTask(ctx, kdsContext, report, sheetIndex);
        }

        /// <summary>
        /// 根据计算Id来获取计算的结果。
        /// 对于还未完成的任务，直接返回null即可。
        /// 只会返回已经存在的任务对应的ComputeId
        /// </summary>
        /// <param name="ctx">用户上下文</param>
        /// <param name="kdsContext">KDS上下文</param>
        /// <param name="sComputeTaskIds">计算任务Id</param>
        /// <returns>结果序列化的字符串</returns>
        public Dictionary<string, EKDSheet> GetRecalculateSheetByComputeIds(Context ctx, KDSContext kdsContext, List<string> sComputeTaskIds)
        {
            // The task ids passed here are the ones returned by AddRecalculateSheetComputeTask or
            // AddRecalculateReportComputeTask.
            IKDSCaculateService svc = new KDSCaculateService.KDSCaculateService();
            return svc.GetRecalculateSheetByComputeIds(ctx, kdsContext, sComputeTaskIds);
        }

        /// <summary>
        /// 提交Report的计算
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="kdsContext"></param>
        /// <param name="report"></param>
        /// <returns></returns>
        public Dictionary<string, string> AddRecalculateReportComputeTask(Context ctx,
            KDSContext kdsContext, EKDReport report)
        {
            // The returned dictionary comes unchanged from
            // KDSCaculateService.AddRecalculateReportComputeTask.
            IKDSCaculateService svc = new KDSCaculateService.KDSCaculateService();
            return svc.AddRecalculateReportComputeTask(ctx, kdsContext, report);
        }

        #endregion


        #region 关系校验
        /// <summary>
        ///  校验报表关系
        /// </summary>
        /// <param name="ctx">用户上下文</param>
        /// <param name="kdsContext">KDS上下文</param>
        /// <param name="strVerifyType">校验类型, AllRelation:全部, InReport:表内关系校验, ItemRelation:项目关系校验</param>
        /// <param name="rptId">报表Id</param>
        /// <returns>校验报告XML</returns>
        public string VerifyRptRelations(Context ctx, KDSContext kdsContext, string strVerifyType, Guid rptId, bool isSourceReport = false)
        {
            // This overload passes an empty control node. With an empty control node,
            // VerifyReportRelation uses the report-id-only queries for relations.
            KDSReportInfoService rptInfoSvc = new KDSReportInfoService();
            EKDReport report = rptInfoSvc.GetReportDetail(ctx, kdsContext, rptId, true);
            return VerifyRptRelation(ctx, kdsContext, strVerifyType, report, string.Empty, isSourceReport);
        }

        /// <summary>
        /// 校验报表关系【控制节点】
        /// 根据控制节点进行关系校验
        /// </summary>
        /// <param name="ctx">用户上下文</param>
        /// <param name="kdsContext">KDS上下文</param>
        /// <param name="strVerifyType">校验类型, AllRelation:全部, InReport:表内关系校验, ItemRelation:项目关系校验</param>
        /// <param name="rptId">报表Id</param>
        /// <returns>校验报告XML</returns>
        public string VerifyRptRelations(Context ctx, KDSContext kdsContext, string strVerifyType, Guid rptId, string controlNode)
        {
            KDSReportInfoService rptInfoSvc = new KDSReportInfoService();
            EKDReport report = rptInfoSvc.GetReportDetail(ctx, kdsContext, rptId, true);
            return VerifyRptRelation(ctx, kdsContext, strVerifyType, report, controlNode);
        }
        /// <summary>
        /// This overload, unlike the one above, forwards isSourceReport along with the control
        /// node. That flag only matters when the verify type is ALL.
        /// </summary>
        public string VerifyRptRelation(Context ctx, KDSContext kdsContext, string strVerifyType, Guid rptId, string controlNode, bool isSourceReport = false)
        {
            KDSReportInfoService rptInfoSvc = new KDSReportInfoService();
            EKDReport report = rptInfoSvc.GetReportDetail(ctx, kdsContext, rptId, true);
            return VerifyRptRelation(ctx, kdsContext, strVerifyType, report, controlNode, isSourceReport);
        }

        /// <summary>
        ///  校验报表关系
        /// </summary>
        /// <param name="ctx">用户上下文</param>
        /// <param name="kdsContext">KDS上下文</param>
        /// <param name="strVerifyType">校验类型, ALL:全部, INREPORT:表内勾稽关系, ITEMRELATION:项目关系勾稽</param>
        /// <param name="report">报表</param>
        /// <param name="controlNode">控制节点</param>
        /// <returns>校验报告XML</returns>
        public string VerifyRptRelation(Context ctx, KDSContext kdsContext, string strVerifyType,
            EKDReport report, string controlNode, bool isSourceReport = false)
        {
            string strVerifyXML = string.Empty;
            bool isControlNode = false;
            // The type is matched case-insensitively, and a null type throws. An unrecognised type
            // matches no case and returns an empty string.
            switch (strVerifyType.ToUpperInvariant())
            {
                // 表内勾稽关系
                case "INREPORT":
                // A single-kind check keeps the default toUpdateResult of true, so its result is
                // saved when relations exist. The empty-relation flag is discarded here.
                case "ITEMRELATION":
                    strVerifyXML = VerifyReportRelation(ctx, kdsContext, report, strVerifyType, controlNode, out isControlNode);
                    break;
                // 执行全部检验
                // 需要增加比对，对于同一个报表的内表勾稽与项目勾稽结果进行比对，若内表不为0，则项目勾稽结果置为0
                case "ALL":
                    // ALL runs both kinds and makes its own decision about saving; see
                    // VerifyReportAllRelaton.
                    strVerifyXML = VerifyReportAllRelaton(ctx, kdsContext, report, isSourceReport, controlNode);
                    break;
            }
            return strVerifyXML;
        }

        /// <summary>
        /// 全部关系校验
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="kdsContext"></param>
        /// <param name="report"></param>
        /// <param name="isSourceReport"></param>
        /// <param name="controlNode"></param>
        /// <returns></returns>
        private string VerifyReportAllRelaton(Context ctx, KDSContext kdsContext, EKDReport report, bool isSourceReport, string controlNode)
        {
            bool isControlNode01 = false;
            bool isControlNode02 = false;
            // The two flags receive the isEmpty outputs: true means that relation kind returned no
            // rows. Both checks pass toUpdateResult false, so nothing is saved until the decision
            // below.
            Guid rptId = report.FRptID;
            // 分别执行单个校验，在整体校验后进行相互比对
            string strInVerifyXML = VerifyReportRelation(ctx, kdsContext, report, "INREPORT", controlNode, out isControlNode01, false);
            string strItemVerifyXML = VerifyReportRelation(ctx, kdsContext, report, "ITEMRELATION", controlNode, out isControlNode02, false);

            //拼装全量结果xml
            XmlDocument strInVerifyXmlDoc = new XmlDocument();
            XmlDocument strItemXmlDoc = new XmlDocument();
            strInVerifyXmlDoc.LoadXml(strInVerifyXML);
            strItemXmlDoc.LoadXml(strItemVerifyXML);
            // Both XML strings must parse and contain the expected nodes. The item result node is
            // imported into the in-report document and appended under /VerifyInfo/Report, so one
            // document carries both results.
            XmlNode reportNode = strInVerifyXmlDoc.SelectSingleNode("/VerifyInfo/Report");
            XmlNode itemReportNode = strItemXmlDoc.SelectSingleNode("/VerifyInfo/Report/ItemRelationResult");
            var newNode = strInVerifyXmlDoc.ImportNode(itemReportNode, true);
            reportNode.AppendChild(newNode);
            //获取校验结果点true/false
            XmlNode innerResult = strInVerifyXmlDoc.SelectSingleNode("/VerifyInfo/Report/InRelationResult/IsSuccess");
            XmlNode itemResult = strInVerifyXmlDoc.SelectSingleNode("/VerifyInfo/Report/ItemRelationResult/IsSuccess");
            bool IsSuccess = false;
            // This flag controls whether a result is saved at the end. Only the non-source case
            // with both kinds empty clears it.
            bool isControlNode = true;
            // 任一关系为空，则标识为未设置关系。校验结果标识为True
            if (!isControlNode01 && !isControlNode02)
            {
                // When both kinds have relations, success requires both IsSuccess nodes to read
                // True. For example, True and False gives false.
                IsSuccess = innerResult != null && Convert.ToBoolean(innerResult.InnerText) && itemResult != null && Convert.ToBoolean(itemResult.InnerText);
            }
            else
            {
                // 来源报表校验，可修改第一次进入校验产生的校验结果状态，二次更新属于项目关系勾稽，内表勾稽状态沿用
                if (isSourceReport)
                {
                    // For a source report, an empty kind is forced to True and does not count
                    // against success. With both empty, the stored result is true.
                    if (isControlNode01 && isControlNode02)
                    {
                        innerResult.InnerText = "True";
                        itemResult.InnerText = "True";
                        IsSuccess = true;
                    }
                    else if (!isControlNode01)
                    {
                        // Only the in-report kind has relations, so the item result is forced to
                        // True and success follows the in-report result alone.
                        itemResult.InnerText = "True";
                        IsSuccess = innerResult != null && Convert.ToBoolean(innerResult.InnerText);
                    }
                    else
                    {
                        // Only the item kind has relations, so the in-report result is forced to
                        // True and success follows the item result alone.
                        innerResult.InnerText = "True";
                        IsSuccess = itemResult != null && Convert.ToBoolean(itemResult.InnerText);
                    }
                }
                else
                {
                    if (isControlNode01 && isControlNode02)
                    {
                        // Both kinds are empty. Both nodes read False when there is no control
                        // node and True when there is one, and nothing is saved because the flag
                        // below is cleared.
                        innerResult.InnerText = controlNode == string.Empty ? "False" : "True";
                        itemResult.InnerText = controlNode == string.Empty ? "False" : "True";
                        isControlNode = false;
                    }
                    else if (!isControlNode01)
                    {
                        // The one configured kind decides, and both nodes are set to its outcome.
                        // For example, an in-report True with no item relations gives True, True,
                        // and saves true.
                        IsSuccess = innerResult != null && Convert.ToBoolean(innerResult.InnerText);
                        innerResult.InnerText = IsSuccess ? "True" : "False";
                        itemResult.InnerText = IsSuccess ? "True" : "False";
                    }
                    else
                    {
                        IsSuccess = itemResult != null && Convert.ToBoolean(itemResult.InnerText);
                        innerResult.InnerText = IsSuccess ? "True" : "False";
                        itemResult.InnerText = IsSuccess ? "True" : "False";
                    }
                }
            }
            // 标记结果
            if (isControlNode)
            {
                // The overall flag is saved through the boolean overload of UpdateRptVerifyResult.
                // This is the only save on the ALL path.
                KDSReportUpdateService rptInfoSvc = new KDSReportUpdateService();
                // 保存校验结果
                rptInfoSvc.UpdateRptVerifyResult(ctx, kdsContext, rptId, IsSuccess);
            }
            // The merged document is returned, with any nodes rewritten above, whether or not a
            // result was saved.
            return strInVerifyXmlDoc.OuterXml;
        }

        /// <summary>
        ///  校验报表关系
        /// </summary>
        /// <param name="ctx">用户上下文</param>
        /// <param name="kdsContext">KDS上下文</param>
        /// <param name="verifyType">校验类型, INREPORT:表内关系, ITEMRELATION:项目关系</param>
        /// <param name="report">报表</param>
        /// <param name="controlNode">控制节点</param>
        /// <param name="isEmpty">是否未设置勾稽关系</param>
        /// <param name="toUpdateResult">是否更新检验结果</param>
        /// <returns>校验报告XML</returns>
        private string VerifyReportRelation(Context ctx, KDSContext kdsContext, EKDReport report,
            string verifyType, string controlNode, out bool isEmpty, bool toUpdateResult = true)
        {
            // isEmpty stays false unless the selected kind returns no relation rows. An
            // unrecognised verify type leaves it false and adds no result.
            isEmpty = false;
            DataTable dt = null; // 获取到的报表勾稽关系
            KDSReportInfoService rptInfoSvc = new KDSReportInfoService();
            KDSCommonService kdsCommonService = new KDSCommonService();

            // 新增结果对象
            KDSCaculateService.KDSCaculateService kdsCalcSvc = new KDSCaculateService.KDSCaculateService();
            Guid rptId = report.FRptID;
            // 报表表头信息
            string strRptHeaderData = kdsCommonService.GetReportTitleInfo(ctx, report);

            // 报表校验结果
            RptVerifyResult verifyResult = new RptVerifyResult(rptId, report.FName, strRptHeaderData, ctx.UserName, ctx.ComputerName, ServiceHelper.GetService<ITimeService>().GetSystemDateTime(ctx));

            // 获取到表内勾稽关系
            if (verifyType.ToUpperInvariant() == "INREPORT")
            {
                // With no control node, relations are loaded by the report's Guid. With a control
                // node, the overload that takes a string id and the node is used.
                dt = controlNode == string.Empty ? rptInfoSvc.GetReportVerification(ctx, kdsContext, rptId) : rptInfoSvc.GetReportVerification(ctx, kdsContext, rptId.ToString(), controlNode);
                // No in-report relations: a placeholder result marked unsuccessful is added, so
                // the returned XML still contains an in-report section.
                if (dt.Rows.Count == 0) // 勾稽关系未设置
                {
                    isEmpty = true;
                    // 没有设置则加入空结果
                    RptVerifyInnerResult resultInner = new RptVerifyInnerResult();
                    resultInner.AddSheet(rptId, report.FName);
                    resultInner.Message = ResManager.LoadKDString("没有设置表内勾稽关系", "002408000006615", SubSystemType.REPORT);
                    resultInner.IsSuccess = false;
                    verifyResult.AddVerifyRelationResult(resultInner);
                }
                else
                {
                    // 计算并返回一个执行的结果字符串
                    verifyResult.AddVerifyRelationResult(kdsCalcSvc.VerifyInReport(ctx, strRptHeaderData, report, dt));
                }
            }
            else if (verifyType.ToUpperInvariant() == "ITEMRELATION")
            {
                // With a control node, zero-account templates look up item relations by their
                // sample id. Without a control node, the report's own id is used.
                string strRptid = report.FRptType == enuReportType.FormTemplateZeroAccount ? report.FSampleID.ToString() : rptId.ToString();
                // 获取到报表项目勾稽关系
                // 0基表则根据样表去获取公式
                dt = controlNode == string.Empty ? rptInfoSvc.GetReportItemRelations(ctx, kdsContext, rptId) : rptInfoSvc.GetReportItemRelation(ctx, kdsContext, strRptid, controlNode);
                // 根据当前报表关系加载的 【目标账套、目标组织、目标会计年、目标期间】进行取数
                string srcAcctSystemName = kdsCommonService.GetAcctSystemNameByID(ctx, report.FAcctSystemId);
                string srcOrgName = kdsCommonService.GetOrgNameByID(ctx, report.FOrgId);
                int srcYear = report.FYear;
                int srcPeriod = report.FPeriod;
                string cycleName = kdsCommonService.GetCycleNameByID(report.FCycleID);
                // 币别需要数量金额位数
                DataTable currenyTab = kdsCommonService.GetCurrencyNumberAndName(ctx, report.Sheets[0].FCurrencyID);
                // Currency is taken from the first sheet, so the report must have at least one
                // sheet. The name is empty when the currency query returns nothing.
                string srcCurrencyName = (currenyTab != null && currenyTab.Rows.Count > 0) ? currenyTab.Rows[0]["FName"].ToString() : string.Empty;
                // No item relations: a placeholder carrying the report's system, organization,
                // year, period, currency and cycle, marked unsuccessful, keeps the item section
                // present in the XML.
                if (dt.Rows.Count == 0) // 勾稽关系未设置
                {
                    isEmpty = true;
                    // 没有设置则加入空结果
                    RptVerifyItemResult resultItem = new RptVerifyItemResult();
                    resultItem.AcctSystemName = srcAcctSystemName;
                    resultItem.OrgName = srcOrgName;
                    resultItem.Year = srcYear;
                    resultItem.Period = srcPeriod;
                    resultItem.CurrencyName = srcCurrencyName;
                    resultItem.CycleName = cycleName;
                    resultItem.Message = ResManager.LoadKDString("没有设置报表项目勾稽关系", "002408000006616", SubSystemType.REPORT);
                    resultItem.IsSuccess = false;
                    verifyResult.AddVerifyRelationResult(resultItem);
                }
                else
                {
                    // The distinct item data is loaded only when relations exist and goes,
                    // together with the relation rows, to VerifyRptItems.
                    DataTable distinctDt = rptInfoSvc.GetItemRelationData(ctx, kdsContext, report);
                    // 计算并返回一个执行的结果字符串
                    verifyResult.AddVerifyRelationResult(kdsCalcSvc.VerifyRptItems(ctx, strRptHeaderData, report, srcAcctSystemName,
                        srcOrgName, srcYear, srcPeriod, cycleName, srcCurrencyName, dt, distinctDt));
                }
            }
            // 校验完后，保存校验结果
            if (toUpdateResult && !isEmpty)
            {
                // A save happens only when the caller asks for one and relations were found. An
                // empty placeholder result is never saved.
                KDSReportUpdateService rptInfoSvc1 = new KDSReportUpdateService();
                // 保存校验结果
                rptInfoSvc1.UpdateRptVerifyResult(ctx, kdsContext, rptId, verifyResult.GetRptResult());
            }
            // The XML includes whichever placeholder or computed result was added above.
            return verifyResult.GetXmlResult();
        }
        #endregion 关系校验
        #region 公用方法--后台专用，不对外暴露

        /// <summary>
        /// 根据财务体系及核算组织获取默认的核算账簿
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="acctSysId"></param>
        /// <param name="acctOrgId"></param>
        public long GetDefaultAcctBookId(Context ctx, long acctSysId, long acctOrgId)
        {

            // These accounting-book lookups add nothing of their own and forward directly to
            // KDSCalSvcCommonFunction.
            return KDSCalSvcCommonFunction.GetDefaultAcctBookId(ctx, acctSysId, acctOrgId);
        }
        /// <summary>
        /// 根据财务体系及核算组织获取默认的核算账簿编码
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="acctSysId"></param>
        /// <param name="acctOrgId"></param>
        /// <returns></returns>
        public string GetDefaultAcctBookNumber(Context ctx, long acctSysId, long acctOrgId)
        {           
            return KDSCalSvcCommonFunction.GetDefaultAcctBookNumber(ctx, acctSysId, acctOrgId);
        }
        /// <summary>
        /// 获取账簿最大期间
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="bookNumber">账簿编码</param>
        /// <param name="excludeAdjustVch">不包含会计调整凭证</param>
        /// <returns></returns>
        public int GetBookMaxPeriod(Context ctx, string bookNumber, bool excludeAdjustVch, int year)
        {
            // The flag is negated before forwarding, so the callee receives true when adjustment
            // vouchers are not excluded. The final argument is always true.
            return KDSCalSvcCommonFunction.GetBookMaxPeriod(ctx, bookNumber, !excludeAdjustVch, year,true);
        }
        /// <summary>
        /// 根据币别内码获取其金额位数
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="currencyId"></param>
        /// <returns></returns>
        public int GetDigitByCurrencyId(Context ctx, long currencyId)
        {
            SqlParam[] sqlParams = new SqlParam[]
            {
                new SqlParam("@fcurrencyid",KDDbType.Int64,currencyId)
            };
            // The currency id is bound as a parameter, and 0 is the fallback scalar value.
            return DBUtils.ExecuteScalar<int>(ctx, "SELECT FAMOUNTDIGITS FROM T_BD_CURRENCY WHERE FCURRENCYID=@fcurrencyid", 0, sqlParams);
        }
        /// <summary>
        /// 判断是否是统一模板
        /// </summary>
        /// <param name="scopeId"></param>
        /// <returns></returns>
        public bool IsRootScope(Context ctx, long scopeId)
        {
            SqlParam[] sqlParams = new SqlParam[]
            {
                new SqlParam("@fentryid",KDDbType.Int64,scopeId)
            };
            // A scope counts as root when its FPARENTID is 0. The fallback scalar is also 0, so an
            // id with no row also reports true.
            return DBUtils.ExecuteScalar<long>(ctx, "SELECT FPARENTID FROM T_CR_SCOPE WHERE FENTRYID=@fentryid", 0, sqlParams) == 0;
        }

        /// <summary>
        /// 判断分发的报表是否可以编辑
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="rptSampleId"></param>
        /// <returns></returns>
        public bool IsDistributeRptAllowEdit(Context ctx, string rptSampleId)
        {
            SqlParam[] sqlParams = new SqlParam[]
            {
                new SqlParam("@fsampleid",KDDbType.String,rptSampleId)
            };
            // Only a stored FALLOWEDIT of 0 returns false. Any other value, including the -1
            // fallback used when no distribution row matches, allows editing.
            int allowEdit = DBUtils.ExecuteScalar<int>(ctx, "SELECT FALLOWEDIT FROM T_CR_Distribute WHERE FNEWSAMPLEID=@fsampleid", -1, sqlParams);
            if (allowEdit == 0)
            {
                return false;
            }
            return true;
        }
        #endregion
        #region 自定义函数

        /// <summary>
        /// 读取函数分组列表
        /// </summary>
        /// <param name="ctx"></param>
        /// <returns></returns>
        public Dictionary<string, string> GetFunctionGroups(Context ctx)
        {
            // Groups and custom function data are served from FunctionObjectCache and not queried
            // directly.
            return FunctionObjectCache.Instance.GetFunctionGroups(ctx);
        }

        /// <summary>
        /// 读取自定义函数列表
        /// </summary>
        /// <param name="ctx"></param>
        /// <returns></returns>
        public List<CustomFuncData> GetCustomFuncDatas(Context ctx)
        {
            return FunctionObjectCache.Instance.GetFunctionDatas(ctx).Values.ToList();
        }
        /// <summary>
        /// 获取所有内置函数的元素
        /// </summary>
        /// <param name="ctx"></param>
        /// <returns></returns>
        public List<FunctionElementAdpter> GetFunctionElementAdapters(Context ctx)
        {
            KDSFunctionFactory functionFactory = KDSFunctionFactory.Instance(ctx);
            // One adapter is built per function key registered in the factory. An entry is null
            // when FunctionElementFactory has no element for that name.
            return functionFactory.Functions.Select(func => this.GetFunctionElementAdapter(ctx, func.Key)).ToList();
        }

        /// <summary>
        /// 获取单个内置函数的元素
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="functionName"></param>
        /// <returns></returns>
        public FunctionElementAdpter GetFunctionElementAdapter(Context ctx, string functionName)
        {
            FunctionElementFactory elementFactory = new FunctionElementFactory();
            FunctionElement functionElement = elementFactory.GetFunctionElement(ctx, functionName, true);
            // An unknown function name gives null instead of an adapter.
            if (functionElement == null)
            {
                return null;
            }
            FunctionElementAdpter adapter = new FunctionElementAdpter(functionElement);
            return adapter;
        }
        #region 按维度取自定义公式
        /// <summary>
        /// 取维度自定义取数
        /// </summary>
        /// <param name="ctx">上下文</param>
        /// <param name="itemIds">项目ID串</param>
        /// <param name="itemDataTypeIds">维度类型串</param>
        /// <param name="useType">useType 3利润表4权益变动表</param>
        /// <param name="orgIdOrPorfitCenterId">组织ID或利润中心ID</param>
        /// <returns></returns>
        public DynamicObjectCollection GetCustomFormulas(Context ctx, string itemIds, string itemDataTypeIds, string useType, long orgIdOrPorfitCenterId)
        {
            // Null, empty or whitespace item ids give null, not an empty collection.
            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(itemIds))
            {
                return null;
            }

            //获取需要查询维护取数公式的维度条件
            string[] pIDs = itemIds.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);
            // Each comma-separated id must parse as Int64, or Convert.ToInt64 throws. Empty pieces
            // are dropped and duplicates removed, so "5,,5,7" gives [5, 7].
            long[] FIDArray = pIDs.Select(p => Convert.ToInt64(p)).Distinct().ToArray();
            // A null type string is treated as empty. Each piece is trimmed of spaces and single
            // quotes before de-duplication, so "'A', 'B','A'" gives ["A", "B"].
            string[] itemDataTypeArray = (itemDataTypeIds ?? string.Empty).Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Trim().Trim('\'')).Distinct().ToArray();

            // Only useType "3" switches to the profit-center mapping table and column. Every other
            // value uses the organization mapping table and FOrgId.
            bool isPf = useType == "3";
            string tableName = isPf ? "T_CR_IDFProfitCenterMul" : "T_CR_IDFOrgMul";
            string fieldName = isPf ? "FProfitCenter" : "FOrgId";

            // Because of the left join with "b.col is null", formulas with no mapping row are
            // returned as well as those mapped to the given id. The cardinality hints receive the
            // lengths of the two arrays. The numeric org or center id is formatted into the text.
            string sql = string.Format(@"select a.FID,a.FItemId,a.FItemDataType,a.FUseType,a.FExpress,a.FFunctionIds,b.{2} FOrgOrCenterId 
from T_CR_ItemDataFormula a
left join {0} b on a.FID=b.FID 
where EXISTS (SELECT /*+ cardinality(B {4}) */ FID FROM TABLE(fn_StrSplit(@FID, ',',1)) c where a.FItemId=c.FID) 
and EXISTS (SELECT /*+ cardinality(D {1}) */ FID FROM TABLE(fn_StrSplit(@FItemDataType, ',',2)) d where a.FItemDataType=d.FID) and a.FUseType=@FUseType and (b.{2} is null or b.{2}={3}) and a.FCancelStatus='A' ",
        tableName, itemDataTypeArray.Length, fieldName, orgIdOrPorfitCenterId, FIDArray.Length);

            // The id and type arrays are bound as table-valued parameters and split by fn_StrSplit
            // in the SQL, so each list travels as one parameter.
            SqlParam[] pars = new SqlParam[]
            {
                new SqlParam("@FID",KDDbType.Udt_ID,FIDArray),
                new SqlParam("@FItemDataType",KDDbType.Udt_String,itemDataTypeArray),
                new SqlParam("@FUseType",KDDbType.String,useType)
            };

            return DBUtils.ExecuteDynamicObject(ctx, sql, null, null, CommandType.Text, pars);
        }

        /// <summary>
        /// 获取函数来源类型
        /// </summary>
        /// <param name="ctx">上下文</param>
        /// <param name="funcName">函数英文名</param>
        /// <returns>来源类型</returns>
        public int GetCustomFuncSourceType(Context ctx, string funcName)
        {
            List<SqlParam> sqlParam = new List<SqlParam>();
            sqlParam.Add(new SqlParam("@flocaleid", KDDbType.Int32, ctx.UserLocale.LCID));
            sqlParam.Add(new SqlParam("@FNumber", KDDbType.String, funcName));
            // The result stays 0 when no active, non-preset function matches the number. Only the
            // first row read is used.
            int result = 0;
            using (IDataReader dr = DBUtils.ExecuteReader(ctx, @"select distinct a.FNumber,a.FSourceType from T_CR_CustomFunction a
left join T_CR_CustomFunction_L al on a.FID=al.FID and al.FLocaleId=@flocaleid 
where a.FForbidStatus='A' and a.FDocumentStatus!='Z' AND FIsSysPreset='0' and a.FNumber=@FNumber", sqlParam))
            {
                if (dr.Read())
                {
                    result = DBReaderUtils.GetValue<int>(dr, "FSourceType");
                }
                dr.Close();
            }
            return result;
        }
        #endregion

        #region 公式保存相关接口
        /// <summary>
        /// 从报表获取报表属性
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="ekdReport"></param>
        /// <returns></returns>
        public ReportProperty GetReportProperty(Context ctx, EKDReport ekdReport)
        {
            return CommonHelper.GenReportProperty(ctx, ekdReport);
        }

        /// <summary>
        /// 计算报表属性。
        /// 中台替换服务中不能使用缓存，所以此方法由外层先调用。内部不再判断是否获取了财务体系。
        /// </summary>
        /// <param name="rptProperty">部分报表属性</param>
        /// <returns></returns>
        public ReportProperty GenReportProperty(Context ctx, ReportProperty rptProperty)
        {
            // A null partial property returns null instead of being passed to CommonHelper.
            if (rptProperty == null)
            {
                return null;
            }
            return CommonHelper.GenReportProperty(ctx, rptProperty);
        }


        /// <summary>
        /// 刷新函数缓存
        /// </summary>
        /// <param name="ctx"></param>
        public void RefreshFunctionObjectCache(Context ctx)
        {
            CommonHelper.RefreshFunctionObjectCache(ctx);
        }

        /// <summary>
        /// 更新函数对象
        /// </summary>
        /// <param name="ctx">上下文</param>
        /// <param name="obj">函数对象</param>
        public void UpdateFunctionObject(Context ctx, DynamicObject obj)
        {
            CommonHelper.UpdateFunctionObject(ctx, obj);
        }

        /// <summary>
        /// 删除函数对象
        /// </summary>
        /// <param name="ctx">上下文</param>
        /// <param name="functionName">函数名称</param>
        public void DeleteFunctionObject(Context ctx, string functionName)
        {
            CommonHelper.DeleteFunctionObject(ctx, functionName);
        }

        #region 系统模板保存权限
        /// <summary>
        /// 权限判断
        /// </summary>
        /// <param name="ctx">
        /// </param>
        /// <param name="curUserId">当前用户</param>
        /// <param name="templateIds">模板内码集合</param>
        /// <returns>
        /// 模板内码对应的删除、修改权限
        /// </returns>
        public Dictionary<string, Dictionary<string, bool>> IsAuthorizeTemplate(Context ctx, long curUserId, string[] templateIds)
        {
            // Null or empty input returns an empty dictionary. Templates that have no allocation
            // row are absent from the result, not mapped to false.
            Dictionary<string, Dictionary<string, bool>> dic = new Dictionary<string, Dictionary<string, bool>>();
            if (templateIds == null || templateIds.Length == 0)
            {
                return dic;
            }
            // The ids are de-duplicated before the cardinality hint is sized from the array length
            // and the array is bound as @FID.
            string[] templateIdArray = templateIds.Distinct().ToArray();//多表勾稽的情况下传入的模板内码可能会重复
            string sqlWithCard = StringUtils.GetSqlWithCardinality(templateIdArray.Length, "@FID", 2, true);
            string sql = "SELECT FTEMPLATEID,FCREATORID,FMODIFIERID FROM T_KDS_ITEMRELATIONALLOCATE E INNER JOIN " + sqlWithCard + @" T ON T.FID=E.FTEMPLATEID";
            SqlParam sqlParam = new SqlParam("@FID", KDDbType.Udt_String, templateIdArray);
            using (IDataReader dr = DBUtils.ExecuteReader(ctx, sql, sqlParam))
            {
                Dictionary<string, bool> authDic = null;
                long creatorId = 0;//创建者
                bool isSame = false;//是否相同用户
                while (dr.Read())
                {
                    authDic = new Dictionary<string, bool>();
                    creatorId = Convert.ToInt64(dr["FCREATORID"]);
                    // Both permissions get the same value: true when the current user created the
                    // template, or when the creator is 0. With user 100, creator 100 or 0 gives
                    // true and creator 200 gives false.
                    isSame = curUserId == creatorId || creatorId == 0;//未新增过模板，生成公式
                    authDic.Add("ISSAMEDELMAKER", isSame);
                    authDic.Add("ISSAMEMODIFYMAKER", isSame);
                    // Each row adds under its FTEMPLATEID, so each template id appears once in the
                    // result only if the query returns one row for it.
                    dic.Add(dr["FTEMPLATEID"].ToString(), authDic);
                }
            }
            return dic;
        }
        #endregion

        /// <summary>
        /// 获取函数中参数使用了5\6\17 (利润表/利润表(非标)/权益变动表)公式
        /// </summary>
        /// <param name="ctx"></param>
        /// <returns></returns>
        public DynamicObjectCollection GetFormulaParaList(Context ctx)
        {
            // This returns the raw function-parameter rows whose parameter id is in the listed
            // set. The left join adds the function number and leaves it null when no function row
            // matches.
            string sql = @"SELECT M.FID,N.FNUMBER,FSEQ,FPARAMETERID FROM T_CR_FUNCTIONPARAM M " +
                            "LEFT JOIN T_CR_CUSTOMFUNCTION N ON M.FID=N.FID " +
                            "WHERE FPARAMETERID IN(3,4,5,27) ";
            return DBUtils.ExecuteDynamicObject(ctx, sql);
        }

        /// <summary>
        /// 获取函数中参数使用了报告类型参数
        /// </summary>
        /// <param name="ctx"></param>
        /// <returns></returns>
        public DynamicObjectCollection GetQSLXParaList(Context ctx)
        {
            // This uses the same shape as GetFormulaParaList but filters on a single parameter id.
            string sql = @"SELECT M.FID,N.FNUMBER,FSEQ,FPARAMETERID FROM T_CR_FUNCTIONPARAM M " +
                            "LEFT JOIN T_CR_CUSTOMFUNCTION N ON M.FID=N.FID " +
                            "WHERE FPARAMETERID = 21 ";
            return DBUtils.ExecuteDynamicObject(ctx, sql);
        }

        /// <summary>
        /// 获取当前体系会计年
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="rptId">rptId映射体系</param>
        /// <returns></returns>
        public List<Tuple<string, string, string, string>> GetAccountYear(Context ctx, string rptId, int startYear, int endYear)
        {

            // The year bounds are integers formatted into the SQL and are inclusive. Periods are
            // grouped per year, so the minimum and maximum give each year's first and last period.
            string fltSql = $@"SELECT OD.FYEAR,MIN(OD.FPERIOD) STARTPERIOD,MAX(OD.FPERIOD) ENDPERIOD FROM T_BD_ACCOUNTPERIOD OD 
                            LEFT JOIN T_BD_ACCOUNTCALENDAR AR ON OD.FID=AR.FID
                            LEFT JOIN T_FA_ACCTPOLICY CY ON CY.FACCTCALENDARID=AR.FID
                            LEFT JOIN T_KDS_RPT PT ON PT.FPOLICYID=CY.FACCTPOLICYID
                            WHERE PT.FRPTID=@FRPTID
                            AND OD.FYEAR BETWEEN {startYear} AND {endYear} GROUP BY OD.FYEAR ";

            List<SqlParam> sqlparam = new List<SqlParam>();
            sqlparam.Add(new SqlParam("@FRPTID", KDDbType.AnsiString, rptId));
            DynamicObjectCollection result = DBUtils.ExecuteDynamicObject(ctx, fltSql, null, null, CommandType.Text, sqlparam.ToArray());
            // Each tuple is (year, empty string, first period, last period). For example, a year Y
            // with periods 1 to 12 gives (Y, "", "1", "12").
            return result.Select(periodYear => new System.Tuple<string, string, string, string>(periodYear["FYEAR"].ToString(), string.Empty, periodYear["STARTPERIOD"].ToString(), periodYear["ENDPERIOD"].ToString())).ToList();

        }

        /// <summary>
        /// 获取当前体系会计期间
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="rptId">rptId映射体系</param>
        /// <returns></returns>
        public List<Tuple<string, string, string, string>> GetAccountPeriod(Context ctx, string rptId, int startYear, int startPeriod, int endYear, int endPeriod)
        {

            // The two conditions compare (year, period) pairs inclusively. Start (Y, 11) and end
            // (Y+1, 2) return periods 11 and 12 of Y and periods 1 and 2 of Y+1.
            string fltSql = @"SELECT OD.FYEAR,OD.FPERIOD FROM T_BD_ACCOUNTPERIOD OD 
                                LEFT JOIN T_BD_ACCOUNTCALENDAR AR ON OD.FID=AR.FID
                                LEFT JOIN T_FA_ACCTPOLICY CY ON CY.FACCTCALENDARID=AR.FID
                                LEFT JOIN T_KDS_RPT PT ON PT.FPOLICYID=CY.FACCTPOLICYID
                                WHERE PT.FRPTID=@FRPTID
                                AND (OD.FYEAR>@STARTYEAR1 OR (OD.FYEAR=@STARTYEAR2 AND OD.FPERIOD>=@STARTPERIOD))
                                AND (OD.FYEAR<@ENDYEAR1 OR (OD.FYEAR=@ENDYEAR2 AND OD.FPERIOD<=@ENDPERIOD)) ";

            // Each placeholder is bound once under its own name, so the start and end years are
            // each added twice.
            List<SqlParam> sqlparam = new List<SqlParam>();
            sqlparam.Add(new SqlParam("@FRPTID", KDDbType.AnsiString, rptId));
            sqlparam.Add(new SqlParam("@STARTYEAR1", KDDbType.Int32, startYear));
            sqlparam.Add(new SqlParam("@STARTYEAR2", KDDbType.Int32, startYear));
            sqlparam.Add(new SqlParam("@STARTPERIOD", KDDbType.Int32, startPeriod));
            sqlparam.Add(new SqlParam("@ENDYEAR1", KDDbType.Int32, endYear));
            sqlparam.Add(new SqlParam("@ENDYEAR2", KDDbType.Int32, endYear));
            sqlparam.Add(new SqlParam("@ENDPERIOD", KDDbType.Int32, endPeriod));
            DynamicObjectCollection result = DBUtils.ExecuteDynamicObject(ctx, fltSql, null, null, CommandType.Text, sqlparam.ToArray());
            // A period row fills both the third and the fourth tuple slot with the same period,
            // matching the start and end layout of the year and quarter lists.
            return result.Select(periodYear => new System.Tuple<string, string, string, string>(periodYear["FYEAR"].ToString(), string.Empty, periodYear["FPERIOD"].ToString(), periodYear["FPERIOD"].ToString())).ToList();
        }

        /// <summary>
        /// 获取当前体系会计季
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="rptId">rptId映射体系</param>
        /// <returns></returns>
        public List<Tuple<string, string, string, string>> GetAccountQuarter(Context ctx, string rptId, int startYear, int startQuarter, int endYear, int endQuarter)
        {

            // This applies the same inclusive pair comparison to (year, quarter), grouped per
            // quarter, so each row carries that quarter's first and last period.
            string fltSql = @"SELECT OD.FYEAR,OD.FQUARTER,MIN(OD.FPERIOD) STARTPERIOD,MAX(OD.FPERIOD) ENDPERIOD FROM T_BD_ACCOUNTPERIOD OD 
                                LEFT JOIN T_BD_ACCOUNTCALENDAR AR ON OD.FID=AR.FID
                                LEFT JOIN T_FA_ACCTPOLICY CY ON CY.FACCTCALENDARID=AR.FID
                                LEFT JOIN T_KDS_RPT PT ON PT.FPOLICYID=CY.FACCTPOLICYID
                                WHERE PT.FRPTID=@FRPTID
                                AND (OD.FYEAR>@STARTYEAR1 OR (OD.FYEAR=@STARTYEAR2 AND OD.FQUARTER>=@STARTQUARTER))
                                AND (OD.FYEAR<@ENDYEAR1 OR (OD.FYEAR=@ENDYEAR2 AND OD.FQUARTER<=@ENDQUARTER)) GROUP BY OD.FYEAR,OD.FQUARTER ";
            List<SqlParam> sqlparam = new List<SqlParam>();
            sqlparam.Add(new SqlParam("@FRPTID", KDDbType.AnsiString, rptId));
            sqlparam.Add(new SqlParam("@STARTYEAR1", KDDbType.Int32, startYear));
            sqlparam.Add(new SqlParam("@STARTYEAR2", KDDbType.Int32, startYear));
            sqlparam.Add(new SqlParam("@STARTQUARTER", KDDbType.Int32, startQuarter));
            sqlparam.Add(new SqlParam("@ENDYEAR1", KDDbType.Int32, endYear));
            sqlparam.Add(new SqlParam("@ENDYEAR2", KDDbType.Int32, endYear));
            sqlparam.Add(new SqlParam("@ENDQUARTER", KDDbType.Int32, endQuarter));
            DynamicObjectCollection result = DBUtils.ExecuteDynamicObject(ctx, fltSql, null, null, CommandType.Text, sqlparam.ToArray());
            // Each tuple is (year, quarter, first period, last period). For example, quarter Q of
            // year Y spanning periods 4 to 6 gives (Y, Q, "4", "6").
            return result.Select(periodYear => new System.Tuple<string, string, string, string>(periodYear["FYEAR"].ToString(), periodYear["FQUARTER"].ToString(), periodYear["STARTPERIOD"].ToString(), periodYear["ENDPERIOD"].ToString())).ToList();
        }

        #region 校检管控级别

        /// <summary>
        /// This maps each report id that has rows for the control node to a strength. Reports with
        /// no row for the node are left out of the result.
        /// </summary>
        public Dictionary<string, enuControlStrength> GetInReportVerfityControl(Context ctx, IList<string> rptIds, string
            controlNode)
        {
            Dictionary<string, enuControlStrength> returnVal = new Dictionary<string, enuControlStrength>();
            // An empty list returns an empty dictionary before any query runs. A null list throws.
            if (rptIds.Count == 0)
            {
                return returnVal;
            }

            // The ids are de-duplicated so that the cardinality hint and the bound array both
            // reflect unique ids.
            string[] rptIdsArray = rptIds.Distinct().ToArray();

            string sql = $@"SELECT C.FRPTID,C.FCONTROLSTRENGTH FROM T_KDS_RPTVERIFYFUNC C WHERE C.FCONTROLNODE=@FCONTROLNODE AND EXISTS (SELECT /*+ cardinality(B {rptIdsArray.Length}) */ FID FROM TABLE(fn_StrSplit(@IDS, ',',2)) B WHERE B.FID=C.FRPTID)";

            SqlParam[] sqlParams = new SqlParam[]
            {
                new SqlParam("@FCONTROLNODE", KDDbType.AnsiStringFixedLength, controlNode),
                new SqlParam("@IDS", KDDbType.Udt_String, rptIdsArray)
            };

            var dy = DBUtils.ExecuteDynamicObject(ctx, sql, null, null, CommandType.Text, sqlParams);

            foreach (var reportId in dy.Select(p => p["FRPTID"].ToString()).Distinct().ToArray())
            {
                // A report is IsEffective if any of its rows stores IsEffective's integer value.
                // For example, rows for R1 holding IsNoEffect and IsEffective give IsEffective;
                // otherwise the result is IsNoEffect.
                returnVal.Add(reportId, dy.Where(p => p["FRPTID"].ToString() == reportId && p["FCONTROLSTRENGTH"].ToString() == ((int)enuControlStrength.IsEffective).ToString()).Count() > 0
                    ? enuControlStrength.IsEffective
                    : enuControlStrength.IsNoEffect);
            }

            return returnVal;
        }

        /// <summary>
        /// The keys of Ids are caller keys and the values are template ids. Several keys can share
        /// one template, and each key receives that template's strength.
        /// </summary>
        public Dictionary<string, enuControlStrength> GetItemReportVerfityControl(Context ctx, Dictionary<string, string> Ids, string controlNode)
        {
            // Template ids are de-duplicated for the query, and an empty set returns an empty
            // dictionary.
            string[] rptIds = Ids.Values.Distinct().ToArray();
            Dictionary<string, enuControlStrength> returnVal = new Dictionary<string, enuControlStrength>();
            if (rptIds.Length == 0)
            {
                return returnVal;
            }

            // Rows are restricted to the control node through the entry table. Templates with no
            // entry for the node return no rows.
            string sql = $@"SELECT E.FTEMPLATEID,RY.FCONTROLSTRENGTH FROM T_KDS_ITEMRELATIONALLOCATE E LEFT JOIN T_KDS_ITEMRELAALLOCATEENTRY RY ON E.FID=RY.FID WHERE RY.FCONTROLNODE=@FCONTROLNODE AND EXISTS (SELECT /*+ cardinality(B {rptIds.Length}) */ FID FROM TABLE(fn_StrSplit(@IDS, ',',2)) B WHERE B.FID=E.FTEMPLATEID)";

            SqlParam[] sqlParams = new SqlParam[]
                {
                new SqlParam("@FCONTROLNODE", KDDbType.AnsiStringFixedLength, controlNode),
                new SqlParam("@IDS", KDDbType.Udt_String, rptIds)
                };

            var dy = DBUtils.ExecuteDynamicObject(ctx, sql, null, null, CommandType.Text, sqlParams);

            Dictionary<string, enuControlStrength> rtIdcontrolStrength = new Dictionary<string, enuControlStrength>();

            // Strength is decided per template with the same any-row-effective rule as the
            // in-report check.
            foreach (var reportSampleId in dy.Select(p => p["FTEMPLATEID"].ToString()).Distinct().ToArray())
            {

                rtIdcontrolStrength.Add(reportSampleId, dy.Where(p => p["FTEMPLATEID"].ToString() == reportSampleId && p["FCONTROLSTRENGTH"].ToString() == ((int)enuControlStrength.IsEffective).ToString()).Count() > 0
                 ? enuControlStrength.IsEffective
                 : enuControlStrength.IsNoEffect);

            }

            enuControlStrength controlStrength = enuControlStrength.IsNoEffect;
            // Caller keys are mapped back through their template ids. A key whose template
            // returned no rows is left out.
            foreach (var item in Ids)
            {
                if (rtIdcontrolStrength.TryGetValue(item.Value, out controlStrength))
                {
                    returnVal.Add(item.Key, controlStrength);
                }

            }

            return returnVal;
        }

        /// <summary>
        /// This maps each requested report id to the id of its sample, as resolved by the SQL
        /// below.
        /// </summary>
        public Dictionary<string, string> GetRptSamples(Context ctx, IList<string> rptIds)
        {
            Dictionary<string, string> returnVal = new Dictionary<string, string>();
            if (rptIds.Count == 0)
            {
                return returnVal;
            }

            string[] rptIdsArray = rptIds.Distinct().ToArray();

            // T1 is the requested report and T0 is its sample. The FCREATESTYLE value on the
            // sample row decides whether T0's FSOURCEID or T0's own id is returned. Reports whose
            // sample row is missing do not appear.
            string sql = $@"SELECT T1.FRPTID,CASE FCREATESTYLE WHEN 5 THEN T0.FSOURCEID ELSE T0.FRPTID END AS FSAMPLEID FROM T_KDS_RPT T0
                            INNER JOIN (SELECT FRPTID,FSAMPLEID FROM T_KDS_RPT) T1 ON T0.FRPTID = T1.FSAMPLEID 
                            WHERE EXISTS (SELECT /*+ cardinality(B {rptIdsArray.Length}) */ FID FROM TABLE(fn_StrSplit(@IDS, ',',2)) B WHERE B.FID=T1.FRPTID)";


            SqlParam sqlParam = new SqlParam("@IDS", KDDbType.Udt_String, rptIdsArray);

            DynamicObjectCollection dyResult = DBUtils.ExecuteDynamicObject(ctx, sql, null, null, CommandType.Text, sqlParam);

            // Each result row is added under the requested report id, so a report id that the
            // query returns more than once would throw on Add.
            foreach (var item in dyResult)
            {
                returnVal.Add(item["FRPTID"].ToString(), item["FSAMPLEID"].ToString());
            }

            return returnVal;

        }
        #endregion

        #endregion

        #endregion
    }
}
