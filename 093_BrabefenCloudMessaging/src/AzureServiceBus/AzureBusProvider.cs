/*
 * Creates bus sessions and forwards namespace lifecycle calls (provision, deprovision, ensure,
 * exists) to the valet client. Each call is keyed by the namespace id that BusId derives from the
 * bus name, the layer and this provider's fixed environment. Sessions get a token provider built
 * from the same valet for that same id, so the session and the valet-managed namespace line up.
 */
using System;
using System.Threading.Tasks;
using Brabefen.Cloud.Core.Server.Interfaces.Utilities;
using Brabefen.Cloud.Marshalling;
using Brabefen.Cloud.Valet.Contracts;

namespace Brabefen.Cloud.Messaging.AzureServiceBus
{
    public class AzureBusProvider : IBusProvider
    {
        private IValetClient _valet;

        private readonly string _environment;

        private const string DEFAULT_MARSHALLING_OUT_DESCRIPTOR = "identity";

        private readonly IMarshallingPipelineFactory _marshallingPipelineFactory;
        private readonly string _marshallingToBusDescriptor;

        /// <summary>
        /// Chains to the full constructor with the "identity" descriptor and a pipeline factory
        /// whose catalog holds only an IdentityMarshaller.
        /// </summary>
        public AzureBusProvider(IValetClient valet, String environment) : this(valet, environment, DEFAULT_MARSHALLING_OUT_DESCRIPTOR, new MarshallingPipelineFactory(new MarshallingCatalog(new IMarshaller[] { new IdentityMarshaller() })))
        { }

        /// <summary>
        /// The environment must be non-empty, but the descriptor only has to be non-null, so an
        /// empty descriptor string passes these guards.
        /// </summary>
        public AzureBusProvider(IValetClient valet, string environment, string marshallingToQueueDescriptor, IMarshallingPipelineFactory marshallingPipelineFactory)
        {
            Guard.ArgumentNotNull(valet, "valet");
            Guard.ArgumentNotNullOrEmptyString(environment, "environment");
            Guard.ArgumentNotNull(marshallingToQueueDescriptor, "marshallingToQueueDescriptor");
            Guard.ArgumentNotNull(marshallingPipelineFactory, "marshallingPipelineFactory");

            _marshallingToBusDescriptor = marshallingToQueueDescriptor;
            _marshallingPipelineFactory = marshallingPipelineFactory;

            _valet = valet;
            _environment = environment;
        }

        public Task<IBus> GetBusSessionAsync(string busName, BusLayer layer, string tenancy)
        {
            // The token provider is scoped to this one namespace id, so it cannot be reused for
            // another bus name or layer.
            var tokenProvider = new AzureValetTokenProvider(_valet, busName.BusId(layer, _environment));
            // The method is not async, so the session constructor runs synchronously here. Its
            // guard failures, such as a null or empty tenancy, throw straight to the caller
            // instead of returning a faulted task.
            return Task.FromResult<IBus>(new AzureBusSession(busName, layer, _environment, tokenProvider, tenancy, _marshallingToBusDescriptor, _marshallingPipelineFactory)); // yes we are async about not actually being async...
        }

        public Task DeprovisionBusAsync(string busName, BusLayer layer)
        {
            return _valet.DeprovisionServiceBusNamespaceAsync(busName.BusId(layer, _environment));
        }

        public Task ProvisionBusAsync(string busName, BusLayer layer)
        {
            return _valet.ProvisionServiceBusNamespaceAsync(busName.BusId(layer, _environment));
        }

        /// <summary>
        /// forceRemoteCheck is passed through unchanged; the valet decides what a local versus a
        /// remote check means.
        /// </summary>
        public Task EnsureBusAsync(string busName, BusLayer layer, bool forceRemoteCheck)
        {
            return _valet.EnsureServiceBusNamespaceAsync(busName.BusId(layer, _environment), forceRemoteCheck);
        }

        public Task<bool> BusExistsAsync(string busName, BusLayer layer, bool forceRemoteCheck)
        {
            return _valet.ServiceBusNamespaceExistsAsync(busName.BusId(layer, _environment), forceRemoteCheck);
        }
    }
}
