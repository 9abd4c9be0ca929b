/*
 * Calculates KPI values for every parameter scheme and stores one value per scheme, KPI, year and
 * month, then reads them back as dashboard items. AutoCalculate loads each scheme's expression and
 * fills its constant arguments with scheme parameter values or the run time through
 * initExpression. It passes all expressions to the calculation service, keyed "schemeID_KPIID",
 * and QueryAndCoverSave either updates the stored rows for that year and month or creates new
 * ones. GetKPITop and GetKPIOrg can recalculate first, then resolve the month to show, and
 * GetTopKPIValue folds the rows into one item per KPI. GetAcctCheckOutDate reports the current
 * periods of account books.
 */
using System;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.KDSReportEntity.Entity;
using Kingdee.BOS.KDSReportEntity.Model;
using Kingdee.BOS.KDSReportEntity.Expressions;
using Kingdee.BOS.Core.SqlBuilder;
using System.Data;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.KDSReportCommon;
using Kingdee.BOS.Util;
using System.Text;
namespace Kingdee.BOS.App.KDSService
{
    [HotUpdate]
    public class KDSKPICalculateService : IKDSKPICalculateService
    {
        //重载方法，供后台计划定时自动计算
        public IOperationResult AutoCalculate(Context ctx)
        {
            // The server's system time is used so that the stored year and period agree with the
            // time GetSchemeValue and getQueryTime read.
            DateTime excuteTime = ServiceHelper.GetService<ITimeService>().GetSystemDateTime(ctx);
            return AutoCalculate(ctx, excuteTime);
        }
        /// <summary>
        /// The "schemeID_KPIID" key format is shared with QueryAndCoverSave, which splits keys on
        /// '_' and parses the first part as a number. IsSuccess is set to true whenever no
        /// exception escapes, whatever the calculation returned.
        /// </summary>
        public IOperationResult AutoCalculate(Context ctx, DateTime excuteTime)
        {

            IOperationResult result = new OperationResult();
            Dictionary<string, BaseExpression> expDic = new Dictionary<string, BaseExpression>();
            foreach (IDataRecord rd in GetAllExpression(ctx))
            {
                // Dictionary.Add throws on a duplicate key, so two rows with the same scheme ID
                // and KPI would stop the whole run. Example: FID 1001 and FKPINAME 7 give the key
                // "1001_7". initExpression receives excuteTime so that year and month arguments
                // match the period the results are saved under.
                expDic.Add(rd["FID"].ToString()+"_"+rd["FKPINAME"].ToString(), this.initExpression(ctx, Convert.ToInt64(rd["FID"]), rd["FEXPRESS"].ToString(), excuteTime).ParsedExpression);
            }
            KDSCaculateService.KDSCaculateService cs = new KDSCaculateService.KDSCaculateService();
            // QueryAndCoverSave expects the keys of the returned dictionary in the same
            // schemeID_KPIID form as expDic.
            IDictionary<string, object> valueResult = cs.CalculateExpressions(GetCalculateAppContext(ctx), expDic, null, null, null, false);
       
                //将计算结果插入数据库
                if (valueResult.Count > 0)
                {
                    // When nothing was calculated this is skipped, so no metadata is loaded and
                    // nothing is saved. Passing excuteTime keeps the saved year and period equal
                    // to the ones used inside the expressions.
                    QueryAndCoverSave(ctx, valueResult,excuteTime);
            
                }
            result.IsSuccess = true;
            return result;
        }
        /// <summary>
        /// TOP is the number of rows the subquery keeps per KPI. With recaculate set, every scheme
        /// is recalculated at the current system time before reading. queryType 1 reads the current
        /// month, 2 the previous month, and any other value keeps the caller's queryTime.
        /// </summary>
        public List<KPIHtml5Item> GetKPITop(Context ctx, List<int> KPIID, int TOP, long acctSystemID, bool recaculate,int queryType,DateTime queryTime)
        {
            List<KPIHtml5Item> result = new List<KPIHtml5Item>();
            if (recaculate)
            {
                this.AutoCalculate(ctx);
            }
            // Only the Year and Month of the resolved time are used afterwards.
            queryTime =getQueryTime(ctx, queryType, queryTime);

            result = this.GetTopKPIValue(ctx, TOP,queryTime, acctSystemID,KPIID);
            return result;
        }

        /// <summary>
        /// AddMonths crosses year boundaries, so queryType 2 in January gives December of the
        /// previous year.
        /// </summary>
        private DateTime getQueryTime(Context ctx, int queryType, DateTime queryTime)
        {
            DateTime sysTime =ServiceHelper.GetService<ITimeService>().GetSystemDateTime(ctx);
            switch (queryType)
            {
                case 1:
                    queryTime = sysTime;
                    break;
                case 2:
                    queryTime = sysTime.AddMonths(-1);
                    break;
                default:
                    break;
            }
            return queryTime;
        }

        /// <summary>
        /// Returns an empty item for a null or empty book list. CheckOutItems holds the name and
        /// current period of each requested book with FINITIALSTATUS 1. CurrentYear and
        /// CurrentPeriod come from the first book in the list only.
        /// </summary>
        public AcctCheckOutHtml5Item GetAcctCheckOutDate(Context ctx, List<long> acctBookID, long calendarID)
        {
            AcctCheckOutHtml5Item result = new AcctCheckOutHtml5Item();
            if (acctBookID == null || acctBookID.Count == 0)
            {
                return result;
            }
            result.CheckOutItems = GetPrePeriod(ctx, acctBookID).ToList();
            //取当前账簿期间
            AcctCheckOutHtml5Item.AcctBookCheckOutItem curritem = GetCurrentBookPeriod(ctx, acctBookID);
            DateTime sysTime = ServiceHelper.GetService<ITimeService>().GetSystemDateTime(ctx);
            // Used when GetCurrentBookPeriod finds no row for the first book ID; the system month
            // and year then stand in.
            curritem = curritem ?? new AcctCheckOutHtml5Item.AcctBookCheckOutItem()
            {
                Period = sysTime.Month,
                Year = sysTime.Year
            };
            result.CurrentYear = curritem.Year;
            result.CurrentPeriod = curritem.Period;
            return result;
        }
        /// <summary>
        /// Same flow as GetKPITop, but it keeps up to three rows per KPI and limits the subquery to
        /// the given organizations. A null or empty orgID list applies no organization filter.
        /// </summary>
        public List<KPIHtml5Item> GetKPIOrg(Context ctx, List<int> KPIID, List<long> orgID, long acctSystemID, bool recaculate,int queryType, DateTime queryTime)
        {
            List<KPIHtml5Item> result = new List<KPIHtml5Item>();
            if (recaculate)
            {
                this.AutoCalculate(ctx);
            }
            queryTime = getQueryTime(ctx, queryType, queryTime);
            result = this.GetTopKPIValue(ctx, 3, queryTime, acctSystemID, KPIID, orgID);
           
            return result;
        }
        /// <summary>
        /// One SQL statement is built with optional filters: acctSystemID 0 and null or empty KPIID
        /// and orgID lists leave out their conditions. Rows are folded into one KPIHtml5Item per
        /// KPI, with values keyed by organization name.
        /// </summary>
        private List<KPIHtml5Item> GetTopKPIValue(Context ctx, int top, DateTime queryTime, long acctSystemID=0, List<int> KPIID=null, List<long> orgID=null)
        {
            List<KPIHtml5Item> result = new List<KPIHtml5Item>();
            StringBuilder strSql = new StringBuilder();
            strSql.Append(" select T.FKPIID,kpil.FNAME as KPINAME,t.FACCTSYSTEMID,accl.FNAME as ACCNAME,T.FID,T.FVALUE,SCH.FORGID,orgl.FNAME as ORGNAME,T.FYEAR,T.FPERIOD,sch.fid as Schemeid");
            strSql.Append(" FROM T_KPI_KPICALCULATEVALUELIST T ");
            strSql.Append(" inner join T_KDS_KPIPARAMSCHEME sch on t.fkpischemeid=sch.fid ");
            strSql.Append(string.Format(" inner join T_KDS_KPIDEFINITION_L kpil on T.FKPIID=kpil.fid and kpil.flocaleid={0} ", ctx.UserLocale.LCID));
            strSql.Append(string.Format(" inner join T_ORG_ACCOUNTSYSTEM_L accl on t.facctsystemid=accl.facctsystemid and accl.flocaleid={0} ", ctx.UserLocale.LCID));
            strSql.Append(string.Format(" inner join T_ORG_ORGANIZATIONS_L orgl on SCH.forgid=orgl.forgid and orgl.flocaleid={0} ", ctx.UserLocale.LCID));
            // The correlated subquery keeps, for each KPI, the TOP rows ordered by newest modify
            // date and then by largest value. The org, account-system and year/period filters go
            // inside it, so the limit is applied to the rows of that month only.
            strSql.Append(string.Format(" WHERE T.FID IN (SELECT TOP {0} a.FID ", top));
            strSql.Append(" FROM T_KPI_KPICalculateValueList a ");
            strSql.Append(" INNER JOIN T_KDS_KPIPARAMSCHEME  b ");
            strSql.Append(" on a.fkpischemeid=b.fid ");
            strSql.Append(" WHERE a.FKPIID = T.FKPIID ");
            if (orgID != null && orgID.Count > 0)
            {
                strSql.Append(string.Format(" and b.FORGID in ({0}) ", string.Join(",", orgID)));
            }
            if (acctSystemID != 0)
            {
                strSql.Append(string.Format(" and a.facctsystemid={0} ", acctSystemID));
            }
            // Only the year and month of queryTime select the stored period; the day and time of
            // day play no part.
            strSql.Append(string.Format(" and a.FYEAR={0} and a.FPERIOD={1} ", queryTime.Year,queryTime.Month));
            strSql.Append(" ORDER BY a.FMODIFYDATE DESC, a.FVALUE DESC) ");
            // This KPI filter is outside the subquery, so it limits the outer rows and not the
            // per-KPI ranking.
            if (KPIID != null && KPIID.Count>0)
            {
                strSql.Append(string.Format(" and T.FKPIID in ({0}) ", string.Join(",", KPIID)));
            }
            // Each row either adds an organization to an existing KPI item or starts a new one.
            // Rounding to the scheme's amount digits happens only when an item is created; values
            // added for later organizations are converted to float as read.
            foreach (IDataRecord dr in DBUtils.ExecuteEnumerable(ctx, strSql.ToString(), CommandType.Text,new SqlParam[0]))
            {
                // Items are matched by KPI ID alone, so rows from different account systems for
                // one KPI share an item, which keeps the account system of its first row.
                List<KPIHtml5Item> drResult = result.Where(t => t.KPIID == (Convert.ToInt64(dr["FKPIID"]))).ToList();
                if (drResult.Count > 0)
                {
                    //已存在，再添加值
                    if (!drResult.First().KPIValues.ContainsKey(dr["orgname"].ToString()))
                    {
                        drResult.First().KPIValues.Add(dr["orgname"].ToString(),Convert.ToSingle(dr["FVALUE"]));
                        drResult.First().OrgIDs.Add(Convert.ToInt64(dr["FORGID"]));
                    }
                    else
                    {
                        // A later row with the same organization name replaces the stored value,
                        // and OrgIDs is left unchanged in that case.
                        drResult.First().KPIValues[dr["orgname"].ToString()]=Convert.ToSingle(dr["FVALUE"]);
                    }
                }
                else
                {
                    // Amount and KPIType each run their own queries, so one pair of extra queries
                    // is made per distinct KPI.
                    result.Add(new KPIHtml5Item()
                    {
                        KPIID = Convert.ToInt64(dr["FKPIID"]),
                        KPIValues = new Dictionary<string, float>() { { dr["orgname"].ToString(),(float)MathUtil.Round(Convert.ToSingle(dr["FVALUE"]),GetAmountDigits(ctx,Convert.ToInt64(dr["Schemeid"])))} },
                        OrgIDs = new List<long>() { Convert.ToInt64(dr["FORGID"])},
                        KPIName = dr["KPINAME"].ToString(),
                        AcctSystemID = Convert.ToInt64(dr["FACCTSYSTEMID"]),
                        AcctSystemName = dr["accname"].ToString(),
                        Amount = GetKPIAmount(ctx, Convert.ToInt64(dr["FKPIID"]), Convert.ToInt32(dr["FYEAR"]), Convert.ToInt32(dr["FPERIOD"]), Convert.ToInt64(dr["FACCTSYSTEMID"])),
                        KPIType = GetKPIType(ctx, Convert.ToInt64(dr["FKPIID"]))

                    });
                }
            }

            return result;
        }
        /// <summary>
        /// Returns the amount digits of the scheme's currency. The value of scheme parameter 21 is
        /// looked up as a currency number first. If no currency matches, ExecuteScalar returns its
        /// -1 default and the currency of the account book matched against parameter 18's value is
        /// tried. If both fail, 2 is returned.
        /// </summary>
        private int GetAmountDigits(Context ctx, long schemeID)
        {
            string currcuryNumber = GetSchemeValue(ctx, schemeID, 21);
            string sql = " select FAMOUNTDIGITS from T_BD_CURRENCY where FNUMBER=@FNUMBER";
            // A null or whitespace currency number is sent as an empty string rather than as null.
            int result = DBUtils.ExecuteScalar<int>(ctx, sql, -1, new SqlParam[] { new SqlParam("@FNUMBER", KDDbType.String, string.IsNullOrWhiteSpace(currcuryNumber) ? "" : currcuryNumber) });
            if (result == -1)
            {
                sql = " select a.FAMOUNTDIGITS from  T_BD_CURRENCY a inner join T_BD_ACCOUNTBOOK b on a.fcurrencyid=b.fcurrencyid where b.FBOOKID=@FBOOKID";
                result = DBUtils.ExecuteScalar<int>(ctx, sql, -1, new SqlParam[] { new SqlParam("@FBOOKID", KDDbType.String, GetSchemeValue(ctx, schemeID, 18)) });
            }
            if (result != -1)
            {
                return result;
            }
            return 2;//默认值
        }
        /// <summary>
        /// Stores the values under the current system year and month; AutoCalculate calls the
        /// overload below with its own time instead.
        /// </summary>
        private void QueryAndCoverSave(Context ctx, IDictionary<string, object> valueResult)
        {
            DateTime excuteTime = ServiceHelper.GetService<ITimeService>().GetSystemDateTime(ctx);
            this.QueryAndCoverSave(ctx, valueResult, excuteTime);
        }
        //插入到数据库 
        private void QueryAndCoverSave(Context ctx, IDictionary<string, object> valueResult, DateTime excuteTime)
        {
            var metaDataService = ServiceHelper.GetService<IMetaDataService>();
            FormMetadata formMetadata = (FormMetadata)metaDataService.Load(ctx, "KPI_KPICalculateValueList", true);
            BusinessInfo kpiValues = formMetadata.BusinessInfo;
            DynamicObjectType kpiValuesType = kpiValues.GetDynamicObjectType();
            // Scheme IDs are taken from the part of each key before '_' and de-duplicated; a
            // prefix that is not a number makes Convert.ToInt64 throw. They are passed as a table
            // parameter and inner-joined on FKPISchemeID, so only those schemes' rows are loaded.
            long[] schemeid = valueResult.Keys.Select(k => Convert.ToInt64(k.Split('_')[0])).Distinct().ToArray();
            string sqlWithCardinality =StringUtils.GetSqlWithCardinality(schemeid.Length, "@FID", 1,true);
            QueryBuilderParemeter para = new QueryBuilderParemeter();

            para.BusinessInfo = kpiValues;
            para.ExtJoinTables.Add(new ExtJoinTableDescription()
            {
                FieldName = "FID", JoinOption = QueryBuilderParemeter.JoinOption.INNER_JOIN, ScourceKey = "FKPISchemeID", TableName = sqlWithCardinality, TableNameAs = "x"
            });
            para.SqlParams.Add(new SqlParam("@FID", KDDbType.udt_inttable, schemeid));
            // The filter is concatenated from integers; a run time in March gives "FYear=<year>
            // AND FPERIOD=3".
            para.FilterClauseWihtKey = " FYear="+excuteTime.Year+" AND FPERIOD="+excuteTime.Month;
            var iViewService = ServiceFactory.GetViewService(ctx);

            DynamicObject[] dys = iViewService.Load(ctx, kpiValuesType, para);
            List<DynamicObject> newDys = new List<DynamicObject>();

            

            // Rows are indexed by scheme ID and then by KPI ID, both as strings, so they can be
            // looked up with the raw parts of a result key. When several rows exist for one pair,
            // only the first is updated.
            Dictionary<string, Dictionary<string, List<DynamicObject>>> schemeDic = dys.ToList().GroupBy(g=>g["KPISchemeID_id"].ToString()).ToDictionary(d => d.Key, o =>o.GroupBy(k=>k["KPIID_id"].ToString()).ToDictionary(x=>x.Key,y=>y.ToList()));
            //根据计算结果修改数据
            valueResult.ToList().ForEach(k =>
            {
                // A scheme and KPI pair that already has a row for this period is updated. Any
                // other pair, including a KPI that is new to an existing scheme, gets a new row.
                if (schemeDic.ContainsKey(k.Key.Split('_')[0]) && schemeDic[k.Key.Split('_')[0]].ContainsKey(k.Key.Split('_')[1]))
                {
                    DynamicObject dr = schemeDic[k.Key.Split('_')[0]][k.Key.Split('_')[1]].First();
                    // A result whose text starts with "#" is stored as 0. Updated rows get the
                    // value through Convert.ToDecimal, while new rows receive the object as
                    // returned.
                    dr["Value"] = (k.Value.ToString().StartsWith("#")) ? 0 : Convert.ToDecimal(k.Value);
                    schemeDic[k.Key.Split('_')[0]][k.Key.Split('_')[1]].First()["MODIFYDATE"] = excuteTime;
                    newDys.Add(schemeDic[k.Key.Split('_')[0]][k.Key.Split('_')[1]].First());
                }
                else
                {
                    DynamicObject di = new DynamicObject(kpiValuesType);
                    di["KPISchemeID_id"] = k.Key.Split('_')[0];
                    di["Value"] = (k.Value.ToString().StartsWith("#")) ? 0 : k.Value;
                    // The account system is resolved from the scheme's account book, or from the
                    // organization's default account system when no book number is found.
                    di["ACCTSYSTEMID_id"] = GetSchemeAcctSystemID(ctx,Convert.ToInt64(k.Key.Split('_')[0]));
                    di["YEAR"] = excuteTime.Year;
                    di["PERIOD"] = excuteTime.Month;
                    di["KPIID_id"] = k.Key.Split('_')[1];
                    di["MODIFYDATE"] = excuteTime;
                    newDys.Add(di);
                }
            });
            //最后统一保存
            this.Save(ctx, kpiValues, newDys.ToArray());
        }
        //将表达式中的常量替换为影响指标计算的参数值
        private Expression initExpression(Context ctx, long schemeID, string expression, DateTime excuteTime)
        {
            Expression datasourceExp = new Expression(expression);
            foreach (FunctionExpression fun in datasourceExp.ListFunctions)
            {
                //KPIID_1,KPIID_13为第一个参数（账簿），第二个参数（核算组织）为常量值不需要替换
                foreach (BaseExpression exp in fun.Expressions)
                {
                    if (exp is ValueExpression)
                    {
                        ValueExpression item = exp as ValueExpression;
                        //根据方法名称和参数序号获取参数编码，再根据方案主表中ID取对应值
                        long paramID = GetFunctionParamIDByIndex(ctx, fun.Name, fun.Expressions.IndexOf(exp) + 1);
                        // Quotes are trimmed before the test, so both a quoted empty string and a
                        // quoted "0" count as unset and are replaced.
                        if (String.IsNullOrEmpty(item.Text.Trim('"')) || item.Text.Trim('"') == "0")
                        {
                            item.Text = GetSchemeValue(ctx, schemeID, paramID);
                            // String constants are wrapped in double quotes again so the
                            // expression still reads them as strings.
                            item.Text = (item.ExpressionType == ValueExpressionType.String) ? "\"" + item.Text + "\"" : item.Text;

                        }
                        // GetSchemeValue returns the system date for parameters 3 to 5; this
                        // override uses excuteTime instead, so a run for a given time calculates
                        // that year and month.
                        if (paramID == 3)
                        {
                            item.Text = excuteTime.Year.ToString();
                            item.Text = (item.ExpressionType == ValueExpressionType.String) ? "\"" + item.Text + "\"" : item.Text;
                        }
                        if (paramID == 4|| paramID == 5)
                        {
                            item.Text = excuteTime.Month.ToString();
                            item.Text = (item.ExpressionType == ValueExpressionType.String) ? "\"" + item.Text + "\"" : item.Text;
                        }
                    }
                }
                //计算时，按参数决定是否加上未过账凭证
                if (fun.Name == "ACCT")
                {
                    // The system parameter is loaded again for each ACCT call in the expression.
                    var kpiParam = ServiceFactory.GetSystemParameterService(ctx).Load(ctx, 0L, 0L, "KDS_KPIAutoCalculateParam", 0L, true);
                            
                    bool IncludeUnPost = Convert.ToBoolean(kpiParam["FAcctIncludeUnPostVch"]);
                    // The flag is appended after the written arguments as a decimal 1 or 0, so
                    // ACCT receives one more argument than the expression text shows.
                    fun.Expressions.Add(new ValueExpression(IncludeUnPost ? "1" : "0", ValueExpressionType.Decimal));
                }
            }
            return datasourceExp;
        }
        /// <summary>
        /// The book number from parameter 18 is resolved to its FACCTSYSTEMID, and 0 is returned
        /// when no book has that number. A blank book number falls back to the organization's
        /// default account system.
        /// </summary>
        private long GetSchemeAcctSystemID(Context ctx,long schemeID)
        {
            string sql = string.Format("select FACCTSYSTEMID from T_BD_ACCOUNTBOOK where fnumber=@FNUMBER");
            // GetSchemeValue already replaces a blank parameter 18 with the organization's main
            // book number. The direct fallback here is reached only when that lookup also finds
            // nothing.
            string bookNumber = GetSchemeValue(ctx, schemeID, 18);
            if (string.IsNullOrWhiteSpace(bookNumber))
            {
                return GetSchemeOrgDefaultAcctSysID(ctx, schemeID);
            }
            return DBUtils.ExecuteScalar<long>(ctx, sql, 0, new SqlParam[] { new SqlParam("@FNUMBER", KDDbType.String, bookNumber) });
        }
        //保存
        private void Save(Context ctx, BusinessInfo businessInfo, DynamicObject[] dynamicObject)
        {
            var saveService = ServiceFactory.GetSaveService(ctx);
            saveService.Save(ctx, businessInfo, dynamicObject);
        }
        /// <summary>
        /// Sums the values of every row for the KPI, year, period and account system, or averages
        /// them when the KPI type is "%". GetKPIType returns only "" or "%", so one of the two
        /// aggregates is always chosen.
        /// </summary>
        private float GetKPIAmount(Context ctx, long KPIID, int year, int period, long acctsystemID)
        {
            string strSql = " select ";
            string IsTwo = GetKPIType(ctx, KPIID);
            if (string.IsNullOrWhiteSpace(IsTwo))
            {
                strSql += " sum(a.FVALUE) ";
            }
            else if (IsTwo == "%")
            {
                strSql += " avg(a.FVALUE) ";
            }
            strSql += " FROM T_KPI_KPICalculateValueList A ";
            strSql += " where a.FKPIID=@KPIID and a.fyear=@YEAR and a.fperiod=@PERIOD and a.FACCTSYSTEMID=@acctsystemID";
            return DBUtils.ExecuteScalar<float>(ctx, strSql, 0, new SqlParam[] { new SqlParam("@KPIID", KDDbType.Int64, KPIID),new SqlParam("@YEAR",KDDbType.Int32,year),new SqlParam("@PERIOD", KDDbType.Int32,period),new SqlParam("@acctsystemID", KDDbType.Int64, acctsystemID)});

        }
        //返回指标基本表达式
        private string GetExpression(Context ctx, long schemeID)
        {
            // Returns the definition expression of one scheme, or "" when no row matches.
            string expression = string.Format("select c.fexpress from t_Kds_Kpiparamscheme a inner join t_Kds_Kpi b on a.fid=b.fid inner join T_KDS_KPIDefinition c on b.fkpiname=c.fid where a.FID={0}", schemeID);
            return DBUtils.ExecuteScalar<string>(ctx,expression,"", new SqlParam[] { new SqlParam("@SCHEMEID", KDDbType.Int64, schemeID) });
        }
       
        private IEnumerable<IDataRecord> GetAllExpression(Context ctx)
        {
            // Joins each scheme to its KPI record through the shared FID and then to the
            // definition, giving one row with expression text per scheme. FKPINAME holds the
            // definition ID, which becomes the KPI part of the result key.
            string sql = "select a.FID,b.FKPINAME,c.FEXPRESS from t_Kds_Kpiparamscheme a inner join t_Kds_Kpi b on a.fid=b.fid inner join T_KDS_KPIDefinition c on b.fkpiname=c.fid";
            var dr = DBUtils.ExecuteEnumerable(ctx, sql, CommandType.Text, new SqlParam[0]);
            return dr;
        }
        //指标基于参数
        private string GetSchemeValue(Context ctx, long schemeID, long paramID)
        {
            // Parameters 3, 4 and 5 never reach the database: 3 returns the system year, and 4 and
            // 5 both return the system month. For other IDs, fparamvalue is read for the scheme
            // where fparamname equals the ID, and "" is returned when there is no row.
            DateTime sysTime = ServiceHelper.GetService<ITimeService>().GetSystemDateTime(ctx);
            if (paramID == 3)
            {
                return sysTime.Year.ToString();
            }
            if (paramID == 4)
            {
                return sysTime.Month.ToString();
            }
            if (paramID == 5)
            {
                return sysTime.Month.ToString();
            }
            string sql = "select b.fparamvalue from t_Kds_Kpiparamscheme a inner join t_kds_kpiparam b on a.fid=b.fid where a.fid=@FID and b.fparamname=@FPARAMNAME";
            string result = DBUtils.ExecuteScalar<string>(ctx, sql, "", new SqlParam[] { new SqlParam("@FID", KDDbType.Int64, schemeID), new SqlParam("@FPARAMNAME", KDDbType.String, paramID) });
            //核算组织和BOE取值
            if (paramID == 18 && string.IsNullOrWhiteSpace(result))
            {
                // The fallback looks up the organization's default account system and then the
                // matching book with FBOOKTYPE 1 in it.
                result = GetDefaultAcctBook(ctx, schemeID, GetSchemeOrgDefaultAcctSysID(ctx, schemeID));
            }
            return result;
                
        }
        //获取方案核算组织在指定核算体系下的主账簿编码
        private string GetDefaultAcctBook(Context ctx, long schemeID,long acctSystemID)
        {
            
            // Returns "" when the scheme's organization owns no book with FBOOKTYPE 1 in the given
            // account system.
            string sql = " select a.FNUMBER from T_BD_ACCOUNTBOOK a inner join T_KDS_KPIPARAMSCHEME b on a.FACCOUNTORGID=b.FORGID where a.FACCTSYSTEMID="+acctSystemID+ " and a.FBOOKTYPE=1  and b.FID="+schemeID;
            return DBUtils.ExecuteScalar<string>(ctx, sql, "", new SqlParam[] { });
        }
        //获取方案核算组织的默认核算体系ID
        private long GetSchemeOrgDefaultAcctSysID(Context ctx, long schemeID)
        {
            // Returns 0 when the scheme's organization has no entry in an account system with
            // FISDEFAULT '1'. GetDefaultAcctBook then finds no book for account system 0.
            string sql = " select a.FACCTSYSTEMID from T_ORG_ACCTSYSENTRY a inner join T_KDS_KPIPARAMSCHEME b on a.FMAINORGID=b.FORGID ";
            sql += " inner join T_ORG_ACCOUNTSYSTEM c ";
            sql += " on a.FACCTSYSTEMID=c.FACCTSYSTEMID ";

            sql += " where b.FID=" + schemeID + " and c.FISDEFAULT='1' ";

            return DBUtils.ExecuteScalar<long>(ctx, sql, 0, new SqlParam[] { });
        }
        //查询方法参数对应的ID FSEQ为顺序，FPARAMETERID为参数ID，Ftypeid作废

        private long GetFunctionParamIDByIndex(Context ctx, string funcName, int index)
        {
            string strSql = " select a.Fparameterid from T_CR_FUNCTIONPARAM a inner join t_Cr_Customfunction b on a.fid=b.fid where a.fseq=@FSEQ and b.fnumber=@FNUMBER";
            return DBUtils.ExecuteScalar<long>(ctx, strSql, 0, new SqlParam[] { new SqlParam("@FSEQ",KDDbType.Int16, index), new SqlParam("@FNUMBER", KDDbType.String, funcName) });
        }
        /// <summary>
        ///获取上期期间
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="bookID"></param>
        /// <returns></returns>
        private IEnumerable<KeyValuePair<string, AcctCheckOutHtml5Item.AcctBookCheckOutItem>> GetPrePeriod(Context ctx, List<long> bookID)
        {
            StringBuilder strSql = new StringBuilder();
            // Book names are read in the user's locale. Books that share a name give separate
            // pairs, because the result is a sequence and not a dictionary. GetAcctCheckOutDate
            // returns before calling this with an empty list.
            strSql.Append("SELECT b.FNAME,a.FCURRENTYEAR,a.FCURRENTPERIOD from T_BD_ACCOUNTBOOK a inner join T_BD_ACCOUNTBOOK_L b on a.FBOOKID=b.FBOOKID and b.flocaleid=" + ctx.UserLocale.LCID);
            strSql.AppendFormat("  WHERE a.FBOOKID in ({0})  and FINITIALSTATUS=1 ", string.Join(",", bookID));
            return DBUtils.ExecuteEnumerable(ctx, strSql.ToString(), CommandType.Text, new SqlParam[0]).Select(r => new KeyValuePair<string, AcctCheckOutHtml5Item.AcctBookCheckOutItem>(r["FNAME"].ToString(), new AcctCheckOutHtml5Item.AcctBookCheckOutItem() { Period = Convert.ToInt32(r["FCURRENTPERIOD"]), Year = Convert.ToInt32(r["FCURRENTYEAR"]) }));
        }

        /// <summary>
        /// Reads FPERIODID of the first book only, and returns 0 for an empty list.
        /// </summary>
        private long GetCalendarID(Context ctx, List<long> acctBookID)
        {
            if (acctBookID.Count == 0)
            {
                return 0;
            }
            string sql = " select FPERIODID from T_BD_ACCOUNTBOOK where FBookID=" + acctBookID.First();
            return DBUtils.ExecuteScalar<long>(ctx, sql, 0, new SqlParam[] { });
        }
        /// <summary>
        /// 获取当前账簿期间
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="acctBookID"></param>
        /// <returns></returns>
        private AcctCheckOutHtml5Item.AcctBookCheckOutItem GetCurrentBookPeriod(Context ctx, List<long> acctBookID)
        {
            // Only the first book is read. The result is null when the list is empty or that book
            // row is missing, and the caller then falls back to the system date.
            if (acctBookID.Count == 0)
            {
                return null;
            }
            string sql = " select FCURRENTYEAR,FCURRENTPERIOD from T_BD_ACCOUNTBOOK where FBookID=" + acctBookID.First();
            return DBUtils.ExecuteEnumerable(ctx, sql, CommandType.Text, new SqlParam[] { }).Select(r => new AcctCheckOutHtml5Item.AcctBookCheckOutItem() { Year = Convert.ToInt32(r["FCURRENTYEAR"]), Period = Convert.ToInt32(r["FCURRENTPERIOD"]) }).FirstOrDefault();
        }
        /// <summary>
        /// 取指标类型，返回正确的单位
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="KPIID"></param>
        /// <returns></returns>
        private string GetKPIType(Context ctx, long KPIID)
        {
            // FKPITYPE 1 maps to "%", and every other value, including the 0 default for a missing
            // row, maps to "". GetKPIAmount uses this to choose between avg and sum, and
            // GetTopKPIValue stores it as the item's KPIType.
            string sql = " select FKPITYPE from T_KDS_KPIDefinition where fid=" + KPIID;
            int KPIType = DBUtils.ExecuteScalar<int>(ctx, sql, 0, new SqlParam[] { });
            switch (KPIType)
            {
                case 0:
                    return "";
                case 1:
                    return "%";
                default:
                    return "";
            }
        }

        private CalculateAppContext GetCalculateAppContext(Context ctx)
        {
            // A new calculation context wrapping the caller's context is built for each
            // AutoCalculate run.
            CalculateAppContext cac = new CalculateAppContext(ctx);
            return cac;
        }
    }
}
