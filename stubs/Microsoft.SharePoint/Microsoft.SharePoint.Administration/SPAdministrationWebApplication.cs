// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
using System.Linq;

namespace Microsoft.SharePoint.Administration
{
    /// <summary>The central administration web application: the one held by the farm's administration service.</summary>
    public class SPAdministrationWebApplication : SPWebApplication
    {
        public SPAdministrationWebApplication(string name) : base(name) { }

        /// <summary>The local farm's central administration web application, or null.</summary>
        public static SPAdministrationWebApplication Local
        {
            get
            {
                SPWebService service = SPWebService.AdministrationService;
                return service == null ? null : service.WebApplications.OfType<SPAdministrationWebApplication>().FirstOrDefault();
            }
        }
    }
}
