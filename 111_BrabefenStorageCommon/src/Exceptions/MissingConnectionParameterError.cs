using System;

namespace Brabefen.StorageCommon.Exceptions
{
	/// <summary>
	/// This exception is thrown when connection string does not contain mandatory parameter
	/// </summary>
	public class MissingConnectionParameterError : Exception
	{
		public MissingConnectionParameterError(string parameter):
			base(string.Format("Missing connection parameter value '{0}'.", parameter))
		{
		}
	}
}
