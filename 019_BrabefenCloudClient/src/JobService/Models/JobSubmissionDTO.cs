/*
 * Request shape for submitting a job: name, flow, definition id, view model, exclusivity, flow
 * arguments, routes and an optional schedule.
 */
using Brabefen.Cloud.Core.Interfaces;
using System.Collections.Generic;

namespace Brabefen.Cloud.Client.JobService.Models
{
    public class JobSubmissionDTO
    {
        public JobSubmissionDTO()
        {
            // flowArgs and routes start empty, while schedule stays null unless it is set.
            this.flowArgs = new ODataPropertyBag<string>();
            this.routes = new List<JobSubmissionRouteDTO>();
        }

        public string name { get; set; }

        public string description { get; set; }

        public string flowName { get; set; }

        /// <summary>
        /// Held as a string here, not a Guid as in the other job models.
        /// </summary>
        public string definitionId { get; set; }

        public string viewModel { get; set; }

        public bool runExclusive { get; set; } = false;

        public ODataPropertyBag<string> flowArgs { get; set; }

        public IList<JobSubmissionRouteDTO> routes { get; set; }

        public JobSubmissionScheduleDTO schedule { get; set; }
    }
}
