// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
namespace Microsoft.SharePoint.Administration
{
    public class SPAlternateUrl
    {
        public SPAlternateUrl(string incomingUrl) { IncomingUrl = incomingUrl; }

        public string IncomingUrl { get; private set; }
    }
}
