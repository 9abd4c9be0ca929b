/*
 * Recalculates the formulas of a whole report or of a single sheet by handing the work to
 * KDSCaculateService. Before each recalculation it stores the current system time in the logical
 * call context under "RecalculateReportBeginTime". Code reached on the same logical call can read
 * it from there.
 */
using System;


using System.Windows.Forms;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.KDSReportCommon;
using Kingdee.BOS.KDSReportCommon.Enums;

using Kingdee.BOS.KDSReportEntity.Model;
using Kingdee.BOS.KDSReportEntity;
using Kingdee.BOS.KDSReportEntity.Entity;
using Kingdee.BOS.KDSReportEntity.BusinessClass;
using System.Runtime.Remoting.Messaging;
using Kingdee.BOS.App.KDSCaculateService;

namespace Kingdee.BOS.App.KDSService.ReCalculate
{
    //编辑器公式重算
    public class RecalculateReportFormula : IRecalculateReport
    {
        #region ==============IReCalculateReport接口实现================
        /// <summary>
        /// 重算整张报表
        /// </summary>
        /// <param name="ctx">用户上下文</param>
        /// <param name="kdsContext">报表上下文</param>
        /// <param name="report">要重算的报表</param>
        /// <returns>重算完的报表</returns>
        public EKDReport RecalculateReport(Context ctx, Kingdee.BOS.KDSContext kdsContext, EKDReport report)
        {
            // The start time is recorded before the calculation starts, so it is already set for
            // anything the service runs.
            SetRecalculateReportBeginTime(ctx);

            // A new calculation service is created for every call. This class keeps no service
            // instance between calls.
            IKDSCaculateService kdsCaculateService = new KDSCaculateService.KDSCaculateService();
            return kdsCaculateService.RecalculateReport(ctx, kdsContext, report);
        }
       
        /// <summary>
        /// 重算某张工作表
        /// </summary>
        /// <param name="ctx">用户上下文</param>
        /// <param name="kdsContext">报表上下文</param>
        /// <param name="report">要重算的报表</param>
        /// <param name="sheetIndex">要重算的WorkSheet Index</param>
        /// <returns>重算完的工作表</returns>
        public EKDSheet RecalculateSheet(Context ctx, Kingdee.BOS.KDSContext kdsContext, EKDReport report, int sheetIndex)
        {
            // The sheet path records the start time the same way the whole-report path does.
            SetRecalculateReportBeginTime(ctx);

            IKDSCaculateService kdsCaculateService = new KDSCaculateService.KDSCaculateService();
            return kdsCaculateService.RecalculateSheet(ctx, kdsContext, report, sheetIndex);
        }

        #endregion

        #region ==============辅助方法==============
        /// <summary>
        /// 记录开始时间
        /// </summary>
        /// <param name="ctx"></param>
        private void SetRecalculateReportBeginTime(Context ctx)
        {
            // The time comes from the platform time service for this context, not from the local
            // clock.
            ITimeService timeService = ServiceFactory.GetTimeService(ctx);
            DateTime time = timeService.GetSystemDateTime(ctx);
            // CallContext data belongs to the current logical call, so concurrent requests each
            // keep their own start time.
            CallContext.SetData("RecalculateReportBeginTime", time);
        }
        #endregion
    }
}
