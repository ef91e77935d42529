/*
 * Decides whether the content analysis service may start. The decision rests on a license fetched
 * from a license service, on an encrypted copy kept in the "LicenseDTO" setting, or on a 30-day
 * trial counted from a stored installation date. GetLicense makes the decision and returns a pair.
 * The first item is a newly encrypted license, set only when it differs from the stored copy; the
 * second tells whether startup is allowed. Nothing here writes either setting back. The static
 * helpers read the same settings for offline feature checks and for showing trial days.
 */
using Brabefen.Cloud.Client;
using Brabefen.Cloud.Core.Licensing.Client;
using Brabefen.Cloud.Core.Licensing.Client.Models;
using Brabefen.Cloud.Core.Licensing.Licensing;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Utilities;
using Brabefen.ContentAnalysis.Utility;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Brabefen.ContentAnalysis.CloudHelper
{
    /// <summary>
    /// GetLicense is the only instance method and keeps no fields, so a fresh instance per call
    /// behaves the same as a shared one.
    /// </summary>
    public class CloudCoreLicenseHelper
    {
        #region Public Methods

        /// <summary>
        /// Returns the stored license decrypted, or an empty string (not null) when the setting is
        /// unset or empty.
        /// </summary>
        public static string GetOfflineLicense()
        {
            string encryptedLicense = Utility.SettingHelper.GetSettingValue("LicenseDTO");
            if (!string.IsNullOrEmpty(encryptedLicense))
            {
                return MachineKeyStringProtector.Unprotect(encryptedLicense);
            }
            return string.Empty;
        }

        /// <summary>
        /// Check if an app feature is available based on the license
        /// </summary>
        /// <param name="license"></param>
        /// <param name="appFeatureId"></param>
        /// <returns></returns>
        public static bool IsAppFeatureAvailable(AppLicense license, Guid appFeatureId)
        {
            if (license != null && license.LicenseExpiration.HasValue)
            {
                // The expiration must be strictly later than today's UTC midnight, so a license
                // expiring today is already invalid. A null license, a missing expiration or a
                // null feature list also give false.
                bool isValidLicense = license.LicenseExpiration.Value > DateTime.UtcNow.Date;
                if (isValidLicense && license.Features != null)
                {
                    // Only an entry with the same id and Allow set to true counts; entries with
                    // Allow false or null are ignored, and any single match is enough.
                    return license.Features.ToList().Exists(x => x.FeatureId == appFeatureId && x.Allow == true);
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the whole trial days left as a string, clamped at zero, and "0" when no
        /// installation date is stored.
        /// </summary>
        public static string GetRemainingTrialDays()
        {
            string installationDate = Brabefen.ContentAnalysis.Utility.SettingHelper.GetSettingValue( "AnalysisServiceInstallationDate");
            if (!string.IsNullOrEmpty(installationDate))
            {
                int trialLicensePeriodInDays = 30;
                installationDate = MachineKeyStringProtector.Unprotect(installationDate);
                // TimeSpan.Days truncates partial days. Installed 10 days 20 hours ago gives 30 -
                // 10 = 20. Installed 45 days ago gives -15, which the next line turns into "0".
                int remainingDays = trialLicensePeriodInDays - (DateTime.UtcNow.Subtract(installationDate.ConvertToDateTime()).Days);
                return (remainingDays > 0 ? remainingDays : 0).ConvertToString();
            }

            return "0";
        }

        public async Task<Tuple<string, bool>> GetLicense()
        {
            // Only on-prem mode checks anything; every other mode skips to the final return and
            // allows startup with no license to store.
            if (Brabefen.ContentAnalysis.Utility.SettingHelper.IsOnPremMode())
            {
                Guid appId = new Guid(Brabefen.ContentAnalysis.Utility.SettingHelper.GetSettingValue("AppId"));
                string clientId = Brabefen.ContentAnalysis.Utility.SettingHelper.GetSettingValue("ClientId");
                var brabefenTokenUri = Brabefen.ContentAnalysis.Utility.SettingHelper.GetSettingValue("BrabefenTokenUri");
                // The service root is the token URI cut before its last "/Token", matched in any
                // case, so the setting must contain that segment; a value ending in "/auth/Token"
                // keeps everything up to "/auth".
                var serviceRoot = brabefenTokenUri.Substring(0, brabefenTokenUri.LastIndexOf("/Token", StringComparison.OrdinalIgnoreCase));
                string licenseServiceUri = Brabefen.ContentAnalysis.Utility.SettingHelper.GetSettingValue("LicenseServiceUri");
                string userName = Brabefen.ContentAnalysis.Utility.SettingHelper.GetSettingValue("UserName");
                string password = Brabefen.ContentAnalysis.Utility.SettingHelper.GetSettingValue("Password");
                password = MachineKeyProtector.DecryptText(password);
                string encryptedOfflineLicense = string.Empty;
                AppPermissionLicenseDTO userAppLicense = null;

                try
                {
                    // Missing credentials are not an error here; they hand the decision to the
                    // trial check.
                    if (string.IsNullOrEmpty(userName) || string.IsNullOrEmpty(password))
                    {
                        return new Tuple<string, bool>(null, CheckTrialLicense());
                    }

                    var authClient = new AuthenticationServiceClient(clientId, new Uri(serviceRoot), null, null);
                    await authClient.AuthenticateAsync(userName, password).ConfigureAwait(false);
                    CloudCoreHelper cloudCoreHelper = new CloudCoreHelper();

                    var tracerProvider = cloudCoreHelper.GetCoreServiceFactory().GetTraceEventProvider("WorkflowComponent");

                    // .Result blocks until the license call finishes; a failure surfaces as an
                    // exception and reaches the catch below like any other failure in this block.
                    userAppLicense = LicenseClientFactory.CreateClient(new Uri(licenseServiceUri), authClient, tracerProvider).GetUserAppLicense(appId).Result;

                    // A null answer or a NoLicense status means unlicensed and falls through to
                    // the trial check rather than refusing outright.
                    if (userAppLicense != null && !userAppLicense.LicenseStatus.Equals(AppLicenseStatus.NoLicense))
                    {
                        Logger.Instance.Info("Retrieve license information from the license service successfully.");

                        if (userAppLicense.IsAllowed)
                        {
                            // The fetched license is re-encrypted and compared with the stored
                            // copy. The first item is therefore non-null only when something
                            // changed, and an unchanged license still allows startup.
                            encryptedOfflineLicense = MachineKeyProtector.EncryptObjectWithSettings(userAppLicense.AppLicense);
                            if (IsLicenseUpdated(encryptedOfflineLicense))
                            {
                                return new Tuple<string, bool>(encryptedOfflineLicense, true);
                            }
                            else
                            {
                                return new Tuple<string, bool>(null, true);
                            }
                        }
                        else
                        {
                            // These branches only choose which reason to log: expiry is checked
                            // first, then Disabled, then any other status. All of them refuse
                            // startup.
                            if (userAppLicense.AppLicense.LicenseExpiration.ConvertToDateTime() < DateTime.UtcNow)
                            {
                                Logger.Instance.Info(string.Format("License expired, hence could not start the '{0}' service.", Brabefen.ContentAnalysis.Utility.SettingHelper.GetSettingValue("AnalysisServiceName")));
                            }
                            else if (userAppLicense.LicenseStatus.Equals(AppLicenseStatus.Disabled))
                            {
                                Logger.Instance.Info(string.Format("License is disabled, hence could not start the '{0}' service.", Brabefen.ContentAnalysis.Utility.SettingHelper.GetSettingValue("AnalysisServiceName")));
                            }
                            else
                            {
                                Logger.Instance.Info(string.Format("License is not valid, hence could not start the '{0}' service.", Brabefen.ContentAnalysis.Utility.SettingHelper.GetSettingValue("AnalysisServiceName")));
                            }
                            return new Tuple<string, bool>(null, false);
                        }
                    }
                    else
                    {
                        return new Tuple<string, bool>(null, CheckTrialLicense());
                    }
                }
                catch (Exception ex)
                {
                    // Every exception from the block above ends up here, not only connectivity
                    // failures, and the stored offline license then decides the outcome.
                    Logger.Instance.Info("There is an issue of connectivity of authentication service or license service.");
                    Logger.Instance.Error(ex);
                    encryptedOfflineLicense = Utility.SettingHelper.GetSettingValue("LicenseDTO");
                    if (!string.IsNullOrEmpty(encryptedOfflineLicense))
                    {
                        // An offline license that expired before today refuses startup. One still
                        // valid leaves the catch and reaches the final return, allowing startup
                        // without a new license.
                        if (GetLicenseExpiryDate(encryptedOfflineLicense) < DateTime.UtcNow.Date)
                        {
                            Logger.Instance.Info(string.Format("Offline license is expired, hence could not start the '{0}' service.", SettingHelper.GetSettingValue("AnalysisServiceName")));
                            return new Tuple<string, bool>(null, false);
                        }
                    }
                    else
                    {
                        return new Tuple<string, bool>(null, CheckTrialLicense());
                    }
                }
            }

            // Reached outside on-prem mode, and after the catch has found an unexpired offline
            // license.
            return new Tuple<string, bool>(null, true);
        }

        #endregion

        #region Private Methods
        /// <summary>
        /// When decryption yields null, returns yesterday at the current time. That is always
        /// earlier than today's UTC midnight, so the caller treats an unreadable license as
        /// expired.
        /// </summary>
        private static DateTime GetLicenseExpiryDate(string encryptedOfflineLicense)
        {
            var appLicense = MachineKeyProtector.DecryptObject<AppLicense>(encryptedOfflineLicense);
            if (appLicense != null)
            {
                return appLicense.LicenseExpiration.Value;
            }
            return DateTime.UtcNow.AddDays(-1);
        }

        /// <summary>
        /// True when the new license should be persisted: nothing is stored yet, the stored copy
        /// can't be decrypted, or its content differs.
        /// </summary>
        private static bool IsLicenseUpdated(string newLicense)
        {
            string oldLicense = Utility.SettingHelper.GetSettingValue( "LicenseDTO");
            if (string.IsNullOrEmpty(oldLicense))
            {
                return true;
            }

            AppLicense oldAppLicense = null;

            // A failure to decrypt the stored value is swallowed and leaves it null; null
            // serializes as "null", so any non-null new license then counts as updated.
            try
            {
                oldAppLicense = MachineKeyProtector.DecryptObjectWithSettings<AppLicense>(oldLicense);
            }
            catch { }
            
            var newAppLicense = MachineKeyProtector.DecryptObjectWithSettings<AppLicense>(newLicense);
            // Both licenses are compared as JSON with type names included, so equal field values
            // held in different runtime types still count as a change.
            var jsonSettings = new JsonSerializerSettings() { TypeNameHandling = TypeNameHandling.All };
            if (JsonConvert.SerializeObject(oldAppLicense, jsonSettings) == JsonConvert.SerializeObject(newAppLicense, jsonSettings))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// The trial check used whenever no usable license exists. It gives false when the
        /// installation date is missing or when 30 or more whole days have passed.
        /// </summary>
        private static bool CheckTrialLicense()
        {
            int trialLicensePeriodInDays = 30;
            string installationDate = Utility.SettingHelper.GetSettingValue( "AnalysisServiceInstallationDate");
            if (!string.IsNullOrEmpty(installationDate))
            {
                DateTime installationDateTime = MachineKeyProtector.DecryptText(installationDate).ConvertToDateTime();
                // Days truncates, so 29 days 23 hours still passes (29 < 30) and exactly 30 days
                // fails, the same point at which the remaining-days display reaches zero.
                if ((DateTime.UtcNow - installationDateTime).Days >= trialLicensePeriodInDays)
                {
                    Logger.Instance.Info(string.Format("Trial period license has been over, hence could not start the '{0}' service.", SettingHelper.GetSettingValue("AnalysisServiceName")));
                    return false;
                }
            }
            else
            {
                Logger.Instance.Info(string.Format("Trial period license information not found, hence could not start the '{0}' service.", SettingHelper.GetSettingValue("AnalysisServiceName")));
                return false;
            }

            return true;

        }
        #endregion
    }
}
