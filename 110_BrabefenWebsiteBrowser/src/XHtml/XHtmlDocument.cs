/*
 * Renders an XmlDocument into three parallel texts: plain XML markup, RTF with coloured markup,
 * and the same RTF with highlight markers around nodes matched by an XPath. ScanDocument rebuilds
 * all three from scratch by calling Scan recursively, which appends to the builders and records
 * each node's start and end offsets into the plain text in a parallel XmlNodeWrapper tree. Those
 * offsets let GetSelectionRange turn a node into a text span, and let GetXmlNode turn a span back
 * into the deepest node enclosing it. Setting MatchedNodes rescans so the highlighted RTF shows
 * the new matches, then raises its event and selects the first match.
 */
using System.Windows.Forms;
using System.Collections;
using System.Text;
using System.Xml;
using Brabefen.Website.Browser.InternetExplorer;
using mshtml;

namespace Brabefen.Website.Browser.XHtml
{
	//--------------------------------------------------------------------
	public class XHtmlDocument
	//--------------------------------------------------------------------
	{
		//===========================
		//	Members
		//===========================
		
		public const string XHtmlIndentChar = "  ";

		/// <summary>
		/// Raised with the previous and the new XPath string, and only when the string actually
		/// changes.
		/// </summary>
		public delegate void HighlightedXPathChangedHandler(string sOld, string sNew);
		/// <summary>
		/// Handlers receive the previous list and the new one, which may be null.
		/// </summary>
		public delegate void MatchedNodesChangedHandler(XmlNodeList oldMatchedNodes, XmlNodeList highlightedNodes);
		public delegate void SelectionChangedHandler(XHtmlSelection selection);

		/// <summary>
		/// Maps each node visited by Scan, and each attribute, to the wrapper holding its
		/// plain-text span; rebuilt on every scan.
		/// </summary>
		private Hashtable m_xmlNodeHash;
		/// <summary>
		/// Empty wrapper that Scan fills in for the document element, making it the root of the
		/// span tree searched by GetXmlNode.
		/// </summary>
		private XmlNodeWrapper m_rootNodeWrapper;
		private StringBuilder m_xmlRtfTextBuilder;
		/// <summary>
		/// Plain text against which every SelectionStart and SelectionEnd offset is measured;
		/// unlike the RTF builders it carries no indentation.
		/// </summary>
		private StringBuilder m_xmlTextBuilder;
		/// <summary>
		/// Same content as the RTF builder, plus highlight start and end markers around matched
		/// nodes and attributes.
		/// </summary>
		private StringBuilder m_xmlRtfHighlightedTextBuilder;
		/// <summary>
		/// Used as a set: keys are the matched nodes and values are null, giving fast lookups
		/// during the scan.
		/// </summary>
		private Hashtable m_matchedNodesHash;
		/// <summary>
		/// Starts empty rather than null, so assigning an empty string at first counts as no
		/// change.
		/// </summary>
		private string m_sHighlightedXPath = string.Empty;

		private XmlNodeList m_matchedNodes;
		private XmlDocument m_xmlDoc;
		private XHtmlSelection m_selection;

		public event SelectionChangedHandler SelectionChanged;
		public event MatchedNodesChangedHandler MatchedNodesChanged;
		public event HighlightedXPathChangedHandler HighlightedXPathChanged;


		//===========================
		//	Constructor
		//===========================
		
		//--------------------------------------------------------------------
		public XHtmlDocument(XmlDocument xmlDoc)
		//--------------------------------------------------------------------
		{
			// The text properties are ready as soon as construction ends; in this class a rescan
			// happens again only when MatchedNodes is set to a non-null list.
			m_xmlDoc = xmlDoc;
			ScanDocument();
		}

		//===========================
		//	Public Properties
		//===========================
		
		//--------------------------------------------------------------------
		public string HighlightedXPath
		//--------------------------------------------------------------------
		{
			get
			{
				return m_sHighlightedXPath;
			}

			set
			{
				// Assigning the same string again raises no event.
				if (m_sHighlightedXPath == value)
					return;

				string sOld = m_sHighlightedXPath;
				m_sHighlightedXPath = value;

				if (HighlightedXPathChanged != null)
					HighlightedXPathChanged(sOld, m_sHighlightedXPath);
			}
		}

		//--------------------------------------------------------------------
		public XmlNodeList MatchedNodes
		//--------------------------------------------------------------------
		{
			get 
			{
				return m_matchedNodes;
			}

			set
			{
				// Reference comparison: the same list object is ignored, but a different list
				// object always rescans, even if it holds the same nodes.
				if (m_matchedNodes == value)
					return;

				XmlNodeList oldMatchedNodes = m_matchedNodes;

				m_matchedNodes = value;

				// Only a non-null list triggers a rescan; after setting null, the text properties
				// still hold what the last scan produced.
				if (m_matchedNodes != null)
					ScanDocument();

				// Raised after the rescan, so handlers that read XmlRtfHighlightedText already see
				// the new highlights.
				if (MatchedNodesChanged != null)
					MatchedNodesChanged(oldMatchedNodes, m_matchedNodes);
			
				if (m_matchedNodes != null && m_matchedNodes.Count > 0)
				{
					// Selecting the first match raises SelectionChanged after MatchedNodesChanged.
					Selection = new XHtmlSelection(this, m_matchedNodes[0], 0, "");
				}
			}
		}

		//--------------------------------------------------------------------
		public XmlDocument XmlDocument
		//--------------------------------------------------------------------
		{
			get 
			{
				return m_xmlDoc;
			}
		}

		//--------------------------------------------------------------------
		public string XmlText
		//--------------------------------------------------------------------
		{
			get 
			{
				// Offsets from GetSelectionRange and SelectedNodeRange index into this string.
				return m_xmlTextBuilder.ToString();
			}
		}

		//--------------------------------------------------------------------
		public string XmlRtfText
		//--------------------------------------------------------------------
		{
			get 
			{
				return m_xmlRtfTextBuilder.ToString();
			}
		}

		//--------------------------------------------------------------------
		public string XmlRtfHighlightedText
		//--------------------------------------------------------------------
		{
			get 
			{
				// Differs from XmlRtfText only by the highlight markers.
				return m_xmlRtfHighlightedTextBuilder.ToString();
			}
		}

		//--------------------------------------------------------------------
		public XHtmlSelectionRange SelectedNodeRange
		//--------------------------------------------------------------------
		{
			get
			{
				if (Selection == null)
					return null;

				// Uses as, so a node that was not scanned yields null instead of throwing.
				XmlNodeWrapper nodeWrapper = m_xmlNodeHash[Selection.XmlNode] as XmlNodeWrapper;
				if (nodeWrapper != null)
					return new XHtmlSelectionRange(nodeWrapper.SelectionStart, nodeWrapper.SelectionEnd);

				return null;
			}
		}

		//--------------------------------------------------------------------
		public XHtmlSelection Selection
		//--------------------------------------------------------------------
		{
			get
			{
				return m_selection;
			}

			set
			{
				// No equality check: every assignment, including null or the current selection,
				// raises SelectionChanged.
				m_selection = value;

				if (SelectionChanged != null)
					SelectionChanged(m_selection);
			}
		}

		
		//===========================
		//	Public Methods
		//===========================

		//--------------------------------------------------------------------
		public void HighlightNodes(string sXPath)
		//--------------------------------------------------------------------
		{
			// The XPath is stored, and its event raised, before the query runs, so an invalid
			// expression makes SelectNodes throw with HighlightedXPath already updated; an empty
			// XPath keeps the current matches.
			HighlightedXPath = sXPath;
			if (!string.IsNullOrEmpty(sXPath))
				MatchedNodes = XmlDocument.SelectNodes(sXPath);
		}

		//--------------------------------------------------------------------
		public void ClearHighlightedNodes()
		//--------------------------------------------------------------------
		{
			// Clears the XPath first and then the matches, so HighlightedXPathChanged comes before
			// MatchedNodesChanged when both values change.
			HighlightedXPath = "";
			MatchedNodes = null;
		}

		//--------------------------------------------------------------------
		public XHtmlSelectionRange GetSelectionRange(XmlNode node)
		//--------------------------------------------------------------------
		{
			if (node == null)
				return null;

			// Precondition: node must be in the last scan's map; otherwise the cast yields null
			// and the next line throws.
			XmlNodeWrapper nodeWrapper = (XmlNodeWrapper)m_xmlNodeHash[node];
			
			return new XHtmlSelectionRange(nodeWrapper.SelectionStart, nodeWrapper.SelectionEnd);
		}

		//--------------------------------------------------------------------
		public XmlNode GetXmlNode(XHtmlSelectionRange range)
		//--------------------------------------------------------------------
		{
			// Example: for <a x="1">hi</a> the plain text is that markup plus a newline. The
			// element spans 0 to 15, the attribute 3 to 8 and the text 9 to 11, with exclusive
			// ends. So the range 9..11 returns the text node and 3..8 returns the attribute.
			return GetXmlNodeHelper(range, m_rootNodeWrapper);
		}

		//--------------------------------------------------------------------
		private XmlNode GetXmlNodeHelper(XHtmlSelectionRange range, XmlNodeWrapper nodeWrapper)
		//--------------------------------------------------------------------
		{
			// A range that is not fully inside this wrapper's span rules out its whole subtree.
			if (range.Start < nodeWrapper.SelectionStart || range.End > nodeWrapper.SelectionEnd)
				return null;

			// Children are tried first, attributes before child nodes in the order Scan appended
			// them, so the deepest enclosing node wins and the first matching sibling is taken.
			for(XmlNodeWrapper childWrapper = nodeWrapper.FirstChild; childWrapper != null; childWrapper = childWrapper.NextSibling)
			{
				XmlNode childNode = GetXmlNodeHelper(range, childWrapper);
				if (childNode != null)
					return childNode;
			}

			// No child encloses the range, so this node is the innermost one that does.
			return nodeWrapper.XmlNode;
		}

		//--------------------------------------------------------------------
		public void MakeSelection(XmlNode node)
		//--------------------------------------------------------------------
		{
			Selection = new XHtmlSelection(this, node);
		}

		//--------------------------------------------------------------------
		public void MakeSelection(IHTMLDOMNode node)
		//--------------------------------------------------------------------
		{
			// The path string built for the HTML DOM node is evaluated as XPath on this document;
			// if nothing matches, the selection is still created with a null node argument.
			string nodePath = XmlNodeMethods.GetNodePath(node);

			XmlNode xmlNode = this.XmlDocument.SelectSingleNode(nodePath);			
			Selection = new XHtmlSelection(this, xmlNode);
		}

		//--------------------------------------------------------------------
		public void ClearSelection()
		//--------------------------------------------------------------------
		{
			// Raises SelectionChanged with null.
			Selection = null;
		}
		

		//===========================
		//	Private Methods
		//===========================
		
		//--------------------------------------------------------------------
		private void ScanDocument()
		//--------------------------------------------------------------------
		{
			// New builders and tables are made on every call, so the offsets and wrappers from an
			// earlier scan are discarded; the capacity is only a starting size.
			m_xmlRtfHighlightedTextBuilder	= new StringBuilder(16384);
			m_xmlRtfTextBuilder		= new StringBuilder(16384);
			m_xmlTextBuilder		= new StringBuilder(16384);

			m_rootNodeWrapper		= new XmlNodeWrapper();
			m_xmlNodeHash			= new Hashtable();
			m_matchedNodesHash		= new Hashtable();

			// build hash table of matched nodes
			if (m_matchedNodes != null)
			{
				for (int i = 0; i < m_matchedNodes.Count; i++)
				{
					// Hashtable.Add throws on a duplicate key, so the list must not hold the same
					// node twice.
					m_matchedNodesHash.Add(m_matchedNodes[i], null);
				}	
			}

			// Both RTF outputs get the same header and footer around the body.
			m_xmlRtfTextBuilder.Append(XmlRichText.Header); 
			m_xmlRtfHighlightedTextBuilder.Append(XmlRichText.Header); 

			// A document without a root element produces only the header and footer, and the root
			// wrapper keeps no node.
			if (m_xmlDoc.DocumentElement != null)
				Scan(m_xmlDoc.DocumentElement, m_rootNodeWrapper, 0);
		
			m_xmlRtfTextBuilder.Append(XmlRichText.Footer);
			m_xmlRtfHighlightedTextBuilder.Append(XmlRichText.Footer);
		}

		private void Scan(XmlNode node, XmlNodeWrapper nodeWrapper, int iIndent)
		{
			// Indentation exists only in the RTF outputs; the plain text gets none, so offsets do
			// not depend on nesting depth.
			string sIndent = XmlRichText.StartPara(iIndent);

			// Add throws if a node is scanned twice; each node is reached once, through its
			// parent's child loop.
			m_xmlNodeHash.Add(node, nodeWrapper);

			// indent nodes and set start index
			nodeWrapper.SelectionStart	= m_xmlTextBuilder.Length;
			// The start offset recorded above is the position of the node's first character. Node
			// types other than text, CDATA, comment and element append nothing and leave
			// SelectionEnd at 0.
			nodeWrapper.XmlNode			= node;
			
			// set matched node starting tag
			bool bIsMatched = m_matchedNodesHash.ContainsKey(node);
			// Markers go only into the highlighted RTF, so matches do not change the plain-text
			// offsets or the other RTF.
			if (bIsMatched) 
				m_xmlRtfHighlightedTextBuilder.Append(XmlRichText.StartHighlight);

			// text nodes
			if (node.NodeType == XmlNodeType.CDATA || node.NodeType == XmlNodeType.Text || node.NodeType == XmlNodeType.Comment)
			{
				// Text and CDATA end with a newline only when they have siblings, so a lone child
				// stays inline, as in <a>hi</a>; comments never get one here.
				bool bNewLine = node.NodeType != XmlNodeType.Comment && (node.NextSibling != null || node.PreviousSibling != null);
				bool bIsCData = node.NodeType == XmlNodeType.CDATA;
				bool bIsComment = node.NodeType == XmlNodeType.Comment;

				// update plain text
				m_xmlTextBuilder.Append(bIsCData ? "<![CDATA[" : "");
				m_xmlTextBuilder.Append(bIsComment ? "<!--" : "");
				// The span covers the escaped text plus any CDATA or comment delimiters, not the
				// raw value.
				m_xmlTextBuilder.Append(XmlRichText.EscapeText(node.Value));
				m_xmlTextBuilder.Append(bIsComment ? "-->" : "");
				m_xmlTextBuilder.Append(bIsCData ? "]]>" : "");
				m_xmlTextBuilder.Append(bNewLine ? "\n" : "");

				// update rich text
				StringBuilder sbRichText = new StringBuilder(256);
				// The rich text is built once and then appended to both RTF builders.
				sbRichText.Append(bNewLine ? sIndent : "");
				sbRichText.Append(bIsCData ? XmlRichText.Blue + "<![CDATA[" : "");
				sbRichText.Append(bIsComment ? XmlRichText.Blue + "<!--" : "");
				sbRichText.Append(!bIsComment ? XmlRichText.StartBold : "");
				sbRichText.Append(bIsComment ? XmlRichText.Grey : XmlRichText.DarkGrey);
				sbRichText.Append(XmlRichText.EscapeRtf(node.Value));
				sbRichText.Append(!bIsComment ? XmlRichText.EndBold : "");
				sbRichText.Append(bIsComment ? XmlRichText.Blue + "-->" : "");
				sbRichText.Append(bIsCData ? XmlRichText.Blue + "]]>" : "");
				sbRichText.Append(bNewLine ? XmlRichText.EndPara : "");

				m_xmlRtfTextBuilder.Append(sbRichText.ToString());
				m_xmlRtfHighlightedTextBuilder.Append(sbRichText.ToString());

				// Ends are exclusive: leaving out the newline puts the end just past the last
				// visible character.
				nodeWrapper.SelectionEnd = m_xmlTextBuilder.Length - (bNewLine ? 1 : 0);
			}
			// element nodes
			else if (node.NodeType == XmlNodeType.Element)
			{
				// The opening tag is followed by a line break unless the only child is a single
				// text or CDATA node, so <a>hi</a> stays on one line while <a><b></b></a> breaks.
				bool bHasNewLine = node.HasChildNodes && ((node.FirstChild.NodeType != XmlNodeType.CDATA && node.FirstChild.NodeType != XmlNodeType.Text) || node.FirstChild.NextSibling != null);

				// plain text
				m_xmlTextBuilder.Append("<" + node.Name);
				// Attribute spans are recorded while the plain text is written, and their wrappers
				// become the element's first children, ahead of child nodes.
				AddAttributes(node, nodeWrapper);
				m_xmlTextBuilder.Append(">" + (bHasNewLine ? "\n" : ""));

				// rtf text
				string sRtf = 
						sIndent +
						XmlRichText.Blue +
						"<" + 
						XmlRichText.Brown + node.Name;

				m_xmlRtfTextBuilder.Append(sRtf);
				m_xmlRtfHighlightedTextBuilder.Append(sRtf);

				// Attributes are rendered again for RTF in a separate pass over the same
				// collection, in the same order.
				AddAttributesRtf(node);

				sRtf =	XmlRichText.Blue +
						">" + 
						(bHasNewLine ? XmlRichText.EndPara : "");

				m_xmlRtfTextBuilder.Append(sRtf);
				m_xmlRtfHighlightedTextBuilder.Append(sRtf);

				for (XmlNode childNode = node.FirstChild; childNode != null; childNode = childNode.NextSibling)
				{
					// Each child is linked into the wrapper tree before the recursion, so wrapper
					// order follows document order.
					XmlNodeWrapper childWrapper = new XmlNodeWrapper();

					nodeWrapper.AppendChild(childWrapper);
			
					Scan(childNode, childWrapper, iIndent + 1);
				}
		
				// plain text
				m_xmlTextBuilder.Append("</" + node.Name + ">\n");

				// rtf text
				sRtf =	(bHasNewLine ? sIndent : "") +
						XmlRichText.Blue +
						"</" + 
						XmlRichText.Brown + node.Name + XmlRichText.Blue + ">" +
						XmlRichText.EndPara;

				// The closing tag always ends its RTF paragraph, and it is indented only when the
				// opening tag broke the line.
				m_xmlRtfTextBuilder.Append(sRtf);
				m_xmlRtfHighlightedTextBuilder.Append(sRtf);

				// Every closing tag is followed by a newline in the plain text, so Length - 1 is
				// the exclusive end just past the '>'.
				nodeWrapper.SelectionEnd = m_xmlTextBuilder.Length - 1;
			}
			
			// set matched node ending tag
			if (bIsMatched) 
				m_xmlRtfHighlightedTextBuilder.Append(XmlRichText.EndHighlight);
		}

		//--------------------------------------------------------------------
		private void AddAttributes(XmlNode node, XmlNodeWrapper nodeWrapper)
		//--------------------------------------------------------------------
		{
			// Called only for elements; for most other node types Attributes is null.
			for(int i = 0; i < node.Attributes.Count; i++)
			{
				m_xmlTextBuilder.Append(" ");

				XmlNode attribute = node.Attributes[i];
				string sAttribute = node.Attributes[i].Name + "=\"" + XmlRichText.EscapeText(node.Attributes[i].Value) + "\"";
				
				// create attribute node wrapper
				XmlNodeWrapper attributeWrapper = new XmlNodeWrapper();

				// Attributes share the map with other nodes, so GetSelectionRange and
				// SelectedNodeRange also work for attribute nodes.
				m_xmlNodeHash.Add(attribute, attributeWrapper);

				// The start follows the separating space and the end is exclusive: x="1" starting
				// at 3 ends at 8.
				attributeWrapper.SelectionStart = m_xmlTextBuilder.Length;
				attributeWrapper.SelectionEnd = m_xmlTextBuilder.Length + sAttribute.Length;
				attributeWrapper.XmlNode = attribute;
			
				// add attribute node wrapper to parent
				nodeWrapper.AppendChild(attributeWrapper);

				// The text is appended only after both offsets are computed, so the offsets match
				// the text actually written.
				m_xmlTextBuilder.Append(sAttribute);
			}
		}

		//--------------------------------------------------------------------
		private void AddAttributesRtf(XmlNode node)
		//--------------------------------------------------------------------
		{
			for(int i = 0; i < node.Attributes.Count; i++)
			{
				m_xmlRtfTextBuilder.Append(" ");
				m_xmlRtfHighlightedTextBuilder.Append(" ");

				XmlAttribute attr = node.Attributes[i];

				// set matched attribute starting tag
				bool bIsMatched = m_matchedNodesHash.ContainsKey(attr);
				if (bIsMatched)
					m_xmlRtfHighlightedTextBuilder.Append(XmlRichText.StartHighlight);
				
				string sRtf	=	XmlRichText.Brown + 
								attr.Name +
								XmlRichText.Blue +
								"=\"" + 
								XmlRichText.Grey +
								XmlRichText.EscapeRtf(attr.Value) +
								XmlRichText.Blue +
								"\"";

				m_xmlRtfTextBuilder.Append(sRtf);
				m_xmlRtfHighlightedTextBuilder.Append(sRtf);
				
				// set matched attribute ending tag
				if (bIsMatched) 
					m_xmlRtfHighlightedTextBuilder.Append(XmlRichText.EndHighlight);
			}
		}



		//===========================
		//	Class XmlNodeWrapper
		//===========================
		
		//--------------------------------------------------------------------
		private class XmlNodeWrapper
		//--------------------------------------------------------------------
		{
			/// <summary>
			/// Offset into the plain text; SelectionEnd below is exclusive.
			/// </summary>
			public int SelectionStart;
			public int SelectionEnd;
			public XmlNode XmlNode;
			/// <summary>
			/// Children form a singly linked list through NextSibling; for an element, attribute
			/// wrappers come first, then child nodes.
			/// </summary>
			public XmlNodeWrapper FirstChild;
			public XmlNodeWrapper NextSibling;

			//--------------------------------------------------------------------
			public void AppendChild(XmlNodeWrapper nodeWrapper)
			//--------------------------------------------------------------------
			{
				// Each call walks the whole sibling chain, so appending n children costs on the
				// order of n squared steps.
				if (FirstChild == null)
				{
					FirstChild = nodeWrapper;
					return;
				}

				XmlNodeWrapper currentChild = FirstChild;
				
				while (currentChild.NextSibling != null)
					currentChild = currentChild.NextSibling;
				
				currentChild.NextSibling = nodeWrapper;
			}

			//--------------------------------------------------------------------
			public void DebugPrint()
			//--------------------------------------------------------------------
			{
				// Starts the walk at depth zero.
				DebugPrint(0);
			}

			//--------------------------------------------------------------------
			public void DebugPrint(int iIndent)
			//--------------------------------------------------------------------
			{
				StringBuilder sIndent = new StringBuilder(16);

				for(int i = 0; i < iIndent; i++)
					sIndent.Append(XHtmlDocument.XHtmlIndentChar);

				string sIndentStr = sIndent.ToString();

				// Visits each child wrapper one level deeper.
				for(XmlNodeWrapper childWrapper = FirstChild; childWrapper != null; childWrapper = childWrapper.NextSibling)
				{
					childWrapper.DebugPrint(iIndent + 1);
				}
			}
		}
	}
}
