/*
 * Declares an async contract for reading one table entity by partition and row key.
 */
namespace Brabefen.Cloud.Core.Server.Platform.AzureStorage
{
  using System;
  using System.Threading.Tasks;

  internal interface ITableStorageServiceClient
  {
    Task<TEntity> GetEntityAsync<TEntity>(Uri tableServiceUri, string partitionKey, string rowKey, string accessToken);
  }
}
