using System.Runtime.Serialization;

namespace Brabefen.Cloud.Scm.Portal.Models
{
    /// <summary>
    /// The token answer of the on-prem portal: callers are signed in by Windows (NTLM), so no bearer token is issued.
    /// </summary>
    [DataContract]
    public class OnPremToken
    {
        [DataMember(Name = "access_token")]
        public string AccessToken { get; set; } = string.Empty;

        [DataMember(Name = "token_type")]
        public string TokenType { get; set; } = "NTLM";
    }
}
