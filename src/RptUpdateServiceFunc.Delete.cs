/*
 * Deletes reports and report templates, with their dependent data, and checks whether an existing
 * template may be overwritten. BatchDelete is the guarded path. It stops on a closed accounting
 * period or an archived year, then drops distributed templates through FilterByDistrInfo. It then
 * reads status and lock information with GetCanDeleteInfo, and GetCheckDeleteResult decides each
 * row and collects the deletable IDs, which are passed to DeleteReports in batches. DeleteReports
 * runs a fixed sequence of table deletes keyed by one ID filter string, and isSample picks the
 * report-only or template-only steps. DeleteSingleReport and DeleteSingleSample skip most of
 * BatchDelete's checks and call DeleteReports directly.
 */
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.KDSReportCommon;
using Kingdee.BOS.KDSReportCommon.Enums;
using Kingdee.BOS.KDSReportEntity;
using Kingdee.BOS.KDSReportEntity.Entity;
using Kingdee.BOS.Log;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Util;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Transactions;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.App.KDSCaculateService;
using Kingdee.BOS.Resource;
using System.Text;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.KDSReportEntity.BusinessClass;

namespace Kingdee.BOS.App.KDSService
{
    /// <summary>
    /// 报表更新时调用的接口类，第操作更新的情况存在多个业务流程操作时无法统一，将需要分类别处理，更新完全统一后无需服务
    /// 主要处理：
    ///        1、替换值类更新
    ///        2、重算占比
    /// </summary>
    public abstract partial class RptUpdateServiceFunc
    {
        /// <summary>
        /// 获取利润中心对应的账簿和组织信息
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="lstProfitCenterId"></param>
        /// <returns></returns>
        private Dictionary<long, Tuple<long, long>> GetProfitCenterInfo(Context ctx, List<long> lstProfitCenterId)
        {
            // Maps each profit center to the accounting system of the profit system it belongs to
            // and to its organization. The IDs are joined as plain numbers into the IN list.
            string sql = string.Format(@"SELECT PC.FPROFITCENTERID,PS.FACCTSYSTEMID,PC.FORGID 
                        FROM T_BD_PROFITSYSTEM PS INNER JOIN T_BD_PROFITCENTER PC ON PS.FPROFITSYSTEMID=PC.FPROFITSYSTEMID 
                        WHERE PC.FPROFITCENTERID IN({0})", string.Join(",", lstProfitCenterId));
            var dict = new Dictionary<long, Tuple<long, long>>();
            using (IDataReader reader = DBUtils.ExecuteReader(ctx, sql))
            {
                while (reader.Read())
                {
                    long pcid = Convert.ToInt64(reader["FPROFITCENTERID"]);
                    long actId = Convert.ToInt64(reader["FACCTSYSTEMID"]);
                    long orgId = Convert.ToInt64(reader["FORGID"]);
                    // The tuple holds the accounting system ID and then the organization ID. A
                    // profit center ID that matches no row is absent from the dictionary, and Add
                    // throws if the query returns the same profit center twice.
                    dict.Add(pcid, new Tuple<long, long>(actId, orgId));
                }
                reader.Close();
            }
            return dict;
        }



        /// <summary>
        /// Returns a localized refusal when the existing template row blocks overwriting, and
        /// otherwise an empty string. The empty string also covers the case where no row exists for
        /// rptId. isShareAMBSample only switches the wording between profit center and
        /// organization.
        /// </summary>
        private string CheckCanReplace(Context ctx, KDSContext kdsContext, Guid rptId, string orgName, bool isShareAMBSample = false)
        {
            string message = ResManager.LoadKDString("{0}{1}已经存在相同属性的报表模板且处于{2}状态，不允许覆盖！", "002408030024486", SubSystemType.KDS);
            string rptTableName = ReportServiceTypeManager.GetRptTableName(kdsContext);
            string sql = string.Format(@"SELECT FDOCUMENTSTATUS,FFORBIDSTATUS FROM {0} WHERE FRPTID='{1}'", rptTableName, rptId);
            using (IDataReader reader = DBUtils.ExecuteReader(ctx, sql))
            {
                if (reader.Read())
                {
                    // Forbid status is checked before document status, so a template that is both
                    // disabled and audited is reported as disabled. Only the first row read is
                    // examined.
                    if (StringUtils.EqualsIgnoreCase("B", DBReaderUtils.GetValue<string>(reader, "FFORBIDSTATUS")))
                    {
                        return string.Format(message, orgName, isShareAMBSample ? ResManager.LoadKDString("利润中心", "002408030024487", SubSystemType.KDS) : ResManager.LoadKDString("组织", "002408030024488", SubSystemType.KDS), ResManager.LoadKDString("已禁用", "002408030020600", SubSystemType.KDS));
                    }
                    string status = DBReaderUtils.GetValue<string>(reader, "FDOCUMENTSTATUS");
                    // Going by the attached messages, document status B means under review and C
                    // means audited. Any other status, such as D, falls through to the empty
                    // string and allows replacement.
                    if (StringUtils.EqualsIgnoreCase("B", status))
                    {
                        return string.Format(message, orgName, isShareAMBSample ? ResManager.LoadKDString("利润中心", "002408030024487", SubSystemType.KDS) : ResManager.LoadKDString("组织", "002408030024488", SubSystemType.KDS), ResManager.LoadKDString("审核中", "002408030020602", SubSystemType.KDS));
                    }
                    else if (StringUtils.EqualsIgnoreCase("C", status))
                    {
                        return string.Format(message, orgName, isShareAMBSample ? ResManager.LoadKDString("利润中心", "002408030024487", SubSystemType.KDS) : ResManager.LoadKDString("组织", "002408030024488", SubSystemType.KDS), ResManager.LoadKDString("已审核", "002408030020601", SubSystemType.KDS));
                    }
                }
            }
            return string.Empty;
        }
        #region 删除的相关接口
        /// <summary>
        /// Does nothing for a null report. An audited report throws instead of being deleted, and
        /// any other report goes to DeleteReports as a single ID with isSample false. Unlike
        /// BatchDelete, no close-account, archive, lock or document-status check runs here.
        /// </summary>
        protected void DeleteSingleReport(Context ctx, KDSContext kdsConetxt, EKDReport report)
        {
            if (report != null)
            {
                if (!report.FChecked)
                {
                    DeleteReports(ctx, kdsConetxt, new List<string> { report.FRptID.ToString() }, false);
                }
                else
                {
                    throw new Exception(ResManager.LoadKDString("报表已审核，不允许删除.", "002408030020621", SubSystemType.KDS));
                }
            }
        }
        /// <summary>
        /// 删除单个报表模板
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="kdsConetxt"></param>
        /// <param name="reportId"></param>
        protected void DeleteSingleSample(Context ctx, KDSContext kdsConetxt, String reportId)
        {
            KDSReportInfoService kdsReportInfoService = new KDSReportInfoService();


            IList<OperateResult> lstErrMsg;
            // Only the distribution check applies here. The filtered array is discarded because
            // any blocked ID produces an error and the first one is thrown, so reaching
            // DeleteReports means the template is not a distributed one.
            FilterByDistrInfo(ctx, kdsConetxt, new String[] { reportId }, out lstErrMsg);
            if (lstErrMsg != null && lstErrMsg.Count > 0)
            {
                throw new Exception(lstErrMsg[0].Message);
            }
            DeleteReports(ctx, kdsConetxt, new List<string> { reportId.ToString() }, true);
        }
        /// <summary>
        /// 批量删除接口
        /// </summary>
        /// <param name="ctx">上下文</param>
        /// <param name="kdsConetxt">增强上下文</param>
        /// <param name="rptIDs">报表清单</param>
        /// <param name="isSample">是否是模板</param>
        /// <returns></returns>
        public IOperationResult BatchDelete(Context ctx, KDSContext kdsConetxt, String[] rptIDs, bool isSample)
        {
            // The guards run in order: view-only user, then closed period, then archived year. A
            // failing period or year guard returns with IsSuccess false and nothing deleted. After
            // that, per-ID outcomes accumulate in OperateResult, and only IDs that pass every
            // check are deleted.
            CommonFunction.CheckIsViewOnlyUser(ctx, KDSEnums.KDOperNumber.Delete);
            IOperationResult operationResult = new OperationResult();
            IKDSReportInfoService kdsReportInfoService = ServiceFactory.GetKDSReportInfoService(ctx);
            IKDSCommonService comService = ServiceFactory.GetKDSCommonService(ctx);
            // Details are loaded for every requested ID. They feed the guards below and are later
            // used to pick the reports whose deletion is logged.
            IList<EKDReport> lstRpt = kdsReportInfoService.GetReportDetail(ctx, kdsConetxt, rptIDs.Select(r => new Guid(r)).ToList());

            if (!isSample && lstRpt.Count > 0)
            {
                // Only the first report's scope type, year, period and cycle are checked against
                // closed periods, so the batch is treated as sharing one period. A report that is
                // not a CREKDReport uses scope type 0.
                EKDReport firstRpt = lstRpt.FirstOrDefault();
                CREKDReport crRpt = firstRpt as CREKDReport;
                long scopeTypeId = crRpt != null ? crRpt.FScopeTypeId : 0;
                CloseAccountEntry closeAccountEntry = new CloseAccountEntry()
                {
                    FSCOPETYPEID = scopeTypeId,
                    FCLOSEYEAR = firstRpt.FYear,
                    FCLOSEPERIOD = firstRpt.FPeriod,
                    FCYCLEID = (int)firstRpt.FCycleID
                };
                // Any matching close-account row aborts the whole batch with one message naming
                // the scope type number and the year and period.
                DynamicObject closeAccount = GetCloseAccount(ctx, closeAccountEntry);
                if (closeAccount != null)
                {
                    string errorMsg = string.Format(ResManager.LoadKDString("合并方案{0},期间{1}/{2}已关账，无法{3}", "002408030038009", SubSystemType.KDS),
                        KDSCalSvcCommonFunction.GetScopeTypeNumberByID(ctx, scopeTypeId),
                        firstRpt.FYear,
                        firstRpt.FPeriod,
                        ResManager.LoadKDString("删除", "002408000003853", SubSystemType.KDS));
                    operationResult.IsSuccess = false;
                    operationResult.OperateResult.Add(new OperateResult()
                    {
                        SuccessStatus = false,
                        Message = errorMsg
                    });
                    return operationResult;
                }
            }

            //输入的所有看板是否存在已归档年份的情况，控制不允许操作
            foreach (var kds in lstRpt)
            {
                if (!kds.FIsSample)
                {
                    // A positive value from GetItemDataFiledYear for a report's year means item
                    // data for that year is archived, and one such report aborts the whole batch.
                    // Templates skip this check.
                    var iArchive = comService.GetItemDataFiledYear(ctx, kds.FYear);
                    if (iArchive > 0)
                    {
                        operationResult.IsSuccess = false; operationResult.OperateResult.Add(new OperateResult()
                        {
                            SuccessStatus = false,
                            Message = ResManager.LoadKDString("当前年度项目数据已归档，不允许执行报表删除。", "002408000012824", SubSystemType.KDS)
                        });
                        return operationResult;
                    }
                }
            }

            IList<OperateResult> lstErrMsg;
            // Distributed templates are removed from rptIDs here and their refusals are copied
            // into the result. If nothing remains, the method returns with just those messages.
            rptIDs = FilterByDistrInfo(ctx, kdsConetxt, rptIDs, out lstErrMsg);
            foreach (var res in lstErrMsg)
            {
                operationResult.OperateResult.Add(res);
            }
            if (rptIDs == null || rptIDs.Length <= 0)
            {
                return operationResult;
            }
            // The table holds one row per ID that still exists. lstCanDeleteRptId collects every
            // found ID, deletable or not, so the remainder can be reported as already deleted.
            // GetCheckDeleteResult appends only the deletable IDs to lstCanDeleteDynamic.
            DataTable dtCanDeleteInfo = GetCanDeleteInfo(ctx, kdsConetxt, rptIDs);
            List<string> lstCanDeleteRptId = new List<string>();
            List<string> lstCanDeleteDynamic = new List<string>();

            foreach (DataRow row in dtCanDeleteInfo.Rows)
            {
                OperateResult item = new OperateResult();
                lstCanDeleteRptId.Add(row["FRPTID"].ToString());
                item = GetCheckDeleteResult(ctx, kdsConetxt, lstCanDeleteDynamic, row, isSample);
                operationResult.OperateResult.Add(item);
            }
            // 系统内并不存在的报表ID
            var notExistInDBReports = rptIDs.Except(lstCanDeleteRptId);

            foreach (var noneReport in notExistInDBReports)
            {
                OperateResult item = new OperateResult()
                {
                    PKValue = noneReport,
                    SuccessStatus = false,
                    Name = "",
                    Message = string.Format(ResManager.LoadKDString("{0}已经被删除", "002408030020623", SubSystemType.KDS),
                    isSample ? ResManager.LoadKDString("报表模板", "002408030020608", SubSystemType.KDS) : ResManager.LoadKDString("报表", "002408030020609", SubSystemType.KDS))
                };
                operationResult.OperateResult.Add(item);
            }

            if (lstCanDeleteDynamic.Count > 0)
            {
                // Deletable IDs are split with 50 as the batch size. For each batch, the matching
                // loaded reports are written to the operation log and then DeleteReports removes
                // them, before the next batch starts.
                var canDeleteBatchs = CommonHelper.SpliteSourceBySize(lstCanDeleteDynamic, 50);
                foreach (var batchCanDeleteRptId in canDeleteBatchs)
                {
                    var lstCanDeleteRpt = lstRpt.Where(r => batchCanDeleteRptId.Contains(r.FRptID.ToString()));
                    WriteDeleteLog(ctx, lstCanDeleteRpt);
                    DeleteReports(ctx, kdsConetxt, batchCanDeleteRptId, isSample);
                }
            }
            return operationResult;
        }

        /// <summary>
        /// Returns the first close-account row for the scope type and cycle that covers the given
        /// year and period, or null when none does. A row covers the input when the year runs from
        /// the start year up to but not including the close year, or when the year equals the close
        /// year and the period is no later than the close period.
        /// </summary>
        public DynamicObject GetCloseAccount(Context ctx, CloseAccountEntry closeAccountEntry)
        {
            // Example with start year S, close year C and close period 6. Any year from S to C−1
            // matches whatever the period, and year C matches for periods 1 to 6. Period 7 of year
            // C and any later year do not match, and the start period is never compared.
            string sql = @"select FSCOPETYPEID,FCYCLEID,FSTARTYEAR,FSTARTPERIOD,FCLOSEYEAR,FCLOSEPERIOD from T_CR_CloseAccount where 
                            FSCOPETYPEID = @FSCOPETYPEID AND FCYCLEID = @FCYCLEID AND 
                            ((@FCLOSEYEAR >=FSTARTYEAR AND @FCLOSEYEAR < FCLOSEYEAR) OR (FCLOSEYEAR =@FCLOSEYEAR AND FCLOSEPERIOD >= @FCLOSEPERIOD))";
            List<SqlParam> parameters = new List<SqlParam>();
            parameters.Add(new SqlParam("@FSCOPETYPEID", KDDbType.Int64, closeAccountEntry.FSCOPETYPEID));
            parameters.Add(new SqlParam("@FCYCLEID", KDDbType.Int32, closeAccountEntry.FCYCLEID));
            parameters.Add(new SqlParam("@FCLOSEYEAR", KDDbType.Int32, closeAccountEntry.FCLOSEYEAR));
            parameters.Add(new SqlParam("@FCLOSEPERIOD", KDDbType.Int32, closeAccountEntry.FCLOSEPERIOD));
            var dyobjs = DBUtils.ExecuteDynamicObject(ctx, sql, null, null, CommandType.Text, parameters.ToArray());
            if (dyobjs == null || dyobjs.Count <= 0)
            {
                return null;
            }
            return dyobjs[0];
        }
        /// <summary>
        /// Writes one log entry per report, using the Delete operation number.
        /// </summary>
        private void WriteDeleteLog(Context ctx, IEnumerable<EKDReport> lstCanDeleteRpt)
        {
            foreach (var report in lstCanDeleteRpt)
            {
                CommonFunction.WriteOperateLog(ctx, report, KDSEnums.KDOperNumber.Delete);
            }
        }

        /// <summary>
        /// 生成删除的结果集
        /// </summary>
        /// <param name="ctx">上下文</param>
        /// <param name="kdsContext">增强上下文</param>
        /// <param name="lstCanDeleteRptId">可删除的报表ID</param>
        /// <param name="row">查询行结果</param>
        /// <param name="isSample">是否是模板</param>
        /// <returns></returns>
        protected virtual OperateResult GetCheckDeleteResult(Context ctx, KDSContext kdsContext, List<String> lstCanDeleteRptId, DataRow row, bool isSample)
        {
            // Column positions follow the select list in GetCanDeleteInfo: 0 report ID, 1 number,
            // 2 document status, 3 forbid status, 4 name of the user in the joined network-control
            // record. The number column is what appears as Name in the result.
            OperateResult resultItem = new OperateResult();
            string typeName = isSample ? ResManager.LoadKDString("报表模板", "002408030020608", SubSystemType.KDS) : ResManager.LoadKDString("报表", "002408030020609", SubSystemType.KDS);
            string rptId = row[0].ToString();
            string rptName = row[1].ToString();
            resultItem.PKValue = rptId;
            // A non-blank user name means a network-control record joined for this report, which
            // blocks deletion before status is considered.
            if (!String.IsNullOrWhiteSpace(row[4].ToString()))
            {
                resultItem.SuccessStatus = false;
                resultItem.Name = rptName;
                resultItem.Message = string.Format(ResManager.LoadKDString("{0}已经被用户{1}打开，不允许删除。", "002408030020624", SubSystemType.KDS), typeName, row[4]);
                return resultItem;
            }
            // B (pending review) and C (audited) block deletion. D is deletable unless, for a
            // template, SampleUsed reports existing reports, and otherwise it goes to default. Any
            // other status, including empty, is deletable, and only default adds rptId to the
            // caller's list of IDs to delete. Forbid status in column 3 is not consulted here.
            switch (row[2].ToString())
            {
                case "B":
                    resultItem.SuccessStatus = false;
                    resultItem.Name = rptName;
                    resultItem.Message = string.Format(ResManager.LoadKDString("{0}处于待审核状态，不允许删除。", "002408030022846", SubSystemType.KDS), typeName);
                    break;
                case "D":
                    KDSReportInfoService kdsReportInfoService = new KDSReportInfoService();
                    if (isSample && kdsReportInfoService.SampleUsed(ctx, kdsContext, rptId))
                    {
                        resultItem.SuccessStatus = false;
                        resultItem.Name = rptName;
                        resultItem.Message = string.Format(ResManager.LoadKDString("{0}存在对应报表，不允许删除。", "002408030020625", SubSystemType.KDS), typeName);
                        break;
                    }
                    goto default;
                case "C":
                    resultItem.SuccessStatus = false;
                    resultItem.Name = rptName;
                    resultItem.Message = string.Format(ResManager.LoadKDString("{0}处于已审核状态，不允许删除。", "002408030020627", SubSystemType.KDS), typeName);
                    break;
                default:
                    lstCanDeleteRptId.Add(rptId);
                    resultItem.SuccessStatus = true;
                    resultItem.Name = rptName;
                    resultItem.Message = string.Format(ResManager.LoadKDString("{0}删除成功", "002408030020626", SubSystemType.KDS), typeName);
                    break;
            }
            return resultItem;
        }
        /// <summary>
        /// 获取用于检查的信息
        /// </summary>
        /// <param name="ctx">上下文</param>
        /// <param name="kdsConetxt">增强上下文</param>
        /// <param name="rptIDs">报表清单</param>
        /// <returns></returns>
        protected virtual DataTable GetCanDeleteInfo(Context ctx, KDSContext kdsConetxt, string[] rptIDs)
        {

            // Empty input yields an empty table with no columns. BatchDelete never reaches this
            // with zero IDs because it returns earlier.
            if (rptIDs.Length == 0)
            {
                return new DataTable();
            }
            // IDs are quoted into the IN list with embedded single quotes doubled and null treated
            // as empty. For example, A and B become kr.FRptId IN('A','B').
            string rptIdFilter = string.Format("kr.FRptId IN('{0}')", string.Join("','", rptIDs.Select(r => (r ?? string.Empty).Replace("'", "''"))));
            string tableName = ReportServiceTypeManager.GetRptTableName(kdsConetxt);
            StringBuilder strSqlBuilder = new StringBuilder();
            strSqlBuilder.AppendFormat(" Select kr.FRptId,kr.FNumber,kr.FDocumentStatus,kr.FForbidStatus,su.FName From {0} kr ", tableName);
            // The left joins keep reports that have no network-control record, and those rows get
            // a null user name. A report with several such records appears once per record.
            strSqlBuilder.AppendLine(" Left Join T_BAS_NETWORKCTRLRECORDS ko On kr.FRptID = ko.FINTERID ");
            strSqlBuilder.AppendLine(" Left Join t_SEC_User su On ko.FUSERID = su.FUserId ");
            strSqlBuilder.AppendFormat(" Where ({0}) ", rptIdFilter);
            DataSet dsResult = DBUtils.ExecuteDataSet(ctx, strSqlBuilder.ToString());
            return dsResult.Tables[0];
        }
        /// <summary>
        /// 分发删除的过滤方式
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="kdsConetxt"></param>
        /// <param name="rptIDs"></param>
        /// <returns></returns>
        protected virtual string[] FilterByDistrInfo(Context ctx, KDSContext kdsConetxt, string[] rptIDs, out IList<OperateResult> lstErrMsg)
        {
            lstErrMsg = new List<OperateResult>();
            IList<string> lstNotToReturn = new List<string>();
            if (rptIDs == null || rptIDs.Length == 0)
            {
                return rptIDs;
            }
            // 获取利润中心参数上而被分发的报表
            string tableName = ReportServiceTypeManager.GetRptTableName(kdsConetxt);
            string[] rptIdToDistri = rptIDs.Select(r => r.ToString()).Distinct().ToArray();
            // Distinct IDs are passed as a table-valued varchar parameter joined as x, so the SQL
            // text does not grow with the number of IDs.
            String rptIdFilter = StringUtils.GetSqlWithCardinality(rptIdToDistri.Length, "@FID", 2, true);

            //报表模板
            var sqlBuilder = new StringBuilder();
            sqlBuilder.Append(@" SELECT A.FRPTID,A.FNUMBER,A.FNAME,A.FCREATESTYLE FROM ");
            sqlBuilder.AppendFormat(@" {0} A INNER JOIN " + rptIdFilter + @" x ", tableName);
            // Templates with FISSAMPLE '1' and FCREATESTYLE 5 are the ones treated as distributed
            // and refused.
            sqlBuilder.Append(@" ON x.FID = A.FRPTID WHERE A.FISSAMPLE='1' AND A.FCREATESTYLE=5 ");
            var result = DBUtils.ExecuteEnumerable(ctx, sqlBuilder.ToString(), CommandType.Text, new SqlParam("@FID", KDDbType.udt_varchartable, rptIdToDistri));
            foreach (var item in result)
            {
                var rptId = DBReaderUtils.GetValue<string>(item, "FRPTID");
                lstNotToReturn.Add(rptId);
                string msg = string.Format(ResManager.LoadKDString("分发的报表模板[{0}({1})]不允许删除", "002408030020628", SubSystemType.KDS),
                    DBReaderUtils.GetValue<string>(item, "FNAME"),
                    DBReaderUtils.GetValue<string>(item, "FNUMBER"));
                lstErrMsg.Add(new OperateResult()
                {
                    PKValue = rptId,
                    Name = ResManager.LoadKDString("报表模板删除", "002408030020629", SubSystemType.KDS),
                    Message = msg,
                    SuccessStatus = false
                });
            }
            // Returns the IDs in their original order, duplicates kept, minus the refused ones.
            // Null or empty input is returned unchanged with an empty error list.
            return rptIDs.Where(id => !lstNotToReturn.Contains(id)).ToArray();
        }
        /// <summary>
        /// 删除报表
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="kdsConetxt"></param>
        /// <param name="rptIDs"></param>
        /// <param name="isSample"></param>
        public virtual void DeleteReports(Context ctx, KDSContext kdsConetxt, List<string> rptIDs, bool isSample)
        {
            /*
                模板删除：(1) 通过studio删除报表模板；(2) 应用产品报表管理删除；(3) 分发模板和动态报表时，回写后报表的删除。(4) 看板中报表类型设置为报表删除回写报表。
                删除情形1：删除模板                                                          
                        1、删除内置表单的数据                   
                        2、删除相关业务表数据                       
                        3、删除报表主表数据
                删除情形2：删除报表
                        1、删除单元个性化
                        2、删除动态数据                  
                        3、删除内置表单数据                    
                        4、删除相关表的数据
                删除情形3：删除看板
                        1、删除报表 + (情形1或者情形2)
             * 
             */
            string strWhere = CommonFunction.GetRptIdsFilter(rptIDs);
            // strWhere is the ID list that every step places inside IN (...), and the single-ID
            // overloads here build the same form as one quoted ID. Reports first drop their item
            // data and adjustment records, and templates their item-in-sample rows. Both then go
            // through the shared steps.
            if (!isSample)
            {
                DeleteItemDatas(ctx, kdsConetxt, rptIDs);
                DeleteCRSingleAdjust(ctx, strWhere);
                DeleteAdjustEntryInRpt(ctx, strWhere);
                DeleteManualAdjust(ctx, strWhere);
            }
            else
            {
                DeleteItemInSample(ctx, strWhere);
            }
            DeleteRptInRealtion(ctx, strWhere);
            DeleteAdjustBackRpts(ctx, kdsConetxt, strWhere);
            BatchDeleteRptExtensions(ctx, kdsConetxt, strWhere);
            BatchDeleteRptReportInfo(ctx, kdsConetxt, strWhere);
            DeleteRoundSetting(ctx, strWhere);
            DeleteDynamicData(ctx, strWhere);
            // Sheet rows are removed before BatchDeleteRpts, so the main report rows and their
            // summary-scope rows are the last data deleted.
            var sheetSql = BuildSqlObjectsOfBatchDeleteSheets(ctx, kdsConetxt, strWhere);
            DBUtils.ExecuteBatch(ctx, sheetSql);
            BatchDeleteRpts(ctx, kdsConetxt, strWhere);
        }

        /// <summary>
        /// Wraps the GUID in single quotes so it fits the IN-list form that the string overload
        /// receives.
        /// </summary>
        public void DeleteAdjustEntryInRpt(Context ctx, Guid rptId)
        {
            DeleteAdjustEntryInRpt(ctx, string.Format("'{0}'", rptId));
        }

        /// <summary>
        /// 从模板在报表中删除报表
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="kdsConetxt"></param>
        /// <param name="strWhere"></param>
        protected virtual void BatchDeleteRpts(Context ctx, KDSContext kdsConetxt, string strWhere)
        {
            // Removes the main report rows and their T_CR_SUMMARYSCOPEORG rows in one batch.
            string rptTableName = ReportServiceTypeManager.GetRptTableName(kdsConetxt);
            List<string> lstSql = new List<string>(){
                                string.Format(@"Delete {0} Where FRptID in ({1})", rptTableName, strWhere),
                                     string.Format(@"DELETE T_CR_SUMMARYSCOPEORG WHERE FRPTID IN ({0})", strWhere)
            };
            DBUtils.ExecuteBatch(ctx, lstSql, 2);
        }
        /// <summary>
        /// 删除调整回写的报表
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="kdsConetxt"></param>
        /// <param name="strWhere"></param>
        protected virtual void DeleteAdjustBackRpts(Context ctx, KDSContext kdsConetxt, string strWhere)
        {
            // Handles reports whose FRelateRptID points at one of the deleted reports. Their
            // extension rows go first because the subquery finds them through the report table.
            // Deleting those report rows first would leave their extensions unmatched.
            string rptTableName = ReportServiceTypeManager.GetRptTableName(kdsConetxt);
            List<string> lstSql = new List<string>(){
                string.Format(@"Delete T_CR_RPTEXTENSION Where FRptID in (Select FRptID From {0} Where FRelateRptID in ({1}))", rptTableName, strWhere),
                string.Format(@"Delete {0} Where FRelateRptID in ({1})", rptTableName, strWhere),
            };

            DBUtils.ExecuteBatch(ctx, lstSql, 2);

        }
        /// <summary>
        /// 批量删除扩展信息
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="kdsConetxt"></param>
        /// <param name="strWhere"></param>
        protected virtual void BatchDeleteRptExtensions(Context ctx, KDSContext kdsConetxt, string strWhere)
        {
            // Removes only the extension rows of the reports themselves. The related reports'
            // extensions are handled in DeleteAdjustBackRpts.
            string deleteSql = string.Format(@"Delete T_CR_RPTEXTENSION Where FRptID in ({0})", strWhere);
            DBUtils.Execute(ctx, deleteSql);
        }
        /// <summary>
        /// 报表支持协同且关联待办，存在报表的协同超链接信息
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="kdsConetxt"></param>
        /// <param name="strWhere"></param>
        protected virtual void BatchDeleteRptReportInfo(Context ctx, KDSContext kdsConetxt, string strWhere)
        {
            // Removes the collaboration link rows keyed by the same IDs.
            string deleteSql = string.Format(@"Delete T_CR_RptReportInfo Where FRptID in ({0})", strWhere);
            DBUtils.Execute(ctx, deleteSql);
        }



        /// <summary>
        /// 删除报表
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="kdsConetxt"></param>
        /// <param name="reportId"></param>
        protected virtual void DeleteReport(Context ctx, KDSContext kdsConetxt, Guid reportId)
        {
            // Single-ID path: removes the sheets through the same SQL builder as the batch path,
            // then the main row. No other dependent table is touched.
            DeleteSheets(ctx, kdsConetxt, reportId);
            string rptTableName = ReportServiceTypeManager.GetRptTableName(kdsConetxt);
            string deleteSql = string.Format(@"Delete {0} Where FRptID = '{1}'", rptTableName, reportId);
            DBUtils.Execute(ctx, deleteSql);
        }
        /// <summary>
        /// 删除报表数据集
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="kdsConetxt"></param>
        /// <param name="lstRptId"></param>
        protected virtual void DeleteItemDatas(Context ctx, KDSContext kdsConetxt, List<string> lstRptId)
        {
            // Removes item data linked to the report only when this report is its sole link
            // (HAVING COUNT = 1) and its type ID is above 1. For example, data X linked to R1 and
            // R2 survives deleting R1 because the count is 2. Once R1's link is gone, deleting R2
            // later finds a count of 1 and removes X.
            string deleteArAliSql = string.Format(@"DELETE FROM T_KDS_RPTITEMDATA 
                                      WHERE FITEMDATAID IN(SELECT FITEMDATAID FROM T_KDS_ITEMINRPT 
					                                        WHERE FITEMDATAID IN(SELECT FITEMDATAID FROM T_KDS_ITEMINRPT WHERE FRPTID = @FRPTID) 
					                                        GROUP BY FITEMDATAID HAVING COUNT(FRPTID) = 1)
                                            AND FITEMDATATYPEID > 1");
            // For each report, link rows are deleted after the item data statement, because that
            // statement counts links in T_KDS_ITEMINRPT. Reversing the order would find no links
            // and leave the item data behind.
            string deleteRelation = string.Format(@"DELETE T_KDS_ITEMINRPT WHERE FRPTID= @FRPTID");
            List<SqlObject> sqlLst = new List<SqlObject>();
            foreach (var rptId in lstRptId)
            {
                // Each report contributes this pair in order, and all pairs run in one batch.
                sqlLst.Add(new SqlObject(deleteArAliSql, new SqlParam("@FRPTID", KDDbType.String, rptId)));
                sqlLst.Add(new SqlObject(deleteRelation, new SqlParam("@FRPTID", KDDbType.String, rptId)));
            }
            DBUtils.ExecuteBatch(ctx, sqlLst);
        }
        /// <summary>
        /// 删除模板中数据集数据
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="reportId"></param>
        protected virtual void DeleteItemInSample(Context ctx, Guid reportId)
        {
            // Quotes the GUID to match the IN-list form.
            DeleteItemInSample(ctx, string.Format("'{0}'", reportId.ToString()));
        }
        /// <summary>
        /// 删除报表的单元数据
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="kdsConetxt"></param>
        /// <param name="reportId"></param>
        protected virtual void DeleteSheets(Context ctx, KDSContext kdsConetxt, Guid reportId)
        {
            var sheetSql = BuildSqlObjectsOfBatchDeleteSheets(ctx, kdsConetxt, string.Format("'{0}'", reportId.ToString()));
            DBUtils.ExecuteBatch(ctx, sheetSql);
        }
        /// <summary>
        /// 批量删除单元数据
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="kdsConetxt"></param>
        /// <param name="strWhere"></param>
        protected virtual List<SqlObject> BuildSqlObjectsOfBatchDeleteSheets(Context ctx, KDSContext kdsConetxt, string strWhere)
        {
            // The sheet table name depends on the report service type in kdsConetxt. The method
            // returns one parameterless statement, which both DeleteReports and DeleteSheets run
            // through ExecuteBatch.
            string sheetTableName = ReportServiceTypeManager.GetSheetTableName(kdsConetxt);
            string sheetDeleteSql = string.Format(@"Delete {0} Where FRptID in ({1}) ", sheetTableName, strWhere);
            return new List<SqlObject>() { new SqlObject(sheetDeleteSql, new List<SqlParam>()) };
        }
        #endregion

    }
}
