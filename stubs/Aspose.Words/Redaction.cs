// Stands in for the editing side of Aspose.Words used by the redaction commands: Document.Range.Replace,
// BuiltInDocumentProperties, Document.Save, SaveFormat, Replacing.FindReplaceOptions. A .docx is edited through the
// Open XML SDK (each text run is searched on its own; a match gets the run colour of ApplyFont), a plain text
// document (not a zip package) is held as its text.
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml.Packaging;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace Aspose.Words
{
    public enum SaveFormat { Unknown, Doc, Docx, Text }

    public partial class Document
    {
        private MemoryStream _package;
        private WordprocessingDocument _editable;
        private string _text;

        private bool LoadText(MemoryStream copy)
        {
            var bytes = copy.ToArray();
            if (bytes.Length >= 2 && bytes[0] == 'P' && bytes[1] == 'K')
            {
                _package = new MemoryStream();
                _package.Write(bytes, 0, bytes.Length);
                return false;
            }
            _text = new StreamReader(new MemoryStream(bytes), Encoding.UTF8, true).ReadToEnd();
            _sections.Add(new Section(new Body(_text.Split('\n').Select(l => new Node(l.TrimEnd('\r'))).ToList(), new System.Collections.Generic.List<Tables.Table>())));
            return true;
        }

        internal WordprocessingDocument Editable => _editable ?? (_editable = WordprocessingDocument.Open(_package, true));

        public Range Range => new Range(this);

        public Properties.BuiltInDocumentProperties BuiltInDocumentProperties => new Properties.BuiltInDocumentProperties(_text == null ? Editable.PackageProperties : null);

        internal int Replace(Regex regex, string replacement, Replacing.FindReplaceOptions options)
        {
            if (_text != null)
            {
                var count = regex.Matches(_text).Count;
                _text = regex.Replace(_text, replacement);
                return count;
            }
            var total = 0;
            var main = Editable.MainDocumentPart;
            var roots = new DocumentFormat.OpenXml.OpenXmlElement[] { main.Document }
                .Concat(main.HeaderParts.Select(h => h.Header)).Concat(main.FooterParts.Select(f => f.Footer));
            foreach (var text in roots.SelectMany(r => r.Descendants<W.Text>()).ToList())
            {
                var count = regex.Matches(text.Text).Count;
                if (count == 0) continue;
                total += count;
                text.Text = regex.Replace(text.Text, replacement);
                text.Space = DocumentFormat.OpenXml.SpaceProcessingModeValues.Preserve;
                if (options?.ApplyFont.Color is Color color && !color.IsEmpty && text.Parent is W.Run run)
                {
                    var props = run.RunProperties ?? run.PrependChild(new W.RunProperties());
                    props.Color = new W.Color { Val = $"{color.R:X2}{color.G:X2}{color.B:X2}" };
                }
            }
            return total;
        }

        public void Save(Stream stream, SaveFormat format)
        {
            if (_text != null || format == SaveFormat.Text)
            {
                var text = _text ?? string.Concat(Sections.SelectMany(s => s.Body.Paragraphs).Select(n => n.ToTxt()));
                var bytes = Encoding.UTF8.GetBytes(text);
                stream.Write(bytes, 0, bytes.Length);
                return;
            }
            if (format != SaveFormat.Docx) throw new NotSupportedException($"This stand-in writes no {format} documents.");
            _editable?.Dispose();
            _editable = null;
            var package = _package.ToArray();
            stream.Write(package, 0, package.Length);
        }
    }

    public class Range
    {
        private readonly Document _document;
        internal Range(Document document) { _document = document; }
        public int Replace(Regex pattern, string replacement, Replacing.FindReplaceOptions options) => _document.Replace(pattern, replacement, options);
    }
}

namespace Aspose.Words.Replacing
{
    public class Font
    {
        public Color Color { get; set; }
    }

    public class FindReplaceOptions
    {
        public Font ApplyFont { get; } = new Font();
    }
}

namespace Aspose.Words.Properties
{
    public class BuiltInDocumentProperties
    {
        private readonly System.IO.Packaging.PackageProperties _properties;
        internal BuiltInDocumentProperties(System.IO.Packaging.PackageProperties properties) { _properties = properties; }

        public string Author { get => _properties?.Creator; set { if (_properties != null) _properties.Creator = value; } }
        public string LastSavedBy { get => _properties?.LastModifiedBy; set { if (_properties != null) _properties.LastModifiedBy = value; } }
        public string Subject { get => _properties?.Subject; set { if (_properties != null) _properties.Subject = value; } }
        public string Title { get => _properties?.Title; set { if (_properties != null) _properties.Title = value; } }
        public string Comments { get => _properties?.Description; set { if (_properties != null) _properties.Description = value; } }
    }
}
