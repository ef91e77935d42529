/*
 * A custom workflow tracking record, named "JournalEntry", that keeps its job fields in the
 * record's Data dictionary under upper-case keys, so they travel with the record through tracking.
 * Each getter reads its key with TryGetValue, and types with a natural default substitute it when
 * the key is absent. AsEntity converts the record to a JournalEntryEntityDTO for storage. It first
 * runs the DTO's general tracking-record constructor, then copies the typed fields over the
 * result.
 */
using Brabefen.Cloud.Core.Server.Interfaces;

using System;
using System.Activities.Tracking;
using System.Collections.Generic;

namespace Brabefen.Cloud.Core.Server.Compute.Tracking
{
    public class JournalEntry : CustomTrackingRecord, ITenantDataEntity, IJobJournalEntry
    {
       public JournalEntry( ) : base("JournalEntry")
        {
        }

        /// <summary>
        /// The object initializer runs after the DTO constructor, so these values overwrite what it
        /// derived. In particular, JobId comes from the JOBID data entry, not the "JobId"
        /// annotation the constructor checks. Properties is passed by reference, so the DTO and
        /// this record share one dictionary.
        /// </summary>
        public JournalEntryEntityDTO AsEntity()
        {
            return new JournalEntryEntityDTO(this)
            {
                JobId = JobId,
                Tenant = Tenant,
                Created = Created,
                LastModified = LastModified,
                Message = Message,
                EntryType = EntryType,
                Duration = Duration,
                Properties = Properties,
                Milestone = Milestone
            };

        }


        public Guid JobId
        {
            get
            {
                object jobId = null;
                Data.TryGetValue("JOBID", out jobId);
                // A missing entry gives Guid.Empty; a stored object that is not a Guid makes the
                // unboxing cast throw InvalidCastException.
                return (Guid)(jobId ?? Guid.Empty);

            }
            set
            {
                Data["JOBID"] = value; ;
            }
        }

        public string Tenant
        {
            get
            {
                object tenant = null;
                Data.TryGetValue("TENANT", out tenant);
                // Tenant, Milestone and Message return null when their key has never been set.
                return (string)tenant;

            }
            set
            {
                Data["TENANT"] = value;
            }
        }

        public string Milestone
        {
            get
            {
                object milestone = null;
                Data.TryGetValue("MILESTONE", out milestone);
                return (string)milestone;

            }
            set
            {
                Data["MILESTONE"] = value;
            }
        }
        public DateTime? Created
        {
            get
            {
                object created = null;
                Data.TryGetValue("CREATED", out created);
                // Unboxes a stored DateTime, or returns null when the key was never set.
                return (DateTime?)created;

            }
            set
            {
                Data["CREATED"] = value;
            }
        }

        public DateTime? LastModified
        {
            get
            {
                object lastModified = null;
                Data.TryGetValue("LASTMODIFIED", out lastModified);
                return (DateTime?)lastModified;

            }
            set
            {
                Data["LASTMODIFIED"] = value;
            }
        }

        public string Message
        {
            get
            {
                object msg = null;
                Data.TryGetValue("MSG", out msg);
                return (string)msg;

            }
            set
            {
                Data["MSG"] = value; ;
            }
        }

        public EntryType EntryType
        {
            get
            {
                object entryType = null;
                Data.TryGetValue("ENTRYTYPE", out entryType);
                // An absent entry reads as EntryType.Information.
                return (EntryType)(entryType ?? EntryType.Information);
            }
            set
            {
                Data["ENTRYTYPE"] = value;
            }

        }

        public TimeSpan Duration
        {
            get
            {
                object duration = null;
                Data.TryGetValue("DURATION", out duration);
                // An absent entry reads as a zero-length TimeSpan.
                return (TimeSpan) (duration ?? new TimeSpan(0));
            }
            set
            {
                Data["DURATION"] = value;
            }

        }

        public IDictionary<string, string> Properties
        {
            get
            {
                object properties = null;
                Data.TryGetValue("PROPERTIES", out properties);
                // The dictionary is created and stored on first read, so additions to the returned
                // object persist in Data.
                if (properties == null)
                {
                    properties = new Dictionary<string, string>();
                    Data["PROPERTIES"] = properties;
                }
                return (IDictionary<string, string>) (properties);
            }
            set
            {
                // Stores a copy, so later changes to the caller's dictionary do not reach this
                // record; a null value makes the Dictionary constructor throw
                // ArgumentNullException.
                Data["PROPERTIES"] =  new Dictionary<string, string>(value);
            }

        }
    }
}
