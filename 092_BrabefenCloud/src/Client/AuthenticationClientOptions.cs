using System;
using Brabefen.Cloud.Core.Server.Interfaces;

namespace Brabefen.Cloud.Client
{
    /// <summary>Settings of an <see cref="AuthenticationServiceClient"/>: the identity service, the client id, and what requests go through.</summary>
    public class AuthenticationClientOptions
    {
        public AuthenticationClientOptions(Uri identityServiceUri, string clientId)
        {
            IdentityServiceUri = identityServiceUri ?? throw new ArgumentNullException(nameof(identityServiceUri));
            ClientId = clientId;
        }

        public Uri IdentityServiceUri { get; }
        public string ClientId { get; }
        public IRetryPolicy RetryPolicy { get; set; }
        public IUserContextProvider UserContext { get; set; }
        public string ThumbPrint { get; set; }
        public IRequestHandler InnerHandler { get; set; }
    }
}
