namespace Brabefen.Cloud.Core.Server.Utilities
{
	public enum StreamHelperResultCodes
	{
		OK = 0,
		Aborted = 1,
		InvalidParameter = 2
	}
}
