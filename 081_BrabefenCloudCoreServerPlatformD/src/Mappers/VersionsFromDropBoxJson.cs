/*
 * Turns a Dropbox revision listing, a JSON object with an entries array, into CloudFileVersion
 * items. Each entry's display path supplies the Id, download path, parent, name and extension,
 * split as in the file mapper, and rev becomes Version. An object without entries, or whose
 * entries value is not an array, yields an empty list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Web.Script.Serialization;

using Brabefen.Cloud.Core.Interfaces;
using Brabefen.Cloud.Core.Interfaces.Constants;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Models;
using Brabefen.Cloud.Core.Server.Storage;

namespace Brabefen.Cloud.Core.Server.Platform.DropBox.Mappers
{
    public class VersionsFromDropBoxJson : IMapper<JsonString, List<CloudFileVersion>>
    {
        const string PATH = "path_display";
        const  string SIZE = "size";
        const string REVISION = "rev";
        /// <summary>
        /// client_modified supplies both Created and LastModified for each version.
        /// </summary>
        const string CREATED = "client_modified";
        public List<CloudFileVersion> MapFrom(JsonString input)
        {
            List<CloudFileVersion> retval = new List<CloudFileVersion>();
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            var sr = serializer.Deserialize<Dictionary<string, object>>(input.ToString());
            ArrayList entries = null;
            if (sr.ContainsKey("entries"))
            {
                entries = sr["entries"] as ArrayList;
            }
            foreach (var load in entries ?? new ArrayList())
            {
                // Every entry must carry path_display, size, client_modified and rev, or the
                // dictionary indexer throws KeyNotFoundException.
                string path = ((Dictionary<string, object>)load)[PATH].ToString();
                var parent = string.Empty;
                var name = string.Empty;
                var extension = string.Empty;
                // Example: "/a/b.v2.txt" gives the parent "/a", the name "b.v2.txt" and the
                // extension "txt", because only the last dot counts.
                if (path.LastIndexOf('/') > 0)
                {
                    parent = path.Substring(0, path.LastIndexOf('/'));
                }
                if (path.LastIndexOf('/') >= 0)
                {
                    name = path.Substring(path.LastIndexOf('/') + 1);
                }
                if (path.LastIndexOf('.') > path.LastIndexOf('/'))
                {
                    extension = path.Substring(path.LastIndexOf('.') + 1);
                }
                // Unlike FileFromDropBoxContents, size and date get no null check here. Convert
                // turns a null size into 0 and a null date into DateTime.MinValue.
                retval.Add(new CloudFileVersion()
                {
                    Id = path,
                    DownloadUrl = path,
                    Filename = name,
                    Extension = extension,
                    IsContainer = false,
                    Size = Convert.ToInt64(((Dictionary<string, object>) load)[SIZE]),
                    Created = Convert.ToDateTime(((Dictionary<string, object>) load)[CREATED]),
                    LastModified = Convert.ToDateTime(((Dictionary<string, object>) load)[CREATED]),
                    ParentId = parent,
                    ResourceType = PlatformResourceType.DropBoxFileVerion,
                    Platform = PlatformType.DropBox,
                    Version = Convert.ToString(((Dictionary<string, object>)load)[REVISION])
                });

            }

            return retval;
        }

        public List<CloudFileVersion> MapFrom(JsonString input, Func<List<CloudFileVersion>> creator)
        {
            throw new NotImplementedException();
        }
    }
}
