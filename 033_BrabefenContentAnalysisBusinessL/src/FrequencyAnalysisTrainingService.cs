namespace Brabefen.ContentAnalysis.BusinessLogic
{
    using Brabefen.ContentAnalysis.Common.Enumerations;
    using Brabefen.ContentAnalysis.Common.Interfaces;
    using Brabefen.ContentAnalysis.Data.Model;

    /// <summary>
    /// Model Training BusinessLogic
    /// </summary>
    public class FrequencyAnalysisTrainingService
    {
        /// <summary>
        /// FrequencyAnalysis Complete Model
        /// </summary>
        /// <param name="modelId">model Id</param>
        /// <param name="serverActivity">server Activity</param>
        public void FrequencyAnalysisCompleteTrainingExecution(int modelId, IServerActivity serverActivity)
        {
            new FACompleteTrainingData(modelId, ModelTypes.FA, serverActivity).TrainModel();
        }
    }
}
