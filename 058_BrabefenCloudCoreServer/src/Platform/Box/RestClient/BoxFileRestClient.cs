/*
 * Reads files, folders, comments and versions from the Box REST API and returns them as Box SDK
 * model objects. The constructor registers a table of URI templates in a request configuration
 * under fixed keys. Each method looks up its template, fills the {0} placeholder with an id and
 * passes the address to the base class. The base class adds the field list and the As-User header,
 * runs the GET under the retry policy and deserializes the body, and a 404 surfaces as
 * ResourceNotFoundException.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Box.V2.Models;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces.Utilities;
using Brabefen.Cloud.Core.Server.Storage;
using Brabefen.Cloud.Core.Web;
using Brabefen.Cloud.Core.Web.Extensions;

namespace Brabefen.Cloud.Core.Server.Platform.Box.RestClient
{
    public class BoxFileRestClient : BoxRestClient, IBoxFileRestClient
    {
        private readonly IRequestConfig _requestConfig;

        /// <summary>
        /// Relative URI templates keyed by the names the methods pass to GetUri, so renaming a key
        /// here without changing its lookup breaks that method. Each {0} is replaced with an item
        /// id by string.Format.
        /// </summary>
        private readonly Dictionary<string, string> Box_REST_URIS = new Dictionary<string, string>
        {
            { "FileComments", "2.0/files/{0}/comments" },
            { "FileVersions", "2.0/files/{0}/versions" },
            { "Comment", "2.0/comments/{0}" },
            { "File", "2.0/files/{0}"},
            { "Folder", "2.0/folders/{0}"},
            { "FolderItems", "2.0/folders/{0}/items" },
        };

        /// <summary>
        /// Used to restrict the fields pulled via REST based on this type.
        /// Essentially used for performance purposes.
        /// </summary>
        private readonly List<string> _itemFieldsToFetch = new List<string>
        {
            "id",
            "parent",
            "name",
            "created_at",
            "modified_at",
            "size",
            "etag",
            "path_collection",
            "created_by",
            "modified_by",
            "owned_by",
            "shared_link",
        };

        /// <summary>
        /// Used to restrict the fields pulled via REST based on this type.
        /// Essentially used for performance purposes.
        /// </summary>
        private readonly List<string> _commentFieldsToFetch = new List<string>
        {
            "type",
            "id",
            "is_reply_comment",
            "message",
            "created_by",
            "created_at",
            "item",
            "modified_at"
        };

        /// <summary>
        /// A non-null apiUri replaces the default Box API base address. The templates are
        /// registered on a new RequestConfig for each instance.
        /// </summary>
        public BoxFileRestClient(string impersonatedUser, IRequestHandler handler, IRetryPolicy retry, System.Uri apiUri = null)
            : base(impersonatedUser, handler, retry)
        {
            _requestConfig = new RequestConfig(apiUri ?? new System.Uri("https://api.box.com/"));
            foreach (var item in Box_REST_URIS)
            {
                _requestConfig.AddApiUri(item.Key, item.Value);
            }
        }

        #region IBoxFileRestClient implementation

        public async Task<BoxCollection<BoxComment>> EnumerateCommentsAsync(string fileLocationId, CancellationToken cancellationToken)
        {
            Guard.ArgumentNotNullOrEmptyString(fileLocationId, "fileLocationId");
            // Example: for id "123" the "FileComments" template becomes
            // ".../2.0/files/123/comments". The id is inserted as is, without URL encoding.
            var requestUrl = string.Format(_requestConfig.GetUri("FileComments").ToString(), fileLocationId);
            return await ExecuteRequestAsync<BoxCollection<BoxComment>>(requestUrl, cancellationToken, _commentFieldsToFetch).ConfigureAwait(false);
        }

        public async Task<BoxCollection<BoxFileVersion>> EnumerateVersionsAsync(string fileLocationId, CancellationToken cancellationToken)
        {
            Guard.ArgumentNotNullOrEmptyString(fileLocationId, "fileLocationId");
            var requestUrl = string.Format(_requestConfig.GetUri("FileVersions").ToString(), fileLocationId);
            // No field list is passed, so Box returns its default fields for each version.
            return await ExecuteRequestAsync<BoxCollection<BoxFileVersion>>(requestUrl, cancellationToken).ConfigureAwait(false);
        }
        
        public async Task<BoxCollection<BoxItem>> EnumerateFoldersAsync(string folderLocationId, int limit, int offset, CancellationToken cancellationToken)
        {
            // The request is built here rather than through the string overload because it needs
            // paging parameters. limit sets the page size and offset the index of the first item,
            // so limit 100 with offset 200 asks for items 201 to 300.
            var request = new Request(new System.Uri(string.Format(_requestConfig.GetUri("FolderItems").ToString(), folderLocationId)))
            .Method(HttpMethod.Get)
            .Param("fields", _itemFieldsToFetch)
            .Param("limit", limit.ToString())
            .Param("offset", offset.ToString());
            // The IRequest overload doesn't add the As-User header, so it is added here before
            // execution.
            CheckAndAddHeader(request);
            return await ExecuteRequestAsync<BoxCollection<BoxItem>>(request, cancellationToken).ConfigureAwait(false);
        }

        public async Task<BoxItem> RequestFileAsync(string fileLocationId, CancellationToken cancellationToken)
        {
            Guard.ArgumentNotNullOrEmptyString(fileLocationId, "fileLocationId");
            var requestUrl = string.Format(_requestConfig.GetUri("File").ToString(), fileLocationId);
            // Files and folders share _itemFieldsToFetch and are both returned as BoxItem. Any
            // property read from the result must be in that list to be requested.
            return await ExecuteRequestAsync<BoxItem>(requestUrl, cancellationToken, _itemFieldsToFetch).ConfigureAwait(false);
        }

        public async Task<BoxItem> RequestFolderAsync(string folderLocationId, CancellationToken cancellationToken)
        {
            Guard.ArgumentNotNullOrEmptyString(folderLocationId, "folderLocationId");
            var requestUrl = string.Format(_requestConfig.GetUri("Folder").ToString(), folderLocationId);
            return await ExecuteRequestAsync<BoxItem>(requestUrl, cancellationToken, _itemFieldsToFetch).ConfigureAwait(false);
        }

        public async Task<BoxComment> RequestCommentAsync(string commentId, CancellationToken cancellationToken)
        {
            Guard.ArgumentNotNullOrEmptyString(commentId, "commentId");
            var requestUrl = string.Format(_requestConfig.GetUri("Comment").ToString(), commentId);
            return await ExecuteRequestAsync<BoxComment>(requestUrl, cancellationToken, _commentFieldsToFetch).ConfigureAwait(false);
        }

        #endregion
    }
}
