/*
 * Runs automatic report-generation schemes and emails the resulting reports. CreateReport
 * validates and locks the chosen schemes, loads their records and turns them into details, then
 * filters and de-duplicates them. It then creates and saves the reports, verifies them or writes a
 * log, and submits them for audit. The schemes are unlocked in a finally block.
 * CreateReportWithProgress queues the same work as a compute task, and Execute later reads the
 * parameters back from that task and calls CreateReport. The mail helpers group contact rows by
 * sample id, export one report to Excel attachments, and send and log one message per usable
 * contact row.
 */
using Kingdee.BOS.App.Data;
using Kingdee.BOS.App.Security;
using Kingdee.BOS.Computing;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.KDSReportCommon;
using Kingdee.BOS.KDSReportCommon.Enums;
using Kingdee.BOS.KDSReportEntity.BusinessClass;
using Kingdee.BOS.Log;
using Kingdee.BOS.Msg;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using Kingdee.BOS.VerificationService;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Text;
using System.Threading.Tasks;
using Kingdee.BOS.KDSReportEntity;

namespace Kingdee.BOS.App.KDSService
{
    /// <summary>
    /// 报表自动生成服务
    /// </summary>
    public partial class KDSAutoCreateReportService : IKDSAutoCreateReportService, IComputeTaskExecutor
    {
        /// <summary>
        /// Every stage adds its messages to the one result object. IsSuccess starts false only for
        /// an empty parameter list and is set false if no detail survives filtering. isManul is
        /// passed to ConvertToObject and DoCreateAndSave.
        /// </summary>
        public IOperationResult CreateReport(Context originalContext, KDSContext kdsContext, IList<AutoCreateReportParameter> lstSchemeParam, bool isManul)
        {
            LoggerWithContext.Info(originalContext, "KDS", "Kingdee.BOS.App.KDSService.KDSAutoCreateReportService.CreateReport;开始执行生成报表");
            IOperationResult result;
            // A null or empty list returns before the try block, so no scheme is locked and the
            // finally block never runs for it.
            if (lstSchemeParam == null || lstSchemeParam.Count == 0)
            {
                result = new OperationResult { IsSuccess = false };
                AddOperationResult(result, ResManager.LoadKDString("检查", "002408030020568", SubSystemType.BOS), ResManager.LoadKDString("未选择任何报表自动生成方案", "002408030020569", SubSystemType.BOS), MessageType.Normal);
                return result;
            }
            result = new OperationResult { IsSuccess = true };

            ////加载方案，并做基础准备工作
            LoggerWithContext.Info(originalContext, "KDS", "Kingdee.BOS.App.KDSService.KDSAutoCreateReportService.CreateReport;加载方案数据");
            // ValidateScheme may return a shorter list. If nothing is left, the result is returned
            // as it stands, without locking.
            lstSchemeParam = ValidateScheme(originalContext, lstSchemeParam, result);
            if (lstSchemeParam.Count == 0)
            {
                return result;
            }

            try
            {
                // The lock is taken inside the try block, so the finally block unlocks the same
                // scheme ids even if LockScheme or any later step throws.
                LockScheme(originalContext, lstSchemeParam.Select(s => s.SchemeId).ToList());
                IEnumerable<IDataRecord> lstRecords = LoadSchemes(originalContext, lstSchemeParam, result);
                // With no records the method returns early, and the finally block still unlocks
                // the schemes.
                if (lstRecords.Count() == 0)
                {
                    return result;
                }

                ////将数据转换成AutoDetail对象集
                LoggerWithContext.Info(originalContext, "KDS", "Kingdee.BOS.App.KDSService.KDSAutoCreateReportService.CreateReport;将数据转换成AutoDetail对象集");
                IList<AutoDetail> lstDetails = ConvertToObject(originalContext, lstSchemeParam, lstRecords, isManul);

                ////加载样式
                LoggerWithContext.Info(originalContext, "KDS", "Kingdee.BOS.App.KDSService.KDSAutoCreateReportService.CreateReport;加载数据的扩展信息，比如报表模板等");
                // Extended data such as report templates is attached to the details before the
                // invalid and duplicate filters run.
                LoadSpread(originalContext, lstDetails);

                ////过滤掉一些无效方案数据，再去重
                LoggerWithContext.Info(originalContext, "KDS", "Kingdee.BOS.App.KDSService.KDSAutoCreateReportService.CreateReport;过滤掉一些无效方案数据,删除重复方案明细");
                lstDetails = RemoveInvalid(originalContext, lstDetails, result);
                lstDetails = RemoveRepeat(lstDetails);
                // Only here is the result marked as failed after filtering. It happens when no
                // detail is left after RemoveInvalid and RemoveRepeat.
                if (lstDetails == null || lstDetails.Count == 0)
                {
                    result.IsSuccess = false;
                    return result;
                }

                LoggerWithContext.Info(originalContext, "KDS", "Kingdee.BOS.App.KDSService.KDSAutoCreateReportService.CreateReport.DoCreateAndSave;生成报表");

                List<CreateRptLog> lstCreateRptLog = DoCreateAndSave(originalContext, kdsContext, lstDetails, isManul, result);

                // Indexing the first detail cannot fail because the empty case returned above. The
                // first detail's flag alone picks the branch for the whole batch: verification
                // when it is false, the log writer when it is true.
                bool isAMBSample = lstDetails[0].IsAMBSample;
                if (lstDetails.Count > 0 && !isAMBSample)
                {
                    DoVerify(originalContext, lstDetails);
                }
                else
                {
                    WriteAutoCreateRptLog(lstDetails); 
                }

                LoggerWithContext.Info(originalContext, "KDS", "Kingdee.BOS.App.KDSService.KDSAutoCreateReportService.CreateReport;提交审核 勾稽检查成功的报表");
                // Audit submission runs on both branches above.
                AuditReport(originalContext, lstDetails);

                //生成日志
                if (lstCreateRptLog.Count > 0)
                {
                    // Parallel.For over the range 0 to 1 runs the body once and waits for it to
                    // finish before moving on. Any exception from writing the creation log is
                    // logged and swallowed, so it never changes the returned result.
                    Parallel.For(0, 1, e =>
                    {
                        try
                        {
                            CreateAutoCreateRptLog(originalContext, lstCreateRptLog);
                        }
                        catch (Exception exe)
                        {
                            LoggerWithContext.Error(originalContext, "KDS", exe.Message, exe);
                        }
                    });
                }
            }
            finally
            {
                // Unlocks the ids of the validated list, which is the same list that was locked.
                UnlockScheme(originalContext, lstSchemeParam.Select(s => s.SchemeId).ToList());
            }
            return result;
        }

        /// <summary>
        /// Builds a compute task whose executor type is this class and queues it instead of running
        /// the work inline. The parameter list is stored under the key
        /// "AutoCreateReportParameters", and Execute reads it back under that same key. kdsContext
        /// is not placed on the task. The returned ComputeId lets the caller follow the task's
        /// progress.
        /// </summary>
        public string CreateReportWithProgress(Context ctx, KDSContext kdsContext, IList<AutoCreateReportParameter> lstSchemeParam)
        {
            IComputeService computeService = ServiceFactory.GetService<IComputeService>(ctx);
            ComputeTask task = new ComputeTask();
            task.BOSContext = ctx;
            task.OriginatorId = ctx.UserId;
            task.ExecutorType = typeof(KDSAutoCreateReportService);
            task.Title = ResManager.LoadKDString("正在启动执行…", "002408030020583", SubSystemType.BOS);
            Dictionary<string, object> properties = new Dictionary<string, object>();
            properties.Add("AutoCreateReportParameters", lstSchemeParam);
            task.Properties = properties;
            task.Status = ComputeStatus.Waiting;
            task.Priority = ComputePriority.Normal;
            // The properties are serialized before submission, after the properties dictionary has
            // been assigned.
            task.SerializeProperties(false);
            computeService.SubmitTask(ctx, task);
            return task.ComputeId;
        }

        /// <summary>
        /// Returns the profit center id of each t_KDS_Rpt row whose report type is '50' and whose
        /// report id matches. A null RptId is sent as an empty string, not as a null parameter.
        /// </summary>
        public List<int> GetProfitCenterIdByRptId(Context ctx, string RptId)
        {
            string sql = "SELECT FPROFITCENTERID FROM t_KDS_Rpt WHERE FRPTTYPE='50' AND FRPTID=@FRPTID";
            SqlParam[] parameters =
                {
                    new SqlParam("@FRPTID", KDDbType.AnsiString, RptId ?? string.Empty)
                };
            return DBUtils.ExecuteEnumerable(ctx, sql, CommandType.Text, parameters).Select(ret => Convert.ToInt32(ret[0])).ToList();
        }

        /// <summary>
        /// Resets every T_BAS_SCHEDULEINFO row whose schedule type id is "KDS_AutoCreateRptScheme".
        /// Each of them gets the same new sequential GUID, the server's current time as execute
        /// time, and status "0".
        /// </summary>
        public void UpdateAutoCreateRptScheme(Context ctx)
        {
            DateTime now = ServiceFactory.GetTimeService(ctx).GetSystemDateTime(ctx);
            string sql = @"UPDATE T_BAS_SCHEDULEINFO SET 
                                        FSCHEDULEID=@FSCHEDULEID,
                                        FEXECUTETIME=@FEXECUTETIME,
                                        FSTATUS=@FSTATUS
                                    WHERE FSCHEDULETYPEID=@FSCHEDULETYPEID";
            List<SqlParam> parameters = new List<SqlParam>
                {
                    new SqlParam("@FSCHEDULEID", KDDbType.AnsiString, SequentialGuid.NewGuid().ToString()),
                    new SqlParam("@FEXECUTETIME", KDDbType.DateTime, now),
                    new SqlParam("@FSTATUS", KDDbType.AnsiString, 0.ToString()),
                    new SqlParam("@FSCHEDULETYPEID", KDDbType.AnsiString, "KDS_AutoCreateRptScheme")
                };
            DBUtils.Execute(ctx, sql, parameters);
        }

        /// <summary>
        /// Maps each sample id to its enabled email contact rows, each row carrying receiver,
        /// sender mail account and mail server settings. A null or empty input returns an empty map
        /// without querying. A sample with no matching contact gets no key at all.
        /// </summary>
        private Dictionary<string, List<DynamicObject>> GetRptSampleEmailInfo(Context ctx, string[] sampleIds)
        {
            Dictionary<string, List<DynamicObject>> dctRptSampleEmailInfo = new Dictionary<string, List<DynamicObject>>();

            if (sampleIds == null || sampleIds.Length == 0)
            {
                return dctRptSampleEmailInfo;
            }

            // Duplicate ids are removed first, so the table parameter and the row-count hint both
            // use the distinct count. For example, ids A, A, B give two values and a hint of 2.
            string[] strSampleIds = sampleIds.Distinct().ToArray();

            // Only contact lists with FFORBIDSTATUS 'A' are used. The ids reach the query as a
            // varchar table parameter that fn_StrSplit expands and matches against each sample id.
            string sql = string.Format(@"SELECT E.FSAMPLEID, L.FRECEIVER,L.FEMAIL,
                                                   T.FUSERID,T.FEMAILADDRESS FUSEREMAIL,T.FACCOUNT,T.FUSERNAME,T.FPASSWORD,
                                                   ER.FMAILSERVER,ER.FMESSAGETYPE,ER.FSMTPPORT,ER.FSSL,ER.FSSLTYPE,ER.FSTDSSL,ER.FEmailSendType 
                                            FROM T_KDS_EMAILCONTACTSDETAIL L
                                                LEFT JOIN T_KDS_EMAILRPTSAMPLE E ON E.FID = L.FID
                                                LEFT JOIN T_KDS_EMAILCONTACTS S ON S.FID=L.FID
                                                LEFT JOIN T_BAS_MAILACCOUNT T ON T.FUSERID=S.FSENDER
                                                LEFT JOIN T_BAS_MAILSERVER ER ON ER.FID=T.FSENDMAILSERVER
                                            WHERE S.FFORBIDSTATUS='A' AND EXISTS (SELECT /*+ cardinality(B {0}) */ FID FROM TABLE(fn_StrSplit(@IDS, ',',2)) B WHERE B.FID=E.FSAMPLEID)", strSampleIds.Length);

            SqlParam[] parameters =
                {
                    new SqlParam("@IDS", KDDbType.udt_varchartable, strSampleIds)
                };

            DynamicObjectCollection data = DBUtils.ExecuteDynamicObject(ctx, sql, null, null, CommandType.Text, parameters);
            // Rows are grouped by sample id in query order, so one sample with three contact rows
            // maps to a list of three.
            foreach (DynamicObject item in data)
            {
                string sampleId = Convert.ToString(item["FSAMPLEID"]);
                if (dctRptSampleEmailInfo.ContainsKey(sampleId))
                {
                    dctRptSampleEmailInfo[sampleId].Add(item);
                }
                else
                {
                    dctRptSampleEmailInfo[sampleId] = new List<DynamicObject> { item };
                }
            }

            return dctRptSampleEmailInfo;
        }

        /// <summary>
        /// Sends the report as attachments to every contact row of the sample, then saves one
        /// send-log record per row that was attempted. sampleId must be a key of the map, because
        /// the indexer below throws otherwise. The Excel export and the log form metadata are
        /// loaded once and reused for every recipient.
        /// </summary>
        private void SendEmail(Context ctx, string rptId, string sampleId, string rptTitle, Dictionary<string, List<DynamicObject>> dctRptSampleEmailInfo)
        {
            //附件
            Dictionary<string, Stream> rptStream = GetRptStream(ctx, rptId);

            IMetaDataService metaData = ServiceFactory.GetMetaDataService(ctx);
            BusinessInfo logEntityInfo = ((FormMetadata)metaData.Load(ctx, "KDS_SENDEMAILLOG", true)).BusinessInfo;
            ServiceFactory.CloseService(metaData);

            string subject = string.Format(ResManager.LoadKDString("报表自动生成方案发送邮件_{0}", "002408030037150", SubSystemType.BOS), rptTitle);

            // The message body is empty, and the same empty text goes into the log's CONTENT
            // field.
            string content = "";

            List<DynamicObject> saveEmailLogs = new List<DynamicObject>();

            List<DynamicObject> tmp = dctRptSampleEmailInfo[sampleId];

            foreach (DynamicObject dyobj in tmp)
            {
                string from = Convert.ToString(dyobj["FUSEREMAIL"]);
                if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(from))
                {
                    // A contact row with a blank sender address or a blank recipient is skipped;
                    // the remaining contacts are still mailed and the gathered logs are saved.
                    continue;
                }

                // The whole FEMAIL value is passed as a single recipient string in the To list.
                string to = Convert.ToString(dyobj["FEMAIL"]);//可以同时发送给多个人
                if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(to))
                {
                    continue;
                }
                //邮箱服务器
                string mailserver = Convert.ToString(dyobj["FMAILSERVER"]);

                //端口
                int port = Convert.ToInt32(dyobj["FSMTPPORT"]);

                //SSL
                bool EnableSSL = Convert.ToString(dyobj["FSSL"]) == "1" ? true : false;
                bool EnableStartTLS = Convert.ToString(dyobj["FSTDSSL"]) == "1" ? true : false;
                // FEmailSendType is converted with a fallback of 0 when it cannot be read as an
                // integer.
                EmailSendType sendWay = (EmailSendType)ObjectUtils.Object2Int(dyobj["FEmailSendType"], 0);
                var protocol = EmailProtocol.SMTP;

                string mailaccount = Convert.ToString(dyobj["FUSERNAME"]);
                string smtppassword = Convert.ToString(dyobj["FPASSWORD"]).Trim();

                KDSEnums.SendStatus SendState = KDSEnums.SendStatus.Failed;
                StringBuilder sbRemark = new StringBuilder();

                // Each message gets its own copy of the attachment dictionary from
                // ObjectUtils.CreateCopy instead of rptStream itself.
                Dictionary<string, Stream> rptStreamTmp = ObjectUtils.CreateCopy(rptStream) as Dictionary<string, Stream>;
                bool sendSuccessful = false;
                try
                {
                    // EnableSSL is true when either flag is on: the StartTLS value is used when it
                    // is on, otherwise the SSL value. For example, FSSL "0" and FSTDSSL "1" give
                    // true, and both "0" give false.
                    EmailMessageInfo messageInfo = new EmailMessageInfo
                    {
                        SendType = sendWay,
                        Protocol = protocol,
                        From = from,
                        FromName = null,
                        SmtpHost = mailserver,
                        SmtpPort = port,
                        UserName = mailaccount,
                        Password = smtppassword,
                        EnableSSL = EnableStartTLS ? EnableStartTLS : EnableSSL,
                        To = new List<string> { to },
                        Subject = subject,
                        Body = content,
                        AttachmentStream = rptStreamTmp.ToList()
                    };
                    MailUtils.Sendmail(messageInfo);
                    SendState = KDSEnums.SendStatus.Success;
                    sendSuccessful = true;
                }
                catch (SmtpFailedRecipientsException e)
                {
                    sbRemark.AppendLine(string.Format(ResManager.LoadKDString("该消息可能不会被发送到一个或多个收件人。错误消息：{0}", "002014030024533", SubSystemType.BOS), e.Message));
                    sendSuccessful = false;
                }
                catch (SmtpFailedRecipientException e)
                {
                    sbRemark.AppendLine(string.Format(ResManager.LoadKDString("发送到收件人错误。错误消息：{0}", "002014030024534", SubSystemType.BOS), e.Message));
                    sendSuccessful = false;
                }
                catch (SmtpException e)
                {
                    sbRemark.AppendLine(string.Format(ResManager.LoadKDString("发送服务器或端口号设置不正确。错误消息：{0}", "002014030024535", SubSystemType.BOS), e.Message));
                    sendSuccessful = false;
                }
                catch (Exception e)
                {
                    // Any other failure is recorded in the remark rather than rethrown, so the
                    // next contact row is still processed.
                    sbRemark.AppendLine(string.Format(ResManager.LoadKDString("邮件发送失败。详细信息：{0}", "002408000007509", SubSystemType.BOS), e.Message));
                    sendSuccessful = false;
                }
                // On success the remark holds the success text followed by the report title; on
                // failure it holds only the error line.
                if (sendSuccessful)
                {
                    sbRemark.AppendLine(ResManager.LoadKDString("邮件发送成功", "002408000007510", SubSystemType.BOS));
                    sbRemark.Append(rptTitle);
                }

                //往邮箱发送日志,与工作流不一样。有多少接受者，就发送多少份。
                DynamicObject result = logEntityInfo.GetDynamicObjectType().CreateInstance() as DynamicObject;
                result["EMAILTITLE"] = subject;
                result["CONTENT"] = content;
                result["WAY"] = 0;
                result["SENDER_Id"] = Convert.ToString(dyobj["FUSERID"]);
                result["STATUS"] = (int)SendState;
                result["REMARK"] = sbRemark.ToString();
                result["DATE"] = ServiceFactory.GetTimeService(ctx).GetSystemDateTime(ctx);


                var entry = result["EMAILLOGDETAILENTRY"] as DynamicObjectCollection;
                var entryobj = entry.DynamicCollectionItemPropertyType.CreateInstance() as DynamicObject;
                entryobj["RECEIVER_Id"] = Convert.ToInt64(dyobj["FRECEIVER"]);
                entryobj["EMAIL"] = to;
                entry.Add(entryobj);


                var entry2 = result["EMAILLRPT"] as DynamicObjectCollection;
                var entryobj2 = entry2.DynamicCollectionItemPropertyType.CreateInstance() as DynamicObject;
                entryobj2["RptId_Id"] = rptId;
                entry2.Add(entryobj2);

                saveEmailLogs.Add(result);

            }

            // All gathered logs are saved in one call, which is an empty array when every row was
            // skipped. The save service is closed even if Save throws.
            ISaveService service = ServiceFactory.GetService<ISaveService>(ctx);
            try
            {
                service.Save(ctx, saveEmailLogs.ToArray());
            }
            finally
            {
                ServiceFactory.CloseService(service);
            }
        }

        /// <summary>
        /// Exports the report to Excel 2007 files and opens a stream for each exported file found
        /// in the temp folder, keyed by file name. A path whose physical file does not exist is
        /// left out. Two paths with the same file name keep only the later stream.
        /// </summary>
        private static Dictionary<string, Stream> GetRptStream(Context ctx, string rptId)
        {
            Dictionary<string, Stream> rstStreams = new Dictionary<string, Stream>();

            List<string> pathExcel = new RptExportService().ExportToExcelFile(ctx, new string[] { rptId }, KDSEnums.ExcelType.V2007.ToString());
            foreach (var path in pathExcel)
            {
                var fileName = CommonHelper.GetFileName(path);
                var physicsPath = PathUtils.GetPhysicalPath(KeyConst.TEMPFILEPATH, fileName);
                if (System.IO.File.Exists(physicsPath))
                {
                    var stream = CommonHelper.GetFileStream(physicsPath);
                    rstStreams[fileName] = stream;
                }
            }

            return rstStreams;
        }

        /// <summary>
        /// Compute-task entry point. It runs CreateReport with a null KDS context and isManul set
        /// to true, then writes the serialized result to the task log. Progress is set to 100 only
        /// after CreateReport returns, so an exception leaves progress unchanged.
        /// </summary>
        public void Execute(ComputeContext ctx)
        {
            LoggerWithContext.Info(ctx.Task.BOSContext, "KDS", "Kingdee.BOS.App.KDSService.KDSAutoCreateReportService.Execute");
            var computeContext = ctx;
            // If the property is missing or holds another type, the cast gives null. CreateReport
            // then returns its "no scheme selected" failure.
            var schemeParams = (ctx.Task.Properties)["AutoCreateReportParameters"] as IList<AutoCreateReportParameter>;
            var opRet = CreateReport(computeContext.Task.BOSContext, null, schemeParams,true);
            computeContext.Task.Logs.Add(new ComputeLog(ToSerialize(opRet)));

            computeContext.Task.Progress = 100;

        }
    }
}
