using Brabefen.Cloud.Core.Interfaces;
using Brabefen.Cloud.Core.Interfaces.Constants;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Models;
using System;

namespace Brabefen.Cloud.Core.Server.Platform.OneDrive.Mappers
{
    /// <summary>
    /// The class that maps Microsoft Graph API GraphUser class to a CloudUser class
    /// </summary>
    internal class UserFromOneDriveGraphUser : IMapper<GraphUser, ILocation>
    {
        private const string ASSIGNEDPLANS_SHAREPOINT = "SharePoint";
        private const string ASSIGNEDPLANS_SERVICE_ENABLED = "enabled";

        private readonly PlatformType _platformType;

        private readonly PlatformResourceType _platformResourceType;

        public UserFromOneDriveGraphUser(PlatformType platformType, PlatformResourceType platformResourceType)
        {
            _platformResourceType = platformResourceType;
            _platformType = platformType;
        }

        /// <summary>
        /// The function that does the map
        /// </summary>
        /// <param name="input">GraphUser obtained from the Microsot Graph API request</param>
        /// <returns>CloudUser that is mapped for Brabefen.Cloud.Core.Server</returns>
        public ILocation MapFrom(GraphUser input)
        {
            var returnValue = new CloudUser();

            if (input != null)
            {
                returnValue.Id = Convert.ToString(input.Id);
                returnValue.Name = input.DisplayName;
                returnValue.ResourceType = this._platformResourceType;
                returnValue.Platform = this._platformType;
                returnValue.Login = input.UserPrincipalName;
                returnValue.Email = input.Mail;
                returnValue.IsActive = GetUserStatus(input);
            }

            return returnValue;
        }

        public ILocation MapFrom(GraphUser input, Func<ILocation> creator)
        {
            throw new NotSupportedException();
        }

        private bool GetUserStatus(GraphUser input)
        {
            var isSharepointLicensed = false;

            foreach (var assignedPlan in input.AssignedPlans)
            {
                //if the assignedPlan.Service == ASSIGNEDPLANS_SHAREPOINT, it means that the user has a licence for sharepoint
                if (!string.IsNullOrEmpty(assignedPlan.Service) && !string.IsNullOrEmpty(assignedPlan.CapabilityStatus) && assignedPlan.Service.Equals(ASSIGNEDPLANS_SHAREPOINT, StringComparison.InvariantCultureIgnoreCase))
                {
                    isSharepointLicensed = assignedPlan.CapabilityStatus.Equals(ASSIGNEDPLANS_SERVICE_ENABLED, StringComparison.InvariantCultureIgnoreCase);
                    return input.AccountEnabled && isSharepointLicensed;
                }
            }

            return false;
        }
    }
}
