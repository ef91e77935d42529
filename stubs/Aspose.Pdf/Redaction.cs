// Stands in for the editing side of Aspose.Pdf used by the redaction commands: a TextFragmentAbsorber built on a
// regular expression finds the matches on each text line, a fragment's new text goes back into its line, and
// Document.Save writes a new PDF through PdfPig's builder holding each page's text lines (Helvetica, at their
// places) and the document information; images, drawings and form fields are not carried into the new file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace Aspose.Pdf
{
    public enum SaveFormat { Pdf }

    public class DocumentInfo
    {
        public string Author { get; set; }
        public string Subject { get; set; }
        public string Title { get; set; }
    }

    public class Form
    {
        internal Form(Forms.Field[] fields) { Fields = fields; }
        public Forms.Field[] Fields { get; }
    }

    public class Color
    {
        public System.Drawing.Color Value { get; private set; }
        public static Color FromRgb(System.Drawing.Color color) => new Color { Value = color };
    }

    public partial class Document
    {
        private DocumentInfo _info;

        public DocumentInfo Info => _info ?? (_info = new DocumentInfo { Author = _document.Information.Author, Subject = _document.Information.Subject, Title = _document.Information.Title });

        public Form Form => new Form(Pages.SelectMany(p => p.FieldsInTabOrder).ToArray());

        public void Save(Stream stream, SaveFormat format)
        {
            var builder = new PdfDocumentBuilder();
            var font = builder.AddStandard14Font(Standard14Font.Helvetica);
            builder.DocumentInformation.Author = Info.Author;
            builder.DocumentInformation.Subject = Info.Subject;
            builder.DocumentInformation.Title = Info.Title;
            foreach (var page in Pages)
            {
                var lines = page.Lines;
                var output = builder.AddPage(page.Width, page.Height);
                foreach (var line in lines)
                    output.AddText(line.Text, line.Size, new PdfPoint(line.X, line.Y), font);
            }
            var bytes = builder.Build();
            stream.Write(bytes, 0, bytes.Length);
        }
    }

    internal class TextLine
    {
        public string Text;
        public double X, Y, Size;
    }

    public partial class Page
    {
        private List<TextLine> _lines;
        private double _width, _height;

        internal double Width => _width;
        internal double Height => _height;

        internal List<TextLine> Lines
        {
            get
            {
                if (_lines == null)
                {
                    _width = Content.Width;
                    _height = Content.Height;
                    _lines = Content.GetWords()
                        .GroupBy(w => Math.Round(w.BoundingBox.Bottom))
                        .OrderByDescending(g => g.Key)
                        .Select(g => g.OrderBy(w => w.BoundingBox.Left).ToList())
                        .Select(ws => new TextLine
                        {
                            Text = string.Join(" ", ws.Select(w => w.Text)),
                            X = ws[0].BoundingBox.Left,
                            Y = ws[0].BoundingBox.Bottom,
                            Size = Math.Max(1, Math.Round(ws[0].Letters.FirstOrDefault()?.PointSize ?? 12))
                        }).ToList();
                }
                return _lines;
            }
        }
    }
}

namespace Aspose.Pdf.Text
{
    public class TextSearchOptions
    {
        public TextSearchOptions(bool isRegularExpressionUsed) { IsRegularExpressionUsed = isRegularExpressionUsed; }
        public bool IsRegularExpressionUsed { get; }
    }

    public class TextState
    {
        public Color ForegroundColor { get; set; }
        public Color BackgroundColor { get; set; }
    }

    public partial class TextFragment
    {
        private string _text;
        private TextLine _line;
        private int _index, _length;

        internal TextFragment(TextLine line, int index, int length) : this(line.Text.Substring(index, length))
        {
            _line = line;
            _index = index;
            _length = length;
        }

        public TextState TextState { get; } = new TextState();

        private void SetText(string value)
        {
            if (_line == null)
            {
                _text = value;
                return;
            }
            _line.Text = _line.Text.Substring(0, _index) + value + _line.Text.Substring(_index + _length);
            _length = value.Length;
        }
    }

    public partial class TextFragmentAbsorber
    {
        private readonly Regex _regex;

        public TextFragmentAbsorber() { }

        public TextFragmentAbsorber(string phrase, TextSearchOptions options)
        {
            _regex = new Regex(options?.IsRegularExpressionUsed == true ? phrase : Regex.Escape(phrase));
        }

        private void AddMatches(Page page)
        {
            foreach (var line in page.Lines)
                foreach (Match match in _regex.Matches(line.Text))
                    TextFragments.Add(new TextFragment(line, match.Index, match.Length));
        }
    }
}
