// Stand-in for the report module's helper classes (another assembly of the report module), with
// the members the service layer calls.
using System;
using System.Collections.Generic;
using System.Data;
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
