using Brabefen.Cloud.Core.Server.Interfaces.Utilities;
using System;
using System.Collections.Generic;

namespace Brabefen.Cloud.Client.JobService.Models
{
    /// <summary>
    /// This class represents all information related to scheduling
    /// </summary>
    public class JobSubmissionScheduleDTO
    {
        /// <summary>
        /// The primary key
        /// </summary>
        public Guid id { get; set; }

        private int _beginMinute;
        /// <summary>
        /// The minute
        /// </summary>
        public int beginMinute
        {
            get => _beginMinute;
            set
            {
                Guard.ArgumentNotNegativeValue(value, "BeginMinute");
                Guard.ArgumentNotGreaterThan(value, 59, "BeginMinute");
                _beginMinute = value;
            }
        }

        private int _beginHour;
        /// <summary>
        /// The hour
        /// </summary>
        public int beginHour
        {
            get => _beginHour;
            set
            {
                Guard.ArgumentNotNegativeValue(value, "BeginHour");
                Guard.ArgumentNotGreaterThan(value, 23, nameof(_beginHour));
                _beginHour = value;
            }
        }

        private int _beginDayOfWeek;
        /// <summary>
        /// The day of the week
        /// </summary>
        public int beginDayOfWeek
        {
            get => _beginDayOfWeek;
            set
            {
                Guard.ArgumentNotNegativeValue(value, "BeginDayOfWeek");
                Guard.ArgumentNotGreaterThan(value, 6, nameof(_beginDayOfWeek));
                _beginDayOfWeek = value;
            }
        }

        private int _beginDayOfMonth;
        /// <summary>
        /// The day of the month
        /// </summary>
        public int beginDayOfMonth
        {
            get => _beginDayOfMonth;
            set
            {
                Guard.ArgumentNotZeroOrNegativeValue(value, "BeginDayOfMonth");
                Guard.ArgumentNotGreaterThan(value, 31, "BeginDayOfMonth");
                _beginDayOfMonth = value;
            }
        }

        private DateTimeOffset? _beginDate;
        /// <summary>
        /// The date when the subscription should begin.
        /// Controls which hour/minute of the day the schedule should start, but is adjusted by the timezone when next executed.
        /// </summary>
        public DateTimeOffset? beginDate
        {
            get
            {
                if (_beginDate == null)
                {
                    return null;
                }

                return new DateTimeOffset(_beginDate.Value.Year, _beginDate.Value.Month, _beginDate.Value.Day,
                    _beginHour, _beginMinute, 0, TimeSpan.Zero);
            }

            set
            {
                if (value.HasValue)
                {
                    this.beginMinute = value.Value.Minute;
                    this.beginHour = value.Value.Hour;
                }

                _beginDate = value;
            }
        }

        private DateTimeOffset? _lastExecuted;

        /// <summary>
        /// The last date/time of the execution
        /// </summary>
        public DateTimeOffset? lastExecuted
        {
            get => _lastExecuted;
            set
            {
                if (value.HasValue)
                {
                    Guard.ArgumentNotInFuture(value.GetValueOrDefault(), "LastExecuted");
                }
                _lastExecuted = value;
            }
        }

        /// <summary>
        /// The schedule type
        /// </summary>
        public ScheduleType scheduleType { get; set; }

        /// <summary>
        /// Indicates if subscription is enabled or disabled
        /// </summary>
        public ScheduleState state { get; set; }

        /// <summary>
        /// The ExecutionProperties...used to run a task with special properties
        /// </summary>
        public Dictionary<string, string> executionProperties { get; set; }

        public JobSubmissionScheduleDTO()
        {
            Reset();
        }

        /// <summary>
        /// Resets all properties to default values.
        /// </summary>
        public void Reset()
        {
            this._beginDate = null;
            this._beginDayOfMonth = 1;
            this._beginDayOfWeek = 0;
            this._beginHour = 0;
            this._beginMinute = 0;
            this.id = Guid.NewGuid();
            this.lastExecuted = null;
            this.scheduleType = ScheduleType.OneTime;
            this.state = ScheduleState.Enabled;
            this.executionProperties = new Dictionary<string, string>();
        }
    }
}
