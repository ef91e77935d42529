/*
 * Wraps one MSHTML document, and every embedded browser frame inside it, so that events from the
 * whole frame tree reach one set of subscribers. Setting Document drives everything: it drops the
 * cached wrapper and XHTML, unadvises the old event sink, rebuilds the sub-frame list (each child
 * built the same way, so nesting recurses), then advises the new document's event connection point
 * with this object as sink. The DispId-tagged On* methods raise matching events, and child events
 * are re-raised with the child as sender. XPath lookup, highlighting and selection go through a
 * lazily created HTMLDocWrapper, whose XHTML output is parsed once per document.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Brabefen.Website.Browser.XHtml;
using MLHtml;
using mshtml;
using System.Xml;
using System.Runtime.InteropServices.ComTypes;

namespace Brabefen.Website.Browser.InternetExplorer
{
	public class HTMLDocumentFrame
	{
		#region Instance Variables

		/// <summary>
		/// Cookie returned by Advise and handed back to Unadvise; only meaningful while
		/// m_connectionPoint is non-null.
		/// </summary>
		private int											m_connectionCookie					= 0;
		private IConnectionPoint							m_connectionPoint						= null;

		/// <summary>
		/// Created on first use by the HTMLDocWrapper property and released whenever Document is
		/// set, so it never refers to a replaced document.
		/// </summary>
		private MLHtml.HTMLDocWrapper						m_htmlDocumentWrapper				= null;
		private XHtmlDocument								m_xhtmlDocument						= null;

		private IHTMLDocument2								m_htmlDocument						= null;

		/// <summary>
		/// One frame per embedded browser found by AddSubFrames; rebuilt on every Document set.
		/// </summary>
		private HTMLDocumentFrameList						m_subFrames								= new HTMLDocumentFrameList();

		/// <summary>
		/// True from OnSelectionStart until OnMouseUp, or until a mouse move whose button value is
		/// not 1.
		/// </summary>
		private bool                                        m_bSelecting                        = false;

		/// <summary>
		/// Backing delegates for the event accessors below; invoked for this document's own events
		/// and for those forwarded from sub-frames.
		/// </summary>
		private HTMLEvent									m_readyStateChangeEvent				= null;
		private HTMLEvent									m_contextMenuEvent					= null;
		private HTMLEvent									m_mouseDownEvent					= null;
		private HTMLEvent									m_mouseUpEvent						= null;
		private HTMLEvent									m_selectionStartEvent				= null;
		private HTMLEvent									m_selectionChangeEvent				= null;
		private HTMLEvent									m_mouseMoveEvent					= null;

		#endregion

		#region Constructors

		public HTMLDocumentFrame()
		{
		}

		/// <summary>
		/// Going through the setter means construction already enumerates sub-frames and attaches
		/// the event sink.
		/// </summary>
		public HTMLDocumentFrame(IHTMLDocument2 document)
		{
			this.Document = document;
		}

		#endregion

		#region Properties

		private MLHtml.HTMLDocWrapper HTMLDocWrapper
		{
			get 
			{ 
				// Initialization binds to m_htmlDocument as it is at first access, so Document
				// must be set before any XPath, highlight or XHTML call.
				if(m_htmlDocumentWrapper == null)
				{
					m_htmlDocumentWrapper = new HTMLDocWrapperClass();
					m_htmlDocumentWrapper.Initialize(m_htmlDocument, "");
				}
				return m_htmlDocumentWrapper;
			}
		}

		public XHtmlDocument XHtmlDocument
		{
			get
			{
				if(m_xhtmlDocument == null)
				{
					// the xml returned from .XHTML contains illegal XML characters that need to be removed.
					string sCleanedXML = XHtmlUtilities.StripAsciiControls(this.HTMLDocWrapper.XHTML);

					XmlDocument document = new XmlDocument();
					// With no resolver, LoadXml does not fetch external resources such as a DTD
					// named by the XHTML. If parsing throws, the cache stays null and the next
					// access retries.
					document.XmlResolver = null;
					document.LoadXml(sCleanedXML);

					m_xhtmlDocument	= new XHtmlDocument(document);
				}
				return m_xhtmlDocument;
			}
		}

		/// <summary>
		/// allow the user to highlight the results of a query
		/// </summary>
		/// <param name="strXPath"></param>
		public void HighlightNodes(string strXPath)
		{
			this.HTMLDocWrapper.HighlightPath(strXPath);
		}

		/// <summary>
		/// clear any current selection made by MakeSelection method
		/// </summary>
		public void ClearSelection()
		{
			try
			{
				IHTMLSelectionObject selection = this.Document.selection;
				IHTMLTxtRange range = (IHTMLTxtRange)selection.createRange();

				range.collapse(true);
				range.select();

			}
			catch (Exception ex)
			{
			}
		}

		/// <summary>
		/// allow the user to select (and highlight) a section of the document
		/// </summary>
		/// <param name="strXPath">xpath pointing to a node in the document</param>
		public void MakeSelection(string strXPath)
		{
			try
			{
				IHTMLSelectionObject selection = this.Document.selection;
				IHTMLTxtRange range = (IHTMLTxtRange)selection.createRange();

				// A missing node returns early and leaves the current selection untouched.
				IHTMLDOMNode node = this.SelectSingleNode(strXPath);

				if (node == null)
                    return;

				IHTMLElement element;

				// nodeType 1 is an element; a text or other node is replaced by its parent because
				// moveToElementText needs an element.
				if (node.nodeType == 1)
					element = (IHTMLElement)node;
				else
					element = (IHTMLElement)node.parentNode;

				range.moveToElementText(element);
				range.select();
				range.scrollIntoView(true);
			}
			catch (Exception ex)
			{
				Debug.Write("Exception making HTML document selection: " + ex.Message);
			}
		}

		/// <summary>
		/// given a xpath, return a single node. this will be used when returning an node
		/// that is to be highlighted or selected.
		/// </summary>
		/// <returns></returns>
		public IHTMLDOMNode SelectSingleNode(string strXPath)
		{
			return (IHTMLDOMNode)this.HTMLDocWrapper.SelectSingleNode(strXPath);
		}


		public void ClearHighlightedNodes()
		{
			this.HTMLDocWrapper.ClearHighlightedNodes();
		}

		#endregion
	
		#region Properties

		public IHTMLDocument2 Document
		{
			get {return m_htmlDocument;} 
			set
			{
				// The wrapper and the XHTML cache both belong to the old document, so they are
				// dropped before the new one is stored.
				if(m_htmlDocumentWrapper != null)
				{
					XHtmlUtilities.ReleaseComObject(m_htmlDocumentWrapper);
					m_htmlDocumentWrapper = null;
				}

				if (m_xhtmlDocument != null)
				{
					m_xhtmlDocument = null;
				}

				// Must run before m_htmlDocument changes, while m_connectionPoint still belongs to
				// the old document.
				if(m_htmlDocument != null)
					DetachEvents();
			
				m_htmlDocument = value; 
				
				// Clearing sets each child's Document to null, which detaches its sink and clears
				// its own children in turn; setting null here leaves this frame with no children
				// and no sink.
				m_subFrames.Clear();
				if(m_htmlDocument != null)
					AddSubFrames();

				if(m_htmlDocument != null)
					AttachEvents();
			}
		}

		public HTMLDocumentFrameList SubFrames
		{
			get {return m_subFrames;}
		}


		/// <summary>
		/// property set by onSelectionStart
		/// </summary>
		public bool Selecting
		{
			get { return this.m_bSelecting; }
		}

		/// <summary>
		/// indicates whether the document has a valid selection
		/// </summary>
		public bool HasSelection
		{
			get 
			{
				IHTMLDocument2 document = this.Document;

				IHTMLTxtRange range = (IHTMLTxtRange)document.selection.createRange();

				// Compares the range's start with its own end; 0 means a collapsed, empty
				// selection. Throws if Document is null.
				return range.compareEndPoints("StartToEnd", range) != 0;
			}
		}

		/// <summary>
		/// returns a boolean indicating whether the select range overlaps the position
		/// of the element
		/// </summary>
		/// <param name="element"></param>
		/// <returns>true if the selection overlaps the element provided</returns>
		public bool SelectionOverlapsElement(IHTMLElement element)
		{
			IHTMLDocument2 document = this.Document;

			IHTMLTxtRange selectedRange = (IHTMLTxtRange)document.selection.createRange();
			// A duplicate can be moved onto the element without moving the user's selection.
			IHTMLTxtRange elementRange = (IHTMLTxtRange)selectedRange.duplicate();

			elementRange.moveToElementText(element);

			// True when the element's end is not before the selection's start and its start is not
			// after the selection's end; touching endpoints count. Example: element ends before
			// the selection begins, EndToStart gives -1, result false.
			return elementRange.compareEndPoints("EndToStart", selectedRange) != -1 &&
				elementRange.compareEndPoints("StartToEnd", selectedRange) != 1;

		}


		#endregion

		#region Methods

		private void AttachEvents()
		{
			//Webpage can have multiple framesets, this is used to attach events for all target frames
			try
			{
				// If the document is not a container, web is null and the call throws; the catch
				// logs it and this frame then raises no events.
				IConnectionPointContainer web = m_htmlDocument as IConnectionPointContainer;
				Guid eventsGuid = ExplorerGUIDs.IID_IHTMLDocumentEvents2;
				web.FindConnectionPoint(ref eventsGuid, out m_connectionPoint);
				m_connectionPoint.Advise(this, out m_connectionCookie);
			}
			catch (Exception ex)
			{
				//Exceptions are normal if no extra framesets need to be targeted
				Debug.Write("Exception attaching HTML document Events: " + ex.Message);
			}
		}
		private void DetachEvents()
		{
			try 
			{
				if(m_connectionPoint != null)
				{  
					// Nulling the connection point makes a repeated DetachEvents do nothing.
					m_connectionPoint.Unadvise(m_connectionCookie);
					m_connectionPoint = null;
				}
			}
			catch(Exception ex)
			{
				Debug.Write("Exception detaching HTML document Events: " + ex.Message);
			}
		
		}

		private void AddSubFrames()
		{
			try
			{
				// add subframes.. 
				Interop.IOleContainer container = m_htmlDocument as Interop.IOleContainer;
				Interop.IEnumUnknown e = null;
				// Enumerates the document's embedded objects; each one is fetched as an
				// IWebBrowser2.
				container.EnumObjects((int)tagOLECONTF.OLECONTF_EMBEDDINGS, ref e);
				SHDocVw.IWebBrowser2 subBrowser = null;
				IntPtr pFetched = new IntPtr(0);
				
				// Next returns 0 only when one object was fetched. A non-browser embedding or a
				// non-HTML Document makes a cast throw, ending enumeration but keeping frames
				// already added.
				while(e!=null && e.Next(1, ref subBrowser, pFetched) == 0)
				{
					IHTMLDocument2 subDocument = (IHTMLDocument2)subBrowser.Document;
					// The child's constructor enumerates its own sub-frames, so the whole nested
					// tree is built here.
					HTMLDocumentFrame subFrame = new HTMLDocumentFrame(subDocument);
					subFrame.MouseDown += new HTMLEvent(On_subFrame_MouseDown);
					subFrame.MouseMove += new HTMLEvent(On_subFrame_MouseMove);
					subFrame.MouseUp += new HTMLEvent(On_subFrame_MouseUp);
					subFrame.ContextMenu += new HTMLEvent(On_subFrame_ContextMenu);
					subFrame.ReadyStateChange += new HTMLEvent(On_subFrame_ReadyStateChange);
					subFrame.SelectionChange += new HTMLEvent(On_subFrame_SelectionChange);
					subFrame.SelectionStart += new HTMLEvent(On_subFrame_SelectionStart);

					this.m_subFrames.Add(subFrame);

					// pFetched stays a null pointer, so Next is not asked to report how many
					// objects it fetched.
					pFetched = new IntPtr(0);
				}
			}
			catch(Exception ex)
			{
				Debug.Write("Exception initializing HTML document: " + ex.Message);
			}
		}


		[DispId(-609)]
		public void OnReadyStateChange(IHTMLEventObj eventArgs)
		{
			if(m_readyStateChangeEvent != null)
				m_readyStateChangeEvent(this, eventArgs);
		}
		public event HTMLEvent ReadyStateChange
		{
			add {m_readyStateChangeEvent += value;}
			remove {m_readyStateChangeEvent -= value;}
		}


		[DispId(1023)]
		public bool OnContextMenu(IHTMLEventObj eventArgs)
		{
			// Returns the last subscriber's result to MSHTML; with no subscribers or on an
			// exception it returns true.
			try
			{
				if(m_contextMenuEvent != null)
					return m_contextMenuEvent(this, eventArgs);
			}
			catch(Exception ex) {}

			return true;
		}
		public event HTMLEvent ContextMenu
		{
			add {m_contextMenuEvent += value;}
			remove {m_contextMenuEvent -= value;}
		}


		[DispId(-605)] 
		public void OnMouseDown(IHTMLEventObj eventArgs)
		{
			if(m_mouseDownEvent != null)
				m_mouseDownEvent(this, eventArgs);
		}
		public event HTMLEvent MouseDown
		{
			add {m_mouseDownEvent += value;}
			remove {m_mouseDownEvent -= value;}
		}


		[DispId(-607)]
		public void OnMouseUp(IHTMLEventObj eventArgs)
		{
			if(m_mouseUpEvent != null)
				m_mouseUpEvent(this, eventArgs);
            // Reset after the handlers run, so MouseUp subscribers still see Selecting as true.
            m_bSelecting = false;
		}
		public event HTMLEvent MouseUp
		{
			add {m_mouseUpEvent += value;}
			remove {m_mouseUpEvent -= value;}
		}


		[DispId(-2147418100)]
		public void OnSelectionStart(IHTMLEventObj eventArgs)
		{
			// Set before raising, so SelectionStart subscribers already see Selecting as true.
			this.m_bSelecting = true;
			if(m_selectionStartEvent != null)
				m_selectionStartEvent(this, eventArgs);
		}
		public event HTMLEvent SelectionStart
		{
			add {m_selectionStartEvent += value;}
			remove {m_selectionStartEvent -= value;}
		}


		[DispId(1037)]
		public void OnSelectionChange(IHTMLEventObj eventArgs)
		{
			if(m_selectionChangeEvent != null)
				m_selectionChangeEvent(this, eventArgs);
		}
		public event HTMLEvent SelectionChange
		{
			add {m_selectionChangeEvent += value;}
			remove {m_selectionChangeEvent -= value;}
		}


		[DispId(-606)]
		public void OnMouseMoved(IHTMLEventObj eventArgs)
		{
			if(m_mouseMoveEvent != null)
				m_mouseMoveEvent(this, eventArgs);

			// Button value 1 is the left button; a move with any other value ends the
			// drag-selection. Handlers run first and see the old flag.
			if (eventArgs.button != 1)
				m_bSelecting = false;
		}
		public event HTMLEvent MouseMove
		{
			add {m_mouseMoveEvent += value;}
			remove {m_mouseMoveEvent -= value;}
		}



		//sub frame events
		private bool On_subFrame_MouseDown(HTMLDocumentFrame sender, IHTMLEventObj e)				{if(m_mouseDownEvent != null) return m_mouseDownEvent(sender, e); return true;}
		/// <summary>
		/// These forwarders re-raise child events with the child as sender and return true when
		/// nobody subscribes; they leave this frame's m_bSelecting unchanged, since each child
		/// tracks its own.
		/// </summary>
		private bool On_subFrame_MouseMove(HTMLDocumentFrame sender, IHTMLEventObj e)				{if(m_mouseMoveEvent != null) return m_mouseMoveEvent(sender, e); return true;}
		private bool On_subFrame_MouseUp(HTMLDocumentFrame sender, IHTMLEventObj e)					{if(m_mouseUpEvent != null) return m_mouseUpEvent(sender, e); return true;}
		private bool On_subFrame_ContextMenu(HTMLDocumentFrame sender, IHTMLEventObj e)				{if(m_contextMenuEvent != null) return m_contextMenuEvent(sender, e); return true;}
		private bool On_subFrame_ReadyStateChange(HTMLDocumentFrame sender, IHTMLEventObj e)		{if(m_readyStateChangeEvent != null) return m_readyStateChangeEvent(sender, e); return true;}
		private bool On_subFrame_SelectionChange(HTMLDocumentFrame sender, IHTMLEventObj e)			{if(m_selectionChangeEvent != null) return m_selectionChangeEvent(sender, e); return true;}
		private bool On_subFrame_SelectionStart(HTMLDocumentFrame sender, IHTMLEventObj e)			{if(m_selectionStartEvent != null) return m_selectionStartEvent(sender, e); return true;}

		#endregion
	}

	/// <summary>
	/// Frame list whose Clear detaches every frame before removing it.
	/// </summary>
	public class HTMLDocumentFrameList : System.Collections.ArrayList
	{
		/// <summary>
		/// ok, this is totally weird...   Iterate through the whole list, and reset
		/// each item to null. Then call the base.Clear(), clearing the list.  if you
		/// don't do the first part, then a nullpointer exception occurs when trying to
		/// Release a COM object. the hosing part of that is that the exception is thrown, but it's
		/// NOT thrown in a frame where we are using the IDE.  This is why none of the
		/// fancy VS.NET options work when trying to catch the exception and see what's going on.
		/// </summary>
		public override void Clear()
		{
			foreach(HTMLDocumentFrame htmlFrame in this)
			{
				// Each frame's setter in turn clears that frame's own children, so the whole
				// subtree is detached.
				htmlFrame.Document = null;
			}

			base.Clear ();
		}
	}

	internal abstract class ExplorerGUIDs
	{
		protected ExplorerGUIDs()
		{
		}

		/// <summary>
		/// Interface id passed to FindConnectionPoint in AttachEvents to find the document event
		/// source.
		/// </summary>
		public static readonly Guid IID_IHTMLDocumentEvents2		= new Guid("3050F613-98B5-11CF-BB82-00AA00BDCE0B");
	}
}
