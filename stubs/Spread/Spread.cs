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
    public class FpSpread : IDisposable
    {
        public SheetViewCollection Sheets { get; } = new SheetViewCollection();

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

        public void Add(SheetView sheet)
        {
            sheets.Add(sheet);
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
    }

    public class SheetView
    {
        private readonly Dictionary<Tuple<int, int>, Cell> cells = new Dictionary<Tuple<int, int>, Cell>();

        public string SheetName { get; set; }
        public int RowCount { get; set; }
        public int ColumnCount { get; set; }
        public object Tag { get; set; }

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

        /// <summary>The cells that hold anything, row by row.</summary>
        public IEnumerable<KeyValuePair<Tuple<int, int>, Cell>> UsedCells
        {
            get { return cells.OrderBy(c => c.Key.Item1).ThenBy(c => c.Key.Item2); }
        }
    }
}

namespace FarPoint.Win.Spread.Model
{
    /// <summary>Writes a workbook as XML and reads it back.</summary>
    public static class SpreadSerializer
    {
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
                    // The sheet's tag object is kept in its serialized form.
                    using (var buffer = new MemoryStream())
                    {
                        new BinaryFormatter().Serialize(buffer, sheet.Tag);
                        sheetSettings.Add(new XElement("Tag", Convert.ToBase64String(buffer.ToArray())));
                    }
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
                new XElement("Settings", settings),
                new XElement("Styles", new XElement("NamedStyles")),
                new XElement("Data", data),
                new XElement("Presentation", presentation)));
            doc.Save(stream);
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
