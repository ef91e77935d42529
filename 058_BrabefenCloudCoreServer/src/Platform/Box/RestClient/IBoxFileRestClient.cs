/*
 * Declares asynchronous Box reads for a file's comments and versions, one page of a folder's
 * items, and a single file, folder or comment by id, each cancellable by token.
 */
using System.Threading;
using System.Threading.Tasks;
using Box.V2.Models;

namespace Brabefen.Cloud.Core.Server.Platform.Box.RestClient
{
	internal interface IBoxFileRestClient
	{
		Task<BoxCollection<BoxComment>> EnumerateCommentsAsync(string fileLocationId, CancellationToken cancellationToken);
		
		Task<BoxCollection<BoxFileVersion>> EnumerateVersionsAsync(string fileLocationId, CancellationToken cancellationToken);

		/// <summary>
		/// Only this listing takes limit and offset; the comment and version listings take just the
		/// file id.
		/// </summary>
		Task<BoxCollection<BoxItem>> EnumerateFoldersAsync(string folderLocationId, int limit, int offset, CancellationToken cancellationToken);

		Task<BoxItem> RequestFileAsync(string fileLocationId, CancellationToken cancellationToken);

		Task<BoxItem> RequestFolderAsync(string folderLocationId, CancellationToken cancellationToken);

		Task<BoxComment> RequestCommentAsync(string commentId, CancellationToken cancellationToken);
	}
}
