/*
 * Exercises the report info service against a seeded test database. Each test inserts master data,
 * reports and sheets through the helpers below, calls one or more service reads, and checks the
 * returned entities, row dictionaries, tables or JSON. SeedMasterData supplies the account system,
 * organisation, currency and unit whose ids Rpt hard-codes, so any test that asserts names or
 * titles must call it first. Sheet content is built by Content, and the same bytes are compared
 * after loading. Each test owns its TestDb inside a using block, so tests share nothing but the
 * fixed GUID fields.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using FarPoint.Win.Spread;
using FarPoint.Win.Spread.Model;
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.JSON;
using Kingdee.BOS.KDSReportCommon.Enums;
using Kingdee.BOS.KDSReportEntity.Entity;
using Kingdee.BOS.Util;
using Xunit;

namespace KDSService.Tests
{
    /// <summary>Report loading, existence checks, lists, template lock and side data of the report info service.</summary>
    public class ReportInfoLoadTests
    {
        /// <summary>
        /// R ids are reports, T ids are templates (seeded with FISSAMPLE '1' where that matters)
        /// and S ids are sheets, so assertions can compare ids directly.
        /// </summary>
        private static readonly Guid R1 = new Guid("a1000000-0000-0000-0000-000000000001");
        private static readonly Guid R2 = new Guid("a1000000-0000-0000-0000-000000000002");
        private static readonly Guid R3 = new Guid("a1000000-0000-0000-0000-000000000003");
        private static readonly Guid T1 = new Guid("b1000000-0000-0000-0000-000000000001");
        private static readonly Guid T2 = new Guid("b1000000-0000-0000-0000-000000000002");
        private static readonly Guid S1 = new Guid("c1000000-0000-0000-0000-000000000001");
        private static readonly Guid S2 = new Guid("c1000000-0000-0000-0000-000000000002");
        private static readonly Guid S3 = new Guid("c1000000-0000-0000-0000-000000000003");

        /// <summary>
        /// Builds a new context on every access, so a test that sets CustomParams must keep its own
        /// copy in a local instead of reading Kds again.
        /// </summary>
        private static KDSContext Kds => new KDSContext { SubSystemName = "KDS" };

        private static IKDSReportInfoService Svc(TestDb db) => ServiceFactory.GetKDSReportInfoService(db.Ctx);

        private static void SeedMasterData(TestDb db)
        {
            // Names are seeded only under locale 2052, and the title and list assertions depend on
            // the service reading that locale. The currency number PRE001, not the code CNY, is
            // what appears in report titles.
            db.Seed(@"INSERT INTO T_ORG_ACCOUNTSYSTEM (FACCTSYSTEMID,FNUMBER) VALUES (7501,'AS01');
                INSERT INTO T_ORG_ACCOUNTSYSTEM_L (FPKID,FACCTSYSTEMID,FLOCALEID,FNAME) VALUES (1,7501,2052,'Main Books');
                INSERT INTO T_ORG_ORGANIZATIONS (FORGID,FNUMBER) VALUES (7601,'ORG01');
                INSERT INTO T_ORG_ORGANIZATIONS_L (FPKID,FORGID,FLOCALEID,FNAME) VALUES (1,7601,2052,'Head Office');
                INSERT INTO T_BD_CURRENCY (FCURRENCYID,FNUMBER,FCODE) VALUES (7701,'PRE001','CNY');
                INSERT INTO T_BD_CURRENCY_L (FPKID,FCURRENCYID,FLOCALEID,FNAME) VALUES (1,7701,2052,'Renminbi');
                INSERT INTO T_BD_AMOUNTUNIT (FID,FNUMBER) VALUES (7801,'U01');
                INSERT INTO T_BD_AMOUNTUNIT_L (FPKID,FID,FLOCALEID,FNAME) VALUES (1,7801,2052,'Yuan')");
        }

        /// <summary>A report of account system 7501, org 7601, currency 7701, unit 7801, monthly; cols/vals add the rest.</summary>
        private static void Rpt(TestDb db, Guid id, string cols, string vals)
        {
            // cols and vals are spliced in raw, so string values must carry their own quotes and
            // the two lists must have the same count. Cycle 4 is what the loaded report exposes as
            // enuCycle.Month.
            db.Seed($"INSERT INTO T_KDS_RPT (FRPTID,FACCTSYSTEMID,FORGID,FCURRENCYID,FCURRUNITID,FCYCLEID,{cols}) VALUES ('{id}',7501,7601,7701,7801,4,{vals})");
        }

        private static void Sheet(TestDb db, Guid rptId, Guid sheetId, int index, string name, byte[] content = null)
        {
            // Year 2024 and period 3 are fixed for every sheet. Content defaults to null, so
            // sheets can be seeded with no stored workbook.
            DBUtils.Execute(db.Ctx, @"INSERT INTO T_KDS_SHEET (FSHEETID,FRPTID,FINDEX,FSHEETNAME,FSHEETCURRID,FSHEETCURRUNIT,FSHEETYEAR,FSHEETPERIOD,FRPTCONTENT)
                VALUES (@S,@R,@I,@N,7701,7801,2024,3,@C)", new List<SqlParam>
            {
                new SqlParam("@S", KDDbType.String, sheetId.ToString()), new SqlParam("@R", KDDbType.String, rptId.ToString()),
                new SqlParam("@I", KDDbType.Int32, index), new SqlParam("@N", KDDbType.String, name), new SqlParam("@C", KDDbType.Binary, content),
            });
        }

        /// <summary>The zipped XML of a one-sheet workbook, as sheets are stored.</summary>
        private static byte[] Content(string sheetName, Action<SheetView> fill)
        {
            var sheet = new SheetView { SheetName = sheetName };
            fill(sheet);
            return TestDb.SheetContent(sheet);
        }

        private static byte[] BalanceContent()
        {
            // One text cell, one numeric cell with a tag and one formula cell. The expected
            // GetReportJSON output shows that the tag is dropped and that the formula cell has an
            // empty value.
            return Content("First", s =>
            {
                s.GetCell(0, 0).Value = "Cash";
                s.GetCell(0, 1).Value = 100.5m;
                s.GetCell(0, 1).Tag = "Item(1001,BAL)";
                s.GetCell(1, 1).Formula = "B1*2";
            });
        }

        [Fact]
        public void GetReportDetailLoadsReportSheetsInIndexOrderAndTitle()
        {
            using (var db = new TestDb())
            {
                SeedMasterData(db);
                byte[] content = BalanceContent();
                // Status 'C' is expected to map to FChecked true, and the create date string must
                // come back as the exact DateTime.
                Rpt(db, R1, "FNUMBER,FNAME,FRPTTYPE,FSAMPLEID,FRELATERPTID,FDOCUMENTSTATUS,FYEAR,FPERIOD,FCREATEDATE",
                    $"'R01','Balance',1,'{T1}','{R2}','C',2024,3,'2024-03-05 08:00:00'");
                // The sheets are inserted in reverse index order, so the name assertion proves
                // that the service sorts by FINDEX and not by insertion order.
                Sheet(db, R1, S3, 3, "LastEmptySheet");
                Sheet(db, R1, S2, 2, "Second");
                Sheet(db, R1, S1, 1, "First", content);

                var report = Svc(db).GetReportDetail(db.Ctx, Kds, R1);

                Assert.IsType<KDSEKDSReport>(report);
                Assert.Equal(R1, report.FRptID);
                Assert.Equal("R01", report.FNumber);
                Assert.Equal(T1, report.FSampleID);
                Assert.Equal(R2, report.FRelateRptID);
                Assert.True(report.FChecked);
                Assert.Equal(KDSEnums.enuCycle.Month, report.FCycleID);
                Assert.Equal(7601, report.FOrgId);
                Assert.Equal(new DateTime(2024, 3, 5, 8, 0, 0), report.FCreateDate);
                Assert.Equal(new[] { "First", "Second", "LastEmptySheet" }, report.Sheets.Select(s => s.FName));
                Assert.Equal(S1, report.Sheets[0].FSheetID);
                Assert.Equal(R1, report.Sheets[0].FRptID);
                Assert.Equal(content, report.Sheets[0].FRptContent);
                // Second and LastEmptySheet both have no content, yet only the sheet named
                // LastEmptySheet is hidden, so visibility follows the name.
                Assert.True(report.Sheets[1].FIsVisible);
                Assert.False(report.Sheets[2].FIsVisible);
                // The title joins the account system name, organisation name, number and name with
                // slashes. It then appends year, period and cycle, and ends with currency
                // number.name and unit name in parentheses: Main Books, Head Office, R01, Balance,
                // 2024, 3, PRE001, Renminbi, Yuan.
                Assert.Equal("报表/Main Books/Head Office/R01/Balance-2024年3期月报(PRE001.Renminbi-Yuan)", report.TitleInfo);

                // The list overload with false skips sheet content: the sheet still loads but its
                // content is empty rather than null, and the title matches the single-id load.
                var list = Svc(db).GetReportDetail(db.Ctx, Kds, new List<Guid> { R1 }, false);
                Assert.Equal(R1, Assert.Single(list).FRptID);
                Assert.Equal(report.TitleInfo, list[0].TitleInfo);
                Assert.Empty(list[0].Sheets[0].FRptContent);
                // An empty id list gives null, not an empty list.
                Assert.Null(Svc(db).GetReportDetail(db.Ctx, Kds, new List<Guid>()));
            }
        }

        [Fact]
        public void GetReportDetailOfUnknownReportIsLoggedAndThrown()
        {
            using (var db = new TestDb())
            {
                // The single-id overload throws for an unknown report and writes exactly one
                // operation log row named after the method. The list overload returns an empty
                // list instead.
                Assert.ThrowsAny<Exception>(() => Svc(db).GetReportDetail(db.Ctx, Kds, R3));
                Assert.Equal(1L, db.Scalar<long>("SELECT COUNT(*) FROM T_BAS_OPERATELOG WHERE FOPERATENAME='GetReportDetail'"));
                Assert.Empty(Svc(db).GetReportDetail(db.Ctx, Kds, new List<Guid> { R3 }));
            }
        }

        [Fact]
        public void SummaryReportCarriesItsScopeOrganisations()
        {
            using (var db = new TestDb())
            {
                SeedMasterData(db);
                // R1 with type 12 is the summary report. R2 has type 1 and also has a scope row,
                // so the null FMultOrg for R2 shows that the scope is not loaded for its type.
                Rpt(db, R1, "FNUMBER,FNAME,FRPTTYPE", "'R01','Sum',12");
                Rpt(db, R2, "FNUMBER,FNAME,FRPTTYPE", "'R02','Plain',1");
                Sheet(db, R1, S1, 1, "Sheet1");
                Sheet(db, R2, S2, 1, "Sheet1");
                db.Seed($@"INSERT INTO T_CR_SUMMARYSCOPEORG (FRPTID,FTYPE,FID) VALUES ('{R1}',0,10);
                    INSERT INTO T_CR_SUMMARYSCOPEORG (FRPTID,FTYPE,FID) VALUES ('{R1}',0,11);
                    INSERT INTO T_CR_SUMMARYSCOPEORG (FRPTID,FTYPE,FID) VALUES ('{R1}',1,20);
                    INSERT INTO T_CR_SUMMARYSCOPEORG (FRPTID,FTYPE,FID) VALUES ('{R2}',0,30)");

                // Returns the raw scope rows of one report. The test sorts them because no order
                // is asserted.
                var rows = Svc(db).GetSummaryRptOrg(db.Ctx, R1.ToString());
                Assert.Equal(new[] { "0:10", "0:11", "1:20" }, rows.Select(r => r["FTYPE"] + ":" + r["FID"]).OrderBy(s => s));

                var reports = Svc(db).GetReportDetail(db.Ctx, Kds, new List<Guid> { R1, R2 }).ToDictionary(r => r.FRptID);
                // Type 0 rows are comma-joined into FMultOrg as 10,11, and type 1 rows go into
                // FMultScope.
                Assert.Equal("10,11", reports[R1].FMultOrg);
                Assert.Equal("20", reports[R1].FMultScope);
                Assert.Null(reports[R2].FMultOrg);
            }
        }

        [Fact]
        public void GetReportJsonGivesTheSheetsAsTheWebClientReadsThem()
        {
            using (var db = new TestDb())
            {
                SeedMasterData(db);
                Rpt(db, R1, "FNUMBER,FNAME,FRPTTYPE", "'R01','Balance',1");
                Sheet(db, R1, S1, 1, "First", BalanceContent());
                // LastEmptySheet is left out of the JSON entirely: sheets holds one name and each
                // per-sheet array has a single entry.
                Sheet(db, R1, S2, 2, "LastEmptySheet");

                JSONObject panel = Svc(db).GetReportJSON(db.Ctx, Kds, R1);

                Assert.Equal("fkdspanel", panel["id"]);
                var spread = (JSONObject)Assert.Single((JSONArray)panel["items"]);
                Assert.Equal("kdspread", spread["xtype"]);
                var data = (JSONObject)spread["data"];
                Assert.Equal("[\"First\"]", data["sheets"].ToString());
                // Counts are the used extent of the workbook, as strings: cells in rows 0–1 and
                // columns 0–1 give 2 and 2.
                Assert.Equal("[\"2\"]", data["rowscount"].ToString());
                Assert.Equal("[\"2\"]", data["columnscount"].ToString());
                // Each cell is [row, column, value, formula] as strings. 100.5m prints as 100.5,
                // the formula cell has an empty value, and B1*2 appears without a leading equals
                // sign. The empty cell at row 1, column 0 is absent.
                Assert.Equal("[[[\"0\",\"0\",\"Cash\",\"\"],[\"0\",\"1\",\"100.5\",\"\"],[\"1\",\"1\",\"\",\"B1*2\"]]]", data["data"].ToString());
                // One row entry per sheet, carrying its index, with no items for this content.
                Assert.Equal("[{\"index\":\"0\",\"items\":[]}]", data["rows"].ToString());
            }
        }

        [Fact]
        public void GetEKDReportsGivesEachReportWithItsTitle()
        {
            using (var db = new TestDb())
            {
                SeedMasterData(db);
                // Seeded as a template, which switches the title to the template prefix without
                // the period and currency part.
                Rpt(db, T1, "FNUMBER,FNAME,FRPTTYPE,FISSAMPLE", "'T01','Template',1,'1'");
                Sheet(db, T1, S1, 1, "First", BalanceContent());

                // GetEKDReports comes from the common service and returns a pair: titles keyed by
                // id, and reports loaded with content keyed by id.
                var result = ServiceFactory.GetKDSCommonService(db.Ctx).GetEKDReports(db.Ctx, Kds, new[] { T1 });

                Assert.Equal("报表模板/Main Books/Head Office/T01/Template", result.Item1[T1]);
                Assert.True(result.Item2[T1].FIsSample);
                Assert.NotEmpty(result.Item2[T1].Sheets[0].FRptContent);
            }
        }

        [Fact]
        public void DuplicateChecksFindTheReportWithTheSameKeys()
        {
            using (var db = new TestDb())
            {
                // R1 is the KDS report the checks should find. R2 is a custom report with style
                // type 1 and no year or period.
                Rpt(db, R1, "FNUMBER,FRPTTYPE,FRPTSTYLETYPE,FYEAR,FPERIOD", "'R01',1,0,2024,3");
                Rpt(db, R2, "FNUMBER,FRPTTYPE,FRPTSTYLETYPE", "'C01',0,1");
                var report = new EKDReport
                {
                    FNumber = "R01", FRptType = KDSEnums.enuReportType.KDSRpt, FRptStyleType = KDSEnums.enuRptStyleType.ACC, FCycleID = KDSEnums.enuCycle.Month,
                    FAcctSystemId = 7501, FOrgId = 7601, FCurrencyID = 7701, FCurrUnitID = 7801, FYear = 2024, FPeriod = 3,
                };
                // Both checks match R1 while every key agrees.
                Assert.Equal(R1, Svc(db).CheckSingleExist(db.Ctx, Kds, report));
                Assert.Equal(R1, Svc(db).CheckSampleExist(db.Ctx, Kds, report));
                // Changing only the period makes CheckSingleExist miss while CheckSampleExist
                // still matches, so the sample check ignores the period. The organisation does
                // count, as the next step shows.
                report.FPeriod = 4;
                Assert.Equal(Guid.Empty, Svc(db).CheckSingleExist(db.Ctx, Kds, report));
                Assert.Equal(R1, Svc(db).CheckSampleExist(db.Ctx, Kds, report));
                report.FOrgId = 7602;
                Assert.Equal(Guid.Empty, Svc(db).CheckSampleExist(db.Ctx, Kds, report));

                // Custom reports are matched on number and currency unit: 7801 finds R2 and 7802
                // finds nothing.
                var custom = new EKDReport { FNumber = "C01", FRptType = KDSEnums.enuReportType.Custom, FRptStyleType = KDSEnums.enuRptStyleType.CUSTOMIZE, FCurrUnitID = 7801 };
                Assert.Equal(R2, Svc(db).CheckCustReportExist(db.Ctx, Kds, custom));
                custom.FCurrUnitID = 7802;
                Assert.Equal(Guid.Empty, Svc(db).CheckCustReportExist(db.Ctx, Kds, custom));
            }
        }

        [Fact]
        public void ExceptSelfLeavesTheReportItselfOutOfTheDuplicateChecks()
        {
            using (var db = new TestDb())
            {
                Rpt(db, R1, "FNUMBER,FRPTTYPE,FYEAR,FPERIOD", "'R01',1,2024,3");
                var report = new EKDReport
                {
                    FRptID = R1, FNumber = "R01", FRptType = KDSEnums.enuReportType.KDSRpt, FCycleID = KDSEnums.enuCycle.Month,
                    FAcctSystemId = 7501, FOrgId = 7601, FCurrencyID = 7701, FCurrUnitID = 7801, FYear = 2024, FPeriod = 3,
                };
                // Kept in a local because Kds builds a new context on each access, and the flag
                // would be lost otherwise.
                var kds = Kds;
                kds.CustomParams["ExceptSelf"] = true;
                // With ExceptSelf set, a stored match whose id equals the report's own FRptID is
                // excluded, so both checks return empty. With any other id, the same row is found
                // again.
                Assert.Equal(Guid.Empty, Svc(db).CheckSingleExist(db.Ctx, kds, report));
                Assert.Equal(Guid.Empty, Svc(db).CheckSampleExist(db.Ctx, kds, report));
                report.FRptID = R2;
                Assert.Equal(R1, Svc(db).CheckSingleExist(db.Ctx, kds, report));
                Assert.Equal(R1, Svc(db).CheckSampleExist(db.Ctx, kds, report));
            }
        }

        [Fact]
        public void CheckReportExistsByIdAndByNumber()
        {
            using (var db = new TestDb())
            {
                Rpt(db, R1, "FNUMBER,FRPTTYPE", "'R01',1");
                Assert.True(Svc(db).CheckReportExistsById(db.Ctx, Kds, R1));
                Assert.False(Svc(db).CheckReportExistsById(db.Ctx, Kds, R2));
                // The number lookup also filters by report type: R01 has type 1, so type 0 finds
                // nothing.
                Assert.Equal(R1, Svc(db).CheckReportExistsByNumber(db.Ctx, Kds, "R01", 1));
                Assert.Equal(Guid.Empty, Svc(db).CheckReportExistsByNumber(db.Ctx, Kds, "R01", 0));
            }
        }

        [Fact]
        public void CheckNewSampleExistFindsANewerTemplateForAnOpenReport()
        {
            using (var db = new TestDb())
            {
                // T1's modify time falls after R1 and R2 but before R3.
                Rpt(db, T1, "FNUMBER,FISSAMPLE,FMODIFYDATE", "'T01','1','2024-02-01 10:00:00'");
                Rpt(db, R1, "FNUMBER,FSAMPLEID,FDOCUMENTSTATUS,FMODIFYDATE", $"'R01','{T1}','A','2024-01-01 10:00:00'");
                Rpt(db, R2, "FNUMBER,FSAMPLEID,FDOCUMENTSTATUS,FMODIFYDATE", $"'R02','{T1}','C','2024-01-01 10:00:00'");
                Rpt(db, R3, "FNUMBER,FSAMPLEID,FDOCUMENTSTATUS,FMODIFYDATE", $"'R03','{T1}','A','2024-03-01 10:00:00'");
                // A newer template is reported only for an open report. R1 has status A and is
                // older than T1. R2 is older but has status C. R3 has status A but is newer.
                Assert.Equal(T1, Svc(db).CheckNewSampleExist(db.Ctx, Kds, R1));
                Assert.Equal(Guid.Empty, Svc(db).CheckNewSampleExist(db.Ctx, Kds, R2));
                Assert.Equal(Guid.Empty, Svc(db).CheckNewSampleExist(db.Ctx, Kds, R3));
            }
        }

        [Fact]
        public void SampleUsedTellsWhetherAReportNamesTheTemplate()
        {
            using (var db = new TestDb())
            {
                Rpt(db, T1, "FNUMBER,FISSAMPLE", "'T01','1'");
                Rpt(db, T2, "FNUMBER,FISSAMPLE", "'T02','1'");
                Rpt(db, R1, "FNUMBER,FSAMPLEID", $"'R01','{T1}'");
                Assert.True(Svc(db).SampleUsed(db.Ctx, Kds, T1));
                // The Guid and string overloads are checked to agree.
                Assert.True(Svc(db).SampleUsed(db.Ctx, Kds, T1.ToString()));
                Assert.False(Svc(db).SampleUsed(db.Ctx, Kds, T2));
                Assert.False(Svc(db).SampleUsed(db.Ctx, Kds, T2.ToString()));
            }
        }

        [Fact]
        public void GetSampleListListsTemplatesWithSheetsAndAKnownModifier()
        {
            using (var db = new TestDb())
            {
                // Only user 100001 exists, so T2's modifier 999 has no user row.
                db.Seed("INSERT INTO T_SEC_USER (FUSERID,FNAME) VALUES (100001,'tester')");
                Rpt(db, T1, "FNUMBER,FNAME,FISSAMPLE,FMODIFIERID", "'T01','Template','1',100001");
                Rpt(db, T2, "FNUMBER,FNAME,FISSAMPLE,FMODIFIERID", "'T02','No user','1',999");
                Rpt(db, R1, "FNUMBER,FNAME,FISSAMPLE,FMODIFIERID", "'R01','Report','0',100001");
                Rpt(db, R2, "FNUMBER,FNAME,FISSAMPLE,FMODIFIERID", "'T03','No sheet','1',100001");
                Sheet(db, T1, S1, 1, "A");
                Sheet(db, T1, S2, 2, "B");
                Sheet(db, T2, S3, 1, "A");
                Sheet(db, R1, Guid.NewGuid(), 1, "A");

                // Only T1 qualifies: T2 fails the user match, R1 is not a template, and T03 has no
                // sheets. T1 has two sheets but gives a single row, so sheets do not multiply the
                // list.
                var row = Assert.Single(Svc(db).GetSampleList(db.Ctx, Kds));
                Assert.Equal(T1.ToString(), row["FRptId"]);
                Assert.Equal("Template", row["FName"]);
            }
        }

        [Fact]
        public void GetSampleSheetListListsTemplateSheetsInOrderWithTheLastUser()
        {
            using (var db = new TestDb())
            {
                db.Seed("INSERT INTO T_SEC_USER (FUSERID,FNAME) VALUES (100001,'tester')");
                Rpt(db, T1, "FNUMBER,FNAME,FISSAMPLE,FLASTUSER", "'T01','Template','1',100001");
                // T2 has no FLASTUSER, yet its sheet row still appears with a null last user.
                // Unlike GetSampleList, a missing user here does not drop the row.
                Rpt(db, T2, "FNUMBER,FNAME,FISSAMPLE", "'T02','Other','1'");
                Rpt(db, R1, "FNUMBER,FNAME,FISSAMPLE", "'R01','Report','0'");
                // Sheets are inserted out of order. The expected result lists T1's sheets by index
                // before T2's sheet.
                Sheet(db, T2, S3, 1, "A");
                Sheet(db, T1, S2, 2, "B");
                Sheet(db, T1, S1, 1, "A");
                Sheet(db, R1, Guid.NewGuid(), 1, "A");

                var rows = Svc(db).GetSampleSheetList(db.Ctx, Kds);
                // R1's sheet is absent because R1 is not a template.
                Assert.Equal(new[] { S1.ToString(), S2.ToString(), S3.ToString() }, rows.Select(r => r["FSheetID"]));
                Assert.Equal("Template", rows[0]["FReportName"]);
                Assert.Equal("tester", rows[0]["FLastUser"]);
                Assert.Equal(new[] { "A", "B", "A" }, rows.Select(r => r["FSheetName"]));
                Assert.Null(rows[2]["FLastUser"]);
            }
        }

        [Fact]
        public void GetSheetDetailGivesTheSheetUnderItsReport()
        {
            using (var db = new TestDb())
            {
                // 5000 bytes that cycle through 0 to 255 by the byte cast.
                byte[] content = Enumerable.Range(0, 5000).Select(i => (byte)i).ToArray();
                Rpt(db, R1, "FNUMBER,FNAME,FRPTTYPE,FSAMPLEID,FDOCUMENTSTATUS", $"'R01','Balance',1,'{T1}','C'");
                Sheet(db, R1, S1, 1, "First");
                Sheet(db, R1, S2, 2, "Second", content);
                db.Seed($"UPDATE T_KDS_SHEET SET FSHEETSAMPLEID='{T1}'");

                // Loads the parent report's header fields plus the requested sheet only, without
                // its sibling S1.
                var report = Svc(db).GetSheetDetail(db.Ctx, Kds, S2);

                Assert.Equal("R01", report.FNumber);
                Assert.Equal("Balance", report.FName);
                Assert.Equal(KDSEnums.enuReportType.KDSRpt, report.FRptType);
                Assert.True(report.FChecked);
                var sheet = Assert.Single(report.Sheets);
                Assert.Equal(S2, sheet.FSheetID);
                Assert.Equal("Second", sheet.FName);
                Assert.Equal(2, sheet.FIndex);
                Assert.Equal(content, sheet.FRptContent);
                // An unknown sheet id gives null rather than an exception.
                Assert.Null(Svc(db).GetSheetDetail(db.Ctx, Kds, S3));
            }
        }

        [Fact]
        public void OrganisationListsFollowTheUserLanguageAndAccountSystems()
        {
            using (var db = new TestDb())
            {
                SeedMasterData(db);
                // AS02 has only a 1033 name, ORG03 is in no account-system entry, and ORG01 has
                // two entries under AS01.
                db.Seed(@"INSERT INTO T_ORG_ACCOUNTSYSTEM (FACCTSYSTEMID,FNUMBER) VALUES (7502,'AS02');
                    INSERT INTO T_ORG_ACCOUNTSYSTEM_L (FPKID,FACCTSYSTEMID,FLOCALEID,FNAME) VALUES (2,7502,1033,'English only');
                    INSERT INTO T_ORG_ORGANIZATIONS (FORGID,FNUMBER) VALUES (7602,'ORG02');
                    INSERT INTO T_ORG_ORGANIZATIONS_L (FPKID,FORGID,FLOCALEID,FNAME) VALUES (2,7602,2052,'Branch');
                    INSERT INTO T_ORG_ORGANIZATIONS (FORGID,FNUMBER) VALUES (7603,'ORG03');
                    INSERT INTO T_ORG_ORGANIZATIONS_L (FPKID,FORGID,FLOCALEID,FNAME) VALUES (3,7603,2052,'Outside');
                    INSERT INTO T_ORG_ACCTSYSENTRY (FENTRYID,FACCTSYSTEMID,FMAINORGID) VALUES (1,7501,7601);
                    INSERT INTO T_ORG_ACCTSYSENTRY (FENTRYID,FACCTSYSTEMID,FMAINORGID) VALUES (2,7501,7601);
                    INSERT INTO T_ORG_ACCTSYSENTRY (FENTRYID,FACCTSYSTEMID,FMAINORGID) VALUES (3,7502,7602)");

                // Only AS01, which has a 2052 name, is listed.
                var acct = Assert.Single(Svc(db).GetAccountSystemList(db.Ctx));
                Assert.Equal("Main Books", acct["FNAME"]);

                var orgs = Svc(db).GetOrganizationList(db.Ctx).OrderBy(o => Convert.ToInt64(o["FORGID"])).ToList();
                // ORG03 is absent because it has no entry. ORG02 appears with account system 7502
                // even though 7502 has no 2052 name.
                Assert.Equal(new[] { "7601:Head Office:7501", "7602:Branch:7502" }, orgs.Select(o => o["FORGID"] + ":" + o["FNAME"] + ":" + o["FACCTSYSTEMID"]));

                // The two AS01 entries can return ORG01 twice, hence Distinct. Ids come back as
                // long.
                Assert.Equal(new object[] { 7601L }, Svc(db).GetOrgIDByAcctSystemId(db.Ctx, 7501).Select(o => o["FORGID"]).Distinct());
                Assert.Equal(new object[] { 7602L }, Svc(db).GetOrgIDByAcctSystemId(db.Ctx, 7502).Select(o => o["FORGID"]));
                // An account system with no entries gives an empty list.
                Assert.Empty(Svc(db).GetOrgIDByAcctSystemId(db.Ctx, 7509));
            }
        }

        [Fact]
        public void TemplateLockPasswordIsKeptOnTheNewestTemplate()
        {
            using (var db = new TestDb())
            {
                // T1 names T2 as its source.
                Rpt(db, T1, "FNUMBER,FISSAMPLE,FSOURCEID", $"'T01','1','{T2}'");
                Rpt(db, T2, "FNUMBER,FISSAMPLE", "'T02','1'");

                // Setting the password on T1 writes to its source T2: the password goes into
                // FLOCKPWD and the salt into FMEMO. T1 keeps its single-space default.
                Assert.True(Svc(db).SetSampleLockPwd(db.Ctx, Kds, T1.ToString(), "secret", "salt1"));
                Assert.Equal("secret,salt1", db.Scalar<string>($"SELECT FLOCKPWD || ',' || FMEMO FROM T_KDS_RPT WHERE FRPTID='{T2}'"));
                Assert.Equal(" ", db.Scalar<string>($"SELECT FLOCKPWD FROM T_KDS_RPT WHERE FRPTID='{T1}'"));
                // Reading through either template returns the source's password and salt joined by
                // a comma.
                Assert.Equal("secret,salt1", Svc(db).GetSampleLockPwd(db.Ctx, Kds, T1.ToString()));
                Assert.Equal("secret,salt1", Svc(db).GetSampleLockPwd(db.Ctx, Kds, T2.ToString()));

                // An unknown id writes nothing and returns false, and reading it gives an empty
                // string.
                Assert.False(Svc(db).SetSampleLockPwd(db.Ctx, Kds, R3.ToString(), "x", "y"));
                Assert.Equal(string.Empty, Svc(db).GetSampleLockPwd(db.Ctx, Kds, R3.ToString()));
            }
        }

        [Fact]
        public void AuditInfoGivesAuditorCreatorAndFormSettings()
        {
            using (var db = new TestDb())
            {
                // Only the auditor has a user row. The creator's name is never asserted.
                db.Seed(@"INSERT INTO T_SEC_USER (FUSERID,FNAME) VALUES (100002,'auditor');
                    INSERT INTO T_BAS_BILLGLOBALPARAMETER (FFORMID,FSAMEPERSONUNAUDIT,FISSAMEDELMAKER,FISNOTSAMEAUDITORMAKER) VALUES ('KDS_Rpt','1','0','1')");
                Rpt(db, R1, "FNUMBER,FCREATORID,FAUDITORID", "'R01',100001,100002");
                Rpt(db, R2, "FNUMBER,FCREATORID", "'R02',100001");

                Assert.Equal("auditor", Svc(db).GetAuditorByRptId(db.Ctx, Kds, R1.ToString()));
                // A report with no auditor gives an empty string, not null.
                Assert.Equal(string.Empty, Svc(db).GetAuditorByRptId(db.Ctx, Kds, R2.ToString()));

                var info = Svc(db).GetRptInfo(db.Ctx, Kds, R1.ToString());
                // GetRptInfo returns the ids as long, under keys without the F prefix.
                Assert.Equal(100001L, info["CREATORID"]);
                Assert.Equal(100002L, info["AUDITORID"]);

                var permission = Svc(db).GetOwnerPermission(db.Ctx, Kds, "KDS_Rpt");
                // Flags stored as '1' or '0' come back as booleans. ISSAMEMODIFYMAKER is not
                // seeded yet reads false, and an unknown form id gives an empty dictionary.
                Assert.True(permission["SAMEPERSONUNAUDIT"]);
                Assert.False(permission["ISSAMEDELMAKER"]);
                Assert.True(permission["ISNOTSAMEAUDITORMAKER"]);
                Assert.False(permission["ISSAMEMODIFYMAKER"]);
                Assert.Empty(Svc(db).GetOwnerPermission(db.Ctx, Kds, "Other"));
            }
        }

        [Fact]
        public void ShowInformationAndAttachmentsAreReadPerReport()
        {
            using (var db = new TestDb())
            {
                Rpt(db, R1, "FNUMBER,FSHOWINFO", "'R01','Read me'");
                var file = Guid.NewGuid();
                DBUtils.Execute(db.Ctx, "INSERT INTO T_KDS_RPTATTACHMENT (FFILEID,FRPTID,FFILENAME,FFILESIZE,FFILEEXTEND,FFILEDESC,FFILEBODY) VALUES (@F,@R,'notes',3,'.txt','d',@B)",
                    new List<SqlParam> { new SqlParam("@F", KDDbType.String, file.ToString()), new SqlParam("@R", KDDbType.String, R1.ToString()), new SqlParam("@B", KDDbType.Binary, new byte[] { 1, 2, 3 }) });

                Assert.Equal("Read me", Svc(db).GetReprotShowInformation(db.Ctx, Kds, R1));
                var attachment = Assert.Single(Svc(db).GetReportAttachment(db.Ctx, Kds, R1));
                Assert.Equal("notes", attachment["FFileName"]);
                // List rows leave the body out. The body is read separately by file id, and an
                // unknown id gives null.
                Assert.False(attachment.Contains("FFileBody"));
                Assert.Empty(Svc(db).GetReportAttachment(db.Ctx, Kds, R2));
                Assert.Equal(new byte[] { 1, 2, 3 }, Svc(db).GetReportAttachmentBody(db.Ctx, Kds, file));
                Assert.Null(Svc(db).GetReportAttachmentBody(db.Ctx, Kds, Guid.NewGuid()));
            }
        }

        [Fact]
        public void VerificationRulesAreReadPerReportNodeAndSheetCode()
        {
            using (var db = new TestDb())
            {
                // R1 has two rules on sheet S1 at different control nodes. R2's rule reuses code
                // V1 so that filtering by report shows.
                db.Seed($@"INSERT INTO T_KDS_RPTVERIFYFUNC (FID,FRPTID,FSHEETID,FCODE,FNAME,FFORMULA,FCONTROLNODE,FCONTROLSTRENGTH) VALUES (1,'{R1}','{S1}','V1','Balance','A1=B1','SAVE','1');
                    INSERT INTO T_KDS_RPTVERIFYFUNC (FID,FRPTID,FSHEETID,FCODE,FNAME,FFORMULA,FCONTROLNODE,FCONTROLSTRENGTH) VALUES (2,'{R1}','{S1}','V2','Total','A2=B2','AUDIT','2');
                    INSERT INTO T_KDS_RPTVERIFYFUNC (FID,FRPTID,FSHEETID,FCODE,FNAME,FFORMULA,FCONTROLNODE,FCONTROLSTRENGTH) VALUES (3,'{R2}','{S2}','V1','Other','A1=0','SAVE','1')");

                var all = Svc(db).GetReportVerification(db.Ctx, Kds, R1);
                Assert.Equal(new[] { "V1", "V2" }, all.Rows.Cast<DataRow>().Select(r => r["FCode"].ToString()).OrderBy(c => c));
                // The string overload with a node keeps only that node's rules, while the Guid
                // overload returned all of the report's rules.
                var onSave = Svc(db).GetReportVerification(db.Ctx, Kds, R1.ToString(), "SAVE");
                Assert.Equal("A1=B1", Assert.Single(onSave.Rows.Cast<DataRow>())["FFORMULA"]);

                // The code check needs report, sheet and code to match together.
                Assert.True(Svc(db).CheckSheetVerificationCode(db.Ctx, Kds, R1, S1, "V2"));
                Assert.False(Svc(db).CheckSheetVerificationCode(db.Ctx, Kds, R1, S2, "V2"));
                Assert.False(Svc(db).CheckSheetVerificationCode(db.Ctx, Kds, R1, S1, "V3"));
            }
        }

        private static void SeedRelations(TestDb db, Guid templateId)
        {
            // Relations 11 and 12 are enabled (status A) and 13 is forbidden (B). Relation 11 has
            // names in both locales, 12 only in 2052, and 13 none.
            db.Seed($@"INSERT INTO T_KDS_ITEMRELATIONALLOCATE (FID,FTEMPLATEID) VALUES (1,'{templateId}');
                INSERT INTO T_KDS_ITEMRELAALLOCATEENTRY (FENTRYID,FID,FRELATIONID,FCONTROLNODE,FCONTROLSTRENGTH) VALUES (1,1,11,'SAVE','1');
                INSERT INTO T_KDS_ITEMRELAALLOCATEENTRY (FENTRYID,FID,FRELATIONID,FCONTROLNODE,FCONTROLSTRENGTH) VALUES (2,1,12,'AUDIT','2');
                INSERT INTO T_KDS_ITEMRELAALLOCATEENTRY (FENTRYID,FID,FRELATIONID,FCONTROLNODE,FCONTROLSTRENGTH) VALUES (3,1,13,'SAVE','1');
                INSERT INTO T_KDS_RPTITEMRELATION (FRELATIONID,FNUMBER,FLEXPRESS,FREXPRESS,FRELATIONOPERATOR,FFORBIDSTATUS) VALUES (11,'IR01','A','B','=','A');
                INSERT INTO T_KDS_RPTITEMRELATION (FRELATIONID,FNUMBER,FLEXPRESS,FREXPRESS,FRELATIONOPERATOR,FFORBIDSTATUS) VALUES (12,'IR02','C','D','>','A');
                INSERT INTO T_KDS_RPTITEMRELATION (FRELATIONID,FNUMBER,FLEXPRESS,FREXPRESS,FRELATIONOPERATOR,FFORBIDSTATUS) VALUES (13,'IR03','E','F','<','B');
                INSERT INTO T_KDS_RPTITEMRELATION_L (FPKID,FRELATIONID,FLOCALEID,FNAME) VALUES (1,11,2052,'关系一');
                INSERT INTO T_KDS_RPTITEMRELATION_L (FPKID,FRELATIONID,FLOCALEID,FNAME) VALUES (2,11,1033,'Relation one');
                INSERT INTO T_KDS_RPTITEMRELATION_L (FPKID,FRELATIONID,FLOCALEID,FNAME) VALUES (3,12,2052,'关系二')");
        }

        [Fact]
        public void GetReportItemRelationsReadsTheRelationsAllocatedToTheReportTemplate()
        {
            using (var db = new TestDb())
            {
                Rpt(db, T1, "FNUMBER,FISSAMPLE", "'T01','1'");
                Rpt(db, R1, "FNUMBER,FSAMPLEID", $"'R01','{T1}'");
                SeedRelations(db, T1);

                // Relations are found through R1's template and keyed by number for lookup.
                var rows = Svc(db).GetReportItemRelations(db.Ctx, Kds, R1).Rows.Cast<DataRow>().ToDictionary(r => r["FNUMBER"].ToString());
                Assert.Contains("IR01", rows.Keys);
                Assert.Contains("IR02", rows.Keys);
                // IR03 is left out because it is forbidden.
                Assert.DoesNotContain("IR03", rows.Keys);
                // The 2052 name wins over the 1033 one.
                Assert.Equal("关系一", rows["IR01"]["FNAME"]);
                Assert.Equal("2", rows["IR02"]["FCONTROLSTRENGTH"]);
                // An unknown report gives an empty table, not null.
                Assert.Empty(Svc(db).GetReportItemRelations(db.Ctx, Kds, R2).Rows);
            }
        }

        [Fact]
        public void GetReportItemRelationFollowsACreateStyle5TemplateToItsSourceAndSkipsForbidden()
        {
            using (var db = new TestDb())
            {
                Rpt(db, T2, "FNUMBER,FISSAMPLE", "'T02','1'");
                // T1 has create style 5 and source T2, and only T2 carries the allocation.
                Rpt(db, T1, "FNUMBER,FISSAMPLE,FCREATESTYLE,FSOURCEID", $"'T01','1',5,'{T2}'");
                Rpt(db, R1, "FNUMBER,FSAMPLEID", $"'R01','{T1}'");
                SeedRelations(db, T2);

                // The singular method filters by control node: SAVE gives IR01 alone because IR03
                // is forbidden, and AUDIT gives IR02.
                var onSave = Svc(db).GetReportItemRelation(db.Ctx, Kds, R1.ToString(), "SAVE").Rows.Cast<DataRow>().ToList();
                Assert.Equal("IR01", Assert.Single(onSave)["FNUMBER"]);
                Assert.Equal("关系一", onSave[0]["FNAME"]);
                Assert.Equal("IR02", Assert.Single(Svc(db).GetReportItemRelation(db.Ctx, Kds, R1.ToString(), "AUDIT").Rows.Cast<DataRow>())["FNUMBER"]);
            }
        }
    }
}
