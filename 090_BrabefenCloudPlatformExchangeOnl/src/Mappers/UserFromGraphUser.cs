/*
 * Maps one deserialized Graph user into a CloudUser of type ManagedMailFolder for Exchange Online,
 * with the mail value as its login. IsActive comes from GetUserStatus, which requires both an
 * enabled account and an Exchange plan whose capability status is enabled.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Brabefen.Cloud.Core.Interfaces;
using Brabefen.Cloud.Core.Interfaces.Constants;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Models;

namespace Brabefen.Cloud.Platform.ExchangeOnline.Mappers
{
    public class UserFromGraphUser : IMapper<Dictionary<string, object>, CloudUser>
    {
        #region Private readonly

        private const string ID = "id";
        private const string DISPLAYNAME = "displayName";
        private const string MAIL = "mail";
        private const string ACCOUNTENABLED = "accountEnabled";
        private const string ASSIGNEDPLANS = "assignedPlans";
        private const string ASSIGNEDPLANS_CAPABILITYSTATUS = "capabilityStatus";
        private const string ASSIGNEDPLANS_SERVICE = "service";
        private const string ASSIGNEDPLANS_EXCHANGE = "exchange";
        private const string ASSIGNEDPLANS_SERVICE_ENABLED = "enabled";
        #endregion
        
        public UserFromGraphUser()
        { }

        public CloudUser MapFrom(Dictionary<string, object> input)
        {
            CloudUser user = new CloudUser();
            if (input != null)
            {
                // id, displayName and mail are read by indexer, so they must be present; a null
                // input returns an empty CloudUser.
                user.Id = Convert.ToString(input[ID]);
                user.Name = Convert.ToString(input[DISPLAYNAME]);
                user.ResourceType = PlatformResourceType.ManagedMailFolder;
                user.Platform = PlatformType.ExchangeOnline;
                user.Login = Convert.ToString(input[MAIL]);
                user.IsActive = GetUserStatus(input);
            }
            return user;
        }

        public CloudUser MapFrom(Dictionary<string, object> input, Func<CloudUser> creator)
        {
            throw new NotSupportedException();
        }

        private bool GetUserStatus(Dictionary<string, object> input)
        {
            ArrayList assignedPlans = null;
            // With no assignedPlans key, or a JSON null there, the user is inactive.
            if (input.ContainsKey(ASSIGNEDPLANS))
            {
                assignedPlans = (ArrayList)input[ASSIGNEDPLANS];
            }

            if (assignedPlans != null)
            {
                bool exchangeLicensed = false;
                foreach (Dictionary<string, object> item in assignedPlans)
                {
                    // Plans missing either the service key or the status key are skipped.
                    if (item.ContainsKey(ASSIGNEDPLANS_SERVICE) && item.ContainsKey(ASSIGNEDPLANS_CAPABILITYSTATUS))
                    {
                        // Both comparisons ignore case. The first Exchange plan decides and ends
                        // the loop, so plans [exchange/other, exchange/enabled] give false.
                        // accountEnabled is read only at this point, so it is required only for
                        // users who have an Exchange plan.
                        if(Convert.ToString(item[ASSIGNEDPLANS_SERVICE]).Equals(ASSIGNEDPLANS_EXCHANGE, StringComparison.InvariantCultureIgnoreCase))
                        {
                            exchangeLicensed = Convert.ToString(item[ASSIGNEDPLANS_CAPABILITYSTATUS]).Equals(ASSIGNEDPLANS_SERVICE_ENABLED, StringComparison.InvariantCultureIgnoreCase);
                            return Convert.ToBoolean(input[ACCOUNTENABLED]) && exchangeLicensed;
                        }
                    }
                }
            }
            // Reached when no plan names the Exchange service.
            return false;
        }
    }
}
