/*
 * Parses a JsonString's text into a string-keyed dictionary for the dictionary-based mappers. It
 * uses a fresh serializer on each call.
 */
using System.Collections.Generic;
using System.Web.Script.Serialization;
using Brabefen.Cloud.Core.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Utilities;
using Brabefen.Cloud.Core.Server.Storage;

namespace Brabefen.Cloud.Core.Server.Platform.Google.Mappers
{
    public class DictionaryFromGoogleApiJson : MapperBase<JsonString, Dictionary<string, object>>
    {
        #region Constructors 
        public DictionaryFromGoogleApiJson(ICoreServiceFactory factory)
            : base(factory)
        {
        }
        #endregion
        #region Methods 

        public override Dictionary<string, object> MapFrom(JsonString input)
        { 
            var serializer = new JavaScriptSerializer();
            // JavaScriptSerializer returns nested JSON objects as Dictionary<string, object> and
            // arrays as ArrayList, which is why the other mappers cast to exactly those types.
            return serializer.Deserialize<Dictionary<string,object>>(input.ToString());
        }
        #endregion
    }
}
