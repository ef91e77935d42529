// Stands in for Aspose.Slides' Presentation, slides, shapes (auto shapes with text frames, group shapes, tables),
// paragraphs and its format exceptions: a .pptx is read through the Open XML SDK. The licence call only records
// the licence name (this stand-in is no Aspose product).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using A = DocumentFormat.OpenXml.Drawing;
using P = DocumentFormat.OpenXml.Presentation;

namespace Aspose.Slides
{
    public class License
    {
        public string Name { get; private set; }
        public void SetLicense(string licenseName) { Name = licenseName; }
    }

    public class InvalidPasswordException : Exception
    {
        public InvalidPasswordException(string message) : base(message) { }
    }

    public class PptxUnsupportedFormatException : Exception
    {
        public PptxUnsupportedFormatException(string message, Exception inner) : base(message, inner) { }
    }

    public partial interface ISlide { }
    public interface IShape { }
    public partial interface IAutoShape : IShape { }
    public interface IGroupShape : IShape { }
    public interface ITable : IShape { }
    public partial interface IParagraph { }
    public interface IShapeCollection : IEnumerable<IShape> { }
    public interface IParagraphCollection : IEnumerable<IParagraph> { }

    public partial class Presentation : IDisposable
    {
        public Presentation(Stream stream)
        {
            var copy = new MemoryStream();
            stream.CopyTo(copy);
            copy.Position = 0;
            if (copy.Length >= 8 && copy.ReadByte() == 0xD0 && copy.ReadByte() == 0xCF)
                throw new InvalidPasswordException("The presentation is encrypted or in the binary .ppt format, which this stand-in does not read.");
            copy.Position = 0;
            try
            {
                var doc = _document = PresentationDocument.Open(copy, true);
                {
                    var part = doc.PresentationPart;
                    Slides = (part?.Presentation?.SlideIdList?.Elements<P.SlideId>() ?? Enumerable.Empty<P.SlideId>())
                        .Select(id => (ISlide)new Slide(((SlidePart)part.GetPartById(id.RelationshipId)).Slide))
                        .ToList();
                }
            }
            catch (Exception ex) when (ex is OpenXmlPackageException || ex is FileFormatException || ex is InvalidDataException)
            {
                throw new PptxUnsupportedFormatException("The file is not a PowerPoint presentation.", ex);
            }
        }

        public List<ISlide> Slides { get; }

        public void Dispose() => _document?.Dispose();
    }

    public class Slide : ISlide
    {
        internal Slide(P.Slide slide)
        {
            Shapes = new ShapeCollection(slide.CommonSlideData?.ShapeTree);
        }
        public IShapeCollection Shapes { get; }
    }

    public class ShapeCollection : IShapeCollection
    {
        private readonly List<IShape> _shapes = new List<IShape>();

        internal ShapeCollection(OpenXmlElement tree)
        {
            foreach (var element in tree?.ChildElements ?? Enumerable.Empty<OpenXmlElement>())
            {
                if (element is P.Shape shape) _shapes.Add(new AutoShape(shape));
                else if (element is P.GroupShape group) _shapes.Add(new GroupShape(group));
                else if (element is P.GraphicFrame frame && frame.Descendants<A.Table>().FirstOrDefault() is A.Table table) _shapes.Add(new Table(table));
            }
        }

        public IEnumerator<IShape> GetEnumerator() => _shapes.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class AutoShape : IAutoShape
    {
        internal AutoShape(P.Shape shape)
        {
            if (shape.TextBody != null) TextFrame = new TextFrame(shape.TextBody);
        }
        public TextFrame TextFrame { get; }
    }

    public class GroupShape : IGroupShape
    {
        internal GroupShape(P.GroupShape group) { Shapes = new ShapeCollection(group); }
        public IShapeCollection Shapes { get; }
    }

    public partial class TextFrame
    {
        internal TextFrame(OpenXmlElement body)
        {
            Paragraphs = new ParagraphCollection(body.Elements<A.Paragraph>().Select(p => (IParagraph)new Paragraph(
                string.Concat(p.ChildElements.Select(c => c is A.Break ? "\n" : c.InnerText))) { Portions = Portion.Of(p) }).ToList());
        }
        public IParagraphCollection Paragraphs { get; }
        public string Text => string.Join("\r", Paragraphs.Cast<Paragraph>().Select(p => p.Text));
    }

    public partial class Paragraph : IParagraph
    {
        public Paragraph(string text) { Text = text; }
        public string Text { get; }
    }

    public class ParagraphCollection : IParagraphCollection
    {
        private readonly List<IParagraph> _paragraphs;
        internal ParagraphCollection(List<IParagraph> paragraphs) { _paragraphs = paragraphs; }
        public IEnumerator<IParagraph> GetEnumerator() => _paragraphs.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Table : ITable
    {
        internal Table(A.Table table)
        {
            Rows = table.Elements<A.TableRow>().Select(r => new Row(r.Elements<A.TableCell>().Select(c => new Cell(c.TextBody)).ToList())).ToList();
        }
        public List<Row> Rows { get; }
    }

    public class Row : IEnumerable<Cell>, IRow
    {
        private readonly List<Cell> _cells;
        internal Row(List<Cell> cells) { _cells = cells; }
        public IEnumerator<Cell> GetEnumerator() => _cells.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class Cell
    {
        internal Cell(OpenXmlElement body) { TextFrame = body == null ? null : new TextFrame(body); }
        public TextFrame TextFrame { get; }
    }
}
