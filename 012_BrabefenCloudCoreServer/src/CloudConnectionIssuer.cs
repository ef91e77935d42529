/*
 * Stores the settings of an OAuth2 token issuer: its endpoints, registered client credentials,
 * redirect address, default scope and platform. CloudConnection.FromJson copies Id and Platform
 * from an issuer into each connection it builds.
 */
using System;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Models;
using Brabefen.Cloud.Core.Server.Storage;

namespace Brabefen.Cloud.Core.Server
{
    /// <summary>
    /// Persisted OAuth2 issuer settings from which Cloud Connection tokens can be obtained.
    /// </summary>
    [SqlTable("ConnectionIssuers")]
    public class CloudConnectionIssuer : SimpleTenantDataEntity, ICloudConnectionIssuer
    {
        [SqlKey]
        public Guid Id { get; set; }

        public String Name { get; set; }

        public String TokenUri { get; set; }

        public String AuthorizeUri { get; set; }

        public String RegisteredClientId { get; set; }

        public String RegisteredClientSecret { get; set; }

        public String RegisteredRedirectUri { get; set; }

        public String Note { get; set; }

        public String DefaultTokenScope { get; set; }
        

        /// <summary>
        /// Copied into each connection's Platform, where it is read as a PlatformType.
        /// </summary>
        public int Platform { get; set; }
    }
}
