/*
 * One journal record of a job: where and when an event happened, its milestone, activity, message,
 * severity and free-form string properties, tied to its job by JobId.
 */
using System;
using System.Runtime.Serialization;
using Brabefen.Cloud.Core.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Brabefen.Cloud.Client.JobService.Models
{
    public class JobJournalEntryDTO
    {
        public JobJournalEntryDTO()
        {
            // Properties starts as an empty bag so entries can carry extra values without a null
            // check.
            Properties = new ODataPropertyBag<string>();
        }

        [DataMember]
        public Guid Id { get; set; }

        [DataMember]
        public string HostName { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public DateTimeOffset EventTime { get; set; }

        [DataMember]
        public string Milestone { get; set; }

        [DataMember]
        public string ActivityName { get; set; }

        [DataMember]
        public Guid JobId { get; set; }

        [DataMember]
        public string Message { get; set; }

        /// <summary>
        /// Written and read as the enum member's name, not its number, and defaults to Information
        /// when unset.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        [DataMember]
        public EntryType EntryType { get; set; } = EntryType.Information;

        [DataMember]
        public ODataPropertyBag<String> Properties { get; set; }
    }
}
