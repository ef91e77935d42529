/*
 * Fluent builder for a container's blob-listing URL. The constructor fixes the endpoint and
 * container, and the With, Include and Limit calls adjust stored options in any order. Build
 * writes those options as query parameters and always includes maxresults. Unless IncludeSnapshots
 * is called, the listing uses a slash delimiter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Brabefen.Cloud.Core.Server.Interfaces.Utilities;

namespace Brabefen.Cloud.Core.Server.Platform.AzureStorage
{
    internal class ListBlobsUriBuilder
    {
        private string _prefix;
        private string _continuationToken;
        private const string SNAPSHOTS = "snapshots";
        private const string METADATA = "metadata";

        private const int AZURE_MAX_RESULT = 5000;
        private Uri _storageAccountEndpoint;
        private string _containerName;
        private int _limit = AZURE_MAX_RESULT;
        private string _delimiter = "/";

        /// <summary>
        /// Flags for the include parameter; Build lists only the entries set to true, separated by
        /// commas.
        /// </summary>
        private IDictionary<string, bool> _includeList = new Dictionary<string, bool> {
            { SNAPSHOTS, false },
            { METADATA , false },
        };

        public ListBlobsUriBuilder(Uri stoargeAccountEndpoint, string containerName)
        {
            Guard.ArgumentNotNull(stoargeAccountEndpoint, "stoargeAccountEndpoint");
            Guard.ArgumentNotNull(containerName, "containerName");
            _containerName = containerName;
            _storageAccountEndpoint = stoargeAccountEndpoint;
        }

        public ListBlobsUriBuilder WithPrefix(string prefix)
        {
            // A null or blank prefix leaves any earlier prefix in place.
            if (!String.IsNullOrWhiteSpace(prefix))
            {
                _prefix = prefix;
            }
            return this;
        }

        public ListBlobsUriBuilder Limit(int limit)
        {
            // Out-of-range limits fall back to the service maximum: Limit(100) keeps 100, while
            // Limit(0), Limit(-1) or Limit(10000) give 5000.
            if (limit <= 0 || limit > AZURE_MAX_RESULT) { _limit = AZURE_MAX_RESULT; }
            else { _limit = limit; }

            return this;
        }

        public ListBlobsUriBuilder WithContinuationToken(string continuationToken)
        {
            // Passing null clears an earlier token, and Build then omits the marker.
            _continuationToken = continuationToken;
            return this;
        }

        public ListBlobsUriBuilder IncludeMetadata()
        {
            _includeList[METADATA] = true;
            return this;
        }

        public ListBlobsUriBuilder IncludeSnapshots()
        {
            // The snapshot listing here is flat: the delimiter is dropped, Build sends no
            // delimiter parameter, and the response then holds no BlobPrefix entries.
            _delimiter = null;
            _includeList[SNAPSHOTS] = true;
            return this;
        }

        public Uri Build()
        {
            var baseUrl = _storageAccountEndpoint.ToString();
            var sb = new StringBuilder(baseUrl);
            // A separator is added only when the endpoint lacks one, so endpoints with and without
            // a trailing slash give the same URL.
            if (!baseUrl.EndsWith("/"))
            {
                sb.Append("/");
            }
            sb.Append(_containerName);
            sb.Append("?restype=container&comp=list");
            if (_includeList.Any(p => p.Value))
            {
                sb.Append("&include=");
                sb.Append(String.Join(",", _includeList.Where(l => l.Value).Select(p => p.Key)));
            }
            if (!string.IsNullOrEmpty(_delimiter)) { sb.Append($"&delimiter={_delimiter}"); }
            // The prefix and marker are escaped, so prefix "a b/" is sent as a%20b%2F, while the
            // delimiter is written as is.
            if (!string.IsNullOrEmpty(_prefix)) { sb.Append($"&prefix={Uri.EscapeDataString(_prefix)}"); }
            if (!string.IsNullOrEmpty(_continuationToken)) { sb.AppendFormat("&marker={0}", Uri.EscapeDataString(_continuationToken)); }
            sb.AppendFormat("&maxresults={0}", _limit);
            return new Uri(sb.ToString());
        }
    }
}
