/*
 * Checks the profit-centre summary service against a seeded test database. NewDb builds one
 * organisation's profit-centre tree, plus rows that must be filtered out, and Param fixes the
 * query. Leaf amounts are summed over the requested periods and added into every ancestor, up to
 * an organisation row keyed by the negative organisation id. One test reads the result into a
 * DynamicObjectType the caller supplies, and one turns on dimension rows, which hang below their
 * leaf and change which amounts count.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.KDSReportEntity.BusinessClass;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Xunit;

namespace KDSService.Tests
{
    /// <summary>The adjustment-table summary: a profit-centre tree with its leaf amounts rolled up to the organisation.</summary>
    public class AmbSummaryTests
    {
        /// <summary>
        /// Column list shared by every T_KDS_RPTITEMDATA insert: the first seven values are fixed
        /// per row, and the seed strings supply the rest in this order.
        /// </summary>
        private const string DataCols = "FRPTTYPE,FCYCLEID,FACCTSYSTEMID,FPOLICYID,FCURRENCYID,FCURRUNITID,FYEAR,FPROFITCENTERID,FRPTITEMID,FITEMDATATYPEID,FPERIOD,FAMOUNT,FITEMFORMULATYPE,FRPTDIMENSION";

        // Org 9701: 9711 > 9712 > (9713, 9714), 9711 > 9715. Org 9702 (9721) is not chosen.
        private static TestDb NewDb()
        {
            var db = new TestDb();
            db.Seed(@"INSERT INTO T_ORG_ORGANIZATIONS (FORGID,FNUMBER) VALUES (9701,'O97');
                INSERT INTO T_ORG_ORGANIZATIONS_L (FPKID,FORGID,FLOCALEID,FNAME) VALUES (1,9701,2052,'组织97');
                INSERT INTO T_ORG_ORGANIZATIONS (FORGID,FNUMBER) VALUES (9702,'O98');
                INSERT INTO T_ORG_ORGANIZATIONS_L (FPKID,FORGID,FLOCALEID,FNAME) VALUES (2,9702,2052,'组织98');
                INSERT INTO T_BD_PROFITSYSTEM (FPROFITSYSTEMID,FACCTSYSTEMID,FORGID) VALUES (9705,9700,9701);
                INSERT INTO T_BD_PROFITSYSTEM (FPROFITSYSTEMID,FACCTSYSTEMID,FORGID) VALUES (9706,9700,9702)");
            // Each string holds id, number, profit system and parent id, and parent 0 marks a
            // root. 9721 sits in profit system 9706, which belongs to organisation 9702, and that
            // organisation is not chosen.
            foreach (var pc in new[] { "9711,'P1',9705,0", "9712,'P1.1',9705,9711", "9713,'P1.1.1',9705,9712", "9714,'P1.1.2',9705,9712", "9715,'P1.2',9705,9711", "9721,'Q1',9706,0" })
            {
                string id = pc.Split(',')[0];
                db.Seed($@"INSERT INTO T_BD_PROFITCENTER (FPROFITCENTERID,FNUMBER,FPROFITSYSTEMID,FPARENTPROFITCENTERID) VALUES ({pc});
                    INSERT INTO T_BD_PROFITCENTER_L (FPKID,FPROFITCENTERID,FLOCALEID,FNAME) VALUES ({id},{id},2052,'N{id}')");
            }
            // pc, item, type, period, amount, formula type, dimension (report type 51 unless given)
            foreach (var d in new[]
            {
                "9713,77,1,1,10,'0',' '", "9713,77,1,2,5,'0',' '", "9713,78,2,3,3,'0',' '", "9714,77,1,1,20,'0',' '",
                "9715,77,1,1,40,'0',' '", "9715,77,2,1,1,'0',' '", "9721,77,1,1,500,'0',' '",
                "9713,77,1,4,1000,'0',' '", "9713,79,1,1,1000,'0',' '", "9712,77,1,1,1000,'0',' '",
                "9713,77,1,1,6,'1','D1'", "9713,77,1,1,4,'1','D2'", "9715,77,1,1,7,'1','D1'",
            })
            {
                // These rows must be dropped: 9721 is outside organisation 9701, period 4 is past
                // EndPeriod 3, item 79 is not requested, and the 1000 on 9712 sits on a non-leaf.
                // The formula-type '1' rows carry dimensions D1 and D2 and count only when
                // dimensions are shown.
                db.Seed($"INSERT INTO T_KDS_RPTITEMDATA ({DataCols}) VALUES (51,4,9700,1,1,1,2024,{d})");
            }
            // This row matches a counted row's key but has report type 1 instead of 51, so its
            // 1000 must appear in no total.
            db.Seed($"INSERT INTO T_KDS_RPTITEMDATA ({DataCols}) VALUES (1,4,9700,1,1,1,2024,9713,77,1,1,1000,'0',' ')");
            return db;
        }

        private static AmbSummaryReportParam Param(bool showDimension = false) => new AmbSummaryReportParam
        {
            AcctSystemId = 9700, OrgIds = new List<long> { 9701 }, RptItemIds = new List<long> { 77, 78 }, ItemDataTypeIds = new List<long> { 1, 2 },
            AcctPolicyId = 1, CurrencyId = 1, CurrencyUnitId = 1, ReportCycle = 4, Year = 2024, StartPeriod = 1, EndPeriod = 3, IsShowDimension = showDimension,
        };

        private static IKDSAmbService Service(TestDb db) => ServiceFactory.GetService<IKDSAmbService>(db.Ctx);

        private static decimal Value(DataRow row, string col) => Convert.ToDecimal(row[col]);

        [Fact]
        public void SummaryTableHoldsTreeWithOwnAndRolledUpValues()
        {
            using (var db = NewDb())
            {
                var dt = Service(db).GetSummaryReportData(db.Ctx, Param());
                var rows = dt.Rows.Cast<DataRow>().ToDictionary(r => Convert.ToInt64(r["FProfitID"]));
                // The result has five centres plus the organisation row -9701; 9721 is absent.
                Assert.Equal(new long[] { -9701, 9711, 9712, 9713, 9714, 9715 }, rows.Keys.OrderBy(k => k));
                // There is one amount column per item and data-type pair, in item-then-type order.
                // F__78_1 exists even though no row feeds it.
                Assert.Equal(new[] { "F__77_1", "F__77_2", "F__78_1", "F__78_2" }, dt.Columns.Cast<DataColumn>().Select(c => c.ColumnName).Where(n => n.StartsWith("F__")));
                // Traced for F__77_1: 9713 = 10 + 5 (periods 1 and 2), 9712 = 15 + 20, and 9711 =
                // 35 + 40 = 75. The organisation row repeats its single root's 75.
                var expected = new Dictionary<long, decimal[]>
                {
                    // F__77_1, F__77_2, F__78_1, F__78_2
                    { 9713, new[] { 15m, 0, 0, 3 } }, { 9714, new[] { 20m, 0, 0, 0 } }, { 9715, new[] { 40m, 1, 0, 0 } },
                    { 9712, new[] { 35m, 0, 0, 3 } }, { 9711, new[] { 75m, 1, 0, 3 } }, { -9701, new[] { 75m, 1, 0, 3 } },
                };
                foreach (var e in expected)
                {
                    Assert.Equal(e.Value, new[] { "F__77_1", "F__77_2", "F__78_1", "F__78_2" }.Select(c => Value(rows[e.Key], c)));
                }
                Assert.Equal("组织97", rows[-9701]["FName"]);
                Assert.Equal(0L, Convert.ToInt64(rows[-9701]["FParentProfitID"]));
                // The root centre is stored with parent 0 and is placed under the organisation
                // row, which becomes the top.
                Assert.Equal(-9701L, Convert.ToInt64(rows[9711]["FParentProfitID"]));
                Assert.Equal(new[] { 0, 1, 2, 3, 3, 2 }, new long[] { -9701, 9711, 9712, 9713, 9714, 9715 }.Select(k => Convert.ToInt32(rows[k]["FLevel"])));
                // FProfitDetailType is 1 for leaves and 0 for the organisation row and for centres
                // with children.
                Assert.Equal(new[] { 0, 0, 0, 1, 1, 1 }, new long[] { -9701, 9711, 9712, 9713, 9714, 9715 }.Select(k => Convert.ToInt32(rows[k]["FProfitDetailType"])));
                Assert.Equal("N9713", rows[9713]["FName"]);
            }
        }

        [Fact]
        public void SummaryObjectsFillTheGivenTypeFromTheGivenColumnMap()
        {
            using (var db = NewDb())
            {
                var type = new DynamicObjectType("AmbRow");
                // The property is registered in lower case but read as FProfitID below, so the
                // test expects names to match without regard to case.
                type.RegisterSimpleProperty("fprofitid", typeof(long));
                type.RegisterSimpleProperty("FName", typeof(string));
                type.RegisterSimpleProperty("F__77_1", typeof(decimal));
                // F__78_2 is mapped but not registered on the type, so the objects must simply
                // lack it.
                var map = new Dictionary<string, Tuple<long, long>> { { "F__77_1", Tuple.Create(77L, 1L) }, { "F__78_2", Tuple.Create(78L, 2L) } };
                var objs = Service(db).GetSummaryReportData(db.Ctx, type, map, Param());
                Assert.Equal(6, objs.Count);
                Assert.All(objs, o => Assert.Same(type, o.DynamicObjectType));
                var byId = objs.ToDictionary(o => (long)o["FProfitID"]);
                Assert.Equal(75m, byId[-9701]["F__77_1"]);
                Assert.Equal(35m, byId[9712]["F__77_1"]);
                Assert.Equal(15m, byId[9713]["F__77_1"]);
                Assert.Equal("N9712", byId[9712]["FName"]);
                Assert.False(byId[9713].Contains("F__78_2"));
                // The service must leave no temporary table behind.
                Assert.Equal(0, db.Scalar<int>("SELECT COUNT(*) FROM sqlite_temp_master WHERE type='table'"));
            }
        }

        [Fact]
        public void DimensionRowsGoUnderTheirLeafAndRollUpToTheTop()
        {
            using (var db = NewDb())
            {
                var dt = Service(db).GetSummaryReportData(db.Ctx, Param(true));
                var rows = dt.Rows.Cast<DataRow>().ToList();
                var dims = rows.Where(r => Convert.ToInt32(r["FProfitDetailType"]) == 2).OrderBy(r => Convert.ToInt64(r["FProfitID"])).ToList();
                Assert.Equal(new[] { "9713:D1:4:6", "9713:D2:4:4", "9715:D1:3:7" },
                    dims.Select(r => $"{r["FParentProfitID"]}:{r["FDimension"]}:{r["FLevel"]}:{Value(r, "F__77_1"):0.##}"));
                // Dimension rows get new ids that continue past the tree's highest id, 9715.
                Assert.Equal(new long[] { 9716, 9717, 9718 }, dims.Select(r => Convert.ToInt64(r["FProfitID"])));
                Assert.Equal("N9713", dims[0]["FName"]);
                // In this mode the sums come only from the formula-type '1' rows: 9713 = 6 + 4,
                // 9714 has none so 0, and 9711 = 10 + 7 = 17.
                var total = rows.ToDictionary(r => Convert.ToInt64(r["FProfitID"]), r => Value(r, "F__77_1"));
                Assert.Equal(10m, total[9713]);
                Assert.Equal(0m, total[9714]);
                Assert.Equal(7m, total[9715]);
                Assert.Equal(10m, total[9712]);
                Assert.Equal(17m, total[9711]);
                Assert.Equal(17m, total[-9701]);
            }
        }
    }
}
