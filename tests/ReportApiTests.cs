/*
 * Exercises the report data API by seeding one user, master data, a template and a monthly report,
 * then calling GetReportData with JSON arguments that name everything by number rather than by id.
 * Each test parses the answer and checks its status, message and result fields. The constructor
 * points TempFilePath at a folder unique to the test instance so export files can be located.
 * Dispose clears HttpContext.Current because the download-link test sets it. Permission cases vary
 * the user type and the seeded role, function permission, data rule and system parameter rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Web;
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Util;
using Newtonsoft.Json.Linq;
using Xunit;

namespace KDSService.Tests
{
    /// <summary>The report data API: look-up by numbers, permission checks and the answer's forms.</summary>
    public class ReportApiTests : IDisposable
    {
        /// <summary>
        /// Id of the template row; the report row points back to it through FSAMPLEID.
        /// </summary>
        private const string Sample = "d1500000-0000-0000-0000-000000000001";
        private const string Report = "d1500000-0000-0000-0000-000000000002";
        /// <summary>
        /// Permission item granted to the role for the KDS_Report form in the granted-user test.
        /// </summary>
        private const string ExportItem = "1ce1e2c39990476d900a34b07d664343";
        /// <summary>
        /// A new GUID per instance keeps export files from different test instances in separate
        /// folders.
        /// </summary>
        private readonly string temp = Path.Combine(Path.GetTempPath(), "kds-api-" + Guid.NewGuid().ToString("N"));

        public ReportApiTests()
        {
            // Must be set before any call, because the link test expects the exported file at temp
            // plus the returned file name.
            HostConfig.Set("TempFilePath", temp);
        }

        public void Dispose()
        {
            // Clears the request set by the link test so it does not carry over to later tests on
            // the same context.
            HttpContext.Current = null;
        }

        /// <summary>Master data, an org template (type 21) numbered T15 and its March 2024 monthly report.</summary>
        private static TestDb Seeded(int userType)
        {
            var db = new TestDb();
            db.Seed($@"INSERT INTO T_SEC_USER (FUSERID,FNAME,FUSERTYPE) VALUES (100001,'tester',{userType});
                INSERT INTO T_ORG_ACCOUNTSYSTEM (FACCTSYSTEMID,FNUMBER) VALUES (15101,'AS15');
                INSERT INTO T_ORG_ACCOUNTSYSTEM_L (FPKID,FACCTSYSTEMID,FLOCALEID,FNAME) VALUES (1,15101,2052,'Books');
                INSERT INTO T_ORG_ORGANIZATIONS (FORGID,FNUMBER) VALUES (15201,'ORG15');
                INSERT INTO T_ORG_ORGANIZATIONS_L (FPKID,FORGID,FLOCALEID,FNAME) VALUES (1,15201,2052,'Branch');
                INSERT INTO T_FA_ACCTPOLICY (FACCTPOLICYID,FNUMBER,FNAME) VALUES (15301,'P15','Policy');
                INSERT INTO T_BD_CURRENCY (FCURRENCYID,FNUMBER,FCODE) VALUES (15401,'C15','CNY');
                INSERT INTO T_BD_CURRENCY_L (FPKID,FCURRENCYID,FLOCALEID,FNAME) VALUES (1,15401,2052,'Renminbi');
                INSERT INTO T_BD_AMOUNTUNIT (FID,FNUMBER) VALUES (15501,'U15');
                INSERT INTO T_BD_AMOUNTUNIT_L (FPKID,FID,FLOCALEID,FNAME) VALUES (1,15501,2052,'Yuan');
                INSERT INTO T_KDS_RPT (FRPTID,FNUMBER,FNAME,FRPTTYPE,FACCTSYSTEMID,FORGID) VALUES ('{Sample}','T15','Template',21,15101,15201);
                INSERT INTO T_KDS_RPT (FRPTID,FNUMBER,FNAME,FRPTTYPE,FSAMPLEID,FACCTSYSTEMID,FORGID,FPOLICYID,FCYCLEID,FYEAR,FPERIOD,FCURRENCYID,FCURRUNITID)
                  VALUES ('{Report}','R15','Balance15',1,'{Sample}',15101,15201,15301,4,2024,3,15401,15501);
                INSERT INTO T_KDS_SHEET (FSHEETID,FRPTID,FINDEX,FSHEETNAME,FSHEETCURRID,FSHEETCURRUNIT,FSHEETYEAR,FSHEETPERIOD)
                  VALUES ('d1500000-0000-0000-0000-000000000003','{Report}',1,'First',15401,15501,2024,3)");
            return db;
        }

        /// <summary>
        /// Defaults match the seeded report: type 1, cycle 4, 2024 period 3, org ORG15. Each
        /// override changes one lookup key, so period 4 finds the template but no report.
        /// </summary>
        private static JObject Call(TestDb db, string org = "ORG15", string dataType = "Json", string resultType = "0", int reportType = 1, int period = 3)
        {
            string args = $"{{\"ReportType\":{reportType},\"CycleType\":4,\"Year\":2024,\"Period\":{period},\"ReportNumber\":\"T15\",\"AcctSystemNumber\":\"AS15\",\"OrgNumber\":\"{org}\","
                + $"\"AcctPolicyNumber\":\"P15\",\"CurrencyNumber\":\"C15\",\"CurrUnitNumber\":\"U15\",\"DataType\":\"{dataType}\",\"ResultType\":\"{resultType}\"}}";
            // The service answers a JSON string; its result field is itself a string, which is
            // empty on refusal.
            return JObject.Parse(ServiceFactory.GetService<IKDSReportAPIService>(db.Ctx).GetReportData(db.Ctx, args));
        }

        [Fact]
        public void AdministratorGetsReportAsJsonTextAndAsDownloadLink()
        {
            using (var db = Seeded(1))
            {
                var text = Call(db);
                Assert.Equal("0", (string)text["status"]);
                // The result holds nested JSON text, so it is parsed a second time.
                var rpt = JObject.Parse((string)text["result"]);
                Assert.Equal(Report, (string)rpt["RptID"]);
                Assert.Equal("Balance15", (string)rpt["Name"]);
                System.Threading.Thread.Sleep(20); // export files are named to the hundredth of a second
                // Writes the same sheet content into every sheet row; the ItemData call then reads
                // item numbers 1001 and 1002 back out of it.
                DBUtils.Execute(db.Ctx, "UPDATE T_KDS_SHEET SET FRPTCONTENT=@C", new List<SqlParam> { new SqlParam("@C", KDDbType.Binary, ExportTests.Content("First", 7m, false)) });
                var items = JArray.Parse((string)Call(db, dataType: "ItemData")["result"]);
                Assert.Equal(new[] { "1001", "1002" }, items.Select(i => (string)i["ItemNumber"]));

                // A link answer needs a current request; the expected path keeps the request's
                // /site segment and replaces x.do with the download handler.
                HttpContext.Current = new HttpContext(new HttpRequest("", "http://localhost/site/x.do", ""), new HttpResponse(new StringWriter()));
                var link = Call(db, resultType: "1");
                Assert.Equal("0", (string)link["status"]);
                var url = new Uri((string)link["result"]);
                Assert.Equal("/site/FileUpLoadServices/DownloadExportFile.ashx", url.AbsolutePath);
                var query = HttpUtility.ParseQueryString(url.Query);
                // The link carries the caller's token, and its id begins with the database id and
                // serves as the cache key that maps to the file path.
                Assert.Equal(db.Ctx.UserToken, query["token"]);
                Assert.StartsWith(db.Ctx.DBId, query["id"]);
                string path = (string)CacheUtil.GetCache(db.Ctx.DBId, "DownloadExportFile", query["id"]);
                Assert.Equal(Path.Combine(temp, query["filename"]), path);
                Assert.Contains("Balance15", File.ReadAllText(path));
            }
        }

        [Fact]
        public void UserWithoutExportPermissionIsRefused()
        {
            using (var db = Seeded(0))
            {
                // A type 0 user with no role or grant is refused before any report lookup.
                var answer = Call(db);
                Assert.Equal("1", (string)answer["status"]);
                Assert.Equal("无报表的引出权限", (string)answer["message"]);
                Assert.Equal("", (string)answer["result"]);
            }
        }

        [Fact]
        public void UnknownOrganisationNumberFindsNoTemplate()
        {
            using (var db = Seeded(1))
            {
                // Only the organisation differs, so no template matches.
                var answer = Call(db, org: "NOORG");
                Assert.Equal("1", (string)answer["status"]);
                Assert.Equal("未找到对应参数的报表模板，请核对API参数。", (string)answer["message"]);
                Assert.Equal("", (string)answer["result"]);
            }
        }

        [Fact]
        public void MissingReportAndUnsupportedTypeAnswerTheirMessages()
        {
            using (var db = Seeded(1))
            {
                Assert.Equal("未找到对应参数的报表，请核对API参数是否正确。", (string)Call(db, period: 4)["message"]);
                // Report type 12 and data type Pdf each fail validation with their own message.
                var other = Call(db, reportType: 12);
                Assert.Equal("1", (string)other["status"]);
                Assert.Equal("给定的报表类型参数不支持", (string)other["message"]);
                var pdf = Call(db, dataType: "Pdf");
                Assert.Equal("1", (string)pdf["status"]);
                Assert.Equal("dataType 仅支持 EXCEL, ITEMDATA, JSON", (string)pdf["message"]);
            }
        }

        [Fact]
        public void GrantedUserPassesOnlyThroughDataRuleAndReportGrant()
        {
            using (var db = Seeded(0))
            {
                // Grants export through a role but limits the data rule to org 15999, so the
                // report's org 15201 falls outside it.
                db.Seed($@"INSERT INTO T_SEC_ROLEUSER (FROLEID,FUSERID) VALUES (15601,100001);
                    INSERT INTO T_SEC_FUNCPERMISSION (FROLEID,FFORMID,FPERMISSIONITEMID) VALUES (15601,'KDS_Report','{ExportItem}');
                    INSERT INTO T_SEC_DATARULE (FUSERID,FFORMID,FFILTER) VALUES (100001,'KDS_Report','FORGID=15999')");
                Assert.Equal("无报表的数据范围权限", (string)Call(db)["message"]);

                // Matching the rule to the report's org lets the same user through.
                db.Seed("UPDATE T_SEC_DATARULE SET FFILTER='FORGID=15201'");
                var passed = Call(db);
                Assert.Equal("0", (string)passed["status"]);
                Assert.Equal(Report, (string)JObject.Parse((string)passed["result"])["RptID"]);

                // Turning on data authorization for account system 15101 refuses again, since no
                // report grant is seeded for this user.
                db.Seed("INSERT INTO T_CR_SYSPARAMETER (FID,FSUBSYSTEMID,FKEY,FVALUE,FACCTSYSTEMID) VALUES (15701,'KDS','FEnableDataAuthorization','1',15101)");
                Assert.Equal("启用了报表数据授权，当前用户未授权", (string)Call(db)["message"]);
            }
        }
    }
}
