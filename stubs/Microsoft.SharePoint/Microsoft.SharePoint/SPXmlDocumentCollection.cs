// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
using System.Collections;
using System.Collections.Generic;
using System.Xml;

namespace Microsoft.SharePoint
{
    /// <summary>The XML documents of a content type, one per namespace of its root element; enumerates their XML.</summary>
    public class SPXmlDocumentCollection : IEnumerable
    {
        private readonly List<XmlDocument> m_documents = new List<XmlDocument>();

        public int Count { get { return m_documents.Count; } }

        /// <summary>The XML of the document whose root element has this namespace, or null.</summary>
        public string this[string namespaceURI]
        {
            get
            {
                XmlDocument doc = m_documents.Find(d => d.DocumentElement.NamespaceURI == namespaceURI);
                return doc == null ? null : doc.OuterXml;
            }
        }

        public string this[int index] { get { return m_documents[index].OuterXml; } }

        /// <summary>Adds the document; throws when one with the same namespace is there.</summary>
        public void Add(XmlDocument xmlDocument)
        {
            if (this[xmlDocument.DocumentElement.NamespaceURI] != null)
                throw new SPException("An XML document with namespace " + xmlDocument.DocumentElement.NamespaceURI + " already exists.");
            XmlDocument copy = new XmlDocument();
            copy.LoadXml(xmlDocument.OuterXml);
            m_documents.Add(copy);
        }

        public void Delete(string namespaceURI) { m_documents.RemoveAll(d => d.DocumentElement.NamespaceURI == namespaceURI); }

        public IEnumerator GetEnumerator()
        {
            foreach (XmlDocument doc in m_documents) yield return doc.OuterXml;
        }
    }
}
