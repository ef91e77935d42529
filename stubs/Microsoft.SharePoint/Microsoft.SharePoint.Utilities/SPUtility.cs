// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
namespace Microsoft.SharePoint.Utilities
{
    public static partial class SPUtility
    {
    }
}
