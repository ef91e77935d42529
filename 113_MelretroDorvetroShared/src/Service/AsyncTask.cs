/*
 * Runs DoTask repeatedly on the calling thread. The first run happens immediately, then one run
 * follows every interval until the stop handle is signalled or the task is disposed. Dispose
 * sets the canceled flag that is checked before each run and signals the handle.
 */
using System;
using System.Threading;

namespace Melretro.Dorvetro.Shared.Service
{
    public abstract class AsyncTask : IDisposable
    {
        private readonly ManualResetEvent _StopHandle;
        private Sync<bool> _Canceled; 

        private readonly TimeSpan _Interval;

        public abstract String GetName();
        protected abstract void DoTask();

        public AsyncTask(Int32 intervalInSeconds)
        {
            _Canceled = false;
            _Interval = TimeSpan.FromSeconds(intervalInSeconds);
            _StopHandle = new ManualResetEvent(false);
        }

        public void Execute()
        {
            var timeout = TimeSpan.FromSeconds(0);
            var waitHandles = new WaitHandle[] { _StopHandle };
            // WaitAny returns 0 when the stop handle is signalled and WaitTimeout otherwise, so
            // the loop continues only after a timeout.
            while (WaitHandle.WaitAny(waitHandles, timeout, false) != 0 && !_Canceled)
            {
                DoTask();
                timeout = _Interval;
            }
        }

        public void Dispose()
        {
            _Canceled = true;
            _StopHandle.Set();
        }
    }
}
