/*
 * Stores and removes report attachments, stamps a report's displayed notice text, checks who holds
 * a report open in a given mode, and saves whole reports together with their header rows.
 * SaveSingleReport is the main path. It validates the date and stamps the modifier, then looks up
 * an existing matching report and chooses between insert and update SQL batches, running each
 * batch in a transaction. Only when a report is newly added does it copy settings from its
 * template. Item data is saved afterwards for the report types that ReportTypeToSaveItemDatas
 * lists. Attachment saves pick insert or update by file ID, so calling them again for the same
 * file updates it instead of adding a duplicate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using System.Transactions;

using System.Data;

using Kingdee.BOS.Contracts;
using Kingdee.BOS.Verification;
using Kingdee.BOS.Log;
using Kingdee.BOS.KDSReportEntity.BusinessClass;
using Kingdee.BOS.KDSReportEntity.Model;
using Kingdee.BOS.KDSReportEntity.Entity;
using Kingdee.BOS.KDSReportCommon.Enums;
using enuReportType = Kingdee.BOS.KDSReportCommon.Enums.KDSEnums.enuReportType;

using Kingdee.BOS.Resource;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Util;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Core.Metadata;


namespace Kingdee.BOS.App.KDSService
{
    /// <summary>
    /// 报表相关服务功能<br/>
    ///  
    /// 1、报表以“批量”为单位增、删、改，框架应用子集包括：报表、工作表，<br/>
    /// 属性（格式）子集包括：归属项目（从报表范围获取）、工作本扩展属性（分录勾稽与用户自定义属性）、工作表工作薄扩展属性<br/>
    /// 此批量增、删、改操作时，按报表为单位进行联机更新。<br/>
    /// 批量保存报表，反向更新对应的项目取数关系表，<br/>
    /// 因为报表模型只记录了那些函数使用到了项目相关数据（项目ID、期间等），如果没有反向更新则无法知道项目数据期间金额变化是否对成影响。<br/>
    /// <br/>
    /// 2、增加报表-粒度一样
    /// 
    /// 3、报表粒度发生改变（组织改变时更新组织、科目增、删、改（只限于另一种会计政策） 
    /// 核算项目的增、删、改（预留-还未考虑实现需求）；比如当发生组织改变时，需要更新取数关系表中
    /// 的组织字段）
    /// </summary>
    public abstract partial class RptUpdateServiceFunc
    {
        #region 普适接口(报表)
        /// <summary>
        /// Returns 0 when nobody holds this report in this mode. Otherwise it returns an opener ID,
        /// preferring anyone other than openUserId. With openers [5, 7] and openUserId 5, row one
        /// sets 5 and row two sets 7 and stops, giving 7. With openers [5] only, it gives 5, so a
        /// result equal to openUserId means only the caller holds it.
        /// </summary>
        private long ExistsOpenMutex(Kingdee.BOS.Context ctx, System.Guid rptId, long openUserId, int openMode)
        {
            long result = (long)0;
            StringBuilder sql = new StringBuilder();
            sql.AppendLine("select frptid,fopenerid,fopenmode,fopentime from t_KDS_RptOpenModeRecord");
            sql.AppendLine(" where frptid=@rptid And fopenmode = @openMode ");
            DataSet ds = DBUtils.ExecuteDataSet(ctx, sql.ToString(),
                new List<SqlParam>()
                {
                    new SqlParam("@rptid",Kingdee.BOS.KDDbType.String, rptId.ToString()),
                    new SqlParam("@openmode",Kingdee.BOS.KDDbType.String, (char)openMode)
                }); 

            // An empty or missing result set leaves the result at 0.
            if (ds != null && ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
            {
                foreach (DataRow r in ds.Tables[0].Rows)
                {
                    long openerId = Convert.ToInt64(r["fopenerid"]);
                    if (openerId == openUserId)
                    {
                        result = openerId;
                    }
                    else
                    {
                        // A different opener ends the scan at once, so a row for the caller seen
                        // later cannot overwrite it.
                        result = openerId; 
                        break;
                    }
                }
            }

            return result;
        } 

        /// <summary>
        /// 显示提醒信息：分录试算、调整分录，增量更新，全量更新等动作
        /// </summary>
        public int UpdateShowInformation(Kingdee.BOS.Context ctx, KDSContext kdsConetxt, System.Guid rptId, string info)
        {
            StringBuilder sql = new StringBuilder();
            // The target table depends on the KDS context, so the same report ID can address
            // different report tables.
            sql.AppendFormat("update {0} set fshowinfo=@showinfo", ReportServiceTypeManager.GetRptTableName(kdsConetxt));
            sql.AppendLine(" where frptid=@rptid");
            // Returns the number of rows changed, which is 0 when no report has this ID.
            return DBUtils.Execute(ctx, sql.ToString(),
                new List<SqlParam>()
                {
                    new SqlParam("@showinfo",Kingdee.BOS.KDDbType.String,info),
                    new SqlParam("@rptid",Kingdee.BOS.KDDbType.String,rptId.ToString())
                });
        }

        /// <summary>
        /// 保存报表附件
        /// </summary>
        public bool SaveReportAttachment(Context ctx, EKDAttachment entity)
        {
            // The attachment is looked up by file ID only, so the same file ID saved under another
            // report ID updates the existing row and leaves its FRptId unchanged.
            StringBuilder sql = new StringBuilder();
            sql.AppendFormat("select FRptId from t_kds_rptAttachment where FFileID=@FileID");
            string strRpt = DBUtils.ExecuteScalar<string>(ctx, sql.ToString(), 
                string.Empty, new SqlParam("@FileID", KDDbType.String, entity.FileID.ToString()));

            sql.Clear();
            // No row for this file ID means a first save, which writes every column including
            // creator and body.
            if (string.IsNullOrWhiteSpace(strRpt))
            {
                sql.AppendLine("  insert into t_kds_rptAttachment(FRptId,FFileID,FFileName,FFileSize,FFileExtend,FFileDesc,FFileBody,FCreatorID,FCreateDate,FModifierID,FModifyDate)");
                sql.AppendLine("  values(@RptId,@FileID,@FileName,@FileSize,@FileExtend,@FileDesc,@FileBody,@CreatorID,@CreateDate,@ModifierID,@ModifyDate)");
                List<SqlParam> paraList = new List<SqlParam>()
                {
                    new SqlParam("@RptId",KDDbType.String,entity.RptID.ToString()),
                    new SqlParam("@FileID",KDDbType.String,entity.FileID.ToString()),
                    new SqlParam("@FileName",KDDbType.String,entity.FileName),
                    new SqlParam("@FileSize",KDDbType.Decimal,entity.FileSize),
                    new SqlParam("@FileExtend",KDDbType.String,entity.FileExtend),
                    new SqlParam("@FileDesc",KDDbType.String,entity.FileDesc),
                    new SqlParam("@FileBody",KDDbType.Binary,entity.FileBody),
                    new SqlParam("@CreatorID",KDDbType.Int64,entity.CreatorID),
                    new SqlParam("@CreateDate",KDDbType.DateTime,entity.CreateDate),
                    new SqlParam("@ModifierID",KDDbType.Int64,entity.ModifierID),
                    new SqlParam("@ModifyDate",KDDbType.DateTime,entity.ModifyDate)
                };

                // False is returned only when the insert reports no affected rows; database errors
                // propagate as exceptions.
                int exec = DBUtils.Execute(ctx, sql.ToString(), paraList);
                if (exec <= 0)
                {
                    return false;
                }

                return true;
            }
            else
            {
                // The update never touches FRptId, FCreatorID or FCreateDate, so ownership and
                // creation stamps stay as first inserted.
                sql.AppendLine("  update t_kds_rptAttachment set FFileName=@FileName,");
                sql.AppendLine("  FFileSize=@FileSize,FFileExtend=@FileExtend,FFileDesc=@FileDesc,");

                List<SqlParam> paraList = new List<SqlParam>()
                {
                    new SqlParam("@FileName",KDDbType.String,entity.FileName),
                    new SqlParam("@FileSize",KDDbType.Decimal,entity.FileSize),
                    new SqlParam("@FileExtend",KDDbType.String,entity.FileExtend),
                    new SqlParam("@FileDesc",KDDbType.String,entity.FileDesc)
                };
                // The body column is rewritten only when new content is supplied, so a null or
                // empty FileBody keeps the stored file and changes just the metadata.
                if (entity.FileBody != null && entity.FileBody.Length > 0)
                {
                    sql.AppendLine(" FFileBody=@FileBody,");
                    paraList.Add(new SqlParam("@FileBody", KDDbType.Binary, entity.FileBody));
                }
                // This clause has no leading comma because each optional line above ends with its
                // own trailing comma.
                sql.AppendLine("FModifierID=@ModifierID,FModifyDate=@ModifyDate ");
                sql.AppendLine("  Where FFileID=@FileID");

                paraList.Add(new SqlParam("@ModifierID", KDDbType.Int64, entity.ModifierID));
                paraList.Add(new SqlParam("@ModifyDate", KDDbType.DateTime, entity.ModifyDate));
                paraList.Add(new SqlParam("@FileID", KDDbType.String, entity.FileID.ToString()));

                // Returns false when no row matched the file ID, for example if the row was
                // deleted between the lookup and this update.
                int exec = DBUtils.Execute(ctx, sql.ToString(), paraList);
                if (exec <= 0)
                {
                    return false;
                } 

                return true;
            }
        }

        /// <summary>
        /// 批量保存报表附件
        /// </summary>
        public bool SaveReportAttachments(Context ctx, List<EKDAttachment> entitys)
        {
            // An empty list returns false before any database access.
            if (entitys.Count <= 0)
            {
                return false;
            }

            // Each attachment is saved on its own with no shared transaction, and the per-item
            // result is not checked. True therefore means only that the list was non-empty and no
            // save threw.
            foreach (var entity in entitys)
            {
                SaveReportAttachment(ctx, entity);
            }

            return true;
        }

        /// <summary>
        /// 删除报表附件
        /// </summary>
        public void DeleteReportAttachment(Context ctx, System.Guid fileId)
        {
            StringBuilder sql = new StringBuilder();
            sql.AppendLine("delete from t_kds_rptAttachment");
            sql.AppendLine(" where ffileId=@fileid");
            // Deleting an unknown file ID changes no rows and raises no error.
            DBUtils.Execute(ctx, sql.ToString(), new List<SqlParam>()
                {
                    new SqlParam("@fileid",KDDbType.String,fileId.ToString())
                });
        }

        /// <summary>
        /// 删除报表的所有附件
        /// </summary>
        public void DeleteReportAttachments(Context ctx, Guid reportId)
        {
            StringBuilder sql = new StringBuilder();
            sql.AppendLine("delete from t_kds_rptAttachment"); 
            sql.AppendLine(" where FRptId=@reportId");
            // Removes every attachment row tied to the report ID in one statement; a report with
            // no attachments is a no-op.
            DBUtils.Execute(ctx, sql.ToString(), new List<SqlParam>()
                {
                    new SqlParam("@reportId",KDDbType.String,reportId.ToString())
                });
        }



        /// <summary>
        /// 需要保存项目数据的报表种类
        /// </summary>
        protected virtual IList<enuReportType> ReportTypeToSaveItemDatas
        {
            get
            {
                // A new list is built on every read, so callers may modify it freely. Subclasses
                // override the property to widen or narrow which report types get item data saved
                // in SaveSingleReport.
                return new List<enuReportType>
                {
                    enuReportType.BalanceReport,
                    enuReportType.BalanceSubReport
                };
            }
        }

        /// <summary>
        /// 允许调整分录的报表种类
        /// </summary>
        protected virtual IList<enuReportType> ReportTypeCanHaveAdjustEntry
        {
            get
            {
                // Like the property above, this yields a fresh list per read and can be overridden
                // per report service.
                return new List<enuReportType>
                {
                    enuReportType.BalanceReportByRecalItem,
                    enuReportType.IncomeStatement,
                    enuReportType.SummaryRptDetail,
                    enuReportType.TransWriteReport
                };
            }
        }

        /// <summary>
        /// 单个报表保存
        /// </summary>
        /// <returns>报表ID</returns>
        protected virtual Guid SaveSingleReport(Context ctx, KDSContext kdsConetxt, EKDReport report)
        {
            // The date is validated before any stamp or lookup, so an invalid date throws without
            // touching the report object or database.
            if (!DateTimeFormatUtils.IsValidDate(report.FDay))
            {
                throw new KDException("", ResManager.LoadKDString("报表日期不正确，请重试。", "002408000008850", SubSystemType.KDS));
            }

            KDSReportInfoService fun = new KDSReportInfoService();
            bool isAdd = false;

            //表别修改人信息
            report.FModifierId = ctx.UserId;
            // The modifier stamp is set on the object for both insert and update paths, before any
            // SQL is built.
            report.FModifyDate = ServiceHelper.GetService<ITimeService>().GetSystemDateTime(ctx);

            // Returns the ID of an already stored report with the same defining attributes, or
            // Guid.Empty when none exists; that choice decides insert versus update below.
            Guid reportId = fun.CheckSingleExist(ctx, kdsConetxt, report);

            // The old value is kept so SaveItemDatas can compare against the workbook properties
            // as they arrived, before the adjust-entry fields are cleared.
            WorkBookExtProperty wbExtPropOfReportOld = report.GetEKDReportWorkBookExtProperty();
            WorkBookExtProperty wbExtPropOfReportNew = report.GetEKDReportWorkBookExtProperty();

            // The adjust-entry fields are cleared and written back before the SQL builders run, so
            // the stored workbook property carries none of them.
            wbExtPropOfReportNew.HasSetNewAdjustEntryByRecalItem = false;
            wbExtPropOfReportNew.NewAdjustEntryInRpt = null;
            wbExtPropOfReportNew.ManualAdjustEntryCollection = null;
            report.SetWorkBookExtProperty(wbExtPropOfReportNew);

            List<SqlObject> sqlObjects = new List<SqlObject>();
            if (reportId == System.Guid.Empty)
            {
                isAdd = true;
                // A caller-supplied ID is kept on insert; only an empty ID gets a new GUID.
                if (report.FRptID == System.Guid.Empty)
                {
                    report.FRptID = System.Guid.NewGuid();
                }
                report.FCreatorId = ctx.UserId;
                report.FCreateDate = ServiceHelper.GetService<ITimeService>().GetSystemDateTime(ctx);

                // Header and sheet statements are gathered into one list so they run as a single
                // batch in one transaction.
                List<SqlObject> sos = BuildSqlObjectsOfInsertReport(ctx, report);
                if (sos != null && sos.Count > 0)
                {
                    sqlObjects.AddRange(sos);
                }

                sos = BuildSqlObjectsOfInsertSheets(ctx, report);
                if (sos != null && sos.Count > 0)
                {
                    sqlObjects.AddRange(sos);
                }

                //加锁，避免并发情况下报表集合中有重复内容
                lock (sync)
                {
                    // The existence check is repeated inside the lock because another save may
                    // have inserted the same report after the first check. Without it, two
                    // concurrent adds could both insert.
                    Guid exitedReportId = fun.CheckSingleExist(ctx, kdsConetxt, report);
                    if (exitedReportId == Guid.Empty)
                    {
                        using (var ts = new KDTransactionScope(TransactionScopeOption.Required))
                        {
                            DBUtils.ExecuteBatch(ctx, sqlObjects);
                            ts.Complete();
                        }
                    }
                    else
                    {
                        // Reaching here means a duplicate appeared between the two checks; nothing
                        // has been written for this report.
                        throw new KDException("", ResManager.LoadKDString("新建报表失败，此报表模板在所选期间已生成相同属性的报表，请在报表列查看或删除已有的报表。相同属性报表定义：报表模板、核算体系、所属算组织、周期、会计政策、年度、期间、币别、金额单元都相同的报表。", "002014000007405", SubSystemType.KDS));
                    }
                }
            }
            else
            {
                // When the report object lacks an ID, the stored report's ID is adopted so the
                // update statements target that row.
                if (report.FRptID == System.Guid.Empty)
                {
                    report.FRptID = reportId;
                }

                List<SqlObject> sos = BuildSqlObjectsOfUpdateReport(ctx, report);
                if (sos != null && sos.Count > 0)
                {
                    sqlObjects.AddRange(sos);
                }

                sos = BuildSqlObjectsOfUpdateSheets(ctx, kdsConetxt, report);
                if (sos != null && sos.Count > 0)
                {
                    sqlObjects.AddRange(sos);
                }

                // The update batch runs without the lock, so concurrent updates of one report are
                // not serialized here.
                using (var ts = new KDTransactionScope(TransactionScopeOption.Required))
                {
                    DBUtils.ExecuteBatch(ctx, sqlObjects);
                    ts.Complete();
                }
            }

            // Template copies happen only for new reports, after the insert transaction has
            // completed, so the report rows are already stored if either step throws.
            if (isAdd)
            {
                UpdateVerificationFromSample(ctx, kdsConetxt, report);

                // 复制模板表页中设定的本位币科目余额类型  的表页
                SaveRoundBalanceSetting(ctx, report);
            }

            // Defaults to saving item data unless the context carries the flag; its value is read
            // with Convert.ToBoolean, so a string such as "true" counts.
            bool notSaveItemData = false;
            if (kdsConetxt.CustomParams.ContainsKey("NotSaveItemData"))
            {
                //excel导入保存报表时只修改报表结构（单元格、单元格属性、行、列、名称等等），不保存取数数据
                notSaveItemData = Convert.ToBoolean(kdsConetxt.CustomParams["NotSaveItemData"]);
            }

            // Both conditions must hold: the report type is in the overridable list and the caller
            // did not suppress item data.
            if (ReportTypeToSaveItemDatas.Contains(report.FRptType) && !notSaveItemData)
            {
                //保存结果合计行取数关系数据
                SaveItemDatas(ctx, kdsConetxt, report, isAdd, wbExtPropOfReportOld);
            }

            // Returns the ID actually used, which may be newly generated or taken from the
            // existing report.
            return report.FRptID;
        }

        /// <summary>
        /// 保存报表对应的本位币科目余额设定
        /// </summary>
        private void SaveRoundBalanceSetting(Context ctx,EKDReport report)
        {
            var svc = ServiceFactory.GetViewService(ctx); 
            // Settings are loaded from the template, identified by FSampleID, not from the report
            // being saved.
            OQLFilter filter = OQLFilter.CreateHeadEntityFilter(string.Format("FReportId='{0}'", report.FSampleID));
            var dyns = svc.Load(ctx, "KDS_RoundBalanceSetting",null,filter);

            List<DynamicObject> needSaveDyns = new List<DynamicObject>();
            // When the template has no settings, nothing is saved.
            if(dyns != null && dyns.Length > 0)
            {
                DynamicObject sheetUseDyn = null;
                foreach (var sheet in report.Sheets)
                {
                    // Sheets without an ID are skipped because the copied setting must point at a
                    // concrete sheet.
                    if (sheet.FSheetID == Guid.Empty)
                        continue;

                    // The match links the report sheet to its template sheet. A sheet whose
                    // FSampleSheetID equals a setting's SheetId gets a copy; sheets with no
                    // matching setting get none.
                    var tmpDyn = dyns.FirstOrDefault(d => Convert.ToString(d["SheetId"]).Equals(sheet.FSampleSheetID.ToString()));
                    if (tmpDyn != null)
                    {
                        // The clone is retargeted to the new report and sheet IDs so the
                        // template's own setting stays untouched.
                        sheetUseDyn = OrmUtils.Clone(tmpDyn, false, true) as DynamicObject;
                        sheetUseDyn["ReportId"] = report.FRptID.ToString();
                        sheetUseDyn["SheetId"] = sheet.FSheetID.ToString();
                        needSaveDyns.Add(sheetUseDyn);
                    }
                }
            }

            // All copies are saved in one call, and only when at least one sheet matched.
            if(needSaveDyns.Count > 0)
            {
                var svcSave = ServiceFactory.GetSaveService(ctx);
                svcSave.Save(ctx, needSaveDyns.ToArray());
            }
        }

        /// <summary>
        /// 保存报表之前的检查
        /// </summary>
        protected virtual bool CheckSingleBeforeSave(Context ctx, KDSContext kdsConetxt, EKDReport report)
        {
            KDSReportInfoService fun = new KDSReportInfoService();
            // Validation fails by throwing in every failure case, so the method only ever returns
            // true.
            if (report.FSampleID == System.Guid.Empty)
            {
                throw new Exception(ResManager.LoadKDString("报表未指定模板，不允许保存.", "002408030020630", SubSystemType.KDS));
            }
            else
            {
                // The template is loaded in full so its sheets can be compared with the report's.
                EKDReport sampleReport = fun.GetReportDetail(ctx, kdsConetxt, report.FSampleID, true);

                if (sampleReport != null)
                {
                    // The report's sheet structure must match the template's, as decided by
                    // CompareSheet.
                    if (!CompareSheet(sampleReport, report))
                    {
                        throw new Exception(ResManager.LoadKDString("报表与模板表页结构不匹配，不允许保存.", "002408030020631", SubSystemType.KDS));
                    }
                }
                else
                {
                    throw new Exception(ResManager.LoadKDString("报表所指定的模板不存在，不允许保存.", "002408030020632", SubSystemType.KDS));
                }
            }

            return true;
        }

        /// <summary>
        /// 新建报表
        /// </summary>
        protected virtual List<SqlObject> BuildSqlObjectsOfInsertReport(Context ctx, EKDReport report)
        {
            //报表表头
            StringBuilder sql = new StringBuilder();
            sql.AppendLine("Insert Into t_kds_Rpt(FRptID, FNumber,FName,FRptType,FRptStyleType,FCycleID,FDescription,FIsSample,FSampleID,FCreatorId,FCreateDate,");
            sql.AppendLine("FModifierId,FModifyDate,FDocumentStatus,FForbidStatus,FAcctSystemID,FOrgId,FProfitCenterId,FUseOrgId,FCreateOrgId,");
            sql.AppendLine("FEXTPROPERTY,FJSONCONTENT,FPREOPENTYPE,");
            sql.AppendLine("FCurrencyID,FCurrUnitID,FYear,FPeriod,FDay,FKeyword,FVerifyStatus,FVerifyResult,FPolicyId,FCreateStyle,FIsAutoCreate,FIsMain,FSourceId,FVersion,FRptStyle,FIsFillDimension,FRelateRptID,FIsAdjustBackup)");
            sql.AppendLine("Values(@frptid,@fnumber, @fname, @frpttype,@frptstyletype,@fcyclid,@fdescription,@fissample,@fsampleid,@fcreatorid,@fcreatedate,");
            sql.AppendLine("@fmodifierid, @fmodifydate,@fdocumentstatus,@fforbidstatus,@facctsystemid,@forgid,@fprofitcenterid,@fuseorgid,@fcreateorgid,");
            sql.AppendLine("@FEXTPROPERTY,@FJSONCONTENT,@FPREOPENTYPE,");
            sql.AppendLine("@fcurrencyid,@fcurrunitid,@fyear,@fperiod,@fday,@fkeyword,@fVerifyStatus,'0',@FPolicyId,@FCreateStyle,@FIsAutoCreate,@FIsMain,@FSourceId,@FVersion,@FRptStyle,@FIsFillDimension,@FRelateRptID,@FIsAdjustBackup)");

            // The ID is taken as text; when its string form is not 36 characters, a fresh GUID is
            // used for the header row only, without changing report.FRptID.
            string rid = report.FRptID.ToString();
            if (rid.Length != 36)
            {
                rid = Guid.NewGuid().ToString();
            }

            // One timestamp is read here and used for both create and modify dates. It can differ
            // from the FCreateDate and FModifyDate already set on the report object.
            DateTime dt = ServiceHelper.GetService<ITimeService>().GetSystemDateTime(ctx);

            // Boolean flags are stored as "1" or "0" strings, and FUseOrgId and FCreateOrgId both
            // take the report's FOrgId. FVerifyResult is written as the literal '0' in the SQL
            // text and has no parameter.
            List<SqlParam> paraList = new List<SqlParam>()
                {
                    new SqlParam("@frptid",Kingdee.BOS.KDDbType.String, rid),
                    new SqlParam("@fnumber",Kingdee.BOS.KDDbType.String, report.FNumber),
                    new SqlParam("@fname",Kingdee.BOS.KDDbType.String, report.FName),
                    new SqlParam("@frpttype", Kingdee.BOS.KDDbType.Int32, (int)report.FRptType),
                    new SqlParam("@frptstyletype", Kingdee.BOS.KDDbType.Int32, (int)report.FRptStyleType),
                    new SqlParam("@fcyclid", Kingdee.BOS.KDDbType.Int32, (int)report.FCycleID),
                    new SqlParam("@fdescription", Kingdee.BOS.KDDbType.String, report.FDescription??string.Empty),
                    new SqlParam("@fissample",Kingdee.BOS.KDDbType.String,report.FIsSample?"1":"0"),
                    new SqlParam("@fsampleid",Kingdee.BOS.KDDbType.String, report.FSampleID.ToString()),
                    new SqlParam("@fcreatorid", Kingdee.BOS.KDDbType.Int64,ctx.UserId),
                    new SqlParam("@fcreatedate",Kingdee.BOS.KDDbType.DateTime, dt),
                    new SqlParam("@fmodifierid",Kingdee.BOS.KDDbType.Int64, ctx.UserId),
                    new SqlParam("@fmodifydate",Kingdee.BOS.KDDbType.DateTime, dt),
                    new SqlParam("@fdocumentstatus",Kingdee.BOS.KDDbType.String, report.FDocumentStatus),
                    new SqlParam("@fforbidstatus",Kingdee.BOS.KDDbType.String, report.FForbidStatus),
                    new SqlParam("@facctsystemid", Kingdee.BOS.KDDbType.Int64,report.FAcctSystemId),
                    new SqlParam("@forgid",     Kingdee.BOS.KDDbType.Int64,report.FOrgId),
                    new SqlParam("@fprofitcenterid",Kingdee.BOS.KDDbType.Int64, report.FProfitCenterId),
                    new SqlParam("@fuseorgid",Kingdee.BOS.KDDbType.Int64,       report.FOrgId),
                    new SqlParam("@fcreateorgid",Kingdee.BOS.KDDbType.Int64,    report.FOrgId),
                    new SqlParam("@FEXTPROPERTY",Kingdee.BOS.KDDbType.Binary,     report.FExtProperty),
                    new SqlParam("@FJSONCONTENT",Kingdee.BOS.KDDbType.Binary,     report.FJsonContent),
                    new SqlParam("@FPREOPENTYPE",Kingdee.BOS.KDDbType.String,   Convert.ToString((int)report.FRptOpenType)),
                    new SqlParam("@fcurrencyid",Kingdee.BOS.KDDbType.Int64,     report.FCurrencyID),
                    new SqlParam("@fcurrunitid",Kingdee.BOS.KDDbType.Int64,     report.FCurrUnitID),
                    new SqlParam("@fyear", Kingdee.BOS.KDDbType.Int32,          report.FYear),
                    new SqlParam("@fperiod", Kingdee.BOS.KDDbType.Int32,        report.FPeriod),
                    new SqlParam("@fday", Kingdee.BOS.KDDbType.DateTime,            report.FDay),
                    new SqlParam("@fkeyword", Kingdee.BOS.KDDbType.String,      report.FKeyword),
                    new SqlParam("@fVerifyStatus", Kingdee.BOS.KDDbType.String, report.VerifyStatus?"1":"0"),
                    new SqlParam("@FPolicyId", Kingdee.BOS.KDDbType.Int64, report.FAcctPolicyId),
                    new SqlParam("@FCreateStyle", Kingdee.BOS.KDDbType.Int32,(int) report.FCreateStyle),
                    new SqlParam("@FIsAutoCreate",Kingdee.BOS.KDDbType.String, report.FIsAutoCreate?"1":"0"),
                    new SqlParam("@FIsMain",  Kingdee.BOS.KDDbType.String,      report.FIsMain?"1":"0"),
                    new SqlParam("@FSourceId",  Kingdee.BOS.KDDbType.String,    report.FSourceId),
                    new SqlParam("@FVersion",  Kingdee.BOS.KDDbType.String,     report.FVersion),
                    new SqlParam("@frptstyle",  Kingdee.BOS.KDDbType.Binary,   report.FRptStyle),
                    new SqlParam("@FIsFillDimension",  Kingdee.BOS.KDDbType.String,   report.IsFillDimensionData?"1":"0"),
                    new SqlParam("@FRelateRptID",  Kingdee.BOS.KDDbType.String,   report.FRelateRptID.ToString()),
                    new SqlParam("@FIsAdjustBackup",  Kingdee.BOS.KDDbType.String,  report.FIsAdjustBackup?"1":"0")
                };

            // The header insert is always first in the returned list, so any follow-up rows run
            // after it in the batch.
            List<SqlObject> sqls = new List<SqlObject>() { new SqlObject(sql.ToString(), paraList) };

            //汇总报表明细，增加保存明细报表范围数据
            if (report.FRptType == enuReportType.SummaryRptDetail)
            {
                //保存汇总报表明细范围
                var summarysqls = SummaryRptScopeAndOrgSQL(ctx, report);
                // Only detail reports of summary reports add their scope and organization rows to
                // the same batch, so those rows commit or roll back with the header.
                sqls.AddRange(summarysqls);
            }

            return sqls;
        }
        #endregion
    }
}
