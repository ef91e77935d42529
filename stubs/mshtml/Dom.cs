// Stand-in for the MSHTML interop (Microsoft.mshtml: the IE document object model, Windows-only COM): the interfaces and
// members the Website browser calls, over an HtmlAgilityPack tree of the page. A text range covers whole elements only.
using System;
using HtmlAgilityPack;

namespace mshtml
{
    public enum tagOLECONTF { OLECONTF_EMBEDDINGS = 1, OLECONTF_LINKS = 2, OLECONTF_OTHERS = 4, OLECONTF_ONLYUSER = 8, OLECONTF_ONLYIFRUNNING = 16 }

    public interface IHTMLDOMNode
    {
        int nodeType { get; }
        IHTMLDOMNode parentNode { get; }
    }

    public interface IHTMLElement
    {
        IHTMLElement parentElement { get; }
        string outerHTML { get; }
        string innerText { get; }
        string tagName { get; }
        object GetDocument();
    }

    public interface IHTMLDocument2
    {
        IHTMLElement body { get; }
        IHTMLSelectionObject selection { get; }
        string url { get; }
        IHTMLElement elementFromPoint(int x, int y);
    }

    public interface IHTMLSelectionObject
    {
        object createRange();
        void empty();
    }

    public interface IHTMLTxtRange
    {
        string text { get; }
        IHTMLElement parentElement();
        IHTMLTxtRange duplicate();
        void collapse(bool Start);
        void select();
        void scrollIntoView(bool fStart);
        void moveToElementText(IHTMLElement element);
        int compareEndPoints(string how, IHTMLTxtRange SourceRange);
    }

    public interface IHTMLEventObj
    {
        IHTMLElement srcElement { get; }
        bool ctrlKey { get; }
        int button { get; }
        int clientX { get; }
        int clientY { get; }
        int screenX { get; }
        int screenY { get; }
    }

    public interface IHTMLDocumentEvents2
    {
    }

    public class HTMLDocumentClass : IHTMLDocument2
    {
        public readonly HtmlDocument Source = new HtmlDocument();
        private readonly HTMLSelectionObjectClass m_selection;

        public HTMLDocumentClass(string html, string url)
        {
            Source.LoadHtml(html ?? "");
            this.url = url ?? "";
            m_selection = new HTMLSelectionObjectClass(this);
        }

        public string url { get; }
        public IHTMLSelectionObject selection => m_selection;
        public IHTMLElement body => Wrap(Source.DocumentNode.SelectSingleNode("//body") ?? Source.DocumentNode);
        public IHTMLElement elementFromPoint(int x, int y) => body;

        public HTMLElementClass Wrap(HtmlNode node) => node == null ? null : new HTMLElementClass(node, this);
    }

    public class HTMLElementClass : IHTMLElement, IHTMLDOMNode
    {
        public readonly HtmlNode Node;
        private readonly HTMLDocumentClass m_document;

        public HTMLElementClass(HtmlNode node, HTMLDocumentClass document)
        {
            Node = node;
            m_document = document;
        }

        public int nodeType => Node.NodeType == HtmlNodeType.Element ? 1 : Node.NodeType == HtmlNodeType.Text ? 3 : Node.NodeType == HtmlNodeType.Comment ? 8 : 9;
        public IHTMLDOMNode parentNode => m_document.Wrap(Node.ParentNode);
        public IHTMLElement parentElement => Node.ParentNode == null || Node.ParentNode.NodeType != HtmlNodeType.Element ? null : m_document.Wrap(Node.ParentNode);
        public string outerHTML => Node.OuterHtml;
        public string innerText => HtmlEntity.DeEntitize(Node.InnerText);
        public string tagName => Node.Name.ToUpperInvariant();
        public object GetDocument() => m_document;
        public override bool Equals(object obj) => obj is HTMLElementClass e && e.Node == Node;
        public override int GetHashCode() => Node.GetHashCode();
    }

    public class HTMLSelectionObjectClass : IHTMLSelectionObject
    {
        private readonly HTMLDocumentClass m_document;
        internal HtmlNode Start, End;

        public HTMLSelectionObjectClass(HTMLDocumentClass document)
        {
            m_document = document;
        }

        public object createRange() => new HTMLTxtRangeClass(m_document, Start, End);
        public void empty() { Start = End = null; }
    }

    public class HTMLTxtRangeClass : IHTMLTxtRange
    {
        private readonly HTMLDocumentClass m_document;
        private HtmlNode m_start, m_end;

        public HTMLTxtRangeClass(HTMLDocumentClass document, HtmlNode start, HtmlNode end)
        {
            m_document = document;
            m_start = start;
            m_end = end;
        }

        public string text => m_start == null ? "" : HtmlEntity.DeEntitize(m_start.InnerText);
        public IHTMLElement parentElement() => m_start != null ? m_document.Wrap(m_start) : m_document.body;
        public IHTMLTxtRange duplicate() => new HTMLTxtRangeClass(m_document, m_start, m_end);
        public void collapse(bool Start) { if (Start) m_end = m_start; else m_start = m_end; }
        public void select() { var s = (HTMLSelectionObjectClass)m_document.selection; s.Start = m_start; s.End = m_end; }
        public void scrollIntoView(bool fStart) { }
        public void moveToElementText(IHTMLElement element) { m_start = m_end = ((HTMLElementClass)element).Node; m_endAfter = true; }
        private bool m_endAfter;

        // Positions in document order: an element's start is its own position, its end lies after its last descendant.
        public int compareEndPoints(string how, IHTMLTxtRange SourceRange)
        {
            var other = (HTMLTxtRangeClass)SourceRange;
            int mine = how.StartsWith("Start") ? Start() : End();
            int theirs = how.EndsWith("ToStart") ? other.Start() : other.End();
            return Math.Sign(mine - theirs);
        }

        private int Start() => m_start == null ? 0 : m_start.StreamPosition;
        private int End() => m_end == null ? 0 : m_endAfter ? m_end.StreamPosition + m_end.OuterHtml.Length : m_end.StreamPosition;
    }
}
