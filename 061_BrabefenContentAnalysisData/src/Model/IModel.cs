using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Xml.Linq;

namespace Brabefen.ContentAnalysis.Data.Model
{
    /// <summary>
    /// Interface defince common method to used with different types of models(HMM and NN)
    /// </summary>
    public interface IModel
    {
      
        /// <summary>
        /// this property contains property of the database to be used in for the digest -
        /// frontcap / synchro
        /// </summary>
        DBConnection DatabaseInstance { get; set; }

        /// <summary>
        /// this property contains tenant ID of tenant based model otherwise empty string
        /// </summary>
        string TenantID { get; set; }


      
        /// <summary>
        /// List of Replacements strings
        /// </summary>
        List<Common.Entities.ReplacementsInfo> PreProcessingRegex { get; set; }

        /// <summary>
        /// Generic method to strip special characters of content
        /// </summary>
        /// <param name="content"> Content to ne strip off special characters </param>
        /// <returns> content removed of any special characters </returns>
        string StripSpecialChars(string content);

        /// <summary>
        /// Generic method to apply pre preparation replacements
        /// </summary>
        /// <param name="inputContent">input content to be processed</param>
        /// <returns>string applied with replacements</returns>
        string ApplyPreProcessingReplacements(string inputContent);

        void GetRegexForPreProcessing();

        /// <summary>
        /// Generic method to convert string into word level xml
        /// </summary>
        /// <param name="inputContent"> input string</param>
        /// <param name="wordCount">output value for total number of words in input xml</param>
        /// <returns>string of word level XML</returns>
        string ConvertWordsToXml(string inputContent, out int wordCount);

        /// <summary>
        /// Get forward result using HMM model
        /// </summary>
        /// <param name="modelId">HMM model id</param>
        /// <param name="wordsXml">input string in words xml</param>
        /// <returns>final result</returns>
        double GetFAResult(int modelId, string wordsXml, int wordCount);

        /// <summary>
        /// Creates and initialize alpha matrix for forward probability calculation
        /// </summary>
        void CreateAlphaMatrix(string[] words, Dictionary<int, int> hmmStates, Dictionary<int, Dictionary<int, double>> hmmAlpha, Dictionary<int, Dictionary<int, double>> hmmAlphaNormalization);

       
        /// <summary>
        /// Calculates Alpha value to be used for forward probability calculation
        /// </summary>
        void CalculateAlphaValue(string[] words, Dictionary<int, Dictionary<int, double>> hmmAlpha, Dictionary<int, Dictionary<int, double>> hmmAlphaNormalization, Dictionary<int, int> hmmStates, Dictionary<int, double> hmmStateInitialProbabilities, Dictionary<int, Dictionary<int, double>> hmmStateTransitions, Dictionary<string, Dictionary<int, double>> hmmStateSymbolDistributions);

        /// <summary>
        /// function to implement forward propagation of Neural Network
        /// </summary>
        void ForwardPropagation(ConcurrentDictionary<int, ConcurrentDictionary<int, Common.Entities.NeuronInfo>> nnLayerNeuronsInfo, Dictionary<int, Dictionary<int, Common.Entities.NeuronConnectionInfo>> nnNeuronConnection, Dictionary<int, int> nnNeuronLayer, Dictionary<int, Dictionary<int, Common.Entities.NeuronOutputInfo>> nnNeuronTimeStep, int totalTimeSteps, List<string[]> wordsBatch, Dictionary<string, List<double>> word2Vec, int noOfLayers, double momentumRate, XElement neuronXml = null, ConcurrentDictionary<int, List<int>> nnDropoutNeurons = null);

        /// <summary>
        /// returns sigmoid value X i.e. (1/(1+e(-x)))
        /// </summary>
        /// <param name="neuronInputValue">neuron value</param>
        double GetSigmoidValue(double neuronInputValue);
    }
}
