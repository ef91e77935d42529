/*
 * Holds an OAuth access token with its refresh token and client id, built from a parsed
 * token-endpoint response, and can report whether its expiry time has passed.
 */
using System;
using Brabefen.Cloud.Client;

namespace Brabefen.Cloud.Authorization.Client
{
  class AccessToken : IAccessToken
  {
    public string ClientId { get; set; }
        
    public DateTime Expiry { get; set; }

    public string RefreshToken { get; set; }

    public string Token { get; set; }

    public bool IsExpired()
    {
      return this.Expiry.ToUniversalTime() <= DateTime.UtcNow;
    }

    /// <summary>
    /// Creates instance of <see cref="AccessToken"/> from <see cref="OAuthResponse"/> contract.
    /// </summary>
    /// <param name="response"> <see cref="OAuthResponse"/> contract.</param>
    /// <param name="clientId">Client Id.</param>
    /// <returns></returns>
    internal static IAccessToken CreateFromResponse(OAuthResponse response, string clientId)
    {
      if (response == null) throw new ArgumentNullException("response");
      if (clientId == null) throw new ArgumentNullException("clientId");

      var token = new AccessToken
      {
        ClientId = clientId, 
        RefreshToken = response.RefreshToken,
        Token = response.AccessToken,
      };

      double expiresIn;
      // expires_in arrives as a string of seconds, so "3600" gives an Expiry one hour after now; a
      // missing or unparsable value leaves Expiry at its default, and IsExpired then reports true.
      if (!String.IsNullOrEmpty(response.ExpiresIn) && Double.TryParse(response.ExpiresIn, out expiresIn))
      {
        token.Expiry = DateTime.UtcNow.AddSeconds(expiresIn);
      }

      return token;
    }
  }
}
