/*
 * Exposes the user context of a cookie-authenticated request: tenant, client id, refresh token,
 * access token and its expiry. The constructor reads the access token stored under "access_token"
 * in the authentication properties, decrypts it with MachineKey using the OWIN OAuth server's
 * purposes, deserializes the ticket and keeps its expiry, so construction fails if the token is
 * absent or cannot be read. The tenant, client and refresh values come from claims of the cookie
 * identity and throw when missing. ContextIsKnown checks for an identity and a tenancy claim
 * without throwing.
 */
using Brabefen.Cloud.Client;
using Brabefen.Cloud.Core.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces.Models;
using Brabefen.Cloud.Core.Server.Interfaces.Utilities;
using Microsoft.Owin.Security.Cookies;
using Microsoft.Owin.Security.DataHandler.Serializer;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Text;
using System.Web.Security;

namespace Brabefen.Cloud.Core.Identity.Utilities
{
    internal class CookieUserContextProvider : IUserContextProvider
    {
        private CookieValidateIdentityContext _context;
        private string _accessTokenValue;
        private DateTime _accessTokenExpiry;

        public CookieUserContextProvider(CookieValidateIdentityContext context)
        {
            Guard.ArgumentNotNull(context, "context");
            _context = context;
            //Get the access token and expiry..
            _context.Properties.Dictionary.TryGetValue("access_token", out _accessTokenValue);
            Guard.ArgumentNotNull(_accessTokenValue, "_accessTokenValue");
            // Decoding here means an unreadable token fails construction instead of failing a
            // later property access.
            var details = GetTokenDetails(_accessTokenValue);
            _accessTokenExpiry = details.Expiry;
            Guard.ArgumentNotNull(_accessTokenExpiry, "_accessTokenExpiry");
        }

        public string CurrentTenant
        {
            get
            {
                // Passing true makes a missing identity throw, so CurrentTenant either returns a
                // value or throws.
                var claimsIdentity = GetClaimsIdentity(true);
                var claim = GetTenancyClaim(claimsIdentity);
                if (claim == null)
                    throw new Exception("Tenant Unknown - Demand for tenant identity claim could not be satisfied.");
                else return claim.Value;
            }
        }

        public string UserName
        {
            get { throw new NotImplementedException(); }
        }

        public Guid UserId
        {
            get { throw new NotImplementedException(); }
        }

        public List<Guid> UserRoles
        {
            get { throw new NotImplementedException(); }
        }

        public Guid SessionId
        {
            get { throw new NotImplementedException(); }
        }

        public string CorrelationId
        {
            get { throw new NotImplementedException(); }
        }

        public string Language
        {
            get { throw new NotImplementedException(); }
        }

        public string ClientId
        {
            get
            {
                // Read from the cookie identity, not from the decoded ticket, even though
                // GetTokenDetails also reads a client claim from the ticket.
                var clientClaim = GetClaimsIdentity(true).Claims.FirstOrDefault(c => c.Type == "client");
                if (clientClaim == null)
                    throw new Exception("Demand for client id claim could not be satisfied from Cookie.");
                else return clientClaim.Value;
            }
        }

        public string RefreshToken
        {
            get
            {
                var refreshClaim = GetClaimsIdentity(true).Claims.FirstOrDefault(c => c.Type == "refresh");
                if (refreshClaim == null)
                    throw new Exception("Demand for refresh token claim could not be satisfied from Cookie.");
                else return refreshClaim.Value;
            }
        }

        public string AccessToken
        {
            get
            {
                // The value captured at construction; the properties dictionary is not read again.
                return _accessTokenValue;
            }

        }

        public DateTime AccessTokenExpiryUtc
        {
            get
            {
                // The UTC time taken from the ticket's ExpiresUtc at construction.
                return _accessTokenExpiry;
            }
        }

        public bool IsUserInRole(Guid roleId)
        {
            throw new NotImplementedException();
        }

        public bool ContextIsKnown()
        {
            bool contextIsKnown = true;
            var claimsIdentity = GetClaimsIdentity(false);
            // The claim is looked up only when the identity is not null.
            if (claimsIdentity == null || GetTenancyClaim(claimsIdentity) == null)
                contextIsKnown = false;

            return contextIsKnown;
        }

        private IAccessToken GetTokenDetails(string accessToken)
        {
            Guard.ArgumentNotNullOrEmptyString(accessToken, "accessToken");

            var tokenStrings = accessToken;
            var dataSerializer = DataSerializers.Ticket;
            // The purposes must match those used when the OAuth server protected the token: the
            // OAuthAuthorizationServerMiddleware namespace, "Access_Token" and "v1". A token
            // protected with other purposes or keys makes Unprotect throw.
            byte[] protectedData = MachineKey.Unprotect(Microsoft.Owin.Security.DataHandler.Encoder.TextEncodings.Base64Url.Decode(tokenStrings), typeof(Microsoft.Owin.Security.OAuth.OAuthAuthorizationServerMiddleware).Namespace, "Access_Token", "v1");
            var ticket = dataSerializer.Deserialize(protectedData);
            var identity = ticket.Identity;
            // FindFirst returns null for a missing claim, so a ticket without client or refresh
            // claims fails here.
            var clientIdClaim = identity.FindFirst("client").Value;
            var refreshTokenClaim = identity.FindFirst("refresh").Value;

            // ExpiresUtc must be set on the ticket; its UtcDateTime becomes Expiry, and the
            // original token string is kept as Token.
            return new AccessToken()
            {
                ClientId = clientIdClaim,
                RefreshToken = refreshTokenClaim,
                Expiry = ticket.Properties.ExpiresUtc.Value.UtcDateTime,
                Token = accessToken
            };
        }

        private ClaimsIdentity GetClaimsIdentity(bool throwOnError)
        {
            var identity = _context.Identity;
            if (identity == null && throwOnError)
                throw new Exception("Tenant Unknown - Identity not found.");
            return identity;
        }

        private Claim GetTenancyClaim(ClaimsIdentity identity)
        {
            return identity.Claims.FirstOrDefault(c => c.Type == "tenancy");
        }
    }
}
