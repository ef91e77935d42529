/*
 * Builds user context from the thread's Windows principal: UserName reads the Windows identity and
 * UserId is derived from it, while tenant, language, session, roles and token values are fixed.
 * ContextIsKnown checks for a Windows principal carrying a tenancy claim.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Security.Principal;
using System.Threading;
using Brabefen.Cloud.Core.Server.Constants;
using Brabefen.Cloud.Core.Server.Instrumentation;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Utilities;

namespace Brabefen.Cloud.HierarchicalStorage.Service
{
    public class WinUserContextProvider : IUserContextProvider
    {
        public bool ContextIsKnown()
        {
            // Any principal that is not a WindowsPrincipal, null included, fails the pattern
            // match, so the context counts as unknown.
            if (!(Thread.CurrentPrincipal is WindowsPrincipal wind))
            {
                return false;
            }
            // Only the presence of a claim of type tenancy matters; its value is not compared with
            // CurrentTenant.
            Claim tenancyClaim = wind.Claims.FirstOrDefault(c => c.Type == "tenancy");
            if (tenancyClaim == null)
            {
                return false;
            }

            return true;
        }

        public string CurrentTenant => "Brabefen";

        public string Language => "English";

        public string UserName
        {
            get
            {
                if (!(Thread.CurrentPrincipal is WindowsPrincipal wind))
                {
                    throw new Exception("User Unknown - Demand for user identity claim could not be satisfied.");
                }
                return wind.Identity.Name;
            }
        }

        /// <summary>
        /// Recomputed from UserName on each read, so it throws the same exception when no Windows
        /// principal is set.
        /// </summary>
        public Guid UserId => WindowsUserIds.FromUserName(UserName);

        public Guid SessionId => Guid.Empty;

        public List<Guid> UserRoles
        {
            get
            {
                // A new list on each read holding only the tenant admin role, so IsUserInRole is
                // true just for that id.
                return new List<Guid>
                {
                    SystemRoles.TenantAdmins,
                };
            }
        }

        public string CorrelationId => InstrumentationUtility.GetCorrelationId();

        public bool IsUserInRole(Guid roleId) => UserRoles.Contains(roleId);

        public string ClientId { get { return "YOUR_CLIENT_ID"; } }

        public string RefreshToken { get { return string.Empty; } }

        public string AccessToken { get { return Guid.Empty.ToString("N"); } }

        /// <summary>
        /// A fixed offset added to the current UTC time, so the reported expiry moves forward on
        /// every read.
        /// </summary>
        public DateTime AccessTokenExpiryUtc { get { return DateTime.UtcNow.AddSeconds(158112000); } }
    }
}
