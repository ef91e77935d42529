namespace Brabefen.ContentAnalysis.SupportService.BusinessLogic
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Configuration;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using Brabefen.ContentAnalysis.BusinessLogic;
    using Brabefen.ContentAnalysis.Common;
    using Brabefen.ContentAnalysis.Common.Entities;
    using Brabefen.ContentAnalysis.Common.Enumerations;
    using Brabefen.ContentAnalysis.Common.Interfaces;
    using Brabefen.ContentAnalysis.Data;
    using Brabefen.ContentAnalysis.Data.SupportService;
    using Brabefen.ContentAnalysis.SupportService.Jobs.Unity;
    using Brabefen.ContentAnalysis.Utility;
    using Microsoft.Practices.Unity;
    using Newtonsoft.Json;

    /// <summary>
    /// ServiceManager
    /// </summary>
    public class ServiceManager : IDisposable
    {
        /// <summary>
        /// The server object. It holds all the common properties like Ip Address
        /// </summary>
        private readonly IServer _iServer;

        /// <summary>
        /// Generic value assigned in case of model training server limit is not defined.
        /// </summary>
        private const int DEFAULT_MODEL_TRAINING_SERVER_LIMIT = 1;

        /// <summary>
        /// The job queue, holding all the jobs that are in queue
        /// </summary>
        private readonly ConcurrentQueue<IJob> _jobs;

        /// <summary>
        /// A wait handler that handles the threads and provide them signals when needed
        /// </summary>
        private readonly EventWaitHandle _waitHandler;

        /// <summary>
        /// Job time interval
        /// </summary>
        private readonly TimeSpan _updateInterval = TimeSpan.FromSeconds(30);

        private readonly TimeSpan _progressCheckInterval = TimeSpan.FromSeconds(120);

        /// <summary>
        /// A thread limiter, limiting that how many threads are running in parallel
        /// </summary>
        private readonly int _maxParallelThreads;

        /// <summary>
        /// This variable holds the total count of threads that are running
        /// </summary>
        private static long _runningThreads;

        /// <summary>
        /// The settings service object
        /// </summary>
        private readonly SettingsService _settingSrv;

        /// <summary>
        /// Unity container
        /// </summary>
        private readonly IUnityContainer _container;

        #region Constructor

        /// <summary>
        /// Initializes the service manager, its job queue and the server object.
        /// </summary>
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope")]
        public ServiceManager()
        {
            try
            {
                _settingSrv = new SettingsService();
                Logger.Instance.Info("Server Started.");

                _container = new UnityContainer();
                _container.AddNewExtension<ServiceModule>();

                LoadScmVersion();

                // Jobs are processed through a queue
                _jobs = new ConcurrentQueue<IJob>();

                // Signals the dispatcher when a job is queued
                _waitHandler = new AutoResetEvent(false);

                // Makes the server know, the number of parallel threads it is allow to run
                _maxParallelThreads = ConfigurationManager.AppSettings["MaxParallelThreads"].ConvertToInt32();

                // Creates the server object
                _iServer = new ServerBase();

                Logger.Instance.Info($"Server: {_iServer.ServerId}, IP Address: {_iServer.IPAddress} is started.");

                CheckServerProgress(_cancellationTokenProgressCheck.Token);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
                throw;
            }
            finally
            {
                if (_maxParallelThreads <= 0)
                {
                    // in case the setting is missing or invalid, at least one thread is allowed
                    _maxParallelThreads = 1;
                }
            }
        }

        /// <summary>
        /// Fetches a job that must need to be executed on this specific machine
        /// </summary>
        /// <returns>A Job command if it exists</returns>
        private IJob FetchJobs()
        {
            int jobCount = string.IsNullOrWhiteSpace(SettingHelper.GetSettingValue("ModelTrainingServerLimit"))
                ? DEFAULT_MODEL_TRAINING_SERVER_LIMIT
                : SettingHelper.GetSettingValue("ModelTrainingServerLimit").ConvertToInt32();

            JobsInfo jobInfo = new JobsData().GetJobs(jobCount, _iServer, Environment.MachineName);

            IJob job = null;
            if (jobInfo == null && _iServer.TenantId != null && _iServer.TenantJobId != null)
            {
                _iServer.TenantId = null;
                _iServer.TenantJobId = null;
                _iServer.UpdateTenantDetail();
            }

            if (jobInfo != null)
            {
                Logger.Instance.Debug($"JobId:{jobInfo.JobID}, is started on machine with IP Address:{_iServer.IPAddress}");

                job = GetJobCommand(jobInfo);
            }

            return job;
        }

        /// <summary>
        /// Inject the dependencies to the job.
        /// </summary>
        /// <param name="job">The jobs data</param>
        /// <returns>The Job Command</returns>
        private IJob GetJobCommand(JobsInfo job)
        {
            try
            {
                IJob command = JobManager.GetJobCommand(job.Code.ConvertToString());

                if (command != null)
                {
                    command.JobCode = job.Code;
                    command.JobID = job.JobID;
                    command.CustomFieldsValue = job.CustomFields;
                    command.TenantJob = job.TenantJob;
                    command.CoreJobId = job.CoreJobId;
                    command.State = JobState.Starting;
                    command.IsDeleted = job.IsDeleted;
                    command.LeaseExpiryDate = job.LeaseExpiryDate;

                    if (job.Code.Equals(JobCode.TrainNNComplete))
                    {
                        command.BookmarkManager = _container.Resolve<IJobBookmarkService>();
                    }
                }
                else
                {
                    throw new Exception($"Could not resolve the JobCode: {job.Code}, JobId: {job.JobID}, {JsonConvert.SerializeObject(job)}");
                }

                return command;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
            }

            return null;
        }

        /// <summary>
        /// Check the running threads with server activity
        /// </summary>
        private void CheckServerProgress(CancellationToken cancellationToken)
        {
            try
            {
                int? serverActivity = new ServersActivityData().GetServerActivity(_iServer.ServerId);
                long runningThreads = Interlocked.Read(ref _runningThreads);

                if (serverActivity == 0 && runningThreads > 0)
                {
                    Logger.Instance.Info($"Server Id : {_iServer.ServerId}, IP Address : {_iServer.IPAddress} has inconsistency between running threads {runningThreads} and server activities {serverActivity}.");

                    Interlocked.Exchange(ref _runningThreads, 0);
                }
                else
                {
                    Logger.Instance.Info($"Server Id : {_iServer.ServerId}, IP Address : {_iServer.IPAddress}, {runningThreads} threads are running.");
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
            }
            finally
            {
                Task.Delay(_progressCheckInterval, cancellationToken).ContinueWith(t =>
                {
                    if (!cancellationToken.IsCancellationRequested)
                    {
                        CheckServerProgress(cancellationToken);
                    }
                });
            }
        }

        /// <summary>
        /// Handles the maintenance jobs
        /// </summary>
        public void MaintenanceJob(CancellationToken cancellationToken)
        {
            try
            {
                int messageType = 9;

                JobsInfo jobInfo = new JobsData().CheckMaintenanceJob(messageType, Environment.MachineName);

                if (jobInfo != null)
                {
                    IJob maintenanceJobs = GetJobCommand(jobInfo);
                    if (maintenanceJobs != null)
                    {
                        long currentRunningThreads = Interlocked.Increment(ref _runningThreads);
                        Logger.Instance.Debug($"JobId:{maintenanceJobs.JobID}, _runningThreads from {nameof(MaintenanceJob)} = {currentRunningThreads}");
                        EnqueueJob(maintenanceJobs);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
            }
            finally
            {
                Task.Delay(_updateInterval, cancellationToken).ContinueWith(t =>
                {
                    if (!cancellationToken.IsCancellationRequested)
                    {
                        MaintenanceJob(cancellationToken);
                    }
                });
            }
        }

        /// <summary>
        /// Checks the inconsistency in FileAnalysisData table and Job table record. 
        /// If any inconsistency found it will be logged.
        /// </summary>
        public void CheckDataInconsistency()
        {
            FileAnalysisData fileAnalysisData = new FileAnalysisData();
            if (fileAnalysisData.CheckDataInconsistency())
            {
                Logger.Instance.Error(new Exception("There is data inconsistency between [WS-Files] and [SS-Jobs] records in the system."));
            }

            if (fileAnalysisData.CheckDataDuplicacy())
            {
                Logger.Instance.Error(new Exception("There is data duplicacy in [WS-Files] records in the system."));
            }
        }

        /// <summary>
        /// Handles the Stop technicality
        /// </summary>
        public void OnStopMessage()
        {
            Logger.Instance.Info($"Server: {_iServer?.ServerId}, IP Address: {_iServer?.IPAddress} is stopped.");
        }

        /// <summary>
        /// Initiates the jobs thread limiting the thread count by _maxParallelThreads.
        /// If no more job to initiate, it will break the loop.
        /// </summary>
        public void InitiateJobsThread()
        {
            for (int index = 0; index < _maxParallelThreads; index++)
            {
                if (!ProcessJobs())
                {
                    break;
                }

                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Dispatches the queued jobs to the thread pool
        /// </summary>
        public async Task Execute()
        {
            while (true)
            {
                IJob job = DequeueJob();

                if (job == null)
                {
                    _waitHandler.WaitOne();
                }
                else
                {
                    // Executes the background service call asynchronously
                    ThreadPool.QueueUserWorkItem(ExecuteJob, job);
                }
            }
        }

        /// <summary>
        /// Checks the active states of the server and allows the thread to run
        /// </summary>
        /// <returns>Indicates the job is assigned under certain circumstance</returns>
        private bool ProcessJobs()
        {
            try
            {
                ResetServer();

                if (_iServer.IsServerPaused())
                {
                    return false;
                }

                long currentRunningThreads = Interlocked.Read(ref _runningThreads);
                if (currentRunningThreads < _maxParallelThreads)
                {
                    currentRunningThreads = Interlocked.Increment(ref _runningThreads);

                    IJob job = FetchJobs();

                    if (job != null)
                    {
                        EnqueueJob(job);

                        Logger.Instance.Debug($"JobId:{job.JobID}, _runningThreads from {nameof(ProcessJobs)} = {currentRunningThreads}");

                        return true;
                    }
                    else
                    {
                        currentRunningThreads = Interlocked.Decrement(ref _runningThreads);
                        Logger.Instance.Debug($"JobId:{Guid.Empty}, _runningThreads from {nameof(ProcessJobs)} = {currentRunningThreads}");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
            }

            return false;
        }

        /// <summary>
        /// Adds the job to the queue
        /// </summary>
        /// <param name="job">The job</param>
        private void EnqueueJob(IJob job)
        {
            _jobs.Enqueue(job);
            _waitHandler.Set();
        }

        /// <summary>
        /// Gets the job from the queue
        /// </summary>
        /// <returns>Returns the job</returns>
        private IJob DequeueJob()
        {
            IJob job = null;

            if (_jobs.Count > 0)
            {
                _jobs.TryDequeue(out job);
                return job;
            }

            return job;
        }

        /// <summary>
        /// Executes the Job
        /// </summary>
        /// <param name="state">The Job</param>
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope")]
        private void ExecuteJob(object state)
        {
            IJob job = state as IJob;
            bool isJobActive = false;

            job.Server = _iServer;
            job.ServerActivity = new ServersActivityStrategy
                                 {
                                     ServerId = _iServer.ServerId,
                                     JobId = job.JobID,
                                     JobType = job.JobCode.ConvertToInt32()
                                 };

            try
            {
                isJobActive = job.ServerActivity.InsertServerActivity();

                if (isJobActive)
                {
                    job.StartDate = DateTime.UtcNow;
                    job.State = JobState.Running;

                    // Start actual analysis
                    job.ExecuteJob();
                }
            }
            catch (Exception ex)
            {
                job.FailedException = ex;

                if (job.State != JobState.Failed)
                {
                    job.State = JobState.Failed;
                }
            }
            finally
            {
                if (isJobActive)
                {
                    if (job.State != JobState.Failed && job.State != JobState.InvalidGrant && job.State != JobState.Suspended && job.State != JobState.Aborted)
                    {
                        job.State = JobState.Success;
                    }

                    Logger.Instance.Debug($"JobId:{job.JobID}, Delete Server Activity from finally with status {job.State.ToString()}");
                    job.ServerActivity.DeleteServerActivity();

                    if (job.State != JobState.InvalidGrant)
                    {
                        job.EndDate = DateTime.UtcNow;
                    }

                    // Reseting server remarks
                    _iServer.Remarks = null;
                }

                long currentRunningThreads = Interlocked.Decrement(ref _runningThreads);
                if (currentRunningThreads < 0)
                {
                    currentRunningThreads = Interlocked.Exchange(ref _runningThreads, 0);
                }
                if (isJobActive)
                {
                    Logger.Instance.Debug($"JobId:{job.JobID}, _runningThreads from {nameof(ExecuteJob)} completed = {currentRunningThreads}");
                }

                job.ServerActivity.Dispose();
                job.Dispose();

                // Dispatch the next job
                ProcessJobs();
            }
        }

        /// <summary>
        /// To reset the state of server.
        /// </summary>
        private void ResetServer()
        {
            switch ((ServerStatus)_iServer.Active)
            {
                case ServerStatus.NotInitialized:
                case ServerStatus.Paused:
                    _iServer.UpdateServerStatus(ServerStatus.Active);
                    break;
                case ServerStatus.Reloading:
                    SettingManager.LoadSettingsValue();
                    Logger.ReinitiateInstance();
                    CleanupModelsFromMemory();
                    LoadModelsInMemory();
                    _iServer.UpdateServerStatus(ServerStatus.Active);
                    break;
            }
        }

        /// <summary>
        /// Loads the scm version.
        /// </summary>
        public void LoadScmVersion()
        {
            if (SettingHelper.IsOnPremMode())
            {
                var scmService = new ScmService();
                scmService.LoadScmVersionInMemory();
            }
        }

        /// <summary>
        /// Loads the models, the default search terms and the name dictionary in memory
        /// </summary>
        public void LoadModelsInMemory()
        {
            var modelData = new ModelData();
            var modelList = modelData.GetAllModels();
            modelList = modelData.FilterModels(modelList);

            LoadModels(modelList, modelData);
            LoadDefaultSearchTerms();
            LoadNameDictionary(modelList);
        }

        /// <summary>
        /// Loads HMM and NN model into memory.
        /// </summary>
        /// <param name="modelList">List of Model from DB.</param>
        private void LoadModels(System.Collections.Generic.List<ModelInfo> modelList, ModelData modelData)
        {
            var hmm = modelList.Where(p => p.ModelTypeID.Equals(ModelTypes.HMM) && p.ExpectedAccuracy != 0).ToList();
            modelData.EnsureModelExists(hmm, ModelTypes.HMM);

            var nn = modelList.Where(p => p.ModelTypeID.Equals(ModelTypes.NN) && p.ExpectedAccuracy != 0).ToList();
            modelData.EnsureModelExists(nn, ModelTypes.NN);
        }

        /// <summary>
        /// Loads name model into memory.
        /// </summary>
        /// <param name="modelList">List of Model from DB.</param>
        private void LoadNameDictionary(IEnumerable<ModelInfo> modelList)
        {
            int searchTermId = TrainedModel.Instance.SearchTerms["name"];
            var name = modelList.SingleOrDefault(p => p.ModelTypeID.Equals(ModelTypes.NameDictionary) && p.SubQuestionID.Equals(searchTermId));
            NameDictionaryData modelData = new NameDictionaryData();
            modelData.EnsureNameDictionaryExists(name);
        }

        /// <summary>
        /// Loads search terms into memory.
        /// </summary>
        private void LoadDefaultSearchTerms()
        {
            // Load the search-terms
            if (TrainedModel.Instance.SearchTerms!=null && TrainedModel.Instance.SearchTerms.Any())
            {
                TrainedModel.Instance.SearchTerms.Clear();
            }
            var searchTerms = new QuestionsData().GetDefaultSubQuestionsList();
            foreach (var searchTerm in searchTerms)
            {
                TrainedModel.Instance.SearchTerms.TryAdd(searchTerm.Title.ToLowerInvariant(), searchTerm.SubQuestionID);
            }
        }

        /// <summary>
        /// Remove all model form memory.
        /// </summary>
        private void CleanupModelsFromMemory()
        {
            //Clears the in memory objects.
            //Word dictionary, state, transition, emission.
            TrainedModel.faWordList.Clear();
            TrainedModel.hmmStates.Clear();
            TrainedModel.hmmStateInitialProbabilities.Clear();
            TrainedModel.hmmStateTransitions.Clear();
            TrainedModel.hmmStateSymbolDistributions.Clear();

            //Layer, neuron, layer neuron and information.
            TrainedModel.nnLayerNeuronsInfo.Clear();
            TrainedModel.nnNeuronConnection.Clear();
            TrainedModel.nnNeuronLayer.Clear();

            //Name dictionary
            TrainedModel.Instance.NameDictionary.Clear();

            //Search terms
            TrainedModel.Instance.SearchTerms.Clear();
        }

        /// <summary>
        /// To validate license on startup of server
        /// </summary>
        /// <returns></returns>
        public bool IsLicenseValid()
        {
            return new LicenseService().IsValidLicense();
        }

        #endregion Constructor

        #region Destructor

        /// <summary>
        /// To check to find out that dispose is already called or not.
        /// </summary>
        private bool disposedValue;

        /// <summary>
        /// Cancels the periodic server progress check.
        /// </summary>
        private readonly CancellationTokenSource _cancellationTokenProgressCheck = new CancellationTokenSource();

        /// <summary>
        /// Marks the instance as disposed.
        /// </summary>
        /// <param name="disposing">Is set to true, when called by dispose function.</param>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                disposedValue = true;
            }
        }

        /// <summary>
        /// Finalizer.
        /// </summary>
        ~ServiceManager()
        {
            Dispose(false);
        }
        #endregion Destructor

        #region IDisposable Support

        /// <summary>
        /// To Release all the resources of all the opened instances by this class.
        /// </summary>
        public void Dispose()
        {
            // Dispose all the instances created by the constructor of this class
            _settingSrv?.Dispose();
            _waitHandler?.Close();

            _cancellationTokenProgressCheck?.CancelToken();

            _iServer?.Dispose();

            // To not change this code.
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion IDisposable Support
    }
}
