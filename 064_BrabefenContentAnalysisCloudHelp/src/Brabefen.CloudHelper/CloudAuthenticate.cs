using System;
using System.Collections.Generic;
using System.Net.Http;
using Newtonsoft.Json.Linq;

namespace Brabefen.CloudHelper
{
    /// <summary>
    /// Signs a user in at the identity service's token endpoint (password grant) and gives the access token.
    /// </summary>
    public class CloudAuthenticate
    {
        public string GetToken(string clientId, string userName, string password, string endPoint)
        {
            using (var client = new HttpClient())
            {
                var form = new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    { "grant_type", "password" },
                    { "username", userName },
                    { "password", password },
                    { "client_id", clientId }
                });
                var response = client.PostAsync(endPoint.TrimEnd('/') + "/token", form).GetAwaiter().GetResult();
                response.EnsureSuccessStatusCode();
                return (string)JObject.Parse(response.Content.ReadAsStringAsync().GetAwaiter().GetResult())["access_token"];
            }
        }
    }
}
