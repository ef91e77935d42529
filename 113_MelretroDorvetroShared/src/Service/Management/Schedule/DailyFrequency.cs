using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Melretro.Dorvetro.Shared.Service.Management.Schedule
{
    /// <summary>
    /// Represents the daily freqeuncy of a Schedule. Don't use this class directly. You can use HourlyFrequency, MinutesFrequency, or OneTimeFrequency.
    /// </summary>
    [Serializable]
    [KnownType("GetServiceModelKnownTypes")]
    public abstract class DailyFrequency
    {
        private readonly TimeSpan _StartTime;
        private readonly TimeSpan _EndTime;
        private readonly int _Interval;

        internal DailyFrequency(TimeSpan startTime, TimeSpan endTime)
        {
            _StartTime = startTime;
            _EndTime = endTime;
        }

        internal DailyFrequency(int interval, TimeSpan startTime, TimeSpan endTime)
            : this(startTime, endTime)
        {
            _Interval = interval;
        }

        public TimeSpan StartTime { get { return _StartTime; } }
        public TimeSpan EndTime { get { return _EndTime; } }
        public int Interval { get { return _Interval; } }

        internal virtual TimeSpan? CalculateNextRunTime(TimeSpan? fromTime)
        {
            if (!fromTime.HasValue || fromTime.Value < this.StartTime) return this.StartTime;
            var oDate = this.StartTime;
            do
            {
                oDate = oDate.Add(new TimeSpan(0, this.Interval, 0));
                if (oDate > this.EndTime)
                {
                    return null;
                }
            } while (oDate <= fromTime);
            return oDate;
        }

        /// <summary>
        /// This method returns a list of all the classes that derive from DailyFrequency. You got it, it's a hack just to simplify the use of 
        /// the DataContractSerializer; we can't use KnownTypeAttribute and DataContractResover.
        /// </summary>
        /// <returns></returns>
        static IEnumerable<Type> GetServiceModelKnownTypes()
        {
            return new Type[] { typeof(HourlyFrequency), typeof(MinutesFrequency), typeof(OneTimeFrequency) };
        }
    }
}
