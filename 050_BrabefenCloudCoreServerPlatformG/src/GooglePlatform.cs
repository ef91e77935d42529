using System.Collections.Generic;
using System.Threading.Tasks;

using Brabefen.Cloud.Core.Interfaces;
using Brabefen.Cloud.Core.Interfaces.Constants;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces.Models;
using Brabefen.Cloud.Core.Server.Interfaces.Utilities;
using Brabefen.Cloud.Core.Server.Models;
using Brabefen.Cloud.Core.Server.Utilities.ExternalOAuthClient;
using Brabefen.Cloud.Metrics;
using Brabefen.Cloud.Platform.Contracts;

namespace Brabefen.Cloud.Core.Server.Platform.Google
{
    /// <summary>The Google platform (Drive, Gmail, Directory): opens GooglePlatformSessions and renews their OAuth tokens.</summary>
    public class GooglePlatform : PlatformBase
    {
        private static readonly IReadOnlyDictionary<PlatformCapabilities, bool> _capabilities = new Dictionary<PlatformCapabilities, bool>
        {
            { PlatformCapabilities.CanImpersonate, true },
            { PlatformCapabilities.CanEnumerateContent, true },
            { PlatformCapabilities.CanListUsers, true },
            { PlatformCapabilities.CanRetrieveQuota, true },
            { PlatformCapabilities.CanRetrieveUsage, true },
            { PlatformCapabilities.CanSearch, true },
            { PlatformCapabilities.CanSearchByName, true },
            { PlatformCapabilities.CanMigrateFiles, true },
            { PlatformCapabilities.CanMigrateFolders, true },
            { PlatformCapabilities.CanMigrateVersions, true },
            { PlatformCapabilities.ProvidesCreationTime, true },
            { PlatformCapabilities.ProvidesModificationTime, true },
            { PlatformCapabilities.ProvidesTotalSizeBytes, true },
            { PlatformCapabilities.ProvidesAvailableSpaceBytes, true },
            { PlatformCapabilities.CanRetrieveSecurity, false },
            { PlatformCapabilities.CanSetSecurity, false },
            { PlatformCapabilities.CanListGroups, false },
        };

        private readonly ICoreServiceFactory _factory;
        private readonly IMetricServiceClient _metricClient;

        public GooglePlatform(ICoreServiceFactory factory, IMetricServiceClient metricClient)
            : base(factory)
        {
            _factory = factory;
            _metricClient = metricClient;
        }

        public override PlatformType PlatformType => PlatformType.GooglePlatform;

        public override IReadOnlyDictionary<PlatformCapabilities, bool> Capabilities => _capabilities;

        public override Task<IPlatformSession> CreateSessionAsync(ICloudConnection cn) => CreateImpersonatedSessionAsync(cn, string.Empty);

        public override async Task<IPlatformSession> CreateImpersonatedSessionAsync(ICloudConnection cn, string asUser)
        {
            Guard.ArgumentNotNull(cn, "cn");
            var session = new GooglePlatformSession(_factory, _metricClient, _factory.Resolve<IPlatformFactory>());
            await session.OpenImpersonatedAsync(cn, asUser).ConfigureAwait(false);
            return session;
        }

        public override string GetUserToImpersonate(CloudUser loc) => loc.Email;

        /// <summary>A new access token for the connection from its refresh token; the session asks for it acting as a user too.</summary>
        public Task<ICloudConnection> RefreshAccessTokenAsync(ICloudConnection cn, string asUser) => RefreshAccessTokenImplAsync(cn);
    }
}
