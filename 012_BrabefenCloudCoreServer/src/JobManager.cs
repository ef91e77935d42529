/*
 * Tracks jobs through their lifecycle. It stores job messages, job definitions, schedules, journal
 * entries and pending bookmarks in entity repositories, puts jobs onto a job queue, and sends
 * suspend and abort commands onto a separate command queue. Every repository and queue is built
 * lazily from the factory and scoped to one storage scope, which defaults to the current tenant.
 * Scheduling runs in two steps: the definition-and-schedule Submit overload stores a definition, a
 * schedule and a link row, and LaunchScheduled later turns due links into queued jobs and moves
 * old finished runs into tombstones. Resume, Suspend, Abort and Delete check the job's status, its
 * flow instance and its recorded queue name before they change Status and Verb and enqueue.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;

using Microsoft.Practices.Unity;

using Brabefen.Cloud.Core.Client.Helper.Contract;
using Brabefen.Cloud.Core.Server.Constants;
using Brabefen.Cloud.Core.Server.Compute;
using Brabefen.Cloud.Core.Server.Instrumentation;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces.Utilities;
using Brabefen.Cloud.Core.Server.Models;
using Brabefen.Cloud.Core.Server.Models.Mappers;
using Brabefen.Cloud.Core.Server.Repositories;
using Brabefen.Cloud.Core.Server.Storage;
using Brabefen.Cloud.Core.Server.Utilities;
using Brabefen.Cloud.Core.Server.Workflows.Services;
using System.Net;

using Brabefen.Cloud.Platform.Kernel;

using System.Web.Script.Serialization;

namespace Brabefen.Cloud.Core.Server
{
    [Obsolete("JobManager is obsolete, instead please use the JobServiceClient to access Job data through the supported REST interface.")]
    public class JobManager
    {
        public const int MaximumJobRetryCount = 5;
        public const int MaximumReplyRetryCount = 5;

        /// <summary>
        /// Each repository and queue sits behind a Lazy, so the factory is asked for nothing until
        /// first use; Lazy's default thread-safe mode builds each value once even when several
        /// threads touch it at the same time.
        /// </summary>
        private Lazy<IEntityRepository<FlowInstance>> _flowInstanceRepository;
        private Lazy<IEntityRepository<JobMessage>> _jobRepository;
        /// <summary>
        /// Holds the same JobMessage type as _jobRepository, but reads through an uncommitted
        /// reader (see ComposeNonLockingReadRepo), so the scans in TrimScheduledHistory and
        /// GetStalledJobs take no locks and may see rows that are not yet committed.
        /// </summary>
        private Lazy<IEntityRepository<JobMessage>> _jobUncommittedRepository;
        private Lazy<IEntityRepository<JournalEntryEntityDTO>> _jobJournalRepository;
        private Lazy<IEntityRepository<BookmarkPendingEntityDTO>> _jobBookmarkRepository;
        private Lazy<IEntityRepository<Schedule>> _scheduleRepository;
        private Lazy<IEntityRepository<ScheduledJobDefinition>> _scheduledJobDefinitionRepository;
        private Lazy<IEntityRepository<JobDefinition>> _jobDefinitionRepository;
        private Lazy<IEntityRepository<JobTombstone>> _jobTombstoneRepository;
        private Lazy<IQueue<JobMessage>> _jobQueue;
        private Lazy<IQueue<JobCommandMessage>> _jobCommandQueue;
        /// <summary>
        /// Queue this manager puts jobs onto. Submit stamps it on each job as SubmittedToQueueName,
        /// and Resume, Suspend, Abort and Delete refuse any job whose stamp differs from it.
        /// </summary>
        private string _queueName;
        private string _commandQueueName;
        private readonly ICoreServiceFactory _factory;
        private readonly ITraceEventProvider _logger;
        private readonly IConfigurationManager _config;

        /// <summary>
        /// Default age of a heartbeat before a job counts as stalled. The constructor replaces it
        /// when the StalledJobThresholdInMinutes setting parses as an integer.
        /// </summary>
        private TimeSpan _stalledJobThreshold = TimeSpan.FromMinutes(2);
        private string _instanceStorageConfigKey;

        /// <summary>
        /// Uses the tenant that is current at construction time as the storage scope, so every
        /// later call from this instance reads and writes that tenant's data even if the current
        /// tenant changes afterwards.
        /// </summary>
        public JobManager(
            ICoreServiceFactory factory,
            string queueName = "jobs",
            string instanceStorageConfigKey = "InstanceStorage",
            string commandQueueName = "jobs-cmd")
            : this(factory.GetTenantProvider().CurrentTenant, factory, queueName, instanceStorageConfigKey, commandQueueName)
        {
        }

        public JobManager(
            string storageScope,
            ICoreServiceFactory factory,
            string queueName = "jobs",
            string instanceStorageConfigKey = "InstanceStorage",
            string commandQueueName = "jobs-cmd")
        {
            // Checked first because the trace manager, configuration and every lazy factory below
            // depend on the factory.
            Guard.ArgumentNotNull(factory, "factory");

            this._factory = factory;
            this._logger = factory.GetTraceManager()["WorkerRoleComponent"];
            this._config = factory.GetConfigurationManager();
            this._instanceStorageConfigKey = instanceStorageConfigKey;
            this._queueName = queueName;
            this._commandQueueName = commandQueueName;

            // Flow instances always come from the "core" scope, unlike the other repositories,
            // which use storageScope; WorkflowInstanceExists and GetRelatedFlowInstance look there
            // whatever tenant scope this manager was given.
            _flowInstanceRepository = new Lazy<IEntityRepository<FlowInstance>>(() => (_factory.GetRepository<FlowInstance>("core", instanceStorageConfigKey)));
            _jobDefinitionRepository = new Lazy<IEntityRepository<JobDefinition>>(() => _factory.GetRepository<JobDefinition>(storageScope, instanceStorageConfigKey));
            _jobRepository = new Lazy<IEntityRepository<JobMessage>>(() => _factory.GetRepository<JobMessage>(storageScope, instanceStorageConfigKey));
            // Built by ComposeNonLockingReadRepo on first use, so the storage setting is read at
            // that moment, not at construction.
            _jobUncommittedRepository = new Lazy<IEntityRepository<JobMessage>>(() => ComposeNonLockingReadRepo(storageScope));
            _jobJournalRepository = new Lazy<IEntityRepository<JournalEntryEntityDTO>>(() => _factory.GetRepository<JournalEntryEntityDTO>(storageScope, instanceStorageConfigKey));
            _scheduleRepository = new Lazy<IEntityRepository<Schedule>>(() => _factory.GetRepository<Schedule>(storageScope, instanceStorageConfigKey));
            _scheduledJobDefinitionRepository = new Lazy<IEntityRepository<ScheduledJobDefinition>>(() => _factory.GetRepository<ScheduledJobDefinition>(storageScope, instanceStorageConfigKey));
            _jobBookmarkRepository = new Lazy<IEntityRepository<BookmarkPendingEntityDTO>>(() => _factory.GetRepository<BookmarkPendingEntityDTO>(storageScope, instanceStorageConfigKey));
            _jobTombstoneRepository = new Lazy<IEntityRepository<JobTombstone>>(() => _factory.GetRepository<JobTombstone>(storageScope, instanceStorageConfigKey));
            _jobQueue = new Lazy<IQueue<JobMessage>>(() =>
                                                     {
                                                         var queueProvider = _factory.GetQueueProvider("core");
                                                         var jobsQueue = queueProvider.GetQueue<JobMessage>(queueName);
                                                         // Get-or-create: when the provider has no queue by
                                                         // that name, it is created. Because this runs inside
                                                         // the Lazy, the lookup happens once per manager.
                                                         return jobsQueue ?? queueProvider.CreateQueue<JobMessage>(queueName);
                                                     });
            _jobCommandQueue = new Lazy<IQueue<JobCommandMessage>>(() =>
                                                                {
                                                                    var queueProvider = _factory.GetQueueProvider("core");
                                                                    // Reads the _commandQueueName field instead of the
                                                                    // captured parameter; both hold the same value
                                                                    // because the field is assigned above and never
                                                                    // changed.
                                                                    var jobsCmdQueue = queueProvider.GetQueue<JobCommandMessage>(_commandQueueName);
                                                                    return jobsCmdQueue ?? queueProvider.CreateQueue<JobCommandMessage>(_commandQueueName);
                                                                });

            int stalledJobTimeOut;
            // A missing or non-numeric setting keeps the 2-minute default. For example "10" gives
            // 10 minutes. A negative value such as "-5" pushes the StalledJobThreshold cut-off 5
            // minutes into the future.
            if (Int32.TryParse(_config.GetSetting("StalledJobThresholdInMinutes"), out stalledJobTimeOut))
            {
                _stalledJobThreshold = TimeSpan.FromMinutes(stalledJobTimeOut);
            }
        }

        /// <summary>
        /// Return the FlowInstance referenced by the JobMessage, null if job message has empty FlowInstanceGuid.
        /// </summary>
        /// <param name="job"></param>
        /// <returns></returns>
        internal FlowInstance GetRelatedFlowInstance(JobMessage job)
        {
            // A null job, or a job whose FlowInstanceId is Guid.Empty, is rejected by these guards
            // before any fetch. Otherwise the result is whatever the "core" flow instance
            // repository returns for that Id.
            Guard.ArgumentNotNull(job, "job");
            Guard.ArgumentNotDefaultValue(job.FlowInstanceId, "job.flowInstanceId");

            // Fetch is keyed by a probe entity that carries only the Id. The same pattern is used
            // for every lookup in this class.
            return _flowInstanceRepository.Value.Fetch(new FlowInstance { Id = job.FlowInstanceId});
        }

        /// <summary>
        /// Perform a single Job Submission by putting a Job Message into the Requested Queue
        /// </summary>
        /// <param name="job"></param>
        /// <returns></returns>
        public bool Submit(JobMessage job)
        {
            // The message must carry a flow name and a non-empty Id. Tenant, submitter and queue
            // name are filled in below, so callers need not set them.
            Guard.ArgumentNotNull(job, "Job");
            Guard.ArgumentNotNullOrEmptyString(job.FlowName, "FlowName");
            Guard.ArgumentNotDefaultValue(job.Id, "Id");

            if (job.UserContext == null)
            {
                job.UserContext = new UserContext(_factory.GetUserContextProvider());
            }

            // Tenant and SubmittedBy are always overwritten from the user context, even when the
            // caller set them, so jobs can only be stored under the context's tenant and user.
            job.Tenant = job.UserContext.CurrentTenant;
            job.SubmittedBy = job.UserContext.UserName;

            // Only filled when blank. LaunchScheduled sets InitiatedBy before it calls Submit, so
            // its "Scheduler" (or custom) value is kept.
            if (string.IsNullOrEmpty(job.InitiatedBy))
            {
                job.InitiatedBy = job.SubmittedBy;
            }

            try
            {
                // Status and queue name are set before the row is written, so the stored row and
                // the queued message both say Queued on this queue.
                job.Status = WellKnownJobStates.Queued;
                job.SubmittedToQueueName = _queueName;

                // Upsert by Id. A new Id adds a row; an existing Id goes through UpdateJob, which
                // rewrites the whole stored entity with this message, including the fresh Queued
                // status.
                if (_jobRepository.Value.Fetch(new JobMessage { Id = job.Id }) == null)
                {
                    _jobRepository.Value.Add(job);
                }
                else
                {
                    UpdateJob(job);
                }

                // Enqueued only after the row is written. If Put throws, the row stays stored as
                // Queued and the exception reaches the caller after it is logged.
                _jobQueue.Value.Put(job);
            }
            catch (Exception ex)
            {
                _logger.TraceError("JobManager failed to submit Job {0} with error message: {1}", job ?? "null", ex.Message);
                _logger.TraceError(ex);
                throw;
            }

            return true;
        }

        [Obsolete("Please use the overload that takes a JobDefinition directly or use the REST endpoint for submitting a job instead.")]
        public bool Submit(JobMessage jobMessage, Schedule schedule)
        {
            // Builds a definition from the message and hands it to the scheduling overload, so a
            // message-based schedule follows exactly the same path.
            return Submit(jobMessage.CreateJobDefinition(), schedule);
        }

        /// <summary>
        /// Perform a Scheduling of the Job Message by Persisting the Schedule to the ScheduleRepository, picked up by a Timer Task
        /// </summary>
        /// <returns></returns>
        public bool Submit(JobDefinition jobDefinition, Schedule schedule)
        {
            // Both the definition and the schedule are required, and the definition needs a flow
            // name and a non-empty Id. As in Submit(JobMessage), tenant and submitter are then
            // taken from the user context.
            Guard.ArgumentNotNull(jobDefinition, "jobDefinition");
            Guard.ArgumentNotNull(schedule, "Schedule");
            Guard.ArgumentNotNullOrEmptyString(jobDefinition.FlowName, "FlowName");
            Guard.ArgumentNotDefaultValue(jobDefinition.Id, "Id");

            if (jobDefinition.UserContext == null)
            {
                jobDefinition.UserContext = new UserContext(_factory.GetUserContextProvider());
            }

            jobDefinition.Tenant = jobDefinition.UserContext.CurrentTenant;
            jobDefinition.SubmittedBy = jobDefinition.UserContext.UserName;

            try
            {
                // Validity is decided by Schedule.IsValid. Only the exception type and its text
                // differ between one-time and recurring schedules; either way nothing has been
                // stored yet when it throws.
                if (!schedule.IsValid())
                {
                    if (schedule.ScheduleType == ScheduleType.OneTime)
                    {
                        throw new Exception("Scheduled time is in the past or scheduled begin date must fall within the next two weeks." + HttpStatusCode.BadRequest);
                    }
                    else
                    {
                        throw new ArgumentOutOfRangeException("Invalid Schedule supplied for JobManager.Schedule() call, Note - scheduled begin date must fall within the next two weeks." + HttpStatusCode.BadRequest);
                    }
                }

                // Writes the definition Id into the schedule's execution properties, replacing any
                // earlier value, so each schedule row names the definition it belongs to.
                if (schedule.ExecutionProperties.ContainsKey("JobDefinitionId"))
                {
                    schedule.ExecutionProperties["JobDefinitionId"] = jobDefinition.Id.ToString();
                }
                else
                {
                    schedule.ExecutionProperties.Add("JobDefinitionId", jobDefinition.Id.ToString());
                }

                jobDefinition.Status = WellKnownJobStates.Scheduled;

                // The fetched copy is used only to tell add from update and to find the existing
                // schedules. The stored definition is then replaced by the caller's object.
                var jobDefResult = _jobDefinitionRepository.Value.Fetch(new JobDefinition { Id = jobDefinition.Id });

                if (jobDefResult == null)
                {
                    _jobDefinitionRepository.Value.Add(jobDefinition);
                }
                else
                {
                    // Rescheduling an existing definition disables every earlier schedule that is
                    // not already Historical. LaunchScheduled queries only Enabled schedules, so
                    // after this call only the schedule added below can fire for the definition.
                    _jobDefinitionRepository.Value.Update(jobDefinition);
                    
                    var curScheduleDefinitions = GetJobDefinitionSchedules(jobDefResult.Id);

                    if (curScheduleDefinitions != null)
                    {
                        foreach (var currentSchedule in curScheduleDefinitions)
                        {
                            if (currentSchedule.State != ScheduleState.Historical)
                            {
                                currentSchedule.State = ScheduleState.Disabled;
                                _scheduleRepository.Value.Update(currentSchedule);
                            }
                        }
                    }
                }

                // The schedule is stored with whatever State the caller gave it, and
                // LaunchScheduled picks it up only if that State is Enabled. The link row, by
                // contrast, is always created Enabled.
                _scheduleRepository.Value.Add(schedule);
                _scheduledJobDefinitionRepository.Value.Add(new ScheduledJobDefinition { JobDefinitionId = jobDefinition.Id, ScheduleId = schedule.Id, State = ScheduleState.Enabled });
            }
            catch (Exception ex)
            {
                _logger.TraceError(ex);
                throw;
            }

            return true;
        }

        /// <summary>
        /// Perform a Batch Launch of any Schedules that are due to be fired off.  Intended to be called once / minute by the Timer Task.
        /// </summary>
        /// <returns></returns>
        public IEnumerable<ScheduledJobDefinition> LaunchScheduled()
        {
            // Same as the overload below, with every job it launches marked as initiated by
            // "Scheduler".
            return LaunchScheduled("Scheduler");
        }

        /// <summary>
        /// Overloaded to add custom "InitiatedBy" user name for Scheduled Job instances
        /// </summary>
        /// <returns></returns>
        public IEnumerable<ScheduledJobDefinition> LaunchScheduled(string initiatedBy)
        {
            // Runs a single pass over all Enabled schedules and returns the link rows whose jobs
            // were submitted. A schedule that fails is logged and skipped, so one bad schedule
            // does not stop the others.
            var processedSchedules = new List<ScheduledJobDefinition>();

            IEnumerable<Schedule> currentSchedule = _scheduleRepository.Value.FindWhere(FilterBuilder.IsEqual("State", (int)ScheduleState.Enabled));
            foreach (var sched in currentSchedule)
            {
                try
                {
                    DateTime? nextexecution = sched.GetNextExecution();
                    // Fires only when a next execution exists and lies strictly before now. For
                    // example, next execution 10:00 and now 10:00:30 fires; a null next execution
                    // never fires.
                    if (nextexecution != null && nextexecution < DateTime.UtcNow)
                    {
                        // Filtered by schedule Id alone, so every link row of a due schedule is
                        // launched, whatever the link's own State.
                        var jobsToBeStarted = _scheduledJobDefinitionRepository.Value.FindWhere(FilterBuilder.IsEqual("ScheduleId", sched.Id));

                        foreach (var scheduledJob in jobsToBeStarted)
                        {
                            bool reschedule = true;

                            // we need to create and run an instance of this JobDefinition
                            var jobDefinition = _jobDefinitionRepository.Value.Fetch(new JobDefinition { Id = scheduledJob.JobDefinitionId });

                            // A link whose definition is gone is skipped with a warning. Neither
                            // the schedule nor the link is updated for it, so it is found again on
                            // the next pass.
                            if (null == jobDefinition)
                            {
                                _logger.TraceWarning("Job Definition could not be found for scheduleId: '{0}' jobDefinitionId: '{1}' (Skipped)", scheduledJob.ScheduleId, scheduledJob.JobDefinitionId);
                                continue;
                            }

                            // A fresh job message is created from the stored definition on every
                            // firing. Its queue name and initiator are set before Submit so that
                            // Submit keeps InitiatedBy.
                            var job = jobDefinition.CreateJobMessage();
                            job.SubmittedToQueueName = _queueName;
                            job.InitiatedBy = initiatedBy;

                            // Submit rethrows its errors. They land in the per-schedule catch
                            // below, which skips the remaining links of this schedule for this
                            // pass.
                            Submit(job);

                            // Set and saved once for each launched link, so a schedule with
                            // several links is written once per link.
                            sched.LastExecuted = DateTime.UtcNow;
                            // A one-time schedule and its link are moved to Historical after
                            // firing. The link is saved here and the schedule at the next save, so
                            // the schedule drops out of the Enabled query on the next pass.
                            if (sched.ScheduleType == ScheduleType.OneTime)
                            {
                                reschedule = false;
                                sched.State = ScheduleState.Historical;
                                scheduledJob.State = ScheduleState.Historical;
                                _scheduledJobDefinitionRepository.Value.Update(scheduledJob);
                            }

                            _scheduleRepository.Value.Update(sched);

                            processedSchedules.Add(scheduledJob);

                            // Only recurring schedules trim old runs. A trim failure is logged but
                            // not rethrown, so the job that was just launched still counts as
                            // processed.
                            if (reschedule)
                            {
                                try
                                {
                                    TrimScheduledHistory(jobDefinition, sched);
                                }
                                catch (Exception e)
                                {
                                    _logger.TraceError(new Exception(string.Format("JobManager could not trim scheduled history of scheduled jobs for definition: {0}.  Error was:{1} ", jobDefinition.Id, e.Message), e));
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Catches per schedule, so a failure in one schedule is logged and the loop
                    // moves on to the next enabled schedule.
                    _logger.TraceError("JobManager could not launch jobs for schedule with id: {0} with the follow exception {1}", sched.Id, ex);                    
                }
            }


            return processedSchedules;
        }

        /// <summary>
        /// Keeps the newest finished runs of a definition and sends older ones through TrimJob. The
        /// count it returns includes every job visited past the limit, including ones whose trim
        /// threw or was refused.
        /// </summary>
        private int TrimScheduledHistory(JobDefinition def, Schedule sched)
        {
            int trimmedItemCount = 0;
            Guard.ArgumentNotNull(def, "JobDefinition");
            _logger.TraceIn(def.Id);

            try
            {
                // we only trim the old historical data for Aborted, Completed, or Error jobs
                var jobsSortedByMostRecentFirst = _jobUncommittedRepository.Value.FindWhere(
                    FilterBuilder.And(
                        FilterBuilder.IsEqual("DefinitionId", def.Id),
                        FilterBuilder.Or(
                            FilterBuilder.IsEqual("Status", WellKnownJobStates.Completed),
                            FilterBuilder.IsEqual("Status", WellKnownJobStates.Aborted),
                            FilterBuilder.IsEqual("Status", WellKnownJobStates.Error)
                                        )
                                    )
                                    )
                                   .OrderByDescending((JobMessage msg) => msg.Created);

                // Skips the newest HistoryLimit jobs (99 when the schedule sets none) and trims
                // the rest. For example, HistoryLimit 3 with 5 finished jobs trims the 2 oldest.
                // The newest-first sort is done in memory on what the uncommitted reader returns.
                foreach (var jobToStub in jobsSortedByMostRecentFirst.Skip(sched.HistoryLimit ?? 99))
                {
                    // Each trim is logged under the trimmed job's Id as correlation id. The
                    // finally block puts the previous id back even when TrimJob throws.
                    var oldCorrelationId = InstrumentationUtility.SetCorrelationId(jobToStub.Id.ToString());
                    try
                    {
                        try
                        {
                            // force is false, so TrimJob still checks the status it is given,
                            // although the query above already limits jobs to Completed, Aborted
                            // or Error.
                            TrimJob(jobToStub, false);
                        }
                        catch (Exception e)
                        {
                            _logger.TraceError(new Exception(string.Format("JobManager could not trim old run data from job {0}...", jobToStub), e));
                        }
                    }
                    finally
                    {
                        InstrumentationUtility.SetCorrelationId(oldCorrelationId);
                    }

                    trimmedItemCount++;
                }

                _scheduleRepository.Value.Update(sched);
            }
            catch (Exception ex)
            {
                // Errors in the query or the schedule save are rethrown here, after logging.
                // LaunchScheduled catches them around its TrimScheduledHistory call.
                _logger.TraceError(new Exception("JobManager failed to iterate and trim old scheduled job run data...", ex));
                throw;
            }
            finally
            {
                _logger.TraceOut(def.Id);
            }
            return trimmedItemCount;
        }

        /// <summary>
        /// Move the Complete Job Message data from the JobMessagees table into the JobTombstones table, and remove the historical Journal Entries stored for the job.
        /// </summary>
        /// <param name="jobToStub"></param>
        /// <returns></returns>
        private bool TrimJob(JobMessage jobToStub, bool force)
        {
            // Unless force is set, the job's Status must be final by WellKnownJobStates.IsFinal;
            // otherwise a warning is logged and false is returned with nothing changed.
            Guard.ArgumentNotNull(jobToStub, "JobMessage");
            _logger.TraceIn(jobToStub.Id);

            try
            {
                // we can only trim historical jobs that are finished / aborted
                if (!force && !WellKnownJobStates.IsFinal(jobToStub.Status))
                {
                    _logger.TraceWarning("Old Job {0} failed to move to JobTombstones table because it had status: {1}.", jobToStub, jobToStub.Status);
                    return false;
                }
                // purge the journal table
                _logger.TraceInfo("Removing Job {0} Journal Data.", jobToStub);

                // Deletes every journal row for the job in one filtered call and logs how many
                // rows it removed.
                int numberOfEntriesRemoved = _jobJournalRepository.Value.Delete(FilterBuilder.QueryOptions(null, FilterBuilder.IsEqual("JobId", jobToStub.Id), null));
                _logger.TraceInfo("Removed Job {0} Journal Data. ({1} records removed)", jobToStub, numberOfEntriesRemoved);

                // The steps run in a fixed order: journal rows first, then the tombstone add, then
                // the job row delete. A failure part way leaves the earlier steps done; for
                // example, if the tombstone add fails, the journal is already gone and the job row
                // remains.
                _logger.TraceInfo("Moving Job {0} to JobTombstones table.", jobToStub);
                // move job meta data out of Jobs table into Tombstones Table
                _jobTombstoneRepository.Value.Add(jobToStub.CreateJobTombstone());

                // delete from main job msgs table
                _jobRepository.Value.Delete(jobToStub);

                _logger.TraceInfo("Moved Job {0} to JobTombstones table.", jobToStub);
            }
            catch (Exception ex)
            {
                _logger.TraceError(new Exception("JobManager could not trim scheduled job...", ex));
                throw;
            }
            finally
            {
                _logger.TraceOut(jobToStub.Id);
            }
            return true;
        }

        /// <summary>
        /// Only update the current <code>Status</code> and <code>Verb</code> attributes of the JobMessage asset.  (for use with commands/feedback operations of the JobExecutor)
        /// </summary>
        /// <param name="job"></param>
        private void UpdateJobCmd(JobMessage job)
        {
            // Writes only the Status and Verb columns, leaving every other stored column as it is.
            // UpdateJob, by contrast, writes the whole entity.
            var propsToUpdate = new List<string> { JobMessageProps.Status, JobMessageProps.Verb };
            _jobRepository.Value.UpdateProperties(job, propsToUpdate);
        }

        /// <summary>
        /// Perform a Job Resume by Re-Inserting it into the Job Queue for execution
        /// </summary>
        /// <param name="jobId"></param>
        /// <returns></returns>
        public bool Resume(Guid jobId)
        {
            // Loads the stored row by Id and applies the full resume checks to it.
            var job = _jobRepository.Value.Fetch(new JobMessage { Id = jobId });
            return Resume(job);
        }

        /// <summary>
        /// Accepts Suspended, Aborting or Stalled jobs whose flow instance exists and that were
        /// submitted to this manager's queue. It clears any auto-resume data, writes four columns
        /// and puts the job back on the job queue. isAutoResumed only adds a journal entry.
        /// </summary>
        public bool Resume(JobMessage job, bool isAutoResumed = false)
        {
            Guard.ArgumentNotNullOrEmptyString(job.Tenant, "Tenant");
            Guard.ArgumentNotNullOrEmptyString(job.SubmittedBy, "SubmittedBy");
            Guard.ArgumentNotNullOrEmptyString(job.FlowName, "FlowName");
            Guard.ArgumentNotDefaultValue(job.Id, "Id");
            Guard.ArgumentNotDefaultValue(job.FlowInstanceId, "FlowInstanceId");
            Guard.ArgumentNotNullOrEmptyString(job.SubmittedToQueueName, "SubmittedToQueueName");

            // we can only resume jobs that are suspended
            if (!CanBeResumed(job))
            {
                throw new InvalidOperationException(string.Format("Only jobs that are suspended can be resumed. This job status is: '{0}'", job.Status));
            }

            // The flow instance is looked up in the "core" repository, so a job whose instance row
            // is missing cannot be resumed.
            if (!WorkflowInstanceExists(job.FlowInstanceId))
            {
                throw new InvalidOperationException(string.Format("Only Jobs that reference an existing FlowInstanceId can be resumed. This job FlowInstanceId was: '{0}'", job.FlowInstanceId));
            }

            try
            {
                if (job.SubmittedToQueueName != _queueName)
                {
                    throw new InvalidOperationException(string.Format("Job was previously submitted to a dedicated queue '{0}' and cannot be resumed on the '{1}' job queue.\nPlease resume the Job on the original queue.", job.SubmittedToQueueName, _queueName));
                }

                // An Aborting job keeps its status, so when Abort resumes a suspended job the
                // worker still sees Aborting; any other status becomes Queued.
                if (!job.Status.Equals(WellKnownJobStates.Aborting))
                {
                    // explicitly set the status to queued, so that the job can be picked up by a worker after being re-queued
                    job.Status = WellKnownJobStates.Queued;
                }
                // explicitly set the verb to resume
                job.Verb = "resume";

                // Clearing AutoResume stops the job from matching GetAutoSuspendJobs again.
                // SuspendType is cleared only on this branch, so a job without AutoResume keeps
                // its SuspendType.
                if (job.AutoResume != null)
                {
                    job.AutoResume = null;

                    if (!String.IsNullOrWhiteSpace(job.SuspendType))
                    {
                        job.SuspendType = null;
                    }
                }

                // AutoResume and SuspendType are always in the update list, so their current
                // values are written even when this call did not change them.
                var propsToUpdate = new List<string> { JobMessageProps.Status, JobMessageProps.Verb, JobMessageProps.AutoResume, JobMessageProps.SuspendType };

                _jobRepository.Value.UpdateProperties(job, propsToUpdate);

                // Put happens after the row update, so a worker taking the message reads the new
                // Status and Verb.
                _jobQueue.Value.Put(job);

                // The journal entry is written only for system-driven resumes. All three
                // timestamps are UTC, and Milestone is copied from the job so the entry lines up
                // with the job's progress.
                if (isAutoResumed)
                {
                    AddJobJournal(new JournalEntryEntityDTO
                    {
                        Id = Guid.NewGuid(),
                        JobId = job.Id,
                        Tenant = job.Tenant,
                        EventTime = DateTime.Now.ToUniversalTime(),
                        Created = DateTime.Now.ToUniversalTime(),
                        LastModified = DateTime.Now.ToUniversalTime(),
                        Message = "Job auto resumed by the system.",
                        EntryType = EntryType.ServerMessage,
                        Milestone = job.Milestone,
                        HostName = Environment.MachineName
                    });
                }
            }
            catch (Exception e)
            {
                _logger.TraceError(e);
                throw;
            }

            return true;
        }

        /// <summary>
        /// Perform a Job Suspend by putting a Suspend Message into the Command Queue associated with this Flow Instance
        /// </summary>
        /// <param name="jobId"></param>
        /// <returns></returns>
        public bool Suspend(Guid jobId)
        {
            // Loads the stored row by Id and applies the full suspend checks to it.
            var job = _jobRepository.Value.Fetch(new JobMessage { Id = jobId });
            return Suspend(job);
        }

        /// <summary>
        /// Perform a Job Suspend by putting a Suspend Message into the Command Queue associated with this Flow Instance
        /// </summary>
        /// <returns>boolean</returns>
        public bool Suspend(JobMessage job)
        {
            // The command is enqueued inside SuspendJobProcess before Status and Verb are saved,
            // so a worker can receive the suspend command before the stored row shows Suspending.
            SuspendJobProcess(job);
            UpdateJobCmd(job);
            return true;
        }

        /// <summary>
        /// Perform an Auto Suspend by putting a Suspend Message into the Command Queue associated with this Flow Instance
        /// </summary>
        /// <param name="suspendType"></param>
        /// <returns>boolean</returns>
        public bool AutoSuspend(JobMessage job, string suspendType)
        {
            // Turns the suspend type into a resume delay and suspends with it. A type that
            // SuspendTypeToDuration does not recognise gives a null delay, so no AutoResume time
            // is sent.
            TimeSpan? resumeAfter = this.SuspendTypeToDuration(suspendType);
            AutoSuspend(job, suspendType, resumeAfter);
            return true;
        }

        /// <summary>
        /// Only DailyLimitExceeded and ServiceFailed map to a delay, read from configuration as
        /// hours and minutes. For example "24" gives 24 hours. A missing setting converts to 0, a
        /// zero delay; a non-numeric value or one above 32767 makes Convert.ToInt16 throw.
        /// </summary>
        public TimeSpan? SuspendTypeToDuration(string suspendType)
        {
            TimeSpan? resumeAfter = null;

            if (suspendType == WellKnownModel.SuspendTypes.DailyLimitExceeded)
            {
                var autoResumeJobInHours = Convert.ToInt16(_config.GetSetting(ConfigurationKeys.AutoResumeJobInHours));
                resumeAfter = TimeSpan.FromHours(autoResumeJobInHours);
            }
            else if (suspendType == WellKnownModel.SuspendTypes.ServiceFailed)
            {
                var autoResumeJobInMinutes = Convert.ToInt16(_config.GetSetting(ConfigurationKeys.ServiceFailAutoResumeTimeInMinutes));
                resumeAfter = TimeSpan.FromMinutes(autoResumeJobInMinutes);
            }

            return resumeAfter;
        }

        /// <summary>
        /// Suspends the job with an absolute UTC resume time, or with none when resumeAfter is
        /// null. Only Status and Verb are saved to the job row; the resume time travels in the
        /// command message.
        /// </summary>
        public void AutoSuspend(JobMessage job, string suspendType, TimeSpan? resumeAfter)
        {
            DateTime? resumeAt = null;
            if (resumeAfter != null)
            {
                // Turns the relative delay into an absolute UTC time. For example, 30 minutes at
                // 12:00 UTC gives 12:30 UTC.
                resumeAt = DateTime.UtcNow.Add(resumeAfter.Value);
            }

            SuspendJobProcess(job, suspendType, resumeAt);

            var propsToUpdate = new List<string> { JobMessageProps.Status, JobMessageProps.Verb };
            _jobRepository.Value.UpdateProperties(job, propsToUpdate);
        }

        /// <summary>
        /// True when the "core" flow instance repository returns a row for the Id. Resume and
        /// SuspendJobProcess rely on it.
        /// </summary>
        private bool WorkflowInstanceExists(Guid flowInstanceId)
        {
            return (_flowInstanceRepository.Value.Fetch(new FlowInstance { Id = flowInstanceId }) != null);
        }

        /// <summary>
        /// Check for Suspend valiations and put Suspend job in Command Queue 
        /// </summary>
        /// <param name="job"></param>
        /// <param name="suspendType"></param>
        /// <param name="resumeAt"></param>
        private void SuspendJobProcess(JobMessage job, string suspendType = null, DateTime? resumeAt = null)
        {
            // Checks run in order: required fields, flow instance existence, Running status and
            // matching queue. The first failure throws before the job object is changed or any
            // command is sent.
            Guard.ArgumentNotNullOrEmptyString(job.Tenant, "Tenant");
            Guard.ArgumentNotNullOrEmptyString(job.SubmittedBy, "SubmittedBy");
            Guard.ArgumentNotNullOrEmptyString(job.FlowName, "FlowName");
            Guard.ArgumentNotDefaultValue(job.Id, "Id");
            Guard.ArgumentNotDefaultValue(job.FlowInstanceId, "FlowInstanceId");
            Guard.ArgumentNotNullOrEmptyString(job.SubmittedToQueueName, "SubmittedToQueueName");

            if (!WorkflowInstanceExists(job.FlowInstanceId))
            {
                throw new InvalidOperationException(string.Format("Only Jobs that reference an existing FlowInstanceId can be suspended. This job FlowInstanceId was: '{0}'", job.FlowInstanceId));
            }

            if (!CanBeSuspended(job))
            {
                throw new InvalidOperationException(string.Format("Only Jobs that are running can be suspended. This job status is: '{0}'", job.Status));
            }

            if (job.SubmittedToQueueName != _queueName)
            {
                throw new InvalidOperationException(string.Format("Job was previously submitted to a dedicated queue '{0}' and cannot be suspended on the '{1}' job queue.\nPlease suspend the Job on the original queue.", job.SubmittedToQueueName, _queueName));
            }

            // Changes only the in-memory job. Each caller saves Status and Verb itself after this
            // method returns.
            job.Status = WellKnownJobStates.Suspending;
            job.Verb = "suspend";

            var commandMessage = new JobCommandMessage { JobId = job.Id, Tenant = job.Tenant, Verb = "suspend" };
            
            if (resumeAt != null)
            {
                // The resume time is sent as a round-trip ("o") ISO 8601 string, so the receiver
                // can parse it back with its UTC kind kept.
                commandMessage.ExtendedProperties.Add("AutoResume", resumeAt != null ? ((DateTime)resumeAt).ToString("o") : null);
            }

            if (!String.IsNullOrWhiteSpace(suspendType))
            {
                commandMessage.ExtendedProperties.Add("SuspendType", suspendType);
            }

            // Goes to the command queue named by _commandQueueName, not to the job queue, so it
            // reaches the worker as a command instead of a new job.
            _jobCommandQueue.Value.Put(commandMessage);
        }

        /// <summary>
        /// Perform a Job Abort by putting an Abort Message into the Command Queue associated with this Flow Instance
        /// </summary>
        /// <param name="jobId"></param>
        /// <returns></returns>
        public bool Abort(Guid jobId)
        {
            // Loads the stored row by Id and applies the abort rules to it.
            var job = _jobRepository.Value.Fetch(new JobMessage { Id = jobId });
            return Abort(job);
        }

        /// <summary>
        /// Perform a Job Abort by putting an Abort Message into the Command Queue associated with this Flow Instance
        /// </summary>
        /// <returns></returns>
        public bool Abort(JobMessage job)
        {
            // Only Queued, Running or Suspended jobs pass CanBeAborted. A Queued job with no flow
            // instance is deleted outright. Any other job gets Aborting status and an abort
            // command, and a previously Suspended job is also resumed so the abort can run.
            Guard.ArgumentNotNullOrEmptyString(job.Tenant, "Tenant");
            Guard.ArgumentNotNullOrEmptyString(job.SubmittedBy, "SubmittedBy");
            Guard.ArgumentNotNullOrEmptyString(job.FlowName, "FlowName");
            Guard.ArgumentNotDefaultValue(job.Id, "Id");

            // we can only abort jobs that are queued / running
            if (!CanBeAborted(job))
            {
                throw new InvalidOperationException(string.Format("Cannot abort this job. This job status is: '{0}'", job.Status));
            }

            // if the job is transient, we just close it
            if (job.FlowInstanceId == Guid.Empty && job.Status.Equals(WellKnownJobStates.Queued))
            {
                // Delete removes the row without sending a command. Delete's own checks, such as
                // the queue-name check, still apply.
                return Delete(job);
            }

            // if the job is persistent we go through the other abort steps
            Guard.ArgumentNotDefaultValue(job.FlowInstanceId, "FlowInstanceId");
            // A job with an empty FlowInstanceId that is Running or Suspended fails the
            // FlowInstanceId guard just above, before this check.
            Guard.ArgumentNotNullOrEmptyString(job.SubmittedToQueueName, "SubmittedToQueueName");

            if (job.SubmittedToQueueName != _queueName)
            {
                throw new InvalidOperationException(string.Format("Job was previously submitted to a dedicated queue '{0}' and cannot be aborted on the '{1}' job queue.\nPlease abort the Job on the original queue.", job.SubmittedToQueueName, _queueName));
            }
            // The status is saved before it is overwritten, because the resume decision below
            // depends on the state the job was in before the abort.
            String prevJobState = job.Status;
            job.Status = WellKnownJobStates.Aborting;
            job.Verb = "abort";
            var commandMessage = new JobCommandMessage { JobId = job.Id, Tenant = job.Tenant, Verb = "abort" };
            // The abort command is enqueued before Status Aborting and Verb abort are saved, the
            // same order as Suspend.
            _jobCommandQueue.Value.Put(commandMessage);
            UpdateJobCmd(job);

            // It's possible the job abort request comes from a suspended job, in this case, the job has to be resumed to execute the aborting and put back to suspend.
            if (job.FlowInstanceId != Guid.Empty)
            {
                // For a previously Suspended job, Resume sees status Aborting (which CanBeResumed
                // accepts), keeps it, saves Verb "resume" in place of "abort", and requeues the
                // job. Resume's own exceptions reach the caller.
                if (prevJobState.Equals(WellKnownJobStates.Suspended) || prevJobState.Equals(WellKnownJobStates.Suspending))
                {
                    return Resume(job);
                }
            }

            return true;
        }
        
        /// <summary>
        /// Returns all jobs submitted on all queues for this tenant.
        /// </summary>
        /// <returns></returns>
        public IEnumerable<JobMessage> GetTenantJobs()
        {
            // Filters on the tenant that is current now, not on the storage scope given to the
            // constructor.
            return _jobRepository.Value.FindWhere(FilterBuilder.IsEqual("Tenant", _factory.GetTenantProvider().CurrentTenant));
        }

        /// <summary>
        /// Computed on each read as now minus the threshold. For example, a 2-minute threshold read
        /// at 10:05 UTC gives 10:03 UTC; heartbeats older than that count as stale.
        /// </summary>
        public DateTime StalledJobThreshold
        {
            get { return DateTime.UtcNow.Subtract(_stalledJobThreshold); }
        }

        /// <summary>
        /// A job counts as stalled when its heartbeat is older than the cut-off, its status is none
        /// of the listed settled states, it has no waiting bookmarks, and
        /// WellKnownJobStates.ShouldHaveHeartbeat accepts its status. The last test runs in memory
        /// after the query.
        /// </summary>
        public IEnumerable<JobMessage> GetStalledJobs()
        {
            var timeOutTime = StalledJobThreshold;

            var stalledJobs = _jobUncommittedRepository.Value.FindWhere(
                                             FilterBuilder.And(
                                                               FilterBuilder.IsLessThan("HeartBeat", timeOutTime),
                                                               FilterBuilder.IsNotEqual("Status", WellKnownJobStates.Completed),
                                                               FilterBuilder.IsNotEqual("Status", WellKnownJobStates.Error),
                                                               FilterBuilder.IsNotEqual("Status", WellKnownJobStates.Queued),
                                                               FilterBuilder.IsNotEqual("Status", WellKnownJobStates.Suspended),
                                                               FilterBuilder.IsNotEqual("Status", WellKnownJobStates.Aborted),
                                                               FilterBuilder.IsEqual("WaitingBookmarkCount", 0)
                                                              )
                                            ).Where(job => WellKnownJobStates.ShouldHaveHeartbeat(job.Status));

            // Logs one warning per stalled job. The returned sequence is the same deferred Where,
            // so a caller that enumerates it applies the heartbeat predicate again to FindWhere's
            // result.
            foreach (var staleJob in stalledJobs)
            {
                _logger.TraceWarning("Stalled Job Detection flagged job '{0}' as stalled.  Last Heartbeat:{1} versus StalledJobThreshhold of {2} (JobId: {3})", staleJob.Name, staleJob.HeartBeat, timeOutTime, staleJob.Id);
            }
            return stalledJobs;
        }

        /// <summary>
        /// Return all Jobs on all Queues for this tenant, regardless of who submitted them
        /// </summary>
        /// <returns></returns>
        public IEnumerable<JobMessage> GetAllJobs(IQueryOptions filter = null)
        {
            // A null filter is passed straight to FindWhere; no tenant or user restriction is
            // added here.
            return _jobRepository.Value.FindWhere(filter);
        }

        /// <summary>
        /// Return all Jobs on all Queues for this tenant submitted by the specified user
        /// </summary>
        /// <returns></returns>
        public IEnumerable<JobMessage> GetUserJobs(string userName, IQueryOptions filter = null)
        {
            // GetQueryOptionsWithUser changes the caller's filter object in place, so a filter
            // passed here keeps the SubmittedBy condition afterwards.
            IQueryOptions allJobsFilter = GetQueryOptionsWithUser(userName, filter);
            return GetAllJobs(allJobsFilter);
        }

        /// <summary>
        /// Passes the options straight to the repository count, with no extra conditions.
        /// </summary>
        public int GetAllJobsCount(IQueryOptions queryOptions = null)
        {
            return _jobRepository.Value.Count(queryOptions);
        }

        /// <summary>
        /// Same in-place SubmittedBy change as GetUserJobs, then a plain count.
        /// </summary>
        public int GetUserJobsCount(string userName, IQueryOptions queryOptions = null)
        {
            IQueryOptions userJobsOption = GetQueryOptionsWithUser(userName, queryOptions);
            return GetAllJobsCount(userJobsOption);
        }

        /// <summary>
        /// Counts seven statuses in parallel, one repository Count per status, and returns them
        /// sorted by status name. Statuses outside this list, such as Aborting, Suspending and
        /// Stalled, are not counted.
        /// </summary>
        public List<KeyValuePair<string, int>> GetAllJobsStatusCount(IQueryOptions queryOptions = null)
        {
            var statusList = new List<string>
            {
                WellKnownJobStates.Aborted,
                WellKnownJobStates.Completed,
                WellKnownJobStates.Error,
                WellKnownJobStates.Queued,
                WellKnownJobStates.Running,
                WellKnownJobStates.Scheduled,
                WellKnownJobStates.Suspended
            };
            // A concurrent dictionary is used because the Parallel.ForEach bodies add to it from
            // several threads at once. Each status appears once in the list, so TryAdd never meets
            // a duplicate key.
            var results = new ConcurrentDictionary<string, int>();
            Parallel.ForEach(statusList, item =>
            {
                var count = GetJobCountByStatus(queryOptions, item);
                results.TryAdd(item, count);
            });

            return results.OrderBy(s => s.Key).ToList();
        }

        /// <summary>
        /// Adds the SubmittedBy condition to the caller's options in place, then counts per status
        /// as GetAllJobsStatusCount does.
        /// </summary>
        public List<KeyValuePair<string, int>> GetUserJobsStatusCount(string userName, IQueryOptions queryOptions = null)
        {
            IQueryOptions userJobsOption = GetQueryOptionsWithUser(userName, queryOptions);
            return GetAllJobsStatusCount(userJobsOption);
        }

        /// <summary>
        /// Returns the repository's fetch result for the Id.
        /// </summary>
        public JobMessage GetJob(Guid id)
        {
            return _jobRepository.Value.Fetch(new JobMessage { Id = id });
        }

        /// <summary>
        /// Returns the object that the repository's Add gives back, which SaveJobDefinition passes
        /// on to its caller.
        /// </summary>
        public JobDefinition CreateJobDefinition(JobDefinition jobDefinition)
        {
            return _jobDefinitionRepository.Value.Add(jobDefinition);
        }

        /// <summary>
        /// Upsert by Id. A new definition returns Add's result; an existing one is fully updated
        /// and the same object is returned.
        /// </summary>
        public JobDefinition SaveJobDefinition(JobDefinition jobDefinition)
        {
            if (GetJobDefinition(jobDefinition.Id) == null)
            {
                jobDefinition = CreateJobDefinition(jobDefinition);
            }
            else
            {
                UpdateJobDefinition(jobDefinition);
            }

            return jobDefinition;
        }

        public JobDefinition GetJobDefinition(Guid id)
        {
            return _jobDefinitionRepository.Value.Fetch(new JobDefinition { Id = id });
        }

        public void UpdateJobDefinition(JobDefinition jobDefinition)
        {
            _jobDefinitionRepository.Value.Update(jobDefinition);
        }

        public void UpdateJobDefinitionProperties(JobDefinition jobDefinition, List<string> properties)
        {
            _jobDefinitionRepository.Value.UpdateProperties(jobDefinition, properties);
        }

        /// <summary>
        /// Deletes by a probe entity carrying only the Id. Schedules and link rows for the
        /// definition are left as they are.
        /// </summary>
        public void DeleteJobDefinition(Guid id)
        {
            _jobDefinitionRepository.Value.Delete(new JobDefinition { Id = id });
        }

        /// <summary>
        /// Like GetTenantJobs, it filters on the tenant that is current at call time.
        /// </summary>
        public IEnumerable<JobDefinition> GetTenantJobDefinitions()
        {
            return _jobDefinitionRepository.Value.FindWhere(FilterBuilder.IsEqual("Tenant", _factory.GetTenantProvider().CurrentTenant));
        }

        public IEnumerable<JobDefinition> GetAllJobDefinitions(IQueryOptions filter = null)
        {
            return _jobDefinitionRepository.Value.FindWhere(filter);
        }

        /// <summary>
        /// Reads from the locking job repository, unlike the history trim, which uses the
        /// uncommitted reader for a similar DefinitionId query.
        /// </summary>
        public IEnumerable<JobMessage> GetJobsByDefinitionId(Guid jobDefinitionId)
        {
            return _jobRepository.Value.FindWhere(FilterBuilder.IsEqual("DefinitionId", jobDefinitionId));
        }

        /// <summary>
        /// Adds the SubmittedBy condition to the caller's filter in place, then runs the plain
        /// definition query.
        /// </summary>
        public IEnumerable<JobDefinition> GetUserJobDefinitions(string userName, IQueryOptions filter = null)
        {
            IQueryOptions allJobDefsFilter = GetQueryOptionsWithUser(userName, filter);
            return GetAllJobDefinitions(allJobDefsFilter);
        }

        public int GetAllJobDefinitionsCount(IQueryOptions queryOptions = null)
        {
            return _jobDefinitionRepository.Value.Count(queryOptions);
        }

        /// <summary>
        /// Same in-place user filter, then a plain count of definitions.
        /// </summary>
        public int GetUserJobDefinitionsCount(string userName, IQueryOptions queryOptions = null)
        {
            IQueryOptions userJobDefOptions = GetQueryOptionsWithUser(userName, queryOptions);
            return GetAllJobDefinitionsCount(userJobDefOptions);
        }

        /// <summary>
        /// Picks the link row with the latest Created time and fetches its schedule. It returns
        /// null when the definition has no links; a link to a missing schedule also gives null.
        /// </summary>
        public Schedule GetJobDefinitionSchedule(Guid jobDefinitionId)
        {
            // Note - should always return latest Schedule, in the event there were a series of Job Definition Schedules returned
            var mostRecentScheduledJobDefinition =
                _scheduledJobDefinitionRepository.Value.FindWhere(FilterBuilder.IsEqual("JobDefinitionId", jobDefinitionId)).
                                      OrderByDescending((ScheduledJobDefinition schedule) => schedule.Created).FirstOrDefault();
            // No link rows, so the definition has never been scheduled.
            if (null == mostRecentScheduledJobDefinition)
            {
                return null;
            }

            return _scheduleRepository.Value.Fetch(new Schedule { Id = mostRecentScheduledJobDefinition.ScheduleId });
        }

        /// <summary>
        /// Returns one fetched schedule per link row, in the order FindWhere returns the links, so
        /// an entry is null where a linked schedule row is missing. The method returns null only
        /// when FindWhere itself returns null; otherwise the list may be empty.
        /// </summary>
        public List<Schedule> GetJobDefinitionSchedules(Guid jobDefinitionId)
        {
            var scheduleList = new List<Schedule>();
            var scheduledJobDefinitions = _scheduledJobDefinitionRepository.Value.FindWhere(FilterBuilder.IsEqual("JobDefinitionId", jobDefinitionId));
            if (null == scheduledJobDefinitions)
            {
                return null;
            }
            
            foreach (var scheduleJobDefinition in scheduledJobDefinitions)
            {
                scheduleList.Add(_scheduleRepository.Value.Fetch(new Schedule { Id = scheduleJobDefinition.ScheduleId }));
            }

            return scheduleList;
        }

        /// <summary>
        /// Writes the whole schedule entity.
        /// </summary>
        public void UpdateSchedule(Schedule schedule)
        {
            _scheduleRepository.Value.Update(schedule);
        }

        /// <summary>
        /// Returns the object that the repository's Add gives back. Resume uses this to record auto
        /// resumes.
        /// </summary>
        public JournalEntryEntityDTO AddJobJournal(JournalEntryEntityDTO entry)
        {
            return _jobJournalRepository.Value.Add(entry);
        }

        public IEnumerable<JournalEntryEntityDTO> GetJobJournal(Guid id)
        {
            return _jobJournalRepository.Value.FindWhere(FilterBuilder.IsEqual("JobId", id));
        }

        /// <summary>
        /// Copies the caller's paging and sort options through FilterBuilder.QueryOptions and puts
        /// the JobId condition in front of any existing Where, so results never cross jobs.
        /// </summary>
        public IEnumerable<JournalEntryEntityDTO> GetJobJournal(Guid id, IQueryOptions queryOptions)
        {
            Guard.ArgumentNotNull(queryOptions, "queryOptions");
            var journalFilter = FilterBuilder.QueryOptions(queryOptions);
            AddJobIdToWhereClause(id, journalFilter);
            return _jobJournalRepository.Value.FindWhere(journalFilter);
        }

        /// <summary>
        /// Builds the filter the same way as the paged GetJobJournal overload, so counts and pages
        /// agree for the same options.
        /// </summary>
        public int GetJobJournalCount(Guid id, IQueryOptions queryOptions)
        {
            Guard.ArgumentNotNull(queryOptions, "queryOptions");

            var journalFilter = FilterBuilder.QueryOptions(queryOptions);
            AddJobIdToWhereClause(id, journalFilter);
            return _jobJournalRepository.Value.Count(journalFilter);
        }

        /// <summary>
        /// Loads the stored row by Id and applies the full delete checks to it.
        /// </summary>
        public bool Delete(Guid jobId)
        {
            var job = _jobRepository.Value.Fetch(new JobMessage { Id = jobId });
            return Delete(job);
        }

        /// <summary>
        /// Perform a Job Delete.  Currently does not remove the stored flow instance, that needs to be deleted separately on a scheduled basis
        /// </summary>
        /// <returns></returns>
        public bool Delete(JobMessage job)
        {
            // Refuses jobs from another queue and Running jobs. Any other status, including Queued
            // and Suspended, is deleted directly. Scheduled jobs first lose every schedule and
            // link row of their definition.
            Guard.ArgumentNotNullOrEmptyString(job.Tenant, "Tenant");
            Guard.ArgumentNotNullOrEmptyString(job.SubmittedBy, "SubmittedBy");
            Guard.ArgumentNotNullOrEmptyString(job.FlowName, "FlowName");
            Guard.ArgumentNotDefaultValue(job.Id, "Id");
            Guard.ArgumentNotNullOrEmptyString(job.SubmittedToQueueName, "SubmittedToQueueName");

            if (job.SubmittedToQueueName != _queueName)
            {
                throw new InvalidOperationException(string.Format("Job with name '{0}' ({1}) was previously submitted to a dedicated queue '{2}' and cannot be deleted on the '{3}' job queue.\nPlease delete the Job on the original queue.",
                                                                   job.Name, job.Id, job.SubmittedToQueueName, _queueName));
            }

            if (job.Status == WellKnownJobStates.Running)
            {
                throw new InvalidOperationException(string.Format("Job with name '{0}'  ({1}) must be aborted before it can be deleted.\nPlease abort the Job and try again.", job.Name, job.Id));
            }

            try
            {
                if (job.Status == WellKnownJobStates.Scheduled)
                {
                    // if this is a scheduled job, we should go and remove the schedule
                    if (job.DefinitionId != Guid.Empty)
                    {
                        // Finds the links by the job's DefinitionId, so every schedule of that
                        // definition is removed, not just the one that produced this job.
                        var jobDefSchedules = _scheduledJobDefinitionRepository.Value.FindWhere(
                            FilterBuilder.IsEqual("JobDefinitionId", job.DefinitionId));

                        // find and delete each schedule together with its definition schedule
                        foreach (var jobDefSched in jobDefSchedules)
                        {
                            var schedule = _scheduleRepository.Value.Fetch(new Schedule { Id = jobDefSched.ScheduleId });
                            // A link whose schedule row is already gone is still deleted, so no
                            // orphaned links are left behind.
                            if (schedule != null)
                            {
                                _scheduleRepository.Value.Delete(schedule);
                            }

                            _scheduledJobDefinitionRepository.Value.Delete(jobDefSched);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure here is rethrown before the job row is touched, so the job still
                // exists and the delete can be retried.
                _logger.TraceError("Deletion of Scheduled Job failed to remove schedule.  Error was: " + ex.Message);
                throw;
            }

            try
            {
                _jobRepository.Value.Delete(job);
            }
            catch (Exception ex)
            {
                _logger.TraceError("Deletion of Job failed.  Error was: " + ex.Message);
                throw;
            }

            return true;
        }

        /// <summary>
        /// Writes the whole entity, replacing every stored column. Submit uses it when a job is
        /// resubmitted.
        /// </summary>
        public void UpdateJob(JobMessage job)
        {
            _jobRepository.Value.Update(job);
        }

        /// <summary>
        /// Writes only the named columns, as UpdateJobCmd and Resume do for their fixed lists.
        /// </summary>
        public void UpdateJobProperties(JobMessage job, IEnumerable<string> propsToUpdate)
        {
            _jobRepository.Value.UpdateProperties(job, propsToUpdate);
        }

        /// <summary>
        /// Serializes the response to JSON with JavaScriptSerializer and stores it as the bookmark
        /// payload.
        /// </summary>
        public void PendBookmarkForJob(Guid jobId, Guid bookmarkId, ServiceResponseMessage msg)
        {
            var serializer = new JavaScriptSerializer();
            PendBookmarkForJob(jobId, bookmarkId, serializer.Serialize(msg));
        }

        /// <summary>
        /// Upsert keyed by bookmark Id and job Id together. A second call for the same pair
        /// replaces the earlier payload.
        /// </summary>
        public void PendBookmarkForJob(Guid jobId, Guid bookmarkId, string payload)
        {
            var pendingBookmark = _jobBookmarkRepository.Value.Fetch(new BookmarkPendingEntityDTO { Id = bookmarkId, JobId = jobId });
            if (pendingBookmark == null)
            {
                _jobBookmarkRepository.Value.Add(new BookmarkPendingEntityDTO
                {
                    Id = bookmarkId,
                    JobId = jobId,
                    Payload = payload
                });
                return;
            }

            pendingBookmark.Payload = payload;
            _jobBookmarkRepository.Value.Update(pendingBookmark);
        }

        /// <summary>
        /// Parse a Correlation String (which is of the form @"{job.Id.ToString()}@{inst.Id.ToString()}") into the original Job ID
        /// </summary>
        /// <param name="correlationString"></param>
        /// <returns></returns>
        public static Guid CorrelationStringToJobId(string correlationString)
        {
            // Takes the text before the first '@' as the job Guid. For example,
            // "<jobGuid>@<instGuid>" gives jobGuid, and a string with no '@' is parsed whole. A
            // parse failure becomes an ArgumentException whose parameter name is the input string.
            Guard.ArgumentNotNullOrEmptyString(correlationString, "correlationString");

            try
            {
                return new Guid(correlationString.Split('@')[0]);
            }
            catch (Exception)
            {
                throw new ArgumentException("CorrelationString not in expected format.", correlationString);
            }
        }

        /// <summary>
        /// Parse a Correlation String (which is of the form @"{job.Id.ToString()}@{inst.Id.ToString()}") into the original Bookmark (ActivityWorkflowInstance) ID
        /// </summary>
        /// <param name="correlationString"></param>
        /// <returns></returns>
        public static Guid CorrelationStringToBookmarkId(string correlationString)
        {
            // Takes the text between the first and second '@' as the bookmark Guid and ignores any
            // later segments. A string with no '@' fails on the index lookup, which becomes the
            // same ArgumentException.
            Guard.ArgumentNotNullOrEmptyString(correlationString, "correlationString");

            try
            {
                return new Guid(correlationString.Split('@')[1]);
            }
            catch (Exception)
            {
                throw new ArgumentException("CorrelationString not in expected format.", correlationString);
            }
        }

        /// <summary>
        /// Prefixes up to the first 50 characters of the machine name, lowercased. For example
        /// "WORKER01" gives "jobs-reply-worker01"; a 60-character name keeps only its first 50
        /// characters.
        /// </summary>
        public static string GetJobReplyQueueForMachine(string machineName)
        {
            Guard.ArgumentNotNullOrEmptyString(machineName, "machineName");
            return "jobs-reply-" + machineName.Substring(0, Math.Min(50, machineName.Length)).ToLower();
        }

        /// <summary>
        /// Uses the same 50-character, lowercase rule with a "jobs-cmd-" prefix. For example
        /// "WORKER01" gives "jobs-cmd-worker01", a different name from the default "jobs-cmd"
        /// command queue.
        /// </summary>
        public static string GetJobCommandQueueForMachine(string machineName)
        {
            Guard.ArgumentNotNullOrEmptyString(machineName, "machineName");
            return "jobs-cmd-" + machineName.Substring(0, Math.Min(50, machineName.Length)).ToLower(); 
        }

        /// <summary>
        /// Only Running jobs qualify. SuspendJobProcess throws for any other status.
        /// </summary>
        public bool CanBeSuspended(JobMessage job)
        {
            return job.Status.Equals(WellKnownJobStates.Running);
        }

        /// <summary>
        /// Returns Suspended jobs that still carry an AutoResume value. Resume clears that value,
        /// so a resumed job no longer matches.
        /// </summary>
        public IEnumerable<JobMessage> GetAutoSuspendJobs()
        {
            return _jobRepository.Value.FindWhere(
                    FilterBuilder.And(
                       FilterBuilder.IsEqual("Status", WellKnownJobStates.Suspended),
                       FilterBuilder.IsNotNull("AutoResume")
                    )
                );
        }

        /// <summary>
        /// Queued, Running and Suspended are the only states Abort accepts, so a job that is
        /// already Aborting or Suspending cannot be aborted again.
        /// </summary>
        public bool CanBeAborted(JobMessage job)
        {
            return job.Status.Equals(WellKnownJobStates.Queued) ||
                   job.Status.Equals(WellKnownJobStates.Running) ||
                   job.Status.Equals(WellKnownJobStates.Suspended);
        }

        /// <summary>
        /// Besides Suspended, it accepts Aborting, so Abort can resume a suspended job, and
        /// Stalled.
        /// </summary>
        private bool CanBeResumed(JobMessage job)
        {
            return job.Status.Equals(WellKnownJobStates.Suspended) ||
                   job.Status.Equals(WellKnownJobStates.Aborting) ||
                   job.Status.Equals(WellKnownJobStates.Stalled);
        }
        

        #region Helpers

        /// <summary>
        /// Changes the given options in place and puts the JobId condition first. Both journal
        /// methods pass a freshly built copy, so the caller's options stay as they were.
        /// </summary>
        private void AddJobIdToWhereClause(Guid id, IQueryOptions queryOptions)
        {
            if (queryOptions.Where != null)
            {
                queryOptions.Where = FilterBuilder.And(
                    FilterBuilder.IsEqual("JobId", id),
                    queryOptions.Where);
            }
            else
            {
                queryOptions.Where = FilterBuilder.IsEqual("JobId", id);
            }
        }

        /// <summary>
        /// A null filter gets a new QueryOptions. Otherwise the caller's object is changed and
        /// returned, so reusing that object keeps the SubmittedBy condition.
        /// </summary>
        private IQueryOptions GetQueryOptionsWithUser(string userName, IQueryOptions filter = null)
        {
            var userJobsFilter = filter ?? new QueryOptions();
            if (userJobsFilter.Where != null)
            {
                userJobsFilter.Where = FilterBuilder.And(userJobsFilter.Where, FilterBuilder.IsEqual("SubmittedBy", userName));
            }
            else
            {
                userJobsFilter.Where = FilterBuilder.IsEqual("SubmittedBy", userName);
            }

            return userJobsFilter;
        }
        
        private int GetJobCountByStatus(IQueryOptions filter, string status)
        {
            // Builds a per-status options object from the shared filter and then ANDs the status
            // onto its Where. Each parallel count in GetAllJobsStatusCount goes through this, once
            // per status.
            var queryOptions = FilterBuilder.QueryOptions(filter);
            queryOptions.Where = FilterBuilder.And(queryOptions.Where, FilterBuilder.IsEqual("Status", status));

            return _jobRepository.Value.Count(queryOptions);
        }

        /// <summary>
        /// using the TableStorageReader these queries DO NOT use any locking to read table data so we would be able to read dirty data.
        /// </summary>
        private IEntityRepository<JobMessage> ComposeNonLockingReadRepo(string storageScope)
        {
            // Reads the value stored under the instance storage setting key and passes it to the
            // uncommitted reader. The regular storage for the same key is also handed in, together
            // with the entity storage retry policy, and the whole reader is wrapped as an entity
            // repository.
            var storageConfigKey = _factory.GetConfigurationManager().GetSetting(_instanceStorageConfigKey);
            var repository = _factory.GetStorage<JobMessage>(storageScope, _instanceStorageConfigKey);

            return new SimpleEntityRepository<JobMessage>(
                    new SqlTableStorageUncommittedReader<JobMessage>(
                            storageScope,
                            storageConfigKey,
                            _factory.GetRetryPolicy(Constants.WellKnownPolicies.EntityStorage),
                            new ToSqlParameters<JobMessage>(_factory),
                            _logger,
                            new DefaultObjectResolutionProvider(_factory),
                            repository),
                    _logger);
        }

        #endregion
    }
}
