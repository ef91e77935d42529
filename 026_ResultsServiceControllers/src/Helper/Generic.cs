using System.Collections.Generic;
using Brabefen.Cloud.Core.Server.Constants;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.ContentAnalysis.Common.Entities;
using Brabefen.ContentAnalysis.Data;
using Brabefen.ContentAnalysis.Utility;

namespace ResultsService.Helper
{
    public static class Generic
    {
        private static bool IsAdmin(IUserContextProvider userContext)
        {
            return userContext.IsUserInRole(SystemRoles.TenantAdmins) || userContext.IsUserInRole(AppRoles.ScmAdmin);
        }

        internal static bool IsProfileAccessible(ICoreServiceFactory factory, int profileId)
        {
            var userContext = factory.GetUserContextProvider();
            var profileData = new ProfileData().GetProfileList(userContext.CurrentTenant);
            if (!IsAdmin(userContext))
            {
                profileData = ProfileHelper.FilterProfileData(profileData, userContext.UserName);
            }
            return profileData.Exists(x => x.ProfileID == profileId);
        }

        /// <summary>A default profile is one the tenant's list holds without a tenant of its own.</summary>
        internal static bool IsDefaultProfiles(ICoreServiceFactory factory, int profileId)
        {
            var userContext = factory.GetUserContextProvider();
            return new ProfileData().GetProfileList(userContext.CurrentTenant)
                .Exists(x => x.ProfileID == profileId && string.IsNullOrEmpty(x.TenantId));
        }

        internal static List<ProfileRegexInfo> GetTenantRegex(IUserContextProvider userContext)
        {
            var regexData = new ProfileData().GetTenantRegex(userContext.CurrentTenant);
            if (!IsAdmin(userContext))
            {
                regexData = ProfileHelper.FilterRegexs(regexData, userContext.UserName);
            }
            return ProfileHelper.ApplyRegexSuffix(regexData);
        }

        internal static List<SubQuestionsInfo> GetTenantSearchTerms(IUserContextProvider userContext)
        {
            var searchTermsData = new QuestionsData().GetTenantSubQuestionsList(userContext.CurrentTenant);
            if (!IsAdmin(userContext))
            {
                searchTermsData = ProfileHelper.FilterSearchTerms(searchTermsData, userContext.UserName);
            }
            return ProfileHelper.ApplyTenantSearchTermsSuffix(searchTermsData);
        }

        public static void FakeFunction(object dummy)
        {
        }
    }
}
