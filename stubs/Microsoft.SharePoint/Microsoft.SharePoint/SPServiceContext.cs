// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
using System;

namespace Microsoft.SharePoint
{
    /// <summary>The service context of a site collection; <see cref="Current"/> is set by <see cref="SPServiceContextScope"/>.</summary>
    public class SPServiceContext
    {
        [ThreadStatic] private static SPServiceContext s_current;

        private SPServiceContext(SPSite site) { Site = site; }

        public SPSite Site { get; private set; }

        public static SPServiceContext Current
        {
            get { return s_current; }
            internal set { s_current = value; }
        }

        public static SPServiceContext GetContext(SPSite site)
        {
            if (site == null) throw new ArgumentNullException("site");
            return new SPServiceContext(site);
        }
    }
}
