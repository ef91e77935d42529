/*
 * Builds a `CloudFile` from a SharePoint `ListItem` by walking its `FieldValues` dictionary and
 * routing each known internal field name to a typed property. Every other non-null field is stored
 * through `AddProperty`. The file name comes from `FileLeafRef` in document libraries and from
 * `Title` in any other list type, so the parent list's `BaseType` must be loaded. After the loop,
 * values that depend on the collected fields are set: `DownloadUrl` from `Id`, the parent
 * reference, the resource URL and the item path from `ParentId`.
 */
using Brabefen.Cloud.Core.Interfaces;
using Brabefen.Cloud.Core.Interfaces.Constants;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Models;
using Brabefen.Cloud.Core.Server.Platform.SharePoint.Common;
using Microsoft.SharePoint.Client;
using System;

namespace Brabefen.Cloud.Core.Server.Platform.OneDrive.Mappers
{
    public class FileFromOneDriveListItem : SharePointCommonMapperBase<ListItem, CloudFile>, IMapper<ListItem, CloudFile>
    {
        public FileFromOneDriveListItem(PlatformType platformType, PlatformResourceType platformResourceType)
                   : base(platformType, platformResourceType)
        {
            
        }
        public override CloudFile MapFrom(ListItem input, Func<CloudFile> creator)
        {
            CloudFile file = new CloudFile();
            foreach (var property in input.FieldValues)
            {
                // Null field values are skipped entirely, so the matching `CloudFile` property
                // keeps its default and no extra property is added.
                if (property.Value == null)
                    continue;

                switch (property.Key)
                {
                    case "FileLeafRef":
                        // In a document library the leaf name is the real file name, while `Title`
                        // is ignored there (see the `Title` case). In other lists only `Title`
                        // supplies the name.
                        if (input.ParentList.BaseType != BaseType.DocumentLibrary) break;
                        string file_name = property.Value.ToString();
                        file.Filename = property.Value.ToString();
                        // The extension starts at the last dot and keeps it. "a.b.docx" gives
                        // ".docx", "README" (index -1) gives an empty string, and ".gitignore"
                        // (index 0) gives the whole name.
                        int dot_index = file_name.LastIndexOf(".");
                        file.Extension = dot_index >= 0 ? file_name.Substring(dot_index) : string.Empty;
                        break;
                    case "Title":
                        if (input.ParentList.BaseType == BaseType.DocumentLibrary) break;

                        file.Filename = property.Value.ToString();

                        break;
                    case "File_x0020_Size":
                        // An empty size string maps to 0. A non-numeric string makes
                        // `Convert.ToInt64` throw a `FormatException`.
                        if (!string.IsNullOrEmpty(property.Value.ToString()))
                        {
                            file.Size = Convert.ToInt64(property.Value);
                        }
                        else
                        {
                            file.Size = 0;
                        }
                        
                        break;
                    case "FileRef":
                        // `FileRef` is the item's server-relative URL, which becomes the `Id` and
                        // later the `DownloadUrl`.
                        file.Id = property.Value.ToString();
                        break;
                    case "FileDirRef":
                        file.ParentId = property.Value.ToString();
                        break;
                    case "Created":
                        file.Created = Convert.ToDateTime(property.Value); 
                        break;
                    case "Modified":
                        file.LastModified = Convert.ToDateTime(property.Value); 
                        break;
                    case "Author":
                        // The user fields are cast directly to `FieldUserValue`, so any other
                        // value type throws an `InvalidCastException`. The null test here never
                        // fails, because nulls were skipped above.
                        file.CreatedBy = property.Value != null ? ((FieldUserValue)property.Value).Email : string.Empty; 
                        break;
                    case "Editor":
                        file.ModifiedBy = property.Value != null ? ((FieldUserValue)property.Value).Email : string.Empty;
                        break;
                    default:
                        // Unrecognised fields are kept under their SharePoint internal name, which
                        // means callers can still read them from the property bag.
                        file.AddProperty(property.Key, property.Value);
                        break;
                }
            }

            // `HasUniqueRoleAssignments` is read without a loaded-check, so the caller's query
            // must include it or CSOM throws.
            file.AddProperty("HasUniquePermissions", input.HasUniqueRoleAssignments);
            // `DownloadUrl` is copied from `Id` after the loop, so it is null when no `FileRef`
            // field was present.
            file.DownloadUrl = file.Id;
            file.AsOf = DateTime.UtcNow;
            file.Platform = _platformType;
            file.ResourceType = _platformResourceType;
            file.ParentReference = file.GetParentReference();
            file.ResourceUrl = file.GetResourceUrl();
            file.AddProperty(PlatformProperties.ItemPath, file.GetItemHierarchy(file.ParentId));
            return file;
        }





    }
}
