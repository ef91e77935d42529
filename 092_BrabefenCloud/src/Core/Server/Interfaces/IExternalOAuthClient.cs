using System.Threading;
using System.Threading.Tasks;

namespace Brabefen.Cloud.Core.Server.Interfaces
{
    /// <summary>
    /// Represent generic facility interface for external Oauth implementations to use in the platform service.
    /// </summary>
    public interface IExternalOAuthClient
    {
        /// <summary>
        /// Gets an OAuth2 dialog URL that clients should redirect to in the browser to start the login/approval process.
        /// </summary>
        /// <param name="issuer">The cloud connection issuer to use within this http authentication request</param>
        /// <param name="state"> A URL-encoded, cryptographically random value to validate against the state in the redirect. Recommend at least 10 chars.  Used to guard against Cross-site Request Forgery.</param>
        /// <param name="scope"> A set of extensions to the permissions set as part of the application registration to indicate additional permission capability needed for this request</param>
        /// <param name="resourceUri">The target uri of the resource for which this authentication request is intended for</param>
        /// <returns></returns>
        string BuildOAuthRequestUri(ICloudConnectionIssuer issuer, string state, string scope = null, string resourceUri = null);

        /// <summary>
        /// Claim Access token by performing token access code by using the specified cloud connection issuer
        /// </summary>
        /// <param name="issuer">The cloud connection issuer to use within this http authentication request</param>
        /// <param name="authCode">An OAuth2 code that can be exchanged for an OAuth2 access token.</param>
        /// <param name="resourceUri">The target uri of the resource for this requested authentication</param>
        /// <param name="currentConnection"> A connection object providing current details such as existing token and stored connection data</param>
        /// <returns>A <see cref="Task"/> representing the asynchronous operation</returns>
        Task<ICloudConnection> ClaimAccessToken(ICloudConnectionIssuer issuer, string authCode, string resourceUri = null, ICloudConnection currentConnection = null);

        /// <summary>
        /// Refreshes a Cloud connection token existing one expires  for current expired token
        /// </summary>
        /// <param name="currentToken">An existing cloud connection which expired</param>
        /// <param name="cancellationToken">A cancellation token.</param>
        /// <returns></returns>
        Task<ICloudConnection> RefreshAccessTokenAsync(ICloudConnection currentToken, CancellationToken cancellationToken);
    }

}
