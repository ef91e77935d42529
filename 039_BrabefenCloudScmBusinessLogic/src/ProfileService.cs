using System.Collections.Generic;
using System.Linq;
using Brabefen.Cloud.Scm.Common.Entities;
using Brabefen.Cloud.Scm.Data;

namespace Brabefen.Cloud.Scm.BusinessLogic
{
    /// <summary>
    /// Class containing the logic for ProfileService
    /// </summary>
    public class ProfileService
    {
        /// <summary>
        /// This method retrieves all the profiles from tblProfile table
        /// </summary>
        /// <returns></returns>
        public List<ProfileInfo> GetProfiles(string tenantId)
        {
            ProfileData profileData = new ProfileData();
            return profileData.GetProfiles(tenantId);
        }

        /// <summary>
        /// This method will return profile details object for the passed profile id
        /// </summary>
        /// <param name="profileId">profile id</param>        
        /// <returns>ProfileInfo</returns>
        public ProfileInfo GetProfileDetails(int profileId)
        {
            ProfileData profileData = new ProfileData();

            ProfileInfo profileInfo = new ProfileInfo();
            profileInfo.ProfileId = profileId;

            profileInfo = profileData.GetProfileDetails(profileInfo);

            return profileInfo;
        }

        /// <summary>
        /// This method returning all profile histories for passed profile id
        /// </summary>
        /// <param name="profileId">profile id</param>
        /// <returns>List<ProfileInfo></returns>
        public List<ProfileInfo> GetProfilesHistory(int profileId)
        {
            ProfileData profileData = new ProfileData();
            return profileData.GetProfilesHistory(profileId);
        }

        /// <summary>
        /// This method will return profile history details object for the passed id
        /// </summary>
        /// <param name="profileHistoryId">profile history id</param>
        /// <param name="tenantId">tenant id</param>
        /// <returns>ProfileInfo</returns>
        public ProfileInfo GetProfileHistoryDetails(int profileHistoryId, string tenantId)
        {
            ProfileData profileData = new ProfileData();

            ProfileInfo profileInfo = new ProfileInfo();
            profileInfo.ProfileHistoryId = profileHistoryId;

            profileInfo = profileData.GetProfileHistoryDetails(profileInfo, tenantId);

            return profileInfo;
        }

        /// <summary>
        /// This method returning all profile list for current tenant
        /// </summary>
        /// <param name="tenantId">tenant id</param>
        /// <returns>List<ProfileInfo></returns>
        public List<ProfileInfo> GetTenantProfileDetails(string tenantId)
        {
            ProfileData profileData = new ProfileData();
            ProfileInfo profileInfo = new ProfileInfo();
            profileInfo.TenantId = tenantId;
            return profileData.GetTenantProfileDetails(profileInfo);
        }

        /// <summary>
        /// This method returning all regex list for current tenant
        /// </summary>
        /// <param name="tenantId">tenant id</param>
        /// <returns>List<ProfileRegexInfo></returns>
        public List<ProfileRegexInfo> GetTenantRegex(string tenantId)
        {
            ProfileData profileData = new ProfileData();            
            return profileData.GetTenantRegex(tenantId);
        }

        /// <summary>
        /// This function check is there is any profile with same title.
        /// </summary>
        /// <param name="profileInfo">profile info</param>
        /// <param name="profileList">profile list</param>
        /// <returns>boolean expression</returns>
        public bool CheckDuplicateProfile(ProfileInfo profileInfo, List<ProfileInfo> profileList)
        {
            return profileList.Exists(p => (p.Title.Equals(profileInfo.Title)) && p.ProfileId != profileInfo.ProfileId);                                     
        }

        /// <summary>
        /// This function is used to update profile.
        /// </summary>
        /// <param name="profileInfo">profile info</param>        
        public void SaveProfile(ProfileInfo profileInfo)
        {
            ProfileData profileData = new ProfileData();
            profileData.SaveProfile(profileInfo);
        }

        /// <summary>
        /// This function is used to get new profile.
        /// </summary>
        /// <returns>int expression</returns>
        public int InsertProfile(string tenantId)
        {
            ProfileData profileData = new ProfileData();
            return profileData.InsertProfile(tenantId);
        }

        /// <summary>
        /// This function is used to delete profile.
        /// </summary>
        /// <param name="profileInfo">profile info</param>        
        public void DeleteProfile(ProfileInfo profileInfo)
        {
            ProfileData profileData = new ProfileData();
            profileData.DeleteProfile(profileInfo);
        }

        /// <summary>
        /// This function is used to revert profile to its last saved state.
        /// </summary>
        /// <param name="profileInfo">profile info</param>        
        public void RevertProfile(ProfileInfo profileInfo)
        {
            ProfileData profileData = new ProfileData();
            profileData.RevertProfile(profileInfo);
        }

        /// <summary>
        /// This function is used to retrieve profile list.
        /// </summary>
        /// <param name="tenantId">tenant id</param>
        /// <returns>List<ProfileInfo></returns>
        public List<ProfileInfo> GetProfileList(string tenantId)
        {
            ProfileData profileData = new ProfileData();
            return profileData.GetProfileList(tenantId);
        }

        /// <summary>
        /// Updates the profiles that use a particular regex.
        /// </summary>
        /// <param name="regexId">regex id</param>
        /// <returns>Boolean</returns>
        public bool UpdateProfileByRegex(int regexId)
        {
            ProfileData profileData = new ProfileData();
            return profileData.UpdateProfileByRegex(regexId);
        }

        /// <summary>
        /// Updates the profiles that use a particular sub question.
        /// </summary>
        /// <param name="subQuestionId">sub question id</param>
        /// <returns>Boolean</returns>
        public bool UpdateProfileBySearchTerm(int subQuestionId)
        {
            ProfileData profileData = new ProfileData();
            return profileData.UpdateProfileBySearchTerm(subQuestionId);
        }       
    }
}
