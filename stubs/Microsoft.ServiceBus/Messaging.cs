// Stands in for Microsoft.ServiceBus.NamespaceManager and Microsoft.ServiceBus.Messaging (MessagingFactory,
// TopicClient, SubscriptionClient, BrokeredMessage, descriptions, SqlFilter) of the Azure Service Bus client.
// The namespaces, topics and subscriptions live in this process; nothing goes over the network. Every
// operation first asks the namespace's TokenProvider for a token, as the service demands one.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.ServiceBus.Messaging;

namespace Microsoft.ServiceBus
{
    public class NamespaceManager
    {
        private readonly InMemoryNamespace _ns;

        public NamespaceManager(string address, TokenProvider tokenProvider)
        {
            _ns = InMemoryNamespace.Get(address, tokenProvider);
        }

        public async Task<bool> TopicExistsAsync(string path) { await _ns.AuthorizeAsync(path); return _ns.Topics.ContainsKey(path); }

        public async Task<TopicDescription> CreateTopicAsync(TopicDescription description)
        {
            await _ns.AuthorizeAsync(description.Path);
            if (!_ns.Topics.TryAdd(description.Path, new InMemoryTopic(description)))
                throw new MessagingEntityAlreadyExistsException(description.Path);
            return description;
        }

        public async Task DeleteTopicAsync(string path) { await _ns.AuthorizeAsync(path); _ns.Topics.TryRemove(path, out _); }

        public async Task<IEnumerable<TopicDescription>> GetTopicsAsync() { await _ns.AuthorizeAsync(""); return _ns.Topics.Values.Select(t => t.Description).ToList(); }

        public async Task<bool> SubscriptionExistsAsync(string topicPath, string name)
        {
            await _ns.AuthorizeAsync(topicPath);
            return _ns.Topics.TryGetValue(topicPath, out var topic) && topic.Subscriptions.ContainsKey(name);
        }

        public async Task<SubscriptionDescription> CreateSubscriptionAsync(SubscriptionDescription description, Filter filter)
        {
            await _ns.AuthorizeAsync(description.TopicPath);
            if (!_ns.Topics.TryGetValue(description.TopicPath, out var topic))
                throw new MessagingEntityNotFoundException(description.TopicPath);
            if (!topic.Subscriptions.TryAdd(description.Name, new InMemorySubscription(description, filter)))
                throw new MessagingEntityAlreadyExistsException(description.Name);
            return description;
        }

        public async Task DeleteSubscriptionAsync(string topicPath, string name)
        {
            await _ns.AuthorizeAsync(topicPath);
            if (_ns.Topics.TryGetValue(topicPath, out var topic) && topic.Subscriptions.TryRemove(name, out var sub))
                sub.Close();
        }

        public async Task<IEnumerable<SubscriptionDescription>> GetSubscriptionsAsync(string topicPath)
        {
            await _ns.AuthorizeAsync(topicPath);
            return _ns.Topics.TryGetValue(topicPath, out var topic) ? topic.Subscriptions.Values.Select(s => s.Description).ToList() : new List<SubscriptionDescription>();
        }

        public async Task<IEnumerable<RuleDescription>> GetRulesAsync(string topicPath, string subscriptionName)
        {
            await _ns.AuthorizeAsync(topicPath);
            var sub = _ns.Topics[topicPath].Subscriptions[subscriptionName];
            return new[] { new RuleDescription { Filter = sub.Filter } };
        }
    }

    /// <summary>One service bus namespace: its topics, and the token provider its callers authenticate with.</summary>
    internal class InMemoryNamespace
    {
        private static readonly ConcurrentDictionary<string, InMemoryNamespace> All = new ConcurrentDictionary<string, InMemoryNamespace>(StringComparer.OrdinalIgnoreCase);
        public readonly ConcurrentDictionary<string, InMemoryTopic> Topics = new ConcurrentDictionary<string, InMemoryTopic>(StringComparer.OrdinalIgnoreCase);
        private string _address;
        public TokenProvider TokenProvider;

        public static InMemoryNamespace Get(string address, TokenProvider tokenProvider)
        {
            var ns = All.GetOrAdd(address.TrimEnd('/'), a => new InMemoryNamespace { _address = a });
            ns.TokenProvider = tokenProvider ?? ns.TokenProvider;
            return ns;
        }

        public async Task AuthorizeAsync(string path)
        {
            if (TokenProvider == null) throw new UnauthorizedAccessException("No token provider.");
            var token = await TokenProvider.GetTokenAsync(_address + "/" + path, "Manage", false, TimeSpan.FromMinutes(1)).ConfigureAwait(false);
            if (token == null || token.ValidTo <= DateTime.UtcNow) throw new UnauthorizedAccessException("The token has expired.");
        }
    }

    internal class InMemoryTopic
    {
        public InMemoryTopic(TopicDescription description) { Description = description; }
        public readonly TopicDescription Description;
        public readonly ConcurrentDictionary<string, InMemorySubscription> Subscriptions = new ConcurrentDictionary<string, InMemorySubscription>(StringComparer.OrdinalIgnoreCase);
    }

    internal class InMemorySubscription
    {
        private readonly BlockingCollection<BrokeredMessage> _messages = new BlockingCollection<BrokeredMessage>();
        private readonly CancellationTokenSource _closed = new CancellationTokenSource();

        public InMemorySubscription(SubscriptionDescription description, Filter filter) { Description = description; Filter = filter; }
        public readonly SubscriptionDescription Description;
        public readonly Filter Filter;

        public void Deliver(BrokeredMessage message) => _messages.Add(message);

        /// <summary>Hands each message to the callback until the subscription or the client closes; an abandoned message comes again, up to MaxDeliveryCount times.</summary>
        public void Pump(Func<BrokeredMessage, Task> callback, CancellationToken clientClosed)
        {
            Task.Run(async () =>
            {
                try
                {
                    foreach (var message in _messages.GetConsumingEnumerable(CancellationTokenSource.CreateLinkedTokenSource(_closed.Token, clientClosed).Token))
                    {
                        message.DeliveryCount++;
                        try { await callback(message).ConfigureAwait(false); }
                        catch (Exception) { }
                        if (message.Abandoned && message.DeliveryCount < Description.MaxDeliveryCount)
                        {
                            message.Abandoned = false;
                            _messages.Add(message);
                        }
                    }
                }
                catch (OperationCanceledException) { }
            });
        }

        public void Close() => _closed.Cancel();
    }
}

namespace Microsoft.ServiceBus.Messaging
{
    public class MessagingFactorySettings
    {
        public TokenProvider TokenProvider { get; set; }
    }

    public class MessagingFactory
    {
        private readonly InMemoryNamespace _ns;

        private MessagingFactory(InMemoryNamespace ns) { _ns = ns; }

        public static MessagingFactory Create(string address, MessagingFactorySettings settings)
            => new MessagingFactory(InMemoryNamespace.Get(address, settings?.TokenProvider));

        public TopicClient CreateTopicClient(string path) => new TopicClient(_ns, path);

        public SubscriptionClient CreateSubscriptionClient(string topicPath, string name) => new SubscriptionClient(_ns, topicPath, name);
    }

    public class TopicClient
    {
        private readonly InMemoryNamespace _ns;
        private readonly string _path;

        internal TopicClient(InMemoryNamespace ns, string path) { _ns = ns; _path = path; }

        /// <summary>Gives the message to every subscription whose filter it matches.</summary>
        public async Task SendAsync(BrokeredMessage message)
        {
            await _ns.AuthorizeAsync(_path).ConfigureAwait(false);
            if (!_ns.Topics.TryGetValue(_path, out var topic))
                throw new MessagingEntityNotFoundException(_path);
            foreach (var sub in topic.Subscriptions.Values.Where(s => s.Filter.Match(message)))
                sub.Deliver(message.Copy());
        }

        public Task CloseAsync() => Task.CompletedTask;
    }

    public class SubscriptionClient
    {
        private readonly InMemoryNamespace _ns;
        private readonly string _topicPath;
        private readonly string _name;

        private readonly CancellationTokenSource _closed = new CancellationTokenSource();

        internal SubscriptionClient(InMemoryNamespace ns, string topicPath, string name) { _ns = ns; _topicPath = topicPath; _name = name; }

        public void OnMessageAsync(Func<BrokeredMessage, Task> callback)
        {
            _ns.AuthorizeAsync(_topicPath).ConfigureAwait(false).GetAwaiter().GetResult();
            _ns.Topics[_topicPath].Subscriptions[_name].Pump(callback, _closed.Token);
        }

        /// <summary>Stops this client's message pump.</summary>
        public Task CloseAsync() { _closed.Cancel(); return Task.CompletedTask; }
    }

    public class BrokeredMessage : IDisposable
    {
        private readonly byte[] _body;

        public BrokeredMessage(Stream body)
        {
            using (var copy = new MemoryStream()) { body.CopyTo(copy); _body = copy.ToArray(); }
        }

        public IDictionary<string, object> Properties { get; } = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        public int DeliveryCount { get; internal set; }
        public bool Completed { get; private set; }
        internal bool Abandoned;

        public T GetBody<T>()
        {
            if (typeof(T) != typeof(Stream)) throw new NotSupportedException("Only stream bodies are supported.");
            return (T)(object)new MemoryStream(_body, false);
        }

        public Task CompleteAsync() { Completed = true; return Task.CompletedTask; }
        public Task AbandonAsync() { Abandoned = true; return Task.CompletedTask; }
        public void Dispose() { }

        internal BrokeredMessage Copy()
        {
            var copy = new BrokeredMessage(new MemoryStream(_body));
            foreach (var p in Properties) copy.Properties[p.Key] = p.Value;
            return copy;
        }
    }

    public class TopicDescription
    {
        public TopicDescription(string path) { Path = path; }
        public string Path { get; }
        public TimeSpan AutoDeleteOnIdle { get; set; }
        public TimeSpan DefaultMessageTimeToLive { get; set; }
    }

    public class SubscriptionDescription
    {
        public SubscriptionDescription(string topicPath, string name) { TopicPath = topicPath; Name = name; }
        public string TopicPath { get; }
        public string Name { get; }
        public TimeSpan AutoDeleteOnIdle { get; set; }
        public TimeSpan DefaultMessageTimeToLive { get; set; }
        public bool EnableDeadLetteringOnFilterEvaluationExceptions { get; set; }
        public bool EnableDeadLetteringOnMessageExpiration { get; set; }
        public int MaxDeliveryCount { get; set; } = 10;
    }

    public abstract class Filter
    {
        public abstract bool Match(BrokeredMessage message);
    }

    /// <summary>A SQL-like filter; this stand-in evaluates its "user.Property = 'value'" terms joined by AND (and 1=1).</summary>
    public class SqlFilter : Filter
    {
        private static readonly Regex Term = new Regex(@"user\.(\w+)\s*=\s*'((?:[^']|'')*)'", RegexOptions.IgnoreCase);

        public SqlFilter(string sqlExpression) { SqlExpression = sqlExpression; }

        public string SqlExpression { get; }

        public override bool Match(BrokeredMessage message)
        {
            return Term.Matches(SqlExpression).Cast<Match>().All(m =>
                message.Properties.TryGetValue(m.Groups[1].Value, out var v) && Convert.ToString(v) == m.Groups[2].Value.Replace("''", "'"));
        }

        public override string ToString() => SqlExpression;
    }

    public class RuleDescription
    {
        public Filter Filter { get; set; }
    }

    public class MessagingEntityAlreadyExistsException : Exception
    {
        public MessagingEntityAlreadyExistsException(string entity) : base($"The messaging entity '{entity}' already exists.") { }
    }

    public class MessagingEntityNotFoundException : Exception
    {
        public MessagingEntityNotFoundException(string entity) : base($"The messaging entity '{entity}' was not found.") { }
    }
}
