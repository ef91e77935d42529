/*
 * Supplies the user context from the Windows principal on the current thread. The user name comes
 * from the principal's identity and the user id is derived from that name. Tenant, language, roles
 * and tokens are fixed values, and every user holds only the tenant admin role.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using Brabefen.Cloud.Core.Server;
using Brabefen.Cloud.Core.Server.Instrumentation;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Utilities;

namespace Brabefen.ContentAnalysis.Admin.Portal
{
    public class WinUserContextProvider : IUserContextProvider
    {
        public bool ContextIsKnown()
        {
            // If we have a valid windows principal thread and tenancy then the context is known.
            var wp = Thread.CurrentPrincipal as WindowsPrincipal;
            if (wp == null)
                return false;

            // The context counts as known only when the Windows principal has a claim of type
            // "tenancy"; the claim's value is not checked.
            var tenancy = wp.Claims.FirstOrDefault(c => c.Type == "tenancy");
            if (tenancy == null)
                return false;

            return true;
        }

        public string CurrentTenant
        {
            get
            {
                return "Brabefen";
            }
        }

        public string Language => "English";

        public string UserName
        {
            get
            {
                var wp = Thread.CurrentPrincipal as WindowsPrincipal;
                if (wp == null)
                    throw new Exception("User Unknown - Demand for user identity claim could not be satisfied.");

                // Windows identity names usually have the DOMAIN\account form, which UserDto
                // splits on the backslash.
                return wp.Identity.Name;
            }
        }

        public Guid UserId
        {
            // Reads UserName, so it throws the same exception when no Windows principal is set.
            get { return WindowsUserIds.FromUserName(UserName); }
        }

        public Guid SessionId { get { return Guid.Empty;} }

        public List<Guid> UserRoles
        {
            get
            {
                // On-prem user is everything.
                return new List<Guid>() { Brabefen.Cloud.Core.Server.Constants.SystemRoles.TenantAdmins };                
            }
        }

        public string CorrelationId
        {
            get { return InstrumentationUtility.GetCorrelationId(); }
        }

        public bool IsUserInRole(Guid roleId)
        {
            // Builds a new list on each call, so this is true only for the tenant admin role id.
            return UserRoles.Contains(roleId);
        }

        public string ClientId => string.Empty;

        /// <summary>
        /// SSO Refresh token provided by UI's Session Manager.
        /// </summary>
        public string RefreshToken => string.Empty;

        /// <summary>
        /// SSO user access token provided by the UI's Session Manager. 
        /// </summary>
        public string AccessToken
        {
            get
            {
                var defaultToken = Guid.Empty;
                return defaultToken.ToString("N");
            }
        }

        /// <summary>
        /// When does the access token expire?
        /// </summary>
        public DateTime AccessTokenExpiryUtc => DateTime.UtcNow.AddSeconds(60 * 60 * 24 * 366 * 5);
    }
}
