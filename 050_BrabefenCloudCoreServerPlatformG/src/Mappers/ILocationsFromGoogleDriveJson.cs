/*
 * Turns a Google API JSON response into a list of locations, choosing an item mapper from the
 * response's "kind" value. The constructor builds six item mappers once and reuses them for every
 * call. A directory user list reads its "users" array. Comment, revision and parent lists, and
 * every other kind, read the "items" array. In the default case each item is sent to the folder or
 * file mapper by its mime type. ParseGoogleDriveRootId separately pulls the root folder id from an
 * about response through the small DriveAbout holder.
 */
using System.Collections;
using System.Collections.Generic;
using Brabefen.Cloud.Core.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Models;
using Brabefen.Cloud.Core.Server.Models.Mappers;
using Brabefen.Cloud.Core.Server.Storage;
using Brabefen.Cloud.Core.Server.Utilities;
using Brabefen.Cloud.Core.Server.Interfaces.Core;
using System.Web.Script.Serialization;
using System.Linq;

namespace Brabefen.Cloud.Core.Server.Platform.Google.Mappers
{
    public class ILocationsFromGoogleDriveJson : MapperBase<JsonString, List<ILocation>>, IFromJson<List<ILocation>>
    {
        IMapper<Dictionary<string, object>, CloudFile> _fileMapper;
        IMapper<Dictionary<string, object>, CloudFolder> _folderMapper;
        IMapper<Dictionary<string, object>, CloudComment> _commentMapper;
        IMapper<Dictionary<string, object>, CloudFileVersion> _versionMapper;
        IMapper<Dictionary<string, object>, CloudUser> _userMapper;
        /// <summary>
        /// Parent entries become folder models that carry only an id, not full folders.
        /// </summary>
        IMapper<Dictionary<string, object>, CloudFolder> _parentMapper;

        public ILocationsFromGoogleDriveJson(ICoreServiceFactory factory) : base(factory)
        {
            _fileMapper = new FileFromGoogleDriveContents(factory);
            _folderMapper = new FolderFromGoogleDriveContents(factory);
            _commentMapper = new CommentFromGoogleDriveContents(factory);
            _versionMapper = new FileVersionFromGoogleDriveContents(factory);
            _userMapper = new UserFromGoogleApiJson(factory);
            _parentMapper = new ParentFromGoogleDriveContents(factory);
        }

        /// <summary>
        /// Only rootFolderId is bound from the JSON, so a response without that key returns null.
        /// </summary>
        public string ParseGoogleDriveRootId(string input)
        {
            JavaScriptSerializer javaScriptSerializer = new JavaScriptSerializer();

            var data = javaScriptSerializer.Deserialize<DriveAbout>(input);

            return data.rootFolderId;
        }

        public override List<ILocation> MapFrom(JsonString input)
        {
            List<ILocation> cloudFiles = new List<ILocation>();

            JavaScriptSerializer javaScriptSerializer = new JavaScriptSerializer();

            var data = javaScriptSerializer.Deserialize<Dictionary<string, object>>(input.ToString());

            // Starts as an empty list, so a response with no "items" key gives an empty result in
            // the item-based branches.
            ArrayList contents = new ArrayList();

            if (data.ContainsKey("items"))
            {
                contents = data["items"] as ArrayList;
            }

            // The user branch ignores "items" and reads "users" instead. A user list without
            // "users" returns an empty list.
            if (data.ContainsKey("kind") && data["kind"].ToString().Equals("admin#directory#users"))
            {
                if (data.ContainsKey("users"))
                {
                    contents = data["users"] as ArrayList;

                    // Each entry must deserialize as a dictionary, because the foreach casts every
                    // element to that type.
                    foreach (Dictionary<string, object> googleDriveItem in contents)
                    {
                        cloudFiles.Add((ILocation)_userMapper.MapFrom(googleDriveItem));
                    }
                }
            }
            else if (data.ContainsKey("kind") && data["kind"].ToString().Equals("drive#commentList"))
            {
                // Comment, revision and parent lists all read from the "items" array set above.
                foreach (Dictionary<string, object> googleDriveItem in contents)
                {
                    cloudFiles.Add((ILocation)_commentMapper.MapFrom(googleDriveItem));
                }
            }
            else if (data.ContainsKey("kind") && data["kind"].ToString().Equals("drive#revisionList"))
            {
                foreach (Dictionary<string, object> googleDriveItem in contents)
                {
                    cloudFiles.Add((ILocation)_versionMapper.MapFrom(googleDriveItem));
                }
            }
            else if (data.ContainsKey("kind") && data["kind"].ToString().Equals("drive#parentList"))
            {
                foreach (Dictionary<string, object> googleDriveItem in contents)
                {
                    cloudFiles.Add((ILocation)_parentMapper.MapFrom(googleDriveItem));
                }
            }
            else
            {
                // Any kind other than the four checked, or a response with no kind at all, is
                // treated as a file listing.
                foreach (Dictionary<string, object> googleDriveItem in contents)
                {
                    cloudFiles.Add(MapToILocation(googleDriveItem));
                }
            }

            return cloudFiles;
        }

        /// <summary>
        /// A mimeType containing "folder", such as "application/vnd.google-apps.folder", goes to
        /// the folder mapper and anything else to the file mapper. An item without a mimeType key
        /// throws.
        /// </summary>
        private ILocation MapToILocation(Dictionary<string, object> googleDriveItem)
        {
            if (googleDriveItem["mimeType"].ToString().Contains("folder"))
            {
                return _folderMapper.MapFrom(googleDriveItem);
            }

            return _fileMapper.MapFrom(googleDriveItem);
        }
    }

    /// <summary>
    /// Binding target for ParseGoogleDriveRootId. The lowercase property name has to match the JSON
    /// key exactly.
    /// </summary>
    class DriveAbout
    {
        public string rootFolderId { get; set; }
    }
}
