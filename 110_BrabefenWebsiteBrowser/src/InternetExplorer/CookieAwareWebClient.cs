// The one CookieAwareWebClient: 110's WebClient downloads and 117's DocumentFetchTest use it
// (117 compiles this file in as a link).
namespace Brabefen.Website.Browser.InternetExplorer
{
    using System;
    using System.Net;
    using System.Security.Cryptography.X509Certificates;

    public class CookieAwareWebClient : System.Net.WebClient
    {
        HttpWebRequest myRequest;

        public CookieContainer CookieContainer
        {
            get { return m_container; }
            set { m_container = value; }
        }
        CookieContainer m_container = new CookieContainer();

        /// <summary>Client certificates sent with each request; null sends none.</summary>
        public X509CertificateCollection ClientCertificates { get; set; }

        protected override WebRequest GetWebRequest(Uri address)
        {
            myRequest = (HttpWebRequest)base.GetWebRequest(address);
            myRequest.CookieContainer = CookieContainer;
            if (ClientCertificates != null) myRequest.ClientCertificates.AddRange(ClientCertificates);
            return myRequest;
        }

        protected override WebResponse GetWebResponse(WebRequest request)
        {
            return myRequest.GetResponse();
        }

        protected override WebResponse GetWebResponse(WebRequest request, IAsyncResult result)
        {
            return myRequest.EndGetResponse(result);
        }
    }
}
