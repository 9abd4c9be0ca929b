/*
 * Provides the shared base for reporting calendars that map a date to a (year, period) pair and
 * map a pair back to a (start, end) date range, each in its own cycle. CreateInstance turns a
 * numeric report cycle into the matching subclass. All subclasses share the context and accounting
 * policy id set in the constructor. The protected helpers query the accounting calendar linked to
 * that policy, through the policy, calendar and period tables. The subclasses build day, quarter,
 * half-year and year answers from those helpers or from their own queries on the same tables.
 * Every lookup signals "not found" by returning null, or DateTime.MinValue for single dates.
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
    public abstract class RptCalendar : IRptCalendar
    {

        /// <summary>
        /// The context is passed to every database call made by this class and its subclasses.
        /// </summary>
        protected Context Context { get; set; }

        /// <summary>
        /// This policy id filters every query to the accounting calendar the policy points at.
        /// </summary>
        protected long AcctPolicyId { get; set; }

        public RptCalendar(Context ctx, long acctPolicyId)
        {
            Context = ctx;
            AcctPolicyId = acctPolicyId;
        }
        /// <summary>
        /// Casts the integer to the cycle enum and picks a subclass. Any cycle value not listed
        /// below returns null, so callers must check the result.
        /// </summary>
        public static IRptCalendar CreateInstance(Context ctx, long acctPolicyId, int rptCycle)
        {
            var type = (KDSEnums.enuCycle)rptCycle;
            IRptCalendar instance = null;
            switch (type)
            {
                // DATETIMEEXTENDVALUE falls through to PERIOD, so both cycles use monthly
                // accounting periods.
                case KDSEnums.enuCycle.DATETIMEEXTENDVALUE:
                case KDSEnums.enuCycle.PERIOD:
                    {
                        instance = new MonthRptCalendar(ctx, acctPolicyId);
                    }
                    break;
                case KDSEnums.enuCycle.DAY:
                    {
                        instance = new DayRptCalendar(ctx, acctPolicyId);
                    }
                    break;
                case KDSEnums.enuCycle.QUARTER:
                    {
                        instance = new QuarterRptCalendar(ctx, acctPolicyId);
                    }
                    break;
                case KDSEnums.enuCycle.SEMIANNUAL:
                    {
                        instance = new HalfYearRptCalendar(ctx, acctPolicyId);
                    }
                    break;
                case KDSEnums.enuCycle.YEAR:
                    {
                        instance = new YearRptCalendar(ctx, acctPolicyId);
                    }
                    break;
            }
            return instance;
        }

        public abstract Tuple<int, int> GetYearAndPeriodByDate(DateTime date);

        public abstract Tuple<DateTime, DateTime> GetDateByYearAndPeriod(int year, int period);


        /// <summary>
        /// 取对应会计年度第一期会计期间的开始时间
        /// </summary>
        /// <param name="date"></param>
        /// <returns></returns>
        public DateTime GetStartDateInAcctYear(DateTime date)
        {
            // MAX picks the latest period-1 start on or before the date, which is the start of the
            // accounting year containing it. When no row matches, ExecuteScalar is given
            // DateTime.MinValue as its default, and callers test for that value.
            string sql = string.Format(@"SELECT MAX(T2.Fperiodstartdate) FROM {0} T0 
                        INNER JOIN {1} T1 ON T0.FACCTCALENDARID=T1.FID
                        INNER JOIN {2} T2 ON T1.FID=T2.FID
                        WHERE T0.FACCTPOLICYID=@acctPolicyId AND T2.Fperiod=1 AND T2.FPERIODSTARTDATE<=@CurDate",
                                            "T_FA_ACCTPOLICY", "T_BD_ACCOUNTCALENDAR", "T_BD_ACCOUNTPERIOD");
            var par = new List<SqlParam>();
            par.Add(new SqlParam("@acctPolicyId", KDDbType.Int64, AcctPolicyId));
            par.Add(new SqlParam("@CurDate", KDDbType.Date, date));
            return DBUtils.ExecuteScalar(Context, sql, DateTime.MinValue, par.ToArray());
        }

        protected DateTime GetStartDateInAcctYear(int year)
        {
            // Reads the period-1 start date of the given year. With no matching row, the result
            // falls back to DateTime.MinValue.
            string sql = string.Format(@"SELECT T2.Fperiodstartdate FROM {0} T0 
                        INNER JOIN {1} T1 ON T0.FACCTCALENDARID=T1.FID
                        INNER JOIN {2} T2 ON T1.FID=T2.FID
                        WHERE T0.FACCTPOLICYID=@acctPolicyId AND T2.Fperiod=1 AND T2.FYEAR =@FYEAR",
                                            "T_FA_ACCTPOLICY", "T_BD_ACCOUNTCALENDAR", "T_BD_ACCOUNTPERIOD");
            var par = new List<SqlParam>();
            par.Add(new SqlParam("@acctPolicyId", KDDbType.Int64, AcctPolicyId));
            par.Add(new SqlParam("@FYEAR", KDDbType.Int32, year));
            return DBUtils.ExecuteScalar(Context, sql, DateTime.MinValue, par.ToArray());
        }

        /// <summary>
        /// Finds the period that contains the date, then calls the year-and-period overload so that
        /// the quarter and the dates are built in one place.
        /// </summary>
        protected AccountPeriodInfo GetAccountPeriodInfo(DateTime date)
        {
            string sql = string.Format(@"SELECT FYEAR,FPERIOD,FQUARTER,FPERIODSTARTDATE,FPERIODENDDATE FROM {0} T0 
                        INNER JOIN {1} T1 ON T0.FACCTCALENDARID=T1.FID
                        INNER JOIN {2} T2 ON T1.FID=T2.FID
                        WHERE T0.FACCTPOLICYID=@ACCTPOLICYID AND T2.FPERIODSTARTDATE<=@FPERIODSTARTDATE AND T2.FPERIODENDDATE >= @FPERIODENDDATE",
                                            "T_FA_ACCTPOLICY", "T_BD_ACCOUNTCALENDAR", "T_BD_ACCOUNTPERIOD");

            var par = new List<SqlParam>();
            par.Add(new SqlParam("@ACCTPOLICYID", KDDbType.Int64, AcctPolicyId));
            par.Add(new SqlParam("@FPERIODSTARTDATE", KDDbType.Date, date));
            // The same date fills both bounds, so the query matches a period where start <= date
            // <= end.
            par.Add(new SqlParam("@FPERIODENDDATE", KDDbType.Date, date));

            using (IDataReader reader = DBUtils.ExecuteReader(this.Context, sql, par))
            {
                // Only the first matching row is used. No covering period, or no reader, gives
                // null.
                if (reader == null || !reader.Read())
                {
                    return null;
                }
                int year = DBReaderUtils.GetValue<int>(reader, "FYEAR");
                int period = DBReaderUtils.GetValue<int>(reader, "FPERIOD");
                // The reader is closed before the next query runs, even though the using block
                // would dispose it afterwards.
                reader.Close();
                return GetAccountPeriodInfo(year, period);
            }
        }

        /// <summary>
        /// Builds one AccountPeriodInfo from all rows that match the year and period. It returns
        /// null when no row exists or no row carries a positive quarter.
        /// </summary>
        protected AccountPeriodInfo GetAccountPeriodInfo(int year, int period)
        {
            string sql = string.Format(@"SELECT FYEAR,FPERIOD,FQUARTER,FPERIODSTARTDATE,FPERIODENDDATE FROM {0} T0 
                        INNER JOIN {1} T1 ON T0.FACCTCALENDARID=T1.FID
                        INNER JOIN {2} T2 ON T1.FID=T2.FID
                        WHERE T0.FACCTPOLICYID=@ACCTPOLICYID AND T2.FYEAR=@FYEAR AND T2.FPERIOD = @FPERIOD",
                                            "T_FA_ACCTPOLICY", "T_BD_ACCOUNTCALENDAR", "T_BD_ACCOUNTPERIOD");

            var par = new List<SqlParam>();
            par.Add(new SqlParam("@ACCTPOLICYID", KDDbType.Int64, AcctPolicyId));
            par.Add(new SqlParam("@FYEAR", KDDbType.Int32, year));
            par.Add(new SqlParam("@FPERIOD", KDDbType.Int32, period));

            IEnumerable<IDataRecord> rs = DBUtils.ExecuteEnumerable(this.Context, sql, CommandType.Text, par.ToArray());
            if (rs == null)
            {
                return null;
            }
            DateTime start = DateTime.MinValue;
            DateTime end = DateTime.MinValue;
            int quarter = 0;
            DateTime tmp;
            foreach (IDataRecord record in rs)
            {
                //任意一期可确定所属季度
                if (quarter <= 0)
                {
                    quarter = DBReaderUtils.GetValue<int>(record, "FQUARTER");
                }
                tmp = DBReaderUtils.GetValue<DateTime>(record, "FPERIODSTARTDATE");
                // The earliest start and the latest end are kept, so several matching rows merge
                // into one span.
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
            if (start == DateTime.MinValue || end == DateTime.MinValue || quarter <= 0)
            {
                return null;
            }
            var accountPeriodInfo = new AccountPeriodInfo
            {
                Year = year,
                Period = period,
                Quarter = quarter,
                StartDate = start,
                EndDate = end
            };
            return accountPeriodInfo;
        }


        /// <summary>
        /// Holds one accounting period's year, number, quarter and date range, as filled in by
        /// GetAccountPeriodInfo.
        /// </summary>
        public class AccountPeriodInfo
        {
            /// <summary>
            /// 会计年
            /// </summary>
            public int Year { get; set; }
            /// <summary>
            /// 会计月
            /// </summary>
            public int Period { get; set; }
            /// <summary>
            /// 会计季度
            /// </summary>
            public int Quarter { get; set; }
            /// <summary>
            /// 会计期间开始日期
            /// </summary>
            public DateTime StartDate { get; set; }
            /// <summary>
            /// 会计期间结束日期
            /// </summary>
            public DateTime EndDate { get; set; }
        }

    }


}
