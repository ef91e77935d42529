// Stands in for Aspose.Pdf's Document, Page, Text.TextFragmentAbsorber (fragments and segments, one per text
// line), Forms.Field and InvalidPasswordException: the PDF is read through PdfPig. The licence call only records
// the licence name (this stand-in is no Aspose product).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UglyToad.PdfPig;
using UglyToad.PdfPig.AcroForms.Fields;
using UglyToad.PdfPig.Exceptions;

namespace Aspose.Pdf
{
    public class License
    {
        public string Name { get; private set; }
        public void SetLicense(string licenseName) { Name = licenseName; }
    }

    public class InvalidPasswordException : Exception
    {
        public InvalidPasswordException(string message, Exception inner) : base(message, inner) { }
    }

    public partial class Document : IDisposable
    {
        private readonly PdfDocument _document;

        public Document(Stream stream)
        {
            var copy = new MemoryStream();
            stream.CopyTo(copy);
            try
            {
                _document = PdfDocument.Open(copy.ToArray());
            }
            catch (PdfDocumentEncryptedException ex)
            {
                throw new InvalidPasswordException("The PDF document is protected by a password.", ex);
            }
            var fields = new Dictionary<int, List<Forms.Field>>();
            if (_document.TryGetForm(out var form))
            {
                foreach (var field in form.Fields)
                {
                    var value = (field as AcroTextField)?.Value ?? (field as AcroComboBoxField)?.SelectedOptions?.FirstOrDefault()
                        ?? (field as AcroListBoxField)?.SelectedOptions?.FirstOrDefault();
                    var page = field.PageNumber ?? 1;
                    if (!fields.ContainsKey(page)) fields[page] = new List<Forms.Field>();
                    fields[page].Add(new Forms.Field(field.Information?.PartialName, value));
                }
            }
            Pages = _document.GetPages().Select(p => new Page(p, fields.TryGetValue(p.Number, out var f) ? f.ToArray() : new Forms.Field[0])).ToList();
        }

        public IEnumerable<Page> Pages { get; }

        public void Dispose() => _document.Dispose();
    }

    public partial class Page : IDisposable
    {
        internal UglyToad.PdfPig.Content.Page Content { get; private set; }

        internal Page(UglyToad.PdfPig.Content.Page content, Forms.Field[] fields)
        {
            Content = content;
            FieldsInTabOrder = fields;
        }

        public Forms.Field[] FieldsInTabOrder { get; }

        public void Accept(Text.TextFragmentAbsorber absorber) => absorber.Visit(this);

        public void FreeMemory() { }

        public void Dispose() => Content = null;
    }
}

namespace Aspose.Pdf.Forms
{
    public class Field
    {
        public Field(string partialName, string value)
        {
            PartialName = partialName;
            Value = value;
        }
        public string PartialName { get; }
        public string Value { get; set; }
    }
}

namespace Aspose.Pdf.Text
{
    public class TextExtractionOptions
    {
        public enum TextFormattingMode { Pure, Raw, MemorySaving }
        public double ScaleFactor { get; set; }
        public TextFormattingMode FormattingMode { get; set; }
    }

    public class TextSegment
    {
        public TextSegment(string text) { Text = text; }
        public string Text { get; }
    }

    public partial class TextFragment
    {
        public TextFragment(string text)
        {
            _text = text;
            Segments = new List<TextSegment> { new TextSegment(text) };
        }
        public string Text { get => _line == null ? _text : _line.Text.Substring(_index, _length); set => SetText(value); }
        public List<TextSegment> Segments { get; }
    }

    public partial class TextFragmentAbsorber
    {
        public TextExtractionOptions ExtractionOptions { get; } = new TextExtractionOptions();
        public List<TextFragment> TextFragments { get; } = new List<TextFragment>();

        internal void Visit(Page page)
        {
            if (_regex != null)
            {
                AddMatches(page);
                return;
            }
            foreach (var line in page.Content.GetWords()
                .GroupBy(w => Math.Round(w.BoundingBox.Bottom))
                .OrderByDescending(g => g.Key))
            {
                TextFragments.Add(new TextFragment(string.Join(" ", line.OrderBy(w => w.BoundingBox.Left).Select(w => w.Text))));
            }
        }
    }
}
