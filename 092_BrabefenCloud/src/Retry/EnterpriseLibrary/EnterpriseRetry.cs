using System;
using System.Threading;
using System.Threading.Tasks;
using Brabefen.Cloud.Core.Server.Interfaces;

namespace Brabefen.Cloud.Retry.EnterpriseLibrary
{
    /// <summary>
    /// Retries an action while its failures are transient (incremental delay) or throttled (backoff
    /// from minThrottleBackoff by deltaThrottleBackoff, capped by maxThrottleBackoff). Listeners decide
    /// through OnIsTransient and OnIsThrottled; anything else is rethrown at once.
    /// </summary>
    public class EnterpriseRetry : IRetryPolicy
    {
        private readonly ITraceEventProvider _logger;
        private readonly string _name;
        private readonly int _retryCount;
        private readonly TimeSpan _initialInterval;
        private readonly TimeSpan _increment;
        private readonly TimeSpan _minThrottleBackoff;
        private readonly TimeSpan _maxThrottleBackoff;
        private readonly TimeSpan _deltaThrottleBackoff;
        private readonly AsyncLocal<int> _currentRetry = new AsyncLocal<int>();
        private readonly AsyncLocal<Guid> _operationId = new AsyncLocal<Guid>();

        public EnterpriseRetry(ITraceEventProvider logger, string name, int retryCount, TimeSpan initialInterval, TimeSpan increment,
            TimeSpan minThrottleBackoff, TimeSpan maxThrottleBackoff, TimeSpan deltaThrottleBackoff)
        {
            _logger = logger;
            _name = name;
            _retryCount = retryCount;
            _initialInterval = initialInterval;
            _increment = increment;
            _minThrottleBackoff = minThrottleBackoff;
            _maxThrottleBackoff = maxThrottleBackoff;
            _deltaThrottleBackoff = deltaThrottleBackoff;
        }

        public int CurrentRetryNumber => _currentRetry.Value;
        public Guid CurrentOperationId => _operationId.Value;

        public event OnBeforeRetryHandler OnBeforeRetry;
        public event EventHandler<OnIsTransientEventArgs> OnIsTransient;
        public event EventHandler<OnIsThrottledEventArgs> OnIsThrottled;
        public event EventHandler<OnOverrideDelayEventArgs> OnOverrideDelay;

        public void Execute(Action action)
        {
            Execute<object>(() => { action(); return null; });
        }

        public TResult Execute<TResult>(Func<TResult> action)
        {
            return ExecuteAsync(() => Task.FromResult(action())).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        public Task ExecuteAsync(Func<Task> action)
        {
            return ExecuteAsync<object>(async () => { await action().ConfigureAwait(false); return null; });
        }

        public Task<TResult> ExecuteAsync<TResult>(Func<Task<TResult>> taskFunc)
        {
            return ExecuteAsync(taskFunc, CancellationToken.None);
        }

        public async Task<TResult> ExecuteAsync<TResult>(Func<Task<TResult>> taskFunc, CancellationToken cancellationToken)
        {
            _operationId.Value = Guid.NewGuid();
            for (var attempt = 0; ; attempt++)
            {
                _currentRetry.Value = attempt;
                cancellationToken.ThrowIfCancellationRequested();
                Exception failure;
                try
                {
                    return await taskFunc().ConfigureAwait(false);
                }
                catch (Exception ex) when (!(ex is OperationCanceledException) || ex is RetryExhaustedException)
                {
                    failure = ex;
                }

                var throttled = new OnIsThrottledEventArgs(failure);
                OnIsThrottled?.Invoke(this, throttled);
                var transient = new OnIsTransientEventArgs(failure);
                if (!throttled.IsThrottled)
                {
                    OnIsTransient?.Invoke(this, transient);
                    if (!transient.Result)
                        throw Rethrow(failure);
                }

                var delay = throttled.IsThrottled
                    ? Min(_maxThrottleBackoff, _minThrottleBackoff + TimeSpan.FromTicks(_deltaThrottleBackoff.Ticks * attempt))
                    : _initialInterval + TimeSpan.FromTicks(_increment.Ticks * attempt);
                var overrideDelay = new OnOverrideDelayEventArgs(failure, attempt + 1, delay) { IsThrottled = throttled.IsThrottled };
                OnOverrideDelay?.Invoke(this, overrideDelay);
                delay = overrideDelay.ComputedDelay;

                if (attempt >= _retryCount)
                {
                    var message = $"Retry policy '{_name}' gave up after {attempt} retries: {failure.Message}";
                    _logger?.TraceWarning(message);
                    if (throttled.IsThrottled)
                        throw new ThrottledRetryExhaustedException(attempt, delay, message, failure);
                    throw new TransientRetryExhaustedException(attempt, delay, message, failure);
                }

                _logger?.TraceInfo("Retry policy '{0}': attempt {1} failed ({2}); retrying in {3}.", _name, attempt + 1, failure.Message, delay);
                if (OnBeforeRetry != null)
                {
                    try { await OnBeforeRetry(this, new OnBeforeRetryEventArgs(attempt + 1, delay, failure)).ConfigureAwait(false); }
                    catch (Exception ex) { throw new RetryCompensationException($"Retry policy '{_name}' could not prepare the next attempt.", ex); }
                }
                if (delay > TimeSpan.Zero)
                    await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
            }
        }

        private static TimeSpan Min(TimeSpan a, TimeSpan b) => a < b ? a : b;

        private static Exception Rethrow(Exception failure)
        {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
            return failure;
        }
    }

    public class EnterpriseRetryFactory : IRetryFactory
    {
        private readonly ITraceEventProvider _logger;

        public EnterpriseRetryFactory(ITraceEventProvider logger)
        {
            _logger = logger;
        }

        public IRetryPolicy GetRetryPolicy(string name, int retryCount, TimeSpan retryInitialInterval, TimeSpan retryIncrement,
            TimeSpan firstFastRetryInterval, TimeSpan secondFastRetryInterval, TimeSpan thirdFastRetryInterval)
        {
            return new EnterpriseRetry(_logger, name, retryCount, retryInitialInterval, retryIncrement,
                firstFastRetryInterval, secondFastRetryInterval, thirdFastRetryInterval);
        }
    }
}
