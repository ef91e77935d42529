/*
 * Adds no state of its own; both constructors just pass their arguments to Exception.
 */
using System;

namespace Brabefen.UI.Metabase.DataTypes
{
	public class SharePointResourceUnavailableException : Exception
	{
		public SharePointResourceUnavailableException(string sMessage) : base(sMessage)
		{
		}

		/// <summary>
		/// The cause is stored as InnerException, so its details stay available for reporting.
		/// </summary>
		public SharePointResourceUnavailableException(string sMessage, Exception innerException) : base(sMessage, innerException)
		{
		}
	}
}
