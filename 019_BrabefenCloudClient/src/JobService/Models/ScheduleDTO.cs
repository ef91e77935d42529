/*
 * Holds a schedule's settings and checks timing values as they are assigned. Start minute, hour,
 * weekday and day of month are range-checked. The begin date is normalized to UTC and passes its
 * hour and minute to those fields. The last run time may not lie in the future, and the intervals
 * and history limit may not be negative. BeginDate's time of day comes from the minute and hour
 * fields, not from the stored date.
 */
using Brabefen.Cloud.Core.Server.Interfaces.Utilities;
using System;
using System.Collections.Generic;

namespace Brabefen.Cloud.Client.JobService.Models
{
    /// <summary>
    /// This class represents basically everything required for scheduling
    /// </summary>
    public class ScheduleDTO
    {
        /// <summary>
        /// Smallest interval EachXMinutes will keep; any assigned value below it is raised to it.
        /// </summary>
        const int EACH_X_MINUTES_LIMIT = 5;

        public Guid Id { get; set; }

        public string ScheduleType { get; set; }

        public string State { get; set; }

        /// <summary>
        /// The minute
        /// </summary>
        private int _beginMinute;
        public int BeginMinute
        {
            get => _beginMinute;
            // Accepts 0 to 59. Changing it also moves the minute that BeginDate reports.
            set
            {
                Guard.ArgumentNotNegativeValue(value, nameof(BeginMinute));
                Guard.ArgumentNotGreaterThan(value, 59, nameof(BeginMinute));
                _beginMinute = value;
            }
        }

        /// <summary>
        /// The hour
        /// </summary>
        private int _beginHour;
        public int BeginHour
        {
            get => _beginHour;
            // Accepts 0 to 23. Like BeginMinute, it also changes the time that BeginDate returns.
            set
            {
                Guard.ArgumentNotNegativeValue(value, nameof(BeginHour));
                Guard.ArgumentNotGreaterThan(value, 23, nameof(_beginHour));
                _beginHour = value;
            }
        }

        private int _beginDayOfWeek;
        public int BeginDayOfWeek
        {
            get => _beginDayOfWeek;
            // Accepts 0 to 6.
            set
            {
                Guard.ArgumentNotNegativeValue(value, nameof(BeginDayOfWeek));
                Guard.ArgumentNotGreaterThan(value, 6, nameof(_beginDayOfWeek));
                _beginDayOfWeek = value;
            }
        }

        private int _beginDayOfMonth;
        public int BeginDayOfMonth
        {
            get => _beginDayOfMonth;
            // Accepts 1 to 31, with no check against the length of a given month.
            set
            {
                Guard.ArgumentNotZeroOrNegativeValue(value, nameof(BeginDayOfMonth));
                Guard.ArgumentNotGreaterThan(value, 31, nameof(BeginDayOfMonth));
                _beginDayOfMonth = value;
            }
        }

        /// <summary>
        /// The date when the subscription should begin.
        /// Controls which hour/minute of the day the schedule should start, but is adjusted by the timezone when next executed.
        /// </summary>
        private DateTime? _beginDate;
        public DateTime? BeginDate
        {
            get
            {
                if (_beginDate == null)
                {
                    return null;
                }
                else 
                {
                    // Rebuilds the date from the stored day and the current hour and minute
                    // fields, dropping seconds and keeping the stored Kind.
                    return new DateTime(_beginDate.Value.Year, _beginDate.Value.Month, _beginDate.Value.Day,
                                    _beginHour, _beginMinute, 0, _beginDate.Value.Kind);
                }
            }

            set
            {
                if (value.HasValue)
                {
                    // A Local value is converted, and an Unspecified one is also treated as local.
                    // For example, 14:37:52 at UTC+2 becomes 12:37:52 UTC, BeginHour becomes 12,
                    // BeginMinute becomes 37, and the getter returns 12:37:00.
                    value = DateTime.SpecifyKind(value.Value.ToUniversalTime(), DateTimeKind.Utc);
                    // Hour and minute go through the checked setters before the date field is
                    // stored. A real DateTime always keeps them in range.
                    this.BeginMinute = value.Value.Minute;
                    this.BeginHour = value.Value.Hour;
                }
                _beginDate = value;
            }
        }

        /// <summary>
        /// The ExecutionProperties...used to run a task with special properties
        /// </summary>
        public Dictionary<string, object> ExecutionProperties { get; set; }

        private DateTime? _lastExecuted;
        /// <summary>
        /// The last date/time of the execution
        /// </summary>
        public DateTime? LastExecuted
        {
            get => _lastExecuted;
            set
            {
                // Null clears the value without a check. A set value must not be in the future.
                if (value.HasValue)
                {
                    Guard.ArgumentNotInFuture(value.GetValueOrDefault(), nameof(LastExecuted));
                }
                _lastExecuted = value;
            }
        }

        /// <summary>
        /// Created at
        /// </summary>
        public DateTime? Created { get; set; }
        /// <summary>
        /// Modified At
        /// </summary>
        public DateTime? LastModified { get; set; }
        public DateTime? NextExecutionDate { get; set; }
        public string Tenant { get; set; }

        private int _eachXMinutes;
        public int EachXMinutes 
        {
            get => this._eachXMinutes;
            set
            {
                Guard.ArgumentNotNegativeValue(value, nameof(EachXMinutes));
                // Values 0 to 4 become 5, so 3 is stored as 5 while 12 stays 12.
                if(value < EACH_X_MINUTES_LIMIT)
                {
                    this._eachXMinutes = 5;
                }
                else
                {
                    this._eachXMinutes = value;
                }
            }
        }

        private int _eachXHours;
        public int EachXHours
        {
            get => this._eachXHours;
            set
            {
                // Any non-negative hour count is stored unchanged, zero included.
                Guard.ArgumentNotNegativeValue(value, nameof(EachXHours));
                this._eachXHours = value;
            }
        }

        /// <summary>
        /// Defaults to 99.
        /// </summary>
        private int? _historyLimit = 99;
        /// <summary>
			///	If set to null, will be unlimited.
        /// </summary>
        public int? HistoryLimit
        {
            get => this._historyLimit;
            set
            {
                // A null value is checked as 0 and then stored as null.
                Guard.ArgumentNotNegativeValue(value.GetValueOrDefault(), nameof(HistoryLimit));
                this._historyLimit = value;
            }
        }
    }
}
