#region Using Directives
using System.Linq;
using System.Xml.Linq;
using Brabefen.ContentAnalysis.Utility;

using Brabefen.ContentAnalysis.Common.Entities;
#endregion

namespace Brabefen.ContentAnalysis.Data.Import
{
    /// <summary>
    /// Imports all the xmls
    /// </summary>
    public class HMMImport : ImportBase
    {
        #region Instance Methods
        /// <summary>
        /// Imports an XML
        /// </summary>
        public override bool Import()
        {
            var models = DataElement.Descendants("ModelID").ToList();
            foreach (var model in models)
            {
                DataElement = XmlUtility.GetChildNode(model, "States");
                //Insert into Temp HMMStates
                BulkImport<HMMStatsTableInfo>(new HMMStatsTableInfo());

                DataElement = XmlUtility.GetChildNode(model, "StateInitialProbabilities");
                //Insert into Temp HMMStateInitialProbabilities
                BulkImport<HMMStateInitialProbabilitiesTableInfo>(new HMMStateInitialProbabilitiesTableInfo());

                DataElement = XmlUtility.GetChildNode(model, "StateTransitions");
                //Insert into Temp HMMStateTransitions
                BulkImport<HMMStateTransitionsTableInfo>(new HMMStateTransitionsTableInfo());

                DataElement = XmlUtility.GetChildNode(model, "StateSymbolDistributions");
                //Insert into Temp HMMStateSymbolDistributions
                BulkImport<HMMStateSymbolDistributionsTableInfo>(new HMMStateSymbolDistributionsTableInfo());
            }
            return true;
        }
        #endregion
    }
    /// <summary>
    /// HMMS States Table Info Class
    /// </summary>
    [Class("[HMM-States_Staging]")]
    public class HMMStatsTableInfo
    {
        /// <summary>
        /// State ID
        /// </summary>
        public int StateID;
        /// <summary>
        /// Model ID
        /// </summary>
        public int ModelID;
    }
    /// <summary>
    /// HMMS State Transitions Table Info Class
    /// </summary>
    [Class("[HMM-StateTransitions_Staging]")]
    public class HMMStateTransitionsTableInfo
    {
        /// <summary>
        /// Transitional ID
        /// </summary>
        public int TransitionID;
        /// <summary>
        /// From State
        /// </summary>
        public int FromState;
        /// <summary>
        /// To State
        /// </summary>
        public int ToState;
        /// <summary>
        /// Probability
        /// </summary>
        public double? Probability;
    }
    /// <summary>
    /// HMMS State Initial Probabilities Table Info Class
    /// </summary>
    [Class("[HMM-StateInitialProbabilities_Staging]")]
    public class HMMStateInitialProbabilitiesTableInfo
    {
        /// <summary>
        /// State ID
        /// </summary>
        public int StateID;
        /// <summary>
        /// Initial Probability
        /// </summary>
        public double? InitialProbability;
    }
    /// <summary>
    /// HMMS State Symbol Distributions Table Info Class
    /// </summary>
    [Class("[HMM-StateSymbolDistributions_Staging]")]
    public class HMMStateSymbolDistributionsTableInfo
    {
        /// <summary>
        /// Symbol ID
        /// </summary>
        public int SymbolID;
        /// <summary>
        /// Symbol
        /// </summary>
        public string Symbol;
        /// <summary>
        /// State ID
        /// </summary>
        public int StateID;
        /// <summary>
        /// Symbol Distribution
        /// </summary>
        public double SymbolDistribution;
    }
}
