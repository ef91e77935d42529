using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Brabefen.Cloud.Core.Server.Models
{
    [DataContract]
    public sealed class JobCommandMessage
    {
        /// <summary>
        /// Class Constructor.
        /// </summary>
        public JobCommandMessage()
        {
            ExtendedProperties = new Dictionary<string, string>();
        }

        /// <summary>
        /// Job Id to which message should be routed.
        /// </summary>
        [DataMember]
        public Guid JobId;

        /// <summary>
        /// Tenant identifier.
        /// </summary>
        [DataMember]
        public string Tenant;

        /// <summary>
        /// Command to be executed.
        /// </summary>
        [DataMember]
        public string Verb;

        /// <summary>
        /// Currently unused. Example usage desired status change.
        /// </summary>
        [DataMember]
        public Dictionary<string, string> ExtendedProperties
        {
            get { return _extendedProperties; }
            set
            {
                if (value == null)
                {
                    _extendedProperties = new Dictionary<string, string>();
                }
                else
                {
                    _extendedProperties = value;
                }
            }
        }

        private Dictionary<string, string> _extendedProperties;
    }
}
