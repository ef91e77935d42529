/*
 * Summarises the license state for a farm: days to expiry, server count and server limit, and a
 * warning type whose value decides validity.
 */
namespace Melretro.Dorvetro.Shared.Service.Management
{
    [System.Serializable]
    public class LicenseStatus
    {
		public int MinimumDaysToExpiration { get; set; }
		public int FarmServersLimit { get; set; }
		public int FarmServers { get; set; }
		public string WarningMessage { get; set; }
		public LicenseWarningType WarningType { get; set; }
		
		public bool ServersLimitExceeded
		{
			get { return LimitExceeded(FarmServers, FarmServersLimit); }
		}

		/// <summary>
		/// A limit of zero or below means no limit. For example, 5 servers against a limit of 4
		/// exceeds it, while 5 servers against a limit of 0 does not.
		/// </summary>
		public static bool LimitExceeded(int farmServers, int farmServersLimit)
		{
			return (farmServersLimit > 0 && farmServers > farmServersLimit);
		}

		public bool LicenseIsValid {
			get {
				bool isValid = true;
				// Only these four warning types make the license invalid; every other warning type
				// leaves it valid.
				switch( WarningType ) {
				case LicenseWarningType.NoLicenseFound:
				case LicenseWarningType.TrialExpired:
				case LicenseWarningType.Expired:
				case LicenseWarningType.TooManyWFEs:
					isValid = false;
					break;
				}
				return isValid;
			}
		}
    }
}
