/*
 * Parses a single Drive JSON resource and dispatches it to the comment, user, folder or file
 * mapper, each created once in the constructor. The checks run in a fixed order and the first
 * match wins, so each payload reaches exactly one mapper.
 */
using System.Collections.Generic;
using System.Web.Script.Serialization;
using Brabefen.Cloud.Core.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces.Models;
using Brabefen.Cloud.Core.Server.Models;
using Brabefen.Cloud.Core.Server.Models.Mappers;
using Brabefen.Cloud.Core.Server.Storage;
using Brabefen.Cloud.Core.Server.Utilities;

namespace Brabefen.Cloud.Core.Server.Platform.Google.Mappers
{
    public class ILocationFromGoogleDriveJson : MapperBase<JsonString, ILocation>, IFromJson<ILocation>
    {
        #region Members
        private IMapper<Dictionary<string, object>, CloudFile> _fileMapper;
        private IMapper<Dictionary<string, object>, CloudFolder> _folderMapper;
        private IMapper<Dictionary<string, object>, CloudComment> _commentMapper;
        private IMapper<Dictionary<string, object>, CloudUser> _userMapper;

        #endregion
        #region Constructors
        public ILocationFromGoogleDriveJson(ICoreServiceFactory factory)
           : base(factory)
        {
            _fileMapper = new FileFromGoogleDriveContents(factory);
            _folderMapper = new FolderFromGoogleDriveContents(factory);
            _commentMapper = new CommentFromGoogleDriveContents(factory);
            _userMapper = new UserFromGoogleDriveContents(factory);
        }
        #endregion
        #region Methods
        public override ILocation MapFrom(JsonString input)
        {
            var serializer = new JavaScriptSerializer();
            var data = serializer.Deserialize<Dictionary<string, object>>(input.ToString());
            // Comments are recognised by kind. Anything else with a user key goes to the user
            // mapper before mimeType is read, so those payloads need no mimeType.
            if (data.ContainsKey("kind") && data["kind"].ToString().Equals("drive#comment"))
            {
                  return _commentMapper.MapFrom(data);
            }
            else if(data.ContainsKey("user")){
                return _userMapper.MapFrom(data);
            }
            else if(data["mimeType"].ToString().Contains("folder")) {
                // Any mimeType containing the substring folder counts as a folder. Every remaining
                // payload is treated as a file and must carry mimeType.
                return _folderMapper.MapFrom(data);
            }
            return _fileMapper.MapFrom(data);
        }
        #endregion
    }
}
