using System;
using System.Net;

namespace WebServiceRequestManager
{
    public static class Utils
    {
        /// <summary>
        /// The full URL of a web's welcome page (its vti_welcomepage property, read with the
        /// "open service" RPC), which is the page whose web parts are fetched.
        /// </summary>
        public static string GetWebPartPageUrl(string webUrl, ICredentials credentials)
        {
            string response = RPCRequester.SendRequest(webUrl, "method=open+service", credentials);
            string error = RPCRequester.GetErrorMessage(response);
            if (error != null) throw new Exception(error);
            const string prop = "<li>vti_welcomepage\n<li>";
            int start = response.IndexOf(prop, StringComparison.Ordinal);
            if (start < 0) throw new Exception("The web has no welcome page: " + webUrl);
            start = response.IndexOf('|', start + prop.Length) + 1;
            string page = response.Substring(start, response.IndexOf('\n', start) - start);
            return webUrl.TrimEnd('/') + "/" + page.TrimStart('/');
        }
    }
}
