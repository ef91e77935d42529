namespace Brabefen.Cloud.Core.Server.Platform.AzureStorage
{
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using System.Text;

  using Brabefen.Cloud.Core.Server.Interfaces.Utilities;

  internal class ListContainersUriBuilder
  {
    private const string METADATA = "metadata";

    private const int AZURE_MAX_RESULT = 5000;

    private readonly Uri _storageAccountEndpoint;

    private string _prefix;

    private int _limit = AZURE_MAX_RESULT;

    private IDictionary<string, bool> _includeList = new Dictionary<string, bool> { { METADATA, false } };

    private string _continuationToken;

    /// <summary>
    /// Initializes a new instance of the <see cref="ListContainersUriBuilder"/> class.
    /// </summary>
    /// <param name="stoargeAccountEndpoint">The storage account endpoint for the azure blob service</param>
    public ListContainersUriBuilder(Uri stoargeAccountEndpoint)
    {
      Guard.ArgumentNotNull(stoargeAccountEndpoint, nameof(stoargeAccountEndpoint));
      _storageAccountEndpoint = stoargeAccountEndpoint;
    }

    /// <summary>
    /// Adds a prefix to filter container names that start with
    /// </summary>
    /// <param name="prefix">The prefix to filter container names that start with using wildcard search</param>
    public ListContainersUriBuilder WithPrefix(string prefix)
    {
      if (!string.IsNullOrWhiteSpace(prefix))
      {
        _prefix = prefix;
      }

      return this;
    }

    /// <summary>
    /// Adds a limit to the number of containers returned
    /// </summary>
    /// <param name="limit">The maximum number of containers to return</param>
    public ListContainersUriBuilder Limit(int limit)
    {
      if (limit <= 0 || limit > AZURE_MAX_RESULT) 
        _limit = AZURE_MAX_RESULT;
      else
        _limit = limit;

      return this;
    }

    /// <summary>
    /// The continuation token for paging
    /// </summary>
    /// <param name="continuationToken">A token for the next subset of items</param>
    public ListContainersUriBuilder WithContinuationToken(string continuationToken)
    {
      _continuationToken = continuationToken;
      return this;
    }

    /// <summary>
    /// Specifies if metadata should be included in the results
    /// </summary>
    public ListContainersUriBuilder IncludeMetadata()
    {
      _includeList[METADATA] = true;
      return this;
    }

    /// <summary>
    /// Builds a GET request URI for listing containers
    /// </summary>
    /// <returns>A <see cref="Uri"/> with the appropriate parameters</returns>
    public Uri Build()
    {
      var requestUrl = _storageAccountEndpoint.ToString();
      var sb = new StringBuilder(requestUrl);

      if (!requestUrl.EndsWith("/")) 
        sb.Append("/");

      sb.Append("?comp=list");

      if (_includeList.Any(p => p.Value))
      {
        sb.Append("&include=");
        sb.Append(string.Join(",", _includeList.Where(l => l.Value).Select(p => p.Key)));
      }

      if (!string.IsNullOrEmpty(_prefix))
        sb.Append(string.Format("&prefix={0}", Uri.EscapeDataString(_prefix)));

      if (!string.IsNullOrEmpty(_continuationToken))
        sb.AppendFormat("&marker={0}", Uri.EscapeDataString(_continuationToken));

      sb.AppendFormat("&maxresults={0}", _limit);
            
      return new Uri(sb.ToString());
    }
  }
}
