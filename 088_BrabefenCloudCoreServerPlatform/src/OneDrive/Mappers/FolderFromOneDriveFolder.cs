/*
 * Builds a `CloudFolder` from a SharePoint `Folder` by reading the field values of its backing
 * list item (`ListItemAllFields`). It uses the same field routing as the list-item file mapper.
 * The `ListItemAllFields` object, its `FieldValues` and its `ParentList.BaseType` must all be
 * loaded before the call. Unlike the file mappers, it passes the folder `Id` through
 * `RemoveTrailingSlashFromUrl` and sets no `DownloadUrl`. Platform metadata, the parent reference,
 * the resource URL and the item path are filled after the loop from the collected values.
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
    public  class FolderFromOneDriveFolder: SharePointCommonMapperBase<Folder, CloudFolder>, IMapper<Folder, CloudFolder>
    {
        public FolderFromOneDriveFolder(PlatformType platformType, PlatformResourceType platformResourceType)
            : base(platformType, platformResourceType)
        {

        }
        public override CloudFolder MapFrom(Folder input, Func<CloudFolder> creator)
        {
            var folder = new CloudFolder();
            // Fields come from the folder's list item rather than the `Folder` object itself, and
            // null values are skipped so their properties keep defaults.
            foreach (var property in input.ListItemAllFields.FieldValues)
            {
                if (property.Value != null)
                {
                    switch (property.Key)
                    {
                        case "FileLeafRef":
                            // As with files, a document library names the folder by its leaf name,
                            // and any other list type uses `Title`.
                            if (input.ListItemAllFields.ParentList.BaseType != BaseType.DocumentLibrary) break;
                            string file_name = property.Value.ToString();
                            folder.Filename = property.Value.ToString();
                            break;
                        case "Title":
                            if (input.ListItemAllFields.ParentList.BaseType == BaseType.DocumentLibrary) break;
                            folder.Filename = property.Value.ToString();
                            break;
                        case "File_x0020_Size":
                            // An empty size string gives 0. Non-numeric text throws from
                            // `Convert.ToInt64`.
                            if (!string.IsNullOrEmpty(property.Value.ToString()))
                            {
                                folder.Size = Convert.ToInt64(property.Value);
                            }
                            else
                            {
                                folder.Size = 0;
                            }
                            break;
                        case "FileRef":
                            {
                                // The server-relative URL passes through
                                // `RemoveTrailingSlashFromUrl` before it becomes the `Id`.
                                folder.Id = property.Value.ToString().RemoveTrailingSlashFromUrl();
                                break; 
                            }
                        case "FileDirRef":
                            {
                                // `FileDirRef` is the containing folder's server-relative URL. If
                                // it is absent, `ParentId` stays null and the item path below is
                                // built from null.
                                folder.ParentId = property.Value.ToString();
                                break;
                            }
                        case "Created":
                            {
                                folder.Created = Convert.ToDateTime(property.Value); break;
                            }
                        case "Modified":
                            {
                                folder.LastModified = Convert.ToDateTime(property.Value); break;
                            }
                        case "Author":
                            {
                                // A user value of another type than `FieldUserValue` throws an
                                // `InvalidCastException` on this cast.
                                folder.CreatedBy = property.Value != null ? ((FieldUserValue)property.Value).Email : string.Empty; break;
                            }
                        case "Editor":
                            {
                                folder.ModifiedBy = property.Value != null ? ((FieldUserValue)property.Value).Email : string.Empty; break;
                            }
                        default:
                            // Unmatched fields are kept by internal name in the folder's property
                            // bag.
                            folder.AddProperty(property.Key, property.Value);
                            break;
                    }
                }
            }

            folder.AsOf = DateTime.UtcNow;
            folder.Platform = _platformType;
            folder.ResourceType = _platformResourceType;
            folder.ParentReference = folder.GetParentReference();
            folder.ResourceUrl = folder.GetResourceUrl();
            // `GetItemHierarchy` takes `ParentId`, so it has to run after the loop has filled that
            // value.
            folder.AddProperty(PlatformProperties.ItemPath, folder.GetItemHierarchy(folder.ParentId));

            return folder;
        }
    }
}
