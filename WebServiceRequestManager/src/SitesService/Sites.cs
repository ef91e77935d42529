using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using System.Xml;
using System.Xml.Serialization;

namespace WebServiceRequestManager
{
    /// <summary>The SitesService web reference: its client and the types it exchanges.</summary>
    public static partial class SitesService
    {
        /// <summary>SOAP client of the Sites web service (_vti_bin/Sites.asmx); only the calls the tools make.</summary>
        [WebServiceBinding(Name = "SitesSoap", Namespace = Ns)]
        public class Sites : SoapHttpClientProtocol
        {
            internal const string Ns = "http://schemas.microsoft.com/sharepoint/soap/";

            [SoapDocumentMethod(Ns + "GetSiteTemplates", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
            public uint GetSiteTemplates(uint LCID, out Template[] TemplateList)
            {
                object[] results = Invoke("GetSiteTemplates", new object[] { LCID });
                TemplateList = (Template[])results[1];
                return (uint)results[0];
            }
        }
    }
}
