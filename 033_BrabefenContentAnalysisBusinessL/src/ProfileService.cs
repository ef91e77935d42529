using Brabefen.ContentAnalysis.BusinessLogic;
using Brabefen.ContentAnalysis.Common.Entities;
using Brabefen.ContentAnalysis.Common.Enumerations;
using Brabefen.ContentAnalysis.Data;
using Brabefen.ContentAnalysis.Utility;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Brabefen.ContentAnalysis.BusinessLogic
{
    public class ProfileService
    {
        /// <summary>
        /// Gets the profile details.
        /// </summary>
        /// <param name="profileId">The profile id.</param>
        /// <returns></returns>
        public ProfileInfo GetProfileDetails(int profileId)
        {
            ProfileInfo profileDetails = new ProfileData().GetProfileDetails(profileId);
            profileDetails.ProfileSearchTerms = ProfileHelper.ApplySearchTermsSuffix(profileDetails.ProfileSearchTerms);
            profileDetails.ProfileRegex = ProfileHelper.ApplyRegexSuffix(profileDetails.ProfileRegex);
            return profileDetails;
        }

        /// <summary>
        /// Gets the tenant profile details.
        /// </summary>
        /// <param name="tenantId">The tenant id.</param>
        /// <returns></returns>
        public List<ProfileInfo> GetTenantProfileDetails(string tenantId)
        {
            var profileInfo = new ProfileInfo();
            profileInfo.TenantId = tenantId;
            return new ProfileData().GetTenantProfileDetails(profileInfo);
        }

        /// <summary>
        /// Checks the duplicate profile.
        /// </summary>
        /// <param name="profileInfo">The profile information.</param>
        /// <param name="profileList">The profile list.</param>
        /// <returns></returns>
        public ProfileInfo CheckDuplicateProfile(ProfileInfo profileInfo, IEnumerable<ProfileInfo> profileList)
        {
            return profileList.FirstOrDefault(p => p.Title.Equals(profileInfo.Title, StringComparison.OrdinalIgnoreCase) && p.ProfileID != profileInfo.ProfileID);
        }

        /// <summary>
        /// Gets the profile history details.
        /// </summary>
        /// <param name="profileHistoryId">The profile history id.</param>
        /// <returns></returns>
        public ProfileInfo GetProfileHistoryDetails(int profileHistoryId,string tenantId)
        {
            ProfileInfo profileInfo = new ProfileInfo();
            profileInfo.ProfileHistoryId = profileHistoryId;
            profileInfo = new ProfileData().GetProfileHistoryDetails(profileInfo,tenantId);
            profileInfo.ProfileSearchTerms = ProfileHelper.ApplySearchTermsSuffix(profileInfo.ProfileSearchTerms);
            profileInfo.ProfileRegex = ProfileHelper.ApplyRegexSuffix(profileInfo.ProfileRegex);
            return profileInfo;
        }
    }
}
