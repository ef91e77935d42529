/*
 * Describes an access token with its expiry, refresh token and client id.
 */
using System;

namespace Brabefen.Cloud.Client
{
    public interface IAccessToken
    {
        DateTime Expiry { get; set; }

        string RefreshToken { get; set; }

        string Token { get; set; }

        string ClientId { get; set; }
    }
}
