// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
namespace Microsoft.SharePoint
{
    public enum SPViewScope
    {
        Default = 0, Recursive = 1, RecursiveAll = 2, FilesOnly = 3
    }
}
