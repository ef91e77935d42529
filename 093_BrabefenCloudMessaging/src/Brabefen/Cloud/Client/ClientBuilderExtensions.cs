using Brabefen.Cloud.Client;
using Brabefen.Cloud.Messaging.AzureServiceBus;
using Brabefen.Cloud.Messaging;
using Brabefen.Cloud.Valet.Contracts;

namespace Brabefen.Cloud.Client
{
    /// <summary>
    /// Extensions for our specific class builder
    /// </summary>
	public static class ClientBuilderExtensions
    {
        /// <summary>
        /// Creates a bus provider for the given valet client and environment.
        /// </summary>
		public static IBusProvider CreateBusProvider(this IClientBuilder builder, IValetClient valet, string environment)
        {
            return new AzureBusProvider(valet, environment);
        }
	}
}
