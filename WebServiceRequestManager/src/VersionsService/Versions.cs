using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using System.Xml;
using System.Xml.Serialization;

namespace WebServiceRequestManager
{
    /// <summary>The VersionsService web reference: its client and the types it exchanges.</summary>
    public static partial class VersionsService
    {
        /// <summary>SOAP client of the Versions web service (_vti_bin/Versions.asmx); only the calls the tools make.</summary>
        [WebServiceBinding(Name = "VersionsSoap", Namespace = Ns)]
        public class Versions : SoapHttpClientProtocol
        {
            internal const string Ns = "http://schemas.microsoft.com/sharepoint/soap/";

            [SoapDocumentMethod(Ns + "GetVersions", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
            public XmlNode GetVersions(string fileName)
            {
                return (XmlNode)Invoke("GetVersions", new object[] { fileName })[0];
            }
        }
    }
}
