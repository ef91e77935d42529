/*
 * Measures elapsed wall-clock time with the Win32 high-resolution counter and the calling thread's
 * kernel and user CPU time with GetThreadTimes. Start samples the thread times and then the
 * counter, and Stop does the same in the same order. The Duration methods then turn the counter
 * difference into nanoseconds, seconds or TimeSpan ticks by dividing by the counter frequency read
 * in the constructor. Start and Stop must run on the same managed thread, because the
 * thread-affinity calls and the per-thread CPU times pair across them.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;

using System;
using System.Threading;

namespace Brabefen.Cloud.Core.Server.Utilities
{
    /// <summary>
    /// Provides access to the Windows API's performance counter as well as the Kernel32 GetThreadTimes method
    /// for calculating how much CPU time a region of code (i.e. a thread, a call, a block, etc.) uses.
    /// </summary>
    public class QueryPerfCounter
    {

        // Members
        private long _clockStart;
        private long _clockStop;
        /// <summary>
        /// Counter ticks per second. It is the divisor of every duration, so the constructor
        /// refuses to run without it.
        /// </summary>
        private long frequency;

        // thread execution counters
        private long _threadKernelStart;
        /// <summary>
        /// GetThreadTimes reports CPU time in 100-nanosecond units, hence the 10,000,000 divisor
        /// used for these fields.
        /// </summary>
        private long _threadKernelStop;
        private long _threadUserStart;
        private long _threadUserStop;

        #region Imports
        [DllImport("KERNEL32")]
        static extern bool QueryPerformanceCounter(out long lpPerformanceCount);

        [DllImport("Kernel32.dll")]
        private static extern bool QueryPerformanceFrequency(out long lpFrequency);

        [DllImport("Kernel32.dll", SetLastError = true)]
        private static extern bool GetThreadTimes(IntPtr hThread, out long lpCreationTime, out long lpExitTime, out long lpKernelTime, out long lpUserTime);

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetCurrentThread();
        #endregion
        private decimal multiplier = 1000000000; // 1 second in nanoseconds (1sec == 1000 ms == 1000000 us == 1000000000 ns)

        // Q: "Where did 10,000,000 come from, I though 1 sec was 1,000,000us or 1,000ms?" - https://msdn.microsoft.com/en-us/library/ms724284(VS.85).aspx
        // A: "100 nanoseconds = 1 tick [1n == 1/10 of a tick]. 10,000 ticks/ms; 10,000,000 ticks/sec; 10,000,000,000 ticks/1,000sec"
        private decimal _threadMultiplier = 10000000; // 10,000,000 ticks/sec

        public QueryPerfCounter()
        {
            // If the frequency query fails, the constructor throws a Win32Exception built from the
            // last Win32 error rather than leaving frequency at zero.
            if (!QueryPerformanceFrequency(out frequency))
            {
                throw new Win32Exception();
            }
        }

        /// <summary>
        /// Used to start the performance thread and call QueryPerformanceCounter to fetch Windows API perf information
        /// </summary>
        public void Start()
        {
            StartThreadTiming();
            QueryPerformanceCounter(out _clockStart);
        }

        /// <summary>
        /// Used to stop the performance thread and call QueryPerformanceCounter to fetch Windows API perf information
        /// </summary>
        public void Stop()
        {
            // A zero start value means Start was never called, because the counter itself is not
            // zero on a running system.
            if (_clockStart == 0)
            {
                throw new InvalidOperationException("You must call QueryPerfCounter.Start() before calling QueryPerfCounter.Stop()...");
            }
            //Kernel32QueryPerformanceCounter + GetThreadTimes
            StopThreadTiming();
            QueryPerformanceCounter(out _clockStop);
            if (_clockStop < _clockStart) // over/under-saturated
            {
                // Handles a stop reading below the start reading by folding the gap into a fresh
                // zero baseline. For example, start = MaxValue-10 and stop = 5 become start = 0
                // and stop = 15, so the duration is 15 ticks.
                _clockStop += Int64.MaxValue - _clockStart;
                _clockStart = 0;
            }
        }

        public void Stop(string logSectionString)
        {
            Stop();

            // Converts the CPU time differences to seconds. For example, 25,000,000 units of 100
            // ns each gives 2.5 seconds.
            decimal threadKernelTime = (_threadKernelStop - _threadKernelStart) / (_threadMultiplier);
            decimal threadUserTime = (_threadUserStop - _threadUserStart) / (_threadMultiplier);
            string result = string.Format("{3} {0} {1} Duration:{2:0.0000}", System.Threading.Thread.CurrentThread.ManagedThreadId, logSectionString, DurationInSeconds(), DateTime.UtcNow.ToString());
        }

        /// <summary>
        /// Returns the time since Start() in nanoseconds
        /// </summary>
        public double Duration()
        {
            // Scales ticks to nanoseconds before dividing. At a frequency of 10,000,000, a
            // difference of 5,000 ticks gives 5000*1e9/1e7 = 500,000 ns.
            return (((_clockStop - _clockStart) * (double)multiplier) / frequency);
        }

        /// <summary>
        /// Returns the time since Start() in seconds
        /// </summary>
        public double DurationInSeconds()
        {
            return ((double)(_clockStop - _clockStart) / frequency);
        }

        /// <summary>
        /// Returns the time since Start() in ticks
        /// </summary>
        public long DurationInTicks()
        {
            // These are TimeSpan ticks of 100 ns each, not raw counter ticks, derived by way of
            // the seconds value.
            return TimeSpan.FromSeconds(DurationInSeconds()).Ticks;
        }

        /// <summary>
        /// Records the actual amount of time that the thread is using a CPU
        /// </summary>
        private void StartThreadTiming()
        {
            long ignore;
            // Pins the managed thread to its current OS thread so that the start and stop
            // GetThreadTimes calls read the same thread. EndThreadAffinity in StopThreadTiming
            // balances this call.
            System.Threading.Thread.BeginThreadAffinity();
            // GetCurrentThread returns a pseudo-handle for the calling thread. The creation and
            // exit times are not needed and are written into a throwaway variable.
            GetThreadTimes(GetCurrentThread(), out ignore, out ignore, out _threadKernelStart, out _threadUserStart);
            Marshal.GetLastWin32Error(); //rem: if ERROR_NOT_SUPPORTED(50), this likely means you are calling GetThreadTimes in a single-processor environment (which is NOT supported - http://msdn.microsoft.com/en-us/library/187hw514(VS.80).aspx)
        }

        /// <summary>
        /// Records the actual amount of time that the thread is using a CPU
        /// </summary>
        private void StopThreadTiming()
        {
            long ignore;
            GetThreadTimes(GetCurrentThread(), out ignore, out ignore, out _threadKernelStop, out _threadUserStop);
            // Releases the affinity taken in StartThreadTiming, so every Start needs a matching
            // Stop on that same thread.
            System.Threading.Thread.EndThreadAffinity();
        }
    }
}
