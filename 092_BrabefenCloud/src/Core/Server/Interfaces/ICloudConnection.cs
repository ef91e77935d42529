using System;
using System.Collections.Generic;

namespace Brabefen.Cloud.Core.Server.Interfaces
{
    /// <summary>An OAuth connection of a user (or tenant) to a cloud platform.</summary>
    public interface ICloudConnection
    {
        Guid Id { get; set; }
        string AccessToken { get; set; }
        string RefreshToken { get; set; }
        bool IsExpired { get; }
        DateTime ExpiryDate { get; set; }
        Guid Issuer { get; set; }
        string Owner { get; set; }
        string Note { get; set; }
        string Name { get; set; }
        string ResourceUri { get; set; }
        /// <summary>A PlatformType value.</summary>
        int Platform { get; set; }
        IDictionary<string, string> Properties { get; set; }
        bool TenantScoped { get; set; }
        bool SharedConnection { get; set; }
        IEnumerable<Guid> SharedWith { get; }
        bool Inactive { get; set; }
        bool Incomplete { get; set; }
        string Tenant { get; set; }
        DateTime? Created { get; set; }
        DateTime? LastModified { get; set; }
        void Reset();
        string GetRootUrl();
        void AddSharedRole(Guid roleId);
        void RemoveSharedRole(Guid roleId);
        void ClearSharedRoles();
    }

    /// <summary>An OAuth issuer (authorize and token endpoints, registered client).</summary>
    public interface ICloudConnectionIssuer
    {
        Guid Id { get; set; }
        string Name { get; set; }
        string TokenUri { get; set; }
        string AuthorizeUri { get; set; }
        string RegisteredClientId { get; set; }
        string RegisteredClientSecret { get; set; }
        string RegisteredRedirectUri { get; set; }
        string Note { get; set; }
        string DefaultTokenScope { get; set; }
        int Platform { get; set; }
    }

    public interface ICloudConnectionRepository
    {
        ICloudConnection FindConnectionByName(string connectionName);
        ICloudConnection FindConnectionById(Guid connectionId);
        List<ICloudConnection> GetAllConnections(bool includeInactive = false, bool includeIncomplete = false);
        List<ICloudConnection> GetUserConnections(string userName, bool includeInactive = false, bool includeIncomplete = false);
        List<ICloudConnection> GetUserConnectionsIncludeShared(string userName, string tenant, List<Guid> userRoles, bool includeInactive = false, bool includeIncomplete = false);
        List<ICloudConnection> GetUserConnections(string userName, IQueryOptions filter = null);
        List<ICloudConnection> GetUserConnectionsIncludeShared(string userName, string tenant, List<Guid> userRoles, IQueryOptions filter = null);
        ICloudConnection AddConnection(ICloudConnection cn);
        void UpdateConnection(ICloudConnection cn);
        void DeleteConnection(ICloudConnection cn);
    }

    public interface ICloudConnectionIssuerRepository
    {
        ICloudConnectionIssuer FindIssuerByName(string issuerName, bool tenantLevel = false);
        ICloudConnectionIssuer FindIssuerById(Guid issuerId);
        ICloudConnectionIssuer AddIssuer(ICloudConnectionIssuer issuer);
        void UpdateIssuer(ICloudConnectionIssuer issuer);
    }

    public interface ICloudConnectionManager : ICloudConnectionRepository, ICloudConnectionIssuerRepository
    {
    }
}
