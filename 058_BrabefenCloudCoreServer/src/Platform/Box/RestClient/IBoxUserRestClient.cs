/*
 * Declares asynchronous Box user reads: a user listing narrowed by a filter term and capped by a
 * limit, one user by id, and the current user.
 */
using System.Threading;
using System.Threading.Tasks;
using Box.V2.Models;

namespace Brabefen.Cloud.Core.Server.Platform.Box.RestClient
{
	public interface IBoxUserRestClient
	{
		Task<BoxCollection<BoxUser>> EnumerateUsersAsync(string filterTerm, int limit, CancellationToken cancellationToken);

		Task<BoxUser> RequestUserAsync(string userId, CancellationToken cancellationToken);

		Task<BoxUser> RequestCurrentUserAsync(CancellationToken cancellationToken);
	}
}
