/*
 * Fills each AutoDetail in a batch with what report generation needs: its sample report entity,
 * accounting policy, fiscal year and period, localized base-data rows and a default currency unit.
 * The loaders work by writing into the shared AutoDetail objects, so their order matters.
 * LoadYearAndPeriod reads SampleEntity and AcctPolicyId, so it only fills details that
 * LoadSampleEntity and LoadAcctPolicy have already filled. LoadBaseData looks up entities by
 * whatever ids are on the details at the time it runs, including AcctPolicyId. Most lookups are
 * batched into one query per kind, and the rows are then matched back to the details in memory.
 */
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Computing;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.KDSReportEntity.Entity;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Util;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using static Kingdee.BOS.App.KDSService.KDSAutoCreateReportService;

namespace Kingdee.BOS.App.KDSService
{
    /// <summary>
    /// 自动生成KDS业务底稿服务类
    /// </summary>
    public partial class KDSAutoCreateReportService : IKDSAutoCreateReportService, IComputeTaskExecutor
    {

        /// <summary>
        /// Loads sample report entities in up to two batches, split by KDSContext.IsFromCR, because
        /// the report service call takes a single KDSContext per request.
        /// </summary>
        private void LoadSampleEntity(Context originalContext, IList<AutoDetail> lstDetail)
        {
            // The service is created from the original context passed in, not from any per-detail
            // context.
            IKDSReportInfoService service = ServiceFactory.GetKDSReportInfoService(originalContext);

            // These are deferred LINQ queries, so each Count() and foreach below re-evaluates the
            // filter over lstDetail.
            var lstFrom = lstDetail.Where((detail) => { return !detail.KDSContext.IsFromCR; });
            var lstCR = lstDetail.Where((detail) => { return detail.KDSContext.IsFromCR; });

            if (lstFrom.Count() > 0)
            {
                // The HashSet removes duplicate ids, so a sample shared by many details is
                // requested only once.
                HashSet<Guid> lstSampleId = new HashSet<Guid>();
                foreach (AutoDetail detail in lstFrom)
                {
                    // The source sample replaces the detail's own sample only when a source id is
                    // set and IsUseSampleSource is true. In every other case SampleId is
                    // requested.
                    if (detail.SampleSourceId != Guid.Empty && detail.IsUseSampleSource)
                    {
                        lstSampleId.Add(detail.SampleSourceId);
                    }
                    else
                    {
                        lstSampleId.Add(detail.SampleId);
                    }
                }
                // The batch is fetched with the first detail's KDSContext, so all non-CR details
                // are treated as sharing that context.
                IList<EKDReport> lstSample = service.GetReportDetail(originalContext, lstFrom.First().KDSContext, lstSampleId.ToList(), true);

                // The full lstDetail is passed rather than the batch, so matching runs over every
                // detail. A detail that matches rows from both batches keeps the assignment from
                // the later CR batch.
                SetSampleEnitiesToDetails(lstSample, lstDetail);
            }

            if (lstCR.Count() > 0)
            {
                HashSet<Guid> lstSampleId = new HashSet<Guid>();
                foreach (AutoDetail detail in lstCR)
                {
                    if (detail.SampleSourceId != Guid.Empty && detail.IsUseSampleSource)
                    {
                        lstSampleId.Add(detail.SampleSourceId);
                    }
                    else
                    {
                        lstSampleId.Add(detail.SampleId);
                    }
                }
                // The CR batch is fetched with the first CR detail's KDSContext.
                IList<EKDReport> lstSample = service.GetReportDetail(originalContext, lstCR.First().KDSContext, lstSampleId.ToList(), true);

                SetSampleEnitiesToDetails(lstSample, lstDetail);
            }
        }

        /// <summary>
        /// Attaches a fetched sample to each detail whose SampleId matches it, or whose
        /// SampleSourceId matches it when IsUseSampleSource is set. A null or empty list leaves the
        /// details untouched.
        /// </summary>
        private void SetSampleEnitiesToDetails(IList<EKDReport> lstSample, IList<AutoDetail> data)
        {
            if (lstSample == null || lstSample.Count <= 0)
            {
                return;
            }

            // Only samples with FDocumentStatus "C" and FForbidStatus "A" can be assigned. A
            // detail whose only match fails this filter keeps its previous SampleEntity.
            lstSample = lstSample.Where(s => s.FDocumentStatus.EqualsIgnoreCase("C") && s.FForbidStatus.EqualsIgnoreCase("A")).ToList();

            #region 给对应取数规则赋值
            foreach (var detail in data)
            {
                foreach (EKDReport sample in lstSample)
                {
                    // The loop does not break, so when several samples match one detail the last
                    // one in the list wins. For example, with SampleId X and SampleSourceId Y both
                    // present, the later of X and Y is kept.
                    if (sample.FRptID == detail.SampleId || (sample.FRptID == detail.SampleSourceId && detail.IsUseSampleSource))
                    {
                        detail.SampleEntity = sample;

                        //字段信息里的创建方式表头优先级高于取数规则表头
                        detail.CreateStyle = sample.FCreateStyle;
                    }
                }
            }
            #endregion
        }

        /// <summary>
        /// Sets AcctPolicyId from the default policy of the accounting system entry that matches
        /// the detail's AcctSysId and AcctOrgId.
        /// </summary>
        private void LoadAcctBook(Context ctx, IList<AutoDetail> data)
        {
            // Details flagged IsAMBSample are excluded, so their policy is never set here.
            List<AutoDetail> noAcctBookDetails = data.Where((detail) => { return !detail.IsAMBSample; }).ToList();
            if (noAcctBookDetails.Count > 0)
            {
                #region 给对应主会计制单策略赋值

                // The whole table is read once and then searched in memory for each detail,
                // instead of querying once per detail.
                string sqlAccBook = "SELECT FDEFACCTPOLICY,FACCTSYSTEMID,FMAINORGID FROM T_ORG_ACCTSYSENTRY";
                DynamicObjectCollection lstAccBookEntity = DBUtils.ExecuteDynamicObject(ctx, sqlAccBook);
                foreach (AutoDetail noAcctBookDetail in noAcctBookDetails)
                {
                    // The first row matching both the accounting system and the main organization
                    // is used.
                    DynamicObject theAccBook = lstAccBookEntity.FirstOrDefault((d) =>
                    {
                        return Convert.ToInt64(d["FACCTSYSTEMID"]) == noAcctBookDetail.AcctSysId && Convert.ToInt64(d["FMAINORGID"]) == noAcctBookDetail.AcctOrgId;
                    });
                    // When no entry matches, AcctPolicyId keeps its current value.
                    if (theAccBook != null)
                    {
                        noAcctBookDetail.AcctPolicyId = Convert.ToInt64(theAccBook["FDEFACCTPOLICY"]);
                    }
                }
                #endregion
            }
        }

        /// <summary>
        /// Resolves AcctPolicyId by three routes: from an explicit account book, from the
        /// accounting system entry when there is neither a book nor a policy, and for CR details
        /// from the scope type of the distributed sample, with a fallback to the book.
        /// </summary>
        private void LoadAcctPolicy(Context ctx, IList<AutoDetail> data)
        {
            // Having a book (AcctBookId > 0) and having no book (AcctBookId == 0) are disjoint, so
            // a non-CR detail goes down at most one of the first two routes.
            var lstCommon_HaveAccBook = data.Where((detail) => { return !detail.KDSContext.IsFromCR && detail.AcctBookId > 0; });

            var lstCommon_NoAccBook = data.Where((detail) => { return !detail.KDSContext.IsFromCR && detail.AcctBookId == 0 && detail.AcctPolicyId == 0; });

            var lstCr_HaveScopeType = data.Where((detail) => { return detail.KDSContext.IsFromCR; });


            #region 给对应主会计制单策略赋值
            //boss传入指定制作核算账簿的情况
            if (lstCommon_HaveAccBook.Count() > 0)
            {
                // Example: books 5, 9 and 5 become {5, 9}, and the query's WHERE clause reads
                // "FBOOKID=5 OR FBOOKID=9".
                IEnumerable<long> lstBookId = lstCommon_HaveAccBook.Select((detail) => { return detail.AcctBookId; }).Distinct();
                string sql = $"SELECT FBOOKID,FACCTPOLICYID FROM T_BD_ACCOUNTBOOK WHERE {string.Join(" OR ", lstBookId.Select((id) => { return $"FBOOKID={id}"; }))}";
                var result = DBUtils.ExecuteEnumerable(ctx, sql);
                foreach (IDataRecord item in result)
                {
                    long theFBOOKID = DBReaderUtils.GetValue<long>(item, "FBOOKID");
                    // Each returned book row is applied to every detail in data with that book id,
                    // not only to the filtered ones. AMB samples and details that already have a
                    // policy are skipped.
                    foreach (AutoDetail detail in data)
                    {
                        if (detail.AcctBookId == theFBOOKID && detail.IsAMBSample == false && detail.AcctPolicyId == 0)
                        {
                            detail.AcctPolicyId = DBReaderUtils.GetValue<long>(item, "FACCTPOLICYID");
                        }
                    }
                }
            }

            //boss没有传入指定制作核算账簿，且末级为自由态的情况
            if (lstCommon_NoAccBook.Count() > 0)
            {
                // The query is materialized here, after the book route above has run, and the
                // result is handed to LoadAcctBook.
                LoadAcctBook(ctx, lstCommon_NoAccBook.ToList());
            }

            if (lstCr_HaveScopeType.Count() > 0)
            {
                #region 给对应取数规则赋值
                // Only distinct sample ids are queried. Each id is written into the SQL as a
                // quoted GUID string.
                IEnumerable<Guid> sampleIds = lstCr_HaveScopeType.Select((detail) => { return detail.SampleId; }).Distinct();
                string sql = $@"SELECT T0.FNEWSAMPLEID,T1.FACCTPOLICYID FROM T_CR_DISTRIBUTE T0
                            INNER JOIN T_CR_SCOPETYPE T1 ON T1.FID=T0.FSCOPETYPEID
                            WHERE {string.Join(" OR ", sampleIds.Select((id) => { return $"FNEWSAMPLEID='{id.ToString()}'"; }))} ";
                // Rows are keyed by the string form of FNEWSAMPLEID so they can be looked up with
                // SampleId.ToString(). ToDictionary throws if two rows share the same
                // FNEWSAMPLEID.
                var result = DBUtils.ExecuteDynamicObject(ctx, sql).ToDictionary((p) => { return ((object)p["FNEWSAMPLEID"]).ToString(); });

                DynamicObject theObj = null;
                // This loop walks every detail in data, not only the CR ones, and overwrites
                // AcctPolicyId wherever the detail's SampleId has a scope-type row.
                foreach (AutoDetail detail in data)
                {
                    // TryGetValue sets theObj to null on a miss, so a value from an earlier
                    // iteration never carries over.
                    result.TryGetValue(detail.SampleId.ToString(), out theObj);
                    if (!theObj.IsNullOrEmptyOrWhiteSpace())
                    {
                        detail.AcctPolicyId = Convert.ToInt64(theObj["FACCTPOLICYID"]);
                    }
                }

                // Details still without a policy fall back to the policy of their account book.
                var lstNoPolicy = data.Where((detail) => { return detail.AcctPolicyId == 0; });
                if (lstNoPolicy.Count() > 0)
                {
                    // The distinct book ids, which may include 0, are resolved in one call to a
                    // dictionary from book id to policy id.
                    Dictionary<long, long> dicBookPolicy = KDSCommonService.GetAcctPolicyByBook(ctx, lstNoPolicy.Select((detail) => { return detail.AcctBookId; }).Distinct().ToArray());
                    long policyId = 0;
                    foreach (AutoDetail detail in lstNoPolicy)
                    {
                        // Books missing from the result leave AcctPolicyId at 0.
                        if (dicBookPolicy.TryGetValue(detail.AcctBookId, out policyId))
                        {
                            detail.AcctPolicyId = policyId;
                        }
                    }
                }
                #endregion
            }
            #endregion
        }

        /// <summary>
        /// Computes Year and Period for each detail that has a sample entity. The result depends on
        /// the detail's policy, the sample's cycle and the report creation date.
        /// </summary>
        private void LoadYearAndPeriod(Context ctx, IList<AutoDetail> data)
        {
            // Details with no SampleEntity are skipped and keep their current Year and Period.
            var details = data.Where((W) => { return !W.SampleEntity.IsNullOrEmptyOrWhiteSpace(); });
            // The key joins the three inputs with underscores. For example, policy 100 and cycle 2
            // give "100_2_" followed by the short date string, so details sharing all three values
            // cause only one lookup.
            IEnumerable<string> lstMark = details.Select((detail) => { return $"{detail.AcctPolicyId}_{(int)detail.SampleEntity.FCycleID}_{detail.ReportCreateDate.ToShortDateString()}"; }).Distinct();

            // Without any keyed details there is nothing to compute, so the method returns before
            // creating the common service.
            if (lstMark.Count<string>() == 0)
            {
                return;
            }

            IDictionary<string, Tuple<int, int>> dicYearPeriod = new Dictionary<string, Tuple<int, int>>();
            KDSCommonService kdsCommonService = new KDSCommonService();
            foreach (var item in lstMark)
            {
                // The key is split back into policy, cycle and date. The cycle becomes an int and
                // the date is parsed from its short-date text with Convert.ToDateTime.
                string[] mark = item.Split(new char[] { '_' });
                dicYearPeriod.Add(item, kdsCommonService.GetYearPeriodByDate(ctx, Convert.ToInt64(mark[0]), Convert.ToInt32(mark[1]), Convert.ToDateTime(mark[2])));
            }

            foreach (AutoDetail detail in details)
            {
                string mark = $"{detail.AcctPolicyId}_{(int)detail.SampleEntity.FCycleID}_{detail.ReportCreateDate.ToShortDateString()}";
                // Each key was added above from the same details, so this lookup finds an entry.
                Tuple<int, int> yearPeriod = dicYearPeriod[mark];
                // A null result from GetYearPeriodByDate leaves Year and Period unchanged.
                if (yearPeriod != null)
                {
                    detail.Year = yearPeriod.Item1;
                    detail.Period = yearPeriod.Item2;
                }
            }
        }

        /// <summary>
        /// Loads the number and localized name of each accounting system, organization, profit
        /// center, policy, currency and account book referenced by the batch, then attaches the
        /// matching row to each detail.
        /// </summary>
        private void LoadBaseData(Context ctx, IList<AutoDetail> data)
        {
            // Distinct ids keep each lookup query to one row per referenced entity.
            long[] arrAcctSysId = data.Select((d) => { return d.AcctSysId; }).Distinct().ToArray();
            long[] arrAcctOrgId = data.Select((d) => { return d.AcctOrgId; }).Distinct().ToArray();
            long[] arrProfitCenterId = data.Select((d) => { return d.ProfitCenterId; }).Distinct().ToArray();
            long[] arrAcctPolicyId = data.Select((d) => { return d.AcctPolicyId; }).Distinct().ToArray();
            long[] arrCurrencyId = data.Select((d) => { return d.CurrencyId; }).Distinct().ToArray();

            long[] arrBookId = data.Select((d) => { return d.AcctBookId; }).Distinct().ToArray();

            StringBuilder strSql = new StringBuilder();
            List<SqlParam> lstSqlParam = new List<SqlParam>();

            // GetSqlWithCardinality builds a table expression over the @FID table-valued
            // parameter, so the ids go in as a udt_inttable parameter and the SQL text itself
            // holds no id values.
            string fromCode = StringUtils.GetSqlWithCardinality(arrAcctSysId.Length, "@FID", 1, true);
            strSql.Append(" SELECT A.FACCTSYSTEMID,A.FNumber,B.FName FROM T_ORG_ACCOUNTSYSTEM A ");
            // The LEFT JOIN on the user's LCID keeps rows that lack a translation, with FName
            // returned as null.
            strSql.Append(" LEFT JOIN T_ORG_ACCOUNTSYSTEM_L B ON A.FACCTSYSTEMID = B.FACCTSYSTEMID AND B.FLOCALEID = @FLOCALEID ");
            // The INNER JOIN with the id table keeps only the requested ids.
            strSql.Append(" INNER JOIN " + fromCode + " x on x.FID = A.FACCTSYSTEMID ");
            lstSqlParam.Add(new SqlParam("@FLOCALEID", KDDbType.Int64, ctx.UserLocale.LCID));
            lstSqlParam.Add(new SqlParam("@FID", KDDbType.udt_inttable, arrAcctSysId));
            DynamicObjectCollection acctSysObjCol = DBUtils.ExecuteDynamicObject(ctx, strSql.ToString(), null, null, CommandType.Text, lstSqlParam.ToArray());
            // The builder and parameter list are cleared so the next query can reuse them. The
            // same @FID and @FLOCALEID names are bound again for each query.
            strSql.Clear();
            lstSqlParam.Clear();


            fromCode = StringUtils.GetSqlWithCardinality(arrAcctOrgId.Length, "@FID", 1, true);
            strSql.Append(" SELECT A.FOrgID,A.FNumber,B.FName FROM T_ORG_Organizations A ");
            strSql.Append(" LEFT JOIN T_ORG_Organizations_L B ON A.FOrgID = B.FOrgID AND B.FLOCALEID = @FLOCALEID ");
            strSql.Append(" INNER JOIN " + fromCode + " x on x.FID = A.FOrgID ");
            lstSqlParam.Add(new SqlParam("@FLOCALEID", KDDbType.Int64, ctx.UserLocale.LCID));
            lstSqlParam.Add(new SqlParam("@FID", KDDbType.udt_inttable, arrAcctOrgId));
            DynamicObjectCollection orgObjCol = DBUtils.ExecuteDynamicObject(ctx, strSql.ToString(), null, null, CommandType.Text, lstSqlParam.ToArray());
            strSql.Clear();
            lstSqlParam.Clear();


            fromCode = StringUtils.GetSqlWithCardinality(arrProfitCenterId.Length, "@FID", 1, true);
            strSql.Append(" SELECT A.FProfitCenterId,A.FNumber,B.FName FROM T_BD_ProfitCenter A ");
            strSql.Append(" LEFT JOIN T_BD_ProfitCenter_L B ON A.FProfitCenterId = B.FProfitCenterId AND B.FLOCALEID = @FLOCALEID ");
            strSql.Append(" INNER JOIN " + fromCode + " x on x.FID = A.FProfitCenterId ");
            lstSqlParam.Add(new SqlParam("@FLOCALEID", KDDbType.Int64, ctx.UserLocale.LCID));
            lstSqlParam.Add(new SqlParam("@FID", KDDbType.udt_inttable, arrProfitCenterId));
            DynamicObjectCollection profitCenterObjCol = DBUtils.ExecuteDynamicObject(ctx, strSql.ToString(), null, null, CommandType.Text, lstSqlParam.ToArray());
            strSql.Clear();
            lstSqlParam.Clear();


            fromCode = StringUtils.GetSqlWithCardinality(arrAcctPolicyId.Length, "@FID", 1, true);
            strSql.Append(" SELECT A.FAcctPolicyId,A.FNumber,B.FName FROM T_FA_ACCTPOLICY A ");
            strSql.Append(" LEFT JOIN T_FA_ACCTPOLICY_L B ON A.FAcctPolicyId = B.FAcctPolicyId AND B.FLOCALEID = @FLOCALEID ");
            strSql.Append(" INNER JOIN " + fromCode + " x on x.FID = A.FAcctPolicyId ");
            lstSqlParam.Add(new SqlParam("@FLOCALEID", KDDbType.Int64, ctx.UserLocale.LCID));
            lstSqlParam.Add(new SqlParam("@FID", KDDbType.udt_inttable, arrAcctPolicyId));
            DynamicObjectCollection acctPolicyObjCol = DBUtils.ExecuteDynamicObject(ctx, strSql.ToString(), null, null, CommandType.Text, lstSqlParam.ToArray());
            strSql.Clear();
            lstSqlParam.Clear();


            fromCode = StringUtils.GetSqlWithCardinality(arrCurrencyId.Length, "@FID", 1, true);
            strSql.Append(" SELECT A.FCURRENCYID,A.FNumber,B.FName FROM T_BD_CURRENCY A ");
            strSql.Append(" LEFT JOIN T_BD_CURRENCY_L B ON A.FCURRENCYID = B.FCURRENCYID AND B.FLOCALEID = @FLOCALEID ");
            strSql.Append(" INNER JOIN " + fromCode + " x on x.FID = A.FCURRENCYID ");
            lstSqlParam.Add(new SqlParam("@FLOCALEID", KDDbType.Int64, ctx.UserLocale.LCID));
            lstSqlParam.Add(new SqlParam("@FID", KDDbType.udt_inttable, arrCurrencyId));
            DynamicObjectCollection currencyObjCol = DBUtils.ExecuteDynamicObject(ctx, strSql.ToString(), null, null, CommandType.Text, lstSqlParam.ToArray());
            strSql.Clear();
            lstSqlParam.Clear();

            fromCode = StringUtils.GetSqlWithCardinality(arrBookId.Length, "@FID", 1, true);
            strSql.Append(" SELECT A.FBOOKID,A.FNumber,B.FName FROM T_BD_ACCOUNTBOOK A ");
            strSql.Append(" LEFT JOIN T_BD_ACCOUNTBOOK_L B ON A.FBOOKID = B.FBOOKID AND B.FLOCALEID = @FLOCALEID ");
            strSql.Append(" INNER JOIN " + fromCode + " x on x.FID = A.FBOOKID ");
            lstSqlParam.Add(new SqlParam("@FLOCALEID", KDDbType.Int64, ctx.UserLocale.LCID));
            lstSqlParam.Add(new SqlParam("@FID", KDDbType.udt_inttable, arrBookId));

            DynamicObjectCollection bookObjCol = DBUtils.ExecuteDynamicObject(ctx, strSql.ToString(), null, null, CommandType.Text, lstSqlParam.ToArray());

            // Rows are matched to details in memory with nested loops, taking the first row whose
            // id equals the detail's field.
            foreach (AutoDetail detail in data)
            {
                // When no row matches, the corresponding entity property keeps its previous value.
                foreach (DynamicObject acctSysObj in acctSysObjCol)
                {
                    if (Convert.ToInt64(acctSysObj["FACCTSYSTEMID"]) == detail.AcctSysId)
                    {
                        detail.AcctSysEntity = acctSysObj;
                        break;
                    }
                }

                foreach (DynamicObject orgObj in orgObjCol)
                {
                    if (Convert.ToInt64(orgObj["FOrgID"]) == detail.AcctOrgId)
                    {
                        detail.AcctOrgEntity = orgObj;
                        break;
                    }
                }

                foreach (DynamicObject profitCenterObj in profitCenterObjCol)
                {
                    if (Convert.ToInt64(profitCenterObj["FProfitCenterId"]) == detail.ProfitCenterId)
                    {
                        detail.ProfitCenterEntity = profitCenterObj;
                        break;
                    }
                }

                foreach (DynamicObject acctPolicyObj in acctPolicyObjCol)
                {
                    if (Convert.ToInt64(acctPolicyObj["FAcctPolicyId"]) == detail.AcctPolicyId)
                    {
                        detail.AcctPolicyIdEntity = acctPolicyObj;
                        break;
                    }
                }

                foreach (DynamicObject currencyObj in currencyObjCol)
                {
                    if (Convert.ToInt64(currencyObj["FCURRENCYID"]) == detail.CurrencyId)
                    {
                        detail.CurrencyEntity = currencyObj;
                        break;
                    }
                }
                foreach (DynamicObject bookObj in bookObjCol)
                {
                    if (Convert.ToInt64(bookObj["FBOOKID"]) == detail.AcctBookId)
                    {
                        detail.AcctBookEntity = bookObj;
                        break;
                    }
                }
            }
        }
        /// <summary>
        /// Gives every detail the same CurrencyUnitId of 1, overwriting any existing value.
        /// </summary>
        private void LoadDefault(IList<AutoDetail> data)
        {
            foreach (AutoDetail detail in data)
            {
                detail.CurrencyUnitId = 1;
            }
        }
    }
}
