/*
 * Parses a JSON listing into a list of locations. When the input is an object, its items come from
 * the first key present among entries, matches and members. When the input is a top-level array,
 * that array is the item list. Each item then goes through ConvertDropBoxItem, which chooses the
 * member, folder or file mapper by the keys the item carries. The mapper instances are created
 * once per instance and reused.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Web.Script.Serialization;

using Brabefen.Cloud.Core.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Models;
using Brabefen.Cloud.Core.Server.Storage;

namespace Brabefen.Cloud.Core.Server.Platform.DropBox.Mappers
{
    public class ILocationsFromDropBoxJson : IMapper<JsonString, List<ILocation>>
    {
        private FolderFromDropBoxContents _folderMapper;
        private FileFromDropBoxContents _fileMapper;
        private MemberFromDropboxContents _memberMapper;

        public ILocationsFromDropBoxJson()
        {
            _folderMapper = new FolderFromDropBoxContents();
            _fileMapper = new FileFromDropBoxContents();
            _memberMapper = new MemberFromDropboxContents();
        }

        public List<ILocation> MapFrom(JsonString input)
        {
            List<ILocation> retval = new List<ILocation>();
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            // The first non-space character decides the branch: "{" means a wrapper object, and
            // anything else is read as a JSON array.
            if (input.ToString().Trim().StartsWith("{"))
            {
                var sr = serializer.Deserialize<Dictionary<string, object>>(input.ToString());
                ArrayList entries = null;
                if (sr.ContainsKey("entries"))
                {
                    // The as cast yields null if the value is not an array. The loop's empty-list
                    // fallback then adds nothing, which is also what happens when the object has
                    // none of the three keys.
                    entries = sr["entries"] as ArrayList;
                }
                else if (sr.ContainsKey("matches"))
                {
                    entries = sr["matches"] as ArrayList;
                }
                else if (sr.ContainsKey("members"))
                {
                    entries = sr["members"] as ArrayList;
                }
                foreach (var dct in entries ?? new ArrayList())
                {
                    retval.Add(ConvertDropBoxItem((Dictionary<string, object>)dct));
                }
            }
            else
            {
                // Deserializing to object turns a JSON array into object[]. Each element must be a
                // JSON object so that the cast to a dictionary succeeds.
                object[] objects = (object[])serializer.Deserialize(input.ToString(), typeof(object));
                foreach (var load in objects)
                {
                    retval.Add(ConvertDropBoxItem((Dictionary<string, object>)load));
                }
            }
            return retval;
        }

        public List<ILocation> MapFrom(JsonString input, Func<List<ILocation>> creator)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Checks run in order: profile marks a team member, then .tag is tested, then nested
        /// metadata. Anything else falls back to the file mapper, which needs path_display.
        /// </summary>
        private ILocation ConvertDropBoxItem(Dictionary<string, object> item)
        {
            ILocation retval = null;
            if (item.ContainsKey("profile"))
            {
                retval = _memberMapper.MapFrom(item);
            }
            else if (item.ContainsKey(".tag"))
            {
                // Any tag other than "folder" goes to the file mapper.
                if (item[".tag"].ToString() == "folder")
                {
                    retval = _folderMapper.MapFrom(item);
                }
                else
                {
                    retval = _fileMapper.MapFrom(item);
                }
            }
            else if (item.ContainsKey("metadata"))
            {
                Dictionary<string, object> detail = (Dictionary<string, object>)item["metadata"];
                // Unlike the single-item mapper, the nested metadata here must carry .tag, or the
                // indexer throws KeyNotFoundException. Tags other than "folder" become files.
                if (detail[".tag"].ToString() == "folder")
                {
                    retval = _folderMapper.MapFrom(detail);
                }
                else
                {
                    retval = _fileMapper.MapFrom(detail);
                }
            }
            else
            {
                retval = _fileMapper.MapFrom(item);
            }
            return retval;
        }
    }
}
