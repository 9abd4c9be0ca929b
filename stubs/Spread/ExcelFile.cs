// Stand-in for the spreadsheet control's Excel and PDF output: Excel files are read and written
// through NPOI (real .xls/.xlsx files, with the sheets' print header and footer); printing to PDF
// is a renderer, so its stand-in writes a plain PDF listing the sheet's cells to the file the
// print settings name.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.SS.Util;
using NPOI.XSSF.UserModel;

namespace FarPoint.Win.Spread
{
    internal static class ExcelFile
    {
        /// <summary>
        /// In this stub only cell values, formulas, frozen panes and the print header and footer
        /// reach the file; cell styles, colors, borders, notes and column widths are dropped,
        /// whereas the real control's Excel export also writes cell formatting.
        /// </summary>
        public static bool Save(FpSpread spread, Stream stream, ExcelSaveFlags flags)
        {
            IWorkbook book = (flags & ExcelSaveFlags.UseOOXMLFormat) != 0 ? (IWorkbook)new XSSFWorkbook() : new HSSFWorkbook();
            foreach (var view in spread.Sheets)
            {
                var sheet = book.CreateSheet(WorkbookUtil.CreateSafeSheetName(view.SheetName ?? "Sheet" + book.NumberOfSheets));
                foreach (var pair in view.UsedCells)
                {
                    var row = sheet.GetRow(pair.Key.Item1) ?? sheet.CreateRow(pair.Key.Item1);
                    var cell = row.CreateCell(pair.Key.Item2);
                    object value = pair.Value.Value;
                    if ((flags & ExcelSaveFlags.NoFormulas) == 0 && !string.IsNullOrEmpty(pair.Value.Formula))
                    {
                        cell.SetCellFormula(pair.Value.Formula);
                    }
                    else if (value is decimal || value is double || value is int || value is long || value is float)
                    {
                        cell.SetCellValue(Convert.ToDouble(value, CultureInfo.InvariantCulture));
                    }
                    else if (value != null)
                    {
                        cell.SetCellValue(Convert.ToString(value, CultureInfo.InvariantCulture));
                    }
                }
                if (view.FrozenRowCount > 0 || view.FrozenColumnCount > 0)
                {
                    sheet.CreateFreezePane(view.FrozenColumnCount, view.FrozenRowCount);
                }
                if (view.PrintInfo != null)
                {
                    WriteHeaderFooter(view.PrintInfo.Header, sheet.Header);
                    WriteHeaderFooter(view.PrintInfo.Footer, sheet.Footer);
                }
            }
            book.Write(stream, true);
            return true;
        }

        /// <summary>
        /// Writes print codes (/l /c /r sections, /p /pc /ds /ts, /fn"" /fz"" /fb /fi /fk /fu, // a slash)
        /// as the Excel header or footer codes of the three parts.
        /// </summary>
        private static void WriteHeaderFooter(string codes, IHeaderFooter target)
        {
            if (string.IsNullOrEmpty(codes))
            {
                return;
            }
            var parts = new[] { new StringBuilder(), new StringBuilder(), new StringBuilder() };
            int part = 1;
            for (int i = 0; i < codes.Length; i++)
            {
                char c = codes[i];
                char next = i + 1 < codes.Length ? codes[i + 1] : '\0';
                if (c != '/' || next == '/')
                {
                    parts[part].Append(c == '&' ? "&&" : c.ToString());
                    i += c == '/' ? 1 : 0;
                    continue;
                }
                string rest = codes.Substring(i + 1);
                if ("lcr".IndexOf(next) >= 0)
                {
                    part = "lcr".IndexOf(next);
                    i++;
                }
                else if (rest.StartsWith("pc") || rest.StartsWith("ds") || rest.StartsWith("ts"))
                {
                    parts[part].Append(rest.StartsWith("pc") ? "&N" : rest.StartsWith("ds") ? "&D" : "&T");
                    i += 2;
                }
                else if (next == 'p')
                {
                    parts[part].Append("&P");
                    i++;
                }
                else if ((rest.StartsWith("fn\"") || rest.StartsWith("fz\"")) && rest.IndexOf('"', 3) > 0)
                {
                    string value = rest.Substring(3, rest.IndexOf('"', 3) - 3);
                    decimal size;
                    parts[part].Append(rest[1] == 'n' ? "&\"" + value + "\""
                        : "&" + (decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out size) ? Math.Round(size).ToString("0", CultureInfo.InvariantCulture) : value));
                    i += value.Length + 4;
                }
                else if (rest.Length > 2 && rest[0] == 'f' && "biku".IndexOf(rest[1]) >= 0)
                {
                    parts[part].Append(rest[2] == '1' ? "&" + "BISU"["biku".IndexOf(rest[1])] : "");
                    i += 3;
                }
                else
                {
                    parts[part].Append(c);
                }
            }
            target.Left = parts[0].ToString();
            target.Center = parts[1].ToString();
            target.Right = parts[2].ToString();
        }

        /// <summary>
        /// This stub loads only numeric results and non-empty text from the file, so formulas and
        /// formatting are not brought in, unlike the real control's Excel import, which also reads
        /// formulas and styles.
        /// </summary>
        public static bool Open(FpSpread spread, string path)
        {
            try
            {
                using (var stream = File.OpenRead(path))
                {
                    var book = WorkbookFactory.Create(stream);
                    for (int i = 0; i < book.NumberOfSheets; i++)
                    {
                        var sheet = book.GetSheetAt(i);
                        var view = new SheetView(sheet.SheetName);
                        foreach (IRow row in sheet)
                        {
                            foreach (var cell in row.Cells)
                            {
                                var type = cell.CellType == NPOI.SS.UserModel.CellType.Formula ? cell.CachedFormulaResultType : cell.CellType;
                                if (type == NPOI.SS.UserModel.CellType.Numeric)
                                {
                                    view.SetValue(cell.RowIndex, cell.ColumnIndex, (decimal)cell.NumericCellValue);
                                }
                                else if (type == NPOI.SS.UserModel.CellType.String && cell.StringCellValue.Length > 0)
                                {
                                    view.SetValue(cell.RowIndex, cell.ColumnIndex, cell.StringCellValue);
                                }
                            }
                        }
                        spread.Sheets.Add(view);
                    }
                }
                return true;
            }
            catch (IOException)
            {
                return false;
            }
        }
    }

    public static class SpreadPrintExtensions
    {
        /// <summary>Prints the sheet to the PDF file its print settings name.</summary>
        public static void SafePrint(this FpSpread spread, FpSpread target, int sheetIndex)
        {
            var view = target.Sheets[sheetIndex];
            var lines = new[] { view.SheetName }.Concat(view.UsedCells.Where(c => c.Value.Value != null)
                .Select(c => string.Format(CultureInfo.InvariantCulture, "R{0}C{1}: {2}", c.Key.Item1 + 1, c.Key.Item2 + 1, c.Value.Value)));
            var text = new StringBuilder("BT /F1 10 Tf 40 800 Td 12 TL");
            foreach (var line in lines)
            {
                string ascii = new string((line ?? string.Empty).Select(ch => ch < 128 ? ch : '?').ToArray()).Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");
                text.Append(" (").Append(ascii).Append(") Tj T*");
            }
            text.Append(" ET");
            var objects = new[]
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Contents 4 0 R /Resources << /Font << /F1 5 0 R >> >> >>",
                "<< /Length " + text.Length + " >>\nstream\n" + text + "\nendstream",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
            };
            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new int[objects.Length];
            for (int i = 0; i < objects.Length; i++)
            {
                offsets[i] = pdf.Length;
                pdf.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n");
            }
            int xref = pdf.Length;
            pdf.Append("xref\n0 ").Append(objects.Length + 1).Append("\n0000000000 65535 f \n");
            foreach (var offset in offsets)
            {
                pdf.Append(offset.ToString("D10")).Append(" 00000 n \n");
            }
            pdf.Append("trailer\n<< /Size ").Append(objects.Length + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            // PdfWriteMode and PdfWriteTo are ignored here, so the named file is always
            // overwritten with a new single-page PDF, whereas the real control can append to an
            // existing PDF and lays the sheet out as it would print.
            File.WriteAllText(view.PrintInfo.PdfFileName, pdf.ToString(), Encoding.ASCII);
        }
    }
}
