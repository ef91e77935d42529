using System;

namespace Brabefen.StorageCommon.Exceptions
{
	/// <summary>
	/// This exception is thrown when connection string does contain parameter with boolean value not in right format
	/// </summary>
	public class BooleanParameterValueError : Exception
	{
		public BooleanParameterValueError(string parameter, string value) :
			base(string.Format("Invalid boolean value '{1}' for the parameter '{0}'.",parameter,value))
		{
		}
	}
}
