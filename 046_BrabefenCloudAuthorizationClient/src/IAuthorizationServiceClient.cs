using System.Threading;
using System.Threading.Tasks;
using Brabefen.Cloud.Client;

namespace Brabefen.Cloud.Authorization.Client
{
  /// <summary>
  /// A client of the Authorization Service: password and refresh-token grants.
  /// </summary>
  public interface IAuthorizationServiceClient : ITokenProvider
  {
    Task<IAccessToken> GetTokenAsync(string userName, string password, CancellationToken cancellationToken);

    Task<IAccessToken> RefreshTokenAsync(string refreshToken, CancellationToken cancellationToken);
  }
}
