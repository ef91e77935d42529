/*
 * Decorates an IRetryPolicy so that callers of its Execute and ExecuteAsync methods receive
 * platform exception types when retrying fails. Retry state and events live entirely in the inner
 * policy: the read-only properties report its values, and the event accessors forward
 * subscriptions to it. Each execute method hands the work straight to the inner policy and
 * translates only the four retry exception types. Anything else, including HttpRequestException,
 * passes through unchanged.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Brabefen.Cloud.Core.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Platform.Contracts;

namespace Brabefen.Cloud.Platform.Kernel
{
    /// <summary>
    /// Wrapper around the retry policy methods that, where appropriate,
    /// wraps the standard retry exceptions in platform specific ones.
    /// </summary>
    public class PlatformRetryPolicy : IPlatfromRetryPolicy, IRetryPolicy
    {
        /// <summary>
        /// Set once in the constructor and never null after that, so the members below use it
        /// without checks.
        /// </summary>
        readonly IRetryPolicy _retry;

        public PlatformRetryPolicy(IRetryPolicy retry)
        {
            if (retry == null)
            {
                throw new ArgumentNullException("retry");
            }

            _retry = retry;
        }

        #region Implementation of IRetryInformation

        /// <summary>
        /// Read from the inner policy on each access rather than cached here.
        /// </summary>
        public int CurrentRetryNumber
        {
            get { return _retry.CurrentRetryNumber; }
        }

        public Guid CurrentOperationId
        {
            get { return _retry.CurrentOperationId; }
        }

        #endregion

        #region Implementation of IRetryPolicy

        /// <summary>
        /// Events keep no delegates of their own, and this class never raises them. Add and remove
        /// go to the inner policy, so handlers subscribed through the wrapper also fire for work
        /// started directly on the inner policy.
        /// </summary>
        public event OnBeforeRetryHandler OnBeforeRetry
        {
            add { _retry.OnBeforeRetry += value; }
            remove { _retry.OnBeforeRetry -= value; }
        }

        public event EventHandler<OnIsTransientEventArgs> OnIsTransient
        {
            add { _retry.OnIsTransient += value; }
            remove { _retry.OnIsTransient -= value; }
        }

        public event EventHandler<OnIsThrottledEventArgs> OnIsThrottled
        {
            add { _retry.OnIsThrottled += value; }
            remove { _retry.OnIsThrottled -= value; }
        }

        public event EventHandler<OnOverrideDelayEventArgs> OnOverrideDelay
        {
            add { _retry.OnOverrideDelay += value; }
            remove { _retry.OnOverrideDelay -= value; }
        }

        public void Execute(Action action)
        {
            try
            {
                // The action runs only inside the inner policy, and this method adds no retries of
                // its own.
                _retry.Execute(action);
            }
            catch (TransientRetryExhaustedException e)
            {
                // C# uses the first matching catch clause, so the transient and throttled types
                // must stay above RetryExhaustedException. Each platform exception copies
                // RetriesAttempted, RecommendedDelay and Message, and takes the caught exception's
                // InnerException rather than the caught exception itself.
                throw new PlatformTransientRetryExhaustedException(e.RetriesAttempted, e.RecommendedDelay, e.Message, e.InnerException);
            }
            catch (ThrottledRetryExhaustedException e)
            {
                throw new PlatformThrottledRetryExhaustedException(e.RetriesAttempted, e.RecommendedDelay, e.Message, e.InnerException);
            }
            catch (RetryExhaustedException e)
            {
                throw new PlatformRetryExhaustedException(e.RetriesAttempted, e.RecommendedDelay, e.Message, e.InnerException);
            }
            catch (RetryCompensationException e)
            {
                // Unlike the exhausted cases, the compensation failure is kept whole as the inner
                // exception.
                throw new PlatformRetryCompensationException(e.Message, e);
            }
        }

        public TResult Execute<TResult>(Func<TResult> action)
        {
            try
            {
                // Same translation as Execute(Action). The action's return value is passed back
                // untouched.
                return _retry.Execute(action);
            }
            catch (TransientRetryExhaustedException e)
            {
                throw new PlatformTransientRetryExhaustedException(e.RetriesAttempted, e.RecommendedDelay, e.Message, e.InnerException);
            }
            catch (ThrottledRetryExhaustedException e)
            {
                throw new PlatformThrottledRetryExhaustedException(e.RetriesAttempted, e.RecommendedDelay, e.Message, e.InnerException);
            }
            catch (RetryExhaustedException e)
            {
                throw new PlatformRetryExhaustedException(e.RetriesAttempted, e.RecommendedDelay, e.Message, e.InnerException);
            }
            catch (RetryCompensationException e)
            {
                throw new PlatformRetryCompensationException(e.Message, e);
            }
        }

        public async Task<TResult> ExecuteAsync<TResult>(Func<Task<TResult>> taskFunc)
        {
            try
            {
                // Awaiting inside the try block is what lets failures of the returned task, and
                // not only synchronous throws, reach these catch clauses. ConfigureAwait(false)
                // lets the continuation, and with it the exception translation, run without
                // returning to the caller's synchronization context.
                return await _retry.ExecuteAsync(taskFunc).ConfigureAwait(false);
            }
            catch (TransientRetryExhaustedException e)
            {
                throw new PlatformTransientRetryExhaustedException(e.RetriesAttempted, e.RecommendedDelay, e.Message, e.InnerException);
            }
            catch (ThrottledRetryExhaustedException e)
            {
                throw new PlatformThrottledRetryExhaustedException(e.RetriesAttempted, e.RecommendedDelay, e.Message, e.InnerException);
            }
            catch (RetryExhaustedException e)
            {
                throw new PlatformRetryExhaustedException(e.RetriesAttempted, e.RecommendedDelay, e.Message, e.InnerException);
            }
            catch (RetryCompensationException e)
            {
                throw new PlatformRetryCompensationException(e.Message, e);
            }
        }

        public async Task<TResult> ExecuteAsync<TResult>(Func<Task<TResult>> taskFunc, CancellationToken cancellationToken)
        {
            try
            {
                // The token goes to the inner policy unchanged. Unlike PlatformRequestHandler,
                // this class translates no OperationCanceledException, so a cancellation reaches
                // the caller as it was thrown.
                return await _retry.ExecuteAsync(taskFunc, cancellationToken).ConfigureAwait(false);
            }
            catch (TransientRetryExhaustedException e)
            {
                throw new PlatformTransientRetryExhaustedException(e.RetriesAttempted, e.RecommendedDelay, e.Message, e.InnerException);
            }
            catch (ThrottledRetryExhaustedException e)
            {
                throw new PlatformThrottledRetryExhaustedException(e.RetriesAttempted, e.RecommendedDelay, e.Message, e.InnerException);
            }
            catch (RetryExhaustedException e)
            {
                throw new PlatformRetryExhaustedException(e.RetriesAttempted, e.RecommendedDelay, e.Message, e.InnerException);
            }
            catch (RetryCompensationException e)
            {
                throw new PlatformRetryCompensationException(e.Message, e);
            }
        }

        public async Task ExecuteAsync(Func<Task> action)
        {
            try
            {
                // Same translation for work that returns no result.
                await _retry.ExecuteAsync(action).ConfigureAwait(false);
            }
            catch (TransientRetryExhaustedException e)
            {
                throw new PlatformTransientRetryExhaustedException(e.RetriesAttempted, e.RecommendedDelay, e.Message, e.InnerException);
            }
            catch (ThrottledRetryExhaustedException e)
            {
                throw new PlatformThrottledRetryExhaustedException(e.RetriesAttempted, e.RecommendedDelay, e.Message, e.InnerException);
            }
            catch (RetryExhaustedException e)
            {
                throw new PlatformRetryExhaustedException(e.RetriesAttempted, e.RecommendedDelay, e.Message, e.InnerException);
            }
            catch (RetryCompensationException e)
            {
                throw new PlatformRetryCompensationException(e.Message, e);
            }
        }

        #endregion
    }
}
