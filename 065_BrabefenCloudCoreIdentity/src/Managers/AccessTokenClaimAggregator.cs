/*
 * Copies the bearer token of the current HTTP request into the authenticated principal as claims,
 * so that later code can read the raw token and, when a data protector is supplied, its expiry.
 * Authenticate runs only for an authenticated principal whose identity is a ClaimsIdentity, and it
 * reads the Authorization header from HttpContext.Current. When DataProtector is set, the token is
 * Base64Url-decoded, unprotected and deserialized as an OWIN authentication ticket, and the
 * ticket's ExpiresUtc is stored as a second claim. AddClaim removes an existing claim of the same
 * type before adding, so each call replaces the value.
 */
using Microsoft.Owin.Security.DataHandler;
using Microsoft.Owin.Security.DataHandler.Encoder;
using Microsoft.Owin.Security.DataHandler.Serializer;
using Microsoft.Owin.Security.DataProtection;
using System;
using System.Linq;
using System.Security.Claims;
using System.Text;
using System.Web.Security;

namespace Brabefen.Cloud.Core.Identity.Managers
{
    public class AccessTokenClaimAggregator : ClaimsAuthenticationManager
    {
        /// <summary>
        /// May be null; in that case only the accessToken claim is added and no expiry is read.
        /// </summary>
        public IDataProtector DataProtector { get; private set; }

        public AccessTokenClaimAggregator(IDataProtector dataprotector)
        {
            DataProtector = dataprotector;
        }

        public override ClaimsPrincipal Authenticate(string resourceName, ClaimsPrincipal incomingPrincipal)
        {
            if (incomingPrincipal != null && incomingPrincipal.Identity.IsAuthenticated == true)
            {
                ClaimsIdentity identity = incomingPrincipal.Identity as ClaimsIdentity;
                if (identity != null)
                {
                    var currentContext = System.Web.HttpContext.Current;
                    var request = currentContext.Request;
                    if (request.Headers.AllKeys.Contains("Authorization"))
                    {
                        if (request.Headers["Authorization"] != null)
                        {
                            // Every occurrence of "Bearer " is removed, so the header "Bearer abc"
                            // yields "abc"; a header without that text is stored unchanged.
                            var authorizationToken = request.Headers["Authorization"].Replace("Bearer ", String.Empty);

                            //Set access token
                            AddClaim(identity, "accessToken", authorizationToken);

                            //Try to get the exipry time
                            if (DataProtector != null)
                            {
                                var unprotectedData = Microsoft.Owin.Security.DataHandler.Encoder.TextEncodings.Base64Url.Decode(authorizationToken);
                                if (unprotectedData != null)
                                {
                                    var decryptedData = DataProtector.Unprotect(unprotectedData);
                                    if (decryptedData != null)
                                    {
                                        var ticket = DataSerializers.Ticket.Deserialize(decryptedData);
                                        // The "o" format writes round-trip ISO 8601 text with its
                                        // UTC offset, which can be parsed back without loss.
                                        AddClaim(identity, "accessTokenExpiry", ticket.Properties.ExpiresUtc.Value.ToString("o"));

                                    }

                                }

                            }

                        }

                    }
                }
            }

            return incomingPrincipal;
        }

        private void AddClaim(ClaimsIdentity claimsIdentity, string claimName, string claimValue)
        {
            //Remove if exits
            if (claimsIdentity.HasClaim(c => c.Type == claimName) == true)
            {
                // Only the first claim of this type is found and removed before the new value is
                // added.
                var c = claimsIdentity.FindFirst(claimName);
                claimsIdentity.RemoveClaim(c);
            }

            //Add a new one
            claimsIdentity.AddClaim(new Claim(claimName, claimValue));
        }
    }
}
