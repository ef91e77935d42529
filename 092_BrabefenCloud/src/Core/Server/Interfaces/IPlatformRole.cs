/*
 * A named role that groups permissions; the list is read-only and changes only through
 * AddPermission and RemovePermission, and IPlatformSession maps roles to and from CloudRoleType.
 */
using System.Collections.Generic;
using Brabefen.Cloud.Core.Interfaces;

namespace Brabefen.Cloud.Core.Server.Interfaces
{
    public interface IPlatformRole
    {
        string Name { get; set; }
        IReadOnlyList<IPlatformPermission> Permissions { get; }
        void AddPermission(IPlatformPermission permission);
        void RemovePermission(IPlatformPermission permission);
    }
}
