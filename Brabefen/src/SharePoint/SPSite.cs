using System.Xml;
using Brabefen.SharePoint.Adapters;

namespace Brabefen.SharePoint
{
    /// <summary>A site collection, as the node of its top site.</summary>
    public class SPSite : SPWeb
    {
        public SPSite(SharePointAdapter adapter) : base(adapter)
        {
        }

        public SPSite(XmlNode connectionXml) : base(connectionXml)
        {
        }

        private string FullWebAttribute(string name)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(Adapter.Reader.GetWeb(true));
            return doc.DocumentElement.GetAttributeValue(name);
        }

        /// <summary>The top site's URL name.</summary>
        public string WebName
        {
            get { return FullWebAttribute("Name"); }
        }

        /// <summary>The top site's language (LCID).</summary>
        public int Language
        {
            get { int language; return int.TryParse(FullWebAttribute("Language"), out language) ? language : 0; }
        }

        /// <summary>The content database the site collection is stored in.</summary>
        public string DatabaseName
        {
            get { return FullWebAttribute("DatabaseName"); }
        }
    }
}
