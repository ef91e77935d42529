using System.Text;
using System.Text.RegularExpressions;
using Microsoft.IdentityModel.Clients.ActiveDirectory;

namespace Brabefen.Cloud.Platform.ExchangeOnline
{
    /// <summary>The ADAL 2 members the platform calls, over the served ADAL (5.x): a synchronous AcquireToken, and the
    /// refresh token ADAL now keeps in its token cache instead of the result.</summary>
    internal static class AdalCompatibility
    {
        public static AuthenticationResult AcquireToken(this AuthenticationContext context, string resource, ClientCredential clientCredential)
        {
            return context.AcquireTokenAsync(resource, clientCredential).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        public static string RefreshTokenOf(this AuthenticationContext context, AuthenticationResult result)
        {
            // each cache entry is a JSON object holding the refresh token before the result's access token
            var cache = Encoding.UTF8.GetString(context.TokenCache.SerializeAdalV3());
            var entry = Regex.Match(cache, "\"RefreshToken\":\"([^\"]*)\"(?:(?!\"RefreshToken\").)*?\"AccessToken\":\"" + Regex.Escape(result.AccessToken) + "\"", RegexOptions.Singleline);
            return entry.Success ? entry.Groups[1].Value : null;
        }
    }
}
