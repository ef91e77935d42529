/*
 * Defines the payloads for the notification service: an event with recipient, scope, channel,
 * event type, application and free-form data, and a template keyed by id, application and
 * language. Each type is marked for both Json.NET and DataContract serialization. Both serializers
 * store the event's data dictionary under the name EventData, each through its own property.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace Brabefen.Cloud.Notification
{
    /// <summary>
    /// Under opt-in, Json.NET writes only members that carry DataMember or JsonProperty, less any
    /// marked JsonIgnore.
    /// </summary>
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    [DataContract]
    public class NotificationEvent
    {
        private NotificationEventData _eventData = new NotificationEventData();
        /// <summary>
        /// DataContract serialization reads and writes the event data through this holder as a
        /// nested object named EventData, while JSON skips it.
        /// </summary>
        [JsonIgnore, DataMember(Name = "EventData")]
        public NotificationEventData __eventDataRW
        {
            get { return _eventData; }
            set { _eventData = value; }
        }


        [DataMember,Required]
        public String Recipient { get; set; }


        [DataMember]
        public String RecipientCc { get; set; }

        /// <summary>
        /// Written as the enum member name, e.g. Tenant, instead of its number.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        [DataMember, Required]
        public NotificationScope Scope { get; set; }


        [JsonConverter(typeof(StringEnumConverter))]
        [DataMember , Required]
        public NotificationChannelNames Channel { get; set; }


        [DataMember, Required]
        public String EventType { get; set; }


        [DataMember , Required]
        public Guid AppId { get; set; }


        [DataMember]
        public String Language { get; set; }


        /// <summary>
        /// JSON writes the same shared dictionary flat under EventData; this getter goes through
        /// __eventDataRW, so it needs that holder to be non-null.
        /// </summary>
        [JsonProperty("EventData")]
        public Dictionary<String, object> EventData { get { return __eventDataRW.Data; } set { __eventDataRW.Data = value; } }
    }

    [DataContract]
    public class NotificationEventData
    {
        private Dictionary<String, object> _data = new Dictionary<string, object>();
        [DataMember]
        public Dictionary<String, object> Data
        {
            get { return _data; }
            set { _data = value; }
        }
    }

    
    [DataContract]
    public class NotificationTemplate
    {
        /// <summary>
        /// ID to uniquely identify a Notification Type/Template, like "DeveloperAccountCreation", "ForgotPassword"
        /// </summary>
        [Key, DataMember, MaxLength(200)]
        public String Id { get; set; }


        /// <summary>
        /// Application ID - allow us to serve different templates for different applicaion SAS,Cloud,Development etc.
        /// </summary>
        [Key, DataMember]
        public Guid AppId { get; set; }

        /// <summary>
        /// Language to support multi-lingual templates
        /// </summary>
        [Key, DataMember, MaxLength(50)]
        public String LanguageCode { get; set; }

        /// <summary>
        /// Subject is capped at 250 characters; Id, AppId and LanguageCode together form the
        /// template's key.
        /// </summary>
        [DataMember, MaxLength(250)]
        public String Subject { get; set; }

        [DataMember]
        public String Content { get; set; }

        private List<NotificationChannelNames> _channels;

        /// <summary>
        /// Each channel is written by name, so the JSON holds strings such as Email.
        /// </summary>
        [DataMember,JsonProperty(ItemConverterType =typeof(StringEnumConverter))]
        public List<NotificationChannelNames> Channels
        {
            get
            {
                // Creating the list on first read means Channels never returns null, even after
                // the setter or a deserializer stored null.
                if(_channels==null)
                {
                    _channels = new List<NotificationChannelNames>();
                }
                
                return _channels;
            }

            set
            {
                _channels = value;
            }
        }

    }
}
