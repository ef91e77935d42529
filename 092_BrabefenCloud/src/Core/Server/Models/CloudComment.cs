/*
 * Holds a comment resource as a data-contract model whose platform-tagged properties can also be
 * read and written by string id. Init loads the id-to-property map for the runtime type from a
 * static cache, filling the cache by reflection on first use, and creates an empty dictionary for
 * ids with no typed property. AddProperty, RemoveProperty and Properties route each id to the
 * typed setters when it is mapped and to the dictionary otherwise. Init must run before any of
 * them: constructors reach it through Reset, and deserialization through the OnDeserializing hook.
 */
using Brabefen.Cloud.Core.Interfaces.Constants;
using Brabefen.Cloud.Platform.Schema;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Brabefen.Cloud.Core.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Platform;
using System.Runtime.Serialization;
using System.Reflection;

namespace Brabefen.Cloud.Core.Server.Models
{
    #region Comment
    [DataContract]
    [KnownType(typeof(PlatformType))]
    [KnownType(typeof(PlatformResourceType))]
    [KnownType(typeof(List<string>))]
    public class CloudComment : ILocation, IResource
    {
        /// <summary>
        /// Raw JSON data backing model
        /// </summary>
        private string _originData;

        /// <summary>
        /// Well known properties available for this model
        /// </summary>
		private IDictionary<string, IList<PropertyInfo>> _wellKnownProperties;

        #region Properties

        /// <summary>
        /// Holds values whose ids match no tagged property. It is serialized under the name
        /// Properties, so deserialized entries replace the empty dictionary Init created.
        /// </summary>
        [DataMember(Name = "Properties")]
        protected Dictionary<string, object> _properties;

        [DataMember]
        [PlatformProperty("cntly.properties.id")]
        public string Id { get; set; }

        [DataMember]
        [PlatformProperty("cntly.properties.resource_type_id")]
        public string ResourceTypeId { get; set; }

        [DataMember]
        [PlatformProperty("cntly.properties.name")]
        public string Name { get; set; }

        /// <summary>
        /// The getter always returns false and the setter discards its value, so setting this id
        /// through AddProperty has no effect.
        /// </summary>
        [DataMember]
        [PlatformProperty("cntly.properties.is_container")]
        public bool IsContainer { get { return false; } set { } }

        [DataMember]
        [PlatformProperty("cntly.properties.platform_resource_type")]
        public PlatformResourceType ResourceType { get; set; }

        [DataMember]
        [PlatformProperty("cntly.properties.platform")]
        public PlatformType Platform { get; set; }

        [DataMember]
        [PlatformProperty("cntly.properties.parent_id")]
        public string ParentId { get; set; }

        [DataMember]
        [PlatformProperty("cntly.properties.message")]
        public string Message { get; set; }

        [DataMember]
        [PlatformProperty("cntly.properties.created")]
        public DateTime? Created { get; set; }

        [DataMember]
        [PlatformProperty("cntly.properties.modified")]
        public DateTime? Modified { get; set; }

        [DataMember]
        [PlatformProperty("cntly.properties.is_reply")]
        public bool IsReply { get; set; }

        [DataMember]
        [PlatformProperty("cntly.properties.user_id")]
        public string UserId { get; set; }

        [DataMember]
        [PlatformProperty("cntly.properties.thread_id")]
        public string ThreadId { get; set; }

        /// <summary>
        /// Always reads as null; writes through the setter or AddProperty are dropped.
        /// </summary>
        [DataMember]
        [PlatformProperty("cntly.properties.parent_reference")]
        public List<string> ParentReference { get { return null; } set { } }

        [DataMember]
        [PlatformProperty("cntly.properties.resource_url")]
        public string ResourceUrl { get; set; }

        [DataMember]
        [PlatformProperty("cntly.properties.is_deleted")]
        public bool IsDeleted { get; set; }

        #endregion Properties

        #region Constructors
        public CloudComment()
        {
            Reset();
        }

        public CloudComment(string sourceJson)
            : this()
        {
            // this() runs first, so Reset has finished before the JSON text is stored.
            _originData = sourceJson;
        }

        #endregion Constructors

        #region Methods


        /// <summary>
        /// Init replaces the property dictionary, so untyped properties are cleared; Name,
        /// ResourceTypeId, ResourceType, ResourceUrl, Created and Modified keep their current
        /// values.
        /// </summary>
        public void Reset()
        {
            Init();
            Id = string.Empty;
            ParentId = string.Empty;
            ThreadId = string.Empty;
            UserId = string.Empty;
            Message = string.Empty;
            IsReply = false;
            IsDeleted = false;
            Platform = PlatformType.Unknown;
        }

        private void Init()
        {
            _properties = new Dictionary<string, object>();
            Type thisType = GetType();
            // The cache is keyed by the runtime type's full name, so a derived type gets its own
            // map rather than this class's.
            if (_reflectionCache.ContainsKey(thisType.FullName))
            {
                _wellKnownProperties = _reflectionCache[thisType.FullName];
            }
            else
            {
                _wellKnownProperties = thisType.DiscoverTypeWellKnownProperties();
                _reflectionCache[thisType.FullName] = _wellKnownProperties;
            }
        }

        /// <summary>
        /// DataContract deserialization skips constructors, so without this hook _properties and
        /// _wellKnownProperties would be null, and AddProperty or Properties would throw
        /// NullReferenceException.
        /// </summary>
        [OnDeserializing]
        private void SetValuesOnDeserializing(StreamingContext context)
        {
            Init();
        }
        #endregion Methods

        [IgnoreDataMember]
        public IReadOnlyDictionary<string, object> Properties
        {
            get
            {
                // Each call builds a new snapshot made of the untyped entries plus, for each
                // mapped id, the current value of its first PropertyInfo. ToDictionary throws on a
                // repeated key, so an id must not sit in _properties with a value that differs
                // from its typed property; AddProperty keeps mapped ids out of _properties.
                return new ReadOnlyDictionary<string, object>(_properties.Union(_wellKnownProperties.Select(p => new KeyValuePair<string, object>(p.Key, p.Value.First().GetValue(this))))
                                  .ToDictionary(a => a.Key, a => a.Value));
            }
        }

        public void AddProperty(string id, object value)
        {
            // sets any mapped POCO properties (well known).
            if (_wellKnownProperties.ContainsKey(id))
            {
                foreach (var property in _wellKnownProperties[id])
                {
                    // PropertyInfo.SetValue throws ArgumentException when the value's type does
                    // not fit, for example a string passed for cntly.properties.is_reply.
                    property.SetValue(this, value);
                }
                return;
            }

            // Add an untyped property (not well known but added to `Properties` collection)
            if (_properties.ContainsKey(id))
            {
                _properties[id] = value;
            }
            else
            {
                _properties.Add(id, value);
            }
        }

        public bool RemoveProperty(string id)
        {
            if (_wellKnownProperties.ContainsKey(id))
            {
                foreach (var property in _wellKnownProperties[id])
                {
                    // Sets the type default rather than the Reset values: strings become null,
                    // bool becomes false and DateTime? becomes null.
                    property.SetValue(this, property.PropertyType.GetDefaultValue());
                }
                // Returns true for any mapped id, even if the value was already the default.
                return true;
            }
            else if (_properties.ContainsKey(id))
            {
                _properties.Remove(id);
                return true;
            }
            return false;
        }

		private static IDictionary<string, IDictionary<string, IList<PropertyInfo>>> _reflectionCache = new ConcurrentDictionary<string, IDictionary<string, IList<PropertyInfo>>>();
    }
    #endregion

}
