/*
 * A schedule with one run at the exact date and time given; NextRunDate returns it only while it
 * is strictly after fromDate. The base fields just record that date and a one-time frequency for
 * the display text.
 */
using System;

namespace Melretro.Dorvetro.Shared.Service.Management.Schedule
{
    [Serializable]
    public class OneTimeSchedule : ScheduleBase
    {
        private readonly DateTime _RunDate;

        public OneTimeSchedule(DateTime runDate)
            : base(ScheduleType.OneTime, 0, new OneTimeFrequency(runDate.TimeOfDay), runDate.Date, runDate.Date)
        {
            _RunDate = runDate;
        }

        public override DateTime? NextRunDate(DateTime fromDate)
        {
            if (_RunDate > fromDate) return _RunDate;
            return null;
        }
    }
}
