/*
 * Holds shared portal helpers. Role-aware lookups return tenant profiles, regex patterns and
 * search terms, narrowed to the user's own items unless the user is a TenantAdmins or ScmAdmin
 * member. Licence and trial helpers read machine-key-protected settings and unprotect them before
 * use. A UNC validator checks a folder path and returns a normalised form.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Brabefen.Cloud.Core.Licensing.Licensing;
using Brabefen.Cloud.Core.Server;
using Brabefen.Cloud.Core.Server.Constants;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Utilities;
using Brabefen.Cloud.Scm.BusinessLogic;
using Brabefen.Cloud.Scm.Common.Entities;
using Brabefen.Cloud.Scm.Data;
using Brabefen.Cloud.Scm.Utility;
using Brabefen.ContentAnalysis.Utility;

namespace Brabefen.Cloud.Scm.Portal.Helper
{
	public static class Generic
	{
		internal static bool IsProfileAccessible(ICoreServiceFactory factory, int profileId)
		{
			var userContext = factory.GetUserContextProvider();
			var profileData = new ProfileService().GetProfileList(userContext.CurrentTenant);
			// Tenant admins and SCM admins see every tenant profile. Anyone else is checked only
			// against the profiles that FilterProfileData keeps for their user name.
			if (!userContext.IsUserInRole(SystemRoles.TenantAdmins) && !userContext.IsUserInRole(AppRoles.ScmAdmin))
			{
				profileData = ProfileHelper.FilterProfileData(profileData, userContext.UserName);
			}
			return profileData.Exists(x => x.ProfileId == profileId);
		}

		internal static string GetOfflineLicense()
		{
			var licenseDataStream = SettingHelper.GetSettingValue("LicenseDTO");
			if (!string.IsNullOrEmpty(licenseDataStream))
			{
				// The stored licence is kept machine-key protected and is unprotected here. An
				// unset setting yields an empty string rather than null.
				return MachineKeyStringProtector.Unprotect(licenseDataStream);
			}
			return string.Empty;
		}

		internal static bool IsAppFeatureAvailable(AppLicense license, Guid appFeatureId)
		{
			if (license!=null)
			{
				if (license.LicenseExpiration != null)
				{
					// The feature counts only if expiration is strictly after the start of today's
					// UTC date. An expiration at exactly midnight today already fails, and a null
					// license, expiration or feature list also gives false.
					if (license.LicenseExpiration.Value > DateTime.UtcNow.Date && license.Features != null)
					{
						return license.Features.ToList().Exists(x => x.FeatureId == appFeatureId && x.Allow);
					}
				}
			}
			return false;
		}

		internal static string GetRemainingTrialDays()
		{
			var installationDateString = SettingHelper.GetSettingValue(SystemSettingKey.AnalysisServiceInstallationDate);
			if (!string.IsNullOrEmpty(installationDateString))
			{
				const int trialPeriodDays = 30;
				installationDateString = MachineKeyStringProtector.Unprotect(installationDateString);
				var installationDate = installationDateString.ConvertToDateTime();
				// TimeSpan.Days counts whole days only. Installed 12.5 days ago gives 12 and
				// returns "18"; installed 45 days ago gives -15, which is clamped to "0".
				var daysPassed = DateTime.UtcNow.Subtract(installationDate).Days;
				var remainingDays = trialPeriodDays - daysPassed;
				return (remainingDays > 0 ? remainingDays : 0).ConvertToString();
			}
			return "0";
		}

		internal static bool IsValidUncPath(string path, ref string updatedPath)
		{
			try
			{
				if (string.IsNullOrEmpty(path))
					return false;

				// Percent-escapes are decoded first, so %5C%5Cserver%5Cshare is checked as
				// \\server\share.
				path = Uri.UnescapeDataString(path);

				var uri = new Uri(path);
				// Relative or malformed paths make the Uri constructor throw, which the catch
				// turns into false, just like a missing folder or a non-UNC path.
				if (!Directory.Exists(path) || !uri.IsUnc)
					return false;

				// attempt to get a list of security permissions from the folder. 
				// This will raise an exception if the path is read only or do not have access to view the permissions.
				Directory.GetAccessControl(path);
				updatedPath=Path.GetFullPath(path);
				// updatedPath is written only on success, as the full path without trailing
				// backslashes: \\server\share\ becomes \\server\share.
				updatedPath = updatedPath.TrimEnd(new char[] { '\\' });
			}
			catch
			{
				return false;
			}
			return true;
		}

		internal static List<ProfileRegexInfo> GetTenantRegex(IUserContextProvider userContext)
		{
			var profileService = new ProfileService();
			var regexData = profileService.GetTenantRegex(userContext.CurrentTenant);
			if (!userContext.IsUserInRole(SystemRoles.TenantAdmins) && !userContext.IsUserInRole(AppRoles.ScmAdmin))
			{
				regexData = ProfileHelper.FilterRegexs(regexData, userContext.UserName);
			}
			// The role filtering runs first, then ApplyRegexSuffix is applied to whatever remains.
			return ProfileHelper.ApplyRegexSuffix(regexData);
		}

		internal static List<SubQuestionsInfo> GetTenantSearchTerms(IUserContextProvider userContext,bool applySuffix)
		{
			var searchTermsData = new QuestionsManager().GetTenantSubQuestions(userContext.CurrentTenant);
			if (!userContext.IsUserInRole(SystemRoles.TenantAdmins) && !userContext.IsUserInRole(AppRoles.ScmAdmin))
			{
				searchTermsData = ProfileHelper.FilterSearchTerms(searchTermsData, userContext.UserName);
			}
			return applySuffix? ProfileHelper.ApplyTenantSearchTermsSuffix(searchTermsData):searchTermsData;
		}

		internal static List<SubQuestionsInfo> GetTenantSearchTerms(IUserContextProvider userContext)
		{
			// Defaults to applying the tenant search-term suffix.
			return GetTenantSearchTerms(userContext,true);
		}

		public static void FakeFunction(object dummy)
		{
			
		}
	}
}
