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
        public bool SubmitJobForCompleteTraining(ModelTypes modelType)
        {
            var modelData = new ModelData();
            modelData.UpdateModel(modelType);
            bool jobOption = modelData.CheckJobExistsForModel(JobCode.TrainingServiceCompleteTraining);
            if (!jobOption)
            {
                jobOption = modelData.CheckJobExistsForModel(JobCode.TrainingServiceWordMatchCompleteTraining);
                if (!jobOption)
                {
                    SubmitJob(modelData, modelType);
                }
            }
            return jobOption;
        }

        public bool SubmitJobForNNCompleteTrainning(ModelTypes modelType)
        {
            var modelData = new ModelData();
            modelData.UpdateModel(modelType);
            bool jobOption = modelData.CheckJobExistsForModel(JobCode.TrainingServiceNNCompleteTraining);
            if (!jobOption)
            {
                SubmitJob(modelData, modelType);
            }
            return jobOption;
        }

        private void SubmitJob(ModelData modelData, ModelTypes modelType)
        {
            List<int> modelIds = modelData.GetAllModelIdsByModelType(modelType);
            var jobData = new JobsData();
            foreach (int modelId in modelIds)
            {
                var customFieldsInfo = new Dictionary<string, string>();
                customFieldsInfo.Add(CustomFields.MODELID.ToString(), modelId.ToString());

                var job = new JobsInfo()
                {
                    CustomFields = customFieldsInfo.AssignCustomFieldsValue(),
                    ScheduleDate = DateTime.UtcNow,
                    TenantJob = "Training",
                    Tenant = "Training"
                };
                if (modelType == ModelTypes.WordMatch)
                {
                    job.Code = JobCode.TrainingServiceCompleteTraining;
                    jobData.SubmitJob(job);
                }
                else if (modelType == ModelTypes.WordClassification)
                {
                    job.Code = JobCode.TrainingServiceWordMatchCompleteTraining;
                    jobData.SubmitJob(job);
                }
                else if (modelType == ModelTypes.NeuralNetworkNLP)
                {
                    job.Code = JobCode.TrainingServiceNNCompleteTraining;
                    jobData.SubmitJob(job);
                }
            }
        }
    }
}
