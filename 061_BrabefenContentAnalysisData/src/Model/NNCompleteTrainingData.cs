/*
 * Trains and then tests a neural network model for one job, keeping its progress in a job bookmark
 * so an interrupted run can resume at a stage, epoch and item. The constructor loads or creates
 * the bookmark and then reads the network settings. TrainModel runs cleanup and data splitting,
 * then training, then testing. Training loads the network from the database into shared in-memory
 * maps, runs forward and backward passes over time steps for each training item, updates weights
 * and biases with momentum, and saves the model and bookmark in batches. Testing reloads the saved
 * model, scores each test item, and saves the results in batches.
 */
#region Namespace Import

using Brabefen.ContentAnalysis.Common;
using Brabefen.ContentAnalysis.Common.Enumerations;
using Brabefen.ContentAnalysis.Common.Interfaces;
using Brabefen.ContentAnalysis.Common.Entities;
using Brabefen.ContentAnalysis.Common.Models;
using Brabefen.ContentAnalysis.Common.ViewModels;

using Brabefen.ContentAnalysis.Utility;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using MathNet.Numerics.Distributions;

using Newtonsoft.Json;

using System.Xml.Linq;

#endregion Namespace Import

namespace Brabefen.ContentAnalysis.Data.Model
{
    /// <summary>
    /// The network lives in memory as maps keyed by layer, by neuron id and by connection
    /// (to-neuron, then from-neuron), plus per-time-step outputs. The maps are filled by
    /// RetriveNNModel and read or changed by every training step, so the calls must come in order:
    /// retrieve, then optionally generate weights and apply spectral radius, then epochs, then
    /// testing.
    /// </summary>
    public class NNCompleteTrainingData : TrainingModelBase
    {
        #region Private Variables

        #region Common Variables

        /// <summary>
        /// Items processed between periodic saves of the model and bookmark in training, and
        /// between saves of test results in testing; the 500 default applies when
        /// NNTrainingBatchSize is empty.
        /// </summary>
        private int _batchSize = 500;
        /// <summary>
        /// A matrix whose spectral radius falls in [SR_LOWERRANGE, SR_UPPERRANGE] is accepted.
        /// Otherwise it is divided by radius × SR_MULTIPLIER. For any nonzero radius r this gives r
        /// / (0.95r) ≈ 1.0526, which lies inside the range.
        /// </summary>
        private const double SR_LOWERRANGE = 1.0;
        private const double SR_UPPERRANGE = 1.1;
        private const double SR_MULTIPLIER = 0.95;
        /// <summary>
        /// Biases are drawn from a normal distribution with mean CENTEREDONVALUE (0.0) and this
        /// standard deviation.
        /// </summary>
        private const double STANDARDDEVIATIONVALUEFORBIAS = 1.0;
        private const double CENTEREDONVALUE = 0.0;
        /// <summary>
        /// Momentum factor. It scales the previous velocity in the weight and bias updates, and is
        /// added as a look-ahead term to each weight during the backward pass.
        /// </summary>
        private const double MOMENTUMRATE = 0.9;
        /// <summary>
        /// Layer index → neuron id → NeuronInfo. Each entry carries the bias and velocity, plus
        /// Input and Output scratch values that the backward pass overwrites for every time step.
        /// </summary>
        private ConcurrentDictionary<int, ConcurrentDictionary<int, NeuronInfo>> _nnLayerNeuronsInfo = new ConcurrentDictionary<int, ConcurrentDictionary<int, NeuronInfo>>();
        /// <summary>
        /// To-neuron id → from-neuron id → connection with Weight and Velocity. A neuron's incoming
        /// connections are grouped under its own id.
        /// </summary>
        private Dictionary<int, Dictionary<int, NeuronConnectionInfo>> _nnNeuronConnection = new Dictionary<int, Dictionary<int, NeuronConnectionInfo>>();
        /// <summary>
        /// Time step (counted from 1) → neuron id → forward and backward outputs for the current
        /// item. It is cleared after each training item.
        /// </summary>
        private readonly Dictionary<int, Dictionary<int, NeuronOutputInfo>> _nnNeuronTimeStep = new Dictionary<int, Dictionary<int, NeuronOutputInfo>>();
        /// <summary>
        /// Neuron id → layer index. Neurons in layer 0 carry no bias, so bias code skips entries
        /// whose value is 0.
        /// </summary>
        private Dictionary<int, int> _nnNeuronLayer = new Dictionary<int, int>();
        /// <summary>
        /// Hidden layer → neuron ids dropped for the current training item. It is cleared after
        /// each item.
        /// </summary>
        private ConcurrentDictionary<int, List<int>> _nnDropoutNeurons = new ConcurrentDictionary<int, List<int>>();
        /// <summary>
        /// Key "fromLayer-toLayer" → square matrix built from the weights between those layers. It
        /// is only used while spectral radius is applied.
        /// </summary>
        private ConcurrentDictionary<string, MathNet.Numerics.LinearAlgebra.Matrix<double>> _nnSpectralRadius = new ConcurrentDictionary<string, MathNet.Numerics.LinearAlgebra.Matrix<double>>();
        /// <summary>
        /// Resample attempts per matrix key. It is shared across parallel workers, so it is only
        /// touched under a lock.
        /// </summary>
        private Dictionary<string, int> _nnSRMatrixIteration = new Dictionary<string, int>();
        /// <summary>
        /// Rows fetched per GetAnalyzedTrainingContents call; 100000 when the setting is empty.
        /// </summary>
        private int _trainingSetBatchSize;
        private const int EpochCountDefaultValue = 5;
        private int _epochCountValue;
        private double _trainingRate;
        private double _trainingRateDecay;
        private int _numberOfInputNeurons;
        private int _numberOfOutputNeurons;
        private int _numberOfNeuronsInHiddenLayer;
        private int _numberOfHiddenLayers;
        /// <summary>
        /// Length of the vector stored for each word.
        /// </summary>
        private int _noOfWordToVect;
        /// <summary>
        /// Gradient clipping threshold; 5.0 when GradientClippingThreshold is empty.
        /// </summary>
        private double _thresholdValue;
        /// <summary>
        /// 100 divided by the hidden neuron turn-off percentage, or 0 when dropout is disabled. For
        /// example, 20% gives 5, so a layer of 50 neurons drops round(50 / 5) = 10 of them per
        /// item.
        /// </summary>
        private double _denominatorValue;
        /// <summary>
        /// Number of resamples allowed per matrix before spectral radius normalization gives up.
        /// </summary>
        private int _spectralRadiusIterationCount;
        private bool _isAllHiddenLayersConnectedToOutputNeurons;
        /// <summary>
        /// Equals 1 / sqrt(input neurons × vector length). For example, 10 inputs × 100 values
        /// gives 1 / sqrt(1000) ≈ 0.0316.
        /// </summary>
        private double _standardDeviationValueForWeight;
        /// <summary>
        /// Stays false when NNInitializeNewModel is set or the run resumes, because
        /// CheckModelExists then never queries the database.
        /// </summary>
        private bool _isNNModelExists;
        private bool _nnInitializeNewModel;
        private bool _isSpectralRadiusEnable;
        private readonly bool _isDebugEnabled = SettingHelper.GetSettingValue("IsDebug").ConvertToBoolean();
        /// <summary>
        /// The MaxParallelThreads setting multiplies the processor count; for example, 4 cores × 2
        /// allows 8 concurrent workers in each parallel loop below.
        /// </summary>
        private readonly ParallelOptions _paralleOptions = new ParallelOptions { MaxDegreeOfParallelism = (Environment.ProcessorCount * SettingHelper.GetSettingValue("MaxParallelThreads").ConvertToInt32()) };
        /// <summary>
        /// Set only when the stored bookmark stage is TrainingInprogress or later.
        /// </summary>
        private bool _isResume;
        private JobBookmarkInfo _jobBookmarkInfo;
        private NnTrainingBookmarkDto _nnTrainingBookmark;
        private readonly IJobBookmarkService _bookmarkManager;
        private readonly IJobExitStrategy _exitStrategy;
        private readonly IJob _iJob;
        #endregion Common Variables
        #endregion Private Variables

        #region Constructor
        /// <summary>
        /// BookmarkState must run before GetNNConfiguration, because the configuration is read from
        /// the bookmark when resuming and from settings otherwise.
        /// </summary>
        public NNCompleteTrainingData(int modelId, ModelTypes modelName, IServerActivity serverActivity, IJob job,
         IJobExitStrategy exitStrategy, IJobBookmarkService bookmarkManager)
        {
            this.ServerActivity = serverActivity;
            this._iJob = job;
            this.ModelID = modelId;
            this.ModelName = modelName;
            this._exitStrategy = exitStrategy;
            this._bookmarkManager = bookmarkManager;
            BookmarkState();
            GetNNConfiguration();
        }
        #endregion Constructor

        #region Public Methods
        /// <summary>
        /// Passes the model id and the negated existence flag to the cleanup procedure. With
        /// NNInitializeNewModel set, the flag is false, so true is passed.
        /// </summary>
        public override void ClearModel()
        {
            Logger.Instance.Info($"JobId:{_iJob.JobID}, Model ID:{ModelID}, NN Complete Training - Clean Model is started.");
            DatabaseInstance.DeleteRecordUsingCommand("proc_NN_CleanModelData", new object[] { ModelID, !_isNNModelExists });
            Logger.Instance.Info($"JobId:{_iJob.JobID}, Model ID:{ModelID}, NN Complete Training - Clean Model is done.");
        }

        /// <summary>
        /// Each stage is skipped when the bookmark shows it already passed. It returns true when
        /// all stages finish; failures and cancellation propagate as exceptions.
        /// </summary>
        public override bool TrainModel()
        {
            Logger.Instance.Info($"JobId:{_iJob.JobID}, Model ID:{ModelID}, NN Complete Training - Training is {(_isResume ? "resumed" : "started")}.");
            // A new connection is created for each run, replacing any earlier DatabaseInstance.
            DatabaseInstance = new DBConnection();
            GetRegexForPreProcessing();
            // On resume, the existence check, cleanup and split are skipped, so the earlier split
            // and the saved model are left untouched.
            if (!_isResume)
            {
                CheckModelExists();
                ClearModel();
                Logger.Instance.Info($"JobId:{_iJob.JobID}, Model ID:{ModelID}, NN Complete Training - Split Analyzed Contents is started.");
                SplitAnalyzedContents();
                Logger.Instance.Info($"JobId:{_iJob.JobID}, Model ID:{ModelID}, NN Complete Training - Split Analyzed Contents is done.");
            }
            TrainNNModel();
            TestNNModel();
            // The stage only moves forward; a bookmark already at Completed is not rewritten.
            if (_nnTrainingBookmark.TrainingStage < ModelTrainingStage.Completed)
            {
                SaveBookmarkState(ModelTrainingStage.Completed);
            }
            Logger.Instance.Info($"JobId:{_iJob.JobID}, Model ID:{ModelID}, NN Complete Training is successfully completed.");
            return true;
        }

        #endregion Public Methods

        #region Private Methods
        /// <summary>
        /// Handles three cases. With no bookmark, a new one is created at stage Started. A stored
        /// stage of TrainingInprogress or later marks the run as a resume. Any earlier stored stage
        /// is saved again as it is, and the run starts fresh. A bookmark with an empty state string
        /// gets a new Started DTO in memory only.
        /// </summary>
        private void BookmarkState()
        {
            // The asynchronous calls are waited on synchronously with Result, so the constructor
            // blocks until the bookmark is loaded or created.
            _jobBookmarkInfo = _bookmarkManager.GetAsync(_iJob.JobID, CancellationToken.None).Result;
			
            if (_jobBookmarkInfo == null)
            {
                _nnTrainingBookmark = new NnTrainingBookmarkDto
                {
                    TrainingStage = ModelTrainingStage.Started
                };
               
                _jobBookmarkInfo = new JobBookmarkInfo
                {
                    JobId = _iJob.JobID,
                    Code = _iJob.JobCode.ConvertToInt32(),
                    BookmarkState = JsonConvert.SerializeObject(_nnTrainingBookmark)
                };
                _jobBookmarkInfo = _bookmarkManager.CreateAsync(_jobBookmarkInfo, CancellationToken.None).Result;
            }
            else
            {
                if (!string.IsNullOrWhiteSpace(_jobBookmarkInfo.BookmarkState))
                {
                    _nnTrainingBookmark = JsonConvert.DeserializeObject<NnTrainingBookmarkDto>(_jobBookmarkInfo.BookmarkState);
                    // Stages before TrainingInprogress hold no partial work, so they are replayed
                    // from the start rather than resumed.
                    if (_nnTrainingBookmark.TrainingStage >= ModelTrainingStage.TrainingInprogress)
                    {
                        _isResume = true;
                    }
                    else
                    {
                        SaveBookmarkState(_nnTrainingBookmark.TrainingStage);
                    }
                }
                else
                {
                    _nnTrainingBookmark = new NnTrainingBookmarkDto
                    {
                        TrainingStage = ModelTrainingStage.Started
                    };
                }
            }
        }
        /// <summary>
        /// On a fresh run, settings are copied into the bookmark DTO, which is persisted at the
        /// next SaveBookmarkState. A resumed run then reuses the stored values, including the
        /// decayed training rate, even if the settings have changed since.
        /// </summary>
        private void GetNNConfiguration()
        {
            if (!_isResume)
            {
                _nnTrainingBookmark.TrainingRate = SettingHelper.GetSettingValue("TrainingRate").ConvertToDouble();
                _nnTrainingBookmark.TrainingRateDecay = SettingHelper.GetSettingValue("TrainingRateDecay").ConvertToDouble();
                _nnTrainingBookmark.NumberOfInputNeurons = SettingHelper.GetSettingValue("NumberOfInputNeurons").ConvertToInt32();
                _nnTrainingBookmark.NumberOfOutputNeurons = SettingHelper.GetSettingValue("NumberOfOutputNeurons").ConvertToInt32();
                _nnTrainingBookmark.NumberOfNeuronsInHiddenLayer = SettingHelper.GetSettingValue("NumberOfNeuronsInHiddenLayer").ConvertToInt32();
                _nnTrainingBookmark.NumberOfHiddenLayers = SettingHelper.GetSettingValue("NumberOfHiddenLayers").ConvertToInt32();
                _nnTrainingBookmark.NoOfWordToVect = SettingHelper.GetSettingValue("NumberOfVectorValuesForEachWord").ConvertToInt32();
                // The setting is read twice: once to test for empty, and once to convert.
                _nnTrainingBookmark.GradientClippingThreshold = string.IsNullOrEmpty(SettingHelper.GetSettingValue("GradientClippingThreshold"))  ? 5.0 : SettingHelper.GetSettingValue("GradientClippingThreshold").ConvertToDouble();
                _nnTrainingBookmark.SpectralRadiusIterationCount = SettingHelper.GetSettingValue("SpectralRadiusIterationCount").ConvertToInt32();
                _nnTrainingBookmark.IsAllHiddenLayersConnectedToOutputNeurons = SettingHelper.GetSettingValue("IsAllHiddenLayersConnectedToOutputNeurons").ConvertToBoolean();
                _nnTrainingBookmark.NNInitializeNewModel = SettingHelper.GetSettingValue("NNInitializeNewModel").ConvertToBoolean();
                _nnTrainingBookmark.IsSpectralRadiusEnable = SettingHelper.GetSettingValue("IsSpectralRadiusEnable").ConvertToBoolean();
                _nnTrainingBookmark.HiddenNeuronTurnOffPercentage = SettingHelper.GetSettingValue("HiddenNeuronTurnOffPercentage").ConvertToInt32();
            }

            _trainingRate = _nnTrainingBookmark.TrainingRate;
            _trainingRateDecay = _nnTrainingBookmark.TrainingRateDecay;
            _numberOfInputNeurons = _nnTrainingBookmark.NumberOfInputNeurons;
            _numberOfOutputNeurons = _nnTrainingBookmark.NumberOfOutputNeurons;
            _numberOfNeuronsInHiddenLayer = _nnTrainingBookmark.NumberOfNeuronsInHiddenLayer;
            _numberOfHiddenLayers = _nnTrainingBookmark.NumberOfHiddenLayers;
            _noOfWordToVect = _nnTrainingBookmark.NoOfWordToVect;
            _thresholdValue = _nnTrainingBookmark.GradientClippingThreshold;
            _spectralRadiusIterationCount = _nnTrainingBookmark.SpectralRadiusIterationCount;
            _isAllHiddenLayersConnectedToOutputNeurons = _nnTrainingBookmark.IsAllHiddenLayersConnectedToOutputNeurons;
            _nnInitializeNewModel = _nnTrainingBookmark.NNInitializeNewModel;
            _isSpectralRadiusEnable = _nnTrainingBookmark.IsSpectralRadiusEnable;
            // A percentage of 0 leaves the denominator at 0, which turns off both
            // DropOutHiddenNeurons and UpdateConnectionWeightUsingDropOut.
            _denominatorValue = _nnTrainingBookmark.HiddenNeuronTurnOffPercentage != 0 ? 100.0 / _nnTrainingBookmark.HiddenNeuronTurnOffPercentage: 0.0;
            // Weight spread shrinks with the total input size, so that sums over many inputs stay
            // near the bias scale.
            _standardDeviationValueForWeight = 1 / Math.Sqrt(_numberOfInputNeurons * _noOfWordToVect);

            // Batch sizes and epoch count are not stored in the bookmark, so they are re-read from
            // settings on every run, including resumes.
            _batchSize = (string.IsNullOrEmpty(SettingHelper.GetSettingValue("NNTrainingBatchSize"))) ? _batchSize : SettingHelper.GetSettingValue("NNTrainingBatchSize").ConvertToInt32();
            _trainingSetBatchSize = (string.IsNullOrEmpty(SettingHelper.GetSettingValue("TrainingSetBatchSize"))) ? 100000 : SettingHelper.GetSettingValue("TrainingSetBatchSize").ConvertToInt32();
            _epochCountValue = string.IsNullOrEmpty(SettingHelper.GetSettingValue("EpochCountLoop")) ? EpochCountDefaultValue :
                SettingHelper.GetSettingValue("EpochCountLoop").ConvertToInt32();
        }

        /// <summary>
        /// When NNInitializeNewModel is true, no query is made and the model is treated as absent,
        /// so training builds a fresh one.
        /// </summary>
        private void CheckModelExists()
        {
            if (!_nnInitializeNewModel)
            {
                _isNNModelExists = GetModelExists(ModelID);
            }
        }
        /// <summary>
        /// Runs the training stages in order, using the bookmark to skip finished ones. These are:
        /// initialization (new model only), retrieval into memory, weight generation and spectral
        /// radius (new model only), epochs, and dropout weight scaling. It ends by releasing the
        /// in-memory maps.
        /// </summary>
        private void TrainNNModel()
        {
            if (_nnTrainingBookmark.TrainingStage >=  ModelTrainingStage.TrainingCompleted)
            {
                Logger.Instance.Info($"JobId:{_iJob.JobID}, Model ID:{ModelID}, NN Complete Training - Training is already completed.");
            }
            else
            {
                // Only a fresh, non-resumed run with no existing model creates the model structure
                // and adds the unknown-word vector.
                if (!_isNNModelExists && !_isResume)
                {
                    Logger.Instance.Info($"JobId:{_iJob.JobID}, Model ID:{ModelID}, NN Complete Training - Model Initialization is started.");
                    InitializeNN();
                    Logger.Instance.Info($"JobId:{_iJob.JobID}, Model ID:{ModelID}, NN Complete Training - Model Initialization is done.");
                    Logger.Instance.Info($"JobId:{_iJob.JobID}, Model ID:{ModelID}, NN Complete Training - Add vector value for Unknown word to WordToVec Table is started.");
                    AddVectorValueForWord();
                    Logger.Instance.Info($"JobId:{_iJob.JobID}, Model ID:{ModelID}, NN Complete Training - Add vector value for Unknown word to WordToVec Table is done.");
                }
                Logger.Instance.Info($"JobId:{_iJob.JobID}, Model ID:{ModelID}, NN Complete Training - Retrive Model is started.");
                // Runs on every path, including resume, so training continues from the weights
                // last saved to the database.
                RetriveNNModel();
                Logger.Instance.Info($"JobId:{_iJob.JobID}, Model ID:{ModelID}, NN Complete Training - Retrive Model is done.");
                // Weights are generated after retrieval because generation walks the maps that
                // retrieval fills. The result is saved at once, so later runs retrieve it.
                if (!_isNNModelExists && !_isResume)
                {
                    Logger.Instance.Info($"JobId:{_iJob.JobID}, Model ID:{ModelID}, NN Complete Training - Generate Bias & Weight is started.");
                    GenerateBiasAndWeight();
                    Logger.Instance.Info($"JobId:{_iJob.JobID}, Model ID:{ModelID}, NN Complete Training - Generate Bias & Weight is done.");
                    Logger.Instance.Info($"JobId:{_iJob.JobID}, Model ID:{ModelID}, NN Complete Training - Generate And Update Weight Using SpectralRadius is started.");
                    ApplySpectralRadius();
                    Logger.Instance.Info($"JobId:{_iJob.JobID}, Model ID:{ModelID}, NN Complete Training - Generate And Update Weight Using SpectralRadius is done.");
                    Logger.Instance.Info($"JobId:{_iJob.JobID}, Model ID:{ModelID}, NN Complete Training - Save Model is started.");
                    SaveNNModel();
                    Logger.Instance.Info($"JobId:{_iJob.JobID}, Model ID:{ModelID}, NN Complete Training - Save Model is done.");
                }
                Logger.Instance.Info($"JobId:{_iJob.JobID}, Model ID:{ModelID}, NN Complete Training - Training is {(_isResume ? "resumed" : "started")} on Training Set.");
				if (_nnTrainingBookmark.TrainingStage < ModelTrainingStage.TrainingInprogress)
                {
                    SaveBookmarkState(ModelTrainingStage.TrainingInprogress);
                }
                // If the epochs are interrupted, the stage stays TrainingInprogress. The epoch,
                // item cursor and rate saved by SaveNNModel then let EpochCountLoop pick up where
                // it stopped.
                if (_nnTrainingBookmark.TrainingStage < ModelTrainingStage.EpochCompleted)
                {
                    EpochCountLoop();
                    SaveBookmarkState(ModelTrainingStage.EpochCompleted);
                }
                if (_nnTrainingBookmark.TrainingStage < ModelTrainingStage.TrainingCompleted)
                {
                    // Dropout scaling runs once, after all epochs and before the model is saved
                    // and the stage is set to TrainingCompleted.
                    UpdateConnectionWeightUsingDropOut();
                    Logger.Instance.Info($"JobId:{_iJob.JobID}, Model ID:{ModelID}, NN Complete Training - Connection weight Updation- Save Model is started.");
                    SaveNNModel();  
                    Logger.Instance.Info($"JobId:{_iJob.JobID}, Model ID:{ModelID}, NN Complete Training - Connection weight Updation- Save Model is done.");
                    SaveBookmarkState(ModelTrainingStage.TrainingCompleted);
                }
                Logger.Instance.Info($"JobId:{_iJob.JobID}, Model ID:{ModelID}, NN Complete Training - Training is done.");
                // After this the maps are null. TestNNModel rebuilds them before use.
                DisposeObjects();
            }
        }

        /// <summary>
        /// Releases the training maps and the loaded training contents. _nnDropoutNeurons is set to
        /// null without clearing, and testing passes null in its place.
        /// </summary>
        private void DisposeObjects()
        {
            _nnLayerNeuronsInfo.Clear();
            _nnNeuronConnection.Clear();
            _nnNeuronLayer.Clear();

            _nnLayerNeuronsInfo = null;
            _nnNeuronConnection = null;
            _nnNeuronLayer = null;

            _nnDropoutNeurons = null;
			
            if (TrainingSetContents != null)
            {
                TrainingSetContents.Clear();
                TrainingSetContents = null;
            }
        }
        /// <summary>
        /// Runs the configured number of epochs. Each epoch pages through training contents by item
        /// id and runs each item through preprocessing, dropout selection, the forward and backward
        /// passes, and the weight, bias and rate updates. The model and bookmark are saved every
        /// _batchSize items, at the end of each page, and on cancellation.
        /// </summary>
        private void EpochCountLoop()
        {
            int noOfLayers = _nnLayerNeuronsInfo.Count;
            // A saved epoch number restarts that epoch, not the next one, because it may have
            // stopped partway through.
            int startEpochCount = !_nnTrainingBookmark.EpochIterationCount.HasValue ? 1 : _nnTrainingBookmark.EpochIterationCount.ConvertToInt32();
            for (int epochCount = startEpochCount; epochCount <= _epochCountValue; epochCount++)
            {
                int trainingItemID = 0;
                int trainingBatchCount = 0;
                // Only the first epoch of a resumed run starts from the saved item id and batch
                // count. Every later epoch starts from item id 0.
                if (epochCount == startEpochCount && _isResume)
                {
                    trainingItemID = _nnTrainingBookmark.TrainingItemId.ConvertToInt32();
                    trainingBatchCount = _nnTrainingBookmark.TrainingBatchCount.ConvertToInt32();
                    Logger.Instance.Info($"JobId:{_iJob.JobID}, Model ID:{ModelID}, EpochCount :{epochCount} is resumed.");
                }
                else
                {
                    Logger.Instance.Info($"JobId:{_iJob.JobID}, Model ID:{ModelID}, EpochCount :{epochCount} is started.");
                }
                var batchCount = 0;
                var iteration = 0;
                while (true)
                {
                    // trainingItemID acts as a paging cursor; an empty page ends the epoch.
                    TrainingSetContents = GetAnalyzedTrainingContents(_trainingSetBatchSize, trainingItemID);
                    if (TrainingSetContents.Count <= 0) break;
                    // The last row's TrainedItemID becomes the cursor for the next page.
                    trainingItemID = TrainingSetContents[TrainingSetContents.Count - 1].TrainedItemID;
                    foreach (var corpus in TrainingSetContents)
                    {
                        iteration++;
                        var temptxt = ApplyPreProcessingReplacements(corpus.ItemText);
                        temptxt = StripSpecialChars(temptxt);
                        // Text is lowercased and split on single spaces, with empty pieces
                        // removed.
                        string[] actualWordArray = temptxt.ToLowerInvariant().Split(new[] { " " }, StringSplitOptions.RemoveEmptyEntries);
                        actualWordArray = ReplaceWordWithUnknownWord(actualWordArray);
                        actualWordArray = AddEmptyPlaceHolder(_numberOfInputNeurons, actualWordArray);
                        int totalTimeSteps = GetNNTimeSteps(actualWordArray.Length, _numberOfInputNeurons);
                        List<string[]> actualWordBatch = GetNNWordsBatch(actualWordArray, _numberOfInputNeurons);
                        Dictionary<string, List<double>> wordToVec = GetWord2Vec(actualWordArray);
                        // A new dropout set is picked for each item and discarded at the clear
                        // below.
                        DropOutHiddenNeurons(noOfLayers); // Drop hidden neurons
                        XElement neuronXML = new XElement("NeuronList");
                        ForwardPropagation(_nnLayerNeuronsInfo, _nnNeuronConnection, _nnNeuronLayer, _nnNeuronTimeStep, totalTimeSteps, actualWordBatch, wordToVec, noOfLayers, MOMENTUMRATE, neuronXML, _nnDropoutNeurons);
                        // The backward pass reads the forward outputs stored per time step in
                        // _nnNeuronTimeStep.
                        BackwardPropagation(totalTimeSteps, noOfLayers, neuronXML, corpus.ItemAnswer, corpus.ItemID);
                        SaveTrainingData(neuronXML, corpus.ItemID);
                        // Both updates read the per-time-step outputs, so they must run after the
                        // backward pass and before _nnNeuronTimeStep is cleared below.
                        UpdateNeuronsConnectionWeightAndVelocity(totalTimeSteps);
                        UpdateNeuronsBiasAndVelocity(totalTimeSteps);
                        // The rate decays once per item, not once per epoch.
                        UpdateTrainingRate();
                        if (iteration >= _batchSize)
                        {
                            // The cursor saved is the current item's TrainedItemID, so a resume
                            // starts after it.
                            SaveNNModel(epochCount, ref trainingBatchCount , corpus.TrainedItemID);
                            iteration = 0;
                        }
                        _nnDropoutNeurons.Clear();
                        _nnNeuronTimeStep.Clear();
                        // On abort or suspend, the model and bookmark are saved up to the current
                        // item before the exception is rethrown. A resume then continues with the
                        // next item.
                        try //cancellation check
                        {
                            _exitStrategy.ThrowOnAbortOrSuspend();
                        }
                        catch (AbortSuspendException)
                        {
                            SaveNNModel(epochCount, ref trainingBatchCount, corpus.TrainedItemID);
                            throw;
                        }
                    }
                    // Flushes items processed since the last save at the end of each page, using
                    // the page's last id as the cursor.
                    if (iteration > 0)
                    {
                        SaveNNModel(epochCount, ref trainingBatchCount, trainingItemID);
                        iteration = 0;
                    }
                    batchCount++;
                    Logger.Instance.Info($"JobId:{_iJob.JobID}, Model ID:{ModelID}, NN Complete Training - EpochCount: {epochCount},, Training Batch :{batchCount} is completed for processing. Number of records processed:{TrainingSetContents.Count}");
                }
                Logger.Instance.Info($"JobId:{_iJob.JobID}, Model ID:{ModelID}, EpochCount :{epochCount} is ended.");
            }
        }

        /// <summary>
        /// Increments the caller's batch counter through ref. It writes the model first, then
        /// stores the epoch, item cursor, batch count and current decayed training rate in the
        /// bookmark, without changing the stage.
        /// </summary>
        private void SaveNNModel(int epochCount, ref int batchCount, int trainedCorpusItemId)
        {
            batchCount++;
            Logger.Instance.Info($"JobId:{_iJob.JobID}, Model ID:{ModelID}, NN Complete Training - EpochCount: {epochCount}, Save Model is started for batch {batchCount}.");
            SaveNNModel();
            _nnTrainingBookmark.TrainingBatchCount = batchCount;
            _nnTrainingBookmark.EpochIterationCount = epochCount;
            _nnTrainingBookmark.TrainingItemId = trainedCorpusItemId;
            _nnTrainingBookmark.TrainingRate = _trainingRate;
            SaveBookmarkState(_nnTrainingBookmark.TrainingStage);
            Logger.Instance.Info($"JobId:{_iJob.JobID}, Model ID:{ModelID}, NN Complete Training - EpochCount: {epochCount}, Save Model is done for batch {batchCount}.");
            ServerActivity.UpdateRemarks("JobId:{0}, Model ID:{1}, NN Complete Training - EpochCount: {2}, Save Model is done for batch {3}.", new object[] { _iJob.JobID, ModelID, epochCount, batchCount });
        }

        /// <summary>
        /// Sets the stage on the DTO, attaches it to the bookmark, and keeps the bookmark info
        /// returned by the job's save.
        /// </summary>
        private void SaveBookmarkState(ModelTrainingStage trainingStage)
        {
            _nnTrainingBookmark.TrainingStage = trainingStage;
            _jobBookmarkInfo.BookmarkStateObj = _nnTrainingBookmark;
            _jobBookmarkInfo = _iJob.SaveBookmarkState(_jobBookmarkInfo);
        }
        /// <summary>
        /// Picks random neurons to drop in each hidden layer, that is, layers 1 to noOfLayer − 2;
        /// the upper bound of Parallel.For is exclusive. Ids are drawn between the layer's smallest
        /// and largest id. If the requested count exceeds that span, the layer is only logged and
        /// nothing is dropped.
        /// </summary>
        private void DropOutHiddenNeurons(int noOfLayer)
        {
            if(_denominatorValue != 0)
            {
                Parallel.For(1, noOfLayer - 1, _paralleOptions, (layer, parallelState) => {
                    var hiddenNeurons = _nnLayerNeuronsInfo[layer].Keys.ToList();
                    var lowerLimit = hiddenNeurons.Min();
                    var upperLimit = hiddenNeurons.Max();
                    // Math.Round uses banker's rounding by default; for example, 25 neurons at 10%
                    // gives 2.5, which rounds to 2.
                    var noOfNeurons = Math.Round(hiddenNeurons.Count / _denominatorValue).ConvertToInt32();
                    if (noOfNeurons > (upperLimit - lowerLimit + 1))
                    {
                        Logger.Instance.Info($"JobId:{_iJob.JobID}, Model ID:{ModelID}, NN Complete Training - Layer: {layer}, , upperLimit:{upperLimit}, lowerLimit:{lowerLimit}, noOfNeurons:{noOfNeurons}, hiddenNeurons.Count:{hiddenNeurons.Count}, _denominatorValue:{_denominatorValue}");
                    }
                    else
                    {
                        List<int> neuronIDs = GetRandomNumbers(lowerLimit, upperLimit, noOfNeurons);
                        // When the random draw returns too few ids, the shortfall is filled with
                        // the lowest missing ids in the range.
                        if (neuronIDs.Count < noOfNeurons)
                        {
                            string message = $"JobId:{_iJob.JobID}, Model ID:{ModelID}, NN Complete Training - Issue with RandomNumber function - Layer:{layer}, upperLimit:{upperLimit}, lowerLimit:{lowerLimit}, noOfNeurons:{noOfNeurons}, hiddenNeurons.Count:{hiddenNeurons.Count}, denominatorValue:{_denominatorValue}, Total Random Numbers Generated:{neuronIDs.Count}";
                            Logger.Instance.Info(message);
                            neuronIDs = AddHiddenNeuronsForDropout(neuronIDs, lowerLimit, upperLimit, noOfNeurons);
                        }
                        // GetOrAdd keeps an existing list for the layer. The map is cleared after
                        // every item, so each item gets a new entry.
                        _nnDropoutNeurons.GetOrAdd(layer, neuronIDs);
                    }
                });
            }
        }

        /// <summary>
        /// Walks ids upward from lowerLimit and appends each one not yet present until totalItems
        /// is reached. For example, [3, 7] with a range of 1..10 and a total of 4 becomes [3, 7, 1,
        /// 2]. The passed list itself is changed and returned.
        /// </summary>
        private List<int> AddHiddenNeuronsForDropout(List<int> neuronIDs, int lowerLimit, int upperLimit, int totalItems)
        {
            for (int i = lowerLimit; i <= upperLimit; i++)
            {
                if (!neuronIDs.Contains(i))
                {
                    neuronIDs.Add(i);
                    if (neuronIDs.Count >= totalItems)
                    {
                        break;
                    }
                }
            }
            return neuronIDs;
        }

        /// <summary>
        /// The per-item neuron XML is stored only when IsDebug is on.
        /// </summary>
        private void SaveTrainingData(XElement neuronXML, int itemID)
        {
            if (_isDebugEnabled)
            {
                DatabaseInstance.InsertRecordUsingCommand("proc_NN_InsertTmpValues", new object[] { neuronXML.ConvertToString(), ModelID, itemID });
            }
        }


        private void InitializeNN()
        {
            // Argument order must match the procedure's parameters.
            DatabaseInstance.InsertRecordUsingCommand("proc_NN_InitializeModel",
                                                  new object[] {
                                                                    ModelID, _numberOfInputNeurons, _numberOfOutputNeurons,
                                                                    _numberOfNeuronsInHiddenLayer, _numberOfHiddenLayers,
                                                                    _isAllHiddenLayersConnectedToOutputNeurons,
                                                                    _noOfWordToVect
                                                  });
        }

        /// <summary>
        /// Vectors use a separate connection (ConnectionString_Vectors), created on first use and
        /// reused afterwards.
        /// </summary>
        private void AddVectorValueForWord()
        {
            if (DatabaseInstanceOther == null)
            {
                DatabaseInstanceOther = new DBConnection((ConfigurationManager.ConnectionStrings["ConnectionString_Vectors"].ConnectionString));
            }
            DatabaseInstanceOther.InsertRecordUsingCommand("proc_NN_InsertVectorValueForUnknownWord", new object[] { _noOfWordToVect, UnknownWord });
        }

        /// <summary>
        /// Geometric decay per item; for example, 0.1 with a decay of 0.99 becomes 0.09801 after
        /// two items.
        /// </summary>
        private void UpdateTrainingRate()
        {
            _trainingRate = _trainingRate * _trainingRateDecay;
        }
        /// <summary>
        /// Fills the three passed maps in place from the stored model.
        /// </summary>
        private void RetriveNNModel()
        {
            ModelData _dataSet = new ModelData();
            _dataSet.RetriveNNModel(ModelID,_nnLayerNeuronsInfo, _nnNeuronConnection, _nnNeuronLayer);
        }

        /// <summary>
        /// Draws one bias per neuron outside layer 0 and one weight per connection. The arrays are
        /// sized by the same filters the loops use, so the index i always stays within bounds.
        /// Values are assigned in dictionary enumeration order.
        /// </summary>
        private void GenerateBiasAndWeight()
        {
            int totalNeuronsWithBias = _nnNeuronLayer.Count(p => p.Value != 0);
            double[] biasArray = GetValueFromStandardDeviation(STANDARDDEVIATIONVALUEFORBIAS, totalNeuronsWithBias);
            int i = 0;
            foreach (var neuron in _nnNeuronLayer)
            {
                if (neuron.Value != 0)
                {
                    _nnLayerNeuronsInfo[neuron.Value][neuron.Key].Bias = biasArray[i];
                    i++;
                }
            }
            i = 0;
            int totalConnections = _nnNeuronConnection.Values.Sum(p => p.Keys.Count);
            double[] weightArray = GetValueFromStandardDeviation(_standardDeviationValueForWeight, totalConnections);
            // Keys are copied with ToList before the loops, so assigning Weight on the connection
            // objects does not touch the dictionary being enumerated.
            foreach (var toNeuron in _nnNeuronConnection.Keys.ToList())
            {
                foreach (var fromNeuron in _nnNeuronConnection[toNeuron].Keys.ToList())
                {
                    _nnNeuronConnection[toNeuron][fromNeuron].Weight = weightArray[i];
                    i++;
                }
            }
        }

        /// <summary>
        /// Database errors are logged and rethrown, so a failed check stops training.
        /// </summary>
        private bool GetModelExists(int modelID)
        {
            bool isModelExists = false;
            try
            {
                isModelExists = DatabaseInstance.GetValue("proc_NN_CheckModelExists", new object[] { modelID }).ConvertToBoolean();
            }
            catch (Exception e)
            {
                Logger.Instance.Error(e);
                throw;
            }

            return isModelExists;
        }

        /// <summary>
        /// Runs at most once per instance, because afterwards both spectral radius maps are null.
        /// When the feature is off, it only releases them.
        /// </summary>
        private void ApplySpectralRadius()
        {
            if (_isSpectralRadiusEnable)
            {
                int noOfLayer = _nnLayerNeuronsInfo.Count;
                // Generate matrix
                // For Hidden Layers connection 
                // Ex- 0 --> 1 --> 2 --> FinalLayer
                // Generate matrix for connection between 0-(1, 2, FinalLayer), 1-(2, FinalLayer) and 2-(FinalLayer)
                GenerateSpectralRadiusMatrix(noOfLayer);
                // Weights are copied back from each matrix only after its radius is accepted.
                CalculateEiganValueOfMatrix(noOfLayer);
            }
            _nnSpectralRadius.Clear();
            _nnSRMatrixIteration.Clear();
            _nnSpectralRadius = null;
            _nnSRMatrixIteration = null;
        }

        /// <summary>
        /// Builds one matrix per layer for its link to the next layer. When all hidden layers feed
        /// the output, it also builds one for the link to the last layer, for every layer except 0
        /// and the layer just before last. Each matrix is square, sized from-neurons + to-neurons,
        /// and filled from the current weights. For example, with layers 0..4, the keys are 0-1,
        /// 1-2, 2-3, 3-4, 1-4 and 2-4.
        /// </summary>
        private void GenerateSpectralRadiusMatrix(int noOfLayer)
        {
            int lastLayer = noOfLayer - 1;
            int lastLayerNeuronCount = _nnLayerNeuronsInfo[lastLayer].Keys.Count;
            Parallel.For(0, lastLayer, _paralleOptions, (layer, parallelState) =>
            {
                string layerIndex;
                MathNet.Numerics.LinearAlgebra.Matrix<double> srMatrix;
                int noOfInitialLayerNeurons = _nnLayerNeuronsInfo[layer].Keys.Count;
                int noOfNeurons;
                // if last Layer is only direct dendrite from all hidden layer then generate matrix for 0--> lastLayer, 1--> lastLayer
                if (_isAllHiddenLayersConnectedToOutputNeurons && layer != 0 && layer != (lastLayer - 1))
                {
                    layerIndex = layer + "-" + lastLayer;
                    // For example, 30 hidden neurons plus 2 output neurons give a 32×32 matrix.
                    noOfNeurons = (noOfInitialLayerNeurons + lastLayerNeuronCount);
                    srMatrix = MathNet.Numerics.LinearAlgebra.Matrix<double>.Build.Dense(noOfNeurons, noOfNeurons);
                    _nnSpectralRadius.GetOrAdd(layerIndex, srMatrix);
                    UpdateWeightVsSpectralRadius(noOfLayer, layer, lastLayer, layerIndex, false);
                }
                // Generate matrix for 0--> 1, 1--> 2
                int nextHiddenLayer = layer + 1;
                layerIndex = layer + "-" + nextHiddenLayer;
                int noOfNextLayerNeurons = _nnLayerNeuronsInfo[nextHiddenLayer].Keys.Count;
                noOfNeurons = noOfInitialLayerNeurons + noOfNextLayerNeurons;
                srMatrix = MathNet.Numerics.LinearAlgebra.Matrix<double>.Build.Dense(noOfNeurons, noOfNeurons);
                _nnSpectralRadius.GetOrAdd(layerIndex, srMatrix);

                UpdateWeightVsSpectralRadius(noOfLayer, layer, nextHiddenLayer, layerIndex, false);
            });
        }

        /// <summary>
        /// Copies between a matrix and the connection weights; isConnectionUpdate chooses the
        /// direction. Rows index the source neuron and columns index the target neuron. For the
        /// internal block, rows run from fromStart and innerCounter shifts them back to 0, so they
        /// index the to-layer's own list. Pairs with no connection are skipped, leaving zeros in
        /// the matrix.
        /// </summary>
        private void UpdateMatrixOrConnectionWeight(List<int> toNeuronIDs, List<int> fromNeuronIDs, string index, int fromStart, int fromEnd, bool isInternalConnection = false, bool isConnectionUpdate = false)
        {
            Parallel.For(0, toNeuronIDs.Count, _paralleOptions, (toCount, parallelStateOuter) =>
            {
                Parallel.For(fromStart, fromEnd, _paralleOptions, (fromCount, parallelStateInner) =>
                {
                    int innerCounter = (isInternalConnection ? fromCount - fromStart : fromCount);
                    // Only existing connections are copied.
                    if (_nnNeuronConnection.ContainsKey(toNeuronIDs[toCount]) && _nnNeuronConnection[toNeuronIDs[toCount]].ContainsKey(fromNeuronIDs[innerCounter]))
                    {
                        if (isConnectionUpdate)
                        {
                            _nnNeuronConnection[toNeuronIDs[toCount]][fromNeuronIDs[innerCounter]].Weight = _nnSpectralRadius[index][fromCount, toCount];
                        }
                        else
                        {
                            _nnSpectralRadius[index][fromCount, toCount] = _nnNeuronConnection[toNeuronIDs[toCount]][fromNeuronIDs[innerCounter]].Weight;
                        }
                    }
                });
            });
        }
        /// <summary>
        /// Checks every matrix in parallel. An accepted matrix is written back to the weights. A
        /// matrix that still fails after its retries stops the loop, and the method then logs and
        /// throws.
        /// </summary>
        private void CalculateEiganValueOfMatrix(int noOfLayer)
        {
            var result = Parallel.ForEach(_nnSpectralRadius.Keys.ToList(), _paralleOptions, (layerIndex, parallelState) =>
            {
                if (CalculateSpectralRadius(noOfLayer, layerIndex))
                {
                    //stop execution of the loop
                    parallelState.Stop();
                }
                else
                {
                    var items = layerIndex.Split('-');
                    var fromLayer = items[0].ConvertToInt32();
                    var toLayer = items[1].ConvertToInt32();
                    UpdateWeightVsSpectralRadius(noOfLayer, fromLayer, toLayer, layerIndex, true);
                }
            });

            // IsCompleted is false only when parallelState.Stop was called.
            if (!result.IsCompleted)
            {
                var ex = new Exception($"JobId:{_iJob.JobID}, Model ID:{ModelID} - There is something wrong with the initialized values.");
                Logger.Instance.Error(ex);
                throw ex;
            }
        }

        /// <summary>
        /// Resamples the from→to weights for this layer pair, rebuilds the matrix from them, and
        /// checks the radius again. This recurses with CalculateSpectralRadius, and the retry
        /// counter bounds it.
        /// </summary>
        private bool CheckSpectralRadiusForMatrix(int noOfLayer, string layerIndex)
        {
            var items = layerIndex.Split('-');
            var fromLayer = items[0].ConvertToInt32();
            var toLayer = items[1].ConvertToInt32();
            GenerateWeightForSpecificMatrix(noOfLayer, fromLayer, toLayer);
            UpdateWeightVsSpectralRadius(noOfLayer, fromLayer, toLayer, layerIndex, false);
            // Calculate Spectral Radius.
            return CalculateSpectralRadius(noOfLayer, layerIndex);
        }
        /// <summary>
        /// Returns true on failure. The radius is the real part of the eigenvalue with the largest
        /// magnitude. An out-of-range radius is normalized and checked again, and a failure
        /// triggers a resample. For example, with SpectralRadiusIterationCount 3, the counter
        /// reaches 1, 2 and 3 on three resamples, and the fourth failure makes it 4 &gt; 3, which
        /// ends the retries.
        /// </summary>
        private bool CalculateSpectralRadius(int noOfLayer, string layerIndex)
        {
            bool isFailed;
            double spectralRadius = GetSpectralRadiusUsingEigan(layerIndex, out isFailed);
            
            if (!isFailed)
            {
                Logger.Instance.Info($"JobId:{_iJob.JobID}, Spectral Radius for ModelID: {ModelID} Layer: {layerIndex} Old Value :{spectralRadius}");
                if (spectralRadius < SR_LOWERRANGE || spectralRadius > SR_UPPERRANGE)
                {
                    // Need to make normalized or divide by spectral radius value * 0.95
                    double normalizationValue = spectralRadius * SR_MULTIPLIER;
                    // A radius of 0 cannot be normalized and counts as a failure.
                    if (normalizationValue != 0)
                    {
                        _nnSpectralRadius[layerIndex] = _nnSpectralRadius[layerIndex].Divide(normalizationValue);
                        // Check if it is normalized otherwise do resample of weight and redo the above mentioned steps.
                        double newSpectralRadius = GetSpectralRadiusUsingEigan(layerIndex, out isFailed);
                        if (!isFailed)
                        {
                            Logger.Instance.Info($"JobId:{_iJob.JobID}, Spectral Radius for ModelID: {ModelID} Layer: {layerIndex} New Value : {newSpectralRadius}");
                            if (newSpectralRadius < SR_LOWERRANGE || newSpectralRadius > SR_UPPERRANGE)
                            {
                                isFailed = true;
                            }
                        }
                    }
                    else
                    {
                        isFailed = true;
                    }
                }
            }
            if (isFailed)
            {
                // Parallel workers in CalculateEiganValueOfMatrix share the counter map, so access
                // is serialized.
                lock (_nnSRMatrixIteration)
                {
                    if (_nnSRMatrixIteration.ContainsKey(layerIndex))
                    {
                        _nnSRMatrixIteration[layerIndex] = _nnSRMatrixIteration[layerIndex] + 1;
                        if (_nnSRMatrixIteration[layerIndex] > _spectralRadiusIterationCount)
                        {
                            return isFailed;
                        }
                    }
                    else
                    {
                        _nnSRMatrixIteration.Add(layerIndex, 1);
                    }
                }
                isFailed = CheckSpectralRadiusForMatrix(noOfLayer, layerIndex);
            }
            return isFailed;
        }
        /// <summary>
        /// Returns 0 and sets isFailed when the eigenvalue decomposition does not converge; the
        /// error is logged, not thrown.
        /// </summary>
        private double GetSpectralRadiusUsingEigan(string layerIndex, out bool isFailed)
        {
            isFailed = false;
            double spectralRadius = 0;
            try
            {
                spectralRadius = _nnSpectralRadius[layerIndex].Evd().EigenValues.AbsoluteMaximum().Real;
            }
            catch (MathNet.Numerics.NonConvergenceException ex)
            {
                var exception =
                    new Exception(
                        $"JobId:{_iJob.JobID}, Model ID:{ModelID} - There is something wrong with the initialized values. Exception is {ex}");
                Logger.Instance.Error(exception);
                isFailed = true;
            }
            return spectralRadius;
        }

        /// <summary>
        /// Copies the from-layer block (rows 0 to from count − 1). For a to-layer other than the
        /// last, it also copies the to-layer's own connections (rows from count onward). For
        /// example, 3 from-neurons and 2 to-neurons fill rows 0–2 and 3–4 of columns 0–1 in a 5×5
        /// matrix.
        /// </summary>
        private void UpdateWeightVsSpectralRadius(int noOfLayer, int fromLayer, int toLayer, string layerIndex, bool isConnectionUpdate)
        {
            int lastLayer = noOfLayer - 1;
            List<int> fromNeurons = _nnLayerNeuronsInfo[fromLayer].Keys.ToList();
            List<int> toNeurons = _nnLayerNeuronsInfo[toLayer].Keys.ToList();
            UpdateMatrixOrConnectionWeight(toNeurons, fromNeurons, layerIndex, 0, fromNeurons.Count, false, isConnectionUpdate);
            if (toLayer != lastLayer)
            {
                UpdateMatrixOrConnectionWeight(toNeurons, toNeurons, layerIndex, fromNeurons.Count, (fromNeurons.Count + toNeurons.Count), true, isConnectionUpdate);
            }
        }
        /// <summary>
        /// Expects every from-layer neuron to have a connection into every to-layer neuron, since
        /// the map is indexed directly. Connections inside the to-layer keep their weights; the
        /// samples drawn for them are not assigned.
        /// </summary>
        private void GenerateWeightForSpecificMatrix(int noOfLayer, int fromLayer, int toLayer)
        {
            int counter = 0; int lastLayer = noOfLayer - 1;
            List<int> toNeurons = _nnLayerNeuronsInfo[toLayer].Keys.ToList();
            List<int> fromNeurons = _nnLayerNeuronsInfo[fromLayer].Keys.ToList();
            int toLayerNeuronCount = toNeurons.Count;
            int totalConnections = toLayerNeuronCount * fromNeurons.Count;
            // For output Neuron do not create an additional matrix.
            if (toLayer != lastLayer)
            {
                totalConnections += toLayerNeuronCount * toLayerNeuronCount;
            }
            double[] randomValue = GetValueFromStandardDeviation(_standardDeviationValueForWeight, totalConnections);
            foreach (var toNeuron in toNeurons)
            {
                foreach (var fromNeuron in fromNeurons)
                {
                    _nnNeuronConnection[toNeuron][fromNeuron].Weight = randomValue[counter];
                    counter++;
                }
            }
        }

        /// <summary>
        /// Fills an array of the given length with normal samples of mean 0 and the given standard
        /// deviation.
        /// </summary>
        private double[] GetValueFromStandardDeviation(double stdDev, int noOfDistributions)
        {
            double[] biasArray = new double[noOfDistributions];
            Normal.Samples(biasArray, CENTEREDONVALUE, stdDev);
            return biasArray;
        }

        /// <summary>
        /// Serializes every bias (layer 0 excluded) and every connection weight to XML and writes
        /// both in one procedure call. Velocities are added only in debug mode and are also logged
        /// there.
        /// </summary>
        private void SaveNNModel()
        {
            // For Bias Value
            XElement biasXml = new XElement("BiasList");
            foreach (var neuron in _nnNeuronLayer)
            {
                if (neuron.Value != 0)
                {
                    XElement neuronXML = new XElement("Bias");
                    neuronXML.Add(new XAttribute("ID", neuron.Key), new XAttribute("Value", _nnLayerNeuronsInfo[neuron.Value][neuron.Key].Bias));
                    if (_isDebugEnabled)
                    {
                        neuronXML.Add(new XAttribute("Velocity", _nnLayerNeuronsInfo[neuron.Value][neuron.Key].Velocity));
                    }
                    biasXml.Add(neuronXML);
                }
            }
            // For weight Value
            XElement connectionXML = new XElement("ConnectionList");
            foreach (var toNeuron in _nnNeuronConnection)
            {
                foreach (var connection in toNeuron.Value)
                {
                    XElement conn = new XElement("Conn");
                    conn.Add(new XAttribute("ToID", toNeuron.Key), new XAttribute("FromID", connection.Key), new XAttribute("Weight", connection.Value.Weight));
                    if (_isDebugEnabled)
                    {
                        conn.Add(new XAttribute("Velocity", connection.Value.Velocity));
                    }
                    connectionXML.Add(conn);
                }
            }
            if (_isDebugEnabled)
            {
                Logger.Instance.Info($"JobId:{_iJob.JobID}, Model ID:{ModelID}, Bias value: {biasXml.ToString()}");
                Logger.Instance.Info($"JobId:{_iJob.JobID}, Model ID:{ModelID}, connection weight value: {connectionXML.ToString()}");
            }
            DatabaseInstance.UpdateRecordUsingCommand("proc_NN_UpdateModel", new object[] { connectionXML.ToString(), biasXml.ToString(), ModelID });
        }

        /// <summary>
        /// Runs from the last time step to the first. For each step, it first computes output
        /// deltas from the sigmoid derivative against the target. It then walks the hidden layers
        /// down to layer 0. Each neuron's summed error comes from the connections it feeds,
        /// weighted with the momentum look-ahead. Clipping is applied after every layer.
        /// </summary>
        private void BackwardPropagation(int totalTimeSteps, int noOfLayers, XElement neuronXML, int itemAnswered, int itemID)
        {
            //Apply backward propagation using BPTT.
            for (int timeStep = totalTimeSteps; timeStep >= 1; timeStep--)
            {
                // Note:- Apply gradient clipping from back of the each neural network seqence then normal forward direction from first to last.
                // Note:- If return value is near by zero, it means case miss otherwise correctly identified.
                var layer = noOfLayers - 1;
                int ctr = 0;
                foreach (var outputNeuron in _nnLayerNeuronsInfo[layer].Keys.ToList())
                {
                    int answered;
                    if (ctr == 0) // For First Output Node
                    {
                        // The first output neuron's target is 1 when itemAnswered is 1. Every
                        // other output neuron takes the opposite target. For example, an output of
                        // 0.8 with target 1 gives (0.8 − 1) × 0.8 × 0.2 = −0.032.
                        answered = (itemAnswered == 1 ? 1 : 0);
                    }
                    else // For remaining spam output node
                    {
                        answered = (itemAnswered == 1 ? 0 : 1);
                    }
                    
                    var returnValue = _nnNeuronTimeStep[timeStep][outputNeuron].ForwardOutput;
                    // For sigmoid function f’(x) = f(x)[1-f(x)]
                    var backwardOutput = (returnValue - answered) * returnValue * (1 - returnValue);
                    _nnLayerNeuronsInfo[layer][outputNeuron].Input = null;
                    _nnLayerNeuronsInfo[layer][outputNeuron].Output = backwardOutput;
                    _nnNeuronTimeStep[timeStep][outputNeuron].BackwardOutput = backwardOutput;
                    ctr++;
                }
                // Apply Gradent clipping after each layer.
                ApplyGradientClipping(timeStep, layer, itemID);
                // Connections within the same layer receive no error at the last time step,
                // because no later step exists.
                double hiddenLayerInitialValues = 0.0;
                layer = noOfLayers - 2;
                while (layer >= 0)
                {
                    // All Inputs in the layer are computed before any Output in it is overwritten.
                    // A same-layer target therefore still holds its Output from the later time
                    // step, while targets in higher layers already hold this step's value.
                    Parallel.ForEach(_nnLayerNeuronsInfo[layer].Keys.ToList(), _paralleOptions, (fromNeuronID, parallelState) =>
                    {
                        double sigmaSum = 0.0;

                        // For each source neuron, this scans every target's connection list for a
                        // link back to it.
                        foreach (var neuronConnection in _nnNeuronConnection.Where(neuronConnection => neuronConnection.Value.Keys.Contains(fromNeuronID)))
                        {
                            if (timeStep == totalTimeSteps && layer == _nnNeuronLayer[neuronConnection.Key])
                            {
                                sigmaSum += hiddenLayerInitialValues;
                            }
                            else
                            {
                                // For momentum just add that component inside weight.
                                double weight = neuronConnection.Value[fromNeuronID].Weight + (MOMENTUMRATE * neuronConnection.Value[fromNeuronID].Velocity);
                                sigmaSum += _nnLayerNeuronsInfo[_nnNeuronLayer[neuronConnection.Key]][neuronConnection.Key].Output * weight;
                            }
                        }
                        _nnLayerNeuronsInfo[layer][fromNeuronID].Input = sigmaSum;
                    });
                    foreach (var noOfNeuronsInHiddenLayer in _nnLayerNeuronsInfo[layer].Keys.ToList())
                    {
                        // For sigmoid function f’(x) = f(x)[1-f(x)]
                        var returnValue = _nnNeuronTimeStep[timeStep][noOfNeuronsInHiddenLayer].ForwardOutput;
                        // Input is converted from a nullable value and then reset to null, so
                        // stale sums do not carry into the next time step.
                        var backwardOutput = _nnLayerNeuronsInfo[layer][noOfNeuronsInHiddenLayer].Input.ConvertToDouble() * returnValue * (1 - returnValue);
                        _nnLayerNeuronsInfo[layer][noOfNeuronsInHiddenLayer].Output = backwardOutput;
                        _nnNeuronTimeStep[timeStep][noOfNeuronsInHiddenLayer].BackwardOutput = backwardOutput;
                        _nnLayerNeuronsInfo[layer][noOfNeuronsInHiddenLayer].Input = null;
                    }
                    ApplyGradientClipping(timeStep, layer, itemID);
                    layer--;
                }
                if (_isDebugEnabled && neuronXML != null)
                {
                    // Per-step neuron values are added to the XML only in debug mode.
                    GenerateNeuronXml(neuronXML, _nnLayerNeuronsInfo, noOfLayers, timeStep);
                }
            }
        }

        /// <summary>
        /// Triggers when any output in the layer exceeds the threshold; only positive values are
        /// compared. It then rescales the whole layer so its vector length equals the threshold.
        /// For example, outputs [6, 8] with threshold 5 have length 10 and become [3, 4].
        /// </summary>
        private void ApplyGradientClipping(int timeStep, int layer, int itemID)
        {
            if (_nnLayerNeuronsInfo[layer].Values.Count(p => p.Output > _thresholdValue) > 0)
            {
                Logger.Instance.Info($"JobId:{_iJob.JobID}, Model ID:{ModelID} ItemID: {itemID} Layer: {layer} TimeStep: {timeStep}");
                var outputTotal = Math.Sqrt(_nnLayerNeuronsInfo[layer].Values.Sum(p => p.Output * p.Output));
                foreach (var neuron in _nnLayerNeuronsInfo[layer].Keys.ToList())
                {
                    var normalizedOutput = _thresholdValue * _nnLayerNeuronsInfo[layer][neuron].Output / outputTotal;
                    _nnLayerNeuronsInfo[layer][neuron].Output = normalizedOutput;
                    _nnNeuronTimeStep[timeStep][neuron].BackwardOutput = normalizedOutput;
                }
            }
        }

        /// <summary>
        /// For each connection, the gradient is the sum over time steps of the source's forward
        /// output times the target's backward output. The velocity becomes 0.9 × the old velocity −
        /// rate × gradient, and is added to the weight. For example, velocity 0.1, rate 0.01 and
        /// gradient 2 give 0.09 − 0.02 = 0.07.
        /// </summary>
        private void UpdateNeuronsConnectionWeightAndVelocity(int timeSteps)
        {
            Parallel.ForEach(_nnNeuronConnection.Keys.ToList(), _paralleOptions, (toNeuronID, parallelState) =>
            {
                Parallel.ForEach(_nnNeuronConnection[toNeuronID].Keys.ToList(), _paralleOptions, (fromNeuronID, parallelStateInner) =>
                {
                    double sigma = 0.0;
                    for (int i = 1; i <= timeSteps; i++)
                    {
                        // Every connected neuron must have an entry at every time step.
                        sigma += _nnNeuronTimeStep[i][fromNeuronID].ForwardOutput * _nnNeuronTimeStep[i][toNeuronID].BackwardOutput;
                    }
                    _nnNeuronConnection[toNeuronID][fromNeuronID].Velocity = (MOMENTUMRATE * _nnNeuronConnection[toNeuronID][fromNeuronID].Velocity) - (_trainingRate * sigma);
                    _nnNeuronConnection[toNeuronID][fromNeuronID].Weight = _nnNeuronConnection[toNeuronID][fromNeuronID].Weight + _nnNeuronConnection[toNeuronID][fromNeuronID].Velocity;
                });
            });
        }

        /// <summary>
        /// Scales every connection weight by the kept fraction, 1 − 1 / denominator, which equals 1
        /// − percentage / 100. For example, 20% dropout multiplies weights by 0.8. This is a no-op
        /// when dropout is disabled.
        /// </summary>
        private void UpdateConnectionWeightUsingDropOut()
        {
            if (_denominatorValue != 0)
            {
                Parallel.ForEach(_nnNeuronConnection.Keys.ToList(), _paralleOptions, (toNeuronID, parallelState) =>
                {
                    Parallel.ForEach(_nnNeuronConnection[toNeuronID].Keys.ToList(), _paralleOptions, (fromNeuronID, parallelStateInner) =>
                    {
                        _nnNeuronConnection[toNeuronID][fromNeuronID].Weight = _nnNeuronConnection[toNeuronID][fromNeuronID].Weight * (1 - 1 / _denominatorValue);
                    });
                });
            }
        }

        /// <summary>
        /// Same momentum update as the weights, using the sum of the neuron's backward outputs over
        /// all time steps as the gradient. Layer 0 neurons are skipped.
        /// </summary>
        private void UpdateNeuronsBiasAndVelocity(int timesteps)
        {
            foreach (var neuron in _nnNeuronLayer)
            {
                if (neuron.Value != 0)
                {
                    double sigma = 0.0;
                    for (int i = 1; i <= timesteps; i++)
                    {
                        sigma += _nnNeuronTimeStep[i][neuron.Key].BackwardOutput;
                    }
                    _nnLayerNeuronsInfo[neuron.Value][neuron.Key].Velocity = (MOMENTUMRATE * _nnLayerNeuronsInfo[neuron.Value][neuron.Key].Velocity) - (_trainingRate * sigma);
                    _nnLayerNeuronsInfo[neuron.Value][neuron.Key].Bias = _nnLayerNeuronsInfo[neuron.Value][neuron.Key].Bias + (_nnLayerNeuronsInfo[neuron.Value][neuron.Key].Velocity);
                }
            }
        }
        /// <summary>
        /// Scores the test set with the saved model. It restores the batch count and item cursor
        /// from the bookmark, reloads the model into new maps, and fetches the remaining test
        /// contents in one call. Each item's forward pass result is added as a row, rows are saved
        /// every _batchSize items and on cancellation, and the threshold is then calculated.
        /// </summary>
        private void TestNNModel()
        {
            if (_nnTrainingBookmark.TrainingStage >= ModelTrainingStage.TestingCompleted)
            {
                Logger.Instance.Info($"JobId:{_iJob.JobID}, Model ID:{ModelID}, NN Complete Training - Test Model is already completed.");
            }
            else
            {
                int batchCount = _nnTrainingBookmark.TestingBatchCount.ConvertToInt32();
                int testedItemId = _nnTrainingBookmark.TestedItemId.ConvertToInt32();
                Logger.Instance.Info($"JobId:{_iJob.JobID}, Model ID:{ModelID}, NN Complete Training - Testing is {(testedItemId == 0 ? "started" : "resumed")}.");
                // New maps are needed because DisposeObjects set the training maps to null.
                // Reloading also picks up the weights saved after dropout scaling.
                _nnLayerNeuronsInfo = new ConcurrentDictionary<int, ConcurrentDictionary<int, NeuronInfo>>();
                _nnNeuronConnection = new Dictionary<int, Dictionary<int, NeuronConnectionInfo>>();
                _nnNeuronLayer = new Dictionary<int, int>();
                RetriveNNModel();
                var testSetDataTable = GenerateTestSetDataTable();
                int iteration = 0;
                var noOfLayers = _nnLayerNeuronsInfo.Count;
                // A nonzero testedItemId means a resume, and only items after the cursor are
                // fetched.
                TestingSetContents = GetAnalyzedTestingContents(testedItemId);
                if (_nnTrainingBookmark.TrainingStage < ModelTrainingStage.TestingInprogress)
                {
                    SaveBookmarkState(ModelTrainingStage.TestingInprogress);
                }
                foreach (var corpus in TestingSetContents)
                {
                    iteration++;
                    var temptxt = ApplyPreProcessingReplacements(corpus.ItemText);
                    temptxt = StripSpecialChars(temptxt);
                    string[] actualWordArray = temptxt.ToLowerInvariant().Split(new[] { " " }, StringSplitOptions.RemoveEmptyEntries);
                    actualWordArray = ReplaceWordWithUnknownWord(actualWordArray);
                    actualWordArray = AddEmptyPlaceHolder(_numberOfInputNeurons, actualWordArray);
                    int totalTimeSteps = GetNNTimeSteps(actualWordArray.Length, _numberOfInputNeurons);
                    List<string[]> actualWordBatch = GetNNWordsBatch(actualWordArray, _numberOfInputNeurons);
                    Dictionary<string, List<double>> wordToVec = GetWord2Vec(actualWordArray);
                    // Testing passes 0 in place of the momentum rate and null for the XML and
                    // dropout maps.
                    ForwardPropagation(_nnLayerNeuronsInfo, _nnNeuronConnection, _nnNeuronLayer, _nnNeuronTimeStep, totalTimeSteps, actualWordBatch, wordToVec, noOfLayers, 0, null, null);
                    // Note:- If return value is near by zero, it means case miss otherwise correctly identified.
                    var modelResult = CalculateModelResultForNN(_nnLayerNeuronsInfo, _nnNeuronTimeStep, noOfLayers, totalTimeSteps);
                    corpus.ModelResult = modelResult.Item1;
                    corpus.ModelResult2 = modelResult.Item2;
                    GenerateTestDataRow(testSetDataTable, corpus.TestedItemID, corpus.ModelResult, corpus.ModelResult2);
                    if (iteration >= _batchSize)
                    {
                        SaveTestResult(testSetDataTable, ref batchCount, corpus.TestedItemID);
                        iteration = 0;
                    }
                    try //cancellation check
                    {
                        _exitStrategy.ThrowOnAbortOrSuspend();
                    }
                    catch (AbortSuspendException)
                    {
                        // The result rows and cursor are saved before the cancellation is
                        // rethrown, so a resume continues after this item.
                        SaveTestResult(testSetDataTable, ref batchCount, corpus.TestedItemID);
                        throw;
                    }
                }
                if (iteration > 0)
                {
                    // Saves the last partial batch, using the last item's id as the cursor.
                    SaveTestResult(testSetDataTable, ref batchCount, TestingSetContents.Last().TestedItemID);
                }
                testSetDataTable.Dispose();
                // The threshold is calculated only after all test results have been written.
                CalculateNNThreshold();
                TestingSetContents.Clear();
                SaveBookmarkState(ModelTrainingStage.TestingCompleted);
                Logger.Instance.Info($"JobId:{_iJob.JobID}, Model ID:{ModelID}, NN Complete Training - Testing is done.");
            }
        }
        /// <summary>
        /// Increments the caller's batch count through ref, writes the table, and records the count
        /// and cursor in the bookmark without changing the stage.
        /// </summary>
        private void SaveTestResult(DataTable dtTestset, ref int batchCount, int testedItemId)
        {
            batchCount++;
            UpdateTestingSetDataTable(dtTestset);
            _nnTrainingBookmark.TestingBatchCount = batchCount;
            _nnTrainingBookmark.TestedItemId = testedItemId;
            SaveBookmarkState(_nnTrainingBookmark.TrainingStage);
            Logger.Instance.Info($"JobId:{_iJob.JobID}, Model ID:{ModelID}, NN Complete Training - Save Test Result is done for batch {batchCount}.");
            ServerActivity.UpdateRemarks("JobId:{0}, Model ID:{1}, NN Complete Training - Save Test Result is done for batch {2}.", new object[] { _iJob.JobID, ModelID, batchCount });
        }
        #endregion Private Methods
    }
}
