/*
 * Shared base for analysis models: it cleans text, splits it into words capped at a configured
 * length, scores word sequences with a hidden Markov model forward pass, and runs a neural network
 * forward pass over sliding word windows. GetRegexForPreProcessing fills PreProcessingRegex, which
 * ApplyPreProcessingReplacements then reads. For the HMM, RetriveHmmModel fills four dictionaries,
 * CheckWordInSymbolDistributions maps unseen words to UnknownWord, CreateAlphaMatrix allocates the
 * alpha tables, CalculateAlphaValue fills them and GetHmmResult sums their logs. For the network,
 * GetNNWordsBatch builds windows, GetWord2Vec loads vectors from a second database,
 * ForwardPropagation records outputs per time step and CalculateModelResultForNN reads and clears
 * them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using Brabefen.ContentAnalysis.Algorithms;
using Brabefen.ContentAnalysis.Common.Entities;
using Brabefen.ContentAnalysis.Common.Interfaces;
using Brabefen.ContentAnalysis.Utility;

namespace Brabefen.ContentAnalysis.Data.Model
{
    public abstract class ModelBase : IModel
    {
        #region Fields

        /// <summary>
        /// Word length limit read from the CorpusWordLength setting, with 100 used when the setting
        /// is missing or empty; longer words are replaced by a marker or dropped, depending on the
        /// caller.
        /// </summary>
        private readonly int _courpusWordLength = string.IsNullOrEmpty(SettingHelper.GetSettingValue("CorpusWordLength")) ? 100 : SettingHelper.GetSettingValue("CorpusWordLength").ConvertToInt32();
        /// <summary>
        /// Parallelism for the per-layer neuron loop in ForwardPropagation is the processor count
        /// times the MaxParallelThreads setting, e.g. 8 cores with a setting of 2 allow 16
        /// concurrent iterations.
        /// </summary>
        private readonly ParallelOptions _paralleOptions = new ParallelOptions { MaxDegreeOfParallelism = Environment.ProcessorCount * SettingHelper.GetSettingValue("MaxParallelThreads").ConvertToInt32() };
        /// <summary>
        /// Marker that ConvertWordsToXml and GetWordList(content, false) put in place of words over
        /// the length limit.
        /// </summary>
        private readonly string _longWord = "[[Long Word]]";
        /// <summary>
        /// Stands in for overlong words, for words absent from the HMM symbol table, and for words
        /// whose vector came back empty in ForwardPropagation.
        /// </summary>
        protected const string UnknownWord = "[[Unknown Word]]";
        /// <summary>
        /// Padding token that AddEmptyPlaceHolder appends so short word lists can still fill a full
        /// input window.
        /// </summary>
        protected const string EmptyWord = "[[Empty Word]]";
        protected readonly RegexService _regexService = new RegexService();
        #endregion

        #region Properties

        /// <summary>
        /// Main connection used for preprocessing rules, the FA procedure and the HMM model;
        /// RetriveHmmModel creates one with a null argument when none was assigned.
        /// </summary>
        public DBConnection DatabaseInstance { get; set; }
        /// <summary>
        /// Word-vector connection; GetWord2Vec creates it from the ConnectionString_Vectors
        /// connection string on first use.
        /// </summary>
        public DBConnection DatabaseInstanceOther { get; set; }
        public string TenantID { get; set; }
        /// <summary>
        /// Null until GetRegexForPreProcessing runs; while it is null,
        /// ApplyPreProcessingReplacements applies only its fixed cleanup steps.
        /// </summary>
        public List<ReplacementsInfo> PreProcessingRegex { get; set; }

        #endregion

        #region Interface Implementation

        /// <summary>
        /// This function strips the special characters of a string.
        /// </summary>
        /// <param name="content"></param>
        /// <returns>
        /// It returns a new string objects after converting all the special characters.
        /// </returns>
        public string StripSpecialChars(string content)
        {
            return _regexService.StripSpecialCharacter(content);
        }

        /// <summary>
        /// This function applies all the replacements present in the replacements table on the inputContent
        /// </summary>
        /// <param name="inputContent">Input Content on which replacement rules needs to be applied</param>
        /// <returns>
        /// Returns a new string object
        /// </returns>
        public string ApplyPreProcessingReplacements(string inputContent)
        {
            // The fixed cleanup always runs before any stored rule, so every rule sees text
            // without square brackets and with line breaks turned into spaces.
            string content = _regexService.ReplaceUnicodes(inputContent);
            content = _regexService.RemoveSquareBracket(content);
            content = _regexService.ReplaceNewLineWithSpace(content);

            if (PreProcessingRegex != null)
            {
                bool isDebug = SettingHelper.GetSettingValue("IsDebug").ConvertToBoolean();
                // Rules apply in list order, each to the output of the one before, so the row
                // order from the database changes the result.
                foreach (var regex in PreProcessingRegex)
                {
                    // A rule whose Name resolves to an algorithm is run through that algorithm
                    // with ReplaceValue, after special characters are stripped again; any other
                    // rule falls back to its RegularExpression.
                    IAlgorithm obj = AlgorithmHelper.GetAlgorithmObject(regex.Name);
                    if (obj != null)
                    {
                        content = StripSpecialChars(content);
                        content = obj.ReplaceContent(content, regex.ReplaceValue);
                    }
                    else 
                    content = _regexService.ReplaceValueUsingRegex(content, regex.RegularExpression, regex.ReplaceValue);
                }
                // The debug log only shows the text after stored rules were applied; it is skipped
                // when no rules are loaded.
                if (isDebug)
                    Logger.Instance.Debug(content);
            }
            return content;
        }


        /// <summary>
        /// This function extracts all regexes from databse which are used for pre processing
        /// and store in property- PreProcessingRegex
        /// </summary>
        public void GetRegexForPreProcessing()
        {
            var regexList = new List<ReplacementsInfo>();
            using (IDataReader dr = DatabaseInstance.GetDataReader("proc_GetRegexForPreProcessing"))
            {
                // A null reader leaves the list empty, so PreProcessingRegex becomes an empty
                // list, not null, and later calls loop zero times.
                if (dr != null)
                {
                    while (dr.Read())
                    {
                        var replacementObject = new ReplacementsInfo()
                        {
                            Name = dr["Name"].ConvertToString(),
                            RegularExpression = dr["RegularExpression"].ConvertToString(),
                            ReplaceValue = dr["ReplaceValue"].ConvertToString()
                        };
                        regexList.Add(replacementObject);
                    }
                }
            }
            // Replaces any earlier list instead of appending, so calling this twice does not
            // duplicate rules.
            PreProcessingRegex = regexList;
        }

        /// <summary>
        /// This function splits the inputContent string by space and if word length is more than __courpusWordLength 
        /// replaces it with __longWord and converts the result string into XML format to use it in SQL operations
        /// </summary>
        /// <param name="inputContent">Input Content on which word replacement rules needs to be applied</param>
        /// <param name="wordCount">This parameter would be provided initial value and
        /// after execution it returns the current word count in the inputContent</param>
        /// <returns>
        /// Returns a new string object
        /// </returns>
        public string ConvertWordsToXml(string inputContent, out int wordCount)
        {
            // The text is lowercased and split only on the space character, so tabs stay inside
            // words; empty entries are dropped, so "a  b" yields two words.
            string[] itemText = inputContent.ToLowerInvariant().Split(new[] { " " }, StringSplitOptions.RemoveEmptyEntries);

            // Blank or space-only input returns an empty string rather than an empty WordList
            // element, with wordCount set to 0.
            if (itemText.Length == 0)
            {
                wordCount = 0;
                return string.Empty;
            }
            var xmlNode = new XElement("WordList");
            for (int i = 0; i < itemText.Length; i++)
            {
                var singleNode = new XElement("Word");
                // With the default limit of 100, a 101-character token becomes the long-word
                // marker while a 100-character token is kept as it is.
                singleNode.Add(new XAttribute("Term", itemText[i].Length > _courpusWordLength ? _longWord : itemText[i]));
                xmlNode.Add(singleNode);
            }
            // The count includes long-word markers, so it always equals the number of tokens; any
            // value passed in is ignored.
            wordCount = xmlNode.Elements().Count();
            return xmlNode.ToString();
        }

        /// <summary>
        /// Sends modelId, wordCount and the word XML to proc_FA_Analysis in that order and converts
        /// the single returned value to a double.
        /// </summary>
        public double GetFAResult(int modelId, string wordsXml, int wordCount)
        {
            return DatabaseInstance.GetValueUsingCommand("proc_FA_Analysis", modelId, wordCount, wordsXml).ConvertToDouble();
        }

        /// <summary>
        /// Unlike ConvertWordsToXml, this does not lowercase. Passing true drops overlong words, so
        /// the array can be shorter than the token count; passing false keeps every position and
        /// puts the long-word marker in place.
        /// </summary>
        public string[] GetWordList(string corpusContent, bool isSkipLongWord)
        {
            if (string.IsNullOrEmpty(corpusContent)) return new string[] { };
            return isSkipLongWord
             ? corpusContent.Split(new[] { " " }, StringSplitOptions.RemoveEmptyEntries).Where(word => word.Length <= _courpusWordLength).ToArray()
             : corpusContent.Split(new[] { " " }, StringSplitOptions.RemoveEmptyEntries).Select(word => word.Length > _courpusWordLength ? _longWord : word).ToArray();
        }

        /// <summary>
        /// Defaults to dropping overlong words.
        /// </summary>
        public string[] GetWordList(string corpusContent)
        {
            return  GetWordList(corpusContent, true);
        }

        /// <summary>
        /// This function replaces words with Unknown Word word having size greater than __courpusWordLength
        /// </summary>
        /// <param name="itemText">Words on which word replacement rules needs to be applied</param>
        /// <returns>
        /// Returns a new string array object
        /// </returns>
        public string[] ReplaceWordWithUnknownWord(string[] itemText)
        {
            // Changes the caller's array in place and returns the same array; replacing a word
            // within itself turns the whole entry into UnknownWord.
            for (int i = 0; i < itemText.Length; i++)
            {
                string actualWord = itemText[i];
                if (actualWord.Length > _courpusWordLength)
                {
                    itemText[i] = itemText[i].Replace(actualWord, UnknownWord);
                }
            }
            return itemText;
        }

        /// <summary>
        /// This function creates a matrix from input parameters hmmStates and hmmAlpha and hmmAlphaNormalization
        /// </summary>    
        public void CreateAlphaMatrix(string[] words, Dictionary<int, int> hmmStates, Dictionary<int, Dictionary<int, double>> hmmAlpha, 
            Dictionary<int, Dictionary<int, double>> hmmAlphaNormalization)
        {
            // Outer keys run from 1 to words.Length, so position i matches words[i - 1]; inner
            // keys are the state indexes (the values of hmmStates), not the stored StateIDs.
            // Dictionary.Add throws on repeated keys, so both dictionaries must start empty.
            for (int i = 1; i <= words.Length; i++)
            {
                hmmAlpha.Add(i, new Dictionary<int, double>());
                hmmAlphaNormalization.Add(i, new Dictionary<int, double>());
                var hmmAlphaState = hmmAlpha[i];
                var hmmAlphaNorm = hmmAlphaNormalization[i];
                foreach (KeyValuePair<int, int> hmmState in hmmStates)
                {
                    hmmAlphaState.Add(hmmState.Value, 0.0d);
                    hmmAlphaNorm.Add(hmmState.Value, 0.0d);
                }
            }
        }

        /// <summary>
        /// This function replaces a word with Unknown word if word not found in symbol distribution for corresponding
        /// State ID
        /// </summary>    
        public string[] CheckWordInSymbolDistributions(string[] words, Dictionary<string, Dictionary<int, double>> hmmStateSymbolDistributions)
        {
            // Works in place on the caller's array. CalculateAlphaValue looks up every word in the
            // distributions, so a word replaced here only works there if UnknownWord itself is a
            // key in the symbol table.
            for (int index = 1; index <= words.Length; index++)
            {
                string actualWord = words[index - 1];
                if (!hmmStateSymbolDistributions.ContainsKey(actualWord))
                {
                    words[index - 1] = words[index - 1].Replace(actualWord, UnknownWord);
                }
            }
            return words;
        }

        /// <summary>
        /// Calculates alpha value for a given list of words
        /// </summary>
        /// <param name="words">List of words seperated by space</param>
        /// <param name="hmmAlpha">alpha matrix</param>
        /// <param name="hmmAlphaNormalization">alpha normalization matrix</param>
        /// <param name="hmmStates">state and id mapping</param>
        /// <param name="hmmStateInitialProbabilities">for each state it has probability</param>
        /// <param name="hmmStateTransitions">for each state IDs it stores target statesIDs with probability</param>
        /// <param name="hmmStateSymbolDistributions">for each word ID it has State IDs with distribution values list</param>
        public void CalculateAlphaValue(string[] words, Dictionary<int, Dictionary<int, double>> hmmAlpha, Dictionary<int, Dictionary<int, double>> hmmAlphaNormalization,
            Dictionary<int, int> hmmStates, Dictionary<int, double> hmmStateInitialProbabilities,
            Dictionary<int, Dictionary<int, double>> hmmStateTransitions, Dictionary<string, Dictionary<int, double>> hmmStateSymbolDistributions)
        {
            // Scaled forward algorithm. At position 1, alpha(s) = initial(s) * emission(s, word).
            // Later positions sum normalized alpha(r) * transition(r, s) * emission(s, word) over
            // every state r. Example: initial probabilities 0.6 and 0.4 with emissions 0.5 and
            // 0.25 give alphas 0.3 and 0.1, a sum of 0.4 and normalized values 0.75 and 0.25.
            for (int wordIndex = 1; wordIndex <= words.Length; wordIndex++)
            {
                double sumAlpha = 0.0d;
                foreach (KeyValuePair<int, int> hmmState in hmmStates)
                {
                    if (wordIndex == 1)
                    {
                        hmmAlpha[wordIndex][hmmState.Value] = hmmStateInitialProbabilities[hmmState.Value] * hmmStateSymbolDistributions[words[wordIndex - 1]][hmmState.Value];
                    }
                    else
                    {
                        // Using the normalized previous row keeps the values from underflowing on
                        // long texts; the sum of each raw row is the scale factor that
                        // GetHmmResult later logs.
                        Dictionary<int, double> alphaNormalized = hmmAlphaNormalization[wordIndex - 1];
                        double math = 0.0d;
                        foreach (KeyValuePair<int, int> hmmSymState in hmmStates)
                        {
                            // Needs a transition entry for every pair of states, otherwise the
                            // lookup throws KeyNotFoundException.
                            math += alphaNormalized[hmmSymState.Value] * hmmStateTransitions[hmmSymState.Value][hmmState.Value] * hmmStateSymbolDistributions[words[wordIndex - 1]][hmmState.Value];
                        }
                        hmmAlpha[wordIndex][hmmState.Value] = math;
                    }
                    sumAlpha += hmmAlpha[wordIndex][hmmState.Value];
                }

                foreach (KeyValuePair<int, int> hmmState in hmmStates)
                {
                    // When every alpha at a position is zero, 0/0 makes the normalized row NaN,
                    // and the positions after it carry NaN forward.
                    hmmAlphaNormalization[wordIndex][hmmState.Value] = hmmAlpha[wordIndex][hmmState.Value] / sumAlpha;
                }
            }
        }

        /// <summary>
        /// Calculates total model result for a given list of words
        /// </summary>
        /// <param name="hmmAlpha">alpha matrix</param>
        /// <param name="modelId">ID of the model</param>
        /// <param name="words">List of words</param>
        /// <returns>
        /// Returns a double value
        /// </returns>
        public double GetHmmResult(Dictionary<int, Dictionary<int, double>> hmmAlpha, int modelId, string[] words)
        {
            double modelResult = 0.0d;
            for (int wordIndex = 1; wordIndex <= words.Length; wordIndex++)
            {
                // Summing the raw alphas at each position gives that step's scale factor, and the
                // sum of their logs is the sequence log-likelihood. Example: sums of 0.4 and 0.2
                // give ln 0.4 + ln 0.2 ≈ -0.916 - 1.609 = -2.526.
                double alphaNormalized = hmmAlpha[wordIndex].Sum(p => p.Value);
                // A zero sum is logged and skipped because Math.Log(0) is negative infinity, so
                // the result counts only positions with a nonzero sum; NaN sums are not equal to
                // zero and pass through.
                if (alphaNormalized == 0.0d)
                {
                    Exception ex = new Exception("Sum of alpha is zero for ModelID: " + modelId);
                    Logger.Instance.Error(ex);
                    continue;
                }
                modelResult += Math.Log(alphaNormalized);
            }
            return modelResult;
        }

        /// <summary>
        /// This function fetches data from Database corresponding to a ModelID and stores it in input parameters
        /// hmmStates, hmmStateInitialProbabilities, hmmStateTransitions and hmmStateSymbolDistributions after processing it
        /// </summary>    
        public void RetriveHmmModel(int modelId, Dictionary<int, int> hmmStates, Dictionary<int, double> hmmStateInitialProbabilities,
            Dictionary<int, Dictionary<int, double>> hmmStateTransitions, Dictionary<string, Dictionary<int, double>> hmmStateSymbolDistributions)
        {
            // The procedure must return four result sets in this order: states, initial
            // probabilities, transitions, symbol distributions.
            IDataReader dr = null;
            try
            {
                if (DatabaseInstance == null)
                    DatabaseInstance = new DBConnection(null);
                dr = DatabaseInstance.GetDataReaderUsingCommand("proc_HMM_GetModel", modelId);
                // StateIDs are mapped to indexes starting at 1 in row order, e.g. StateIDs 17 and
                // 42 become 1 and 2; every other dictionary is keyed by these indexes.
                int i = 1;
                while (dr.Read())
                {
                    // A repeated StateID makes Add throw; the catch block logs the error and
                    // rethrows it.
                    hmmStates.Add(dr["StateID"].ConvertToInt32(), i);
                    i++;
                }
                if (dr.NextResult())
                {
                    while (dr.Read())
                    {
                        int stateID = dr["StateID"].ConvertToInt32();
                        // An initial probability for a StateID missing from the first result set
                        // throws KeyNotFoundException.
                        hmmStateInitialProbabilities.Add(hmmStates[stateID], dr["InitialProbability"].ConvertToDouble());
                    }
                }
                if (dr.NextResult())
                {
                    while (dr.Read())
                    {
                        int fromState = dr["FromState"].ConvertToInt32();
                        int key = hmmStates[fromState];
                        // Each from-state's inner dictionary is created on its first row; a
                        // repeated from/to pair throws on Add.
                        if(!hmmStateTransitions.ContainsKey(key))
                            hmmStateTransitions.Add(key, new Dictionary<int,double>());
                        var values = hmmStateTransitions[key];
                        int toState = dr["ToState"].ConvertToInt32();
                        values.Add(hmmStates[toState], dr["Probability"].ConvertToDouble());
                        hmmStateTransitions[key] = values;
                    }
                }
                if (dr.NextResult())
                {
                    while (dr.Read())
                    {
                        // Symbols are keyed with the default case-sensitive comparer, so words
                        // must match the stored casing to be found.
                        string symbol = dr["Symbol"].ConvertToString();
                        if (!hmmStateSymbolDistributions.ContainsKey(symbol))
                            hmmStateSymbolDistributions.Add(symbol, new Dictionary<int, double>());
                        var values = hmmStateSymbolDistributions[symbol];
                        values.Add(hmmStates[dr["StateID"].ConvertToInt32()], dr["SymbolDistribution"].ConvertToDouble());
                        hmmStateSymbolDistributions[symbol] = values;
                    }
                }
            }
            catch (Exception ex)
            {
                // The error is rethrown after logging, and the dictionaries may be left partly
                // filled; the finally block closes the reader on both paths.
                Logger.Instance.Error(ex);
                throw;
            }
            finally
            {
                if (dr != null)
                {
                    dr.Close();
                    dr.Dispose();
                }
                dr = null;
            }
        }


        #endregion

        #region NN Public Methods

        /// <summary>
        /// This function performs forward propagation for the neural network
        /// </summary>    
        public void ForwardPropagation(ConcurrentDictionary<int, ConcurrentDictionary<int, NeuronInfo>> nnLayerNeuronsInfo, Dictionary<int, Dictionary<int, NeuronConnectionInfo>> nnNeuronConnection,
            Dictionary<int, int> nnNeuronLayer, Dictionary<int, Dictionary<int, NeuronOutputInfo>> nnNeuronTimeStep, int totalTimeSteps,
            List<string[]> wordsBatch, Dictionary<string, List<double>> word2Vec, int noOfLayers, double momentumRate, XElement neuronXml = null, ConcurrentDictionary<int, List<int>> nnDropoutNeurons = null)
        {
            var isDebug = SettingHelper.GetSettingValue("IsDebug").ConvertToBoolean();
            // Time steps run from 1, and each one uses the window wordsBatch[timeStep - 1].
            for (int timeStep = 1; timeStep <= totalTimeSteps; timeStep++)
            {
                string[] wordsInBatch = wordsBatch[timeStep - 1];
                List<double> inputVectors = new List<double>();
                foreach (var word in wordsInBatch)
                {
                    string nnInputWord = word;
                    // Every window word must be a key in word2Vec; a word with an empty vector
                    // borrows UnknownWord's vector, and if that is empty too the word adds no
                    // inputs.
                    if (word2Vec[nnInputWord].Count == 0)
                        nnInputWord = UnknownWord;
                    // Vectors are joined in window order, e.g. a 3-word window with 4 values per
                    // word gives 12 input values.
                    inputVectors.AddRange(word2Vec[nnInputWord]);
                }
                int inputIndex = 0;
                // Input neurons take values in the order their keys are listed; fewer values than
                // input neurons throws ArgumentOutOfRangeException.
                foreach (var inputNeuronID in nnLayerNeuronsInfo[0].Keys.ToList())
                {
                    nnLayerNeuronsInfo[0][inputNeuronID].Input = inputVectors[inputIndex];
                    inputIndex++;
                }

                // Input-layer outputs are the sigmoid of their inputs, recorded for this time step
                // with no dropout.
                CalculateOutputValues(nnLayerNeuronsInfo, nnNeuronTimeStep, 0, timeStep);

                // Stands in for same-layer source outputs at the first time step, when those
                // neurons have no earlier output yet.
                var hiddenLayerInitialValues = 0.5;

                // Layers are computed in order, so each one reads outputs of earlier layers from
                // this time step. Its own layer's outputs are set only after the parallel loop, so
                // same-layer connections read the previous time step's values.
                for(int layer = 1; layer < noOfLayers; layer++)
                {
                        // Each iteration writes only the Input of its own target neuron and reads
                        // Outputs that this loop does not change, so the iterations do not depend
                        // on each other.
                        Parallel.ForEach(nnLayerNeuronsInfo[layer].Keys.ToList(), _paralleOptions, (toNeuronID, parallelState) =>
                        {
                            double weight = 0.0d;
                            double bias = 0.0d;
                            var neuronsConnection = nnNeuronConnection[toNeuronID];
                            double sumOf = 0;
                            foreach (var neuronConnection in neuronsConnection)
                            {
                                // The effective weight looks ahead along the velocity, e.g. weight
                                // 0.2, velocity 0.1 and momentum 0.9 give 0.29.
                                weight = nnNeuronConnection[toNeuronID][neuronConnection.Key].Weight;
                                weight += momentumRate * nnNeuronConnection[toNeuronID][neuronConnection.Key].Velocity;
                                // At time step 1, same-layer sources on hidden layers use 0.5; the
                                // last layer at time step 1 still reads whatever Output its
                                // sources hold.
                                if (timeStep == 1 && nnNeuronLayer[neuronConnection.Key] == layer && layer != noOfLayers - 1)
                                {
                                    sumOf += hiddenLayerInitialValues * weight;
                                }
                                else
                                {
                                    sumOf += nnLayerNeuronsInfo[nnNeuronLayer[neuronConnection.Key]][neuronConnection.Key].Output * weight;
                                }
                            }

                            // The bias gets the same look-ahead: Bias plus momentumRate times its
                            // Velocity.
                            bias = nnLayerNeuronsInfo[layer][toNeuronID].Bias;
                                bias += momentumRate * nnLayerNeuronsInfo[layer][toNeuronID].Velocity;
                            sumOf += bias;
                            nnLayerNeuronsInfo[layer][toNeuronID].Input = sumOf;
                        });

                    // Dropout is passed only for layers after the input layer; neurons listed for
                    // this layer output 0.
                    CalculateOutputValues(nnLayerNeuronsInfo, nnNeuronTimeStep, layer, timeStep, nnDropoutNeurons);
                }

                // The per-time-step snapshot is added only in debug mode and only when the caller
                // supplies an XML element.
                if (isDebug && neuronXml != null)
                {
                    GenerateNeuronXml(neuronXml, nnLayerNeuronsInfo, noOfLayers, timeStep);
                }
            }
        }

        /// <summary>
        /// This function calculates final result from neural network forward propogation
        /// </summary>    
        public Tuple<double, double> CalculateModelResultForNN(ConcurrentDictionary<int, ConcurrentDictionary<int, NeuronInfo>> nnLayerNeuronsInfo, Dictionary<int, Dictionary<int, NeuronOutputInfo>> nnNeuronTimeStep,
            int noOfLayers, int timeSteps)
        {
            // Takes the first and the last listed neuron of the final layer and returns the
            // maximum output each reached over all time steps; with zero time steps, Max throws
            // InvalidOperationException.
            var layerKeys = nnLayerNeuronsInfo[noOfLayers - 1].First().Key;
            var secondLayerKeys = nnLayerNeuronsInfo[noOfLayers - 1].Last().Key;
            List<double> outputLayerOutputs = new List<double>();
            List<double> hiddenLayerOutputs = new List<double>();
            for (int i = 1; i <= timeSteps; i++)
            {
                outputLayerOutputs.Add(nnNeuronTimeStep[i][layerKeys].ForwardOutput);
                hiddenLayerOutputs.Add(nnNeuronTimeStep[i][secondLayerKeys].ForwardOutput);
            }
            // CalculateOutputValues records an output only when the neuron has no entry yet, so
            // without this clear the next pass would keep stale outputs.
            nnNeuronTimeStep.Clear();
            return new Tuple<double, double>(outputLayerOutputs.Max(), hiddenLayerOutputs.Max());
        }


        #endregion NN Ends here

        #region Private Methods

        internal int GetNNTimeSteps(int wordLength, int numberOfInputNeurons)
        {
            // Number of sliding windows, e.g. 10 words with a width of 3 give 8; it is zero or
            // negative when there are fewer words than the width.
            return wordLength - numberOfInputNeurons + 1;
        }

        internal List<string[]> GetNNWordsBatch(string[] words, int numberOfInputNeurons)
        {
            var wordsBatch = new List<string[]>();
            // Too few words give an empty batch; AddEmptyPlaceHolder can pad the list beforehand.
            if (words.Length < numberOfInputNeurons) return wordsBatch;
            int noOfTimeSteps = words.Length - numberOfInputNeurons + 1;

            // Windows slide one word at a time, e.g. a b c d with width 2 give [a,b], [b,c],
            // [c,d].
            for (int k = 0; k < noOfTimeSteps; k++)
            {
                var wordsPerTimeSteps = new string[numberOfInputNeurons];
                for (int j = 0; j < numberOfInputNeurons; j++)
                {
                    wordsPerTimeSteps[j] = words[k + j];
                }
                wordsBatch.Add(wordsPerTimeSteps);
            }
            return wordsBatch;
        }

        internal Dictionary<string, List<double>> GetWord2Vec(string[] words)
        {
            // Duplicates are removed first because word2Vec.Add would throw on a repeated word.
            string[] wordsArray = words.Distinct().ToArray();
            IDataReader dr = null;
            var word2Vec = new Dictionary<string, List<double>>();
            try
            {
                var wordListxml = new XElement("WordList");
                foreach (var word in wordsArray)
                {
                    word2Vec.Add(word, new List<double>());
                    var singleNode = new XElement("Word");
                    singleNode.Add(new XAttribute("Term", word));
                    wordListxml.Add(singleNode);
                }
                // UnknownWord is always requested, so the fallback in ForwardPropagation finds a
                // key.
                if (!wordsArray.Contains(UnknownWord))
                {
                    word2Vec.Add(UnknownWord, new List<double>());
                    var singleNode = new XElement("Word");
                    singleNode.Add(new XAttribute("Term", UnknownWord));
                    wordListxml.Add(singleNode);
                }
                // The number of vector values per word is passed to the procedure along with the
                // word XML.
                int numberOfVectorsPerWord = SettingHelper.GetSettingValue("NumberOfVectorValuesForEachWord").ConvertToInt32();

                if (DatabaseInstanceOther == null)
                    DatabaseInstanceOther = new DBConnection(ConfigurationManager.ConnectionStrings["ConnectionString_Vectors"].ConnectionString);
                dr = DatabaseInstanceOther.GetDataReaderUsingCommand("proc_NN_GetWord2Vectors",
                    numberOfVectorsPerWord, wordListxml.ToString());
                // Each row adds one value, so a word's vector follows the procedure's row order;
                // rows for words that were not requested are ignored.
                while (dr.Read())
                {
                    var word = dr["Word"].ConvertToString();
                    var wordVector = dr["Vector"].ConvertToDouble();
                    if (word2Vec.ContainsKey(word))
                        word2Vec[word].Add(wordVector);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
                throw;
            }
            finally
            {
                if (dr != null)
                {
                    dr.Close();
                    dr.Dispose();
                }
                dr = null;
            }
            return word2Vec;
        }

        /// <summary>
        /// Pads with EmptyWord up to numberOfNueron entries, e.g. 2 words and 4 give [w1, w2,
        /// EmptyWord, EmptyWord]; longer lists come back unchanged as a new array.
        /// </summary>
        internal string[] AddEmptyPlaceHolder(int numberOfNueron, string[] wordList)
        {
            var curpus = wordList.ToList();
            if (numberOfNueron > wordList.Length)
            {
                int placeHolder = numberOfNueron - wordList.Length;
                while (placeHolder > 0)
                {
                    curpus.Add(EmptyWord);
                    placeHolder--;
                }
            }
            return curpus.ToArray();
        }

        #region Private Methods

        /// <summary>
        /// Applies the sigmoid to each neuron's Input and sets dropout neurons to 0. It creates the
        /// time-step entry on first use and records each neuron's output only the first time it is
        /// seen in that step.
        /// </summary>
        private void CalculateOutputValues(ConcurrentDictionary<int, ConcurrentDictionary<int, NeuronInfo>> nnLayerNeuronsInfo,
            Dictionary<int, Dictionary<int, NeuronOutputInfo>> nnNeuronTimeStep, int layer, int timeStep, ConcurrentDictionary<int, List<int>> nnDropoutNeurons = null)
        {
            if (nnNeuronTimeStep != null && !nnNeuronTimeStep.ContainsKey(timeStep))
                nnNeuronTimeStep.Add(timeStep, new Dictionary<int, NeuronOutputInfo>());
            foreach (var neuronId in nnLayerNeuronsInfo[layer].Keys.ToList())
            {
                if (nnDropoutNeurons != null && nnDropoutNeurons.ContainsKey(layer) && nnDropoutNeurons[layer].Contains(neuronId))
                {
                    nnLayerNeuronsInfo[layer][neuronId].Output = 0;
                }
                else
                {
                    nnLayerNeuronsInfo[layer][neuronId].Output = GetSigmoidValue(nnLayerNeuronsInfo[layer][neuronId].Input.ConvertToDouble());
                }
                if (nnNeuronTimeStep != null && !nnNeuronTimeStep[timeStep].ContainsKey(neuronId))
                {
                    nnNeuronTimeStep[timeStep].Add(neuronId, new NeuronOutputInfo());
                    nnNeuronTimeStep[timeStep][neuronId].ForwardOutput = nnLayerNeuronsInfo[layer][neuronId].Output;
                }
            }
        }

        /// <summary>
        /// Appends one Neuron element per neuron per layer for this time step; the Input attribute
        /// is left out when Input is null.
        /// </summary>
        public void GenerateNeuronXml(XElement neuronXml, ConcurrentDictionary<int, ConcurrentDictionary<int, NeuronInfo>> nnLayerNeuronsInfo, int noOfLayers, int timeStep)
        {
            for (int j = 0; j < noOfLayers; j++)
            {
                foreach (var neuronId in nnLayerNeuronsInfo[j].Keys.ToList())
                {
                    var singleNode = new XElement("Neuron");
                    singleNode.Add(new XAttribute("ID", neuronId));
                    singleNode.Add(new XAttribute("Output", nnLayerNeuronsInfo[j][neuronId].Output));
                    singleNode.Add(new XAttribute("Layer", j));
                    singleNode.Add(new XAttribute("TimeStep", timeStep));
                    if (nnLayerNeuronsInfo[j][neuronId].Input != null)
                        singleNode.Add(new XAttribute("Input", nnLayerNeuronsInfo[j][neuronId].Input));
                    neuronXml.Add(singleNode);
                }
            }
        }

        /// <summary>
        /// Logistic function: an input of 0 gives 0.5 and 2 gives about 0.881; for a very negative
        /// input Math.Exp overflows to infinity and the result is 0.
        /// </summary>
        public double GetSigmoidValue(double neuronInputValue)
        {
            return 1.0 / (1.0 + Math.Exp(neuronInputValue * -1));
        }

        #endregion

        #endregion
    }
}
