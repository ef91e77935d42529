/*
 * Polls a named queue on a timer, hands each message to OnMessage, and then deletes or leaves the
 * message according to the disposition the handler returns. The timer starts ticking in the
 * constructor, but a tick does work only after Start, or once after Drain, and only until the host
 * cancellation token is cancelled. Each tick holds a reader lock on HandlersLock while it takes
 * slots from the Handlers semaphore, one per message. As a result, at most MaxDegreeOfParallelism
 * handlers run at once, and changing that property waits for running ticks to leave the lock. A
 * cached health check gates every read, and ErrorPolicy decides whether failures are logged,
 * rethrown, reported through OnError or turned into cancellation of the host token.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using Nito.AsyncEx;

using Brabefen.Cloud.Core.Server.Interfaces;

namespace Brabefen.Cloud.Core.Server.Utilities
{
    /// <summary>
    /// Background agent which polls and reads messages off of an MQ type, passing them off to within for further processing.
    /// Message queues should not only be read, but also parsed to combat issues with poison messages.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class MessagePump<T> : IDisposable, IMessagePump<T> where T : class
    {
        /// <summary>
        /// Poll cycles are the readers; the only writer is the MaxDegreeOfParallelism setter, which
        /// swaps the semaphore.
        /// </summary>
        private AsyncReaderWriterLock _handlersLock = new AsyncReaderWriterLock();
        /// <summary>
        /// One slot, matching the default parallelism of 1.
        /// </summary>
        private Semaphore _handlers = new Semaphore(1, 1);
        /// <summary>
        /// Raw value as set; the property reads zero or a negative value as 1.
        /// </summary>
        private int _maxDegreeOfParallelism = 1;
        private Timer _timer;
        private ErrorPolicy _errorPolicy = ErrorPolicy.Ignore;
        /// <summary>
        /// Set by Start; cleared by Stop, Drain, cancellation and Dispose.
        /// </summary>
        private bool _polling = false;
        /// <summary>
        /// Lets the next poll cycle run after polling has stopped; that cycle's finally clears it.
        /// </summary>
        private bool _draining = false;
        private IQueue<T> _queue;
        private string _queueName;
        /// <summary>
        /// Also the default time a health result is cached when the check gives no RetryAfter.
        /// </summary>
        private TimeSpan _pollingInterval = TimeSpan.FromSeconds(3);
        /// <summary>
        /// MinValue forces a real health check on the first cycle.
        /// </summary>
        private DateTime _nextHealthCheck = DateTime.MinValue;
        private HealthDisposition _lastHealth = HealthDisposition.Healthy;
        private ITraceEventProvider _logger;
        private IQueueProvider _queueProvider;
        /// <summary>
        /// May be null; then cancellation checks are skipped and LogAndCancelWithLastError cannot
        /// be chosen.
        /// </summary>
        private CancellationTokenSource _hostCancellationTokenSource = null;

        /// <summary>
        /// Invokes the delegate to process the queue message.
        /// </summary>
        public MessageHandlerAsync<T> OnMessage;

        /// <summary>
        /// Invokes the delegate to see if the agent shuold read messages per a set criteria
        /// </summary>
        public HealthCheckHandlerAsync<T> OnHealthCheck;

        /// <summary>
        /// Invokes the delegate when a processing exception occurs.
        /// </summary>
        public MessageErrorHandler<T> OnError;

        /// <summary>
        /// Written by faulted handler continuations and, under LogAndCancelWithLastError, by failed
        /// poll cycles.
        /// </summary>
        private Exception _lastError = null;

        /// <summary>
        /// Invokes when the queue runtime detects a poison message.
        /// </summary>
        public MessagePoisonStatusHandler<T> OnPoisonMessage;

        /// <summary>
        /// The number of concurrent threads that may read the message queue.
        /// </summary>
        public int MaxDegreeOfParallelism
        {
            get
            {
                // Example: 0 or -5 reads as 1.
                if (_maxDegreeOfParallelism <= 0) return 1;
                return _maxDegreeOfParallelism;
            }
            set
            {
                _maxDegreeOfParallelism = value;

                // The writer lock waits until no poll cycle holds the reader lock, so a cycle
                // never takes a slot from one semaphore while the setter replaces it. Handlers
                // already running release the instance they captured, not the new one.
                using (HandlersLock.WriterLock())
                {
                    // The new semaphore starts full, so slots still held on the old one do not
                    // count against it.
                    Handlers = new System.Threading.Semaphore(this.MaxDegreeOfParallelism, this.MaxDegreeOfParallelism);
                }
            }
        }

        /// <summary>
        /// Command error handling behaviors.
        /// (Defaults to "Log and Suppress")
        /// </summary>
        public ErrorPolicy ErrorPolicy
        {
            get { return _errorPolicy; }
            set 
            {
                // The null check must come first because the next condition dereferences the
                // source.
                if (value == ErrorPolicy.LogAndCancelWithLastError &&
                    _hostCancellationTokenSource == null)
                {
                    throw new ArgumentException(
                        "You must provide a CancellationTokenSource for use with the "
                        + "'LogAndCancelWithLastError'  ErrorPolicy." );
                }

                if (value == ErrorPolicy.LogAndCancelWithLastError &&
                    _hostCancellationTokenSource.IsCancellationRequested)
                {
                    throw new ArgumentException(
                        "You must provide a CancellationTokenSource which has not already been cancelled for use "
                        + "with the 'LogAndCancelWithLastError'  ErrorPolicy." );
                }

                _errorPolicy = value; 
            }
        }
		
        /// <summary>
        /// The last uncaught exception, if the ErrorPolicy is set to suppress it.
        /// </summary>
        public Exception LastError { get { return _lastError; } }
		
        /// <summary>
        /// Thread locking item which controls read access to the Semahore instance. 
        /// (All locks which try to write Semahore property to a new instance while a read lock is in effect.) 
        /// </summary>
        public AsyncReaderWriterLock HandlersLock
        {
            get
            {
                // After Dispose these getters throw ObjectDisposedException, which PollQueue
                // catches and treats as a normal stop.
                if (this.disposedValue) throw new ObjectDisposedException("MessagePump.HandlersLock");
                return _handlersLock;
            }
            set { _handlersLock = value; }
        }
		
        /// <summary>
        /// Semaphore used to controll the degrees of concurrency for caling "OnMessage"
        /// (Set the MaxDegreeOfParallelism to alter the concurrency swath.)
        /// </summary>
        public Semaphore Handlers
        {
            get
            {
                if (this.disposedValue) throw new ObjectDisposedException("MessagePump.Handlers");
                return _handlers;
            }
            set { _handlers = value; }
        }

        /// <summary>
        /// Timer used to control the poll cycle from the queue.
        /// </summary>
        public Timer Timer
        {
            get
            {
                if (this.disposedValue) throw new ObjectDisposedException("MessagePump.Timer");
                return _timer;
            }
            set { _timer = value; }
        }

        /// <summary>
        /// The queue instance, which is read in the pump cycles.
        /// </summary>
        public IQueue<T> Queue
        {
            get
            {
                if (this.disposedValue) throw new ObjectDisposedException("MessagePump.Queue");
                return _queue;
            }
            set
            {
                _queue = value;
                // Forwards poison-message reports from the queue to OnPoisonMessage; each
                // assignment adds another subscription.
                _queue.OnSentToDeadLetterQueue += QueuePoisonMessageReceive;
            }
        }

        /// <summary>
        /// MessagePump<T> cto.
        /// </summary>
        /// <param name="queueName">The key for backing queue instance, which is read in the pump cycles.</param>
        /// <param name="logger">Event logger instance.</param>
        /// <param name="queueProvider">The backing queue service instance, from which the queue item should be resolved.</param>
        public MessagePump(string queueName, CancellationTokenSource hostCts, ITraceEventProvider logger, IQueueProvider queueProvider)
        {
            Interfaces.Utilities.Guard.ArgumentNotNull(logger, "logger");
            Interfaces.Utilities.Guard.ArgumentNotNull(queueProvider, "queueProvider");
            // hostCts is not checked and may be null.
            Interfaces.Utilities.Guard.ArgumentNotNullOrEmptyString(queueName, "queueName");

            _logger = logger;

            // The token from TraceIn goes back to TraceOut in the finally, so entry and exit pair
            // up even when construction fails.
            var token = _logger.TraceIn();

            try
            {
                this._hostCancellationTokenSource = hostCts;
                this._queueName = queueName;
                this._queueProvider = queueProvider;

                // Due time 0 and a 3000 ms period: the first tick comes at once, but PollQueue
                // returns early until Start or Drain. Ticks do not wait for earlier ones, so
                // cycles can overlap, and the semaphore bounds how many handlers they start.
                this.Timer = new Timer(PollQueue, null, 0, (int)_pollingInterval.TotalMilliseconds);
            }
            catch (Exception ex)
            {
                _logger.TraceError(ex);
                throw;
            }
            finally
            {
                _logger.TraceOut(token);
            }
        }

        /// <summary>
        /// MessagePump<T> cto.
        /// </summary>
        public MessagePump(ICoreServiceFactory factory, string queueName, CancellationTokenSource hostCts)
            : this(queueName, hostCts, factory.GetTraceEventProvider("WorkerRoleComponent"), factory.GetQueueProvider("core"))
        {
        }

        /// <summary>
        /// If the queue hasn't yet has its internal readable instance set, 
        /// resolve it using the current data context instance.
        /// </summary>
        private void EnsureQueueConnection()
        {

            // The queue is resolved once and reused by later cycles.
            if (_queue != null) return;

            try
            {
                this.Queue = _queueProvider.GetQueue<T>(_queueName);
            }
            catch (Exception ex)
            {
                // A lookup failure is logged rather than thrown, and the queue is then created
                // below.
                _logger.TraceWarning("Queue Not Found: {0} (Diagnostic Detail: {1})", _queueName, ex.Message);
            }
            if ( _queue == null )
            {
                _logger.TraceWarning("Creating Missing Queue: {0}", _queueName);
                this.Queue = _queueProvider.CreateQueue<T>(_queueName);
            }
        }

        /// <summary>
        /// Timer callback for one poll cycle. It reads messages one at a time and starts a handler
        /// for each, until the queue is empty, no slot is free, the health check fails or
        /// cancellation is seen.
        /// </summary>
        private async void PollQueue(object state)
        {            
            var callToken = _logger.TraceIn(_queueName);

            // Stopped and not draining, or disposed: nothing to do.
            if ((!_polling && !_draining) || this.disposedValue) return;

            // True while this cycle holds a semaphore slot that no handler continuation has taken
            // over.
            bool ownAHandler = false;

            try
            {
                // Held for the whole loop, including the awaits, so the semaphore cannot be
                // swapped under this cycle.
                using (HandlersLock.ReaderLock())
                {
                    // A cancelled host token also clears the polling and draining flags, so later
                    // ticks exit at the flag check.
                    if (ImplementCancellation()) return;

                    this.EnsureQueueConnection();

                    Interfaces.Utilities.Guard.ArgumentNotNull(this.Queue, "_queue");

                    T msg;
                    do
                    {
                        // Checked before each read, though usually answered from the cache.
                        if (!await PassedHealthCheckAsync().ConfigureAwait(continueOnCapturedContext: false)) return;

                        // Waits at most 1 ms; if all slots are busy the cycle ends and a later
                        // tick tries again. Example: with parallelism 2 and two handlers still
                        // running, the third WaitOne fails.
                        if (!this.Handlers.WaitOne(millisecondsTimeout: 1)) return;

                        ownAHandler = true;
                        try
                        {
                            // FirstOrDefault gives null when the queue returned nothing.
                            msg = this.Queue.Get(1, TimeSpan.FromSeconds(300)).FirstOrDefault();
                        }
                        catch (Exception)
                        {
                            // Gives the slot back before rethrowing, so a failed read does not
                            // shrink the pool.
                            if (_handlers != null) _handlers.Release();
                            ownAHandler = false;
                            throw;
                        }

                        // With no message, or no OnMessage, the slot is released at once. A
                        // message with no OnMessage still goes on: HandleMessageAsync returns
                        // Finish and the message is deleted, and owned is false, so the slot is
                        // not released twice.
                        if ((msg == null) || (OnMessage == null))
                        {
                            if (_handlers != null & ownAHandler)
                            {
                                this.Handlers.Release();
                                ownAHandler = false;
                            }
                        }

                        if (msg != null)
                        {
                            // Snapshots are needed because the next loop iteration reuses
                            // ownAHandler, and the setter may replace Handlers before this
                            // continuation runs.
                            var owned = ownAHandler;
                            var handlers = this.Handlers;
                            // Not awaited: the loop fetches the next message while this one is
                            // handled, which is where the concurrency comes from. The message
                            // travels as continuation state.
                            this.HandleMessageAsync(msg).ContinueWith(
                                (handlerTask, m) =>
                                {
                                    var disposition = MessageDisposition.Finish;
                                    var message = m as T;

                                    if (handlerTask.IsFaulted)
                                    {
                                        var e = handlerTask.Exception;

                                        //N.b. We only collect the first exception from the AggregateException because we can't throw an AggregateException from
                                        // within an AggregateException handler (which is what this is when faulting and logging.)

                                        var handledException = e is AggregateException ? e.InnerException : e;

                                        this._lastError = handledException;

                                        // Logged here except under Throw and
                                        // AbandonAndThrowAndNotify.
                                        if (this.ErrorPolicy != ErrorPolicy.Throw && this.ErrorPolicy != ErrorPolicy.AbandonAndThrowAndNotify)
                                        {
                                            _logger.TraceError(handledException);
                                        }

                                        // A faulted message is abandoned (under Throw the lambda throws before this is used).
                                        disposition = MessageDisposition.Abandon;

                                        // The slot is released before throwing because the throw
                                        // ends this continuation. The switch below is then
                                        // skipped, so the message is not deleted, and the thrown
                                        // exception faults the continuation task.
                                        if (this.ErrorPolicy == ErrorPolicy.Throw || this.ErrorPolicy == ErrorPolicy.AbandonAndThrow)
                                        {
                                            if (_handlers != null & owned)
                                            {
                                                //N.b. Release any in-process delegations before these get unhandled.
                                                handlers.Release();
                                            }
                                            throw handledException;
                                        }

                                        // Cancels the host token; the next cancellation check
                                        // stops polling.
                                        if (this.ErrorPolicy == ErrorPolicy.LogAndCancelWithLastError) RequestCancellation();
                                        // Example: under AbandonAndThrowAndNotify a failure is
                                        // neither logged nor rethrown here; it is only reported
                                        // through OnError, and the message is abandoned.
                                        if (this.ErrorPolicy == ErrorPolicy.LogAndNotify ||
                                            this.ErrorPolicy == ErrorPolicy.AbandonAndThrowAndNotify)
                                        {
                                            RaiseError(handledException, message);
                                        }

                                        // Slot release for the policies that did not throw above.
                                        if (_handlers != null & owned)
                                        {
                                            handlers.Release();
                                        }
                                    }
                                    else
                                    {
                                        // The handler has completed, so Result does not block; its
                                        // disposition drives the switch.
                                        disposition = handlerTask.Result;
                                        if (_handlers != null & owned)
                                        {
                                            handlers.Release();
                                        }
                                    }

                                    switch (disposition)
                                    {
                                        // Finish and Deny both delete the message; Abandon leaves
                                        // it in the queue.
                                        case MessageDisposition.Finish:
                                            Queue.DeleteMessage(message);
                                            break;

                                        case MessageDisposition.Abandon:
                                            break;

                                        case MessageDisposition.Deny:
                                            // Deny is logged as a warning before the message is
                                            // deleted.
                                            _logger.TraceWarning("Queue Message on '{0}' was flagged as an error by the reciever and deleted.", _queueName);
                                            this.Queue.DeleteMessage(message);
                                            break;
                                    }
                                },
                                msg

                            );
                        }
                    }
                    while (msg != null && !ImplementCancellation());
                }
            }
            catch (ObjectDisposedException)
            {
                // Disposal during a cycle makes the property getters throw, which ends the cycle
                // quietly; the same exception outside disposal is rethrown.
                if (disposedValue) return;
                else throw;
            }
            catch (Exception ex)
            {
                // Cycle failures, such as a failed read, health check or queue creation, are
                // logged unless the policy is Throw.
                if (this.ErrorPolicy != ErrorPolicy.Throw)
                {
                    _logger.TraceError(ex);
                }

                // Rethrown for every policy other than Ignore, LogAndCancelWithLastError and
                // LogAndNotify, such as Throw and AbandonAndThrow; those three end the cycle
                // instead.
                if (this.ErrorPolicy != ErrorPolicy.Ignore &&
                    this.ErrorPolicy != ErrorPolicy.LogAndCancelWithLastError &&
                    this.ErrorPolicy != ErrorPolicy.LogAndNotify)
                {
                    throw;
                }
                else
                {
                    // The payload is null because the failure is not tied to a message.
                    if (this.ErrorPolicy == ErrorPolicy.LogAndNotify) RaiseError(ex, null);
                    if (this.ErrorPolicy == ErrorPolicy.LogAndCancelWithLastError)
                    {
                        _lastError = ex;
                        RequestCancellation();                        
                    }

                    return;
                }
            }
            finally
            {
                // Draining lasts one cycle: once it ends, with polling already off, later ticks
                // return at the flag check.
                if (_draining) _draining = false;
                _logger.TraceOut(callToken, _queueName);
            }
        }

        private void QueuePoisonMessageReceive(object sender, T msg)
        {
            // Forwarded only when a handler is attached.
            if (OnPoisonMessage != null) OnPoisonMessage(msg);
        }

        private async Task<bool> PassedHealthCheckAsync()
        {
            // Within the cache window the last disposition is reused, whether it was healthy or
            // not.
            if (_nextHealthCheck > DateTime.UtcNow)
            {
                _logger.TraceInfo("Optimized away MessagePump Health Check at {0} because prior healthy reading doesn't expire until: {1}", DateTime.UtcNow.ToString("o"), _nextHealthCheck.ToString("o"));
                return _lastHealth == HealthDisposition.Healthy;
            }

            var passed = true;

            // CheckHealthAsync reports Healthy when OnHealthCheck is not set.
            var health = await CheckHealthAsync().ConfigureAwait(continueOnCapturedContext: false);
                       
            if (health.Disposition == HealthDisposition.Unhealthy)
            {
                _logger.TraceError("MessagePump.HealthCheck failed when polling queue {0} for {1} messages.", _queueName, typeof(T).Name);
            }

            // Any disposition other than Healthy skips reading.
            if (health.Disposition != HealthDisposition.Healthy)
            {
                passed = false;

                _logger.TraceWarning("MessagePump.HealthCheck indicated that the recieving code is not healthy enough to recieve messages at this time. Skipping queue polling on {0} for {1} messages for a duration of {2}.", _queueName, typeof(T).Name, health.RetryAfter ?? _pollingInterval);
                // Example: Unhealthy with a RetryAfter of 30 s replaces the timer, so the next
                // tick comes after 30 s and then every 3 s; the unhealthy result is cached for the
                // same 30 s.
                if (health.RetryAfter != null && health.RetryAfter != TimeSpan.Zero)
                {
                    if (_timer != null)
                        this.Timer.Dispose();

                    this.Timer = new Timer(PollQueue, null, (int)health.RetryAfter.Value.TotalMilliseconds, (int)_pollingInterval.TotalMilliseconds);
                }
            }

            // Without RetryAfter the result is cached for the 3 s polling interval.
            _nextHealthCheck = DateTime.UtcNow.Add(health.RetryAfter ?? _pollingInterval);
            _lastHealth = health.Disposition;

            return passed;
        }

        private bool ImplementCancellation()
        {
            // With no host token source, cancellation never stops polling; Stop, Drain and Dispose
            // still do.
            if (_hostCancellationTokenSource != null)
            {
                if (_hostCancellationTokenSource.Token.IsCancellationRequested)
                {
                    _polling = false;
                    _draining = false;

                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Cancels the shared host source, so anything else watching that token is cancelled too.
        /// </summary>
        private void RequestCancellation()
        {
            if (_hostCancellationTokenSource != null)
            {
                _hostCancellationTokenSource.Cancel();
            }
        }

        /// <summary>
        /// Returns Finish when no OnMessage is set, so such messages are deleted.
        /// </summary>
        private async Task<MessageDisposition> HandleMessageAsync(T msg)
        {
            if (OnMessage != null)
            {
                return await OnMessage(msg).ConfigureAwait(continueOnCapturedContext: false);
            }
            else return MessageDisposition.Finish;
        }

        /// <summary>
        /// Passes the message type to the health delegate.
        /// </summary>
        private async Task<HealthCheckResult> CheckHealthAsync()
        {
            if (OnHealthCheck != null)
            {
                return await OnHealthCheck(typeof(T)).ConfigureAwait(continueOnCapturedContext: false);
            }
            else return HealthCheckResult.Healthy();
        }

        /// <summary>
        /// Invoked synchronously on the calling thread, which for handler failures is the
        /// continuation's thread.
        /// </summary>
        private void RaiseError(Exception ex, object msg)
        {
            if (OnError != null) OnError(this, new MessagePumpErrorEventArgs() {
                Exception = ex,
                MessagePayload = msg
            });
        }

#region IDisposable
        /// <summary>
        /// Checked by the property getters and set at the start of Dispose.
        /// </summary>
        private bool disposedValue = false;

        /// <summary>
        /// Starts the polling operations.
        /// </summary>
        public void Start()
        {
            // Only flips the flag; the timer is already ticking, so reading starts on the next
            // tick.
            this._polling = true;
        }

        /// <summary>
        /// Stops the polling operations.
        /// </summary>
        public void Stop()
        {
            // Handlers already running keep going and finish or abandon their messages.
            this._polling = false;
        }
        
        /// <summary>
        /// Stops the polling operations, but drains pending requests in-process first.
        /// </summary>
        public void Drain()
        {
            // Only the next cycle runs, draining whatever it can read.
            this._polling = false;
            this._draining = true;
        }

        // This code added to correctly implement the disposable pattern.
        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposedValue)
            {
                // Set before cleanup, so a second call does nothing and running cycles hit
                // ObjectDisposedException.
                this.disposedValue = true;

                if (disposing)
                {
                    this.Stop();
                    // Cancels the host token, not only this pump's timer.
                    this.RequestCancellation();

                    if (_timer != null)
                    {
                        this._timer.Dispose();
                        this._timer = null;
                    }

                    if (_handlersLock != null)
                    {
                        // The lock reference is dropped, not disposed.
                        this._handlersLock = null;
                    }

                    if (_handlers != null)
                    {
                        this._handlers.Dispose();
                        this._handlers = null;
                    }

                    // The queue is disposed through a cast to IDisposable.
                    if (_queue != null)
                    {
                        ((IDisposable)this._queue).Dispose();
                        this._queue = null;
                    }
                }
            }
        }

        /// <summary>
        /// Purges pending messages and stops polling.
        /// </summary>
        public void Dispose()
        {
            // Same as Dispose(true); there is no finalizer path.
            Dispose(true);
        }
#endregion
    }
}
