/*
 * Converts between dates and half-years of the accounting calendar tied to an accounting policy.
 * Half 1 covers quarters 1 and 2, and half 2 covers quarters 3 and 4. The half for a date comes
 * from the quarter of the accounting period that contains it. The date range for a half is the
 * span from its earliest period start to its latest period end, read straight from the period
 * table.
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
    internal class HalfYearRptCalendar : RptCalendar
    {
        public HalfYearRptCalendar(Context ctx, long acctPolicyId)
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
            // Quarters 1 and 2 map to half 1. Any other quarter value maps to half 2.
            return new Tuple<int, int>(info.Year, info.Quarter <= 2 ? 1 : 2);
        }

        public override Tuple<DateTime, DateTime> GetDateByYearAndPeriod(int year, int period)
        {
            // Only halves 1 and 2 exist. Zero, negative numbers and anything above 2 give null
            // before any query runs.
            if (period > 2 || period <= 0)
            {
                return null;
            }
            // Returns every accounting period of the year whose quarter falls in the inclusive
            // range chosen below, for the calendar linked to this policy.
            string sql = string.Format(@"SELECT FYEAR,FPERIOD,FQUARTER,FPERIODSTARTDATE,FPERIODENDDATE FROM {0} T0 
                        INNER JOIN {1} T1 ON T0.FACCTCALENDARID=T1.FID
                        INNER JOIN {2} T2 ON T1.FID=T2.FID
                        WHERE T0.FACCTPOLICYID=@ACCTPOLICYID AND T2.FYEAR=@FYEAR AND T2.FQUARTER >= @FQUARTER1 AND T2.FQUARTER <= @FQUARTER2",
                                            "T_FA_ACCTPOLICY", "T_BD_ACCOUNTCALENDAR", "T_BD_ACCOUNTPERIOD");

            var par = new List<SqlParam>();
            par.Add(new SqlParam("@ACCTPOLICYID", KDDbType.Int64, AcctPolicyId));
            par.Add(new SqlParam("@FYEAR", KDDbType.Int32, year));
            // Period 1 selects quarters 1 through 2, and period 2 selects quarters 3 through 4.
            par.Add(new SqlParam("@FQUARTER1", KDDbType.Int32, (period > 1 ? 3 : 1)));
            par.Add(new SqlParam("@FQUARTER2", KDDbType.Int32, (period > 1 ? 4 : 2)));

            IEnumerable<IDataRecord> rs = DBUtils.ExecuteEnumerable(this.Context, sql, CommandType.Text, par.ToArray());
            if (rs == null)
            {
                return null;
            }
            DateTime start = DateTime.MinValue;
            DateTime end = DateTime.MinValue;
            DateTime tmp;
            // Keeps the earliest start and the latest end over all rows, so the rows can arrive in
            // any order.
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
            // If no row was returned, both dates stay MinValue and the method gives null.
            if (start == DateTime.MinValue || end == DateTime.MinValue)
            {
                return null;
            }
            return new Tuple<DateTime, DateTime>(start, end);
        }

    }
}
