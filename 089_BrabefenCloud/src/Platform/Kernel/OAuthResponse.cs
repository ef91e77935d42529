/*
 * Holds the fields of an OAuth token endpoint's JSON reply, mapped from their snake_case names by
 * Json.NET attributes. ExpiresIn stays a string, so callers must parse it themselves.
 */
using Newtonsoft.Json;

namespace Brabefen.Cloud.Platform.Kernel
{
    internal class OAuthResponse
    {
        [JsonProperty("access_token")]
        public string AccessToken { get; set; }

        [JsonProperty("refresh_token")]
        public string RefreshToken { get; set; }

        [JsonProperty("expires_in")]
        public string ExpiresIn { get; set; }

        [JsonProperty("error")]
        public string Error { get; set; }

        [JsonProperty("error_description")]
        public string ErrorDescription { get; set; }

        [JsonProperty("instance_url")]
        public string InstanceUrl { get; set; }
    }
}
