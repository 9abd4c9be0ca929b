/*
 * Tests drive the demo-edition rule through AppServiceVerifier.Check, passing a fixed verify id
 * and report arguments against a fresh TestDb per test, seeding report rows where needed and
 * expecting a KDBusinessException when a request is refused.
 */
using System.Collections.Specialized;
using Kingdee.BOS;
using Kingdee.BOS.VerificationHelper;
using Xunit;

namespace KDSService.Tests
{
    /// <summary>The demo-edition rule, reached as the host runs it: through the verifier.</summary>
    public class VerifyRuleTests
    {
        /// <summary>
        /// Every call passes this id, so each test reaches the same rule.
        /// </summary>
        private const string VerifyId = "3948CE52-C458-404E-8866-B962CF756789";

        /// <summary>
        /// Sample, currency, cycle, account system and org are fixed to the values the seeded rows
        /// use (S1, 1, 4, 1, 1), so only form key, year and period vary.
        /// </summary>
        private static NameValueCollection Args(string formKey, int year, int period)
        {
            return new NameValueCollection
            {
                { "FormKey", formKey }, { "SampleId", "S1" }, { "CurrencyId", "1" }, { "Cycle", "4" },
                { "AcctSystemId", "1" }, { "OrgId", "1" }, { "Year", year.ToString() }, { "Period", period.ToString() },
            };
        }

        [Fact]
        public void SingleReportIsLimitedToTwoPeriodsPerTemplate()
        {
            using (var db = new TestDb())
            {
                // With no rows seeded yet, period 1 passes.
                AppServiceVerifier.Check(db.Ctx, VerifyId, Args("SingleReport", 2024, 1));
                db.Seed(@"INSERT INTO T_KDS_RPT (FRPTID,FSAMPLEID,FCURRENCYID,FCYCLEID,FACCTSYSTEMID,FORGID,FYEAR,FPERIOD) VALUES ('R1','S1',1,4,1,1,2024,1);
                          INSERT INTO T_KDS_RPT (FRPTID,FSAMPLEID,FCURRENCYID,FCYCLEID,FACCTSYSTEMID,FORGID,FYEAR,FPERIOD) VALUES ('R2','S1',1,4,1,1,2024,2)");
                // Rebuilding an existing period passes; a third period is refused.
                AppServiceVerifier.Check(db.Ctx, VerifyId, Args("singlereport", 2024, 2));
                // Periods 1 and 2 now exist for template S1, so period 3 is the third and is
                // refused.
                var e = Assert.Throws<KDBusinessException>(() => AppServiceVerifier.Check(db.Ctx, VerifyId, Args("SingleReport", 2024, 3)));
                Assert.Contains("演示版控制", e.Message);
            }
        }

        [Fact]
        public void CustomReportIsRefused()
        {
            using (var db = new TestDb())
            {
                // Refused even on an empty database, before any row exists.
                Assert.Throws<KDBusinessException>(() => AppServiceVerifier.Check(db.Ctx, VerifyId, Args("CustomReport", 2024, 1)));
            }
        }
    }
}
