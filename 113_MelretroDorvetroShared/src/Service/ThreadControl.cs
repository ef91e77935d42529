/*
 * Tracks the stop state of a worker loop that is shared between the worker thread and threads
 * asking it to stop. The worker calls SetRunning when its loop starts and SetStopped when it ends,
 * and Stop only sets a flag that the loop reads through Stopping. Every read and write goes
 * through one lock, which subclasses can also take through StopLock.
 */
namespace Melretro.Dorvetro.Shared.Service
{
    public abstract class ThreadControl
    {
        private readonly object stopLock = new object();
        private bool stopping;
        /// <summary>
        /// Starts as true, so a control that has never run reports itself stopped.
        /// </summary>
        private bool stopped = true;

        /// <summary>
        /// Object used for synchronizing stop signals
        /// </summary>
        public object StopLock
        {
            get { return stopLock; }
        }

        /// <summary>
        /// <see langword="true"/> if service has completed its worker thread's loop, i.e. it has stopped
        /// </summary>
        public bool Stopped
        {
            get { lock (stopLock) { return stopped; } }
        }

        /// <summary>
        /// <see langword="true"/> if a stop request has been made
        /// </summary>
        public bool Stopping
        {
            get { lock (stopLock) { return stopping; } }
        }

        /// <summary>
        /// Signals the backup service to stop
        /// </summary>
        public virtual void Stop()
        {
            lock (stopLock)
            {
                stopping = true;
            }
        }

        protected void SetRunning()
        {
            lock (stopLock)
            {
                stopped = false;
            }
        }

        /// <summary>
        /// Called when the service has reached the end of its worker thread's loop
        /// </summary>
        public void SetStopped()
        {
            lock (stopLock)
            {
                stopped = true;
                stopping = false;
            }
        }
    }
}
