/*
 * Runs scheduled KPI calculation once the configured time point has passed since the last stored
 * result. Excuete first reads AutoSetting from the KDS_KPIAutoCalculateParam system parameter.
 * isNeedCalculateKPI then builds a time point from the schedule's execute time and compares it
 * with the newest FMODIFYDATE in T_KDS_KPIAutoCalculateValue. When a calculation is due,
 * KDSKPICalculateService.AutoCalculate does the work.
 */
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Kingdee.BOS.App.KDSService.Schedule.BgService
{
    public class AutoCalculateKPIBgService : BaseBgService
    {
        public AutoCalculateKPIBgService(Context ctx, Kingdee.BOS.Core.Schedule schedule) : base(ctx, schedule)
        {
        }

        public override void Excuete()
        {
            base.Excuete();
            AutoSetting autoSetting = new AutoSetting(this.Context);
            if (isNeedCalculateKPI(autoSetting))
            {
                IKDSKPICalculateService kdsKpiCalculateService = new KDSKPICalculateService();
                kdsKpiCalculateService.AutoCalculate(this.Context);
            }
        }

        private bool isNeedCalculateKPI(AutoSetting autoSetting)
        {
            var result = GetLastExcuteRecord();
            // With no stored values yet, calculation always runs.
            if(result.Count() == 0)
            {
                return true;
            }
            // Frequency values other than 1 or 2 leave this at DateTime.MinValue, so the final
            // comparison returns false.
            DateTime executeTime= new DateTime();
            // The monthly case keeps midnight of the chosen day and ignores the configured hour,
            // minute and second.
            switch (autoSetting.Frequency)
            {
                // every month
                case 1:
                    // A Day beyond the current month's length, for example Day 31 in a 30-day
                    // month, is clamped to the last day of the month.
                    executeTime = new DateTime(this.Schedule.ExecuteTime.Year,this.Schedule.ExecuteTime.Month, Math.Min(autoSetting.Day, DateTime.DaysInMonth(this.Schedule.ExecuteTime.Year, this.Schedule.ExecuteTime.Month)));
                    break;
                // every day
                case 2:
                    // For example, Hour 2, Minute 30 and Second 0 give 02:30:00 on the run's own
                    // date.
                    executeTime = new DateTime(this.Schedule.ExecuteTime.Year,this.Schedule.ExecuteTime.Month, this.Schedule.ExecuteTime.Day,autoSetting.Hour, autoSetting.Minute, autoSetting.Second);
                    break;
            }
            // Calculation is due only when the time point is strictly after the newest modify date
            // and strictly before the run time. For example, last modify on the 1st at 09:00, Day
            // 5, and a run on the 6th give a point of the 5th at 00:00, which lies between them,
            // so the result is true.
            return executeTime> DateTime.Parse(result.FirstOrDefault()["FMODIFYDATE"].ToString()) && executeTime<this.Schedule.ExecuteTime;
                
        }

        private IEnumerable<System.Data.IDataRecord> GetLastExcuteRecord()
        {
            // Only the newest row's FMODIFYDATE is read by the caller.
            string sql = " Select TOP(1) * from T_KDS_KPIAutoCalculateValue order by FMODIFYDATE Desc";
            return DBUtils.ExecuteEnumerable(this.Context,sql,System.Data.CommandType.Text); 
        }
    }

    public class AutoSetting
    {
        public int Frequency { get; set; }

        public int Day { get; set; }

        public int Hour { get; set; }

        public int Minute { get; set; }

        public int Second { get; set; }

        public bool AutoPriorPeriodKPI { get; set; }

        public bool ContainUnpostVch { get; set; }

        /// <summary>
        /// Numeric settings go through Convert.ToInt16, so stored values must fit a 16-bit integer.
        /// The two flags go through Convert.ToBoolean.
        /// </summary>
        public AutoSetting(Context ctx)
        {
            var svr =  ServiceFactory.GetSystemParameterService(ctx);
            var result = svr.Load(ctx, 0, 0, "KDS_KPIAutoCalculateParam", 0, true);
            this.Frequency= Convert.ToInt16(result["FFrequency"]);
            this.Day = Convert.ToInt16(result["FDay"]);
            this.Hour= Convert.ToInt16(result["FHour"]);
            this.Minute= Convert.ToInt16(result["FMinute"]);
            this.Second= Convert.ToInt16(result["FSecond"]);
            this.AutoPriorPeriodKPI = Convert.ToBoolean(result["FAutoPriorPeriodKPI"]);
            this.ContainUnpostVch = Convert.ToBoolean(result["FContainUnpostVch"]);
        }
    }
}
