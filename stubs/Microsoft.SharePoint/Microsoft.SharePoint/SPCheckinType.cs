// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
namespace Microsoft.SharePoint
{
    public enum SPCheckinType
    {
        MinorCheckIn = 0, MajorCheckIn = 1, OverwriteCheckIn = 2
    }
}
