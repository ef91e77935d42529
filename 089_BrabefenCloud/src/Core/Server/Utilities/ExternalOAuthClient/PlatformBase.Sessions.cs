using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Brabefen.Cloud.Core.Interfaces.Constants;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Models;

namespace Brabefen.Cloud.Core.Server.Utilities.ExternalOAuthClient
{
    /// <summary>The platform-specific half of a connector: its sessions, capabilities and type.</summary>
    public abstract partial class PlatformBase
    {
        public abstract PlatformType PlatformType { get; }

        public abstract IReadOnlyDictionary<PlatformCapabilities, bool> Capabilities { get; }

        public abstract Task<IPlatformSession> CreateSessionAsync(ICloudConnection cn);

        public virtual Task<IPlatformSession> CreateImpersonatedSessionAsync(ICloudConnection cn, string asUser)
        {
            throw new NotSupportedException($"The {PlatformType} platform does not support impersonation.");
        }

        public virtual bool HasCapability(PlatformCapabilities capability)
        {
            return Capabilities != null && Capabilities.TryGetValue(capability, out var supported) && supported;
        }

        /// <summary>The account name a session impersonates for the given user.</summary>
        public virtual string GetUserToImpersonate(CloudUser loc)
        {
            return loc?.Login;
        }

        /// <summary>Checks that a claimed connection may be used; connectors with rules override it.</summary>
        protected virtual void CheckPermission(ICloudConnection currentConnection)
        {
        }
    }
}
