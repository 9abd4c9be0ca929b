/*
 * Saves and deletes KDS reports, choosing the storage path by report type on top of the base
 * RptUpdateServiceFunc behaviour. Save always runs the base save first and then dispatches on
 * FRptType. Sample types insert a new sample or update the existing one. Real and consolidation
 * types go to SaveSingleReport. Custom reports take an insert-or-update path with a uniqueness
 * guard. Each local path gathers SqlObject statements from the Build* helpers and executes them as
 * one batch inside a KDTransactionScope. Delete runs the base delete, reloads the report and picks
 * the sample or report deletion by the same type values.
 */
using Kingdee.BOS;
using Kingdee.BOS.App.Core;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.ControlElement;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Permission;
using Kingdee.BOS.KDSReportCommon.Enums;
using Kingdee.BOS.KDSReportCommon.Util;
using Kingdee.BOS.KDSReportEntity;
using Kingdee.BOS.KDSReportEntity.BusinessClass;
using Kingdee.BOS.KDSReportEntity.Entity;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using enuReportType = Kingdee.BOS.KDSReportCommon.Enums.KDSEnums.enuReportType;

namespace Kingdee.BOS.App.KDSService
{
    public class KDSRptUpdateServiceFunc : RptUpdateServiceFunc
    {
        /// <summary>
        /// Returns the ID of the saved report. SYNTHESIZE and any unlisted type return Guid.Empty
        /// and get nothing beyond what base.Save did.
        /// </summary>
        public override Guid Save(Context ctx, KDSContext kdsConetxt, EKDReport report)
        {
            base.Save(ctx, kdsConetxt, report);
            switch (report.FRptType)
            {
                case enuReportType.SINGLESAMPLE:
                case enuReportType.SINGLESAMPLE_CP:
                    return SaveSingleSample(ctx, kdsConetxt, report);
                case enuReportType.REAL:
                case enuReportType.CONSOLIDATION_CP:
                    return SaveSingleReport(ctx, kdsConetxt, report);
                case enuReportType.SYNTHESIZE:
                    return Guid.Empty;
                case enuReportType.CUSTOM:
                    return SaveCustomReport(ctx, kdsConetxt, report);
                default:
                    return Guid.Empty;
            }
        }

        /// <summary>
        /// Looks up a matching sample with CheckSampleExist, where Guid.Empty means none exists.
        /// When none exists, a new ID, creator and creation time are stamped on the report and
        /// insert statements are built. Otherwise update statements are built against the found
        /// sample. The returned ID is the found sample's ID or the newly generated one.
        /// </summary>
        private Guid SaveSingleSample(Context ctx, KDSContext kdsConetxt, EKDReport report)
        {
            List<SqlObject> lstSqlObject = new List<SqlObject>();
            KDSReportInfoService rptService = new KDSReportInfoService();
            Guid FSampleID = rptService.CheckSampleExist(ctx, kdsConetxt, report);
            if (FSampleID == Guid.Empty)
            {
                FSampleID = System.Guid.NewGuid();
                report.FRptID = FSampleID;
                report.FCreatorId = ctx.UserId;
                report.FCreateDate = ServiceHelper.GetService<ITimeService>().GetSystemDateTime(ctx);
                List<SqlObject> sqlRes = BuildSqlObjectsOfInsertReport(ctx, report);
                if (sqlRes != null && sqlRes.Count > 0)
                {
                    lstSqlObject.AddRange(sqlRes);
                }
                sqlRes = BuildSqlObjectsOfInsertSheets(ctx, report);
                if (sqlRes != null && sqlRes.Count > 0)
                {
                    lstSqlObject.AddRange(sqlRes);
                }
            }
            else
            {
                // A non-empty caller-supplied FRptID is kept. The method still returns FSampleID,
                // which can differ from the ID the updates were built with.
                if (report.FRptID == Guid.Empty) report.FRptID = FSampleID;

                List<SqlObject> sqlRes = BuildSqlObjectsOfUpdateReport(ctx, report);
                if (sqlRes != null && sqlRes.Count > 0)
                {
                    lstSqlObject.AddRange(sqlRes);
                }
                sqlRes = BuildSqlObjectsOfUpdateSheets(ctx, kdsConetxt, report);
                if (sqlRes != null && sqlRes.Count > 0)
                {
                    lstSqlObject.AddRange(sqlRes);
                }
            }

            //执行
            using (KDTransactionScope ts = new KDTransactionScope(System.Transactions.TransactionScopeOption.Required))
            {
                // All insert or update statements commit together. If ExecuteBatch throws,
                // Complete is never reached and the scope rolls the batch back.
                DBUtils.ExecuteBatch(ctx, lstSqlObject);
                ts.Complete();
            }
            // Runs after the batch scope has completed, so it is not part of that transaction
            // scope.
            SaveItemInSample(ctx, report);
            return FSampleID;
        }

        /// <summary>
        /// A save becomes an insert when the report has no ID or its ID is not found in storage;
        /// otherwise it becomes an update. CheckCustReportExist returns the ID of a custom report
        /// with the same code and amount unit. The save is rejected only when that ID belongs to a
        /// different report. For example, editing report A when the check returns A passes, while a
        /// check that returns B throws. A new report with an empty ID also throws when the check
        /// returns any report.
        /// </summary>
        private Guid SaveCustomReport(Context ctx, KDSContext kdsConetxt, EKDReport report)
        {
            List<SqlObject> lstSqlObject = new List<SqlObject>();
            //判断是新增还是修改
            KDSReportInfoService rptService = new KDSReportInfoService();
            bool isSave = false;
            if (report.FRptID == Guid.Empty)
                isSave = true;
            else
            {
                if (!rptService.CheckReportExistsById(ctx, kdsConetxt, report.FRptID))
                    isSave = true;
            }
            Guid tmpID = rptService.CheckCustReportExist(ctx, kdsConetxt, report);
            if (tmpID != Guid.Empty && tmpID != report.FRptID)
                throw new Exception(ResManager.LoadKDString("自定义[报表编码+金额单位]已经存在，不能重复.",
                    "002408030020610", SubSystemType.KDS));

            //执行
            if (isSave)
            {
                // Replaces even a caller-supplied ID that was not found, so the returned ID can
                // differ from the one passed in.
                report.FRptID = System.Guid.NewGuid();
                // An inserted report is always stored as CUSTOM, whatever type the caller set.
                report.FRptType = enuReportType.CUSTOM;
                report.FCreatorId = ctx.UserId;
                report.FCreateDate = ServiceHelper.GetService<ITimeService>().GetSystemDateTime(ctx);
                List<SqlObject> sqlRes = BuildSqlObjectsOfInsertReport(ctx, report);
                if (sqlRes != null && sqlRes.Count > 0)
                {
                    lstSqlObject.AddRange(sqlRes);
                }
                sqlRes = BuildSqlObjectsOfInsertSheets(ctx, report);
                if (sqlRes != null && sqlRes.Count > 0)
                {
                    lstSqlObject.AddRange(sqlRes);
                }
            }
            else
            {
                List<SqlObject> sqlRes = BuildSqlObjectsOfUpdateReport(ctx, report);
                if (sqlRes != null && sqlRes.Count > 0)
                {
                    lstSqlObject.AddRange(sqlRes);
                }
                sqlRes = BuildSqlObjectsOfUpdateSheets(ctx, kdsConetxt, report);
                if (sqlRes != null && sqlRes.Count > 0)
                {
                    lstSqlObject.AddRange(sqlRes);
                }
            }
            using (KDTransactionScope ts = new KDTransactionScope(System.Transactions.TransactionScopeOption.Required))
            {
                DBUtils.ExecuteBatch(ctx, lstSqlObject);
                ts.Complete();
            }
            return report.FRptID;
        }

        /// <summary>
        /// The base delete runs before the report is reloaded. If GetReportDetail returns null,
        /// only the base delete has happened and no type-specific cleanup runs.
        /// </summary>
        public override void Delete(Context ctx, KDSContext kdsConetxt,Guid reportid)
        {
            base.Delete(ctx,kdsConetxt, reportid);
            KDSReportInfoService rptService = new KDSReportInfoService();
            EKDReport report = rptService.GetReportDetail(ctx, kdsConetxt, reportid, true);
            if (report != null)
            {
                switch (report.FRptType)
                {
                    case enuReportType.SYNTHESIZE:
                        break;
                    // SINGLESAMPLE and SINGLESAMPLE_CP are both handled as samples here.
                    case enuReportType.SINGLESAMPLE:
                    case enuReportType.SINGLESAMPLE_CP:
                        // Sample deletion is keyed by the report ID as a string, while the report
                        // branch below receives the whole loaded report.
                        this.DeleteSingleSample(ctx, kdsConetxt, report.FRptID.ToString());
                        break;
                    case enuReportType.REAL:
                    case enuReportType.CUSTOM:
                    case enuReportType.CONSOLIDATION_CP:
                        this.DeleteSingleReport(ctx, kdsConetxt, report);
                        break;
                    default:
                        break;
                }
            }
        }
    }
}
