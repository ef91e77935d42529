/*
 * Lists, creates and deletes analysis profiles for the caller's tenant over OData. Each action
 * reads the tenant, user name and roles from the injected factory's user context provider. Listing
 * narrows the tenant's profiles with ProfileHelper when the caller is neither a tenant admin nor
 * an SCM admin, then applies the helper's suffix step before mapping to DTOs. Creating asks
 * ProfileService to insert a profile for the tenant and returns the new id. Deleting first checks
 * access for non-admins and answers 404 when the profile is not accessible to them.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using Brabefen.Cloud.Core;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Scm.BusinessLogic;
using Brabefen.Cloud.Scm.Common.Entities;
using Brabefen.Cloud.Scm.Common.Enumerations;
using Brabefen.Cloud.Scm.Portal.Helper;
using Profile = Brabefen.ContentAnalysis.Common.ViewModels.ProfileDto;
using Brabefen.Cloud.Scm.Utility;
using Brabefen.ContentAnalysis.Utility;
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Routing;
using Microsoft.Data.OData;

namespace Brabefen.Cloud.Scm.Portal.Controllers
{
    public class ProfilesController : ODataController
	{
        private readonly ICoreServiceFactory _factory;

        public ProfilesController(ICoreServiceFactory factory)
        {
            _factory = factory;
        }

        /// <summary>
        /// Returns the profile information for the current tenant.
        /// </summary>
		[EnableQuery]
		[Obsolete("This endpoint is deprecated because it moved to result service.")]
		public IQueryable<Profile> GetProfiles()
		{
			try
			{
				var userContext = _factory.GetUserContextProvider();
                ProfileService profileService = new ProfileService();
                List<ProfileInfo> profileInfo = profileService.GetProfiles(userContext.CurrentTenant);
                // Tenant admins and SCM admins see every tenant profile; anyone else gets only
                // what FilterProfileData keeps for their user name.
                if (!userContext.IsUserInRole(Core.Server.Constants.SystemRoles.TenantAdmins)
                    && !userContext.IsUserInRole(AppRoles.ScmAdmin))
                {
                    profileInfo = ProfileHelper.FilterProfileData(profileInfo, userContext.UserName);
                }
                // The suffix step runs for admins and non-admins alike, and it runs after
                // filtering, so it only sees the already reduced list.
                profileInfo = ProfileHelper.ApplyProfileSuffix(profileInfo);

				List<Profile> profiles = new List<Profile>();
				if (profileInfo != null)
				{
					foreach (ProfileInfo profile in profileInfo)
					{
						profiles.Add(ConvertProfileInfoToDTO(profile));
					}
				}
				return profiles.AsQueryable<Profile>();
			}
			catch (Exception ex)
			{
				// Any failure here, including one from the role checks or the helpers, becomes a
				// 500 that carries the original exception message.
				throw WebErrorHandling.AsODataException(ex.Message, ex, System.Net.HttpStatusCode.InternalServerError);
			}
		}

        /// <summary>
        /// Creates the default profile for the current tenant.
        /// </summary>
        /// <param name="dummy">Dummy value for the POST, as a POST should have a parameter.</param>
        [Obsolete("This endpoint is deprecated because it moved to result service.")]
        [ODataRoute("Profiles({dummy})")]
		public IHttpActionResult Post([FromODataUri] int dummy)
		{
            Generic.FakeFunction(dummy);
            var profile = new Profile();
            try
			{
				var userContext = _factory.GetUserContextProvider();
                var tenantId = userContext.CurrentTenant;
                ProfileService profileService = new ProfileService();
                // The returned id is the only field set on the DTO passed to Created; all other
                // properties keep their default values.
                int profileId = profileService.InsertProfile(tenantId);
                profile.ProfileId = profileId;
            }
			catch (ODataException exception)
			{
				// Only ODataException is turned into a 400; any other exception propagates out of
				// the action.
				return BadRequest(exception.Message);
			}
			return Created(profile);
		}

        /// <summary>
        /// Deletes the profile for the given profile id.
        /// </summary>
        /// <param name="key">Profile Id</param>
        [Obsolete("This endpoint is deprecated because it moved to result service.")]
        [HttpDelete]
		public IHttpActionResult Delete([FromODataUri] int key)
		{
			try
			{
				var userContext = _factory.GetUserContextProvider();
				ProfileService profileService = new ProfileService();
				if (!userContext.IsUserInRole(Core.Server.Constants.SystemRoles.TenantAdmins)
					&& !userContext.IsUserInRole(AppRoles.ScmAdmin))
				{
					// Admins skip this check; for anyone else, an inaccessible id answers 404
					// before any delete is attempted.
					if (!Generic.IsProfileAccessible(_factory, key))
					{
						return NotFound();
					}
				}
				ProfileInfo profileInfo = new ProfileInfo();
				profileInfo.ProfileId = key;
				// The tenant comes from the caller's context rather than the request, so the
				// delete is bound to the current tenant as well as the key.
				profileInfo.TenantId = userContext.CurrentTenant;
				profileService.DeleteProfile(profileInfo);
			}
			catch (ODataException exception)
			{
				return BadRequest(exception.Message);
			}
			return Ok();
		}

		/// <summary>
		/// RegexCount and SearchTermCount go through ConvertToInt32, and SearchTermCount is exposed
		/// under the name QuestionCount.
		/// </summary>
		private Profile ConvertProfileInfoToDTO(ProfileInfo profileInfo)
		{
			return new Profile()
			{
				ProfileId = profileInfo.ProfileId,
				Title = profileInfo.Title,
				RegexCount = profileInfo.RegexCount.ConvertToInt32(),
				QuestionCount = profileInfo.SearchTermCount.ConvertToInt32(),
				Thresholds = profileInfo.Thresholds
			};
		}
	}
}
