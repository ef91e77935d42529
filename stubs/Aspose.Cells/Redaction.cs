// Stands in for the editing side of Aspose.Cells used by the redaction commands: Cells.Find, Workbook.Replace,
// BuiltInDocumentProperties, Workbook.Save, the find/replace options and styles. Changed cell values are written
// back into the .xlsx through the Open XML SDK as plain strings (a shared string is rewritten in its table); cell styles are kept on the cell but not written.
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml.Packaging;
using S = DocumentFormat.OpenXml.Spreadsheet;

namespace Aspose.Cells
{
    public enum SaveFormat { Xlsx, Excel97To2003 }
    public enum FileFormatType { Xlsx, Excel97To2003 }
    public enum LookInType { Values, Formulas }
    public enum LookAtType { Contains, EntireContent }

    public class FindOptions
    {
        public bool RegexKey { get; set; }
        public bool CaseSensitive { get; set; }
        public LookInType LookInType { get; set; }
        public LookAtType LookAtType { get; set; }
    }

    public class ReplaceOptions
    {
        public bool CaseSensitive { get; set; }
        public bool MatchEntireCellContents { get; set; }
    }

    public class Font
    {
        public Color Color { get; set; }
    }

    public class Style
    {
        public Font Font { get; } = new Font();
    }

    public class CellsFactory
    {
        public Style CreateStyle() => new Style();
    }

    public class BuiltInDocumentProperties
    {
        public string Title { get; set; }
        public string Author { get; set; }
        public string LastSavedBy { get; set; }
        public string Subject { get; set; }
        public string Comments { get; set; }
    }

    public partial class Workbook
    {
        private readonly byte[] _package;
        private BuiltInDocumentProperties _properties;

        public FileFormatType FileFormat => FileFormatType.Xlsx;

        public BuiltInDocumentProperties BuiltInDocumentProperties
        {
            get
            {
                if (_properties == null)
                {
                    using (var doc = SpreadsheetDocument.Open(new MemoryStream(_package), false))
                    {
                        var p = doc.PackageProperties;
                        _properties = new BuiltInDocumentProperties { Title = p.Title, Author = p.Creator, LastSavedBy = p.LastModifiedBy, Subject = p.Subject, Comments = p.Description };
                    }
                }
                return _properties;
            }
        }

        public int Replace(string placeHolder, string newValue, ReplaceOptions options)
        {
            var pattern = new Regex(options?.MatchEntireCellContents == true ? $"^{Regex.Escape(placeHolder)}$" : Regex.Escape(placeHolder),
                options?.CaseSensitive == true ? RegexOptions.None : RegexOptions.IgnoreCase);
            var count = 0;
            foreach (var sheet in Worksheets)
            {
                for (int r = 0; r <= sheet.Cells.MaxRow; r++)
                    for (int c = 0; c <= sheet.Cells.MaxColumn; c++)
                    {
                        var cell = sheet.Cells[r, c];
                        if (cell.Value == null || !pattern.IsMatch(cell.StringValue)) continue;
                        cell.Value = pattern.Replace(cell.StringValue, newValue);
                        count++;
                    }
            }
            return count;
        }

        public void Save(Stream stream, SaveFormat format)
        {
            if (format != SaveFormat.Xlsx) throw new NotSupportedException($"This stand-in writes no {format} workbooks.");
            var package = new MemoryStream();
            package.Write(_package, 0, _package.Length);
            using (var doc = SpreadsheetDocument.Open(package, true))
            {
                var shared = doc.WorkbookPart.SharedStringTablePart?.SharedStringTable.Elements<S.SharedStringItem>().Select(i => i.InnerText).ToList();
                var sheets = doc.WorkbookPart.Workbook.Sheets.Elements<S.Sheet>().ToList();
                for (int i = 0; i < sheets.Count; i++)
                {
                    var part = (WorksheetPart)doc.WorkbookPart.GetPartById(sheets[i].Id);
                    var original = new Cells(part.Worksheet, shared ?? new System.Collections.Generic.List<string>());
                    foreach (var cell in part.Worksheet.Descendants<S.Cell>())
                    {
                        var (row, col) = Cells.Address(cell.CellReference);
                        var value = Worksheets[i].Cells.Get(row, col);
                        if (Equals(value, original.Get(row, col))) continue;
                        if (cell.DataType?.Value == S.CellValues.SharedString && int.TryParse(cell.CellValue?.Text, out var index))
                        {
                            var item = doc.WorkbookPart.SharedStringTablePart.SharedStringTable.Elements<S.SharedStringItem>().ElementAt(index);
                            item.RemoveAllChildren();
                            item.AppendChild(new S.Text(Convert.ToString(value, CultureInfo.InvariantCulture)) { Space = DocumentFormat.OpenXml.SpaceProcessingModeValues.Preserve });
                            continue;
                        }
                        cell.RemoveAllChildren();
                        cell.DataType = S.CellValues.String;
                        cell.CellValue = new S.CellValue(Convert.ToString(value, CultureInfo.InvariantCulture));
                    }
                }
                if (_properties != null)
                {
                    var p = doc.PackageProperties;
                    p.Title = _properties.Title;
                    p.Creator = _properties.Author;
                    p.LastModifiedBy = _properties.LastSavedBy;
                    p.Subject = _properties.Subject;
                    p.Description = _properties.Comments;
                }
            }
            var bytes = package.ToArray();
            stream.Write(bytes, 0, bytes.Length);
        }
    }

    public partial class Cells
    {
        public Cell Find(object what, Cell previousCell, FindOptions findOptions)
        {
            var regex = what as Regex ?? new Regex(findOptions?.RegexKey == true ? Convert.ToString(what) : Regex.Escape(Convert.ToString(what)),
                findOptions?.CaseSensitive == true ? RegexOptions.None : RegexOptions.IgnoreCase);
            var start = previousCell == null ? 0 : previousCell.Row * (MaxColumn + 1) + previousCell.Column + 1;
            for (int i = start; i < (MaxRow + 1) * (MaxColumn + 1); i++)
            {
                var cell = this[i / (MaxColumn + 1), i % (MaxColumn + 1)];
                if (cell.Value == null) continue;
                var match = regex.Match(cell.StringValue);
                if (match.Success && (findOptions?.LookAtType != LookAtType.EntireContent || match.Length == cell.StringValue.Length)) return cell;
            }
            return null;
        }
    }

    public partial class Cell
    {
        public int Row => _row;
        public int Column => _column;
        public string StringValue => Convert.ToString(Value, CultureInfo.InvariantCulture) ?? string.Empty;
        public Style Style { get; private set; }
        public void SetStyle(Style style) { Style = style; }
    }
}
