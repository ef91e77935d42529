/*
 * Parses a JSON string into a dictionary with JavaScriptSerializer and hands it to
 * FileFromDropBoxContents, so one JSON object becomes one CloudFile.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

using Brabefen.Cloud.Core.Interfaces;
using Brabefen.Cloud.Core.Interfaces.Constants;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Models;
using Brabefen.Cloud.Core.Server.Storage;

namespace Brabefen.Cloud.Core.Server.Platform.DropBox.Mappers
{
    public class FileFromDropBoxJson : IMapper<JsonString, CloudFile>
    {
        private FileFromDropBoxContents _fileMapper;

        public FileFromDropBoxJson()
        {
            _fileMapper = new FileFromDropBoxContents();
        }

        /// <summary>
        /// The text is deserialized as a single JSON object. Null handling and missing-key
        /// behaviour are those of FileFromDropBoxContents.
        /// </summary>
        public CloudFile MapFrom(JsonString input)
        {
            var serializer = new JavaScriptSerializer();
            Dictionary<string, object> item = serializer.Deserialize<Dictionary<string, object>>(input.ToString());
            return _fileMapper.MapFrom(item);
        }

        public CloudFile MapFrom(JsonString input, Func<CloudFile> creator)
        {
            throw new NotImplementedException();
        }
    }
}
