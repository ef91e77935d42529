using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Brabefen.Cloud.Core.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces;

namespace Brabefen.Cloud.Core.Server.Platform.SharePoint.Common
{
    /// <summary>The IPlatformSession members of the newer contract: relation-aware enumeration (children only here), root and types.</summary>
    public abstract partial class SharePointCommonPlatformSession
    {
        protected const int DEFAULT_ROW_LIMIT = -1;

        Task<IList<ILocation>> IPlatformSession.EnumerateResourceAsync(ILocation container, int limit, string relation)
            => EnumerateResourceAsync(container, limit);

        Task<IContinuableList<ILocation>> IPlatformSession.EnumerateResourceWithContinuationAsync(ILocation container, int pageSize, string continuationToken, string relation)
            => EnumerateResourceWithContinuationAsync(container, pageSize, continuationToken);

        public Task<IResource> FetchRootAsync(CancellationToken cancellationToken)
        {
            throw new PlatformNotSupportedException();
        }

        public Task<IEnumerable<Brabefen.Cloud.Platform.Schema.IResourceTypeDefinition>> GetTypesAsync(ILocation location, CancellationToken cancellationToken)
        {
            throw new PlatformNotSupportedException();
        }
    }
}
