/*
 * Turns one deserialized Dropbox metadata dictionary into a CloudFolder. The display path is split
 * into parent and name the same way the file mapper splits it. When the dictionary carries an
 * entries list, Size holds its item count; otherwise Size is 0. Ancestor paths come from
 * GetParentReference.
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
    public class FolderFromDropBoxContents : IMapper<Dictionary<string, object>, CloudFolder>
    {
        /// <summary>
        /// MapFrom reads only position 4, path_display. The position, not the name, picks the key.
        /// </summary>
        private List<string> _fields = new List<string>()
        {
            "name",
            ".tag",
            "size",
            "path_lower",
            "path_display",
            "server-modified",
            "id"
        };

        public CloudFolder MapFrom(Dictionary<string, object> input)
        {
            try
            {
                CloudFolder item = null;
                if (input == null)
                {
                    item = new CloudFolder();
                }
                else
                {
                    // path_display is required; without it the indexer throws
                    // KeyNotFoundException.
                    String path = input[_fields[4]].ToString();
                    string parent = string.Empty, filename = string.Empty, count = "0";
                    // Example: "/Photos/2020" gives the parent "/Photos" and the name "2020".
                    // "/Photos" has its slash at 0, so its parent is empty.
                    if (path.LastIndexOf('/') > 0)
                    {
                        parent = path.Substring(0, path.LastIndexOf('/'));
                    }
                    if (path.LastIndexOf('/') >= 0)
                    {
                        filename = path.Substring(path.LastIndexOf('/') + 1);
                    }
                    // The entries value must be an ICollection, such as the ArrayList
                    // JavaScriptSerializer builds for a JSON array. Its Count becomes the count
                    // string, which Convert.ToInt64 then turns into Size.
                    if (input.ContainsKey("entries"))
                    {
                        count = ((System.Collections.ICollection)input["entries"]).Count.ToString();
                    }
                    item = new CloudFolder()
                    {
                        Id = path,
                        Filename = filename,
                        IsContainer = true,
                        Size = Convert.ToInt64(count),
                        ParentId = parent,
                        ResourceType = PlatformResourceType.DropBoxFolder,
                        Platform = PlatformType.DropBox,
                        IsDeleted = false
                    };
                    item.ParentReference = item.GetParentReference();
                    // Unlike the file mapper, ResourceUrl is built from the folder's own Id, so it
                    // points at the folder itself rather than at its parent.
                    item.ResourceUrl = string.Format("https://www.dropbox.com/home/{0}", item.Id.TrimStart('/'));
                }
                return item;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public CloudFolder MapFrom(Dictionary<string, object> input, Func<CloudFolder> creator)
        {
            throw new NotImplementedException();
        }
    }
}
