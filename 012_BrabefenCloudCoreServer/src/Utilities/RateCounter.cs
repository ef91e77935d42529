/*
 * Counts pulses over a trailing time window. Each Pulse enqueues a UTC timestamp, a one-second
 * timer drops timestamps older than the window from the head of the queue, and Rate is the number
 * of timestamps still queued. Start creates the queue and runs the timer, and pulses sent before
 * Start are dropped. The queue is shared between callers and the timer thread under a lock, and
 * exceptions from clashing access are swallowed on both sides.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Brabefen.Cloud.Core.Server.Utilities
{
    /// <summary>
    /// Provides a timer-less object that allows a caller to simply "pulse" a counter
    /// and easily retrieve the amount of requests being made over the trailing specified
    /// timespan
    /// </summary>
    public class RateCounter : IDisposable
    {
        /// <summary>
        /// This is only the starting capacity of the queue; the Queue grows beyond it when more
        /// pulses arrive within a window.
        /// </summary>
        private const int INITIAL_CAPACITY = 60000; //milliseconds, seconds

        private Queue<DateTime> _pulseQueue;
        private Timer _timer;
        private TimeSpan _interval = new TimeSpan(0, 0, 1);
        private TimeSpan _duration = new TimeSpan(0, 0, 60);
        private bool _isLive;
        private readonly object _queueLock = new object();

        public RateCounter()
            : this(new TimeSpan(0, 0, 60))
        {
        }
        public RateCounter(TimeSpan trailingDuration)
        {
            _duration = trailingDuration;
            // A due time of Infinite keeps the timer idle until Start sets it to fire every 1000
            // ms.
            _timer = new Timer(new TimerCallback(this._timer_Elapsed), null, Timeout.Infinite, Convert.ToInt32(_interval.TotalMilliseconds));
        }

        private void _timer_Elapsed(object state)
        {
            if (_pulseQueue == null) { return; }

            try
            {
                // Timestamps are enqueued in rising order, so the head is always the oldest and
                // the loop can stop at the first one inside the window.
                lock (_queueLock)
                while (_pulseQueue.Count > 0)
                {
                    if ((DateTime.UtcNow.Subtract(_pulseQueue.Peek()) > _duration))
                    {
                        _pulseQueue.Dequeue();
                    }
                    else
                    {
                        // With a 60 s window, a pulse 61 s old is dequeued, while one 59 s old
                        // ends the loop and waits for a later tick. Rate can therefore include
                        // pulses up to about one interval older than the window.
                        break; // peek next time, this one is "new" enough to keep for now
                    }
                }
            }
            catch
            {
                // any exception here is swallowed, and we'll let the next iteration
                // of this method just come in and "fix things up" with dequeues as soon as it can
            }
        }

        public void Pulse()
        {
            // Before Start, or after Dispose, there is no queue, so the pulse is silently lost.
            if (_pulseQueue == null) { return; }
            try
            {
                lock (_queueLock) { _pulseQueue.Enqueue(DateTime.UtcNow); }
            }
            catch
            {
                // nom nom nom (ignored)
            }
        }

        public void Pulse(int count)
        {
            // A zero or negative count records nothing, and each pulse gets its own timestamp.
            int i = count;
            while (i > 0)
            {
                Pulse();
                i--;
            }
        }

        public int Rate
        {
            get
            {
                if (_pulseQueue == null) { return 0; }
                // The count can include pulses that have expired since the last timer tick but
                // have not yet been removed.
                return _pulseQueue.Count;
            }
        }

        public void Dispose()
        {
            if (_timer != null)
            {
                _timer.Dispose();
                _timer = null;
            }

            // After Dispose, Rate reports 0 and Pulse does nothing.
            _pulseQueue = null;
        }

        public void Stop()
        {
            if (_timer != null)
            {
                // Stopping halts aging but keeps the queue, so later pulses are still recorded and
                // never expire until Start runs again.
                _timer.Change(-1, -1);
            }
            _isLive = false;
        }

        public void Start()
        {
            if (_timer != null)
            {
                // The queue is created only once, so a restart keeps earlier timestamps. A due
                // time of zero makes the first cleanup run at once.
                if (_pulseQueue == null) { _pulseQueue = new Queue<DateTime>(INITIAL_CAPACITY); }
                _timer.Change(TimeSpan.Zero, _interval);
            }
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
