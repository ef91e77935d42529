/*
 * Requests an OAuth 2.0 token with the resource owner password grant: the credentials are posted
 * as a URL-encoded form to the given endpoint and the JSON reply is parsed into a dictionary. An
 * optional certificate thumbprint lets the call accept a server certificate with chain errors when
 * a certificate in that chain has that thumbprint.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Practices.Unity;
using Newtonsoft.Json;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Net.Http;
using System.Web.Script.Serialization;

using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces.Utilities;

namespace Brabefen.Cloud.Core.Server.Utilities
{
    public static class OAuthUtilities
    {
        /// <summary>
        /// thumbPrint may be null or empty, which leaves default certificate validation in place.
        /// The body is read whatever the HTTP status, so an error reply is returned as its parsed
        /// JSON too.
        /// </summary>
        public static async Task<Dictionary<string, object>> PasswordGrantAsync(string url, string clientId, string user, string pwd, string thumbPrint)
        {
            string json = null;

            Interfaces.Utilities.Guard.ArgumentNotNullOrEmptyString(url, "url");
            Interfaces.Utilities.Guard.ArgumentNotNullOrEmptyString(clientId, "clientId");
            Interfaces.Utilities.Guard.ArgumentNotNullOrEmptyString(user, "user");
            Interfaces.Utilities.Guard.ArgumentNotNullOrEmptyString(pwd, "pwd");

            using (var requestHandler = new WebRequestHandler())
            {
                if (!String.IsNullOrEmpty(thumbPrint))
                {
                    requestHandler.ServerCertificateValidationCallback = (sender, certificate, chain, sslPolicyErrors) =>
                    {
                        var existingCerts = chain.ChainElements.Cast<X509ChainElement>().Select(e => e.Certificate);
                        // Only the chain-errors flag on its own is forgiven: chain errors combined
                        // with a name mismatch are rejected even when the thumbprint matches. The
                        // comparison is ordinal, so thumbPrint must equal the Thumbprint string
                        // exactly, including case.
                        return sslPolicyErrors == SslPolicyErrors.None ||
                            (sslPolicyErrors == SslPolicyErrors.RemoteCertificateChainErrors && existingCerts.Any(c => c.Thumbprint == thumbPrint));                        
                    };
                }

                using (var client = new HttpClient(requestHandler))
                {
                    var formContent = new FormUrlEncodedContent(new List<KeyValuePair<string, string>>
                    {
                        new KeyValuePair<string, string>("grant_type", "password"), 
                        new KeyValuePair<string, string>("client_id", clientId),
                        new KeyValuePair<string, string>("password", pwd),
                        new KeyValuePair<string, string>("username", user)
                    });

                    json = await (await client.PostAsync(url, formContent).ConfigureAwait(continueOnCapturedContext: false)).Content.ReadAsStringAsync().ConfigureAwait(continueOnCapturedContext: false);
                }
  
                var serializer = new JavaScriptSerializer();

                // DeserializeObject yields a Dictionary<string, object> for a JSON object; a reply
                // whose top level is not an object fails the cast.
                return (Dictionary<string, object>)serializer.DeserializeObject(json);
            }
        }
    }
}
