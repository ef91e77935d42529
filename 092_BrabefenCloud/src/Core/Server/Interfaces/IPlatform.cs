using Brabefen.Cloud.Core.Interfaces.Constants;
using Brabefen.Cloud.Core.Server.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Brabefen.Cloud.Core.Server.Interfaces
{
    /// <summary>
    /// Describes a facility for the cloud platform-specific operations.  This interface is also the integration point for the core cloud platform extensibility.
    /// </summary>
    public interface IPlatform
    {
        bool IsThreadSafe { get; }
        /// <summary>
        /// Specifies the recommended parallel options to use when performing concurrent operations (such as migration).  It is recommended that
        /// this method be leveraged in sizing your parallel parameters during migration (for example) as rate limiting enforcements are platform 
        /// dependent and are set to the level that minimizes the chance of a rate limiting violation being triggered on your behalf.
        /// </summary>
        /// <returns>A <see cref="ParallelOptions"/> instance.</returns>
        ParallelOptions RecommendedParallelOptions { get; }

        /// <summary>
        /// Creates a <see cref="IPlatformSession" /> instance for the given cloud connection.
        /// </summary>
        /// <param name="cn">A <see cref="CloudConnection" /> instance specifying credentials for the backend cloud platform session.</param>
        /// <returns>A <see cref="Task{IPlatformSession}"/> representing the asynchronous operation.</returns>
        Task<IPlatformSession> CreateSessionAsync(ICloudConnection cn);

        /// <summary>
        /// Creates an impersonated <see cref="IPlatformSession" /> instance  for the given cloud connection and user.
        /// </summary>
        /// <param name="cn">A <see cref="CloudConnection" /> instance specifying credentials for the backend cloud platform session.</param>
        /// <param name="asUser">The user id to impersonate in the session.</param>
        /// <returns>A <see cref="Task{IPlatformSession}"/> representing the asynchronous operation.</returns>
        Task<IPlatformSession> CreateImpersonatedSessionAsync(ICloudConnection cn, string asUser);

        /// <summary>
        /// Gets a read-only dictionary of the specified platform's capabilities.
        /// </summary>
        IReadOnlyDictionary<PlatformCapabilities, bool> Capabilities { get; }

        /// <summary>
        /// Determines if the connector supports a particular cloud platform capability.
        /// </summary>
        /// <param name="capability">The capability to check for support on this platform.</param>
        /// <returns><b>true</b> if the platform supports the given capability; otherwise, <b>false</b>.</returns>
        bool HasCapability(PlatformCapabilities capability);

        string GetUserToImpersonate(CloudUser loc);
        PlatformType PlatformType { get; }
    }
}
