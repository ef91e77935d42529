/*
 * Supplemental values whose number comes from a running rate measurement. One wraps a RateCounter
 * fed by Pulse calls and stores an int; the other wraps a RateSampler driven by a sampling
 * delegate and stores a long. Neither wrapper exists until Initialize creates it, so before that
 * every call is a no-op and IsLive is false. While the wrapper is live, GetValue reports its
 * current Rate and SetValue refuses. Stop freezes the last rate into the stored value, and Dispose
 * stops and releases the wrapper before the base disposal.
 */
using Brabefen.Cloud.Core.Server.Interfaces;

using Brabefen.Cloud.Core.Server.Utilities;

using System;
using System.Net.NetworkInformation;

namespace Brabefen.Cloud.Core.Server.Compute.Tracking
{
    public class RateCounterSupplementalValue : SupplementalValue<int>
    {
        protected RateCounter _rateCounter;

        public virtual void Pulse()
        {
            if (_rateCounter != null)
            {
                _rateCounter.Pulse();
            }
        }

        public virtual void Pulse(int count)
        {
            if (_rateCounter != null)
            {
                _rateCounter.Pulse(count);
            }
        }

        public virtual void Stop()
        {
            if (_rateCounter != null)
            {
                _rateCounter.Stop();
                // The rate is copied only after the counter's Stop, so that once IsLive reports
                // false SetValue accepts it instead of raising InvalidOperationException.
                SetValue(_rateCounter.Rate);
            }
        }

        public virtual void Start()
        {
            if (_rateCounter != null)
            {
                _rateCounter.Start();
            }
        }

        public bool IsLive()
        {
            if (_rateCounter == null)
            {
                return false;
            }
            return _rateCounter.IsLive;
        }

        /// <summary>
        /// A live counter answers with its current Rate. Otherwise the stored value is returned:
        /// the rate from the last Stop, an explicit SetValue, or zero after Initialize.
        /// </summary>
        public override object GetValue()
        {
            if (IsLive())
            {
                return _rateCounter.Rate;
            }
            return base.GetValue();
        }

        public override void SetValue(object value)
        {
            if (IsLive())
            {
                throw new InvalidOperationException("RateCounterSupplemental.SetValue - cannot explicitly set the value of a live rate-counter.  If you must set a value be sure to call 'Stop' first.");
            }
            else
            {
                base.SetValue(value);
            }

        }

        /// <summary>
        /// base.Initialize resets the stored value to zero before any old counter is disposed and
        /// replaced, so calling Initialize again discards both the previous rate and its counter.
        /// </summary>
        public override void Initialize()
        {
            base.Initialize();
            if (_rateCounter != null)
            {
                _rateCounter.Dispose();
                _rateCounter = null;;
            }


            _rateCounter = new RateCounter();
        }

        /// <summary>
        /// Stops before disposing, then clears the reference, so later Pulse, Start or Stop calls
        /// become no-ops rather than reaching a disposed counter.
        /// </summary>
        public override void Dispose()
        {
            if(_rateCounter != null)
            {
                _rateCounter.Stop();
                _rateCounter.Dispose();
                _rateCounter = null;
            }
            base.Dispose();

        }
    }

    public class RateSamplerSupplementalValue : SupplementalValue<long>
    {

        protected RateSampler _rateSampler;

        public virtual void Stop()
        {
            if (_rateSampler != null)
            {
                _rateSampler.Stop();
                // Same order as the counter variant: the sampler is stopped before its Rate is
                // stored, or SetValue would reject it while live.
                SetValue(_rateSampler.Rate);
            }
        }

        /// <summary>
        /// The delegate supplies the samples; it reaches the sampler only after Initialize has
        /// created one.
        /// </summary>
        public virtual void Start(RateSampler.TakeSample takeSampleDelegate)
        {
            if (_rateSampler != null)
            {
                _rateSampler.Start(takeSampleDelegate);
            }
        }

        public bool IsLive()
        {
            if (_rateSampler == null)
            {
                return false;
            }
            return _rateSampler.IsLive;
        }

        public override object GetValue()
        {
            if (IsLive())
            {
                return _rateSampler.Rate;
            }
            return base.GetValue();
        }

        public override void SetValue(object value)
        {
            if (IsLive())
            {
                throw new InvalidOperationException("RateSamplerSupplemental.SetValue - cannot explicitly set the value of a live rate-counter.  If you must set a value be sure to call 'Stop' first.");
            }
            else
            {
                base.SetValue(value);
            }

        }

        public override void Initialize()
        {
            base.Initialize();
            if (_rateSampler != null)
            {
                _rateSampler.Dispose();
                _rateSampler = null;
            }
            _rateSampler = new RateSampler();
        }

        public override void Dispose()
        {
            if (_rateSampler != null)
            {
                _rateSampler.Stop();
                _rateSampler.Dispose();
                _rateSampler = null;
            }
            base.Dispose();

        }
    }
}
