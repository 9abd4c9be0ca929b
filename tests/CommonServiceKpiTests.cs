/*
 * Checks the KPI, custom-function, main-statement item-data and flex-metadata parts of the common
 * service against a TestDb seeded with raw SQL. KpiSeed and ItemDataSeed are shared seed scripts
 * that tests extend with extra rows. ItemRow emits statements beginning with a semicolon so they
 * can be appended straight onto a script. Most tests read results back through the service
 * interface, but the delete and import tests query the tables with db.Scalar and group_concat to
 * see which rows remain or were written.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.App.KDSService;
using Kingdee.BOS.Contracts;
using Xunit;

namespace KDSService.Tests
{
    /// <summary>KPI schemes, custom-function look-ups, main-statement item data and flex metadata of the common service.</summary>
    public class CommonServiceKpiTests
    {
        private const string ReportPermission = "6e44119a58cb4a8e86f6c385e14a17ad";

        /// <summary>
        /// KPI definitions 71 and 72; scheme 501 for org 11 is enabled ('A') and scheme 502 for org
        /// 12 is forbidden ('B'); T_KDS_KPI links a scheme (FID) to a definition (FKPINAME);
        /// permission entries 901 and 902 share KPI 71, org 11 and scheme 501, and 903 belongs to
        /// KPI 72, org 12 and scheme 502.
        /// </summary>
        private const string KpiSeed = @"
            INSERT INTO T_KDS_KPIDEFINITION (FID) VALUES (71);
            INSERT INTO T_KDS_KPIDEFINITION_L (FPKID,FID,FLOCALEID,FNAME) VALUES (1,71,2052,'毛利率');
            INSERT INTO T_KDS_KPIDEFINITION (FID) VALUES (72);
            INSERT INTO T_KDS_KPIDEFINITION_L (FPKID,FID,FLOCALEID,FNAME) VALUES (2,72,2052,'净利率');
            INSERT INTO T_KDS_KPIPARAMSCHEME (FID,FORGID,FFORBIDSTATUS) VALUES (501,11,'A');
            INSERT INTO T_KDS_KPIPARAMSCHEME_L (FPKID,FID,FLOCALEID,FNAME) VALUES (1,501,2052,'方案一');
            INSERT INTO T_KDS_KPIPARAMSCHEME (FID,FORGID,FFORBIDSTATUS) VALUES (502,12,'B');
            INSERT INTO T_KDS_KPIPARAMSCHEME_L (FPKID,FID,FLOCALEID,FNAME) VALUES (2,502,2052,'方案二');
            INSERT INTO T_KDS_KPI (FID,FKPINAME) VALUES (501,71);
            INSERT INTO T_KDS_KPI (FID,FKPINAME) VALUES (502,72);
            INSERT INTO T_KDS_KPIPERMISSIONENTRY (FID,FKPIID,FORGID,FSCHEMEID) VALUES (901,71,11,501);
            INSERT INTO T_KDS_KPIPERMISSION_L (FPKID,FID,FLOCALEID,FNAME) VALUES (1,901,2052,'权限甲');
            INSERT INTO T_KDS_KPIPERMISSIONENTRY (FID,FKPIID,FORGID,FSCHEMEID) VALUES (902,71,11,501);
            INSERT INTO T_KDS_KPIPERMISSION_L (FPKID,FID,FLOCALEID,FNAME) VALUES (2,902,2052,'权限乙');
            INSERT INTO T_KDS_KPIPERMISSIONENTRY (FID,FKPIID,FORGID,FSCHEMEID) VALUES (903,72,12,502);
            INSERT INTO T_KDS_KPIPERMISSION_L (FPKID,FID,FLOCALEID,FNAME) VALUES (3,903,2052,'权限丙')";

        private static IKDSCommonService Service(TestDb db)
        {
            return ServiceFactory.GetKDSCommonService(db.Ctx);
        }

        [Fact]
        public void KpiSchemesAndPermissionsAreReadByOrgKpiAndScheme()
        {
            using (var db = new TestDb())
            {
                db.Seed(KpiSeed);
                var svc = Service(db);
                // The organisation ID is passed as a string and yields the localised names of the
                // KPIs in that organisation's schemes.
                Assert.Equal(new[] { "毛利率" }, svc.GetKPIByOrgId(db.Ctx, "11"));
                // Only the enabled scheme 501 is listed, as (KPI ID text, org, scheme).
                Assert.Equal(new[] { Tuple.Create("71", 11, 501) }, svc.GetKPIParamScheme(db.Ctx));
                // Looking up by KPI ID returns the forbidden scheme 502 too, so this call applies
                // no forbid filter.
                Assert.Equal(new[] { Tuple.Create(502, "方案二") }, svc.GetKPIParamSchemeByKPIID(db.Ctx, 72));
                Assert.Equal(new[] { 901, 902 }, svc.GetSchemeByKPIName(db.Ctx, 71, 11, 501).Select(t => t.Item1).OrderBy(i => i));
                // KPI, organisation and scheme must all match; org 12 with scheme 501 finds
                // nothing.
                Assert.Empty(svc.GetSchemeByKPIName(db.Ctx, 71, 12, 501));
                var perms = svc.GetPermissionSchemeBySchemeId(db.Ctx, 501).OrderBy(t => t.Item1).ToList();
                // Each tuple is (entry ID, permission name, scheme name).
                Assert.Equal(new[] { Tuple.Create(901, "权限甲", "方案一"), Tuple.Create(902, "权限乙", "方案一") }, perms);
                Assert.Empty(svc.GetPermissionSchemeBySchemeId(db.Ctx, 599));
                // Scheme 502 counts as used, while the unknown 599 does not.
                Assert.True(svc.CheckKPISchemeIDIsUsed(db.Ctx, "502"));
                Assert.False(svc.CheckKPISchemeIDIsUsed(db.Ctx, "599"));
            }
        }

        [Fact]
        public void KpiPermissionEntriesAreDeletedByEntryOrByScheme()
        {
            using (var db = new TestDb())
            {
                // Entry 904 has KPI 71 and org 11 but scheme 502; entry 905 points at scheme 599,
                // which has no KPI rows.
                db.Seed(KpiSeed + @";INSERT INTO T_KDS_KPIPERMISSIONENTRY (FID,FKPIID,FORGID,FSCHEMEID) VALUES (904,71,11,502);
                    INSERT INTO T_KDS_KPIPERMISSIONENTRY (FID,FKPIID,FORGID,FSCHEMEID) VALUES (905,71,11,599)");
                var svc = Service(db);
                // Entry 902 shares KPI, organisation and scheme with 901 and survives, so the
                // entry ID narrows the delete to one row.
                svc.DeleteKPIAuthByKPIName(db.Ctx, 71, 901, 11, 501);
                Assert.Equal("902,903,904,905", db.Scalar<string>("SELECT group_concat(FID) FROM (SELECT FID FROM T_KDS_KPIPERMISSIONENTRY ORDER BY FID)"));
                // Scheme 502 holds KPI 72 of org 12: only its own entries go; a scheme without KPI rows deletes nothing.
                svc.DeleteKPIAuthByKPIScheme(db.Ctx, 502);
                svc.DeleteKPIAuthByKPIScheme(db.Ctx, 599);
                // Entry 904 carries FSCHEMEID 502 yet survives while 903 is removed, so deletion
                // matches the scheme's KPI and organisation rather than FSCHEMEID alone.
                Assert.Equal("902,904,905", db.Scalar<string>("SELECT group_concat(FID) FROM (SELECT FID FROM T_KDS_KPIPERMISSIONENTRY ORDER BY FID)"));
            }
        }

        [Fact]
        public void KpiIsRemovedFromSchemesAndSchemesGoOnlyWhenUnused()
        {
            using (var db = new TestDb())
            {
                // Scheme 502 now holds KPIs 72 and 71, and scheme 501 holds only 71.
                db.Seed(KpiSeed + ";INSERT INTO T_KDS_KPI (FID,FKPINAME) VALUES (502,71)");
                // The ID list contains a space and a non-numeric token, and schemes 501 and 502
                // are still processed.
                Service(db).DeleteKPIUsedInParamScheme(db.Ctx, 71, "501, 502,x;1");
                // KPI 71 is gone from both schemes, leaving only 502's row for KPI 72.
                Assert.Equal("502:72", db.Scalar<string>("SELECT group_concat(FID || ':' || FKPINAME) FROM T_KDS_KPI"));
                // Scheme 501 lost its last KPI, so it and its name row are deleted, while 502
                // keeps a KPI and stays.
                Assert.Equal("502", db.Scalar<string>("SELECT group_concat(FID) FROM T_KDS_KPIPARAMSCHEME"));
                Assert.Equal("502", db.Scalar<string>("SELECT group_concat(FID) FROM T_KDS_KPIPARAMSCHEME_L"));
            }
        }

        [Fact]
        public void ImportedFormulasBecomeAuditedKpiDefinitions()
        {
            using (var db = new TestDb())
            {
                var svc = Service(db);
                // An empty formula list returns null rather than an empty result.
                Assert.Null(svc.ImportKPIDefFromItemDataFormula(db.Ctx, new List<Tuple<string, int, int, string>>()));
                // Each tuple is (name, item data type, item type ID, expression), stored as
                // FITEMDATATYPE, FITEMTYPEID and FEXPRESS.
                var result = svc.ImportKPIDefFromItemDataFormula(db.Ctx, new List<Tuple<string, int, int, string>>
                {
                    Tuple.Create("流动比率", 3, 7, "A/B"),
                    Tuple.Create("速动比率", 4, 8, "C/D"),
                });
                Assert.Equal(2, result.SuccessDataEnity.Count);
                // New definitions are stored with document status 'C' and forbid status 'A', with
                // creator and modifier set to the context's user 100001.
                Assert.Equal("3|7|A/B|C|A|100001|100001;4|8|C/D|C|A|100001|100001", db.Scalar<string>(
                    @"SELECT group_concat(FITEMDATATYPE||'|'||FITEMTYPEID||'|'||FEXPRESS||'|'||FDOCUMENTSTATUS||'|'||FFORBIDSTATUS||'|'||FCREATORID||'|'||FMODIFIERID, ';')
                      FROM (SELECT * FROM T_KDS_KPIDEFINITION ORDER BY FID)"));
                // Both create and modify dates are filled for every new definition.
                Assert.Equal(0, db.Scalar<int>("SELECT COUNT(1) FROM T_KDS_KPIDEFINITION WHERE FCREATEDATE IS NULL OR FMODIFYDATE IS NULL"));
                // Names are written as 2052 rows of the "_L" table in the order of the input list.
                Assert.Equal("流动比率;速动比率", db.Scalar<string>(
                    "SELECT group_concat(L.FNAME, ';') FROM (SELECT L.FNAME FROM T_KDS_KPIDEFINITION D JOIN T_KDS_KPIDEFINITION_L L ON L.FID=D.FID AND L.FLOCALEID=2052 ORDER BY D.FID) L"));
            }
        }

        [Fact]
        public void CustomFunctionParametersIdAndItemDataTypesAreLookedUp()
        {
            using (var db = new TestDb())
            {
                // Function 3101 has status 'C' and 3102 has 'Z'; parameter rows of 3101 are
                // inserted out of FSEQ order.
                db.Seed(@"INSERT INTO T_CR_CUSTOMFUNCTION (FID,FNUMBER,FDOCUMENTSTATUS) VALUES (3101,'ROE','C');
                          INSERT INTO T_CR_CUSTOMFUNCTION (FID,FNUMBER,FDOCUMENTSTATUS) VALUES (3102,'OLD','Z');
                          INSERT INTO T_CR_FUNCTIONPARAM (FID,FSEQ,FPARAMETERID) VALUES (3101,2,44);
                          INSERT INTO T_CR_FUNCTIONPARAM (FID,FSEQ,FPARAMETERID) VALUES (3101,1,55);
                          INSERT INTO T_CR_FUNCTIONPARAM (FID,FSEQ,FPARAMETERID) VALUES (3102,1,66);
                          INSERT INTO T_CR_FUNCTIONDATASETTING (FID,FITEMDATATYPE) VALUES (3101,5);
                          INSERT INTO T_CR_FUNCTIONDATASETTING (FID,FITEMDATATYPE) VALUES (3101,6);
                          INSERT INTO T_CR_FUNCTIONDATASETTING (FID,FITEMDATATYPE) VALUES (3102,7)");
                var svc = Service(db);
                // Parameter IDs come back ordered by FSEQ (55 at 1, 44 at 2), not in insertion
                // order.
                Assert.Equal(new[] { 55, 44 }, svc.GetParamIdsByFormulaName(db.Ctx, "ROE"));
                Assert.Equal(3101, svc.GetCustomFuncId(db.Ctx, "ROE"));
                // Function "OLD" exists, but with status 'Z' its ID is reported as 0.
                Assert.Equal(0, svc.GetCustomFuncId(db.Ctx, "OLD"));
                Assert.Equal(new[] { 5, 6 }, svc.GetCustomFuncItemDataTypeIDList(db.Ctx, 3101).OrderBy(i => i));
            }
        }

        /// <summary>
        /// Org 61 is the only organisation user 100001 may see under KDS_Report; org 62 has no
        /// permission row and no name, and user 100002's rows use another item or another form, so
        /// that user is granted nothing.
        /// </summary>
        private const string ItemDataSeed = @"
            INSERT INTO T_ORG_ORGANIZATIONS (FORGID,FNUMBER) VALUES (61,'O61');
            INSERT INTO T_ORG_ORGANIZATIONS_L (FPKID,FORGID,FLOCALEID,FNAME) VALUES (1,61,2052,'总部');
            INSERT INTO T_ORG_ORGANIZATIONS (FORGID,FNUMBER) VALUES (62,'O62');
            INSERT INTO T_BD_RPTITEM (FITEMID,FNUMBER) VALUES (81,'I81');
            INSERT INTO T_BD_RPTITEM_L (FPKID,FITEMID,FLOCALEID,FITEMNAME) VALUES (1,81,2052,'货币资金');
            INSERT INTO T_BD_RPTITEM (FITEMID,FNUMBER) VALUES (82,'I82');
            INSERT INTO T_BD_RPTITEM_L (FPKID,FITEMID,FLOCALEID,FITEMNAME) VALUES (2,82,2052,'营业收入');
            INSERT INTO T_BD_CURRENCY (FCURRENCYID,FNUMBER,FCODE) VALUES (1,'PRE001','CNY');
            INSERT INTO T_BD_CURRENCY_L (FPKID,FCURRENCYID,FLOCALEID,FNAME) VALUES (1,1,2052,'人民币');
            INSERT INTO T_BD_AMOUNTUNIT (FID,FNUMBER) VALUES (2,'YUAN');
            INSERT INTO T_BD_AMOUNTUNIT_L (FPKID,FID,FLOCALEID,FNAME) VALUES (1,2,2052,'元');
            INSERT INTO T_BD_RPTITEMDATATYPE (FDATATYPEID,FNUMBER) VALUES (3,'QM');
            INSERT INTO T_BD_RPTITEMDATATYPE_L (FPKID,FDATATYPEID,FLOCALEID,FNAME) VALUES (1,3,2052,'期末');
            INSERT INTO T_SEC_USERPERMISSIONORG (FUSERID,FFORMID,FPERMISSIONITEMID,FORGID) VALUES (100001,'KDS_Report','6e44119a58cb4a8e86f6c385e14a17ad',61);
            INSERT INTO T_SEC_USERPERMISSIONORG (FUSERID,FFORMID,FPERMISSIONITEMID,FORGID) VALUES (100002,'KDS_Report','other',61);
            INSERT INTO T_SEC_USERPERMISSIONORG (FUSERID,FFORMID,FPERMISSIONITEMID,FORGID) VALUES (100002,'KDS_Sample','6e44119a58cb4a8e86f6c385e14a17ad',61)";

        /// <summary>
        /// Appends one item-data row for report "R" with data type 3, period 3, currency 1 and unit
        /// 2; defaults are year 2024, report type 1 and cycle 4, and the leading ';' lets it join a
        /// seed script.
        /// </summary>
        private static string ItemRow(string table, string sheetId, string sheetName, long org, long item, decimal amount, int year = 2024, int rptType = 1, int cycle = 4)
        {
            return $@";INSERT INTO {table} (FRPTID,FSHEETID,FSHEETNAME,FRPTTYPE,FCYCLEID,FORGID,FRPTITEMID,FITEMDATATYPEID,FYEAR,FPERIOD,FCURRENCYID,FCURRUNITID,FAMOUNT,FMODIFYDATE)
                       VALUES ('R','{sheetId}','{sheetName}',{rptType},{cycle},{org},{item},3,{year},3,1,2,{amount},'2024-03-31 10:20:30')";
        }

        [Fact]
        public void MainStatementItemDataIsGroupedBySheetForPermittedOrganisations()
        {
            using (var db = new TestDb())
            {
                const string T = "T_KDS_RPTITEMDATA";
                // S1 has two items of one sheet; S5 is the equity-change statement; S6 belongs to
                // the unpermitted org 62; S7, S8 and S9 differ from the query only in report type,
                // cycle and year.
                db.Seed(ItemDataSeed + ItemRow(T, "S1", "资产负债表", 61, 81, 100.5m) + ItemRow(T, "S1", "资产负债表", 61, 82, 7m)
                    + ItemRow(T, "S2", "利润表", 61, 82, 300m) + ItemRow(T, "S3", "现金流量表", 61, 81, 40m) + ItemRow(T, "S4", "损益明细", 61, 82, 50m)
                    + ItemRow(T, "S5", "所有者权益变动表", 61, 81, 1m) + ItemRow(T, "S6", "资产负债表", 62, 81, 1m)
                    + ItemRow(T, "S7", "资产负债表", 61, 81, 1m, rptType: 2) + ItemRow(T, "S8", "资产负债表", 61, 81, 1m, cycle: 2)
                    + ItemRow(T, "S9", "资产负债表", 61, 81, 1m, year: 2023));
                // Without a type filter only S1–S4 return, in sheet order, one record per sheet;
                // S5 matches no family and S6–S9 fail the organisation, type, cycle or year
                // checks.
                var all = Service(db).GetMainRptItemData(db.Ctx, 2024, 3);
                // The sheet name decides the family: "利润表" and "损益明细" both map to Profit.
                Assert.Equal(new[] { "S1:Balance", "S2:Profit", "S3:CashFlow", "S4:Profit" }, all.Select(d => d.RecordId + ":" + d.RptType));
                var s1 = all[0];
                Assert.Equal(new object[] { 61L, "O61", "总部", "资产负债表", 2024, 3, "PRE001", "CNY", "人民币", "YUAN", "元", "2024-03-31 10:20:30" },
                    new object[] { s1.OrgId, s1.OrgNumber, s1.OrgName, s1.RptName, s1.Year, s1.Period, s1.CurrencyNumber, s1.CurrencyCode, s1.CurrencyName, s1.CurrUnitNumber, s1.CurrUnitName, s1.ModifyDate });
                // Rows of one sheet are gathered into ItemDataList, each with item and data-type
                // number and name; amounts are formatted to at most two decimals, so 100.5 stays
                // 100.5 and 7 prints as 7.
                Assert.Equal(new[] { "I81|货币资金|QM|期末|100.5", "I82|营业收入|QM|期末|7" },
                    s1.ItemDataList.Select(i => $"{i.ItemNumber}|{i.ItemName}|{i.ItemDataTypeNumber}|{i.ItemDataTypeName}|{i.Amount:0.##}").OrderBy(s => s));
            }
        }

        [Fact]
        public void RptTypeSelectsTheStatementFamily()
        {
            using (var db = new TestDb())
            {
                const string T = "T_KDS_RPTITEMDATA";
                db.Seed(ItemDataSeed + ItemRow(T, "S1", "资产负债表", 61, 81, 1m) + ItemRow(T, "S2", "利润表", 61, 82, 2m)
                    + ItemRow(T, "S3", "现金流量表", 61, 81, 3m) + ItemRow(T, "S4", "损益明细", 61, 82, 4m));
                var svc = Service(db);
                // The family filter is case-insensitive ("cashflow", "PROFIT") and returns only
                // sheets of that family.
                Assert.Equal(new[] { "S1" }, svc.GetMainRptItemData(db.Ctx, 2024, 3, "Balance").Select(d => d.RecordId));
                Assert.Equal(new[] { "S3" }, svc.GetMainRptItemData(db.Ctx, 2024, 3, "cashflow").Select(d => d.RecordId));
                Assert.Equal(new[] { "S2", "S4" }, svc.GetMainRptItemData(db.Ctx, 2024, 3, "PROFIT").Select(d => d.RecordId));
            }
        }

        [Fact]
        public void MainStatementItemDataComesFromTheArchiveHoldingTheYear()
        {
            using (var db = new TestDb())
            {
                // The archive table copies the live table's columns without rows, and
                // T_KDS_ITEMDATAFILE records that years 2018–2020 are archived in it.
                db.Seed(@"CREATE TABLE T_KDS_RPTITEMDATA_2020 AS SELECT * FROM T_KDS_RPTITEMDATA WHERE 0;
                          INSERT INTO T_KDS_ITEMDATAFILE (FID,FSTARTYEAR,FENDYEAR) VALUES (1,2018,2020);"
                    + ItemDataSeed + ItemRow("T_KDS_RPTITEMDATA_2020", "A1", "资产负债表", 61, 81, 9m, year: 2019)
                    + ItemRow("T_KDS_RPTITEMDATA", "L1", "资产负债表", 61, 81, 9m, year: 2019));
                // For 2019 only the archived row A1 is returned, and the live table's L1 for the
                // same year is ignored.
                Assert.Equal(new[] { "A1" }, Service(db).GetMainRptItemData(db.Ctx, 2019, 3).Select(d => d.RecordId));
            }
        }

        [Fact]
        public void UserWithoutPermittedOrganisationGetsNoItemData()
        {
            // Runs as user 100002, whose permission rows name either another item or another form.
            using (var db = new TestDb(100002))
            {
                db.Seed(ItemDataSeed + ItemRow("T_KDS_RPTITEMDATA", "S1", "资产负债表", 61, 81, 1m));
                Assert.Empty(Service(db).GetMainRptItemData(db.Ctx, 2024, 3));
            }
        }

        [Fact]
        public void FlexItemMetadataIsReadByDimensionValueSourceAndNumber()
        {
            using (var db = new TestDb())
            {
                // F4 and F5 are base-data flex items (value type '0') and F8 is an assistant-data
                // item (value type '1'); dimension 42 refers to a base-data type with no flex
                // item.
                db.Seed(@"INSERT INTO T_BD_FLEXITEMPROPERTY (FID,FNUMBER,FVALUESOURCE,FVALUETYPE,FFLEXNUMBER) VALUES ('F4','BD_Customer','BD_Customer','0','FFLEX6');
                          INSERT INTO T_BD_FLEXITEMPROPERTY (FID,FNUMBER,FVALUESOURCE,FVALUETYPE,FFLEXNUMBER) VALUES ('F8','FL08','a1b2','1','FF100002');
                          INSERT INTO T_BD_FLEXITEMPROPERTY (FID,FNUMBER,FVALUESOURCE,FVALUETYPE,FFLEXNUMBER) VALUES ('F5','BD_Supplier','BD_Supplier','0','FFLEX4');
                          INSERT INTO T_META_LOOKUPCLASS (FFORMID,FTABLENAME,FPKFIELDNAME,FNUMBERFIELDNAME,FNAMEFIELDNAME,FNAMEISLOCALE) VALUES ('BD_Customer','T_BD_CUSTOMER','FCUSTID','FNUMBER','FNAME','1');
                          INSERT INTO T_META_LOOKUPCLASS (FFORMID,FTABLENAME,FPKFIELDNAME,FNUMBERFIELDNAME,FNAMEFIELDNAME,FNAMEISLOCALE) VALUES ('BD_Supplier','T_BD_SUPPLIER','FSUPPLIERID','FCODE','FNAME','1');
                          INSERT INTO T_META_BASEDATATYPE (FBASEDATATYPEID,FSTRATEGYTYPE) VALUES ('BD_Customer',2);
                          INSERT INTO T_META_BASEDATATYPE (FBASEDATATYPEID,FSTRATEGYTYPE) VALUES ('BD_Supplier',1);
                          INSERT INTO T_CR_DIMENSION (FID,FNUMBER,FBASEDATATYPE) VALUES (41,'DIM_CUST','BD_Customer');
                          INSERT INTO T_CR_DIMENSION (FID,FNUMBER,FBASEDATATYPE) VALUES (42,'DIM_NONE','BD_Dept');
                          INSERT INTO T_CR_DIMENSION (FID,FNUMBER,FBASEDATATYPE) VALUES (43,'DIM_SUPP','BD_Supplier')");
                var svc = Service(db);
                // The map is keyed by dimension number, and a dimension whose base-data type has
                // no flex item is kept with a null value.
                var map = svc.GetRptDimensionAndFlexItemNumberMap(db.Ctx, new[] { 41, 42 });
                Assert.Equal(2, map.Count);
                Assert.Equal("BD_Customer", map["DIM_CUST"]);
                Assert.Null(map["DIM_NONE"]);
                // A plain look-up matches FVALUESOURCE and returns FVALUETYPE.
                Assert.Equal("1", svc.GetDetailType(db.Ctx, "a1b2"));
                // With the flag set the argument is matched against FID instead, so "F4" finds '0'
                // but the plain look-up of "F4" returns "".
                Assert.Equal("0", svc.GetDetailType(db.Ctx, "F4", true));
                Assert.Equal("", svc.GetDetailType(db.Ctx, "F4"));
                // True for strategy type 2 and false for type 1 or for a form with no
                // base-data-type row.
                Assert.True(svc.DetailStrategytypeStatus(db.Ctx, "BD_Customer"));
                Assert.False(svc.DetailStrategytypeStatus(db.Ctx, "BD_Supplier"));
                Assert.False(svc.DetailStrategytypeStatus(db.Ctx, "a1b2"));
                // Keys are flex-item numbers with duplicates collapsed; base-data items take table
                // and field names from the lookup class plus their FFLEXNUMBER.
                var source = KDSCommonService.GetFlexDataSoure(db.Ctx, new List<string> { "BD_Customer", "FL08", "BD_Customer" });
                Assert.Equal(new[] { "BD_Customer", "FL08" }, source.Keys.OrderBy(k => k));
                var cust = source["BD_Customer"];
                Assert.Equal("T_BD_CUSTOMER|FCUSTID|FNUMBER|FNAME|FFLEX6", $"{cust["FTABLENAME"]}|{cust["FPKFIELDNAME"]}|{cust["FNUMBERFIELDNAME"]}|{cust["FNAMEFIELDNAME"]}|{cust["FFLEXNUMBER"]}");
                var assistant = source["FL08"];
                // An assistant-data item is read from the assistant entry table with fixed key,
                // number and value fields rather than from a lookup class.
                Assert.Equal("T_BAS_ASSISTANTDATAENTRY|FENTRYID|FNUMBER|FDATAVALUE", $"{assistant["FTABLENAME"]}|{assistant["FPKFIELDNAME"]}|{assistant["FNUMBERFIELDNAME"]}|{assistant["FNAMEFIELDNAME"]}");
            }
        }

        [Fact]
        public void BaseDataNumbersAndNumberFieldsAreListed()
        {
            using (var db = new TestDb())
            {
                db.Seed(@"INSERT INTO T_BD_FLEXITEMPROPERTY (FID,FNUMBER) VALUES ('F4','BD_Customer');
                          INSERT INTO T_BD_FLEXITEMPROPERTY (FID,FNUMBER) VALUES ('F8','FL08');
                          INSERT INTO T_META_LOOKUPCLASS (FFORMID,FNUMBERFIELDNAME) VALUES ('BD_Customer','FNUMBER');
                          INSERT INTO T_META_LOOKUPCLASS (FFORMID,FNUMBERFIELDNAME) VALUES ('BD_Supplier','FCODE');
                          INSERT INTO T_BD_ACCOUNT (FACCTID,FNUMBER,FACCTTBLID) VALUES (1,'1001',1);
                          INSERT INTO T_BD_ACCOUNT (FACCTID,FNUMBER,FACCTTBLID) VALUES (2,'1001',2);
                          INSERT INTO T_BD_ACCOUNT (FACCTID,FNUMBER,FACCTTBLID) VALUES (3,'1002',1);
                          INSERT INTO T_BD_CURRENCY (FCURRENCYID,FNUMBER) VALUES (1,'PRE001');
                          INSERT INTO T_BD_CURRENCY (FCURRENCYID,FNUMBER) VALUES (7,'PRE007')");
                var svc = Service(db);
                // Every lookup class is listed, including BD_Supplier, which has no flex item.
                var fields = svc.GetNumberFieldName(db.Ctx);
                Assert.Equal(2, fields.Count);
                Assert.Equal("FCODE", fields["BD_Supplier"]);
                Assert.Equal(new[] { "BD_Customer", "FL08" }, svc.GetAllFlexItemNumber(db.Ctx).OrderBy(s => s));
                // Account number 1001 appears in two account tables but is listed once.
                Assert.Equal(new[] { "1001", "1002" }, svc.GetAllAcctNumber(db.Ctx).OrderBy(s => s));
                Assert.Equal(new[] { "PRE001", "PRE007" }, svc.GetAllCurrencyNumber(db.Ctx).OrderBy(s => s));
            }
        }
    }
}
