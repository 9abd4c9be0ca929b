/*
 * Tests the KPI calculation service obtained from the factory, and the scheduled job through
 * KPIScheduleService.Run with a Schedule whose ExecuteTime is the moment the job judges. KpiSeed
 * sets up two orgs, two books, two custom functions and two KPIs in two parameter schemes.
 * SeedAmounts writes the item amounts those functions read for an org and month, and SeedSchedule
 * rewrites the frequency settings and a marker row for the last run. Every test reads results back
 * from T_KPI_KPICALCULATEVALUELIST, mostly through Values, which renders a month as one comparable
 * string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.App.KDSService.Schedule;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core;
using Xunit;

namespace KDSService.Tests
{
    /// <summary>The KPI service (through its contract) and its scheduled calculation (through the scheduler's call).</summary>
    public class KpiTests
    {
        // Two schemes (orgs 11 and 12), each with KPI 71 = KPISUM/100 (summed) and KPI 72 = ACCT*100/KPISUM (percent, averaged).
        private const string KpiSeed = @"
            INSERT INTO T_ORG_ORGANIZATIONS (FORGID,FNUMBER) VALUES (11,'O11');
            INSERT INTO T_ORG_ORGANIZATIONS_L (FPKID,FORGID,FLOCALEID,FNAME) VALUES (1,11,2052,'总部');
            INSERT INTO T_ORG_ORGANIZATIONS (FORGID,FNUMBER) VALUES (12,'O12');
            INSERT INTO T_ORG_ORGANIZATIONS_L (FPKID,FORGID,FLOCALEID,FNAME) VALUES (2,12,2052,'分部');
            INSERT INTO T_ORG_ACCOUNTSYSTEM (FACCTSYSTEMID,FNUMBER,FISDEFAULT) VALUES (1,'AS1','1');
            INSERT INTO T_ORG_ACCOUNTSYSTEM_L (FPKID,FACCTSYSTEMID,FLOCALEID,FNAME) VALUES (1,1,2052,'主体系');
            INSERT INTO T_ORG_ACCTSYSENTRY (FENTRYID,FACCTSYSTEMID,FMAINORGID) VALUES (1,1,11);
            INSERT INTO T_ORG_ACCTSYSENTRY (FENTRYID,FACCTSYSTEMID,FMAINORGID) VALUES (2,1,12);
            INSERT INTO T_BD_CURRENCY (FCURRENCYID,FNUMBER,FAMOUNTDIGITS) VALUES (1,'PRE001',1);
            INSERT INTO T_BD_ACCOUNTBOOK (FBOOKID,FNUMBER,FACCTSYSTEMID,FACCOUNTORGID,FBOOKTYPE,FCURRENTYEAR,FCURRENTPERIOD,FINITIALSTATUS) VALUES (801,'B11',1,11,'1',2024,5,'1');
            INSERT INTO T_BD_ACCOUNTBOOK_L (FPKID,FBOOKID,FLOCALEID,FNAME) VALUES (1,801,2052,'总部账簿');
            INSERT INTO T_BD_ACCOUNTBOOK (FBOOKID,FNUMBER,FACCTSYSTEMID,FACCOUNTORGID,FBOOKTYPE,FCURRENTYEAR,FCURRENTPERIOD,FINITIALSTATUS) VALUES (802,'B12',1,12,'1',2024,2,'0');
            INSERT INTO T_BD_ACCOUNTBOOK_L (FPKID,FBOOKID,FLOCALEID,FNAME) VALUES (2,802,2052,'分部账簿');
            INSERT INTO T_CR_CUSTOMFUNCTION (FID,FNUMBER) VALUES (31,'KPISUM');
            INSERT INTO T_CR_FUNCTIONPARAM (FID,FSEQ,FPARAMETERID) VALUES (31,1,18);
            INSERT INTO T_CR_FUNCTIONPARAM (FID,FSEQ,FPARAMETERID) VALUES (31,2,3);
            INSERT INTO T_CR_FUNCTIONPARAM (FID,FSEQ,FPARAMETERID) VALUES (31,3,4);
            INSERT INTO T_CR_FUNCTIONDATASETTING (FID,FITEMID,FITEMDATATYPE) VALUES (31,1001,1);
            INSERT INTO T_CR_CUSTOMFUNCTION (FID,FNUMBER) VALUES (32,'ACCT');
            INSERT INTO T_CR_FUNCTIONPARAM (FID,FSEQ,FPARAMETERID) VALUES (32,1,18);
            INSERT INTO T_CR_FUNCTIONPARAM (FID,FSEQ,FPARAMETERID) VALUES (32,2,3);
            INSERT INTO T_CR_FUNCTIONPARAM (FID,FSEQ,FPARAMETERID) VALUES (32,3,4);
            INSERT INTO T_CR_FUNCTIONPARAM (FID,FSEQ,FPARAMETERID) VALUES (32,4,22);
            INSERT INTO T_CR_FUNCTIONDATASETTING (FID,FITEMID,FITEMDATATYPE) VALUES (32,1002,1);
            INSERT INTO T_KDS_KPIDEFINITION (FID,FKPITYPE,FEXPRESS) VALUES (71,0,'KPISUM("""",0,0)/100');
            INSERT INTO T_KDS_KPIDEFINITION_L (FPKID,FID,FLOCALEID,FNAME) VALUES (1,71,2052,'收入');
            INSERT INTO T_KDS_KPIDEFINITION (FID,FKPITYPE,FEXPRESS) VALUES (72,1,'ACCT("""",0,0)*100/KPISUM("""",0,0)');
            INSERT INTO T_KDS_KPIDEFINITION_L (FPKID,FID,FLOCALEID,FNAME) VALUES (2,72,2052,'费用率');
            INSERT INTO T_KDS_KPIPARAMSCHEME (FID,FORGID) VALUES (501,11);
            INSERT INTO T_KDS_KPIPARAMSCHEME (FID,FORGID) VALUES (502,12);
            INSERT INTO T_KDS_KPI (FID,FKPINAME) VALUES (501,71);
            INSERT INTO T_KDS_KPI (FID,FKPINAME) VALUES (501,72);
            INSERT INTO T_KDS_KPI (FID,FKPINAME) VALUES (502,71);
            INSERT INTO T_KDS_KPI (FID,FKPINAME) VALUES (502,72);
            INSERT INTO T_KDS_KPIPARAM (FID,FPARAMNAME,FPARAMVALUE) VALUES (501,'18','B11');
            INSERT INTO T_KDS_KPIPARAM (FID,FPARAMNAME,FPARAMVALUE) VALUES (501,'21','PRE001');
            INSERT INTO T_BAS_SYSTEMPROFILE (FCATEGORY,FORGID,FACCOUNTBOOKID,FKEY,FVALUE) VALUES ('KDS_KPIAutoCalculateParam',0,0,'FAcctIncludeUnPostVch','1')";

        /// <summary>
        /// Deletes the month's rows first so a test can call it again to change amounts. Item 1001
        /// feeds KPISUM and 1002 feeds ACCT, per org. For example, sum11 1234.5 and acct11 246.9
        /// give scheme 501 KPI 71 = 1234.5/100 = 12.345 and KPI 72 = 246.9*100/1234.5 = 20.
        /// </summary>
        private static void SeedAmounts(TestDb db, DateTime month, decimal sum11, decimal acct11, decimal sum12, decimal acct12)
        {
            db.Seed(string.Format(@"DELETE FROM T_KDS_RPTITEMDATA WHERE FYEAR={0} AND FPERIOD={1};
                INSERT INTO T_KDS_RPTITEMDATA (FORGID,FRPTITEMID,FITEMDATATYPEID,FYEAR,FPERIOD,FAMOUNT) VALUES (11,1001,1,{0},{1},{2});
                INSERT INTO T_KDS_RPTITEMDATA (FORGID,FRPTITEMID,FITEMDATATYPEID,FYEAR,FPERIOD,FAMOUNT) VALUES (11,1002,1,{0},{1},{3});
                INSERT INTO T_KDS_RPTITEMDATA (FORGID,FRPTITEMID,FITEMDATATYPEID,FYEAR,FPERIOD,FAMOUNT) VALUES (12,1001,1,{0},{1},{4});
                INSERT INTO T_KDS_RPTITEMDATA (FORGID,FRPTITEMID,FITEMDATATYPEID,FYEAR,FPERIOD,FAMOUNT) VALUES (12,1002,1,{0},{1},{5})",
                month.Year, month.Month, sum11, acct11, sum12, acct12));
        }

        /// <summary>
        /// Replaces the frequency, day and hour settings and a single year-2000 row whose
        /// FMODIFYDATE is lastRun. Year 2000 keeps that row out of the current-month reads of
        /// Values.
        /// </summary>
        private static void SeedSchedule(TestDb db, int frequency, int day, int hour, string lastRun)
        {
            db.Seed(string.Format(@"DELETE FROM T_BAS_SYSTEMPROFILE WHERE FKEY IN ('FFrequency','FDay','FHour');
                INSERT INTO T_BAS_SYSTEMPROFILE (FCATEGORY,FORGID,FACCOUNTBOOKID,FKEY,FVALUE) VALUES ('KDS_KPIAutoCalculateParam',0,0,'FFrequency','{0}');
                INSERT INTO T_BAS_SYSTEMPROFILE (FCATEGORY,FORGID,FACCOUNTBOOKID,FKEY,FVALUE) VALUES ('KDS_KPIAutoCalculateParam',0,0,'FDay','{1}');
                INSERT INTO T_BAS_SYSTEMPROFILE (FCATEGORY,FORGID,FACCOUNTBOOKID,FKEY,FVALUE) VALUES ('KDS_KPIAutoCalculateParam',0,0,'FHour','{2}');
                DELETE FROM T_KPI_KPICALCULATEVALUELIST WHERE FYEAR=2000;
                INSERT INTO T_KPI_KPICALCULATEVALUELIST (FID,FKPISCHEMEID,FKPIID,FMODIFYDATE,FACCTSYSTEMID,FYEAR,FPERIOD) VALUES (0,501,71,'{3}',1,2000,1)", frequency, day, hour, lastRun));
        }

        /// <summary>Stored values as scheme_kpi=value for one month.</summary>
        private static string Values(TestDb db, DateTime month)
        {
            // The ordered subquery gives scheme-then-KPI order and values are rounded to three
            // places. GROUP_CONCAT over no rows yields null, which the frequency test relies on.
            return db.Scalar<string>(string.Format(@"SELECT GROUP_CONCAT(K, ' ') FROM (SELECT FKPISCHEMEID || '_' || FKPIID || '=' || ROUND(FVALUE, 3) || '@' || FACCTSYSTEMID AS K
                FROM T_KPI_KPICALCULATEVALUELIST WHERE FYEAR={0} AND FPERIOD={1} ORDER BY FKPISCHEMEID, FKPIID)", month.Year, month.Month));
        }

        private static void RunSchedule(TestDb db, DateTime executeTime)
        {
            // Only Id and ExecuteTime are set; ExecuteTime is the time the job checks against its
            // settings.
            new KPIScheduleService().Run(db.Ctx, new Schedule { Id = "KPI", ExecuteTime = executeTime });
        }

        /// <summary>A daily schedule with no calculation yet calculates every scheme's KPIs; a second run that day leaves them.</summary>
        [Fact]
        public void ScheduledRunCalculatesTheKpisWhenDue()
        {
            using (var db = new TestDb())
            {
                var now = DateTime.Now;
                db.Seed(KpiSeed);
                SeedAmounts(db, now, 1234.5m, 246.9m, 400m, 100m);
                // Frequency 2, with no day or hour setting and no earlier calculation row, makes
                // the run due at once.
                db.Seed("INSERT INTO T_BAS_SYSTEMPROFILE (FCATEGORY,FORGID,FACCOUNTBOOKID,FKEY,FVALUE) VALUES ('KDS_KPIAutoCalculateParam',0,0,'FFrequency','2')");
                RunSchedule(db, now);
                // For scheme 502, 400/100 = 4 and 100*100/400 = 25; every value is tagged with
                // accounting system 1.
                Assert.Equal("501_71=12.345@1 501_72=20.0@1 502_71=4.0@1 502_72=25.0@1", Values(db, now));
                // The latest modify time marks this run, for comparison after the second one.
                string stamped = db.Scalar<string>("SELECT MAX(FMODIFYDATE) FROM T_KPI_KPICALCULATEVALUELIST");

                SeedAmounts(db, now, 5000m, 500m, 400m, 100m);
                // A second run one second later on the same day is not due: the new amounts, which
                // would give 50 and 10, are ignored and the stamp stays.
                RunSchedule(db, now.AddSeconds(1));
                Assert.Equal("501_71=12.345@1 501_72=20.0@1 502_71=4.0@1 502_72=25.0@1", Values(db, now));
                Assert.Equal(stamped, db.Scalar<string>("SELECT MAX(FMODIFYDATE) FROM T_KPI_KPICALCULATEVALUELIST"));
            }
        }

        /// <summary>The parameter's frequency picks the time point: monthly on the schedule's day (the month's last day when it has fewer) or a later one, daily before or after its hour.</summary>
        [Fact]
        public void ScheduleFrequencyPicksTheTimePoint()
        {
            using (var db = new TestDb())
            {
                var now = DateTime.Now;
                db.Seed(KpiSeed);
                SeedAmounts(db, now, 1000m, 100m, 400m, 100m);
                // A fixed execute time at noon on day 15; none of the first three settings below
                // is due then.
                var noon = new DateTime(2024, 3, 15, 12, 0, 0);
                // Monthly on day 16, a day too late.
                SeedSchedule(db, 1, 16, 0, "2000-01-01 00:00:00");
                RunSchedule(db, noon);
                // Daily at hour 13, an hour too late.
                SeedSchedule(db, 2, 0, 13, "2000-01-01 00:00:00");
                RunSchedule(db, noon);
                // Frequency 0 runs nothing.
                SeedSchedule(db, 0, 0, 0, "2000-01-01 00:00:00");
                RunSchedule(db, noon);
                // Values are read for the month of now, not of the execute time, and none of the
                // three runs wrote any.
                Assert.Null(Values(db, now));
                SeedSchedule(db, 1, 15, 0, "2000-01-01 00:00:00");
                // Monthly on day 15 is due at noon that day: 1000/100 = 10 and 100*100/1000 = 10
                // for scheme 501.
                RunSchedule(db, noon);
                Assert.Equal("501_71=10.0@1 501_72=10.0@1 502_71=4.0@1 502_72=25.0@1", Values(db, now));
                SeedAmounts(db, now, 2000m, 100m, 400m, 100m);
                // Day 31 in a month of 30 days falls back to the 30th, so a run on the 30th is
                // due; the last-run row still lies in year 2000.
                SeedSchedule(db, 1, 31, 0, "2000-01-01 00:00:00");
                RunSchedule(db, new DateTime(now.Year + 1, 4, 30, 12, 0, 0));
                // New amounts 2000 and 100 give 20 and 5, overwriting scheme 501's values for the
                // month.
                Assert.Equal("501_71=20.0@1 501_72=5.0@1 502_71=4.0@1 502_72=25.0@1", Values(db, now));
            }
        }

        /// <summary>AutoCalculate for now and for a given month: inserted once, then updated in place; an error value is stored as 0.</summary>
        [Fact]
        public void AutoCalculateWritesTheMonthsValues()
        {
            using (var db = new TestDb())
            {
                var now = DateTime.Now;
                var june = new DateTime(2023, 6, 30);
                db.Seed(KpiSeed);
                SeedAmounts(db, now, 1000m, 100m, 400m, 100m);
                SeedAmounts(db, june, 2000m, 300m, 0m, 0m);
                // The service is fetched through its contract, as callers outside the scheduler
                // would use it.
                var svc = ServiceFactory.GetService<IKDSKPICalculateService>(db.Ctx);

                // Without a month argument the current month is calculated.
                Assert.True(svc.AutoCalculate(db.Ctx).IsSuccess);
                Assert.Equal("501_71=10.0@1 501_72=10.0@1 502_71=4.0@1 502_72=25.0@1", Values(db, now));
                Assert.True(svc.AutoCalculate(db.Ctx, june).IsSuccess);
                // For the given month, scheme 501 gets 2000/100 = 20 and 300*100/2000 = 15. Scheme
                // 502 has zero amounts, so its KPI 72 divides by zero and the error value is
                // stored as 0.
                Assert.Equal("501_71=20.0@1 501_72=15.0@1 502_71=0.0@1 502_72=0.0@1", Values(db, june));

                SeedAmounts(db, june, 3000m, 300m, 800m, 200m);
                db.Seed("DELETE FROM T_KPI_KPICALCULATEVALUELIST WHERE FKPIID=72 AND FYEAR=2023"); // a KPI new to schemes that have rows
                // KPI 71 rows are updated in place and KPI 72 rows are inserted again: 3000/100 =
                // 30, 300*100/3000 = 10, 800/100 = 8 and 200*100/800 = 25.
                svc.AutoCalculate(db.Ctx, june);
                Assert.Equal("501_71=30.0@1 501_72=10.0@1 502_71=8.0@1 502_72=25.0@1", Values(db, june));
                // Eight rows in all, four per month for two months, so neither recalculation
                // duplicated a row.
                Assert.Equal(8, db.Scalar<long>("SELECT COUNT(1) FROM T_KPI_KPICALCULATEVALUELIST"));
            }
        }

        /// <summary>Top and per-org KPI views of the month (stored or recalculated first, after the month before was updated), and the books' check-out periods.</summary>
        [Fact]
        public void KpiViewsAndCheckOutDates()
        {
            using (var db = new TestDb())
            {
                var now = DateTime.Now;
                db.Seed(KpiSeed);
                SeedAmounts(db, now, 1234.5m, 246.9m, 400m, 100m);
                var svc = ServiceFactory.GetService<IKDSKPICalculateService>(db.Ctx);
                // The previous month is calculated twice, so the second pass updates existing rows
                // before the current month is calculated.
                svc.AutoCalculate(db.Ctx, now.AddMonths(-1));
                svc.AutoCalculate(db.Ctx, now.AddMonths(-1));
                svc.AutoCalculate(db.Ctx);
                // Amounts change after the calculation: the stored values give 12.345 for org 11,
                // while a recalculation would give 2.
                SeedAmounts(db, now, 200m, 100m, 400m, 100m);

                // For KPI 71, org 11 leads with 12.345, shown as 12.3; Amount 16.345 is the sum
                // 12.345 + 4 and the type text is empty. For KPI 72, org 12 leads with 25; Amount
                // 22.5 is the average of 20 and 25 and the type text is %. Both use stored values,
                // not the changed amounts.
                var top = svc.GetKPITop(db.Ctx, new List<int> { 71, 72 }, 1, 1, false, 1, DateTime.MinValue).OrderBy(k => k.KPIID).ToList();
                Assert.Equal(new[] { "收入:总部=12.3 16.345 ", "费用率:分部=25 22.5 %" },
                    top.Select(k => string.Format("{0}:{1} {2} {3}", k.KPIName, string.Join(",", k.KPIValues.Select(v => v.Key + "=" + v.Value)), k.Amount, k.KPIType)));
                // Passing 2 instead of 1 as the sixth argument still returns just the requested
                // KPI.
                Assert.Equal(new[] { 71L }, svc.GetKPITop(db.Ctx, new List<int> { 71 }, 1, 1, false, 2, DateTime.MinValue).Select(k => k.KPIID));

                // With the flag false, org 12's stored value 4 is read under its localized name.
                var org = svc.GetKPIOrg(db.Ctx, new List<int> { 71 }, new List<long> { 12 }, 1, false, 0, now).Single();
                Assert.Equal(new Dictionary<string, float> { { "分部", 4f } }, org.KPIValues);
                Assert.Equal(new List<long> { 12 }, org.OrgIDs);
                // With the flag true, values are recalculated from current amounts, so org 11 now
                // gives 200/100 = 2 instead of the stored 12.345.
                org = svc.GetKPIOrg(db.Ctx, new List<int> { 71 }, new List<long> { 11, 12 }, 1, true, 0, now).Single();
                Assert.Equal(new Dictionary<string, float> { { "分部", 4f }, { "总部", 2f } }, org.KPIValues);

                // Only book 801, whose FINITIALSTATUS is 1, appears as a check-out item, with its
                // current year and period. The overall current year and period come out as book
                // 802's.
                var books = svc.GetAcctCheckOutDate(db.Ctx, new List<long> { 802, 801 }, 0);
                Assert.Equal(new[] { "总部账簿:2024/5" }, books.CheckOutItems.Select(b => b.Key + ":" + b.Value.Year + "/" + b.Value.Period));
                Assert.Equal(new[] { 2024, 2 }, new[] { books.CurrentYear, books.CurrentPeriod });
                // An unknown book falls back to the clock's year and month, with no items.
                books = svc.GetAcctCheckOutDate(db.Ctx, new List<long> { 899 }, 0);
                Assert.Equal(new[] { now.Year, now.Month }, new[] { books.CurrentYear, books.CurrentPeriod });
                Assert.Empty(books.CheckOutItems);
                // An empty book list gives no items.
                Assert.Empty(svc.GetAcctCheckOutDate(db.Ctx, new List<long>(), 0).CheckOutItems);
            }
        }
    }
}
