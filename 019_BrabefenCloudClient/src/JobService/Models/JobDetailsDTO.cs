/*
 * Full view of one job run: its identity, the definition it came from, submission data, state and
 * counters, timing, metrics, journal entries and routes. There is no constructor, so every
 * reference-type property, the collections included, stays null until it is set or deserialized.
 */
using Brabefen.Cloud.Core.Interfaces;
using System;
using System.Collections.Generic;

namespace Brabefen.Cloud.Client.JobService.Models
{
    public class JobDetailsDTO
    {
        public Guid id { get; set; }

        public Guid definitionId { get; set ; }

        public string tenancy { get; set; }

        public string flowname { get; set; }

        public ODataPropertyBag<String> flowArgs { get; set; }

        public string name { get; set; }

        public string description { get; set; }

        public string submittedBy { get; set; }

        public string submittedToQueueName { get; set; }

        public DateTimeOffset created { get; set; }

        public DateTimeOffset? modified { get; set; }

        public string verb { get; set; }

        public string state { get; set; }

        public string lastWarning { get; set; }

        public string lastError { get; set; }

        public int warningCount { get; set; }

        public int errorCount { get; set; }

        /// <summary>
        /// started, completed and scheduledFor are nullable, so an absent time is null rather than
        /// a default timestamp.
        /// </summary>
        public DateTimeOffset? started { get; set; }

        public DateTimeOffset? completed { get; set; }

        public DateTimeOffset? scheduledFor { get; set; }

        public Guid flowInstanceId { get; set; }

        public Dictionary<string, object> metrics { get; set; }

        public string viewModel { get; set; }

        public string milestone { get; set; }

        /// <summary>
        /// Journal entries use JobJournalEntryDTO. Null and empty are distinct here because no
        /// default list is created.
        /// </summary>
        public IList<JobJournalEntryDTO> journalEntries { get; set; }

        public List<JobSubmissionRouteDTO> Routes { get; set; }
    }
}
