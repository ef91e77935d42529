/*
 * Hands the authenticated principal and the full request URL to an AccessTokenClaimAggregator,
 * then continues with the next middleware. It must run after authentication so that
 * Authentication.User is already populated.
 */
namespace Brabefen.Cloud.Core.Identity.Middleware
{
    using Managers;
    using global::Owin;
    using Brabefen.Cloud.Core.Server.Interfaces;
    using Brabefen.Cloud.Core.Server.Interfaces.Utilities;
    using Microsoft.Owin;
    using System;
    using System.Threading.Tasks;

    /// <summary>
    /// Owin Middleware (AppFunc) invokes the claims transformation manager to handle
    /// the authentication transformation
    /// </summary>
    public class ClaimsTransformationMiddleware : OwinMiddleware
    {
        private readonly AccessTokenClaimAggregator _claimsAuthenticationManager;
        public ClaimsTransformationMiddleware(OwinMiddleware next, AccessTokenClaimAggregator claimsAuthenticationManager)
            : base(next) // required to invoke the next middleware while starting up IAppBuilder
        {
            Guard.ArgumentNotNull(claimsAuthenticationManager, nameof(claimsAuthenticationManager));

            _claimsAuthenticationManager = claimsAuthenticationManager;
        }

        public override Task Invoke(IOwinContext context)
        {
            // Anonymous requests skip the aggregator and go straight on.
            if (context.Authentication.User != null)
            {
                _claimsAuthenticationManager.Authenticate(context.Request.Uri.AbsoluteUri, context.Authentication.User);
            }

            // The next middleware is invoked whether or not a user was present.
            return Next.Invoke(context);
        }
    }
}
