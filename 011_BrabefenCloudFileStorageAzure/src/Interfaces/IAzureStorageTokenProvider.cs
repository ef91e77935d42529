using System.Threading;
using System.Threading.Tasks;

namespace Brabefen.Cloud.FileStorage.Azure.Interfaces
{
    /// <summary>Hands out the SAS query (starting with '?') that grants access to a storage account.</summary>
    public interface IAzureStorageTokenProvider
    {
        Task<string> GetTokenAsync(string storageAccount, CancellationToken cancellationToken);
    }
}
