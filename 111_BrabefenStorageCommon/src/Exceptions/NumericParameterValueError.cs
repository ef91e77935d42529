using System;

namespace Brabefen.StorageCommon.Exceptions
{
	/// <summary>
	/// This exception is thrown when connection string does contain parameter with numeric value not in right format
	/// </summary>
	public class NumericParameterValueError : Exception
	{
		public NumericParameterValueError(string parameter, string value) :
			base(string.Format("Invalid numeric value '{1}' for the parameter '{0}'.", parameter, value))
		{
		}
	}
}
