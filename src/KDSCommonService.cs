/*
 * Serves as the shared query layer of the report service: it reads system parameters, report
 * permission rules, organisation and account-book data, KPI schemes, localized cell text and
 * voucher rows, mostly through direct SQL. The data-authorization switch per account system
 * (GetAcctSystemPermissionSettings) and the user's active rules (GetUserPermitedRuleIds) together
 * decide whether the permission methods return "1=1", a restricting SQL fragment or " 1=2". Title
 * building calls the name and currency lookups, which keep their results in CallContext for the
 * current call chain. DealFlexFillMul collects base-data names and hands them to
 * UpdateNotItemInfo, which writes them in one transaction.
 */
using Kingdee.BOS.App.Core.Query;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.App.KDSCaculateService;
using Kingdee.BOS.App.KDSService.Calendar;
using Kingdee.BOS.App.KDSService.Master;
using Kingdee.BOS.App.Security.Permission;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Permission;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.KDSReportCommon.Enums;
using Kingdee.BOS.KDSReportEntity;
using Kingdee.BOS.KDSReportEntity.BusinessClass;
using Kingdee.BOS.KDSReportEntity.Entity;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Runtime.Remoting.Messaging;
using System.Text;
using System.Text.RegularExpressions;
using System.Transactions;

namespace Kingdee.BOS.App.KDSService
{
	/// <summary>
	/// The class has no fields of its own. Apart from the CallContext entries that the name lookups
	/// set, every result comes straight from the database on each call.
	/// </summary>
	[HotUpdate]
	public class KDSCommonService : IKDSCommonService
	{
		/// <summary>
		/// Answers whether the current user may use the report sample with this id. When data
		/// authorization is off for the sample's account system the answer is true without looking
		/// at rules. Otherwise the user needs at least one approved, enabled rule that reaches them
		/// directly or through a role and that covers all samples or this one.
		/// </summary>
		public bool HaveRptSamplePermission(Context ctx, Guid sampleId)
		{
			// Counts parameter rows that switch data authorization on for the account system the
			// sample belongs to. The subquery resolves that account system from the report table
			// by the given id.
			string sqlText = "SELECT COUNT(FID) FROM  t_cr_sysparameter \r\nWHERE fkey='FEnableDataAuthorization' AND Fvalue='1' AND facctsystemid=\r\n(SELECT facctsystemid FROM t_kds_rpt WHERE FRPTID=@FRptId)";
			SqlParam[] @params = new SqlParam[1]
			{
				new SqlParam("@FRptId", KDDbType.String, sampleId.ToString())
			};
			// A count of zero means no enabling parameter exists for that account system, so
			// access is not restricted and the rule lookup is skipped.
			if (DBUtils.ExecuteScalar(ctx, sqlText, 0, @params) <= 0)
			{
				return true;
			}
			PermissionService permissionService = new PermissionService();
			List<Role> userRole = permissionService.GetUserRole(ctx, false);
			// A user with no roles gets role id 0, which no role has, so the IN list is never
			// empty.
			string l_userRoles = string.Join(",", (from p in userRole
			select p.Id).Distinct().DefaultIfEmpty(0L));
			// The inner UNION merges rule ids mapped to the user and to any of the user's roles.
			// The outer filter keeps rules in status 'C' and forbid status 'A'. The LEFT JOIN lets
			// a rule with FISALL='1' pass even when it has no sample mapping rows, while other
			// rules must map to this sample id.
			sqlText = $@"SELECT COUNT(T0.FRULEID) FROM T_KDS_RPTDATARULE T0
INNER JOIN (
    SELECT DISTINCT FRULEID FROM
    (
        SELECT FRULEID FROM　T_KDS_USERDATARULEMAPPING
        WHERE FUSERID={ctx.UserId}
        Union
        SELECT FRULEID FROM　T_KDS_ROLEDATARULEMAPPING 
        WHERE FROLEID IN ({l_userRoles})
    ) tmp) T1
ON T0.FRULEID=T1.FRULEID
LEFT JOIN T_KDS_RptDataRuleMapping T2
ON T0.FRULEID=T2.FRULEID
WHERE T0.FDOCUMENTSTATUS = 'C' AND T0.FFORBIDSTATUS = 'A' 
 AND (T0.FISALL='1' OR T2.FSAMPLEID='{sampleId}')";
			// Any matching rule is enough, so the count is only compared against zero.
			if (DBUtils.ExecuteScalar(ctx, sqlText, 0) <= 0)
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Returns true as soon as any single account system has data authorization switched on.
		/// With no account systems at all the result is false.
		/// </summary>
		public bool IsRptPermissionSetting(Context ctx)
		{
			Dictionary<long, bool> acctSystemPermissionSettings = GetAcctSystemPermissionSettings(ctx);
			if (acctSystemPermissionSettings.Values.Contains(true))
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Builds a map from every account system to whether the KDS data-authorization parameter
		/// is set for it. IsRptPermissionSetting, IsStartPermButNotSetUserPermitedRule and both
		/// filter builders consume this map.
		/// </summary>
		private Dictionary<long, bool> GetAcctSystemPermissionSettings(Context ctx)
		{
			Dictionary<long, bool> permissionSettings = new Dictionary<long, bool>();
			// The LEFT JOIN keeps account systems that have no parameter row, and ISNULL turns
			// their missing value into '0', so they appear in the map as not restricted rather
			// than being left out.
			using (IDataReader dataReader = DBUtils.ExecuteReader(ctx, "SELECT a.FAcctSystemID,ISNULL(b.FVALUE,'0') as FValue\r\n            FROM T_ORG_ACCOUNTSYSTEM a \r\n            LEFT JOIN (SELECT FAcctSystemID,FValue FROM T_CR_SYSPARAMETER WHERE FSUBSYSTEMID='KDS' AND FKEY='FEnableDataAuthorization')  b\r\n            ON a.FAcctSystemID=b.FAcctSystemID"))
			{
				while (dataReader.Read())
				{
					long acctSystemId = DBReaderUtils.GetValue<long>(dataReader, 0);
					bool isAuthorizationEnabled = DBReaderUtils.GetValue<bool>(dataReader, 1);
					// If several parameter rows join to one account system, only the first row
					// read is kept, because later rows with the same key are skipped.
					if (!permissionSettings.ContainsKey(acctSystemId))
					{
						permissionSettings.Add(acctSystemId, isAuthorizationEnabled);
					}
				}
			}
			return permissionSettings;
		}

		/// <summary>
		/// Reads the first FOpenRptInMultiClient parameter row regardless of subsystem or account
		/// system, passing false as the default value.
		/// </summary>
		public bool OpenRptInMultiClient(Context ctx)
		{
			string sqlText = "SELECT TOP 1 FVALUE FROM T_CR_SYSPARAMETER WHERE FKEY='FOpenRptInMultiClient'";
			return DBUtils.ExecuteScalar<bool>(ctx, sqlText, defaultValue: false, null);
		}

		/// <summary>
		/// Same single-row read as above for the setting that controls storing zero values in
		/// dynamic reports, with false as the default value.
		/// </summary>
		public bool IsDynamicRptNotSaveZeroValue(Context ctx)
		{
			string sqlText = "SELECT TOP 1 FVALUE FROM T_CR_SYSPARAMETER WHERE FKEY='FIsDynamicRptNotSaveZeroValue'";
			return DBUtils.ExecuteScalar<bool>(ctx, sqlText, defaultValue: false, null);
		}

		/// <summary>
		/// Returns one flag per account system for the given parameter key and subsystem. Only rows
		/// with scope type 0 are read. The value "1" maps to true and any other text maps to false.
		/// When two rows share an account system, the row read later overwrites the earlier one in
		/// the map.
		/// </summary>
		public Dictionary<long, bool> GetSystemParamterRptSubmitCtrl(Context ctx, string key, string subSystemId)
		{
			Dictionary<long, bool> settingByAcctSystemId = new Dictionary<long, bool>();
			List<SqlParam> sqlParams = new List<SqlParam>();
			sqlParams.Add(new SqlParam("@fsubsystemid", KDDbType.String, subSystemId));
			sqlParams.Add(new SqlParam("@fkey", KDDbType.String, key));
			using (IDataReader dataReader = DBUtils.ExecuteReader(ctx, "SELECT FACCTSYSTEMID,FVALUE FROM T_CR_SYSPARAMETER WHERE FSUBSYSTEMID = @fsubsystemid  AND FKEY= @fkey AND FSCOPETYPEID = 0", sqlParams))
			{
				while (dataReader.Read())
				{
					settingByAcctSystemId[Convert.ToInt64(dataReader["FACCTSYSTEMID"])] = (Convert.ToString(dataReader["FVALUE"]) == "1");
				}
			}
			return settingByAcctSystemId;
		}

		/// <summary>
		/// Shared reader for a single parameter value. The filter admits both the row for the
		/// requested scope type and account system and the global row where scope type and account
		/// system are both 0. ExecuteScalar returns the first column of whichever row comes back
		/// first, and null is passed as the default.
		/// </summary>
		private string GetSystemParamter(Context ctx, long acctSystemId, long scopeTypeId, string key, string subSystemId)
		{
			SqlParam[] @params = new SqlParam[4]
			{
				new SqlParam("@FSUBSYSTEMID", KDDbType.AnsiString, subSystemId),
				new SqlParam("@FKEY", KDDbType.AnsiString, key),
				new SqlParam("@FSCOPETYPEID", KDDbType.Int64, scopeTypeId),
				new SqlParam("@FACCTSYSTEMID", KDDbType.Int64, acctSystemId)
			};
			return DBUtils.ExecuteScalar<string>(ctx, "SELECT FVALUE FROM T_CR_SYSPARAMETER WHERE FSUBSYSTEMID=@FSUBSYSTEMID AND FKEY=@FKEY\r\n                                    AND ((FSCOPETYPEID=@FSCOPETYPEID AND FAcctSystemID=@FACCTSYSTEMID) OR (FSCOPETYPEID=0 AND FAcctSystemID=0))", null, @params);
		}

		/// <summary>
		/// CR parameters are looked up with account system 0, so only the scope type varies.
		/// </summary>
		public string GetSystemParamter4CR(Context ctx, long scopeTypeId, string key)
		{
			return GetSystemParamter(ctx, 0L, scopeTypeId, key, "CR");
		}

		/// <summary>
		/// KDS parameters are looked up with scope type 0, so only the account system varies.
		/// </summary>
		public string GetSystemParamter4KDS(Context ctx, long acctSystemId, string key)
		{
			return GetSystemParamter(ctx, acctSystemId, 0L, key, "KDS");
		}

		/// <summary>
		/// Maps a report cycle to its localized display label. Year and Period share the same
		/// label. Any cycle not listed leaves the result as an empty string.
		/// </summary>
		public string GetCycleNameByID(KDSEnums.enuCycle cycle)
		{
			string result = "";
			switch (cycle)
			{
			case KDSEnums.enuCycle.Year:
			case KDSEnums.enuCycle.Period:
				result = ResManager.LoadKDString("会计期间", "002408030020586", SubSystemType.KDS);
				break;
			case KDSEnums.enuCycle.Day:
				result = ResManager.LoadKDString("日报", "002408030020587", SubSystemType.KDS);
				break;
			case KDSEnums.enuCycle.Month:
				result = ResManager.LoadKDString("月报", "002408030020588", SubSystemType.KDS);
				break;
			case KDSEnums.enuCycle.Quarter:
				result = ResManager.LoadKDString("季报", "002408030020589", SubSystemType.KDS);
				break;
			case KDSEnums.enuCycle.halfTerminateReport:
				result = ResManager.LoadKDString("半年报", "002408030020590", SubSystemType.KDS);
				break;
			case KDSEnums.enuCycle.Annual:
				result = ResManager.LoadKDString("年报", "002408030020591", SubSystemType.KDS);
				break;
			}
			return result;
		}

		/// <summary>
		/// Resolves an account system name through the platform query service. The result is stored
		/// in CallContext under "KDSCommonService.GetAcctSystemNameByID_{id}". Because an empty
		/// string is also stored, an unknown id is not queried again within the same call context.
		/// </summary>
		public string GetAcctSystemNameByID(Context ctx, long acctSystemId)
		{
			string key = $"{"KDSCommonService.GetAcctSystemNameByID"}_{acctSystemId}";
			object data = CallContext.GetData(key);
			if (data != null)
			{
				return data.ToString();
			}
			QueryService queryService = new QueryService();
			QueryBuilderParemeter queryBuilderParemeter = new QueryBuilderParemeter();
			queryBuilderParemeter.FormId = "Org_AccountSystem";
			queryBuilderParemeter.SelectItems.Add(new SelectorItemInfo("FName"));
			queryBuilderParemeter.FilterClauseWihtKey = $"FAcctSystemID = {acctSystemId}";
			string acctSystemName = string.Empty;
			DataTable nameTable = queryService.GetDataTable(ctx, queryBuilderParemeter, null);
			if (nameTable != null && nameTable.Rows.Count > 0)
			{
				acctSystemName = nameTable.Rows[0][0].ToString();
			}
			// Stores the name even when no row was found, which is what lets the non-null check
			// above short-circuit later calls.
			CallContext.SetData(key, acctSystemName);
			return acctSystemName;
		}

		/// <summary>
		/// Follows the same cached pattern as the account system lookup, keyed on the organisation
		/// id and reading the ORG_Organizations form.
		/// </summary>
		public string GetOrgNameByID(Context ctx, long orgId)
		{
			string key = $"{"KDSCommonService.GetOrgNameByID"}_{orgId}";
			object data = CallContext.GetData(key);
			if (data != null)
			{
				return data.ToString();
			}
			QueryService queryService = new QueryService();
			QueryBuilderParemeter queryBuilderParemeter = new QueryBuilderParemeter();
			queryBuilderParemeter.FormId = "ORG_Organizations";
			queryBuilderParemeter.SelectItems.Add(new SelectorItemInfo("FName"));
			queryBuilderParemeter.FilterClauseWihtKey = $"FOrgId = {orgId}";
			string orgName = string.Empty;
			DataTable nameTable = queryService.GetDataTable(ctx, queryBuilderParemeter, null);
			if (nameTable != null && nameTable.Rows.Count > 0)
			{
				orgName = nameTable.Rows[0][0].ToString();
			}
			CallContext.SetData(key, orgName);
			return orgName;
		}

		/// <summary>
		/// Follows the same cached pattern again for profit centres, reading the BD_ProfitCenter
		/// form.
		/// </summary>
		public string GetProfitCenterNameByID(Context ctx, long profitCenterId)
		{
			string key = $"{"KDSCommonService.GetProfitCenterNameByID"}_{profitCenterId}";
			object data = CallContext.GetData(key);
			if (data != null)
			{
				return data.ToString();
			}
			QueryService queryService = new QueryService();
			QueryBuilderParemeter queryBuilderParemeter = new QueryBuilderParemeter();
			queryBuilderParemeter.FormId = "BD_ProfitCenter";
			queryBuilderParemeter.SelectItems.Add(new SelectorItemInfo("FName"));
			queryBuilderParemeter.FilterClauseWihtKey = $"FProfitCenterId = {profitCenterId}";
			string profitCenterName = string.Empty;
			DataTable nameTable = queryService.GetDataTable(ctx, queryBuilderParemeter, null);
			if (nameTable != null && nameTable.Rows.Count > 0)
			{
				profitCenterName = nameTable.Rows[0][0].ToString();
			}
			CallContext.SetData(key, profitCenterName);
			return profitCenterName;
		}

		/// <summary>
		/// Caches the whole DataTable with FNumber and FName rather than a string. If the query
		/// returns null, null is stored, so the next call with that id queries again.
		/// </summary>
		public DataTable GetCurrencyNumberAndName(Context ctx, long currencyId)
		{
			string key = $"{"KDSCommonService.GetCurrencyNumberAndName"}_{currencyId}";
			object data = CallContext.GetData(key);
			if (data != null)
			{
				return data as DataTable;
			}
			QueryService queryService = new QueryService();
			QueryBuilderParemeter queryBuilderParemeter = new QueryBuilderParemeter();
			queryBuilderParemeter.FormId = "BD_Currency";
			queryBuilderParemeter.SelectItems.Add(new SelectorItemInfo("FNumber"));
			queryBuilderParemeter.SelectItems.Add(new SelectorItemInfo("FName"));
			queryBuilderParemeter.FilterClauseWihtKey = $"FCurrencyID = {currencyId}";
			DataTable currencyNumberAndName = queryService.GetDataTable(ctx, queryBuilderParemeter, null);
			CallContext.SetData(key, currencyNumberAndName);
			return currencyNumberAndName;
		}

		/// <summary>
		/// Follows the same DataTable caching as the currency lookup for the amount unit form,
		/// filtering on FID.
		/// </summary>
		public DataTable GetCurrUnitNumberAndName(Context ctx, long currUnitId)
		{
			string key = $"{"KDSCommonService.GetCurrUnitNumberAndName"}_{currUnitId}";
			object data = CallContext.GetData(key);
			if (data != null)
			{
				return data as DataTable;
			}
			QueryService queryService = new QueryService();
			QueryBuilderParemeter queryBuilderParemeter = new QueryBuilderParemeter();
			queryBuilderParemeter.FormId = "KDS_AmountUnit";
			queryBuilderParemeter.SelectItems.Add(new SelectorItemInfo("FNumber"));
			queryBuilderParemeter.SelectItems.Add(new SelectorItemInfo("FName"));
			queryBuilderParemeter.FilterClauseWihtKey = $"FID = {currUnitId}";
			DataTable currUnitNumberAndName = queryService.GetDataTable(ctx, queryBuilderParemeter, null);
			CallContext.SetData(key, currUnitNumberAndName);
			return currUnitNumberAndName;
		}

		/// <summary>
		/// Loads the report detail without its data and then delegates to the overload that builds
		/// the title from an EKDReport.
		/// </summary>
		public string GetReportTitleInfo(Context ctx, KDSContext kdsContext, Guid rptId)
		{
			KDSReportInfoService kDSReportInfoService = new KDSReportInfoService();
			EKDReport eKDReport = kDSReportInfoService.GetReportDetail(ctx, kdsContext, rptId, false);
			return GetReportTitleInfo(ctx, eKDReport);
		}

		/// <summary>
		/// Builds the display title for a report. Custom reports produce the localized "custom
		/// report/{0}" pattern with their name. All other reports produce type/account
		/// system/organisation[/profit centre]/number/name. Non-sample reports add a period and
		/// currency suffix taken from the first sheet.
		/// </summary>
		public string GetReportTitleInfo(Context ctx, EKDReport report)
		{
			StringBuilder title = new StringBuilder();
			if (report.FRptType == KDSEnums.enuReportType.Custom)
			{
				title.AppendFormat(ResManager.LoadKDString("自定义报表/{0}", "002408030024481", SubSystemType.KDS), report.FName);
			}
			else
			{
				StringBuilder periodAndCurrencySuffix = new StringBuilder();
				// The three names are looked up for every non-custom report, including samples,
				// and each lookup goes through the CallContext cache.
				string acctSystemNameByID = GetAcctSystemNameByID(ctx, report.FAcctSystemId);
				string orgNameByID = GetOrgNameByID(ctx, report.FOrgId);
				string profitCenterNameByID = GetProfitCenterNameByID(ctx, report.FProfitCenterId);
				string reportTypeName;
				// Samples get one of two template labels: the profit-centre template label only
				// for ProfitCenterBalance, and the general template label for every other type.
				if (report.FIsSample)
				{
					reportTypeName = ((report.FRptType != KDSEnums.enuReportType.ProfitCenterBalance) ? ResManager.LoadKDString("报表模板", "002408030020608", SubSystemType.KDS) : ResManager.LoadKDString("利润中心报表模板", "002408030026554", SubSystemType.KDS));
				}
				else
				{
					if (report.FRptType == KDSEnums.enuReportType.ProfitCenter)
					{
						reportTypeName = ResManager.LoadKDString("利润中心报表", "002408030026555", SubSystemType.KDS);
					}
					else if (report.FRptType == KDSEnums.enuReportType.AdjustReport)
					{
						reportTypeName = ResManager.LoadKDString("调整报表", "002408030025405", SubSystemType.KDS);
					}
					else
					{
						reportTypeName = ResManager.LoadKDString("报表", "002408030020609", SubSystemType.KDS);
					}
					// Everything from here reads Sheets[0]. A non-sample report therefore needs at
					// least one sheet, and its currency id must resolve to at least one row
					// because Rows[0] is read without a count check.
					string cycleNameByID = GetCycleNameByID(report.FCycleID);
					DataTable currencyNumberAndName = GetCurrencyNumberAndName(ctx, report.Sheets[0].FCurrencyID);
					string currencyNumber = currencyNumberAndName.Rows[0]["FNumber"].ToString();
					string currencyName = currencyNumberAndName.Rows[0]["FName"].ToString();
					DataTable currUnitNumberAndName = GetCurrUnitNumberAndName(ctx, report.Sheets[0].FCurrUnit);
					// Unlike the currency, a missing amount unit is allowed and leaves the unit
					// name empty.
					string currUnitName = (currUnitNumberAndName != null && currUnitNumberAndName.Rows.Count > 0) ? currUnitNumberAndName.Rows[0]["FName"].ToString() : string.Empty;
					// Produces "-{year}{year label}{period}{period label}{cycle label}({currency
					// number}.{currency name}-{unit name})". For example, year 5, period 3, a
					// monthly cycle, currency number "C1" named "N" and an empty unit give
					// "-5{year label}3{period label}{month label}(C1.N-)".
					periodAndCurrencySuffix.Append("-");
					periodAndCurrencySuffix.Append(report.Sheets[0].FYear);
					periodAndCurrencySuffix.Append(ResManager.LoadKDString("年", "002408030021264", SubSystemType.KDS));
					periodAndCurrencySuffix.Append(report.Sheets[0].FPeriod);
					periodAndCurrencySuffix.Append(ResManager.LoadKDString("期", "002408030021265", SubSystemType.KDS));
					periodAndCurrencySuffix.Append(cycleNameByID);
					periodAndCurrencySuffix.Append("(");
					periodAndCurrencySuffix.Append(currencyNumber);
					periodAndCurrencySuffix.Append(".");
					periodAndCurrencySuffix.Append(currencyName);
					periodAndCurrencySuffix.Append("-");
					periodAndCurrencySuffix.Append(currUnitName);
					periodAndCurrencySuffix.Append(")");
				}
				// Each part is trimmed before it is joined with "/". The suffix is appended
				// without trimming and stays empty for samples.
				title.Append(reportTypeName.Trim());
				title.Append("/");
				title.Append(acctSystemNameByID.Trim());
				title.Append("/");
				title.Append(orgNameByID.Trim());
				// Only the two profit-centre report types get the profit centre segment between
				// the organisation and the report number.
				if (report.FRptType == KDSEnums.enuReportType.ProfitCenterBalance || report.FRptType == KDSEnums.enuReportType.ProfitCenter)
				{
					title.Append("/");
					title.Append(profitCenterNameByID.Trim());
				}
				title.Append("/");
				title.Append(report.FNumber.Trim());
				title.Append("/");
				title.Append(report.FName.Trim());
				title.Append(periodAndCurrencySuffix.ToString());
			}
			return title.ToString();
		}

		/// <summary>
		/// Loads each report with its data and builds its title, returning titles and reports in
		/// two dictionaries keyed by report id. Ids must be distinct, because Dictionary.Add throws
		/// on a repeated key.
		/// </summary>
		public Tuple<Dictionary<Guid, string>, Dictionary<Guid, EKDReport>> GetEKDReports(Context ctx, KDSContext kdsContext, Guid[] rptIds)
		{
			IKDSReportInfoService service = ServiceFactory.GetKDSReportInfoService(ctx);
			Dictionary<Guid, string> reportTitles = new Dictionary<Guid, string>();
			Dictionary<Guid, EKDReport> reports = new Dictionary<Guid, EKDReport>();
			Guid[] reportIds = rptIds;
			foreach (Guid reportId in reportIds)
			{
				EKDReport eKDReport = service.GetReportDetail(ctx, kdsContext, reportId, hasData: true);
				string reportTitleInfo = GetReportTitleInfo(ctx, eKDReport);
				reports.Add(reportId, eKDReport);
				reportTitles.Add(reportId, reportTitleInfo);
			}
			return new Tuple<Dictionary<Guid, string>, Dictionary<Guid, EKDReport>>(reportTitles, reports);
		}

		/// <summary>
		/// Maps dimension numbers to the flex-item number whose value source equals the dimension's
		/// base data type. The LEFT JOIN keeps dimensions with no flex item, and "as string" turns
		/// their DBNull into null.
		/// </summary>
		public Dictionary<string, string> GetRptDimensionAndFlexItemNumberMap(Context ctx, int[] dimensionIds)
		{
			Dictionary<string, string> flexNumberByDimensionNumber = new Dictionary<string, string>();
			string sqlText = $@"SELECT T1.FNumber as DimeNumber,T2.FNumber as FlexNumber
                         FROM {"T_CR_DIMENSION"} T1 LEFT JOIN {"T_BD_FLEXITEMPROPERTY"} T2
                         ON T1.FBaseDataType=T2.FValueSource
                         WHERE T1.FID IN ({string.Join(",", dimensionIds)})";
			using (IDataReader dataReader = DBUtils.ExecuteReader(ctx, sqlText))
			{
				while (dataReader.Read())
				{
					// Each dimension number may appear only once in the result set. A dimension
					// that joins several flex-item rows would repeat its key and make Add throw.
					flexNumberByDimensionNumber.Add(dataReader["DimeNumber"] as string, dataReader["FlexNumber"] as string);
				}
			}
			return flexNumberByDimensionNumber;
		}

		/// <summary>
		/// Returns null when no report calendar can be created for the policy and cycle. Otherwise
		/// the calendar converts the date to a (year, period) pair.
		/// </summary>
		public Tuple<int, int> GetYearPeriodByDate(Context ctx, long acctPolicyId, int rptCycle, DateTime date)
		{
			IRptCalendar rptCalendar = RptCalendar.CreateInstance(ctx, acctPolicyId, rptCycle);
			if (rptCalendar == null)
			{
				return null;
			}
			return rptCalendar.GetYearAndPeriodByDate(date);
		}

		/// <summary>
		/// Inverse of GetYearPeriodByDate: returns the calendar's date range for the period, or
		/// null when no calendar exists for the policy and cycle.
		/// </summary>
		public Tuple<DateTime, DateTime> GetDateByYearAndPeriod(Context ctx, long acctPolicyId, int rptCycle, int year, int period)
		{
			IRptCalendar rptCalendar = RptCalendar.CreateInstance(ctx, acctPolicyId, rptCycle);
			if (rptCalendar == null)
			{
				return null;
			}
			return rptCalendar.GetDateByYearAndPeriod(year, period);
		}

		/// <summary>
		/// Finds the latest period end date of the given year in the accounting calendar attached
		/// to the accounting policy. The table names are interpolated as constants, while the
		/// policy and year go in as parameters.
		/// </summary>
		public DateTime GetAccountMaxPeriodEndDate(Context ctx, long acctPolicyId, int year)
		{
			string sqlText = $@"SELECT MAX(FPERIODENDDATE) FPERIODENDDATE FROM {"T_FA_ACCTPOLICY"} T0 
                        INNER JOIN {"T_BD_ACCOUNTCALENDAR"} T1 ON T0.FACCTCALENDARID=T1.FID
                        INNER JOIN {"T_BD_ACCOUNTPERIOD"} T2 ON T1.FID=T2.FID
                        WHERE T0.FACCTPOLICYID=@ACCTPOLICYID AND T2.FYEAR=@FYEAR";
			List<SqlParam> sqlParam = new List<SqlParam>
			{
				new SqlParam("@ACCTPOLICYID", KDDbType.Int64, acctPolicyId),
				new SqlParam("@FYEAR", KDDbType.Int32, year)
			};
			// DateTime.MaxValue is passed as the default value, for the case where no period row
			// is found.
			return DBUtils.ExecuteScalar(ctx, sqlText, DateTime.MaxValue, sqlParam.ToArray());
		}

		/// <summary>
		/// True when data authorization is on for at least one account system and the user has no
		/// active rules at all. A rule with FISALL set still counts as a rule here, so the isAll
		/// flag is not consulted.
		/// </summary>
		public bool IsStartPermButNotSetUserPermitedRule(Context ctx)
		{
			Dictionary<long, bool> acctSystemPermissionSettings = GetAcctSystemPermissionSettings(ctx);
			bool isAll;
			List<long> userPermitedRuleIds = GetUserPermitedRuleIds(ctx, out isAll);
			return acctSystemPermissionSettings.Values.Contains(true) && userPermitedRuleIds.Count == 0;
		}

		/// <summary>
		/// Tests a single report against the same filter used for report lists, so the two cannot
		/// disagree. A blank or missing id read back means the report is not visible.
		/// </summary>
		public bool HaveReportPermission(Context ctx, string rptId)
		{
			string reportPermissionFilter = GetReportPermissionFilter(ctx);
			// The filter is spliced in as raw SQL because GetReportPermissionFilter returns a
			// complete predicate such as "1=1" or " 1=2".
			string sqlText = $"SELECT TOP 1 FRPTID FROM T_KDS_RPT WHERE FRPTID=@FRPTID AND {reportPermissionFilter}";
			string foundRptId = DBUtils.ExecuteScalar(ctx, sqlText, string.Empty, new SqlParam("@FRPTID", KDDbType.AnsiString, rptId));
			return !string.IsNullOrWhiteSpace(foundRptId);
		}

		/// <summary>
		/// Returns a WHERE fragment over the report table's FAcctSystemID and FSampleID columns.
		/// Reports in account systems without data authorization always pass. Reports in restricted
		/// systems pass only when their sample is mapped to one of the user's rules.
		/// </summary>
		public string GetReportPermissionFilter(Context ctx)
		{
			Dictionary<long, bool> acctSystemPermissionSettings = GetAcctSystemPermissionSettings(ctx);
			// No restricting account system at all, so the rule lookup is skipped and every row
			// passes.
			if (!acctSystemPermissionSettings.Values.Contains(true))
			{
				return "1=1";
			}
			bool isAll;
			List<long> userPermitedRuleIds = GetUserPermitedRuleIds(ctx, out isAll);
			// A rule covering all samples lifts the restriction entirely, whatever the
			// account-system settings are.
			if (isAll)
			{
				return "1=1";
			}
			// Account systems are split by their flag. Unrestricted ones go into an IN list, and
			// restricted ones only matter when the user has rules.
			List<long> restrictedSystemIds = new List<long>();
			List<long> unrestrictedSystemIds = new List<long>();
			foreach (KeyValuePair<long, bool> item in acctSystemPermissionSettings)
			{
				if (item.Value)
				{
					restrictedSystemIds.Add(item.Key);
				}
				else
				{
					unrestrictedSystemIds.Add(item.Key);
				}
			}
			string filter = string.Empty;
			if (unrestrictedSystemIds.Count > 0)
			{
				filter = $" FAcctSystemID IN ({string.Join(",", unrestrictedSystemIds)})";
			}
			// Example: settings {1:false, 2:true} and rules [10, 11] give "( FAcctSystemID IN (1)
			// OR  FSampleID IN (SELECT FSAMPLEID FROM T_KDS_RPTDATARULEMAPPING WHERE FRULEID IN
			// (10,11)))". With no unrestricted systems the OR is omitted and only the sample
			// clause remains.
			if (restrictedSystemIds.Count > 0 && userPermitedRuleIds.Count > 0)
			{
				filter = $"({filter} {((filter.Length > 0) ? " OR " : "")} FSampleID IN (SELECT FSAMPLEID FROM T_KDS_RPTDATARULEMAPPING WHERE FRULEID IN ({string.Join(",", userPermitedRuleIds)})))";
			}
			// When neither branch produced text (every system is restricted and the user has no
			// rules), " 1=2" is returned so that no row matches.
			filter = ((filter.Length <= 0) ? " 1=2" : filter);
			return filter;
		}

		/// <summary>
		/// Builds the same kind of fragment as GetReportPermissionFilter for sample rows. The only
		/// difference is the rule branch, which compares the row's own FRPTID with the mapped
		/// sample ids instead of a FSampleID column.
		/// </summary>
		public string GetRptSamplePemissionFilter(Context ctx)
		{
			Dictionary<long, bool> acctSystemPermissionSettings = GetAcctSystemPermissionSettings(ctx);
			if (!acctSystemPermissionSettings.Values.Contains(true))
			{
				return "1=1";
			}
			bool isAll;
			List<long> userPermitedRuleIds = GetUserPermitedRuleIds(ctx, out isAll);
			if (isAll)
			{
				return "1=1";
			}
			List<long> restrictedSystemIds = new List<long>();
			List<long> unrestrictedSystemIds = new List<long>();
			foreach (KeyValuePair<long, bool> item in acctSystemPermissionSettings)
			{
				if (item.Value)
				{
					restrictedSystemIds.Add(item.Key);
				}
				else
				{
					unrestrictedSystemIds.Add(item.Key);
				}
			}
			string filter = string.Empty;
			if (unrestrictedSystemIds.Count > 0)
			{
				filter = $" FAcctSystemID IN ({string.Join(",", unrestrictedSystemIds)})";
			}
			if (restrictedSystemIds.Count > 0 && userPermitedRuleIds.Count > 0)
			{
				// The EXISTS subquery correlates on the outer FRPTID. A sample row passes when its
				// id appears among the samples mapped to any of the user's rules.
				filter = $@"({filter} {((filter.Length > 0) ? "OR" : "")} EXISTS( SELECT * FROM 
                                            (SELECT FSAMPLEID FROM T_KDS_RPTDATARULEMAPPING T  WHERE FRULEID IN ({string.Join(",", userPermitedRuleIds)})) T_PERM 
                                            WHERE FRPTID=T_PERM.FSAMPLEID))";
			}
			filter = ((filter.Length <= 0) ? " 1=2" : filter);
			return filter;
		}

		/// <summary>
		/// Collects the distinct ids of approved, enabled rules mapped to the user or to any of the
		/// user's roles. isAll reports whether at least one of those rules covers all samples.
		/// </summary>
		private List<long> GetUserPermitedRuleIds(Context ctx, out bool isAll)
		{
			PermissionService permissionService = new PermissionService();
			List<Role> userRole = permissionService.GetUserRole(ctx, false);
			isAll = false;
			List<long> ruleIds = new List<long>();
			// A user without roles gets an empty list and isAll stays false. The query is not run,
			// so user-level mappings are not read in this case.
			if (userRole.Count == 0)
			{
				return ruleIds;
			}
			string roleIds = string.Join(",", (from p in userRole
			select p.Id).Distinct());
			string sqlText = $@"
SELECT T0.FRULEID,T0.FISALL FROM T_KDS_RPTDATARULE T0
INNER JOIN 
(
    SELECT DISTINCT FRULEID FROM 
    (
        SELECT FRULEID FROM T_KDS_USERDATARULEMAPPING WHERE FUSERID={ctx.UserId}
        UNION
        SELECT FRULEID FROM T_KDS_ROLEDATARULEMAPPING WHERE FROLEID IN ({roleIds})
    ) tmp
) T1 
ON T0.FRULEID=T1.FRULEID
WHERE T0.FDOCUMENTSTATUS = 'C' AND T0.FFORBIDSTATUS = 'A'";
			foreach (IDataRecord item in DBUtils.ExecuteEnumerable(ctx, sqlText))
			{
				// Once a row with FISALL "1" has been seen, isAll stays true for the rest of the
				// loop.
				if (!isAll)
				{
					isAll = (item["FISALL"].ToString() == "1");
				}
				long ruleId = DBReaderUtils.GetValue<long>(item, "FRULEID");
				// Removes duplicates with a linear scan, which keeps the rules in the order the
				// database returned them.
				if (!ruleIds.Any((long p) => p == ruleId))
				{
					ruleIds.Add(ruleId);
				}
			}
			return ruleIds;
		}

		/// <summary>
		/// Reads the CR subsystem's data-authorization parameter with false as the default. No
		/// account-system filter is applied, so the first row returned decides.
		/// </summary>
		public bool IsRptPermissionSetting4CR(Context ctx)
		{
			return DBUtils.ExecuteScalar(ctx, "SELECT FVALUE FROM T_CR_SYSPARAMETER WHERE FSUBSYSTEMID='CR'  AND FKEY='FEnableDataAuthorization'", defaultValue: false);
		}

		/// <summary>
		/// True when the current user has a permission row for this scope id under the given scope
		/// type. It checks for existence and returns no id.
		/// </summary>
		public bool GetAuthoredScopeId(Context ctx, long scopeTypeId, long scopeId)
		{
			SqlParam[] @params = new SqlParam[3]
			{
				new SqlParam("@FSCOPETYPEID", KDDbType.Int64, scopeTypeId),
				new SqlParam("@FUserID", KDDbType.Int64, ctx.UserId),
				new SqlParam("@FSCOPEID", KDDbType.Int64, scopeId)
			};
			return DBUtils.ExecuteScalar(ctx, "SELECT 1 FROM T_CR_SCOPETYPEPERMISSION T0 \r\n            INNER JOIN T_CR_SCOPEPERMISSION T1 ON T0.FID=T1.FID \r\n            WHERE T0.FScopeTypeID=@FSCOPETYPEID AND T0.FUserID =@FUserID AND T1.FSCOPEID = @FSCOPEID", 0, @params) > 0;
		}

		/// <summary>
		/// Returns the names of KPI definitions referenced by KPIs whose parameter schemes belong
		/// to the organisation. The organisation id is passed as a string parameter.
		/// </summary>
		public List<string> GetKPIByOrgId(Context ctx, string OrgId)
		{
			string sqlText = " select FName from T_KDS_KPIDefinition_L where FID in \r\n                                         (select FKPINAME from T_KDS_KPI where FID in (select FID from T_KDS_KPIParamScheme where FORGID = @FORGID))";
			return (from ret in DBUtils.ExecuteEnumerable(ctx, sqlText, CommandType.Text, new SqlParam("@FORGID", KDDbType.String, OrgId))
			select Convert.ToString(ret[0])).ToList();
		}

		/// <summary>
		/// Lists permission entries (id, name) that match a KPI, organisation and scheme at once.
		/// Rows that come back null are skipped.
		/// </summary>
		public List<Tuple<int, string>> GetSchemeByKPIName(Context ctx, int kpiID, int OrgId, int SchemeId)
		{
			string sqlText = $"select FID, FName FROM T_KDS_KPIPERMISSION_L where FID in \r\n                                        (select FID from T_KDS_KPIPERMISSIONENTRY where FKPIID = {kpiID} and FORGID = {OrgId} and FSCHEMEID = {SchemeId})";
			IEnumerator<IDataRecord> permissionRowEnumerator = DBUtils.ExecuteEnumerable(ctx, sqlText).GetEnumerator();
			List<Tuple<int, string>> permissions = new List<Tuple<int, string>>();
			while (permissionRowEnumerator.MoveNext())
			{
				if (permissionRowEnumerator.Current != null)
				{
					permissions.Add(new Tuple<int, string>(Convert.ToInt32(permissionRowEnumerator.Current["FID"]), permissionRowEnumerator.Current["FName"].ToString()));
				}
			}
			return permissions;
		}

		/// <summary>
		/// Works in two steps. The first query collects the KPI ids and organisation ids that the
		/// scheme links through its KPI rows. The second lists permission entries matching those
		/// ids for this scheme, each tagged with the scheme name.
		/// </summary>
		public List<Tuple<int, string, string>> GetPermissionSchemeBySchemeId(Context ctx, int SchemeId)
		{
			string sqlText = string.Empty;
			string schemeName = string.Empty;
			List<int> kpiIds = new List<int>();
			List<int> orgIds = new List<int>();
			List<Tuple<int, string, string>> permissions = new List<Tuple<int, string, string>>();
			// The three-table join ties a KPI row, its parameter scheme and the scheme's localized
			// row by the same FID, so FID doubles as the scheme id here.
			sqlText = $"select a.FKPINAME as FKPIID, b.FORGID, b.FID as FSchemeId, c.FNAME as FSchemeName from T_KDS_KPI a, T_KDS_KPIParamScheme b, \r\n                                 T_KDS_KPIParamScheme_L c where a.FID = b.FID and b.FID = c.FID and a.FID = {SchemeId}";
			using (IEnumerator<IDataRecord> schemeRowEnumerator = DBUtils.ExecuteEnumerable(ctx, sqlText).GetEnumerator())
			{
				while (schemeRowEnumerator.MoveNext())
				{
					if (schemeRowEnumerator.Current != null)
					{
						kpiIds.Add(Convert.ToInt32(schemeRowEnumerator.Current["FKPIID"]));
						orgIds.Add(Convert.ToInt32(schemeRowEnumerator.Current["FORGID"]));
						// The scheme name is overwritten on every row, so the last row read
						// supplies the name attached to all results.
						schemeName = Convert.ToString(schemeRowEnumerator.Current["FSchemeName"]);
					}
				}
			}
			// Without any KPI or organisation id the second query cannot form its IN lists, so an
			// empty list is returned.
			if (kpiIds.Count() == 0 || orgIds.Count() == 0)
			{
				return permissions;
			}
			// The two IN lists are independent, so any collected KPI paired with any collected
			// organisation matches, not only the pairs that came from the same row.
			sqlText = $@"select FID, FName FROM T_KDS_KPIPERMISSION_L where FID in 
                                (select FID from T_KDS_KPIPERMISSIONENTRY where FKPIID in ({string.Join(",", kpiIds)}) and FORGID in ({string.Join(",", orgIds)}) and FSCHEMEID = {SchemeId})";
			using (IEnumerator<IDataRecord> permissionRowEnumerator = DBUtils.ExecuteEnumerable(ctx, sqlText).GetEnumerator())
			{
				while (permissionRowEnumerator.MoveNext())
				{
					if (permissionRowEnumerator.Current != null)
					{
						permissions.Add(new Tuple<int, string, string>(Convert.ToInt32(permissionRowEnumerator.Current["FID"]), permissionRowEnumerator.Current["FName"].ToString(), schemeName));
					}
				}
				return permissions;
			}
		}

		/// <summary>
		/// Removes exactly one permission entry identified by its id together with KPI,
		/// organisation and scheme.
		/// </summary>
		public void DeleteKPIAuthByKPIName(Context ctx, int kpiID, int FID, int OrgId, int SchemeId)
		{
			string sql = string.Empty;
			sql = $" delete from T_KDS_KPIPERMISSIONENTRY where FID = {FID} and  FKPIID = {kpiID} and FORGID = {OrgId} and FSCHEMEID = {SchemeId}";
			DBUtils.Execute(ctx, sql);
		}

		/// <summary>
		/// Deletes the permission entries of a scheme by first collecting the KPI and organisation
		/// ids it links, the same way GetPermissionSchemeBySchemeId does. If nothing is linked, no
		/// delete runs.
		/// </summary>
		public void DeleteKPIAuthByKPIScheme(Context ctx, int SchemeId)
		{
			string sqlText = string.Empty;
			List<int> kpiIds = new List<int>();
			List<int> orgIds = new List<int>();
			sqlText = $@"select a.FKPINAME as FKPIID, b.FORGID from T_KDS_KPI a, T_KDS_KPIParamScheme b 
                                 where a.FID = b.FID and a.FID = {SchemeId}";
			using (IEnumerator<IDataRecord> recordEnumerator = DBUtils.ExecuteEnumerable(ctx, sqlText).GetEnumerator())
			{
				while (recordEnumerator.MoveNext())
				{
					if (recordEnumerator.Current != null)
					{
						kpiIds.Add(Convert.ToInt32(recordEnumerator.Current["FKPIID"]));
						orgIds.Add(Convert.ToInt32(recordEnumerator.Current["FORGID"]));
					}
				}
			}
			if (kpiIds.Count == 0 || orgIds.Count == 0)
			{
				return;
			}
			sqlText = $" delete from T_KDS_KPIPERMISSIONENTRY where FKPIID in ({string.Join(",", kpiIds)}) and FORGID in ({string.Join(",", orgIds)}) and FSCHEMEID = {SchemeId} ";
			DBUtils.Execute(ctx, sqlText);
		}

		/// <summary>
		/// True when at least one permission entry refers to the scheme id.
		/// </summary>
		public bool CheckKPISchemeIDIsUsed(Context ctx, string schemeID)
		{
			string sqlText = " select 1 from T_KDS_KPIPERMISSIONENTRY where FSchemeID = @FSCHEMEID ";
			if (DBUtils.ExecuteScalar(ctx, sqlText, 0, new SqlParam("@FSCHEMEID", KDDbType.String, schemeID)) <= 0)
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Returns the parameter ids of the custom function with this number, ordered by their
		/// sequence field so callers can map them to argument positions.
		/// </summary>
		public List<int> GetParamIdsByFormulaName(Context ctx, string formulaName)
		{
			string sqlText = " select FParameterId from T_CR_FunctionParam where FID in (select FID from T_CR_CustomFunction where FNumber = @FNUMBER) order by FSEQ";
			return (from ret in DBUtils.ExecuteEnumerable(ctx, sqlText, CommandType.Text, new SqlParam("@FNUMBER", KDDbType.String, formulaName))
			select Convert.ToInt32(ret[0])).ToList();
		}

		/// <summary>
		/// Lists (KPI name value, organisation id, scheme id) for every parameter scheme whose
		/// forbid status is 'A'.
		/// </summary>
		public List<Tuple<string, int, int>> GetKPIParamScheme(Context ctx)
		{
			string sqlText = "select a.FKPINAME, b.FORGID, b.FID  from T_KDS_KPI a inner join T_KDS_KPIParamScheme b on a.FID = b.FID and b.FFORBIDSTATUS = 'A'";
			IEnumerator<IDataRecord> recordEnumerator = DBUtils.ExecuteEnumerable(ctx, sqlText).GetEnumerator();
			List<Tuple<string, int, int>> kpiParamSchemes = new List<Tuple<string, int, int>>();
			while (recordEnumerator.MoveNext())
			{
				if (recordEnumerator.Current != null)
				{
					string kpiName = recordEnumerator.Current["FKPINAME"].ToString();
					int orgId = Convert.ToInt32(recordEnumerator.Current["FORGID"]);
					int schemeId = Convert.ToInt32(recordEnumerator.Current["FID"]);
					kpiParamSchemes.Add(new Tuple<string, int, int>(kpiName, orgId, schemeId));
				}
			}
			return kpiParamSchemes;
		}

		/// <summary>
		/// Builds one KPI definition object per tuple and saves them all in a single Save call.
		/// Item1 is the name, Item2 and Item3 are the item data type id and item type id, and Item4
		/// is the expression. The result is null when the list is empty.
		/// </summary>
		public IOperationResult ImportKPIDefFromItemDataFormula(Context ctx, List<Tuple<string, int, int, string>> LstFormular)
		{
			IMetaDataService metaDataService = ServiceFactory.GetMetaDataService(ctx);
			// The form metadata is loaded once and its BusinessInfo supplies both the object type
			// for new instances and the save schema. The metadata service is closed right after.
			FormMetadata formMetadata = metaDataService.Load(ctx, "KDS_KPIDefinition", true) as FormMetadata;
			BusinessInfo businessInfo = formMetadata.BusinessInfo;
			ServiceFactory.CloseService(metaDataService);
			DynamicObject dynamicObject = null;
			IList<DynamicObject> kpiDefinitions = new List<DynamicObject>();
			// One system time is taken before the loop, so every new definition gets identical
			// create and modify stamps.
			DateTime systemDateTime = ServiceHelper.GetService<ITimeService>().GetSystemDateTime(ctx);
			for (int i = 0; i < LstFormular.Count(); i++)
			{
				// kpiDefinition and dynamicObject refer to the same new instance, so the name and
				// the remaining fields all land on one object.
				DynamicObject kpiDefinition = (dynamicObject = (DynamicObject)businessInfo.GetDynamicObjectType().CreateInstance());
				kpiDefinition["Name"] = LstFormular[i].Item1;
				dynamicObject["ItemDataType_ID"] = Convert.ToInt32(LstFormular[i].Item2);
				dynamicObject["ItemTypeID_ID"] = Convert.ToInt32(LstFormular[i].Item3);
				dynamicObject["Express"] = LstFormular[i].Item4;
				dynamicObject["ModifyDate"] = systemDateTime;
				dynamicObject["CreateDate"] = systemDateTime;
				dynamicObject["CreatorId_Id"] = ctx.UserId;
				dynamicObject["ModifierId_Id"] = ctx.UserId;
				// The objects are written in document status 'C' and forbid status 'A', the same
				// pair the queries elsewhere in this class filter on.
				dynamicObject["DocumentStatus"] = "C";
				dynamicObject["ForbidStatus"] = "A";
				kpiDefinitions.Add(dynamicObject);
			}
			IOperationResult operationResult = null;
			if (kpiDefinitions != null && kpiDefinitions.Count() > 0)
			{
				ISaveService service = ServiceFactory.GetService<ISaveService>(ctx);
				try
				{
					OperateOption operateOption = OperateOption.Create();
					// Warnings are not ignored, and validation messages are set to be thrown
					// through the operate option.
					OperateOptionUtils.SetIgnoreWarning(operateOption, ignoreWarning: false);
					OperateOptionUtils.SetIsThrowValidationInfo(operateOption, flag: true);
					operationResult = service.Save(ctx, businessInfo, kpiDefinitions.ToArray(), operateOption, "");
					return operationResult;
				}
				finally
				{
					// The save service is closed in finally, so it is released even when Save
					// throws.
					ServiceFactory.CloseService(service);
				}
			}
			return operationResult;
		}

		/// <summary>
		/// Lists (id, localized name) of parameter schemes whose KPI row has FKPINAME equal to the
		/// given id.
		/// </summary>
		public List<Tuple<int, string>> GetKPIParamSchemeByKPIID(Context ctx, int kpiID)
		{
			string sqlText = $" select FID, FName from T_KDS_KPIParamScheme_L where FID in (select FID from T_KDS_KPI where FKPINAME = {kpiID})";
			IEnumerator<IDataRecord> recordEnumerator = DBUtils.ExecuteEnumerable(ctx, sqlText).GetEnumerator();
			List<Tuple<int, string>> paramSchemes = new List<Tuple<int, string>>();
			while (recordEnumerator.MoveNext())
			{
				if (recordEnumerator.Current != null)
				{
					paramSchemes.Add(new Tuple<int, string>(Convert.ToInt32(recordEnumerator.Current["FID"]), recordEnumerator.Current["FName"].ToString()));
				}
			}
			return paramSchemes;
		}

		/// <summary>
		/// Detaches a KPI from the given schemes and removes schemes that no longer have any KPI
		/// row. Scheme ids arrive as a comma-separated string.
		/// </summary>
		public void DeleteKPIUsedInParamScheme(Context ctx, int kpiID, string SchemeIds)
		{
			// Keeps only the parts that parse as long after trimming. For example " 5, x,7"
			// becomes "5,7", so only numbers reach the interpolated IN lists.
			SchemeIds = string.Join(",", (SchemeIds ?? string.Empty).Split(',').Select((string p) => p.Trim()).Where((string p) => long.TryParse(p, out long _)));
			List<string> deleteSqls = new List<string>();
			deleteSqls.Add($" delete from T_KDS_KPI where FID in ({SchemeIds}) and FKPINAME = {kpiID} ");
			// The two follow-up deletes run after the first and test T_KDS_KPI again. A scheme is
			// removed only if no KPI row with its id survives. The localized delete uses the same
			// test, so it does not depend on the scheme row still being present.
			deleteSqls.Add($" delete from T_KDS_KPIParamScheme where FID in ({SchemeIds}) and FID not in (select FID from T_KDS_KPI where FID in ({SchemeIds})) ");
			deleteSqls.Add($" delete from T_KDS_KPIParamScheme_L where FID in ({SchemeIds}) and FID not in (select FID from T_KDS_KPI where FID in ({SchemeIds})) ");
			// The three statements run in one transaction, so a failure leaves the schemes and
			// their links as they were.
			using (KDTransactionScope kDTransactionScope = new KDTransactionScope(TransactionScopeOption.Required))
			{
				DBUtils.ExecuteBatch(ctx, deleteSqls, deleteSqls.Count());
				kDTransactionScope.Complete();
			}
		}

		/// <summary>
		/// Returns the id of the custom function with this number, ignoring rows in document status
		/// 'Z'. The result is 0 when none exists.
		/// </summary>
		public int GetCustomFuncId(Context ctx, string customFuncName)
		{
			string sqlText = "select FID from T_CR_CustomFunction where FNUMBER= @FNUMBER and FDocumentStatus!='Z' ";
			IEnumerator<IDataRecord> recordEnumerator = DBUtils.ExecuteEnumerable(ctx, sqlText, CommandType.Text, new SqlParam("@FNUMBER", KDDbType.String, customFuncName)).GetEnumerator();
			int result = 0;
			while (recordEnumerator.MoveNext())
			{
				if (recordEnumerator.Current != null)
				{
					// Each row overwrites the result, so if several rows match, the last one read
					// wins.
					result = Convert.ToInt32(recordEnumerator.Current["FID"]);
				}
			}
			return result;
		}

		/// <summary>
		/// Returns the item data type ids configured for the custom function, one per setting row.
		/// </summary>
		public List<int> GetCustomFuncItemDataTypeIDList(Context ctx, long customFuncId)
		{
			string sqlText = $"select FITEMDATATYPE from T_CR_FunctionDataSetting where FID={customFuncId}";
			IEnumerator<IDataRecord> recordEnumerator = DBUtils.ExecuteEnumerable(ctx, sqlText).GetEnumerator();
			List<int> itemDataTypeIds = new List<int>();
			while (recordEnumerator.MoveNext())
			{
				if (recordEnumerator.Current != null)
				{
					itemDataTypeIds.Add(Convert.ToInt32(recordEnumerator.Current["FITEMDATATYPE"]));
				}
			}
			return itemDataTypeIds;
		}

		/// <summary>
		/// Uses the default account system and then resolves the main book in it. An organisation
		/// id of 0 means the current organisation, as handled by the overload.
		/// </summary>
		public long GetMainAcctBookForOrg(Context ctx, long accountOrgID)
		{
			long accountSystemID = 0L;
			accountSystemID = GetDefaultAccountSystemID(ctx);
			return GetMainAcctBookForOrg(ctx, accountSystemID, accountOrgID);
		}

		/// <summary>
		/// Reads the account system marked as default that is also approved and enabled. The result
		/// is 0 when there is none.
		/// </summary>
		public long GetDefaultAccountSystemID(Context ctx)
		{
			string sqlText = $"SELECT FACCTSYSTEMID from {"T_ORG_ACCOUNTSYSTEM"} WHERE FDocumentStatus='C' AND FForbidStatus='A' AND FIsDefault='1'";
			return DBUtils.ExecuteScalar(ctx, sqlText, 0L);
		}

		/// <summary>
		/// Finds the main account book (book type "1") for an accounting organisation. It first
		/// looks in the requested account system and then falls back to any account system. Both
		/// queries skip forbidden books and forbidden organisation entries.
		/// </summary>
		public long GetMainAcctBookForOrg(Context ctx, long accountSystemID, long accountOrgID)
		{
			long result = 0L;
			long iD;
			// With no organisation given, the current organisation is mapped to its main
			// accounting organisation first, since books are kept against main organisations.
			if (accountOrgID == 0)
			{
				iD = ctx.CurrentOrganizationInfo.ID;
				accountOrgID = GetMainOrgIDBySubOrgID(ctx, iD);
			}
			string sqlText = $@"select book.FBookID from {"T_BD_AccountBook"} book
                                            inner join T_ORG_ACCTSYSENTRY org on org.FMainOrgID=book.FAccountOrgID and org.FAcctsystemID=book.FAcctsystemID
                                            where FAccountOrgID=@FAccountOrgID and FBOOKTYPE=@FBOOKTYPE and org.FAcctsystemID=@FAcctsystemID and org.FForbidorID=0 and book.FForbidderID=0";
			SqlParam[] @params = new SqlParam[3]
			{
				new SqlParam("@FAccountOrgID", KDDbType.Int64, accountOrgID),
				new SqlParam("@FBOOKTYPE", KDDbType.String, 1L.ToString()),
				new SqlParam("@FAcctsystemID", KDDbType.Int64, accountSystemID)
			};
			// Returns 0 when the organisation has no such book in the requested account system,
			// and that 0 is what triggers the fallback query below.
			result = DBUtils.ExecuteScalar(ctx, sqlText, 0L, @params);
			if (result == 0L)
			{
				// The fallback drops the account-system condition and takes the first book found
				// by TOP 1, so the book chosen depends on the order the database returns.
				sqlText = $@"select top 1 book.FBookID from {"T_BD_AccountBook"} book
                                            inner join T_ORG_ACCTSYSENTRY org on org.FMainOrgID=book.FAccountOrgID and org.FAcctsystemID=book.FAcctsystemID
                                            where FAccountOrgID=@FAccountOrgID and FBOOKTYPE=@FBOOKTYPE and org.FForbidorID=0 and book.FForbidderID=0";
				SqlParam[] params2 = new SqlParam[2]
				{
					new SqlParam("@FAccountOrgID", KDDbType.Int64, accountOrgID),
					new SqlParam("@FBOOKTYPE", KDDbType.String, 1L.ToString())
				};
				result = DBUtils.ExecuteScalar(ctx, sqlText, 0L, params2);
			}
			return result;
		}

		/// <summary>
		/// Maps an organisation to the main accounting organisation of the default account system.
		/// Entry type 1 is required, and the account system must be approved and enabled.
		/// </summary>
		public long GetMainOrgIDBySubOrgID(Context ctx, long subOrgID)
		{
			StringBuilder sqlBuilder = new StringBuilder();
			// The first branch finds the main organisation that lists the given id as one of its
			// sub-organisations.
			sqlBuilder.AppendFormat(" SELECT T1.FMainOrgID \r\n                                    FROM {0} T1 INNER JOIN {1} T2 ON T2.FEntryID=T1.FEntryID \r\n                                    INNER JOIN {2} T3 ON T3.FAcctSystemID=T1.FAcctSystemID \r\n                                    WHERE T3.FIsdefault='1' AND T1.FACOUNTTYPE=1 AND T3.FForbidStatus='A' \r\n                                    AND T3.FDocumentStatus='C' AND T2.FSubOrgID = @FSubOrgID ", "T_ORG_ACCTSYSENTRY", "T_ORG_ACCTSYSDETAIL", "T_ORG_ACCOUNTSYSTEM");
			sqlBuilder.AppendLine(" UNION ");
			// The second branch covers an organisation that is itself a main organisation. Both
			// parameters carry the same id for this reason. UNION removes the duplicate when both
			// branches match.
			sqlBuilder.AppendFormat(" SELECT T1.FMainOrgID \r\n                                    FROM {0} T1 INNER JOIN {1} T2 ON T2.FAcctSystemID = T1.FAcctSystemID \r\n                                    WHERE T2.FIsdefault='1' AND T1.FACOUNTTYPE=1 AND T2.FForbidStatus='A' \r\n                                    and T2.FDocumentStatus='C'  AND T1.FMainOrgID= @FMainOrgID ", "T_ORG_ACCTSYSENTRY", "T_ORG_ACCOUNTSYSTEM");
			// Returns 0 when neither branch matches, and callers such as GetAcctBookUnderDataRight
			// check for that 0.
			return DBUtils.ExecuteScalar(ctx, sqlBuilder.ToString(), 0L, new SqlParam("@FSubOrgID", KDDbType.Int64, subOrgID), new SqlParam("@FMainOrgID", KDDbType.Int64, subOrgID));
		}

		/// <summary>
		/// Returns the requested book when the user may see it, otherwise the first visible book,
		/// and 0 when no book is visible. For example, with visible books [7, 9] a request for 9
		/// returns 9 and a request for 5 returns 7.
		/// </summary>
		public long GetRightAcctBookId(IDynamicFormView view, Context ctx, long acctBookId)
		{
			string arg = string.Empty;
			long result = 0L;
			List<long> permissionOrgIdList = GetPermissionOrgIdList(ctx, "BD_AccountBook");
			// "0" stands in for an empty organisation list so that the IN clause built later stays
			// valid SQL, and it matches no organisation.
			if (permissionOrgIdList.Count == 0)
			{
				arg = "0";
			}
			else
			{
				arg = string.Join(",", permissionOrgIdList);
			}
			// The parent view's form id becomes the lookup's parent form, so the data permission
			// is checked in that form's context.
			DynamicObjectCollection acctBookUnderDataRight = GetAcctBookUnderDataRight(ctx, view.ParentFormView.OpenParameter.FormId, arg);
			if (acctBookUnderDataRight == null || acctBookUnderDataRight.Count == 0)
			{
				return result;
			}
			// FirstOrDefault gives 0 when the book is not visible. A requested id of 0 therefore
			// also falls through to the first visible book.
			long matchedBookId = (from p in acctBookUnderDataRight
			where long.Parse(p["FBOOKID"].ToString()) == acctBookId
			select long.Parse(p["FBOOKID"].ToString())).FirstOrDefault();
			if (matchedBookId > 0)
			{
				result = acctBookId;
				return result;
			}
			result = long.Parse(acctBookUnderDataRight[0]["FBOOKID"].ToString());
			return result;
		}

		/// <summary>
		/// Returns the organisations in which the user holds the given permission item on the form,
		/// with permission control switched on for the business object.
		/// </summary>
		public List<long> GetPermissionOrgIdList(Context ctx, string formId)
		{
			BusinessObject businessObject = new BusinessObject();
			businessObject.Id = formId;
			businessObject.PermissionControl = 1;
			IPermissionService permissionService = ServiceFactory.GetPermissionService(ctx);
			return permissionService.GetPermissionOrg(ctx, businessObject, "6e44119a58cb4a8e86f6c385e14a17ad");
		}

		/// <summary>
		/// Runs a data-permission-aware lookup of book ids on the BD_AccountBook form for the given
		/// accounting organisations. strOrgID is inserted into the filter as raw text.
		/// </summary>
		public DynamicObjectCollection GetAcctBookUnderDataRight(Context ctx, string formID, string strOrgID)
		{
			long mainOrgIDBySubOrgID = GetMainOrgIDBySubOrgID(ctx, ctx.CurrentOrganizationInfo.ID);
			if (mainOrgIDBySubOrgID == 0L)
			{
				mainOrgIDBySubOrgID = ctx.CurrentOrganizationInfo.ID;
			}
			QuickLookupParemeter quickLookupParemeter = new QuickLookupParemeter();
			quickLookupParemeter.FormId = "BD_AccountBook";
			quickLookupParemeter.SelectItems = SelectorItemInfo.CreateItems("FBOOKID");
			quickLookupParemeter.ParentFormId = formID;
			quickLookupParemeter.FilterClauseWihtKey = $"FACCOUNTORGID in ({strOrgID})";
			quickLookupParemeter.IsLookUp = true;
			quickLookupParemeter.RequiresDataPermission = true;
			QuickLookupParemeter quickLookupParemeter2 = quickLookupParemeter;
			IQueryService service = ServiceHelper.GetService<IQueryService>();
			return service.GetDynamicObjectCollection(ctx, quickLookupParemeter2, null);
		}

		/// <summary>
		/// Reads the GL current year stored for the book in the system profile, returning 0 when
		/// none is set.
		/// </summary>
		public int GetAccountBookCurrentYear(Context ctx, long accountBookID)
		{
			string sqlText = $@"SELECT FValue FROM {"T_BAS_SYSTEMPROFILE"} where FCategory='GL' And FAccountBookID=@FAccountBookID And FKey='CurrentYear'";
			SqlParam param = new SqlParam("@FAccountBookID", KDDbType.Int64, accountBookID);
			return DBUtils.ExecuteScalar(ctx, sqlText, 0, param);
		}

		/// <summary>
		/// Reads the GL current period the same way as the year, returning 0 when none is set.
		/// </summary>
		public int GetAccountBookCurrentPeriod(Context ctx, long accountBookID)
		{
			string sqlText = $@"SELECT FValue FROM {"T_BAS_SYSTEMPROFILE"} where FCategory='GL' And FAccountBookID=@FAccountBookID And FKey='CurrentPeriod'";
			SqlParam param = new SqlParam("@FAccountBookID", KDDbType.Int64, accountBookID);
			return DBUtils.ExecuteScalar(ctx, sqlText, 0, param);
		}

		/// <summary>
		/// Returns the number of periods in the accounting calendar linked to the book, or 0 when
		/// the book is unknown.
		/// </summary>
		public int GetMaxPeriod(Context ctx, long bookId)
		{
			string sqlText = "SELECT A.FPERIODCOUNT FROM T_BD_ACCOUNTCALENDAR A INNER JOIN T_BD_ACCOUNTBOOK B ON B.FPERIODID=A.FID WHERE B.FBOOKID=@FBOOKID";
			SqlParam[] @params = new SqlParam[1]
			{
				new SqlParam("@FBOOKID", KDDbType.Int64, bookId)
			};
			return DBUtils.ExecuteScalar(ctx, sqlText, 0, @params);
		}

		public string GetRptSampleId(Context ctx, string rptSampleInfo)
		{
			return KDSCalSvcCommonFunction.GetRptSampleId(ctx, rptSampleInfo);
		}

		public Tuple<int, int> GetGLPeriodByPolicyAndDate(Context ctx, long policyId, DateTime date)
		{
			return global::Kingdee.BOS.App.KDSCaculateService.CommonHelper.GetGLPeriodByPolicyAndDate(ctx, policyId, date);
		}

		/// <summary>
		/// Uses an empty report type, which selects all statement kinds in the overload.
		/// </summary>
		public List<MainRptItemData> GetMainRptItemData(Context ctx, int year, int period)
		{
			return GetMainRptItemData(ctx, year, period, "");
		}

		/// <summary>
		/// Returns report item data grouped into one entry per sheet for the organisations the user
		/// may see. The data comes from the item data table of the year's filed partition and is
		/// limited to one year and period.
		/// </summary>
		public List<MainRptItemData> GetMainRptItemData(Context ctx, int year, int period, string rptType)
		{
			List<MainRptItemData> mainRptItemDataList = new List<MainRptItemData>();
			List<long> permissionOrgIdList = GetPermissionOrgIdList(ctx, "KDS_Report");
			// Without any permitted organisation there is nothing to read, and returning early
			// also avoids an empty IN list.
			if (permissionOrgIdList.Count == 0)
			{
				return mainRptItemDataList;
			}
			// The filed year picks which physical item data table ItemDataFileTableModel names, so
			// the same query can read archived years.
			int itemDataFiledYear = ServiceFactory.GetKDSCommonService(ctx).GetItemDataFiledYear(ctx, year);
			ItemDataFileTableModel itemDataFileTableModel = new ItemDataFileTableModel(itemDataFiledYear);
			string sheetNameFilter = "";
			// The report type chooses sheet-name prefix patterns. "balance", "cashflow" and
			// "profit" each match their own prefixes, with profit allowing two. A blank type
			// matches all four prefixes. Matching is case-insensitive through ToLowerInvariant.
			sheetNameFilter = ((!string.IsNullOrWhiteSpace(rptType)) ? ((rptType.ToLowerInvariant() == "balance") ? $"krid.FSheetName like '{"资产负债"}%'" : ((rptType.ToLowerInvariant() == "cashflow") ? $"krid.FSheetName like '{"现金流量"}%'" : ((!(rptType.ToLowerInvariant() == "profit")) ? "" : $"(krid.FSheetName like '{"利润"}%' or krid.FSheetName like '{"损益"}%')"))) : $"(krid.FSheetName like '{"资产负债"}%' or krid.FSheetName like '{"现金流量"}%' or krid.FSheetName like '{"利润"}%' or krid.FSheetName like '{"损益"}%')");
			StringBuilder sqlBuilder = new StringBuilder();
			sqlBuilder.AppendLine(" Select oo.FOrgId,oo.FNumber as FOrgNumber,ool.FName as FOrgName,bri.FNumber as FRptItemNumber,bril.FItemName as FRptItemName,krid.FYear as FYear,krid.FPeriod as FPeriod,\r\n                    bc.FNumber as FCyNumber,bc.FCode as FCyCode,bcl.FName as FCyName,bc.FAmountDigits as FMoneyAmountDigits,\r\n                    bau.FNumber as FCurrUnitNumber,baul.FName as FCurrUnitName,\r\n                    bridt.FNumber as FItemDataTypeNumber,bridtl.FName as FItemDataTypeName,\r\n                    krid.FAmount,krid.FSheetId,krid.FSheetName,krid.FModifyDate");
			sqlBuilder.AppendFormat("   From {0}   krid ", itemDataFileTableModel.KDS_RptItemData);
			sqlBuilder.AppendLine("     Inner Join T_Org_Organizations  oo  On oo.FOrgId = krid.FOrgId ");
			// Each _l join is a LEFT JOIN limited to the user's locale id, so a row without a
			// translation still appears with a null name.
			sqlBuilder.AppendFormat("   Left Join T_Org_Organizations_l  ool  On oo.FOrgId = ool.FOrgId  And ool.FLocaleId = {0} ", ctx.UserLocale.LCID);
			sqlBuilder.AppendLine("     Inner Join T_BD_RptItem  bri  On krid.FRptItemId = bri.FItemId ");
			sqlBuilder.AppendFormat("   Left Join T_BD_RptItem_l  bril  On bri.FItemId = bril.FItemId And bril.FLocaleId = {0} ", ctx.UserLocale.LCID);
			sqlBuilder.AppendLine("     Inner Join T_BD_Currency  bc On krid.FCurrencyId = bc.FCurrencyId ");
			sqlBuilder.AppendFormat("   Left Join T_BD_Currency_l  bcl On bcl.FCurrencyId = bc.FCurrencyId And bcl.FLocaleId = {0} ", ctx.UserLocale.LCID);
			sqlBuilder.AppendLine("     Inner Join T_BD_AmountUnit  bau On krid.FCurrUnitId = bau.FId ");
			sqlBuilder.AppendFormat("   Left Join T_BD_AmountUnit_l  baul On baul.FId = bau.FId And baul.FLocaleId = {0} ", ctx.UserLocale.LCID);
			sqlBuilder.AppendLine("     Inner Join T_BD_RptItemDataType  bridt  On krid.FItemDataTypeId = bridt.FDataTypeId ");
			sqlBuilder.AppendFormat("   Left Join T_BD_RptItemDataType_l  bridtl  On bridt.FDataTypeId = bridtl.FDataTypeId And bridtl.FLocaleId = {0} ", ctx.UserLocale.LCID);
			sqlBuilder.AppendFormat("   Where krid.FRptType=1 And krid.FCycleId=4 And {0} And krid.FORGID in({1})", sheetNameFilter, string.Join(",", permissionOrgIdList));
			sqlBuilder.AppendLine("     And krid.FYear=@Year And krid.FPeriod=@Period");
			// Sorting by sheet id keeps the rows of one sheet together, which the grouping loop
			// below relies on.
			sqlBuilder.AppendLine("     Order by krid.FSheetId");
			List<SqlParam> sqlParams = new List<SqlParam>();
			sqlParams.Add(new SqlParam("@Year", KDDbType.Int32, year));
			sqlParams.Add(new SqlParam("@Period", KDDbType.Int32, period));
			string previousSheetId = "";
			string sheetId = "";
			using (IDataReader dataReader = DBUtils.ExecuteReader(ctx, sqlBuilder.ToString(), sqlParams))
			{
				// This instance is replaced when the first row is read, because the initial previousSheetId
				// of "" never equals a real sheet id.
				MainRptItemData mainRptItemData = new MainRptItemData();
				while (dataReader.Read())
				{
					sheetId = dataReader["FSheetId"].ToString();
					// A new group starts only when the sheet id changes from the previous row.
					// Rows of one sheet that were not adjacent would split into separate entries.
					if (sheetId != previousSheetId)
					{
						mainRptItemData = new MainRptItemData();
						mainRptItemData.RecordId = sheetId;
						mainRptItemData.OrgId = Convert.ToInt64(dataReader["FOrgId"]);
						mainRptItemData.OrgNumber = dataReader["FOrgNumber"].ToString();
						mainRptItemData.OrgName = dataReader["FOrgName"].ToString();
						string sheetName = dataReader["FSheetName"].ToString();
						mainRptItemData.RptName = sheetName;
						mainRptItemData.RptType = GetRptTypeByName(sheetName);
						mainRptItemData.Year = Convert.ToInt32(dataReader["FYear"]);
						mainRptItemData.Period = Convert.ToInt32(dataReader["FPeriod"]);
						mainRptItemData.CurrencyNumber = dataReader["FCyNumber"].ToString();
						mainRptItemData.CurrencyCode = dataReader["FCyCode"].ToString();
						mainRptItemData.CurrencyName = dataReader["FCyName"].ToString();
						mainRptItemData.CurrUnitNumber = dataReader["FCurrUnitNumber"].ToString();
						mainRptItemData.CurrUnitName = dataReader["FCurrUnitName"].ToString();
						// The modify date is formatted as text with the pattern shown, and the
						// group takes it from the sheet's first row.
						mainRptItemData.ModifyDate = Convert.ToDateTime(dataReader["FModifyDate"]).ToString("yyyy-MM-dd HH:mm:ss");
						mainRptItemDataList.Add(mainRptItemData);
					}
					// Each row adds one item with its number, name, data type and amount to the
					// current sheet's entry.
					ItemData item = new ItemData(dataReader["FRptItemNumber"].ToString(), dataReader["FRptItemName"].ToString(), dataReader["FItemDataTypeNumber"].ToString(), dataReader["FItemDataTypeName"].ToString(), Convert.ToDecimal(dataReader["FAmount"]));
					mainRptItemData.ItemDataList.Add(item);
					previousSheetId = sheetId;
				}
				return mainRptItemDataList;
			}
		}

		/// <summary>
		/// Classifies a sheet name by keyword. The checks run in order and later matches overwrite
		/// earlier ones, so a name containing both the Balance keyword and a Profit keyword yields
		/// "Profit". Names without any keyword keep the fixed default label.
		/// </summary>
		private string GetRptTypeByName(string sheetName)
		{
			string result = "未知";
			if (sheetName.IndexOf("资产负债") >= 0)
			{
				result = "Balance";
			}
			if (sheetName.IndexOf("现金流量") >= 0)
			{
				result = "CashFlow";
			}
			if (sheetName.IndexOf("利润") >= 0 || sheetName.IndexOf("损益") >= 0)
			{
				result = "Profit";
			}
			return result;
		}

		/// <summary>
		/// Reads four bill global parameters for the form and maps each to true when its value is
		/// "1". If the form has no parameter row, the dictionary comes back empty.
		/// </summary>
		public Dictionary<string, bool> GetOwnerPermission(Context ctx, string formId)
		{
			Dictionary<string, bool> permissions = new Dictionary<string, bool>();
			string sql = "SELECT FSAMEPERSONUNAUDIT,FISSAMEDELMAKER,FISNOTSAMEAUDITORMAKER,FISSAMEMODIFYMAKER FROM t_BAS_BillGlobalParameter WHERE FFORMID=@FFORMID";
			SqlParam param = new SqlParam("@FFORMID", KDDbType.AnsiString, formId);
			using (IDataReader dataReader = DBUtils.ExecuteReader(ctx, sql, param))
			{
				// Only the first row is read, so one form is expected to have a single parameter
				// row.
				if (dataReader.Read())
				{
					permissions.Add("SAMEPERSONUNAUDIT", dataReader["FSAMEPERSONUNAUDIT"].ToString() == "1");
					permissions.Add("ISSAMEDELMAKER", dataReader["FISSAMEDELMAKER"].ToString() == "1");
					permissions.Add("ISNOTSAMEAUDITORMAKER", dataReader["FISNOTSAMEAUDITORMAKER"].ToString() == "1");
					permissions.Add("ISSAMEMODIFYMAKER", dataReader["FISSAMEMODIFYMAKER"].ToString() == "1");
				}
			}
			return permissions;
		}

		public long GetMaterialMasterIdByNumber(Context ctx, string number)
		{
			return KDSCalSvcCommonFunction.GetMaterialMasterIdByNumber(ctx, number);
		}

		/// <summary>
		/// Copies the print settings saved under the old sheet id to the new sheet id by
		/// INSERT…SELECT. It returns true when at least one row was copied. A null new id is stored
		/// as an empty string.
		/// </summary>
		public bool CopyPageSetting(Context ctx, string oldSheetId, string newSheetId)
		{
			// The new FID is generated once in C# and written into the SQL text, so every row
			// copied by this statement gets the same FID.
			string sqlText = $@"INSERT INTO T_BAS_USERPARAMETER(FID,FKEY,FPARAMETEROBJID,FPARAMETERS)
                        SELECT '{Guid.NewGuid().ToString()}','{"KDS_PrintInfo"}',@NEWPARAMETEROBJID,FPARAMETERS
                        FROM T_BAS_USERPARAMETER
                        WHERE  FKEY='{"KDS_PrintInfo"}' AND FPARAMETEROBJID=@FPARAMETEROBJID";
			List<SqlParam> paramList = new List<SqlParam>
			{
				new SqlParam("@NEWPARAMETEROBJID", KDDbType.AnsiString, newSheetId ?? string.Empty),
				new SqlParam("@FPARAMETEROBJID", KDDbType.AnsiString, oldSheetId)
			};
			return DBUtils.Execute(ctx, sqlText, paramList) > 0;
		}

		/// <summary>
		/// True only when the local service tray check is configured as "1" and the current client
		/// is a Form client.
		/// </summary>
		public bool OpenRptClientUseLocalAction(Context ctx)
		{
			return CommonUtil.GetTypeKeyConfig("AutoCheckLocalServiceTray") == "1" && ctx.ClientType == ClientType.Form;
		}

		/// <summary>
		/// Returns the flex item's value type, looked up either by its value source or, when
		/// isFlexItemId is set, by its own id. Both cases use the same parameter. The result is an
		/// empty string when there is no match.
		/// </summary>
		public string GetDetailType(Context ctx, string valueSource, bool isFlexItemId = false)
		{
			string sqlText = string.Empty;
			if (!isFlexItemId)
			{
				sqlText = $"SELECT FVALUETYPE FROM {"T_BD_FLEXITEMPROPERTY"} F WHERE FVALUESOURCE=@VALUESOURCE";
			}
			else
			{
				sqlText = $"SELECT FVALUETYPE FROM {"T_BD_FLEXITEMPROPERTY"} F WHERE FID=@VALUESOURCE";
			}
			return DBUtils.ExecuteScalar(ctx, sqlText, string.Empty, new SqlParam("@VALUESOURCE", KDDbType.String, valueSource));
		}

		/// <summary>
		/// True when the flex item's value source is a base data type whose strategy type counts as
		/// organisation-separated.
		/// </summary>
		public bool DetailStrategytypeStatus(Context ctx, string valueSource)
		{
			StringBuilder sqlBuilder = new StringBuilder();
			// ISNULL turns a missing strategy type into 0 before it reaches the parser. DISTINCT
			// collapses identical values.
			sqlBuilder.Append("SELECT DISTINCT ISNULL(T.FSTRATEGYTYPE,0) AS FSTRATEGYTYPE ");
			sqlBuilder.AppendFormat("FROM {0} B ", "T_BD_FLEXITEMPROPERTY");
			sqlBuilder.Append("INNER JOIN T_META_LOOKUPCLASS C ON C.FFORMID=B.FVALUESOURCE ");
			sqlBuilder.Append("INNER JOIN T_META_BASEDATATYPE T ON B.FVALUESOURCE=T.FBASEDATATYPEID ");
			sqlBuilder.Append("AND B.FVALUESOURCE=@FVALUESOURCE ");
			DynamicObjectCollection dynamicObjectCollection = DBUtils.ExecuteDynamicObject(ctx, sqlBuilder.ToString(), null, null, CommandType.Text, new SqlParam("@FVALUESOURCE", KDDbType.String, valueSource));
			// Only the first returned row is checked, so if several strategy types come back, the
			// row order decides.
			if (dynamicObjectCollection != null && dynamicObjectCollection.Count > 0 && BaseDataIsOrgSepr(dynamicObjectCollection[0]["FSTRATEGYTYPE"]))
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Parses the strategy type as an integer, casts it to the enum and asks BaseDataField
		/// whether it is an organisation-separated type. Empty or non-numeric input gives false.
		/// </summary>
		private static bool BaseDataIsOrgSepr(object objStrategyType)
		{
			if (!Kingdee.BOS.Util.ObjectUtils.IsNullOrEmptyOrWhiteSpace(objStrategyType))
			{
				int result = 0;
				bool parsed = int.TryParse(objStrategyType.ToString(), out result);
				if (parsed)
				{
					Enu_BaseDataStrategyType type = (Enu_BaseDataStrategyType)result;
					return BaseDataField.CheckOrgSeprStrategyType(type);
				}
			}
			return false;
		}

		/// <summary>
		/// Lists the sub-organisations that an accounting organisation covers in the given account
		/// system. Sub-organisations not in document status 'C' and forbid status 'A' are excluded
		/// by the join.
		/// </summary>
		public List<long> GetOrgIdsdByAccountOrgId(Context ctx, long acctSystemId, long OrgId)
		{
			string sqlText = "SELECT T2.FSUBORGID FROM T_ORG_ACCTSYSDETAIL T2 INNER JOIN  T_ORG_ACCTSYSENTRY T1 ON  T1.FENTRYID = T2.FENTRYID\r\nINNER JOIN T_ORG_ACCOUNTSYSTEM T0 ON  T0.FACCTSYSTEMID = T1.FACCTSYSTEMID\r\nINNER JOIN  T_ORG_ORGANIZATIONS ST21  ON T2.FSUBORGID=ST21.FORGID AND ST21.FDOCUMENTSTATUS = 'C' AND ST21.FFORBIDSTATUS = 'A'\r\nWHERE T0.FACCTSYSTEMID = @FACCTSYSTEMID AND T1.FMAINORGID =@FMAINORGID ";
			List<SqlParam> sqlParams = new List<SqlParam>();
			sqlParams.Add(new SqlParam("@FACCTSYSTEMID", KDDbType.Int64, acctSystemId));
			sqlParams.Add(new SqlParam("@FMAINORGID", KDDbType.Int64, OrgId));
			List<long> subOrgIds = new List<long>();
			using (IDataReader dataReader = DBUtils.ExecuteReader(ctx, sqlText, sqlParams))
			{
				while (dataReader.Read())
				{
					subOrgIds.Add(DBReaderUtils.GetValue<long>(dataReader, "FSUBORGID"));
				}
			}
			return subOrgIds;
		}

		/// <summary>
		/// Maps each lookup form id to its number field name. A repeated form id keeps the value
		/// from the row read last.
		/// </summary>
		public Dictionary<string, string> GetNumberFieldName(Context ctx)
		{
			Dictionary<string, string> numberFieldNames = new Dictionary<string, string>();
			string sqlText = "SELECT FNUMBERFIELDNAME,FFORMID FROM T_META_LOOKUPCLASS ";
			using (IDataReader dataReader = DBUtils.ExecuteReader(ctx, sqlText))
			{
				while (dataReader.Read())
				{
					numberFieldNames[dataReader["FFORMID"].ToString()] = dataReader["FNUMBERFIELDNAME"].ToString();
				}
			}
			return numberFieldNames;
		}

		public static bool UpdateReCalTime(Context ctx, string rptId)
		{
			return true;
		}

		/// <summary>
		/// Maps account books to their accounting policy, reading only books in document status 'C'
		/// and forbid status 'A'. An empty input returns an empty map without querying, and books
		/// that are not found are simply absent.
		/// </summary>
		public static Dictionary<long, long> GetAcctPolicyByBook(Context ctx, long[] bookIds)
		{
			Dictionary<long, long> policyIdByBookId = new Dictionary<long, long>();
			if (bookIds.Length == 0)
			{
				return policyIdByBookId;
			}
			// Duplicates are removed first. The ids go in as an integer table parameter split by
			// fn_StrSplit, and the cardinality hint is set to the number of distinct ids.
			long[] distinctBookIds = bookIds.Distinct().ToArray();
			string sqlText = $@"SELECT K.FBOOKID,K.FACCTPOLICYID FROM T_BD_ACCOUNTBOOK K WHERE K.FDOCUMENTSTATUS='C' AND FFORBIDSTATUS='A'
                            AND EXISTS (SELECT /*+ cardinality(B {distinctBookIds.Length}) */ FID FROM TABLE(fn_StrSplit(@IDS, ',',1)) B WHERE B.FID=K.FBOOKID)";
			using (IDataReader dataReader = DBUtils.ExecuteReader(ctx, sqlText, new SqlParam("@IDS", KDDbType.udt_inttable, distinctBookIds)))
			{
				while (dataReader.Read())
				{
					policyIdByBookId[Convert.ToInt64(dataReader["FBOOKID"])] = Convert.ToInt64(dataReader["FACCTPOLICYID"]);
				}
			}
			return policyIdByBookId;
		}

		/// <summary>
		/// True when none of the listed reports has an auditor other than the current user. An
		/// empty list returns true without querying.
		/// </summary>
		public bool GetNotSameRejectMaker(Context ctx, string[] rptIds)
		{
			if (rptIds.Length == 0)
			{
				return true;
			}
			string[] distinctRptIds = rptIds.Distinct().ToArray();
			// Counts listed reports whose FAUDITORID differs from the current user. The ids are
			// passed as a string table parameter.
			string sqlText = $@"SELECT COUNT(1) FROM T_KDS_RPT T WHERE EXISTS (SELECT /*+ cardinality(B {distinctRptIds.Length}) */ FID FROM TABLE(fn_StrSplit(@IDS, ',',2)) B WHERE B.FID=T.FRPTID) AND T.FAUDITORID!=@FAUDITORID";
			SqlParam[] @params = new SqlParam[2]
			{
				new SqlParam("@IDS", KDDbType.udt_stringtable, distinctRptIds),
				new SqlParam("@FAUDITORID", KDDbType.Int64, ctx.UserId)
			};
			return DBUtils.ExecuteScalar(ctx, sqlText, 0, @params) == 0;
		}

		/// <summary>
		/// Maps report item numbers to their show name in the user's locale. Numbers without a name
		/// row in that locale are left out of the result.
		/// </summary>
		public Dictionary<string, string> GetItemNameByNumber(Context ctx, IList<string> itemNumber)
		{
			Dictionary<string, string> itemNames = new Dictionary<string, string>();
			if (itemNumber == null || itemNumber.Count == 0)
			{
				return itemNames;
			}
			string[] distinctItemNumbers = itemNumber.Distinct().ToArray();
			string sqlWithCardinality = StringUtils.GetSqlWithCardinality(distinctItemNumbers.Length, "@IDS", 2, true);
			// GetSqlWithCardinality supplies the table expression over @IDS that the join uses to
			// limit items to the requested numbers.
			string sqlText = "SELECT M.FNUMBER,ML.FRPTSHOWNAME FROM T_BD_RPTITEM M \r\n                            LEFT JOIN T_BD_RPTITEM_L ML ON M.FITEMID=ML.FITEMID\r\n                            INNER JOIN " + sqlWithCardinality + " A ON M.FNUMBER=A.FID WHERE FLOCALEID=@FLOCALEID";
			List<SqlParam> sqlParams = new List<SqlParam>();
			sqlParams.Add(new SqlParam("@IDS", KDDbType.udt_stringtable, distinctItemNumbers));
			sqlParams.Add(new SqlParam("@FLOCALEID", KDDbType.Int32, ctx.UserLocale.LCID));
			using (IDataReader dataReader = DBUtils.ExecuteReader(ctx, sqlText, sqlParams))
			{
				while (dataReader.Read())
				{
					itemNames[Convert.ToString(dataReader["FNUMBER"])] = Convert.ToString(dataReader["FRPTSHOWNAME"]);
				}
			}
			return itemNames;
		}

		public Dictionary<string, string> GetLocaleShowName(Context ctx, IList<string> showName)
		{
			Dictionary<string, string> localeShowNames = new Dictionary<string, string>();
			return localeShowNames;
		}

		/// <summary>
		/// Resolves texts to their stored text id and returns, per id, the text in each locale (or
		/// only the given locale when curLocaleId is above 0). Texts that are not stored are
		/// skipped.
		/// </summary>
		public Dictionary<long, Dictionary<int, LocaleValue>> GetMultLocaleShowName(Context ctx, IList<string> showName, int curLocaleId = 0)
		{
			Dictionary<long, Dictionary<int, LocaleValue>> localeValuesById = new Dictionary<long, Dictionary<int, LocaleValue>>();
			if (showName == null || showName.Count == 0)
			{
				return localeValuesById;
			}
			string[] distinctTexts = showName.Distinct().ToArray();
			string sqlWithCardinality = StringUtils.GetSqlWithCardinality(distinctTexts.Length, "@IDS", 3, true);
			string sqlText = $"SELECT EL.FID,EL.FTEXT FROM T_KDS_RPTLOCALE_L EL INNER JOIN {sqlWithCardinality} A ON A.FID=EL.FTEXT ";
			Dictionary<string, long> idsByText = new Dictionary<string, long>();
			using (IDataReader dataReader = DBUtils.ExecuteReader(ctx, sqlText, new SqlParam("@IDS", KDDbType.udt_nvarchartable, distinctTexts)))
			{
				while (dataReader.Read())
				{
					// If the same text is stored under several ids, the id read last wins for that
					// text.
					idsByText[Convert.ToString(dataReader["FTEXT"])] = Convert.ToInt64(dataReader["FID"]);
				}
			}
			if (idsByText.Count == 0)
			{
				return localeValuesById;
			}
			long[] distinctTextIds = idsByText.Values.Distinct().ToArray();
			sqlWithCardinality = StringUtils.GetSqlWithCardinality(distinctTextIds.Length, "@IDS", 1, true);
			// The RIGHT JOIN keeps every requested id. The order by report id descending sets
			// which row is written last into the per-locale dictionary below when one id has
			// several rows in one locale.
			sqlText = $"SELECT EL.FID,EL.FLOCALEID,EL.FTEXT FROM T_KDS_RPTLOCALE_L EL LEFT JOIN T_KDS_RPTLOCALE E ON EL.FID=E.FID RIGHT JOIN {sqlWithCardinality} A ON A.FID=EL.FID {((curLocaleId > 0) ? (" WHERE EL.FLOCALEID=" + curLocaleId) : string.Empty)} ORDER BY E.FRPTID DESC";
			DynamicObjectCollection l_dt = DBUtils.ExecuteDynamicObject(ctx, sqlText, null, null, CommandType.Text, new SqlParam("@IDS", KDDbType.udt_inttable, distinctTextIds));
			string[] textsToMap = distinctTexts;
			foreach (string key in textsToMap)
			{
				if (!idsByText.TryGetValue(key, out long textId))
				{
					continue;
				}
				// The collection is scanned once for each text, filtering rows by the resolved id.
				IEnumerable<DynamicObject> localeRows = from p in l_dt
				where Convert.ToInt64(p["FID"]) == textId
				select p;
				Dictionary<int, LocaleValue> valuesByLocale = new Dictionary<int, LocaleValue>();
				foreach (DynamicObject item in localeRows)
				{
					int localeId = Convert.ToInt32(item["FLOCALEID"]);
					// Keyed by locale, so for a given locale the last row processed supplies the
					// text.
					valuesByLocale[localeId] = new LocaleValue(Convert.ToString(item["FTEXT"]), localeId);
				}
				localeValuesById[textId] = valuesByLocale;
			}
			return localeValuesById;
		}

		/// <summary>
		/// Stores cell texts as tuples (text id, locale id, text). A zero id requests a new text
		/// id. Each id is linked to the report and sheet, and each (id, locale) text is inserted or
		/// updated. All statements run in one transaction.
		/// </summary>
		public bool UpdateNotItemInfo(Context ctx, string rptId, string sheetId, IList<Tuple<long, int, string>> CellInfo)
		{
			if (CellInfo == null || CellInfo.Count == 0)
			{
				return true;
			}
			// Counts the tuples with id 0, which is how many new ids the sequence must supply.
			int newIdCount = CellInfo.Where((Tuple<long, int, string> p) => p.Item1 == 0).Select((Tuple<long, int, string> w) => w.Item1).Count();
			IDBService service = ServiceFactory.GetService<IDBService>(ctx);
			if (newIdCount > 0)
			{
				IList<Tuple<long, int, string>> cellsWithIds = new List<Tuple<long, int, string>>();
				IEnumerable<long> newTextIds = service.GetSequenceInt64(ctx, "T_KDS_RPTLOCALE", newIdCount);
				int nextIdIndex = 0;
				// New ids are handed out in list order. For example [(0,L1,"A"), (15,L2,"B"),
				// (0,L2,"C")] becomes [(n1,L1,"A"), (15,L2,"B"), (n2,L2,"C")]. Two zero entries
				// therefore never share an id.
				foreach (Tuple<long, int, string> item in CellInfo)
				{
					if (item.Item1 == 0)
					{
						cellsWithIds.Add(new Tuple<long, int, string>(newTextIds.ElementAt(nextIdIndex), item.Item2, item.Item3));
						nextIdIndex++;
						continue;
					}
					cellsWithIds.Add(item);
				}
				// From here on the rewritten list is used, so every tuple carries a real id.
				CellInfo = cellsWithIds;
			}
			IList<long> distinctIds = (from p in CellInfo
			select p.Item1).Distinct().ToList();
			List<SqlObject> sqlObjects = new List<SqlObject>();
			foreach (long textId in distinctIds)
			{
				// A blank report or sheet id is stored as a single space, and the same value goes
				// into both the MERGE match and the insert parameters.
				string storedRptId = (Kingdee.BOS.Util.ObjectUtils.IsNullOrEmptyOrWhiteSpace(rptId) ? " " : rptId);
				string storedSheetId = (Kingdee.BOS.Util.ObjectUtils.IsNullOrEmptyOrWhiteSpace(sheetId) ? " " : sheetId);
				// Quotes are doubled because the ids are written into the MERGE source as
				// literals, while the inserted values still go through parameters.
				string rptIdLiteral = storedRptId.Replace("'", "''");
				string sheetIdLiteral = storedSheetId.Replace("'", "''");
				// The link row (id, report, sheet) is inserted only when the ON condition finds no
				// match, so running this again for the same link adds nothing.
				string sql = $@"MERGE INTO T_KDS_RPTLOCALE A
                    USING (SELECT DISTINCT {textId} FID,'{rptIdLiteral}' FRPTID,'{sheetIdLiteral}' FSHEETID FROM T_KDS_RPTLOCALE) B
                    ON(A.FID=B.FID AND A.FRPTID=B.FRPTID AND A.FSHEETID=B.FSHEETID) WHEN NOT MATCHED THEN INSERT (FID,FRPTID,FSHEETID) VALUES(@FID,@FRPTID,@FSHEETID) ";
				List<SqlParam> parameters = new List<SqlParam>
				{
					new SqlParam("@FID", KDDbType.Int64, textId),
					new SqlParam("@FRPTID", KDDbType.AnsiString, storedRptId),
					new SqlParam("@FSHEETID", KDDbType.AnsiString, storedSheetId)
				};
				sqlObjects.Add(new SqlObject(sql, parameters));
			}
			// One primary key is drawn for each tuple up front, even for tuples that end up as
			// updates, so the index i lines up with CellInfo.
			IEnumerable<long> newPkIds = service.GetSequenceInt64(ctx, "T_KDS_RPTLOCALE_L", CellInfo.Count);
			for (int i = 0; i < CellInfo.Count; i++)
			{
				// An existing (id, locale) row has its text replaced. A missing one is inserted
				// with the pre-drawn key. The text is passed twice because each branch uses its
				// own parameter.
				string textSql = $@"MERGE INTO T_KDS_RPTLOCALE_L A
                    USING (SELECT DISTINCT {CellInfo[i].Item1} FID,{CellInfo[i].Item2} FLOCALEID FROM T_KDS_RPTLOCALE_L) B
                    ON(A.FID=B.FID AND A.FLOCALEID=B.FLOCALEID)
                    WHEN MATCHED THEN UPDATE SET A.FTEXT=@FTEXT1
                    WHEN NOT MATCHED THEN INSERT (FPKID,FID,FLOCALEID,FTEXT) VALUES(@FPKID,@FID,@FLOCALEID,@FTEXT2) ";
				List<SqlParam> textParameters = new List<SqlParam>
				{
					new SqlParam("@FTEXT1", KDDbType.String, CellInfo[i].Item3),
					new SqlParam("@FPKID", KDDbType.Int64, newPkIds.ElementAt(i)),
					new SqlParam("@FID", KDDbType.Int64, CellInfo[i].Item1),
					new SqlParam("@FLOCALEID", KDDbType.Int32, CellInfo[i].Item2),
					new SqlParam("@FTEXT2", KDDbType.String, CellInfo[i].Item3)
				};
				sqlObjects.Add(new SqlObject(textSql, textParameters));
			}
			// Every link and text statement runs in one batch inside the scope, so either all of
			// them are written or none are.
			using (KDTransactionScope kDTransactionScope = new KDTransactionScope(TransactionScopeOption.Required))
			{
				DBUtils.ExecuteBatch(ctx, sqlObjects);
				kDTransactionScope.Complete();
			}
			return true;
		}

		/// <summary>
		/// Collects localized names of base data records that are not yet stored as report texts
		/// and saves them through UpdateNotItemInfo. formInfo maps lookup form ids to record
		/// primary keys. It returns false when no form, key or new name is found.
		/// </summary>
		public bool DealFlexFillMul(Context ctx, string rptId, string sheetId, Dictionary<string, IList<long>> formInfo)
		{
			string[] formIds = formInfo.Keys.Distinct().ToArray();
			// The lookup class supplies each form's table and primary key column, and these are
			// used to build the name queries.
			string sqlWithCardinality = StringUtils.GetSqlWithCardinality(formIds.Length, "@FID", 2, true);
			string sqlText = $"SELECT FFORMID,FTABLENAME,FPKFIELDNAME FROM T_META_LOOKUPCLASS S INNER JOIN {sqlWithCardinality} A ON A.FID=S.FFORMID";
			SqlParam param = new SqlParam("@FID", KDDbType.udt_stringtable, formIds);
			DynamicObjectCollection lookupForms = DBUtils.ExecuteDynamicObject(ctx, sqlText, null, null, CommandType.Text, param);
			if (lookupForms == null || lookupForms.Count == 0)
			{
				return false;
			}
			StringBuilder nameSql = new StringBuilder();
			List<SqlParam> sqlParams = new List<SqlParam>();
			for (int i = 0; i < lookupForms.Count; i++)
			{
				// Forms without keys add no query. A form returned by the lookup but absent from
				// formInfo simply yields null here.
				formInfo.TryGetValue(Convert.ToString(lookupForms[i]["FFORMID"]), out IList<long> pkIds);
				if (pkIds != null && pkIds.Count != 0)
				{
					if (nameSql.Length > 0)
					{
						nameSql.Append(" UNION ALL ");
					}
					long[] distinctPkIds = pkIds.Distinct().ToArray();
					string pkValueName = $"@FID{i}";
					sqlWithCardinality = StringUtils.GetSqlWithCardinality(distinctPkIds.Length, pkValueName, 1, true);
					// For each form a SELECT is built from "{table}_L" aliased A{i}, joined to its
					// own key table B{i} through parameter @FID{i}. NOT EXISTS drops names already
					// stored as report text in the same locale. The form parts are joined with
					// UNION ALL.
					nameSql.AppendFormat(" SELECT '{0}' TABLENAME,{1}.{4},{1}.FLOCALEID,{1}.FNAME FROM {0} {1} INNER JOIN {2} {3} ON {1}.{4}={3}.FID WHERE NOT EXISTS(SELECT 1 FROM T_KDS_RPTLOCALE_L C WHERE C.FLOCALEID={1}.FLOCALEID AND C.FTEXT={1}.FNAME) ", lookupForms[i]["FTABLENAME"] + "_L", "A" + i, sqlWithCardinality, "B" + i, lookupForms[i]["FPKFIELDNAME"]);
					sqlParams.Add(new SqlParam(pkValueName, KDDbType.udt_inttable, distinctPkIds));
				}
			}
			if (nameSql.Length == 0)
			{
				return false;
			}
			DynamicObjectCollection nameRows = DBUtils.ExecuteDynamicObject(ctx, nameSql.ToString(), null, null, CommandType.Text, sqlParams.ToArray());
			if (nameRows == null || nameRows.Count == 0)
			{
				return false;
			}
			// Column 1 is the primary key. Table plus key identify one record, so all locale rows
			// of a record share one key, for example "T_X_L_5".
			IList<string> recordKeys = (from p in nameRows
			select $"{p["TABLENAME"]}_{p[1]}").Distinct().ToList();
			IDBService service = ServiceFactory.GetService<IDBService>(ctx);
			// One new text id is drawn per record, so a record's translations are grouped under a
			// single id. For example, the rows (T_X_L, 5, L1) and (T_X_L, 5, L2) both get id n.
			IEnumerable<long> newTextIds = service.GetSequenceInt64(ctx, "T_KDS_RPTLOCALE", recordKeys.Count);
			Dictionary<string, long> textIdByRecordKey = new Dictionary<string, long>();
			for (int j = 0; j < recordKeys.Count; j++)
			{
				textIdByRecordKey[recordKeys[j]] = newTextIds.ElementAt(j);
			}
			IList<Tuple<long, int, string>> localeCells = new List<Tuple<long, int, string>>();
			long textId = 0L;
			foreach (DynamicObject item in nameRows)
			{
				if (textIdByRecordKey.TryGetValue($"{item["TABLENAME"]}_{item[1]}", out textId))
				{
					localeCells.Add(new Tuple<long, int, string>(textId, Convert.ToInt32(item["FLOCALEID"]), Convert.ToString(item["FNAME"])));
				}
			}
			// Every tuple already carries a nonzero id, so UpdateNotItemInfo only links and writes
			// texts and allocates no further text ids.
			UpdateNotItemInfo(ctx, rptId, sheetId, localeCells);
			return true;
		}

		/// <summary>
		/// Reads downloaded report samples of one source type and keeps those applicable to the
		/// report type. FRPTTYPES is a semicolon list, so "1;17" gives [1, 17]. An empty list means
		/// the sample applies to every type.
		/// </summary>
		private List<CSRptSampleModel> GetRptSampleBySourceType(Context ctx, KDSEnums.enuReportType rptType, string sourceType)
		{
			List<CSRptSampleModel> samples = new List<CSRptSampleModel>();
			string sql = "SELECT FCATEGORYID,FCAGEGORYNAME,FSAMPLENUMBER,FSAMPLENAME,FCONTENT,FRPTTYPES FROM T_KDS_DOWNLOADRPTSAMPLE WHERE FSOURCETYPE=@FSOURCETYPE";
			using (IDataReader dataReader = DBUtils.ExecuteReader(ctx, sql, new SqlParam("@FSOURCETYPE", KDDbType.String, sourceType)))
			{
				while (dataReader.Read())
				{
					string rptTypesText = Convert.ToString(dataReader["FRPTTYPES"]);
					List<int> rptTypes = new List<int>();
					if (!string.IsNullOrWhiteSpace(rptTypesText))
					{
						string[] rptTypeParts = rptTypesText.Split(new char[1]
						{
							';'
						}, StringSplitOptions.RemoveEmptyEntries);
						rptTypes = rptTypeParts.Select((string r) => Convert.ToInt32(r)).ToList();
					}
					// A sample is kept when it lists no types or lists this report type's integer
					// value.
					if (rptTypes.Count == 0 || rptTypes.Contains((int)rptType))
					{
						CSRptSampleModel sample = new CSRptSampleModel
						{
							CategoryId = Convert.ToInt32(dataReader["FCATEGORYID"]),
							CategoryName = Convert.ToString(dataReader["FCAGEGORYNAME"]),
							SampleNumber = Convert.ToString(dataReader["FSAMPLENUMBER"]),
							SampleName = Convert.ToString(dataReader["FSAMPLENAME"]),
							Content = (dataReader["FCONTENT"] as byte[])
						};
						samples.Add(sample);
					}
				}
				return samples;
			}
		}

		/// <summary>
		/// Reads samples of source type "0". When none match, it runs the sample download once and
		/// reads again, and if that still finds nothing, an empty list is returned.
		/// </summary>
		public List<CSRptSampleModel> GetCSRptSample(Context ctx, KDSEnums.enuReportType rptType)
		{
			List<CSRptSampleModel> samples = new List<CSRptSampleModel>();
			samples = this.GetRptSampleBySourceType(ctx, rptType, "0");
			if (samples.Count == 0)
			{
				RptSampleUpgradeTool rptSampleUpgradeTool = new RptSampleUpgradeTool();
				rptSampleUpgradeTool.DownloadRptSample(ctx);
				samples = this.GetRptSampleBySourceType(ctx, rptType, "0");
			}
			return samples;
		}

		/// <summary>
		/// Collects zipped sample files for a report type from a ReportSamples folder under the
		/// database's temp path, falling back to the shared temp path. RptInfo.txt maps
		/// "file&amp;suffix" keys to report types. The result is keyed by the full keys.
		/// </summary>
		[Obsolete("作废")]
		public Dictionary<string, byte[]> GetUpgradeXMLSample(string strDBId, KDSEnums.enuReportType rptType)
		{
			Dictionary<string, byte[]> zippedSamples = new Dictionary<string, byte[]>();
			// An empty result is returned when neither the database-specific folder nor the shared
			// folder exists.
			string sampleFolder = PathUtils.GetPhysicalPath(KeyConst.TEMPFILEPATH, strDBId) + "\\ReportSamples";
			if (!Directory.Exists(sampleFolder))
			{
				sampleFolder = PathUtils.GetPhysicalPath(KeyConst.TEMPFILEPATH, string.Empty) + "\\ReportSamples";
				if (!Directory.Exists(sampleFolder))
				{
					return zippedSamples;
				}
			}
			int rptTypeValue = (int)rptType;
			Dictionary<string, List<int>> typeInfoAll = this.ReadRptTypeInfo(sampleFolder);
			// Keys are reduced to the file name before '&' so they can be matched against the
			// actual files. If several keys share a file, the one processed last sets that file's
			// type list.
			Dictionary<string, List<int>> typesByFileName = DealFileInfo(typeInfoAll);
			FileInfo[] files = new DirectoryInfo(sampleFolder).GetFiles();
			KDZipLib kDZipLib = new KDZipLib();
			FileInfo[] sampleFiles = files;
			foreach (FileInfo fileInfo in sampleFiles)
			{
				// For example, the line "a.xml&x|1;17" with rptType 17 zips a.xml. Files with no
				// entry in RptInfo.txt are ignored.
				if (typesByFileName.TryGetValue(fileInfo.Name, out List<int> fileRptTypes) && fileRptTypes.Contains(rptTypeValue))
				{
					zippedSamples[fileInfo.Name] = kDZipLib.Zip(File.ReadAllBytes(fileInfo.FullName));
				}
			}
			// Expands the zipped files back to every full key that names them, so one file can
			// appear under several keys.
			return DealFileInfoAll(typeInfoAll, zippedSamples);
		}

		/// <summary>
		/// Returns the bytes of each file under every key whose part before '&amp;' is a zipped
		/// file name. Keys whose file was not zipped are dropped.
		/// </summary>
		private Dictionary<string, byte[]> DealFileInfoAll(Dictionary<string, List<int>> typeInfoAll, Dictionary<string, byte[]> typeInfo)
		{
			Dictionary<string, byte[]> filesByKey = new Dictionary<string, byte[]>();
			string fileName = string.Empty;
			foreach (KeyValuePair<string, List<int>> item in typeInfoAll)
			{
				fileName = item.Key.Split('&')[0];
				if (typeInfo.TryGetValue(fileName, out byte[] fileBytes))
				{
					filesByKey[item.Key] = fileBytes;
				}
			}
			return filesByKey;
		}

		/// <summary>
		/// Builds a map from the file-name part of each key to its report types. An empty or null
		/// input returns an empty map.
		/// </summary>
		private Dictionary<string, List<int>> DealFileInfo(Dictionary<string, List<int>> typeInfoAll)
		{
			Dictionary<string, List<int>> typesByFileName = new Dictionary<string, List<int>>();
			if (typeInfoAll == null || typeInfoAll.Count == 0)
			{
				return typesByFileName;
			}
			foreach (KeyValuePair<string, List<int>> item in typeInfoAll)
			{
				typesByFileName[item.Key.Split('&')[0]] = item.Value;
			}
			return typesByFileName;
		}

		/// <summary>
		/// Parses RptInfo.txt as UTF-8 lines of the form "key|1;17". A missing file gives an empty
		/// map. Each line must contain '|' and a unique key, because parts[1] and Dictionary.Add
		/// would throw otherwise.
		/// </summary>
		private Dictionary<string, List<int>> ReadRptTypeInfo(string path)
		{
			Dictionary<string, List<int>> typesByFileKey = new Dictionary<string, List<int>>();
			if (!File.Exists(path + "\\RptInfo.txt"))
			{
				return typesByFileKey;
			}
			using (StreamReader streamReader = new StreamReader(path + "\\RptInfo.txt", Encoding.UTF8))
			{
				string line;
				while ((line = streamReader.ReadLine()) != null)
				{
					string[] parts = line.Split('|');
					typesByFileKey.Add(parts[0], parts[1].Split(new char[1]
					{
						';'
					}, StringSplitOptions.RemoveEmptyEntries).Select((string p) => Convert.ToInt32(p))
						.ToList());
				}
				return typesByFileKey;
			}
		}

		/// <summary>
		/// Returns, for each "{account system}_{accounting organisation}" key, the current year and
		/// period of the main book (book type '1') and the highest period number in that year of
		/// its calendar.
		/// </summary>
		public Dictionary<string, Tuple<int, int, int>> GetGLAcctBookCurrentYearPeriodMaxPeriod(Context ctx)
		{
			Dictionary<string, Tuple<int, int, int>> periodsByBookKey = new Dictionary<string, Tuple<int, int, int>>();
			// The first period join finds the current period row of the book's calendar. The
			// second join, on the same calendar and year, lets MAX find the year's last period.
			using (IDataReader dataReader = DBUtils.ExecuteReader(ctx, "\r\n                                SELECT\tAB.FACCTSYSTEMID,\r\n\t\t                                AB.FACCOUNTORGID,\r\n\t\t                                OD.FYEAR,\r\n\t\t                                OD.FPERIOD,\r\n\t\t                                MAX(AP.FPERIOD) MAXPERIOD\r\n                                FROM T_BD_ACCOUNTBOOK AB\r\n                                INNER JOIN T_BD_ACCOUNTPERIOD OD\r\n\t                                ON AB.FPERIODID = OD.FID AND AB.FCURRENTYEAR = OD.FYEAR \r\n\t                                AND AB.FCURRENTPERIOD = OD.FPERIOD AND AB.FBOOKTYPE = '1'\r\n                                INNER JOIN T_BD_ACCOUNTPERIOD AP\r\n\t                                ON AP.FID = OD.FID AND AP.FYEAR = OD.FYEAR\r\n                                GROUP BY\tAB.FACCTSYSTEMID,\r\n\t\t\t                                AB.FACCOUNTORGID,\r\n\t\t\t                                OD.FYEAR,\r\n\t\t\t                                OD.FPERIOD,\r\n\t\t\t                                OD.FPERIODSTARTDATE,\r\n\t\t\t                                OD.FPERIODENDDATE"))
			{
				while (dataReader.Read())
				{
					// If several main books share the same account system and organisation, the
					// one read last wins.
					periodsByBookKey[$"{Convert.ToInt64(dataReader["FACCTSYSTEMID"])}_{Convert.ToInt64(dataReader["FACCOUNTORGID"])}"] = new Tuple<int, int, int>(Convert.ToInt32(dataReader["FYEAR"]), Convert.ToInt32(dataReader["FPERIOD"]), Convert.ToInt32(dataReader["MAXPERIOD"]));
				}
			}
			return periodsByBookKey;
		}

		/// <summary>
		/// Returns every flex-item number, including repeats, because no DISTINCT is applied.
		/// </summary>
		public List<string> GetAllFlexItemNumber(Context ctx)
		{
			List<string> flexItemNumbers = new List<string>();
			string sqlText = "SELECT FNUMBER FROM T_BD_FLEXITEMPROPERTY";
			using (IDataReader dataReader = DBUtils.ExecuteReader(ctx, sqlText))
			{
				while (dataReader.Read())
				{
					flexItemNumbers.Add(Convert.ToString(dataReader["FNUMBER"]));
				}
			}
			return flexItemNumbers;
		}

		/// <summary>
		/// Returns the distinct account numbers across all account tables.
		/// </summary>
		public List<string> GetAllAcctNumber(Context ctx)
		{
			List<string> acctNumbers = new List<string>();
			string sqlText = "SELECT DISTINCT FNUMBER FROM T_BD_ACCOUNT";
			using (IDataReader dataReader = DBUtils.ExecuteReader(ctx, sqlText))
			{
				while (dataReader.Read())
				{
					acctNumbers.Add(Convert.ToString(dataReader["FNUMBER"]));
				}
			}
			return acctNumbers;
		}

		/// <summary>
		/// Returns the distinct currency numbers.
		/// </summary>
		public List<string> GetAllCurrencyNumber(Context ctx)
		{
			List<string> currencyNumbers = new List<string>();
			string sqlText = "SELECT DISTINCT FNUMBER FROM T_BD_CURRENCY";
			using (IDataReader dataReader = DBUtils.ExecuteReader(ctx, sqlText))
			{
				while (dataReader.Read())
				{
					currencyNumbers.Add(Convert.ToString(dataReader["FNUMBER"]));
				}
			}
			return currencyNumbers;
		}

		/// <summary>
		/// Loads the report without data and writes the operation log entry for it.
		/// </summary>
		public void WriteOperateLog(Context ctx, KDSContext kdsContext, Guid reportId, KDSEnums.KDOperNumber operNumber)
		{
			KDSReportInfoService kDSReportInfoService = new KDSReportInfoService();
			EKDReport eKDReport = kDSReportInfoService.GetReportDetail(ctx, kdsContext, reportId, false);
			CommonFunction.WriteOperateLog(ctx, eKDReport, operNumber);
		}

		/// <summary>
		/// endYear 0 is passed on unchanged to the shared helper, which picks the filed year.
		/// </summary>
		public int GetItemDataFiledYear(Context ctx, int startYear, int endYear = 0)
		{
			return CommonFunction.GetItemDataFiledYear(ctx, startYear, endYear);
		}

		/// <summary>
		/// Lists audited (status 'C') non-sample reports of cycle 4 and types 17 or 1 for the given
		/// account system, organisation, policy, year and period.
		/// </summary>
		public List<string> GetAuditedRptList(Context ctx, int acctSystemId, int orgId, int policyId, int year, int period)
		{
			List<string> rptIds = new List<string>();
			string sqlText = $"SELECT FRPTID FROM T_KDS_RPT WHERE FACCTSYSTEMID=@FACCTSYSTEMID AND FORGID=@FORGID AND FPOLICYID=@FPOLICYID AND FYEAR=@FYEAR AND FPERIOD=@FPERIOD AND FDOCUMENTSTATUS='C' AND FCYCLEID=4\r\n                                AND FISSAMPLE='0' AND FRPTTYPE IN({string.Join(",", new List<int>
			{
				17,
				1
			})})";
			List<SqlParam> sqlParams = new List<SqlParam>();
			sqlParams.Add(new SqlParam("@FACCTSYSTEMID", KDDbType.Int64, acctSystemId));
			sqlParams.Add(new SqlParam("@FORGID", KDDbType.Int64, orgId));
			sqlParams.Add(new SqlParam("@FPOLICYID", KDDbType.Int64, policyId));
			sqlParams.Add(new SqlParam("@FYEAR", KDDbType.Int32, year));
			sqlParams.Add(new SqlParam("@FPERIOD", KDDbType.Int32, period));
			using (IDataReader dataReader = DBUtils.ExecuteReader(ctx, sqlText, sqlParams))
			{
				while (dataReader.Read())
				{
					rptIds.Add(Convert.ToString(dataReader["FRPTID"]));
				}
				return rptIds;
			}
		}

		/// <summary>
		/// Same selection as GetAuditedRptList except that status 'B' is also accepted, so audited
		/// reports are included as well.
		/// </summary>
		public List<string> GetSubmitedRptList(Context ctx, int acctSystemId, int orgId, int policyId, int year, int period)
		{
			List<string> rptIds = new List<string>();
			string sqlText = $"SELECT FRPTID FROM T_KDS_RPT WHERE FACCTSYSTEMID=@FACCTSYSTEMID AND FORGID=@FORGID AND FPOLICYID=@FPOLICYID AND FYEAR=@FYEAR AND FPERIOD=@FPERIOD AND FDOCUMENTSTATUS IN('B','C') AND FCYCLEID=4\r\n                                AND FISSAMPLE='0' AND FRPTTYPE IN({string.Join(",", new List<int>
			{
				17,
				1
			})})";
			List<SqlParam> sqlParams = new List<SqlParam>();
			sqlParams.Add(new SqlParam("@FACCTSYSTEMID", KDDbType.Int64, acctSystemId));
			sqlParams.Add(new SqlParam("@FORGID", KDDbType.Int64, orgId));
			sqlParams.Add(new SqlParam("@FPOLICYID", KDDbType.Int64, policyId));
			sqlParams.Add(new SqlParam("@FYEAR", KDDbType.Int32, year));
			sqlParams.Add(new SqlParam("@FPERIOD", KDDbType.Int32, period));
			using (IDataReader dataReader = DBUtils.ExecuteReader(ctx, sqlText, sqlParams))
			{
				while (dataReader.Read())
				{
					rptIds.Add(Convert.ToString(dataReader["FRPTID"]));
				}
				return rptIds;
			}
		}

		public void CheckIsViewOnlyUser(Context ctx, KDSEnums.KDOperNumber operNumber)
		{
			CommonFunction.CheckIsViewOnlyUser(ctx, operNumber);
		}

		public void CommitNetCtrlByUser(Context ctx, List<string> interList)
		{
			CommonFunction.CommitNetCtrlByUser(ctx, interList);
		}

		/// <summary>
		/// A report can be recalculated unless its status is 'B' or 'C'. A missing report reads as
		/// "" and is treated as recalculable.
		/// </summary>
		public static bool CanRecalculateByRptId(Context ctx, string frptid)
		{
			string sqlText = $"select fdocumentstatus from {"T_KDS_Rpt"} where FRPTID = @FRPTID";
			string documentStatus = DBUtils.ExecuteScalar(ctx, sqlText, "", new SqlParam("@FRPTID", KDDbType.AnsiString, frptid ?? string.Empty));
			if (documentStatus != "B" && documentStatus != "C")
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Reads voucher entries of one book within an account number range and date range,
		/// splitting amounts by debit/credit direction. Optional filters are added for currency,
		/// posting and adjusting vouchers.
		/// </summary>
		public DataTable GetDataFromVch(Context ctx, long acctBookId, long currencyId, string startDate, string endDate, string acctMinNumber, string acctMaxNumber, bool includeUnPostVch, bool excludeAdjustVch, bool includeFlexItem, long acctTableId)
		{
			// The upper account number is normalized by the shared helper before use, so a parent
			// number can reach its child accounts in the <= comparison.
			acctMaxNumber = KDSCalSvcCommonFunction.GetMaxAccountNumber(ctx, acctMaxNumber);
			StringBuilder sql = new StringBuilder();
			// FDC is 1 for debit and -1 for credit. An amount of 100 with FDC -1 gives FCAMOUNTFOR
			// 100, FDAMOUNTFOR 0 and FAMOUNTFOR2 -100. Voucher status 'Z' and voucher rows with
			// FINVALID other than '0' are excluded.
			sql.Append("select V.FVOUCHERID,E.FENTRYID,V.FDATE,E.FEXPLANATION,\r\n                        V.FACCOUNTBOOKID,E.FACCOUNTID,A.FNUMBER FACCTNUMBER,E.FDETAILID,E.FCURRENCYID,\r\n                        CASE WHEN E.FDC=1 THEN E.FAMOUNTFOR ELSE 0 END  FDAMOUNTFOR,\r\n                        CASE WHEN E.FDC=-1 THEN E.FAMOUNTFOR ELSE 0 END FCAMOUNTFOR,\r\n                        E.FDEBIT,E.FCREDIT,\r\n                        E.FAMOUNT,E.FAMOUNT*E.FDC FAMOUNT2,E.FAMOUNTFOR,E.FAMOUNTFOR*E.FDC FAMOUNTFOR2,\r\n                        CASE WHEN E.FDC=1 THEN E.FBASEUNITQTY ELSE 0 END  FDBASEUNITQTY,\r\n                        CASE WHEN E.FDC=-1 THEN E.FBASEUNITQTY ELSE 0 END FCBASEUNITQTY,\r\n                        E.FBASEUNITQTY*E.FDC FBASEUNITQTY2\r\n                    from T_GL_VOUCHER V \r\n                    inner join T_GL_VOUCHERENTRY E on V.FVOUCHERID=E.FVOUCHERID\r\n                    inner join T_BD_ACCOUNT A on E.FACCOUNTID=A.FACCTID and A.FACCTTBLID=@acctTableId\r\n                    where V.FINVALID='0' AND V.FDOCUMENTSTATUS<>'Z' AND V.FACCOUNTBOOKID=@acctBookId and A.FNUMBER>=@acctMinNumber and A.FNUMBER<=@acctMaxNumber");
			// The date range is half-open, so endDate itself is excluded.
			sql.Append(" and V.FDATE>=@startDate and V.FDATE<@endDate");
			// A currency id of 0 or below means all currencies, and no parameter is added for it.
			if (currencyId > 0)
			{
				sql.Append(" and E.FCURRENCYID=@currencyId");
			}
			if (!includeUnPostVch)
			{
				sql.Append(" and V.FPOSTED=1");
			}
			if (excludeAdjustVch)
			{
				sql.Append(" and V.FISADJUSTVOUCHER='0'");
			}
			List<SqlParam> sqlParams = new List<SqlParam>();
			sqlParams.Add(new SqlParam("@acctTableId", KDDbType.Int64, acctTableId));
			sqlParams.Add(new SqlParam("@acctBookId", KDDbType.Int64, acctBookId));
			sqlParams.Add(new SqlParam("@acctMinNumber", KDDbType.String, acctMinNumber));
			sqlParams.Add(new SqlParam("@acctMaxNumber", KDDbType.String, acctMaxNumber));
			sqlParams.Add(new SqlParam("@startDate", KDDbType.DateTime, DateTimeFormatUtils.ToDateTime(startDate)));
			sqlParams.Add(new SqlParam("@endDate", KDDbType.DateTime, DateTimeFormatUtils.ToDateTime(endDate)));
			if (currencyId > 0)
			{
				sqlParams.Add(new SqlParam("@currencyId", KDDbType.Int64, currencyId));
			}
			// Only the first table of the data set is returned.
			DataSet dataSet = DBUtils.ExecuteDataSet(ctx, sql.ToString(), sqlParams);
			return dataSet.Tables[0];
		}

		/// <summary>
		/// Narrows a set of voucher ids by account number, voucher group, date range and flex-item
		/// values, returning the ids of matching vouchers.
		/// </summary>
		public List<long> GetVchIdExistsToFilter(Context ctx, List<long> vchIdHS, string acctNumber, string vchGroupNo, string vchGroupId, string vchSDate, string vchEDate, List<string> lstFlexNumber, List<string> AcctDems)
		{
			// The distinct voucher ids go in as an integer table parameter and are joined as T,
			// limiting every later condition to these vouchers.
			long[] distinctVchIds = vchIdHS.Distinct().ToArray();
			string sqlWithCardinality = Kingdee.BOS.Util.StringUtils.GetSqlWithCardinality(distinctVchIds.Length, "@VCHID", 1, true);
			StringBuilder selectSql = new StringBuilder();
			selectSql.AppendFormat("SELECT DISTINCT V.FVOUCHERID,E.FENTRYID \r\n                              FROM T_GL_VOUCHER V INNER JOIN T_GL_VOUCHERENTRY E ON V.FVOUCHERID=E.FVOUCHERID \r\n                                  INNER JOIN T_BD_ACCOUNT A ON E.FACCOUNTID=A.FACCTID \r\n                                  INNER JOIN {0} T ON V.FVOUCHERID=T.FID", sqlWithCardinality);
			StringBuilder whereSql = new StringBuilder(" WHERE 1=1 ");
			List<SqlParam> sqlParams = new List<SqlParam>();
			sqlParams.Add(new SqlParam("@VCHID", KDDbType.udt_inttable, distinctVchIds));
			if (!Kingdee.BOS.Util.ObjectUtils.IsNullOrEmptyOrWhiteSpace(acctNumber))
			{
				// Matches the account itself or any child whose number continues with a dot, so
				// "1001" matches both "1001" and "1001.01".
				whereSql.Append("AND ( A.FNUMBER =@FACCTNUMBER OR  A.FNUMBER LIKE @FACCTNUMBERLIKE )");
				sqlParams.Add(new SqlParam("@FACCTNUMBER", KDDbType.String, acctNumber));
				sqlParams.Add(new SqlParam("@FACCTNUMBERLIKE", KDDbType.String, acctNumber + ".%"));
			}
			if (!Kingdee.BOS.Util.ObjectUtils.IsNullOrEmptyOrWhiteSpace(vchGroupNo))
			{
				whereSql.Append("AND V.FVOUCHERGROUPNO=@FVOUCHERGROUPNO ");
				sqlParams.Add(new SqlParam("@FVOUCHERGROUPNO", KDDbType.Int64, Convert.ToInt64(vchGroupNo)));
			}
			if (!Kingdee.BOS.Util.ObjectUtils.IsNullOrEmptyOrWhiteSpace(vchGroupId))
			{
				// The group join is appended to selectSql, which stays ahead of the WHERE text
				// built separately.
				selectSql.Append(" INNER JOIN T_BD_VOUCHERGROUP B ON V.FVOUCHERGROUPID = B.FVCHGROUPID ");
				whereSql.Append(" AND B.FNUMBER=@FNUMBER ");
				sqlParams.Add(new SqlParam("@FNUMBER", KDDbType.AnsiString, vchGroupId));
			}
			if (!Kingdee.BOS.Util.ObjectUtils.IsNullOrEmptyOrWhiteSpace(vchSDate))
			{
				whereSql.Append("AND V.FDATE>=@FSDATE ");
				// Both dates are parsed as "yyyyMMdd", and both bounds are inclusive.
				sqlParams.Add(new SqlParam("@FSDATE", KDDbType.DateTime, DateTimeFormatUtils.ToDateTime(vchSDate, "yyyyMMdd")));
			}
			if (!Kingdee.BOS.Util.ObjectUtils.IsNullOrEmptyOrWhiteSpace(vchEDate))
			{
				whereSql.Append("AND V.FDATE<=@FEDATE ");
				sqlParams.Add(new SqlParam("@FEDATE", KDDbType.DateTime, DateTimeFormatUtils.ToDateTime(vchEDate, "yyyyMMdd")));
			}
			Dictionary<string, string> acctDemListByFlex = new Dictionary<string, string>();
			// Every flex number gets the same quoted list built from all of AcctDems. Single
			// quotes are doubled, so "O'B" becomes 'O''B'.
			foreach (string item in lstFlexNumber)
			{
				string quotedAcctDems = string.Empty;
				if (AcctDems.Count > 0)
				{
					StringBuilder acctDemBuilder = new StringBuilder();
					foreach (string acctDem in AcctDems)
					{
						acctDemBuilder.Append("'" + (acctDem ?? string.Empty).Replace("'", "''") + "',");
					}
					quotedAcctDems = acctDemBuilder.ToString().TrimEnd(',');
				}
				acctDemListByFlex.Add(item, quotedAcctDems);
			}
			if (lstFlexNumber.Count > 0)
			{
				StringBuilder flexKeySql = new StringBuilder();
				Dictionary<string, DynamicObject> flexDataSoure = GetFlexDataSoure(ctx, lstFlexNumber);
				foreach (KeyValuePair<string, DynamicObject> flexSource in flexDataSoure)
				{
					if (flexKeySql.Length > 0)
					{
						flexKeySql.Append("UNION ");
					}
					string flexAcctDems = string.Empty;
					acctDemListByFlex.TryGetValue(flexSource.Key, out flexAcctDems);
					if (Kingdee.BOS.Util.ObjectUtils.IsNullOrEmptyOrWhiteSpace(flexAcctDems))
					{
						// Without a number list, every primary key of the flex source table is
						// selected. With one, only keys whose number field is in the list are
						// selected. TO_CHAR makes all keys the same text type across the UNION.
						flexKeySql.AppendFormat("SELECT '{0}' FFLEXNUMBER,TO_CHAR({1}) FPKFIELDNAME,{2} FVALUETYPE FROM {3} ", flexSource.Value["FFLEXNUMBER"].ToString(), flexSource.Value["FPKFIELDNAME"].ToString(), flexSource.Value["FVALUETYPE"].ToString(), flexSource.Value["FTABLENAME"].ToString());
					}
					else
					{
						flexKeySql.AppendFormat("SELECT '{0}' FFLEXNUMBER,TO_CHAR({1}) FPKFIELDNAME,{2} FVALUETYPE FROM {3} WHERE {4} IN({5}) ", flexSource.Value["FFLEXNUMBER"].ToString(), flexSource.Value["FPKFIELDNAME"].ToString(), flexSource.Value["FVALUETYPE"].ToString(), flexSource.Value["FTABLENAME"].ToString(), flexSource.Value["FNUMBERFIELDNAME"].ToString(), flexAcctDems);
					}
				}
				DynamicObjectCollection flexKeys = DBUtils.ExecuteDynamicObject(ctx, flexKeySql.ToString());
				if (flexKeys != null && flexKeys.Count() > 0)
				{
					StringBuilder detailFilter = new StringBuilder();
					foreach (DynamicObject flexKey in flexKeys)
					{
						int valueType = Convert.ToInt32(flexKey["FVALUETYPE"]);
						// Value type 0 compares the flex column unquoted and value type 1 compares
						// it as a quoted string. Other types add no condition.
						if (valueType == 0)
						{
							detailFilter.AppendFormat("{0}={1} OR ", flexKey["FFLEXNUMBER"].ToString(), flexKey["FPKFIELDNAME"].ToString());
						}
						else if (valueType == 1)
						{
							detailFilter.AppendFormat("{0}='{1}' OR ", flexKey["FFLEXNUMBER"].ToString(), flexKey["FPKFIELDNAME"].ToString());
						}
					}
					if (detailFilter.Length > 0)
					{
						// Each condition ends in "OR ", and Substring drops the last three
						// characters, so "A=1 OR B='x' OR " becomes "A=1 OR B='x' ". The AND is
						// appended to selectSql, so it joins the ON clause of whichever join was
						// added last.
						selectSql.AppendFormat(" AND E.FDETAILID IN (SELECT DISTINCT FID FROM T_BD_FLEXITEMDETAILV WHERE {0})", detailFilter.ToString().Substring(0, detailFilter.Length - 3));
					}
				}
			}
			// The select builder and the where builder are joined only here, so every extra join
			// has to be added to selectSql before this point.
			DynamicObjectCollection vchRows = DBUtils.ExecuteDynamicObject(ctx, selectSql.ToString() + whereSql.ToString(), null, null, CommandType.Text, sqlParams.ToArray());
			// DISTINCT covers voucher and entry, so one voucher id can appear several times in the
			// list.
			return vchRows.Select((DynamicObject v) => Convert.ToInt64(v["FVOUCHERID"])).ToList();
		}

		/// <summary>
		/// Escapes a value for a DataTable filter expression. A single quote is doubled and each
		/// other listed special character is wrapped in brackets, so "a%b'c" becomes "a[%]b''c".
		/// Null or empty input gives "".
		/// </summary>
		public static string ReplaceDataTableFilterSpecialChar(string oldStr)
		{
			if (string.IsNullOrEmpty(oldStr))
			{
				return "";
			}
			string escaped = Regex.Replace(oldStr, "[\\[\\+\\\\\\|\\(\\)\\^\\*\\\"\\]'%~#-&]", (Match match) => (!(match.Value == "'")) ? ("[" + match.Value + "]") : "''");
			return escaped;
		}

		/// <summary>
		/// Returns per flex-item number its value type and where its values live. Type 0 takes
		/// table, key, name and number columns from the lookup class of its value source. Type 1
		/// uses the assistant data entry table with fixed column names.
		/// </summary>
		public static Dictionary<string, DynamicObject> GetFlexDataSoure(Context ctx, List<string> flexNumbers)
		{
			string[] distinctFlexNumbers = flexNumbers.Distinct().ToArray();
			// For value types other than '0' or '1', the CASE expressions yield null for the table
			// and column fields.
			string sql = $@"SELECT T2.FNUMBER,T2.FVALUETYPE,T2.FVALUESOURCE,T2.FFLEXNUMBER,
                                            CASE T2.FVALUETYPE WHEN '0' THEN T3.FTABLENAME WHEN '1' THEN 'T_BAS_ASSISTANTDATAENTRY' END FTABLENAME,
                                            CASE T2.FVALUETYPE WHEN '0' THEN T3.FPKFIELDNAME WHEN '1' THEN 'FENTRYID' END FPKFIELDNAME,
                                            CASE T2.FVALUETYPE WHEN '0' THEN T3.FNAMEISLOCALE WHEN '1' THEN 1 END FNAMEISLOCALE,
                                            CASE T2.FVALUETYPE WHEN '0' THEN T3.FNAMEFIELDNAME WHEN '1' THEN 'FDATAVALUE' END FNAMEFIELDNAME,
                                            CASE T2.FVALUETYPE WHEN '0' THEN T3.FNUMBERFIELDNAME WHEN '1' THEN 'FNUMBER' END FNUMBERFIELDNAME
                                            FROM T_BD_FLEXITEMPROPERTY T2
                                            LEFT JOIN T_META_LOOKUPCLASS T3 ON T2.FVALUESOURCE = T3.FFORMID
                                            INNER JOIN {StringUtils.GetSqlWithCardinality(distinctFlexNumbers.Length, "@FID", 2, true)} Tmp ON T2.FNUMBER=Tmp.FID ";
			SqlParam param = new SqlParam("@FID", KDDbType.udt_stringtable, distinctFlexNumbers);
			DynamicObjectCollection flexRows = DBUtils.ExecuteDynamicObject(ctx, sql, null, null, CommandType.Text, param);
			// Keyed by FNUMBER, which the join limits to the requested numbers.
			return flexRows.ToDictionary((DynamicObject p) => p["FNUMBER"].ToString());
		}

		/// <summary>
		/// Returns the first close-account record for the scope type and cycle that covers the
		/// given year and period, or null. A record covers a year from its start year up to, but
		/// not including, its close year. In the close year it covers periods up to the close
		/// period.
		/// </summary>
		public DynamicObject GetCloseAccount(Context ctx, CloseAccountEntry closeAccountEntry)
		{
			// For example, a record with close year Y and close period 6 matches year Y period 4
			// (6 >= 4) but not year Y period 8. It does match any year at or after its start year
			// and before Y.
			string sqlText = "select FSCOPETYPEID,FCYCLEID,FSTARTYEAR,FSTARTPERIOD,FCLOSEYEAR,FCLOSEPERIOD from T_CR_CloseAccount where \r\n                            FSCOPETYPEID = @FSCOPETYPEID AND FCYCLEID = @FCYCLEID AND \r\n                            ((@FCLOSEYEAR >=FSTARTYEAR AND @FCLOSEYEAR < FCLOSEYEAR) OR (FCLOSEYEAR =@FCLOSEYEAR AND FCLOSEPERIOD >= @FCLOSEPERIOD))";
			List<SqlParam> sqlParams = new List<SqlParam>();
			sqlParams.Add(new SqlParam("@FSCOPETYPEID", KDDbType.Int64, closeAccountEntry.FSCOPETYPEID));
			sqlParams.Add(new SqlParam("@FCYCLEID", KDDbType.Int32, closeAccountEntry.FCYCLEID));
			sqlParams.Add(new SqlParam("@FCLOSEYEAR", KDDbType.Int32, closeAccountEntry.FCLOSEYEAR));
			sqlParams.Add(new SqlParam("@FCLOSEPERIOD", KDDbType.Int32, closeAccountEntry.FCLOSEPERIOD));
			DynamicObjectCollection closeAccounts = DBUtils.ExecuteDynamicObject(ctx, sqlText, null, null, CommandType.Text, sqlParams.ToArray());
			if (closeAccounts != null && closeAccounts.Count > 0)
			{
				return closeAccounts[0];
			}
			return null;
		}

		public enum BookAccountType
		{
			SubBookAccount = 0,
			MainBookAccount = 1
		}
	}
}
