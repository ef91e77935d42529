using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using System.Xml;
using System.Xml.Serialization;

namespace WebServiceRequestManager
{
    /// <summary>The WebsService web reference: its client and the types it exchanges.</summary>
    public static partial class WebsService
    {
        /// <summary>SOAP client of the Webs web service (_vti_bin/Webs.asmx); only the calls the tools make.</summary>
        [WebServiceBinding(Name = "WebsSoap", Namespace = Ns)]
        public class Webs : SoapHttpClientProtocol
        {
            internal const string Ns = "http://schemas.microsoft.com/sharepoint/soap/";

            [SoapDocumentMethod(Ns + "GetListTemplates", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
            public XmlNode GetListTemplates()
            {
                return (XmlNode)Invoke("GetListTemplates", new object[0])[0];
            }

            [SoapDocumentMethod(Ns + "GetWebCollection", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
            public XmlNode GetWebCollection()
            {
                return (XmlNode)Invoke("GetWebCollection", new object[0])[0];
            }

            [SoapDocumentMethod(Ns + "GetContentTypes", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
            public XmlNode GetContentTypes()
            {
                return (XmlNode)Invoke("GetContentTypes", new object[0])[0];
            }

            [SoapDocumentMethod(Ns + "WebUrlFromPageUrl", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
            public string WebUrlFromPageUrl(string pageUrl)
            {
                return (string)Invoke("WebUrlFromPageUrl", new object[] { pageUrl })[0];
            }
        }
    }
}
