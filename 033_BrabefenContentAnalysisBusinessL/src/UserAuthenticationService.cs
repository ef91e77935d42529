namespace Brabefen.ContentAnalysis.BusinessLogic
{
    using Brabefen.ContentAnalysis.Data;
    using Brabefen.ContentAnalysis.Common.Entities;
    using System.DirectoryServices.AccountManagement;
    using System.Security.Claims;
    using Brabefen.ContentAnalysis.Utility;
    using System;

    public class UserAuthenticationService
    {
        /// <summary>
        /// This method will get user information from AD and then check if user is authorised.
        /// </summary>
        /// <returns> object of Authorised User Info.</returns>
        public AuthorizedUserInfo CheckUserAuthentication()
        {
            //Assigning user name as per supporting local logon.
            string userName = ClaimsPrincipal.Current.Identity.Name;
            if (String.IsNullOrEmpty(userName)) { return null; }

            using (PrincipalContext ctx = new PrincipalContext(ContextType.Domain))
            using (UserPrincipal user = UserPrincipal.FindByIdentity(ctx, userName))
            {
                if (user == null) { return null; }
                AuthorizedUserInfo authorizedUserInfo = new AuthorizedUserInfo();
                authorizedUserInfo.Username = userName;
                authorizedUserInfo.Email = user.EmailAddress;
                authorizedUserInfo.DisplayName = user.DisplayName;
                UsersData usersData = new UsersData();
                return usersData.CheckUser(authorizedUserInfo);
            }
        }
    }
}
