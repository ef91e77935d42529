using System.Collections.Generic;
using System.Web.Script.Serialization;
using Box.V2.Models;
using Brabefen.Cloud.Core.Server.Models;
using Brabefen.Cloud.Core.Server.Models.Mappers;
using Newtonsoft.Json;

namespace Brabefen.Cloud.Core.Server.Platform.Box.Mappers
{
    /// <summary>Maps a Box file or folder read as a dictionary (JavaScriptSerializer) through the Box entity mappers.</summary>
    internal class FileFromBoxJson : MapperBase2<Dictionary<string, object>, CloudFile>
    {
        private readonly FileFromBoxEntity _mapper = new FileFromBoxEntity();

        public override CloudFile MapFrom(Dictionary<string, object> input) => _mapper.MapFrom(ToBoxItem(input));

        internal static BoxItem ToBoxItem(Dictionary<string, object> input)
            => JsonConvert.DeserializeObject<BoxItem>(new JavaScriptSerializer().Serialize(input));
    }

    internal class FolderFromBoxJson : MapperBase2<Dictionary<string, object>, CloudFolder>
    {
        private readonly FolderFromBoxEntity _mapper = new FolderFromBoxEntity();

        public override CloudFolder MapFrom(Dictionary<string, object> input) => _mapper.MapFrom(FileFromBoxJson.ToBoxItem(input));
    }
}
