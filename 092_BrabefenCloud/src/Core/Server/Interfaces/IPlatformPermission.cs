/*
 * A named permission with its mask string, held by roles and principals.
 */
using Brabefen.Cloud.Core.Interfaces;

namespace Brabefen.Cloud.Core.Server.Interfaces
{
    public interface IPlatformPermission
    {
        string Name { get; set; }
        string PermissionMask { get; set; }
    }
}
