/*
 * Finds the next run of a schedule that repeats every Interval weeks on chosen days, with weeks
 * counted from StartDate's weekday. NextRunDate walks day by day through GetNextRunDate, which
 * skips the weeks the interval leaves out. It accepts the first DailyFrequency slot after fromDate
 * that falls on one of DaysOfWeek.
 */
using System;

namespace Melretro.Dorvetro.Shared.Service.Management.Schedule
{
    [Serializable]
    public class WeeklySchedule : ScheduleBase
    {
        private readonly DayOfWeek[] _DaysOfWeek;
        private readonly DayOfWeek _StartDateDayOfWeek;

        public WeeklySchedule(int interval, DailyFrequency dailyFrequency, DateTime startDate, DateTime? endDate, DayOfWeek[] daysOfWeek)
            : base(ScheduleType.Weekly, interval, dailyFrequency, startDate, endDate)
        {
            _DaysOfWeek = daysOfWeek;
            _StartDateDayOfWeek = StartDate.DayOfWeek;
        }

        public DayOfWeek[] DaysOfWeek { get { return _DaysOfWeek; } }

        public override DateTime? NextRunDate(DateTime fromDate)
        {
            DateTime? _NextRunDate = StartDate;
            TimeSpan? nextRunTime = null;

            while (_NextRunDate.Value.Date < fromDate.Date)
            {
                _NextRunDate = GetNextRunDate(_NextRunDate.Value);
            }
            do
            {
                nextRunTime = this.Frequency.CalculateNextRunTime(nextRunTime);
                if (nextRunTime != null) _NextRunDate = _NextRunDate.Value.Date + nextRunTime.Value;
                else _NextRunDate = GetNextRunDate(_NextRunDate.Value);

                if (EndDate != null && _NextRunDate > EndDate.Value)
                {
                    return null;
                }
            } while (nextRunTime == null || (_NextRunDate <= fromDate || !Array.Exists(_DaysOfWeek, (DayOfWeek dayOfWeek) => { return (_NextRunDate.Value.DayOfWeek == dayOfWeek); })));
            return _NextRunDate;

        }

        private DateTime GetNextRunDate(DateTime fromDate)
        {
            // The weekday before StartDate's weekday closes each schedule week; from that day the
            // jump is (Interval - 1) * 7 + 1 days, and from any other day it is one day. For
            // example, with a Monday start and Interval 2, a Sunday adds 8 days to reach the
            // Monday that opens week 3.
            DayOfWeek _DayOfWeek = (_StartDateDayOfWeek == DayOfWeek.Sunday) ? DayOfWeek.Saturday : _StartDateDayOfWeek - 1;
            return fromDate.AddDays(((fromDate.DayOfWeek == _DayOfWeek) ? ((Interval - 1) * 7) + 1 : 1));
        }
    }
}
