using System;
using System.Threading;
using System.Threading.Tasks;

namespace Brabefen.Cloud.Core.Server.Interfaces
{
    public interface IRetryInformation
    {
        int CurrentRetryNumber { get; }
        Guid CurrentOperationId { get; }
    }

    /// <summary>Runs an action again while its failures are judged transient or throttled.</summary>
    public interface IRetryPolicy : IRetryInformation
    {
        event OnBeforeRetryHandler OnBeforeRetry;
        event EventHandler<OnIsTransientEventArgs> OnIsTransient;
        event EventHandler<OnIsThrottledEventArgs> OnIsThrottled;
        event EventHandler<OnOverrideDelayEventArgs> OnOverrideDelay;
        void Execute(Action action);
        TResult Execute<TResult>(Func<TResult> action);
        Task<TResult> ExecuteAsync<TResult>(Func<Task<TResult>> taskFunc);
        Task<TResult> ExecuteAsync<TResult>(Func<Task<TResult>> taskFunc, CancellationToken cancellationToken);
        Task ExecuteAsync(Func<Task> action);
    }

    public interface IRetryFactory
    {
        IRetryPolicy GetRetryPolicy(string name, int retryCount, TimeSpan retryInitialInterval, TimeSpan retryIncrement,
            TimeSpan firstFastRetryInterval, TimeSpan secondFastRetryInterval, TimeSpan thirdFastRetryInterval);
    }

    public static class RetryFactoryExtensions
    {
        /// <summary>The same policy, for callers that name the arguments after the backoff they mean.</summary>
        public static IRetryPolicy GetRetryPolicy(this IRetryFactory factory, string descriptor, int maxRetryCount, TimeSpan minBackoff,
            TimeSpan retryIncrement, TimeSpan maxBackoff, TimeSpan retryWindow, TimeSpan retryOnTimeout)
        {
            return factory.GetRetryPolicy(descriptor, maxRetryCount, minBackoff, retryIncrement, maxBackoff, retryWindow, retryOnTimeout);
        }
    }

    public delegate Task OnBeforeRetryHandler(object sender, OnBeforeRetryEventArgs e);

    public class OnBeforeRetryEventArgs : EventArgs
    {
        public OnBeforeRetryEventArgs(int retryCount, TimeSpan delay, Exception exception)
        {
            RetryCount = retryCount; Delay = delay; Exception = exception;
        }
        public int RetryCount { get; }
        public TimeSpan Delay { get; }
        public Exception Exception { get; }
    }

    public class OnIsTransientEventArgs : EventArgs
    {
        public OnIsTransientEventArgs(Exception exception) { Exception = exception; }
        public Exception Exception { get; }
        /// <summary>True when the failure should be retried.</summary>
        public bool Result { get; set; }
    }

    public class OnIsThrottledEventArgs : EventArgs
    {
        public OnIsThrottledEventArgs(Exception exception) { Exception = exception; }
        public Exception Exception { get; }
        public bool IsThrottled { get; set; }
        public bool Result { get => IsThrottled; set => IsThrottled = value; }
    }

    public class OnOverrideDelayEventArgs : EventArgs
    {
        public OnOverrideDelayEventArgs(Exception exception, int retryCount, TimeSpan computedDelay)
        {
            Exception = exception; RetryCount = retryCount; ComputedDelay = computedDelay;
        }
        public Exception Exception { get; }
        public int RetryCount { get; }
        public TimeSpan ComputedDelay { get; set; }
        /// <summary>True when the failure was judged a throttling answer (OnIsThrottled).</summary>
        public bool IsThrottled { get; set; }
    }

    public class RetryExhaustedException : OperationCanceledException
    {
        public RetryExhaustedException(int retriesAttempted, TimeSpan recommendedDelay, string message, Exception innerException)
            : base(message, innerException)
        {
            RetriesAttempted = retriesAttempted;
            RecommendedDelay = recommendedDelay;
        }
        public int RetriesAttempted { get; }
        public TimeSpan RecommendedDelay { get; }
    }

    public class TransientRetryExhaustedException : RetryExhaustedException
    {
        public TransientRetryExhaustedException(int retriesAttempted, TimeSpan recommendedDelay, string message, Exception innerException)
            : base(retriesAttempted, recommendedDelay, message, innerException) { }
    }

    public class ThrottledRetryExhaustedException : RetryExhaustedException
    {
        public ThrottledRetryExhaustedException(int retriesAttempted, TimeSpan recommendedDelay, string message, Exception innerException)
            : base(retriesAttempted, recommendedDelay, message, innerException) { }
    }

    /// <summary>A failure raised while compensating a failed attempt.</summary>
    public class RetryCompensationException : ApplicationException
    {
        public RetryCompensationException(string message, Exception innerException) : base(message, innerException) { }
    }
}
