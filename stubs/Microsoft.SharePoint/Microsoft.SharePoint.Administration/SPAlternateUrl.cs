// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
using System;

namespace Microsoft.SharePoint.Administration
{
    public class SPAlternateUrl
    {
        public SPAlternateUrl(string incomingUrl) { IncomingUrl = incomingUrl; }

        public SPAlternateUrl(string incomingUrl, SPUrlZone urlZone) : this(incomingUrl) { UrlZone = urlZone; }

        public string IncomingUrl { get; private set; }
        public SPUrlZone UrlZone { get; set; }
        public Uri Uri { get { return new Uri(IncomingUrl); } }
    }
}
