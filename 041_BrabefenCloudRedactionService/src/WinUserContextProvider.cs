/*
 * Supplies user context from the Windows principal on the current thread, registered in on-prem
 * mode in place of the claims-based provider. Only the user name, and the user id derived from it,
 * come from that principal; tenant, language, roles, session and token values are fixed.
 * ContextIsKnown checks for a Windows principal carrying a tenancy claim, while UserName throws
 * when the thread principal is not a WindowsPrincipal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Security.Principal;
using System.Threading;
using Brabefen.Cloud.Core.Server;
using Brabefen.Cloud.Core.Server.Instrumentation;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Utilities;
using Constants = Brabefen.Cloud.Core.Server.Constants;

namespace Brabefen.Cloud.RedactionService
{
    public class WinUserContextProvider : IUserContextProvider
    {
        public bool ContextIsKnown()
        {
            var winIdentity = Thread.CurrentPrincipal as WindowsPrincipal;
            if (winIdentity == null)
            {
                return false;
            }

            var tenantClaim = winIdentity.Claims.FirstOrDefault(c => c.Type == "tenancy");
            if (tenantClaim == null) return false;

            return true;
        }

        public string CurrentTenant => "Brabefen";



        public string Language => "English";

        public string UserName
        {
            get
            {
                var winIdentity = Thread.CurrentPrincipal as WindowsPrincipal;

                if (winIdentity == null)
                    throw new Exception("User Unknown - Demand for user identity claim could not be satisfied.");

                return winIdentity.Identity.Name;
            }
        }

        /// <summary>
        /// Derived from UserName, so it throws in the same case.
        /// </summary>
        public Guid UserId
        {
            get { return WindowsUserIds.FromUserName(UserName); }
        }

        public Guid SessionId
        {
            get { return Guid.Empty; }
        }

        /// <summary>
        /// Builds a new list on each read holding only TenantAdmins, so IsUserInRole is true for
        /// that role alone.
        /// </summary>
        public List<Guid> UserRoles
        {
            get
            {
                var roles = new List<Guid>();
                roles.Add(Constants.SystemRoles.TenantAdmins);
                return roles;
            }
        }

        public string CorrelationId => InstrumentationUtility.GetCorrelationId();

        public bool IsUserInRole(Guid roleId)
        {
            return UserRoles.Contains(roleId);
        }

        public string ClientId => "YOUR_CLIENT_ID";
        public string RefreshToken => String.Empty;
        public string AccessToken => Guid.Empty.ToString("N");
        /// <summary>
        /// Computed from the current time on each read, so the expiry always lies ahead of the
        /// moment it is read.
        /// </summary>
        public DateTime AccessTokenExpiryUtc => DateTime.UtcNow.AddSeconds(158112000);
    }
}
