/*
 * Exercises the batch recalculation service on a seeded test database. Helpers add reports, queue
 * rows and a currency, and read back a queued report's state and error text. Reports are queued
 * through CreateBatchReportRecal or Queue. Then either Send starts the background executor and
 * returns the compute task it registered, or CalculateReport handles one report directly. In the
 * runs checked here, each handled row ends in state 3 with a reason in FERRORMESSAGE: a save
 * refusal, an audited or locked report, a missing report or an unexpected error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Kingdee.BOS;
using Kingdee.BOS.Computing;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.KDSReportCommon.Enums;
using Xunit;

namespace KDSService.Tests
{
    /// <summary>The batch recalculation queue, its background executor and single-report recalculation.</summary>
    public class BatchRecalcTests
    {
        /// <summary>
        /// Fixed ids let queue rows and report rows be matched; no test gives R4 or R5 a report
        /// row.
        /// </summary>
        private static readonly string R1 = "d4100000-0000-0000-0000-000000000001";
        private static readonly string R2 = "d4100000-0000-0000-0000-000000000002";
        private static readonly string R3 = "d4100000-0000-0000-0000-000000000003";
        private static readonly string R4 = "d4100000-0000-0000-0000-000000000004";
        private static readonly string R5 = "d4100000-0000-0000-0000-000000000005";

        /// <summary>
        /// Error text expected once a recalculation reaches its save step. Most tests look for it
        /// with Contains.
        /// </summary>
        private const string SaveRefused = "用户“tester”为仅查询许可用户，不能执行“保存”操作，请联系系统管理员！";

        private static IKDSBatchReportRecalService Svc(TestDb db) => ServiceFactory.GetService<IKDSBatchReportRecalService>(db.Ctx);

        /// <summary>A monthly report of the type (1 unless given) with one sheet, in the given document status.</summary>
        private static void Rpt(TestDb db, string id, string number, string status = "A", int type = 1)
        {
            // Reports use account system 9451, organisation 9452, currency 9453 and period 3 of
            // 2024. The sheet uses the same currency, which Currency seeds for runs that reach
            // recalculation.
            db.Seed($@"INSERT INTO T_KDS_RPT (FRPTID,FNUMBER,FNAME,FRPTTYPE,FACCTSYSTEMID,FORGID,FCURRENCYID,FCYCLEID,FYEAR,FPERIOD,FDOCUMENTSTATUS)
                VALUES ('{id}','{number}','Rpt {number}',{type},9451,9452,9453,4,2024,3,'{status}');
                INSERT INTO T_KDS_SHEET (FSHEETID,FRPTID,FINDEX,FSHEETNAME,FSHEETCURRID) VALUES ('{Guid.NewGuid()}','{id}',1,'Sheet1',9453)");
        }

        private static void Currency(TestDb db) => db.Seed("INSERT INTO T_BD_CURRENCY (FCURRENCYID,FNUMBER,FCODE) VALUES (9453,'PRE001','CNY')");

        private static void Queue(TestDb db, string rptId, int state = 0, long creator = 100001, string msg = " ")
        {
            // A fresh FID is made on each call. The defaults, creator 100001 and a one-space
            // message, match what CreateBatchReportRecal leaves.
            db.Seed($"INSERT INTO T_KDS_BATCHRPTRECAL (FID,FRPTID,FSTATE,FCREATORID,FERRORMESSAGE) VALUES ('{Guid.NewGuid()}','{rptId}',{state},{creator},'{msg}')");
        }

        private static long State(TestDb db, string rptId) => db.Scalar<long>($"SELECT FSTATE FROM T_KDS_BATCHRPTRECAL WHERE FRPTID='{rptId}'");

        private static string Error(TestDb db, string rptId) => db.Scalar<string>($"SELECT FERRORMESSAGE FROM T_KDS_BATCHRPTRECAL WHERE FRPTID='{rptId}'");

        /// <summary>Submits the background recalculation on its own thread; a run that does not end is stopped by emptying the queue, and fails.</summary>
        private static ComputeTask Send(TestDb db)
        {
            string computeId = null;
            // A background thread does not keep the test process alive if the executor never
            // returns. computeId stays null until the call ends.
            var thread = new Thread(() => computeId = Svc(db).SendBackAppService(db.Ctx)) { IsBackground = true };
            thread.Start();
            // The timeout bounds a run that keeps polling. The extra 10 seconds let a stopped run
            // finish before the assertion fails.
            bool finished = thread.Join(TimeSpan.FromSeconds(15));
            if (!finished)
            {
                db.Seed("DELETE FROM T_KDS_BATCHRPTRECAL");
                thread.Join(TimeSpan.FromSeconds(10));
            }
            Assert.True(finished, "the executor did not end");
            return ComputeQueue.Find(db.Ctx, computeId);
        }

        [Fact]
        public void CreateQueuesEachReportOnceAndListsByCreator()
        {
            using (var db = new TestDb())
            {
                // R3 gets another creator, 200002, so the all-creators listing differs from the
                // own listing.
                Queue(db, R3, 0, 200002);
                Assert.True(Svc(db).CreateBatchReportRecal(db.Ctx, new List<string> { R1, R2 }));
                Svc(db).SetCalCulateReportState(db.Ctx, R1, 3, "old");
                // Queuing R1 again keeps a single row and resets it: the state goes back to 0 and
                // the old message back to one space.
                Assert.True(Svc(db).CreateBatchReportRecal(db.Ctx, new List<string> { R1 }));

                Assert.Equal(1L, db.Scalar<long>($"SELECT COUNT(*) FROM T_KDS_BATCHRPTRECAL WHERE FRPTID='{R1}'"));
                Assert.Equal(0L, State(db, R1));
                Assert.Equal(" ", Error(db, R1));
                Assert.True(Svc(db).CheckRecalRecords(db.Ctx, R2));
                Assert.False(Svc(db).CheckRecalRecords(db.Ctx, R4));
                // true lists every queued row. false keeps only rows by creator 100001, so R3
                // drops out.
                Assert.Equal(new[] { R1, R2, R3 }, Svc(db).GetNoRecalReport(db.Ctx, true).Select(r => r["FRPTID"].ToString()).OrderBy(s => s));
                var mine = Svc(db).GetNoRecalReport(db.Ctx, false);
                Assert.Equal(new[] { R1, R2 }, mine.Select(r => r["FRPTID"].ToString()).OrderBy(s => s));
                Assert.All(mine, r => Assert.Equal(100001L, Convert.ToInt64(r["FCREATORID"])));
            }
        }

        [Fact]
        public void StateUpdateWritesTheMessageOnlyWhenFailed()
        {
            using (var db = new TestDb())
            {
                Queue(db, R1);
                Assert.True(Svc(db).SetCalCulateReportState(db.Ctx, R1, 3, "broken"));
                Assert.Equal("broken", Svc(db).GetErrorMsg(db.Ctx, R1));
                // States other than 3 update the state and FCALDATE but keep the earlier message.
                Assert.True(Svc(db).SetCalCulateReportState(db.Ctx, R1, 1, "ignored"));
                Assert.Equal(1L, State(db, R1));
                Assert.Equal("broken", Svc(db).GetErrorMsg(db.Ctx, R1));
                Assert.NotNull(db.Scalar<string>($"SELECT FCALDATE FROM T_KDS_BATCHRPTRECAL WHERE FRPTID='{R1}'"));
                // A report with no queue row returns false, and its message reads as an empty
                // string, not null.
                Assert.False(Svc(db).SetCalCulateReportState(db.Ctx, R2, 3, "none"));
                Assert.Equal("", Svc(db).GetErrorMsg(db.Ctx, R2));
            }
        }

        [Fact]
        public void DeletesAndLookUpsWorkOnTheGivenIds()
        {
            using (var db = new TestDb())
            {
                Rpt(db, R1, "B01");
                Rpt(db, R2, "B02", "C");
                db.Seed($@"INSERT INTO T_SEC_USER (FUSERID,FNAME) VALUES (100001,'tester');
                    INSERT INTO T_CR_RPTEXTENSION (FRPTID,FSCOPETYPEID) VALUES ('{R2}',77)");
                Queue(db, R1);
                Queue(db, R2);
                Queue(db, R3);

                // Only queued reports that have a report row come back, with the report number and
                // the creator's user name. R3 has no report row and R4 is not queued.
                var inQueue = Svc(db).CheckDeleteReportsInRecalQueue(db.Ctx, new List<string> { R1, R3, R4 });
                Assert.Equal("B01:tester", Assert.Single(inQueue)["FNUMBER"] + ":" + inQueue[0]["FNAME"]);

                // R3 has no report and is left out. The scope type comes from T_CR_RPTEXTENSION
                // and is null where a report has no row there.
                var info = Svc(db).GetReportInfo(db.Ctx, new List<string> { R1, R2, R3 }).ToDictionary(r => r["FRPTID"].ToString());
                Assert.Equal(2, info.Count);
                Assert.Equal("C", info[R2]["FDOCUMENTSTATUS"]);
                Assert.Equal(77L, Convert.ToInt64(info[R2]["FSCOPETYPEID"]));
                Assert.Null(info[R1]["FSCOPETYPEID"]);
                Assert.Equal(1L, Convert.ToInt64(info[R1]["FRPTTYPE"]));

                string fid = db.Scalar<string>($"SELECT FID FROM T_KDS_BATCHRPTRECAL WHERE FRPTID='{R1}'");
                // DeleteQueueReport matches queue-row FIDs, so R2's report id removes nothing.
                // DeleteQueueReportByRptId then matches report ids.
                Svc(db).DeleteQueueReport(db.Ctx, new List<string> { fid, R2 });
                Assert.False(Svc(db).CheckRecalRecords(db.Ctx, R1));
                Assert.True(Svc(db).CheckRecalRecords(db.Ctx, R2));
                Svc(db).DeleteQueueReportByRptId(db.Ctx, new List<string> { R2, R3 });
                Assert.Equal(0L, db.Scalar<long>("SELECT COUNT(*) FROM T_KDS_BATCHRPTRECAL"));
            }
        }

        /// <summary>Two reports of type 1 and one of each other type that has a form of its own, each form's View under network control.</summary>
        [Fact]
        public void BackgroundRunRecalculatesEachQueuedReportAndRecordsTheSaveRefusal()
        {
            using (var db = new TestDb())
            {
                Currency(db);
                var types = new[] { 1, 1, 3, 10, 11, 12, 13, 18 };
                // The last twelve digits encode index and type. For example, index 2 with type 3
                // gives ...000000002003, and index 0 with type 1 equals R1.
                var ids = types.Select((type, i) => $"d4100000-0000-0000-0000-00000000{i}{type:D3}").ToList();
                for (int i = 0; i < types.Length; i++)
                {
                    Rpt(db, ids[i], "B" + i, type: types[i]);
                }
                var forms = new[] { "KDS_Report", "CR_SingleRpt", "CR_ConsolidatedRpt", "CR_SummaryRpt", "CR_WorkingPaperRpt", "KDS_AMBReport" };
                // Rows with FSTART '1' turn on View network control for each form. The zero record
                // count afterwards shows that no control record is left behind.
                db.Seed(string.Join(";", forms.Select((form, i) => $"INSERT INTO T_BAS_NETWORKCTRL (FID,FMETAOBJECTID,FOPERATIONID,FTYPE,FSTART) VALUES ({i},'{form}','View',1,'1')")));
                Svc(db).CreateBatchReportRecal(db.Ctx, ids);

                var task = Send(db);

                Assert.Equal(ComputeStatus.Completed, task.Status);
                Assert.Equal(typeof(Kingdee.BOS.App.KDSService.KDSComputerService), task.ExecutorType);
                foreach (var id in ids)
                {
                    // Every report fails with the save refusal, yet the task completes, because
                    // failures are recorded per report.
                    Assert.Equal(3L, State(db, id));
                    Assert.Contains(SaveRefused, Error(db, id));
                }
                Assert.Equal(0L, db.Scalar<long>("SELECT COUNT(*) FROM T_BAS_NETWORKCTRLRECORDS"));
            }
        }

        [Fact]
        public void BackgroundRunFailsAuditedLockedAndMissingReportsWithTheirReasons()
        {
            using (var db = new TestDb())
            {
                Currency(db);
                // Status B and C reports get the audited-or-under-audit refusal. R3 is held by
                // another user's control record, which must survive, and R4 has no report row.
                Rpt(db, R1, "B01", "B");
                Rpt(db, R2, "B02", "C");
                Rpt(db, R3, "B03");
                db.Seed($@"INSERT INTO T_BAS_NETWORKCTRL (FID,FMETAOBJECTID,FOPERATIONID,FTYPE,FSTART) VALUES (1,'KDS_Report','View',1,'1');
                    INSERT INTO T_BAS_NETWORKCTRLRECORDS (FID,FUSERID,FTOKEN,FINTERID,FMETAOBJECTID,FOPERATIONID) VALUES ('L1',200002,'other','{R3}','KDS_Report',1)");
                Svc(db).CreateBatchReportRecal(db.Ctx, new List<string> { R1, R2, R3, R4 });

                var task = Send(db);

                Assert.Equal(ComputeStatus.Completed, task.Status);
                Assert.All(new[] { R1, R2, R3, R4 }, id => Assert.Equal(3L, State(db, id)));
                Assert.Equal("审核中或者已审核的报表不能参与重算！", Error(db, R1));
                Assert.Equal("审核中或者已审核的报表不能参与重算！", Error(db, R2));
                Assert.Equal("该报表存在冲突，暂不能重算，请稍后重试!", Error(db, R3));
                Assert.Equal("报表不存在", Error(db, R4));
                Assert.Equal("other", db.Scalar<string>("SELECT FTOKEN FROM T_BAS_NETWORKCTRLRECORDS"));
            }
        }

        [Fact]
        public void BackgroundRunEndsOnLeftOverFailedAndUnexpectedErrorRows()
        {
            using (var db = new TestDb())
            {
                Currency(db);
                Rpt(db, R1, "B01");
                Rpt(db, "not-a-guid", "B09");
                // R1 is still picked up although it was left in state 1. R2 is already failed and
                // keeps its message. The non-GUID id has a report but gets the unknown-error text,
                // and R5 has no report.
                Queue(db, R1, 1);
                Queue(db, R2, 3, msg: "kept");
                Queue(db, "not-a-guid");
                Queue(db, R5);

                var task = Send(db);

                // Here the task ends Failed, though every row still reaches state 3.
                Assert.Equal(ComputeStatus.Failed, task.Status);
                Assert.Contains(SaveRefused, Error(db, R1));
                Assert.Equal("kept", Error(db, R2));
                Assert.Equal("报表重算出现未知异常", Error(db, "not-a-guid"));
                Assert.Equal("报表不存在", Error(db, R5));
                Assert.Equal(0L, db.Scalar<long>("SELECT COUNT(*) FROM T_KDS_BATCHRPTRECAL WHERE FSTATE<>3"));
            }
        }

        [Fact]
        public void BackgroundRunEndsOnAQueuedEmptyId()
        {
            using (var db = new TestDb())
            {
                // A queued empty id must not keep the executor looping: Send fails if the run does
                // not end.
                Svc(db).CreateBatchReportRecal(db.Ctx, new List<string> { "" });

                Send(db);

                Assert.Equal(0L, db.Scalar<long>("SELECT COUNT(*) FROM T_KDS_BATCHRPTRECAL WHERE FSTATE<>3"));
            }
        }

        [Fact]
        public void CalculateReportFailsOnTheSaveRefusal()
        {
            using (var db = new TestDb())
            {
                Currency(db);
                Rpt(db, R1, "B01");
                Queue(db, R1, 1);

                // One report is recalculated outside the executor; the result has one entry named
                // by its id.
                var result = Svc(db).CalculateReport(db.Ctx, new Guid(R1), KDSEnums.enuReportType.KDSRpt);
                Assert.False(result.IsSuccess);
                var entry = Assert.Single(result.OperateResult);
                Assert.Equal(R1, entry.Name);
                Assert.False(entry.SuccessStatus);
                Assert.Contains(SaveRefused, entry.Message);
                // The failure is also written to the queue row: state 3 with exactly the entry's
                // message.
                Assert.Equal(3L, State(db, R1));
                Assert.Equal(entry.Message, Error(db, R1));
            }
        }
    }
}
