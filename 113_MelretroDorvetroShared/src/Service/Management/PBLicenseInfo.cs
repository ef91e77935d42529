/*
 * Holds one license's state as readonly fields that the constructor fills once, so an instance
 * cannot change after it is built. The constructor copies its arguments, strips hyphens from the
 * key, derives IsTrial from Type and stores serverID as Server. FormattedLicenseKey puts hyphens
 * back into the stored key through the static FormatLicenseKey, which callers can also use on any
 * raw key.
 */
using System;
using System.Text;

namespace Melretro.Dorvetro.Shared.Service.Management
{

    /// <summary>
    /// Object that will split info from the database
    /// </summary>
    [Serializable]
    public sealed class PBLicenseInfo
    {
        public readonly string LicenseKey;
        public readonly DorvetroLicenseType Type;
        public readonly bool IsPermanent;
        public readonly bool IsExpired;
        public readonly bool IsAboutToExpire;
        public readonly DateTime ExpirationDate;
        public readonly int DaysToExpiration;
        public readonly int ServerLimit;
        public readonly bool HasFullFarmBackup;
        public readonly bool HasGranularBackup;
        public readonly bool IsValid;
        public readonly string ValidationExceptionMessage;
        public readonly bool IsBlackSiteKey;
        public readonly int DaysLeftToReactivate;
        public readonly bool IsTrial;
        public readonly string Server;
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="licenseKey"></param>
        /// <param name="type"></param>
        /// <param name="isPermanent"></param>
        /// <param name="isExpired"></param>
        /// <param name="isAboutToExpire"></param>
        /// <param name="expirationDate"></param>
        /// <param name="daysToExpiration"></param>
        /// <param name="serverLimit"></param>
        /// <param name="hasFullFarmBackup"></param>
        /// <param name="hasGranularBackup"></param>
        /// <param name="isValid"></param>
        /// <param name="validationExceptionMessage"></param>
        public PBLicenseInfo(string licenseKey,DorvetroLicenseType type, bool isPermanent, bool isExpired, bool isAboutToExpire, DateTime expirationDate,
        int daysToExpiration, int serverLimit, bool hasFullFarmBackup, bool hasGranularBackup, bool isValid, string validationExceptionMessage,bool isBlackSiteKey,int daysLeftToReactivate,string serverID)
        {
            // Removes every hyphen, so "ABCDE-FGHIJ" is stored as "ABCDEFGHIJ"; a null key throws
            // here.
            this.LicenseKey = licenseKey.Replace("-","");
            this.Type = type;
            this.IsPermanent = isPermanent;
            this.IsExpired = isExpired;
            this.IsAboutToExpire = isAboutToExpire;
            this.ExpirationDate = expirationDate;
            this.DaysToExpiration = daysToExpiration;
            this.ServerLimit = serverLimit;
            this.HasFullFarmBackup = hasFullFarmBackup;
            this.HasGranularBackup = hasGranularBackup;
            this.IsValid = isValid;
            this.ValidationExceptionMessage = validationExceptionMessage;
            this.IsBlackSiteKey = isBlackSiteKey;
            this.DaysLeftToReactivate = daysLeftToReactivate;
            // Derived from the license type instead of being passed in, so it always agrees with
            // Type.
            this.IsTrial = (this.Type==DorvetroLicenseType.Trial);
            this.Server = serverID;

        }

        /// <summary>
        /// Gets the license key formatted
        /// </summary>
        public String FormattedLicenseKey
        {
            get
            {
                // Formats the stored key on each read; nothing is cached.
                return FormatLicenseKey(this.LicenseKey);
            }
        }

        /// <summary>
        /// Formats the key
        /// </summary>
        /// <param name="licenseKey"></param>
        /// <returns></returns>
        public static string FormatLicenseKey(string licenseKey)
        {
            try
            {
                // A capacity of 30 fits the longest output, 26 key characters plus four hyphens.
                StringBuilder result = new StringBuilder(30);

                // A 26-character key gives its last group six characters. Any other length is cut
                // into five groups of five, so a 25-character key "ABCDEFGHIJKLMNOPQRSTUVWXY"
                // becomes "ABCDE-FGHIJ-KLMNO-PQRST-UVWXY", a key of 27 or more characters loses
                // everything after character 25, and a shorter key makes Substring throw.
                if (licenseKey.Length == 26)
                {
                    result.Append(licenseKey.Substring(0, 5));
                    result.Append("-");
                    result.Append(licenseKey.Substring(5, 5));
                    result.Append("-");
                    result.Append(licenseKey.Substring(10, 5));
                    result.Append("-");
                    result.Append(licenseKey.Substring(15, 5));
                    result.Append("-");
                    result.Append(licenseKey.Substring(20, 6));
                }
                else
                {
                    result.Append(licenseKey.Substring(0, 5));
                    result.Append("-");
                    result.Append(licenseKey.Substring(5, 5));
                    result.Append("-");
                    result.Append(licenseKey.Substring(10, 5));
                    result.Append("-");
                    result.Append(licenseKey.Substring(15, 5));
                    result.Append("-");
                    result.Append(licenseKey.Substring(20, 5));
                }

                // Uppercases with invariant culture, so the result does not depend on the
                // machine's culture.
                return result.ToString().ToUpperInvariant();
            }
            catch
            {
                // Reached when Substring throws on a key shorter than 25 characters; that key
                // comes back uppercased but without hyphens.
                return licenseKey.ToUpperInvariant();
            }

        }
    }
}
