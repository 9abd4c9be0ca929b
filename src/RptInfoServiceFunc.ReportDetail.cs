/*
 * Reads and updates report records: it checks whether reports and samples exist, lists samples and
 * their sheets, loads one sheet into a report object, turns a report into JSON, and reads or
 * writes lock passwords and owner settings. The first group of methods gets its report and sheet
 * table names from ReportServiceTypeManager for the given KDSContext, runs parameterised SQL
 * through DBUtils, and rethrows any failure as KDExceptionDatabase with an error code and the SQL
 * text. The later helpers query T_KDS_RPT and t_BAS_BillGlobalParameter directly. GetSampleLockPwd
 * and SetSampleLockPwd both first pass the id through LastSample, so they work on the row of the
 * sample recorded in FSOURCEID when one is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.KDSReportEntity.Entity;
using System.Data;
using Kingdee.BOS;
using FarPoint.Win.Spread;
using System.IO;
using FarPoint.Win.Spread.Model;
using Kingdee.BOS.JSON;
using System.Runtime.CompilerServices;
using System.Xml;
using Kingdee.BOS.App;
using FarPoint.Win;
using Kingdee.BOS.Util;

namespace Kingdee.BOS.App.KDSService
{
    /// <summary>
    /// 报表服务常用功能类
    /// </summary>
    public partial class RptInfoServiceFunc
    {
        #region 公用方法
        /// <summary>
        /// 检测是否存在级次高的报表样本
        /// </summary>
        /// <param name="rptid">报表标识</param>
        /// <returns></returns>
        public virtual Guid CheckNewSampleExist(Context ctx, KDSContext kdsContext, Guid rptid)
        {
            // Guid.Empty is the answer for "no newer sample"; it is kept when the query finds no
            // row.
            Guid result = Guid.Empty;
            // The builder is declared outside the try so the catch can put the SQL text into the
            // exception.
            StringBuilder sb = new StringBuilder(2000);
            try
            {
                //检测判断条件顺序：
                //判断要求报表是否是样本取用，若是查询样本是否已经作废
                //若不处于作废状态，则判断是否定义了样本取用
                //若定义了样本取用则判断样本版本是否比当前使用报表样本版本高
                //若版本高，则返回最新样本的ID号
                sb.AppendFormat("Select r.FSampleId From {0} r ", ReportServiceTypeManager.GetRptTableName(kdsContext));
                // Self-join: r is the report being checked and rs is the row whose FRptId equals
                // r's FSampleID, that is, the sample r was built from.
                sb.AppendFormat("Inner Join {0} rs On r.FSampleID = rs.FRptId ", ReportServiceTypeManager.GetRptTableName(kdsContext));
                // Reports whose document status is 'B' or 'C' are never checked, so they always
                // return Guid.Empty.
                sb.AppendLine("Where r.FDocumentStatus <> 'B' And r.FDocumentStatus <> 'C' ");
                //禁用状态的报表不检查报表样本的版本是否最新
                sb.AppendLine(" And r.FForbidStatus <>'B' And rs.FForbidStatus<> 'B' ");
                // "Newer" means the sample's FModifyDate is later than the report's. A sample
                // edited after the report was last saved returns its id, and an equal timestamp
                // does not.
                sb.AppendLine(" And rs.FModifyDate > r.FModifyDate And r.FRptId = @frptid ");
                // ExecuteScalar yields the first column of the first row, here r.FSampleId, or
                // null when nothing matches.
                object obj = Kingdee.BOS.App.Data.DBUtils.ExecuteScalar(ctx, sb.ToString(), new List<SqlParam>() { new SqlParam("frptid", Kingdee.BOS.KDDbType.String, rptid.ToString()) });
                if (obj != null)
                {
                    // The scalar is parsed back into a Guid. A value that is not Guid-shaped
                    // throws inside the try and is rewrapped below.
                    result = new Guid(obj.ToString());
                }
                else
                {
                    result = Guid.Empty;
                }
            }
            catch (Exception exp)
            {
                // Error code 000505 carries the built SQL and the original message.
                throw new KDExceptionDatabase("000505", sb.ToString(), exp.Message);
            }

            return result;
        }

        /// <summary>
        /// 报表是否已存在
        /// </summary>
        /// <param name="reportId">报表ID</param>
        /// <returns></returns>
        public virtual bool CheckReportExistsById(Context ctx, KDSContext kdsContext, Guid reportId)
        {
            bool bResult = false;
            // TOP 1 is enough because only the presence of a row matters.
            string strSql = string.Format("Select TOP 1 FRptID From {0} Where FRptID=@rptId", ReportServiceTypeManager.GetRptTableName(kdsContext));
            try
            {
                object obj = DBUtils.ExecuteScalar(ctx, strSql, new List<SqlParam>() { new SqlParam("@rptId", KDDbType.String, reportId.ToString()) });
                if (obj != null)
                {
                    // Any returned value counts as existing; with no row the method returns false.
                    bResult = true;
                }
            }
            catch (Exception exp)
            {
                throw new KDExceptionDatabase("000263", strSql, exp.Message);
            }

            return bResult;
        }

        /// <summary>
        /// 根据编码检测报表
        /// </summary>
        /// <returns></returns>
        public virtual Guid CheckReportExistsByNumber(Context ctx, KDSContext kdsContext, string reportNumber, int reportType)
        {
            Guid result = Guid.Empty;
            // Both number and report type must match, so the same number under another FRptType is
            // not found.
            string strSql = string.Format("Select TOP 1 FRptID From {0} Where FNumber=@rptNumber And FRptType=@rptType", ReportServiceTypeManager.GetRptTableName(kdsContext));
            try
            {
                object obj = DBUtils.ExecuteScalar(ctx, strSql, new List<SqlParam>() { new SqlParam("@rptNumber", KDDbType.String, reportNumber), new SqlParam("@rptType", KDDbType.Int32, reportType) });
                if (obj != null)
                {
                    // Returns the first matching FRptID, or Guid.Empty when there is none.
                    result = new Guid(obj.ToString());
                }
            }
            catch (Exception exp)
            {
                throw new KDExceptionDatabase("000263", strSql, exp.Message);
            }

            return result;
        }

        /// <summary>
        /// 获取样本列表
        /// </summary>
        /// <returns></returns>
        public virtual DynamicObjectCollection GetSampleList(Context ctx, KDSContext kdsContext)
        {
            DynamicObjectCollection result = null;
            StringBuilder sb = new StringBuilder(2000);
            try
            {
                // Distinct is needed because the join to the sheet table gives one row per sheet;
                // it collapses these to one row per sample report.
                sb.AppendLine("Select Distinct R.FNumber, R.FRptId,R.FName,R.FCycleID,R.FDescription,");
                sb.AppendFormat(" R.FUseOrgID,R.FDocumentStatus,R.FForbidStatus From {0} R ", ReportServiceTypeManager.GetRptTableName(kdsContext));
                sb.AppendFormat(" Inner Join {0} S On R.FRptID = S.FRptID", ReportServiceTypeManager.GetSheetTableName(kdsContext));
                // Because this is an inner join, a sample whose FModifierID has no row in
                // t_sec_user is left out of the list.
                sb.AppendLine(" Inner Join t_sec_user U On R.FModifierID = U.FUserID");
                // FIsSample = '1' marks a report as a sample.
                sb.AppendLine(" Where R.FIsSample = '1'");

                result = DBUtils.ExecuteDynamicObject(ctx, sb.ToString());
            }
            catch (Exception exp)
            {
                throw new KDExceptionDatabase("000256", sb.ToString(), exp.Message);
            }

            return result;
        }

        /// <summary>
        /// 检测样本是否已经被使用
        /// </summary>
        /// <param name="rptId">报表ID</param>
        /// <returns></returns>
        public virtual bool SampleUsed(Context ctx, KDSContext kdsContext, Guid rptid)
        {
            // Delegates to the string overload, using the Guid's default text form.
            return SampleUsed(ctx, kdsContext, rptid.ToString());
        }

        /// <summary>
        /// 检测样本是否已经被使用
        /// </summary>
        /// <param name="rptId">报表ID</param>
        /// <returns></returns>
        public virtual bool SampleUsed(Context ctx, KDSContext kdsContext, string rptid)
        {
            string strSql = null;
            StringBuilder sb = new StringBuilder();
            try
            {
                // A sample counts as used when any report row names it in FSampleID; one such row
                // is enough.
                sb.AppendFormat("Select FRptID From {0} Where FSampleID = @fsampleid", ReportServiceTypeManager.GetRptTableName(kdsContext));
                strSql = sb.ToString();
                object obj = DBUtils.ExecuteScalar(ctx, strSql, new List<SqlParam>() { new SqlParam("@fsampleid", KDDbType.String, rptid.ToString()) });
                if (obj != null)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception exp)
            {
                // Error code 000257; the catch does not separate query failures from parameter
                // problems.
                throw new KDExceptionDatabase("000257", sb.ToString(), exp.Message);
            }
        }

        /// <summary>
        /// 获取样本sheet列表
        /// </summary>
        /// <returns></returns>
        public virtual DynamicObjectCollection GetSampleSheetList(Context ctx, KDSContext kdsContext)
        {
            DynamicObjectCollection result = null;
            StringBuilder sb = new StringBuilder();
            try
            {
                // Returns one row per sheet of each sample report, with report and sheet names
                // aliased apart.
                sb.AppendLine("Select Distinct R.FRptID, S.FSheetID, S.FIndex,  R.FNumber, R.FName As FReportName, ");
                sb.AppendFormat(" S.FName As FSheetName, U.FName As FLastUser, R.FModifyDate From {0} R ", ReportServiceTypeManager.GetRptTableName(kdsContext));
                sb.AppendFormat(" Inner Join {0} S On R.FRptID = S.FRptID", ReportServiceTypeManager.GetSheetTableName(kdsContext));
                // A left join keeps samples whose FLastUser has no user row; FLastUser is then
                // null.
                sb.AppendLine(" Left Join t_sec_user U On R.FLastUser = U.FUserID");
                sb.AppendLine(" Where R.FIsSample = '1'");
                // Rows are ordered by report and then by sheet index, so each report's sheets come
                // together and in order.
                sb.AppendLine(" Order By R.FRptID, S.FIndex");

                result = DBUtils.ExecuteDynamicObject(ctx, sb.ToString());
            }
            catch (Exception exp)
            {
                throw new KDExceptionDatabase("000258", sb.ToString(), exp.Message);
            }

            return result;
        }

        /// <summary>
        /// 根据报表ID获取报表对象
        /// </summary>
        /// <returns>自定义报表</returns>
        public virtual EKDReport GetReportDetail(Context ctx, Guid greportid, bool hasContent = true)
        {
            // The base version returns null whatever the id or hasContent value.
            return null;
        }

        /// <summary>
        /// 获取报表的JSON对象
        /// </summary>
        /// <param name="greportid">报表ID</param>
        public virtual JSONObject GetReportJSON(Context ctx, Guid greportid)
        {
            // Loads the report with content, since hasContent defaults to true.
            EKDReport report = GetReportDetail(ctx, greportid);

            // A trailing sheet named "LastEmptySheet" is removed before conversion so it does not
            // reach the JSON.
            if (report.Sheets.Last().FName == "LastEmptySheet")
            {
                report.Sheets.RemoveAt(report.Sheets.Count - 1);
            }

            // The spread is disposed when this block ends, after the JSON has been built from it.
            using (FpSpread fpSpread = report.TurnToSpread())
            {
                // Styles are applied before serialisation so that the saved XML includes them.
                report.InitKDSStyle(fpSpread);

                MemoryStream mstream = new MemoryStream();
                StreamWriter sWriter = new StreamWriter(mstream, Encoding.UTF8);
                // Writes the spread as XML into the memory stream, which leaves the stream
                // position at its end.
                SpreadSerializer.SaveXml(fpSpread, mstream, false);

                XmlDocument doc = new XmlDocument();
                // Rewinding to 0 is required; without it XmlDocument.Load would start reading at
                // the end of the stream.
                mstream.Position = 0;
                doc.Load(mstream);
                // The stream can be closed here because the XmlDocument now holds its own parsed
                // tree.
                mstream.Close();

                // KDSXmlToJson turns the serialised spread XML into the returned JSONObject.
                JSONObject json = this.KDSXmlToJson(doc);

                return json;
            }
        }

        /// <summary>
        /// 获取报表详情（带多个Sheet）
        /// </summary>
        /// <returns>报表列表</returns>
        public virtual IList<EKDReport> GetReportDetail(Context ctx, IList<Guid> lstRptIds, bool hasContent = true)
        {
            // The base version returns null for any list of ids.
            return null;
        }

        /// <summary>
        /// 获取sheet详情
        /// </summary>
        /// <typeparam name="T">sheet</typeparam>
        /// <returns>报表</returns>
        public virtual T GetSheetDetail<T>(Context ctx, KDSContext kdsContext, Guid gsheetid) where T : EKDReport, new()
        {
            // default(T) is null for the reference type T, and it stays null only if BuildReport
            // returns null.
            T result = default(T);
            StringBuilder sb = new StringBuilder(2000);
            try
            {
                // r.FName is aliased FReportName because the sheet table has its own FName (used
                // as S.FName elsewhere), which is returned through s.*.
                sb.AppendLine("Select r.FNumber, r.FName as FReportName, r.FRptType, r.FIsSample, r.FSampleID As FRptSampleID, r.FChecked,");
                sb.AppendFormat(" r.FSystemID, r.FDeleted,r.FVersion,r.FRptStyle, s.* From {0} r", ReportServiceTypeManager.GetRptTableName(kdsContext));
                sb.AppendFormat(" inner join {0} s on r.FRptID = s.FRptID Where FSheetID = @sheetid", ReportServiceTypeManager.GetSheetTableName(kdsContext));
                // The Guid itself is passed as the value of a String-typed parameter.
                SqlParam sheetId = new SqlParam("@sheetid", KDDbType.String, gsheetid);
                IDataReader dataReader = DBUtils.ExecuteReader(ctx, sb.ToString(), new List<SqlParam>() { sheetId });
                try
                {
                    // BuildReport maps the reader's columns onto a new T.
                    result = this.BuildReport<T>(dataReader);
                }
                finally
                {
                    // Disposing in finally frees the reader even when BuildReport throws. That
                    // exception then reaches the outer catch and becomes error 000267.
                    if (dataReader != null)
                    {
                        dataReader.Dispose();
                    }
                }
            }
            catch (Exception exp)
            {
                throw new KDExceptionDatabase("000267", sb.ToString(), exp.Message);
            }

            return result;
        }

        /// <summary>
        /// 根据多个报表获取条件
        /// </summary>
        /// <param name="rptIds">报表ID</param>
        /// <returns></returns>
        protected virtual string GetFilterWithRptIds(string strTableName, Guid[] rptIds)
        {
            // Builds one equality per id and joins them with Or. For table "R" and ids a and b the
            // result is "Where  (R.FRptId = 'a'  Or R.FRptId = 'b' )". The ids are written into
            // the text rather than passed as parameters.
            string result = string.Empty;
            List<string> conditions = new List<string>();
            foreach (var rptId in rptIds)
            {
                conditions.Add(string.Format("{0}.FRptId = '{1}' ", strTableName, rptId));
            }

            result = string.Join(" Or ", conditions);
            result = string.Format("Where  ({0})", result);
            return result;
        }

        #endregion

        /// <summary>
        /// 是否存在调整分录
        /// </summary>
        /// <param name="context"></param>
        /// <param name="rptId"></param>
        /// <returns></returns>
        public bool IsReportHasBeforeAdjustEntry(Context context, Guid rptId)
        {
            // True when CommonFunction returns at least one adjustment entry for the report.
            return CommonFunction.GetAdjustEntryInRpt(context, rptId).Count > 0;
        }
        /// <summary>
        /// 获取报表密码，报表ID应该是样本的ID
        /// </summary>
        /// <param name="ctx">上下文信息</param>
        /// <param name="rptId">当前报表ID</param>
        /// <returns>密码</returns>
        public string GetSampleLockPwd(Context ctx, string rptId)
        {
            // Swaps in the newer sample id from FSOURCEID when one is recorded; otherwise the id
            // is unchanged.
            rptId = LastSample(ctx, rptId);
            // FMEMO holds the salt, because SetSampleLockPwd writes the salt into that column.
            string strSql = "SELECT FLOCKPWD,FMEMO FROM T_KDS_RPT WHERE FRPTID=@FRPTID";
            List<SqlParam> queryPara = new List<SqlParam>();
            queryPara.Add(new SqlParam("@FRPTID", KDDbType.String, rptId));
            using (IDataReader dataReader = DBUtils.ExecuteReader(ctx, strSql, queryPara))
            {
                if (dataReader.Read())
                {
                    Object obj = dataReader["FLOCKPWD"];
                    Object obj_salt = dataReader["FMEMO"];
                    // Returns "password,salt". A database null comes back as DBNull, whose
                    // ToString is empty, so an empty column leaves one side of the comma blank.
                    return (obj != null ? obj.ToString() : "") + "," + (obj_salt != null ? obj_salt.ToString() : "");
                }
            }
            // An unknown id gives an empty string with no comma, which is distinct from a found
            // row with empty columns, which gives ",".
            return string.Empty;
        }
        /// <summary>
        /// 设置报表密码，报表ID应该是样本的ID
        /// </summary>
        /// <param name="ctx">上下文信息</param>
        /// <param name="rptId">当前报表ID</param>
        /// <param name="pwd">密码</param>
        /// <returns>是否成功</returns>
        public bool SetSampleLockPwd(Context ctx, string rptId, string pwd, string salt)
        {
            // Resolving the id the same way as the getter keeps the read and the write on the same
            // row.
            rptId = LastSample(ctx, rptId);
            string strSql = "UPDATE T_KDS_RPT SET FLOCKPWD=@FLOCKPWD,FMEMO=@FMEMO WHERE FRPTID=@FRPTID";
            List<SqlParam> queryPara = new List<SqlParam>();
            queryPara.Add(new SqlParam("@FLOCKPWD", KDDbType.String, pwd));
            queryPara.Add(new SqlParam("@FMEMO", KDDbType.String, salt));
            queryPara.Add(new SqlParam("@FRPTID", KDDbType.String, rptId));
            // Returns true only when at least one row was updated, so an unknown id returns false.
            if (DBUtils.Execute(ctx, strSql, queryPara) > 0)
                return true;
            return false;
        }
        /// <summary>
        /// 获取终级报表ID
        /// </summary>
        /// <param name="ctx">上下文信息</param>
        /// <param name="rptId">当前报表ID</param>
        /// <returns>终级报表ID</returns>
        private string LastSample(Context ctx, string rptId)
        {
            // Only rows with a set FSOURCEID match; for any other report no row is read and the
            // input id is returned.
            string strSql = "SELECT FSOURCEID FROM T_KDS_RPT WHERE ISNULL(FSOURCEID,' ')<>' ' AND FSOURCEID<>'00000000-0000-0000-0000-000000000000' AND FRPTID=@FRPTID";//FSOURCEID存放的是新样本ID
            List<SqlParam> queryPara = new List<SqlParam>();
            queryPara.Add(new SqlParam("@FRPTID", KDDbType.String, rptId));
            // Only one step is followed: the returned id is not looked up again for a further
            // successor.
            using (IDataReader dataReader = DBUtils.ExecuteReader(ctx, strSql, queryPara))
            {
                if (dataReader.Read())
                {
                    Object obj = dataReader["FSOURCEID"];
                    return obj != null ? obj.ToString() : rptId;
                }
            }
            return rptId;
        }
        /// <summary>
        /// 获取报表的审核人
        /// </summary>
        /// <param name="ctx">上下文信息</param>
        /// <param name="rptId">当前报表ID</param>
        /// <returns>审核人名</returns>
        public string GetAuditorByRptId(Context ctx, string rptId)
        {
            // A left join keeps the report row when no auditor user matches, so FNAME can be null
            // in that case.
            string strSql = "SELECT R.FNAME FROM T_KDS_RPT T LEFT JOIN T_SEC_USER R ON T.FAUDITORID=R.FUSERID WHERE FRPTID=@FRPTID";
            SqlParam[] para = { new SqlParam("@FRPTID", KDDbType.String, rptId) };
            // string.Empty is passed as the default value to ExecuteScalar<string>.
            return DBUtils.ExecuteScalar<string>(ctx, strSql, string.Empty, para);
        }
        /// <summary>
        /// 取得报表用户的设定
        /// </summary>
        /// <param name="ctx">上下文信息</param>
        /// <param name="formId">FormId</param>
        /// <returns>Globle Parameter</returns>
        public Dictionary<string, bool> GetOwnerPermission(Context ctx, string formId)
        {
            // Reads four bill-level flags for the given form id.
            string strSql = "SELECT FSAMEPERSONUNAUDIT,FISSAMEDELMAKER,FISNOTSAMEAUDITORMAKER,FISSAMEMODIFYMAKER FROM t_BAS_BillGlobalParameter WHERE FFORMID=@FFORMID ";
            SqlParam para = new SqlParam("@FFORMID", KDDbType.AnsiString, formId);
            Dictionary<string, bool> dicPer = new Dictionary<string, bool>();
            // When the form has no row the dictionary stays empty, so callers must check that a
            // key exists before reading it.
            using (IDataReader dataReader = DBUtils.ExecuteReader(ctx, strSql, para))
            {
                if (dataReader.Read())
                {
                    // The dictionary keys are the column names without their leading F.
                    dicPer.Add("SAMEPERSONUNAUDIT", ConvertToBool(dataReader["FSAMEPERSONUNAUDIT"].ToString()));
                    dicPer.Add("ISSAMEDELMAKER", ConvertToBool(dataReader["FISSAMEDELMAKER"].ToString()));
                    dicPer.Add("ISNOTSAMEAUDITORMAKER", ConvertToBool(dataReader["FISNOTSAMEAUDITORMAKER"].ToString()));
                    dicPer.Add("ISSAMEMODIFYMAKER", ConvertToBool(dataReader["FISSAMEMODIFYMAKER"].ToString()));
                }
            }
            return dicPer;
        }
        /// <summary>
        /// 转换为Bool型
        /// </summary>
        /// <param name="str">输入值</param>
        /// <returns>是否</returns>
        private bool ConvertToBool(string str)
        {
            // The comparison ignores case: "True", "true" and "1" give true, while "0", "" (a
            // DBNull) or any other text give false.
            str = str.ToUpperInvariant();
            if (str == "TRUE" || str == "1")
                return true;
            return false;
        }
        /// <summary>
        /// 取得报表的建立者和审核者
        /// </summary>
        /// <param name="ctx">上下文信息</param>
        /// <param name="rptId">报表</param>
        /// <returns>Globle Parameter</returns>
        public Dictionary<string, long> GetRptInfo(Context ctx, string rptId)
        {
            // Reads the creator and auditor user ids of one report.
            string strSql = "SELECT FCREATORID,FAUDITORID FROM T_KDS_RPT WHERE FRPTID=@FRPTID";
            Dictionary<string, long> dicPer = new Dictionary<string, long>();
            SqlParam quryPara = new SqlParam("@FRPTID", KDDbType.String, rptId);
            using (IDataReader dataReader = DBUtils.ExecuteReader(ctx, strSql, quryPara))
            {
                // An unknown id reads no row and returns an empty dictionary.
                while (dataReader.Read())
                {
                    // long.Parse works on the text form of the column, so a null id (an empty
                    // string) throws FormatException here.
                    dicPer.Add("CREATORID", long.Parse(dataReader["FCREATORID"].ToString()));
                    dicPer.Add("AUDITORID", long.Parse(dataReader["FAUDITORID"].ToString()));
                }
            }
            return dicPer;
        }
    }
}
