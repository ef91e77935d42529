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
using PlatformType = Brabefen.Cloud.Core.Interfaces.Constants.PlatformType;

namespace Brabefen.Cloud.Core.Server.Interfaces.Models
{
	[DataContract]
	[KnownType(typeof(PlatformType))]
	[KnownType(typeof(PlatformResourceType))]
	[KnownType(typeof(List<string>))]
	public class CloudMailbox:ILocation, IResource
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
		public string Id { get; set; }

		/// <summary>
		/// Gets or sets the resource type id of the resource
		/// </summary>
		[DataMember]
		[PlatformProperty("cntly.properties.resource_type_id")]
		public string ResourceTypeId { get; set; }

		/// <summary>
		/// Gets or sets the name of the resource.
		/// </summary>
		[DataMember]
		[PlatformProperty("cntly.properties.name")]
		public string Name { get; set; }

		/// <summary>
		/// Gets or sets the email of the mailbox.
		/// </summary>
		[DataMember]
		[PlatformProperty("cntly.properties.email")]
		public string Email { get; set; }

		/// <summary>
		/// Gets or sets the external email address of the mailbox.
		/// </summary> 
		[DataMember]
		[PlatformProperty("cntly.properties.external_email_address")]
		public string ExternalEmailAddress { get; set; }

		/// <summary>
		/// Gets or sets the disk size of mailbox.
		/// </summary>
		[DataMember]
		[PlatformProperty("cntly.properties.size")]
		public long Size { get; set; }

		/// <summary>
		/// Returns whether this is an external mailbox
		/// </summary>
		[DataMember]
		[PlatformProperty("cntly.properties.is_external_mailbox")]
		public bool IsExternalMailbox { get; set; }

		/// <summary>
		/// Returns whether this is an membership group
		/// </summary>
		[DataMember]
		[PlatformProperty("cntly.properties.is_membership_group")]
		public bool IsMembershipGroup { get; set; }

		/// <summary>
		/// Returns whether this mailbox has admin rights
		/// </summary>
		[DataMember]
		[PlatformProperty("cntly.properties.is_admin")]
		public bool IsAdmin { get; set; }

		/// <summary>
		/// Returns whether this mailbox is a delegated admin for another organization
		/// </summary>
		[DataMember]
		[PlatformProperty("cntly.properties.is_delegated_admin")]
		public bool IsDelegatedAdmin { get; set; }

		/// <summary>
		/// Returns whether the mailbox is initialized
		/// </summary>
		[DataMember]
		[PlatformProperty("cntly.properties.is_mailbox_setup")]
		public bool IsMailboxSetup { get; set; }

		/// <summary>
		/// Returns whether the mailbox is suspended from being used
		/// </summary>		
		[DataMember]
		[PlatformProperty("cntly.properties.suspended")]
		public bool Suspended { get; set; }

		/// <summary>
		/// Gets or sets the source platform from which this mailbox was fetched(eg. Gmail, Exchange, etc).
		/// </summary>
		[DataMember]
		[PlatformProperty("cntly.properties.platform")]
		public PlatformType Platform { get; set; }

		/// <summary>
		/// Gets or sets whether current resource has chlid resources or not. Boolean condition true value suggest the resource has children resources and false value suggest resource don't have children resources.
		/// </summary>
		[DataMember]
		[PlatformProperty("cntly.properties.is_container")]
		public bool IsContainer { get { return true; } set { } }

		/// <summary>
		/// Gets or sets the as of date of this resource.
		/// </summary>
		[DataMember]
		[PlatformProperty("cntly.properties.as_of")]
		public DateTime? AsOf { get; set; }

		/// <summary>
		/// Contains the platform resource type value
		/// </summary>
		[DataMember]
		[PlatformProperty("cntly.properties.platform_resource_type")]
		public PlatformResourceType ResourceType { get; set; }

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

		/// <summary>
		/// Gets or sets whether this resource is in deleted state or not. Boolean condition true value suggest the resource is in deleted state and false value suggest resource is not deleted.
		/// </summary>
		[DataMember]
		[PlatformProperty("cntly.properties.is_deleted")]
		public bool IsDeleted { get; set; }
		#endregion Properties

		public CloudMailbox()
		{
			Reset();
		}

		public void Reset()
		{
			Init();

			Id = string.Empty;
			Name = string.Empty;
			Email = string.Empty;
			ExternalEmailAddress = string.Empty;
			Size = 0;
			IsExternalMailbox = false;
			IsMembershipGroup = false;
			IsAdmin = false;
			IsDelegatedAdmin = false;
			IsMailboxSetup = false;
			Suspended = false;
			Platform = PlatformType.Unknown;
			IsDeleted = false;
			ResourceTypeId = null;
			AsOf = null;
			ResourceType = default(PlatformResourceType);
			ResourceUrl = null;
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
