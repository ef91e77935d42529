/*
 * Converts a list of Graph users into `ILocation` objects through `UserFromOneDriveGraphUser`. It
 * keeps only users that have a user principal name without the "#ext#" marker and a non-empty mail
 * address. A null list yields an empty list, and the creator overload always throws.
 */
using System;
using System.Collections.Generic;
using OneDriveSDK;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Interfaces;
using Brabefen.Cloud.Core.Interfaces.Constants;
using Brabefen.Cloud.Core.Server.Models;

namespace Brabefen.Cloud.Core.Server.Platform.OneDrive.Mappers
{
    class UsersFromOneDriveGraphUsers : IMapper<List<GraphUser>, List<ILocation>>
    {
        #region Private Fields
        private readonly IMapper<GraphUser, ILocation> _oneDriveUsersMapper; 
        #endregion
        #region Constructor
        public UsersFromOneDriveGraphUsers(PlatformType platformType, PlatformResourceType platformResourceType)
        {
            _oneDriveUsersMapper = new UserFromOneDriveGraphUser(platformType, platformResourceType); 
        } 
        #endregion
        #region Public Methods
       public List<ILocation> MapFrom(List<GraphUser> input)
       {
            List<ILocation> users = new List<ILocation>(); 

            // A null input returns an empty list instead of throwing.
            if (input != null)
            {
                users = MapUsers(input);
            }

            return users;
       } 

       public List<ILocation> MapFrom(List<GraphUser> input, Func<List<ILocation>> creator)
       {
           throw new NotSupportedException();
       }
       #endregion

        #region Private Methods
       private List<ILocation> MapUsers(List<GraphUser> users)
       {
            List<ILocation> userList = new List<ILocation>();
           foreach(GraphUser user in users)
           {
               // The "#ext#" test is case-insensitive because of `ToLower`. For example,
               // "a_b.com#EXT#@x.onmicrosoft.com" is skipped, as are users with no principal name
               // or no mail.
               if (!string.IsNullOrEmpty(user.UserPrincipalName) && !user.UserPrincipalName.ToLower().Contains("#ext#") && !string.IsNullOrEmpty(user.Mail)) 
                   userList.Add(_oneDriveUsersMapper.MapFrom(user));
           }
            return userList;
       }  
        #endregion
    }
}
