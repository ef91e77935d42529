using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using Brabefen.Cloud.Core.Interfaces;
using Brabefen.Cloud.Core.Interfaces.Constants;
using Brabefen.Cloud.Core.Server.Models;
using Brabefen.Cloud.Platform;
using Brabefen.Cloud.Platform.Schema;
using PlatformType = Brabefen.Cloud.Core.Interfaces.Constants.PlatformType;

namespace Brabefen.Cloud.Core.Server.Interfaces.Models
{
	/// <summary>
	/// Represents a group in the cloud.
	/// </summary>
	[DataContract]
	[KnownType(typeof(PlatformSecurityPrincipal))]
	[KnownType(typeof(PlatformRole))]
	[KnownType(typeof(PlatformPermission))]
	[KnownType(typeof(PlatformType))]
	[KnownType(typeof(PlatformResourceType))]
	[KnownType(typeof(List<string>))]
	public class CloudGroup : PlatformSecurityPrincipal, ILocation, IResource
	{
		#region Fields
		static IDictionary<string, IDictionary<string, IList<PropertyInfo>>>
			_reflectionCache = new ConcurrentDictionary<string, IDictionary<string, IList<PropertyInfo>>>();
		IDictionary<string, IList<PropertyInfo>> _wellKnownProperties;

		[DataMember(Name = "Properties")]
		protected Dictionary<string, object> _properties;
		#endregion Fields

		#region Properties
		/// <summary>
		/// Gets or sets the id of this resource.
		/// </summary>
		[DataMember]
		[PlatformProperty("cntly.properties.id")]
		public override string Id { get; set; }

		/// <summary>
		/// Gets or sets the resource type id of the resource
		/// </summary>
		[DataMember]
		[PlatformProperty("cntly.properties.resource_type_id")]
		public string ResourceTypeId { get; set; }

		/// <summary>
		/// Determines whether identity object represent a group or a role
		/// </summary>
		[DataMember]
		public override bool IsGroup { get { return true; } }

		/// <summary>
		/// Contains list of users having same email as that of group.
		/// </summary>
		[DataMember]
		public List<CloudUser> Users { get; set; }

		/// <summary>
		/// Gets or sets the source platform from which this group was fetched(eg. Gmail, Exchange, etc).
		/// </summary>
		[DataMember]
		[PlatformProperty("cntly.properties.platform")]
		public PlatformType Platform { get; set; }

		/// <summary>
		/// Contains the platform resource type value
		/// </summary>
		[DataMember]
		[PlatformProperty("cntly.properties.platform_resource_type")]
		public PlatformResourceType ResourceType { get; set; }

		/// <summary>
		/// Determines whether identity object is active or not 
		/// </summary>
		[DataMember]
		[PlatformProperty("cntly.properties.is_active")]
		public bool IsActive { get; set; }

		/// <summary>
		/// Determines whether identity object id deleted or not
		/// </summary>
		[DataMember]
		[PlatformProperty("cntly.properties.is_deleted")]
		public bool IsDeleted { get; set; }

		/// <summary>
		/// Gets or sets whether current resource has chlid resources or not. Boolean condition true value suggest the resource has children resources and false value suggest resource don't have children resources.
		/// </summary>
		[DataMember]
		[PlatformProperty("cntly.properties.is_container")]
		public bool IsContainer { get { return true; } set { } }

		/// <summary>
		/// Gets read-only parent reference collection
		/// </summary>
		[DataMember]
		[PlatformProperty("cntly.properties.parent_reference")]
		public List<string> ParentReference { get { return null; } set { } }

		/// <summary>
		/// Gets or sets value contains the reference of current resource.
		/// </summary>
		[DataMember]
		[PlatformProperty("cntly.properties.resource_url")]
		public string ResourceUrl { get; set; }
		#endregion Properties

		public CloudGroup()
		{
			Reset();
		}

		public void Reset()
		{
			Init();
			Users = new List<CloudUser>();
			IsActive = true;
			IsDeleted = false;
			Platform = PlatformType.Unknown;
			ResourceUrl = string.Empty;
			Email = string.Empty;
			Name = string.Empty;
		}

		void Init()
		{
			_properties = new Dictionary<string, object>();
			var deserializedType = GetType();

			if (_reflectionCache.ContainsKey(deserializedType.FullName))
			{
				this._wellKnownProperties = _reflectionCache[deserializedType.FullName];
				return;
			}

			this._wellKnownProperties = deserializedType.DiscoverTypeWellKnownProperties();
			_reflectionCache[deserializedType.FullName] = this._wellKnownProperties;
		}

		[OnDeserializing]
		void SetValuesOnDeserializing(StreamingContext context)
		{
			Init();
		}

		/// <summary>
		/// Gets a read only dictionary of all properties added for the model
		/// This includes both well known and custom properties
		/// </summary>
		[IgnoreDataMember]
		public IReadOnlyDictionary<string, object> Properties
		{
			get
			{
				return new ReadOnlyDictionary<string, object>(_properties.Union(_wellKnownProperties.Select(p => new KeyValuePair<string, object>(p.Key, p.Value.First().GetValue(this)))).ToDictionary(a => a.Key, a => a.Value));
			}
		}

		/// <summary>
		/// Adds a custom property to the object. Well known properties
		/// are property accessible by default, but can also be set using this method.
		/// </summary>
		/// <param name="id"></param>
		/// <param name="value"></param>
		public void AddProperty(string id, object value)
		{
			if (_wellKnownProperties.ContainsKey(id))
			{
				foreach (var wp in _wellKnownProperties[id])
				{
					wp.SetValue(this, value);
				}
			}
			else
			{
				if (_properties.ContainsKey(id))
				{
					_properties[id] = value;
				}
				else
				{
					_properties.Add(id, value);
				}
			}
		}

		/// <summary>
		/// Removes a property from the object.
		/// </summary>
		/// <param name="id"></param>
		public bool RemoveProperty(string id)
		{
			if (_wellKnownProperties.ContainsKey(id))
			{
				foreach (var wellKnownProperty in _wellKnownProperties[id])
				{
					wellKnownProperty.SetValue(this, TypeExtensions.GetDefaultValue(wellKnownProperty.PropertyType));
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
	}
}
