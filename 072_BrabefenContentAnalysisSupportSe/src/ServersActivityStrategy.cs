/*
 * Tracks one server's activity on a job and keeps its activity record alive. The constructor
 * starts a heartbeat that reruns every 120 seconds but writes only once the caller has set
 * ServerId and JobId. Each write passes this object to ServersActivityData, which also receives it
 * for insert and delete. When a heartbeat write updates nothing, the object signals its own token
 * so the loop stops. UpdateRemarks formats and logs status text, holding it in Remarks.
 */
#region

using System;
using System.Threading;
using System.Threading.Tasks;
using Brabefen.ContentAnalysis.Common.Entities;
using Brabefen.ContentAnalysis.Data;
using Brabefen.ContentAnalysis.Utility;
using Brabefen.ContentAnalysis.Common.Interfaces;

#endregion

namespace Brabefen.ContentAnalysis.SupportService.BusinessLogic
{
    public class ServersActivityStrategy : IServerActivity, IDisposable
    {
        #region Member Variables

        private readonly CancellationTokenSource _cancellationTokenSource;
        private readonly TimeSpan _updateInterval;
        private readonly ServersActivityData _serverActivityData;
        private bool disposedValue;
        #endregion

        #region Construtor and Finalizer

        /// <summary>
        ///     Tasks related to server and Agent manupulation
        /// </summary>
        public ServersActivityStrategy()
        {
            // The first UpdateHeartBeat call happens here while ServerId is 0 and JobId is empty,
            // so it only schedules the next run; writes begin on the first tick after both are
            // set.
            _updateInterval = TimeSpan.FromSeconds(120);
            _cancellationTokenSource = new CancellationTokenSource();
            _serverActivityData = new ServersActivityData();
            UpdateHeartBeat(_cancellationTokenSource.Token);
        }
        #endregion

        #region Interface Implementations

        public int ServerId { get; set; }
        public Guid JobId { get; set; }
        public int JobType { get; set; }
        public string Remarks { get; set; }

        /// <summary>
        /// Formats with composite placeholders: UpdateRemarks("Processed {0} of {1}", 3, 10) sets
        /// Remarks to "Processed 3 of 10". A blank message is ignored. A format error, such as
        /// "{1}" with one argument, is logged with the raw message while Remarks keeps its old
        /// value.
        /// </summary>
        public void UpdateRemarks(string message, params object[] args)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                return;
            }

            try
            {
                Remarks = string.Format(message, args);
                Logger.Instance.Debug(Remarks);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(new Exception(string.Format("Wrong input : {0}", message), ex));
            }
        }
        /// <summary>
        /// Passes this object itself, so whatever its properties hold at call time is what the data
        /// layer gets.
        /// </summary>
        public bool InsertServerActivity()
        {
            return _serverActivityData.InsertServerActivity(this);
        }

        public void DeleteServerActivity()
        {
            _serverActivityData.DeleteServerActivity(this);
        }
        #endregion

        #region Private Methods

        private void UpdateHeartBeat(CancellationToken cancellationToken)
        {
            try
            {
                // The return still runs the finally block, so an unconfigured instance keeps
                // polling every 120 seconds.
                if (ServerId == 0 || JobId == Guid.Empty)
                {
                    return;
                }

                int updatedRecord = _serverActivityData.UpdateServerActivityHeartBeat(this);
                // A count of 0 ends the activity: cancelling the shared source stops further
                // ticks, and the IsCancellationRequested test skips a second cancel.
                if (updatedRecord == 0 && !_cancellationTokenSource.IsCancellationRequested)
                {
                    _cancellationTokenSource?.CancelToken();
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
            }
            finally
            {
                // This token comes from the same source cancelled above, so that cancel is seen
                // here before any further run.
                Task.Delay(_updateInterval, cancellationToken)
                    .ContinueWith(t =>
                    {
                        if (!cancellationToken.IsCancellationRequested) { UpdateHeartBeat(cancellationToken); }
                    });
            }
        }
        #endregion

        #region Finalizer and IDisposable
        
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                // Only the managed path touches the token source; a finalizer call just marks the
                // instance disposed.
                if (disposing)
                {
                    _cancellationTokenSource?.CancelToken();
                }

                disposedValue = true;
            }
        }

        ~ServersActivityStrategy()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
