using System.Collections.Generic;

namespace Brabefen.ContentAnalysis.Data.Model
{
    public interface ITrainingModel
    {
        /// <summary>
        /// ID of previous model
        /// </summary>
        int ModelID { get; set; }
        /// <summary>
        /// type of model
        /// </summary>
        Common.Enumerations.ModelTypes ModelName { set; get; }
        /// <summary>
        /// All augmented/Replaced Contents
        /// </summary>
        List<Common.Entities.ModelCorpusInfo> TrainingSetContents { get; set; }

        /// <summary>
        /// Contents for Testing
        /// </summary>
        List<Common.Entities.ModelCorpusInfo> TestingSetContents { get; set; }

        /// <summary>
        /// Cleares all the data that might be created while building model. This creates a clear base for model building if any exception occurs
        /// </summary>
        void ClearModel();
      
        /// <summary>
        /// Split contents into testing set and training set
        /// </summary>
        void SplitAnalyzedContents();
      
        /// <summary>
        /// train model on trainng set and check fa result on testing set
        /// </summary>
        bool TrainModel();
    }
}
