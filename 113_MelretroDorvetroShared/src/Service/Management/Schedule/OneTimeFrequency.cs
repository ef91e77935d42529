/*
 * A frequency with a single time of day. The first call yields StartTime, and a call with a time
 * at or past it yields null, which makes the schedules move to their next day or period.
 */
using System;

namespace Melretro.Dorvetro.Shared.Service.Management.Schedule
{
    [Serializable]
    public class OneTimeFrequency : DailyFrequency
    {
        public OneTimeFrequency(TimeSpan startTime)
            : base(startTime, TimeSpan.Zero)
        {
        }

        internal override TimeSpan? CalculateNextRunTime(TimeSpan? fromTime)
        {
            if (fromTime != null &&this.StartTime <= fromTime) return null;
            return this.StartTime;
        }
    }
}
