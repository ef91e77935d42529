using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Claims;
using System.Threading;
using Brabefen.Cloud.Core.Server.Instrumentation;
using Brabefen.Cloud.Core.Server.Interfaces;

namespace Brabefen.Cloud.Core.Server.Utilities
{
    /// <summary>
    /// The user of the current call, read from the claims of the thread's principal: tenant ("tenancy",
    /// as ClaimsTenantProvider), name, user id, roles, and the session and token claims the identity
    /// service issues.
    /// </summary>
    public class ClaimsUserContextProvider : IUserContextProvider
    {
        public const string TenancyClaim = "tenancy";
        public const string SessionIdClaim = "session_id";
        public const string LanguageClaim = "language";
        public const string AccessTokenClaim = "access_token";
        public const string RefreshTokenClaim = "refresh_token";
        public const string ClientIdClaim = "client_id";
        public const string AccessTokenExpiryClaim = "access_token_expiry";

        public string CorrelationId => InstrumentationUtility.GetCorrelationId();
        public string CurrentTenant => Demand(TenancyClaim);
        public string Language => Find(LanguageClaim) ?? "en";
        public Guid SessionId => Guid.TryParse(Find(SessionIdClaim), out var id) ? id : Guid.Empty;
        public Guid UserId => Guid.TryParse(Find(ClaimTypes.NameIdentifier), out var id) ? id : Guid.Empty;
        public string UserName => Demand(ClaimTypes.Name);
        public List<Guid> UserRoles => Claims(ClaimTypes.Role).Select(c => Guid.TryParse(c.Value, out var r) ? r : Guid.Empty).Where(r => r != Guid.Empty).ToList();
        public string RefreshToken => Find(RefreshTokenClaim);
        public string ClientId => Find(ClientIdClaim);
        public string AccessToken => Find(AccessTokenClaim);

        public DateTime AccessTokenExpiryUtc
            => DateTime.TryParse(Find(AccessTokenExpiryClaim), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var expiry)
                ? expiry : DateTime.MinValue;

        public bool ContextIsKnown() => Find(TenancyClaim) != null && Find(ClaimTypes.Name) != null;

        public bool IsUserInRole(Guid roleId) => UserRoles.Contains(roleId);

        private static IEnumerable<Claim> Claims(string type)
        {
            var principal = Thread.CurrentPrincipal as ClaimsPrincipal;
            return principal == null ? Enumerable.Empty<Claim>() : principal.Claims.Where(c => c.Type == type);
        }

        private static string Find(string type) => Claims(type).FirstOrDefault()?.Value;

        private static string Demand(string type)
            => Find(type) ?? throw new Exception($"User context unknown - demand for the '{type}' claim could not be satisfied.");
    }
}
