/*
 * Shares report templates by copying each source report and its sheets to target organizations or
 * profit centers. Each of the three Share overloads first checks its inputs. It then loads each
 * source report in full, clears its ids and marks it as a share of the source. Next it clones the
 * report once per target and asks the report service whether a template with the same attributes
 * already exists there. Any target that refuses replacement, or whose existing template fails
 * CheckCanReplace, adds a message, and any message stops the call before anything is saved.
 * Otherwise the copies are saved and their new ids are returned in PKValue. The organization
 * overload then copies print settings and verification functions to the new sheets, matched by
 * sheet name. The profit-center overloads delete a replaced template in the same transaction as
 * the save.
 */
using Kingdee.BOS;
using Kingdee.BOS.App;
using Kingdee.BOS.App.Core;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.App.Security;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Log;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.JSON;
using Kingdee.BOS.KDSReportCommon;
using Kingdee.BOS.KDSReportCommon.Enums;
using Kingdee.BOS.KDSReportEntity.Entity;
using Kingdee.BOS.Log;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Transactions;


namespace Kingdee.BOS.App.KDSService
{
    public abstract partial class RptUpdateServiceFunc
    {
        /// <summary>
        /// 共享到报表模板到会计核算体系下的组织
        /// </summary>
        public IOperationResult Share(Context ctx, KDSContext kdsContext, string[] sourceRptIds, long acctSysId, IList<DynamicObject> lstOrgs)
        {
            // The result starts as a success and is switched to failure only by one of the early
            // returns below; each path adds exactly one OperateResult entry.
            IOperationResult result = new OperationResult();
            result.IsSuccess = true;
            IList<string> lstMsg = new List<string>();
            var reportInfoService = Kingdee.BOS.Contracts.ServiceFactory.GetService<Contracts.IKDSReportInfoService>(ctx);
            // Each entry pairs a prepared copy with a one-entry dictionary whose key is the source
            // report id and whose value is the id of the template it replaces, or an empty Guid
            // when the target has none yet.
            List<Tuple<EKDReport, Dictionary<string,string>>> reportOrgList = new List<Tuple<EKDReport, Dictionary<string,string>>>();
            // A missing context, missing source ids, a non-positive account-system id or an empty
            // organization list fails the whole call at once, with one message and no database
            // work.
            if (ctx == null || sourceRptIds == null || acctSysId <= 0 || sourceRptIds.Length == 0 || lstOrgs == null || lstOrgs.Count == 0)
            {
                result.IsSuccess = false;
                result.OperateResult.Add(new OperateResult()
                {
                    Message = ResManager.LoadKDString("未选择报表模板、核算体系或共享的组织！", "002408030020616", SubSystemType.KDSSERVICE),
                    SuccessStatus=false
                });
                return result;
            }
            
            foreach (var rpt in sourceRptIds)
            {
                // An id that does not parse leaves rptId as Guid.Empty and is skipped without a
                // message, so one bad id does not stop the others.
                Guid.TryParse(rpt,out Guid rptId);
                if (rptId != Guid.Empty)
                {
                    // The true argument asks for the detailed report, so its Sheets collection is
                    // filled and can be copied along with it.
                    var report = reportInfoService.GetReportDetail(ctx, kdsContext, rptId, true);
                    // Clearing the report id, and the sheet ids below, makes each copy a new
                    // record for Save instead of the source; FSourceId keeps the source id string
                    // so copies can be traced back.
                    report.FRptID = Guid.Empty;                    
                    report.FDocumentStatus = "A";
                    report.FCreateStyle = KDSEnums.KDSCreateStyle.Share;
                    report.FSourceId = rpt;
                    foreach (var sheet in report.Sheets)
                    {
                        sheet.FRptID = Guid.Empty;
                        sheet.FSheetID = Guid.Empty;
                    }
                    // The ids are cleared once on the loaded report, and each organization then
                    // gets its own deep copy, so setting the account system and organization on
                    // one copy leaves the others untouched.
                    foreach (var org in lstOrgs)
                    {
                        var copyReport = (EKDReport)ObjectUtils.CreateCopy(report);
                        // An organization whose OrgId is null, does not parse or is not positive
                        // is skipped without any message.
                        if (org["OrgId"] != null)
                        {
                            long.TryParse(org["OrgId"].ToString(), out long orgId);
                            if (orgId > 0)
                            {
                                copyReport.FAcctSystemId = acctSysId;
                                copyReport.FOrgId = orgId;                                
                                // The copy already carries the target account system and
                                // organization when CheckSampleExist is called, so the search is
                                // made in the target; Guid.Empty means no matching template there.
                                Guid existsGuid = reportInfoService.CheckSampleExist(ctx, kdsContext, copyReport);
                                var detailDic = new Dictionary<string, string>();
                                if (existsGuid == Guid.Empty)
                                {
                                    detailDic.Add(rptId.ToString(), Guid.Empty.ToString());
                                    reportOrgList.Add(new Tuple<EKDReport, Dictionary<string, string>>(copyReport, detailDic)); 
                                }
                                else
                                {
                                    //不允许替换
                                    if (org["AllowReplace"] != null && !(bool)org["AllowReplace"])
                                    {
                                        // Only an explicit false in AllowReplace refuses
                                        // replacement, and a null value goes on to the replace
                                        // check. The loop moves on to the next organization, but
                                        // the collected message will stop the call before saving.
                                        lstMsg.Add(string.Format(ResManager.LoadKDString("{0}组织已经存在相同属性的报表模板！", "002408030020617", SubSystemType.KDSSERVICE), org["OrgName"].ToString()));
                                        continue;
                                    }
                                    // CheckCanReplace returns a non-blank message when the
                                    // existing template may not be replaced; this overload passes
                                    // false as the last argument, while the profit-center
                                    // overloads pass true.
                                    string checkMsg = CheckCanReplace(ctx, kdsContext, existsGuid, org["OrgName"].ToString(), false);
                                    if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(checkMsg))
                                    {
                                        lstMsg.Add(checkMsg);
                                        continue;
                                    }
                                    // Of this dictionary, only the key (the source report id) is
                                    // read later, when the new reports are mapped back to their
                                    // source.
                                    detailDic = new Dictionary<string, string>();
                                    detailDic.Add(rptId.ToString(), existsGuid.ToString());
                                    reportOrgList.Add(new Tuple<EKDReport, Dictionary<string, string>>(copyReport, detailDic));
                                }
                            }
                        }
                    }
                }
            }
            // Checking is all-or-nothing. For example, with three organizations where one refuses
            // replacement, no copy is saved and the messages are returned joined by CRLF.
            if (lstMsg.Count > 0)
            {
                result.IsSuccess = false;
                result.OperateResult.Add(new OperateResult()
                {
                    Message = string.Join("\r\n", lstMsg),
                    SuccessStatus = false
                });
                return result;
            }
            // sheetGuidDic maps each new report id to its source report id string; the
            // print-setting and verification copying below uses it to find every copy of a source.
            List<Guid> lstNewGuid = new List<Guid>();
            Dictionary<string, string> sheetGuidDic = new Dictionary<string, string>();
            foreach (var item in reportOrgList)
            {                    
                // Save returns Guid.Empty when it fails. Such a copy is left out of the result and
                // out of the copying below, and no message is added for it.
                Guid reportId = Save(ctx, kdsContext, item.Item1);
                if (reportId != Guid.Empty)
                {
                    lstNewGuid.Add(reportId);
                    sheetGuidDic.Add(reportId.ToString(), item.Item2.Keys.FirstOrDefault());
                }
            }
            // Failure is reported only when no copy was saved; a partial success still returns
            // success with the ids that were saved.
            if (lstNewGuid.Count == 0)
            {
                result.IsSuccess = false;
                result.OperateResult.Add(new OperateResult()
                {
                    Message = ResManager.LoadKDString("报表模板保存失败！", "002408030020618", SubSystemType.KDSSERVICE),
                    SuccessStatus = false
                });
                return result;
            }
            // PKValue carries the list of new report ids. The result is final at this point, and
            // the steps below only copy data that belongs to the sheets.
            result.OperateResult.Add(new OperateResult()
            {
                Message = ResManager.LoadKDString("报表模板共享成功！", "002408030020619", SubSystemType.KDSSERVICE),
                PKValue=lstNewGuid,
                SuccessStatus = true
            });
            // sheetMapping maps each new report id to a dictionary from sheet name to new sheet
            // id. Sheet names are the only link between a source sheet and its copy, because the
            // sheet ids were cleared before saving.
            Dictionary<string, Dictionary<string, string>> sheetMapping = new Dictionary<string, Dictionary<string, string>>();
            string[] idArray = lstNewGuid.Select(p => p.ToString()).Distinct().ToArray();
            // GetSqlWithCardinality turns the @FID array parameter, passed as a UDT, into a table
            // expression joined on TT.FID, so the whole id list travels as one parameter.
            string sqlFilter = StringUtils.GetSqlWithCardinality(idArray.Length, "@FID", 2, true);
            string sql = @"SELECT S.FSHEETID,S.FSHEETNAME,S.FRPTID FROM T_KDS_SHEET S LEFT JOIN T_KDS_RPT R ON S.FRPTID=R.FRPTID
                            INNER JOIN " + sqlFilter + @" TT ON TT.FID=S.FRPTID ";
            using (IDataReader dr = DBUtils.ExecuteReader(ctx, sql, new SqlParam("@FID", KDDbType.Udt, idArray)))
            {
                string rptId = string.Empty;
                while (dr.Read())
                {
                    rptId = dr["FRPTID"].ToString();
                    // The reader returns one row per sheet. The first sheet of a report creates
                    // its inner dictionary and later sheets are added to it; two sheets with the
                    // same name in one report would make Add throw.
                    if (sheetMapping.Keys.Contains(rptId))
                    {
                        sheetMapping[rptId].Add(dr["FSHEETNAME"].ToString(), dr["FSHEETID"].ToString());
                    }
                    else
                    {
                        Dictionary<string, string> p = new Dictionary<string, string>();
                        p.Add(dr["FSHEETNAME"].ToString(), dr["FSHEETID"].ToString());
                        sheetMapping.Add(rptId, p);
                    }
                }
            }
            //增加代码，共享工作簿时，也把打印表头表尾和打印设置一起共享过去
            //得到现有的单据打印预警的信息,把它通过工作簿Id和源报表模板Id对应起来
            List<string> sqlLst = new List<string>();
            // From here on, idArray holds the distinct source report ids, not the new ones; the
            // print-setting query and the verification query both filter on it.
            idArray = sourceRptIds.Distinct().ToArray();
            sqlFilter = StringUtils.GetSqlWithCardinality(idArray.Length, "@FID", 2, true);
            // Reads the user-parameter rows keyed "KDS_PrintInfo" whose object id is a sheet of a
            // source report, together with that sheet's report id, name and parameter text.
            sql = @"SELECT T.FSHEETID,T.FRPTID,T.FSHEETNAME,FPARAMETERS FROM T_BAS_USERPARAMETER R 
                            INNER JOIN T_KDS_SHEET T ON R.FPARAMETEROBJID=T.FSHEETID
                            INNER JOIN " + sqlFilter + @" TT ON TT.FID=T.FRPTID WHERE FKEY=@FKEY ";
            List<SqlParam> paraLst = new List<SqlParam>()
            { new SqlParam("@FID",KDDbType.Udt,idArray),
             new SqlParam("@FKEY",KDDbType.AnsiString,"KDS_PrintInfo")};
            using (IDataReader dr = DBUtils.ExecuteReader(ctx, sql, paraLst))
            {
                while (dr.Read())
                {
                    // Each source row is written once for every new report shared from that
                    // source; for example, one sheet shared to three organizations gives three
                    // inserts.
                    string sourceSampleId = dr["FRPTID"].ToString();
                    //找到由该源模板共享出的新模板id
                    List<string> lstGuidId = sheetGuidDic.Where(p => p.Value == sourceSampleId).Select(w => w.Key).ToList();
                    //循环对比找到的id
                    foreach (string id in lstGuidId)
                    {
                        Dictionary<string, string> shtMappings = new Dictionary<string, string>();
                        //把对应的sheet和表头表尾对应起来
                        sheetMapping.TryGetValue(id, out shtMappings);
                        string tableNewID = string.Empty;
                        // The new sheet is looked up by the source sheet's name. When no sheet of
                        // that name is found, TryGetValue leaves tableNewID null.
                        shtMappings.TryGetValue(dr["FSHEETNAME"].ToString(), out tableNewID);
                        //添加到这张数据库表，表名为T_BAS_USERPARAMETER
                        sqlLst.Add(string.Format(@"INSERT INTO T_BAS_USERPARAMETER(FID,FKEY,FPARAMETEROBJID,FPARAMETERS) VALUES('{0}','{1}','{2}','{3}')", Guid.NewGuid().ToString(),
                           "KDS_PrintInfo", tableNewID, dr["FPARAMETERS"].ToString().Replace("'", "''"))
                            );
                    }
                }
            }
            // The inserts run as one batch, and only when at least one print-setting row was
            // found.
            if (sqlLst.Count > 0)
            {
                //批量执行sql
                DBUtils.ExecuteBatch(ctx, sqlLst, sqlLst.Count);
            }
            // The list is emptied here so that the print-setting inserts are not run again with
            // the verification deletes.
            sqlLst.Clear();

            MetaDataService metaService = new MetaDataService();
            // Loads the kds_rptverification form metadata once; its business info gives the
            // dynamic object type for every verification record built below.
            FormMetadata verificationFormMetadata = (FormMetadata)metaService.Load(ctx, "kds_rptverification", true);
            // The filter is built again over the same source report ids, so verification functions
            // are read from the source reports.
            sqlFilter = StringUtils.GetSqlWithCardinality(idArray.Length, "@FID", 2, true);
            // The left join gives each verification row its sheet name. As with the print
            // settings, that name is used to find the matching new sheet.
            sql = @"SELECT C.FRPTID,C.FSHEETID,C.FCODE,C.FNAME,C.FFORMULA,C.FCONTROLNODE,C.FCONTROLSTRENGTH,T.FSHEETNAME FROM T_KDS_RPTVERIFYFUNC C 
                            LEFT JOIN T_KDS_SHEET T ON C.FRPTID=T.FRPTID AND C.FSHEETID=T.FSHEETID
                            INNER JOIN " + sqlFilter + @" TT ON TT.FID=C.FRPTID ";
            paraLst = new List<SqlParam>()
            { new SqlParam("@FID",KDDbType.Udt,idArray)};
            List<DynamicObject> dyList = new List<DynamicObject>();
            using (IDataReader dr = DBUtils.ExecuteReader(ctx, sql, paraLst))
            {
                while (dr.Read())
                {
                    // Each source verification row becomes one new object for every report shared
                    // from that source.
                    string sourceSampleId = dr["FRPTID"].ToString();
                    //找到由该源模板共享出的新模板id
                    List<string> lstGuidId = sheetGuidDic.Where(p => p.Value == sourceSampleId).Select(w => w.Key).ToList();
                    //循环对比找到的id
                    foreach (string id in lstGuidId)
                    {
                        Dictionary<string, string> shtMappings = new Dictionary<string, string>();
                        //把对应的sheet和表头表尾对应起来
                        sheetMapping.TryGetValue(id, out shtMappings);
                        string tableNewID = string.Empty;
                        shtMappings.TryGetValue(dr["FSHEETNAME"].ToString(), out tableNewID);
                        //添加校验函数

                        var obj = new DynamicObject(verificationFormMetadata.BusinessInfo.GetDynamicObjectType());
                        // All fields are stored as strings. ReportID and SheetID point at the new
                        // report and the new sheet; the other fields come unchanged from the
                        // source row.
                        obj["ReportID"] = id;
                        obj["SheetID"] = tableNewID;
                        obj["Code"] = dr["FCODE"].ToString();
                        obj["Name"] = dr["FNAME"].ToString();
                        obj["Formula"] = dr["FFORMULA"].ToString();
                        obj["CONTROLNODE"] = dr["FCONTROLNODE"].ToString();
                        obj["CONTROLSTRENGTH"] = dr["FCONTROLSTRENGTH"].ToString();
                        dyList.Add(obj);
                        // A delete of the new report's existing verification rows is queued for
                        // each copied row. All of these deletes run in one batch before the save
                        // below.
                        sqlLst.Add(string.Format(@"DELETE FROM T_KDS_RPTVERIFYFUNC WHERE FRPTID='{0}'",id));
                    }
                }
            }
            // The deletes must run before SaveService writes the new objects; in the other order,
            // the rows just saved would be removed.
            if (sqlLst.Count > 0)
            {
                //批量执行sql
                DBUtils.ExecuteBatch(ctx, sqlLst, sqlLst.Count);
            }
            if (dyList.Count > 0)
            {
                // All collected verification objects are saved in one call, each using the type
                // taken from the form metadata.
                var saveService = new SaveService();
                saveService.Save(ctx, dyList.ToArray());
            }
            return result;
        }

        /// <summary>
        /// 共享到报表模板到核算组织下的利润中心
        /// </summary>
        public IOperationResult Share(Context ctx, KDSContext kdsContext, string[] sourceRptIds, long acctSysId, long orgId, IList<DynamicObject> lstProfitCenters)
        {
            // Works like the organization overload but targets profit centers, with the given
            // orgId applied to every copy. This overload deletes a replaced template and copies
            // only the reports, not their print settings or verification functions.
            IOperationResult result = new OperationResult();
            result.IsSuccess = true;
            IList<string> lstMsg = new List<string>();
            var reportInfoService = Kingdee.BOS.Contracts.ServiceFactory.GetService<Contracts.IKDSReportInfoService>(ctx);
            // Each copy is paired with the id of the template it replaces, or Guid.Empty when it
            // is new; the save loop below uses that id to delete the old template.
            IList<Tuple<EKDReport, Guid>> reportProfitCenterList = new List<Tuple<EKDReport, Guid>>();
            // In addition to the organization overload's checks, orgId must be positive here.
            if (ctx == null || sourceRptIds == null || acctSysId <= 0 || orgId <= 0 || sourceRptIds.Length == 0 || lstProfitCenters == null || lstProfitCenters.Count == 0)
            {
                result.IsSuccess = false;
                result.OperateResult.Add(new OperateResult()
                {
                    Message = ResManager.LoadKDString("未选择报表模板、核算体系、核算组织或共享的利润中心！", "002408030024484", SubSystemType.KDSSERVICE),
                    SuccessStatus = false
                });
                return result;
            }
            foreach (var rpt in sourceRptIds)
            {
                Guid.TryParse(rpt, out Guid rptId);
                if (rptId != Guid.Empty)
                {
                    // The source is prepared the same way as above: it is loaded with details, its
                    // report and sheet ids are cleared and it is marked as a share of rpt.
                    var report = reportInfoService.GetReportDetail(ctx, kdsContext, rptId, true);
                    report.FRptID = Guid.Empty;
                    report.FDocumentStatus = "A";
                    report.FCreateStyle = KDSEnums.KDSCreateStyle.Share;
                    report.FSourceId = rpt;
                    foreach (var sheet in report.Sheets)
                    {
                        sheet.FRptID = Guid.Empty;
                        sheet.FSheetID = Guid.Empty;
                    }
                    foreach (var profitCenter in lstProfitCenters)
                    {
                        // Each profit center gets its own deep copy of the prepared report, so the
                        // ids set below stay separate for each copy.
                        var copyReport = (EKDReport)ObjectUtils.CreateCopy(report);
                        // A profit center whose id is null, does not parse or is not positive is
                        // skipped without any message.
                        if (profitCenter["ProfitCenterId"] != null)
                        {
                            long.TryParse(profitCenter["ProfitCenterId"].ToString(), out long profitCenterId);
                            if (profitCenterId > 0)
                            {
                                copyReport.FAcctSystemId = acctSysId;
                                copyReport.FOrgId = orgId;
                                copyReport.FProfitCenterId = profitCenterId;
                                // The existence check runs after the account system, organization
                                // and profit center have all been set on the copy.
                                Guid existsGuid = reportInfoService.CheckSampleExist(ctx, kdsContext, copyReport);
                                if (existsGuid == Guid.Empty)
                                {
                                    reportProfitCenterList.Add(new Tuple<EKDReport, Guid>(copyReport, Guid.Empty));
                                }
                                else
                                {
                                    //不允许替换
                                    if (profitCenter["AllowReplace"] != null && !(bool)profitCenter["AllowReplace"])
                                    {
                                        // Only an explicit false in AllowReplace refuses
                                        // replacement. The collected message later stops the whole
                                        // call before any delete or save.
                                        lstMsg.Add(string.Format(ResManager.LoadKDString("{0}利润中心已经存在相同属性的报表模板！", "002408030024485", SubSystemType.KDSSERVICE), profitCenter["ProfitCenterName"].ToString()));
                                        continue;
                                    }
                                    // Passes true as the last argument to CheckCanReplace, unlike
                                    // the false in the organization overload.
                                    string checkMsg = CheckCanReplace(ctx, kdsContext, existsGuid, profitCenter["ProfitCenterName"].ToString(), true);
                                    if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(checkMsg))
                                    {
                                        lstMsg.Add(checkMsg);
                                        continue;
                                    }
                                    // The existing template's id is kept with the copy so that the
                                    // save loop can delete it inside the same transaction.
                                    reportProfitCenterList.Add(new Tuple<EKDReport, Guid>(copyReport, existsGuid));
                                }
                            }
                        }
                    }
                }
            }
            // As above, a single message from any profit center means nothing is deleted or saved.
            if (lstMsg.Count > 0)
            {
                result.IsSuccess = false;
                result.OperateResult.Add(new OperateResult()
                {
                    Message = string.Join("\r\n", lstMsg),
                    SuccessStatus = false
                });
                return result;
            }
            List<Guid> lstNewGuid = new List<Guid>();
            foreach (var item in reportProfitCenterList)
            {
                // A replaced report is deleted just before its copy is saved, and only if it still
                // exists. If Save then fails, the delete is rolled back.
                Guid reportId;
                // Required joins an ambient transaction if there is one. Each copy has its own
                // scope, so a failed save undoes only its own delete.
                using (KDTransactionScope trans = new KDTransactionScope(TransactionScopeOption.Required))
                {
                    if (item.Item2 != Guid.Empty && reportInfoService.CheckReportExistsById(ctx, kdsContext, item.Item2))
                    {
                        Delete(ctx, kdsContext, item.Item2);
                    }
                    reportId = Save(ctx, kdsContext, item.Item1);
                    if (reportId != Guid.Empty)
                    {
                        trans.Complete();
                    }
                }
                // The id is recorded only after the scope is disposed, and only for copies whose
                // save returned an id.
                if (reportId != Guid.Empty)
                {
                    lstNewGuid.Add(reportId);
                }
            }
            // Failure is returned only when no copy was saved; the ids of copies saved in their
            // own transactions are kept.
            if (lstNewGuid.Count == 0)
            {
                result.IsSuccess = false;
                result.OperateResult.Add(new OperateResult()
                {
                    Message = ResManager.LoadKDString("报表模板保存失败！", "002408030020618", SubSystemType.KDSSERVICE),
                    SuccessStatus = false
                });
                return result;
            }
            // PKValue holds the ids of all new templates saved in this call.
            result.OperateResult.Add(new OperateResult()
            {
                Message = ResManager.LoadKDString("报表模板共享成功！", "002408030020619", SubSystemType.KDSSERVICE),
                PKValue = lstNewGuid,
                SuccessStatus = true
            });
            return result;
        }

        /// <summary>
        /// 共享到报表模板到利润中心
        /// </summary>
        public IOperationResult Share(Context ctx, KDSContext kdsContext, string[] sourceRptIds, IList<DynamicObject> lstProfitCenters)
        {
            // Shares to profit centers in any organization. The account system and organization
            // for each copy are looked up from the profit center, so neither is passed in or
            // checked. The rest follows the previous overload, including the delete-and-save
            // transaction for each copy.
            IOperationResult result = new OperationResult();
            result.IsSuccess = true;
            IList<string> lstMsg = new List<string>();
            var reportInfoService = Kingdee.BOS.Contracts.ServiceFactory.GetService<Contracts.IKDSReportInfoService>(ctx);
            IList<Tuple<EKDReport, Guid>> reportProfitCenterList = new List<Tuple<EKDReport, Guid>>();
            // Only the context, the source ids and the profit-center list are checked here,
            // although the same message is returned as in the previous overload.
            if (ctx == null || sourceRptIds == null || sourceRptIds.Length == 0 || lstProfitCenters == null || lstProfitCenters.Count == 0)
            {
                result.IsSuccess = false;
                result.OperateResult.Add(new OperateResult()
                {
                    Message = ResManager.LoadKDString("未选择报表模板、核算体系、核算组织或共享的利润中心！", "002408030024484", SubSystemType.KDSSERVICE),
                    SuccessStatus = false
                });
                return result;
            }
            foreach (var rpt in sourceRptIds)
            {
                Guid.TryParse(rpt, out Guid rptId);
                if (rptId != Guid.Empty)
                {
                    var report = reportInfoService.GetReportDetail(ctx, kdsContext, rptId, true);
                    report.FRptID = Guid.Empty;
                    report.FDocumentStatus = "A";
                    report.FCreateStyle = KDSEnums.KDSCreateStyle.Share;
                    report.FSourceId = rpt;
                    foreach (var sheet in report.Sheets)
                    {
                        sheet.FRptID = Guid.Empty;
                        sheet.FSheetID = Guid.Empty;
                    }
                    // Convert.ToInt64 turns a null ProfitCenterId into 0. The lookup is repeated
                    // for each source report, always with the whole profit-center list.
                    var profitCenterList = lstProfitCenters.Select(p => Convert.ToInt64(p["ProfitCenterId"])).ToList();
                    // GetProfitCenterInfo gives, for each profit center id, a pair whose first
                    // item is used as the account system and whose second item is used as the
                    // organization.
                    var profitCenterInfo = GetProfitCenterInfo(ctx, profitCenterList);
                    foreach (var profitCenter in lstProfitCenters)
                    {
                        var copyReport = (EKDReport)ObjectUtils.CreateCopy(report);
                        if (profitCenter["ProfitCenterId"] != null)
                        {
                            long.TryParse(profitCenter["ProfitCenterId"].ToString(), out long profitCenterId);
                            if (profitCenterId > 0)
                            {
                                // The entry is read by indexer for each positive id. For example,
                                // if profit center 1001 maps to (5, 200), the copy gets
                                // FAcctSystemId 5, FOrgId 200 and FProfitCenterId 1001.
                                copyReport.FAcctSystemId = profitCenterInfo[profitCenterId].Item1;
                                copyReport.FOrgId = profitCenterInfo[profitCenterId].Item2;
                                copyReport.FProfitCenterId = profitCenterId;
                                // CheckSampleExist sees the looked-up account system and
                                // organization, so each profit center is checked in its own
                                // organization.
                                Guid existsGuid = reportInfoService.CheckSampleExist(ctx, kdsContext, copyReport);
                                if (existsGuid == Guid.Empty)
                                {
                                    reportProfitCenterList.Add(new Tuple<EKDReport, Guid>(copyReport, Guid.Empty));
                                }
                                else
                                {
                                    //不允许替换
                                    if (profitCenter["AllowReplace"] != null && !(bool)profitCenter["AllowReplace"])
                                    {
                                        // Only an explicit false refuses replacement; the call
                                        // continues collecting messages, then returns them all
                                        // without saving.
                                        lstMsg.Add(string.Format(ResManager.LoadKDString("{0}利润中心已经存在相同属性的报表模板！", "002408030024485", SubSystemType.KDSSERVICE), profitCenter["ProfitCenterName"].ToString()));
                                        continue;
                                    }
                                    // As in the previous overload, true is passed as the last
                                    // argument to CheckCanReplace for profit centers.
                                    string checkMsg = CheckCanReplace(ctx, kdsContext, existsGuid, profitCenter["ProfitCenterName"].ToString(), true);
                                    if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(checkMsg))
                                    {
                                        lstMsg.Add(checkMsg);
                                        continue;
                                    }
                                    reportProfitCenterList.Add(new Tuple<EKDReport, Guid>(copyReport, existsGuid));
                                }
                            }
                        }
                    }
                }
            }
            // Any collected message returns failure before anything is deleted or saved.
            if (lstMsg.Count > 0)
            {
                result.IsSuccess = false;
                result.OperateResult.Add(new OperateResult()
                {
                    Message = string.Join("\r\n", lstMsg),
                    SuccessStatus = false
                });
                return result;
            }
            List<Guid> lstNewGuid = new List<Guid>();
            foreach (var item in reportProfitCenterList)
            {
                Guid reportId;
                // Each copy runs in its own Required scope. The replaced template is deleted only
                // if it still exists, and without Complete the delete is rolled back together with
                // the failed save.
                using (KDTransactionScope trans = new KDTransactionScope(TransactionScopeOption.Required))
                {
                    if (item.Item2 != Guid.Empty && reportInfoService.CheckReportExistsById(ctx, kdsContext, item.Item2))
                    {
                        Delete(ctx, kdsContext, item.Item2);
                    }
                    reportId = Save(ctx, kdsContext, item.Item1);
                    if (reportId != Guid.Empty)
                    {
                        trans.Complete();
                    }
                }
                // Only copies whose save returned an id are added, after their scope has been
                // disposed.
                if (reportId != Guid.Empty)
                {
                    lstNewGuid.Add(reportId);
                }
            }
            // Failure is returned only when every save failed.
            if (lstNewGuid.Count == 0)
            {
                result.IsSuccess = false;
                result.OperateResult.Add(new OperateResult()
                {
                    Message = ResManager.LoadKDString("报表模板保存失败！", "002408030020618", SubSystemType.KDSSERVICE),
                    SuccessStatus = false
                });
                return result;
            }
            // The success entry lists the new template ids in PKValue, the same as the other
            // overloads.
            result.OperateResult.Add(new OperateResult()
            {
                Message = ResManager.LoadKDString("报表模板共享成功！", "002408030020619", SubSystemType.KDSSERVICE),
                PKValue = lstNewGuid,
                SuccessStatus = true
            });
            return result;
        }
    }
}
