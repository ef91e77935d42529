using System;
using Brabefen.Cloud.Client;

namespace Brabefen.Cloud.Core.Identity.Utilities
{
    public class AccessToken : IAccessToken
    {
        public DateTime Expiry { get; set; }

        public string RefreshToken { get; set; }

        public string Token { get; set; }

        public string ClientId { get; set; }
    }
}
