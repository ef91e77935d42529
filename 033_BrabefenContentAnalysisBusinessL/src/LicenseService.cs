using System;
using System.Collections.Generic;
using System.Globalization;
using Brabefen.ContentAnalysis.CloudHelper;
using Brabefen.ContentAnalysis.Utility;

namespace Brabefen.ContentAnalysis.BusinessLogic
{
    /// <summary>
    /// Validates the licence of the analysis service through the cloud core licence helper and keeps the
    /// outcome (LicenseValidatedOn, the offline licence LicenseDTO) in the settings.
    /// </summary>
    public class LicenseService
    {
        public bool IsValidLicense()
        {
            Tuple<string, bool> license;
            try
            {
                license = new CloudCoreLicenseHelper().GetLicense().GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
                return false;
            }

            if (license.Item2)
            {
                var settings = new Dictionary<string, string>
                {
                    { "LicenseValidatedOn", DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) }
                };
                if (license.Item1 != null)
                {
                    settings.Add("LicenseDTO", license.Item1);
                }
                try
                {
                    SettingManager.UpdateSettings(settings);
                    if (SettingHelper.Properties != null)
                    {
                        SettingHelper.ModifySettingCollection(settings);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Instance.Error(ex);
                }
            }
            else
            {
                Logger.Instance.Info("The license is not valid.");
            }

            return license.Item2;
        }
    }
}
