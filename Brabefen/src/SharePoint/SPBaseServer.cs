using System.Xml;
using Brabefen.SharePoint.Adapters;
using Brabefen.SharePoint.Taxonomy;

namespace Brabefen.SharePoint
{
    /// <summary>A connection to a whole SharePoint server (or its database) rather than to one site.</summary>
    public abstract class SPBaseServer : SPConnection
    {
        private SPTermStoreCollection m_termStores;

        protected SPBaseServer(SharePointAdapter adapter) : base(adapter)
        {
        }

        protected SPBaseServer(XmlNode connectionXml) : base(connectionXml)
        {
        }

        public SPTermStoreCollection TermStores
        {
            get { return m_termStores ?? (m_termStores = new SPTermStoreCollection(this)); }
        }
    }
}
