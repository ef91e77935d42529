/*
 * Turns one deserialized Dropbox metadata dictionary into a CloudFile. The display path supplies
 * the Id, the download path, the parent folder, the file name and the extension. Size and the two
 * timestamps are read with null fallbacks. Ancestor paths are filled from GetParentReference after
 * the object is built.
 */
using System;
using System.Collections.Generic;

using Brabefen.Cloud.Core.Interfaces;
using Brabefen.Cloud.Core.Interfaces.Constants;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Models;
using Brabefen.Cloud.Core.Server.Storage;

namespace Brabefen.Cloud.Core.Server.Platform.DropBox.Mappers
{
    public class FileFromDropBoxContents : IMapper<Dictionary<string, object>, CloudFile>
    {
        /// <summary>
        /// Keys are read by position: 2 is size, 4 is path_display, 5 is client_modified and 6 is
        /// server_modified. Reordering this list changes which key each read uses.
        /// </summary>
        private List<string> _fields = new List<string>()
        {
            "name",
            ".tag",
            "size",
            "path_lower",
            "path_display",
            "client_modified",
            "server_modified",
            "id"
        };

        public CloudFile MapFrom(Dictionary<string, object> input)
        {
            CloudFile item = null;
            // A null dictionary yields an empty CloudFile instead of an exception.
            if (input == null)
            {
                item = new CloudFile();
            }
            else
            {
                // path_display must be present, or the indexer throws KeyNotFoundException.
                String path = input[_fields[4]].ToString();
                String parent = String.Empty, filename = String.Empty, extension = String.Empty;
                // Example: "/Docs/a.txt" has its last slash at 5, so the parent is "/Docs" and the
                // filename is "a.txt". A root file such as "/a.txt" has its slash at 0, so its
                // parent stays empty.
                if (path.LastIndexOf('/') > 0)
                {
                    parent = path.Substring(0, path.LastIndexOf('/'));
                }
                if (path.LastIndexOf('/') >= 0)
                {
                    filename = path.Substring(path.LastIndexOf('/') + 1);
                }
                // The last dot must come after the last slash, so a dot that appears only in a
                // folder name, as in "/v1.2/readme", gives no extension.
                if (path.LastIndexOf('.') > path.LastIndexOf('/'))
                {
                    extension = path.Substring(path.LastIndexOf('.') + 1);
                }
                // A null size becomes 0 and null dates stay null. Created takes client_modified
                // and LastModified takes server_modified.
                item = new CloudFile()
                {
                    Id = path,
                    DownloadUrl = path,
                    Filename = filename,
                    Extension = extension,
                    IsContainer = false,
                    Size = input[_fields[2]] != null ? Convert.ToInt64(input[_fields[2]]) : 0,
                    Created = input[_fields[5]] == null ? (DateTime?)null : Convert.ToDateTime(input[_fields[5]]),
                    LastModified = input[_fields[6]] == null ? (DateTime?)null : Convert.ToDateTime(input[_fields[6]])
                };
                item.ParentId = parent;
                item.ResourceType = PlatformResourceType.DropBoxFile;
                item.Platform = PlatformType.DropBox;
                item.ParentReference = item.GetParentReference();
                // ResourceUrl points at the parent folder's page with the leading slash removed.
                // For a file at the root, the path part is empty.
                item.ResourceUrl = string.Format("https://www.dropbox.com/home/{0}", item.ParentId.TrimStart('/'));
            }
            return item;
        }

        public CloudFile MapFrom(Dictionary<string, object> input, Func<CloudFile> creator)
        {
            throw new NotImplementedException();
        }
    }
}
