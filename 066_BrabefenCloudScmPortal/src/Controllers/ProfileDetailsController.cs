/*
 * Serves profile reads, saves, reverts and listings for the caller's tenant, along with tenant
 * regex listing and a regex test against sample text. Actions that need the caller read the
 * tenant, user name and roles from a user-context provider fetched from the shared factory, and
 * each creates its own ProfileService. Callers holding neither the TenantAdmins nor the ScmAdmin
 * role see lists narrowed by ProfileHelper to their user name. GetProfile, UpdateProfile and the
 * revert action consult Generic.IsProfileAccessible before acting. Saves write an audit entry only
 * in cloud mode, while reverts always write one through CloudCoreHelper.
 */
using Brabefen.Cloud.Audit;
using Brabefen.Cloud.Core.Server.Constants;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.RESTApi;
using Brabefen.Cloud.Scm.BusinessLogic;
using Brabefen.Cloud.Scm.Common.Entities;
using Brabefen.Cloud.Scm.Common.Enumerations;
using Brabefen.Cloud.Scm.Portal.Helper;
using Brabefen.Cloud.Scm.Utility;
using Brabefen.ContentAnalysis.Utility;
using Brabefen.ContentAnalysis.CloudHelper;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Web.Http;
using Brabefen.Cloud.Core;
using Brabefen.Cloud.Core.Server.Utilities;

namespace Brabefen.Cloud.Scm.Portal.Controllers
{
    public class ProfileDetailsController : ApiController
    {
        /// <summary>
        /// Audit client built once in the constructor from both factories; the save and revert
        /// actions use it to write their audit entries.
        /// </summary>
        private readonly IAuditServiceClient _auditClient;
        private readonly ICoreServiceFactory _factory;
        readonly ITraceEventProvider _logger;

        public ProfileDetailsController(ICoreServiceFactory factory, IAuditServiceFactory auditFactory)
        {
            _factory = factory;
            // The trace provider is created once per instance under the "WebAppComponent" name and
            // is used for the success message in GetProfile.
            _logger = _factory.GetTraceEventProvider("WebAppComponent");

            _auditClient = CloudCoreHelper.GetAuditClient(_factory, auditFactory);
        }

        #region Get
        /// <summary>
        /// Get Profile Details
        /// </summary>
        [HttpGet]
        [Route("api/v1.0/ProfileDetails/GetProfile/{profileId}")]
        [Obsolete("This endpoint is deprecated because it moved to result service.") ]
        public HttpResponseMessage GetProfile(int profileId)
        {
            try
            {
                // A profile id the caller cannot access gets a 400 with the InvalidProfile code,
                // and the profile is never loaded.
                if (Generic.IsProfileAccessible(_factory, profileId))
                {
                    ProfileService profileService = new ProfileService();
                    var profile = profileService.GetProfileDetails(profileId);
                    // The search-term and regex collections are replaced by their suffixed
                    // versions before the profile is returned.
                    profile.ProfileSearchTerms = ProfileHelper.ApplySearchTermsSuffix(profile.ProfileSearchTerms);
                    profile.ProfileRegex = ProfileHelper.ApplyRegexSuffix(profile.ProfileRegex);
                    // A loaded profile missing either Title or TenantId is answered with 403
                    // instead of 200, still with the profile object as the body.
                    if (!string.IsNullOrEmpty(profile.Title) && !string.IsNullOrEmpty(profile.TenantId))
                    {
                        string infomsg = "Profile is successfully get with profile id " + profileId + ".";
                        _logger.TraceInfo(infomsg);
                        return Request.CreateResponse(profile);
                    }
                    return Request.CreateResponse(HttpStatusCode.Forbidden, profile);
                }
                
               return Request.CreateResponse(HttpStatusCode.BadRequest,
                        WebErrorHandling.CreateODataError(((int)Error.InvalidProfile).ToString(), "Invalid Profile", null));
            }
            catch (Exception e)
            {
                Logger.Instance.Error(e);
                // Any exception, including one thrown by the access check, is logged and becomes a
                // 500.
                throw WebErrorHandling.AsODataException(e.Message, e, HttpStatusCode.InternalServerError);
            }
        }

        /// <summary>
        /// Check Profile Name
        /// </summary>
        [HttpGet]
        [Route("api/v1.0/ProfileDetails/CheckProfileExists/{title}/{profileId}")]
        [Obsolete("This endpoint is deprecated because it moved to result service.")]
        public Boolean CheckProfileExists(string title, int profileId)
        {
            try
            {
                var userContext = _factory.GetUserContextProvider();


                // The candidate profile built from the route values and the caller's tenant and
                // user name is passed to CheckDuplicateProfile with the list loaded below.
                ProfileInfo objProfileInfo = new ProfileInfo();
                objProfileInfo.Title = title;
                objProfileInfo.TenantId = userContext.CurrentTenant;
                objProfileInfo.ProfileId = profileId;
                objProfileInfo.CreatedBy = userContext.UserName;
                var profileService = new ProfileService();

                var profileList = profileService.GetProfileList(userContext.CurrentTenant);

                // For callers holding neither admin role, the duplicate check runs only against
                // the profiles FilterProfileData keeps for their user name.
                if (!userContext.IsUserInRole(SystemRoles.TenantAdmins) &&
                    !userContext.IsUserInRole(AppRoles.ScmAdmin))
                {
                    profileList = ProfileHelper.FilterProfileData(profileList, userContext.UserName);
                }

                return profileService.CheckDuplicateProfile(objProfileInfo, profileList);
            }
            catch (Exception e)
            {
                throw WebErrorHandling.AsODataException(e.Message, e, HttpStatusCode.InternalServerError);
            }
        }

        #endregion

        #region Put
        /// <summary>
        /// Update Profile
        /// </summary>
        [HttpPut]
        [Route("api/v1.0/ProfileDetails/UpdateProfile")]
        [Obsolete("This endpoint is deprecated because it moved to result service.")]
        public HttpResponseMessage UpdateProfile(ProfileInfo profileInfo)
        {
            try
            {
                // Profiles flagged as new skip the access check. An existing profile the caller
                // cannot access is refused with 400, and nothing is saved.
                if (!ExtensionMethods.ConvertToBoolean(profileInfo.IsNewProfile) &&
                    !Generic.IsProfileAccessible(_factory, profileInfo.ProfileId))
                {
                    return Request.CreateResponse(HttpStatusCode.BadRequest,
                        WebErrorHandling.CreateODataError(((int) Error.InvalidProfile).ToString(), "Invalid Profile", null));
                }
                var userContext = _factory.GetUserContextProvider();

                // The tenant and both user fields are overwritten from the caller's context, so
                // any values sent for them in the body are ignored.
                profileInfo.TenantId = userContext.CurrentTenant;
                profileInfo.UserName = userContext.UserName;
                profileInfo.CreatedBy = userContext.UserName;

                ProfileService profileService = new ProfileService();
                profileService.SaveProfile(profileInfo);
                
                // The audit entry is written only after SaveProfile returns, so a save that throws
                // leaves no audit record.
                WriteProfileAuditLog(profileInfo);
                

                // The response echoes the saved profileInfo, including the tenant and user fields
                // set above.
                return Request.CreateResponse(HttpStatusCode.OK, profileInfo);
            }
            catch (NullReferenceException e)
            {
                Logger.Instance.Error(e);
                throw WebErrorHandling.AsODataException(e.Message, e, HttpStatusCode.BadRequest);
            }
            catch (Exception e)
            {
                Logger.Instance.Error(e);
                throw WebErrorHandling.AsODataException(e.Message, e, HttpStatusCode.InternalServerError);
            }
        }

        #endregion

        #region Get
        /// <summary>
        /// Get Tenant Profiles
        /// </summary>
        [HttpGet]
        [Route("api/v1.0/ProfileDetails/GetTenantProfiles")]
        [Obsolete("This endpoint is deprecated because it moved to result service.")]
        public HttpResponseMessage GetTenantProfiles()
        {
            try
            {
                ProfileService profileService = new ProfileService();
                var userContext = _factory.GetUserContextProvider();

                // Profile details are loaded for the whole tenant and narrowed afterwards for
                // callers holding neither admin role.
                var profileList = profileService.GetTenantProfileDetails(userContext.CurrentTenant);

                if (!userContext.IsUserInRole(SystemRoles.TenantAdmins) &&
                    !userContext.IsUserInRole(AppRoles.ScmAdmin))
                {
                    profileList = ProfileHelper.FilterProfileData(profileList, userContext.UserName);
                }

                profileList = ProfileHelper.ApplyProfileSuffix(profileList);
                //null these values because we dont want show it to the User
                profileList.ForEach((x => { x.Visibility = null; x.CreatedBy = null;}));

                // NullValueHandling.Ignore drops every null property, so the Visibility and
                // CreatedBy values nulled above are left out of the JSON entirely instead of being
                // sent as null.
                var serialized = JsonConvert.SerializeObject(
                    profileList,
                    new JsonSerializerSettings
                    {
                        NullValueHandling = NullValueHandling.Ignore
                    }
                );

                // The string is parsed back into a JToken so the response body is this pre-shaped
                // JSON rather than the profile objects passed through the default formatter.
                return Request.CreateResponse(JToken.Parse(serialized));
            }
            catch (Exception e)
            {
                Logger.Instance.Error(e);
                throw WebErrorHandling.AsODataException(e.Message, e, HttpStatusCode.InternalServerError);
            }
        }

        /// <summary>
        /// Get tenant Regex
        /// </summary>
        [HttpGet]
        [Route("api/v1.0/ProfileDetails/GetRegex")]
        [Obsolete("This endpoint is deprecated because it moved to result service.")]
        public HttpResponseMessage GetTenantRegex()
        {
            // The service and user context are created outside the try block, so a failure there
            // is neither logged here nor wrapped as an OData error.
            ProfileService profileService = new ProfileService();
            var userContext = _factory.GetUserContextProvider();
            try
            {
                var regexList = profileService.GetTenantRegex(userContext.CurrentTenant);

                if (!userContext.IsUserInRole(SystemRoles.TenantAdmins) && 
                    !userContext.IsUserInRole(AppRoles.ScmAdmin))
                {
                    // Callers holding neither admin role get only the regexes FilterRegexs keeps
                    // for their user name, and suffixes are applied after filtering.
                    regexList = ProfileHelper.FilterRegexs(regexList, userContext.UserName);
                }

                regexList = ProfileHelper.ApplyRegexSuffix(regexList);
                return Request.CreateResponse(regexList);
            }
            catch (Exception e)
            {
                Logger.Instance.Error(e);
                throw WebErrorHandling.AsODataException(e.Message, e, HttpStatusCode.InternalServerError);
            }
        }

        #endregion

        #region Post
        /// <summary>
        /// Test Regular Expression
        /// </summary>
        [HttpPost]
        [Route("api/v1.0/ProfileDetails/TestRegex")]
        [Obsolete("This endpoint is deprecated because it moved to result service.")]
        public List<string> TestRegex([FromBody] object parameters)
        {
            // The body must be a JSON object whose "parameters" member maps string keys to string
            // values, e.g. {"parameters":{"regularExpression":"a+","sampleText":"caab"}}; if the
            // member or either key is missing, the call throws, and this action has no catch.
            var values = JObject.Parse(ExtensionMethods.ConvertToString(parameters))["parameters"].ToObject<Dictionary<string, string>>();
            string regex = values["regularExpression"].ToString();
            string sampleText = values["sampleText"].ToString();
            var testList = new List<string>();
            foreach (Match match in RegexHelper.GetMatchCollection(sampleText, regex))
            {
                testList.Add(match.Value);
            }

            // Matches are ordered longest first, and equal lengths keep their match order; e.g.
            // "ab", "abcd", "a" come back as "abcd", "ab", "a".
            testList = testList.OrderByDescending(x => x.Length).ToList();
            return testList;
        }

        #endregion

        #region Get

        /// <summary>
        /// Get Profile History Details
        /// </summary>
        [HttpGet]
        [Route("api/v1.0/ProfileDetails/GetProfileHistory/{profileHistoryId}")]
        [Obsolete("This endpoint is deprecated because it moved to result service.")]
        public HttpResponseMessage GetProfileHistory(int profileHistoryId)
        {
            try
            {
                // The history row is looked up by id within the caller's tenant only. Any
                // exception is answered with 500 and the InvalidProfile code, with the exception
                // message in the error details.
                String tenantId = _factory.GetUserContextProvider().CurrentTenant;
                ProfileService profileService = new ProfileService();
                ProfileInfo tenantProfile = profileService.GetProfileHistoryDetails(profileHistoryId, tenantId);
                return Request.CreateResponse(tenantProfile);
            }
            catch (Exception e)
            {
                Logger.Instance.Error(e);
                return Request.CreateResponse(HttpStatusCode.InternalServerError,
                    WebErrorHandling.CreateODataError(((int)Error.InvalidProfile).ToString(), "Invalid Profile", e.Message));
            }
        }

        #endregion

        #region Get

        /// <summary>
        /// Revert Profile With Profile History Id
        /// </summary>
        [HttpGet]
        [Route("api/v1.0/ProfileDetails/RevertProfile/{profileHistoryId}")]
        [Obsolete("This endpoint is deprecated because it moved to result service.")]
        public HttpResponseMessage RevertProfileWithProfileHistory(int profileHistoryId)
        {
            // This request object is both what RevertProfile receives and what is audited. It
            // carries only the tenant, the user, the Revert modification type and the history id.
            ProfileInfo profileInfo = new ProfileInfo();
            profileInfo.TenantId = _factory.GetUserContextProvider().CurrentTenant;
            profileInfo.UserName = _factory.GetUserContextProvider().UserName;
            profileInfo.ModificationType = ProfileModificationType.Revert;
            profileInfo.ProfileHistoryId = profileHistoryId;
            ProfileService profileService = new ProfileService();
            // The history row is read only to learn its ProfileId for the access check; a null row
            // or an inaccessible profile gets a 400, and nothing is reverted.
            ProfileInfo historyProfile = profileService.GetProfileHistoryDetails(profileHistoryId, profileInfo.TenantId);
            if (historyProfile == null || !Generic.IsProfileAccessible(_factory, historyProfile.ProfileId))
            {
                return Request.CreateResponse(HttpStatusCode.BadRequest,
                    WebErrorHandling.CreateODataError(((int)Error.InvalidProfile).ToString(), "Invalid Profile"));
            }
            profileService.RevertProfile(profileInfo);


            var profileData = JsonConvert.SerializeObject(profileInfo);
            Dictionary<string, string> metaData = new Dictionary<string, string>();
            metaData.Add("Profile", profileData);

            // Unlike a save, a revert writes its audit entry whether or not cloud mode is on,
            // always as a Modified event, with the request object rather than the restored profile
            // as metadata.
            CloudCoreHelper.WriteAuditEntry(_auditClient, metaData, _factory, "Profile", "Profile", "Modified",
                      WellKnownAuditId.ProfileModified);

            return Request.CreateResponse(HttpStatusCode.OK);
        }
        #endregion

        /// <summary>
        /// Applies the same role filtering and suffixing as GetTenantProfiles, but starts from
        /// GetProfileList and does not clear Visibility or CreatedBy, so any non-null values for
        /// them are included in the JSON.
        /// </summary>
        [HttpGet]
        [Route("api/v1.0/ProfileDetails/ListOnly")]
        public HttpResponseMessage GetProfileList()
        {
            try
            {
                ProfileService profileService = new ProfileService();
                var userContext = _factory.GetUserContextProvider();

                var profileList = profileService.GetProfileList(userContext.CurrentTenant);

                if (!userContext.IsUserInRole(SystemRoles.TenantAdmins) &&
                    !userContext.IsUserInRole(AppRoles.ScmAdmin))
                {
                    profileList = ProfileHelper.FilterProfileData(profileList, userContext.UserName);
                }

                profileList = ProfileHelper.ApplyProfileSuffix(profileList);

                var serialized = JsonConvert.SerializeObject(
                    profileList,
                    new JsonSerializerSettings
                    {
                        NullValueHandling = NullValueHandling.Ignore
                    }
                );

                return Request.CreateResponse(JToken.Parse(serialized));
            }
            catch (Exception e)
            {
                throw WebErrorHandling.AsODataException(e.Message, e, HttpStatusCode.InternalServerError);
            }
        }

        /// <summary>
        /// Runs only in cloud mode. The whole ProfileInfo is serialized under the "Profile" key,
        /// and IsNewProfile picks Created with ProfileCreation or Modified with ProfileModified; a
        /// null IsNewProfile is recorded as a modification.
        /// </summary>
        private void WriteProfileAuditLog(ProfileInfo profileInfo)
        {
            if (SettingHelper.IsCloudMode())
            {
                var profileData = JsonConvert.SerializeObject(profileInfo);
                Dictionary<string, string> metaData = new Dictionary<string, string>();
                metaData.Add("Profile", profileData);

                if (profileInfo.IsNewProfile ?? false)
                {
                    CloudCoreHelper.WriteAuditEntry(_auditClient, metaData, _factory, "Profile", "Profile", "Created",
                        WellKnownAuditId.ProfileCreation);

                }
                else
                {
                    CloudCoreHelper.WriteAuditEntry(_auditClient, metaData, _factory, "Profile", "Profile", "Modified",
                        WellKnownAuditId.ProfileModified);
                }
            }
        }
    }
}
