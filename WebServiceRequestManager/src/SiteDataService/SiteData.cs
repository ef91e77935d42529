using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using System.Xml;
using System.Xml.Serialization;

namespace WebServiceRequestManager
{
    /// <summary>The SiteDataService web reference: its client and the types it exchanges.</summary>
    public static partial class SiteDataService
    {
        /// <summary>SOAP client of the SiteData web service (_vti_bin/SiteData.asmx); only the calls the tools make.</summary>
        [WebServiceBinding(Name = "SiteDataSoap", Namespace = Ns)]
        public class SiteData : SoapHttpClientProtocol
        {
            internal const string Ns = "http://schemas.microsoft.com/sharepoint/soap/";

            [SoapDocumentMethod(Ns + "GetWeb", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
            public uint GetWeb(out _sWebMetadata sWebMetadata, out _sWebWithTime[] vWebs, out _sListWithTime[] vLists, out _sFPUrl[] vFPUrls,
                out string strRoles, [XmlArrayItem("string")] out string[] vRolesUsers, [XmlArrayItem("string")] out string[] vRolesGroups)
            {
                object[] results = Invoke("GetWeb", new object[0]);
                sWebMetadata = (_sWebMetadata)results[1];
                vWebs = (_sWebWithTime[])results[2];
                vLists = (_sListWithTime[])results[3];
                vFPUrls = (_sFPUrl[])results[4];
                strRoles = (string)results[5];
                vRolesUsers = (string[])results[6];
                vRolesGroups = (string[])results[7];
                return (uint)results[0];
            }
        }
    }
}
