/*
 * Plain serializable shapes for a job definition and its configuration options. JobDefinitionDTO
 * fills the IJobDefinitionDTO contract with public settable properties and no logic beyond
 * starting its collections empty. ConfigOptionDTO is the element type of
 * JobSubmissionEndPointDTO.configOptions.
 */
using Brabefen.Cloud.Client.JobService.Interfaces;
using Brabefen.Cloud.Core.Interfaces;
using System;
using System.Collections.Generic;

namespace Brabefen.Cloud.Client.JobService.Models
{
    /// <summary>
    /// A single named configuration value with an integer priority. No member of these models reads
    /// priority or orders options by it.
    /// </summary>
    public class ConfigOptionDTO
    {
        public string name { get; set; }

        public string value { get; set; }

        public int priority { get; set; }
    }
    /// <inheritdoc /> 
    public class JobDefinitionDTO : IJobDefinitionDTO
    {
        /// <summary>
        /// Starts flowArgs, routes and Schedules as empty collections so callers can add to them at
        /// once. metrics is left null until it is assigned.
        /// </summary>
        public JobDefinitionDTO()
        {
            this.flowArgs = new ODataPropertyBag<string>();
            this.routes = new List<JobSubmissionRouteDTO>();
            this.Schedules = new List<ScheduleDTO>();
        }

        /// <inheritdoc />
        public Guid id { get; set; }

        /// <inheritdoc />
        public string flowname { get; set; }

        /// <inheritdoc />
        public string name { get; set; }

        /// <inheritdoc />
        public string description { get; set; }

        /// <inheritdoc />
        public DateTimeOffset created { get; set; }

        /// <inheritdoc />
        public DateTimeOffset? modified { get; set; }

        /// <inheritdoc />
        public string status { get; set; }

        /// <inheritdoc />
        public string submittedBy { get; set; }

        /// <inheritdoc />
        public bool runExclusive { get; set; }

        /// <inheritdoc />
        public DateTimeOffset? scheduledFor { get; set; }

        /// <inheritdoc />
        public Dictionary<string, object> metrics { get; set; }

        /// <inheritdoc />
        public ODataPropertyBag<string> flowArgs { get; set; }

        /// <inheritdoc />
        public List<JobSubmissionRouteDTO> routes { get; set; }

        /// <inheritdoc />
        public string viewModel { get; set; }

        /// <inheritdoc />
        public List<ScheduleDTO> Schedules { get; set; }

        /// <inheritdoc />
        public string scheduleTypeString { get; set; }
    }
}
