using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Brabefen.SharePoint.Adapters;
using Brabefen.SharePoint.BCS;
using Brabefen.SharePoint.Taxonomy;

namespace Brabefen.SharePoint
{
    /// <summary>The site's columns, sub-sites, term stores and external content types.</summary>
    public partial class SPWeb
    {
        private SPFieldCollection m_availableColumns;
        private SPTermStoreCollection m_termStores;
        private SPExternalContentTypeCollection m_externalContentTypes;
        private List<SPWeb> m_subWebs;

        public string ID
        {
            get { return WebXml.GetAttributeValue("ID"); }
        }

        /// <summary>The site columns the site's lists can use.</summary>
        public SPFieldCollection AvailableColumns
        {
            get { return m_availableColumns ?? (m_availableColumns = new SPFieldCollection(Adapter.Reader.GetFields(null, true))); }
        }

        public SPTermStoreCollection TermStores
        {
            get { return m_termStores ?? (m_termStores = new SPTermStoreCollection(this)); }
        }

        public SPExternalContentTypeCollection ExternalContentTypes
        {
            get { return m_externalContentTypes ?? (m_externalContentTypes = new SPExternalContentTypeCollection(this)); }
        }

        public IList<SPWeb> SubWebs
        {
            get
            {
                if (m_subWebs == null)
                {
                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml(Adapter.Reader.GetSubWebs());
                    m_subWebs = doc.SelectNodes("//Web").Cast<XmlNode>().Select(w =>
                    {
                        SharePointAdapter adapter = Adapter.Clone();
                        adapter.Url = w.GetAttributeValue("Url");
                        return new SPWeb(adapter) { Parent = this };
                    }).ToList();
                }
                return m_subWebs;
            }
        }

        private void ReleaseMetadata()
        {
            m_availableColumns = null;
            m_termStores = null;
            m_externalContentTypes = null;
            m_subWebs = null;
            LastRefreshTimestamp = DateTime.Now;
        }
    }
}
