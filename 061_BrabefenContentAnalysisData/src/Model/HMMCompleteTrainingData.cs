/*
 * Trains and tests a hidden Markov model for one classification model, keeping its parameters both
 * in database tables and in the dictionaries below. TrainModel clears old data, trains a
 * prerequisite FA model when one is reported, splits the corpus, then runs TrainHMMModel and
 * TestHMMModel in that order. Training seeds states, adds smoothed values for unseen words,
 * randomizes and normalizes everything, then re-estimates the parameters sentence by sentence with
 * forward-backward passes. The alpha, beta, gamma and ksi dictionaries are per-sentence scratch
 * state shared by the calculation methods. Testing reloads the saved model and scores each testing
 * item with a forward pass.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using Brabefen.ContentAnalysis.Common.Entities;
using Brabefen.ContentAnalysis.Common.Enumerations;
using Brabefen.ContentAnalysis.Data;
using Brabefen.ContentAnalysis.Common.Interfaces;
using Brabefen.ContentAnalysis.Utility;

namespace Brabefen.ContentAnalysis.Data.Model
{
    public class HMMCompleteTrainingData : TrainingModelBase
    {
        #region :: Private Variable ::

        /// <summary>
        /// Multiplier on the processor count for the parallel loops, read once from the
        /// MaxParallelThreads setting; for example 8 processors and a setting of 2 allow up to 16
        /// concurrent iterations.
        /// </summary>
        private static int defaultParallelThreads = SettingHelper.GetSettingValue("MaxParallelThreads").ConvertToInt32();
        /// <summary>
        /// ID of the item currently being trained on, kept so that gamma and zero-sum errors can
        /// name the item.
        /// </summary>
        private int _corpusItemId;

        /// <summary>
        /// Maps each state's key, written to the database as the state ID, to its value, which is
        /// the index used in every probability table and matrix below.
        /// </summary>
        private readonly Dictionary<int, int> _hmmStates = new Dictionary<int, int>();

        /// <summary>
        /// Start probability per state index; replaced by the randomize and normalize helpers, then
        /// overwritten from the first gamma row after each sentence.
        /// </summary>
        private Dictionary<int, double> _hmmStateInitialProbabilities = new Dictionary<int, double>();

        /// <summary>
        /// Transition probabilities indexed [from state][to state]; each row is normalized against
        /// its own sum before training starts.
        /// </summary>
        private readonly Dictionary<int, Dictionary<int, double>> _hmmStateTransitions =
            new Dictionary<int, Dictionary<int, double>>();

        /// <summary>
        /// Emission probability of each word for each state index; every sentence is passed through
        /// CheckWordInSymbolDistributions before its words are used as keys here.
        /// </summary>
        private Dictionary<string, Dictionary<int, double>> _hmmStateSymbolDistributions =
            new Dictionary<string, Dictionary<int, double>>();

        /// <summary>
        /// Forward values per word position, rows 1 to N for an N-word sentence, filled by
        /// CalculateAlphaValue together with the normalized copy on the next line.
        /// </summary>
        private readonly Dictionary<int, Dictionary<int, double>> _hmmAlpha = new Dictionary<int, Dictionary<int, double>>();
        private readonly Dictionary<int, Dictionary<int, double>> _hmmAlphaNormalization = new Dictionary<int, Dictionary<int, double>>();
        /// <summary>
        /// Sum of the raw alpha values over all states for each row, used as the scaling divisor
        /// for the beta row with the same number.
        /// </summary>
        private readonly Dictionary<int, double> _hmmAlphaSum = new Dictionary<int, double>();

        /// <summary>
        /// Backward values per row; the divided copy holds the same values over that row's alpha
        /// sum and feeds the previous beta row, gamma and ksi.
        /// </summary>
        private readonly Dictionary<int, Dictionary<int, double>> _hmmBeta = new Dictionary<int, Dictionary<int, double>>();
        private readonly Dictionary<int, Dictionary<int, double>> _hmmBetaDivided = new Dictionary<int, Dictionary<int, double>>();

        /// <summary>
        /// Posterior state probability per row and state; each row is checked to sum to one.
        /// </summary>
        private readonly Dictionary<int, Dictionary<int, double>> _hmmGamma = new Dictionary<int, Dictionary<int, double>>();

        /// <summary>
        /// Transition posteriors indexed [position t][from][to] for t from 1 to N-1; _hmmKsiSum
        /// holds their totals over t.
        /// </summary>
        private readonly Dictionary<int, Dictionary<int, Dictionary<int, double>>> _hmmKsi =
            new Dictionary<int, Dictionary<int, Dictionary<int, double>>>();
        private readonly Dictionary<int, Dictionary<int, double>> _hmmKsiSum = new Dictionary<int, Dictionary<int, double>>();

        /// <summary>
        /// Number of trained items between model saves, replaced by the HMMTrainingBatchSize
        /// setting when present; TestHMMModel also uses it as its flush size.
        /// </summary>
        private int _batchSize = 500;
        /// <summary>
        /// Number of symbols written per database call, replaced by the SymbolDistributionBatchSize
        /// setting when present.
        /// </summary>
        private int _symbolDistributionBatchSize = 10000;

        /// <summary>
        /// Caps the preprocessing and word-count loops at the processor count times the configured
        /// multiplier.
        /// </summary>
        private readonly ParallelOptions _paralleOptions = new ParallelOptions()
        {
            MaxDegreeOfParallelism = Environment.ProcessorCount * defaultParallelThreads
        };

        /// <summary>
        /// Page size for reading training contents; 100000 when the TrainingSetBatchSize setting is
        /// empty.
        /// </summary>
        private readonly int _trainingSetBatchSize = string.IsNullOrEmpty(SettingHelper.GetSettingValue("TrainingSetBatchSize"))
                                                     ? 100000
                                                     : SettingHelper.GetSettingValue("TrainingSetBatchSize").ConvertToInt32();

        /// <summary>
        /// Occurrence count passed to the initial-state procedure and also used as the minimum
        /// count for an unseen word to get its own smoothed probability.
        /// </summary>
        private readonly int _totalOccurrence = 10;

        #endregion :: Private Variable ::

        #region :: Public/Common Method ::

        /// <summary>
        /// Initiates an instance of HMMCompleteTrainingData.
        /// </summary>
        /// <param name="modelId">Model ID.</param>
        /// <param name="modelName">Model Name.</param>
        /// <param name="serverActivity">Server Activity instance.</param>
        public HMMCompleteTrainingData(int modelId, ModelTypes modelName, IServerActivity serverActivity)
        {
            // Only records identity and the activity sink; no database work happens until
            // ClearModel or TrainModel runs.
            ModelID = modelId;
            ModelName = modelName;
            ServerActivity = serverActivity;
        }

        /// <summary>
        /// Clears any existing Hidden Markov Model regression training data.
        /// This is now a stored procedure wrapper.
        /// </summary>
        public override void ClearModel()
        {
            // Opens a new connection and deletes this model's HMM data and the temporary HMM data
            // through two procedures.
            DatabaseInstance = new DBConnection();
            DatabaseInstance.DeleteRecordUsingCommand("proc_HMM_CleanModelData", ModelID);
            DatabaseInstance.DeleteRecordUsingCommand("proc_HMM_ClearTempData");
        }

        /// <summary>
        /// Trains a Hidden Markov Model type regression model for the specified classification model ID.
        /// </summary>
        /// <returns>True if successful; False otherwise.</returns> 
        public override bool TrainModel()
        {
           
            // Clearing runs first so that every later step starts from emptied model tables.
            ClearModel();
            Logger.Instance.Info("Model ID:" + ModelID + ", HMM Complete Training - Model clean up is done.");
            Logger.Instance.Info("Model ID:" + ModelID + ", HMM Complete Training - Training is Started.");

            //Ensure Fundamental analysis work
            EnsureFAModelTraining();

            Logger.Instance.Info("Model ID:" + ModelID + ", HMM Complete Training - Check FA is done.");
            //Get Regex data
            GetRegexForPreProcessing();
            //Splits the semi-processed content into training and testing
            SplitAnalyzedContents();
            Logger.Instance.Info("Model ID:" + ModelID + ", HMM Complete Training - Split Corpus Items is done.");
            // Training must finish before testing, because TestHMMModel reloads the parameters
            // that training saved to the database.
            TrainHMMModel();

            Logger.Instance.Info("Model ID:" + ModelID + ", HMM Complete Training - Training is Done.");

            Logger.Instance.Info("Model ID:" + ModelID + ", HMM Complete Training - Testing is started.");
            TestHMMModel();
            Logger.Instance.Info("Model ID:" + ModelID + ", HMM Complete Training - Testing is Done.");
            // Always true; a failure such as having no positive training item surfaces as an
            // exception instead.
            return true;
        }

        /// <summary>
        /// Ensures that the FA model training is in place, or else triggers it.
        /// </summary>
        private void EnsureFAModelTraining()
        {
            DatabaseInstance = new DBConnection();
            // A nonzero result is taken as the ID of an FA model, which is trained to completion
            // before HMM training continues; 0 skips this step.
            var modelId = DatabaseInstance.GetValue("proc_HMM_CheckFA", ModelID, 1).ConvertToInt32();
            if (modelId != 0)
            {
                var obj = new FACompleteTrainingData(modelId, ModelTypes.FA, ServerActivity);
                obj.TrainModel();
            }
        }

        #endregion :: Public/Common Method ::

        #region :: Private Method ::

        /// <summary>
        /// Train HMM model.
        /// </summary>
        private void TrainHMMModel()
        {
            // Seeds the states in the database; must run before RetriveHMMModel, which reads them
            // back into the dictionaries.
            InstantiateHMM();
            Logger.Instance.Info("Model ID:" + ModelID + ", HMM Complete Training -Generate initial tables in DB.");
            RetriveHMMModel();
            Logger.Instance.Info("Model ID:" + ModelID + ", HMM Complete Training - Model Retrival is done from database.");
            // Unseen words are added to the emission table before NormalizedHMMModel, so they are
            // randomized and normalized together with the known symbols.
            GetUnknownSymbols();
            Logger.Instance.Info("Model ID:" + ModelID + ", HMM Complete Training - Unknown Symbol distribution is done.");
            NormalizedHMMModel();
            Logger.Instance.Info("Model ID:" + ModelID + ", HMM Complete Training - Model Normalization is done.");
            // The first save also writes the initial parameters to the log.
            SaveHmmModel(true);
            Logger.Instance.Info("Model ID:" + ModelID + ", HMM Complete Training - Save initital tables in DB is done.");
            // Paging cursor: each page starts after the TrainedItemID of the last item of the
            // previous page.
            var corpusId = 0;
            // Counts items trained since the last save; the end-of-page flush resets it, so a save
            // never spans two pages.
            var totalBatch = 0;
            // IsDebug decides whether alpha, beta, gamma and ksi values are written to the
            // database at each save.
            var isLog = SettingHelper.GetSettingValue("IsDebug").ConvertToBoolean();
            _batchSize = string.IsNullOrEmpty(SettingHelper.GetSettingValue("HMMTrainingBatchSize")) ? _batchSize : SettingHelper.GetSettingValue("HMMTrainingBatchSize").ConvertToInt32();

            var iterationCount = 0;
            Logger.Instance.Info("Model ID:" + ModelID + ", HMM Complete Training - Training is started on Training Set.");
            DatabaseInstance = new DBConnection();
            var isTrainingItemFound = false;
            int batchCount = 0;
            while (true)
            {
                // Reads the next page of analyzed training items after the cursor.
                TrainingSetContents = GetAnalyzedTrainingContents(_trainingSetBatchSize, corpusId);

                #region Remove Special Characters from corpus item.

                // Each item is preprocessed and lowercased in parallel; each iteration writes only
                // its own item, and an empty page makes this loop do nothing before the exit
                // below.
                Parallel.For(0, TrainingSetContents.Count, _paralleOptions, (counter, parallelState) =>
                {
                    var trainingContent = TrainingSetContents[counter].ItemText;
                    var trainingItem = ApplyPreProcessingReplacements(trainingContent);
                    trainingItem = StripSpecialChars(trainingItem).ToLowerInvariant();
                    TrainingSetContents[counter].ItemText = trainingItem;
                });

                #endregion Remove Special Characters from corpus item

                // An empty page ends training.
                if (TrainingSetContents.Count <= 0)
                    break;

                // The cursor is taken before filtering, so items with other answers are still
                // skipped on the next read.
                corpusId = TrainingSetContents[TrainingSetContents.Count - 1].TrainedItemID;
                // Only items whose answer is 1 are trained on.
                TrainingSetContents = TrainingSetContents.Where(p => p.ItemAnswer.Equals(1)).ToList();
                // Remembers whether any page had a positive item; the check after the loop throws
                // if none did.
                if (!isTrainingItemFound)
                    isTrainingItemFound = TrainingSetContents.Count > 0;

                foreach (var trainingItem in TrainingSetContents)
                {
                    try
                    {
                        _corpusItemId = trainingItem.ItemID;
                        totalBatch++;
                        // The scratch matrices are filled with Add, which throws on a repeated
                        // key, so they must be emptied before every sentence.
                        ClearAllMatrix();
                        // Words are split on single spaces; an empty sentence is skipped without
                        // touching the model, although it already counted toward the save batch.
                        var sentence = trainingItem.ItemText.Split(new[] { " " }, StringSplitOptions.RemoveEmptyEntries);

                        if (sentence.Length == 0)
                            continue;

                        sentence = CheckWordInSymbolDistributions(sentence, _hmmStateSymbolDistributions);

                        // The steps below must run in this order: the forward pass fills alpha,
                        // its row sums scale beta, gamma and ksi combine the scaled forward and
                        // backward values, and UpdateHmmModel re-estimates the parameters from
                        // them.
                        CreateAlphaBetaGammaMatrix(sentence);

                        CalculateAlphaValue(sentence, _hmmAlpha, _hmmAlphaNormalization, _hmmStates,
                            _hmmStateInitialProbabilities, _hmmStateTransitions, _hmmStateSymbolDistributions);
                        CalculateAlphaSum(sentence);
                        // Beta receives the sentence reversed; CalculateBetaValue maps its
                        // positions back to the original order.
                        CalculateBetaValue(Enumerable.Reverse(sentence).ToArray());
                        CalculateGammaValue(sentence);
                        GenerateKsiMatrix(sentence.Length);
                        CalculateKsiValue(sentence);
                        // The shared parameters are replaced after every sentence, so the next
                        // sentence starts from this sentence's estimates.
                        UpdateHmmModel(sentence);

                        // With the default of 500, the 500th trained item since the last save
                        // triggers a save and resets the count.
                        if (totalBatch >= _batchSize)
                        {
                            batchCount++;
                            // Debug values are stored only for the item that triggered the save.
                            SaveAplhaBetaGammaKSIValues(isLog, trainingItem.ItemID, sentence);
                            SaveHmmModel();
                            totalBatch = 0;
                            Logger.Instance.Info("Model ID:" + ModelID + ", HMM Complete Training - Save Model is done for batch " + batchCount + ".");
                            ServerActivity.UpdateRemarks("Model ID:{0}, HMM Complete Training - Save Model is done for batch {1}.", ModelID, batchCount);
                        }
                    }
                    catch (DivideByZeroException ex)
                    {
                        // UpdateHmmModel throws this for a zero gamma sum, for example on a
                        // one-word sentence; it is logged and training moves on to the next item.
                        Logger.Instance.Error(ex);
                    }
                    catch (Exception ex)
                    {
                        // Any other error is wrapped with the model and item IDs and logged, so
                        // one failing item does not stop training.
                        var finalEx = new Exception("Model ID:" + ModelID + " and ItemID: " + trainingItem.ItemID + Environment.NewLine + ex.Message, ex);
                        Logger.Instance.Error(finalEx);
                    }
                }

                iterationCount++;

                Logger.Instance.Info("ModelID:" + ModelID + ", HMM Complete Training Batch :" + iterationCount
                                       + " is completed for processing. Number of records processed for positive count:"
                                       + TrainingSetContents.Count);

                // totalBatch above 0 means this page had positive items, so the list is not empty
                // and its last item exists.
                if (totalBatch > 0)
                {
                    SaveHmmModel();
                    totalBatch = 0;

                    // Debug values are written for the page's last item; its words are split again
                    // here, and the matrices hold whatever the last processed item left in them.
                    var lastTrainingItem = TrainingSetContents[TrainingSetContents.Count - 1];
                    var sentence = lastTrainingItem.ItemText.Split(new[] { " " }, StringSplitOptions.RemoveEmptyEntries);
                    if (sentence.Length != 0)
                    {
                        sentence = CheckWordInSymbolDistributions(sentence, _hmmStateSymbolDistributions);
                        SaveAplhaBetaGammaKSIValues(isLog, lastTrainingItem.ItemID, sentence);
                    }
                    Logger.Instance.Info("Model ID:" + ModelID + ", HMM Complete Training - Save Model is done.");
                }
                Logger.Instance.Info("Model ID:" + ModelID + ", HMM Complete Training - Training is done on Training Set.");

                //Clearing the training set for memory.
                TrainingSetContents.Clear();
                TrainingSetContents = null;
            }

            // Training with no positive item on any page is treated as failure.
            if (!isTrainingItemFound)
                throw new Exception(
                    "Model ID:" + ModelID + ", HMM Complete Training is failed as there is no corpus item found with ‘Yes’ answer.");
        }

        /// <summary>
        /// Instantiate an alpha, beta, and gamma matrix.
        /// </summary>
        /// <param name="words"> Array of words.</param>
        private void CreateAlphaBetaGammaMatrix(string[] words)
        {
            // Adds rows 1..N for alpha, its normalized copy, gamma and the alpha sum in ascending
            // order, and beta rows in descending order from N, each with a zero for every state
            // index; for N = 3 beta rows are added as 3, 2, 1.
            Dictionary<int, double> alphaCol, alphaNormalizationCol, betaCol, betaDividedCol, gammaCol;
            var betaRow = words.Length;
            for (var alphaRow = 1; alphaRow <= words.Length; alphaRow++)
            {
                _hmmAlpha.Add(alphaRow, new Dictionary<int, double>());
                _hmmAlphaNormalization.Add(alphaRow, new Dictionary<int, double>());
                _hmmAlphaSum.Add(alphaRow, 0);

                _hmmBeta.Add(betaRow, new Dictionary<int, double>());
                _hmmBetaDivided.Add(betaRow, new Dictionary<int, double>());
                _hmmGamma.Add(alphaRow, new Dictionary<int, double>());
                alphaCol = _hmmAlpha[alphaRow];
                alphaNormalizationCol = _hmmAlphaNormalization[alphaRow];
                betaCol = _hmmBeta[betaRow];
                betaDividedCol = _hmmBetaDivided[betaRow];
                gammaCol = _hmmGamma[alphaRow];

                foreach (var hmmState in _hmmStates)
                {
                    alphaCol.Add(hmmState.Value, 0);
                    alphaNormalizationCol.Add(hmmState.Value, 0);
                    betaCol.Add(hmmState.Value, 0);
                    betaDividedCol.Add(hmmState.Value, 0);
                    gammaCol.Add(hmmState.Value, 0);
                }
                betaRow--;
            }
        }

        /// <summary>
        /// Clear all matrix.
        /// </summary>
        private void ClearAllMatrix()
        {
            // Empties every per-sentence matrix but leaves the model parameters untouched.
            _hmmAlpha.Clear();
            _hmmAlphaNormalization.Clear();
            _hmmAlphaSum.Clear();
            _hmmBeta.Clear();
            _hmmBetaDivided.Clear();
            _hmmGamma.Clear();
            _hmmKsi.Clear();
            _hmmKsiSum.Clear();
        }

        /// <summary>
        /// Calculate alpha sum.
        /// </summary>
        /// <param name="words">Array of words.</param>
        private void CalculateAlphaSum(string[] words)
        {
            for (var row = 1; row <= words.Length; row++)
            {
                // Sum of raw alpha over all states for this row, later used to divide beta of the
                // same row.
                _hmmAlphaSum[row] = _hmmAlpha[row].Sum(p => p.Value);
            }
        }

        /// <summary>
        /// Calculate beta value.
        /// </summary>
        /// <param name="words">Array of words.</param>
        private void CalculateBetaValue(string[] words)
        {
            // The words arrive reversed, so at row r the counter equals N - r and words[wordRow -
            // 1] is the original word at position r + 1; for N = 3, row 2 reads reversed index 0,
            // the third word, and row 1 reads reversed index 1, the second word.
            var wordRow = 0;
            for (var row = words.Length; row >= 1; row--)
            {
                foreach (var fromState in _hmmStates)
                {
                    // The last row starts at 1 for every state.
                    if (row == words.Length)
                        _hmmBeta[row][fromState.Value] = 1;
                    else
                    {
                        var nextRow = _hmmBetaDivided[row + 1];
                        double value = 0;
                        foreach (var toState in _hmmStates)
                        {
                            // Sums over next states the scaled beta of the next row times the
                            // transition times the emission of the next word.
                            value += nextRow[toState.Value] *
                                     _hmmStateTransitions[fromState.Value][toState.Value] *
                                     _hmmStateSymbolDistributions[words[wordRow - 1]][toState.Value];
                        }
                        _hmmBeta[row][fromState.Value] = value;
                    }
                }

                foreach (var hmmState in _hmmStates)
                {
                    // Each row is divided by that row's alpha sum to keep values in range; gamma
                    // multiplies the same divisor back in.
                    _hmmBetaDivided[row][hmmState.Value] = _hmmBeta[row][hmmState.Value] / _hmmAlphaSum[row];
                }
                wordRow++;
            }
        }

        /// <summary>
        /// Calculate gamma value.
        /// </summary>
        /// <param name="words">Array of words.</param>
        private void CalculateGammaValue(string[] words)
        {
            for (var row = 1; row <= words.Length; row++)
            {
                double gammaSum = 0;
                foreach (var hmmState in _hmmStates)
                {
                    // Since beta was divided by this alpha sum, the product equals the normalized
                    // alpha times the raw beta.
                    _hmmGamma[row][hmmState.Value] = _hmmAlphaNormalization[row][hmmState.Value] * _hmmBetaDivided[row][hmmState.Value] *
                                                     _hmmAlphaSum[row];
                    gammaSum += _hmmGamma[row][hmmState.Value];
                }
                // A row sum outside roughly 1 ± 1e-13 is only logged; training continues with the
                // values as they are.
                if (gammaSum < 0.99999999999990 || gammaSum > 1.00000000000001)
                {
                    var exception =
                        new Exception(string.Format("Model ID:{0}, Sum of Gamma ({1}) is not normalized for Corpus Item ID = {2}",
                            ModelID, gammaSum, _corpusItemId));
                    Logger.Instance.Error(exception);
                }
            }
        }

        /// <summary>
        /// Generate Ksi matrix
        /// </summary>
        /// <param name="numberOfWords">Total number of words.</param>
        private void GenerateKsiMatrix(int numberOfWords)
        {
            // Ksi has N - 1 positions, one per pair of neighbouring words, so a one-word sentence
            // gets no ksi entries and no ksi sum table.
            for (var ksiCol = 1; ksiCol < numberOfWords; ksiCol++)
            {
                _hmmKsi.Add(ksiCol, new Dictionary<int, Dictionary<int, double>>());
                foreach (var frmState in _hmmStates)
                {
                    _hmmKsi[ksiCol][frmState.Value] = new Dictionary<int, double>();
                    // The sum table is created once, on the first position, and shared by all
                    // positions.
                    if (ksiCol == 1)
                        _hmmKsiSum.Add(frmState.Value, new Dictionary<int, double>());

                    foreach (var toState in _hmmStates)
                    {
                        _hmmKsi[ksiCol][frmState.Value][toState.Value] = 0;
                        if (ksiCol == 1)
                            _hmmKsiSum[frmState.Value][toState.Value] = 0;
                    }
                }
            }
        }

        /// <summary>
        /// Calculate Ksi value.
        /// </summary>
        /// <param name="words">Array of words</param>
        private void CalculateKsiValue(string[] words)
        {
            // For position t, ksi is the normalized alpha of state i at t times the i-to-j
            // transition times the scaled beta of j at t + 1 times the emission of the word at t +
            // 1, which is words[t] in the zero-based array.
            foreach (var colValue in _hmmKsi)
            {
                var rowValue = colValue.Value;
                foreach (var frmState in _hmmStates)
                {
                    foreach (var toState in _hmmStates)
                    {
                        var ksiValue = _hmmAlphaNormalization[colValue.Key][frmState.Value] *
                                       _hmmStateTransitions[frmState.Value][toState.Value] *
                                       _hmmBetaDivided[colValue.Key + 1][toState.Value] *
                                       _hmmStateSymbolDistributions[words[colValue.Key]][toState.Value];
                        rowValue[frmState.Value][toState.Value] = ksiValue;
                        // The total over positions becomes the numerator of the transition update.
                        _hmmKsiSum[frmState.Value][toState.Value] += ksiValue;
                    }
                }
            }
        }

        /// <summary>
        /// Update HMM model.
        /// </summary>
        /// <param name="words">Array of words.</param>
        private void UpdateHmmModel(string[] words)
        {
            foreach (var fromState in _hmmStates)
            {
                // The start probability becomes the gamma of the first word.
                _hmmStateInitialProbabilities[fromState.Value] = _hmmGamma[1][fromState.Value];
                // Collects this state's gamma over all rows; with rows added in order 1..N,
                // removing the last entry leaves positions 1..N-1, the expected number of
                // transitions out of the state.
                var gammaSumState =
                    _hmmGamma.SelectMany(p => p.Value).Where(q => q.Key.Equals(fromState.Value)).ToList();
                gammaSumState.RemoveAt(gammaSumState.Count - 1);
                var gammaSumStateValue = gammaSumState.Sum(p => p.Value);
                // A one-word sentence leaves the list empty and the sum 0, so this exception is
                // thrown and caught by the training loop.
                if (gammaSumStateValue == 0)
                    throw new DivideByZeroException("Model ID:" + ModelID +
                                                    ", Sum of Gamma normalization for state wise is zero for Corpus Item ID = " +
                                                    _corpusItemId.ConvertToString());
                foreach (var toState in _hmmStates)
                {
                    var ksiSumValue = _hmmKsiSum[fromState.Value][toState.Value];
                    // New transition equals expected i-to-j transitions divided by expected visits
                    // to i before the last word.
                    _hmmStateTransitions[fromState.Value][toState.Value] = ksiSumValue / gammaSumStateValue;
                }
            }

            // Adds gamma per distinct word and state, so a repeated word collects the gamma of
            // every position it occupies.
            var symbolList = new Dictionary<string, Dictionary<int, double>>();
            for (var gammaColKey = 1; gammaColKey <= words.Length; gammaColKey++)
            {
                var symbol = words[gammaColKey - 1];
                if (!symbolList.ContainsKey(symbol))
                    symbolList.Add(symbol, new Dictionary<int, double>());

                foreach (var toState in _hmmStates)
                {
                    if (!symbolList[symbol].ContainsKey(toState.Value))
                        symbolList[symbol].Add(toState.Value, 0);
                    symbolList[symbol][toState.Value] += _hmmGamma[gammaColKey][toState.Value];
                }
            }

            foreach (var fromState in _hmmStates)
            {
                // Divides by this state's gamma total over all positions; for a sentence 'a b a'
                // with gamma 0.2, 0.5 and 0.3 in one state, 'a' gets 0.5 / 1.0 = 0.5 and 'b' gets
                // 0.5.
                var symbolRowSum =
                    symbolList.SelectMany(p => p.Value).Where(q => q.Key.Equals(fromState.Value)).Select(r => r.Value).Sum();
                foreach (var symbolWord in symbolList)
                {
                    // Only words of this sentence are overwritten; other symbols keep their
                    // earlier values before ApplySymbolsNormalization is applied for the state.
                    _hmmStateSymbolDistributions[symbolWord.Key][fromState.Value] = symbolWord.Value[fromState.Value] / symbolRowSum;
                }
                _hmmStateSymbolDistributions = ApplySymbolsNormalization(_hmmStateSymbolDistributions, fromState.Value);
            }
        }

        /// <summary>
        /// Retrieve HMM Model from dataset or datatable
        /// </summary>
        private void RetriveHMMModel()
        {
            // The loader receives these same dictionary instances, so they are emptied first.
            CleanInitialData();
            RetriveHmmModel(ModelID, _hmmStates, _hmmStateInitialProbabilities, _hmmStateTransitions, _hmmStateSymbolDistributions);
        }

        /// <summary>
        /// Clean initial data.
        /// </summary>
        private void CleanInitialData()
        {
            _hmmStates.Clear();
            _hmmStateInitialProbabilities.Clear();
            _hmmStateTransitions.Clear();
            _hmmStateSymbolDistributions.Clear();
        }

        /// <summary>
        /// Save HMM model information.
        /// </summary>
        /// <param name="isFirst">True if it's first HMM Model.</param>
        private void SaveHmmModel(bool isFirst = false)
        {
            //Save states in XML.
            var stateXML = new XElement("StateInitialProbabilities");
            var stateTransitionXML = new XElement("StateTransitions");
            // The state key is written as the database ID while the value indexes the in-memory
            // tables; each state yields one SP node and one STP node per target state, so S states
            // give S * S transitions.
            foreach (var state in _hmmStates)
            {
                var stateNode = new XElement("SP");
                stateNode.Add(new XAttribute("State", state.Key));
                stateNode.Add(new XAttribute("Prob", _hmmStateInitialProbabilities[state.Value]));
                stateXML.Add(stateNode);
                foreach (var toState in _hmmStates)
                {
                    stateNode = new XElement("STP");
                    stateNode.Add(new XAttribute("FState", state.Key));
                    stateNode.Add(new XAttribute("TState", toState.Key));
                    stateNode.Add(new XAttribute("Prob", _hmmStateTransitions[state.Value][toState.Value]));
                    stateTransitionXML.Add(stateNode);
                }
            }
            if (isFirst)
            {
                Logger.Instance.Info("Model ID:" + ModelID + ", State initial probability: " + stateXML);
                Logger.Instance.Info("Model ID:" + ModelID + ", State to state transition probability: " + stateTransitionXML);
            }
            // Initial and transition probabilities go to the database in one call as XML strings,
            // using the connection set earlier in training.
            DatabaseInstance.UpdateRecordUsingCommand("proc_HMM_UpdateModel", stateXML.ToString(), stateTransitionXML.ToString());

            //Update symbol distribution table.
            SymbolDistributionBatchProcess(isFirst, false, _hmmStateSymbolDistributions);

        }

        /// <summary>
        /// Symbol distribution batch process.
        /// </summary>
        /// <param name="isFirst">True if it's first symbol distribution.</param>
        /// <param name="isUnknownSymbol">True if it's a unknown symbol.</param>
        /// <param name="symbols">Dictionary containing symbol information.</param>
        private void SymbolDistributionBatchProcess(bool isFirst, bool isUnknownSymbol, Dictionary<string, Dictionary<int, double>> symbols)
        {
            // More than 500 symbols counts as large, which suppresses the log dump in
            // SaveSymbolDistribution.
            var isSymbolDistributionLarge = symbols.Count > 500;
            // The setting value stays in the field and is read again on each call.
            _symbolDistributionBatchSize = string.IsNullOrEmpty(SettingHelper.GetSettingValue("SymbolDistributionBatchSize")) ? _symbolDistributionBatchSize : SettingHelper.GetSettingValue("SymbolDistributionBatchSize").ConvertToInt32();
            var batchCount = 0;
            using (var symbolDistributionTable = new DataTable("SymbolDistibutionTable"))
            {
                symbolDistributionTable.Columns.Add("Symbol");
                symbolDistributionTable.Columns.Add("State");
                symbolDistributionTable.Columns.Add("Prob");

                foreach (var symbol in symbols)
                {
                    // batchCount counts symbols while each symbol adds one row per state; with the
                    // default 10000 and 25000 symbols the table is flushed after 10000 and 20000
                    // symbols and the last 5000 go in the final call.
                    batchCount++;
                    foreach (var state in _hmmStates)
                    {
                        var row = symbolDistributionTable.NewRow();
                        row["Symbol"] = symbol.Key;
                        row["State"] = state.Key;
                        row["Prob"] = symbol.Value[state.Value];
                        symbolDistributionTable.Rows.Add(row);
                    }

                    if (batchCount >= _symbolDistributionBatchSize)
                    {
                        SaveSymbolDistribution(isFirst, isUnknownSymbol, isSymbolDistributionLarge, symbolDistributionTable);
                        Logger.Instance.Info("Model ID:" + ModelID + ", Symbol Distribution job " + batchCount + " is completed.");
                        ServerActivity.UpdateRemarks("Model ID:{0}, Symbol Distribution job {1} is completed.", ModelID, batchCount);
                        batchCount = 0;
                        // Clearing the rows reuses the same table and columns for the next batch.
                        symbolDistributionTable.Clear();
                    }
                }
                // Final flush of the remainder; an empty table is ignored by
                // SaveSymbolDistribution, so an exact multiple of the batch size makes no extra
                // call.
                SaveSymbolDistribution(isFirst, isUnknownSymbol, isSymbolDistributionLarge, symbolDistributionTable);

                symbolDistributionTable.Clear();
                symbolDistributionTable.Dispose();
            }
        }

        /// <summary>
        /// Save symbol distribution.
        /// </summary>
        /// <param name="isFirst">True if it's first symbol distribution.</param>
        /// <param name="isUnknownSymbol">True if it's a unknown symbol.</param>
        /// <param name="isSymbolDistributionLarge">True if number of symbol distribution is more than 500</param>
        /// <param name="symbolDistributionTable">Symbol distribution in Datatable format</param>
        private void SaveSymbolDistribution(bool isFirst, bool isUnknownSymbol, bool isSymbolDistributionLarge, DataTable symbolDistributionTable)
        {
            if (symbolDistributionTable.Rows.Count == 0) return;
            // Unknown symbols go through the insert procedure and all others through the update
            // procedure, both passing the table as @SymbolDistribution.
            if (isUnknownSymbol)
                DatabaseInstance.UpsertRecordUsingDataTable("proc_HMM_InsertUnKnownSymbol", symbolDistributionTable,
                    "@SymbolDistribution");
            else
                DatabaseInstance.UpsertRecordUsingDataTable("proc_HMM_UpdateSymbolDistributions", symbolDistributionTable, "@SymbolDistribution");

            // The table is dumped to the log only for the first save of a distribution with at
            // most 500 symbols.
            if (isFirst && isSymbolDistributionLarge == false)
            {
                Logger.Instance.Info("Model ID:" + ModelID + ", Started generating first symbol distribution XML.");
                using (System.IO.TextWriter writer = new System.IO.StringWriter())
                {
                    symbolDistributionTable.WriteXml(writer);
                    Logger.Instance.Info("Model ID:" + ModelID + ", State symbol distribution : " + writer.ToString());
                }
                Logger.Instance.Info("Model ID:" + ModelID + ", End of generating first symbol distribution XML.");
            }
        }

        /// <summary>
        /// Save Alpha, Beta, Gamma, and KSI values.
        /// </summary>
        /// <param name="isLoggingEnabled">True if logging is enabled.</param>
        /// <param name="corpusID">Corpus Item ID.</param>
        /// <param name="wordList">Word list.</param>
        private void SaveAplhaBetaGammaKSIValues(bool isLoggingEnabled, int corpusID, string[] wordList)
        {
            // Runs only when debug logging is on.
            if (isLoggingEnabled == false) return;

            //Save alpha, beta Gamma and Ksi
            var alphaValues = new XElement("Alpha");
            var betaValues = new XElement("Beta");
            var gammaValues = new XElement("Gamma");
            var ksiValues = new XElement("KSI");
            // Alpha, beta and gamma get one node per word and state; ksi nodes are written only
            // for rows 1..N-1, the positions that have ksi entries.
            for (var row = 1; row <= wordList.Length; row++)
            {
                foreach (var state in _hmmStates)
                {
                    var sNode = new XElement("AC");
                    sNode.Add(new XAttribute("Symbol", wordList[row - 1]));
                    sNode.Add(new XAttribute("State", state.Key));
                    sNode.Add(new XAttribute("Prob", _hmmAlpha[row][state.Value]));
                    alphaValues.Add(sNode);

                    sNode = new XElement("BC");
                    sNode.Add(new XAttribute("Symbol", wordList[row - 1]));
                    sNode.Add(new XAttribute("State", state.Key));
                    sNode.Add(new XAttribute("Prob", _hmmBeta[row][state.Value]));
                    betaValues.Add(sNode);

                    sNode = new XElement("GC");
                    sNode.Add(new XAttribute("Symbol", wordList[row - 1]));
                    sNode.Add(new XAttribute("State", state.Key));
                    sNode.Add(new XAttribute("Prob", _hmmGamma[row][state.Value]));
                    gammaValues.Add(sNode);

                    foreach (var toState in _hmmStates)
                    {
                        if (_hmmKsi.ContainsKey(row))
                        {
                            sNode = new XElement("KC");
                            sNode.Add(new XAttribute("TimeStamp", row));
                            sNode.Add(new XAttribute("FromState", state.Key));
                            sNode.Add(new XAttribute("ToState", toState.Key));
                            sNode.Add(new XAttribute("Prob", _hmmKsi[row][state.Value][toState.Value]));
                            ksiValues.Add(sNode);
                        }
                    }
                }
            }
            // All four XML documents are stored in one call keyed by the item ID.
            DatabaseInstance.InsertRecordUsingCommand("proc_HMM_InsertCalculatedValues",
                corpusID, alphaValues.ToString(), betaValues.ToString(), gammaValues.ToString(), ksiValues.ToString());
        }

        /// <summary>
        /// Initial state, number of “initial states” and “totalOccurrence” need to be copied in
        /// appropriate table for the specific model.
        /// </summary>
        private void InstantiateHMM()
        {
            // When NoOfHMMState converts to 0, GetRandomNumber draws a state count from 3 to 20.
            var maxValue = 20;
            var minValue = 3;
            var totalNoOfHMMState = SettingHelper.GetSettingValue("NoOfHMMState").ConvertToInt32();
            if (totalNoOfHMMState == 0)
                totalNoOfHMMState = GetRandomNumber(minValue, maxValue);

            DatabaseInstance = new DBConnection();
            // Inserts this model's initial states with the chosen count and _totalOccurrence, then
            // rebuilds indexes, before RetriveHMMModel reads them back.
            DatabaseInstance.InsertRecordUsingCommand("proc_HMM_InsertInitialStates", ModelID, totalNoOfHMMState,
                _totalOccurrence);

            DatabaseInstance.UpdateRecordUsingCommand("proc_HMM_RebuildIndex");
        }

        /// <summary>
        /// Get all the unknown symbols.
        /// </summary>
        private void GetUnknownSymbols()
        {
            // One dictionary collects word counts from both the training and testing items.
            var allWords = new ConcurrentDictionary<string, int>();
            Logger.Instance.Info("Start Spliting words from training set");
            SplitItemsInWords(allWords, true);
            Logger.Instance.Info("End Spliting words from training set");
            Logger.Instance.Info("Start Spliting words from testing set");
            SplitItemsInWords(allWords, false);
            Logger.Instance.Info("End Spliting words from testing set");
            // The unique word count includes known words and is the divisor for every smoothed
            // value below.
            var totalUniqueWords = allWords.Count;
            var unKnownWords = new ConcurrentDictionary<string, int>();
            // Words missing from the emission table become unknown words with their counts; this
            // loop only reads the emission table.
            Parallel.ForEach(allWords, _paralleOptions, (item, parallelState) =>
            {
                if (!_hmmStateSymbolDistributions.ContainsKey(item.Key))
                    unKnownWords.GetOrAdd(item.Key, item.Value);
            });
            allWords.Clear();
            var unknownSymbolDic = new Dictionary<string, Dictionary<int, double>>();
            // Groups unknown words by occurrence count in ascending order: key = count c, value =
            // the words seen c times.
            var unKnownWordsDic = unKnownWords.GroupBy(p => p.Value).OrderBy(group => group.Key).ToDictionary(g => g.Key.ConvertToDouble(),
                g => g.ToDictionary(q => q.Key, q => q.Value.ConvertToDouble()));
            var firstUnknownDistributionValue = 1e-300;
            foreach (var item in unKnownWordsDic)
            {
                var occurence = item.Key;
                double noOfSymbol = item.Value.Count;
                var noOfAnotherSymbol = unKnownWordsDic.ContainsKey(occurence + 1) ? unKnownWordsDic[occurence + 1].Count : 0d;
                // Good–Turing adjusted count (c + 1) * N(c+1) / N(c) divided by the unique word
                // total; with 1000 unique words, 300 unknown words seen once and 60 seen twice, c
                // = 1 gives 2 * 60 / 300 / 1000 = 0.0004. With no words of count c + 1 the value
                // is 0.
                var unKnownDistributionValue = (occurence + 1) * noOfAnotherSymbol / noOfSymbol / totalUniqueWords;
                // Only unknown words seen at least _totalOccurrence times get their own entry,
                // every state set to the group's value; words seen fewer times get none.
                if (occurence >= _totalOccurrence)
                {
                    foreach (var unknownWord in item.Value)
                    {
                        AddUnknownSymbol(unknownWord.Key, unKnownDistributionValue, ref unknownSymbolDic);
                    }
                }
                // Count 1 is the first group when it exists, so UnknownWord receives its value on
                // the first iteration.
                if (item.Key == 1)
                    firstUnknownDistributionValue = unKnownDistributionValue;
                // AddUnknownSymbol skips existing keys, so only the first call for UnknownWord
                // takes effect; when no group has count 1, that first call stores 1e-300.
                AddUnknownSymbol(UnknownWord, firstUnknownDistributionValue, ref unknownSymbolDic);
            }

            // Makes sure UnknownWord exists even with no unknown words at all, in which case it
            // gets 1e-300.
            AddUnknownSymbol(UnknownWord, firstUnknownDistributionValue, ref unknownSymbolDic);
            // Only the newly added entries are saved, through the unknown-symbol procedure.
            SymbolDistributionBatchProcess(false, true, unknownSymbolDic);

            unknownSymbolDic.Clear();
            unKnownWordsDic.Clear();
        }

        /// <summary>
        /// Split items in words
        /// </summary>
        /// <param name="splitWordList">Concurrent dictionary</param>
        /// <param name="isTraining">True if training items should be splitted</param>
        private void SplitItemsInWords(ConcurrentDictionary<string, int> splitWordList, bool isTraining)
        {
            // Training items are read page by page with the corpusId cursor, while testing items
            // are read in one call and processed once.
            var corpusId = 0;
            var totalBatch = 0;
            while (true)
            {
                if (isTraining)
                    TrainingSetContents = GetAnalyzedTrainingContents(_trainingSetBatchSize, corpusId);
                else
                    TestingSetContents = GetAnalyzedTestingContents();

                var contentCount = isTraining ? TrainingSetContents.Count : TestingSetContents.Count;
                if (contentCount <= 0)
                    break;

                // Each item is preprocessed in place and its words counted; AddOrUpdate stores 1
                // for a first sighting and adds 1 after that.
                var preProcess = Parallel.For(0, contentCount, _paralleOptions, (counter, parallelState) =>
                {
                    var inputContent = isTraining ? TrainingSetContents[counter].ItemText : TestingSetContents[counter].ItemText;
                    var content = ApplyPreProcessingReplacements(inputContent);
                    content = StripSpecialChars(content).ToLowerInvariant();
                    if (isTraining)
                        TrainingSetContents[counter].ItemText = content;
                    else
                        TestingSetContents[counter].ItemText = content;
                    foreach (var item in GetWordList(content))
                    {
                        splitWordList.AddOrUpdate(item, 1, (key, value) => value + 1);
                    }
                });

                // The loop never calls Break or Stop, so it completes and this branch runs.
                if (preProcess.IsCompleted)
                {
                    if (isTraining)
                    {
                        totalBatch++;
                        Logger.Instance.Info("ModelID:" + ModelID + ", HMM Split Items in Words Batch :" + totalBatch
                                               + " is completed for processing. Number of records processed:"
                                               + TrainingSetContents.Count);
                        // The cursor moves to the last item of the page before the list is
                        // dropped.
                        corpusId = TrainingSetContents[TrainingSetContents.Count - 1].TrainedItemID;
                        ServerActivity.UpdateRemarks("ModelID:{0}, HMM Split Items in Words Batch :{1} is completed for processing. Number of records processed:{2}", ModelID, totalBatch,
                                TrainingSetContents.Count);
                        TrainingSetContents.Clear();
                        TrainingSetContents = null;
                    }
                    else
                    {
                        Logger.Instance.Info("ModelID:" + ModelID + ", HMM Split Items in Words Batch for testing set is completed for processing. Number of records processed:" +
                                            TestingSetContents.Count);
                        // Testing is handled once, and the list is left holding its preprocessed
                        // text.
                        return;
                    }
                }

                if (isTraining)
                    TrainingSetContents = null;
            }
        }

        /// <summary>
        /// Add unknown symbols in the unknown symbol dictionary.
        /// </summary>
        /// <param name="word">New word to be add in the dictionary.</param>
        /// <param name="unKnownDistributionValue">UnKnown distribution value.</param>
        /// <param name="unknownSymbolDic">Dictionary containing unknown symbol.</param>
        private void AddUnknownSymbol(string word, double unKnownDistributionValue, ref Dictionary<string, Dictionary<int, double>> unknownSymbolDic)
        {
            // Existing words are left unchanged; a new word gets the same value for every state,
            // both in the model and in the dictionary saved as unknown symbols.
            if (!_hmmStateSymbolDistributions.ContainsKey(word))
            {
                _hmmStateSymbolDistributions.Add(word, new Dictionary<int, double>());
                unknownSymbolDic.Add(word, new Dictionary<int, double>());
                foreach (var state in _hmmStates)
                {
                    _hmmStateSymbolDistributions[word].Add(state.Value, unKnownDistributionValue);
                    unknownSymbolDic[word].Add(state.Value, unKnownDistributionValue);
                }
            }
        }

        /// <summary>
        /// Normalized HMM model.
        /// </summary>
        private void NormalizedHMMModel()
        {
            // Randomizes initial and emission probabilities before normalizing; the emission loop
            // runs over a copy of the keys so entries can be reassigned without enumerating the
            // dictionary being written.
            _hmmStateInitialProbabilities = ApplyRandomNumber(_hmmStateInitialProbabilities, false);
            foreach (var hmmSymbolDistribution in new List<string>(_hmmStateSymbolDistributions.Keys))
            {
                _hmmStateSymbolDistributions[hmmSymbolDistribution] = ApplyRandomNumber(_hmmStateSymbolDistributions[hmmSymbolDistribution], true);
            }

            // The initial sum is taken once before the loop, and each state's value is normalized
            // against it.
            var initialProbSum = _hmmStateInitialProbabilities.Select(p => p.Value).Sum();
            foreach (var state in _hmmStates)
            {
                _hmmStateInitialProbabilities[state.Value] = ApplyNormalization(_hmmStateInitialProbabilities[state.Value], initialProbSum);
                // Each transition row is randomized and then normalized against its own sum.
                _hmmStateTransitions[state.Value] = ApplyRandomNumber(_hmmStateTransitions[state.Value], false);
                var stateTransitionProbSum = _hmmStateTransitions[state.Value].Select(p => p.Value).Sum();
                foreach (var toState in _hmmStates)
                {
                    _hmmStateTransitions[state.Value][toState.Value] = ApplyNormalization(_hmmStateTransitions[state.Value][toState.Value],
                        stateTransitionProbSum);
                }
                _hmmStateSymbolDistributions = ApplySymbolsNormalization(_hmmStateSymbolDistributions, state.Value);
            }
        }

        private void TestHMMModel()
        {
            // Testing uses the parameters as last saved to the database, reloaded below.
            var processedTestCount = 0;
            ClearAllMatrix();
            RetriveHMMModel();
            var testContentsDataTable = GenerateTestSetDataTable();
            DatabaseInstance = new DBConnection();
            ServerActivity.UpdateRemarks("TestHMMModel Start");
            foreach (var testingItem in TestingSetContents)
            {
                processedTestCount++;
                // Only the alpha matrices are used in testing, so only they are cleared per item
                // before CreateAlphaMatrix fills them.
                _hmmAlpha.Clear();
                _hmmAlphaNormalization.Clear();
                var testingContent = testingItem.ItemText.Split(new[] { " " }, StringSplitOptions.RemoveEmptyEntries);
                if (testingContent.Length != 0)
                {
                    testingContent = CheckWordInSymbolDistributions(testingContent, _hmmStateSymbolDistributions);

                    CreateAlphaMatrix(testingContent, _hmmStates, _hmmAlpha, _hmmAlphaNormalization);

                    CalculateAlphaValue(testingContent, _hmmAlpha, _hmmAlphaNormalization, _hmmStates, _hmmStateInitialProbabilities,
                        _hmmStateTransitions, _hmmStateSymbolDistributions);
                    // The result is computed from the forward values of the item's words.
                    testingItem.ModelResult = GetHmmResult(_hmmAlpha, ModelID, testingContent);
                }

                // Every item gets a row, including empty items, which keep whatever ModelResult
                // they already had.
                GenerateTestDataRow(testContentsDataTable, testingItem.TestedItemID, testingItem.ModelResult);

                // Results are flushed every _batchSize items, the same size used between training
                // saves.
                if (processedTestCount >= _batchSize)
                {
                    UpdateTestingSetDataTable(testContentsDataTable);
                    processedTestCount = 0;
                }
            }
            if (processedTestCount > 0)
                UpdateTestingSetDataTable(testContentsDataTable);

            ServerActivity.UpdateRemarks("TestHMMModel Completed");
            testContentsDataTable.Dispose();

            // Runs only after all results have been written.
            CalculateThreshold();

            TestingSetContents.Clear();
        }

        #endregion :: Private Method ::
    }
}
