using System;
using System.Threading.Tasks;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.ContentAnalysis.CloudHelper;
using Brabefen.ContentAnalysis.Utility;

namespace ResultsService.Controllers
{
    /// <summary>The licence check in front of the results: the licence service's answer (on-prem), else the trial period.</summary>
    public static class LicenseHelper
    {
        public static async Task<bool> ValidateLicense(ICoreServiceFactory factory)
        {
            try
            {
                return (await new CloudCoreLicenseHelper().GetLicense().ConfigureAwait(false)).Item2;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
                factory.GetTraceEventProvider("WebAppComponent")?.TraceError(ex);
                return false;
            }
        }
    }
}
