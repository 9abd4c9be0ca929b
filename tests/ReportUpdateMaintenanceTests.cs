/*
 * Exercises the report update service against a seeded test database. Each test seeds rows with
 * Rpt, Sheet, Book or raw SQL, calls one update or delete method, and checks the affected tables
 * with direct SQL scalars or through the info service's readers. The shared-template check
 * compares a report's account table with the books of its account system and organisation, and
 * answers with one of two fixed messages or an empty string. Attachment tests pair the update
 * service's writes with the info service's reads. The open-mode tests use a second Context on the
 * same database to act as another user.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FarPoint.Win.Spread;
using FarPoint.Win.Spread.Model;
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.KDSReportEntity.Entity;
using Kingdee.BOS.Util;
using Xunit;

namespace KDSService.Tests
{
    /// <summary>Template maintenance, clean-up, attachments and concurrent-open control of the report update service.</summary>
    public class ReportUpdateMaintenanceTests
    {
        private static readonly Guid R1 = new Guid("e8000000-0000-0000-0000-000000000001");
        private static readonly Guid R2 = new Guid("e8000000-0000-0000-0000-000000000002");
        private static readonly Guid R3 = new Guid("e8000000-0000-0000-0000-000000000003");
        private static readonly Guid S1 = new Guid("e8100000-0000-0000-0000-000000000001");
        private static readonly Guid S2 = new Guid("e8100000-0000-0000-0000-000000000002");
        private static readonly Guid S3 = new Guid("e8100000-0000-0000-0000-000000000003");
        private static readonly Guid F1 = new Guid("e8200000-0000-0000-0000-000000000001");
        private static readonly Guid F2 = new Guid("e8200000-0000-0000-0000-000000000002");
        private static readonly Guid F3 = new Guid("e8200000-0000-0000-0000-000000000003");

        /// <summary>
        /// Builds a fresh context on each access. None of these tests set custom parameters.
        /// </summary>
        private static KDSContext Kds => new KDSContext { SubSystemName = "KDS" };

        private static IKDSReportUpdateService Svc(TestDb db) => ServiceFactory.GetKDSReportUpdateService(db.Ctx);

        /// <summary>
        /// Only FRPTID and the given columns are set. Every other column keeps its table default,
        /// which is why untouched text columns read back as a single space.
        /// </summary>
        private static void Rpt(TestDb db, Guid id, string cols = "FNUMBER", string vals = "'R'")
        {
            db.Seed($"INSERT INTO T_KDS_RPT (FRPTID,{cols}) VALUES ('{id}',{vals})");
        }

        private static void Sheet(TestDb db, Guid rptId, Guid sheetId, byte[] content)
        {
            // Index 1 and the name First are fixed, and content is bound as binary so byte arrays
            // store as blobs.
            DBUtils.Execute(db.Ctx, "INSERT INTO T_KDS_SHEET (FSHEETID,FRPTID,FINDEX,FSHEETNAME,FRPTCONTENT) VALUES (@S,@R,1,'First',@C)", new List<SqlParam>
            {
                new SqlParam("@S", KDDbType.String, sheetId.ToString()), new SqlParam("@R", KDDbType.String, rptId.ToString()),
                new SqlParam("@C", KDDbType.Binary, content),
            });
        }

        /// <summary>
        /// A value cell plus a formula cell that reads it, so the sheet holds a formula that
        /// ClearFormula could remove.
        /// </summary>
        private static byte[] FormulaContent()
        {
            var sheet = new SheetView { SheetName = "First" };
            sheet.GetCell(0, 0).Value = 1m;
            sheet.GetCell(1, 0).Formula = "A1*2";
            return TestDb.SheetContent(sheet);
        }

        /// <summary>
        /// Expected when the primary book's account table differs from the report's.
        /// </summary>
        private const string PrimaryMsg = "当前核算体系+核算组织关联主账簿的科目表与报表模板中的科目表不一致，是否清除报表模板中的取数公式？";
        /// <summary>
        /// Expected when, with no primary book, the first secondary book by number differs.
        /// </summary>
        private const string SecondaryMsg = "当前核算体系+核算组织关联副账簿的编码排序第一的科目表与报表模板中的科目表不一致，是否清除报表模板中的取数公式？";

        private static void Book(TestDb db, long id, string number, long acctSys, long org, string type, long table)
        {
            // In these tests book type '1' is the primary book and '2' a secondary one.
            db.Seed($"INSERT INTO T_BD_ACCOUNTBOOK (FBOOKID,FNUMBER,FACCTSYSTEMID,FACCOUNTORGID,FBOOKTYPE,FACCTTABLEID) VALUES ({id},'{number}',{acctSys},{org},'{type}',{table})");
        }

        [Fact]
        public void CheckUpSharedSampleWarnsWhenThePrimaryBookHasAnotherAccountTable()
        {
            using (var db = new TestDb())
            {
                // Only the create-style-3 report warns: R2 has style 1 and gets an empty answer
                // despite the same mismatch.
                Rpt(db, R1, "FCREATESTYLE,FACCTSYSTEMID,FORGID,FACCTTABLEID", "3,8801,8901,11");
                Rpt(db, R2, "FCREATESTYLE,FACCTSYSTEMID,FORGID,FACCTTABLEID", "1,8801,8901,11");
                // The primary book uses table 12 against the report's 11, so the warning fires
                // even though the secondary book matches.
                Book(db, 1, "B02", 8801, 8901, "1", 12);
                Book(db, 2, "B01", 8801, 8901, "2", 11);

                Assert.Equal(PrimaryMsg, Svc(db).CheckUpSharedSample(db.Ctx, Kds, R1));
                Assert.Equal(string.Empty, Svc(db).CheckUpSharedSample(db.Ctx, Kds, R2));
            }
        }

        [Fact]
        public void CheckUpSharedSampleComparesTheFirstSecondaryBookOnlyWithoutAPrimaryOne()
        {
            using (var db = new TestDb())
            {
                Rpt(db, R1, "FCREATESTYLE,FACCTSYSTEMID,FORGID,FACCTTABLEID", "3,8802,8902,11");
                Rpt(db, R2, "FCREATESTYLE,FACCTSYSTEMID,FORGID,FACCTTABLEID", "3,8803,8903,11");
                Rpt(db, R3, "FCREATESTYLE,FACCTSYSTEMID,FORGID,FACCTTABLEID", "3,8802,8902,0");
                // R1's keys have no primary book. By number B01 comes before B02, so B01's table
                // 13 is compared with 11 and fails.
                Book(db, 1, "B02", 8802, 8902, "2", 11);
                Book(db, 2, "B01", 8802, 8902, "2", 13);
                // R2's primary book matches 11, so its differing secondary book B00 does not
                // trigger a warning.
                Book(db, 3, "B03", 8803, 8903, "1", 11);
                Book(db, 4, "B00", 8803, 8903, "2", 14);

                Assert.Equal(SecondaryMsg, Svc(db).CheckUpSharedSample(db.Ctx, Kds, R1));
                Assert.Equal(string.Empty, Svc(db).CheckUpSharedSample(db.Ctx, Kds, R2));
                // R3 has table 0 and gets an empty answer, although its books differ.
                Assert.Equal(string.Empty, Svc(db).CheckUpSharedSample(db.Ctx, Kds, R3));
            }
        }

        [Fact]
        public void UpdateCreateStyleWritesAnyStyleButNone()
        {
            using (var db = new TestDb())
            {
                Rpt(db, R1, "FCREATESTYLE", "1");
                Rpt(db, R2, "FCREATESTYLE", "1");
                Svc(db).UpdateCreateStyle(db.Ctx, Kds, R1, 3);
                // Style 0 leaves the stored value untouched.
                Svc(db).UpdateCreateStyle(db.Ctx, Kds, R2, 0);
                Assert.Equal(3L, db.Scalar<long>($"SELECT FCREATESTYLE FROM T_KDS_RPT WHERE FRPTID='{R1}'"));
                Assert.Equal(1L, db.Scalar<long>($"SELECT FCREATESTYLE FROM T_KDS_RPT WHERE FRPTID='{R2}'"));
            }
        }

        [Fact]
        public void ClearFormulaEndsAtTheViewOnlyRefusalAndKeepsTheStoredFormulas()
        {
            using (var db = new TestDb())
            {
                byte[] content = FormulaContent();
                Rpt(db, R1, "FNUMBER,FNAME,FISSAMPLE,FRPTTYPE", "'T01','Template','1',0");
                Sheet(db, R1, S1, content);

                // The call fails before any write: the stored content is unchanged and no
                // operation log is written.
                var e = Assert.Throws<KDBusinessException>(() => Svc(db).ClearFormula(db.Ctx, Kds, R1));
                Assert.Contains("仅查询许可用户", e.Message);
                Assert.Equal(content, db.Scalar<byte[]>($"SELECT FRPTCONTENT FROM T_KDS_SHEET WHERE FSHEETID='{S1}'"));
                Assert.Equal(0L, db.Scalar<long>("SELECT COUNT(*) FROM T_BAS_OPERATELOG"));

                // Guid.Empty returns without throwing, so the empty-id case ends before the
                // refusal is reached.
                Svc(db).ClearFormula(db.Ctx, Kds, Guid.Empty);
            }
        }

        [Fact]
        public void UpdateStyleWritesStyleSheetContentAndModifier()
        {
            using (var db = new TestDb())
            {
                Rpt(db, R1, "FMODIFIERID,FRPTSTYLE", "0,X'01'");
                Rpt(db, R2, "FMODIFIERID,FRPTSTYLE", "0,X'01'");
                Sheet(db, R1, S1, new byte[] { 1 });
                Sheet(db, R2, S2, new byte[] { 1 });

                // The style bytes go to the report, each dictionary entry's bytes go to the sheet
                // with that id, and the modifier becomes the context user 100001.
                Assert.True(Svc(db).UpdateStyle(db.Ctx, Kds, R1.ToString(), new byte[] { 7, 8 }, new Dictionary<string, byte[]> { { S1.ToString(), new byte[] { 9 } } }));
                Assert.Equal(new byte[] { 7, 8 }, db.Scalar<byte[]>($"SELECT FRPTSTYLE FROM T_KDS_RPT WHERE FRPTID='{R1}'"));
                Assert.Equal(100001L, db.Scalar<long>($"SELECT FMODIFIERID FROM T_KDS_RPT WHERE FRPTID='{R1}'"));
                Assert.Equal(new byte[] { 9 }, db.Scalar<byte[]>($"SELECT FRPTCONTENT FROM T_KDS_SHEET WHERE FSHEETID='{S1}'"));

                // An empty style keeps the stored one but still stamps the modifier.
                Assert.True(Svc(db).UpdateStyle(db.Ctx, Kds, R2.ToString(), new byte[0], new Dictionary<string, byte[]> { { S2.ToString(), new byte[] { 5 } } }));
                Assert.Equal(new byte[] { 1 }, db.Scalar<byte[]>($"SELECT FRPTSTYLE FROM T_KDS_RPT WHERE FRPTID='{R2}'"));
                Assert.Equal(100001L, db.Scalar<long>($"SELECT FMODIFIERID FROM T_KDS_RPT WHERE FRPTID='{R2}'"));
                Assert.Equal(new byte[] { 5 }, db.Scalar<byte[]>($"SELECT FRPTCONTENT FROM T_KDS_SHEET WHERE FSHEETID='{S2}'"));
            }
        }

        [Fact]
        public void UpdateShowInformationWritesTheTextAndCountsTheReport()
        {
            using (var db = new TestDb())
            {
                Rpt(db, R1);
                Rpt(db, R2);
                // Returns the number of rows changed: 1 for R1 and 0 for the unknown R3. R2 keeps
                // its single-space default.
                Assert.Equal(1, Svc(db).UpdateShowInformation(db.Ctx, Kds, R1, "trial balance done"));
                Assert.Equal("trial balance done", db.Scalar<string>($"SELECT FSHOWINFO FROM T_KDS_RPT WHERE FRPTID='{R1}'"));
                Assert.Equal(" ", db.Scalar<string>($"SELECT FSHOWINFO FROM T_KDS_RPT WHERE FRPTID='{R2}'"));
                Assert.Equal(0, Svc(db).UpdateShowInformation(db.Ctx, Kds, R3, "none"));
            }
        }

        [Fact]
        public void DeleteSheetsInRelationRemovesTheRulesOfTheGivenSheets()
        {
            using (var db = new TestDb())
            {
                db.Seed($@"INSERT INTO T_KDS_RPTVERIFYFUNC (FID,FRPTID,FSHEETID,FCODE) VALUES (1,'{R1}','{S1}','V1');
                    INSERT INTO T_KDS_RPTVERIFYFUNC (FID,FRPTID,FSHEETID,FCODE) VALUES (2,'{R1}','{S2}','V2');
                    INSERT INTO T_KDS_RPTVERIFYFUNC (FID,FRPTID,FSHEETID,FCODE) VALUES (3,'{R1}','{S3}','V3')");
                Svc(db).DeleteSheetsInRelation(db.Ctx, Kds, new[] { S1, S2 });
                // Rules on S1 and S2 are removed, and only S3's rule is left.
                Assert.Equal("V3", db.Scalar<string>("SELECT group_concat(FCODE) FROM T_KDS_RPTVERIFYFUNC"));
            }
        }

        [Fact]
        public void DeletePageSettingRemovesOnlyThePrintInfoOfTheSheet()
        {
            using (var db = new TestDb())
            {
                db.Seed($@"INSERT INTO T_BAS_USERPARAMETER (FID,FKEY,FPARAMETEROBJID) VALUES ('1','KDS_PrintInfo','{S1}');
                    INSERT INTO T_BAS_USERPARAMETER (FID,FKEY,FPARAMETEROBJID) VALUES ('2','KDS_PrintInfo','{S2}');
                    INSERT INTO T_BAS_USERPARAMETER (FID,FKEY,FPARAMETEROBJID) VALUES ('3','Other','{S1}')");
                Svc(db).DeletePageSetting(db.Ctx, Kds, S1.ToString());
                // Only the row with key KDS_PrintInfo and object id S1 is removed. Row 3 shares
                // the object id but has another key. The subquery sorts the ids before they are
                // joined.
                Assert.Equal("2,3", db.Scalar<string>("SELECT group_concat(FID) FROM (SELECT FID FROM T_BAS_USERPARAMETER ORDER BY FID)"));
            }
        }

        private static void SeedAdjustEntries(TestDb db)
        {
            // R1's header has two entries and R2's header has one, so the test can see entries
            // removed through their header.
            db.Seed($@"INSERT INTO T_CR_ADJUSTENTRYINRPT (FID,FRPTID) VALUES (1,'{R1}');
                INSERT INTO T_CR_ADJUSTENTRYINRPT (FID,FRPTID) VALUES (2,'{R2}');
                INSERT INTO T_CR_ADJUSTENTRYINRPTENTRY (FENTRYID,FID) VALUES (11,1);
                INSERT INTO T_CR_ADJUSTENTRYINRPTENTRY (FENTRYID,FID) VALUES (12,1);
                INSERT INTO T_CR_ADJUSTENTRYINRPTENTRY (FENTRYID,FID) VALUES (21,2)");
        }

        [Fact]
        public void DeleteAdjustEntryInRptRemovesTheReportsEntriesAndHeaders()
        {
            using (var db = new TestDb())
            {
                SeedAdjustEntries(db);
                // R1's entries and its header are both removed, and R2's rows stay.
                Svc(db).DeleteAdjustEntryInRpt(db.Ctx, Kds, R1);
                Assert.Equal("2", db.Scalar<string>("SELECT group_concat(FID) FROM T_CR_ADJUSTENTRYINRPT"));
                Assert.Equal("21", db.Scalar<string>("SELECT group_concat(FENTRYID) FROM T_CR_ADJUSTENTRYINRPTENTRY"));
            }
        }

        [Fact]
        public void DeleteAdjustEntryInRptOnAnotherDatabaseTypeRemovesTheSameRows()
        {
            using (var db = new TestDb())
            {
                SeedAdjustEntries(db);
                // The same deletion is expected when the context reports Oracle as its database
                // type.
                db.Ctx.DatabaseType = DatabaseType.Oracle;
                Svc(db).DeleteAdjustEntryInRpt(db.Ctx, Kds, R1);
                Assert.Equal("2", db.Scalar<string>("SELECT group_concat(FID) FROM T_CR_ADJUSTENTRYINRPT"));
                Assert.Equal("21", db.Scalar<string>("SELECT group_concat(FENTRYID) FROM T_CR_ADJUSTENTRYINRPTENTRY"));
            }
        }

        private static EKDAttachment Attachment(Guid rptId, Guid fileId, string name, byte[] body)
        {
            // Size is taken from the body length. Dates and user ids are fixed so that stored
            // values can be compared.
            return new EKDAttachment
            {
                RptID = rptId, FileID = fileId, FileName = name, FileSize = body.Length, FileExtend = ".txt", FileDesc = "desc " + name, FileBody = body,
                CreatorID = 100001, CreateDate = new DateTime(2024, 5, 1, 9, 0, 0), ModifierID = 100001, ModifyDate = new DateTime(2024, 5, 1, 9, 0, 0),
            };
        }

        [Fact]
        public void AttachmentsAreSavedListedReadAndDeleted()
        {
            using (var db = new TestDb())
            {
                var info = ServiceFactory.GetKDSReportInfoService(db.Ctx);
                // Single and batch saves both return true, and the batch spans two reports.
                Assert.True(Svc(db).SaveReportAttachment(db.Ctx, Kds, Attachment(R1, F1, "a", new byte[] { 1, 2, 3 })));
                Assert.True(Svc(db).SaveReportAttachments(db.Ctx, Kds, new List<EKDAttachment>
                {
                    Attachment(R1, F2, "b", new byte[] { 4 }), Attachment(R2, F3, "c", new byte[] { 5 }),
                }));

                var rows = info.GetReportAttachment(db.Ctx, Kds, R1).OrderBy(r => r["FFileName"]).ToList();
                Assert.Equal(new[] { "a:3:.txt:desc a", "b:1:.txt:desc b" }, rows.Select(r => $"{r["FFileName"]}:{r["FFileSize"]}:{r["FFileExtend"]}:{r["FFileDesc"]}"));
                Assert.Equal(F1.ToString(), rows[0]["FFileID"]);
                Assert.Equal(new byte[] { 1, 2, 3 }, info.GetReportAttachmentBody(db.Ctx, Kds, F1));
                // The create date is stored as text in this form.
                Assert.Equal("2024-05-01 09:00:00", db.Scalar<string>($"SELECT FCREATEDATE FROM T_KDS_RPTATTACHMENT WHERE FFILEID='{F1}'"));

                // Deleting by file id removes one attachment. Deleting by report id then removes
                // the rest of R1's and leaves R2's.
                Svc(db).DeleteReportAttachment(db.Ctx, Kds, F2);
                Assert.Equal(F1.ToString(), Assert.Single(info.GetReportAttachment(db.Ctx, Kds, R1))["FFileID"]);
                Svc(db).DeleteReportAttachments(db.Ctx, Kds, R1);
                Assert.Empty(info.GetReportAttachment(db.Ctx, Kds, R1));
                Assert.Null(info.GetReportAttachmentBody(db.Ctx, Kds, F1));
                Assert.Single(info.GetReportAttachment(db.Ctx, Kds, R2));
            }
        }

        [Fact]
        public void SavingAnExistingAttachmentUpdatesItAndKeepsTheBodyWhenNoneIsGiven()
        {
            using (var db = new TestDb())
            {
                // An empty batch saves nothing and returns false.
                Assert.False(Svc(db).SaveReportAttachments(db.Ctx, Kds, new List<EKDAttachment>()));
                Svc(db).SaveReportAttachment(db.Ctx, Kds, Attachment(R1, F1, "a", new byte[] { 1, 2, 3 }));
                // Same file id as the saved attachment, but with a different report, name and
                // modifier and an empty body.
                var renamed = Attachment(R2, F1, "renamed", new byte[0]);
                renamed.ModifierID = 100002;
                Assert.True(Svc(db).SaveReportAttachment(db.Ctx, Kds, renamed));
                // The existing row is updated, not duplicated. Name and modifier change, the
                // report id stays R1, and the empty body keeps the stored bytes.
                Assert.Equal($"{R1}:renamed:100002", db.Scalar<string>("SELECT FRPTID || ':' || FFILENAME || ':' || FMODIFIERID FROM T_KDS_RPTATTACHMENT"));
                Assert.Equal(new byte[] { 1, 2, 3 }, db.Scalar<byte[]>("SELECT FFILEBODY FROM T_KDS_RPTATTACHMENT"));

                // A non-empty body replaces the stored one, still in a single row.
                Svc(db).SaveReportAttachment(db.Ctx, Kds, Attachment(R1, F1, "again", new byte[] { 9 }));
                Assert.Equal(new byte[] { 9 }, db.Scalar<byte[]>("SELECT FFILEBODY FROM T_KDS_RPTATTACHMENT"));
                Assert.Equal(1L, db.Scalar<long>("SELECT COUNT(*) FROM T_KDS_RPTATTACHMENT"));
            }
        }

        [Fact]
        public void OpenModeBlocksASecondUserUntilTheHolderLeaves()
        {
            using (var db = new TestDb())
            {
                // A second context on the same database acts as user 100002.
                var other = new Context { DBId = db.Ctx.DBId, UserId = 100002, UserName = "other" };
                var otherSvc = ServiceFactory.GetKDSReportUpdateService(other);

                // Returns 0 when the open is granted, and records the opener and mode.
                Assert.Equal(0L, Svc(db).UpdateOpenMode(db.Ctx, Kds, R1, 100001, 66));
                Assert.Equal("100001:B", db.Scalar<string>($"SELECT FOPENERID || ':' || FOPENMODE FROM T_KDS_RPTOPENMODERECORD WHERE FRPTID='{R1}'"));

                // While 100001 holds the record in mode 66, both the check and the update by
                // 100002 return the holder's id, and the update adds no second record.
                Assert.Equal(100001L, otherSvc.CheckOpenMode(other, Kds, R1, 100002, 66));
                Assert.Equal(100001L, otherSvc.UpdateOpenMode(other, Kds, R1, 100002, 66));
                Assert.Equal(1L, db.Scalar<long>("SELECT COUNT(*) FROM T_KDS_RPTOPENMODERECORD"));

                // Once the holder deletes its record, the check returns 0 and the table is empty.
                Svc(db).DeleteOpenMode(db.Ctx, Kds, R1, 100001);
                Assert.Equal(0L, otherSvc.CheckOpenMode(other, Kds, R1, 100002, 66));
                Assert.Equal(0L, db.Scalar<long>("SELECT COUNT(*) FROM T_KDS_RPTOPENMODERECORD"));
            }
        }

        [Fact]
        public void OpenModeIgnoresPreviewOtherModesAndTheUsersOwnRecord()
        {
            using (var db = new TestDb())
            {
                var other = new Context { DBId = db.Ctx.DBId, UserId = 100002, UserName = "other" };
                var otherSvc = ServiceFactory.GetKDSReportUpdateService(other);
                Svc(db).UpdateOpenMode(db.Ctx, Kds, R1, 100001, 66);

                // Opening again as the holder returns 0 and adds no duplicate record.
                Assert.Equal(0L, Svc(db).UpdateOpenMode(db.Ctx, Kds, R1, 100001, 66));
                Assert.Equal(0L, Svc(db).CheckOpenMode(db.Ctx, Kds, R1, 100001, 66));
                Assert.Equal(1L, db.Scalar<long>("SELECT COUNT(*) FROM T_KDS_RPTOPENMODERECORD"));
                // Another user is not blocked in mode 65 or 67, nor on a different report.
                Assert.Equal(0L, otherSvc.CheckOpenMode(other, Kds, R1, 100002, 65));
                Assert.Equal(0L, otherSvc.CheckOpenMode(other, Kds, R1, 100002, 67));
                Assert.Equal(0L, otherSvc.CheckOpenMode(other, Kds, R2, 100002, 66));

                // Deleting as a user who holds no record leaves the holder's record in place.
                Svc(db).DeleteOpenMode(db.Ctx, Kds, R1, 100002);
                Assert.Equal(1L, db.Scalar<long>("SELECT COUNT(*) FROM T_KDS_RPTOPENMODERECORD"));
            }
        }
    }
}
