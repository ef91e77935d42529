using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using System.Xml;
using System.Xml.Serialization;

namespace WebServiceRequestManager
{
    /// <summary>The DwsService web reference: its client and the types it exchanges.</summary>
    public static partial class DwsService
    {
        /// <summary>SOAP client of the Dws web service (_vti_bin/Dws.asmx); only the calls the tools make.</summary>
        [WebServiceBinding(Name = "DwsSoap", Namespace = Ns)]
        public class Dws : SoapHttpClientProtocol
        {
            internal const string Ns = "http://schemas.microsoft.com/sharepoint/soap/dws/";

            [SoapDocumentMethod(Ns + "CreateFolder", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
            public string CreateFolder(string url)
            {
                return (string)Invoke("CreateFolder", new object[] { url })[0];
            }

            [SoapDocumentMethod(Ns + "DeleteFolder", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
            public string DeleteFolder(string url)
            {
                return (string)Invoke("DeleteFolder", new object[] { url })[0];
            }
        }
    }
}
