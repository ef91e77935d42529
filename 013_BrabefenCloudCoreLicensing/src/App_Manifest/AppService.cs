/*
 * Serializable description of one service an app exposes. It holds an internal name, a display
 * name, a relative URL and a service type that Json.NET writes as its enum name.
 */
using Brabefen.Cloud.Core.Licensing.Interfaces.App_Manifest;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Runtime.Serialization;

namespace Brabefen.Cloud.Core.Licensing.App_Manifest
{
    [DataContract]
    public class AppService : IAppService
    {
        private string _name;
        private string _displayName;
        private string _relativeUrl;
        private ServiceType _serviceType;
        public AppService()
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
        public string DisplayName
        {
            get { return _displayName; }
            set { _displayName = value; }
        }

        [DataMember]
        public string RelativeUrl
        {
            get { return _relativeUrl; }
            set { _relativeUrl = value; }
        }

        [DataMember]
        [JsonConverter(typeof(StringEnumConverter))]
        public ServiceType ServiceType
        {
            get { return _serviceType; }
            set { _serviceType = value; }
        }

        /// <summary>
        /// Clears the strings and picks Feature as the service type, so a service built without
        /// further input is a Feature with no name or URL.
        /// </summary>
        private void Reset()
        {
            _name = null;
            _displayName = null;
            _relativeUrl = null;
            _serviceType = ServiceType.Feature;
        }
    }
}
