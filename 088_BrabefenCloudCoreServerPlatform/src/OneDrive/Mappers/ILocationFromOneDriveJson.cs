/*
 * Reads a OneDrive JSON reply into an `ILocation`. It deserializes the text to a loose dictionary
 * and, only when a "quota" member is present, hands the whole dictionary to
 * `UserFromOneDriveContents`. Any other reply yields null, and the creator overload is not
 * supported.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using Brabefen.Cloud.Core.Interfaces;
using Brabefen.Cloud.Core.Interfaces.Constants;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Models;
using Brabefen.Cloud.Core.Server.Models.Mappers;
using Brabefen.Cloud.Core.Server.Storage;
using Brabefen.Cloud.Platform.Contracts;
using OneDriveSDK;

namespace Brabefen.Cloud.Core.Server.Platform.OneDrive.Mappers
{
    public class ILocationFromOneDriveJson : IFromJson<ILocation>
    {
        private IMapper<Dictionary<string, object>, CloudUser> _userMapper;

        public ILocationFromOneDriveJson()
        {
            _userMapper = new UserFromOneDriveContents();
        }

        public ILocation MapFrom(JsonString input)
        {
            ILocation location = null;
            JavaScriptSerializer deserializer = new JavaScriptSerializer();

            // `JavaScriptSerializer` turns the JSON object into nested dictionaries, which is the
            // shape the user mapper expects.
            Dictionary<string, object> response = deserializer.Deserialize<Dictionary<string, object>>(input.ToString());

            // Only a reply that has "quota" is treated as a user drive. Without it the method
            // returns null rather than throwing.
            if (response.ContainsKey("quota"))
            {
                location = _userMapper.MapFrom(response);
            }
            
            return location;
            
        }

        public ILocation MapFrom(JsonString input, Func<ILocation> creator)
        {
            throw new NotSupportedException();
        }
    }
}
