/*
 * Supplies the cookie middleware's identity-validation callback. On every request it first copies
 * the access token from the cookie's ticket into the OWIN environment. Once the ticket is older
 * than the given interval and carries both a user id and a "session" claim, it asks the identity
 * service whether the identity's security stamp is still accepted. A negative answer rejects the
 * identity, signs out the cookie scheme, sets a sign-out header and issues a challenge. In either
 * outcome a bearer Authorization header built from the same ticket token is then added when the
 * request has none.
 */
namespace Brabefen.Cloud.Core.Identity.Middleware
{
    using Brabefen.Cloud.Client;
    using Brabefen.Cloud.Core.Identity.Utilities;
    using Brabefen.Cloud.Core.Server.Interfaces;
    using Microsoft.AspNet.Identity;
    using Microsoft.Owin.Security;
    using Microsoft.Owin.Security.Cookies;
    using System.Linq;
    using System;
    using System.Threading.Tasks;

    /// <summary>
    /// Identity validator for the application cookie identity
    /// </summary>
    public static class ApplicationCookieIdentityValidator
    {
        /// <summary>
        /// Validate users stored security stamp with the one that was nested
        /// in the cookie.
        /// </summary>
        /// <param name="context">context that contains identity, tickets, etc</param>
        /// <returns>bool true if identity matches the store, false otherwise</returns>
        private async static Task<bool> VerifySecurityStampAsync(CookieValidateIdentityContext context)
        {
            // The stamp is read from the claims of the cookie identity, not from the user store.
            var userGivenSecurityStamp = GetIdentitySecurityStamp(context);
            var authServiceClient = GetAuthServiceClient(context);

            // The identity service alone decides validity; this method only forwards the stamp and
            // returns its answer.
            return await authServiceClient.IsValidSecurityStamp(userGivenSecurityStamp);
        }

        /// <summary>
        /// Invoke task if validateInterval is valid.
        /// </summary>
        /// <param name="validateInterval">Timespan representing interval for identity validation</param>
        /// <returns>Func{CookieValidateIdentityContext, Task}</returns>
        public static Func<CookieValidateIdentityContext, Task> OnValidateIdentity(TimeSpan validateInterval)
        {
            // The returned delegate runs for each request whose cookie the middleware decoded into
            // an identity.
            return async context =>
            {
                //adding token to request if exists cookie that contains aes. During pre-call token is not part of request.
                //adding this in the middleware enables execution via IIS apigateway
                AddAccessTokenToRequestContext(context);

                // The cookie options' clock is used, so elapsed time is measured on the same clock
                // the cookie middleware uses.
                var utcNow = context.Options.SystemClock.UtcNow;
                var issuedUtc = context.Properties.IssuedUtc;

                // Only validate if enough time has elapsed
                var validate = false;

                // A ticket without IssuedUtc is never revalidated. Example: interval 30 minutes,
                // issued 10:00, now 10:31 gives 31 > 30, so it validates; at exactly 10:30 it does
                // not, because the comparison is strict.
                if (issuedUtc != null)
                {
                    var timeElapsed = utcNow.Subtract(issuedUtc.Value);
                    validate = timeElapsed > validateInterval;
                }

                if (validate)
                {
                    string identifier = context.Identity.GetUserId();
                    var sessionIdentifier = context.Identity.Claims.FirstOrDefault(c => c.Type == "session");

                    // An identity missing either the user id or the "session" claim skips the
                    // remote check and gets no Authorization header either.
                    if (identifier != null && sessionIdentifier != null)
                    {
                        // Starts as rejected, so only a positive answer from the service keeps the
                        // identity.
                        var reject = true;
                        // Regenerate the application cookie
                        if (await VerifySecurityStampAsync(context).ConfigureAwait(false))
                        {
                            reject = false;
                        }


                        if (reject)
                        {
                            // Force a sign-in
                            context.RejectIdentity();
                            // Signing out the cookie's own authentication type makes the cookie
                            // middleware remove the cookie on this response.
                            context.OwinContext.Authentication.SignOut(context.Options.AuthenticationType);
                            //this header will notify the front-end that SignOut has occurred; It is the responsiibility of the front-end application
                            //to redirect users to login-page.
                            context.Response.Headers.Add("x-mcs-signout", new[] { "true" });

                            // We need this for OAuth JavaScript flows such as adal.js
                            // This tells adal.js that his authorization request (most likely triggered by a 401 response from apis)
                            // has failed and it should not attempt to re-authorize.
                            context.OwinContext.Authentication.Challenge(new[] { "Application" });
                            return;
                        }

                        //For UI, we should be treating the cookie as the authorization scheme. In the case of API gateway we want to override the authorization
                        //with the default and presenting our cookie to ASP.NET MVC pipeline
                        AddAuthorizationHeader(context);
                    }
                }
            };
        }

        /// <summary>
        /// Set the request token so that the context of our application does not have to parse the cookie and continue
        /// to make decryptions necessary to retrieve the cookie value
        /// </summary>
        /// <param name="context"></param>
        private static void AddAccessTokenToRequestContext(CookieValidateIdentityContext context)
        {
            // Checked first because adding an existing key to the environment dictionary would
            // throw.
            if (context.Request.Environment.ContainsKey("mx-access-token-from-cookie") == false)
            {
                var authorizationToken = GetAuthorizationToken(context);
                // An empty result means no matching cookie or no access_token property, and then
                // nothing is stored.
                if (!string.IsNullOrEmpty(authorizationToken))
                {
                    context.Request.Environment.Add("mx-access-token-from-cookie", authorizationToken);
                }
            }
        }

        /// <summary>
        /// Adding Authorization header to the request so that when API requests are made from the client, we can set the
        /// Authorization header to the token stored in the cookie.
        /// </summary>
        /// <param name="context"></param>
        private static void AddAuthorizationHeader(CookieValidateIdentityContext context)
        {
            // An Authorization header the caller already sent is kept and takes precedence over
            // the cookie token.
            if (context.Request.Headers.ContainsKey("Authorization") == false)
            {
                var authorizationToken = GetAuthorizationToken(context);
                if (!string.IsNullOrEmpty(authorizationToken))
                {
                    // Example: token "abc" produces the header value "Bearer abc".
                    context.Request.Headers.Add("Authorization", new[] { string.Format("Bearer {0}", authorizationToken) });
                }
            }
        }

        /// <summary>
        /// Reading the authorization token from the AES from the forms authentication cookie.
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        private static string GetAuthorizationToken(CookieValidateIdentityContext context)
        {
            // Empty is the "no token" result that both callers test for.
            var authorizationToken = string.Empty;
            // FirstOrDefault over key/value pairs yields the default pair (null key and value)
            // when no cookie has the configured name, which the next line detects.
            var cookie = context.Request.Cookies.FirstOrDefault(c => c.Key.Equals(context.Options.CookieName));
            if (!cookie.Equals(default(System.Collections.Generic.KeyValuePair<string, string>)))
            {
                string cookieValue = cookie.Value;
                // Reverses the protection that the options' TicketDataFormat applied when the
                // cookie was written.
                AuthenticationTicket ticket = context.Options.TicketDataFormat.Unprotect(cookieValue);

                // The token is kept in the ticket's authentication properties, not among its
                // claims.
                if(ticket != null && ticket.Properties.Dictionary.ContainsKey("access_token"))
                {
                    authorizationToken = ticket.Properties.Dictionary["access_token"];
                }
            }

            return authorizationToken;
        }

        private static string GetIdentitySecurityStamp(CookieValidateIdentityContext context)
        {
            // FindFirstValue returns null when the identity has no such claim.
            return context.Identity.FindFirstValue("AspNet.Identity.SecurityStamp");
        }

        private static AuthenticationServiceClient GetAuthServiceClient(CookieValidateIdentityContext context)
        {
            var userContextProvider = new CookieUserContextProvider(context);
            // The identity service address is looked up on each call from the request's
            // service catalog; GetCoreServiceFactory builds the per-request container if it is
            // not yet ready.
            var uri = new Uri(context.OwinContext.GetCoreServiceFactory().GetServiceCatalogProvider().GetService("IdentityService").Url);
            return new AuthenticationServiceClient(userContextProvider.ClientId, uri, userContextProvider, null, null);
        }

    }
}
