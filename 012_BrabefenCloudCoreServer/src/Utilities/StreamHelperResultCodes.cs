namespace Brabefen.Cloud.Core.Server.Utilities
{
	public enum StreamHelperResultCodes
	{
		OK = 0,
		Aborted = 1,
		InvalidParameter = 2,
		// the names the platform connectors use
		TransferNormal = OK,
		AbortedManually = Aborted,
		OperationAborted = Aborted,
		TransferAbortedManually = Aborted,
		// (088 OneDrive / SharePoint Online)
		SourceStreamNotExists = 3,
	}
}
