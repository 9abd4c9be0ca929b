// Stand-in for the report module's helper classes (another assembly of the report module), with
// the members the service layer calls.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.KDSReportCommon.Enums;
using Kingdee.BOS.Util;

namespace Kingdee.BOS.App
{
    /// <summary>The report module's common helper, for the calls the service layer makes unqualified.</summary>
    public static class CommonHelper
    {
        /// <summary>The name of an operation, as its messages show it.</summary>
        public static string GetOperateNumberName(KDSEnums.KDOperNumber operNumber)
        {
            return operNumber.GetDescription();
        }

        public static long GetDefaultAcctSystemId(Context ctx)
        {
            return DBUtils.ExecuteScalar(ctx, "SELECT FACCTSYSTEMID FROM T_ORG_ACCOUNTSYSTEM WHERE FISDEFAULT='1' AND FDOCUMENTSTATUS='C' AND FFORBIDSTATUS='A'", 0L);
        }

        public static string GetDefaultAcctBookNumber(Context ctx, long acctSystemId, long orgId)
        {
            return KDSCaculateService.KDSCalSvcCommonFunction.GetDefaultAcctBookNumber(ctx, acctSystemId, orgId);
        }

        public static Kingdee.BOS.KDSReportEntity.Model.ReportProperty GenReportProperty(Context ctx, Kingdee.BOS.KDSReportEntity.Entity.EKDReport report)
        {
            return GenReportProperty(ctx, new Kingdee.BOS.KDSReportEntity.Model.ReportProperty { OrgId = report.FOrgId, AcctSystemId = report.FAcctSystemId, Year = report.FYear, Period = report.FPeriod });
        }

        /// <summary>The property with the organisation's main book filled in.</summary>
        public static Kingdee.BOS.KDSReportEntity.Model.ReportProperty GenReportProperty(Context ctx, Kingdee.BOS.KDSReportEntity.Model.ReportProperty property)
        {
            property.DefaultAcctBookNumber = GetDefaultAcctBookNumber(ctx, property.AcctSystemId, property.OrgId);
            return property;
        }

        public static void RefreshFunctionObjectCache(Context ctx)
        {
            KDSCaculateService.Function.FunctionObjectCache.Instance.Refresh(ctx);
        }

        /// <summary>Takes a saved custom function (its FNumber or Number property) into the catalogue.</summary>
        public static void UpdateFunctionObject(Context ctx, Kingdee.BOS.Orm.DataEntity.DynamicObject obj)
        {
            KDSCaculateService.Function.FunctionObjectCache.Instance.Update(ctx, Convert.ToString(obj["FNumber"] ?? obj["Number"]));
        }

        public static void DeleteFunctionObject(Context ctx, string functionName)
        {
            KDSCaculateService.Function.FunctionObjectCache.Instance.Delete(ctx, functionName);
        }

        /// <summary>The report type a template type makes: the same number.</summary>
        public static KDSEnums.enuReportType GetRptTypeBySampleType(KDSEnums.enuReportType sampleType)
        {
            return sampleType;
        }

        /// <summary>The type's name, as messages show it.</summary>
        public static string GetFormNameByRptType(KDSEnums.enuReportType rptType)
        {
            return rptType.ToString();
        }

        /// <summary>The report context of a type: the consolidation types belong to CR, the rest to KDS.</summary>
        public static KDSContext GetKDSContextByRptType(KDSEnums.enuReportType rptType)
        {
            bool cr = rptType == KDSEnums.enuReportType.AmendReport || rptType == KDSEnums.enuReportType.SummaryRpt || rptType == KDSEnums.enuReportType.WorkingPaperRpt;
            return new KDSContext { SubSystemName = cr ? "CR" : "KDS" };
        }

        /// <summary>The formulas a type recalculates with: the general ones.</summary>
        public static KDSRecalcType GetKDSRecalcType(KDSEnums.enuReportType rptType)
        {
            return KDSRecalcType.Formula_BOS;
        }

        public static string GetCustomFunctionUseType(KDSEnums.enuReportType rptType)
        {
            return KDSCaculateService.CommonHelper.GetCustomFunctionUseType(rptType);
        }

        /// <summary>The engine's in-memory database is never used by the stand-in calculation.</summary>
        public static bool IsUseMemoryDB(Context ctx)
        {
            return false;
        }

        public static string GetFileName(string path)
        {
            return System.IO.Path.GetFileName(path);
        }

        /// <summary>The file's content, read into memory.</summary>
        public static System.IO.Stream GetFileStream(string path)
        {
            return new System.IO.MemoryStream(System.IO.File.ReadAllBytes(path));
        }

        /// <summary>Cuts a list into consecutive batches of at most size items.</summary>
        public static List<List<T>> SpliteSourceBySize<T>(List<T> source, int size)
        {
            var batches = new List<List<T>>();
            for (int i = 0; i < source.Count; i += size)
            {
                batches.Add(source.GetRange(i, Math.Min(size, source.Count - i)));
            }
            return batches;
        }
    }
}

namespace Kingdee.BOS.App.KDSCaculateService
{
    public static class CommonHelper
    {
        /// <summary>Which custom formulas a report type uses: "3" (profit centre) for the profit-centre types, "1" (organisation) for the rest.</summary>
        public static string GetCustomFunctionUseType(KDSEnums.enuReportType rptType)
        {
            return rptType == KDSEnums.enuReportType.ProfitCenter || rptType == KDSEnums.enuReportType.ProfitCenterBalance ? "3" : "1";
        }

        /// <summary>The accounting year and period of the policy's calendar that hold the date; null outside it.</summary>
        public static Tuple<int, int> GetGLPeriodByPolicyAndDate(Context ctx, long policyId, DateTime date)
        {
            string sql = @"SELECT T2.FYEAR,T2.FPERIOD FROM T_FA_ACCTPOLICY T0
                INNER JOIN T_BD_ACCOUNTPERIOD T2 ON T0.FACCTCALENDARID=T2.FID
                WHERE T0.FACCTPOLICYID=@POLICY AND T2.FPERIODSTARTDATE<=@DATE AND T2.FPERIODENDDATE>=@DATE";
            using (IDataReader reader = DBUtils.ExecuteReader(ctx, sql, new SqlParam("@POLICY", KDDbType.Int64, policyId), new SqlParam("@DATE", KDDbType.DateTime, date.Date)))
            {
                return reader.Read() ? new Tuple<int, int>(DBReaderUtils.GetValue<int>(reader, 0), DBReaderUtils.GetValue<int>(reader, 1)) : null;
            }
        }
    }

    public static class KDSCalSvcCommonFunction
    {
        /// <summary>The id of the template with the given number.</summary>
        public static string GetRptSampleId(Context ctx, string rptSampleInfo)
        {
            return DBUtils.ExecuteScalar(ctx, "SELECT FRPTID FROM T_KDS_RPT WHERE FISSAMPLE='1' AND FNUMBER=@NUMBER", string.Empty, new SqlParam("@NUMBER", KDDbType.String, rptSampleInfo));
        }

        public static long GetDefaultAcctBookId(Context ctx, long acctSystemId, long orgId)
        {
            return DBUtils.ExecuteScalar(ctx, "SELECT FBOOKID FROM T_BD_ACCOUNTBOOK WHERE FACCTSYSTEMID=@S AND FACCOUNTORGID=@O AND FBOOKTYPE='1'", 0L,
                new SqlParam("@S", KDDbType.Int64, acctSystemId), new SqlParam("@O", KDDbType.Int64, orgId));
        }

        public static string GetDefaultAcctBookNumber(Context ctx, long acctSystemId, long orgId)
        {
            return DBUtils.ExecuteScalar(ctx, "SELECT FNUMBER FROM T_BD_ACCOUNTBOOK WHERE FACCTSYSTEMID=@S AND FACCOUNTORGID=@O AND FBOOKTYPE='1'", string.Empty,
                new SqlParam("@S", KDDbType.Int64, acctSystemId), new SqlParam("@O", KDDbType.Int64, orgId));
        }

        /// <summary>The organisations under the main organisation in the accounting system.</summary>
        public static List<long> GetSubOrgIdList(Context ctx, long acctSystemId, long mainOrgId)
        {
            return DBUtils.ExecuteEnumerable(ctx, @"SELECT D.FSUBORGID FROM T_ORG_ACCTSYSDETAIL D INNER JOIN T_ORG_ACCTSYSENTRY E ON E.FENTRYID=D.FENTRYID
                WHERE E.FACCTSYSTEMID=@S AND E.FMAINORGID=@O", CommandType.Text, new SqlParam("@S", KDDbType.Int64, acctSystemId), new SqlParam("@O", KDDbType.Int64, mainOrgId))
                .Select(r => DBReaderUtils.GetValue<long>(r, 0)).ToList();
        }

        /// <summary>The organisations under the main organisation in the accounting system of the book with the number.</summary>
        public static List<long> GetSubOrgIds(Context ctx, string bookNumber, long mainOrgId)
        {
            long acctSystemId = DBUtils.ExecuteScalar(ctx, "SELECT FACCTSYSTEMID FROM T_BD_ACCOUNTBOOK WHERE FNUMBER=@N", 0L, new SqlParam("@N", KDDbType.String, bookNumber));
            return GetSubOrgIdList(ctx, acctSystemId, mainOrgId);
        }

        /// <summary>The last period of the book's calendar in the year.</summary>
        public static int GetBookMaxPeriod(Context ctx, string bookNumber, bool includeAdjustPeriod, int year, bool fromCache)
        {
            return DBUtils.ExecuteScalar(ctx, @"SELECT MAX(P.FPERIOD) FROM T_BD_ACCOUNTBOOK B INNER JOIN T_BD_ACCOUNTPERIOD P ON P.FID=B.FPERIODID
                WHERE B.FNUMBER=@N AND P.FYEAR=@Y", 0, new SqlParam("@N", KDDbType.String, bookNumber), new SqlParam("@Y", KDDbType.Int32, year));
        }

        /// <summary>The engine's display pass over zero cells: the stand-in keeps them as they are.</summary>
        public static void ParseEKDReportZeroFormate(Kingdee.BOS.KDSReportEntity.Entity.EKDReport report)
        {
        }

        /// <summary>The accounting policy of the organisation's main book: its number and name.</summary>
        public static Kingdee.BOS.Orm.DataEntity.DynamicObject GetDefAcctPolicy4Kds(Context ctx, long acctSystemId, long orgId)
        {
            return DBUtils.ExecuteDynamicObject(ctx, @"SELECT P.FNUMBER FAcctPolicyNumber, P.FNAME FAcctPolicyName FROM T_BD_ACCOUNTBOOK B INNER JOIN T_FA_ACCTPOLICY P ON P.FACCTPOLICYID=B.FACCTPOLICYID
                WHERE B.FACCTSYSTEMID=@S AND B.FACCOUNTORGID=@O AND B.FBOOKTYPE='1'", null, null, CommandType.Text,
                new SqlParam("@S", KDDbType.Int64, acctSystemId), new SqlParam("@O", KDDbType.Int64, orgId)).FirstOrDefault();
        }

        /// <summary>The accounting policy of a consolidation scope type.</summary>
        public static Kingdee.BOS.Orm.DataEntity.DynamicObject GetDefAcctPolicy4CR(Context ctx, long scopeTypeId)
        {
            return DBUtils.ExecuteDynamicObject(ctx, @"SELECT P.FNUMBER FAcctPolicyNumber, P.FNAME FAcctPolicyName FROM T_CR_SCOPETYPE S INNER JOIN T_FA_ACCTPOLICY P ON P.FACCTPOLICYID=S.FACCTPOLICYID
                WHERE S.FID=@S", null, null, CommandType.Text, new SqlParam("@S", KDDbType.Int64, scopeTypeId)).FirstOrDefault();
        }

        /// <summary>The stand-in keeps no look-up cache, so there is nothing to clear.</summary>
        public static void ClearCache(Context ctx)
        {
        }

        public static long GetAcctPolicyIdByNumber(Context ctx, string number)
        {
            return DBUtils.ExecuteScalar(ctx, "SELECT FACCTPOLICYID FROM T_FA_ACCTPOLICY WHERE FNUMBER=@N", 0L, new SqlParam("@N", KDDbType.String, number));
        }

        public static long GetCurrencyIDByNumber(Context ctx, string number)
        {
            return DBUtils.ExecuteScalar(ctx, "SELECT FCURRENCYID FROM T_BD_CURRENCY WHERE FNUMBER=@N", 0L, new SqlParam("@N", KDDbType.String, number));
        }

        public static long GetCurrUnitIDByNumber(Context ctx, string number)
        {
            return DBUtils.ExecuteScalar(ctx, "SELECT FID FROM T_BD_AMOUNTUNIT WHERE FNUMBER=@N", 0L, new SqlParam("@N", KDDbType.String, number));
        }

        public static long GetAcctSystemIdByNumber(Context ctx, string number)
        {
            return DBUtils.ExecuteScalar(ctx, "SELECT FACCTSYSTEMID FROM T_ORG_ACCOUNTSYSTEM WHERE FNUMBER=@N", 0L, new SqlParam("@N", KDDbType.String, number));
        }

        public static long GetOrgIdByNumber(Context ctx, string number)
        {
            return DBUtils.ExecuteScalar(ctx, "SELECT FORGID FROM T_ORG_ORGANIZATIONS WHERE FNUMBER=@N", 0L, new SqlParam("@N", KDDbType.String, number));
        }

        public static long GetProfitCenterIdByNumber(Context ctx, string number)
        {
            return DBUtils.ExecuteScalar(ctx, "SELECT FPROFITCENTERID FROM T_BD_PROFITCENTER WHERE FNUMBER=@N", 0L, new SqlParam("@N", KDDbType.String, number));
        }

        public static long GetScopeTypeIdByNumber(Context ctx, string number)
        {
            return DBUtils.ExecuteScalar(ctx, "SELECT FID FROM T_CR_SCOPETYPE WHERE FNUMBER=@N", 0L, new SqlParam("@N", KDDbType.String, number));
        }

        /// <summary>A scope node (T_CR_SCOPE.FENTRYID) by its number.</summary>
        public static long GetScopeIdByNumber(Context ctx, string number)
        {
            return DBUtils.ExecuteScalar(ctx, "SELECT FENTRYID FROM T_CR_SCOPE WHERE FNUMBER=@N", 0L, new SqlParam("@N", KDDbType.String, number));
        }

        public static Kingdee.BOS.Orm.DataEntity.DynamicObjectCollection GetDyCollectionWithQueryService(Context ctx, string formId, string selectKeys, string filter)
        {
            return new Kingdee.BOS.App.Core.Query.QueryService().GetDynamicObjectCollection(ctx, new Kingdee.BOS.Core.SqlBuilder.QueryBuilderParemeter
            {
                FormId = formId, SelectItems = Kingdee.BOS.Core.Metadata.SelectorItemInfo.CreateItems(selectKeys), FilterClauseWihtKey = filter,
            });
        }

        /// <summary>The wizard schemes (form CR_WizardScheme with its items) by id.</summary>
        public static Dictionary<long, Kingdee.BOS.Orm.DataEntity.DynamicObject> GetWizardSchemeData(Context ctx, List<long> schemeIds)
        {
            var type = new Kingdee.BOS.Core.Metadata.BusinessInfo(Kingdee.BOS.Core.Metadata.FormRegistry.Get("CR_WizardScheme")).GetDynamicObjectType();
            var result = new Dictionary<long, Kingdee.BOS.Orm.DataEntity.DynamicObject>();
            foreach (var scheme in new Kingdee.BOS.App.Core.BusinessDataReader(ctx).Load(schemeIds.Cast<object>().ToArray(), type, true))
            {
                result[Convert.ToInt64(scheme["Id"])] = scheme;
            }
            return result;
        }

        public static string GetScopeTypeNumberByID(Context ctx, long scopeTypeId)
        {
            return DBUtils.ExecuteScalar(ctx, "SELECT FNUMBER FROM T_CR_SCOPETYPE WHERE FID=@ID", string.Empty, new SqlParam("@ID", KDDbType.Int64, scopeTypeId));
        }

        public static long GetMaterialMasterIdByNumber(Context ctx, string number)
        {
            return DBUtils.ExecuteScalar(ctx, "SELECT FMASTERID FROM T_BD_MATERIAL WHERE FNUMBER=@NUMBER", 0L, new SqlParam("@NUMBER", KDDbType.String, number));
        }

        /// <summary>The last account number at or under the given one ("1002" covers "1002.99").</summary>
        public static string GetMaxAccountNumber(Context ctx, string number)
        {
            return DBUtils.ExecuteScalar(ctx, "SELECT MAX(FNUMBER) FROM T_BD_ACCOUNT WHERE FNUMBER=@NUMBER OR FNUMBER LIKE @CHILDREN", number,
                new SqlParam("@NUMBER", KDDbType.String, number), new SqlParam("@CHILDREN", KDDbType.String, number + ".%"));
        }
    }
}

namespace Kingdee.BOS.KDSReportCommon
{
    /// <summary>Where the batch recalculation queue is kept.</summary>
    public static class K3BatchReportRecalDBInfo
    {
        public const string EN_TableName = "T_KDS_BATCHRPTRECAL";
    }
}

namespace Kingdee.BOS.KDSReportCommon.Const
{
    public static class KDSCommConst
    {
        public static readonly System.Drawing.Color LockedCellBackColor = System.Drawing.Color.FromArgb(242, 242, 242);
        public const string LetterStatus_A = "A";
    }
}

namespace Kingdee.BOS.KDSReportCommon.Util
{
    public static class XmlUtil
    {
        /// <summary>Parses the XML text without resolving external entities.</summary>
        public static System.Xml.XmlDocument LoadXmlSafely(string xml)
        {
            var doc = new System.Xml.XmlDocument { XmlResolver = null };
            doc.LoadXml(xml);
            return doc;
        }
    }
}

namespace Kingdee.BOS.KDSReportCommon
{
    /// <summary>How often a scheme's reports are recalculated (FFREQUENCY); Manual is never.</summary>
    public enum RecalculateFrequencyEnum
    {
        Manual = 0,
        EveryDay = 1,
        EveryPeriod = 2,
        EveryMonth = 3,
    }
}

namespace Kingdee.BOS.Msg
{
    using System.Collections.Generic;
    using System.IO;

    public enum EmailSendType
    {
        Smtp = 0,
        Exchange = 1,
    }

    public enum EmailProtocol
    {
        SMTP = 0,
    }

    public class EmailMessageInfo
    {
        public EmailSendType SendType { get; set; }
        public EmailProtocol Protocol { get; set; }
        public string From { get; set; }
        public string FromName { get; set; }
        public string SmtpHost { get; set; }
        public int SmtpPort { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public bool EnableSSL { get; set; }
        public List<string> To { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        public List<KeyValuePair<string, Stream>> AttachmentStream { get; set; }
    }

    /// <summary>Mail stand-in (no mail server here): keeps each message it is asked to send, with its attachments' names.</summary>
    public static class MailUtils
    {
        private static readonly List<EmailMessageInfo> sent = new List<EmailMessageInfo>();

        public static IList<EmailMessageInfo> Sent
        {
            get { lock (sent) { return sent.ToList(); } }
        }

        public static void Sendmail(EmailMessageInfo message)
        {
            if (message.To == null || message.To.Count == 0 || message.To.Any(string.IsNullOrWhiteSpace))
            {
                throw new System.Net.Mail.SmtpFailedRecipientsException("No recipient");
            }
            lock (sent)
            {
                sent.Add(message);
            }
        }
    }
}

namespace Kingdee.BOS.ExcelToolHelper
{
    public static class ExcelHelper
    {
        /// <summary>The colour of an HTML colour text such as "#C5D9F1".</summary>
        public static System.Drawing.Color String2Color(string color)
        {
            return System.Drawing.ColorTranslator.FromHtml(color);
        }
    }
}
