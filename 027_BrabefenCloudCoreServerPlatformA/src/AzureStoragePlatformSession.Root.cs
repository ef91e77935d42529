using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Brabefen.Cloud.Core.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Platform.Schema;

namespace Brabefen.Cloud.Core.Server.Platform.AzureStorage
{
    /// <summary>The IPlatformSession members Azure Storage has no call for.</summary>
    public partial class AzureStoragePlatformSession
    {
        public Task<IResource> FetchRootAsync(CancellationToken cancellationToken)
        {
            throw new PlatformNotSupportedException();
        }

        public Task<IEnumerable<IResourceTypeDefinition>> GetTypesAsync(ILocation location, CancellationToken cancellationToken)
        {
            throw new PlatformNotSupportedException();
        }
    }
}
