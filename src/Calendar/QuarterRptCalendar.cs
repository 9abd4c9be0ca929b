/*
 * Converts between dates and quarters of the accounting calendar tied to an accounting policy. For
 * a date, the quarter is read from the accounting period that contains it. For a year and quarter,
 * all periods tagged with that quarter are queried. The result runs from their earliest start date
 * to their latest end date.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Util;
using Kingdee.BOS.KDSReportCommon.Enums;

namespace Kingdee.BOS.App.KDSService.Calendar
{
    internal class QuarterRptCalendar : RptCalendar
    {
        public QuarterRptCalendar(Context ctx, long acctPolicyId)
            : base(ctx, acctPolicyId)
        {

        }

        public override Tuple<int, int> GetYearAndPeriodByDate(DateTime date)
        {
            var info = GetAccountPeriodInfo(date);
            if (info == null)
            {
                return null;
            }
            // Returns the stored quarter number as the period, so the value depends on how the
            // calendar tags each period.
            return new Tuple<int, int>(info.Year, info.Quarter);
        }

        /// <summary>
        /// The period number is not range-checked. Any quarter with no matching rows, such as 0 or
        /// 5, returns null.
        /// </summary>
        public override Tuple<DateTime, DateTime> GetDateByYearAndPeriod(int year, int period)
        {
            // Selects every period of the year whose quarter field equals the requested quarter,
            // for the calendar linked to this policy.
            string sql = string.Format(@"SELECT FYEAR,FPERIOD,FQUARTER,FPERIODSTARTDATE,FPERIODENDDATE FROM {0} T0 
                        INNER JOIN {1} T1 ON T0.FACCTCALENDARID=T1.FID
                        INNER JOIN {2} T2 ON T1.FID=T2.FID
                        WHERE T0.FACCTPOLICYID=@ACCTPOLICYID AND T2.FYEAR=@FYEAR AND T2.FQUARTER = @FQUARTER",
                                            "T_FA_ACCTPOLICY", "T_BD_ACCOUNTCALENDAR", "T_BD_ACCOUNTPERIOD");

            var par = new List<SqlParam>();
            par.Add(new SqlParam("@ACCTPOLICYID", KDDbType.Int64, AcctPolicyId));
            par.Add(new SqlParam("@FYEAR", KDDbType.Int32, year));
            par.Add(new SqlParam("@FQUARTER", KDDbType.Int32, period));

            IEnumerable<IDataRecord> rs = DBUtils.ExecuteEnumerable(this.Context, sql, CommandType.Text, par.ToArray());
            if (rs == null)
            {
                return null;
            }
            DateTime start = DateTime.MinValue;
            DateTime end = DateTime.MinValue;
            DateTime tmp;
            // The earliest start and the latest end are tracked separately. For example, periods
            // Jan 1–31, Feb 1–28 and Mar 1–31 give Jan 1 to Mar 31.
            foreach (IDataRecord record in rs)
            {

                tmp = DBReaderUtils.GetValue<DateTime>(record, "FPERIODSTARTDATE");
                if (start == DateTime.MinValue || start > tmp)
                {
                    start = tmp;
                }
                tmp = DBReaderUtils.GetValue<DateTime>(record, "FPERIODENDDATE");
                if (end == DateTime.MinValue || end < tmp)
                {
                    end = tmp;
                }
            }
            // MinValue means no row was read, so the quarter is treated as undefined.
            if (start == DateTime.MinValue || end == DateTime.MinValue)
            {
                return null;
            }
            return new Tuple<DateTime, DateTime>(start, end) ;
        }

    }
}
