namespace Brabefen.Cloud.Interception.Unity
{
	/// <summary>
	/// Denote what to do with errors thrown by the instances
	/// </summary>
	public enum ErrorStrategy
	{
		/// <summary>
		/// Let the errors propagate to the caller
		/// </summary>
		None,
		/// <summary>
		/// Swallow the exception stack and move onto next instance
		/// </summary>
		ContinueOnError,
		ReportImmediately = None,
		FailOnException = None,
		FailAll = None,
		FailAny = None,
		ContinueWithOtherConfigurationManagers = ContinueOnError
	}

	/// <summary>
	/// Denote what strategy to use for return values
	/// </summary>
	public enum ReturnValueOption
	{
		/// <summary>
		/// Indicator for no return value, to be used with methods that return nothing
		/// </summary>
		NoReturnValue,
		/// <summary>
		/// Takes the first return value that is non default
		/// </summary>
		TakeFirstNonDefault,
		/// <summary>
		/// Takes the last return value that is non default
		/// </summary>
		TakeLastNonDefault,
		NonNull = TakeFirstNonDefault,
		GetNonNullFirst = TakeFirstNonDefault,
		FirstNonDefaultValueOnly = TakeFirstNonDefault,
		First = TakeFirstNonDefault,
		PreferShorted = TakeFirstNonDefault
	}
}
