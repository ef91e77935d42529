/*
 * Lists the principals granted access to one location on one platform, as returned by
 * RequestSecurityDescriptorAsync; the list changes only through the add and remove methods.
 */
using Brabefen.Cloud.Core.Interfaces.Constants;
using System.Collections.Generic;

namespace Brabefen.Cloud.Core.Server.Interfaces
{
    public interface IPlatformSecurityDescriptor
    {
        string LocationId { get; set; }
        PlatformType Platform { get; set; }
        IReadOnlyList<IPlatformSecurityPrincipal> SecurityPrincipals { get; }
        void AddSecurityPrincipal(IPlatformSecurityPrincipal principal);
        void RemoveSecurityPrincipal(IPlatformSecurityPrincipal principal);
    }
}
