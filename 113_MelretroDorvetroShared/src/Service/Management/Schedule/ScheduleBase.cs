/*
 * Shared state and display text for schedules. Each subclass fixes the type, interval and
 * DailyFrequency at construction and implements NextRunDate, while the base builds readable
 * descriptions. GetScheduleText joins the type name, interval text, daily-frequency text and
 * duration text with semicolons. The interval text casts this to WeeklySchedule or MonthlySchedule
 * according to ScheduleType, so that value must match the concrete class. Enabled, Name and
 * Description stay writable after construction.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Melretro.Dorvetro.Shared.Service.Management.Schedule
{
    /// <summary>
    /// Represents a schedule. To create one instance, use WeeklySchedule, DailySchedule, MonthlySchedule, or OneTimeSchedule.
    /// </summary>
    [Serializable]
    [KnownType("GetServiceModelKnownTypes")]
    public abstract class ScheduleBase
    {
        private readonly int _Interval;
        private readonly DailyFrequency _Frequency;
        private readonly ScheduleType _ScheduleType;
        /// <summary>
        /// The initializers supply MinValue and MaxValue when a constructor doesn't set the dates.
        /// </summary>
        private readonly DateTime _StartDate = DateTime.MinValue;
        /// <summary>
        /// Left at MaxValue when no end date is passed, so EndDate never returns null and an
        /// open-ended schedule compares as ending at the last representable instant.
        /// </summary>
        private readonly DateTime _EndDate = DateTime.MaxValue;
        private bool _Enabled = true;
        private string _Name = string.Empty;
        private string _Description = string.Empty;

        /// <summary>
        /// Calculates the date of the next schedules run based on a given parameter. 
        /// This method does not care whether or not the Schedule is enabled.
        /// </summary>
        /// <param name="fromDate"></param>
        /// <returns></returns>
        public abstract DateTime? NextRunDate(DateTime fromDate);
        /// <summary>
        /// The parameterless constructor leaves interval 0, no frequency and the default date
        /// range.
        /// </summary>
        internal ScheduleBase()
        {
        }

        internal ScheduleBase(ScheduleType scheduleType, int interval, DailyFrequency dailyFrequency)
        {
            _ScheduleType = scheduleType;
            _Interval = interval;
            _Frequency = dailyFrequency;
        }

        internal ScheduleBase(ScheduleType scheduleType, int interval, DailyFrequency dailyFrequency, DateTime startDate, DateTime? endDate)
            : this(scheduleType, interval, dailyFrequency)
        {
            // Formatting to a short date and parsing it back drops the time of day, so StartDate
            // is midnight. The round trip relies on the current culture reading its own short date
            // format.
            _StartDate = DateTime.Parse(startDate.ToShortDateString() + " 00:00:00");
            if (endDate != null) _EndDate = endDate.Value;
        }

        /// <summary>
        /// A plain settable key that no constructor assigns.
        /// </summary>
        public int Id { get; set; }
        public int Interval { get { return _Interval; } }
        public DailyFrequency Frequency { get { return _Frequency; } }
        public DateTime StartDate { get { return _StartDate; } }
        public DateTime? EndDate { get { return _EndDate; } }
        public ScheduleType ScheduleType { get { return _ScheduleType; } }
        public bool Enabled { get { return _Enabled; } set { _Enabled = value; } }
        public string Name { get { return _Name; } set { _Name = value; } }
        public string Description { get { return _Description; } set { _Description = value; } }

        /// <summary>
        /// Returns text referring to this schedule's interval
        /// </summary>
        /// <returns></returns>
        public string GetScheduleInterval()
        {
            string result = string.Empty;
            // OneTime and any other type fall to the default case and give an empty string.
            switch (this.ScheduleType)
            {
                case ScheduleType.Daily:
                    if (this.Interval == 1)
                    {
                        result = "Every day";
                    }
                    else
                        result = string.Format("Every {0} days", this.Interval);
                    break;
                case ScheduleType.Weekly:
                    // The cast follows ScheduleType, so a Weekly type on any other class throws
                    // InvalidCastException.
                    WeeklySchedule schedule = (WeeklySchedule)this;
                    if (this.Interval == 1)
                    {
                        result = "Every week on ";
                    }
                    else
                        result = string.Format("Every {0} weeks on ", this.Interval);

                    // Builds a list of day names: three days give Monday, then ", Wednesday", then
                    // " and Friday", which reads Monday, Wednesday and Friday. A single day gives
                    // just its name.
                    for (int i = 0; i < schedule.DaysOfWeek.Length; i++)
                    {
                        if (i > 0)
                        {
                            if (i == schedule.DaysOfWeek.Length - 1) result += " and ";
                            else result += ", ";
                        }
                        result += schedule.DaysOfWeek[i];
                    }

                    break;
                case ScheduleType.Monthly:
                    MonthlySchedule mSchedule = (MonthlySchedule)this;
                    // Fixed-day schedules read like Day 15 of every month; weekday schedules read
                    // like The last weekday of every 2 months, using MonthlySchedule's display
                    // helpers.
                    if (mSchedule.DayOfMonth != null)
                    {
                        result = string.Format("Day {0}", mSchedule.DayOfMonth.Value);
                    }
                    else
                        result = string.Format("The {0} {1}", mSchedule.GetMonthlyFrequencyDisplayString(), mSchedule.GetMonthlyDayOfTheWeekDisplayString());

                    if (mSchedule.Interval == 1)
                    {
                        result += " of every month";
                    }
                    else
                        result += string.Format(" of every {0} months", mSchedule.Interval);
                    break;
                default:
                    break;
            }
            return result;
        }

        /// <summary>
        /// Returns text referring to the frequency start and end time.
        /// </summary>
        /// <returns></returns>
        public string GetScheduleDailyFrequency()
        {
            string result = string.Empty;
            DateTime startTime, endTime;

            // The times are added to today's midnight only so that ToShortTimeString can format
            // them.
            startTime = DateTime.Today.Add(this.Frequency.StartTime);
            endTime = DateTime.Today.Add(this.Frequency.EndTime);

            // These are exact type comparisons, so a subclass of one of these frequencies produces
            // an empty string.
            if (this.Frequency.GetType() == typeof(OneTimeFrequency))
            {
                result = string.Format("Occurs at {0}", startTime.ToShortTimeString());
            }
            else if (this.Frequency.GetType() == typeof(MinutesFrequency))
            {
                result = string.Format("Occurs every {0} minute(s) starting at {1} ending at {2}",
                    this.Frequency.Interval, startTime.ToShortTimeString(), endTime.ToShortTimeString());

            }
            else if (this.Frequency.GetType() == typeof(HourlyFrequency))
            {
                // Divides by 60 to undo HourlyFrequency's conversion to minutes, so a stored 120
                // shows as 2 hour(s).
                result = string.Format("Occurs every {0} hour(s) starting at {1} ending at {2}",
                    this.Frequency.Interval / 60, startTime.ToShortTimeString(), endTime.ToShortTimeString());

            }

            return result;
        }

        /// <summary>
        /// Returns text referring to the schedule duration.
        /// </summary>
        /// <returns></returns>
        public string GetScheduleDuration()
        {
            // Any end before 9999-01-01 is shown, while the MaxValue stored for no end date reads
            // as open-ended. The null test always passes because EndDate wraps a non-nullable
            // field.
            if (this.EndDate != null && this.EndDate.Value < new DateTime(9999, 01, 01))
            {
                return string.Format("Effective {0} until {1}", this.StartDate.ToShortDateString(),
                    this.EndDate.Value.ToShortDateString());
            }
            else
                return string.Format("Effective {0}", this.StartDate.ToShortDateString());
        }

        /// <summary>
        /// Returns the schedule text in the form of "Weekly; Every week on Monday, Wednesday and Friday; Occurs at 12:00 AM; Effective 5/22/2012".
        /// </summary>
        /// <returns></returns>
        public string GetScheduleText()
        {
            // ScheduleType is formatted by its enum name.
            return string.Format("{0}; {1}; {2}; {3}", this.ScheduleType, this.GetScheduleInterval(),
                this.GetScheduleDailyFrequency(), this.GetScheduleDuration());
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

        /// <summary>
        /// Runs before deserialized values are applied, when constructors and field initializers
        /// don't run. It sets Name and Description to empty, and any value present in the stream
        /// then overwrites them.
        /// </summary>
        [OnDeserializing]
        private void SetOptionalFields(StreamingContext sc)
        {
            _Name = string.Empty;
            _Description = string.Empty;
        }
    }
}
