/*
 * A user or group, told apart by IsGroup, that holds roles and direct permissions; both lists are
 * read-only and change only through the matching add and remove methods, while IPlatformSession
 * adds, updates and removes principals on descriptors and groups.
 */
using System.Collections.Generic;
using Brabefen.Cloud.Core.Interfaces;

namespace Brabefen.Cloud.Core.Server.Interfaces
{
    public interface IPlatformSecurityPrincipal
    {
        string Id { get; set; }
        bool IsGroup { get; }
        string Name { get; set; }
        string Login { get; set; }
        string Email { get; set; }

        IReadOnlyList<IPlatformRole> Roles { get; }
        IReadOnlyList<IPlatformPermission> Permissions { get; }

        void AddRole(IPlatformRole role);
        void RemoveRole(IPlatformRole role);
        void AddPermission(IPlatformPermission permission);
        void RemovePermission(IPlatformPermission permission);
    }
}
