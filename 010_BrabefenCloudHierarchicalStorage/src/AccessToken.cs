/*
 * Holds an access token, its refresh token, client id and expiry as settable properties; IsExpired
 * always throws NotSupportedException instead of comparing Expiry.
 */
using Brabefen.Cloud.Client;
using System;

namespace Brabefen.Cloud.HierarchicalStorage.Service
{
    public class AccessToken : IAccessToken
    {
        public DateTime Expiry { get; set; }

        public string RefreshToken { get; set; }

        public string Token { get; set; }

        public string ClientId { get; set; }

        public bool IsExpired()
        {
            throw new NotSupportedException();
        }
    }
}
