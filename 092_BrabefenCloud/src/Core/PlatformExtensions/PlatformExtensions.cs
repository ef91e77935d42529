using System;
using System.Linq;
using Brabefen.Cloud.Core.Interfaces;
using Brabefen.Cloud.Core.Interfaces.Constants;

namespace Brabefen.Cloud.Core.PlatformExtensions
{
    public static class PlatformExtensions
    {
        private static readonly string[] Containers = { "Folder", "Container", "Prefix", "Mailbox", "Root", "Web", "List", "Site", "Bucket", "Location", "Team" };
        private static readonly string[] Principals = { "User", "Group" };

        /// <summary>The platform-independent kind of a platform's resource kind, by the kind's name
        /// (its version, comment and file kinds, its folder-like containers, its users and groups).</summary>
        public static CloudResourceType GetResourceTypeFromPlatformResourceType(PlatformResourceType resourceType)
        {
            var name = resourceType.ToString();
            Func<string, bool> endsWith = suffix => name.EndsWith(suffix, StringComparison.Ordinal);
            if (resourceType == PlatformResourceType.Unknown || resourceType == PlatformResourceType.None) return CloudResourceType.Unknown;
            if (endsWith("Version") || endsWith("Verion") || endsWith("Snapshot")) return CloudResourceType.CloudFileVersion;
            if (endsWith("Comment") || endsWith("Reply")) return CloudResourceType.CloudComment;
            if (Principals.Any(endsWith)) return CloudResourceType.SecurityPrincipal;
            if (endsWith("EmailMessage")) return CloudResourceType.CloudEmailMessage;
            if (endsWith("Attachment")) return CloudResourceType.CloudAttachment;
            return Containers.Any(endsWith) ? CloudResourceType.Folder : CloudResourceType.File;
        }
    }
}
