using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using Brabefen.Cloud.Core.Interfaces;
using Brabefen.Cloud.Core.Server.Models.Mappers;
using Brabefen.Cloud.Core.Server.Storage;
using Brabefen.Cloud.Platform.Box.Contracts;
using Newtonsoft.Json.Linq;

namespace Brabefen.Cloud.Core.Server.Platform.Box.Mappers
{
    /// <summary>Maps a Box events answer (chunk_size, next_stream_position, entries) to a StreamResult; events of types
    /// UserEventType doesn't name are left out.</summary>
    internal class StreamResultFromBoxJson : MapperBase2<JsonString, StreamResult>
    {
        private static readonly JavaScriptSerializer Serializer = new JavaScriptSerializer();
        private readonly FileFromBoxJson _fileMapper = new FileFromBoxJson();
        private readonly FolderFromBoxJson _folderMapper = new FolderFromBoxJson();

        public override StreamResult MapFrom(JsonString input)
        {
            var data = JObject.Parse(input.ToString());
            var events = new List<UserEvent>();
            foreach (var entry in (JArray)data["entries"] ?? new JArray())
            {
                if (!Enum.TryParse((string)entry["event_type"], out UserEventType type))
                    continue;
                var source = entry["source"] as JObject;
                ILocation location = null;
                if (source != null && (string)source[Constants.TYPE] == "folder")
                    location = _folderMapper.MapFrom(Serializer.Deserialize<Dictionary<string, object>>(source.ToString()));
                else if (source != null && (string)source[Constants.TYPE] == "file")
                    location = _fileMapper.MapFrom(Serializer.Deserialize<Dictionary<string, object>>(source.ToString()));
                events.Add(new UserEvent
                {
                    EventID = (string)entry["event_id"], CreatedBy = (string)entry["created_by"]?[Constants.LOGIN], EventType = type,
                    SessionID = (string)entry["session_id"], Source = location,
                });
            }
            return new StreamResult((int?)data["chunk_size"] ?? events.Count, (string)data["next_stream_position"], events);
        }
    }
}
