namespace Brabefen.ContentAnalysis.BusinessLogic
{
    using Brabefen.ContentAnalysis.Common.Enumerations;
    using Brabefen.ContentAnalysis.Common.Interfaces;
    using Brabefen.ContentAnalysis.Data.Model;

    /// <summary>
    /// Model Training BusinessLogic
    /// </summary>
    public class HMMTrainingService
    {
        /// <summary>
        /// HMM Complete Model
        /// </summary>
        /// <param name="modelId">model Id</param>
        /// <param name="serverActivity">server Activity</param>
        public void HMMCompleteTrainingExecution(int modelId, IServerActivity serverActivity)
        {
            new HMMCompleteTrainingData(modelId, ModelTypes.HMM, serverActivity).TrainModel();
        }
    }
}
