/*
 * Holds report-template service operations: save and delete guards, copying verification rules
 * from a sample template, and updating verification result, verification status and creation style
 * in the report table. It also decides whether a template's account table disagrees with the
 * linked account book, and blanks every formula in a template. Save and Delete share one guard
 * pattern for non-sample reports: reject closed periods (Save only) or archived years, then write
 * an operation log. ClearFormula loads a report, blanks its cells and passes it back through Save,
 * so those checks run on it too. Table names come from ReportServiceTypeManager, so one KDSContext
 * selects which report and sheet tables each statement targets.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Xml.XPath;
using Kingdee.BOS;
using Kingdee.BOS.App.Core;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.KDSReportCommon;
using Kingdee.BOS.KDSReportCommon.Enums;
using Kingdee.BOS.KDSReportEntity;
using Kingdee.BOS.KDSReportEntity.BusinessClass;
using Kingdee.BOS.KDSReportEntity.Entity;
using Kingdee.BOS.KDSReportEntity.Model;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;

using Kingdee.BOS.App.KDSCaculateService;
using System.IO.Compression;

namespace Kingdee.BOS.App.KDSService
{
    public abstract partial class RptUpdateServiceFunc
    {
        #region ------报表模板类-----
        /// <summary>
        /// 保存方法
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="kdsConetxt"></param>
        /// <param name="report"></param>
        /// <returns></returns>
        public virtual Guid Save(Context ctx, KDSContext kdsConetxt, EKDReport report)
        {
            #region 检查
            
            // File-mode reports are rejected before any other check, so even a view-only user gets
            // this message for them.
            if (report.IsFileMode)
            {
                throw new Exception(ResManager.LoadKDString("文件式报表不允许联机保存!", "002408030020613", SubSystemType.KDS));
            }

            // 只读用户不允许操作
            CommonFunction.CheckIsViewOnlyUser(ctx,KDSEnums.KDOperNumber.Save);

            // Sample templates skip both the closing check and the archive check; only real
            // reports are bound to a period.
            if (!report.FIsSample)
            {
                var cyreport = report as  CREKDReport;
                // Only CREKDReport carries a scope type; any other report type is looked up with
                // scope type 0.
                long scopeTypeID = cyreport != null? cyreport.FScopeTypeId : 0;
                // The closing lookup key combines scope type, year, period and cycle; a record
                // found for that key means the period is closed and saving stops with a message
                // naming the scope type number, year and period.
                CloseAccountEntry key = new CloseAccountEntry();
                key.FSCOPETYPEID = scopeTypeID;
                key.FCLOSEYEAR = report.FYear;
                key.FCLOSEPERIOD = report.FPeriod;
                key.FCYCLEID = (int)report.FCycleID;
                DynamicObject closeAccDynObj = GetCloseAccount(ctx, key);
                if (closeAccDynObj !=null)
                {
                    string message = string.Format(ResManager.LoadKDString("合并方案{0},期间{1}/{2}已关账，无法{3}","002408030038009",SubSystemType.KDS), KDSCalSvcCommonFunction.GetScopeTypeNumberByID(ctx, scopeTypeID), report.FYear, report.FPeriod, ResManager.LoadKDString("保存", "002408000005383", SubSystemType.KDS));
                    throw new KDBusinessException("", message);
                }
                //验证项目数据归档
                int iCount = ServiceFactory.GetKDSCommonService(ctx).GetItemDataFiledYear(ctx, report.FYear, 0);
                // A count above zero means item data for the report's year is archived; the period
                // argument passed is 0.
                if (iCount > 0)
                {
                    throw new KDBusinessException("", ResManager.LoadKDString("当前年度项目数据已归档，不允许执行报表保存。", "002408030032429", SubSystemType.KDS));
                }
            }

            #endregion

            // The log is written only after every check has passed.
            CommonFunction.WriteOperateLog(ctx, report, KDSEnums.KDOperNumber.Save);

            // In this class the result is always Guid.Empty.
            return Guid.Empty;
        }

        /// <summary>
        /// 删除报表模板
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="kdsConetxt"></param>
        /// <param name="reportid"></param>
        public virtual void Delete(Context ctx, KDSContext kdsConetxt, Guid reportid)
        {
            // The view-only check runs before the report is loaded.
            CommonFunction.CheckIsViewOnlyUser(ctx, KDSEnums.KDOperNumber.Delete);
            var kdsSvcHelper = new KDSReportInfoService();
            // The report is loaded with the last flag false, unlike UpdateVerifyStatus and
            // ClearFormula, which pass true.
            EKDReport report = kdsSvcHelper.GetReportDetail(ctx, kdsConetxt, reportid, false);
            // Samples can be deleted in any year; other reports are blocked once their year's item
            // data is archived.
            if (!report.FIsSample)
            {
                //验证项目数据归档
                int iCount = ServiceFactory.GetKDSCommonService(ctx).GetItemDataFiledYear(ctx, report.FYear, 0);
                if (iCount > 0)
                {
                    throw new KDBusinessException("", ResManager.LoadKDString("当前年度项目数据已归档，不允许执行报表删除。", "002408000012824", SubSystemType.KDS));
                }
            }
            // Only the check and the log run here.
            CommonFunction.WriteOperateLog(ctx, report, KDSEnums.KDOperNumber.Delete);
        }

        #endregion

        #region 更新校验


        /// <summary>
        ///  从样本更新约束校验
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="kdsConetxt"></param>
        /// <param name="report"></param>
        /// <returns></returns>
        public virtual bool UpdateVerificationFromSample(Context ctx, KDSContext kdsConetxt, EKDReport report)
        {
            #region 查询校验
            // Reads the sample template's sheets joined to their verification rules; the rows are
            // matched to this report's sheets by sheet name further down.
            StringBuilder sbSql = new StringBuilder();
            sbSql.Append(@"SELECT T1.FRPTID,T1.FSHEETID,T1.FSHEETNAME,T2.FCODE,T2.FNAME,T2.FFORMULA,T2.FMESSAGE,T2.FGROUPSETTING,T2.FCONTROLNODE,T2.FCONTROLSTRENGTH ");
            sbSql.AppendFormat(" FROM {0} T1 INNER JOIN T_KDS_RPTVERIFYFUNC T2 ON T1.FSHEETID=T2.FSHEETID WHERE T1.FRPTID=@SAMPLEID ", ReportServiceTypeManager.GetSheetTableName(kdsConetxt));
            DynamicObjectCollection dyColVerify = DBUtils.ExecuteDynamicObject(ctx, sbSql.ToString(), null, null, CommandType.Text, new SqlParam("@SAMPLEID", KDDbType.AnsiString, report.FSampleID.ToString()));
            #endregion

            #region 删除已存在的
            // All rules already stored for the target report are deleted after the sample rows
            // have been read, so the report ends up holding only the rules copied in this call.
            sbSql.Clear();
            sbSql.Append("DELETE FROM T_KDS_RPTVERIFYFUNC WHERE FRPTID=@FRPTID");
            DBUtils.Execute(ctx, sbSql.ToString(), new SqlParam("@FRPTID", KDDbType.AnsiString, report.FRptID.ToString()));
            #endregion

            #region 保存
            MetaDataService metaDataService = new MetaDataService();
            FormMetadata meta = (FormMetadata)metaDataService.Load(ctx, "kds_rptverification", true);
            int iGroupSetting = 0;
            List<DynamicObject> dyLst = new List<DynamicObject>();
            foreach (EKDSheet sheet in report.Sheets)
            {
                // A sheet with no same-named sheet in the sample gets no rules; if the sample
                // holds two sheets with that name, the rules of both are copied.
                var list = dyColVerify.Where(p => p["FSheetName"].ToString() == sheet.FName);
                foreach (var row in list)
                {
                    // Each new rule is keyed to the target report and sheet IDs, not to the
                    // sample's, while code, name, formula and message come from the sample row.
                    DynamicObject varify = new DynamicObject(meta.BusinessInfo.GetDynamicObjectType());
                    varify["ReportID"] = report.FRptID.ToString();
                    varify["SheetID"] = sheet.FSheetID.ToString();
                    varify["Code"] = row["FCode"];
                    varify["Name"] = row["FName"];
                    varify["Formula"] = row["FFormula"];
                    if (row["FGroupsetting"] != null)
                    {
                        // TryParse sets the value to 0 when the text is not an integer; any
                        // nonzero result becomes true when converted to a boolean below.
                        int.TryParse(row["FGroupsetting"].ToString(), out iGroupSetting);
                    }
                    // The default control node and strength are written only when both sample
                    // values are blank; if either one is set, both are copied as they are.
                    if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(row["FCONTROLNODE"]) && ObjectUtils.IsNullOrEmptyOrWhiteSpace(row["FCONTROLSTRENGTH"]))
                    {
                        //如果是空则写入缺省内容
                        varify["CONTROLNODE"] = '\x0002';
                        varify["CONTROLSTRENGTH"] = '\x0000';
                    }
                    else
                    {
                        varify["CONTROLNODE"] = row["FCONTROLNODE"];
                        varify["CONTROLSTRENGTH"] = row["FCONTROLSTRENGTH"];
                    }

                    varify["IsGroupSetting"] = Convert.ToBoolean(iGroupSetting);
                    varify["Message"] = row["FMessage"];
                    // Creator, modifier, dates and organisations are taken from the target report,
                    // not from the sample rows.
                    varify["CreatorId_ID"] = report.FCreatorId;
                    varify["CreateDate"] = report.FCreateDate;
                    varify["ModifierId_ID"] = report.FModifierId;
                    varify["ModifyDate"] = report.FModifyDate;
                    varify["CreateOrgId_ID"] = report.FCreateOrgId;
                    varify["UseOrgId_ID"] = report.FUseOrgId;
                    dyLst.Add(varify);
                }
            }
            //保存
            if (dyLst.Count > 0)
            {
                // All rules are saved in one call, and only if at least one was built.
                SaveService srv = new SaveService();
                srv.Save(ctx, dyLst.ToArray());
            }
            #endregion
            // Every path that does not throw returns true.
            return true;
        }



        #endregion

        #region 更新状态 
        /// <summary>
        /// 更新报表约束校验的结果
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="kdsContext"></param>
        /// <param name="reportId"></param>
        /// <param name="isSuccess"></param>
        public virtual void UpdateRptVerifyResult(Context ctx, KDSContext kdsContext, Guid reportId, bool isSuccess)
        {
            // Stores 2 when verification succeeded and 1 when it failed, stamped with the system
            // time from the time service.
            string sql = string.Format("Update {0} Set FVerifyResult = @newResult,FVerifyDate=@verifyDate Where FRptID = @rptid", ReportServiceTypeManager.GetRptTableName(kdsContext));
            DateTime verifyDate = ServiceHelper.GetService<Kingdee.BOS.Contracts.ITimeService>().GetSystemDateTime(ctx);//系统当前时间
            DBUtils.Execute(ctx,
                sql,
                new List<SqlParam> {
                new SqlParam("@newResult",  KDDbType.AnsiString, isSuccess ? 2 : 1),
                new SqlParam("@verifyDate", KDDbType.DateTime,verifyDate),
                new SqlParam("@rptid", KDDbType.AnsiString, reportId.ToString())}
            );

        }


        /// <summary>
        /// 报表模板实例级无效，更新数据库中报表模板实例的有效状态
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="kdsContext"></param>
        /// <param name="reportid"></param>
        /// <param name="strNewStatus"></param>
        public virtual void UpdateVerifyStatus(Context ctx, KDSContext kdsContext, Guid reportid, bool strNewStatus)
        {
            var kdsSvcHelper = new KDSReportInfoService();
            // Loads with the last flag true; if no report comes back, nothing is updated.
            EKDReport report = kdsSvcHelper.GetReportDetail(ctx, kdsContext, reportid, true);
            if (report != null)
            {
                UpdateRptVerifyStatus(ctx, kdsContext, report, strNewStatus);
            }
        }


        /// <summary>
        /// 报表级别的校验状态更新
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="report"></param>
        /// <param name="strNewStatus"></param>
        protected virtual void UpdateRptVerifyStatus(Context ctx, KDSContext kdsContext, EKDReport report, bool strNewStatus)
        {
            string sql = null;
            if (report != null)
            {
                try
                {
                    // The flag is stored as 1 for true and 0 for false.
                    sql = string.Format("Update {0} Set FVerifyStatus = @newStatus Where FRptID = @rptid", ReportServiceTypeManager.GetRptTableName(kdsContext));
                    DBUtils.Execute(ctx,
                        sql,
                        new List<SqlParam> {
                        new SqlParam("@newStatus", KDDbType.AnsiString, strNewStatus?1:0),
                        new SqlParam("@rptid", KDDbType.AnsiString, report.FRptID.ToString())}
                    );
                }
                catch (Exception ex)
                {
                    // Database errors are rethrown as KDExceptionDatabase carrying the SQL text
                    // that failed.
                    throw new KDExceptionDatabase("000319", sql, ex.Message);
                }
            }
        }
        #endregion

        #region 自定义函数调整，创建报表时更新校验
        //比较sheet是否一致
        protected virtual bool CompareSheet(EKDReport oldRpt, EKDReport newRpt)
        {
            // Sheets are equal when the counts match and every old sheet name is found in the new
            // report. For example, old {A, B} and new {A, C} fail at B, while old {A} and new {A,
            // B} fail on the count.
            if (newRpt.Sheets.Count == oldRpt.Sheets.Count)
            {
                foreach (var sheet in oldRpt.Sheets)
                {
                    if (newRpt[sheet.FName] == null)
                        return false;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// 保存时检查是否有上级共享样本的报表模板科目表设置
        /// </summary>
        /// <param name="ctx"></param>
        /// <returns></returns>
        public virtual string CheckUpSharedSample(Context ctx, KDSContext kdsContext, Guid reportId)
        {
            string message = string.Empty;
            long fAcctSystemID=0, fOrgId=0;
            long fAccTableID = 0;
            // Only templates with creation style 3 are checked; for any other template, or an
            // unknown ID, no row is read and an empty string is returned.
            string sql = string.Format("Select FAcctSystemID,FOrgId,FACCTTABLEID from {0} where FRptID='{1}' AND FCreateStyle=3", ReportServiceTypeManager.GetRptTableName(kdsContext), reportId.ToString());
            using (IDataReader reader = DBUtils.ExecuteReader(ctx, sql))
            {
                if (!reader.Read())
                {
                    return string.Empty;
                }
                fAcctSystemID= DBReaderUtils.GetValue<long>((IDataRecord)reader, "FAcctSystemID");
                fOrgId= DBReaderUtils.GetValue<long>((IDataRecord)reader, "FOrgId");
                fAccTableID = DBReaderUtils.GetValue<long>((IDataRecord)reader, "FACCTTABLEID");
            }
            // If the account system, organisation or account table is unset (0), there is nothing
            // to compare.
            if (fAcctSystemID == 0 || fOrgId == 0 || fAccTableID == 0)
            {
                return string.Empty;
            }

            //查询核算体系下账本
            QueryBuilderParemeter queryParam = new QueryBuilderParemeter();
            queryParam.FormId = "BD_AccountBook";
            queryParam.SelectItems = SelectorItemInfo.CreateItems("FNumber,FACCTTABLEID,FBOOKTYPE");
            // The account books of the template's account system and organisation are read in
            // FNumber order, so the first row is the book with the lowest number.
            queryParam.FilterClauseWihtKey = string.Format("FAcctSystemID={0} and FAccountOrgID={1}", fAcctSystemID, fOrgId);
            queryParam.OrderByClauseWihtKey = "FNumber";
            var documentStatus = ServiceFactory.GetService<IQueryService>(ctx).GetDynamicObjectCollection(ctx, queryParam, null);
            if (documentStatus == null || documentStatus.Count == 0)
            {
                return string.Empty;
            }
            long docFAccTableID = 0;
            //主账簿只取第一条
            var primBooks = documentStatus.Where(dy => !ObjectUtils.IsNullOrEmptyOrWhiteSpace(dy["FBOOKTYPE"]) && Convert.ToInt32(dy["FBOOKTYPE"].ToString()) == 1);
            // A book with FBOOKTYPE 1 is preferred and its first match is used; without one, the
            // first book by number is used and the message names that case instead.
            if (primBooks.Count() != 0)
            {
                //主账簿，F账簿id, 
                var dy = primBooks.First();
                docFAccTableID = dy["FACCTTABLEID"] == null ? 0 : Convert.ToInt64(dy["FACCTTABLEID"]);
                message = ResManager.LoadKDString("当前核算体系+核算组织关联主账簿的科目表与报表模板中的科目表不一致，是否清除报表模板中的取数公式？", "002408030020614", SubSystemType.KDS);
            }
            else
            {
                //副账簿，取第一个
                var dy = documentStatus[0];
                docFAccTableID  = dy["FACCTTABLEID"] == null ? 0 : Convert.ToInt64(dy["FACCTTABLEID"]); ;
                message = ResManager.LoadKDString("当前核算体系+核算组织关联副账簿的编码排序第一的科目表与报表模板中的科目表不一致，是否清除报表模板中的取数公式？", "002408030020615", SubSystemType.KDS);
            }
            // The prepared message is returned only when the chosen book has an account table that
            // differs from the template's. For example, template table 100 and primary book table
            // 200 return the primary-book question; 100 and 100, or a book table of 0, return an
            // empty string.
            if (docFAccTableID == 0 || docFAccTableID == fAccTableID) 
            {
                return string.Empty;
            }
            return message;
        }


        #endregion

        #region 报表模板创建方式
        /// <summary>
        /// 更新报表模板创建方式
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="kdsContext"></param>
        /// <param name="reportId"></param>
        /// <param name="style"></param>
        public virtual void UpdateCreateStyle(Context ctx, KDSContext kdsContext, Guid reportId, int style)
        {
            // The integer is cast without range checks; only the None value is skipped, and any
            // other value is written to FCREATESTYLE as given.
            KDSEnums.KDSCreateStyle eStyle = (KDSEnums.KDSCreateStyle)style;
            if (eStyle == KDSEnums.KDSCreateStyle.None)
                return;
            string sql = string.Format("Update {0} SET FCREATESTYLE={1} where FRptID='{2}'", ReportServiceTypeManager.GetRptTableName(kdsContext), style, reportId.ToString());
            DBUtils.Execute(ctx, sql);
        }
        #endregion

        #region 清除取数公式
        /// <summary>
        /// 清除取数公式
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="kdsContext"></param>
        public void ClearFormula(Context ctx, KDSContext kdsContext, Guid reportId)
        {
            // An empty ID returns at once without loading anything.
            if (reportId == Guid.Empty)
                return;
            IKDSReportInfoService infoSvc = ServiceFactory.GetService<IKDSReportInfoService>(ctx);
            EKDReport report = infoSvc.GetReportDetail(ctx, kdsContext, reportId, true);
            foreach (EKDSheet item in report.Sheets)
            {
                // Each sheet's default data model is edited cell by cell; a 10-row, 5-column sheet
                // gets 50 SetFormula calls with an empty string.
                KDDefaultSheetDataModel dataModel = item.GetDefaultDataModel();

                int colCount = dataModel.ColumnCount;
                int rowCount = dataModel.RowCount;
                for (int rowIndex = 0; rowIndex < rowCount; rowIndex++)
                {
                    for (int colIndex = 0; colIndex < colCount; colIndex++)
                    {
                        dataModel.SetFormula(rowIndex, colIndex, "");
                    }
                }
                // Each edited model is written back to its sheet before the next sheet is
                // processed.
                item.SetDefaultDataModel(dataModel);
            }
            // The cleared report goes through Save, so its file-mode, view-only, closing and
            // archive checks apply here, and a closed period or archived year raises an exception.
            Save(ctx, kdsContext, report);
        }
        #endregion
    }
}
