/*
 * Checks the save, delete, share and verification jobs of the report update service, each test
 * against its own fresh SQLite database. A test seeds report, sheet and related rows through the
 * small helpers, calls a service method, and then checks the thrown message or the returned result
 * together with the row counts left behind. The session user is "tester", and the save and delete
 * paths are expected to stop at a refusal naming that user. Fixed GUIDs let seeds and assertions
 * refer to the same rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.KDSReportCommon.Enums;
using Kingdee.BOS.KDSReportEntity.Entity;
using Kingdee.BOS.Orm.DataEntity;
using Xunit;

namespace KDSService.Tests
{
    /// <summary>Save, delete, share and verification jobs of the report update service.</summary>
    public class ReportUpdateSaveTests
    {
        /// <summary>
        /// The T ids are used for templates and R1 for a report, though Rpt's sample flag decides
        /// that per call; the S ids are sheet ids, whose rows point back to their owner through
        /// FRPTID.
        /// </summary>
        private static readonly Guid T1 = new Guid("e7000000-0000-0000-0000-000000000001");
        private static readonly Guid T2 = new Guid("e7000000-0000-0000-0000-000000000002");
        private static readonly Guid T3 = new Guid("e7000000-0000-0000-0000-000000000003");
        private static readonly Guid R1 = new Guid("e7100000-0000-0000-0000-000000000001");
        private static readonly Guid S1 = new Guid("e7200000-0000-0000-0000-000000000001");
        private static readonly Guid S2 = new Guid("e7200000-0000-0000-0000-000000000002");
        private static readonly Guid S3 = new Guid("e7200000-0000-0000-0000-000000000003");
        private static readonly Guid S4 = new Guid("e7200000-0000-0000-0000-000000000004");
        private static readonly Guid S5 = new Guid("e7200000-0000-0000-0000-000000000005");
        private static readonly Guid S6 = new Guid("e7200000-0000-0000-0000-000000000006");
        private static readonly Guid S7 = new Guid("e7200000-0000-0000-0000-000000000007");

        /// <summary>
        /// These must match the thrown text character for character, since the tests compare them
        /// with Assert.Equal; they name "tester", the UserName that TestDb puts on its Context.
        /// </summary>
        private const string SaveRefused = "用户“tester”为仅查询许可用户，不能执行“保存”操作，请联系系统管理员！";
        private const string DeleteRefused = "用户“tester”为仅查询许可用户，不能执行“删除”操作，请联系系统管理员！";

        /// <summary>
        /// Each access builds a new context with SubSystemName "KDS", so no test can alter one that
        /// another call sees.
        /// </summary>
        private static KDSContext Kds => new KDSContext { SubSystemName = "KDS" };

        /// <summary>
        /// A service is created from db.Ctx on every call, while each service method is also passed
        /// db.Ctx explicitly.
        /// </summary>
        private static IKDSReportUpdateService Svc(TestDb db) => ServiceFactory.GetKDSReportUpdateService(db.Ctx);

        /// <summary>A template (single sample) or report 'T01' of account system 8701; cols/vals add the rest.</summary>
        private static void Rpt(TestDb db, Guid id, bool sample, long org = 8801, string cols = "FCYCLEID", string vals = "4")
        {
            // The interpolated SQL needs cols and vals to be comma lists of equal length and
            // order, with vals written as SQL literals (strings quoted). The sample flag sets
            // FISSAMPLE to '1' and FRPTTYPE to 37, or '0' and 1. Passing cols replaces the default
            // FCYCLEID=4 outright: for example, "FDOCUMENTSTATUS,FYEAR,FPERIOD" with "'C',2031,1"
            // sets no cycle. Every row gets number T01 and account system 8701, so seeded rows
            // differ only by org and the extra columns.
            db.Seed($@"INSERT INTO T_KDS_RPT (FRPTID,FNUMBER,FNAME,FISSAMPLE,FRPTTYPE,FACCTSYSTEMID,FORGID,{cols})
                VALUES ('{id}','T01','Tpl','{(sample ? 1 : 0)}',{(sample ? 37 : 1)},8701,{org},{vals})");
        }

        private static void Sheet(TestDb db, Guid rptId, Guid sheetId, int index, string name)
        {
            // FSHEETCURRID 8711 is the currency id that Currency inserts, so a sheet seeded here
            // resolves its currency only if Currency also ran.
            db.Seed($"INSERT INTO T_KDS_SHEET (FSHEETID,FRPTID,FINDEX,FSHEETNAME,FSHEETCURRID) VALUES ('{sheetId}','{rptId}',{index},'{name}',8711)");
        }

        /// <summary>The sheets' currency, which a report's title needs.</summary>
        private static void Currency(TestDb db)
        {
            db.Seed("INSERT INTO T_BD_CURRENCY (FCURRENCYID,FNUMBER,FCODE) VALUES (8711,'PRE001','CNY')");
        }

        private static DynamicObject Target(string idKey, long id, string nameKey, string name, bool allowReplace)
        {
            // The key names select the target kind: "OrgId"/"OrgName" for organisations,
            // "ProfitCenterId"/"ProfitCenterName" for profit centres. The name appears in conflict
            // messages, and AllowReplace decides whether an existing copy may be overwritten.
            var target = new DynamicObject();
            target[idKey] = id;
            target[nameKey] = name;
            target["AllowReplace"] = allowReplace;
            return target;
        }

        /// <summary>
        /// The table name is concatenated into the SQL, so only constant table names are passed.
        /// </summary>
        private static long Count(TestDb db, string table) => db.Scalar<long>("SELECT COUNT(*) FROM " + table);

        /// <summary>
        /// Assert.Single fails on zero or several entries, so every conflict found must come back
        /// in one entry's message, as the share test's \r\n-joined text shows.
        /// </summary>
        private static void AssertSingleFailure(IOperationResult result, string message)
        {
            Assert.False(result.IsSuccess);
            var entry = Assert.Single(result.OperateResult);
            Assert.False(entry.SuccessStatus);
            Assert.Equal(message, entry.Message);
        }

        [Fact]
        public void SaveEndsAtTheLicenceRefusalAndAFileModeReportIsRefusedBeforeIt()
        {
            using (var db = new TestDb())
            {
                var report = new KDSEKDSReport
                {
                    FRptType = KDSEnums.enuReportType.SINGLESAMPLE, FIsSample = true, FNumber = "T09", FName = "New", FAcctSystemId = 8701, FOrgId = 8801,
                    Sheets = new List<EKDSheet> { new KDSEKDSheet { FName = "Sheet1", FIndex = 1 } },
                };
                // The zero sum over reports, sheets and operation logs shows that the refused save
                // wrote nothing, not even a log row.
                var e = Assert.Throws<KDBusinessException>(() => Svc(db).Save(db.Ctx, Kds, report));
                Assert.Equal(SaveRefused, e.Message);
                Assert.Equal(0L, Count(db, "T_KDS_RPT") + Count(db, "T_KDS_SHEET") + Count(db, "T_BAS_OPERATELOG"));

                // The same object, now flagged as file mode, fails with a plain Exception carrying
                // the file-mode text instead, so that check precedes the licence one;
                // Assert.Throws<Exception> requires that exact type, not a subclass.
                report.IsFileMode = true;
                var fileMode = Assert.Throws<Exception>(() => Svc(db).Save(db.Ctx, Kds, report));
                Assert.Equal("文件式报表不允许联机保存!", fileMode.Message);
                Assert.Equal(0L, Count(db, "T_KDS_RPT"));
            }
        }

        [Fact]
        public void DeleteAndBatchDeleteAskTheLicenceBeforeAnyOtherCheck()
        {
            using (var db = new TestDb())
            {
                // An audited report of an archived year opened by another user, and a distributed template.
                Rpt(db, R1, false, 8801, "FDOCUMENTSTATUS,FYEAR,FPERIOD", "'C',2031,1");
                Rpt(db, T1, true, 8801, "FCREATESTYLE", "5");
                Sheet(db, R1, S1, 1, "Sheet1");
                Sheet(db, T1, S2, 1, "Sheet1");
                // These add other reasons to refuse a delete: the 2030–2031 data-file range covers
                // R1's year 2031, user 100002 holds a network control record on R1, and rule 901
                // hangs off sheet S1.
                db.Seed($@"INSERT INTO T_KDS_ITEMDATAFILE (FID,FSTARTYEAR,FENDYEAR) VALUES (1,2030,2031);
                    INSERT INTO T_SEC_USER (FUSERID,FNAME) VALUES (100002,'other');
                    INSERT INTO T_BAS_NETWORKCTRLRECORDS (FID,FUSERID,FINTERID) VALUES ('N1',100002,'{R1}');
                    INSERT INTO T_KDS_RPTVERIFYFUNC (FID,FRPTID,FSHEETID,FCODE) VALUES (901,'{R1}','{S1}','V1')");

                // Each call, including BatchDelete with its flag true on the template, must fail
                // with the licence refusal and not with a message about those blockers, which
                // shows that the licence is asked first.
                Assert.Equal(DeleteRefused, Assert.Throws<KDBusinessException>(() => Svc(db).Delete(db.Ctx, Kds, R1)).Message);
                Assert.Equal(DeleteRefused, Assert.Throws<KDBusinessException>(() => Svc(db).BatchDelete(db.Ctx, Kds, new[] { R1.ToString() }, false)).Message);
                Assert.Equal(DeleteRefused, Assert.Throws<KDBusinessException>(() => Svc(db).BatchDelete(db.Ctx, Kds, new[] { T1.ToString() }, true)).Message);

                // Two reports, two sheets, one rule and no log row mean nothing was removed or
                // logged.
                Assert.Equal(2L, Count(db, "T_KDS_RPT"));
                Assert.Equal(2L, Count(db, "T_KDS_SHEET"));
                Assert.Equal(1L, Count(db, "T_KDS_RPTVERIFYFUNC"));
                Assert.Equal(0L, Count(db, "T_BAS_OPERATELOG"));
            }
        }

        [Fact]
        public void ShareToOrganisationsReportsConflictsAndEndsAtTheRefusedSave()
        {
            using (var db = new TestDb())
            {
                Rpt(db, T1, true);
                Rpt(db, T2, true, 8803);
                Rpt(db, T3, true, 8804, "FDOCUMENTSTATUS", "'C'");
                Sheet(db, T1, S1, 1, "Sheet1");
                var source = new[] { T1.ToString() };

                // An empty target list gives a single failure entry.
                AssertSingleFailure(Svc(db).Share(db.Ctx, Kds, source, 8701, new List<DynamicObject>()), "未选择报表模板、核算体系或共享的组织！");

                // Any conflict stops the whole share before a copy is saved.
                var orgs = new List<DynamicObject>
                {
                    Target("OrgId", 8802, "OrgName", "North", true),
                    Target("OrgId", 8803, "OrgName", "East", false),
                    Target("OrgId", 8804, "OrgName", "West", true),
                };
                // North (8802) holds no copy and adds nothing. East (8803) holds T2 with
                // AllowReplace false, so it reports an existing template. West (8804) holds T3,
                // audited with status 'C', and is refused even though it allows replacing. The
                // messages are joined with \r\n in target order.
                AssertSingleFailure(Svc(db).Share(db.Ctx, Kds, source, 8701, orgs),
                    "East组织已经存在相同属性的报表模板！\r\nWest组织已经存在相同属性的报表模板且处于已审核状态，不允许覆盖！");

                // With only North the check passes, so the share goes on to save a copy and hits
                // the save refusal; three reports and one sheet remain, so no copy was written.
                var e = Assert.Throws<KDBusinessException>(() => Svc(db).Share(db.Ctx, Kds, source, 8701, orgs.Take(1).ToList()));
                Assert.Equal(SaveRefused, e.Message);
                Assert.Equal(3L, Count(db, "T_KDS_RPT"));
                Assert.Equal(1L, Count(db, "T_KDS_SHEET"));
            }
        }

        [Fact]
        public void ShareToProfitCentresOfAnOrganisationDeletesAReplacedCopyFirst()
        {
            using (var db = new TestDb())
            {
                Rpt(db, T1, true);
                Rpt(db, T2, true, 8801, "FPROFITCENTERID", "8902");
                Rpt(db, T3, true, 8801, "FPROFITCENTERID,FFORBIDSTATUS", "8903,'B'");
                Sheet(db, T1, S1, 1, "Sheet1");
                var source = new[] { T1.ToString() };

                // Org id 0 is treated as missing and gives the missing-selection message.
                AssertSingleFailure(Svc(db).Share(db.Ctx, Kds, source, 8701, 0, new List<DynamicObject> { Target("ProfitCenterId", 8901, "ProfitCenterName", "PC1", true) }),
                    "未选择报表模板、核算体系、核算组织或共享的利润中心！");
                // PC3's copy has FFORBIDSTATUS 'B' and is refused as disabled, even with
                // AllowReplace true.
                AssertSingleFailure(Svc(db).Share(db.Ctx, Kds, source, 8701, 8801, new List<DynamicObject> { Target("ProfitCenterId", 8903, "ProfitCenterName", "PC3", true) }),
                    "PC3利润中心已经存在相同属性的报表模板且处于已禁用状态，不允许覆盖！");

                // PC1 has no copy, so the share reaches saving and gets the save refusal.
                var fresh = Assert.Throws<KDBusinessException>(() => Svc(db).Share(db.Ctx, Kds, source, 8701, 8801,
                    new List<DynamicObject> { Target("ProfitCenterId", 8901, "ProfitCenterName", "PC1", true) }));
                Assert.Equal(SaveRefused, fresh.Message);
                // PC2 holds a copy and allows replacing, and the refusal is the delete one, which
                // shows that the old copy is deleted before the new copy is saved.
                var replace = Assert.Throws<KDBusinessException>(() => Svc(db).Share(db.Ctx, Kds, source, 8701, 8801,
                    new List<DynamicObject> { Target("ProfitCenterId", 8902, "ProfitCenterName", "PC2", true) }));
                Assert.Equal(DeleteRefused, replace.Message);
                Assert.Equal(3L, Count(db, "T_KDS_RPT"));
            }
        }

        [Fact]
        public void ShareToProfitCentresTakesAccountSystemAndOrganisationFromTheProfitCentre()
        {
            using (var db = new TestDb())
            {
                Rpt(db, T1, true);
                // The template is moved to account system 8702, while profit system 8951 belongs
                // to 8701 and both profit centres belong to org 8805; conflicts are then found
                // only through the profit centre's own system and org.
                db.Seed($@"UPDATE T_KDS_RPT SET FACCTSYSTEMID=8702 WHERE FRPTID='{T1}';
                    INSERT INTO T_BD_PROFITSYSTEM (FPROFITSYSTEMID,FACCTSYSTEMID) VALUES (8951,8701);
                    INSERT INTO T_BD_PROFITCENTER (FPROFITCENTERID,FNUMBER,FPROFITSYSTEMID,FORGID) VALUES (8904,'PC4',8951,8805);
                    INSERT INTO T_BD_PROFITCENTER (FPROFITCENTERID,FNUMBER,FPROFITSYSTEMID,FORGID) VALUES (8905,'PC5',8951,8805)");
                // This copy sits under org 8805 and PC4, so PC4 conflicts only if the org is taken
                // from the profit centre.
                Rpt(db, T2, true, 8805, "FPROFITCENTERID", "8904");
                Sheet(db, T1, S1, 1, "Sheet1");
                var source = new[] { T1.ToString() };

                // This overload takes no account system or org arguments; an empty list still
                // gives the missing-selection failure.
                AssertSingleFailure(Svc(db).Share(db.Ctx, Kds, source, new List<DynamicObject>()), "未选择报表模板、核算体系、核算组织或共享的利润中心！");
                AssertSingleFailure(Svc(db).Share(db.Ctx, Kds, source, new List<DynamicObject> { Target("ProfitCenterId", 8904, "ProfitCenterName", "PC4", false) }),
                    "PC4利润中心已经存在相同属性的报表模板！");

                // PC5 has no copy, so the share gets as far as the save refusal, and the two
                // seeded reports are all that remain.
                var e = Assert.Throws<KDBusinessException>(() => Svc(db).Share(db.Ctx, Kds, source,
                    new List<DynamicObject> { Target("ProfitCenterId", 8905, "ProfitCenterName", "PC5", false) }));
                Assert.Equal(SaveRefused, e.Message);
                Assert.Equal(2L, Count(db, "T_KDS_RPT"));
            }
        }

        [Fact]
        public void UpdateVerificationFromSampleReplacesTheRulesBySheetName()
        {
            using (var db = new TestDb())
            {
                Rpt(db, T1, true);
                Currency(db);
                // FSAMPLEID links R1 to template T1; creator 100001 is also TestDb's default
                // session user.
                Rpt(db, R1, false, 8801, "FSAMPLEID,FYEAR,FPERIOD,FCREATORID,FCREATEDATE", $"'{T1}',2024,3,100001,'2024-03-05 08:00:00'");
                Sheet(db, T1, S1, 1, "Balance");
                Sheet(db, T1, S2, 2, "Income");
                Sheet(db, T1, S3, 3, "Notes");
                // The template's "Extra" sheet has no sheet of the same name in R1, so its rule V4
                // has nowhere to go.
                Sheet(db, T1, S7, 4, "Extra");
                Sheet(db, R1, S4, 1, "Balance");
                Sheet(db, R1, S5, 2, "Income");
                Sheet(db, R1, S6, 3, "Notes");
                const string cols = "FID,FRPTID,FSHEETID,FCODE,FNAME,FFORMULA,FGROUPSETTING,FMESSAGE,FCONTROLNODE,FCONTROLSTRENGTH";
                // V1 has both control fields filled, V2 has a node and a blank strength, and V3
                // has a blank node and a NULL strength; 905 is R1's own rule, which the update is
                // expected to replace.
                db.Seed($@"INSERT INTO T_KDS_RPTVERIFYFUNC ({cols}) VALUES (901,'{T1}','{S1}','V1','Balanced','A1=B1','1','Off','3','1');
                    INSERT INTO T_KDS_RPTVERIFYFUNC ({cols}) VALUES (902,'{T1}','{S2}','V2','Positive','C1>0','0',NULL,'4',' ');
                    INSERT INTO T_KDS_RPTVERIFYFUNC ({cols}) VALUES (903,'{T1}','{S3}','V3','Blank','D1>0','0',NULL,' ',NULL);
                    INSERT INTO T_KDS_RPTVERIFYFUNC ({cols}) VALUES (904,'{T1}','{S7}','V4','Dropped','F1>0','0',NULL,'3','1');
                    INSERT INTO T_KDS_RPTVERIFYFUNC ({cols}) VALUES (905,'{R1}','{S4}','OLD','Old','E1>0','0',NULL,'3','1')");
                // The report is loaded through the info service; the seeded currency is what its
                // title needs.
                var report = ServiceFactory.GetKDSReportInfoService(db.Ctx).GetReportDetail(db.Ctx, Kds, R1);

                Assert.True(Svc(db).UpdateVerificationFromSample(db.Ctx, Kds, report));

                // Ordering by FCODE makes rows[0..2] V1, V2 and V3. The absence of OLD shows that
                // the old rules were replaced, and the absence of V4 shows that rules are matched
                // by sheet name.
                var rows = DBUtils.ExecuteDynamicObject(db.Ctx, $"SELECT * FROM T_KDS_RPTVERIFYFUNC WHERE FRPTID='{R1}' ORDER BY FCODE");
                Assert.Equal(new[] { "V1", "V2", "V3" }, rows.Select(r => r["FCODE"]));
                var columns = new[] { "FSHEETID", "FNAME", "FFORMULA", "FMESSAGE", "FGROUPSETTING", "FCONTROLNODE", "FCONTROLSTRENGTH", "FCREATORID" };
                // V1 moves from template sheet S1 to R1's S4 through the shared name "Balance";
                // FCREATORID is 100001, the value of both the session user and R1's creator.
                Assert.Equal(new object[] { S4.ToString(), "Balanced", "A1=B1", "Off", "1", "3", "1", 100001L }, columns.Select(c => rows[0][c]));
                // Control fields are copied as they are when one is filled, and defaulted when both are blank.
                Assert.Equal(new object[] { S5.ToString(), "0", "4", " " }, new[] { "FSHEETID", "FGROUPSETTING", "FCONTROLNODE", "FCONTROLSTRENGTH" }.Select(c => rows[1][c]));
                Assert.Equal(new object[] { S6.ToString(), "\u0002" }, new[] { "FSHEETID", "FCONTROLNODE" }.Select(c => rows[2][c]));
                // The template keeps all four of its rules.
                Assert.Equal(4L, db.Scalar<long>($"SELECT COUNT(*) FROM T_KDS_RPTVERIFYFUNC WHERE FRPTID='{T1}'"));
            }
        }

        [Fact]
        public void VerifyResultAndStatusAreWrittenOnTheReport()
        {
            using (var db = new TestDb())
            {
                Currency(db);
                Rpt(db, R1, false);
                Rpt(db, T1, true);
                Sheet(db, R1, S1, 1, "Sheet1");
                // Reads one column of one report row as a string.
                string Col(Guid id, string col) => db.Scalar<string>($"SELECT {col} FROM T_KDS_RPT WHERE FRPTID='{id}'");

                // A true result is stored as "2" and a false one as "1", and the date must fall
                // between five minutes before and one minute after now.
                Svc(db).UpdateRptVerifyResult(db.Ctx, Kds, R1, true);
                Assert.Equal("2", Col(R1, "FVERIFYRESULT"));
                Assert.InRange(DateTime.Parse(Col(R1, "FVERIFYDATE")), DateTime.Now.AddMinutes(-5), DateTime.Now.AddMinutes(1));
                Svc(db).UpdateRptVerifyResult(db.Ctx, Kds, R1, false);
                Assert.Equal("1", Col(R1, "FVERIFYRESULT"));

                // A true status is stored as "1" and a false one as "0".
                Svc(db).UpdateVerifyStatus(db.Ctx, Kds, R1, true);
                Assert.Equal("1", Col(R1, "FVERIFYSTATUS"));
                Svc(db).UpdateVerifyStatus(db.Ctx, Kds, R1, false);
                Assert.Equal("0", Col(R1, "FVERIFYSTATUS"));
                // T1 still reads "0", so only R1's row was updated.
                Assert.Equal("0", Col(T1, "FVERIFYRESULT"));
                Assert.Equal("0", Col(T1, "FVERIFYSTATUS"));
            }
        }
    }
}
