namespace Brabefen.Cloud.Core.Server.Models
{
	/// <summary>
	/// An enum representing the State of a Valet Scope's State
	/// </summary>
	public enum ValetScopeStatus
	{
		/// <summary>
		/// An unknown state, usually due to a connection issue
		/// </summary>
		Unknown = 0,
		/// <summary>
		/// The Scope is 'Good' and ready for use
		/// </summary>
		Available = 1,
		/// <summary>
		/// The Scope has been Frozen (naming convention carried forward from existing solution)
		/// </summary>
		Frozen = 3,
		/// <summary>
		/// The Scope is unavailable due to an error
		/// </summary>
		Error = 4
	}
}
