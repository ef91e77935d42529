using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Brabefen.Cloud.Core.Server.Interfaces
{
    /// <summary>A message queue; disposing it releases its connection.</summary>
    public interface IQueue<T> : IDisposable where T : class
    {
        void Put(T message);
        T Get();
        IEnumerable<T> Get(int count);
        IEnumerable<T> Get(int count, TimeSpan visibilityTimeout);
        bool DeleteMessage(T message);
        int GetCount();
        void Clear();
        void DeleteQueue();
        /// <summary>Raised when a message that failed too often is moved aside.</summary>
        event EventHandler<T> OnSentToDeadLetterQueue;
    }

    public interface IQueueProvider
    {
        IQueue<T> CreateQueue<T>(string queueName) where T : class;
        IQueue<T> GetQueue<T>(string queueName) where T : class;
        void DeleteQueue(string queueName);
    }

    /// <summary>What the pump does with a message once it was handled.</summary>
    public enum MessageDisposition { Finish, Abandon, Deny }

    public enum HealthDisposition { Healthy, Degraded, Unhealthy }

    public class HealthCheckResult
    {
        public HealthDisposition Disposition { get; set; }
        public TimeSpan? RetryAfter { get; set; }
        public static HealthCheckResult Healthy() => new HealthCheckResult { Disposition = HealthDisposition.Healthy };
        public static HealthCheckResult Unhealthy(TimeSpan? retryAfter = null) => new HealthCheckResult { Disposition = HealthDisposition.Unhealthy, RetryAfter = retryAfter };
    }

    /// <summary>How the pump reacts when a handler throws.</summary>
    public enum ErrorPolicy { Ignore, Throw, AbandonAndThrow, AbandonAndThrowAndNotify, LogAndNotify, LogAndCancelWithLastError }

    public class MessagePumpErrorEventArgs : EventArgs
    {
        public Exception Exception { get; set; }
        public object MessagePayload { get; set; }
    }

    public delegate Task<MessageDisposition> MessageHandlerAsync<T>(T message);
    public delegate Task<HealthCheckResult> HealthCheckHandlerAsync<T>(Type messageType);
    public delegate void MessageErrorHandler<T>(object sender, MessagePumpErrorEventArgs e);
    public delegate void MessagePoisonStatusHandler<T>(T message);

    public interface IMessagePump<T> where T : class
    {
        void Start();
        void Stop();
        void Drain();
    }
}
