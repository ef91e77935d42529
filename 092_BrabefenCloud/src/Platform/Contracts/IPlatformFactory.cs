/*
 * Resolves the IPlatform connector that serves a given PlatformType.
 */
using Brabefen.Cloud.Core.Interfaces.Constants;
using Brabefen.Cloud.Core.Server.Interfaces;

namespace Brabefen.Cloud.Platform.Contracts
{
    public interface IPlatformFactory
    {
        IPlatform GetPlatform(PlatformType platform);
    }
}
