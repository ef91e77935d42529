using System;
using System.IO;
using System.Net;
using System.Text;

namespace WebServiceRequestManager
{
    /// <summary>
    /// Sends FrontPage Server Extensions RPC requests ("method=...&amp;...") to a web's author.dll
    /// and reads the HTML packet that comes back.
    /// </summary>
    public static class RPCRequester
    {
        public static string SendRequest(WebServiceManager services, string request)
        {
            return SendRequest(services.Url, request, services.Credentials);
        }

        public static string SendRequest(string webUrl, string request, ICredentials credentials)
        {
            HttpWebRequest http = (HttpWebRequest)WebRequest.Create(webUrl.TrimEnd('/') + "/_vti_bin/_vti_aut/author.dll");
            http.Method = "POST";
            http.Credentials = credentials;
            http.ContentType = "application/x-www-form-urlencoded";
            http.Headers.Add("X-Vermeer-Content-Type", "application/x-www-form-urlencoded");
            byte[] body = Encoding.UTF8.GetBytes(request);
            http.ContentLength = body.Length;
            using (Stream stream = http.GetRequestStream())
            {
                stream.Write(body, 0, body.Length);
            }
            using (WebResponse response = http.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>The msg= text of an RPC error packet; null when the packet reports no error.</summary>
        public static string GetErrorMessage(string response)
        {
            if (response == null) return "No response";
            if (response.IndexOf("<li>status=", StringComparison.Ordinal) < 0) return null;
            int start = response.IndexOf("<li>msg=", StringComparison.Ordinal);
            if (start < 0) return "Unknown error";
            start += "<li>msg=".Length;
            int end = response.IndexOf('\n', start);
            return (end < 0 ? response.Substring(start) : response.Substring(start, end - start)).Trim();
        }
    }
}
