using System;
using System.IO;
using System.Linq;
using System.Xml;
using Brabefen.Data;
using Brabefen.Explorer;
using Brabefen.SharePoint;
using Brabefen.SharePoint.Taxonomy;
using Brabefen.Utilities;

namespace Brabefen.UI.Metabase.DataTypes
{
    /// <summary>A term set that taxonomy values refer to: the connection XML of its store's site or server and the store and set IDs.</summary>
    internal class SPTermSetConnection : SharePointResourceConnection<SPTermSet>, IXmlable
    {
        private const string TERM_SET_CONNECTION = "TermSetConnection";
        private const string TERM_STORE_ID = "TermStoreId";
        private const string TERM_SET_ID = "TermSetId";

        private string m_sConnectionXml;
        private Guid m_termStoreId;
        private Guid m_termSetId;
        private SPTermSet m_termSet;

        public SPTermSetConnection(XmlNode nodeConnection)
        {
            if (nodeConnection == null)
                throw new ArgumentNullException("nodeConnection");
            FromXML(nodeConnection);
        }

        public SPTermSetConnection(SPTermSet termSet)
        {
            if (termSet == null)
                throw new ArgumentNullException("termSet");
            m_termSet = termSet;
            m_termSetId = termSet.Id;
            m_termStoreId = termSet.TermStore.Id;
            m_sConnectionXml = termSet.TermStore.Connection.ConnectionString;
        }

        public Guid TermSetID
        {
            get { return m_termSetId; }
        }

        public SPTermSet TermSet
        {
            get { return m_termSet; }
        }

        /// <summary>Finds the term set through an open connection of the same XML, else through a new one, and reads its terms.</summary>
        protected override void FetchData()
        {
            try
            {
                if (m_termSet == null)
                {
                    if (String.IsNullOrEmpty(m_sConnectionXml))
                        throw new Exception("Connection XML could not be loaded.");
                    SPConnection connection = Settings.ActiveConnections.OfType<SPConnection>().FirstOrDefault(c => c.ConnectionString == m_sConnectionXml)
                        ?? (SPConnection)ExplorerNode.CreateNode(XmlUtility.StringToXmlNode(m_sConnectionXml));
                    if (connection.Status != Brabefen.Explorer.ConnectionStatus.Connected)
                        throw new SharePointResourceUnavailableException("Unable to connect to " + connection.Url + ".");
                    SPTermStoreCollection stores = connection is SPWeb ? ((SPWeb)connection).TermStores : ((SPBaseServer)connection).TermStores;
                    SPTermStore store = stores.FirstOrDefault(s => s.Id == m_termStoreId);
                    m_termSet = store == null ? null : store.Groups.SelectMany(g => g.TermSets).FirstOrDefault(s => s.Id == m_termSetId);
                    if (m_termSet == null)
                        throw new SharePointResourceUnavailableException("Term set could not be found.");
                }
                m_termSet.GetAllTerms();
                ConnectionStatus = SharePointResourceConnectionStatus.Valid;
            }
            catch (Exception)
            {
                ConnectionStatus = SharePointResourceConnectionStatus.Invalid;
            }
            FireResourceLoaded();
        }

        public string ToXML()
        {
            StringWriter text = new StringWriter();
            using (XmlTextWriter writer = new XmlTextWriter(text))
                ToXML(writer);
            return text.ToString();
        }

        public void ToXML(XmlWriter xmlWriter)
        {
            xmlWriter.WriteStartElement(TERM_SET_CONNECTION);
            xmlWriter.WriteAttributeString(TERM_STORE_ID, m_termStoreId.ToString());
            xmlWriter.WriteAttributeString(TERM_SET_ID, m_termSetId.ToString());
            xmlWriter.WriteString(m_sConnectionXml);
            xmlWriter.WriteEndElement();
        }

        public void FromXML(XmlNode xmlNode)
        {
            m_sConnectionXml = xmlNode.InnerText;
            m_termStoreId = new Guid(xmlNode.GetAttributeValueAsString(TERM_STORE_ID));
            m_termSetId = new Guid(xmlNode.GetAttributeValueAsString(TERM_SET_ID));
        }
    }
}
