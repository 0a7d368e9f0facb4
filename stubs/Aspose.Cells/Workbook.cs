// Stand-in for Aspose.Cells (a paid library that is not used here): the small part of its
// Workbook / Worksheet / Cells API that the import and export code calls, reading and writing
// .xls and .xlsx through NPOI and CSV as plain text. Its License always refuses.
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Aspose.Cells
{
    public enum LoadFormat
    {
        Auto = 0,
        CSV = 1,
        Csv = CSV
    }

    public enum SaveFormat
    {
        Xlsx = 1,
        Excel97To2003 = 2,
        CSV = 3
    }

    public class LoadOptions
    {
        public LoadOptions(LoadFormat loadFormat)
        {
            LoadFormat = loadFormat;
        }

        public LoadFormat LoadFormat { get; }
    }

    /// <summary>
    /// A workbook held in memory; a new one has the sheet "Sheet1".
    /// </summary>
    public class Workbook : IDisposable
    {
        public Workbook()
        {
            Worksheets = new WorksheetCollection();
            Worksheets.Add("Sheet1");
        }

        /// <summary>
        /// Reads an .xls or .xlsx file.
        /// </summary>
        public Workbook(Stream stream) : this(stream, new LoadOptions(LoadFormat.Auto))
        {
        }

        public Workbook(Stream stream, LoadOptions loadOptions)
        {
            Worksheets = new WorksheetCollection();
            if (loadOptions != null && loadOptions.LoadFormat == LoadFormat.CSV)
            {
                ReadCsv(stream);
            }
            else
            {
                ReadExcel(stream);
            }
        }

        public WorksheetCollection Worksheets { get; }

        public void Save(Stream stream, SaveFormat saveFormat)
        {
            if (saveFormat == SaveFormat.CSV)
            {
                WriteCsv(stream);
                return;
            }
            IWorkbook book = saveFormat == SaveFormat.Excel97To2003 ? new HSSFWorkbook() : new XSSFWorkbook();
            var dateStyle = book.CreateCellStyle();
            dateStyle.DataFormat = book.CreateDataFormat().GetFormat("yyyy-MM-dd HH:mm:ss");
            foreach (Worksheet worksheet in Worksheets)
            {
                var sheet = book.CreateSheet(worksheet.Name);
                foreach (var pair in worksheet.Cells.Values.OrderBy(p => p.Key.Row).ThenBy(p => p.Key.Column))
                {
                    var row = sheet.GetRow(pair.Key.Row) ?? sheet.CreateRow(pair.Key.Row);
                    var cell = row.CreateCell(pair.Key.Column);
                    switch (pair.Value)
                    {
                        case null:
                            break;
                        case DateTime date:
                            cell.SetCellValue(date);
                            cell.CellStyle = dateStyle;
                            break;
                        case bool flag:
                            cell.SetCellValue(flag);
                            break;
                        case sbyte or byte or short or ushort or int or uint or long or ulong or float or double or decimal:
                            cell.SetCellValue(Convert.ToDouble(pair.Value, CultureInfo.InvariantCulture));
                            break;
                        default:
                            cell.SetCellValue(Convert.ToString(pair.Value, CultureInfo.InvariantCulture));
                            break;
                    }
                }
            }
            using (var buffer = new MemoryStream())
            {
                book.Write(buffer, true);
                buffer.Position = 0;
                buffer.CopyTo(stream);
            }
        }

        /// <summary>
        /// Dispose does nothing in this stub; Aspose's Workbook releases its resources here.
        /// </summary>
        public void Dispose()
        {
        }

        private void ReadExcel(Stream stream)
        {
            using (var book = WorkbookFactory.Create(stream))
            {
                var formatter = new DataFormatter(CultureInfo.InvariantCulture);
                var evaluator = book.GetCreationHelper().CreateFormulaEvaluator();
                for (int i = 0; i < book.NumberOfSheets; i++)
                {
                    var sheet = book.GetSheetAt(i);
                    var worksheet = Worksheets.Add(sheet.SheetName);
                    foreach (IRow row in sheet)
                    {
                        foreach (var cell in row.Cells)
                        {
                            var text = CellText(cell, formatter, evaluator);
                            if (!string.IsNullOrEmpty(text))
                            {
                                // Every value read from a file is stored as its displayed text, so
                                // numbers and dates come back as strings; Aspose keeps them as
                                // typed values.
                                worksheet.Cells[row.RowNum, cell.ColumnIndex].PutValue(text);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The text a cell shows; dates as yyyy-MM-dd, with the time when it has one.
        /// </summary>
        private static string CellText(ICell cell, DataFormatter formatter, IFormulaEvaluator evaluator)
        {
            var cellType = cell.CellType == CellType.Formula ? cell.CachedFormulaResultType : cell.CellType;
            if (cellType == CellType.Numeric && DateUtil.IsCellDateFormatted(cell))
            {
                var date = cell.DateCellValue ?? DateTime.MinValue;
                return date.TimeOfDay == TimeSpan.Zero ? date.ToString("yyyy-MM-dd") : date.ToString("yyyy-MM-dd HH:mm:ss");
            }
            return formatter.FormatCellValue(cell, evaluator);
        }

        private void ReadCsv(Stream stream)
        {
            var worksheet = Worksheets.Add("Sheet1");
            string text;
            using (var reader = new StreamReader(stream, Encoding.UTF8, true))
            {
                text = reader.ReadToEnd();
            }
            var rows = new List<List<string>>();
            var row = new List<string>();
            var field = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (quoted)
                {
                    if (c != '"')
                    {
                        field.Append(c);
                    }
                    else if (i + 1 < text.Length && text[i + 1] == '"')
                    {
                        field.Append('"');
                        i++;
                    }
                    else
                    {
                        quoted = false;
                    }
                }
                else if (c == '"')
                {
                    quoted = true;
                }
                else if (c == ',' || c == '\n')
                {
                    row.Add(field.ToString());
                    field.Clear();
                    if (c == '\n')
                    {
                        rows.Add(row);
                        row = new List<string>();
                    }
                }
                else if (c != '\r')
                {
                    field.Append(c);
                }
            }
            if (field.Length > 0 || row.Count > 0)
            {
                row.Add(field.ToString());
                rows.Add(row);
            }
            for (int r = 0; r < rows.Count; r++)
            {
                for (int c = 0; c < rows[r].Count; c++)
                {
                    worksheet.Cells[r, c].PutValue(rows[r][c]);
                }
            }
        }

        /// <summary>
        /// Writes the first sheet as UTF-8 CSV (with a byte order mark, so Excel reads it as UTF-8).
        /// </summary>
        private void WriteCsv(Stream stream)
        {
            var writer = new StreamWriter(stream, new UTF8Encoding(true));
            if (Worksheets.Count > 0)
            {
                var cells = Worksheets[0].Cells;
                int maxDataRow = cells.MaxDataRow;
                int columnCount = cells.MaxDataColumn + 1;
                for (int r = 0; r <= maxDataRow; r++)
                {
                    var line = Enumerable.Range(0, columnCount).Select(c => cells[r, c].StringValue).Select(v => v.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0 ? "\"" + v.Replace("\"", "\"\"") + "\"" : v);
                    writer.Write(string.Join(",", line) + "\r\n");
                }
            }
            writer.Flush();
        }
    }

    public class WorksheetCollection : IEnumerable
    {
        private readonly List<Worksheet> _sheets = new List<Worksheet>();

        public int Count => _sheets.Count;

        public Worksheet this[int index] => _sheets[index];

        /// <summary>
        /// The sheet with this name (case is ignored), or null.
        /// </summary>
        public Worksheet this[string name] => _sheets.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));

        public Worksheet Add(string name)
        {
            var sheet = new Worksheet(name);
            _sheets.Add(sheet);
            return sheet;
        }

        public void Clear()
        {
            _sheets.Clear();
        }

        public IEnumerator GetEnumerator() => _sheets.GetEnumerator();
    }

    public class Worksheet
    {
        public Worksheet(string name)
        {
            Name = name;
            Cells = new Cells();
        }

        public string Name { get; }

        public Cells Cells { get; }
    }

    public class Cells
    {
        internal readonly Dictionary<(int Row, int Column), object> Values = new Dictionary<(int Row, int Column), object>();

        /// <summary>
        /// Zero-based index of the last row holding a value; -1 when the sheet is empty.
        /// </summary>
        public int MaxDataRow => Values.Count == 0 ? -1 : Values.Keys.Max(k => k.Row);

        /// <summary>
        /// Zero-based index of the last column holding a value; -1 when the sheet is empty.
        /// </summary>
        public int MaxDataColumn => Values.Count == 0 ? -1 : Values.Keys.Max(k => k.Column);

        public Cell this[int row, int column] => new Cell(this, row, column);
    }

    public class Cell
    {
        private readonly Cells _cells;
        private readonly int _row;
        private readonly int _column;

        internal Cell(Cells cells, int row, int column)
        {
            _cells = cells;
            _row = row;
            _column = column;
        }

        private object Value => _cells.Values.TryGetValue((_row, _column), out var value) ? value : null;

        public string StringValue => Value switch
        {
            null => string.Empty,
            DateTime date => date.ToString("yyyy-MM-dd HH:mm:ss"),
            IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
            _ => Value.ToString()
        };

        /// <summary>
        /// The cell's name, as "B3".
        /// </summary>
        public string Name
        {
            get
            {
                var letters = string.Empty;
                for (int c = _column + 1; c > 0; c = (c - 1) / 26)
                {
                    letters = (char)('A' + (c - 1) % 26) + letters;
                }
                return letters + (_row + 1);
            }
        }

        public void PutValue(object value)
        {
            if (value == null || (value is string text && text.Length == 0))
            {
                _cells.Values.Remove((_row, _column));
            }
            else
            {
                _cells.Values[(_row, _column)] = value;
            }
        }
    }

    /// <summary>
    /// No licence can be had for the stand-in: SetLicense always refuses.
    /// </summary>
    public class License
    {
        public void SetLicense(string licenseName)
        {
            throw new InvalidOperationException("Aspose.Cells license refused: this build uses the NPOI-based stand-in, which has no license.");
        }
    }
}
