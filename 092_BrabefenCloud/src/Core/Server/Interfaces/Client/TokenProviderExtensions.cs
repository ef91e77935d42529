using System.Threading;
using System.Threading.Tasks;
using Brabefen.Cloud.Client;

namespace Brabefen.Cloud.Core.Server.Interfaces.Client
{
    public static class TokenProviderExtensions
    {
        /// <summary>The token of a provider, without cancellation.</summary>
        public static Task<IAccessToken> RetrieveTokenAsync(this ITokenProvider provider)
        {
            return provider.RetrieveTokenAsync(CancellationToken.None);
        }
    }
}
