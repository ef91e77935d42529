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
    }
}
