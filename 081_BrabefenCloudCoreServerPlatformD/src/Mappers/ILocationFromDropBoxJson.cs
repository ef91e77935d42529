/*
 * Parses one JSON object and picks a mapper from the keys it carries. account_id gives a user,
 * .tag gives a folder or a file, a nested metadata object is mapped by its own tag, a bare name
 * gives a file, and allocation gives quota figures. The order of the checks decides the result
 * when several keys are present, and an object matching none of them yields null. The four mappers
 * are created once per instance and reused on every call.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

using Brabefen.Cloud.Core.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Storage;

namespace Brabefen.Cloud.Core.Server.Platform.DropBox.Mappers
{
    public class ILocationFromDropBoxJson : IMapper<JsonString, ILocation>
    {
        private FileFromDropBoxContents _fileMapper;
        private FolderFromDropBoxContents _folderMapper;

        private QuotaFromDropBoxContents _quotaMapper;

        private UserFromDropBoxContents _userMapper;

        public ILocationFromDropBoxJson()
        {
            _fileMapper = new FileFromDropBoxContents();
            _folderMapper = new FolderFromDropBoxContents();
            _quotaMapper = new QuotaFromDropBoxContents();
            _userMapper = new UserFromDropBoxContents();
        }

        public ILocation MapFrom(JsonString input)
        {
            ILocation ret = null;
            var serializer = new JavaScriptSerializer();
            Dictionary<string, object> item = serializer.Deserialize<Dictionary<string, object>>(input.ToString());

            // account_id is tested first, so an account object is treated as a user even if it has
            // other recognised keys.
            if (item.ContainsKey("account_id"))
            {
                ret = _userMapper.MapFrom(item);
            }
            else if (item.ContainsKey(".tag"))
            {
                if (item[".tag"].ToString() == "folder")
                {
                    ret = _folderMapper.MapFrom(item);
                }
                else 
                {
                    // Any .tag value other than "folder" is mapped as a file.
                    ret = _fileMapper.MapFrom(item);
                }
            }
            else if (item.ContainsKey("metadata"))
            {
                // Inside metadata the default flips. Only an explicit "file" tag gives a file,
                // while a missing tag or any other value gives a folder.
                Dictionary<string, object> dictFolder = (Dictionary<string, object>)item["metadata"];
                if (dictFolder.ContainsKey(".tag") && dictFolder[".tag"].ToString() == "file")
                    ret = _fileMapper.MapFrom(dictFolder);
                else
                    ret = _folderMapper.MapFrom(dictFolder);
            }
            else if (item.ContainsKey("name"))
            {
                // An object with a name but no .tag is mapped as a file, so it still needs
                // path_display.
                ret = _fileMapper.MapFrom(item);
            }
            else if (item.ContainsKey("allocation"))
            {
                // Quota objects are recognised last, by allocation, and come back as a CloudUser
                // that holds only allocation figures.
                ret = _quotaMapper.MapFrom(item);
            }

            return ret;
        }

        public ILocation MapFrom(JsonString input, Func<ILocation> creator)
        {
            throw new NotImplementedException();
        }
    }
}
