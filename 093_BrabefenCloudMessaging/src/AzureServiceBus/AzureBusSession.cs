/*
 * Publishes and consumes typed messages on one Service Bus namespace, using one topic per message
 * type (the path comes from typeof(T).ToTopicPath()) and named subscriptions filtered by tenant.
 * Publishing marshals the payload into a stream, stamps the marshalling descriptor and tenant as
 * message properties, and sends only if the topic already exists. Subscribing creates the topic
 * and subscription when they are missing, then registers a receive callback that demarshals, runs
 * the handler, and completes or abandons the message. Receive clients are tracked per
 * "topic/lowercased name", so unsubscribing can close them before deleting the subscription and,
 * once it is empty, the topic.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Brabefen.Cloud.Core.Server.Interfaces.Utilities;
using Brabefen.Cloud.Marshalling;
using Brabefen.Cloud.Messaging.Marshalling;
using Microsoft.ServiceBus;
using Microsoft.ServiceBus.Messaging;

namespace Brabefen.Cloud.Messaging.AzureServiceBus
{
    internal class AzureBusSession : IBus, IPublishMessages, IConsumeMessages
    {
        private string _busName;
        private BusLayer _layer;
        private string _environment;

        private TokenProvider _tokenProvider;
        private MessagingFactory _messagingFactory;
        private NamespaceManager _namespaceManager;

        private IMarshaller _marshallInto;

        private string _tenancy;

        /// <summary>
        /// Keyed by topic path + "/" + lowercased subscription name. A bag is used because repeated
        /// subscribes under the same name each add a client, and unsubscribing closes all of them
        /// together.
        /// </summary>
        private readonly ConcurrentDictionary<string, ConcurrentBag<SubscriptionClient>> _subscriptionClients =
            new ConcurrentDictionary<string, ConcurrentBag<SubscriptionClient>>();

        // bus-friendly descriptor for keeping track of the marshalling info
        private const string MarshallingDescriptorKey = "_mx:mk";

        // bus-friendly property for marking the "tenant" of the message
        private const string TenantKey = "tenant";

        protected IMarshallingPipelineFactory _marshallingPipelineFactory;
        protected string _marshallingToBusDescriptor;

        internal AzureBusSession(string busName, BusLayer layer, string environment, TokenProvider tokenProvider,
            string tenancy, string marshallingToBusDescriptor, IMarshallingPipelineFactory marshallingPipelineFactory)
        {
            Guard.ArgumentNotNullOrEmptyString(busName, "busName");
            Guard.ArgumentNotNullOrEmptyString(environment, "environment");
            Guard.ArgumentNotNull(tokenProvider, "tokenProvider");
            Guard.ArgumentNotNullOrEmptyString(tenancy, "tenancy");
            Guard.ArgumentNotNull(marshallingToBusDescriptor, "marshallingToBusDescriptor");
            Guard.ArgumentNotNull(marshallingPipelineFactory, "marshallingPipelineFactory");

            _marshallingToBusDescriptor = marshallingToBusDescriptor;
            _marshallingPipelineFactory = marshallingPipelineFactory;

            _busName = busName;
            _layer = layer;
            _environment = environment;
            _tokenProvider = tokenProvider;
            _tenancy = tenancy;

            // The namespace id becomes the host name. The messaging factory and the namespace
            // manager share this URI and the same token provider.
            string serviceBusUri = string.Format("sb://{0}.servicebus.windows.net", _busName.BusId(_layer, _environment));

            _messagingFactory = MessagingFactory.Create(serviceBusUri, new MessagingFactorySettings()
            {
                TokenProvider = _tokenProvider
            });

            _namespaceManager = new NamespaceManager(serviceBusUri, _tokenProvider);

            // The Descriptor of this marshaller is what gets stamped on every outgoing message
            // under MarshallingDescriptorKey.
            _marshallInto = _marshallingPipelineFactory.GetPipeline("identity"); // always go into default now
        }

        public string BusName
        {
            get { return _busName; }
        }

        public BusLayer Layer
        {
            get { return _layer; }
        }

        public string Environment
        {
            get { return _environment; }
        }

        public string BusId
        {
            get { return _busName.BusId(_layer, _environment); }
        }

        public async Task PublishMessageAsync<T>(T payload)
        {
            // validate that the namespace is valid for the type being created...
            var topicPath = typeof(T).ToTopicPath();

            // Publishing never creates topics; only EnsureSubscriptionAsync does. So a type with
            // no subscriber yet has its messages silently discarded, and every publish costs one
            // remote existence check.
            if (await _namespaceManager.TopicExistsAsync(topicPath).ConfigureAwait(false))
            {
                // The payload is mapped to a stream by the outgoing marshaller, and the message is
                // disposed once the send finishes or fails.
                using (var message = new BrokeredMessage(new DefaultToStreamMapper<T>(_marshallInto).MapFrom(payload)))
                {
                    // add the marshalling detail to the bus message... if it's missing we are going to have to reject it.
                    message.Properties.Add(MarshallingDescriptorKey, _marshallInto.Descriptor);

                    // add the tenant thing to the message...
                    message.Properties.Add(TenantKey, _tenancy);

                    // A fresh topic client is created for each message, and the finally block
                    // closes it even when SendAsync throws.
                    var topicClient = _messagingFactory.CreateTopicClient(topicPath);
                    try
                    {
                        await topicClient.SendAsync(message).ConfigureAwait(false);
                    }
                    finally
                    {
                        await topicClient.CloseAsync().ConfigureAwait(false);
                    }
                }
            }
            // otherwise the message is dropped
        }

        public Task SubscribeAsync<T>(ISubscriptionDescriptor descriptor, IAsyncMessageHandler<T> asyncHandler)
        {
            Guard.ArgumentNotNull(descriptor, "descriptor");
            Guard.ArgumentNotNull(asyncHandler, "asyncHandler");

            // The handler's HandleAsync becomes the per-message delegate, so both overloads share
            // one subscription path.
            return EnsureSubscriptionAsync<T>(descriptor, asyncHandler.HandleAsync);
        }

        public Task SubscribeAsync<T>(ISubscriptionDescriptor descriptor, IMessageHandlingScopeProvider<T> scopeProvider)
        {
            Guard.ArgumentNotNull(descriptor, "descriptor");
            Guard.ArgumentNotNull(scopeProvider, "scopeProvider");

            // One scope is created per message and disposed after its handler finishes or throws.
            // Exceptions still propagate, so the receive callback abandons the message.
            return EnsureSubscriptionAsync<T>(descriptor, async message =>
            {
                using (var scope = await scopeProvider.CreateScopeAsync(message).ConfigureAwait(false))
                {
                    await scope.CreateHandler().HandleAsync(message).ConfigureAwait(false);
                }
            });
        }

        /// <summary>
        /// The order is fixed: validate the descriptor against this session, idempotently create
        /// the topic and subscription, then attach a receive client. Topic and subscription
        /// creation are check-then-create, so they are skipped when the entity already exists.
        /// </summary>
        private async Task EnsureSubscriptionAsync<T>(ISubscriptionDescriptor descriptor, Func<T, Task> messageHandler)
        {
            var topicPath = typeof(T).ToTopicPath();

            // validation
            if (topicPath != descriptor.MessageTypeName)
            {
                // The descriptor must name the same topic that the generic type maps to; otherwise
                // the subscription would be wired to another type's messages.
                throw new InvalidOperationException(string.Format("Topic path {0} doesn't match message type {1}", topicPath, descriptor.MessageTypeName));
            }

            if(_tenancy != descriptor.Tenant)
            {
                // Because the descriptor tenant must equal the session tenancy, the filter built
                // below always targets this session's tenant.
                throw new InvalidOperationException(string.Format("Descriptor tenant {0} doesn't match current tenancy {1}", descriptor.Tenant, _tenancy));
            }

            // create the topic and subscription for destination messages...
            if (!await _namespaceManager.TopicExistsAsync(topicPath).ConfigureAwait(false))
            {
                // Topics that sit idle for 7 days are removed by the service, and unread messages
                // expire after 7 days.
                var topicDescription = new TopicDescription(topicPath)
                {
                    AutoDeleteOnIdle = TimeSpan.FromDays(7),
                    DefaultMessageTimeToLive = TimeSpan.FromDays(7)
                };

                await _namespaceManager.CreateTopicAsync(topicDescription).ConfigureAwait(false);
            }

            // An existing subscription keeps whatever filter it was created with. Changing
            // FilterExpression for an existing name has no effect until that subscription is
            // deleted.
            if (!await _namespaceManager.SubscriptionExistsAsync(topicPath, descriptor.Name).ConfigureAwait(false))
            {
                var subscriptionDescription = new SubscriptionDescription(topicPath, descriptor.Name)
                {
                    AutoDeleteOnIdle = TimeSpan.FromDays(7),
                    DefaultMessageTimeToLive = TimeSpan.FromDays(7),
                    EnableDeadLetteringOnFilterEvaluationExceptions = true,
                    EnableDeadLetteringOnMessageExpiration = true
                };

                // filter off the tenant in the message, but we also eventually need the ability to filter with the custom expression on the descriptor
                // we'll just concat the tenant segment with the descriptors expression... could be dicey...
                string existingFilterExpression = " 1=1 ";

                // Example: FilterExpression "Priority > 2" and tenant "o'neil" give "(Priority >
                // 2) AND user.Tenant = 'o''neil'". With no expression the result is "( 1=1 ) AND
                // user.Tenant = 'o''neil'".
                if (!string.IsNullOrWhiteSpace(descriptor.FilterExpression))
                {
                    existingFilterExpression = descriptor.FilterExpression;
                }

                if (!string.IsNullOrWhiteSpace(descriptor.Tenant))
                {
                    // Single quotes are doubled so the tenant stays one SQL string literal.
                    // ParseTenantFromFilter undoes this doubling when reading it back.
                    existingFilterExpression = string.Format("({0}) AND user.Tenant = '{1}'", existingFilterExpression, descriptor.Tenant.Replace("'", "''"));
                }

                var filter = new SqlFilter(existingFilterExpression);

                await _namespaceManager.CreateSubscriptionAsync(subscriptionDescription, filter).ConfigureAwait(false);
            }

            // now because of the way SB works, if consumer is loaded for type X but type Y subscribes to the same named topic
            // we're going to end up with B consuming messages that should have gone to A.
            // If we're not careful, we'll fail to deserialize (poor B...) but where that's not the case it will be
            // A LOT of undefined behavior.  (i.e. objects that are criticallyl different but have same properties and
            // can deserialize fine... etc.  Very dangerous to operate.
            var subscriptionClient = _messagingFactory.CreateSubscriptionClient(topicPath, descriptor.Name);
            // The name is lowercased for the key so that UnsubscribeAsync, which also lowercases,
            // finds this client.
            _subscriptionClients.GetOrAdd(topicPath + "/" + descriptor.Name?.ToLowerInvariant(), _ => new ConcurrentBag<SubscriptionClient>()).Add(subscriptionClient);
            subscriptionClient
                .OnMessageAsync(
                    async msg =>
                    {
                        T contractObject = default(T);
                        
                        // A message without the descriptor property throws InvalidDataException
                        // and never reaches the handler.
                        if (msg.Properties.ContainsKey(MarshallingDescriptorKey))
                        {
                            // demarshall the object from the bus without knowing what came into it
                            contractObject = new DefaultFromStreamMapper<T>(_marshallingPipelineFactory).MapFrom(msg.GetBody<Stream>());

                            // Demarshalling happens before this try, so only handler failures
                            // reach the explicit abandon below.
                            try
                            {
                                // attempt handling
                                await messageHandler(contractObject).ConfigureAwait(false);
                                // The message is completed only after the handler succeeds, so a
                                // failed handler leaves it available for redelivery.
                                await msg.CompleteAsync().ConfigureAwait(false);
                            }
                            catch (Exception)
                            {
                                // if the underlying handler fails, always abandon it to retry...
                                await msg.AbandonAsync().ConfigureAwait(false);

                                // rethrow to get the callback into Azure SB's exceptionhandler another way
                                throw;
                            }
                        }
                        else
                        {
                            throw new InvalidDataException("Message was missing expected marshalling information...");
                        }
                    });
        }

        public async Task UnsubscribeAsync<T>(ISubscriptionDescriptor descriptor)
        {
            await UnsubscribeAsync<T>(descriptor.Name).ConfigureAwait(false);
        }

        /// <summary>
        /// The lowercased name is used both for the local key and for the namespace calls below.
        /// </summary>
        public async Task UnsubscribeAsync<T>(string subscriptionName)
        {
            subscriptionName = subscriptionName?.ToLowerInvariant();
            var topicPath = typeof(T).ToTopicPath();

            ConcurrentBag<SubscriptionClient> clients;
            // TryRemove hands each bag to only one caller, so concurrent unsubscribes do not close
            // the same clients twice.
            if (_subscriptionClients.TryRemove(topicPath + "/" + subscriptionName, out clients))
            {
                foreach (var client in clients)
                {
                    await client.CloseAsync().ConfigureAwait(false);
                }
            }

            // get this subscriptino
            if (await _namespaceManager.SubscriptionExistsAsync(topicPath, subscriptionName).ConfigureAwait(false))
            {
                await _namespaceManager.DeleteSubscriptionAsync(topicPath, subscriptionName).ConfigureAwait(false);
            }

            // if zero left, delete the topic too
            if (await _namespaceManager.TopicExistsAsync(topicPath).ConfigureAwait(false))
            {
                // This holds the remaining subscription descriptions; the topic is deleted only
                // when that collection is empty.
                var numberOfSubscriptionsRemaining = await _namespaceManager.GetSubscriptionsAsync(topicPath).ConfigureAwait(false);
                if (numberOfSubscriptionsRemaining.Count() == 0)
                {
                    await _namespaceManager.DeleteTopicAsync(topicPath).ConfigureAwait(false);
                }
            }
        }

        public async Task<bool> HasSubscriptionAsync<T>(ISubscriptionDescriptor descriptor)
        {
            return await HasSubscriptionAsync<T>(descriptor.Name).ConfigureAwait(false);
        }

        /// <summary>
        /// Unlike UnsubscribeAsync, the name is passed as given, without lowercasing.
        /// </summary>
        public async Task<bool> HasSubscriptionAsync<T>(string subscriptionName)
        {
            string topicPath = typeof(T).ToTopicPath();

            return await _namespaceManager.SubscriptionExistsAsync(topicPath, subscriptionName).ConfigureAwait(false);
        }

        public async Task<IEnumerable<ISubscriptionDescriptor>> EnumerateSubscriptionsAsync<T>()
        {
            var results = new List<SubscriptionEnumerationResult>();

            // get this subscriptino
            var topicPath = typeof(T).ToTopicPath();

            var subscriptions = await _namespaceManager.GetSubscriptionsAsync(topicPath).ConfigureAwait(false);
            foreach (var sub in subscriptions)
            {
                var rules = await _namespaceManager.GetRulesAsync(topicPath, sub.Name).ConfigureAwait(false);
                // Only the first rule's filter is read. First() throws if a subscription has no
                // rules.
                var filter = rules.First().Filter.ToString();
                results.Add(new SubscriptionEnumerationResult(sub.Name, typeof(T), ParseTenantFromFilter(filter), filter));
            }

            return results;
        }

        public async Task<IEnumerable<ISubscriptionDescriptor>> EnumerateSubscriptionsAsync()
        {
            var results = new List<SubscriptionEnumerationResult>();

            // get this subscriptino
            var topics = await _namespaceManager.GetTopicsAsync().ConfigureAwait(false);
            foreach (var t in topics)
            {
                var subscriptions = await _namespaceManager.GetSubscriptionsAsync(t.Path).ConfigureAwait(false);
                foreach (var sub in subscriptions)
                {
                    var rules = await _namespaceManager.GetRulesAsync(t.Path, sub.Name).ConfigureAwait(false);
                    var filter = rules.First().Filter.ToString();
                    // The untyped overload reports the topic path string instead of a CLR type.
                    results.Add(new SubscriptionEnumerationResult(sub.Name, t.Path, ParseTenantFromFilter(filter), filter));
                }
            }

            return results;
        }

        /// <summary>
        /// Reads back the tenant from a filter built in EnsureSubscriptionAsync. It returns an
        /// empty string when the filter is blank, has no tenant clause, or has no closing quote.
        /// </summary>
        private string ParseTenantFromFilter(string filter)
        {
            if (string.IsNullOrWhiteSpace(filter))
            {
                return string.Empty;
            }

            // NOTE: Very brittle, but the only way to get here is through the EnsureSubscriptionAsync that sets up this filter format.
            string tenantLabel = "user.Tenant = '";
            int labelIndex = filter.IndexOf(tenantLabel);
            if (labelIndex < 0)
            {
                return string.Empty;
            }

            int startOfToken = labelIndex + tenantLabel.Length;
            int endOfToken = filter.IndexOf('\'', startOfToken);
            // A quote followed by another quote is an escaped quote, so the search skips past the
            // pair. Example: in "'o''neil'" the quote after o is doubled, so the search resumes
            // after it and stops at the quote after neil.
            while (endOfToken >= 0 && endOfToken + 1 < filter.Length && filter[endOfToken + 1] == '\'')
            {
                endOfToken = filter.IndexOf('\'', endOfToken + 2);
            }
            if (endOfToken < 0)
            {
                return string.Empty;
            }

            int length = endOfToken - startOfToken;

            // "o''neil" is un-escaped to "o'neil", reversing the doubling applied at subscription
            // creation.
            return filter.Substring(startOfToken, length).Replace("''", "'");
        }
    }
}
