/*
 * Verifies a service call by its FormKey. SINGLEREPORT calls read the sample, currency, cycle,
 * accounting system, organisation, year and period from the arguments and fail when CheckRptCount
 * finds the allowed number of distinct report periods used up. CUSTOMREPORT calls always fail with
 * a fixed message. Any other form key passes.
 */
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Verification;
using Kingdee.BOS.VerificationService;
using System;
using System.Linq;
using Kingdee.BOS.Resource;

namespace Kingdee.BOS.App.KDSService
{
    public class KDSAppCallVerifyServiceRule : IVerifyService<CallServiceVeriServiceArgs, CallServiceRule>
    {
        public VerifyResult Verify(Context ctx, CallServiceVeriServiceArgs verifyArgs)
        {
            // The default is success with an empty message, which is what every form key outside
            // the two cases receives.
            VerifyResult verifyResult = VerifyResult.CreateSuccessfulResult("");
            string formKey = verifyArgs.Properties["FormKey"];
            string sampleId;
            long currencyId;
            int cycle;
            int acctSystemId;
            int orgId;
            // Upper-casing with the invariant culture makes the form key match regardless of its
            // case.
            switch (formKey.ToUpperInvariant())
            {
                case "SINGLEREPORT":
                    sampleId = verifyArgs.Properties["SampleId"];
                    currencyId = Convert.ToInt64(verifyArgs.Properties["CurrencyId"]);
                    cycle = Convert.ToInt32(verifyArgs.Properties["Cycle"]);
                    acctSystemId = Convert.ToInt32(verifyArgs.Properties["AcctSystemId"]);
                    orgId = Convert.ToInt32(verifyArgs.Properties["OrgId"]);
                    int Year = Convert.ToInt32(verifyArgs.Properties["Year"]);
                    // Year and Period are not part of the query filter. They only decide whether
                    // the requested period is one already present.
                    int Period = Convert.ToInt32(verifyArgs.Properties["Period"]);
                    //检查同一周期、币别、模板、核算体系和核算组织，最多编制两期报表，演示版控制
                    if (!CheckRptCount(ctx, sampleId, acctSystemId, orgId, currencyId, cycle, Year, Period))
                    {
                        string message = ResManager.LoadKDString("演示版控制：不允许编制超过两期的报表！(模板+核算体系+核算组织+周期+币别)", "002408030022983", SubSystemType.KDS, new object[0]);
                        verifyResult = VerifyResult.CreateUnsuccessfulResult(message); //演示版控制：不允许编制超过两期的报表！(模板+核算体系+核算组织+周期+币别)
                    }
                    break;
                // Rejected unconditionally, without reading any other argument.
                case "CUSTOMREPORT":
                    string message2 = ResManager.LoadKDString("自定义报表，不提供演示版！", "002408030024480", SubSystemType.KDS, new object[0]);
                    verifyResult = VerifyResult.CreateUnsuccessfulResult(message2); //自定义报表，不提供演示版！
                    break;
            }
            return verifyResult;
        }

        private bool CheckRptCount(Context ctx, string rptSampleId, long acctSystemId, long orgId, long currencyId, int cycle,int year,int period)
        {
            var paramter = new SqlParam[]
            {
                new SqlParam("@fsampleid", KDDbType.String,rptSampleId),
                new SqlParam("@fcurrencyid",KDDbType.Int64, currencyId),
                new SqlParam("@fcycleid",KDDbType.Int32, cycle),
                new SqlParam("@facctsystemid", KDDbType.Int64,acctSystemId),
                new SqlParam("@forgid", KDDbType.Int64,orgId)
            };
            // Collects the distinct (year, period) pairs already stored for the same sample,
            // currency, cycle, accounting system and organisation. Several rows for one period
            // count once.
            var records = DBUtils.ExecuteEnumerable(ctx, @"SELECT a.FYear,a.FPERIOD FROM T_KDS_RPT a WHERE a.FSAMPLEID=@fsampleid AND a.FCURRENCYID=@fcurrencyid AND a.FCYCLEID=@fcycleid and a.FACCTSYSTEMID=@facctsystemid AND a.FORGID=@forgid", System.Data.CommandType.Text, paramter).Select(ret => { return Tuple.Create(Convert.ToInt32(ret[0]), Convert.ToInt32(ret[1])); }).Distinct().ToArray();
            // Passes when zero or one period exists, or when exactly two exist and the requested
            // one is among them. For example, with existing periods (Y,1) and (Y,2), a request for
            // (Y,2) passes and one for (Y,3) fails. Three or more existing periods always fail.
            return records.Length == 0 || records.Length==1 || (records.Length==2&&records.Any(p=>p.Item1==year&&p.Item2==period));
        }
    }
}
