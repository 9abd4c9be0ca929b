/*
 * Builds the database work that follows automatic report creation: a log row per created report,
 * an optional relation check, and an optional audit update. DoVerify and AuditCheck both call
 * VerifyRptRelations for a detail's created report and write VerifySuccess and VerifyMessage back
 * onto that AutoDetail. DoVerify returns an unexecuted insert for the log table. AuditCheck
 * returns only the status and message. AuditReport reads those flags later, so a verification step
 * has to run before it for non profit center details. WriteAutoCreateRptLog and AuditReport gather
 * their statements and run each batch in one transaction.
 */
using Kingdee.BOS;
using Kingdee.BOS.App.Core;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Computing;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.KDSReportCommon;
using Kingdee.BOS.KDSReportCommon.Enums;
using Kingdee.BOS.KDSReportCommon.Util;
using Kingdee.BOS.KDSReportEntity;
using Kingdee.BOS.KDSReportEntity.Entity;
using Kingdee.BOS.KDSReportEntity.Model;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Kingdee.BOS.App;
using System.Transactions;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.App.KDSCaculateService;
using Kingdee.BOS.ExcelToolHelper;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.App.LogService;
using System.Security.Policy;
using System.Xml.XPath;

namespace Kingdee.BOS.App.KDSService
{
    /// <summary>
    /// 自动生成报表
    /// </summary>
    public partial class KDSAutoCreateReportService : IKDSAutoCreateReportService, IComputeTaskExecutor
    {
        /// <summary>
        /// 执行校验
        /// </summary>
        private SqlObject DoVerify(Context ctx,
         AutoDetail detail)
        {
            IKDSFunctionInfoService service = ServiceFactory.GetKDSFunctionInfoService(ctx);
            // A detail without a created report id has nothing to verify or log, so null comes
            // back instead of a SqlObject and the caller gets no row for it.
            if (string.IsNullOrWhiteSpace(detail.CreatedReport_FRptID))
            {
                return null;
            }

            string fcheckSuccess;
            string fcheckMessage;
            if (detail.AutoCheckUp)
            {
                // The whole report is checked (scope "ALL", not monitor mode); new Guid throws
                // FormatException if the stored id is not in a GUID format.
                string result = service.VerifyRptRelations(
                    ctx: ctx,
                    kdsApplicantContext: detail.KDSContext,
                    scopeType: "ALL",
                    reportId: new Guid(detail.CreatedReport_FRptID),
                    isMonitor: false
                    );

                // Status and message are both read from the same XML reply and stored on the
                // detail, where AuditReport later uses VerifySuccess to decide whether to audit.
                XmlDocument xmlResult = XmlUtil.LoadXmlSafely(result);
                bool verifySuccess = GetVerifySuccessStatus(xmlResult);
                detail.VerifySuccess = verifySuccess;
                detail.VerifyMessage = GetVerifyErrorMsg(xmlResult);
                fcheckSuccess = verifySuccess ? "2" : "1"; //1.未通过 2.通过 0.未校验;
                fcheckMessage = detail.VerifyMessage;
            }
            else
            {
                // With auto check off the row is logged as unchecked, and VerifySuccess on the
                // detail is left as it was, which is false unless set elsewhere.
                fcheckSuccess = "0";
                fcheckMessage = string.Empty;
            }
            // Each call inserts a new row keyed by a fresh GUID, so running this twice for the
            // same report adds two log rows rather than updating one.
            string sql = @"INSERT INTO T_KDS_AUTOCREATERPTLOG
                            (FID,FSchemeId,FReportId,FReportName,FCheckSuccess,FCheckMessage,FCreateDate,FFREQUENCY)
                            VALUES(@FID,@FSchemeId,@FReportId,@FReportName,@FCheckSuccess,@FCheckMessage,@FCreateDate,@FFREQUENCY)";

            // The report name column stores the composed path from GetCreatedRptFullName, and the
            // create date is the report's creation time, not the time of logging.
            List<SqlParam> sqlParams = new List<SqlParam>()
                            {
                  new SqlParam("@FID",KDDbType.String, Guid.NewGuid().ToString()),
                  new SqlParam("@FSchemeId", KDDbType.Int64, detail.SchemeId),
                  new SqlParam("@FReportId",KDDbType.String, detail.CreatedReport_FRptID),
                  new SqlParam("@FReportName",KDDbType.String, detail.GetCreatedRptFullName()),
                  new SqlParam("@FCheckSuccess",KDDbType.String, fcheckSuccess),
                  new SqlParam("@FCheckMessage",KDDbType.String, fcheckMessage),
                  new SqlParam("@FCreateDate",KDDbType.DateTime, detail.ReportCreateDate),
                  new SqlParam("@FFREQUENCY",KDDbType.Int32, detail.Frequency)
                                          };
            // The statement is only built here; executing it, for example in a batch with others,
            // is left to the caller.
            return new SqlObject(sql, sqlParams);
        }

        /// <summary>
        /// 校验
        /// </summary>
        private Tuple<RptAuditCheck, string> AuditCheck(Context ctx, AutoDetail detail)
        {
            // This default (UnCheck, empty message) is returned whenever no check runs: no report
            // id, a profit center template, or auto check turned off.
            Tuple<RptAuditCheck, string> newContent = new Tuple<RptAuditCheck, string>(RptAuditCheck.UnCheck, "");
            IKDSFunctionInfoService service = ServiceFactory.GetKDSFunctionInfoService(ctx);
            // Unlike DoVerify, profit center template reports are never verified here; AuditReport
            // audits them on AutoAudit alone.
            if (string.IsNullOrWhiteSpace(detail.CreatedReport_FRptID) || detail.IsAMBSample)
            {
                return newContent;
            }


            if (detail.AutoCheckUp)
            {
                RptAuditCheck fcheckSuccess;
                string fcheckMessage;

                string result = service.VerifyRptRelations(
                    ctx: ctx,
                    kdsApplicantContext: detail.KDSContext,
                    scopeType: "ALL",
                    reportId: new Guid(detail.CreatedReport_FRptID),
                    isMonitor: false
                    );

                // Setting XmlResolver to null stops the parser from resolving external resources
                // while loading; LoadXml throws XmlException if the reply is not well formed XML.
                XmlDocument xmlResult = new XmlDocument();
                xmlResult.XmlResolver = null;
                xmlResult.LoadXml(result);
                bool verifySuccess = GetVerifySuccessStatus(xmlResult);
                detail.VerifySuccess = verifySuccess;
                detail.VerifyMessage = GetVerifyErrorMsg(xmlResult);
                // Maps the boolean result to the enum instead of DoVerify's "1"/"2" codes; a
                // failed check gives UnPass with the message read from the XML.
                fcheckSuccess = verifySuccess ? RptAuditCheck.Pass : RptAuditCheck.UnPass;
                fcheckMessage = detail.VerifyMessage;
                newContent = new Tuple<RptAuditCheck, string>(fcheckSuccess, fcheckMessage);
            }

            return newContent;
        }

        private void WriteAutoCreateRptLog(IList<AutoDetail> Data)
        {
            // Every row is written under the first item's context, so the list must hold at least
            // one item.
            Context ctx = Data[0].Context;
            List<SqlObject> sqlObjList = new List<SqlObject>();
            foreach (AutoDetail detail in Data)
            {
                // Only details that produced a report are logged; the others are skipped silently.
                if (!string.IsNullOrWhiteSpace(detail.CreatedReport_FRptID))
                {

                    string sql = @"INSERT INTO T_KDS_AUTOCREATERPTLOG
                            (FID,FSchemeId,FReportId,FReportName,FCheckSuccess,FCheckMessage,FCreateDate,FFREQUENCY)
                            VALUES(@FID,@FSchemeId,@FReportId,@FReportName,@FCheckSuccess,@FCheckMessage,@FCreateDate,@FFREQUENCY)";

                    List<SqlParam> sqlParams = new List<SqlParam>()
                            {
                  new SqlParam("@FID",KDDbType.String, Guid.NewGuid().ToString()),
                  new SqlParam("@FSchemeId", KDDbType.Int64, detail.SchemeId),
                  new SqlParam("@FReportId",KDDbType.String, detail.CreatedReport_FRptID),
                  new SqlParam("@FReportName",KDDbType.String, detail.GetCreatedRptFullName()),
                  new SqlParam("@FCheckSuccess",KDDbType.String, "0"),
                  new SqlParam("@FCheckMessage",KDDbType.String, string.Empty),
                  new SqlParam("@FCreateDate",KDDbType.DateTime, detail.ReportCreateDate),
                  new SqlParam("@FFREQUENCY",KDDbType.Int32, detail.Frequency)
                                          };
                    SqlObject writeLog = new SqlObject(sql, sqlParams);
                    if (writeLog != null)
                    {
                        sqlObjList.Add(writeLog);
                    }
                }
            }
            // With Required the scope joins an enclosing transaction if one is open, otherwise
            // starts one; if ExecuteBatch throws, Complete is skipped and none of the inserts
            // commit.
            if (sqlObjList.Count > 0)
            {
                using (KDTransactionScope tranScope1 = new KDTransactionScope(TransactionScopeOption.Required))
                {
                    DBUtils.ExecuteBatch(ctx, sqlObjList);
                    tranScope1.Complete();
                }
            }
        }

        /// <summary>
        /// 自动审核
        /// </summary>
        private void AuditReport(Context ctx, IList<AutoDetail> data)
        {
            List<SqlObject> sqlObjList = new List<SqlObject>();
            foreach (AutoDetail detail in data)
            {
                // Profit center template reports are audited whenever AutoAudit is set; others
                // need AutoAudit, AutoCheckUp and a passed check. For example, AutoAudit true with
                // AutoCheckUp false leaves the report unaudited.
                bool needAudit = false;
                if (detail.IsAMBSample)
                {
                    needAudit = detail.AutoAudit;
                }
                else
                {
                    needAudit = detail.AutoAudit && detail.AutoCheckUp && detail.VerifySuccess;
                }
                if (needAudit)
                {
                    List<SqlParam> sqlParams = new List<SqlParam>()
                        {
               new SqlParam("@FAUDITORID",KDDbType.Int64, detail.ReportCreatorId),
               new SqlParam("@FAUDITDATE", KDDbType.DateTime, detail.ReportCreateDate),
               new SqlParam("@FRPTID",KDDbType.String, detail.CreatedReport_FRptID)
                                          };
                    // Audit sets document status to 'C' and records the report's creator as
                    // auditor and its creation time as audit date; the match is on the created
                    // report id.
                    sqlObjList.Add(new SqlObject(@"UPDATE T_KDS_RPT SET FDOCUMENTSTATUS='C',FAUDITORID=@FAUDITORID,FAUDITDATE=@FAUDITDATE
                  WHERE FRPTID=@FRPTID ", sqlParams));
                }
            }
            // All audits go through in one transaction, so a failure in any update rolls back
            // every audit in the batch.
            if (sqlObjList.Count > 0)
            {
                using (KDTransactionScope tranScope1 = new KDTransactionScope(TransactionScopeOption.Required))
                {
                    DBUtils.ExecuteBatch(ctx, sqlObjList);
                    tranScope1.Complete();
                }
            }
        }

        /// <summary>
        /// Carries one automatic creation entry: the scheme's settings, the organisation, book,
        /// currency and period ids with their loaded entities, and the results filled in during
        /// creation (created report id, number, name, cycle, verify status). The methods above read
        /// these to build log rows and audit updates.
        /// </summary>
        public class AutoDetail
        {
            /// <summary>
            /// Both template ids default to Guid.Empty until set.
            /// </summary>
            private System.Guid _sampleId = System.Guid.Empty;

            private System.Guid _sampleSourceId = System.Guid.Empty;

            #region 实体属性

            public Context Context
            {
                get;
                set;
            }

            public KDSContext KDSContext
            {
                get;
                set;
            }

            private long _schemeId;
            /// <summary>
            /// 自动方案表Id
            /// </summary>
            public long SchemeId
            {
                get { return _schemeId; }
                set { _schemeId = value; }
            }
            /// <summary>
            /// 自动方案的编码
            /// </summary>
            public string SchemeNumber
            {
                get;
                set;
            }
            /// <summary>
            /// 自动方案的名称
            /// </summary>
            public string SchemeName
            {
                get;
                set;
            }
            /// <summary>
            /// 自动方案的生成频率（1.年，2.月，3.季度）
            /// </summary>
            public int Frequency
            {
                // Stored as-is in the log table's FFREQUENCY column.
                get;
                set;
            }

            public int ReCalculationDay
            {
                get;
                set;
            }

            public int ReCalculationHour
            {
                get;
                set;
            }

            public int ReCalulationMinute
            {
                get;
                set;
            }

            public int ReCalulationSecond
            {
                get;
                set;
            }





            /// <summary>
            /// 自动化明细Id
            /// </summary>
            public long EntryId
            {
                get;
                set;
            }

            /// <summary>
            /// 顺序号，用户可以选择按顺序生成
            /// </summary>
            public int EntrySeq { get; set; }
            private bool _includeNotPostVch;
            /// <summary>
            /// 是否包含未过账凭证
            /// </summary>
            public bool IncludeNotPostVch
            {
                get { return _includeNotPostVch; }
                set { _includeNotPostVch = value; }
            }

            private bool _isAMBSample;
            /// <summary>
            /// 利润中心模版
            /// </summary>
            public bool IsAMBSample
            {
                get { return _isAMBSample; }
                set { _isAMBSample = value; }
            }

            private bool _isRefreshFlex;
            /// <summary>
            /// 是否刷新辅助账余额
            /// </summary>
            public bool IsRefreshFlex
            {
                get { return _isRefreshFlex; }
                set { _isRefreshFlex = value; }
            }

            private bool _additionalReresh;
            /// <summary>
            /// 额外刷新
            /// </summary>
            public bool AdditionalRefresh
            {
                get { return _additionalReresh; }
                set { _additionalReresh = value; }
            }

            private string _documentstatus = string.Empty;
            /// <summary>
            /// 单据状态
            /// </summary>
            public string DocumentStatus
            {
                get { return _documentstatus; }
                set { _documentstatus = value; }
            }

            private bool _includeNotAudit;
            /// <summary>
            /// 是否包含未审核凭证
            /// </summary>
            public bool IncludeNotAudit
            {
                get { return _includeNotAudit; }
                set { _includeNotAudit = value; }
            }

            private bool _autoCheckUp;
            /// <summary>
            /// 是否自动校验
            /// </summary>
            public bool AutoCheckUp
            {
                get { return _autoCheckUp; }
                set { _autoCheckUp = value; }
            }

            private bool _autoAudit;
            /// <summary>
            /// 是否自动审核
            /// </summary>
            public bool AutoAudit
            {
                get { return _autoAudit; }
                set { _autoAudit = value; }
            }

            private bool _autoPriorperiod;
            /// <summary>
            /// 是否自动反算
            /// </summary>
            public bool AutoPriorperiod
            {
                get { return _autoPriorperiod; }
                set { _autoPriorperiod = value; }
            }

            private bool _replace;
            /// <summary>
            /// 是否替换已有的同名报表
            /// </summary>
            public bool Replace
            {
                get { return _replace; }
                set { _replace = value; }
            }

            /// <summary>
            /// 模板Id
            /// </summary>
            public Guid SampleId
            {
                get { return _sampleId; }
                set { _sampleId = value; }
            }

            /// <summary>
            /// 版本号对应的模板Id
            /// </summary>
            public Guid SampleSourceId
            {
                get { return _sampleSourceId; }
                set { _sampleSourceId = value; }
            }

            /// <summary>
            /// 使用模板源
            /// </summary>
            public bool IsUseSampleSource
            {
                get;
                set;
            }

            private long _acctSysId;
            /// <summary>
            /// 账套体系
            /// </summary>
            public long AcctSysId
            {
                get { return _acctSysId; }
                set { _acctSysId = value; }
            }


            private long _acctOrgId;
            /// <summary>
            /// 核算组织
            /// </summary>
            public long AcctOrgId
            {
                get { return _acctOrgId; }
                set { _acctOrgId = value; }
            }

            private long _profitCenterId;
            /// <summary>
            /// 利润中心
            /// </summary>
            public long ProfitCenterId
            {
                get { return _profitCenterId; }
                set { _profitCenterId = value; }
            }
            private string profitCenterNumber = string.Empty;
            /// <summary>
            /// 利润中心编码
            /// </summary>
            public string ProfitCenterNumber
            {
                get { return profitCenterNumber; }
                set { profitCenterNumber = value; }
            }

            public long ScopeTypeId
            {
                get;
                set;
            }

            public long ScopeId
            {
                get;
                set;
            }

            public long CompanyId
            {
                get;
                set;
            }


            private long _acctBookId;
            /// <summary>
            /// 账簿Id
            /// </summary>
            public long AcctBookId
            {
                get { return _acctBookId; }
                set { _acctBookId = value; }
            }

            private long _currentyId;
            /// <summary>
            /// 币别Id
            /// </summary>
            public long CurrencyId
            {
                get { return _currentyId; }
                set { _currentyId = value; }
            }

            private bool _isCFCurrency;
            /// <summary>
            /// 建账币
            /// </summary>
            public bool IsCFCurrency
            {
                get { return _isCFCurrency; }
                set { _isCFCurrency = value; }
            }

            /// <summary>
            /// New details default to the copy creation style until a value is assigned.
            /// </summary>
            private KDSEnums.KDSCreateStyle _CreateStyle = KDSEnums.KDSCreateStyle.COpy;
            /// <summary>
            /// 创建样式 1.源报表2.复制报表3.核算模型复制4.利润中心模板4.生成分析模型
            /// </summary>
            public KDSEnums.KDSCreateStyle CreateStyle
            {
                get { return _CreateStyle; }
                set { _CreateStyle = value; }
            }

            /// <summary>
            /// The report type defaults to C until a value is assigned.
            /// </summary>
            private KDSEnums.enuReportType _reportType = KDSEnums.enuReportType.C;
            /// <summary>
            /// 报表类型
            /// A：指标报表；S：分析表；B：方案表；E：自定义表；D：核算模型;M:管理报表
            /// </summary>
            public KDSEnums.enuReportType ReportType
            {
                get { return _reportType; }
                set { _reportType = value; }
            }

            /// <summary>
            ///模板启用日期-账期(年-期间) 或 日期
            /// </summary>
            public string SampleEnableDateTime
            {
                // GetDateByAccountCalendar splits this text on '-' and reads the first two parts
                // as year and period.
                get { return _SampleEnableDateTime; }
                set { _SampleEnableDateTime = value; }
            }

            /// <summary>
            /// 金额单位
            /// </summary>
            public long CurrencyUnitId
            {
                get;
                set;
            }

            private string _SampleEnableDateTime = string.Empty;

            /// <summary>
            /// 模板实体
            /// </summary>
            public EKDReport SampleEntity
            {
                get;
                set;
            }

            public DynamicObject AcctSysEntity { get; set; }

            public DynamicObject AcctOrgEntity { get; set; }

            public DynamicObject ProfitCenterEntity { get; set; }

            public DynamicObject AcctPolicyIdEntity { get; set; }

            public DynamicObject CurrencyEntity
            {
                get; set;
            }
            public DynamicObject AcctBookEntity
            {
                get;
                set;
            }

            public int Year { get; set; }

            public int Period { get; set; }

            public long ReportCreatorId { get; set; }
            /// <summary>
            /// Also used as the log row's create date and as the audit date when AuditReport audits
            /// the report.
            /// </summary>
            public DateTime ReportCreateDate { get; set; }

            public Guid ExistReportId { get; set; }
            /// <summary>
            /// 最终的合同报表Id
            /// </summary>
            public string CreatedReport_FRptID { get; set; }
            /// <summary>
            /// 最终的合同报表编号
            /// </summary>
            public string CreatedReport_FNumber { get; set; }
            /// <summary>
            /// 最终的合同报表名称
            /// </summary>
            public string CreatedReport_FName { get; set; }
            /// <summary>
            /// Zero means no cycle and yields an empty cycle name in the composed report path.
            /// </summary>
            public int CreatedReport_FCycleID { get; set; }

            /// <summary>
            /// Set by DoVerify or AuditCheck; stays false when no check ran, which blocks auditing
            /// of non profit center reports.
            /// </summary>
            public bool VerifySuccess { get; set; }

            public string VerifyMessage { get; set; }

            /// <summary>
            /// Picks one of two localized path templates depending on IsAMBSample and fills nine
            /// slots in order: accounting system name, organisation name, report number, report
            /// name, year, period, cycle name, currency number and currency name. A missing
            /// accounting system, organisation or currency entity puts an empty string in its slots
            /// instead of throwing.
            /// </summary>
            public string GetCreatedRptFullName()
            {
                if (IsAMBSample)
                {
                    return string.Format(ResManager.LoadKDString("利润中心报表/{0}/{1}/{2}.{3}_{4}年{5}期{6}({7}.{8})", "002408000006352", SubSystemType.KDS, new object[0]), AcctSysEntity == null ? string.Empty: AcctSysEntity["FName"], AcctOrgEntity == null ? string.Empty: AcctOrgEntity["FName"], CreatedReport_FNumber, CreatedReport_FName, Year, Period, GetCycleName(CreatedReport_FCycleID), CurrencyEntity == null ? string.Empty : CurrencyEntity["FNumber"], CurrencyEntity == null ? string.Empty : CurrencyEntity["FName"]);
                }
                else
                {
                    return string.Format(ResManager.LoadKDString("报表/{0}/{1}/{2}.{3}_{4}年{5}期{6}({7}.{8})", "002408030020585", SubSystemType.KDS, new object[0]), AcctSysEntity == null ? string.Empty : AcctSysEntity["FName"], AcctOrgEntity == null ? string.Empty : AcctOrgEntity["FName"], CreatedReport_FNumber, CreatedReport_FName, Year, Period, GetCycleName(CreatedReport_FCycleID), CurrencyEntity == null ? string.Empty : CurrencyEntity["FNumber"], CurrencyEntity == null ? string.Empty : CurrencyEntity["FName"]);
                }
            }

            /// <summary>
            /// Created on first use by GetCycleName and then reused for this detail instance.
            /// </summary>
            KDSCommonService _kdsCommonService;
            private string GetCycleName(int cycleId)
            {
                // Zero returns early, so no service is created and no lookup is made; any other
                // value is cast to enuCycle for the name lookup.
                if (cycleId == 0)
                {
                    return "";
                }
                if (_kdsCommonService == null)
                {
                    _kdsCommonService = new KDSCommonService();
                }
                return _kdsCommonService.GetCycleNameByID((KDSEnums.enuCycle)cycleId);
            }

            private long _AcctPolicyId;


            /// <summary>
            /// 财务政策
            /// </summary>
            public long AcctPolicyId
            {
                get { return _AcctPolicyId; }
                set { _AcctPolicyId = value; }
            }
            #endregion
        }

        /// <summary>
        /// Removes duplicate ids, binds them as one Int64 array parameter, and joins profit center
        /// rows through scheme entries to the given schemes. ExecuteScalar falls back to 0 when no
        /// row matches, so the result is true only when some matching profit center row has a
        /// positive FPKID. For example, {5, 5, 7} is queried as {5, 7}.
        /// </summary>
        private bool IsAMBProfitCenter(Context ctx, long[] schemeIds)
        {
            long[] uniqueSchemeIds = schemeIds.Distinct().ToArray();
            // Builds the table expression that lets the SQL join against the @FID array as a set
            // of rows named T with column FID.
            string sqlWith = StringUtils.GetSqlWithCardinality(uniqueSchemeIds.Length, "@FID", 1, true);
            string sql = $@"SELECT TOP 1 ER.FPKID FROM T_AMB_PROFITCENTER ER 
                    LEFT JOIN T_KDS_AUTOCREATESCHEMEENTRY RY ON ER.FENTRYID=RY.FENTRYID
                    LEFT JOIN T_KDS_AUTOCREATESCHEME ME ON ME.FID=RY.FID
                    INNER JOIN {sqlWith} T on ME.FID=T.FID ";
            long fpkid = DBUtils.ExecuteScalar<long>(ctx, sql, 0, new SqlParam("@FID", KDDbType.Int64Array, uniqueSchemeIds));
            return fpkid > 0;
        }

        /// <summary>
        /// Reads year and period from SampleEnableDateTime and asks the common service for the date
        /// of that period under the detail's accounting policy, always using the month period type.
        /// For text such as "N-3" the year is N and the period is 3. Text with no '-' makes
        /// dates[1] throw IndexOutOfRangeException, and non-numeric parts make Convert.ToInt32
        /// throw FormatException.
        /// </summary>
        private static DateTime GetDateByAccountCalendar(AutoDetail detail)
        {
            int FPeriodType = Convert.ToInt32(KDSEnums.enuCycle.Month);
            string spliteDate = detail.SampleEnableDateTime;
            string[] dates = spliteDate.Split('-');
            int fyear = Convert.ToInt32(dates[0]);
            int fperiod = Convert.ToInt32(dates[1]);
            KDSCommonService kDSCommonService = new KDSCommonService();
            var tuple= kDSCommonService.GetDateByYearAndPeriod(detail.Context, detail.AcctPolicyId, FPeriodType, fyear, fperiod);
            // Only the first item of the returned tuple is used.
            return tuple.Item1;
        }
    }

}
