/*
 * Exercises the report info service's item-data queries against a seeded test database whose
 * catalog is read through sqlite_master. NewDb seeds the base data: one account system,
 * organization, currency and amount unit, three report items (1002 under 1001) and two item data
 * types. Report stores a report row with fixed keys plus one sheet row per workbook built by
 * Sheet. Data writes item-data rows carrying those same keys, and Load reads the report back
 * through GetReportDetail. Each test seeds what it needs, calls one service method and asserts on
 * the returned rows, lists or dictionaries. Every test owns a fresh database, disposed by its
 * using block, and several also check that no temp tables are left behind.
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
using Kingdee.BOS.KDSReportCommon.Enums;
using Kingdee.BOS.KDSReportEntity.Entity;
using Kingdee.BOS.KDSReportEntity.Model;
using Kingdee.BOS.Util;
using Xunit;

namespace KDSService.Tests
{
    /// <summary>Stored item data, recalculation need, formula duplicates and dynamic dimensions of the report info service.</summary>
    public class ReportInfoItemDataTests
    {
        /// <summary>
        /// Column order of every item-data insert; Data writes its VALUES in exactly this order, so
        /// a column added here must be added there at the same place.
        /// </summary>
        private const string DataCols = "FITEMDATAID,FRPTID,FRPTTYPE,FCYCLEID,FACCTSYSTEMID,FORGID,FPOLICYID,FCURRENCYID,FCURRUNITID,FYEAR,FPERIOD,FRPTITEMID,FITEMDATATYPEID,FAMOUNT,FITEMFORMULATYPE,FSHEETNAME,FROW,FCOLUMN,FSHARED";

        /// <summary>
        /// A service is fetched from the factory on every call, bound to the test database's
        /// context; tests call it several times on the same database.
        /// </summary>
        private static IKDSReportInfoService Service(TestDb db) => ServiceFactory.GetKDSReportInfoService(db.Ctx);

        /// <summary>
        /// Passed as the KDS context of each service call; only the subsystem name is set.
        /// </summary>
        private static KDSContext Kds() => new KDSContext { SubSystemName = "KDS" };

        private static TestDb NewDb()
        {
            var db = new TestDb();
            // Base data every test relies on. Report items 9611, 9612 and 9613 carry numbers 1001,
            // 1002 and 1003, with 9612 a child of 9611. Data type 9621 (BAL) gets data
            // automatically with formula Acct(1001); 9622 (OCC) does not, and its formula is a
            // single space. Names are stored under locale 2052.
            db.Seed(@"INSERT INTO T_ORG_ACCOUNTSYSTEM (FACCTSYSTEMID,FNUMBER) VALUES (9601,'AS96');
                INSERT INTO T_ORG_ACCOUNTSYSTEM_L (FPKID,FACCTSYSTEMID,FLOCALEID,FNAME) VALUES (1,9601,2052,'体系96');
                INSERT INTO T_ORG_ORGANIZATIONS (FORGID,FNUMBER) VALUES (9602,'ORG96');
                INSERT INTO T_ORG_ORGANIZATIONS_L (FPKID,FORGID,FLOCALEID,FNAME) VALUES (1,9602,2052,'组织96');
                INSERT INTO T_BD_CURRENCY (FCURRENCYID,FNUMBER) VALUES (9603,'CNY96');
                INSERT INTO T_BD_CURRENCY_L (FPKID,FCURRENCYID,FLOCALEID,FNAME) VALUES (1,9603,2052,'人民币96');
                INSERT INTO T_BD_AMOUNTUNIT (FID,FNUMBER) VALUES (9604,'U96');
                INSERT INTO T_BD_AMOUNTUNIT_L (FPKID,FID,FLOCALEID,FNAME) VALUES (1,9604,2052,'元96');
                INSERT INTO T_BD_RPTITEM (FITEMID,FNUMBER,FPARENTID) VALUES (9611,'1001',0);
                INSERT INTO T_BD_RPTITEM (FITEMID,FNUMBER,FPARENTID) VALUES (9612,'1002',9611);
                INSERT INTO T_BD_RPTITEM (FITEMID,FNUMBER,FPARENTID) VALUES (9613,'1003',0);
                INSERT INTO T_BD_RPTITEMDATATYPE (FDATATYPEID,FNUMBER,FAUTOGETDATA,FFORMULA) VALUES (9621,'BAL','1','Acct(1001)');
                INSERT INTO T_BD_RPTITEMDATATYPE (FDATATYPEID,FNUMBER,FAUTOGETDATA,FFORMULA) VALUES (9622,'OCC','0',' ')");
            // Callers dispose it through their using block.
            return db;
        }

        /// <summary>A zipped one-sheet workbook; cells are given as row, column, tag, value.</summary>
        internal static byte[] Sheet(string name, object sheetTag, params object[] cells)
        {
            // The sheet tag is where the dynamic-scheme methods look for range schemes (see
            // Schemes); the balance sheets pass null.
            var view = new SheetView { SheetName = name, Tag = sheetTag };
            // Cells come in groups of four, so the array length must be a multiple of four or
            // cells[i + 3] reads past the end; BalanceSheet's twelve values give three cells.
            for (int i = 0; i < cells.Length; i += 4)
            {
                // Row and column are zero-based and must be boxed ints, since these are unboxing
                // casts; column 1 is the B column in the addresses CheckItemFormula reports.
                var cell = view.GetCell((int)cells[i], (int)cells[i + 1]);
                // The tag holds the item formula, such as Item(1001,BAL), that the service reads
                // from the cell; the value is the amount it compares and copies.
                cell.Tag = cells[i + 2];
                cell.Value = cells[i + 3];
            }
            // These bytes are what Report stores in FRPTCONTENT and what in-memory sheets take as
            // their content.
            return TestDb.SheetContent(view);
        }

        private static byte[] BalanceSheet()
        {
            // Column B, rows 0 to 2: item 1001 BAL worth 100, 1002 BAL worth 200 and 1003 OCC
            // worth 5. The workbook is named BS, but Report stores its sheet row as Sheet0.
            return Sheet("BS", null, 0, 1, "Item(1001,BAL)", 100m, 1, 1, "Item(1002,BAL)", 200m, 2, 1, "Item(1003,OCC)", 5m);
        }

        private static Guid Report(TestDb db, string number, int year, int rptType, params byte[][] sheets)
        {
            // A new Guid per call keeps reports apart; it is stored in its string form, which is
            // how Data and the link inserts refer to it.
            var id = Guid.NewGuid();
            // Fixed keys shared with Data: cycle 4, account system 9601, org 9602, currency 9603,
            // unit 9604, period 3, policy 9605. The number doubles as the name, which is why
            // CheckItemFormula lists B01 twice.
            DBUtils.Execute(db.Ctx, @"INSERT INTO T_KDS_RPT (FRPTID,FNUMBER,FNAME,FRPTTYPE,FRPTSTYLETYPE,FCYCLEID,FACCTSYSTEMID,FORGID,FCURRENCYID,FCURRUNITID,FYEAR,FPERIOD,FPOLICYID)
                VALUES (@ID,@NO,@NO,@T,0,4,9601,9602,9603,9604,@Y,3,9605)", new List<SqlParam>
            {
                new SqlParam("@ID", KDDbType.String, id.ToString()), new SqlParam("@NO", KDDbType.String, number),
                new SqlParam("@T", KDDbType.Int32, rptType), new SqlParam("@Y", KDDbType.Int32, year),
            });
            // A report may have no sheets, like the second report in
            // CheckItemFormulaListsRepeatsAndSharedItems.
            for (int i = 0; i < sheets.Length; i++)
            {
                // Sheet rows are named Sheet0, Sheet1 and so on by index, whatever the workbook's
                // own name, and FINDEX is that same index. Sheet year follows the report; period
                // and cycle are fixed at 3 and 4.
                DBUtils.Execute(db.Ctx, @"INSERT INTO T_KDS_SHEET (FSHEETID,FRPTID,FSHEETNAME,FRPTCONTENT,FINDEX,FSHEETYEAR,FSHEETPERIOD,FSHEETCYCLEID,FSHEETCURRID,FSHEETCURRUNIT)
                    VALUES (@S,@ID,@N,@C,@I,@Y,3,4,9603,9604)", new List<SqlParam>
                {
                    new SqlParam("@S", KDDbType.String, Guid.NewGuid().ToString()), new SqlParam("@ID", KDDbType.String, id.ToString()),
                    new SqlParam("@N", KDDbType.String, "Sheet" + i), new SqlParam("@C", KDDbType.Binary, sheets[i]),
                    new SqlParam("@I", KDDbType.Int32, i), new SqlParam("@Y", KDDbType.Int32, year),
                });
            }
            return id;
        }

        /// <summary>A stored item-data row of the report's keys (monthly, 2024/3, account system, org, policy, currency, unit of the seeds).</summary>
        private static string Data(long id, Guid rptId, long item, long type, decimal amount, string formulaType = "0", string table = "T_KDS_RPTITEMDATA",
            long org = 9602, int year = 2024, string sheet = "BS", int row = 0, int column = 0, string shared = "0")
        {
            // Values are spliced into the SQL text. Report type 10, cycle 4, account system 9601,
            // policy 9605, currency 9603, unit 9604 and period 3 match Report, so a row belongs to
            // a report's keys unless org or year is overridden. Sheet, row and column default to
            // BS, 0 and 0.
            return $"INSERT INTO {table} ({DataCols}) VALUES ({id},'{rptId}',10,4,9601,{org},9605,9603,9604,{year},3,{item},{type},{amount},'{formulaType}','{sheet}',{row},{column},'{shared}');";
        }

        private static EKDReport Load(TestDb db, Guid id)
        {
            // Reads the stored report and its sheets back, giving the EKDReport that the service
            // methods take.
            return Service(db).GetReportDetail(db.Ctx, Kds(), id, true);
        }

        /// <summary>Both overloads return the stored rows of the report's items for its keys, and drop their temp table.</summary>
        [Fact]
        public void GetItemDataReturnsStoredRowsOfTheReportItems()
        {
            using (var db = NewDb())
            {
                // Report type 10 matches the type Data writes.
                var id = Report(db, "R1", 2024, 10, BalanceSheet());
                // Rows 1 and 2 match the report's keys. Row 3 differs only by org 9699, and row 5
                // pairs item 1001 with OCC, which no cell asks for; both are expected to be left
                // out.
                db.Seed(Data(1, id, 9611, 9621, 100m) + Data(2, id, 9612, 9621, 250m)
                    + Data(3, id, 9611, 9621, 999m, org: 9699) + Data(5, id, 9611, 9622, 1m));
                var report = Load(db, id);

                // Both overloads must give the same rows; the second passes an extra 0.
                foreach (var table in new[] { Service(db).GetItemData(db.Ctx, Kds(), report), Service(db).GetItemData(db.Ctx, Kds(), report, 0) })
                {
                    Assert.NotNull(table);
                    // Row order is not asserted, so rows are sorted by item number first.
                    var rows = table.Rows.Cast<DataRow>().OrderBy(r => r["ItemNumber"].ToString()).ToList();
                    Assert.Equal(new[] { "1001", "1002" }, rows.Select(r => r["ItemNumber"].ToString()));
                    // Amounts are the stored ones: 250 for 1002, not the cell's 200.
                    Assert.Equal(new[] { 100m, 250m }, rows.Select(r => Convert.ToDecimal(r["FAmount"])));
                    Assert.All(rows, r => Assert.Equal("BAL", r["ItemDataTypeNumber"]));
                    // AutoGetData and its formula come from data type BAL's seed row.
                    Assert.Equal("1", rows[0]["AutoGetData"]);
                    Assert.Equal("Acct(1001)", rows[0]["AutoGetDataFormula"]);
                    Assert.Equal(2024L, Convert.ToInt64(rows[0]["Year"]));
                    Assert.Equal(3L, Convert.ToInt64(rows[0]["Period"]));
                    // A stored row without a dimension reports a single space here, whereas a row
                    // filled from a cell in GetItemRelationData reports an empty string.
                    Assert.Equal(" ", rows[0]["RptDimension"]);
                }
                // Counted after both calls, so neither overload may leave a TMP table behind.
                Assert.Equal(0L, db.Scalar<long>("SELECT COUNT(1) FROM sqlite_master WHERE name LIKE 'TMP%'"));
            }
        }

        /// <summary>A report of an archived year reads its item data from that year's archive table.</summary>
        [Fact]
        public void GetItemDataOfAnArchivedYearReadsTheArchiveTable()
        {
            using (var db = NewDb())
            {
                // Year 2019 falls inside the archive range seeded below.
                var id = Report(db, "R2", 2019, 10, BalanceSheet());
                // Creates the archive table by copying the main table's own CREATE statement under
                // the new name, so both tables have the same columns.
                db.Seed(db.Scalar<string>("SELECT sql FROM sqlite_master WHERE name='T_KDS_RPTITEMDATA'").Replace("T_KDS_RPTITEMDATA", "T_KDS_RPTITEMDATA_2020"));
                // The archive entry spans 2018 to 2020, and the table is suffixed with the end
                // year. For the same keys, the main table holds 10 and the archive holds 70.
                db.Seed("INSERT INTO T_KDS_ITEMDATAFILE (FID,FSTARTYEAR,FENDYEAR) VALUES (1,2018,2020);"
                    + Data(1, id, 9611, 9621, 10m, year: 2019) + Data(2, id, 9611, 9621, 70m, table: "T_KDS_RPTITEMDATA_2020", year: 2019));

                var table = Service(db).GetItemData(db.Ctx, Kds(), Load(db, id));

                // A single row of 70 shows that only the archive is read, not both tables.
                Assert.Equal(70m, Convert.ToDecimal(Assert.Single(table.Rows.Cast<DataRow>())["FAmount"]));
            }
        }

        /// <summary>A stored amount that differs from its cell asks for recalculation and is listed as a cause; equal amounts do not.</summary>
        [Fact]
        public void RecalculationIsNeededWhenAStoredAmountDiffersFromItsCell()
        {
            using (var db = NewDb())
            {
                var id = Report(db, "R3", 2024, 10, BalanceSheet());
                // Cell 1001 holds 100, equal to its stored row; cell 1002 holds 200 against a
                // stored 250.
                db.Seed(Data(1, id, 9611, 9621, 100m) + Data(2, id, 9612, 9621, 250m));

                Assert.True(Service(db).IsNeedRecalcItem(db.Ctx, Kds(), id));
                // Only 1002 is a cause, with a gap of 50: the distance between 250 and 200.
                var cause = Assert.Single(Service(db).GetCauseRptRecalItems(db.Ctx, Kds(), id));
                Assert.Equal("1002", cause.ItemNumber);
                Assert.Equal("BAL", cause.ItemDataTypeNumber);
                Assert.Equal(2024, cause.Year);
                Assert.Equal(3, cause.Period);
                Assert.Equal(50m, cause.DiffAmount);
                // The address uses the stored sheet row name Sheet0, not the workbook name BS.
                Assert.Contains("Sheet0", cause.ItemFormulaAdrr);

                // With the stored amount equal to the cell, neither method finds a cause.
                db.Seed("UPDATE T_KDS_RPTITEMDATA SET FAMOUNT=200 WHERE FITEMDATAID=2");
                Assert.False(Service(db).IsNeedRecalcItem(db.Ctx, Kds(), id));
                Assert.Empty(Service(db).GetCauseRptRecalItems(db.Ctx, Kds(), id));

                // A gap of 0.004 is still not listed as a cause.
                db.Seed("UPDATE T_KDS_RPTITEMDATA SET FAMOUNT=200.004 WHERE FITEMDATAID=2");
                Assert.Empty(Service(db).GetCauseRptRecalItems(db.Ctx, Kds(), id));
            }
        }

        /// <summary>Item data linked to the report come with their cell place; report items with no stored data come from their cells.</summary>
        [Fact]
        public void GetItemRelationDataJoinsLinkedDataAndFillsTheRestFromCells()
        {
            using (var db = NewDb())
            {
                var id = Report(db, "R4", 2024, 10, BalanceSheet());
                // This id has no report row; it only marks data belonging elsewhere.
                var other = Guid.NewGuid();
                // Rows 1 and 2 are linked to the report through T_KDS_ITEMINRPT with their cells'
                // places. Row 3 is linked only to the other id and must not appear. Item 1003 has
                // no stored data.
                db.Seed(Data(1, id, 9611, 9621, 100m, row: 0, column: 1) + Data(2, id, 9612, 9621, 250m, row: 1, column: 1) + Data(3, other, 9613, 9622, 9m)
                    + $"INSERT INTO T_KDS_ITEMINRPT (FID,FRPTID,FITEMDATAID) VALUES (1,'{id}',1); INSERT INTO T_KDS_ITEMINRPT (FID,FRPTID,FITEMDATAID) VALUES (2,'{id}',2);"
                    + $"INSERT INTO T_KDS_ITEMINRPT (FID,FRPTID,FITEMDATAID) VALUES (3,'{other}',3)");
                var report = Load(db, id);

                var rows = Service(db).GetItemRelationData(db.Ctx, Kds(), report).Rows.Cast<DataRow>().ToList();

                // 1001 and 1002 come from stored data, 1003 from its cell.
                Assert.Equal(new[] { "1001", "1002", "1003" }, rows.Select(r => r["ItemNumber"].ToString()).OrderBy(s => s));
                var stored = rows.Single(r => r["ItemNumber"].ToString() == "1002");
                // Stored rows keep their stored amount and sheet name (250 and BS) rather than the
                // cell's 200 and Sheet0.
                Assert.Equal(250m, Convert.ToDecimal(stored["FAmount"]));
                Assert.Equal("BS", stored["SheetName"]);
                Assert.Equal("1", stored["Row"].ToString());
                // Each row also carries the report's title and id.
                Assert.Equal(report.TitleInfo, stored["RptTitle"]);
                Assert.Equal(id.ToString(), stored["RptID"]);
                var fromCell = rows.Single(r => r["ItemNumber"].ToString() == "1003");
                // The cell-filled row takes the cell's amount and data type, the stored sheet row
                // name and the cell's row 2.
                Assert.Equal(5m, Convert.ToDecimal(fromCell["FAmount"]));
                Assert.Equal("OCC", fromCell["ItemDataTypeNumber"]);
                Assert.Equal("Sheet0", fromCell["SheetName"]);
                Assert.Equal("2", fromCell["Row"].ToString());
                // For a cell-filled row the dimension is an empty string, unlike the single space
                // of stored rows in GetItemData.
                Assert.Equal("", fromCell["RPTDIMENSION"]);
            }
        }

        /// <summary>The save support resolves item and data-type ids by number and lists the stored rows of the report's keys; an unknown item number is refused.</summary>
        [Fact]
        public void GetDeleteItemDataInfoListsStoredRowsOfTheReportItems()
        {
            using (var db = NewDb())
            {
                var id = Report(db, "R5", 2024, 10, BalanceSheet());
                var other = Guid.NewGuid();
                // All four rows have formula type 1. Row 11 belongs to this report, row 12 to
                // another report with the same keys, row 13 uses OCC for 1001 and row 14 another
                // org. Only 11 and 12 are expected.
                db.Seed(Data(11, id, 9611, 9621, 100m, "1") + Data(12, other, 9612, 9621, 250m, "1") + Data(13, id, 9611, 9622, 1m, "1")
                    + Data(14, id, 9611, 9621, 5m, "1", org: 9699));
                var report = Load(db, id);
                var items = report.GetEKDReportItemList();

                var info = Service(db).GetDeleteItemDataInfo(db.Ctx, Kds(), items, report);

                // The result has five parts: stored row ids, report id by key, item ids, data type
                // ids and amounts by key plus report id.
                Assert.Equal(5, info.Count);
                Assert.Equal(new[] { "11", "12" }, ((List<object>)info[0]).Select(o => o.ToString()).OrderBy(s => s));
                var rptIds = (Dictionary<string, string>)info[1];
                // Keys join item id, data type id, year, period and further fields with '|', as
                // these literals show; the value tells which report stored the row.
                Assert.Equal(id.ToString(), rptIds["9611|9621|2024|3|1| |9603"]);
                Assert.Equal(other.ToString(), rptIds["9612|9621|2024|3|1| |9603"]);
                // One item id for each of the three item numbers in the report's cells.
                Assert.Equal(new long[] { 9611, 9612, 9613 }, ((Dictionary<string, long>)info[2]).Values.OrderBy(v => v));
                // Data type ids: BAL twice and OCC once, matching the three cells.
                Assert.Equal(new long[] { 9621, 9621, 9622 }, ((Dictionary<string, long>)info[3]).Values.OrderBy(v => v));
                // Amounts are keyed by the same key with the report id appended.
                Assert.Equal(250m, ((Dictionary<string, decimal>)info[4])["9612|9621|2024|3|1| |9603|" + other]);
                // The service's TM_CR_RptItemInfo temp tables must be gone afterwards.
                Assert.Equal(0L, db.Scalar<long>("SELECT COUNT(1) FROM sqlite_master WHERE name LIKE 'TM_CR_RptItemInfo%'"));

                // For a financial-analysis report, only rows stored under its own id are listed;
                // rows 11 and 12 share its keys yet are left out.
                var analysis = Report(db, "R5A", 2024, (int)KDSEnums.enuReportType.FINANALYSEREPORT, BalanceSheet());
                db.Seed(Data(21, analysis, 9611, 9621, 1m, "1"));
                var analysisReport = Load(db, analysis);
                var own = Service(db).GetDeleteItemDataInfo(db.Ctx, Kds(), analysisReport.GetEKDReportItemList(), analysisReport);
                Assert.Equal("21", Assert.Single((List<object>)own[0]).ToString());

                // Adding an item whose number 9999 has no report item makes the id lookup fail
                // with an exception naming that number.
                items["x"] = new EKDItem { FItemNumber = "9999", FItemDataTypeNumber = "BAL", FYear = 2024, FPeriod = 3 };
                var e = Assert.Throws<Exception>(() => Service(db).GetDeleteItemDataInfo(db.Ctx, Kds(), items, report));
                Assert.Contains("9999", e.Message);
            }
        }

        /// <summary>Repeated item formulas in the report and items shared with another report are listed with their cells.</summary>
        [Fact]
        public void CheckItemFormulaListsRepeatsAndSharedItems()
        {
            using (var db = NewDb())
            {
                // S1 repeats 1001 at B1 and B3, S2 repeats it at A1, and S3 repeats 1003 at A1 and
                // B3; 1002 appears once.
                var id = Report(db, "R6", 2024, 10,
                    Sheet("S1", null, 0, 1, "Item(1001,BAL)", 1m, 1, 1, "Item(1002,BAL)", 2m, 2, 1, "Item(1001,BAL)", 3m),
                    Sheet("S2", null, 0, 0, "Item(1001,BAL)", 4m),
                    Sheet("S3", null, 0, 0, "Item(1003,BAL)", 5m, 2, 1, "Item(1003,BAL)", 6m));
                // A second report with no sheets. Stored row 21 of item 1002 is marked shared and
                // linked to both reports.
                var other = Report(db, "B01", 2024, 10);
                db.Seed(Data(21, other, 9612, 9621, 2m, shared: "1")
                    + $"INSERT INTO T_KDS_ITEMINRPT (FID,FRPTID,FITEMDATAID) VALUES (1,'{id}',21); INSERT INTO T_KDS_ITEMINRPT (FID,FRPTID,FITEMDATAID) VALUES (2,'{other}',21)");

                // Each result row is flattened to its seven fields joined by '|'.
                var rows = Service(db).CheckItemFormula(db.Ctx, Kds(), Load(db, id)).Rows.Cast<DataRow>().Select(r => string.Join("|", r.ItemArray)).ToList();

                // Repeat rows name the first cell by workbook sheet name and A1 address, then
                // three empty fields, then the repeating cell; its sheet is left empty when it is
                // the same sheet. Both later uses of 1001 pair with S1 B1. The shared row names
                // the stored sheet row Sheet0, 1002's cell B2, and the other report's id, number
                // and name.
                Assert.Equal(new[]
                {
                    "S1|B1|||||B3",
                    "S1|B1||||S2|A1",
                    "S3|A1|||||B3",
                    "Sheet0|B2|" + other + "|B01|B01||",
                }, rows);
            }
        }

        /// <summary>Across reports: a template reusing an item is reported first; otherwise report item data are paired with the consolidation data of their scope.</summary>
        [Fact]
        public void CheckItemFormulaOnReportIdsFindsTemplateRepeatsOrPairsWithConsolidationData()
        {
            using (var db = NewDb())
            {
                // One sheet uses item 1001 twice, at A1 and at row 3, column 2, with different
                // middle arguments; the second use is the reported repeat.
                var repeated = Report(db, "R7", 2024, 10, Sheet("S1", null, 0, 0, "Item(1001,A,BAL)", 1m, 3, 2, "Item(1001,B,BAL)", 2m));
                var plain = Report(db, "R8", 2024, 10, BalanceSheet());

                // Only R7 yields a row, even though R8 comes first in the list.
                var repeat = Assert.Single(Service(db).CheckItemFormula(db.Ctx, new List<string> { plain.ToString(), repeated.ToString() }));
                Assert.Equal("R7", repeat.rptNumber);
                Assert.Equal("Sheet0", repeat.sheetName);
                // Row and column are zero-based, as in Sheet, and the sheet name is the stored row
                // name Sheet0.
                Assert.Equal(3, repeat.row);
                Assert.Equal(2, repeat.column);

                // Links stored row 31 to R8 and gives R8 scope 77 under scope type 70 and report
                // scope 71. Consolidation rows 41 and 42 match the keys but differ in original
                // scope: 77 and 78.
                db.Seed(Data(31, plain, 9611, 9621, 100m, sheet: "BS", row: 0, column: 1)
                    + $"INSERT INTO T_KDS_ITEMINRPT (FID,FRPTID,FITEMDATAID) VALUES (1,'{plain}',31);"
                    + $"INSERT INTO T_CR_RPTEXTENSION (FRPTID,FSCOPEID,FREPORTSCOPETYPEID,FREPORTSCOPEID) VALUES ('{plain}',77,70,71);"
                    + "INSERT INTO T_CR_RPTITEMDATA (FITEMDATAID,FRPTTYPE,FCYCLEID,FACCTSYSTEMID,FORGID,FPOLICYID,FSCOPETYPEID,FSCOPEID,FORIGSCOPEID,FRPTITEMID,FITEMDATATYPEID,FYEAR,FPERIOD,FCURRENCYID,FCURRUNITID,FITEMFORMULATYPE) VALUES (41,10,4,9601,9602,9605,70,71,77,9611,9621,2024,3,9603,9604,'0');"
                    + "INSERT INTO T_CR_RPTITEMDATA (FITEMDATAID,FRPTTYPE,FCYCLEID,FACCTSYSTEMID,FORGID,FPOLICYID,FSCOPETYPEID,FSCOPEID,FORIGSCOPEID,FRPTITEMID,FITEMDATATYPEID,FYEAR,FPERIOD,FCURRENCYID,FCURRUNITID,FITEMFORMULATYPE) VALUES (42,10,4,9601,9602,9605,70,71,78,9611,9621,2024,3,9603,9604,'0')");

                // Only row 41, whose original scope equals the report's scope 77, pairs with
                // stored row 31.
                var pair = Assert.Single(Service(db).CheckItemFormula(db.Ctx, new List<string> { plain.ToString() }));
                Assert.Equal(41L, pair.crItemDataId);
                Assert.Equal(31L, pair.kdsItemDataId);
                Assert.Equal("R8", pair.rptNumber);
                // The place comes from the stored row: sheet BS, row 0, column 1.
                Assert.Equal("BS", pair.sheetName);
                Assert.Equal(0, pair.row);
                Assert.Equal(1, pair.column);
                // No TMP temp tables remain after these calls.
                Assert.Equal(0L, db.Scalar<long>("SELECT COUNT(1) FROM sqlite_master WHERE name LIKE 'TMP%'"));
            }
        }

        private static Dictionary<string, object> Schemes(long itemId, int yearOffset, params int[] dimensionIds)
        {
            // One scheme holding one item of data type BAL. Year acts as an offset from the report
            // year, as the summary test shows, where -1 reaches 2023 data.
            var scheme = new KDDynamicRangeScheme();
            scheme.Items.Add(new KDDynamicReportItem { ItemID = itemId, ItemDataTypeID = 9621, Year = yearOffset, Period = 0 });
            // One dimension item per id, numbered D and named Dim followed by the id.
            scheme.Dimensions.AddRange(dimensionIds.Select(d => new KDDynamicDimensionItem(d, "D" + d, "Dim" + d)));
            // The schemes are wrapped under the DynamicRangeSchemes key, the form the sheet tag
            // takes for the service to find them.
            return new Dictionary<string, object> { { "DynamicRangeSchemes", new KDDynamicRangeSchemeGroup { scheme } } };
        }

        /// <summary>Only sheets whose tag holds range schemes are listed, by sheet index.</summary>
        [Fact]
        public void GetDynamicReportSchemesListsTheSheetsWithSchemes()
        {
            using (var db = NewDb())
            {
                // Sheet 0 has no tag; sheet 1 carries one scheme of item 9612 with dimension 7.
                var id = Report(db, "R9", 2024, 10, BalanceSheet(), Sheet("Dyn", Schemes(9612, -1, 7)));

                var schemes = Service(db).GetDynamicReportSchemes(Load(db, id));

                var pair = Assert.Single(schemes);
                // The key is the sheet index, so the untagged sheet 0 is absent.
                Assert.Equal(1, pair.Key);
                var scheme = Assert.Single(pair.Value);
                Assert.Equal(9612L, Assert.Single(scheme.Items).ItemID);
                Assert.Equal(7, Assert.Single(scheme.Dimensions).DimensionId);
            }
        }

        /// <summary>A consolidation report's dimension combinations with data in its scope or child scopes; the sheet overload keeps one sheet's.</summary>
        [Fact]
        public void GetDynamicReportSummaryDimensionDataGroupsTheCombinationsWithData()
        {
            using (var db = NewDb())
            {
                // Dimensions 2, 5 and 7 get names. Combination keys K1, K2 and K4 cover dimensions
                // 2,5 and K3 covers 7, each with its entry values; scope entry 72 has parent 71.
                // Row 1 is scope 71 in 2024 with K1. Row 2 has scope 0 but original scope 72 with
                // K2. Row 3 is item 9611 in 2023 with K4, and row 4 is item 9612 in 2023 with K3.
                db.Seed(@"INSERT INTO T_CR_DIMENSION (FID,FNUMBER) VALUES (2,'D02'); INSERT INTO T_CR_DIMENSION (FID,FNUMBER) VALUES (5,'D05'); INSERT INTO T_CR_DIMENSION (FID,FNUMBER) VALUES (7,'D07');
                    INSERT INTO T_CR_DIMENSION_L (FPKID,FID,FLOCALEID,FNAME) VALUES (1,2,2052,'客户'); INSERT INTO T_CR_DIMENSION_L (FPKID,FID,FLOCALEID,FNAME) VALUES (2,5,2052,'供应商');
                    INSERT INTO T_CR_DIMENSION_L (FPKID,FID,FLOCALEID,FNAME) VALUES (3,7,2052,'部门');
                    INSERT INTO T_KDS_RPTDIMENSIONDATA VALUES ('K1','2,5'); INSERT INTO T_KDS_RPTDIMENSIONDATA VALUES ('K2','2,5'); INSERT INTO T_KDS_RPTDIMENSIONDATA VALUES ('K3','7');
                    INSERT INTO T_KDS_RPTDIMENSIONDATA VALUES ('K4','2,5');
                    INSERT INTO T_KDS_RPTDIMENSIONENTRY VALUES ('K1',2,'c1','C1','Cust1'); INSERT INTO T_KDS_RPTDIMENSIONENTRY VALUES ('K1',5,'s1','S1','Supp1');
                    INSERT INTO T_KDS_RPTDIMENSIONENTRY VALUES ('K2',2,'c2','C2','Cust2'); INSERT INTO T_KDS_RPTDIMENSIONENTRY VALUES ('K2',5,'s2','S2','Supp2');
                    INSERT INTO T_KDS_RPTDIMENSIONENTRY VALUES ('K3',7,'d1','DP1','Dept1');
                    INSERT INTO T_KDS_RPTDIMENSIONENTRY VALUES ('K4',2,'c4','C4','Cust4'); INSERT INTO T_KDS_RPTDIMENSIONENTRY VALUES ('K4',5,'s4','S4','Supp4');
                    INSERT INTO T_CR_SCOPE (FID,FENTRYID,FPARENTID) VALUES (70,72,71);
                    INSERT INTO T_CR_RPTITEMDATA (FITEMDATAID,FRPTTYPE,FCYCLEID,FPOLICYID,FSCOPETYPEID,FSCOPEID,FRPTITEMID,FITEMDATATYPEID,FYEAR,FPERIOD,FCURRENCYID,FCURRUNITID,FITEMFORMULATYPE,FRPTDIMENSION)
                        VALUES (1,1,4,9605,70,71,9611,9621,2024,3,9603,9604,'2','K1');
                    INSERT INTO T_CR_RPTITEMDATA (FITEMDATAID,FRPTTYPE,FCYCLEID,FPOLICYID,FSCOPETYPEID,FSCOPEID,FORIGSCOPEID,FRPTITEMID,FITEMDATATYPEID,FYEAR,FPERIOD,FCURRENCYID,FCURRUNITID,FITEMFORMULATYPE,FRPTDIMENSION)
                        VALUES (2,2,4,9605,70,0,72,9611,9621,2024,3,9603,9604,'2','K2');
                    INSERT INTO T_CR_RPTITEMDATA (FITEMDATAID,FRPTTYPE,FCYCLEID,FPOLICYID,FSCOPETYPEID,FSCOPEID,FRPTITEMID,FITEMDATATYPEID,FYEAR,FPERIOD,FCURRENCYID,FCURRUNITID,FITEMFORMULATYPE,FRPTDIMENSION)
                        VALUES (3,1,4,9605,70,71,9611,9621,2023,3,9603,9604,'2','K4');
                    INSERT INTO T_CR_RPTITEMDATA (FITEMDATAID,FRPTTYPE,FCYCLEID,FPOLICYID,FSCOPETYPEID,FSCOPEID,FRPTITEMID,FITEMDATATYPEID,FYEAR,FPERIOD,FCURRENCYID,FCURRUNITID,FITEMFORMULATYPE,FRPTDIMENSION)
                        VALUES (4,1,4,9605,70,71,9612,9621,2023,3,9603,9604,'2','K3')");
                // Built in memory, not stored: year 2024, period 3, scope 71.
                var report = new CREKDReport
                {
                    FYear = 2024, FPeriod = 3, FScopeTypeId = 70, FScopeId = 71, FAcctPolicyId = 9605, FCurrencyID = 9603, FCurrUnitID = 9604,
                    FCycleID = KDSEnums.enuCycle.Month,
                };
                // Sheet A asks for 9611 in the report year with dimensions 5 and 2; sheet B asks
                // for 9612 one year back with dimension 7.
                report.Sheets.Add(new EKDSheet { FName = "A", FRptContent = Sheet("A", Schemes(9611, 0, 5, 2)) });
                report.Sheets.Add(new EKDSheet { FName = "B", FRptContent = Sheet("B", Schemes(9612, -1, 7)) });

                var all = Service(db).GetDynamicReportSummaryDimensionData(db.Ctx, Kds(), report);

                // Row 3 drops out because sheet A wants 9611 in 2024, while row 4 stays because
                // sheet B's offset of -1 reaches 2023. Groups are keyed by dimension list.
                Assert.Equal(new[] { "2,5", "7" }, all.Keys.OrderBy(k => k));
                // Rows 1 and 2 give the combinations c1|s1 and c2|s2, with child scope 72 counting
                // for scope 71.
                Assert.Equal(new[] { "c1|s1", "c2|s2" }, all["2,5"].Select(g => string.Join("|", g.OrderBy(d => d.DimensionItem.ColumnRelativePosition).Select(d => d.ID))).OrderBy(s => s));
                var supplier = all["2,5"].SelectMany(g => g).First(d => d.ID == "s1");
                // Dimension 5 is listed first in sheet A's scheme yet sits at position 1. Its
                // number and title come from T_CR_DIMENSION and its locale-2052 name, not from the
                // scheme's D5 and Dim5.
                Assert.Equal(1, supplier.DimensionItem.ColumnRelativePosition);
                Assert.Equal("D05", supplier.DimensionItem.DimensionNumber);
                Assert.Equal("供应商", supplier.DimensionItem.DimensionTitle);
                Assert.Equal("Supp1", supplier.Name);
                Assert.Equal("Dept1", Assert.Single(Assert.Single(all["7"])).Name);

                // The overload with 1 keeps sheet B only, so only combination 7 remains.
                var second = Service(db).GetDynamicReportSummaryDimensionData(db.Ctx, Kds(), report, 1);
                Assert.Equal("7", Assert.Single(second).Key);
            }
        }

        /// <summary>Dimension numbers map to the flex item number of their base-data type, or null when none.</summary>
        [Fact]
        public void GetRptDimensionAndFlexItemNumberMapMapsDimensionsToFlexItems()
        {
            using (var db = NewDb())
            {
                // Only BD_Customer has a flex item property; dimension 7 exists but is not asked
                // for.
                db.Seed(@"INSERT INTO T_CR_DIMENSION (FID,FNUMBER,FBASEDATATYPE) VALUES (2,'D02','BD_Customer'); INSERT INTO T_CR_DIMENSION (FID,FNUMBER,FBASEDATATYPE) VALUES (5,'D05','BD_Supplier');
                    INSERT INTO T_CR_DIMENSION (FID,FNUMBER,FBASEDATATYPE) VALUES (7,'D07','BD_Dept');
                    INSERT INTO T_BD_FLEXITEMPROPERTY (FID,FNUMBER,FVALUESOURCE) VALUES ('f1','FLEX4','BD_Customer')");

                var map = Service(db).GetRptDimensionAndFlexItemNumberMap(db.Ctx, new[] { 2, 5 });

                // One entry per requested id, keyed by dimension number.
                Assert.Equal(2, map.Count);
                Assert.Equal("FLEX4", map["D02"]);
                // D05's base-data type has no flex property, so it maps to null rather than being
                // left out.
                Assert.Null(map["D05"]);
            }
        }

        /// <summary>A report has adjustment entries only when an entry names an existing item and data type.</summary>
        [Fact]
        public void IsReportHasBeforeAdjustEntryNeedsAnEntryWithItemAndDataType()
        {
            using (var db = NewDb())
            {
                Guid withEntry = Guid.NewGuid(), danglingEntry = Guid.NewGuid(), noEntry = Guid.NewGuid();
                // withEntry has an entry naming item 9612 and type 9621, both seeded. Each of
                // danglingEntry's two entries names one unseeded id: item 9699 in one, data type
                // 9699 in the other. noEntry has no header row.
                db.Seed($@"INSERT INTO T_CR_ADJUSTENTRYINRPT (FID,FRPTID) VALUES (1,'{withEntry}'); INSERT INTO T_CR_ADJUSTENTRYINRPT (FID,FRPTID) VALUES (2,'{danglingEntry}');
                    INSERT INTO T_CR_ADJUSTENTRYINRPTENTRY (FENTRYID,FID,FRPTITEMID,FITEMDATATYPEID,FTOTALAMOUNT) VALUES (1,1,9612,9621,10);
                    INSERT INTO T_CR_ADJUSTENTRYINRPTENTRY (FENTRYID,FID,FRPTITEMID,FITEMDATATYPEID,FTOTALAMOUNT) VALUES (2,2,9699,9621,10);
                    INSERT INTO T_CR_ADJUSTENTRYINRPTENTRY (FENTRYID,FID,FRPTITEMID,FITEMDATATYPEID,FTOTALAMOUNT) VALUES (3,2,9611,9699,10)");

                Assert.True(Service(db).IsReportHasBeforeAdjustEntry(db.Ctx, withEntry));
                // Each of its entries lacks either the item or the data type, so it counts as
                // having none.
                Assert.False(Service(db).IsReportHasBeforeAdjustEntry(db.Ctx, danglingEntry));
                // No header row at all also gives false.
                Assert.False(Service(db).IsReportHasBeforeAdjustEntry(db.Ctx, noEntry));
            }
        }
    }
}
