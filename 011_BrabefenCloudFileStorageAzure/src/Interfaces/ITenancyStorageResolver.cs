using System.Threading;
using System.Threading.Tasks;

namespace Brabefen.Cloud.FileStorage.Azure.Interfaces
{
    /// <summary>Finds the storage account that holds a tenant's files.</summary>
    public interface ITenancyStorageResolver
    {
        Task<string> GetStorageAccountFromTenantAsync(string tenantName, CancellationToken cancellationToken);
    }
}
