/*
 * Runs a compute task that recalculates pending reports one at a time under a process-wide lock.
 * Execute asks the batch recalculation service for reports not yet recalculated, drops those
 * already in the failed state, and handles the first. For each report it checks that recalculation
 * is allowed, then takes a network-control lock, sets the running state, recalculates, and commits
 * the lock. Any report that cannot be processed is given the failed state with a localized
 * message. After each report the list is queried again, so the loop ends only when no report
 * outside the failed state is returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Kingdee.BOS.Computing;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Util;
using Kingdee.BOS.Orm.DataEntity;

using Kingdee.BOS;
using Kingdee.BOS.KDSReportCommon.Enums;
using static Kingdee.BOS.KDSReportCommon.Enums.KDSEnums;
using Kingdee.BOS.KDSReportCommon;
using Kingdee.BOS.Core.NetworkCtrl;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Resource;

namespace Kingdee.BOS.App.KDSService
{
    public class KDSComputerService : IComputeTaskExecutor
    {

        /// <summary>
        /// Cached on first read of netWorkCtrlService; the property resolves it from ServiceHelper
        /// only while it is still null.
        /// </summary>
        private INetworkCtrlService _netWorkCtrlService;
        public INetworkCtrlService netWorkCtrlService
        {
            get
            {
                if (_netWorkCtrlService == null)
                {
                    _netWorkCtrlService = ServiceHelper.GetService<INetworkCtrlService>();
                }
                return _netWorkCtrlService;
            }
        }

        /// <summary>
        /// Resolved lazily the same way, and used by Execute and passed into CalculateReport.
        /// </summary>
        private IKDSBatchReportRecalService _batchReportRecalService;
        public IKDSBatchReportRecalService batchReportRecalService
        {
            get
            {
                if (_batchReportRecalService == null)
                {
                    _batchReportRecalService = ServiceHelper.GetService<IKDSBatchReportRecalService>();    
                }
                return _batchReportRecalService;
            }
        }

        public void Execute(ComputeContext ctx)
        {
            // singleLock is static, so all instances of this executor share it and only one
            // Execute runs its loop at a time in the process.
            lock (singleLock)
            { 
                //通过未重算且不是重算失败的报表
                List<DynamicObject> rptlistdatas = batchReportRecalService.GetNoRecalReport(ctx.Task.BOSContext, true).Where(e => (Convert.ToInt32(e["FSTATE"].ToString()) != (int)enuRecalStatus.重算失败)).ToList();
                // Each pass handles only the first row and then re-reads the list, so the loop
                // never walks a stale snapshot.
                while (rptlistdatas.Count > 0)
                {
                    DynamicObject firtrpt = rptlistdatas.First();
                    Int64 userid = Convert.ToInt64(firtrpt["FCREATORID"].ToString());

                    string rptid = firtrpt["FRPTID"].ToString();

                    // A row with an empty report id is still marked failed, using the empty id, so
                    // the failed-state filter drops it on the next query.
                    if (!string.IsNullOrEmpty(rptid))
                    {

                        // When this check refuses, the report is marked failed with a message
                        // saying that reports under audit or already audited cannot be
                        // recalculated.
                        if (KDSCommonService.CanRecalculateByRptId(ctx.Task.BOSContext, rptid))
                        {
                            try
                            {
                                CalculateReport(batchReportRecalService, ctx.Task.BOSContext, rptid);
                            }
                            catch (Exception ex)
                            {
                                // Any exception thrown during one report is logged with the task's
                                // context. The report is then set to the failed state and the task
                                // is cancelled.
                                string errormsg = ResManager.LoadKDString("报表重算出现未知异常", "00215139030041975", SubSystemType.KDS);
                                Log.LoggerWithContext.Error(ctx.Task.BOSContext, "KDS", errormsg, ex);
                                batchReportRecalService.SetCalCulateReportState(ctx.Task.BOSContext, rptid, (int)enuRecalStatus.重算失败, errormsg);
                                ctx.CancelTask();
                            }
                        }
                        else
                        {
                            string errormsg = ResManager.LoadKDString("审核中或者已审核的报表不能参与重算！", "002011000004564", SubSystemType.KDS);
                            batchReportRecalService.SetCalCulateReportState(ctx.Task.BOSContext, rptid, (int)enuRecalStatus.重算失败, errormsg);
                        }
                    }
                    else
                    {
                        batchReportRecalService.SetCalCulateReportState(ctx.Task.BOSContext, rptid, (int)enuRecalStatus.重算失败, ResManager.LoadKDString("报表不存在", "002011000004566", SubSystemType.KDS));
                    }

                    //去掉已经处理的报表。
                    rptlistdatas = batchReportRecalService.GetNoRecalReport(ctx.Task.BOSContext, true).Where(e => (Convert.ToInt32(e["FSTATE"].ToString()) != (int)enuRecalStatus.重算失败)).ToList();
                    // The list on the next pass is the one just re-queried.
                    continue;
                }

               
            }
        }

        /// <summary>
        /// Looks up the report's type and name, takes network control for the View operation, and
        /// recalculates only after the state update to "running" reports success. The returned
        /// bResult is never changed from its initial false.
        /// </summary>
        private bool CalculateReport(IKDSBatchReportRecalService batchReportRecalService, Context ctx, string rptid)
        {
            bool bResult = false;

            DynamicObjectCollection reportinfos = batchReportRecalService.GetReportInfo(ctx, new List<string> { rptid });

            if (reportinfos.Count > 0)
            {
                
                // Both the type and the name come from the first returned row. FRptType is parsed
                // as an integer and cast to enuReportType.
                NetworkCtrlResult netProcessResult = BeginNetCtrl(ctx, (enuReportType)Convert.ToInt32(reportinfos.First()["FRptType"].ToString()), FormOperationEnum.View, rptid, reportinfos.First()["FNAME"].ToString());

                // A null result means no network control applies to this report type and
                // operation, so recalculation goes ahead without a lock.
                if (netProcessResult == null || netProcessResult.StartSuccess)
                {
                    try
                    {
                        bool bok = batchReportRecalService.SetCalCulateReportState(ctx, rptid, (int)enuRecalStatus.正在重算, "");
                        if (bok)
                        {
                            batchReportRecalService.CalculateReport(ctx, new Guid(rptid), (enuReportType)Convert.ToInt32(reportinfos.First()["FRptType"].ToString()));
                        }
                    }
                    finally
                    {
                        if (netProcessResult != null)
                        {
                            CommitNetCtrl(ctx, netProcessResult);
                        }
                    }
                }
                else
                {
                    // Control could not be started because another operation holds it. The report
                    // is marked failed so the outer loop moves on.
                    string errormsg =  ResManager.LoadKDString("该报表存在冲突，暂不能重算，请稍后重试!", "002014000004565", SubSystemType.KDS) ;
                    batchReportRecalService.SetCalCulateReportState(ctx, rptid, (int)enuRecalStatus.重算失败,errormsg);

                }
            }
            else
            {
                //重算失败，报表不存在：
                string errormsg =  ResManager.LoadKDString("报表不存在", "002011000004566", SubSystemType.KDS);
                batchReportRecalService.SetCalCulateReportState(ctx, rptid, (int)enuRecalStatus.重算失败, errormsg);
            }

            return bResult;

        }

        /// <summary>
        /// Returns null in two cases: the form's operation defines no network control object, or no
        /// started control record matches it. Otherwise it returns the result of starting control
        /// on this report id.
        /// </summary>
        protected NetworkCtrlResult BeginNetCtrl(Context ctx, enuReportType rptType, FormOperationEnum operNumber, string strBillID, string strBillName)
        {
            string formid = CommonFunction.GetFormIdByRptType(rptType);
            BusinessInfo srcbusInfo = GetFormMetadata(ctx, formid).BusinessInfo;
            FormOperation formOperation = srcbusInfo.GetForm().GetOperation(operNumber.ToString());
            if (formOperation == null || formOperation.NetworkCtrlObject == null)
            {
                return null;
            }

            //报表的单据类型对应konbase_metaobject的metaobjectid
            string rptmetaid = CommonFunction.GetFormIdByRptType(rptType);
            string formName = CommonHelper.GetFormNameByRptType(rptType);

            NetworkCtrlObject netCtrlObj = GetNetCtrl(ctx, rptmetaid, NetworkCtrlType.OPERATION, formOperation.NetworkCtrlObject.OperationId);
            if (netCtrlObj == null)//未启动网控
            {
                return null;
            }

            NetWorkRunTimeParam runtimeparam = new NetWorkRunTimeParam();
            runtimeparam.InterID = strBillID;
            // The description joins three parts with dashes: form name, report name, and operation
            // name, for example "F-Q1 Sales-View".
            runtimeparam.OperationDesc = string.Format("{0}-{1}-{2}", formName , strBillName, formOperation.OperationName);

            // Prefers the log locale's LCID and falls back to the user locale when LogLocale is
            // null.
            int currentLocalseId = ctx.LogLocale == null ? ctx.UserLocale.LCID : ctx.LogLocale.LCID;
            runtimeparam.OperationName = formOperation.OperationName;
            runtimeparam.BillName = new LocaleValue(strBillName, currentLocalseId);
            runtimeparam.RelateNetCtrlObj = null;

            NetworkCtrlResult netResult = netWorkCtrlService.BeginNetCtrl(ctx, netCtrlObj, runtimeparam);

            return netResult;
        }

        /// <summary>
        /// Loads the form metadata through the metadata service and casts the result to
        /// FormMetadata.
        /// </summary>
        private FormMetadata GetFormMetadata(Context ctx, string formid)
        {
            IMetaDataService metaDataService = ServiceHelper.GetService<IMetaDataService>();
            return (FormMetadata)metaDataService.Load(ctx, formid, true);
        }

        /// <summary>
        /// Matches only started records (FStart = '1') for the given metadata object, operation and
        /// control type. The first match is returned, or null when there is none.
        /// </summary>
        private NetworkCtrlObject GetNetCtrl(Context ctx, string metaObjectID, NetworkCtrlType netCtrlType, string objectOperationID = " ")
        {
            string filter = string.Format(" FMetaObjectID = '{0}' and FoperationID = '{1}'  and ftype={2}  and FStart = '1'  ",
                EscapeSqlValue(metaObjectID), EscapeSqlValue(objectOperationID), (int)netCtrlType);
            return GetNetCtrlList(ctx, filter).FirstOrDefault();
        }

        /// <summary>
        /// Doubles single quotes so a value can sit inside a quoted SQL literal, for example O'Neil
        /// becomes O''Neil. Null passes through as null.
        /// </summary>
        private static string EscapeSqlValue(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        private List<NetworkCtrlObject> GetNetCtrlList(Context ctx, string filter)
        {
            return netWorkCtrlService.GetNetCtrlList(ctx, filter);
        }

        /// <summary>
        /// A null result counts as committed and returns true. Otherwise the single result is
        /// wrapped in a one-element list for the batch commit call.
        /// </summary>
        private bool CommitNetCtrl(Context ctx, NetworkCtrlResult result)
        {
            if (result == null)
            {
                return true;
            }

            List<NetworkCtrlResult> startedResultList = new List<NetworkCtrlResult> { result };
            return netWorkCtrlService.BatchCommitNetCtrl(ctx, startedResultList);
        }

        /// <summary>
        /// This lock object is shared by every instance and is used only by Execute.
        /// </summary>
        static object singleLock = new object();
    }
}
