/*
 * Keeps trained model data in memory for the whole process. Static dictionaries, each keyed by an
 * int at the outer level, hold word weights, the hmm state tables, and the nn layer, neuron and
 * connection data. A single lazily created instance carries a name list and a search-term map.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using Brabefen.ContentAnalysis.Common.Entities;

namespace Brabefen.ContentAnalysis.Utility
{
    public class TrainedModel
    {
        static TrainedModel _instance;
        /// <summary>
        /// readonly fixes only the dictionary reference; the contents stay shared and writable by
        /// all code.
        /// </summary>
        public static readonly Dictionary<int, Dictionary<string, double>> faWordList = new Dictionary<int, Dictionary<string, double>>();
        public static readonly Dictionary<int, Dictionary<int, int>> hmmStates = new Dictionary<int, Dictionary<int, int>>();
        public static readonly Dictionary<int, Dictionary<int, double>> hmmStateInitialProbabilities = new Dictionary<int, Dictionary<int, double>>();
        public static readonly Dictionary<int, Dictionary<int, Dictionary<int, double>>> hmmStateTransitions = new Dictionary<int, Dictionary<int, Dictionary<int, double>>>();
        public static readonly Dictionary<int, Dictionary<string, Dictionary<int, double>>> hmmStateSymbolDistributions = new Dictionary<int, Dictionary<string, Dictionary<int, double>>>();
        /// <summary>
        /// The two inner levels are concurrent dictionaries, while the outer level is a plain
        /// dictionary.
        /// </summary>
        public static readonly Dictionary<int, ConcurrentDictionary<int, ConcurrentDictionary<int, NeuronInfo>>> nnLayerNeuronsInfo = new Dictionary<int, ConcurrentDictionary<int, ConcurrentDictionary<int, NeuronInfo>>>();
        public static readonly Dictionary<int, Dictionary<int, Dictionary<int, NeuronConnectionInfo>>> nnNeuronConnection = new Dictionary<int, Dictionary<int, Dictionary<int, NeuronConnectionInfo>>>();
        public static readonly Dictionary<int, Dictionary<int, int>> nnNeuronLayer = new Dictionary<int, Dictionary<int, int>>();
        /// <summary>
        /// Null until SetNameDic is called.
        /// </summary>
        public List<string> NameDictionary { get; private set; }
        public ConcurrentDictionary<string, int> SearchTerms { get; private set; }

        private TrainedModel()
        {
            SearchTerms = new ConcurrentDictionary<string, int>();
        }

        public static TrainedModel Instance
        {
            get
            {
                // The instance is created on the first access to this property and reused after
                // that.
                if (_instance == null)
                {
                    _instance = new TrainedModel();
                }
                return _instance;
            }
        }

        public void SetNameDic(IEnumerable<string> nameDic)
        {
            // Copies the sequence into a new list, so later changes to the source do not reach the
            // model.
            NameDictionary = new List<string>(nameDic);
        }
    }
}
