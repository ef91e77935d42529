/*
 * Declares asynchronous Box permission lookups whose results come inside IResponse: security
 * descriptors for files and folders, a group's members, and a principal found by group name.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces.Models;

namespace Brabefen.Cloud.Core.Server.Platform.Box.RestClient
{
	public interface IBoxPermissionRestClient
	{
		Task<IResponse<PlatformSecurityDescriptor>> RequestFileSecurityDescriptorAsync(string securableLocationId, CancellationToken cancellationToken);

		Task<IResponse<PlatformSecurityDescriptor>> RequestFolderSecurityDescriptorAsync(string securableLocationId, CancellationToken cancellationToken);

		Task<IResponse<List<IPlatformSecurityPrincipal>>> RequestGroupMembersAsync(string groupId, CancellationToken cancellationToken);

		/// <summary>
		/// Despite the plural name, the result holds a single principal, not a list.
		/// </summary>
		Task<IResponse<IPlatformSecurityPrincipal>> RequestGroupsByNameAsync(string groupName, CancellationToken cancellationToken);
	}
}
