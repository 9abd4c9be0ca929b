/*
 * Runs the common report service against a fresh test database in each fact. Each fact seeds rows
 * with raw SQL, gets the service from the factory for a chosen user context, and asserts on
 * permission checks, parameter look-ups, report lists, logging and record housekeeping.
 * SeedAuthorization builds one permission fixture that two facts reuse, and VisibleSamples turns
 * the service's sample filter into a real query. Each answer depends on what is seeded at the
 * moment of the call, so facts that seed again partway through are checking how the answers
 * change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.App.KDSService;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.KDSReportCommon.Enums;
using Kingdee.BOS.KDSReportEntity.Entity;
using Xunit;

namespace KDSService.Tests
{
    /// <summary>Data authorization, system parameters and workflow checks of the common service.</summary>
    public class CommonServicePermissionTests
    {
        /// <summary>
        /// Fixed template ids that appear twice: as strings inside the seeded SQL and as arguments
        /// to the permission checks. The row keys and the arguments must stay identical for the
        /// checks to find the rows.
        /// </summary>
        private static readonly Guid SampleA = new Guid("6a000000-0000-0000-0000-00000000000a");
        private static readonly Guid SampleB = new Guid("6a000000-0000-0000-0000-00000000000b");
        /// <summary>
        /// SampleC belongs to account system 62, which has authorization switched off, so it stays
        /// visible to every user in these facts.
        /// </summary>
        private static readonly Guid SampleC = new Guid("6a000000-0000-0000-0000-00000000000c");

        /// <summary>
        /// Builds a service for the given context on every call; each fact passes that same context
        /// again as the method argument.
        /// </summary>
        private static IKDSCommonService Svc(Context ctx) => ServiceFactory.GetKDSCommonService(ctx);

        /// <summary>
        /// Makes a context for another user on the same database. Only DBId is taken from the test
        /// context, and the user name is "u" plus the id, so 100002 gives u100002.
        /// </summary>
        private static Context As(TestDb db, long userId) => new Context { DBId = db.Ctx.DBId, UserId = userId, UserName = "u" + userId };

        /// <summary>Account system 61 under authorization, 62 not; rule 601 maps sample A, given to role 501 (user 100001); user 100002 holds role 502 only.</summary>
        private static void SeedAuthorization(TestDb db)
        {
            // Report rows RA, RB and RC point at their templates through FSAMPLEID, so report
            // permission is expected to follow template permission. User 100002 holds role 502,
            // which maps to no rule, and that makes this user the refused one.
            db.Seed($@"INSERT INTO T_ORG_ACCOUNTSYSTEM (FACCTSYSTEMID,FNUMBER) VALUES (61,'AS61');
                INSERT INTO T_ORG_ACCOUNTSYSTEM (FACCTSYSTEMID,FNUMBER) VALUES (62,'AS62');
                INSERT INTO T_CR_SYSPARAMETER (FID,FSUBSYSTEMID,FKEY,FVALUE,FACCTSYSTEMID) VALUES (1,'KDS','FEnableDataAuthorization','1',61);
                INSERT INTO T_CR_SYSPARAMETER (FID,FSUBSYSTEMID,FKEY,FVALUE,FACCTSYSTEMID) VALUES (2,'KDS','FEnableDataAuthorization','0',62);
                INSERT INTO T_KDS_RPTDATARULE (FRULEID) VALUES (601);
                INSERT INTO T_KDS_RPTDATARULEMAPPING (FRULEID,FSAMPLEID) VALUES (601,'{SampleA}');
                INSERT INTO T_KDS_ROLEDATARULEMAPPING (FRULEID,FROLEID) VALUES (601,501);
                INSERT INTO T_SEC_ROLEUSER (FROLEID,FUSERID) VALUES (501,100001);
                INSERT INTO T_SEC_ROLEUSER (FROLEID,FUSERID) VALUES (502,100002);
                INSERT INTO T_KDS_RPT (FRPTID,FISSAMPLE,FACCTSYSTEMID) VALUES ('{SampleA}','1',61);
                INSERT INTO T_KDS_RPT (FRPTID,FISSAMPLE,FACCTSYSTEMID) VALUES ('{SampleB}','1',61);
                INSERT INTO T_KDS_RPT (FRPTID,FISSAMPLE,FACCTSYSTEMID) VALUES ('{SampleC}','1',62);
                INSERT INTO T_KDS_RPT (FRPTID,FSAMPLEID,FACCTSYSTEMID) VALUES ('RA','{SampleA}',61);
                INSERT INTO T_KDS_RPT (FRPTID,FSAMPLEID,FACCTSYSTEMID) VALUES ('RB','{SampleB}',61);
                INSERT INTO T_KDS_RPT (FRPTID,FSAMPLEID,FACCTSYSTEMID) VALUES ('RC','{SampleC}',62)");
        }

        private static List<string> VisibleSamples(TestDb db, Context ctx)
        {
            // The fragment is appended after AND below, so it must be a complete boolean
            // condition; when authorization is off the later fact expects "1=1".
            string filter = Svc(ctx).GetRptSamplePemissionFilter(ctx);
            // The ids are sorted so that comparisons do not depend on row order.
            return DBUtils.ExecuteEnumerable(ctx, "SELECT FRPTID FROM T_KDS_RPT WHERE FISSAMPLE='1' AND " + filter)
                .Select(r => r[0].ToString()).OrderBy(s => s).ToList();
        }

        /// <summary>The user holding the rule sees the mapped sample and the unrestricted system; the other user only the latter.</summary>
        [Fact]
        public void DataRulesSeparateAllowedAndRefusedUser()
        {
            using (var db = new TestDb())
            {
                SeedAuthorization(db);
                // db.Ctx is user 100001, who holds role 501 and through it rule 601.
                var allowed = db.Ctx;
                var refused = As(db, 100002);

                // Authorization counts as set because system 61 has its flag at '1', even though
                // system 62 has it at '0'.
                Assert.True(Svc(allowed).IsRptPermissionSetting(allowed));
                Assert.True(Svc(allowed).HaveRptSamplePermission(allowed, SampleA));
                // SampleB lies in system 61 under authorization but no rule maps it, so even the
                // rule holder is refused.
                Assert.False(Svc(allowed).HaveRptSamplePermission(allowed, SampleB));
                Assert.False(Svc(refused).HaveRptSamplePermission(refused, SampleA));
                // SampleA is refused to user 100002, who has no rule, while SampleC is allowed
                // because its system 62 is not under authorization.
                Assert.True(Svc(refused).HaveRptSamplePermission(refused, SampleC));

                Assert.False(Svc(allowed).IsStartPermButNotSetUserPermitedRule(allowed));
                // User 100002 is the case this check flags: authorization is on, but no rule
                // reaches the user through any role.
                Assert.True(Svc(refused).IsStartPermButNotSetUserPermitedRule(refused));

                // Report results mirror their templates: RA follows SampleA (allowed), RB follows
                // SampleB (refused) and RC follows SampleC (open system).
                Assert.True(Svc(allowed).HaveReportPermission(allowed, "RA"));
                Assert.False(Svc(allowed).HaveReportPermission(allowed, "RB"));
                Assert.True(Svc(allowed).HaveReportPermission(allowed, "RC"));
                Assert.False(Svc(refused).HaveReportPermission(refused, "RA"));
                Assert.True(Svc(refused).HaveReportPermission(refused, "RC"));
                // An unknown report id is refused rather than let through.
                Assert.False(Svc(allowed).HaveReportPermission(allowed, "NOSUCH"));

                Assert.Equal(new[] { SampleC.ToString() }, VisibleSamples(db, refused));
                // The rule holder sees A plus the unrestricted C; the expectation is sorted to
                // match the helper's ordering.
                Assert.Equal(new[] { SampleA.ToString(), SampleC.ToString() }.OrderBy(s => s), VisibleSamples(db, allowed));
            }
        }

        /// <summary>No system under authorization, or an all-samples rule, lifts the filters; only audited, enabled rules count.</summary>
        [Fact]
        public void FiltersOpenWithoutAuthorizationOrWithAllRule()
        {
            using (var db = new TestDb())
            {
                SeedAuthorization(db);
                // With every account system's flag at '0', authorization is off everywhere.
                db.Seed("UPDATE T_CR_SYSPARAMETER SET FVALUE='0'");
                var refused = As(db, 100002);
                Assert.False(Svc(refused).IsRptPermissionSetting(refused));
                Assert.False(Svc(refused).IsStartPermButNotSetUserPermitedRule(refused));
                Assert.Equal("1=1", Svc(refused).GetReportPermissionFilter(refused));
                Assert.Equal("1=1", Svc(refused).GetRptSamplePemissionFilter(refused));
                // With authorization off, even SampleA, which user 100002 was never granted,
                // passes.
                Assert.True(Svc(refused).HaveRptSamplePermission(refused, SampleA));

                // Rule 602 is an all-samples rule granted to user 100002 directly through the user
                // mapping rather than a role. Rules 603 and 604 map SampleB to role 501, but 603
                // has document status 'A' and 604 has forbid status 'B'.
                db.Seed($@"UPDATE T_CR_SYSPARAMETER SET FVALUE='1' WHERE FACCTSYSTEMID=61;
                    INSERT INTO T_KDS_RPTDATARULE (FRULEID,FISALL) VALUES (602,'1');
                    INSERT INTO T_KDS_USERDATARULEMAPPING (FRULEID,FUSERID) VALUES (602,100002);
                    INSERT INTO T_KDS_RPTDATARULE (FRULEID,FDOCUMENTSTATUS) VALUES (603,'A');
                    INSERT INTO T_KDS_RPTDATARULE (FRULEID,FFORBIDSTATUS) VALUES (604,'B');
                    INSERT INTO T_KDS_RPTDATARULEMAPPING (FRULEID,FSAMPLEID) VALUES (603,'{SampleB}');
                    INSERT INTO T_KDS_RPTDATARULEMAPPING (FRULEID,FSAMPLEID) VALUES (604,'{SampleB}');
                    INSERT INTO T_KDS_ROLEDATARULEMAPPING (FRULEID,FROLEID) VALUES (603,501);
                    INSERT INTO T_KDS_ROLEDATARULEMAPPING (FRULEID,FROLEID) VALUES (604,501)");
                // The all-samples rule lifts both filters for its user, as if authorization were
                // off.
                Assert.Equal("1=1", Svc(refused).GetReportPermissionFilter(refused));
                Assert.Equal("1=1", Svc(refused).GetRptSamplePemissionFilter(refused));
                Assert.True(Svc(refused).HaveRptSamplePermission(refused, SampleB));

                var allowed = db.Ctx;
                // User 100001 still cannot reach SampleB, so rules 603 and 604, with their
                // non-default statuses, grant nothing.
                Assert.False(Svc(allowed).HaveRptSamplePermission(allowed, SampleB));
                Assert.False(Svc(allowed).HaveReportPermission(allowed, "RB"));
            }
        }

        /// <summary>The CR switch and the scope grant answer per user and scope.</summary>
        [Fact]
        public void CrSwitchAndScopeGrant()
        {
            using (var db = new TestDb())
            {
                var ctx = db.Ctx;
                // With no CR parameter row at all, the CR switch reads as off.
                Assert.False(Svc(ctx).IsRptPermissionSetting4CR(ctx));
                // The scope-type grant row 71 ties scope type 7 to user 100001, and the scope row
                // sharing FID 71 names scope 70 under it.
                db.Seed(@"INSERT INTO T_CR_SYSPARAMETER (FID,FSUBSYSTEMID,FKEY,FVALUE) VALUES (1,'CR','FEnableDataAuthorization','1');
                    INSERT INTO T_CR_SCOPETYPEPERMISSION (FID,FSCOPETYPEID,FUSERID) VALUES (71,7,100001);
                    INSERT INTO T_CR_SCOPEPERMISSION (FID,FSCOPEID) VALUES (71,70)");
                Assert.True(Svc(ctx).IsRptPermissionSetting4CR(ctx));
                Assert.True(Svc(ctx).GetAuthoredScopeId(ctx, 7, 70));
                // A true result needs all three to match: user, scope type and scope. A wrong
                // scope, a wrong type or another user each gives false.
                Assert.False(Svc(ctx).GetAuthoredScopeId(ctx, 7, 71));
                Assert.False(Svc(ctx).GetAuthoredScopeId(ctx, 8, 70));
                var other = As(db, 100002);
                Assert.False(Svc(other).GetAuthoredScopeId(other, 7, 70));
            }
        }

        /// <summary>System parameters: the flags, the submit control per account system and the scoped look-ups with their global fallback.</summary>
        [Fact]
        public void SystemParameters()
        {
            using (var db = new TestDb())
            {
                var ctx = db.Ctx;
                var svc = Svc(ctx);
                Assert.False(svc.OpenRptInMultiClient(ctx));
                Assert.False(svc.IsDynamicRptNotSaveZeroValue(ctx));
                // An empty parameter table yields false flags and a null value rather than an
                // error.
                Assert.Null(svc.GetSystemParamter4KDS(ctx, 1, "FK"));
                db.Seed(@"INSERT INTO T_CR_SYSPARAMETER (FID,FSUBSYSTEMID,FKEY,FVALUE) VALUES (1,'KDS','FOpenRptInMultiClient','1');
                    INSERT INTO T_CR_SYSPARAMETER (FID,FSUBSYSTEMID,FKEY,FVALUE) VALUES (2,'KDS','FIsDynamicRptNotSaveZeroValue','1');
                    INSERT INTO T_CR_SYSPARAMETER (FID,FSUBSYSTEMID,FKEY,FVALUE,FACCTSYSTEMID) VALUES (3,'KDS','FSubmitCtrl','1',1);
                    INSERT INTO T_CR_SYSPARAMETER (FID,FSUBSYSTEMID,FKEY,FVALUE,FACCTSYSTEMID) VALUES (4,'KDS','FSubmitCtrl','0',2);
                    INSERT INTO T_CR_SYSPARAMETER (FID,FSUBSYSTEMID,FKEY,FVALUE,FACCTSYSTEMID,FSCOPETYPEID) VALUES (5,'KDS','FSubmitCtrl','1',3,9);
                    INSERT INTO T_CR_SYSPARAMETER (FID,FSUBSYSTEMID,FKEY,FVALUE,FACCTSYSTEMID) VALUES (6,'CR','FSubmitCtrl','1',4);
                    INSERT INTO T_CR_SYSPARAMETER (FID,FSUBSYSTEMID,FKEY,FVALUE,FACCTSYSTEMID) VALUES (7,'KDS','FK','acct1',1);
                    INSERT INTO T_CR_SYSPARAMETER (FID,FSUBSYSTEMID,FKEY,FVALUE) VALUES (8,'KDS','FG','global');
                    INSERT INTO T_CR_SYSPARAMETER (FID,FSUBSYSTEMID,FKEY,FVALUE,FSCOPETYPEID) VALUES (9,'CR','FK','scope5',5);
                    INSERT INTO T_CR_SYSPARAMETER (FID,FSUBSYSTEMID,FKEY,FVALUE,FACCTSYSTEMID) VALUES (10,'CR','FK','acct5',5)");
                Assert.True(svc.OpenRptInMultiClient(ctx));
                Assert.True(svc.IsDynamicRptNotSaveZeroValue(ctx));

                var ctrl = svc.GetSystemParamterRptSubmitCtrl(ctx, "FSubmitCtrl", "KDS");
                // Only KDS rows with an account system and no scope type are collected. Row 5
                // carries scope type 9 and row 6 belongs to CR, so only systems 1 and 2 appear,
                // with '1' becoming true.
                Assert.Equal(new Dictionary<long, bool> { { 1, true }, { 2, false } }, ctrl);

                Assert.Equal("acct1", svc.GetSystemParamter4KDS(ctx, 1, "FK"));
                // System 2 has no FK of its own and there is no global KDS FK, so the result is
                // null. Row 9's CR value does not leak into the KDS look-up.
                Assert.Null(svc.GetSystemParamter4KDS(ctx, 2, "FK"));
                // FG has only a global row with no account system, and the look-up falls back to
                // it for system 2.
                Assert.Equal("global", svc.GetSystemParamter4KDS(ctx, 2, "FG"));
                // The CR look-up matches scope type 5 through FSCOPETYPEID (row 9), not row 10,
                // whose FACCTSYSTEMID happens to be 5. Scope type 6 matches nothing and gives
                // null.
                Assert.Equal("scope5", svc.GetSystemParamter4CR(ctx, 5, "FK"));
                Assert.Null(svc.GetSystemParamter4CR(ctx, 6, "FK"));
            }
        }

        /// <summary>Audited and submitted lists keep monthly, non-template reports of types 1 and 17 in the asked period and status.</summary>
        [Fact]
        public void AuditedAndSubmittedReportLists()
        {
            using (var db = new TestDb())
            {
                const string cols = "INSERT INTO T_KDS_RPT (FRPTID,FACCTSYSTEMID,FORGID,FPOLICYID,FYEAR,FPERIOD,FCYCLEID,FRPTTYPE,FISSAMPLE,FDOCUMENTSTATUS) VALUES ";
                // Each row varies one field from C1: C17 has type 17, B1 status B, A1 status A, S1
                // is a template, T3 has type 3, Q1 cycle 5, P6 period 6 and O9 organization 9.
                db.Seed(cols + "('C1',1,2,3,2024,5,4,1,'0','C');" + cols + "('C17',1,2,3,2024,5,4,17,'0','C');" + cols + "('B1',1,2,3,2024,5,4,1,'0','B');"
                    + cols + "('A1',1,2,3,2024,5,4,1,'0','A');" + cols + "('S1',1,2,3,2024,5,4,1,'1','C');" + cols + "('T3',1,2,3,2024,5,4,3,'0','C');"
                    + cols + "('Q1',1,2,3,2024,5,5,1,'0','C');" + cols + "('P6',1,2,3,2024,6,4,1,'0','C');" + cols + "('O9',1,9,3,2024,5,4,1,'0','C')");
                var svc = Svc(db.Ctx);
                // Only status C rows pass the audited list. The arguments are account system,
                // organization, policy, year and period, matching the values 1, 2, 3, 2024 and 5
                // seeded above.
                Assert.Equal(new[] { "C1", "C17" }, svc.GetAuditedRptList(db.Ctx, 1, 2, 3, 2024, 5).OrderBy(s => s));
                // The submitted list also admits status B, but still not the draft A1.
                Assert.Equal(new[] { "B1", "C1", "C17" }, svc.GetSubmitedRptList(db.Ctx, 1, 2, 3, 2024, 5).OrderBy(s => s));
                // Policy 4 matches no row, so the list comes back empty rather than null.
                Assert.Empty(svc.GetAuditedRptList(db.Ctx, 1, 2, 4, 2024, 5));
            }
        }

        /// <summary>True only when every given report was audited by the current user.</summary>
        [Fact]
        public void NotSameRejectMaker()
        {
            using (var db = new TestDb())
            {
                db.Seed(@"INSERT INTO T_KDS_RPT (FRPTID,FAUDITORID) VALUES ('MINE1',100001);
                    INSERT INTO T_KDS_RPT (FRPTID,FAUDITORID) VALUES ('MINE2',100001);
                    INSERT INTO T_KDS_RPT (FRPTID,FAUDITORID) VALUES ('OTHER',100002)");
                var svc = Svc(db.Ctx);
                // Duplicate ids are fine: every distinct id audited by user 100001 is enough.
                Assert.True(svc.GetNotSameRejectMaker(db.Ctx, new[] { "MINE1", "MINE2", "MINE1" }));
                Assert.False(svc.GetNotSameRejectMaker(db.Ctx, new[] { "MINE1", "OTHER" }));
                // An empty list gives true, because no report contradicts the rule.
                Assert.True(svc.GetNotSameRejectMaker(db.Ctx, new string[0]));
            }
        }

        /// <summary>Submitted and audited reports cannot be recalculated; drafts and missing ones can.</summary>
        [Fact]
        public void CanRecalculateByStatus()
        {
            using (var db = new TestDb())
            {
                db.Seed(@"INSERT INTO T_KDS_RPT (FRPTID,FDOCUMENTSTATUS) VALUES ('RA','A');
                    INSERT INTO T_KDS_RPT (FRPTID,FDOCUMENTSTATUS) VALUES ('RB','B');
                    INSERT INTO T_KDS_RPT (FRPTID,FDOCUMENTSTATUS) VALUES ('RC','C')");
                Assert.True(KDSCommonService.CanRecalculateByRptId(db.Ctx, "RA"));
                // Status B and status C block recalculation; status A, an unknown id and a null id
                // all allow it.
                Assert.False(KDSCommonService.CanRecalculateByRptId(db.Ctx, "RB"));
                Assert.False(KDSCommonService.CanRecalculateByRptId(db.Ctx, "RC"));
                Assert.True(KDSCommonService.CanRecalculateByRptId(db.Ctx, "NOSUCH"));
                Assert.True(KDSCommonService.CanRecalculateByRptId(db.Ctx, null));
            }
        }

        /// <summary>The form's owner flags are read from its global parameter row; no row gives none.</summary>
        [Fact]
        public void OwnerPermission()
        {
            using (var db = new TestDb())
            {
                // The insert is positional, so its values must follow the table's column order.
                // Read in order, '1','0','1','0' become the four flags checked below.
                db.Seed("INSERT INTO T_BAS_BILLGLOBALPARAMETER VALUES ('KDS_Report','1','0','1','0')");
                var flags = Svc(db.Ctx).GetOwnerPermission(db.Ctx, "KDS_Report");
                Assert.Equal(new Dictionary<string, bool> { { "SAMEPERSONUNAUDIT", true }, { "ISSAMEDELMAKER", false }, { "ISNOTSAMEAUDITORMAKER", true }, { "ISSAMEMODIFYMAKER", false } }, flags);
                // A form with no parameter row gives an empty dictionary, not null.
                Assert.Empty(Svc(db.Ctx).GetOwnerPermission(db.Ctx, "CR_SingleRpt"));
            }
        }

        /// <summary>The old sheet's print settings are copied to the new sheet; a sheet without settings copies nothing.</summary>
        [Fact]
        public void CopyPageSetting()
        {
            using (var db = new TestDb())
            {
                // Only the KDS_PrintInfo row should be copied; the row under key "Other" for the
                // same sheet tests that other keys stay behind.
                db.Seed(@"INSERT INTO T_BAS_USERPARAMETER (FID,FKEY,FPARAMETEROBJID,FPARAMETERS) VALUES ('p1','KDS_PrintInfo','OLD','<print a4/>');
                    INSERT INTO T_BAS_USERPARAMETER (FID,FKEY,FPARAMETEROBJID,FPARAMETERS) VALUES ('p2','Other','OLD','x')");
                Assert.True(Svc(db.Ctx).CopyPageSetting(db.Ctx, "OLD", "NEW"));
                Assert.Equal(1, db.Scalar<int>("SELECT COUNT(1) FROM T_BAS_USERPARAMETER WHERE FPARAMETEROBJID='NEW'"));
                // The copy gets a fresh FID (not 'p1') and keeps the settings text unchanged.
                Assert.Equal("<print a4/>", db.Scalar<string>("SELECT FPARAMETERS FROM T_BAS_USERPARAMETER WHERE FPARAMETEROBJID='NEW' AND FKEY='KDS_PrintInfo' AND FID<>'p1'"));
                // A source sheet with no settings returns false and writes no rows.
                Assert.False(Svc(db.Ctx).CopyPageSetting(db.Ctx, "NONE", "NEW2"));
                Assert.Equal(0, db.Scalar<int>("SELECT COUNT(1) FROM T_BAS_USERPARAMETER WHERE FPARAMETEROBJID='NEW2'"));
            }
        }

        /// <summary>A close record matches years from its start up to its close period, for its scope type and cycle only.</summary>
        [Fact]
        public void CloseAccountMatchesClosedPeriods()
        {
            using (var db = new TestDb())
            {
                // Positional row that the assertions below read as scope type 5, cycle 4, a start
                // in year 2022 and a close at year 2023 period 6.
                db.Seed("INSERT INTO T_CR_CLOSEACCOUNT VALUES (1,5,4,2022,1,2023,6)");
                var svc = Svc(db.Ctx);
                Func<long, int, int, int, bool> closed = (scope, cycle, year, period) =>
                    svc.GetCloseAccount(db.Ctx, new CloseAccountEntry { FSCOPETYPEID = scope, FCYCLEID = cycle, FCLOSEYEAR = year, FCLOSEPERIOD = period }) != null;
                // Traced: year 2022 period 12 and year 2023 period 6 fall in the range; year 2023
                // period 7 is past the close and year 2021 is before the start.
                Assert.True(closed(5, 4, 2022, 12));
                Assert.True(closed(5, 4, 2023, 6));
                Assert.False(closed(5, 4, 2023, 7));
                Assert.False(closed(5, 4, 2021, 12));
                // Scope type 6 or cycle 5 never match, whatever the period.
                Assert.False(closed(6, 4, 2023, 1));
                Assert.False(closed(5, 5, 2023, 1));
                var row = svc.GetCloseAccount(db.Ctx, new CloseAccountEntry { FSCOPETYPEID = 5, FCYCLEID = 4, FCLOSEYEAR = 2023, FCLOSEPERIOD = 2 });
                // The returned row carries the record's own close period 6, not the asked period
                // 2.
                Assert.Equal(6, Convert.ToInt32(row["FCLOSEPERIOD"]));
            }
        }

        /// <summary>The operation log names the loaded report by its title and the operation.</summary>
        [Fact]
        public void WriteOperateLogRecordsReportTitle()
        {
            using (var db = new TestDb())
            {
                // Localized names are seeded under locale 2052 for the account system,
                // organization, currency and amount unit; the log text is built from them together
                // with the report and its sheet.
                db.Seed(@"INSERT INTO T_ORG_ACCOUNTSYSTEM (FACCTSYSTEMID,FNUMBER) VALUES (8101,'AS');
                    INSERT INTO T_ORG_ACCOUNTSYSTEM_L (FPKID,FACCTSYSTEMID,FLOCALEID,FNAME) VALUES (1,8101,2052,'主体系');
                    INSERT INTO T_ORG_ORGANIZATIONS (FORGID,FNUMBER) VALUES (8102,'ORG');
                    INSERT INTO T_ORG_ORGANIZATIONS_L (FPKID,FORGID,FLOCALEID,FNAME) VALUES (1,8102,2052,'总部');
                    INSERT INTO T_BD_CURRENCY (FCURRENCYID,FNUMBER,FCODE) VALUES (8103,'PRE001','CNY');
                    INSERT INTO T_BD_CURRENCY_L (FPKID,FCURRENCYID,FLOCALEID,FNAME) VALUES (1,8103,2052,'人民币');
                    INSERT INTO T_BD_AMOUNTUNIT (FID,FNUMBER) VALUES (8104,'Y');
                    INSERT INTO T_BD_AMOUNTUNIT_L (FPKID,FID,FLOCALEID,FNAME) VALUES (1,8104,2052,'元');
                    INSERT INTO T_KDS_RPT (FRPTID,FNUMBER,FNAME,FRPTTYPE,FCYCLEID,FACCTSYSTEMID,FORGID,FCURRENCYID,FCURRUNITID,FYEAR,FPERIOD)
                        VALUES ('81000000-0000-0000-0000-000000000001','R01','资产负债表',1,4,8101,8102,8103,8104,2024,3);
                    INSERT INTO T_KDS_SHEET (FSHEETID,FRPTID,FSHEETNAME,FSHEETYEAR,FSHEETPERIOD,FSHEETCYCLEID,FSHEETCURRID,FSHEETCURRUNIT)
                        VALUES ('81000000-0000-0000-0000-0000000000a1','81000000-0000-0000-0000-000000000001','Sheet1',2024,3,4,8103,8104)");
                // Passing the report id as a Guid loads the report seeded above; Save is the
                // operation recorded.
                Svc(db.Ctx).WriteOperateLog(db.Ctx, new KDSContext { SubSystemName = "KDS" }, new Guid("81000000-0000-0000-0000-000000000001"), KDSEnums.KDOperNumber.Save);
                var log = DBUtils.ExecuteEnumerable(db.Ctx, "SELECT FUSERID,FSUBSYSTEMID,FOBJECTTYPEID,FOPERATENAME,FDESCRIPTION FROM T_BAS_OPERATELOG").Single();
                Assert.Equal(100001L, Convert.ToInt64(log["FUSERID"]));
                // The subsystem id is stored as the string "7".
                Assert.Equal("7", log["FSUBSYSTEMID"]);
                Assert.Equal("KDS_Report", log["FOBJECTTYPEID"]);
                Assert.Equal("保存", log["FOPERATENAME"]);
                // The description joins the report segment, account system name, organization
                // name, report number and title with '/', then year, period and cycle label, then
                // currency number and name joined by a dot, a dash and the unit name, and finally
                // the operation's result text.
                Assert.Equal("报表/主体系/总部/R01/资产负债表-2024年3期月报(PRE001.人民币-元)/ 保存成功", log["FDESCRIPTION"]);
            }
        }

        /// <summary>The view-only licence refuses the operation with the user's and the operation's name.</summary>
        [Fact]
        public void ViewOnlyUserIsRefused()
        {
            using (var db = new TestDb())
            {
                // The test context's user is expected to be refused, and the exception message
                // names that user ("tester") and the localized operation name.
                var e = Assert.Throws<KDBusinessException>(() => Svc(db.Ctx).CheckIsViewOnlyUser(db.Ctx, KDSEnums.KDOperNumber.Delete));
                Assert.Contains("tester", e.Message);
                Assert.Contains("删除", e.Message);
            }
        }

        /// <summary>Only the user's own network-control rows of this session and the given ids are released.</summary>
        [Fact]
        public void CommitNetCtrlReleasesOwnSessionRows()
        {
            using (var db = new TestDb())
            {
                // Rows are released only when user, session token (ContextId) and FINTERID all
                // match.
                string token = db.Ctx.ContextId;
                db.Seed($@"INSERT INTO T_BAS_NETWORKCTRLRECORDS (FID,FUSERID,FTOKEN,FINTERID) VALUES ('1',100001,'{token}','a');
                    INSERT INTO T_BAS_NETWORKCTRLRECORDS (FID,FUSERID,FTOKEN,FINTERID) VALUES ('2',100001,'{token}','b');
                    INSERT INTO T_BAS_NETWORKCTRLRECORDS (FID,FUSERID,FTOKEN,FINTERID) VALUES ('3',100001,'{token}','c''d');
                    INSERT INTO T_BAS_NETWORKCTRLRECORDS (FID,FUSERID,FTOKEN,FINTERID) VALUES ('4',100001,'{token}','e');
                    INSERT INTO T_BAS_NETWORKCTRLRECORDS (FID,FUSERID,FTOKEN,FINTERID) VALUES ('5',100001,'other-session','a');
                    INSERT INTO T_BAS_NETWORKCTRLRECORDS (FID,FUSERID,FTOKEN,FINTERID) VALUES ('6',100002,'{token}','a')");
                var svc = Svc(db.Ctx);
                svc.CommitNetCtrlByUser(db.Ctx, new List<string> { "a", "b" });
                // An id containing a quote must still match its row exactly, which checks that the
                // id is escaped or parameterized.
                svc.CommitNetCtrlByUser(db.Ctx, new List<string> { "c'd" });
                svc.CommitNetCtrlByUser(db.Ctx, new List<string>());
                var left = DBUtils.ExecuteEnumerable(db.Ctx, "SELECT FID FROM T_BAS_NETWORKCTRLRECORDS ORDER BY FID").Select(r => r[0].ToString());
                // Row 4 remains because its id was never passed, row 5 because it belongs to
                // another session, and row 6 because it belongs to user 100002; the empty list
                // deleted nothing.
                Assert.Equal(new[] { "4", "5", "6" }, left);
            }
        }

        /// <summary>Years map to the archive that holds them; 0 when none or nothing asked; a range across archives is refused.</summary>
        [Fact]
        public void ItemDataFiledYear()
        {
            using (var db = new TestDb())
            {
                var svc = Svc(db.Ctx);
                Assert.Equal(0, svc.GetItemDataFiledYear(db.Ctx, 2018));
                db.Seed("INSERT INTO T_KDS_ITEMDATAFILE (FID,FSTARTYEAR,FENDYEAR) VALUES (1,2016,2020)");
                // Year 2018 lies in the archive spanning 2016 to 2020, so the result is that
                // archive's end year, 2020; the range 2018 to 2020 sits inside it and gives the
                // same.
                Assert.Equal(2020, svc.GetItemDataFiledYear(db.Ctx, 2018));
                Assert.Equal(2020, svc.GetItemDataFiledYear(db.Ctx, 2018, 2020));
                Assert.Equal(0, svc.GetItemDataFiledYear(db.Ctx, 2023));
                // Years outside every archive, and 0, give 0.
                Assert.Equal(0, svc.GetItemDataFiledYear(db.Ctx, 0));
                // The range 2019 to 2021 crosses the archive's end, so the call throws instead of
                // picking an archive.
                Assert.Throws<KDBusinessException>(() => svc.GetItemDataFiledYear(db.Ctx, 2019, 2021));
                db.Seed("DELETE FROM T_KDS_ITEMDATAFILE; INSERT INTO T_KDS_ITEMDATAFILE (FID,FSTARTYEAR,FENDYEAR) VALUES (2,2021,2025); INSERT INTO T_KDS_ITEMDATAFILE (FID,FSTARTYEAR,FENDYEAR) VALUES (1,2016,2020)");
                // The rows are reinserted in the opposite order with a second archive, and 2018
                // still maps to 2020, so the answer does not depend on row order.
                Assert.Equal(2020, svc.GetItemDataFiledYear(db.Ctx, 2018));
            }
        }

        /// <summary>Template ids and material master ids are found by number.</summary>
        [Fact]
        public void SampleIdAndMaterialMasterIdByNumber()
        {
            using (var db = new TestDb())
            {
                db.Seed(@"INSERT INTO T_KDS_RPT (FRPTID,FNUMBER,FISSAMPLE) VALUES ('SMP','N1','1');
                    INSERT INTO T_KDS_RPT (FRPTID,FNUMBER,FISSAMPLE) VALUES ('RPT','N2','0');
                    INSERT INTO T_BD_MATERIAL (FMATERIALID,FMASTERID,FNUMBER) VALUES (11,10,'M1')");
                var svc = Svc(db.Ctx);
                Assert.Equal("SMP", svc.GetRptSampleId(db.Ctx, "N1"));
                // Report number N2 is not a template, so the result is an empty string rather than
                // null.
                Assert.Equal(string.Empty, svc.GetRptSampleId(db.Ctx, "N2"));
                // The material's master id 10 is returned, not its own id 11; an unknown number
                // gives 0.
                Assert.Equal(10L, svc.GetMaterialMasterIdByNumber(db.Ctx, "M1"));
                Assert.Equal(0L, svc.GetMaterialMasterIdByNumber(db.Ctx, "M9"));
            }
        }
    }
}
