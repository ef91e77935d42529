/*
 * Queues complete-training jobs for every model of a given type, unless a matching
 * complete-training job already exists. Each public method loads the model context into one
 * ModelData and checks it for existing jobs. Only when none is found does it call SubmitJob, which
 * reads the model ids from that same ModelData and submits one job per id.
 */
using Brabefen.ContentAnalysis.Common.Entities;
using Brabefen.ContentAnalysis.Common.Enumerations;
using Brabefen.ContentAnalysis.BusinessLogic;
using Brabefen.ContentAnalysis.Data;
using Brabefen.ContentAnalysis.Data.SupportService;
using Brabefen.ContentAnalysis.Utility;
using System;
using System.Collections.Generic;

namespace Brabefen.ContentAnalysis.BusinessLogic
{
    public class CommonTrainingService
    {
        /// <summary>
        /// Returns true when a complete-training job already exists and nothing was queued, and
        /// false after submitting. The FA and HMM job codes are both checked whatever modelType is,
        /// so an existing HMM job also blocks an FA request, and the reverse.
        /// </summary>
        public bool SubmitJobForCompleteTraining(ModelTypes modelType)
        {
            var modelData = new ModelData();
            // The ModelData instance updated for modelType here is the one queried below and
            // passed to SubmitJob for the id lookup.
            modelData.UpdateModel(modelType);
            bool jobOption = modelData.CheckJobExistsForModel(JobCode.TrainFAComplete);
            if (!jobOption)
            {
                jobOption = modelData.CheckJobExistsForModel(JobCode.TrainHMMComplete);
                if (!jobOption)
                {
                    SubmitJob(modelData, modelType);
                }
            }
            return jobOption;
        }

        /// <summary>
        /// Same return contract as the method above, but only the NN complete-training code is
        /// checked.
        /// </summary>
        public bool SubmitJobForNNCompleteTrainning(ModelTypes modelType)
        {
            var modelData = new ModelData();
            modelData.UpdateModel(modelType);
            bool jobOption = modelData.CheckJobExistsForModel(JobCode.TrainNNComplete);
            if (!jobOption)
            {
                SubmitJob(modelData, modelType);
            }
            return jobOption;
        }

        /// <summary>
        /// Submits one job per model id, each scheduled for the current UTC time under the Training
        /// tenant, with the id stored as the ModelID custom field. Example: HMM with ids 4 and 7
        /// gives two TrainHMMComplete jobs, with ModelID "4" and ModelID "7". An empty id list
        /// submits nothing, and a type other than FA, HMM or NN builds the jobs but submits none.
        /// </summary>
        private void SubmitJob(ModelData modelData, ModelTypes modelType)
        {
            List<int> modelIds = modelData.GetAllModelIdsByModelType(modelType);
            var jobData = new JobsData();
            foreach (int modelId in modelIds)
            {
                var customFieldsInfo = new Dictionary<string, string>();
                customFieldsInfo.Add(CustomFields.ModelID.ToString(), modelId.ToString());

                var job = new JobsInfo()
                {
                    CustomFields = CustomFieldsHelper.AssignCustomFieldsValue(customFieldsInfo),
                    ScheduleDate = DateTime.UtcNow,
                    TenantJob = "Training",
                    Tenant = "Training"
                };
                if (modelType == ModelTypes.FA)
                {
                    job.Code = JobCode.TrainFAComplete;
                    jobData.SubmitJob(job);
                }
                else if (modelType == ModelTypes.HMM)
                {
                    job.Code = JobCode.TrainHMMComplete;
                    jobData.SubmitJob(job);
                }
                else if (modelType == ModelTypes.NN)
                {
                    job.Code = JobCode.TrainNNComplete;
                    jobData.SubmitJob(job);
                }
            }
        }
    }
}
