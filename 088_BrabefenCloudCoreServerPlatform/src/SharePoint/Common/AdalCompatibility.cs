using System.Text;
using System.Text.RegularExpressions;
using Microsoft.IdentityModel.Clients.ActiveDirectory;

namespace Brabefen.Cloud.Core.Server.Platform.SharePoint.Common
{
    /// <summary>The refresh token of an ADAL 2 result, which the served ADAL (5.x) keeps in its token cache instead.</summary>
    internal static class AdalCompatibility
    {
        public static string RefreshTokenOf(this AuthenticationContext context, AuthenticationResult result)
        {
            // each cache entry is a JSON object holding the refresh token before the result's access token
            var cache = Encoding.UTF8.GetString(context.TokenCache.SerializeAdalV3());
            var entry = Regex.Match(cache, "\"RefreshToken\":\"([^\"]*)\"(?:(?!\"RefreshToken\").)*?\"AccessToken\":\"" + Regex.Escape(result.AccessToken) + "\"", RegexOptions.Singleline);
            return entry.Success ? entry.Groups[1].Value : null;
        }
    }
}
