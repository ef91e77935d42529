using Brabefen.ContentAnalysis.BusinessLogic;
using Brabefen.ContentAnalysis.Common.Enumerations;
using Brabefen.ContentAnalysis.SupportService.Jobs.Unity;
using Brabefen.ContentAnalysis.Utility;
using System;
using System.Collections.Generic;

namespace Brabefen.ContentAnalysis.SupportService.Jobs
{
    /// <summary>
    /// Class to train FA model
    /// </summary>
    public class TrainFAComplete : JobBase
    {
        /// <summary>
        /// <para><strong>The method is responsible for executing Frequency Analysis Training Job.</strong><br /></para>
        /// <para>This method is called by UnderlyingJob Service if the Job State is Queued or Canceling for JobCode "TRAINFACOMPLETE".</para> 
        /// </summary>
        public override void ExecuteJob()
        {
            try
            {
                Dictionary<string, string> customFieldsValue = CustomFieldsHelper.GetCustomFieldsValue(CustomFieldsValue);
                if (customFieldsValue.ContainsKey(CustomFields.ModelID.ToString()))
                {
                    int modelID = customFieldsValue[CustomFields.ModelID.ToString()].ConvertToInt32();
                    if (modelID != 0)
                    {
                        FrequencyAnalysisTrainingService Training = new FrequencyAnalysisTrainingService();
                        Training.FrequencyAnalysisCompleteTrainingExecution(modelID, ServerActivity);
                    }
                    else
                    {
                        JobManager.FailedJobException("Not able to execute job, because ModelID is 0.", this);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
                FailedException = ex;
                State = JobState.Failed;
            }
        }

    }
}
