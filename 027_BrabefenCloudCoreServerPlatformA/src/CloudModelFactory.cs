/*
 * Maps parsed storage listing models onto platform-neutral cloud models: snapshots become
 * CloudFileVersion, containers and blob prefixes become CloudFolder, and blobs become CloudFile.
 * Ids are built as container/name, with a snapshot query appended for versions, and display names
 * are the last path segment returned by ParseName. GetParentReference gives nested items the chain
 * of their ancestor paths, and metadata entries are copied across as properties.
 */
using System.Collections.Generic;
using System.Linq;
using Brabefen.Cloud.Core.Interfaces;
using Brabefen.Cloud.Core.Interfaces.Constants;
using Brabefen.Cloud.Core.Server.Models;
using CloudFile = Brabefen.Cloud.Core.Server.Models.CloudFile;

namespace Brabefen.Cloud.Core.Server.Platform.AzureStorage
{
    internal static class CloudModelFactory
    {
        public static CloudFileVersion FileVersionFromSnapshot(BlobSnapshot snapshot)
        {
            CloudFileVersion fileVerion = new CloudFileVersion();
            fileVerion.Platform = PlatformType.AzureStorage;
            fileVerion.ResourceType = PlatformResourceType.FileVersion;
            fileVerion.ParentId = snapshot.ContainerName + "/" + snapshot.Name;
            // A version id is the file id plus the snapshot query, e.g. "docs/a/b.txt?snapshot="
            // followed by the snapshot id, while ParentId points back to the file itself.
            fileVerion.Id = snapshot.ContainerName + "/" + snapshot.Name + "?snapshot=" + snapshot.SnapshotId;
            fileVerion.Name = ParseName(snapshot.Name);
            fileVerion.LastModified = snapshot.LastModified;
            fileVerion.Version = snapshot.SnapshotId;
            fileVerion.Size = snapshot.ContentLength;
            // Path.GetExtension keeps the leading dot, e.g. ".txt", and gives an empty string for
            // a name without one.
            fileVerion.Extension = System.IO.Path.GetExtension(snapshot.Name);
            fileVerion.Created = snapshot.Created;
            fileVerion.ParentReference = GetParentReference(snapshot);
            foreach (var prop in snapshot.Metadata)
            {
                fileVerion.AddProperty(prop.Key, prop.Value);
            }
            return fileVerion;
        }

        public static CloudFolder CloudFolderFromContainer(Container container)
        {
            var folder = new CloudFolder();
            // A container is a top-level folder, so its id is just its name and no parent is set.
            folder.Id = container.Name;
            folder.Name = ParseName(container.Name);
            folder.LastModified = container.LastModified;
            folder.Platform = PlatformType.AzureStorage;
            folder.ResourceType = PlatformResourceType.Container;
            foreach (var prop in container.Metadata)
            {
                folder.AddProperty(prop.Key, prop.Value);
            }
            return folder;
        }

        public static CloudFolder CloudFolderFromPrefix(BlobPrefix blobPrefix)
        {
            // For container docs and prefix "a/b/", the id is "docs/a/b/" and the name is "b";
            // ParentId is the container even for nested prefixes.
            return new CloudFolder()
            {
                Id = blobPrefix.ContainerName + "/" + blobPrefix.Name,
                Name = ParseName(blobPrefix.Name),
                ParentId = blobPrefix.ContainerName,
                ParentReference = GetParentReference(blobPrefix),
                Platform = PlatformType.AzureStorage,
                ResourceType = PlatformResourceType.VirtualFolder
            };
        }

        public static CloudFile CloudFileFromBlob(Blob blob)
        {
            var cloudFile = new CloudFile();
            cloudFile.Id = blob.ContainerName + "/" + blob.Name;
            cloudFile.Name = ParseName(blob.Name);
            cloudFile.ParentId = blob.ContainerName;
            cloudFile.ParentReference = GetParentReference(blob);
            cloudFile.Platform = PlatformType.AzureStorage;
            // Blob types without a matching resource type, including Unknown, map to None.
            switch (blob.BlobType)
            {
                case BlobType.BlockBlob:
                    cloudFile.ResourceType = PlatformResourceType.BlockBlob;
                    break;
                case BlobType.PageBlob:
                    cloudFile.ResourceType = PlatformResourceType.PageBlob;
                    break;
                case BlobType.AppendBlob:
                    cloudFile.ResourceType = PlatformResourceType.AppendBlob;
                    break;
                case BlobType.Unknown:
                default:
                    cloudFile.ResourceType = PlatformResourceType.None;
                    break;
            }
            foreach (var prop in blob.Metadata)
            {
                cloudFile.AddProperty(prop.Key, prop.Value);
            }
            return cloudFile;
        }

        private static List<string> GetParentReference(IBlob blob)
        {
            // The container always comes first, and each later entry extends the previous one by
            // one folder and ends in a slash. Example: container docs with name "a/b/c.txt" gives
            // docs, docs/a/ and docs/a/b/; the last segment is the item itself and is skipped.
            var references = new List<string> { blob.ContainerName };
            //parse the Name
            var parts = blob.Name.TrimEnd('/').Split('/');
            var parent = blob.ContainerName + "/";
            parts.Take(parts.Length - 1).ToList().ForEach(x =>
            {
                parent = parent + x + "/";
                references.Add(parent);
            });
            return references;
        }

        private static string ParseName(string name)
        {
            // Trailing slashes are removed before the last segment is taken, so "a/b/" gives "b",
            // and "c.txt" with no slash comes back unchanged.
            var cleanName = name.TrimEnd('/');
            if (cleanName.Contains("/"))
            {
                // Substring keeps the slash itself, which the final TrimStart removes.
                cleanName = cleanName.Substring(cleanName.LastIndexOf("/"));
            }
            return cleanName.TrimStart('/');
        }
    }
}
