/*
 * Treats a whole accounting year as one reporting period. Any date maps to period 1 of the
 * accounting year of the period that contains it. Period 1 of a year maps to the span from the
 * earliest start to the latest end of all periods tagged with quarters 1 through 4. Any other
 * period number is rejected with null.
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
    internal class YearRptCalendar : RptCalendar
    {
        public YearRptCalendar(Context ctx, long acctPolicyId)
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
            // The period is always 1, because a yearly cycle has only one period per year.
            return new Tuple<int, int>(info.Year, 1);
        }

        public override Tuple<DateTime, DateTime> GetDateByYearAndPeriod(int year, int period)
        {
            // Only period 1 passes, so 0, negative values and 2 or more all return null.
            if (period != 1 || period <= 0)
            {
                return null;
            }
            // Selects the year's periods with quarters 1 to 4. A period whose quarter lies outside
            // that range is left out of the span.
            string sql = string.Format(@"SELECT FYEAR,FPERIOD,FQUARTER,FPERIODSTARTDATE,FPERIODENDDATE FROM {0} T0 
                        INNER JOIN {1} T1 ON T0.FACCTCALENDARID=T1.FID
                        INNER JOIN {2} T2 ON T1.FID=T2.FID
                        WHERE T0.FACCTPOLICYID=@ACCTPOLICYID AND T2.FYEAR=@FYEAR AND T2.FQUARTER >= @FQUARTER1 AND T2.FQUARTER <= @FQUARTER2",
                                            "T_FA_ACCTPOLICY", "T_BD_ACCOUNTCALENDAR", "T_BD_ACCOUNTPERIOD");

            var par = new List<SqlParam>();
            par.Add(new SqlParam("@ACCTPOLICYID", KDDbType.Int64, AcctPolicyId));
            par.Add(new SqlParam("@FYEAR", KDDbType.Int32, year));
            // The fixed bounds 1 and 4 cover all four quarters of the year.
            par.Add(new SqlParam("@FQUARTER1", KDDbType.Int32, 1));
            par.Add(new SqlParam("@FQUARTER2", KDDbType.Int32, 4));

            IEnumerable<IDataRecord> rs = DBUtils.ExecuteEnumerable(this.Context, sql, CommandType.Text, par.ToArray());
            if (rs == null)
            {
                return null;
            }
            DateTime start = DateTime.MinValue;
            DateTime end = DateTime.MinValue;
            DateTime tmp;
            // For example, twelve monthly periods from Jan 1 to Dec 31 give the span Jan 1 to Dec
            // 31, whatever order the rows arrive in.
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
            // MinValue means no rows were found for the year, so the year is treated as undefined.
            if (start == DateTime.MinValue || end == DateTime.MinValue)
            {
                return null;
            }
            return new Tuple<DateTime, DateTime>(start, end);
        }

    }
}
