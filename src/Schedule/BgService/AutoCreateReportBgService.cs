using Kingdee.BOS.App.Data;
using Kingdee.BOS.App.LogService;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.Log;
using Kingdee.BOS.KDSReportEntity.BusinessClass;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;

namespace Kingdee.BOS.App.KDSService.Schedule.BgService
{
    public class AutoCreateReportBgService : BaseBgService
    {
        public enum ExecuteFrequency
        {
            /// <summary>
            /// 未设置
            /// </summary>
            None=0,
            /// <summary>
            /// 以天为基准
            /// </summary>
            EveryDay = 1,
            /// <summary>
            /// 以会计周期开始为基准
            /// </summary>
            EveryPeriod = 2,
            /// <summary>
            /// 以月开始为基准
            /// </summary>
            EveryMonth = 3
        }

        /// <summary>
        /// 当前会计年月日期
        /// </summary>
        private IDictionary<long, Tuple<int, int, DateTime, int>> _currentCldYearPeriod;
        /// <summary>
        /// 上一会计年月日期
        /// </summary>
        private IDictionary<long, Tuple<int, int, DateTime, int>> _LastCldYearPeriod;

        public AutoCreateReportBgService(Context ctx, Kingdee.BOS.Core.Schedule schedule) : base(ctx, schedule)
        {

        }

        public override void Excuete()
        {
            base.Excuete();
            var schemeLst = GetAutoCreateRptSchemes();
            if (schemeLst == null || schemeLst.Count() == 0)
            {
                return;
            }
            //查询本会计年月是否存在
            var bookIdsForExecuteFy = schemeLst.Where(sch => 
            StringUtils.EqualsIgnoreCase(DBReaderUtils.GetValue<string>(sch, "FFREQUENCY"), "2")).Select(sch => DBReaderUtils.GetValue<long>(sch, "FACCTBOOKID"));
            _currentCldYearPeriod = GetCurrentCalendarYearPeriod(this.Context, bookIdsForExecuteFy) ??
                new Dictionary<long, Tuple<int, int, DateTime, int>>();

            _LastCldYearPeriod = GetLastCalendarYearPeriod(this.Context, _currentCldYearPeriod) ??
                new Dictionary<long, Tuple<int, int, DateTime, int>>();
            AutoCreateReport(schemeLst);            
        }

        private IEnumerable<IDataRecord> GetAutoCreateRptSchemes()
        {
            string sql = @"SELECT ACS.FID,
                         ACS.FFREQUENCY,ACS.FDAY,ACS.FHOUR,ACS.FMINUTE,ACS.FSECOND,
                         ACS.FENABLEDATE,ACS.FLASTEXECUTETIME,ACS.FISAUTOLOCKED,
                         ACSE.FACCTBOOKID,ACSE.FENTRYID 
                 FROM T_KDS_AUTOCREATESCHEME ACS
                 INNER JOIN T_KDS_AUTOCREATESCHEMEENTRY ACSE ON ACSE.FID=ACS.FID
                 WHERE ACS.FENABLESTATUS='B'";
            return DBUtils.ExecuteEnumerable(this.Context, sql, CommandType.Text);
        }

        /// <summary>
        /// 取当前会计年月
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="bookIds"></param>
        /// <returns>long bookId;int accountyear;int period;DateTime period begin date;int seq</returns>
        private IDictionary<long, Tuple<int, int, DateTime, int>> GetCurrentCalendarYearPeriod(Context ctx, IEnumerable<long> bookIds)
        {
            //如果账簿为空则返回null
            if (bookIds == null || bookIds.Count() == 0)
            {
                return null;
            }
            string sql = @"SELECT AB.FBOOKID,AP.FID,AP.FENTRYSEQ,AP.FYEAR,AP.FPERIODSTARTDATE,AP.FPERIOD 
                              FROM T_BD_ACCOUNTPERIOD AP
                              INNER JOIN T_BD_ACCOUNTBOOK AB ON AB.FPERIODID=AP.FID
                              WHERE AB.FBOOKID IN({0}) AND AP.FPERIODSTARTDATE < ADD_DAYS(@FNow1,1) AND AP.FPERIODENDDATE > ADD_DAYS(@FNow2,-1)";
            var result = DBUtils.ExecuteEnumerable(ctx, 
                string.Format(sql, string.Join(",",bookIds)),
                CommandType.Text,
                new SqlParam("FNow1", KDDbType.DateTime, DateTimeFormatUtils.BeginDateTimeOfDay(this.Schedule.ExecuteTime))
                , new SqlParam("FNow2", KDDbType.DateTime, DateTimeFormatUtils.EndDateTimeOfDay(this.Schedule.ExecuteTime)));

            //如果根据日期取不到，则返回null;取不到代表着这个账簿的会计月设置日期有问题
            if (result == null ||result.Count() == 0)
            {
                return null;
            }
            //KeyValue<bookId,Tuple<year,period,periodbegindate,seq>>
            IDictionary<long, Tuple<int, int, DateTime, int>> retData = new Dictionary<long, Tuple<int, int, DateTime, int>>();
            long bookId;
            int year, period, seq;
            DateTime date;
            foreach (var sm in result)
            {
                bookId = DBReaderUtils.GetValue<long>(sm, "FBOOKID");
                seq = DBReaderUtils.GetValue<int>(sm, "FENTRYSEQ");
                year = DBReaderUtils.GetValue<int>(sm, "FYEAR");
                period = DBReaderUtils.GetValue<int>(sm, "FPERIOD");
                date = DBReaderUtils.GetValue<DateTime>(sm, "FPERIODSTARTDATE");
                if (!retData.ContainsKey(bookId))
                {
                    retData.Add(bookId, new Tuple<int, int, DateTime, int>(year, period, date, seq));
                }
            }
            return retData;
        }

        /// <summary>
        /// 取上一会计年月
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="currentCldYearPeriod"></param>
        /// <returns>long bookId;int accountyear;int period;DateTime period begin date;int seq</returns>
        private IDictionary<long, Tuple<int, int, DateTime, int>> GetLastCalendarYearPeriod(Context ctx, IDictionary<long, Tuple<int, int, DateTime, int>> currentCldYearPeriod)
        {
            //如果账簿为空则返回null
            if (currentCldYearPeriod == null ||currentCldYearPeriod.Count == 0)
            {
                return null;
            }
            string sql = @"SELECT AB.FBOOKID,AP.FID,AP.FENTRYSEQ,AP.FYEAR,AP.FPERIOD,AP.FPERIODSTARTDATE
                              FROM T_BD_ACCOUNTPERIOD AP
                              INNER JOIN T_BD_ACCOUNTBOOK AB ON AB.FPERIODID=AP.FID
                              WHERE {0}";
            sql = string.Format(sql, string.Join(" OR ", currentCldYearPeriod.Select(item => string.Format("(AB.FBOOKID={0} AND AP.FENTRYSEQ={1})",item.Key, item.Value.Item4-1))));
            var result = DBUtils.ExecuteEnumerable(ctx,sql,CommandType.Text);

            //如果取不到上一期间，则返回null
            if (result == null || result.Count() == 0)
            {
                return null;
            }
            //KeyValue<bookId,Tuple<year,period,periodbegindate,seq>>
            IDictionary<long, Tuple<int, int, DateTime, int>> retData = new Dictionary<long, Tuple<int, int, DateTime, int>>();
            long bookId;
            int year, period, seq;
            DateTime date;
            foreach (var sm in result)
            {
                bookId = DBReaderUtils.GetValue<long>(sm, "FBOOKID");
                seq = DBReaderUtils.GetValue<int>(sm, "FENTRYSEQ");
                year = DBReaderUtils.GetValue<int>(sm, "FYEAR");
                period = DBReaderUtils.GetValue<int>(sm, "FPERIOD");
                date = DBReaderUtils.GetValue<DateTime>(sm, "FPERIODSTARTDATE");
                if (!retData.ContainsKey(bookId))
                {
                    retData.Add(bookId, new Tuple<int, int, DateTime, int>(year, period, date, seq));
                }
            }
            return retData;
        }


        private void AutoCreateReport(IEnumerable<IDataRecord> schemes)
        {
            IList<AutoCreateReportParameter> autoCreateParameters = new List<AutoCreateReportParameter>();
            #region 遍历方案，获取可执行的时间点-----
            foreach (var sch in schemes)
            {
                // 是否自动锁定，锁定时12小时内最多执行一次
                bool isAutoLocked = "1".Equals(DBReaderUtils.GetValue<string>(sch, "FISAUTOLOCKED"));
                DateTime executeTime = this.Schedule.ExecuteTime;
                DateTime LastExecuteTime = DBReaderUtils.GetValue<DateTime>(sch, "FLASTEXECUTETIME");
                DateTime enableDate = DBReaderUtils.GetValue<DateTime>(sch, "FENABLEDATE");
                //如果是第一次执行，则把最后执行时间设置为生效日期
                if (LastExecuteTime == default(DateTime))
                {
                    LastExecuteTime = enableDate;
                }
                if (LastExecuteTime >= executeTime)
                {
                    continue;
                }

                if (isAutoLocked && (executeTime - LastExecuteTime).TotalHours < 12)
                {
                    continue;
                }

                string sFrequency = DBReaderUtils.GetValue<string>(sch, "FFREQUENCY");
                ExecuteFrequency scheduleFrequency = sFrequency.IsNullOrEmptyOrWhiteSpace() ? ExecuteFrequency.EveryDay:(ExecuteFrequency)Convert.ToInt32(sFrequency);
                DateTime date = DateTime.MinValue;
                DateTime lastDate = DateTime.MinValue;
                int dayOffset;
                switch (scheduleFrequency)
                {
                    case ExecuteFrequency.EveryPeriod:
                        long bookId = DBReaderUtils.GetValue<long>(sch, "FACCTBOOKID");
                        if (!_currentCldYearPeriod.ContainsKey(bookId))
                        {
                            continue;
                        }
                        //从当前会计期间开始日期加上指定天数运算
                        dayOffset = DBReaderUtils.GetValue<int>(sch, "FDAY") - 1;
                        date = _currentCldYearPeriod[bookId].Item3.Date.AddDays(dayOffset);
                        var lastCalendarYearPeriodExists = _LastCldYearPeriod.ContainsKey(bookId);
                        lastDate = lastCalendarYearPeriodExists ? _LastCldYearPeriod[bookId].Item3.Date : DateTime.MinValue;

                        break;
                    case ExecuteFrequency.EveryMonth:
                        //从当月指定日开始运算
                        int monthDay = DBReaderUtils.GetValue<int>(sch, "FDAY");
                        dayOffset = Math.Min(monthDay, DateTime.DaysInMonth(executeTime.Year, executeTime.Month)) - executeTime.Date.Day;
                        date = executeTime.Date.AddDays(dayOffset);
                        DateTime lastMonth = executeTime.Date.AddMonths(-1);
                        lastDate = new DateTime(lastMonth.Year, lastMonth.Month, Math.Min(monthDay, DateTime.DaysInMonth(lastMonth.Year, lastMonth.Month)));
                        break;
                    default:
                        date = executeTime.Date;
                        lastDate = date.AddDays(-1);
                        break;
                }
                //然后加上具体的小时，分钟，秒钟
                int hour = DBReaderUtils.GetValue<int>(sch, "FHOUR");
                int minute = DBReaderUtils.GetValue<int>(sch, "FMINUTE");
                int second = DBReaderUtils.GetValue<int>(sch, "FSECOND");
                date = date.AddHours(hour).AddMinutes(minute).AddSeconds(second);
                lastDate = lastDate.AddHours(hour).AddMinutes(minute).AddSeconds(second);
                //本次时点未到而上一时点尚未执行时，取上一时点
                if (date > executeTime && lastDate > LastExecuteTime && lastDate <= executeTime)
                {
                    date = lastDate;
                }
                long schemeId = DBReaderUtils.GetValue<long>(sch, "FID");
                long entryId = DBReaderUtils.GetValue<long>(sch, "FENTRYID");
                if (date <= this.Schedule.ExecuteTime && date > LastExecuteTime)
                {
                    autoCreateParameters.Add(new AutoCreateReportParameter() { IsCreateByEntry = true, SchemeId = schemeId, SchemeEntryId = entryId, ExecuteTime = date });
                }
            }
            if (autoCreateParameters.Count == 0)
            {
                return;
            }
            Log.LoggerWithContext.Info(this.Context, "KDS", $"Kingdee.BOS.App.KDSService.Schedule.BgService.AutoCreateReportBgService.AutoCreateReport;可执行方案分录总数：{autoCreateParameters.Count}");
            #endregion

            #region 对所有自动生成的方案分录执行自动生成。-----自动前台调用的是CreateReport方法生成，因而本处直接调用CreateReport即可生成报表
            IKDSAutoCreateReportService autoCreateReportService = ServiceFactory.GetKDSAutoCreateReportService(this.Context);
            var result = autoCreateReportService.CreateReport(this.Context, new BOS.KDSContext() { SubSystemName = "KDS" },autoCreateParameters, false);
            if (result.OperateResult.Count > 0)
            {
                StringBuilder errorTips = new StringBuilder();
                foreach (var item in result.OperateResult)
                {
                    errorTips.AppendLine(item.Name + " " + item.Message);
                }
                WriteAutoCreateRptLog(this.Context, ResManager.LoadKDString("执行结果", "002408030032666", Resource.SubSystemType.FIN), errorTips.ToString());
            }
            #endregion
        }

        private void WriteAutoCreateRptLog(Context ctx, string operateName, string msg)
        {
            LogService.Log log = new LogService.Log();
            LogObject logObject = new LogObject();
            logObject.Description = msg;
            logObject.Environment = global::Kingdee.BOS.Core.Log.OperatingEnvironment.FI;
            logObject.ObjectTypeId = "KDS_AutoCreateRptScheme";
            logObject.OperateName = operateName;
            logObject.SubSystemId = "KDS";
            log.WriteLog(ctx, logObject);
        }



        private void LockScheme(IList<long> lstSchemeIds)
        {
            if(lstSchemeIds == null || lstSchemeIds.Count==0)
            {
                return;
            }
            string sql = $@"UPDATE T_KDS_AUTOCREATESCHEME SET FISAUTOLOCKED='1',FLASTEXECUTETIME= @FLASTEXECUTETIME WHERE FID IN ({string.Join(",",lstSchemeIds)})";
            DBUtils.Execute(this.Schedule.Context, sql,new SqlParam("@FLASTEXECUTETIME", KDDbType.DateTime, this.Schedule.ExecuteTime));
        }

        private void UnlockScheme(IList<long> lstSchemeIds)
        {
            if (lstSchemeIds == null || lstSchemeIds.Count == 0)
            {
                return;
            }
            string sql = $@"UPDATE T_KDS_AUTOCREATESCHEME SET FISAUTOLOCKED='0' WHERE FID IN ({string.Join(",", lstSchemeIds)})";
            DBUtils.Execute(this.Schedule.Context, sql);
        }

        private void WriteMessageToFile(string msg)
        {
            if (!Directory.Exists(@"C:\KDSLog"))
            {
                Directory.CreateDirectory(@"C:\KDSLog");
            }
            if (!Directory.Exists(@"C:\KDSLog\BgLog"))
            {
                Directory.CreateDirectory(@"C:\KDSLog\BgLog");
            }
            try
            {
                using (StreamWriter writer = new StreamWriter($@"C:\KDSLog\BgLog\DBID_{this.Schedule.Context.DBId}.txt", true, Encoding.UTF8))
                {
                    writer.WriteLine(msg);
                }
            }
            catch
            {
                using (StreamWriter writer = new StreamWriter($@"C:\KDSLog\BgLog\DBID_{this.Schedule.Context.DBId}_{this.Schedule.ExecuteTime.ToString().Replace(':','-').Replace(@"\",@"_").Replace(@"/", @"_")}.txt", true, Encoding.UTF8))
                {
                    writer.WriteLine(msg);
                }
            }
        }

    }
}
