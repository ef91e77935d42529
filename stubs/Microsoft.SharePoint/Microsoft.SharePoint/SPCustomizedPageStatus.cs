// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
namespace Microsoft.SharePoint
{
    public enum SPCustomizedPageStatus
    {
        None = 0, Uncustomized = 1, Customized = 2
    }
}
