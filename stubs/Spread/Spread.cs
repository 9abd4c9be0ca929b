// Stand-in for the spreadsheet control (another vendor's component): an in-memory workbook of
// sheets and cells, and its XML form (SpreadSerializer) in the shape the report service reads.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Xml.Linq;

namespace FarPoint.Win.Spread
{
    using System.Drawing;
    using System.Drawing.Printing;
    using System.Xml.Serialization;

    public class FpSpread : IDisposable
    {
        public SheetViewCollection Sheets { get; } = new SheetViewCollection();
        public Font Font { get; set; }
        public object Tag { get; set; }

        private SheetView activeSheet;

        /// <summary>The sheet set last, else the first sheet.</summary>
        public SheetView ActiveSheet
        {
            get { return activeSheet ?? (Sheets.Count > 0 ? Sheets[0] : null); }
            set { activeSheet = value; }
        }

        /// <summary>Writes the workbook as an Excel file (xls, or xlsx with UseOOXMLFormat).</summary>
        public bool SaveExcel(Stream stream, ExcelSaveFlags flags)
        {
            return ExcelFile.Save(this, stream, flags);
        }

        /// <summary>Reads the sheets of an Excel file into the workbook.</summary>
        public bool OpenExcel(string path, ExcelOpenFlags flags)
        {
            // The flags are ignored in this stub, so TruncateEmptyRowsAndColumns has no effect
            // here, whereas the real control trims empty rows and columns when that flag is given.
            return ExcelFile.Open(this, path);
        }

        /// <summary>
        /// The body is empty in this stub, unlike the real control, which as a Windows Forms
        /// control releases its window and other resources when disposed.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class SheetViewCollection : IEnumerable<SheetView>
    {
        private readonly List<SheetView> sheets = new List<SheetView>();

        public int Count
        {
            get { return sheets.Count; }
        }

        public SheetView this[int index]
        {
            get { return sheets[index]; }
        }

        public SheetView this[string name]
        {
            get { return sheets.FirstOrDefault(s => s.SheetName == name); }
        }

        public void Add(SheetView sheet)
        {
            sheets.Add(sheet);
        }

        public void Insert(int index, SheetView sheet)
        {
            sheets.Insert(index, sheet);
        }

        public void Remove(SheetView sheet)
        {
            sheets.Remove(sheet);
        }

        public int IndexOf(SheetView sheet)
        {
            return sheets.IndexOf(sheet);
        }

        public IEnumerator<SheetView> GetEnumerator()
        {
            return sheets.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class Cell
    {
        public object Value { get; set; }
        public string Formula { get; set; }
        public string Note { get; set; }
        public object Tag { get; set; }
        public object CellType { get; set; }
        public ComplexBorder Border { get; set; }
        public Color BackColor { get; set; }
        public Color ForeColor { get; set; }
        public bool Locked { get; set; } = true;

        public void ResetLocked()
        {
            Locked = true;
        }

        public void ResetBackColor()
        {
            BackColor = Color.Empty;
        }
    }

    /// <summary>The cells of a sheet by row and column.</summary>
    public class CellCollection
    {
        private readonly SheetView sheet;

        public CellCollection(SheetView sheet)
        {
            this.sheet = sheet;
        }

        public Cell this[int row, int column]
        {
            get { return sheet.GetCell(row, column); }
        }

        public Cell Get(int row, int column)
        {
            return sheet.GetCell(row, column);
        }
    }

    public class Column
    {
        public float Width { get; set; } = 60;
    }

    public class ColumnCollection
    {
        private readonly Dictionary<int, Column> columns = new Dictionary<int, Column>();
        private readonly SheetView sheet;

        public ColumnCollection(SheetView sheet)
        {
            this.sheet = sheet;
        }

        /// <summary>Inserts count empty columns before the column.</summary>
        public void Add(int column, int count)
        {
            sheet.AddColumns(column, count);
        }

        public Column this[int index]
        {
            get
            {
                Column column;
                if (!columns.TryGetValue(index, out column))
                {
                    column = columns[index] = new Column();
                }
                return column;
            }
        }
    }

    public class RowCollection
    {
        private readonly SheetView sheet;

        public RowCollection(SheetView sheet)
        {
            this.sheet = sheet;
        }

        public int Count
        {
            get { return sheet.RowCount; }
        }

        /// <summary>Inserts count empty rows before the row.</summary>
        public void Add(int row, int count)
        {
            sheet.AddRows(row, count);
        }
    }

    public class StyleInfo
    {
        public Font Font { get; set; }
    }

    public enum GridLineType
    {
        None = 0,
        Flat = 1,
    }

    public class GridLine
    {
        public GridLine(GridLineType type)
        {
            Type = type;
        }

        public GridLineType Type { get; private set; }
    }

    public enum NonEmptyItemFlag
    {
        Data = 1,
    }

    public class SheetView
    {
        private Dictionary<Tuple<int, int>, Cell> cells = new Dictionary<Tuple<int, int>, Cell>();

        public SheetView()
        {
            Cells = new CellCollection(this);
            Rows = new RowCollection(this);
            Columns = new ColumnCollection(this);
        }

        public SheetView(string name) : this()
        {
            SheetName = name;
        }

        public string SheetName { get; set; }
        public int RowCount { get; set; }
        public int ColumnCount { get; set; }
        public object Tag { get; set; }
        public bool Visible { get; set; } = true;
        public bool Protect { get; set; }
        public PrintInfo PrintInfo { get; set; } = new PrintInfo();
        public GridLine HorizontalGridLine { get; set; }
        public GridLine VerticalGridLine { get; set; }
        public int FrozenRowCount { get; set; }
        public int FrozenColumnCount { get; set; }
        public int FrozenTrailingRowCount { get; set; }
        public int FrozenTrailingColumnCount { get; set; }
        public StyleInfo DefaultStyle { get; } = new StyleInfo();
        public ColumnCollection Columns { get; private set; }
        public CellCollection Cells { get; private set; }
        public RowCollection Rows { get; private set; }

        /// <summary>The cell at (row, column), made on first use.</summary>
        public Cell GetCell(int row, int column)
        {
            var key = Tuple.Create(row, column);
            Cell cell;
            if (!cells.TryGetValue(key, out cell))
            {
                cell = new Cell();
                cells[key] = cell;
                RowCount = Math.Max(RowCount, row + 1);
                ColumnCount = Math.Max(ColumnCount, column + 1);
            }
            return cell;
        }

        public object GetTag(int row, int column)
        {
            Cell cell;
            return cells.TryGetValue(Tuple.Create(row, column), out cell) ? cell.Tag : null;
        }

        public object GetValue(int row, int column)
        {
            Cell cell;
            return cells.TryGetValue(Tuple.Create(row, column), out cell) ? cell.Value : null;
        }

        public void SetValue(int row, int column, object value)
        {
            GetCell(row, column).Value = value;
        }

        public void SetTag(int row, int column, object tag)
        {
            GetCell(row, column).Tag = tag;
        }

        public void SetFormula(int row, int column, string formula)
        {
            GetCell(row, column).Formula = formula;
        }

        public string GetFormula(int row, int column)
        {
            Cell cell;
            return cells.TryGetValue(Tuple.Create(row, column), out cell) ? cell.Formula : null;
        }

        /// <summary>Copies the cells of a range onto the range at (toRow, toColumn).</summary>
        public void CopyRange(int fromRow, int fromColumn, int toRow, int toColumn, int rowCount, int columnCount, bool dataOnly)
        {
            var copies = cells.Where(c => c.Key.Item1 >= fromRow && c.Key.Item1 < fromRow + rowCount && c.Key.Item2 >= fromColumn && c.Key.Item2 < fromColumn + columnCount).ToList();
            foreach (var pair in copies)
            {
                Cell source = pair.Value;
                Cell target = GetCell(pair.Key.Item1 - fromRow + toRow, pair.Key.Item2 - fromColumn + toColumn);
                target.Value = source.Value;
                target.Formula = source.Formula;
                if (!dataOnly)
                {
                    target.Tag = source.Tag;
                    target.Note = source.Note;
                    target.CellType = source.CellType;
                    target.Border = source.Border;
                    target.BackColor = source.BackColor;
                    target.ForeColor = source.ForeColor;
                    target.Locked = source.Locked;
                }
            }
        }

        /// <summary>Inserts count empty columns before the column; the columns right of it move right.</summary>
        public void AddColumns(int column, int count)
        {
            cells = cells.ToDictionary(c => c.Key.Item2 >= column ? Tuple.Create(c.Key.Item1, c.Key.Item2 + count) : c.Key, c => c.Value);
            ColumnCount += count;
        }

        /// <summary>The cells that hold anything, row by row.</summary>
        public IEnumerable<KeyValuePair<Tuple<int, int>, Cell>> UsedCells
        {
            get { return cells.OrderBy(c => c.Key.Item1).ThenBy(c => c.Key.Item2); }
        }

        private IEnumerable<Tuple<int, int>> DataKeys
        {
            get { return cells.Where(c => c.Value.Value != null && c.Value.Value.ToString().Length > 0).Select(c => c.Key); }
        }

        public int NonEmptyRowCount
        {
            get { return GetLastNonEmptyRow(NonEmptyItemFlag.Data) + 1; }
        }

        public int NonEmptyColumnCount
        {
            get { return GetLastNonEmptyColumn(NonEmptyItemFlag.Data) + 1; }
        }

        /// <summary>The last row holding data, or -1.</summary>
        public int GetLastNonEmptyRow(NonEmptyItemFlag flag)
        {
            // The flag is ignored in this stub and only non-empty cell values count, whereas the
            // real control looks at the kinds of content the flag selects.
            return DataKeys.Select(k => k.Item1).DefaultIfEmpty(-1).Max();
        }

        public int GetLastNonEmptyColumn(NonEmptyItemFlag flag)
        {
            return DataKeys.Select(k => k.Item2).DefaultIfEmpty(-1).Max();
        }

        /// <summary>Inserts count empty rows before the row; the rows below move down.</summary>
        public void AddRows(int row, int count)
        {
            cells = cells.ToDictionary(c => c.Key.Item1 >= row ? Tuple.Create(c.Key.Item1 + count, c.Key.Item2) : c.Key, c => c.Value);
            RowCount += count;
        }

        public void AddUnboundRows(int row, int count)
        {
            AddRows(row, count);
        }

        /// <summary>Empties the cells of the range (their values only when dataOnly).</summary>
        public void ClearRange(int row, int column, int rowCount, int columnCount, bool dataOnly)
        {
            foreach (var key in cells.Keys.Where(k => k.Item1 >= row && k.Item1 < row + rowCount && k.Item2 >= column && k.Item2 < column + columnCount).ToList())
            {
                if (dataOnly)
                {
                    cells[key].Value = null;
                }
                else
                {
                    cells.Remove(key);
                }
            }
        }

        public void Dispose()
        {
        }
    }

    public enum PrintHeader
    {
        Show = 0,
        Hide = 1,
    }

    public enum PdfWriteMode
    {
        New = 0,
        Append = 1,
    }

    public enum PdfWriteTo
    {
        File = 0,
        Stream = 1,
    }

    public enum Centering
    {
        None = 0,
        Horizontal = 1,
        Vertical = 2,
        Both = 3,
    }

    public enum PrintOrientation
    {
        Auto = 0,
        Portrait = 1,
        Landscape = 2,
    }

    public class PrintMargin
    {
        public PrintMargin()
        {
        }

        public PrintMargin(int left, int right, int top, int bottom, int header, int footer)
        {
            Left = left;
            Right = right;
            Top = top;
            Bottom = bottom;
            Header = header;
            Footer = footer;
        }

        public int Left { get; set; }
        public int Right { get; set; }
        public int Top { get; set; }
        public int Bottom { get; set; }
        public int Header { get; set; }
        public int Footer { get; set; }
    }

    /// <summary>A sheet's print settings, stored as XML by the client.</summary>
    [XmlRoot("PrintInfo")]
    public class PrintInfo
    {
        public string Header { get; set; }
        public string Footer { get; set; }
        [XmlIgnore]
        public Color[] Colors { get; set; }
        public PrintMargin Margin { get; set; } = new PrintMargin();
        public PrintHeader ShowColumnHeader { get; set; }
        public PrintHeader ShowRowHeader { get; set; }
        public PaperSize PaperSize { get; set; }
        public bool ShowBorder { get; set; } = true;
        public bool PrintToPdf { get; set; }
        public PdfWriteMode PdfWriteMode { get; set; }
        public PdfWriteTo PdfWriteTo { get; set; }
        public string PdfFileName { get; set; }
        public bool Preview { get; set; }
        public Centering Centering { get; set; }
        public PrintOrientation Orientation { get; set; }
    }

    [Flags]
    public enum ExcelSaveFlags
    {
        NoFlagsSet = 0,
        UseOOXMLFormat = 1,
        NoFormulas = 2,
    }

    [Flags]
    public enum ExcelOpenFlags
    {
        NoFlagsSet = 0,
        TruncateEmptyRowsAndColumns = 1,
    }
}

namespace FarPoint.Win
{
    using System.Drawing;
    using System.Drawing.Drawing2D;

    public class ComplexBorderSide
    {
        public ComplexBorderSide(Color color, int width, DashStyle style)
        {
            Color = color;
            Width = width;
            Style = style;
        }

        public Color Color { get; private set; }
        public int Width { get; private set; }
        public DashStyle Style { get; private set; }
    }

    public class ComplexBorder
    {
        public ComplexBorder(ComplexBorderSide left, ComplexBorderSide top, ComplexBorderSide right, ComplexBorderSide bottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }

        public ComplexBorderSide Left { get; private set; }
        public ComplexBorderSide Top { get; private set; }
        public ComplexBorderSide Right { get; private set; }
        public ComplexBorderSide Bottom { get; private set; }
    }
}

namespace FarPoint.Win.Spread.CellType
{
    public class GeneralCellType
    {
        public string FormatString { get; set; }
    }
}

namespace FarPoint.Win.Spread.Model
{
    /// <summary>A block of cells: first row and column, and the number of rows and columns.</summary>
    public class CellRange
    {
        public CellRange(int row, int column, int rowCount, int columnCount)
        {
            Row = row;
            Column = column;
            RowCount = rowCount;
            ColumnCount = columnCount;
        }

        public int Row { get; private set; }
        public int Column { get; private set; }
        public int RowCount { get; private set; }
        public int ColumnCount { get; private set; }

        /// <summary>True when the block lies inside the sheet.</summary>
        public bool IsValidRange(SheetView sheet)
        {
            return Row >= 0 && Column >= 0 && RowCount > 0 && ColumnCount > 0 && Row + RowCount <= sheet.RowCount && Column + ColumnCount <= sheet.ColumnCount;
        }
    }

    /// <summary>Writes a workbook as XML and reads it back.</summary>
    public static class SpreadSerializer
    {
        /// <summary>
        /// The dataOnly argument is ignored here, and the Styles and Presentation sections are
        /// written empty, whereas the real serializer also writes styles and row and column
        /// settings when dataOnly is false.
        /// </summary>
        public static void SaveXml(FpSpread spread, Stream stream, bool dataOnly)
        {
            var settings = new XElement("Sheets");
            var data = new XElement("Sheets");
            var presentation = new XElement("Sheets");
            int index = 0;
            foreach (var sheet in spread.Sheets)
            {
                var sheetSettings = new XElement("Sheet", new XAttribute("index", index),
                    new XElement("SheetName", sheet.SheetName),
                    new XElement("Categories", new XElement("Layout",
                        new XElement("RowCount", sheet.RowCount), new XElement("ColumnCount", sheet.ColumnCount))));
                if (sheet.Tag != null)
                {
                    sheetSettings.Add(TagElement(sheet.Tag));
                }
                settings.Add(sheetSettings);
                var cells = new XElement("Cells");
                foreach (var pair in sheet.UsedCells)
                {
                    var cell = new XElement("Cell", new XAttribute("row", pair.Key.Item1), new XAttribute("column", pair.Key.Item2));
                    if (pair.Value.Value != null)
                    {
                        cell.Add(new XElement("Data", Convert.ToString(pair.Value.Value, CultureInfo.InvariantCulture)));
                    }
                    if (!string.IsNullOrEmpty(pair.Value.Formula))
                    {
                        cell.Add(new XElement("Formula", pair.Value.Formula));
                    }
                    if (!string.IsNullOrEmpty(pair.Value.Note))
                    {
                        cell.Add(new XElement("Note", pair.Value.Note));
                    }
                    if (pair.Value.Tag != null)
                    {
                        cell.Add(new XElement("Tag", pair.Value.Tag.ToString()));
                    }
                    cells.Add(cell);
                }
                data.Add(new XElement("Sheet", new XAttribute("index", index), new XElement("DataArea", cells)));
                presentation.Add(new XElement("Sheet", new XAttribute("index", index),
                    new XElement("AxisModels", new XElement("Row", new XElement("Items")), new XElement("Column", new XElement("Items")))));
                index++;
            }
            var doc = new XDocument(new XElement("Spread",
                new XElement("Settings", spread.Tag == null ? null : TagElement(spread.Tag), settings),
                new XElement("Styles", new XElement("NamedStyles")),
                new XElement("Data", data),
                new XElement("Presentation", presentation)));
            doc.Save(stream);
        }

        /// <summary>A tag object (the workbook's or a sheet's) in its serialized form.</summary>
        private static XElement TagElement(object tag)
        {
            using (var buffer = new MemoryStream())
            {
                new BinaryFormatter().Serialize(buffer, tag);
                return new XElement("Tag", Convert.ToBase64String(buffer.ToArray()));
            }
        }

        /// <summary>Adds the sheets of the XML to the workbook.</summary>
        public static void LoadXml(FpSpread spread, Stream stream)
        {
            var doc = XDocument.Load(stream);
            var settings = doc.Root.Element("Settings").Element("Sheets").Elements("Sheet").ToList();
            var data = doc.Root.Element("Data").Element("Sheets").Elements("Sheet").ToList();
            for (int i = 0; i < settings.Count; i++)
            {
                var layout = settings[i].Element("Categories").Element("Layout");
                var sheet = new SheetView
                {
                    SheetName = (string)settings[i].Element("SheetName"),
                    RowCount = (int)layout.Element("RowCount"),
                    ColumnCount = (int)layout.Element("ColumnCount"),
                };
                string tag = (string)settings[i].Element("Tag");
                if (tag != null)
                {
                    sheet.Tag = new BinaryFormatter().Deserialize(new MemoryStream(Convert.FromBase64String(tag)));
                }
                foreach (var element in i < data.Count ? data[i].Descendants("Cell") : Enumerable.Empty<XElement>())
                {
                    var cell = sheet.GetCell((int)element.Attribute("row"), (int)element.Attribute("column"));
                    string text = (string)element.Element("Data");
                    decimal number;
                    cell.Value = text != null && decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out number) ? (object)number : text;
                    cell.Formula = (string)element.Element("Formula");
                    cell.Note = (string)element.Element("Note");
                    cell.Tag = (string)element.Element("Tag");
                }
                spread.Sheets.Add(sheet);
            }
        }
    }
}
