// Service plumbing the broker and its providers name.
using System;

namespace Melretro.Dorvetro.Shared.Service
{
    /// <summary>Every remotely reachable service answers with its version.</summary>
    public interface IServiceBase
    {
        Version GetVersion();
    }

    /// <summary>A transport (Remoting, WCF) that publishes and reaches services.</summary>
    public interface ISoaProvider
    {
        void RegisterService<T1, T2>(Uri uri) where T1 : ServiceBase where T2 : IServiceBase;
        T GetServiceInstance<T>(Uri[] uris) where T : IServiceBase;
        T GetServiceInstance<T>(Uri[] uris, int connectTimeout) where T : IServiceBase;
        void CleanUpRemoteChannel(IServiceBase service);
    }
}
