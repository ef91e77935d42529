/*
 * Runs complete HMM model training for the model id stored in the job's custom fields. Failures
 * are reported through the State setter inherited from JobBase, which writes the status and, for
 * Failed, an error history entry.
 */
using Brabefen.ContentAnalysis.BusinessLogic;
using Brabefen.ContentAnalysis.Common.Entities;
using Brabefen.ContentAnalysis.Common.Enumerations;
using Brabefen.ContentAnalysis.SupportService.Jobs.Unity;
using Brabefen.ContentAnalysis.Utility;
using System;
using System.Collections.Generic;

namespace Brabefen.ContentAnalysis.SupportService.Jobs
{
    /// <summary>
    /// Class to train HMM model
    /// </summary>
    public class TrainHMMComplete : JobBase
    {        
        /// <summary>
        /// <para><strong>The method is responsible for executing queued Model Training for HMM.</strong><br /></para>
        /// <para>This method is called by UnderlyingJobService </para> 
        /// </summary>
        public override void ExecuteJob()
        {
            try
            {
                Dictionary<string, string> customFieldsValue = CustomFieldsHelper.GetCustomFieldsValue(CustomFieldsValue);
                // When the ModelID key is absent, the method returns without training and without
                // changing State.
                if (customFieldsValue.ContainsKey(CustomFields.ModelID.ToString()))
                {
                    int modelID = customFieldsValue[CustomFields.ModelID.ToString()].ConvertToInt32();
                    if (modelID != 0)
                    {
                        HMMTrainingService Training = new HMMTrainingService();
                        Training.HMMCompleteTrainingExecution(modelID, ServerActivity);
                    }
                    else
                    {
                        // Marks the job Failed with a new exception carrying this message.
                        JobManager.FailedJobException("Not able to execute job, because ModelID is 0.", this);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
                // FailedException must be set before State, because setting Failed submits an
                // error record that reads its message and stack trace.
                FailedException = ex;
                State = JobState.Failed;
            }
        }
    }
}
