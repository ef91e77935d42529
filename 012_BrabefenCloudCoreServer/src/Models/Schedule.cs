using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces.Utilities;
using Brabefen.Cloud.Core.Server.Storage;

namespace Brabefen.Cloud.Core.Server.Models
{
    /// <summary>
    /// Represents the rules for kicking off a job at a specific date and time on a recurring basis.
    /// This can also represent a one-time event.
    /// </summary>
    [SqlTable("Schedules")]
    [DataContract]
    public class Schedule : ITenantDataEntity
    {
        #region instance variables
        private Guid _id;
        private int _beginMinute;
        private int _beginHour;
        private int _beginDayOfWeek;
        private int _beginDayOfMonth;
        private int _eachXMinutes;
        private int _eachXHours;
        private int? _historyLimit = 99;
        private DateTime? _beginDate;
        private ScheduleType _scheduleType;
        private DateTime? _lastExecuted;
        private DateTime? _createdDate;
        private DateTime? _modifiedDate;
        private ScheduleState _state;
        private Dictionary<string,string> _executionProperties;
        private const int EACH_X_MINUTES_LIMIT = 5;
        private const int EACH_X_HOURS_LIMIT = 1;
        private const int DAYS_IN_WEEK = 7;
        #endregion

        #region properties
        /// <summary>
        /// The tenant instance identifier of this object
        /// </summary>
        public string Tenant { get; set; }

        /// <summary>
        /// Date and time this schedule was created
        /// </summary>
        public DateTime? Created
        {
            get { return _createdDate; }
            set { _createdDate = value; }
        }

        /// <summary>
        /// Date and time this schedule was last modified
        /// </summary>
        public DateTime? LastModified
        {
            get { return _modifiedDate; }
            set { _modifiedDate = value; }
        }

        /// <summary>
        /// Primary key for Schedule.
        /// </summary>
        [SqlKey]
        [DataMember]
        public Guid Id
        {
            get { return _id; }
            set { _id = value; }
        }

        /// <summary>
        /// The hour, minute, and date when the schedule is to commence.
        /// </summary>
        [DataMember]
        public int BeginMinute
        {
            get { return _beginMinute; }
            set 
            {
                Guard.ArgumentNotNegativeValue(value, "BeginMinute");
                Guard.ArgumentNotGreaterThan(value, 59, "BeginMinute");                

                _beginMinute = value; 
            }
        }

        /// <summary>
        /// The hour, minute, and date when the schedule is to commence.
        /// </summary>
        [DataMember]
        public int BeginHour
        {
            get { return _beginHour; }
            set 
            {
                Guard.ArgumentNotNegativeValue(value, "BeginHour");
                Guard.ArgumentNotGreaterThan(value, 23, "_beginHour");

                _beginHour = value; 
            }
        }

        /// <summary>
        /// Day on which the schedule is to commence for weekly schedule types.
        /// The range is 0-6 where 0 is Sunday.
        /// </summary>
        [DataMember]
        public int BeginDayOfWeek
        {
            get { return _beginDayOfWeek; }
            set 
            {
                Guard.ArgumentNotNegativeValue(value, "BeginDayOfWeek");
                Guard.ArgumentNotGreaterThan(value, 6, "_beginDayOfWeek");

                _beginDayOfWeek = value; 
            }
        }

        /// <summary>
        /// Day on which the schedule is to commence for a monthly type schedule.
        /// The range is 1-31
        /// </summary>
        [DataMember]
        public int BeginDayOfMonth
        {
            get { return _beginDayOfMonth; }
            set 
            {
                Guard.ArgumentNotZeroOrNegativeValue(value, "BeginDayOfMonth");
                Guard.ArgumentNotGreaterThan(value, 31, "BeginDayOfMonth");

                _beginDayOfMonth = value; 
            }
        }

		/// <summary>
		/// The number of minutes between periodic jobs
		/// Only valid when ScheduleType == ScheduleType.Minutes
		/// </summary>
		[DataMember]
		public int EachXMinutes
		{
			get { return _eachXMinutes; }
			set
			{
				Guard.ArgumentNotNegativeValue(value, "EachXMinutes");
				
				if (value < EACH_X_MINUTES_LIMIT)
				{
					_eachXMinutes = EACH_X_MINUTES_LIMIT;
					return;
				}

				_eachXMinutes = value;
			}
		}

        /// <summary>
        /// The number of hours between periodic jobs
        /// Only valid when ScheduleType == ScheduleType.Hours
        /// </summary>
        [DataMember]
        public int EachXHours
        {
			get { return _eachXHours; }
			set
			{
				Guard.ArgumentNotNegativeValue(value, "EachXHours");

				if (value < EACH_X_HOURS_LIMIT)
				{
					_eachXHours = EACH_X_HOURS_LIMIT;
					return;
				}

				_eachXHours = value;
			}
        }

        /// <summary>
        /// Combination of BeginDate, BeginMinute, and BeginHour properties.
        /// </summary>
        [DataMember]
        public DateTime? BeginDate
        {
            get
            {
                if (!_beginDate.HasValue)
                    return null;

                return new DateTime(_beginDate.Value.Year, _beginDate.Value.Month, _beginDate.Value.Day,
                                    _beginHour, _beginMinute, 0, _beginDate.Value.Kind);
            }

            set
            {
                if (value.HasValue)
                {

                    //datetimes end up coming in with Unspecified Kind (at least they definitely seem to come out that way.)
                    //so let's be a little leniant and just assume the UI put it in UTC time.
                    value = value.Value.Kind == System.DateTimeKind.Unspecified
                        ? System.DateTime.SpecifyKind(value.Value, System.DateTimeKind.Utc)
                        : System.DateTime.SpecifyKind(value.Value.ToUniversalTime(), System.DateTimeKind.Utc);

                    BeginMinute = value.Value.Minute;
                    BeginHour = value.Value.Hour;
                }
                _beginDate = value;
              
            }
        }

        /// <summary>
        /// The last time the periodic job was executed
        /// </summary>
        [DataMember]
        public DateTime? LastExecuted
        {
            get { return _lastExecuted; }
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
        /// Determines the execution of our periodic job.
        /// </summary>
        [DataMember]
        public ScheduleType ScheduleType
        {
            get { return _scheduleType; }
            set 
            {
                switch (value)
                {
                    case ScheduleType.Minutes:
                        Guard.ArgumentNotNegativeValue(this.EachXMinutes, "EachXMinutes");
                        break;
                    case ScheduleType.Hours:
                        Guard.ArgumentNotNegativeValue(this.EachXHours, "EachXHours");
                        break;
                }

                _scheduleType = value; 
                                
            }
        }
        
        /// <summary>
        /// The status of our periodic job.
        /// </summary>
        [DataMember]
        public ScheduleState State
        {
            get { return _state; }
            set { _state = value; }
        }

        /// <summary>
        /// Provides key/value string pairs to pass tojob link when executed to control the runtime execution of the job engine.
        /// </summary>
        /// <seealso cref="Constants/SCHEDULED_JOB_PROPERTY"/>
        [DataMember]
        public Dictionary<string, string> ExecutionProperties
        {
            get { return _executionProperties; }
            set { _executionProperties = value; }
        }

        public int? HistoryLimit 
        { 
            get { return _historyLimit; }
            set { _historyLimit = value; }
        }
        #endregion

        #region constructors
        /// <summary>
        /// Constructor.
        /// </summary>
        public Schedule()
        {
            Reset();
        }
        #endregion

        #region methods
        public void Reset()
        {
            _beginDate = null;
            _beginDayOfMonth = 1;
            _beginDayOfWeek = 0;
            _beginHour = 0;
            _beginMinute = 0;
            _createdDate = DateTime.Now;
            _id = Guid.NewGuid();
            _lastExecuted = null;
            _modifiedDate = DateTime.Now;

            _scheduleType = ScheduleType.OneTime;
            _state = ScheduleState.Enabled;
            _executionProperties = new Dictionary<string, string>();
            _eachXHours = 0;
            _eachXMinutes = 0;
        }

        /// <summary>
        /// This is at this higher level because it has to check into the LastExecuted
        /// to be able to determine the what the last occurrence was.
        /// </summary>
        public DateTime? GetNextExecution()
        {
            if (!this.LastExecuted.HasValue)
                return this.BeginDate;

            switch (_scheduleType)
            {
                case ScheduleType.OneTime:
                    return BeginDate;

                case ScheduleType.Daily:
                    return NextDailyExecution();

                case ScheduleType.Weekly:
                    return NextWeeklyExecutionDate();

                case ScheduleType.Monthly:
                    return NextMonthlyExecution();

				case ScheduleType.Minutes:
					return NextMinuteExecution();

                case ScheduleType.Hours:
                    return NextHourlyExecution();

                default:
                    return null;
            }
        }

        /// <summary>
        /// Determines whether this object has all necessary properties set to function as a schedule.
        /// </summary>
        public bool IsValid()
        {
            if ( this.LastExecuted.HasValue && ( this.LastExecuted.Value > DateTime.UtcNow ))
                return false;

            switch(this.ScheduleType)
            {
                case ScheduleType.OneTime:
                    return this.BeginDate.HasValue && (this.BeginDate.Value > DateTime.UtcNow) && (this.BeginDate.Value < DateTime.UtcNow.AddDays( 14));
                case ScheduleType.Daily:
                case ScheduleType.Weekly:
                case ScheduleType.Monthly:                          
                case ScheduleType.Minutes:    
                case ScheduleType.Hours:
                default:
                    return this.BeginDate.HasValue && (this.BeginDate.Value < DateTime.UtcNow.AddDays( 14));
            }
        }

        private DateTime NextWeeklyExecutionDate()
        {
            int cachedBeginDayOfWeek = BeginDayOfWeek;
            int dayDiff = cachedBeginDayOfWeek - (int)LastExecuted.Value.DayOfWeek;

            DateTime newToFindWeek = new DateTime(LastExecuted.Value.Year, LastExecuted.Value.Month, LastExecuted.Value.Day,
                        BeginHour, BeginMinute, 0, DateTimeKind.Utc).AddDays(dayDiff);

            if (LastExecuted.Value.CompareTo(newToFindWeek) > 0)
            {
                newToFindWeek = newToFindWeek.AddDays(DAYS_IN_WEEK);
            }

            return newToFindWeek;
        }

        private DateTime NextDailyExecution()
        {
            DateTime nextOccurrence = new DateTime(LastExecuted.Value.Year, LastExecuted.Value.Month, LastExecuted.Value.Day,
                        BeginHour, BeginMinute, 0, DateTimeKind.Utc);

            if (LastExecuted.Value.CompareTo(nextOccurrence) > 0)
            {
                nextOccurrence = nextOccurrence.AddDays(1);
            }
            
            return nextOccurrence;
        }

		private DateTime NextMinuteExecution()
		{
			var difference = LastExecuted.Value.Subtract(BeginDate.Value);
			var eachXMinutes = Math.Max(EachXMinutes, EACH_X_MINUTES_LIMIT);
			var started = Math.Floor(difference.TotalMinutes / eachXMinutes) + 1;

			var nextOccurance = new DateTime(BeginDate.Value.Year, BeginDate.Value.Month, BeginDate.Value.Day,
										BeginHour, BeginMinute, 0, DateTimeKind.Utc);

			return nextOccurance.AddMinutes(started * eachXMinutes);
		}

        private DateTime NextHourlyExecution()
        {
            var difference = LastExecuted.Value.Subtract(BeginDate.Value);
            var eachXHours = Math.Max(EachXHours, EACH_X_HOURS_LIMIT);
            var started = Math.Floor(difference.TotalHours / eachXHours) + 1;

            var nextOccurance = new DateTime(BeginDate.Value.Year, BeginDate.Value.Month, BeginDate.Value.Day,
                                        BeginHour, BeginMinute, 0, DateTimeKind.Utc);

            return nextOccurance.AddHours(started * eachXHours);
        }

        private DateTime NextMonthlyExecution()
        {
            //if BeginDayOfMonth is 31, for example, but DaysInMonth is only 30, we'll use 30 instead
            int daysInOccurranceMonth = DateTime.DaysInMonth(LastExecuted.Value.Year, LastExecuted.Value.Month);
            DateTime nextOccurrence = new DateTime(LastExecuted.Value.Year, LastExecuted.Value.Month,
                                                    Math.Min(BeginDayOfMonth, daysInOccurranceMonth),
                                                    BeginHour, BeginMinute, 0, DateTimeKind.Utc);
            DateTime newToFindMonth = nextOccurrence;

            if (LastExecuted.Value.CompareTo(nextOccurrence) > 0)
            {
                newToFindMonth = nextOccurrence.AddMonths(1);

                if (this.BeginDayOfMonth > newToFindMonth.Day && this.BeginDayOfMonth <= DateTime.DaysInMonth(newToFindMonth.Year, newToFindMonth.Month))
                {
                    newToFindMonth = newToFindMonth.AddDays(this.BeginDayOfMonth - newToFindMonth.Day);
                }
            }

            return newToFindMonth;
        }
        #endregion

        #region operators
        public static implicit operator string(Schedule schedule)
        {
            string scheduleString = string.Empty;
            if (null != schedule)
            {
                switch (schedule.ScheduleType)
                {
                    case ScheduleType.OneTime:
                        scheduleString = Convert.ToString(ScheduleType.OneTime);
                        break;
                    case ScheduleType.Minutes:
                        scheduleString = "Every " + Convert.ToString(schedule.EachXMinutes) + " " + Convert.ToString(ScheduleType.Minutes);
                        break;
                    case ScheduleType.Hours:
                        if (schedule.EachXHours % 720 == 0)
                        {
                            scheduleString = "Every " + Convert.ToString(schedule.EachXHours / 720) + " months";
                        }
                        else if (schedule.EachXHours % 168 == 0)
						{ 
                            scheduleString = "Every " + Convert.ToString(schedule.EachXHours / 168) + " weeks"; 
                        }
                        else if (schedule.EachXHours % 24 == 0)
                        { 
                            scheduleString = "Every " + Convert.ToString(schedule.EachXHours / 24) + " days"; 
                        }
                        else
                        {
                            scheduleString = "Every " + Convert.ToString(schedule.EachXHours) + " " + Convert.ToString(ScheduleType.Hours);
                        }
                        break;
                    case ScheduleType.Daily:
                        scheduleString = Convert.ToString(ScheduleType.Daily);
                        break;
                    case ScheduleType.Weekly:
                        scheduleString = Convert.ToString(ScheduleType.Weekly);
                        break;
                    case ScheduleType.Monthly:
                        scheduleString = Convert.ToString(ScheduleType.Monthly);
                        break;
                }
            }
            else
            {
                scheduleString = Convert.ToString(ScheduleType.OneTime);
            }
            return scheduleString;
        }

		public override string ToString()
		{
			return (string) this;
		}
        #endregion
               
    }
}
