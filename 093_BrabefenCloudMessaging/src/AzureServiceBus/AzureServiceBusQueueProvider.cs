using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces.Utilities;
using Brabefen.Cloud.Valet.Contracts;
using Microsoft.ServiceBus;
using Microsoft.ServiceBus.Messaging;
using Newtonsoft.Json;

namespace Brabefen.Cloud.Messaging.AzureServiceBus
{
    /// <summary>
    /// Queues on an Azure Service Bus namespace: each queue is a topic named scope-queueName with one subscription that
    /// takes every message; tokens come from the valet.
    /// </summary>
    public class AzureServiceBusQueueProvider : IQueueProvider
    {
        private const string SubscriptionName = "queue";
        private readonly string _storageScope;
        private readonly ITraceEventProvider _logger;
        private readonly NamespaceManager _namespaceManager;
        private readonly MessagingFactory _messagingFactory;

        public AzureServiceBusQueueProvider(string storageScope, string connectionString, string environment, ITraceEventProvider logger,
            IObjectResolutionProvider objectResolutionProvider, IValetClient valet)
        {
            Guard.ArgumentNotNullOrEmptyString(storageScope, nameof(storageScope));
            Guard.ArgumentNotNullOrEmptyString(connectionString, nameof(connectionString));
            Guard.ArgumentNotNull(valet, nameof(valet));
            _storageScope = storageScope;
            _logger = logger;
            var address = connectionString.TrimEnd('/');
            var tokenProvider = new AzureValetTokenProvider(valet, new Uri(address).Host.Split('.')[0]);
            _namespaceManager = new NamespaceManager(address, tokenProvider);
            _messagingFactory = MessagingFactory.Create(address, new MessagingFactorySettings { TokenProvider = tokenProvider });
        }

        private string FullName(string queueName) => $"{_storageScope}-{queueName}".ToLowerInvariant();

        public IQueue<T> CreateQueue<T>(string queueName) where T : class
        {
            var path = FullName(queueName);
            if (!_namespaceManager.TopicExistsAsync(path).GetAwaiter().GetResult())
            {
                _namespaceManager.CreateTopicAsync(new TopicDescription(path)).GetAwaiter().GetResult();
                _namespaceManager.CreateSubscriptionAsync(new SubscriptionDescription(path, SubscriptionName), new SqlFilter("1=1")).GetAwaiter().GetResult();
            }
            return new AzureServiceBusQueue<T>(this, path);
        }

        public IQueue<T> GetQueue<T>(string queueName) where T : class => CreateQueue<T>(queueName);

        public void DeleteQueue(string queueName)
        {
            _namespaceManager.DeleteTopicAsync(FullName(queueName)).GetAwaiter().GetResult();
        }

        private sealed class AzureServiceBusQueue<T> : IQueue<T> where T : class
        {
            private readonly AzureServiceBusQueueProvider _provider;
            private readonly string _path;
            private readonly TopicClient _sender;
            private readonly BlockingCollection<T> _received = new BlockingCollection<T>();

            public AzureServiceBusQueue(AzureServiceBusQueueProvider provider, string path)
            {
                _provider = provider;
                _path = path;
                _sender = provider._messagingFactory.CreateTopicClient(path);
                provider._messagingFactory.CreateSubscriptionClient(path, SubscriptionName).OnMessageAsync(async message =>
                {
                    using (var reader = new StreamReader(message.GetBody<Stream>(), Encoding.UTF8))
                    {
                        _received.Add(JsonConvert.DeserializeObject<T>(reader.ReadToEnd()));
                    }
                    await message.CompleteAsync().ConfigureAwait(false);
                });
            }

            public event EventHandler<T> OnSentToDeadLetterQueue;

            public void Put(T message)
            {
                using (var body = new MemoryStream(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(message))))
                {
                    _sender.SendAsync(new BrokeredMessage(body)).GetAwaiter().GetResult();
                }
            }

            public T Get() => _received.TryTake(out var message, TimeSpan.FromSeconds(1)) ? message : null;

            public IEnumerable<T> Get(int count) => Get(count, TimeSpan.Zero);

            public IEnumerable<T> Get(int count, TimeSpan visibilityTimeout)
            {
                var messages = new List<T>();
                for (T message; messages.Count < count && (message = Get()) != null;)
                {
                    messages.Add(message);
                }
                return messages;
            }

            public bool DeleteMessage(T message) => true;

            public int GetCount() => _received.Count;

            public void Clear()
            {
                while (_received.TryTake(out _)) { }
            }

            public void DeleteQueue() => _provider._namespaceManager.DeleteTopicAsync(_path).GetAwaiter().GetResult();

            public void Dispose() => _received.Dispose();
        }
    }
}
