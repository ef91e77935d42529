namespace Brabefen.Cloud.Core.Server.Models
{
	/// <summary>
	/// An enum representing a Schedule's State.
	/// </summary>
	public enum ScheduleState
	{
		/// <summary>
		/// Enabled Schedules are in effect and will run when scheduled.
		/// </summary>
		Enabled = 1,

		/// <summary>
		/// Disabled Schedules remain until removal by the user but will not run when scheduled.
		/// </summary>
		Disabled = 2,

		/// <summary>
		/// Historical Schedules are removed from UI but still in the table for logging/history purposes.
		/// </summary>
		Historical = 3
	}
}
