// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
namespace Microsoft.SharePoint
{
    public enum SPFieldType
    {
        Invalid = 0, Note = 3, Lookup = 7, URL = 11, Computed = 12, User = 20, WorkflowStatus = 28
    }
}
