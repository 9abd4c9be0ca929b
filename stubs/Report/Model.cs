// Stand-in for the report module's dynamic-range model, formula parser and its formula model,
// KPI and check-out views and helpers (another assembly of the report module), with the members
// the service layer uses.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Kingdee.BOS.KDSReportEntity.Model
{
    /// <summary>A dynamic sheet's range schemes.</summary>
    [Serializable]
    public class KDDynamicRangeSchemeGroup : List<KDDynamicRangeScheme>
    {
    }

    [Serializable]
    public class KDDynamicRangeScheme
    {
        public int StartRowIndex { get; set; }
        public int EndRowIndex { get; set; }
        public int StartColumnIndex { get; set; }
        public int EndColumnIndex { get; set; }
        public int TitleCount { get; set; }
        public bool ExistsSummary { get; set; }
        public int DataItemDirection { get; set; }
        public Kingdee.BOS.KDSReportCommon.Enums.KDSEnums.SummaryPosition SummaryPosition { get; set; }
        public Guid RangeSchemeID { get; set; }
        public long SourceSchemeID { get; set; }
        public bool IsFillItemFormula { get; set; }
        public long EliminationTypeID { get; set; }
        public long TransactionTypeID { get; set; }
        public KDDynamicReportItemGroup Items { get; set; } = new KDDynamicReportItemGroup();
        public List<long> SourceSchemeIds { get; set; } = new List<long>();
        public List<KDDynamicDimensionItem> Dimensions { get; set; } = new List<KDDynamicDimensionItem>();
    }

    [Serializable]
    public class KDDynamicReportItemGroup : List<KDDynamicReportItem>
    {
    }

    /// <summary>An item of a range scheme; Year and Period are offsets from the report's.</summary>
    [Serializable]
    public class KDDynamicReportItem
    {
        public string ItemNumber { get; set; }
        public string ItemDataTypeNumber { get; set; }

        /// <summary>The cell formula that reads the item for the dimension values.</summary>
        public string GetAccessFormulaExpression(KDDynamicDimensionDataGroup dimensionData)
        {
            return string.Format("Item(\"{0}\",\"{1}\",\"{2}\")", ItemNumber, ItemDataTypeNumber, string.Join(";", dimensionData.Select(d => d.Number)));
        }

        /// <summary>The item tag of the cell: Item(number,dimension values,data type).</summary>
        public string GetItemFormulaExpression(Kingdee.BOS.KDSReportCommon.Enums.KDSEnums.enuCycle cycle, Kingdee.BOS.KDSReportCommon.Enums.KDSEnums.enuReportType reportType, KDDynamicDimensionDataGroup dimensionData, int offset = 0)
        {
            return string.Format("Item({0},{1},{2})", ItemNumber, string.Join(";", dimensionData.Select(d => d.Number)), ItemDataTypeNumber);
        }

        public long ItemID { get; set; }
        public long ItemDataTypeID { get; set; }
        public bool IsInnerItem { get; set; }
        /// <summary>Where the item's data comes from; "3" is a sum of other items (ItemExpression).</summary>
        public string ItemDataResource { get; set; }
        public string ItemExpression { get; set; }
        public List<string> ItemExpressionTokens { get; set; } = new List<string>();
        public string InnerItemFormula { get; set; }
        public KDDynamicDimensionItemGroup DimensionItemGroup { get; set; } = new KDDynamicDimensionItemGroup();
        public int Year { get; set; }
        public int Period { get; set; }
        public Kingdee.BOS.KDSReportCommon.Enums.KDSEnums.DataItemDirection DataDirection { get; set; }
        public int RowRelativePosition { get; set; }
        public int ColumnRelativePosition { get; set; }
    }

    [Serializable]
    public class KDDynamicDimensionItem
    {
        public KDDynamicDimensionItem(int dimensionId, string dimensionNumber, string dimensionTitle)
        {
            DimensionId = dimensionId;
            DimensionNumber = dimensionNumber;
            DimensionTitle = dimensionTitle;
        }

        public int DimensionId { get; private set; }
        public string DimensionNumber { get; private set; }
        public string DimensionTitle { get; private set; }
        public int ColumnRelativePosition { get; set; }
        public int RowRelativePosition { get; set; }
        public Dictionary<string, string> ExtendProperties { get; set; } = new Dictionary<string, string>();
    }

    /// <summary>The dimensions an item is split by.</summary>
    [Serializable]
    public class KDDynamicDimensionItemGroup : List<KDDynamicDimensionItem>
    {
    }

    /// <summary>One dimension value (a base-data row) of a dynamic range.</summary>
    public class KDDynamicDimensionData
    {
        public KDDynamicDimensionData(KDDynamicDimensionItem dimension, string id, string number, string name)
        {
            DimensionItem = dimension;
            ID = id;
            Number = number;
            Name = name;
        }

        public KDDynamicDimensionItem DimensionItem { get; private set; }
        public List<KDDynamicFlexItem> FlexItems { get; set; } = new List<KDDynamicFlexItem>();
        public Dictionary<string, object> ExtendPropertyData { get; set; } = new Dictionary<string, object>();
        public List<List<KDDynamicFlexItem>> FlexItemsGroup { get; set; } = new List<List<KDDynamicFlexItem>>();
        public string ID { get; private set; }
        public string Number { get; private set; }
        public string Name { get; private set; }
    }

    /// <summary>A flex item of a dimension value, with its value number range.</summary>
    [Serializable]
    public class KDDynamicFlexItem
    {
        public KDDynamicFlexItem(string number)
        {
            Number = number;
        }

        public string Number { get; private set; }
        public string Name { get; set; }
        public string ValueNumber1 { get; set; }
        public string ValueNumber2 { get; set; }

        /// <summary>The value numbers as a range "from:to" (one number when they are equal).</summary>
        public string GetValueNumberRange()
        {
            if (string.IsNullOrEmpty(ValueNumber2) || ValueNumber2 == ValueNumber1)
            {
                return ValueNumber1;
            }
            return ValueNumber1 + ":" + ValueNumber2;
        }
    }

    /// <summary>The values of every dimension for one combination.</summary>
    public class KDDynamicDimensionDataGroup : List<KDDynamicDimensionData>
    {
        public void Add(IEnumerable<KDDynamicDimensionData> datas)
        {
            AddRange(datas);
        }
    }

    /// <summary>One KPI as the dashboard shows it: its value per organisation name and the total.</summary>
    public class KPIHtml5Item
    {
        public long KPIID { get; set; }
        public string KPIName { get; set; }
        public string KPIType { get; set; }
        public Dictionary<string, float> KPIValues { get; set; } = new Dictionary<string, float>();
        public List<long> OrgIDs { get; set; } = new List<long>();
        public long AcctSystemID { get; set; }
        public string AcctSystemName { get; set; }
        public float Amount { get; set; }
    }

    /// <summary>The books' check-out state: each book's current period by book name, and the current period.</summary>
    public class AcctCheckOutHtml5Item
    {
        public List<KeyValuePair<string, AcctBookCheckOutItem>> CheckOutItems { get; set; } = new List<KeyValuePair<string, AcctBookCheckOutItem>>();
        public int CurrentYear { get; set; }
        public int CurrentPeriod { get; set; }

        public class AcctBookCheckOutItem
        {
            public int Year { get; set; }
            public int Period { get; set; }
        }
    }
}

namespace Kingdee.BOS.KDSReportEntity.Expressions
{
    /// <summary>
    /// A node of a parsed formula: a token (no children), or a run of operands and operators of
    /// one precedence level.
    /// </summary>
    public class ExpressionTree
    {
        public ExpressionTree(string text)
        {
            Text = text;
        }

        public string Text { get; set; }
        public List<ExpressionTree> Children { get; } = new List<ExpressionTree>();

        public int ChildCount
        {
            get { return Children.Count; }
        }
    }

    /// <summary>A node of the formula model: a value, a function call or an operation.</summary>
    public abstract class BaseExpression
    {
        internal ExpressionTree Tree { get; set; }
    }

    public enum ValueExpressionType
    {
        Decimal = 0,
        String = 1,
        /// <summary>An unquoted word that is not a number (an item number or a name).</summary>
        Name = 2,
    }

    /// <summary>A constant; Text is as written (a string keeps its quotes).</summary>
    public class ValueExpression : BaseExpression
    {
        public ValueExpression(string text, ValueExpressionType type)
        {
            Text = text;
            ExpressionType = type;
        }

        public string Text { get; set; }
        public ValueExpressionType ExpressionType { get; private set; }
    }

    /// <summary>A call NAME(arg, ...).</summary>
    public class FunctionExpression : BaseExpression
    {
        public FunctionExpression(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
        public List<BaseExpression> Expressions { get; } = new List<BaseExpression>();

        /// <summary>The arguments' texts (quotes removed), at least seven, empty where not given.</summary>
        public string[] ParamerValue
        {
            get
            {
                var values = Expressions.Select(e => e is ValueExpression ? ((ValueExpression)e).Text.Trim('"') : string.Empty).ToList();
                while (values.Count < 7)
                {
                    values.Add(string.Empty);
                }
                return values.ToArray();
            }
        }
    }

    /// <summary>Operands of one precedence level; Operators[i] stands between Expressions[i] and Expressions[i + 1].</summary>
    public class OperationExpression : BaseExpression
    {
        public List<BaseExpression> Expressions { get; } = new List<BaseExpression>();
        public List<string> Operators { get; } = new List<string>();
    }

    /// <summary>Parses formulas of numbers, quoted names, function calls, + - * / and parentheses; evaluates those of numbers.</summary>
    public class Expression
    {
        private readonly List<string> tokens = new List<string>();
        private int position;

        public Expression(string text)
        {
            Tokenize(text);
            ParsedExpression = ParseSum();
            if (position != tokens.Count)
            {
                throw new FormatException("Unexpected '" + tokens[position] + "' in formula: " + text);
            }
        }

        public BaseExpression ParsedExpression { get; private set; }

        public ExpressionTree ParsedTree
        {
            get { return ParsedExpression.Tree; }
        }

        /// <summary>Every function call of the formula, outer calls before the calls in their arguments.</summary>
        public List<FunctionExpression> ListFunctions { get; } = new List<FunctionExpression>();

        public object Evaluate()
        {
            return Evaluate(ParsedTree);
        }

        private static decimal Evaluate(ExpressionTree node)
        {
            if (node.ChildCount == 0)
            {
                return decimal.Parse(node.Text, NumberStyles.Number, CultureInfo.InvariantCulture);
            }
            int i = 0;
            decimal value;
            if (node.Children[0].ChildCount == 0 && node.Children[0].Text == "-")
            {
                value = -Evaluate(node.Children[1]);
                i = 2;
            }
            else
            {
                value = Evaluate(node.Children[0]);
                i = 1;
            }
            for (; i + 1 < node.ChildCount; i += 2)
            {
                decimal right = Evaluate(node.Children[i + 1]);
                switch (node.Children[i].Text)
                {
                    case "+": value += right; break;
                    case "-": value -= right; break;
                    case "*": value *= right; break;
                    default: value /= right; break;
                }
            }
            return value;
        }

        private void Tokenize(string text)
        {
            for (int i = 0; i < text.Length;)
            {
                char c = text[i];
                if (char.IsWhiteSpace(c))
                {
                    i++;
                }
                else if (c == '"')
                {
                    int end = text.IndexOf('"', i + 1);
                    if (end < 0)
                    {
                        throw new FormatException("Unclosed quote in formula: " + text);
                    }
                    tokens.Add(text.Substring(i, end - i + 1));
                    i = end + 1;
                }
                else if ("+-*/(),".IndexOf(c) >= 0)
                {
                    tokens.Add(c.ToString());
                    i++;
                }
                else
                {
                    var word = new StringBuilder();
                    while (i < text.Length && !char.IsWhiteSpace(text[i]) && "+-*/(),\"".IndexOf(text[i]) < 0)
                    {
                        word.Append(text[i++]);
                    }
                    tokens.Add(word.ToString());
                }
            }
        }

        private string Peek()
        {
            return position < tokens.Count ? tokens[position] : null;
        }

        private BaseExpression ParseSum()
        {
            return ParseLevel(ParseProduct, "+", "-");
        }

        private BaseExpression ParseProduct()
        {
            return ParseLevel(ParseFactor, "*", "/");
        }

        private BaseExpression ParseLevel(Func<BaseExpression> operand, string op1, string op2)
        {
            var operation = new OperationExpression { Tree = new ExpressionTree(string.Empty) };
            var node = operation.Tree;
            operation.Expressions.Add(operand());
            node.Children.Add(operation.Expressions[0].Tree);
            while (Peek() == op1 || Peek() == op2)
            {
                operation.Operators.Add(tokens[position]);
                node.Children.Add(new ExpressionTree(tokens[position++]));
                operation.Expressions.Add(operand());
                node.Children.Add(operation.Expressions[operation.Expressions.Count - 1].Tree);
            }
            if (node.ChildCount == 1)
            {
                return operation.Expressions[0];
            }
            node.Text = string.Join("", node.Children.ConvertAll(c => c.Text));
            return operation;
        }

        private BaseExpression ParseFactor()
        {
            string token = Peek();
            if (token == null)
            {
                throw new FormatException("Formula ends too early");
            }
            position++;
            if (token == "-")
            {
                var negative = new OperationExpression { Tree = new ExpressionTree("-" + Peek()) };
                negative.Tree.Children.Add(new ExpressionTree("-"));
                negative.Expressions.Add(new ValueExpression("0", ValueExpressionType.Decimal) { Tree = new ExpressionTree("0") });
                negative.Operators.Add("-");
                negative.Expressions.Add(ParseFactor());
                negative.Tree.Children.Add(negative.Expressions[1].Tree);
                return negative;
            }
            if (token == "(")
            {
                var inner = ParseSum();
                Expect(")");
                return inner;
            }
            if (token == ")" || token == "," || "+*/".Contains(token))
            {
                throw new FormatException("Unexpected '" + token + "' in formula");
            }
            if (token[0] != '"' && Peek() == "(")
            {
                return ParseCall(token);
            }
            decimal number;
            var type = token[0] == '"' ? ValueExpressionType.String
                : decimal.TryParse(token, NumberStyles.Number, CultureInfo.InvariantCulture, out number) ? ValueExpressionType.Decimal : ValueExpressionType.Name;
            return new ValueExpression(token, type) { Tree = new ExpressionTree(token) };
        }

        /// <summary>NAME(arg, ...): an empty argument is an empty string.</summary>
        private BaseExpression ParseCall(string name)
        {
            var call = new FunctionExpression(name);
            ListFunctions.Add(call);
            position++;
            var text = new List<string>();
            bool more = Peek() != ")";
            while (more)
            {
                var argument = Peek() == "," || Peek() == ")" ? new ValueExpression(string.Empty, ValueExpressionType.String) { Tree = new ExpressionTree(string.Empty) } : ParseSum();
                call.Expressions.Add(argument);
                text.Add(argument.Tree.Text);
                more = Peek() == ",";
                if (more)
                {
                    position++;
                }
            }
            Expect(")");
            call.Tree = new ExpressionTree(name + "(" + string.Join(",", text) + ")");
            return call;
        }

        private void Expect(string token)
        {
            if (Peek() != token)
            {
                throw new FormatException("Missing '" + token + "' in formula");
            }
            position++;
        }
    }
}

namespace Kingdee.BOS.KDSReportCommon.Util
{
    public static class Tools
    {
        /// <summary>Centimetres as screen pixels (96 a inch).</summary>
        public static int CentimetreToPixelsWidth(decimal centimetres)
        {
            return (int)Math.Round(centimetres * 96m / 2.54m);
        }

        /// <summary>The column letters of a 0-based column index: 0 is A, 26 is AA.</summary>
        public static string ConvertFrom26(int column)
        {
            var letters = new StringBuilder();
            for (int n = column + 1; n > 0; n = (n - 1) / 26)
            {
                letters.Insert(0, (char)('A' + (n - 1) % 26));
            }
            return letters.ToString();
        }
    }
}

namespace Kingdee.BOS.KDSReportCommon
{
    /// <summary>How a consolidation item's data is fetched (FRPTTYPE of the item data).</summary>
    public enum RptTypeEnum
    {
        通过关联公式取数 = 1,
        通过取数公式取数 = 2,
    }

    public enum ItemType
    {
        ItemInRpt = 1,
        ItemBalance = 2,
    }

    /// <summary>FITEMFORMULATYPE of the item data.</summary>
    public enum ItemFormulaTypeEnum
    {
        合计表达式 = 2,
    }

    public enum ItemFormulaType
    {
        ItemFormula_2 = 2,
    }

    public enum FillDataDirectionEnum
    {
        Horizontal = 0,
        Vertical = 1,
    }
}

namespace Kingdee.BOS.KDSReportEntity.Util
{
    using System.IO;
    using System.Xml;
    using FarPoint.Win.Spread;
    using FarPoint.Win.Spread.Model;

    /// <summary>Reads the sheets of a workbook's XML.</summary>
    public class Xml2Sheet
    {
        public Dictionary<int, SheetView> GetSheetViews(XmlDocument doc)
        {
            var spread = new FpSpread();
            using (var stream = new MemoryStream())
            {
                doc.Save(stream);
                stream.Position = 0;
                SpreadSerializer.LoadXml(spread, stream);
            }
            var sheets = new Dictionary<int, SheetView>();
            for (int i = 0; i < spread.Sheets.Count; i++)
            {
                sheets[i] = spread.Sheets[i];
            }
            return sheets;
        }
    }
}
