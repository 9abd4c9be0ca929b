/*
 * Loads report auto-create schemes from the database and turns them into in-memory detail objects
 * ready for report generation. LoadSchemes queries scheme header, entry and sample-report rows.
 * ConvertToObject maps each row to an AutoDetail with an execution time and a run context.
 * LoadSpread then fills in those details through a fixed sequence of loaders; among them,
 * LoadKDSContext assigns a shared KDSContext by report type and LoadSampleEnableDateTime resolves
 * each sample's enable date. The AutoDetail list is the shared state that every loader reads and
 * updates in place.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Kingdee.BOS.App.Core.Query;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Computing;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.KDSReportEntity.BusinessClass;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using enuReportType = Kingdee.BOS.KDSReportCommon.Enums.KDSEnums.enuReportType;
using KDSCreateStyle = Kingdee.BOS.KDSReportCommon.Enums.KDSEnums.KDSCreateStyle;

namespace Kingdee.BOS.App.KDSService
{
    public partial class KDSAutoCreateReportService : IKDSAutoCreateReportService, IComputeTaskExecutor
    {
        /// <summary>
        /// Returns one row per scheme entry that matches the requested schemes or entries. When
        /// nothing comes back, it records a message on operResult and still returns the empty
        /// result, so callers must handle having no rows.
        /// </summary>
        private IEnumerable<IDataRecord> LoadSchemes(Context ctx, IList<AutoCreateReportParameter> lstSchemeParam, IOperationResult operResult)
        {
            var schemeIds = lstSchemeParam.Select(p => p.SchemeId).Distinct().ToArray();
            // The query shape depends on profit-center mode. That variant starts from
            // T_AMB_PROFITCENTER, takes the profit center id and number from there, and fixes the
            // sample-source flag and scope columns to 0.
            var isAMBProfitCenter = IsAMBProfitCenter(ctx, schemeIds);
            string strSql = string.Empty;
            if (isAMBProfitCenter)
            {
                strSql = string.Format(
                    @"SELECT ACS.FID,ACS.FNUMBER,ACS_L.FNAME,ACS.FCREATORID,ACS.FMODIFIERID,ACS.FCONTAINUNPOSTVCH,ACS.FAUTOCHECKUP,ACS.FAUTOAUDIT,ACS.FDOCUMENTSTATUS,
                                ACS.FAUTOPRIORPERIODRPT,ACS.FREPLACE,ACS.FFREQUENCY,ACS.FDAY,ACS.FHOUR,ACS.FMINUTE,ACS.FSECOND,ACS.FCONTEXT,ACS.FCONTAINUNAUDIT,
                                ACSE.FENTRYID,ACSE.FSEQ,ACSE.FSAMPLEID,ACSE.FACCTSYSID,ACSE.FACCTORGID,ACSE.FREFRESHFLEX,
                                ACSE.FACCTBOOKID,ACSE.FCURRENCYID,ACSE.FISCFCURRENCY,ER.FPROFITCENTERID,TER.FNUMBER FPROFITNUMBER,ACSE.FACCTPOLICYID,ACSE.FADDITIONALREFRESH,
                                T.FSOURCEID AS FSAMPLESOURCEID,0 FUSESAMPLESOURCE,
                                0 AS FSCOPETYPEID,0 AS FSCOPEID,0 AS FCOMPANYID,T.FRPTTYPE
                            FROM T_AMB_PROFITCENTER ER
                            LEFT JOIN T_BD_PROFITCENTER TER ON TER.FPROFITCENTERID=ER.FPROFITCENTERID
                            LEFT JOIN T_KDS_AUTOCREATESCHEMEENTRY ACSE ON ER.FENTRYID=ACSE.FENTRYID
                            LEFT JOIN T_KDS_AUTOCREATESCHEME ACS ON ACS.FID=ACSE.FID
                            LEFT JOIN T_KDS_AUTOCREATESCHEME_L ACS_L ON ACS_L.FID=ACS.FID AND ACS_L.FLOCALEID={0}
                            INNER JOIN T_KDS_RPT T ON T.FRPTID=ACSE.FSAMPLEID ", ctx.UserLocale.LCID);
            }
            else
            {
                // The normal variant starts from the scheme header. FUSESAMPLESOURCE is 1 only
                // when the sample has FRPTSTYLETYPE 1 and its distribute row has FALLOWEDIT '0'. A
                // missing extension row yields 0 scope ids through ISNULL, and FPROFITNUMBER is a
                // single-space placeholder.
                strSql = string.Format(
                    @"SELECT ACS.FID,ACS.FNUMBER,ACS_L.FNAME,ACS.FCREATORID,ACS.FMODIFIERID,ACS.FCONTAINUNPOSTVCH,ACS.FAUTOCHECKUP,ACS.FAUTOAUDIT,ACS.FDOCUMENTSTATUS,
                        ACS.FAUTOPRIORPERIODRPT,ACS.FREPLACE,ACS.FFREQUENCY,ACS.FDAY,ACS.FHOUR,ACS.FMINUTE,ACS.FSECOND,ACS.FCONTEXT,ACS.FCONTAINUNAUDIT,
                        ACSE.FENTRYID,ACSE.FSEQ,ACSE.FSAMPLEID,ACSE.FACCTSYSID,ACSE.FACCTORGID,ACSE.FREFRESHFLEX,
                        ACSE.FACCTBOOKID,ACSE.FCURRENCYID,ACSE.FISCFCURRENCY,ACSE.FPROFITCENTERID,' ' FPROFITNUMBER,ACSE.FACCTPOLICYID,ACSE.FADDITIONALREFRESH,
                        T.FSOURCEID AS FSAMPLESOURCEID,CASE WHEN T.FRPTSTYLETYPE=1 AND DIS.FALLOWEDIT='0' THEN 1 ELSE 0 END FUSESAMPLESOURCE,
                        ISNULL(TE.FSCOPETYPEID,0) AS FSCOPETYPEID,ISNULL(TE.FSCOPEID,0) AS FSCOPEID,ISNULL(TE.FCOMPANYID,0) AS FCOMPANYID,T.FRPTTYPE
                    FROM T_KDS_AUTOCREATESCHEME ACS
                    LEFT JOIN T_KDS_AUTOCREATESCHEME_L ACS_L ON ACS_L.FID=ACS.FID AND ACS_L.FLOCALEID={0}
                    LEFT JOIN T_KDS_AUTOCREATESCHEMEENTRY ACSE ON ACSE.FID=ACS.FID
                    INNER JOIN T_KDS_RPT T ON T.FRPTID=ACSE.FSAMPLEID 
                    LEFT JOIN T_CR_RptExtension TE ON T.FRPTID=TE.FRPTID
                    LEFT JOIN T_CR_DISTRIBUTE DIS ON DIS.FNEWSAMPLEID=T.FRPTID", ctx.UserLocale.LCID);
            }
            // Parameters flagged IsCreateByEntry select a single entry by SchemeEntryId; all other
            // parameters select every entry of their scheme by SchemeId.
            IList<long> lstSchemeIds = lstSchemeParam.Where(p => !p.IsCreateByEntry).Select(p => p.SchemeId).ToList();
            IList<long> lstSchemeEntryIds = lstSchemeParam.Where(p => p.IsCreateByEntry).Select(p => p.SchemeEntryId).ToList();
            string strWhere = string.Empty;
            string strCondition;
            // The two conditions are OR-ed together. For example, schemes 10 and 11 plus entry 205
            // give "(ACS.FID IN (10,11)) OR (ACSE.FENTRYID IN (205))". The ids are longs and are
            // written directly into the SQL text.
            if (lstSchemeIds.Count > 0)
            {
                strCondition = string.Format(@"ACS.FID IN ({0})", string.Join(",", lstSchemeIds));
                strWhere = ObjectUtils.IsNullOrEmptyOrWhiteSpace(strWhere) ? strCondition : string.Format("({0}) OR ({1})", strWhere, strCondition);
            }
            if (lstSchemeEntryIds.Count > 0)
            {
                strCondition = string.Format(@"ACSE.FENTRYID IN ({0})", string.Join(",", lstSchemeEntryIds));
                strWhere = ObjectUtils.IsNullOrEmptyOrWhiteSpace(strWhere) ? strCondition : string.Format("({0}) OR ({1})", strWhere, strCondition);
            }
            strSql = string.Format(@"{0} WHERE ({1})", strSql, strWhere);
            // In both variants the INNER JOIN to T_KDS_RPT drops entries whose sample report row
            // is absent, and the name column comes from the user's locale only.
            IEnumerable<IDataRecord> ret = DBUtils.ExecuteEnumerable(ctx, strSql, CommandType.Text);
            if (ret.Count() == 0)
            {
                AddOperationResult(operResult, ResManager.LoadKDString("报表自动生成方案", "002408030024229", Kingdee.BOS.Resource.SubSystemType.KDS),
                    ResManager.LoadKDString("当前语言环境下不存在合法的报表自动生成方案", "002408030024230", Kingdee.BOS.Resource.SubSystemType.KDS));
            }
            return ret;
        }

        /// <summary>
        /// Maps each row to its own AutoDetail without merging rows. A scheme with three entries
        /// therefore yields three details that repeat the same scheme-level fields.
        /// </summary>
        private IList<AutoDetail> ConvertToObject(Context originalContext, IList<AutoCreateReportParameter> lstSchemeParam, IEnumerable<IDataRecord> data, bool isManul)
        {
            IList<AutoDetail> detail = new List<AutoDetail>();
            ITimeService timeService = ServiceFactory.GetTimeService(originalContext);
            // The system time is read once, so every detail without a matching parameter gets the
            // same fallback creation time.
            DateTime now = timeService.GetSystemDateTime(originalContext);

            // Caches run contexts by scheme id. The serialized context is deserialized only once
            // per scheme, and all entries of that scheme share the same Context instance.
            Dictionary<long, Context> context = new Dictionary<long, Context>();
            foreach (IDataRecord reader in data)
            {
                AutoDetail item = new AutoDetail();
                long schemeId = DBReaderUtils.GetValue<long>(reader, "FID");
                item.SchemeId = schemeId;
                item.SchemeNumber = DBReaderUtils.GetValue<string>(reader, "FNUMBER");
                item.SchemeName = DBReaderUtils.GetValue<string>(reader, "FNAME");
                item.EntryId = DBReaderUtils.GetValue<long>(reader, "FENTRYID");
                item.EntrySeq = DBReaderUtils.GetValue<int>(reader, "FSEQ");
                item.IncludeNotPostVch = DBReaderUtils.GetValue<bool>(reader, "FCONTAINUNPOSTVCH");
                item.AutoCheckUp = DBReaderUtils.GetValue<bool>(reader, "FAUTOCHECKUP");
                item.AutoAudit = DBReaderUtils.GetValue<bool>(reader, "FAUTOAUDIT");
                item.AutoPriorperiod = DBReaderUtils.GetValue<bool>(reader, "FAUTOPRIORPERIODRPT");
                item.Replace = DBReaderUtils.GetValue<bool>(reader, "FREPLACE");
                item.SampleId = DBReaderUtils.GetValue<Guid>(reader, "FSAMPLEID");
                string sampleSourceId = DBReaderUtils.GetValue<string>(reader, "FSAMPLESOURCEID");
                // A blank source id gets a fresh random Guid, so that detail's sample source
                // matches no other.
                if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(sampleSourceId))
                {
                    item.SampleSourceId = Guid.NewGuid();
                }
                else
                {
                    item.SampleSourceId = new Guid(sampleSourceId);
                }
                item.IsUseSampleSource = DBReaderUtils.GetValue<bool>(reader, "FUSESAMPLESOURCE");
                item.ReportType = (enuReportType)DBReaderUtils.GetValue<int>(reader, "FRPTTYPE");
                item.AcctSysId = DBReaderUtils.GetValue<long>(reader, "FACCTSYSID");
                item.AcctOrgId = DBReaderUtils.GetValue<long>(reader, "FACCTORGID");
                item.AcctBookId = DBReaderUtils.GetValue<long>(reader, "FACCTBOOKID");
                item.CurrencyId = DBReaderUtils.GetValue<long>(reader, "FCURRENCYID");
                // The last modifier takes precedence over the creator. For example, FMODIFIERID 0
                // and FCREATORID 100 give a report creator of 100.
                item.ReportCreatorId = DBReaderUtils.GetValue<long>(reader, "FMODIFIERID") > 0 ? DBReaderUtils.GetValue<long>(reader, "FMODIFIERID") : DBReaderUtils.GetValue<long>(reader, "FCREATORID");
                item.Frequency = DBReaderUtils.GetValue<int>(reader, "FFREQUENCY");
                item.ReCalculationDay = DBReaderUtils.GetValue<int>(reader, "FDAY");
                item.ReCalculationHour = DBReaderUtils.GetValue<int>(reader, "FHOUR");
                item.ReCalulationMinute = DBReaderUtils.GetValue<int>(reader, "FMINUTE");
                item.ReCalulationSecond = DBReaderUtils.GetValue<int>(reader, "FSECOND");
                // This flag is read as a char and counts as true only when it equals '1'.
                item.IsCFCurrency = DBReaderUtils.GetValue<char>(reader, "FIsCFCurrency") == '1';
                item.ProfitCenterId = DBReaderUtils.GetValue<long>(reader, "FProfitCenterID");
                // Read through the indexer rather than DBReaderUtils. A DBNull value, such as a
                // profit center with no matching number row, becomes an empty string.
                item.ProfitCenterNumber = reader["FPROFITNUMBER"] as string ?? "";
                item.AcctPolicyId = DBReaderUtils.GetValue<long>(reader, "FAcctPolicyId");
                item.ScopeTypeId = DBReaderUtils.GetValue<long>(reader, "FSCOPETYPEID");
                item.ScopeId = DBReaderUtils.GetValue<long>(reader, "FSCOPEID");
                item.DocumentStatus = DBReaderUtils.GetValue<string>(reader, FDOCUMENTSTATUS);
                item.IncludeNotAudit = DBReaderUtils.GetValue<bool>(reader, "FCONTAINUNAUDIT");
                item.IsRefreshFlex = DBReaderUtils.GetValue<bool>(reader, "FREFRESHFLEX");
                item.AdditionalRefresh = DBReaderUtils.GetValue<bool>(reader, "FADDITIONALREFRESH");
                item.ReportCreateDate = this.GetExecuteDateTime(originalContext, lstSchemeParam, item.SchemeId, item.EntryId, isManul, now);
                // Manual runs execute under the caller's context; scheduled runs use the context
                // stored with the scheme.
                if (isManul)
                {
                    item.Context = originalContext;
                }
                else
                {
                    Context ctx;
                    if (context.TryGetValue(schemeId, out ctx))
                    {
                        item.Context = ctx;
                    }
                    else
                    {
                        // The stored context is deserialized from FCONTEXT, and its DBId is
                        // replaced with the current database id. Every detail of this scheme then
                        // runs against the database the service is working on.
                        ctx = (Context)ObjectUtils.GetObject(DBReaderUtils.GetValue<byte[]>(reader, "FCONTEXT"));
                        ctx.DBId = originalContext.DBId;
                        item.Context = ctx;
                        context[schemeId] = ctx;
                    }
                }
                detail.Add(item);
            }
            return detail;
        }
        /// <summary>
        /// Returns the execution time requested for a detail. Manual runs match the parameter by
        /// SchemeId and scheduled runs match by SchemeEntryId; with no match, it returns now.
        /// SingleOrDefault throws if two parameters carry the id being matched.
        /// </summary>
        private DateTime GetExecuteDateTime(Context ctx, IList<AutoCreateReportParameter> lstSchemeParam, long schemeId, long entryId, bool isManul, DateTime now)
        {
            if (isManul)
            {
                AutoCreateReportParameter param = lstSchemeParam.SingleOrDefault(s => s.SchemeId == schemeId);
                if (param != null)
                {
                    return param.ExecuteTime;
                }
            }
            else
            {
                AutoCreateReportParameter param = lstSchemeParam.SingleOrDefault(s => s.SchemeEntryId == entryId);
                if (param != null)
                {
                    return param.ExecuteTime;
                }
            }
            return now;
        }
        /// <summary>
        /// The loaders run in this order on the same list. LoadSampleEnableDateTime reads
        /// SampleEntity and CreateStyle, so it must come after the steps that fill those in.
        /// </summary>
        private void LoadSpread(Context originalContext, IList<AutoDetail> data)
        {
            LoadKDSContext(originalContext, data);
            LoadSampleEntity(originalContext, data);
            LoadAcctPolicy(originalContext, data);
            LoadYearAndPeriod(originalContext, data);
            LoadBaseData(originalContext, data);
            LoadDefault(data);
            LoadSampleEnableDateTime(originalContext, data);
        }

        /// <summary>
        /// Returns (scheme id, sample id, effective date text) for each sample whose source report
        /// has a distribute row, for the same organization, with a scope type that has an effective
        /// date.
        /// </summary>
        private List<Tuple<long, Guid, string>> GetEnableDateTime(List<Tuple<long, Guid>> lstSampleIds, string strFormId, Context ctx)
        {
            List<Tuple<long, Guid, string>> lstDate = new List<Tuple<long, Guid, string>>();

            // Sample ids are deduplicated and passed as a varchar table parameter that the query
            // joins. They are not written into the SQL text.
            string[] sampleIds = lstSampleIds.Select(p => p.Item2.ToString()).Distinct().ToArray();
            string param = StringUtils.GetSqlWithCardinality(sampleIds.Length, "@FID", 2, true);
            string sql = @"select distinct b.FRptID,c.FEFFECTIVEDATE
 from V_CR_Rpt a 
inner join T_CR_Distribute b
on a.FSOURCEID=b.FRPTID AND a.FORGID=b.FORGID
inner join t_CR_ScopeType c
on b.FSCOPETYPEID=c.FID 
inner join " + param + " d on a.FRptId=d.FID ";

            using (IDataReader reader = DBUtils.ExecuteReader(ctx, sql, new SqlParam("@FID", KDDbType.udt_varchartable, sampleIds)))
            {
                while (reader.Read())
                {
                    Guid rptId = DBReaderUtils.GetValue<Guid>(reader, "FRptID");
                    DateTime? enableDate = DBReaderUtils.GetValue<DateTime?>(reader, "FEFFECTIVEDATE");
                    // Rows whose scope type has no effective date are skipped, so those samples
                    // get no entry here.
                    if (enableDate.HasValue)
                    {
                        // Each returned row is credited to the first tuple carrying that sample
                        // id. The date is stored as text via ToString, so its format follows the
                        // current culture.
                        var tmp = lstSampleIds.Where(p => p.Item2.Equals(rptId)).FirstOrDefault();
                        if (tmp != null)
                        {
                            lstDate.Add(new Tuple<long, Guid, string>(tmp.Item1, tmp.Item2, enableDate.ToString()));
                        }
                    }
                }
            }
            return lstDate;
        }

        /// <summary>
        /// Sets SampleEnableDateTime on each detail. K3Cloud details use their account book's start
        /// year and period, and ShangKai details use their sample's scope-type effective date.
        /// </summary>
        private void LoadSampleEnableDateTime(Context ctx, IList<AutoDetail> data)
        {
            List<long> lstAcctbookIds = new List<long>();
            List<Tuple<long, enuReportType, Guid>> lstKdsRpt = new List<Tuple<long, enuReportType, Guid>>();
            foreach (KDSAutoCreateReportService.AutoDetail item in data)
            {
                if (item.CreateStyle == KDSCreateStyle.K3Cloud)
                {
                    lstAcctbookIds.Add(item.AcctBookId);
                }
                else if (item.CreateStyle == KDSCreateStyle.ShangKai)
                {
                    // Reads SampleEntity.FRptType, so SampleEntity must already be set on every
                    // ShangKai detail.
                    lstKdsRpt.Add(new Tuple<long, enuReportType, Guid>(item.SchemeId, item.SampleEntity.FRptType, item.SampleId));
                }
            }
            // 获取账套的启用时间
            DynamicObjectCollection objs = null;
            // The account book query runs only when at least one K3Cloud detail exists; otherwise
            // objs stays null and the book fallback below is skipped.
            if (lstAcctbookIds.Count() > 0)
            {
                string strWhere = string.Format(@" FBOOKID IN ({0}) ", string.Join(",", lstAcctbookIds));
                var bookParam = new QueryBuilderParemeter
                {
                    FormId = "BD_AccountBook",
                    SelectItems = SelectorItemInfo.CreateItems(@" FBOOKID,FSTARTYEAR,FSTARTPERIOD "),
                    FilterClauseWihtKey = strWhere
                };
                var query = new QueryService();
                objs = query.GetDynamicObjectCollection(ctx, bookParam);
            }
            // 获取报表的启用时间

            var lstParam = new List<Tuple<long, Guid>>();
            var lstElimination = new List<Tuple<long, Guid>>();
            // Only capsule reports and elimination plans get an effective-date lookup. Other
            // ShangKai report types fall through to the account book check.
            foreach (var kdsRpt in lstKdsRpt)
            {
                if (kdsRpt.Item2 == enuReportType.CapsuleReport)
                {
                    lstParam.Add(new Tuple<long, Guid>(kdsRpt.Item1, kdsRpt.Item3));
                }
                else if (kdsRpt.Item2 == enuReportType.EliminationPlan)
                {
                    lstElimination.Add(new Tuple<long, Guid>(kdsRpt.Item1, kdsRpt.Item3));
                }
            }
            var lstDateTime = new List<Tuple<long, Guid, String>>();
            var lstElimateDateTime = new List<Tuple<long, Guid, String>>();
            if (lstParam.Count() > 0)
            {
                lstDateTime = GetEnableDateTime(lstParam, "CR_SingleRptSample", ctx);
            }
            if (lstElimination.Count() > 0)
            {
                lstElimateDateTime = GetEnableDateTime(lstElimination, "CR_EliminationSample", ctx);
            }
            // Resolution order for each detail: capsule-sample date, then elimination-sample date,
            // then the matching account book's start. A detail matching none of these keeps its
            // previous SampleEnableDateTime.
            foreach (var autoDetail in data)
            {
                bool exist = false;
                foreach (var item in lstDateTime)
                {
                    // Matching needs both SchemeId and SampleId, because the lookup lists are
                    // keyed by the scheme that referenced the sample.
                    if (autoDetail.SchemeId == item.Item1 && autoDetail.SampleId == item.Item2)
                    {
                        autoDetail.SampleEnableDateTime = item.Item3;
                        exist = true;
                        break;
                    }
                }
                if (!exist)
                {
                    foreach (var item in lstElimateDateTime)
                    {
                        if (autoDetail.SchemeId == item.Item1 && autoDetail.SampleId == item.Item2)
                        {
                            autoDetail.SampleEnableDateTime = item.Item3;
                            exist = true;
                            break;
                        }
                    }
                    if (!exist && objs != null && objs.Count > 0)
                    {
                        foreach (var item in objs)
                        {
                            if (autoDetail.AcctBookId == Convert.ToInt64(item["FBOOKID"]))
                            {
                                // The account book start is written as "year-period"; for example,
                                // year 2021 and period 3 give "2021-3".
                                autoDetail.SampleEnableDateTime = String.Format("{0}-{1}", Convert.ToString(item["FSTARTYEAR"]), Convert.ToString(item["FSTARTPERIOD"]));
                                break;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Creates one KDSContext per subsystem and shares it by reference among all details in
        /// that group. A change made through one detail's KDSContext is seen by the others.
        /// </summary>
        private void LoadKDSContext(Context ctx, IList<AutoDetail> lstDetail)
        {
            var k3Context = new KDSContext { SubSystemName = "KDS" };
            var kdsContext = new KDSContext { SubSystemName = "CR" };
            foreach (var item in lstDetail)
            {
                switch (item.ReportType)
                {
                    // Capsule reports and elimination plans get the "CR" context; every other
                    // report type gets the "KDS" context.
                    case enuReportType.CapsuleReport:
                    case enuReportType.EliminationPlan:
                        item.KDSContext = kdsContext;
                        break;
                    default:
                        item.KDSContext = k3Context;
                        break;
                }

                // Marks AMB details, so later steps can tell them apart without checking
                // ReportType again.
                item.IsAMBSample = item.ReportType == enuReportType.AMB;
            }
        }
    }
}
