using System;
using System.Net;
using System.Web.Services.Protocols;

namespace WebServiceRequestManager
{
    /// <summary>
    /// Finds the web that serves a URL and hands out SOAP clients of its _vti_bin services, each
    /// set to that web's address and the manager's credentials.
    /// </summary>
    public class WebServiceManager
    {
        private string m_url;

        public ICredentials Credentials { get; set; }

        /// <summary>The web's address, without a trailing slash.</summary>
        public string Url
        {
            get { return m_url; }
            set { m_url = value == null ? null : value.TrimEnd('/'); }
        }

        /// <summary>
        /// Asks the server's Webs service which web holds the given page or folder URL and keeps
        /// that web's address in Url; throws when the server does not answer.
        /// </summary>
        public void FindWebServices(string url)
        {
            Uri uri = new Uri(url);
            WebsService.Webs webs = Create<WebsService.Webs>(uri.GetLeftPart(UriPartial.Authority), "Webs");
            Url = webs.WebUrlFromPageUrl(url);
        }

        public ListsService.Lists Lists { get { return Create<ListsService.Lists>("Lists"); } }
        public DwsService.Dws Dws { get { return Create<DwsService.Dws>("Dws"); } }
        public ImagingService.Imaging Imaging { get { return Create<ImagingService.Imaging>("Imaging"); } }
        public VersionsService.Versions Versions { get { return Create<VersionsService.Versions>("Versions"); } }
        public SiteDataService.SiteData SiteData { get { return Create<SiteDataService.SiteData>("SiteData"); } }
        public SitesService.Sites Sites { get { return Create<SitesService.Sites>("Sites"); } }
        public WebsService.Webs Webs { get { return Create<WebsService.Webs>("Webs"); } }
        public PermissionsService.Permissions Permissions { get { return Create<PermissionsService.Permissions>("Permissions"); } }
        public AreaService.Area Area { get { return Create<AreaService.Area>("Areas"); } }
        public WebPartPagesService.WebPartPagesWebService WebPartPagesWebService { get { return Create<WebPartPagesService.WebPartPagesWebService>("WebPartPages"); } }

        private T Create<T>(string service) where T : SoapHttpClientProtocol, new()
        {
            if (m_url == null) throw new InvalidOperationException("The web service URL is not set.");
            return Create<T>(m_url, service);
        }

        private T Create<T>(string webUrl, string service) where T : SoapHttpClientProtocol, new()
        {
            T client = new T();
            client.Url = webUrl.TrimEnd('/') + "/_vti_bin/" + service + ".asmx";
            client.Credentials = Credentials;
            return client;
        }
    }
}
