/*
 * Serializable resource link for an app. It groups a named URL under a category and tags it with a
 * resource type that Json.NET writes as its enum name.
 */
using Brabefen.Cloud.Core.Licensing.Interfaces.App_Manifest;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Runtime.Serialization;

namespace Brabefen.Cloud.Core.Licensing.App_Manifest
{
    [DataContract]
    public class AppResource : IAppResource
    {
        private string _category;
        private string _name;
        private ResourceType _type;
        private string _url;

        public AppResource()
        {
            Reset();
        }

        [DataMember]
        public string Category
        {
            get { return _category; }
            set { _category = value; }
        }

        [DataMember]
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        [JsonConverter(typeof(StringEnumConverter))]
        [DataMember]
        public ResourceType Type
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

        /// <summary>
        /// Clears every field except Type, which defaults to Url. An instance built without input
        /// is therefore a Url resource with no address, name or category.
        /// </summary>
        private void Reset()
        {
            _category = null;
            _name = null;
            _type = ResourceType.Url;
            _url = null;
        }
    }
}
