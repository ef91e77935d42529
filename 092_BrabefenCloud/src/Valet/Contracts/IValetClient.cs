using System;
using System.Threading;
using System.Threading.Tasks;

namespace Brabefen.Cloud.Valet.Contracts
{
    /// <summary>The valet service: provisions per-tenant cloud resources (service bus namespaces) and hands out their SAS tokens.</summary>
    public interface IValetClient
    {
        Task<string> GetSasTokenAsync(string busId, string appliesTo, TimeSpan timeout);
        Task<string> ProvisionServiceBusNamespaceAsync(string busId);
        Task DeprovisionServiceBusNamespaceAsync(string busId);
        Task<string> EnsureServiceBusNamespaceAsync(string busId, bool forceRemoteCheck);
        Task<bool> ServiceBusNamespaceExistsAsync(string busId, bool forceRemoteCheck);
        Task<SasDTO> GetStorageAccountSasAsync(string accountName, long lifespanInSeconds, CancellationToken cancellationToken);
    }
}
