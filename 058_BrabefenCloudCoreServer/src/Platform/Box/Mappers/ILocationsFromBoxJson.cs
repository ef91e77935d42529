/*
 * Maps a Box folder-listing JSON response into a list of locations. Each element of "entries" goes
 * to a folder mapper or a file mapper according to its "type" field. Both mappers are created once
 * in the constructor and reused for every item.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using Brabefen.Cloud.Core.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Models;
using Brabefen.Cloud.Core.Server.Models.Mappers;
using Brabefen.Cloud.Core.Server.Storage;

namespace Brabefen.Cloud.Core.Server.Platform.Box.Mappers
{
    internal class ILocationsFromBoxJson : MapperBase2<JsonString, List<ILocation>>, IFromJson<List<ILocation>>
    {
        private IMapper<Dictionary<string, object>, CloudFolder> _folderMapper;
        private IMapper<Dictionary<string, object>, CloudFile> _fileMapper;

        #region Public Methods

        public ILocationsFromBoxJson()
        {
            _folderMapper = new FolderFromBoxJson();
            _fileMapper = new FileFromBoxJson();
        }

        public override List<ILocation> MapFrom(JsonString input)
        {
            // Starts empty, so a response without an "entries" array yields an empty list rather
            // than null.
            List<ILocation> fileModels = new List<ILocation>();
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            Dictionary<string, object> data = serializer.Deserialize<Dictionary<string, object>>(input.ToString());
            ArrayList items = null;
            if (data.ContainsKey(Constants.ENTRIES)) items = data[Constants.ENTRIES] as ArrayList;
            if (items != null)
            {
                foreach(Dictionary<string, object> item in items)
                {
                    fileModels.Add(ConvertBoxItem(item));
                }
            }

            return fileModels;
        }

        #endregion

        #region Private Methods

        private ILocation ConvertBoxItem(Dictionary<string, object> item)
        {
            ILocation cLocation;
            // Only the exact value "folder" selects the folder mapper, and every other type goes
            // to the file mapper. Convert.ToString turns a null value into an empty string, but a
            // missing "type" key throws KeyNotFoundException.
            if (Convert.ToString(item[Constants.TYPE]) == "folder")
            {
                cLocation = _folderMapper.MapFrom(item);
            }
            else
            {
                cLocation = _fileMapper.MapFrom(item);
            }

            return cLocation;
        }

        #endregion
    }
}
