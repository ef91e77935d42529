/*
 * A daily frequency that steps every interval minutes between the start and end times, passing the
 * interval on unchanged.
 */
using System;

namespace Melretro.Dorvetro.Shared.Service.Management.Schedule
{
    [Serializable]
    public class MinutesFrequency : DailyFrequency
    {
        public MinutesFrequency(int interval, TimeSpan startTime, TimeSpan endTime)
            : base(interval, startTime, endTime)
        {
        }
    }
}
