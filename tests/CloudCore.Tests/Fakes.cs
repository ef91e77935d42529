using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Storage;

namespace CloudCore.Tests
{
    /// <summary>Entity storage in memory, keyed by the [SqlKey] properties (SQL Server is not on this machine).</summary>
    public class MemoryStorage<T> : IEntityStorageProvider<T> where T : ITenantDataEntity
    {
        public static readonly ConcurrentDictionary<string, T> Rows = new ConcurrentDictionary<string, T>();

        private static string Key(T entity) => string.Join("|", typeof(T).GetProperties()
            .Where(p => p.IsDefined(typeof(SqlKeyAttribute), true)).Select(p => Convert.ToString(p.GetValue(entity))));

        public T Create(T entity) { if (!Rows.TryAdd(Key(entity), entity)) throw new InvalidOperationException("exists"); return entity; }
        public T Fetch(T entityWithCriteria) => Rows.TryGetValue(Key(entityWithCriteria), out var row) ? row : default(T);
        public IEnumerable<T> ExecuteQuery(IFilterExpression query) => Rows.Values.Where(r => Matches(r, query)).ToList();
        public IEnumerable<T> ExecuteQuery(IQueryOptions queryOptions) => ExecuteQuery(queryOptions?.Where);
        public T Update(T entity) { Rows[Key(entity)] = entity; return entity; }

        public T UpdateProperties(T entity, IEnumerable<string> properties)
        {
            var row = Fetch(entity);
            foreach (var name in properties)
            {
                var p = typeof(T).GetProperty(name);
                p.SetValue(row, p.GetValue(entity));
            }
            return row;
        }

        public bool Delete(T entity) => Rows.TryRemove(Key(entity), out _);
        public int Delete(IQueryOptions queryOptions) => ExecuteQuery(queryOptions).Count(Delete);
        public int Count(T entityWithCriteria) => Fetch(entityWithCriteria) == null ? 0 : 1;
        public int Count(IQueryOptions queryOptions) => ExecuteQuery(queryOptions).Count();
        public bool HasCapability(StorageCapabilities toCheck) => true;

        private static bool Matches(T row, IFilterExpression filter)
        {
            switch (filter)
            {
                case null: return true;
                case AndFilterExpression and: return and.Children.All(c => Matches(row, c));
                case OrFilterExpression or: return or.Children.Any(c => Matches(row, c));
                case CompositeFilterExpression c when c.Operand == FilterOperand.Equals:
                    return Equals(Convert.ToString(typeof(T).GetProperty(c.PropertyName)?.GetValue(row)), Convert.ToString(c.Value));
                default: return true;
            }
        }
    }

    /// <summary>Queues in memory: a read puts the message at the back until it is deleted; the third read sends it to the dead letters.</summary>
    public class MemoryQueueProvider : IQueueProvider
    {
        public readonly ConcurrentDictionary<string, object> Queues = new ConcurrentDictionary<string, object>();

        public IQueue<T> CreateQueue<T>(string queueName) where T : class => (IQueue<T>)Queues.GetOrAdd(queueName, n => new MemoryQueue<T>());
        public IQueue<T> GetQueue<T>(string queueName) where T : class => Queues.TryGetValue(queueName, out var q) ? (IQueue<T>)q : null;
        public void DeleteQueue(string queueName) => Queues.TryRemove(queueName, out _);
    }

    public class MemoryQueue<T> : IQueue<T> where T : class
    {
        private readonly List<T> _messages = new List<T>();
        private readonly Dictionary<T, int> _reads = new Dictionary<T, int>();
        public event EventHandler<T> OnSentToDeadLetterQueue;

        public void Put(T message) { lock (_messages) _messages.Add(message); }
        public T Get() => Get(1).FirstOrDefault();
        public IEnumerable<T> Get(int count) => Get(count, TimeSpan.Zero);

        public IEnumerable<T> Get(int count, TimeSpan visibilityTimeout)
        {
            T message;
            lock (_messages)
            {
                if (_messages.Count == 0) return new T[0];
                message = _messages[0];
                _messages.RemoveAt(0);
                _reads[message] = _reads.TryGetValue(message, out var n) ? n + 1 : 1;
                if (_reads[message] <= 2) { _messages.Add(message); return new[] { message }; }
            }
            OnSentToDeadLetterQueue?.Invoke(this, message);
            return new T[0];
        }

        public bool DeleteMessage(T message) { lock (_messages) return _messages.Remove(message); }
        public int GetCount() { lock (_messages) return _messages.Count; }
        public void Clear() { lock (_messages) _messages.Clear(); }
        public void DeleteQueue() => Clear();
        public void Dispose() { }
    }
}
