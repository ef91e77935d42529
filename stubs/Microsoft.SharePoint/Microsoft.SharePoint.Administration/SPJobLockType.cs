// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
namespace Microsoft.SharePoint.Administration
{
    public enum SPJobLockType
    {
        None, ContentDatabase, Job
    }
}
