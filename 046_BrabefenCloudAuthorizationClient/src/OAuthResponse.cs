/*
 * Maps the JSON body of a token response, keeping expires_in as text for later parsing.
 */
using Newtonsoft.Json;

namespace Brabefen.Cloud.Authorization.Client
{
  class OAuthResponse
  {
    [JsonProperty("access_token")]
    public string AccessToken { get; set; }

    [JsonProperty("refresh_token")]
    public string RefreshToken { get; set; }

    [JsonProperty("expires_in")]
    public string ExpiresIn { get; set; }
  }
}
