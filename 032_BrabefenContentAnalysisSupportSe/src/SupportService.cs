/*
 * Runs the support service's lifecycle. OnStart calls StartImpl, which creates the ServiceManager
 * and checks the license. It then starts model loading on a background task, runs maintenance and
 * the consistency check on the calling thread, and starts Execute in the background. The timer
 * hands ticks to InitiateJobsThread only after loading has set _isServiceStarted. OnStop notifies
 * the manager, cancels the token and disposes.
 */
using System;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Brabefen.ContentAnalysis.SupportService.BusinessLogic;
using Brabefen.ContentAnalysis.Utility;
using Timer = System.Timers.Timer;

namespace Brabefen.ContentAnalysis.SupportService
{
    public partial class SupportService : ServiceBase
    {
        private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();
        /// <summary>
        /// Set true only when model loading finishes, not when OnStart returns; it gates both a
        /// repeated start and the timer handler.
        /// </summary>
        private bool _isServiceStarted;
        private ServiceManager _srvManager;

        protected override void OnStart(string[] args)
        {
            if (!this._isServiceStarted)
            {
                this.StartImpl();
            }
        }

        protected override void OnStop()
        {
            if (this._srvManager != null)
            {
                this._srvManager.OnStopMessage();
            }
            this._cancellationTokenSource?.CancelToken();
            this._isServiceStarted = false;
            // Dispose in the designer part also disposes _srvManager after the base cleanup.
            Dispose();
        }

        /// <summary>
        /// Starts SupportService and initializes member objects
        /// </summary>
        internal void StartImpl()
        {
            try
            {
                this._srvManager = new ServiceManager();
                // With an invalid license the service stops before any background task,
                // maintenance or check begins.
                if (!this._srvManager.IsLicenseValid())
                {
                    Stop();
                    return;
                }
                //Load Model Objects in Memory
                Task.Run(() => this.LoadModelsInMemory())
                    .ContinueWith(t => Logger.Instance.Error(t.Exception), TaskContinuationOptions.OnlyOnFaulted);

                // Execute maintenance job
                this._srvManager.MaintenanceJob(this._cancellationTokenSource.Token);
                // Check for data inconsistency
                this._srvManager.CheckDataInconsistency();
                // Run service manager
                Task.Run(() => this._srvManager.Execute())
                    .ContinueWith(t => Logger.Instance.Error(t.Exception), TaskContinuationOptions.OnlyOnFaulted);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
                // Cancelling signals the maintenance job that received this token; the rethrow
                // makes OnStart itself fail.
                this._cancellationTokenSource?.CancelToken();
                throw;
            }
        }

        /// <summary>
        /// Service Timer Event
        /// Initiates the service manager's jobs thread
        /// </summary>
        /// <param name="sender">Timer Object</param>
        /// <param name="e">Timer Event Args</param>
        private void SupportServiceTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Ticks that arrive before loading completes are dropped, not queued.
            if (this._isServiceStarted)
            {
                this._srvManager.InitiateJobsThread();
            }
        }

        private void LoadModelsInMemory()
        {
            this._srvManager.LoadModelsInMemory();
            // If loading throws, this line never runs and the continuation in StartImpl logs the
            // fault, so the timer never dispatches jobs.
            this._isServiceStarted = true;
        }
    }
}
