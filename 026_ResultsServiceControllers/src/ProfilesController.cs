/*
 * Serves the tenant's analysis profiles over OData: it lists them, lists those linked to a tag,
 * creates an empty one and deletes one. Both read actions follow the same path. They load rows
 * through ProfileData, narrow them to the caller's user name unless the caller is a tenant admin
 * or ScmAdmin, add display suffixes via ProfileHelper, and map each row to a ProfileDto with
 * ConvertProfileInfoToDto. Every action logs a failure to both the static Logger and the trace
 * provider before rethrowing it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Routing;
using Brabefen.Cloud.Core.Server.Constants;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.WebApi;
using Brabefen.ContentAnalysis.Common.Entities;
using Brabefen.ContentAnalysis.Common.ViewModels;
using Brabefen.ContentAnalysis.Data;
using Brabefen.ContentAnalysis.Utility;
using ResultsService.Helper;

namespace ResultsService.Controllers
{
    public class ProfilesController : ODataController
    {
        private readonly ICoreServiceFactory _factory;
        /// <summary>
        /// Trace provider taken from the factory under the fixed component name "WebAppComponent";
        /// every catch block below writes to it.
        /// </summary>
        private readonly ITraceEventProvider _logger;

        public ProfilesController(ICoreServiceFactory factory)
        {
            _factory = factory;
            _logger = _factory.GetTraceEventProvider("WebAppComponent");
        }

        /// <summary>
        /// EnableQuery applies the OData query options to the finished in-memory list, so $filter
        /// or $top can only narrow the role-filtered set, never widen it.
        /// </summary>
        [EnableQuery]
        public IQueryable<ProfileDto> GetProfiles()
        {
            try
            {
                var userContext = _factory.GetUserContextProvider();
                var profiles = new ProfileData().GetProfiles(userContext.CurrentTenant);
                // Only callers in neither admin role get the user-name filter; admins see every
                // profile of the current tenant.
                if (!userContext.IsUserInRole(SystemRoles.TenantAdmins) &&
                    !userContext.IsUserInRole(AppRoles.ScmAdmin))
                {
                    profiles = ProfileHelper.FilterProfileData(profiles, userContext.UserName);
                }
                // Suffixes are added after filtering and before mapping, so each DTO Title carries
                // whatever ApplyProfileSuffix produced.
                profiles = ProfileHelper.ApplyProfileSuffix(profiles);
                var profileDtos = new List<ProfileDto>();
                // ApplyProfileSuffix may return null, and in that case the response is an empty
                // queryable rather than an error.
                if (profiles != null)
                {
                    foreach (var profileInfo in profiles)
                    {
                        profileDtos.Add(ConvertProfileInfoToDto(profileInfo));
                    }
                }
                return profileDtos.AsQueryable();
            }
            catch (HttpResponseException ex)
            {
                // An HttpResponseException already carries its status and body, so it is rethrown
                // as is instead of being turned into a 500.
                Logger.Instance.Error(ex);
                _logger.TraceError(ex);
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure becomes an OData error with status 500 that carries the
                // original exception message.
                Logger.Instance.Error(ex);
                _logger.TraceError(ex);
                throw Brabefen.Cloud.Core.WebErrorHandling.AsODataException(ex.Message, ex, HttpStatusCode.InternalServerError);
            }
        }

        [ODataRoute("Profiles({dummy})")]
        public IHttpActionResult Post([FromODataUri]int dummy)
        {
            // The route key from "Profiles({dummy})" goes only to Generic.FakeFunction and plays
            // no part in the insert.
            Generic.FakeFunction(dummy);
            var profile = new ProfileDto();
            try
            {
                var tenant = _factory.GetUserContextProvider().CurrentTenant;
                var profileData = new ProfileData();

                // InsertProfile creates the row for the caller's tenant and returns its new ID,
                // which is the only field set on the returned DTO.
                var profileId = profileData.InsertProfile(tenant);
                profile.ProfileId = profileId;
            }
            catch (HttpResponseException ex)
            {
                Logger.Instance.Error(ex);
                _logger.TraceError(ex);
                throw;
            }
            catch (Exception ex)
            {
                _logger.TraceError(ex);
                throw Brabefen.Cloud.Core.WebErrorHandling.AsODataException(ex.Message, ex, HttpStatusCode.InternalServerError);
            }
            // Runs only when the insert succeeded, and answers 201 Created with the ID-only DTO.
            return Created(profile);
        }

        [BrabefenAuthorization(
            "1BCBFB38-0DD4-4A13-A4EF-A2C10885BC58",
            "230BE28E-2E41-48F5-933F-C397F25F7922",
            "1E52EDB5-4F0E-49C7-AE65-6D7BAF87628C",
            "E11A723F-6CEC-4D86-A491-FBF973A61FAD")]
        [HttpDelete]
        public IHttpActionResult Delete([FromODataUri]int key)
        {
            try
            {
                // Default profiles are refused before the accessibility check runs, thanks to
                // short-circuit evaluation, and either case answers 400 "Invalid Profile".
                if (Generic.IsDefaultProfiles(_factory, key) || !Generic.IsProfileAccessible(_factory, key))
                {
                    return BadRequest("Invalid Profile");
                }
                // DeleteProfile receives an entity with only ProfileID set, so it must identify
                // the row by that key alone.
                ProfileInfo profile = new ProfileInfo {ProfileID = key};
                new ProfileData().DeleteProfile(profile);
            }
            catch (HttpResponseException ex)
            {
                Logger.Instance.Error(ex);
                _logger.TraceError(ex);
                throw;
            }
            catch (Exception ex)
            {
                _logger.TraceError(ex);
                throw Brabefen.Cloud.Core.WebErrorHandling.AsODataException(ex.Message, ex, HttpStatusCode.InternalServerError);
            }
            return Ok();
        }

        /// <summary>
        /// This is an OData function bound to the Profiles set, and it returns the profiles linked
        /// to one tag under the same role filtering as GetProfiles.
        /// </summary>
        [EnableQuery]
        [ODataRoute("Profiles/CAService.TagProfiles(id={tagId})")]
        [HttpGet]
        public IHttpActionResult GetTagProfiles([FromODataUri]int tagId)
        {
            List<ProfileDto> profileDtos = new List<ProfileDto>();
            try
            {
                var userContext = _factory.GetUserContextProvider();
                var profileData = new ProfileData();
                // The tag is checked before any profile rows are read.
                Helper.TagHelper.CheckTag(tagId, _factory);
                var profiles = profileData.GetTagProfiles(tagId);
                if (!userContext.IsUserInRole(SystemRoles.TenantAdmins) &&
                    !userContext.IsUserInRole(AppRoles.ScmAdmin))
                {
                    profiles = ProfileHelper.FilterProfileData(profiles, userContext.UserName);
                }
                profiles = ProfileHelper.ApplyProfileSuffix(profiles);
                if (profiles != null)
                {
                    foreach (var profileInfo in profiles)
                    {
                        profileDtos.Add(ConvertProfileInfoToDto(profileInfo));
                    }
                }
            }
            catch (HttpResponseException ex)
            {
                Logger.Instance.Error(ex);
                _logger.TraceError(ex);
                throw;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
                _logger.TraceError(ex);
                // Any failure other than an HttpResponseException goes to
                // ResponseHelper.ThrowError with a fixed message instead of the raw exception
                // text.
                ResponseHelper.ThrowError("Unable to retrieve Profiles for Tag", ex);
            }
            return Ok(profileDtos);
        }

        /// <summary>
        /// RegexCount and SearchTermCount pass through ConvertToInt32, and the search-term count is
        /// exposed as QuestionCount.
        /// </summary>
        private ProfileDto ConvertProfileInfoToDto(ProfileInfo profileInfo)
        {
            return new ProfileDto
            {
                ProfileId = profileInfo.ProfileID,
                Title = profileInfo.Title,
                RegexCount = profileInfo.RegexCount.ConvertToInt32(),
                QuestionCount = profileInfo.SearchTermCount.ConvertToInt32(),
                Thresholds = profileInfo.Thresholds
            };
        }
    }
}
