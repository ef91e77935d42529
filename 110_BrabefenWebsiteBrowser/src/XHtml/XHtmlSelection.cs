/*
 * Pairs a selected XmlNode with the text-view details of the selection (its length, text and line)
 * and with the owning XHtmlDocument. The character range is not stored: Range asks the document
 * for it from the node each time it is read. XHtmlSelectionRange holds a start, an end and their
 * difference.
 */
using System;
using System.Xml;

namespace Brabefen.Website.Browser.XHtml
{
    public class XHtmlSelectionRange
    {
        public int Start;
        public int End;
        public int Length;

        public XHtmlSelectionRange(int iStart, int iEnd)
        {
            Start = iStart;
            End = iEnd;
            // Length is derived once: a range built from 10 and 25 has Length 15, and later
            // changes to Start or End do not update it.
            Length = iEnd - iStart;
        }
    }

    public class XHtmlSelection
    {
        private XmlNode m_selectedNode;
        private int m_iSelectedLineNumber;
        private int m_iSelectionLength;
        private string m_sSelectedText;
        private XHtmlDocument m_parentDocument;

        public XHtmlSelection(XHtmlDocument parentDoc, XmlNode selectedNode, int iSelectionLength, string sSelectedText, int iSelectedLineNumber)
        {
            m_selectedNode = selectedNode;
            m_iSelectedLineNumber = iSelectedLineNumber;
            m_iSelectionLength = iSelectionLength;
            m_sSelectedText = sSelectedText;
            m_parentDocument = parentDoc;
        }

        /// <summary>
        /// LineNumber stays 0 with this constructor and the next one.
        /// </summary>
        public XHtmlSelection(XHtmlDocument parentDoc, XmlNode selectedNode, int iSelectionLength, string sSelectedText)
        {
            m_selectedNode = selectedNode;
            m_iSelectionLength = iSelectionLength;
            m_sSelectedText = sSelectedText;
            m_parentDocument = parentDoc;
        }

        public XHtmlSelection(XHtmlDocument parentDoc, XmlNode selectedNode)
        {
            m_parentDocument = parentDoc;
            m_selectedNode = selectedNode;
            // Range reads m_parentDocument and m_selectedNode, so both must be assigned before
            // this line; a null range gives length 0.
            m_iSelectionLength = Range == null ? 0 : Range.Length;
            m_sSelectedText = "";
        }

        public XmlNode XmlNode
        {
            get { return m_selectedNode; }
        }

        public int LineNumber
        {
            get { return m_iSelectedLineNumber; }
        }

        public int Length
        {
            get { return m_iSelectionLength; }
        }

        public string Text
        {
            get { return m_sSelectedText; }
        }

        public XHtmlDocument ParentDocument
        {
            get { return m_parentDocument; }
        }

        public XHtmlSelectionRange Range
        {
            get { return m_parentDocument.GetSelectionRange(m_selectedNode); }
        }

        public string Path
        {
            get
            {
                return XmlNodeMethods.GetNodePath(m_selectedNode);
            }
        }
    }
}
