/*
 * Implements IKDSReportUpdateService by forwarding every report update operation to an
 * RptUpdateServiceFunc. That worker is resolved on each call from
 * ReportServiceTypeManager.GetReportService, keyed by the KDSContext passed in. The class keeps no
 * fields, so nothing is cached or shared between calls, and the calls need no set order. Some
 * methods forward the KDSContext to the worker, while others use it only to pick the worker and
 * pass just the Context and their own arguments.
 */
using System;
using Kingdee.BOS;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.App.Core;
using Kingdee.BOS.KDSReportEntity.Entity;
using Kingdee.BOS.Contracts;
using System.Collections.Generic;
using Kingdee.BOS.Core.DynamicForm;

namespace Kingdee.BOS.App.KDSService
{
    /// <summary>
    /// Stateless facade: each method is a two-step resolve-then-forward. Return values and
    /// exceptions come straight from the worker, with no wrapping.
    /// </summary>
    public class KDSReportUpdateService : IKDSReportUpdateService
    {
        /// <summary>
        /// 报表信息保存
        /// </summary>
        public Guid Save(Context ctx, KDSContext kdsContext, Kingdee.BOS.KDSReportEntity.Entity.EKDReport report)
        {
            // The worker is looked up again on every call rather than stored. Two calls with
            // different KDSContext values can therefore reach different worker instances.
            RptUpdateServiceFunc rptService = ReportServiceTypeManager.GetReportService<RptUpdateServiceFunc>(kdsContext);
            return rptService.Save(ctx, kdsContext, report);
        }

        /// <summary>
        /// 删除报表以及与报表相关的所有数据
        /// </summary>
        public void Delete(Context ctx, KDSContext kdsContext, Guid reportid)
        {
            // Forwards the report id as given; the shown code does no check for an empty Guid.
            RptUpdateServiceFunc rptService = ReportServiceTypeManager.GetReportService<RptUpdateServiceFunc>(kdsContext);
            rptService.Delete(ctx, kdsContext, reportid);
        }

        /// <summary>
        /// Report ids arrive here as strings, not Guids. The isSample flag and the worker's
        /// IOperationResult pass through unchanged.
        /// </summary>
        public IOperationResult BatchDelete(Context ctx, KDSContext kdsContext, string[] reportids, bool isSample)
        {
            RptUpdateServiceFunc rptService = ReportServiceTypeManager.GetReportService<RptUpdateServiceFunc>(kdsContext);
            return rptService.BatchDelete(ctx, kdsContext, reportids, isSample);
        }

        /// <summary>
        /// Only the sheet ids and the Context reach the worker. The KDSContext serves just to
        /// resolve the worker.
        /// </summary>
        public void DeleteSheetsInRelation(Context ctx, KDSContext kdsContext, Guid[] sheetIds)
        {
            RptUpdateServiceFunc rptService = ReportServiceTypeManager.GetReportService<RptUpdateServiceFunc>(kdsContext);
            rptService.DeleteSheetsInRelation(ctx, sheetIds);
        }

        /// <summary>
        /// The sheet id is a string here, unlike the Guid array in DeleteSheetsInRelation, and it
        /// is passed through unchanged.
        /// </summary>
        public void DeletePageSetting(Context ctx, KDSContext kdsContext, string sheetId)
        {
            RptUpdateServiceFunc rptService = ReportServiceTypeManager.GetReportService<RptUpdateServiceFunc>(kdsContext);
            rptService.DeletePageSetting(ctx, sheetId);
        }

        /// <summary>
        /// 共享报表
        /// </summary>
        public IOperationResult Share(Context ctx, KDSContext kdsContext, string[] sourceRptIds, Int64 acctSysId, IList<DynamicObject> lstOrgs)
        {
            // This overload shares to an accounting-system id plus a list of organization objects.
            RptUpdateServiceFunc rptService = ReportServiceTypeManager.GetReportService<RptUpdateServiceFunc>(kdsContext);
            return rptService.Share(ctx, kdsContext, sourceRptIds, acctSysId, lstOrgs);
        }

        /// <summary>
        /// 共享报表
        /// </summary>
        public IOperationResult Share(Context ctx, KDSContext kdsContext, string[] sourceRptIds, IList<DynamicObject> lstProfitCenters)
        {
            // This overload takes only profit-center objects, with no accounting-system or
            // organization id.
            RptUpdateServiceFunc rptService = ReportServiceTypeManager.GetReportService<RptUpdateServiceFunc>(kdsContext);
            return rptService.Share(ctx, kdsContext, sourceRptIds, lstProfitCenters);
        }

        /// <summary>
        /// 共享报表
        /// </summary>
        public IOperationResult Share(Context ctx, KDSContext kdsContext, string[] sourceRptIds, Int64 acctSysId, Int64 orgId, IList<DynamicObject> lstProfitCenters)
        {
            // This overload combines an accounting-system id, a single organization id and
            // profit-center objects.
            RptUpdateServiceFunc rptService = ReportServiceTypeManager.GetReportService<RptUpdateServiceFunc>(kdsContext);
            return rptService.Share(ctx, kdsContext, sourceRptIds, acctSysId, orgId, lstProfitCenters);
        }

        /// <summary>
        /// 清除主模报表和正文模版内的公式
        /// </summary>
        public void ClearFormula(Context ctx, KDSContext kdsContext, Guid reportId)
        {
            // Forwards the KDSContext as well, so the worker gets the same context that selected
            // it.
            RptUpdateServiceFunc rptService = ReportServiceTypeManager.GetReportService<RptUpdateServiceFunc>(kdsContext);
            rptService.ClearFormula(ctx, kdsContext, reportId);
        }

        /// <summary>
        /// 分期按期模式,修改组织创建，修改此参数
        /// </summary>
        public void UpdateCreateStyle(Context ctx, KDSContext kdsContext, Guid reportId, int style)
        {
            // The style integer is forwarded as is; no range check happens at this layer.
            RptUpdateServiceFunc rptService = ReportServiceTypeManager.GetReportService<RptUpdateServiceFunc>(kdsContext);
            rptService.UpdateCreateStyle(ctx, kdsContext, reportId, style);
        }

        /// <summary>
        /// 判断是否能反审核
        /// </summary>
        public string CheckUpSharedSample(Context ctx, KDSContext kdsContext, Guid reportId)
        {
            // Returns the worker's string unchanged, so any meaning of null or empty is set by the
            // worker.
            RptUpdateServiceFunc rptService = ReportServiceTypeManager.GetReportService<RptUpdateServiceFunc>(kdsContext);
           return rptService.CheckUpSharedSample(ctx,kdsContext,reportId);
        }

        /// <summary>
        /// The boolean parameter named strNewStatus is passed through directly as the new status
        /// value.
        /// </summary>
        public void UpdateVerifyStatus(Context ctx, KDSContext kdsContext, Guid reportid, bool strNewStatus)
        {
            RptUpdateServiceFunc rptService = ReportServiceTypeManager.GetReportService<RptUpdateServiceFunc>(kdsContext);
            rptService.UpdateVerifyStatus(ctx, kdsContext,reportid, strNewStatus);
        }

        /// <summary>
        /// Passes the success flag for the given report through to the worker.
        /// </summary>
        public void UpdateRptVerifyResult(Context ctx, KDSContext kdsContext, Guid reportId, bool isSuccess)
        {
            RptUpdateServiceFunc rptService = ReportServiceTypeManager.GetReportService<RptUpdateServiceFunc>(kdsContext);
            rptService.UpdateRptVerifyResult(ctx, kdsContext, reportId, isSuccess);
        }

        /// <summary>
        /// Hands the whole EKDReport entity to the worker and returns its boolean result.
        /// </summary>
        public bool UpdateVerificationFromSample(Context ctx, KDSContext kdsContext, Kingdee.BOS.KDSReportEntity.Entity.EKDReport report)
        {
            RptUpdateServiceFunc rptService = ReportServiceTypeManager.GetReportService<RptUpdateServiceFunc>(kdsContext);
            return rptService.UpdateVerificationFromSample(ctx, kdsContext,report);
        }

        /// <summary>
        /// The integer result comes straight from the worker.
        /// </summary>
        public int UpdateShowInformation(Context ctx, KDSContext kdsContext, Guid rptId, string info)
        {
            RptUpdateServiceFunc rptService = ReportServiceTypeManager.GetReportService<RptUpdateServiceFunc>(kdsContext);
            return rptService.UpdateShowInformation(ctx, kdsContext,rptId, info);
        }

        /// <summary>
        /// The attachment list goes to the worker without the KDSContext. Nothing here checks it
        /// for null or empty.
        /// </summary>
        public bool SaveReportAttachments(Context ctx, KDSContext kdsContext, List<EKDAttachment> entitys)
        {
            RptUpdateServiceFunc rptService = ReportServiceTypeManager.GetReportService<RptUpdateServiceFunc>(kdsContext);
            return rptService.SaveReportAttachments(ctx, entitys);
        }

        /// <summary>
        /// Single-entity counterpart of SaveReportAttachments, again forwarding only the Context
        /// and the entity.
        /// </summary>
        public bool SaveReportAttachment(Context ctx, KDSContext kdsContext, EKDAttachment entity)
        {
            RptUpdateServiceFunc rptService = ReportServiceTypeManager.GetReportService<RptUpdateServiceFunc>(kdsContext);
            return rptService.SaveReportAttachment(ctx, entity);
        }

        /// <summary>
        /// Targets one attachment by its file id. DeleteReportAttachments instead targets a report
        /// id.
        /// </summary>
        public void DeleteReportAttachment(Context ctx, KDSContext kdsContext, Guid fileId)
        {
            RptUpdateServiceFunc rptService = ReportServiceTypeManager.GetReportService<RptUpdateServiceFunc>(kdsContext);
            rptService.DeleteReportAttachment(ctx, fileId);
        }

        /// <summary>
        /// Forwards the report id, not a file id, so the scope is the report's attachments.
        /// </summary>
        public void DeleteReportAttachments(Context ctx, KDSContext kdsContext, Guid reportId)
        {
            RptUpdateServiceFunc rptService = ReportServiceTypeManager.GetReportService<RptUpdateServiceFunc>(kdsContext);
            rptService.DeleteReportAttachments(ctx, reportId);
        }

        /// <summary>
        /// 记录报表修改打开模式
        /// </summary>
        public Int64 UpdateOpenMode(Context ctx, KDSContext kdsContext, Guid rptId, Int64 openUserId, int openMode)
        {
            // The Int64 result from the worker is returned as is. The KDSContext is not forwarded.
            RptUpdateServiceFunc rptService = ReportServiceTypeManager.GetReportService<RptUpdateServiceFunc>(kdsContext);
            return rptService.UpdateOpenMode(ctx, rptId, openUserId, openMode);
        }

        /// <summary>
        /// Takes the same report and user pair as UpdateOpenMode, but no mode value.
        /// </summary>
        public void DeleteOpenMode(Context ctx, KDSContext kdsContext, Guid rptId, Int64 openUserId)
        {
            RptUpdateServiceFunc rptService = ReportServiceTypeManager.GetReportService<RptUpdateServiceFunc>(kdsContext);
            rptService.DeleteOpenMode(ctx, rptId,openUserId);
        }

        /// <summary>
        /// 检查修改打开模式
        /// </summary>
        public Int64 CheckOpenMode(Context ctx, KDSContext kdsContext, Guid rptId, Int64 openUserId, int openMode)
        {
            // Forwards the same four values as UpdateOpenMode and returns the worker's Int64. It
            // relies on the worker, not this layer, for any difference in effect.
            RptUpdateServiceFunc rptService = ReportServiceTypeManager.GetReportService<RptUpdateServiceFunc>(kdsContext);
            return rptService.CheckOpenMode(ctx, rptId, openUserId, openMode);
        }

        /// <summary>
        /// Passes only the Context and report id; the KDSContext is used only to select the worker.
        /// </summary>
        public void DeleteAdjustEntryInRpt(Context ctx, KDSContext kdsContext, Guid rptId)
        {
            RptUpdateServiceFunc rptService = ReportServiceTypeManager.GetReportService<RptUpdateServiceFunc>(kdsContext);
            rptService.DeleteAdjustEntryInRpt(ctx, rptId);
        }

        /// <summary>
        /// The report id is a string here. The style bytes and the per-sheet dictionary keyed by
        /// string go to the worker untouched.
        /// </summary>
        public bool UpdateStyle(Context ctx, KDSContext kdsContext, string rptId, byte[] styleData, Dictionary<string, byte[]> sheetContent)
        {
            RptUpdateServiceFunc rptService = ReportServiceTypeManager.GetReportService<RptUpdateServiceFunc>(kdsContext);
            return rptService.UpdateStyle(ctx, rptId, styleData, sheetContent);
        }

        /// <summary>
        /// Last of the forwarding methods; like the others it holds nothing between calls.
        /// </summary>
        public void SaveReportBeforeAdjust(Context ctx, KDSContext kdsContext, Guid rptId)
        {
            RptUpdateServiceFunc rptService = ReportServiceTypeManager.GetReportService<RptUpdateServiceFunc>(kdsContext);
            rptService.SaveReportBeforeAdjust(ctx, rptId);
        }
    }
}
