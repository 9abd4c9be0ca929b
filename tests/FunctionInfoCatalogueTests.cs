/*
 * Exercises the function-info service against small seeded tables. The checks cover book, currency
 * and calendar look-ups, scope and distribution flags, the custom-function catalogue and its
 * cache, custom formulas, flex numbers, template edit rights, control strengths and sample
 * resolution. Each test seeds a fresh TestDb, resolves the service with Svc and compares results,
 * usually sorted so row order does not matter. Functions and Calendar are seed scripts shared by
 * several tests, and SeedPeriods adds three years of monthly periods to calendar 50.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.App.KDSService;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.KDSReportCommon.Enums;
using Kingdee.BOS.KDSReportEntity.Entity;
using Kingdee.BOS.KDSReportEntity.Model;
using Kingdee.BOS.Orm.DataEntity;
using Xunit;

namespace KDSService.Tests
{
    /// <summary>Look-ups, the function catalogue, custom formulas and control rules of the function-info service.</summary>
    public class FunctionInfoCatalogueTests
    {
        /// <summary>
        /// Group G01 has three functions. AMT is plain, PRE is marked FISSYSPRESET '1', and OFF has
        /// FFORBIDSTATUS 'B'. The catalogue tests expect AMT and PRE to be listed and OFF to be
        /// left out. AMT's parameters 3, 4 and 21 (seq 1 to 3) carry a null rule, a ValueType 1
        /// rule and a ValueType 2 rule; PRE has one ValueType 2 rule.
        /// </summary>
        private const string Functions = @"
            INSERT INTO T_CR_FUNCTIONGROUP (FID,FNUMBER) VALUES (1,'G01');
            INSERT INTO T_CR_FUNCTIONGROUP_L (FPKID,FID,FLOCALEID,FNAME) VALUES (1,1,2052,'Ledger');
            INSERT INTO T_CR_CUSTOMFUNCTION (FID,FNUMBER,FGROUPNUMBER,FSOURCETYPE) VALUES (11,'AMT',  'G01',2);
            INSERT INTO T_CR_CUSTOMFUNCTION_L (FPKID,FID,FLOCALEID,FNAME) VALUES (1,11,2052,'Amount');
            INSERT INTO T_CR_CUSTOMFUNCTION (FID,FNUMBER,FGROUPNUMBER,FSOURCETYPE,FISSYSPRESET) VALUES (12,'PRE','G01',3,'1');
            INSERT INTO T_CR_CUSTOMFUNCTION (FID,FNUMBER,FGROUPNUMBER,FSOURCETYPE,FFORBIDSTATUS) VALUES (13,'OFF','G01',4,'B');
            INSERT INTO T_CR_FUNCTIONPARAM (FID,FSEQ,FPARAMETERID,FDEFVALUERULE) VALUES (11,1,3,NULL);
            INSERT INTO T_CR_FUNCTIONPARAM (FID,FSEQ,FPARAMETERID,FDEFVALUERULE) VALUES (11,2,4,'{""ValueType"":""1"",""Value"":""7""}');
            INSERT INTO T_CR_FUNCTIONPARAM (FID,FSEQ,FPARAMETERID,FDEFVALUERULE) VALUES (11,3,21,'{""ValueType"":""2"",""Value"":""7""}');
            INSERT INTO T_CR_FUNCTIONPARAM (FID,FSEQ,FPARAMETERID,FDEFVALUERULE) VALUES (12,1,27,'{""ValueType"":""2"",""Value"":""8""}')";

        private static IKDSFunctionInfoService Svc(TestDb db) => ServiceFactory.GetKDSFunctionInfoService(db.Ctx);

        /// <summary>
        /// Report R1 uses policy 5 and calendar 50. Policy 6 and calendar 60 hold a period of their
        /// own, and the range results show only calendar 50's periods.
        /// </summary>
        private const string Calendar = @"
            INSERT INTO T_KDS_RPT (FRPTID,FPOLICYID) VALUES ('R1',5);
            INSERT INTO T_FA_ACCTPOLICY (FACCTPOLICYID,FACCTCALENDARID) VALUES (5,50);
            INSERT INTO T_BD_ACCOUNTCALENDAR (FID,FPERIODCOUNT) VALUES (50,12);
            INSERT INTO T_FA_ACCTPOLICY (FACCTPOLICYID,FACCTCALENDARID) VALUES (6,60);
            INSERT INTO T_BD_ACCOUNTCALENDAR (FID,FPERIODCOUNT) VALUES (60,12);
            INSERT INTO T_BD_ACCOUNTPERIOD (FID,FYEAR,FPERIOD,FQUARTER) VALUES (60,2023,12,4)";

        private static void SeedPeriods(TestDb db)
        {
            db.Seed(Calendar);
            foreach (int year in new[] { 2022, 2023, 2024 })
            {
                for (int p = 1; p <= 12; p++)
                {
                    // The quarter is (p + 2) / 3 in integer division, so periods 10 to 12 fall in
                    // quarter 4.
                    db.Seed($"INSERT INTO T_BD_ACCOUNTPERIOD (FID,FYEAR,FPERIOD,FQUARTER) VALUES (50,{year},{p},{(p + 2) / 3})");
                }
            }
        }

        [Fact]
        public void AcctBookLookupsReadTheMainBookItsPeriodsAndCurrencyDigits()
        {
            using (var db = new TestDb())
            {
                // Book 32 has FBOOKTYPE '1' and is expected as the default for system 1 and org
                // 100, while book 31 with '2' is not. Calendar 50 has a period 13 in 2024, so the
                // largest period for 2024 is 13.
                db.Seed(@"INSERT INTO T_BD_ACCOUNTBOOK (FBOOKID,FNUMBER,FACCTSYSTEMID,FACCOUNTORGID,FBOOKTYPE,FPERIODID) VALUES (31,'SUB',1,100,'2',50);
                          INSERT INTO T_BD_ACCOUNTBOOK (FBOOKID,FNUMBER,FACCTSYSTEMID,FACCOUNTORGID,FBOOKTYPE,FPERIODID) VALUES (32,'MAIN',1,100,'1',50);
                          INSERT INTO T_BD_ACCOUNTPERIOD (FID,FYEAR,FPERIOD) VALUES (50,2024,1);
                          INSERT INTO T_BD_ACCOUNTPERIOD (FID,FYEAR,FPERIOD) VALUES (50,2024,13);
                          INSERT INTO T_BD_ACCOUNTPERIOD (FID,FYEAR,FPERIOD) VALUES (50,2025,3);
                          INSERT INTO T_BD_CURRENCY (FCURRENCYID,FNUMBER,FAMOUNTDIGITS) VALUES (7,'USD',4)");
                var svc = Svc(db);
                Assert.Equal(32, svc.GetDefaultAcctBookId(db.Ctx, 1, 100));
                Assert.Equal("MAIN", svc.GetDefaultAcctBookNumber(db.Ctx, 1, 100));
                // No book exists for system 2, and the result is 0. A year with no periods, like
                // 2026, also gives 0.
                Assert.Equal(0, svc.GetDefaultAcctBookId(db.Ctx, 2, 100));
                Assert.Equal(13, svc.GetBookMaxPeriod(db.Ctx, "MAIN", false, 2024));
                Assert.Equal(0, svc.GetBookMaxPeriod(db.Ctx, "MAIN", false, 2026));
                // FAMOUNTDIGITS of currency 7 is 4. Unknown currency 8 gives 0.
                Assert.Equal(4, svc.GetDigitByCurrencyId(db.Ctx, 7));
                Assert.Equal(0, svc.GetDigitByCurrencyId(db.Ctx, 8));
            }
        }

        [Fact]
        public void RootScopeAndDistributedEditFlagsFollowTheirRowsAndDefaults()
        {
            using (var db = new TestDb())
            {
                // Entry 10 has parent 0 and is a root. Entry 11 sits under 10 and is not.
                db.Seed(@"INSERT INTO T_CR_SCOPE (FID,FENTRYID,FPARENTID) VALUES (1,10,0);
                          INSERT INTO T_CR_SCOPE (FID,FENTRYID,FPARENTID) VALUES (1,11,10);
                          INSERT INTO T_CR_DISTRIBUTE (FNEWSAMPLEID,FALLOWEDIT) VALUES ('S0','0');
                          INSERT INTO T_CR_DISTRIBUTE (FNEWSAMPLEID,FALLOWEDIT) VALUES ('S1','1')");
                var svc = Svc(db);
                Assert.True(svc.IsRootScope(db.Ctx, 10));
                Assert.False(svc.IsRootScope(db.Ctx, 11));
                // Entry 99 has no row and is still reported as a root.
                Assert.True(svc.IsRootScope(db.Ctx, 99));
                Assert.False(svc.IsDistributeRptAllowEdit(db.Ctx, "S0"));
                Assert.True(svc.IsDistributeRptAllowEdit(db.Ctx, "S1"));
                // S9 has no distribution row, and editing is allowed by default.
                Assert.True(svc.IsDistributeRptAllowEdit(db.Ctx, "S9"));
            }
        }

        [Fact]
        public void AccountYearPeriodAndQuarterRangesFollowTheReportsCalendar()
        {
            using (var db = new TestDb())
            {
                SeedPeriods(db);
                var svc = Svc(db);
                // Each tuple is year, an empty second field, first period and last period, so a
                // full year reads "2023||1|12".
                var years = svc.GetAccountYear(db.Ctx, "R1", 2023, 2024).OrderBy(t => t.Item1).ToList();
                Assert.Equal(new[] { "2023||1|12", "2024||1|12" }, years.Select(Join));
                // One tuple per period, with the same start and end. From 2022 period 11 to 2024
                // period 2 that is 2 + 12 + 2 = 16.
                var periods = svc.GetAccountPeriod(db.Ctx, "R1", 2022, 11, 2024, 2).Select(Join).OrderBy(s => s).ToList();
                Assert.Equal(16, periods.Count);
                Assert.Equal("2022||11|11", periods.First());
                Assert.Equal("2024||2|2", periods.Last());
                // One tuple per quarter, carrying its period range: 2023 Q4 is periods 10 to 12,
                // then 2024 Q1 and Q2.
                var quarters = svc.GetAccountQuarter(db.Ctx, "R1", 2023, 4, 2024, 2).Select(Join).OrderBy(s => s).ToList();
                Assert.Equal(new[] { "2023|4|10|12", "2024|1|1|3", "2024|2|4|6" }, quarters);
                // Unknown report R9 has no calendar, and the result is empty.
                Assert.Empty(svc.GetAccountYear(db.Ctx, "R9", 2023, 2024));
            }
        }

        /// <summary>
        /// Joins the four tuple fields with "|" so whole results can be compared as strings.
        /// </summary>
        private static string Join(Tuple<string, string, string, string> t) => string.Join("|", t.Item1, t.Item2, t.Item3, t.Item4);

        [Fact]
        public void CatalogueListsGroupsEnabledFunctionsAndTheirEditorElements()
        {
            using (var db = new TestDb())
            {
                db.Seed(Functions);
                var svc = Svc(db);
                // Group names are keyed by group number, and the value is the locale 2052 name.
                Assert.Equal("Ledger", svc.GetFunctionGroups(db.Ctx)["G01"]);
                var datas = svc.GetCustomFuncDatas(db.Ctx);
                Assert.Equal(new[] { "AMT", "PRE" }, datas.Select(d => d.Number).OrderBy(n => n));
                // ParameterIds follow FSEQ order, 1 to 3.
                Assert.Equal(new List<int> { 3, 4, 21 }, datas.Single(d => d.Number == "AMT").ParameterIds);
                var adapters = svc.GetFunctionElementAdapters(db.Ctx);
                Assert.Equal(2, adapters.Count);
                // The lower-case "amt" finds AMT. ArgCount 3 matches its three parameter rows, and
                // Caption is its localized name.
                var amt = svc.GetFunctionElementAdapter(db.Ctx, "amt");
                Assert.Equal(new object[] { "AMT", "Amount", "G01", 3 }, new object[] { amt.Name, amt.Caption, amt.Group, amt.ArgCount });
                // The forbidden function OFF has no adapter.
                Assert.Null(svc.GetFunctionElementAdapter(db.Ctx, "OFF"));
            }
        }

        [Fact]
        public void CatalogueIsCachedUntilRefreshedUpdatedOrDeleted()
        {
            using (var db = new TestDb())
            {
                db.Seed(Functions);
                var svc = Svc(db);
                Func<string[]> numbers = () => svc.GetCustomFuncDatas(db.Ctx).Select(d => d.Number).OrderBy(n => n).ToArray();
                Assert.Equal(new[] { "AMT", "PRE" }, numbers());
                // The two rows are inserted straight into the table. The next reads still show the
                // cached two functions.
                db.Seed("INSERT INTO T_CR_CUSTOMFUNCTION (FID,FNUMBER,FGROUPNUMBER) VALUES (14,'NEW1','G01'); INSERT INTO T_CR_CUSTOMFUNCTION (FID,FNUMBER,FGROUPNUMBER) VALUES (15,'NEW2','G01')");
                Assert.Equal(new[] { "AMT", "PRE" }, numbers());
                Assert.Null(svc.GetFunctionElementAdapter(db.Ctx, "NEW1"));
                var saved = new DynamicObject();
                saved["FNumber"] = "NEW1";
                // A DynamicObject holding only FNumber is enough to load NEW1 into the cache. NEW2
                // stays missing until the full refresh below.
                svc.UpdateFunctionObject(db.Ctx, saved);
                Assert.Equal(new[] { "AMT", "NEW1", "PRE" }, numbers());
                Assert.NotNull(svc.GetFunctionElementAdapter(db.Ctx, "NEW1"));
                svc.RefreshFunctionObjectCache(db.Ctx);
                Assert.Equal(new[] { "AMT", "NEW1", "NEW2", "PRE" }, numbers());
                // After DeleteFunctionObject, both the list and the adapter lookup stop showing
                // AMT.
                svc.DeleteFunctionObject(db.Ctx, "AMT");
                Assert.Equal(new[] { "NEW1", "NEW2", "PRE" }, numbers());
                Assert.Null(svc.GetFunctionElementAdapter(db.Ctx, "AMT"));
            }
        }

        [Fact]
        public void CustomFormulasMatchItemsTypesUseTypeAndTheOrgOrProfitCentre()
        {
            using (var db = new TestDb())
            {
                // Rows 1 and 2 differ only in that row 2 is bound to org 100. Row 3 is bound to
                // org 200, row 4 is cancelled with 'B', and row 5 has data type 22. Rows 6 and 7
                // use type 3, and row 7 is bound to profit centre 300.
                db.Seed(@"INSERT INTO T_CR_ITEMDATAFORMULA (FID,FITEMID,FITEMDATATYPE,FUSETYPE,FEXPRESS,FFUNCTIONIDS) VALUES (1,5,20,'1','AMT(1)','11');
                          INSERT INTO T_CR_ITEMDATAFORMULA (FID,FITEMID,FITEMDATATYPE,FUSETYPE,FEXPRESS,FFUNCTIONIDS) VALUES (2,5,20,'1','AMT(2)','11');
                          INSERT INTO T_CR_ITEMDATAFORMULA (FID,FITEMID,FITEMDATATYPE,FUSETYPE,FEXPRESS,FFUNCTIONIDS) VALUES (3,7,21,'1','AMT(3)','11');
                          INSERT INTO T_CR_ITEMDATAFORMULA (FID,FITEMID,FITEMDATATYPE,FUSETYPE,FEXPRESS,FFUNCTIONIDS,FCANCELSTATUS) VALUES (4,5,20,'1','AMT(4)','11','B');
                          INSERT INTO T_CR_ITEMDATAFORMULA (FID,FITEMID,FITEMDATATYPE,FUSETYPE,FEXPRESS,FFUNCTIONIDS) VALUES (5,5,22,'1','AMT(5)','11');
                          INSERT INTO T_CR_ITEMDATAFORMULA (FID,FITEMID,FITEMDATATYPE,FUSETYPE,FEXPRESS,FFUNCTIONIDS) VALUES (6,5,20,'3','AMT(6)','11');
                          INSERT INTO T_CR_ITEMDATAFORMULA (FID,FITEMID,FITEMDATATYPE,FUSETYPE,FEXPRESS,FFUNCTIONIDS) VALUES (7,5,20,'3','AMT(7)','11');
                          INSERT INTO T_CR_IDFORGMUL (FID,FORGID) VALUES (2,100);
                          INSERT INTO T_CR_IDFORGMUL (FID,FORGID) VALUES (3,200);
                          INSERT INTO T_CR_IDFPROFITCENTERMUL (FID,FPROFITCENTER) VALUES (7,300)");
                var svc = Svc(db);
                // The item list repeats 5, and the data types arrive as a quoted list. Only rows 1
                // and 2 match. A row with no org binding applies to any org and shows an empty
                // FORGORCENTERID, while row 3 is excluded because its org is 200.
                var org = svc.GetCustomFormulas(db.Ctx, "5,7,5", "'20', '21'", "1", 100);
                Assert.Equal(new[] { "AMT(1)|", "AMT(2)|100" }, org.Select(r => r["FEXPRESS"] + "|" + r["FORGORCENTERID"]).OrderBy(s => s));
                // For use type 3, row 6 has no binding and always applies. Row 7 applies only for
                // centre 300, so centre 100 gets AMT(6) alone.
                var centre = svc.GetCustomFormulas(db.Ctx, "5", "20", "3", 300);
                Assert.Equal(new[] { "AMT(6)", "AMT(7)" }, centre.Select(r => r["FEXPRESS"].ToString()).OrderBy(s => s));
                Assert.Equal(new[] { "AMT(6)" }, svc.GetCustomFormulas(db.Ctx, "5", "20", "3", 100).Select(r => r["FEXPRESS"].ToString()));
                // A blank item list gives null instead of an empty result.
                Assert.Null(svc.GetCustomFormulas(db.Ctx, " ", "20", "1", 100));
            }
        }

        [Fact]
        public void SourceTypeAndParameterListsReadTheFunctionTables()
        {
            using (var db = new TestDb())
            {
                db.Seed(Functions);
                var svc = Svc(db);
                // AMT returns its FSOURCETYPE of 2. The preset PRE and the forbidden OFF return 0,
                // even though their rows hold 3 and 4.
                Assert.Equal(2, svc.GetCustomFuncSourceType(db.Ctx, "AMT"));
                Assert.Equal(0, svc.GetCustomFuncSourceType(db.Ctx, "PRE"));
                Assert.Equal(0, svc.GetCustomFuncSourceType(db.Ctx, "OFF"));
                // The general parameter list has every row except AMT's seq 3 (parameter 21).
                Assert.Equal(new[] { "AMT|1|3", "AMT|2|4", "PRE|1|27" },
                    svc.GetFormulaParaList(db.Ctx).Select(r => r["FNUMBER"] + "|" + r["FSEQ"] + "|" + r["FPARAMETERID"]).OrderBy(s => s));
                // The other list holds only that AMT seq 3 row.
                Assert.Equal(new[] { "AMT|3" }, svc.GetQSLXParaList(db.Ctx).Select(r => r["FNUMBER"] + "|" + r["FSEQ"]));
            }
        }

        [Fact]
        public void ReportPropertyCarriesTheOrganisationsMainBook()
        {
            using (var db = new TestDb())
            {
                db.Seed("INSERT INTO T_BD_ACCOUNTBOOK (FBOOKID,FNUMBER,FACCTSYSTEMID,FACCOUNTORGID,FBOOKTYPE) VALUES (32,'MAIN',1,100,'1')");
                var svc = Svc(db);
                // Org, system, year and period are copied from the report, and the default book
                // number comes from the org's book with FBOOKTYPE '1'.
                var fromReport = svc.GetReportProperty(db.Ctx, new EKDReport { FOrgId = 100, FAcctSystemId = 1, FYear = 2024, FPeriod = 6 });
                Assert.Equal(new object[] { 100L, 1L, 2024, 6, "MAIN" },
                    new object[] { fromReport.OrgId, fromReport.AcctSystemId, fromReport.Year, fromReport.Period, fromReport.DefaultAcctBookNumber });
                // An existing DefaultAcctBookNumber is replaced by the looked-up "MAIN". Org 101
                // has no book and gets an empty string, and a null input returns null.
                Assert.Equal("MAIN", svc.GenReportProperty(db.Ctx, new ReportProperty { OrgId = 100, AcctSystemId = 1, DefaultAcctBookNumber = "OLD" }).DefaultAcctBookNumber);
                Assert.Equal("", svc.GenReportProperty(db.Ctx, new ReportProperty { OrgId = 101, AcctSystemId = 1 }).DefaultAcctBookNumber);
                Assert.Null(svc.GenReportProperty(db.Ctx, null));
            }
        }

        [Fact]
        public void CustomFunctionDefinitionsGiveFlexNumbersFromDimensionRules()
        {
            using (var db = new TestDb())
            {
                db.Seed(Functions);
                // Unknown id 99 is left out. Each definition lists its parameter seqs.
                var funcs = CustomFormulaInfo.GetCustomFunction(db.Ctx, new List<long> { 11, 12, 99 });
                Assert.Equal(new[] { "11:AMT:1,2,3", "12:PRE:1" },
                    funcs.Select(f => f.Id + ":" + f.Name + ":" + string.Join(",", f.CustomFunctionParameters.Select(p => p.Seq).OrderBy(s => s))).OrderBy(s => s));
                Assert.Empty(CustomFormulaInfo.GetCustomFunction(db.Ctx, new List<long>()));

                // Only function 11 (AMT) is registered in this info, so PRE gets no flex number
                // below.
                var info = new CustomFormulaInfo { CustomFuncIds = new List<long> { 11 } };
                info.InitCustomFuncInfo(funcs);
                // Two dimension values, one with item id 8 and one with item id 7.
                var dims = new List<KDDynamicDimensionData>
                {
                    new KDDynamicDimensionData(new KDDynamicDimensionItem(8, "D8", "Dept"), "1", "DEP01", "Sales"),
                    new KDDynamicDimensionData(new KDDynamicDimensionItem(7, "D7", "Cust"), "2", "CUS01", "Client"),
                };
                // The match is case-insensitive. AMT seq 3 has ValueType 2 with Value 7, so it
                // picks the dimension with item id 7 and returns its number CUS01. Seq 2 has
                // ValueType 1, seq 1 has no rule, and both give an empty string.
                Assert.Equal("CUS01", info.GetFlexNumber("amt", 3, dims));
                Assert.Equal("", info.GetFlexNumber("AMT", 2, dims));
                Assert.Equal("", info.GetFlexNumber("AMT", 1, dims));
                // Without the id 7 dimension, seq 3 finds nothing and gives an empty string.
                Assert.Equal("", info.GetFlexNumber("AMT", 3, dims.Take(1).ToList()));
                Assert.Equal("", info.GetFlexNumber("PRE", 1, dims));
            }
        }

        [Fact]
        public void OnlyTheTemplateCreatorOrAnyoneOnUnownedTemplatesMayEdit()
        {
            using (var db = new TestDb())
            {
                // T1 was created by user 100001, T2 by another user, and T3 has creator 0.
                db.Seed(@"INSERT INTO T_KDS_ITEMRELATIONALLOCATE (FID,FTEMPLATEID,FCREATORID) VALUES (1,'T1',100001);
                          INSERT INTO T_KDS_ITEMRELATIONALLOCATE (FID,FTEMPLATEID,FCREATORID) VALUES (2,'T2',100002);
                          INSERT INTO T_KDS_ITEMRELATIONALLOCATE (FID,FTEMPLATEID,FCREATORID) VALUES (3,'T3',0)");
                var svc = Svc(db);
                // The repeated T1 and the unknown T9 do not add keys. The result holds one entry
                // per existing template.
                var auth = svc.IsAuthorizeTemplate(db.Ctx, 100001, new[] { "T1", "T2", "T3", "T1", "T9" });
                Assert.Equal(new[] { "T1", "T2", "T3" }, auth.Keys.OrderBy(k => k));
                Assert.True(auth["T1"]["ISSAMEDELMAKER"] && auth["T1"]["ISSAMEMODIFYMAKER"]);
                Assert.False(auth["T2"]["ISSAMEDELMAKER"] || auth["T2"]["ISSAMEMODIFYMAKER"]);
                // A template with creator 0 may be deleted and modified by anyone. T2's creator
                // differs from the caller, so both flags are false.
                Assert.True(auth["T3"]["ISSAMEDELMAKER"] && auth["T3"]["ISSAMEMODIFYMAKER"]);
                Assert.Empty(svc.IsAuthorizeTemplate(db.Ctx, 100001, new string[0]));
            }
        }

        [Fact]
        public void VerifyControlIsEffectiveWhenAnyRowAtTheNodeIs()
        {
            using (var db = new TestDb())
            {
                // At SUBMIT, R1 has strengths '0' and '1' and R2 only '0'. R3 has rows only at
                // AUDIT and is absent from the SUBMIT result.
                db.Seed(@"INSERT INTO T_KDS_RPTVERIFYFUNC (FID,FRPTID,FCONTROLNODE,FCONTROLSTRENGTH) VALUES (1,'R1','SUBMIT','0');
                          INSERT INTO T_KDS_RPTVERIFYFUNC (FID,FRPTID,FCONTROLNODE,FCONTROLSTRENGTH) VALUES (2,'R1','SUBMIT','1');
                          INSERT INTO T_KDS_RPTVERIFYFUNC (FID,FRPTID,FCONTROLNODE,FCONTROLSTRENGTH) VALUES (3,'R2','SUBMIT','0');
                          INSERT INTO T_KDS_RPTVERIFYFUNC (FID,FRPTID,FCONTROLNODE,FCONTROLSTRENGTH) VALUES (4,'R3','AUDIT','1');
                          INSERT INTO T_KDS_ITEMRELATIONALLOCATE (FID,FTEMPLATEID) VALUES (1,'T1');
                          INSERT INTO T_KDS_ITEMRELATIONALLOCATE (FID,FTEMPLATEID) VALUES (2,'T2');
                          INSERT INTO T_KDS_ITEMRELAALLOCATEENTRY (FENTRYID,FID,FCONTROLNODE,FCONTROLSTRENGTH) VALUES (1,1,'SUBMIT','1');
                          INSERT INTO T_KDS_ITEMRELAALLOCATEENTRY (FENTRYID,FID,FCONTROLNODE,FCONTROLSTRENGTH) VALUES (2,1,'SUBMIT','0');
                          INSERT INTO T_KDS_ITEMRELAALLOCATEENTRY (FENTRYID,FID,FCONTROLNODE,FCONTROLSTRENGTH) VALUES (3,2,'SUBMIT','0');
                          INSERT INTO T_KDS_ITEMRELAALLOCATEENTRY (FENTRYID,FID,FCONTROLNODE,FCONTROLSTRENGTH) VALUES (4,2,'AUDIT','1')");
                var svc = Svc(db);
                // R1 appears twice in the input, yet the result has one entry per report with
                // SUBMIT rows: 2.
                var inReport = svc.GetInReportVerfityControl(db.Ctx, new List<string> { "R1", "R2", "R3", "R1" }, "SUBMIT");
                Assert.Equal(2, inReport.Count);
                Assert.Equal(enuControlStrength.IsEffective, inReport["R1"]);
                Assert.Equal(enuControlStrength.IsNoEffect, inReport["R2"]);
                Assert.Empty(svc.GetInReportVerfityControl(db.Ctx, new List<string>(), "SUBMIT"));

                // R1 and R2 map to T1, whose SUBMIT entries hold '1' and '0', so both are
                // effective. R3 maps to T2, whose only SUBMIT entry is '0'; its AUDIT '1' is
                // ignored. R4 maps to T9, which has no entries, and is absent.
                var item = svc.GetItemReportVerfityControl(db.Ctx, new Dictionary<string, string> { { "R1", "T1" }, { "R2", "T1" }, { "R3", "T2" }, { "R4", "T9" } }, "SUBMIT");
                Assert.Equal(new[] { "R1", "R2", "R3" }, item.Keys.OrderBy(k => k));
                Assert.Equal(enuControlStrength.IsEffective, item["R2"]);
                Assert.Equal(enuControlStrength.IsNoEffect, item["R3"]);
                Assert.Empty(svc.GetItemReportVerfityControl(db.Ctx, new Dictionary<string, string>(), "SUBMIT"));
            }
        }

        [Fact]
        public void RptSamplesGiveTheSampleOrItsSourceForGroupSummaryStyle()
        {
            using (var db = new TestDb())
            {
                // S1 has create style 0 and resolves to itself. S5 has create style 5 and resolves
                // to its FSOURCEID, SRC. R3 points at SX, which has no row.
                db.Seed(@"INSERT INTO T_KDS_RPT (FRPTID,FISSAMPLE,FCREATESTYLE,FSOURCEID) VALUES ('S1','1',0,' ');
                          INSERT INTO T_KDS_RPT (FRPTID,FISSAMPLE,FCREATESTYLE,FSOURCEID) VALUES ('S5','1',5,'SRC');
                          INSERT INTO T_KDS_RPT (FRPTID,FSAMPLEID) VALUES ('R1','S1');
                          INSERT INTO T_KDS_RPT (FRPTID,FSAMPLEID) VALUES ('R2','S5');
                          INSERT INTO T_KDS_RPT (FRPTID,FSAMPLEID) VALUES ('R3','SX')");
                // R2 appears twice and R3's sample is missing, so the result has two entries.
                var samples = Svc(db).GetRptSamples(db.Ctx, new List<string> { "R1", "R2", "R3", "R2" });
                Assert.Equal(2, samples.Count);
                Assert.Equal("S1", samples["R1"]);
                Assert.Equal("SRC", samples["R2"]);
                Assert.Empty(Svc(db).GetRptSamples(db.Ctx, new List<string>()));
            }
        }
    }
}
