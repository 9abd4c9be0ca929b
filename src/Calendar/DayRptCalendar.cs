/*
 * Converts between dates and daily reporting periods, where the period is the day's number within
 * its accounting year. Day 1 is the start date of that year's period 1.
 */
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Util;
using System;
using Kingdee.BOS.KDSReportCommon.Enums;

namespace Kingdee.BOS.App.KDSService.Calendar
{
    internal class DayRptCalendar : RptCalendar
    {
        public DayRptCalendar(Context ctx, long acctPolicyId) : base(ctx, acctPolicyId)
        {

        }

        public override Tuple<int, int> GetYearAndPeriodByDate(DateTime date)
        {
            // The year start is the latest period-1 start on or before the date, so any date maps
            // into the accounting year that contains it. DateTime.MinValue means no such year was
            // found.
            DateTime start = GetStartDateInAcctYear(date).Date;
            if (start == DateTime.MinValue)
            {
                return null;
            }
            // Dates are counted from the year start, inclusive. For example, a start of Jan 1 and
            // a date of Jan 3 give 3 - 1... that is, 2 + 1 = 3.
            int period = (date.Date - start.Date).Days + 1;
            // Returns null when no accounting period covers the date, even if a year start exists.
            var info = GetAccountPeriodInfo(date);
            if (info == null)
            {
                return null;
            }
            return new Tuple<int, int>(info.Year, period);
        }

        public override Tuple<DateTime, DateTime> GetDateByYearAndPeriod(int year, int period)
        {
            // Looks up the start date of period 1 for the given accounting year. MinValue means
            // that year is not defined.
            DateTime start = GetStartDateInAcctYear(year);
            if (start == DateTime.MinValue)
            {
                return null;
            }
            // Day N is the year start plus N - 1 days. For example, Jan 1 with period 32 gives Feb
            // 1.
            DateTime end =  start.AddDays(period).AddDays(-1);
            var info = GetAccountPeriodInfo(end);
            if (info == null)
            {
                return null;
            }
            // A daily period is a single day, so the start and end dates are both the same date.
            return new Tuple<DateTime, DateTime>(end, end);
        }

    }
}
