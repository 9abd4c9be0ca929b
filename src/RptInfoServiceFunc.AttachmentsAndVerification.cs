/*
 * Reads custom-report data straight from the database: show information, attachment metadata and
 * bodies, custom verification rules and item-relation mappings. A private query pairs KDS item
 * data with matching CR item data. Each public method builds a SQL statement, binds the report or
 * file id as a string parameter, and returns a scalar, a DynamicObjectCollection or the first
 * DataTable of a data set. Attachment listing and body retrieval are split, so the list omits the
 * bytes, which are fetched per FFileID. The two relation queries first resolve the template id
 * that relations are allocated to, then join through the allocation tables.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.KDSReportEntity.BusinessClass;
using Kingdee.BOS.Orm.DataEntity;

namespace Kingdee.BOS.App.KDSService
{
    public partial class RptInfoServiceFunc
    {
        /// <summary>
        /// 构建临时表2的数据
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="tmpTab4RptItemData"></param>
        /// <param name="tmpTab4ItemInRpt"></param>
        /// <returns></returns>
        private IList<RepeatItemData> BuildTmpTab2SharedData(Context ctx, 
            string tmpTab4RptItemData, string tmpTab4ItemInRpt,ItemDataFileTableModel itemDataFileTableModel)
        {
            IList<RepeatItemData> lstRepeatItemData = new List<RepeatItemData>();
            // The placeholders map as {0} tmpTab4ItemInRpt, {1} tmpTab4RptItemData, {2} the KDS
            // item-data table and {3} the CR item-data table, which differs from the parameter
            // order. Only KDS rows with FPROFITCENTERID = 0 that appear in both temporary tables
            // are considered. A CR row matches only when every listed dimension agrees, and the CR
            // scope fields are compared against the report's T_CR_RPTEXTENSION row rather than the
            // item data.
            string sql = string.Format(
                    @"SELECT T10.FITEMDATAID FCR_ITEMDATAID,T0.FITEMDATAID FKDS_ITEMDATAID,T0.FSHEETNAME,T0.FROW,T0.FCOLUMN,T2.FNUMBER,T2.FNAME
                         FROM {0} T1 
                         INNER JOIN {2} T0 ON T1.FITEMDATAID = T0.FITEMDATAID AND T0.FPROFITCENTERID = 0
                         INNER JOIN {1} T4 ON T4.FITEMDATAID = T0.FITEMDATAID
                         INNER JOIN T_KDS_RPT T2 ON T2.FRPTID = T0.FRPTID
                         INNER JOIN T_CR_RPTEXTENSION T3 ON T3.FRPTID = T2.FRPTID
                         INNER JOIN {3} T10 ON T10.FRPTITEMID = T0.FRPTITEMID
                           AND T10.FITEMDATATYPEID = T0.FITEMDATATYPEID
                           AND T10.FACCTSYSTEMID = T0.FACCTSYSTEMID
                           AND T10.FORGID = T0.FORGID
                           AND T10.FPOLICYID = T0.FPOLICYID
                           AND T10.FORIGSCOPEID = T3.FSCOPEID
                           AND T10.FSCOPETYPEID = T3.FREPORTSCOPETYPEID
                           AND T10.FSCOPEID = T3.FREPORTSCOPEID
                           AND T10.FCYCLEID = T0.FCYCLEID
                           AND T10.FYEAR = T0.FYEAR
                           AND T10.FPERIOD = T0.FPERIOD
                           AND T10.FCURRENCYID = T0.FCURRENCYID
                           AND T10.FCURRUNITID = T0.FCURRUNITID
                           AND T10.FRPTTYPE = T2.FRPTTYPE
                           AND T10.FITEMFORMULATYPE = T0.FITEMFORMULATYPE ", tmpTab4ItemInRpt, tmpTab4RptItemData,
            itemDataFileTableModel.KDS_RptItemData,itemDataFileTableModel.CR_RptItemData);

            // The using block disposes the reader even if a conversion throws partway through the
            // rows.
            using (IDataReader reader= DBUtils.ExecuteReader(ctx, sql))
            {
                while (reader.Read())
                {
                    RepeatItemData tmpData = new RepeatItemData();
                    // Each row pairs a CR item-data id with the matching KDS item-data id, plus
                    // report number, name, sheet and cell position. Convert.ToInt64 and ToInt32
                    // throw on DBNull, while Convert.ToString turns DBNull into an empty string.
                    tmpData.crItemDataId = Convert.ToInt64(reader["FCR_ITEMDATAID"]);
                    tmpData.kdsItemDataId = Convert.ToInt64(reader["FKDS_ITEMDATAID"]);
                    tmpData.rptNumber = Convert.ToString(reader["FNUMBER"]);
                    tmpData.rptName = Convert.ToString(reader["FNAME"]);
                    tmpData.sheetName = Convert.ToString(reader["FSHEETNAME"]);
                    tmpData.row = Convert.ToInt32(reader["FROW"]);
                    tmpData.column = Convert.ToInt32(reader["FCOLUMN"]);
                    lstRepeatItemData.Add(tmpData);
                }
            }

            // An empty list, not null, is returned when no rows match.
            return lstRepeatItemData;
        }

        /// <summary>
        /// 获取自定义报表的报表说明信息
        /// </summary>
        /// <param name="ctx">上下文</param>
        /// <param name="rptId">报表Id</param>
        public string GetReprotShowInformation(Context ctx, KDSContext kdsContext, Guid rptId)
        {
            StringBuilder sb = new StringBuilder();

            // The table name comes from the KDS context, and only the report id is bound as a
            // parameter.
            sb.AppendFormat(" SELECT FShowInfo FROM {0} ", ReportServiceTypeManager.GetRptTableName(kdsContext));
            sb.AppendFormat(" WHERE FRptID=@rptid");
            SqlParam[] param = new SqlParam[] {
                    new SqlParam("@rptid", KDDbType.String, rptId.ToString()) };
            // The Guid is bound in its string form, and an empty string is supplied as the default
            // value of the scalar call.
            var description = DBUtils.ExecuteScalar<string>(ctx, sb.ToString(), "", param);

            return description;
        }

        /// <summary>
        /// 获取报表附件列表，只获取附件类的基本信息，不包括附件字节
        /// </summary>
        /// <param name="ctx">上下文</param>
        /// <param name="rptId">报表Id</param>
        /// <returns>附件信息列表（返回的字段仅有：附件名、附件大小、附件扩展名、说明）</returns>
        public DynamicObjectCollection GetReportAttachment(Context ctx, Guid rptId)
        {
            StringBuilder sb = new StringBuilder();
            // FFileBody is not selected, which keeps the list light; each row's FFileID is the key
            // GetReportAttachmentBody takes.
            sb.AppendLine(" SELECT FRptID,FFileID,FFileName,FFileSize,FFileExtend,FFileDesc FROM t_kds_rptAttachment ");
            sb.AppendFormat(" WHERE FRptID=@rptid");

            SqlParam[] parameters = {
                                            new SqlParam("@rptid", KDDbType.String, rptId.ToString())
                                        };
            return DBUtils.ExecuteDynamicObject(ctx, sb.ToString(), null, null, System.Data.CommandType.Text, parameters);
        }

        /// <summary>
        /// 获取附件字节流【附件由fileId对应】
        /// </summary>
        /// <param name="ctx">上下文</param>
        /// <param name="fileId">附件Id</param>
        /// <returns>字节流【对应附件字节流】</returns>
        public byte[] GetReportAttachmentBody(Context ctx, Guid fileId)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(" SELECT FFileBody FROM t_kds_rptAttachment ");
            sb.AppendFormat(" WHERE FFileID=@fileId");

            SqlParam[] parameters = {
                                            new SqlParam("@fileId", KDDbType.String, fileId.ToString())
                                        };
            // Reads the single FFileBody column for that file id, with null supplied as the
            // default of the scalar call.
            return DBUtils.ExecuteScalar<byte[]>(ctx, sb.ToString(), null, parameters);
        }

        /// <summary>
        /// 获取自定义校验
        /// </summary>
        /// <param name="ctx">上下文</param>
        /// <param name="rptId">报表Id</param>
        /// <returns></returns>	
        public virtual DataTable GetReportVerification(Context ctx, Guid rptId)
        {
            #region 查询
            // Returns every verification rule of the report across all sheets and control nodes,
            // and includes FCONTROLNODE and FCONTROLSTRENGTH so callers can filter.
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(" SELECT FID,FRptID,FSheetID,FCode,FName,FFormula,FGroupSetting,FMessage,FCONTROLNODE,FCONTROLSTRENGTH FROM T_KDS_RPTVERIFYFUNC ");
            sb.AppendFormat(" WHERE FRptID=@rptid");
            List<SqlParam> param = new List<SqlParam>();
            param.Add(new SqlParam("@rptid", KDDbType.String, rptId.ToString()));
            var tmpTable = DBUtils.ExecuteDataSet(ctx, sb.ToString(), param);
            // Only the first table of the data set is used, because the statement has a single
            // SELECT.
            return tmpTable.Tables[0];
            #endregion
        }

        /// <summary>
        /// 根据报表业务类型获取自定义校验
        /// </summary>
        /// <param name="ctx">上下文</param>
        /// <param name="rptId">报表Id</param>
        /// <param name="controlNode">业务类型</param>
        /// <returns></returns>	
        public virtual DataTable GetReportVerification(Context ctx, string rptId, string controlNode)
        {
            // This overload takes the report id as a string and adds a control-node filter,
            // returning the same columns in a different order.
            string sql = @"SELECT FID,FRPTID,FSHEETID,FCONTROLNODE,FCONTROLSTRENGTH,FCODE,FNAME,FFORMULA,FGROUPSETTING,FMESSAGE FROM T_KDS_RPTVERIFYFUNC WHERE FRPTID=@FRPTID AND FCONTROLNODE=@FCONTROLNODE";
            List<SqlParam> parameters = new List<SqlParam>();
            // Report id and control node are bound as AnsiString and AnsiStringFixedLength rather
            // than as String.
            parameters.Add(new SqlParam("@FRPTID", KDDbType.AnsiString, rptId));
            parameters.Add(new SqlParam("@FCONTROLNODE", KDDbType.AnsiStringFixedLength, controlNode));
            var tmpTable = DBUtils.ExecuteDataSet(ctx, sql, parameters);

            return tmpTable.Tables[0];
        }

        /// <summary>
        /// 判断该报表工作表的自定义校验码名是否存在
        /// </summary>
        /// <param name="ctx">上下文</param>
        /// <param name="rptId">报表Id</param>
        /// <param name="sheetId">工作表Id</param>
        /// <param name="verifyCode">校验码</param>
        /// <returns></returns>
        public virtual bool CheckSheetVerificationCode(Context ctx, Guid rptId, Guid sheetId, string verifyCode)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(" SELECT FID FROM T_KDS_RPTVERIFYFUNC ");
            sb.AppendFormat(" WHERE FRptID=@rptid and FSheetID=@sheetid and FCode=@code");
            SqlParam[] parameters = {
                                            new SqlParam("@rptid", KDDbType.String, rptId.ToString()),
                                            new SqlParam("@sheetid", KDDbType.String, sheetId.ToString()),
                                            new SqlParam("@code", KDDbType.String, verifyCode)
                                        };
            // The first matching FID is read as an int with 0 as the default, and only a positive
            // value counts as an existing code.
            var id = DBUtils.ExecuteScalar<int>(ctx, sb.ToString(), 0, parameters);

            if (id <= 0)
                return false;

            return true;
        }
        #region 指标关系

        /// <summary>
        /// 获取报表定义的指标关系映射信息，用于公式对象上报
        /// </summary>
        /// <param name="ctx">上下文</param>
        /// <param name="rptId">报表ID</param>
        /// <returns>报表定义的指标关系映射信息</returns>
        public virtual DataTable GetReportItemRelations(Context ctx, KDSContext kdsContext, Guid rptId)
        {
            var sql = new StringBuilder();
            var fieldSql = new StringBuilder();
            fieldSql.AppendLine(@"KRIR.FRELATIONID,KRIR.FNUMBER,KRIRL.FNAME,KRIR.FLEXPRESS,KRIR.FREXPRESS,");
            fieldSql.AppendLine(@"KRIR.FRELATIONOPERATOR,KRIR.FERRORRANGE,KRIR.FPROMPTMSG,KIAE.FCONTROLSTRENGTH");
            sql.AppendFormat("SELECT {0} FROM ", fieldSql);
            // T1 fetches the report's FSAMPLEID and T0 is that sample report row. The template id
            // is T0's FSOURCEID when its FCREATESTYLE is 5, and T0's own FRPTID otherwise. For
            // example, report R with sample S, where S has style 5 and source X, uses relations
            // allocated to X; with any other style it uses those of S.
            sql.AppendFormat(@"(SELECT CASE FCREATESTYLE
                                        WHEN 5 THEN T0.FSOURCEID
                                        ELSE FRPTID END AS FSAMPLEID FROM {0}  T0 
                                        INNER JOIN (SELECT FSAMPLEID FROM {0} where FRPTID=@RPTID)  T1
                                        ON T0.FRPTID=T1.FSAMPLEID) T_RPT", ReportServiceTypeManager.GetRptTableName(kdsContext));
            // Relations are reached through allocation headers keyed by the template id and their
            // entries, which also supply FCONTROLSTRENGTH.
            sql.AppendLine(@" INNER JOIN T_KDS_ITEMRELATIONALLOCATE KIA ON T_RPT.FSAMPLEID=KIA.FTEMPLATEID");
            sql.AppendLine(@" INNER JOIN T_KDS_ITEMRELAALLOCATEENTRY KIAE ON KIA.FID = KIAE.FID");
            sql.AppendLine(@" INNER JOIN T_KDS_RPTITEMRELATION KRIR ON KIAE.FRELATIONID= KRIR.FRELATIONID");
            // The LEFT JOIN keeps relations that have no localized name row, and those return a
            // null FNAME.
            sql.AppendLine(@" LEFT JOIN T_KDS_RPTITEMRELATION_L KRIRL ON KRIR.FRELATIONID=KRIRL.FRELATIONID");
            // The forbid-status filter sits in a WHERE clause and not in the join condition, so
            // disabled relations are excluded entirely.
            // The LCID is an integer, so formatting it into the SQL keeps the statement
            // well-formed.
            sql.AppendFormat(@" AND KRIRL.FLOCALEID = {0} WHERE KRIR.FFORBIDSTATUS = 'A' ", ctx.UserLocale.LCID);
            // Only @RPTID is bound. The locale AND follows the LEFT JOIN's ON clause directly, so
            // it limits which name row joins rather than which relations are returned.
            SqlParam param = new SqlParam("@RPTID", KDDbType.String, rptId.ToString());
            var tmpTable = DBUtils.ExecuteDataSet(ctx, sql.ToString(), param);

            return tmpTable.Tables[0];
        }

        /// <summary>
        /// 根据报表业务类型获取指标关系
        /// </summary>
        /// <param name="ctx">上下文</param>
        /// <param name="rptId">报表ID</param>
        /// <param name="controlNode">报表业务类型</param>
        /// <returns></returns>
        public virtual DataTable GetReportItemRelation(Context ctx, KDSContext kdsContext, string rptId, string controlNode)
        {
            var sql = new StringBuilder();
            // Uses the same template resolution as GetReportItemRelations, but reads T_KDS_RPT and
            // binds the locale as a parameter inside the LEFT JOIN. Entries are also filtered by
            // KIAE.FCONTROLNODE, so strength comes from the entry for that node.
            sql.Append(@"SELECT KRIR.FRELATIONID,KRIR.FNUMBER,KRIRL.FNAME,KIAE.FCONTROLSTRENGTH,KRIR.FLEXPRESS,KRIR.FREXPRESS,KRIR.FRELATIONOPERATOR,KRIR.FERRORRANGE,KRIR.FPROMPTMSG FROM ");
            sql.Append(@"(SELECT CASE FCREATESTYLE WHEN 5 THEN T0.FSOURCEID ELSE FRPTID END AS FSAMPLEID FROM T_KDS_RPT  T0 
                                        INNER JOIN (SELECT FSAMPLEID FROM T_KDS_RPT WHERE FRPTID=@RPTID) T1 ON T0.FRPTID=T1.FSAMPLEID) T_RPT");
            sql.Append(@" INNER JOIN T_KDS_ITEMRELATIONALLOCATE KIA ON T_RPT.FSAMPLEID=KIA.FTEMPLATEID");
            sql.Append(@" INNER JOIN T_KDS_ITEMRELAALLOCATEENTRY KIAE ON KIA.FID = KIAE.FID");
            sql.Append(@" INNER JOIN T_KDS_RPTITEMRELATION KRIR ON KIAE.FRELATIONID= KRIR.FRELATIONID");
            sql.Append(@" LEFT JOIN T_KDS_RPTITEMRELATION_L KRIRL ON KRIR.FRELATIONID=KRIRL.FRELATIONID AND KRIRL.FLOCALEID=@FLOCALEID");
            sql.Append(@" WHERE KIAE.FCONTROLNODE=@FCONTROLNODE AND KRIR.FFORBIDSTATUS = 'A' ");
            List<SqlParam> parameters = new List<SqlParam>();
            // Report id and control node are bound as ANSI string types and the locale as Int32.
            parameters.Add(new SqlParam("@RPTID", KDDbType.AnsiString, rptId));
            parameters.Add(new SqlParam("@FLOCALEID", KDDbType.Int32, ctx.UserLocale.LCID));
            parameters.Add(new SqlParam("@FCONTROLNODE", KDDbType.AnsiStringFixedLength, controlNode));
            var tmpTable = DBUtils.ExecuteDataSet(ctx, sql.ToString(), parameters);

            return tmpTable.Tables[0];
        }
        #endregion
    }
}
