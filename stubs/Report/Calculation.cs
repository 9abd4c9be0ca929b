// Stand-in for the report module's calculation engine and function catalogue (another assembly of
// the report module). The engine is a plain stand-in: item formulas take the stored item amounts,
// other recalculations compute each formula cell of the sheet as expression sets
// (CalculateExpressions) are evaluated, with their function calls taken from the function catalogue
// and cell references (A1) read from the sheet; verification compares the rules' two sides;
// asynchronous recalculations go through the compute queue stand-in.
// The catalogue is a small replacement over the custom-function tables.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using FarPoint.Win.Spread;
using FarPoint.Win.Spread.Model;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.App.KDSCaculateService.Function;
using Kingdee.BOS.Computing;
using Kingdee.BOS.KDSReportEntity.Entity;
using Kingdee.BOS.KDSReportEntity.Expressions;
using Kingdee.BOS.KDSReportEntity.Model;
using Kingdee.BOS.KDSReportEntity.Verify;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Util;

namespace Kingdee.BOS.KDSReportEntity.Model
{
    /// <summary>The report a formula is evaluated for.</summary>
    public class ReportProperty
    {
        public long OrgId { get; set; }
        public long AcctSystemId { get; set; }
        public string DefaultAcctBookNumber { get; set; }
        public int Year { get; set; }
        public int Period { get; set; }
        /// <summary>The book the report's formulas read (its number is empty when the report names none).</summary>
        public AcctParameter AcctParameter { get; set; } = new AcctParameter();
    }

    public class AcctParameter
    {
        public string AcctBookNumber { get; set; }
    }

    /// <summary>The session a calculation runs in.</summary>
    public class CalculateAppContext
    {
        public CalculateAppContext(Context ctx)
        {
            Context = ctx;
        }

        public Context Context { get; private set; }
    }
}

namespace Kingdee.BOS.App.KDSCaculateService
{
    public interface IKDSCaculateService
    {
        EKDReport RecalculateReport(Context ctx, KDSContext kdsContext, EKDReport report);
        EKDSheet RecalculateSheet(Context ctx, KDSContext kdsContext, EKDReport report, int sheetIndex);
        EKDReport RecalculateReportItem(Context ctx, KDSContext kdsContext, EKDReport report, DataTable itemData);
        EKDSheet RecalculateSheetItem(Context ctx, KDSContext kdsContext, EKDReport report, DataTable itemData, int sheetIndex);
        string AddRecalculateSheetComputeTask(Context ctx, KDSContext kdsContext, EKDReport report, int sheetIndex);
        Dictionary<string, string> AddRecalculateReportComputeTask(Context ctx, KDSContext kdsContext, EKDReport report);
        Dictionary<string, EKDSheet> GetRecalculateSheetByComputeIds(Context ctx, KDSContext kdsContext, List<string> computeIds);
    }

    public class KDSCaculateService : IKDSCaculateService
    {
        public EKDReport RecalculateReport(Context ctx, KDSContext kdsContext, EKDReport report)
        {
            for (int i = 0; i < report.Sheets.Count; i++)
            {
                RecalculateSheet(ctx, kdsContext, report, i);
            }
            return report;
        }

        /// <summary>Each formula cell of the sheet takes its value as CalculateExpressions gives it, a cell reference (A1) standing for that cell's value.</summary>
        public EKDSheet RecalculateSheet(Context ctx, KDSContext kdsContext, EKDReport report, int sheetIndex)
        {
            var sheet = report.Sheets[sheetIndex];
            var model = sheet.GetDefaultDataModel();
            var view = model.Sheet;
            var formulas = view.UsedCells.Where(c => !string.IsNullOrEmpty(c.Value.Formula)).ToDictionary(c => c.Key, c => c.Value);
            var done = new Dictionary<Tuple<int, int>, object>();
            Func<Tuple<int, int>, object> compute = null;
            Func<string, decimal> reference = address =>
            {
                var m = Regex.Match(address.ToUpperInvariant(), @"^([A-Z]+)(\d+)$");
                var key = Tuple.Create(int.Parse(m.Groups[2].Value) - 1, m.Groups[1].Value.Aggregate(0, (n, c) => n * 26 + c - 'A' + 1) - 1);
                return Convert.ToDecimal(formulas.ContainsKey(key) ? compute(key) : view.GetValue(key.Item1, key.Item2) ?? 0m, CultureInfo.InvariantCulture);
            };
            var property = report.GetReportProperty();
            compute = key =>
            {
                object value;
                if (!done.TryGetValue(key, out value))
                {
                    done[key] = "#VALUE!"; // what a cell referring back to itself finds
                    done[key] = value = Value(() => Calculate(ctx, new Expression(formulas[key].Formula).ParsedExpression, reference, property));
                }
                return value;
            };
            foreach (var key in formulas.Keys)
            {
                formulas[key].Value = compute(key);
            }
            sheet.SetDefaultDataModel(model);
            sheet.SheetRecalulateResult = new EKDSheetRecalulateResult { Scucess = true, ResultMessage = string.Empty };
            return sheet;
        }

        public EKDReport RecalculateReportItem(Context ctx, KDSContext kdsContext, EKDReport report, DataTable itemData)
        {
            for (int i = 0; i < report.Sheets.Count; i++)
            {
                RecalculateSheetItem(ctx, kdsContext, report, itemData, i);
            }
            return report;
        }

        /// <summary>Each item cell of the sheet takes the stored amount of its item, data type, year and period.</summary>
        public EKDSheet RecalculateSheetItem(Context ctx, KDSContext kdsContext, EKDReport report, DataTable itemData, int sheetIndex)
        {
            var sheet = report.Sheets[sheetIndex];
            var model = sheet.GetDefaultDataModel();
            foreach (var item in report.GetEKDReportItemList().Values.Where(i => i.FSheetID == sheet.FSheetID))
            {
                var rows = itemData == null ? new DataRow[0] : itemData.Select(string.Format("ItemNumber = '{0}' And ItemDataTypeNumber = '{1}' And Year = {2} And Period = {3}",
                    item.FItemNumber.Replace("'", "''"), item.FItemDataTypeNumber.Replace("'", "''"), item.FYear, item.FPeriod));
                model.Sheet.GetCell(item.FRowIndex, item.FColumnIndex).Value = rows.Sum(r => Convert.ToDecimal(r["FAmount"], CultureInfo.InvariantCulture));
            }
            sheet.SetDefaultDataModel(model);
            sheet.SheetRecalulateResult = new EKDSheetRecalulateResult { Scucess = true, ResultMessage = string.Empty };
            return sheet;
        }

        public string AddRecalculateSheetComputeTask(Context ctx, KDSContext kdsContext, EKDReport report, int sheetIndex)
        {
            var task = new ComputeTask { BOSContext = ctx, OriginatorId = ctx.UserId, ExecutorType = typeof(RecalculateSheetExecutor), Title = report.FName };
            task.Properties["Report"] = report;
            task.Properties["SheetIndex"] = sheetIndex;
            task.Properties["KDSContext"] = kdsContext;
            ComputeQueue.Run(ctx, task);
            return task.ComputeId;
        }

        /// <summary>One task a sheet, keyed by sheet name.</summary>
        public Dictionary<string, string> AddRecalculateReportComputeTask(Context ctx, KDSContext kdsContext, EKDReport report)
        {
            var ids = new Dictionary<string, string>();
            for (int i = 0; i < report.Sheets.Count; i++)
            {
                ids[report.Sheets[i].FName] = AddRecalculateSheetComputeTask(ctx, kdsContext, report, i);
            }
            return ids;
        }

        /// <summary>The sheets of the finished tasks, by compute id.</summary>
        public Dictionary<string, EKDSheet> GetRecalculateSheetByComputeIds(Context ctx, KDSContext kdsContext, List<string> computeIds)
        {
            var sheets = new Dictionary<string, EKDSheet>();
            foreach (var id in computeIds)
            {
                var task = ComputeQueue.Find(ctx, id);
                object sheet;
                if (task != null && task.Status == ComputeStatus.Completed && task.Properties.TryGetValue("Result", out sheet))
                {
                    sheets[id] = (EKDSheet)sheet;
                }
            }
            return sheets;
        }

        /// <summary>In-report rules (FFORMULA "left op right" over cell addresses such as A1); the result fails when any rule fails.</summary>
        public RptVerifyInnerResult VerifyInReport(Context ctx, string rptHeader, EKDReport report, DataTable rules)
        {
            var result = new RptVerifyInnerResult { IsSuccess = true };
            result.AddSheet(report.FRptID, report.FName);
            using (var spread = report.TurnToSpread())
            {
                foreach (DataRow rule in rules.Rows)
                {
                    var sheet = report.Sheets.FindIndex(s => s.FSheetID.ToString() == Convert.ToString(rule["FSHEETID"]));
                    var view = spread.Sheets[Math.Max(sheet, 0)];
                    string formula = Regex.Replace(Convert.ToString(rule["FFORMULA"]), @"\b([A-Z]+)(\d+)\b", m => Convert.ToString(CellValue(view, m.Groups[1].Value, int.Parse(m.Groups[2].Value)), CultureInfo.InvariantCulture));
                    if (!Compare(formula, 0m))
                    {
                        result.IsSuccess = false;
                        result.Message += Convert.ToString(rule["FMESSAGE"]) + Environment.NewLine;
                    }
                }
            }
            return result;
        }

        /// <summary>Item relations (FLEXPRESS op FREXPRESS over quoted item numbers, within FERRORRANGE) on the report's item amounts.</summary>
        public RptVerifyItemResult VerifyRptItems(Context ctx, string rptHeader, EKDReport report, string acctSystemName, string orgName, int year, int period,
            string cycleName, string currencyName, DataTable relations, DataTable itemData)
        {
            var result = new RptVerifyItemResult
            {
                AcctSystemName = acctSystemName, OrgName = orgName, Year = year, Period = period, CycleName = cycleName, CurrencyName = currencyName, IsSuccess = true,
            };
            Func<string, string> amounts = expression => Regex.Replace(expression, "\"([^\"]*)\"", m => itemData.Select(string.Format("ItemNumber = '{0}'", m.Groups[1].Value.Replace("'", "''")))
                .Sum(r => Convert.ToDecimal(r["FAmount"], CultureInfo.InvariantCulture)).ToString(CultureInfo.InvariantCulture));
            foreach (DataRow relation in relations.Rows)
            {
                string formula = "(" + amounts(Convert.ToString(relation["FLEXPRESS"])) + ")" + Convert.ToString(relation["FRELATIONOPERATOR"]) + "(" + amounts(Convert.ToString(relation["FREXPRESS"])) + ")";
                if (!Compare(formula, Convert.ToDecimal(relation["FERRORRANGE"] is DBNull ? 0m : relation["FERRORRANGE"], CultureInfo.InvariantCulture)))
                {
                    result.IsSuccess = false;
                    result.Message += Convert.ToString(relation["FPROMPTMSG"]) + Environment.NewLine;
                }
            }
            return result;
        }

        /// <summary>
        /// The value of each expression, by key: numbers and + - * /, a function call taking its value
        /// from the function catalogue. A value that cannot be had is an error text: #NAME? for a
        /// function the catalogue lacks, #DIV/0! for a division by zero, #VALUE! otherwise. The
        /// further options are not used by the stand-in.
        /// </summary>
        public IDictionary<string, object> CalculateExpressions(CalculateAppContext cac, IDictionary<string, BaseExpression> expressions, object option1, object option2, object option3, bool option4)
        {
            return expressions.ToDictionary(e => e.Key, e => Value(() => Calculate(cac.Context, e.Value, null, null)));
        }

        private static object Value(Func<decimal> calculate)
        {
            try
            {
                return calculate();
            }
            catch (DivideByZeroException)
            {
                return "#DIV/0!";
            }
            catch (MissingMemberException)
            {
                return "#NAME?";
            }
            catch (Exception)
            {
                return "#VALUE!";
            }
        }

        /// <summary>With cells given, a word such as B3 is the value of that cell; with a report property, functions are evaluated for that report.</summary>
        private static decimal Calculate(Context ctx, BaseExpression expression, Func<string, decimal> cells, ReportProperty property)
        {
            var value = expression as ValueExpression;
            if (value != null)
            {
                return IsCell(value, cells) ? cells(value.Text) : decimal.Parse(value.Text.Trim('"'), NumberStyles.Number, CultureInfo.InvariantCulture);
            }
            var call = expression as FunctionExpression;
            if (call != null)
            {
                return CallFunction(ctx, call, cells, property);
            }
            var operation = (OperationExpression)expression;
            decimal result = Calculate(ctx, operation.Expressions[0], cells, property);
            for (int i = 0; i < operation.Operators.Count; i++)
            {
                decimal right = Calculate(ctx, operation.Expressions[i + 1], cells, property);
                switch (operation.Operators[i])
                {
                    case "+": result += right; break;
                    case "-": result -= right; break;
                    case "*": result *= right; break;
                    default: result /= right; break;
                }
            }
            return result;
        }

        /// <summary>A catalogue function on its arguments' texts (constants without quotes, other arguments calculated).</summary>
        private static decimal CallFunction(Context ctx, FunctionExpression call, Func<string, decimal> cells, ReportProperty property)
        {
            string[] args = call.Expressions.Select(e => e is ValueExpression && !IsCell((ValueExpression)e, cells) ? ((ValueExpression)e).Text.Trim('"')
                : Calculate(ctx, e, cells, property).ToString(CultureInfo.InvariantCulture)).ToArray();
            var service = new KDSFunctionServiceFactory().GetFunctionService(ctx, call.Name, args);
            service.ReportProperty = property;
            if (service.FunctionElement == null)
            {
                throw new MissingMemberException(call.Name);
            }
            var custom = service as AbstractCustomServicePlugIn;
            if (custom != null)
            {
                if (args.Length < custom.MinArgs || args.Length > custom.MaxArgs)
                {
                    throw new ArgumentException("Wrong number of arguments for " + call.Name);
                }
                custom.Context = ctx;
                custom.SetDefaultValue(args);
                custom.Validate(args);
            }
            return Convert.ToDecimal(service.GetFunctionValue(ctx, null, args) ?? 0m, CultureInfo.InvariantCulture);
        }

        private static bool IsCell(ValueExpression value, Func<string, decimal> cells)
        {
            return cells != null && value.ExpressionType == ValueExpressionType.Name && Regex.IsMatch(value.Text, @"^[A-Za-z]+\d+$");
        }

        private static object CellValue(SheetView view, string column, int row)
        {
            int index = column.Aggregate(0, (n, c) => n * 26 + c - 'A' + 1) - 1;
            return view.GetValue(row - 1, index) ?? 0m;
        }

        /// <summary>Evaluates "left op right" and compares within the tolerance.</summary>
        private static bool Compare(string formula, decimal tolerance)
        {
            var m = Regex.Match(formula, "^(.*?)(>=|<=|<>|=|>|<)(.*)$");
            decimal left = Convert.ToDecimal(new Expression(m.Groups[1].Value).Evaluate());
            decimal right = Convert.ToDecimal(new Expression(m.Groups[3].Value).Evaluate());
            switch (m.Groups[2].Value)
            {
                case ">=": return left >= right - tolerance;
                case "<=": return left <= right + tolerance;
                case "<>": return Math.Abs(left - right) > tolerance;
                case ">": return left > right;
                case "<": return left < right;
                default: return Math.Abs(left - right) <= tolerance;
            }
        }

        /// <summary>Recalculates the sheet a compute task names and keeps it as the task's result.</summary>
        public class RecalculateSheetExecutor : IComputeTaskExecutor
        {
            public void Execute(ComputeContext ctx)
            {
                var task = ctx.Task;
                task.Properties["Result"] = new KDSCaculateService().RecalculateSheet(task.BOSContext, (KDSContext)task.Properties["KDSContext"], (EKDReport)task.Properties["Report"], (int)task.Properties["SheetIndex"]);
                task.Progress = 100;
            }
        }
    }
}

namespace Kingdee.BOS.KDSReportEntity.Verify
{
    public class RptVerifyInnerResult
    {
        private readonly List<Tuple<Guid, string>> sheets = new List<Tuple<Guid, string>>();

        public string Message { get; set; }
        public bool IsSuccess { get; set; }

        public void AddSheet(Guid rptId, string name)
        {
            sheets.Add(Tuple.Create(rptId, name));
        }
    }

    public class RptVerifyItemResult
    {
        public string AcctSystemName { get; set; }
        public string OrgName { get; set; }
        public int Year { get; set; }
        public int Period { get; set; }
        public string CurrencyName { get; set; }
        public string CycleName { get; set; }
        public string Message { get; set; }
        public bool IsSuccess { get; set; }
    }

    /// <summary>The outcome of a report's verification, written as XML /VerifyInfo/Report/{In,Item}RelationResult.</summary>
    public class RptVerifyResult
    {
        private readonly XElement report;
        private readonly List<bool> results = new List<bool>();

        public RptVerifyResult(Guid rptId, string rptName, string rptHeader, string userName, string computerName, DateTime time)
        {
            report = new XElement("Report", new XElement("RptId", rptId), new XElement("RptName", rptName), new XElement("Header", rptHeader),
                new XElement("User", userName), new XElement("Computer", computerName), new XElement("Time", time.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)));
        }

        public void AddVerifyRelationResult(RptVerifyInnerResult result)
        {
            results.Add(result.IsSuccess);
            report.Add(new XElement("InRelationResult", new XElement("IsSuccess", result.IsSuccess ? "True" : "False"), new XElement("Message", result.Message)));
        }

        public void AddVerifyRelationResult(RptVerifyItemResult result)
        {
            results.Add(result.IsSuccess);
            report.Add(new XElement("ItemRelationResult", new XElement("IsSuccess", result.IsSuccess ? "True" : "False"), new XElement("Message", result.Message)));
        }

        public bool GetRptResult()
        {
            return results.All(r => r);
        }

        public string GetXmlResult()
        {
            return new XElement("VerifyInfo", report).ToString(SaveOptions.DisableFormatting);
        }
    }
}
