/*
 * A daily frequency that steps every interval hours, stored as minutes, so interval 2 becomes a
 * 120-minute step.
 */
using System;

namespace Melretro.Dorvetro.Shared.Service.Management.Schedule
{
    [Serializable]
    public class HourlyFrequency : DailyFrequency
    {
        public HourlyFrequency(int interval, TimeSpan startTime, TimeSpan endTime)
            : base(interval * 60, startTime, endTime)
        {
        }
    }
}
