using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using System.Xml;
using System.Xml.Serialization;

namespace WebServiceRequestManager
{
    /// <summary>The PermissionsService web reference: its client and the types it exchanges.</summary>
    public static partial class PermissionsService
    {
        /// <summary>SOAP client of the Permissions web service (_vti_bin/Permissions.asmx); only the calls the tools make.</summary>
        [WebServiceBinding(Name = "PermissionsSoap", Namespace = Ns)]
        public class Permissions : SoapHttpClientProtocol
        {
            internal const string Ns = "http://schemas.microsoft.com/sharepoint/soap/directory/";

            [SoapDocumentMethod(Ns + "GetPermissionCollection", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
            public XmlNode GetPermissionCollection(string objectName, string objectType)
            {
                return (XmlNode)Invoke("GetPermissionCollection", new object[] { objectName, objectType })[0];
            }
        }
    }
}
