// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
namespace Microsoft.SharePoint
{
    public enum SPModerationStatusType
    {
        None,
        Approved = 0, Denied = 1, Pending = 2, Draft = 3, Scheduled = 4
    }
}
