using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Brabefen.Explorer;
using Brabefen.SharePoint.Adapters;

namespace Brabefen.SharePoint
{
    /// <summary>A SharePoint site, read through its adapter.</summary>
    public partial class SPWeb : SPConnection
    {
        private XmlNode m_webXml;
        private SPListCollection m_lists;

        public SPWeb(SharePointAdapter adapter) : base(adapter)
        {
        }

        public SPWeb(XmlNode connectionXml) : base(connectionXml)
        {
        }

        private XmlNode WebXml
        {
            get
            {
                if (m_webXml == null)
                {
                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml(Adapter.Reader.GetWeb(false));
                    m_webXml = doc.DocumentElement;
                }
                return m_webXml;
            }
        }

        public override string Name
        {
            get { return base.Name ?? WebXml.GetAttributeValue("Title"); }
            set { base.Name = value; }
        }

        /// <summary>Whether the StoragePoint add-on is installed on the site.</summary>
        public bool StoragePointPresent
        {
            get { return WebXml.GetAttributeValue("StoragePointPresent") == "True"; }
        }

        public SPListCollection Lists
        {
            get { return m_lists ?? (m_lists = new SPListCollection(this)); }
        }

        public SPUserCollection SiteUsers
        {
            get { return new SPUserCollection(Adapter.Reader.GetSiteUsers()); }
        }

        public override IEnumerable<Node> Children
        {
            get { return Lists.Cast<Node>(); }
        }

        public override void ReleaseChildren()
        {
            m_lists = null;
            m_webXml = null;
            ReleaseMetadata();
        }
    }

    internal static class XmlAttributeReader
    {
        public static string GetAttributeValue(this XmlNode node, string name)
        {
            XmlAttribute attribute = node.Attributes[name];
            return attribute == null ? null : attribute.Value;
        }
    }
}
