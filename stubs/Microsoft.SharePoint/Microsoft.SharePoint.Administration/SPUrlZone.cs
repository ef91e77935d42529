// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
namespace Microsoft.SharePoint.Administration
{
    public enum SPUrlZone
    {
        Default = 0, Intranet = 1, Internet = 2, Custom = 3, Extranet = 4
    }
}
