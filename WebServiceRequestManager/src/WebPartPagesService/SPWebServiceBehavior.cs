using System.Xml.Serialization;

namespace WebServiceRequestManager
{
    /// <summary>The WebPartPagesService web reference: its client and the types it exchanges.</summary>
    public static partial class WebPartPagesService
    {
        /// <summary>The web-part schema version a call answers in.</summary>
        [XmlType(Namespace = WebPartPagesWebService.Ns)]
        public enum SPWebServiceBehavior
        {
            Version2,
            Version3
        }
    }
}
