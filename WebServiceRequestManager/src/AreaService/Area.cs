using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using System.Xml;
using System.Xml.Serialization;

namespace WebServiceRequestManager
{
    /// <summary>The AreaService web reference: its client and the types it exchanges.</summary>
    public static partial class AreaService
    {
        /// <summary>SOAP client of the Area web service (_vti_bin/Area.asmx); only the calls the tools make.</summary>
        [WebServiceBinding(Name = "AreaSoap", Namespace = Ns)]
        public class Area : SoapHttpClientProtocol
        {
            internal const string Ns = "http://microsoft.com/webservices/SharePointPortalServer/WebQueryService";

            [SoapDocumentMethod(Ns + "GetSubAreas", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
            public System.Guid[] GetSubAreas(System.Guid ParentID)
            {
                return (System.Guid[])Invoke("GetSubAreas", new object[] { ParentID })[0];
            }
        }
    }
}
