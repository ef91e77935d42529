/*
 * Models one folder in a cloud account with the same id-addressed property scheme as the file
 * model. Init runs from Reset in each constructor and before deserialization; it clears the
 * extra-property dictionary and loads the runtime type's well-known map from this class's own
 * static cache. AddProperty, RemoveProperty and Properties send well-known ids to the typed
 * properties and all other ids to _properties. There is no working-storage link, and the string
 * form leaves out size.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using Brabefen.Cloud.Core.Interfaces;
using Brabefen.Cloud.Core.Interfaces.Constants;
using Brabefen.Cloud.Platform;
using Brabefen.Cloud.Platform.Schema;

namespace Brabefen.Cloud.Core.Server.Models
{
    [DataContract]
    [KnownType(typeof(PlatformType))]
    [KnownType(typeof(PlatformResourceType))]
    [KnownType(typeof(List<string>))]
    public class CloudFolder : ILocation, IResource, IAutoProperties
    {
        #region IS RESOURCE REPS
        [DataMember]
        [PlatformProperty("cntly.properties.id")]
        public string Id { get; set; }

        [DataMember]
        [PlatformProperty("cntly.properties.resource_type_id")]
        public string ResourceTypeId { get; set; }
        #endregion

        #region IS LOCATION REPS
        [DataMember]
        [PlatformProperty("cntly.properties.file_name")]
        public string Filename { get; set; }
        /// <summary>
        /// Reads and writes Filename under the same id, so the two properties appear as one
        /// well-known key.
        /// </summary>
        [DataMember]
        [PlatformProperty("cntly.properties.file_name")]
        public string Name
        {
            get { return Filename; }
            set { Filename = value; }
        }

        [DataMember]
        [PlatformProperty("cntly.properties.parent_id")]
        public string ParentId { get; set; }

        [DataMember]
        [PlatformProperty("cntly.properties.size")]
        public Int64 Size { get; set; }
        #endregion

        #region PROPERTIES ON FOLDER
        [DataMember]
        [PlatformProperty("cntly.properties.created")]
        public DateTime? Created { get; set; }
        [DataMember]
        [PlatformProperty("cntly.properties.modified")]
        public DateTime? LastModified { get; set; }

        [DataMember]
        [PlatformProperty("cntly.properties.created_by")]
        public string CreatedBy { get; set; }

        [DataMember]
        [PlatformProperty("cntly.properties.modified_by")]
        public string ModifiedBy { get; set; }

        [DataMember]
        [PlatformProperty("cntly.properties.platform")]
        public PlatformType Platform { get; set; }

        /// <summary>
        /// Always true; the setter drops writes, so neither deserialized nor id-based values can
        /// change it.
        /// </summary>
        [DataMember]
        [PlatformProperty("cntly.properties.is_container")]
        public bool IsContainer
        {
            get { return true; }
            set { }
        }

        [DataMember]
        [PlatformProperty("cntly.properties.as_of")]
        public DateTime? AsOf { get; set; }

        [DataMember]
        [PlatformProperty("cntly.properties.platform_resource_type")]
        public PlatformResourceType ResourceType { get; set; }
        #endregion

        #region METADATA REPS
        [DataMember]
        [PlatformProperty("cntly.properties.parent_reference")]
        public List<string> ParentReference { get; set; }
        [DataMember]
        [PlatformProperty("cntly.properties.resource_url")]
        public string ResourceUrl { get; set; }
        [DataMember]
        [PlatformProperty("cntly.properties.is_deleted")]
        public bool IsDeleted { get; set; }
        [DataMember]
        [PlatformProperty("cntly.properties.is_shared_by_link")]
        public bool IsSharedViaLink { get; set; }
        #endregion

        public CloudFolder()
        {
            Reset();
        }

        public CloudFolder(string sourceJson) : this()
        {
            _originData = sourceJson;
        }

        /// <summary>
        /// With Id "7", Name "Docs" and a platform outside the four listed, the label is
        /// "&lt;ResourceType&gt; 7 (Docs)". On a listed platform it is "&lt;ResourceType&gt;
        /// (Docs)". A null folder throws NullReferenceException.
        /// </summary>
        public static implicit operator string(CloudFolder folder)
        {
            var name = folder.Id + (folder.Name != folder.Id ? " (" + folder.Name + ")" : string.Empty);
            if (folder.Platform == PlatformType.Box || folder.Platform == PlatformType.Google || folder.Platform == PlatformType.Salesforce || folder.Platform == PlatformType.ExchangeOnline)
            {
                name = "(" + folder.Name + ")";
            }

            return string.Format("{0} {1}", folder.ResourceType, name);
        }

        public override string ToString()
        {
            return this;
        }

        /// <summary>
        /// Not virtual. Besides clearing extra properties through Init, it resets only the id,
        /// name, parent id, size, platform, parent reference and deletion flag; other fields keep
        /// their current values.
        /// </summary>
        public void Reset()
        {
            Init();
            Id = string.Empty;
            Filename = string.Empty;
            ParentId = string.Empty;
            Size = 0;
            Platform = PlatformType.Unknown;
            ParentReference = new List<string>();
            IsDeleted = false;
        }


        #region IAUTOPROPERTIES

        /// <summary>
        /// This cache is separate from the file model's. It is keyed by the runtime type's full
        /// name and shared across threads.
        /// </summary>
        private static IDictionary<string, IDictionary<string, IList<PropertyInfo>>> _reflectionCache = new ConcurrentDictionary<string, IDictionary<string, IList<PropertyInfo>>>();
        private string _originData;
        private IDictionary<string, IList<PropertyInfo>> _wellKnownProperties;

        [DataMember(Name = "Properties")]
        protected Dictionary<string, object> _properties;

        private void Init()
        {
            _properties = new Dictionary<string, object>();

            // GetType gives the runtime type, so a derived folder type gets its own cache entry.
            var selfType = GetType();
            if (_reflectionCache.ContainsKey(selfType.FullName))
            {
                _wellKnownProperties = _reflectionCache[selfType.FullName];
            }
            else
            {
                _wellKnownProperties = selfType.DiscoverTypeWellKnownProperties();
                _reflectionCache[selfType.FullName] = _wellKnownProperties;
            }
        }

        /// <summary>
        /// DataContractSerializer skips constructors, so this callback sets up the dictionary and
        /// the map before members arrive.
        /// </summary>
        [OnDeserializing]
        private void SetValuesOnDeserializing(StreamingContext context)
        {
            Init();
        }

        [IgnoreDataMember]
        public IReadOnlyDictionary<string, object> Properties
        {
            // Builds a fresh snapshot on each call that merges extra entries with the current
            // values of well-known ids. AddProperty keeps those ids out of _properties, so the
            // keys stay distinct for ToDictionary.
            get
            {
                ReadOnlyDictionary<string, object> ret = new ReadOnlyDictionary<string, object>(
                    _properties.Union(_wellKnownProperties.Select(p => new KeyValuePair<string, object>(p.Key, p.Value.First().GetValue(this)))).ToDictionary(a => a.Key, a => a.Value)
                    );
                return ret;
            }
        }

        /// <summary>
        /// A well-known id writes every property listed under it and needs a value of matching
        /// type. Other ids are added or replaced in _properties.
        /// </summary>
        public void AddProperty(string id, object value)
        {
            if (_wellKnownProperties.ContainsKey(id))
            {
                foreach (var propertyInfo in _wellKnownProperties[id]) // insurance that all properties with a well-known ID are in sync
                {
                    propertyInfo.SetValue(this, value);
                }
                return;
            }

            if (_properties.ContainsKey(id))
            {
                _properties[id] = value;
            }
            else
            {
                _properties.Add(id, value);
            }
        }

        /// <summary>
        /// Returns true for any well-known id, whose properties revert to their type's default, or
        /// for an extra id that was removed. Returns false when the id is unknown.
        /// </summary>
        public bool RemoveProperty(string id)
        {
            if (_wellKnownProperties.ContainsKey(id))
            {
                foreach (var propertyInfo in _wellKnownProperties[id])
                {
                    propertyInfo.SetValue(this, propertyInfo.PropertyType.GetDefaultValue());
                }

                return true;
            }

            if (_properties.ContainsKey(id))
            {
                _properties.Remove(id);
                return true;
            }

            return false;
        }

        #endregion
    }
}
