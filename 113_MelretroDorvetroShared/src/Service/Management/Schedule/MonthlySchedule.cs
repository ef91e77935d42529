/*
 * Finds the next run of a schedule that repeats every Interval months, either on a fixed day of
 * the month or on the Nth or last day matching a weekday pattern. NextRunDate backs up to the
 * period start before fromDate and uses GetNextRunDate to pin the run day within a month. The
 * DailyFrequency then adds times of day, and the date jumps Interval months whenever a day's times
 * run out. The constructors set exclusive fields: one leaves _DayOfMonth null, the other leaves
 * both weekday fields null, and every method branches on which is set.
 */
using System;

namespace Melretro.Dorvetro.Shared.Service.Management.Schedule
{
    [Serializable]
    public class MonthlySchedule : ScheduleBase
    {
        private MonthlyFrequencyEnum? _MonthlyFrequency;
        private MonthlyFrequencyDayOfWeek? _MonthlyFrequencyDayOfWeek;
        private int? _DayOfMonth;

        public MonthlySchedule(int interval, MonthlyFrequencyEnum monthlyFrequency, MonthlyFrequencyDayOfWeek monthlyFrequencyDayOfWeek, DailyFrequency dailyFrequency, DateTime startDate, DateTime? endDate)
            : base(ScheduleType.Monthly, interval, dailyFrequency, startDate, endDate)
        {
            _MonthlyFrequency = monthlyFrequency;
            _MonthlyFrequencyDayOfWeek = monthlyFrequencyDayOfWeek;
        }
        public MonthlySchedule(int interval, int dayOfMonth, DailyFrequency dailyFrequency, DateTime startDate, DateTime? endDate)
            : base(ScheduleType.Monthly, interval, dailyFrequency, startDate, endDate)
        {
            // Day 31 is accepted even for shorter months, because GetNextRunDate clamps it to the
            // month's length.
            if (dayOfMonth < 1 || dayOfMonth > 31) throw new ArgumentOutOfRangeException("dayOfMonth");
            _DayOfMonth = dayOfMonth;
        }

        public MonthlyFrequencyEnum? MonthlyFrequency { get { return _MonthlyFrequency; } }
        public MonthlyFrequencyDayOfWeek? MonthlyDayOfWeek { get { return _MonthlyFrequencyDayOfWeek; } }
        public int? DayOfMonth { get { return _DayOfMonth; } }

        public override DateTime? NextRunDate(DateTime fromDate)
        {
            DateTime nextRunDate = StartDate;
            TimeSpan? nextRunTime = null;

            DateTime tempStartDate = nextRunDate;
            // Keeps the period start before the one that reaches fromDate's day. For example,
            // StartDate Jan 1, Interval 1 and fromDate Mar 15 walk Jan 1, Feb 1, Mar 1, Apr 1 and
            // keep Mar 1. Backing up keeps a run later in fromDate's own month from being skipped.
            while (nextRunDate.Date < fromDate.Date)
            {
                tempStartDate = nextRunDate;
                nextRunDate = nextRunDate.AddMonths(Interval);
            }
            nextRunDate = tempStartDate;
            // For a fixed day, the date is pinned once here, at midnight; later months are pinned
            // when the day's slots run out.
            if (_DayOfMonth != null) nextRunDate = GetNextRunDate(nextRunDate.Date);
            // Loops until a slot exists that is after fromDate and not before StartDate. The
            // second test matters because pinning can land before StartDate: StartDate Jan 15 with
            // DayOfMonth 1 first yields Jan 1.
            do
            {
                // For the weekday pattern, the day is re-pinned on each pass, which also resets
                // the time to midnight before the frequency adds the next slot.
                if (_MonthlyFrequency != null) nextRunDate = GetNextRunDate(nextRunDate);

                nextRunTime = this.Frequency.CalculateNextRunTime(nextRunTime);
                // When the day's slots run out, the date jumps Interval months ahead and pins that
                // month's run day.
                if (nextRunTime != null) nextRunDate = nextRunDate.Date + nextRunTime.Value;
                else
                    nextRunDate = GetNextRunDate(nextRunDate.AddMonths(this.Interval));

                // EndDate is never null here, because ScheduleBase stores DateTime.MaxValue when
                // no end is given, so only a real end date stops the search.
                if (this.EndDate != null && nextRunDate > this.EndDate.Value)
                {
                    return null;
                }
            } while (nextRunTime == null || (nextRunDate <= fromDate || nextRunDate < this.StartDate));

            return nextRunDate;
        }

        /// <summary>
        /// With a fixed day, returns that day of fromDate's month, clamped to the month's length
        /// and keeping fromDate's time of day; day 31 in February 2023 gives Feb 28. Otherwise it
        /// scans days 1 to the month's end at midnight and counts the days that match the weekday
        /// pattern.
        /// </summary>
        private DateTime GetNextRunDate(DateTime fromDate)
        {
            if (this._DayOfMonth != null) return new DateTime(fromDate.Year, fromDate.Month, Math.Min(this._DayOfMonth.Value, DateTime.DaysInMonth(fromDate.Year, fromDate.Month))).Add(fromDate.TimeOfDay);

            int year = fromDate.Year;

            int daysInMonth, i, iterationCount;
            DateTime selectedDate;

            // Derives the month's length by taking the first of the next month's number and
            // stepping back one day.
            DateTime lastDayOfMonthDate = fromDate.AddMonths(1);
            lastDayOfMonthDate = new DateTime(year, lastDayOfMonthDate.Month, 1);
            lastDayOfMonthDate = lastDayOfMonthDate.AddDays(-1);
            daysInMonth = lastDayOfMonthDate.Day;
            iterationCount = 0;
            selectedDate = DateTime.MaxValue;

            for (i = 1; i <= daysInMonth; i++)
            {
                fromDate = new DateTime(fromDate.Year, fromDate.Month, i);
                int dayOfWeek = (int)fromDate.DayOfWeek;

                // A day matches when the pattern is Day (any day), when its integer value equals
                // the pattern's value, when the pattern is WeekDay and the day is Monday to
                // Friday, or when the pattern is WeekendDay and the day is Saturday or Sunday.
                if (_MonthlyFrequencyDayOfWeek.Value == MonthlyFrequencyDayOfWeek.Day ||
                    dayOfWeek == (int)_MonthlyFrequencyDayOfWeek.Value ||
                    (_MonthlyFrequencyDayOfWeek.Value == MonthlyFrequencyDayOfWeek.WeekDay && (dayOfWeek != (int)System.DayOfWeek.Saturday && dayOfWeek != (int)System.DayOfWeek.Sunday)) ||
                    (_MonthlyFrequencyDayOfWeek.Value == MonthlyFrequencyDayOfWeek.WeekendDay && (dayOfWeek == (int)System.DayOfWeek.Saturday || dayOfWeek == (int)System.DayOfWeek.Sunday))
                    )
                {
                    selectedDate = fromDate;
                    // For Last, each match overwrites selectedDate, so the final match wins.
                    // Otherwise the match whose zero-based count equals the MonthlyFrequencyEnum's
                    // integer value is returned at once.
                    if (_MonthlyFrequency.Value != MonthlyFrequencyEnum.Last)
                    {
                        if ((int)_MonthlyFrequency.Value == iterationCount++) return selectedDate;
                    }
                }
            }
            // Reached for Last or when there are fewer matches than the requested position. It
            // returns the last match, or DateTime.MaxValue when nothing matched.
            return selectedDate;
        }

        /// <summary>
        /// Gives the lower-case ordinal word used by ScheduleBase.GetScheduleInterval, or empty for
        /// a fixed-day schedule.
        /// </summary>
        public string GetMonthlyFrequencyDisplayString()
        {
            if (!_MonthlyFrequency.HasValue) return "";
            switch (_MonthlyFrequency)
            {
                case MonthlyFrequencyEnum.First: return "first";
                case MonthlyFrequencyEnum.Second: return "second";
                case MonthlyFrequencyEnum.Third: return "third";
                case MonthlyFrequencyEnum.Fourth: return "fourth";
                case MonthlyFrequencyEnum.Last: return "last";
                default: return "";
            }
        }

        /// <summary>
        /// WeekDay and WeekendDay get spaced lower-case words; any other value falls back to the
        /// enum's name.
        /// </summary>
        public string GetMonthlyDayOfTheWeekDisplayString()
        {
            if (!_MonthlyFrequencyDayOfWeek.HasValue) return "";
            if (_MonthlyFrequencyDayOfWeek == MonthlyFrequencyDayOfWeek.WeekDay) return "weekday";
            if (_MonthlyFrequencyDayOfWeek == MonthlyFrequencyDayOfWeek.WeekendDay) return "weekend day";
            return _MonthlyFrequencyDayOfWeek.ToString();
        }
    }
}
