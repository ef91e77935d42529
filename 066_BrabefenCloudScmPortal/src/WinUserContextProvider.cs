using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using Brabefen.Cloud.Core.Server.Constants;
using Brabefen.Cloud.Core.Server.Instrumentation;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Utilities;

namespace Brabefen.Cloud.Scm.Portal
{
    /// <summary>The on-premises caller: the Windows user of the request, in the one tenant, with every role.</summary>
    public class WinUserContextProvider : IUserContextProvider
    {
        public bool ContextIsKnown() => Thread.CurrentPrincipal is WindowsPrincipal wp && wp.Claims.Any(c => c.Type == "tenancy");

        public string CurrentTenant => "Brabefen";

        public string Language => "English";

        public string UserName => (Thread.CurrentPrincipal as WindowsPrincipal)?.Identity.Name
            ?? throw new Exception("User Unknown - Demand for user identity claim could not be satisfied.");

        public Guid UserId => WindowsUserIds.FromUserName(UserName);

        public Guid SessionId => Guid.Empty;

        public List<Guid> UserRoles => new List<Guid> { SystemRoles.TenantAdmins };

        public string CorrelationId => InstrumentationUtility.GetCorrelationId();

        public bool IsUserInRole(Guid roleId) => true;

        public string ClientId => string.Empty;

        public string RefreshToken => string.Empty;

        public string AccessToken => Guid.Empty.ToString("N");

        public DateTime AccessTokenExpiryUtc => DateTime.UtcNow.AddSeconds(60 * 60 * 24 * 366 * 5);
    }
}
