using System.Xml;

namespace Brabefen.SharePoint.Adapters
{
    public static class RPCUtil
    {
        /// <summary>The text of a SOAP fault's detail: its errorstring when it has one, else the detail's XML.</summary>
        public static string GetSoapError(XmlNode detail)
        {
            if (detail == null)
                return string.Empty;
            foreach (XmlNode node in detail.SelectNodes("descendant::*"))
            {
                if (node.LocalName == "errorstring")
                    return node.InnerText;
            }
            return detail.OuterXml;
        }
    }
}
