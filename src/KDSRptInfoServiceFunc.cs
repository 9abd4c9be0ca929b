/*
 * Loads custom report definitions as dynamic objects through the KDS_LoadRptData form metadata. It
 * then turns each one into a KDSEKDSReport with KDSEKDSheet sheets using the inherited builders,
 * and attaches title information from KDSCommonService. Both GetReportDetail overloads follow the
 * same order: load metadata, load the data rows, build the report, then set TitleInfo, which needs
 * the built report. CheckCustReportExist looks up an existing report by number, report type, style
 * type and currency unit in the report table chosen for the KDS context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Kingdee.BOS;
using Kingdee.BOS.App.Core;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core.Log;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.KDSReportEntity.Entity;
using Kingdee.BOS.Orm.DataEntity;

namespace Kingdee.BOS.App.KDSService
{
    /// <summary>
    /// Specializes RptInfoServiceFunc so that report loading yields KDSEKDSReport objects with
    /// KDSEKDSheet sheets, and so that existence checks target the table chosen from the KDS
    /// context.
    /// </summary>
    public class KDSRptInfoServiceFunc : RptInfoServiceFunc
    {
        #region 构建报表实体数据
        /// <summary>
        /// 构建卡片报表实体数据
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <typeparam name="U"></typeparam>
        /// <param name="ctx"></param>
        /// <param name="dyData">动态对象数据集合</param>
        /// <param name="ormEntryId"></param>
        /// <param name="hasContent"></param>
        /// <returns></returns>
        protected override T BuildReport<T, U>(Context ctx, DynamicObject dyData, string ormEntryId = "KDS_Sheet", bool hasContent = true)
        {
            // Returns the base builder's result unchanged, passing through ctx, the data object,
            // the entry name (default KDS_Sheet) and hasContent.
            var report = base.BuildReport<T, U>(ctx, dyData, ormEntryId, hasContent);
            return report;
        }

        protected override T BuildSheet<T>(EKDReport report, DynamicObject dySheet, bool hasContent = true)
        {
            // Returns the base sheet builder's result unchanged, with hasContent passed through.
            var sheet = base.BuildSheet<T>(report, dySheet, hasContent);
            return sheet;
        }
        #endregion

        #region 获取报表详情
        /// <summary>
        /// 获取报表详情
        /// </summary>
        /// <param name="ctx">上下文</param>
        /// <param name="greportid">报表主键id</param>
        /// <param name="hasContent">是否有内容</param>
        /// <returns>报表单据体对象</returns>
        public override EKDReport GetReportDetail(Context ctx, Guid greportid, bool hasContent = true)
        {
            // Any path that reaches the return has passed the TitleInfo assignment, so a null from
            // BuildReport surfaces as an exception rather than as a null result.
            EKDReport resultData = null;
            try
            {
                //1.获取该报表的動態对象数据集合
                BusinessDataReader bdr = new BusinessDataReader(ctx);

                MetaDataService service = new MetaDataService();
                // The metadata's business info supplies the dynamic object type that LoadSingle
                // needs to materialize the report row, which is keyed by the Guid's string form.
                FormMetadata meta = service.Load(ctx, "KDS_LoadRptData", true) as FormMetadata;

                DynamicObject dy = bdr.LoadSingle(greportid.ToString(),
                    meta.BusinessInfo.GetDynamicObjectType(), true);

                //2.构建报表数据
                resultData = BuildReport<KDSEKDSReport, KDSEKDSheet>(ctx, dy, hasContent: hasContent);

                //3.获取报表抬头注释信息
                KDSCommonService commonService = new KDSCommonService();
                // Title info is computed from the fully built report, so it must come after
                // BuildReport.
                resultData.TitleInfo = commonService.GetReportTitleInfo(ctx, resultData);
            }
            catch (Exception ex)
            {
                // Failures are written to the BOS log with the operation name, stack trace and
                // message before being thrown again to the caller.
                Kingdee.BOS.App.LogService.Log logServ = new Kingdee.BOS.App.LogService.Log();
                LogObject logobj = new LogObject();
                logobj.OperateName = "GetReportDetail";
                logobj.Description = string.Format("StackTrace:{0}||Message:{1}", ex.StackTrace, ex.Message);
                logServ.WriteLog(ctx, logobj);
                throw ex;
            }
            return resultData;
        }
        #endregion

        #region 获取自定义报表信息

        /// <summary>
        /// 获取自定义报表的信息列表
        /// </summary>
        /// <param name="ctx">用户上下文</param>
        /// <param name="lstRptIds">取数引擎内置模板ID列表</param>
        /// <param name="hasContent">标记报表内容是否获取，默认为获取</param>
        /// <returns>返回自定义报表实体列表</returns>
        public override IList<EKDReport> GetReportDetail(Context ctx, IList<Guid> lstRptIds, bool hasContent = true)
        {
            // A null or empty id list yields null rather than an empty list, and so does metadata
            // that fails to load, so callers must null-check the result.
            if (lstRptIds == null || lstRptIds.Count == 0)
            {
                return null;
            }

            IList<EKDReport> resultData = new List<EKDReport>();

            //此处声明文件是为了在异常出现时，告知哪个功能功能出现问题
            string strFilePath = string.Empty;
            try
            {
                //1.获取该报表的動態对象数据集合
                BusinessDataReader bdr = new BusinessDataReader(ctx);

                MetaDataService service = new MetaDataService();
                FormMetadata meta = service.Load(ctx, "KDS_LoadRptData", true) as FormMetadata;
                if (meta == null)
                {
                    return null;
                }
                // Loads every requested report in one batch call, passing each Guid in its string
                // form.
                DynamicObject[] dyDatas = bdr.Load(lstRptIds.Select(id => (object)id.ToString()).ToArray(),
                    meta.BusinessInfo.GetDynamicObjectType(), true);

                //2.循环构建报表数据
                KDSCommonService commonService = new KDSCommonService();

                // One KDSCommonService instance is reused for the title lookup of every report in
                // the batch.
                foreach (var dyData in dyDatas)
                {
                    KDSEKDSReport report = BuildReport<KDSEKDSReport, KDSEKDSheet>(ctx, dyData, hasContent: hasContent);

                    //3.获取报表抬头注释信息
                    report.TitleInfo = commonService.GetReportTitleInfo(ctx, report);
                    resultData.Add(report);
                }
            }
            catch (Exception ex)
            {
                // Any failure in the load, build or title steps is wrapped in a
                // KDExceptionDatabase with code 000266 and the original message.
                throw new KDExceptionDatabase("000266", strFilePath, ex.Message);
            }

            return resultData;
        }

        #endregion

        /// <summary>
        /// 检查是否已存在相同自定义报表
        /// </summary>
        /// <param name="ctx">上下文</param>
        /// <param name="report">新增报表实体</param>
        /// <returns>报表主键</returns>
        public override Guid CheckCustReportExist(Context ctx, KDSContext kdsContext, EKDReport report)
        {
            // Guid.Empty signals that no matching report exists, which is also what a null scalar
            // result returns.
            var tmpRpId = Guid.Empty;
            var sql = new StringBuilder();
            try
            {
                // The table name comes from the KDS context, and TOP 1 means only one FRptID comes
                // back when several rows share the four key values.
                sql.AppendFormat("Select TOP 1 FRptID From {0} ", ReportServiceTypeManager.GetRptTableName(kdsContext));
                sql.AppendLine(@" Where FNumber=@rptNumber And FRptType=@rptType And FRptStyleType=@rptStyleType  AND FCURRUNITID=@FCURRUNITID");
                var id = DBUtils.ExecuteScalar(ctx, sql.ToString(), new List<SqlParam> {
                    new SqlParam("@rptNumber", KDDbType.String,report.FNumber),
                    new SqlParam("@rptType", KDDbType.Int32,report.FRptType),
                    new SqlParam("@rptStyleType", KDDbType.Int32,report.FRptStyleType),
                    new SqlParam("@FCURRUNITID", KDDbType.Int64,report.FCurrUnitID),
                });

                if (id == null)
                    return tmpRpId;

                // The scalar is converted through its string form, so a value that is not a Guid
                // raises a FormatException, which the catch below wraps.
                tmpRpId = new Guid(id.ToString());
            }
            catch (Exception ex)
            {
                // The wrapper carries code 000263 and the SQL text built so far, which points to
                // the failing query.
                throw new KDExceptionDatabase("000263", sql.ToString(), ex.Message);
            }

            return tmpRpId;
        }
    }
}
