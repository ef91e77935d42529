using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using System.Xml;
using System.Xml.Serialization;

namespace WebServiceRequestManager
{
    /// <summary>The ListsService web reference: its client and the types it exchanges.</summary>
    public static partial class ListsService
    {
        /// <summary>SOAP client of the Lists web service (_vti_bin/Lists.asmx); only the calls the tools make.</summary>
        [WebServiceBinding(Name = "ListsSoap", Namespace = Ns)]
        public class Lists : SoapHttpClientProtocol
        {
            internal const string Ns = "http://schemas.microsoft.com/sharepoint/soap/";

            [SoapDocumentMethod(Ns + "GetListCollection", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
            public XmlNode GetListCollection()
            {
                return (XmlNode)Invoke("GetListCollection", new object[0])[0];
            }

            [SoapDocumentMethod(Ns + "GetList", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
            public XmlNode GetList(string listName)
            {
                return (XmlNode)Invoke("GetList", new object[] { listName })[0];
            }

            [SoapDocumentMethod(Ns + "GetListContentTypes", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
            public XmlNode GetListContentTypes(string listName, string contentTypeId)
            {
                return (XmlNode)Invoke("GetListContentTypes", new object[] { listName, contentTypeId })[0];
            }

            [SoapDocumentMethod(Ns + "GetListItems", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
            public XmlNode GetListItems(string listName, string viewName, XmlNode query, XmlNode viewFields, string rowLimit, XmlNode queryOptions, string webID)
            {
                return (XmlNode)Invoke("GetListItems", new object[] { listName, viewName, query, viewFields, rowLimit, queryOptions, webID })[0];
            }
        }
    }
}
