// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
using System.Collections.Generic;

namespace Microsoft.SharePoint.Administration
{
    /// <summary>The content web service: holds the farm's web applications.</summary>
    public class SPWebService : SPService
    {
        /// <summary>The local farm's content service, or null without a farm.</summary>
        public static SPWebService ContentService
        {
            get { return SPFarm.Local == null ? null : SPFarm.Local.Services.GetValue<SPWebService>(string.Empty); }
        }

        public SPWebService() { WebApplications = new SPWebApplicationCollection(this); }

        public SPWebApplicationCollection WebApplications { get; private set; }

        /// <summary>The local farm's central administration service (named WSS_Administration), or null.</summary>
        public static SPWebService AdministrationService
        {
            get { return SPFarm.Local == null ? null : SPFarm.Local.Services.GetValue<SPWebService>("WSS_Administration"); }
        }

        /// <summary>The farm-scoped features.</summary>
        public SPFeatureCollection Features { get; } = new SPFeatureCollection();
    
        // Added for the content backup provider.
        public SPQuotaTemplateCollection QuotaTemplates { get; } = new SPQuotaTemplateCollection();
    }
}
