/*
 * Turns web pages and HTML snippets into XHTML, and provides helpers that reshape the resulting
 * XML. Each Load overload creates an MLHtml WebClient, sets its flags or credentials and loads the
 * URL. If the client reports an Error it throws that text; otherwise it reads the XHTML
 * serialization of the client's HTMLDocument, releases both objects through
 * XHtmlUtilities.ReleaseComObject and parses the text into a new XmlDocument. Html2XHtml and
 * Url2XHtml follow the same client path but return the XHTML string. The XML helpers change nodes
 * in place: StripNode removes an element but keeps its children, and SectionXml uses it to flatten
 * titles before grouping each title with the siblings that follow it.
 */
using System;
using System.IO;
using System.Xml;
using MLHtml;
using System.Collections;
using System.Runtime.InteropServices;

namespace Brabefen.Website.Browser.XHtml
{
    // This class contains static functions related to loading an XHtml document
    // or performing XML manipulations of XHtml documents.
    public class XHtmlFunctions
    {
        #region Static Load Methods

        /// <summary>
        /// Delegates to the flags overload with the fixed flag combination below and whitespace not
        /// preserved, so callers get the same path as Load(url, flags, false).
        /// </summary>
        public static XmlDocument Load(string sURL)
        {
            WebClientOptions flags = (WebClientOptions.WebClientDoRedirect |
                                     WebClientOptions.WebClientAlwaysRecreateTracker |
                                     WebClientOptions.WebClientRecreateOnException |
                                     WebClientOptions.WebClientStripBeginEndHTMLComments |
                                     WebClientOptions.WebClientProgressVisible);
            return Load(sURL, flags);
             
        }

        public static XmlDocument Load(string sUrl, WebClientOptions browserFlags)
        {
            return Load(sUrl, browserFlags, false);
        }

        /// <summary>
        /// The only Load overload that passes the XHTML through StripAsciiControls before parsing,
        /// so stray control characters become '-' instead of making LoadXml throw; the other
        /// overloads hand the raw XHTML to LoadXml.
        /// </summary>
        public static XmlDocument Load(string sUrl, WebClientOptions browserFlags, bool bPreserveWhitespace)
        {
            WebClient webClient = new WebClientClass();

            // Make sure the dom tree is initialized...
            webClient.Flags = browserFlags;
            webClient.Load(sUrl);

            string xhtml;

            // The message is copied out first because it is read from the client, and the client
            // is released before throwing so a failed load does not leave it alive.
            if (!String.IsNullOrEmpty(webClient.Error))
            {
                String sMsg = webClient.Error;
                XHtmlUtilities.ReleaseComObject(webClient);
                throw new Exception(sMsg);
            }

            HTMLDocWrapper htmlDoc = webClient.HTMLDocument;
            // Entity names and absolute URIs are requested in the XHTML output; every Load
            // overload sets the same two options.
            htmlDoc.XHTMLOptions = XHTMLOptions.XHTMLOptionsUseEntityNames |
                                   XHTMLOptions.XHTMLOptionsAbsoluteURIs;
            xhtml = XHtmlUtilities.StripAsciiControls(htmlDoc.XHTML);

            // get rid of lingering MarshalByRef objects...
            XHtmlUtilities.ReleaseComObject(htmlDoc);
            // Both wrappers are released once the string has been read and before parsing, so an
            // XmlException from LoadXml leaves no wrapper behind.
            XHtmlUtilities.ReleaseComObject(webClient);

            XmlDocument xDoc = new XmlDocument();
            // When false, XmlDocument drops insignificant whitespace between elements while
            // parsing.
            xDoc.PreserveWhitespace = bPreserveWhitespace;
            xDoc.LoadXml(xhtml);

            return xDoc;
        }

        /// <summary>
        /// Silent mode is switched on or off explicitly in the client's existing flags, leaving the
        /// other flags of a fresh WebClientClass as they are; control characters are not stripped
        /// here.
        /// </summary>
        public static XmlDocument Load(string strURL, bool silent)
        {
            WebClient webClient = new WebClientClass();

            if (silent)
                webClient.Flags |= (WebClientOptions.WebClientSilentMode);
            else
                webClient.Flags &= ~(WebClientOptions.WebClientSilentMode);

            // Make sure the dom tree is initialized...
            webClient.Load(strURL);

            String sError = webClient.Error.ToString();

            if (!String.IsNullOrEmpty(sError))
            {
                XHtmlUtilities.ReleaseComObject(webClient);
                throw (new Exception(sError));
            }

            HTMLDocWrapper htmlDoc = webClient.HTMLDocument;
            htmlDoc.XHTMLOptions = XHTMLOptions.XHTMLOptionsUseEntityNames | XHTMLOptions.XHTMLOptionsAbsoluteURIs;
            string xhtml = htmlDoc.XHTML;

            // get rid of lingering MarshalByRef objects...
            XHtmlUtilities.ReleaseComObject(htmlDoc);
            XHtmlUtilities.ReleaseComObject(webClient);

            XmlDocument xDoc = new XmlDocument();
            xDoc.LoadXml(xhtml);

            return xDoc;
        }

        /// <summary>
        /// User name and password are set on the client before Load so the request can
        /// authenticate; the flags stay at the client's defaults.
        /// </summary>
        public static XmlDocument Load(string strURL, string loginName, string password)
        {
            WebClient webClient = new WebClientClass();

            webClient.UserName = loginName;
            webClient.Password = password;

            // Make sure the dom tree is initialized...
            webClient.Load(strURL);

            String sError = webClient.Error.ToString();

            if (!String.IsNullOrEmpty(sError))
            {
                XHtmlUtilities.ReleaseComObject(webClient);
                throw (new Exception(sError));
            }

            HTMLDocWrapper htmlDoc = webClient.HTMLDocument;
            htmlDoc.XHTMLOptions = XHTMLOptions.XHTMLOptionsUseEntityNames | XHTMLOptions.XHTMLOptionsAbsoluteURIs;
            string xhtml = htmlDoc.XHTML;

            // get rid of lingering MarshalByRef objects...
            XHtmlUtilities.ReleaseComObject(htmlDoc);
            XHtmlUtilities.ReleaseComObject(webClient);

            XmlDocument xDoc = new XmlDocument();
            xDoc.LoadXml(xhtml);

            return xDoc;
        }

        /// <summary>
        /// Combines the credentials with the silent-mode toggle; otherwise it runs the same
        /// sequence as the other Load overloads.
        /// </summary>
        public static XmlDocument Load(string strURL, string loginName, string password, bool silent)
        {
            WebClient webClient = new WebClientClass();

            webClient.UserName = loginName;
            webClient.Password = password;
            if (silent)
                webClient.Flags |= (WebClientOptions.WebClientSilentMode);
            else
                webClient.Flags &= ~(WebClientOptions.WebClientSilentMode);

            // Make sure the dom tree is initialized...
            webClient.Load(strURL);

            if (!String.IsNullOrEmpty(webClient.Error))
            {
                String sError = webClient.Error;
                XHtmlUtilities.ReleaseComObject(webClient);
                throw (new Exception(sError));
            }

            HTMLDocWrapper htmlDoc = webClient.HTMLDocument;
            htmlDoc.XHTMLOptions = XHTMLOptions.XHTMLOptionsUseEntityNames | XHTMLOptions.XHTMLOptionsAbsoluteURIs;
            string xhtml = htmlDoc.XHTML;

            // get rid of lingering MarshalByRef objects...
            XHtmlUtilities.ReleaseComObject(htmlDoc);
            XHtmlUtilities.ReleaseComObject(webClient);

            XmlDocument xDoc = new XmlDocument();
            xDoc.LoadXml(xhtml);

            return xDoc;
        }
        #endregion

        #region Html2XHtml and Url2XHtml Methods

        public static String Html2XHtml(String sHtmlSnippet)
        {
            // Passing 0 requests no XHTML options, so neither entity names nor absolute URIs are
            // asked for.
            return Html2XHtml(sHtmlSnippet, 0);
        }

        public static String Html2XHtml(String sHtmlSnippet, XHTMLOptions options)
        {
            // A null snippet yields an empty string without creating a client.
            if (sHtmlSnippet == null) { return ""; }

            // Instantiate the webclient...
            WebClient webClient = new WebClientClass();
            
            // LoadHtml takes markup text rather than a URL, so this path has no Error check,
            // unlike the URL-based methods.
            webClient.LoadHtml(sHtmlSnippet);

            // Create an instance of the HTML document wrapper...
            HTMLDocWrapper htmlDoc = webClient.HTMLDocument;

            // Apply the requested XHTML options
            htmlDoc.XHTMLOptions = options;

            // Process with outerHTML....
            string xhtml = htmlDoc.XHTML;

            // get rid of lingering MarshalByRef objects...
            XHtmlUtilities.ReleaseComObject(htmlDoc);
            XHtmlUtilities.ReleaseComObject(webClient);

           // Pass back the XHTML
           return xhtml;
        }

        /// <summary>
        /// Like the Load overloads, but it returns the XHTML text unparsed and sets no XHTML
        /// options on the document.
        /// </summary>
        public static String Url2XHtml(String sURL)
        {
            WebClient webClient = new WebClientClass();     // We need a WebClient to handle the HTML 

            // Make sure the dom tree is initialized...
            webClient.Load(sURL);

            String sError = webClient.Error.ToString();
            if (!String.IsNullOrEmpty(sError))
            {
                XHtmlUtilities.ReleaseComObject(webClient);    // make sure it gets cleaned up
                throw new Exception(sError);
            }

            // Create an instance of the HTML document wrapper...
            HTMLDocWrapper htmlDoc = webClient.HTMLDocument;

            // Process with outerHTML....
            string xhtml = htmlDoc.XHTML;

            // get rid of lingering MarshalByRef objects...
            XHtmlUtilities.ReleaseComObject(htmlDoc);
            XHtmlUtilities.ReleaseComObject(webClient);

            // Pass back the XHTML
            return xhtml;
        }

        #endregion

        #region XML Utility Functions
        //
        // XML Utility functions...
        //
        public static String PrettyPrint(XmlNode xmlNode)
        {
            // Writes the node and its subtree to a string with two-space indentation; WriteTo
            // includes the node itself, unlike PrettyPrintInnerXml.
            StringWriter sw = new StringWriter();
            XmlTextWriter xtw = new XmlTextWriter(sw);

            xtw.IndentChar = ' ';
            xtw.Indentation = 2;
            xtw.Formatting = Formatting.Indented;

            xmlNode.WriteTo(xtw);

            return sw.ToString();
        }

        /// <summary>
        /// Only Formatting is set; XmlTextWriter's default indentation is two spaces, so the layout
        /// matches the node overload.
        /// </summary>
        public static String PrettyPrint(XmlDocument xmlDoc)
        {
            StringWriter sw = new StringWriter();
            XmlTextWriter xtw = new XmlTextWriter(sw);

            xtw.Formatting = Formatting.Indented;
            xmlDoc.WriteTo(xtw);

            return sw.ToString();
        }

        public static String PrettyPrintInnerXml(XmlNode xmlNode)
        {
            StringWriter sw = new StringWriter();
            XmlTextWriter xtw = new XmlTextWriter(sw);

            xtw.IndentChar = ' ';
            xtw.Indentation = 2;
            xtw.Formatting = Formatting.Indented;

            // WriteContentTo emits only the children, so for <div><p>a</p></div> the result is the
            // <p> element without the surrounding div.
            xmlNode.WriteContentTo(xtw);

            return sw.ToString();
        }

        /// <summary>
        /// Removes a namespace by text replacement: every occurrence of sNameSpace in the node's
        /// serialized XML is deleted, wherever it appears, and the text is reparsed inside a
        /// throwaway 'blank' element.
        /// </summary>
        public static XmlNode StripNamespaceFromNode(XmlNode xmlNode, String sNameSpace)
        {
            XmlNode newNode = new XmlDocument().CreateElement("blank");
            newNode.InnerXml = xmlNode.OuterXml.Replace(sNameSpace, "");
            // The wrapper's first child is the reparsed node. The deep clone is still owned by the
            // throwaway document, so callers must ImportNode it before inserting it into another
            // document.
            return newNode.FirstChild.CloneNode(true);
        }

        public static void StripNodes(XmlNodeList nodes, bool bRemoveChildren)
        {
            // The list is copied first so that removing nodes in StripNode cannot change the
            // collection being walked; stripping then runs in list order.
            XmlNode[] c = new XmlNode[nodes.Count];
            for (int i = 0; i < nodes.Count; i++)
            {
                c[i] = nodes[i];
            }

            foreach (XmlNode tn in c)
            {
                StripNode(tn, bRemoveChildren);
            }

        }

        /// <summary>
        /// Removes nodeToStrip from its parent; when bRemoveChildren is false its children are
        /// first moved up to take its place. The node must have a parent, and null input is
        /// ignored.
        /// </summary>
        public static void StripNode(XmlNode nodeToStrip, bool bRemoveChildren)
        {
            if (nodeToStrip == null)
                return; // can't do anything...

            if (!bRemoveChildren)
            {
                // Children move from last to first, each inserted directly after nodeToStrip,
                // which keeps their order. For N with children A, B, C the parent sees N,C then
                // N,B,C then N,A,B,C, and removing N leaves A,B,C.
                XmlNode childToPromote = nodeToStrip.LastChild;
                XmlNode nextChildToPromote = null;

                while (childToPromote != null)
                {
                    // The previous sibling is read before the move, since after RemoveChild the
                    // child no longer has siblings.
                    nextChildToPromote = childToPromote.PreviousSibling;

                    nodeToStrip.RemoveChild(childToPromote);
                    nodeToStrip.ParentNode.InsertAfter(childToPromote, nodeToStrip);

                    childToPromote = nextChildToPromote;
                }
            }

            nodeToStrip.ParentNode.RemoveChild(nodeToStrip);
        }

        /// <summary>
        /// Walks the subtree depth first and replaces each CDATA section with a text node holding
        /// the same value, so the content is escaped normally when written out.
        /// </summary>
        public static void ConvertCDataToText(XmlNode xmlNode)
        {
            XmlNode xnCur = xmlNode.FirstChild;
            XmlNode xnNext;

            while (xnCur != null)
            {
                // The next sibling is saved before ReplaceChild detaches the current node, so the
                // walk continues with the right node.
                xnNext = xnCur.NextSibling;

                if (xnCur.NodeType == XmlNodeType.CDATA)
                {
                    XmlNode parent = xnCur.ParentNode;
                    XmlNode newNode = xnCur.OwnerDocument.CreateTextNode(xnCur.Value);
                    parent.ReplaceChild(newNode, xnCur);
                }
                else if (xnCur.HasChildNodes)
                {
                    XHtmlFunctions.ConvertCDataToText(xnCur);
                }

                xnCur = xnNext;
            }
        }

        /// <summary>
        /// Copies the nodes into an ArrayList through the enumerator; the result keeps its
        /// membership when the document changes later.
        /// </summary>
        public static ArrayList ToArrayList(XmlNodeList nodeList)
        {
            ArrayList nodes = new ArrayList();
            foreach (XmlNode node in nodeList)
            {
                nodes.Add(node);
            }
            return nodes;
        }

        /// <summary>
        /// The same copy as ToArrayList, but into a typed array sized from Count.
        /// </summary>
        public static XmlNode[] ToArray(XmlNodeList nodeList)
        {
            XmlNode[] nodes = new XmlNode[nodeList.Count];
            for (int i = 0; i < nodeList.Count; i++)
            {
                nodes[i] = nodeList[i];
            }
            return nodes;
        }

        // This function groups all of the given nodes under section nodes.
        // Each section node consists of a title node holding the section title, and a content node
        // holding all the sibling nodes that follow the title up to the next section title.
        // ex: 
        // given: sectionTitles = [<h1>Header 1</h1>, <h1>Header 2</h1>]
        //        rootNode = <rootNode><h1>Header 1</h1><p>Paragraph 1</p><h1>Header 2</h1><p>Paragraph 2</p></rootNode>
        // results: rootNode = <rootNode>
        //                          <section>
        //                              <title><h1>Header 1</h1></title>
        //                              <content><p>Paragraph 1</p></content>
        //                          </section>
        //                          <section>
        //                              <title><h1>Header 2</h1></title>
        //                              <content><p>Paragraph 2</p></content>
        //                          </section>
        //                      </rootNode>
        public static void SectionXml(XmlNode rootNode, XmlNode[] sectionTitles)
        {
            // Break up all the hierarchies between the root and the section titles, so that
            // all the section titles are at the same level.

            foreach (XmlNode sectionTitleNode in sectionTitles) {
                XmlNode nextNode;
                // For each title, every ancestor strictly between it and rootNode is stripped with
                // its children promoted, so after this loop all titles are direct children of
                // rootNode. Each title must lie under rootNode, and nextNode is read before
                // stripping because the stripped ancestor loses its parent.
                for (XmlNode parentNode = sectionTitleNode.ParentNode;
                        parentNode != rootNode;
                        parentNode = nextNode) {
                    nextNode = parentNode.ParentNode;
                    StripNode(parentNode, false);
                }
            }

            // Go through the titles and group everything under each.
            for (int i = 0; i < sectionTitles.Length; i++)
            {
                XmlNode title = sectionTitles[i];
                // The last title has no successor, so its content runs to the end of rootNode's
                // children; titles must be in document order for each range to stop at the next
                // title.
                XmlNode nextTitle = i == sectionTitles.Length - 1 ? null : sectionTitles[i + 1];

                XmlNode newSectionNode = rootNode.OwnerDocument.CreateElement("section");
                XmlNode newTitleNode = rootNode.OwnerDocument.CreateElement("title");
                XmlNode newContentNode = rootNode.OwnerDocument.CreateElement("content");

                // The section is inserted before the title, so the title and everything after it
                // are still siblings that the loop below can move in.
                title.ParentNode.InsertBefore(newSectionNode, title);
                newSectionNode.AppendChild(newTitleNode);
                newSectionNode.AppendChild(newContentNode);

                // For each consecutive node after our title node, move it into the new section node
                XmlNode next;
                // Each node from the title up to, but not including, the next title is detached
                // and moved: the title into <title>, the rest into <content>. With children h1a,
                // p1, h1b, p2, the first pass moves h1a and p1 and stops at h1b.
                for (XmlNode nodeToProcess = title;
                        nodeToProcess != nextTitle;
                        nodeToProcess = next)
                {
                    next = nodeToProcess.NextSibling;
                    nodeToProcess.ParentNode.RemoveChild(nodeToProcess);

                    if (nodeToProcess == title)
                    {
                        newTitleNode.AppendChild(nodeToProcess);
                    }
                    else
                    {
                        newContentNode.AppendChild(nodeToProcess);
                    }
                }
                
            }
        }

        #endregion

    } // end class XHtmlFunctions
}
