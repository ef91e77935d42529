// Stands in for Aspose.Words' Document, Section, Body, ParagraphCollection, Node, Tables.TableCollection and
// its licence and format exceptions: a .docx is read through the Open XML SDK; one Section holds the body's
// paragraphs and tables. The licence call only records the licence name (this stand-in is no Aspose product).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml.Packaging;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace Aspose.Words
{
    public class License
    {
        public string Name { get; private set; }
        public void SetLicense(string licenseName) { Name = licenseName; }
    }

    public class IncorrectPasswordException : Exception
    {
        public IncorrectPasswordException(string message) : base(message) { }
    }

    public class UnsupportedFileFormatException : Exception
    {
        public UnsupportedFileFormatException(string message, Exception inner) : base(message, inner) { }
    }

    public partial class Document
    {
        private readonly List<Section> _sections = new List<Section>();

        public Document(Stream stream)
        {
            var copy = new MemoryStream();
            stream.CopyTo(copy);
            copy.Position = 0;
            if (copy.Length >= 8 && copy.ReadByte() == 0xD0 && copy.ReadByte() == 0xCF)
                throw new UnsupportedFileFormatException("The document is encrypted or in the binary .doc format, which this stand-in does not read.", null);
            copy.Position = 0;
            if (LoadText(copy)) return;
            try
            {
                using (var doc = WordprocessingDocument.Open(copy, false))
                {
                    var body = doc.MainDocumentPart?.Document?.Body;
                    _sections.Add(new Section(body == null ? null : new Body(
                        body.Elements<W.Paragraph>().Select(p => (Node)new Node(p.InnerText)).ToList(),
                        body.Elements<W.Table>().Select(t => new Tables.Table(t)).ToList())));
                }
            }
            catch (Exception ex) when (ex is OpenXmlPackageException || ex is FileFormatException || ex is InvalidDataException)
            {
                throw new UnsupportedFileFormatException("The document is not a Word document.", ex);
            }
        }

        public IEnumerable<Section> Sections => _sections;
    }

    public class Section
    {
        public Section(Body body) { Body = body; }
        public Body Body { get; }
    }

    public class Body
    {
        public Body(List<Node> paragraphs, List<Tables.Table> tables)
        {
            Paragraphs = new ParagraphCollection(paragraphs);
            Tables = new Tables.TableCollection(tables);
        }
        public ParagraphCollection Paragraphs { get; }
        public Tables.TableCollection Tables { get; }
    }

    public class Node
    {
        private readonly string _text;
        public Node(string text) { _text = text; }
        public string ToTxt() => _text + Environment.NewLine;
    }

    public class ParagraphCollection : IEnumerable<Node>
    {
        private readonly List<Node> _nodes;
        public ParagraphCollection(List<Node> nodes) { _nodes = nodes; }
        public int Count => _nodes.Count;
        public IEnumerator<Node> GetEnumerator() => _nodes.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Aspose.Words.Tables
{
    public class Table : Node
    {
        public Table(W.Table table) : base(table.InnerText)
        {
            Rows = table.Elements<W.TableRow>()
                .Select(r => new Row(r.Elements<W.TableCell>().Select(c => new Cell(string.Join(" ", c.Elements<W.Paragraph>().Select(p => p.InnerText)))).ToList()))
                .ToList();
        }
        public List<Row> Rows { get; }
    }

    public class Row : Node
    {
        public Row(List<Cell> cells) : base(string.Join(" ", cells.Select(c => c.ToTxt().Trim()))) { Cells = cells; }
        public List<Cell> Cells { get; }
    }

    public class Cell : Node
    {
        public Cell(string text) : base(text) { }
    }

    public class TableCollection : IEnumerable<Table>
    {
        private readonly List<Table> _tables;
        public TableCollection(List<Table> tables) { _tables = tables; }
        public int Count => _tables.Count;
        public IEnumerator<Table> GetEnumerator() => _tables.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
