#region Using Directives

using System.Linq;
using System.Xml.Linq;
using Brabefen.ContentAnalysis.Utility;

using Brabefen.ContentAnalysis.Common.Entities;
#endregion

namespace Brabefen.ContentAnalysis.Data.Import
{
    /// <summary>
    /// Fisher Adnrews Data Import
    /// </summary>
    public class FAImport : ImportBase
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
                DataElement = XmlUtility.GetChildNode(model, "WordLists");
                //Insert into Temp FA WordLists
                BulkImport<FAWordListsTableInfo>(new FAWordListsTableInfo());

                DataElement = XmlUtility.GetChildNode(model, "ModelStats");
                //Insert into Temp FA ModelStats
                BulkImport<FAModelStatsTableInfo>(new FAModelStatsTableInfo());
            }
            return true;
        }
        #endregion
    }

    #region Classes
    /// <summary>
    /// FA Stats Table Info
    /// </summary>
    [Class("[FA-ModelStats_Staging]")]
    public class FAModelStatsTableInfo
    {
        /// <summary>
        /// Model Stats ID
        /// </summary>
        public int ModelStatsID;
        /// <summary>
        /// Model ID
        /// </summary>
        public int ModelID;
        /// <summary>
        /// Words Count
        /// </summary>
        public int WordsCount;
        /// <summary>
        /// Word Incidence Count
        /// </summary>
        public int WordIncidenceCount;
        /// <summary>
        /// Violation Count
        /// </summary>
        public int ViolationCount;
        /// <summary>
        /// Non-Violation Count
        /// </summary>
        public int NonViolationCount;
        /// <summary>
        /// Violation Words Count
        /// </summary>
        public int ViolationWordCount;
        /// <summary>
        /// Non-Violation Words Count
        /// </summary>
        public int NonViolationWordCount;
    }
    #endregion
    #region Classes
    /// <summary>
    /// FA WordLists Table Info
    /// </summary>
    [Class("[FA-WordLists_Staging]")]
    public class FAWordListsTableInfo
    {
        /// <summary>
        /// Word ID
        /// </summary>
        public int WordID;
        /// <summary>
        /// Model ID
        /// </summary>
        public int ModelID;
        /// <summary>
        /// Word
        /// </summary>
        public string Word;
        /// <summary>
        /// Violating Count
        /// </summary>
        public int ViolatingCount;
        /// <summary>
        /// Non-Violating Count
        /// </summary>
        public int NonViolatingCount;
        /// <summary>
        /// Violating Likelihood
        /// </summary>
        public double? ViolatingLikelihood;
        /// <summary>
        /// Non-Violating Likelihood
        /// </summary>
        public double? NonViolatingLikelihood;
        /// <summary>
        /// Ratio
        /// </summary>
        public double? Ratio;
    }

    #endregion
}
