/*
 * Models an EWS folder as a data-contract container resource whose platform-tagged properties can
 * also be read and written by string id. Init takes the id-to-property map for the runtime type
 * from a static cache, discovering it by reflection on first use, and creates an empty dictionary
 * for untagged ids. AddProperty, RemoveProperty and the Properties snapshot all go through that
 * map and dictionary, so Init must run first: the constructor reaches it through Reset, and
 * deserialization through the OnDeserializing callback. Size and the counts are plain integers, so
 * a folder with no data reads as zero rather than null.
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
    #region EWSFolder
    [DataContract]
    [KnownType(typeof(PlatformType))]
    [KnownType(typeof(PlatformResourceType))]
    [KnownType(typeof(List<string>))]
    public class CloudEWSFolder : ILocation, IResource
    {
        /// <summary>
        /// Well known properties available for this model
        /// </summary>
        private IDictionary<string, IList<PropertyInfo>> _wellKnownProperties;

        #region Private members

        /// <summary>
        /// Stores ids that map to no tagged property. It is a data member named Properties, so
        /// after deserialization it holds the serialized entries rather than the empty dictionary
        /// Init created.
        /// </summary>
        [DataMember(Name = "Properties")]
        protected Dictionary<string, object> _properties;

        #endregion Private members

        #region Properties 

        /// <summary>Identifier of this folder</summary>
        [DataMember]
        [PlatformProperty("cntly.properties.id")]
        public string Id { get; set; }

        /// <summary>Resource type identifier of this item</summary>
        [DataMember]
        [PlatformProperty("cntly.properties.resource_type_id")]
        public string ResourceTypeId { get; set; }

        /// <summary>Name of this folder</summary>
        [DataMember]
        [PlatformProperty("cntly.properties.name")]
        public string Name { get; set; }

        /// <summary>Parent identifier</summary>
        [DataMember]
        [PlatformProperty("cntly.properties.parent_id")]
        public string ParentId { get; set; }

        /// <summary>Size of this folder</summary>
        [DataMember]
        [PlatformProperty("cntly.properties.size")]
        public Int64 Size { get; set; }

        /// <summary>The number sub folders of this folder</summary>
        [DataMember]
        [PlatformProperty("cntly.properties.child_folder_count")]
        public Int32 ChildFolderCount { get; set; }

        /// <summary>Folder rights to this folder for the current user</summary>
        [DataMember]
        [PlatformProperty("cntly.properties.effective_rights")]
        public string EffectiveRights { get; set; }

        /// <summary>Total items under this folder</summary>
        [DataMember]
        [PlatformProperty("cntly.properties.total_count")]
        public Int32 TotalCount { get; set; }

        /// <summary>Un read items under this folder</summary>
        [DataMember]
        [PlatformProperty("cntly.properties.unread_count")]
        public Int32 UnreadCount { get; set; }

        /// <summary>Root parent folder identifier</summary>
        [DataMember]
        [PlatformProperty("cntly.properties.root_parent_folder")]
        public string RootParentFolder { get; set; }

        /// <summary>Owner type for this folder</summary>
        [DataMember]
        [PlatformProperty("cntly.properties.owner_type")]
        public string OwnerType { get; set; }

        /// <summary>Parent username</summary>
        [DataMember]
        [PlatformProperty("cntly.properties.parent_user_name")]
        public string ParentUsername { get; set; }

        /// <summary>Platform type for this folder</summary>
        [DataMember]
        [PlatformProperty("cntly.properties.platform")]
        public PlatformType Platform { get; set; }

        /// <summary>Is container always true</summary>
        [DataMember]
        [PlatformProperty("cntly.properties.is_container")]
        public bool IsContainer { get { return true; } set { } }

        /// <summary>As of date time</summary>
        [DataMember]
        [PlatformProperty("cntly.properties.as_of")]
        public DateTime? AsOf { get; set; }

        /// <summary>Resource type for this item</summary>
        [DataMember]
        [PlatformProperty("cntly.properties.platform_resource_type")]
        public PlatformResourceType ResourceType { get; set; }

        /// <summary>Parent references - ancestry chain</summary>
        [DataMember]
        [PlatformProperty("cntly.properties.parent_reference")]
        public List<string> ParentReference { get { return null; } set { } }

        /// <summary>Resource URL to this item</summary>
        [DataMember]
        [PlatformProperty("cntly.properties.resource_url")]
        public string ResourceUrl { get; set; }

        /// <summary>Determines whether item is deleted</summary>
        [DataMember]
        [PlatformProperty("cntly.properties.is_deleted")]
        public bool IsDeleted { get; set; }

        #endregion Properties

        #region Constructors

        public CloudEWSFolder()
        {
            // Reset runs Init, so the reflection map and the untyped dictionary exist before any
            // caller can use AddProperty.
            Reset();
        }

        #endregion Constructors

        #region Methods

        /// <summary>
        /// Replaces the dictionary, which clears untyped properties, blanks the strings and zeroes
        /// the counters; ResourceTypeId, ResourceType, AsOf and ResourceUrl keep whatever they
        /// held.
        /// </summary>
        public void Reset()
        {
            Init();
            Id = string.Empty;
            Name = string.Empty;
            ParentId = string.Empty;
            Size = 0;
            ChildFolderCount = 0;
            EffectiveRights = string.Empty;
            TotalCount = 0;
            UnreadCount = 0;
            RootParentFolder = string.Empty;
            OwnerType = string.Empty;
            ParentUsername = string.Empty;
            Platform = PlatformType.Unknown;
            IsDeleted = false;
        }

        private void Init()
        {
            _properties = new Dictionary<string, object>();
            Type thisType = GetType();
            // The key is the runtime type's full name, so a subclass discovers and caches its own
            // map. Reflection runs only when the key is absent.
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
        /// DataContract deserialization does not run constructors, so without this callback
        /// _wellKnownProperties would stay null and every property method would throw.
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
                // Builds a fresh dictionary on each read. Each mapped id contributes the current
                // value of its first PropertyInfo, so IsContainer always shows true and
                // ParentReference shows null. Union removes only pairs that are equal in both key
                // and value, and ToDictionary throws ArgumentException on any repeated key that
                // remains.
                return new ReadOnlyDictionary<string, object>(_properties.Union(_wellKnownProperties.Select(p => new KeyValuePair<string, object>(p.Key, p.Value.First().GetValue(this))))
                                  .ToDictionary(a => a.Key, a => a.Value));
            }
        }

        public void AddProperty(string id, object value)
        {
            // sets any mapped POCO properties (well known).
            if (_wellKnownProperties.ContainsKey(id))
            {
                // Every property that shares the id is set, so one id can update several typed
                // properties at once.
                foreach (var property in _wellKnownProperties[id])
                {
                    // SetValue throws ArgumentException when the value does not fit the property
                    // type, for example a boxed long passed for ChildFolderCount, which is Int32.
                    property.SetValue(this, value);
                }
                return;
            }

            // Add an untyped property (not well known but added to `Properties` collection)
            if (_properties.ContainsKey(id))
            {
                // An id that is already present is overwritten without error, so repeated adds
                // keep only the last value.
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
                    // GetDefaultValue gives 0 for Size and the counts, false for IsDeleted, and
                    // null for AsOf and the strings, not string.Empty; IsContainer's setter
                    // ignores the value.
                    property.SetValue(this, property.PropertyType.GetDefaultValue());
                }
                return true;
            }
            else if (_properties.ContainsKey(id))
            {
                _properties.Remove(id);
                return true;
            }
            // False means the id was neither mapped nor stored. A mapped id returns true even if
            // it was already at its default.
            return false;
        }

		/// <summary>
		/// Shared by all instances. It is a ConcurrentDictionary, so concurrent writes from several
		/// threads do not corrupt it, and two threads that miss the same key each store an equal
		/// map.
		/// </summary>
		private static IDictionary<string, IDictionary<string, IList<PropertyInfo>>> _reflectionCache = new ConcurrentDictionary<string, IDictionary<string, IList<PropertyInfo>>>();
    }
    #endregion
}
