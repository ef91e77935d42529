namespace Brabefen.Cloud.Core.Server.Models
{
	/// <summary>
	/// An enum representing a Schedule's Frequency or Type.
	/// </summary>
	public enum ScheduleType
	{
		/// <summary>
		/// OneTime Schedules run only once.
		/// </summary>
		OneTime = 1,

		/// <summary>
		/// Daily Schedules run repeatedly once a day.
		/// </summary>
		Daily = 2,

		/// <summary>
		/// Weekly Schedules run repeatedly once a week.
		/// </summary>
		Weekly = 3,

		/// <summary>
		/// Monthly Schedules run repeatedly once a month.
		/// </summary>
		Monthly = 4,

		/// <summary>
		/// Minutes Schedules are scheduled between 1 to 59 minutes from start must be greater than 0.
		/// </summary>
		Minutes = 5,

		/// <summary>
		/// Hours Schedules are scheduled between 0 to 23 hours from start.
		/// </summary>
		Hours = 6
	}
}
