/*
 * Exercises the common report service against a seeded TestDb. It covers localised names and cycle
 * names, report titles built from stored reports or from report objects, and mapping dates to
 * accounting periods and back for day, month, quarter, half-year and year cycles. It also covers
 * GL profile values and the account-system, organisation, book and permission look-ups. Each test
 * opens its own TestDb in a using block, seeds rows with raw SQL, gets the service from
 * ServiceFactory with the database's context and asserts on what it returns. SeedCalendar and
 * SeedOrgs are shared fixtures that several tests extend with further Seed calls, so IDs in the
 * helpers and the inline SQL must stay consistent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Kingdee.BOS;
using Kingdee.BOS.App.KDSService;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.KDSReportCommon.Enums;
using Kingdee.BOS.KDSReportEntity.Entity;
using Xunit;

namespace KDSService.Tests
{
    /// <summary>Names, report titles, the accounting calendars and the book/organisation look-ups of the common service.</summary>
    public class CommonServiceCalendarTests
    {
        /// <summary>
        /// Accounting policy seeded by SeedCalendar and passed to every calendar call; it points at
        /// calendar 8811.
        /// </summary>
        private const long Policy = 8801;

        /// <summary>
        /// Formats a date as a SQL text literal body, e.g. 2024-04-01 becomes "2024-04-01
        /// 00:00:00".
        /// </summary>
        private static string D(DateTime d)
        {
            return d.ToString("yyyy-MM-dd HH:mm:ss");
        }

        /// <summary>
        /// Builds the localised-name row for a base-data table in its "_L" companion table,
        /// defaulting to locale 2052.
        /// </summary>
        private static string Name(string table, string key, long id, string name, int lcid = 2052)
        {
            // FPKID is id * 10 plus the last digit of the locale, so two languages of one record
            // get distinct keys: 7101 in 2052 gives 71012 and in 1033 gives 71013.
            return $"INSERT INTO {table}_L (FPKID,{key},FLOCALEID,FNAME) VALUES ({id * 10 + lcid % 10},{id},{lcid},'{name}');";
        }

        /// <summary>Policy 8801 on a 12-period calendar whose years 2023 and 2024 start on April 1.</summary>
        private static void SeedCalendar(TestDb db)
        {
            // Policy 8801 uses calendar 8811, which declares 12 periods; GetMaxPeriod and the book
            // look-ups read this count.
            var sql = new StringBuilder($"INSERT INTO T_FA_ACCTPOLICY (FACCTPOLICYID,FACCTCALENDARID) VALUES ({Policy},8811);INSERT INTO T_BD_ACCOUNTCALENDAR (FID,FPERIODCOUNT) VALUES (8811,12);");
            // Only 2023 and 2024 are seeded, so any date before 2023-04-01 or after 2025-03-31,
            // and any year outside these two, must give null.
            foreach (int year in new[] { 2023, 2024 })
            {
                for (int p = 1; p <= 12; p++)
                {
                    // Period p of year Y starts on April 1 of Y plus p-1 months, so period 10 of
                    // 2024 starts on 2025-01-01.
                    var start = new DateTime(year, 4, 1).AddMonths(p - 1);
                    // The quarter is (p - 1) / 3 + 1 (periods 1–3 give 1, 10–12 give 4), and the
                    // end date is the day before the next period starts, e.g. 2025-01-31 for
                    // period 10.
                    sql.Append($"INSERT INTO T_BD_ACCOUNTPERIOD (FID,FYEAR,FPERIOD,FQUARTER,FPERIODSTARTDATE,FPERIODENDDATE) VALUES (8811,{year},{p},{(p - 1) / 3 + 1},'{D(start)}','{D(start.AddMonths(1).AddDays(-1))}');");
                }
            }
            // All 24 periods plus the policy and calendar rows go in one seed call.
            db.Seed(sql.ToString());
        }

        private static IKDSCommonService Svc(TestDb db)
        {
            return ServiceFactory.GetKDSCommonService(db.Ctx);
        }

        /// <summary>
        /// The names returned must be those stored for locale 2052 even when another language row
        /// exists.
        /// </summary>
        [Fact]
        public void NamesComeFromTheirFormsInTheUserLanguage()
        {
            using (var db = new TestDb())
            {
                // Account system 7101 also carries an English (1033) name; the assertion below
                // receives the 2052 one, which shows the look-up filters on the context's locale.
                db.Seed("INSERT INTO T_ORG_ACCOUNTSYSTEM (FACCTSYSTEMID,FNUMBER) VALUES (7101,'S');" + Name("T_ORG_ACCOUNTSYSTEM", "FACCTSYSTEMID", 7101, "Books EN", 1033) + Name("T_ORG_ACCOUNTSYSTEM", "FACCTSYSTEMID", 7101, "法人体系")
                    + "INSERT INTO T_ORG_ORGANIZATIONS (FORGID,FNUMBER) VALUES (7201,'O');" + Name("T_ORG_ORGANIZATIONS", "FORGID", 7201, "总公司")
                    + "INSERT INTO T_BD_PROFITCENTER (FPROFITCENTERID,FNUMBER) VALUES (7301,'P');" + Name("T_BD_PROFITCENTER", "FPROFITCENTERID", 7301, "华东中心")
                    + "INSERT INTO T_BD_CURRENCY (FCURRENCYID,FNUMBER) VALUES (7401,'PRE001');" + Name("T_BD_CURRENCY", "FCURRENCYID", 7401, "人民币")
                    + "INSERT INTO T_BD_AMOUNTUNIT (FID,FNUMBER) VALUES (7501,'JEDW01');" + Name("T_BD_AMOUNTUNIT", "FID", 7501, "元"));
                var svc = Svc(db);
                Assert.Equal("法人体系", svc.GetAcctSystemNameByID(db.Ctx, 7101));
                Assert.Equal("总公司", svc.GetOrgNameByID(db.Ctx, 7201));
                Assert.Equal("华东中心", svc.GetProfitCenterNameByID(db.Ctx, 7301));
                // Currency and amount unit come back as a table whose first row holds FNumber and
                // FName rather than as a plain string.
                var currency = svc.GetCurrencyNumberAndName(db.Ctx, 7401);
                Assert.Equal(new object[] { "PRE001", "人民币" }, new[] { currency.Rows[0]["FNumber"], currency.Rows[0]["FName"] });
                var unit = svc.GetCurrUnitNumberAndName(db.Ctx, 7501);
                Assert.Equal(new object[] { "JEDW01", "元" }, new[] { unit.Rows[0]["FNumber"], unit.Rows[0]["FName"] });
                // An unknown ID gives an empty string for the name look-ups and an empty table for
                // the unit look-up, not null or an exception.
                Assert.Equal("", svc.GetAcctSystemNameByID(db.Ctx, 7109));
                Assert.Equal("", svc.GetOrgNameByID(db.Ctx, 7209));
                Assert.Equal(0, svc.GetCurrUnitNumberAndName(db.Ctx, 7509).Rows.Count);
                // Cycle codes 0 and 8 share the accounting-period name, while code 2 has no name
                // and yields "".
                Assert.Equal(new[] { "会计期间", "日报", "月报", "季报", "半年报", "年报", "会计期间", "" },
                    new[] { 0, 1, 4, 5, 6, 7, 8, 2 }.Select(c => svc.GetCycleNameByID((KDSEnums.enuCycle)c)).ToArray());
            }
        }

        /// <summary>
        /// The stored title comes from the report row, its names and its first sheet's year, period
        /// and currency.
        /// </summary>
        [Fact]
        public void ReportTitleIsBuiltFromTheStoredReportAndItsFirstSheet()
        {
            using (var db = new TestDb())
            {
                Guid r1 = Guid.NewGuid(), r2 = Guid.NewGuid();
                // Report r1 is a monthly (cycle 4) non-sample report with two sheets, and r2 is a
                // sample with no sheets and no cycle.
                db.Seed("INSERT INTO T_ORG_ACCOUNTSYSTEM (FACCTSYSTEMID,FNUMBER) VALUES (7102,'S');" + Name("T_ORG_ACCOUNTSYSTEM", "FACCTSYSTEMID", 7102, "法人体系")
                    + "INSERT INTO T_ORG_ORGANIZATIONS (FORGID,FNUMBER) VALUES (7202,'O');" + Name("T_ORG_ORGANIZATIONS", "FORGID", 7202, "总公司")
                    + "INSERT INTO T_BD_CURRENCY (FCURRENCYID,FNUMBER) VALUES (7402,'PRE001');" + Name("T_BD_CURRENCY", "FCURRENCYID", 7402, "人民币")
                    + "INSERT INTO T_BD_AMOUNTUNIT (FID,FNUMBER) VALUES (7502,'JEDW01');" + Name("T_BD_AMOUNTUNIT", "FID", 7502, "元")
                    + $"INSERT INTO T_KDS_RPT (FRPTID,FNUMBER,FNAME,FRPTTYPE,FCYCLEID,FACCTSYSTEMID,FORGID,FISSAMPLE) VALUES ('{r1}','R001','资产负债表',1,4,7102,7202,'0');"
                    + $"INSERT INTO T_KDS_SHEET (FSHEETID,FRPTID,FSHEETNAME,FINDEX,FSHEETYEAR,FSHEETPERIOD,FSHEETCURRID,FSHEETCURRUNIT) VALUES ('{Guid.NewGuid()}','{r1}','B',1,2024,7,7402,7502);"
                    + $"INSERT INTO T_KDS_SHEET (FSHEETID,FRPTID,FSHEETNAME,FINDEX,FSHEETYEAR,FSHEETPERIOD,FSHEETCURRID,FSHEETCURRUNIT) VALUES ('{Guid.NewGuid()}','{r1}','A',0,2024,6,7402,7502);"
                    + $"INSERT INTO T_KDS_RPT (FRPTID,FNUMBER,FNAME,FRPTTYPE,FACCTSYSTEMID,FORGID,FISSAMPLE) VALUES ('{r2}','T001','利润表',1,7102,7202,'1')");
                var svc = Svc(db);
                var kds = new KDSContext { SubSystemName = "KDS" };
                // Layout: type prefix / system / organisation / number / name, then "-" year "年"
                // period "期" cycle name, then "(currency number.currency name-unit name)".
                const string title = "报表/法人体系/总公司/R001/资产负债表-2024年6期月报(PRE001.人民币-元)";
                Assert.Equal(title, svc.GetReportTitleInfo(db.Ctx, kds, r1));
                // The batch call returns a pair: Item1 maps each ID to its title, and Item2 maps
                // each ID to the loaded report with TitleInfo already filled.
                var both = svc.GetEKDReports(db.Ctx, kds, new[] { r1, r2 });
                Assert.Equal(title, both.Item1[r1]);
                // A sample report gets the template prefix and no period or currency suffix.
                Assert.Equal("报表模板/法人体系/总公司/T001/利润表", both.Item1[r2]);
                Assert.Equal("R001", both.Item2[r1].FNumber);
                Assert.Equal(title, both.Item2[r1].TitleInfo);
            }
        }

        /// <summary>
        /// Titles built from an in-memory report object choose their prefix and segments by
        /// FRptType.
        /// </summary>
        [Fact]
        public void ReportTitleByObjectFollowsTheReportType()
        {
            using (var db = new TestDb())
            {
                db.Seed("INSERT INTO T_ORG_ACCOUNTSYSTEM (FACCTSYSTEMID,FNUMBER) VALUES (7103,'S');" + Name("T_ORG_ACCOUNTSYSTEM", "FACCTSYSTEMID", 7103, "管理体系")
                    + "INSERT INTO T_ORG_ORGANIZATIONS (FORGID,FNUMBER) VALUES (7203,'O');" + Name("T_ORG_ORGANIZATIONS", "FORGID", 7203, "分公司")
                    + "INSERT INTO T_BD_PROFITCENTER (FPROFITCENTERID,FNUMBER) VALUES (7303,'P');" + Name("T_BD_PROFITCENTER", "FPROFITCENTERID", 7303, "华南中心")
                    + "INSERT INTO T_BD_CURRENCY (FCURRENCYID,FNUMBER) VALUES (7403,'PRE007');" + Name("T_BD_CURRENCY", "FCURRENCYID", 7403, "美元"));
                var svc = Svc(db);
                // Builds a quarterly report whose number has surrounding spaces and whose unit
                // 7593 is not seeded, so the title shows the trimming and an empty unit name.
                Func<KDSEnums.enuReportType, bool, EKDReport> report = (type, sample) => new EKDReport
                {
                    FRptType = type, FIsSample = sample, FNumber = " N01 ", FName = "利润中心表", FAcctSystemId = 7103, FOrgId = 7203, FProfitCenterId = 7303,
                    FCycleID = KDSEnums.enuCycle.Quarter,
                    Sheets = new List<EKDSheet> { new EKDSheet { FYear = 2024, FPeriod = 2, FCurrencyID = 7403, FCurrUnit = 7593 } },
                };
                // A custom report's title is only the prefix and the name, with no system,
                // organisation or number.
                Assert.Equal("自定义报表/利润中心表", svc.GetReportTitleInfo(db.Ctx, report(KDSEnums.enuReportType.Custom, false)));
                // Profit-center reports add the profit-center name after the organisation, trim "
                // N01 " to "N01" and leave the unit name empty after "-" because unit 7593 does
                // not exist.
                Assert.Equal("利润中心报表/管理体系/分公司/华南中心/N01/利润中心表-2024年2期季报(PRE007.美元-)",
                    svc.GetReportTitleInfo(db.Ctx, report(KDSEnums.enuReportType.ProfitCenter, false)));
                // A sample of the profit-center balance type shares the profit-center template
                // prefix and drops the period suffix.
                Assert.Equal("利润中心报表模板/管理体系/分公司/华南中心/N01/利润中心表", svc.GetReportTitleInfo(db.Ctx, report(KDSEnums.enuReportType.ProfitCenterBalance, true)));
                // Adjust reports have no profit-center segment; only the prefix part is checked.
                Assert.StartsWith("调整报表/管理体系/分公司/N01/", svc.GetReportTitleInfo(db.Ctx, report(KDSEnums.enuReportType.AdjustReport, false)));
            }
        }

        /// <summary>
        /// Cycle codes 4 and 9 both map one-to-one onto the seeded monthly periods.
        /// </summary>
        [Fact]
        public void PeriodCalendarMapsDatesToAccountingPeriods()
        {
            using (var db = new TestDb())
            {
                SeedCalendar(db);
                var svc = Svc(db);
                // 2025-01-15 lies in the tenth period of accounting year 2024, which starts on
                // 2025-01-01.
                Assert.Equal(Tuple.Create(2024, 10), svc.GetYearPeriodByDate(db.Ctx, Policy, 4, new DateTime(2025, 1, 15)));
                Assert.Equal(Tuple.Create(new DateTime(2025, 1, 1), new DateTime(2025, 1, 31)), svc.GetDateByYearAndPeriod(db.Ctx, Policy, 4, 2024, 10));
                // Cycle 9 resolves dates the same way as cycle 4.
                Assert.Equal(Tuple.Create(2023, 1), svc.GetYearPeriodByDate(db.Ctx, Policy, 9, new DateTime(2023, 4, 1)));
                // The day before the first seeded period belongs to no period, so the result is
                // null.
                Assert.Null(svc.GetYearPeriodByDate(db.Ctx, Policy, 4, new DateTime(2023, 3, 31)));
                // Period 13 exceeds the calendar's 12 periods and gives null.
                Assert.Null(svc.GetDateByYearAndPeriod(db.Ctx, Policy, 4, 2024, 13));
            }
        }

        /// <summary>
        /// Under cycle 1 the "period" is the day number counted from the first day of the
        /// accounting year.
        /// </summary>
        [Fact]
        public void DayCalendarCountsDaysFromTheAccountingYearStart()
        {
            using (var db = new TestDb())
            {
                SeedCalendar(db);
                var svc = Svc(db);
                // April has 30 days, so 2024-05-02 is day 30 + 2 = 32 of year 2024.
                Assert.Equal(Tuple.Create(2024, 32), svc.GetYearPeriodByDate(db.Ctx, Policy, 1, new DateTime(2024, 5, 2)));
                // April through January add up to 306 days, and 306 + 10 = 316 for 2025-02-10,
                // still in year 2024.
                Assert.Equal(Tuple.Create(2024, 316), svc.GetYearPeriodByDate(db.Ctx, Policy, 1, new DateTime(2025, 2, 10)));
                var may2 = new DateTime(2024, 5, 2);
                // A day maps back to a range whose start and end are the same date.
                Assert.Equal(Tuple.Create(may2, may2), svc.GetDateByYearAndPeriod(db.Ctx, Policy, 1, 2024, 32));
                // Day 400 is past the year's last day and gives null, as does any day in the
                // unseeded year 2022.
                Assert.Null(svc.GetDateByYearAndPeriod(db.Ctx, Policy, 1, 2024, 400));
                Assert.Null(svc.GetDateByYearAndPeriod(db.Ctx, Policy, 1, 2022, 1));
                Assert.Null(svc.GetYearPeriodByDate(db.Ctx, Policy, 1, new DateTime(2023, 3, 31)));
            }
        }

        /// <summary>
        /// Quarter N covers periods 3N-2 to 3N and spans their start and end dates.
        /// </summary>
        [Fact]
        public void QuarterCalendarSpansTheQuartersPeriods()
        {
            using (var db = new TestDb())
            {
                SeedCalendar(db);
                var svc = Svc(db);
                // 2024-08-15 is in period 5, which lies in quarter 2.
                Assert.Equal(Tuple.Create(2024, 2), svc.GetYearPeriodByDate(db.Ctx, Policy, 5, new DateTime(2024, 8, 15)));
                // 2025-03-31 is the end of period 12 and so of quarter 4.
                Assert.Equal(Tuple.Create(2024, 4), svc.GetYearPeriodByDate(db.Ctx, Policy, 5, new DateTime(2025, 3, 31)));
                // Quarter 2 runs from the start of period 4 to the end of period 6.
                Assert.Equal(Tuple.Create(new DateTime(2024, 7, 1), new DateTime(2024, 9, 30)), svc.GetDateByYearAndPeriod(db.Ctx, Policy, 5, 2024, 2));
                // There is no fifth quarter.
                Assert.Null(svc.GetDateByYearAndPeriod(db.Ctx, Policy, 5, 2024, 5));
            }
        }

        /// <summary>
        /// Half 1 is quarters 1 and 2 (periods 1–6), and half 2 is quarters 3 and 4 (periods 7–12).
        /// </summary>
        [Fact]
        public void HalfYearCalendarJoinsTwoQuarters()
        {
            using (var db = new TestDb())
            {
                SeedCalendar(db);
                var svc = Svc(db);
                // The last day of period 6 and the first day of period 7 fall on either side of
                // the half-year boundary.
                Assert.Equal(Tuple.Create(2024, 1), svc.GetYearPeriodByDate(db.Ctx, Policy, 6, new DateTime(2024, 9, 30)));
                Assert.Equal(Tuple.Create(2024, 2), svc.GetYearPeriodByDate(db.Ctx, Policy, 6, new DateTime(2024, 10, 1)));
                Assert.Equal(Tuple.Create(new DateTime(2024, 4, 1), new DateTime(2024, 9, 30)), svc.GetDateByYearAndPeriod(db.Ctx, Policy, 6, 2024, 1));
                Assert.Equal(Tuple.Create(new DateTime(2024, 10, 1), new DateTime(2025, 3, 31)), svc.GetDateByYearAndPeriod(db.Ctx, Policy, 6, 2024, 2));
                Assert.Null(svc.GetDateByYearAndPeriod(db.Ctx, Policy, 6, 2024, 3));
                // Both 0 and 3 are outside the two halves and give null.
                Assert.Null(svc.GetDateByYearAndPeriod(db.Ctx, Policy, 6, 2024, 0));
            }
        }

        /// <summary>
        /// Cycle 7 has one period that runs from the year's first period start to its last period
        /// end.
        /// </summary>
        [Fact]
        public void YearCalendarIsOnePeriodCoveringTheAccountingYear()
        {
            using (var db = new TestDb())
            {
                SeedCalendar(db);
                var svc = Svc(db);
                // A date in early 2025 still belongs to accounting year 2024.
                Assert.Equal(Tuple.Create(2024, 1), svc.GetYearPeriodByDate(db.Ctx, Policy, 7, new DateTime(2025, 2, 10)));
                Assert.Equal(Tuple.Create(new DateTime(2024, 4, 1), new DateTime(2025, 3, 31)), svc.GetDateByYearAndPeriod(db.Ctx, Policy, 7, 2024, 1));
                Assert.Null(svc.GetDateByYearAndPeriod(db.Ctx, Policy, 7, 2024, 2));
                // Year 2025 has no seeded periods, so there is no range to return.
                Assert.Null(svc.GetDateByYearAndPeriod(db.Ctx, Policy, 7, 2025, 1));
            }
        }

        /// <summary>
        /// Cycles 0, 2 and 8 have no calendar mapping in either direction, although 0 and 8 do have
        /// a display name.
        /// </summary>
        [Fact]
        public void UnmappedCycleHasNoCalendar()
        {
            using (var db = new TestDb())
            {
                SeedCalendar(db);
                var svc = Svc(db);
                foreach (int cycle in new[] { 0, 2, 8 })
                {
                    Assert.Null(svc.GetYearPeriodByDate(db.Ctx, Policy, cycle, new DateTime(2024, 5, 2)));
                    Assert.Null(svc.GetDateByYearAndPeriod(db.Ctx, Policy, cycle, 2024, 1));
                }
            }
        }

        /// <summary>
        /// These calls read the same seeded calendar through the policy, without a cycle argument.
        /// </summary>
        [Fact]
        public void PolicyYearEndAndGLPeriodOfADate()
        {
            using (var db = new TestDb())
            {
                SeedCalendar(db);
                var svc = Svc(db);
                // The year-end is the last period's end date, and a year without periods yields
                // DateTime.MaxValue rather than null.
                Assert.Equal(new DateTime(2025, 3, 31), svc.GetAccountMaxPeriodEndDate(db.Ctx, Policy, 2024));
                Assert.Equal(DateTime.MaxValue, svc.GetAccountMaxPeriodEndDate(db.Ctx, Policy, 2025));
                // The GL period of a date matches the monthly mapping, and a date outside the
                // seeded years gives null.
                Assert.Equal(Tuple.Create(2024, 10), svc.GetGLPeriodByPolicyAndDate(db.Ctx, Policy, new DateTime(2025, 1, 15)));
                Assert.Null(svc.GetGLPeriodByPolicyAndDate(db.Ctx, Policy, new DateTime(2026, 1, 15)));
            }
        }

        /// <summary>
        /// The book's current year and period are read from profile rows of category 'GL' keyed by
        /// book and parsed from text.
        /// </summary>
        [Fact]
        public void BookCurrentYearAndPeriodComeFromTheGLProfile()
        {
            using (var db = new TestDb())
            {
                db.Seed(@"INSERT INTO T_BAS_SYSTEMPROFILE (FCATEGORY,FACCOUNTBOOKID,FKEY,FVALUE) VALUES ('GL',601,'CurrentYear','2024');
                          INSERT INTO T_BAS_SYSTEMPROFILE (FCATEGORY,FACCOUNTBOOKID,FKEY,FVALUE) VALUES ('GL',601,'CurrentPeriod','7');
                          INSERT INTO T_BAS_SYSTEMPROFILE (FCATEGORY,FACCOUNTBOOKID,FKEY,FVALUE) VALUES ('AP',602,'CurrentYear','2023');
                          INSERT INTO T_BAS_SYSTEMPROFILE (FCATEGORY,FACCOUNTBOOKID,FKEY,FVALUE) VALUES ('GL',602,'CurrentPeriod','3')");
                var svc = Svc(db);
                Assert.Equal(2024, svc.GetAccountBookCurrentYear(db.Ctx, 601));
                Assert.Equal(7, svc.GetAccountBookCurrentPeriod(db.Ctx, 601));
                // Book 602's CurrentYear exists only under category 'AP', so the GL look-up finds
                // nothing and returns 0.
                Assert.Equal(0, svc.GetAccountBookCurrentYear(db.Ctx, 602));
                Assert.Equal(3, svc.GetAccountBookCurrentPeriod(db.Ctx, 602));
            }
        }

        /// <summary>
        /// Book 611 is type '1' and book 612 type '2'; both use calendar 8811 through FPERIODID.
        /// </summary>
        [Fact]
        public void BookPeriodCountsAndCurrentPeriodsOfMainBooks()
        {
            using (var db = new TestDb())
            {
                SeedCalendar(db);
                db.Seed($@"INSERT INTO T_BD_ACCOUNTBOOK (FBOOKID,FACCTSYSTEMID,FACCOUNTORGID,FBOOKTYPE,FACCTPOLICYID,FPERIODID,FCURRENTYEAR,FCURRENTPERIOD) VALUES (611,2,100,'1',{Policy},8811,2024,5);
                           INSERT INTO T_BD_ACCOUNTBOOK (FBOOKID,FACCTSYSTEMID,FACCOUNTORGID,FBOOKTYPE,FACCTPOLICYID,FPERIODID,FCURRENTYEAR,FCURRENTPERIOD) VALUES (612,2,200,'2',{Policy},8811,2024,6)");
                var svc = Svc(db);
                // The period count comes from the book's calendar, and an unknown book gives 0.
                Assert.Equal(12, svc.GetMaxPeriod(db.Ctx, 611));
                Assert.Equal(0, svc.GetMaxPeriod(db.Ctx, 619));
                // Only book 611 appears, so type '2' books are left out; the key is "{account
                // system}_{organisation}" and the value is (current year, current period, period
                // count).
                var current = svc.GetGLAcctBookCurrentYearPeriodMaxPeriod(db.Ctx);
                Assert.Equal(new[] { "2_100" }, current.Keys.ToArray());
                Assert.Equal(Tuple.Create(2024, 5, 12), current["2_100"]);
            }
        }

        /// <summary>Systems: 1 default but not audited, 2 the default, 3 another; org 100 is main over 101 and 102 (102 disabled).</summary>
        private static void SeedOrgs(TestDb db)
        {
            // Entry 32 makes org 100 a main organisation under system 3 too, but with no
            // sub-organisations.
            db.Seed(@"INSERT INTO T_ORG_ACCOUNTSYSTEM (FACCTSYSTEMID,FISDEFAULT,FDOCUMENTSTATUS) VALUES (1,'1','A');
                      INSERT INTO T_ORG_ACCOUNTSYSTEM (FACCTSYSTEMID,FISDEFAULT) VALUES (2,'1');
                      INSERT INTO T_ORG_ACCOUNTSYSTEM (FACCTSYSTEMID,FISDEFAULT) VALUES (3,'0');
                      INSERT INTO T_ORG_ACCTSYSENTRY (FENTRYID,FACCTSYSTEMID,FMAINORGID) VALUES (21,2,100);
                      INSERT INTO T_ORG_ACCTSYSENTRY (FENTRYID,FACCTSYSTEMID,FMAINORGID) VALUES (31,3,300);
                      INSERT INTO T_ORG_ACCTSYSENTRY (FENTRYID,FACCTSYSTEMID,FMAINORGID) VALUES (32,3,100);
                      INSERT INTO T_ORG_ACCTSYSDETAIL (FDETAILID,FENTRYID,FSUBORGID) VALUES (1,21,101);
                      INSERT INTO T_ORG_ACCTSYSDETAIL (FDETAILID,FENTRYID,FSUBORGID) VALUES (2,21,102);
                      INSERT INTO T_ORG_ACCTSYSDETAIL (FDETAILID,FENTRYID,FSUBORGID) VALUES (3,31,301);
                      INSERT INTO T_ORG_ORGANIZATIONS (FORGID) VALUES (100);
                      INSERT INTO T_ORG_ORGANIZATIONS (FORGID) VALUES (101);
                      INSERT INTO T_ORG_ORGANIZATIONS (FORGID,FFORBIDSTATUS) VALUES (102,'B');
                      INSERT INTO T_ORG_ORGANIZATIONS (FORGID) VALUES (301)");
        }

        /// <summary>
        /// Default-system and main-org look-ups before and after SeedOrgs.
        /// </summary>
        [Fact]
        public void DefaultSystemAndMainOrganisation()
        {
            using (var db = new TestDb())
            {
                var svc = Svc(db);
                // With no account systems seeded the default ID is 0.
                Assert.Equal(0L, svc.GetDefaultAccountSystemID(db.Ctx));
                SeedOrgs(db);
                // System 1 also has FISDEFAULT '1' but is passed over, which ties the choice to
                // the document status as well as the flag.
                Assert.Equal(2L, svc.GetDefaultAccountSystemID(db.Ctx));
                Assert.Equal(100L, svc.GetMainOrgIDBySubOrgID(db.Ctx, 101));
                // A main organisation maps to itself.
                Assert.Equal(100L, svc.GetMainOrgIDBySubOrgID(db.Ctx, 100));
                // Org 301 is a sub-organisation only in system 3, not in the default system 2, so
                // no main organisation is found.
                Assert.Equal(0L, svc.GetMainOrgIDBySubOrgID(db.Ctx, 301));
                // Org 102 is also a sub of 100 in system 2 but has FFORBIDSTATUS 'B' and is left
                // out.
                Assert.Equal(new List<long> { 101 }, svc.GetOrgIdsdByAccountOrgId(db.Ctx, 2, 100));
                Assert.Equal(new List<long> { 301 }, svc.GetOrgIdsdByAccountOrgId(db.Ctx, 3, 300));
                // Org 100's entry in system 3 has no detail rows, so the list is empty.
                Assert.Empty(svc.GetOrgIdsdByAccountOrgId(db.Ctx, 3, 100));
            }
        }

        [Fact]
        public void MainBookOfAnOrganisation()
        {
            using (var db = new TestDb())
            {
                SeedOrgs(db);
                // For org 100 in system 2: 501 is not type '1' and 502 has a forbidder, which
                // leaves 503 as the only main book.
                db.Seed(@"INSERT INTO T_BD_ACCOUNTBOOK (FBOOKID,FACCTSYSTEMID,FACCOUNTORGID,FBOOKTYPE) VALUES (501,2,100,'2');
                          INSERT INTO T_BD_ACCOUNTBOOK (FBOOKID,FACCTSYSTEMID,FACCOUNTORGID,FBOOKTYPE,FFORBIDDERID) VALUES (502,2,100,'1',9);
                          INSERT INTO T_BD_ACCOUNTBOOK (FBOOKID,FACCTSYSTEMID,FACCOUNTORGID,FBOOKTYPE) VALUES (503,2,100,'1');
                          INSERT INTO T_BD_ACCOUNTBOOK (FBOOKID,FACCTSYSTEMID,FACCOUNTORGID,FBOOKTYPE) VALUES (504,3,100,'1');
                          INSERT INTO T_BD_ACCOUNTBOOK (FBOOKID,FACCTSYSTEMID,FACCOUNTORGID,FBOOKTYPE) VALUES (505,3,300,'1')");
                var svc = Svc(db);
                Assert.Equal(503L, svc.GetMainAcctBookForOrg(db.Ctx, 2, 100));
                Assert.Equal(504L, svc.GetMainAcctBookForOrg(db.Ctx, 3, 100));
                // Org 300 has no book in system 2, yet its system-3 book 505 is returned.
                Assert.Equal(505L, svc.GetMainAcctBookForOrg(db.Ctx, 2, 300));
                // The two-argument form does not climb from sub-org 101 to its main org, so the
                // result is 0.
                Assert.Equal(0L, svc.GetMainAcctBookForOrg(db.Ctx, 2, 101));
                Assert.Equal(503L, svc.GetMainAcctBookForOrg(db.Ctx, 100));
                // The one-argument form with org 0 falls back to the context's current
                // organisation, 101, and resolves it to main org 100's book 503.
                db.Ctx.CurrentOrganizationInfo.ID = 101;
                Assert.Equal(503L, svc.GetMainAcctBookForOrg(db.Ctx, 0));
            }
        }

        /// <summary>
        /// A book is kept only when the current user holds the permission item on BD_AccountBook
        /// for its organisation.
        /// </summary>
        [Fact]
        public void RightBookKeepsAPermittedBookOrFallsBackToTheFirst()
        {
            using (var db = new TestDb())
            {
                const string item = "6e44119a58cb4a8e86f6c385e14a17ad";
                // None of these permission rows matches the test's user, form and item together,
                // so at first no organisation is permitted.
                db.Seed($@"INSERT INTO T_BD_ACCOUNTBOOK (FBOOKID,FACCTSYSTEMID,FACCOUNTORGID) VALUES (701,2,100);
                           INSERT INTO T_BD_ACCOUNTBOOK (FBOOKID,FACCTSYSTEMID,FACCOUNTORGID) VALUES (702,2,101);
                           INSERT INTO T_BD_ACCOUNTBOOK (FBOOKID,FACCTSYSTEMID,FACCOUNTORGID) VALUES (703,2,300);
                           INSERT INTO T_SEC_USERPERMISSIONORG (FUSERID,FFORMID,FPERMISSIONITEMID,FORGID) VALUES (100002,'BD_AccountBook','{item}',300);
                           INSERT INTO T_SEC_USERPERMISSIONORG (FUSERID,FFORMID,FPERMISSIONITEMID,FORGID) VALUES (100001,'KDS_Report','{item}',300);
                           INSERT INTO T_SEC_USERPERMISSIONORG (FUSERID,FFORMID,FPERMISSIONITEMID,FORGID) VALUES (100001,'BD_AccountBook','other',300)");
                var svc = Svc(db);
                // The view's parent form is KDS_Report; GetRightAcctBookId receives the view
                // together with the book ID.
                var view = new DynamicFormView { ParentFormView = new DynamicFormView { OpenParameter = new OpenParameter { FormId = "KDS_Report" } } };
                Assert.Empty(svc.GetPermissionOrgIdList(db.Ctx, "BD_AccountBook"));
                // With no permitted organisation the result is 0, not the book passed in.
                Assert.Equal(0L, svc.GetRightAcctBookId(view, db.Ctx, 701));
                db.Seed($@"INSERT INTO T_SEC_USERPERMISSIONORG (FUSERID,FFORMID,FPERMISSIONITEMID,FORGID) VALUES (100001,'BD_AccountBook','{item}',101);
                           INSERT INTO T_SEC_USERPERMISSIONORG (FUSERID,FFORMID,FPERMISSIONITEMID,FORGID) VALUES (100001,'BD_AccountBook','{item}',100);
                           INSERT INTO T_SEC_USERPERMISSIONORG (FUSERID,FFORMID,FPERMISSIONITEMID,FORGID) VALUES (100001,'BD_AccountBook','{item}',100)");
                // Org 100 is granted twice but listed once.
                Assert.Equal(new long[] { 100, 101 }, svc.GetPermissionOrgIdList(db.Ctx, "BD_AccountBook").OrderBy(o => o));
                // The organisation list is passed as a comma-separated string, and only books of
                // orgs 100 and 101 come back.
                Assert.Equal(new long[] { 701, 702 }, svc.GetAcctBookUnderDataRight(db.Ctx, "KDS_Report", "100,101").Select(r => Convert.ToInt64(r["FBOOKID"])).OrderBy(b => b));
                Assert.Equal(702L, svc.GetRightAcctBookId(view, db.Ctx, 702));
                // Book 703 belongs to the non-permitted org 300, so the first permitted book, 701,
                // is returned instead.
                Assert.Equal(701L, svc.GetRightAcctBookId(view, db.Ctx, 703));
            }
        }

        [Fact]
        public void PolicyOfEachAuditedEnabledBook()
        {
            using (var db = new TestDb())
            {
                // Book 803 has document status 'B' and book 804 forbid status 'B', while 801 and
                // 802 leave both at their column defaults.
                db.Seed(@"INSERT INTO T_BD_ACCOUNTBOOK (FBOOKID,FACCTPOLICYID) VALUES (801,11);
                          INSERT INTO T_BD_ACCOUNTBOOK (FBOOKID,FACCTPOLICYID) VALUES (802,12);
                          INSERT INTO T_BD_ACCOUNTBOOK (FBOOKID,FACCTPOLICYID,FDOCUMENTSTATUS) VALUES (803,13,'B');
                          INSERT INTO T_BD_ACCOUNTBOOK (FBOOKID,FACCTPOLICYID,FFORBIDSTATUS) VALUES (804,14,'B')");
                // The static helper is called on the class directly; duplicates collapse, and
                // books 803, 804 and the missing 809 are absent from the result.
                var map = KDSCommonService.GetAcctPolicyByBook(db.Ctx, new long[] { 801, 802, 801, 803, 804, 809 });
                Assert.Equal(new Dictionary<long, long> { { 801, 11 }, { 802, 12 } }, map);
                // An empty ID array gives an empty map.
                Assert.Empty(KDSCommonService.GetAcctPolicyByBook(db.Ctx, new long[0]));
            }
        }
    }
}
