namespace Brabefen.Cloud.Core.Server.Platform.AzureStorage
{
  using System;
  using System.Linq;
  using System.Net.Http;
  using System.Threading.Tasks;

  using Brabefen.Cloud.Core.Server.Interfaces;
  using Brabefen.Cloud.Core.Web;
  using Brabefen.Cloud.Core.Web.Extensions;

  using Newtonsoft.Json;

  internal class TableStorageServiceClient : ITableStorageServiceClient
  {
    private const string X_MS_VERSION = "2015-12-11";

    private const string TABLES_CONTENT_TYPE = "application/json;odata=nometadata";

    private readonly IRequestHandler _requestHandler;

    public TableStorageServiceClient(IRequestHandler requestHandler = null) 
      => _requestHandler = requestHandler ?? new RequestHandler();

    /// <summary>
    /// Gets an Azure table entity
    /// </summary>
    /// <typeparam name="TEntity">The type to deserialize to</typeparam>
    /// <param name="tableServiceUri">The uri of the table service endpoint.</param>
    /// <param name="partitionKey">Identifies which partition the entity is in</param>
    /// <param name="rowKey">Identifies which row in a given partition the entity is in</param>
    /// <param name="accessToken">The azure storage auth token</param>
    /// <returns>The deserialized entity</returns>
    public async Task<TEntity> GetEntityAsync<TEntity>(Uri tableServiceUri, string partitionKey, string rowKey, string accessToken)
    {
      var account = StorageAccount.Name(tableServiceUri);
      var tableName = ((TableEntityAttribute)
                        typeof(TEntity)
                          .GetCustomAttributes(false)
                          .OfType<TableEntityAttribute>()
                          .FirstOrDefault())
                          .TableName;
      var resource = $"{tableName}(PartitionKey='{EscapeKey(partitionKey)}',RowKey='{EscapeKey(rowKey)}')";

      var request = new Request(new Uri(tableServiceUri ,resource))
                      .Method(HttpMethod.Get)
                      .Header("x-ms-date", DateTime.UtcNow.ToString("r"))
                      .Header("x-ms-version", X_MS_VERSION);

      request.Header("Authorization", AzureTokenHelper.AuthHeaderForTablesAPI(request, accessToken, account, resource));
      request.AutoDetectContentType = true;
      request.ContentType = TABLES_CONTENT_TYPE;
      request.HttpHeaders.Add("Accept", TABLES_CONTENT_TYPE);

      var response = await _requestHandler.ExecuteAsync<string>(request).ConfigureAwait(false);

      response.ThrowOnError();
      return JsonConvert.DeserializeObject<TEntity>(response.ContentString);
    }

    private static string EscapeKey(string key)
      => Uri.EscapeDataString((key ?? string.Empty).Replace("'", "''"));
  }
}
