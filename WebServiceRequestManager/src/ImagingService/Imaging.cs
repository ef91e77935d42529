using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using System.Xml;
using System.Xml.Serialization;

namespace WebServiceRequestManager
{
    /// <summary>The ImagingService web reference: its client and the types it exchanges.</summary>
    public static partial class ImagingService
    {
        /// <summary>SOAP client of the Imaging web service (_vti_bin/Imaging.asmx); only the calls the tools make.</summary>
        [WebServiceBinding(Name = "ImagingSoap", Namespace = Ns)]
        public class Imaging : SoapHttpClientProtocol
        {
            internal const string Ns = "http://schemas.microsoft.com/sharepoint/soap/ois/";

            [SoapDocumentMethod(Ns + "CreateNewFolder", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
            public XmlNode CreateNewFolder(string strListName, string strParentFolder)
            {
                return (XmlNode)Invoke("CreateNewFolder", new object[] { strListName, strParentFolder })[0];
            }

            [SoapDocumentMethod(Ns + "Rename", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
            public XmlNode Rename(string strListName, string strFolder, XmlNode docs)
            {
                return (XmlNode)Invoke("Rename", new object[] { strListName, strFolder, docs })[0];
            }
        }
    }
}
