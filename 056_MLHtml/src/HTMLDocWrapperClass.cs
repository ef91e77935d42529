/*
 * Wraps one parsed page so COM clients can query it by XPath, highlight nodes, get node paths and
 * read it back as XHTML. The page comes from Initialize or from the internal constructor that
 * WebClientClass uses. Until then m_page is null, and every member returns null or an empty
 * string, or does nothing, instead of throwing.
 */
using System;
using System.Runtime.InteropServices;
using MLHtml.Server;


#pragma warning disable 1591

namespace MLHtml
{
    // The native COM server is Windows-only: this coclass hands its calls to the stand-in in stubs/MLHtml.Server.
    [Guid("D4D1A40E-CC8F-4FF9-80A5-BD9A0B22F23D")]
    [ClassInterface(ClassInterfaceType.None)]
    [TypeLibType(TypeLibTypeFlags.FCanCreate)]
    public class HTMLDocWrapperClass : IHTMLDocWrapper, HTMLDocWrapper
    {
        private Page m_page;

        public HTMLDocWrapperClass()
        {
        }

        internal HTMLDocWrapperClass(Page page)
        {
            m_page = page;
        }

        public virtual XHTMLOptions XHTMLOptions { get; set; } = XHTMLOptions.XHTML_Default;

        /// <summary>
        /// The two bits tested in XHTMLOptions become the two flags passed to ToXhtml. With the
        /// default 7 (1|2|4), the absolute-URI bit 2 is set and the entity-name bit 8 is not, so
        /// the call is ToXhtml(true, false).
        /// </summary>
        public virtual string XHTML => m_page?.ToXhtml((XHTMLOptions & XHTMLOptions.XHTMLOptionsAbsoluteURIs) != 0, (XHTMLOptions & XHTMLOptions.XHTMLOptionsUseEntityNames) != 0);

        public virtual void Initialize(object pHTMLDocument, string bsSourceURL)
        {
            m_page = Page.FromDocument(pHTMLDocument, bsSourceURL);
        }

        public virtual object SelectSingleNode(string bsXPath)
        {
            return m_page?.SelectSingleNode(bsXPath);
        }

        public virtual void HighlightNode(object pNode)
        {
            var node = Page.NodeOf(pNode);
            if (node != null) m_page?.Highlighted.Add(node);
        }

        public virtual void ClearHighlightedNodes()
        {
            m_page?.Highlighted.Clear();
        }

        public virtual void HighlightPath(string bsPath)
        {
            // When m_page is null the whole chain yields null, so the null test below also keeps
            // the m_page dereference from running.
            var nodes = m_page?.Document.DocumentNode.SelectNodes(bsPath);
            if (nodes != null) m_page.Highlighted.AddRange(nodes);
        }

        public virtual string GetNodePath(object pHTMLDOMNode)
        {
            var node = Page.NodeOf(pHTMLDOMNode);
            return node == null ? "" : Page.GetNodePath(node);
        }
    }
}
