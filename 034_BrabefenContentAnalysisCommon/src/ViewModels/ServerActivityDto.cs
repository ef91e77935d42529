/*
 * Reports what a server is doing: the job it runs, the job type, its last heartbeat and remarks,
 * all copied from a ServerActivityInfo.
 */
using Brabefen.ContentAnalysis.Common.Entities;
using System;

namespace Brabefen.ContentAnalysis.Common.ViewModels
{
    public class ServerActivityDto
    {
        [System.ComponentModel.DataAnnotations.Key]
        public int ServerId { get; set; }
        public string JobId { get; set; }
        public int JobType { get; set; }
        public DateTime? HeartBeat { get; set; }
        public string Remarks { get; set; }

        public ServerActivityDto(ServerActivityInfo activityInfo)
        {
            ServerId = activityInfo.ServerId;
            // Convert.ToString turns the job id into text instead of copying it as it is.
            JobId = Convert.ToString(activityInfo.JobId);
            JobType = activityInfo.JobType;
            HeartBeat = activityInfo.HeartBeat;
            Remarks = activityInfo.Remarks;
            
        }
    }
}
