/*
 * Buffers job journal entries in a concurrent queue and writes them in batches to a repository
 * that is created lazily. The WriteEntry overloads only enqueue and never touch storage. A timer
 * started in the constructor calls Flush every three seconds while AutoFlush is true, and Dispose
 * stops the timer and runs one last flush. The timer callback and Dispose both lock on the queue
 * object, so a timed flush and the final flush do not overlap, while a direct Flush call takes no
 * lock.
 */
using Brabefen.Cloud.Core.Server.Compute.Tracking;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces.Utilities;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using Brabefen.Cloud.Core.Server.Models;

namespace Brabefen.Cloud.Core.Server.Compute
{
    public class Journal 
        : IJobJournal, IDisposable
    {
        /// <summary>
        /// Created on the first entity that Flush stores, not in the constructor, so building a
        /// Journal opens no storage; the tenant it uses is the one current at construction.
        /// </summary>
        private Lazy<IEntityRepository<JournalEntryEntityDTO>> _jobJournalRepository;
        private Timer _timer;
        /// <summary>
        /// Period of the flush timer: three seconds, passed to the timer as 3000 ms.
        /// </summary>
        private TimeSpan _autoFlushInterval = TimeSpan.FromSeconds(3);
        
        // This is a pager that will store entries queued up for future writes.
        private ConcurrentQueue<IJobJournalEntry> _journalCache = new ConcurrentQueue<IJobJournalEntry>();

        /// <summary>
        /// Supplies the JobId, Tenant and Milestone stamped on entries built from a format string.
        /// </summary>
        private StatusParticipant _status;
        private ICoreServiceFactory _factory;
        private ITraceEventProvider _logger;

        public Journal( 
            ICoreServiceFactory factory, StatusParticipant statusExtension,
            String instanceStorageConfigKey = "InstanceStorage"
            )
        {
            // Initialize our Log Business
            {
                Guard.ArgumentNotNull(factory, "factory");
                _factory = factory;
                // Read now and captured by the lazy factory below, so a later change of current
                // tenant does not change where entries are stored.
                var _tenant = factory.GetTenantProvider().CurrentTenant;
                _logger = factory.GetTraceManager().WorkflowComponent;

                Guard.ArgumentNotNull(statusExtension, "statusExtension");
                _status = statusExtension;

                _jobJournalRepository = new Lazy<IEntityRepository<JournalEntryEntityDTO>>(() =>
                {
                    return _factory.GetRepository<JournalEntryEntityDTO>(_tenant, instanceStorageConfigKey);
                });
            }

            // Initialize our Flush Timer
            AutoFlush = true;
            // Due time 0 makes the first tick run at once on a pool thread; AutoFlush is already
            // true by then, so that tick flushes whatever has been queued.
            _timer = new Timer(AutoFlushHandler, null, 0, (int)_autoFlushInterval.TotalMilliseconds);
        }

        #region Writing-Related Methods

        /// <summary>
        /// Add a journal entry object to the write queue.
        /// </summary>
        /// <param name="entry"></param>
        public void WriteEntry(IJobJournalEntry entry)
        {
            Guard.ArgumentNotNull((System.Activities.Tracking.CustomTrackingRecord)entry, "entry");

            // Only enqueues; the entry reaches storage on a later flush, and only if it is a
            // JournalEntry.
            _journalCache.Enqueue(entry);
        }

        /// <summary>
        /// Add a message to the write queue.
        /// </summary>
        /// <param name="format"></param>
        /// <param name="parameters"></param>
        public void WriteEntry(string format, params object[] parameters)
        {
            WriteEntry(EntryType.Information, format, parameters);
        }

        /// <summary>
        /// Add a message to the write queue with a specified message type.
        /// </summary>
        /// <param name="entryType"></param>
        /// <param name="format"></param>
        /// <param name="parameters"></param>
        public void WriteEntry(EntryType entryType, string format, params object[] parameters)
        {
            // Formatted now, so the message reflects the arguments at call time; a mismatch
            // between placeholders and arguments throws here and nothing is queued.
            string data = string.Format(format, parameters);

            // Job fields are copied from the status participant when the entry is written, not
            // when it is flushed, so a later milestone change does not relabel it.
            var entry = new JournalEntry
            {
                JobId = _status.JobId,
                Tenant = _status.Tenant,
                Milestone = _status.Milestone,
                Message = data,
                EntryType = entryType
            };

            _journalCache.Enqueue(entry);
        }

        #endregion

        #region Writer-related Methods

        /// <summary>
        /// The amount of Entries that are queued up to be written to disk.
        /// </summary>
        public int CachedEntryCount
        {
            get
            {
                return _journalCache.Count;
            }
        }

        /// <summary>
        /// Forces an immediate flush from cache to disk.
        /// </summary>
        public bool Flush()
        {
            try
            {
                Guard.ArgumentNotNull(_journalCache, "_journalCache");
                Guard.ArgumentNotNull(_logger, "_logger");
                Guard.ArgumentNotNull(_jobJournalRepository, "_jobJournalRepository");

                // The count snapshot bounds the loop: with 5 entries queued and 2 added mid-flush,
                // 5 are handled now and the other 2 wait for the next tick.
                int n = CachedEntryCount;

                while (n-- > 0)
                {
                    IJobJournalEntry outValue = null;
                    if (!_journalCache.TryDequeue(out outValue))
                    {
                        // The queue was drained by a concurrent flush, so nothing is left to do.
                        return true;
                    }

                    if (outValue == null)
                    {
                        _logger.TraceWarning("Journal.Flush found 'NULL' journal entry in the write buffer and skipped it.");
                        continue;
                    }

                    // Only a JournalEntry can be turned into a stored entity; other
                    // IJobJournalEntry types are logged and dropped.
                    var jpe_Entry = outValue as JournalEntry;
                    if (jpe_Entry == null)
                    {
                        _logger.TraceWarning("Journal.Flush found a journal entry type '{0}' in the write buffer that could not be converted into a JournalEntry and skipped it.", outValue.GetType().FullName);
                        continue;
                    }

                    JournalEntryEntityDTO entity = jpe_Entry.AsEntity();
                    if (entity == null)
                    {
                        _logger.TraceWarning("Journal.Flush found a journal entry type '{0}' in the write buffer that could not be converted into a JournalEntryEntityDTO and skipped it.", outValue.GetType().FullName);
                        continue;
                    }

                    Guard.ArgumentNotNull(_jobJournalRepository.Value, "_jobJournalRepository.Value");
                    _jobJournalRepository.Value.Add(entity);
                }

                return true;
            }
            catch (Exception ex)
            {
                // Any failure ends this pass; entries still in the queue stay there for the next
                // flush.
                _logger.TraceError(ex);
                return false;
            }
        }

        /// <summary>
        /// When false, the timer keeps ticking but its handler does nothing; Flush and Dispose
        /// still write.
        /// </summary>
        public bool AutoFlush { get; set; }

        private void AutoFlushHandler(object state)
        {
            if (AutoFlush)
            {
                // TryEnter lets a tick that finds another flush holding the lock skip instead of
                // waiting behind it; the entries are picked up on a later tick.
                if (Monitor.TryEnter(_journalCache))
                {
                    try
                    {
                        Flush();
                    }
                    finally
                    {
                        Monitor.Exit(_journalCache);
                    }
                }
            }
        }

        #endregion

        #region IDisposable Members

        public void Dispose()
        {
            if (_timer != null)
            {
                // The timer is stopped before the final flush so no new tick starts; a tick
                // already inside its flush holds the lock, so the flush below waits for it.
                _timer.Dispose();
                _timer = null;
            }

            lock (_journalCache)
            {
                Flush();
            }
        }

        #endregion

    }




}
