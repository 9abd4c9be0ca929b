/*
 * Exercises the report export service against a seeded test database. NewDb seeds master data and
 * a monthly 2024 calendar, and it points TempFilePath at the database's own folder. Report inserts
 * a report with one content sheet and one empty trailing sheet. Each test calls Svc(db) and
 * reopens the written files through Temp, Book or ZipEntries to check names, cell values, formulas
 * and archive entries. The service returns file names relative to the temp folder, so every read
 * goes through Temp. The import test exports templates, edits them with Fill and passes them back
 * to InputRpt.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Xml.Linq;
using FarPoint.Win.Spread;
using FarPoint.Win.Spread.Model;
using ICSharpCode.SharpZipLib.Zip;
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.KDSReportCommon.Enums;
using Kingdee.BOS.KDSReportEntity.Entity;
using Kingdee.BOS.Util;
using NPOI.SS.UserModel;
using Xunit;

namespace KDSService.Tests
{
    /// <summary>Export of reports to Excel, layout, JSON and PDF files, import templates and the import of filled templates.</summary>
    public class ExportTests
    {
        /// <summary>
        /// Stored in FRPTTYPE for every seeded report. The fixed-position template is expected to
        /// show it back as text in its property sheet.
        /// </summary>
        private const int SummaryType = (int)KDSEnums.enuReportType.rtSummaryStatement;
        /// <summary>
        /// T1 is the template report; R1 and R2 are ordinary reports. Each one's sheet id shares
        /// its pattern with the report id and differs only in the leading group, so ids stay
        /// distinct across tables.
        /// </summary>
        private static readonly Guid T1 = new Guid("e9000000-0000-0000-0000-000000000001");
        private static readonly Guid R1 = new Guid("e9000000-0000-0000-0000-000000000011");
        private static readonly Guid R2 = new Guid("e9000000-0000-0000-0000-000000000012");
        /// <summary>
        /// TS, S1 and S2 are the content sheet ids of T1, R1 and R2.
        /// </summary>
        private static readonly Guid TS = new Guid("e9100000-0000-0000-0000-000000000001");
        private static readonly Guid S1 = new Guid("e9100000-0000-0000-0000-000000000011");
        private static readonly Guid S2 = new Guid("e9100000-0000-0000-0000-000000000012");

        /// <summary>
        /// Every call passes db.Ctx to the factory, and the service methods receive it again.
        /// </summary>
        private static IRptExportService Svc(TestDb db) => ServiceFactory.GetService<IRptExportService>(db.Ctx);

        /// <summary>A database with master data (system 9901, org 9902, currency 9903, unit 9904, policy 9905 on a monthly 2024 calendar, book 9907) and a fresh temp folder.</summary>
        private static TestDb NewDb()
        {
            var db = new TestDb();
            // Set before any export so that the service and Temp both resolve files in the same
            // folder inside this test's database folder.
            HostConfig.Set("TempFilePath", Path.Combine(db.Folder, "temp"));
            // Names are stored under locale 2052, and the export file names and template property
            // sheets use them, for example "_ORG99_Office99_Yuan99_Unit99_". Only item 1001 gets a
            // T_BD_RPTITEM row, which is why item 1002 comes out with a null or blank name in the
            // JSON and item-template checks.
            var sql = new StringBuilder(@"INSERT INTO T_ORG_ACCOUNTSYSTEM (FACCTSYSTEMID,FNUMBER) VALUES (9901,'AS99');
                INSERT INTO T_ORG_ACCOUNTSYSTEM_L (FPKID,FACCTSYSTEMID,FLOCALEID,FNAME) VALUES (1,9901,2052,'Books99');
                INSERT INTO T_ORG_ORGANIZATIONS (FORGID,FNUMBER) VALUES (9902,'ORG99');
                INSERT INTO T_ORG_ORGANIZATIONS_L (FPKID,FORGID,FLOCALEID,FNAME) VALUES (1,9902,2052,'Office99');
                INSERT INTO T_BD_CURRENCY (FCURRENCYID,FNUMBER) VALUES (9903,'CNY99');
                INSERT INTO T_BD_CURRENCY_L (FPKID,FCURRENCYID,FLOCALEID,FNAME) VALUES (1,9903,2052,'Yuan99');
                INSERT INTO T_BD_AMOUNTUNIT (FID,FNUMBER) VALUES (9904,'U99');
                INSERT INTO T_BD_AMOUNTUNIT_L (FPKID,FID,FLOCALEID,FNAME) VALUES (1,9904,2052,'Unit99');
                INSERT INTO T_FA_ACCTPOLICY (FACCTPOLICYID,FNUMBER,FNAME,FACCTCALENDARID) VALUES (9905,'P99','Policy99',9906);
                INSERT INTO T_BD_ACCOUNTCALENDAR (FID,FPERIODCOUNT) VALUES (9906,12);
                INSERT INTO T_BD_ACCOUNTBOOK (FBOOKID,FNUMBER,FACCTSYSTEMID,FACCOUNTORGID,FACCTPOLICYID,FCURRENCYID) VALUES (9907,'B99',9901,9902,9905,9903);
                INSERT INTO T_BD_RPTITEM (FITEMID,FNUMBER) VALUES (9911,'1001');
                INSERT INTO T_BD_RPTITEM_L (FPKID,FITEMID,FLOCALEID,FITEMNAME) VALUES (1,9911,2052,'Cash');
                INSERT INTO T_BD_RPTITEMDATATYPE (FDATATYPEID,FNUMBER) VALUES (9921,'BAL');
                INSERT INTO T_BD_RPTITEMDATATYPE_L (FPKID,FDATATYPEID,FLOCALEID,FNAME) VALUES (1,9921,2052,'Balance');");
            // Adds twelve periods to calendar 9906, the calendar used by policy 9905.
            for (int p = 1; p <= 12; p++)
            {
                var start = new DateTime(2024, p, 1);
                // The quarter uses integer division, (p + 2) / 3: p = 1..3 gives 1, p = 4 gives 2
                // and p = 12 gives 4. The end date is one day before the next month's start, so it
                // is always the month's last day.
                sql.Append($"INSERT INTO T_BD_ACCOUNTPERIOD (FID,FYEAR,FPERIOD,FQUARTER,FPERIODSTARTDATE,FPERIODENDDATE) VALUES (9906,2024,{p},{(p + 2) / 3},'{start:yyyy-MM-dd} 00:00:00','{start.AddMonths(1).AddDays(-1):yyyy-MM-dd} 00:00:00');");
            }
            db.Seed(sql.ToString());
            return db;
        }

        /// <summary>The zipped content of a sheet: A1..A3 labels, B1 item 1001 (first), B2 item 1002 (200), B3 their sum as formula; with custom, D1 a custom-function formula.</summary>
        internal static byte[] Content(string name, decimal first, bool custom)
        {
            // Column A holds labels and column B holds the values the exports are checked against.
            var sheet = new SheetView { SheetName = name };
            sheet.GetCell(0, 0).Value = "Cash";
            sheet.GetCell(0, 1).Value = first;
            // The Item(number,type) tag on a cell is what the JSON and item-template exports are
            // expected to turn into item 1001 with data type BAL.
            sheet.GetCell(0, 1).Tag = "Item(1001,BAL)";
            sheet.GetCell(1, 0).Value = "Bank";
            sheet.GetCell(1, 1).Value = 200m;
            sheet.GetCell(1, 1).Tag = "Item(1002,BAL)";
            sheet.GetCell(2, 0).Value = "Total";
            // The cached value first + 200 is what remains when an export drops the formula. With
            // the default first of 100 that is 100 + 200 = 300, the number the data-only export
            // and the fixed-position template show.
            sheet.GetCell(2, 1).Value = first + 200m;
            sheet.GetCell(2, 1).Formula = "B1+B2";
            if (custom)
            {
                // D1 keeps a cached 42 beside a formula that calls ItemDataType. The plain Excel
                // export is expected to write the 42 as a number instead of this formula.
                sheet.GetCell(0, 3).Value = 42m;
                sheet.GetCell(0, 3).Formula = "ItemDataType(\"1001\",\"BAL\")";
            }
            // The bytes go into FRPTCONTENT through the @CT parameter in Report.
            return TestDb.SheetContent(sheet);
        }

        /// <summary>
        /// Inserts one report with its content sheet "BS" at index 1 and a sheet "LastEmptySheet"
        /// with no content at index 2. Cycle 4 is the monthly default; the PDF test uses 5 for
        /// quarterly and 7 for yearly. A sample report gets Guid.Empty as FSAMPLEID, and every
        /// other report points at T1.
        /// </summary>
        private static void Report(TestDb db, Guid id, string number, Guid sheetId, bool sample = false, int cycle = 4, int period = 3, long unit = 9904, decimal first = 100m, Guid? sampleSheetId = null, bool custom = false)
        {
            // @NO fills both FNUMBER and FNAME. The account system, org, currency and policy are
            // the rows NewDb seeded.
            DBUtils.Execute(db.Ctx, @"INSERT INTO T_KDS_RPT (FRPTID,FNUMBER,FNAME,FRPTTYPE,FCYCLEID,FISSAMPLE,FSAMPLEID,FDOCUMENTSTATUS,FACCTSYSTEMID,FORGID,FCURRENCYID,FCURRUNITID,FYEAR,FPERIOD,FPOLICYID)
                VALUES (@ID,@NO,@NO,@T,@C,@S,@SID,'C',9901,9902,9903,@U,2024,@P,9905)", new List<SqlParam>
            {
                new SqlParam("@ID", KDDbType.String, id.ToString()), new SqlParam("@NO", KDDbType.String, number), new SqlParam("@T", KDDbType.Int32, SummaryType),
                new SqlParam("@C", KDDbType.Int32, cycle), new SqlParam("@S", KDDbType.String, sample ? "1" : "0"), new SqlParam("@SID", KDDbType.String, (sample ? Guid.Empty : T1).ToString()),
                new SqlParam("@U", KDDbType.Int64, unit), new SqlParam("@P", KDDbType.Int32, period),
            });
            // FSHEETSAMPLESHEETID is Guid.Empty unless a template sheet is given; the
            // import-template tests pass TS for R1.
            DBUtils.Execute(db.Ctx, @"INSERT INTO T_KDS_SHEET (FSHEETID,FRPTID,FSHEETNAME,FRPTCONTENT,FINDEX,FSHEETYEAR,FSHEETPERIOD,FSHEETCYCLEID,FSHEETCURRID,FSHEETCURRUNIT,FSHEETSAMPLESHEETID)
                VALUES (@S,@ID,'BS',@CT,1,2024,@P,@C,9903,@U,@SS)", new List<SqlParam>
            {
                new SqlParam("@S", KDDbType.String, sheetId.ToString()), new SqlParam("@ID", KDDbType.String, id.ToString()), new SqlParam("@CT", KDDbType.Binary, Content("BS", first, custom)),
                new SqlParam("@P", KDDbType.Int32, period), new SqlParam("@C", KDDbType.Int32, cycle), new SqlParam("@U", KDDbType.Int64, unit),
                new SqlParam("@SS", KDDbType.String, (sampleSheetId ?? Guid.Empty).ToString()),
            });
            // This sheet has no content, year or period. The item template still lists it as
            // "2#LastEmptySheet", while the fixed-position template and the PDF export leave it
            // out.
            DBUtils.Execute(db.Ctx, "INSERT INTO T_KDS_SHEET (FSHEETID,FRPTID,FSHEETNAME,FINDEX) VALUES (@S,@ID,'LastEmptySheet',2)", new List<SqlParam>
            {
                new SqlParam("@S", KDDbType.String, Guid.NewGuid().ToString()), new SqlParam("@ID", KDDbType.String, id.ToString()),
            });
        }

        /// <summary>
        /// Turns a file name returned by the service into its full path under the TempFilePath set
        /// in NewDb.
        /// </summary>
        private static string Temp(string name) => PathUtils.GetPhysicalPath("TempFilePath", name);

        private static IWorkbook Book(string name)
        {
            using (var stream = File.OpenRead(Temp(name)))
            {
                // WorkbookFactory picks the NPOI class from the content: XSSF for xlsx and HSSF
                // for the older binary format. The first test relies on this to tell the formats
                // apart whatever the file extension is.
                return WorkbookFactory.Create(stream);
            }
        }

        private static List<string> ZipEntries(string name)
        {
            using (var zip = new ZipFile(Temp(name)))
            {
                // Entry names are sorted, so the count and Contains checks do not depend on the
                // order inside the archive.
                return zip.Cast<ZipEntry>().Select(e => e.Name).OrderBy(n => n).ToList();
            }
        }

        /// <summary>Each Excel kind writes one file for one report (suffix as extension, xlsx only for "xlsx"), formulas kept, dropped, or dropped where they call custom functions; several reports give one zip.</summary>
        [Fact]
        public void ExcelExportWritesOneFilePerReportAndZipsSeveral()
        {
            using (var db = NewDb())
            {
                Report(db, R1, "R01", S1);
                Report(db, R2, "R02", S2, first: 7m, custom: true);
                var ids = new[] { R1.ToString() };

                // One report id gives exactly one file. Its name starts with the year and period
                // of R01 (2024, period 3).
                var excel = Assert.Single(Svc(db).ExportRpt(db.Ctx, ids, KDSEnums.RptExportType.Excel, "xlsx"));
                Assert.StartsWith("2024年3期", excel);
                // The name carries the org number, org name, currency name and unit name, then the
                // report number between underscores.
                Assert.Contains("_ORG99_Office99_Yuan99_Unit99__R01_", excel);
                // The extension is the suffix argument as given. The xlsx content shows up as
                // XSSFWorkbook, and the empty trailing sheet is not exported.
                Assert.Equal(".xlsx", Path.GetExtension(excel));
                var book = Book(excel);
                Assert.IsType<NPOI.XSSF.UserModel.XSSFWorkbook>(book);
                Assert.Equal(1, book.NumberOfSheets);
                var sheet = book.GetSheet("BS");
                Assert.Equal(100d, sheet.GetRow(0).GetCell(1).NumericCellValue);
                Assert.Equal("B1+B2", sheet.GetRow(2).GetCell(1).CellFormula);

                // ExcelData with the suffix "Ex2003" writes HSSF content under a ".Ex2003"
                // extension and keeps the B3 formula.
                var data = Assert.Single(Svc(db).ExportRpt(db.Ctx, ids, KDSEnums.RptExportType.ExcelData, "Ex2003"));
                Assert.Equal(".Ex2003", Path.GetExtension(data));
                Assert.IsType<NPOI.HSSF.UserModel.HSSFWorkbook>(Book(data));
                Assert.Equal("B1+B2", Book(data).GetSheet("BS").GetRow(2).GetCell(1).CellFormula);

                // ExcelDataOnly drops formulas, so B3 becomes the numeric 300 cached by Content.
                var only = Assert.Single(Svc(db).ExportRpt(db.Ctx, ids, KDSEnums.RptExportType.ExcelDataOnly, "xls"));
                var total = Book(only).GetSheet("BS").GetRow(2).GetCell(1);
                Assert.Equal(CellType.Numeric, total.CellType);
                Assert.Equal(300d, total.NumericCellValue);

                // ExportToExcelFile keeps formulas both by default and with the fourth argument
                // true.
                var plain = Assert.Single(Svc(db).ExportToExcelFile(db.Ctx, ids, "V2007"));
                Assert.Equal(".V2007", Path.GetExtension(plain));
                Assert.Equal("B1+B2", Book(plain).GetSheet("BS").GetRow(2).GetCell(1).CellFormula);
                var kept = Assert.Single(Svc(db).ExportToExcelFile(db.Ctx, ids, "xls", true));
                Assert.Equal("B1+B2", Book(kept).GetSheet("BS").GetRow(2).GetCell(1).CellFormula);
                // R2 was built with custom: true. Its D1 custom-function formula is replaced by
                // the cached 42.
                var custom = Book(Assert.Single(Svc(db).ExportToExcelFile(db.Ctx, new[] { R2.ToString() }, "xls"))).GetSheet("BS").GetRow(0).GetCell(3);
                Assert.Equal(CellType.Numeric, custom.CellType);
                Assert.Equal(42d, custom.NumericCellValue);

                // The fifth argument true with two reports gives one zip with one workbook per
                // report, each named by its report number.
                var zip = Assert.Single(Svc(db).ExportToExcelFile(db.Ctx, new[] { R1.ToString(), R2.ToString() }, "xlsx", false, true));
                Assert.Equal(".zip", Path.GetExtension(zip));
                var entries = ZipEntries(zip);
                Assert.Equal(2, entries.Count);
                Assert.Contains(entries, e => e.Contains("_R01_"));
                Assert.Contains(entries, e => e.Contains("_R02_"));
            }
        }
        /// <summary>The layout file holds the sheets' XML and, in the workbook's tag, the report's rules and print settings; each filled sheet is printed to a PDF beside it only when IsTestOutputPdf is "true"; several reports give one zip.</summary>
        [Fact]
        public void FmlExportWritesTheLayoutAndItsSheetPdfs()
        {
            using (var db = NewDb())
            {
                Report(db, R1, "R01", S1);
                Report(db, R2, "R02", S2);
                // Two verify rules on R1's sheet S1. They are expected back in the workbook tag as
                // Code:Name:Formula:ControlNode:ControlStrength:SheetIndex, with sheet index 1.
                // FMESSAGE is not part of that check.
                db.Seed($@"INSERT INTO T_KDS_RPTVERIFYFUNC (FID,FRPTID,FSHEETID,FCODE,FNAME,FFORMULA,FMESSAGE,FCONTROLNODE,FCONTROLSTRENGTH) VALUES (1,'{R1}','{S1}','V1','Rule1','B3=300','off','1','2');
                    INSERT INTO T_KDS_RPTVERIFYFUNC (FID,FRPTID,FSHEETID,FCODE,FNAME,FFORMULA,FMESSAGE,FCONTROLNODE,FCONTROLSTRENGTH) VALUES (2,'{R1}','{S1}','V2','Rule2','B1>0','low','2','1');");
                // The Landscape setting stored for S1 is expected under key 1 of RptPrintInfo.
                Print(db, S1, "DejaVu Serif", "<Orientation>Landscape</Orientation>");

                // With no IsTestOutputPdf parameter yet, a single .fml file comes back and no PDF.
                Assert.Equal(".fml", Path.GetExtension(Assert.Single(Svc(db).ExportToFmlFile(db.Ctx, new[] { R1.ToString() }))));
                // A user parameter with FUSERID 0 and the value "true" turns on the PDF output for
                // the exports that follow.
                db.Seed("INSERT INTO T_BAS_USERPARAMETER (FID,FUSERID,FKEY,FPARAMETEROBJID,FPARAMETERS) VALUES ('u1',0,'','IsTestOutputPdf','true')");

                var files = Svc(db).ExportToFmlFile(db.Ctx, new[] { R1.ToString() });

                // The layout comes first, then one PDF for the filled sheet BS; LastEmptySheet
                // produces none.
                Assert.Equal(2, files.Count);
                // Cuts the name after its last underscore and checks that the prefix ends with the
                // report number between underscores.
                Assert.EndsWith("_R01_" , files[0].Substring(0, files[0].LastIndexOf('_') + 1));
                Assert.Equal(".fml", Path.GetExtension(files[0]));
                var layout = File.ReadAllText(Temp(files[0]));
                Assert.Contains("<SheetName>BS</SheetName>", layout);
                Assert.Contains("<Formula>B1+B2</Formula>", layout);
                // The Settings/Tag element holds WorkBookExtProperty serialized with
                // BinaryFormatter and encoded in Base64.
                var tag = (string)XDocument.Parse(layout).Root.Element("Settings").Element("Tag");
                var workBook = (WorkBookExtProperty)new BinaryFormatter().Deserialize(new MemoryStream(Convert.FromBase64String(tag)));
                Assert.Equal(new[] { "V1:Rule1:B3=300:1:2:1", "V2:Rule2:B1>0:2:1:1" }, workBook.RptVerificationCollection.Select(v => $"{v.Code}:{v.Name}:{v.Formula}:{v.CONTROLNODE}:{v.CONTROLSTRENGTH}:{v.SheetIndex}"));
                Assert.Contains("<Orientation>Landscape</Orientation>", Assert.Single(workBook.RptPrintInfo, p => p.Key == 1).Value);
                Assert.Equal(".pdf", Path.GetExtension(files[1]));
                var pdf = File.ReadAllText(Temp(files[1]));
                Assert.StartsWith("%PDF", pdf);
                // The PDF writes text as literal Tj strings, so the sheet name and the cell text
                // can be searched in the raw file. R1C2 is row 1, column 2, which is B1 with its
                // value 100.
                Assert.Contains("(BS) Tj", pdf);
                Assert.Contains("(R1C2: 100) Tj", pdf);

                // Two reports with PDFs on give one zip of four entries: a layout and a PDF for
                // each report.
                Assert.Equal(4, ZipEntries(Assert.Single(Svc(db).ExportToFmlFile(db.Ctx, new[] { R1.ToString(), R2.ToString() }))).Count);
            }
        }

        /// <summary>Json writes the report's JSON, JsonRptItem one record per item with its names; with a batch size of 1 each report is its own numbered part.</summary>
        [Fact]
        public void JsonExportWritesReportOrItemRecordsInNumberedBatches()
        {
            using (var db = NewDb())
            {
                Report(db, R1, "R01", S1);
                Report(db, R2, "R02", S2, first: 7m);

                // R1 is passed twice, yet only one file comes back. That file holds R01's JSON,
                // including item 1002.
                var json = File.ReadAllText(Temp(Assert.Single(Svc(db).ExportRpt(db.Ctx, new[] { R1.ToString(), R1.ToString() }, KDSEnums.RptExportType.Json, "xls"))));
                Assert.Contains("\"Number\":\"R01\"", json);
                Assert.Contains("\"ItemNumber\":\"1002\"", json);

                // One record per tagged cell, carrying the item and data type names. Item 1002 has
                // no name row, so its ItemName is null. Amount is R2's first value, 7.
                var items = File.ReadAllText(Temp(Assert.Single(Svc(db).ExportRpt(db.Ctx, new[] { R2.ToString() }, KDSEnums.RptExportType.JsonRptItem, "xls"))));
                Assert.Contains("\"ItemNumber\":\"1001\",\"ItemName\":\"Cash\",\"ItemDataTypeNumber\":\"BAL\",\"ItemDataTypeName\":\"Balance\"", items);
                Assert.Contains("\"Amount\":7.0", items);
                Assert.Contains("\"ItemNumber\":\"1002\",\"ItemName\":null", items);

                // An FBatchExportRptCount of 1 puts each report in its own file, prefixed part1_,
                // part2_ and so on.
                db.Seed("INSERT INTO T_CR_SYSPARAMETER (FID,FKEY,FVALUE) VALUES (1,'FBatchExportRptCount','1')");
                var parts = Svc(db).ExportRpt(db.Ctx, new[] { R2.ToString(), R1.ToString() }, KDSEnums.RptExportType.Json, "xls");
                Assert.Equal(2, parts.Count);
                // part1 holds R01 even though R2 was passed first, so the parts do not follow the
                // order of the ids given.
                Assert.StartsWith("part1_", parts[0]);
                Assert.Contains("_R01_", parts[0]);
                Assert.StartsWith("part2_", parts[1]);
                Assert.Contains("\"Number\":\"R02\"", File.ReadAllText(Temp(parts[1])));
            }
        }

        /// <summary>The PDFs of a template's reports for the book and period: monthly of the period, quarterly of its quarter and yearly, in unit 1 only.</summary>
        [Fact]
        public void PdfExportPrintsTheReportsOfTheBookAndPeriod()
        {
            using (var db = NewDb())
            {
                // T1 is the template. Every other report points at it through FSAMPLEID.
                Report(db, T1, "T01", TS, sample: true);
                // M03 (cycle 4, period 3) is the monthly report of the period. Q01 (cycle 5,
                // period 1) is the quarter containing period 3, and Y (cycle 7, period 0) is the
                // year. M04 and Q02 fall outside the period, and U keeps unit 9904, so none of
                // those three is printed.
                Report(db, R1, "M03", S1, unit: 1, first: 1m);
                Report(db, R2, "Q01", S2, unit: 1, cycle: 5, period: 1, first: 2m);
                Report(db, Guid.NewGuid(), "Y", Guid.NewGuid(), unit: 1, cycle: 7, period: 0, first: 3m);
                Report(db, Guid.NewGuid(), "M04", Guid.NewGuid(), unit: 1, period: 4, first: 4m);
                Report(db, Guid.NewGuid(), "Q02", Guid.NewGuid(), unit: 1, cycle: 5, period: 2, first: 5m);
                Report(db, Guid.NewGuid(), "U", Guid.NewGuid(), first: 6m);

                // "not-a-guid" is passed beside T1, and the call still returns the PDFs for T1.
                var pdfs = Svc(db).ExportToPdfFile(db.Ctx, new List<string> { T1.ToString(), "not-a-guid" }, 9907, 2024, 3);

                // Each PDF is identified by which first value (1, 2 or 3) appears as its R1C2
                // text, paired with its cycle. That gives exactly 1:4, 2:5 and 3:7.
                Assert.Equal(new[] { "1:4", "2:5", "3:7" }, pdfs.Select(p => new[] { 1, 2, 3 }.FirstOrDefault(n => File.ReadAllText(p.FileFullPath).Contains($"(R1C2: {n}) Tj"))
                    + ":" + (int)p.ReportCycle).OrderBy(s => s));
                Assert.All(pdfs, p =>
                {
                    Assert.Equal("BS", p.ReportName);
                    // FileFullPath is the temp-folder path of FileName, and ReportName is the
                    // sheet name.
                    Assert.Equal(Temp(p.FileName), p.FileFullPath);
                    Assert.StartsWith("%PDF", File.ReadAllText(p.FileFullPath));
                });
                // No book 9908 is seeded, so nothing is printed.
                Assert.Empty(Svc(db).ExportToPdfFile(db.Ctx, new List<string> { T1.ToString() }, 9908, 2024, 3));
            }
        }

        /// <summary>The fixed-position template has the sheets without formulas, the item template one row per item; both lead with the instruction and property sheets.</summary>
        [Fact]
        public void ImportTemplatesCarryTheReportPropertiesAndItsCellsOrItems()
        {
            using (var db = NewDb())
            {
                Report(db, T1, "T01", TS, sample: true);
                Report(db, R1, "R01", S1, sampleSheetId: TS);
                Report(db, R2, "R02", S2);
                var ids = new[] { R1.ToString() };

                // The name is org number, org name, report number and the fixed-position keyword
                // with the .xls extension. InputRpt later reads the import mode from this keyword.
                var fix = Assert.Single(Svc(db).ExportFixLocalTemplateToExcel(db.Ctx, ids));
                Assert.Equal("ORG99_Office99_R01_固定位置数据模板.xls", fix);
                var book = Book(fix);
                // The instruction sheet and the property sheet come first, then BS; the empty
                // trailing sheet is left out.
                Assert.Equal(new[] { "引入模板说明", "报表属性", "BS" }, Enumerable.Range(0, book.NumberOfSheets).Select(i => book.GetSheetName(i)));
                // The first 30 rows of column A are searched for the template number T01. Missing
                // rows or cells give null instead of throwing.
                Assert.Contains("报表模板编码：T01", Enumerable.Range(0, 30).Select(r => book.GetSheetAt(0).GetRow(r)?.GetCell(0)?.StringCellValue));
                var props = book.GetSheet("报表属性");
                // Row 3 holds the mode, template id, report type, policy name and number, then two
                // blank columns, then the currency name and number and the unit name and number.
                // The import test fills those two blank columns with year and period.
                Assert.Equal(new[] { "固定位置", T1.ToString(), SummaryType.ToString(), "Policy99", "P99", "", "", "Yuan99", "CNY99", "Unit99", "U99" },
                    Enumerable.Range(0, 11).Select(c => props.GetRow(2).GetCell(c)?.StringCellValue ?? ""));
                // Formulas are removed, so B3 holds the numeric 300.
                var total = book.GetSheet("BS").GetRow(2).GetCell(1);
                Assert.Equal(CellType.Numeric, total.CellType);
                Assert.Equal(300d, total.NumericCellValue);

                var item = Assert.Single(Svc(db).ExportRptItemTemplateToExcel(db.Ctx, ids));
                Assert.Equal("ORG99_Office99_R01_报表项目数据模板.xls", item);
                book = Book(item);
                // Item-template sheet names are prefixed with the sheet index and "#", and the
                // empty trailing sheet is kept.
                Assert.Equal(new[] { "引入模板说明", "报表属性", "1#BS", "2#LastEmptySheet" }, Enumerable.Range(0, book.NumberOfSheets).Select(i => book.GetSheetName(i)));
                Assert.Equal("报表项目", book.GetSheet("报表属性").GetRow(2).GetCell(0).StringCellValue);
                var rows = book.GetSheet("1#BS");
                Assert.Equal("ItemDataNumber", rows.GetRow(0).GetCell(0).StringCellValue);
                // Rows 3 and 4 hold item number, name, data type number and name, and the amount
                // in column 7. Item 1002 has no name, so column 2 is blank or missing.
                Assert.Equal(new[] { "1001|Cash|BAL|Balance|100", "1002||BAL|Balance|200" }, new[] { 2, 3 }.Select(r => string.Join("|",
                    rows.GetRow(r).GetCell(0).StringCellValue, rows.GetRow(r).GetCell(1)?.StringCellValue, rows.GetRow(r).GetCell(2).StringCellValue,
                    rows.GetRow(r).GetCell(3).StringCellValue, rows.GetRow(r).GetCell(6).NumericCellValue)));

                // Two reports give one zip with two templates.
                Assert.Equal(2, ZipEntries(Assert.Single(Svc(db).ExportRptItemTemplateToExcel(db.Ctx, new[] { R1.ToString(), R2.ToString() }))).Count);
            }
        }

        /// <summary>
        /// Writes text into one cell, creating the row when it is absent, and saves over the file.
        /// The read stream is closed before File.Create truncates the same path.
        /// </summary>
        private static void Fill(string path, string sheetName, int row, int column, string text)
        {
            IWorkbook book;
            using (var stream = File.OpenRead(path))
            {
                book = WorkbookFactory.Create(stream);
            }
            var sheet = book.GetSheet(sheetName);
            (sheet.GetRow(row) ?? sheet.CreateRow(row)).CreateCell(column).SetCellValue(text);
            using (var stream = File.Create(path))
            {
                book.Write(stream);
            }
        }

        /// <summary>Filled templates of both kinds are read, checked and built up to the save, which the licence refuses; an unfilled year, another type and a file naming no import mode are refused by the import itself.</summary>
        [Fact]
        public void ImportOfAFilledTemplateEndsAtTheRefusedSave()
        {
            using (var db = NewDb())
            {
                Report(db, T1, "T01", TS, sample: true);
                Report(db, R1, "R01", S1, sampleSheetId: TS);
                // Both templates are exported for R1 and turned into full paths so Fill can edit
                // them.
                var fix = Temp(Assert.Single(Svc(db).ExportFixLocalTemplateToExcel(db.Ctx, new[] { R1.ToString() })));
                var item = Temp(Assert.Single(Svc(db).ExportRptItemTemplateToExcel(db.Ctx, new[] { R1.ToString() })));
                var files = new List<Tuple<string, string>> { Tuple.Create(Path.GetFileName(fix), fix) };
                var types = new[] { KDSEnums.enuReportType.rtSummaryStatement };

                // The fixed-position template still has a blank year, so InputRpt returns a single
                // result message saying the year cannot be empty, without throwing.
                var empty = Svc(db).InputRpt(db.Ctx, files, types);
                Assert.Equal("年度不能为空", Assert.Single(empty.OperateResult).Message);

                // Each template gets year 2024 in column 6 and period 5 in column 7 of row 3 of
                // the property sheet. The file is read and checked, then the save throws
                // KDBusinessException with the query-only licence message.
                foreach (var path in new[] { fix, item })
                {
                    Fill(path, "报表属性", 2, 5, "2024");
                    Fill(path, "报表属性", 2, 6, "5");
                    var refused = Assert.Throws<KDBusinessException>(() => Svc(db).InputRpt(db.Ctx, new List<Tuple<string, string>> { Tuple.Create(Path.GetFileName(path), path) }, types));
                    Assert.Contains("仅查询许可用户", refused.Message);
                }

                // The same filled file with only rtProfitCenter allowed returns a message that its
                // type is not supported in the current list.
                var other = Svc(db).InputRpt(db.Ctx, files, new[] { KDSEnums.enuReportType.rtProfitCenter });
                Assert.Contains("在当前报表列表不被支持", Assert.Single(other.OperateResult).Message);

                // The copy is named plain.xls, which holds neither mode keyword. The import cannot
                // choose a mode and reports that, followed by a template read failure.
                var plain = Path.Combine(Path.GetDirectoryName(fix), "plain.xls");
                File.Copy(fix, plain);
                var unnamed = Svc(db).InputRpt(db.Ctx, new List<Tuple<string, string>> { Tuple.Create("plain.xls", plain) }, types);
                Assert.False(unnamed.IsSuccess);
                Assert.Equal(new[] { "引入文件名称没有包含“固定位置”或“报表项目”关键字，无法确认引入方式。", "读取模板失败" }, unnamed.OperateResult.Select(r => r.Message));
                // Only R1 is left as a non-sample report, so none of the imports above saved a
                // report.
                Assert.Equal(1L, db.Scalar<long>("SELECT COUNT(1) FROM T_KDS_RPT WHERE FISSAMPLE='0'"));
            }
        }

        /// <summary>
        /// A minimal RTF with one font table entry, bold text and \fs24. RTF sizes are in
        /// half-points, so 24 becomes the 12 in the expected Excel code &amp;"font"&amp;12&amp;B.
        /// </summary>
        private static string Rtf(string font, string text) => "{\\rtf1\\ansi\\deff0{\\fonttbl{\\f0 " + font + ";}}\\f0\\fs24\\b " + text + "\\b0}";

        /// <summary>
        /// Wraps the three parts in left, center and right tags.
        /// </summary>
        private static string Part(string left, string center, string right)
        {
            var xml = $"<left>{left}</left><center>{center}</center><right>{right}</right>";
            // The XML is encoded as UTF-16 with Encoding.Unicode, zipped with KDZipLib and
            // Base64-encoded; this is the form the Header and Footer elements hold.
            return Convert.ToBase64String(new KDZipLib().Zip(Encoding.Unicode.GetBytes(xml)));
        }

        /// <summary>Stores for the sheet a print setting with an RTF header and footer in the font (the footer's right part blank), and the other settings given.</summary>
        private static void Print(TestDb db, Guid sheet, string font, string settings = "")
        {
            // The header's center uses &p and &pc, which are expected back as Excel's &P and &N.
            // The footer's right part is an RTF with empty text.
            var print = $"<KDPrintInfo><Header>{Part(Rtf(font, "Left"), Rtf(font, "Page &p of &pc"), Rtf(font, "A/B"))}</Header><Footer>{Part(Rtf(font, "x"), Rtf(font, "y"), Rtf(font, ""))}</Footer>{settings}</KDPrintInfo>";
            // The sheet id fills both FID and FPARAMETEROBJID. The row is stored for user 100001
            // under the key KDS_PrintInfo.
            DBUtils.Execute(db.Ctx, "INSERT INTO T_BAS_USERPARAMETER (FID,FUSERID,FKEY,FPARAMETEROBJID,FPARAMETERS) VALUES (@S,100001,'KDS_PrintInfo',@S,@P)", new List<SqlParam>
            {
                new SqlParam("@S", KDDbType.String, sheet.ToString()), new SqlParam("@P", KDDbType.String, print),
            });
        }

        /// <summary>Stored RTF headers and footers of two reports exported in one call become the print codes of each exported sheet (written as the Excel header and footer), in each RTF's font; a blank part does not stop the next report.</summary>
        [Fact]
        public void StoredHeaderAndFooterBecomePrintCodesOfTheExportedSheet()
        {
            using (var db = NewDb())
            {
                Report(db, R1, "R01", S1);
                Report(db, R2, "R02", S2);
                Print(db, S1, "DejaVu Serif");
                Print(db, S2, "Nimbus Sans");
                // A batch size of 1 writes each report to its own file, so files[i] pairs with
                // fonts[i].
                db.Seed("INSERT INTO T_CR_SYSPARAMETER (FID,FKEY,FVALUE) VALUES (1,'FBatchExportRptCount','1')");

                var files = Svc(db).ExportRpt(db.Ctx, new[] { R1.ToString(), R2.ToString() }, KDSEnums.RptExportType.Excel, "xls");

                Assert.Equal(2, files.Count);
                var fonts = new[] { "DejaVu Serif", "Nimbus Sans" };
                for (int i = 0; i < files.Count; i++)
                {
                    var sheet = Book(files[i]).GetSheet("BS");
                    // Each part is expected as the font in quotes, size 12, bold, then the text.
                    // The blank footer right is not compared.
                    Assert.Equal(new[] { "Left", "Page &P of &N", "A/B", "x", "y" }.Select(t => $"&\"{fonts[i]}\"&12&B{t}"),
                        new[] { sheet.Header.Left, sheet.Header.Center, sheet.Header.Right, sheet.Footer.Left, sheet.Footer.Center });
                }
            }
        }
    }
}
