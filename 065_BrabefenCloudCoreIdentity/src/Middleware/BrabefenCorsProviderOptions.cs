/*
 * Carries the certificate thumbprint and the origin-list address read by
 * BrabefenCorsPolicyProvider; Thumbprint decides whether a custom certificate check is installed,
 * and OriginUrl is the GET target.
 */
namespace Brabefen.Cloud.Core.Identity.Middleware
{
    /// <summary>
    /// Wraper class for provider constructor options used within this pipeline (extensible for future)
    /// </summary>
    public class BrabefenCorsProviderOptions
    {
        private const string DEFAULT_AUTH_THUMBPRINT = "";
        private const string DEFAULT_ORIGIN_URL = "";

        public BrabefenCorsProviderOptions()
        {
            Thumbprint = DEFAULT_AUTH_THUMBPRINT;
            OriginUrl = DEFAULT_ORIGIN_URL;
        }

        public string Thumbprint { get; set; }
        public string OriginUrl { get; set; }
    }
}
