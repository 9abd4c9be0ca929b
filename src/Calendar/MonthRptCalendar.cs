/*
 * Converts between dates and accounting periods of the policy's calendar, one to one, using the
 * year, period and date range held in each AccountPeriodInfo.
 */
using Kingdee.BOS.App.Data;
using Kingdee.BOS.KDSReportCommon.Enums;
using Kingdee.BOS.Util;
using System;

namespace Kingdee.BOS.App.KDSService.Calendar
{
    internal class MonthRptCalendar : RptCalendar
    {
        public MonthRptCalendar(Context ctx, long acctPolicyId) : base(ctx, acctPolicyId)
        {

        }

        public override Tuple<int, int> GetYearAndPeriodByDate(DateTime date)
        {
            var info = GetAccountPeriodInfo(date);
            if (info == null)
            {
                return null;
            }
            // The reporting period here is the calendar's own period number, for example 3 for the
            // third period of the year.
            return new Tuple<int, int>(info.Year, info.Period);
        }

        public override Tuple<DateTime, DateTime> GetDateByYearAndPeriod(int year, int period)
        {
            var info = GetAccountPeriodInfo(year, period);
            if (info == null)
            {
                return null;
            }
            // Returns the period's own start and end dates, built from every row that matches the
            // year and period.
            return new Tuple<DateTime, DateTime>(info.StartDate, info.EndDate);
        }

    }
}
