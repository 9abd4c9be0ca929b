/*
 * Keeps a database queue of reports waiting for batch recalculation and runs the recalculation of
 * one report at a time. CreateBatchReportRecal writes one state-0 row per report id, replacing any
 * row the report already had. SendBackAppService submits a background task whose executor type is
 * KDSComputerService. CalculateReport reloads the report, recalculates it and saves it. On success
 * it deletes the report's queue row. On any failure it marks the row Failed and stores the error
 * text, which GetErrorMsg reads back. All queue reads and writes go through the same table and are
 * keyed by FRPTID, apart from DeleteQueueReport, which matches FID.
 */
using Kingdee.BOS.App.Data;
using Kingdee.BOS.App.KDSService.ReCalculate;
using Kingdee.BOS.Computing;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Contracts.Computing;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using Kingdee.BOS.App;
using Kingdee.BOS.App.Core;
using Kingdee.BOS.KDSReportCommon;
using Kingdee.BOS.KDSReportCommon.Enums;
using Kingdee.BOS.KDSReportEntity.Entity;
using Kingdee.BOS.KDSReportEntity.Model;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Transactions;
namespace Kingdee.BOS.App.KDSService
{
    /// <summary>
    /// 批量重算服务
    /// </summary>
    public class KDSBatchReportRecalService : IKDSBatchReportRecalService
    {
        /// <summary>
        /// 创建批量重算任务
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="RptIdList"></param>
        /// <returns></returns>
        public bool CreateBatchReportRecal(Context ctx, List<string> RptIdList)
        {
            // All deletes and inserts are only collected here and then run together in one
            // ExecuteBatch call. For each report, its delete is queued before its insert, so an id
            // already in the queue has its old row replaced rather than joined by a second one.
            List<SqlObject> sqlObjectList = new List<SqlObject>();
            string sql1;
            List<SqlParam> paramList;
            foreach (var rptId in RptIdList)
            {
                // The existence check hits the database at once, but the delete it triggers only
                // runs later in the batch. So an id listed twice in RptIdList is checked twice
                // against the same table state and gets two inserted rows.
                if (this.CheckRecalRecords(ctx,rptId))
                {
                    sql1 = string.Format("delete from {0} where FRPTID = @FRPTID", K3BatchReportRecalDBInfo.EN_TableName);
                    paramList = new List<SqlParam>() { new SqlParam("@FRPTID", KDDbType.AnsiString, rptId) };
                    sqlObjectList.Add(new SqlObject(sql1, paramList));
                }
                // Each queue row gets a sequential GUID as FID and starts at FSTATE 0.
                // FERRORMESSAGE is filled with a single space rather than left empty.
                string fid = SequentialGuid.NewGuid().ToString();
                StringBuilder builder1 = new StringBuilder();
                builder1.AppendFormat("INSERT INTO {0} (FID,FRPTID,FSTATE,FCREATORID,FERRORMESSAGE) ", K3BatchReportRecalDBInfo.EN_TableName);
                builder1.AppendLine(" VALUES(@FID,@FRPTID,@FSTATE,@FCREATORID,@FERRORMESSAGE)");
                paramList = new List<SqlParam>();
                paramList.Add(new SqlParam("@FID", KDDbType.AnsiString, fid));
                paramList.Add(new SqlParam("@FRPTID", KDDbType.AnsiString, rptId));
                paramList.Add(new SqlParam("@FSTATE", KDDbType.Int32, 0));
                paramList.Add(new SqlParam("@FCREATORID", KDDbType.Int64, ctx.UserId));
                paramList.Add(new SqlParam("@FERRORMESSAGE", KDDbType.AnsiString, " "));
                sqlObjectList.Add(new SqlObject(builder1.ToString(), paramList));
            }

            // With an empty RptIdList nothing reaches the database, and the method still returns
            // true. It returns true whenever ExecuteBatch does not throw.
            if (sqlObjectList.Count > 0)
            {
                DBUtils.ExecuteBatch(ctx, sqlObjectList);
            }
            return true;
        }

        /// <summary>
        /// 检查报表是否在重算队列内
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="rpdId"></param>
        /// <returns></returns>
        public bool CheckRecalRecords(Context ctx, string rpdId)
        {
            // SELECT 1 WHERE EXISTS yields one row holding 1 when the report has any queue row,
            // and no row otherwise. The 0 passed to ExecuteScalar is then the result, so the
            // method returns false.
            string sql = string.Format(@"SELECT 1 WHERE EXISTS(SELECT 0 FROM {0} 
                        WHERE FRPTID = @FRPTID)", K3BatchReportRecalDBInfo.EN_TableName);
            List<SqlParam> param = new List<SqlParam>() { new SqlParam("@FRPTID", KDDbType.AnsiString, rpdId) };
            int count = DBUtils.ExecuteScalar<int>(ctx, sql.ToString(), 0, param.ToArray());
            return count == 1;
        }

        /// <summary>
        /// 批量重算用户未完成的任务
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="byUser">true 查询所有 false 按用户查询</param>
        /// <returns></returns>
        public DynamicObjectCollection GetNoRecalReport(Context ctx, bool byUser = true)
        {
            StringBuilder builder = new StringBuilder();
            
            // When byUser is true, rows of all creators are returned. When it is false, only rows
            // whose FCREATORID equals the current user id are returned; that id is written into
            // the SQL text.
            if (byUser)
            {
                builder.AppendFormat(@"select FID,FCREATORID,FRPTID,FSTATE,FERRORMESSAGE from {0}", KDSReportCommon.K3BatchReportRecalDBInfo.EN_TableName);
            }
            else
            {
                builder.AppendFormat(@"select FID,FCREATORID,FRPTID,FSTATE,FERRORMESSAGE from {0} where FCREATORID = {1}", KDSReportCommon.K3BatchReportRecalDBInfo.EN_TableName, ctx.UserId);
            }
            return DBUtils.ExecuteDynamicObject(ctx, builder.ToString());
        }

        /// <summary>
        /// 重算报表
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="rptId"></param>
        /// <param name="fRptType"></param>
        /// <returns></returns>
        public IOperationResult CalculateReport(Context ctx, Guid rptId, KDSEnums.enuReportType fRptType)
        {
            IOperationResult result = new OperationResult();
            KDSReportInfoService reportInfoSvr = new KDSReportInfoService();
            // The KDS context chosen from the report type is reused for loading, the adjust-entry
            // delete, the recalculation and the save, so all of them work on the same kind of
            // report.
            var kdsContext = CommonHelper.GetKDSContextByRptType(fRptType);
            EKDReport report = reportInfoSvr.GetReportDetail(ctx, kdsContext, rptId, true);
            if (report != null)
            {
                var recalType = CommonHelper.GetKDSRecalcType(report.FRptType);
                try
                {
                    IRecalculateReport recalSvr = null;
                    // FY-type reports use the item-formula recalculator and keep their adjust
                    // entries. Every other type is recalculated by formula, after its adjust
                    // entries are removed from the database and cleared on the loaded report.
                    if (recalType == KDSRecalcType.FY)
                    {
                        recalSvr = new RecalculateReportItemFormula();
                    }
                    else
                    {
                        recalSvr = new RecalculateReportFormula();
                        DeleteAdjustEntryInRpt(ctx, kdsContext, rptId, report);
                    }
                    // If the recalculator returns null, no message is added and the queue row is
                    // left untouched.
                    EKDReport newReport = recalSvr.RecalculateReport(ctx, kdsContext, report);
                    //更新报表
                    if (newReport != null)
                    {
                        bool recalSuccess = true;
                        string errMsg = string.Empty;
                        // The sheet named LastEmptySheet, compared case-insensitively, is not
                        // judged. Each failed sheet adds its message followed by CRLF. For
                        // example, failures "A" and "B" give "A\r\nB\r\n".
                        foreach (var sht in newReport.Sheets)
                        {
                            if (!StringUtils.EqualsIgnoreCase(sht.FName, "LastEmptySheet"))
                            {
                                if (sht.SheetRecalulateResult.Scucess == false)
                                {
                                    recalSuccess = false;
                                    errMsg += sht.SheetRecalulateResult.ResultMessage + "\r\n";
                                }
                            }
                        }
                        // The report is saved only when every judged sheet succeeded. If even one
                        // sheet fails, nothing is saved.
                        if (recalSuccess)
                        {
                            //更新保存报表
                            RptUpdateServiceFunc rptSaveSvr = ReportServiceTypeManager.GetReportService<RptUpdateServiceFunc>(kdsContext);
                            // The queue row is deleted only after Save returns. If Save throws,
                            // the catch block marks the row Failed instead, so a report that was
                            // not saved stays in the queue.
                            rptSaveSvr.Save(ctx, kdsContext, newReport);
                            //重算成功，删除队列中记录
                            this.DeleteQueueReportByRptId(ctx, new List<string>() { rptId.ToString() });
                            AddOperateResult(result, rptId.ToString(), ResManager.LoadKDString("重算成功!", "00215139030040269", SubSystemType.STM), true);
                        }
                        else
                        {
                            result.IsSuccess = false;
                            AddOperateResult(result, rptId.ToString(), errMsg, false);
                            // SetCalCulateReportState writes the error text for the failed state.
                            this.SetCalCulateReportState(ctx, rptId.ToString(), (int)BatchReportCalStateEnum.Failed, errMsg);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The full exception text, stack trace included, is both returned to the
                    // caller and stored as the row's error message.
                    result.IsSuccess = false;
                    AddOperateResult(result, rptId.ToString(), ex.ToString(), false);
                    //错误队列
                    this.SetCalCulateReportState(ctx, rptId.ToString(), (int)BatchReportCalStateEnum.Failed, ex.ToString());
                }
            }
            else
            {
                // A report that cannot be loaded is reported as missing and its queue row is
                // marked Failed. If the report has no queue row, the update simply changes
                // nothing.
                result.IsSuccess = false;
                AddOperateResult(result, rptId.ToString(),ResManager.LoadKDString("报表不存在", "002011000004566", SubSystemType.STM),false);
                this.SetCalCulateReportState(ctx, rptId.ToString(), (int)BatchReportCalStateEnum.Failed, ResManager.LoadKDString("报表不存在", "002011000004566", SubSystemType.STM));
            }
            return result;
        }

        /// <summary>
        /// 删除报表中的调整分录
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="kdsContext"></param>
        /// <param name="rptId"></param>
        /// <param name="report"></param>
        private void DeleteAdjustEntryInRpt(Context ctx, KDSContext kdsContext, Guid rptId, EKDReport report)
        {
            // Adjust entries are removed in two places: in the database through the update
            // service, and on the in-memory report. The three extension properties are reset and
            // written back, so the recalculation does not see the old entries.
            IKDSReportUpdateService updateSvr = ServiceFactory.GetKDSReportUpdateService(ctx);
            updateSvr.DeleteAdjustEntryInRpt(ctx, kdsContext, rptId);
            WorkBookExtProperty extProperty = report.GetEKDReportWorkBookExtProperty();
            extProperty.HasSetNewAdjustEntryByRecalItem = false;
            extProperty.NewAdjustEntryInRpt = null;
            extProperty.ManualAdjustEntryCollection = null;
            report.SetWorkBookExtProperty(extProperty);
        }

        /// <summary>
        /// 重算时更新错误队列中各报表状态
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="rptId"></param>
        /// <param name="state"></param>
        /// <returns></returns>
        public bool SetCalCulateReportState(Context ctx, string rptId, int state, string errormessage="")
        {
            StringBuilder sql = new StringBuilder();
            // The calculation date comes from the service's system time through ITimeService, not
            // from the local clock.
            DateTime date = ServiceHelper.GetService<ITimeService>().GetSystemDateTime(ctx);
            List<SqlParam> param = new List<SqlParam>();
            // Only the failed state overwrites FERRORMESSAGE. Any other state keeps the previous
            // error text while updating the state and the calculation date.
            if (state == (int)BatchReportCalStateEnum.Failed)
            {
                sql.AppendFormat("update {0} set FSTATE = @FSTATE, FCALDATE = @FCALDATE, FERRORMESSAGE=@FERRORMESSAGE where FRPTID = @FRPTID", KDSReportCommon.K3BatchReportRecalDBInfo.EN_TableName);
                param.Add(new SqlParam("@FERRORMESSAGE", KDDbType.AnsiString, errormessage));
            }
            else
            {
                sql.AppendFormat("update {0} set FSTATE = @FSTATE,FCALDATE = @FCALDATE where FRPTID = @FRPTID", KDSReportCommon.K3BatchReportRecalDBInfo.EN_TableName);
            }
            param.Add(new SqlParam("@FCALDATE", KDDbType.DateTime, date));
            param.Add(new SqlParam("@FRPTID", KDDbType.AnsiString, rptId));
            param.Add(new SqlParam("@FSTATE", KDDbType.Int32, state));
            // Returns true when at least one queue row matched the report id. Returns false when
            // the report is not in the queue.
            return DBUtils.Execute(ctx, sql.ToString(), param.ToArray()) > 0;
        }

        /// <summary>
        /// 添加操作结果
        /// </summary>
        /// <param name="operResult">操作结果</param>
        /// <param name="name">报表名称</param>
        /// <param name="msg">重算结果信息</param>
        /// <param name="isSuccess">是否成功</param>
        private void AddOperateResult(IOperationResult operResult, string name, string msg, bool isSuccess)
        {
            // Entries are appended to the result's OperateResult collection. This class passes the
            // report id as the name. Successes get the OperationResult message type and failures
            // get Normal.
            OperateResultCollection results = operResult.OperateResult;
            OperateResult result = new OperateResult();
            result.Name = name;
            result.Message = msg;
            result.SuccessStatus = isSuccess;
            result.MessageType = isSuccess ? MessageType.OperationResult : MessageType.Normal;
            results.Add(result);
        }

        /// <summary>
        /// 删除队列中记录
        /// </summary>
        /// <param name="fids"></param>
        public void DeleteQueueReport(Context ctx, List<string> fids)
        {
            StringBuilder sb = new StringBuilder();
            // FIDs are joined into an IN list. For example, ["a","b"] becomes in ('a','b'). An
            // empty list becomes in (''), which matches only an empty FID.
            sb.AppendFormat("delete from {0} where FID in ('{1}')", K3BatchReportRecalDBInfo.EN_TableName, JoinSqlValues(fids));
            DBUtils.Execute(ctx, sb.ToString());
        }

        /// <summary>
        /// 删除队列中记录
        /// </summary>
        /// <param name="rptIds"></param>
        public void DeleteQueueReportByRptId(Context ctx, List<string> rptIds)
        {
            StringBuilder sb = new StringBuilder();
            // This works like DeleteQueueReport but matches FRPTID. CalculateReport calls it with
            // a single id after a successful save.
            sb.AppendFormat("delete from {0} where FRPTID in ('{1}')", K3BatchReportRecalDBInfo.EN_TableName, JoinSqlValues(rptIds));
            DBUtils.Execute(ctx, sb.ToString());
        }

        /// <summary>
        /// 获取报表重算的错误日志信息
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="frptid"></param>
        /// <returns></returns>
        public string GetErrorMsg(Context ctx, string frptid)
        {
            // The 0-th column of the first matching row is returned. When the report has no queue
            // row, the "" passed as the default is returned.
            string sql = string.Format("select FERRORMESSAGE from {0} where FRPTID = @FRPTID", K3BatchReportRecalDBInfo.EN_TableName);
            string result = DBUtils.ExecuteScalar<string>(ctx, sql, "", new SqlParam[] { new SqlParam("@FRPTID", KDDbType.AnsiString, frptid) });
            return result;
        }

        /// <summary>
        /// 重算队列中删除报表时检查
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="rptIds"></param>
        /// <returns></returns>
        public DynamicObjectCollection CheckDeleteReportsInRecalQueue(Context ctx, List<string> rptIds)
        {
            StringBuilder sb = new StringBuilder();
            // Both joins are inner joins. A queue row whose report is missing from T_KDS_RPT, or
            // whose creator is missing from T_SEC_USER, is left out. The caller gets the report
            // number and the creator's name for each queued report that is found.
            sb.AppendFormat(@"select T1.FNUMBER,T2.FNAME from {0} T0 join T_KDS_RPT T1 on T0.FRPTID = T1.FRPTID 
                                         join T_SEC_USER T2 on T0.FCREATORID = T2.FUSERID where T0.FRPTID in ('{1}')",
                                        KDSReportCommon.K3BatchReportRecalDBInfo.EN_TableName, JoinSqlValues(rptIds));
            return DBUtils.ExecuteDynamicObject(ctx, sb.ToString());
        }

        /// <summary>
        /// 队列状态查看报表信息
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="rptIds"></param>
        /// <returns></returns>
        public DynamicObjectCollection GetReportInfo(Context ctx, List<string> rptIds)
        {
            // The left join keeps reports that have no row in T_CR_RPTEXTENSION; for those,
            // FSCOPETYPEID is null. Reports with no row in T_KDS_RPT are not returned.
            string sql = string.Format(@"select T0.FRPTTYPE,T0.FRPTID,T0.FYEAR,T0.FPERIOD,T0.FDOCUMENTSTATUS,T0.FNAME,T0.FNUMBER,T0.FCYCLEID,T1.FSCOPETYPEID from T_KDS_RPT T0 
                                        left join T_CR_RPTEXTENSION T1 on T0.FRPTID=T1.FRPTID 
                                        where T0.FRPTID in ('{0}')", JoinSqlValues(rptIds));
            return DBUtils.ExecuteDynamicObject(ctx, sql);
        }

        /// <summary>
        /// 拼接SQL中的字符串值列表
        /// </summary>
        /// <param name="values"></param>
        /// <returns></returns>
        private static string JoinSqlValues(List<string> values)
        {
            // Doubles each single quote and joins the values with ',' between them. The caller
            // adds the outer quotes. For example, ["a","b'c"] gives a','b''c, which becomes in
            // ('a','b''c'). A null value becomes an empty segment.
            return string.Join("','", values.Select(v => v == null ? v : v.Replace("'", "''")));
        }

        /// <summary>
        /// 发送异步任务
        /// </summary>
        /// <param name="ctx"></param>
        /// <returns></returns>
        public string SendBackAppService(Context ctx)
        {
            // The task carries the caller's context and user as originator, and is submitted as
            // Pending with Normal priority. The ComputeId read after SubmitTask is returned so the
            // caller can refer to the submitted task.
            IBackAppService backAppService = ServiceHelper.GetService<IBackAppService>();
            BackAppTask task = new BackAppTask();
            task.BOSContext = ctx;
            task.OriginatorId = ctx.UserId;
            task.ExecutorType = typeof(KDSComputerService);
            task.Title = ResManager.LoadKDString("报表批量重算", "00215139030041974", SubSystemType.STM);
            task.Status = ComputeStatus.Pending;
            task.Priority = ComputePriority.Normal;
            backAppService.SubmitTask(ctx, task);
            return task.ComputeId;
        }
    }
}
