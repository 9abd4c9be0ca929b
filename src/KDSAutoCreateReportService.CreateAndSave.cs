/*
 * Carries automatic report-generation entries through filtering, de-duplication, creation,
 * recalculation, saving and verification. RemoveInvalid rejects entries that are staged,
 * incomplete or that collide with a protected existing report, then passes the survivors to
 * AppCallVerify. RemoveRepeat keeps one entry per matching sample, currency and prior-period
 * setting. Each entry's rejection or outcome is written to the shared IOperationResult under a
 * label made from scheme name, number and entry sequence. DoCreateAndSave builds, recalculates and
 * saves one report per entry and returns one log per entry, while DoVerify runs the collected
 * verification SQL as one batch.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Transactions;
using System.Web;

using Kingdee.BOS.Computing;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Log;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using Kingdee.BOS.VerificationHelper;
using Kingdee.BOS.KDSReportEntity.BusinessClass;
using Kingdee.BOS.KDSReportCommon;
using Kingdee.BOS.KDSReportEntity.Entity;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.App.Core;

namespace Kingdee.BOS.App.KDSService
{
	public partial class KDSAutoCreateReportService : IKDSAutoCreateReportService, IComputeTaskExecutor
	{
		/// <summary>
		/// 剔除无效的自动生成方案
		/// </summary>
		/// <param name="data"></param>
		private IList<AutoDetail> RemoveInvalid(Context ctx, IList<AutoDetail> data, IOperationResult operationResult)
		{
			// Entries are checked in a fixed order: staged status, prior-period shift, required
			// entities, year and period, then collision with an existing report. The first failure
			// records a message and skips the entry.
			IList<AutoDetail> lstRestDatas = new List<AutoDetail>();
			var reportInfoService = ServiceFactory.GetKDSReportInfoService(ctx);
			EKDReport tempEntity;
			foreach (AutoDetail item in data)
			{
				string schemeIndex = string.Format(ResManager.LoadKDString("报表自动生成方案{0}[{1}]第{2}分录",
					"002408030020592", SubSystemType.KDS), item.SchemeName, item.SchemeNumber, item.EntrySeq);

				#region ERP规范更改，暂存方案不允许执行
				if (item.DocumentStatus == "Z")
				{
					AddOperationResult(operationResult, schemeIndex,
						ResManager.LoadKDString("暂存方案不允许执行！", "002408030026276",
						SubSystemType.KDS));
					continue;
				}
				#endregion

				// The year and period are shifted back one period before the year and period check
				// below, so that check applies to the shifted values. If the helper returns null,
				// the entry keeps its original year and period.
				if (item.AutoPriorperiod && item.SampleEntity != null)
				{
					Tuple<int, int> yearandperiod = CommonFunction.GetPreviousYearAndPeriod(item.SampleEntity.FCycleID, item.Year, item.Period);
					if (yearandperiod != null)
					{
						item.Year = yearandperiod.Item1;
						item.Period = yearandperiod.Item2;
					}
				}

				string existMsg = ResManager.LoadKDString("{0}不存在或未审核或已禁用。报表生成失败！",
					"002408030020593", SubSystemType.KDS);
				if (item.SampleEntity == null)
				{
					AddOperationResult(operationResult, schemeIndex,
						string.Format(existMsg, ResManager.LoadKDString("重算模板",
						"002408030020594", SubSystemType.KDS)));
					continue;
				}

				if (item.AcctSysEntity == null)
				{
					AddOperationResult(operationResult, schemeIndex,
						string.Format(existMsg, ResManager.LoadKDString("重算核算体系",
						"002408030020595", SubSystemType.KDS)));
					continue;
				}

				if (item.AcctOrgEntity == null)
				{
					AddOperationResult(operationResult, schemeIndex,
						string.Format(existMsg, ResManager.LoadKDString("重算核算组织",
						"002408030020596", SubSystemType.KDS)));
					continue;
				}

				if (item.CurrencyEntity == null)
				{
					AddOperationResult(operationResult, schemeIndex,
						string.Format(existMsg, ResManager.LoadKDString("币别",
						"002408030020597", SubSystemType.KDS)));
					continue;
				}

				// Zero or negative values mean no fiscal period could be resolved for the run
				// date.
				if (item.Year <= 0 || item.Period <= 0)
				{
					AddOperationResult(operationResult, schemeIndex,
						ResManager.LoadKDString("获取当前日期对应的年度期间失败。报表生成失败！",
						"002408030020598", SubSystemType.KDS));
					continue;
				}

				// 构建参数对象
				tempEntity = (EKDReport)ObjectUtils.CreateCopy(item.SampleEntity);
				tempEntity.FIsSample = false;
				tempEntity.FRptType = GetRptTypeBySample(item.SampleEntity.FRptType);
				tempEntity.FYear = item.Year;
				tempEntity.FPeriod = item.Period;
				tempEntity.FCurrencyID = item.CurrencyId;
				tempEntity.FCurrUnitID = item.CurrencyUnitId;
				tempEntity.FAcctSystemId = item.AcctSysId;
				tempEntity.FAcctPolicyId = item.AcctPolicyId;
				tempEntity.FOrgId = item.AcctOrgId;
				tempEntity.FProfitCenterId = item.ProfitCenterId;

				foreach (EKDSheet sheet in tempEntity.Sheets)
				{
					sheet.FYear = item.Year;
					sheet.FPeriod = item.Period;
					sheet.FCurrencyID = item.CurrencyId;
					sheet.FCurrUnit = item.CurrencyUnitId;
				}

				Guid existReport = reportInfoService.CheckSingleExist(ctx, item.KDSContext, tempEntity);
				// A duplicate is tolerated only when the entry allows replacement. The found id is
				// stored so the second pass and the later delete can use it.
				if (!item.Replace && existReport != Guid.Empty)
				{
					AddOperationResult(operationResult, schemeIndex,
					   ResManager.LoadKDString("存在相同属性的报表，且方案未勾选“存在相同属性报表，覆盖现有报表”。报表生成失败！", "002408030020599",
						SubSystemType.KDS));
					continue;
				}
				item.ExistReportId = existReport;
				lstRestDatas.Add(item);
			}

			if (lstRestDatas.Count == 0)
			{
				return lstRestDatas;
			}

			StringBuilder sql = new StringBuilder();
			sql.AppendLine("SELECT FRPTID,FDOCUMENTSTATUS,FFORBIDSTATUS ");
			sql.AppendLine("FROM T_KDS_RPT ");
			sql.AppendLine("WHERE FRPTID IN ({0}) AND (FDOCUMENTSTATUS='C' OR FDOCUMENTSTATUS='B' OR FFORBIDSTATUS='B') ");

			// Only entries that found an existing report go into the IN list. If none did, the
			// status query is skipped and every remaining entry goes straight to application
			// verification.
			string inStr = string.Join(",", lstRestDatas.Where(d => d.ExistReportId != Guid.Empty).Select(d => string.Format("'{0}'", d.ExistReportId.ToString())));
			if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(inStr))
			{
				sql = sql.Replace("{0}", inStr);
				IEnumerable<IDataRecord> irs = DBUtils.ExecuteEnumerable(ctx, sql.ToString(), CommandType.Text);
				Dictionary<string, Tuple<string, string>> dctExistReport = new Dictionary<string, Tuple<string, string>>();
				if (irs != null && irs.Count() > 0)
				{
					foreach (var r in irs)
					{
						// Keys are FRPTID strings, matched below against ExistReportId.ToString().
						dctExistReport.Add(DBReaderUtils.GetValue<string>(r, "FRPTID"),
							new Tuple<string, string>(
								DBReaderUtils.GetValue<string>(r, FDOCUMENTSTATUS),
								DBReaderUtils.GetValue<string>(r, FFORBIDSTATUS)));
					}
				}
				if (dctExistReport.Count > 0)
				{
					var lstRestDatasTemp = lstRestDatas;
					lstRestDatas = new List<AutoDetail>();
					var formatStr =
						ResManager.LoadKDString("报表自动生成方案{0}[{1}]第{2}分录",
						"002408030020592", SubSystemType.KDS);
					Tuple<string, string> statusTemp;
					foreach (AutoDetail item in lstRestDatasTemp)
					{
						var schemeIndex = string.Format(formatStr,
							item.SchemeName, item.SchemeNumber, item.EntrySeq);
						if (dctExistReport.ContainsKey(item.ExistReportId.ToString()))
						{
							statusTemp = dctExistReport[item.ExistReportId.ToString()];
							// The forbid flag is checked first, so a forbidden report is reported
							// as disabled whatever its document status. Otherwise status C reads
							// as audited, and any other matched row reads as under audit.
							var statusMsg = StringUtils.EqualsIgnoreCase(statusTemp.Item2, "B") ?
								ResManager.LoadKDString("已禁用", "002408030020600", SubSystemType.KDS) :
								StringUtils.EqualsIgnoreCase(statusTemp.Item1, "C") ?
								ResManager.LoadKDString("已审核", "002408030020601", SubSystemType.KDS) :
								ResManager.LoadKDString("审核中", "002408030020602", SubSystemType.KDS);
							AddOperationResult(operationResult, schemeIndex,
								string.Format(ResManager.LoadKDString("存在相同属性的报表,且现有的报表处于{0}状态，不允许覆盖。报表生成失败！", "002408030020603",
						SubSystemType.KDS), statusMsg));
							// Such an entry is dropped even when replacement is allowed, because
							// an audited, auditing or forbidden report may not be overwritten.
							continue;
						}
						lstRestDatas.Add(item);
					}
				}
			}

			// 用户认证
			return AppCallVerify(ctx, lstRestDatas, operationResult);
		}

		/// <summary>
		/// 应用注册
		/// </summary>
		/// <param name="lstValidData"></param>
		/// <returns></returns>
		private IList<AutoDetail> AppCallVerify(Context ctx, IList<AutoDetail> lstValidData, IOperationResult operationResult)
		{
			var formatStr = ResManager.LoadKDString("报表自动生成方案{0}[{1}]第{2}分录",
				"002408030020592", SubSystemType.KDS);
			// Rebuilds the list so that only entries passing the check are returned, in their
			// original order.
			var lstValidDataTemp = lstValidData;
			lstValidData = new List<AutoDetail>();
			string schemeIndex;
			NameValueCollection nvc;
			foreach (AutoDetail item in lstValidDataTemp)
			{
				schemeIndex = string.Format(formatStr, item.SchemeName, item.SchemeNumber, item.EntrySeq);
				// Sends the entry's form key, sample, currency, report cycle, accounting system,
				// organisation, year and period to the application service check.
				nvc = new NameValueCollection
				{
					{ "FormKey", "SingleReport" },
					{ "SampleId", item.SampleId.ToString() },
					{ "CurrencyId", Convert.ToString(item.CurrencyId) },
					{ "Cycle", GetRptCycle(ctx, item.SampleId.ToString()) },
					{ "AcctSystemId", Convert.ToString(item.AcctSysId) },
					{ "OrgId", Convert.ToString(item.AcctOrgId) },
					{ "Year", Convert.ToString(item.Year)},
					{ "Period", Convert.ToString(item.Period)}
				};
				try
				{
					// Check signals rejection by throwing. The exception message becomes the
					// entry's result text, and the entry is left out instead of ending the whole
					// run.
					AppServiceVerifier.Check(ctx, "3948CE52-C458-404E-8866-B962CF756789", nvc);
					lstValidData.Add(item);
				}
				catch (Exception e)
				{
					AddOperationResult(operationResult, schemeIndex,
								e.Message);
					continue;
				}
			}

			return lstValidData;
		}

		/// <summary>
		/// 获取报表周期
		/// </summary>
		private static string GetRptCycle(Context ctx, string rptId)
		{
			SqlParam[] paras = new SqlParam[] { new SqlParam("@frptid", KDDbType.String, rptId) };
			// Reads the cycle id of the given report id from T_KDS_Rpt as a string, using a
			// parameterised query.
			return DBUtils.ExecuteScalar<string>(ctx, "select FCycleId from T_KDS_Rpt where FRptId=@frptid", "0", paras);
		}

		/// <summary>
		/// 剔除重复的自动生成方案
		/// </summary>
		/// <param name="data"></param>
		private IList<AutoDetail> RemoveRepeat(IList<AutoDetail> data)
		{
			// A null or empty list is returned as it is.
			if (data == null || data.Count <= 0)
			{
				return data;
			}

			// The mode is taken from the first entry and applied to the whole list. For AMB
			// samples, the accounting policy must also match before two entries count as
			// duplicates.
			bool isAMBSample = data[0].IsAMBSample;
			IList<int> lstRemoveIndexs = new List<int>();

			int count = data.Count;
			// Compares every pair (i, k) with k after i and marks one of each matching pair for
			// removal. Indexes already marked are skipped on both sides.
			for (int i = 0; i < count; i++)
			{
				if (lstRemoveIndexs.Contains(i))
				{
					continue;
				}

				var valueA = data[i];
				for (var k = i + 1; k < count; k++)
				{
					if (lstRemoveIndexs.Contains(k))
					{
						continue;
					}

					var valueB = data[k];
					if (isAMBSample)
					{
						if (valueA.SampleId != valueB.SampleId ||
						valueA.CurrencyId != valueB.CurrencyId ||
						valueA.AcctPolicyId != valueB.AcctPolicyId ||
						valueA.AutoPriorperiod != valueB.AutoPriorperiod)
						{
							continue;
						}
					}
					else
					{
						if (valueA.SampleId != valueB.SampleId ||
						valueA.CurrencyId != valueB.CurrencyId ||
						valueA.AutoPriorperiod != valueB.AutoPriorperiod)
						{
							continue;
						}
					}

					// 默认需要剔除编码比较后较小者，以此确保每次执行方案得到的结果是一致的。
					int compareValue = valueA.SchemeNumber.CompareTo(valueB.SchemeNumber);
					// 时间小者优先生成
					DateTime timeA = GetSchemeDetailTime(valueA);
					DateTime timeB = GetSchemeDetailTime(valueB);
					// The recalculation-day offset is added only when neither entry is manual.
					// Example: A at day 1 with offset 3 becomes day 4, B at day 2 with offset 5
					// becomes day 7, so timeA is less than timeB and A (index i) is marked.
					if (valueA.Frequency != (int)RecalculateFrequencyEnum.Manual && valueB.Frequency != (int)RecalculateFrequencyEnum.Manual)
					{
						timeA = timeA.AddDays(valueA.ReCalculationDay);
						timeB = timeB.AddDays(valueB.ReCalculationDay);
					}

					if (timeA < timeB)
					{
						lstRemoveIndexs.Add(i);
					}
					else if (timeA > timeB)
					{
						lstRemoveIndexs.Add(k);
					}
					else if (compareValue < 0)
					{
						lstRemoveIndexs.Add(i);
					}
					else if (compareValue > 0)
					{
						lstRemoveIndexs.Add(k);
					}
					else
					{
						// Equal times and equal scheme numbers mark the earlier index, so exactly
						// one of the pair survives.
						lstRemoveIndexs.Add(i);
					}
				}
			}

			IList<AutoDetail> lstRestDatas = new List<AutoDetail>();
			// For AMB samples, every entry is added whatever was marked. Otherwise only unmarked
			// entries are kept, in their original order.
			for (var i = 0; i < count; i++)
			{
				if (isAMBSample)
				{
					lstRestDatas.Add(data[i]);
				}
				else
				{
					if (!lstRemoveIndexs.Contains(i))
					{
						lstRestDatas.Add(data[i]);
					}
				}
			}

			return lstRestDatas;
		}

		/// <summary>
		/// 执行生成、计算和保存逻辑
		/// </summary>
		/// <param name="lstAutoDetail"></param>
		/// <param name="operationResult"></param>
		/// <returns></returns>
		private List<CreateRptLog> DoCreateAndSave(Context originalContext, KDSContext kdsContext, IList<AutoDetail> lstAutoDetail, bool isManul, IOperationResult operationResult)
		{
			var timeSvr = ServiceHelper.GetService<ITimeService>();
			List<CreateRptLog> lstCreateRptLog = new List<CreateRptLog>();
			// The list must not be empty, because dividing by Count throws on zero.
			int stepNumber = 70 / lstAutoDetail.Count;
			// This date cache is shared by every entry in the run. Entries with the same policy,
			// cycle, year and period reuse one period-date lookup.
			Dictionary<string, Tuple<DateTime, DateTime>> dctRptDate = new Dictionary<string, Tuple<DateTime, DateTime>>();
			string[] arySampleId = lstAutoDetail.Select(p => p.SampleId.ToString()).Distinct().ToArray();
			// Email settings are loaded once for the distinct sample ids and passed to each entry.
			Dictionary<string, List<DynamicObject>> dctRptSampleEmailInfo = GetRptSampleEmailInfo(originalContext, arySampleId);
			// KDS-替代-是否结构化方案自动化测试判断2021-8-30 9:47:54
			bool isAutomationTest = false;
			string automationTest = CommonUtil.GetTypeKeyConfig("AutomationTest");
			if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(automationTest))
			{
				// A configured value that is not boolean text makes Convert.ToBoolean throw before
				// any entry is processed.
				isAutomationTest = Convert.ToBoolean(automationTest);
			}
			foreach (var item in lstAutoDetail)
			{
				CreateRptLog rptLog = DoCreateAndSave(item, operationResult, dctRptDate, isAutomationTest, dctRptSampleEmailInfo, isManul);
				// The end time is stamped here, after the per-entry method returns, so it covers
				// all of that entry's work, including audit check and email.
				rptLog.EndDateTime = timeSvr.GetSystemDateTime(item.Context);
				lstCreateRptLog.Add(rptLog);
			}

			return lstCreateRptLog;
		}

		/// <summary>
		/// Produces the log for a single entry. Failures are recorded in the log and in
		/// operationResult instead of being thrown, so the caller's loop always goes on to the next
		/// entry.
		/// </summary>
		private CreateRptLog DoCreateAndSave(AutoDetail detail, IOperationResult operationResult, Dictionary<string, Tuple<DateTime, DateTime>> dctRptDate, bool isAutomationTest, Dictionary<string, List<DynamicObject>> dctRptSampleEmailInfo, bool isManul)
		{
			var timeSvr = ServiceHelper.GetService<ITimeService>();
			var rptLog = new CreateRptLog();
			rptLog.SchemeId = detail.SchemeId;
			rptLog.IsManul = isManul;
			rptLog.BeginDateTime = timeSvr.GetSystemDateTime(detail.Context);
			rptLog.RptName = detail.SampleEntity.TitleInfo;
			string schemeIndex = string.Empty;
			if (detail.IsAMBSample)
			{
				schemeIndex = string.Format(ResManager.LoadKDString("利润中心报表自动生成方案{0}[{1}]第{2}分录",
				"002408000006353", SubSystemType.KDS), detail.SchemeName, detail.SchemeNumber, detail.EntrySeq);
			}
			else
			{
				schemeIndex = string.Format(ResManager.LoadKDString("报表自动生成方案{0}[{1}]第{2}分录",
				"002408030020592", SubSystemType.KDS), detail.SchemeName, detail.SchemeNumber, detail.EntrySeq);
			}

			try
			{
				var report = RemouldToReport(detail);
				FormulaDefaultParams parames = report.GetEKDReportFormulaDefaultParams();
				LoggerWithContext.Info(detail.Context, "KDS", "Kingdee.BOS.App.KDSService.KDSAutoCreateReportService.Step.DoCreateAndSave;Begin" + schemeIndex);
				if (!detail.IsAMBSample)
				{
					// Book id and book number are applied only for non-AMB samples that carry a
					// book entity.
					if (detail.AcctBookEntity != null)
					{
						parames.MultAcctBookID = detail.AcctBookEntity["FBOOKID"].ToString();
						parames.AcctBookNumber = detail.AcctBookEntity["FNumber"].ToString();
					}
				}
				// resolve bug:228831
				parames.IncludeUnPostVch = detail.IncludeNotPostVch;
				parames.IncludeUnAuditBill = detail.IncludeNotAudit;
				var dctRptDateKey = string.Format("{0}_{1}_{2}_{3}", report.FAcctPolicyId, (int)report.FCycleID, report.FYear, report.FPeriod);
				Tuple<DateTime, DateTime> tempDate;
				// Dates are looked up once per policy, cycle, year and period key and reused by later
				// entries in the same run.
				if (!dctRptDate.TryGetValue(dctRptDateKey, out tempDate))
				{
					KDSCommonService kDSCommonService = new KDSCommonService();
					tempDate = kDSCommonService.GetDateByYearAndPeriod(detail.Context, report.FAcctPolicyId, (int)report.FCycleID, report.FYear, report.FPeriod);
					dctRptDate.Add(dctRptDateKey, tempDate);
				}

				if (tempDate != null)
				{
					parames.StartDate = tempDate.Item1;
					parames.EndDate = tempDate.Item2;

					// If the sample has an enable date and it is later than the period start, the
					// report is refused. When a book id is present, the enable date comes from the
					// account calendar instead of the stored string.
					if (detail.SampleEnableDateTime != string.Empty)
					{
						DateTime beginDate = DateTime.Parse(detail.SampleEnableDateTime);
						if (!ObjectUtils.IsNullOrEmpty(detail.AcctBookId))
						{
							beginDate = GetDateByAccountCalendar(detail);
						}
						if (DateTime.Compare(beginDate, parames.StartDate) > 0)
						{
							AddOperationResult(operationResult, schemeIndex,
				ResManager.LoadKDString("无法生成日期在账簿或合并方案启用之前的报表，报表生成失败！",
				"002408030026369", SubSystemType.KDS));
							rptLog.CreateStatus = RptCreateStatus.Error;
							rptLog.ExceptionMsg = ResManager.LoadKDString("无法生成日期在账簿或合并方案启用之前的报表，报表生成失败！",
				"002408030026369", SubSystemType.KDS);
							return rptLog;
						}
					}
				}
				// A currency flagged as CF uses a fixed currency number rather than the currency
				// entity's number.
				if (detail.IsCFCurrency)
				{
					parames.CurrencyNumber = "ZHBWB";
				}
				else
				{
					parames.CurrencyNumber = detail.CurrencyEntity["FNumber"].ToString();
				}

				report.SetEKDReportFormulaDefaultParams(parames);
				// Unless the run comes from CR, a first save is made with item data suppressed, so
				// the report gets an FRptID before recalculation. The flag is removed right after.
				// Sheet parameters keyed by sample sheet id are then attached to matching sheets.
				if (!detail.KDSContext.IsFromCR)
				{
					detail.KDSContext.CustomParams["NotSaveItemData"] = true;
					report.FRptID = SaveReport(detail.Context, detail.KDSContext, report, isAutomationTest);
					detail.KDSContext.CustomParams.Remove("NotSaveItemData");
					var sheetDefaultParams = GetSheetDefaultParam(report);
					FormulaDefaultParams sheetParmeters = null;
					foreach (var sheet in report.Sheets)
					{
						if (sheetDefaultParams.TryGetValue(sheet.FSampleSheetID, out sheetParmeters))
						{
							sheet.SheetFormulaDefaultParams = sheetParmeters;
						}
					}
				}

				var svr = new ReCalculate.RecalculateReportFormula();
				report = svr.RecalculateReport(detail.Context, detail.KDSContext, report);
				var sb = new StringBuilder();
				// Collects every sheet that failed with a message. Failed sheets without a message
				// are not reported.
				foreach (EKDSheet sheet in report.Sheets)
				{
					if (!sheet.SheetRecalulateResult.Scucess
						&& !string.IsNullOrWhiteSpace(sheet.SheetRecalulateResult.ResultMessage))
					{
						sb.AppendLine(string.Format("{0}：{1}", sheet.FName, sheet.SheetRecalulateResult.ResultMessage));
					}
				}

				if (sb.Length > 0)
				{

					sb.AppendLine(ResManager.LoadKDString("报表生成失败！",
											"002408000007222", SubSystemType.KDS));
					AddOperationResult(operationResult, schemeIndex,
											sb.ToString());
					rptLog.CreateStatus = RptCreateStatus.Error;
					rptLog.ExceptionMsg = sb.ToString();
					return rptLog;
				}

				// The old report is deleted only after recalculation succeeded, so a failed
				// recalculation leaves the existing report in place. AMB entries never delete
				// here.
				if (detail.Replace && detail.ExistReportId != Guid.Empty && !detail.IsAMBSample)
				{
					var reportUpdateService = ServiceFactory.GetKDSReportUpdateService(detail.Context);
					reportUpdateService.Delete(detail.Context, detail.KDSContext, detail.ExistReportId);
				}

				// KDS-替代-是否结构化方案自动化测试判断2021-8-30 9:47:54
				SaveReport(detail.Context, detail.KDSContext, report, isAutomationTest);
				rptLog.RptName = report.TitleInfo;
				if (report.FRptID == Guid.Empty)
				{
					AddOperationResult(operationResult, schemeIndex,
							ResManager.LoadKDString("保存报表失败。报表生成失败！",
							"002408030020604", SubSystemType.KDS));
					rptLog.CreateStatus = RptCreateStatus.Error;
					rptLog.ExceptionMsg = ResManager.LoadKDString("保存报表失败。报表生成失败！",
							"002408030020604", SubSystemType.KDS);
					return rptLog;
				}

				AddOperationResult(operationResult, schemeIndex,
						string.Format(ResManager.LoadKDString("成功生成报表：{0}。",
						"002408030020605", SubSystemType.KDS), detail.GetCreatedRptFullName()), successStatus: true);
				rptLog.RptId = report.FRptID.ToString();
				rptLog.CreateStatus = RptCreateStatus.Sucess;
				LoggerWithContext.Info(detail.Context, "KDS", "Kingdee.BOS.App.KDSService.KDSAutoCreateReportService.Step.DoCreateAndSave;End" + schemeIndex);

#region 审核检查
				// The created report's id, number, name and cycle are copied onto the entry so
				// AuditCheck and GetCreatedRptFullName can use them.
				detail.CreatedReport_FRptID = report.FRptID.ToString();
				detail.CreatedReport_FNumber = report.FNumber;
				detail.CreatedReport_FName = report.FName;
				detail.CreatedReport_FCycleID = (int)report.FCycleID;
				// An audit-check failure does not undo the saved report. It only downgrades the
				// log to a warning with the message and stack trace.
				try
				{
					var auditRes = this.AuditCheck(detail.Context, detail);
					rptLog.AuditCheck = auditRes.Item1;
					rptLog.AuditCheckMsg = auditRes.Item2;
				}
				catch (Exception ex)
				{
					rptLog.CreateStatus = RptCreateStatus.Warn;
					rptLog.TipMsg = ResManager.LoadKDString("审核检查存在异常。",
	"002408030033124", SubSystemType.KDS) + "\\n" + ex.Message + "\\n" + ex.StackTrace;
					LoggerWithContext.Error(detail.Context, "KDS", ex.Message, ex);
				}
#endregion

#region 发送邮件
				if (dctRptSampleEmailInfo.ContainsKey(report.FSampleID.ToString()))
				{
					// A range of one runs the send once, and Parallel.For returns only after it
					// completes. A send failure likewise only downgrades the log to a warning.
					Parallel.For(0, 1, (e) =>
					{
						try
						{
							this.SendEmail(detail.Context, report.FRptID.ToString(), report.FSampleID.ToString(), report.TitleInfo, dctRptSampleEmailInfo);
						}
						catch (Exception ex)
						{
							rptLog.CreateStatus = RptCreateStatus.Warn;
							rptLog.TipMsg = ResManager.LoadKDString("自动发送邮件失败。",
			"002408030033125", SubSystemType.KDS) + "\\n" + ex.Message + "\\n" + ex.StackTrace;
							LoggerWithContext.Error(detail.Context, "KDS", ex.Message, ex);
						}
					});
				}
#endregion

				// Once the entry is finished, the sample reference on the entry is cleared. Later
				// code for this entry can no longer read SampleEntity.
				detail.SampleEntity = null;
				report = null;
			}
			catch (Exception e)
			{
				rptLog.CreateStatus = RptCreateStatus.Error;
				StringBuilder sb = new StringBuilder();
				sb.AppendLine(e.Message);
				// KDException messages are recorded on their own. Other exceptions also add the
				// stack trace to the log and the operation result.
				if (!(e is KDException))
				{
					sb.AppendLine(e.StackTrace);
				}

				rptLog.ExceptionMsg = sb.ToString();
				AddOperationResult(operationResult, schemeIndex,
										sb.ToString());
				LoggerWithContext.Error(detail.Context, "KDS", e.Message, e);
			}

			return rptLog;
		}

		private void DoVerify(Context ctx, IList<AutoDetail> data)
		{
			// The list must not be empty, because dividing by Count throws on zero.
			int stepNumber = 15 / data.Count;

			List<SqlObject> lstSql = new List<SqlObject>();
			foreach (AutoDetail detail in data)
			{
				// The context parameter is reassigned on every pass, so the batch below runs with
				// the last entry's context.
				ctx = detail.Context;
				SqlObject sqlObject = DoVerify(ctx, detail);
				if (sqlObject != null)
				{
					lstSql.Add(sqlObject);
				}
			}

			if (lstSql.Count > 0)
			{
				// All collected statements run in one transaction. If ExecuteBatch throws,
				// Complete is not reached and none of them are committed.
				using (KDTransactionScope ts = new KDTransactionScope(TransactionScopeOption.Required))
				{
					DBUtils.ExecuteBatch(ctx, lstSql);
					ts.Complete();
				}
			}
		}
	}
}
