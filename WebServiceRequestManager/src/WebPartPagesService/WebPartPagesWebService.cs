using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using System.Xml;
using System.Xml.Serialization;

namespace WebServiceRequestManager
{
    /// <summary>The WebPartPagesService web reference: its client and the types it exchanges.</summary>
    public static partial class WebPartPagesService
    {
        /// <summary>SOAP client of the WebPartPagesWebService web service (_vti_bin/WebPartPagesWebService.asmx); only the calls the tools make.</summary>
        [WebServiceBinding(Name = "WebPartPagesWebServiceSoap", Namespace = Ns)]
        public class WebPartPagesWebService : SoapHttpClientProtocol
        {
            internal const string Ns = "http://microsoft.com/sharepoint/webpartpages";

            [SoapDocumentMethod(Ns + "GetWebPartProperties", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
            public XmlNode GetWebPartProperties(string pageUrl, Storage storage)
            {
                return (XmlNode)Invoke("GetWebPartProperties", new object[] { pageUrl, storage })[0];
            }

            [SoapDocumentMethod(Ns + "GetWebPartProperties2", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
            public XmlNode GetWebPartProperties2(string pageUrl, Storage storage, SPWebServiceBehavior behavior)
            {
                return (XmlNode)Invoke("GetWebPartProperties2", new object[] { pageUrl, storage, behavior })[0];
            }

            [SoapDocumentMethod(Ns + "GetWebPartPageDocument", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
            public string GetWebPartPageDocument(string documentName)
            {
                return (string)Invoke("GetWebPartPageDocument", new object[] { documentName })[0];
            }

            [SoapDocumentMethod(Ns + "GetWebPartPage", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
            public string GetWebPartPage(string documentName, SPWebServiceBehavior behavior)
            {
                return (string)Invoke("GetWebPartPage", new object[] { documentName, behavior })[0];
            }
        }
    }
}
