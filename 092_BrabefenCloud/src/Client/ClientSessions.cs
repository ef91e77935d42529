using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Brabefen.Cloud.Core.Server.Interfaces;

namespace Brabefen.Cloud.Client
{
    /// <summary>The access tokens of the interactive sessions of a client.</summary>
    public interface IClientSessionManager
    {
        IAccessToken Get(Guid sessionId);
    }

    /// <summary>A client of the identity service: tokens of the current user or app session, and service discovery.</summary>
    public interface IAuthenticationServiceClient : ITokenProvider
    {
        Guid SessionId { get; }
        IClientSessionManager SessionManager { get; }
        Task<IAccessToken> RefreshAsync(string refreshToken);
        Task<IDictionary<string, DiscoveredService>> DiscoverServicesAsync();
    }

    /// <summary>A service the identity service's catalog names, and its address.</summary>
    public class DiscoveredService
    {
        public string Name { get; set; }
        public Uri Url { get; set; }
    }

    /// <summary>The anchor of the CreateXxxClient extension methods.</summary>
    public interface IClientBuilder
    {
    }

    public class ClientBuilder : IClientBuilder
    {
    }
}
