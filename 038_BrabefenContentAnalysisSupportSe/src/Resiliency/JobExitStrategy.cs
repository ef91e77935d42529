using Brabefen.ContentAnalysis.Common.Enumerations;
using Brabefen.ContentAnalysis.Common.Interfaces;
using Brabefen.ContentAnalysis.Data.SupportService;
using Brabefen.ContentAnalysis.Utility;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Brabefen.ContentAnalysis.SupportService.Jobs.Resiliency
{
    /// <summary>
    /// Strategy ,to be used by job class to detect if the job is aborted/suspended and automatically suspend/abort. 
    /// </summary>
    public class JobExitStrategy : IJobExitStrategy, IDisposable
    {
        /// <summary>
        /// Job status value which denotes a suspend request.
        /// </summary>
        private const int SuspendStatus = 6;

        /// <summary>
        /// Job status value which denotes an abort request.
        /// </summary>
        private const int AbortStatus = 8;

        private readonly CancellationToken _cancellationToken;
        private readonly CancellationTokenSource _cancellationTokenSource;
        private readonly CancellationToken _suspendToken;
        private readonly CancellationTokenSource _suspendTokenSource;
        private readonly Guid _jobId;
        private bool disposedValue;
        private JobState _exitState = JobState.Suspended;
        private readonly TimeSpan _checkInterval = TimeSpan.FromMinutes(2);

        /// <summary>
        /// Initializes a new instance of the <see cref="JobExitStrategy"/> class.
        /// </summary>
        /// <param name="jobId">The job identifier.</param>
        public JobExitStrategy(Guid jobId)
        {
            _jobId = jobId;
            _cancellationTokenSource = new CancellationTokenSource();
            _cancellationToken = _cancellationTokenSource.Token;

            _suspendTokenSource = new CancellationTokenSource();
            _suspendToken = _suspendTokenSource.Token;
            //Check if the job monitor status is suspend or abort.
            CheckJobExit();
        }

        /// <summary>
        /// Throws the on abort or suspend.
        /// </summary>
        /// <exception cref="AbortSuspendException"></exception>
        public void ThrowOnAbortOrSuspend()
        {
            if (_suspendToken.IsCancellationRequested)
            {
                throw new AbortSuspendException($"Job {_exitState}", $"Job '{_jobId}' is {_exitState.ToString().ToLower()}", _exitState);
            }
        }

        #region IDisposable Support
        /// <summary>
        /// Releases unmanaged and - optionally - managed resources.
        /// </summary>
        /// <param name="disposing"><c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.</param>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    StopStatusCheck();
                }
                disposedValue = true;
            }
        }
     
        /// <summary>
        /// Performs tasks associated with freeing, releasing, or resetting
        /// unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion

        /// <summary>
        /// Cancels if the token is in non cancelled state.
        /// </summary>
        private void StopStatusCheck()
        {
            _cancellationTokenSource?.CancelToken();
        }

        /// <summary>
        /// Checks the if job is suspended or aborted.
        /// </summary>
        private void CheckJobExit()
        {
            try
            {
                var status = new JobsData().GetJobStatus(_jobId);
 
                if ((status == SuspendStatus || status == AbortStatus) && !_suspendTokenSource.IsCancellationRequested)
                {
                    _exitState = status == AbortStatus ? JobState.Aborted : JobState.Suspended;
                    _suspendTokenSource?.CancelToken();
                }
            }
            catch (Exception ex)
            {
                Utility.Logger.Instance.Error(ex);
            }
            finally
            {
                Task.Delay(_checkInterval).ContinueWith(t =>
                {
                    if (!_cancellationToken.IsCancellationRequested && !_suspendToken.IsCancellationRequested)
                    {
                        CheckJobExit();
                    }
                });
            }
        }
    }
}
