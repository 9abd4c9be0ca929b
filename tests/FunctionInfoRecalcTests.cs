/*
 * Tests of the function info service against a fresh TestDb per test, using one shared set of
 * reference rows. Each test inserts reports and sheets through Report and item amounts through
 * Data, then calls the service. It checks recalculated cell values, function results, compute-task
 * output, or the verification XML together with the FVERIFYRESULT column of the report row. Sheet,
 * Balance and Formulas build the stored sheet contents. VerifyReport, InRule and ItemRule set up
 * the reports and rules that the verification tests check.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Remoting.Messaging;
using System.Xml.Linq;
using FarPoint.Win.Spread;
using FarPoint.Win.Spread.Model;
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.KDSReportCommon.Enums;
using Kingdee.BOS.KDSReportEntity.Entity;
using Kingdee.BOS.KDSReportEntity.Model;
using Kingdee.BOS.Util;
using Xunit;

namespace KDSService.Tests
{
    /// <summary>Function values, recalculation and relation verification of the function info service.</summary>
    public class FunctionInfoRecalcTests
    {
        /// <summary>
        /// Keys of the seeded reference rows. NewDb, Report and Data all write these same values,
        /// so reports, sheets and item amounts match on account system, organisation, currency,
        /// unit and policy.
        /// </summary>
        private const long AcctSys = 8461, Org = 8462, Cur = 8463, Unit = 8464, Policy = 8465, ItemA = 8471, ItemB = 8472, ItemC = 8473, Bal = 8481;

        /// <summary>
        /// Resolves the service for the database's context; tests call this on each use instead of
        /// keeping one instance.
        /// </summary>
        private static IKDSFunctionInfoService Svc(TestDb db) => ServiceFactory.GetKDSFunctionInfoService(db.Ctx);

        /// <summary>
        /// A new context per call, so CustomParams set on one (as the first test does) stay local
        /// to that call.
        /// </summary>
        private static KDSContext Kds() => new KDSContext { SubSystemName = "KDS" };

        private static TestDb NewDb()
        {
            var db = new TestDb();
            // The account system is flagged default with '1'; the first test expects it to be
            // filled into an empty report property. The three report items and the BAL data type
            // are what the sheet tags, functions and rules refer to by number.
            db.Seed($@"INSERT INTO T_ORG_ACCOUNTSYSTEM (FACCTSYSTEMID,FNUMBER,FISDEFAULT) VALUES ({AcctSys},'AS84','1');
                INSERT INTO T_ORG_ORGANIZATIONS (FORGID,FNUMBER) VALUES ({Org},'ORG84');
                INSERT INTO T_BD_CURRENCY (FCURRENCYID,FNUMBER) VALUES ({Cur},'CNY84');
                INSERT INTO T_BD_AMOUNTUNIT (FID,FNUMBER) VALUES ({Unit},'U84');
                INSERT INTO T_BD_RPTITEM (FITEMID,FNUMBER) VALUES ({ItemA},'A01');
                INSERT INTO T_BD_RPTITEM (FITEMID,FNUMBER) VALUES ({ItemB},'A02');
                INSERT INTO T_BD_RPTITEM (FITEMID,FNUMBER) VALUES ({ItemC},'A03');
                INSERT INTO T_BD_RPTITEMDATATYPE (FDATATYPEID,FNUMBER) VALUES ({Bal},'BAL')");
            return db;
        }

        /// <summary>A zipped one-sheet workbook; cells are given as row, column, tag, value.</summary>
        private static byte[] Sheet(params object[] cells) => ReportInfoItemDataTests.Sheet("S", null, cells);

        /// <summary>B1 = item A01 (100), B2 = item A02 (250), B3 = 350 (a plain cell).</summary>
        private static byte[] Balance() => Sheet(0, 1, "Item(A01,BAL)", 100m, 1, 1, "Item(A02,BAL)", 250m, 2, 1, null, 350m);

        /// <summary>Catalogue function FSUM84(year, period): the amounts of A01 and A02.</summary>
        private static readonly string Fsum = $@"INSERT INTO T_CR_CUSTOMFUNCTION (FID,FNUMBER,FGROUPNUMBER) VALUES (8491,'FSUM84','G1');
            INSERT INTO T_CR_FUNCTIONPARAM (FID,FSEQ,FPARAMETERID) VALUES (8491,1,3); INSERT INTO T_CR_FUNCTIONPARAM (FID,FSEQ,FPARAMETERID) VALUES (8491,2,4);
            INSERT INTO T_CR_FUNCTIONDATASETTING (FID,FITEMID,FITEMDATATYPE) VALUES (8491,{ItemA},{Bal}); INSERT INTO T_CR_FUNCTIONDATASETTING (FID,FITEMID,FITEMDATATYPE) VALUES (8491,{ItemB},{Bal});";

        /// <summary>Balance() with formulas given as row, column, formula.</summary>
        private static byte[] Formulas(params object[] cells)
        {
            // Starts from the Balance content, so B1, B2 and B3 already hold 100, 250 and 350
            // before any formula is set.
            var sheet = new EKDSheet { FRptContent = Balance() };
            var model = sheet.GetDefaultDataModel();
            // Arguments come in triplets of row, column and formula text; a count that is not a
            // multiple of three runs past the array end.
            for (int i = 0; i < cells.Length; i += 3)
            {
                model.SetFormula((int)cells[i], (int)cells[i + 1], (string)cells[i + 2]);
            }
            // The edited model is set back onto the sheet before FRptContent is read; the returned
            // bytes are what Report stores.
            sheet.SetDefaultDataModel(model);
            return sheet.FRptContent;
        }

        /// <summary>
        /// Plain report: create style 0 and an empty sample id, so it is linked to no template.
        /// </summary>
        private static Guid Report(TestDb db, int rptType, int styleType, params byte[][] sheets) => Report(db, rptType, styleType, 0, Guid.Empty, sheets);

        private static Guid Report(TestDb db, int rptType, int styleType, int createStyle, Guid sampleId, params byte[][] sheets)
        {
            var id = Guid.NewGuid();
            // Every report is fixed at cycle 4, year 2024, period 3. These match the defaults of
            // Data, so stored amounts apply to these reports unless a test overrides a key.
            DBUtils.Execute(db.Ctx, $@"INSERT INTO T_KDS_RPT (FRPTID,FNUMBER,FNAME,FRPTTYPE,FRPTSTYLETYPE,FCREATESTYLE,FSAMPLEID,FCYCLEID,FACCTSYSTEMID,FORGID,FCURRENCYID,FCURRUNITID,FYEAR,FPERIOD,FPOLICYID)
                VALUES (@ID,'R84','R84',@T,@ST,@CS,@SA,4,{AcctSys},{Org},{Cur},{Unit},2024,3,{Policy})", new List<SqlParam>
            {
                new SqlParam("@ID", KDDbType.String, id.ToString()), new SqlParam("@T", KDDbType.Int32, rptType), new SqlParam("@ST", KDDbType.Int32, styleType),
                new SqlParam("@CS", KDDbType.Int32, createStyle), new SqlParam("@SA", KDDbType.String, sampleId.ToString()),
            });
            // Sheets are stored in argument order as index i and named "Sheet" + i; the
            // compute-task test uses those names as keys.
            for (int i = 0; i < sheets.Length; i++)
            {
                DBUtils.Execute(db.Ctx, $@"INSERT INTO T_KDS_SHEET (FSHEETID,FRPTID,FSHEETNAME,FRPTCONTENT,FINDEX,FSHEETYEAR,FSHEETPERIOD,FSHEETCYCLEID,FSHEETCURRID,FSHEETCURRUNIT)
                    VALUES (@S,@ID,@N,@C,@I,2024,3,4,{Cur},{Unit})", new List<SqlParam>
                {
                    new SqlParam("@S", KDDbType.String, Guid.NewGuid().ToString()), new SqlParam("@ID", KDDbType.String, id.ToString()),
                    new SqlParam("@N", KDDbType.String, "Sheet" + i), new SqlParam("@C", KDDbType.Binary, sheets[i]), new SqlParam("@I", KDDbType.Int32, i),
                });
            }
            return id;
        }

        /// <summary>A stored item amount of the report keys (2024/3 unless given).</summary>
        private static string Data(long id, long item, decimal amount, int rptType = 10, string formulaType = "0", long org = Org, int period = 3)
        {
            // Defaults match the keys of a type-10 report for 2024/3. Overriding org or period
            // produces rows that the same report should not pick up; overriding rptType and
            // formulaType matches other report kinds.
            return $@"INSERT INTO T_KDS_RPTITEMDATA (FITEMDATAID,FRPTTYPE,FCYCLEID,FACCTSYSTEMID,FORGID,FPOLICYID,FCURRENCYID,FCURRUNITID,FYEAR,FPERIOD,FRPTITEMID,FITEMDATATYPEID,FAMOUNT,FITEMFORMULATYPE)
                VALUES ({id},{rptType},4,{AcctSys},{org},{Policy},{Cur},{Unit},2024,{period},{item},{Bal},{amount},'{formulaType}');";
        }

        private static decimal Cell(EKDSheet sheet, int row, int column)
        {
            // Reads the cell value as a decimal; Convert.ToDecimal turns a null value into 0.
            return Convert.ToDecimal(sheet.GetDefaultDataModel().Sheet.GetCell(row, column).Value);
        }

        private static string Node(string xml, string path)
        {
            // Expects Root > Report > path > IsSuccess. A missing path element gives null, while a
            // missing Report element throws.
            var node = XDocument.Parse(xml).Root.Element("Report").Element(path);
            return node == null ? null : node.Element("IsSuccess").Value;
        }

        /// <summary>
        /// Read after verification: the tests expect "0" while untouched, "1" after a failing
        /// verification and "2" after a passing one.
        /// </summary>
        private static string Result(TestDb db, Guid id) => db.Scalar<string>($"SELECT FVERIFYRESULT FROM T_KDS_RPT WHERE FRPTID='{id}'");

        /// <summary>A catalogue function sums its items for the year and period given, for the organisation of the report property the client sets; unset parts of that property are filled in.</summary>
        [Fact]
        public void QueryFunctionInfoSumsTheCustomFunctionForTheReportProperty()
        {
            using (var db = NewDb())
            {
                // Rows 1 and 2 are the expected inputs, giving 100 + 250 = 350. Row 3
                // (organisation 8499) and row 4 (period 4) must be ignored. The account book ties
                // the account system to the organisation and supplies the expected default book
                // number.
                db.Seed(Fsum + $@"INSERT INTO T_BD_ACCOUNTBOOK (FBOOKID,FNUMBER,FACCTSYSTEMID,FACCOUNTORGID) VALUES (8466,'BK84',{AcctSys},{Org});"
                    + Data(1, ItemA, 100m) + Data(2, ItemB, 250m) + Data(3, ItemA, 1000m, org: 8499) + Data(4, ItemA, 7m, period: 4));
                // The report property carries no organisation; the test expects it to be filled
                // from this current organisation.
                db.Ctx.CurrentOrganizationInfo.ID = Org;
                var property = new ReportProperty();
                var kds = Kds();
                kds.CustomParams["ReportProperty"] = property;

                // Two arguments, year and period, match the two parameters seeded for FSUM84; the
                // answer is a string and is parsed.
                Assert.Equal(350m, decimal.Parse(Svc(db).QueryFunctionInfo(db.Ctx, kds, "FSUM84", 2, new[] { "2024", "3" })));
                Assert.Equal(Org, property.OrgId);
                Assert.Equal(AcctSys, property.AcctSystemId);
                Assert.Equal("BK84", property.DefaultAcctBookNumber);
            }
        }

        /// <summary>A function the catalogue lacks answers "0"; a call with another argument count than the function's is refused.</summary>
        [Fact]
        public void QueryFunctionInfoOfUnknownFunctionIsZeroAndWrongArgumentCountIsRefused()
        {
            using (var db = NewDb())
            {
                // FONE84 has a single parameter row, so the later call with two arguments does not
                // match it.
                db.Seed("INSERT INTO T_CR_CUSTOMFUNCTION (FID,FNUMBER) VALUES (8492,'FONE84'); INSERT INTO T_CR_FUNCTIONPARAM (FID,FSEQ,FPARAMETERID) VALUES (8492,1,3)");

                Assert.Equal("0", Svc(db).QueryFunctionInfo(db.Ctx, Kds(), "NOSUCH84", 1, new[] { "x" }));
                // The refusal is a KDException whose message names the function.
                var e = Assert.Throws<KDException>(() => Svc(db).QueryFunctionInfo(db.Ctx, Kds(), "FONE84", 2, new[] { "2024", "3" }));
                Assert.Contains("FONE84", e.Message);
            }
        }

        /// <summary>Formula_KDS recalculates through the item formulas: item cells take the stored item amounts, for one sheet or the whole report.</summary>
        [Fact]
        public void ItemFormulaRecalculationTakesTheStoredItemAmounts()
        {
            using (var db = NewDb())
            {
                // Two sheets: Balance, and a second sheet whose A1 holds item A03 at 0.
                var id = Report(db, 10, 0, Balance(), Sheet(0, 0, "Item(A03,BAL)", 0m));
                // The period-4 amount of A01 (9) must not replace the period-3 amount of 40.
                db.Seed(Data(1, ItemA, 40m) + Data(2, ItemB, 60m) + Data(3, ItemC, 70m) + Data(4, ItemA, 9m, period: 4));

                var sheet = Svc(db).RecalculateSheet(db.Ctx, Kds(), KDSRecalcType.Formula_KDS, id.ToString(), 0);
                Assert.True(sheet.SheetRecalulateResult.Scucess);
                // Item cells B1 and B2 take 40 and 60; B3 has no item tag and keeps its stored
                // 350.
                Assert.Equal(new[] { 40m, 60m, 350m }, new[] { Cell(sheet, 0, 1), Cell(sheet, 1, 1), Cell(sheet, 2, 1) });

                var report = Svc(db).RecalculateReport(db.Ctx, Kds(), KDSRecalcType.Formula_KDS, id.ToString());
                Assert.All(report.Sheets, s => Assert.True(s.SheetRecalulateResult.Scucess));
                Assert.Equal(40m, Cell(report.Sheets[0], 0, 1));
                // The second sheet's A1 takes the stored A03 amount of 70 when the whole report is
                // recalculated.
                Assert.Equal(70m, Cell(report.Sheets[1], 0, 0));
            }
        }

        /// <summary>Any other type, and an EDW template whatever the type asked, recalculates through the report formulas, stamping the begin time: formula cells are computed (catalogue functions for the report's organisation, references to the sheet's cells, a formula cell computed before the cell referring to it), item cells are left to them.</summary>
        [Fact]
        public void OtherTypesAndEdwTemplatesRecalculateThroughTheReportFormulas()
        {
            using (var db = NewDb())
            {
                // C1 = B4/(2*B1-100) and B4 = FSUM84(2024,3)+B3-1. C1 refers to B4, which sits on
                // a later row, so B4 must be computed first.
                var formulas = Formulas(0, 2, "B4/(2*B1-100)", 3, 1, "FSUM84(2024,3)+B3-1");
                var id = Report(db, 10, 0, formulas);
                // Same sheet content, but with the EDW template type and EDW create style.
                var edw = Report(db, (int)KDSEnums.enuReportType.FormTemplateEDW, 0, (int)KDSEnums.KDSCreateStyle.EDW, Guid.Empty, formulas);
                // FSUM84 takes A01 = 40 and A02 = 40 for the report's organisation, including the
                // A02 row stored under the EDW report type. The 900 for organisation 8499 is
                // excluded. So B4 = 80 + 350 - 1 = 429.
                db.Seed(Fsum + Data(1, ItemA, 40m) + Data(2, ItemB, 40m, rptType: (int)KDSEnums.enuReportType.FormTemplateEDW) + Data(3, ItemA, 900m, org: 8499));
                // This overload of RecalculateSheet takes a loaded report object rather than a
                // report id.
                var report = ServiceFactory.GetKDSReportInfoService(db.Ctx).GetReportDetail(db.Ctx, Kds(), id, true);
                // Clears the call-context slot, so the check below only passes if this
                // recalculation sets the begin time.
                CallContext.FreeNamedDataSlot("RecalculateReportBeginTime");

                var sheet = Svc(db).RecalculateSheet(db.Ctx, Kds(), KDSRecalcType.Formula_BOS, report, 0);
                Assert.True(sheet.SheetRecalulateResult.Scucess);
                // B1 keeps its stored 100 rather than the amount of 40, because item cells are not
                // replaced here. C1 = 429 / (2*100 - 100) = 4.29.
                Assert.Equal(new[] { 100m, 429m, 4.29m }, new[] { Cell(sheet, 0, 1), Cell(sheet, 3, 1), Cell(sheet, 0, 2) });
                Assert.IsType<DateTime>(CallContext.GetData("RecalculateReportBeginTime"));

                // The FY type goes the same formula way as Formula_BOS and gives the same 429.
                var fy = Svc(db).RecalculateReport(db.Ctx, Kds(), KDSRecalcType.FY, id.ToString());
                Assert.True(fy.Sheets[0].SheetRecalulateResult.Scucess);
                Assert.Equal(429m, Cell(fy.Sheets[0], 3, 1));

                // Formula_KDS is asked, but the EDW template still recalculates through its
                // formulas: B1 stays 100 instead of taking 40.
                var forced = Svc(db).RecalculateReport(db.Ctx, Kds(), KDSRecalcType.Formula_KDS, edw.ToString());
                Assert.True(forced.Sheets[0].SheetRecalulateResult.Scucess);
                Assert.Equal(new[] { 100m, 429m }, new[] { Cell(forced.Sheets[0], 0, 1), Cell(forced.Sheets[0], 3, 1) });
                Assert.Equal(100m, Cell(Svc(db).RecalculateSheet(db.Ctx, Kds(), KDSRecalcType.Formula_KDS, edw.ToString(), 0), 0, 1));
            }
        }

        /// <summary>A summary debit/credit report is recalculated sheet by sheet through the item formulas; every sheet takes its amounts.</summary>
        [Fact]
        public void SummaryDebitCreditReportRecalculatesEverySheet()
        {
            using (var db = NewDb())
            {
                int type = (int)KDSEnums.enuReportType.enuDEBTDEBIT;
                // Summary-style debit/credit report with one item cell per sheet.
                var id = Report(db, type, (int)KDSEnums.enuRptStyleType.SUMMARY, Sheet(0, 0, "Item(A01,BAL)", 0m), Sheet(0, 0, "Item(A02,BAL)", 0m));
                // The amounts are stored under the debit/credit report type with formula type "1";
                // these are the rows the sheets are expected to take.
                db.Seed(Data(1, ItemA, 100m, type, "1") + Data(2, ItemB, 250m, type, "1"));

                var report = Svc(db).RecalculateReport(db.Ctx, Kds(), KDSRecalcType.Formula_KDS, id.ToString());

                // The sheet name and result message are passed as the failure text, so a failing
                // sheet can be identified.
                Assert.All(report.Sheets, s => Assert.True(s.SheetRecalulateResult.Scucess, s.FName + ": " + s.SheetRecalulateResult.ResultMessage));
                Assert.Equal(100m, Cell(report.Sheets[0], 0, 0));
                Assert.Equal(250m, Cell(report.Sheets[1], 0, 0));
            }
        }

        /// <summary>Sheet and report recalculations submitted as compute tasks are kept in the task table and give back the finished sheets by compute id; unknown ids are left out.</summary>
        [Fact]
        public void ComputeTasksGiveBackTheRecalculatedSheets()
        {
            using (var db = NewDb())
            {
                // Sheet0 is Balance with B4 = B3*2, so 350 * 2 = 700; Sheet1 holds item A03.
                var id = Report(db, 10, 0, Formulas(3, 1, "B3*2"), Sheet(0, 0, "Item(A03,BAL)", 0m));
                var report = ServiceFactory.GetKDSReportInfoService(db.Ctx).GetReportDetail(db.Ctx, Kds(), id, true);

                // One task for the sheet at index 1 returns a single compute id. The report call
                // returns one id per sheet, keyed by sheet name.
                string sheetTask = Svc(db).AddRecalculateSheetComputeTask(db.Ctx, Kds(), report, 1);
                var reportTasks = Svc(db).AddRecalculateReportComputeTask(db.Ctx, Kds(), report);
                Assert.Equal(new[] { "Sheet0", "Sheet1" }, reportTasks.Keys.OrderBy(k => k));

                // The unknown "missing" id yields no entry, leaving the two known ids.
                var sheets = Svc(db).GetRecalculateSheetByComputeIds(db.Ctx, Kds(), new List<string> { sheetTask, reportTasks["Sheet0"], "missing" });

                Assert.Equal(2, sheets.Count);
                Assert.Equal("Sheet1", sheets[sheetTask].FName);
                Assert.Equal("Sheet0", sheets[reportTasks["Sheet0"]].FName);
                Assert.True(sheets[sheetTask].SheetRecalulateResult.Scucess);
                Assert.Equal(700m, Cell(sheets[reportTasks["Sheet0"]], 3, 1));
                // All three submitted tasks (one sheet task and two report tasks) are counted at
                // status 3 in the task table.
                Assert.Equal(3L, db.Scalar<long>("SELECT COUNT(*) FROM T_BAS_COMPUTETASK WHERE FSTATUS=3"));
            }
        }

        private static Guid VerifyReport(TestDb db, out Guid template)
        {
            // The template report has no sheets; it only serves as the sample id that item rules
            // are allocated to.
            template = Report(db, 10, 0);
            // The verified report points to the template and holds Balance, so B1 = 100, B2 = 250
            // and B3 = 350.
            return Report(db, 10, 0, 0, template, Balance());
        }

        private static void InRule(TestDb db, long id, Guid rptId, string formula, string message, string node = " ")
        {
            // Inserts one rule row per sheet of the report by selecting its sheet ids. The default
            // node " " binds the rule to no control node.
            db.Seed($"INSERT INTO T_KDS_RPTVERIFYFUNC (FID,FRPTID,FSHEETID,FCODE,FFORMULA,FMESSAGE,FCONTROLNODE) SELECT {id},'{rptId}',FSHEETID,'V{id}','{formula}','{message}','{node}' FROM T_KDS_SHEET WHERE FRPTID='{rptId}'");
        }

        private static void ItemRule(TestDb db, long id, Guid template, string left, string op, string right, string message, string node = " ")
        {
            // Writes the relation, its allocation to the template, and the entry carrying the
            // control node, all under the same id; ids must therefore differ within a test.
            db.Seed($@"INSERT INTO T_KDS_RPTITEMRELATION (FRELATIONID,FNUMBER,FLEXPRESS,FRELATIONOPERATOR,FREXPRESS,FPROMPTMSG) VALUES ({id},'IR{id}','{left}','{op}','{right}','{message}');
                INSERT INTO T_KDS_ITEMRELATIONALLOCATE (FID,FTEMPLATEID) VALUES ({id},'{template}');
                INSERT INTO T_KDS_ITEMRELAALLOCATEENTRY (FENTRYID,FID,FRELATIONID,FCONTROLNODE) VALUES ({id},{id},{id},'{node}')");
        }

        /// <summary>In-report rules over cell addresses and item relations of the report's template are verified; the outcome is returned as XML and written to the report row.</summary>
        [Fact]
        public void VerifyRptRelationsChecksInReportAndItemRelationsAndWritesTheResult()
        {
            using (var db = NewDb())
            {
                var id = VerifyReport(db, out var template);
                // Passes, since 350 = 100 + 250.
                InRule(db, 1, id, "B3=B1+B2", "sum ok");
                // Fails, since 100 is not above 250.
                InRule(db, 2, id, "B1>B2", "B1 not above B2");
                // Passes, since A01 + A02 = 100 + 250 = 350; it is only checked in the
                // item-relation runs below.
                ItemRule(db, 1, template, "\"A01\"+\"A02\"", "=", "350", "total ok");

                string xml = Svc(db).VerifyRptRelations(db.Ctx, Kds(), "InReport", id);
                Assert.Equal("False", Node(xml, "InRelationResult"));
                // The failing rule's message appears in the XML; the passing rule's message does
                // not.
                Assert.Contains("B1 not above B2", xml);
                Assert.DoesNotContain("sum ok", xml);
                Assert.Equal("1", Result(db, id));
                // Verification also stamps FVERIFYDATE on the report row.
                Assert.Equal(1L, db.Scalar<long>($"SELECT COUNT(1) FROM T_KDS_RPT WHERE FRPTID='{id}' AND FVERIFYDATE IS NOT NULL"));

                // Removes the failing rule and resets the result to "0", so the next write can be
                // observed.
                db.Seed($"DELETE FROM T_KDS_RPTVERIFYFUNC WHERE FID=2; UPDATE T_KDS_RPT SET FVERIFYRESULT='0' WHERE FRPTID='{id}'");
                // The type is matched without regard to case: "INREPORT" runs the same check as
                // "InReport".
                Assert.Equal("True", Node(Svc(db).VerifyRptRelations(db.Ctx, Kds(), "INREPORT", id), "InRelationResult"));
                Assert.Equal("2", Result(db, id));

                db.Seed($"UPDATE T_KDS_RPT SET FVERIFYRESULT='0' WHERE FRPTID='{id}'");
                // The empty control node string applies all item rules of the template; only the
                // passing total rule exists yet.
                Assert.Equal("True", Node(Svc(db).VerifyRptRelation(db.Ctx, Kds(), "ItemRelation", id, ""), "ItemRelationResult"));
                Assert.Equal("2", Result(db, id));
                // Fails, since 100 >= 250 is false.
                ItemRule(db, 2, template, "\"A01\"", ">=", "\"A02\"", "A01 below A02");
                xml = Svc(db).VerifyRptRelation(db.Ctx, Kds(), "ItemRelation", id, "");
                Assert.Equal("False", Node(xml, "ItemRelationResult"));
                Assert.Contains("A01 below A02", xml);
                Assert.Equal("1", Result(db, id));
            }
        }

        /// <summary>A control node limits the verification to the rules bound to it.</summary>
        [Fact]
        public void ControlNodeVerifiesOnlyItsRules()
        {
            using (var db = NewDb())
            {
                var id = VerifyReport(db, out var template);
                // N2 rules fail (100 > 250; 100 >= 250), while N1 rules pass (350 = 100 + 250; 250
                // > 100). Each run's result shows that only its own node's rules were checked.
                InRule(db, 1, id, "B1>B2", "in other node", "N2");
                InRule(db, 2, id, "B3=B1+B2", "in node", "N1");
                ItemRule(db, 1, template, "\"A01\"", ">=", "\"A02\"", "item other node", "N2");
                ItemRule(db, 2, template, "\"A02\"", ">", "\"A01\"", "item node", "N1");

                Assert.Equal("True", Node(Svc(db).VerifyRptRelations(db.Ctx, Kds(), "InReport", id, "N1"), "InRelationResult"));
                Assert.Equal("True", Node(Svc(db).VerifyRptRelation(db.Ctx, Kds(), "ItemRelation", id, "N1"), "ItemRelationResult"));
                Assert.Equal("False", Node(Svc(db).VerifyRptRelations(db.Ctx, Kds(), "InReport", id, "N2"), "InRelationResult"));
                Assert.Equal("False", Node(Svc(db).VerifyRptRelation(db.Ctx, Kds(), "ItemRelation", id, "N2"), "ItemRelationResult"));
            }
        }

        /// <summary>With no rules each check answers "not set" as a failure and writes nothing; an unknown type runs nothing.</summary>
        [Fact]
        public void VerifyWithoutRulesAnswersNotSetAndWritesNothing()
        {
            using (var db = NewDb())
            {
                // No in-report or item rules exist for this report.
                var id = VerifyReport(db, out _);

                string inXml = Svc(db).VerifyRptRelations(db.Ctx, Kds(), "InReport", id);
                Assert.Equal("False", Node(inXml, "InRelationResult"));
                // The XML carries the in-report not-set message.
                Assert.Contains("没有设置表内勾稽关系", inXml);
                string itemXml = Svc(db).VerifyRptRelations(db.Ctx, Kds(), "ItemRelation", id);
                Assert.Equal("False", Node(itemXml, "ItemRelationResult"));
                Assert.Contains("没有设置报表项目勾稽关系", itemXml);
                // An unrecognised type returns an empty string.
                Assert.Equal("", Svc(db).VerifyRptRelations(db.Ctx, Kds(), "Other", id));
                // None of the three calls writes a result, so the row keeps "0".
                Assert.Equal("0", Result(db, id));
            }
        }

        /// <summary>ALL joins both results: both set, the report passes only if both pass; one set, it decides both; none set, a source report passes and is written, another is not written.</summary>
        [Fact]
        public void VerifyAllCombinesBothResults()
        {
            using (var db = NewDb())
            {
                var id = VerifyReport(db, out var template);

                // With no rules of either kind and no source flag, both parts report False and
                // nothing is written.
                string none = Svc(db).VerifyRptRelation(db.Ctx, Kds(), "ALL", id, "");
                Assert.Equal(new[] { "False", "False" }, new[] { Node(none, "InRelationResult"), Node(none, "ItemRelationResult") });
                Assert.Equal("0", Result(db, id));
                // The extra true argument marks a source report, which turns the unset case into a
                // pass on both parts and writes "2". The type "All" is accepted like "ALL".
                string source = Svc(db).VerifyRptRelation(db.Ctx, Kds(), "All", id, "", true);
                Assert.Equal(new[] { "True", "True" }, new[] { Node(source, "InRelationResult"), Node(source, "ItemRelationResult") });
                Assert.Equal("2", Result(db, id));

                InRule(db, 1, id, "B1>B2", "B1 not above B2");
                // Only the failing in-report rule is set, so its False decides both parts and "1"
                // is written.
                string inOnly = Svc(db).VerifyRptRelations(db.Ctx, Kds(), "ALL", id);
                Assert.Equal(new[] { "False", "False" }, new[] { Node(inOnly, "InRelationResult"), Node(inOnly, "ItemRelationResult") });
                Assert.Equal("1", Result(db, id));

                // The in-report rule now passes (350 = 100 + 250), while the new item rule fails
                // (100 >= 250), so the combined result is a fail.
                db.Seed("UPDATE T_KDS_RPTVERIFYFUNC SET FFORMULA='B3=B1+B2' WHERE FID=1");
                ItemRule(db, 1, template, "\"A01\"", ">=", "\"A02\"", "A01 below A02");
                string both = Svc(db).VerifyRptRelations(db.Ctx, Kds(), "ALL", id);
                Assert.Equal(new[] { "True", "False" }, new[] { Node(both, "InRelationResult"), Node(both, "ItemRelationResult") });
                Assert.Equal("1", Result(db, id));
                // With '<' the item rule holds (100 < 250); both parts pass and "2" is written.
                db.Seed("UPDATE T_KDS_RPTITEMRELATION SET FRELATIONOPERATOR='<' WHERE FRELATIONID=1");
                Assert.Equal("True", Node(Svc(db).VerifyRptRelations(db.Ctx, Kds(), "ALL", id), "ItemRelationResult"));
                Assert.Equal("2", Result(db, id));
            }
        }
    }
}
