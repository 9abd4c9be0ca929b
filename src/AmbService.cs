/*
 * Serves the IKDSAmbService summary-report calls by creating a new AmbSummaryReportService for
 * each call and passing the arguments straight through. That service keeps its column map, field
 * list and SQL fragments in instance fields, so a fresh instance keeps one request's state apart
 * from another's.
 */
using Kingdee.BOS.App.KDSService.AMBService;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.Report.PlugIn;
using Kingdee.BOS.KDSReportEntity.BusinessClass;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using System;
using System.Collections.Generic;
using System.Data;

namespace Kingdee.BOS.App.KDSService
{
    /// <summary>
    /// 经调用的服务
    /// </summary>
    public class AmbService: IKDSAmbService
    {
        /// <summary>
        /// 获取调整表合并汇总后的数据
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="dynType"></param>
        /// <param name="columnAndItemMap"></param>
        /// <param name="param"></param>
        /// <returns></returns>
        public DynamicObjectCollection GetSummaryReportData(Context ctx, DynamicObjectType dynType, Dictionary<string, Tuple<long, long>> columnAndItemMap, AmbSummaryReportParam param)
        {
            // A fresh instance per call, because the column map and SQL fragments set during the
            // call live in the service's fields.
            AmbSummaryReportService amb = new AmbSummaryReportService();
            return amb.GetSummaryReportData(ctx, dynType, columnAndItemMap, param);
        }

        /// <summary>
        /// 获取调整表合并汇总数据
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="param"></param>
        /// <returns></returns>
        public DataTable GetSummaryReportData(Context ctx, AmbSummaryReportParam param)
        {
            AmbSummaryReportService amb = new AmbSummaryReportService();
            return amb.GetSummaryReportData(ctx, param);
        }
    }
}
