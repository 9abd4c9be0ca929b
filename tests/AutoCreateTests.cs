/*
 * Runs the report auto-creation service against a seeded test database and checks its effects
 * through SQL on log, report, scheme and schedule tables. Each test opens its own TestDb, seeds
 * the organisation, calendar and template through SeedBase, adds schemes through SeedScheme, then
 * calls the schedule service or the service from Svc. Many runs end at the save step with the
 * SaveRefused message, so reaching that message shows that every check before the save passed. The
 * other tests assert the earlier refusal message, or the log and scheme rows, that stop a run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using Kingdee.BOS;
using Kingdee.BOS.App.KDSService.Schedule;
using Kingdee.BOS.Computing;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.KDSReportEntity.BusinessClass;
using Xunit;

namespace KDSService.Tests
{
    /// <summary>Report auto-creation: the scheduled run, the manual run through the compute queue, scheme checks and the app-call check.</summary>
    public class AutoCreateTests
    {
        /// <summary>
        /// Template report id. SeedBase inserts it as the sample template, and SeedScheme points
        /// every scheme entry at it, so each run starts from this one row.
        /// </summary>
        private const string Sample = "a1100000-0000-0000-0000-000000000001";
        /// <summary>
        /// Message the save step returns for the test session. StartsWith is used where more text
        /// follows it.
        /// </summary>
        private const string SaveRefused = "用户“tester”为仅查询许可用户，不能执行“保存”操作，请联系系统管理员！";
        /// <summary>
        /// Shared subsystem context passed to every service call; only the subsystem name is set.
        /// </summary>
        private static readonly KDSContext Kds = new KDSContext { SubSystemName = "KDS" };

        /// <summary>
        /// A service is resolved from the database's context on each call, so no state carries over
        /// between calls.
        /// </summary>
        private static IKDSAutoCreateReportService Svc(TestDb db) => ServiceFactory.GetKDSAutoCreateReportService(db.Ctx);

        /// <summary>Org 9101 in system 9201, currency 9301, policy 9401 on a monthly 2024 calendar, and a monthly template.</summary>
        private static void SeedBase(TestDb db)
        {
            // Policy 9401 points at calendar 9411, which has 12 periods; the loop below inserts
            // them.
            var sql = new StringBuilder(@"
                INSERT INTO T_ORG_ORGANIZATIONS (FORGID,FNUMBER) VALUES (9101,'O9101');
                INSERT INTO T_ORG_ORGANIZATIONS_L (FPKID,FORGID,FLOCALEID,FNAME) VALUES (9101,9101,2052,'总部');
                INSERT INTO T_ORG_ACCOUNTSYSTEM (FACCTSYSTEMID,FNUMBER) VALUES (9201,'AS9201');
                INSERT INTO T_ORG_ACCOUNTSYSTEM_L (FPKID,FACCTSYSTEMID,FLOCALEID,FNAME) VALUES (9201,9201,2052,'体系');
                INSERT INTO T_BD_CURRENCY (FCURRENCYID,FNUMBER) VALUES (9301,'PRE001');
                INSERT INTO T_FA_ACCTPOLICY (FACCTPOLICYID,FNUMBER,FACCTCALENDARID) VALUES (9401,'P1',9411);
                INSERT INTO T_BD_ACCOUNTCALENDAR (FID,FPERIODCOUNT) VALUES (9411,12);");
            // The quarter is (p - 1) / 3 + 1, so p = 5 gives 4 / 3 + 1 = 2, and p = 12 gives 4.
            for (int p = 1; p <= 12; p++)
            {
                var start = new DateTime(2024, p, 1);
                // The end date is the day before the next month's start, so periods cover whole
                // months and never overlap.
                sql.Append($"INSERT INTO T_BD_ACCOUNTPERIOD (FID,FYEAR,FPERIOD,FQUARTER,FPERIODSTARTDATE,FPERIODENDDATE) VALUES (9411,2024,{p},{(p - 1) / 3 + 1},'{start:yyyy-MM-dd} 00:00:00','{start.AddMonths(1).AddDays(-1):yyyy-MM-dd} 00:00:00');");
            }
            // The template is marked as a sample, audited ('C') and not forbidden ('A'), and it
            // has one sheet at index 1.
            sql.Append($@"INSERT INTO T_KDS_RPT (FRPTID,FNUMBER,FNAME,FRPTTYPE,FCYCLEID,FISSAMPLE,FDOCUMENTSTATUS,FFORBIDSTATUS,FACCTSYSTEMID,FORGID,FCURRENCYID)
                    VALUES ('{Sample}','T01','月报',1,4,'1','C','A',9201,9101,9301);
                INSERT INTO T_KDS_SHEET (FSHEETID,FRPTID,FINDEX,FSHEETNAME) VALUES ('{Guid.NewGuid()}','{Sample}',1,'Sheet1')");
            db.Seed(sql.ToString());
        }

        /// <summary>A daily scheme at the hour with one entry on the template; the session is stored as the host stores it.</summary>
        private static void SeedScheme(TestDb db, long id, int hour, string lastRun = null, string extra = "", string extraValues = "")
        {
            // The session is stored in FCONTEXT as a binary blob literal, so a scheduled run can
            // rebuild the context that the scheme was saved under.
            string context;
            using (var stream = new MemoryStream())
            {
                new BinaryFormatter().Serialize(stream, db.Ctx);
                // BitConverter writes pairs like "AB-CD"; removing the dashes gives the plain hex
                // that the X'...' literal needs.
                context = "X'" + BitConverter.ToString(stream.ToArray()).Replace("-", "") + "'";
            }
            // extra and extraValues must both start with a comma and name matching columns, for
            // example ",FISAUTOLOCKED" with ",'1'". A null lastRun is stored as NULL. The entry id
            // is the scheme id with 1 appended, so 9501 gives 95011.
            db.Seed($@"INSERT INTO T_KDS_AUTOCREATESCHEME (FID,FNUMBER,FFREQUENCY,FHOUR,FENABLEDATE,FLASTEXECUTETIME,FCONTEXT{extra})
                    VALUES ({id},'S{id}',1,{hour},'2024-05-01 00:00:00',{(lastRun == null ? "NULL" : "'" + lastRun + "'")},{context}{extraValues});
                INSERT INTO T_KDS_AUTOCREATESCHEME_L (FPKID,FID,FLOCALEID,FNAME) VALUES ({id},{id},2052,'方案{id}');
                INSERT INTO T_KDS_AUTOCREATESCHEMEENTRY (FENTRYID,FID,FSEQ,FSAMPLEID,FACCTSYSID,FACCTORGID,FCURRENCYID,FACCTPOLICYID)
                    VALUES ({id}1,{id},1,'{Sample}',9201,9101,9301,9401)");
        }

        /// <summary>
        /// Manual runs use an execute time at hour 8, the hour the tests seed for their schemes.
        /// </summary>
        private static List<AutoCreateReportParameter> Param(long scheme) =>
            new List<AutoCreateReportParameter> { new AutoCreateReportParameter { SchemeId = scheme, ExecuteTime = new DateTime(2024, 5, 15, 8, 0, 0) } };

        [Fact]
        public void ScheduledRunCreatesOnlyTheDueEntryAndLogsWhyItsReportWasNotMade()
        {
            using (var db = new TestDb())
            {
                SeedBase(db);
                SeedScheme(db, 9501, 8, "2024-05-14 08:00:00", ",FISAUTOLOCKED", ",'1'");
                SeedScheme(db, 9502, 23, "2024-05-14 23:30:00");

                // The run is at hour 10. Scheme 9501 (hour 8, last run the day before at 8) is
                // due. Scheme 9502 (hour 23, last run the day before at 23:30) is not due, so only
                // 9501 is logged and has its last execute time changed.
                new KDSScheduleService().Run(db.Ctx, new Kingdee.BOS.Core.Schedule { ExecuteTime = new DateTime(2024, 5, 15, 10, 0, 0) });

                // One report attempted, none saved, one error: the save refusal.
                Assert.Equal("9501|1|0|1", db.Scalar<string>("SELECT FSCHEMEID || '|' || FRPTCOUNT || '|' || FSUCESSCOUNT || '|' || FERRORCOUNT FROM T_KDS_AUTORPTLOG"));
                Assert.StartsWith(SaveRefused, db.Scalar<string>("SELECT FEXCEPTIONMSG FROM T_KDS_AUTORPTLOGENTRY"));
                Assert.Contains("[S9501]", db.Scalar<string>("SELECT FDESCRIPTION FROM T_BAS_OPERATELOG WHERE FOBJECTTYPEID='KDS_AutoCreateRptScheme'"));
                Assert.Contains(SaveRefused, db.Scalar<string>("SELECT FDESCRIPTION FROM T_BAS_OPERATELOG WHERE FOBJECTTYPEID='KDS_AutoCreateRptScheme'"));
                // The lock seeded as '1' is cleared after the run, even though the save failed.
                Assert.Equal("0", db.Scalar<string>("SELECT FISAUTOLOCKED FROM T_KDS_AUTOCREATESCHEME WHERE FID=9501"));
                Assert.NotEqual("2024-05-14 08:00:00", db.Scalar<string>("SELECT FLASTEXECUTETIME FROM T_KDS_AUTOCREATESCHEME WHERE FID=9501"));
                Assert.Equal("2024-05-14 23:30:00", db.Scalar<string>("SELECT FLASTEXECUTETIME FROM T_KDS_AUTOCREATESCHEME WHERE FID=9502"));
                // Only the template row remains, so no report was saved.
                Assert.Equal(1L, db.Scalar<long>("SELECT COUNT(*) FROM T_KDS_RPT"));
            }
        }
        [Fact]
        public void ManualRunWithProgressRunsTheComputeTaskToTheEndAndLogsTheResult()
        {
            using (var db = new TestDb())
            {
                SeedBase(db);
                SeedScheme(db, 9511, 8);

                // The returned id identifies the compute task. The test reads the task back after
                // the call returns and expects it completed at progress 100.
                string computeId = Svc(db).CreateReportWithProgress(db.Ctx, Kds, Param(9511));

                var task = ComputeQueue.Find(db.Ctx, computeId);
                Assert.Equal(100, task.Progress);
                Assert.Equal(ComputeStatus.Completed, task.Status);
                // The first log line holds the success flag, the entry name (scheme name, number
                // and entry sequence) and the message, joined by '|||' and '###'.
                Assert.Equal("IsSuccess=True|||Name=报表自动生成方案方案9511[S9511]第1分录###Message=" + SaveRefused, Assert.Single(task.Logs).Message.Split('\r', '\n')[0]);
                Assert.Equal("9511|1|100001|1", db.Scalar<string>("SELECT FSCHEMEID || '|' || FCREATETYPE || '|' || FCREATORID || '|' || FERRORCOUNT FROM T_KDS_AUTORPTLOG"));
                Assert.Equal("0", db.Scalar<string>("SELECT FISAUTOLOCKED FROM T_KDS_AUTOCREATESCHEME WHERE FID=9511"));
            }
        }

        [Fact]
        public void CreateReportRefusesADisabledSchemeAndOneLockedWithinTheHourWithoutRunningThem()
        {
            using (var db = new TestDb())
            {
                SeedBase(db);
                SeedScheme(db, 9521, 8, "2024-05-14 08:00:00", ",FFORBIDSTATUS", ",'B'");
                // A lock set thirty minutes ago still counts as a run in progress.
                string recent = DateTime.Now.AddMinutes(-30).ToString("yyyy-MM-dd HH:mm:ss");
                SeedScheme(db, 9522, 8, recent, ",FISAUTOLOCKED", ",'1'");

                // Both schemes go in one call. The messages are sorted before comparing, so their
                // order in the result is not asserted.
                var result = Svc(db).CreateReport(db.Ctx, Kds, Param(9521).Concat(Param(9522)).ToList(), true);

                Assert.Equal(new[] { "编码为S9521的报表自动生成方案，已禁用状态的数据，不允许执行！", "编码为S9522的报表自动生成方案正在执行，不允许重复执行！" },
                    result.OperateResult.Select(r => r.Message).OrderBy(m => m).ToArray());
                // No log rows means that neither scheme was run.
                Assert.Equal(0L, db.Scalar<long>("SELECT COUNT(*) FROM T_KDS_AUTORPTLOG"));
                // Both schemes keep their last execute time and lock flag: 9521 stays at '0' and
                // 9522 stays locked at '1'.
                Assert.Equal("2024-05-14 08:00:00|0 " + recent + "|1", db.Scalar<string>(
                    "SELECT GROUP_CONCAT(FLASTEXECUTETIME || '|' || FISAUTOLOCKED, ' ') FROM (SELECT * FROM T_KDS_AUTOCREATESCHEME ORDER BY FID)"));
            }
        }

        [Fact]
        public void AppCallCheckStopsAThirdPeriodOfTheTemplateBeforeAnySave()
        {
            using (var db = new TestDb())
            {
                SeedBase(db);
                SeedScheme(db, 9531, 8);
                // One existing report of the template for period 1 with the same currency, cycle,
                // system and organisation still lets the run reach the save.
                db.Seed($@"INSERT INTO T_KDS_RPT (FRPTID,FSAMPLEID,FCURRENCYID,FCYCLEID,FACCTSYSTEMID,FORGID,FYEAR,FPERIOD) VALUES ('{Guid.NewGuid()}','{Sample}',9301,4,9201,9101,2024,1)");

                var passed = Svc(db).CreateReport(db.Ctx, Kds, Param(9531), true);
                Assert.StartsWith(SaveRefused, Assert.Single(passed.OperateResult).Message);

                // A second existing period makes two, so the next run is stopped by the period
                // limit before saving. The stopped run still writes one log row.
                db.Seed($@"INSERT INTO T_KDS_RPT (FRPTID,FSAMPLEID,FCURRENCYID,FCYCLEID,FACCTSYSTEMID,FORGID,FYEAR,FPERIOD) VALUES ('{Guid.NewGuid()}','{Sample}',9301,4,9201,9101,2024,2)");
                var stopped = Svc(db).CreateReport(db.Ctx, Kds, Param(9531), true);

                Assert.False(stopped.IsSuccess);
                var entry = Assert.Single(stopped.OperateResult);
                Assert.Equal("报表自动生成方案方案9531[S9531]第1分录", entry.Name);
                Assert.Equal("演示版控制：不允许编制超过两期的报表！(模板+核算体系+核算组织+周期+币别)", entry.Message);
                Assert.Equal(1L, db.Scalar<long>("SELECT COUNT(*) FROM T_KDS_AUTORPTLOG"));
            }
        }

        [Fact]
        public void ProfitCenterOfAReportAndTheScheduleReset()
        {
            using (var db = new TestDb())
            {
                string center = Guid.NewGuid().ToString(), plain = Guid.NewGuid().ToString();
                // Report type 50 yields its profit center. Type 1 yields none, and so does a null
                // report id.
                db.Seed($@"INSERT INTO T_KDS_RPT (FRPTID,FRPTTYPE,FPROFITCENTERID) VALUES ('{center}',50,9541);
                    INSERT INTO T_KDS_RPT (FRPTID,FRPTTYPE,FPROFITCENTERID) VALUES ('{plain}',1,9542);
                    INSERT INTO T_BAS_SCHEDULEINFO (FSCHEDULEID,FSCHEDULETYPEID,FEXECUTETIME,FSTATUS) VALUES ('old','KDS_AutoCreateRptScheme','2024-01-01 00:00:00','1');
                    INSERT INTO T_BAS_SCHEDULEINFO (FSCHEDULEID,FSCHEDULETYPEID,FEXECUTETIME,FSTATUS) VALUES ('other','KPI','2024-01-01 00:00:00','1')");

                Assert.Equal(new[] { 9541 }, Svc(db).GetProfitCenterIdByRptId(db.Ctx, center));
                Assert.Empty(Svc(db).GetProfitCenterIdByRptId(db.Ctx, plain));
                Assert.Empty(Svc(db).GetProfitCenterIdByRptId(db.Ctx, null));

                // The reset replaces the auto-create schedule row with status '0', a new id and a
                // later execute time, and leaves rows of other schedule types unchanged.
                Svc(db).UpdateAutoCreateRptScheme(db.Ctx);

                // The second part is 1 only when the id has changed and the new execute time sorts
                // after '2025' as text.
                Assert.Equal("0|1", db.Scalar<string>("SELECT FSTATUS || '|' || (FSCHEDULEID<>'old' AND FEXECUTETIME>'2025') FROM T_BAS_SCHEDULEINFO WHERE FSCHEDULETYPEID='KDS_AutoCreateRptScheme'"));
                Assert.Equal("other|1|2024-01-01 00:00:00", db.Scalar<string>("SELECT FSCHEDULEID || '|' || FSTATUS || '|' || FEXECUTETIME FROM T_BAS_SCHEDULEINFO WHERE FSCHEDULETYPEID='KPI'"));
            }
        }
        [Fact]
        public void AnExistingReportOfThePeriodIsKeptUnlessTheSchemeReplacesAnUnauditedOne()
        {
            using (var db = new TestDb())
            {
                SeedBase(db);
                SeedScheme(db, 9551, 8);
                string existing = Guid.NewGuid().ToString();
                // An audited normal report with the same attributes as the one the scheme makes
                // for period 5.
                db.Seed($@"INSERT INTO T_KDS_RPT (FRPTID,FNUMBER,FSAMPLEID,FRPTTYPE,FCURRENCYID,FCURRUNITID,FCYCLEID,FACCTSYSTEMID,FORGID,FPOLICYID,FYEAR,FPERIOD,FDOCUMENTSTATUS)
                    VALUES ('{existing}','T01','{Sample}',{(int)Kingdee.BOS.KDSReportCommon.Enums.KDSEnums.enuReportType.NormalReport},9301,1,4,9201,9101,9401,2024,5,'C')");
                // Each call runs the scheme once and returns its single result message.
                Func<string> run = () => Assert.Single(Svc(db).CreateReport(db.Ctx, Kds, Param(9551), true).OperateResult).Message;

                // There are three outcomes in turn. Without the replace flag the run refuses; with
                // it, an audited report still blocks; once the report is unaudited ('A'), the run
                // reaches the save, and the existing row survives because the save fails.
                Assert.Equal("存在相同属性的报表，且方案未勾选“存在相同属性报表，覆盖现有报表”。报表生成失败！", run());
                db.Seed("UPDATE T_KDS_AUTOCREATESCHEME SET FREPLACE='1'");
                Assert.Equal("存在相同属性的报表,且现有的报表处于已审核状态，不允许覆盖。报表生成失败！", run());
                db.Seed("UPDATE T_KDS_RPT SET FDOCUMENTSTATUS='A' WHERE FRPTID='" + existing + "'");
                Assert.StartsWith(SaveRefused, run());
                Assert.Equal(1L, db.Scalar<long>($"SELECT COUNT(*) FROM T_KDS_RPT WHERE FRPTID='{existing}'"));

                // A half-year template made for the prior period in the first half: the second half of the year before.
                db.Seed($@"UPDATE T_KDS_RPT SET FCYCLEID=6 WHERE FRPTID='{Sample}'; UPDATE T_KDS_AUTOCREATESCHEME SET FAUTOPRIORPERIODRPT='1';
                    UPDATE T_KDS_RPT SET FCYCLEID=6,FYEAR=2023,FPERIOD=2,FDOCUMENTSTATUS='C' WHERE FRPTID='{existing}'");
                // With a half-year cycle and prior-period creation, a run in the first half
                // targets period 2 of the year before, so the audited report moved there blocks it
                // again.
                Assert.Equal("存在相同属性的报表,且现有的报表处于已审核状态，不允许覆盖。报表生成失败！", run());
            }
        }

        [Fact]
        public void AReportDatedBeforeItsBookStartsIsRefused()
        {
            using (var db = new TestDb())
            {
                SeedBase(db);
                SeedScheme(db, 9561, 8);
                // With create style 1 and book 9601 on the entry, the book's start period 6 is
                // after the run's period 5, so the run is refused. Moving the start to period 5
                // lets the run reach the save.
                db.Seed($@"UPDATE T_KDS_RPT SET FCREATESTYLE=1 WHERE FRPTID='{Sample}';
                    UPDATE T_KDS_AUTOCREATESCHEMEENTRY SET FACCTBOOKID=9601;
                    INSERT INTO T_BD_ACCOUNTBOOK (FBOOKID,FNUMBER,FACCTSYSTEMID,FACCOUNTORGID,FACCTPOLICYID,FSTARTYEAR,FSTARTPERIOD) VALUES (9601,'B9601',9201,9101,9401,2024,6)");
                Func<string> run = () => Assert.Single(Svc(db).CreateReport(db.Ctx, Kds, Param(9561), true).OperateResult).Message;

                Assert.Equal("无法生成日期在账簿或合并方案启用之前的报表，报表生成失败！", run());
                db.Seed("UPDATE T_BD_ACCOUNTBOOK SET FSTARTPERIOD=5");
                Assert.StartsWith(SaveRefused, run());
            }
        }
    }
}
