/*
 * Contract for obtaining an IAccessToken asynchronously, with a cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Brabefen.Cloud.Client
{
    public interface ITokenProvider
    {
        Task<IAccessToken> RetrieveTokenAsync(CancellationToken cancellationToken);
    }
}
