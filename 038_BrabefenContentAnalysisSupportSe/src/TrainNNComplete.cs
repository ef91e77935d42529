/*
 * Runs complete neural network training for the custom-field model id while a JobExitStrategy
 * polls the stored job status. A suspend or abort request then ends the job with that state
 * instead of Failed, and the finally block disposes the strategy.
 */
using Brabefen.ContentAnalysis.BusinessLogic;
using Brabefen.ContentAnalysis.Common.Enumerations;
using Brabefen.ContentAnalysis.Common.Interfaces;
using Brabefen.ContentAnalysis.Data.Model;
using Brabefen.ContentAnalysis.SupportService.Jobs.Resiliency;
using Brabefen.ContentAnalysis.Utility;
using System;

namespace Brabefen.ContentAnalysis.SupportService.Jobs
{
    public class TrainNNComplete : JobBase
    {
        private IJobExitStrategy _exitStrategy;

        public override void ExecuteJob()
        {
            try
            {
                // Created inside the try so that a failure here still reaches the catch blocks;
                // the finally block checks for null in case construction never completed.
                _exitStrategy = new JobExitStrategy(JobID);

                var customFieldsValue = CustomFieldsHelper.GetCustomFieldsValue(CustomFieldsValue);
                if (customFieldsValue.ContainsKey(CustomFields.ModelID.ToString()))
                {
                    var modelId = customFieldsValue[CustomFields.ModelID.ToString()].ConvertToInt32();
                    if (modelId != 0)
                    {
                        SettingManager.LoadSettingsValue();
                        var modelTraining = new NNCompleteTrainingData(modelId, ModelTypes.NN, ServerActivity, this, _exitStrategy, BookmarkManager);
                        modelTraining.TrainModel();
                    }
                    else
                    {
                        throw new Exception("Not able to execute job, because Model Id is 0.");
                    }
                }
            }
            catch (AbortSuspendException ase)
            {
                // When raised by JobExitStrategy, the state is Aborted or Suspended, so the setter
                // records it without an error history entry and FailedException stays unset.
                State = ase.State;

                //Log Exception                
                Logger.Instance.Error(ase);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
                FailedException = ex;
                State = JobState.Failed;
            }
            finally
            {
                if (_exitStrategy != null)
                {
                    // Disposing cancels the strategy's polling token, so its pending two-minute
                    // recheck does not query the job status again.
                    _exitStrategy.Dispose();
                }
            }
        }
    }
}
