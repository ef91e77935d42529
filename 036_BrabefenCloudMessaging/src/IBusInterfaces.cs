/*
 * A bus is identified by name, layer and environment. The provider creates, removes and checks
 * buses by name and layer, and opens a bus session for a given tenancy.
 */
using System.Threading.Tasks;

namespace Brabefen.Cloud.Messaging
{
    public interface IBus
    {
        string BusName { get; }

        BusLayer Layer { get; }
        
        string Environment { get; }
    }

    public interface IBusProvider
    {
        Task EnsureBusAsync(string busName, BusLayer layer, bool forceRemoteCheck);
        Task ProvisionBusAsync(string busName, BusLayer layer);
        Task DeprovisionBusAsync(string busName, BusLayer layer);

        Task<IBus> GetBusSessionAsync(string busName, BusLayer layer, string tenancy);

        Task<bool> BusExistsAsync(string busName, BusLayer layer, bool forceRemoteCheck);
    }
}
