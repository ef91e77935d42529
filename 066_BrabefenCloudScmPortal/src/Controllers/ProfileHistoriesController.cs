/*
 * Returns the change history of one profile as an OData queryable. It fetches ProfileInfo records
 * from ProfileService and maps each one to a ProfileHistory DTO. A null history list gives an
 * empty result rather than an error. EnableQuery then applies the client's query options to the
 * in-memory list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNet.OData;

using Brabefen.Cloud.Scm.BusinessLogic;
using Brabefen.Cloud.Scm.Common.Entities;
using Profile = Brabefen.ContentAnalysis.Common.ViewModels.ProfileDto;
using ProfileHistory = Brabefen.ContentAnalysis.Common.ViewModels.ProfileHistoryDto;
using Microsoft.Data.OData;
using Brabefen.Cloud.Scm.Utility;
using Brabefen.ContentAnalysis.Utility;

namespace Brabefen.Cloud.Scm.Portal.Controllers
{
	public class ProfileHistoriesController : ODataController
	{

        /// <summary>
        /// Returns the Profile History for the given Profile Id.
        /// </summary>
        /// <param name="key">Profile Id</param>
        /// <returns>Profile History</returns>
        [EnableQuery]
		[Obsolete("This endpoint is deprecated because it moved to result service.")]
		public IQueryable<ProfileHistory> GetProfileHistory([FromODataUri] Int32 key)
		{
			ProfileService profileService = new ProfileService();
			List<ProfileHistory> profileHistoryList = new List<ProfileHistory>();
			List<ProfileInfo> profilesHistory = profileService.GetProfilesHistory(key);
			if (profilesHistory != null)
			{
				foreach (ProfileInfo profile in profilesHistory)
				{
					profileHistoryList.Add(ConvertProfileHistoryInfoToDTO(profile));
				}
			}
			return profileHistoryList.AsQueryable<ProfileHistory>();
		}

		/// <summary>
		/// ProfileId and ProfileHistoryId go through ConvertToInt32, ModificationType becomes text
		/// through ToString, and the title is exposed under the name Profile.
		/// </summary>
		private ProfileHistory ConvertProfileHistoryInfoToDTO(ProfileInfo profileInfo)
		{
			return new ProfileHistory()
			{
				ProfileId = profileInfo.ProfileId.ConvertToInt32(),
				ProfileHistoryId = profileInfo.ProfileHistoryId.ConvertToInt32(),
				ModificationDate = profileInfo.ModifyDate,
				ModificationType = profileInfo.ModificationType.ToString(),
				Profile = profileInfo.Title,
				UserName = profileInfo.UserName
			};
		}
	}
}
