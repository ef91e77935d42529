namespace Brabefen.Cloud.Core.Server.Models
{
	/// <summary>
	/// An enum representing the State of a Valet Account
	/// </summary>
	public enum ValetAccountStatus
	{
		/// <summary>
		/// An unknown state, usually due to a connection issue
		/// </summary>
		Unknown = 0,
		/// <summary>
		/// The Account is 'Good' and can accept new Scopes
		/// </summary>
		AcceptingNewScopes = 1,
		/// <summary>
		/// The Account is currently not taking any new Scope requests
		/// </summary>
		ClosedToNewScopes = 2,
		/// <summary>
		/// The Account has been frozen (naming convention carried forward from existing solution)
		/// </summary>
		Frozen = 3,
		/// <summary>
		/// The account is unavailable due to an error
		/// </summary>
		Error = 4,
		/// <summary>
		/// The account is set to only accept Manual Scopes, and not applied Scopes
		/// </summary>
		ManualScopesOnly = 5
	}
}
