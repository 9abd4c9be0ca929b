/*
 * Declares accounting-calendar lookups: a date's accounting-year start date, a date's year and
 * period, and a period's date range.
 */
using System;

namespace Kingdee.BOS.App.KDSService.Calendar
{
    /// <summary>
    /// 会计日历
    /// </summary>
    public interface IRptCalendar
    {
        DateTime GetStartDateInAcctYear(DateTime date);
        Tuple<int, int> GetYearAndPeriodByDate(DateTime date);

        Tuple<DateTime, DateTime> GetDateByYearAndPeriod(int year, int period);
    }

}
