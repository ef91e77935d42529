/*
 * Tracks how much a caller-supplied counter value changes across a trailing window. A one-second
 * timer calls the sampler and enqueues its value. Once the queue holds as many samples as there
 * are whole seconds in the window, the oldest sample is dequeued into _prev, and Rate is the
 * newest sample minus _prev. A mutex with a 5 ms wait keeps ticks from overlapping, and a tick
 * that cannot get the mutex takes no sample. When a sample itself takes over a second, its value
 * is enqueued again for each extra whole second, so queue positions stay roughly one per second.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Diagnostics;

namespace Brabefen.Cloud.Core.Server.Utilities
{
    /// <summary>
    /// Provides an easy way for callers to take a "sample" from a method of their own choosing
    /// and then easily retrieve "How much things have changed by" for any arbitrary duration.
    /// 
    /// This particular implementation does this by maintaining as many samples as there are seconds
    /// in the given duration, plus 0 - 5 times until that retrieved duration no longer fits in the cached
    /// data.
    /// </summary>
    public class RateSampler : IDisposable
    {
        // the samples will be taken by calling this function
        public delegate long TakeSample();
        /// <summary>
        /// This is nulled by Dispose, and a tick then takes no sample.
        /// </summary>
        private TakeSample _sampler;

        // the current sample and the sample to subtract to calc the difference become these
        private long _prev = 0;
        /// <summary>
        /// Until the queue first fills (60 ticks by default), _prev stays 0, so Rate returns the
        /// latest raw sample rather than a difference.
        /// </summary>
        private long _curr = 0;

        private bool _isLive;

        // the timer will use this interval when calibrating
        private TimeSpan _interval = new TimeSpan(0, 0, 1);

        // the timer will stop this many " _intervals " apart and this wide to enable Rate to return
        private TimeSpan _duration = new TimeSpan(0, 0, 60);

        // Number of Samples as defined by time interval
        private Queue<long> _sampleQueue = new Queue<long>(60);

        // The Sampler Mutex used to lock calls to the sample __duration Spans
        private Mutex _samplerMutex = new Mutex(false);

        // timer object to call Sampler method
        private System.Threading.Timer _timer;

        // set a default sampler that always returns 0
        protected TakeSample _defaultTakeSampleDelegate = new TakeSample(
			delegate
			{
				// With this sampler every sample is 0, so Rate stays 0.
				return 0;
			}
		);

        /// <summary>
        /// Provides a RateSampler that takes samples with the default sampler
        /// </summary>
        public RateSampler()
        {
            this._sampler = this._defaultTakeSampleDelegate;
            _duration = new TimeSpan(0, 0, 60);
            // The timer stays idle until Start, and then ticks every 1000 ms.
            this._timer = new Timer(new TimerCallback(this._timer_Elapsed), null, Timeout.Infinite, Convert.ToInt32(_interval.TotalMilliseconds));
        }

        /// <summary>
        /// Provides a RateSampler that takes samples with the specified function
        /// </summary>
        /// <param name="sampler"></param>
        public RateSampler(TakeSample sampler)
        {
            this._sampler = sampler;
            _duration = new TimeSpan(0, 0, 60);
            this._timer = new Timer(new TimerCallback(this._timer_Elapsed), null, Timeout.Infinite, Convert.ToInt32(_interval.TotalMilliseconds));
        }

        public RateSampler(TakeSample sampler, TimeSpan trailingDuration)
        {
            this._sampler = sampler;
            _duration = trailingDuration;
            this._timer = new Timer(new TimerCallback(this._timer_Elapsed), null, Timeout.Infinite, Convert.ToInt32(_interval.TotalMilliseconds));
        }

        /// <summary>
        /// Takes a sample and ages out old ones and somehow handles things like service suspensions...
        /// </summary>
        /// <param name="state"></param>
        private void _timer_Elapsed(object state)
        {
            bool mutexAcquired = false;
            try
            {
                // attempt to lock the timer's mutex
                // waits no more than 5 milliseconds to acquire to unlock otherwise it's done
                if (_samplerMutex.WaitOne(5))
                {
                    // Recorded so that the finally block releases the mutex only when this tick
                    // owns it. A Mutex belongs to the thread that acquired it, and timer ticks may
                    // run on different pool threads.
                    mutexAcquired = true;

                    if (_sampler != null)
                    {
                        // A new counter is made on each tick; its constructor can throw a
                        // Win32Exception, which the catch below logs.
                        QueryPerfCounter qPerfCounter = new QueryPerfCounter();

                        // initial and continuous clean-up of old samples
                        if (this._sampleQueue.Count >= (int)Math.Floor(this._duration.TotalSeconds))
                        {
                            // The cap is in whole seconds, so a 90.5 s window keeps 90 samples.
                            // With 60, tick 61 dequeues sample 1 into _prev before adding sample
                            // 61, so Rate covers 60 intervals.
                            RemoveSample();
                        }
                        // call a Query Counter to determine how long since last sample.  Sometimes there is a long lag due to
                        // throttling.  Time diff is less accurate the longer it deadlocks but this fixes the problem
                        qPerfCounter.Start();
                        // The sampler call sits between Start and Stop, so a slow or throttled
                        // sampler shows up as a long duration.
                        _curr = _sampler();
                        AddSample();
                        qPerfCounter.Stop();
                        // check sample vs. duration - if taking a sample gets skewed return to duration time repeat by a loop
                        for (int i = 1; i < (int)Math.Floor(qPerfCounter.DurationInSeconds()); i++)
                        {
                            // For a duration of 3.4 s, i runs 1 and 2, adding two more copies
                            // of the current value. A duration under 2 s adds none. The cap check
                            // is repeated so the queue never exceeds the window.
                            if (this._sampleQueue.Count >= (int)Math.Floor(this._duration.TotalSeconds))
                            {
                                RemoveSample();
                            }
                            AddSample();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are only traced, so the timer keeps ticking after a bad sample.
                Trace.WriteLine("*** RateSampler Failure: " + ex.Message + " " + ex.StackTrace);
            }
            finally
            {
                // be sure not to release a mutex we did not acquire
                if (mutexAcquired && _samplerMutex != null) { _samplerMutex.ReleaseMutex(); }
            }
        }
        /// <summary>
        /// Manage the Sample Queue - Add the current value
        /// </summary>
        private void AddSample()
        {
            // This always enqueues _curr, which is why the catch-up copies in the timer loop
            // repeat the latest sample value.
            _sampleQueue.Enqueue(_curr);
        }
        /// <summary>
        /// Manage the Sample Queue - Remove first value and store it (Previous)
        /// </summary>
        private void RemoveSample()
        {
            // The dequeued sample becomes the baseline that Rate subtracts.
            _prev = _sampleQueue.Dequeue();
        }

        public long Rate
        {
            get
            {
                // This is the change between the newest sample and the sample most recently aged
                // out of the window.
                return _curr - _prev;
            }
        }

        public void Dispose()
        {
            if (_timer != null)
            {
                _sampleQueue = null;
                _timer.Dispose();
                _timer = null;
            }

            _sampler = null;

            // The mutex is disposed last, after the timer and sampler have been cleared.
            if (_samplerMutex != null)
            {
                _samplerMutex.WaitOne();
                _samplerMutex.Dispose();
                _samplerMutex = null;
            }
        }
        public void Stop()
        {
            // Stopping keeps the queue and both values, so Rate stays frozen and a restart resumes
            // with the old samples.
            if (_timer != null) { _timer.Change(-1, -1); }
            _isLive = false;
        }
        public void Start()
        {
            // A due time of zero takes the first sample at once instead of after one interval.
            if (_timer != null) { _timer.Change(TimeSpan.Zero, _interval); }
            _isLive = true;
        }
        public void Start(TakeSample sampler)
        {
            // Swapping the sampler does not clear the queue, so the previous sampler's values stay
            // until they age out.
            _sampler = sampler;
            if (_timer != null) { _timer.Change(TimeSpan.Zero, _interval); }
            _isLive = true;
        }

        public bool IsLive
        {
            get
            {
                return _isLive;
            }
        }

    }
}
