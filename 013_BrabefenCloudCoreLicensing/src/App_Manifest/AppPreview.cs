/*
 * Serializable preview item for an app: a named URL with a preview type. Json.NET writes the type
 * as its enum name instead of a number.
 */
using Brabefen.Cloud.Core.Licensing.Interfaces.App_Manifest;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Runtime.Serialization;

namespace Brabefen.Cloud.Core.Licensing.App_Manifest
{
    [DataContract]
    public class AppPreview : IAppPreview
    {
        private string _name;
        private PreviewType _type;
        private string _url;

        public AppPreview()
        {
            Reset();
        }

        [DataMember]
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        [DataMember]
        [JsonConverter(typeof(StringEnumConverter))]
        public PreviewType Type
        {
            get { return _type; }
            set { _type = value; }
        }

        [DataMember]
        public string Url
        {
            get { return _url; }
            set { _url = value; }
        }

        private void Reset()
        {
            _name = null;
            // New previews default to the Image type, so a payload that omits Type keeps Image
            // whenever the serializer calls the constructor.
            _type = PreviewType.Image;
            _url = null;
        }
    }
}
