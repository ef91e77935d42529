using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Brabefen.Cloud.Scm.Portal.Controllers.ViewModels
{
    public class JobLocationsDto
    {
        public Guid? sourceConnectionId;
        public Guid? targetConnectionId;
        public IDictionary<string, LocationDto>[] queue;
    }

    public class JobPropertiesDto
    {
        public Guid? jobId;
        public string name;
        public int profileId;
        public Guid? definitionId;
        public string jobAction;
        public string uncPath;
    }
    
    public class JobScheduleDto
    {
        /// <summary>
        /// The schedule
        /// </summary>
        [JsonProperty("schedule")]
        public string Schedule { get; set; }

        /// <summary>
        /// The start date
        /// </summary>
        [JsonProperty("startDate")]
        public System.DateTime StartDate { get; set; }

        /// <summary>
        /// The start time hour
        /// </summary>
        [JsonProperty("startTimeHour")]
        public int StartTimeHour { get; set; }

        /// <summary>
        /// The start time minute
        /// </summary>
        [JsonProperty("startTimeMin")]
        public int StartTimeMin { get; set; }

        /// <summary>
        /// The start time meridian
        /// </summary>
        [JsonProperty("startTimeMeridian")]
        public string StartTimeMeridian { get; set; }

        /// <summary>
        /// The timezone offset
        /// </summary>
        [JsonProperty("timezoneOffset")]
        public int TimezoneOffset { get; set; }

        /// <summary>
        /// The type of schedule
        /// </summary>
        [JsonProperty("scheduleType")]
        public Core.Server.Models.ScheduleType ScheduleType { get; set; }

        /// <summary>
        /// The number of hours between each execution of job
        /// </summary>
        [JsonProperty("eachXHours")]
        public int EachXHours { get; set; }

        /// <summary>
        /// The number of minutes between each execution of the job
        /// </summary>
        [JsonProperty("eachXMinutes")]
        public int EachXMinutes { get; set; }

        /// <summary>
        /// whether or not to repeat the job
        /// </summary>
        [JsonProperty("repeat")]
        public bool Repeat { get; set; }

        /// <summary>
        /// The repeat interval
        /// </summary>
        [JsonProperty("repeatEvery")]
        public int RepeatEvery { get; set; }
    }

    public class ConnectorJobDto
    {
        public JobPropertiesDto job;
        public JobScheduleDto schedule;
        public JobLocationsDto locations;
    }
}
