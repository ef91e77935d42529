using System.Xml.Serialization;

namespace WebServiceRequestManager
{
    /// <summary>The WebPartPagesService web reference: its client and the types it exchanges.</summary>
    public static partial class WebPartPagesService
    {
        /// <summary>Which web-part customisations a call returns.</summary>
        [XmlType(Namespace = WebPartPagesWebService.Ns)]
        public enum Storage
        {
            None,
            Personal,
            Shared,
            PersonalAndShared
        }
    }
}
