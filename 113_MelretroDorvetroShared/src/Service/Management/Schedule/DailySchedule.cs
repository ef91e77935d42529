/*
 * Computes the next run of a schedule that repeats every Interval days, taking the times within
 * each run day from its DailyFrequency.
 */
using System;

namespace Melretro.Dorvetro.Shared.Service.Management.Schedule
{
    [Serializable]
    public class DailySchedule : ScheduleBase
    {
        public DailySchedule(int interval, DailyFrequency dailyFrequency, DateTime startDate, DateTime? endDate)
            : base(ScheduleType.Daily, interval, dailyFrequency, startDate, endDate)
        {
        }

        public override DateTime? NextRunDate(DateTime fromDate)
        {
            // Steps from StartDate by Interval days until reaching fromDate's day. For example,
            // start Jan 1, Interval 3 and fromDate Jan 5 give Jan 1, then Jan 4, then Jan 7 as the
            // first candidate day.
            DateTime nextRunDate = this.StartDate;
            while (nextRunDate.Date < fromDate.Date) nextRunDate = nextRunDate.AddDays(this.Interval);
            TimeSpan? nextRunTime = null;

            do
            {
                // A null input yields the day's first slot; a null result means the slots are used
                // up, so the date moves on by Interval and the next call restarts at the first
                // slot.
                nextRunTime = this.Frequency.CalculateNextRunTime(nextRunTime);
                if (nextRunTime != null) nextRunDate = nextRunDate.Date + nextRunTime.Value;
                else
                {
                    nextRunDate = nextRunDate.AddDays(this.Interval);
                }

                if (this.EndDate != null && nextRunDate > this.EndDate.Value)
                {
                    return null;
                }
            } while (nextRunTime == null || nextRunDate <= fromDate);

            return nextRunDate;
        }

    }
}
