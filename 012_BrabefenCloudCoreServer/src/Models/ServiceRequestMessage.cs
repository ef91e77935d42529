using Brabefen.Cloud.Core.Server.Interfaces;
using System.Runtime.Serialization;
using System.Collections.Generic;


namespace Brabefen.Cloud.Core.Server.Models
{
    [DataContract]
    public sealed class ServiceRequestMessage
    {
        private string _replyQueue = "jobs-reply";

        public ServiceRequestMessage()
        {
        }

        [DataMember]
        public string CorrelationId;

        [DataMember]
        public string ReplyQueue
        {
            get
            {
                return _replyQueue;
            }
            set
            {
                _replyQueue = value;
            }
        }

        /// <summary>
        /// An arbitrary key-value collection that is reserved for additional data to include with the request.
        /// </summary>
        [DataMember]
        public Dictionary<string, string> ExtendedProperties;
    }
}
