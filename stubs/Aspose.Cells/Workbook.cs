// Stands in for Aspose.Cells' Workbook, Worksheet, Cells, Cell, Range, ExportTableOptions, Pivot.PivotTable and
// CellsException: an .xlsx is read through the Open XML SDK into a grid of cell values (shared strings resolved,
// merged areas kept). Pivot tables are not read. A file that can't be read throws CellsException with Code
// IncorrectPassword when it is an encrypted .xlsx, else FileFormat. The licence call only records the licence name
// (this stand-in is no Aspose product).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml.Packaging;
using S = DocumentFormat.OpenXml.Spreadsheet;

namespace Aspose.Cells
{
    public class License
    {
        public string Name { get; private set; }
        public void SetLicense(string licenseName) { Name = licenseName; }
    }

    public enum ExceptionType { FileFormat, IncorrectPassword }

    public class CellsException : Exception
    {
        public CellsException(ExceptionType code, string message, Exception inner) : base(message, inner) { Code = code; }
        public ExceptionType Code { get; }
    }

    public class ExportTableOptions
    {
        public bool ExportAsString { get; set; }
        public bool PlotVisibleRows { get; set; }
        public bool ExportColumnName { get; set; }
    }

    public partial class Workbook : IDisposable
    {
        public Workbook(Stream stream)
        {
            var copy = new MemoryStream();
            stream.CopyTo(copy);
            copy.Position = 0;
            _package = copy.ToArray();
            try
            {
                using (var doc = SpreadsheetDocument.Open(copy, false))
                {
                    var shared = doc.WorkbookPart.SharedStringTablePart?.SharedStringTable.Elements<S.SharedStringItem>().Select(i => i.InnerText).ToList() ?? new List<string>();
                    Worksheets = new WorksheetCollection(doc.WorkbookPart.Workbook.Sheets.Elements<S.Sheet>()
                        .Select(s => new Worksheet(s.Name, ((WorksheetPart)doc.WorkbookPart.GetPartById(s.Id)).Worksheet, shared)).ToList());
                }
            }
            catch (Exception ex) when (ex is OpenXmlPackageException || ex is FileFormatException || ex is InvalidDataException)
            {
                // An encrypted .xlsx is an OLE compound file holding an "EncryptedPackage" stream.
                var encrypted = _package.Length > 8 && BitConverter.ToUInt64(_package, 0) == 0xE11AB1A1E011CFD0 && System.Text.Encoding.Unicode.GetString(_package).Contains("EncryptedPackage");
                throw new CellsException(encrypted ? ExceptionType.IncorrectPassword : ExceptionType.FileFormat,
                    encrypted ? "The file is encrypted." : "The file is not an Excel workbook.", ex);
            }
        }

        public WorksheetCollection Worksheets { get; }

        public void Dispose() { }
    }

    public class WorksheetCollection : IEnumerable<Worksheet>
    {
        private readonly List<Worksheet> _sheets;
        internal WorksheetCollection(List<Worksheet> sheets) { _sheets = sheets; }
        public int Count => _sheets.Count;
        public Worksheet this[int index] => _sheets[index];
        public IEnumerator<Worksheet> GetEnumerator() => _sheets.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Worksheet
    {
        internal Worksheet(string name, S.Worksheet sheet, List<string> shared)
        {
            Name = name;
            Cells = new Cells(sheet, shared);
        }
        public string Name { get; }
        public Cells Cells { get; }
        public bool IsRowColumnHeadersVisible { get; set; }
        public List<Pivot.PivotTable> PivotTables { get; } = new List<Pivot.PivotTable>();
    }

    public partial class Cells
    {
        private List<List<object>> _grid = new List<List<object>>();
        private readonly List<int[]> _merged = new List<int[]>();

        internal Cells(S.Worksheet sheet, List<string> shared)
        {
            foreach (var cell in sheet.Descendants<S.Cell>())
            {
                var (row, col) = Address(cell.CellReference);
                object value = cell.CellValue?.Text ?? cell.InlineString?.InnerText;
                if (cell.DataType?.Value == S.CellValues.SharedString && int.TryParse(cell.CellValue?.Text, out var i)) value = shared[i];
                else if (cell.DataType == null && double.TryParse(cell.CellValue?.Text, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var d)) value = d;
                Set(row, col, value);
            }
            foreach (var merge in sheet.Descendants<S.MergeCell>())
            {
                var ends = merge.Reference.Value.Split(':');
                var (r1, c1) = Address(ends[0]);
                var (r2, c2) = Address(ends[ends.Length - 1]);
                _merged.Add(new[] { r1, c1, r2, c2 });
            }
        }

        internal static (int, int) Address(string reference)
        {
            var m = Regex.Match(reference ?? "A1", @"^([A-Z]+)(\d+)$");
            var col = m.Groups[1].Value.Aggregate(0, (a, ch) => a * 26 + ch - 'A' + 1) - 1;
            return (int.Parse(m.Groups[2].Value) - 1, col);
        }

        internal void Set(int row, int col, object value)
        {
            while (_grid.Count <= row) _grid.Add(new List<object>());
            while (_grid[row].Count <= col) _grid[row].Add(null);
            _grid[row][col] = value;
        }

        internal object Get(int row, int col) => row < _grid.Count && col < _grid[row].Count ? _grid[row][col] : null;

        internal int[] MergedArea(int row, int col) => _merged.FirstOrDefault(m => row >= m[0] && row <= m[2] && col >= m[1] && col <= m[3]);

        public int MaxRow => _grid.Count - 1;
        public int MaxColumn => _grid.Count == 0 ? -1 : _grid.Max(r => r.Count) - 1;
        public ICollection Columns => new object[MaxColumn + 1];
        public ICollection MergedCells => _merged;

        public Cell this[int row, int column] => new Cell(this, row, column);

        public void DeleteBlankRows()
        {
            _grid = _grid.Where(r => r.Any(v => !string.IsNullOrWhiteSpace(Convert.ToString(v)))).ToList();
        }

        public void DeleteBlankColumns()
        {
            var keep = Enumerable.Range(0, MaxColumn + 1).Where(c => _grid.Any(r => c < r.Count && !string.IsNullOrWhiteSpace(Convert.ToString(r[c])))).ToList();
            _grid = _grid.Select(r => keep.Select(c => c < r.Count ? r[c] : null).ToList()).ToList();
        }

        public DataTable ExportDataTable(int firstRow, int firstColumn, int totalRows, int totalColumns, ExportTableOptions options)
        {
            var table = new DataTable();
            for (int c = 0; c < totalColumns; c++)
            {
                var name = options.ExportColumnName ? Convert.ToString(Get(firstRow, firstColumn + c)) : null;
                table.Columns.Add(string.IsNullOrEmpty(name) || table.Columns.Contains(name) ? "Column" + (c + 1) : name, typeof(string));
            }
            for (int r = options.ExportColumnName ? 1 : 0; r < totalRows; r++)
            {
                table.Rows.Add(Enumerable.Range(0, totalColumns).Select(c => (object)Convert.ToString(Get(firstRow + r, firstColumn + c))).ToArray());
            }
            return table;
        }
    }

    public partial class Cell
    {
        private readonly Cells _cells;
        private readonly int _row, _column;

        internal Cell(Cells cells, int row, int column)
        {
            _cells = cells;
            _row = row;
            _column = column;
        }

        public object Value { get => _cells.Get(_row, _column); set => _cells.Set(_row, _column, value); }
        public bool IsMerged => _cells.MergedArea(_row, _column) != null;

        public Range GetMergedRange()
        {
            var m = _cells.MergedArea(_row, _column);
            return m == null ? null : new Range(_cells, m[0], m[1], m[2], m[3]);
        }
    }

    public class Range
    {
        internal Range(Cells cells, int row1, int col1, int row2, int col2)
        {
            var values = new object[row2 - row1 + 1, col2 - col1 + 1];
            for (int r = row1; r <= row2; r++)
                for (int c = col1; c <= col2; c++)
                    values[r - row1, c - col1] = cells.Get(r, c);
            Value = values;
        }
        public object Value { get; }
    }
}

namespace Aspose.Cells.Pivot
{
    public class PivotTable
    {
        public void ClearData() { }
    }
}
