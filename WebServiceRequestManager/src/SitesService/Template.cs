using System.Xml.Serialization;

namespace WebServiceRequestManager
{
    /// <summary>The SitesService web reference: its client and the types it exchanges.</summary>
    public static partial class SitesService
    {
        /// <summary>A site template as Sites.GetSiteTemplates returns it.</summary>
        [XmlType(Namespace = Sites.Ns)]
        public class Template
        {
            [XmlAttribute] public int ID;
            [XmlAttribute] public string Title;
            [XmlAttribute] public string Name;
            [XmlAttribute] public bool IsCustom;
        }
    }
}
