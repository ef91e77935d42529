/*
 * Base for requests that run on the calling thread with a time limit and are then kept briefly
 * before being discarded. Execute marks the request in progress and runs the subclass's
 * PerformRequest on a delegate thread. It waits up to the timeout and stores either the returned
 * value or an exception in Result. It then sleeps for the expiration period and raises OnDiscard
 * so the owner can drop the request. CancelRequest fails a request that is still running with no
 * result and aborts the thread running PerformRequest.
 */
using System;
using System.Threading;

namespace Melretro.Dorvetro.Shared.Service
{
    public delegate void OnDiscardHandler(AsyncRequest request);

    public abstract class AsyncRequest
    {
        private const int DefaultTimeoutInSeconds = 600;
        private const int DefaultExpirationInMinutes = 1;

        #region Fields
        /// <summary>
        /// Raised once per Execute, after the expiration delay. With no handler set, DiscardRequest
        /// returns at once and no delay happens.
        /// </summary>
        public OnDiscardHandler OnDiscard;

        private readonly Guid _Id;
        private Object _Result;
        private readonly TimeSpan _Timeout;
        private readonly TimeSpan _Expiration;
        private Thread _RequestThread;
        #endregion

        #region Properties
        public abstract String Name
        {
            get;
        }

        public DateTime StartDate { get; private set; }

        public Sync<AsyncRequestStatus> Status { get; private set; }
        #endregion

        public AsyncRequest(int timeoutInSeconds = DefaultTimeoutInSeconds,
            int expirationInMins = DefaultExpirationInMinutes)
        {
            _Id = Guid.NewGuid();
            Status = AsyncRequestStatus.Queued;
            _Timeout = TimeSpan.FromSeconds(timeoutInSeconds);
            _Expiration = TimeSpan.FromMinutes(expirationInMins);
        }

        public void Execute()
        {
            try
            {
                // The calling thread is renamed after the request. The thread that runs
                // PerformRequest is kept so CancelRequest can abort it.
                Thread.CurrentThread.Name = Name;

                Status = AsyncRequestStatus.InProgress;
                StartDate = DateTime.UtcNow;

                // BeginInvoke runs PerformRequest on a thread-pool thread so the wait below can
                // time out. EndInvoke rethrows any exception from PerformRequest, and the catch
                // turns it into a failed status.
                Object value = null;
                Action action = () => { _RequestThread = Thread.CurrentThread; value = PerformRequest(); };
                var asyncAction = action.BeginInvoke(null, null);
                // With the default 600 seconds, a PerformRequest that takes 601 seconds reaches
                // the else branch while the delegate keeps running in the background.
                if (asyncAction.AsyncWaitHandle.WaitOne(_Timeout))
                {
                    action.EndInvoke(asyncAction);
                    Result = value;
                    Status = AsyncRequestStatus.Completed;
                }
                else
                {
                    var message = string.Format(
                        "The request was failed after '{0}' milliseconds",
                        _Timeout.TotalMilliseconds
                        );

                    ThreadPool.RegisterWaitForSingleObject(asyncAction.AsyncWaitHandle, (state, timedOut) =>
                    {
                        try
                        {
                            action.EndInvoke(asyncAction);
                        }
                        catch (Exception lateException)
                        {
                            Logger.Instance.Verbose(lateException.Message);
                        }
                    }, null, Timeout.Infinite, true);

                    FailRequest(new PBException(message));
                }
            }
            catch (Exception exception)
            {
                FailRequest(exception);
            }

            DiscardRequest();
        }

        private void DiscardRequest()
        {
            if (OnDiscard != null)
            {
                try
                {
                    // The finally makes OnDiscard run even if the sleep ends with an exception.
                    Thread.Sleep(_Expiration);
                }
                finally
                {
                    var message = string.Format(
                        "Discarding request '{0}' after {1} mins",
                        GetType().Name,
                        _Expiration.TotalMinutes
                        );

                    Logger.Instance.Verbose(message);

                    OnDiscard(this);
                }
            }
        }

        protected abstract Object PerformRequest();

        public Guid Id
        {
            get { return _Id; }
        }

        public Object Result
        {
            get
            {
                return _Result;
            }
            protected set
            {
                _Result = value;
            }
        }

        /// <summary>
        /// The exception itself becomes the Result, so a failed request's Result holds the
        /// exception rather than a returned value.
        /// </summary>
        public void FailRequest(Exception ex)
        {
            Status = AsyncRequestStatus.Failed;
            Result = ex;
            Logger.Instance.Error("Async Request failed!", ex);
        }

        public void CancelRequest()
        {
            // Acts only while the request is running and has no result yet. Queued, completed or
            // already failed requests are left unchanged.
            if (Status == AsyncRequestStatus.InProgress && Result == null)
            {
                var message = string.Format(
                    "The request could not be finished '{0}', the process was reclaimed by the AsynRequest Queue",
                    Name
                    );

                var ex = new PBException(message);
                FailRequest(ex);

                try
                {
                    _RequestThread.Abort();
                }
                catch (Exception threadException)
                {
                    Logger.Instance.Verbose(threadException.Message);
                }
            }
        }
    }
}
