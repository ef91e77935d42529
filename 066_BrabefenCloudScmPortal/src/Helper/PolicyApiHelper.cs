using System;
using System.Threading.Tasks;
using Brabefen.Cloud.Core.Licensing.Licensing;
using Brabefen.ContentAnalysis.CloudHelper;
using Brabefen.ContentAnalysis.Utility;

namespace Brabefen.Cloud.Scm.Portal.Helper
{
    /// <summary>Whether the app's licence allows a feature: the licence the licence service last gave (setting LicenseDTO)
    /// must be unexpired and allow the feature whose id the setting named after the feature holds.</summary>
    public class PolicyApiHelper
    {
        public Task<bool> IsFeatureLicensed(string featureName)
        {
            var license = SettingHelper.GetSettingValue("LicenseDTO");
            if (string.IsNullOrEmpty(license) || !Guid.TryParse(SettingHelper.GetSettingValue(featureName), out var featureId))
                return Task.FromResult(false);
            return Task.FromResult(Generic.IsAppFeatureAvailable(MachineKeyProtector.DecryptObjectWithSettings<AppLicense>(license), featureId));
        }
    }
}
