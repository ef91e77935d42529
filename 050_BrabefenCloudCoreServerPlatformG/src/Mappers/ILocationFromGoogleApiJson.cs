/*
 * Parses a JSON response and, when it is a directory user resource, maps it to a CloudUser through
 * UserFromGoogleApiJson. Any other payload yields an empty CloudUser instead of null.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using Brabefen.Cloud.Core.Interfaces.Constants;
using Brabefen.Cloud.Core.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces.Models;
using Brabefen.Cloud.Core.Server.Models;
using Brabefen.Cloud.Core.Server.Models.Mappers;
using Brabefen.Cloud.Core.Server.Storage;
using Brabefen.Cloud.Core.Server.Utilities;

namespace Brabefen.Cloud.Core.Server.Platform.Google.Mappers
{
    public class ILocationFromGoogleApiJson : MapperBase<JsonString, ILocation>, IFromJson<ILocation>
    {
        #region Members 

        private IMapper<Dictionary<string, object>, CloudUser> _userMapper;

        #endregion

        #region Constructors 
        public ILocationFromGoogleApiJson(ICoreServiceFactory factory)
            : base(factory)
        {
            // The user mapper is created once per instance and reused on every call.
            _userMapper = new UserFromGoogleApiJson(factory);
        }
        #endregion

        #region Methods 

        public override ILocation MapFrom(JsonString input)
        {
            var serializer = new JavaScriptSerializer();
            var data = serializer.Deserialize<Dictionary<string, object>>(input.ToString());
            var user = new CloudUser();
            // The kind test is exact and case-sensitive. A response without kind, or with another
            // kind, falls through and returns the blank user created above.
            if (data.ContainsKey("kind") && data["kind"].ToString().Equals("admin#directory#user"))
            {
                user = _userMapper.MapFrom(data);
            }

            return user;
        }
        #endregion
    }
}
