/*
 * Supplies user context for a Windows-authenticated deployment by reading the WindowsPrincipal on
 * the current thread. ContextIsKnown, UserName and UserId consult that principal; UserId is
 * derived from the name through WindowsUserIds, so both throw when no WindowsPrincipal is set.
 * CorrelationId comes from InstrumentationUtility. Tenant, language, session, roles, client id and
 * tokens are fixed values, and the token expiry is recomputed from the clock on every read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Security.Principal;
using System.Resources;
using System.Threading;
using Brabefen.Cloud.Core.Server.Constants;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Utilities;
using Brabefen.ContentAnalysis.Utility;
using Brabefen.Cloud.Core.Server.Instrumentation;

namespace Brabefen.ContentAnalysis.CloudAuthentication
{
    public class WinUserContextProvider : IUserContextProvider
    {

        /// <summary>
        /// Returns true only when the thread principal is a WindowsPrincipal that carries a claim
        /// of type tenancy; a null principal or any other principal type counts as unknown.
        /// </summary>
        public bool ContextIsKnown()
        {
            var principal = Thread.CurrentPrincipal as WindowsPrincipal;

            if (null == principal)
            {
                return false;
            }

            var tenancyClaim =
                principal.Claims.FirstOrDefault(c => c.Type == "tenancy");

            if (null == tenancyClaim)
            {
                return false;
            }

            return true;
        }

        public string CurrentTenant
        {
            get
            {
                return "Brabefen";
            }
        }

        public string Language
        {
            get
            {
                return "English"; 
            }
        }    

        public string UserName
        {
            get
            {
                var principal = Thread.CurrentPrincipal as WindowsPrincipal;
                // A null or non-Windows principal raises an exception here rather than producing
                // an empty name.
                if (principal == null)
                {
                    throw new Exception("User Unknown - Demand for user identity claim could not be satisfied.");
                }

                return principal.Identity.Name;
            }
        }


        public Guid UserId
        {
            get
            {
                // This reads UserName, so it throws the same exception when the thread has no
                // WindowsPrincipal.
                return WindowsUserIds.FromUserName(UserName);
            }
        }

        public Guid SessionId
        {
            get
            {
                return Guid.Empty;  
            }
        }
        public List<Guid> UserRoles
        {
            get
            {
                // A new list is built on every read, so a caller that modifies it does not change
                // what later reads return.
                return new List<Guid>() { AppRoles.ScmAdmin, AppRoles.ScmUser,SystemRoles.TenantAdmins};
            }
        }

        public string CorrelationId
        {
            get { return InstrumentationUtility.GetCorrelationId(); }
        }

        public bool IsUserInRole(Guid roleId)
        {
            return true;
        }

        public string ClientId
        {
            get { return "CLIENT_ID_PLACEHOLDER"; }
        }

        public string RefreshToken
        {
            get { return string.Empty; }
        }

        public string AccessToken
        {
            get { return Guid.Empty.ToString("N"); }
        }

        public DateTime AccessTokenExpiryUtc
        {
            // The expiry is a fixed number of seconds added to DateTime.UtcNow at the moment of
            // reading, so two reads return different values.
            get { return DateTime.UtcNow.AddSeconds(158112000); }
        }
    }
}
