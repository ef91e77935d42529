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
	/// <summary>
	/// Represents an email message in the cloud.
	/// </summary>
	[DataContract]
	[KnownType(typeof(PlatformType))]
	[KnownType(typeof(PlatformResourceType))]
	[KnownType(typeof(List<string>))]
	public class CloudEmailMessage : ILocation, IResource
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
		/// Gets or sets the id of the parent's resource.
		/// </summary>
		[DataMember]
		[PlatformProperty("cntly.properties.parent_id")]
		public string ParentId { get; set; }

		/// <summary>
		/// Gets or sets the subject of the message.
		/// </summary>
		[DataMember]
		[PlatformProperty("cntly.properties.subject")]
		public string Subject { get; set; }

		/// <summary>
		/// Gets or sets the body of the message.
		/// </summary>
		[DataMember]
		[PlatformProperty("cntly.properties.body")]
		public string Body { get; set; }

		/// <summary>
		/// Gets or sets the name of the parent in which this email message belong
		/// </summary>
		[DataMember]
		[PlatformProperty("cntly.properties.parent_user_name")]
		public string ParentUsername { get; set; }

		/// <summary>
		/// Gets or sets whether the email message contains attachments.
		/// </summary>
		[DataMember]
		[PlatformProperty("cntly.properties.has_attachments")]
		public bool HasAttachments { get; set; }

		/// <summary>
		/// Gets or sets the size of the email message.
		/// </summary>
		[DataMember]
		[PlatformProperty("cntly.properties.size")]
		public long Size { get; set; }

		/// <summary>
		/// Gets or sets the email message gmail labels data.
		/// </summary>
		[DataMember]
		[PlatformProperty("cntly.properties.labels")]
		public List<string> Labels { get; set; }

		/// <summary>
		/// Gets or sets the email message attachment ids.
		/// </summary>
		[DataMember]
		[PlatformProperty("cntly.properties.attachment_ids")]
		public List<string> AttachmentIds { get; set; }

		/// <summary>
		/// Gets or sets the email message created date on the source platform.
		/// </summary>
		[DataMember]
		[PlatformProperty("cntly.properties.created")]
		public DateTime? Created { get; set; }

		/// <summary>
		/// Gets or sets the email message last modified date on the source platform.
		/// </summary>
		[DataMember]
		[PlatformProperty("cntly.properties.modified")]
		public DateTime? LastModified { get; set; }

		/// <summary>
		/// Gets or sets the email message received date on the source platform.
		/// </summary>
		[DataMember]
		[PlatformProperty("cntly.properties.received")]
		public DateTime? Received { get; set; }

		/// <summary>
		/// Gets or sets the email message sent date on the source platform.
		/// </summary>
		[DataMember]
		[PlatformProperty("cntly.properties.sent")]
		public DateTime? Sent { get; set; }

		/// <summary>
		/// Gets or sets whether the email message is draft.
		/// </summary>
		[DataMember]
		[PlatformProperty("cntly.properties.is_draft")]
		public bool IsDraft { get; set; }

		/// <summary>
		/// Gets or sets whether the email is from Me, False value indicates the email is from 3rd party.
		/// </summary>
		[DataMember]
		[PlatformProperty("cntly.properties.is_from_me")]
		public bool IsFromMe { get; set; }

		/// <summary>
		/// Gets or sets whether the message is new.
		/// </summary>
		[DataMember]
		[PlatformProperty("cntly.properties.is_new")]
		public bool IsNew { get; set; }

		/// <summary>
		/// Gets or sets the source platform from which this email message was fetched(eg. Gmail, Exchange, etc).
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

		public CloudEmailMessage()
		{
			Reset();
		}

		public void Reset()
		{
			Init();

			Id = string.Empty;
			Name = string.Empty;
			ParentId = string.Empty;
			Subject = string.Empty;
			Body = string.Empty;
			ParentUsername = string.Empty;
			HasAttachments = false;
			Size = 0;
			Labels = new List<string>();
			AttachmentIds = new List<string>();
			IsDraft = false;
			IsFromMe = false;
			IsNew = false;
			Platform = PlatformType.Unknown;
			IsDeleted = false;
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
