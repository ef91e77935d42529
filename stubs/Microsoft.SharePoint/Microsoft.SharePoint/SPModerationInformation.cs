// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
namespace Microsoft.SharePoint
{
    /// <summary>An item's content approval state.</summary>
    public class SPModerationInformation
    {
        public string Comment { get; set; }
        public SPModerationStatusType Status { get; set; } = SPModerationStatusType.Approved;
    }
}
