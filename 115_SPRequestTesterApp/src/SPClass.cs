using Microsoft.SharePoint;

namespace SPRequestTesterApp
{
    /// <summary>
    /// Holds the site and web that the tests of TestDialog open and share.
    /// </summary>
    public class SPClass
    {
        public SPSite m_spSite;
        public SPWeb m_spWeb;
    }
}
